using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Firefly2.GH1.Arduino;
using Firefly2.GH1.Properties;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Firefly2.GH1.Arduino;

/// <summary>
/// A single GH string that names the serial port to talk to, e.g. <c>COM3</c>
/// or <c>/dev/cu.usbmodem1101</c>. Boards plug into what the OS reports, so the
/// right-click menu offers the ports actually available right now instead of a
/// hardwired list.
/// </summary>
public class Param_SerialPort : GH_PersistentParam<GH_String>
{
public Param_SerialPort()
: base(new GH_InstanceDescription(
"Port", "Pr", "The serial port to communicate with (e.g. COM3 or /dev/cu.usbmodem1101)",
"Params", "Primitive"))
{
}

public override Guid ComponentGuid { get; } = new("7B3C1E84-2F6A-4D9B-A1C7-5E8F0A2B9C13");

// Hidden: low-level param users never place directly.
public override GH_Exposure Exposure { get; } = GH_Exposure.hidden;

protected override Bitmap Icon => ComponentIcons.Load("Param_SerialPort");

protected override GH_GetterResult Prompt_Singular(ref GH_String value)
{
return GH_GetterResult.cancel;
}

protected override GH_GetterResult Prompt_Plural(ref List<GH_String> values)
{
return GH_GetterResult.cancel;
}

protected override void Menu_AppendPromptOne(ToolStripDropDown menu)
{
}

protected override void Menu_AppendPromptMore(ToolStripDropDown menu)
{
}

protected override void Menu_AppendManageCollection(ToolStripDropDown menu)
{
}

private string CurrentPort
{
get
{
var goo = PersistentData.AllData(true).FirstOrDefault() as GH_String;
// An empty stored string counts as no port, so nothing is preselected.
return string.IsNullOrEmpty(goo?.Value) ? null : goo.Value;
}
}

protected override ToolStripMenuItem Menu_CustomMultiValueItem()
{
string[] ports;
// Any enumeration failure is treated as no ports, so the menu still builds.
try { ports = Firefly2.Serial.SerialPortInfo.GetPortDisplayNames(); }
catch { ports = Array.Empty<string>(); }
// With no ports the plain disabled item is returned instead of a submenu.
if (ports.Length == 0)
return new ToolStripMenuItem("No ports found") { Enabled = false };

Array.Sort(ports, StringComparer.OrdinalIgnoreCase);
var item = new ToolStripMenuItem("Available Ports");
var listBox = MenuListBox.Create(ports, SelectionMode.One);
// The width is read before the list box is placed in the menu and passed on as the item width.
var width = listBox.Width;
var current = CurrentPort;
if (current != null)
{
// Match by the port's path without its display suffix rather than by plain
// string equality.
string currentPath = Firefly2.Serial.SerialPortInfo.StripDisplaySuffix(current);
string preselect = Array.Find(ports, p =>
string.Equals(Firefly2.Serial.SerialPortInfo.StripDisplaySuffix(p), currentPath,
StringComparison.OrdinalIgnoreCase));
if (preselect != null) listBox.SelectedItem = preselect;
}
listBox.SelectedIndexChanged += (_, _) => PortPicked(listBox, item);
GH_DocumentObject.Menu_AppendCustomItem(item.DropDown, listBox, null, true, width);
return item;
}

private void PortPicked(ListBox listBox, ToolStripMenuItem item)
{
var port = listBox.SelectedItem as string;
if (port is null) return;
RecordPersistentDataEvent("Set: " + NickName);
PersistentData.Clear();
// The full display string of the row is stored, suffix included.
PersistentData.AppendRange(new[] { new GH_String(port) });
OnObjectChanged(GH_ObjectEventType.PersistentData);
MenuListBox.CloseMenuChain(item);
ExpireSolution(true);
}
}
