// Stands in for Grasshopper 1 (Grasshopper.Kernel): the base classes of every document object, their attributes and
// the context-menu helpers, written from the project's call sites over the real Windows Forms.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;

namespace Grasshopper.Kernel;

/// <summary>Where an object sits; a parameter of a component has the component's attributes as its parent.</summary>
public class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
{
    public GH_Attributes(T owner) => Owner = owner;

    public T Owner { get; }
    public IGH_DocumentObject DocObject => Owner;
    public PointF Pivot { get; set; }
    public IGH_Attributes Parent { get; set; }
    public IGH_Attributes GetTopLevel => Parent == null ? this : Parent.GetTopLevel;

    /// <summary>The stand-in draws no canvas, so there is no layout to recompute.</summary>
    public void ExpireLayout() { }
}

public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
{
    public GH_ComponentAttributes(IGH_Component owner) : base(owner)
    {
        foreach (var param in owner.Params.Input.Concat(owner.Params.Output))
            param.Attributes.Parent = this;
    }
}

public abstract class GH_DocumentObject : IGH_DocumentObject
{
    private readonly Dictionary<string, bool> _values = new Dictionary<string, bool>();

    protected GH_DocumentObject(GH_InstanceDescription tag)
    {
        Name = tag.Name;
        NickName = tag.NickName;
        Description = tag.Description;
        Category = tag.Category;
        SubCategory = tag.SubCategory;
    }

    public string Name { get; set; }
    public string NickName { get; set; }
    public string Description { get; set; }
    public string Category { get; }
    public string SubCategory { get; }
    /// <summary>Set again by <see cref="GH_Document.Read"/> to the one the document stored.</summary>
    public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
    public abstract Guid ComponentGuid { get; }
    public virtual GH_Exposure Exposure => GH_Exposure.primary;
    protected virtual Bitmap Icon => null;
    public IGH_Attributes Attributes { get; set; }
    public abstract void CreateAttributes();

    /// <summary>Set by the document that holds this object as a top-level object.</summary>
    internal GH_Document Document { get; set; }

    /// <summary>The document of the top-level object this one belongs to.</summary>
    public GH_Document OnPingDocument()
    {
        var top = Attributes?.GetTopLevel.DocObject;
        return top != null && top != this ? top.OnPingDocument() : Document;
    }

    public virtual void ExpireSolution(bool recompute)
    {
        if (recompute) OnPingDocument()?.NewSolution(false);
    }

    public void OnObjectChanged(GH_ObjectEventType type)
    {
        var document = OnPingDocument();
        if (document != null) document.IsModified = true;
    }

    /// <summary>The stand-in keeps no undo history and draws no canvas: these two only mark the calls.</summary>
    public void RecordUndoEvent(string name) { }
    public void OnDisplayExpired(bool redraw) { }

    protected bool GetValue(string name, bool defaultValue) => _values.TryGetValue(name, out var value) ? value : defaultValue;

    protected void SetValue(string name, bool value)
    {
        _values[name] = value;
        ValuesChanged();
    }

    protected virtual void ValuesChanged() { }

    public virtual void AddedToDocument(GH_Document document) { }
    public virtual void RemovedFromDocument(GH_Document document) { }
    public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }

    public virtual bool AppendMenuItems(ToolStripDropDown menu)
    {
        AppendAdditionalMenuItems(menu);
        return true;
    }

    public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

    public virtual bool Write(GH_IWriter writer)
    {
        writer.SetString("Name", Name);
        writer.SetString("NickName", NickName);
        writer.SetString("Description", Description);
        var values = writer.CreateChunk("Values");
        foreach (var pair in _values) values.SetBoolean(pair.Key, pair.Value);
        return true;
    }

    public virtual bool Read(GH_IReader reader)
    {
        if (reader.ItemExists("Name")) Name = reader.GetString("Name");
        if (reader.ItemExists("NickName")) NickName = reader.GetString("NickName");
        if (reader.ItemExists("Description")) Description = reader.GetString("Description");
        var values = reader.FindChunk("Values");
        if (values != null)
            foreach (var name in values.ItemNames) _values[name] = values.GetBoolean(name);
        ValuesChanged();
        return true;
    }

    #region menu helpers

    public static void Menu_AppendSeparator(ToolStrip menu) => menu.Items.Add(new ToolStripSeparator());

    public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        => Menu_AppendItem(menu, text, click, null, enabled, @checked);

    public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, Image icon, bool enabled, bool @checked)
    {
        var item = new ToolStripMenuItem(text, icon, click) { Enabled = enabled, Checked = @checked };
        menu.Items.Add(item);
        return item;
    }

    /// <summary>Hosts a control (e.g. a list box) as a menu item of the given width.</summary>
    public static ToolStripControlHost Menu_AppendCustomItem(ToolStripDropDown menu, Control control, KeyEventHandler keydown, bool enabled, int width)
    {
        if (keydown != null) control.KeyDown += keydown;
        control.Width = width;
        var host = new ToolStripControlHost(control) { Enabled = enabled };
        menu.Items.Add(host);
        return host;
    }

    /// <summary>Moves <paramref name="item"/> to just after the first item whose text is one of <paramref name="insertAfter"/>.</summary>
    public static bool Menu_MoveItem(ToolStripItem item, params string[] insertAfter)
    {
        var items = item.Owner?.Items;
        if (items == null) return false;
        foreach (var text in insertAfter)
        {
            var anchor = items.Cast<ToolStripItem>().FirstOrDefault(i => i != item && i.Text == text);
            if (anchor == null) continue;
            items.Remove(item);
            items.Insert(items.IndexOf(anchor) + 1, item);
            return true;
        }
        return false;
    }

    #endregion
}

/// <summary>A document object that is solved: it holds runtime messages and may be locked (disabled).</summary>
public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
{
    private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();
    private bool _computing;

    protected GH_ActiveObject(GH_InstanceDescription tag) : base(tag) { }

    public virtual bool Locked { get; set; }

    /// <summary>True until the object is solved, and again once something upstream of it changes.</summary>
    internal bool Expired { get; set; } = true;

    public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
    {
        lock (_messages) _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
    }

    public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
    {
        lock (_messages) return _messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
    }

    public void ClearRuntimeMessages()
    {
        lock (_messages) _messages.Clear();
    }

    /// <summary>A parameter of a component expires the component; an object expires itself and everything downstream.</summary>
    public override void ExpireSolution(bool recompute)
    {
        if (Attributes?.GetTopLevel.DocObject is GH_ActiveObject top && top != this)
        {
            top.ExpireSolution(recompute);
            return;
        }
        ExpireDownstream();
        base.ExpireSolution(recompute);
    }

    internal void ExpireDownstream()
    {
        if (Expired) return;
        Expired = true;
        foreach (var recipient in OutputParams.SelectMany(p => p.Recipients))
            TopLevel(recipient).ExpireDownstream();
    }

    /// <summary>Solves this object once its upstream objects are solved; a wiring loop is cut where it closes.</summary>
    internal void Solve()
    {
        if (_computing) return;
        _computing = true;
        try
        {
            Expired = false;
            ClearRuntimeMessages();
            ComputeData();
        }
        catch (Exception ex)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
        }
        finally { _computing = false; }
    }

    /// <summary>Collects <paramref name="param"/>'s data after solving whatever feeds it.</summary>
    internal static void Collect(IGH_Param param)
    {
        foreach (var source in param.Sources)
        {
            var top = TopLevel(source);
            if (top.Expired) top.Solve();
        }
        param.CollectData();
    }

    internal static GH_ActiveObject TopLevel(IGH_DocumentObject obj)
        => (obj.Attributes?.GetTopLevel.DocObject ?? obj) as GH_ActiveObject;

    /// <summary>The parameters whose recipients depend on this object.</summary>
    internal abstract IEnumerable<IGH_Param> OutputParams { get; }

    internal abstract void ComputeData();

    public override bool Write(GH_IWriter writer)
    {
        writer.SetBoolean("Locked", Locked);
        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        if (reader.ItemExists("Locked")) Locked = reader.GetBoolean("Locked");
        return base.Read(reader);
    }
}
