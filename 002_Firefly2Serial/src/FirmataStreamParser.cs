using System.Globalization;
using System.Text;

namespace Firefly2.Serial;

/// <summary>
/// Accumulates bytes received from the board and extracts comma-separated integer lines.
/// </summary>
public sealed class FirmataStreamParser
{
    public const int ValueCount = 9;

    private readonly object _lock = new();
    private readonly StringBuilder _buffer = new();
    private readonly int[] _latest = new int[ValueCount];

    /// <summary>
    /// Appends received data and parses any complete lines. The latest
    /// snapshot is only updated when a line contains all 9 integers. Returns
    /// <see langword="true"/> when the snapshot changed, i.e. the received
    /// data contained a complete, valid line.
    /// </summary>
    public bool Append(byte[] data)
    {
        if (data == null || data.Length == 0)
            return false;

        // ASCII decoding maps any non-ASCII byte to '?', which then fails int parsing. A line
        // holding such bytes is therefore rejected rather than misread.
        var text = Encoding.ASCII.GetString(data);
        bool updated = false;

        lock (_lock)
        {
            _buffer.Append(text);

            while (true)
            {
                int newlineIndex = IndexOf(_buffer, '\n');
                if (newlineIndex < 0)
                    break;

                var line = _buffer.ToString(0, newlineIndex);
                // The newline is consumed together with the line. A trailing "\r" is removed later
                // by Trim in TryParseLine.
                _buffer.Remove(0, newlineIndex + 1);

                // Every complete line in the chunk is parsed, so the snapshot ends up holding the
                // last valid line. A later invalid line leaves the earlier values in place.
                if (TryParseLine(line))
                    updated = true;
            }

            // Prevent unbounded growth if garbage arrives without newlines
            if (_buffer.Length > 4096)
                _buffer.Clear();
        }

        return updated;
    }

    public int[] Snapshot()
    {
        lock (_lock)
            return (int[])_latest.Clone();
    }

    public void Reset()
    {
        // Only pending bytes are discarded. The last snapshot is kept, so Snapshot still returns
        // the previous values.
        lock (_lock)
            _buffer.Clear();
    }

    private bool TryParseLine(string line)
    {
        line = line.Trim();
        if (line.Length == 0)
            return false;

        var parts = line.Split(',');
        // Extra fields beyond the ninth are ignored, so "1,2,...,9,10" is accepted using its first
        // nine values.
        if (parts.Length < ValueCount)
            return false;

        var values = new int[ValueCount];
        for (int i = 0; i < ValueCount; i++)
        {
            if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i]))
                return false;
        }

        // Values are copied only after all nine parse, so a half-bad line never leaves a partially
        // updated snapshot.
        Array.Copy(values, _latest, ValueCount);
        return true;
    }

    private static int IndexOf(StringBuilder sb, char value)
    {
        for (int i = 0; i < sb.Length; i++)
        {
            if (sb[i] == value)
                return i;
        }

        return -1;
    }
}
