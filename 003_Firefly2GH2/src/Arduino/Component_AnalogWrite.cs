/*
 * Drives PWM outputs on a connected board in two phases. During a solution, each Process call
 * finds the board session and turns pin numbers into "d"-prefixed targets. It pairs those targets
 * with values, outputs the clamped values, and stages both the pin claims and the value pairs per
 * session under a shared lock. When the matching solution stops as Completed, Commit declares the
 * staged pins, retracts sessions no longer used and pushes the values; an incomplete solution only
 * discards the staging. A one-shot timer asks for another solve when a board is missing, is not
 * yet running, or the board list changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Firefly2.Serial;
using Firefly2.Serial.Firmata2;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.UI;
using GrasshopperIO;

namespace Firefly2.GH2.Arduino;

/// <summary>
/// Writes analogue (PWM) values to pins on a connected board.
/// </summary>
[IoId("48d216f9-0b7a-4ce3-92d5-6e01b8a4c7f2")]
public sealed class Component_AnalogWrite : Component
{
    // the 8-bit AVR boards' PWM maximum - used when the board has not
    // reported capabilities for the pin
    const int FallbackMax = 255;

    /// <summary>
    /// Id of the solution whose Process calls are filling the staging dictionaries; it is reset to
    /// default once that solution stops, so a second stop event for it is ignored.
    /// </summary>
    SolutionId _stagingSolution;
    readonly Timer _retryTimer;
    /// <summary>
    /// Set by whoever arms the retry timer and consumed by RetryTick; volatile because the timer
    /// callback runs on a thread-pool thread.
    /// </summary>
    volatile bool _retryQueued;
    /// <summary>
    /// Guards the staging and commit collections below, which both Process and the solution-stopped
    /// handler touch.
    /// </summary>
    readonly object _gate = new object();
    /// <summary>
    /// Pins and pairs collected during the current solution, keyed by session; emptied when a new
    /// solution starts staging and after each stop.
    /// </summary>
    readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins = new();
    readonly Dictionary<BoardSession, List<KeyValuePair<string, int>>> _stagedPairs = new();
    /// <summary>
    /// Sessions that held this component's pins at the last commit, kept so that any session it
    /// stops using can be retracted.
    /// </summary>
    readonly List<BoardSession> _declaredSessions = new();
    /// <summary>
    /// Signature and session generation of the last pushed values, which Commit uses to skip an
    /// identical push unless the session's generation has moved on.
    /// </summary>
    readonly Dictionary<BoardSession, string> _lastPairs = new();
    readonly Dictionary<BoardSession, int> _lastGeneration = new();

    public Component_AnalogWrite() : base(new Nomen("Analog Write",
        "Write analog (PWM) values to pins on a microcontroller board. This can be useful for controlling devices such as fans and DC motors, as well as adjusting LED brightness.",
        "Firefly 2", "Serial", 2, Rank.Normal))
    {
        _retryTimer = new Timer(RetryTick);
        DocumentChanged += OnDocumentChanged;
        ActivityChanged += OnActivityChanged;
    }

    public Component_AnalogWrite(IReader reader) : base(reader)
    {
        _retryTimer = new Timer(RetryTick);
        DocumentChanged += OnDocumentChanged;
        ActivityChanged += OnActivityChanged;
    }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.Add(new Param_Board(), Requirement.MustExist);
        inputs.Add(new Param_Pin("pwm", "d", true) { UserName = "Pn" }, Requirement.MayBeMissing);
        inputs.Add(new IntegerParameter(new Nomen("Values",
            "The PWM duty value(s), 0 to the pin's maximum (255 on 8-bit boards). One value drives every pin; several pair off with the pins in order."), Access.Twig)
            { UserName = "Vl" },
            Requirement.MayBeMissing);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddText("Output", "Op", "The command sent to the board for this branch.", Access.Item);
        outputs.AddInteger("Values", "Vl", "The value(s) actually applied, per pin — same as the input unless clamped to the pin's PWM range.", Access.Twig);
    }

    void RequestRetry()
    {
        _retryQueued = true;
        // An infinite period makes the timer fire once, and each call pushes the due time back to
        // a full second from now, so a burst of requests collapses into one solve.
        _retryTimer.Change(TimeSpan.FromMilliseconds(1000), Timeout.InfiniteTimeSpan);
    }

    void RetryTick(object state)
    {
        if (!_retryQueued) return;                     // one-shot, consumed here
        var document = Document;
        // Without a document the flag stays set and nothing re-arms the timer, so the retry waits
        // for the next RequestRetry or board change.
        if (document is null) return;
        _retryQueued = false;
        ReSolveCoordinator.For(document).Request(this);
    }

    protected override void Process(IDataAccess access)
    {
        lock (_gate)
        {
            // The first Process call of a new solution restarts the staging, so pins from an
            // earlier solve never reach this solution's commit.
            if (access.Solution.Id != _stagingSolution)
            {
                _stagingSolution = access.Solution.Id;
                _stagedPins.Clear();
                _stagedPairs.Clear();
            }
        }

        access.GetItem(0, out string boardName);
        var pins = Array.Empty<int>();
        if (access.GetTwig(1, out Twig<int> pinTwig) && pinTwig is not null)
            pins = pinTwig.ToItemArray(ToArrayMethod.SkipNulls);
        var values = Array.Empty<int>();
        if (access.GetTwig(2, out Twig<int> valueTwig) && valueTwig is not null)
            values = valueTwig.ToItemArray(ToArrayMethod.SkipNulls);

        if (string.IsNullOrWhiteSpace(boardName))
        {
            access.AddWarning("No board.", "Connect one to the Board input, or right-click it to pick a connected one.");
            return;
        }
        // A missing session queues a retry, so the component solves again about a second later,
        // when the board may be connected.
        var session = BoardSessionManager.Find(boardName, Document);
        if (session is null)
        {
            access.AddWarning("Board not connected.", $"The board on {boardName} is not connected.");
            RequestRetry();
            return;
        }

        if (pins.Length == 0)
        {
            access.AddWarning("No pins specified.", "Pick pins from the Pins input presets, or wire in integers.");
            return;
        }

        // Pin 3 becomes target "d3"; duplicates are kept as given, and the contested-pin error
        // below reports a pin listed more than once.
        var targets = pins.Select(p => $"d{p}").ToArray();
        lock (_gate)
        {
            if (!_stagedPins.TryGetValue(session, out var staged)) _stagedPins[session] = staged = new List<PinAssignment>();
            // Pins are staged even when no values arrive, so a branch without values still claims
            // its pins at commit.
            staged.AddRange(targets.Select(t => new PinAssignment(t, "pwm", Array.Empty<string>())));
        }

        // Conflicts, board errors and warnings are read from the session now, while this
        // solution's staged pins are only declared later, in Commit.
        var contested = session.ConflictsFor(InstanceId);
        if (contested.Count > 0)
            access.AddError("Contested pin(s).", $"{string.Join(", ", contested.Select(Firmata2Messages.DisplayTarget))} on {session.PortName} — claimed by another component, or listed more than once.");

        var boardError = session.BoardErrorFor(InstanceId);
        if (boardError is not null)
            access.AddError($"The board rejected a pin.",
                boardError.Verb == "cfg" ? Firmata2Messages.DescribeRejectedConfig(boardError, "PWM") : Firmata2Messages.DescribeRejectedSet(boardError));

        var warning = session.BoardWarningFor(InstanceId);
        if (warning is not null)
            access.AddWarning("A value was adjusted.", Firmata2Messages.DescribeAdjustedValues(warning, "PWM output", string.Empty));

        // Without values the pins stay staged but no pair is, so Commit declares them without
        // writing, and neither output is set.
        if (values.Length == 0)
            return;

        // per pin: the value as asked (the echo to the board), and that value
        // clamped to what the pin's PWM range can carry; shorter value lists
        // extend their last item
        var protocol = session.Protocol;
        var capabilities = protocol.Capabilities;
        var pairs = new KeyValuePair<string, int>[targets.Length];
        var applied = new int[targets.Length];
        for (var i = 0; i < targets.Length; i++)
        {
            // With pins 3, 5, 6 and values 100, 300 the value indices are 0, 1, 1, giving d3=100,
            // d5=300, d6=300. Against a maximum of 255 the applied values are 100, 255, 255, while
            // the pairs keep 300. Negative values clamp to 0.
            var value = values[Math.Min(i, values.Length - 1)];
            pairs[i] = new KeyValuePair<string, int>(targets[i], value);
            // no capabilities reply yet (or a pin this board has never heard
            // of): the old 8-bit assumption, until the board says otherwise
            var max = capabilities?.Find(targets[i])?.MaxValue("pwm") ?? FallbackMax;
            applied[i] = Math.Clamp(value, 0, max);
        }

        lock (_gate)
        {
            if (!_stagedPairs.TryGetValue(session, out var stagedPairs)) _stagedPairs[session] = stagedPairs = new List<KeyValuePair<string, int>>();
            stagedPairs.AddRange(pairs);
        }

        // The text shows the unclamped pairs, e.g. "set d3=100 d5=300 d6=300".
        access.SetItem(0, "set " + string.Join(" ", pairs.Select(p => $"{p.Key}={p.Value}")));
        // one applied value per listed pin, in input order
        access.SetTwig(1, applied);
    }

    void OnSolutionStopped(object sender, SolutionEventArgs e)
    {
        lock (_gate)
        {
            if (e.Solution.Id != _stagingSolution) return;
            _stagingSolution = default;
            // Only a Completed solution commits; any other stop clears the staging without
            // declaring or writing anything.
            if (e.Solution.Phase == SolutionPhase.Completed) Commit();
            _stagedPins.Clear();
            _stagedPairs.Clear();
        }
    }

    void Commit()
    {
        // Runs under _gate from OnSolutionStopped. A session declared last time but absent from
        // this staging loses its pins and its push history, so a later return sends values again.
        foreach (var session in _declaredSessions.Where(s => !_stagedPins.ContainsKey(s)).ToArray())
        {
            session.Retract(InstanceId);
            _lastPairs.Remove(session);
            _lastGeneration.Remove(session);
        }
        _declaredSessions.Clear();
        _declaredSessions.AddRange(_stagedPins.Keys);

        foreach (var (session, staged) in _stagedPins)
        {
            session.Declare(InstanceId, staged);

            // a contested pin is declared but never written
            if (session.ConflictsFor(InstanceId).Count > 0) continue;
            // Pins without staged values are declared, but nothing is written to them.
            if (!_stagedPairs.TryGetValue(session, out var stagedPairs) || stagedPairs.Count == 0) continue;
            // no `set` until the session is ready; RequestRetry picks it up
            if (session.Protocol.State != SessionState.Running)
            {
                // Values for a session that is not running yet are deferred: the retry re-solves,
                // and that solution's commit tries again.
                RequestRetry();
                continue;
            }

            // skip a push identical to the last one within the same session
            // generation; re-push after a reconnect
            var signature = string.Join(" ", stagedPairs.Select(p => $"{p.Key}={p.Value}"));
            if (_lastPairs.TryGetValue(session, out var sent) && sent == signature &&
                _lastGeneration.TryGetValue(session, out var sentGeneration) && sentGeneration == session.Generation)
                continue;

            session.SetOutputs(InstanceId, stagedPairs);
            // Recorded only after an actual push, so a skipped or deferred session is still
            // compared against the last values really sent.
            _lastPairs[session] = signature;
            _lastGeneration[session] = session.Generation;
        }
    }

    // Re-solve shortly when the set of connected boards changes.
    void OnBoardsChanged(object sender, EventArgs e)
    {
        _retryQueued = true;
        // Shorter than RequestRetry's delay; it shares the same timer and flag, so it replaces any
        // pending one-second retry.
        _retryTimer.Change(TimeSpan.FromMilliseconds(100), Timeout.InfiniteTimeSpan);
    }

    void OnDocumentChanged(object sender, ObjectDocumentEventArgs e)
    {
        if (e.OldDocument is not null)
        {
            e.OldDocument.Solution.SolutionStopped -= OnSolutionStopped;
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
        }
        if (e.NewDocument is not null)
        {
            e.NewDocument.Solution.SolutionStopped += OnSolutionStopped;
            // Unsubscribing first keeps a single subscription to the manager's static event when
            // the component moves between documents.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            BoardSessionManager.BoardsChanged += OnBoardsChanged;
        }
        else
        {
            // Leaving every document releases all pins this component declared.
            RetractAll();
        }
    }

    void OnActivityChanged(object sender, ObjectEventArgs e)
    {
        if (Activity == ObjectActivity.Enabled)
        {
            // Expiring and starting a solution re-runs Process, whose commit declares the pins
            // again.
            Expire();
            Document?.Solution.Start();
        }
        else
        {
            // Any activity other than Enabled releases the pins; returning to Enabled expires and
            // re-solves to declare them again.
            RetractAll();
        }
    }

    // Withdraw this component's pins from every board it used.
    void RetractAll()
    {
        lock (_gate)
        {
            foreach (var session in _declaredSessions)
                session.Retract(InstanceId);
            _declaredSessions.Clear();
            // Clearing the push history makes the first commit after re-enabling send its values
            // afresh.
            _lastPairs.Clear();
            _lastGeneration.Clear();
        }
    }
}
