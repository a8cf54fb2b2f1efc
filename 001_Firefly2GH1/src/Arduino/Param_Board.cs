/*
 * Holds a reference to one connected board, kept as its serial port name, that can be set only by
 * a wire or by picking from a right-click list. The list is built from the active board sessions,
 * sorted by port name. Picking a row replaces the stored data with a single GH_Board for that
 * port, records an undo step, closes the menu and re-solves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Firefly2.GH1.Properties;
using Firefly2.Serial.Firmata2;
using Grasshopper.GUI;
using Grasshopper.Kernel;

namespace Firefly2.GH1.Arduino;

/// <summary>
/// A parameter that carries a <see cref="GH_Board"/>, a reference to a board that runs
/// the Firefly Firmata 2 over a serial port. The right-click menu lists the boards
/// that are currently connected.
/// </summary>
public class Param_Board : GH_PersistentParam<GH_Board>
{
public Param_Board()
: base(new GH_InstanceDescription(
"Board", "Bd",
"A microcontroller board running the Firefly Firmata 2 over a serial port.",
"Firefly 2", "Serial"))
{
}

public override Guid ComponentGuid { get; } = new("8D1F79B2-4C63-45E0-9B7D-1A52C0A6D3E4");

// Hidden: a low-level parameter that takes a connected board.
public override GH_Exposure Exposure { get; } = GH_Exposure.hidden;

protected override Bitmap Icon => ComponentIcons.Load("Param_Board");

/// <summary>
/// Both prompt overrides cancel, so no value can be typed or picked on the canvas.
/// </summary>
protected override GH_GetterResult Prompt_Singular(ref GH_Board value)
{
return GH_GetterResult.cancel;
}

protected override GH_GetterResult Prompt_Plural(ref List<GH_Board> values)
{
return GH_GetterResult.cancel;
}

/// <summary>
/// These empty overrides remove the standard set-one, set-many and manage-collection menu entries.
/// </summary>
protected override void Menu_AppendPromptOne(ToolStripDropDown menu)
{
}

protected override void Menu_AppendPromptMore(ToolStripDropDown menu)
{
}

protected override void Menu_AppendManageCollection(ToolStripDropDown menu)
{
}

/// <summary>
/// Lists every currently-connected board; picking one stores its port.
/// </summary>
protected override ToolStripMenuItem Menu_CustomMultiValueItem()
{
var item = new ToolStripMenuItem("Connected Boards");
// Sorting happens before the arrays are built, so index i in ports, labels and the list box all
// refer to the same session.
var sessions = BoardSessionManager.ActiveSessions
.OrderBy(s => s.PortName, StringComparer.OrdinalIgnoreCase)
.ToArray();
if (sessions.Length == 0)
{
item.DropDownItems.Add(new ToolStripMenuItem(
"No boards connected (place a Connect Board component)") { Enabled = false });
return item;
}

var ports = new string[sessions.Length];
var labels = new string[sessions.Length];
for (var i = 0; i < sessions.Length; i++)
{
ports[i] = sessions[i].PortName;
var identity = sessions[i].Protocol.Identity;
// A session whose Protocol has no Identity yet gets a label such as "COM3 (connecting…)".
labels[i] = identity == null
? sessions[i].PortName + " (connecting…)"
: sessions[i].PortName + " (" + identity.DisplayName + ")";
}

var listBox = MenuListBox.Create(labels, SelectionMode.One);
// Only the first stored board counts, and it is matched case-insensitively, so a stored "com3"
// preselects "COM3".
var current = PersistentData.AllData(true).OfType<GH_Board>().FirstOrDefault()?.Value;
if (current != null)
{
var preselect = Array.FindIndex(ports, p => string.Equals(p, current, StringComparison.OrdinalIgnoreCase));
if (preselect >= 0)
listBox.SelectedIndex = preselect;
}
// The handler is attached after the preselection, so setting SelectedIndex above does not store
// anything.
listBox.SelectedIndexChanged += (_, _) => BoardPicked(listBox, ports, item);
GH_DocumentObject.Menu_AppendCustomItem(item.DropDown, listBox, null, true, listBox.Width);
return item;
}

private void BoardPicked(ListBox listBox, string[] ports, ToolStripMenuItem item)
{
// ListBox reports -1 when no row is selected.
if (listBox.SelectedIndex < 0 || listBox.SelectedIndex >= ports.Length)
return;
var port = ports[listBox.SelectedIndex];
// The undo event is recorded before Clear so that undo restores the previous board.
RecordPersistentDataEvent("Set: " + NickName);
PersistentData.Clear();
PersistentData.AppendRange(new[] { new GH_Board(port) });
OnObjectChanged(GH_ObjectEventType.PersistentData);
MenuListBox.CloseMenuChain(item);
ExpireSolution(true);
}
}
