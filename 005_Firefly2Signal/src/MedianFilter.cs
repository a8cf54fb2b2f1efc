using System;
using System.Collections.Generic;

namespace Firefly2.Signal;

/// <summary>Median filter: the median of the last <c>size</c> samples (for spikes).</summary>
public sealed class MedianFilter
{
    private readonly Queue<double> _window = new();

    /// <summary>The number of values the median is computed over.</summary>
    public int Count => _window.Count;

    /// <summary>Feeds one sample and returns the current median.</summary>
    public double Push(double sample, int size)
    {
        if (size < 1) size = 1;

        // Shrinking size on a later call drops the oldest samples until the window fits.
        _window.Enqueue(sample);
        while (_window.Count > size) _window.Dequeue();

        return Value;
    }

    /// <summary>The current median (0 when empty).</summary>
    public double Value
    {
        get
        {
            int n = _window.Count;
            if (n == 0) return 0.0;
            // Sorts a copy on every read, so the queue keeps arrival order for eviction.
            var sorted = _window.ToArray();
            Array.Sort(sorted);
            int mid = n / 2;
            // Even counts average the two middle values: window 1,5,3,9 gives (3+5)/2 = 4.
            return n % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
        }
    }

    public void Reset() => _window.Clear();
}
