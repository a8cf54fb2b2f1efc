/*
 * Checks the ZuiComponent bases directly in a bare GH_Document, without the host. It covers how
 * the declared parameter lists are registered on each instance, and how TryGetData and TrySetData
 * treat empty and undeclared names. It also covers how ZuiComponentParallel's Parallel computing
 * menu item switches task use, persists and cancels. Probe and Doubler are small components that
 * record what their solves see. AddObject(..., true) or NewSolution(true) solves them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Firefly2.GH1.Arduino;
using Firefly2.Serial;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using IOComponents;
using Xunit;

namespace Firefly2.GH1.Tests;

public class ZuiComponentTests
{
    /// <summary>
    /// Raw script values, so integer outputs compare as boxed ints.
    /// </summary>
    private static IEnumerable<object> Values(IGH_Param param) => param.VolatileData.AllData(true).Select(g => g.ScriptVariable());

    [Fact]
    public void EveryDefinitionIsRegisteredInOrderAsThisInstancesCopyWithItsDefault()
    {
        var write = new Component_UnoWrite();
        // A second instance, to show that the first one's changes stay its own.
        var other = new Component_UnoWrite();
        Assert.Equal(new[] { "Enable", "Port", "Baud" }, write.Params.Input.Take(3).Select(p => p.Name));
        // The Tertiary pin inputs are registered too, keeping the pin and mode that only the prototype was given.
        var pins = write.Params.Input.Skip(3).Cast<Param_WritePin>().ToList();
        // The pin inputs follow UnoWritePins.DisplayOrder and all start Digital. Pin 3 comes
        // first, named Digital 3~.
        Assert.Equal(UnoWritePins.DisplayOrder, pins.Select(p => p.Pin));
        Assert.All(pins, p => Assert.Equal(WritePinMode.Digital, p.Mode));
        Assert.Equal("Digital 3~", pins[0].Name);
        // Defaults: Enable true and Baud 115200.
        Assert.True(((Param_Boolean)write.Params.Input[0]).PersistentData.AllData(true).Cast<GH_Boolean>().Single().Value);
        Assert.Equal(115200, ((Param_Integer)write.Params.Input[2]).PersistentData.AllData(true).Cast<GH_Integer>().Single().Value);
        Assert.Equal(new[] { "Output" }, write.Params.Output.Select(p => p.Name));

        pins[0].Mode = WritePinMode.Servo;
        // Switching the first instance's pin 3 to Servo leaves the other's Digital, so each
        // instance gets its own parameter objects.
        Assert.Equal(WritePinMode.Digital, ((Param_WritePin)other.Params.Input[3]).Mode);

        var stepper = new Component_StepperWrite();
        var motor = Assert.IsType<Param_Pin>(stepper.Params.Input[1]);
        // Stepper Write's input 1 is a single-select item Param_Pin, limited to stepper mode with
        // the prefix m and defaulting to motor 1. Speed defaults to 500.
        Assert.Equal(("Motor", "stepper", "m", false, GH_ParamAccess.item), (motor.Name, motor.RequiredMode, motor.PinPrefix, motor.MultiSelect, motor.Access));
        Assert.Equal(1, motor.PersistentData.AllData(true).Cast<GH_Integer>().Single().Value);
        Assert.Equal(500, ((Param_Integer)stepper.Params.Input[stepper.Params.IndexOfInputParam("Speed")]).PersistentData.AllData(true).Cast<GH_Integer>().Single().Value);
    }

    private sealed class Probe : ZuiComponent
    {
        private static readonly ParamDefinition[] inputs =
        {
            ParamDefinition.Create<Param_Integer>("Number", "N", "", optional: true),
            ParamDefinition.Create<Param_String>("Text", "T", "", optional: true),
        };
        private static readonly ParamDefinition[] outputs = { ParamDefinition.Create<Param_String>("Result", "R", "") };

        /// <summary>
        /// One line per solve: each TryGetData result, followed by the value it gave.
        /// </summary>
        public readonly List<string> Seen = new List<string>();
        /// <summary>
        /// Starts true, so false afterwards shows that TrySetData reported the absent output.
        /// </summary>
        public bool AbsentOutputSet = true;
        public Probe() : base("Probe", "Probe", "", "Test", "Test") { }
        public override Guid ComponentGuid => new Guid("0b8f6e59-3f8a-4a53-9d1b-8e3c1f2a7d10");
        protected override ParamDefinition[] Inputs => inputs;
        protected override ParamDefinition[] Outputs => outputs;

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Seen.Add($"{TryGetData(DA, "Number", out int? number)}:{number} {TryGetData(DA, "Text", out string text)}:{text} {TryGetData(DA, "Missing", out int? _)}");
            // The value factory throws if called. No error after the solve shows that it is not
            // run for an output that does not exist.
            AbsentOutputSet = TrySetData<string>(DA, "Absent", () => throw new InvalidOperationException("evaluated"));
            TrySetData(DA, "Result", () => "done");
        }
    }

    [Fact]
    public void TryGetDataIsFalseOnAnEmptyOrAbsentInputAndTrySetDataSkipsAnAbsentOutput()
    {
        var probe = new Probe();
        ((Param_String)probe.Params.Input[1]).SetPersistentData("hello");
        // Adding with true solves at once. Number is left empty, and Text holds hello.
        new GH_Document().AddObject(probe, true);

        // The empty Number gives False with no value, Text gives True:hello, and the undeclared
        // Missing gives False.
        Assert.Equal(new[] { "False: True:hello False" }, probe.Seen);
        Assert.False(probe.AbsentOutputSet);
        Assert.Empty(probe.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        Assert.Equal(new object[] { "done" }, Values(probe.Params.Output[0]));
    }

    private sealed class Doubler : ZuiComponentParallel<int[]>
    {
        private static readonly ParamDefinition[] inputs = { ParamDefinition.Create<Param_Integer>("Number", "N", "") };
        private static readonly ParamDefinition[] outputs = { ParamDefinition.Create<Param_Integer>("Double", "D", "") };

        /// <summary>Both instances meet here only when they are computed at the same time.</summary>
        private readonly Barrier _meeting = new Barrier(2);
        /// <summary>
        /// Counts computations that met a partner at the barrier.
        /// </summary>
        public int Met;
        public override Guid ComponentGuid => new Guid("6c0d2a3e-9f41-4b7a-a8e5-2d7c9b1f4e21");
        protected override ParamDefinition[] Inputs => inputs;
        protected override ParamDefinition[] Outputs => outputs;

        /// <summary>
        /// Each instance is [input, result]. GetInstance reads the input, ComputeInstance fills
        /// slot 1, and SetInstance writes it out.
        /// </summary>
        protected override int[] GetInstance(IGH_DataAccess DA)
        {
            int number = 0;
            DA.GetData(0, ref number);
            return new[] { number, 0 };
        }

        /// <summary>The first instance computed stops the progress meter, as cancelling it does.</summary>
        public bool CancelMeter;

        protected override void ComputeInstance(int[] instance)
        {
            // Without CancelMeter, an instance waits for a partner only while tasks are on. If
            // none comes, the 10 s timeout returns false and skips the count, so a one-at-a-time
            // run cannot hang.
            if (CancelMeter) ((ZuiAttributes)Attributes).StopProgressMeter();
            else if (((IGH_TaskCapableComponent)this).UseTasks && _meeting.SignalAndWait(10000)) Interlocked.Increment(ref Met);
            instance[1] = instance[0] * 2;
        }

        protected override void SetInstance(IGH_DataAccess DA, int[] instance) => DA.SetData(0, instance[1]);
    }

    private static ToolStripMenuItem ParallelItem(IGH_DocumentObject component)
    {
        // A fresh menu each time, so Checked shows the current state.
        var menu = new ContextMenuStrip();
        component.AppendMenuItems(menu);
        return menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Parallel computing");
    }

    [Fact]
    public void ParallelComputingComputesInstancesTogetherKeepsOutputOrderAndPersists()
    {
        var doubler = new Doubler();
        ((Param_Integer)doubler.Params.Input[0]).SetPersistentData(3, 4);
        var document = new GH_Document();
        document.AddObject(doubler, true);
        Assert.Equal(new object[] { 6, 8 }, Values(doubler.Params.Output[0]));
        // Tasks are off by default, so the barrier is skipped and nothing meets.
        Assert.Equal(0, doubler.Met);

        var item = ParallelItem(doubler);
        Assert.False(item.Checked);
        item.PerformClick();
        Assert.True(((IGH_TaskCapableComponent)doubler).UseTasks);
        Assert.True(ParallelItem(doubler).Checked);

        document.NewSolution(true);
        // The instances for 3 and 4 met at the barrier, and the outputs keep their order, 6 then
        // 8.
        Assert.Equal(2, doubler.Met);
        Assert.Equal(new object[] { 6, 8 }, Values(doubler.Params.Output[0]));

        var archive = new GH_Chunk();
        // Written and read back, the task setting is kept.
        doubler.Write(archive);
        var reopened = new Doubler();
        reopened.Read(archive);
        Assert.True(((IGH_TaskCapableComponent)reopened).UseTasks);

        ParallelItem(reopened).PerformClick();
        Assert.False(((IGH_TaskCapableComponent)reopened).UseTasks);

        // A cancelled meter stops the whole run, and no output is written.
        doubler.CancelMeter = true;
        ((Param_Integer)doubler.Params.Input[0]).SetPersistentData(Enumerable.Range(1, 40).Cast<object>().ToArray());
        // With forty inputs, the first computation stops the meter. The only error is the cancel
        // exception's standard message.
        document.NewSolution(true);
        Assert.Empty(Values(doubler.Params.Output[0]));
        Assert.Equal(new[] { new OperationCanceledException().Message }, doubler.RuntimeMessages(GH_RuntimeMessageLevel.Error));
    }
}
