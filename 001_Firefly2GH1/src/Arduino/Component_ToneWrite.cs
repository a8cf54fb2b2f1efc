using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Firefly2.Serial.Firmata2;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using GH_IO.Serialization;
using IOComponents;

namespace Firefly2.GH1.Arduino
{
    // Drives a piezo on a digital pin: holds a square wave at `Frequency` while Trigger
    // is held, silent while released. Without a Trigger the tone plays as soon as it's set and keeps
    // playing until changed.
    public class Component_ToneWrite : ScheduledZuiComponent
    {
        /// <summary>
        /// All staged maps are cleared before each solve and filled per data branch; Commit reads
        /// them once after the whole solve.
        /// </summary>
        private readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins = new();
        private readonly Dictionary<BoardSession, List<KeyValuePair<string, int>>> _stagedPairs = new();
        private readonly Dictionary<BoardSession, List<(string Pin, int Frequency, int Milliseconds)>> _stagedBeeps = new();
        private readonly List<BoardSession> _declaredSessions = new();
        private readonly Dictionary<BoardSession, string> _lastPairs = new();
        /// <summary>
        /// Paired with _lastPairs: a board reset bumps session.Generation, so an unchanged line is
        /// still resent after a reset.
        /// </summary>
        private readonly Dictionary<BoardSession, int> _lastGeneration = new();

        // Used when the board reports no tone cap for the pin.
        private const int FallbackMax = 20000;

        public Component_ToneWrite() : base("Tone Write", "TWrite", "Play a square-wave tone on a digital pin, driving a piezo or small speaker.",
            "Firefly 2", "Serial") { }

        public override Guid ComponentGuid => new("a3f8b21c-7d94-4e05-9c16-2b0e8f3a71d4");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => ComponentIcons.Load("Component_ToneWrite");

        private static readonly ParamDefinition[] inputs =
        {
            new ParamDefinition(new Param_Board { Optional = true }),
            new ParamDefinition(new Param_Pin
            {
                RequiredMode = "tone",
                PinPrefix = "d",
                MultiSelect = false,
                Description = "The pin to play a tone on. Right-click to pick from the connected board.",
                Optional = true
            }),
            ParamDefinition.Create<Param_Integer>("Frequency", "Fr",
                "The tone frequency in Hz (0 = silent). The audible range is roughly 20 to 20,000 Hz.", optional: true),
            ParamDefinition.Create<Param_Integer>("Duration", "Du",
                "How long to play the tone, in milliseconds. 0 or less plays until changed. With a Trigger wired, a positive Duration makes each trigger a fixed-length beep the board stops on its own.", optional: true),
            ParamDefinition.Create<Param_Boolean>("Trigger", "Tr",
                "Optional. Plays while held (with Duration 0 or less), or fires one fixed-length beep on each press (with Duration greater than 0). Leave empty to play continuously.", optional: true),
        };

        private static readonly ParamDefinition[] outputs =
        {
            ParamDefinition.Create<Param_String>("Output", "Op", "The command sent to the board on this solve (empty when a triggered beep is not firing)."),
            ParamDefinition.Create<Param_Integer>("Frequency", "Fr", "The frequency actually applied, in Hz — same as the input unless clamped to the board's range."),
        };

        protected override ParamDefinition[] Inputs => inputs;
        protected override ParamDefinition[] Outputs => outputs;

        // see Component_DigitalWrite.BeforeSolveInstance
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            _stagedPins.Clear();
            _stagedPairs.Clear();
            _stagedBeeps.Clear();
            // Stays null unless a branch actually supplies Trigger, so a solve with no trigger
            // data keeps the previous edge state.
            _currentTrigger = null;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            TryGetData(DA, "Board", out GH_Board board);

            var pins = new List<int>();
            DA.GetDataList("Pins", pins);

            int frequency = 0;
            bool hasFrequency = TryGetData(DA, "Frequency", out int? frequencyValue);
            if (hasFrequency)
                frequency = frequencyValue.GetValueOrDefault();
            int duration = 0;
            if (TryGetData(DA, "Duration", out int? durationValue))
                duration = durationValue.GetValueOrDefault();
            bool hasTrigger = TryGetData(DA, "Trigger", out bool? triggerValue);
            bool trigger = triggerValue.GetValueOrDefault();
            if (hasTrigger)
                _currentTrigger = trigger;
            // Compared against the previous solve, not the previous branch; several branches in
            // one solve share the same _lastTrigger.
            bool risingEdge = trigger && !_lastTrigger;

            if (board == null || !board.IsValid)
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

            if (pins.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No pin specified. Right-click the Pin input to pick from the connected board.");
                return;
            }

            // Only the first pin is used; the pin parameter disallows multi-select.
            var target = "d" + pins[0].ToString();
            if (!_stagedPins.TryGetValue(session, out var staged))
                _stagedPins[session] = staged = new();
            // The pin is claimed even when nothing is sent, so conflicts are reported as soon as a
            // pin is wired.
            staged.Add(new PinAssignment(target, "tone"));

            // No frequency wired: the pin is declared, but nothing is sent.
            if (!hasFrequency)
                return;

            // The board's tone cap for this pin, or the fallback when it reports none.
            int max = session.Protocol.Capabilities?.Find(target)?.MaxValue("tone") ?? FallbackMax;

            // A triggered duration makes Trigger WAIT for a press instead of sustaining the tone:
            // each rising edge becomes one "beep", and between presses the pin is held silent — the
            // board stops each beep at its own time. `Output` reports the command staged this solve.
            if (hasTrigger && duration > 0)
            {
                // Only one beep per press: holding Trigger across solves does not refire, because
                // _lastTrigger becomes true after the first commit.
                if (risingEdge)
                {
                    if (!_stagedBeeps.TryGetValue(session, out var beeps))
                        _stagedBeeps[session] = beeps = new();
                    beeps.Add((target, frequency, duration));
                    TrySetData(DA, "Output", () => $"beep {target} {frequency} {duration}");
                }
                else
                {
                    if (!_stagedPairs.TryGetValue(session, out var silent))
                        _stagedPairs[session] = silent = new();
                    // Silence between presses goes through the same dedup path as sustained tones,
                    // so it is sent once rather than every solve.
                    silent.Add(new KeyValuePair<string, int>(target, 0));
                    TrySetData(DA, "Output", () => $"set {target}=0");
                }
                // The clamp affects only the reported value; the beep itself is staged unclamped
                // and the board reports any adjustment as a warning.
                DA.SetData("Frequency", Math.Clamp(frequency, 0, max));
                return;
            }

            // Sustained (no trigger, or a non-positive duration that means "hold until released"):
            // the queued state refreshes in AfterSolveInstance.
            int effectiveFrequency = hasTrigger && !trigger ? 0 : frequency;
            if (!_stagedPairs.TryGetValue(session, out var pairs))
                _stagedPairs[session] = pairs = new();
            pairs.Add(new KeyValuePair<string, int>(target, effectiveFrequency));

            DA.SetData("Frequency", Math.Clamp(effectiveFrequency, 0, max));
            TrySetData(DA, "Output", () => $"set {target}={effectiveFrequency}");
        }

        // The previous solve's trigger, for rising-edge detection; a solve without trigger data
        // leaves it unchanged.
        private bool _lastTrigger;
        private bool? _currentTrigger;

        // See Component_DigitalWrite: the commit runs after SolveInstance returns, so a board dropped
        // during the solve is caught before the next one. _lastPairs records only the value that
        // was actually sent (a write that was not sent must be retried).
        protected override void AfterSolveInstance()
        {
            Commit();
            if (_currentTrigger.HasValue)
                _lastTrigger = _currentTrigger.Value;
            base.AfterSolveInstance();
        }

        private void Commit()
        {
            // A board that was declared last solve but staged nothing this solve (removed,
            // disconnected, pin cleared) gets its claim withdrawn and its dedup state cleared, so
            // a later return sends again.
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
                // Declare runs before the conflict check so the session judges this solve's pins,
                // including a pin listed twice.
                session.Declare(InstanceGuid, pins);

                var conflicts = session.ConflictsFor(InstanceGuid);
                if (conflicts.Count > 0)
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Error,
                        $"Contested pin(s) on {session.PortName}: {string.Join(", ", conflicts.Select(Firmata2Messages.DisplayTarget))} — claimed by another component, or listed more than once.");
                else if (session.BoardErrorFor(InstanceGuid) is { } rejection)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, rejection.Verb == "cfg"
                        ? Firmata2Messages.DescribeRejectedConfig(rejection, "tone")
                        : Firmata2Messages.DescribeRejectedSet(rejection));
                else
                {
                    if (session.BoardWarningFor(InstanceGuid) is { } adjustment)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, adjustment.CommandLine.StartsWith("beep", StringComparison.Ordinal)
                            ? Firmata2Messages.DescribeAdjustedBeep(adjustment)
                            : Firmata2Messages.DescribeAdjustedValues(adjustment, "tone", " Hz"));

                    // Beeps that arrive while the board is not Ready are dropped, not queued: a
                    // press during a reconnect produces no beep.
                    if (_stagedBeeps.TryGetValue(session, out var stagedBeeps) && stagedBeeps.Count > 0 &&
                        session.Protocol.State == SessionState.Running)
                    {
                        foreach (var (pin, frequency, milliseconds) in stagedBeeps)
                            session.Beep(InstanceGuid, pin, frequency, milliseconds);
                        // Clearing the dedup state forces the following "=0" set to be sent even
                        // if it matches, so the silent state is reasserted after the beep.
                        _lastPairs.Remove(session);
                        _lastGeneration.Remove(session);
                    }

                    if (_stagedPairs.TryGetValue(session, out var pairs) && pairs.Count > 0)
                    {
                        if (session.Protocol.State != SessionState.Running)
                        {
                            SetSchedule(true, 1000);
                            // Not Ready leaves _lastPairs unchanged, so the retry a second later
                            // still sees the line as unsent.
                            continue;
                        }

                        string line = string.Join(" ", pairs.Select(p => $"{p.Key}={p.Value}"));
                        // Skipped only when both the line and the board generation match; either
                        // differing causes a resend.
                        if (_lastPairs.TryGetValue(session, out string? sent)
                            && sent == line
                            && _lastGeneration.TryGetValue(session, out int generation)
                            && generation == session.Generation)
                            continue;

                        session.SetOutputs(InstanceGuid, pairs);
                        _lastPairs[session] = line;
                        _lastGeneration[session] = session.Generation;
                    }
                }
            }

        }

        private void OnBoardsChanged(object? sender, EventArgs e) => RequestSolveSoon();

        // AddedToDocument runs once per instance, at placement — boards come and go for the
        // whole session after that, which is what the handler is for.
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Unsubscribing first keeps re-adding the component from attaching the handler twice.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            BoardSessionManager.BoardsChanged += OnBoardsChanged;
        }

        // A locked component is dormant: drop the declared claims (without it, the same tone pin in an
        // unlocked sibling reads as a conflict) and the last-sent outputs (so unlocking sends again).
        private void RetractAll()
        {
            foreach (var session in _declaredSessions)
                session.Retract(InstanceGuid);
            _declaredSessions.Clear();
            _lastPairs.Clear();
            _lastGeneration.Clear();
        }

        // The canvas lock menu calls this setter directly; the document-wide one goes through
        // RaiseLocked() and is caught on the next commit instead.
        public override bool Locked
        {
            get => base.Locked;
            set
            {
                // Only the unlocked-to-locked transition retracts; unlocking just clears the flag
                // and the next solve declares again.
                if (value && !base.Locked)
                    RetractAll();
                base.Locked = value;
            }
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            RetractAll();
            base.RemovedFromDocument(document);
        }

        // Catches the document closing or unloading.
        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Closing or unloading does not call RemovedFromDocument, so the pin claims would
            // otherwise stay registered with the still-open session.
            if (context is GH_DocumentContext.Unloaded or GH_DocumentContext.Close)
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
