using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Firefly2.GH1.Arduino;
using Firefly2.GH1.Properties;
using Firefly2.Serial.Firmata2;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Firefly2.GH1.Arduino;

/// <summary>
/// The pins that the firmware reports: which pins the connected board offers
/// for a given mode (digital output, PWM, analogue) arrive from GH_Board.
/// Right-click lists exactly those capabilities — no hardwired pin numbers. Pins
/// already claimed by another component are marked as in use.
/// </summary>
public class Param_Pin : GH_PersistentParam<GH_Integer>
{
/// <summary>
/// Firmata 2 `capabilities` mode name the listed pins must support — "dout"
/// (digital output), "pwm", "ain" (analogue input), …
/// </summary>
public string RequiredMode { get; set; } = "dout";

/// <summary>
/// The prefix of the capability names listed, followed by the pin number — "d"
/// for digital pins, "m" for motor slots.
/// </summary>
public string PinPrefix { get; set; } = "d";

/// <summary>
/// Whether more than one pin may be chosen at once or exactly one.
/// </summary>
public bool MultiSelect { get; set; } = true;

public Param_Pin()
: base(new GH_InstanceDescription(
"Pins", "Pn",
"The board pin(s) to use. Right-click to pick from the pins the connected board offers.", "Params", "Primitive"))
{
Access = GH_ParamAccess.list;
}

public override Guid ComponentGuid { get; } = new("2F8E6A05-97D4-4C31-B6CE-84F1D2A90B57");

// Hidden: low-level param component; the parent components each create their own
// instance.
public override GH_Exposure Exposure { get; } = GH_Exposure.hidden;

protected override Bitmap Icon => ComponentIcons.Load("Param_Pin");

/// <summary>
/// Mode, prefix and selection style are saved ahead of the base data so a reloaded pin menu filters
/// the same way.
/// </summary>
public override bool Write(GH_IO.Serialization.GH_IWriter writer)
{
writer.SetString(nameof(RequiredMode), RequiredMode);
writer.SetString(nameof(PinPrefix), PinPrefix);
writer.SetBoolean(nameof(MultiSelect), MultiSelect);
return base.Write(writer);
}

public override bool Read(GH_IO.Serialization.GH_IReader reader)
{
// Each key is read only if present; files without it keep the property defaults dout, d and
// multi-select.
if (reader.ItemExists(nameof(RequiredMode))) RequiredMode = reader.GetString(nameof(RequiredMode));
if (reader.ItemExists(nameof(PinPrefix))) PinPrefix = reader.GetString(nameof(PinPrefix));
if (reader.ItemExists(nameof(MultiSelect))) MultiSelect = reader.GetBoolean(nameof(MultiSelect));
return base.Read(reader);
}

protected override GH_GetterResult Prompt_Singular(ref GH_Integer value)
{
return GH_GetterResult.cancel;
}

protected override GH_GetterResult Prompt_Plural(ref List<GH_Integer> values)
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

/// <summary>
/// Locates the board session this param reads from — the GH_Board on the owning
/// component's board input — together with the owning component's id.
/// </summary>
private (BoardSession session, Guid owner) FindContext()
{
// The board comes from the owning component's Param_Board input, so a pin param outside such a
// component finds no session.
var parent = Attributes?.GetTopLevel.DocObject as IGH_Component;
var boardParam = parent?.Params.Input.FirstOrDefault(p => p is Param_Board);
var board = boardParam?.VolatileData.AllData(true).OfType<GH_Board>().FirstOrDefault();
// A missing or invalid board gives a null session; owner is Guid.Empty when there is no parent
// component.
return (board is null || !board.IsValid
? null
: BoardSessionManager.Find(board.Value, parent?.OnPingDocument()),
parent != null ? parent.InstanceGuid : Guid.Empty);
}

protected override ToolStripMenuItem Menu_CustomMultiValueItem()
{
var motors = PinPrefix == "m";
var item = new ToolStripMenuItem(motors ? "Available Motors" : "Available Pins");
var (session, owner) = FindContext();
var caps = session?.Protocol.Capabilities;
if (session is null || caps is null)
{
item.DropDownItems.Add(new ToolStripMenuItem("Connect a board first") { Enabled = false });
return item;
}

// Walk the pins the board exposes for the required mode and build the
// label / pin-number / conflict arrays in parallel.
var labels = new List<string>();
var pins = new List<int>();
var taken = new List<bool>();
foreach (var entry in caps.Supporting(RequiredMode))
{
// A name counts only if a digit follows the prefix, e.g. "d13" gives pin 13 under "d", while a
// name like "dac0" is skipped.
if (entry.Name.Length > PinPrefix.Length
&& entry.Name.StartsWith(PinPrefix, StringComparison.Ordinal)
&& entry.Name[PinPrefix.Length] >= '0' && entry.Name[PinPrefix.Length] <= '9'
&& int.TryParse(entry.Name.Substring(PinPrefix.Length), out var pinNumber))
{
// The conflict check passes this component's id, so pins it already holds are not reported as in
// use by itself.
var conflict = session.WouldConflict(owner, entry.Name, RequiredMode);
labels.Add(conflict ? entry.DisplayName + "  (in use)" : entry.DisplayName);
pins.Add(pinNumber);
taken.Add(conflict);
}
}

if (labels.Count == 0)
{
item.DropDownItems.Add(new ToolStripMenuItem(motors
? "This board has no motor slots"
: "This board has no " + RequiredMode + "-capable pins") { Enabled = false });
return item;
}

var listBox = MenuListBox.Create(labels.ToArray(),
MultiSelect ? SelectionMode.MultiExtended : SelectionMode.One);
// Stored pins no longer offered by the board are not highlighted.
var current = new HashSet<int>(PersistentData.AllData(true).OfType<GH_Integer>().Select(g => g.Value));
for (var i = 0; i < pins.Count; i++)
if (current.Contains(pins[i]))
listBox.SetSelected(i, true);

// Keep the stored selection order, limited to the pins the board still offers.
var order = PersistentData.AllData(true)
.OfType<GH_Integer>().Select(g => g.Value)
.Where(pins.Contains).Distinct().ToList();

var pinArray = pins.ToArray();
var takenArray = taken.ToArray();
// The arrays are copied so the handler keeps the row-to-pin mapping of the moment the menu was
// built.
listBox.SelectedIndexChanged += (_, _) => PinsPicked(item, listBox, pinArray, takenArray, current, order);
GH_DocumentObject.Menu_AppendCustomItem(item.DropDown, listBox, null, true, listBox.Width);
return item;
}

private bool _adjustingSelection;

private void PinsPicked(ToolStripMenuItem item, ListBox listBox, int[] pins, bool[] taken,
HashSet<int> preexisting, List<int> order)
{
// Re-entrancy guard: deselecting rows below raises SelectedIndexChanged again.
if (_adjustingSelection) return;
// A pin another component has already claimed can only stay selected if it was
// already part of the current pin selection.
_adjustingSelection = true;
try
{
// A copy is iterated because SetSelected changes SelectedIndices during the loop.
foreach (int i in listBox.SelectedIndices.Cast<int>().ToArray())
if (taken[i] && !preexisting.Contains(pins[i])) listBox.SetSelected(i, false);
}
finally { _adjustingSelection = false; }

var selectedNow = new HashSet<int>();
foreach (int i in listBox.SelectedIndices)
{
if (i >= 0 && i < pins.Length) selectedNow.Add(pins[i]);
}
// Reorder to match the current selection: drop deselected pins,
// append new pins at the tail.
order.RemoveAll(p => !selectedNow.Contains(p));
foreach (int i in listBox.SelectedIndices)
{
if (i >= 0 && i < pins.Length && !order.Contains(pins[i])) order.Add(pins[i]);
}
RecordPersistentDataEvent("Set: " + NickName);
PersistentData.Clear();
PersistentData.AppendRange(order.Select(p => new GH_Integer(p)));
OnObjectChanged(GH_ObjectEventType.PersistentData);
// Multi-select menus stay open so several pins can be toggled in one go.
if (!MultiSelect) MenuListBox.CloseMenuChain(item);
ExpireSolution(true);
}
}
