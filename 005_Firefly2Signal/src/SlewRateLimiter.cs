namespace Firefly2.Signal;

/// <summary>
/// Limits the per-cycle change of a signal: every cycle the change is at
/// most <c>maxStep</c> (<c>change</c> per cycle). Smooths ramps.
/// </summary>
public sealed class SlewRateLimiter
{
    private double _value;
    private bool _seeded;

    /// <summary>The current (limited) value.</summary>
    public double Value => _value;
    /// <summary>True once a sample was received.</summary>
    public bool HasValue => _seeded;

    /// <summary>Feeds one sample and returns the limited value.</summary>
    public double Push(double sample, double maxStep)
    {
        // A negative step is treated as zero, which freezes the value after the first sample.
        if (maxStep < 0.0) maxStep = 0.0;

        if (!_seeded)
        {
            _value = sample;
            _seeded = true;
        }
        else
        {
            double delta = sample - _value;
            // Example with maxStep 2: value 0 and sample 5 gives 2, then 4, then 5.
            if (delta > maxStep) delta = maxStep;
            else if (delta < -maxStep) delta = -maxStep;
            _value += delta;
        }

        return _value;
    }

    public void Reset()
    {
        _value = 0.0;
        _seeded = false;
    }
}
