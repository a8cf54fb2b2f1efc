using System.Collections.Concurrent;
using Grasshopper2.Components;
using Grasshopper2.UI;
using GrasshopperIO;
using Grasshopper2.Parameters;

namespace Firefly2.GH2.Signal;

/// <summary>
/// Filters a bouncy digital input — e.g. a push button or limit switch that chatters when
/// it closes — so the output only changes after the input has held the new state across
/// several consecutive reads. Keeps one filter per data index of this component instance.
/// </summary>
[IoId("874174d1-7666-4844-9120-ca0b916acf43")]
public sealed class Component_Debounce : Component
{
    /// <summary>
    /// One debouncer per data index, kept across solves. None are removed here, so a reused index
    /// inherits its earlier count and state.
    /// </summary>
    private readonly ConcurrentDictionary<int, global::Firefly2.Signal.Debouncer> _filters = new();

    public Component_Debounce()
        : base(new Nomen(
            "Debounce",
            "Clean up a bouncing switch or button: the output changes only after the input holds a new state for the given number of consecutive reads, turning contact chatter into one clean transition.",
            "Firefly 2",
            "Signal",
            order: 1,
            rank: Rank.Level21))
    {
    }

    public Component_Debounce(IReader reader) : base(reader)
    {
    }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddInteger(
            "Number", "Nm",
            "The raw (possibly bouncing) on/off input; 0 or 1.",
            Access.Item,
            Requirement.MustExist);
        inputs.AddInteger(
            "Stable", "Sb",
            "How many consecutive reads a new value must hold before the output accepts it (at least 1).",
            Access.Item,
            Requirement.MayBeMissing).Set(3);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddInteger("State", "St", "The debounced state; 0 or 1.");
    }

    protected override void Process(IDataAccess access)
    {
        if (!access.GetItem(0, out int number)) return;                                                    // required data
        // The fallback 3 equals the parameter's default of 3 consecutive reads.
        if (!access.GetItem(1, out int stable)) stable = 3;                                              // optional with fallback

        var filter = _filters.GetOrAdd(access.Index, _ => new global::Firefly2.Signal.Debouncer());
        // Any nonzero input counts as on, so 2 or -1 behave like 1. The bool result is mapped back
        // to 0/1 for the integer output.
        access.SetItem(0, filter.Push(number != 0, stable) ? 1 : 0);                                     // assign outputs
    }
}
