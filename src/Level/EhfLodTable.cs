using System;
using System.Collections.Generic;

namespace Peldelix.Level;

/// <summary>
/// One library body entry: six texture names and the material's scales and
/// intensities.
/// </summary>
public sealed class EhfLodEntry
{
    /// <summary>Six strings, read in declared order rather than looked up by
    /// meaning.</summary>
    public string[] Strings { get; } = new string[6];

    /// <summary>
    /// Slots 2 and 5 of Strings have no named accessor.
    /// </summary>
    public string BaseDiffuse => Strings[0];
    public string BaseNormal => Strings[1];
    public string DetailDiffuse => Strings[3];
    public string DetailNormal => Strings[4];

    /// <summary>Material flag word, raw.</summary>
    public uint MaterialFlags { get; set; }

    /// <summary>Base and detail intensities.</summary>
    public float BaseIntensity { get; set; } = 1f;
    public float DetailIntensity { get; set; } = 1f;

    public float TrailingUnused { get; set; }

    public float BaseTileScale { get; set; }

    public float DetailTileScale { get; set; }
}

/// <summary>An embedded bitmap resource block of a body.</summary>
public sealed class EhfPaintResource
{
    public uint Width { get; set; }
    public uint Height { get; set; }

    /// <summary>Pixel format of <see cref="Data"/>, raw.</summary>
    public uint PixelFormat { get; set; }

    public byte[] Data { get; set; } = Array.Empty<byte>();
}

/// <summary>One layer slot of a chunk: texture indices, blend weights and the
/// layer's UV scales.</summary>
public sealed class EhfChunkLayer
{
    /// <summary>
    /// A layer blends up to four textures, one weight byte per index.
    /// </summary>
    public byte[] TextureIndex { get; } = new byte[4];
    public byte[] Blend { get; } = new byte[4];

    public uint MaterialIndex { get; set; }

    public uint NameIndex { get; set; }

    public float TileU { get; set; }
    public float TileV { get; set; }

    public float MaskScaleU { get; set; }
    public float MaskScaleV { get; set; }
}

/// <summary>One chunk draw record: the region's origin and extent and its layers.</summary>
public sealed class EhfChunk
{
    /// <summary>
    /// Origin and Extent hold x, y and z.
    /// </summary>
    public float[] Origin { get; } = new float[3];
    public float[] Extent { get; } = new float[3];
    public List<EhfChunkLayer> Layers { get; } = new();
}

/// <summary>One background patch: its bounds and its texture pages.</summary>
public sealed class EhfBackgroundPatch
{
    public float[] AabbMin { get; } = new float[3];
    public float[] AabbMax { get; } = new float[3];

    /// <summary>The patch's texture pages; the first one is the page used for
    /// the terrain colour.</summary>
    public List<(uint Width, uint Height)> Pages { get; } = new();
}

/// <summary>
/// The header fields of a Fable 3 <c>.tex</c> record.
/// </summary>
public sealed class EhfTexBlob
{
    /// <summary>
    /// Header is the record's start offset. The page list stores it as EhfTile.Offset, and
    /// TryDecodeAt reads the record again from there.
    /// </summary>
    public int Header { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int PixelFormat { get; init; }
    public int Flags { get; init; }

    /// <summary>Where the mip data starts.</summary>
    public int Data { get; init; }

    /// <summary>The offset just past this record.</summary>
    public long End { get; init; }
}

/// <summary>
/// A parsed <c>.ehf</c> body.
/// </summary>
public sealed class EhfParsedBody
{
    public uint ChunkWidth { get; set; }
    public uint ChunkHeight { get; set; }
    public uint SplatWidth { get; set; }
    public uint SplatHeight { get; set; }

    /// <summary>Per-cell material indices of the splat map.</summary>
    public byte[] SplatIndices { get; set; } = Array.Empty<byte>();

    public List<EhfLodEntry> Lods { get; } = new();

    /// <summary>The body's embedded bitmap resources in header order, raw.</summary>
    public List<EhfPaintResource> PaintResources { get; } = new();

    /// <summary>The body's weight-mask atlases in header order.</summary>
    public List<EhfPaintResource> WeightMasks { get; } = new();

    /// <summary>The chunk draw table, in draw order.</summary>
    public List<EhfChunk> Chunks { get; } = new();

    /// <summary>The background patches, in file order.</summary>
    public List<EhfBackgroundPatch> BackgroundPatches { get; } = new();

    public int BytesConsumed { get; set; }
    public int BytesRemaining { get; set; }
}
