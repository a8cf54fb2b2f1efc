namespace Firefly2.GH1.Properties;

/// <summary>
/// Message texts of the serial port checks (SerialPort_Utility).
/// </summary>
internal static class Resources
{
    public static string PortNameNull_String => "No serial port name was given.";
    public static string PortNameEmpty_String => "The serial port name is empty.";
    /// <summary>Composite format: {0} is the lowest and {1} the highest baud rate accepted.</summary>
    public static string ArgumentOutOfRange_Bounds_Lower_Upper => "The baud rate must lie between {0} and {1}.";
}
