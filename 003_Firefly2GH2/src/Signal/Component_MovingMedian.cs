using System.Collections.Concurrent;
using Grasshopper2.Components;
using Grasshopper2.UI;
using GrasshopperIO;
using Grasshopper2.Parameters;

namespace Firefly2.GH2.Signal;

/// <summary>
/// Rejects spikes in a noisy sensor reading by outputting the median of the most recent
/// N samples — unlike an average, a single wild outlier is ignored outright rather than
/// smeared into the result. Keeps one filter per data index of this component instance.
/// See <see cref="Component_SimpleMovingAverage"/> for plain averaging.
/// </summary>
[IoId("47a22fd8-9948-4d14-affb-9f4ca017cf4a")]
public sealed class Component_MovingMedian : Component
{
    /// <summary>
    /// One median window per data index, kept across solves. This class never removes windows, so
    /// each index keeps its recent samples.
    /// </summary>
    private readonly ConcurrentDictionary<int, global::Firefly2.Signal.MedianFilter> _filters = new();

    public Component_MovingMedian()
        : base(new Nomen(
            "Moving Median",
            "Reject spikes in a noisy value by taking the median (middle value) of the most recent N samples. Unlike an average, a single outlier is ignored rather than smeared in.",
            "Firefly 2",
            "Signal",
            order: 1,
            rank: Rank.Level21))
    {
    }

    public Component_MovingMedian(IReader reader) : base(reader)
    {
    }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddNumber(
            "Number", "Nm",
            "The incoming value to filter.",
            Access.Item,
            Requirement.MustExist);
        inputs.AddInteger(
            "Samples", "Sa",
            "The number of most-recent samples to take the median of (at least 1).",
            Access.Item,
            Requirement.MayBeMissing).Set(5);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddNumber("Number", "Nm", "The median value.");
    }

    protected override void Process(IDataAccess access)
    {
        if (!access.GetItem(0, out double number)) return;                                                 // required data
        // The fallback of 5 samples equals the parameter's default.
        if (!access.GetItem(1, out int samples)) samples = 5;                                              // optional with fallback

        var filter = _filters.GetOrAdd(access.Index, _ => new global::Firefly2.Signal.MedianFilter());
        // The sample count is passed on every call, so changing it resizes the window for the next
        // value rather than resetting it.
        access.SetItem(0, filter.Push(number, samples));                                                   // assign outputs
    }
}
