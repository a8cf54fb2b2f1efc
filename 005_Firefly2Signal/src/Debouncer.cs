namespace Firefly2.Signal;

/// <summary>
/// Digital debounce: the output only switches after the input has been
/// stable for a number of cycles (prevents chatter). Not a dead-band —
/// it reacts to a change only after <c>stableCount</c> consecutive cycles.
/// </summary>
public sealed class Debouncer
{
    private bool _state;
    private bool _candidate;
    private int _count;
    private bool _seeded;

    /// <summary>The debounced state.</summary>
    public bool State => _state;
    /// <summary>True once a sample was received.</summary>
    public bool HasValue => _seeded;

    /// <summary>Feeds one sample and returns the debounced state.</summary>
    public bool Push(bool sample, int stableCount)
    {
        if (stableCount < 1) stableCount = 1;

        if (!_seeded)
        {
            // The first sample sets the state at once without waiting for stability.
            _state = sample;
            _candidate = sample;
            _count = 1;
            _seeded = true;
            return _state;
        }

        if (sample == _candidate)
        {
            // Capped so a long stable input cannot overflow the counter.
            if (_count < int.MaxValue) _count++;
        }
        else
        {
            // Any differing sample restarts the count, so the new level must hold stableCount
            // cycles in a row.
            _candidate = sample;
            _count = 1;
        }

        // With stableCount 3, input true,false,false,false switches the state to false on the
        // fourth call.
        if (_count >= stableCount)
        {
            _state = _candidate;
        }
        return _state;
    }

    public void Reset()
    {
        _state = false;
        _candidate = false;
        _count = 0;
        _seeded = false;
    }
}
