/*
 * Stages digital-output pin claims and high/low values for each connected board session while the
 * component solves, then commits them once when the solve ends. BeforeSolveInstance empties the
 * staging maps, SolveInstance runs once per data branch and appends that branch's claims and
 * pin/value pairs, and AfterSolveInstance calls Commit. Commit retracts sessions that are no
 * longer staged, declares the pins, reports any conflicts or board errors, and sends one set per
 * session when the values or the session generation have changed. A BoardsChanged subscription
 * triggers a new solve, and the claims are retracted when the component is locked, removed,
 * unloaded or closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IOComponents;
using Firefly2.Serial.Firmata2;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Firefly2.GH1.Arduino
{
    public class Component_DigitalWrite : ScheduledZuiComponent
    {
        private static readonly ParamDefinition[] inputs = new ParamDefinition[]
        {
            new ParamDefinition(new Param_Board() { Optional = true }, ParamRelevance.Primary),
            new ParamDefinition(new Param_Pin() { RequiredMode = "dout", Description = "The digital output pin(s) to drive. Right-click to pick from the connected board.", Optional = true }, ParamRelevance.Primary),
            ParamDefinition.Create<Param_Boolean>("Values", "Vl", "True = high (5V/3.3V), false = low (0V). One value drives every pin; several pair off with the pins in order.", GH_ParamAccess.list, true, ParamRelevance.Primary)
        };

        private static readonly ParamDefinition[] outputs = new ParamDefinition[]
        {
            ParamDefinition.Create<Param_String>("Output", "Op", "The command sent to the board for this branch.", GH_ParamAccess.item)
        };

        // Pin/value pairs for this solve, gathered in SolveInstance and committed in AfterSolveInstance.
        // A null or invalid Board has no entry, so its pins and values are not applied.
        private readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins = new Dictionary<BoardSession, List<PinAssignment>>();
        /// <summary>
        /// Per session, the target/value pairs from every branch, concatenated in solve order;
        /// Commit builds its change signature from this list.
        /// </summary>
        private readonly Dictionary<BoardSession, List<KeyValuePair<string, int>>> _stagedPairs = new Dictionary<BoardSession, List<KeyValuePair<string, int>>>();

        // Last values committed per session (and the generation at commit), so an unchanged parameter does not
        // trigger another set when the graph is re-run.
        private readonly List<BoardSession> _declaredSessions = new List<BoardSession>();
        /// <summary>
        /// Space-joined "target=value" text of the last batch sent to each session, compared in
        /// Commit to skip repeats.
        /// </summary>
        private readonly Dictionary<BoardSession, string> _lastPairs = new Dictionary<BoardSession, string>();
        /// <summary>
        /// Session generation at the last send; if it differs, an unchanged batch is sent again.
        /// </summary>
        private readonly Dictionary<BoardSession, int> _lastGeneration = new Dictionary<BoardSession, int>();

        public Component_DigitalWrite() : base("Digital Write", "DWrite", "Set digital output pins on a microcontroller board high or low. This can be useful for turning LEDs on and off, triggering relays, or activating buzzers.", "Firefly 2", "Serial")
        {
        }

        public override Guid ComponentGuid => new Guid("9f3b62e1-7ad0-4c58-b3f2-08e6a45d17c9");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => ComponentIcons.Load("Component_DigitalWrite");

        protected override ParamDefinition[] Inputs => inputs;

        protected override ParamDefinition[] Outputs => outputs;

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Without clearing, claims from earlier solves would pile up and the same pins would
            // look listed twice, which Declare reports as a conflict.
            _stagedPins.Clear();
            _stagedPairs.Clear();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Runs once per branch, so several branches can add to the same session's staged lists
            // during one solve.
            TryGetData(DA, "Board", out GH_Board board);

            List<int> pins = new List<int>();
            DA.GetDataList("Pins", pins);

            List<bool> values = new List<bool>();
            DA.GetDataList("Values", values);

            // Nothing is staged for this branch, so Commit retracts an earlier declaration unless
            // another branch stages the same session; SetSchedule(true, 1000) keeps re-solving
            // until a board appears.
            if (board == null || !board.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No board. Connect one to the Board input, or right-click it to pick a connected one.");
                SetSchedule(true, 1000);
                return;
            }

            BoardSession session = BoardSessionManager.Find(board.Value, OnPingDocument());
            if (session == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"The board on {board.Value} is not connected.");
                SetSchedule(true, 1000);
                return;
            }

            // No schedule is set here, because the pins input has to change before a re-solve
            // could help.
            if (pins.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No pins specified. Right-click the Pins input to pick from the connected board.");
                return;
            }

            // Pin numbers become targets such as "d13" for pin 13.
            string[] branchTargets = pins.Select(p => "d" + p).ToArray();

            // Claim each branch's pins separately, so a repeat across branches is reported as a conflict.
            if (!_stagedPins.TryGetValue(session, out List<PinAssignment> claims))
            {
                _stagedPins[session] = claims = new List<PinAssignment>();
            }

            // Claims are added before the values check, so pins are declared even when no values
            // are given.
            claims.AddRange(branchTargets.Select(t => new PinAssignment(t, "dout")));

            // No values: the component only claims the pins.
            if (values.Count == 0)
            {
                return;
            }

            // Build this branch's pairs; the write happens in Commit.
            if (!_stagedPairs.TryGetValue(session, out List<KeyValuePair<string, int>> pairs))
            {
                _stagedPairs[session] = pairs = new List<KeyValuePair<string, int>>();
            }

            KeyValuePair<string, int>[] branchPairs = new KeyValuePair<string, int>[branchTargets.Length];
            for (int i = 0; i < branchTargets.Length; i++)
            {
                // The last value repeats for any extra pins and surplus values are ignored; for
                // example, pins 2,3,4 with values true,false give d2=1 d3=0 d4=0.
                branchPairs[i] = new KeyValuePair<string, int>(branchTargets[i], values[System.Math.Min(i, values.Count - 1)] ? 1 : 0);
            }

            pairs.AddRange(branchPairs);

            // Reports only this branch's pairs, for example "set d2=1 d3=0 d4=0", even though the
            // session list holds all branches.
            TrySetData(DA, "Output", () => "set " + string.Join(" ", branchPairs.Select(p => $"{p.Key}={p.Value}")));
        }

        protected override void AfterSolveInstance()
        {
            // Commit runs after every branch has been staged, so each session is declared once
            // with its full claim list.
            Commit();
            base.AfterSolveInstance();
        }

        // Commits this frame's staged pins and values once per solve: retracts sessions that were not staged this
        // frame, then declares the pins on each session and writes its values.
        private void Commit()
        {
            // Sessions declared last time but not staged now are retracted, and their tracking is
            // dropped so their values are sent again if they return.
            foreach (BoardSession old in _declaredSessions.Where(s => !_stagedPins.ContainsKey(s)).ToArray())
            {
                old.Retract(InstanceGuid);
                _lastPairs.Remove(old);
                _lastGeneration.Remove(old);
            }

            // Records every staged session, including those that later fail the conflict or error
            // checks, so that the next Commit or RetractAll still retracts them.
            _declaredSessions.Clear();
            _declaredSessions.AddRange(_stagedPins.Keys);

            foreach (KeyValuePair<BoardSession, List<PinAssignment>> entry in _stagedPins)
            {
                BoardSession session = entry.Key;

                // Declare the pins with no report need.
                session.Declare(InstanceGuid, entry.Value, null);

                // A contested pin skips the whole session, and none of its values are written.
                IReadOnlyList<string> contested = session.ConflictsFor(InstanceGuid);
                if (contested.Count > 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Contested pin(s) on {session.PortName}: {string.Join(", ", contested.Select(Firmata2Messages.DisplayTarget))} — claimed by another component, or listed more than once.");
                    continue;
                }

                ReplyMessage issue = session.BoardErrorFor(InstanceGuid);
                if (issue != null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, issue.Verb == "cfg" ? Firmata2Messages.DescribeRejectedConfig(issue, "digital output") : Firmata2Messages.DescribeRejectedSet(issue));
                    continue;
                }

                // An entry exists only if at least one branch had values; pins that are only
                // claimed send nothing.
                if (_stagedPairs.TryGetValue(session, out List<KeyValuePair<string, int>> pairs) && pairs.Count > 0)
                {
                    // The signature is left unrecorded, so the batch is still treated as changed
                    // when the session is running.
                    if (session.Protocol.State != SessionState.Running)
                    {
                        SetSchedule(true, 1000);
                        continue;
                    }

                    // One set per changed batch. Unchanged values are not re-sent unless the session generation changed.
                    string signature = string.Join(" ", pairs.Select(p => $"{p.Key}={p.Value}"));
                    // A send is skipped only when both the signature and the generation match the
                    // last send.
                    if (_lastPairs.TryGetValue(session, out string lastPairs) && lastPairs == signature && _lastGeneration.TryGetValue(session, out int lastGeneration) && lastGeneration == session.Generation)
                    {
                        continue;
                    }

                    session.SetOutputs(InstanceGuid, pairs);
                    _lastPairs[session] = signature;
                    _lastGeneration[session] = session.Generation;
                }
            }
        }

        private void OnBoardsChanged(object sender, EventArgs e)
        {
            // A change in the available boards can make a missing session resolvable, so a new
            // solve is requested.
            RequestSolveSoon();
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Removing first stops repeated AddedToDocument calls from subscribing the handler
            // more than once.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            BoardSessionManager.BoardsChanged += OnBoardsChanged;
        }

        /// <summary>
        /// Clearing _lastPairs and _lastGeneration makes the next Commit re-send values instead of
        /// treating them as unchanged.
        /// </summary>
        private void RetractAll()
        {
            foreach (BoardSession session in _declaredSessions)
            {
                session.Retract(InstanceGuid);
            }

            _declaredSessions.Clear();
            _lastPairs.Clear();
            _lastGeneration.Clear();
        }

        public override bool Locked
        {
            get => base.Locked;
            set
            {
                // Claims are retracted only on the change from unlocked to locked; unlocking
                // declares nothing here, and the next solve's Commit does that.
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
            RetractAll();
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Unsubscribing and retracting on unload or close releases this component's pins on
            // the sessions.
            if (context == GH_DocumentContext.Unloaded || context == GH_DocumentContext.Close)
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
