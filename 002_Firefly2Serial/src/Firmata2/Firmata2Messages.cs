/*
 * Turns board replies and capability rows into the sentences users read. The adjusted-value
 * describers tokenize the original command line again and compare its key=value integers with
 * those in the reply, naming only the pairs whose numbers differ. The rejected-value describers
 * choose a sentence from the last reply argument, used as a slug. Target names reach sentences
 * through DescribeTarget (lowercase, for inside a sentence) or DisplayTarget (title form). When
 * nothing can be matched, the raw reply line is shown instead.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Firefly2.Serial.Firmata2
{
    /// <summary>
    /// Everything user-visible the Firmata2 components say about the board:
    /// capability descriptions, rejected-value messages, and the
    /// reports/warnings written to the output strings.
    ///
    /// One place on purpose — these strings are what users actually read, and
    /// the protocol's error slugs must never leak out in raw form.
    /// </summary>
    public static class Firmata2Messages
    {
        /// <summary>
        /// "The <paramref name="role"/> on &lt;target&gt; was clamped to &lt;n&gt;&lt;unit&gt;".
        /// </summary>
        public static string DescribeAdjustedValues(PendingCommand command, string role, string unit)
        {
            var reply = command.Reply;
            // Reply is null while the command is pending, and also for an orphaned command, whose
            // reply is never set.
            if (reply == null)
            {
                return "The board adjusted a value.";
            }

            // skipFirst drops the command's verb. Reply arguments already exclude both status and
            // verb. Example: command "set d9=300" and reply "wrn set d9=255" give requested (d9,
            // 300) and reported (d9, 255).
            var requested = ParsePairs(Firmata2Protocol.Tokenize(command.CommandLine), skipFirst: true);
            var reported = ParsePairs(reply.Arguments, skipFirst: false);

            var adjusted = new List<KeyValuePair<string, int>>();
            foreach (var pair in reported)
            {
                foreach (var request in requested)
                {
                    if (request.Key == pair.Key && request.Value != pair.Value)
                    {
                        // The break records each reported pair at most once. A reported key the
                        // command never asked for is ignored.
                        adjusted.Add(pair);
                        break;
                    }
                }
            }

            if (adjusted.Count == 0)
            {
                // Nothing differed numerically, so the raw line is the only detail available.
                return "The board adjusted a value: " + reply.Raw;
            }

            if (adjusted.Count == 1)
            {
                // Continuing the example with role "duty" and unit "" gives "The duty on pin 9 was
                // clamped to 255.".
                return $"The {role} on {DescribeTarget(adjusted[0].Key)} was clamped to {adjusted[0].Value}{unit}.";
            }

            var builder = new StringBuilder("Values were clamped: ");
            for (var i = 0; i < adjusted.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(", ");
                }
                builder.Append($"{role} on {DescribeTarget(adjusted[i].Key)} → {adjusted[i].Value}{unit}");
            }
            return builder.Append('.').ToString();
        }

        public static string DescribeAdjustedBeep(PendingCommand command)
        {
            var reply = command.Reply;
            // The method expects the reply arguments to be [pin, frequency]. Example: "wrn beep d8
            // 5000" gives "The tone on pin 8 was clamped to 5000 Hz.".
            if (reply == null || reply.Arguments.Count < 2)
            {
                return "The board adjusted the tone.";
            }

            return $"The tone on {DescribeTarget(reply.Arguments[0])} was clamped to {reply.Arguments[1]} Hz.";
        }

        /// <summary>
        /// Lists the <c>key=value</c> pairs of a cfg reply that differ from what
        /// the command asked for.
        /// </summary>
        public static string DescribeAdjustedConfig(PendingCommand command)
        {
            var reply = command.Reply;
            if (reply == null || reply.Arguments.Count == 0)
            {
                return "The board adjusted the configuration.";
            }

            // Target and mode tokens have no '=', and values such as step=d2 are not integers, so
            // ParsePairs drops them. Only numeric settings are compared.
            var requested = ParsePairs(Firmata2Protocol.Tokenize(command.CommandLine), skipFirst: true);
            var reported = ParsePairs(reply.Arguments, skipFirst: false);

            var adjusted = new List<string>();
            foreach (var pair in reported)
            {
                foreach (var request in requested)
                {
                    if (request.Key == pair.Key && request.Value != pair.Value)
                    {
                        // Example: requested speed=5000 and reply "wrn cfg m0 speed=4000" give
                        // "speed to 4000 (requested 5000)".
                        adjusted.Add($"{pair.Key} to {pair.Value} (requested {request.Value})");
                        break;
                    }
                }
            }

            if (adjusted.Count == 0)
            {
                return "The board adjusted the configuration: " + reply.Raw;
            }

            // Arguments[0] is taken as the target; the check above ensures it exists.
            return $"The board limited {DescribeTarget(reply.Arguments[0])}: {string.Join(", ", adjusted)}.";
        }

        public static string DescribeRejectedConfig(ReplyMessage reply, string role)
        {
            var target = reply.Arguments.Count > 0 ? reply.Arguments[0] : string.Empty;
            // With a single argument, the target and the slug are the same token. With none, both
            // are empty and the default sentence is used.
            var slug = reply.Arguments.Count > 0 ? reply.Arguments[reply.Arguments.Count - 1] : string.Empty;

            switch (slug)
            {
                case "unsupported":
                    return Capitalize(DescribeTarget(target)) + " does not support " + role + " control on this board.";
                case "unknown":
                    return Capitalize(DescribeTarget(target)) + " does not exist on this board.";
                case "noslots":
                    return $"The board has no free {role} slots left ({DescribeTarget(target)}).";
                case "claimed":
                    return Capitalize(DescribeTarget(target)) + " is already in use by a motor on the board.";
                default:
                    return "The board rejected the configuration: " + reply.Raw;
            }
        }

        public static string DescribeRejectedSet(ReplyMessage reply)
        {
            var target = reply.Arguments.Count > 0 ? reply.Arguments[0] : string.Empty;
            var slug = reply.Arguments.Count > 0 ? reply.Arguments[reply.Arguments.Count - 1] : string.Empty;

            // Only the "unconfigured" slug gets its own sentence; every other rejection shows the
            // raw reply line.
            if (slug == "unconfigured")
            {
                return Capitalize(DescribeTarget(target)) + " is not configured on the board (it may have just restarted — this usually heals itself).";
            }

            return "The board rejected the value: " + reply.Raw;
        }

        public static string DescribeCapability(CapabilityEntry entry)
        {
            var modes = new StringBuilder();
            foreach (var mode in entry.Modes)
            {
                if (modes.Length > 0)
                {
                    modes.Append(", ");
                }
                modes.Append(DescribeMode(entry, mode));
            }

            // Modes are joined with ", " in the order the entry lists them.
            return entry.DisplayName + ": " + modes;
        }

        private static string DescribeMode(CapabilityEntry entry, string mode)
        {
            // Mode strings must match exactly. An unknown mode is shown as it stands, so a new
            // firmware mode still appears.
            switch (mode)
            {
                case "din": return "Digital In";
                case "dout": return "Digital Out";
                case "ain": return $"Analog In ({entry.ResolutionBits(mode)}-bit, 0-{entry.MaxValue(mode)})";
                case "pwm": return $"PWM ({entry.ResolutionBits(mode)}-bit, 0-{entry.MaxValue(mode)})";
                case "servo": return "Servo (0-180°)";
                case "tone": return $"Tone (0-{entry.MaxValue(mode)} Hz)";
                case "dac": return $"DAC ({entry.ResolutionBits(mode)}-bit, 0-{entry.MaxValue(mode)})";
                case "stepper": return "Stepper Motor";
                default: return mode;
            }
        }

        /// <summary>
        /// "dac0" → "DAC 0", "d13" → "Digital Pin 13".
        /// </summary>
        public static string DisplayTarget(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "Unknown pin";
            }

            // The "dac" prefix is tested before the one-letter switch; otherwise "dac0" would fall
            // under 'd' as "Digital Pin ac0".
            if (name.StartsWith("dac", StringComparison.Ordinal))
            {
                return "DAC " + name.Substring(3);
            }

            // A one-character name has no number after its letter, so it is returned unchanged.
            if (name.Length < 2)
            {
                return name;
            }

            switch (name[0])
            {
                case 'd': return "Digital Pin " + name.Substring(1);
                case 'a': return "Analog Pin " + name.Substring(1);
                case 'm': return "Motor " + name.Substring(1);
                default: return name;
            }
        }

        /// <summary>The user-facing form of a target name (<c>d13</c> → "pin 13"), which never shows the board's own slugs.</summary>
        public static string DescribeTarget(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "a pin";
            }

            // Same ordering as in DisplayTarget, so "dac0" is not read as pin "ac0".
            if (name.StartsWith("dac", StringComparison.Ordinal))
            {
                return "DAC " + name.Substring(3);
            }

            if (name.Length < 2)
            {
                return name;
            }

            switch (name[0])
            {
                case 'd': return "pin " + name.Substring(1);
                case 'a': return "analog pin " + name.Substring(1);
                case 'm': return "motor " + name.Substring(1);
                default: return name;
            }
        }

        private static string Capitalize(string text)
        {
            // Used where DescribeTarget begins a sentence. Example: "pin 13" becomes "Pin 13".
            return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        private static List<KeyValuePair<string, int>> ParsePairs(IReadOnlyList<string> tokens, bool skipFirst)
        {
            var result = new List<KeyValuePair<string, int>>();
            // Keeps, in order, only tokens that split at '=' with a non-empty key and an integer
            // value within int range. Everything else is dropped without error.
            for (var i = skipFirst ? 1 : 0; i < tokens.Count; i++)
            {
                if (Firmata2Protocol.TryParseKeyValue(tokens[i], out var key, out var rawValue)
                    && Firmata2Protocol.TryParseInt(rawValue, out var value))
                {
                    result.Add(new KeyValuePair<string, int>(key, value));
                }
            }

            return result;
        }
    }
}
