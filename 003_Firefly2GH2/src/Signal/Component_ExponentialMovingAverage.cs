using System.Collections.Concurrent;
using Grasshopper2.Components;
using Grasshopper2.UI;
using GrasshopperIO;
using Grasshopper2.Parameters;

namespace Firefly2.GH2.Signal;

/// <summary>
/// Smooths a sensor's output with a first-order exponential moving average: each new
/// value is weighted against the running average, so past readings fade geometrically
/// instead of dropping off sharply as in the simple moving average. Keeps one filter
/// per data index of this component instance.
/// </summary>
[IoId("d143d092-a423-49c6-8c87-fe185d7321a0")]
public sealed class Component_ExponentialMovingAverage : Component
{
    /// <summary>
    /// One smoother per data index, kept across solves. A new index starts from a fresh smoother,
    /// and this class never drops an entry.
    /// </summary>
    private readonly ConcurrentDictionary<int, global::Firefly2.Signal.ExponentialSmoother> _filters = new();

    public Component_ExponentialMovingAverage()
        : base(new Nomen(
            "Exponential Moving Average",
            "Smooth a noisy value with an exponential moving average: the output is the weighted sum of the running result and the new value. Higher factors smooth more but converge more slowly.",
            "Firefly 2",
            "Signal",
            order: 1,
            rank: Rank.Level21))
    {
    }

    public Component_ExponentialMovingAverage(IReader reader) : base(reader)
    {
    }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddNumber(
            "Number", "Nm",
            "The incoming value to smooth.",
            Access.Item,
            Requirement.MustExist);
        inputs.AddNumber(
            "Factor", "Fa",
            "The weight on the running history, 0.0-1.0 (clamped just below 1.0). Higher values smooth more and converge more slowly.",
            Access.Item,
            Requirement.MayBeMissing).Set(0.9);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddNumber("Number", "Nm", "The smoothed value.");
    }

    protected override void Process(IDataAccess access)
    {
        if (!access.GetItem(0, out double number)) return;                                                 // required data
        // The fallback 0.9 equals the parameter's default, so an unset factor smooths the same as
        // the untouched input.
        if (!access.GetItem(1, out double factor)) factor = 0.9;                                        // optional with fallback

        var filter = _filters.GetOrAdd(access.Index, _ => new global::Firefly2.Signal.ExponentialSmoother());
        // The factor travels with every value, so changing it mid-stream alters the weighting
        // without discarding the running average.
        access.SetItem(0, filter.Push(number, factor));                                                    // assign outputs
    }
}
