/*
 * Drives a board's hardware DAC outputs by staging pin claims and target/value pairs per board
 * session during a Grasshopper solution, then committing them when that solution stops. Process
 * adds to the staging maps under a lock and clears them when a new solution id appears.
 * OnSolutionStopped commits only completed solutions: it declares pins, retracts sessions no
 * longer used, and sends values only when they or the session's generation have changed. A
 * one-shot timer asks for another solution when a board is absent or not running. Leaving the
 * document or being disabled releases every claim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Firefly2.Serial.Firmata2;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.UI;
using GrasshopperIO;

namespace Firefly2.GH2.Arduino;

/// <summary>
/// Firmata2 <c>DacWrite</c>: stages SET commands that drive a board's analog
/// output DAC(s). Unlike the PWM channels DigitalWrite/AnalogWrite control,
/// DAC channels produce a true analog voltage.
/// </summary>
[IoId("2c9f7a41-5e63-4b08-9d17-3f0a6c81b5e2")]
public sealed class Component_DacWrite : Component
{
    // <summary>The fallback top of the DAC range, used only until the
    // capabilities query comes back — a 12-bit converter's 4095.</summary>
    const int FallbackMax = 4095;

    /// <summary>
    /// Id of the solution whose Process calls are filling the staging maps. OnSolutionStopped
    /// resets it to default once that solution ends.
    /// </summary>
    Grasshopper2.Doc.SolutionId _stagingSolution;

    // One-shot timer used only to request another solution when the board isn't
    // connected or ready yet.
    readonly System.Threading.Timer _retryTimer;
    /// <summary>
    /// Set before the timer is armed and cleared by RetryTick, which does nothing unless it is set.
    /// The timer callback reads it from another thread.
    /// </summary>
    volatile bool _retryQueued;

    /// <summary>
    /// Guards the staging maps and the committed-state collections, which Process,
    /// OnSolutionStopped (and so Commit) and RetractAll all touch.
    /// </summary>
    readonly object _gate = new object();
    /// <summary>
    /// Pin claims per session gathered in the current solution. A session present here at commit
    /// stays declared, and one absent is retracted.
    /// </summary>
    readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins = new Dictionary<BoardSession, List<PinAssignment>>();
    /// <summary>
    /// Target/value pairs per session for the current solution, sent at commit.
    /// </summary>
    readonly Dictionary<BoardSession, List<KeyValuePair<string, int>>> _stagedPairs = new Dictionary<BoardSession, List<KeyValuePair<string, int>>>();
    /// <summary>
    /// Sessions declared at the last commit, compared against _stagedPins to find stale ones.
    /// </summary>
    readonly List<BoardSession> _declaredSessions = new List<BoardSession>();
    /// <summary>
    /// Last pair string sent per session, used to skip resending identical values.
    /// </summary>
    readonly Dictionary<BoardSession, string> _lastPairs = new Dictionary<BoardSession, string>();
    /// <summary>
    /// Session generation at the last send. A different generation forces a resend even when the
    /// values match.
    /// </summary>
    readonly Dictionary<BoardSession, int> _lastGeneration = new Dictionary<BoardSession, int>();

    public Component_DacWrite()
        : base(new Grasshopper2.UI.Nomen(
            "DAC Write",
            "Write true analog voltages to a board's hardware DAC(s). Unlike Analog Write (which "
            + "is PWM), this drives a real analog output — useful for audio, precise voltage "
            + "references, or smoothly varying signals. Only boards with a DAC (such as the Due "
            + "or Uno R4) offer one.",
            "Firefly 2", "Serial",
            2))
    {
        // The timer is created with no due time, so it stays idle until RequestRetry or
        // OnBoardsChanged arms it.
        _retryTimer = new System.Threading.Timer(RetryTick);
        DocumentChanged += OnDocumentChanged;
        ActivityChanged += OnActivityChanged;
    }

    public Component_DacWrite(GrasshopperIO.IReader reader) : base(reader)
    {
        _retryTimer = new System.Threading.Timer(RetryTick);
        DocumentChanged += OnDocumentChanged;
        ActivityChanged += OnActivityChanged;
    }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.Add(new Param_Board(), Requirement.MustExist);
        inputs.Add(new Param_Pin("dac", "dac", multiSelect: true)
        {
            UserName = "Dc",
        }, Requirement.MayBeMissing);
        inputs.Add(new IntegerParameter(new Nomen("Values",
            "The DAC value(s), 0 to the DAC's maximum (4095 on a 12-bit DAC). One value drives every "
            + "DAC; several pair off with the DACs in order."), Access.Twig) { UserName = "Vl" },
            Requirement.MayBeMissing);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddText("Output", "Op", "The command sent to the board for this branch.");
        outputs.AddInteger("Values", "Vl",
            "The value(s) actually applied, per DAC — same as the input unless clamped to the DAC's range.",
            Access.Twig);
    }

    void RequestRetry()
    {
        _retryQueued = true;
        // Rearms the one-shot timer for one second. Repeated calls push the deadline back, so a
        // burst of failures yields a single retry.
        _retryTimer.Change(TimeSpan.FromMilliseconds(1000), System.Threading.Timeout.InfiniteTimeSpan);
    }

    void RetryTick(object? state)
    {
        if (!_retryQueued) return;
        Grasshopper2.Doc.Document? doc = Document;
        // With no document the flag stays set, so a later tick can still issue the request.
        if (doc is null) return;
        _retryQueued = false;
        ReSolveCoordinator.For(doc).Request(this);
    }

    protected override void Process(IDataAccess access)
    {
        lock (_gate)
        {
            // The first Process call of a new solution discards whatever an earlier, possibly
            // cancelled solution staged.
            if (access.Solution.Id != _stagingSolution)
            {
                _stagingSolution = access.Solution.Id;
                _stagedPins.Clear();
                _stagedPairs.Clear();
            }
        }

        access.GetItem(0, out string portName);
        int[] channels = [];
        if (access.GetTwig(1, out Grasshopper2.Data.Twig<int>? pinsTwig) && pinsTwig is not null)
            channels = pinsTwig.ToItemArray(Grasshopper2.Data.ToArrayMethod.MeasuredRepeat);
        int[] values = [];
        if (access.GetTwig(2, out Grasshopper2.Data.Twig<int>? valuesTwig) && valuesTwig is not null)
            values = valuesTwig.ToItemArray(Grasshopper2.Data.ToArrayMethod.MeasuredRepeat);

        if (string.IsNullOrWhiteSpace(portName))
        {
            access.AddWarning("No board.", "Connect one to the Board input, or right-click it to pick a connected one.");
            return;
        }
        BoardSession? session = BoardSessionManager.Find(portName, Document);
        if (session is null)
        {
            access.AddWarning("Board not connected.", "The board on " + portName + " is not connected.");
            // The session may appear later, so a solution is requested again in a second.
            RequestRetry();
            return;
        }

        if (channels.Length == 0)
        {
            access.AddWarning("No DAC specified.",
                "Pick a DAC from the input presets, or wire in integers. Only boards with a DAC (Due, "
                + "Uno R4) have any.");
            return;
        }

        // Channel numbers become target names: channel 1 gives "dac1".
        string[] targets = channels.Select(channel => "dac" + channel).ToArray();
        lock (_gate)
        {
            // Claims accumulate across every branch processed for this session in the same
            // solution.
            if (!_stagedPins.TryGetValue(session, out List<PinAssignment>? pins))
                _stagedPins[session] = pins = [];
            pins.AddRange(targets.Select(t => new PinAssignment(t, "dac")));
        }

        // These checks run before this solution's claims are declared, which only happens in
        // Commit.
        IReadOnlyList<string> conflicts = session.ConflictsFor(InstanceId);
        if (conflicts.Count > 0)
        {
            access.AddError("Contested DAC(s).",
                string.Join(", ", conflicts.Select(Firmata2Messages.DisplayTarget))
                + " on " + session.PortName + " — claimed by another component, or listed more than once.");
        }

        ReplyMessage? rejection = session.BoardErrorFor(InstanceId);
        if (rejection is not null)
        {
            access.AddError("The board rejected a DAC.", rejection.Verb == "cfg"
                ? Firmata2Messages.DescribeRejectedConfig(rejection, "DAC")
                : Firmata2Messages.DescribeRejectedSet(rejection));
        }

        PendingCommand? adjusted = session.BoardWarningFor(InstanceId);
        if (adjusted is not null)
        {
            access.AddWarning("A value was adjusted.",
                Firmata2Messages.DescribeAdjustedValues(adjusted, "DAC output", string.Empty));
        }

        // Without values the DACs are still claimed, but nothing is staged to send.
        if (values.Length == 0) return;

        BoardCapabilities? caps = session.Protocol.Capabilities;
        var pairs = new KeyValuePair<string, int>[targets.Length];
        var clamped = new int[targets.Length];
        for (int i = 0; i < targets.Length; i++)
        {
            // When there are fewer values than DACs, the last value repeats: values [100, 200]
            // over three DACs give 100, 200, 200.
            int request = values[Math.Min(i, values.Length - 1)];
            pairs[i] = new KeyValuePair<string, int>(targets[i], request);
            // The maximum comes from the board's capabilities for that target, or 4095 while they
            // are unknown. Only the output uses the clamped value. The staged pair keeps the raw
            // request, so 5000 on a 4095 DAC is sent as 5000 and shown as 4095.
            int max = caps?.Find(targets[i])?.MaxValue("dac") ?? FallbackMax;
            clamped[i] = Math.Clamp(request, 0, max);
        }
        lock (_gate)
        {
            if (!_stagedPairs.TryGetValue(session, out List<KeyValuePair<string, int>>? batch))
                _stagedPairs[session] = batch = [];
            batch.AddRange(pairs);
        }

        // Shows the unclamped command for this branch, for example "set dac0=100 dac1=200".
        access.SetItem(0,
            "set " + string.Join(" ", pairs.Select(p => $"{p.Key}={p.Value}")));
        access.SetTwig(1, clamped);
    }

    void OnSolutionStopped(object? sender, Grasshopper2.Doc.SolutionEventArgs e)
    {
        lock (_gate)
        {
            // Stops of other solutions are ignored.
            if (e.Solution.Id != _stagingSolution) return;
            _stagingSolution = default;
            // Only a completed solution commits. A cancelled one just has its staging discarded.
            if (e.Solution.Phase == SolutionPhase.Completed)
                Commit();
            _stagedPins.Clear();
            _stagedPairs.Clear();
        }
    }

    void Commit()
    {
        // Sessions declared last time but not staged now have their claims retracted and their
        // dedup state forgotten.
        foreach (BoardSession stale in _declaredSessions
                     .Where(session => !_stagedPins.ContainsKey(session))
                     .ToArray())
        {
            stale.Retract(InstanceId);
            _lastPairs.Remove(stale);
            _lastGeneration.Remove(stale);
        }
        _declaredSessions.Clear();
        _declaredSessions.AddRange(_stagedPins.Keys);

        foreach (KeyValuePair<BoardSession, List<PinAssignment>> entry in _stagedPins)
        {
            BoardSession session = entry.Key;
            session.Declare(InstanceId, entry.Value);

            // Values are held back while any of this component's claims on the session are
            // contested.
            if (session.ConflictsFor(InstanceId).Count > 0) continue;
            if (!_stagedPairs.TryGetValue(session, out List<KeyValuePair<string, int>>? pairs) || pairs.Count == 0) continue;

            // Dedup state is left untouched, so the values go out on a later commit once the board
            // is running.
            if (session.Protocol.State != SessionState.Running)
            {
                RequestRetry();
                continue;
            }

            // Built in the same order as staging, e.g. "dac0=100 dac1=200". Reordered pairs
            // therefore count as a change.
            string dedupKey = string.Join(" ", pairs.Select(p => $"{p.Key}={p.Value}"));
            if (!_lastPairs.TryGetValue(session, out string? last) || last != dedupKey
                || !_lastGeneration.TryGetValue(session, out int lastGen) || lastGen != session.Generation)
            {
                session.SetOutputs(InstanceId, pairs);
                _lastPairs[session] = dedupKey;
                _lastGeneration[session] = session.Generation;
            }
        }
    }

    void OnBoardsChanged(object? sender, EventArgs e)
    {
        // A change in the board list triggers a faster retry, 100 ms instead of a second.
        _retryQueued = true;
        _retryTimer.Change(TimeSpan.FromMilliseconds(100), System.Threading.Timeout.InfiniteTimeSpan);
    }

    void OnDocumentChanged(object? sender, Grasshopper2.Doc.ObjectDocumentEventArgs e)
    {
        if (e.OldDocument is not null)
        {
            e.OldDocument.Solution.SolutionStopped -= OnSolutionStopped;
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
        }
        if (e.NewDocument is not null)
        {
            e.NewDocument.Solution.SolutionStopped += OnSolutionStopped;
            // Unsubscribing first keeps repeated document moves from subscribing the handler
            // twice.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            BoardSessionManager.BoardsChanged += OnBoardsChanged;
        }
        else
        {
            // Removed from any document, so every claim is released.
            RetractAll();
        }
    }

    void OnActivityChanged(object? sender, Grasshopper2.Doc.ObjectEventArgs e)
    {
        if (Activity != ObjectActivity.Enabled)
        {
            RetractAll();
        }
        else
        {
            // On re-enable, a fresh solution redeclares the claims and resends values, since
            // RetractAll cleared the dedup state.
            Expire();
            Document?.Solution.Start();
        }
    }

    void RetractAll()
    {
        // Clearing _lastPairs and _lastGeneration makes the next commit resend values instead of
        // treating them as already applied.
        lock (_gate)
        {
            foreach (BoardSession session in _declaredSessions)
                session.Retract(InstanceId);
            _declaredSessions.Clear();
            _lastPairs.Clear();
            _lastGeneration.Clear();
        }
    }
}
