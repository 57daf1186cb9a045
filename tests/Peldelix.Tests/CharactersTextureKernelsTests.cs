using Peldelix.Hero;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// Characters: a hero composite layer laid over its base, covered by the layer's alpha times its
/// weight, mixing or (additive) adding.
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
}
