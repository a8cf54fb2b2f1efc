using Firefly2.Serial;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.UI.InputPanel;
using Grasshopper2.UI.Toolbar;
using Grasshopper2.Undo;
using Grasshopper2.Undo.Actions;
using GrasshopperIO;

namespace Firefly2.GH2.Arduino;

/// <summary>
/// An integer input holding the value written to one board pin. How the value is interpreted (digital, PWM or servo) is picked in the input panel.
/// </summary>
[IoId("e0f7a3b9-52c8-4dd1-a7fe-64b02c9151d8")]
public sealed class Param_WritePin : IntegerParameter
{
    private const string PinKey = "FireflyPin";
    private const string ModeKey = "FireflyPinMode";

    /// <param name="pin">The Arduino pin this input writes (e.g. 13); named "Digital 13", with "~" where it supports PWM.</param>
    /// <param name="mode">How the value is written at first.</param>
    public Param_WritePin(int pin, WritePinMode mode)
        : base(new Nomen($"Digital {pin}" + (UnoWritePins.SupportsPwm(pin) ? "~" : string.Empty), DescribeFor(pin)), Grasshopper2.Parameters.Access.Item)
    {
        UserName = $"D{pin}" + (UnoWritePins.SupportsPwm(pin) ? "~" : string.Empty);
        CustomValues.Set(PinKey, pin);
        CustomValues.Set(ModeKey, (int)mode);
    }

    public Param_WritePin(IReader reader) : base(reader) { }

    /// <summary>Which pin this parameter writes; 0 when unset.</summary>
    public int Pin => CustomValues.Get(PinKey, 0);

    /// <summary>Whether this pin supports PWM.</summary>
    public bool AllowPwm => UnoWritePins.SupportsPwm(Pin);

    public WritePinMode Mode
    {
        // An unset or unknown stored value reads back as Digital; the cast accepts any int stored
        // under the key.
        get => (WritePinMode)CustomValues.Get(ModeKey, (int)WritePinMode.Digital);
        set
        {
            // Skipping an unchanged mode keeps a repeated toggle from expiring the parameter and
            // re-solving for nothing.
            if (Mode == value) return;
            CustomValues.Set(ModeKey, (int)value);
            Expire();
        }
    }

    private static string DescribeFor(int pin)
    {
        string values = UnoWritePins.SupportsPwm(pin) ? "Digital (0-1), PWM (0-255) or Servo (0-180)" : "Digital (0-1) or Servo (0-180)";
        return $"Value for Arduino pin {pin}, written as {values} depending on the pin mode. Leave unwired to keep the pin untouched; select the parameter to change its mode.";
    }

    private static string ModeLabel(WritePinMode mode) => mode switch
    {
        WritePinMode.Digital => "Digital (0-1)",
        WritePinMode.Pwm => "PWM (0-255)",
        WritePinMode.Servo => "Servo (0-180)",
        _ => mode.ToString(),
    };

    public override void AppendToInputPanel(InputPanel panel)
    {
        base.AppendToInputPanel(panel);                  // the integer value editor
        using (panel.BeginCategory("Pin Mode"))
        {
            Bar bar = panel.AddBar();
            AddModeToggle(bar, WritePinMode.Digital);
            // On a pin without PWM no PWM toggle is shown, but a stored Pwm mode is still returned
            // by Mode.
            if (AllowPwm) AddModeToggle(bar, WritePinMode.Pwm); // PWM only where the pin supports it
            AddModeToggle(bar, WritePinMode.Servo);
            foreach (BarItem item in bar.Elements) ((RadioToggle)item).Style = IconTextStyle.Text; // text only
        }
    }

    private void AddModeToggle(Bar bar, WritePinMode mode)
    {
        var nomen = new Nomen(ModeLabel(mode), $"Interpret values on pin {Pin} as {ModeLabel(mode)}.", "Mode", "Pin");
        // Radio toggles also report their switch-off; only the one turning on sets the mode.
        bar.AddRadioToggle(null, nomen, Mode == mode, state => { if (state) SetMode(mode); });
    }

    private void SetMode(WritePinMode mode)
    {
        if (Mode == mode) return;
        // The undo record is taken before the change so it holds the old mode; undoing it starts a
        // new solution.
        AddUndoRecord(new VerbNoun("Pin", "Mode"), new PropertyAction(this, nameof(Mode), Effects.NewSolution, true));
        Mode = mode;
        // Setting Mode only expires the parameter; the explicit start makes the new mode reach the
        // board without waiting for other edits.
        Document?.Solution.Start(Grasshopper2.Doc.SolutionMode.Default);
    }
}
