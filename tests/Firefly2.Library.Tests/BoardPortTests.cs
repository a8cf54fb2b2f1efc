/*
 * Tests the library's serial layer without Grasshopper. BoardSessionManager.Acquire opens a
 * session on a BoardStandIn path, and the tests use board.Expect to wait for the protocol state.
 * Once the session is running, they use Declare, SetOutputs, MoveMotor and the TryGet readers, and
 * each session is released in finally. The last two tests open a connection through
 * SerialConnectionManager and feed its DataReceived events into a SerialTextStream or a
 * FirmataStreamParser.
 */
using Firefly2.Serial;
using Firefly2.Serial.Firmata2;
using Xunit;

namespace Firefly2.Library.Tests;

/// <summary>002 through its public calls, end to end over a pseudo-terminal, against the board stand-in.</summary>
public class BoardPortTests
{
    [Theory]
    [InlineData("", "Connected: Arduino Uno, Firmware 2.0.0, 5 V logic")]
    // A board that the port's opening restarts misses the hello and announces itself with !ready.
    [InlineData("--ready --board unor4wifi --volts 3.3", "Connected: Arduino Uno R4 WiFi, Firmware 2.0.0, 3.3 V logic")]
    [InlineData("--ver 1.9.0", "Incompatible device: it runs 'firefly2' version 1.9.0, but this Firefly needs Firmata 2.x.")]
    [InlineData("--fw otherfw", "Incompatible device: it runs 'otherfw' version 2.0.0, but this Firefly needs Firmata 2.x.")]
    public void Acquire_ends_where_the_board_identity_leads(string options, string described)
    {
        using var board = new BoardStandIn("firmata2", options);
        var session = BoardSessionManager.Acquire(board.Path);
        try
        {
            // The expected text picks the target state: a text starting with "Connected" must
            // reach Running, and any other text must reach Incompatible.
            var running = described.StartsWith("Connected", StringComparison.Ordinal);
            board.Expect(() => session.Protocol.State == (running ? SessionState.Running : SessionState.Incompatible), described);
            Assert.Equal(described, session.Describe());
            // Offered below 2.0.0, the version this build ships; a 2.x firmware is never older, a 1.x one is incompatible.
            Assert.False(session.FirmwareUpdateAvailable);
            if (running)
            {
                var capabilities = session.Protocol.Capabilities!;
                // Capabilities come from the board: a0 reads up to 1023, d9 outputs PWM up to 255,
                // m1 is a motor slot, and dac0 exists only when the options name unor4wifi.
                Assert.Equal(1023, capabilities.Find("a0")!.MaxValue("ain"));
                Assert.Equal(255, capabilities.Find("d9")!.MaxValue("pwm"));
                Assert.True(capabilities.Find("m1")!.IsMotorSlot);
                Assert.Equal(options.Contains("unor4wifi"), capabilities.Find("dac0") != null);
            }
        }
        finally
        {
            // Released in finally so the session is handed back even when an assertion fails.
            BoardSessionManager.Release(session);
        }
    }

    [Fact]
    public void Declared_pins_follow_the_board_inputs_and_a_clamped_output_warns_its_owner()
    {
        using var board = new BoardStandIn("firmata2", "a0=512");
        var session = BoardSessionManager.Acquire(board.Path);
        // A fresh owner id; warnings are looked up per owner with BoardWarningFor.
        var owner = Guid.NewGuid();
        try
        {
            // Declared once running, so a slow first handshake that the watchdog restarts cannot pair the push's replies wrongly.
            board.Expect(() => session.Protocol.State == SessionState.Running, "Running");
            // The ReportNeed asks for a0 with 20, and the value typed afterwards must reach
            // TryGetLatest.
            session.Declare(owner, new[] { new PinAssignment("a0", "ain"), new PinAssignment("d9", "pwm"), new PinAssignment("d13", "dout") },
                new ReportNeed(new[] { "a0" }, 20));
            board.Expect(() => session.TryGetLatest("a0", out var value) && value == 512, "a0 512");
            board.Type("a0=700");
            board.Expect(() => session.TryGetLatest("a0", out var value) && value == 700, "a0 700");

            var set = session.SetOutputs(owner, new[] { new KeyValuePair<string, int>("d13", 1) });
            // SetOutputs returns a command; the test waits for it to complete and for the board to
            // log the set line, then checks its outcome.
            board.Expect(() => set.IsComplete && board.Logged("< set d13=1"), "set d13=1");
            Assert.Equal(CommandOutcome.Ok, set.Outcome);
            // 300 is above d9's PWM maximum of 255, so the board clamps it and the warning is
            // attached to this owner.
            session.SetOutputs(owner, new[] { new KeyValuePair<string, int>("d9", 300) });
            board.Expect(() => session.BoardWarningFor(owner) != null, "The clamp warning");
            Assert.Equal("The value on pin 9 was clamped to 255.", Firmata2Messages.DescribeAdjustedValues(session.BoardWarningFor(owner)!, "value", string.Empty));
        }
        finally
        {
            BoardSessionManager.Release(session);
        }
    }

    [Fact]
    public void A_motor_move_ends_at_its_target_and_a_limited_speed_warns_its_owner()
    {
        using var board = new BoardStandIn("firmata2", "--max-speed 2000");
        var session = BoardSessionManager.Acquire(board.Path);
        var owner = Guid.NewGuid();
        try
        {
            // Declared once running, so a slow first handshake that the watchdog restarts cannot pair the push's replies wrongly.
            board.Expect(() => session.Protocol.State == SessionState.Running, "Running");
            // The requested speed of 5000 exceeds the board's --max-speed of 2000, so a config
            // warning follows.
            session.Declare(owner, new[] { new PinAssignment("m1", "stepper", "step=d2", "dir=d3", "speed=5000", "accel=1000") });
            board.Expect(() => session.Protocol.State == SessionState.Running && session.BoardWarningFor(owner) != null, "The speed warning");
            Assert.Equal("The board limited motor 1: speed to 2000 (requested 5000).", Firmata2Messages.DescribeAdjustedConfig(session.BoardWarningFor(owner)!));

            // absolute: true moves to position 400; success means the motor reports 400 and has
            // stopped moving.
            session.MoveMotor(owner, "m1", 400, absolute: true);
            board.Expect(() => session.TryGetMotor("m1", out var position, out var moving) && position == 400 && !moving, "The move to 400");
        }
        finally
        {
            BoardSessionManager.Release(session);
        }
    }

    [Fact]
    public void Text_lines_pass_both_ways_through_a_shared_connection()
    {
        using var board = new BoardStandIn("text", string.Empty);
        var connection = SerialConnectionManager.Open(board.Path, 9600);
        try
        {
            // The handler appends each received chunk, and Latest must return the complete typed
            // line.
            var stream = new SerialTextStream();
            connection.DataReceived += (_, e) => stream.Append(e.Data!);
            board.Type("hello host");
            board.Expect(() => stream.Latest() == "hello host", "hello host");
            // The trailing newline ends the line, and the board logs it without one.
            connection.Write("hello board\n");
            board.Expect(() => board.Logged("< hello board"), "hello board");
        }
        finally
        {
            SerialConnectionManager.Close(connection);
        }
    }

    [Fact]
    public void The_legacy_stream_fills_the_parser_and_the_write_line_reaches_the_board()
    {
        using var board = new BoardStandIn("legacy", "a0=100 a5=600 d7=1 --every 20");
        var connection = SerialConnectionManager.Open(board.Path, 115200);
        try
        {
            var parser = new FirmataStreamParser();
            connection.DataReceived += (_, e) => parser.Append(e.Data!);
            // The nine values follow the parser's slot order: a0 in slot 0, a5 in slot 5 and d7 in
            // slot 8.
            board.Expect(() => parser.Snapshot().SequenceEqual(new[] { 100, 0, 0, 0, 0, 600, 0, 0, 1 }), "The legacy values");
            // Builds one line from every pin in PinOrder, each encoded in PWM mode; the log shows
            // it without its trailing newline, hence the TrimEnd.
            var line = FirmataWriteEncoder.BuildLine(UnoWritePins.PinOrder.Select(pin => FirmataWriteEncoder.Encode(pin, WritePinMode.Pwm)).ToArray());
            connection.Write(line);
            board.Expect(() => board.Logged("< " + line.TrimEnd('\n')), "The write line");
        }
        finally
        {
            SerialConnectionManager.Close(connection);
        }
    }
}
