using Firefly2.GH2;
using Firefly2.GH2.Arduino;
using Firefly2.GH2.Signal;
using Firefly2.Serial;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Framework;
using Grasshopper2.Parameters;
using Grasshopper2.UI.InputPanel;
using Grasshopper2.UI.Toolbar;
using GrasshopperIO;
using Xunit;

namespace Firefly2.GH2.Tests;

public class GH2HostTests
{
    // The host's loop blocks a pool thread the way Grasshopper's UI thread waits; the components' timers need others.
    static GH2HostTests() => ThreadPool.SetMinThreads(16, 16);

    internal static void Solve(Document document)
    {
        document.Solution.Start();
        document.Solution.RunPending();
    }

    internal static object?[] Output(Component component, int index) =>
        component.Parameters.Output(index).VolatileData.SelectMany(t => Enumerable.Range(0, t.ItemCount).Select(t.ItemAt)).ToArray();

    private static void Set<T>(Component component, int input, params T[] values) =>
        ((Parameter<T>)component.Parameters.Input(input)).Set(values);

    [Fact]
    public void Deadband_KeepsOneFilterPerItem_AndAnEmptyThresholdFallsBack()
    {
        var document = new Document();
        var deadband = new Component_Deadband();
        document.Add(deadband);
        Set(deadband, 0, 10.0, 20.0);
        Set(deadband, 1, Array.Empty<double>());
        Solve(document);
        Set(deadband, 0, 13.0, 26.0);
        deadband.Expire();
        Solve(document);
        Assert.Equal(new object?[] { 10.0, 26.0 }, Output(deadband, 0));
    }

    [Fact]
    public void AnInputThatMustExist_WithoutData_SkipsProcess()
    {
        var document = new Document();
        var deadband = new Component_Deadband();
        document.Add(deadband);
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
        Set(uno, 0, false);
        Set(uno, 3, 1);
        var d6 = (Param_WritePin)uno.Parameters.Input(5);
        d6.Mode = WritePinMode.Servo;
        d6.Set(60);
        Solve(document);
        Assert.Equal(new object?[] { "Digital HIGH on Pin 3", null, "Servo 60° on Pin 6", null, null, null, null, null, null },
            Output(uno, 0));
    }

    [Fact]
    public void ASavedDocument_ReopensWithSettingsDataAndWires()
    {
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
        document.Connect(first.Parameters.Output(0), second.Parameters.Input(0));

        var archive = new Archive();
        document.Write(archive);
        var reopened = Document.Read(Archive.FromText(archive.ToText()), server);
        Solve(reopened);

        Assert.Equal("Servo 60° on Pin 6", Output((Component)reopened.Objects[0], 0)[2]);
        Assert.Equal(new object?[] { 7.0 }, Output((Component)reopened.Objects[2], 0));
    }

    [Fact]
    public void Ramp_ResolvesItselfFromItsTimer_UntilDisabled()
    {
        var document = new Document();
        var ramp = new Component_Ramp();
        document.Add(ramp);
        int solutions = 0;
        document.Solution.SolutionStopped += (_, _) => solutions++;
        Solve(document);
        document.Solution.Serve(TimeSpan.FromMilliseconds(300));
        Assert.True(solutions > 3, $"{solutions} solutions");

        Set(ramp, 0, false);
        ramp.Expire();
        Solve(document);
        document.Solution.Serve(TimeSpan.FromMilliseconds(100));
        int stopped = solutions;
        document.Solution.Serve(TimeSpan.FromMilliseconds(200));
        Assert.Equal(stopped, solutions);
    }
}

public class GH2PanelTests
{
    private static readonly Eto.Forms.Application Platform = new(Eto.Platforms.Gtk);

    [Fact]
    public void SerialReadModeToggle_SwitchesToAllMessages_AndUndoRestoresIt()
    {
        Assert.NotNull(Platform);
        var document = new Document();
        var read = new Component_SerialRead();
        document.Add(read);
        var panel = new InputPanel();
        read.AppendToInputPanel(panel);
        var toggles = panel.Categories.Single(c => c.Name == "Data").Items.OfType<Bar>().Single().Elements.Cast<RadioToggle>().ToArray();

        toggles.Single(t => t.Nomen.Name == "All Messages").Click();
        Assert.True(read.AllMessages);
        Assert.True(document.Undo());
        Assert.False(read.AllMessages);
    }
}
