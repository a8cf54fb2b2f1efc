namespace Firefly2.Signal;

/// <summary>
/// Schmitt trigger (hysteresis): turns on at <c>high</c>, turns off again
/// only at <c>low</c>. Suppresses chatter around a switching point.
/// </summary>
public sealed class SchmittTrigger
{
    private bool _state;
    private bool _seeded;

    /// <summary>The current trigger state.</summary>
    public bool State => _state;
    /// <summary>True once a sample was received.</summary>
    public bool HasValue => _seeded;

    /// <summary>Feeds one sample; <c>low</c>/<c>high</c> form the hysteresis band.</summary>
    public bool Push(double sample, double low, double high)
    {
        if (low > high)
        {
            // Normalize instead of throwing in a scan loop.
            (low, high) = (high, low);
        }

        if (!_seeded)
        {
            // The first sample inside the band picks the state by the midpoint: with low 2 and
            // high 4, a sample of 3 starts on.
            _state = sample >= high || (sample > low && sample >= (low + high) / 2.0);
            _seeded = true;
        }
        else if (_state && sample <= low)
        {
            _state = false;
        }
        else if (!_state && sample >= high)
        {
            _state = true;
        }

        return _state;
    }

    public void Reset()
    {
        _state = false;
        _seeded = false;
    }
}
