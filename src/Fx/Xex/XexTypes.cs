/*
 * Plain data structs and constants for an effect format: an effect item's three ids, an entity
 * reference, scalar and vector keys, an emitter shape stored in a byte, and a set of tag bits.
 */
namespace Peldelix.Fx.Xex;

public struct XexEffectItem
{
    public uint EntityTypeId;
    public uint MaterialTimelineId;
    public uint TrailMaterialTimelineId;
}

public enum XexEmitterShape : byte
{
    Point,
    Sphere,
    Disc,
    Mesh,
}

public struct XexEntityRef
{
    public uint TypeId;
    public uint EntityId;
    public uint SubType;
    public int Index;
}

/// <summary>
/// Each key carries both a time in seconds and a frame number; nothing here ties the two together.
/// </summary>
public struct XexScalarKey
{
    public float TimeSecs;
    public int Frame;
    public float Value;
}

/// <summary>
/// Each tag is a distinct power of two, so tags combine with | and are tested with &amp;. For
/// example, DiffuseAlpha | Size is 18.
/// </summary>
public static class XexTag
{
    public const uint Stub = 1u;
    public const uint DiffuseAlpha = 2u;
    public const uint DiffuseColor = 4u;
    public const uint DiffuseTexture = 8u;
    public const uint Size = 16u;
    public const uint SpriteNumPoints = 32u;
    public const uint SrcBlendMode = 64u;
    public const uint DestBlendMode = 128u;
    public const uint BlendOp = 256u;
    public const uint RotationAngle = 512u;
    public const uint FloatSize = 1024u;
    public const uint NumSegments = 2048u;
    public const uint MeshID = 4096u;
    public const uint RandomSize = 8192u;
    public const uint RotationOrient = 16384u;
    public const uint SelfIllumFactor = 32768u;
    public const uint GlobalFrameScale = 65536u;
    public const uint AlignmentQuat = 131072u;
}

public struct XexVecKey
{
    public float TimeSecs;
    public int Frame;
    public float X;
    public float Y;
    public float Z;
}
