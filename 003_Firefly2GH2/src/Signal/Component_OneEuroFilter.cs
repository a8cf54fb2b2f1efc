using System.Collections.Concurrent;
using Grasshopper2.Components;
using Grasshopper2.UI;
using GrasshopperIO;
using Grasshopper2.Parameters;

namespace Firefly2.GH2.Signal;

/// <summary>
/// Smooths a sensor's output with the One-Euro filter: heavy (low-pass) while the value is
/// steady, so jitter near rest is killed, but it relaxes the smoothing as the value moves
/// fast, so real motion still comes through with little lag. Keeps one filter per data
/// index of this component instance.
/// </summary>
[IoId("8457766b-bdbe-407e-ac34-d1267e683cbf")]
public sealed class Component_OneEuroFilter : Component
{
    /// <summary>
    /// One filter per data index, kept across solves. This class never drops one, so a reused index
    /// continues from its previous estimate.
    /// </summary>
    private readonly ConcurrentDictionary<int, global::Firefly2.Signal.OneEuroFilter> _filters = new();

    public Component_OneEuroFilter()
        : base(new Nomen(
            "One-Euro Filter",
            "Adaptive smoothing: heavy at rest to kill jitter, light on fast motion to cut lag. Lower the minimum cutoff for more smoothing; raise beta to react faster to quick moves.",
            "Firefly 2",
            "Signal",
            order: 1,
            rank: Rank.Level21))
    {
    }

    public Component_OneEuroFilter(IReader reader) : base(reader)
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
            "Min Cutoff", "Mc",
            "The smoothing at rest; lower means smoother (per update).",
            Access.Item,
            Requirement.MayBeMissing).Set(0.1);
        inputs.AddNumber(
            "Beta", "Be",
            "How sharply the filter speeds up on motion; higher means less lag.",
            Access.Item,
            Requirement.MayBeMissing).Set(0.02);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddNumber("Number", "Nm", "The smoothed value.");
    }

    protected override void Process(IDataAccess access)
    {
        if (!access.GetItem(0, out double number)) return;                                                 // required data
        // Both fallbacks equal the parameter defaults: 0.1 for the minimum cutoff and 0.02 for
        // beta.
        if (!access.GetItem(1, out double minCutoff)) minCutoff = 0.1;                                  // optional with fallbacks
        if (!access.GetItem(2, out double beta)) beta = 0.02;

        var filter = _filters.GetOrAdd(access.Index, _ => new global::Firefly2.Signal.OneEuroFilter());
        // The argument order is value, minimum cutoff, beta, the same order as the inputs.
        // Swapping the two tuning numbers would invert the smoothing behaviour.
        access.SetItem(0, filter.Push(number, minCutoff, beta));                                           // assign outputs
    }
}
