/*
 * Drives servo pins on a shared board session by gathering the work of every branch in a solution
 * and sending it once. BeforeSolveInstance clears the staging dictionaries. Each SolveInstance
 * call then resolves its board's session and appends that branch's pin claims and pin/angle pairs
 * under that session. AfterSolveInstance calls Commit, which declares the claims, reports
 * conflicts and board errors, and sends a set only when the pairs or the session's Generation
 * changed. Sessions that got no pins in a solution have their claims retracted, and RetractAll
 * drops every claim on locking, removal, or document close or unload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Firefly2.Serial.Firmata2;
using IOComponents;

namespace Firefly2.GH1.Arduino
{
    // Declares servo pins on the shared board session and sends the angles to the board via `set`.
    public class Component_ServoWrite : ScheduledZuiComponent
    {
        private static readonly ParamDefinition[] inputs =
        {
            new ParamDefinition(
                new Param_Board { Optional = true, },
                ParamRelevance.Primary
            ),
            new ParamDefinition(
                new Param_Pin { RequiredMode = "servo", Description = "The digital pin(s) the servo signal wires are connected to. Right-click to pick from the connected board.", Optional = true, },
                ParamRelevance.Primary
            ),
            ParamDefinition.Create<Param_Integer>(
                "Angle",
                "An",
                "The servo angle(s) in degrees (0-180). One angle drives every servo; several pair off with the pins in order.",
                GH_ParamAccess.list,
                true,
                ParamRelevance.Primary
            ),
        };

        private static readonly ParamDefinition[] outputs =
        {
            ParamDefinition.Create<Param_String>(
                "Output",
                "Op",
                "The command sent to the board for this branch.",
                GH_ParamAccess.item,
                false,
                ParamRelevance.Primary
            ),
            ParamDefinition.Create<Param_Integer>(
                "Angle",
                "An",
                "The angle(s) actually applied, per pin — same as the input unless a value was clamped to the servo range (0-180°).",
                GH_ParamAccess.list,
                false,
                ParamRelevance.Primary
            ),
        };

        protected override ParamDefinition[] Inputs => inputs;
        protected override ParamDefinition[] Outputs => outputs;

        public Component_ServoWrite()
          : base("Servo Write", "Servo", "Control servo motors connected to pins on a microcontroller board.",
                 "Firefly 2", "Serial")
        {
        }

        public override Guid ComponentGuid => new Guid("6c2e51d9-30af-4b16-8f2d-97e04d81b5a3");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon => ComponentIcons.Load(nameof(Component_ServoWrite));

        // Per-session state, outliving individual solves:
        //   - the pin claim: re-declared on every solve a session is reachable, and retracted
        //     once it isn't
        //   - the last angles sent and the session's Generation, so `set` is only resent when the
        //     setpoint changes or the session was interrupted
        private readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins =
            new Dictionary<BoardSession, List<PinAssignment>>();
        /// <summary>
        /// Pin/angle pairs from every branch of the current solution, keyed by session; a session
        /// appears here only if some branch supplied both pins and angles.
        /// </summary>
        private readonly Dictionary<BoardSession, List<KeyValuePair<string, int>>> _stagedPairs =
            new Dictionary<BoardSession, List<KeyValuePair<string, int>>>();

        /// <summary>
        /// Sessions this component declared claims on at the last Commit; Commit compares them with
        /// _stagedPins to find sessions to retract.
        /// </summary>
        private readonly List<BoardSession> _declaredSessions = new List<BoardSession>();
        /// <summary>
        /// Last pairs text sent per session, such as "d3=90 d5=45", checked against the new text to
        /// skip sends that would repeat it.
        /// </summary>
        private readonly Dictionary<BoardSession, string> _lastPairs =
            new Dictionary<BoardSession, string>();
        /// <summary>
        /// session.Generation at the last send; a different value forces a resend even when the
        /// pairs text is identical.
        /// </summary>
        private readonly Dictionary<BoardSession, int> _lastGeneration =
            new Dictionary<BoardSession, int>();

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Clearing here is needed because SolveInstance runs once per branch and only appends;
            // without it, claims and pairs from the previous solution would be declared and sent
            // again.
            _stagedPins.Clear();
            _stagedPairs.Clear();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            TryGetData(DA, "Board", out GH_Board board);

            var pins = new List<int>();
            DA.GetDataList("Pins", pins);

            var angles = new List<int>();
            DA.GetDataList("Angle", angles);  // optional input

            // With no valid board or session nothing is staged for this branch, so Commit retracts
            // an earlier claim on that session unless another branch staged it; the schedule lets
            // the component try again after 1000.
            if (board == null || !board.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No board. Connect one to the Board input, or right-click it to pick a connected one.");
                SetSchedule(true, 1000); return;
            }

            // Resolve the board's session
            BoardSession session = BoardSessionManager.Find(board.Value, OnPingDocument());
            if (session == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"The board on {board.Value} is not connected.");
                SetSchedule(true, 1000); return;
            }
            // No pins means this branch stages no claim at all.
            if (pins.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No pins specified. Right-click the Pins input to pick from the connected board.");
                return;
            }

            // Turn the selected pins into their targets
            string[] pinTargets = (from p in pins select $"d{p}").ToArray();

            if (!_stagedPins.TryGetValue(session, out List<PinAssignment> declaration))
                _stagedPins[session] = declaration = new List<PinAssignment>();
            // Claims are staged before the angle check, so a branch with pins but no angles still
            // holds its pins.
            declaration.AddRange(from t in pinTargets select new PinAssignment(t, "servo"));

            if (angles.Count == 0)
            {
                // Nothing to set this solve.
                return;
            }

            if (!_stagedPairs.TryGetValue(session, out List<KeyValuePair<string, int>> staged))
                _stagedPairs[session] = staged = new List<KeyValuePair<string, int>>();

            var branchPairs = new KeyValuePair<string, int>[pinTargets.Length];
            var branchAngles = new int[pinTargets.Length];
            for (int j = 0; j < pinTargets.Length; j++)
            {
                // Angles pair with pins by position and the last angle repeats. For example, pins
                // 3, 5, 6 with angles 90, 45 give 90, 45, 45, and a single angle drives every pin.
                int angle = angles[Math.Min(j, angles.Count - 1)];
                branchPairs[j] = new KeyValuePair<string, int>(pinTargets[j], angle);
                // Only the Angle output is clamped; the staged pair and the Output text keep the
                // raw value, so 200 is sent as 200 but reported as 180.
                branchAngles[j] = Math.Clamp(angle, 0, 180);
            }

            staged.AddRange(branchPairs);
            DA.SetDataList("Angle", branchAngles);

            // Output shows only this branch's pairs, such as "set d3=90 d5=45", while Commit sends
            // the pairs of all branches for the session together.
            TrySetData(DA, "Output", () =>
                "set " + string.Join(" ",
                    from p in branchPairs
                    select $"{p.Key}={p.Value}"));
        }

        protected override void AfterSolveInstance()
        {
            Commit();
            base.AfterSolveInstance();
        }

        private void Commit()
        {
            // Collect sessions to remove (no longer present in this solve)
            var sessionsToRemove = _declaredSessions.Where(s => !_stagedPins.ContainsKey(s)).ToArray();

            // Retracting also forgets the last sent pairs and generation, so if the session is
            // staged again later its pairs are sent anew.
            foreach (var session in sessionsToRemove)
            {
                session.Retract(InstanceGuid);

                _lastPairs.Remove(session);
                _lastGeneration.Remove(session);
            }

            // _declaredSessions now matches this solution's staged sessions, including ones whose
            // declaration goes on to report a conflict or error.
            _declaredSessions.Clear();
            _declaredSessions.AddRange(_stagedPins.Keys);

            foreach ((BoardSession session, List<PinAssignment>declaration) in _stagedPins)
            {
                // Declare runs for each staged session on every solution, and the conflict, error
                // and warning checks that follow read the result for this component's
                // InstanceGuid.
                session.Declare(InstanceGuid, declaration);
                IReadOnlyList<string> conflicts = session.ConflictsFor(InstanceGuid);

                if (conflicts.Count > 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Contested pin(s) on {session.PortName}: {string.Join(", ", conflicts.Select(Firmata2Messages.DisplayTarget))} — claimed by another component, or listed more than once.");
                    // A conflict or board error skips sending for this session only; the remaining
                    // sessions are still processed.
                    continue;
                }

                ReplyMessage boardError = session.BoardErrorFor(InstanceGuid);

                if (boardError != null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        boardError.Verb == "cfg"
                            ? Firmata2Messages.DescribeRejectedConfig(boardError, "servo")
                            : Firmata2Messages.DescribeRejectedSet(boardError));
                    continue;
                }

                PendingCommand adjusted = session.BoardWarningFor(InstanceGuid);
                if (adjusted != null)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Firmata2Messages.DescribeAdjustedValues(adjusted, "servo", "°"));

                // Sessions with claims but no angles this solution keep their claim without
                // sending anything.
                if (!_stagedPairs.TryGetValue(session, out List<KeyValuePair<string, int>> pairs) || pairs.Count == 0)
                    continue;

                if (session.Protocol.State != SessionState.Running)
                {
                    // The board is not active yet; check again later.
                    SetSchedule(true, 1000);
                    // _lastPairs is not updated here, so the pairs still count as new once the
                    // session reaches Running.
                    continue;
                }

                // Only resend when the setpoint changes or the session was interrupted (Generation).
                string pairsKey = string.Join(" ", from p in pairs select $"{p.Key}={p.Value}");
                if (_lastPairs.TryGetValue(session, out string lastPairs) &&
                    lastPairs == pairsKey &&
                    _lastGeneration.TryGetValue(session, out int lastGeneration) &&
                    lastGeneration == session.Generation)
                    continue;

                // The pairs text and generation are recorded after sending, so the next identical
                // solution on the same generation is skipped.
                session.SetOutputs(InstanceGuid, pairs);
                _lastPairs[session] = pairsKey;
                _lastGeneration[session] = session.Generation;
            }
        }

        // Re-solve when the set of connected boards changes.
        private void OnBoardsChanged(object sender, EventArgs e)
        {
            RequestSolveSoon();
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Removing the handler before adding it keeps it from being registered twice if the
            // component is added again.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            BoardSessionManager.BoardsChanged += OnBoardsChanged;
        }

        /// <summary>
        /// Retracts on every session from the last Commit and clears the send history, so the next
        /// Commit declares and sends afresh.
        /// </summary>
        private void RetractAll()
        {
            foreach (BoardSession session in _declaredSessions)
                session.Retract(InstanceGuid);

            _declaredSessions.Clear();
            _lastPairs.Clear();
            _lastGeneration.Clear();
        }

        // Locking the definition retracts its claims — a locked definition must not own hardware.
        public override bool Locked
        {
            get => base.Locked;
            set
            {
                // Only locking an unlocked component retracts; unlocking leaves the claims off
                // until the next solve declares them again.
                if (value && !base.Locked) RetractAll();
                base.Locked = value;
            }
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Unsubscribing stops a removed component from being asked to solve when boards
            // change.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            RetractAll();
            base.RemovedFromDocument(document);
        }

        // Closing or unloading the document releases the claims too.
        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            if (context == GH_DocumentContext.Close || context == GH_DocumentContext.Unloaded)
            {
                BoardSessionManager.BoardsChanged -= OnBoardsChanged;
                RetractAll();
            }
            else if (context == GH_DocumentContext.Loaded)
            {
                // Loaded again after unloading: listen for board changes and re-declare the claims.
                BoardSessionManager.BoardsChanged -= OnBoardsChanged;
                BoardSessionManager.BoardsChanged += OnBoardsChanged;
                // A new solve is needed because RetractAll cleared every claim when the document
                // was unloaded.
                RequestSolveSoon();
            }
            base.DocumentContextChanged(document, context);
        }
    }
}
