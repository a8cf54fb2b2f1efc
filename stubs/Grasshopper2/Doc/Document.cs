// Stands in for Grasshopper 2 (Grasshopper2.Doc): written from the plug-in's call sites, not from Grasshopper's source.
using Grasshopper2.Data;
using Grasshopper2.Framework;
using Grasshopper2.Parameters;
using Grasshopper2.Undo;
using GrasshopperIO;

namespace Grasshopper2.Doc;

/// <summary>An object of a document: a component or a parameter.</summary>
public interface IDocumentObject
{
    Guid InstanceId { get; }

    Document? Document { get; }

    KeyedValues CustomValues { get; }

    /// <summary>Marks the object, and every object fed by it, to be computed by the next solution.</summary>
    void Expire();
}

public class ObjectEventArgs : EventArgs
{
}

public sealed class ObjectDocumentEventArgs(Document? oldDocument, Document? newDocument) : ObjectEventArgs
{
    public Document? OldDocument { get; } = oldDocument;

    public Document? NewDocument { get; } = newDocument;
}

/// <summary>What components and parameters share: identity, document, custom values, expiry and saving.</summary>
public abstract class DocumentObject : IDocumentObject
{
    private int _expired = 1;
    private Document? _document;

    public Guid InstanceId { get; private protected set; } = Guid.NewGuid();

    public virtual Document? Document => _document;

    public KeyedValues CustomValues { get; } = new();

    public event EventHandler<ObjectDocumentEventArgs>? DocumentChanged;

    /// <summary>
    /// Marks the object and, every time, those downstream: an object expired from another thread while a solution runs
    /// may still be marked when the objects after it have been computed in that solution.
    /// </summary>
    public virtual void Expire()
    {
        Interlocked.Exchange(ref _expired, 1);
        Document?.ExpireDownstream(this);
    }

    /// <summary>Adds an undo record, made before the change it undoes, to the document's undo list.</summary>
    public void AddUndoRecord(VerbNoun name, params UndoAction[] actions) => Document?.AddUndoRecord(new UndoRecord(actions));

    /// <summary>Saves the object; its (IReader) constructor rebuilds it from what this wrote.</summary>
    public abstract void Write(IWriter writer);

    /// <summary>The parameters that take data from wires, and those that give it, in order.</summary>
    internal abstract IReadOnlyList<AbstractParameter> InputParameters { get; }

    internal abstract IReadOnlyList<AbstractParameter> OutputParameters { get; }

    internal abstract void Solve(Solution solution);

    internal bool TakeExpired() => Interlocked.Exchange(ref _expired, 0) == 1;

    internal void SetDocument(Document? document)
    {
        var old = _document;
        _document = document;
        DocumentChanged?.Invoke(this, new ObjectDocumentEventArgs(old, document));
    }
}

/// <summary>A document: its objects, the wires between their parameters, its solutions and its undo list.</summary>
public sealed class Document
{
    private readonly List<DocumentObject> _objects = new();
    private readonly List<UndoRecord> _undo = new();

    public Document() => Solution = new SolutionServer(this);

    public SolutionServer Solution { get; }

    public IReadOnlyList<DocumentObject> Objects
    {
        get { lock (_objects) return _objects.ToArray(); }
    }

    public void Add(DocumentObject obj)
    {
        lock (_objects) _objects.Add(obj);
        obj.SetDocument(this);
        obj.Expire();
    }

    public void Remove(DocumentObject obj)
    {
        obj.Expire();
        foreach (var other in Objects)
            foreach (var input in other.InputParameters)
                input.Sources.RemoveAll(s => obj.OutputParameters.Contains(s));
        foreach (var input in obj.InputParameters) input.Sources.Clear();
        lock (_objects) _objects.Remove(obj);
        obj.SetDocument(null);
    }

    /// <summary>Wires <paramref name="source"/> into <paramref name="target"/>.</summary>
    public void Connect(AbstractParameter source, AbstractParameter target)
    {
        target.Sources.Add(source);
        target.Expire();
    }

    /// <summary>Undoes the last undo record; false when there is none.</summary>
    public bool Undo()
    {
        if (_undo.Count == 0) return false;
        var record = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        record.Undo();
        return true;
    }

    internal void AddUndoRecord(UndoRecord record) => _undo.Add(record);

    internal void ExpireDownstream(DocumentObject obj)
    {
        foreach (var other in Objects)
            if (other != obj && other.InputParameters.Any(p => p.Sources.Any(s => obj.OutputParameters.Contains(s))))
                other.Expire();
    }

    /// <summary>Computes every expired object, the objects feeding it first.</summary>
    internal void Compute(Solution solution)
    {
        var done = new HashSet<DocumentObject>();
        foreach (var obj in Objects) Compute(obj, done, solution);
    }

    private static void Compute(DocumentObject obj, HashSet<DocumentObject> done, Solution solution)
    {
        if (!done.Add(obj)) return;
        foreach (var input in obj.InputParameters)
            foreach (var source in input.Sources.ToArray())
                Compute(source.Owner, done, solution);
        if (obj.TakeExpired()) obj.Solve(solution);
    }

    /// <summary>Saves every object (its IoId and its own state) and the wires.</summary>
    public void Write(IWriter writer)
    {
        var objects = Objects;
        writer.Write("count", objects.Count);
        for (int i = 0; i < objects.Count; i++)
        {
            var chunk = writer.CreateChunk("object " + i);
            chunk.Write("type", IoIdAttribute.Of(objects[i].GetType())
                ?? throw new InvalidOperationException($"{objects[i].GetType().Name} has no IoId and cannot be saved."));
            objects[i].Write(chunk);
        }
        var wires = writer.CreateChunk("wires");
        int count = 0;
        foreach (var obj in objects)
            for (int i = 0; i < obj.InputParameters.Count; i++)
                foreach (var source in obj.InputParameters[i].Sources)
                    wires.Write("wire " + count++, WireEnd(source, source.Owner.OutputParameters) + ">" + $"{obj.InstanceId}:{i}");
    }

    /// <summary>Opens a saved document: each object is built through its (IReader) constructor, then the wires are laid.</summary>
    public static Document Read(IReader reader, ComponentServer server)
    {
        var document = new Document();
        int count = reader.Read("count", 0);
        for (int i = 0; i < count; i++)
        {
            var chunk = reader.Chunk("object " + i) ?? throw new InvalidDataException("Object " + i + " is missing.");
            document.Add(server.Create(chunk.Read("type", Guid.Empty), chunk));
        }
        var sources = document.Objects.SelectMany(o => o.OutputParameters.Select(p => (Key: WireEnd(p, o.OutputParameters), p)))
            .ToDictionary(e => e.Key, e => e.p);
        var targets = document.Objects.SelectMany(o => o.InputParameters.Select((p, i) => (Key: $"{o.InstanceId}:{i}", p)))
            .ToDictionary(e => e.Key, e => e.p);
        var wires = reader.Chunk("wires");
        foreach (var key in wires?.Keys ?? Array.Empty<string>())
        {
            var ends = wires.Read(key, string.Empty).Split('>');
            document.Connect(sources[ends[0]], targets[ends[1]]);
        }
        return document;
    }

    private static string WireEnd(AbstractParameter parameter, IReadOnlyList<AbstractParameter> outputs) =>
        $"{parameter.Owner.InstanceId}:{IndexOf(outputs, parameter)}";

    private static int IndexOf(IReadOnlyList<AbstractParameter> list, AbstractParameter item)
    {
        for (int i = 0; i < list.Count; i++) if (list[i] == item) return i;
        return -1;
    }
}
