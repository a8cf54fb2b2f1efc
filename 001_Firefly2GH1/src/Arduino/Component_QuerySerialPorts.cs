/*
 * Lists the display names of the available serial ports, optionally filtered by the Name input.
 * The filter uses the matching method set on the Param_MatchText input, and any exception becomes
 * a runtime error instead of output.
 */
using System;
using System.Drawing;
using System.Linq;

using Grasshopper.Kernel;
using Grasshopper.Rhinoceros.Params;

namespace Firefly2.GH1.Arduino
{
    public class Component_QuerySerialPorts : GH_Component
    {
        public Component_QuerySerialPorts() : base("Query Serial Ports", "Ports", "Return a list of all serial port connections that are available.", "Firefly 2", "Legacy")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Param_MatchText holds the user-selected matching method, which SolveInstance reads
            // back.
            pManager.AddParameter(new Param_MatchText
            {
                Name = "Name",
                NickName = "Nm",
                Description = "An optional filter on the port name, matched by wildcard by default (e.g. *Arduino* or COM?). Right-click to set the matching method. Leave empty to list every port.",
                Optional = true
            });
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Ports", "Pr", "The list of all serial port connections that are available", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                var ports = Firefly2.Serial.SerialPortInfo.GetPortDisplayNames().AsEnumerable();

                string pattern = null;
                DA.GetData(0, ref pattern);
                // A blank or missing pattern leaves the list unfiltered, so every port is
                // returned.
                if (!string.IsNullOrWhiteSpace(pattern))
                {
                    // Filters only if input 0 is still a Param_MatchText; otherwise the full list
                    // is returned.
                    if (Params.Input[0] is Param_MatchText matcher)
                    {
                        ports = ports.Where(p => matcher.MatchText(p, pattern, true, System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                // The Where filter is lazy and runs here inside the try, so matching errors are
                // also caught below.
                DA.SetDataList(0, ports.ToArray());
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not list serial ports: " + ex.Message);
            }
        }

        protected override System.Drawing.Bitmap Icon => ComponentIcons.Load("Component_QuerySerialPorts");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        public override Guid ComponentGuid => new Guid("A776A984-A674-44A8-920E-835E8737AB04");
    }
}
