// Stands in for Grasshopper 2 (Grasshopper2.Parameters): written from the plug-in's call sites, not from Grasshopper's source.
using System.Globalization;
using Eto.Forms;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Doc;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;

namespace Grasshopper2.Parameters;

/// <summary>How a component's Process sees an input: one item at a time, or a whole twig.</summary>
public enum Access
{
    Item,
    Twig
}

/// <summary>Whether a component's Process runs when an input has no data.</summary>
public enum Requirement
{
    /// <summary>The data must be there: without it Process does not run for that item or twig.</summary>
    MustExist,
    /// <summary>Process runs without it, and its GetItem/GetTwig return false.</summary>
    MayBeMissing
}

/// <summary>A parameter: an input or output of a component, or an object of its own in a document.</summary>
public abstract class AbstractParameter : DocumentObject
{
    private readonly List<Twig> _persistent = new();

    protected AbstractParameter(Nomen nomen, Access access)
    {
        Nomen = nomen;
        Access = access;
        UserName = nomen.Name;
    }

    /// <summary>Rebuilds a parameter saved as an object of its own.</summary>
    protected AbstractParameter(IReader reader)
    {
        InstanceId = reader.Read("instance", InstanceId);
        Nomen = DocumentIo.ReadNomen(reader.Chunk("nomen"));
        Access = (Access)reader.Read("access", 0);
        UserName = Nomen.Name;
        ReadState(reader);
    }

    public Nomen Nomen { get; private set; }

    /// <summary>The short name shown on the component.</summary>
    public string UserName { get; set; }

    public Access Access { get; }

    public Requirement Requirement { get; internal set; } = Requirement.MustExist;

    /// <summary>The component this parameter belongs to, or null for a parameter of its own.</summary>
    public Component? ParentObject { get; internal set; }

    public override Document? Document => ParentObject?.Document ?? base.Document;

    /// <summary>The parameters wired into this one.</summary>
    public IReadOnlyList<AbstractParameter> Inputs => Sources;

    internal List<AbstractParameter> Sources { get; } = new();

    /// <summary>The values kept with the parameter, used when nothing is wired in.</summary>
    public DataTree PersistentDataWeak => new(_persistent.ToArray());

    /// <summary>The data of the last solution: collected for an input, set by Process for an output.</summary>
    public IReadOnlyList<Twig> VolatileData { get; internal set; } = Array.Empty<Twig>();

    protected virtual IIcon IconInternal => AbstractIcon.FromText(UserName);

    internal DocumentObject Owner => (DocumentObject?)ParentObject ?? this;

    public void ModifyNameAndInfo(string name, string info) => Nomen = Nomen.WithName(name, info);

    public override void Expire()
    {
        if (ParentObject is not null) ParentObject.Expire();
        else base.Expire();
    }

    /// <summary>A control that edits the persistent data.</summary>
    public abstract Control CreateValueControl();

    /// <summary>Adds the value control, in a category named after the parameter.</summary>
    public virtual void AppendToInputPanel(UI.InputPanel.InputPanel panel)
    {
        using (panel.BeginCategory(Nomen.Name)) panel.AddControl(CreateValueControl());
    }

    /// <summary>The item as this parameter's type, or null when it cannot be one.</summary>
    internal abstract object? Cast(object? item);

    internal void SetPersistent(IEnumerable<IEnumerable<object?>> twigs)
    {
        var cast = twigs.Select(t => new Twig(t.Select(Cast))).ToArray();
        lock (_persistent)
        {
            _persistent.Clear();
            _persistent.AddRange(cast);
        }
    }

    /// <summary>The data of the wires, or the persistent data when nothing is wired, cast to this parameter's type.</summary>
    internal IReadOnlyList<Twig> Collect()
    {
        var sources = Sources.ToArray();
        var twigs = sources.Length > 0 ? sources.SelectMany(s => s.VolatileData) : PersistentDataWeak.AllTwigs;
        return VolatileData = twigs.Select(t => new Twig(t.All.Select(Cast))).ToArray();
    }

    internal override IReadOnlyList<AbstractParameter> InputParameters => new[] { this };

    internal override IReadOnlyList<AbstractParameter> OutputParameters => new[] { this };

    internal override void Solve(Solution solution) => Collect();

    public override void Write(IWriter writer)
    {
        writer.Write("instance", InstanceId);
        writer.Write("access", (int)Access);
        WriteState(writer);
    }

    internal void WriteState(IWriter writer)
    {
        DocumentIo.WriteNomen(writer.CreateChunk("nomen"), Nomen);
        writer.Write("nickname", UserName);
        DocumentIo.WriteValues(writer.CreateChunk("custom"), CustomValues);
        DocumentIo.WriteTwigs(writer.CreateChunk("data"), PersistentDataWeak.AllTwigs);
    }

    internal void ReadState(IReader reader)
    {
        Nomen = DocumentIo.ReadNomen(reader.Chunk("nomen"), Nomen);
        UserName = reader.Read("nickname", UserName);
        DocumentIo.ReadValues(reader.Chunk("custom"), CustomValues);
        SetPersistent(DocumentIo.ReadTwigs(reader.Chunk("data")));
    }

    public override string ToString() => Nomen.Name;
}

/// <summary>A parameter of values of type <typeparamref name="T"/>, with presets to pick from.</summary>
public abstract class Parameter<T> : AbstractParameter
{
    protected Parameter(Nomen nomen, Access access) : base(nomen, access) { }

    protected Parameter(IReader reader) : base(reader) { }

    public PresetList<T> Presets { get; } = new();

    /// <summary>Sets the persistent data to one item.</summary>
    public Parameter<T> Set(T value) => Set(new[] { value });

    /// <summary>Sets the persistent data to one twig of items.</summary>
    public Parameter<T> Set(IEnumerable<T> values)
    {
        SetPersistent(new[] { values.Cast<object?>() });
        return this;
    }

    internal override object? Cast(object? item)
    {
        if (item is T or null) return item;
        try { return (T)Convert.ChangeType(item, typeof(T), CultureInfo.InvariantCulture); }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException) { return null; }
    }

    /// <summary>A text box of the persistent values (comma-separated, but for text) and, with presets, a list that sets one.</summary>
    public override Control CreateValueControl()
    {
        var text = new TextBox
        {
            Text = string.Join(", ", PersistentDataWeak.AllTwigs.SelectMany(t => t.All)
                .Select(i => Convert.ToString(i, CultureInfo.InvariantCulture)))
        };
        if (Presets.Count == 0) return text;
        var list = new DropDown();
        foreach (var preset in Presets) list.Items.Add(preset.Name);
        list.SelectedIndexChanged += (_, _) =>
        {
            if (list.SelectedIndex < 0) return;
            var value = Presets[list.SelectedIndex].Value;
            text.Text = Convert.ToString(value, CultureInfo.InvariantCulture);
            Apply(new[] { value });
        };
        return new StackLayout { Items = { text, list } };
    }

    private void Apply(IEnumerable<T> values)
    {
        Set(values);
        Expire();
        Document?.Solution.Start();
    }
}

/// <summary>Named values a parameter offers to pick from.</summary>
public sealed class PresetList<T> : IReadOnlyList<Preset<T>>
{
    private readonly List<Preset<T>> _presets = new();

    public int Count => _presets.Count;

    public Preset<T> this[int index] => _presets[index];

    public void Add(string name, string info, T value) => _presets.Add(new Preset<T>(name, value));

    public void Clear() => _presets.Clear();

    public IEnumerator<Preset<T>> GetEnumerator() => _presets.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed record Preset<T>(string Name, T Value);
