using System;
using System.Collections.Concurrent;
using System.Drawing;
using Firefly2.Signal;
using Grasshopper.Kernel;

namespace Firefly2.GH1.Signal
{
    /// <summary>
    /// Grasshopper component exposing a slew-rate (rate-of-change) limiter.
    /// Caps how fast the output may move toward the input, smoothing
    /// step changes. Registers components, params,
    /// icon + exposure, no logic baked into the component. Logic lives in
    /// Firefly2.Signal.
    /// </summary>
    public class Component_SlewRateLimit : GH_Component
    {
        /// <summary>
        /// One limiter per solve instance, keyed by the solve-instance iteration index.
        /// Each instance gets its own pristine limiter and owns its state for its whole
        /// lifetime — no dispose/null lifecycle to racily null out a limiter another
        /// thread is still using.
        /// </summary>
        private readonly ConcurrentDictionary<int, SlewRateLimiter> _filters = new ConcurrentDictionary<int, SlewRateLimiter>();

        public Component_SlewRateLimit() : base(
            "Slew-Rate Limit",
            "Slew",
            "Cap how fast a value can change: the output ramps toward the input by at most the max step each update, so sudden jumps become smooth ramps. Useful for driving actuators.",
            "Firefly 2",
            "Signal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Number", "Nm", "The incoming value to limit.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Max Step", "Ms", "The largest change the output may make per update, in the input's own units.", GH_ParamAccess.item, 10.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Number", "Nm", "The rate-limited value.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double input = 0;
            // With no input nothing is pushed, so the limiter keeps its last output for the next
            // solve.
            if (!DA.GetData(0, ref input)) return;

            double maxStep = 10.0;
            // Max Step is in input units per update, not per second, so the speed of the ramp
            // depends on how often the component solves.
            DA.GetData(1, ref maxStep);

            // Keyed by DA.Iteration, so each list item ramps from its own last output rather than
            // from another item's.
            var filter = _filters.GetOrAdd(DA.Iteration, _ => new SlewRateLimiter());
            DA.SetData(0, filter.Push(input, maxStep));
        }

        protected override Bitmap Icon => ComponentIcons.Load(nameof(Component_SlewRateLimit));

        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// The GUID identifies the component in saved files; changing it breaks loading existing
        /// definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9B2A4583-CF86-4B15-9F97-7A71BA359406");
    }
}
