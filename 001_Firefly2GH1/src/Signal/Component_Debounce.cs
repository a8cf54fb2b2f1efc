/*
 * A Grasshopper component that turns a raw on/off integer into a boolean and feeds it, with a
 * stable-read count, to a Debouncer. The Debouncer's boolean result is output as 1 or 0. Each
 * solve iteration index keeps its own Debouncer across solutions, so each item position in a list
 * input is debounced on its own.
 */
using System;
using System.Collections.Concurrent;
using Grasshopper.Kernel;

namespace Firefly2.GH1.Signal;

public class Component_Debounce : GH_Component
{
    /// <summary>
    /// Entries persist for the component's lifetime; that persistence is what lets a Debouncer
    /// count consecutive reads across solutions.
    /// </summary>
    private readonly ConcurrentDictionary<int, Firefly2.Signal.Debouncer> _filters = new();

    public Component_Debounce() : base(
        name: "Debounce",
        nickname: "Debounce",
        description: "Clean up a bouncing switch or button: the output changes only after the input holds a new state for the given number of consecutive reads, turning contact chatter into one clean transition.",
        category: "Firefly 2",
        subCategory: "Signal") { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddIntegerParameter("Number", "Nm", "The raw (possibly bouncing) on/off input; 0 or 1.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Stable", "Sb",
            "How many consecutive reads a new value must hold before the output accepts it (at least 1).",
            GH_ParamAccess.item, 3);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddIntegerParameter("State", "St", "The debounced state; 0 or 1.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        int number = 0;
        // A missing input ends the iteration with no output, and the filter doesn't see a read.
        if (!DA.GetData(0, ref number)) return;

        int stable = 3;
        // Falls back to the local 3, matching the registered default, when the count can't be
        // read.
        DA.GetData(1, ref stable);

        var filter = _filters.GetOrAdd(DA.Iteration, _ => new Firefly2.Signal.Debouncer());
        // Any nonzero input counts as on, so 2 or -1 become true, the same as 1.
        DA.SetData(0, filter.Push(number != 0, stable) ? 1 : 0);
    }

    protected override System.Drawing.Bitmap? Icon => ComponentIcons.Load("Component_Debounce");
    public override GH_Exposure Exposure => GH_Exposure.primary;
    public override Guid ComponentGuid => new Guid("197214AD-9C28-4667-BB77-B4F8CD27651A");
}
