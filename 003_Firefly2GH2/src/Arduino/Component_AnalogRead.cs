using GrasshopperIO;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Firefly2.Serial.Firmata2;
using Grasshopper2.UI;
using Grasshopper2.UI.Toolbar;
using Grasshopper2.Undo.Actions;
using Grasshopper2.Undo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Firefly2.GH2.Arduino
{
    /// <summary>
    /// Streams a report subscription from analog-input request components for its board session.
    /// Every solution stages the pins of each branch; when the solution completes, the merged pin
    /// list is declared on the board. The board's reports arrive asynchronously, so the streamer
    /// polls: while the branch is streaming and a newer report has arrived, it requests a re-solve
    /// to pick the sample up. The timer is armed only in streaming flow and stops at document
    /// detach or when the component is disabled.
    /// </summary>
    [IoId("0d7c25b9-4a1e-4f60-9c58-e2b7d4310f86")]
    public sealed class Component_AnalogRead : Component
    {
        private Grasshopper2.Doc.SolutionId _stagingSolution;
        private const int DefaultIntervalMs = 33;
        private const int FastestIntervalMs = 2;
        private const string DeltaModeKey = "FireflyDeltaMode";
        private const string SavedIntervalKey = "FireflySavedInterval";
        private const string SavedDeltaKey = "FireflySavedDelta";
        private const int DefaultDelta = 4;           // the "changes of 4+" preset

        private readonly System.Threading.Timer _timer;
        private volatile bool _streaming;
        private volatile bool _fresh;
        private volatile bool _retryQueued;
        private readonly object _gate = new object();
        private readonly Dictionary<BoardSession, List<string>> _stagedTargets = new Dictionary<BoardSession, List<string>>();
        private readonly Dictionary<BoardSession, int> _stagedInterval = new Dictionary<BoardSession, int>();
        private readonly Dictionary<BoardSession, int> _stagedDelta = new Dictionary<BoardSession, int>();
        private readonly List<BoardSession> _declaredSessions = new List<BoardSession>();
        private readonly HashSet<BoardSession> _watching = new HashSet<BoardSession>();
        private readonly ReportHold _hold = new ReportHold();
        private readonly Dictionary<BoardSession, (string[] Targets, int Delta)> _committedNeeds = new Dictionary<BoardSession, (string[] Targets, int Delta)>();
        private TimeSpan _interval = TimeSpan.FromMilliseconds(DefaultIntervalMs);
        private DateTime _nextDue = DateTime.MaxValue;
        // When a queued retry is due; a stream tick before then polls on and leaves the retry queued.
        private DateTime _retryDue;

        public Component_AnalogRead() : base(
            new Grasshopper2.UI.Nomen(
                "Analog Read",
                "Read analog input pins on a microcontroller board. This can be useful for measuring light levels, temperature, or the position of a rotary potentiometer.",
                "Firefly 2",
                "Serial",
                2))
        {
            _timer = new System.Threading.Timer(Tick);
            DocumentChanged += OnDocumentChanged;
            ActivityChanged += OnActivityChanged;
        }

        public Component_AnalogRead(IReader reader) : base(reader)
        {
            _timer = new System.Threading.Timer(Tick);
            DocumentChanged += OnDocumentChanged;
            ActivityChanged += OnActivityChanged;
        }

        protected override void AddInputs(InputAdder inputs)
        {
            inputs.Add(new Param_Board(), Requirement.MustExist);
            inputs.Add(
                new Param_Pin("ain", "a", true),
                Requirement.MayBeMissing);
            inputs.AddInteger(
                    "Interval",
                    "Iv",
                    "Milliseconds between updates. 0 = update as fast as data arrives.",
                    Access.Item,
                    Requirement.MustExist)
                .Set(DefaultIntervalMs);
        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddText("Output", "Op", "The report subscription requested for this branch.", Access.Item);
            outputs.AddInteger("Values", "Vl", "The latest value for each pin (0-1023 on a 10-bit board; see the board's Description).", Access.Twig);
        }

        /// <summary>Sample every N ms, or report only on change of at least D.</summary>
        public bool DeltaMode
        {
            get => CustomValues.Get(DeltaModeKey, false);
            set
            {
                // Returning early on an unchanged value avoids writing the same custom value
                // again.
                if (DeltaMode == value) return;

                CustomValues.Set(DeltaModeKey, value);
            }
        }

        private void ApplyMode()
        {
            if (Parameters.InputCount < 3
                || Parameters.Input(2) is not IntegerParameter intervalInput)
            {
                return;
            }

            var deltaMode = DeltaMode;
            var wanted = deltaMode ? "Delta" : "Interval";
            // Returns early only when both the name and the presets already fit the mode, so a
            // freshly read parameter with no presets still gets them filled in.
            if (intervalInput.Nomen.Name == wanted && intervalInput.Presets.Count > 0) return;
            // The one integer input serves as the interval in ms or as the delta, depending on the
            // mode; only its name, nickname and presets change.
            intervalInput.ModifyNameAndInfo(wanted, deltaMode
                ? "Report and update only when a pin changed by at least this much since the last report."
                : "Milliseconds between updates. 0 = update as fast as data arrives.");
            intervalInput.UserName = deltaMode ? "Dt" : "Iv";
            intervalInput.Presets.Clear();
            if (deltaMode)
            {
                intervalInput.Presets.Add(
                    "Any change", "Report whenever a pin changes at all.", 1);
                foreach (var delta in new[] { 2, 4, 8, 16, 32, 64 })
                {
                    intervalInput.Presets.Add(
                        $"Changes of {delta}+",
                        $"Report only when a pin changed by at least {delta}.",
                        delta);
                }
            }
            else
            {
                intervalInput.Presets.Add(
                    "As fast as possible", "Update whenever new data arrives (floored to a UI-safe rate).", 0);
                foreach (var ms in new[] { 10, 20, 33, 50, 100, 200, 500, 1000, 2000, 5000 })
                {
                    intervalInput.Presets.Add($"{ms} ms", $"Update every {ms} milliseconds.", ms);
                }
            }
        }

        public override void AppendToInputPanel(Grasshopper2.UI.InputPanel.InputPanel panel)
        {
            base.AppendToInputPanel(panel);
            using (panel.BeginCategory("Update"))
            {
                var toggles = panel.AddBar();
                toggles.AddRadioToggle(
                    icon: null,
                    new Grasshopper2.UI.Nomen("By Interval",
                        "The board reports every N milliseconds (sampling a live signal).",
                        "Mode", "Update"),
                    isActive: !DeltaMode, state => { if (state) SetMode(false); });
                toggles.AddRadioToggle(
                    icon: null,
                    new Grasshopper2.UI.Nomen("On Change",
                        "The board reports only when a value changes by at least N — idle sensors stay silent.",
                        "Mode", "Update"),
                    isActive: DeltaMode, state => { if (state) SetMode(true); });
                foreach (var toggle in toggles.Elements)
                {
                    if (toggle is RadioToggle radioToggle) radioToggle.Style = IconTextStyle.TextOnlyWithBorder;
                }
            }
        }

        private void SetMode(bool deltaMode)
        {
            if (DeltaMode == deltaMode) return;

            AddUndoRecord(
                new VerbNoun("Update", "Mode"),
                new PropertyAction(this, nameof(DeltaMode), Grasshopper2.Undo.Effects.Action, true));

            // Remember the old mode's value before the slot switches, keyed per mode, so
            // toggling back restores it.
            // Only while it is an unwired item — never overwrite a saved value with a connection.
            if (Parameters.InputCount >= 3
                && Parameters.Input(2) is IntegerParameter oldInput
                && oldInput.Inputs.Count == 0)
            {
                var previous = FirstPersistentInt(oldInput);
                if (previous is not null)
                {
                    CustomValues.Set(DeltaMode ? SavedDeltaKey : SavedIntervalKey, previous.Value);
                }
                // The mode has to flip and the slot be renamed before the other mode's saved
                // value, or its default, is written into the same input.
                DeltaMode = deltaMode;
                ApplyMode();
                oldInput.Set(CustomValues.Get(
                    deltaMode ? SavedDeltaKey : SavedIntervalKey,
                    deltaMode ? DefaultDelta : DefaultIntervalMs));
            }
            else
            {
                DeltaMode = deltaMode;
                ApplyMode();
            }

            // Expiring and starting a solution re-stages every branch with the new mode.
            Expire();
            Document?.Solution.Start(SolutionMode.Default);
        }

        /// <summary>
        /// Returns the first integer in the parameter's persistent data, or null when there is none
        /// or reading it throws.
        /// </summary>
        private static int? FirstPersistentInt(AbstractParameter parameter)
        {
            try
            {
                foreach (var twig in parameter.PersistentDataWeak.AllTwigs)
                {
                    for (var i = 0; i < twig.ItemCount; i++)
                    {
                        if (twig.ItemAt(i) is int value) return value;
                    }
                }
            }
            catch
            {
                // fall back to the per-mode default
            }
            return null;
        }

        protected override void Process(IDataAccess access)
        {
            lock (_gate)
            {
                // The first Process call of a new solution wipes what earlier solutions staged, so
                // every branch processed in this solution merges into one fresh list per session.
                if (access.Solution.Id != _stagingSolution)
                {
                    _stagingSolution = access.Solution.Id;
                    _stagedTargets.Clear();
                    _stagedInterval.Clear();
                    _stagedDelta.Clear();
                    // Streaming stays off until a branch reaches the end of Process with a board
                    // and pins, so a solution in which every branch warns leaves the timer
                    // unarmed.
                    _streaming = false;
                }
            }

            access.GetItem<string>(0, out var portName);
            var pinIndices = Array.Empty<int>();
            if (access.GetTwig<int>(1, out var pinsTwig) && pinsTwig is not null)
            {
                pinIndices = pinsTwig.ToItemArray(ToArrayMethod.Copy);
            }

            ApplyMode();
            access.GetItem<int>(2, out var intervalInput);
            var deltaMode = DeltaMode;
            // Only one of interval and delta is ever non-zero: interval mode sends delta 0, and
            // delta mode sends interval 0 with a delta of at least 1.
            var interval = deltaMode ? 0 : Math.Max(0, intervalInput);
            var delta = deltaMode ? Math.Max(1, intervalInput) : 0;

            // Cleared before any early return so a report seen before this solve cannot trigger a
            // re-solve that only shows the same sample again.
            _fresh = false;   // each reinitialize must see a report that postdates it

            if (string.IsNullOrWhiteSpace(portName))
            {
                access.AddWarning("No board.", "Connect one to the Board input, or right-click it to pick a connected one.");
                return;
            }

            var session = BoardSessionManager.Find(portName, Document);
            if (session is null)
            {
                // The board may come back later — retry then.
                access.AddWarning("Board not connected.", $"The board on {portName} is not connected.");
                // The retry flag makes Tick ask for a re-solve even while nothing is streaming;
                // one second gives the port a chance to reappear.
                _retryQueued = true;
                _retryDue = DateTime.UtcNow.AddMilliseconds(1000);
                _timer.Change(TimeSpan.FromMilliseconds(1000), Timeout.InfiniteTimeSpan);
                return;
            }

            if (pinIndices.Length == 0)
            {
                access.AddWarning("No pins specified.", "Pick pins from the Pins input presets, or wire in integers.");
                return;
            }

            var ourTargets = pinIndices.Select(p => $"a{p}").ToArray();
            lock (_gate)
            {
                if (!_stagedTargets.TryGetValue(session, out var slot)) _stagedTargets[session] = slot = new List<string>();
                slot.AddRange(ourTargets);
                // The fastest branch wins: branches asking for 50 and 20 ms stage 20 ms for the
                // session.
                _stagedInterval[session] = _stagedInterval.TryGetValue(session, out var soFar)
                    ? Math.Min(soFar, interval) : interval;
                // A zero delta on either side means some branch samples by interval, and that
                // beats change-only reporting, so the merge becomes 0; otherwise the smallest
                // delta wins, for example 8 and 4 give 4.
                _stagedDelta[session] = _stagedDelta.TryGetValue(session, out var soFarDelta)
                    ? ((soFarDelta <= 0 || delta <= 0) ? 0 : Math.Min(soFarDelta, delta)) : delta;
            }

            var contested = session.ConflictsFor(InstanceId);
            if (contested.Count > 0)
            {
                access.AddError(
                    "Contested pin(s).",
                    string.Join(", ", contested.Select(Firmata2Messages.DisplayTarget))
                        + $" on {session.PortName} — in use by a component with a different configuration.");
            }

            var rejection = session.BoardErrorFor(InstanceId);
            if (rejection is not null)
            {
                access.AddError(
                    "The board rejected a pin.",
                    rejection.Verb == "cfg"
                        ? Firmata2Messages.DescribeRejectedConfig(rejection, "analog input")
                        : Firmata2Messages.DescribeRejectedSet(rejection));
            }

            access.SetTwig(1, _hold.Read(session, ourTargets, delta));
            // The board is never asked for faster than 10 ms; Commit applies the same floor, so
            // the text output matches what is declared.
            var effectiveInterval = Math.Max(Firmata2Protocol.MinReportIntervalMs, interval);
            var deltaNote = delta > 0 ? $" delta {delta}" : string.Empty;
            access.SetItem(0,
                $"report {string.Join(",", ourTargets.Distinct())} every {effectiveInterval}{deltaNote}");

            // An interval of 0 polls every FastestIntervalMs (2 ms) for new reports, but a
            // re-solve is only requested when one has actually arrived. The fastest branch of the
            // solution sets the poll: branches asking for 20 and 1000 ms poll every 20 ms.
            var poll = TimeSpan.FromMilliseconds(interval <= 0 ? FastestIntervalMs : interval);
            if (!_streaming || poll < _interval) _interval = poll;
            _nextDue = DateTime.UtcNow + _interval;
            _streaming = true;
        }

        private void OnSolutionStopped(object? sender, Grasshopper2.Doc.SolutionEventArgs e)
        {
            // Runs before the staging check so a solution that did not re-stage (for example one
            // started by another component) still re-arms the poll at the current cadence.
            if (_streaming) ArmTimer();   // keep the stream cadence across a non-re-staging solution
            lock (_gate)
            {
                // Only the solution that staged this branch may commit; a stopped solution that
                // never ran Process leaves the last declaration on the board untouched.
                if (e.Solution.Id != _stagingSolution) return;
                _stagingSolution = default;

                // A cancelled run produced nothing, and nothing may commit — it would
                // strip the merged pin list off the board.
                if (e.Solution.Phase == Grasshopper2.Doc.SolutionPhase.Completed) Commit();
                _stagedTargets.Clear();
                _stagedInterval.Clear();
                _stagedDelta.Clear();
            }
        }

        /// <summary>Merges every staged branch per session, declares it on the board and watches its reports.</summary>
        private void Commit()
        {
            // A session that no longer has any staged pin has been unwired by the user —
            // retract it, so its pins stop reporting.
            foreach (var stale in _declaredSessions
                .Where(s => !_stagedTargets.ContainsKey(s))
                .ToArray())
            {
                stale.Retract(InstanceId);
                Unwatch(stale);
                _committedNeeds.Remove(stale);
                _hold.Forget(stale);
            }
            _declaredSessions.Clear();
            _declaredSessions.AddRange(_stagedTargets.Keys);

            foreach (var (session, stagedTargets) in _stagedTargets)
            {
                // Distinct and ordinal-sorted so the declared set stays the same whatever order
                // the branches staged in, and duplicate pins across branches collapse.
                var merged = stagedTargets.Distinct().OrderBy(t => t, StringComparer.Ordinal).ToArray();
                var interval = Math.Max(Firmata2Protocol.MinReportIntervalMs, _stagedInterval[session]);

                session.Declare(
                    InstanceId,
                    merged.Select(t => new PinAssignment(t, "ain", Array.Empty<string>())).ToArray(),
                    new ReportNeed(merged, interval, _stagedDelta[session]));
                Watch(session);
                // Stores the merged targets and delta that OnReportReceived checks each incoming
                // report against.
                _committedNeeds[session] = (merged, _stagedDelta[session]);
            }
        }

        private void OnReportReceived(object? sender, ReportReceivedEventArgs e)
        {
            lock (_gate)
            {
                foreach (var (session, need) in _committedNeeds)
                {
                    // Stops at the first session with a sample worth showing; one flag covers
                    // every session.
                    if (!_hold.ShouldRefresh(session, need.Targets, need.Delta)) continue;
                    _fresh = true;
                    return;
                }
            }
        }

        private void Tick(object? state)
        {
            // A pending retry takes priority once due (at any tick while nothing streams) and
            // returns without re-arming, so the stream cadence resumes with the next solution's
            // OnSolutionStopped.
            if (_retryQueued && (!_streaming || DateTime.UtcNow >= _retryDue))
            {
                // The boards changed (or a previously open board dropped) — re-solve regardless of the stream.
                var document = Document;
                if (document is null) return;
                _retryQueued = false;
                ReSolveCoordinator.For(document).Request(this);
                return;
            }
            if (!_streaming) return;
            var doc = Document;
            if (doc is null) return;

            if (_fresh)
            {
                ReSolveCoordinator.For(doc).Request(this);
            }
            // The next tick is scheduled whether or not a re-solve was requested, so polling
            // carries on while no reports arrive.
            _nextDue = DateTime.UtcNow + _interval;
            ArmTimer();
        }

        private void ArmTimer()
        {
            // The delay is clamped to between zero and one interval, so a deadline already passed
            // fires at once and a stale far-off deadline cannot stall the stream.
            var delay = _nextDue - DateTime.UtcNow;
            if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
            if (delay > _interval) delay = _interval;
            _timer.Change(delay, Timeout.InfiniteTimeSpan);
        }

        private void HaltTimer()
        {
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        private void Watch(BoardSession session)
        {
            // HashSet.Add is false for a session already watched, so the handler is attached at
            // most once per session.
            if (_watching.Add(session)) session.Protocol.ReportReceived += OnReportReceived;
        }

        private void Unwatch(BoardSession session)
        {
            if (_watching.Remove(session)) session.Protocol.ReportReceived -= OnReportReceived;
        }

        private void OnBoardsChanged(object? sender, EventArgs e)
        {
            _retryQueued = true;
            _retryDue = DateTime.UtcNow.AddMilliseconds(100);
            // A short delay lets several board changes in a row end in a single re-solve.
            _timer.Change(TimeSpan.FromMilliseconds(100), Timeout.InfiniteTimeSpan);
        }

        private void OnDocumentChanged(object? sender, ObjectDocumentEventArgs e)
        {
            if (e.OldDocument is not null)
            {
                e.OldDocument.Solution.SolutionStopped -= OnSolutionStopped;
                BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            }
            if (e.NewDocument is not null)
            {
                e.NewDocument.Solution.SolutionStopped += OnSolutionStopped;
                // Subscribe once, even when attached again.
                BoardSessionManager.BoardsChanged -= OnBoardsChanged;
                BoardSessionManager.BoardsChanged += OnBoardsChanged;
            }
            else
            {
                // Document detached — stop the board stream; a reopened document re-stages and resumes.
                _streaming = false;
                // The timer is stopped before retracting, so no tick can ask a detached document
                // for a re-solve.
                HaltTimer();
                RetractAll();
            }
        }

        // Disabling the component stops the stream here and drops this
        // branch's subscription; the next enable resumes it.
        private void OnActivityChanged(object? sender, ObjectEventArgs e)
        {
            // Any activity other than Enabled counts as disabled: the board subscription is dropped
            // at once rather than waiting for a solution.
            if (Activity != ObjectActivity.Enabled)
            {
                _streaming = false;
                HaltTimer();
                RetractAll();
            }
            else
            {
                // turned back on: resubmit the subscription; the streaming resumes next solution
                Expire();
                Document?.Solution.Start(SolutionMode.Default);
            }
        }

        private void RetractAll()
        {
            // Taken under the gate so that neither a commit nor a report handler runs against
            // sessions while they are being retracted.
            lock (_gate)
            {
                foreach (var session in _declaredSessions)
                {
                    session.Retract(InstanceId);
                    Unwatch(session);
                    _hold.Forget(session);
                }
                _declaredSessions.Clear();
                // Clearing the needs means a late report cannot set the fresh flag after the
                // subscriptions are gone.
                _committedNeeds.Clear();
            }
        }
    }
}
