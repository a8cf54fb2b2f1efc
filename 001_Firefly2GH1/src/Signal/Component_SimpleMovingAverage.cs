using System;
using System.Collections.Concurrent;
using System.Drawing;
using Firefly2.Signal;
using Grasshopper.Kernel;

namespace Firefly2.GH1.Signal
{
    /// <summary>
    /// Grasshopper component exposing a simple moving average (fixed-N window) from
    /// Firefly2.Signal. Registers components,
    /// params, icon + exposure, no logic baked into the component. Logic lives in
    /// Firefly2.Signal.
    /// </summary>
    public class Component_SimpleMovingAverage : GH_Component
    {
        /// <summary>
        /// One filter per solve instance, keyed by the solve-instance iteration index.
        /// Each instance gets its own pristine filter and owns its state for its whole
        /// lifetime — no dispose/null lifecycle to racily null out a filter another
        /// thread is still using.
        /// </summary>
        private readonly ConcurrentDictionary<int, MovingAverage> _filters = new ConcurrentDictionary<int, MovingAverage>();

        public Component_SimpleMovingAverage() : base(
            "Simple Moving Average",
            "SMA",
            "Smooth a noisy value by averaging the most recent N samples. Larger sample counts smooth more but lag more.",
            "Firefly 2",
            "Signal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Number", "Nm", "The incoming value to smooth.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Samples", "Sa", "The number of most-recent samples to average (at least 1).", GH_ParamAccess.item, 5);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Number", "Nm", "The averaged value.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double input = 0;
            // With no input nothing is pushed, so the window is not filled with a placeholder
            // value.
            if (!DA.GetData(0, ref input)) return;

            int samples = 5;
            // The sample count is passed through unchecked; the description asks for at least 1,
            // and any clamping is left to MovingAverage.
            DA.GetData(1, ref samples);

            // Keyed by DA.Iteration, so each list item averages only its own recent samples across
            // solves.
            var filter = _filters.GetOrAdd(DA.Iteration, _ => new MovingAverage());
            DA.SetData(0, filter.Push(input, samples));
        }

        protected override Bitmap Icon => ComponentIcons.Load(nameof(Component_SimpleMovingAverage));

        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// The GUID identifies the component in saved files; changing it breaks loading existing
        /// definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("D8E712AB-4197-4847-9B09-29866A3E16A7");
    }
}
