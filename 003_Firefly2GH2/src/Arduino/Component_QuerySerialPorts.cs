using Firefly2.Serial;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using GrasshopperIO;
using System;
using System.Linq;

namespace Firefly2.GH2.Arduino;

[IoId("13f3cda1-2637-4ca6-882c-2d85a6c548b6")]
public sealed class Component_QuerySerialPorts : Component
{
    /// <summary>
    /// Initializes the component that lists available serial ports.
    /// </summary>
    public Component_QuerySerialPorts() : base(new Nomen("Query Serial Ports", "Return a list of all serial port connections that are available.", "Firefly 2", "Legacy", 1, Rank.Main)) { }

    /// <summary>
    /// Deserializes the component from a GH2 reader.
    /// </summary>
    public Component_QuerySerialPorts(IReader reader) : base(reader) { }

    /// <summary>
    /// Adds the component inputs.
    /// </summary>
    protected override void AddInputs(InputAdder inputs) {
        inputs.Add(new Param_MatchText(), Requirement.MayBeMissing);
    }

    /// <summary>
    /// Adds the component outputs.
    /// </summary>
    protected override void AddOutputs(OutputAdder outputs) {
        outputs.AddText("Ports", "Pr", "The list of all serial port connections that are available.", Access.Twig);
    }

    /// <summary>
    /// Returns the serial ports that match the optional pattern.
    /// </summary>
    protected override void Process(IDataAccess access) {
        try {
            var portNames = SerialPortInfo.GetPortDisplayNames().AsEnumerable();
            access.GetItem<string>(0, out string match);
            if (!String.IsNullOrWhiteSpace(match)) {
                // Filtering applies only when the input parameter is a Param_MatchText; otherwise
                // every port is returned despite a pattern.
                if (Parameters.Input(0) is Param_MatchText matcher) portNames = portNames.Where(p => matcher.Matches(p, match));
            }
            access.SetTwig<string>(0, portNames.ToArray());
        }
        catch (Exception e) {
            access.AddError("Could not list serial ports.", e.Message);
        }
    }
}
