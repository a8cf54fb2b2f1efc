// Stands in for Grasshopper 1 (Grasshopper.Kernel.GH_Document): the objects of a definition, their solution and the
// scheduled solutions, all on the host's one thread, and the document's own archive (objects and wires), written from
// the project's call sites and the host's part (examples/GH1Host).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GH_IO.Serialization;

namespace Grasshopper.Kernel;

public class GH_Document
{
    public delegate void GH_ScheduleDelegate(GH_Document document);

    private readonly List<GH_ScheduleDelegate> _scheduled = new List<GH_ScheduleDelegate>();
    private DateTime? _scheduledAt;
    private bool _solving;
    private bool _solveAgain;

    public List<IGH_DocumentObject> Objects { get; } = new List<IGH_DocumentObject>();
    public bool Enabled { get; set; } = true;
    public bool IsModified { get; set; }

    /// <summary>Adds a top-level object at <paramref name="index"/> (appended when out of range) and solves when asked.</summary>
    public void AddObject(IGH_DocumentObject obj, bool update, int index = int.MaxValue)
    {
        if (obj.Attributes == null) obj.CreateAttributes();
        Objects.Insert(Math.Max(0, Math.Min(index, Objects.Count)), obj);
        ((GH_DocumentObject)obj).Document = this;
        obj.AddedToDocument(this);
        IsModified = true;
        if (update) NewSolution(false);
    }

    /// <summary>Removes an object together with every wire into or out of its parameters.</summary>
    public bool RemoveObject(IGH_DocumentObject obj, bool update)
    {
        if (!Objects.Remove(obj)) return false;
        var parameters = obj is IGH_Component component ? component.Params.Input.Concat(component.Params.Output) : new[] { (IGH_Param)obj };
        foreach (var param in parameters)
        {
            foreach (var source in param.Sources.ToList()) param.RemoveSource(source);
            foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
        }
        obj.RemovedFromDocument(this);
        ((GH_DocumentObject)obj).Document = null;
        IsModified = true;
        if (update) NewSolution(false);
        return true;
    }

    /// <summary>The stand-in caches no drawing of the objects, so there is nothing to destroy.</summary>
    public void DestroyAttributeCache() { }

    /// <summary>Tells every object that the document was loaded, closed, locked, ….</summary>
    public void ChangeContext(GH_DocumentContext context)
    {
        foreach (var obj in Objects.ToList()) obj.DocumentContextChanged(this, context);
    }

    /// <summary>Solves every expired object (all of them when <paramref name="expireAllObjects"/>), upstream first.</summary>
    public void NewSolution(bool expireAllObjects)
    {
        if (!Enabled) return;
        if (_solving)
        {
            _solveAgain = true;
            return;
        }
        _solving = true;
        try
        {
            if (expireAllObjects)
                foreach (var obj in Objects.OfType<GH_ActiveObject>()) obj.Expired = true;
            do
            {
                _solveAgain = false;
                foreach (var obj in Objects.OfType<GH_ActiveObject>().ToList())
                    if (obj.Expired) obj.Solve();
            } while (_solveAgain);
        }
        finally { _solving = false; }
    }

    /// <summary>
    /// Asks for a solution <paramref name="delay"/> ms from now. Requests gather: at the earliest time asked for, every
    /// callback given so far runs, then one solution.
    /// </summary>
    public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
    {
        var due = DateTime.UtcNow.AddMilliseconds(Math.Max(0, delay));
        if (_scheduledAt == null || due < _scheduledAt) _scheduledAt = due;
        if (callback != null) _scheduled.Add(callback);
    }

    /// <summary>
    /// The host loop: for <paramref name="milliseconds"/> it raises <see cref="Rhino.RhinoApp.Idle"/> and runs the
    /// scheduled solution once it is due.
    /// </summary>
    public void RunFor(int milliseconds)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        do
        {
            Rhino.RhinoApp.RaiseIdle();
            if (_scheduledAt <= DateTime.UtcNow)
            {
                var callbacks = _scheduled.ToList();
                _scheduled.Clear();
                _scheduledAt = null;
                foreach (var callback in callbacks) callback(this);
                NewSolution(false);
            }
            Thread.Sleep(1);
        } while (DateTime.UtcNow < end);
    }

    /// <summary>
    /// Stores every object (its component GUID, instance GUID and its own <see cref="GH_ISerializable.Write"/> chunk)
    /// and every wire (source and target object by instance GUID, each with its parameter index).
    /// </summary>
    public bool Write(GH_IWriter writer)
    {
        writer.SetInt32("ObjectCount", Objects.Count);
        int wires = 0;
        for (int i = 0; i < Objects.Count; i++)
        {
            var obj = Objects[i];
            var chunk = writer.CreateChunk("Object" + i);
            chunk.SetString("ComponentGuid", obj.ComponentGuid.ToString());
            chunk.SetString("InstanceGuid", obj.InstanceGuid.ToString());
            obj.Write(chunk.CreateChunk("Data"));
            var inputs = Inputs(obj);
            for (int index = 0; index < inputs.Count; index++)
                foreach (var source in inputs[index].Sources)
                {
                    var from = source.Attributes.GetTopLevel.DocObject;
                    var wire = writer.CreateChunk("Wire" + wires++);
                    wire.SetString("Source", from.InstanceGuid.ToString());
                    wire.SetInt32("SourceIndex", Outputs(from).IndexOf(source));
                    wire.SetString("Target", obj.InstanceGuid.ToString());
                    wire.SetInt32("TargetIndex", index);
                }
        }
        writer.SetInt32("WireCount", wires);
        return true;
    }

    /// <summary>
    /// Rebuilds what <see cref="Write"/> stored: each object by its component GUID through the component server,
    /// reading its own chunk, then the wires. An object whose GUID no loaded plug-in knows is left out.
    /// </summary>
    public bool Read(GH_IReader reader)
    {
        for (int i = 0; i < reader.GetInt32("ObjectCount"); i++)
        {
            var chunk = reader.FindChunk("Object" + i);
            var obj = Instances.ComponentServer.EmitObject(new Guid(chunk.GetString("ComponentGuid")));
            if (obj == null) continue;
            ((GH_DocumentObject)obj).InstanceGuid = new Guid(chunk.GetString("InstanceGuid"));
            obj.Read(chunk.FindChunk("Data"));
            AddObject(obj, false);
        }
        for (int i = 0; i < reader.GetInt32("WireCount"); i++)
        {
            var wire = reader.FindChunk("Wire" + i);
            var from = Objects.FirstOrDefault(o => o.InstanceGuid == new Guid(wire.GetString("Source")));
            var to = Objects.FirstOrDefault(o => o.InstanceGuid == new Guid(wire.GetString("Target")));
            if (from != null && to != null)
                Inputs(to)[wire.GetInt32("TargetIndex")].AddSource(Outputs(from)[wire.GetInt32("SourceIndex")]);
        }
        return true;
    }

    /// <summary>A component's input or output parameters; a parameter placed on its own is both its input and output.</summary>
    private static IList<IGH_Param> Inputs(IGH_DocumentObject obj)
        => obj is IGH_Component component ? component.Params.Input : new List<IGH_Param> { (IGH_Param)obj };

    private static IList<IGH_Param> Outputs(IGH_DocumentObject obj)
        => obj is IGH_Component component ? component.Params.Output : new List<IGH_Param> { (IGH_Param)obj };
}
