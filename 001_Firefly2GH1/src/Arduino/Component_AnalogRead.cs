/*
 * Grasshopper component that reads analog input pins on Firmata boards and outputs each branch's
 * held values. Each solve pass clears the per-board staging tables, lets every branch add its
 * pins, interval and delta, then commits one merged need per board session in AfterSolveInstance.
 * The commit retracts boards that no branch staged, declares the rest, and subscribes to their
 * report events. Reports arrive on the protocol's reader thread and are checked against
 * _committedNeeds under a lock. A context-menu mode switches the third input between an update
 * interval and a change threshold, and Write/Read persist that mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Firefly2.Serial.Firmata2;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using IOComponents;
using Rhino.Geometry;

namespace Firefly2.GH1.Arduino;

public class Component_AnalogRead : ScheduledZuiComponent
{
    /// <summary>
    /// Default interval when the input is empty; it is also one of the interval presets in
    /// ApplyMode.
    /// </summary>
    private const int DefaultIntervalMs = 33;
    /// <summary>
    /// Fallback threshold when delta mode has no figure, and the starting value restored the first
    /// time delta mode is chosen.
    /// </summary>
    private const int DefaultDelta = 4;
    private static readonly ParamDefinition[] inputs =
    [
        new ParamDefinition(new Param_Board { Optional = true }, ParamRelevance.Primary),
        new ParamDefinition(new Param_Pin { RequiredMode = "ain", PinPrefix = "a", Description = "The analog input pin(s) to read. Right-click to pick from the connected board.", Optional = true }, ParamRelevance.Primary),
        ParamDefinition.Create<Param_Integer>("Interval", "Iv", "Milliseconds between updates. 0 = update as fast as data arrives.", DefaultIntervalMs)
    ];
    private static readonly ParamDefinition[] outputs =
    [
        ParamDefinition.Create<Param_String>("Output", "Op", "The report subscription requested for this branch."),
        ParamDefinition.Create<Param_Integer>("Values", "Vl", "The latest value for each pin (0-1023 on a 10-bit board; see the board's capabilities).", GH_ParamAccess.list)
    ];

    public Component_AnalogRead() : base("Analog Read", "Analog", "Read analog input pins on a microcontroller board. This can be useful for measuring light levels, temperature, or the position of a rotary potentiometer.", "Firefly 2", "Serial") { }

    public override Guid ComponentGuid => new("b7e94c28-51d6-4a09-8c3f-2ea1750d94b6");
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    protected override Bitmap Icon => ComponentIcons.Load(nameof(Component_AnalogRead));

    protected override ParamDefinition[] Inputs => inputs;
    protected override ParamDefinition[] Outputs => outputs;

    public override void VariableParameterMaintenance()
    {
        // Base maintenance can reset the parameter, so ApplyMode runs afterwards to restore the
        // mode's labels and presets.
        base.VariableParameterMaintenance();
        ApplyMode();
    }

    private bool _deltaMode;
    /// <summary>
    /// Last figure typed in each mode; SetMode clamps it before storing (interval ≥ 0, delta ≥ 1).
    /// </summary>
    private int _savedInterval = DefaultIntervalMs;
    private int _savedDelta = DefaultDelta;

    /// <summary>The third input is one of two jobs depending on mode: how often to update, or how much a value must change to report.</summary>
    private string ModeParamName => _deltaMode ? "Delta" : "Interval";

    private void ApplyMode()
    {
        // Does nothing while the third input is missing or is not an integer parameter.
        if (Params.Input.Count < 3 || Params.Input[2] is not Param_Integer p) return;

        // Clears the presets first so repeated calls replace them rather than piling up
        // duplicates.
        p.ClearNamedValues();
        if (_deltaMode)
        {
            p.Name = "Delta";
            p.NickName = CentralSettings.CanvasFullNames ? "Delta" : "Dt";
            p.Description = "Report and update only when a pin changed by at least this much since the last report.";
            p.AddNamedValue("Any change", 1);
            foreach (var preset in new[] { 2, 4, 8, 16, 32, 64 })
                p.AddNamedValue($"Changes of {preset.ToString(CultureInfo.InvariantCulture)}+", preset);
        }
        else
        {
            p.Name = "Interval";
            p.NickName = CentralSettings.CanvasFullNames ? "Interval" : "Iv";
            p.Description = "Milliseconds between updates. 0 = update as fast as data arrives.";
            p.AddNamedValue("As fast as possible", 0);
            foreach (var preset in new[] { 10, 20, DefaultIntervalMs, 50, 100, 200, 500, 1000, 2000, 5000 })
                p.AddNamedValue($"{preset.ToString(CultureInfo.InvariantCulture)} ms", preset);
        }
    }

    protected override void CanvasFullNamesChanged()
    {
        // Keep the neutral label until ApplyMode relabels it.
        if (_deltaMode && Params.Input.Count >= 3 && Params.Input[2] is Param_Integer delta)
            delta.Name = "Interval";
        base.CanvasFullNamesChanged();
        ApplyMode();
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        Menu_AppendItem(menu, "Update by Interval", (_, _) => SetMode(false), enabled: true, _deltaMode == false)
            .ToolTipText = "The board reports every N milliseconds (sampling a live signal).";
        Menu_AppendItem(menu, "Update on Change", (_, _) => SetMode(true), enabled: true, _deltaMode)
            .ToolTipText = "The board reports only when a value changes by at least N — the definition stays idle while sensors hold still.";
    }

    private void SetMode(bool deltaMode)
    {
        // Choosing the mode already active adds no undo record and triggers no re-solve.
        if (_deltaMode == deltaMode) return;
        RecordUndoEvent("Analog Read Mode");
        // The typed value is swapped only when nothing is wired in; a wired source keeps supplying
        // its own figure.
        if (Params.Input.Count >= 3 && Params.Input[2] is Param_Integer p && p.SourceCount == 0)
        {
            // Keep the last figure typed for each mode so toggling back restores it.
            int? current = p.PersistentData.AllData(true).OfType<GH_Integer>().FirstOrDefault()?.Value;
            if (current is int value)
                (_deltaMode ? ref _savedDelta : ref _savedInterval) = Math.Max(_deltaMode ? 1 : 0, value);
            p.PersistentData.Clear();
            p.PersistentData.Append(new GH_Integer(deltaMode ? _savedDelta : _savedInterval));
        }
        // Set only after the old mode's value is saved; ApplyMode then relabels the input for the
        // new mode.
        _deltaMode = deltaMode;
        ApplyMode();
        ExpireSolution(true);
    }

    public override bool Write(GH_IWriter writer)
    {
        writer.SetBoolean("DeltaMode", _deltaMode);
        writer.SetInt32("SavedInterval", _savedInterval);
        writer.SetInt32("SavedDelta", _savedDelta);
        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        // A file without the DeltaMode key loads in interval mode; missing saved figures keep
        // their current values.
        _deltaMode = false;
        reader.TryGetBoolean("DeltaMode", ref _deltaMode);
        reader.TryGetInt32("SavedInterval", ref _savedInterval);
        reader.TryGetInt32("SavedDelta", ref _savedDelta);
        if (!base.Read(reader)) return false;
        // Runs after base.Read so the labels are applied to the parameters just loaded.
        ApplyMode();
        return true;
    }

    // --- solve -------------------------------------------------------------------------------------------------------
    //
    // Every branch stages its pins per board, and every board's effective state is recomputed once per pass.

    private readonly Dictionary<BoardSession, List<string>> _stagedTargets = [];
    /// <summary>
    /// Merged interval per board for this pass: the smallest value any branch asked for.
    /// </summary>
    private readonly Dictionary<BoardSession, int> _stagedInterval = [];
    /// <summary>
    /// Merged threshold per board for this pass; 0 means no screening.
    /// </summary>
    private readonly Dictionary<BoardSession, int> _stagedDelta = [];
    /// <summary>
    /// Boards declared by the previous commit, so the next commit can retract the ones no longer
    /// staged.
    /// </summary>
    private readonly List<BoardSession> _declaredSessions = [];
    /// <summary>
    /// Tracks which sessions carry our ReportReceived handler, so it is attached at most once per
    /// board.
    /// </summary>
    private readonly HashSet<BoardSession> _watching = [];
    private readonly ReportHold _hold = new();

    /// <summary>Guards <see cref="_committedNeeds"/>: read by <see cref="OnReportReceived"/>, which the protocol raises from its reader thread.</summary>
    private readonly object _needsGate = new();
    /// <summary>What each board is declared to report — the pins plus the delta — so a value screened on its own thread can be judged against the very need it was read under.</summary>
    private readonly Dictionary<BoardSession, (string[] Targets, int Delta)> _committedNeeds = new();

    protected override void BeforeSolveInstance()
    {
        // Staging starts empty each pass, so a board no branch restages is retracted in Commit.
        base.BeforeSolveInstance();
        _stagedTargets.Clear();
        _stagedInterval.Clear();
        _stagedDelta.Clear();
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        TryGetData(DA, "Board", out GH_Board? board);
        var pins = new List<int>();
        DA.GetDataList("Pins", pins);
        // The two figures mean different things by mode: an interval schedules, a delta screens.
        TryGetData(DA, ModeParamName, out int? figure);
        int interval, delta;
        // Delta mode forces interval 0 and a threshold of at least 1 (a figure of 0 becomes 1).
        // Interval mode clamps negatives to 0 and turns screening off.
        if (_deltaMode) { interval = 0; delta = Math.Max(1, figure ?? DefaultDelta); }
        else { interval = Math.Max(0, figure ?? DefaultIntervalMs); delta = 0; }

        if (board == null || !board.IsValid)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No board. Connect one to the Board input, or right-click it to pick a connected one.");
            SetSchedule(true, 1000);
            // Nothing is staged on this path, so Commit will retract this board unless another
            // branch uses it.
            return;
        }
        var session = BoardSessionManager.Find(board.Value, OnPingDocument());
        if (session == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"The board on {board.Value} is not connected.");
            SetSchedule(true, 1000);
            return;
        }
        // Also returns before staging, so an empty pin list releases this branch's claim on the
        // board.
        if (pins.Count == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No pins specified. Right-click the Pins input to pick from the connected board.");
            return;
        }

        // Pin numbers become prefixed targets, e.g. 0 and 3 → "a0", "a3". Duplicates stay in the
        // list here; Commit removes them.
        var targets = pins.Select(p => "a" + p).ToArray();
        if (!_stagedTargets.TryGetValue(session, out var staged)) _stagedTargets[session] = staged = [];
        staged.AddRange(targets);
        // Two branches on one board ask whose cadence wins (the faster) and whose screen is permissive (the quicker to
        // report); each component still gets exactly what it asked for, from its own held-value cache.
        _stagedInterval[session] = _stagedInterval.TryGetValue(session, out var prior) ? Math.Min(prior, interval) : interval;
        _stagedDelta[session] = _stagedDelta.TryGetValue(session, out var priorDelta)
            ? priorDelta <= 0 || delta <= 0 ? 0 : Math.Min(priorDelta, delta)
            : delta;

        // Values come from the hold using this branch's own delta, not the merged one, so each
        // branch sees only the changes it asked for.
        DA.SetDataList("Values", _hold.Read(session, targets, delta));
        // The Output text shows the clamped period, e.g. "report a0,a3 every 33 delta 4".
        int effective = Math.Max(Firmata2Protocol.MinReportIntervalMs, interval);
        string deltaSuffix = delta > 0 ? $" delta {delta}" : string.Empty;
        TrySetData(DA, "Output", () => $"report {string.Join(",", targets.Distinct())} every {effective}{deltaSuffix}");
    }

    protected override void AfterSolveInstance()
    {
        // Runs once after every branch has staged, so each board receives a single merged
        // declaration per pass.
        Commit();
        base.AfterSolveInstance();
    }

    private void Commit()
    {
        // ToArray takes a snapshot of the boards to retract before _declaredSessions is rebuilt
        // below.
        foreach (var session in _declaredSessions.Where(s => !_stagedTargets.ContainsKey(s)).ToArray())
        {
            session.Retract(InstanceGuid);
            Unwatch(session);
            _hold.Forget(session);
            lock (_needsGate) _committedNeeds.Remove(session);
        }
        _declaredSessions.Clear();
        _declaredSessions.AddRange(_stagedTargets.Keys);

        int soonest = int.MaxValue;
        foreach (var (session, list) in _stagedTargets)
        {
            // Deduplicated and sorted in ordinal order, so the declared need does not depend on
            // the order branches ran in.
            string[] pins = list.Distinct().OrderBy(t => t, StringComparer.Ordinal).ToArray();
            int interval = _stagedInterval[session];
            // The board receives at least the protocol minimum, while the unclamped interval feeds
            // the re-solve schedule.
            int period = Math.Max(Firmata2Protocol.MinReportIntervalMs, interval);
            session.Declare(InstanceGuid, pins.Select(t => new PinAssignment(t, "ain", Array.Empty<string>())).ToArray(),
                new ReportNeed(pins, period, _stagedDelta[session]));
            Watch(session);
            // Read from OnReportReceived, which the protocol raises on its reader thread.
            lock (_needsGate) _committedNeeds[session] = (pins, _stagedDelta[session]);

            // Name the cause: two branches read the same pin under different schedules, and only one can win the board.
            var contested = session.ConflictsFor(InstanceGuid);
            if (contested.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Contested pin(s) on {session.PortName}: {string.Join(", ", contested.Select(Firmata2Messages.DisplayTarget))} — in use by a component with a different configuration.");
            else if (session.BoardErrorFor(InstanceGuid) is { } rejection)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, rejection.Verb == "cfg"
                    ? Firmata2Messages.DescribeRejectedConfig(rejection, "analog input")
                    : Firmata2Messages.DescribeRejectedSet(rejection));
            else
                soonest = Math.Min(soonest, interval);
        }
        // If no board was staged or every board reported an error, no schedule is set here.
        if (soonest != int.MaxValue) SetSchedule(true, soonest);
    }

    // --- handing values back -----------------------------------------------------------------------------------------

    /// <summary>Subscribes once per board so a report can mark the document dirty.</summary>
    private void Watch(BoardSession session)
    {
        // HashSet.Add returns false when the session is already present, which prevents a second
        // subscription.
        if (_watching.Add(session)) session.Protocol.ReportReceived += OnReportReceived;
    }

    private void Unwatch(BoardSession session)
    {
        // Detaches only if this component attached, keeping subscriptions and _watching in step.
        if (_watching.Remove(session)) session.Protocol.ReportReceived -= OnReportReceived;
    }

    private void OnReportReceived(object? sender, ReportReceivedEventArgs e)
    {
        // A streaming board reports far faster than an interface redraws: flag the definition only when a held value
        // calls for a refresh.
        bool changed;
        // Holding the lock keeps Commit from changing the needs while this thread walks them; a
        // single board needing a refresh is enough to notify.
        lock (_needsGate) changed = _committedNeeds.Any(n => _hold.ShouldRefresh(n.Key, n.Value.Targets, n.Value.Delta));
        if (changed) NotifyValueChanged();
    }

    /// <summary>
    /// Any change in the board list asks for a new solve, so lookups of BoardSessionManager.Find
    /// run again.
    /// </summary>
    private void OnBoardsChanged(object? sender, EventArgs e) => RequestSolveSoon();

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // Removing before adding keeps one subscription even when AddedToDocument runs more than
        // once.
        BoardSessionManager.BoardsChanged -= OnBoardsChanged;
        BoardSessionManager.BoardsChanged += OnBoardsChanged;
    }

    /// <summary>
    /// Drops every claim, subscription and held value, unlike Commit, which drops only the unstaged
    /// boards.
    /// </summary>
    private void RetractAll()
    {
        foreach (var session in _declaredSessions)
        {
            session.Retract(InstanceGuid);
            Unwatch(session);
            _hold.Forget(session);
        }
        _declaredSessions.Clear();
        lock (_needsGate) _committedNeeds.Clear();
    }

    public override bool Locked
    {
        get => base.Locked;
        set
        {
            // Retracts only on the change from unlocked to locked; locking an already locked
            // component does nothing extra.
            if (value && !base.Locked) RetractAll();
            base.Locked = value;
        }
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        BoardSessionManager.BoardsChanged -= OnBoardsChanged;
        // The BoardsChanged handler is removed before the claims are retracted, so a board change
        // can no longer request a solve for this component.
        RetractAll();
        base.RemovedFromDocument(document);
    }

    public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
    {
        // Closing or unloading the document releases the boards the same way removing the
        // component does.
        if (context is GH_DocumentContext.Close or GH_DocumentContext.Unloaded)
        {
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            RetractAll();
        }
        else if (context == GH_DocumentContext.Loaded)
        {
            // Loaded again after unloading: listen for board changes and re-declare the claims.
            BoardSessionManager.BoardsChanged -= OnBoardsChanged;
            BoardSessionManager.BoardsChanged += OnBoardsChanged;
            // A new solve re-declares the claims that RetractAll dropped when the document
            // unloaded.
            RequestSolveSoon();
        }
        base.DocumentContextChanged(document, context);
    }
}
