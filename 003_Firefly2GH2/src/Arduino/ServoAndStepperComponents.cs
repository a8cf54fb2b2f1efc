namespace Firefly2.GH2.Arduino;

// Output components that drive a connected board: Servo Write sets servo
// angles on board pins; Stepper Jog and Stepper Write move stepper motors.

using System;
using System.Collections.Generic;
using System.Linq;
using Firefly2.Serial.Firmata2;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Data.Meta;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.UI;
using GrasshopperIO;

/// <summary>
/// Drives servo motors on a connected board: the pins are declared as
/// servos on the board session, and the angles are paired with the pins in
/// order and sent once the solution completes. The Output shows the command
/// text; the Angle output shows the angles clamped to the servo range.
/// </summary>
[IoId("a1c86e05-2b94-47df-b3e8-509fd7124c6b")]
public sealed class Component_ServoWrite : Component
{
    /// <summary>
    /// Identifies the solution whose Process calls are filling the staging dictionaries; default
    /// means nothing is being staged.
    /// </summary>
    private SolutionId _stagingSolution;
    /// <summary>
    /// One-shot timer that queues a re-solve of this component, used while
    /// its board is not connected or not ready.
    /// </summary>
    private readonly System.Threading.Timer _retryTimer;
    private volatile bool _retryQueued;
    private readonly object _gate = new();
    /// <summary>
    /// Staged during a solution and committed from SolutionStopped, which may run on another
    /// thread, so access is guarded by _gate.
    /// </summary>
    private readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins = new();
    private readonly Dictionary<BoardSession, List<KeyValuePair<string, int>>> _stagedPairs = new();
    private readonly List<BoardSession> _declaredSessions = new();
    /// <summary>
    /// Per session, the last command text sent and the session generation it was sent under; a
    /// repeat is skipped only when both match.
    /// </summary>
    private readonly Dictionary<BoardSession, string> _lastPairs = new();
    private readonly Dictionary<BoardSession, int> _lastGeneration = new();

    public Component_ServoWrite() : base(new Nomen(
        "Servo Write",
        "Control servo motors connected to pins on a microcontroller board.",
        "Firefly 2", "Serial",
        2, Rank.PreChoice))
    {
        _retryTimer = new System.Threading.Timer(RetryTick);
        DocumentChanged  += OnDocumentChanged;
        ActivityChanged += OnActivityChanged;
    }

    public Component_ServoWrite(IReader reader) : base(reader)
    {
        _retryTimer = new System.Threading.Timer(RetryTick);
        DocumentChanged  += OnDocumentChanged;
        ActivityChanged += OnActivityChanged;
    }

    protected override void AddInputs(InputAdder inputs)
    {
        // The connected board.
        inputs.Add(new Param_Board(), Requirement.MayBeMissing);
        inputs.Add(new Param_Pin("servo", "d", true)
                   {
                       UserName = "Pn",
                   },
                   Requirement.MustExist);
        inputs.Add(new IntegerParameter(new Nomen("Angle", "The servo angle(s) in degrees (0-180). One angle drives every servo; several pair off with the pins in order."), Access.Twig)
                   {
                       UserName = "An",
                   },
                   Requirement.MustExist);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddText(
            "Output",
            "Op",
            "The command sent to the board for this branch.",
            Access.Item);
        outputs.AddInteger(
            "Angle",
            "An",
            "The angle(s) actually applied, per pin — same as the input unless a value was clamped to the servo range (0-180°).",
            Access.Twig);
    }

    private void RequestRetry()
    {
        _retryQueued = true;
        // Each call reschedules the one-shot timer, so repeated requests within the second
        // collapse into one re-solve.
        _retryTimer.Change(TimeSpan.FromMilliseconds(1000), System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void RetryTick(object? state)
    {
        // The flag lets a timer tick that fires after the request was already served do nothing.
        if (!_retryQueued) return;
        // The component may no longer be in a document: then do nothing.
        var document = Document;
        if (document is null) return;
        // The flag is cleared only once a document exists, so a request made while detached
        // survives until the component is back in a document.
        _retryQueued = false;
        ReSolveCoordinator.For(document).Request(this);
    }

    protected override void Process(IDataAccess access)
    {
        // The first call of a new solution starts a fresh staging record;
        // later calls within the same solution append to it.
        lock (_gate)
            if (access.Solution.Id != _stagingSolution)
            {
                _stagingSolution = access.Solution.Id;
                _stagedPins.Clear();
                _stagedPairs.Clear();
            }

        access.GetItem(0, out string? brdName);
        int[] pins = Array.Empty<int>();
        if (access.GetTwig(1, out Twig<int>? pinTwig) && pinTwig is not null)
            pins = pinTwig.ToItemArray();
        int[] angles = Array.Empty<int>();
        if (access.GetTwig(2, out Twig<int>? angleTwig) && angleTwig is not null)
            angles = angleTwig.ToItemArray();

        if (string.IsNullOrWhiteSpace(brdName))
        {
            access.AddWarning("No board.", "Connect one to the Board input, or right-click it to pick a connected one.");
            return;
        }
        // A null result means no open session for this board name in this document; a retry is
        // scheduled so the component recovers once it connects.
        var session  = BoardSessionManager.Find(brdName!, Document);
        if (session is null)
        {
            access.AddWarning("Board not connected.",
                $"The board on {brdName} is not connected.");
            RequestRetry();
            return;
        }
        if (pins.Length == 0)
        {
            access.AddWarning("No pins specified.", "Pick pins from the Pins input presets, or wire in integers.");
            return;
        }

        // Stage the pins as servos under the lock, since the commit runs
        // from the SolutionStopped event.
        string[] targets = pins.Select(p => "d" + p).ToArray();
        lock (_gate)
        {
            if (!_stagedPins.TryGetValue(session, out var list))
                _stagedPins[session] = list = new();
            // Pins are staged before the angle check, so a solve with no angles still keeps the
            // pins declared as servos.
            list.AddRange(targets.Select(t => new PinAssignment(t, "servo", Array.Empty<string>())));
        }

        // Report pins this instance contests, and what the board rejected
        // or adjusted for it.
        var conflicts = session.ConflictsFor(InstanceId);
        if (conflicts.Count > 0)
            access.AddError("Contested pin(s).", string.Join(", ", conflicts.Select(Firmata2Messages.DisplayTarget)) +
                $" on {session.PortName} — claimed by another component, or listed more than once.");
        var boardError = session.BoardErrorFor(InstanceId);
        if (boardError is not null)
            access.AddError("The board rejected a pin.", boardError.Verb == "cfg"
                ? Firmata2Messages.DescribeRejectedConfig(boardError, "servo")
                : Firmata2Messages.DescribeRejectedSet(boardError));
        var boardWarning = session.BoardWarningFor(InstanceId);
        if (boardWarning is not null)
            access.AddWarning("A value was adjusted.",
                Firmata2Messages.DescribeAdjustedValues(boardWarning, "servo", "°"));
        if (angles.Length == 0) return;

        // One angle for all pins, several pairing up in order; the last
        // angle repeats. The shown angles are clamped to the servo range.
        var pairs  = new KeyValuePair<string, int>[targets.Length];
        var shown  = new int[targets.Length];
        for (var i = 0; i < targets.Length; i++)
        {
            // Excess angles are ignored and missing ones reuse the last, e.g. pins [3,5,6] with
            // angles [10,90] give 10, 90, 90.
            var angle = angles[Math.Min(i, angles.Length - 1)];
            pairs[i] = new(targets[i], angle);
            // Only the shown value is clamped; the raw angle is sent, and the board reports any
            // adjustment as a warning.
            shown[i] = Math.Clamp(angle, 0, 180);
        }
        // Staged under the lock and committed together when the solution
        // completes.
        lock (_gate)
        {
            if (!_stagedPairs.TryGetValue(session, out var list))
                _stagedPairs[session] = list = new();
            list.AddRange(pairs);
        }
        access.SetItem(0, "set " + string.Join(" ",
                                pairs.Select(p => $"{p.Key}={p.Value}")));
        access.SetTwig(1, shown);
    }

    private void OnSolutionStopped(object? sender, SolutionEventArgs e)
    {
        // Only the solution this component staged in is handled.
        lock (_gate)
        {
            // Stops of other solutions are ignored, so one another solution finishing cannot
            // commit or clear this staging.
            if (e.Solution.Id != _stagingSolution) return;
            // Resetting the id makes the next Process call start fresh staging even if a solution
            // id repeats.
            _stagingSolution = default;
            // Only a completed solution commits its staged record.
            if (e.Solution.Phase == SolutionPhase.Completed)
                Commit();
            // Every staging record is discarded regardless.
            _stagedPins.Clear();
            _stagedPairs.Clear();
        }
    }

    /// <summary>
    /// Declares every staged pin set on its board session and sends the
    /// staged values, skipping values already sent for the session's
    /// current generation. Sessions no longer staged are retracted.
    /// </summary>
    private void Commit()
    {
        // A session with nothing staged this solution is retracted, which
        // frees its pins on the board.
        foreach (var gone in _declaredSessions.Where(s => !_stagedPins.ContainsKey(s)).ToArray())
        {
            gone.Retract(InstanceId);
            _lastPairs.Remove(gone);
            _lastGeneration.Remove(gone);
        }
        _declaredSessions.Clear();
        _declaredSessions.AddRange(_stagedPins.Keys);

        foreach (var pair in _stagedPins)
        {
            var session = pair.Key;
            session.Declare(InstanceId, pair.Value, null);
            // A contested declaration sends no values, so this instance never drives a pin another
            // component claims.
            if (session.ConflictsFor(InstanceId).Count > 0) continue;
            if (!_stagedPairs.TryGetValue(session, out var pairs) || pairs.Count == 0) continue;

            // A session that is not ready takes no settings; retry later.
            if (session.Protocol.State != SessionState.Running)
            {
                RequestRetry();
                continue;
            }
            var key = string.Join(" ", pairs.Select(p => $"{p.Key}={p.Value}"));
            // A new session generation, such as after a board reset, forces a resend of unchanged
            // values.
            if (_lastPairs.TryGetValue(session, out var last) && last == key &&
                _lastGeneration.TryGetValue(session, out var gen) && gen == session.Generation)
                continue;

            session.SetOutputs(InstanceId, pairs);
            _lastPairs[session]      = key;
            _lastGeneration[session] = session.Generation;
        }
    }

    private void OnBoardsChanged(object? sender, EventArgs e)
    {
        _retryQueued = true;
        _retryTimer.Change(TimeSpan.FromMilliseconds(100), System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void OnDocumentChanged(object? sender, ObjectDocumentEventArgs e)
    {
        // Move the subscriptions from the old document to the new one;
        // leaving every document retracts all declared pins.
        if (e.OldDocument is not null)
        {
            e.OldDocument.Solution.SolutionStopped -= OnSolutionStopped;
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
        }
        if (e.NewDocument is not null)
        {
            e.NewDocument.Solution.SolutionStopped += OnSolutionStopped;
            // Removing before adding keeps one subscription when the component moves between
            // documents, since the handler is static-event based.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            BoardSessionManager.BoardsChanged += OnBoardsChanged;
        }
        else
            RetractAll();
    }

    private void OnActivityChanged(object? sender, ObjectEventArgs e)
    {
        // Going inactive frees the pins on the board; they are declared again on the next active
        // solve.
        if (Activity != ObjectActivity.Enabled) { RetractAll(); return; }
        // Becoming active again re-solves, so the current values are sent.
        Expire();
        Document?.Solution.Start(SolutionMode.Default);
    }

    private void RetractAll()
    {
        lock (_gate)
        {
            foreach (var session in _declaredSessions)
                session.Retract(InstanceId);
            _declaredSessions.Clear();
            _lastPairs.Clear();
            _lastGeneration.Clear();
        }
    }
}

/// <summary>
/// Plays a program of relative stepper moves on a connected board. Each
/// entry starts once the previous move has completed and its pacing has
/// elapsed; a fresh list restarts the program, and Loop replays it from
/// the top after the last entry. Stop halts the motor.
/// </summary>
[IoId("b8d24f61-7a93-4c58-90e2-f15c6d3a87b4")]
public sealed class Component_StepperJog : StepperComponentBase
{
    private protected override bool Absolute => false;

    private sealed class Program
    {
        public long[] Targets          = Array.Empty<long>();
        public int[] Rests             = Array.Empty<int>();
        /// <summary>
        /// -1 means no entry has started; the first move sets it to 0.
        /// </summary>
        public int Index               = -1;
        public long EntryStarted;
        public bool Finished;
        public string Key              = string.Empty;
    }
    /// <summary>
    /// The staged program for each board session and motor.
    /// </summary>
    private readonly Dictionary<(BoardSession session, string motor), Program> _programs = new();

    public Component_StepperJog() : base(new Nomen(
        "Stepper Jog",
        "Jog a stepper motor through a sequence of relative moves, advancing on completion.",
        "Firefly 2", "Serial",
        2, Rank.PreChoice))
    {
    }

    public Component_StepperJog(IReader reader) : base(reader)
    {
    }

    private protected override void AddTargetInput(InputAdder inputs)
        => inputs.Add(new IntegerParameter(
                          new Nomen("Steps", "The program: relative moves in steps (negative reverses), played in order — each entry starts when the previous one completes. One value = one jog per fresh value. A fresh list restarts the program."),
                          Access.Twig)
                      {
                          UserName = "St",
                      },
                      Requirement.MustExist);

    private protected override void AddCycleInputs(InputAdder inputs)
    {
        var rest = inputs.AddInteger(
            "Repeat",
            "Rp",
            "Pacing per program entry, in milliseconds (the list pairs with Steps; the last value repeats): the next entry starts on completion, but no earlier than this long after the previous entry STARTED. 0 = advance immediately on completion. Pacing shorter than the motion means back-to-back moves, never a backlog.",
            Access.Twig,
            Requirement.MayBeMissing);
        rest.Set(0);
        rest.Presets.Add("None", "Advance immediately when each move completes.", 0);
        foreach (var ms in new[] { 500, 1000, 2000, 5000, 10000 })
            rest.Presets.Add($"{ms} ms", $"Pace entries {ms} milliseconds apart (measured start to start, never overlapping a motion).", ms);
        inputs.AddBoolean(
                  "Loop",
                  "Lp",
                  "True replays the program from the top after its last entry; false plays it once. A looping program is standing state: it resumes after board resets and on file open.",
                  Access.Item,
                  Requirement.MayBeMissing)
              .Set(false);
    }

    private protected override int ZeroIndex => 8;
    private protected override string StopDescription =>
        "True decelerates the motor to a halt and pauses the program (the interrupted entry counts as completed). Releasing it continues with the next entry.";

    protected override void AddOutputs(OutputAdder outputs)
    {
        base.AddOutputs(outputs);
        outputs.AddInteger(
            "Index",
            "Ix",
            "The program entry currently playing (0-based); -1 when no program is running.",
            Access.Item);
    }

    private protected override void ReadMotion(IDataAccess access, StagedMotion staged)
    {
        if (access.GetTwig(3, out Twig<int>? steps) && steps is not null)
            staged.Targets = steps.ToItemArray().Select(s => (long)s).ToArray();
        if (access.GetTwig(6, out Twig<int>? rest) && rest is not null)
            staged.Rests = rest.ToItemArray().Select(r => Math.Max(0, r)).ToArray();
        access.GetItem(7, out bool loop);
        staged.Loop = loop;
    }

    private static int RestFor(Program program, int index) =>
        program.Rests.Length == 0
            ? 0
            : program.Rests[Math.Min(index, program.Rests.Length - 1)];

    private protected override void SetExtraOutputs(IDataAccess access, BoardSession session, string motor)
    {
        int shown;
        // A finished program shows -1 even though Index still holds its last entry.
        lock (_programs) shown = _programs.TryGetValue((session, motor), out var p) && !p.Finished ? p.Index : -1;
        access.SetItem(3, shown);
    }

    private protected override void HandleMotion(BoardSession session, (BoardSession Session, string Motor) key, StagedMotion staged)
    {
        // Stop halts the motor once and holds the program where it is.
        var wasStopped = _stopped.TryGetValue(key, out bool stopped) && stopped;
        if (staged.Stop)
        {
            if (!wasStopped)
            {
                session.StopMotor(InstanceId, key.Motor);
                _stopped[key] = true;
            }
            return;
        }
        _stopped[key] = false;

        lock (_programs)
        {
            // An empty Steps list drops the program, so a later list starts fresh from entry 0.
            if (staged.Targets.Length == 0) { _programs.Remove(key); return; }
            // The key joins steps and pacing, e.g. steps [100,-50] and rests [500] give
            // "100,-50|500"; a change to either restarts the program.
            var programKey = string.Join(",", staged.Targets) + "|" + string.Join(",", staged.Rests);
            var now        = Environment.TickCount64;
            if (!_programs.TryGetValue(key, out var program) || program.Key != programKey)
            {
                // Fresh list: the first entry plays immediately.
                program = new()
                {
                    Key        = programKey,
                    Targets    = staged.Targets,
                    Rests      = staged.Rests,
                };
                _programs[key] = program;
                // Jog moves are relative, so the same list arriving again is not resent; only a
                // changed key starts a new move.
                session.MoveMotor(InstanceId, key.Motor, program.Targets[0], false);
                program.Index        = 0;
                program.EntryStarted = now;
                return;
            }
            // Same list: advance only once the motor has stopped, past the
            // current entry's pacing; a finished program stays finished
            // unless it loops.
            if (program.Finished && !staged.Loop) return;
            session.TryGetMotor(key.Motor, out _, out bool motorRunning);
            // Motor state is read from the session; a finished move is noticed only when a later
            // solve runs, such as a pacing retry.
            if (motorRunning) return;   // in flight; wait for completion
            // Pacing runs from when the entry started, e.g. a 1000 ms rest after a 300 ms move
            // waits another 700 ms; a move longer than the rest advances at once.
            var nextAt = program.EntryStarted + RestFor(program, Math.Max(0, program.Index));
            var next   = program.Index + 1;
            if (next >= program.Targets.Length)
            {
                // Marking finished without moving leaves the last entry as the motor's final
                // relative move.
                if (!staged.Loop) { program.Finished = true; return; }
                next = 0;
            }
            if (now >= nextAt)
            {
                session.MoveMotor(InstanceId, key.Motor, program.Targets[next], false);
                program.Index     = next;
                program.EntryStarted = now;
                program.Finished  = false;
            }
            else
                RequestRetry((int)Math.Max(10, nextAt - now));  // re-solve when the pacing elapses
        }
    }
}

/// <summary>
/// Drives a stepper motor on a connected board to an absolute position.
/// A changed Position, or releasing Stop, sends a new move; Stop halts
/// the motor.
/// </summary>
[IoId("3f6b81d4-92c7-4e05-b1a8-7dc2f50e94ab")]
public sealed class Component_StepperWrite : StepperComponentBase
{
    public Component_StepperWrite() : base(new Nomen(
        "Stepper Write",
        "Drive a stepper motor to absolute positions.",
        "Firefly 2", "Serial",
        2, Rank.PreChoice))
    {
    }

    public Component_StepperWrite(IReader reader) : base(reader)
    {
    }

    private protected override bool Absolute => true;

    private protected override void ReadMotion(IDataAccess access, StagedMotion staged)
    {
        if (access.GetItem(3, out int position))
            staged.Targets = new[] { (long)position };
    }

    private protected override void AddTargetInput(InputAdder inputs)
        => inputs.Add(new IntegerParameter(
                          new Nomen("Position", "The target position in steps. The motor ramps there (and a new value retargets a motion in flight). Position 0 is set by Zero."),
                          Access.Item)
                      {
                          UserName = "Ps",
                      },
                      Requirement.MustExist);

    private protected override string StopDescription =>
        "True decelerates the motor to a halt and holds it. Setting it back to false resumes toward the standing Position.";

    private protected override void HandleMotion(BoardSession session, (BoardSession Session, string Motor) key, StagedMotion staged)
    {
        // Stop halts the motor once and records the standing target; a
        // move is sent when the target changes or Stop is released.
        var wasStopped = _stopped.TryGetValue(key, out bool stopped) && stopped;
        var motionKey = staged.Targets.Length > 0 ? MotionKey(staged) : string.Empty;
        if (staged.Stop)
        {
            if (!wasStopped)
            {
                session.StopMotor(InstanceId, key.Motor);
                _stopped[key] = true;
            }
            // The target is recorded while stopped, so releasing Stop moves toward the standing
            // position even if it was set during the stop.
            if (motionKey.Length > 0) _lastMotion[key] = motionKey;
            return;
        }
        _stopped[key] = false;
        if (staged.Targets.Length == 0) return;
        // Releasing Stop always resends the move, because the halted motor did not reach the
        // earlier target.
        if (wasStopped || !_lastMotion.TryGetValue(key, out var seen) || seen != motionKey)
        {
            session.MoveMotor(InstanceId, key.Motor, staged.Targets[0], true);
            _lastMotion[key] = motionKey;
        }
    }
}
