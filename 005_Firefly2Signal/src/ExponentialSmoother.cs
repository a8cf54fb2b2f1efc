namespace Firefly2.Signal;

/// <summary>
/// Exponential smoother: <c>value = value * factor + sample * (1 - factor)</c>.
/// With <c>factor = 0</c> the output tracks the input directly; higher
/// values smooth more strongly but react more slowly.
/// </summary>
public sealed class ExponentialSmoother
{
    private double _value;
    private bool _seeded;

    /// <summary>The current (smoothed) value.</summary>
    public double Value => _value;
    /// <summary>True once a sample was received.</summary>
    public bool HasValue => _seeded;

    /// <summary>Feeds one sample and returns the smoothed value.</summary>
    public double Push(double sample, double factor)
    {
        // Capped below 1 so a new sample always has some weight; at exactly 1 the value would
        // freeze.
        if (factor < 0.0) factor = 0.0;
        else if (factor > 0.999) factor = 0.999;

        if (!_seeded)
        {
            _value = sample;
            _seeded = true;
        }
        else
        {
            // Example with factor 0.8: value 10, sample 20 gives 10*0.8 + 20*0.2 = 12.
            _value = _value * factor + sample * (1.0 - factor);
        }
        return _value;
    }

    public void Reset()
    {
        _value = 0.0;
        _seeded = false;
    }
}
