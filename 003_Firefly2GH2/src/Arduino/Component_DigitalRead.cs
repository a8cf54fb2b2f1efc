using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Firefly2.Serial.Firmata2;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.InputPanel;
using Grasshopper2.UI.Toolbar;
using Grasshopper2.Undo;
using Grasshopper2.Undo.Actions;
using GrasshopperIO;

namespace Firefly2.GH2.Arduino
{
    /// <summary>
    /// Reads the digital (on/off) state of one or more pins on a microcontroller board.
    /// 
    /// The board streams fresh values by itself; it does not wait to be asked.
    /// 
    /// Two update modes:
    ///
    ///   By Interval — the board reports every sample. This is the mode for
    ///                  sampling a live signal.
    ///
    ///   On Change   — the board reports a pin only when it changes, and this
    ///                  component then recomputes. An idle switch costs nothing,
    ///                  and because the Interval input is the board's scan rate,
    ///                  raising it doubles as a debounce.
    /// </summary>
    [IoId("64b0f5d2-8c37-4e19-a5db-1f92c60e83b7")]
    public sealed class Component_DigitalRead : ModularComponent
    {
        private const int DefaultIntervalMs = 33; // ~30 Hz
        private const int FastestIntervalMs = 2;  // As fast as possible → ~500 Hz

        private const string ChangeModeKey = "FireflyChangeMode";

        private SolutionId _stagingSolution;
        private readonly Timer _timer;
        private volatile bool _streaming;   // are we waiting to hear back from the board?
        private volatile bool _fresh;       // did a report show up since our last solve?
        private volatile bool _retryQueued; // are we retrying after a connection dropped?
        private readonly object _gate = new object();

        // ——— the staging area
        private readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins = new Dictionary<BoardSession, List<PinAssignment>>();
        private readonly Dictionary<BoardSession, List<string>> _stagedTargets = new Dictionary<BoardSession, List<string>>();
        private readonly Dictionary<BoardSession, int> _stagedInterval = new Dictionary<BoardSession, int>();
        private readonly Dictionary<BoardSession, int> _stagedDelta = new Dictionary<BoardSession, int>(); // 1 on change, 0 otherwise
        private readonly List<BoardSession> _declaredSessions = new List<BoardSession>();
        private readonly HashSet<BoardSession> _watching = new HashSet<BoardSession>();
        private readonly ReportHold _hold = new ReportHold(); // reads held between observed samples, per session
        private readonly Dictionary<BoardSession, (string[] Pins, int Delta)> _committedNeeds = new Dictionary<BoardSession, (string[], int)>();

        private TimeSpan _interval = TimeSpan.FromMilliseconds(DefaultIntervalMs);

        // The due time is a wall-clock moment, not a remaining countdown — so
        // neither a solve that ran long nor a busy canvas can push it out.
        private DateTime _nextDue = DateTime.MaxValue;
        // When a queued retry is due; a stream tick before then polls on and leaves the retry queued.
        private DateTime _retryDue;

        public Component_DigitalRead()
            : base(new Nomen(
                "Digital Read",
                "Read digital input pins on a microcontroller board. This can be useful for detecting motion, button presses, or monitoring limit switches.",
                "Firefly 2",
                "Serial",
                2))
        {
            _timer = new Timer(Tick);
            DocumentChanged += OnDocumentChanged;
            ActivityChanged += OnActivityChanged;
        }

        public Component_DigitalRead(GrasshopperIO.IReader reader)
            : base(reader)
        {
            _timer = new Timer(Tick);
            DocumentChanged += OnDocumentChanged;
            ActivityChanged += OnActivityChanged;
        }

        // The pull-up is a hidden input: it carries a setting without
        // appearing on the component.
        protected override void AddInputs(ModularInputAdder inputs)
        {
            inputs.RegularAdder.Add(new Param_Board(), Requirement.MustExist);

                    inputs.RegularAdder.Add(new Param_Pin("din", "d", true), Requirement.MayBeMissing);
            var interval = inputs.RegularAdder.AddInteger(
                "Interval",
                "Iv",
                "Milliseconds between samples on the board. In On Change mode this is the scan rate (a coarser value doubles as a debounce).");
            interval.Set(DefaultIntervalMs);

                    interval.Presets.Add("As fast as possible", "Sample whenever new data arrives (floored to a UI-safe rate).", 0);
                    foreach (int ms in new[] { 10, 20, DefaultIntervalMs, 50, 100, 200, 500, 1000, 2000, 5000 })
                        interval.Presets.Add($"{ms} ms", $"Sample every {ms} milliseconds.", ms);

                    var pullup = inputs.AddHiddenBoolean(
                        "Pullup",
                        "Pu",
                        "Enable the pins' internal pull-up resistors (button wiring: pin to GND reads 1 when open, 0 when pressed).",
                        "Serial", Swatch.Yellow4);
                    pullup.Set(false); // no pull-up unless asked for

            inputs[2].CustomValues.Set("__icon", "Interval");
        }

        // The update mode, stored with the component.
        public bool ChangeMode
        {
            get
            {
                return CustomValues.Get(ChangeModeKey, false);
            }

            set
            {
                if (ChangeMode == value)
                    return;

                CustomValues.Set(ChangeModeKey, value);
            }
        }

        public override void AppendToInputPanel(InputPanel panel)
        {
            base.AppendToInputPanel(panel);

            using (panel.BeginCategory("Update"))
            {
                var modes = panel.AddBar(true);

                // By Interval — the board reports every sample. Sampling a live signal.
                modes.AddRadioToggle(null,
                    new Nomen("By Interval", "The board reports every sample (sampling a live signal).", "Mode", "Update"),
                    !ChangeMode,
                    state => { if (state) SetMode(changeMode: false); });

                // On Change — the board reports only when a pin flips, and this recomputes.
                modes.AddRadioToggle(null,
                    new Nomen("On Change", "The board reports only when a pin flips — idle switches stay silent.", "Mode", "Update"),
                    ChangeMode,
                    state => { if (state) SetMode(changeMode: true); });

                foreach (BarItem element in modes.Elements)
                    ((RadioToggle)element).Style = IconTextStyle.IconAndText;
            }
        }


        private void SetMode(bool changeMode)
        {
            if (ChangeMode == changeMode)
                return;

            AddUndoRecord(new VerbNoun("Update", "Mode"), new PropertyAction(this, nameof(ChangeMode), Effects.Solution, true));

            ChangeMode = changeMode;
            Expire();
            Document?.Solution.Start();
        }

        protected override void AddOutputs(ModularOutputAdder outputs)
        {
            outputs.RegularAdder.AddText(
                "Output",
                "Op",
                "The report subscription requested for this branch.");
            outputs.RegularAdder.AddInteger(
                "Values",
                "Vl",
                "The latest value for each pin (0 or 1).",
                Access.Twig);
        }

        // Runs on the solution thread. Stages this component's reads; the
        // SolutionStopped handler below commits them to the board.
        protected override void Process(IDataAccess access)
        {
            // Stage while the whole solution accumulates; the SolutionStopped
            // handler below commits the lot atomically.
            lock (_gate)
            {
                // A new solution id means the staged maps belong to an earlier solve, so they are
                // cleared before this component adds to them; every component call in the same
                // solve then accumulates into the same maps.
                if (access.Solution.Id != _stagingSolution)
                {
                    _stagingSolution = access.Solution.Id;
                    _stagedPins.Clear();
                    _stagedTargets.Clear();
                    _stagedInterval.Clear();
                    _stagedDelta.Clear();
                    _streaming = false;
                }
            }

            access.GetItem(0, out string boardName);
            int[] pins = Array.Empty<int>();
            if (access.GetTwig(1, out Twig<int> twig) && twig is not null)
                pins = twig.ToItemArray(ToArrayMethod.SkipNulls);
            access.GetItem(2, out int intervalMs);
            // A negative interval is treated as zero, which selects the fastest rate below.
            intervalMs = Math.Max(0, intervalMs);

            access.GetItem(3, out bool pullup);
            bool changeMode = ChangeMode;

            // Cleared before any early return, so a report that arrived before this solve cannot
            // trigger a second recompute for the same data.
            _fresh = false;

            if (string.IsNullOrWhiteSpace(boardName))
            {
                access.AddWarning("No board.", "Connect one to the Board input, or right-click it to pick a connected one.");
                return;
            }

            BoardSession session = BoardSessionManager.Find(boardName, Document);
            if (session == null)
            {
                access.AddWarning("Board not connected.", "The board on " + boardName + " is not connected.");
                // A missing board schedules one retry a second later; Tick then requests a solve
                // instead of sampling.
                _retryQueued = true; _retryDue = DateTime.UtcNow.AddMilliseconds(1000); _timer.Change(TimeSpan.FromMilliseconds(1000), Timeout.InfiniteTimeSpan);
                return;
            }

            if (pins.Length == 0)
            {
                access.AddWarning("No pins specified.", "Pick pins from the Pins input presets, or wire in integers.");
                return;
            }

            string[] targets = pins.Select(p => "d" + p.ToString()).ToArray();
            lock (_gate)
            {
                if (!_stagedTargets.TryGetValue(session, out List<string>? list))
                {
                    _stagedTargets[session] = list = new List<string>();
                    _stagedPins[session] = new List<PinAssignment>();
                }
                list.AddRange(targets);
                _stagedPins[session].AddRange(targets.Select(t => pullup
                    ? new PinAssignment(t, "din", new[] { "pullup" })
                    : new PinAssignment(t, "din", Array.Empty<string>())));
                // Several components on one board share one report, so the smallest interval wins:
                // 50 ms and 20 ms stage as 20 ms.
                _stagedInterval[session] = _stagedInterval.TryGetValue(session, out int soFar)
                    ? Math.Min(soFar, intervalMs)
                    : intervalMs;
                int stagedDelta = changeMode ? 1 : 0;
                // Delta 1 survives only if every staging for the session asked for it; one By
                // Interval staging (0) turns the whole session to 0.
                _stagedDelta[session] = _stagedDelta.TryGetValue(session, out int soFarDelta)
                    ? (soFarDelta <= 0 || stagedDelta <= 0 ? 0 : Math.Min(soFarDelta, stagedDelta))
                    : stagedDelta;
            }

            // Another component may already be sampling any of these with a different
            // configuration. Say it, instead of going quiet silently.
            IReadOnlyList<string> contested = session.ConflictsFor(InstanceId);
            if (contested.Count > 0)
                access.AddError("Contested pin(s).",
                    string.Join(", ", contested.Select(Firmata2Messages.DisplayTarget)) + " on " + session.PortName + " — in use by a component with a different configuration.");

            // The board refused a pin or a configuration — explain it rather than go quiet.
            ReplyMessage? refused = session.BoardErrorFor(InstanceId);
            if (refused != null)
                access.AddError(
                    "The board rejected a pin.",
                    refused.Verb == "cfg" ? Firmata2Messages.DescribeRejectedConfig(refused, "digital input") : Firmata2Messages.DescribeRejectedSet(refused));

            // The values come from the held reads for these targets, with the delta deciding
            // whether unchanged samples count as new.
            access.SetTwig(1, _hold.Read(session, targets, changeMode ? 1 : 0));
            string note = changeMode ? " delta 1" : string.Empty;
            // The text shows the rate the board will actually be asked for, floored at 10 ms to
            // match Commit; an interval of 0 prints as 10.
            access.SetItem(0, $"report {string.Join(",", targets.Distinct())} every {Math.Max(Firmata2Protocol.MinReportIntervalMs, intervalMs)}{note}");
            // An interval of 0 means as fast as possible, which for the timer is 2 ms (about 500
            // Hz), not zero. The fastest branch of the solution sets the poll.
            TimeSpan poll = TimeSpan.FromMilliseconds(intervalMs <= 0 ? FastestIntervalMs : intervalMs);
            if (!_streaming || poll < _interval) _interval = poll;
            // The deadline is set from the end of this solve, so the next tick comes one interval
            // after the values were produced.
            _nextDue = DateTime.UtcNow + _interval;
            _streaming = true;
        }

        // The solution is over, so everything staged is final. This is where
        // subscriptions actually reach the board.
        private void OnSolutionStopped(object? sender, SolutionEventArgs e)
        {
            // Armed before the id check, so the timer keeps running even when this stop belongs to
            // some other solution.
            if (_streaming)
                ArmTimer();

            lock (_gate)
            {
                if (e.Solution.Id != _stagingSolution)
                    return; // not the solution these values were staged for

                // Resetting the id makes the next Process call clear the maps even if it reuses
                // the old solution's staging.
                _stagingSolution = default;

                if (e.Solution.Phase == SolutionPhase.Completed)
                    Commit(); // an errored or canceled solve must not declare anything

                // Cleared whether or not anything was committed, so nothing staged leaks into the
                // next solve.
                _stagedPins.Clear();
                _stagedTargets.Clear();
                _stagedInterval.Clear();
                _stagedDelta.Clear();
            }
        }

        // Locked.
        private void Commit()
        {
            // Let go of every session this solution no longer staged anything for.
            foreach (BoardSession lapsed in _declaredSessions.Where(s => !_stagedTargets.ContainsKey(s)).ToArray())
            {
                lapsed.Retract(InstanceId);
                Unwatch(lapsed);
                _committedNeeds.Remove(lapsed);
                _hold.Forget(lapsed);
            }

            _declaredSessions.Clear();
            _declaredSessions.AddRange(_stagedTargets.Keys);

            foreach ((BoardSession session, List<string> list) in _stagedTargets)
            {
                // Ordinal sort and de-duplication give the same target list for the same pins in
                // any wiring order, so a repeat declaration is identical.
                string[] targets = list
                    .Distinct()
                    .OrderBy(t => t, StringComparer.Ordinal)
                    .ToArray();

                // Assignments that render to the same command collapse to one; a pin staged both
                // with and without pull-up keeps two distinct entries.
                var assignments = _stagedPins[session]
                    .GroupBy(a => a.ToCommand(), StringComparer.Ordinal)
                    .Select(g => g.First())
                    .ToArray();

                // The board is never asked for less than 10 ms, whatever the staged interval.
                int everyMs = Math.Max(Firmata2Protocol.MinReportIntervalMs, _stagedInterval[session]);
                session.Declare(InstanceId, assignments, new ReportNeed(targets, everyMs, _stagedDelta[session]));
                Watch(session);
                _committedNeeds[session] = (targets, _stagedDelta[session]);
            }
        }

        // A report arrived. Mark the component fresh only if it was news;
        // the timer then requests the solution.
        private void OnReportReceived(object? sender, ReportReceivedEventArgs e)
        {
            lock (_gate)
            foreach (var need in _committedNeeds)
            {
                // One session with news is enough to mark the component fresh, so the loop stops
                // at the first.
                if (_hold.ShouldRefresh(need.Key, need.Value.Pins, need.Value.Delta))
                { _fresh = true; break; }
            }
        }


        // Runs on a thread-pool thread: either the retry after a connection
        // dropped, or the inter-sample deadline. Only requests a solution, and
        // only when a fresh report arrived since the last solve.
        private void Tick(object? state)
        {
            // A queued retry, once due (at any tick while nothing streams), takes the tick over
            // entirely and does not re-arm the timer; the requested solve re-arms it through Process.
            if (_retryQueued && (!_streaming || DateTime.UtcNow >= _retryDue))
            {
                Document? document = Document;
                if (document == null)
                    return;
                // Cleared only once a document exists, so a tick with no document keeps the retry
                // pending for the next timer trigger.
                _retryQueued = false;
                ReSolveCoordinator.For(document).Request(this);
                return;
            }
            if (!_streaming)
                return;
            Document? doc = Document;
            if (doc == null)
                return;

            // Read once, so the request and any later reset see the same value.
            bool isFresh = _fresh;
            if (isFresh)
                ReSolveCoordinator.For(doc).Request(this);

            // Rescheduled whether or not a solve was requested, so polling continues while the
            // board stays quiet.
            _nextDue = DateTime.UtcNow + _interval;
            ArmTimer();
        }

        private void ArmTimer()
        {
            // A deadline already passed fires at once rather than with a negative wait.
            TimeSpan wait = _nextDue - DateTime.UtcNow;
            if (wait < TimeSpan.Zero)
                wait = TimeSpan.Zero;

            // Never longer than one interval.
            if (wait > _interval)
                wait = _interval;

            // One-shot: the timer fires once per arming and every reschedule goes through here.
            _timer.Change(wait, Timeout.InfiniteTimeSpan);
        }

        private void HaltTimer()
        {
            // Disarms the deadline, and with it the recompute.
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        private void Watch(BoardSession session)
        {
            // HashSet.Add returns false for a session already watched, which keeps the handler
            // from being attached twice and firing twice per report.
            if (!_watching.Add(session))
                return;

            session.Protocol.ReportReceived += OnReportReceived;
        }

        private void Unwatch(BoardSession session)
        {
            if (!_watching.Remove(session))
                return;

            session.Protocol.ReportReceived -= OnReportReceived;
        }

        // The set of boards changed. Queue a re-solve shortly after, so Process
        // can find the board again and declare the reads.
        private void OnBoardsChanged(object? sender, EventArgs e)
        {
            _retryQueued = true;
            _retryDue = DateTime.UtcNow.AddMilliseconds(100);
            _timer.Change(TimeSpan.FromMilliseconds(100), Timeout.InfiniteTimeSpan);
        }

        private void OnDocumentChanged(object? sender, ObjectDocumentEventArgs e)
        {
            if (e.OldDocument != null)
            {
                e.OldDocument.Solution.SolutionStopped -= OnSolutionStopped;
                BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            }

            if (e.NewDocument != null)
            {
                e.NewDocument.Solution.SolutionStopped += OnSolutionStopped;
                // Removing first keeps the static event from holding two subscriptions when the
                // document changes more than once.
                BoardSessionManager.BoardsChanged -= OnBoardsChanged; // never twice
                BoardSessionManager.BoardsChanged += OnBoardsChanged;
                return;
            }

            // The component has gone with its document. Stop sampling and let go of the pins.
            _streaming = false;
            HaltTimer();
            RetractAll();
        }

        private void OnActivityChanged(object? sender, ObjectEventArgs e)
        {
            // Any state but Enabled stops the sampling and frees the pins; going back to Enabled
            // re-solves so Process declares them again.
            if (Activity != ObjectActivity.Enabled)
            {
                _streaming = false;
                HaltTimer();
                RetractAll();
            }
            else
            {
                Expire();
                Document?.Solution.Start();
            }
        }

        // Withdraw this component's reads from every session it declared on.
        private void RetractAll()
        {
            lock (_gate)
            {
                // Unlike Commit, every session is released, and the declared list is emptied so a
                // later Commit starts from nothing.
                foreach (BoardSession session in _declaredSessions)
                {
                    session.Retract(InstanceId);
                    Unwatch(session);
                    _hold.Forget(session);
                }

                _declaredSessions.Clear();
                _committedNeeds.Clear();
            }
        }

    }
}
