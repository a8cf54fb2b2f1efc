/*
 * Scripts the Grasshopper 1 serial components and the Firefly 1 upgraders through Host commands.
 * Most tests open a BoardStandIn and point a component's Port at its path. board.Type feeds it
 * text, and the tests wait, through SolveUntil or board.Expect, until the board's log or the
 * component's outputs show the result. Released then checks that the port was let go. The upgrader
 * tests place old objects with the host's old command, run upgrade and look for lines in the
 * listing the host prints.
 */
using System.Drawing;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using Firefly2.GH1.Arduino;
using Firefly2.Library.Tests;
using Firefly2.Serial;
using GH1Host;
using Grasshopper.Kernel;
using Xunit;

namespace Firefly2.GH1.Tests;

/// <summary>Serial Read/Write, Query Serial Ports, Uno Read/Write and the upgraders, scripted as the host runs them.</summary>
public class SerialJobsTests
{
    /// <summary>
    /// Running GH1HostTests' static constructor loads the plug-in even when this class runs alone.
    /// The runtime runs it at most once.
    /// </summary>
    static SerialJobsTests() => RuntimeHelpers.RunClassConstructor(typeof(GH1HostTests).TypeHandle);

    /// <summary>
    /// Picks the output by name and keeps nulls, so an output with one slot per pin keeps its empty
    /// slots as null strings.
    /// </summary>
    private static string[] Data(IGH_DocumentObject component, string output)
        => ((IGH_Component)component).Params.Output.Single(p => p.Name == output).VolatileData.AllData(false).Select(g => g?.ToString()!).ToArray();

    /// <summary>Serves the document's scheduled solutions until the condition holds (10 s at most).</summary>
    private static void SolveUntil(Host host, Func<bool> condition, string what)
    {
        // Each pass serves 50 ms. After ten seconds the loop stops, and the final assert fails
        // with what.
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < end) host.Run("solve 50");
        Assert.True(condition(), what);
    }

    /// <summary>True when the port is held by nobody: opened afresh, it takes the baud asked for, not the one it was held at.</summary>
    private static bool Released(string port)
    {
        // A held port comes back at the baud it is held at. Getting 9600 back means nobody held it
        // at another rate. The finally closes only what this check opened.
        var connection = SerialConnectionManager.Open(port, 9600);
        try { return connection.BaudRate == 9600; }
        finally { SerialConnectionManager.Close(connection); }
    }

    [Fact]
    public void SerialReadSplitsTheTypedTextByTheLineEndingGivesTheLatestOrAllMessagesAndAppliesTheBaud()
    {
        using var board = new BoardStandIn("text", string.Empty);
        var host = new Host(TextWriter.Null);
        host.Run("add sr Serial Read");
        host.Run("set sr.Port " + board.Path);
        host.Run("solve 0");
        var read = host.Document.Objects.Single();
        // No Baud was set, so the port opens at 9600.
        board.Expect(() => board.Logged("baud 9600"), "Opening the port at 9600 baud");

        board.Type("one");
        SolveUntil(host, () => Data(read, "Data").SequenceEqual(new[] { "one" }), "one");
        // Updated every second, the lines typed since the last update arrive together.
        host.Run("click sr \"All Messages\"");
        // All Messages with a one-second interval. The 100 ms solve applies both menu changes
        // before typing, so two and three fall in one update.
        host.Run("click sr.Interval \"1000 ms\"");
        host.Run("solve 100");
        board.Type("two");
        board.Type("three");
        SolveUntil(host, () => Data(read, "Data").SequenceEqual(new[] { "two", "three" }), "two, three");
        // Back on Latest Message, the same batch gives only its last line, with no new data
        // needed.
        host.Run("click sr \"Latest Message\"");
        Assert.Equal(new[] { "three" }, Data(read, "Data"));

        host.Run("click sr.Line Ending \"No line ending\"");
        board.Type("four");
        // With no line ending nothing is split off, so the line keeps the \r\n it was typed with.
        SolveUntil(host, () => Data(read, "Data").SequenceEqual(new[] { "four\r\n" }), "four as it came");
        host.Run("click sr.Line Ending \"Carriage return (\\r)\"");
        board.Type("five");
        board.Type("six");
        // Splitting on \r alone leaves each line's \n at the start of the next. five\r\nsix\r\n
        // gives five, \nsix and an unfinished \n, so the latest complete message is \nsix.
        SolveUntil(host, () => Data(read, "Data").SequenceEqual(new[] { "\nsix" }), "six after the \\n");

        host.Run("set sr.Baud 57600");
        host.Run("solve 0");
        // A new baud is applied to the port that is already open.
        board.Expect(() => board.Logged("baud 57600"), "57600 baud on the open port");
        host.Run("set sr.Baud 100");
        host.Run("solve 0");
        // 100 is below the 1200 floor, so the solve ends in this one error.
        Assert.Equal(new[] { "The baud rate must lie between 1200 and 1000000." }, ((IGH_ActiveObject)read).RuntimeMessages(GH_RuntimeMessageLevel.Error));
    }

    [Fact]
    public void SerialWriteSendsTheDataWithTheLineEndingAndEnableFalseClosesThePort()
    {
        using var board = new BoardStandIn("text", string.Empty);
        var host = new Host(TextWriter.Null);
        host.Run("add sw Serial Write");
        host.Run("set sw.Port " + board.Path);
        host.Run("set sw.Baud 19200");
        host.Run("set sw.Data hello");
        host.Run("click sw.Line Ending \"Both CR & NL (\\r\\n)\"");
        // With Both CR & NL, the data goes out followed by \r\n. The board's log line shows the \r
        // before the line's end.
        board.Expect(() => board.Logged("< hello\\r"), "hello\\r\\n");
        Assert.Equal(new[] { "hello" }, Data(host.Document.Objects.Single(), "Output"));

        host.Run("set sw.Enable false");
        host.Run("solve 0");
        // After Enable false and a solve, a fresh open at 9600 must get 9600, so the port was
        // closed.
        Assert.True(Released(board.Path));
    }

    [Fact]
    public void QuerySerialPortsListsThePortsWhoseNameMatchesTheWildcard()
    {
        var host = new Host(TextWriter.Null);
        host.Run("add q Query Serial Ports");
        host.Run("solve 0");
        // Without a Name the output is every port, in the order SerialPort.GetPortNames returns
        // them.
        var ports = SerialPort.GetPortNames();
        Assert.Equal(ports, Data(host.Document.Objects.Single(), "Ports"));

        host.Run("set q.Name *no such port*");
        host.Run("solve 0");
        Assert.Empty(Data(host.Document.Objects.Single(), "Ports"));
        if (ports.Length == 0) return;
        // e.g. "/DEV/TTYS?" lists /dev/ttyS0 to /dev/ttyS9.
        var stem = ports[0].Substring(0, ports[0].Length - 1);
        // Upper-cased, with ? for the last character, this checks that matching ignores case and
        // that ? takes exactly one character. The expected list is built the same way.
        host.Run($"set q.Name {stem.ToUpperInvariant()}?");
        host.Run("solve 0");
        Assert.Equal(ports.Where(p => p.Length == stem.Length + 1 && p.StartsWith(stem, StringComparison.OrdinalIgnoreCase)), Data(host.Document.Objects.Single(), "Ports"));
    }

    [Fact]
    public void UnoReadFollowsTheLegacyStreamAtThePaceOfItsInterval()
    {
        using var board = new BoardStandIn("legacy", "a0=100 a5=600 d2=1 d7=1 --every 20");
        var host = new Host(TextWriter.Null);
        host.Run("add ur Uno Read");
        host.Run("set ur.Port " + board.Path);
        host.Run("solve 0");
        var read = host.Document.Objects.Single();
        string[] Values() => ((IGH_Component)read).Params.Output.Select(p => p.VolatileData.AllData(true).Single().ToString()).ToArray();
        // Nine outputs: A0 to A5, then D2, D4 and D7. The board's a0=100 a5=600 d2=1 d7=1 gives
        // 100,0,0,0,0,600,1,0,1.
        SolveUntil(host, () => Values().SequenceEqual(new[] { "100", "0", "0", "0", "0", "600", "1", "0", "1" }), "A0-A5, D2, D4, D7");

        host.Run("click ur.Interval \"1000 ms\"");
        host.Run("solve 100");
        board.Type("a0=700 d4=1");
        // Half a second into the 1000 ms interval, the new a0 is not shown yet. It arrives with
        // the next update.
        host.Run("solve 500");
        Assert.Equal("100", Values()[0]);
        SolveUntil(host, () => Values().SequenceEqual(new[] { "700", "0", "0", "0", "0", "600", "1", "1", "1" }), "a0=700 d4=1 a second later");

        // Unloaded as another document is shown, the port is released; loaded again, the stream is followed again.
        host.Run("context Unloaded");
        Assert.True(Released(board.Path));
        // Another document is shown for a while (a port closed and at once opened again lost what it read under Mono).
        Thread.Sleep(500);
        host.Run("context Loaded");
        board.Type("a0=800");
        SolveUntil(host, () => Values()[0] == "800", "a0=800 after loading again");
    }

    [Fact]
    public void UnoWriteSendsTheNineCodesInEachPinsModeOnlyWhenTheyChange()
    {
        using var board = new BoardStandIn("legacy", "--every 1000");
        var output = new StringWriter();
        var host = new Host(output);
        host.Run("add uw Uno Write");
        host.Run("set uw.Port " + board.Path);
        host.Run("set uw.Digital 6~ 60");
        host.Run("set uw.Digital 13 1");
        host.Run("menu uw.Digital 8");
        // Pin 8's menu lists Digital, checked by default, and Servo after a separator.
        Assert.EndsWith("---\n  Digital (0-1) [checked]\n  Servo (0-180)\n", output.ToString().Replace("\r", ""));

        host.Run("click uw.Digital 6~ \"Servo (0-180)\"");
        const string line = "< 10001,0,0,0,0,0,30060,0,0";
        // This line is logged once pin 6 is a servo at 60 and pin 13 is 1, sent together as one
        // write.
        board.Expect(() => board.Logged(line), "servo 60 on pin 6, pin 13 high");
        // One output slot per pin in display order: 3, 5, 6, 8 and on to 13. Pins with nothing to
        // show are null.
        Assert.Equal(new[] { null, null, "Servo 60° on Pin 6", null, null, null, null, null, "Digital HIGH on Pin 13" }, Data(host.Document.Objects.Single(), "Output"));
        // Setting pin 13 to 1 again changes nothing, so nothing is sent. Only the change to 0
        // sends a new line, and the first line stays logged once.
        host.Run("set uw.Digital 13 1");
        host.Run("solve 0");
        host.Run("set uw.Digital 13 0");
        host.Run("solve 0");
        board.Expect(() => board.Logged("< 10000,0,0,0,0,0,30060,0,0"), "pin 13 low");
        Assert.Equal(1, board.Count(line));
        host.Run("context Unloaded");
        Assert.True(Released(board.Path), "Unloading the document releases the port");
    }

    /// <summary>Each Firefly 1 object, placed with the parameters its upgrader reads, becomes its successor in its place.</summary>
    [Theory]
    [InlineData("229ebcaf-f120-4b07-806f-7dc0086dcba0 Start:bool Port:int | A0:int A1:int A2:int A3:int A4:int A5:int D2:int D4:int D7:int",
        "set o.Start false;set o.Port 3;wire r.Value o.Start;wire o.D7 d.Number", "Uno Read;o.Enable: False <- r.Value;o.Port: COM3;o.Digital 7 -> d.Number")]
    [InlineData("e628b429-6593-4300-a376-c51ea3a4f75c Start:bool D13:pin D12:pin D11:pin D10:pin D9:pin D8:pin D6:pin D5:pin D3:pin Port:int | Out:text",
        "set o.D6 60;set o.Port 4;wire r.Value o.D13;wire o.Out d.Number", "Uno Write;o.Port: COM4;o.Digital 6~: 60;o.Digital 13: <- r.Value;o.Output -> d.Number")]
    [InlineData("6f930735-8f7b-4c74-aa5e-5fbd1cc76fca | Ports:text", "wire o.Ports d.Number", "Query Serial Ports;o.Ports -> d.Number")]
    [InlineData("f41b3cc3-41ce-4af7-be33-4e5a1f4144ab Start:bool Port:int | Data:text",
        "set o.Start false;set o.Port 5;wire o.Data d.Number", "Serial Read;o.Enable: False;o.Port: COM5;o.Data -> d.Number")]
    [InlineData("3903caae-09a8-401d-8758-3b0f8774df52 Start:bool Text:text Port:int | Out:text",
        "set o.Text hello;set o.Port 6;wire r.Value o.Text;wire o.Out d.Number", "Serial Write;o.Port: COM6;o.Data: hello <- r.Value;o.Output -> d.Number")]
    [InlineData("86d81693-c74c-4575-afd9-0f6fca2a81c2 In:number Factor:number | Out:number",
        "set o.Factor 0.25;wire r.Value o.In;wire o.Out d.Number", "Exponential Moving Average;o.Number: <- r.Value;o.Factor: 0.25;o.Number -> d.Number")]
    [InlineData("ca2e448d-5a00-4142-a1ca-31a803520f51 In:number Samples:int | Out:number",
        "set o.Samples 7;wire r.Value o.In;wire o.Out d.Number", "Simple Moving Average;o.Number: <- r.Value;o.Samples: 7;o.Number -> d.Number")]
    public void AFirefly1ObjectIsUpgradedInPlaceWithItsWiresAndValues(string old, string setup, string expected)
    {
        // Each row gives the old object's id with its typed inputs before | and its outputs after,
        // then the commands run on it, then the new name and the listing lines to find. Objects
        // are r (index 0), o (1) and d (2).
        var output = new StringWriter();
        var host = new Host(output);
        host.Run("add r Ramp");
        host.Run("old o " + old);
        host.Run("add d Deadband");
        foreach (var line in setup.Split(';')) host.Run(line);
        // Moved off its default spot, so keeping the pivot is a real check.
        host.Document.Objects[1].Attributes.Pivot = new PointF(120, 40);
        host.Run("upgrade");

        var upgraded = host.Document.Objects[1];
        Assert.Equal(new PointF(120, 40), upgraded.Attributes.Pivot);
        var lines = output.ToString().Replace("\r", "").Split('\n');
        var names = expected.Split(';');
        Assert.Equal(names[0], upgraded.Name);
        // Each listing line is indented by two spaces. An old Start of false shows as Enable:
        // False, and Port 3 shows as COM3.
        foreach (var line in names.Skip(1)) Assert.Contains("  " + line, lines);
    }

    [Fact]
    public void AnUpgradedUnoWriteKeepsThePinModesWithPwmBecomingDigitalWhereThePinHasNone()
    {
        var host = new Host(TextWriter.Null);
        // Old kinds: pwm on D11, D9 and D5, servo on D6, and pin on the rest.
        host.Run("old o e628b429-6593-4300-a376-c51ea3a4f75c Start:bool D13:pin D12:pin D11:pwm D10:pin D9:pwm D8:pin D6:servo D5:pwm D3:pin Port:int | Out:text");
        host.Run("upgrade");
        var pins = ((IGH_Component)host.Document.Objects.Single()).Params.Input.OfType<Param_WritePin>();
        // Inputs come out in pin order from 3 to 13, not the old order. D11 and D5 keep Pwm, D9
        // becomes Digital, and D6 stays Servo.
        Assert.Equal("3:Digital 5:Pwm 6:Servo 8:Digital 9:Digital 10:Digital 11:Pwm 12:Digital 13:Digital", string.Join(" ", pins.Select(p => $"{p.Pin}:{p.Mode}")));
    }
}
