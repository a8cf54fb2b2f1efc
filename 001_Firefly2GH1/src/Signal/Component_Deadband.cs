/*
 * A Grasshopper component that runs each incoming number through a Deadband filter with a
 * threshold and outputs whatever the filter returns. Each solve iteration index has its own
 * filter, and filters persist between solutions. Because of this, the nth item of a list input
 * meets the same filter every time the component recomputes.
 */
using System;
using System.Collections.Concurrent;
using Grasshopper.Kernel;

namespace Firefly2.GH1.Signal;

public class Component_Deadband : GH_Component
{
    /// <summary>
    /// A filter keeps its state only while its entry lives here, and entries live as long as this
    /// component instance.
    /// </summary>
    private readonly ConcurrentDictionary<int, Firefly2.Signal.Deadband> _filters = new();

    public Component_Deadband() : base(
        name: "Deadband",
        nickname: "Deadband",
        description: "Ignore small changes in a noisy value: the output holds steady until the input moves further than the threshold, then it snaps to the new value. Good for settling jitter on a potentiometer.",
        category: "Firefly 2",
        subCategory: "Signal") { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter("Number", "Nm", "The incoming value to filter.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Threshold", "Th",
            "How far the input must move from the held value before the output follows, in the input's own units.",
            GH_ParamAccess.item, 5.0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddNumberParameter("Number", "Nm", "The held value.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        double number = 0;
        // With no input value the iteration writes no output and leaves its filter untouched.
        if (!DA.GetData(0, ref number)) return;

        double threshold = 5;
        // If the threshold can't be read, the local 5 is used, which matches the registered
        // default.
        DA.GetData(1, ref threshold);

        // For a three-item list, iterations 0, 1 and 2 create three filters on the first solution
        // and reuse them on later ones.
        var filter = _filters.GetOrAdd(DA.Iteration, _ => new Firefly2.Signal.Deadband());
        DA.SetData(0, filter.Push(number, threshold));
    }

    protected override System.Drawing.Bitmap? Icon => ComponentIcons.Load("Component_Deadband");
    public override GH_Exposure Exposure => GH_Exposure.primary;
    public override Guid ComponentGuid => new Guid("551515F6-4F31-4673-BC8C-0F90D2CFD32C");
}
