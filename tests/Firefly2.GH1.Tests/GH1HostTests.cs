/*
 * Runs the Grasshopper 1 plug-in inside GH1Host. The static constructor loads the plug-in assembly
 * once. Each test then makes a Host and feeds it the text commands its script reads (add, set,
 * click, solve, save, open, menu), and checks the document's objects, outputs, menus and runtime
 * messages. One test instead launches GH1Host.exe as its own mono process with a private HOME, to
 * check what it prints on start and how it installs a bundled sketch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GH1Host;
using Grasshopper.Kernel;
using Xunit;

// Mono's Windows Forms, behind the stand-in's menus, is not made for several test threads at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Firefly2.GH1.Tests;

/// <summary>The plug-in's jobs as its start, examples/GH1Host, runs them: loaded through the component server, then scripted.</summary>
public class GH1HostTests
{
    /// <summary>
    /// Runs once, before the first test here. SerialJobsTests forces it too, so the plug-in is
    /// loaded a single time whichever class starts first.
    /// </summary>
    static GH1HostTests() => Host.Load(typeof(Firefly2GH1Info).Assembly, TextWriter.Null);

    /// <summary>
    /// Flattens every branch, leaving out nulls, and turns each item's script value into a double,
    /// so numeric and 0/1 outputs compare alike.
    /// </summary>
    private static double[] Values(IGH_Param param) => param.VolatileData.AllData(true).Select(g => Convert.ToDouble(g.ScriptVariable())).ToArray();

    private static string StartHost(string bin, string home)
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(bin, "GH1Host.exe")}\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        // HOME decides where the sketch is installed: home/Arduino/Demo/Demo.ino for the test
        // below.
        start.EnvironmentVariables["HOME"] = home;
        using var process = Process.Start(start)!;
        // Closing stdin gives the host an empty script, so it exits after start-up. The output is
        // read to the end before waiting, so a full pipe cannot stall the child.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    [Fact]
    public void StartingTheHostRegistersTheCategoryAndInstallsTheBundledSketchKeepingAnEditedCopy()
    {
        // A copy of the host and the plug-in with a bundled sketch beside them, and a home of its own for Documents.
        var root = Path.Combine(Path.GetTempPath(), "gh1host-" + Guid.NewGuid().ToString("N"));
        // bin gets every dll and exe from beside the tests, so the host and plug-in start from a
        // folder that also holds the shipped sketch.
        var bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
        var home = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
            File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
        var shipped = Path.Combine(bin, "Arduino Sketches", "Demo", "Demo.ino");
        var installed = Path.Combine(home, "Arduino", "Demo", "Demo.ino");
        Directory.CreateDirectory(Path.GetDirectoryName(shipped)!);
        File.WriteAllText(shipped, "// first");
        try
        {
            var output = StartHost(bin, home);
            Assert.Contains("Category \"Firefly 2\": symbol F, short name FF2", output);
            Assert.Contains("Firefly 2 / Signal: Deadband, Debounce, Exponential Moving Average, Moving Median, One-Euro Filter, Ramp, Schmitt Trigger, Simple Moving Average, Slew-Rate Limit", output);
            // The first start copies the shipped sketch into home.
            Assert.Equal("// first", File.ReadAllText(installed));

            // A later start, with the installed copy edited and the shipped one changed, must keep
            // the edit: an existing sketch is not overwritten.
            File.WriteAllText(installed, "// edited");
            File.WriteAllText(shipped, "// second");
            StartHost(bin, home);
            Assert.Equal("// edited", File.ReadAllText(installed));
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Each filter is fed 0, 8, 0, 8, 8, 8, 30, 10, 2 over successive solves, with a steady 100 as a second item each
    /// time: the second iteration keeps a filter of its own.
    /// </summary>
    [Theory]
    [InlineData("Deadband", "Threshold 10", "0 0 0 0 0 0 30 10 10", 100)]
    [InlineData("Debounce", "Stable 3", "0 0 0 0 0 1 1 1 1", 1)]
    [InlineData("Exponential Moving Average", "Factor 0.5", "0 4 2 5 6.5 7.25 18.625 14.3125 8.15625", 100)]
    [InlineData("Moving Median", "Samples 3", "0 4 0 8 8 8 8 10 10", 100)]
    [InlineData("One-Euro Filter", "", "0 4.794354 2.362922 5.419415 6.699586 7.284776 24.482499 15.069716 6.066674", 100)]
    [InlineData("Schmitt Trigger", "Low Threshold 5", "0 0 0 0 0 0 1 1 0", 1)]
    [InlineData("Simple Moving Average", "Samples 3", "0 4 2.666667 5.333333 5.333333 8 15.333333 16 14", 100)]
    [InlineData("Slew-Rate Limit", "Max Step 5", "0 5 0 5 8 8 13 10 5", 100)]
    public void SignalFilterKeepsItsStatePerIterationOverSuccessiveSolves(string name, string setting, string expected, double steady)
    {
        var host = new Host(TextWriter.Null);
        host.Run("add f " + name);
        // A setting such as "Threshold 10" becomes "set f.Threshold 10". The One-Euro Filter runs
        // on its defaults.
        if (setting.Length > 0) host.Run("set f." + setting);
        // With Low 5 and High 20, the output stays 0 through the 8s, rises at 30, holds through 10
        // and falls at 2, as the expected row shows.
        if (name == "Schmitt Trigger") host.Run("set f.High Threshold 20");
        var output = ((IGH_Component)host.Document.Objects.Single()).Params.Output[0];
        var filtered = new List<double>();
        foreach (var value in new[] { 0, 8, 0, 8, 8, 8, 30, 10, 2 })
        {
            // Two items give two iterations, and the steady 100 shows the second keeps its own
            // state. For example, the 0.5 average gives 0, then 8*0.5+0*0.5 = 4, then 0*0.5+4*0.5
            // = 2.
            host.Run($"set f.Number {value},100");
            host.Run("solve 0");
            var values = Values(output);
            Assert.Equal(steady, values[1]);
            // Rounded to six places to match the expected strings, such as 2.666667 for (0+8+0)/3.
            filtered.Add(Math.Round(values[0], 6));
        }
        Assert.Equal(expected.Split(' ').Select(double.Parse), filtered);
    }

    [Fact]
    public void RampAdvancesWhileEnabledAndHoldsItsValueWhileDisabled()
    {
        var host = new Host(TextWriter.Null);
        host.Run("add ramp Ramp");
        host.Run("set ramp.Max 10");
        host.Run("set ramp.Period 4");
        var value = ((IGH_Component)host.Document.Objects.Single()).Params.Output[0];
        // Going by the comment below, which treats solve 1000 as one second, the ramp gains about
        // 2.5 a second at Max 10 over Period 4.
        host.Run("solve 300");
        var first = Values(value).Single();
        host.Run("solve 300");
        var second = Values(value).Single();
        // first must be at least 0.1, and at least 0.1 below second, so the ramp both started and
        // kept rising.
        Assert.InRange(first, 0.1, second - 0.1);

        host.Run("set ramp.Enable false");
        host.Run("solve 1000");
        Assert.Equal(second, Values(value).Single());

        // Resumed where it held: the second it was disabled is not added (that alone would be 2.5).
        host.Run("set ramp.Enable true");
        host.Run("solve 200");
        // Resumed for 200 ms, the ramp should gain about 0.5. Adding the disabled second would
        // give about 3, past the 1.5 allowed.
        Assert.InRange(Values(value).Single(), second + 0.1, second + 1.5);
    }

    [Fact]
    public void AMenuSettingSurvivesSavingAndOpeningTheDocument()
    {
        var output = new StringWriter();
        var host = new Host(output);
        var file = Path.GetTempFileName();
        try
        {
            host.Run("add dr Digital Read");
            host.Run("click dr \"Update on Change\"");
            var placed = host.Document.Objects.Single();
            host.Run("save " + file);
            host.Run("open " + file);
            // A different object shows that open read the file back instead of keeping the placed
            // one.
            Assert.NotSame(placed, host.Document.Objects.Single());
            output.GetStringBuilder().Clear();
            host.Run("menu dr");
        }
        finally { File.Delete(file); }
        // Carriage returns are dropped so the check holds on either line ending.
        Assert.Contains("  Update by Interval\n  Update on Change [checked]\n", output.ToString().Replace("\r", ""));
    }

    [Theory]
    [InlineData("Connect Board", "No serial port specified. Right-click the Port input to choose one.")]
    [InlineData("Digital Read", "No board. Connect one to the Board input, or right-click it to pick a connected one.")]
    [InlineData("Serial Write", "No serial port specified. Right-click the Port input to choose one.")]
    [InlineData("Stepper Jog", "No board. Connect one to the Board input, or right-click it to pick a connected one.")]
    public void AnInputLeftEmptyGivesTheComponentsOwnWarning(string name, string warning)
    {
        var host = new Host(TextWriter.Null);
        host.Run("add c " + name);
        // Solved once with every input left at its default, each component must give exactly its
        // own warning and no error.
        host.Run("solve 0");
        var component = (IGH_ActiveObject)host.Document.Objects.Single();
        Assert.Equal(new[] { warning }, component.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        Assert.Empty(component.RuntimeMessages(GH_RuntimeMessageLevel.Error));
    }
}
