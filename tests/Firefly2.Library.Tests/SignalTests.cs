using Firefly2.Signal;
using Xunit;

namespace Firefly2.Library.Tests;

public class SignalTests
{
    [Fact]
    public void MovingAverage_AveragesTheLastSamples()
    {
        var avg = new MovingAverage();
        Assert.Equal(1, avg.Push(1, 2));
    }
}
