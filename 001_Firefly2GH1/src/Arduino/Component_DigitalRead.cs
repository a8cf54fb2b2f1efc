using Firefly2.Serial.Firmata2;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using IOComponents;

namespace Firefly2.GH1.Arduino
{
    /// <summary>
    /// Reads digital input pins. The component subscribes read reports on the resolved
    /// plugged-in firmata2 board, samples every staged branch from the last reports, and
    /// schedules a wake so it refreshes without a new input.
    /// Pins are numbers on the digital side (dN).
    /// </summary>
    public class Component_DigitalRead : ScheduledZuiComponent
    {
        private const int DefaultIntervalMs = 33;

        private static readonly ParamDefinition[] inputs = new ParamDefinition[]
        {
            new ParamDefinition(new Param_Board { Optional = true }),
            new ParamDefinition(new Param_Pin { RequiredMode = "din", PinPrefix = "d", Description = "The digital input pin(s) to read. Right-click to pick from the connected board.", Optional = true }),
            ParamDefinition.Create<Param_Integer>("Interval", "Iv", "Milliseconds between samples on the board. In Update on Change mode this is the scan rate (a coarser value doubles as a debounce).", DefaultIntervalMs),
            ParamDefinition.Create<Param_Boolean>("Pullup", "Pu", "Enable the pins' internal pull-up resistors (button wiring: pin to GND reads 1 when open, 0 when pressed).", false, relevance: ParamRelevance.Occasional),
        };

        private static readonly ParamDefinition[] outputs = new ParamDefinition[]
        {
            ParamDefinition.Create<Param_String>("Output", "Op", "The report subscription requested for this branch.", GH_ParamAccess.item, false),
            ParamDefinition.Create<Param_Integer>("Values", "Vl", "The latest value for each pin (0 or 1).", GH_ParamAccess.list, false),
        };

        // "Update on Change": refresh only when a pin flips, scanned at Interval.
        private bool _changeMode;

        public Component_DigitalRead() : base(
            name: "Digital Read",
            nickname: "Digital",
            description: "Read digital input pins on a microcontroller board. This can be useful for detecting motion, button presses, or monitoring limit switches.",
            category: "Firefly 2",
            subCategory: "Serial")
        { }

        public override System.Guid ComponentGuid => new System.Guid("3aa1c9f7-64f8-4d52-9b0e-c15d20a7b8e4");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap? Icon => ComponentIcons.Load(nameof(Component_DigitalRead));
        protected override ParamDefinition[] Inputs => inputs;
        protected override ParamDefinition[] Outputs => outputs;

        public override void VariableParameterMaintenance()
        {
            base.VariableParameterMaintenance();
            // The scan interval is milliseconds: 0 means free-run, positive are whole-ms scans.
            var intervalIndex = Params.IndexOfInputParam("Interval");
            if (intervalIndex >= 0 && Params.Input[intervalIndex] is Param_Integer iv)
            {
                // The named values are cleared before being added so that repeated maintenance
                // calls do not pile up duplicate entries.
                iv.ClearNamedValues();
                iv.AddNamedValue("As fast as possible", 0);
                foreach (var ms in new[] { 10, 20, DefaultIntervalMs, 50, 100, 200, 500, 1000, 2000, 5000 })
                    iv.AddNamedValue($"{ms.ToString(CultureInfo.InvariantCulture)} ms", ms);
            }
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            var intervalItem = Menu_AppendItem(menu, "Update by Interval", (s, e) => SetMode(false), true, !_changeMode);
            intervalItem.ToolTipText = "The board reports every sample (sampling a live signal).";
            var changeItem = Menu_AppendItem(menu, "Update on Change", (s, e) => SetMode(true), true, _changeMode);
            changeItem.ToolTipText = "The board reports only when a pin flips — the definition stays idle while switches hold still.";
        }

        private void SetMode(bool changeMode)
        {
            // A click on the mode that is already active records no undo step and does not expire
            // the solution.
            if (_changeMode == changeMode) return;
            RecordUndoEvent("Digital Read Mode");
            _changeMode = changeMode;
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("ChangeMode", _changeMode);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // A document that never wrote the mode keeps Update by Interval.
            _changeMode = false;
            // The flag is reset to false before reading because TryGetBoolean leaves it unchanged
            // when the key is absent, and the component may already hold a value from before.
            reader.TryGetBoolean("ChangeMode", ref _changeMode);
            return base.Read(reader);
        }

        // Everything the component wants is staged in SolveInstance and committed at the end.
        // The ReportHold survives across solves — it holds branches at their last reported
        // values so a transient pass never blanks an output.
        private readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins = new();
        private readonly Dictionary<BoardSession, List<string>> _stagedTargets = new();
        private readonly Dictionary<BoardSession, int> _stagedInterval = new();

        // Sessions declared at the last commit; a session no longer staged is retracted at the next commit.
        private readonly List<BoardSession> _declaredSessions = new();
        private readonly HashSet<BoardSession> _watching = new();
        private readonly ReportHold _hold = new();

        // What the report handler refreshes at, per session: the targets and the delta mode.
        // Written on the UI thread; read on the serial receive thread in OnReportReceived.
        private readonly object _needsGate = new();
        private readonly Dictionary<BoardSession, (string[] Targets, int Delta)> _committedNeeds
            = new();

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Staging is cleared on every pass, so anything not staged again during this solve is
            // retracted by Commit.
            _stagedPins.Clear();
            _stagedTargets.Clear();
            _stagedInterval.Clear();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            TryGetData<GH_Board>(DA, "Board", out var ghBoard);
            var pinIndexes = new List<int>();
            DA.GetDataList("Pins", pinIndexes);
            var interval = DefaultIntervalMs;
            // A negative Interval is treated as 0, and a missing value keeps the default of 33 ms.
            if (TryGetData<int>(DA, "Interval", out var intervalMs) && intervalMs.HasValue) interval = System.Math.Max(0, intervalMs.Value);
            var pullup = false;
            if (TryGetData<bool>(DA, "Pullup", out var pu)) pullup = pu.GetValueOrDefault();

            if (ghBoard is null || !ghBoard.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No board. Connect one to the Board input, or right-click it to pick a connected one.");
                // While there is no usable board, the component polls once a second so that a
                // board plugged in later gets picked up.
                SetSchedule(true, 1000);
                return;
            }
            // Resolved plugged-in only: a board that is not connected resolves to nobody,
            // and this branch says so rather than guessing.
            var session = BoardSessionManager.Find(ghBoard.Value, OnPingDocument());
            if (session is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The board on " + ghBoard.Value + " is not connected.");
                SetSchedule(true, 1000);
                return;
            }
            // With no pins nothing is staged, so the commit that follows retracts any earlier
            // subscription for this board.
            if (pinIndexes.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No pins specified. Right-click the Pins input to pick from the connected board.");
                return;
            }

            var targets = pinIndexes.Select(p => "d" + p).ToArray();
            // The first branch for a session creates both staging lists together, so _stagedPins
            // always has an entry for every key in _stagedTargets.
            if (!_stagedTargets.TryGetValue(session, out var stagedTargets))
            {
                _stagedTargets[session] = stagedTargets = new List<string>();
                _stagedPins[session] = new List<PinAssignment>();
            }
            stagedTargets.AddRange(targets);
            // Read is din with optional internal pull-up.
            _stagedPins[session].AddRange(targets.Select(t =>
                pullup ? new PinAssignment(t, "din", new[] { "pullup" })
                       : new PinAssignment(t, "din", System.Array.Empty<string>())));
            // Several branches on the same board share one report subscription, so the fastest
            // interval wins: branches asking for 50 and 20 ms on one session declare 20 ms.
            _stagedInterval[session] = _stagedInterval.TryGetValue(session, out var prev) ? System.Math.Min(prev, interval) : interval;

            // Last reported values surface this pass; the wake brings the next ones.
            DA.SetDataList("Values", _hold.Read(session, targets, _changeMode ? 1 : 0));
            // The displayed rate never goes below 10 ms, so an Interval of 0 or 5 reads "every 10"
            // in the Output text, while "As fast as possible" stays on the menu as 0.
            var effective = System.Math.Max(Firmata2Protocol.MinReportIntervalMs, interval); // the board clamps sub-floor; state the truth here
            var deltaSuffix = _changeMode ? " delta 1" : string.Empty;
            TrySetData<string>(DA, "Output", () => $"report {string.Join(",", targets.Distinct())} every {effective}{deltaSuffix}");
        }

        protected override void AfterSolveInstance()
        {
            Commit();
            base.AfterSolveInstance();
        }

        // The board's desired set is composed from what this component declares this solve.
        // Sessions no longer staged are retracted; each staged session is declared and watched.
        private void Commit()
        {
            // The set is copied with ToArray first so retracting and forgetting sessions cannot
            // disturb the enumeration; the hold and the committed needs are cleared together so
            // the receive thread stops asking about a session that is gone.
            foreach (var session in _declaredSessions.Where(s => !_stagedTargets.ContainsKey(s)).ToArray())
            {
                session.Retract(InstanceGuid);
                Unwatch(session);
                _hold.Forget(session);
                lock (_needsGate) _committedNeeds.Remove(session);
            }
            // This must come after the retraction loop, which reads the previous declared set to
            // find the sessions that dropped out.
            _declaredSessions.Clear();
            _declaredSessions.AddRange(_stagedTargets.Keys);

            // Keep the shortest schedule among the healthy branches; a branch with a
            // conflict or a board error hands down no schedule.
            var soonest = int.MaxValue;
            foreach (var (session, staged) in _stagedTargets)
            {
                // Targets are deduplicated and put in ordinal order so the same set of pins always
                // gives the same need, whatever the order in which branches staged them.
                var targets = staged.Distinct().OrderBy(t => t, System.StringComparer.Ordinal).ToArray();
                var interval = _stagedInterval[session];
                var effective = System.Math.Max(Firmata2Protocol.MinReportIntervalMs, interval);
                // The pull-up setting is part of each assignment, so branches that ask for the
                // same pin with and without pull-up survive DistinctAssignments as separate
                // commands and show up as a conflict.
                session.Declare(InstanceGuid, DistinctAssignments(_stagedPins[session]), new ReportNeed(targets, effective, _changeMode ? 1 : 0));
                Watch(session);
                // This is written under the lock because OnReportReceived enumerates the
                // dictionary on the serial receive thread, and an unguarded write during that
                // enumeration would throw.
                lock (_needsGate) _committedNeeds[session] = (targets, _changeMode ? 1 : 0);

                var contested = session.ConflictsFor(InstanceGuid);
                if (contested.Count > 0)
                {
                    // An input conflict is the author's and is not clamped.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Contested pin(s) on {session.PortName}: {string.Join(", ", contested.Select(Firmata2Messages.DisplayTarget))} — in use by a component with a different configuration.");
                    // A contested or rejected branch stays declared and watched, but it adds
                    // nothing to the schedule.
                    continue;
                }
                var boardError = session.BoardErrorFor(InstanceGuid);
                if (boardError is not null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, boardError.Verb == "cfg"
                        ? Firmata2Messages.DescribeRejectedConfig(boardError, "digital input")
                        : Firmata2Messages.DescribeRejectedSet(boardError));
                    continue;
                }
                // In change mode the schedule delta is 0 regardless of Interval, because refreshes
                // come from OnReportReceived rather than from a timer; in interval mode the raw
                // Interval is scheduled, not the clamped effective value.
                soonest = System.Math.Min(soonest, _changeMode ? 0 : interval);
            }
            // When every branch was contested or rejected, soonest stays int.MaxValue and no
            // schedule is set, so the component does not wake for a subscription the board is not
            // honouring.
            if (soonest != int.MaxValue) SetSchedule(true, soonest);
        }

        // One register per pin: the assignment list must not carry a duplicate.
        private static IReadOnlyList<PinAssignment> DistinctAssignments(List<PinAssignment> assignments)
            => assignments.GroupBy(a => a.ToCommand(), System.StringComparer.Ordinal).Select(g => g.First()).ToArray();

        private void Watch(BoardSession session)
        {
            // HashSet.Add returns false for a session that is already watched, so the handler is
            // attached once per session even though Commit calls Watch on every solve.
            if (_watching.Add(session)) session.Protocol.ReportReceived += OnReportReceived;
        }

        private void Unwatch(BoardSession session)
        {
            // Only a session that was actually watched is detached, which keeps the attach and
            // detach calls balanced.
            if (_watching.Remove(session)) session.Protocol.ReportReceived -= OnReportReceived;
        }

        // Runs on the board's serial receive thread. Mark the definition dirty when the
        // report hold says one of this component's subscriptions needs a refresh.
        private void OnReportReceived(object? sender, ReportReceivedEventArgs e)
        {
            var wanted = false;
            // The lock is held only while deciding; NotifyValueChanged is called after it is
            // released so the lock is never held across a call into the component.
            lock (_needsGate)
            {
                foreach (var kvp in _committedNeeds)
                    if (_hold.ShouldRefresh(kvp.Key, kvp.Value.Targets, kvp.Value.Delta))
                    { wanted = true; break; }
            }
            if (wanted) NotifyValueChanged();
        }

        private void OnBoardsChanged(object? sender, System.EventArgs e)
        {
            RequestSolveSoon();
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Removing before adding keeps a single subscription when a component is added to a
            // document more than once.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            BoardSessionManager.BoardsChanged += OnBoardsChanged;
        }

        private void RetractAll()
        {
            foreach (var session in _declaredSessions)
            {
                session.Retract(InstanceGuid);
                Unwatch(session);
                _hold.Forget(session);
            }
            _declaredSessions.Clear();
            lock (_needsGate) _committedNeeds.Clear();
        }

        // A locked component is excluded from solving; the subscription it declared must not
        // outlive the lock.
        public override bool Locked
        {
            get => base.Locked;
            set
            {
                // Retraction runs only on the unlocked-to-locked transition; setting Locked to
                // true a second time does nothing, and unlocking relies on the next solve to
                // declare again.
                if (value && !base.Locked) RetractAll();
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
            // The document is closing or being unloaded.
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
                RequestSolveSoon();
            }
            base.DocumentContextChanged(document, context);
        }
    }
}
