/*
 * Drives PWM duty values on board pins, staging each data branch's work during the solve and
 * committing it all at once afterwards. A branch that finds a connected session and at least one
 * pin stages its pin tokens, and any value pairs, under that session. Commit, run from
 * AfterSolveInstance, retracts claims on sessions no branch staged this time, then declares the
 * staged pins and sends values only when the pins are uncontested, the board reports no error, the
 * session is Running, and the text or session generation changed. BeforeSolveInstance must empty
 * the staging maps first. Board-list changes request a new solve, and locking, removal, closing or
 * unloading retract every claim.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using IOComponents;
using Firefly2.Serial.Firmata2;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace Firefly2.GH1.Arduino
{
   /// <summary>
   /// Grasshopper component that writes PWM values to board pins.
   /// </summary>
   public class Component_AnalogWrite : ScheduledZuiComponent
   {
      /// <summary>
      /// Upper clamp bound, used when the session has no capabilities or gives no PWM maximum for a
      /// pin.
      /// </summary>
      private const int FallbackMax = 255;

      public Component_AnalogWrite() : base
      (
         "Analog Write",
         "AWrite",
         "Write analog (PWM) values to pins on a microcontroller board. " +
         "This can be useful for controlling devices such as fans and DC motors, as well as " +
         "adjusting LED brightness.",
         "Firefly 2", "Serial")
      { }

      public override Guid ComponentGuid => new("5e0dc784-9b31-4f6a-8d27-c30b81f9e2a5");
      public override GH_Exposure Exposure => GH_Exposure.secondary;

      protected override System.Drawing.Bitmap Icon => ComponentIcons.Load("Component_AnalogWrite");
      protected override ParamDefinition[] Inputs => inputs;
      protected override ParamDefinition[] Outputs => outputs;

      private static readonly ParamDefinition[] inputs =
      {
         new (new Param_Board { Optional = true }, ParamRelevance.Primary),

         new (new Param_Pin { RequiredMode = "pwm", Description = "The PWM-capable pin(s) to drive. Right-click to pick from the connected board.", Optional = true }, ParamRelevance.Primary),

         ParamDefinition.Create<Param_Integer>("Values", "Vl", "The PWM duty value(s), 0 to the pin's maximum (255 on 8-bit boards). One value drives every pin; several pair off with the pins in order.", GH_ParamAccess.list, true, ParamRelevance.Primary),
      };

      private static readonly ParamDefinition[] outputs =
      {
         ParamDefinition.Create<Param_String>("Output", "Op", "The command sent to the board for this branch.", GH_ParamAccess.item, false, ParamRelevance.Primary),
         ParamDefinition.Create<Param_Integer>("Values", "Vl", "The value(s) actually applied, per pin — same as the input unless clamped to the pin's PWM range.", GH_ParamAccess.list, false, ParamRelevance.Primary),
      };

      // An assignment is staged while its branch runs, and committed afterwards.
      private readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins = new();

      // A branch's output settings are staged likewise: the list collects within the branch, and
      // commits only if the pin assignment does.
      private readonly Dictionary<BoardSession, List<KeyValuePair<string, int>>> _stagedPairs = new();

      /// <summary>
      /// Sessions this component declared pins on at the last commit; Commit compares them with the
      /// newly staged sessions to find the claims to retract.
      /// </summary>
      private readonly List<BoardSession> _declaredSessions = new();

      // The last values sent per session, so a solve for some other reason does not
      // resend what nothing changed.
      private readonly Dictionary<BoardSession, string> _lastPairs = new();
      /// <summary>
      /// Paired with _lastPairs: a changed session Generation forces a resend even when the pair
      /// text is identical.
      /// </summary>
      private readonly Dictionary<BoardSession, int> _lastGeneration = new();

      protected override void BeforeSolveInstance()
      {
         base.BeforeSolveInstance();
         // Without this, pins and pairs from the previous solve would be declared and sent again
         // alongside the new ones.
         _stagedPins.Clear();
         _stagedPairs.Clear();
      }

      protected override void SolveInstance(IGH_DataAccess DA)
      {
         TryGetData(DA, "Board", out GH_Board? board);

         var pins = new List<int>();
         DA.GetDataList("Pins", pins);

         var requested = new List<int>();
         DA.GetDataList("Values", requested);

         if (board is null || !board.IsValid)
         {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No board. Connect one to the Board input, or right-click it to pick a connected one.");
            SetSchedule(true, 1000);
            return;
         }

         var session = BoardSessionManager.Find(board.Value, OnPingDocument());
         if (session is null)
         {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"The board on {board.Value} is not connected.");
            SetSchedule(true, 1000);
            return;
         }
         // Returning before staging means this branch claims nothing; if no branch stages a
         // session that was declared before, Commit retracts that claim.
         if (pins.Count == 0)
         {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No pins specified. Right-click the Pins input to pick from the connected board.");
            return;
         }

         // Pin numbers become tokens such as 9 to "d9", and the same tokens serve for claims,
         // capability lookups and the set command.
         var pinTokens = pins.Select(p => $"d{p}").ToArray();

         if (!_stagedPins.TryGetValue(session, out var staged))
            _stagedPins[session] = staged = new List<PinAssignment>();
         // Pins are staged before values are checked, so a branch without values still holds its
         // pins in PWM mode.
         staged.AddRange(pinTokens.Select(t => new PinAssignment(t, "pwm")));

         if (requested.Count == 0)
         {
            // Without values only the pin assignment is declared.
            return;
         }

         var capabilities = session.Protocol.Capabilities;
         var pairs = new KeyValuePair<string, int>[pinTokens.Length];
         var applied = new int[pinTokens.Length];
         for (int i = 0; i < pinTokens.Length; i++)
         {
            // Missing values repeat the last one: pins [3, 5, 6] with values [100, 200] give
            // d3=100, d5=200, d6=200.
            int requestedValue = requested[Math.Min(i, requested.Count - 1)];
            // The pair keeps the requested value; only the applied output list is clamped, so 300
            // on a pin with maximum 255 stays d3=300 here while applied shows 255.
            pairs[i] = new KeyValuePair<string, int>(pinTokens[i], requestedValue);
            int max = capabilities?.Find(pinTokens[i])?.MaxValue("pwm") ?? FallbackMax;
            // Negative requests clamp to 0, for example -5 gives 0.
            applied[i] = Math.Clamp(requestedValue, 0, max);
         }

         if (!_stagedPairs.TryGetValue(session, out var stagedPairs))
            _stagedPairs[session] = stagedPairs = new List<KeyValuePair<string, int>>();
         // Several branches on the same session add to one list, which Commit sends as a single
         // batch.
         stagedPairs.AddRange(pairs);

         DA.SetDataList("Values", applied);
         // For pins 3 and 5 with values 100 and 200 the text is "set d3=100 d5=200", covering this
         // branch only.
         TrySetData(DA, "Output", () => "set " + string.Join(" ", pairs.Select(p => $"{p.Key}={p.Value}")));
      }

      protected override void AfterSolveInstance()
      {
         // Committing after every branch has run lets claims and values reflect the whole solve
         // rather than a single branch.
         Commit();
         base.AfterSolveInstance();
      }

      private void Commit()
      {
         // A dropped session also loses its cached text and generation, so declaring on it again
         // later sends the values anew.
         foreach (var session in _declaredSessions.Where(s => !_stagedPins.ContainsKey(s)).ToArray())
         {
            session.Retract(InstanceGuid);
            _lastPairs.Remove(session);
            _lastGeneration.Remove(session);
         }

         _declaredSessions.Clear();
         _declaredSessions.AddRange(_stagedPins.Keys);

         foreach (var (session, pins) in _stagedPins)
         {
            // Declaring comes first so that ConflictsFor and the board checks judge the claim made
            // in this solve.
            session.Declare(InstanceGuid, pins);

            var conflicts = session.ConflictsFor(InstanceGuid);
            // Conflicts and board errors take precedence over everything else, so values are sent
            // only when both are absent.
            if (conflicts.Count > 0)
            {
               AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Contested pin(s) on {session.PortName}: {string.Join(", ", conflicts.Select(Firmata2Messages.DisplayTarget))} — claimed by another component, or listed more than once.");
            }
            else if (session.BoardErrorFor(InstanceGuid) is { } boardError)
            {
               // A rejection with verb "cfg" is described as a refused PWM configuration; any
               // other verb as a refused set.
               AddRuntimeMessage(GH_RuntimeMessageLevel.Error, boardError.Verb == "cfg"
                  ? Firmata2Messages.DescribeRejectedConfig(boardError, "PWM")
                  : Firmata2Messages.DescribeRejectedSet(boardError));
            }
            else
            {
               var adjusted = session.BoardWarningFor(InstanceGuid);
               if (adjusted is not null)
                  AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Firmata2Messages.DescribeAdjustedValues(adjusted, "PWM output", string.Empty));

               // Sessions whose branches gave pins but no values are declared only.
               if (!_stagedPairs.TryGetValue(session, out var collected) || collected.Count == 0)
                  continue;

               // The board is not ready yet: try again shortly.
               if (session.Protocol.State != SessionState.Running)
               {
                  SetSchedule(true, 1000);
                  continue;
               }

               string text = string.Join(" ", collected.Select(p => $"{p.Key}={p.Value}"));
               // Values are skipped only when both the pair text and the session generation match
               // what was last sent.
               if (_lastPairs.TryGetValue(session, out var previousText)
                  && previousText == text
                  && _lastGeneration.TryGetValue(session, out var previousGeneration)
                  && previousGeneration == session.Generation)
               {
                  // SetOutputs would resend these even though they are unchanged.
                  continue;
               }

               session.SetOutputs(InstanceGuid, collected);
               // The cache is updated only after SetOutputs is called, so a session that was
               // skipped for not Running is sent on a later solve.
               _lastPairs[session] = text;
               _lastGeneration[session] = session.Generation;
            }
         }
      }

      private void OnBoardsChanged(object? sender, EventArgs e)
      {
         RequestSolveSoon();
      }

      public override void AddedToDocument(GH_Document document)
      {
         base.AddedToDocument(document);

         // Removing before adding keeps a repeated AddedToDocument from subscribing the handler
         // twice.
         BoardSessionManager.BoardsChanged -= OnBoardsChanged;
         BoardSessionManager.BoardsChanged += OnBoardsChanged;
      }

      private void RetractAll()
      {
         foreach (var session in _declaredSessions)
            session.Retract(InstanceGuid);

         _declaredSessions.Clear();
         _lastPairs.Clear();
         _lastGeneration.Clear();
      }

      public override bool Locked
      {
         get => base.Locked;
         set
         {
            // Claims are retracted only on the change from unlocked to locked.
            if (value && !base.Locked)
            {
               RetractAll();
            }
            base.Locked = value;
         }
      }

      public override void RemovedFromDocument(GH_Document document)
      {
         BoardSessionManager.BoardsChanged -= OnBoardsChanged;
         // Unsubscribing stops board changes from requesting solves on a removed component.
         RetractAll();
         base.RemovedFromDocument(document);
      }

      public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
      {
         if (context is GH_DocumentContext.Close or GH_DocumentContext.Unloaded)
         {
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            RetractAll();
         }
         else if (context == GH_DocumentContext.Loaded)
         {
            // Loaded again after unloading: listen for board changes and re-declare the claims.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            BoardSessionManager.BoardsChanged += OnBoardsChanged;
            RequestSolveSoon();
         }
         base.DocumentContextChanged(document, context);
      }
   }
}
