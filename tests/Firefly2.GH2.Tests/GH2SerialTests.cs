/*
 * Drives the raw-serial and legacy Uno components against a BoardStandIn, which exposes a port
 * Path, sends typed lines, and logs what it receives. Received data is logged with a "< " prefix,
 * and baud changes are logged as "baud N". Place puts a component on a new document with input 1
 * set to the port and usually solves once. After that, Until serves the document's solutions in 20
 * ms slices while polling a condition through board.Expect. Here Set also expires the input, so a
 * plain Solve recomputes. Tests remove the component from its document at the end.
 */
using Firefly2.Library.Tests;
using Firefly2.Serial;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Xunit;

namespace Firefly2.GH2.Tests;

/// <summary>The raw-serial and legacy components, placed as the host places them, on the board stand-in's port.</summary>
[Collection("Grasshopper 2 host")]
public class GH2SerialTests
{
    [Fact]
    public void SerialRead_ShowsTypedLines_SplitByTheLineEndingPreset_AndChangesTheOpenPortsBaud()
    {
        using var board = new BoardStandIn("text", string.Empty);
        // Placing solves once, so the port is open before the board types.
        var (document, read) = Place("Serial Read", board.Path);
        board.Type("hello");
        board.Type("world");
        // The default line ending splits at newlines, so the latest message is world.
        Until(document, board, () => Data(read) == "world", "world as the latest message");

        // Input 4 takes a line ending chosen among its presets by name.
        Set(read, 4, Preset(read, 4, "Carriage return"));
        GH2HostTests.Solve(document);
        board.Type("x");
        board.Type("y");
        // Typed lines end in CR LF, so splitting at CR leaves the LF at the start of the next
        // message, giving "\ny".
        Until(document, board, () => Data(read) == "\ny", "a message split at \\r");
        Set(read, 4, Preset(read, 4, "No line ending"));
        GH2HostTests.Solve(document);
        board.Type("z");
        // With no line ending the chunk arrives raw, with its CR LF intact.
        Until(document, board, () => Data(read) == "z\r\n", "a raw chunk");

        // Input 2 is the baud rate; changing it must change the open port's rate, which the board
        // logs.
        Set(read, 2, 115200);
        GH2HostTests.Solve(document);
        Until(document, board, () => board.Logged("baud 115200"), "the port at 115200 baud");
        document.Remove(read);
    }

    [Fact]
    public void SerialRead_AllMessagesToggle_TakesEffectAtOnce_ThenGivesEveryMessageOnce()
    {
        Assert.NotNull(GH2PanelTests.Platform);
        using var board = new BoardStandIn("text", string.Empty);
        var (document, read) = Place("Serial Read", board.Path);
        board.Type("hello");
        Until(document, board, () => Data(read) == "hello", "hello as the latest message");

        // After the toggle and one solve the output is empty at once, before any new line arrives.
        GH2PanelTests.Toggle(read, "All Messages").Click();
        GH2HostTests.Solve(document);
        Assert.Equal(string.Empty, Data(read));

        var seen = new List<object?>();
        // Every finished solution appends whatever output 0 holds, so a message repeated across
        // solutions would be counted twice.
        document.Solution.SolutionStopped += (_, _) => seen.AddRange(GH2HostTests.Output(read, 0));
        foreach (var line in new[] { "one", "two", "three" }) board.Type(line);
        Until(document, board, () => seen.Count >= 3, "three messages");
        // Serves a further 100 ms once three messages are seen, so a repeat would show up before
        // the exact comparison.
        document.Solution.Serve(TimeSpan.FromMilliseconds(100));
        Assert.Equal(new object?[] { "one", "two", "three" }, seen);
        document.Remove(read);
    }

    [Fact]
    public void SerialWrite_SendsDataWithItsLineEnding_AndEnableFalseClosesThePort()
    {
        using var board = new BoardStandIn("text", string.Empty);
        var (document, write) = Place("Serial Write", board.Path);
        // The first write, with no ending, sends only "ab"; the second adds CR LF to "cd", so the
        // board logs one line abcd with its CR escaped.
        Set(write, 4, Preset(write, 4, "No line ending"));
        Set(write, 3, "ab");
        GH2HostTests.Solve(document);
        Set(write, 4, Preset(write, 4, "Both CR & NL"));
        Set(write, 3, "cd");
        GH2HostTests.Solve(document);
        board.Expect(() => board.Logged(@"< abcd\r"), "abcd and its CR at the board");

        // Input 0 false closes the port.
        Set(write, 0, false);
        GH2HostTests.Solve(document);
        // Only a port that nothing holds opens anew, at the rate asked for.
        var connection = SerialConnectionManager.Open(board.Path, 4800);
        SerialConnectionManager.Close(connection);
        Assert.Equal(4800, connection.BaudRate);
    }

    [Theory]
    [InlineData("Wildcard", "/DEV/*", "dev*")]
    [InlineData("Contains", "dev/", "/dev/nothing")]
    [InlineData("Regex", "^/dev/.", "^dev")]
    [InlineData("Starts", "/dev/", "dev")]
    [InlineData("Equals", null, "/dev")]
    [InlineData("Ends", null, "/dev")]
    public void QuerySerialPorts_FiltersTheMachinesPorts_ByTheNameInEachMatchMethod(string method, string? every, string none)
    {
        Assert.NotNull(GH2PanelTests.Platform);
        // Every port listed on Linux is a /dev path; the first, in capitals, matches only itself where the whole name counts.
        var ports = SerialPortInfo.GetPortDisplayNames();
        // The fallback gives a non-empty pattern on a machine with no ports; both expected results
        // are then empty.
        string first = ports.FirstOrDefault() ?? "/dev/ttyS0";
        var document = new Document();
        var query = GH2HostTests.Server.CreateComponent("Query Serial Ports");
        document.Add(query);
        // The match method is a toggle on the parameter of input 0.
        GH2PanelTests.Toggle(query.Parameters.Input(0), method).Click();

        // With Equals and Ends, the capitalized first port must match only itself, which shows
        // that matching ignores case.
        Assert.Equal(every is null ? ports.Where(p => p == first) : ports, Ports(every ?? first.ToUpperInvariant()));
        Assert.Empty(Ports(none));

        // Sets the pattern (also expiring the input), solves, and returns the listed port names.
        string?[] Ports(string pattern)
        {
            Set(query, 0, pattern);
            GH2HostTests.Solve(document);
            return GH2HostTests.Output(query, 0).Cast<string?>().ToArray();
        }
    }

    [Fact]
    public void UnoRead_NineOutputsFollowTheLegacyLine()
    {
        // In legacy mode the board repeatedly sends a0=512, a5=1023 and d4=1, with the option
        // --every 20.
        using var board = new BoardStandIn("legacy", "a0=512 a5=1023 d4=1 --every 20");
        var (document, read) = Place("Uno Read", board.Path);
        // Outputs 0–5 follow a0–a5; d4 appears in output 7 and d7 in output 8.
        Until(document, board, () => Values(read) == "512,0,0,0,0,1023,0,1,0", "the first line's values");
        // A line naming only a0 and d7 leaves a5 and d4 at their earlier values.
        board.Type("a0=700 d7=1");
        Until(document, board, () => Values(read) == "700,0,0,0,0,1023,0,1,1", "the changed values");
        document.Remove(read);
    }

    [Fact]
    public void UnoWrite_SendsTheNineCodeLineInEachPinsMode_OnlyWhenItChanges()
    {
        Assert.NotNull(GH2PanelTests.Platform);
        using var board = new BoardStandIn("legacy", "--every 1000");
        var (document, write) = Place("Uno Write", board.Path);
        var (d3, d6, d8, d13) = (write.Parameters.Input(3), write.Parameters.Input(5), write.Parameters.Input(6), write.Parameters.Input(11));
        // Modes are chosen through each pin parameter's panel toggles before values are set.
        GH2PanelTests.Toggle(d3, "PWM (0-255)").Click();
        GH2PanelTests.Toggle(d6, "Servo (0-180)").Click();
        // Pin 8 offers no PWM toggle, so the lookup's Single throws.
        Assert.Throws<InvalidOperationException>(() => GH2PanelTests.Toggle(d8, "PWM (0-255)"));
        ((Parameter<int>)d3).Set(128);
        ((Parameter<int>)d6).Set(90);
        ((Parameter<int>)d13).Set(1);
        GH2HostTests.Solve(document);
        Assert.Equal("PWM 128 on Pin 3", GH2HostTests.Output(write, 0)[0]);

        // Expiring and re-solving with the same values builds the same line again.
        write.Expire();
        GH2HostTests.Solve(document);
        Set(write, 11, 0);
        GH2HostTests.Solve(document);
        board.Expect(() => board.Logged("< 10000,0,0,0,0,0,30090,0,20128"), "the line with pin 13 low");
        // The line with pin 13 at 1 was built by two solves but reached the board once, so an
        // unchanged line is not resent.
        Assert.Equal(1, board.Count("< 10001,0,0,0,0,0,30090,0,20128"));
        document.Remove(write);
    }

    [Theory]
    [InlineData("Serial Read")]
    [InlineData("Serial Write")]
    [InlineData("Uno Read")]
    [InlineData("Uno Write")]
    public void AnInvalidBaud_GivesTheComponentsMessage(string name)
    {
        // open: false skips the first solve, so the baud rate is set before any solve.
        var (document, component) = Place(name, "/tmp/firefly-no-port", open: false);
        // 300 on the baud input must give the error "Invalid baud rate.".
        Set(component, 2, 300);
        // Serial Write is also given data on input 3; the others are solved with only a port and a
        // baud rate.
        if (name == "Serial Write") Set(component, 3, "data");
        GH2HostTests.Solve(document);
        document.Remove(component);
        Assert.Contains(component.Messages, m => m.Level == RuntimeMessageLevel.Error && m.Title == "Invalid baud rate.");
    }

    /// <summary>Places the component on a new document with its Port set; <paramref name="open"/> runs a solution.</summary>
    private static (Document, Component) Place(string name, string port, bool open = true)
    {
        var document = new Document();
        var component = GH2HostTests.Server.CreateComponent(name);
        document.Add(component);
        // Input 1 is the port on every component placed here.
        Set(component, 1, port);
        if (open) GH2HostTests.Solve(document);
        return (document, component);
    }

    /// <summary>Sets an input's value and expires it, as the host's <c>set</c> does.</summary>
    private static void Set<T>(Component component, int input, T value)
    {
        ((Parameter<T>)component.Parameters.Input(input)).Set(value);
        // Expired so that the next Solve recomputes with the new value.
        component.Parameters.Input(input).Expire();
    }

    private static string Preset(Component component, int input, string name) =>
        ((Parameter<string>)component.Parameters.Input(input)).Presets.Single(p => p.Name.StartsWith(name, StringComparison.Ordinal)).Value;

    /// <summary>
    /// Joins every item of output 0 with commas; an empty output gives an empty string, which the
    /// All Messages test expects.
    /// </summary>
    private static string Data(Component component) => string.Join(",", GH2HostTests.Output(component, 0));

    private static string Values(Component component) =>
        string.Join(",", Enumerable.Range(0, 9).Select(i => GH2HostTests.Output(component, i).SingleOrDefault()));

    /// <summary>Serves the document's solutions (the components' timers start them) until the condition holds.</summary>
    private static void Until(Document document, BoardStandIn board, Func<bool> condition, string what) =>
        board.Expect(() =>
        {
            // Each poll serves solutions for 20 ms, so timer-started solutions run between checks.
            document.Solution.Serve(TimeSpan.FromMilliseconds(20));
            return condition();
        }, what);
}
