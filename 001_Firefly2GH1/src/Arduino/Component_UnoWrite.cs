using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using IOComponents;
using Firefly2.Serial;

namespace Firefly2.GH1.Arduino
{
  /// <summary>
  /// Writes values to the output pins of an Arduino running the Legacy Firefly Firmata. Every writable
  /// pin on the board has its own input, each with its own write mode.
  /// </summary>
  public class Component_UnoWrite : ZuiComponent
  {
    #region Constants

    /// <summary>
    /// Must match the rate the firmware uses; nothing checks the board's actual rate.
    /// </summary>
    private const int DefaultBaud = 115200;

    #endregion

    #region Parameters

    /// <summary>The fixed inputs followed by one field per pin.</summary>
    private static readonly ParamDefinition[] inputs = BuildInputs();

    private static readonly ParamDefinition[] outputs =
    {
      ParamDefinition.Create<Param_String>("Output", "Op", "Data written to the serial port, one item per pin in input order (3,5,6,8,9,10,11,12,13), e.g. \"Servo 60° on Pin 6\"; pins left untouched yield null items.", GH_ParamAccess.list, relevance: ParamRelevance.Tertiary),
    };

    /// <summary>
    /// Layout: Enable, Port, Baud at 0–2, then one input per pin from index 3, in DisplayOrder.
    /// </summary>
    private static ParamDefinition[] BuildInputs()
    {
      // Sized by PinOrder but filled by DisplayOrder; the two arrays must have the same length or
      // slots stay null or the loop overruns.
      ParamDefinition[] definitions = new ParamDefinition[3 + UnoWritePins.PinOrder.Length];
      definitions[0] = new ParamDefinition(new Param_Boolean { Name = "Enable", NickName = "En", Description = "Open the serial port and begin writing. Set to false to stop and close the connection." }.SetDefaultValue(true), ParamRelevance.Primary);
      definitions[1] = new ParamDefinition(new Param_SerialPort { Optional = true }, ParamRelevance.Primary);
      definitions[2] = ParamDefinition.Create<Param_Integer>("Baud", "Bd", "The baud rate in bits per second. Must match the Firefly Firmata (default 115200).", DefaultBaud, GH_ParamAccess.item, optional: true, relevance: ParamRelevance.Secondary);

      for (int i = 0; i < UnoWritePins.DisplayOrder.Length; i++)
        definitions[3 + i] = new ParamDefinition(new Param_WritePin(UnoWritePins.DisplayOrder[i], WritePinMode.Digital), ParamRelevance.Tertiary);

      return definitions;
    }

    #endregion

    #region State

    private SerialConnection? _connection;
    private string _connectedPort = string.Empty;
    /// <summary>
    /// Last line sent successfully; empty means nothing sent yet on this connection, so the first
    /// line always goes out.
    /// </summary>
    private string _lastLine = string.Empty;

    #endregion

    public Component_UnoWrite()
      : base("Uno Write", "Uno Write",
        "Writes values to the output pins of an Arduino running the Legacy Firefly Firmata.",
        "Firefly 2", "Legacy")
    { }

    public override Guid ComponentGuid => new("3FE21E77-4E0C-49AD-B1F5-B27C77E09A2D");
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override Bitmap Icon => ComponentIcons.Load("Component_UnoWrite");
    protected override ParamDefinition[] Inputs => inputs;
    protected override ParamDefinition[] Outputs => outputs;

    public override void VariableParameterMaintenance()
    {
      base.VariableParameterMaintenance();

      int baudIndex = Params.IndexOfInputParam("Baud");
      if (baudIndex >= 0 && Params.Input[baudIndex] is Param_Integer baudParam)
      {
        baudParam.ClearNamedValues();
        foreach (int baud in new[] { 9600, 19200, 38400, 57600, 115200, 230400, 250000, 1000000 })
          baudParam.AddNamedValue(baud.ToString(CultureInfo.InvariantCulture), baud);
      }
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      bool enable = false;
      if (TryGetData(DA, "Enable", out bool? enableValue))
        enable = enableValue.GetValueOrDefault();

      TryGetData(DA, "Port", out string? portName);

      int baud = DefaultBaud;
      if (TryGetData(DA, "Baud", out int? baudValue) && baudValue.HasValue)
        baud = baudValue.Value;

      // Laid out in PinOrder, the firmware's order; a pin with no value stays 0 in its slot.
      int[] encodedValues = new int[UnoWritePins.PinOrder.Length];
      // The readable string of every pin, in display order (3,5,6,8,9,10,11,12,13) — null for a pin the
      // component leaves untouched.
      var readable = new string[UnoWritePins.DisplayOrder.Length];

      foreach (var param in Params.Input)
      {
        if (param is not Param_WritePin pin) continue;

        // A pin is placed in both orders separately, so wire order and display order can differ.
        int arrayIndex = Array.IndexOf(UnoWritePins.PinOrder, pin.Pin);
        int displayIndex = Array.IndexOf(UnoWritePins.DisplayOrder, pin.Pin);
        // A pin missing from either order is skipped instead of writing out of bounds.
        if (arrayIndex < 0 || displayIndex < 0) continue;
        // A pin with no data keeps its default 0 in encodedValues and null in readable.
        if (!TryGetData(DA, pin.Name, out int? value) || !value.HasValue) continue;

        encodedValues[arrayIndex] = FirmataWriteEncoder.Encode(value.Value, pin.Mode);
        readable[displayIndex] = FirmataWriteEncoder.Describe(value.Value, pin.Mode, pin.Pin);
      }

      // The component's own compute: one item per pin, null for a pin left untouched, so every pin
      // keeps its slot.
      TrySetDataList(DA, "Output", () => readable);

      if (!enable)
      {
        // Disable and close: no redundant reconnecting, nothing left open.
        Disconnect();
        return;
      }

      // No port: disconnect, warn, and go no further (nothing to write to).
      if (string.IsNullOrWhiteSpace(portName))
      {
        Disconnect();
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No serial port specified. Right-click the Port input to choose one.");
        return;
      }

      if (!SerialPort_Utility.IsValidBaudRate(baud, this))
        return;

      // Open the port if not already connected (or if the port selection changed).
      if (_connection == null || !string.Equals(_connectedPort, portName, StringComparison.OrdinalIgnoreCase))
      {
        Disconnect();
        try
        {
          _connection = SerialConnectionManager.Open(portName, baud);
          _connectedPort = portName;
        }
        catch (Exception e)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, SerialPort_Utility.DescribeOpenError(portName, e));
          return;
        }
      }

      if (_connection.BaudRate != baud)
      {
        try { _connection.ChangeBaudRate(baud); }
        catch (Exception e)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Could not change '{portName}' to {baud} baud: {e.Message}");
          return;
        }
      }

      string line = FirmataWriteEncoder.BuildLine(encodedValues);

      // Only write to the board when the encoded write string changes.
      if (line == _lastLine) return;

      try
      {
        _connection.Write(line);
        // Recorded only after a successful write, so a failed line is tried again on the next
        // solve.
        _lastLine = line;
      }
      catch (Exception e)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Could not write to '{portName}': {e.Message}");
        // After a write error the port is dropped; the next solve reopens it and, with _lastLine
        // cleared, resends.
        Disconnect();
      }
    }

    private void Disconnect()
    {
      if (_connection != null)
      {
        SerialConnectionManager.Close(_connection);
        _connection = null;
      }
      _connectedPort = string.Empty;
      // Cleared so a new connection always gets the current state, even if it matches what the old
      // one last saw.
      _lastLine = string.Empty;
    }

    public override bool Locked
    {
      get => base.Locked;
      set
      {
        if (value && !base.Locked)
          Disconnect();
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
      // Disconnect when the document is unloaded, closed or locked; the next solve reconnects.
      if (context == GH_DocumentContext.Unloaded || context == GH_DocumentContext.Close || context == GH_DocumentContext.Lock)
        Disconnect();
      base.DocumentContextChanged(document, context);
    }
  }
}
