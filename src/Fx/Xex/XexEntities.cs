namespace Peldelix.Fx.Xex;

/// <summary>
/// Per-entity-type parameter record: type and entity ids, sub type,
/// version, position, quaternion, process radius, lifetime, 28 scalar
/// timelines and 4 vec4 timelines.
/// </summary>
public class XexEntityType
{
    public uint TypeId;
    public uint EntityId;
    public uint SubType;
    public uint Version;
    public float[] Pos = new float[3];

    /// <summary>
    /// Identity rotation, with w stored last.
    /// </summary>
    public float[] Quat = new float[4]{0, 0, 0, 1};
    public float ProcessRadius = 32.0f;
    public bool   UseLife;
    public int    LifetimeFrames;
    public uint   TrailingKey;

    // MARKERS .....
    public int FileBegin, FileEnd;

    /// <summary>The 28 scalar timelines.</summary>
    public XexScalarTimeline[] Scalar    = MakeScalar();
    /// <summary>The 4 vec4 timelines.</summary>
    public XexVecTimeline[]    Vec = { new(), new(), new(), new() };

    /// <summary>
    /// Called once for each instance, so two entities never share timeline objects.
    /// </summary>
    private static XexScalarTimeline[] MakeScalar()
    {
        var s = new XexScalarTimeline[28];
        for (int i = 0; i < 28; i++) s[i] = new XexScalarTimeline();
        return s;
    }

    /// <summary>
    /// Scalar curve eval at an integer frame. A scalar that is not Present
    /// returns the per-slot default, NOT zero.
    /// </summary>
    public float EvalScalar(int idx, int frame)
    {
        // An index outside 0..27 gives 0, not a slot default.
        if (idx < 0 || idx >= 28) return 0;
        // ScalarParamDefaults must hold one value for each of the 28 slots, in the same order as
        // Scalar.
        if (!Scalar[idx].Present) return XexConst.ScalarParamDefaults[idx]; // per-slot default
        return Scalar[idx].Eval(frame);
    }
}

/// <summary>
/// Fields shared by standard and spline emitters. The fade bounds default to pairs: 0.8 to 1.0 for
/// fade-in and 25 to 32 for fade-out.
/// </summary>
public class XexEmitterType : XexEntityType
{
    public int   MaxActiveParticles = -1;
    public float InitialNumParticles = 1;
    public float StartFadeIn  = 0.8f;
    public float EndFadeIn    = 1.0f;
    public float StartFadeOut = 25;
    public float EndFadeOut   = 32;
    public float InternalScattering;
    public bool  AtmosScattering;
    public bool  PositionalInteractable, SortParticles, ForceFullSizeRenderBuffer, AttachToRoot;
}

public sealed class XexStandardEmitterType : XexEmitterType
{
    public bool HadMarker;
    public uint WrapperVersion;       // marker W
    public XexEmitterShape Shape;
    public bool  ShapeFlagA, ShapeFlagB, ReleaseTrail, GlobalCollider;
    public float ShapeRadius = 0.1f;
    public float CollisionRestitution = 1.0f;
}

/// <summary>
/// Spline curve: marker, version, points, rate and flags. Shared by spline
/// emitters and spline entities.
/// </summary>
public sealed class XexSplineObject
{
    public bool  HadMarker;
    public uint  Version;
    public bool  RandomGenerator, ReverseFlow, LoopedSpline, UseRandomStartPoint;
    public bool  TreatAsStraightSegments, ScaleEmissionRatesBySplineLength;
    public float Rate = 0.01f;
    /// <summary>
    /// One float array per point. Nothing here fixes the length of each array.
    /// </summary>
    public List<float[]> Points = new();
}

public sealed class XexSplineEmitterType : XexEmitterType
{
    /// <summary>
    /// Each spline emitter starts with its own spline object, so points added to one never show up
    /// in another.
    /// </summary>
    public XexSplineObject Spline = new();
    public int AnimationMode;
    public float SmoothAnimationSpeed;
    public float JerkyAnimationRate;
    public int NumSplineSegments = 1;
    public bool RandomiseAnimMagnitudeFlag, RandomiseAnimationRates;
    public float RandomiseAnimMagnitude = 0.5f;
}

public sealed class XexSplineEntityType : XexEntityType
{
    public XexSplineObject Spline = new();
    public bool PositionalInteractable;
}

public sealed class XexOrbitalEntityType : XexEntityType
{
    public bool PositionalInteractable;
    public float AngularRotationRate;
}

public sealed class XexAttractorEntityType : XexEntityType
{
    public bool PositionalInteractable
        , GlobalParticleAttractor;
}

public sealed class XexPointLightEntityType : XexEntityType
{
    public bool PositionalInteractable;
    public uint HaloTextureHash;
}

public sealed class XexSpotLightEntityType : XexEntityType
{
    public bool PositionalInteractable;
    public uint SpotLightTextureHash;
    public uint HaloTextureHash;
    public bool SpotLightCastsShadows;
}

/// <summary>
/// Carries only the base record. XexBank.Entity maps type id 6 to this list.
/// </summary>
public sealed class XexRootEntityType : XexEntityType
{
    // shared base only (no extra fields)
}
