using System.Diagnostics;

namespace Firefly2.Signal;

/// <summary>
/// Sawtooth oscillator for demo purposes: while <c>enabled</c>, the
/// output rises from <c>min</c> towards <c>max</c> over <c>period</c>
/// seconds and then starts again at <c>min</c>. When disabled, the time
/// reference is released so the sweep continues smoothly when enabled again.
/// </summary>
public sealed class Ramp
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _elapsedSeconds;
    private double _lastNow;
    private bool _running;

    /// <summary>The elapsed oscillator time in seconds.</summary>
    public double ElapsedSeconds => _elapsedSeconds;

    /// <summary>
    /// Advances the oscillator and returns its current value.
    /// Uses an internal stopwatch as the time source.
    /// </summary>
    public double Advance(bool enabled, double min, double max, double period)
        => AdvanceAt(enabled, min, max, period, _clock.Elapsed.TotalSeconds);

    /// <summary>Advances the oscillator at an explicit point in time (testable).</summary>
    public double AdvanceAt(bool enabled, double min, double max, double period, double nowSeconds)
    {
        if (enabled)
        {
            // On the first enabled call after a pause only the time reference is taken, so the
            // disabled interval is not added.
            if (_running)
                _elapsedSeconds += nowSeconds - _lastNow;
            _lastNow = nowSeconds;
            _running = true;
        }
        else
        {
            // Elapsed time is kept while disabled, so the output stays at the last phase.
            _running = false;
        }

        // Example: period 2 s and 5 s elapsed gives phase 0.5, so min 0 and max 10 output 5. A
        // non-positive period holds the output at min.
        double phase = period > 0.0 ? (_elapsedSeconds % period) / period : 0.0;
        return min + phase * (max - min);
    }

    public void Reset()
    {
        // The stopwatch keeps running; only the accumulated time and reference are cleared.
        _elapsedSeconds = 0.0;
        _lastNow = 0.0;
        _running = false;
    }
}
