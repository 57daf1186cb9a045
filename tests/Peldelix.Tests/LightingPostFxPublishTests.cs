/*
 * Checks the post-effect parameters that are published to static state and copied into a derived
 * snapshot. A theme's saturation and bloom factor show up in the snapshot, and publishing a null
 * theme clears the flag and restores the defaults.
 */
using Peldelix.Level;
using Peldelix.Lighting;
using Xunit;

namespace Peldelix.Tests;

public class LightingPostFxPublishTests
{
    [Fact]
    public void PostEffectSnapshotCarriesThePublishedToneMapUntilANullThemeResetsIt()
    {
        var theme = new ToneMapTheme { HasAny = true };
        theme.V[23] = 0.7f;  // saturation
        theme.V[14] = 2f;    // bloom factor
        Engine_PostFxParams.Publish(theme, null, null, null);
        var seen = new Engine_PostFxModel.Derived();
        Engine_PostFxParams.Snapshot(seen);

        Assert.True(Engine_PostFxParams.HasTheme);
        Assert.Equal((0.7f, 2f), (seen.Saturation, seen.BloomFactor));
        // Without a camera and frame the sun sits at the centre, off-screen.
        Assert.Equal(new[] { 0.5f, 0.5f }, seen.SunUv);
        Assert.False(Engine_PostFxParams.SunOnScreen);

        // The same snapshot object is reused, so the earlier 0.7 and 2 must be overwritten by the
        // default values.
        Engine_PostFxParams.Publish(null, null, null, null);
        Engine_PostFxParams.Snapshot(seen);
        Assert.False(Engine_PostFxParams.HasTheme);
        Assert.Equal((ToneMapTheme.Defaults[23], ToneMapTheme.Defaults[14]), (seen.Saturation, seen.BloomFactor));
    }
}
