using Peldelix.Hero;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// Characters: a hero composite layer laid over its base, covered by the layer's alpha times its
/// weight, mixing or (additive) adding; and a layer colourised through its brightness curve.
/// </summary>
public sealed class CharactersTextureKernelsTests
{
    [Fact]
    public void LayerCoversByAlphaTimesWeightMixingOrAdding()
    {
        // Pixel 0 is half covered by alpha, pixel 1 not at all.
        byte[] layer = { 200, 0, 50, 128, 255, 255, 255, 0 };
        byte[] mixed = { 100, 100, 100, 255, 10, 20, 30, 40 };
        byte[] added = (byte[])mixed.Clone();

        Engine_HeroTextureKernels.Blend(mixed, layer, layer, 2, (int)TextureMorphBlend.Alpha, 0.5f);
        Engine_HeroTextureKernels.Blend(added, layer, layer, 2, (int)TextureMorphBlend.Additive, 0.5f);

        // Coverage 128/255 * 0.5 = 0.251: 100 * 0.749 + 200 * 0.251 = 125.1; 100 + 200 * 0.251 = 150.2.
        Assert.Equal(new byte[] { 125, 75, 87, 255, 10, 20, 30, 40 }, mixed);
        Assert.Equal(new byte[] { 150, 100, 113, 255, 10, 20, 30, 40 }, added);
    }

    [Fact]
    public void ColouriseShapesIntensityThroughTheCurveAndMixesByTintAlpha()
    {
        byte[] from = { 100, 100, 100, 77 };
        byte[] to = new byte[4];
        float third = 1f / 3f;

        Engine_HeroTextureKernels.Colourise(from, to, 1, new[] { 1f, 0.5f, 0f }, 0.25f,
            new[] { third, third, third }, 0.5f, new[] { 0f, 0.25f, 0.75f, 1f, 1f });

        // Intensity 100/255 = 0.392 sits at 1.57 of the curve's four segments: 0.25 + 0.5 * 0.57 =
        // 0.534, so the colour scales by 0.534 / 0.5 to (1, 0.534, 0) = (255, 136.25, 0) and a
        // quarter of it mixes in: 138.75, 109.06, 75. Alpha is kept.
        Assert.Equal(new byte[] { 139, 109, 75, 77 }, to);
    }
}
