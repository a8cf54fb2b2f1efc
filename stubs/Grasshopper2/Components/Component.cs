// Stands in for Grasshopper 2 (Grasshopper2.Components): written from the plug-in's call sites, not from Grasshopper's source.
using Grasshopper2.Data;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using GrasshopperIO;

namespace Grasshopper2.Components;

public enum RuntimeMessageLevel
{
    Remark,
    Warning,
    Error
}

/// <summary>A message a component left during its last solution.</summary>
public sealed record RuntimeMessage(RuntimeMessageLevel Level, string Title, string Details);

/// <summary>A component's inputs and outputs, in order.</summary>
public sealed class ParameterList
{
    internal readonly List<AbstractParameter> Inputs = new();
    internal readonly List<AbstractParameter> Outputs = new();

    public int InputCount => Inputs.Count;

    public int OutputCount => Outputs.Count;

    public AbstractParameter Input(int index) => Inputs[index];

    public AbstractParameter Output(int index) => Outputs[index];
}

/// <summary>
/// A component: its constructors make its inputs and outputs (<see cref="AddInputs"/>, <see cref="AddOutputs"/>), and a
/// solution calls <see cref="Process"/> once per item, or per twig when no input is read by item.
/// </summary>
public abstract class Component : DocumentObject
{
    private readonly List<RuntimeMessage> _messages = new();
    private ObjectActivity _activity = ObjectActivity.Enabled;

    protected Component(Nomen nomen)
    {
        Nomen = nomen;
        AddInputs(new InputAdder(this));
        AddOutputs(new OutputAdder(this));
    }

    /// <summary>Rebuilds a saved component: its parameters are made again, then given their saved state.</summary>
    protected Component(IReader reader)
    {
        InstanceId = reader.Read("instance", InstanceId);
        Nomen = DocumentIo.ReadNomen(reader.Chunk("nomen"));
        _activity = (ObjectActivity)reader.Read("activity", 0);
        DocumentIo.ReadValues(reader.Chunk("custom"), CustomValues);
        AddInputs(new InputAdder(this));
        AddOutputs(new OutputAdder(this));
        for (int i = 0; i < Parameters.InputCount; i++)
            if (reader.Chunk("input " + i) is { } chunk) Parameters.Input(i).ReadState(chunk);
        for (int i = 0; i < Parameters.OutputCount; i++)
            if (reader.Chunk("output " + i) is { } chunk) Parameters.Output(i).ReadState(chunk);
    }

    public Nomen Nomen { get; }

    public ParameterList Parameters { get; } = new();

    public IReadOnlyList<RuntimeMessage> Messages => _messages;

    public ObjectActivity Activity
    {
        get => _activity;
        set
        {
            if (_activity == value) return;
            _activity = value;
            Expire();
            ActivityChanged?.Invoke(this, new ObjectEventArgs());
        }
    }

    public event EventHandler<ObjectEventArgs>? ActivityChanged;

    protected abstract void AddInputs(InputAdder inputs);

    protected abstract void AddOutputs(OutputAdder outputs);

    protected abstract void Process(IDataAccess access);

    /// <summary>Adds each input's value control, in a category named after the input.</summary>
    public virtual void AppendToInputPanel(UI.InputPanel.InputPanel panel)
    {
        foreach (var input in Parameters.Inputs)
            using (panel.BeginCategory(input.Nomen.Name)) panel.AddControl(input.CreateValueControl());
    }

    internal void AddMessage(RuntimeMessageLevel level, string title, string details)
    {
        lock (_messages) _messages.Add(new RuntimeMessage(level, title, details));
    }

    internal override IReadOnlyList<AbstractParameter> InputParameters => Parameters.Inputs;

    internal override IReadOnlyList<AbstractParameter> OutputParameters => Parameters.Outputs;

    /// <summary>
    /// Collects each input's data and calls Process per item (longest list: a shorter list repeats its last item) or
    /// per twig, skipping an iteration where an input that must exist has no data.
    /// </summary>
    internal override void Solve(Solution solution)
    {
        lock (_messages) _messages.Clear();
        var outputs = Parameters.Outputs.Select(_ => new List<Twig>()).ToArray();
        for (int o = 0; o < outputs.Length; o++) Parameters.Outputs[o].VolatileData = outputs[o];
        if (Activity != ObjectActivity.Enabled) return;

        var inputs = Parameters.Inputs.ToArray();
        var data = inputs.Select(p => p.Collect()).ToArray();
        int branches = Math.Max(1, data.Max(d => (int?)d.Count) ?? 0);
        int index = 0;
        var missing = new HashSet<AbstractParameter>();
        for (int b = 0; b < branches; b++)
        {
            var twigs = data.Select(d => d.Count == 0 ? null : d[Math.Min(b, d.Count - 1)]).ToArray();
            int items = Math.Max(1, inputs.Select((p, i) => p.Access == Access.Item ? twigs[i]?.ItemCount ?? 0 : 0).DefaultIfEmpty(0).Max());
            for (int k = 0; k < items; k++, index++)
            {
                var access = new DataAccess(this, solution, inputs, twigs, outputs, b, k, index);
                var absent = inputs.Where((p, i) => p.Requirement == Requirement.MustExist && !access.Has(i)).ToArray();
                if (absent.Length > 0)
                {
                    missing.UnionWith(absent);
                    continue;
                }
                try
                {
                    Process(access);
                }
                catch (Exception e)
                {
                    AddMessage(RuntimeMessageLevel.Error, "Process failed.", e.Message);
                }
            }
        }
        foreach (var input in missing)
            AddMessage(RuntimeMessageLevel.Warning, "Input missing.", $"Input parameter {input.Nomen.Name} failed to collect data.");
    }

    public override void Write(IWriter writer)
    {
        writer.Write("instance", InstanceId);
        DocumentIo.WriteNomen(writer.CreateChunk("nomen"), Nomen);
        writer.Write("activity", (int)Activity);
        DocumentIo.WriteValues(writer.CreateChunk("custom"), CustomValues);
        for (int i = 0; i < Parameters.InputCount; i++) Parameters.Input(i).WriteState(writer.CreateChunk("input " + i));
        for (int i = 0; i < Parameters.OutputCount; i++) Parameters.Output(i).WriteState(writer.CreateChunk("output " + i));
    }

    public override string ToString() => Nomen.Name;
}
