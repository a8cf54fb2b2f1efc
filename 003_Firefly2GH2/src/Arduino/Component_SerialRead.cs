/*
 * Reads text from a serial port and publishes it on a timed schedule. Process opens or reuses a
 * shared connection, configures the SerialTextStream's line ending and queueing, and outputs
 * either the latest message or every message drained since the last update. OnDataReceived appends
 * incoming data and marks it fresh. A one-shot timer, re-armed by Tick and after each solution
 * stops, asks the re-solve coordinator for a solution only when fresh data or a queued tail is
 * pending. If the solution that published a drained batch does not complete, OnSolutionStopped
 * puts the batch back into the stream.
 */
using Firefly2.Serial;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.InputPanel;
using Grasshopper2.UI.Toolbar;
using Grasshopper2.Undo;
using Grasshopper2.Undo.Actions;
using GrasshopperIO;
using System;
using System.Threading;

namespace Firefly2.GH2.Arduino;

[IoId("fb0c83ad-c412-44be-bada-098b966c9156")]
public sealed class Component_SerialRead : Component
{
    private const int DefaultBaud = 9600;
    private const int DefaultIntervalMs = 33;
    /// <summary>
    /// Process replaces an interval of 0 or less with this floor, so even "as fast as possible"
    /// waits at least 2 ms between ticks.
    /// </summary>
    private const int FastestIntervalMs = 2;

    private SerialConnection _connection;
    private volatile bool _fresh;
    /// <summary>
    /// True after a drain that returned messages, so the next tick requests one more solution even
    /// if no new data arrived.
    /// </summary>
    private volatile bool _tailPending;
    /// <summary>
    /// The batch published by solution _inFlightId, kept until that solution stops so it can be
    /// restored if the solution fails; _hasInFlight says whether the pair is valid.
    /// </summary>
    private string[] _inFlightBatch;
    private SolutionId _inFlightId;
    private volatile bool _hasInFlight;
    private readonly Timer _timer;
    private TimeSpan _interval = TimeSpan.FromMilliseconds(DefaultIntervalMs);
    /// <summary>
    /// Starts at MaxValue; ArmTimer clamps the wait to _interval, so this still gives at most one
    /// interval before the first tick.
    /// </summary>
    private DateTime _nextDue = DateTime.MaxValue;
    private volatile bool _streaming;
    private string _connectedPort = string.Empty;
    private readonly SerialTextStream _stream = new SerialTextStream();

    /// <summary>
    /// Initializes the component that reads serial data.
    /// </summary>
    public Component_SerialRead() : base(new Nomen("Serial Read", "Read incoming text from a serial port.", "Firefly 2", "Serial", 3, Rank.Main)) {
        _timer = new Timer(Tick);
        DocumentChanged += OnDocumentChanged;
    }

    /// <summary>
    /// Deserializes the component from a GH2 reader.
    /// </summary>
    public Component_SerialRead(IReader reader) : base(reader) {
        _timer = new Timer(Tick);
        DocumentChanged += OnDocumentChanged;
    }

    /// <summary>
    /// Adds the component inputs.
    /// </summary>
    protected override void AddInputs(InputAdder inputs) {
        inputs.AddBoolean("Enable", "En", "Open the serial port and begin reading. Set to false to stop and close the connection.").Set(true);
        inputs.Add(new Param_SerialPort());

        var baud = inputs.AddInteger("Baud", "Bd", "The baud rate in bits per second. Must match the connected device.").Set(DefaultBaud);
        foreach (int rate in new[] { 9600, 19200, 38400, 57600, 115200, 230400, 250000, 1000000 }) baud.Presets.Add(rate.ToString(), $"{rate} bits per second.", rate);

        var interval = inputs.AddInteger("Interval", "In", "Milliseconds between updates. 0 = update as fast as data arrives.").Set(DefaultIntervalMs);
        interval.Presets.Add("As fast as possible", "Update whenever new data arrives (floored to a UI-safe rate).", 0);
        foreach (int ms in new[] { 10, 20, 33, 50, 100, 200, 500, 1000, 2000, 5000 }) interval.Presets.Add($"{ms} ms", $"Update every {ms} milliseconds.", ms);

        AddLineEndingPresets(inputs.AddText("Line Ending", "Le", "Character(s) marking the end of one message, e.g. \\n or \\r\\n. Leave blank to output raw chunks exactly as they arrive.").Set("\\n"));
    }

    /// <summary>
    /// Shared with other components; the preset values are escaped text that Process turns into
    /// real characters with SerialPortUtility.Unescape, and the empty preset means no framing.
    /// </summary>
    internal static void AddLineEndingPresets(Parameter<string> eol) {
        eol.Presets.Add("No line ending", "Raw: no message framing.", "");
        eol.Presets.Add("New line (\\n)", "Line feed, the most common ending (Arduino Serial.println sends \\r\\n, which this also handles).", "\\n");
        eol.Presets.Add("Carriage return (\\r)", "Carriage return only.", "\\r");
        eol.Presets.Add("Both CR & NL (\\r\\n)", "Carriage return + line feed.", "\\r\\n");
    }

    /// <summary>
    /// Adds the component outputs.
    /// </summary>
    protected override void AddOutputs(OutputAdder outputs) {
        outputs.AddText("Data", "Dt", "The message(s) received on the serial port: the most recent one or, in All Messages mode, every message since the previous update.", Access.Twig);
    }

    /// <summary>
    /// Gets or sets whether all received messages are emitted.
    /// </summary>
    public bool AllMessages {
        // Stored in CustomValues, defaulting to false (latest-message mode).
        get => CustomValues.Get("AllMessages", false);
        set => CustomValues.Set("AllMessages", value);
    }

    /// <summary>
    /// Adds the serial read mode control to the component panel.
    /// </summary>
    public override void AppendToInputPanel(InputPanel panel) {
        base.AppendToInputPanel(panel);
        using (panel.BeginCategory("Data")) {
            Bar bar = panel.AddBar(vertical: true);
            // Each toggle acts only when switched on; SetAllMessages ignores a request for the
            // mode already set.
            bar.AddRadioToggle(null, new Nomen("Latest Message", "Publish only the newest complete message (e.g. sampling a live signal).", "Mode", "Serial"), !AllMessages, state => { if (state) SetAllMessages(false); });
            bar.AddRadioToggle(null, new Nomen("All Messages", "Publish every message received since the previous update (e.g. recording discrete events, multi-line responses, or data logging).", "Mode", "Serial"), AllMessages, state => { if (state) SetAllMessages(true); });
            foreach (BarItem item in bar.Elements) ((RadioToggle)item).Style = IconTextStyle.Text;
        }
    }

    /// <summary>
    /// Reads serial data and publishes it on the configured schedule.
    /// </summary>
    protected override void Process(IDataAccess access) {
        access.GetItem<bool>(0, out bool enabled);
        access.GetItem<string>(1, out string port);
        access.GetItem<int>(2, out int baud);
        access.GetItem<int>(3, out int intervalMs);
        access.GetItem<string>(4, out string eolText);
        // A negative interval becomes 0, which is later treated as the fastest rate.
        intervalMs = Math.Max(0, intervalMs);
        // Line ending and queueing are applied on every solve, before the enable check, so the
        // stream settings always follow the inputs.
        _stream.SetLineEnding(SerialPortUtility.Unescape(eolText));
        _stream.SetQueueing(AllMessages);

        if (!enabled) { StopStreaming(); return; }

        if (string.IsNullOrWhiteSpace(port)) {
            StopStreaming();
            access.AddWarning("No serial port specified.", "Provide a port name, e.g. COM3. The Query Serial Ports component lists the options, or pick one of the Port input presets.");
            return;
        }
        // Unlike the missing-port case, this keeps any open connection and only stops the timer.
        if (!SerialPortUtility.IsValidBaudRate(baud)) {
            // Stop the timer, or it would re-fault every tick.
            _streaming = false;
            HaltTimer();
            access.AddError("Invalid baud rate.", $"The baud rate must be between {SerialPortUtility.MinBaudRate} and {SerialPortUtility.MaxBaudRate}.");
            return;
        }

        // Reopen only when there is no connection or the port name differs; the comparison ignores
        // case, so "com3" reuses a connection opened as "COM3". Disconnect also unsubscribes and
        // clears buffers.
        if (_connection is null || !String.Equals(_connectedPort, port, StringComparison.OrdinalIgnoreCase)) {
            Disconnect();
            try {
                SerialConnection connection = SerialConnectionManager.Open(port, baud);
                connection.DataReceived += OnDataReceived;
                _connection = connection; _connectedPort = port;
            }
            catch (Exception ex) {
                _streaming = false;
                HaltTimer(); // stop re-faulting every tick
                access.AddError("Could not open serial port.", SerialPortUtility.DescribeOpenError(port, ex));
                return;
            }
        }
        // One port, one baud for every component that shares it: adopt the
        // newest request, and fault visibly if the adapter refuses.
        if (_connection.BaudRate != baud) {
            try { _connection.ChangeBaudRate(baud); }
            catch (Exception ex) { _streaming = false; HaltTimer(); access.AddError("Could not change the baud rate.", $"Could not change '{port}' to {baud} baud: {ex.Message}"); return; }
        }

        // For example, an interval of 0 gives 2 ms and an interval of 50 gives 50 ms.
        _interval = TimeSpan.FromMilliseconds(intervalMs <= 0 ? FastestIntervalMs : intervalMs);
        // The timer is not armed here; OnSolutionStopped arms it once this solution stops, because
        // _streaming is now true.
        _nextDue = DateTime.UtcNow + _interval;
        _streaming = true;
        // This solve consumes whatever was pending, so the fresh flag is cleared before reading.
        _fresh = false;
        if (AllMessages) {
            // Returns the queued messages and reports how many were discarded because the queue
            // exceeded SerialTextStream.MaxQueue.
            string[] drained = _stream.Drain(out int droppedCount);
            if (droppedCount > 0) access.AddWarning("Message backlog overflowed.", $"More than {SerialTextStream.MaxQueue} messages queued between updates; the oldest {droppedCount} were dropped.");
            _tailPending = drained.Length > 0;
            // A non-empty batch is held so it can be restored if this solution does not complete;
            // an empty one needs nothing restored.
            _inFlightBatch = drained.Length > 0 ? drained : null;
            access.SetTwig(0, Garden.TwigFromList<string>(drained));
        }
        else {
            _tailPending = false;
            _inFlightBatch = null;
            // Latest-message mode always outputs a one-item twig and has nothing to restore.
            access.SetTwig(0, Garden.TwigFromList<string>(new[] { _stream.Latest() }));
        }
        // Records which solution carries this output, so OnSolutionStopped can match it.
        _inFlightId = access.Solution.Id;
        _hasInFlight = true;
    }

    /// <summary>
    /// Appends incoming serial data to the stream buffer.
    /// </summary>
    private void OnDataReceived(object sender, DataReceivedArgs e) {
        // The fresh flag is raised only when Append returns true; a null event argument passes
        // null data.
        if (_stream.Append(e?.Data)) _fresh = true;
    }

    /// <summary>
    /// Requests a solution when the timer fires.
    /// </summary>
    private void Tick(object state) {
        // No requests while stopped or detached; the timer is not re-armed in either case.
        if (!_streaming) return;
        Document doc = Document;
        if (doc is null) return;
        // Only request when there is something new; otherwise the standing
        // value already on the canvas is still current.
        if (_fresh || _tailPending) ReSolveCoordinator.For(doc).Request(this);
        // The next deadline is rescheduled whether or not a solution was requested, so polling
        // continues while idle.
        _nextDue = DateTime.UtcNow + _interval;
        ArmTimer();
    }

    /// <summary>
    /// Arms the timer for the next update interval.
    /// </summary>
    private void ArmTimer() {
        // Clamp the wait between zero and one interval: a deadline 5 ms overdue fires at once, and
        // a MaxValue deadline waits one interval.
        TimeSpan due = _nextDue - DateTime.UtcNow;
        if (due < TimeSpan.Zero) due = TimeSpan.Zero;
        if (due > _interval) due = _interval;
        _timer.Change(due, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Disables the periodic timer.
    /// </summary>
    private void HaltTimer() { _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); }

    /// <summary>
    /// Releases the connection and stops reading when the document is cleared.
    /// </summary>
    private void OnDocumentChanged(object sender, ObjectDocumentEventArgs e) {
        // Move the SolutionStopped subscription to the new document so only one document's
        // solutions are observed.
        if (e.OldDocument is not null) {
            e.OldDocument.Solution.SolutionStopped -= OnSolutionStopped;
        }

        if (e.NewDocument is not null) {
            e.NewDocument.Solution.SolutionStopped += OnSolutionStopped;
        } else {
            // Removing the component from a document closes the port and stops the timer.
            StopStreaming();
        }
    }

    /// <summary>
    /// Commits or restores in-flight drains once the solution completes.
    /// </summary>
    private void OnSolutionStopped(object sender, SolutionEventArgs e) {
        // Only the solution that published the in-flight output can commit or restore it; other
        // solutions just re-arm the timer.
        if (_hasInFlight && e.Solution.Id.Equals(_inFlightId)) {
            if (e.Solution.Phase != SolutionPhase.Completed) {
                // A missing/failed result must remain drainable and the
                // scheduler needs to be armed for its queued tail.
                _stream.Restore(_inFlightBatch);
                _fresh = true;
            }
            _inFlightBatch = null;
            _hasInFlight = false;
        }
        // Re-arming after every stopped solution keeps updates spaced at least about one interval
        // apart from the last solve.
        if (_streaming) ArmTimer();
    }

    /// <summary>
    /// Stops streaming and releases the serial connection.
    /// </summary>
    private void StopStreaming() {
        // Clearing the flag first makes any later Tick return without requesting a solution.
        _streaming = false;
        HaltTimer();
        Disconnect();
    }

    /// <summary>
    /// Releases the serial connection and clears buffered state.
    /// </summary>
    private void Disconnect() {
        if (_connection is not null) {
            _connection.DataReceived -= OnDataReceived;
            SerialConnectionManager.Close(_connection);
            _connection = null;
        }
        _connectedPort = string.Empty;
        // Reset discards buffered text, and the flags below are cleared so nothing from the closed
        // port is restored or republished.
        _stream.Reset();
        _fresh = false;
        _tailPending = false;
        _inFlightBatch = null;
        _hasInFlight = false;
    }

    private void SetAllMessages(bool allMessages) {
        if (AllMessages == allMessages) return;
        // The undo record is added before the value changes so undo can restore the previous mode.
        AddUndoRecord(new VerbNoun("Serial", "Mode"), new CustomValueAction(this, nameof(AllMessages), Effects.UpdateValue));
        AllMessages = allMessages;
        // Expire and restart the solution so the output switches mode immediately instead of
        // waiting for new data.
        Expire();
        Document?.Solution.Start(SolutionMode.Default);
    }
}
