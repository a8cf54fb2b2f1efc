using System;
using System.Collections.Generic;
using System.Linq;

namespace Firefly2.Serial.Firmata2
{
    /// <summary>
    /// A desired setting — “make pin <c>target</c> run in mode <c>mode</c> with these extras”.
    /// </summary>
    public sealed class PinAssignment
    {
        public PinAssignment(string target, string mode, params string[] arguments)
        {
            // Target and mode are trimmed and lowercased, so "D3 " and "d3" count as the same pin
            // in the ordinal grouping of FindConflicts.
            Target = (target ?? string.Empty).Trim().ToLowerInvariant();
            Mode = (mode ?? string.Empty).Trim().ToLowerInvariant();
            Arguments = arguments ?? Array.Empty<string>();
        }

        /// <summary>“d3”, “a4”, “s1”.</summary>
        public string Target { get; }

        /// <summary>The target mode.</summary>
        public string Mode { get; }

        /// <summary>Extras, in order.</summary>
        public IReadOnlyList<string> Arguments { get; }

        public string ToCommand()
        {
            return Firmata2Commands.Configure(Target, Mode, Arguments.ToArray());
        }

        /// <summary>The pins this assignment claims: the target plus any step/dir/pins extras.</summary>
        public IEnumerable<string> ClaimedPins()
        {
            // This is an iterator, so nothing is parsed until the result is enumerated, and it is
            // parsed again on each enumeration.
            yield return Target;
            foreach (var argument in Arguments)
            {
                string key;
                string value;
                if (Firmata2Protocol.TryParseKeyValue(argument, out key, out value))
                {
                    if (key == "step" || key == "dir" || key == "pins")
                    {
                        // One extra can claim several pins. For example, "pins=d2,d3" yields d2
                        // and d3 after the same trimming and lowercasing as Target.
                        foreach (var pin in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            yield return pin.Trim().ToLowerInvariant();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A report request: which pins to report, how often, and an optional change threshold.
    /// </summary>
    public sealed class ReportRequest
    {
        public ReportRequest(IReadOnlyList<string> pins, int everyMs, int? delta = null)
        {
            // Blank pin tokens are dropped, and the rest are normalized the same way as
            // PinAssignment.Target.
            Pins = (pins ?? Array.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim().ToLowerInvariant()).ToArray();
            // EveryMs and Delta are passed through unchecked.
            EveryMs = everyMs;
            Delta = delta;
        }

        /// <summary>Pin tokens (“d3”, “a4”, “s0”).</summary>
        public IReadOnlyList<string> Pins { get; }

        public int EveryMs { get; }

        public int? Delta { get; }

        public string ToCommand()
        {
            return Firmata2Commands.Report(Pins, EveryMs, Delta);
        }
    }

    /// <summary>
    /// A full push description: a reset, then the per-pin configures, then an optional report.
    /// </summary>
    public sealed class BoardConfiguration
    {
        public static readonly BoardConfiguration Empty =
            new BoardConfiguration(Array.Empty<PinAssignment>(), null);

        public BoardConfiguration(IEnumerable<PinAssignment> pins, ReportRequest report)
        {
            Pins = (pins ?? Enumerable.Empty<PinAssignment>()).ToArray();
            Report = report;
        }

        public IReadOnlyList<PinAssignment> Pins { get; }

        public ReportRequest Report { get; }

        /// <summary>Pins claimed more than once across all assignments.</summary>
        public IReadOnlyList<string> FindConflicts()
        {
            // Duplicates inside one assignment count too. For example, target d3 with "step=d3"
            // reports d3. Each conflicting pin is listed once.
            return Pins.SelectMany(p => p.ClaimedPins()).GroupBy(pin => pin, StringComparer.Ordinal)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToArray();
        }

        /// <summary>The commands a push sends, in order: “reset”, each configure, the report.</summary>
        public IReadOnlyList<string> BuildPushCommands()
        {
            // The capacity covers reset, one configure per pin, and the optional report. Reset
            // always comes first and the report last, so the configures act on a reset board and
            // the report covers pins that are already configured.
            var commands = new List<string>(Pins.Count + 2) { "reset" };
            // Configures keep assignment order. Conflicts are not checked here, so call
            // FindConflicts before pushing.
            foreach (var pin in Pins)
            {
                commands.Add(pin.ToCommand());
            }
            if (Report != null)
            {
                commands.Add(Report.ToCommand());
            }
            return commands;
        }
    }
}
