/*
 * Plain data carriers for terrain splatting. SplatMaterial holds one material's base and detail
 * colour and normal textures as RGBA byte arrays, with their sizes and tile scales.
 * TerrainSplatData holds a patch's chunk grid, weights, cliff shares, material parameters and
 * texture slices. Neither type does any work beyond the two Has checks.
 */
namespace Peldelix.Level;

/// <summary>
/// Each texture's bytes, width and height are separate properties; nothing here ties the array
/// length to the dimensions.
/// </summary>
public sealed class SplatMaterial
{
    public int BaseWidth { get; init; }
    public int BaseHeight { get; init; }
    public int DetailWidth { get; init; }
    public int DetailHeight { get; init; }
    public int BaseNormalWidth { get; init; }
    public int BaseNormalHeight { get; init; }
    public int DetailNormalWidth { get; init; }
    public int DetailNormalHeight { get; init; }
    public float BaseTileScale { get; init; }
    public float DetailTileScale { get; init; }
    /// <summary>
    /// Full intensity when left unset.
    /// </summary>
    public float DetailIntensity { get; init; } = 1f;
    public byte[] BaseRgba { get; init; } = Array.Empty<byte>();
    public byte[] DetailRgba { get; init; } = Array.Empty<byte>();
    public byte[] BaseNormalRgba { get; init; } = Array.Empty<byte>();
    public byte[] DetailNormalRgba { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// A texture counts as present only when its bytes are non-empty and both dimensions are
    /// positive. The normal textures have no such check here.
    /// </summary>
    public bool HasBase => BaseRgba.Length > 0 && BaseWidth > 0 && BaseHeight > 0;
    public bool HasDetail => DetailRgba.Length > 0 && DetailWidth > 0 && DetailHeight > 0;
}

/// <summary>
/// Per-chunk splat inputs for a terrain patch: the weight grid, cliff shares, material parameters and the
/// base/detail texture slices.</summary>
public sealed class TerrainSplatData
{
    public int ChunkWidth { get; init; }
    public int ChunkHeight { get; init; }
    public float WorldOriginX { get; init; }
    public float WorldOriginZ { get; init; }
    public float ChunkExtentX { get; init; }
    public float ChunkExtentZ { get; init; }
    public int MaterialCount { get; init; }
    public float TileScale { get; init; }
    public int WeightWidth { get; init; }
    public int WeightHeight { get; init; }
    public int SliceSize { get; init; }
    public int SeededBase { get; init; }
    public int SeededDetail { get; init; }
    public long PaintedTexels { get; init; }
    public long FallbackTexels { get; init; }
    public long Contributions { get; init; }
    public float[] MaterialParams { get; init; } = [];
    public float[] Weights { get; init; } = Array.Empty<float>();
    public float[] CliffShares { get; init; } = Array.Empty<float>();
    public byte[][] BaseSlices { get; init; } = Array.Empty<byte[]>();
    public byte[][] DetailSlices { get; init; } = Array.Empty<byte[]>();
    public byte[][] BaseNormalSlices { get; init; } = Array.Empty<byte[]>();
    public byte[][] DetailNormalSlices { get; init; } = Array.Empty<byte[]>();
}
