/*
 * At assembly load, calls the Arduino sketch installer for this assembly, then gives the "Firefly
 * 2" tab an icon, symbol and short name before letting loading proceed.
 */
using System.Drawing;
using Firefly2.Serial;
using Grasshopper;
using Grasshopper.Kernel;

namespace Firefly2.GH1;

public class Firefly2GH1Load : GH_AssemblyPriority
{
    public override GH_LoadingInstruction PriorityLoad()
    {
        ArduinoSketchInstaller.EnsureInstalled(typeof(Firefly2GH1Load).Assembly);

        // The tab gets no icon when none of the three names resolves, but its symbol and short
        // name are still set.
        Bitmap? icon = ComponentIcons.Load("Firefly2Logo16")
            ?? ComponentIcons.Load("Firefly2Logo24") ?? ComponentIcons.Load("Firefly2Logo");
        if (icon is not null) Instances.ComponentServer.AddCategoryIcon("Firefly 2", icon);
        Instances.ComponentServer.AddCategorySymbolName("Firefly 2", 'F');
        Instances.ComponentServer.AddCategoryShortName("Firefly 2", "FF2");

        return GH_LoadingInstruction.Proceed;
    }
}
