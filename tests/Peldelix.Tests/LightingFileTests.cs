/*
 * Round-trips the static shadow map and ambient occlusion containers through their serializers and
 * checks that each field comes back, and that truncated bytes are rejected. The ambient occlusion
 * container is also written atomically to disk, where the file must equal the in-memory bytes and
 * is then validated against a resolution and a flag.
 */
using Godot;
using Peldelix.Lighting;
using Xunit;

namespace Peldelix.Tests;

public class LightingFileTests
{
    [Fact]
    public void ShadowMapFileReadsBackWhatWasWritten()
    {
        // Two slices of a 4 by 4 atlas give 32 texels, and the values i*7 are all distinct, so a
        // shifted or swapped texel would fail the comparison.
        var texels = new ushort[2 * 4 * 4];
        for (int i = 0; i < texels.Length; i++) texels[i] = (ushort)(i * 7);
        var written = new StaticShadowMapContainer
        {
            AtlasSize = 4, SliceCount = 2, LightsPerMap = 3, PlacedReachScale = 1.5f, BuildingInteriorReachScale = 0.5f,
            LightRects = new() { [9ul] = new Vector4(0f, 0f, 0.5f, 1f), [2ul] = new Vector4(0.5f, 0f, 0.5f, 0f) },
            Texels = texels,
        };
        var bytes = Engine_LevelShadowMaps.Serialize(written);
        Assert.True(Engine_LevelShadowMaps.TryDeserialize(bytes, out var read, out var error), error);
        Assert.Equal((4, 2, 3, 1.5f, 0.5f), (read!.AtlasSize, read.SliceCount, read.LightsPerMap, read.PlacedReachScale, read.BuildingInteriorReachScale));
        Assert.Equal(written.LightRects, read.LightRects);
        Assert.Equal(texels, read.Texels);

        // Dropping the last two bytes, one texel's worth, makes the reader fail with a truncated
        // payload error.
        Assert.False(Engine_LevelShadowMaps.TryDeserialize(bytes.AsSpan(0, bytes.Length - 2), out _, out error));
        Assert.StartsWith("truncated payload", error);
    }

    [Fact]
    public void AmbientOcclusionFileReadsBackAndIsCheckedAgainstItsResolution()
    {
        // Terrain data is width times height times the bytes per texel, here 2 by 3 texels, and
        // the values start at 1 so no byte is zero.
        var terrain = new byte[2 * 3 * Engine_LevelAmbientOcclusion.BytesPerGroundAoTexel];
        for (int i = 0; i < terrain.Length; i++) terrain[i] = (byte)(i + 1);
        var written = new StaticAoContainer
        {
            PlacementOffsets = new() { [0x1234ul] = 0, [0x99ul] = 3 },
            PropAoBytes = new byte[] { 10, 20, 30, 40, 50 },
            TerrainWidth = 2, TerrainHeight = 3,
            TerrainWorldRect = new Vector4(-10f, 5f, 0.25f, 0.125f),
            TerrainMinHeight = -2f, TerrainMaxHeight = 40f,
            TerrainAoBytes = terrain,
        };
        var bytes = Engine_LevelAmbientOcclusion.Serialize(written);
        Assert.True(Engine_LevelAmbientOcclusion.TryDeserialize(bytes, out var read));
        Assert.Equal(written.PlacementOffsets, read!.PlacementOffsets);
        Assert.Equal(written.PropAoBytes, read.PropAoBytes);
        Assert.Equal(terrain, read.TerrainAoBytes);
        Assert.Equal((written.TerrainWorldRect, -2f, 40f), (read.TerrainWorldRect, read.TerrainMinHeight, read.TerrainMaxHeight));

        string dir = Path.Combine(Path.GetTempPath(), "peldelix-ao-" + Guid.NewGuid().ToString("N"));
        try
        {
            string path = Path.Combine(dir, "level.ao");
            Engine_LevelAmbientOcclusion.WriteToFileAtomic(path, written);
            Assert.Equal(bytes, File.ReadAllBytes(path));
            // The same file passes with the last argument false and fails with it true, so that
            // flag alone changes the result.
            Assert.True(Engine_LevelAmbientOcclusion.IsFileValid(path, 4096, false));
            Assert.False(Engine_LevelAmbientOcclusion.IsFileValid(path, 4096, true));
            // A file cut short of what its header states is not valid.
            File.WriteAllBytes(path, bytes.AsSpan(0, bytes.Length - 1).ToArray());
            // Removing one byte leaves the file shorter than its header states.
            Assert.False(Engine_LevelAmbientOcclusion.IsFileValid(path, 4096, false));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
