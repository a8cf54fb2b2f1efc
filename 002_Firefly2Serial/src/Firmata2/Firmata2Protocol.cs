using System;
using System.Globalization;

namespace Firefly2.Serial.Firmata2
{
    /// <summary>
    /// Protocol constants and low-level parsing helpers.
    ///
    /// Naming convention (deliberately not interchangeable):
    ///
    ///     target    what you address — a pin (d13, a0, dac0) or a motor (m0).
    ///     mode      what something is configured as (din, pwm, stepper).
    ///     pin       one specific physical board line (d13, m0.step) — the
    ///               user-facing word; never use it for a motor.
    ///
    /// Never use "function" and "role" for these distinctions — those names
    /// are reserved for our own concepts (a component's purpose, a
    /// connection's direction).
    /// </summary>
    public static class Firmata2Protocol
    {
        /// <summary>Firmata2 runs at 115,200 baud.</summary>
        public const int BaudRate = 115200;

        /// <summary>The protocol version spoken by this host build.</summary>
        public const int ProtocolVersion = 2;

        /// <summary>The firmware identity accepted by this host build.</summary>
        public const string FirmwareName = "firefly2";

        /// <summary>Newest firmware release the components recommend to users.</summary>
        public const string LatestFirmwareVersion = "2.0.0";

        /// <summary>The board's floor for any <c>every</c>/<c>delta</c> interval this host sends.</summary>
        public const int MinReportIntervalMs = 10;

        /// <summary>The firmware's line-length cap.</summary>
        public const int MaxLineLength = 256;

        /// <summary>
        /// Split a line into tokens on spaces, dropping empty entries.
        /// </summary>
        public static string[] Tokenize(string line)
        {
            // Only the space character splits. Tabs stay inside tokens.
            return line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Split a <c>key=value</c> token at its first <c>=</c>. Returns false (leaving outputs empty) when there is no <c>=</c> or the key would be empty.</summary>
        public static bool TryParseKeyValue(string token, out string key, out string value)
        {
            key = string.Empty;
            value = string.Empty;

            var separator = token.IndexOf('=');
            // Because the check is separator <= 0, both a token with no '=' and a token like "=5"
            // with an empty key are rejected.
            if (separator <= 0)
            {
                return false;
            }

            key = token.Substring(0, separator);
            // The value may be empty, e.g. "speed=" gives key "speed" and an empty value.
            value = token.Substring(separator + 1);
            return true;
        }

        public static bool TryParseInt(string token, out int value)
        {
            // Only a leading sign is allowed: no surrounding whitespace, thousands separators or
            // decimals. The invariant culture keeps parsing independent of the machine locale.
            return int.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryParseLong(string token, out long value)
        {
            return long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        public static string Format(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Dotted-decimal comparison; missing or unparsable parts count as 0.
        /// </summary>
        public static int CompareVersions(string left, string right)
        {
            // Example: "2.0" against "2.0.1" compares 0 with 1 in the third part and returns -1.
            // "2.x" equals "2.0".
            var leftParts = (left ?? string.Empty).Split('.');
            var rightParts = (right ?? string.Empty).Split('.');
            var count = Math.Max(leftParts.Length, rightParts.Length);

            for (var i = 0; i < count; i++)
            {
                var leftValue = i < leftParts.Length && TryParseInt(leftParts[i], out var parsedLeft) ? parsedLeft : 0;
                var rightValue = i < rightParts.Length && TryParseInt(rightParts[i], out var parsedRight) ? parsedRight : 0;

                if (leftValue != rightValue)
                {
                    return leftValue.CompareTo(rightValue);
                }
            }

            return 0;
        }
    }
}
