/*
 * Tests the Grasshopper 2 board components against a BoardStandIn run as firmata2. xUnit makes a
 * new class instance for each test, so each test gets an empty Document. A test starts the board
 * and adds Connect Board with its port. It adds components with Add, with input 0 wired to
 * Connect's output 0, sets inputs with Set, and then calls Until. Until serves solutions until the
 * board's log or the outputs show the result. Close runs in each finally, before the using
 * disposes the board.
 */
using System.Diagnostics;
using Eto.Forms;
using Firefly2.GH2.Arduino;
using Firefly2.Library.Tests;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI.InputPanel;
using Grasshopper2.UI.Toolbar;
using Xunit;

namespace Firefly2.GH2.Tests;

/// <summary>The board components against the board stand-in, placed, wired and solved as the host does.</summary>
[Collection("Grasshopper 2 host")]
public class GH2BoardTests
{
    private readonly Document _document = new();

    [Fact]
    public void ConnectBoard_OnceConnected_GivesTheBoardAndEachPinsCapabilities()
    {
        using var board = new BoardStandIn("firmata2", string.Empty);
        var connect = Connect(board.Path);
        try
        {
            // Output 0 shows the port and the state, which reads Connected with the board's name
            // once the handshake is done.
            Until(board, () => Text(connect, 0) == board.Path + " - Connected: Arduino Uno", "the handshake");
            var description = GH2HostTests.Output(connect, 1).Cast<string>().ToArray();
            // Output 1 lists the board and then one line per pin and motor. The first four lines
            // and the last are fixed for this board.
            Assert.Equal(new[] { "Board: Arduino Uno", "Status: Connected", "Firmware: 2.0.0", "Logic: 5V" }, description[..4]);
            Assert.Contains("Digital Pin 3: Digital In, Digital Out, PWM (8-bit, 0-255), Servo (0-180°), Tone (0-20000 Hz)", description);
            Assert.Equal("Motor 2: Stepper Motor", description[^1]);
        }
        finally { Close(); }
    }

    [Theory]
    [InlineData("--fw marlin --board mega", "Incompatible device.", "it runs 'marlin' version 2.0.0, but this Firefly needs Firmata 2.x.")]
    [InlineData(null, "Could not open serial port.", "Serial port '")]
    public void ConnectBoard_AForeignFirmwareOrAMissingPort_IsAnError(string? options, string title, string details)
    {
        // With no options no board starts, and the path is a fresh name under temp, so opening it
        // fails.
        using var board = options is null ? null : new BoardStandIn("firmata2", options);
        var connect = Connect(board?.Path ?? Path.Combine(Path.GetTempPath(), "firefly-none-" + Guid.NewGuid().ToString("N")));
        try
        {
            // With a null board, Until asserts plainly, as there is no log to show.
            Until(board, () => connect.Messages.Any(m => m.Title == title), title);
            // Single also checks that the failure is the only message.
            Assert.Contains(details, connect.Messages.Single().Details);
        }
        finally { Close(); }
    }

    [Fact]
    public void Reads_FollowTheBoard_AndTheUpdatePanelSwitchesToOnChange()
    {
        using var board = new BoardStandIn("firmata2", "a0=512 d2=1");
        var connect = Connect(board.Path);
        var analog = Add("Analog Read", connect);
        var digital = Add("Digital Read", connect);
        try
        {
            // Input 1 is the pin: A0 for the analog read, 2 for the digital one.
            Set(analog, 1, 0);
            Set(digital, 1, 2);
            Until(board, () => Values(analog) == "512" && Values(digital) == "1", "the first report");
            board.Type("a0=700 d2=0");
            Until(board, () => Values(analog) == "700" && Values(digital) == "0", "the changed inputs");
            // Output 0 shows the report asked of the board while updating by interval.
            Assert.Equal("report a0 every 33", Text(analog, 0));

            Toggle(analog, "On Change").Click();
            Toggle(digital, "On Change").Click();
            // Digital Read's input 3, set true, asks for the pull-up that the board then logs.
            Set(digital, 3, true);
            var delta = (Parameter<int>)analog.Parameters.Input(2);
            Assert.Equal(("Delta", "Dt", "Any change"), (delta.Nomen.Name, delta.UserName, delta.Presets[0].Name));
            // Both reads on one board go out as a single report a0,d2 with delta 1. The analog
            // read's own output 0 shows its delta of 4.
            Until(board, () => board.Logged("< cfg d2 din pullup") && board.Logged("< report a0,d2 every 10 delta 1"), "the pull-up and the change report");
            Assert.Equal("report a0 every 10 delta 4", Text(analog, 0));
        }
        finally { Close(); }
    }

    /// <summary>A read on two boards, one of them missing: while the other streams, the missing one is retried once a second.</summary>
    [Theory]
    [InlineData("Analog Read", 0, "report a0 every 10 delta 4")]
    [InlineData("Digital Read", 2, "report d2 every 33 delta 1")]
    public void Reads_RetryAMissingBoardOnceASecond_WhileAnotherBranchStreams(string name, int pin, string onChange)
    {
        using var board = new BoardStandIn("firmata2", string.Empty);
        Connect(board.Path);
        var read = Add(name);
        int solutions = 0;
        _document.Solution.SolutionStopped += (_, _) => solutions++;
        try
        {
            // Connect Board is not wired here. Input 0 gets the two paths directly, giving two
            // branches.
            Set(read, 0, board.Path, board.Path + "-missing");
            Set(read, 1, pin);
            Toggle(read, "On Change").Click();
            Until(board, () => board.Logged("< " + onChange), "the change report");
            // The board stays still: only the retry of the missing board solves again.
            solutions = 0;
            _document.Solution.Serve(TimeSpan.FromSeconds(1));
            Assert.InRange(solutions, 0, 3);
        }
        finally { Close(); }
    }

    [Fact]
    public void Writes_ReachTheBoard_ShowItsClamps_AndAContestedPinIsNotWritten()
    {
        using var board = new BoardStandIn("firmata2", "--board unor4minima");
        var connect = Connect(board.Path);
        var digital = Add("Digital Write", connect);
        var analog = Add("Analog Write", connect);
        var dac = Add("DAC Write", connect);
        var servo = Add("Servo Write", connect);
        var tone = Add("Tone Write", connect);
        try
        {
            Set(digital, 1, 13);
            Set(digital, 2, true);
            Set(analog, 1, 3, 5);
            // 300 is past the 8-bit PWM range, so pin 5 is clamped to 255 with a message, and the
            // output reads 10,255.
            Set(analog, 2, 10, 300);
            Set(dac, 1, 0);
            Set(dac, 2, 5000);
            Set(servo, 1, 9);
            Set(servo, 2, 90);
            Set(tone, 1, 8);
            Set(tone, 2, 440);
            Until(board, () => new[] { "< set d13=1", "< set d3=10 d5=300", "< set dac0=5000", "< set d9=90", "< set d8=440" }.All(board.Logged)
                && analog.Messages.Any(m => m.Details == "The PWM output on pin 5 was clamped to 255."), "every write");
            Assert.Equal("10,255", Values(analog));
            Assert.Equal("4095", Values(dac));
            Set(tone, 3, 200);
            Set(tone, 4, true);
            // Input 3 holds the duration, and setting input 4 true is the Trigger's rising edge.
            Until(board, () => board.Logged("< beep d8 440 200"), "the beep on the Trigger's rising edge");

            // Pin 3 already belongs to the analog write, so both components report the contest and
            // the pair is not written.
            Set(digital, 1, 13, 3);
            Until(board, () => digital.Messages.Concat(analog.Messages).Count(m => m.Title == "Contested pin(s).") == 2, "the contest");
            Assert.False(board.Logged("< set d13=1 d3=1"));
        }
        finally { Close(); }
    }

    [Fact]
    public void Steppers_MoveUntilDone_StopZeroAndPlayAProgram_AndTheDriverPanelChangesTheCfg()
    {
        using var board = new BoardStandIn("firmata2", string.Empty);
        var connect = Connect(board.Path);
        var write = Add("Stepper Write", connect);
        var jog = Add("Stepper Jog", connect);
        try
        {
            Set(write, 2, 2, 3);
            Set(write, 4, 1000);
            Set(write, 3, 300);
            Set(jog, 1, 2);
            Set(jog, 2, 8, 9);
            Set(jog, 4, 2000);
            Set(jog, 3, 100, -50);
            Set(jog, 7, true);
            // Write's output 1 is the position and output 2 is Moving. The move ends at 300.
            Until(board, () => board.Logged("!done m1 pos=300") && Text(write, 1) == "300" && Text(write, 2) == "False", "the move's end");
            // The jog program of +100 then -50 from 0 stops at 100, 50, 150 and so on, so pos=150
            // shows that it looped.
            Until(board, () => board.Logged("!done m2 pos=50") && board.Logged("!done m2 pos=150"), "the program's loop");
            Set(jog, 9, true);
            Until(board, () => board.Logged("< stop m2"), "the program's stop");

            // A far target keeps the motor moving long enough for the stop to cut it short.
            Set(write, 3, 100000);
            Until(board, () => board.Logged("< moveto m1 100000") && Text(write, 2) == "True", "Moving");
            Set(write, 7, true);
            Until(board, () => board.Logged("< stop m1") && Text(write, 2) == "False", "the stop");
            Set(write, 6, true);
            Until(board, () => board.Logged("< zero m1") && Text(write, 1) == "0", "the zero");

            Toggle(write, "Full Step").Click();
            Set(write, 2, 4, 5, 6, 7);
            // Full Step with four pins gives the 4-wire cfg. speed=1000 is the value given to
            // input 4.
            Until(board, () => board.Logged("< cfg m1 stepper type=full4 pins=d4,d5,d6,d7 speed=1000 accel=1000"), "the 4-wire cfg");
        }
        finally { Close(); }
    }

    [Fact]
    public void Params_ListTheBoardsAndTheirPins_InUseAndInPickOrder()
    {
        using var board = new BoardStandIn("firmata2", string.Empty);
        var connect = Connect(board.Path);
        var analog = Add("Analog Read");
        var digital = Add("Digital Write", connect);
        var tone = Add("Tone Write", connect);
        var stepper = Add("Stepper Write", connect);
        try
        {
            Set(digital, 1, 13);
            Set(stepper, 2, 2, 3);
            Set(stepper, 3, 100);
            // Speed was not set here, so the cfg carries the default of 500.
            Until(board, () => board.Logged("< cfg d13 dout") && board.Logged("< cfg m1 stepper step=d2 dir=d3 speed=500 accel=1000"), "the pins' cfg");

            // The Eto platform must be up before value controls can be created.
            Assert.NotNull(GH2PanelTests.Platform);
            var boards = (Param_Board)analog.Parameters.Input(0);
            var list = Flatten(boards.CreateValueControl()).OfType<DropDown>().Single();
            Assert.Equal(board.Path + " (Arduino Uno)", list.Items.Single().Text);
            list.SelectedIndex = 0;
            var pins = Flatten(analog.Parameters.Input(1).CreateValueControl()).ToArray();
            pins.OfType<CheckBox>().Single(b => b.Text == "Analog Pin 3").Checked = true;
            pins.OfType<CheckBox>().Single(b => b.Text == "Analog Pin 1").Checked = true;
            // The report lists pins in the order they were checked, not by pin number.
            Until(board, () => Text(analog, 0) == "report a3,a1 every 33", "the picks, in their order");
            // The badges of Analog Pin 1, then of Analog Pin 3.
            Assert.Equal(new[] { "②", "①" }, pins.OfType<Label>().Select(l => l.Text).Where(t => t.Length > 0));

            var tones = Flatten(tone.Parameters.Input(1).CreateValueControl()).OfType<CheckBox>().ToArray();
            // Pin 13 is taken by the digital write, so it is marked in use and cannot be picked.
            Assert.False(tones.Single(b => b.Text == "Digital Pin 13  (in use)").Enabled);
            tones.Single(b => b.Text == "Digital Pin 9").Checked = true;
            tones.Single(b => b.Text == "Digital Pin 10").Checked = true;
            // Tone takes a single pin, so checking 10 after 9 leaves only 10 checked.
            Assert.Equal(new[] { "Digital Pin 10" }, tones.Where(b => b.Checked == true).Select(b => b.Text));
            // The stepper's own motor and pins are not in use for it.
            Assert.All(Flatten(stepper.Parameters.Input(1).CreateValueControl()).OfType<CheckBox>(), b => Assert.True(b.Enabled));
        }
        finally { Close(); }
    }

    [Fact]
    public void ABoardThatRestarts_IsSetUpAgain_AndOutputsResume()
    {
        using var board = new BoardStandIn("firmata2", "a0=300");
        var connect = Connect(board.Path);
        var analog = Add("Analog Read", connect);
        var digital = Add("Digital Write", connect);
        try
        {
            Set(analog, 1, 0);
            Set(digital, 1, 13);
            Set(digital, 2, true);
            Until(board, () => board.Logged("< set d13=1") && Values(analog) == "300", "the first write and report");
            board.Type("restart");
            board.Type("a0=800");
            // After the restart the board is set up again: the write goes out a second time, and
            // reports resume with the new a0.
            Until(board, () => board.Count("< set d13=1") == 2 && Values(analog) == "800", "the write and the reports after the restart");
        }
        finally { Close(); }
    }

    private Component Connect(string port)
    {
        var connect = Add("Connect Board");
        // Input 1 takes the port. Output 0 carries the board to the components wired to it.
        Set(connect, 1, port);
        return connect;
    }

    private Component Add(string name, Component? connect = null)
    {
        var component = GH2HostTests.Server.CreateComponent(name);
        _document.Add(component);
        // Wired only when a Connect Board is given. Otherwise a test sets the board input itself.
        if (connect is not null) _document.Connect(connect.Parameters.Output(0), component.Parameters.Input(0));
        return component;
    }

    /// <summary>Sets an input's values, as the host's panel does, and asks for a solution.</summary>
    private void Set<T>(Component component, int input, params T[] values)
    {
        ((Parameter<T>)component.Parameters.Input(input)).Set(values);
        // The cast needs T to match the parameter's type: int for pins, string for ports, bool for
        // switches. Expiring the component and starting a solution makes it read the new values.
        component.Expire();
        _document.Solution.Start();
    }

    /// <summary>Serves the document's solutions until the condition holds; on a timeout, fails with the board's log.</summary>
    private void Until(BoardStandIn? board, Func<bool> condition, string what)
    {
        // Started first, so a condition met by the very next solution is not missed. It then
        // serves in 20 ms slices for up to ten seconds.
        _document.Solution.Start();
        var clock = Stopwatch.StartNew();
        while (!condition() && clock.ElapsedMilliseconds < 10000) _document.Solution.Serve(TimeSpan.FromMilliseconds(20));
        // Without a board, the assert fails with only what. With one, Expect reports the board's
        // log too.
        if (board is null) Assert.True(condition(), what);
        else board.Expect(condition, what);
    }

    /// <summary>Removes every object, so the components let go of the board before it stops.</summary>
    private void Close()
    {
        // Iterates over a copy, since removing objects changes the list.
        foreach (var obj in _document.Objects.ToArray()) _document.Remove(obj);
    }

    /// <summary>
    /// Invariant culture keeps decimals with a dot and leaves the comma as the separator, as in
    /// 10,255.
    /// </summary>
    private static string Text(Component component, int output) =>
        string.Join(",", GH2HostTests.Output(component, output).Select(o => Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Output 1 holds the values read or written.
    /// </summary>
    private static string Values(Component component) => Text(component, 1);

    private static RadioToggle Toggle(Component component, string name)
    {
        Assert.NotNull(GH2PanelTests.Platform);
        var panel = new InputPanel();
        component.AppendToInputPanel(panel);
        // Single fails if the panel lacks the named toggle or has two of them.
        return panel.Categories.SelectMany(c => c.Items).OfType<Bar>().SelectMany(b => b.Elements).OfType<RadioToggle>()
            .Single(t => t.Nomen.Name == name);
    }

    /// <summary>
    /// Depth-first, with each container listed before its children.
    /// </summary>
    private static IEnumerable<Control> Flatten(Control control) =>
        control is Container container ? container.Controls.SelectMany(Flatten).Prepend(control) : new[] { control };
}
