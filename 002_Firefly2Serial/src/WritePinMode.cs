namespace Firefly2.Serial;

/// <summary>
/// Kinds of pin write available, with None meaning no write mode.
/// </summary>
public enum WritePinMode
{
    None,
    Digital,
    Pwm,
    Servo,
    Dac
}
