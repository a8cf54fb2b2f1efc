using System;

namespace Firefly2.Signal;

/// <summary>
/// 1€ filter (One-Euro filter, Casiez et al.): an adaptive low-pass filter
/// that reduces jitter at low speeds and reacts quickly at high speeds.
///
/// Two parameters:
/// <list type="bullet">
/// <item><description><c>minCutoff</c>: cutoff frequency [Hz] at low speeds — lower values mean less jitter but more lag.</description></item>
/// <item><description><c>beta</c>: cutoff frequency increment per speed [factor] — higher values follow fast movements more responsively.</description></item>
/// </list>
/// </summary>
public sealed class OneEuroFilter
{
    /// <summary>Cutoff frequency [Hz] for the derivative (fixed, 1 Hz).</summary>
    private const double DerivativeCutoff = 1.0;

    private double _xPrev;
    private double _dxPrev;
    private bool _seeded;

    /// <summary>The current (filtered) value.</summary>
    public double Value => _xPrev;
    /// <summary>True once a sample was received.</summary>
    public bool HasValue => _seeded;

    private static double Alpha(double cutoff)
    {
        // tau = 1 / (2*pi*cutoff), alpha = 1 / (1 + tau) with dt = 1.
        double tau = 1.0 / (2.0 * Math.PI * cutoff);
        // With dt = 1 and cutoff 1 Hz, tau is about 0.159 and alpha about 0.863; a higher cutoff
        // pushes alpha toward 1.
        return 1.0 / (1.0 + tau);
    }

    /// <summary>
    /// Feeds one sample and returns the filtered value.
    /// With <c>beta = 0</c> and <c>minCutoff = 0</c>, the output barely
    /// reacts; increase <c>beta</c> for faster response to fast movements.
    /// </summary>
    public double Push(double sample, double minCutoff, double beta)
    {
        // A non-positive cutoff would make tau infinite or negative; a small positive floor keeps
        // alpha just above zero.
        if (minCutoff <= 0.0) minCutoff = 1e-4;
        if (beta < 0.0) beta = 0.0;

        if (!_seeded)
        {
            _xPrev = sample;
            // The derivative starts at zero so the first filtered step uses only minCutoff.
            _dxPrev = 0.0;
            _seeded = true;
            return _xPrev;
        }

        // Derivative at fixed dt=1 (the PLC scan time is not needed here).
        double rawDx = sample - _xPrev;
        double aD = Alpha(DerivativeCutoff);
        // The derivative is itself smoothed before it steers the cutoff, so a single spike widens
        // the cutoff less.
        double dx = _dxPrev + aD * (rawDx - _dxPrev);
        _dxPrev = dx;

        // Adaptive cutoff: higher speed -> higher cutoff (less lag).
        double cutoff = minCutoff + beta * Math.Abs(dx);
        // Example: minCutoff 1, beta 0.5, |dx| 4 gives cutoff 3 and alpha about 0.95, so the
        // output follows the sample closely.
        double a = Alpha(cutoff);
        double x = _xPrev + a * (sample - _xPrev);
        _xPrev = x;
        return x;
    }

    public void Reset()
    {
        _xPrev = 0.0;
        _dxPrev = 0.0;
        _seeded = false;
    }
}
