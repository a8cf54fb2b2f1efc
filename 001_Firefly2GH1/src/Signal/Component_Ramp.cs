using System;
using System.Drawing;
using Firefly2.Signal;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using IOComponents;

namespace Firefly2.GH1.Signal
{
    /// <summary>
    /// Grasshopper component exposing a repeating linear ramp — Firefly 2.
    /// This declares its parameters through the
    /// framework (<see cref="ZuiComponent"/>), registers the component and its
    /// parameters, sets the icon + exposure, and wires its own schedule. The component
    /// has no logic of its own: it pulls the inputs, asks the <see cref="Ramp"/> model
    /// to advance, and writes the value out.
    /// </summary>
    public class Component_Ramp : ScheduledZuiComponent
    {
        // ~60 Hz: smooth enough for an LED fade or a servo sweep.
        private const int TickMs = 16;

        /// <summary>
        /// A single Ramp for the whole component, not one per iteration, so all items share one
        /// phase.
        /// </summary>
        private readonly Ramp _ramp = new Ramp();

        public Component_Ramp() : base(
            "Ramp",
            "Ramp",
            "Generate a value that ramps from Min to Max over a period, then repeats — a self-running linear sweep. Feed it into a Graph Mapper to reshape it into any curve, or use it directly to fade an LED or sweep a servo.",
            "Firefly 2",
            "Signal")
        {
        }

        /// <summary>
        /// The GUID identifies the component in saved files; changing it breaks loading existing
        /// definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("f2a4c7e1-3b58-4d09-a6e2-8c1704f9b3d5");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => ComponentIcons.Load(nameof(Component_Ramp));

        protected override ParamDefinition[] Inputs => inputs;
        protected override ParamDefinition[] Outputs => outputs;

        private static readonly ParamDefinition[] inputs = {
            ParamDefinition.Create<Param_Boolean>("Enable", "En", "Runs the ramp while true; pauses (holding the current value) while false, resuming where it left off.", true, GH_ParamAccess.item),
            ParamDefinition.Create<Param_Number>("Min", "Mn", "The value at the start of each ramp.", 0.0, GH_ParamAccess.item),
            ParamDefinition.Create<Param_Number>("Max", "Mx", "The value at the end of each ramp.", 1.0, GH_ParamAccess.item),
            ParamDefinition.Create<Param_Number>("Period", "Pe", "How long one ramp takes, in seconds, before it repeats.", 2.0, GH_ParamAccess.item),
        };

        private static readonly ParamDefinition[] outputs = {
            ParamDefinition.Create<Param_Number>("Value", "Va", "The current ramp value."),
        };

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Each input falls back to its registered default both when retrieval fails and when
            // it yields null, so a disconnected input behaves like the default.
            bool enable = TryGetData(DA, "Enable", out bool? e) ? e ?? true : true;
            double min = TryGetData(DA, "Min", out double? mn) ? mn ?? 0.0 : 0.0;
            double max = TryGetData(DA, "Max", out double? mx) ? mx ?? 1.0 : 1.0;
            double period = TryGetData(DA, "Period", out double? pe) ? pe ?? 2.0 : 2.0;

            // The ramp is advanced before the schedule is set, so a pause with Enable false still
            // outputs the held value on this solve.
            DA.SetData("Value", _ramp.Advance(enable, min, max, period));

            // Rescheduling only while enabled keeps the component re-solving at roughly 60 Hz;
            // with Enable false no tick is requested, and the ramp sits idle until something else
            // triggers a solve.
            SetSchedule(enable, TickMs);
        }
    }
}
