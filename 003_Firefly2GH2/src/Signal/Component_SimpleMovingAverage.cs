using System.Collections.Concurrent;
using Grasshopper2.Components;
using Grasshopper2.UI;
using GrasshopperIO;
using Grasshopper2.Parameters;

namespace Firefly2.GH2.Signal;

/// <summary>
/// Smooths a sensor's output by averaging its most recent N samples, which damps noise
/// at the cost of lag. Keeps one averaging window per data index of this component
/// instance. See <see cref="Component_MovingMedian"/> for spike-rejection rather than averaging.
/// </summary>
[IoId("1f897df3-2b94-4b12-b186-05970e1d8aa3")]
public sealed class Component_SimpleMovingAverage : Component
{
    /// <summary>
    /// One averaging window per data index, kept across solves. This class never removes a window,
    /// so each index keeps its recent samples.
    /// </summary>
    private readonly ConcurrentDictionary<int, global::Firefly2.Signal.MovingAverage> _filters = new();

    public Component_SimpleMovingAverage()
        : base(new Nomen(
            "Simple Moving Average",
            "Smooth a noisy value by averaging the most recent N samples. Larger sample counts smooth more but lag more.",
            "Firefly 2",
            "Signal",
            order: 1,
            rank: Rank.Level21))
    {
    }

    public Component_SimpleMovingAverage(IReader reader) : base(reader)
    {
    }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddNumber(
            "Number", "Nm",
            "The incoming value to smooth.",
            Access.Item,
            Requirement.MustExist);
        inputs.AddInteger(
            "Samples", "Sa",
            "The number of most-recent samples to average (at least 1).",
            Access.Item,
            Requirement.MayBeMissing).Set(5);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddNumber("Number", "Nm", "The averaged value.");
    }

    protected override void Process(IDataAccess access)
    {
        if (!access.GetItem(0, out double number)) return;                                                 // required data
        // The fallback of 5 samples equals the parameter's default.
        if (!access.GetItem(1, out int samples)) samples = 5;                                            // optional with fallback

        var filter = _filters.GetOrAdd(access.Index, _ => new global::Firefly2.Signal.MovingAverage());
        // The window size is passed on every call, so changing it takes effect on the next value
        // without discarding the stored samples.
        access.SetItem(0, filter.Push(number, samples));                                                   // assign outputs
    }
}
