using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using System.Xml.Linq;

namespace Firefly2.Serial;

/// <summary>
/// Enriches serial port names with the USB product name of the attached
/// device, so the plugin lists show e.g. "COM5 (Arduino Leonardo)" or
/// "ttyACM0 (Pico)" instead of an opaque port name. On Windows the built-in
/// VID/PID table takes precedence over the driver's device name; on macOS
/// the USB product name is used. Ports without a known name keep their
/// plain name. Best-effort on every platform: any failure degrades to the
/// plain port name.
/// </summary>
public static class SerialPortInfo
{
    /// <summary>
    /// Serial port names with USB device names appended, where known.
    /// </summary>
    public static string[] GetPortDisplayNames()
    {
        var ports = SerialConnectionManager.GetPortNames();
        Dictionary<string, string>? names = null;
        try
        {
            if (OperatingSystem.IsMacOS()) names = GetMacUsbProductNames();
            else if (OperatingSystem.IsWindows()) names = GetWindowsUsbProductNames();
        }
        catch
        {
        }
        // Without any names, the plain list is returned unchanged.
        if (names is null || names.Count == 0) return ports;

        var display = new string[ports.Length];
        for (var i = 0; i < ports.Length; i++)
            display[i] = names.TryGetValue(ports[i], out var name) ? $"{ports[i]} ({name})" : ports[i];
        return display;
    }

    /// <summary>Strips an enriched display suffix back to the plain port name.</summary>
    public static string StripDisplaySuffix(string? portName)
    {
        if (string.IsNullOrEmpty(portName)) return portName!;
        var suffix = portName.IndexOf(" (", StringComparison.Ordinal);
        // Requires both " (" after the first character and a closing ")". Names such as "(COM5)"
        // or "COM5 (x" pass through unchanged.
        if (suffix <= 0 || !portName.EndsWith(")", StringComparison.Ordinal)) return portName;
        return portName[..suffix];
    }

    [SupportedOSPlatform("windows")]
    private static Dictionary<string, string> GetWindowsUsbProductNames()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%)'");
        foreach (var device in searcher.Get())
        {
            if (device["Name"] is not string deviceName) continue;
            // LastIndexOf is used so a device name that itself contains parentheses, such as "USB
            // Serial (CDC) (COM7)", still yields COM7.
            var comPosition = deviceName.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase);
            var closeParen = comPosition < 0 ? -1 : deviceName.IndexOf(')', comPosition);
            if (comPosition < 0 || closeParen < 0) continue;
            var portName = deviceName.Substring(comPosition + 1, closeParen - comPosition - 1);
            var genericName = deviceName[..comPosition].Trim();
            // Well-known USB boards (Uno/Mega R3) report a generic driver
            // name; the VID/PID identifies them precisely.
            var name = UsbBoardNames.LookupFromDeviceId(device["PNPDeviceID"] as string) ?? genericName;
            // An entry with no name text before "(COM" and no table match is skipped, leaving that
            // port plain.
            if (name.Length > 0) names[portName] = name;
        }
        return names;
    }

    private static Dictionary<string, string> GetMacUsbProductNames()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var startInfo = new ProcessStartInfo("/usr/sbin/ioreg", "-c IOSerialBSDClient -r -t -l -a")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = Process.Start(startInfo);
        if (process is null) return names;
        // Standard output is read to the end before waiting, so a full pipe cannot stall ioreg and
        // turn a large listing into a timeout.
        var xml = process.StandardOutput.ReadToEnd();
        // Waits up to 3000 ms. On timeout the process is killed and no names are returned.
        if (!process.WaitForExit(3000))
        {
            try { process.Kill(); } catch { }
            return names;
        }
        if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(xml)) return names;

        var root = XDocument.Parse(xml).Root;
        if (root is null) return names;
        foreach (var element in root.Elements()) Walk(element, null, names);
        return names;
    }

    // ioreg -a emits an XML property list: the root <array> holds a tree of
    // <dict> elements (IORegistryEntryChildren) whose key/value pairs include
    // the device path (IOCalloutDevice) and the USB product name. The USB
    // product name arrives either directly on the serial port entry or on a
    // parent entry, so the most recent one seen in the tree is remembered
    // while walking children and attached to any port found below it.
    private static void Walk(XElement element, string? productName, Dictionary<string, string> names)
    {
        switch (element.Name.LocalName)
        {
            case "array":
                foreach (var child in element.Elements()) Walk(child, productName, names);
                return;
            case "dict":
                break;
            default:
                return;
        }

        string? callout = null;
        var children = new List<XElement>();
        XElement? lastKey = null;
        foreach (var child in element.Elements())
        {
            if (child.Name.LocalName == "key")
            {
                lastKey = child;
                continue;
            }
            // Each value element pairs with the key element just before it. lastKey is cleared
            // after the value so a stray element is not read under an old key.
            switch (lastKey?.Value)
            {
                case "USB Product Name" or "kUSBProductString":
                    // The product name is updated only locally for this dict and its descendants.
                    // Siblings keep the name they inherited.
                    if (child.Name.LocalName == "string") productName = child.Value.Trim();
                    break;
                case "IOCalloutDevice":
                    if (child.Name.LocalName == "string") callout = child.Value;
                    break;
                case "IORegistryEntryChildren":
                    children.Add(child);
                    break;
            }
            lastKey = null;
        }
        if (callout is not null && !string.IsNullOrWhiteSpace(productName))
        {
            // Keyed by the full callout path such as /dev/cu.usbmodem101, which is the form
            // GetPortNames reports on macOS.
            names[callout] = productName;
        }
        foreach (var child in children) Walk(child, productName, names);
    }
}
