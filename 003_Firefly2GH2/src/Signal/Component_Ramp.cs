using System;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.UI;
using GrasshopperIO;
using Grasshopper2.Parameters;

namespace Firefly2.GH2.Signal;

/// <summary>
/// Generates a value that ramps from Min to Max over a period, then repeats — a self-contained
/// linear sweep with no input signal required. Wire it into <c>Graph Mapper</c> to reshape the
/// ramp into any curve, or use it directly to fade an LED or sweep a servo.
///
/// While Enable is on, a one-shot timer fires every ~16 ms and asks the document's
/// <see cref="ReSolveCoordinator"/> to re-solve this component; each solve advances the ramp
/// and re-arms the timer. Disabling the input, the component or removing it from its
/// document stops the timer.
/// </summary>
[IoId("e3b7d9c2-5f14-4a68-b0d9-6c2481f5a7e3")]
public sealed class Component_Ramp : Component
{
    /// <summary>
    /// One-shot delay between ticks, about 60 updates per second.
    /// </summary>
    private const int TickMs = 16;

    private readonly System.Threading.Timer _timer;
    // Written from the solve and event paths, read from the timer thread.
    private volatile bool _running;
    /// <summary>
    /// Serialises every Advance on the shared ramp so its clock state is never stepped by two
    /// solves at once.
    /// </summary>
    private readonly object _clockGate = new();
    private readonly global::Firefly2.Signal.Ramp _ramp = new();

    public Component_Ramp()
        : base(new Nomen(
            "Ramp",
            "Generate a value that ramps from Min to Max over a period, then repeats — a self-running linear sweep. Feed it into a Graph Mapper to reshape it into any curve, or use it directly to fade an LED or sweep a servo.",
            "Firefly 2",
            "Signal",
            order: 2,
            rank: Rank.Level21))
    {
        // Created with no due time, so the timer stays idle until Process arms it.
        _timer = new System.Threading.Timer(Tick);
        DocumentChanged += OnDocumentChanged;
        ActivityChanged += OnActivityChanged;
    }

    public Component_Ramp(IReader reader) : base(reader)
    {
        _timer = new System.Threading.Timer(Tick);
        DocumentChanged += OnDocumentChanged;
        ActivityChanged += OnActivityChanged;
    }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddBoolean(
            "Enable", "En",
            "Runs the ramp while true; pauses (holding the current value) while false, resuming where it left off.",
            Access.Item,
            Requirement.MayBeMissing).Set(true);
        inputs.AddNumber(
            "Min", "Mn",
            "The value at the start of each ramp.",
            Access.Item,
            Requirement.MayBeMissing).Set(0.0);
        inputs.AddNumber(
            "Max", "Mx",
            "The value at the end of each ramp.",
            Access.Item,
            Requirement.MayBeMissing).Set(1.0);
        inputs.AddNumber(
            "Period", "Pe",
            "How long one ramp takes, in seconds, before it repeats.",
            Access.Item,
            Requirement.MayBeMissing).Set(2.0);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddNumber("Value", "Va", "The current ramp value.");
    }

    protected override void Process(IDataAccess access)
    {
        access.GetItem(0, out bool enable);
        access.GetItem(1, out double min);
        access.GetItem(2, out double max);
        access.GetItem(3, out double period);

        double value;
        lock (_clockGate)
        {
            // Advance runs even when Enable is false, so the output keeps the held value instead
            // of going empty.
            value = _ramp.Advance(enable, min, max, period);
        }
        access.SetItem(0, value);

        // Set before arming or halting, so a Tick already in flight sees the current Enable value.
        _running = enable;
        if (enable)
        {
            // The timer is one-shot and re-armed per solve, so ticks cannot pile up. The next tick
            // is scheduled only after this solve.
            ArmTimer();
            return;
        }
        HaltTimer();
    }

    private void Tick(object? state)
    {
        // A tick already queued when Enable went false or the component was disabled exits here
        // without requesting a solve, also when a solve still running as it was disabled armed it.
        if (!_running || Activity != ObjectActivity.Enabled) return;

        Document? document = Document;
        if (document is null) return;

        // Routed through the coordinator so ticks that arrive while a pass is running join one
        // follow-up resolve.
        ReSolveCoordinator.For(document)?.Request(this);
        // Change replaces any pending due time. Re-arming from both Tick and Process still leaves
        // a single scheduled tick.
        ArmTimer();
    }

    private void ArmTimer() =>
        _timer.Change(TimeSpan.FromMilliseconds(TickMs), System.Threading.Timeout.InfiniteTimeSpan);

    private void HaltTimer() =>
        _timer.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);

    private void OnDocumentChanged(object? sender, ObjectDocumentEventArgs e)
    {
        // Only removal is handled. Moving to another document keeps the clock running.
        if (e.NewDocument is null)
        {
            _running = false;
            HaltTimer();
        }
    }

    private void OnActivityChanged(object? sender, ObjectEventArgs e)
    {
        if (Activity != ObjectActivity.Enabled)
        {
            _running = false;
            HaltTimer();
            return;
        }

        // The timer was halted when the component was disabled, so nothing would tick again.
        // Expiring and solving here runs Process, which re-arms it.
        Expire();
        Document?.Solution.Start();
    }
}
