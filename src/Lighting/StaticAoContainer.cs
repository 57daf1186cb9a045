/*
 * Plain data holder with no logic of its own: per-placement lookups keyed by a ulong id, raw byte
 * buffers for props and terrain, terrain grid size, world rect and height range, plus a slot for a
 * runtime texture.
 */
using System.Collections.Generic;
using Godot;

namespace Peldelix.Lighting;

public sealed class StaticAoContainer
{
    public required Dictionary<ulong, int> PlacementOffsets
    {
        get;
        init;
    }

    /// <summary>
    /// Starts as an empty dictionary, and the setter lets callers swap it wholesale.
    /// </summary>
    public Dictionary<ulong, float> PlacementAoFactors
    {
        get;
        set;
    } = new();

    public required byte[] PropAoBytes
    {
        get;
        set;
    }

    public int TerrainWidth
    {
        get;
        init;
    }

    public int TerrainHeight
    {
        get;
        init;
    }

    public Vector4 TerrainWorldRect
    {
        get;
        init;
    }

    public float TerrainMinHeight
    {
        get;
        init;
    }

    public float TerrainMaxHeight
    {
        get;
        init;
    }

    /// <summary>
    /// Required at construction, but the setter lets it be replaced later.
    /// </summary>
    public required byte[] TerrainAoBytes
    {
        get;
        set;
    }

    /// <summary>
    /// Has no initializer and is not required, so it stays null until assigned.
    /// </summary>
    public ImageTexture RuntimeTerrainTexture
    {
        get;
        set;
    }
}
