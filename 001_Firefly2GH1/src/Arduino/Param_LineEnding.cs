using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Firefly2.GH1.Properties;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Firefly2.GH1.Arduino;

/// <summary>
/// A single GH string that marks where a message ends when framing text over a
/// serial link, e.g. <c>\n</c> or <c>\r\n</c>. The wired (or typed) value is
/// authoritative; the right-click menu merely offers the common variants as
/// one-click shortcuts, storing the escape syntax (<c>\n</c>, <c>\r</c>).
/// </summary>
public class Param_LineEnding : GH_PersistentParam<GH_String>
{
/// <summary>
/// Preset line endings, as stored escape sequences; the empty string means no line
/// ending, i.e. an unframed, raw stream.
/// </summary>
private static readonly (string Name, string Value)[] Presets =
{
("No line ending", ""),
(@"New line (\n)", @"\n"),
(@"Carriage return (\r)", @"\r"),
(@"Both CR & NL (\r\n)", @"\r\n")
};

public Param_LineEnding()
: base(new GH_InstanceDescription(
"Line Ending", "Le",
@"Character(s) marking the end of one message, e.g. \n or \r\n. Right-click to pick a standard variant; leave blank for none/raw.",
"Params", "Primitive"))
{
// Defaults to a newline so plain use keeps working without being wired.
Optional = true;
// The default is stored in escape form, matching the preset New line entry, so it shows as
// checked.
SetPersistentData(new GH_String(@"\n"));
}

public override Guid ComponentGuid { get; } = new("57DEBD43-C7E4-4C68-9906-EEDE4419A791");

// Hidden: a low-level param users never place directly.
public override GH_Exposure Exposure { get; } = GH_Exposure.hidden;

protected override Bitmap Icon => ComponentIcons.Load("Param_LineEnding");

protected override GH_GetterResult Prompt_Singular(ref GH_String value)
{
return GH_GetterResult.cancel;
}

protected override GH_GetterResult Prompt_Plural(ref List<GH_String> values)
{
return GH_GetterResult.cancel;
}

/// <summary>
/// The currently stored value, or null when nothing is stored.
/// </summary>
private string CurrentValue
{
get
{
var goo = PersistentData.AllData(true).FirstOrDefault() as GH_String;
return goo?.Value;
}
}

public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
{
base.AppendAdditionalMenuItems(menu);
GH_DocumentObject.Menu_AppendSeparator(menu);

// Read once so every preset is compared against the same stored value for its check mark.
var current = CurrentValue;
foreach (var (name, stored) in Presets)
{
// Each item is given its own copy of the preset value to set.
var captured = stored;
// Presets are enabled only while nothing is wired, because a wired value overrides persistent
// data; the check uses ordinal equality on the escaped text.
GH_DocumentObject.Menu_AppendItem(menu, name, (_, _) => SetEnding(captured),
SourceCount == 0, string.Equals(current, captured, StringComparison.Ordinal));
}
}

private void SetEnding(string value)
{
RecordPersistentDataEvent("Set: " + NickName);
PersistentData.Clear();
// Stores the escape text as typed, e.g. the two characters backslash and n; the empty preset
// stores an empty string.
PersistentData.Append(new GH_String(value));
OnObjectChanged(GH_ObjectEventType.PersistentData);
ExpireSolution(true);
}
}
