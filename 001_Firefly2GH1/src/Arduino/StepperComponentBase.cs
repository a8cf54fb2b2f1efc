/*
 * Turns the wired board, motor slot, driver pins, speed and acceleration into a stepper pin
 * assignment on a board session, and leaves how targets are read and sent to the subclass.
 * BeforeSolveInstance clears the staging. Each SolveInstance branch validates its inputs, stages a
 * PinAssignment and a StagedMotion under (session, "mN"), and writes outputs from the motor state
 * the session reports. Commit then runs in AfterSolveInstance. It retracts sessions no longer
 * staged, declares each session's assignments and reports conflicts or board errors. For running
 * sessions it applies the Zero edge and the subclass motion, and rechecks every 250 ms while a
 * motor moves. The per-motor dictionaries outlive solves and are cleared when a session drops out
 * or the component is locked, removed or closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using IOComponents;
using Firefly2.Serial.Firmata2;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Firefly2.GH1.Arduino
{
    /// <summary>
    /// The shape shared by the stepper components: a board, a motor, a driver
    /// and its pins, a speed and an acceleration. Whether the targets are
    /// relative or absolute, and how they arrive, is what the subclass says.
    ///
    /// Every solve re-declares the motor; while a motion is in flight the
    /// component asks to be solved again so its outputs follow the board.
    /// </summary>
    public abstract class StepperComponentBase : ScheduledZuiComponent
    {
        /// <summary>
        /// What is wired for one motor in this solve.
        /// </summary>
        private protected sealed class StagedMotion
        {
            /// <summary>
            /// Filled by ReadMotion; an empty Targets array makes the Output text empty unless Stop
            /// or Zero is set.
            /// </summary>
            public long[] Targets = Array.Empty<long>();
            public int[] Rests = Array.Empty<int>();
            public bool Loop;
            public bool Stop;
            public bool Zero;
        }

        /// <summary>
        /// Saved as an int by Write and cast back by Read; StepDir is 0, so a file without the
        /// "Driver" key reads as Step/Dir.
        /// </summary>
        protected enum StepperDriver
        {
            StepDir,
            Full4,
            Half4
        }

        private StepperDriver _driver = StepperDriver.StepDir;

        /// <summary>
        /// Rebuilt every solve and grouped by session, so Commit can hand each session all of this
        /// component's motors in a single Declare call.
        /// </summary>
        private readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins = new();
        /// <summary>
        /// Keyed by session and motor name; a later branch with the same key replaces the earlier
        /// motion, although both branches' pin assignments stay in _stagedPins.
        /// </summary>
        private readonly Dictionary<(BoardSession Session, string Motor), StagedMotion> _stagedMotions = new();
        /// <summary>
        /// The sessions declared at the last Commit; comparing them with the new staging finds the
        /// sessions to retract.
        /// </summary>
        private readonly List<BoardSession> _declaredSessions = new();
        /// <summary>
        /// Unlike the staged dictionaries, these survive between solves; Commit drops a session's
        /// entries once no branch stages that session.
        /// </summary>
        private protected readonly Dictionary<(BoardSession Session, string Motor), string> _lastMotion = new();
        private protected readonly Dictionary<(BoardSession Session, string Motor), bool> _stopped = new();
        /// <summary>
        /// The last Zero value seen for each motor, so HandleZero can act on a rising edge only.
        /// </summary>
        private readonly Dictionary<(BoardSession Session, string Motor), bool> _zeroLatch = new();

        protected StepperComponentBase(string name, string nickname, string description)
            : base(name, nickname, description, "Firefly 2", "Serial")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>"move" against "moveto" — the one word that says which kind this is.</summary>
        private protected string Verb => Absolute ? "moveto" : "move";

        /// <summary>
        /// Drives Verb, and through it both the Output text and MotionKey.
        /// </summary>
        private protected abstract bool Absolute { get; }

        /// <summary>
        /// Fetch whatever the branch wired into the staged motion.
        /// </summary>
        private protected abstract void ReadMotion(IGH_DataAccess DA, StagedMotion staged);

        /// <summary>
        /// Tell the board about the staged motion.
        /// </summary>
        private protected abstract void HandleMotion(BoardSession session, (BoardSession Session, string Motor) key, StagedMotion staged);

        // ----- shared input definitions -------------------------------------

        protected static ZuiComponent.ParamDefinition BoardInput() => new(
            new Param_Board { Optional = true });

        protected static ZuiComponent.ParamDefinition MotorInput()
        {
            var motor = new Param_Pin
            {
                Name = "Motor",
                NickName = "Mt",
                Description = "The board's motor slot to use (a firmware resource, not a pin). Right-click to pick.",
                RequiredMode = "stepper",
                PinPrefix = "m",
                MultiSelect = false,
                Access = GH_ParamAccess.item,
                Optional = true
            };
            // The default of 1 means an unwired Motor input still resolves to slot 1, which
            // becomes the motor name "m1".
            motor.PersistentData.Append(new GH_Integer(1));
            return new(motor);
        }

        protected static ZuiComponent.ParamDefinition PinsInput() => new(
            new Param_Pin
            {
                RequiredMode = "dout",
                Description = "The digital pins the driver is wired to, in order: Step/Dir mode takes 2 (step, then dir); 4-Wire modes take 4 (IN1…IN4). Right-click to pick from the connected board — pins are used in the order you tick them.",
                Optional = true
            });

        /// <summary>
        /// The default of 500 matches the fallback SolveInstance uses when Speed is empty.
        /// </summary>
        protected static ZuiComponent.ParamDefinition SpeedInput() => ZuiComponent.ParamDefinition.Create<Param_Integer>(
            "Speed", "Sp", "The peak speed in steps per second. The board clamps this to what it can generate.", 500);

        protected static ZuiComponent.ParamDefinition AccelerationInput() => ZuiComponent.ParamDefinition.Create<Param_Integer>(
            "Acceleration", "Ac", "The acceleration (and deceleration) in steps per second squared.", 1000);

        protected static ZuiComponent.ParamDefinition StopInput(string description) => ZuiComponent.ParamDefinition.Create<Param_Boolean>(
            "Stop", "St", description, false);

        protected static ZuiComponent.ParamDefinition ZeroInput() => ZuiComponent.ParamDefinition.Create<Param_Boolean>(
            "Zero", "Zr", "Homing: on becoming true, the motor's current position is declared to be 0. Come to rest first — a moving motor cannot be zeroed. Wire a Button: drive the shaft onto your reference mark, tap, calibrated.", false);

        /// <summary>
        /// SolveInstance writes these by name ("Output", "Position", "Moving"), so renaming one
        /// here breaks the lookup.
        /// </summary>
        protected static ZuiComponent.ParamDefinition[] StepperOutputs()
        {
            return new[]
            {
                ZuiComponent.ParamDefinition.Create<Param_String>(
                    "Output", "Op", "The command sent to the board for this branch.", GH_ParamAccess.item, false),
                ZuiComponent.ParamDefinition.Create<Param_Integer>(
                    "Position", "Ps", "The motor's position in steps as of its last completed motion (0 is set by Zero, or wherever the motor was configured).", GH_ParamAccess.item, false),
                ZuiComponent.ParamDefinition.Create<Param_Boolean>(
                    "Moving", "Mv", "True while a motion is in flight; the position updates when it completes.", GH_ParamAccess.item, false)
            };
        }

        /// <summary>Subclass hook for an additional read-back output.</summary>
        private protected virtual void SetExtraOutputs(IGH_DataAccess DA, BoardSession session, string motor) { }

        /// <summary>
        /// How many pins the driver needs: two for Step/Dir (step, then dir),
        /// four for the 4-wire modes (IN1…IN4).
        /// </summary>
        private int PinsNeeded => _driver == StepperDriver.StepDir ? 2 : 4;

        // ----- staging and declaring ----------------------------------------

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            // Each item is checked only when it matches the current driver, and picking one goes
            // through SetDriver.
            GH_DocumentObject.Menu_AppendItem(menu, "Step/Dir Driver", (s, e) => SetDriver(StepperDriver.StepDir), true, _driver == StepperDriver.StepDir)
                .ToolTipText = "A driver board (A4988, DRV8825, EasyDriver): 2 pins — step, then dir.";

            GH_DocumentObject.Menu_AppendItem(menu, "4-Wire (Full Step)", (s, e) => SetDriver(StepperDriver.Full4), true, _driver == StepperDriver.Full4)
                .ToolTipText = "A darlington stage (ULN2003): 4 pins, IN1…IN4. Full-step — more torque.";

            GH_DocumentObject.Menu_AppendItem(menu, "4-Wire (Half Step)", (s, e) => SetDriver(StepperDriver.Half4), true, _driver == StepperDriver.Half4)
                .ToolTipText = "A darlington stage (ULN2003): 4 pins, IN1…IN4. Half-step — smoother, twice the steps per revolution.";
        }

        private void SetDriver(StepperDriver driver)
        {
            // Re-picking the current driver returns here, so it records no undo event and triggers
            // no recompute.
            if (_driver == driver) return;

            RecordUndoEvent("Stepper Driver");
            _driver = driver;
            // The recompute makes SolveInstance recheck the pin count and rebuild the settings for
            // the new driver.
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetInt32("Driver", (int) _driver);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Stays 0 (StepDir) when the key is absent, because TryGetInt32 leaves the ref value
            // untouched on failure.
            int driver = 0;
            reader.TryGetInt32("Driver", ref driver);
            _driver = (StepperDriver) driver;
            return base.Read(reader);
        }

        /// <summary>The box's verb and its targets — together, enough to tell whether it changed.</summary>
        private protected string MotionKey(StagedMotion staged) =>
            Verb + ":" + string.Join(",", staged.Targets);

        /// <summary>Ask again, sooner — for when a board was wired but not yet reachable.</summary>
        private protected void ScheduleRetry(int milliseconds) => SetSchedule(true, milliseconds);

        /// <summary>
        /// Clearing the staging here means Commit sees only the branches of the current solve.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            _stagedPins.Clear();
            _stagedMotions.Clear();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            TryGetData<GH_Board>(DA, "Board", out var boardWrapper);
            TryGetData<int>(DA, "Motor", out var motor);

            var pins = new List<int>();
            DA.GetDataList("Pins", pins);

            // Falls back to 500 when Speed is unset or null; Acceleration falls back to 1000 the
            // same way.
            var speed = 500;
            if (TryGetData<int>(DA, "Speed", out var speedValue) && speedValue != null) speed = speedValue.Value;

            var acceleration = 1000;
            if (TryGetData<int>(DA, "Acceleration", out var accelerationValue) && accelerationValue != null) acceleration = accelerationValue.Value;

            // Stop and Zero count only when a value is present and true; a missing value reads as
            // false.
            var stop = TryGetData<bool>(DA, "Stop", out var stopValue) && stopValue == true;
            var zero = TryGetData<bool>(DA, "Zero", out var zeroValue) && zeroValue == true;

            if (boardWrapper == null || !boardWrapper.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No board. Connect one to the Board input, or right-click it to pick a connected one.");
                // Polls every second so the component recovers on its own once a board appears.
                SetSchedule(true, 1000);
                return;
            }

            var session = BoardSessionManager.Find(boardWrapper.Value, OnPingDocument());
            if (session == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"The board on {boardWrapper.Value} is not connected.");
                SetSchedule(true, 1000);
                return;
            }

            // Unlike the board checks, this case schedules no retry and waits for an input change.
            if (motor == null || motor < 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No motor slot. Right-click the Motor input to pick one.");
                return;
            }

            // A branch that returns early here stages nothing; if no branch stages its session,
            // Commit treats that session as stale and retracts the earlier claim. For example,
            // Step/Dir with 3 pins warns and stages nothing.
            if (pins.Count != PinsNeeded)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _driver == StepperDriver.StepDir
                    ? "A step/dir driver needs exactly 2 pins: step, then dir."
                    : "A 4-wire driver needs exactly 4 pins: IN1…IN4, in order.");
                return;
            }

            // Motor 3 gives "m3"; this name keys both the staging and the session's motor state.
            var motorName = $"m{motor.Value}";

            var settings = new List<string>();
            // Pins [2,3] give "step=d2" and "dir=d3"; Half4 with [8,9,10,11] gives "type=half4"
            // and "pins=d8,d9,d10,d11", so pin order is the wiring order.
            if (_driver == StepperDriver.StepDir)
            {
                settings.Add($"step=d{pins[0]}");
                settings.Add($"dir=d{pins[1]}");
            }
            else
            {
                settings.Add($"type={(_driver == StepperDriver.Full4 ? "full4" : "half4")}");
                settings.Add($"pins={string.Join(",", pins.Select(p => $"d{p}"))}");
            }

            // A speed or acceleration of 0 or below is raised to 1 before it reaches the board.
            settings.Add($"speed={Math.Max(1, speed)}");
            settings.Add($"accel={Math.Max(1, acceleration)}");

            // Creates one list per session on first use; later branches on the same board append
            // to it.
            if (!_stagedPins.TryGetValue(session, out var staged))
                _stagedPins[session] = staged = new List<PinAssignment>();

            staged.Add(new PinAssignment(motorName, "stepper", settings.ToArray()));

            // Stop and Zero are set here, and the subclass fills in the rest from its own inputs.
            var motion = new StagedMotion { Stop = stop, Zero = zero };
            ReadMotion(DA, motion);
            _stagedMotions[(session, motorName)] = motion;

            // The state is read before Commit sends anything for this solve, so the outputs show
            // the board as it was; the 250 ms refresh in Commit picks up the change.
            session.TryGetMotor(motorName, out var position, out var moving);

            // Stop wins over Zero, and Zero wins over targets: Stop and Zero both true gives "stop
            // m1". The string describes the branch's request, not what Commit ends up sending.
            TrySetData(DA, "Output", () => stop
                ? $"stop {motorName}"
                : zero
                    ? $"zero {motorName}"
                    : motion.Targets.Length > 0
                        ? $"{Verb} {motorName} {string.Join(",", motion.Targets)}"
                        : string.Empty);

            TrySetData(DA, "Position", () => (int) position);
            TrySetData(DA, "Moving", () => moving);

            SetExtraOutputs(DA, session, motorName);
        }

        protected override void AfterSolveInstance()
        {
            // Commit runs once, after every branch has staged, so each session is declared with
            // the complete list.
            Commit();
            base.AfterSolveInstance();
        }

        private void Commit()
        {
            var pendingRefresh = false;

            // A session declared last time but staged by no branch now is retracted. Its per-motor
            // state is dropped, so its zero latch starts fresh. ToArray snapshots the list before
            // the dictionaries change.
            foreach (var stale in _declaredSessions.Where(s => !_stagedPins.ContainsKey(s)).ToArray())
            {
                stale.Retract(InstanceGuid);

                foreach (var key in _lastMotion.Keys.Where(k => k.Session == stale).ToArray()) _lastMotion.Remove(key);
                foreach (var key in _stopped.Keys.Where(k => k.Session == stale).ToArray()) _stopped.Remove(key);
                foreach (var key in _zeroLatch.Keys.Where(k => k.Session == stale).ToArray()) _zeroLatch.Remove(key);
            }

            // The declared list now mirrors this solve's staging, which the next Commit compares
            // against.
            _declaredSessions.Clear();
            _declaredSessions.AddRange(_stagedPins.Keys);

            foreach (var (session, assignments) in _stagedPins)
            {
                session.Declare(InstanceGuid, assignments, null);

                var conflicts = session.ConflictsFor(InstanceGuid);

                // A conflict or a board rejection skips this session's motions, so no zero or move
                // command is sent for it.
                if (conflicts.Count > 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Contested pin(s) on {session.PortName}: {string.Join(", ", conflicts.Select(Firmata2Messages.DisplayTarget))} — claimed by another component, or listed more than once.");
                    continue;
                }

                var rejected = session.BoardErrorFor(InstanceGuid);

                if (rejected != null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, rejected.Verb == "cfg"
                        ? Firmata2Messages.DescribeRejectedConfig(rejected, "stepper")
                        : Firmata2Messages.DescribeRejectedSet(rejected));
                    continue;
                }

                var warned = session.BoardWarningFor(InstanceGuid);

                // Adjusted values only produce a warning; the motions below still go out.
                if (warned != null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        warned.Reply?.Verb == "cfg"
                            ? Firmata2Messages.DescribeAdjustedConfig(warned)
                            : Firmata2Messages.DescribeAdjustedValues(warned, "stepper", string.Empty));
                }

                // Only this session's motions are handled; ToArray guards against changes to the
                // dictionary during the loop.
                foreach (var ((sess, motorName), motion) in _stagedMotions.Where(m => m.Key.Session == session).ToArray())
                {
                    // Held until the protocol is Running; the other motors of the same session are
                    // skipped the same way, each asking for a recheck in one second.
                    if (session.Protocol.State != SessionState.Running)
                    {
                        // Not ready yet: declarations and commands are held, not
                        // sent, so the motion cannot show — ask again shortly.
                        SetSchedule(true, 1000);
                        continue;
                    }

                    // Zero is handled before the motion, so a zero and a new target in the same
                    // solve are applied in that order.
                    HandleZero(session, (sess, motorName), motion);
                    HandleMotion(session, (sess, motorName), motion);

                    // Still moving: look again soon so the outputs follow.
                    if (session.TryGetMotor(motorName, out _, out var moving))
                    {
                        // OR-ing means any motor still moving causes one 250 ms reschedule after
                        // the loop.
                        pendingRefresh |= moving;
                    }
                }
            }

            if (pendingRefresh) SetSchedule(true, 250);
        }

        private void HandleZero(BoardSession session, (BoardSession Session, string Motor) key, StagedMotion staged)
        {
            // Zero is an edge: only the rise from false to true acts.
            var latched = _zeroLatch.TryGetValue(key, out var was) && was;
            // The latch updates before the moving check, so a rise that arrives during motion is
            // used up: the button has to be released and pressed again once the motor is at rest.
            _zeroLatch[key] = staged.Zero;

            if (!staged.Zero || latched) return;

            session.TryGetMotor(key.Motor, out _, out var moving);

            if (moving)
            {
                // A moving motor cannot be zeroed.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Zero ignored: the motor is moving. Come to rest on the reference point first.");
                return;
            }

            session.ZeroMotor(InstanceGuid, key.Motor);
        }

        /// <summary>
        /// Any change in the set of boards requests a new solve, so a board that was missing or
        /// disconnected is picked up.
        /// </summary>
        private void OnBoardsChanged(object sender, EventArgs e) => RequestSolveSoon();

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Removing the handler before adding it keeps it from being subscribed twice if the
            // component is added again.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            BoardSessionManager.BoardsChanged += OnBoardsChanged;
        }

        private void RetractAll()
        {
            // Releases every session this component declared on and clears all per-motor state, so
            // the next solve starts from scratch.
            foreach (var session in _declaredSessions) session.Retract(InstanceGuid);

            _declaredSessions.Clear();
            _lastMotion.Clear();
            _stopped.Clear();
            _zeroLatch.Clear();
        }

        /// <summary>
        /// Locking releases the pins and the motor this component declared.
        /// </summary>
        public override bool Locked
        {
            get => base.Locked;
            set
            {
                // Retracts only on the change from unlocked to locked; setting true again while
                // already locked does nothing extra.
                if (value && !Locked) RetractAll();

                base.Locked = value;
            }
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Unsubscribing first stops board changes from requesting a solve while the claims are
            // being released.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            RetractAll();
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Closing or unloading the document releases every holding on the
        /// board too.
        /// </summary>
        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Closing or unloading releases the claims and stops listening, as removal does.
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
                // With _declaredSessions cleared by RetractAll, the next solve declares every
                // claim anew.
                RequestSolveSoon();
            }

            base.DocumentContextChanged(document, context);
        }
    }
}
