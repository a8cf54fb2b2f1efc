using System;
using System.Collections.Generic;

namespace Firefly2.Serial.Firmata2
{
    /// <summary>
    /// A single tuple from Query Capabilities: which modes a physical pin (or Stepper slot) can run
    /// in, plus optional per-mode resolution hints.
    /// </summary>
    public sealed class CapabilityEntry
    {
        /// <summary>
        /// These defaults apply only when a tuple gives no explicit resolution for the mode.
        /// </summary>
        private const int DefaultAnalogInBits = 10;
        private const int DefaultPwmBits = 8;
        private const int DefaultDacBits = 12;
        private const int DefaultToneMaxHz = 20000;

        private readonly IReadOnlyDictionary<string, int> _resolutions;

        public CapabilityEntry(string name, IReadOnlyList<string> modes, IReadOnlyDictionary<string, int> resolutions)
        {
            // Nulls become empty values, so Name and Modes are never null and lookups need no null
            // checks.
            Name = name ?? string.Empty;
            Modes = modes ?? Array.Empty<string>();
            _resolutions = resolutions ?? new Dictionary<string, int>();
        }

        /// <summary>The pin/Stepper token (`d3`, `s1`).</summary>
        public string Name { get; }

        /// <summary>The token as shown to the user; see Firmata2Messages.DisplayTarget.</summary>
        public string DisplayName
        { get { return Firmata2Messages.DisplayTarget(Name); } }

        /// <summary>The modes this pin or slot supports.</summary>
        public IReadOnlyList<string> Modes { get; }

        /// <summary>A Stepper slot rather than a GPIO.</summary>
        public bool IsMotorSlot
        { get { return Supports("stepper"); } }

        /// <summary>True if this pin can run <paramref name="mode"/>.</summary>
        public bool Supports(string mode)
        {
            for (var i = 0; i < Modes.Count; i++)
            {
                // Ordinal comparison is case-sensitive. A tuple listing "PWM" does not match
                // "pwm", and the modes parsed from tuples are not lowercased.
                if (string.Equals(Modes[i], mode, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The resolution in bits for a mode. An explicit value wins; otherwise the default for the
        /// mode; any other mode defaults to 1.
        /// </summary>
        public int ResolutionBits(string mode)
        {
            int bits;
            // A value from the tuple beats the built-in default, even for modes outside the switch
            // below.
            if (_resolutions.TryGetValue(mode, out bits))
            {
                return bits;
            }

            switch (mode)
            {
                case "ain": return DefaultAnalogInBits;
                case "pwm": return DefaultPwmBits;
                case "dac": return DefaultDacBits;
                default: return 1;
            }
        }

        /// <summary>
        /// The largest legal value for this mode: servo 180, tone 20000, din/dout 1,
        /// otherwise (2^res)−1.
        /// </summary>
        public int MaxValue(string mode)
        {
            switch (mode)
            {
                case "servo": return 180;
                case "tone": return DefaultToneMaxHz;
                case "din":
                case "dout": return 1;
                // The maximum is 2^bits − 1. For example, ain at 10 bits gives 1023, pwm at 8
                // gives 255, dac at 12 gives 4095, and an unlisted mode at 1 bit gives 1.
                default: return (1 << ResolutionBits(mode)) - 1;
            }
        }

        /// <summary>
        /// Parses one tuple; the first token is the pin/slot name, the rest are `key=value`.
        /// Returns null if there isn’t a name or no modes are listed.
        /// </summary>
        public static CapabilityEntry FromTokens(IReadOnlyList<string> tokens)
        {
            // A usable tuple needs a name plus at least one more token.
            if (tokens == null || tokens.Count < 2)
            {
                return null;
            }

            var name = tokens[0];
            string[] modes = null;
            var resolutions = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = 1; i < tokens.Count; i++)
            {
                string key;
                string value;
                // Tokens that are not key=value are skipped, not rejected.
                if (!Firmata2Protocol.TryParseKeyValue(tokens[i], out key, out value))
                {
                    continue;
                }
                if (key == "modes")
                {
                    // If "modes" appears more than once, the last one replaces the earlier ones.
                    // Empty items from doubled commas are dropped.
                    modes = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    continue;
                }
                int parsed;
                // Every other key with an integer value is kept as a resolution under its own
                // name. A repeated key keeps the last value, and values that are not integers are
                // ignored.
                if (Firmata2Protocol.TryParseInt(value, out parsed))
                {
                    resolutions[key] = parsed;
                }
            }

            // A tuple without a name or without modes is treated as absent, so callers must handle
            // null.
            if (name.Length == 0 || modes == null || modes.Length == 0)
            {
                return null;
            }

            return new CapabilityEntry(name, modes, resolutions);
        }
    }
}
