namespace Peldelix.Level;

/// <summary>
/// One render tile recovered from a .ehf, placed on the terrain's cell grid.
///
/// Each tile record in the .ehf's patch section is a 16-byte preamble
///   uint width, uint height, uint subdivX, uint subdivY
/// followed by subdivX*subdivY vertices of 160 bytes and 24 trailing bytes whose
/// floats are the tile's local bounds (min.xyz, max.xyz).
/// </summary>
public sealed class EhfRenderTile
{
    /// <summary>Cell offset of the tile's minimum corner on the terrain grid.</summary>
    public int CellX { get; set; }
    /// <summary>
    /// These are set after parsing, by placement from bounds or by row packing, which is why they
    /// are set rather than init.
    /// </summary>
    public int CellY { get; set; }

    /// <summary>Width and height in terrain cells.</summary>
    public int CellWidth { get; init; }
    public int CellHeight { get; init; }

    /// <summary>Sub-patch grid of the tile's vertex records.</summary>
    public int SubWidth { get; init; }
    public int SubHeight { get; init; }

    /// <summary>Local bounds from the record's tail.</summary>
    public float MinX { get; init; }
    /// <summary>
    /// Only the x and y of each corner are kept; the z floats in the tail are never read.
    /// </summary>
    public float MinY { get; init; }
    public float MaxX { get; init; }
    public float MaxY { get; init; }

    /// <summary>Whether the tail bounds were trusted for placement.</summary>
    public bool BoundsUsable { get; init; }
}
