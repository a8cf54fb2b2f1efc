namespace Firefly2.Serial;

/// <summary>
/// Where the FireflyOutputs sketch expects its nine pins in a protocol line
/// (and the order the Arduino component's publish values appear in, pins
/// 13 down to 3 skipping 4 and 7), and which of those pins are used for PWM.
/// </summary>
public static class UnoWritePins
{
    /// <summary>
    /// The order is part of the wire protocol: index i of a line from BuildLine drives PinOrder[i].
    /// Reordering this array moves outputs to different pins.
    /// </summary>
    public static readonly int[] PinOrder = { 13, 12, 11, 10, 9, 8, 6, 5, 3 };

    /// <summary>
    /// The UI display order (ascending pin number), used for plugin property
    /// order only — the wire format is always <see cref="PinOrder"/>.
    /// </summary>
    public static readonly int[] DisplayOrder = { 3, 5, 6, 8, 9, 10, 11, 12, 13 };

    /// <summary>
    /// Only these pins of the nine get PWM. Pins 9 and 10 are listed in PinOrder but not here.
    /// </summary>
    public static bool SupportsPwm(int pin) => pin is 3 or 5 or 6 or 11;
}
