using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Grasshopper2.Doc;

namespace Firefly2.GH2;

/// <summary>
/// Coalesces hardware-driven expirations into a single Grasshopper resolve pass.
///
/// A Firefly component's hardware callback needs the canvas to update. This coordinator
/// expires each reporting component (<c>IDocumentObject.Expire()</c>) and starts a solution
/// only when none is running; components that report while a pass is in flight are kept
/// pending and kicked together when that pass completes (<c>SolutionStopped</c>) — one
/// resolve, not one per sample.
/// </summary>
public sealed class ReSolveCoordinator
{
    // One coordinator per document: every Firefly2 block on a canvas coalesces its
    // reports into one pass. ConditionalWeakTable keys weakly on the document, so a
    // closed document's coordinator is collected with it — no manual teardown.
    private static readonly ConditionalWeakTable<Document, ReSolveCoordinator> _table = new();

    /// <summary>
    /// The document's shared coordinator, created on first use. Null when <paramref name="document"/>
    /// is null.
    /// </summary>
    public static ReSolveCoordinator? For(Document? document) =>
        document is null ? null : _table.GetValue(document, static d => new ReSolveCoordinator(d));

    /// <summary>
    /// Guards _pending and _kicking. Request can arrive from timer threads while SolutionStopped
    /// arrives from the solver.
    /// </summary>
    private readonly object _gate = new();
    private readonly Document _document;
    /// <summary>
    /// A set, so a component that reports many times between passes is expired only once.
    /// </summary>
    private readonly HashSet<IDocumentObject> _pending = new();
    private bool _kicking; // re-entrancy guard for the kick loop below

    private ReSolveCoordinator(Document document)
    {
        _document = document;

        // Kick at the close of a pass: expirations that arrived while it ran are
        // carried by one follow-up resolve.
        _document.Solution.SolutionStopped += (_, _) =>
        {
            // The lock is taken here too, because this handler can interleave with Request calls
            // on other threads.
            lock (_gate)
            {
                TryKick();
            }
        };
    }

    /// <summary>
    /// Marks <paramref name="component"/> for re-computation and records that the document needs a
    /// resolve pass. Safe to call from any thread.
    /// </summary>
    public void Request(IDocumentObject? component)
    {
        // Null requests are ignored rather than queued.
        if (component is null) return;

        lock (_gate)
        {
            _pending.Add(component);
            TryKick();
        }
    }

    // Requires _gate. Starts a resolve pass only when one is needed and none is running.
    // If a pass is already in flight we simply leave _pending intact — SolutionStopped (for
    // that pass) will come next and re-enter TryKick to start the follow-up.
    private void TryKick()
    {
        // C# locks are re-entrant. If Expire or Start calls back into TryKick on this thread, this
        // returns early instead of nesting a second kick.
        if (_kicking) return;                       // we are already inside a kick
        if (_pending.Count == 0) return;            // nothing new to resolve
        // Leaving _pending untouched here is what defers the work. The stop event of the running
        // pass re-enters TryKick.
        if (_document.Solution.State.CurrentlyRunning is not null) return; // a pass is live

        _kicking = true;
        try
        {
            // Flag every component that reported since the last pass, then start ONE
            // resolve.
            foreach (IDocumentObject component in _pending) component.Expire();
            // Cleared before Start, so the set only holds reports that no started pass has covered
            // yet.
            _pending.Clear();
            _document.Solution.Start();
        }
        finally
        {
            _kicking = false;
        }
    }
}
