/*
 * Mirrors mesh particles reported by the host bridge as MeshInstance3D children, keyed by a
 * per-particle hash read from a float buffer. Pump runs at most once per process frame. It drains
 * finished background model loads, then either only advances moving twins on a held guest frame,
 * or reads a fresh snapshot to create, dress, place, fade and retire twins. MeshOf starts model
 * loads on the thread pool and caches their results, including failures as null. A static region
 * generation, bumped by ClearRegionCaches, lets Pump drop loads started for an earlier region.
 * ObserveParticleTransform feeds each twin's tick timeline and keeps the set of moving twins that
 * AdvanceMoving interpolates between snapshots.
 */
using Godot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Peldelix.Models;
using Peldelix.Level;
using Peldelix.Host;
using Peldelix.Entities;
using Peldelix.Core;

namespace Peldelix.Fx;

/// Native twins for real level-prop models in the particle bank. Retired particles release native
/// MeshInstance3D nodes.
public partial class Engine_FxMeshTwins : Node
{
    public static Engine_FxMeshTwins Instance { get; private set; }

    /// <summary>
    /// Seen holds the _frames stamp of the last snapshot that listed this particle and drives
    /// retirement. ScaleRatio keeps the Y and Z scale relative to X, so the timeline only has to
    /// carry one scalar.
    /// </summary>
    private sealed class Particle
    {
        public required MeshInstance3D Node;
        public uint Model;
        public bool Displaces;
        public bool Attached;
        public long Seen;
        public readonly Engine_TickTimeline Timeline = new(false);
        public Vector3 ScaleRatio = Vector3.One;
    }

    private const int MaxMeshes = 512;
    /// <summary>
    /// Element 0 is the mesh count, followed by 24 floats per mesh, for 1 + 512 * 24 = 12289
    /// floats.
    /// </summary>
    private readonly float[] _buffer = new float[1 + MaxMeshes * 24];

    private readonly Dictionary<uint, Particle> _particles = new();
    /// <summary>
    /// _moving holds hashes whose timeline has not settled. _settled and _gone are reused scratch
    /// lists, so removals happen after enumeration ends.
    /// </summary>
    private readonly HashSet<uint> _moving = new();
    private readonly List<uint> _settled = new(), _gone = new();

    // Model loads can outlive a region; the generation drops results for a region we've left.
    private readonly Dictionary<uint, Mesh> _meshes = new();
    private readonly HashSet<uint> _loading = new();
    private readonly ConcurrentQueue<(long Generation, uint Model, Mesh Mesh)> _loaded = new();
    private static long _regionGeneration;
    private long _frames;
    /// <summary>
    /// Starts at ulong.MaxValue so the first Pump never matches it.
    /// </summary>
    private ulong _lastHostFrame = ulong.MaxValue;

    private static readonly StringName ClassicTint = "ps_g_StandardMaterialTintColour";
    private static readonly StringName ModernTint = "entity_tint";

    /// At least one bank frame has been bridged.
    public static bool FeedLive { get; private set; }
    /// <summary>
    /// The count of twins made visible by the last full snapshot; held frames leave it unchanged.
    /// </summary>
    public int Drawn { get; private set; }

    public override void _Ready()
    {
        Instance = this;
        Name = "FxMeshTwins";
    }

    public override void _ExitTree()
    {
        ClearInstanceCaches(freeNodes: false);
        // Only clears the static when it still points here, so a newer instance that registered in
        // its own _Ready is kept.
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    public static void ClearRegionCaches()
    {
        // Loads already in flight captured the old value and are discarded when Pump dequeues
        // them.
        Interlocked.Increment(ref _regionGeneration);
        FeedLive = false; // the next level is a fresh feed
        var twins = Instance;
        if (twins is not null && GodotObject.IsInstanceValid(twins))
            twins.ClearInstanceCaches(freeNodes: true);
    }

    private void ClearInstanceCaches(bool freeNodes)
    {
        if (freeNodes)
            foreach (var twin in _particles.Values)
                if (GodotObject.IsInstanceValid(twin.Node))
                {
                    // Detaching first takes the node out of the tree at once, because QueueFree
                    // only deletes it at the end of the frame.
                    twin.Node.GetParent()?.RemoveChild(twin.Node);
                    twin.Node.QueueFree();
                }

        // Otherwise the nodes die with their tree; only the bookkeeping is stale.
        _particles.Clear();
        _moving.Clear();
        _settled.Clear();
        _gone.Clear();
        _meshes.Clear();
        _loading.Clear();
        while (_loaded.TryDequeue(out _)) { }
        Drawn = 0;
    }

    public void Pump(Camera3D camera)
    {
        var hostFrame = Engine.GetProcessFrames();
        // A second call in the same process frame returns at once, so the bridge is read and the
        // twins advanced at most once per frame.
        if (hostFrame == _lastHostFrame) return;
        _lastHostFrame = hostFrame;
        bool arrived = false; // a model may land on a held frame too

        var generation = Interlocked.Read(ref _regionGeneration);
        while (_loaded.TryDequeue(out var load))
        {
            // The hash leaves the loading set before the generation check, so stale results still
            // clear it.
            _loading.Remove(load.Model);
            if (load.Generation != generation) continue; // finished for a region we've left
            _meshes[load.Model] = load.Mesh;                  // null = decoded to nothing once, keep it
            arrived = true;
        }

        // A newly arrived mesh forces a full read even on a held frame, so twins that were waiting
        // on it can appear. Until the first live feed, every frame reads the bridge.
        if (!Engine_GuestFrame.Changed && FeedLive && !arrived)
        {
            AdvanceMoving();
            return; // held game: only moving twins advance
        }

        // _frames is the stamp that Seen is compared against during retirement.
        _frames++;
        var got = HostBridge.GetFxMeshes(_buffer);
        FeedLive |= got >= 1;
        // The float count is truncated and clamped; a header of 600 reads only 512 entries.
        int n = got >= 1 ? Math.Min((int)_buffer[0], MaxMeshes) : 0;
        var eye = ToGuest(camera.GlobalPosition);

        int drawn = 0;
        for (int i = 0; i < n; i++)
        {
            int at = 1 + i * 24;
            // The hash and model slots carry raw bit patterns and are reinterpreted, while the
            // flags slot holds a numeric value and is converted.
            uint hash = BitConverter.SingleToUInt32Bits(_buffer[at]);
            uint model = BitConverter.SingleToUInt32Bits(_buffer[at + 1]);
            uint flags = (uint)_buffer[at + 2];
            bool displaces = (flags & 0x800u) != 0;
            var mesh = MeshOf(model);
            // A particle whose mesh is not loaded or has none is not stamped this pump, so an
            // existing twin for it is retired below.
            if (mesh is null) continue;

            if (!_particles.TryGetValue(hash, out var twin))
            {
                // TopLevel makes GlobalTransform independent of this node's own transform.
                var node = new MeshInstance3D { Name = $"FxMesh_{hash:X8}", TopLevel = true,
                    GIMode = GeometryInstance3D.GIModeEnum.Dynamic};
                AddChild(node);
                twin = new Particle { Node = node };
                _particles[hash] = twin;
            }
            twin.Seen = _frames;
            // A new twin still has a null Mesh, so it always gets dressed here.
            if (twin.Model != model || twin.Displaces != displaces || twin.Node.Mesh != mesh)
            {
                twin.Model = model;
                twin.Displaces = displaces;
                Dress(twin, mesh, flags);
            }
            // Without the classic material, displacement twins stay hidden, skip placement and are
            // not counted in drawn.
            if (displaces && !Engine_ClassicMaterial.Active)
            {
                twin.Node.Visible = false;
                continue;
            }

            // Three basis rows, each followed by its translation component.
            Vector3 Row(int y) => new(_buffer[at + 3 + y * 4], _buffer[at + 4 + y * 4], _buffer[at + 5 + y * 4]);
            // Each entry holds basis rows at +3..+5, +7..+9 and +11..+13, translations at +6, +10
            // and +14, tint at +15..+18, then scale, near, falloff and cutoff at +19..+22.
            var r0 = Row(0); var r1 = Row(1); var r2 = Row(2);
            var t = new Vector3(_buffer[at + 6], _buffer[at + 10], _buffer[at + 14]);
            Vector3 Guest(Vector3 file) => new(r0.Dot(file) + t.X, r1.Dot(file) + t.Y, r2.Dot(file) + t.Z);
            var origin = ToGodot(Guest(Vector3.Zero));
            // Each column is the Godot-space image of a model axis, found by mapping the axis
            // endpoint and subtracting the mapped origin. Model +X, +Z and -Y become the X, Y and
            // Z columns, keeping any scale or mirroring.
            var basis = new Basis(
                ToGodot(Guest(new Vector3(1, 0, 0))) - origin,
                ToGodot(Guest(new Vector3(0, 0, 1))) - origin,
                ToGodot(Guest(new Vector3(0, -1, 0))) - origin);
            twin.Node.GlobalTransform = ObserveParticleTransform(hash, twin, basis, origin);
            float scale = _buffer[at + 19], near = _buffer[at + 20], falloff = _buffer[at + 21], cutoff = _buffer[at + 22];
            // With several views, cull and fade by the nearest eye's distance.
            float nearestEye = Engine_ClassicViews.Count > 1
                ? Engine_ClassicViews.NearestEyeDistance(origin)
                : eye.DistanceTo(Guest(Vector3.Zero));
            // A cutoff of zero disables culling. With near 10 and falloff 0.1, a distance of 15
            // gives 1 - 5 * 0.1 = 0.5 of the scale, and a distance of 25 clamps to 0, which hides
            // the twin.
            if (cutoff > 0f && nearestEye > cutoff) scale = 0f; // past the cull distance
            else if (nearestEye > near && falloff != 0f)
                scale *= Math.Clamp(1f - (nearestEye - near) * falloff, 0f, 1f);
            // A zero scale only hides the twin; it keeps its node and its Seen stamp.
            bool visible = scale > 0f;
            twin.Node.Visible = visible;
            if (visible)
            {
                drawn++;
                if (displaces)
                {
                    if (Engine_ClassicMaterial.Active) Engine_ClassicDisplacement.Drawn++;
                }
                else
                {
                    // Scales below 255/256 become transparency 1 - scale, so 0.75 gives 0.25,
                    // while anything at or above that cutoff draws fully opaque.
                    twin.Node.Transparency = scale < 0.99609375f ? 1f - scale : 0f;
                    // The tint parameter name follows whichever material path is active.
                    twin.Node.SetInstanceShaderParameter(
                        Engine_ClassicMaterial.Active ? ClassicTint : ModernTint,
                        new Vector4(_buffer[at + 15], _buffer[at + 16], _buffer[at + 17], _buffer[at + 18]));
                }
            }
        }

        // Retire particles absent from this snapshot.
        _gone.Clear();
        foreach (var (hash, twin) in _particles)
            if (twin.Seen != _frames) { twin.Node.QueueFree(); _gone.Add(hash); }
        foreach (var hash in _gone)
        {
            _particles.Remove(hash);
            // Dropping the hash from _moving too keeps AdvanceMoving away from freed nodes.
            _moving.Remove(hash);
        }

        Drawn = drawn;
    }

    /// <summary>
    /// Splits the basis into unit axes and axis lengths and feeds the timeline. It returns the raw
    /// transform when the particle is degenerate or settled, and an interpolated sample otherwise.
    /// </summary>
    private Transform3D ObserveParticleTransform(uint descriptor, Particle particle, Basis basis, Vector3 origin)
    {
        float scaleX = basis.Column0.Length(), scaleY = basis.Column1.Length(), scaleZ = basis.Column2.Length();
        // A non-finite origin or a near-zero axis cannot be normalized, so the raw transform is
        // used and the twin stops interpolating.
        if (!origin.IsFinite() || scaleX < 0.00001f || scaleY < 0.00001f || scaleZ < 0.00001f)
        {
            _moving.Remove(descriptor);
            return new Transform3D(basis, origin);
        }

        var x = basis.Column0 / scaleX; var y = basis.Column1 / scaleY; var z = basis.Column2 / scaleZ;
        // A negative triple product means a mirrored basis. Flipping Z and its length gives a
        // proper rotation, and the mirror survives in the negative ratio; uniform scale 2 mirrored
        // gives a ratio of (1, 1, -1).
        if (x.Cross(y).Dot(z) < 0f) { scaleZ = -scaleZ; z = -z; }
        var transform = new Transform3D(new Basis(x, y, z).Orthonormalized(), origin);
        // Lengths of 2, 4 and -2 give (1, 2, -1), with 2 passed to the timeline as its scalar.
        particle.ScaleRatio = new Vector3(1f, scaleY / scaleX, scaleZ / scaleX);

        // A jump of more than four units or a gap of more than eight ticks restarts the timeline.
        uint gameTick = Engine_TickClock.GuestGameTick;
        if (!particle.Timeline.Empty)
        {
            var priorOrigin = particle.Timeline.Newest.Origin;
            // 16 is four units squared. The tick gap is only computed when the tick moved forward,
            // so a backward tick cannot wrap the unsigned subtraction.
            if (priorOrigin.DistanceSquaredTo(origin) > 16f ||
                gameTick > particle.Timeline.NewestTick && gameTick - particle.Timeline.NewestTick > 8)
                particle.Timeline.Reset(gameTick, transform, scaleX);
            else
                particle.Timeline.Observe(gameTick, transform, scaleX);
        }
        else particle.Timeline.Reset(gameTick, transform, scaleX);

        // A settled timeline yields the exact snapshot transform.
        if (particle.Timeline.Settled)
        {
            _moving.Remove(descriptor);
            return new Transform3D(basis, origin);
        }
        _moving.Add(descriptor);
        return SampleParticleTimeline(particle);
    }

    /// <summary>
    /// Runs on held frames and resamples each moving twin's timeline. It collects missing, freed or
    /// settled twins in _settled and removes them once enumeration ends.
    /// </summary>
    private void AdvanceMoving()
    {
        if (_moving.Count == 0) return;
        _settled.Clear();
        foreach (var descriptor in _moving)
        {
            if (!_particles.TryGetValue(descriptor, out var particle) || !GodotObject.IsInstanceValid(particle.Node))
            { _settled.Add(descriptor); continue; }
            if (particle.Timeline.Settled) { _settled.Add(descriptor); continue; }
            particle.Node.GlobalTransform = SampleParticleTimeline(particle);
            if (particle.Timeline.Settled) _settled.Add(descriptor);
        }
        foreach (var descriptor in _settled) _moving.Remove(descriptor);
    }

    private static Transform3D SampleParticleTimeline(Particle particle)
    {
        // The sample follows the drawn-frame clock rather than snapshot arrival, which lets held
        // frames keep moving.
        var sample = particle.Timeline.Advance(Engine_DrawnFrame.NowUsec, Engine_DrawnFrame.DrawTick);
        // The ratio (1, 2, -1) with a drawn scalar of 3 scales the columns by 3, 6 and -3.
        var scale = particle.ScaleRatio * particle.Timeline.DrawnScalar;
        return new Transform3D(new Basis(sample.Basis.Column0 * scale.X, sample.Basis.Column1 * scale.Y,
            sample.Basis.Column2 * scale.Z), sample.Origin);
    }

    /// <summary>
    /// Chooses among four setups from the displacement flag and the active material path.
    /// </summary>
    private void Dress(Particle particle, Mesh mesh, uint flags)
    {
        var node = particle.Node;
        node.Mesh = mesh;
        // With the classic material inactive, displacement twins get layer mask 0 and stay hidden.
        if (particle.Displaces && !Engine_ClassicMaterial.Active)
        {
            node.Visible = false;
            node.Layers = 0u;
            return;
        }
        // Without the classic material, shadow casting is on when either of the low two bits of
        // CastingOf is set.
        if (!Engine_ClassicMaterial.Active)
        {
            node.Layers = 1u;
            node.CastShadow = (Engine_ClassicShadows.CastingOf(flags) & 3) != 0
                ? GeometryInstance3D.ShadowCastingSetting.On
                : GeometryInstance3D.ShadowCastingSetting.Off;
            return;
        }
        // Classic displacement twins use only layer 26 and replace each surface material with its
        // displacement counterpart.
        if (particle.Displaces)
        {
            node.Layers = 1u << 26;
            node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
                node.SetSurfaceOverrideMaterial(surface, Engine_ClassicDisplacement.MeshMaterial(mesh.SurfaceGetMaterial(surface)));
            return;
        }
        node.Layers = 1u;
        node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        // Attached makes the lit-instance and caster registration happen once per twin, even when
        // a model change re-dresses it.
        if (!particle.Attached)
        {
            particle.Attached = true;
            Engine_ClassicLitInstances.Attach(node);
            Engine_ClassicCasters.Mark(node, Engine_ClassicShadows.CastingOf(flags), 0f);
            Engine_ClassicCasters.Register(node, true);
        }
    }

    /// <summary>
    /// Returns the cached mesh, which may be a cached null, or null while a load is pending. An
    /// unresolved path is cached as null at once. Otherwise it starts a background load, returns
    /// null now, and Pump picks up the result on a later frame.
    /// </summary>
    private Mesh MeshOf(uint hash)
    {
        if (_meshes.TryGetValue(hash, out var known)) return known;
        if (_loading.Contains(hash)) return null;
        var path = Engine_PropModelIndex.Resolve(hash);
        if (path == null) { _meshes[hash] = null; return null; }
        _loading.Add(hash);
        // The generation is captured at request time so Pump can tell results for a region that
        // has since been left.
        var gen = Interlocked.Read(ref _regionGeneration);
        _ = Task.Run(() =>
        {
            Mesh mesh = null;
            try
            {
                var mdl = Engine_BnkMeshLoader.ReadBytes(path);
                if (mdl != null)
                    mesh = Engine_MdlMesh.TryCreateMesh(mdl, path, out _, out _);
            }
            catch (Exception) { mesh = null; }
            // A mesh with no surfaces is also reported as null.
            _loaded.Enqueue((gen, hash, mesh != null && mesh.GetSurfaceCount() > 0 ? mesh : null));
        });
        return null;
    }

    /// <summary>
    /// Both conversions negate X and swap Y and Z, so each one undoes the other: (1, 2, 3) becomes
    /// (-1, 3, 2) and then back to (1, 2, 3).
    /// </summary>
    private static Vector3 ToGuest(Vector3 godot) => new(-godot.X, godot.Z, godot.Y);
    private static Vector3 ToGodot(Vector3 guest) => new(-guest.X, guest.Z, guest.Y);
}
