using System.Text;

namespace Firefly2.Serial;

/// <summary>
/// Accumulates received text into lines using a caller-chosen line ending (empty = raw). Serial receive threads call <see cref="Append"/>; the script thread reads <see cref="Latest"/>.
/// </summary>
public sealed class SerialTextStream
{
    private const int MaxBuffer = 8192;
    /// <summary>
    /// Received lines are kept (up to this many, oldest dropped first) only
    /// while queueing is enabled - see <see cref="SetQueueing"/> and
    /// <see cref="Drain"/> - so scripts can address every message received
    /// since the last script update instead of only the latest one.
    /// </summary>
    public const int MaxQueue = 1000;

    private readonly object _lock = new();
    private readonly StringBuilder _buffer = new();
    private readonly Queue<string> _queue = new();
    private string _lineEnding = "\n";
    private string _latest = string.Empty;
    private bool _queueing;
    private int _dropped;

    public void SetLineEnding(string lineEnding)
    {
        // null is treated as empty, which switches to raw mode where every chunk is published
        // whole.
        var value = lineEnding ?? string.Empty;
        lock (_lock)
        {
            if (_lineEnding == value) return;
            _lineEnding = value;
            // The buffered partial text was split under the old ending, so it is dropped instead
            // of being re-split.
            _buffer.Clear();
        }
    }

    /// <summary>
    /// Turns the message queue on or off. It is off by default so streams
    /// that are never drained cannot grow without bound. Changing the
    /// setting discards anything queued.
    /// </summary>
    public void SetQueueing(bool enabled)
    {
        lock (_lock)
        {
            if (_queueing == enabled) return;
            _queueing = enabled;
            // Discarded on every toggle, so a stream that is re-enabled never returns messages
            // from before.
            _queue.Clear();
            _dropped = 0;
        }
    }

    /// <summary>Appends bytes and extracts complete lines; the line ending may span chunks.</summary>
    public bool Append(byte[] data)
    {
        if (data == null || data.Length == 0) return false;
        // Each chunk is decoded separately, so a multi-byte UTF-8 character split across two
        // chunks decodes as replacement characters.
        var chunk = Encoding.UTF8.GetString(data);
        lock (_lock)
        {
            if (_lineEnding.Length == 0)
            {
                Publish(chunk);
                return true;
            }
            _buffer.Append(chunk);
            // The whole buffer is searched anew each time, so an ending such as "\r\n" that
            // arrives split across chunks is still found.
            var text = _buffer.ToString();
            int consumed = 0;
            int index;
            while ((index = text.IndexOf(_lineEnding, consumed, StringComparison.Ordinal)) >= 0)
            {
                var line = text.Substring(consumed, index - consumed);
                // When the line ending is a bare "\n", serial devices that
                // terminate lines with "\r\n" (an Arduino's Serial.println())
                // would otherwise leave a trailing "\r" on every line, which
                // breaks exact matches.
                if (_lineEnding == "\n" && line.EndsWith("\r", StringComparison.Ordinal))
                    line = line.Substring(0, line.Length - 1);
                Publish(line);
                consumed = index + _lineEnding.Length;
            }
            if (consumed == 0)
            {
                // Clears only once a chunk brings no terminator and the buffer has passed 8192
                // chars, dropping the unterminated text.
                if (_buffer.Length > MaxBuffer) _buffer.Clear();
                return false;
            }
            _buffer.Clear();
            // Only the tail after the last terminator is kept as the start of the next line.
            _buffer.Append(text, consumed, text.Length - consumed);
            return true;
        }
    }

    private void Publish(string message)
    {
        // Latest is updated even when queueing is off. Called only under _lock.
        _latest = message;
        if (!_queueing) return;
        _queue.Enqueue(message);
        if (_queue.Count > MaxQueue)
        {
            _queue.Dequeue();
            _dropped++;
        }
    }

    public string Latest()
    {
        lock (_lock) return _latest;
    }

    /// <summary>
    /// Puts previously drained messages back ahead of anything that arrived
    /// since the drain, and re-applies the MaxQueue cap.
    /// </summary>
    public void Restore(IReadOnlyList<string> messages)
    {
        if (messages == null || messages.Count == 0) return;
        lock (_lock)
        {
            if (!_queueing) return;
            var existing = _queue.ToArray();
            _queue.Clear();
            // Restored messages go ahead of newer arrivals. Trimming then drops the oldest first,
            // which are the restored ones, and counts them in dropped.
            foreach (var message in messages) _queue.Enqueue(message);
            foreach (var message in existing) _queue.Enqueue(message);
            while (_queue.Count > MaxQueue)
            {
                _queue.Dequeue();
                _dropped++;
            }
        }
    }

    /// <summary>
    /// Empties the queue and returns everything received since the last
    /// drain (oldest first), plus the number of messages dropped by the
    /// MaxQueue cap since the last drain (0 if none).
    /// </summary>
    public string[] Drain(out int dropped)
    {
        lock (_lock)
        {
            // The count is reset even when the queue is empty, so each drop is reported once.
            dropped = _dropped;
            _dropped = 0;
            if (_queue.Count == 0) return Array.Empty<string>();
            var messages = _queue.ToArray();
            _queue.Clear();
            return messages;
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _buffer.Clear();
            _queue.Clear();
            _dropped = 0;
            _latest = string.Empty;
        }
    }
}
