/*
 * Runs the particle effects of a set of placements inside one node. Build resolves each
 * placement's effect in the bank and splits its parts into particle sources, lights and
 * attractors. Each part's transform is built on the part before it in the same vector. Update
 * turns frame time into fixed 30 Hz steps, moves detached particles so they keep their world
 * position, then ages, moves and spawns particles and re-evaluates light timelines. EmitGeometry
 * then turns the live particles into batched billboard and ribbon surfaces, one per target mesh
 * and material key, and into mesh instances, recording which step clocks each mesh reads. The
 * static helpers at the end convert guest row-major world matrices, fade settings and keyframe
 * tables into the forms the Godot side and the shaders use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Level;
using Peldelix.Lighting;

namespace Peldelix.Fx;

/// <summary>
/// The running effect behind one FableFx: the bank's parts for its placements, stepped at the
/// bank's fixed rate, with particles spawned by the emitters' timelines, drawn through their
/// systems' visuals as billboards, trails and mesh instances, and lights that follow their
/// timelines. Work is in the node's local space; particles of emitters not attached to the root
/// stay where they were spawned in the world when the node moves.
/// </summary>
public sealed class Engine_FxSystem
{
    /// <summary>
    /// Particle ages, lives and timeline frames all count these 30 Hz steps. A source stepped two
    /// frames at once gets dt = 2/30 s.
    /// </summary>
    const float StepSeconds = 1f / 30f;
    /// <summary>
    /// Caps catch-up after a long frame. When the cap is hit the leftover clock is dropped, so a 1
    /// s hitch advances 8 steps, not 30.
    /// </summary>
    const int MaxStepsPerUpdate = 8;
    /// <summary>
    /// Multiplied by the emitter's GravityScale timeline each step and applied along node-local -Y.
    /// </summary>
    const float Gravity = 9.8f;
    /// <summary>
    /// Hard limit on live particles per source. An emitter's MaxActive can lower this limit but not
    /// raise it.
    /// </summary>
    const int MaxParticlesPerSource = 512;

    /// <summary>Distance fade-out of particles (the classic model draws it; the modern one does not).</summary>
    public static bool FadeOut = true;

    /// <summary>The entity-mesh basis an unrotated guest entity has.</summary>
    public static readonly Basis EntityGuestIdentity = Basis.Identity;

    // The basis an unrotated effect has: the guest's X runs the other way.
    static readonly Basis FxGuestIdentity = new(new Vector3(-1f, 0f, 0f), Vector3.Up, Vector3.Back);

    // Build and emit counters, read by the debug server.
    public static int VisualsBuilt, ChainedNoVisuals, ChainedButDrawable, BuiltButEmpty;
    /// <summary>
    /// These counters only ever grow: EmitGeometry increments them and nothing here resets them.
    /// </summary>
    public static long SkipZeroSize, SkipZeroAlpha, SkipEarly, SkipEmitters, EmittedBillboards, BatchMaterialHits, BatchMaterialMisses;
    /// <summary>
    /// Material keys that lookupMaterial could not resolve; EmitGeometry stops adding once 64 are
    /// held.
    /// </summary>
    public static readonly HashSet<string> MissedNames = new(StringComparer.Ordinal);

    /// <summary>What one light of the effect states this step, in the node's local space.</summary>
    public struct FxLightState
    {
        public Vector3 Position;
        /// <summary>
        /// Range drops to 0 while the light is not alive. BaseRange is always the range timeline at
        /// frame 0, whatever the light's state.
        /// </summary>
        public float Range, BaseRange, Energy, Cutoff, Ramp;
        public Color Colour;
    }

    /// <summary>The mesh particles of one mesh: a transform, a colour and the last step's motion each.</summary>
    public sealed class MeshInstanceData
    {
        public string MeshPath = string.Empty;
        public bool Displacement;
        /// <summary>
        /// Motion holds the particle's last-step displacement, with W set to 1 for half-rate
        /// sources and 0 for full-rate ones.
        /// </summary>
        public readonly List<(Transform3D Transform, Color Colour, Vector4 Motion)> Instances = new();
    }

    /// <summary>
    /// Age and Life are in 30 Hz frames. Angle is in radians and Spin is in radians per second
    /// around Axis. Trail0 to Trail3 hold the four previous positions, newest first, for ribbons.
    /// </summary>
    struct Particle
    {
        public Vector3 Position, Velocity, Motion;
        public float Age, Life, Angle, Spin, Scale, Frame;
        public Vector3 Axis;
        public Vector3 Trail0, Trail1, Trail2, Trail3;
    }

    /// <summary>
    /// One particle-emitting part of a placement. Local is its node-space transform. The first
    /// Alive entries of Particles are live, in no fixed order.
    /// </summary>
    sealed class Source
    {
        public required FxEmitter Emitter;
        public FxSystemDef? System, TrailSystem;
        public Transform3D Local = Transform3D.Identity;
        public Vector3 OrbitAxis;
        public float OrbitRate;
        public float Scale = 1f;
        public Vector3 Tint = Vector3.One;
        /// <summary>
        /// Half-rate sources step only on every second 30 Hz step, advancing two frames at once.
        /// </summary>
        public bool Half;
        /// <summary>
        /// The fractional spawn count carried to the next step, kept in [0, 1).
        /// </summary>
        public float Accumulated;
        public int AgeFrames;
        /// <summary>
        /// Set once InitialNum has been spawned; FlushParticles clears it so the burst repeats.
        /// </summary>
        public bool Burst;
        public Particle[] Particles = new Particle[16];
        public int Alive;
    }

    /// <summary>
    /// A light part. State is rewritten by every StepLights call and read through LightAt.
    /// </summary>
    sealed class Light
    {
        public required FxEmitter Emitter;
        public Transform3D Local = Transform3D.Identity;
        public FxLightState State;
    }

    readonly List<Source> _sources = new();
    readonly List<Light> _lights = new();
    /// <summary>
    /// Attractor positions are fixed in node-local space at Build and read by every particle in
    /// StepSource.
    /// </summary>
    readonly List<(Vector3 Position, FxEmitter Emitter)> _attractors = new();
    /// <summary>
    /// Filled by EmitGeometry with the class bits of each target mesh; read by MotionClasses.
    /// </summary>
    readonly Dictionary<ArrayMesh, int> _motionClasses = new();
    readonly Random _random = new();
    /// <summary>
    /// An empty array means no spline. Build fills it from the first usable spline entity only
    /// while it is still empty, and Build does not clear it.
    /// </summary>
    Vector3[] _splineOverride = Array.Empty<Vector3>();
    /// <summary>
    /// The node transform seen by the previous Update, used to move detached particles. It is null
    /// until the first Update that passes a world.
    /// </summary>
    Transform3D? _lastWorld;
    /// <summary>
    /// _clock keeps the time left over below one step. _halfClock counts 30 Hz steps toward the
    /// next 15 Hz step.
    /// </summary>
    float _clock, _halfClock;
    /// <summary>
    /// 30 Hz steps taken since Build or FlushParticles. It drives Running, the light timelines and
    /// the lifetime checks.
    /// </summary>
    int _frames;
    bool _loop = true, _emitting = true;
    float _intensity = 1f, _sizeScale = 1f, _liveAlpha = 1f;
    Vector3 _tint = Vector3.One, _ambient = Vector3.One;
    bool _forceSaturation;
    bool _fixedThirty;
    /// <summary>
    /// The longest LifetimeFrames among parts with UseLife. Zero means no part limits the effect's
    /// running time.
    /// </summary>
    int _lifeFrames;

    public bool HasDisplacement { get; private set; }
    public bool HasMeshParticles { get; private set; }
    public bool HasAdditive { get; private set; }
    public bool NeedsSceneLight { get; private set; }
    public int LightCount => _lights.Count;
    public int TotalSpawned { get; private set; }
    public bool IsEmpty => _sources.Count == 0 && _lights.Count == 0;
    /// <summary>Fixed steps taken by the last Update.</summary>
    public int LastSteps { get; private set; }
    /// <summary>Whether the last Update moved detached particles to follow the node.</summary>
    public bool LastRebased { get; private set; }
    /// <summary>How far the 30 Hz clock is into its next step, 0 to 1.</summary>
    public float StepAlpha { get; private set; } = 1f;
    /// <summary>How far the 15 Hz clock is into its next step, 0 to 1.</summary>
    public float StepAlphaHalf { get; private set; } = 1f;

    /// <summary>
    /// True while any source that is not attached to the root still has live particles; the node
    /// can use this to keep updating.
    /// </summary>
    public bool HasDetachedParticles
    {
        get
        {
            foreach (var s in _sources) if (!s.Emitter.AttachToRoot && s.Alive > 0) return true;
            return false;
        }
    }

    /// <summary>Builds the parts of each placement's effect.</summary>
    public void Build(FxBank bank, IReadOnlyList<FxPlacement> placements)
    {
        // Build starts from a clean state, but _batches and _splineOverride are kept as they are.
        _sources.Clear(); _lights.Clear(); _attractors.Clear();
        _clock = _halfClock = 0f; _frames = 0; _lastWorld = null; TotalSpawned = 0;
        HasDisplacement = HasMeshParticles = HasAdditive = NeedsSceneLight = false;
        _fixedThirty = bank.FixedThirtyHertz;
        _lifeFrames = 0;
        foreach (var placement in placements)
        {
            // A non-zero hash takes priority; only a zero hash falls back to the name lookup.
            FxEffect? effect = placement.EffectHash != 0 ? bank.FindByHash(placement.EffectHash) : bank.FindByName(placement.EffectName);
            // The placement records whether it resolved even when it is then skipped, so callers
            // can see unresolved effects.
            placement.Resolved = effect is not null;
            if (effect is null) continue;
            // An effect scale at or below 0.0001 counts as 1. For example, placement 2 with effect
            // scale 0 gives 2, and with effect scale 0.5 gives 1.
            float scale = placement.Scale * (effect.Scale > 0.0001f ? effect.Scale : 1f);
            // The effect's own tint colours its particles as its scale sizes them.
            var tint = new Vector3(Engine_FxModEffects.TintChannel(effect.Tint, 0), Engine_FxModEffects.TintChannel(effect.Tint, 1), Engine_FxModEffects.TintChannel(effect.Tint, 2));
            // Rot is a row-major 3x3. Basis takes columns, so column 0 is Rot[0], Rot[3], Rot[6].
            // Without a rotation the placement only turns by Yaw about Up.
            var basis = placement.HasRot
                ? new Basis(new Vector3(placement.Rot[0], placement.Rot[3], placement.Rot[6]), new Vector3(placement.Rot[1], placement.Rot[4], placement.Rot[7]), new Vector3(placement.Rot[2], placement.Rot[5], placement.Rot[8]))
                : new Basis(Vector3.Up, placement.Yaw);
            // The socket offset is applied after the scaled rotation, so it is rotated and scaled
            // along with the effect.
            var root = new Transform3D(basis.Scaled(new Vector3(scale, scale, scale)), new Vector3(placement.Pos[0], placement.Pos[1], placement.Pos[2]))
                * new Transform3D(Basis.Identity, new Vector3(placement.Socket[0], placement.Socket[1], placement.Socket[2]));
            // Effects with UpdateFrequency 0 run at 15 Hz, unless the bank forces 30 Hz for
            // everything.
            bool half = effect.UpdateFrequency == 0 && !_fixedThirty;
            // Each vector is a chain: every entity rides the one before it in the same vector.
            int chainVector = int.MinValue;
            // parent and the orbit values carry along one vector's chain and reset to the root and
            // no orbit when the vector changes.
            Transform3D parent = root;
            Vector3 orbitAxis = Vector3.Zero;
            float orbitRate = 0f;
            foreach (var part in effect.Parts)
            {
                // Parts that point at an emitter index outside the bank are skipped without
                // counting anywhere.
                if (part.Emitter < 0 || part.Emitter >= bank.Emitters.Count) continue;
                // Only a change from the previous part's vector resets the chain. A vector's parts
                // chain only while they are consecutive; if the vector shows up again later, it
                // restarts from the root.
                if (part.Vector != chainVector) { chainVector = part.Vector; parent = root; orbitAxis = Vector3.Zero; orbitRate = 0f; }
                var e = bank.Emitters[part.Emitter];
                var local = parent * EntityTransform(e);
                // A system index outside the bank leaves the part without that system, as if it
                // had none.
                FxSystemDef? system = part.System >= 0 && part.System < bank.Systems.Count ? bank.Systems[part.System] : null;
                FxSystemDef? trail = part.TrailSystem >= 0 && part.TrailSystem < bank.Systems.Count ? bank.Systems[part.TrailSystem] : null;
                if (e.UseLife) _lifeFrames = Math.Max(_lifeFrames, e.LifetimeFrames);
                if (e.IsLight)
                {
                    _lights.Add(new Light { Emitter = e, Local = local });
                }
                else if (e.IsAttractor)
                {
                    _attractors.Add((local.Origin, e));
                }
                else if (e.HasMotion)
                {
                    // A moving part with no drawable system is counted. It is still kept if it has
                    // a trail system, and dropped only when it has neither.
                    if (system is null || system.Visuals.Count == 0) { BuiltButEmpty++; if (trail is null) continue; }
                    // The source picks up whatever orbit the chain has at this point; later orbit
                    // parts in the vector do not affect it.
                    _sources.Add(new Source { Emitter = e, System = system, TrailSystem = trail, Local = local, Scale = scale, Tint = tint, Half = half, OrbitAxis = orbitAxis, OrbitRate = orbitRate });
                    foreach (var s in new[] { system, trail })
                    {
                        if (s is null) continue;
                        VisualsBuilt += s.Visuals.Count;
                        // Systems in mode 4 draw their particles as mesh instances instead of
                        // quads.
                        if (s.Mode == 4) HasMeshParticles = true;
                        foreach (var v in s.Visuals)
                        {
                            if (v.Displacement) HasDisplacement = true;
                            if (Additive(v)) HasAdditive = true;
                            // Any drawable visual that is not fully self-illuminated needs the
                            // scene light for its colour.
                            if (!v.Displacement && v.SelfIllum < 1f) NeedsSceneLight = true;
                        }
                    }
                }
                else
                {
                    // Roots, orbitals and splines carry the chain: later entities ride them.
                    if (system is null || system.Visuals.Count == 0) ChainedNoVisuals++; else ChainedButDrawable++;
                    // A type 3 entity sets the axis (its local Y, normalised) and rate that later
                    // sources in this vector rotate their particles around.
                    if (e.TypeId == 3)
                    {
                        orbitAxis = local.Basis.Y.Normalized();
                        orbitRate = e.AngularRotationRate;
                    }
                    // Only the first spline with at least two points is taken, and only when no
                    // override has been set yet.
                    if (e.IsSpline && e.SplinePoints.Length >= 2 && _splineOverride.Length == 0)
                    {
                        var points = new Vector3[e.SplinePoints.Length];
                        // The points are stored in node-local space, the same space
                        // SetSplineOverride expects.
                        for (int i = 0; i < points.Length; i++) points[i] = local * Point(e.SplinePoints[i]);
                        _splineOverride = points;
                    }
                    // Later entities in this vector build their transforms on this one.
                    parent = local;
                }
            }
        }
    }

    /// <summary>
    /// Missing components read as 0, so an empty array gives the origin.
    /// </summary>
    static Vector3 Point(float[] p) => new(p.Length > 0 ? p[0] : 0f, p.Length > 1 ? p[1] : 0f, p.Length > 2 ? p[2] : 0f);

    static Transform3D EntityTransform(FxEmitter e)
    {
        // The four floats are read as x, y, z, w. A shorter array means no rotation.
        var q = e.Quat.Length >= 4 ? new Quaternion(e.Quat[0], e.Quat[1], e.Quat[2], e.Quat[3]) : Quaternion.Identity;
        // A non-unit quaternion is normalised, and an all-zero one falls back to the identity so
        // Basis never gets a degenerate rotation.
        if (!q.IsNormalized()) q = q.LengthSquared() > 0f ? q.Normalized() : Quaternion.Identity;
        return new Transform3D(new Basis(q), Point(e.Pos));
    }

    /// <summary>
    /// Drops every particle, re-arms the initial bursts and restarts the frame count, so Running
    /// and the light timelines begin again. The clocks and the last world transform are left as
    /// they are.
    /// </summary>
    public void FlushParticles()
    {
        foreach (var s in _sources) { s.Alive = 0; s.Accumulated = 0f; s.Burst = false; s.AgeFrames = 0; }
        _frames = 0;
    }

    /// <summary>Spline emitters follow these node-local points instead of their own spline.</summary>
    public void SetSplineOverride(ReadOnlySpan<Vector3> nodeLocalPoints) => _splineOverride = nodeLocalPoints.ToArray();

    public void SetLoop(bool loop) => _loop = loop;
    public void SetEmitting(bool emitting) => _emitting = emitting;
    /// <summary>
    /// Intensity scales the spawn rate, light energy and particle colour at once.
    /// </summary>
    public void SetIntensity(float intensity) => _intensity = intensity;
    public void SetSizeScale(float scale) => _sizeScale = scale;
    public void SetTint(float r, float g, float b) => _tint = new Vector3(r, g, b);
    /// <summary>
    /// Multiplies every particle's alpha in EmitGeometry. Lights ignore it.
    /// </summary>
    public void SetLiveAlpha(float alpha) => _liveAlpha = alpha;
    public void SetAmbient(float r, float g, float b) => _ambient = new Vector3(r, g, b);
    /// <summary>
    /// Once set there is no call to turn it off; every later material key gets the "|sat" suffix.
    /// </summary>
    public void ForceSaturationMask() => _forceSaturation = true;

    /// <summary>
    /// index must be below LightCount. The state is the one written by the most recent StepLights.
    /// </summary>
    public FxLightState LightAt(int index) => _lights[index].State;
    public uint HaloAt(int index) => _lights[index].Emitter.HaloTextureHash;

    public int AliveCount()
    {
        int n = 0;
        foreach (var s in _sources) n += s.Alive;
        return n;
    }

    /// <summary>Sources, live particles, particles spawned so far, lights.</summary>
    public (int, int, int, int) Census() => (_sources.Count, AliveCount(), TotalSpawned, _lights.Count);

    /// <summary>
    /// For each source, lists its entity id, live count and the bounding box of its particles in
    /// node-local space.
    /// </summary>
    public string DebugEmitterSpread()
    {
        var parts = new List<string>();
        foreach (var s in _sources)
        {
            if (s.Alive == 0) { parts.Add($"0x{s.Emitter.EntityId:X8}: 0"); continue; }
            // The box starts as a zero-size box at the first particle and grows to take in the
            // rest.
            var box = new Aabb(s.Particles[0].Position, Vector3.Zero);
            for (int i = 1; i < s.Alive; i++) box = box.Expand(s.Particles[i].Position);
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"0x{s.Emitter.EntityId:X8}: {s.Alive} in {box.Size.X:0.00}x{box.Size.Y:0.00}x{box.Size.Z:0.00} at {box.GetCenter()}"));
        }
        return string.Join("; ", parts);
    }

    /// <summary>The effect stays faded out: its lights hide and nothing is drawn.</summary>
    public static bool ShouldCullByFade(float lightFade) => !(lightFade > 0.001f);

    /// <summary>
    /// Only the lights need running: the effect is faded out, or the guest draws the particles
    /// and this node has neither displacement nor mesh particles of its own to draw.
    /// </summary>
    public static bool ShouldRunLightsOnly(bool guestDrawn, bool hasDisplacement, bool guestMeshTwins, bool hasMeshParticles, float lightFade) =>
        ShouldCullByFade(lightFade) || (guestDrawn && !hasDisplacement && (!hasMeshParticles || guestMeshTwins));

    /// <summary>Additive visuals go to the additive layer when the node has one and the layer is drawn.</summary>
    public static bool ShouldUseAdditiveMesh(bool guestDrawn, bool hasAddMesh, bool layerPresent) => !guestDrawn && hasAddMesh && layerPresent;

    /// <summary>How far from the eye an effect still steps; the modern model draws farther.</summary>
    public static float EffectiveFreezeDistance(bool modernModel) => modernModel ? FableFx.FreezeDistance * 2f : FableFx.FreezeDistance;

    /// <summary>The ambient and placed lights at a point, as the particles' scene light.</summary>
    public static bool SceneLightAt(Vector3 world, float[] rgb)
    {
        // Without a current sky environment with lighting, this returns false and leaves rgb
        // untouched; rgb needs at least three entries.
        LightingFrame? lighting = Engine_SkyEnvironmentNode.Current?.Lighting;
        if (lighting is null) return false;
        rgb[0] = rgb[1] = rgb[2] = 0f;
        if (lighting.HasAmbient)
        {
            rgb[0] = lighting.AmbientColour[0] * lighting.AmbientEnergy;
            rgb[1] = lighting.AmbientColour[1] * lighting.AmbientEnergy;
            rgb[2] = lighting.AmbientColour[2] * lighting.AmbientEnergy;
        }
        // The ambient term is already in rgb when it is handed to the level lights for this point.
        Engine_LevelLights.AddLightsAt(world, rgb);
        return true;
    }

    /// <summary>
    /// Whether an effect still emits or lights after <paramref name="seconds"/>: an ambient effect
    /// that keeps going rather than a burst.
    /// </summary>
    public static bool EffectSustains(FxBank bank, uint effectHash, float seconds)
    {
        var effect = bank.FindByHash(effectHash);
        if (effect is null) return false;
        // Seconds are turned into a truncated 30 Hz frame: 2.5 s gives frame 75. Timelines are
        // read at that frame without looping.
        int frame = (int)(seconds * 30f);
        foreach (var part in effect.Parts)
        {
            if (part.Emitter < 0 || part.Emitter >= bank.Emitters.Count) continue;
            var e = bank.Emitters[part.Emitter];
            // A part whose lifetime ends before that frame cannot sustain the effect.
            if (e.UseLife && e.LifetimeFrames < frame) continue;
            if (e.IsLight && Eval(e.LightIntensity, frame) > 0f) return true;
            if (e.HasMotion && Eval(e.Rate, frame) > 0f) return true;
        }
        return false;
    }

    /// <summary>
    /// A missing timeline reads 0. A timeline without curve data reads its default value.
    /// </summary>
    static float Eval(FxTimeline? t, int frame) => t is null ? 0f : t.Engine.Present ? t.Engine.Eval(frame) : t.DefaultValue;

    static Vector3 Eval(FxVectorTimeline t, int frame)
    {
        if (!t.Engine.Present) return new Vector3(t.DefaultValue[0], t.DefaultValue[1], t.DefaultValue[2]);
        // The curve writes four floats; only the first three are used.
        var o = new float[4];
        t.Engine.Eval(frame, o);
        return new Vector3(o[0], o[1], o[2]);
    }

    /// <summary>
    /// Adds a uniform offset in [-spread, +spread): value 10 with spread 2 gives 8 to 12.
    /// </summary>
    float Spread(float value, float spread) => value + spread * (float)(_random.NextDouble() * 2.0 - 1.0);

    /// <summary>Advances the fixed-rate clocks and steps every source and light.</summary>
    public void Update(float delta, Transform3D? world, bool lightsOnly)
    {
        LastRebased = false;
        if (world is { } now)
        {
            // Detached particles keep their place in the world while the node moves.
            if (_lastWorld is { } before && !before.IsEqualApprox(now))
            {
                // Maps a point from the old node-local space through the world and back into the
                // new node-local space. If the node moves +5 on X without turning, detached
                // particles shift -5 locally and stay put in the world.
                var rebase = now.AffineInverse() * before;
                foreach (var s in _sources)
                {
                    if (s.Emitter.AttachToRoot) continue;
                    for (int i = 0; i < s.Alive; i++) s.Particles[i].Position = rebase * s.Particles[i].Position;
                    // Reported only when some detached particle actually moved.
                    if (s.Alive > 0) LastRebased = true;
                }
            }
            _lastWorld = now;
        }
        // Negative deltas are ignored, so the clock never runs backward.
        _clock += MathF.Max(0f, delta);
        // With _clock at 0.05 s, one step runs and about 0.0167 s carries over. With 0.5 s, 15
        // steps are capped to 8 and the rest is dropped.
        int steps = Math.Min((int)(_clock / StepSeconds), MaxStepsPerUpdate);
        _clock = steps == MaxStepsPerUpdate ? 0f : _clock - steps * StepSeconds;
        LastSteps = steps;
        for (int k = 0; k < steps; k++)
        {
            _frames++;
            _halfClock += StepSeconds;
            // The epsilon absorbs float rounding when two 1/30 steps are summed, so every second
            // step counts as a 15 Hz step.
            bool halfStep = _halfClock >= 2f * StepSeconds - 1e-5f;
            if (halfStep) _halfClock = 0f;
            // In lights-only mode particles are neither aged nor spawned, but _frames still
            // advances, so lifetimes keep running.
            if (!lightsOnly)
                foreach (var s in _sources)
                    if (!s.Half) StepSource(s, 1);
                    else if (halfStep) StepSource(s, 2);
            StepLights();
        }
        // Before any step has run, lights still get a state, so LightAt has values right after
        // Build.
        if (steps == 0 && _frames == 0) StepLights();
        StepAlpha = Math.Clamp(_clock / StepSeconds, 0f, 1f);
        // Spans both clocks. With _halfClock at 1/30 and _clock at 1/60, the result is (1/30 +
        // 1/60) / (2/30) = 0.75.
        StepAlphaHalf = Math.Clamp((_halfClock + _clock) / (2f * StepSeconds), 0f, 1f);
    }

    /// <summary>
    /// Looping effects, and effects with no lifetime parts, run while emitting. Otherwise they stop
    /// once _frames passes the longest lifetime.
    /// </summary>
    bool Running => _loop || _lifeFrames <= 0 ? _emitting : _emitting && _frames <= _lifeFrames;

    void StepLights()
    {
        foreach (var light in _lights)
        {
            var e = light.Emitter;
            // Each light reads its timelines at its own looped frame, so a light with a lifetime
            // repeats its curve.
            int frame = LoopedFrame(e, _frames);
            // The light is alive while it has no lifetime, the effect loops, or its own lifetime
            // has not passed, and only while emitting.
            bool alive = (!e.UseLife || _loop || _frames <= e.LifetimeFrames) && _emitting;
            float range = Eval(e.LightRange, frame);
            // Without a range timeline, BaseRange takes the evaluated range, which is 0 for a
            // missing timeline.
            float baseRange = e.LightRange is { } r ? (r.Engine.Present ? r.Engine.Eval(0) : r.DefaultValue) : range;
            var colour = Eval(e.LightColour, frame);
            light.State = new FxLightState
            {
                Position = light.Local.Origin,
                Range = alive ? range : 0f,
                BaseRange = baseRange,
                Energy = alive ? Eval(e.LightIntensity, frame) * _intensity : 0f,
                Cutoff = Eval(e.LightCutoff, frame),
                Ramp = Eval(e.LightFadeRamp, frame),
                Colour = new Color(colour.X * _tint.X, colour.Y * _tint.Y, colour.Z * _tint.Z),
            };
        }
    }

    /// <summary>
    /// Wraps into 0 to LifetimeFrames inclusive. With a lifetime of 60, step 61 reads frame 0 and
    /// step 75 reads frame 14.
    /// </summary>
    static int LoopedFrame(FxEmitter e, int frames) => e.UseLife && e.LifetimeFrames > 0 ? frames % (e.LifetimeFrames + 1) : frames;

    int ParticleLife(Source s)
    {
        // The main system sets the life, or else the trail system. A source with neither lives 30
        // frames (one second).
        var system = s.System ?? s.TrailSystem;
        if (system is null) return 30;
        // LastStartFrames is held to at least 1 so a particle lasts at least one step.
        int life = Math.Max(system.LastStartFrames, 1);
        // A looped span repeats its frames LoopCount times.
        if (system.LoopCount > 0 && system.LoopEndFrames > system.LoopStartFrames)
            life += (int)((system.LoopEndFrames - system.LoopStartFrames) * system.LoopCount);
        return life;
    }

    void StepSource(Source s, int frames)
    {
        var e = s.Emitter;
        // Half-rate sources come in with frames = 2, so they move twice as far per call.
        float dt = frames * StepSeconds;
        // Timelines are sampled at the age before this step; every particle of the source shares
        // these values.
        int frame = LoopedFrame(e, s.AgeFrames);
        s.AgeFrames += frames;
        // Age and move what is alive.
        var gravity = new Vector3(0f, -Gravity * Eval(e.GravityScale, frame), 0f);
        // The acceleration is the Vec1 vector scaled by the AccelDirScale timeline.
        var accel = Eval(e.Vec1, frame) * Eval(e.AccelDirScale, frame);
        for (int i = 0; i < s.Alive; i++)
        {
            ref var p = ref s.Particles[i];
            p.Age += frames;
            if (p.Age >= p.Life)
            {
                // Expired particles are swapped with the last live one. The i-- makes the moved
                // particle get processed in this same pass.
                s.Particles[i] = s.Particles[--s.Alive];
                i--;
                continue;
            }
            var before = p.Position;
            p.Velocity += (gravity + accel) * dt;
            // Each attractor pulls along the unit direction to it with its strength as an
            // acceleration. It acts when its radius is not positive, when the particle is inside
            // the radius, or always if the attractor is global.
            foreach (var (at, attractor) in _attractors)
            {
                var to = at - p.Position;
                float radius = Eval(attractor.AttractRadius, frame);
                float d = to.Length();
                // A particle sitting on the attractor (closer than 0.0001) gets no pull, which
                // avoids dividing by zero.
                if (d > 0.0001f && (radius <= 0f || d < radius || attractor.GlobalAttractor))
                    p.Velocity += to / d * Eval(attractor.AttractStrength, frame) * dt;
            }
            p.Position += p.Velocity * dt;
            // The orbit turns particles around the source's origin. The axis was normalised at
            // Build, as Rotated requires.
            if (s.OrbitRate != 0f && s.OrbitAxis != Vector3.Zero)
                p.Position = s.Local.Origin + (p.Position - s.Local.Origin).Rotated(s.OrbitAxis, s.OrbitRate * dt);
            p.Angle += p.Spin * dt;
            // The displacement over this step, passed to the shaders as the per-vertex motion
            // vector.
            p.Motion = p.Position - before;
            // The trail history shifts by one on every step, whatever distance the particle moved.
            p.Trail3 = p.Trail2; p.Trail2 = p.Trail1; p.Trail1 = p.Trail0; p.Trail0 = before;
        }
        // Spawning stops when the effect is not running, or when this non-looping part's own
        // lifetime is over. Existing particles above still age and move out.
        if (!Running || (e.UseLife && !_loop && s.AgeFrames > e.LifetimeFrames)) return;
        // Spawn by rate, plus the initial burst once.
        float count = 0f;
        // The initial burst happens once per Build or Flush. A negative InitialNum adds nothing.
        if (!s.Burst) { count += MathF.Max(0f, e.InitialNum); s.Burst = true; }
        float rate = MathF.Max(0f, Spread(Eval(e.Rate, frame), Eval(e.RateSpread, frame)));
        // With a spline override, the rate counts per unit of spline length: 10 per unit over a
        // 3-unit spline gives 30.
        if (e.SplineScaleEmissionByLength && _splineOverride.Length >= 2) rate *= SplineLength();
        // 45 particles per second at dt 1/30 and intensity 1 adds 1.5 per step, so the steps spawn
        // 1, 2, 1, 2 in turn.
        s.Accumulated += rate * dt * _intensity;
        count += MathF.Floor(s.Accumulated);
        s.Accumulated -= MathF.Floor(s.Accumulated);
        // MaxActive is truncated and capped: 3.7 allows 3, and 1000 allows 512.
        int cap = e.MaxActive > 0f ? Math.Min((int)e.MaxActive, MaxParticlesPerSource) : MaxParticlesPerSource;
        // Spawns that do not fit under the cap are discarded, not carried to later steps.
        for (int n = 0; n < (int)count && s.Alive < cap; n++) Spawn(s, frame);
    }

    float SplineLength()
    {
        float length = 0f;
        for (int i = 1; i < _splineOverride.Length; i++) length += _splineOverride[i].DistanceTo(_splineOverride[i - 1]);
        return length;
    }

    Vector3 RandomDirection()
    {
        // Takes a point in the [-1, 1] cube and normalises it. A near-zero point falls back to Up.
        var v = new Vector3((float)_random.NextDouble() * 2f - 1f, (float)_random.NextDouble() * 2f - 1f, (float)_random.NextDouble() * 2f - 1f);
        return v.LengthSquared() > 1e-6f ? v.Normalized() : Vector3.Up;
    }

    void Spawn(Source s, int frame)
    {
        var e = s.Emitter;
        // The pool doubles when full: 16, 32 and so on. The limit on the count comes from the cap
        // in StepSource.
        if (s.Alive == s.Particles.Length) Array.Resize(ref s.Particles, s.Particles.Length * 2);
        ref var p = ref s.Particles[s.Alive++];
        TotalSpawned++;
        Vector3 offset = Vector3.Zero, direction = Vector3.Up;
        float radius = e.SpawnRadius;
        // TypeId 9 always spawns along the spline, whatever its SubType. Unknown shapes spawn at
        // the source origin moving Up.
        switch (e.TypeId == 9 ? 9u : e.SubType)
        {
            case 1: // sphere
                direction = RandomDirection();
                // Sphere spawns land on the surface, or at a uniform random fraction of the
                // radius. Without UseShapeSpawnDir they still move Up.
                offset = direction * radius * (e.EmitOnSurface ? 1f : (float)_random.NextDouble());
                if (!e.UseShapeSpawnDir) direction = Vector3.Up;
                break;
            case 2: // disc
                float a = (float)(_random.NextDouble() * Math.Tau);
                // The square root of a uniform number spreads interior disc spawns evenly over the
                // area instead of bunching them at the centre.
                offset = new Vector3(MathF.Cos(a), 0f, MathF.Sin(a)) * radius * (e.EmitOnSurface ? 1f : MathF.Sqrt((float)_random.NextDouble()));
                if (e.UseShapeSpawnDir && offset.LengthSquared() > 1e-8f) direction = offset.Normalized();
                break;
            case 9: // along the spline
                if (_splineOverride.Length >= 2)
                {
                    // t runs over all segments. With 4 points, t = 2.4 picks segment 2, 40% of the
                    // way from point 2 to point 3.
                    float t = (float)_random.NextDouble() * (_splineOverride.Length - 1);
                    int i = Math.Min((int)t, _splineOverride.Length - 2);
                    var at = _splineOverride[i].Lerp(_splineOverride[i + 1], t - i);
                    // The spline point is node-local, so it goes into source space here; s.Local
                    // below puts it back exactly on the spline.
                    offset = s.Local.AffineInverse() * at;
                }
                break;
        }
        float speed = MathF.Max(0f, Spread(Eval(e.Speed, frame), Eval(e.SpeedSpread, frame)));
        // Velocity is built in the source's frame: the shape direction times speed, plus the Vec0
        // and VelX/Y/Z timelines. The next lines rotate it, with the source's scale, into node
        // space.
        var velocity = direction * speed + Eval(e.Vec0, frame) + new Vector3(Eval(e.VelX, frame), Eval(e.VelY, frame), Eval(e.VelZ, frame));
        // Clears what the reused slot held before, so spin, angle and frame start at 0 unless set
        // below.
        p = default;
        p.Position = s.Local * offset;
        p.Velocity = s.Local.Basis * velocity;
        p.Trail0 = p.Trail1 = p.Trail2 = p.Trail3 = p.Position;
        p.Life = ParticleLife(s);
        p.Scale = 1f;
        p.Axis = Vector3.Up;
        // Build only keeps sources that have a main or a trail system, so this is never null. The
        // first visual of that system sets the particle's spin, angle, axis, scale and atlas
        // frame.
        var first = (s.System ?? s.TrailSystem)!.Visuals;
        if (first.Count > 0)
        {
            var v = first[0];
            if (v.HasRotation)
            {
                p.Spin = Spread(v.RotSpeed, v.RotSpread);
                if (v.RotInitialRandom) p.Angle = (float)(_random.NextDouble() * Math.Tau);
            }
            if (v.HasOrient)
            {
                // When a visual has both rotation and orientation, the orientation spin replaces
                // the rotation spin.
                p.Spin = Spread(v.OrSpeed, v.OrSpread);
                if (v.OrRandAngle) p.Angle = (float)(_random.NextDouble() * Math.Tau);
                p.Axis = v.OrRandAxis ? RandomDirection() : new Vector3(v.OrAxis[0], v.OrAxis[1], v.OrAxis[2]).Normalized();
            }
            if (v.HasRandScale) p.Scale = v.RsMin + v.RsRange * (float)_random.NextDouble();
            // Picks a random cell of the texture atlas; the cell count is at least 1.
            if (v.RandomFrame) p.Frame = _random.Next(Math.Max(1, v.TexCols * v.TexRows));
        }
        // The emitter's own spin adds to the visual's, and is ignored when it is not finite.
        if (e.Spin != 0f && float.IsFinite(e.Spin)) p.Spin += e.Spin;
    }

    // Where a particle of this age stands between the system's visuals: the layer and the blend towards the next.
    static (FxVisual A, FxVisual B, float T) Layer(FxSystemDef system, float age)
    {
        var visuals = system.Visuals;
        if (system.LoopCount > 0 && system.LoopEndFrames > system.LoopStartFrames && age > system.LoopStartFrames)
        {
            float span = system.LoopEndFrames - system.LoopStartFrames;
            float looped = (age - system.LoopStartFrames) / span;
            // Loop 10 to 20, repeated 2 times: age 25 reads as 15. Age 35 is past both loops and
            // reads as 35 - 20 = 15.
            age = looped < system.LoopCount ? system.LoopStartFrames + (looped - MathF.Floor(looped)) * span : age - span * system.LoopCount;
        }
        int i = 0;
        while (i + 1 < visuals.Count && visuals[i + 1].DelayFrames <= age) i++;
        // Past the last visual the particle holds on it with no blend.
        if (i + 1 >= visuals.Count) return (visuals[i], visuals[i], 0f);
        var next = visuals[i + 1];
        // The blend uses the next visual's InvSpan when set, else one over the delay gap. Delays 0
        // and 20 at age 5 give t = 0.25.
        float t = Math.Clamp((age - visuals[i].DelayFrames) * (next.InvSpan > 0f ? next.InvSpan : 1f / Math.Max(1, next.DelayFrames - visuals[i].DelayFrames)), 0f, 1f);
        return (visuals[i], next, t);
    }

    static bool Additive(FxVisual v) => !v.Displacement && v.DstBlend == 1;

    /// <summary>
    /// Picks the material family. Displacement wins first, then subtractive blend ops, then the
    /// destination and source blend codes.
    /// </summary>
    string Mode(FxVisual v)
    {
        if (v.Displacement) return "disp";
        if (v.HasBlendOp && v.BlendOp is 1 or 2) return "sub";
        if (v.DstBlend == 1) return v.SrcBlend == 4 ? "add" : "addone";
        if (v.SrcBlend == 0) return "darken";
        if (v.SrcBlend == 4) return "mixalpha";
        return "mix";
    }

    /// <summary>
    /// The key also names the material for lookupMaterial, so visuals that share a key share one
    /// batched surface.
    /// </summary>
    string MaterialKey(FxVisual v, string mode)
    {
        string key = v.Texture + "|" + mode;
        if (v.SaturationMask || _forceSaturation) key += "|sat";
        if (v.SoftDepthContrast > 0f) key += "|soft" + v.SoftDepthContrast.ToString("R", CultureInfo.InvariantCulture);
        return key;
    }

    /// <summary>
    /// Geometry for one target mesh and material. Motion and Colours hold four floats per vertex.
    /// Classes bit 0 marks full-rate sources and bit 1 half-rate ones.
    /// </summary>
    sealed class Batch
    {
        public readonly List<Vector3> Vertices = new();
        public readonly List<Vector2> Uvs = new();
        public readonly List<float> Motion = new();
        public readonly List<float> Colours = new();
        public readonly List<int> Indices = new();
        public int Classes;
    }

    /// <summary>
    /// Batches persist between calls and are only emptied, so their lists keep their capacity.
    /// </summary>
    readonly Dictionary<(ArrayMesh Mesh, string Key), Batch> _batches = new();

    /// <summary>
    /// Writes this step's particles: billboards and trails as surfaces of the main, additive and
    /// displacement meshes (one per material), mesh particles as instances in meshData.
    /// </summary>
    public void EmitGeometry(ArrayMesh mesh, Func<string, VisualBatchMaterial?> lookupMaterial, Vector3 eye, Vector3 right, Vector3 up,
        Dictionary<string, MeshInstanceData> meshData, ArrayMesh? dispMesh, ArrayMesh? addTarget, bool drawMain)
    {
        foreach (var b in _batches.Values) { b.Vertices.Clear(); b.Uvs.Clear(); b.Motion.Clear(); b.Colours.Clear(); b.Indices.Clear(); b.Classes = 0; }
        // Mesh instance entries stay in meshData and only lose their instances, so the caller
        // keeps its keys.
        foreach (var data in meshData.Values) data.Instances.Clear();
        foreach (var s in _sources)
        {
            var e = s.Emitter;
            if (s.Alive == 0) { SkipEmitters++; continue; }
            // Pass 0 draws the main system and pass 1 the trail system, both from the same
            // particles.
            for (int pass = 0; pass < 2; pass++)
            {
                var system = pass == 0 ? s.System : s.TrailSystem;
                if (system is null || system.Visuals.Count == 0) continue;
                for (int i = 0; i < s.Alive; i++)
                {
                    ref var p = ref s.Particles[i];
                    if (p.Age < 0f) { SkipEarly++; continue; }
                    var (a, b, t) = Layer(system, p.Age);
                    float alpha = Mathf.Lerp(a.Alpha, b.Alpha, t) * _liveAlpha;
                    // Distance fades: in near the eye, out far away.
                    float distance = p.Position.DistanceTo(eye);
                    if (e.Fades.Length >= 4)
                    {
                        // Fades[0] to Fades[1] fades in with distance, and Fades[2] to Fades[3]
                        // fades out. With 0, 2, 50, 60, a particle at 1 or at 55 gets half alpha.
                        if (e.Fades[1] > e.Fades[0]) alpha *= Math.Clamp((distance - e.Fades[0]) / (e.Fades[1] - e.Fades[0]), 0f, 1f);
                        if (FadeOut && e.Fades[3] > e.Fades[2]) alpha *= Math.Clamp((e.Fades[3] - distance) / (e.Fades[3] - e.Fades[2]), 0f, 1f);
                    }
                    if (alpha <= 0.002f) { SkipZeroAlpha++; continue; }
                    float self = Mathf.Lerp(a.SelfIllum, b.SelfIllum, t);
                    // Self-illumination blends between white and the ambient: self 0.25 with
                    // ambient 0.4 gives 0.25 + 0.3 = 0.55.
                    var lit = Vector3.One * self + _ambient * (1f - self);
                    var colour = new Color(
                        Mathf.Lerp(a.Color[0], b.Color[0], t) * _tint.X * s.Tint.X * lit.X * _intensity,
                        Mathf.Lerp(a.Color[1], b.Color[1], t) * _tint.Y * s.Tint.Y * lit.Y * _intensity,
                        Mathf.Lerp(a.Color[2], b.Color[2], t) * _tint.Z * s.Tint.Z * lit.Z * _intensity, alpha);
                    var motion = new Vector4(p.Motion.X, p.Motion.Y, p.Motion.Z, s.Half ? 1f : 0f);
                    // A particle's drawn size combines the node's size scale, the placement scale
                    // and the particle's random scale.
                    float size = _sizeScale * s.Scale * p.Scale;
                    if (system.Mode == 4)
                    {
                        if (!a.HasMesh || a.MeshPath.Length == 0) continue;
                        // Mesh instances are grouped per mesh path, with displacement meshes kept
                        // apart.
                        string meshKey = a.MeshPath + (a.Displacement ? "|disp" : string.Empty);
                        if (!meshData.TryGetValue(meshKey, out var data))
                            meshData[meshKey] = data = new MeshInstanceData { MeshPath = a.MeshPath, Displacement = a.Displacement };
                        float scale = Mathf.Lerp(a.ScalarSize, b.ScalarSize, t) * size;
                        if (!(scale > 0f)) { SkipZeroSize++; continue; }
                        // A visual with a mesh alignment uses that fixed quaternion. Otherwise the
                        // mesh turns by the particle's angle around its axis.
                        var basis = a.HasMeshAlign && a.MeshAlign.Length >= 4
                            ? new Basis(new Quaternion(a.MeshAlign[0], a.MeshAlign[1], a.MeshAlign[2], a.MeshAlign[3]).Normalized())
                            : new Basis(p.Axis.Normalized(), p.Angle);
                        data.Instances.Add((new Transform3D(basis.Scaled(new Vector3(scale, scale, scale)), p.Position), colour, motion));
                        continue;
                    }
                    string mode = Mode(a);
                    // Displacement goes only to dispMesh, additive goes to the additive layer when
                    // one is given, and the rest goes to the main mesh only when drawMain. With no
                    // target the particle is dropped.
                    ArrayMesh? target = mode == "disp" ? dispMesh : Additive(a) && addTarget is not null ? addTarget : drawMain ? mesh : null;
                    if (target is null) continue;
                    // The pattern binds to mode alone. Additive visuals on the additive layer get
                    // their own key, so their material differs from the same visual on the main
                    // mesh.
                    if (target == addTarget && mode is "add" or "addone") mode = "addlayer";
                    if (!_batches.TryGetValue((target, MaterialKey(a, mode)), out var batch))
                        _batches[(target, MaterialKey(a, mode))] = batch = new Batch();
                    batch.Classes |= s.Half ? 2 : 1;
                    int cells = Math.Max(1, a.TexCols * a.TexRows);
                    // The cell is the start frame plus age in seconds times FrameSpeed, wrapped.
                    // On a 4x4 atlas, frame 3 at age 15 with speed 10 gives cell 8: column 0, row
                    // 2, so uv0 = (0, 0.5).
                    int cell = (int)(p.Frame + (a.FrameSpeed > 0f ? p.Age * StepSeconds * a.FrameSpeed : 0f)) % cells;
                    float cw = 1f / Math.Max(1, a.TexCols), ch = 1f / Math.Max(1, a.TexRows);
                    var uv0 = new Vector2(cell % Math.Max(1, a.TexCols) * cw, cell / Math.Max(1, a.TexCols) * ch);
                    // Modes 2 and 3 draw ribbons along the trail; other modes draw camera-facing
                    // quads.
                    if (system.Mode is 2 or 3)
                    {
                        float width = Mathf.Lerp(a.TrailWidth, b.TrailWidth, t) * size;
                        if (!(width > 0f)) { SkipZeroSize++; continue; }
                        Ribbon(batch, p, eye, width, uv0, cw, ch, colour, motion);
                    }
                    else
                    {
                        float sx = Mathf.Lerp(a.SizeX, b.SizeX, t) * size, sy = Mathf.Lerp(a.SizeY, b.SizeY, t) * size;
                        if (a.HasGlobalScale && a.GlobalScale.Length >= 2) { sx *= a.GlobalScale[0]; sy *= a.GlobalScale[1]; }
                        if (!(sx > 0f) || !(sy > 0f)) { SkipZeroSize++; continue; }
                        float cos = MathF.Cos(p.Angle), sin = MathF.Sin(p.Angle);
                        // Turns the camera's right and up by the particle angle to give the half
                        // extents of the quad.
                        var r = (right * cos + up * sin) * sx * 0.5f;
                        var u = (up * cos - right * sin) * sy * 0.5f;
                        Quad(batch, p.Position - r - u, p.Position + r - u, p.Position + r + u, p.Position - r + u, uv0, cw, ch, colour, motion);
                    }
                    EmittedBillboards++;
                }
            }
        }
        _motionClasses.Clear();
        // Each target rebuilds its surfaces from scratch every call. The main mesh is cleared only
        // when drawMain, and absent targets are skipped.
        foreach (var target in new[] { drawMain ? mesh : null, dispMesh, addTarget })
        {
            if (target is null) continue;
            target.ClearSurfaces();
            int classes = 0;
            foreach (var ((owner, key), batch) in _batches)
            {
                if (owner != target || batch.Indices.Count == 0) continue;
                // A batch whose material is missing is left out for this call, and its key is
                // recorded.
                var material = lookupMaterial(key);
                if (material is null)
                {
                    BatchMaterialMisses++;
                    if (MissedNames.Count < 64) MissedNames.Add(key);
                    continue;
                }
                BatchMaterialHits++;
                var arrays = new Godot.Collections.Array();
                arrays.Resize((int)Mesh.ArrayType.Max);
                arrays[(int)Mesh.ArrayType.Vertex] = batch.Vertices.ToArray();
                arrays[(int)Mesh.ArrayType.TexUV] = batch.Uvs.ToArray();
                arrays[(int)Mesh.ArrayType.Custom0] = batch.Motion.ToArray();
                arrays[(int)Mesh.ArrayType.Custom1] = batch.Colours.ToArray();
                arrays[(int)Mesh.ArrayType.Index] = batch.Indices.ToArray();
                // Custom0 (motion) and Custom1 (colour) each carry four floats per vertex.
                var format = (Mesh.ArrayFormat)(((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift)
                    | ((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom1Shift));
                target.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, null, null, format);
                target.SurfaceSetMaterial(target.GetSurfaceCount() - 1, material.Material);
                classes |= batch.Classes;
            }
            // Records the OR of the class bits of every surface on this target, for MotionClasses.
            _motionClasses[target] = classes;
        }
    }

    /// <summary>
    /// The corners come in bottom-left, bottom-right, top-right, top-left order. The last corner
    /// gets uv itself, the top-left of the cell.
    /// </summary>
    static void Quad(Batch b, Vector3 a, Vector3 c1, Vector3 c2, Vector3 c3, Vector2 uv, float cw, float ch, Color colour, Vector4 motion)
    {
        int at = b.Vertices.Count;
        b.Vertices.Add(a); b.Vertices.Add(c1); b.Vertices.Add(c2); b.Vertices.Add(c3);
        b.Uvs.Add(uv + new Vector2(0f, ch)); b.Uvs.Add(uv + new Vector2(cw, ch)); b.Uvs.Add(uv + new Vector2(cw, 0f)); b.Uvs.Add(uv);
        for (int k = 0; k < 4; k++)
        {
            b.Motion.Add(motion.X); b.Motion.Add(motion.Y); b.Motion.Add(motion.Z); b.Motion.Add(motion.W);
            b.Colours.Add(colour.R); b.Colours.Add(colour.G); b.Colours.Add(colour.B); b.Colours.Add(colour.A);
        }
        // Godot's front faces wind clockwise.
        b.Indices.Add(at); b.Indices.Add(at + 2); b.Indices.Add(at + 1);
        b.Indices.Add(at); b.Indices.Add(at + 3); b.Indices.Add(at + 2);
    }

    // A trail: quads along the particle's last positions, facing the eye.
    static void Ribbon(Batch b, in Particle p, Vector3 eye, float width, Vector2 uv, float cw, float ch, Color colour, Vector4 motion)
    {
        // The current position plus four trail points give up to four segments, the newest first.
        Span<Vector3> points = stackalloc Vector3[] { p.Position, p.Trail0, p.Trail1, p.Trail2, p.Trail3 };
        for (int i = 0; i + 1 < points.Length; i++)
        {
            var along = points[i] - points[i + 1];
            // Segments with no length, or lined up with the eye, are skipped because they would
            // give no usable side vector.
            if (along.LengthSquared() < 1e-10f) continue;
            var side = along.Cross(eye - points[i]);
            if (side.LengthSquared() < 1e-10f) continue;
            side = side.Normalized() * width * 0.5f;
            // V runs down the atlas cell by point index: segment i covers i/4 to (i+1)/4 of the
            // cell height.
            float v0 = uv.Y + ch * i / (points.Length - 1), v1 = uv.Y + ch * (i + 1) / (points.Length - 1);
            int at = b.Vertices.Count;
            b.Vertices.Add(points[i] - side); b.Vertices.Add(points[i] + side); b.Vertices.Add(points[i + 1] + side); b.Vertices.Add(points[i + 1] - side);
            b.Uvs.Add(new Vector2(uv.X, v0)); b.Uvs.Add(new Vector2(uv.X + cw, v0)); b.Uvs.Add(new Vector2(uv.X + cw, v1)); b.Uvs.Add(new Vector2(uv.X, v1));
            for (int k = 0; k < 4; k++)
            {
                b.Motion.Add(motion.X); b.Motion.Add(motion.Y); b.Motion.Add(motion.Z); b.Motion.Add(motion.W);
                // Alpha steps down per segment: 1, 0.75, 0.5, 0.25 from the newest to the oldest.
                b.Colours.Add(colour.R); b.Colours.Add(colour.G); b.Colours.Add(colour.B); b.Colours.Add(colour.A * (1f - (float)i / (points.Length - 1)));
            }
            b.Indices.Add(at); b.Indices.Add(at + 2); b.Indices.Add(at + 1);
            b.Indices.Add(at); b.Indices.Add(at + 3); b.Indices.Add(at + 2);
        }
    }

    /// <summary>Which step alphas the mesh's surfaces read: bit 0 the 30 Hz one, bit 1 the 15 Hz one.</summary>
    public int MotionClasses(ArrayMesh? mesh) => mesh is not null && _motionClasses.TryGetValue(mesh, out int classes) ? classes : 0;

    // ---- guest placements ----

    /// <summary>An effect-space transform in entity-mesh space (the guest's X turned back).</summary>
    public static Transform3D FxToEntityMeshTransform(Transform3D fx) => new(fx.Basis * FxGuestIdentity, fx.Origin);

    /// <summary>An entity-mesh-space transform in effect space.</summary>
    public static Transform3D EntityMeshToFxTransform(Transform3D mesh) => new(mesh.Basis * FxGuestIdentity, mesh.Origin);

    /// <summary>The guest's world matrix is exactly the 4x4 identity.</summary>
    public static bool IsExactGuestIdentity4x4(ReadOnlySpan<float> world)
    {
        if (world.Length < 16) return false;
        // i % 5 == 0 matches indices 0, 5, 10 and 15, the diagonal of a 4x4 matrix.
        for (int i = 0; i < 16; i++) if (world[i] != (i % 5 == 0 ? 1f : 0f)) return false;
        return true;
    }

    /// <summary>
    /// Negates X and swaps Y with Z. Doing it twice returns the input, so each function undoes the
    /// other.
    /// </summary>
    static Vector3 GuestToGodot(Vector3 g) => new(-g.X, g.Z, g.Y);
    static Vector3 GodotToGuest(Vector3 v) => new(-v.X, v.Z, v.Y);

    /// <summary>
    /// A guest world matrix (row-major, rows as axes, the translation last) as an entity-mesh
    /// transform, the scale of each guest row, and whether its rotation is the identity. False
    /// for a matrix with a degenerate or non-finite axis.
    /// </summary>
    public static bool TryDecomposeGuestWorldMatrix(ReadOnlySpan<float> world, out Transform3D entityWorld, out Vector3 scale, out bool identityBasis)
    {
        // On failure the outputs stay at the identity, unit scale and identity basis.
        entityWorld = Transform3D.Identity;
        scale = Vector3.One;
        identityBasis = true;
        if (world.Length < 16) return false;
        var r0 = new Vector3(world[0], world[1], world[2]);
        var r1 = new Vector3(world[4], world[5], world[6]);
        var r2 = new Vector3(world[8], world[9], world[10]);
        var t = new Vector3(world[12], world[13], world[14]);
        // Each row's length is the scale of that guest axis; the rows are then normalised by it.
        scale = new Vector3(r0.Length(), r1.Length(), r2.Length());
        // Zero-length, tiny or non-finite axes, or a non-finite translation, are rejected, which
        // keeps the divisions below finite.
        if (!scale.IsFinite() || !t.IsFinite() || scale.X < 1e-6f || scale.Y < 1e-6f || scale.Z < 1e-6f) { scale = Vector3.One; return false; }
        r0 /= scale.X; r1 /= scale.Y; r2 /= scale.Z;
        identityBasis = r0.IsEqualApprox(Vector3.Right) && r1.IsEqualApprox(Vector3.Up) && r2.IsEqualApprox(Vector3.Back);
        // Godot X comes from the negated guest X row, Godot Y from the guest's third row and Godot
        // Z from its second, all converted.
        entityWorld = new Transform3D(new Basis(-GuestToGodot(r0), GuestToGodot(r2), GuestToGodot(r1)), GuestToGodot(t));
        return true;
    }

    /// <summary>
    /// The guest world matrix of a drawn entity transform, with the guest's row scales put back,
    /// as the three columns (x, y, z axis components and translation) the guest shaders read.
    /// </summary>
    public static void ComposeGuestMatWorldColumns(Transform3D entity, Vector3 scale, Vector4[] columns)
    {
        // This reverses TryDecomposeGuestWorldMatrix: each row is turned back and scaled again.
        // Column k holds component k of each row plus the translation, so columns needs at least
        // three slots.
        var r0 = -GodotToGuest(entity.Basis.Column0) * scale.X;
        var r1 = GodotToGuest(entity.Basis.Column2) * scale.Y;
        var r2 = GodotToGuest(entity.Basis.Column1) * scale.Z;
        var t = GodotToGuest(entity.Origin);
        for (int k = 0; k < 3; k++) columns[k] = new Vector4(r0[k], r1[k], r2[k], t[k]);
    }

    /// <summary>
    /// The guest's distance fade-out as the shaders take it: start, end, one over the span and the
    /// third guest value; switched off it never fades.
    /// </summary>
    public static Vector4 BuildGuestFadeOutInfo(float start, float end, float third, bool off)
    {
        // Switched off, the start and end are pushed to float.MaxValue and the inverse span is 0,
        // so the fade never begins.
        if (off) return new Vector4(float.MaxValue, float.MaxValue, 0f, 0f);
        // An end at or before the start gives an inverse span of 0, so no fade happens across a
        // span.
        return new Vector4(start, end, end > start ? 1f / (end - start) : 0f, third);
    }

    /// <summary>
    /// The guest's keyframe tables as the particle shaders take them. Each key is 10 floats:
    /// colour RGBA, scale XY, self-illumination, start time, global scale XY. The scale table
    /// carries (scale X, scale Y, self-illumination, start time times the key scale). Keys past
    /// the record's count repeat the last key; with no keys the tables stay zero.
    /// </summary>
    public static void FillGuestKeyframeTables(float[] buffer, int at, int keys, float keyScale, Vector4[] colours, Vector4[] scales, Vector4[] globalScales)
    {
        // The number of keys filled comes from colours. scales and globalScales must be at least
        // as long, and buffer must hold at + keys * 10 floats.
        for (int k = 0; k < colours.Length; k++)
        {
            if (k < keys)
            {
                int o = at + k * 10;
                colours[k] = new Vector4(buffer[o], buffer[o + 1], buffer[o + 2], buffer[o + 3]);
                // The start time is scaled here: 0.5 with a key scale of 30 becomes 15.
                scales[k] = new Vector4(buffer[o + 4], buffer[o + 5], buffer[o + 6], buffer[o + 7] * keyScale);
                globalScales[k] = new Vector4(buffer[o + 8], buffer[o + 9], 0f, 0f);
            }
            else if (keys > 0)
            {
                colours[k] = colours[keys - 1];
                scales[k] = scales[keys - 1];
                globalScales[k] = globalScales[keys - 1];
            }
            else
            {
                colours[k] = scales[k] = globalScales[k] = Vector4.Zero;
            }
        }
    }
}
