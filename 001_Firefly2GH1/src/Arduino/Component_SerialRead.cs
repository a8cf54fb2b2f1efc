/*
 * Reads text from a serial port while Enable is true and publishes it on a repeating schedule.
 * SolveInstance opens or reuses a connection from SerialConnectionManager, and OnDataReceived
 * feeds each incoming chunk into a SerialTextStream that splits messages by the line ending and
 * signals new data. Each scheduled solve then publishes either the newest message or every message
 * queued since the last update, depending on a right-click mode that is saved with the document
 * and changes the Data output's access. The connection is closed and the stream reset when the
 * component is disabled, has no port, or is locked, removed, unloaded or closed.
 */
using System;
using System.Windows.Forms;
using IOComponents;
using GH_IO.Serialization;
using Firefly2.Serial;
using Firefly2.Signal;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Firefly2.GH1.Arduino
{
    public class Component_SerialRead : ScheduledZuiComponent
    {
        /// <summary>
        /// Used when Baud is missing and listed as the first named baud preset.
        /// </summary>
        private const int DefaultBaud = 9600;

        private const int DefaultIntervalMs = 33;

        /// <summary>
        /// Timer interval used when Interval is 0 or negative, so "as fast as possible" still polls
        /// every 10 ms.
        /// </summary>
        private const int FastestIntervalMs = 10;

        private static readonly ParamDefinition[] inputs = new ParamDefinition[]
        {
            new ParamDefinition(new Param_Boolean() { Name = "Enable", NickName = "En", Description = "Open the serial port and begin reading. Set to false to stop and close the connection." }.SetDefaultValue(true), ParamRelevance.Primary),
            new ParamDefinition(new Param_SerialPort() { Optional = true }, ParamRelevance.Primary),
            ParamDefinition.Create<Param_Integer>("Baud", "Bd", "The baud rate in bits per second. Must match the connected device.", DefaultBaud, GH_ParamAccess.item, true, ParamRelevance.Primary),
            ParamDefinition.Create<Param_Integer>("Interval", "In", "Milliseconds between updates. 0 = update as fast as data arrives.", DefaultIntervalMs, GH_ParamAccess.item, true, ParamRelevance.Primary),
            new ParamDefinition(new Param_LineEnding() { Description = "Character(s) marking the end of one message, e.g. \\n or \\r\\n. Right-click to pick a standard variant; leave blank to output raw chunks exactly as they arrive." }, ParamRelevance.Primary),
        };

        private static readonly ParamDefinition[] outputs = new ParamDefinition[]
        {
            ParamDefinition.Create<Param_String>("Data", "Dt", "The most recent message received on the serial port.", GH_ParamAccess.item)
        };

        // True to publish every complete message received since the previous update instead of only the newest one.
        // Persists with the instance.
        private bool _allMessages;

        /// <summary>
        /// Non-null only while a port is open; OnDataReceived is subscribed to it for exactly that
        /// time.
        /// </summary>
        private SerialConnection _connection;

        /// <summary>
        /// Compared case-insensitively with the Port input to decide whether to reopen.
        /// </summary>
        private string _connectedPort = string.Empty;

        /// <summary>
        /// Written by OnDataReceived and read by SolveInstance; Disconnect resets it, which
        /// discards partial and queued text.
        /// </summary>
        private readonly SerialTextStream _stream = new SerialTextStream();

        public Component_SerialRead() : base("Serial Read", "Serial Read", "Read incoming text from a serial port.", "Firefly 2", "Serial")
        {
        }

        public override Guid ComponentGuid => new Guid("157BD4A8-063A-42DF-80F0-09241EE231A9");

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon => ComponentIcons.Load("Component_SerialRead");

        protected override ParamDefinition[] Inputs => inputs;

        protected override ParamDefinition[] Outputs => outputs;

        public override void VariableParameterMaintenance()
        {
            base.VariableParameterMaintenance();
            // Reapplies the output access because parameter maintenance can run after the mode was
            // restored or changed.
            ApplyMode();

            int baudIndex = Params.IndexOfInputParam("Baud");
            if (baudIndex >= 0 && Params.Input[baudIndex] is Param_Integer baudParameter)
            {
                // Clearing first lets this run repeatedly without duplicating the presets.
                baudParameter.ClearNamedValues();
                foreach (int rate in new[] { DefaultBaud, 19200, 38400, 57600, 115200, 230400, 250000, 1000000 })
                {
                    baudParameter.AddNamedValue(rate.ToString(global::System.Globalization.CultureInfo.InvariantCulture), rate);
                }
            }

            int intervalIndex = Params.IndexOfInputParam("Interval");
            if (intervalIndex >= 0 && Params.Input[intervalIndex] is Param_Integer intervalParameter)
            {
                intervalParameter.ClearNamedValues();
                intervalParameter.AddNamedValue("As fast as possible", 0);
                foreach (int milliseconds in new[] { FastestIntervalMs, 20, DefaultIntervalMs, 50, 100, 200, 500, 1000, 2000, 5000 })
                {
                    intervalParameter.AddNamedValue(milliseconds.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + " ms", milliseconds);
                }
            }
        }

        private void ApplyMode()
        {
            int index = Params.IndexOfOutputParam("Data");
            if (index < 0)
            {
                return;
            }

            IGH_Param parameter = Params.Output[index];
            // List access in All Messages mode, item access in Latest mode.
            parameter.Access = _allMessages ? GH_ParamAccess.list : GH_ParamAccess.item;
            parameter.Description = _allMessages
                ? "All messages received on the serial port since the previous update, oldest first."
                : "The most recent message received on the serial port.";
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Latest Message", (s, e) => { SetMode(false); }, true, !_allMessages).ToolTipText = "Publish only the newest complete message (sampling a live signal).";
            Menu_AppendItem(menu, "All Messages", (s, e) => { SetMode(true); }, true, _allMessages).ToolTipText = "Publish every message received since the previous update, as a list (discrete events, multi-line responses, logging).";
        }

        private void SetMode(bool allMessages)
        {
            // Choosing the mode that is already active does nothing, so no undo entry or re-solve
            // is created.
            if (_allMessages == allMessages)
            {
                return;
            }

            RecordUndoEvent("Serial Read Mode");
            _allMessages = allMessages;
            ApplyMode();
            // Re-solves so the output shape and data match the new mode at once.
            ExpireSolution(true);
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("AllMessages", _allMessages);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // Defaults to Latest mode for files saved without the AllMessages key.
            _allMessages = false;
            reader.TryGetBoolean("AllMessages", ref _allMessages);
            if (!base.Read(reader))
            {
                return false;
            }

            // Runs after base.Read so the restored Data output gets the access that matches the
            // stored mode.
            ApplyMode();
            return true;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool enabled = false;
            // A missing Enable value counts as disabled.
            if (TryGetData(DA, "Enable", out bool? enable))
            {
                enabled = enable.GetValueOrDefault();
            }

            TryGetData(DA, "Port", out string port);

            int baud = DefaultBaud;
            if (TryGetData(DA, "Baud", out int? baudValue) && baudValue.HasValue)
            {
                baud = baudValue.Value;
            }

            int intervalMs = DefaultIntervalMs;
            if (TryGetData(DA, "Interval", out int? intervalValue) && intervalValue.HasValue)
            {
                // Negative intervals are clamped to 0, which later maps to FastestIntervalMs.
                intervalMs = Math.Max(0, intervalValue.Value);
            }

            // The default is the escaped text \n; a null input keeps it, but an empty string
            // replaces it.
            string lineEndingText = "\\n";
            if (TryGetData(DA, "Line Ending", out string lineEnding) && lineEnding != null)
            {
                lineEndingText = lineEnding;
            }

            // Set on every solve so changes to the line ending or mode apply without reconnecting.
            _stream.SetLineEnding(SerialPortUtility.Unescape(lineEndingText));
            _stream.SetQueueing(_allMessages);

            if (!enabled)
            {
                Disconnect();
                SetSchedule(false, 0);
                return;
            }

            if (string.IsNullOrWhiteSpace(port))
            {
                Disconnect();
                SetSchedule(false, 0);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No serial port specified. Right-click the Port input to choose one.");
                return;
            }

            // The open connection is left as it is and only the schedule stops; the current solve
            // does not change the baud.
            if (!SerialPort_Utility.IsValidBaudRate(baud, this))
            {
                SetSchedule(false, 0);
                return;
            }

            // A port change closes the old connection before opening the new one, while a
            // baud-only change goes through ChangeBaudRate below; "com3" and "COM3" count as the
            // same port.
            if (_connection == null || !string.Equals(_connectedPort, port, StringComparison.OrdinalIgnoreCase))
            {
                Disconnect();
                try
                {
                    SerialConnection connection = SerialConnectionManager.Open(port, baud);
                    // The handler is attached only after Open returns, so a failed open leaves
                    // _connection null from the Disconnect call above.
                    connection.DataReceived += OnDataReceived;
                    _connection = connection;
                    _connectedPort = port;
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, SerialPort_Utility.DescribeOpenError(port, ex));
                    SetSchedule(false, 0);
                    return;
                }
            }

            if (_connection.BaudRate != baud)
            {
                try
                {
                    _connection.ChangeBaudRate(baud);
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Could not change '{port}' to {baud} baud: {ex.Message}");
                    SetSchedule(false, 0);
                    return;
                }
            }

            // Keeps re-solving at the given interval; for example, Interval 0 gives 10 ms and
            // Interval 50 gives 50 ms.
            SetSchedule(true, intervalMs <= 0 ? FastestIntervalMs : intervalMs);

            // Publish the messages queued since the previous update, or only the newest one.
            if (_allMessages)
            {
                // Drain returns the queued messages oldest first, plus how many were lost past
                // SerialTextStream.MaxQueue.
                string[] messages = _stream.Drain(out int dropped);
                if (dropped > 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Message backlog exceeded {SerialTextStream.MaxQueue}; the oldest {dropped} messages were dropped.");
                }

                TrySetDataList(DA, "Data", () => messages);
            }
            else
            {
                TrySetData(DA, "Data", () => _stream.Latest());
            }
        }

        // Appends each received chunk to the stream and, when the stream reports new data, notifies that the value changed.
        private void OnDataReceived(object sender, DataReceivedArgs e)
        {
            if (_stream.Append(e?.Data))
            {
                NotifyValueChanged();
            }
        }

        private void Disconnect()
        {
            // With no open connection, only the port name and stream are reset, so repeated calls
            // are harmless.
            if (_connection != null)
            {
                // Unsubscribing before Close stops any further chunks from reaching _stream after
                // the reset below.
                _connection.DataReceived -= OnDataReceived;
                SerialConnectionManager.Close(_connection);
                _connection = null;
            }

            _connectedPort = string.Empty;
            _stream.Reset();
        }

        public override bool Locked
        {
            get => base.Locked;
            set
            {
                // Closes the port only on the change to locked; unlocking relies on the next solve
                // to reopen.
                if (value && !base.Locked)
                {
                    Disconnect();
                }

                base.Locked = value;
            }
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            Disconnect();
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Only Unloaded and Close disconnect; after a Loaded context the next enabled solve
            // opens the port again.
            if (context == GH_DocumentContext.Unloaded || context == GH_DocumentContext.Close)
            {
                Disconnect();
            }

            base.DocumentContextChanged(document, context);
        }
    }
}
