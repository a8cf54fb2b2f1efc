using System;
using Firefly2.Serial;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using GrasshopperIO;

namespace Firefly2.GH2.Arduino
{
    /// <summary>
    /// Firefly 2 "Uno Write" component. Writes values to the output pins of an
    /// Arduino running the Legacy Firefly Firmata — the mirror image of the Uno
    /// Read component. Each supported output pin is exposed as an optional input.
    /// Pins left without an input item yield null output items.
    /// The component owns one <see cref="SerialConnection"/>: toggling Enable off, or
    /// clearing the Port, closes it and lets the port go free for other programs.
    /// When the Port changes, the old connection is closed and a new one is opened;
    /// when the Baud input changes, the open connection switches to the new rate.
    /// </summary>
    [IoId("7c4bb0e2-9d15-4dcb-8a67-3fb4de6ac910")]
    public sealed class Component_UnoWrite : ModularComponent
    {
        /// <summary>
        /// Matches the Baud input's default and the rate the help text says the firmware expects.
        /// </summary>
        private const int DefaultBaud = 115200;

        /// <summary>
        /// Null whenever no port is open; every path that closes it goes through Disconnect so the
        /// port name and last line reset with it.
        /// </summary>
        private SerialConnection? _connection;
        private string _connectedPort = string.Empty;
        /// <summary>
        /// Last line actually written; repeat solutions with the same values are skipped by
        /// comparing against it.
        /// </summary>
        private string _lastLine = string.Empty;

        public Component_UnoWrite()
            : base(new("Uno Write", "Writes values to the output pins of an Arduino running the Legacy Firefly Firmata.", "Firefly 2", "Legacy", 2))
        {
            // Subscribed in both constructors so a component loaded from a file also releases its
            // port when removed.
            DocumentChanged += OnDocumentChanged;
        }

        public Component_UnoWrite(IReader reader) : base(reader)
        {
            DocumentChanged += OnDocumentChanged;
        }

        protected override void AddInputs(ModularInputAdder inputs)
        {
            inputs.RegularAdder
                  .AddBoolean("Enable", "En", "Open the serial port and begin writing. Set to false to stop and close the connection.")
                  .Set(true);
            inputs.RegularAdder.Add(new Param_SerialPort());

            // Hidden pickers to tuck baud rate into the 2nd tier
            var baudRate = inputs.AddHiddenInteger("Baud", "Bd", "The baud rate in bits per second. Must match the Firefly Firmata (default 115200).", "Serial", Swatch.Yellow4)
                                 .Set(DefaultBaud);
            // Presets only offer choices; any typed value is still checked by IsValidBaudRate in
            // Process.
            foreach (var rate in new[] { 9600, 19200, 38400, 57600, 115200, 230400, 250000, 1000000 })
                baudRate.Presets.Add($"{rate}", $"{rate} bits per second.", rate);
            

            // One value picker per supported output pin, in display order.
            for (int row = 0; row < UnoWritePins.DisplayOrder.Length; row++)
            {
                var pin = UnoWritePins.DisplayOrder[row];
                // The first five rows share one group label and the rest another; the trailing
                // space keeps the two labels distinct.
                inputs.Add(new Param_WritePin(pin, WritePinMode.Digital),
                           row < 5 ? "Pins" : "Pins ", // second group label stays distinct
                           UnoWritePins.SupportsPwm(pin) ? Swatch.Lime2 : Swatch.Lime4,
                           Grasshopper2.Parameters.Requirement.MayBeMissing);
            }

            // Indices assume Enable at 0, Port at 1, Baud at 2 and the nine pin pickers after them
            // in display order; adding or moving an input shifts these.
            inputs[2].CustomValues.Set("__icon", "BaudRate");
            inputs[3].CustomValues.Set("__icon", "D3");
            inputs[4].CustomValues.Set("__icon", "D5");
            inputs[5].CustomValues.Set("__icon", "D6");
            inputs[6].CustomValues.Set("__icon", "D8");
            inputs[7].CustomValues.Set("__icon", "D9");
            inputs[8].CustomValues.Set("__icon", "D10");
            inputs[9].CustomValues.Set("__icon", "D11");
            inputs[10].CustomValues.Set("__icon", "D12");
            inputs[11].CustomValues.Set("__icon", "D13");
        }

        protected override void AddOutputs(ModularOutputAdder outputs)
        {
            outputs.RegularAdder.AddText("Output", "Op", "Data written to the serial port, one item per pin in input order (3,5,6,8,9,10,11,12,13), e.g. \"Servo 60° on Pin 6\"; pins left untouched yield null items.", Grasshopper2.Parameters.Access.Twig);
        }

        protected override void Process(IDataAccess access)
        {
            access.GetItem<bool>(0, out var enabled);
            access.GetItem<string>(1, out var port);
            access.GetItem<int>(2, out var baudRate);

            // Indexed by PinOrder position, so a pin with no input encodes as zero in the line
            // that is sent.
            var values = new int[UnoWritePins.PinOrder.Length];
            var output = new string[UnoWritePins.DisplayOrder.Length];
            // Output and null flags are indexed by DisplayOrder, which may differ from PinOrder
            // used for the values sent.
            bool[] nulls = new bool[UnoWritePins.DisplayOrder.Length];
            Array.Fill(output, string.Empty);
            Array.Fill(nulls, true); // mark all outputs null - replace with string output for each pin that has a value

            // Walks live parameters rather than fixed indices so inputs are found by type even if
            // others sit before them.
            for (int input = 0; input < Parameters.InputCount; input++)
            {
                if (Parameters.Input(input) is not Param_WritePin pin)
                    continue; // not one of the value-picker controls (i.e. the Enable toggle or Port input)

                int slot = Array.IndexOf(UnoWritePins.PinOrder, pin.Pin);
                int index = Array.IndexOf(UnoWritePins.DisplayOrder, pin.Pin); // position in 3,5,6,8,9,10,11,12,13 order
                if (slot < 0 || index < 0 || !access.GetItem<int>(input, out var value))
                    continue; // no value supplied for this pin (or no matching pin), so leave output item null

                // The value is encoded even when Describe returns null, so a pin can be sent
                // without producing an output item.
                values[slot] = FirmataWriteEncoder.Encode(value, pin.Mode);

                if (FirmataWriteEncoder.Describe(value, pin.Mode, pin.Pin) is { } description)
                {
                    output[index] = description;
                    nulls[index] = false; // replace with actual item output
                }
            }

            // The output is set before the Enable and port checks, so it reflects the inputs even
            // while disconnected.
            access.SetTwig(0, output, null, nulls); // pins without a description keep a null output item

            // Turning Enable off releases the port so other programs can use it.
            if (!enabled)
            {
                Disconnect();
                return;
            }

            if (string.IsNullOrWhiteSpace(port))
            {
                Disconnect(); // clear port, close connection
                access.AddWarning(
                    "No serial port specified.",
                    "Provide a port name, e.g. COM3. " +
                    "The Query Serial Ports component lists the options, or pick one of the Port input presets.");
                return;
            }

            // No Disconnect here: an open link stays open on its old rate until a valid baud
            // arrives.
            if (!SerialPortUtility.IsValidBaudRate(baudRate))
            {
                access.AddError(
                    "Invalid baud rate.",
                    "The baud rate must be between 1200 and 1000000.");
                return;
            }

            // Switching the port shuts down the old link and starts a new one.
            if (_connection is null || !string.Equals(_connectedPort, port, StringComparison.OrdinalIgnoreCase))
            {
                // Closing first means a failed Open leaves no connection, so the next solution
                // retries from scratch.
                Disconnect();
                try
                {
                    _connection = SerialConnectionManager.Open(port, baudRate);
                    _connectedPort = port;
                }
                catch (Exception e)
                {
                    access.AddError("Could not open serial port.", SerialPortUtility.DescribeOpenError(port, e)); // bail if no connection
                    return;
                }
            }

            // Runs for a new connection too, although Open already received this rate.
            if (_connection.BaudRate != baudRate)
            {
                try
                {
                    _connection.ChangeBaudRate(baudRate);
                }
                catch (Exception e)
                {
                    access.AddError("Could not change the baud rate.", $"Could not change '{port}' to {baudRate} baud: {e.Message}");
                    return;
                }
            }

            string line = FirmataWriteEncoder.BuildLine(values);

            // Skipping unchanged lines keeps repeat solutions from resending identical data.
            if (line == _lastLine)
                return; // no change since last send; skip writing so nothing goes out

            try
            {
                _connection.Write(line);
                // Only updated after a successful write, so a failed line is tried again next
                // time.
                _lastLine = line;
            }
            catch (Exception e)
            {
                access.AddError("Could not write to the serial port.", e.Message);
                // A failed write drops the connection and clears the last line, so the next
                // solution reopens the port and resends.
                Disconnect();
            }
        }

        private void OnDocumentChanged(object? sender, ObjectDocumentEventArgs e)
        {
            // a null NewDocument means the component was just removed from the app
            // entirely (as opposed to merely recomputed within its document).
            if (e.NewDocument is null)
                Disconnect();
        }

        private void Disconnect()
        {
            // Safe to call repeatedly; with no connection it only resets the cached port and line.
            if (_connection is not null)
            {
                SerialConnectionManager.Close(_connection);
                _connection = null;
            }
            _connectedPort = string.Empty;
            _lastLine = string.Empty;
        }
    }
}
