using System;

namespace Peldelix.Physics;

/// <summary>
/// One cloth block of a model, read and converted into mesh space by
/// <see cref="Engine_ClothBuilder"/>. Shared by every <see cref="ClothInstance"/> bound to it and
/// never changed once built.
/// </summary>
public sealed class ClothAsset
{
    public string SourcePath { get; set; } = string.Empty;

    /// <summary>
    /// The cloth block's record in its model.
    /// </summary>
    public uint RecordIndex { get; set; }

    /// <summary>
    /// The simulated vertices are [SimBegin, SimEnd); the rest only follow the skin.
    /// </summary>
    public int SimBegin { get; set; }

    public int SimEnd { get; set; }

    public float AttrScale { get; set; } = 1.0f;

    public float Damping { get; set; } = 0.2f;

    public float WindStrength { get; set; } = 1.0f;

    public float GravityStrength { get; set; } = 1.0f;

    public float Inertia { get; set; } = 1.0f;

    public bool FollowRotation { get; set; }

    public bool RetainsPerStep { get; set; }

    /// <summary>
    /// Rest positions, one per vertex, W = 1.
    /// </summary>
    public PhysVec4[] BindPos { get; set; } = Array.Empty<PhysVec4>();

    /// <summary>
    /// One attribute byte per vertex: the index into the force and blend weight tables.
    /// </summary>
    public byte[] VertexAttr { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Two vertex indices per edge.
    /// </summary>
    public ushort[] Edges { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// One { rest length, stiffness, weight1, weight2 } per edge.
    /// </summary>
    public PhysVec4[] EdgeParams { get; set; } = Array.Empty<PhysVec4>();

    /// <summary>
    /// Triangle list, three vertex indices per triangle.
    /// </summary>
    public ushort[] Indices { get; set; } = Array.Empty<ushort>();

    /// <summary>
    /// Two floats per vertex.
    /// </summary>
    public float[] Uvs { get; set; } = Array.Empty<float>();

    /// <summary>
    /// The tangent handedness per vertex, +1 or -1.
    /// </summary>
    public float[] TangentW { get; set; } = Array.Empty<float>();

    /// <summary>
    /// Two values per weld: the source vertex and the vertex that copies it.
    /// </summary>
    public uint[] Weld { get; set; } = Array.Empty<uint>();

    /// <summary>
    /// Null when the block carries no skin driver.
    /// </summary>
    public ClothSkinDriver? Driver { get; set; }

    public SphereCollider[] Spheres { get; set; } = Array.Empty<SphereCollider>();

    public PlaneCollider[] Planes { get; set; } = Array.Empty<PlaneCollider>();

    public CapsuleCollider[] Capsules { get; set; } = Array.Empty<CapsuleCollider>();

    public BoxCollider[] Boxes { get; set; } = Array.Empty<BoxCollider>();

    public int VertexCount => BindPos.Length;

    public int EdgeCount => Edges.Length / 2;

    public int WeldCount => Weld.Length / 2;

    /// <summary>
    /// True when the simulated range holds at least one vertex.
    /// </summary>
    public bool Simulates => SimBegin < SimEnd;
}
