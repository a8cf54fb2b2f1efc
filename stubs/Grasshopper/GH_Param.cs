// Stands in for Grasshopper 1 (Grasshopper.Kernel): parameters, their wires, volatile and persistent data, and the
// persistent parameter's context menu, written from the project's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel;

/// <summary>
/// Parameters keep their wires as paired lists: adding or removing a source updates both ends and
/// marks the parameter expired. When solved, a parameter copies every branch of each source's
/// volatile data under the same path, turning each item into T through Cast; a locked one is left
/// empty. A persistent parameter with no sources fills its volatile data from its persistent data.
/// Its menu items replace that data and ask for a new solution. Its archive writes one chunk per
/// persistent item, holding the path and a null flag, and Read rebuilds items in that order before
/// the base fields are read.
/// </summary>
public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param where T : class, IGH_Goo
{
    protected GH_Param(GH_InstanceDescription tag) : base(tag) { }

    public GH_ParamAccess Access { get; set; } = GH_ParamAccess.item;
    public bool Optional { get; set; }
    public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
    public IList<IGH_Param> Recipients { get; } = new List<IGH_Param>();
    public int SourceCount => Sources.Count;
    public GH_Structure<T> VolatileData { get; } = new GH_Structure<T>();
    IGH_Structure IGH_Param.VolatileData => VolatileData;

    public override void CreateAttributes() => Attributes = new GH_Attributes<IGH_Param>(this);

    public void AddSource(IGH_Param source)
    {
        Sources.Add(source);
        source.Recipients.Add(this);
        ExpireSolution(false);
    }

    public void RemoveSource(IGH_Param source)
    {
        Sources.Remove(source);
        source.Recipients.Remove(this);
        ExpireSolution(false);
    }

    public virtual void CollectData()
    {
        ClearData();
        foreach (var source in Sources)
            foreach (var path in source.VolatileData.Paths)
                foreach (var item in source.VolatileData.get_Branch(path))
                    AddVolatileData(path, item);
    }

    public void ClearData() => VolatileData.Clear();

    public void AddVolatileData(GH_Path path, object data) => VolatileData.Append(Cast(data), path);

    /// <summary>A T as it is, anything else through <see cref="IGH_Goo.CastFrom"/> into a new T; null stays null.</summary>
    protected T Cast(object data)
    {
        if (data == null || data is T) return (T)data;
        var goo = Activator.CreateInstance<T>();
        if (goo.CastFrom(data)) return goo;
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {data.GetType().Name} to {goo.TypeName}");
        return null;
    }

    internal override IEnumerable<IGH_Param> OutputParams => new IGH_Param[] { this };

    internal override void ComputeData()
    {
        if (Locked) ClearData();
        else Collect(this);
    }

    public override bool Write(GH_IWriter writer)
    {
        writer.SetInt32("Access", (int)Access);
        writer.SetBoolean("Optional", Optional);
        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        if (reader.ItemExists("Access")) Access = (GH_ParamAccess)reader.GetInt32("Access");
        if (reader.ItemExists("Optional")) Optional = reader.GetBoolean("Optional");
        return base.Read(reader);
    }
}

/// <summary>A parameter that holds values of its own, used while nothing is wired into it.</summary>
public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
{
    protected GH_PersistentParam(GH_InstanceDescription tag) : base(tag) { }

    public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();

    /// <summary>Replaces the persistent data with the values, each cast to T.</summary>
    public void SetPersistentData(params object[] values)
    {
        PersistentData.Clear();
        foreach (var value in values) PersistentData.Append(Cast(value));
    }

    public override void CollectData()
    {
        if (SourceCount > 0)
        {
            base.CollectData();
            return;
        }
        ClearData();
        foreach (var path in PersistentData.Paths)
            foreach (T item in PersistentData.get_Branch(path))
                VolatileData.Append(item, path);
    }

    /// <summary>The stand-in has no dialogs, so a prompt is always cancelled unless a parameter says otherwise.</summary>
    protected virtual GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;
    protected virtual GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;

    /// <summary>The stand-in keeps no undo history.</summary>
    public void RecordPersistentDataEvent(string name) { }

    public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
    {
        Menu_AppendPromptOne(menu);
        Menu_AppendPromptMore(menu);
        var custom = Menu_CustomMultiValueItem();
        if (custom != null) menu.Items.Add(custom);
        Menu_AppendManageCollection(menu);
    }

    protected virtual void Menu_AppendPromptOne(ToolStripDropDown menu)
        => Menu_AppendItem(menu, "Set one value", (s, e) =>
        {
            T value = null;
            if (Prompt_Singular(ref value) == GH_GetterResult.success) SetFromMenu(new[] { value });
        }, SourceCount == 0, false);

    protected virtual void Menu_AppendPromptMore(ToolStripDropDown menu)
        => Menu_AppendItem(menu, "Set multiple values", (s, e) =>
        {
            var values = new List<T>();
            if (Prompt_Plural(ref values) == GH_GetterResult.success) SetFromMenu(values);
        }, SourceCount == 0, false);

    protected virtual void Menu_AppendManageCollection(ToolStripDropDown menu)
        => Menu_AppendItem(menu, "Clear values", (s, e) => SetFromMenu(new T[0]), PersistentData.DataCount > 0, false);

    protected virtual ToolStripMenuItem Menu_CustomMultiValueItem() => null;

    /// <summary>Stores the values picked in a menu and solves again.</summary>
    protected void SetFromMenu(IEnumerable<T> values)
    {
        PersistentData.Clear();
        PersistentData.AppendRange(values);
        OnObjectChanged(GH_ObjectEventType.PersistentData);
        ExpireSolution(true);
    }

    public override bool Write(GH_IWriter writer)
    {
        var data = writer.CreateChunk("PersistentData");
        int count = 0;
        foreach (var path in PersistentData.Paths)
            foreach (T item in PersistentData.get_Branch(path))
            {
                var chunk = data.CreateChunk("Item" + count++);
                chunk.SetString("Path", path.ToString());
                chunk.SetBoolean("Null", item == null);
                item?.Write(chunk);
            }
        data.SetInt32("Count", count);
        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        var data = reader.FindChunk("PersistentData");
        if (data != null)
        {
            PersistentData.Clear();
            for (int i = 0; i < data.GetInt32("Count"); i++)
            {
                var chunk = data.FindChunk("Item" + i);
                T item = null;
                if (!chunk.GetBoolean("Null"))
                {
                    item = Activator.CreateInstance<T>();
                    item.Read(chunk);
                }
                PersistentData.Append(item, GH_Path.Parse(chunk.GetString("Path")));
            }
        }
        return base.Read(reader);
    }
}
