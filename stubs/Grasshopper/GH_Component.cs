// Stands in for Grasshopper 1 (Grasshopper.Kernel): components, their parameter registration and the solution that
// runs SolveInstance over the branches and items of the inputs, written from the project's call sites.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;

namespace Grasshopper.Kernel;

public abstract class GH_Component : GH_ActiveObject, IGH_Component
{
    protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        : base(new GH_InstanceDescription(name, nickname, description, category, subCategory))
    {
        Params = new GH_ComponentParamServer(this);
        RegisterInputParams(new GH_InputParamManager(this));
        RegisterOutputParams(new GH_OutputParamManager(this));
    }

    public GH_ComponentParamServer Params { get; }
    public string Message { get; set; }

    protected abstract void RegisterInputParams(GH_InputParamManager pManager);
    protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
    protected abstract void SolveInstance(IGH_DataAccess DA);
    protected virtual void BeforeSolveInstance() { }
    protected virtual void AfterSolveInstance() { }

    public override void CreateAttributes() => Attributes = new GH_ComponentAttributes(this);

    /// <summary>The component menu: "Enabled" (unlocks and locks), then the component's own items.</summary>
    public override bool AppendMenuItems(ToolStripDropDown menu)
    {
        Menu_AppendItem(menu, "Enabled", (s, e) =>
        {
            Locked = !Locked;
            ExpireSolution(true);
        }, true, !Locked);
        return base.AppendMenuItems(menu);
    }

    public override void AppendAdditionalMenuItems(ToolStripDropDown menu) => AppendAdditionalComponentMenuItems(menu);

    protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

    internal override IEnumerable<IGH_Param> OutputParams => Params.Output;

    /// <summary>
    /// Collects every input, then runs BeforeSolveInstance, SolveInstance per iteration and AfterSolveInstance. An
    /// input that is not optional and holds no data stops the iterations with a warning. A task-capable component
    /// that uses tasks first runs every iteration with InPreSolve set, then again to write its outputs.
    /// </summary>
    internal override void ComputeData()
    {
        foreach (var input in Params.Input) Collect(input);
        foreach (var output in Params.Output) output.ClearData();
        if (Locked) return;

        BeforeSolveInstance();
        var empty = Params.Input.Where(p => !p.Optional && p.VolatileData.DataCount == 0).ToList();
        foreach (var input in empty)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.NickName} failed to collect data");
        if (empty.Count == 0)
        {
            if (this is IGH_TaskCapableComponent tasks && tasks.UseTasks)
            {
                tasks.InPreSolve = true;
                try { Iterate(); }
                finally { tasks.InPreSolve = false; }
                foreach (var output in Params.Output) output.ClearData();
            }
            Iterate();
        }
        AfterSolveInstance();
    }

    /// <summary>
    /// One pass per branch (the inputs with fewer branches repeat their last one), and within a branch one iteration
    /// per item of the longest item-access input (shorter ones repeat their last item); a list-access input hands over
    /// its whole branch. Outputs go to the path of the branch, list outputs of a multi-item branch to one sub-branch
    /// per iteration.
    /// </summary>
    private void Iterate()
    {
        var inputs = Params.Input;
        var lead = inputs.OrderByDescending(p => p.VolatileData.PathCount).FirstOrDefault();
        int branches = Math.Max(1, lead?.VolatileData.PathCount ?? 0);
        int iteration = 0;
        for (int b = 0; b < branches; b++)
        {
            var path = lead != null && lead.VolatileData.PathCount > 0 ? lead.VolatileData.Paths[b] : new GH_Path(0);
            var data = inputs.Select(p => Branch(p.VolatileData, b)).ToArray();
            int items = 1;
            for (int i = 0; i < inputs.Count; i++)
                if (inputs[i].Access == GH_ParamAccess.item) items = Math.Max(items, data[i].Count);
            for (int k = 0; k < items; k++)
            {
                // An exception thrown by SolveInstance becomes an error message holding only its
                // text in this stub, while Grasshopper puts "Solution exception:" in front of the
                // text.
                try { SolveInstance(new GH_DataAccess(this, data, k, items > 1 ? path : null, path, iteration++)); }
                catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
            }
        }
    }

    private static IList Branch(IGH_Structure structure, int index)
        => structure.PathCount == 0 ? new object[0] : structure.get_Branch(structure.Paths[Math.Min(index, structure.PathCount - 1)]);

    /// <summary>Writes each parameter into a chunk of its own ("Input0", "Output0", …) after the component's items.</summary>
    public override bool Write(GH_IWriter writer)
    {
        // Chunks here are named Input0, Output0 and so on, while Grasshopper writes "param_input"
        // and "param_output" chunks with an index. A file written by one therefore won't restore
        // the parameters in the other.
        for (int i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("Input" + i));
        for (int i = 0; i < Params.Output.Count; i++) Params.Output[i].Write(writer.CreateChunk("Output" + i));
        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        for (int i = 0; i < Params.Input.Count; i++)
            if (reader.FindChunk("Input" + i) is GH_IReader chunk) Params.Input[i].Read(chunk);
        for (int i = 0; i < Params.Output.Count; i++)
            if (reader.FindChunk("Output" + i) is GH_IReader chunk) Params.Output[i].Read(chunk);
        return base.Read(reader);
    }

    public class GH_InputParamManager
    {
        private readonly GH_Component _owner;
        internal GH_InputParamManager(GH_Component owner) => _owner = owner;

        public int AddParameter(IGH_Param param) => _owner.Params.Register(_owner.Params.Input, param);

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access)
            => AddParameter(new Param_Number { Name = name, NickName = nickname, Description = description, Access = access });

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double defaultValue)
            => AddParameter(WithDefault(new Param_Number { Name = name, NickName = nickname, Description = description, Access = access}, defaultValue));

        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access)
            => AddParameter(new Param_Integer { Name = name, NickName = nickname, Description = description, Access = access });

        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int defaultValue)
            => AddParameter(WithDefault(new Param_Integer { Name = name, NickName = nickname, Description = description, Access = access}, defaultValue));

        private static IGH_Param WithDefault<T>(GH_PersistentParam<T> param, object value) where T : class, Types.IGH_Goo
        {
            param.SetPersistentData(value);
            return param;
        }
    }

    public class GH_OutputParamManager
    {
        private readonly GH_Component _owner;
        internal GH_OutputParamManager(GH_Component owner) => _owner = owner;

        public int AddParameter(IGH_Param param) => _owner.Params.Register(_owner.Params.Output, param);

        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
            => AddParameter(new Param_String { Name = name, NickName = nickname, Description = description, Access = access });

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access)
            => AddParameter(new Param_Number { Name = name, NickName = nickname, Description = description, Access = access });

        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access)
            => AddParameter(new Param_Integer { Name = name, NickName = nickname, Description = description, Access = access });
    }
}

public class GH_ComponentParamServer
{
    private readonly IGH_Component _owner;
    internal GH_ComponentParamServer(IGH_Component owner) => _owner = owner;

    public List<IGH_Param> Input { get; } = new List<IGH_Param>();
    public List<IGH_Param> Output { get; } = new List<IGH_Param>();

    public int IndexOfInputParam(string name) => Input.FindIndex(p => p.Name == name);
    public int IndexOfOutputParam(string name) => Output.FindIndex(p => p.Name == name);

    internal int Register(List<IGH_Param> list, IGH_Param param)
    {
        param.CreateAttributes();
        param.Attributes.Parent = _owner.Attributes;
        list.Add(param);
        return list.Count - 1;
    }
}

/// <summary>One iteration's view of a component's inputs and outputs.</summary>
internal sealed class GH_DataAccess : IGH_DataAccess
{
    private readonly GH_Component _owner;
    private readonly IList[] _inputs;
    private readonly int _item;
    private readonly GH_Path _listPathBase;
    private readonly GH_Path _path;

    public GH_DataAccess(GH_Component owner, IList[] inputs, int item, GH_Path listPathBase, GH_Path path, int iteration)
    {
        _owner = owner;
        _inputs = inputs;
        _item = item;
        _listPathBase = listPathBase;
        _path = path;
        Iteration = iteration;
    }

    public int Iteration { get; }

    public bool GetData<T>(int index, ref T destination)
    {
        if (index < 0 || index >= _inputs.Length || _inputs[index].Count == 0) return false;
        var item = _inputs[index][Math.Min(_item, _inputs[index].Count - 1)];
        // A value that doesn't convert just gives false in this stub, while Grasshopper also adds
        // a "Data conversion failed" error message to the component.
        if (!TryCast(item, out T value)) return false;
        destination = value;
        return true;
    }

    public bool GetDataList<T>(int index, List<T> list)
    {
        if (index < 0 || index >= _inputs.Length) return false;
        foreach (var item in _inputs[index])
            if (TryCast(item, out T value)) list.Add(value);
        return _inputs[index].Count > 0;
    }

    public bool GetDataList<T>(string name, List<T> list) => GetDataList(_owner.Params.IndexOfInputParam(name), list);

    private static bool TryCast<T>(object item, out T value)
    {
        value = default;
        if (item is T same) value = same;
        else if (!(item is Types.IGH_Goo goo && goo.CastTo(out value))) return false;
        return true;
    }

    public bool SetData(int index, object data)
    {
        if (index < 0 || index >= _owner.Params.Output.Count) return false;
        _owner.Params.Output[index].AddVolatileData(_path, data);
        return true;
    }

    public bool SetData(string name, object data) => SetData(_owner.Params.IndexOfOutputParam(name), data);

    public bool SetDataList(int index, IEnumerable data)
    {
        if (index < 0 || index >= _owner.Params.Output.Count) return false;
        var output = _owner.Params.Output[index];
        var path = _listPathBase?.AppendElement(_item) ?? _path;
        foreach (var item in data) output.AddVolatileData(path, item);
        return true;
    }

    public bool SetDataList(string name, IEnumerable data) => SetDataList(_owner.Params.IndexOfOutputParam(name), data);
}
