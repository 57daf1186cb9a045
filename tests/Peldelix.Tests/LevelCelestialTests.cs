/*
 * Checks that the sky theme's sun disc size, intensity and three colour channels land in slots 6
 * to 10 of the element parameter array, in that order.
 */
using Peldelix.Level;
using Xunit;

namespace Peldelix.Tests;

public class LevelCelestialTests
{
    [Fact]
    public void ElementParamsPutTheSunDiscWhereThePostEffectReadsIt()
    {
        // Engine_PostFxSunSources draws the disc at p[6] * 300 and tints it p[8..10] * p[7].
        var sky = new SkyTheme { SunDiscSize = 0.02f, SunDiscIntensity = 2f };
        sky.SunDiscColour[0] = 0.25f;
        sky.SunDiscColour[1] = 0.5f;
        sky.SunDiscColour[2] = 0.75f;

        float[] p = Engine_CelestialElements.ElementParams(sky);

        Assert.Equal(new[] { 0.02f, 2f, 0.25f, 0.5f, 0.75f }, p[6..11]);
    }
}
