/*
 * Checks the Firmata2 serial layer without a port: the command builders, the line parser, the
 * protocol session's handshake and reply matching, merged board configuration, per-owner board
 * state, report holding and the user-facing messages. Each session gets a send callback that
 * appends to a list, and the tests push board replies in by calling ReceiveLine or ReceiveBytes,
 * so every exchange runs synchronously and in a fixed order. Replies are matched to pending
 * commands by position, so a test answers by feeding lines in the order the commands went out. The
 * two helpers drive a session through hello, capabilities and push to Running, then clear the sent
 * list so later assertions see only new lines.
 */
using System.Text;
using Firefly2.Serial.Firmata2;
using Xunit;

namespace Firefly2.Library.Tests;

public class Firmata2Tests
{
    /// <summary>
    /// A hello reply naming firefly2 major version 2 on an Uno at 5 volts; the tests expect it to
    /// give a compatible identity shown as "Arduino Uno" with "5 V logic".
    /// </summary>
    private const string UnoHello = "ok hello fw=firefly2 ver=2.0.0 board=uno mcu=atmega328p volts=5";
    /// <summary>
    /// Owner keys for BoardSession declarations, warnings and errors; only their being distinct
    /// matters, so fresh values per run are enough.
    /// </summary>
    private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid();

    /// <summary>
    /// Builds the target=value pairs that Set and SetOutputs take.
    /// </summary>
    private static KeyValuePair<string, int> Pair(string key, int value) => new(key, value);

    /// <summary>Answers "ok" to every pending command, in order.</summary>
    private static void AnswerAll(Firmata2Session session)
    {
        while (session.PendingCount > 0) session.ReceiveLine("ok");
    }

    /// <summary>
    /// Start sends hello, UnoHello answers it, and AnswerAll then answers caps? and every push
    /// command that follows with bare "ok".
    /// </summary>
    private static Firmata2Session RunningSession(List<string> sent)
    {
        var session = new Firmata2Session(sent.Add);
        session.Start();
        session.ReceiveLine(UnoHello);
        // The loop keeps going while answers trigger new commands, so the caps? reply's push of
        // reset, cfg and report lines is answered too.
        AnswerAll(session);
        Assert.Equal(SessionState.Running, session.State);
        // Cleared so a test's assertions on sent cover only lines sent after Running.
        sent.Clear();
        return session;
    }

    /// <summary>
    /// Same as RunningSession but through a BoardSession; the hello parameter lets a test connect
    /// as another board, such as a Pico.
    /// </summary>
    private static BoardSession RunningBoard(List<string> sent, string hello = UnoHello)
    {
        var board = new BoardSession("test", sent.Add);
        board.Start();
        board.ReceiveLine(hello);
        // The handshake runs on Protocol, the Firmata2Session the board session drives.
        AnswerAll(board.Protocol);
        Assert.Equal(SessionState.Running, board.Protocol.State);
        sent.Clear();
        return board;
    }

    [Fact]
    public void Commands_BuildTheWireLines()
    {
        // Target and mode are trimmed and lowercased, and a blank extra argument adds nothing: "
        // D13 " with "PWM" becomes "cfg d13 pwm freq=500".
        Assert.Equal("cfg d13 pwm freq=500", Firmata2Commands.Configure(" D13 ", "PWM", "freq=500", " "));
        Assert.Equal("cfg m0 stepper step=d2 dir=d3 speed=800 accel=400", Firmata2Commands.ConfigureStepper("m0", "D2", "d3", 800, 400));
        // Targets are lowercased and comma-joined; the delta clause appears only when a delta is
        // given, as the next line shows.
        Assert.Equal("report d2,a0 every 50 delta 5", Firmata2Commands.Report(new[] { "d2", "A0" }, 50, 5));
        Assert.Equal("report a0 every 20", Firmata2Commands.Report(new[] { "a0" }, 20));
        Assert.Equal("set d13=1 d9=128", Firmata2Commands.Set(new[] { Pair("d13", 1), Pair("D9", 128) }));
        Assert.Equal("beep d8 440 100", Firmata2Commands.Beep("d8", 440, 100));
        Assert.Equal("move m0 -200", Firmata2Commands.Move("M0", -200));
        // MoveTo takes a long: 5000000000 is beyond the int range and must reach the wire
        // unchanged.
        Assert.Equal("moveto m1 5000000000", Firmata2Commands.MoveTo("m1", 5000000000));
        Assert.Equal("stop m0", Firmata2Commands.Stop("m0"));
        Assert.Equal("zero m0", Firmata2Commands.Zero("m0"));

        // Empty target or pair lists, a target with inner whitespace and an empty target all throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => Firmata2Commands.Report(Array.Empty<string>(), 50));
        Assert.Throws<ArgumentException>(() => Firmata2Commands.Set(Array.Empty<KeyValuePair<string, int>>()));
        Assert.Throws<ArgumentException>(() => Firmata2Commands.Configure("d 13", "pwm"));
        Assert.Throws<ArgumentException>(() => Firmata2Commands.Beep("", 440, 10));
    }

    [Fact]
    public void Parse_ClassifiesEveryLineKind()
    {
        // Surrounding spaces are trimmed; "wrn" is a warning that still counts as applied, the
        // second word is the verb, and the words after it are the arguments.
        var reply = Assert.IsType<ReplyMessage>(InboundMessage.Parse("  wrn set d9=255  "));
        Assert.Equal((ReplyStatus.Warning, "set", "wrn set d9=255", true), (reply.Status, reply.Verb, reply.Raw, reply.Applied));
        Assert.Equal(new[] { "d9=255" }, reply.Arguments);
        // An "err" reply is not applied.
        Assert.False(Assert.IsType<ReplyMessage>(InboundMessage.Parse("err cfg d3 unsupported")).Applied);
        // A bare "ok" parses with an empty verb.
        Assert.Equal("", Assert.IsType<ReplyMessage>(InboundMessage.Parse("ok")).Verb);

        // The empty item in "din,,pwm" is dropped, leaving 2 modes; "pwm=10" gives 10 bits, so the
        // maximum is 2^10 − 1 = 1023; the token "junk" is ignored.
        var cap = Assert.IsType<CapabilityMessage>(InboundMessage.Parse("cap d3 modes=din,,pwm pwm=10 junk")).Entry;
        Assert.Equal(("d3", 2, 10, 1023), (cap.Name, cap.Modes.Count, cap.ResolutionBits("pwm"), cap.MaxValue("pwm")));

        // board=pico maps to a display name, version 2.1.0 has major 2 and so is compatible, and
        // "volts=3.3" is read as a number.
        var ready = Assert.IsType<ReadyEvent>(InboundMessage.Parse("!ready fw=firefly2 ver=2.1.0 board=pico volts=3.3")).Identity;
        Assert.Equal(("Raspberry Pi Pico", 2, true, 3.3), (ready.DisplayName, ready.MajorVersion, ready.IsCompatible, ready.Volts ?? 0));

        // Of the five tokens only three count as values, and a0 reads 512, the earlier of its two
        // values.
        var report = Assert.IsType<ReportEvent>(InboundMessage.Parse("!r a0=512 d2=1 bad a0=7 x=y"));
        Assert.Equal(3, report.Values.Count);
        Assert.True(report.TryGetValue("a0", out var a0));
        Assert.Equal(512, a0);

        // The position is signed and read as a long.
        var done = Assert.IsType<DoneEvent>(InboundMessage.Parse("!done m0 pos=-40"));
        Assert.Equal(("m0", -40L), (done.Motor, done.Position));
        // Warning text words are rejoined with single spaces, so "low   voltage" becomes "low
        // voltage".
        Assert.Equal("low voltage", Assert.IsType<BoardWarningEvent>(InboundMessage.Parse("!wrn low   voltage")).Text);
        Assert.Equal("overheat", Assert.IsType<BoardErrorEvent>(InboundMessage.Parse("!err overheat")).Text);

        // Each of these gives null: null and blank input, an uppercase status, an unknown word,
        // cap lines lacking modes=, a ready or report with no usable key=value, and a done without
        // a motor.
        foreach (var ignored in new[] { null, "   ", "OK set", "hello", "cap d3", "cap d3 pwm=8", "!ready junk", "!r bad", "!done" })
            Assert.Null(InboundMessage.Parse(ignored!));
    }

    [Fact]
    public void Session_HandshakeHelloCapsPush_ReachesRunning()
    {
        var sent = new List<string>();
        var session = new Firmata2Session(sent.Add);
        var established = 0;
        session.Established += (_, _) => established++;
        // Applying a configuration before Start only stores it; nothing goes out until the push.
        session.Apply(new BoardConfiguration(new[] { new PinAssignment("D13", "dout") }, new ReportRequest(new[] { "a0" }, 50)));
        Assert.Empty(sent);

        session.Start();
        Assert.Equal(new[] { "hello" }, sent);
        Assert.Equal(SessionState.AwaitingHello, session.State);
        // The hello reply arrives split across two chunks; ReceiveBytes holds the partial line
        // until the CRLF, and the cap line in the same chunk is taken in too.
        session.ReceiveBytes(Encoding.ASCII.GetBytes("ok hello fw=firefly2 ver=2."));
        session.ReceiveBytes(Encoding.ASCII.GetBytes("0.0 board=uno\r\ncap d13 modes=din,dout\r\n"));
        Assert.Equal(("caps?", SessionState.AwaitingCapabilities), (sent.Last(), session.State));
        Assert.Equal("Arduino Uno", session.Identity.DisplayName);

        // ain=12 means 12 bits, so the maximum read on a0 is 4095.
        session.ReceiveLine("cap a0 modes=ain ain=12");
        session.ReceiveLine("ok caps?");
        Assert.Equal(2, session.Capabilities.Count);
        Assert.Equal(4095, session.Capabilities.Find("a0").MaxValue("ain"));
        // The caps? reply starts the push: reset, one cfg per assignment with D13 lowercased, then
        // the report line.
        Assert.Equal(new[] { "hello", "caps?", "reset", "cfg d13 dout", "report a0 every 50" }, sent);
        Assert.Equal(SessionState.Pushing, session.State);

        // Only the reply to the last push command finishes the push.
        session.ReceiveLine("ok reset");
        // A refused cfg does not end the push early; the session stays in Pushing until the last
        // push command is answered.
        session.ReceiveLine("err cfg d13 unsupported");
        Assert.Equal(SessionState.Pushing, session.State);
        session.ReceiveLine("ok report");
        // Established fires once, when the push completes.
        Assert.Equal((SessionState.Running, 1), (session.State, established));

        // A new configuration while running is pushed at once.
        session.Apply(BoardConfiguration.Empty);
        // Applying in Running restarts the push at once, beginning with reset, and the state
        // returns to Pushing.
        Assert.Equal(("reset", SessionState.Pushing), (sent.Last(), session.State));
    }

    [Theory]
    [InlineData("err hello busy", null)]
    [InlineData("ok hello fw=StandardFirmata ver=2.5", "StandardFirmata")]
    [InlineData("ok hello fw=firefly2 ver=3.0.0", "firefly2")]
    public void Session_ErrorOrForeignHello_IsIncompatible(string reply, string? firmware)
    {
        // An error reply leaves no identity; a foreign firmware or major version 3 keeps the
        // identity but is incompatible, and nothing is sent after hello in any case.
        var sent = new List<string>();
        var session = new Firmata2Session(sent.Add);
        session.Start();
        session.ReceiveLine(reply);
        Assert.Equal(SessionState.Incompatible, session.State);
        Assert.Equal(firmware, session.Identity?.Firmware);
        Assert.Equal(new[] { "hello" }, sent);
    }

    [Fact]
    public void Session_ReadyRestartsHandshake_AndOrphansPending()
    {
        var sent = new List<string>();
        var session = RunningSession(sent);
        var resets = 0;
        var completed = new List<CommandOutcome>();
        session.BoardReset += (_, _) => resets++;
        session.CommandCompleted += (_, e) => completed.Add(e.Command.Outcome);
        // This set is still pending when the board restarts.
        var set = session.SetOutputs(new[] { Pair("d13", 1) });

        // An unprompted ready means the board restarted: the pending set is orphaned, complete but
        // not applied, and CommandCompleted reports it.
        session.ReceiveLine("!ready fw=firefly2 ver=2.0.1 board=leonardo");
        Assert.Equal((CommandOutcome.Orphaned, false, true), (set.Outcome, set.Applied, set.IsComplete));
        // The one pending command afterwards is the new hello; capabilities are dropped and the
        // identity now comes from the ready line.
        Assert.Equal((1, SessionState.AwaitingHello, "hello", 1), (resets, session.State, sent.Last(), session.PendingCount));
        Assert.Equal(CommandOutcome.Orphaned, Assert.Single(completed));
        Assert.Null(session.Capabilities);
        Assert.Equal("2.0.1", session.Identity.Version);
    }

    [Fact]
    public void Session_MatchesRepliesByPosition_AndRaisesBoardEvents()
    {
        var sent = new List<string>();
        var session = RunningSession(sent);
        var events = new List<string>();
        session.ReportReceived += (_, e) => events.Add("r " + e.Report.Values.Count);
        session.MotionCompleted += (_, e) => events.Add("done " + e.Done.Motor);
        session.BoardWarning += (_, e) => events.Add("wrn " + e.Text);
        session.BoardError += (_, e) => events.Add("err " + e.Text);

        // Three commands go out without waiting; their replies are matched first-in, first-out.
        var set = session.SetOutputs(new[] { Pair("d9", 300) });
        var beep = session.Beep("d8", 440, 100);
        var move = session.Move("m0", 10);
        Assert.Equal(new[] { "set d9=300", "beep d8 440 100", "move m0 10" }, sent);

        // The first reply completes the first command whatever its text says.
        session.ReceiveLine("wrn beep d8 20000");
        // The set takes the outcome of the first reply's status even though that reply's verb is
        // beep.
        Assert.Equal((CommandOutcome.Warning, true, "beep"), (set.Outcome, set.Applied, set.Reply.Verb));
        Assert.Equal(CommandOutcome.Pending, beep.Outcome);
        // A cap line while running is not a reply and does not add to Capabilities, as the later
        // Find shows.
        session.ReceiveLine("cap d3 modes=pwm");
        session.ReceiveLine("err set");
        session.ReceiveLine("ok move m0 10");
        // An "ok" with nothing pending is ignored and PendingCount stays at 0.
        session.ReceiveLine("ok stray");
        Assert.Equal((CommandOutcome.Error, CommandOutcome.Ok, 0), (beep.Outcome, move.Outcome, session.PendingCount));
        Assert.Null(session.Capabilities.Find("d3"));

        foreach (var line in new[] { "!r a0=1 a1=2", "!done m0 pos=10", "!wrn hot", "!err stalled" }) session.ReceiveLine(line);
        // Unprompted board events are raised in the order they arrive and leave the state at
        // Running.
        Assert.Equal(new[] { "r 2", "done m0", "wrn hot", "err stalled" }, events);
        Assert.Equal(SessionState.Running, session.State);
    }

    [Fact]
    public void Configuration_ClaimsConflictsAndPushOrder()
    {
        var stepper = new PinAssignment(" M0 ", "Stepper", "step=D2", "dir=d3");
        // A stepper claims its motor name plus its step and dir pins, all trimmed and lowercased.
        Assert.Equal(new[] { "m0", "d2", "d3" }, stepper.ClaimedPins());
        var config = new BoardConfiguration(new[] { stepper, new PinAssignment("d3", "dout"), new PinAssignment("d4", "din", "pins=d4") },
            new ReportRequest(new[] { "D4", " " }, 20, 2));
        // d3 is claimed by the stepper's dir and by the dout; d4 is named both as target and in
        // pins= of the third assignment.
        Assert.Equal(new[] { "d3", "d4" }, config.FindConflicts());
        // Conflicts are only reported here: every assignment is still pushed; the blank report
        // target is dropped and D4 lowercased.
        Assert.Equal(new[] { "reset", "cfg m0 stepper step=d2 dir=d3", "cfg d3 dout", "cfg d4 din pins=d4", "report d4 every 20 delta 2" },
            config.BuildPushCommands());
    }

    [Fact]
    public void BoardSession_MergesOwners_HandshakesAndKeepsLatestValues()
    {
        var sent = new List<string>();
        var board = new BoardSession("COM3", sent.Add);
        board.Declare(A, new[] { new PinAssignment("a0", "ain"), new PinAssignment("d13", "dout") }, new ReportNeed(new[] { "a0" }, 50, 3));
        // Merged report: targets a0 and a1 in order, interval min(50, 4) = 4 raised to 10, delta
        // min(3, 5) = 3; both owners' a0 ain agree, so it is configured once.
        board.Declare(B, new[] { new PinAssignment("a0", "ain"), new PinAssignment("a1", "ain") }, new ReportNeed(new[] { "a1", "a0" }, 4, 5));
        // Before Start the board describes itself as not connected and sends nothing.
        Assert.Equal(("Not connected.", "Not connected"), (board.Describe(), board.StatusWord()));
        Assert.Empty(sent);

        board.Start();
        Assert.Equal(("Connecting to the board…", "Connecting…"), (board.Describe(), board.StatusWord()));
        board.ReceiveLine(UnoHello);
        AnswerAll(board.Protocol);
        // One cfg per agreeing input; fastest interval floored at 10 ms; smallest delta.
        Assert.Equal(new[] { "hello", "caps?", "reset", "cfg a0 ain", "cfg a1 ain", "cfg d13 dout", "report a0,a1 every 10 delta 3" }, sent);
        Assert.Equal(("Connected: Arduino Uno, Firmware 2.0.0, 5 V logic", "Connected"), (board.Describe(), board.StatusWord()));
        // The generation counts to 1 with this first completed handshake.
        Assert.Equal(1, board.Generation);

        // ConsumeFresh is false before any report, true once after reports arrive, then false
        // again until the next one.
        Assert.False(board.ConsumeFresh());
        board.ReceiveLine("!r a0=100 a1=7");
        board.ReceiveLine("!r a0=101");
        Assert.True(board.ConsumeFresh());
        Assert.False(board.ConsumeFresh());
        Assert.True(board.TryGetLatest("a1", out var a1));
        Assert.True(board.TryGetLatest("a0", out var a0));
        // Latest values are kept per target: a0 comes from the second report, a1 stays at 7 from
        // the first.
        Assert.Equal((101, 7), (a0, a1));
        Assert.False(board.TryGetLatest("a5", out _));

        // Re-declaring the same thing sends nothing.
        sent.Clear();
        // Differences in case alone are no change, so re-declaring A0 as AIN sends nothing.
        board.Declare(A, new[] { new PinAssignment("A0", "AIN"), new PinAssignment("d13", "dout") }, new ReportNeed(new[] { "a0" }, 50, 3));
        Assert.Empty(sent);
    }

    [Fact]
    public void BoardSession_Conflicts_AreNotPushedAndNamedPerOwner()
    {
        var board = new BoardSession("COM3", _ => { });
        // A wants d3 as pwm, B wants d3 as servo: a conflict; both agree on a0 ain.
        board.Declare(A, new[] { new PinAssignment("d3", "pwm"), new PinAssignment("a0", "ain") }, new ReportNeed(new[] { "a0", "d3" }, 50));
        board.Declare(B, new[] { new PinAssignment("d3", "servo"), new PinAssignment("a0", "ain") });
        board.Declare(C, new[] { new PinAssignment("a2", "din") });
        // C's second declaration replaces its first, adding a report need.
        board.Declare(C, new[] { new PinAssignment("a2", "din") }, new ReportNeed(new[] { "a2" }, 100, 0));
        // Conflicting d3 is left out of both the cfg lines and the report; interval min(50, 100) =
        // 50, and with C's delta 0 and A's none no delta clause appears.
        Assert.Equal(new[] { "reset", "cfg a0 ain", "cfg a2 din", "report a0,a2 every 50" }, board.Protocol.Configuration.BuildPushCommands());
        Assert.Equal(new[] { "d3" }, board.ConflictsFor(A));
        Assert.Equal(new[] { "d3" }, board.ConflictsFor(B));
        Assert.Empty(board.ConflictsFor(C));

        // Asking for a pin's existing agreed mode is fine; another mode, a conflicting pin, or a
        // free pin decide as shown.
        Assert.False(board.WouldConflict(C, "a0", "ain"));
        Assert.True(board.WouldConflict(C, "a0", "din"));
        Assert.True(board.WouldConflict(C, "d3", "pwm"));
        Assert.False(board.WouldConflict(C, "d13", "dout"));

        // With B gone d3 is A's alone, so its pwm cfg and its place in the report return.
        board.Retract(B);
        Assert.Empty(board.ConflictsFor(A));
        Assert.Equal(new[] { "reset", "cfg a0 ain", "cfg a2 din", "cfg d3 pwm", "report a0,a2,d3 every 50" },
            board.Protocol.Configuration.BuildPushCommands());
    }

    [Fact]
    public void BoardSession_ReportOnlyChange_IsSentIncrementally()
    {
        var sent = new List<string>();
        var board = RunningBoard(sent);
        // Declaring in Running pushes in full: reset, cfg, report.
        board.Declare(A, new[] { new PinAssignment("a0", "ain") }, new ReportNeed(new[] { "a0" }, 50));
        AnswerAll(board.Protocol);
        Assert.Equal(new[] { "reset", "cfg a0 ain", "report a0 every 50" }, sent);

        sent.Clear();
        // Adding a new target sends only its cfg and the merged report, without reset; interval
        // min(50, 100) = 50.
        board.Declare(B, new[] { new PinAssignment("a1", "ain") }, new ReportNeed(new[] { "a1" }, 100));
        Assert.Equal(new[] { "cfg a1 ain", "report a0,a1 every 50" }, sent);
        AnswerAll(board.Protocol);

        // Dropping B's report only: the report line goes out alone.
        sent.Clear();
        // Only B's report need changes, so only the report line goes out.
        board.Declare(B, new[] { new PinAssignment("a1", "ain") });
        Assert.Equal(new[] { "report a0 every 50" }, sent);
        AnswerAll(board.Protocol);

        // Dropping A's report leaves none: it is withdrawn.
        sent.Clear();
        board.Declare(A, new[] { new PinAssignment("a0", "ain") });
        // With no owner wanting a report, "report none" withdraws it.
        Assert.Equal(new[] { "report none" }, sent);
        AnswerAll(board.Protocol);

        // Removing a configured target needs the full push.
        sent.Clear();
        board.Retract(B);
        // Until these are answered the session stays in Pushing.
        Assert.Equal(new[] { "reset", "cfg a0 ain" }, sent);
        Assert.Equal(SessionState.Pushing, board.Protocol.State);
    }

    [Fact]
    public void BoardSession_WarningsAndErrorsBelongToTheirOwner()
    {
        var sent = new List<string>();
        var board = RunningBoard(sent);

        // The set is tagged with owner A, so the warning reply is kept for A and not for B.
        board.SetOutputs(A, new[] { Pair("d9", 300) });
        board.ReceiveLine("wrn set d9=255");
        var warning = board.BoardWarningFor(A);
        Assert.NotNull(warning);
        Assert.Null(board.BoardWarningFor(B));
        // The message reads the clamped value 255 for pin 9 from the reply's arguments.
        Assert.Equal("The value on pin 9 was clamped to 255.", Firmata2Messages.DescribeAdjustedValues(warning!, "value", ""));
        board.SetOutputs(A, new[] { Pair("d9", 10) });
        // A later clean reply to A's set clears A's warning.
        board.ReceiveLine("ok set d9=10");
        Assert.Null(board.BoardWarningFor(A));

        board.Beep(B, "d5", 440, 100);
        // The refused beep is kept as B's error, not A's.
        board.ReceiveLine("err beep d5 unconfigured");
        Assert.Equal("Pin 5 is not configured on the board (it may have just restarted — this usually heals itself).",
            Firmata2Messages.DescribeRejectedSet(board.BoardErrorFor(B)!));
        Assert.Null(board.BoardErrorFor(A));

        // A refused cfg line of a standing declaration lands on the owner of that target.
        board.Declare(C, new[] { new PinAssignment("d3", "servo") });
        // These two replies answer, by position, the first two lines sent for C's declaration; the
        // cfg error is routed to C as owner of d3.
        board.ReceiveLine("ok reset");
        board.ReceiveLine("err cfg d3 unsupported");
        Assert.Equal("Pin 3 does not support servo control on this board.", Firmata2Messages.DescribeRejectedConfig(board.BoardErrorFor(C)!, "servo"));
        Assert.Null(board.BoardErrorFor(A));
        // Retracting an owner clears its stored error.
        board.Retract(C);
        Assert.Null(board.BoardErrorFor(C));

        board.ReceiveLine("!wrn low voltage");
        // A board-wide warning event is kept as LastBoardWarning.
        Assert.Equal("low voltage", board.LastBoardWarning);
    }

    [Fact]
    public void BoardSession_MotorStateFollowsMovesDoneAndZero()
    {
        var sent = new List<string>();
        var board = RunningBoard(sent);
        // No motor state exists before any move.
        Assert.False(board.TryGetMotor("m0", out _, out _));

        // The motor name is trimmed and lowercased; a relative move goes out as move.
        board.MoveMotor(A, " M0", 100, absolute: false);
        Assert.Equal("move m0 100", sent.Last());
        board.ReceiveLine("ok move m0 100");
        // After the ok the motor is known and marked moving, but its position stays 0 until a done
        // event reports it.
        Assert.True(board.TryGetMotor("m0", out var position, out var moving));
        Assert.Equal((0L, true), (position, moving));
        board.ReceiveLine("!done m0 pos=100");
        board.TryGetMotor("m0", out position, out moving);
        Assert.Equal((100L, false), (position, moving));

        board.ZeroMotor(A, "m0");
        // Once the zero is acknowledged the position reads 0.
        board.ReceiveLine("ok zero m0");
        board.TryGetMotor("m0", out position, out _);
        Assert.Equal(0L, position);

        // A refused move releases the moving latch.
        board.MoveMotor(A, "m0", 50, absolute: true);
        Assert.Equal("moveto m0 50", sent.Last());
        board.ReceiveLine("err moveto m0 unconfigured");
        board.TryGetMotor("m0", out _, out moving);
        Assert.False(moving);

        board.StopMotor(A, "m0");
        Assert.Equal("stop m0", sent.Last());
    }

    [Fact]
    public void BoardSession_AnsweredBeforeItIsRegistered_AZeroStillZeroesTheMotorAndARefusedMoveDoesNotLatch()
    {
        // A quick board answers while the command is still being sent.
        var sent = new List<string>();
        // Declared first so the send callback can call back into the board while a command is
        // still being sent.
        BoardSession board = null!;
        board = new BoardSession("test", line =>
        {
            sent.Add(line);
            // These replies reach ReceiveLine from inside the send callback, before the command
            // returns to the caller.
            if (line.StartsWith("zero ")) board.ReceiveLine("ok " + line);
            if (line.StartsWith("moveto ")) board.ReceiveLine("err " + line + " unconfigured");
        });
        board.Start();
        board.ReceiveLine(UnoHello);
        AnswerAll(board.Protocol);
        board.MoveMotor(A, "m1", 100, absolute: false);
        board.ReceiveLine("ok move m1");
        board.ReceiveLine("!done m1 pos=100");
        int changes = 0;
        // Subscribed after setup, so the count covers only the zero.
        board.Changed += (_, _) => changes++;

        board.ZeroMotor(A, "m1");
        board.TryGetMotor("m1", out var position, out _);
        // The early ok still zeroes the position and raises Changed exactly once.
        Assert.Equal((0L, 1), (position, changes));

        board.MoveMotor(A, "m1", 50, absolute: true);
        board.TryGetMotor("m1", out _, out var moving);
        // The early refusal of the moveto leaves the motor not moving.
        Assert.False(moving);
    }

    [Fact]
    public void BoardSession_DescribesStalledAndIncompatibleBoards()
    {
        var board = new BoardSession("COM3", _ => { });
        board.Start();
        // With no reply each call restarts the handshake and returns true, and the attempt count 3
        // shows in the description.
        for (var i = 0; i < 3; i++) Assert.True(board.RestartIfHandshakeStalled());
        Assert.Equal("The device is not answering (attempt 3). Check that it is running the Firefly Firmata 2.", board.Describe());
        Assert.Equal("Not responding", board.StatusWord());
        board.ReceiveLine("ok hello fw=StandardFirmata ver=2.5");
        // A foreign hello makes the board incompatible, resets the attempt count to 0, and stops
        // further restarts.
        Assert.Equal("Incompatible device: it runs 'StandardFirmata' version 2.5, but this Firefly needs Firmata 2.x.", board.Describe());
        Assert.Equal(("Incompatible device", 0), (board.StatusWord(), board.HandshakeAttempts));
        Assert.False(board.RestartIfHandshakeStalled());

        var silent = new BoardSession("COM4", _ => { });
        silent.Start();
        // An error to hello leaves no identity, so the message says the device did not identify.
        silent.ReceiveLine("err hello");
        Assert.Equal("The device did not identify as a Firefly Firmata 2 board.", silent.Describe());

        var pico = RunningBoard(new List<string>(), "ok hello fw=firefly2 ver=2.1.0 board=pico volts=3.3");
        Assert.Equal("Connected: Raspberry Pi Pico, Firmware 2.1.0, 3.3 V logic", pico.Describe());
    }

    [Fact]
    public void ReportHold_HoldsUntilAnyTargetMovesByDelta()
    {
        // ReportHold works on a board that never started; reports are stored all the same.
        var board = new BoardSession("COM3", _ => { });
        var hold = new ReportHold();
        var targets = new[] { "a0", "a1", "a9" };
        board.ReceiveLine("!r a0=100 a1=7");
        // Nothing is held yet, so a refresh is due; a9 was never reported and reads 0.
        Assert.True(hold.ShouldRefresh(board, targets, 5));
        Assert.Equal(new[] { 100, 7, 0 }, hold.Read(board, targets, 5));

        board.ReceiveLine("!r a0=104 a1=8");
        // a0 moved 4 and a1 moved 1, both under the delta of 5, so the held 100 and 7 stay; a
        // delta of 0 reads live values.
        Assert.False(hold.ShouldRefresh(board, targets, 5));
        Assert.Equal(new[] { 100, 7, 0 }, hold.Read(board, targets, 5));
        Assert.Equal(new[] { 104, 8, 0 }, hold.Read(board, targets, 0));

        board.ReceiveLine("!r a0=95");
        // a0 moved 5 from the held 100 to 95, meeting the delta, so every held value is replaced,
        // a1 becoming 8.
        Assert.True(hold.ShouldRefresh(board, targets, 5));
        Assert.Equal(new[] { 95, 8, 0 }, hold.Read(board, targets, 5));

        // Forget drops what was held for the board, so a refresh is due even at delta 50; an empty
        // target list never asks for one.
        hold.Forget(board);
        Assert.True(hold.ShouldRefresh(board, targets, 50));
        Assert.False(hold.ShouldRefresh(board, Array.Empty<string>(), 5));
    }

    [Theory]
    [InlineData("dac0", "DAC 0", "DAC 0")]
    [InlineData("d13", "Digital Pin 13", "pin 13")]
    [InlineData("a0", "Analog Pin 0", "analog pin 0")]
    [InlineData("m1", "Motor 1", "motor 1")]
    [InlineData("x", "x", "x")]
    [InlineData("s1", "s1", "s1")]
    [InlineData("", "Unknown pin", "a pin")]
    public void Messages_NameTargets(string name, string display, string described)
    {
        // d, a and m prefixes get numbered names, dac0 becomes DAC 0, unknown names such as x and
        // s1 come back unchanged, and the empty name gets placeholders.
        Assert.Equal(display, Firmata2Messages.DisplayTarget(name));
        Assert.Equal(described, Firmata2Messages.DescribeTarget(name));
    }

    [Theory]
    [InlineData("err cfg d3 unsupported", "Pin 3 does not support servo control on this board.")]
    [InlineData("err cfg a9 unknown", "Analog pin 9 does not exist on this board.")]
    [InlineData("err cfg m2 noslots", "The board has no free servo slots left (motor 2).")]
    [InlineData("err cfg d2 claimed", "Pin 2 is already in use by a motor on the board.")]
    [InlineData("err cfg d2 weird", "The board rejected the configuration: err cfg d2 weird")]
    public void Messages_DescribeRejectedConfig(string line, string expected)
        => Assert.Equal(expected, Firmata2Messages.DescribeRejectedConfig((ReplyMessage)InboundMessage.Parse(line), "servo"));

    [Fact]
    public void Messages_DescribeAdjustmentsAndCapabilities()
    {
        // The session is never started; Send still records a pending command that the next reply
        // completes.
        var session = new Firmata2Session(_ => { });
        PendingCommand Answer(string command, string reply)
        {
            var pending = session.Send(command);
            session.ReceiveLine(reply);
            return pending;
        }

        // Only values that differ from the request are listed: d9 300 to 255 and d10 −4 to 0,
        // while the unchanged d11 is left out; the unit follows each value.
        Assert.Equal("Values were clamped: duty on pin 9 → 255%, duty on pin 10 → 0%.",
            Firmata2Messages.DescribeAdjustedValues(Answer("set d9=300 d10=-4 d11=5", "wrn set d9=255 d10=0 d11=5"), "duty", "%"));
        // When nothing differs, the message falls back to the raw reply line.
        Assert.Equal("The board adjusted a value: wrn set d11=5",
            Firmata2Messages.DescribeAdjustedValues(Answer("set d11=5", "wrn set d11=5"), "duty", ""));
        Assert.Equal("The tone on pin 8 was clamped to 20000 Hz.",
            Firmata2Messages.DescribeAdjustedBeep(Answer("beep d8 90000 10", "wrn beep d8 20000 10")));
        // Only speed changed, from 2000 to 1000; the equal accel is not mentioned.
        Assert.Equal("The board limited motor 0: speed to 1000 (requested 2000).",
            Firmata2Messages.DescribeAdjustedConfig(Answer("cfg m0 stepper step=d2 dir=d3 speed=2000 accel=400", "wrn cfg m0 speed=1000 accel=400")));
        // An unanswered command has no reply to read, so the message is generic.
        Assert.Equal("The board adjusted a value.", Firmata2Messages.DescribeAdjustedValues(session.Send("set d1=1"), "duty", ""));

        var entry = ((CapabilityMessage)InboundMessage.Parse("cap d3 modes=din,dout,pwm,servo,tone,stepper,foo pwm=10")).Entry;
        // pwm with 10 bits shows 0-1023; servo and tone show fixed ranges; an unknown mode such as
        // foo is listed as it stands.
        Assert.Equal("Digital Pin 3: Digital In, Digital Out, PWM (10-bit, 0-1023), Servo (0-180°), Tone (0-20000 Hz), Stepper Motor, foo",
            Firmata2Messages.DescribeCapability(entry));
        var analog = ((CapabilityMessage)InboundMessage.Parse("cap a0 modes=ain,dac")).Entry;
        // Without explicit bits, ain shows as 10-bit and dac as 12-bit.
        Assert.Equal("Analog Pin 0: Analog In (10-bit, 0-1023), DAC (12-bit, 0-4095)", Firmata2Messages.DescribeCapability(analog));
    }
}
