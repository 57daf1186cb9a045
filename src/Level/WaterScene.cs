using System;
using System.Collections.Generic;

namespace Peldelix.Level;

/// <summary>One rectangular tile of a water body with its per-cell mask.</summary>
public sealed class WaterTile
{
    public float CentreX { get; set; }

    public float CentreZ { get; set; }

    public float ExtentX { get; set; }

    public float ExtentZ { get; set; }

    public int CellsX { get; set; }

    public int CellsZ { get; set; }

    public uint[] Aux { get; set; } = Array.Empty<uint>();

    /// <summary>One byte per cell, row by row; zero marks land.</summary>
    public byte[] Mask { get; set; } = Array.Empty<byte>();
}

/// <summary>One water body: its parameters, texture paths and tiles.</summary>
public sealed class WaterBody
{
    public float ParamA { get; set; }

    public float BaseHeight { get; set; }

    /// <summary>
    /// The tile count the file states; a body whose tiles do not all parse is dropped whole, so a
    /// kept body holds exactly this many.
    /// </summary>
    public uint DeclaredTileCount { get; set; }

    /// <summary>The parameter at <paramref name="index"/>, or the fallback when absent or not finite.</summary>
    public float Param(int index, float fallback)
    {
        if (index < 0 || index >= Params.Length)
        {
            return fallback;
        }

        float value = Params[index];
        if (!float.IsFinite(value))
        {
            return fallback;
        }

        return value;
    }

    /// <summary>
    /// Always WaterParam.Count long; the parser fills it with NaN before reading, so a slot the
    /// file version lacks falls back in Param.
    /// </summary>
    public float[] Params { get; } = new float[WaterParam.Count];

    public string NormalMapPath { get; set; } = string.Empty;

    public string SecondaryMapPath { get; set; } = string.Empty;

    public List<WaterTile> Tiles { get; } = new();
}

/// <summary>A parsed <c>.water</c> file.</summary>
public sealed class WaterScene
{
    public uint Version { get; set; }

    /// <summary>
    /// The count from the header; Bodies holds only those that parsed, so it can be smaller.
    /// </summary>
    public uint BodyCount { get; set; }

    /// <summary>
    /// Sums only the bodies that parsed.
    /// </summary>
    public uint TileCount { get; set; }

    public List<WaterBody> Bodies { get; } = new();
}
