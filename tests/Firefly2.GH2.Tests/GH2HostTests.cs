/*
 * Runs the Firefly components inside an in-process Grasshopper 2 document. A shared
 * ComponentServer loads the plugin assembly once. Tests add components to a Document, set inputs,
 * and call Solve. Output flattens an output's volatile data from every branch into one array, so
 * assertions compare plain item sequences. Stateful components are checked by setting new inputs,
 * expiring the component and solving again, which shows that per-item state carries from one
 * solution to the next. Other tests round-trip a document through an Archive's text, count
 * solutions through SolutionStopped, and read or click input-panel toggles under an Eto Gtk
 * application.
 */
using Firefly2.GH2;
using Firefly2.GH2.Arduino;
using Firefly2.GH2.Signal;
using Firefly2.Serial;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Framework;
using System.Globalization;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.InputPanel;
using Grasshopper2.UI.Toolbar;
using GrasshopperIO;
using Xunit;

namespace Firefly2.GH2.Tests;

// One collection: the load test points HOME elsewhere while it bundles sketches, and every server load installs them.
[Collection("Grasshopper 2 host")]
public class GH2HostTests
{
    // The host's loop blocks a pool thread the way Grasshopper's UI thread waits; the components' timers need others.
    static GH2HostTests() => ThreadPool.SetMinThreads(16, 16);

    /// <summary>
    /// Created once when the class is first used and shared with GH2PanelTests and GH2SerialTests,
    /// so their CreateComponent calls look names up in the same loaded server.
    /// </summary>
    internal static readonly ComponentServer Server = Loaded();

    /// <summary>
    /// Builds the server that CreateComponent resolves component names against; Load is given the
    /// assembly that holds Firefly2PluginInfo.
    /// </summary>
    private static ComponentServer Loaded()
    {
        var server = new ComponentServer();
        server.Load(typeof(Firefly2PluginInfo).Assembly);
        return server;
    }

    internal static void Solve(Document document)
    {
        // Start then RunPending: the tests read outputs as soon as this returns, so both steps are
        // needed before any assertion.
        document.Solution.Start();
        document.Solution.RunPending();
    }

    /// <summary>
    /// Walks each branch of the output's tree in order and takes items 0 to ItemCount-1, so an
    /// empty output gives an empty array and null items stay null, as the Uno Write test expects.
    /// </summary>
    internal static object?[] Output(Component component, int index) =>
        component.Parameters.Output(index).VolatileData.SelectMany(t => Enumerable.Range(0, t.ItemCount).Select(t.ItemAt)).ToArray();

    /// <summary>
    /// Casts the input to Parameter&lt;T&gt;, so T must match the input's type exactly; it does not
    /// expire the input, which is why tests call Expire before re-solving.
    /// </summary>
    private static void Set<T>(Component component, int input, params T[] values) =>
        ((Parameter<T>)component.Parameters.Input(input)).Set(values);

    [Fact]
    public void Deadband_KeepsOneFilterPerItem_AndAnEmptyThresholdFallsBack()
    {
        var document = new Document();
        var deadband = new Component_Deadband();
        document.Add(deadband);
        Set(deadband, 0, 10.0, 20.0);
        // An empty threshold input; the later values show the fallback threshold holds a change of
        // 3 but passes a change of 6.
        Set(deadband, 1, Array.Empty<double>());
        Solve(document);
        Set(deadband, 0, 13.0, 26.0);
        // Setting values alone is not enough for the next Solve to recompute, so the component is
        // expired.
        deadband.Expire();
        Solve(document);
        // Item 0 moved 10→13 and is held at 10; item 1 moved 20→26 and passes, so each item keeps
        // its own filter state.
        Assert.Equal(new object?[] { 10.0, 26.0 }, Output(deadband, 0));
    }

    [Fact]
    public void AnInputThatMustExist_WithoutData_SkipsProcess()
    {
        var document = new Document();
        var deadband = new Component_Deadband();
        document.Add(deadband);
        // Input 0 never got data, so Process is skipped: the output stays empty and a warning is
        // recorded instead.
        Solve(document);
        Assert.Empty(Output(deadband, 0));
        Assert.Contains(deadband.Messages, m => m.Level == RuntimeMessageLevel.Warning);
    }

    [Fact]
    public void UnoWrite_DescribesEachPinInItsMode_AndLeavesUnsetPinsNull()
    {
        var document = new Document();
        var uno = new Component_UnoWrite();
        document.Add(uno);
        // Input 0 is false, yet the descriptions are still produced.
        Set(uno, 0, false);
        // Input 3 is pin 3, described in output slot 0; output slot i follows input i+3, so pin 6
        // (input 5) lands in slot 2.
        Set(uno, 3, 1);
        var d6 = (Param_WritePin)uno.Parameters.Input(5);
        // The mode is changed before the value is set, so 60 is described as a servo angle and not
        // as a digital level.
        d6.Mode = WritePinMode.Servo;
        d6.Set(60);
        Solve(document);
        Assert.Equal(new object?[] { "Digital HIGH on Pin 3", null, "Servo 60° on Pin 6", null, null, null, null, null, null },
            Output(uno, 0));
    }

    [Fact]
    public void ASavedDocument_ReopensWithSettingsDataAndWires()
    {
        // A separate server is loaded here; Document.Read needs a server to rebuild the components
        // from the archive.
        var server = new ComponentServer();
        server.Load(typeof(Firefly2PluginInfo).Assembly);
        var document = new Document();
        var uno = (Component_UnoWrite)server.CreateComponent("Uno Write");
        var first = new Component_Deadband();
        var second = new Component_Deadband();
        foreach (var obj in new Component[] { uno, first, second }) document.Add(obj);
        Set(uno, 0, false);
        ((Param_WritePin)uno.Parameters.Input(5)).Mode = WritePinMode.Servo;
        Set(uno, 5, 60);
        Set(first, 0, 7.0);
        // Only first has data, so the 7.0 that second shows after reopening can arrive only
        // through this wire.
        document.Connect(first.Parameters.Output(0), second.Parameters.Input(0));

        var archive = new Archive();
        document.Write(archive);
        // Round-trips through the archive's text form, so settings, data and wires must all
        // survive serialization to text.
        var reopened = Document.Read(Archive.FromText(archive.ToText()), server);
        Solve(reopened);

        // Objects keep their insertion order: index 0 is the Uno Write and index 2 is the second
        // Deadband; slot 2 describes pin 6.
        Assert.Equal("Servo 60° on Pin 6", Output((Component)reopened.Objects[0], 0)[2]);
        Assert.Equal(new object?[] { 7.0 }, Output((Component)reopened.Objects[2], 0));
    }

    [Fact]
    public void Load_InstallsTheBundledSketches_AndKeepsAUserEditedCopy()
    {
        string bundled = Path.Combine(AppContext.BaseDirectory, "Arduino Sketches");
        // HOME is pointed at a fresh temporary directory, so the sketchbook resolves to
        // Documents/Arduino beneath it.
        string home = Directory.CreateTempSubdirectory().FullName;
        string sketchbook = Path.Combine(home, "Documents", "Arduino");
        string? oldHome = Environment.GetEnvironmentVariable("HOME");
        try
        {
            // Creates the bundled sketch folders next to the test binaries, where loading looks
            // for them.
            foreach (var name in new[] { "Blink", "Fade" })
            {
                Directory.CreateDirectory(Path.Combine(bundled, name));
                File.WriteAllText(Path.Combine(bundled, name, name + ".ino"), "// shipped");
            }
            // A Fade already in the sketchbook with different text checks that an existing copy is
            // not overwritten.
            Directory.CreateDirectory(Path.Combine(sketchbook, "Fade"));
            File.WriteAllText(Path.Combine(sketchbook, "Fade", "Fade.ino"), "// edited");
            Environment.SetEnvironmentVariable("HOME", home);

            // A new server is loaded after HOME changes, because the installation happens during
            // Load.
            new ComponentServer().Load(typeof(Firefly2PluginInfo).Assembly);

            Assert.Equal("// shipped", File.ReadAllText(Path.Combine(sketchbook, "Blink", "Blink.ino")));
            Assert.Equal("// edited", File.ReadAllText(Path.Combine(sketchbook, "Fade", "Fade.ino")));
        }
        finally
        {
            // Restores HOME and removes both directories even if an assertion failed, so later
            // tests in the collection see the normal environment.
            Environment.SetEnvironmentVariable("HOME", oldHome);
            Directory.Delete(bundled, true);
            Directory.Delete(home, true);
        }
    }

    /// <summary>
    /// Each space-separated pair is one solve with two items. For example, the Exponential Moving
    /// Average of item 0 goes 100, then 100+0.1×3=100.3, then 100.3+0.1×29.7=103.27. Slew-Rate
    /// Limit moves item 0 by at most 10 per solve: 100, 103, 113, 123. Simple Moving Average item 0
    /// ends at (100+103+130+130)/4=115.75.
    /// </summary>
    [Theory]
    [InlineData("Deadband", "100,500 100,450 130,350 130,450")]
    [InlineData("Exponential Moving Average", "100,500 100.3,495 103.27,480.5 105.94,477.45")]
    [InlineData("Moving Median", "100,500 101.5,475 103,450 116.5,450")]
    [InlineData("One-Euro Filter", "100,500 101.46,457.09 124.01,357.66 127.79,440.71")]
    [InlineData("Schmitt Trigger", "0,1 0,1 0,0 0,0")]
    [InlineData("Simple Moving Average", "100,500 101.5,475 111,433.33 115.75,437.5")]
    [InlineData("Slew-Rate Limit", "100,500 103,490 113,480 123,470")]
    [InlineData("Debounce", "0,1 0,1 0,1 1,1", "0,1 1,0 1,1 1,1")]
    public void SignalComponents_FilterASequenceOverSolves_OneStatePerItem(string name, string expected,
        string samples = "100,500 103,450 130,350 130,450")
    {
        var document = new Document();
        var component = Server.CreateComponent(name);
        document.Add(component);
        var outputs = new List<string>();
        // The tokens are split on spaces into solves and on commas into items, one item per filter
        // state.
        foreach (var pair in samples.Split(' ').Select(p => p.Split(',').Select(double.Parse).ToArray()))
        {
            // Components with integer inputs get the values truncated to int; all others take the
            // doubles unchanged.
            if (component.Parameters.Input(0) is Parameter<int> integers) integers.Set(pair.Select(v => (int)v));
            else ((Parameter<double>)component.Parameters.Input(0)).Set(pair);
            // Each pair is followed by Expire so every solve recomputes and advances the state.
            component.Expire();
            Solve(document);
            // Rounds each item to at most two decimals with the invariant culture, so 433.333…
            // prints as 433.33 on any machine locale.
            outputs.Add(string.Join(",", Output(component, 0).Select(o => Convert.ToDouble(o).ToString("0.##", CultureInfo.InvariantCulture))));
        }
        Assert.Equal(expected, string.Join(" ", outputs));
    }

    [Fact]
    public void Ramp_AdvancesThroughItsReSolvesWhileEnabled_AndHoldsWhileDisabled()
    {
        var document = new Document();
        var ramp = new Component_Ramp();
        document.Add(ramp);
        // Input 3 gets 1.0, and the first Solve lets the ramp start its own re-solves.
        Set(ramp, 3, 1.0);
        int solutions = 0;
        document.Solution.SolutionStopped += (_, _) => solutions++;
        Solve(document);
        // Serve runs the solutions the component requests for 300 ms; more than three of them and
        // a value above 0.05 show that it advanced by itself.
        document.Solution.Serve(TimeSpan.FromMilliseconds(300));
        Assert.True(solutions > 3 && (double)Output(ramp, 0)[0]! > 0.05, $"{solutions} solutions, {Output(ramp, 0)[0]}");

        // Input 0 false: after 100 ms to settle, no further solutions may start, and a manual
        // solve must return the same held value.
        Set(ramp, 0, false);
        ramp.Expire();
        Solve(document);
        document.Solution.Serve(TimeSpan.FromMilliseconds(100));
        int stopped = solutions;
        var held = (double)Output(ramp, 0)[0]!;
        document.Solution.Serve(TimeSpan.FromMilliseconds(200));
        Assert.Equal(stopped, solutions);
        Solve(document);
        Assert.Equal(held, Output(ramp, 0)[0]);

        // Re-enabling must resume from the held value, rising between 0.05 and 0.5 within 200 ms
        // instead of restarting.
        Set(ramp, 0, true);
        ramp.Expire();
        Solve(document);
        document.Solution.Serve(TimeSpan.FromMilliseconds(200));
        Assert.InRange((double)Output(ramp, 0)[0]!, held + 0.05, held + 0.5);
    }

    [Fact]
    public void ReSolveRequests_MadeWhileASolutionRuns_AreCarriedByOneFollowUpSolution()
    {
        var document = new Document();
        var first = new Component_Deadband();
        var second = new Component_Deadband();
        Set(first, 0, 1.0);
        Set(second, 0, 2.0);
        // The flag makes the probe act only during the first solution, so the follow-up solution
        // does not request yet another.
        bool asked = false;
        var probe = new Probe(() =>
        {
            if (asked) return;
            asked = true;
            // New values, not expired: only the coordinator's requests make the two compute again.
            Set(first, 0, 100.0);
            Set(second, 0, 200.0);
            ReSolveCoordinator.For(document)!.Request(first);
            ReSolveCoordinator.For(document)!.Request(second);
        });
        // The probe is added after the two Deadbands it re-requests.
        foreach (var obj in new Component[] { first, second, probe }) document.Add(obj);
        int solutions = 0;
        document.Solution.SolutionStopped += (_, _) => solutions++;

        Solve(document);

        // Two solutions in total: the first, plus exactly one that serves both requests together.
        Assert.Equal(2, solutions);
        Assert.Equal(new object?[] { 100.0 }, Output(first, 0));
        Assert.Equal(new object?[] { 200.0 }, Output(second, 0));
    }

    [Theory]
    [InlineData("Connect Board", "No serial port specified.")]
    [InlineData("Analog Read", "No board.")]
    [InlineData("DAC Write", "No board.")]
    [InlineData("Tone Write", "No board.")]
    [InlineData("Serial Read", "No serial port specified.")]
    [InlineData("Uno Read", "No serial port specified.")]
    public void ABoardOrPortLeftEmpty_GivesTheComponentsOwnMessage(string name, string title)
    {
        var document = new Document();
        var component = Server.CreateComponent(name);
        document.Add(component);
        // A single solve with the board or port input empty must produce exactly one warning with
        // the given title.
        Solve(document);
        // The component is removed from the document before its messages are read.
        document.Remove(component);
        Assert.Equal(new[] { (RuntimeMessageLevel.Warning, title) }, component.Messages.Select(m => (m.Level, m.Title)));
    }

    /// <summary>Runs an action in its Process: code that runs while a solution does.</summary>
    private sealed class Probe(System.Action during) : Component(new Nomen("Probe", "Runs an action while solved."))
    {
        /// <summary>
        /// No inputs, so Process is not held back by missing data, as Deadband's is.
        /// </summary>
        protected override void AddInputs(InputAdder inputs) { }

        protected override void AddOutputs(OutputAdder outputs) { }

        protected override void Process(IDataAccess access) => during();
    }
}

[Collection("Grasshopper 2 host")]
public class GH2PanelTests
{
    /// <summary>
    /// An Eto application on Gtk, created once; tests that build input panels use Platform first,
    /// which runs this initializer before any panel exists.
    /// </summary>
    internal static readonly Eto.Forms.Application Platform = new(Eto.Platforms.Gtk);

    [Fact]
    public void SerialReadModeToggle_SwitchesToAllMessages_AndUndoRestoresIt()
    {
        Assert.NotNull(Platform);
        var document = new Document();
        var read = new Component_SerialRead();
        document.Add(read);
        var panel = new InputPanel();
        read.AppendToInputPanel(panel);
        // Expects the Data category to hold exactly one Bar made up only of RadioToggles; Single
        // and Cast throw if the panel is laid out otherwise.
        var toggles = panel.Categories.Single(c => c.Name == "Data").Items.OfType<Bar>().Single().Elements.Cast<RadioToggle>().ToArray();

        toggles.Single(t => t.Nomen.Name == "All Messages").Click();
        Assert.True(read.AllMessages);
        // Undo returns true only if the click recorded an undo step in the component's document,
        // and that step must restore AllMessages to false.
        Assert.True(document.Undo());
        Assert.False(read.AllMessages);
    }

    [Fact]
    public void PanelSettings_SurviveSavingAndOpening()
    {
        Assert.NotNull(Platform);
        var document = new Document();
        var read = GH2HostTests.Server.CreateComponent("Digital Read");
        var query = GH2HostTests.Server.CreateComponent("Query Serial Ports");
        document.Add(read);
        document.Add(query);
        Toggle(read, "On Change").Click();
        // Query Serial Ports keeps its Regex choice on the parameter of input 0, not on the
        // component itself.
        Toggle(query.Parameters.Input(0), "Regex").Click();

        var archive = new Archive();
        document.Write(archive);
        var reopened = Document.Read(Archive.FromText(archive.ToText()), GH2HostTests.Server).Objects.Cast<Component>().ToArray();

        // Confirms that the archive rebuilt the right type in its original position before toggles
        // are read from it.
        Assert.IsType<Component_DigitalRead>(reopened[0]);
        Assert.True(Toggle(reopened[0], "On Change").IsActive);
        Assert.True(Toggle(reopened[1].Parameters.Input(0), "Regex").IsActive);
    }

    /// <summary>A radio toggle of the input panel of a component or a parameter, by its name.</summary>
    internal static RadioToggle Toggle(object owner, string name)
    {
        // Each call builds a new panel, so IsActive reflects the owner's current state, such as
        // one read back from an archive.
        var panel = new InputPanel();
        if (owner is Component component) component.AppendToInputPanel(panel);
        else ((AbstractParameter)owner).AppendToInputPanel(panel);
        // Searches every category and bar; Single throws InvalidOperationException when no toggle,
        // or more than one, has that name, which the Uno Write test relies on for pin 8.
        return panel.Categories.SelectMany(c => c.Items).OfType<Bar>().SelectMany(b => b.Elements).OfType<RadioToggle>()
            .Single(t => t.Nomen.Name == name);
    }
}
