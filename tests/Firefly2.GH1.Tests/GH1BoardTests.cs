using Firefly2.Library.Tests;
using Firefly2.Serial.Firmata2;
using GH1Host;
using Grasshopper;
using Grasshopper.Kernel;
using Xunit;

namespace Firefly2.GH1.Tests;

/// <summary>
/// The board components as examples/GH1Host runs them, scripted against the board stand-in: each test starts the
/// stand-in, places a Connect Board "cb" on its port and closes the document (releasing the port) at its end.
/// </summary>
public sealed class GH1BoardTests : IDisposable
{
    /// <summary>
    /// Every host command writes here; Until clears it before each "print" so it holds one print's
    /// text only.
    /// </summary>
    private readonly StringWriter _output = new StringWriter();
    private readonly Host _host;
    /// <summary>
    /// Stays null in the error theory's missing-port case, so Dispose uses a null-conditional call
    /// on it.
    /// </summary>
    private BoardStandIn _board;
    private string _port;

    static GH1BoardTests()
    {
        // Loads the plug-in assembly into the component server only while it has no proxies, so a
        // second test class in the same process does not load it again.
        if (Instances.ComponentServer.ObjectProxies.Count == 0) Host.Load(typeof(Firefly2GH1Info).Assembly, TextWriter.Null);
    }

    public GH1BoardTests() => _host = new Host(_output);

    public void Dispose()
    {
        _host.Document.ChangeContext(GH_DocumentContext.Close);
        _board?.Dispose();
    }

    private void Run(params string[] lines)
    {
        // The substitution happens per line, so any command may name the port.
        foreach (var line in lines) _host.Run(line.Replace("$port", _port));
    }

    /// <summary>Starts the stand-in and waits until Connect Board has finished the handshake with it.</summary>
    private void Connect(string options = "")
    {
        _board = new BoardStandIn("firmata2", options);
        _port = _board.Path;
        Run("add cb Connect Board", "set cb.Port $port");
        // Waits for the start of the message; the first test then checks the full board name.
        Until("cb", "cb message: Arduino");
    }

    /// <summary>Serves the document in short solves until <paramref name="done"/> holds; false after 10 s.</summary>
    private bool Serve(Func<bool> done) => BoardStandIn.WaitFor(() =>
    {
        // Twenty milliseconds per solve lets the board's replies arrive between checks without a
        // long wait.
        _host.Run("solve 20");
        return done();
    });

    /// <summary>Serves the document until what "print" shows for the objects holds every line given, and returns it.</summary>
    private string Until(string ids, params string[] expected)
    {
        // Expected lines may name the port too, e.g. the missing-port error text.
        expected = expected.Select(line => line.Replace("$port", _port)).ToArray();
        string printed = string.Empty;
        Serve(() =>
        {
            _output.GetStringBuilder().Clear();
            _host.Run("print " + ids);
            // Removing carriage returns lets expected lines written with "\n" match on Windows.
            printed = _output.ToString().Replace("\r", "");
            // With no expected lines this holds at once, so Until("sw") just serves one solve and
            // returns the print.
            return expected.All(printed.Contains);
        });
        // Serve's false after the timeout is ignored; this assertion names the missing line and
        // shows the last print instead.
        Assert.All(expected, line => Assert.Contains(line, printed));
        return printed;
    }

    private void BoardGot(string line) => Assert.True(Serve(() => _board.Logged(line)), "The board did not log: " + line);

    [Fact]
    public void ConnectBoardNamesTheBoardListsEveryPinAndReleasesThePortWhenDisabled()
    {
        Connect();
        Until("cb", "cb message: Arduino Uno",
            "cb.Description {0}: Board: Arduino Uno, Status: Connected, Firmware: 2.0.0, Logic: 5V, Digital Pin 2: Digital In, Digital Out, Servo (0-180°), Tone (0-20000 Hz), Digital Pin 3: ",
            "Analog Pin 5: Analog In (10-bit, 0-1023), Digital In, Digital Out, Motor 1: Stepper Motor, Motor 2: Stepper Motor\n");

        // Disabling must also close the session, which the next two lines check from the component
        // output and the session list.
        Run("set cb.Enable false");
        Until("cb", "cb message: Disabled", "cb.Board: (none)");
        Assert.DoesNotContain(BoardSessionManager.ActiveSessions, s => s.PortName == _board.Path);
    }

    [Theory]
    [InlineData("", "cb error: Could not open serial port '$port': No such file or directory")]
    [InlineData("--fw marlin --ver 2.1.2", "cb error: Incompatible device: it runs 'marlin' version 2.1.2, but this Firefly needs Firmata 2.x.")]
    public void ConnectBoardSaysWhyAPortGivesNoBoard(string foreignFirmware, string error)
    {
        if (foreignFirmware.Length > 0) _board = new BoardStandIn("firmata2", foreignFirmware);
        // A fresh GUID makes the path unique, so no earlier run or other process can have created
        // it.
        _port = _board?.Path ?? Path.Combine(Path.GetTempPath(), "firefly-none-" + Guid.NewGuid().ToString("N"));
        Run("add cb Connect Board", "set cb.Port $port");
        // The second line depends on the case: a missing port leaves Board empty, and a foreign
        // firmware reports an incompatible device.
        Until("cb", error, foreignFirmware.Length == 0 ? "cb.Board: (none)" : "cb message: Incompatible");
    }

    [Fact]
    public void ReadsFollowTheBoardsInputsAndAPullupReachesItsConfiguration()
    {
        Connect("a0=512");
        Run("add ar Analog Read", "wire cb.Board ar.Board", "set ar.Pins 0", "add dr Digital Read", "wire cb.Board dr.Board", "set dr.Pins 2");
        Until("ar dr", "ar.Output {0}: report a0 every 33", "ar.Values {0}: 512", "dr.Output {0}: report d2 every 33", "dr.Values {0}: 0");
        _board.Type("a0=700 d2=1");
        Until("ar dr", "ar.Values {0}: 700", "dr.Values {0}: 1");

        // A pull-up must reach the board as a changed pin configuration, not only as a value on
        // the component.
        Run("set dr.Pullup true");
        BoardGot("< cfg d2 din pullup");
    }

    [Fact]
    public void AnalogReadOnChangeAsksForItsDeltaAndFollowsOnlyChangesPastIt()
    {
        Connect("a0=500");
        // The two clicks pick on-change reporting and a delta of 64, which give the "every 10
        // delta 64" report request.
        Run("add ar Analog Read", "wire cb.Board ar.Board", "set ar.Pins 0", "click ar \"Update on Change\"", "click ar.Delta \"Changes of 64+\"");
        Until("ar", "ar.Output {0}: report a0 every 10 delta 64", "ar.Values {0}: 500");
        BoardGot("< report a0 every 10 delta 64");

        // Reported every 10 ms but for the delta, 540 would show within the 300 ms served here.
        _board.Type("a0=540");
        // 540 is 40 from 500, under the delta of 64, so within these 300 ms it must not be
        // reported.
        Run("solve 300");
        Until("ar", "ar.Values {0}: 500");
        Assert.False(_board.Logged("!r a0=540"));
        // 580 is 80 from 500, past the delta, so it must show.
        _board.Type("a0=580");
        Until("ar", "ar.Values {0}: 580");
    }

    [Theory]
    [InlineData("Digital Write", "Values", "13", "true", "set d13=1", null, null)]
    [InlineData("Analog Write", "Values", "3", "300", "set d3=300", "255", "The PWM output on pin 3 was clamped to 255.")]
    [InlineData("DAC Write", "Values", "0", "5000", "set dac0=5000", "4095", "The DAC output on DAC 0 was clamped to 4095.")]
    [InlineData("Servo Write", "Angle", "9", "200", "set d9=200", "180", "The servo on pin 9 was clamped to 180°.")]
    public void AWriterSendsItsSetLineAndShowsTheBoardsClamp(string name, string input, string pin, string value, string line, string clamped, string warning)
    {
        // A board with a DAC pin.
        Connect("--board due");
        Run($"add w {name}", "wire cb.Board w.Board", $"set w.Pins {pin}", $"set w.{input} {value}");
        Until("w", "w.Output {0}: " + line);
        BoardGot("< " + line);
        // A value in range, such as true on the digital pin, gives no clamp or warning.
        if (clamped == null) return;
        Until("w", $"w.{input} {{0}}: {clamped}", "w warning: " + warning);
        // The set line cut at "=": for "set d3=300" this expects "> wrn set d3=255" from the
        // board.
        BoardGot($"> wrn {line.Split('=')[0]}={clamped}");
    }

    /// <summary>
    /// The document unloaded, as showing another one does, and loaded again: Connect Board opens the port anew and a
    /// writer, its Board picked by name, sends its line once more; and it still hears of the board: disabled and enabled
    /// again, the board gets the line again.
    /// </summary>
    [Theory]
    [InlineData("Digital Write", "Values", "13", "true", "set d13=1")]
    [InlineData("Analog Write", "Values", "3", "100", "set d3=100")]
    [InlineData("DAC Write", "Values", "0", "100", "set dac0=100")]
    [InlineData("Servo Write", "Angle", "9", "90", "set d9=90")]
    [InlineData("Tone Write", "Frequency", "8", "440", "set d8=440")]
    [InlineData("Stepper Write", "Position", "2,3", "100", "cfg m1 stepper step=d2 dir=d3 speed=500 accel=1000")]
    public void AWriterSendsItsLineAgainWhenItsDocumentIsLoadedAgain(string name, string input, string pins, string value, string line)
    {
        Connect("--board due");
        // The Board input is set to the port name rather than wired, so after a reload the writer
        // must find the board by name.
        Run($"add w {name}", "set w.Board $port", $"set w.Pins {pins}", $"set w.{input} {value}");
        BoardGot("< " + line);
        // The first round unloads and reloads the document; the second disables and re-enables
        // Connect Board.
        SentAgainAfter(new[] { "context Unloaded" }, "context Loaded");
        SentAgainAfter(new[] { "set cb.Enable false", "solve 0" }, "set cb.Enable true");

        void SentAgainAfter(string[] closing, string opening)
        {
            // Every reply is read before the port closes, and the port is opened again a while later: the stand-in's
            // pseudo-terminal would keep a late reply for the next connection, and a port opened again at once lost
            // what it read under Mono.
            var session = BoardSessionManager.Find(_port, _host.Document);
            // Waits until no reply is still pending on the session's protocol.
            Serve(() => session.Protocol.PendingCount == 0);
            // The count before closing, so only a new send afterwards can pass the final
            // assertion.
            int sent = _board.Count("< " + line);
            Run(closing);
            Thread.Sleep(500);
            Run(opening);
            Assert.True(Serve(() => _board.Count("< " + line) > sent), $"After \"{opening}\" the board did not get again: {line}");
        }
    }

    [Fact]
    public void TwoComponentsClaimingOnePinAreBothToldAndThePinIsNoLongerPushed()
    {
        Connect();
        Run("add dw Digital Write", "wire cb.Board dw.Board", "set dw.Pins 13,12", "set dw.Values true");
        // The board acknowledges both pins in one line before the second component claims pin 13.
        BoardGot("> ok set d13=1 d12=1");
        Run("add sw Servo Write", "wire cb.Board sw.Board", "set sw.Pins 13", "set sw.Angle 90");
        const string contested = " error: Contested pin(s) on $port: Digital Pin 13 — claimed by another component, or listed more than once.";
        Until("dw sw", "dw" + contested, "sw" + contested);
        var session = BoardSessionManager.Find(_board.Path, _host.Document);
        // Only pin 12 stays configured: the contested pin 13 is dropped from the configuration.
        Assert.Equal(new[] { "cfg d12 dout" }, session.Protocol.Configuration.Pins.Select(p => p.ToCommand()));
        // The servo angle 90 must never have been pushed to pin 13.
        Assert.False(_board.Logged("set d13=90"));
    }

    [Fact]
    public void ToneWriteHoldsAToneAndBeepsOnARisingTriggerOnly()
    {
        Connect();
        Run("add tw Tone Write", "wire cb.Board tw.Board", "set tw.Pins 8", "set tw.Frequency 440");
        Until("tw", "tw.Output {0}: set d8=440");
        BoardGot("< set d8=440");

        // The duration together with a rising trigger turns the held tone into a single beep.
        Run("set tw.Duration 200", "set tw.Trigger true");
        Until("tw", "tw.Output {0}: beep d8 440 200");
        BoardGot("< beep d8 440 200");
        // Held: another solve with a new frequency beeps no more; released and pressed again, it beeps.
        Run("set tw.Frequency 880", "set tw.Trigger true");
        // With the trigger still held, the new frequency brings no beep and the output becomes
        // "set d8=0".
        Until("tw", "tw.Output {0}: set d8=0");
        // The "solve 0" lets a solve see the trigger false, so the next true is a rising edge
        // again.
        Run("set tw.Trigger false", "solve 0", "set tw.Frequency 660", "set tw.Trigger true");
        BoardGot("< beep d8 660 200");
        // The 880 Hz beep of the held trigger never reached the board.
        Assert.False(_board.Logged("beep d8 880 200"));
    }

    [Fact]
    public void StepperWriteMovesToPositionReportsMovingUntilDoneThenZeroesAndStops()
    {
        Connect();
        Run("add sw Stepper Write", "wire cb.Board sw.Board", "set sw.Pins 2,3", "set sw.Speed 1000", "set sw.Position 1000");
        // Moving starts true with the position still 0; the next Until waits for the board's done
        // report.
        Until("sw", "sw.Output {0}: moveto m1 1000", "sw.Moving {0}: True", "sw.Position {0}: 0");
        Until("sw", "sw.Moving {0}: False", "sw.Position {0}: 1000");
        BoardGot("> !done m1 pos=1000");

        Run("set sw.Zero true");
        Until("sw", "sw.Output {0}: zero m1", "sw.Position {0}: 0");
        BoardGot("< zero m1");

        Run("set sw.Position -1000");
        Until("sw", "sw.Moving {0}: True");
        Run("set sw.Stop true");
        Until("sw", "sw.Output {0}: stop m1", "sw.Moving {0}: False");
        BoardGot("< stop m1");
        // Stop must leave the motor short of -1000.
        Assert.DoesNotContain("sw.Position {0}: -1000", Until("sw"));

        // The driver menu: 4-wire, half step, on four pins.
        Run("set sw.Pins 4,5,6,7", "click sw \"4-Wire (Half Step)\"");
        // Changing pins and driver type sends a full stepper configuration for four pins.
        BoardGot("< cfg m1 stepper type=half4 pins=d4,d5,d6,d7 speed=1000 accel=1000");
    }

    [Fact]
    public void StepperJogPlaysItsStepsPacedByRepeatThenLoopsFromTheTop()
    {
        Connect();
        Run("add jog Stepper Jog", "wire cb.Board jog.Board", "set jog.Motor 2", "set jog.Pins 8,9", "set jog.Speed 1000", "set jog.Repeat 600");
        // Started before the steps are set, so the range below covers the pacing of the second
        // entry.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Run("set jog.Steps 100,-300");
        Until("jog", "jog.Index {0}: 0");
        BoardGot("< move m2 100");
        Until("jog", "jog.Index {0}: 1");
        // The second entry waited for the pacing, not only for the 100 ms move.
        Assert.InRange(clock.ElapsedMilliseconds, 550, 5000);
        BoardGot("< move m2 -300");
        // 100 then -300 ends at -200, with Index -1 once the list is done.
        Until("jog", "jog.Index {0}: -1", "jog.Position {0}: -200", "jog.Moving {0}: False");

        Run("set jog.Loop true");
        // Looping plays 100 again from the top: -200 + 100 = -100.
        Until("jog", "jog.Position {0}: -100");
    }

    [Fact]
    public void MenusListTheBoardsPinsMotorsAndSessionsAndAPinInUseCannotBePicked()
    {
        Connect();
        Run("add dw Digital Write", "wire cb.Board dw.Board", "set dw.Pins 13");
        BoardGot("< cfg d13 dout");
        Run("add sw Servo Write", "add st Stepper Write", "wire cb.Board st.Board", "solve 0");
        // Cleared so the text below holds only the menu commands' output.
        _output.GetStringBuilder().Clear();
        Run("menu sw.Board", "click sw.Board \"Connected Boards/$port (Arduino Uno)\"", "solve 0", "menu sw.Pins", "menu st.Motor");
        var menus = _output.ToString().Replace("\r", "");
        Assert.Contains($"  Connected Boards\n    {_board.Path} (Arduino Uno)\n", menus);
        Assert.Contains("    Digital Pin 12\n    Digital Pin 13  (in use)\n", menus);
        Assert.Contains("  Available Motors\n    Motor 1 [selected]\n    Motor 2\n", menus);

        // The in-use pin is clicked first; only pin 12 may end up in the input.
        Run("click sw.Pins \"Available Pins/Digital Pin 13  (in use)\"", "click sw.Pins \"Available Pins/Digital Pin 12\"");
        // The third object added (sw) and its second input, read after the clicks.
        var pins = ((IGH_Component)_host.Document.Objects[2]).Params.Input[1].VolatileData.AllData(true);
        Assert.Equal(new[] { "12" }, pins.Select(g => g.ToString()));
    }
}
