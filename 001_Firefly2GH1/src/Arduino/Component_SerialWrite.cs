/*
 * Writes a text message to a serial port on every solve while enabled, and keeps one connection
 * open across solves in _connection and _connectedPort. SolveInstance reads all inputs first. It
 * then either releases the port (when disabled or when no port is named) or reuses or opens the
 * connection, sets its baud rate, and writes the data followed by the unescaped line ending.
 * Disconnect is the single release path. It is called from SolveInstance, from locking the
 * component, and from document removal, closing or unloading.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Firefly2.Serial;
using IOComponents;

namespace Firefly2.GH1.Arduino
{
    public class Component_SerialWrite : ZuiComponent
    {
        private const int DefaultBaud = 9600;

        /// <summary>
        /// The connection held between solves; it is null whenever no port is held, and
        /// SolveInstance treats null as the signal to open one.
        /// </summary>
        private SerialConnection _connection;
        /// <summary>
        /// Name of the port _connection was opened on, compared case-insensitively with the Port
        /// input to decide whether to reopen; it is empty when nothing is held.
        /// </summary>
        private string _connectedPort = string.Empty;

        public Component_SerialWrite()
            : base("Serial Write", "Serial Write", "Write text to a serial port.", "Firefly 2", "Serial") { }

        public override Guid ComponentGuid => new Guid("1FB95C03-5EF1-4800-B2C8-ED29084871B0");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon => ComponentIcons.Load(nameof(Component_SerialWrite));

        // While true, the component holds its serial connection open and writes `Data` once per solve;
        // set false to stop writing and release the port.
        private static readonly ParamDefinition[] inputs =
        {
            new ParamDefinition(
                new Param_Boolean { Name = "Enable", NickName = "En", Description = "Open the serial port and begin writing. Set to false to stop and close the connection.", }
                    .SetDefaultValue(true),
                ParamRelevance.Primary
            ),
            new ParamDefinition(
                new Param_SerialPort { Optional = true, },
                ParamRelevance.Primary
            ),
            ParamDefinition.Create<Param_Integer>(
                "Baud",
                "Bd",
                "The baud rate in bits per second. Must match the connected device.",
                DefaultBaud,
                GH_ParamAccess.item,
                true,
                ParamRelevance.Primary
            ),
            ParamDefinition.Create<Param_String>(
                "Data",
                "Da",
                "The text to send to the serial port.",
                GH_ParamAccess.item,
                true,
                ParamRelevance.Primary
            ),
            new ParamDefinition(
                new Param_LineEnding { Description = "Character(s) appended to each message, e.g. \\n or \\r\\n. Right-click to pick a standard variant; leave blank to send the data exactly as supplied.", },
                ParamRelevance.Primary
            ),
        };

        private static readonly ParamDefinition[] outputs =
        {
            ParamDefinition.Create<Param_String>(
                "Output",
                "Op",
                "The text written to the serial port (line ending not shown).",
                GH_ParamAccess.item,
                false,
                ParamRelevance.Primary
            ),
        };

        protected override ParamDefinition[] Inputs => inputs;
        protected override ParamDefinition[] Outputs => outputs;

        /// <summary>
        /// Rebuilds the Baud input's named values each time the parameter layout is maintained;
        /// clearing them first stops the list from gaining duplicate entries on repeated calls.
        /// </summary>
        public override void VariableParameterMaintenance()
        {
            base.VariableParameterMaintenance();

            // Common baud rates as right-click picks on the Baud input.
            int baudIndex = this.Params.IndexOfInputParam("Baud");
            if (baudIndex >= 0 && this.Params.Input[baudIndex] is Param_Integer baudParam)
            {
                baudParam.ClearNamedValues();
                foreach (int baud in new[] { 9600, 19200, 38400, 57600, 115200, 230400, 250000, 1000000 })
                    baudParam.AddNamedValue(baud.ToString(System.Globalization.CultureInfo.InvariantCulture), baud);
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Gather all inputs
            TryGetData<bool>(DA, "Enable", out bool? enable);
            TryGetData<string>(DA, "Port", out string portName);
            // Falls back to 9600 when the Baud input yields no value.
            int baud = DefaultBaud;
            if (TryGetData<int>(DA, "Baud", out int? baudValue) && baudValue.HasValue) baud = baudValue.Value;
            string data = null;
            bool hasData = TryGetData<string>(DA, "Data", out data) && data != null;
            // The default is kept in escaped text form, like values typed into the Line Ending
            // input, and becomes real characters only through Unescape at write time; any non-null
            // Line Ending value, including an empty one, replaces it.
            string eol = "\\n";
            if (TryGetData<string>(DA, "Line Ending", out string lineEnding) && lineEnding != null) eol = lineEnding;

            // Disabled: release the port, write nothing.
            if (!(enable ?? false))
            {
                // A missing Enable value counts as false, so the port is released here too.
                Disconnect();
                return;
            }

            // Nowhere to send to.
            if (string.IsNullOrWhiteSpace(portName))
            {
                Disconnect();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No serial port specified. Right-click the Port input to choose one.");
                return;
            }
            // An invalid baud rate ends the solve here, before any port is opened or reconfigured.
            if (!SerialPort_Utility.IsValidBaudRate(baud, this)) return;

            // (Re)open when there is no connection yet or the port has changed.
            if (_connection == null || !string.Equals(_connectedPort, portName, StringComparison.OrdinalIgnoreCase))
            {
                // Reached when nothing is held or the port name differs ignoring case: COM3 then
                // com3 reuses the connection, while COM3 then COM4 reopens it, closing the old
                // port first.
                Disconnect();
                try
                {
                    _connection = Firefly2.Serial.SerialConnectionManager.Open(portName, baud);
                    _connectedPort = portName;
                }
                catch (Exception ex)
                {
                    // After a failed open, _connection stays null from the Disconnect above, so
                    // the next solve tries to open the port again.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, SerialPort_Utility.DescribeOpenError(portName, ex));
                    return;
                }
            }
            // A baud change alone does not reopen the port; the existing connection is
            // reconfigured in place.
            if (_connection.BaudRate != baud)
            {
                try { _connection.ChangeBaudRate(baud); }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Could not change '{portName}' to {baud} baud: {ex.Message}");
                    return;
                }
            }

            // Without a data input, there is nothing to write until there is.
            if (!hasData) return;

            // Write on every solve.
            try
            {
                // The line ending is added only to what is sent; Output carries the data alone, so
                // "hello" is sent followed by the unescaped ending but output as "hello".
                _connection.Write(data + SerialPortUtility.Unescape(eol));
                TrySetData(DA, "Output", () => data);
            }
            catch (Exception ex)
            {
                // After Disconnect, _connection is null, so the next enabled solve opens the port
                // afresh.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Could not write to '{portName}': " + ex.Message);
                // A failed write leaves the connection unusable — release it rather than hold the port open.
                Disconnect();
            }
        }

        // Closes the connection this component holds (if any).
        private void Disconnect()
        {
            // With nothing held, this only resets _connectedPort, so repeated calls do no harm.
            if (_connection != null)
            {
                Firefly2.Serial.SerialConnectionManager.Close(_connection);
                _connection = null;
            }
            _connectedPort = string.Empty;
        }

        // Locking the definition closes any open port — a locked definition must not own hardware.
        public override bool Locked
        {
            get => base.Locked;
            set
            {
                // Only the change from unlocked to locked releases the port; unlocking leaves it
                // closed until a later solve reopens it.
                if (value && !base.Locked) Disconnect();
                base.Locked = value;
            }
        }

        // Release the port when the component is removed from the document.
        public override void RemovedFromDocument(GH_Document document)
        {
            Disconnect();
            base.RemovedFromDocument(document);
        }

        // Closing or unloading the document releases the port too.
        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Other context changes leave the connection open.
            if (context == GH_DocumentContext.Close || context == GH_DocumentContext.Unloaded)
                Disconnect();
            base.DocumentContextChanged(document, context);
        }
    }
}
