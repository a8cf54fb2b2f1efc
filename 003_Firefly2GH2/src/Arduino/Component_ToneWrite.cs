/*
 * Plays a tone on one pin of a connected board in two phases. First, Process validates the inputs
 * and, under a lock, stages per-board pin claims, held-tone value pairs and one-shot beeps. Then
 * the solution-stopped handler commits that staging, but only when the solve completed, copies the
 * solve's trigger into the rising-edge memory and clears the staging. Commit retracts boards no
 * longer staged, redeclares pins and sends beeps, and it skips any value line identical to the
 * last one sent at the same session generation. A one-shot timer re-requests a solve when a board
 * is missing, when a board is not yet running or when the board list changes; disabling the
 * component or losing its document retracts every declaration.
 */
using Firefly2.Serial.Firmata2;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.UI;
using GrasshopperIO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Firefly2.GH2.Arduino
{
    [IoId("d1e6c904-3a72-4f58-b81d-5c9027e4a6f3")]
    public sealed class Component_ToneWrite : Component
    {
        // Frequency ceiling used when the board has not reported one for the pin.
        private const int FallbackMax = 20000;

        /// <summary>
        /// Id of the solution being staged. A Process call from a different solution restarts the
        /// staging, and the stop handler resets this to default once that solution ends, so later
        /// stop events for other solutions are ignored.
        /// </summary>
        private SolutionId _stagingSolution;
        /// <summary>
        /// Trigger value from the last stopped solution. A beep fires only when the current trigger
        /// is true and this is false, e.g. false then true fires, while true then true does not.
        /// </summary>
        private bool _lastTrigger;
        /// <summary>
        /// Trigger seen during the current solution, or null when none was supplied; null leaves
        /// _lastTrigger unchanged at solution stop.
        /// </summary>
        private bool? _currentTrigger;
        /// <summary>
        /// One-shot timer behind both retry paths; each Change call replaces any pending due time,
        /// so the last armed delay wins.
        /// </summary>
        private readonly Timer _retryTimer;
        /// <summary>
        /// Volatile because it is set from solve and board-event code and read by the timer
        /// callback on a thread-pool thread.
        /// </summary>
        private volatile bool _retryQueued;
        /// <summary>
        /// Guards the staging dictionaries, trigger fields and commit caches shared by Process, the
        /// solution-stopped handler and RetractAll.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Pin claims per board for this solve; its key set decides which boards Commit declares
        /// and which it retracts.
        /// </summary>
        private readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins = new Dictionary<BoardSession, List<PinAssignment>>();
        // The staged tone commands: each board's pin/frequency pairs for this solve (0 = silent).
        private readonly Dictionary<BoardSession, List<KeyValuePair<string, int>>> _stagedPairs = new Dictionary<BoardSession, List<KeyValuePair<string, int>>>();

        // A triggered, timed beep this solve, keyed by board — a truthy Trigger with a positive Duration
        // fires one fixed-length beep on its rising edge instead of a held tone.
        // Staged at Process; Commit sends it.
        private readonly Dictionary<BoardSession, List<(string Target, int Freq, int Duration)>> _stagedBeeps = new Dictionary<BoardSession, List<(string Target, int Freq, int Duration)>>();

        // The boards this instance declared pins on, in declaration order — Commit's retraction
        // sweep walks this list.
        private readonly List<BoardSession> _declaredSessions = new List<BoardSession>();

        /// <summary>
        /// Last value-pair line sent per board, e.g. "d8=440"; Commit skips a send when the new
        /// line matches it and the generation is unchanged.
        /// </summary>
        private readonly Dictionary<BoardSession, string> _lastPairs = new Dictionary<BoardSession, string>();
        /// <summary>
        /// Session generation at the last send; a different Generation forces an identical line to
        /// be resent.
        /// </summary>
        private readonly Dictionary<BoardSession, int> _lastGeneration = new Dictionary<BoardSession, int>();

        /// <summary>
        /// Both constructors create the retry timer and hook document and activity changes, so a
        /// new component and one read from a reader are wired the same way.
        /// </summary>
        public Component_ToneWrite() : base(new Nomen(
            "Tone Write",
            "Play a square-wave tone on a digital pin, driving a piezo or small speaker.",
            "Firefly 2",
            "Serial",
            2))
        {
            _retryTimer = new Timer(RetryTick);
            DocumentChanged += OnDocumentChanged;
            ActivityChanged += OnActivityChanged;
        }

        public Component_ToneWrite(IReader reader) : base(reader)
        {
            _retryTimer = new Timer(RetryTick);
            DocumentChanged += OnDocumentChanged;
            ActivityChanged += OnActivityChanged;
        }

        /// <summary>
        /// Input order fixes the indices Process reads: 0 board, 1 pins, 2 frequency, 3 duration, 4
        /// trigger. All are MayBeMissing, so Process handles absent values itself.
        /// </summary>
        protected override void AddInputs(InputAdder inputs)
        {
            inputs.Add(new Param_Board(), Requirement.MayBeMissing);

            inputs.Add(new Param_Pin("tone", "d", false) { UserName = "Pn" }, Requirement.MayBeMissing);

            inputs.Add(new IntegerParameter(new Nomen("Frequency",
                "The tone frequency in Hz (0 = silent). The audible range is roughly 20 to 20,000 Hz."), Access.Item) { UserName = "Fr" }, Requirement.MayBeMissing);

            inputs.Add(new IntegerParameter(new Nomen("Duration",
                "How long to play the tone, in milliseconds. 0 or less plays until changed. With a Trigger wired, a positive Duration makes each trigger a fixed-length beep the board stops on its own."), Access.Item) { UserName = "Du" }, Requirement.MayBeMissing);

            inputs.Add(new BooleanParameter(new Nomen("Trigger",
                "Optional. Plays while held (with Duration 0 or less), or fires one fixed-length beep on each press (with Duration greater than 0). Leave empty to play continuously."), Access.Item) { UserName = "Tr" }, Requirement.MayBeMissing);
        }

        /// <summary>
        /// Output 0 echoes the command text staged this solve; output 1 reports the frequency
        /// clamped to the pin's range.
        /// </summary>
        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddText("Output", "Op",
                "The command sent to the board on this solve (empty when a triggered beep is not firing).");
            outputs.AddInteger("Frequency", "Fr",
                "The frequency actually applied, in Hz — same as the input unless clamped to the board's range.");
        }

        // Arms a single re-solve one second from now.
        private void RequestRetry()
        {
            // The flag lets RetryTick tell an armed retry from a callback with nothing queued.
            _retryQueued = true;
            _retryTimer.Change(TimeSpan.FromMilliseconds(1000), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Timer callback: clears the flag and asks the document's coordinator for a re-solve; with
        /// no document it returns with the flag still set.
        /// </summary>
        private void RetryTick(object? state)
        {
            if (!_retryQueued)
            {
                return;
            }

            var doc = Document;
            if (doc == null)
            {
                return;
            }

            _retryQueued = false;
            ReSolveCoordinator.For(doc).Request(this);
        }

        protected override void Process(IDataAccess access)
        {
            lock (_gate)
            {
                // The first call in a new solution starts staging afresh and forgets the previous
                // trigger; later calls in the same solution append to it.
                if (access.Solution.Id != _stagingSolution)
                {
                    _stagingSolution = access.Solution.Id;
                    _stagedPins.Clear();
                    _stagedPairs.Clear();
                    _stagedBeeps.Clear();
                    _currentTrigger = null;
                }
            }

            access.GetItem(0, out string? boardName);

            int[] pins = Array.Empty<int>();
            if (access.GetTwig(1, out Twig<int> pinTwig) && pinTwig != null)
            {
                // Null items in the pin tree are dropped; only the first remaining pin is used
                // below.
                pins = pinTwig.ToItemArray(ToArrayMethod.SkipNulls);
            }

            bool hasFrequency = access.GetItem(2, out int frequency);
            access.GetItem(3, out int duration);

            // The trigger is recorded before any early return, so the edge memory follows the
            // input even while the board or pin is missing.
            bool hasTrigger = access.GetItem(4, out bool trigger);
            bool freshFireThisSolve;
            lock (_gate)
            {
                if (hasTrigger)
                {
                    _currentTrigger = trigger;
                }

                // "Fresh" is a straight comparison against whatever _lastTrigger holds at this
                // moment — it is not a latch this code clears.
                freshFireThisSolve = trigger && !_lastTrigger;
            }

            if (string.IsNullOrWhiteSpace(boardName))
            {
                access.AddWarning("No board.", "Connect one to the Board input, or right-click it to pick a connected one.");
                return;
            }

            // Lookup is by board name within this document; a missing session schedules a retry so
            // the component re-solves later.
            var session = BoardSessionManager.Find(boardName!, Document);
            if (session == null)
            {
                access.AddWarning("Board not connected.", $"The board on {boardName} is not connected.");
                RequestRetry();
                return;
            }

            if (pins.Length == 0)
            {
                access.AddWarning("No pin specified.", "Tick a pin in the Pins input's value panel, or wire in an integer.");
                return;
            }

            // Only the first pin is played, e.g. pins {8, 9} give target "d8".
            string target = "d" + pins[0];
            lock (_gate)
            {
                // The claim is staged before the Frequency check, so the pin is declared at commit
                // even when no tone value is sent.
                if (!_stagedPins.TryGetValue(session, out var assignments))
                {
                    _stagedPins[session] = assignments = new List<PinAssignment>();
                }

                assignments.Add(new PinAssignment(target, "tone", Array.Empty<string>()));
            }

            // Conflicts, board errors and adjustments reflect the session's state from earlier
            // commits, since this solve's declaration only happens in Commit.
            var conflicts = session.ConflictsFor(InstanceId);
            if (conflicts.Count > 0)
            {
                access.AddError("Contested pin(s).", string.Join(", ", conflicts.Select(Firmata2Messages.DisplayTarget)) + " on " + session.PortName + " — claimed by another component, or listed more than once.");
            }

            var rejected = session.BoardErrorFor(InstanceId);
            if (rejected != null)
            {
                access.AddError("The board rejected a tone.", rejected.Verb == "cfg"
                    ? Firmata2Messages.DescribeRejectedConfig(rejected, "tone")
                    : Firmata2Messages.DescribeRejectedSet(rejected));
            }

            var adjusted = session.BoardWarningFor(InstanceId);
            if (adjusted != null)
            {
                // Adjustments whose command line starts with "beep" came from a timed beep; others
                // are described as tone values in Hz.
                access.AddWarning("A value was adjusted.", adjusted.CommandLine.StartsWith("beep", StringComparison.Ordinal)
                    ? Firmata2Messages.DescribeAdjustedBeep(adjusted)
                    : Firmata2Messages.DescribeAdjustedValues(adjusted, "tone", " Hz"));
            }

            if (!hasFrequency)
            {
                return;
            }

            // Per-pin ceiling from the board's capabilities, falling back to 20000 Hz when any
            // step of the lookup yields null.
            int max = session.Protocol.Capabilities?.Find(target)?.MaxValue("tone") ?? FallbackMax;

            if (hasTrigger && duration > 0)
            {
                // A positive duration + trigger: one fixed-length beep, armed only on the rising edge.
                // Any other solve in this mode silences the pin.
                if (freshFireThisSolve)
                {
                    lock (_gate)
                    {
                        if (!_stagedBeeps.TryGetValue(session, out var beeps))
                        {
                            _stagedBeeps[session] = beeps = new List<(string Target, int Freq, int Duration)>();
                        }

                        // The beep is staged with the frequency as given; only output 1 below
                        // shows the clamped value.
                        beeps.Add((target, frequency, duration));
                    }

                    access.SetItem(0, $"beep {target} {frequency} {duration}");
                }
                else
                {
                    lock (_gate)
                    {
                        if (!_stagedPairs.TryGetValue(session, out var pairs))
                        {
                            _stagedPairs[session] = pairs = new List<KeyValuePair<string, int>>();
                        }

                        pairs.Add(new KeyValuePair<string, int>(target, 0));
                    }

                    access.SetItem(0, $"set {target}=0");
                }

                // Example: with max 20000 and Frequency 25000, output 1 shows 20000.
                access.SetItem(1, Math.Clamp(frequency, 0, max));
                return;
            }

            // Held tone: plays continuously without a Trigger, or while the Trigger is true.
            int applied = hasTrigger && !trigger ? 0 : frequency;
            // applied is 0 when a Trigger is wired but false, e.g. Trigger false with Frequency
            // 440 stages "d8=0"; with no Trigger the frequency plays.
            lock (_gate)
            {
                if (!_stagedPairs.TryGetValue(session, out var pairs))
                {
                    _stagedPairs[session] = pairs = new List<KeyValuePair<string, int>>();
                }

                pairs.Add(new KeyValuePair<string, int>(target, applied));
            }

            access.SetItem(0, $"set {target}={applied}");
            access.SetItem(1, Math.Clamp(applied, 0, max));
        }

        /// <summary>
        /// Fires when any solution of the document stops; only the one this instance staged in is
        /// handled.
        /// </summary>
        private void OnSolutionStopped(object? sender, SolutionEventArgs e)
        {
            lock (_gate)
            {
                if (e.Solution.Id != _stagingSolution)
                {
                    return;
                }

                _stagingSolution = default;

                // Staged commands are sent only for a completed solve; a cancelled solve discards
                // them, yet its trigger still becomes the edge reference below.
                if (e.Solution.Phase == SolutionPhase.Completed)
                {
                    Commit();
                }

                if (_currentTrigger.HasValue)
                {
                    _lastTrigger = _currentTrigger.Value;
                }

                _stagedPins.Clear();
                _stagedPairs.Clear();
                _stagedBeeps.Clear();
            }
        }

        // Declares every staged session's tone pins, sends any staged beeps, then writes each
        // changed value-pair set through its own session.
        private void Commit()
        {
            // Boards declared last time but absent from this staging, e.g. after the Board input
            // changed, lose the claim and their cached lines.
            foreach (var session in _declaredSessions.Where(s => !_stagedPins.ContainsKey(s)).ToArray())
            {
                session.Retract(InstanceId);
                _lastPairs.Remove(session);
                _lastGeneration.Remove(session);
            }

            // The staged boards replace the declared list, in dictionary enumeration order.
            _declaredSessions.Clear();
            _declaredSessions.AddRange(_stagedPins.Keys);

            foreach (var entry in _stagedPins)
            {
                var session = entry.Key;
                session.Declare(InstanceId, entry.Value, null);

                // A contested pin blocks both beeps and value writes for that board.
                if (session.ConflictsFor(InstanceId).Count > 0)
                {
                    continue;
                }

                // Beeps go out only to a running protocol; otherwise they are dropped with the
                // rest of the staging.
                if (_stagedBeeps.TryGetValue(session, out var pendingBeeps) && pendingBeeps.Count > 0 && session.Protocol.State == SessionState.Running)
                {
                    foreach (var beep in pendingBeeps)
                    {
                        session.Beep(InstanceId, beep.Target, beep.Freq, beep.Duration);
                    }

                    // Forget the last held-tone line so the next held tone after this beep is always resent.
                    _lastPairs.Remove(session);
                    _lastGeneration.Remove(session);
                }

                if (!_stagedPairs.TryGetValue(session, out var pairs) || pairs.Count == 0)
                {
                    continue;
                }

                // When the protocol is not running the line is neither sent nor cached, so the
                // retry's re-solve sends it.
                if (session.Protocol.State != SessionState.Running)
                {
                    RequestRetry();
                    continue;
                }

                // Pairs from every Process call on this board join into one line, e.g. "d8=440
                // d9=0", used as the comparison key.
                string line = string.Join(" ", pairs.Select(p => $"{p.Key}={p.Value}"));
                if (_lastPairs.TryGetValue(session, out var lastLine) && lastLine == line
                    && _lastGeneration.TryGetValue(session, out var lastGeneration) && lastGeneration == session.Generation)
                {
                    continue;
                }

                session.SetOutputs(InstanceId, pairs);
                _lastPairs[session] = line;
                _lastGeneration[session] = session.Generation;
            }
        }

        /// <summary>
        /// A board-list change re-solves after 100 ms, replacing any pending one-second retry
        /// delay.
        /// </summary>
        private void OnBoardsChanged(object? sender, EventArgs e)
        {
            _retryQueued = true;
            _retryTimer.Change(TimeSpan.FromMilliseconds(100), Timeout.InfiniteTimeSpan);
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
                // Removing before adding keeps a single subscription to the shared BoardsChanged
                // event however often the document changes.
                BoardSessionManager.BoardsChanged -= OnBoardsChanged;
                BoardSessionManager.BoardsChanged += OnBoardsChanged;
            }
            else
            {
                // With no document left, every declared pin is released.
                RetractAll();
            }
        }

        private void OnActivityChanged(object? sender, ObjectEventArgs e)
        {
            if (Activity == ObjectActivity.Enabled)
            {
                // Expiring and starting a solve makes the component restage and redeclare
                // its pins as soon as it is enabled again.
                Expire();
                Document?.Solution.Start(SolutionMode.Default);
            }
            else
            {
                // Disabling releases every pin claim at once rather than waiting for a solve.
                RetractAll();
            }
        }

        /// <summary>
        /// Releases every declared board and clears the send caches, so a later commit redeclares
        /// and resends everything.
        /// </summary>
        private void RetractAll()
        {
            lock (_gate)
            {
                foreach (var session in _declaredSessions)
                {
                    session.Retract(InstanceId);
                }

                _declaredSessions.Clear();
                _lastPairs.Clear();
                _lastGeneration.Clear();
            }
        }
    }
}
