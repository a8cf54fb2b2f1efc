// Stands in for Grasshopper 2 (Grasshopper2.Doc): written from the plug-in's call sites, not from Grasshopper's source.
namespace Grasshopper2.Doc;

/// <summary>Whether an object takes part in solutions.</summary>
public enum ObjectActivity
{
    Enabled,
    Disabled
}

/// <summary>How far a solution got.</summary>
public enum SolutionPhase
{
    Running,
    /// <summary>The solution ran to completion.</summary>
    Completed
}

/// <summary>How a solution is started.</summary>
public enum SolutionMode
{
    Default
}

/// <summary>The id of one solution; <c>default</c> is no solution.</summary>
public readonly record struct SolutionId(int Number);

/// <summary>One run over a document's expired objects.</summary>
public sealed class Solution(SolutionId id)
{
    public SolutionId Id { get; } = id;

    public SolutionPhase Phase { get; internal set; } = SolutionPhase.Running;
}

/// <summary>What the solution server is doing.</summary>
public sealed class SolutionState
{
    private volatile Solution? _running;

    /// <summary>The solution now running, or null between solutions (also while SolutionStopped is raised).</summary>
    public Solution? CurrentlyRunning
    {
        get => _running;
        internal set => _running = value;
    }
}

public sealed class SolutionEventArgs(Solution solution) : EventArgs
{
    public Solution Solution { get; } = solution;
}

/// <summary>
/// Runs a document's solutions on the host's thread: <see cref="Start"/> may be called from any thread and only asks
/// for a solution; the host's loop (<see cref="RunPending"/>, <see cref="Serve"/>) runs it, and raises
/// <see cref="SolutionStopped"/> there once it is over. Starts asked for before a solution runs are served by it.
/// </summary>
public sealed class SolutionServer
{
    private readonly Document _document;
    private readonly object _gate = new();
    private SolutionMode? _requested;
    private int _lastId;

    internal SolutionServer(Document document) => _document = document;

    public SolutionState State { get; } = new();

    public event EventHandler<SolutionEventArgs>? SolutionStopped;

    public void Start(SolutionMode mode = SolutionMode.Default)
    {
        lock (_gate)
        {
            _requested = mode;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Runs, on the calling thread, the solutions started so far and those their stop events start.</summary>
    public int RunPending()
    {
        int count = 0;
        while (true)
        {
            lock (_gate)
            {
                if (_requested is null) return count;
                _requested = null;
            }
            Run(new Solution(new SolutionId(++_lastId)));
            count++;
        }
    }

    /// <summary>The host's loop: runs every solution started on any thread until <paramref name="duration"/> is over.</summary>
    public void Serve(TimeSpan duration)
    {
        var end = DateTime.UtcNow + duration;
        while (true)
        {
            RunPending();
            lock (_gate)
            {
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return;
                if (_requested is null) Monitor.Wait(_gate, left);
            }
        }
    }

    private void Run(Solution solution)
    {
        State.CurrentlyRunning = solution;
        try
        {
            _document.Compute(solution);
            solution.Phase = SolutionPhase.Completed;
        }
        finally
        {
            // A solution that failed stops too, in its Running phase.
            State.CurrentlyRunning = null;
            SolutionStopped?.Invoke(this, new SolutionEventArgs(solution));
        }
    }
}
