using System;

namespace Firefly2.Signal;

/// <summary>Ignores changes smaller than a threshold (simple noise threshold).</summary>
public sealed class Deadband
{
    private double _value;
    private bool _seeded;

    /// <summary>The current (filtered) value.</summary>
    public double Value => _value;
    /// <summary>True once a sample was received.</summary>
    public bool HasValue => _seeded;

    /// <summary>Feeds one sample and returns the filtered value.</summary>
    public double Push(double sample, double threshold)
    {
        // A negative threshold is treated as zero, so every differing sample is then accepted.
        if (threshold < 0.0) threshold = 0.0;

        // The first sample is taken as is; there is no prior value to compare against.
        if (!_seeded)
        {
            _value = sample;
            _seeded = true;
        }
        else if (Math.Abs(sample - _value) > threshold)
        {
            _value = sample;
        }
        return _value;
    }

    public void Reset()
    {
        _value = 0.0;
        _seeded = false;
    }
}
