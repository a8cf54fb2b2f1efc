// Stands in for Grasshopper 1 (Grasshopper.Kernel.GH_Document): the objects of a definition, their solution and the
// scheduled solutions, all on the host's one thread, written from the project's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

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
}
