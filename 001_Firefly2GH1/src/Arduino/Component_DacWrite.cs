/*
 * Drives hardware DAC outputs on connected boards from Grasshopper values. Each solve first clears
 * the per-session staging. Every branch then adds its DAC claims and its target/value pairs to the
 * list for its board session. After all branches have run, Commit declares the claims on each
 * session, reports conflicts and board errors or warnings, and sends the combined pairs only when
 * they differ from the last send or the session generation has changed. Claims are retracted when
 * the component is locked or removed, or when its document closes or unloads; board-list changes
 * trigger a new solve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Firefly2.GH1;
using IOComponents;
using Firefly2.Serial.Firmata2;
using Rhino.Geometry;

namespace Firefly2.GH1.Arduino
{
    public class Component_DacWrite : ScheduledZuiComponent
    {
        /// <summary>
        /// Upper bound used when the session reports no capabilities or has no entry for the
        /// target.
        /// </summary>
        private const int FallbackMax = 4095;

        private static readonly ZuiComponent.ParamDefinition[] inputs = new[]
            {
                new ZuiComponent.ParamDefinition(new Param_Board{Optional=true}),
                new ZuiComponent.ParamDefinition(new Param_Pin{RequiredMode="dac",PinPrefix="dac",NickName="Dc", Description="The DAC(s) to drive. Right-click to pick from the connected board.", Optional=true}),
                ZuiComponent.ParamDefinition.Create<Param_Integer>("Values","Vl","The DAC value(s), 0 to the DAC's maximum (4095 on a 12-bit DAC). One value drives every DAC; several pair off with the DACs in order.", GH_ParamAccess.list, true),
            };

        private static readonly ZuiComponent.ParamDefinition[] outputs = new[]
            {
                ZuiComponent.ParamDefinition.Create<Param_String>("Output","Op","The command sent to the board for this branch.", GH_ParamAccess.item, false),
                ZuiComponent.ParamDefinition.Create<Param_Integer>("Values","Vl","The value(s) actually applied, per DAC — same as the input unless clamped to the DAC's range.", GH_ParamAccess.list, false),
            };

        public Component_DacWrite() : base("DAC Write", "DACWrite",
            "Write true analog voltages to a board's hardware DAC(s). Unlike Analog Write (which is PWM), this drives a real analog output — useful for audio, precise voltage references, or smoothly varying signals. Only boards with a DAC (such as the Due or Uno R4) offer one.",
            "Firefly 2", "Serial") { }

        public override Guid ComponentGuid => new Guid("b7e4c1a9-6d02-4f38-9a5e-1c8047f3d6b0");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => ComponentIcons.Load("Component_DacWrite");
        protected override ZuiComponent.ParamDefinition[] Inputs => inputs;
        protected override ZuiComponent.ParamDefinition[] Outputs => outputs;

        /// <summary>
        /// Pin claims collected from every branch of the current solve, grouped by board session,
        /// so each session gets one combined declaration.
        /// </summary>
        private readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins = new();
        /// <summary>
        /// Target/value pairs from every branch of the current solve, grouped by session, which
        /// Commit sends as one batch.
        /// </summary>
        private readonly Dictionary<BoardSession, List<KeyValuePair<string, int>>> _stagedPairs = new();
        /// <summary>
        /// Sessions declared at the last commit; Commit compares them with the new staging to find
        /// sessions whose claims must be retracted.
        /// </summary>
        private readonly List<BoardSession> _declaredSessions = new();
        /// <summary>
        /// Joined "target=value" text of the last batch sent per session; together with
        /// _lastGeneration it lets Commit skip identical resends.
        /// </summary>
        private readonly Dictionary<BoardSession, string> _lastPairs = new();
        private readonly Dictionary<BoardSession, int> _lastGeneration = new();

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Cleared before the first branch so claims and pairs from a previous solve never leak
            // into this solve's commit.
            _stagedPins.Clear();
            _stagedPairs.Clear();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            TryGetData<GH_Board>(DA, "Board", out var board);

            var pins = new List<int>();
            DA.GetDataList("Pins", pins);
            var values = new List<int>();
            DA.GetDataList("Values", values);

            if (board == null || !board.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No board. Connect one to the Board input, or right-click it to pick a connected one.");
                // Re-runs the solve after 1000 ms, so the component keeps retrying until a board
                // appears.
                SetSchedule(true, 1000);
                return;
            }
            var session = BoardSessionManager.Find(board.Value, OnPingDocument());
            if (session == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"The board on {board.Value} is not connected.");
                SetSchedule(true, 1000);
                return;
            }
            if (pins.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No DAC specified. Right-click the DAC input to pick from the connected board. Only boards with a DAC (Due, Uno R4) have any.");
                // No reschedule here, unlike the board checks above, because only changed input
                // can supply a pin.
                return;
            }

            // Pin numbers become protocol targets, e.g. pins [0, 1] give "dac0" and "dac1".
            var targets = pins.Select(d => $"dac{d}").ToArray();
            if (!_stagedPins.TryGetValue(session, out var staged))
                _stagedPins[session] = staged = new List<PinAssignment>();
            // Claims are staged even when no values arrive, so the DACs stay reserved for this
            // component.
            staged.AddRange(targets.Select(target => new PinAssignment(target, "dac")));

            if (values.Count == 0) return;

            var capabilities = session.Protocol.Capabilities;
            if (!_stagedPairs.TryGetValue(session, out var staging))
                _stagedPairs[session] = staging = new List<KeyValuePair<string, int>>();
            var branchPairs = new KeyValuePair<string, int>[targets.Length];
            var clamped = new int[targets.Length];
            for (int i = 0; i < targets.Length; i++)
            {
                // The last value repeats for the extra pins: three pins with values [5, 7] give 5,
                // 7, 7. Surplus values are ignored.
                int requested = values[Math.Min(i, values.Count - 1)];
                branchPairs[i] = new KeyValuePair<string, int>(targets[i], requested);
                // The board's reported maximum for this target, or FallbackMax if any lookup step
                // yields null.
                int max = capabilities?.Find(targets[i])?.MaxValue("dac") ?? FallbackMax;
                // The clamped number only feeds the Values output: with max 4095, a request of
                // 5000 shows 4095 and -3 shows 0, while the pair keeps the requested value.
                clamped[i] = Math.Clamp(requested, 0, max);
            }
            staging.AddRange(branchPairs);
            DA.SetDataList("Values", clamped);

            // Shows this branch's command with the requested values, e.g. "set dac0=100 dac1=200".
            TrySetData(DA, "Output", () => "set " + string.Join(" ", branchPairs.Select(p => $"{p.Key}={p.Value}")));
        }

        protected override void AfterSolveInstance()
        {
            // Runs after every branch has staged its data, so each session sees the whole solve at
            // once.
            Commit();
            base.AfterSolveInstance();
        }

        private void Commit()
        {
            // Sessions that got no pins in this solve lose their claims and their cached send
            // state.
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
                // All branches' pins for this session are declared together under the component's
                // InstanceGuid.
                session.Declare(InstanceGuid, pins);

                var conflicts = session.ConflictsFor(InstanceGuid);
                if (conflicts.Count > 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Contested DAC(s) on {session.PortName}: {string.Join(", ", conflicts.Select(Firmata2Messages.DisplayTarget))} — claimed by another component, or listed more than once.");
                    // A contested claim skips sending to this session, although other sessions are
                    // still processed.
                    continue;
                }

                var rejection = session.BoardErrorFor(InstanceGuid);
                if (rejection != null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        rejection.Verb == "cfg"
                            ? Firmata2Messages.DescribeRejectedConfig(rejection, "DAC")
                            : Firmata2Messages.DescribeRejectedSet(rejection));
                    continue;
                }
                else
                {
                    var clamped = session.BoardWarningFor(InstanceGuid);
                    if (clamped != null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            Firmata2Messages.DescribeAdjustedValues(clamped, "DAC output", string.Empty));
                    }
                }

                if (_stagedPairs.TryGetValue(session, out var pairs) && pairs.Count > 0)
                {
                    // Nothing is sent until the protocol is running; a retry one second later
                    // attempts the send again.
                    if (session.Protocol.State != SessionState.Running)
                    {
                        SetSchedule(true, 1000);
                        continue;
                    }

                    var next = string.Join(" ", pairs.Select(p => $"{p.Key}={p.Value}"));
                    // Skips the send only if the text and the session generation both match the
                    // last send. A new generation forces a resend of unchanged values.
                    if (_lastPairs.TryGetValue(session, out var prev) && prev == next && _lastGeneration.TryGetValue(session, out var gen) && gen == session.Generation)
                        continue;

                    session.SetOutputs(InstanceGuid, pairs);
                    _lastPairs[session] = next;
                    _lastGeneration[session] = session.Generation;
                }
            }
        }

        /// <summary>
        /// Any change to the set of boards triggers a new solve so the component can pick up or
        /// lose its session.
        /// </summary>
        private void OnBoardsChanged(object? sender, EventArgs e) => RequestSolveSoon();

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Removing the handler before adding it keeps a repeated AddedToDocument from
            // subscribing twice.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            BoardSessionManager.BoardsChanged += OnBoardsChanged;
        }

        /// <summary>
        /// Releases every claim and clears the caches, so the next solve declares the claims again
        /// and resends the values.
        /// </summary>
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
                // Retracts only when the component goes from unlocked to locked; unlocking relies
                // on the next solve to declare the claims again.
                if (value && !base.Locked)
                    RetractAll();
                base.Locked = value;
            }
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Unsubscribes before retracting so a board change cannot trigger a solve for a
            // removed component.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            RetractAll();
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Close and Unload release the claims so the DACs are free for other documents.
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
                // Requests a solve, which stages and declares the claims again because RetractAll
                // emptied the records at unload.
                RequestSolveSoon();
            }
            base.DocumentContextChanged(document, context);
        }
    }
}
