/*
 * A Grasshopper component that feeds each incoming number, with a history factor, into an
 * ExponentialSmoother and outputs the smoother's result. Each solve iteration index keeps its own
 * smoother across solutions. Because of this, every item position in a list input is smoothed
 * against its own history and not mixed with neighbouring items.
 */
using System;
using System.Collections.Concurrent;
using Grasshopper.Kernel;

namespace Firefly2.GH1.Signal;

public class Component_ExponentialMovingAverage : GH_Component
{
    /// <summary>
    /// The smoother's running value lasts only while its entry lives here, and entries live as long
    /// as this component instance.
    /// </summary>
    private readonly ConcurrentDictionary<int, Firefly2.Signal.ExponentialSmoother> _filters = new();

    public Component_ExponentialMovingAverage() : base(
        name: "Exponential Moving Average",
        nickname: "EMA",
        description: "Smooth a noisy value with an exponential moving average: the output is the weighted sum of the running result and the new value. Higher factors smooth more but converge more slowly.",
        category: "Firefly 2",
        subCategory: "Signal") { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter("Number", "Nm", "The incoming value to smooth.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Factor", "Fa",
            "The weight on the running history, 0.0-1.0 (clamped just below 1.0). Higher values smooth more and converge more slowly.",
            GH_ParamAccess.item, 0.9);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddNumberParameter("Number", "Nm", "The smoothed value.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        double number = 0;
        // With no input value the iteration writes no output, and its smoother's running value
        // stays as it was.
        if (!DA.GetData(0, ref number)) return;

        double factor = 0.9;
        // The local 0.9 applies when the factor can't be read, matching the registered default.
        DA.GetData(1, ref factor);

        // For a two-item list, iterations 0 and 1 each get their own smoother on the first
        // solution and keep them on later ones.
        var filter = _filters.GetOrAdd(DA.Iteration, _ => new Firefly2.Signal.ExponentialSmoother());
        DA.SetData(0, filter.Push(number, factor));
    }

    protected override System.Drawing.Bitmap? Icon => ComponentIcons.Load("Component_ExponentialMovingAverage");
    public override GH_Exposure Exposure => GH_Exposure.primary;
    public override Guid ComponentGuid => new Guid("A0F8C576-F4DB-40CB-B2FC-B1ABE2343E65");
}
