using System.Collections.Generic;

namespace Peldelix.Fx.Xex;

/// <summary>
/// Material record: ids, header, tag mask, the tags in packed order and the
/// texture, blend, sprite, mesh, rotation and colour parameters.
/// </summary>
public sealed class XexMaterial
{
    /// <summary>
    /// Has tests Mask bit by bit. With Mask 0x5, Has(0x6) is true because bit 0x4 is shared.
    /// </summary>
    public uint Id, Hdr, Mask, TrailingId;

    /// <summary>Tags in packed order.</summary>
    public List<uint> TagOrder = new();

    public float Alpha = 1.0f;
    public float[] ColorFile = { 1, 1, 1 };
    public float[] ColorSq = { 1, 1, 1 };
    public uint TextureHash;
    public string TexturePath = string.Empty;

    public bool RandomInitialFrame;
    public uint NumXDiv = 1, NumYDiv = 1;
    public float FrameChangeSpeed;
    public bool IsDisplacementTexture;
    public bool ApplySaturationMask;
    public float[] Dimensions = { 1, 1 };
    public uint NumSpritePoints = 4;
    public float SoftParticleDepthContrast;

    public uint BlendOp;
    public uint SrcBlend = 1, DstBlend = 5; // default src=1 one, dst=5 one_minus_src_alpha
    public float FloatSize = 1;
    public uint NumSegments = 1;
    public uint MeshHash;

    public string MeshPath = string.Empty;
    public bool IsDisplacementMesh;
    public float MrsMin = 1, MrsRange;
    public float RotSpeed, RotSpread;
    public bool RotInitialRandom;
    public float[] RsMin = { 1, 1 }, RsRange = { 0, 0 };
    public bool RsLinked = true;
    public float[] OrAxis = { 1, 0, 0 };
    public bool OrInitialRandomAxis = true;
    public float RsChangeFreq, OrSpeed, OrSpread;
    public bool OrInitialRandomAngle;
    public float MrsChangeFreq;
    public float SelfIllum = 1;
    public float[] GlobalFrameScale = { 1, 1 };
    /// <summary>
    /// Starts at {0,0,1,0}, which differs from the {0,0,0,1} default of XexSegmentRecord.AlignQuat.
    /// </summary>
    public float[] AlignQuat = { 0, 0, 1, 0 };

    /// <summary>True when any bit of tag is set in Mask.</summary>
    public bool Has(uint tag) => (Mask & tag) != 0;
}

/// <summary>
/// System child: marker, start time in seconds and frames, and the
/// embedded material.
/// </summary>
public sealed class XexSystemChild
{
    public bool  HadMarker;
    public uint  MarkerVersion;
    public float StartSecs;
    public int   StartFrames;
    public uint  MaterialId;
    /// <summary>
    /// Each child starts with its own material instance, even when two children share a MaterialId.
    /// </summary>
    public XexMaterial Material = new();

    // MARKERS .....
    public int FileBegin, FileEnd;
}

/// <summary>Texture list entry. TexHash = ParticleTextureHash.</summary>
public sealed class XexTexEntry
{
    public uint TexHash;
    public string Path = string.Empty;
    /// <summary>
    /// Held as sbyte, so a division count can only range from -128 to 127.
    /// </summary>
    public sbyte NumXDiv = 1, NumYDiv = 1;
    public float TStartNorm, Zero, FrameChangeSpeed;
    /// <summary>
    /// Stored as bytes rather than bools. Any nonzero value counts as set only where a reader
    /// treats it that way.
    /// </summary>
    public byte RandomInitialFrame, IsDisplacement;
}

/// <summary>
/// Per-segment render state of a system: colour, alpha, sizes, blending,
/// rotation, mesh and texture parameters.
/// </summary>
public sealed class XexSegmentRecord
{
    public float InvSpan;
    public int StartFrames;
    public uint TexHash;
    public float[] Rgb = { 1, 1, 1 };
    public float Alpha = 1, SelfIllum = 1;
    public float[] Dims = new float[2];
    public float[] GlobalFrameScale = new float[2];
    public uint NumSpritePoints, BlendOp;
    public uint SrcBlend = 1, DstBlend = 5; // default src=1 one, dst=5 one_minus_src_alpha
    public float SoftDepth;
    public byte IsDispTex;
    public byte SatMask;
    public byte HasAlignQuat;
    /// <summary>
    /// Identity rotation with w last, unlike the default of XexMaterial.AlignQuat.
    /// </summary>
    public float[] AlignQuat = { 0, 0, 0, 1 };
    public float RotSpeed, RotSpread;
    public byte RotInitRandom;
    /// <summary>
    /// RsMin starts at zero and RsRange at one, the reverse of the XexMaterial defaults.
    /// </summary>
    public float[] RsMin = new float[2], RsRange = { 1, 1 };
    public byte RsLinked = 1;
    public byte RandomInitialFrame;
    public float FrameChangeSpeed;
    public int RsFreqFrames, NumSegments;
    public float Size = 1;
    public uint MeshId;
    public string MeshPath = string.Empty;
    public byte IsDispMesh;
    public float[] OrAxis = new float[3];
    public byte OrInitRandomAxis;
    public float MeshScale = 1;
    public float MrsMin = 1, MrsRange;

    public string TexPath = string.Empty;
}

/// <summary>
/// Effect system definition: loop settings, material type, children,
/// segments, texture list and child ordering.
/// </summary>
public sealed class XexSystemDef
{
    /// <summary>
    /// MaterialType starts at 1, not 0.
    /// </summary>
    public uint Id, MaterialType = 1, LoopCount, TrailingId;
    public float LoopStartFrames, LoopEndFrames;
    /// <summary>
    /// StartFramesVec must keep the same length and order as Children, because entry i belongs to
    /// child i.
    /// </summary>
    public List<XexSystemChild> Children = new();
    public List<XexSegmentRecord> Segments = new();
    public List<XexTexEntry> TexList = new();
    public List<int> ChildOrder = new();

    /// <summary>Parallels Children: start frame of each child.</summary>
    public List<float> StartFramesVec = new();

    // MARKERS .....
    public int FileBegin, FileEnd;
}

/// <summary>
/// One priority value and the effect items listed under it.
/// </summary>
public sealed class XexEffectTypeVector
{
    public uint Priority;

    public List<XexEffectItem> Items = new();
}

/// <summary>
/// Effect collection: id, update frequency, z-sort flag, trailing id and
/// the per-priority type vectors of items.
/// </summary>
public sealed class XexEffectCollection
{
    public uint Id, UpdateFrequency, TrailingId;
    public bool ZSortEmitters;

    /// <summary>
    /// Each vector carries its own Priority, and the list keeps the order in which vectors were
    /// added.
    /// </summary>
    public List<XexEffectTypeVector> TypeVectors = new();

    // MARKERS .....
    public int FileBegin, FileEnd;
}
