/*
 * Opens and holds one board session for a serial port and baud rate, and reports the session's
 * state and the board's capabilities. Each solve reads Enable, Port and Baud; a different port
 * (ignoring case) or baud releases the held session and acquires a new one from
 * BoardSessionManager, subscribing to its Changed event. The Board output carries only the
 * session's port name, which downstream components such as Analog Write pass to
 * BoardSessionManager.Find. Disabling, an empty port, locking, removal, closing or unloading
 * release the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using IOComponents;
using Firefly2.Serial;
using Firefly2.Serial.Firmata2;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace Firefly2.GH1.Arduino
{
   /// <summary>
   /// Grasshopper component that opens a serial connection to a board.
   /// </summary>
   public class Component_ConnectBoard : ScheduledZuiComponent
   {
      /// <summary>
      /// The held session and the port and baud it was acquired with; each solve compares them with
      /// the inputs to decide whether to reacquire, and ReleaseSession resets all three.
      /// </summary>
      private BoardSession? _session;
      private int _acquiredBaud;
      private string _acquiredPort = string.Empty;

      public Component_ConnectBoard() : base
      (
         "Connect Board",
         "Connect",
         "Connect to a microcontroller board running the Firefly Firmata 2.",
         "Firefly 2", "Serial")
      { }

      public override Guid ComponentGuid => new("4e9a3b71-8c05-4de2-b9f4-62d5a0c17f88");
      public override GH_Exposure Exposure => GH_Exposure.primary;

      protected override System.Drawing.Bitmap Icon => ComponentIcons.Load("Component_ConnectBoard");
      protected override ParamDefinition[] Inputs => inputs;
      protected override ParamDefinition[] Outputs => outputs;

      private static readonly ParamDefinition[] inputs =
      {
         new (new Param_Boolean { Name = "Enable", NickName = "En", Description = "Open the serial port and connect to the board. Set to false to disconnect and close the port." }.SetDefaultValue(true), ParamRelevance.Primary),

         new (new Param_SerialPort { Optional = true }, ParamRelevance.Primary),

         ParamDefinition.Create<Param_Integer>("Baud", "Bd", "The baud rate in bits per second. Leave at 115200 unless you changed BAUD in the Firefly Firmata sketch.", Firmata2Protocol.BaudRate, GH_ParamAccess.item, true, ParamRelevance.Occasional),
      };

      private static readonly ParamDefinition[] outputs =
      {
         new (new Param_Board { Description = "The connected board. Wire this into Firefly components." }, ParamRelevance.Primary),

         ParamDefinition.Create<Param_String>("Description", "Dc", "The board's identity and status, then a description of each pin/resource with its capabilities.", GH_ParamAccess.list, false, ParamRelevance.Secondary),
      };

      public override void VariableParameterMaintenance()
      {
         base.VariableParameterMaintenance();

         // Named values for common rates are cleared first so repeated maintenance calls do not
         // list them twice.
         int index = Params.IndexOfInputParam("Baud");
         if (index >= 0 && Params.Input[index] is Param_Integer baudParam)
         {
            int[] rates = { 9600, 19200, 38400, 57600, 115200, 230400, 250000, 1000000 };

            baudParam.ClearNamedValues();
            foreach (int value in rates)
            {
               baudParam.AddNamedValue(value.ToString(CultureInfo.InvariantCulture), value);
            }
         }
      }

      protected override void SolveInstance(IGH_DataAccess DA)
      {
         bool enabled = false;
         // Enable counts as false when no value is read, even though the parameter defaults to
         // true.
         if (TryGetData(DA, "Enable", out bool? enableValue))
            enabled = enableValue.GetValueOrDefault();

         TryGetData(DA, "Port", out string? port);
         int baud = Firmata2Protocol.BaudRate;
         // Without a Baud value the protocol's BaudRate is used.
         if (TryGetData(DA, "Baud", out int? baudValue) && baudValue is int parsed)
            baud = parsed;

         if (!enabled)
         {
            ReleaseSession();
            Message = "Disabled";
            return;
         }

         if (string.IsNullOrWhiteSpace(port))
         {
            ReleaseSession();
            Message = null;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No serial port specified. Right-click the Port input to choose one.");
            return;
         }

         // "COM3" and "com3" keep the current session, while moving from 115200 to 57600 baud
         // reacquires.
         if (_session is null || _acquiredBaud != baud || !string.Equals(_acquiredPort, port, StringComparison.OrdinalIgnoreCase))
         {
            // The old session is released before the new one is acquired, so a failed Acquire
            // leaves nothing held and the fields cleared.
            ReleaseSession();
            try
            {
               _session = BoardSessionManager.Acquire(port!, baud, OnPingDocument());
               // Fields are recorded only after Acquire succeeds, so a failure leaves them empty
               // and the next solve tries again.
               _session.Changed += OnSessionChanged;
               _acquiredPort = port!;
               _acquiredBaud = baud;
            }
            catch (Exception ex)
            {
               Message = null;
               AddRuntimeMessage(GH_RuntimeMessageLevel.Error, SerialPort_Utility.DescribeOpenError(port!, ex));
               // On an open error another attempt is scheduled after 1000 ms.
               SetSchedule(true, 1000);
               return;
            }
         }

         SetSchedule(true, 0);

         var identity = _session.Protocol.Identity;
         // Running shows the board's display name, or "Connected" without an identity;
         // Incompatible raises an error with the session's description; any other state shows
         // "Connecting…".
         switch (_session.Protocol.State)
         {
            case SessionState.Running:
               Message = identity is null ? "Connected" : identity.DisplayName;
               break;
            case SessionState.Incompatible:
               Message = "Incompatible";
               AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _session.Describe());
               break;
            default:
               Message = "Connecting…";
               break;
         }

         if (_session.LastBoardWarning is { } boardWarning)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Board warning: {boardWarning}");

         if (_session.FirmwareUpdateAvailable)
         {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
               $"This board runs Firefly Firmata {_session.Protocol.Identity?.Version}; this version of Firefly ships 2.0.0. " +
               @"Open Documents/Arduino/Firefly_Firmata_2 in the Arduino IDE " +
               "and upload it to update.");
         }

         // The board output wraps the port name rather than the session object.
         TrySetData(DA, "Board", () => new GH_Board(_session!.PortName));
         TrySetDataList(DA, "Description", () => DescribeBoard(_session!));
      }

      /// <summary>
      /// Yields the session's detail lines first, then one line per capability entry, and stops
      /// after the details when capabilities are not yet known.
      /// </summary>
      private static IEnumerable<string> DescribeBoard(BoardSession session)
      {
         foreach (string line in session.DescribeDetails())
            yield return line;

         var capabilities = session.Protocol.Capabilities;
         if (capabilities is null)
            yield break;

         foreach (var entry in capabilities.Entries)
            yield return Firmata2Messages.DescribeCapability(entry);
      }

      /// <summary>
      /// Relays session changes to the component through NotifyValueChanged, so state changes reach
      /// it between input changes.
      /// </summary>
      private void OnSessionChanged(object? sender, EventArgs e)
      {
         NotifyValueChanged();
      }

      private void ReleaseSession()
      {
         if (_session is not null)
         {
            // Unsubscribing before Release stops a released session from calling back into this
            // component.
            _session.Changed -= OnSessionChanged;
            BoardSessionManager.Release(_session);
            _session = null;
         }

         // Clearing the acquired port and baud forces the next enabled solve to acquire again,
         // even with unchanged inputs.
         _acquiredPort = string.Empty;
         _acquiredBaud = 0;
      }

      public override bool Locked
      {
         get => base.Locked;
         set
         {
            // The session is released only on the change from unlocked to locked.
            if (value && !base.Locked)
            {
               ReleaseSession();
            }
            base.Locked = value;
         }
      }

      public override void RemovedFromDocument(GH_Document document)
      {
         ReleaseSession();
         base.RemovedFromDocument(document);
      }

      public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
      {
         if (context is GH_DocumentContext.Close or GH_DocumentContext.Unloaded)
         {
            // Closing or unloading the document releases the session as removal does.
            ReleaseSession();
         }
         else if (context == GH_DocumentContext.Loaded)
         {
            // Loaded again after unloading: the next solve acquires the board again.
            RequestSolveSoon();
         }
         base.DocumentContextChanged(document, context);
      }
   }
}
