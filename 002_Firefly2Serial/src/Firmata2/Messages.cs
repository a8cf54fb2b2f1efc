using System.Collections.Generic;

namespace Firefly2.Serial.Firmata2
{
    /// <summary>One inbound line of the board's output, already parsed and classified. No I/O — exercisable by feeding lines straight in.</summary>
    public abstract class InboundMessage
    {
        private protected InboundMessage(string raw)
        {
            Raw = raw;
        }

        /// <summary>The complete line as received, trimmed.</summary>
        public string Raw { get; }

        /// <summary>Parse one line. Returns null for a blank/whitespace-only line and for anything that is not a recognized reply or event tag.</summary>
        public static InboundMessage Parse(string line)
        {
            if (line == null)
            {
                return null;
            }

            // Raw keeps this trimmed form.
            line = line.Trim();
            if (line.Length == 0)
            {
                return null;
            }

            var tokens = Firmata2Protocol.Tokenize(line);
            // A non-blank trimmed line yields at least one token, so index 0 exists. rest may be
            // empty.
            var rest = new System.ArraySegment<string>(tokens, 1, tokens.Length - 1);

            // Tags are matched case-sensitively.
            switch (tokens[0])
            {
                case "ok":
                    return ReplyMessage.FromTokens(line, ReplyStatus.Ok, rest);

                case "wrn":
                    return ReplyMessage.FromTokens(line, ReplyStatus.Warning, rest);

                case "err":
                    return ReplyMessage.FromTokens(line, ReplyStatus.Error, rest);

                case "cap":
                    var entry = CapabilityEntry.FromTokens(rest);
                    // Malformed cap and !ready rows become null and are ignored like unknown
                    // lines.
                    return entry != null ? new CapabilityMessage(line, entry) : null;

                case "!ready":
                    var identity = BoardIdentity.FromTokens(rest);
                    return identity != null ? new ReadyEvent(line, identity) : null;

                case "!r":
                    return ReportEvent.FromTokens(line, rest);

                case "!done":
                    return DoneEvent.FromTokens(line, rest);

                case "!wrn":
                    // The text is rejoined with single spaces, so runs of spaces in the original
                    // collapse.
                    return new BoardWarningEvent(line, string.Join(" ", rest));

                case "!err":
                    return new BoardErrorEvent(line, string.Join(" ", rest));

                default:
                    return null;
            }
        }
    }

    /// <summary>A command's own reply (<c>ok …</c>/<c>wrn …</c>/<c>err …</c>) — matched to its originating command by <em>position</em>, never by echoed text.</summary>
    public sealed class ReplyMessage : InboundMessage
    {
        private ReplyMessage(string raw, ReplyStatus status, string verb, IReadOnlyList<string> arguments)
            : base(raw)
        {
            Status = status;
            Verb = verb;
            Arguments = arguments;
        }

        public ReplyStatus Status { get; }

        /// <summary>The first token after the status, e.g. <c>set</c>, <c>beep</c>, <c>cfg</c>.</summary>
        public string Verb { get; }

        /// <summary>Everything after the verb.</summary>
        public IReadOnlyList<string> Arguments { get; }

        /// <summary>
        /// A warning (clamped) reply still counts as applied.
        /// </summary>
        public bool Applied { get { return Status != ReplyStatus.Error; } }

        internal static ReplyMessage FromTokens(string raw, ReplyStatus status, IReadOnlyList<string> tokens)
        {
            var verb = tokens.Count > 0 ? tokens[0] : string.Empty;
            // Example: "ok set d13=1" gives Verb "set" and Arguments ["d13=1"]. A bare "ok" gives
            // an empty Verb and no arguments.
            var arguments = new string[System.Math.Max(0, tokens.Count - 1)];
            for (var i = 1; i < tokens.Count; i++)
            {
                arguments[i - 1] = tokens[i];
            }

            return new ReplyMessage(raw, status, verb, arguments);
        }
    }

    /// <summary>One <c>cap …</c> row of a <c>caps?</c> exchange.</summary>
    public sealed class CapabilityMessage : InboundMessage
    {
        internal CapabilityMessage(string raw, CapabilityEntry entry)
            : base(raw)
        {
            Entry = entry;
        }

        public CapabilityEntry Entry { get; }
    }

    /// <summary>The board's own <c>!ready</c> event — the trigger for (re)running the whole handshake.</summary>
    public sealed class ReadyEvent : InboundMessage
    {
        internal ReadyEvent(string raw, BoardIdentity identity)
            : base(raw)
        {
            Identity = identity;
        }

        public BoardIdentity Identity { get; }
    }
}
