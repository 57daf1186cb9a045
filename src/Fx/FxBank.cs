using System.Globalization;
using Peldelix.Core;
using Peldelix.Fx.Xex;

namespace Peldelix.Fx;

/// <summary>
/// The particle bank as the effects read it: every entity of the bank as an emitter, every
/// material timeline as a system of visuals, and every effect collection as an effect whose
/// parts name an emitter and the systems it draws with. Engine_FxBank builds it from the
/// parsed bank, Engine_FxModEffects grafts mod effects onto it, Engine_FxBankWriter writes it back.
/// </summary>
public sealed class FxBank
{
    public bool Ok;
    public string Error = string.Empty;
    /// <summary>The parsed bank this model was built from, or null for a bank built in code.</summary>
    public XexBank? ExactModel;
    public uint Version;
    /// <summary>The bank has no 15 Hz update group: every effect steps at 30 Hz.</summary>
    public bool FixedThirtyHertz;
    /// <summary>Effect scale also scales particle motion, not just sizes.</summary>
    public bool ScaleCarriesMotion;
    /// <summary>Entity types claimed by more than one effect.</summary>
    public int AmbiguousTypes;

    public List<FxEmitter> Emitters = new();
    public List<FxSystemDef> Systems = new();
    public List<FxEffect> Effects = new();
    /// <summary>Entity id to the name hash of the first effect that uses it.</summary>
    public Dictionary<uint, uint> TypeToEffect = new();

    private Dictionary<uint, FxEffect>? _effectByHash;
    private Dictionary<uint, FxEmitter>? _emitterByType;
    private int _indexedEffects = -1, _indexedEmitters = -1;

    /// <summary>What an effect is made of, by the kinds of its parts' emitters.</summary>
    public readonly record struct FxComposition(int Emitters, int Lights, int Attractors, int Splines, int Orbitals);

    /// <summary>FNV-1 of the lower-cased name: the hash effects are named by.</summary>
    public static uint Fnv1Lower(string name) => Engine_GameHash.Fnv1Lower(name);

    /// <summary>
    /// A hash written as a token in place of a name: "0x1234ABCD" or "FX_1234ABCD".
    /// </summary>
    public static bool TryParseHashToken(string token, out uint hash)
    {
        hash = 0;
        string digits;
        if (token.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) digits = token[2..];
        else if (token.StartsWith("FX_", StringComparison.OrdinalIgnoreCase)) digits = token[3..];
        else return false;
        return digits.Length is > 0 and <= 8
            && uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out hash);
    }

    /// <summary>Rebuilds the lookups after rows were replaced or added.</summary>
    public void Reindex()
    {
        _effectByHash = new Dictionary<uint, FxEffect>();
        // The first effect with a hash is the one found, as the graft replaces the first row.
        foreach (var effect in Effects) _effectByHash.TryAdd(effect.NameHash, effect);
        _emitterByType = new Dictionary<uint, FxEmitter>();
        // A repeated entity id resolves to the later emitter, as the parts do.
        foreach (var emitter in Emitters) _emitterByType[emitter.EntityId] = emitter;
        _indexedEffects = Effects.Count;
        _indexedEmitters = Emitters.Count;
    }

    private void EnsureIndex()
    {
        if (_effectByHash is null || _emitterByType is null || _indexedEffects != Effects.Count || _indexedEmitters != Emitters.Count) Reindex();
    }

    public FxEffect? FindByHash(uint hash)
    {
        EnsureIndex();
        return _effectByHash!.TryGetValue(hash, out var effect) ? effect : null;
    }

    public FxEffect? FindByName(string name) => name.Length == 0 ? null : FindByHash(Fnv1Lower(name));

    /// <summary>The emitter of an entity id, or null.</summary>
    public FxEmitter? EmitterForType(uint typeId)
    {
        EnsureIndex();
        return _emitterByType!.TryGetValue(typeId, out var emitter) ? emitter : null;
    }

    /// <summary>The name hash of the effect that uses an entity id, or 0.</summary>
    public uint EffectForType(uint typeId) => TypeToEffect.TryGetValue(typeId, out var effect) ? effect : 0u;

    public FxComposition Composition(uint effectHash)
    {
        var effect = FindByHash(effectHash);
        if (effect is null) return default;
        int emitters = 0, lights = 0, attractors = 0, splines = 0, orbitals = 0;
        foreach (var part in effect.Parts)
        {
            if (part.Emitter < 0 || part.Emitter >= Emitters.Count) continue;
            var e = Emitters[part.Emitter];
            if (e.HasMotion) emitters++;
            if (e.IsLight) lights++;
            if (e.IsAttractor) attractors++;
            if (e.IsSpline) splines++;
            if (e.TypeId == 3) orbitals++;
        }
        return new FxComposition(emitters, lights, attractors, splines, orbitals);
    }
}

/// <summary>One effect: its parts, each an emitter drawn with a system (and a trail system).</summary>
public sealed class FxEffect
{
    public uint NameHash;
    /// <summary>The effect's name where it is known (mod effects, recovered names); empty otherwise.</summary>
    public string Name = string.Empty;
    public bool ZSortEmitters;
    /// <summary>The update group: 0 is the 15 Hz group.</summary>
    public uint UpdateFrequency;
    public float Scale = 1f;
    public float[] Tint = { 1f, 1f, 1f };
    public List<FxEffectPart> Parts = new();
    /// <summary>Authored recipe pieces drawn beside the particles.</summary>
    public List<Engine_FxRecipePieces.Piece> Pieces = new();
}

/// <summary>
/// One part of an effect: indices into the bank's Emitters and Systems (-1 for none), the
/// update group word of its type vector and the ordinal of that vector within the effect.
/// </summary>
public readonly record struct FxEffectPart(int Emitter, int System, uint Group, int Vector, int TrailSystem);

/// <summary>A scalar parameter timeline: keys in seconds, the slot default, and the engine's baked track.</summary>
public sealed class FxTimeline
{
    public float DefaultValue;
    public XexScalarTimeline Engine = new();
    public List<(float T, float V)> Keys = new();
}

/// <summary>A vector parameter timeline: keys in seconds, the slot default, and the engine's baked track.</summary>
public sealed class FxVectorTimeline
{
    public float[] DefaultValue = new float[3];
    public XexVecTimeline Engine = new();
    public List<(float T, float X, float Y, float Z)> Keys = new();
}

/// <summary>
/// One entity of the bank: a standard or spline emitter, an orbital, an attractor, a spline,
/// a root or a light. The defaults are the bank's own.
/// </summary>
public sealed class FxEmitter
{
    public uint TypeId;
    public uint EntityId;
    public uint SubType;
    public float[] Pos = new float[3];
    public float[] Quat = { 0f, 0f, 0f, 1f };
    public bool UseLife;
    public int LifetimeFrames;
    public float ProcessRadius = 32f;

    /// <summary>The 28 scalar parameter slots.</summary>
    public FxTimeline[] Generic = DefaultGeneric();
    public FxVectorTimeline Vec0 = DefaultVector(0);
    public FxVectorTimeline Vec1 = DefaultVector(1);
    public FxVectorTimeline Vec2 = DefaultVector(2);
    public FxVectorTimeline LightColour = DefaultVector(3);

    // Emitters (standard and spline).
    public bool PositionalInteractable;
    public float MaxActive = -1f;
    public float InitialNum = 1f;
    /// <summary>Start and end of fade-in, start and end of fade-out.</summary>
    public float[] Fades = { 0.8f, 1f, 25f, 32f };
    public bool SortParticles, ForceToFullSizeRenderBuffer, AttachToRoot;

    // Standard emitters.
    public float SpawnRadius = 0.1f;
    public bool ShapeFlagA, ShapeFlagB, EmitOnSurface, UseShapeSpawnDir;
    public bool ReleaseTrail, GlobalCollider;
    public float CollisionRestitution = 1f;
    /// <summary>Spin about the emitter's axis, radians per second (mod-authored; 0 is none).</summary>
    public float Spin;

    // Splines (spline emitters and spline entities).
    public float SplineRateEmitter = 0.01f;
    public float SplineRate = 0.01f;
    public bool SplineReverseFlow, SplineLooped, SplineRandomStart, SplineStraight, SplineRandomGenerator, SplineScaleEmissionByLength;
    public float[][] SplinePoints = Array.Empty<float[]>();
    public int AnimationMode;
    public int NumSplineSegments = 1;
    public float RandomiseAnimMagnitude = 0.5f;
    public float SmoothAnimationSpeed, JerkyAnimationRate;
    public bool RandomiseAnimMagnitudeFlag, RandomiseAnimationRates;

    // Orbitals, attractors, lights.
    public float AngularRotationRate;
    public bool GlobalAttractor;
    public uint HaloTextureHash;

    // Roles and the named parameter slots, set by Engine_FxBank.LinkParameters.
    public bool HasMotion, IsAttractor, IsSpline, IsLight;
    public FxTimeline? Rate, RateSpread, Speed, SpeedSpread, AccelDirScale, GravityScale, GlobalWindScale,
        VelX, VelY, VelZ, Wind, P13, P14;
    public FxTimeline? AttractRadius, AttractStrength;
    public FxTimeline? LightRange, LightIntensity, LightCutoff, LightFadeRamp, LightConeAngle;

    private static FxTimeline[] DefaultGeneric()
    {
        var slots = new FxTimeline[28];
        for (int i = 0; i < slots.Length; i++) slots[i] = new FxTimeline { DefaultValue = XexConst.ScalarParamDefaults[i] };
        return slots;
    }

    private static FxVectorTimeline DefaultVector(int index)
    {
        var d = XexConst.VecParamDefaults[index];
        return new FxVectorTimeline { DefaultValue = new[] { d[0], d[1], d[2] } };
    }
}

/// <summary>A material timeline: its mode (1 sprite, 2 and 3 trails, 4 mesh) and its visuals in start order.</summary>
public sealed class FxSystemDef
{
    public uint Id;
    public uint Mode = 1;
    public float LoopStartFrames, LoopEndFrames;
    public int LoopCount;
    public int ChildCount;
    /// <summary>The latest child start, in frames.</summary>
    public int LastStartFrames;
    public List<FxVisual> Visuals = new();
}

/// <summary>One layer of a system: what a particle looks like from its start frame on.</summary>
public sealed class FxVisual
{
    public float Delay;
    public int DelayFrames;
    /// <summary>One over the frames from the previous layer's start, to blend towards this layer.</summary>
    public float InvSpan;

    public bool HasTexture;
    public string Texture = string.Empty;
    public int TexCols = 1, TexRows = 1;
    public bool RandomFrame;
    public float FrameSpeed;
    public bool Displacement, SaturationMask;
    public float SoftDepthContrast;

    public bool HasColor;
    public float[] Color = { 1f, 1f, 1f };
    public float[] ColorSq = { 1f, 1f, 1f };
    public bool HasAlpha;
    public float Alpha = 1f;
    public int SrcBlend = 1, DstBlend = 5, BlendOp;
    public bool HasBlendOp, HasBlend;
    public bool HasSelfIllum;
    public float SelfIllum = 1f;

    // Sprites (mode 1).
    public bool HasSize;
    public float SizeX = 1f, SizeY = 1f;
    public bool HasGlobalScale;
    public float[] GlobalScale = { 1f, 1f };
    public bool HasSpritePoints;
    public int SpritePoints = 4;
    public bool HasRotation;
    public float RotSpeed, RotSpread;
    public bool RotInitialRandom;
    public bool HasAlignQuat;
    public float[] AlignQuat = { 0f, 0f, 0f, 1f };
    public bool HasFlicker;
    public int FlickerFrames;
    public float FlickerPeriod;
    public float FlickerBaseX = 1f, FlickerBaseY = 1f, FlickerSpreadX, FlickerSpreadY;
    public bool FlickerShared = true;

    // Trails (modes 2 and 3) and meshes (mode 4).
    public bool HasTrailWidth;
    public float TrailWidth = 1f;
    public bool HasScalarSize;
    public float ScalarSize = 1f;
    public bool HasTrailLen;
    public int TrailLen = 1;
    public bool HasNumSegments;
    public int NumSegments = 1;
    public bool HasMesh;
    public string MeshPath = string.Empty;
    public bool HasRandScale;
    public float RsFreq, RsMin = 1f, RsRange;
    public bool HasOrient;
    public float OrSpeed, OrSpread;
    public bool OrRandAngle;
    public float[] OrAxis = { 1f, 0f, 0f };
    public bool OrRandAxis;
    /// <summary>A mesh particle's fixed alignment quaternion (mod-authored).</summary>
    public bool HasMeshAlign;
    public float[] MeshAlign = { 0f, 0f, 0f, 1f };
}
