using System;
using System.Collections.Generic;
using System.Linq;

namespace Firefly2.Serial.Firmata2
{
    /// <summary>The board's identity reply: firmware, protocol version, board, MCU and supply volts.</summary>
    public sealed class BoardIdentity
    {
        public BoardIdentity(string firmware, string version, string board, string mcu, double? volts)
        {
            Firmware = firmware ?? string.Empty;
            Version = version ?? string.Empty;
            Board = board ?? string.Empty;
            Mcu = mcu ?? string.Empty;
            Volts = volts;
            // MajorVersion is computed once from the normalized Version, so it is 0 when no
            // version was given.
            MajorVersion = ParseMajor(Version);
        }

        /// <summary>Firmware name — “firefly2” for this protocol.</summary>
        public string Firmware { get; }

        /// <summary>Protocol version string (“2.0.0”).</summary>
        public string Version { get; }

        /// <summary>The major version as a number, 0 if unparseable.</summary>
        public int MajorVersion { get; }

        /// <summary>Board token (“uno”, "leonardo", "unor4wifi", “esp32”, “pico”).</summary>
        public string Board { get; }

        /// <summary>Human name for the board — standard spelling for the known tokens,
        /// otherwise the token capitalised.</summary>
        public string DisplayName
        {
            get
            {
                // Matching is ordinal and case-sensitive, so "UNO" falls to the default branch and
                // shows as "UNO".
                switch (Board)
                {
                    case "uno": return "Arduino Uno";
                    case "due": return "Arduino Due";
                    case "leonardo": return "Arduino Leonardo";
                    case "mega": return "Arduino Mega 2560";
                    case "unor4": return "Arduino Uno R4";
                    case "unor4wifi": return "Arduino Uno R4 WiFi";
                    case "unor4minima": return "Arduino Uno R4 Minima";
                    case "yun": return "Arduino Yún";
                    case "esp32": return "ESP32";
                    case "pico": return "Raspberry Pi Pico";
                    case "picow": return "Raspberry Pi Pico W";
                    case "pico2": return "Raspberry Pi Pico 2";
                    // The "" case must come before the default branch, which reads Board[0].
                    case "": return "Unknown board";
                    default:
                        // Only the first character is uppercased. For example, "nano" becomes
                        // "Nano".
                        return char.ToUpperInvariant(Board[0]) + Board.Substring(1);
                }
            }
        }

        /// <summary>MCU token (“atmega328p”, “esp32-s3”, “rp2040”).</summary>
        public string Mcu { get; }

        /// <summary>The supply volts reported by the firmware, null if not reported.</summary>
        public double? Volts { get; }

        /// <summary>True when this is the protocol the host expects on the port.</summary>
        public bool IsCompatible
        { get { return string.Equals(Firmware, "firefly2", StringComparison.Ordinal) && MajorVersion == Firmata2Protocol.ProtocolVersion; } }

        public static BoardIdentity FromTokens(IEnumerable<string> tokens)
        {
            string firmware = string.Empty, version = string.Empty, board = string.Empty, mcu = string.Empty;
            double? volts = null;
            var any = false;
            // Tokens must not be null. Unknown keys and tokens that are not key=value are ignored.
            foreach (var token in tokens)
            {
                string key, value;
                if (!Firmata2Protocol.TryParseKeyValue(token, out key, out value))
                {
                    continue;
                }
                switch (key)
                {
                    // A repeated key keeps its last value.
                    case "fw": firmware = value; any = true; break;
                    case "ver": version = value; any = true; break;
                    case "board": board = value; any = true; break;
                    case "mcu": mcu = value; any = true; break;
                    case "volts":
                        double v;
                        // Volts are parsed with the invariant culture, so "3.3" works on any
                        // locale. A value that does not parse leaves volts null and does not count
                        // as a recognised field.
                        if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v))
                        {
                            volts = v;
                            any = true;
                        }
                        break;
                }
            }
            // The result is null only when no recognised field was found, so a reply with just
            // "fw=x" still yields an identity.
            return any ? new BoardIdentity(firmware, version, board, mcu, volts) : null;
        }

        /// <summary>The leading integer of a dotted protocol version (“2.0.0” → 2); 0 if none present.</summary>
        private static int ParseMajor(string version)
        {
            var end = 0;
            while (end < version.Length && version[end] >= '0' && version[end] <= '9') end++;
            int major;
            // If the digit run cannot be parsed as an integer, the result is 0.
            return end > 0 && Firmata2Protocol.TryParseInt(version.Substring(0, end), out major) ? major : 0;
        }
    }

    /// <summary>
    /// The pins to report, how often, and the change threshold (never negative).
    /// </summary>
    public sealed class ReportNeed
    {
        public ReportNeed(IReadOnlyList<string> pins, int everyMs, int delta = 0)
        {
            Pins = (pins ?? Array.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim().ToLowerInvariant()).ToArray();
            EveryMs = everyMs;
            // A negative threshold is clamped, so -5 becomes 0. Unlike ReportRequest, Delta is
            // never null here.
            Delta = Math.Max(0, delta);
        }

        public IReadOnlyList<string> Pins { get; }

        public int EveryMs { get; }

        public int Delta { get; }
    }
}
