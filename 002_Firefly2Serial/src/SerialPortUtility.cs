namespace Firefly2.Serial;

/// <summary>
/// Helpers shared by serial-port plugins: baud-rate validation and
/// human-readable diagnostics for the common "port not found / in use /
/// permission denied" failures that otherwise surface as raw exceptions.
/// </summary>
public static class SerialPortUtility
{
	/// <summary>
	/// Plausible range for user-entered baud rates.
	/// </summary>
	public const int MinBaudRate = 1200;
	public const int MaxBaudRate = 1000000;
	/// <summary>
	/// Both bounds are inclusive, so 1200 and 1000000 are valid.
	/// </summary>
	public static bool IsValidBaudRate(int baud) => baud >= MinBaudRate && baud <= MaxBaudRate;
	/// <summary>
	/// Turns the text-entry two-character escape sequences
	/// (<c>\r</c>, <c>\n</c>, <c>\t</c> typed literally as backslash + letter)
	/// into the actual control characters before presets are sent.
	/// </summary>
	public static string Unescape(string? text) => (text ?? string.Empty)
		.Replace("\\r", "\r")
		.Replace("\\n", "\n")
		.Replace("\\t", "\t");
	/// <summary>
	/// Describes a serial-port open failure in terms of what the user can
	/// actually do about it, rather than exposing the raw exception messages.
	/// </summary>
	public static string DescribeOpenError(string port, Exception ex) => ex switch
	{
		FileNotFoundException => $"Serial port '{port}' was not found. Check that the device is connected and that you selected the correct port.",
		UnauthorizedAccessException => $"Serial port '{port}' is in use or access was denied. Close any other program using it (for example the Arduino Serial Monitor) and try again.",
		ArgumentException => $"'{port}' is not a valid serial port name.",
		InvalidOperationException => ex.Message,
		_ => $"Could not open serial port '{port}': {ex.Message}"
	};
}
