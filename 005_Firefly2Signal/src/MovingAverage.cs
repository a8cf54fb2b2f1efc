using System.Collections.Generic;

namespace Firefly2.Signal;

/// <summary>Moving average over the last <c>size</c> samples.</summary>
public sealed class MovingAverage
{
    private readonly Queue<double> _window = new();

    /// <summary>The number of values in the window.</summary>
    public int Count => _window.Count;

    /// <summary>Feeds one sample and returns the current average.</summary>
    public double Push(double sample, int size)
    {
        if (size < 1) size = 1;

        // A smaller size on a later call trims the oldest samples first.
        _window.Enqueue(sample);
        while (_window.Count > size) _window.Dequeue();

        return Value;
    }

    /// <summary>The current average (0 when empty).</summary>
    public double Value
    {
        get
        {
            if (_window.Count == 0) return 0.0;
            double sum = 0.0;
            // The sum is recomputed on every read rather than kept running, so no rounding drift
            // accumulates.
            foreach (double v in _window) sum += v;
            return sum / _window.Count;
        }
    }

    public void Reset() => _window.Clear();
}
