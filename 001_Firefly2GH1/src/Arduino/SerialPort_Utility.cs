using System;
using Grasshopper.Kernel;
using Firefly2.Serial;
using Firefly2.GH1.Properties;

namespace Firefly2.GH1.Arduino
{
/// <summary>
/// Grasshopper-facing validation helpers for serial port components. The plain serial
/// helpers (SerialPortUtility) live in the Firefly2.Serial project.
/// </summary>
public static class SerialPort_Utility
{
public static bool IsValidPortName(string port, GH_Component owner)
{
if (port == null)
{
owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Resources.PortNameNull_String);
return false;
}
// A null and an empty name each give a distinct error message; any other text passes, even
// whitespace.
if (port.Length == 0)
{
owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Resources.PortNameEmpty_String);
return false;
}
return true;
}

public static bool IsValidBaudRate(int baud, GH_Component owner)
{
if (!SerialPortUtility.IsValidBaudRate(baud))
{
owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
string.Format(Resources.ArgumentOutOfRange_Bounds_Lower_Upper,
SerialPortUtility.MinBaudRate, SerialPortUtility.MaxBaudRate));
return false;
}
return true;
}

/// <summary>
/// Delegates to the shared <see cref="SerialPortUtility.DescribeOpenError"/>.
/// </summary>
public static string DescribeOpenError(string port, Exception ex)
{
return SerialPortUtility.DescribeOpenError(port, ex);
}
}
}
