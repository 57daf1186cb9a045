/*
 * Parses a particle bank byte array into an XexBank. The file holds a 16-byte ASCII magic, a
 * version word and an optional wrapper header, followed by four counted sections read strictly in
 * file order: materials, material timelines, entities and effect collections. Each section loop
 * reads an id, passes the shared XexStream to a per-record reader, and checks the stream's Overrun
 * flag afterwards; readers set that flag on out-of-range counts, out-of-range indices or unknown
 * tags. Keyframe timelines are read into key lists and baked by BakeScalar or BakeVec into ten
 * evenly spaced samples. BuildSegments turns each material timeline's children into segment
 * records that inherit unset properties from the previous child in start order. When an entity
 * type is not recognized, the two-argument ParseBank reruns the parse with the alternate layout
 * flag and adopts that result if it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using static Peldelix.Fx.Xex.XexConst;

namespace Peldelix.Fx.Xex;

/// <summary>
/// Round-trip parser for particle bank files (<c>ParticleBankFile</c> header).
///
/// Reads the material, material timeline, entity and effect collection
/// sections, bakes keyframe timelines into sample tables and builds the
/// per-child segment records of each material timeline. All math is float.
/// </summary>
public static class XexBankParser
{
    /// <summary>
    /// Optional marker that may come before a keyframe timeline. When present, a version word
    /// follows it; otherwise the reader rewinds and reads the same word as the key count.
    /// </summary>
    private const uint TimelineMagic = 0x4AD78C59u;
    /// <summary>
    /// Optional marker before a standard emitter's shape fields. It has the same value as
    /// BankWrapperMagic but is only tested at the start of a standard emitter record.
    /// </summary>
    private const uint EmitterWrapMagic = 0xBAADF00Du;
    private const uint BankWrapperMagic = 0xBAADF00Du;
    /// <summary>
    /// Optional marker before a spline object. The word after it is the spline version, which gates
    /// the later flags.
    /// </summary>
    private const uint SplineMagic = 0x50B5F001u;
    /// <summary>
    /// Optional marker before each timed material child of a material timeline.
    /// </summary>
    private const uint TimedMaterialMagic = 0x37E185B9u;
    /// <summary>
    /// Compared against the first 16 bytes of the file read as ASCII. The string is exactly 16
    /// characters, so no terminator is involved.
    /// </summary>
    private const string BankMagic = "ParticleBankFile";

    /// <summary>
    /// Converts key times and child start times from seconds to frames.
    /// </summary>
    private const float FramesPerSecond = 30f;
    /// <summary>
    /// Float nearest to 1/30. It turns a frame number back into seconds for StartSecs.
    /// </summary>
    private const float StepPerFrame = 0.033333335f;
    /// <summary>
    /// Number of baked samples per timeline.
    /// </summary>
    private const int SampleSlots = 10;
    /// <summary>
    /// This is nearly 1/9, not 1/10: ten samples span nine intervals, so the last sample lands on
    /// the full frame range.
    /// </summary>
    private const float InvSampleSlots = 0.11111111f;
    /// <summary>
    /// Multiplier applied to the stored lifetime before Fctiwz; at 1 the stored value is taken as
    /// frames.
    /// </summary>
    private const float OneFrame = 1f;
    /// <summary>
    /// Size of the scalar parameter table; LoadScalarParam rejects indices outside 0..27.
    /// </summary>
    private const int ScalarParamCount = 28;
    /// <summary>
    /// Size of the vector parameter table; valid indices are 0..3.
    /// </summary>
    private const int VecParamCount = 4;

    /// <summary>
    /// Material property tags. Each is a single bit, used both as the tag word in the file and as
    /// the bit ORed into XexMaterial.Mask, which BuildSegments tests through m.Has.
    /// </summary>
    private const uint MatT_Alpha = 2;
    private const uint MatT_Color = 4;
    private const uint MatT_Texture = 8;
    private const uint MatT_Dim = 16;
    private const uint MatT_SpriteSeg = 32;
    private const uint MatT_Src = 64;
    private const uint MatT_Dst = 128;
    private const uint MatT_Op = 256;
    private const uint MatT_Rot = 512;
    private const uint MatT_Size = 1024;
    private const uint MatT_Segs = 2048;
    private const uint MatT_Mesh = 4096;
    /// <summary>
    /// Its payload layout depends on whether a Mesh tag appeared earlier in the same material.
    /// </summary>
    private const uint MatT_RsOrMeshRs = 8192;
    private const uint MatT_Or = 16384;
    private const uint MatT_SelfIllum = 32768;
    private const uint MatT_GlobalFrCh = 65536;
    private const uint MatT_ParticleOrient = 131072;

    /// <summary>
    /// Entity type codes taken from the first word of each entity record. Codes without a constant
    /// here, such as 1 and 2, fall through to the unsupported-type error.
    /// </summary>
    private const uint Entity_StandardEmitter = 0;
    private const uint Entity_Orbital = 3;
    private const uint Entity_Attractor = 4;
    private const uint Entity_SplineEntity = 5;
    private const uint Entity_Root = 6;
    private const uint Entity_PointLight = 7;
    private const uint Entity_SpotLight = 8;
    private const uint Entity_NewEmitter = 9;

    /// <summary>
    /// Hashes a resource name with 32-bit FNV-1 after lowercasing A-Z and turning '/' into '\\'.
    /// Names that differ only in ASCII case or slash direction therefore hash alike.
    /// </summary>
    public static uint Fnv1LowerResourceName(string s)
    {
        const uint Basis = 0x811C9DC5u;
        const uint Prime = 0x01000193u;
        uint h = Basis;
        // Each char is converted to a byte, keeping only its low 8 bits, so characters above 255
        // hash by that low byte.
        foreach (byte raw in s)
        {
            byte c = raw;
            if (c >= (byte)'A' && c <= (byte)'Z')
                c = (byte)(c + 32);
            else if (c == (byte)'/')
                c = (byte)'\\';
            // Multiplying before the XOR is the FNV-1 order; swapping these two lines would change
            // the hash of every name.
            h *= Prime;
            h ^= c;
        }
        return h;
    }

    // ------------------------------------------------------------------
    // Timeline runtime evaluation
    // ------------------------------------------------------------------
    private static float EvalListAtFrame(List<ScalarNode> l, float defVal, int frame)
    {
        // Scans from the last node backward for the last node whose frame is at or before frame;
        // prev holds the index of the node just after it. The list must already be sorted by
        // frame.
        int prev = -1;
        for (int i = l.Count - 1; i >= 0; i--)
        {
            var n = l[i];
            if (frame >= n.Frame)
            {
                // At or past the last node, the final value is held rather than extrapolated.
                if (prev < 0) return n.Value;
                var a = l[prev];
                // Node a was skipped because frame < a.Frame, so the divisor is always positive.
                // Example: nodes (0, 0) and (30, 10) at frame 15 give 15/30*10+0 = 5.
                return (float)(frame - n.Frame) / (float)(a.Frame - n.Frame) * (a.Value - n.Value) + n.Value;
            }
            prev = i;
        }
        // Reached when frame is before every node, or when the list is empty.
        return defVal;
    }

    private static void EvalVecListAtFrame(List<VecNode> l, float[] defVal, int frame, float[]? o)
    {
        // Same backward search as EvalListAtFrame, applied to X, Y and Z. The fourth output
        // component is set to 0 whenever a node is found.
        int prev = -1;
        for (int i = l.Count - 1; i >= 0; i--)
        {
            var n = l[i];
            if (frame >= n.Frame)
            {
                if (prev < 0)
                {
                    // o must be an array of at least four elements; the ! only silences the
                    // nullable warning.
                    o![0] = n.X; o[1] = n.Y; o[2] = n.Z; o[3] = 0f;
                }
                else
                {
                    var a = l[prev];
                    float f = (float)(frame - n.Frame) / (float)(a.Frame - n.Frame);
                    o![0] = f * (a.X - n.X) + n.X;
                    o[1] = f * (a.Y - n.Y) + n.Y;
                    o[2] = f * (a.Z - n.Z) + n.Z;
                    o[3] = 0f;
                }
                return;
            }
            prev = i;
        }
        // Before the first node, or with no nodes, all four components come from defVal, including
        // the fourth.
        o![0] = defVal[0]; o[1] = defVal[1]; o[2] = defVal[2]; o[3] = defVal[3];
    }

    // ------------------------------------------------------------------
    // Per-timeline readers
    // ------------------------------------------------------------------
    private static void ReadScalarTimeline(XexStream s, XexScalarTimeline t, float defVal)
    {
        // Resets every derived field first, so a reused timeline object returned early from a bad
        // count is left not present.
        t.Present = false; t.HadMarker = false; t.MarkerVersion = 0;
        t.Keys.Clear(); t.HasSamples = false; t.InvStep10 = 0f; t.StartSecs = -1f; t.DefVal = defVal;

        // Peeks one word. If it is the marker, the marker version follows; otherwise the position
        // is restored so the same word is read as the count.
        int mark = s.Tell();
        if (s.U32() == TimelineMagic) { t.HadMarker = true; t.MarkerVersion = s.U32(); }
        else s.Seek(mark);

        int cnt = s.I32();
        // A negative or very large count sets Overrun and skips baking; the caller's section loop
        // reports the failure.
        if (cnt < 0 || cnt > 100000) { s.Overrun = true; return; }
        // Stops once the stream overruns. Keys read so far stay in Keys but are not baked.
        for (int i = 0; i < cnt && !s.Overrun; i++)
        {
            float t0 = s.F32();
            float v = s.F32();
            // Each key is 8 bytes: time in seconds, then value. Frame is computed here and again
            // in BakeScalar.
            t.Keys.Add(new XexScalarKey { TimeSecs = t0, Frame = XexConst.Fctiwz(FramesPerSecond * t0), Value = v });
        }
        if (s.Overrun) return;
        BakeScalar(t, defVal);
    }

    public static void BakeScalar(XexScalarTimeline t, float defVal)
    {
        // Public so that edited Keys can be re-baked. Frames are recomputed from TimeSecs, so
        // edits to the seconds value take effect.
        t.Present = false; t.HasSamples = false; t.InvStep10 = 0f; t.StartSecs = -1f; t.DefVal = defVal;
        int cnt = t.Keys.Count;
        var list = new List<ScalarNode>(cnt);
        for (int i = 0; i < cnt; i++)
        {
            var k = t.Keys[i];
            k.Frame = XexConst.Fctiwz(FramesPerSecond * k.TimeSecs);
            t.Keys[i] = k;
            list.Add(new ScalarNode { Frame = k.Frame, Value = k.Value });
        }
        if (cnt == 0) t.StartSecs = -1f;
        else
        {
            // StartSecs uses the first key in stored order, taken before the sort below. Its frame
            // is converted back to seconds.
            t.StartSecs = StepPerFrame * list[0].Frame;
            // A single key becomes the default value, because samples are only built for two or
            // more nodes.
            if (cnt == 1) t.DefVal = list[0].Value;
        }
        // The stable sort keeps equal-frame keys in file order, so EvalListAtFrame resolves them
        // the same way every time.
        list = StableSortByFrame(list);
        if (list.Count > 1)
        {
            // Example: keys at frames 0 and 90 give a range of 90, a stride of 10, and samples at
            // frames 0, 10, ..., 90.
            float range = list[list.Count - 1].Frame - list[0].Frame;
            float stride = range * InvSampleSlots;
            t.Samples = new float[SampleSlots];
            // Sample frames run from 0 to range; they are not offset by the first key's frame.
            for (int i = 0; i < SampleSlots; i++)
                t.Samples[i] = EvalListAtFrame(list, t.DefVal, XexConst.Fctiwz(i * stride));
            // Ten divided by the range, or 0 when all keys share one frame, so no division by zero
            // occurs. With a range of 90 this is about 0.111.
            t.InvStep10 = (range > 0f ? 1f / range : 0f) * SampleSlots;
            t.HasSamples = true;
        }
        // Present only when there was at least one key and the first key's start time is not
        // negative.
        t.Present = t.StartSecs >= 0f;
    }

    // stable sort by frame
    private static List<ScalarNode> StableSortByFrame(List<ScalarNode> l)
    {
        // List.Sort is not stable, so the comparison falls back to the original index when frames
        // are equal.
        var idx = new List<int>(l.Count);
        for (int i = 0; i < l.Count; i++) idx.Add(i);
        idx.Sort((a, b) => l[a].Frame == l[b].Frame ? a.CompareTo(b) : l[a].Frame.CompareTo(l[b].Frame));
        var o = new List<ScalarNode>(l.Count);
        foreach (var i in idx) o.Add(l[i]);
        return o;
    }
    /// <summary>
    /// Same stable index sort as the scalar overload, for vector nodes.
    /// </summary>
    private static List<VecNode> StableSortByFrame(List<VecNode> l)
    {
        var idx = new List<int>(l.Count);
        for (int i = 0; i < l.Count; i++) idx.Add(i);
        idx.Sort((a, b) => l[a].Frame == l[b].Frame ? a.CompareTo(b) : l[a].Frame.CompareTo(l[b].Frame));
        var o = new List<VecNode>(l.Count);
        foreach (var i in idx) o.Add(l[i]);
        return o;
    }

    private static void ReadVecTimeline(XexStream s, XexVecTimeline t, float[] defVal)
    {
        // Mirrors ReadScalarTimeline. DefVal is copied element by element, so defVal needs at
        // least four entries.
        t.Present = false; t.HadMarker = false; t.MarkerVersion = 0;
        t.Keys.Clear(); t.HasSamples = false; t.InvStep10 = 0f; t.StartSecs = -1f;
        for (int i = 0; i < 4; i++) t.DefVal[i] = defVal[i];

        int mark = s.Tell();
        if (s.U32() == TimelineMagic) { t.HadMarker = true; t.MarkerVersion = s.U32(); }
        else s.Seek(mark);

        int cnt = s.I32();
        if (cnt < 0 || cnt > 100000) { s.Overrun = true; return; }
        // Scratch buffer whose values are copied into each key before the next read.
        var tmp = new float[3];
        for (int i = 0; i < cnt && !s.Overrun; i++)
        {
            float t0 = s.F32();
            s.Vec3(tmp);
            // Each key is 16 bytes: time, then three floats.
            t.Keys.Add(new XexVecKey { TimeSecs = t0, Frame = XexConst.Fctiwz(FramesPerSecond * t0), X = tmp[0], Y = tmp[1], Z = tmp[2] });
        }
        if (s.Overrun) return;
        BakeVec(t, defVal);
    }

    public static void BakeVec(XexVecTimeline t, float[] defVal)
    {
        // Same baking steps as BakeScalar, applied to three components.
        t.Present = false; t.HasSamples = false; t.InvStep10 = 0f; t.StartSecs = -1f;
        for (int i = 0; i < 4; i++) t.DefVal[i] = defVal[i];
        int cnt = t.Keys.Count;
        var list = new List<VecNode>(cnt);
        for (int i = 0; i < cnt; i++)
        {
            var k = t.Keys[i];
            k.Frame = XexConst.Fctiwz(FramesPerSecond * k.TimeSecs);
            t.Keys[i] = k;
            list.Add(new VecNode { Frame = k.Frame, X = k.X, Y = k.Y, Z = k.Z });
        }
        if (cnt == 0) t.StartSecs = -1f;
        else
        {
            t.StartSecs = StepPerFrame * list[0].Frame;
            if (cnt == 1)
            {
                // A single key replaces the default vector, with the fourth component zeroed.
                t.DefVal[0] = list[0].X; t.DefVal[1] = list[0].Y; t.DefVal[2] = list[0].Z; t.DefVal[3] = 0f;
            }
        }
        list = StableSortByFrame(list);
        if (list.Count > 1)
        {
            float range = list[list.Count - 1].Frame - list[0].Frame;
            float stride = range * InvSampleSlots;
            // MakeSamples supplies the per-slot output arrays that EvalVecListAtFrame writes into.
            t.Samples = XexVecTimeline.MakeSamples();
            for (int i = 0; i < SampleSlots; i++)
                EvalVecListAtFrame(list, t.DefVal, XexConst.Fctiwz(i * stride), t.Samples[i]);
            // Same inverse-range scaling as the scalar case, 0 when the range is 0.
            t.InvStep10 = (range > 0f ? 1f / range : 0f) * SampleSlots;
            t.HasSamples = true;
        }
        t.Present = t.StartSecs >= 0f;
    }

    private static void LoadScalarParam(XexStream s, XexEntityType e, int idx)
    {
        // An index outside the parameter table is treated like a read past the data: Overrun is
        // set and no bytes are consumed.
        if (idx < 0 || idx >= ScalarParamCount)
        {
            s.Overrun = true;
            return;
        }
        // The slot's default comes from the parallel ScalarParamDefaults table, indexed the same
        // way.
        ReadScalarTimeline(s, e.Scalar[idx], XexConst.ScalarParamDefaults[idx]);
    }

    private static void LoadVecParam(XexStream s, XexEntityType e, int idx)
    {
        if (idx < 0 || idx >= VecParamCount)
        {
            s.Overrun = true;
            return;
        }
        // Vector slot defaults come from VecParamDefaults, indexed the same way.
        ReadVecTimeline(s, e.Vec[idx], XexConst.VecParamDefaults[idx]);
    }

    // ------------------------------------------------------------------
    // Entity and emitter readers
    // ------------------------------------------------------------------
    private static void EntityTypeLoadBin(XexStream s, XexEntityType e)
    {
        // Shared trailer read last by each entity reader; its fields must stay in this order.
        e.Version = s.U32();
        s.Vec3(e.Pos);
        s.Vec4(e.Quat);
        e.UseLife = s.U8() != 0;
        int life = s.I32();
        // The stored lifetime is an integer; scaling by OneFrame and passing it through Fctiwz
        // keeps it as whole frames.
        e.LifetimeFrames = XexConst.Fctiwz(OneFrame * life);
        float r = s.F32();
        // Version 0 records clamp the process radius to at most 32; later versions keep the stored
        // value.
        if (e.Version == 0 && r > 32f) r = 32f;
        e.ProcessRadius = r;
        e.TrailingKey = s.U32();
    }

    // Scatter fields follow AttachToRoot only in the Fable 3 layout.
    private static void EmitterTypeLoadBin(XexStream s, XexEmitterType e, uint bankVersion)
    {
        // Fields shared by all emitters, read after the emitter-specific parameters and before the
        // entity trailer.
        e.PositionalInteractable = s.U8() != 0;
        LoadScalarParam(s, e, 2);
        LoadScalarParam(s, e, 3);
        e.MaxActiveParticles = s.I32();
        e.InitialNumParticles = s.F32();
        e.StartFadeIn = s.F32();
        e.EndFadeIn = s.F32();
        e.StartFadeOut = s.F32();
        e.EndFadeOut = s.F32();
        e.SortParticles = s.U8() != 0;
        // Defaults to false, so banks before version 2, which lack this byte, still get a defined
        // value.
        e.ForceFullSizeRenderBuffer = false;
        if (bankVersion >= 2) e.ForceFullSizeRenderBuffer = s.U8() != 0;
        e.AttachToRoot = s.U8() != 0;
        // Two extra fields appear only in the alternate layout, right after AttachToRoot; reading
        // the wrong layout shifts every later field.
        if (s.Fable3Layout)
        {
            e.InternalScattering = s.F32();
            e.AtmosScattering = s.U8() != 0;
        }
        // For emitters, the entity trailer comes last.
        EntityTypeLoadBin(s, e);
    }

    private static void StandardEmitterLoadBin(XexStream s, XexStandardEmitterType e, uint bankVersion, uint ver)
    {
        // Parameter slots are read in this fixed file order, which is not numeric order, with
        // vector slots 0..2 interleaved.
        LoadScalarParam(s, e, 4);
        LoadScalarParam(s, e, 5);
        LoadVecParam(s, e, 0);
        LoadScalarParam(s, e, 6);
        LoadScalarParam(s, e, 7);
        LoadScalarParam(s, e, 8);
        LoadScalarParam(s, e, 9);
        LoadScalarParam(s, e, 10);
        LoadScalarParam(s, e, 11);
        LoadVecParam(s, e, 1);
        LoadScalarParam(s, e, 12);
        LoadScalarParam(s, e, 13);
        LoadVecParam(s, e, 2);
        LoadScalarParam(s, e, 14);
        e.ReleaseTrail = s.U8() != 0;
        // ver is the wrapper version, or 0 when the wrapper marker is absent. Casting to int makes
        // values with the top bit set negative, so those skip these fields.
        if ((int)ver >= 3)
        {
            e.GlobalCollider = s.U8() != 0;
            e.CollisionRestitution = s.F32();
        }
        EmitterTypeLoadBin(s, e, bankVersion);
    }

    /// <summary>Standard emitter with optional wrapper marker and shape fields.</summary>
    private static void StdEmitterDeserialize(XexStream s, XexStandardEmitterType e, uint bankVersion)
    {
        // Wrapper: optional outer marker section.
        int mark = s.Tell();
        // Peeks for the wrapper marker. Without it the stream rewinds and ver stays 0.
        uint tag = s.U32();
        uint ver = 0;
        if (tag == EmitterWrapMagic)
        {
            e.HadMarker = true;
            ver = s.U32(); e.WrapperVersion = ver;
            // ParseBank sets Shape from the entity subtype before this call, so it decides which
            // shape fields follow the version.
            switch (e.Shape)
            {
                // Point emitters store no shape fields.
                case XexEmitterShape.Point:
                    break;
                case XexEmitterShape.Sphere:
                case XexEmitterShape.Disc:
                    e.ShapeRadius = s.F32();
                    e.ShapeFlagA = s.U8() != 0;
                    e.ShapeFlagB = s.U8() != 0;
                    break;
                // Mesh emitters store one flag and no radius.
                case XexEmitterShape.Mesh:
                    e.ShapeFlagA = s.U8() != 0;
                    break;
            }
        }
        else
        {
            s.Seek(mark);
        }
        // Runs whether or not the marker was found, passing the wrapper version that gates the
        // collider fields.
        StandardEmitterLoadBin(s, e, bankVersion, ver);
    }

    // ------------------------------------------------------------------
    // Material reader
    // ------------------------------------------------------------------
    private static void MaterialLoadBinary(XexStream s, XexMaterial m, uint bankVersion)
    {
        // Header word, kept as read.
        m.Hdr = s.U32();
        int n = s.I32();
        // At most 64 tags are allowed; more, or a negative count, sets Overrun.
        if (n < 0 || n > 64) { s.Overrun = true; return; }
        // Set once a Mesh tag has been read, which changes how a later RsOrMeshRs tag is laid out.
        bool meshPath = false;
        for (int i = 0; i < n && !s.Overrun; i++)
        {
            uint tag = s.U32();
            // TagOrder records every tag in file order, duplicates included; a repeated tag
            // overwrites the earlier values.
            m.TagOrder.Add(tag);
            switch (tag)
            {
                case MatT_Alpha: m.Alpha = s.F32(); m.Mask |= tag; break;
                case MatT_Color:
                    s.Vec3(m.ColorFile);
                    // BuildSegments copies the squared color into segment records; for example,
                    // (0.5, 1, 0) becomes (0.25, 1, 0).
                    for (int c = 0; c < 3; c++) m.ColorSq[c] = m.ColorFile[c] * m.ColorFile[c];
                    m.Mask |= tag; break;
                case MatT_Texture:
                    m.TextureHash = s.U32();
                    m.TexturePath = s.LenStrNul();
                    m.NumXDiv = s.U32(); m.NumYDiv = s.U32();
                    m.RandomInitialFrame = s.U8() != 0;
                    m.FrameChangeSpeed = s.F32();
                    m.IsDisplacementTexture = s.U8() != 0;
                    m.ApplySaturationMask = s.U8() != 0;
                    // Before bank version 2 this field is a byte flag mapped to 0.5 or 0; from
                    // version 2 it is a float.
                    if (bankVersion < 2)
                        m.SoftParticleDepthContrast = s.U8() != 0 ? 0.5f : 0f;
                    else
                        m.SoftParticleDepthContrast = s.F32();
                    m.Mask |= tag; break;
                case MatT_Dim: m.Dimensions[0] = s.F32(); m.Dimensions[1] = s.F32(); m.Mask |= tag; break;
                case MatT_SpriteSeg: m.NumSpritePoints = s.U32(); m.Mask |= tag; break;
                case MatT_Src: m.SrcBlend = s.U32(); m.Mask |= tag; break;
                case MatT_Dst: m.DstBlend = s.U32(); m.Mask |= tag; break;
                case MatT_Op: m.BlendOp = s.U32(); m.Mask |= tag; break;
                case MatT_Rot: m.RotSpeed = s.F32(); m.RotSpread = s.F32(); m.RotInitialRandom = s.U8() != 0; m.Mask |= tag; break;
                case MatT_Size: m.FloatSize = s.F32(); m.Mask |= tag; break;
                case MatT_Segs: m.NumSegments = s.U32(); m.Mask |= tag; break;
                case MatT_Mesh:
                    m.MeshHash = s.U32();
                    m.MeshPath = s.LenStrNul();
                    m.IsDisplacementMesh = s.U8() != 0;
                    meshPath = true;
                    m.Mask |= tag; break;
                case MatT_RsOrMeshRs:
                    // After a Mesh tag this tag holds three floats. Otherwise it is the sprite
                    // variant: two-component min and range plus a linked flag. A Mesh tag that
                    // comes later does not change how this tag was read.
                    if (meshPath)
                    {
                        m.MrsChangeFreq = s.F32(); m.MrsMin = s.F32(); m.MrsRange = s.F32();
                    }
                    else
                    {
                        m.RsChangeFreq = s.F32(); m.RsMin[0] = s.F32(); m.RsMin[1] = s.F32();
                        m.RsRange[0] = s.F32(); m.RsRange[1] = s.F32();
                        m.RsLinked = s.U8() != 0;
                    }
                    m.Mask |= tag; break;
                case MatT_Or:
                    m.OrSpeed = s.F32(); m.OrSpread = s.F32(); m.OrInitialRandomAngle = s.U8() != 0;
                    s.Vec3(m.OrAxis); m.OrInitialRandomAxis = s.U8() != 0;
                    m.Mask |= tag; break;
                case MatT_SelfIllum: m.SelfIllum = s.F32(); m.Mask |= tag; break;
                case MatT_GlobalFrCh: m.GlobalFrameScale[0] = s.F32(); m.GlobalFrameScale[1] = s.F32(); m.Mask |= tag; break;
                case MatT_ParticleOrient: s.Vec4(m.AlignQuat); m.Mask |= tag; break;
                // Any tag not listed here stops the material with Overrun, and TrailingId is then
                // not read.
                default: s.Overrun = true; return;
            }
        }
        // Read only after every tag succeeded.
        m.TrailingId = s.U32();
    }

    // ------------------------------------------------------------------
    // Spline object reader
    // ------------------------------------------------------------------
    private static void SplineObjectLoadBin(XexStream s, XexSplineObject o, bool skipPoints)
    {
        // Optional marker. When present, the next word is the spline version; otherwise the
        // version stays 0.
        int mark = s.Tell();
        uint tag = 0;
        if (s.U32() == SplineMagic) { o.HadMarker = true; tag = s.U32(); }
        else s.Seek(mark);
        o.Version = tag;

        // Spline emitters store no points, so their callers pass skipPoints and Points keeps
        // whatever it held.
        if (!skipPoints)
        {
            uint pc = s.U32();
            // More than 65536 points sets Overrun before Points is cleared.
            if (pc > 65536) { s.Overrun = true; return; }
            o.Points.Clear();
            for (uint i = 0; i < pc && !s.Overrun; i++)
            {
                var p = new float[3]; s.Vec3(p);
                o.Points.Add(p);
            }
        }

        o.RandomGenerator = s.U8() != 0;
        o.ReverseFlow = s.U8() != 0;
        o.Rate = s.F32();
        o.LoopedSpline = s.U8() != 0;
        o.UseRandomStartPoint = s.U8() != 0;
        // Version-gated flags: when these bytes are absent, the fields keep their current values.
        if (tag >= 3) o.TreatAsStraightSegments = s.U8() != 0;
        if (tag >= 4) o.ScaleEmissionRatesBySplineLength = s.U8() != 0;
    }

    private static void TimedMaterialLoadBin(XexStream s, XexSystemChild c, uint bankVersion)
    {
        // FileBegin includes the marker when present; FileEnd is taken after the material.
        int mark = s.Tell();
        c.FileBegin = mark;
        if (s.U32() == TimedMaterialMagic) { c.HadMarker = true; c.MarkerVersion = s.U32(); }
        else s.Seek(mark);

        c.StartSecs = s.F32();
        int sf = XexConst.Fctiwz(FramesPerSecond * c.StartSecs);
        c.StartFrames = sf;
        // A positive start that converts to frame 0 is bumped to frame 1, so only a zero or
        // negative start maps to frame 0.
        if (c.StartSecs > 0f && sf == 0) c.StartFrames = 1;

        c.MaterialId = s.U32();
        MaterialLoadBinary(s, c.Material, bankVersion);
        // The child's material id overrides any Id the material already had.
        c.Material.Id = c.MaterialId;
        c.FileEnd = s.Tell();
    }

    private static void LoopInfoLoadBin(XexStream s, XexSystemDef sys)
    {
        float lo = s.F32();
        float hi = sys.LoopEndFrames;
        // The loop start is converted from seconds to frames.
        sys.LoopStartFrames = FramesPerSecond * lo;
        if (hi < sys.LoopStartFrames) sys.LoopEndFrames = sys.LoopStartFrames + 1f;
        float hi2 = s.F32();
        sys.LoopEndFrames = FramesPerSecond * hi2;
        // An end before the start becomes start+1. Example: 1 s and 0.5 s give 30 and 15 frames,
        // so the end becomes 31.
        if (sys.LoopEndFrames < sys.LoopStartFrames) sys.LoopEndFrames = sys.LoopStartFrames + 1f;
        sys.LoopCount = s.U32();
    }

    private static void MaterialTimelineLoadBin(XexStream s, XexSystemDef sys, uint bankVersion)
    {
        // MaterialType selects the mode BuildSegments uses: 1; 2 or 3; 4; or anything else.
        sys.MaterialType = s.U32();
        int nc = s.I32();
        // Up to 4096 children are allowed; any existing child list is replaced.
        if (nc < 0 || nc > 4096) { s.Overrun = true; return; }
        sys.Children.Clear();
        for (int i = 0; i < nc && !s.Overrun; i++)
        {
            var c = new XexSystemChild();
            TimedMaterialLoadBin(s, c, bankVersion);
            sys.Children.Add(c);
        }
        if (s.Overrun) return;
        // Segments are built only after all children were read, and before the loop info that
        // follows the children in the file.
        BuildSegments(sys);
        LoopInfoLoadBin(s, sys);
        sys.TrailingId = s.U32();
    }

    private static void EffectCollectionLoadBin(XexStream s, XexEffectCollection e, uint sectionVersion)
    {
        // The section version gates optional fields: version 2 adds the Z-sort flag and version 3
        // the update frequency.
        if (sectionVersion >= 2) e.ZSortEmitters = s.U8() != 0;
        if (sectionVersion >= 3) e.UpdateFrequency = s.U32();
        int tv = s.I32();
        // Both the vector count and each item count are capped at 4096; a bad count sets Overrun.
        if (tv < 0 || tv > 4096) { s.Overrun = true; return; }
        for (int i = 0; i < tv && !s.Overrun; i++)
        {
            var tve = new XexEffectTypeVector { Priority = s.U32() };
            int ne = s.I32();
            if (ne < 0 || ne > 4096) { s.Overrun = true; return; }
            for (int j = 0; j < ne && !s.Overrun; j++)
            {
                // Each item is three ids read in order: entity type, material timeline, trail
                // material timeline.
                tve.Items.Add(new XexEffectItem
                {
                    EntityTypeId = s.U32(),
                    MaterialTimelineId = s.U32(),
                    TrailMaterialTimelineId = s.U32(),
                });
            }
            e.TypeVectors.Add(tve);
        }
        // Read after all vectors.
        e.TrailingId = s.U32();
    }

    // ------------------------------------------------------------------
    // BuildSegments (sorted StartFrames + per-child segment record)
    // ------------------------------------------------------------------
    public static void BuildSegments(XexSystemDef sys)
    {
        // Public; every derived list is cleared first, so rerunning it after children change
        // rebuilds them from scratch.
        sys.Segments.Clear();
        sys.TexList.Clear();
        sys.ChildOrder.Clear();
        sys.StartFramesVec.Clear();
        int n = sys.Children.Count;
        // With no children, every derived list stays empty.
        if (n == 0) return;

        for (int i = 0; i < n; i++) sys.ChildOrder.Add(i);
        // Sorts child indices by start frame, keeping ties in child order. Segments and
        // StartFramesVec follow this sorted order, not the order of Children.
        sys.ChildOrder.Sort((a, b) =>
            sys.Children[a].StartFrames != sys.Children[b].StartFrames ?
                sys.Children[a].StartFrames.CompareTo(sys.Children[b].StartFrames) : a.CompareTo(b));
        // The latest start frame, used to normalize texture start times.
        int totalF = sys.Children[sys.ChildOrder[sys.ChildOrder.Count - 1]].StartFrames;
        // Fresh records on every run, so fields a mode never sets keep the record's own defaults.
        for (int i = 0; i < n; i++) sys.Segments.Add(new XexSegmentRecord());

        uint mode = sys.MaterialType;
        for (int i = 0; i < n; i++)
        {
            var child = sys.Children[sys.ChildOrder[i]];
            var m = child.Material;
            var rec = sys.Segments[i];
            // Unset properties inherit from the previous record in start order; the first record
            // falls back to fixed defaults.
            var prev = i > 0 ? sys.Segments[i - 1] : null;

            rec.StartFrames = child.StartFrames;

            // emask limits which tag bits this mode fills. The presets below give values for
            // fields the mode needs even when no loop case sets them; any preset whose bit is in
            // emask is overwritten by the loop.
            uint emask;
            if (mode == 1)
            {
                rec.Dims[0] = rec.Dims[1] = 0f;
                rec.GlobalFrameScale[0] = rec.GlobalFrameScale[1] = 0f;
                rec.SelfIllum = 1f;
                rec.NumSpritePoints = 0;
                rec.RsMin[0] = rec.RsMin[1] = 0f;
                rec.RsRange[0] = rec.RsRange[1] = 1f;
                rec.RsLinked = 1;
                emask = 0x3A3FE;
            }
            else if (mode == 2 || mode == 3)
            {
                rec.Size = 1f;
                rec.SelfIllum = 1f;
                rec.NumSegments = 0;
                emask = 0x28DCEu;
            }
            else if (mode == 4)
            {
                // Mode 4 starts from the hash of a placeholder name, so a record has a mesh id
                // even before the loop.
                rec.MeshId = Fnv1LowerResourceName("ILLEGAL_MESH_PARTICLE_ID");
                rec.SelfIllum = 1f;
                rec.MeshScale = 1f;
                rec.MrsMin = 1f;
                rec.MrsRange = 0f;
                emask = 0x7406;
            }
            else
            {
                // Unknown modes fill no properties: records keep only StartFrames, InvSpan and
                // their constructor defaults.
                emask = 0;
            }

            // Walks single bits in ascending order up to the highest tag; bit 1 has no case and is
            // ignored. Because Or comes after Rot, when both are in the mask, Or's values for
            // RotSpeed, RotSpread and RotInitRandom win.
            for (uint b = 1; b <= MatT_ParticleOrient; b <<= 1)
            {
                if ((emask & b) == 0) continue;
                // has tests the material's Mask, so a tag present in the file but outside emask is
                // ignored.
                bool has = m.Has(b);
                switch (b)
                {
                    case MatT_Alpha:
                        rec.Alpha = has ? m.Alpha : (prev != null ? prev.Alpha : 1f); break;
                    case MatT_Color:
                        for (int c = 0; c < 3; c++)
                            rec.Rgb[c] = has ? m.ColorSq[c] : (prev != null ? prev.Rgb[c] : 1f);
                        break;
                    case MatT_Texture:
                        // A texture tag adds or reuses a TexList entry; without one, the texture
                        // fields are copied from the previous record.
                        if (has) AddTexEntry(sys, rec, m, child, mode == 1, totalF,
                            prev);
                        else CopyTexFromPrev(rec, prev);
                        break;
                    case MatT_Dim:
                        for (int c = 0; c < 2; c++)
                            rec.Dims[c] = has ? m.Dimensions[c] : (prev != null ? prev.Dims[c] : 1f);
                        break;
                    case MatT_SpriteSeg:
                        rec.NumSpritePoints = has ? m.NumSpritePoints : (prev != null ? prev.NumSpritePoints : 4);
                        break;
                    case MatT_Src:
                        rec.SrcBlend = has ? m.SrcBlend : (prev != null ? prev.SrcBlend : 1);
                        break;
                    case MatT_Dst:
                        rec.DstBlend = has ? m.DstBlend : (prev != null ? prev.DstBlend : 5);
                        break;
                    case MatT_Op:
                        rec.BlendOp = has ? m.BlendOp : (prev != null ? prev.BlendOp : 0);
                        break;
                    case MatT_Rot:
                        rec.RotSpeed = has ? m.RotSpeed : (prev != null ? prev.RotSpeed : 0f);
                        rec.RotSpread = has ? m.RotSpread : (prev != null ? prev.RotSpread : 0f);
                        rec.RotInitRandom = has ? (byte)(m.RotInitialRandom ? 1 : 0) :
                            (prev != null ? prev.RotInitRandom : (byte)0);
                        break;
                    case MatT_Size:
                        // Mode 4 reads the size tag as mesh scale; other modes read it as particle
                        // size.
                        if (mode == 4) rec.MeshScale = has ? m.FloatSize : (prev != null ? prev.MeshScale : 1f);
                        else rec.Size = has ? m.FloatSize : (prev != null ? prev.Size : 1f);
                        break;
                    case MatT_Segs:
                        rec.NumSegments = has ? (int)m.NumSegments : (prev != null ? prev.NumSegments : 1);
                        break;
                    case MatT_Mesh:
                        if (has)
                        {
                            rec.MeshId = m.MeshHash;
                            rec.MeshPath = m.MeshPath;
                            rec.IsDispMesh = (byte)(m.IsDisplacementMesh ? 1 : 0);
                        }
                        else if (prev != null)
                        {
                            rec.MeshId = prev.MeshId;
                            rec.MeshPath = prev.MeshPath;
                            rec.IsDispMesh = prev.IsDispMesh;
                        }
                        else
                        {
                            // A first record without a mesh tag gets the placeholder hash and
                            // keeps its MeshPath default.
                            rec.MeshId = Fnv1LowerResourceName("ILLEGAL_MESH_PARTICLE_ID");
                            rec.IsDispMesh = 0;
                        }
                        break;
                    case MatT_RsOrMeshRs:
                        if (mode == 4)
                        {
                            // The change frequency is stored in seconds and converted to whole
                            // frames through Fctiwz.
                            rec.RsFreqFrames = has ? XexConst.Fctiwz(FramesPerSecond * m.MrsChangeFreq) :
                                (prev != null ? prev.RsFreqFrames : 0);
                            rec.MrsMin = has ? m.MrsMin : (prev != null ? prev.MrsMin : 1f);
                            rec.MrsRange = has ? m.MrsRange : (prev != null ? prev.MrsRange : 0f);
                        }
                        else
                        {
                            rec.RsFreqFrames = has ? XexConst.Fctiwz(FramesPerSecond * m.RsChangeFreq) :
                                (prev != null ? prev.RsFreqFrames : 0);
                            for (int c = 0; c < 2; c++)
                            {
                                rec.RsMin[c] = has ? m.RsMin[c] : (prev != null ? prev.RsMin[c] : 1f);
                                rec.RsRange[c] = has ? m.RsRange[c] : (prev != null ? prev.RsRange[c] : 0f);
                            }
                            rec.RsLinked = has ? (byte)(m.RsLinked ? 1 : 0) :
                                (prev != null ? prev.RsLinked : (byte)1);
                        }
                        break;
                    case MatT_Or:
                        rec.RotSpeed = has ? m.OrSpeed : (prev != null ? prev.RotSpeed : 0f);
                        rec.RotSpread = has ? m.OrSpread : (prev != null ? prev.RotSpread : 0f);
                        rec.RotInitRandom = has ? (byte)(m.OrInitialRandomAngle ? 1 : 0) :
                            (prev != null ? prev.RotInitRandom : (byte)0);
                        for (int c = 0; c < 3; c++)
                            rec.OrAxis[c] = has ? m.OrAxis[c] :
                                (prev != null ? prev.OrAxis[c] : (c == 0 ? 1f : 0f));
                        rec.OrInitRandomAxis = has ? (byte)(m.OrInitialRandomAxis ? 1 : 0) :
                            (prev != null ? prev.OrInitRandomAxis : (byte)1);
                        break;
                    case MatT_SelfIllum:
                        rec.SelfIllum = has ? m.SelfIllum : (prev != null ? prev.SelfIllum : 1f);
                        break;
                    case MatT_GlobalFrCh:
                        for (int c = 0; c < 2; c++)
                            rec.GlobalFrameScale[c] = has ? m.GlobalFrameScale[c] : (prev != null ? prev.GlobalFrameScale[c] : 1f);
                        break;
                    case MatT_ParticleOrient:
                        // The align quaternion is filled only in mode 1; other modes leave it
                        // untouched even when the bit is in their mask.
                        if (mode == 1)
                        {
                            if (has)
                            {
                                rec.HasAlignQuat = 1;
                                for (int c = 0; c < 4; c++) rec.AlignQuat[c] = m.AlignQuat[c];
                            }
                            else if (prev != null)
                            {
                                rec.HasAlignQuat = prev.HasAlignQuat;
                                for (int c = 0; c < 4; c++) rec.AlignQuat[c] = prev.AlignQuat[c];
                            }
                            else
                            {
                                rec.HasAlignQuat = 0;
                                // Default quaternion (0, 0, 1, 0), with HasAlignQuat set to 0.
                                rec.AlignQuat[0] = 0f; rec.AlignQuat[1] = 0f; rec.AlignQuat[2] = 1f; rec.AlignQuat[3] = 0f;
                            }
                        }
                        break;
                }
            }
        }

        // InvSpan is 1/(span-1), where span is the distance from the previous start frame. Spans
        // of 0 or 1 are raised to 2, giving 1 instead of a division by zero. Example: starts 0 and
        // 31 give 1/30. Segments[0] gets no InvSpan here.
        for (int i = n - 1; i >= 1; i--)
        {
            int span = sys.Children[sys.ChildOrder[i]].StartFrames - sys.Children[sys.ChildOrder[i - 1]].StartFrames;
            if (span <= 1) span = 2;
            sys.Segments[i].InvSpan = 1f / (span - 1);
        }

        for (int i = 0; i < n; i++)
        {
            int st = sys.Children[sys.ChildOrder[i]].StartFrames;
            // Converts each start frame to seconds and back, then floors it, in sorted order.
            sys.StartFramesVec.Add(MathF.Floor(FramesPerSecond * (st / FramesPerSecond)));
        }
    }

    // Adds the texture entry to TexList. Mode 1 (particle) reuses the last entry
    // when texture and divisions match; other modes compare every field.
    private static void AddTexEntry(XexSystemDef sys, XexSegmentRecord rec, XexMaterial m,
        XexSystemChild child, bool mode1, float totalF,
        XexSegmentRecord? prev)
    {
        // TStartNorm places the child within 0..1 of the latest start: starts 0, 15 and 30 give 0,
        // 0.5 and 1. It is 0 when every start is 0.
        var ent = new XexTexEntry
        {
            TexHash = m.TextureHash,
            TStartNorm = (totalF != 0f ? child.StartFrames / totalF : 0f),
            FrameChangeSpeed = m.FrameChangeSpeed,
            NumXDiv = (sbyte)m.NumXDiv,
            NumYDiv = (sbyte)m.NumYDiv,
            RandomInitialFrame = (byte)(m.RandomInitialFrame ? 1 : 0),
            IsDisplacement = mode1 ? (byte)0 : (byte)(m.IsDisplacementTexture ? 1 : 0),
            Path = m.TexturePath
        };
        rec.TexHash = m.TextureHash;
        rec.TexPath = m.TexturePath;

        // Mode 1 reuses the last entry when hash and divisions match, even if the speed or start
        // differs.
        if (mode1)
        {
            if (sys.TexList.Count == 0)
            {
                sys.TexList.Add(ent);
                rec.RandomInitialFrame = (byte)(m.RandomInitialFrame ? 1 : 0);
                rec.FrameChangeSpeed = m.FrameChangeSpeed;
            }
            else
            {
                var last = sys.TexList[sys.TexList.Count - 1];
                if (last.TexHash == ent.TexHash &&
                    last.NumXDiv == ent.NumXDiv && last.NumYDiv == ent.NumYDiv)
                    rec.RandomInitialFrame = prev != null ? prev.RandomInitialFrame : (byte)0;
                else
                {
                    sys.TexList.Add(ent);
                    rec.RandomInitialFrame = (byte)(m.RandomInitialFrame ? 1 : 0);
                }
                rec.FrameChangeSpeed = m.FrameChangeSpeed;
            }
            rec.IsDispTex = (byte)(m.IsDisplacementTexture ? 1 : 0);
            rec.SatMask = (byte)(m.ApplySaturationMask ? 1 : 0);
            rec.SoftDepth = m.SoftParticleDepthContrast;
        }
        else
        {
            // Other modes compare every field, including TStartNorm, so children at different
            // starts add separate entries even with the same texture.
            bool pushNew = sys.TexList.Count == 0;
            if (!pushNew)
            {
                var last = sys.TexList[sys.TexList.Count - 1];
                pushNew = last.TexHash != ent.TexHash ||
                    last.TStartNorm != ent.TStartNorm ||
                    last.Zero != ent.Zero ||
                    last.FrameChangeSpeed != ent.FrameChangeSpeed ||
                    last.NumXDiv != ent.NumXDiv || last.NumYDiv != ent.NumYDiv ||
                    last.RandomInitialFrame != ent.RandomInitialFrame ||
                    last.IsDisplacement != ent.IsDisplacement;
            }
            if (pushNew) sys.TexList.Add(ent);
            rec.RandomInitialFrame = (byte)(m.RandomInitialFrame ? 1 : 0);
            rec.FrameChangeSpeed = m.FrameChangeSpeed;
            rec.IsDispTex = (byte)(m.IsDisplacementTexture ? 1 : 0);
            rec.SatMask = (byte)(m.ApplySaturationMask ? 1 : 0);
            rec.SoftDepth = m.SoftParticleDepthContrast;
        }
    }

    private static void CopyTexFromPrev(XexSegmentRecord rec, XexSegmentRecord? prev)
    {
        // With no previous record, texture values reset to zero, while TexHash and TexPath keep
        // the record's defaults.
        if (prev != null)
        {
            rec.RandomInitialFrame = prev.RandomInitialFrame;
            rec.FrameChangeSpeed = prev.FrameChangeSpeed;
            rec.IsDispTex = prev.IsDispTex;
            rec.TexHash = prev.TexHash;
            rec.TexPath = prev.TexPath;
        }
        else
        {
            rec.FrameChangeSpeed = 0f;
            rec.RandomInitialFrame = 0;
            rec.IsDispTex = 0;
        }
    }

    // ------------------------------------------------------------------
    // Remaining entity readers (orbital, attractor, spline, lights)
    // ------------------------------------------------------------------

    private static void OrbitalLoadBin(XexStream s, XexOrbitalEntityType e)
    {
        // Fixed read order: interactable flag, slot 25, rotation rate, slots 0 and 1, then the
        // entity trailer.
        e.PositionalInteractable = s.U8() != 0;
        LoadScalarParam(s, e, 25);
        e.AngularRotationRate = s.F32();
        LoadScalarParam(s, e, 0);
        LoadScalarParam(s, e, 1);
        EntityTypeLoadBin(s, e);
    }

    private static void AttractorLoadBin(XexStream s, XexAttractorEntityType e)
    {
        // Slots 26 and 27 come before the global attractor flag.
        e.PositionalInteractable = s.U8() != 0;
        LoadScalarParam(s, e, 26);
        LoadScalarParam(s, e, 27);
        e.GlobalParticleAttractor = s.U8() != 0;
        LoadScalarParam(s, e, 0);
        LoadScalarParam(s, e, 1);
        EntityTypeLoadBin(s, e);
    }

    private static void SplineEntityLoadBin(XexStream s, XexSplineEntityType e)
    {
        // The spline object, with its points, comes right after the interactable flag.
        e.PositionalInteractable = s.U8() != 0;
        SplineObjectLoadBin(s, e.Spline, false);
        LoadScalarParam(s, e, 0);
        LoadScalarParam(s, e, 1);
        EntityTypeLoadBin(s, e);
    }

    private static void PointLightLoadBin(XexStream s, XexPointLightEntityType e)
    {
        e.PositionalInteractable = s.U8() != 0;
        e.HaloTextureHash = s.U32();
        // The color vector in slot 3 comes before the scalar slots.
        LoadVecParam(s, e, 3);
        // params 15..23 inclusive
        for (int i = 15; i <= 23; i++) LoadScalarParam(s, e, i);
        LoadScalarParam(s, e, 0);
        LoadScalarParam(s, e, 1);
        EntityTypeLoadBin(s, e);
    }

    private static void SpotLightLoadBin(XexStream s, XexSpotLightEntityType e)
    {
        e.PositionalInteractable = s.U8() != 0;
        e.SpotLightTextureHash = s.U32();
        e.HaloTextureHash = s.U32();
        e.SpotLightCastsShadows = s.U8() != 0;
        LoadVecParam(s, e, 3);
        // Slot 24 is read between slots 15 and 16, so this order must match the file exactly.
        LoadScalarParam(s, e, 15);
        LoadScalarParam(s, e, 24);
        for (int i = 16; i <= 23; i++) LoadScalarParam(s, e, i);
        LoadScalarParam(s, e, 0);
        LoadScalarParam(s, e, 1);
        EntityTypeLoadBin(s, e);
    }

    private static void SplineEmitterLoadBin(XexStream s, XexSplineEmitterType e, uint bankVersion)
    {
        // force spline flags before loading
        e.Spline.RandomGenerator = true; e.Spline.UseRandomStartPoint = true;
        // TreatAsStraightSegments stays true only when the spline version read below is under 3,
        // because that flag is read only from version 3.
        e.Spline.TreatAsStraightSegments = true;
        // Unlike SplineEntityLoadBin, the emitter fields come before the spline object.
        EmitterTypeLoadBin(s, e, bankVersion);
        SplineObjectLoadBin(s, e.Spline, true); // no points stored here
        e.AnimationMode = s.I32();
        e.NumSplineSegments = s.I32();
        e.RandomiseAnimMagnitude = s.F32();
        e.SmoothAnimationSpeed = s.F32();
        e.JerkyAnimationRate = s.F32();
        e.RandomiseAnimMagnitudeFlag = s.U8() != 0;
        e.RandomiseAnimationRates = s.U8() != 0;
        // The segment count is raised to at least 1.
        if (e.NumSplineSegments <= 0) e.NumSplineSegments = 1;
    }

    // ==================================================================
    //  Top level: full bank walk, keyed by Id for lookup
    // ==================================================================
    public static bool ParseBank(byte[] data, XexBank o)
    {
        // The first pass uses the default layout. The retry below matches the text of the
        // unsupported-type error, so that message must keep the phrase.
        if (ParseBank(data, o, false)) return true;
        // On an unsupported entity type, retry with the Fable 3 layout and
        // keep its result only when it parses successfully.
        if (o.Error.Contains("unsupported type", StringComparison.Ordinal))
        {
            // A fresh bank for the retry, so nothing from the failed first pass leaks into it.
            var f3 = new XexBank();
            if (ParseBank(data, f3, fable3Layout: true))
            {
                // Copies every public field of XexBank by reflection, replacing the partial
                // first-pass state in o; properties are not copied.
                foreach (var f in typeof(XexBank).GetFields())
                    f.SetValue(o, f.GetValue(f3));
                return true;
            }
            // When the retry also fails, both error messages are kept.
            o.Error += "; as Fable 3 layout: " + f3.Error;
        }
        return false;
    }

    public static bool ParseBank(byte[] data, XexBank o, bool fable3Layout)
    {
        // The stream carries the layout flag that EmitterTypeLoadBin checks.
        var s = new XexStream(data) { Fable3Layout = fable3Layout };
        o.Fable3Layout = fable3Layout;
        // Requires at least 24 bytes, with the ASCII magic in the first 16.
        if (data.Length < 24 || Encoding.ASCII.GetString(data, 0, 16) != BankMagic)
        { o.Error = "bad magic"; return false; }
        // The version word follows the magic.
        s.Pos = 16;
        o.BankVersion = s.U32();

        // Outer wrapper marker
        int mark = s.Tell();
        // Optional wrapper; a nonzero flag adds one float.
        if (s.U32() == BankWrapperMagic)
        {
            o.HadHeaderMarker = true;
            o.HeaderFlag = s.U32();
            if (o.HeaderFlag != 0) o.GlobalFloat = s.F32();
        }
        else s.Seek(mark);

        uint bv = o.BankVersion;

        // ---- Section 2: materials ----
        o.Section2Offset = s.Tell();
        // Each section starts with a parameter word and a count capped at 200000.
        o.Section2Param = s.U32();
        int mc = s.I32();
        if (mc < 0 || mc > 200000) { o.Error = "bad material count"; return false; }
        for (int i = 0; i < mc; i++)
        {
            // The material id comes before the material data.
            uint ch = s.U32();
            var m = new XexMaterial();
            MaterialLoadBinary(s, m, bv);
            m.Id = ch;
            if (s.Overrun) { o.Error = $"material #{i} overrun"; return false; }
            // Maps id to list index. A repeated id points at the later material, while both stay
            // in Materials.
            o.MaterialById[ch] = o.Materials.Count;
            o.Materials.Add(m);
        }

        // ---- Section 3: material timelines ----
        o.Section3Offset = s.Tell();
        o.Section3Param = s.U32();
        int sc = s.I32();
        if (sc < 0 || sc > 200000) { o.Error = "bad system count"; return false; }
        for (int i = 0; i < sc; i++)
        {
            // FileBegin includes the id word.
            int begin = s.Tell();
            uint ch = s.U32();
            var sys = new XexSystemDef { Id = ch, FileBegin = begin };
            MaterialTimelineLoadBin(s, sys, bv);
            sys.FileEnd = s.Tell();
            if (s.Overrun) { o.Error = $"system #{i} overrun"; return false; }
            o.SystemById[ch] = o.Systems.Count;
            o.Systems.Add(sys);
        }

        // ---- Section 4: entities ----
        o.Section4Offset = s.Tell();
        o.Section4Param = s.U32();
        int ec = s.I32();
        if (ec < 0 || ec > 200000) { o.Error = "bad entity count"; return false; }
        for (int i = 0; i < ec; i++)
        {
            int begin = s.Tell();
            // Every entity starts with type, id and subtype words, followed by its type-specific
            // data.
            uint entityType = s.U32();
            uint entityId = s.U32();
            uint subType = s.U32();

            var eref = new XexEntityRef { TypeId = entityType, EntityId = entityId, SubType = subType, Index = -1 };

            // Records the header words, the byte range and the index in the typed list. It is
            // called after the reader, so FileEnd is the position just past the record.
            void FinishEntity(XexEntityType e, int index)
            {
                e.TypeId = entityType;
                e.EntityId = entityId;
                e.SubType = subType;
                e.FileBegin = begin;
                e.FileEnd = s.Tell();
                eref.Index = index;
            }

            switch (entityType)
            {
                case Entity_StandardEmitter:
                {
                    var e = new XexStandardEmitterType();
                    // Subtypes 0..3 map to emitter shapes; any other subtype fails the parse.
                    if (subType > 3) { o.Error = "bad std emitter subtype"; return false; }
                    e.Shape = (XexEmitterShape)(byte)subType;
                    if (e.Shape == XexEmitterShape.Mesh) e.ShapeRadius = 0f;
                    StdEmitterDeserialize(s, e, bv);
                    FinishEntity(e, o.StdEmitters.Count);
                    o.StdEmitters.Add(e);
                    break;
                }
                case Entity_Orbital:
                {
                    var e = new XexOrbitalEntityType();
                    OrbitalLoadBin(s, e);
                    FinishEntity(e, o.Orbitals.Count);
                    o.Orbitals.Add(e);
                    break;
                }
                case Entity_Attractor:
                {
                    var e = new XexAttractorEntityType();
                    AttractorLoadBin(s, e);
                    FinishEntity(e, o.Attractors.Count);
                    o.Attractors.Add(e);
                    break;
                }
                case Entity_SplineEntity:
                {
                    var e = new XexSplineEntityType();
                    SplineEntityLoadBin(s, e);
                    FinishEntity(e, o.SplineEntities.Count);
                    o.SplineEntities.Add(e);
                    break;
                }
                case Entity_Root:
                {
                    var e = new XexRootEntityType();
                    EntityTypeLoadBin(s, e);
                    FinishEntity(e, o.Roots.Count);
                    o.Roots.Add(e);
                    break;
                }
                case Entity_PointLight:
                {
                    var e = new XexPointLightEntityType();
                    PointLightLoadBin(s, e);
                    FinishEntity(e, o.PointLights.Count);
                    o.PointLights.Add(e);
                    break;
                }
                case Entity_SpotLight:
                {
                    var e = new XexSpotLightEntityType();
                    SpotLightLoadBin(s, e);
                    FinishEntity(e, o.SpotLights.Count);
                    o.SpotLights.Add(e);
                    break;
                }
                case Entity_NewEmitter:
                {
                    var e = new XexSplineEmitterType();
                    SplineEmitterLoadBin(s, e, bv);
                    FinishEntity(e, o.SplineEmitters.Count);
                    o.SplineEmitters.Add(e);
                    break;
                }
                default:
                    // Keep "unsupported type" in this message: the two-argument ParseBank looks
                    // for it to decide whether to retry with the alternate layout.
                    o.Error = $"entity #{i} unsupported type {entityType} at 0x{begin:X} (section 4 at 0x{o.Section4Offset:X}, {o.Materials.Count} materials from 0x{o.Section2Offset:X}, {o.Systems.Count} systems from 0x{o.Section3Offset:X}, previous entity {(o.EntityOrder.Count == 0 ? "none" : $"type {o.EntityOrder[^1].TypeId} sub {o.EntityOrder[^1].SubType} id 0x{o.EntityOrder[^1].EntityId:X8}")})";
                    return false;
            }

            // An overrun from any entity reader is reported here, after the switch.
            if (s.Overrun) { o.Error = $"entity #{i} overrun"; return false; }
            o.EntityOrder.Add(eref);
            // A repeated entity id replaces the earlier lookup entry, while EntityOrder keeps
            // both.
            o.EntityById[entityId] = eref;
        }

        // ---- Section 5: effect collections ----
        o.Section5Offset = s.Tell();
        // The section's first word is its version, which gates fields in each collection.
        o.Section5Version = s.U32();
        int cc = s.I32();
        if (cc < 0 || cc > 200000) { o.Error = "bad effect count"; return false; }
        for (int i = 0; i < cc; i++)
        {
            int begin = s.Tell();
            var eff = new XexEffectCollection { Id = s.U32(), FileBegin = begin };
            EffectCollectionLoadBin(s, eff, o.Section5Version);
            eff.FileEnd = s.Tell();
            if (s.Overrun) { o.Error = $"effect #{i} overrun"; return false; }
            o.EffectById[eff.Id] = o.Effects.Count;
            o.Effects.Add(eff);
        }

        // Offset where parsing stopped; bytes after it are not examined.
        o.EndOffset = s.Tell();
        o.Ok = true;
        return true;
    }

    /// <summary>
    /// Sortable working copy of a scalar key, used only while baking.
    /// </summary>
    private struct ScalarNode
    {
        public int Frame;
        public float Value;
    }

    /// <summary>
    /// Sortable working copy of a vector key, used only while baking.
    /// </summary>
    private struct VecNode
    {
        public int Frame;
        public float X;
        public float Y;
        public float Z;
    }
}
