/*
 * Gives the hero catalog a fixed list of mounted paths and checks which hero entity composites it
 * builds, and which model paths each one collects, in order.
 */
using Peldelix.Hero;
using Xunit;

namespace Peldelix.Tests;

/// <summary>Hero: the hero/*.entity composites built from the mounted model paths.</summary>
public sealed class HeroCatalogTests
{
    [Fact]
    public void MountedModelsBuildTheHeroEntitiesTheLoaderResolves()
    {
        string[] mounted =
        {
            "art/characters/hero/body/ch_heromale_morph_body.mdl",
            "art/characters/hero/ch_heromale_morph_thin.mdl",
            "art/characters/eyes/ch_eye_adult_blind_l.mdl",
            "art/characters/eyes/ch_eye_adult_brown_l.mdl",
            "art/characters/eyes/ch_eye_adult_blue_r.mdl",
            "art/characters/hero/ch_herochild_female.mdl",
            "art/characters/hero/ch_herochild_female.tex",
        };
        Func<IEnumerable<string>> source = () => mounted;
        // The model source is static, so the finally block resets it to null to keep it from
        // leaking into other tests.
        Engine_HeroCatalog.SetModelSource(source);
        try
        {
            // Backslashes and spaced, mixed-case names still resolve.
            Assert.True(Engine_HeroCatalog.TryGet(@"hero\Hero Male.entity", out HeroEntry? male));
            // The male entity collects the body, the thin morph, the brown left eye and the blue
            // right eye, in that order; the blind left eye is not among them.
            Assert.Equal(new[] { mounted[0], mounted[1], mounted[3], mounted[4] }, male!.ModelPaths);
            Assert.True(Engine_HeroCatalog.TryGet("hero/hero child female.entity", out HeroEntry? child));
            // Only the child model is collected; the .tex file with the same name is left out.
            Assert.Equal(new[] { mounted[5] }, child!.ModelPaths);
            // No female adult body and no male child body are mounted.
            Assert.False(Engine_HeroCatalog.TryGet("hero/Hero Female.entity", out _));
            // Only the male adult and the female child are built from these paths.
            Assert.Equal(2, Engine_HeroCatalog.Entries.Count);
        }
        finally
        {
            Engine_HeroCatalog.SetModelSource(null);
        }
    }
}
