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

namespace Firefly2.GH2.Arduino;

[IoId("b39e17c4-6d02-4f85-a9b1-27c50e83d6f4")]
public sealed class Component_DigitalWrite : Component
{
    // Pin ownership is committed once a solution completes.  A debounced
    // timer asks the re-solve coordinator to revisit the Board (input 0)
    // when it is not yet connected or the shared board set changes.
    private SolutionId _stagingSolution;
    private readonly Timer _retryTimer;
    private volatile bool _retryQueued;
    private readonly object _gate = new object();
    private readonly Dictionary<BoardSession, List<PinAssignment>> _stagedPins = new Dictionary<BoardSession, List<PinAssignment>>();
    private readonly Dictionary<BoardSession, List<KeyValuePair<string, int>>> _stagedPairs = new Dictionary<BoardSession, List<KeyValuePair<string, int>>>();
    private readonly List<BoardSession> _declaredSessions = new List<BoardSession>();
    private readonly Dictionary<BoardSession, string> _lastPairs = new Dictionary<BoardSession, string>();
    private readonly Dictionary<BoardSession, int> _lastGeneration = new Dictionary<BoardSession, int>();

    /// <summary>
    /// Initializes the component that writes digital outputs.
    /// </summary>
    public Component_DigitalWrite() : base(new Nomen("Digital Write", "Set digital output pins on a microcontroller board high or low. This can be useful for turning LEDs on and off, triggering relays, or activating buzzers.", "Firefly 2", "Serial", 2, Rank.Main)) {
        _retryTimer = new Timer(RetryTick);
        DocumentChanged += OnDocumentChanged;
        ActivityChanged += OnActivityChanged;
    }

    /// <summary>
    /// Deserializes the component from a GH2 reader.
    /// </summary>
    public Component_DigitalWrite(IReader reader) : base(reader) {
        _retryTimer = new Timer(RetryTick);
        DocumentChanged += OnDocumentChanged;
        ActivityChanged += OnActivityChanged;
    }

    /// <summary>
    /// Adds the component inputs.
    /// </summary>
    protected override void AddInputs(InputAdder inputs) {
        inputs.Add(new Param_Board());
        inputs.Add(new Param_Pin("dout", "d", true) { UserName = "Pn" }, Requirement.MayBeMissing);

        inputs.Add(new BooleanParameter(new Nomen("Values", "True = high (5V/3.3V), false = low (0V). One value drives every pin; several pair off with the pins in order."), Access.Twig) { UserName = "Vl" }, Requirement.MayBeMissing);
    }

    /// <summary>
    /// Adds the component outputs.
    /// </summary>
    protected override void AddOutputs(OutputAdder outputs) {
        outputs.AddText("Output", "Op", "The command sent to the board for this branch.", Access.Item);
    }

    /// <summary>
    /// Schedules a delayed re-solve request for this component.
    /// </summary>
    private void RequestRetry() {
        _retryQueued = true;
        _retryTimer.Change(TimeSpan.FromMilliseconds(1000), Timeout.InfiniteTimeSpan);
    }
    private void RetryTick(object state) {
        if (!_retryQueued) return;
        Document doc = Document;
        if (doc is null) return;
        // The flag clears only once a document exists, so a tick with no document leaves the
        // request pending without rearming.
        _retryQueued = false;
        ReSolveCoordinator.For(doc).Request(this);
    }

    /// <summary>
    /// Stages this branch's pin ownership and digital outputs.
    /// </summary>
    protected override void Process(IDataAccess access) {
        // Stage EVERY branch's owner, and commit the union at the solution's
        // end.
        lock (_gate) {
            // A new solution id discards whatever earlier solution staged, so buckets only ever
            // hold branches of the current solution.
            if (access.Solution.Id != _stagingSolution) {
                _stagingSolution = access.Solution.Id;
                _stagedPins.Clear();
                _stagedPairs.Clear();
            }
        }

        access.GetItem<string>(0, out string boardName);
        int[] pins = Array.Empty<int>();
        if (access.GetTwig<int>(1, out Twig<int> pinTwig) && pinTwig is not null)
            pins = pinTwig.ToItemArray(ToArrayMethod.TrimAll);
        bool[] values = Array.Empty<bool>();
        if (access.GetTwig<bool>(2, out Twig<bool> valueTwig) && valueTwig is not null)
            values = valueTwig.ToItemArray(ToArrayMethod.TrimAll);

        if (string.IsNullOrWhiteSpace(boardName)) {
            access.AddWarning("No board.", "Connect one to the Board input, or right-click it to pick a connected one.");
            return;
        }
        BoardSession session = BoardSessionManager.Find(boardName, Document);
        if (session is null) {
            access.AddWarning("Board not connected.", "The board on " + boardName + " is not connected.");
            RequestRetry();
            return;
        }
        if (pins.Length == 0) {
            access.AddWarning("No pins specified.", "Pick pins from the Pins input presets, or wire in integers.");
            return;
        }
        // Claims use the "d" prefix plus the pin number, e.g. pin 13 becomes "d13"; duplicate pins
        // stay as separate claims.
        string[] claims = pins.Select(p => "d" + p).ToArray();
        lock (_gate) {
            if (!_stagedPins.TryGetValue(session, out List<PinAssignment> bucket)) _stagedPins[session] = bucket = new List<PinAssignment>();
            bucket.AddRange(claims.Select(t => new PinAssignment(t, "dout")));
        }
        // Conflicts reflect the last committed declarations, not this solution's staging, so an
        // error may lag one solution behind.
        IReadOnlyList<string> blocked = session.ConflictsFor(InstanceId);
        if (blocked.Count > 0)
            access.AddError("Contested pin(s).", string.Join(", ", blocked.Select(Firmata2Messages.DisplayTarget)) + " on " + session.PortName + " — claimed by another component, or listed more than once.");
        ReplyMessage rejected = session.BoardErrorFor(InstanceId);
        if (rejected is not null)
            access.AddError("The board rejected a pin.", rejected.Verb == "cfg" ? Firmata2Messages.DescribeRejectedConfig(rejected, "digital output") : Firmata2Messages.DescribeRejectedSet(rejected));

        // Ownership is already staged above, so a branch with pins but no values still holds its
        // pins at commit.
        if (values.Length == 0) return; // ownership declared, nothing to write yet
        var pairs = new KeyValuePair<string, int>[claims.Length];
        // Values pair with pins by index and the last value repeats, e.g. pins 2,3,4 with values
        // true,false give d2=1 d3=0 d4=0.
        for (int i = 0; i < claims.Length; i++) pairs[i] = new KeyValuePair<string, int>(claims[i], values[Math.Min(i, values.Length - 1)] ? 1 : 0);
        lock (_gate) {
            if (!_stagedPairs.TryGetValue(session, out List<KeyValuePair<string, int>> stagedPairs)) _stagedPairs[session] = stagedPairs = new List<KeyValuePair<string, int>>();
            stagedPairs.AddRange(pairs);
        }
        access.SetItem(0, "set " + string.Join(" ", pairs.Select(p => $"{p.Key}={p.Value}")));
    }

    /// <summary>
    /// Commits every staged digital-output write when a solution stops.
    /// </summary>
    private void OnSolutionStopped(object sender, SolutionEventArgs e) {
        lock (_gate) {
            // Stops from other solutions are ignored; only the solution that staged may commit or
            // clear the staging.
            if (e.Solution.Id != _stagingSolution) return;
            _stagingSolution = default;
            // Cancelled or failed solutions clear staging without committing, so the previous
            // ownership and outputs stay in force.
            if (e.Solution.Phase == SolutionPhase.Completed) Commit();
            _stagedPins.Clear();
            _stagedPairs.Clear();
        }
    }

    /// <summary>
    /// Publishes the staged pin declarations and writes to their sessions.
    /// </summary>
    private void Commit() {
        // Union across branches; retract owners that produced nothing.
        foreach (BoardSession gone in _declaredSessions.Where(s => !_stagedPins.ContainsKey(s)).ToArray()) {
            gone.Retract(InstanceId);
            _lastPairs.Remove(gone);
            _lastGeneration.Remove(gone);
        }
        _declaredSessions.Clear();
        _declaredSessions.AddRange(_stagedPins.Keys);
        foreach (KeyValuePair<BoardSession, List<PinAssignment>> entry in _stagedPins) {
            BoardSession session = entry.Key;
            session.Declare(InstanceId, entry.Value);
            // A refused declaration writes nothing for that session, even for pins that are not
            // contested.
            if (session.ConflictsFor(InstanceId).Count > 0) continue; // refused: drive nothing
            if (!_stagedPairs.TryGetValue(session, out List<KeyValuePair<string, int>> pairs) || pairs.Count == 0) continue; // no values yet
            // Firmata's capability queries rebuild pin maps on open; never
            // write against a map from before that revision.
            if (session.Protocol.State != SessionState.Running) { RequestRetry(); continue; }
            string sig = string.Join(" ", pairs.Select(p => $"{p.Key}={p.Value}"));
            // Writes are skipped only when both the pair text and the session generation match the
            // last write; a new generation forces a resend of identical values.
            if (_lastPairs.TryGetValue(session, out string previous) && previous == sig
                && _lastGeneration.TryGetValue(session, out int gen) && gen == session.Generation) continue;
            session.SetOutputs(InstanceId, pairs);
            _lastPairs[session] = sig;
            _lastGeneration[session] = session.Generation;
        }
    }

    /// <summary>
    /// Re-solves this component when the shared board set changes.
    /// </summary>
    private void OnBoardsChanged(object sender, EventArgs e) {
        _retryQueued = true;
        // A shorter delay than RequestRetry's 1000 ms; both share the timer, so whichever call
        // came last sets the due time.
        _retryTimer.Change(TimeSpan.FromMilliseconds(100), Timeout.InfiniteTimeSpan);
    }
    private void OnDocumentChanged(object sender, ObjectDocumentEventArgs e) {
        if (e.OldDocument is not null) {
            e.OldDocument.Solution.SolutionStopped -= OnSolutionStopped;
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
        }
        if (e.NewDocument is not null) {
            e.NewDocument.Solution.SolutionStopped += OnSolutionStopped;
            // Removing first keeps the static handler from being attached twice when the component
            // moves between documents.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            BoardSessionManager.BoardsChanged += OnBoardsChanged;
        } else {
            // With no document the component no longer owns any pins.
            RetractAll();
        }
    }

    /// <summary>
    /// Expires or restores the component's declarations after activity changes.
    /// </summary>
    private void OnActivityChanged(object sender, ObjectEventArgs e) {
        // Any inactive state releases pins immediately.
        if (Activity != ObjectActivity.Enabled) { RetractAll(); return; }
        // Ownership declarations republish only when their SolutionId differs
        // from the previous solution (Expire() bypasses that); reactivating
        // with an unchanged SolutionId would otherwise leave the pin
        // permanently unowned.
        Expire();
        Document?.Solution.Start(SolutionMode.Default);
    }

    /// <summary>
    /// Releases all pin ownership and clears cached write state.
    /// </summary>
    private void RetractAll() {
        lock (_gate) { foreach (BoardSession s in _declaredSessions) s.Retract(InstanceId); _declaredSessions.Clear(); _lastPairs.Clear(); _lastGeneration.Clear(); }
    }
}
