using System;
using System.Collections.Generic;
using System.Linq;
using Firefly2.Serial;
using Firefly2.Serial.Firmata2;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.UI.InputPanel;
using Grasshopper2.UI.Toolbar;
using Grasshopper2.Undo;
using Grasshopper2.Undo.Actions;
using GrasshopperIO;

namespace Firefly2.GH2.Arduino;

/// <summary>Base of the stepper motion components. Declares a motor on the board's motor slot named by the Motor input, with its driver wiring — a step/dir driver (2 pins: step, then dir) or a 4-wire driver (4 pins: IN1…IN4). Each solution stages the pins and the motion; they are sent to the board once the solution completes.</summary>
public abstract class StepperComponentBase : Component
{
    private const string DriverKey = "FireflyDriver"; // the wiring mode, as a persisted component setting ("stepdir" the default; "full4"/"half4" the ULN2003 breakouts, 4 pins)

    /// <summary>The driver wiring: "stepdir", "full4" or "half4".</summary>
    public string Driver { get => CustomValues.Get(DriverKey, "stepdir"); set { if (Driver == value) return; CustomValues.Set(DriverKey, value); } }

    /// <summary>
    /// Drives the pin-count check in Process: 2 for "stepdir", 4 for every other driver string.
    /// </summary>
    private int PinsNeeded => Driver == "stepdir" ? 2 : 4; // step+dir, or IN1..IN4

    public override void AppendToInputPanel(InputPanel panel)
    {
        base.AppendToInputPanel(panel);                  // the inputs' editors
        using (panel.BeginCategory("Driver"))
        {
            Bar bar = panel.AddBar();
            bar.AddRadioToggle(null, new Nomen("Step/Dir", "Step/Dir Driver: a driver board (A4988, DRV8825, EasyDriver) — 2 pins: step, then dir.", "Mode", "Driver"), Driver == "stepdir", state => { if (state) SetDriver("stepdir"); });
            bar.AddRadioToggle(null, new Nomen("Full Step", "4-Wire (Full Step): a darlington stage (ULN2003) — 4 pins, IN1…IN4. Full-step: more torque.", "Mode", "Driver"), Driver == "full4", state => { if (state) SetDriver("full4"); });
            bar.AddRadioToggle(null, new Nomen("Half Step", "4-Wire (Half Step): a darlington stage (ULN2003) — 4 pins, IN1…IN4. Half-step: smoother, twice the steps per revolution.", "Mode", "Driver"), Driver == "half4", state => { if (state) SetDriver("half4"); });
            foreach (BarItem item in bar.Elements) ((RadioToggle)item).Style = IconTextStyle.Text; // text only
        }
    }

    private void SetDriver(string driver)
    {
        if (Driver == driver) return;
        // Recorded before the change so undo restores the previous wiring and re-solves.
        AddUndoRecord(new VerbNoun("Driver", "Mode"), new PropertyAction(this, nameof(Driver), Effects.NewSolution, true));
        Driver = driver;
        Expire();
        Document?.Solution.Start(SolutionMode.Default); // re-solve with the new wiring
    }

    /// <summary>
    /// The timer is created without a due time, so it fires only once RequestRetry arms it.
    /// </summary>
    protected StepperComponentBase(Nomen nomen) : base(nomen) { _retryTimer = new System.Threading.Timer(RetryTick); DocumentChanged += OnDocumentChanged; ActivityChanged += OnActivityChanged; }
    protected StepperComponentBase(IReader reader) : base(reader) { _retryTimer = new System.Threading.Timer(RetryTick); DocumentChanged += OnDocumentChanged; ActivityChanged += OnActivityChanged; }

    /// <summary>The command verb — <c>moveto</c> when the targets are positions (absolute), <c>move</c> when they are step counts (relative).</summary>
    private protected string Verb => Absolute ? "moveto" : "move";

    /// <summary>A signature of the staged motion: the verb and its targets.</summary>
    private protected string MotionKey(StagedMotion staged) => Verb + ":" + string.Join(",", staged.Targets);

    /// <summary>Schedules one re-solve request after the given delay.</summary>
    private protected void RequestRetry(int milliseconds = 1000) { _retryQueued = true; _retryTimer.Change(TimeSpan.FromMilliseconds(milliseconds), System.Threading.Timeout.InfiniteTimeSpan); }

    /// <summary>
    /// The queued flag is cleared only once a document exists, so a retry armed while detached
    /// stays pending. Requests go through the per-document coordinator rather than expiring the
    /// component from the timer thread.
    /// </summary>
    private void RetryTick(object? state) { if (!_retryQueued) return; Document? document = Document; if (document == null) return; _retryQueued = false; ReSolveCoordinator.For(document).Request(this); }

    /// <summary>Whether the targets are absolute positions rather than relative step counts.</summary>
    private protected abstract bool Absolute { get; }

    /// <summary>Adds the command's target input.</summary>
    private protected abstract void AddTargetInput(InputAdder inputs);

    /// <summary>Reads the command's own inputs into a staged motion.</summary>
    private protected abstract void ReadMotion(IDataAccess access, StagedMotion staged);

    /// <summary>Sends the staged motion of one motor to the board.</summary>
    private protected abstract void HandleMotion(BoardSession session, (BoardSession Session, string Motor) key, StagedMotion staged);

    /// <summary>The description of the Stop input.</summary>
    private protected abstract string StopDescription { get; }

    /// <summary>Adds inputs between the acceleration and the Zero input.</summary>
    private protected virtual void AddCycleInputs(InputAdder inputs) { }

    /// <summary>The index of the Zero input; Stop follows it.</summary>
    private protected virtual int ZeroIndex => 6;

    /// <summary>Sets outputs beyond the three shared ones.</summary>
    private protected virtual void SetExtraOutputs(IDataAccess access, BoardSession session, string motor) { }

    /// <summary>
    /// Targets and Rests are filled by the derived ReadMotion; empty Targets means no motion, and
    /// the Output text is then empty unless Stop or Zero is set.
    /// </summary>
    private protected sealed class StagedMotion { public long[] Targets = Array.Empty<long>(); public int[] Rests = Array.Empty<int>(); public bool Loop; public bool Stop; public bool Zero; }

    private readonly object _gate = new();
    /// <summary>
    /// Process runs once per branch; the first call of a new solution resets the staged state so
    /// branches of one solution accumulate and older solutions' leftovers never mix in.
    /// </summary>
    private SolutionId _stagingSolution;                 // the solution whose Process calls staged the pins and motions
    private readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins = new();
    private readonly Dictionary<(BoardSession Session, string Motor), StagedMotion> _stagedMotions = new(); // the latest solve's motions, committed after the pin declaration
    private readonly List<BoardSession> _declaredSessions = new();
    private readonly System.Threading.Timer _retryTimer; // a one-shot retry, for a board that was not ready when the solution completed
    private volatile bool _retryQueued;
    private protected readonly Dictionary<(BoardSession Session, string Motor), string> _lastMotion = new(); // the last sent motion signature per motor
    private protected readonly Dictionary<(BoardSession Session, string Motor), bool> _stopped = new();      // the last staged Stop flag per motor
    /// <summary>
    /// A held-true Zero would otherwise zero the motor on every solve; only a false-to-true change
    /// acts.
    /// </summary>
    private readonly Dictionary<(BoardSession Session, string Motor), bool> _zeroLatch = new();  // the last staged Zero flag per motor, so a held Zero zeroes once

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.Add(new Param_Board(), Requirement.MustExist);
        var motor = new Param_Pin("stepper", "m", false) { UserName = "Mt" };
        motor.ModifyNameAndInfo("Motor", "The board's motor slot to use (a firmware resource, not a pin). Pick one in the value panel.");
        motor.Set(new[] { 1 });
        inputs.Add(motor, Requirement.MayBeMissing);
        inputs.Add(new Param_Pin("dout", "d", true) { UserName = "Pn" }, Requirement.MayBeMissing);
        AddTargetInput(inputs);
        inputs.AddInteger("Speed", "Sp", "The peak speed in steps per second. The board clamps this to what it can generate.", Access.Item, Requirement.MustExist).Set(new[] { 500 });
        inputs.AddInteger("Acceleration", "Ac", "The acceleration (and deceleration) in steps per second squared.", Access.Item, Requirement.MustExist).Set(new[] { 1000 });
        AddCycleInputs(inputs);
        inputs.AddBoolean("Zero", "Zr", "Homing: on becoming true, the motor's current position is declared to be 0. Come to rest first — a moving motor cannot be zeroed. Wire a Button: drive the shaft onto your reference mark, tap, calibrated.", Access.Item, Requirement.MustExist).Set(new[] { false });
        inputs.AddBoolean("Stop", "St", StopDescription, Access.Item, Requirement.MustExist).Set(new[] { false });
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddText("Output", "Op", "The command sent to the board for this branch.", Access.Item);
        outputs.AddInteger("Position", "Ps", "The motor's position in steps as of its last completed motion (0 is set by Zero, or wherever the motor was configured).", Access.Item);
        outputs.AddBoolean("Moving", "Mv", "True while a motion is in flight; the position updates when it completes.", Access.Item);
    }

    protected override void Process(IDataAccess access)
    {
        lock (_gate)
        {
            // All branches of a solution share this id, so only the first branch clears.
            if (access.Solution.Id != _stagingSolution)
            {
                _stagingSolution = access.Solution.Id;
                _stagedPins.Clear();
                _stagedMotions.Clear();
            }
        }

        access.GetItem(0, out string port);
        int slot = 0;
        if (access.GetTwig(1, out Twig<int> slots) && slots != null)
            slot = slots.ToItemArray(ToArrayMethod.ReferenceFirst).DefaultIfEmpty(0).First();
        int[] pins = Array.Empty<int>();
        if (access.GetTwig(2, out Twig<int> pinTwig) && pinTwig != null)
            pins = pinTwig.ToItemArray(ToArrayMethod.ReferenceFirst);
        access.GetItem(4, out int speed);
        access.GetItem(5, out int acceleration);
        access.GetItem(ZeroIndex, out bool zero);
        access.GetItem(ZeroIndex + 1, out bool stop);

        if (string.IsNullOrWhiteSpace(port))
        {
            access.AddWarning("No board.", "Connect one to the Board input, or right-click it to pick a connected one.");
            return;
        }
        BoardSession session = BoardSessionManager.Find(port, Document);
        if (session == null)
        {
            access.AddWarning("Board not connected.", "The board on " + port + " is not connected.");
            // The board may connect soon, so a re-solve is asked for rather than waiting for an
            // edit.
            RequestRetry(1000);
            return;
        }
        if (slot < 1)
        {
            access.AddWarning("No motor slot.", "Pick one of the Motor input's motor slots.");
            return;
        }
        if (pins.Length != PinsNeeded)
        {
            access.AddWarning("Wrong pin count.", Driver == "stepdir" ? "A step/dir driver needs exactly 2 pins: step, then dir." : "A 4-wire driver needs exactly 4 pins: IN1…IN4, in order.");
            return;
        }

        string motor = "m" + slot;
        var spec = new List<string>();
        if (Driver == "stepdir")
        {
            spec.Add("step=d" + pins[0]);
            spec.Add("dir=d" + pins[1]);
        }
        else
        {
            spec.Add("type=" + Driver);
            spec.Add("pins=" + string.Join(",", pins.Select(p => "d" + p)));
        }
        // Speed and acceleration are floored at 1, so 0 or a negative value is sent as 1; e.g.
        // speed -20 sends "speed=1".
        spec.Add("speed=" + Math.Max(1, speed));
        spec.Add("accel=" + Math.Max(1, acceleration));

        var staged = new StagedMotion { Stop = stop, Zero = zero };
        ReadMotion(access, staged);
        lock (_gate)
        {
            if (!_stagedPins.TryGetValue(session, out List<PinAssignment>? assignments))
                _stagedPins[session] = assignments = new List<PinAssignment>();
            assignments.Add(new PinAssignment(motor, "stepper", spec.ToArray()));
            // One motion per motor per board: a later branch naming the same slot replaces the
            // earlier motion, while both pin assignments stay listed and can show up as a
            // conflict.
            _stagedMotions[(session, motor)] = staged;
        }

        // Conflicts, rejections and adjustments reflect what the board reported for earlier
        // commits, not this solve's staged state.
        IReadOnlyList<string> conflicts = session.ConflictsFor(InstanceId);
        if (conflicts.Count > 0)
            access.AddError("Contested pin(s).", string.Join(", ", conflicts.Select<string, string>(Firmata2Messages.DisplayTarget)) + " on " + session.PortName + " — claimed by another component, or listed more than once.");
        ReplyMessage rejection = session.BoardErrorFor(InstanceId);
        if (rejection != null)
            access.AddError("The board rejected the motor.", rejection.Verb == "cfg" ? Firmata2Messages.DescribeRejectedConfig(rejection, "stepper") : Firmata2Messages.DescribeRejectedSet(rejection));
        PendingCommand adjusted = session.BoardWarningFor(InstanceId);
        if (adjusted != null)
            access.AddWarning("A value was adjusted.", adjusted.Reply?.Verb == "cfg" ? Firmata2Messages.DescribeAdjustedConfig(adjusted) : Firmata2Messages.DescribeAdjustedValues(adjusted, "stepper", string.Empty));

        session.TryGetMotor(motor, out long position, out bool moving);
        // Stop takes precedence over Zero, and Zero over a move, in the reported command text.
        string output = stop ? "stop " + motor
            : zero ? "zero " + motor
            : staged.Targets.Length != 0 ? $"{Verb} {motor} {string.Join(",", staged.Targets)}"
            : string.Empty;
        access.SetItem(0, output);
        // The position is a long narrowed to int, so positions beyond the int range wrap.
        access.SetItem(1, (int)position);
        access.SetItem(2, moving);
        SetExtraOutputs(access, session, motor);
    }

    private void OnSolutionStopped(object? sender, SolutionEventArgs e)
    {
        lock (_gate)
        {
            // Events for other solutions, or a second stop of the same one, are ignored because
            // the id is reset below.
            if (e.Solution.Id != _stagingSolution) return;
            _stagingSolution = default;
            // Only a solution that completed validly reaches the board; a cancelled or failed one
            // just discards its staging.
            if (e.Solution.Phase == SolutionPhase.Completed) Commit();
            _stagedPins.Clear();
            _stagedMotions.Clear();
        }
    }

    private void Commit()
    {
        // Retract sessions that are no longer declared, and forget their motion states.
        BoardSession[] stale = _declaredSessions.Where(s => !_stagedPins.ContainsKey(s)).ToArray();
        // Stale sessions are retracted before the new declarations, and their per-motor state is
        // dropped so a reconnect starts from no latch and no remembered motion.
        for (int i = 0; i < stale.Length; i++)
        {
            BoardSession session = stale[i];
            session.Retract(InstanceId);
            foreach ((BoardSession Session, string Motor) key in _lastMotion.Keys.Where(k => k.Session == session).ToArray()) _lastMotion.Remove(key);
            foreach ((BoardSession Session, string Motor) key in _stopped.Keys.Where(k => k.Session == session).ToArray()) _stopped.Remove(key);
            foreach ((BoardSession Session, string Motor) key in _zeroLatch.Keys.Where(k => k.Session == session).ToArray()) _zeroLatch.Remove(key);
        }
        _declaredSessions.Clear();
        _declaredSessions.AddRange(_stagedPins.Keys);
        bool retry = false;
        foreach (KeyValuePair<BoardSession, List<PinAssignment>> pair in _stagedPins)
        {
            BoardSession session = pair.Key;
            session.Declare(InstanceId, pair.Value);
            // motions only when the declaration went through uncontested
            if (session.ConflictsFor(InstanceId).Count > 0) continue;
            foreach (KeyValuePair<(BoardSession Session, string Motor), StagedMotion> motion in _stagedMotions.Where(m => m.Key.Session == session).ToArray())
            {
                (BoardSession Session, string Motor) key = motion.Key;
                // Retries are requested per motion rather than failing; the declaration above has
                // still been made.
                if (session.Protocol.State != SessionState.Running) { RequestRetry(1000); continue; } // the board isn't open yet: ask again later
                // Zeroing first means a target given in the same solve is measured from the new
                // zero.
                HandleZero(session, key, motion.Value); // before the motion
                HandleMotion(session, key, motion.Value);
                // While any motor is running, re-solving every 250 ms keeps the Position and
                // Moving outputs updated until it stops.
                if (session.TryGetMotor(key.Motor, out _, out bool running) && running) retry = true;
            }
        }
        if (retry) RequestRetry(250); // check back while a motor is still running
    }

    /// <summary>On a rising Zero, declares the motor's current position to be 0 — only while the motor is at rest.</summary>
    private void HandleZero(BoardSession session, (BoardSession Session, string Motor) key, StagedMotion staged)
    {
        bool wasZero = _zeroLatch.TryGetValue(key, out bool past) && past;
        // The latch is updated even when the motor is running, so a Zero held during a move does
        // not fire once the motor stops; it must be released and pressed again.
        _zeroLatch[key] = staged.Zero; // the latch the next solve's value is measured against
        if (!staged.Zero || wasZero) return; // off, or already handled for this run of trues
        session.TryGetMotor(key.Motor, out long reached, out bool running);
        if (!running) session.ZeroMotor(InstanceId, key.Motor);
    }

    /// <summary>
    /// A short delay lets a newly listed board settle before the re-solve.
    /// </summary>
    private void OnBoardsChanged(object? sender, EventArgs e) => RequestRetry(100);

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
            // BoardsChanged is static; removing first keeps a move between documents from
            // subscribing twice.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;  // avoid a double subscription
            BoardSessionManager.BoardsChanged += OnBoardsChanged;  // a board connecting later triggers a retry
        }
        else RetractAll(); // deleted
    }

    private void OnActivityChanged(object? sender, ObjectEventArgs e)
    {
        // Turning the component back on re-declares its pins through a fresh solution; any other
        // activity releases them on the board.
        if (Activity == ObjectActivity.Enabled) { Expire(); Document?.Solution.Start(SolutionMode.Default); return; }
        RetractAll();
    }

    private void RetractAll()
    {
        lock (_gate)
        {
            for (int i = 0; i < _declaredSessions.Count; i++) _declaredSessions[i].Retract(InstanceId);
            _declaredSessions.Clear();
            _lastMotion.Clear();
            _stopped.Clear();
            _zeroLatch.Clear();
        }
    }
}

/// <summary>Named accent colors.</summary>
internal static class Swatch
{
    public static readonly Eto.Drawing.Color Cyan4 = Eto.Drawing.Color.FromArgb(0x3b, 0xc9, 0xdb, 0xff), Lime4 = Eto.Drawing.Color.FromArgb(0xa9, 0xe3, 0x4b, 0xff), Lime2 = Eto.Drawing.Color.FromArgb(0xd8, 0xf5, 0xa2, 0xff);
    public static readonly Eto.Drawing.Color Yellow4 = Eto.Drawing.Color.FromArgb(0xff, 0xd4, 0x3b, 0xff), Yellow6 = Eto.Drawing.Color.FromArgb(0xfa, 0xb0, 0x05, 0xff);
}
