using System;

namespace Peldelix.Physics;

/// <summary>
/// The bones a cloth's vertices ride on: IndexStride bone-index bytes and one float4 of weights
/// per vertex, for the first Count vertices.
/// </summary>
public sealed class ClothSkinDriver
{
    public int Count { get; set; }

    public int IndexStride { get; set; }

    public byte[] BoneIndices { get; set; } = Array.Empty<byte>();

    public PhysVec4[] Weights { get; set; } = Array.Empty<PhysVec4>();
}
