using System.Collections.Concurrent;
using Grasshopper2.Components;
using Grasshopper2.UI;
using GrasshopperIO;
using Grasshopper2.Parameters;

namespace Firefly2.GH2.Signal;

/// <summary>
/// Converts a noisy analog reading into a clean on/off state using hysteresis: the output
/// goes true once the value rises above the high threshold and stays true until it falls
/// below the low threshold, so it never flickers while the value hovers between the two.
/// Keeps one latched state per data index of this component instance.
/// </summary>
[IoId("076b11ba-4f08-49d6-9e7c-1822151be674")]
public sealed class Component_SchmittTrigger : Component
{
    /// <summary>
    /// One latched state per data index, kept across solves. This class never removes one, so each
    /// index remembers whether it was last on or off.
    /// </summary>
    private readonly ConcurrentDictionary<int, global::Firefly2.Signal.SchmittTrigger> _filters = new();

    public Component_SchmittTrigger()
        : base(new Nomen(
            "Schmitt Trigger",
            "Turn a noisy analog value into a clean on/off state. The output goes true above the high threshold and false below the low threshold, holding its state in between so it never chatters.",
            "Firefly 2",
            "Signal",
            order: 1,
            rank: Rank.Level21))
    {
    }

    public Component_SchmittTrigger(IReader reader) : base(reader)
    {
    }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddNumber(
            "Number", "Nm",
            "The incoming value to test.",
            Access.Item,
            Requirement.MustExist);
        inputs.AddNumber(
            "Low Threshold", "Lo",
            "The output drops to false when the input falls below this.",
            Access.Item,
            Requirement.MayBeMissing).Set(400.0);
        inputs.AddNumber(
            "High Threshold", "Hi",
            "The output rises to true when the input climbs above this.",
            Access.Item,
            Requirement.MayBeMissing).Set(600.0);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddInteger("State", "St", "The on/off state; 0 or 1.");
    }

    protected override void Process(IDataAccess access)
    {
        if (!access.GetItem(0, out double number)) return;                                                 // required data
        // Both fallbacks equal the parameter defaults of 400 and 600. With those, an input of 500
        // keeps whichever state was last latched.
        if (!access.GetItem(1, out double low)) low = 400.0;                                             // optional with fallback
        if (!access.GetItem(2, out double high)) high = 600.0;

        var filter = _filters.GetOrAdd(access.Index, _ => new global::Firefly2.Signal.SchmittTrigger());
        // The argument order is value, low, high, matching the inputs. The latched bool becomes
        // 0/1 for the integer output.
        access.SetItem(0, filter.Push(number, low, high) ? 1 : 0);                                         // assign outputs
    }
}
