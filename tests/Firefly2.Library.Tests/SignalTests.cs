using Firefly2.Signal;
using Xunit;

namespace Firefly2.Library.Tests;

public class SignalTests
{
    private static T[] Run<TIn, T>(Func<TIn, T> push, params TIn[] samples) => samples.Select(push).ToArray();

    [Fact]
    public void Deadband_IgnoresSmallChanges_AndResetReseeds()
    {
        var f = new Deadband();
        Assert.Equal(new[] { 1, 1, 1.6, 1.6, 0.9 }, Run<double, double>(s => f.Push(s, 0.5), 1, 1.3, 1.6, 1.2, 0.9));
        // A negative threshold counts as zero: every differing sample is taken.
        Assert.Equal(0.95, f.Push(0.95, -1));
        f.Reset();
        Assert.False(f.HasValue);
        // The first sample after Reset is taken as is, not compared with 0.
        Assert.Equal(0.2, f.Push(0.2, 0.5));
    }

    [Fact]
    public void Debouncer_SwitchesOnlyAfterStableCount_AndResetReseeds()
    {
        var f = new Debouncer();
        Assert.Equal(new[] { true, true, true, false }, Run<bool, bool>(s => f.Push(s, 3), true, false, false, false));
        // Chatter restarts the count.
        Assert.Equal(new[] { false, false, false, false, false, true },
            Run<bool, bool>(s => f.Push(s, 3), true, true, false, true, true, true));
        f.Reset();
        Assert.False(f.State);
        Assert.True(f.Push(true, 3));
    }

    [Fact]
    public void ExponentialSmoother_BlendsByFactor_CapsFactor_AndResetReseeds()
    {
        var f = new ExponentialSmoother();
        Assert.Equal(new[] { 10.0, 12.0 }, Run<double, double>(s => f.Push(s, 0.8), 10, 20));
        // A factor of 1 is capped at 0.999, so the value still moves.
        Assert.Equal(12 * 0.999 + 1012 * 0.001, f.Push(1012, 1.0), 9);
        Assert.Equal(5.0, f.Push(5, 0.0));
        f.Reset();
        Assert.Equal(7.0, f.Push(7, 0.8));
    }

    [Fact]
    public void MedianFilter_TakesMedianOfWindow_AndResetEmpties()
    {
        var f = new MedianFilter();
        Assert.Equal(new[] { 1, 50.5, 3, 5 }, Run<double, double>(s => f.Push(s, 3), 1, 100, 3, 5));
        f.Reset();
        Assert.Equal(new[] { 1.0, 3, 3, 4 }, Run<double, double>(s => f.Push(s, 4), 1, 5, 3, 9));
        // A smaller size drops the oldest samples.
        Assert.Equal(7.0, f.Push(7, 1));
        Assert.Equal(1, f.Count);
        f.Reset();
        Assert.Equal(0.0, f.Value);
    }

    [Fact]
    public void MovingAverage_AveragesTheLastSamples_AndResetEmpties()
    {
        var f = new MovingAverage();
        Assert.Equal(new[] { 1.0, 2, 4 }, Run<double, double>(s => f.Push(s, 2), 1, 3, 5));
        Assert.Equal(9.0, f.Push(9, 1));
        f.Reset();
        Assert.Equal(0, f.Count);
        Assert.Equal(0.0, f.Value);
    }

    [Fact]
    public void OneEuroFilter_FollowsFasterWithBeta_AndResetReseeds()
    {
        static double Alpha(double cutoff) => 1.0 / (1.0 + 1.0 / (2 * Math.PI * cutoff));
        var still = new OneEuroFilter();
        Assert.Equal(0.0, still.Push(0, 1, 0));
        Assert.Equal(10 * Alpha(1), still.Push(10, 1, 0), 9);

        // beta widens the cutoff by the smoothed speed: dx = alpha(1) * 10.
        var fast = new OneEuroFilter();
        fast.Push(0, 1, 0.5);
        Assert.Equal(10 * Alpha(1 + 0.5 * Alpha(1) * 10), fast.Push(10, 1, 0.5), 9);

        // A non-positive cutoff is floored at 1e-4: the output barely moves.
        var frozen = new OneEuroFilter();
        frozen.Push(0, 0, 0);
        Assert.InRange(frozen.Push(10, 0, 0), 0, 0.01);

        fast.Reset();
        Assert.False(fast.HasValue);
        Assert.Equal(3.0, fast.Push(3, 1, 0.5));
    }

    [Fact]
    public void SchmittTrigger_KeepsStateInsideBand_AndResetReseeds()
    {
        var f = new SchmittTrigger();
        // Swapped bounds are normalised; the first sample in the band starts by the midpoint.
        Assert.Equal(new[] { true, true, false, false, true }, Run<double, bool>(s => f.Push(s, 4, 2), 3, 2.5, 1.9, 3.9, 4.1));
        f.Reset();
        Assert.False(f.Push(2.9, 2, 4));
    }

    [Fact]
    public void SlewRateLimiter_LimitsStepPerCycle_AndResetReseeds()
    {
        var f = new SlewRateLimiter();
        Assert.Equal(new[] { 0.0, 2, 4, 5, 3 }, Run<double, double>(s => f.Push(s, 2), 0, 5, 5, 5, -10));
        // A negative step counts as zero and freezes the value.
        Assert.Equal(3.0, f.Push(100, -1));
        f.Reset();
        Assert.Equal(100.0, f.Push(100, 2));
    }

    [Fact]
    public void Ramp_SawtoothOverPeriod_PauseKeepsPhase()
    {
        var ramp = new Ramp();
        Assert.Equal(0.0, ramp.AdvanceAt(true, 0, 10, 2, 100));
        Assert.Equal(5.0, ramp.AdvanceAt(true, 0, 10, 2, 101));
        Assert.Equal(2.5, ramp.AdvanceAt(true, 0, 10, 2, 102.5));
        // Disabled: the phase holds, and the paused time is not added on resume.
        Assert.Equal(2.5, ramp.AdvanceAt(false, 0, 10, 2, 103));
        Assert.Equal(2.5, ramp.AdvanceAt(true, 0, 10, 2, 110));
        Assert.Equal(5.0, ramp.AdvanceAt(true, 0, 10, 2, 110.5));
        Assert.Equal(3.0, ramp.ElapsedSeconds);
        // A non-positive period holds the output at min.
        Assert.Equal(4.0, ramp.AdvanceAt(true, 4, 10, 0, 111));
        ramp.Reset();
        Assert.Equal(0.0, ramp.AdvanceAt(true, 0, 10, 2, 500));
    }
}
