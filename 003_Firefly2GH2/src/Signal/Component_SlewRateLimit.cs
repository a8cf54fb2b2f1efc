using System.Collections.Concurrent;
using Grasshopper2.Components;
using Grasshopper2.UI;
using GrasshopperIO;
using Grasshopper2.Parameters;

namespace Firefly2.GH2.Signal;

/// <summary>
/// Limits how fast a value is allowed to change between updates. The output moves toward
/// the input by at most the max step each processed value, so abrupt input jumps become a
/// controlled ramp — useful for driving actuators without slamming them. Keeps one limiter
/// per data index of this component instance.
/// </summary>
[IoId("999e80aa-123b-43b6-b70a-297d1a0f26a1")]
public sealed class Component_SlewRateLimit : Component
{
    /// <summary>
    /// One limiter per data index, kept across solves. This class never removes one, so each index
    /// remembers its last output to step from.
    /// </summary>
    private readonly ConcurrentDictionary<int, global::Firefly2.Signal.SlewRateLimiter> _filters = new();

    public Component_SlewRateLimit()
        : base(new Nomen(
            "Slew-Rate Limit",
            "Cap how fast a value can change: the output ramps toward the input by at most the max step each update, so sudden jumps become smooth ramps. Useful for driving actuators.",
            "Firefly 2",
            "Signal",
            order: 1,
            rank: Rank.Level21))
    {
    }

    public Component_SlewRateLimit(IReader reader) : base(reader)
    {
    }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddNumber(
            "Number", "Nm",
            "The incoming value to limit.",
            Access.Item,
            Requirement.MustExist);
        inputs.AddNumber(
            "Max Step", "Ms",
            "The largest change the output may make per update, in the input's own units.",
            Access.Item,
            Requirement.MayBeMissing).Set(10.0);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddNumber("Number", "Nm", "The rate-limited value.");
    }

    protected override void Process(IDataAccess access)
    {
        if (!access.GetItem(0, out double number)) return;                                                 // required data
        // The fallback 10.0 equals the parameter's default step.
        if (!access.GetItem(1, out double maxStep)) maxStep = 10.0;                                      // optional with fallback

        var filter = _filters.GetOrAdd(access.Index, _ => new global::Firefly2.Signal.SlewRateLimiter());
        // The step applies per processed value, not per second. From 0 toward 35 with step 10, the
        // output goes 10, 20, 30, 35.
        access.SetItem(0, filter.Push(number, maxStep));                                                   // assign outputs
    }
}
