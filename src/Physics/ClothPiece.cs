using System;
using Godot;

namespace Peldelix.Physics;

/// <summary>
/// A pre-converted cloth asset together with everything needed to drive it.
/// </summary>
public sealed class ClothPiece
{
    /// <summary>
    /// Defaults to an empty asset rather than null, so readers such as Capture use it without a
    /// null check.
    /// </summary>
    public ClothAsset Asset { get; init; } = new ClothAsset();

    public string ModelPath { get; init; } = string.Empty;

    /// <summary>
    /// -1 unless set at construction.
    /// </summary>
    public int Record { get; init; } = -1;

    /// <summary>
    /// Index into the model's own surface list.  <c>-1</c> when the piece has
    /// no single parent surface.
    /// </summary>
    public int MaterialSurface { get; init; } = -1;

    /// <summary>
    /// The model surfaces this piece is responsible for depicting, one bit per
    /// surface.
    /// </summary>
    public UInt128 HiddenSurfaces { get; init; }

    /// <summary>
    /// The asset's bone indices remapped into the owning model's bone table,
    /// or <c>BoneRemap[i] == -1</c> for a vertex that stays free.
    /// </summary>
    public int[] BoneRemap { get; init; } = Array.Empty<int>();

    // Material for the piece's surface; null when it has none.
    public Material? Material { get; init; }

    public int RigidRecords { get; init; }
}
