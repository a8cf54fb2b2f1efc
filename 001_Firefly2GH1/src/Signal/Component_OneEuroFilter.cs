using System;
using System.Collections.Concurrent;
using System.Drawing;
using Firefly2.Signal;
using Grasshopper.Kernel;

namespace Firefly2.GH1.Signal
{
    /// <summary>
    /// Grasshopper component exposing a one-euro adaptive filter.
    /// Registers components, params, icon +
    /// exposure, no logic baked into the component. Logic lives in Firefly2.Signal.
    /// </summary>
    public class Component_OneEuroFilter : GH_Component
    {
        /// <summary>
        /// One filter per solve instance, keyed by the solve-instance iteration index.
        /// Each instance gets its own pristine filter and owns its state for its whole
        /// lifetime — no dispose/null lifecycle to racily null out a filter another
        /// thread is still using.
        /// </summary>
        private readonly ConcurrentDictionary<int, OneEuroFilter> _filters = new ConcurrentDictionary<int, OneEuroFilter>();

        public Component_OneEuroFilter() : base(
            "One-Euro Filter",
            "1€",
            "Adaptive smoothing: heavy at rest to kill jitter, light on fast motion to cut lag. Lower the minimum cutoff for more smoothing; raise beta to react faster to quick moves.",
            "Firefly 2",
            "Signal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Number", "Nm", "The incoming value to smooth.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Min Cutoff", "Mc", "The smoothing at rest; lower means smoother (per update).", GH_ParamAccess.item, 0.1);
            pManager.AddNumberParameter("Beta", "Be", "How sharply the filter speeds up on motion; higher means less lag.", GH_ParamAccess.item, 0.02);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Number", "Nm", "The smoothed value.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double input = 0;
            // Without an input value nothing is pushed, so the filter's state is left untouched
            // and no output is written for this iteration.
            if (!DA.GetData(0, ref input)) return;

            double minCutoff = 0.1;
            double beta = 0.02;
            // GetData leaves the local unchanged when nothing is supplied, so the 0.1 and 0.02
            // defaults here must match the registered defaults above.
            DA.GetData(1, ref minCutoff);
            DA.GetData(2, ref beta);

            // DA.Iteration keys the filter, so each item in a list input keeps its own history
            // across solves; the same index on the next solve reuses the same filter state.
            var filter = _filters.GetOrAdd(DA.Iteration, _ => new OneEuroFilter());
            DA.SetData(0, filter.Push(input, minCutoff, beta));
        }

        protected override Bitmap Icon => ComponentIcons.Load(nameof(Component_OneEuroFilter));

        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// The GUID identifies the component in saved files; changing it breaks loading existing
        /// definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("0FF8FB63-393E-4090-8ED7-D5F67F89DC54");
    }
}
