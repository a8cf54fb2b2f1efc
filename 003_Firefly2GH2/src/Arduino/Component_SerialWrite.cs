namespace Firefly2.GH2.Arduino;

// Serial Write: writes text, followed by an optional line ending, to a
// serial port. The connection is opened on the first enabled solve and
// reopened when the port changes. It is closed when the component is
// disabled, the port is cleared, a write fails, or the component is
// removed from its document.

using System;
using Firefly2.Serial;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.UI;
using GrasshopperIO;

[IoId("862583f9-d9cf-4368-b9c8-9edec20b21da")]
public sealed class Component_SerialWrite : Component
{
    private const int DefaultBaud = 9600;
    private SerialConnection? _connection;
    private string _connectedPort = string.Empty;

    public Component_SerialWrite() : base(new Nomen(
        "Serial Write",
        "Write text to a serial port.",
        "Firefly 2",
        "Serial",
        3, Rank.PreChoice))
    {
        DocumentChanged += OnDocumentChanged;
    }

    public Component_SerialWrite(IReader reader) : base(reader)
    {
        DocumentChanged += OnDocumentChanged;
    }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddBoolean(
                  "Enable",
                  "En",
                  "Open the serial port and begin writing. Set to false to stop and close the connection.",
                  Access.Item,
                  Requirement.MayBeMissing)
              .Set(true);

        inputs.Add(new Param_SerialPort(), Requirement.MayBeMissing);

        var baud = inputs.AddInteger(
                             "Baud",
                             "Bd",
                             "The baud rate in bits per second. Must match the connected device.",
                             Access.Item,
                             Requirement.MayBeMissing)
                         .Set(DefaultBaud);
        foreach (var rate in new[] { DefaultBaud, 19200, 38400, 57600, 115200, 230400, 250000, 1000000 })
            baud.Presets.Add(rate.ToString(), $"{rate} bits per second.", rate);

        inputs.AddText("Data", "Da", "The text to send to the serial port.", Access.Item, Requirement.MustExist);

        // The Line Ending parameter has presets for the common endings.
        var lineEnding = inputs.AddText(
                                   "Line Ending",
                                   "Eol",
                                   "Character(s) appended to each message, e.g. \\n or \\r\\n. Leave blank to send the data exactly as supplied.",
                                   Access.Item,
                                   Requirement.MayBeMissing)
                               .Set(@"\n");
        Component_SerialRead.AddLineEndingPresets(lineEnding);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddText(
            "Output",
            "Op",
            "The text written to the serial port (line ending not shown).",
            Access.Item);
    }

    protected override void Process(IDataAccess access)
    {
        access.GetItem<bool>(0, out var enabled);
        access.GetItem<string>(1, out var port);
        access.GetItem<int>(2, out var baudRate);
        // Data counts as present only when the item was read and is not null; an empty string
        // still counts, so a message of just the line ending is sent.
        var hasData = access.GetItem<string>(3, out var data) && data is not null;
        access.GetItem<string>(4, out var lineEnding);

        // Disabling closes the port rather than leaving it idle, so another program can open it
        // while the component is off.
        if (!enabled)
        {
            Disconnect();
            return;
        }
        // A blank or whitespace port also drops any open connection, so clearing the input
        // releases the previous port.
        if (string.IsNullOrWhiteSpace(port))
        {
            Disconnect();
            access.AddWarning(
                "No serial port specified.",
                "Provide a port name, e.g. COM3. The Query Serial Ports component " +
                "lists the options, or pick one of the Port input presets.");
            return;
        }
        // An invalid baud rate stops the solve without closing the current connection, which stays
        // open on its last working rate.
        if (!SerialPortUtility.IsValidBaudRate(baudRate))
        {
            access.AddError("Invalid baud rate.", "The baud rate must be between 1200 and 1000000.");
            return;
        }

        // Open on first solve; reopen only when the target port changes.
        if (_connection is null ||
            !string.Equals(_connectedPort, port, StringComparison.OrdinalIgnoreCase))
        {
            Disconnect();
            try
            {
                _connection = SerialConnectionManager.Open(port, baudRate);
                // The port is recorded only after Open succeeds; on failure _connection stays null
                // and the next solve tries again.
                _connectedPort = port;
            }
            catch (Exception ex)
            {
                access.AddError(
                    "Could not open serial port.",
                    SerialPortUtility.DescribeOpenError(port, ex));
                return;
            }
        }

        // The baud rate can be changed on a connection that is already open.
        if (_connection.BaudRate != baudRate)
        {
            try
            {
                _connection.ChangeBaudRate(baudRate);
            }
            catch (Exception ex)
            {
                access.AddError("Could not change the baud rate.", $"Could not change '{port}' to {baudRate} baud: {ex.Message}");
                return;
            }
        }

        // No data this solve: keep the connection open without writing.
        if (!enabled || !hasData)
            return;

        try
        {
            // The line ending is unescaped so typed text such as \r\n becomes real control
            // characters; a null or empty ending adds nothing.
            _connection.Write(data + SerialPortUtility.Unescape(lineEnding));
            access.SetItem(0, data);
        }
        catch (Exception ex)
        {
            access.AddError("Could not write to the serial port.", ex.Message);
            // A failed write closes the connection, so the next solve reopens the port from
            // scratch.
            Disconnect();
        }
    }

    private void OnDocumentChanged(object? sender, ObjectDocumentEventArgs e)
    {
        // A null new document means the component is being removed from the
        // canvas; release the port so it can be reopened later.
        if (e.NewDocument is null)
            Disconnect();
    }

    /// <summary>
    /// Safe to call repeatedly: with no connection it only clears the port name, which forces a
    /// reopen on the next solve.
    /// </summary>
    private void Disconnect()
    {
        if (_connection is not null)
        {
            SerialConnectionManager.Close(_connection);
            _connection = null;
        }
        _connectedPort = string.Empty;
    }
}
