/*
 * Turns a parsed engine particle bank into the preview FxBank. XexBankParser fills an XexBank, and
 * Parse then runs three passes in a fixed order. Each entity in EntityOrder becomes an FxEmitter,
 * each system becomes an FxSystemDef holding its visual layers, and each effect becomes an
 * FxEffect whose parts refer back to emitters and systems by list index. The passes must stay in
 * this order, because effect parts resolve their ids through dictionaries filled by the first two
 * passes. MakeTimeline and MakeVecTimeline build standalone timelines that are baked by the same
 * parser routines used for bank data.
 */
using System.IO.Compression;
using System.Numerics;
using Peldelix.Fx.Xex;

namespace Peldelix.Fx;

// Engine-faithful reader for the launcher preview: one parse path through the
// exact bank model.
public static class Engine_FxBank
{
    /// <summary>
    /// Entity type ids matched against each entity record's TypeId. Ids with no case in Parse fall
    /// to its default branch and keep only default emitter fields.
    /// </summary>
    private const uint EtEmitter = 0;
    private const uint EtOrbital = 3;
    private const uint EtAttractor = 4;
    private const uint EtSplineEntity = 5;
    private const uint EtRoot = 6;
    private const uint EtPointLight = 7;
    private const uint EtSpotLight = 8;
    private const uint EtSplineEmitter = 9;

    /// <summary>
    /// Material type ids compared with XexSystemDef.MaterialType in VisualFromSegment to pick which
    /// segment fields fill the visual. Any other value leaves only the shared texture, colour,
    /// alpha, blend and self-illumination fields set.
    /// </summary>
    private const uint MtSingleAlignedPoint = 1;
    private const uint MtSplineTrailPoint = 2;
    private const uint MtSinkLeaveTrail = 3;
    private const uint MtMesh = 4;

    // Builds the launcher's preview-span graph from the exact bank model.
    public static bool Parse(byte[] bytes, FxBank outBank)
    {
        var ex = new XexBank();
        if (!XexBankParser.ParseBank(bytes, ex))
        {
            outBank.Ok = false;
            // An empty parser error is replaced with a generic message, so a failed parse always
            // reports a non-empty Error.
            outBank.Error = ex.Error.Length == 0 ? "particle bank parse failed" : ex.Error;
            return false;
        }
        outBank.ExactModel = ex;
        outBank.Version = ex.BankVersion;
        // One layout flag drives both the fixed 30 Hz stepping and whether scale carries motion.
        outBank.FixedThirtyHertz = ex.Fable3Layout;
        outBank.ScaleCarriesMotion = ex.Fable3Layout;
        // Collections are cleared so a reused FxBank holds nothing from a previous bank.
        outBank.Emitters.Clear();
        outBank.Systems.Clear();
        outBank.Effects.Clear();
        outBank.TypeToEffect.Clear();
        outBank.AmbiguousTypes = 0;
        // Maps EntityId to its index in outBank.Emitters. If an id repeats, the later entity
        // overwrites the mapping, but both emitters stay in the list.
        var emitterByEntity = new Dictionary<uint, int>();
        foreach (var er in ex.EntityOrder)
        {
            var e = new FxEmitter();
            // Only unhandled type ids clear this flag. Their emitter is still appended, so emitter
            // indices stay aligned with EntityOrder.
            bool motion = true;
            switch (er.TypeId)
            {
                case EtEmitter:
                    var s = ex.StdEmitters[er.Index];
                    FillEmitterCommon(s, e);
                    // Only sphere and disc shapes use a spawn radius; every other shape spawns at
                    // radius 0.
                    e.SpawnRadius = s.Shape is XexEmitterShape.Sphere or XexEmitterShape.Disc ? s.ShapeRadius : 0f;
                    e.ShapeFlagA = s.ShapeFlagA; e.ShapeFlagB = s.ShapeFlagB;
                    // Both shape flags are stored twice: once as raw flags and once under the
                    // meaning the preview gives them.
                    e.EmitOnSurface = s.ShapeFlagA; e.UseShapeSpawnDir = s.ShapeFlagB;
                    e.ReleaseTrail = s.ReleaseTrail;
                    e.GlobalCollider = s.GlobalCollider;
                    e.CollisionRestitution = s.CollisionRestitution;
                    break;
                case EtSplineEmitter:
                    var se = ex.SplineEmitters[er.Index];
                    FillEmitterCommon(se, e);
                    // A spline emitter copies the rate into both rate fields but copies no spline
                    // points, unlike a spline entity.
                    e.SplineRateEmitter = se.Spline.Rate;
                    e.SplineRate = se.Spline.Rate;
                    e.SplineReverseFlow = se.Spline.ReverseFlow;
                    e.SplineLooped = se.Spline.LoopedSpline;
                    e.SplineRandomStart = se.Spline.UseRandomStartPoint;
                    e.SplineStraight = se.Spline.TreatAsStraightSegments;
                    e.SplineRandomGenerator = se.Spline.RandomGenerator;
                    e.SplineScaleEmissionByLength = se.Spline.ScaleEmissionRatesBySplineLength;
                    e.AnimationMode = se.AnimationMode;
                    e.NumSplineSegments = se.NumSplineSegments;
                    e.RandomiseAnimMagnitude = se.RandomiseAnimMagnitude;
                    e.SmoothAnimationSpeed = se.SmoothAnimationSpeed;
                    e.JerkyAnimationRate = se.JerkyAnimationRate;
                    e.RandomiseAnimMagnitudeFlag = se.RandomiseAnimMagnitudeFlag;
                    e.RandomiseAnimationRates = se.RandomiseAnimationRates;
                    break;
                case EtOrbital:
                    var o = ex.Orbitals[er.Index];
                    FillEntityCommon(o, e);
                    e.PositionalInteractable = o.PositionalInteractable;
                    e.AngularRotationRate = o.AngularRotationRate;
                    break;
                case EtAttractor:
                    var a = ex.Attractors[er.Index];
                    FillEntityCommon(a, e);
                    e.PositionalInteractable = a.PositionalInteractable;
                    e.GlobalAttractor = a.GlobalParticleAttractor;
                    break;
                case EtSplineEntity:
                    var sp = ex.SplineEntities[er.Index];
                    FillEntityCommon(sp, e);
                    e.PositionalInteractable = sp.PositionalInteractable;
                    // ToArray copies the points, so later edits to the emitter do not reach the
                    // exact model.
                    e.SplinePoints = sp.Spline.Points.ToArray();
                    e.SplineRate = sp.Spline.Rate;
                    e.SplineReverseFlow = sp.Spline.ReverseFlow;
                    e.SplineLooped = sp.Spline.LoopedSpline;
                    e.SplineRandomStart = sp.Spline.UseRandomStartPoint;
                    e.SplineStraight = sp.Spline.TreatAsStraightSegments;
                    e.SplineRandomGenerator = sp.Spline.RandomGenerator;
                    e.SplineScaleEmissionByLength = sp.Spline.ScaleEmissionRatesBySplineLength;
                    break;
                case EtRoot:
                    FillEntityCommon(ex.Roots[er.Index], e);
                    break;
                case EtPointLight:
                    var pl = ex.PointLights[er.Index];
                    FillEntityCommon(pl, e);
                    e.PositionalInteractable = pl.PositionalInteractable;
                    // A light's colour comes from vector slot 3, with defaults taken from vector
                    // default index 3.
                    e.LightColour = ToVecTimeline(pl.Vec[3], 3);
                    e.HaloTextureHash = pl.HaloTextureHash;
                    break;
                case EtSpotLight:
                    var sl = ex.SpotLights[er.Index];
                    FillEntityCommon(sl, e);
                    e.PositionalInteractable = sl.PositionalInteractable;
                    e.LightColour = ToVecTimeline(sl.Vec[3], 3);
                    e.HaloTextureHash = sl.HaloTextureHash;
                    break;
                default: motion = false; break;
            }
            // Parameter->emitter linking onto the motion generator's named slots.
            if (motion) LinkParameters(e);
            // The index is taken before Add, so it equals the emitter's position in the list.
            emitterByEntity[er.EntityId] = outBank.Emitters.Count;
            outBank.Emitters.Add(e);
        }

        // Maps a system id to its index in outBank.Systems; effect items use it to resolve
        // material and trail material ids.
        var materialById = new Dictionary<uint, int>();
        foreach (var sys in ex.Systems)
        {
            var fs = new FxSystemDef { Id = sys.Id, Mode = sys.MaterialType, LoopStartFrames = sys.LoopStartFrames, LoopEndFrames = sys.LoopEndFrames, LoopCount = (int)sys.LoopCount, ChildCount = sys.Children.Count };
            // LastStartFrames becomes the largest child start frame. With no children it keeps its
            // initial value.
            foreach (var c in sys.Children) fs.LastStartFrames = Math.Max(fs.LastStartFrames, c.StartFrames);
            for (int i = 0; i < sys.Segments.Count; i++)
            {
                var v = VisualFromSegment(sys, i);
                // Segments with neither a texture nor a mesh are dropped, so Visuals indices can
                // differ from segment indices.
                if (v.HasTexture || v.HasMesh) fs.Visuals.Add(v);
            }
            materialById[sys.Id] = outBank.Systems.Count;
            outBank.Systems.Add(fs);
        }

        foreach (var ec in ex.Effects)
        {
            var f = new FxEffect { NameHash = ec.Id, ZSortEmitters = ec.ZSortEmitters, UpdateFrequency = ec.UpdateFrequency };
            // Counts type vectors within this effect, so each part records its vector's position
            // (0, 1, 2...) next to that vector's own Priority.
            int priority = 0;
            foreach (var tv in ec.TypeVectors)
            {
                foreach (var item in tv.Items)
                {
                    // An entity id with no matching emitter skips the part but is still recorded
                    // in TypeToEffect below.
                    int em = emitterByEntity.TryGetValue(item.EntityTypeId, out var emv) ? emv : -1;
                    // An id with no matching system resolves to -1 -> "no material".
                    int mat = materialById.TryGetValue(item.MaterialTimelineId, out var matv) ? matv : -1;
                    int trailMat = materialById.TryGetValue(item.TrailMaterialTimelineId, out var tmatv) ? tmatv : -1;
                    if (em >= 0) f.Parts.Add(new FxEffectPart(em, mat, tv.Priority, priority, trailMat));
                    // The first effect to claim an entity type keeps it. Each later claim by a
                    // different effect counts as ambiguous, while a repeat from the same effect
                    // does not. For example, type 5 in effects A, B and C stays mapped to A, and
                    // AmbiguousTypes becomes 2.
                    if (!outBank.TypeToEffect.TryAdd(item.EntityTypeId, ec.Id)
                        && outBank.TypeToEffect[item.EntityTypeId] != ec.Id) outBank.AmbiguousTypes++;
                }
                priority++;
            }
            outBank.Effects.Add(f);
        }
        // Success depends only on the emitter count, so a bank with systems and effects but no
        // entities still fails.
        outBank.Ok = outBank.Emitters.Count != 0;
        outBank.Error = outBank.Ok ? string.Empty : "no emitters parsed";
        return outBank.Ok;
    }

    // --- engine timelines -> preview timelines ---
    private static FxTimeline ToTimeline(XexScalarTimeline t, int idx)
    {
        // The default comes from the slot's entry in ScalarParamDefaults. Keys are copied only
        // when the engine timeline is Present, and Engine keeps the source timeline.
        var f = new FxTimeline { DefaultValue = XexConst.ScalarParamDefaults[idx], Engine = t };
        if (t.Present) foreach (var k in t.Keys) f.Keys.Add((k.TimeSecs, k.Value));
        return f;
    }

    private static FxVectorTimeline ToVecTimeline(XexVecTimeline t, int idx)
    {
        var d = XexConst.VecParamDefaults[idx];
        // Only the first three default components are copied into the preview default.
        var f = new FxVectorTimeline { DefaultValue = new[] { d[0], d[1], d[2] }, Engine = t };
        if (t.Present) foreach (var k in t.Keys) f.Keys.Add((k.TimeSecs, k.X, k.Y, k.Z));
        return f;
    }

    /// <summary>
    /// Copies identity, transform and lifetime, then converts all 28 scalar slots, passing each
    /// slot index so ToTimeline picks that slot's default. Position and quaternion are copied into
    /// new arrays.
    /// </summary>
    private static void FillEntityCommon(XexEntityType x, FxEmitter e)
    {
        e.TypeId = x.TypeId; e.EntityId = x.EntityId; e.SubType = x.SubType;
        e.Pos = new[] { x.Pos[0], x.Pos[1], x.Pos[2] };
        e.Quat = new[] { x.Quat[0], x.Quat[1], x.Quat[2], x.Quat[3] };
        e.UseLife = x.UseLife; e.LifetimeFrames = x.LifetimeFrames; e.ProcessRadius = x.ProcessRadius;
        for (int i = 0; i < 28; i++) e.Generic[i] = ToTimeline(x.Scalar[i], i);
        e.Vec0 = ToVecTimeline(x.Vec[0], 0); // velocity
        e.Vec1 = ToVecTimeline(x.Vec[1], 1); // acceleration
        e.Vec2 = ToVecTimeline(x.Vec[2], 2); // path strafe
    }

    /// <summary>
    /// Adds the spawning fields on top of FillEntityCommon. Fades are stored in the order start
    /// fade-in, end fade-in, start fade-out, end fade-out.
    /// </summary>
    private static void FillEmitterCommon(XexEmitterType x, FxEmitter e)
    {
        FillEntityCommon(x, e);
        e.PositionalInteractable = x.PositionalInteractable;
        e.MaxActive = x.MaxActiveParticles;
        e.InitialNum = x.InitialNumParticles;
        e.Fades = new[] { x.StartFadeIn, x.EndFadeIn, x.StartFadeOut, x.EndFadeOut };
        e.SortParticles = x.SortParticles;
        e.ForceToFullSizeRenderBuffer = x.ForceFullSizeRenderBuffer;
        e.AttachToRoot = x.AttachToRoot;
    }

    // Each motion entity gets its parameters from a *named* generator slot.
    public static void LinkParameters(FxEmitter e)
    {
        // Here motion means only standard and spline emitters, which is narrower than Parse's
        // flag. Orbitals, spline entities and roots get their type flags but no named slots. Slots
        // 2 to 14 feed motion, 26 and 27 feed attractors, 15 to 18 feed lights, and 24 feeds the
        // spot cone.
        bool motion = e.TypeId is EtEmitter or EtSplineEmitter;
        e.HasMotion = motion;
        e.IsAttractor = e.TypeId == EtAttractor;
        e.IsSpline = e.TypeId == EtSplineEntity;
        e.IsLight = e.TypeId is EtPointLight or EtSpotLight;
        if (motion)
        {
            e.Rate = e.Generic[2];
            e.RateSpread = e.Generic[3];
            e.Speed = e.Generic[4];
            e.SpeedSpread = e.Generic[5];
            e.AccelDirScale = e.Generic[6];
            e.GravityScale = e.Generic[7];
            e.GlobalWindScale = e.Generic[8];
            e.VelX = e.Generic[9];
            e.VelY = e.Generic[10];
            e.VelZ = e.Generic[11];
            e.Wind = e.Generic[12];
            e.P13 = e.Generic[13]; e.P14 = e.Generic[14];
        }
        if (e.IsAttractor)
        {
            e.AttractRadius = e.Generic[26];
            e.AttractStrength = e.Generic[27];
        }
        if (e.IsLight)
        {
            e.LightRange = e.Generic[15];
            e.LightIntensity = e.Generic[16];
            e.LightCutoff = e.Generic[17];
            e.LightFadeRamp = e.Generic[18];
            if (e.TypeId == EtSpotLight) e.LightConeAngle = e.Generic[24];
        }
    }

    /// <summary>
    /// Each key goes into both the engine timeline and the preview timeline, and then the engine
    /// copy is baked against the slot default. If baking leaves it not Present, the preview keys
    /// are cleared too, so preview keys exist only when the engine would use them.
    /// </summary>
    public static FxTimeline MakeTimeline(int index, IReadOnlyList<(float T, float V)> keys)
    {
        var be = new XexScalarTimeline();
        var t = new FxTimeline { DefaultValue = XexConst.ScalarParamDefaults[index], Engine = be };
        foreach (var (tm, v) in keys) { be.Keys.Add(new XexScalarKey { TimeSecs = tm, Value = v }); t.Keys.Add((tm, v)); }
        XexBankParser.BakeScalar(be, XexConst.ScalarParamDefaults[index]);
        if (!be.Present) t.Keys.Clear();
        return t;
    }

    public static FxVectorTimeline MakeVecTimeline(int index, IReadOnlyList<(float T, float X, float Y, float Z)>? keys = null)
    {
        var def = XexConst.VecParamDefaults[index];
        var be = new XexVecTimeline();
        var t = new FxVectorTimeline { DefaultValue = new[] { def[0], def[1], def[2] }, Engine = be };
        // A null key list becomes an empty collection, and the empty timeline is still baked
        // against the default.
        foreach (var (tm, x, y, z) in keys ?? [])
        {
            be.Keys.Add(new XexVecKey { TimeSecs = tm, X = x, Y = y, Z = z });
            t.Keys.Add((tm, x, y, z));
        }
        XexBankParser.BakeVec(be, def);
        if (!be.Present) t.Keys.Clear();
        return t;
    }

    // Builds the per-layer visual for segment i of a system, paired with the
    // child its ChildOrder entry names.
    private static FxVisual VisualFromSegment(XexSystemDef sys, int i)
    {
        // ChildOrder chooses which child supplies timing and material for this segment. It needs
        // an entry for every segment, and each entry must be a valid index into Children.
        var seg = sys.Segments[i];
        var child = sys.Children[sys.ChildOrder[i]];
        var m = child.Material;
        var v = new FxVisual
        {
            Delay = child.StartSecs, DelayFrames = child.StartFrames, InvSpan = seg.InvSpan,
            HasTexture = seg.TexPath.Length != 0, Texture = seg.TexPath,
            RandomFrame = seg.RandomInitialFrame != 0, FrameSpeed = seg.FrameChangeSpeed,
            Displacement = seg.IsDispTex != 0, SaturationMask = seg.SatMask != 0, SoftDepthContrast = seg.SoftDepth,
        };
        if (v.HasTexture)
        {
            XexTexEntry te = null;
            // If several entries share the hash, the last match wins.
            foreach (var t in sys.TexList) if (t.TexHash == seg.TexHash) te = t;
            if (te is not null)
            {
                // Divisions below 1 clamp to 1; for example, NumXDiv 0 gives one column.
                v.TexCols = te.NumXDiv < 1 ? 1 : te.NumXDiv; v.TexRows = te.NumYDiv < 1 ? 1 : te.NumYDiv;
                // Only a single aligned point layer with a segment speed of exactly 0 inherits the
                // texture entry's frame speed.
                if (sys.MaterialType == MtSingleAlignedPoint && v.FrameSpeed == 0f) v.FrameSpeed = te.FrameChangeSpeed;
            }
            // Material bit 8 overrides the texture entry's divisions, with the same clamp to at
            // least 1.
            if (m.Has(8)) { v.TexCols = m.NumXDiv >= 1 ? (int)m.NumXDiv : 1; v.TexRows = m.NumYDiv >= 1 ? (int)m.NumYDiv : 1; }
        }
        // Every layer after the first counts as coloured. The first counts only if its material
        // carries bit 4.
        v.HasColor = m.Has(4) || i > 0;
        // ColorSq keeps the segment's raw RGB; Color is its square root.
        v.ColorSq = new[] { seg.Rgb[0], seg.Rgb[1], seg.Rgb[2] };
        // Negative channels clamp to 0 before the square root. For example, 0.25 gives 0.5 and
        // -0.1 gives 0.
        v.Color = new[]
        {
            MathF.Sqrt(MathF.Max(0f, seg.Rgb[0])),
            MathF.Sqrt(MathF.Max(0f, seg.Rgb[1])),
            MathF.Sqrt(MathF.Max(0f, seg.Rgb[2])),
        };
        // Bit 4 replaces the derived Color with the material's file colour, while ColorSq still
        // holds the segment's raw RGB.
        if (m.Has(4))
        {
            v.Color = new[] { m.ColorFile[0], m.ColorFile[1], m.ColorFile[2] };
        }
        v.HasAlpha = true; v.Alpha = seg.Alpha;
        v.SrcBlend = (int)seg.SrcBlend; v.DstBlend = (int)seg.DstBlend; v.BlendOp = (int)seg.BlendOp;
        v.HasBlendOp = m.Has(256);
        // Only touch blend when the child actually carried one of the blend bits.
        v.HasBlend = m.Has(64) || m.Has(128) || m.Has(256);
        v.HasSelfIllum = true; v.SelfIllum = seg.SelfIllum;
        if (sys.MaterialType == MtSingleAlignedPoint)
        {
            v.HasSize = true; v.SizeX = seg.Dims[0]; v.SizeY = seg.Dims[1];
            v.HasGlobalScale = true; v.GlobalScale = new[] { seg.GlobalFrameScale[0], seg.GlobalFrameScale[1] };
            v.HasSpritePoints = true; v.SpritePoints = (int)seg.NumSpritePoints;
            v.HasRotation = seg.RotSpeed != 0f || seg.RotSpread != 0f || seg.RotInitRandom != 0;
            v.RotSpeed = seg.RotSpeed; v.RotSpread = seg.RotSpread; v.RotInitialRandom = seg.RotInitRandom != 0;
            v.HasAlignQuat = seg.HasAlignQuat != 0;
            v.AlignQuat = new[] { seg.AlignQuat[0], seg.AlignQuat[1], seg.AlignQuat[2], seg.AlignQuat[3] };
            // Flicker counts as present when any value moves off its neutral setting: a frequency
            // of 0, ranges of 0 and minimums of 1.
            v.HasFlicker = seg.RsFreqFrames != 0 || seg.RsRange[0] != 0f || seg.RsRange[1] != 0f
                || seg.RsMin[0] != 1f || seg.RsMin[1] != 1f;
            v.FlickerFrames = seg.RsFreqFrames;
            // Frames convert to seconds at 30 per second; for example, 15 frames gives 0.5 s.
            v.FlickerPeriod = seg.RsFreqFrames / 30f;
            v.FlickerBaseX = seg.RsMin[0]; v.FlickerBaseY = seg.RsMin[1];
            v.FlickerSpreadX = seg.RsRange[0]; v.FlickerSpreadY = seg.RsRange[1];
            v.FlickerShared = seg.RsLinked != 0;
        }
        else if (sys.MaterialType is MtSplineTrailPoint or MtSinkLeaveTrail)
        {
            v.HasTrailWidth = true; v.TrailWidth = seg.Size;
            v.HasScalarSize = true; v.ScalarSize = seg.Size;
            // A segment count below 1 clamps to 1, and the same value serves as both trail length
            // and segment count.
            v.HasTrailLen = true; v.TrailLen = seg.NumSegments >= 1 ? seg.NumSegments : 1;
            v.HasNumSegments = true; v.NumSegments = v.TrailLen;
        }
        else if (sys.MaterialType == MtMesh)
        {
            // A mesh layer has a mesh only with a non-empty path. With no texture either, Parse
            // drops it.
            v.HasMesh = seg.MeshPath.Length != 0; v.MeshPath = seg.MeshPath;
            // The mesh displacement flag can set Displacement but never clears a value already set
            // from the texture flag.
            if (seg.IsDispMesh != 0) v.Displacement = true;
            v.HasTrailWidth = true; v.TrailWidth = seg.MeshScale;
            v.HasScalarSize = true; v.ScalarSize = seg.MeshScale;
            // As with flicker, random scale counts as present only when frequency, range or
            // minimum differs from 0, 0 and 1.
            v.HasRandScale = seg.RsFreqFrames != 0 || seg.MrsRange != 0f || seg.MrsMin != 1f;
            v.RsFreq = seg.RsFreqFrames / 30f; v.RsMin = seg.MrsMin; v.RsRange = seg.MrsRange;
            v.HasOrient = true; v.OrSpeed = seg.RotSpeed; v.OrSpread = seg.RotSpread;
            v.OrRandAngle = seg.RotInitRandom != 0; v.OrAxis = new[] { seg.OrAxis[0], seg.OrAxis[1], seg.OrAxis[2] };
            v.OrRandAxis = seg.OrInitRandomAxis != 0;
        }
        return v;
    }
}
