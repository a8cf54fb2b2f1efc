using System.Text;

namespace Firefly2.Serial;

/// <summary>
/// Encodes the Arduino component's publish values into the line-based
/// protocol understood by the FireflyOutputs sketch: digital -> 10000+state,
/// PWM -> 20000+duty, servo -> 30000+angle, DAC -> 40000+value. A negative
/// value produces no encoded value, which the sketch ignores (leaving that
/// pin untouched). No trailing decimals (e.g. "20255", "30090", "44095");
/// values are clamped to each pin type's valid range.
/// </summary>
public static class FirmataWriteEncoder
{
    /// <summary>The valid input range for a <see cref="WritePinMode"/>.</summary>
    public static (int Min, int Max) Range(WritePinMode mode) => mode switch
    {
        WritePinMode.Digital => (0, 1),
        WritePinMode.Pwm => (0, 255),
        WritePinMode.Servo => (0, 180),
        WritePinMode.Dac => (0, 4095),
        _ => (0, 0)
    };
    /// <summary>
    /// Encodes one value. Returns 0 when the pin is Off (mode None) or the
    /// value is negative, since the sketch ignores 0.
    /// </summary>
    public static int Encode(int value, WritePinMode mode)
    {
        if (mode == WritePinMode.None || value < 0)
            return 0;
        var (min, max) = Range(mode);
        // The enum value selects the ten-thousands digit, so Pwm 300 clamps to 255 and encodes as
        // 20255. Because each range tops out at 4095, the type digit can never be carried into.
        return (int)mode * 10000 + Math.Clamp(value, min, max);
    }
    /// <summary>
    /// Human-readable description of an encoded value, used to echo it back
    /// to devices that do not report their own echo.
    /// </summary>
    public static string? Describe(int value, WritePinMode mode, int pin)
    {
        if (mode == WritePinMode.None || value < 0)
            return null;
        var (min, max) = Range(mode);
        // Clamped the same way as Encode, so the echoed text matches what was actually sent.
        var clamped = Math.Clamp(value, min, max);
        return mode switch
        {
            WritePinMode.Digital => $"Digital {(clamped == 1 ? "HIGH" : "LOW")} on Pin {pin}",
            WritePinMode.Pwm => $"PWM {clamped} on Pin {pin}",
            WritePinMode.Servo => $"Servo {clamped}° on Pin {pin}",
            WritePinMode.Dac => $"DAC {clamped} on Pin {pin}",
            _ => null
        };
    }
    /// <summary>
    /// Joins encoded values into one comma-separated protocol line (with a
    /// trailing newline), ready to write to the serial port.
    /// </summary>
    public static string BuildLine(IReadOnlyList<int> encodedValues)
    {
        // Six characters per value covers a five-digit code plus its comma. Plus two leaves room
        // for the newline.
        var sb = new StringBuilder(encodedValues.Count * 6 + 2);
        for (int i = 0; i < encodedValues.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(encodedValues[i]);
        }
        sb.Append('\n');
        return sb.ToString();
    }
}
