using System.Collections.Concurrent;
using Grasshopper2.Components;
using Grasshopper2.UI;
using GrasshopperIO;
using Grasshopper2.Parameters;

namespace Firefly2.GH2.Signal;

/// <summary>
/// Suppresses small changes around a sensor's output so the value holds steady while
/// inputs are stable and only moves when a meaningful change has occurred — the standard
/// "deadband" used to keep noisy readings from jittering downstream. Keeps one filter
/// per data index of this component instance.
/// </summary>
[IoId("d9f746d1-8da4-4178-bf67-81984cab5890")]
public sealed class Component_Deadband : Component
{
    /// <summary>
    /// Keyed by access.Index so each data item keeps its own held value across solves. This class
    /// never removes entries, so states last as long as the component.
    /// </summary>
    private readonly ConcurrentDictionary<int, global::Firefly2.Signal.Deadband> _filters = new();

    public Component_Deadband()
        : base(new Nomen(
            "Deadband",
            "Ignore small changes in a noisy value: the output holds steady until the input moves further than the threshold, then it snaps to the new value. Good for settling jitter on a potentiometer.",
            "Firefly 2",
            "Signal",
            order: 1,
            rank: Rank.Level21))
    {
    }

    public Component_Deadband(IReader reader) : base(reader)
    {
    }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddNumber(
            "Number", "Nm",
            "The incoming value to filter.",
            Access.Item,
            Requirement.MustExist);
        inputs.AddNumber(
            "Threshold", "Th",
            "How far the input must move from the held value before the output follows, in the input's own units.",
            Access.Item,
            Requirement.MayBeMissing).Set(5);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddNumber("Number", "Nm", "The held value.");
    }

    protected override void Process(IDataAccess access)
    {
        if (!access.GetItem(0, out double number)) return;                                                 // required data
        // The fallback 5.0 equals the parameter's default, so a missing value behaves like an
        // untouched input.
        if (!access.GetItem(1, out double threshold)) threshold = 5.0;                                   // optional with fallback

        // Under contention the factory may run more than once, but only one filter is stored and
        // reused per index.
        var filter = _filters.GetOrAdd(access.Index, _ => new global::Firefly2.Signal.Deadband());
        // The threshold is passed on every call, so changing it takes effect on the next value
        // without resetting the held value.
        access.SetItem(0, filter.Push(number, threshold));                                                // assign outputs
    }
}
