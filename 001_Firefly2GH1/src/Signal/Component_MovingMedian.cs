/*
 * A Grasshopper component that pushes each incoming number, with a window size, into a
 * MedianFilter and outputs what the filter returns. Each solve iteration index keeps its own
 * MedianFilter across solutions. As a result, the recent samples of one item position in a list
 * input are never pooled with another's.
 */
using System;
using System.Collections.Concurrent;
using Grasshopper.Kernel;

namespace Firefly2.GH1.Signal;

public class Component_MovingMedian : GH_Component
{
    /// <summary>
    /// Recent samples are held inside each filter, and entries live as long as this component
    /// instance.
    /// </summary>
    private readonly ConcurrentDictionary<int, Firefly2.Signal.MedianFilter> _filters = new();

    public Component_MovingMedian() : base(
        name: "Moving Median",
        nickname: "Median",
        description: "Reject spikes in a noisy value by taking the median (middle value) of the most recent N samples. Unlike an average, a single outlier is ignored rather than smeared in.",
        category: "Firefly 2",
        subCategory: "Signal") { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter("Number", "Nm", "The incoming value to filter.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Samples", "Sa", "The number of most-recent samples to take the median of (at least 1).",
            GH_ParamAccess.item, 5);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddNumberParameter("Number", "Nm", "The median value.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        double number = 0;
        // A missing input ends the iteration with no output and adds no sample to the filter.
        if (!DA.GetData(0, ref number)) return;

        int samples = 5;
        // Falls back to the local 5, matching the registered default, when the count can't be
        // read.
        DA.GetData(1, ref samples);

        // For a four-item list, iterations 0 to 3 create four filters once and reuse them on each
        // later solution.
        var filter = _filters.GetOrAdd(DA.Iteration, _ => new Firefly2.Signal.MedianFilter());
        DA.SetData(0, filter.Push(number, samples));
    }

    protected override System.Drawing.Bitmap? Icon => ComponentIcons.Load("Component_MovingMedian");
    public override GH_Exposure Exposure => GH_Exposure.primary;
    public override Guid ComponentGuid => new Guid("BF700DD0-2688-493A-B14A-B635EE10028F");
}
