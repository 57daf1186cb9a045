/*
 * Plain data holder for a shadow atlas: its size and slice settings, rectangles keyed by ulong,
 * raw 16-bit texels and a runtime texture array.
 */
using Godot;
using System.Collections.Generic;

namespace Peldelix.Lighting;

public sealed class StaticShadowMapContainer
{
    public required int AtlasSize { get; init; }
    public int SliceCount { get; init; } = 1;
    public int LightsPerMap { get; init; } = 16;
    public required Dictionary<ulong, Vector4> LightRects { get; init; }

    /// <summary>
    /// Unlike the init-only layout settings, the texel array can be replaced after construction.
    /// </summary>
    public required ushort[] Texels { get; set; }

    public Texture2DArray RuntimeTextureArray { get; set; }

    public float PlacedReachScale { get; init; } = 1.0f;
    public float BuildingInteriorReachScale { get; init; } = 1.0f;
}
