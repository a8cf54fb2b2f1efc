using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Firefly2.Serial.Firmata2;

/// <summary>
/// The device's current Firmata 2 truth, plus the ownership of its two
/// commands (cfg, report).
/// </summary>
/// <remarks>
/// One cfg command and one report command exist on the device, so they are
/// an owners' resource: any number of devices and modules declare
/// pins and data intent, this class merges them, and the per-owner
/// completion says whether THIS owner's request was honoured.
///
/// Lifecycle events and protocol callbacks may arrive on serial or helper
/// threads. The mutable declaration/event bundle is synchronised with one
/// lock; the inner protocol's own thread-affinity rule is unchanged.
/// </remarks>
public sealed class BoardSession
{
    /// Maximum time the handshake may stay in one state before it is
    /// restarted.
    private const int HandshakeTimeoutMs = 2000;

    private readonly System.Threading.Timer _watchdog;
    private volatile bool _shutdown;
    private bool _fresh;

    public BoardSession(string portName, Action<string> sendLine)
    {
        PortName = portName ?? string.Empty;
        Protocol = new Firmata2Session(sendLine);
        _watchdog = new System.Threading.Timer(WatchdogTick);

        Protocol.StateChanged += OnProtocolStateChanged;
        Protocol.BoardReset += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        Protocol.Established += OnEstablished;
        Protocol.ReportReceived += OnReportReceived;
        Protocol.MotionCompleted += OnMotionCompleted;
        Protocol.CommandCompleted += OnCommandCompleted;
        Protocol.BoardWarning += OnBoardWarning;
        Protocol.BoardError += OnBoardError;
    }

    /// The serial port this session is bound to.
    public string PortName { get; }

    /// The inner pure protocol session.
    public Firmata2Session Protocol { get; }

    /// Incremented each time the board is (re)established.
    public int Generation { get; private set; }

    /// Number of restarts since the session last reached a settled state.
    public int HandshakeAttempts { get; private set; }

    private readonly object _lock = new();
    private readonly Dictionary<Guid, Declaration> _declarations = new();
    private readonly Dictionary<Guid, ReplyMessage> _boardErrors = new();
    private readonly Dictionary<Guid, PendingCommand> _boardWarnings = new();
    private readonly Dictionary<PendingCommand, Guid> _pendingSetOwners = new();
    private readonly Dictionary<PendingCommand, string> _pendingMotionMotor = new();
    private readonly Dictionary<string, MotorState> _motors = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _latest = new(StringComparer.Ordinal);
    private HashSet<string> _conflicted = new(StringComparer.Ordinal);
    private IReadOnlyList<string> _lastPush = Array.Empty<string>();

    public event EventHandler? Changed;

    /// <summary>
    /// Start watching for a device. Armed once, here — not in each device
    /// manager, which would otherwise each arm their own.
    /// </summary>
    public void Start() => Protocol.Start();

    /// <summary>Feed bytes received from the board.</summary>
    public void ReceiveBytes(byte[] data) => Protocol.ReceiveBytes(data);

    /// <summary>Feed a decoded line received from the board. For tests.</summary>
    public void ReceiveLine(string line) => Protocol.ReceiveLine(line);

    /// <summary>Re-handshake if a connection is open but the device is not answering.</summary>
    public bool RestartIfHandshakeStalled()
    {
        if (_shutdown)
        {
            return false;
        }

        if (!IsHandshakeState(Protocol.State))
        {
            return false;
        }

        // The counter only grows while the session stays in handshake states. It is reset when a
        // non-handshake state is reached, and Describe and StatusWord switch to "not responding"
        // wording at 3.
        HandshakeAttempts++;
        // Start restarts the handshake from the beginning. The StateChanged event it raises
        // re-arms the watchdog.
        Protocol.Start();
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    internal void Shutdown()
    {
        _shutdown = true;
        // Stops the timer, but a tick already running may still call RestartIfHandshakeStalled.
        // The _shutdown check there covers that case.
        _watchdog.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
    }

    private static bool IsHandshakeState(SessionState state)
        => state is SessionState.AwaitingHello or SessionState.AwaitingCapabilities or SessionState.Pushing;

    private void OnProtocolStateChanged(object? sender, EventArgs e)
    {
        // Every state change in the handshake restarts the 2000 ms window, so the timeout is per
        // state and not for the whole handshake.
        if (IsHandshakeState(Protocol.State))
        {
            // One timer drives both the first attempt and later retries.
            ArmWatchdog();
        }
        else
        {
            HandshakeAttempts = 0;
            _watchdog.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ArmWatchdog()
    {
        if (_shutdown)
        {
            return;
        }

        // One-shot: there is no period. The tick re-arms it only after a restart actually
        // happened.
        _watchdog.Change(
            TimeSpan.FromMilliseconds(HandshakeTimeoutMs),
            System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void WatchdogTick(object? state)
    {
        // The timer thread calls this without taking _lock.
        if (RestartIfHandshakeStalled())
        {
            ArmWatchdog();
        }
    }

    /// <summary>Say in plain words what this device is doing right now.</summary>
    public string Describe()
    {
        var identity = Protocol.Identity;
        switch (Protocol.State)
        {
            case SessionState.Idle:
                return "Not connected.";
            case SessionState.AwaitingHello:
            case SessionState.AwaitingCapabilities:
            case SessionState.Pushing:
                // Until the restart limit is reached, this is part of the
                // normal handshake, not a failure — say so plainly.
                return HandshakeAttempts < 3
                    ? "Connecting to the board…"
                    : $"The device is not answering (attempt {HandshakeAttempts}). Check that it is running the Firefly Firmata 2.";
            case SessionState.Incompatible:
                // The device still identifies itself (that is how this path
                // is reached), so name what it reported rather than a
                // generic "not a Firefly board" — a genuinely different
                // firmware can still identify as a Firefly name.
                return identity is not null
                    ? $"Incompatible device: it runs '{identity.Firmware}' version {identity.Version}, but this Firefly needs Firmata 2.x."
                    : "The device did not identify as a Firefly Firmata 2 board.";
            default:
                if (identity is null)
                {
                    return "Connected.";
                }

                // For example, 3.3 prints as "3.3 V logic" and 5.0 prints as "5 V logic".
                var volts = identity.Volts.HasValue ? $", {identity.Volts.Value:0.#} V logic" : string.Empty;
                return $"Connected: {identity.DisplayName}, Firmware {identity.Version}{volts}";
        }
    }

    // ---- ownership of the single cfg and report commands -------------------

    private sealed class Declaration
    {
        public Declaration(IReadOnlyList<PinAssignment> pins, ReportNeed? report)
        {
            Pins = pins;
            Report = report;
        }

        public IReadOnlyList<PinAssignment> Pins { get; }
        public ReportNeed? Report { get; }

        public bool SameAs(Declaration other)
        {
            if (Pins.Count != other.Pins.Count)
            {
                return false;
            }

            for (var i = 0; i < Pins.Count; i++)
            {
                // Pins are compared in order, so the same pins in a different order count as a
                // change and trigger a rebuild.
                if (Pins[i].ToCommand() != other.Pins[i].ToCommand())
                {
                    return false;
                }
            }

            if (Report is null != (other.Report is null))
            {
                return false;
            }

            // A report's pins are compared in order too.
            return Report is null || other.Report is null || (
                Report.EveryMs == other.Report.EveryMs
                && Report.Delta == other.Report.Delta
                && Report.Pins.SequenceEqual(other.Report.Pins));
        }
    }

    /// <summary>Declare what one owner needs. No-op when unchanged.</summary>
    public void Declare(Guid owner, IReadOnlyList<PinAssignment> pins, ReportNeed? report = null)
    {
        var incoming = new Declaration(pins ?? Array.Empty<PinAssignment>(), report);

        lock (_lock)
        {
            // Skipping an unchanged declaration also keeps _boardErrors, which Rebuild would
            // otherwise clear on a full apply.
            if (_declarations.TryGetValue(owner, out var existing) && existing.SameAs(incoming))
            {
                return;
            }

            _declarations[owner] = incoming;
            Rebuild();
        }
    }

    /// <summary>Retract everything an owner declared.</summary>
    public void Retract(Guid owner)
    {
        lock (_lock)
        {
            // A completion still in hand must not resurrect a warning for a
            // declaration that no longer exists (rebind or re-declaration).
            _boardWarnings.Remove(owner);

            if (!_declarations.Remove(owner))
            {
                return;
            }

            _boardErrors.Remove(owner);
            Rebuild();
        }
    }

    /// <summary>Targets this owner asked for that no one wins.</summary>
    public IReadOnlyList<string> ConflictsFor(Guid owner)
    {
        lock (_lock)
        {
            if (!_declarations.TryGetValue(owner, out var declaration))
            {
                return Array.Empty<string>();
            }

            return declaration.Pins
                .SelectMany(p => p.ClaimedPins())
                .Where(_conflicted.Contains)
                .Distinct()
                .ToArray();
        }
    }

    /// <summary>
    /// Would this proposed assignment fight a different owner?
    /// </summary>
    /// <remarks>
    /// This is the question the Configuration form has to answer BEFORE it
    /// persists anything: once a binding is saved, the next rebuild will
    /// retract whatever was declared and flag the target in
    /// <see cref="ConflictsFor"/> — so asking afterwards names the very
    /// binding that was just saved. This asks the board's current truth.
    /// </remarks>
    public bool WouldConflict(Guid owner, string target, string mode)
    {
        var proposed = new PinAssignment(target, mode);
        var proposedCommand = proposed.ToCommand();
        // Only ain and din count as inputs; every other mode on a shared pin conflicts.
        var proposedIsInput = proposed.Mode is "ain" or "din";

        lock (_lock)
        {
            foreach (var entry in _declarations)
            {
                // An owner never conflicts with itself, so re-binding its own pin is allowed.
                if (entry.Key == owner)
                {
                    continue;
                }

                foreach (var other in entry.Value.Pins)
                {
                    // Only the proposed target is checked, not every pin the proposed assignment
                    // might claim.
                    if (!other.ClaimedPins().Contains(proposed.Target))
                    {
                        continue;
                    }

                    // Only two INPUTS may share a pin, and only when they ask
                    // for the same command; anything else on the pin is a
                    // real conflict.
                    if (!(proposedIsInput && (other.Mode is "ain" or "din")))
                    {
                        return true;
                    }

                    if (!string.Equals(other.ToCommand(), proposedCommand, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public ReplyMessage? BoardErrorFor(Guid owner)
    {
        lock (_lock)
        {
            return _boardErrors.TryGetValue(owner, out var error) ? error : null;
        }
    }

    /// <summary>
    /// The actionable notice the board returned for this owner's command.
    /// A notice means some (or all) of the device did not act as the
    /// program intended, but the connection is fine.
    /// </summary>
    public PendingCommand? BoardWarningFor(Guid owner)
    {
        lock (_lock)
        {
            return _boardWarnings.TryGetValue(owner, out var warning) ? warning : null;
        }
    }

    /// <summary>
    /// Merge every owner's declaration into the single commands Firmata
    /// allows, and push them only if they changed.
    /// </summary>
    /// <remarks>
    /// When only the report side changes and every applied cfg target is
    /// still declared, the update is sent incrementally (new cfg lines and
    /// the new report line) rather than resending the whole merged state.
    /// Otherwise the full configuration is applied.
    /// </remarks>
    private void Rebuild()
    {
        // A pin is conflicted when two different settings want it.
        var claims = new Dictionary<string, List<(string Command, bool IsInput)>>(StringComparer.Ordinal);
        foreach (var d in _declarations.Values)
        {
            foreach (var pin in d.Pins)
            {
                var claim = (pin.ToCommand(), IsInput: pin.Mode is "ain" or "din");
                foreach (var target in pin.ClaimedPins())
                {
                    if (!claims.TryGetValue(target, out var list))
                    {
                        claims[target] = list = new List<(string, bool)>();
                    }

                    list.Add(claim);
                }
            }
        }

        // Replaced on every rebuild, so a pin that stops being contested is pushed again on this
        // pass and drops out of ConflictsFor.
        _conflicted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (target, list) in claims)
        {
            if (list.Count <= 1)
            {
                continue;
            }

            // Agreeing inputs (every claimer wants the SAME input function)
            // are not a conflict: one pin may be read by several owners.
            var agreeingInputs = list[0].IsInput;
            for (var i = 1; agreeingInputs && i < list.Count; i++)
            {
                if (!string.Equals(list[i].Command, list[0].Command, StringComparison.Ordinal))
                {
                    agreeingInputs = false;
                }
            }

            if (!agreeingInputs)
            {
                _conflicted.Add(target);
            }
        }

        // Each uncontested assignment, once. Assignments with the same
        // command produce one cfg; a contested assignment is not pushed.
        var assignments = _declarations.Values
            .SelectMany(d => d.Pins)
            .Where(a => !a.ClaimedPins().Any(_conflicted.Contains))
            .GroupBy(a => a.ToCommand(), StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(a => a.Target, StringComparer.Ordinal)
            .ToArray();

        // The cfg/report algebra lives in BoardConfiguration; this class owns
        // only the distributed state around it.
        var configuredTargets = new HashSet<string>(assignments.Select(a => a.Target), StringComparer.Ordinal);
        var reports = _declarations.Values.Select(d => d.Report).Where(n => n is not null).Cast<ReportNeed>().ToArray();
        var reportPins = reports
            .SelectMany(n => n.Pins)
            .Distinct()
            .Where(configuredTargets.Contains)
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToArray();
        ReportRequest? report = null;
        if (reportPins.Length > 0)
        {
            // The fastest interval any owner asks for wins, but never below 10 ms. For example,
            // needs of 50 ms and 4 ms report every 10 ms.
            var everyMs = Math.Max(
                Firmata2Protocol.MinReportIntervalMs,
                reports.Min(n => n.EveryMs));
            // The smallest positive delta wins, and a single owner with a delta of zero or less
            // makes the report continuous. For example, deltas 3 and 5 give 3, while deltas 3 and
            // 0 give a null delta.
            var continuous = reports.Any(n => n.Delta <= 0);
            var delta = continuous
                ? 0
                : reports.Min(n => n.Delta);
            report = new ReportRequest(
                reportPins,
                everyMs,
                continuous && delta == 0 ? null : delta);
        }
        var configuration = new BoardConfiguration(assignments, report);
        var push = configuration.BuildPushCommands();

        // Declarations that merge to the same lines send nothing. This keeps a re-declare, or a
        // retract that changes nothing merged, off the wire.
        if (push.SequenceEqual(_lastPush))
        {
            return;
        }

        // A delta against the applied cfg goes out when possible, so pins
        // other live reports hold are not rebound.
        if (TryIncrementalUpdate(configuration, push))
        {
            _lastPush = push;
            return;
        }

        // Recorded before Apply, so a rebuild that runs during Apply compares against this push
        // and not the one before it.
        _lastPush = push;

        // Completions from the PREVIOUS push must not be seen as answers to
        // this one. Stale board text is retired here, once per push that
        // actually changes.
        _boardErrors.Clear();

        // A full apply also happens while not Running. Any completion that arrives after this
        // point belongs to this configuration.
        Protocol.Apply(configuration);
    }

    /// <summary>
    /// Attempt a report-only delta against the applied cfg. Returns false to
    /// fall back to the full Apply.
    /// The cfg/report algebra is delegated to <see cref="BoardConfiguration"/>.
    /// </summary>
    private bool TryIncrementalUpdate(BoardConfiguration configuration, IReadOnlyList<string> commands)
    {
        // A delta only makes sense against a board that has already taken the last full push.
        if (Protocol.State != SessionState.Running)
        {
            return false;
        }

        // Nothing applied yet: the full apply is needed.
        if (_lastPush.Count == 0)
        {
            return false;
        }

        (var oldCfgOnly, var oldReport) = SplitPush(_lastPush);
        (var newCfgOnly, var newReport) = SplitPush(commands);

        // Delta allowed only when every previously applied cfg target is
        // still declared; removing a target needs the full apply.
        var newTargets = new HashSet<string>(
            newCfgOnly.Select(TargetOf),
            StringComparer.Ordinal);
        foreach (var line in oldCfgOnly)
        {
            if (!newTargets.Contains(TargetOf(line)))
            {
                return false;
            }
        }

        // Only cfg lines whose exact text is new are sent. A target whose mode changed has the
        // same target but new text, so it goes out again.
        var oldSet = new HashSet<string>(oldCfgOnly, StringComparer.Ordinal);
        var delta = newCfgOnly.Where(line => !oldSet.Contains(line)).ToArray();
        string? reportLine = null;
        if (!string.Equals(oldReport, newReport, StringComparison.Ordinal))
        {
            // The board's report replaces its pin set; when no report
            // remains, it is withdrawn with "report none".
            reportLine = newReport ?? "report none";
        }

        // Keep the protocol's record of the applied configuration current.
        Protocol.AdoptConfiguration(configuration);

        // A cached configuration error for a patched target no longer applies.
        var deltaTargets = new HashSet<string>(
            delta.Select(TargetOf),
            StringComparer.Ordinal);
        var staleErrors = _boardErrors
            .Where(p => p.Value.Verb == "cfg"
                && p.Value.Arguments.Count > 0
                && deltaTargets.Contains(p.Value.Arguments[0]))
            .Select(p => p.Key)
            .ToArray();
        foreach (var owner in staleErrors)
        {
            _boardErrors.Remove(owner);
        }

        foreach (var line in delta)
        {
            Protocol.Send(line);
        }

        if (reportLine is not null)
        {
            Protocol.Send(reportLine);
        }

        return true;

        // The target named right after "cfg ".
        static string TargetOf(string cfgLine)
        {
            // Skips the four characters of "cfg ". For example, "cfg a0 ain" gives "a0", and "cfg
            // a0" with no mode also gives "a0".
            const int start = 4;
            var end = cfgLine.IndexOf(' ', start);
            return end >= 0 ? cfgLine.Substring(start, end - start) : cfgLine.Substring(start);
        }
    }

    /// <summary>Split a push into its cfg lines and its (optional) report line.</summary>
    internal static (List<string> Cfg, string? Report) SplitPush(IEnumerable<string> push)
    {
        var cfg = new List<string>();
        string? report = null;
        foreach (var command in push)
        {
            if (command.StartsWith("cfg ", StringComparison.Ordinal))
            {
                cfg.Add(command);
            }
            else if (command.StartsWith("report ", StringComparison.Ordinal))
            {
                report = command;
            }
        }

        return (cfg, report);
    }

    /// <summary>Set: pin/camera targets to values, all or none.</summary>
    /// <remarks>
    /// The whole line is accepted or rejected together, which is the truthful
    /// contract — a set that part of it ignored would report success it can
    /// not back up.
    /// </remarks>
    public PendingCommand SetOutputs(Guid owner, IReadOnlyList<KeyValuePair<string, int>> values)
    {
        var command = Protocol.SetOutputs(values);
        lock (_lock)
        {
            // A command that is already complete when it returns is never tracked, so no owner
            // warning or error is recorded for it here.
            if (!command.IsComplete)
            {
                _pendingSetOwners[command] = owner;
            }
        }

        return command;
    }

    /// <summary>
    /// Beep: tone on a Tone:-configured pin. The
    /// device runs the 2.1 lineage only; callers gate on firmware.
    /// </summary>
    public PendingCommand Beep(Guid owner, string pin, int freq, int durationMs)
    {
        var command = Protocol.Beep(pin, freq, durationMs);
        lock (_lock)
        {
            if (!command.IsComplete)
            {
                _pendingSetOwners[command] = owner;
            }
        }

        return command;
    }

    /// <summary>Per-motor master-owned state: absolute position and moving latch.</summary>
    private sealed class MotorState
    {
        public long Position;
        public bool Moving;
    }

    private MotorState MotorFor(string motor)
    {
        if (!_motors.TryGetValue(motor, out var state))
        {
            _motors[motor] = state = new MotorState();
        }

        return state;
    }

    /// <summary>
    /// Move a motor: relative (steps) or absolute
    /// (position). Moving latches on until the motor is reported
    /// complete; the device-reported position updates master-owned
    /// state at that boundary.
    /// </summary>
    public PendingCommand MoveMotor(Guid owner, string motor, long value, bool absolute)
    {
        // Motor names are trimmed and lower-cased with the invariant culture, so " M1" and "m1"
        // share one state. TryGetMotor uses the same key.
        var key = (motor ?? string.Empty).Trim().ToLowerInvariant();
        var command = absolute ? Protocol.MoveTo(key, value) : Protocol.Move(key, value);
        lock (_lock)
        {
            // Latches before the reply arrives. OnMotionCompleted or a non-applied completion
            // clears it; a move already refused by the time it returns does not latch.
            MotorFor(key).Moving = !command.IsComplete || command.Applied;
            if (!command.IsComplete)
            {
                _pendingSetOwners[command] = owner;
                _pendingMotionMotor[command] = key;
            }
        }

        return command;
    }

    /// <summary>Stop a motor — settles in-flight motion promptly.</summary>
    public PendingCommand StopMotor(Guid owner, string motor)
    {
        var key = (motor ?? string.Empty).Trim().ToLowerInvariant();
        var command = Protocol.StopMotor(key);
        lock (_lock)
        {
            if (!command.IsComplete)
            {
                _pendingSetOwners[command] = owner;
                _pendingMotionMotor[command] = key;
            }
        }

        return command;
    }

    /// <summary>
    /// Zero a motor: the current physical position becomes step 0.
    /// The device retains the new zero across reboots and power loss.
    /// </summary>
    public PendingCommand ZeroMotor(Guid owner, string motor)
    {
        var key = (motor ?? string.Empty).Trim().ToLowerInvariant();
        // Zero goes through the generic Send. OnCommandCompleted tells it apart by the "zero "
        // prefix of the command line.
        var command = Protocol.Send(Firmata2Commands.Zero(key));
        var zeroed = false;
        lock (_lock)
        {
            if (!command.IsComplete)
            {
                _pendingSetOwners[command] = owner;
                _pendingMotionMotor[command] = key;
            }
            // A board that answered before the command was registered above zeroes the cache here.
            else if (command.Applied)
            {
                MotorFor(key).Position = 0;
                zeroed = true;
            }
        }

        if (zeroed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        return command;
    }

    /// <summary>Ok-reported driver position cached for a motor (master-owned state).</summary>
    public bool TryGetMotor(string motor, out long position, out bool moving)
    {
        var key = (motor ?? string.Empty).Trim().ToLowerInvariant();
        lock (_lock)
        {
            if (_motors.TryGetValue(key, out var state))
            {
                position = state.Position;
                moving = state.Moving;
                return true;
            }
        }

        position = 0;
        moving = false;
        return false;
    }

    /// <summary>
    /// Pull-based read of the latest reported value for a target.
    /// </summary>
    public bool TryGetLatest(string pin, out int value)
    {
        lock (_lock)
        {
            return _latest.TryGetValue(pin, out value);
        }
    }

    /// <summary>
    /// Did any report arrive since this was last asked? Lets a caller tell a
    /// live sensor from a stale one.
    /// </summary>
    public bool ConsumeFresh()
    {
        lock (_lock)
        {
            var fresh = _fresh;
            // Reading clears the flag, so with two callers only the first sees a given report as
            // fresh.
            _fresh = false;
            return fresh;
        }
    }

    private void OnEstablished(object? sender, EventArgs e)
    {
        lock (_lock)
        {
            Generation++;
            // Only warnings whose reply verb is "set" are dropped. Warnings from cfg completions
            // stay until re-declaration or retract.
            LastBoardWarning = null;

            // Otherwise a warning from the device's previous life keeps saying
            // something is acting up after the board has just been accepted again.
            foreach (var key in _boardWarnings
                .Where(p => p.Value.Reply?.Verb == "set")
                .Select(p => p.Key)
                .ToArray())
            {
                _boardWarnings.Remove(key);
            }

            // A freshly accepted board has no known motor position and is not
            // moving until the new owners request work after this generation.
            foreach (var m in _motors.Values)
            {
                m.Moving = false;
                // Position drops to 0 and is only set again by the next motion completion or zero.
                m.Position = 0;
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// True when a compatible, running board reports firmware older than 2.0.0.
    /// </summary>
    public bool FirmwareUpdateAvailable
    {
        get
        {
            var id = Protocol.Identity;
            return Protocol.State == SessionState.Running
                && id is not null
                && id.IsCompatible
                && Firmata2Protocol.CompareVersions(id.Version, "2.0.0") < 0;
        }
    }

    private void OnMotionCompleted(object? sender, MotionCompletedEventArgs e)
    {
        lock (_lock)
        {
            // A completion for a motor never moved through this session still creates its state.
            var state = MotorFor(e.Done.Motor);
            state.Position = e.Done.Position;
            state.Moving = false;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnReportReceived(object? sender, ReportReceivedEventArgs e)
    {
        lock (_lock)
        {
            foreach (var pair in e.Report.Values)
            {
                // Values are merged, so a pin missing from this report keeps its last value.
                _latest[pair.Key] = pair.Value;
            }

            _fresh = true;
        }
    }

    private void OnCommandCompleted(object? sender, CommandCompletedEventArgs e)
    {
        var command = e.Command;
        var reply = command.Reply;

        bool isSet;
        Guid owner;
        bool isMotion;
        string motionMotor;
        lock (_lock)
        {
            // Both maps are keyed by the command object, so each completion is taken at most once.
            // Motion entries are always added together with a set-owner entry.
            isSet = _pendingSetOwners.Remove(command, out owner);
            isMotion = _pendingMotionMotor.Remove(command, out motionMotor!);
        }

        if (isSet)
        {
            var changed = false;
            lock (_lock)
            {
                switch (command.Outcome)
                {
                    case CommandOutcome.Warning:
                        _boardWarnings[owner] = command;
                        changed = true;
                        break;
                    case CommandOutcome.Ok:
                        // An Ok clears only this owner's previous warning. An earlier error stays
                        // in _boardErrors.
                        changed = _boardWarnings.Remove(owner);
                        break;
                    case CommandOutcome.Error:
                        // An error without a reply records nothing.
                        if (reply is not null)
                        {
                            _boardErrors[owner] = reply;
                            changed = true;
                        }

                        break;
                }

                // Moving latch: a refused move never latched, and its early
                // non-Ok outcome clears the latch set when it was sent.
                if (isMotion)
                {
                    // Zero is told apart from move and stop by the command text, since all three
                    // share _pendingMotionMotor.
                    var zero = command.CommandLine.StartsWith("zero ", StringComparison.Ordinal);

                    // An applied zero makes the physical position the
                    // origin, so the cached position becomes 0. A refused
                    // zero moved nothing and leaves the cache as it is.
                    if (zero && command.Applied)
                    {
                        MotorFor(motionMotor).Position = 0;
                        changed = true;
                    }
                    else if (!zero && !command.Applied)
                    {
                        MotorFor(motionMotor).Moving = false;
                        changed = true;
                    }
                }

            }

            if (changed)
            {
                Changed?.Invoke(this, EventArgs.Empty);
            }

            return;
        }

        // Not one of this manager's sets: it may be the completion of a
        // standing cfg declaration, which matters because its `error` names
        // the pin the board refused — for example mode servo on a pin whose
        // hardware PWM is controlled by CCP. Surface it as a warning on the
        // devices that own that pin. This is a notice, not a connection
        // state: the cfg command does not take the stream down.
        if (reply is null || reply.Verb != "cfg" || reply.Arguments.Count == 0)
        {
            return;
        }

        // Ok completions of cfg lines do not clear earlier errors here; clearing happens on a full
        // apply or on a delta that resends the target.
        if (command.Outcome != CommandOutcome.Error && command.Outcome != CommandOutcome.Warning)
        {
            return;
        }

        var target = reply.Arguments[0];
        var changedDeclaration = false;
        lock (_lock)
        {
            foreach (var entry in _declarations)
            {
                // Matches the assignment target exactly, not every claimed pin, so an owner
                // reaching this pin only through ClaimedPins is not told.
                if (!entry.Value.Pins.Any(p => p.Target == target))
                {
                    continue;
                }

                if (command.Outcome == CommandOutcome.Error)
                {
                    _boardErrors[entry.Key] = reply;
                }
                else
                {
                    _boardWarnings[entry.Key] = command;
                }

                changedDeclaration = true;
            }
        }

        if (changedDeclaration)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The last notice the board returned, in plain words.</summary>
    public string? LastBoardWarning { get; private set; }

    private void OnBoardWarning(object? sender, BoardMessageEventArgs e)
    {
        lock (_lock)
        {
            LastBoardWarning = e.Text;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnBoardError(object? sender, BoardMessageEventArgs e)
    {
        // The protocol records this error as the completion of a command.
        // Backends then decide which device command, if any, owns it.
        lock (_lock)
        {
            // Errors share LastBoardWarning with notices, so the latest of either is shown.
            LastBoardWarning = e.Text;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A short, plain-language status for display: the port and its state.
    /// </summary>
    public string StatusWord()
    {
        switch (Protocol.State)
        {
            case SessionState.Idle:
                return "Not connected";
            case SessionState.AwaitingHello:
            case SessionState.AwaitingCapabilities:
            case SessionState.Pushing:
                return HandshakeAttempts < 3 ? "Connecting…" : "Not responding";
            case SessionState.Incompatible:
                return "Incompatible device";
            default:
                return "Connected";
        }
    }

    /// <summary>One short line naming the board: "Connected: Firefly2".</summary>
    public string DescribeShort()
    {
        var identity = Protocol.Identity;
        return Protocol.State == SessionState.Running && identity is not null
            ? $"Connected: {identity.DisplayName}"
            : StatusWord();
    }

    /// <summary>The board's own line, as the programmer's port dialog shows it.</summary>
    public IEnumerable<string> DescribeDetails()
    {
        var identity = Protocol.Identity;
        if (identity is not null)
        {
            yield return $"Board: {identity.DisplayName}";
        }

        yield return $"Status: {StatusWord()}";

        if (identity is not null)
        {
            // An empty version is left out instead of printing a bare label.
            if (identity.Version.Length > 0)
            {
                yield return $"Firmware: {identity.Version}";
            }

            if (identity.Volts.HasValue)
            {
                yield return $"Logic: {identity.Volts.Value:0.#}V";
            }
        }
    }
}
