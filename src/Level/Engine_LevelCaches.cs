namespace Peldelix.Level;

/// <summary>
/// The caches that hold a region's resources past its nodes. The world's region retirement empties
/// them once every producer of the old region has stopped, before the collections that free them.
/// </summary>
public static class Engine_LevelCaches
{
    /// <summary>Drops every cache holding the retired region's textures, meshes and lightmap bindings.</summary>
    public static void ReleaseRegion()
    {
        // The global lightmap atlas binding goes first, so the atlas is not held past its textures.
        Peldelix.Lighting.Engine_LevelBakedLighting.ReleaseRegionReferences();
        Peldelix.Lighting.Engine_LevelBakedLighting.ClearContainerCache();
        Peldelix.Hero.Engine_HeroTextureMorph.ReleaseRegionTextures();
        Peldelix.Textures.Engine_TexLibrary.Clear();
        Engine_PropStreamer.TrimCacheForRegionSwap();
        Engine_BuildingOccluders.Clear();
        Peldelix.AndroidRuntime.AndroidTreeCards.Forget();
        Peldelix.Models.Engine_MdlMaterial.TrimSharedCache();
        Peldelix.Fx.Engine_FxMeshTwins.ClearRegionCaches();
        Peldelix.Fx.FableFx.ClearRegionCaches();
    }
}
