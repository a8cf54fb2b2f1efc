/*
 * Builds each outbound command as one lowercase line of space-separated tokens, with no trailing
 * newline. Every public builder checks its names with RequireToken, then trims and lowercases them
 * with Normalize, and writes numbers through Firmata2Protocol.Format so they never depend on the
 * current culture. Several builders chain: ConfigureStepper checks its pins and then hands its
 * arguments to Configure.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Firefly2.Serial.Firmata2
{
    /// <summary>
    /// Builds the board's line-oriented commands.
    /// Tokens are called <c>target</c> and <c>mode</c> on the wire — not
    /// <c>function</c> and <c>role</c>; those names are reserved for our own concepts.
    /// </summary>
    public static class Firmata2Commands
    {
        /// <summary>
        /// Firmata2Session compares a finished command's CommandLine with Hello and
        /// QueryCapabilities by exact string equality to move its handshake forward, so changing
        /// either text also changes what it matches.
        /// </summary>
        public const string Hello = "hello";
        public const string QueryCapabilities = "caps?";
        public const string Reset = "reset";
        public const string ReportNone = "report none";

        /// <summary>
        /// Configure a target: <c>cfg &lt;target&gt; &lt;mode&gt; [args...]</c>.
        /// </summary>
        public static string Configure(string target, string mode, params string[] arguments)
        {
            RequireToken(target, nameof(target));
            RequireToken(mode, nameof(mode));

            // Example: Configure(" D13 ", "PWM") gives "cfg d13 pwm". The verb is fixed and the
            // target and mode are normalized before any arguments are added.
            var builder = new StringBuilder("cfg ").Append(Normalize(target)).Append(' ').Append(Normalize(mode));
            // A null params array is accepted and gives a command with no arguments. Null, empty
            // or whitespace arguments are skipped rather than rejected.
            if (arguments != null)
            {
                foreach (var argument in arguments)
                {
                    if (!string.IsNullOrWhiteSpace(argument))
                    {
                        builder.Append(' ').Append(Normalize(argument));
                    }
                }
            }

            return builder.ToString();
        }

        public static string ConfigureStepper(string motor, string stepPin, string dirPin, int speed, int acceleration)
        {
            // The pins are checked here because they go inside key=value arguments, which
            // Configure only normalizes. Configure itself checks the motor.
            RequireToken(stepPin, nameof(stepPin));
            RequireToken(dirPin, nameof(dirPin));

            // Example: ConfigureStepper("m0", "D2", "d3", 400, 200) gives "cfg m0 stepper step=d2
            // dir=d3 speed=400 accel=200".
            return Configure(motor, "stepper",
                "step=" + Normalize(stepPin),
                "dir=" + Normalize(dirPin),
                "speed=" + Firmata2Protocol.Format(speed),
                "accel=" + Firmata2Protocol.Format(acceleration));
        }

        /// <summary>
        /// Subscribe pins to periodic reports.
        /// </summary>
        public static string Report(IReadOnlyList<string> pins, int everyMs, int? delta = null)
        {
            // An empty list has no valid wire form, so stopping reports goes through ReportNone
            // instead.
            if (pins == null || pins.Count == 0)
            {
                throw new ArgumentException("A report subscription needs at least one pin; use ReportNone to stop reporting.", nameof(pins));
            }

            var builder = new StringBuilder("report ");
            for (var i = 0; i < pins.Count; i++)
            {
                // A bad pin throws partway through the loop, so no partial command is returned.
                RequireToken(pins[i], nameof(pins));
                if (i > 0)
                {
                    builder.Append(',');
                }
                builder.Append(Normalize(pins[i]));
            }

            // Example: pins ["d2", "A0"], everyMs 50, delta 5 give "report d2,a0 every 50 delta
            // 5". With delta null the " delta" part is left out entirely.
            builder.Append(" every ").Append(Firmata2Protocol.Format(everyMs));
            if (delta.HasValue)
            {
                builder.Append(" delta ").Append(Firmata2Protocol.Format(delta.Value));
            }

            return builder.ToString();
        }

        public static string Set(IReadOnlyList<KeyValuePair<string, int>> values)
        {
            if (values == null || values.Count == 0)
            {
                throw new ArgumentException("A set command needs at least one pin=value pair.", nameof(values));
            }

            var builder = new StringBuilder("set");
            for (var i = 0; i < values.Count; i++)
            {
                // Pairs are written in list order, and duplicate keys are passed through
                // unchanged. Example: [("d13", 1), ("a0", 512)] gives "set d13=1 a0=512".
                RequireToken(values[i].Key, nameof(values));
                builder.Append(' ').Append(Normalize(values[i].Key)).Append('=').Append(Firmata2Protocol.Format(values[i].Value));
            }
            return builder.ToString();
        }

        public static string Beep(string pin, int freq, int durationMs)
        {
            RequireToken(pin, nameof(pin));
            // Example: Beep("d8", 440, 200) gives "beep d8 440 200".
            return "beep " + Normalize(pin) + " " + Firmata2Protocol.Format(freq) + " " + Firmata2Protocol.Format(durationMs);
        }

        public static string Move(string motor, long steps)
        {
            RequireToken(motor, nameof(motor));
            // Steps are a long and keep their sign. Example: Move("m0", -200) gives "move m0
            // -200".
            return "move " + Normalize(motor) + " " + Firmata2Protocol.Format(steps);
        }

        public static string MoveTo(string motor, long position)
        {
            RequireToken(motor, nameof(motor));
            return "moveto " + Normalize(motor) + " " + Firmata2Protocol.Format(position);
        }

        public static string Stop(string motor)
        {
            RequireToken(motor, nameof(motor));
            return "stop " + Normalize(motor);
        }

        public static string Zero(string motor)
        {
            RequireToken(motor, nameof(motor));
            return "zero " + Normalize(motor);
        }

        private static string Normalize(string token)
        {
            // Uses invariant-culture lowercasing, so the same input gives the same token on every
            // machine. Callers must pass a non-null token.
            return token.Trim().ToLowerInvariant();
        }

        private static void RequireToken(string token, string parameter)
        {
            // Rejects null, empty and whitespace-only tokens before Normalize, which would fail on
            // null.
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new ArgumentException("A command token must not be empty.", parameter);
            }

            // Checked on the trimmed token, as Normalize trims it before it goes on the wire.
            if (token.Trim().IndexOf(' ') >= 0)
            {
                throw new ArgumentException("'" + token + "' is not a single token (contains a space).", parameter);
            }
        }
    }
}
