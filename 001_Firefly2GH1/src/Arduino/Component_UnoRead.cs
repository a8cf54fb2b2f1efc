/*
 * Connects to an Arduino over a serial port and turns its incoming byte stream into nine integer
 * outputs that refresh on a timer. SolveInstance reads the inputs and then takes one of several
 * paths. It closes the link when disabled or when no port is given. It opens or reopens the link
 * when the port name changes, adjusts the baud rate in place, and arms the schedule. Finally it
 * copies the parser's latest values to the outputs. Incoming data arrives separately through
 * OnDataReceived, which feeds the shared parser and asks for a new solve. Disconnect is the single
 * teardown path, and locking, removal and document unload, close or lock all go through it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using IOComponents;
using Firefly2.Serial;
using Rhino.Geometry;

namespace Firefly2.GH1.Arduino
{
  /// <summary>
  /// Reads sensor values streamed from an Arduino running the Legacy Firefly Firmata. The component owns
  /// its serial connection end to end: connect, read the incoming data, disconnect. It speaks only the
  /// Legacy protocol and reports six analog and three digital values.
  /// </summary>
  public class Component_UnoRead : ScheduledZuiComponent
  {
    #region Constants

    /// <summary>
    /// Used when the Baud input has no value, and also offered as one of the named baud choices.
    /// </summary>
    private const int DefaultBaud = 115200;
    /// <summary>
    /// Used when the Interval input has no value, and also listed among the named interval choices.
    /// </summary>
    private const int DefaultIntervalMs = 33;
    /// <summary>
    /// An Interval of 0 or less is scheduled at this rate instead.
    /// </summary>
    private const int FastestIntervalMs = 10;
    /// <summary>
    /// The output loop copies this many values, pairing snapshot[i] with outputs[i].
    /// </summary>
    private const int ValueCount = 9;

    #endregion

    #region Parameters

    private static readonly ParamDefinition[] inputs =
    {
      new ParamDefinition(new Param_Boolean { Name = "Enable", NickName = "En", Description = "Open the serial port and begin streaming. Set to false to stop and close the connection." }.SetDefaultValue(true), ParamRelevance.Primary),
      new ParamDefinition(new Param_SerialPort { Optional = true }, ParamRelevance.Primary),
      ParamDefinition.Create<Param_Integer>("Baud", "Bd", "The baud rate in bits per second. Must match the Firefly Firmata (default 115200).", DefaultBaud, GH_ParamAccess.item, optional: true, relevance: ParamRelevance.Secondary),
      ParamDefinition.Create<Param_Integer>("Interval", "Iv", "Milliseconds between updates. 0 = update as fast as data arrives.", DefaultIntervalMs, GH_ParamAccess.item, optional: true, relevance: ParamRelevance.Tertiary),
    };

    /// <summary>
    /// Order matters: the position in this array is the index read from the parser snapshot, so A0
    /// to A5 map to 0 to 5 and D2, D4 and D7 map to 6 to 8. Each name is also the key passed to
    /// TrySetData.
    /// </summary>
    private static readonly ParamDefinition[] outputs =
    {
      new ParamDefinition(new Param_Integer { Name = "Analog 0", NickName = "A0", Description = "Value from Analog In Pin 0 (0-1023)." }, ParamRelevance.Tertiary),
      new ParamDefinition(new Param_Integer { Name = "Analog 1", NickName = "A1", Description = "Value from Analog In Pin 1 (0-1023)." }, ParamRelevance.Tertiary),
      new ParamDefinition(new Param_Integer { Name = "Analog 2", NickName = "A2", Description = "Value from Analog In Pin 2 (0-1023)." }, ParamRelevance.Tertiary),
      new ParamDefinition(new Param_Integer { Name = "Analog 3", NickName = "A3", Description = "Value from Analog In Pin 3 (0-1023)." }, ParamRelevance.Tertiary),
      new ParamDefinition(new Param_Integer { Name = "Analog 4", NickName = "A4", Description = "Value from Analog In Pin 4 (0-1023)." }, ParamRelevance.Tertiary),
      new ParamDefinition(new Param_Integer { Name = "Analog 5", NickName = "A5", Description = "Value from Analog In Pin 5 (0-1023)." }, ParamRelevance.Tertiary),
      new ParamDefinition(new Param_Integer { Name = "Digital 2", NickName = "D2", Description = "Value from Digital In Pin 2 (0 or 1)." }, ParamRelevance.Tertiary),
      new ParamDefinition(new Param_Integer { Name = "Digital 4", NickName = "D4", Description = "Value from Digital In Pin 4 (0 or 1)." }, ParamRelevance.Tertiary),
      new ParamDefinition(new Param_Integer { Name = "Digital 7", NickName = "D7", Description = "Value from Digital In Pin 7 (0 or 1)." }, ParamRelevance.Tertiary),
    };

    #endregion

    #region State

    /// <summary>
    /// Null whenever no port is open; when set, _connectedPort holds the name it was opened with.
    /// </summary>
    private SerialConnection? _connection;
    private string _connectedPort = string.Empty;
    /// <summary>
    /// Written by the serial event handler and read by SolveInstance. Disconnect resets it so
    /// values from a previous port don't carry over.
    /// </summary>
    private readonly FirmataStreamParser _parser = new FirmataStreamParser();

    #endregion

    public Component_UnoRead()
      : base("Uno Read", "Uno Read",
        "Reads sensor values streamed from an Arduino running the Legacy Firefly Firmata.",
        "Firefly 2", "Legacy")
    { }

    public override Guid ComponentGuid => new("C452608E-3471-4F8E-8BA7-A02137974658");
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override Bitmap Icon => ComponentIcons.Load("Component_UnoRead");
    protected override ParamDefinition[] Inputs => inputs;
    protected override ParamDefinition[] Outputs => outputs;

    public override void VariableParameterMaintenance()
    {
      base.VariableParameterMaintenance();

      // Named values are cleared before being re-added, so running maintenance repeatedly does not
      // duplicate the menu entries.
      int baudIndex = Params.IndexOfInputParam("Baud");
      if (baudIndex >= 0 && Params.Input[baudIndex] is Param_Integer baudParam)
      {
        baudParam.ClearNamedValues();
        foreach (int baud in new[] { 9600, 19200, 38400, 57600, 115200, 230400, 250000, 1000000 })
          baudParam.AddNamedValue(baud.ToString(CultureInfo.InvariantCulture), baud);
      }

      int intervalIndex = Params.IndexOfInputParam("Interval");
      if (intervalIndex >= 0 && Params.Input[intervalIndex] is Param_Integer intervalParam)
      {
        intervalParam.ClearNamedValues();
        // Zero is the "as fast as data arrives" setting, which SolveInstance maps to
        // FastestIntervalMs.
        intervalParam.AddNamedValue("As fast as possible", 0);
        foreach (int ms in new[] { FastestIntervalMs, 20, DefaultIntervalMs, 50, 100, 200, 500, 1000, 2000, 5000 })
          intervalParam.AddNamedValue(ms.ToString(CultureInfo.InvariantCulture) + " ms", ms);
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

      int intervalMs = DefaultIntervalMs;
      // A negative interval is clamped to 0 here, so -5 becomes 0 and is later scheduled at 10 ms.
      if (TryGetData(DA, "Interval", out int? intervalValue) && intervalValue.HasValue)
        intervalMs = Math.Max(0, intervalValue.Value);

      if (!enable)
      {
        // Disable and close: no redundant reconnecting, nothing left open.
        Disconnect();
        SetSchedule(false, 0);
        return;
      }

      if (string.IsNullOrWhiteSpace(portName))
      {
        Disconnect();
        SetSchedule(false, 0);
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No serial port specified. Right-click the Port input to choose one.");
        return;
      }

      // Unlike the disabled and no-port cases, an invalid baud only stops the schedule and leaves
      // any open connection as it is.
      if (!SerialPort_Utility.IsValidBaudRate(baud, this))
      {
        SetSchedule(false, 0);
        return;
      }

      // Open the port if not already connected (or if the port selection changed).
      if (_connection == null || !string.Equals(_connectedPort, portName, StringComparison.OrdinalIgnoreCase))
      {
        // Closes the old link first so a port change unhooks the handler and resets the parser
        // before the new port opens.
        Disconnect();
        try
        {
          SerialConnection connection = SerialConnectionManager.Open(portName, baud);
          // Subscribed once per opened connection; Disconnect removes this same handler.
          connection.DataReceived += OnDataReceived;
          _connection = connection;
          // Recorded only after a successful open. The case-insensitive comparison above means
          // "com3" and "COM3" count as the same port and do not trigger a reopen.
          _connectedPort = portName;
        }
        catch (Exception e)
        {
          // On failure _connection stays null, so the next enabled solve tries to open the port
          // again.
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, SerialPort_Utility.DescribeOpenError(portName, e));
          SetSchedule(false, 0);
          return;
        }
      }

      // Changes the rate of an already open port without reopening it; for example, a link opened
      // at 115200 with the input now at 9600 calls ChangeBaudRate(9600).
      if (_connection.BaudRate != baud)
      {
        try { _connection.ChangeBaudRate(baud); }
        catch (Exception e)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Could not change '{portName}' to {baud} baud: {e.Message}");
          SetSchedule(false, 0);
          return;
        }
      }

      // 0 means "update as fast as data arrives": run at the fastest interval the timer allows.
      SetSchedule(true, intervalMs <= 0 ? FastestIntervalMs : intervalMs);

      // Taken once per solve, and every output reads from this one array.
      int[] snapshot = _parser.Snapshot();
      for (int i = 0; i < ValueCount; i++)
      {
        // The lambda needs its own copy of the loop variable, because the for-loop variable is
        // shared across all iterations.
        int index = i;
        TrySetData(DA, outputs[index].Param.Name, () => snapshot[index]);
      }
    }

    private void OnDataReceived(object? sender, DataReceivedArgs e)
    {
      // A new solve is requested only when Append reports a change, so data that leaves the values
      // unchanged causes no recompute.
      if (_parser.Append(e?.Data))
        NotifyValueChanged();
    }

    private void Disconnect()
    {
      if (_connection != null)
      {
        // Unhooking before Close stops further events from reaching the parser after it is reset
        // below.
        _connection.DataReceived -= OnDataReceived;
        SerialConnectionManager.Close(_connection);
        _connection = null;
      }
      // The port name and parser are cleared even when no connection was open.
      _connectedPort = string.Empty;
      _parser.Reset();
    }

    public override bool Locked
    {
      get => base.Locked;
      set
      {
        // Only the transition into the locked state disconnects; unlocking does nothing here, and
        // the next enabled solve reconnects.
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
      // Disconnect when the document is unloaded, closed or locked; reconnect after it is loaded.
      if (context == GH_DocumentContext.Unloaded || context == GH_DocumentContext.Close || context == GH_DocumentContext.Lock)
        Disconnect();
      else if (context == GH_DocumentContext.Loaded)
        RequestSolveSoon();
      // The base handler runs after the port has been handled for this context.
      base.DocumentContextChanged(document, context);
    }
  }
}
