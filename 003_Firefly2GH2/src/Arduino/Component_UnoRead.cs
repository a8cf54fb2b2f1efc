/*
 * Streams a legacy sensor packet from a serial port into nine integer outputs through a loop of
 * three parts. The serial data handler feeds bytes into a parser and sets a fresh flag when a
 * packet completes. A one-shot timer, armed after each solve, requests a re-solve when that flag
 * is set. Process opens or reuses the connection, sets the interval schedule, clears the flag and
 * outputs the parser's snapshot. While streaming, the timer re-arms every interval whether or not
 * data arrived; disabling, a blank port or losing the document stops the timer and closes the
 * connection.
 */
using Firefly2.Serial;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using GrasshopperIO;
using System;
using System.Threading;

namespace Firefly2.GH2.Arduino
{
    // A component that reads the fixed set of numeric sensor values an Arduino running the legacy
    // Firefly Firmata streams over serial: Analog In pins 0-5, then digital pins 2, 4 and 7.
    // The output order is fixed.
    //
    // Off until enabled, with Enable/Port/Baud inputs (default 115200) plus an Interval input
    // (default 33 ms). Interval = 0 updates as fast as data arrives, floored to FastestIntervalMs.
    [IoId("288db583-d399-4c33-8b4c-6bce41f9002c")]
    public sealed class Component_UnoRead : ModularComponent
    {
        private const int DefaultBaud = 115200;
        private const int DefaultIntervalMs = 33;
        /// <summary>
        /// Floor for the timer period, e.g. Interval 0 or negative yields a 2 ms period.
        /// </summary>
        private const int FastestIntervalMs = 2;
        /// <summary>
        /// Matches the nine outputs; Process copies this many snapshot entries in output order.
        /// </summary>
        private const int ValueCount = 9;

        /// <summary>
        /// Connection from SerialConnectionManager; null while stopped or after a failed open.
        /// </summary>
        private SerialConnection? _connection;

        // Set by the serial data handler when a complete packet arrived, consumed by the solve timer.
        private volatile bool _fresh;
        /// <summary>
        /// One-shot timer driving the re-solve loop; re-armed by Tick and after each solve.
        /// </summary>
        private readonly Timer _timer;

        /// <summary>
        /// Volatile because Tick reads it on a timer thread; false makes Tick return without
        /// re-arming, which ends the loop.
        /// </summary>
        private volatile bool _streaming;
        /// <summary>
        /// Port the connection was opened on, compared case-insensitively to detect a port change,
        /// so "COM3" and "com3" share one connection.
        /// </summary>
        private string _connectedPort = string.Empty;
        private readonly FirmataStreamParser _parser = new FirmataStreamParser();
        private TimeSpan _interval = TimeSpan.FromMilliseconds(DefaultIntervalMs);
        /// <summary>
        /// Next scheduled tick; MaxValue until the first Process, and ArmTimer clamps it to one
        /// interval.
        /// </summary>
        private DateTime _nextDue = DateTime.MaxValue;

        /// <summary>
        /// Both constructors create the timer and hook document changes the same way.
        /// </summary>
        public Component_UnoRead() : base(new Nomen(
            "Uno Read",
            "Reads sensor values streamed from an Arduino running the Legacy Firefly Firmata.",
            "Firefly 2",
            "Legacy",
            2))
        {
            _timer = new Timer(Tick);
            DocumentChanged += OnDocumentChanged;
        }

        public Component_UnoRead(IReader reader) : base(reader)
        {
            _timer = new Timer(Tick);
            DocumentChanged += OnDocumentChanged;
        }

        /// <summary>
        /// Input order fixes the indices used by Process: 0 Enable, 1 Port, 2 Baud, 3 Interval.
        /// </summary>
        protected override void AddInputs(ModularInputAdder inputs)
        {
            inputs.RegularAdder.AddBoolean("Enable", "En", "Open the serial port and begin streaming. Set to false to stop and close the connection.", Access.Item, Requirement.MayBeMissing).Set(true);
            inputs.RegularAdder.Add(new Param_SerialPort(), Requirement.MayBeMissing);
            var baud = inputs.AddHiddenInteger("Baud", "Bd", "The baud rate in bits per second. Must match the Firefly Firmata (default 115200).", "Serial", Swatch.Yellow4, Access.Item, Requirement.MayBeMissing).Set(DefaultBaud);
            foreach (int rate in new[] { 9600, 19200, 38400, 57600, DefaultBaud, 230400, 250000, 1000000 })
            {
                baud.Presets.Add(rate.ToString(), $"{rate} bits per second.", rate);
            }

            var interval = inputs.AddInteger("Interval", "Iv", "Milliseconds between updates. 0 = update as fast as data arrives.", "Serial", Swatch.Yellow6, Access.Item, Requirement.MayBeMissing).Set(DefaultIntervalMs);
            interval.Presets.Add("As fast as possible", "Update whenever new data arrives (floored to a UI-safe rate).", 0);
            foreach (int ms in new[] { 10, 20, DefaultIntervalMs, 50, 100, 200, 500, 1000, 2000, 5000 })
            {
                interval.Presets.Add($"{ms} ms", $"Update every {ms} milliseconds.", ms);
            }

            inputs[2].CustomValues.Set("__icon", "BaudRate");
            inputs[3].CustomValues.Set("__icon", "Interval");
        }

        protected override void AddOutputs(ModularOutputAdder outputs)
        {
            outputs.AddInteger("Analog 0", "A0", "Value from Analog In Pin 0 (0-1023).", "Analog", Swatch.Cyan4);
            outputs.AddInteger("Analog 1", "A1", "Value from Analog In Pin 1 (0-1023).", "Analog", Swatch.Cyan4);
            outputs.AddInteger("Analog 2", "A2", "Value from Analog In Pin 2 (0-1023).", "Analog", Swatch.Cyan4);
            outputs.AddInteger("Analog 3", "A3", "Value from Analog In Pin 3 (0-1023).", "Analog", Swatch.Cyan4);
            outputs.AddInteger("Analog 4", "A4", "Value from Analog In Pin 4 (0-1023).", "Analog", Swatch.Cyan4);
            outputs.AddInteger("Analog 5", "A5", "Value from Analog In Pin 5 (0-1023).", "Analog", Swatch.Cyan4);
            outputs.AddInteger("Digital 2", "D2", "Value from Digital In Pin 2 (0 or 1).", "Digital", Swatch.Lime4);
            outputs.AddInteger("Digital 4", "D4", "Value from Digital In Pin 4 (0 or 1).", "Digital", Swatch.Lime4);
            outputs.AddInteger("Digital 7", "D7", "Value from Digital In Pin 7 (0 or 1).", "Digital", Swatch.Lime4);
            outputs[0].CustomValues.Set("__icon", "A0");
            outputs[1].CustomValues.Set("__icon", "A1");
            outputs[2].CustomValues.Set("__icon", "A2");
            outputs[3].CustomValues.Set("__icon", "A3");
            outputs[4].CustomValues.Set("__icon", "A4");
            outputs[5].CustomValues.Set("__icon", "A5");
            outputs[6].CustomValues.Set("__icon", "D2");
            outputs[7].CustomValues.Set("__icon", "D4");
            outputs[8].CustomValues.Set("__icon", "D7");
        }

        protected override void Process(IDataAccess access)
        {
            access.GetItem(0, out bool enable);
            access.GetItem(1, out string? port);
            access.GetItem(2, out int baud);
            access.GetItem(3, out int intervalMs);
            // Negative intervals count as 0, i.e. as fast as possible.
            intervalMs = Math.Max(0, intervalMs);

            if (!enable)
            {
                StopStreaming();
                return;
            }

            if (string.IsNullOrWhiteSpace(port))
            {
                StopStreaming();
                access.AddWarning("No serial port specified.", "Provide a port name, (e.g. COM3 or /dev/cu.usbmodem1101). The Query Serial Ports component returns a list of available serial ports, or pick one of the Port input presets.");
                return;
            }

            // An invalid rate stops the timer but keeps any open connection, so correcting the
            // rate resumes without reopening the port.
            if (!SerialPortUtility.IsValidBaudRate(baud))
            {
                _streaming = false;
                HaltTimer();
                access.AddError("Invalid baud rate.", "The baud rate must be between 1200 and 1000000.");
                return;
            }

            // Open (or reopen) the shared serial connection when the port changes.
            if (_connection == null || !string.Equals(_connectedPort, port, StringComparison.OrdinalIgnoreCase))
            {
                // Disconnect resets the parser, so values from the previous port never appear on
                // the new one.
                Disconnect();
                try
                {
                    var connection = SerialConnectionManager.Open(port!, baud);
                    connection.DataReceived += OnDataReceived;
                    _connection = connection;
                    _connectedPort = port!;
                }
                catch (Exception ex)
                {
                    // Disconnect already ran, so after a failed open no connection is held.
                    _streaming = false;
                    HaltTimer();
                    access.AddError("Could not open serial port.", SerialPortUtility.DescribeOpenError(port!, ex));
                    return;
                }
            }

            // The same port with a new rate changes the rate in place instead of reopening.
            if (_connection.BaudRate != baud)
            {
                try
                {
                    _connection.ChangeBaudRate(baud);
                }
                catch (Exception ex)
                {
                    _streaming = false;
                    HaltTimer();
                    access.AddError("Could not change the baud rate.", $"Could not change '{port}' to {baud} baud: {ex.Message}");
                    return;
                }
            }

            // Interval 0 (as fast as possible) is floored to FastestIntervalMs.
            _interval = TimeSpan.FromMilliseconds(intervalMs <= 0 ? FastestIntervalMs : intervalMs);
            // Example: Interval 33 schedules the next tick 33 ms from now, and Interval 0
            // schedules it 2 ms from now.
            _nextDue = DateTime.UtcNow + _interval;
            _streaming = true;

            // Clearing the flag here means only packets completing after this point prompt the
            // next re-solve.
            _fresh = false;

            // Output whatever values have already been received (or 0 if none yet).
            int[] snapshot = _parser.Snapshot();
            for (int i = 0; i < ValueCount; i++)
            {
                access.SetItem(i, snapshot[i]);
            }
        }

        /// <summary>
        /// Serial callback; Append returns true only for a complete packet, so a partial chunk
        /// leaves the flag as it was.
        /// </summary>
        private void OnDataReceived(object? sender, DataReceivedArgs e)
        {
            if (_parser.Append(e?.Data))
            {
                _fresh = true;
            }
        }

        /// <summary>
        /// Requests a re-solve only if fresh data arrived, then re-arms. The flag is cleared by the
        /// resulting Process, not here, so an unanswered request repeats on the next tick.
        /// </summary>
        private void Tick(object? state)
        {
            if (!_streaming)
            {
                return;
            }

            var doc = Document;
            if (doc == null)
            {
                return;
            }

            if (_fresh)
            {
                ReSolveCoordinator.For(doc).Request(this);
            }

            _nextDue = DateTime.UtcNow + _interval;
            ArmTimer();
        }

        private void ArmTimer()
        {
            // The delay is clamped between zero and one interval: 10 ms left of a 33 ms interval
            // arms 10 ms, an overdue time fires at once, and MaxValue arms 33 ms.
            TimeSpan due = _nextDue - DateTime.UtcNow;
            if (due < TimeSpan.Zero)
            {
                due = TimeSpan.Zero;
            }

            if (due > _interval)
            {
                due = _interval;
            }

            _timer.Change(due, Timeout.InfiniteTimeSpan);
        }

        private void HaltTimer()
        {
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        private void OnDocumentChanged(object? sender, ObjectDocumentEventArgs e)
        {
            if (e.OldDocument != null)
            {
                e.OldDocument.Solution.SolutionStopped -= OnSolutionStopped;
            }

            if (e.NewDocument != null)
            {
                e.NewDocument.Solution.SolutionStopped += OnSolutionStopped;
            }
            else
            {
                // Without a document, the loop stops and the port is closed.
                StopStreaming();
            }
        }

        /// <summary>
        /// Arms the timer after every solve while streaming, which starts the loop once Process has
        /// enabled streaming.
        /// </summary>
        private void OnSolutionStopped(object? sender, SolutionEventArgs e)
        {
            if (_streaming)
            {
                ArmTimer();
            }
        }

        private void StopStreaming()
        {
            // The flag is cleared first, so a Tick that starts after this returns early.
            _streaming = false;
            HaltTimer();
            Disconnect();
        }

        private void Disconnect()
        {
            if (_connection != null)
            {
                // The handler is removed before closing, so this connection stops feeding the
                // parser that is reset below.
                _connection.DataReceived -= OnDataReceived;
                SerialConnectionManager.Close(_connection);
                _connection = null;
            }

            _connectedPort = string.Empty;
            _parser.Reset();
            _fresh = false;
        }
    }
}
