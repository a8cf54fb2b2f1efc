using System.Globalization;
using System.Text.RegularExpressions;

namespace Firefly2.Serial;

/// <summary>
/// Friendly names for well-known USB boards, keyed by vendor/product ID.
/// </summary>
/// <remarks>
/// <para>USB product strings are the driver's responsibility and are often not
/// what users expect; this table supplies a recognisable board name for the
/// listed vendor/product IDs.</para>
/// </remarks>
public static class UsbBoardNames
{
    /// <summary>
    /// Keys are (vendor, product) pairs. Several pairs may map to the same name.
    /// </summary>
    private static readonly Dictionary<(int Vid, int Pid), string> Names = new()
    {
        // Uno
        [(0x2341, 0x0043)] = "Arduino Uno",
        [(0x2A03, 0x0043)] = "Arduino Uno",
        [(0x2341, 0x0001)] = "Arduino Uno",
        [(0x2341, 0x0243)] = "Arduino Uno",
        [(0x2341, 0x1002)] = "Arduino Uno R4 WiFi",
        [(0x2341, 0x006D)] = "Arduino Uno R4 WiFi",
        [(0x2341, 0x0069)] = "Arduino Uno R4 Minima",
        [(0x2341, 0x0369)] = "Arduino Uno R4 Minima",
        // Mega 2560
        [(0x2341, 0x0042)] = "Arduino Mega 2560",
        [(0x2A03, 0x0042)] = "Arduino Mega 2560",
        [(0x2341, 0x0010)] = "Arduino Mega 2560",
        [(0x2341, 0x0242)] = "Arduino Mega 2560",
        // Mega ADK
        [(0x2341, 0x0044)] = "Arduino Mega ADK",
        [(0x2A03, 0x0044)] = "Arduino Mega ADK",
        [(0x2341, 0x003F)] = "Arduino Mega ADK",
        // Leonardo
        [(0x2341, 0x8036)] = "Arduino Leonardo",
        [(0x2A03, 0x8036)] = "Arduino Leonardo",
        [(0x2341, 0x0036)] = "Arduino Leonardo",
        // Micro
        [(0x2341, 0x8037)] = "Arduino Micro",
        [(0x2A03, 0x8037)] = "Arduino Micro",
        [(0x2341, 0x0037)] = "Arduino Micro",
        // Due
        [(0x2341, 0x003D)] = "Arduino Due (Programming Port)",
        [(0x2A03, 0x003D)] = "Arduino Due (Programming Port)",
        [(0x2341, 0x003E)] = "Arduino Due (Native Port)",
        [(0x2A03, 0x003E)] = "Arduino Due (Native Port)",
        // Yún
        [(0x2341, 0x8041)] = "Arduino Yún",
        [(0x2A03, 0x8041)] = "Arduino Yún",
        [(0x2341, 0x0041)] = "Arduino Yún",
        // Uno WiFi Rev2
        [(0x2A03, 0x0057)] = "Arduino Uno WiFi",
        // Nano R4
        [(0x2341, 0x0074)] = "Arduino Nano R4",
        [(0x2341, 0x0374)] = "Arduino Nano R4",
        // Raspberry Pi Pico
        [(0x2E8A, 0x000A)] = "Raspberry Pi Pico",
    };

    /// <summary>The known name for a vendor/product ID pair, or null if unknown.</summary>
    public static string? Lookup(int vid, int pid)
    {
        return Names.TryGetValue((vid, pid), out var name) ? name : null;
    }

    /// <summary>
    /// The known name for a Windows PnP device ID (e.g.
    /// <c>USB\VID_2A03&amp;PID_0043\442323735353515061D0</c>), or null.
    /// </summary>
    public static string? LookupFromDeviceId(string? pnpDeviceId)
    {
        if (!TryParseVidPid(pnpDeviceId, out var vid, out var pid)) return null;
        return Lookup(vid, pid);
    }

    public static bool TryParseVidPid(string? pnpDeviceId, out int vid, out int pid)
    {
        vid = pid = 0;
        if (string.IsNullOrEmpty(pnpDeviceId)) return false;
        // The lazy ".*?" takes the first PID that follows the first VID. Exactly four hex digits
        // are required in each.
        var match = Regex.Match(pnpDeviceId, @"VID_([0-9A-Fa-f]{4}).*?PID_([0-9A-Fa-f]{4})");
        if (!match.Success) return false;
        // The capture groups are guaranteed to hold four hex digits, so parsing cannot fail. The
        // value is at most 0xFFFF.
        vid = int.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        pid = int.Parse(match.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return true;
    }
}
