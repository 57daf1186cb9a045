using Peldelix.Level;
using Xunit;

namespace Peldelix.Tests;

public class LevelSunClockTests
{
    [Fact]
    public void AHostStepIsSpreadOverFramesAndAGenuineJumpSnaps()
    {
        // The sky node steps this once a frame with the host's day fraction.
        var clock = new SunClockInterpolator();
        Assert.Equal(0.5f, clock.Step(0.5f, false, 0.1f));
        for (int frame = 0; frame < 4; frame++)
            Assert.Equal(0.5f, clock.Step(0.5f, false, 0.1f));

        // One coarse host step: the sun moves part of the way this frame, the rest on the next.
        float first = clock.Step(0.501f, false, 0.1f);
        Assert.InRange(first, 0.5001f, 0.5009f);
        float second = clock.Step(0.501f, false, 0.1f);
        Assert.True(second > first);

        // A step over the snap threshold is taken at once.
        Assert.Equal(0.75f, clock.Step(0.75f, false, 0.1f));
    }
}
