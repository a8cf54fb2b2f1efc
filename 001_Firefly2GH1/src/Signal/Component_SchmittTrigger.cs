using System;
using System.Collections.Concurrent;
using System.Drawing;
using Firefly2.Signal;
using Grasshopper.Kernel;

namespace Firefly2.GH1.Signal
{
    /// <summary>
    /// Grasshopper component exposing a threshold-with-hysteresis (Schmitt trigger).
    /// Turns a noisy analog value into a clean on/off state:
    /// goes true above the high threshold, false below the low threshold, and holds
    /// its last state in between so it doesn't chatter.
    /// Registers components, params, icon + exposure, no logic baked
    /// into the component. Logic lives in Firefly2.Signal.
    /// </summary>
    public class Component_SchmittTrigger : GH_Component
    {
        /// <summary>
        /// One trigger per solve instance, keyed by the solve-instance iteration index.
        /// Each instance gets its own pristine trigger and owns its state for its whole
        /// lifetime — no dispose/null lifecycle to racily null out a trigger another
        /// thread is still using.
        /// </summary>
        private readonly ConcurrentDictionary<int, SchmittTrigger> _filters = new ConcurrentDictionary<int, SchmittTrigger>();

        public Component_SchmittTrigger() : base(
            "Schmitt Trigger",
            "Schmitt",
            "Turn a noisy analog value into a clean on/off state. The output goes true above the high threshold and false below the low threshold, holding its state in between so it never chatters.",
            "Firefly 2",
            "Signal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Number", "Nm", "The incoming value to test.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Low Threshold", "Lo", "The output drops to false when the input falls below this.", GH_ParamAccess.item, 400.0);
            pManager.AddNumberParameter("High Threshold", "Hi", "The output rises to true when the input climbs above this.", GH_ParamAccess.item, 600.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddIntegerParameter("State", "St", "The on/off state; 0 or 1.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double input = 0;
            // A missing input leaves the trigger state unchanged and writes no output this
            // iteration.
            if (!DA.GetData(0, ref input)) return;

            double lowThreshold = 400.0;
            double highThreshold = 600.0;
            // Unset inputs keep these locals, so 400 and 600 must stay in step with the registered
            // defaults; the thresholds are passed as given, with no check that low is below high.
            DA.GetData(1, ref lowThreshold);
            DA.GetData(2, ref highThreshold);

            // Keyed by DA.Iteration, so each item in a list keeps its own latched state; the held
            // state between thresholds depends on the previous solve at the same index.
            var filter = _filters.GetOrAdd(DA.Iteration, _ => new SchmittTrigger());
            // The boolean state is emitted as an integer, 1 for on and 0 for off, to match the
            // integer output parameter.
            DA.SetData(0, filter.Push(input, lowThreshold, highThreshold) ? 1 : 0);
        }

        protected override Bitmap Icon => ComponentIcons.Load(nameof(Component_SchmittTrigger));

        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// The GUID identifies the component in saved files; changing it breaks loading existing
        /// definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("00A3FFB2-619E-4013-8A17-9DC3CE909FBE");
    }
}
