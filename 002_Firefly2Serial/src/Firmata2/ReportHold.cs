/*
 * Holds a per-session snapshot of target values and replaces it only when some target has moved at
 * least delta from its held value, which damps small fluctuations. ShouldRefresh answers that
 * question without changing anything, and Read runs the same check, refreshes all targets together
 * when needed and returns the held values. Forget drops a session's snapshot, and one lock guards
 * the whole map.
 */
namespace Firefly2.Serial.Firmata2;

using System;
using System.Collections.Generic;

public sealed class ReportHold
{
    private readonly object _lock=new object();
    private readonly Dictionary<BoardSession,Dictionary<string,int>> _held=new Dictionary<BoardSession,Dictionary<string,int>>();

    /// <summary>
    /// Returns true when the session has no snapshot, a target was never held, or its latest value
    /// differs by delta or more. For example, held 100, latest 105 and delta 5 gives true.
    /// </summary>
    public bool ShouldRefresh(BoardSession session,IReadOnlyList<string> targets,int delta)
    {
        if(session==null || targets==null || targets.Count==0)
        {
            return false;
        }
        // A non-positive delta turns holding off, so every call counts as needing a refresh.
        if(delta<=0)
        {
            return true;
        }
        lock(_lock)
        {
            if(!_held.TryGetValue(session,out Dictionary<string,int> snapshot))
            {
                return true;
            }
            for(int i=0;i<targets.Count;i++)
            {
                if(!snapshot.TryGetValue(targets[i],out int last))
                {
                    return true;
                }
                // A target with no latest value in the session does not by itself force a refresh.
                if(session.TryGetLatest(targets[i],out int current) && Math.Abs(current-last)>=delta)
                {
                    return true;
                }
            }
            return false;
        }
    }
    public int[] Read(BoardSession session,IReadOnlyList<string> targets,int delta)
    {
        int[] values=new int[targets.Count];
        // Without holding, latest values are returned directly, with 0 where none exists, and no
        // snapshot is created or touched.
        if(delta<=0)
        {
            for(int i=0;i<targets.Count;i++)
            {
                values[i]=session.TryGetLatest(targets[i],out int latest)?latest:0;
            }
            return values;
        }
        lock(_lock)
        {
            if(!_held.TryGetValue(session,out Dictionary<string,int> snapshot))
            {
                _held[session]=snapshot=new Dictionary<string,int>(StringComparer.Ordinal);
            }
            bool needsRefresh=false;
            for(int i=0;i<targets.Count;i++)
            {
                if(!snapshot.TryGetValue(targets[i],out int last))
                {
                    needsRefresh=true;
                    break;
                }
                if(session.TryGetLatest(targets[i],out int current) && Math.Abs(current-last)>=delta)
                {
                    needsRefresh=true;
                    break;
                }
            }
            if(needsRefresh)
            {
                // Every target is re-held together, not only the one that moved, and a target with
                // no latest value is stored as 0.
                for(int i=0;i<targets.Count;i++)
                {
                    snapshot[targets[i]]=session.TryGetLatest(targets[i],out int latest)?latest:0;
                }
            }
            for(int i=0;i<targets.Count;i++)
            {
                values[i]=snapshot.TryGetValue(targets[i],out int value)?value:0;
            }
        }
        return values;
    }
    public void Forget(BoardSession session)
    {
        lock(_lock)
        {
            _=_held.Remove(session);
        }
    }
}
