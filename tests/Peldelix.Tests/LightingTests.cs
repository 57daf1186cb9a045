/*
 * Covers three lighting helpers: deriving post-effect parameters from a tone map theme, choosing
 * how the colour layer is reached from its format and usage bits, and seeding a day set from
 * painted grid cells.
 */
using Godot;
using Peldelix.Level;
using Peldelix.Lighting;
using Xunit;

namespace Peldelix.Tests;

public class LightingTests
{
    [Fact]
    public void PostEffectParametersFollowTheLightingTheme()
    {
        var theme = new ToneMapTheme();
        theme.V[9] = 0.2f;   // black/white blend
        theme.V[10] = 0.5f;  // black mid
        theme.V[1] = 0.6f;   // knee
        theme.V[2] = 1f;     // percentile bias
        theme.V[4] = 0.4f;   // 99th percentile
        theme.V[15] = 10f;   // bloom blur size
        theme.V[32] = 2f; theme.V[33] = 4f; theme.V[34] = 30f; theme.V[35] = 90f; theme.V[36] = 0.5f; theme.V[37] = 0.25f;
        var derived = new Engine_PostFxModel.Derived();
        // The values 0.3, 0 and 2.2 after the null camera are passed in directly, and 0.3 and 2.2
        // come back unchanged as darkening and gamma.
        Engine_PostFxModel.Derive(theme, true, null!, 0.3f, 0f, 2.2f, derived);

        Assert.Equal(0.9f, derived.BlackMin, 5);
        Assert.Equal(1f, derived.Knee, 5);
        // Full bias collapses the outer percentiles onto the 99th.
        Assert.Equal(new[] { 0.4f, 0.4f, 0.4f }, derived.Pct);
        Assert.Equal(4f, derived.BloomBlurSize);
        Assert.Equal(new[] { 0.5f, 0.5f }, derived.SunUv);
        Assert.Equal((2f, 4f, 30f, 90f, 0.5f, 0.25f),
            (derived.DofNearPlane, derived.DofNearFocal, derived.DofFarFocal, derived.DofFarPlane, derived.DofNearBlur, derived.DofFarBlur));
        Assert.Equal((0.3f, 2.2f), (derived.Darkening, derived.Gamma));
    }

    [Fact]
    public void ColourLayerRouteNeedsHalfFloatAndStorageOrACopyBack()
    {
        var half = RenderingDevice.DataFormat.R16G16B16A16Sfloat;
        var storage = RenderingDevice.TextureUsageBits.StorageBit;
        var copyTo = RenderingDevice.TextureUsageBits.CanCopyToBit;
        var copyFrom = RenderingDevice.TextureUsageBits.CanCopyFromBit;
        // Half-float with the storage bit goes direct without any copy-from bits. Half-float with
        // copy-to needs copy-from as well for the staged route. Any other format is unusable, even
        // with storage.
        Assert.Equal(Engine_PostFxModel.ColourRoute.Direct, Engine_PostFxModel.ChooseColourRoute(half, storage, null));
        Assert.Equal(Engine_PostFxModel.ColourRoute.Staged, Engine_PostFxModel.ChooseColourRoute(half, copyTo, copyFrom));
        Assert.Equal(Engine_PostFxModel.ColourRoute.Unusable, Engine_PostFxModel.ChooseColourRoute(half, copyTo, null));
        Assert.Equal(Engine_PostFxModel.ColourRoute.Unusable, Engine_PostFxModel.ChooseColourRoute(RenderingDevice.DataFormat.R8G8B8A8Unorm, storage, null));
    }

    [Fact]
    public void UnpaintedZeroCellsDoNotSeedADaySet()
    {
        // Zero cells read as the base layer, so only the three painted cells count.
        var sets = new Engine_PaintedDaySets();
        // Of the seven cells four are zero, 0xA appears twice and 0xB once, so 0xA is the dominant
        // and only seeded layer.
        sets.Add(new Engine_PaintedDaySets.Grid { Width = 7, Height = 1, Cells = new uint[] { 0, 0, 0, 0, 0xA, 0xA, 0xB } });
        sets.SeedDominantLayer();

        Assert.Equal(3, sets.PaintedCells);
        Assert.Equal(0xAu, Assert.Single(sets.Layers).Hash);
    }
}
