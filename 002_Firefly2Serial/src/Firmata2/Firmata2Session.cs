using System;
using System.Collections.Generic;

namespace Firefly2.Serial.Firmata2
{
    /// <summary>
    /// One command handed to <see cref="Firmata2Session.Send"/>, correlated to
    /// the reply the board sends for it.
    ///
    /// Firmata2 correlates replies <b>by position</b> (the firmware processes
    /// its line buffer strictly in order and replies back in order), never by
    /// echoing the source line.
    /// </summary>
    public sealed class PendingCommand
    {
        internal PendingCommand(string commandLine)
        {
            CommandLine = commandLine;
        }

        public string CommandLine { get; }

        /// <summary><see cref="CommandOutcome.Pending"/> until the reply arrives.</summary>
        public CommandOutcome Outcome { get; internal set; }

        /// <summary>The reply line, or null while <see cref="CommandOutcome.Pending"/>.</summary>
        public ReplyMessage Reply { get; internal set; }

        public bool IsComplete
        {
            get { return Outcome != CommandOutcome.Pending; }
        }

        /// <summary>
        /// True for a command the board accepted, including one it clamped.
        /// </summary>
        public bool Applied
        {
            get { return Outcome == CommandOutcome.Ok || Outcome == CommandOutcome.Warning; }
        }
    }

    /// <summary>Raised once per received <c>!r</c> event.</summary>
    public sealed class ReportReceivedEventArgs : EventArgs
    {
        internal ReportReceivedEventArgs(ReportEvent report)
        {
            Report = report;
        }

        public ReportEvent Report { get; }
    }

    /// <summary>Raised once per received <c>!done</c> event — the "a move finished" signal.</summary>
    public sealed class MotionCompletedEventArgs : EventArgs
    {
        internal MotionCompletedEventArgs(DoneEvent done)
        {
            Done = done;
        }

        public DoneEvent Done { get; }
    }

    /// <summary>Raised for a board-initiated <c>!wrn</c>/<c>!err</c> line, not a command's own reply.</summary>
    public sealed class BoardMessageEventArgs : EventArgs
    {
        internal BoardMessageEventArgs(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    /// <summary>Raised once per reply line matched to a <see cref="PendingCommand"/> (including an orphaned one, with <see cref="PendingCommand.Outcome"/> = <see cref="CommandOutcome.Orphaned"/>).</summary>
    public sealed class CommandCompletedEventArgs : EventArgs
    {
        internal CommandCompletedEventArgs(PendingCommand command)
        {
            Command = command;
        }

        public PendingCommand Command { get; }
    }

    /// <summary>
    /// The protocol brain for one shared board connection — one per board (see
    /// <see cref="BoardSessionManager"/>).
    ///
    /// Message-driven: a component sets its desired <see cref="BoardConfiguration"/>,
    /// calls <see cref="Start"/>, and the session drives the whole handshake from
    /// the board's own replies. Every observable change surfaces as an event;
    /// callers marshal onto the UI thread themselves if they touch UI.
    /// </summary>
    public sealed class Firmata2Session
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Commands awaiting a reply, in send order. A reply always completes the head of this
        /// queue.
        /// </summary>
        private readonly Queue<PendingCommand> _pending = new Queue<PendingCommand>();
        private readonly LineAssembler _assembler = new LineAssembler();
        /// <summary>
        /// Events collected under _lock and raised by Flush once the lock is released.
        /// </summary>
        private readonly List<Action> _raise = new List<Action>();
        private readonly List<CapabilityEntry> _capsUnderConstruction = new List<CapabilityEntry>();
        private readonly Action<string> _send;

        private BoardConfiguration _configuration = BoardConfiguration.Empty;
        /// <summary>
        /// Only the final command of a push batch moves the session to Running.
        /// </summary>
        private PendingCommand _lastPushCommand;

        public Firmata2Session(Action<string> sendLine)
        {
            _send = sendLine ?? throw new ArgumentNullException(nameof(sendLine));
        }

        public SessionState State { get; private set; }

        /// <summary>The board's identity, taken from its reply to <c>hello</c> or from its <c>!ready</c>.</summary>
        public BoardIdentity Identity { get; private set; }

        /// <summary>Parsed once a <c>caps?</c> exchange finishes; cleared whenever the handshake restarts.</summary>
        public BoardCapabilities Capabilities { get; private set; }

        public BoardConfiguration Configuration
        {
            get
            {
                lock (_lock)
                {
                    return _configuration;
                }
            }
        }

        public int PendingCount
        {
            get
            {
                lock (_lock)
                {
                    return _pending.Count;
                }
            }
        }

        /// <summary>Raised once per completed handshake that ends actually <see cref="SessionState.Running"/> — i.e. after the configured state has been pushed.</summary>
        public event EventHandler Established;

        /// <summary>Raised when the board itself restarts mid-session (a <c>!ready</c> arrives); the session restarts its handshake on its own right away.</summary>
        public event EventHandler BoardReset;

        /// <summary><see cref="State"/> changed.</summary>
        public event EventHandler StateChanged;

        /// <summary>A <c>!r</c> report event arrived.</summary>
        public event EventHandler<ReportReceivedEventArgs> ReportReceived;

        /// <summary>A move reported arrival (<c>!done</c>).</summary>
        public event EventHandler<MotionCompletedEventArgs> MotionCompleted;

        /// <summary>A board-initiated <c>!wrn</c>.</summary>
        public event EventHandler<BoardMessageEventArgs> BoardWarning;

        /// <summary>A board-initiated <c>!err</c> — not a reply to any command; the session has no corresponding <see cref="PendingCommand"/>.</summary>
        public event EventHandler<BoardMessageEventArgs> BoardError;

        /// <summary>A command line's reply arrived and it was matched to its <see cref="PendingCommand"/> (see <see cref="PendingCommand.Outcome"/>/<see cref="PendingCommand.Reply"/>).</summary>
        public event EventHandler<CommandCompletedEventArgs> CommandCompleted;

        /// <summary>
        /// Kick off (or re-run) the handshake. Called by the component once when
        /// streaming starts; never repeated per solve.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                RestartHandshake();
            }

            // Flush runs outside the lock, so handlers can call back into the session.
            Flush();
        }

        /// <summary>
        /// Replace the desired configuration. If the board is already running or
        /// pushing, the new configuration is pushed immediately; otherwise it
        /// simply waits for the next handshake to finish.
        /// </summary>
        public void Apply(BoardConfiguration configuration)
        {
            lock (_lock)
            {
                _configuration = configuration ?? BoardConfiguration.Empty;
                // During Pushing, the new batch queues behind the old one. _lastPushCommand moves
                // to the new batch's last command, so Running waits for the newest configuration.
                if (State == SessionState.Running || State == SessionState.Pushing)
                {
                    PushConfiguration();
                }
            }

            Flush();
        }

        /// <summary>
        /// Record a configuration without pushing anything. From here
        /// <see cref="Start"/> pushes it like any other configuration.
        /// </summary>
        internal void AdoptConfiguration(BoardConfiguration configuration)
        {
            lock (_lock)
            {
                _configuration = configuration ?? BoardConfiguration.Empty;
            }
        }

        /// <summary>Append bytes straight from the serial stream, parsing and dispatching each complete line within.</summary>
        public void ReceiveBytes(byte[] data)
        {
            lock (_lock)
            {
                // The assembler keeps a partial trailing line until the next chunk completes it.
                foreach (var line in _assembler.Append(data))
                {
                    ProcessLine(line);
                }
            }

            Flush();
        }

        /// <summary>
        /// Process one complete, already-assembled line directly — the seam that
        /// lets tests drive the session without a <see cref="SerialConnection"/>.
        /// A real serial feed should almost always use <see cref="ReceiveBytes"/>
        /// instead, which handles line assembly.
        /// </summary>
        public void ReceiveLine(string line)
        {
            lock (_lock)
            {
                ProcessLine(line);
            }

            Flush();
        }

        /// <summary>Send one raw command line (without newline) and follow its reply via the returned <see cref="PendingCommand"/>.</summary>
        public PendingCommand Send(string commandLine)
        {
            PendingCommand command;
            lock (_lock)
            {
                command = SendTracked(commandLine);
            }

            Flush();
            return command;
        }

        // ── one method per command, so callers never hand-build command tokens ──────

        public PendingCommand SetOutputs(IReadOnlyList<KeyValuePair<string, int>> values)
        {
            return Send(Firmata2Commands.Set(values));
        }

        public PendingCommand Beep(string pin, int freq, int durationMs)
        {
            return Send(Firmata2Commands.Beep(pin, freq, durationMs));
        }

        public PendingCommand Move(string motor, long steps)
        {
            return Send(Firmata2Commands.Move(motor, steps));
        }

        public PendingCommand MoveTo(string motor, long position)
        {
            return Send(Firmata2Commands.MoveTo(motor, position));
        }

        public PendingCommand StopMotor(string motor)
        {
            return Send(Firmata2Commands.Stop(motor));
        }

        private void ProcessLine(string line)
        {
            var message = InboundMessage.Parse(line);
            if (message == null)
            {
                return; // blank or unrecognized line — ignored
            }

            switch (message)
            {
                case ReadyEvent ready:
                    // The board has said hello outside this session's own
                    // handshake (reset / power cycle) — restart it from scratch.
                    Identity = ready.Identity;
                    // Anything still pending was sent before the reset, so no reply will come for
                    // it.
                    OrphanPending();
                    Defer(() => BoardReset?.Invoke(this, EventArgs.Empty));
                    RestartHandshake();
                    break;

                case CapabilityMessage caps:
                    // Cap rows arriving outside a caps? exchange are dropped.
                    if (State == SessionState.AwaitingCapabilities)
                    {
                        _capsUnderConstruction.Add(caps.Entry);
                    }
                    break;

                case ReplyMessage reply:
                    CompleteOldestPending(reply);
                    break;

                case ReportEvent report:
                    Defer(() => ReportReceived?.Invoke(this, new ReportReceivedEventArgs(report)));
                    break;

                case DoneEvent done:
                    Defer(() => MotionCompleted?.Invoke(this, new MotionCompletedEventArgs(done)));
                    break;

                case BoardWarningEvent warning:
                    Defer(() => BoardWarning?.Invoke(this, new BoardMessageEventArgs(warning.Text)));
                    break;

                case BoardErrorEvent error:
                    Defer(() => BoardError?.Invoke(this, new BoardMessageEventArgs(error.Text)));
                    break;
            }
        }

        private void CompleteOldestPending(ReplyMessage reply)
        {
            if (_pending.Count == 0)
            {
                return; // an ok/err nobody asked for — nothing to attach it to
            }

            var command = _pending.Dequeue();
            command.Reply = reply;
            // Example mapping: "ok" gives Ok, "wrn" gives Warning, "err" gives Error.
            command.Outcome = reply.Status == ReplyStatus.Ok ? CommandOutcome.Ok
                : reply.Status == ReplyStatus.Warning ? CommandOutcome.Warning
                : CommandOutcome.Error;

            Defer(() => CommandCompleted?.Invoke(this, new CommandCompletedEventArgs(command)));

            // Advance runs after the outcome is set, so the handshake can see whether the command
            // was applied.
            Advance(command, reply);
        }

        /// <summary>Drives the handshake forward off the board's own replies.</summary>
        private void Advance(PendingCommand command, ReplyMessage reply)
        {
            switch (State)
            {
                case SessionState.AwaitingHello:
                    // While awaiting hello, replies to any other command do not move the
                    // handshake.
                    if (command.CommandLine == Firmata2Commands.Hello)
                    {
                        // An err reply to hello leaves Identity null, which ends in Incompatible.
                        var identity = command.Applied ? BoardIdentity.FromTokens(reply.Arguments) : null;
                        if (identity == null || !identity.IsCompatible)
                        {
                            Identity = identity;
                            SetState(SessionState.Incompatible);
                        }
                        else
                        {
                            Identity = identity;
                            _capsUnderConstruction.Clear();
                            SendTracked(Firmata2Commands.QueryCapabilities);
                            SetState(SessionState.AwaitingCapabilities);
                        }
                    }
                    break;

                case SessionState.AwaitingCapabilities:
                    if (command.CommandLine == Firmata2Commands.QueryCapabilities)
                    {
                        // All cap rows precede the final reply to caps?, so the list is complete
                        // at this point.
                        Capabilities = new BoardCapabilities(_capsUnderConstruction);
                        _capsUnderConstruction.Clear();
                        PushConfiguration();
                    }
                    break;

                case SessionState.Pushing:
                    // Replies to earlier commands in the batch, including errors, do not finish
                    // the push; only the last command's reply does.
                    if (ReferenceEquals(command, _lastPushCommand))
                    {
                        _lastPushCommand = null;
                        SetState(SessionState.Running);
                        Defer(() => Established?.Invoke(this, EventArgs.Empty));
                    }
                    break;
            }
        }

        /// <summary>Anything this session still thinks is pending is gone for good, and a fresh handshake starts with <c>hello</c>.</summary>
        private void RestartHandshake()
        {
            // Orphaning first ensures the reply to the new hello is matched to the new hello.
            OrphanPending();
            Capabilities = null;
            _capsUnderConstruction.Clear();
            _lastPushCommand = null;
            SendTracked(Firmata2Commands.Hello);
            SetState(SessionState.AwaitingHello);
        }

        private void PushConfiguration()
        {
            foreach (var command in _configuration.BuildPushCommands())
            {
                _lastPushCommand = SendTracked(command);
            }

            SetState(SessionState.Pushing);
        }

        private PendingCommand SendTracked(string commandLine)
        {
            var command = new PendingCommand(commandLine);
            // The command is enqueued before it is written, keeping queue order identical to wire
            // order.
            _pending.Enqueue(command);
            _send(commandLine);
            return command;
        }

        /// <summary>Every still-unmatched pending command is marked orphaned — its reply, whenever it arrives, would be unrelated.</summary>
        private void OrphanPending()
        {
            while (_pending.Count > 0)
            {
                var command = _pending.Dequeue();
                command.Outcome = CommandOutcome.Orphaned;
                Defer(() => CommandCompleted?.Invoke(this, new CommandCompletedEventArgs(command)));
            }
        }

        private void SetState(SessionState state)
        {
            // No event is raised when the state does not actually change.
            if (State == state)
            {
                return;
            }

            State = state;
            Defer(() => StateChanged?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>Queue an event to be raised together with the others once the lock is released — never raised from inside the lock, since a handler may well call back into this same session.</summary>
        private void Defer(Action raise)
        {
            _raise.Add(raise);
        }

        private void Flush()
        {
            Action[] pending;
            lock (_lock)
            {
                if (_raise.Count == 0)
                {
                    return;
                }

                // The list is copied and cleared under the lock. Actions run afterwards, and any
                // events they cause are queued for a later Flush.
                pending = _raise.ToArray();
                _raise.Clear();
            }

            foreach (var action in pending)
            {
                action();
            }
        }
    }
}
