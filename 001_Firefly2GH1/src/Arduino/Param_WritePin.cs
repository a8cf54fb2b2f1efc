using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Firefly2.GH1.Arduino;
using Firefly2.GH1.Properties;
using Firefly2.Serial;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Firefly2.GH1.Arduino;

/// <summary>
/// A per-pin value input named after the target pin, e.g. <c>D13</c>. Whether the
/// value is written as plain on/off, PWM (0-255) or servo (0-180) is chosen by the
/// right-click menu. Used to drive individual pins from the Write Pin component.
/// </summary>
public class Param_WritePin : GH_PersistentParam<GH_Integer>
{
private WritePinMode _mode = WritePinMode.Digital;

public Param_WritePin()
: base(new GH_InstanceDescription("Pin", "Pin", "Value to write to an Arduino output pin.", "Params", "Primitive"))
{
// Optional: leaving an input unwired keeps the pin untouched.
Optional = true;
}

/// <param name="pin">The Arduino pin this input will represent (e.g. 13).</param>
/// <param name="mode">How the incoming integer is interpreted (digital on/off, PWM duty, or servo angle).</param>
public Param_WritePin(int pin, WritePinMode mode)
: this()
{
Pin = pin;
_mode = mode;
ApplyNames();
UpdateDescription();
}

public override Guid ComponentGuid { get; } = new("6A9B2C41-8E0D-4B6F-9C2A-D5137F84E602");

// Hidden: low-level param-component users shouldn't place directly; the
// Write Pin parent component creates the per-pin inputs programmatically.
public override GH_Exposure Exposure { get; } = GH_Exposure.hidden;

public int Pin { get; private set; }

/// <summary>
/// PWM support is decided by UnoWritePins from the pin number alone, not from the connected board.
/// </summary>
public bool AllowPwm => UnoWritePins.SupportsPwm(Pin);

public WritePinMode Mode
{
get => _mode;
set
{
// Setting the same mode returns early, so no change event or re-solve fires.
if (_mode == value)
{
return;
}
_mode = value;
UpdateDescription();
OnObjectChanged(GH_ObjectEventType.Custom);
ExpireSolution(true);
}
}

private void ApplyNames()
{
// The '~' marks a pin that can take PWM values.
var mark = AllowPwm ? "~" : string.Empty;
// E.g. pin 9, if it supports PWM, becomes "Digital 9~" with nickname "D9~".
Name = $"Digital {Pin}" + mark;
NickName = $"D{Pin}" + mark;
}

private void UpdateDescription()
{
var (low, high) = FirmataWriteEncoder.Range(_mode);
Description = $"Value for Arduino pin {Pin}, written as {ModeLabel(_mode)}. " +
$"Range {low} to {high}; leave unwired to keep the pin untouched. " +
"Right-click to change the pin mode.";
}

private static string ModeLabel(WritePinMode mode) => mode switch
{
WritePinMode.Digital => "Digital (0-1)",
WritePinMode.Pwm => "PWM (0-255)",
WritePinMode.Servo => "Servo (0-180)",
_ => mode.ToString()
};

protected override GH_GetterResult Prompt_Singular(ref GH_Integer value)
{
return GH_GetterResult.cancel;
}

protected override GH_GetterResult Prompt_Plural(ref List<GH_Integer> values)
{
return GH_GetterResult.cancel;
}

public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
{
base.AppendAdditionalMenuItems(menu);
GH_DocumentObject.Menu_AppendSeparator(menu);
AppendModeItem(menu, WritePinMode.Digital);
// PWM is offered only on PWM pins; an already stored Pwm mode on another pin stays set but has no
// menu entry.
if (AllowPwm) AppendModeItem(menu, WritePinMode.Pwm);
AppendModeItem(menu, WritePinMode.Servo);
}

private void AppendModeItem(ToolStripDropDown menu, WritePinMode mode)
{
var item = GH_DocumentObject.Menu_AppendItem(menu, ModeLabel(mode),
(_, _) =>
{
RecordUndoEvent("Pin Mode");
Mode = mode;
},
true, _mode == mode);
item.ToolTipText = $"Interpret values on pin {Pin} as {ModeLabel(mode)}.";
}

public override bool Write(GH_IO.Serialization.GH_IWriter writer)
{
writer.SetInt32("FireflyPin", Pin);
writer.SetInt32("FireflyPinMode", (int)_mode);
return base.Write(writer);
}

public override bool Read(GH_IO.Serialization.GH_IReader reader)
{
var pin = 0;
// Missing keys leave pin 0 and mode value 1 in place.
var mode = 1;
reader.TryGetInt32("FireflyPin", ref pin);
reader.TryGetInt32("FireflyPinMode", ref mode);
Pin = pin;
// The stored integer is cast without checking, so an unknown number becomes an unnamed mode that
// ModeLabel prints by name.
_mode = (WritePinMode)mode;
// Names and description are rebuilt because only the pin number and mode are saved.
ApplyNames();
UpdateDescription();
return base.Read(reader);
}
}
