/*
 * Mirrors the guest's live effect list into Godot FableFx nodes, one node per guest root key. On
 * each tick with a new guest frame, _Process reads the active rows from HostBridge. Pass 1 folds
 * those rows into pooled per-key WalkEffectSnapshot records. Pass 2 retires tracked entries whose
 * effect or instances changed, then creates or refreshes a TrackedEffect for each. Attachment and
 * spline placement are resolved next, and intensity, colour and scale are pushed onto each node;
 * keys missing from the walk age out in Retire. Ticks without a new guest frame only re-place
 * moving effects from state kept on TrackedEffect, and retired nodes may linger in _retiringNodes
 * until their particles clear.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Fx;
using Peldelix.Host;
using Peldelix.Models;

namespace Peldelix.Game;

/// <summary>
/// Reads the guest's actual resolved effect nodes and puts a <see cref="FableFx"/> beside each one.
/// </summary>
public partial class GameFx : Node3D
{
    /// <summary>
    /// Config key named in the startup log line that reports whether drawing is on.
    /// </summary>
    public const string DrawSettingKey = "fx_live_effects";
    /// <summary>
    /// Read once in _Ready as a bool defaulting to false; it gates both RefreshStated and the
    /// periodic census line in Report.
    /// </summary>
    public const string ReportSettingKey = "fx_live_report";

    /// <summary>
    /// Guest game tick sampled at the start of each _Process; retire grace and the placement
    /// timeline both measure against it.
    /// </summary>
    private double _tickNow;
    private bool _draw;
    private bool _report;
    /// <summary>
    /// Set by the first walk that returns any nodes; while it stays false, the silence message
    /// prints once, when _ticks reaches SilenceTicks.
    /// </summary>
    private bool _everSawAny;
    /// <summary>
    /// Retried every tick while the guest is up, until the hook install reports success.
    /// </summary>
    private bool _weaponHookInstalled;
    private const int SilenceTicks = 600;
    private int _ticks;
    /// <summary>
    /// Largest active node count seen in any walk, printed by Report.
    /// </summary>
    private int _peakLive;
    /// <summary>
    /// Keeps the buffer-saturation warning to a single print.
    /// </summary>
    private bool _warnedSaturated;
    private const int AbsentWalksBeforeRetire = 3;
    public const bool LiveFxDefaultLoop = false;
    /// <summary>
    /// A retiring node is freed once more than this many guest ticks have passed since it retired.
    /// For example, retired at 100 and now at 123 gives 23 &gt; 22.5, so it is freed.
    /// </summary>
    public const double RetireGraceTicks = 22.5;
    /// <summary>
    /// Per placed effect in a walk, one of these two counters rises, depending on whether its key
    /// appears in the stated rows.
    /// </summary>
    public static long StatedPlacements;
    public static long WalkedPlacements;
    /// <summary>
    /// Any position or spline control whose length reaches this is treated as unusable and skipped.
    /// </summary>
    private const float MaxFxReach = 1e6f;
    /// <summary>
    /// Counts of alive nodes skipped for non-finite or out-of-reach positions, and of snapshots
    /// with an alive node but no valid root.
    /// </summary>
    public static int NonFiniteFx;
    public static int OutOfReachFx;
    public static int UnrootedFx;

    /// <summary>
    /// Set on entering the tree; cleared on exit only if it still points at this instance, so a
    /// newer GameFx is not unset.
    /// </summary>
    public static GameFx Current { get; private set; }
    public override void _EnterTree() => Current = this;
    /// <summary>
    /// Frees every node this instance created, both tracked and draining, then empties every
    /// per-walk map so nothing refers to freed nodes.
    /// </summary>
    public override void _ExitTree()
    {
        if (ReferenceEquals(Current, this)) Current = null;
        foreach (var tracked in _tracked.Values)
            if (GodotObject.IsInstanceValid(tracked.Node)) tracked.Node.QueueFree();
        _tracked.Clear();
        foreach (var (retiringNode, _) in _retiringNodes)
            if (GodotObject.IsInstanceValid(retiringNode)) retiringNode.QueueFree();
        _retiringNodes.Clear();
        // Returns any snapshots still held to the pool.
        ReleaseWalkSnapshots();
        _keyByInstance.Clear();
        _boneRoots.Clear();
        _drawnSplineByKey.Clear();
    }

    /// <summary>
    /// The effects nearest the camera. A debugging facility: names each live instance, its chosen
    /// effect, and how far it is from the eye.
    /// </summary>
    public List<string> Describe(Vector3 eye, int take)
    {
        // Keeps only valid, in-tree nodes and sorts them by distance from the eye, nearest first.
        // The bank may be null, in which case the name is left out. take must not be negative,
        // because GetRange rejects a negative count.
        var bank = FableFx.SharedBank();
        var rows = new List<(float, uint, TrackedEffect)>();
        foreach (var (key, tracked) in _tracked)
            if (GodotObject.IsInstanceValid(tracked.Node) && tracked.Node.IsInsideTree())
                rows.Add((eye.DistanceTo(tracked.Node.GlobalPosition), key, tracked));
        rows.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        var lines = new List<string>();
        foreach (var (_, key, tracked) in rows.GetRange(0, Math.Min(take, rows.Count)))
            lines.Add($"{key:X8} FX_{tracked.EffectHash:X8}{(bank?.FindByHash(tracked.EffectHash)?.Name is {Length: > 0} name ? " " + name : string.Empty)} d={eye.DistanceTo(tracked.Node.GlobalPosition):0.0} " +
                      $"at=({tracked.Node.GlobalPosition.X:0.0},{tracked.Node.GlobalPosition.Y:0.0},{tracked.Node.GlobalPosition.Z:0.0}) " +
                      $"intensity={tracked.Node.Intensity:0.000} scale={tracked.Node.SizeScale:0.00} " +
                      $"colour=({tracked.Node.StatedColour.R:0.00},{tracked.Node.StatedColour.G:0.00},{tracked.Node.StatedColour.B:0.00},{tracked.Node.StatedColour.A:0.00}) " +
                      $"alive={tracked.Node.DebugAlive} spawned={tracked.Node.DebugSpawned} surfaces={tracked.Node.DebugSurfaces}/{tracked.Node.DebugAddSurfaces}/{tracked.Node.DebugDispSurfaces} " +
                      $"built={tracked.Node.DebugBuilt} em/vis/trail/parts={tracked.Node.DebugCensus.Item1}/{tracked.Node.DebugCensus.Item2}/{tracked.Node.DebugCensus.Item3}/{tracked.Node.DebugCensus.Item4}" +
                      $"{(tracked.StatedGuestPos != Vector3.Zero ? $" guest=({tracked.StatedGuestPos.X:0.0},{tracked.StatedGuestPos.Y:0.0},{tracked.StatedGuestPos.Z:0.0})" : " guest=none")}");
        return lines;
    }

    /// <summary>How many live guest effect nodes are currently drawn.</summary>
    public int DrawnCount => _tracked.Count;

    /// <summary>
    /// How many drawn effects have a same-named particle node elsewhere in the scene (not one of ours)
    /// within <paramref name="radius"/>. Compared by effect name and position only.
    /// </summary>
    public (int, int, List<string>) DescribeLevelDoubles(float radius, int take)
    {
        // Our own tracked nodes go into a set so the scene scan below can exclude them.
        var drawn = new HashSet<FableFx>(_tracked.Count);
        foreach (var tracked in _tracked.Values)
            drawn.Add(tracked.Node);
        var levelFx = new List<FableFx>();
        // Depth-first walk of the whole scene tree with an explicit stack, collecting every other
        // FableFx that is inside the tree.
        var pending = new Stack<Node>();
        pending.Push(GetTree().Root);
        while (pending.Count != 0)
        {
            var current = pending.Pop();
            if (current is FableFx candidate && !drawn.Contains(candidate) && candidate.IsInsideTree())
                levelFx.Add(candidate);
            foreach (var child in current.GetChildren())
                pending.Push(child);
        }
        var doubles = 0;
        var lines = new List<string>();
        // Each tracked node counts as one double at most: the first level effect with the same
        // name within radius breaks the inner loop. Doubles keep being counted after take lines
        // have been listed; only the listing stops.
        foreach (var (key, tracked) in _tracked)
        {
            var node = tracked.Node;
            if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree()) continue;
            var at = node.GlobalPosition;
            foreach (var other in levelFx)
            {
                if (other.EffectName != node.EffectName || other.GlobalPosition.DistanceTo(at) > radius) continue;
                doubles++;
                if (lines.Count >= take) break;
                lines.Add($"{key:X8} {node.EffectName} at=({at.X:0.0},{at.Y:0.0},{at.Z:0.0}) level={other.Name} d={other.GlobalPosition.DistanceTo(at):0.00}");
                break;
            }
        }
        // Returns the double count, the number of non-tracked effects found, and at most take
        // description lines.
        return (doubles, levelFx.Count, lines);
    }

    /// <summary>The lights of the drawn effects nearest the eye.</summary>
    public List<string> DescribeLights(Vector3 eye, int take)
    {
        // Every light line of a node shares that node's distance, so one node's lights sort
        // together.
        var rows = new List<(float, string)>();
        foreach (var tracked in _tracked.Values)
        {
            var node = tracked.Node;
            if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree()) continue;
            foreach (var line in node.DescribeLights(eye))
                rows.Add((eye.DistanceTo(node.GlobalPosition), line));
        }
        rows.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        return rows.GetRange(0, Math.Min(take, rows.Count)).ConvertAll(row => row.Item2);
    }

    /// <summary>How many guest effect nodes the last walk read.</summary>
    public int NodesRead { get; private set; }

    private void RefreshStated()
    {
        // Rebuilt from scratch on each full walk, keyed by guest instance. It is filled only when
        // reporting is on and the host call returns nonzero.
        _stated.Clear();
        if (_report && HostBridge.GetStatedFx(_statedRows) != 0)
            foreach (var row in _statedRows)
                _stated[row.Instance] = (row.P1, row.P2, row.P3);
    }

    /// <summary>Where the guest's own live effect node currently is.</summary>
    public float[] DescribePlacement(uint instance)
    {
        // The lookup runs over tracked root keys; an untracked key or a freed node gives null. The
        // result is the Godot global position as X, Y, Z.
        if (!_tracked.TryGetValue(instance, out var tracked) || !GodotObject.IsInstanceValid(tracked.Node)) return null;
        var position = tracked.Node.GlobalPosition;
        return new[] { position.X, position.Y, position.Z };
    }

    public override void _Ready()
    {
        // Drawing is decided from config, then forced off below while the classic renderer is
        // active, so the title's own particles are not drawn twice.
        var config = Engine_PeldelixConfig.Read(out var sourcePath);
        _draw = Engine_LiveFx.Draws(config);
        _report = Engine_PeldelixConfig.Bool(config, ReportSettingKey, false);
        Engine_FxFastPaths.Configure(config);
        ConfigureSpawns(config);
        var classic = Engine_ClassicMaterial.Active;
        _draw &= !classic;
        var where = !classic
            ? $"({DrawSettingKey} in {(sourcePath.Length != 0 ? sourcePath : Engine_Title.Active.ConfigFileName)})"
            : "(classic renderer: the title's particles draw them)";
        GD.Print("[game-fx] live effect feed up; drawing is " + (_draw ? "ON" : "OFF") + " " + where);
        // The driver node is added on every _Ready, whether or not drawing is on.
        var driver = new Engine_FxDriver { Name = "FxDriver" };
        AddChild(driver);
        // Textures are prefetched only when nodes will be drawn.
        if (_draw)
            FableFx.PrefetchTextures();
    }

    private WalkEffectSnapshot GetOrRentSnapshot(uint rootKey)
    {
        // Each root key has exactly one snapshot per walk; a snapshot comes from the pool when one
        // is available and is always reset before use.
        if (_walkSnapshots.TryGetValue(rootKey, out var snapshot))
            return snapshot;

        snapshot = _snapshotPool.Count > 0 ? _snapshotPool.Pop() : new WalkEffectSnapshot();
        snapshot.Reset();
        _walkSnapshots[rootKey] = snapshot;
        return snapshot;
    }

    private void ReleaseWalkSnapshots()
    {
        // Must run before pass 1 of each walk; otherwise keys from the previous walk would keep
        // stale snapshots in _walkSnapshots.
        foreach (var snapshot in _walkSnapshots.Values)
        {
            snapshot.Reset();
            _snapshotPool.Push(snapshot);
        }

        _walkSnapshots.Clear();
    }

    private void RetireTracked(uint key, TrackedEffect tracked)
    {
        // Removing the key first lets pass 2 create a fresh entry under the same key in the same
        // walk.
        _tracked.Remove(key);
        RetireTrackedNode(tracked);
    }

    /// <summary>
    /// Retires a drawn effect: emission stops, no restart lands, and its lights are suppressed. If it
    /// still has particles to finish, the node is kept until they clear (bounded by
    /// <see cref="RetireGraceTicks"/>); otherwise it is freed at once.
    /// </summary>
    private void RetireTrackedNode(TrackedEffect tracked)
    {
        // A node that is already freed needs nothing. Otherwise emission, looping and lights are
        // switched off before deciding whether it drains or is freed at once.
        var node = tracked.Node;
        if (!GodotObject.IsInstanceValid(node))
            return;

        node.Emitting = false;
        node.Loop = false;
        node.SuppressLights = true;
        // A node drains only while it has alive particles, and only if it was not emitting or has
        // detached particles. For example, WasEmitting true, no detached particles and 5 alive
        // means it is freed at once.
        if (ShouldDrainOnRetire(tracked.WasEmitting, node.HasDetachedParticles, node.DebugAlive))
            _retiringNodes.Add((node, _tickNow));
        else
            node.QueueFree();
    }

    public override void _Process(double delta)
    {
        using var measured = Engine_FramePhases.Measure("gamefx");
        // Until the host reports an ABI version, nothing runs and _ticks does not advance.
        int? abiVersion = HostBridge.TryGetAbiVersion();
        if (abiVersion is not int) return;
        _ticks++;

        _tickNow = Engine_TickClock.GuestGameTick;
        if (!_weaponHookInstalled && HostBridge.IsGuestUp)
            _weaponHookInstalled = HostBridge.InstallWeaponAugmentHook();
        // Walks backward so RemoveAt does not skip entries. A node is dropped when it is freed,
        // has no alive particles, the tick went backwards, or the grace window has passed.
        for (var i = _retiringNodes.Count - 1; i >= 0; i--)
        {
            var (node, retiredAt) = _retiringNodes[i];
            if (!GodotObject.IsInstanceValid(node) || node.DebugAlive == 0 || _tickNow < retiredAt || _tickNow - retiredAt > RetireGraceTicks)
            {
                if (GodotObject.IsInstanceValid(node))
                    node.QueueFree();
                _retiringNodes.RemoveAt(i);
            }
        }

        // No new guest frame: only move what is already drawn.
        if (!Engine_GuestFrame.Changed && _liveFx.Count != 0)
        {
            StepIntermediateDisplayFrame();
            Report();
            return;
        }

        // Fills _liveFx from the host; the count is kept for NodesRead and the peak.
        var active = HostBridge.GetActiveFx(_liveFx);
        NodesRead = active.Count;
        if (active.Count > _peakLive) _peakLive = active.Count;
        if (active.Count != 0 && !_everSawAny)
        {
            _everSawAny = true;
            GD.Print($"[game-fx] first contact: the guest reports {active.Count} live effect node(s)");
        }
        else if (!_everSawAny && _ticks == SilenceTicks)
        {
            GD.Print("[game-fx] the guest has reported NO live effect nodes at all. Either nothing is playing, or the walk is not reading the guest's list — check the vector at 0x8349E48C and the pointer validity range in PeldelixHostGetActiveFx.");
        }
        var bank = FableFx.SharedBank();
        // Per-walk resets. _census and _unresolved are not cleared here and keep growing for the
        // whole session.
        Engine_FxRecipes.Begin();
        _seen.Clear();
        _counted.Clear();
        _spawns.BeginWalk();
        RefreshStated();
        // Which effect instances the title's own classic renderer is drawing this frame.
        var classicDrawn = Engine_ClassicMaterial.Active ? Engine_ClassicParticles.DrawnOwners : null;
        // Pass 1: fold the guest's per-node rows into per-effect snapshots.
        ReleaseWalkSnapshots();
        _keyByInstance.Clear();
        _boneRoots.Clear();
        _drawnSplineByKey.Clear();
        // Pass 1 keeps the first usable value of each field per root key, so node order in the
        // host list decides ties.
        foreach (var node in active)
        {
            // Keyed by guest handle where there is one, otherwise by instance.
            var rootKey = node.Handle != 0 ? node.Handle : node.Instance;
            // A zero instance is not mapped, so TryResolveBoneAttachedWorld cannot find it.
            if (node.Instance != 0)
                _keyByInstance[node.Instance] = rootKey;
            var rootSnapshot = GetOrRentSnapshot(rootKey);
            if (classicDrawn is { Count: > 0 } && classicDrawn.Contains(node.Instance))
                rootSnapshot.AnyGuestDrawn = true;
            // Root rows give only the placement. The first root with a finite, in-reach, nonzero
            // position wins, and later roots for the key are ignored.
            if (node.Root)
            {
                if (!rootSnapshot.HasRoot)
                {
                    // Skip a root whose position is not finite, out of reach, or zero.
                    if (node.Position.IsFinite() && node.Position.Length() < MaxFxReach && node.Position != Vector3.Zero)
                    {
                        rootSnapshot.HasRoot = true;
                        rootSnapshot.RootTransform = ToGodot(node.Position, node.Rows);
                        rootSnapshot.RootIdentity = IsExactGuestIdentityRows(node.Rows);
                        rootSnapshot.RootGuestPos = node.Position;
                    }
                }
            }
            else if (node.Alive)
            {
                if (node.Instance != 0) rootSnapshot.AliveInstances.Add(node.Instance);
                rootSnapshot.AnyEmitting |= node.Emitting;
                // The first non-zero owner/attachment of the walk wins.
                if (node.Owner != 0 && rootSnapshot.ObservedOwner == 0) rootSnapshot.ObservedOwner = node.Owner;
                if (node.Attached != 0 && rootSnapshot.ObservedAttached == 0) rootSnapshot.ObservedAttached = node.Attached;
                // Row-carried spline: for an emitter of type id 5, Scale holds the control count.
                // For example, Scale 2.6 rounds to 3 controls read from Rows[0..2], and 2.4 rounds
                // to 2.
                if (node.SplineOverride)
                {
                    var splineEffect = node.NamesEffect ? null : bank?.EmitterForType(node.NameHash);
                    if (splineEffect?.TypeId == 5 && float.IsFinite(node.Scale) && node.Scale is >= 2f and <= 3.5f &&
                        !rootSnapshot.HasStatedSpline)
                    {
                        var controls = Math.Clamp((int)MathF.Round(node.Scale), 2, 3);
                        // The spline is taken only if every control exists, is finite and is
                        // within reach; otherwise none is recorded for this node.
                        var complete = node.Rows.Length >= controls;
                        for (var i = 0; i < controls && complete; i++)
                            complete = node.Rows[i].IsFinite() && node.Rows[i].Length() < MaxFxReach;
                        if (complete)
                        {
                            for (var i = 0; i < controls; i++) rootSnapshot.StatedSpline[i] = ToGodot(node.Rows[i]);
                            rootSnapshot.HasStatedSpline = true;
                            // GuestSpline false marks a row-derived spline; only these are latched
                            // into weapon-local space in UpdateAttachedPlacements.
                            rootSnapshot.GuestSpline = false;
                            rootSnapshot.StatedSplineCount = controls;
                        }
                    }
                }
                // The guest's own spline controls, read from the host.
                if (node.SplineStated && !rootSnapshot.HasStatedSpline)
                {
                    var controls = HostBridge.GetFxSpline(node.Handle, _guestSplineRead);
                    var splineOk = controls >= 2 && controls <= rootSnapshot.StatedSpline.Length;
                    for (var i = 0; i < controls && splineOk; i++)
                        splineOk = _guestSplineRead[i].IsFinite() && _guestSplineRead[i].Length() < MaxFxReach;
                    if (splineOk)
                    {
                        for (var i = 0; i < controls; i++) rootSnapshot.StatedSpline[i] = ToGodot(_guestSplineRead[i]);
                        rootSnapshot.HasStatedSpline = true;
                        rootSnapshot.GuestSpline = true;
                        rootSnapshot.StatedSplineCount = controls;
                    }
                }
                // The first alive node that names an effect, or whose emitter has type id 0 or 9,
                // with a finite Scale in (0, 100) and a finite Fade, supplies scale and fade. Fade
                // is clamped to 0..1.
                if (!rootSnapshot.HasEmitterState &&
                    (node.NamesEffect || bank?.EmitterForType(node.NameHash) is { TypeId: 0 or 9 }) &&
                    float.IsFinite(node.Scale) && node.Scale is > 0f and < 100f &&
                    float.IsFinite(node.Fade))
                {
                    rootSnapshot.HasEmitterState = true;
                    rootSnapshot.Scale = node.Scale;
                    rootSnapshot.Fade = Math.Clamp(node.Fade, 0f, 1f);
                }
                // The effect is the name hash itself when the node names one, otherwise the bank's
                // effect for its type. If it is missing from the bank, only the drawing steps
                // below are skipped for this node; state gathered above stays.
                var splitEffect = node.NamesEffect ? node.NameHash : bank?.EffectForType(node.NameHash) ?? 0u;
                if (splitEffect == 0 || bank?.FindByHash(splitEffect) == null)
                {
                    // All unresolved hashes except this one are recorded for the report.
                    if (node.NameHash != 0x7B825CFAu)
                        _unresolved.Add(node.NameHash);
                    continue;
                }
                // Counts each root key once per walk, under the first effect that resolves for it.
                if (_counted.Add(rootKey)) _census[splitEffect] = _census.TryGetValue(splitEffect, out var count) ? count + 1 : 1;
                // The census is kept even when drawing is off.
                if (!_draw) continue;
                if (!node.Position.IsFinite() || node.Position.Length() >= MaxFxReach)
                {
                    if (node.Position.IsFinite()) OutOfReachFx++;
                    else NonFiniteFx++;
                    continue;
                }
                // The first drawable alive node fixes the effect, intensity, colour, flush and
                // saturation state; a missing stated colour becomes white.
                if (!rootSnapshot.HasAliveNode)
                {
                    rootSnapshot.HasAliveNode = true;
                    rootSnapshot.EffectHash = splitEffect;
                    rootSnapshot.Intensity = node.Intensity;
                    rootSnapshot.StatedColour = node.StatedColour ?? Colors.White;
                    rootSnapshot.StatedFlushes = node.StatedFlushes;
                    rootSnapshot.SaturationMask = node.SaturationMask;
                }
            }
        }

        // Pass 2: decide retirements before creating replacement entries.
        if (_draw)
        {
            foreach (var (key, tracked) in _walkSnapshots)
            {
                if (!tracked.HasAliveNode) continue;
                if (_tracked.TryGetValue(key, out var previous))
                {
                    if (!GodotObject.IsInstanceValid(previous.Node)) { _tracked.Remove(key); continue; }
                    var sameInstance = false;
                    // Overlap means at least one alive instance this walk was already known for
                    // the key.
                    if (previous.KnownInstances.Count > 0)
                        for (var i = 0; i < tracked.AliveInstances.Count; i++)
                            if (previous.KnownInstances.Contains(tracked.AliveInstances[i])) { sameInstance = true; break; }
                    // Recycle when the effect changed. When the buffer is not saturated, also
                    // recycle when known instances no longer overlap, or when emission resumed
                    // after a walk without it. For example, same effect and overlapping instances,
                    // was not emitting and now emitting, unsaturated: recycle; the same case
                    // saturated: keep.
                    if (ShouldRecycleTracked(previous.EffectHash, tracked.EffectHash, previous.KnownInstances.Count > 0, sameInstance, previous.WasEmitting, tracked.AnyEmitting, HostBridge.ActiveFxSaturated))
                        RetireTracked(key, previous);
                }
            }

            foreach (var (key, tracked) in _walkSnapshots)
            {
                if (!tracked.HasAliveNode) continue;
                // Without a valid root there is nothing to place; the key stays out of _seen and
                // ages toward retirement.
                if (!tracked.HasRoot) { UnrootedFx++; continue; }

                if (!_tracked.TryGetValue(key, out var fx))
                {
                    // The spawn queue may refuse new nodes this walk; the key is then neither
                    // tracked nor seen and is tried again on the next walk.
                    if (SpawnDeferred(key))
                        continue;

                    var createStarted = Stopwatch.GetTimestamp();
                    // New nodes start emitting and never loop; they are named by key everywhere
                    // except on Android.
                    var created = new FableFx { EffectName = $"FX_{tracked.EffectHash:X8}", Loop = false, Emitting = true };
                    if (!SpawnsUnnamed)
                        created.Name = $"LiveFx_{key:X8}";
                    AddChild(created);
                    Engine_SpikeNotes.Since(Engine_SpikeNotes.Kind.FxNode, createStarted);

                    fx = new TrackedEffect
                    {
                        Node = created,
                        EffectHash = tracked.EffectHash,
                        SawGuestEmitting = tracked.AnyEmitting,
                    };
                    _tracked[key] = fx;
                }

                // Snapshot state is copied onto the tracked entry each walk so intermediate frames
                // can place it without a snapshot.
                fx.EffectHash = tracked.EffectHash;
                fx.WasEmitting = tracked.AnyEmitting;
                fx.SawGuestEmitting |= tracked.AnyEmitting;
                fx.Absences = 0;
                fx.StatedGuestPos = tracked.RootGuestPos;
                fx.LastRootTransform = tracked.RootTransform;
                fx.LastRootIdentity = tracked.RootIdentity;
                // KnownInstances only grows; it is never cleared while the key stays tracked.
                foreach (var instance in tracked.AliveInstances)
                    fx.KnownInstances.Add(instance);
                fx.Owner = tracked.ObservedOwner;
                fx.Attached = GameFx.ResolveAttachedTarget(fx.Attached, tracked.ObservedOwner, tracked.ObservedAttached);
                // Drops a weapon-local latch whose target no longer matches the resolved
                // attachment.
                if (GameFx.ShouldClearWeaponSpline(fx.Attached, fx.WeaponSplineTarget))
                {
                    fx.WeaponSplineTarget = 0;
                    fx.WeaponSplineLocal = null;
                }
                // The stated spline is kept for intermediate frames; its array is reallocated only
                // when the control count changes.
                if (tracked.HasStatedSpline && tracked.StatedSplineCount >= 2)
                {
                    if (fx.LastStatedSpline == null || fx.LastStatedSpline.Length != tracked.StatedSplineCount)
                        fx.LastStatedSpline = new Vector3[tracked.StatedSplineCount];
                    Array.Copy(tracked.StatedSpline, fx.LastStatedSpline, tracked.StatedSplineCount);
                    fx.LastStatedSplineCount = tracked.StatedSplineCount;
                }
                else fx.LastStatedSplineCount = 0;
                // Only keys refreshed here count as seen for Retire.
                _seen.Add(key);
            }
        }
        // Runs even when drawing is off; it fills _boneRoots and _drawnSplineByKey, which the
        // placement pass and TryResolveBoneAttachedWorld read.
        UpdateAttachedPlacements();
        if (_draw)
        {
            foreach (var (key, tracked) in _walkSnapshots)
            {
                if (!_seen.Contains(key) || !_tracked.TryGetValue(key, out var fx)) continue;
                if (_stated.ContainsKey(key)) StatedPlacements++;
                else WalkedPlacements++;
                // Spans of fewer than two points are passed as empty, which means no spline.
                var statedWorldSpline = tracked.HasStatedSpline && tracked.StatedSplineCount >= 2
                    ? tracked.StatedSpline.AsSpan(0, tracked.StatedSplineCount) : ReadOnlySpan<Vector3>.Empty;
                var drawnWorldSpline = _drawnSplineByKey.TryGetValue(key, out var drawnWorldPts) && drawnWorldPts.Length >= 2
                    ? (ReadOnlySpan<Vector3>)drawnWorldPts : ReadOnlySpan<Vector3>.Empty;
                var hasBonePlacement = _boneRoots.TryGetValue(key, out var bonePlacement);
                ApplyNodePlacement(fx, statedWorldSpline, drawnWorldSpline, hasBonePlacement, bonePlacement, tracked.RootTransform, refreshed: true);
                var node = fx.Node;
                var nodeScale = tracked.HasEmitterState ? tracked.Scale : 1f;
                var nodeFade = tracked.HasEmitterState ? tracked.Fade : 1f;
                // True while the guest emits. It is also true if the guest has never been seen
                // emitting and the node has spawned nothing yet; once the guest has emitted and
                // stopped, it is false.
                node.Emitting = GameFx.ResolveNodeEmitting(tracked.AnyEmitting, fx.SawGuestEmitting, node.DebugSpawned);
                node.SuppressLights = false;
                node.Intensity = tracked.Intensity * nodeFade;
                node.LightFade = nodeFade;
                // Guest scale is divided by the authored scale. For example, a stated 2 with an
                // authored 0.5 gives SizeScale 4.
                node.SizeScale = nodeScale / GameFx.AuthoredScale(tracked.EffectHash);
                node.StatedColour = tracked.StatedColour;
                node.StatedFlushes = tracked.StatedFlushes;
                node.StatedSaturationMask = tracked.SaturationMask;
                // Persistent, not per-frame.
                node.GuestDrawn |= tracked.AnyGuestDrawn;
                Engine_FxRecipes.Apply(node, tracked.EffectHash, fx.Owner, fx.Attached, key);
            }
            // EndWalk closes the spawn queue's walk on both branches. Absence-based retirement
            // runs only when drawing is on.
            _spawns.EndWalk();
            Retire();
        }
        else
        {
            _spawns.EndWalk();
        }
        if (HostBridge.ActiveFxSaturated && !_warnedSaturated)
        {
            _warnedSaturated = true;
            GD.PushWarning("[game-fx] the effect walk filled its buffer (" + active.Count + " nodes) — the guest has more live particle nodes than are being read, so the newest effects are being cut. Raise HostBridge.MaxActiveFx.");
        }
        Report();
    }

    /// <summary>
    /// On frames without new guest data, only effects that can move are re-placed: those with a
    /// weapon latch, an owner or attachment, or an unsettled timeline. Placement passes refreshed
    /// false, so the timeline advances without a new observation.
    /// </summary>
    private void StepIntermediateDisplayFrame()
    {
        if (!_draw || _tracked.Count == 0) return;
        var entities = GameEntities.Current;
        // Cleared so ResolveDrawnWeaponSpline repopulates it only with splines resolved on this
        // frame.
        _drawnSplineByKey.Clear();
        foreach (var (key, tracked) in _tracked)
        {
            if (!GodotObject.IsInstanceValid(tracked.Node)) continue;
            var hasAttachment = tracked.Owner != 0 || tracked.Attached != 0;
            var needsMovingPlacement = (tracked.WeaponSplineLocal != null && tracked.WeaponSplineLocal.Length >= 2) ||
                                       hasAttachment ||
                                       tracked.Timeline is { Settled: false };
            if (!needsMovingPlacement) continue;
            var drawnSpline = entities != null && ResolveDrawnWeaponSpline(tracked, entities, key, out var drawnPts) && drawnPts is { Length: >= 2 }
                              ? (ReadOnlySpan<Vector3>)drawnPts : ReadOnlySpan<Vector3>.Empty;
            var hasBonePlacement = false;
            var bonePlacement = default((Transform3D, Transform3D, bool));
            // A bone placement is looked up only when no drawn weapon spline applies, matching the
            // priority in ApplyNodePlacement.
            if (drawnSpline.Length < 2 && hasAttachment && entities != null)
                hasBonePlacement = ResolveBoneRoot(entities, key, tracked.Owner, tracked.Attached, tracked.LastRootTransform, tracked.LastRootIdentity, out bonePlacement);
            var statedWorldSpline = tracked.LastStatedSpline != null && tracked.LastStatedSplineCount >= 2
                                    ? (ReadOnlySpan<Vector3>)tracked.LastStatedSpline.AsSpan(0, tracked.LastStatedSplineCount) : ReadOnlySpan<Vector3>.Empty;
            ApplyNodePlacement(tracked, statedWorldSpline, drawnSpline, hasBonePlacement, bonePlacement, tracked.LastRootTransform, refreshed: false);
        }
    }

    private void UpdateAttachedPlacements()
    {
        var entities = GameEntities.Current;
        if (entities == null) return;
        foreach (var (key, tracked) in _walkSnapshots)
        {
            _tracked.TryGetValue(key, out var existing);
            // An existing tracked entry's owner and attachment take precedence over the ones
            // observed in this walk.
            var owner = existing?.Owner ?? tracked.ObservedOwner;
            var attached = existing?.Attached ?? tracked.ObservedAttached;
            // Latches a row-derived world spline into the attached entity's stated local space,
            // but only when no latch exists yet for this target and control count.
            if (existing != null && attached != 0 && !tracked.GuestSpline && tracked.HasStatedSpline && tracked.StatedSplineCount >= 2 &&
                (existing.WeaponSplineLocal == null || existing.WeaponSplineTarget != attached ||
                 existing.WeaponSplineLocal.Length != tracked.StatedSplineCount) &&
                entities.TryGetStatedAndDrawnTransform(attached, out var statedTarget, out _) &&
                TryLatchLocalSpline(statedTarget, tracked.StatedSpline.AsSpan(0, tracked.StatedSplineCount), out var latched))
            {
                existing.WeaponSplineTarget = attached;
                existing.WeaponSplineLocal = latched;
            }
            if (existing != null) ResolveDrawnWeaponSpline(existing, entities, key, out _);
            // A bone placement needs both a root and an owner or attachment.
            if (!tracked.HasRoot || (owner == 0 && attached == 0)) continue;
            ResolveBoneRoot(entities, key, owner, attached, tracked.RootTransform, tracked.RootIdentity, out _);
        }
    }

    /// Re-resolve an effect's latched local spline each display frame, carrying every control by the
    /// attached entity's live drawn transform.
    private bool ResolveDrawnWeaponSpline(TrackedEffect tracked, GameEntities entities, uint rootKey, out Vector3[] drawnPts)
    {
        // Returns false and clears the latch if its target is stale. It also returns false when
        // there is no latch or the target has no transforms. Otherwise each local control is
        // carried by the target's drawn transform into the entry's reusable pool. That pool is
        // what is returned and stored in _drawnSplineByKey, so the next call overwrites it.
        drawnPts = null;
        if (GameFx.ShouldClearWeaponSpline(tracked.Attached, tracked.WeaponSplineTarget))
        {
            tracked.WeaponSplineTarget = 0;
            tracked.WeaponSplineLocal = null;
            return false;
        }
        var local = tracked.WeaponSplineLocal;
        if (local == null || local.Length < 2 || !entities.TryGetStatedAndDrawnTransform(tracked.WeaponSplineTarget, out var statedTransform, out var drawnTransform)) return false;
        if (tracked.DrawnSplinePool == null || tracked.DrawnSplinePool.Length != local.Length)
            tracked.DrawnSplinePool = new Vector3[local.Length];
        for (var i = 0; i < local.Length; i++)
            tracked.DrawnSplinePool[i] = drawnTransform * local[i];
        drawnPts = tracked.DrawnSplinePool;
        _drawnSplineByKey[rootKey] = drawnPts;
        return true;
    }

    private bool ResolveBoneRoot(GameEntities entities, uint rootKey, uint owner, uint attached, Transform3D statedFxRoot, bool unrotated,
                                 out (Transform3D Stated, Transform3D Drawn, bool Unrotated) bonePlacement)
    {
        // The effect root is converted to entity mesh space before the entity layer places it on
        // the owner or attachment.
        var statedMeshRoot = Engine_FxSystem.FxToEntityMeshTransform(statedFxRoot);
        if (entities.TryPlaceAttachedEffect(owner, attached, statedMeshRoot, out var drawn))
        {
            bonePlacement = (statedMeshRoot, drawn, unrotated);
            _boneRoots[rootKey] = bonePlacement;
            return true;
        }
        // On failure the cached placement is removed so a previous frame's bone root is not
        // reused.
        _boneRoots.Remove(rootKey);
        bonePlacement = default;
        return false;
    }

    /// Single writer for the FableFx root placement plus its optional world-space spline.
    private void ApplyNodePlacement(TrackedEffect tracked, ReadOnlySpan<Vector3> statedWorldSpline, ReadOnlySpan<Vector3> drawnWorldSpline,
                                    bool hasBonePlacement, (Transform3D Stated, Transform3D Drawn, bool Unrotated) bonePlacement,
                                    Transform3D placed, bool refreshed)
    {
        // Priority is a drawn weapon spline first (node placed at its first control with the
        // stated basis), then a bone placement, then the smoothed stated root. Both non-smoothed
        // paths drop the timeline, so smoothing restarts from rest when they stop applying.
        Transform3D nodePlaced;
        ReadOnlySpan<Vector3> worldSpline;
            if (drawnWorldSpline.Length >= 2)
            {
                tracked.Timeline = null;
                nodePlaced = new Transform3D(placed.Basis, drawnWorldSpline[0]);
                worldSpline = drawnWorldSpline;
            }
            else if (hasBonePlacement)
            {
                tracked.Timeline = null;
                // An unrotated bone placement keeps the guest identity basis and takes only the
                // drawn origin.
                nodePlaced = bonePlacement.Unrotated ? new Transform3D(GuestIdentity, bonePlacement.Drawn.Origin) : Engine_FxSystem.EntityMeshToFxTransform(bonePlacement.Drawn);
                worldSpline = statedWorldSpline;
            }
            else
            {
                nodePlaced = Smoothed(tracked, placed, refreshed);
                worldSpline = statedWorldSpline;
            }
            // Placed is written, and the update noted, only when it differs approximately from the
            // current value.
            if (!tracked.Node.Placed.IsEqualApprox(nodePlaced)) { Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.Fx); tracked.Node.Placed = nodePlaced; }
            ApplyWorldSplineOverride(tracked.Node, tracked, nodePlaced, worldSpline);
    }

    private void ApplyWorldSplineOverride(FableFx node, TrackedEffect tracked, Transform3D nodePlaced, ReadOnlySpan<Vector3> worldSpline)
    {
        // World controls are expressed in the node's local space, at most 32 of them. A
        // near-singular basis or a non-finite point returns without touching the override, so any
        // previous override stays.
        if (worldSpline.Length >= 2)
        {
            var determinant = nodePlaced.Basis.Determinant();
            if (!float.IsFinite(determinant) || Mathf.Abs(determinant) <= 0.000001f) return;
            var inverse = nodePlaced.AffineInverse();
            var count = Math.Min(worldSpline.Length, _localSplineScratch.Length);
            for (var i = 0; i < count; i++)
            {
                var local = inverse * worldSpline[i];
                if (!local.IsFinite()) return;
                _localSplineScratch[i] = local;
            }
            node.SetSplineOverride(_localSplineScratch.AsSpan(0, count));
            tracked.HasSplineOverride = true;
        }
        else if (tracked.HasSplineOverride)
        {
            node.SetSplineOverride(ReadOnlySpan<Vector3>.Empty);
            tracked.HasSplineOverride = false;
        }
    }

    private void Retire()
    {
        _deadKeys.Clear();
        // Unseen keys gain an absence. One absent walk retires normally, three when the host
        // buffer was saturated. Keys are gathered first because the dictionary cannot change while
        // it is being enumerated.
        foreach (var (key, tracked) in _tracked)
        {
            if (_seen.Contains(key)) { tracked.Absences = 0; continue; }
            if (GameFx.ShouldRetireOnAbsence(++tracked.Absences, HostBridge.ActiveFxSaturated)) _deadKeys.Add(key);
        }
        for (var i = 0; i < _deadKeys.Count; i++)
            if (_tracked.Remove(_deadKeys[i], out var retired)) RetireTrackedNode(retired);
    }

    /// <summary>The authored scale of the effect with this hash, or 1 when it has none.</summary>
    private static float AuthoredScale(uint effect)
    {
        var authored = FableFx.SharedBank()?.FindByHash(effect);
        // Zero, negative or tiny scales fall back to 1, so the SizeScale division never divides by
        // zero.
        return authored is { Scale: > 0.0001f } ? authored.Scale : 1f;
    }

    /// <summary>
    /// Replaces an owner's raw entity world transform with the bone-attached placement resolved for
    /// that owner's effect this walk, when the two are within 4 m of each other.
    /// </summary>
    public bool TryResolveBoneAttachedWorld(uint ownerInstance, Transform3D rawGroupEntityWorld, bool rawIdentityBasis, bool exactIdentity4x4, out Transform3D resolvedEntityWorld)
    {
        resolvedEntityWorld = rawGroupEntityWorld;
        // Instance to root key to bone placement; both maps are rebuilt on each full walk. An
        // exact identity 4x4 or an instance of zero is never resolved.
        if (exactIdentity4x4 || ownerInstance == 0 || !_keyByInstance.TryGetValue(ownerInstance, out var rootKey) || !_boneRoots.TryGetValue(rootKey, out var bonePlacement))
            return false;
        // 16 is 4 m squared. For example, origins 5 m apart give 25 > 16, so the raw transform
        // stays.
        if (rawGroupEntityWorld.Origin.DistanceSquaredTo(bonePlacement.Stated.Origin) > 16f)
            return false;
        resolvedEntityWorld = new Transform3D(rawIdentityBasis || bonePlacement.Unrotated ? Engine_FxSystem.EntityGuestIdentity : bonePlacement.Drawn.Basis, bonePlacement.Drawn.Origin);
        return true;
    }

    /// <summary>
    /// Exact float equality: only rows that are precisely the unit axes count as identity.
    /// </summary>
    private static bool IsExactGuestIdentityRows(Vector3[] rows)
        => rows.Length >= 3 && rows[0] == new Vector3(1f, 0f, 0f) && rows[1] == new Vector3(0f, 1f, 0f) && rows[2] == new Vector3(0f, 0f, 1f);

    /// Smooths a stated root placement through the effect's tick timeline.
    private Transform3D Smoothed(TrackedEffect tracked, Transform3D stated, bool refreshed)
    {
        var meshTransform = Engine_FxSystem.FxToEntityMeshTransform(stated);
        // Brand-new root: start a timeline at rest and show the stated transform directly.
        var timeline = tracked.Timeline;
        if (timeline is null)
        {
            timeline = new Engine_TickTimeline(false);
            timeline.Reset(_tickNow, meshTransform, 0f);
            tracked.Timeline = timeline;
            return stated;
        }

        var newest = timeline.Newest;
        // A jump of more than 4 m, or more than 8 ticks since the last record, restarts the timeline.
        if (newest.Origin.DistanceTo(meshTransform.Origin) > 4f || _tickNow > timeline.NewestTick && _tickNow - timeline.NewestTick > 8.0)
        {
            timeline.Reset(_tickNow, meshTransform, 0f);
            return stated;
        }
        // Only full walks feed new samples; intermediate frames just advance along what was
        // observed.
        if (refreshed) timeline.Observe(_tickNow, meshTransform, 0f);
        return timeline.Settled ? stated : Engine_FxSystem.EntityMeshToFxTransform(timeline.Advance(Engine_DrawnFrame.NowUsec, Engine_DrawnFrame.DrawTick));
    }

    private void Report()
    {
        // Prints every 300 ticks, and only when the number of distinct resolved effects changed.
        // The initial -1 makes the first check print even at zero.
        if (!_report || _ticks % 300 != 0 || _census.Count == _lastReportedDistinct) return;
        _lastReportedDistinct = _census.Count;
        GD.Print($"[game-fx] guest effects: {_census.Count} distinct resolved in the bank, {_unresolved.Count} distinct hashes with no bank entry, {_tracked.Count} drawn, peak {_peakLive} live node(s)");
    }

    /// <summary>
    /// The guest node's position and 0xA0 rows as a Godot transform. Missing or degenerate rows fall
    /// back to the unrotated guest identity at the node's position.
    /// </summary>
    private static Transform3D ToGodot(Vector3 position, Vector3[] rows)
    {
        // Fewer than three rows, or a zero first or third row, gives the unrotated guest identity
        // at the position.
        if (rows.Length < 3 || rows[0].IsZeroApprox() || rows[2].IsZeroApprox()) return new Transform3D(GuestIdentity, ToGodot(position));
        // Rows are taken as basis columns in the order 0, 2, 1, swapping the second and third just
        // as ToGodot swaps Y and Z for points.
        var basis = new Basis(ToGodot(rows[0]), ToGodot(rows[2]), ToGodot(rows[1]));
        var determinant = basis.Determinant();
        // A determinant within ±0.01, or one that is not finite, is treated as degenerate.
        if (!float.IsFinite(determinant) || determinant is < 0.01f and > -0.01f) return new Transform3D(GuestIdentity, ToGodot(position));
        return new Transform3D(basis, ToGodot(position));
    }

    /// <summary>An unrotated guest-identity transform at a guest-space position.</summary>
    public static Transform3D UnrotatedAt(Vector3 guestPosition)
        => new(GuestIdentity, ToGodot(guestPosition));

    /// <summary>A guest-space point in Godot world space.</summary>
    public static Vector3 GuestToGodot(Vector3 guest) => ToGodot(guest);

    /// <summary>
    /// Negates X and swaps Y and Z. For example, guest (1, 2, 3) becomes (-1, 3, 2).
    /// </summary>
    private static Vector3 ToGodot(Vector3 guest) => new(-guest.X, guest.Z, guest.Y);

    /// <summary>
    /// Admission queue for new nodes: BeginWalk and EndWalk bracket each walk, and TryAdmit is
    /// asked once per key that needs a node.
    /// </summary>
    private readonly AndroidFxSpawnQueue _spawns = new();

    public int SpawnsWaiting => _spawns.Waiting;
    public long SpawnsDeferred => _spawns.Deferred;

    // On Android new effect nodes are left unnamed.
    private static bool SpawnsUnnamed => Engine_Platform.IsAndroid;

    private void ConfigureSpawns(IReadOnlyDictionary<string, string> config)
    {
        // The admission limit comes from config and the platform.
        _spawns.Limit = AndroidFxSpawns.Resolve(config, Engine_Platform.IsAndroid);
    }

    private bool SpawnDeferred(uint key) => !_spawns.TryAdmit(key);

    /// <summary>Whether a tracked effect missing from this walk should retire now.</summary>
    public static bool ShouldRetireOnAbsence(int absences, bool activeFxSaturated) => absences >= (activeFxSaturated ? 3 : 1);

    /// <summary>Whether a retiring node still has particles to finish before it is freed.</summary>
    public static bool ShouldDrainOnRetire(bool wasEmitting, bool hasDetachedParticles, int debugAlive) => debugAlive > 0 && (!wasEmitting || hasDetachedParticles);

    /// <summary>
    /// The attachment target to keep: a reported attachment wins; without one, an owned effect has no
    /// attachment and an unowned one keeps its current target.
    /// </summary>
    public static uint ResolveAttachedTarget(uint currentAttached, uint owner, uint incomingAttached)
    {
        // A reported attachment always wins. Otherwise an owned effect drops its attachment and an
        // unowned one keeps it. For example, current 7 with owner 0 and incoming 0 gives 7; owner
        // 3 and incoming 0 gives 0.
        if (incomingAttached != 0) return incomingAttached;
        return owner == 0 ? currentAttached : 0;
    }

    public static void TrackAttachedTarget(Dictionary<uint, uint> attachedByKey, uint rootKey, uint owner, uint attached)
    {
        // Applies the same rule to a map; a zero result removes the key, so the map holds only
        // nonzero targets.
        var next = ResolveAttachedTarget(attachedByKey.TryGetValue(rootKey, out var current) ? current : 0, owner, attached);
        if (next != 0) attachedByKey[rootKey] = next;
        else attachedByKey.Remove(rootKey);
    }

    /// <summary>Whether a tracked effect must be replaced by the incoming one.</summary>
    public static bool ShouldRecycleTracked(uint trackedEffect, uint incomingEffect, bool hasKnownInstances, bool hasInstanceOverlap, bool wasEmitting, bool incomingAnyEmitting, bool bufferSaturated = false)
        => trackedEffect != incomingEffect || (!bufferSaturated && ((hasKnownInstances && !hasInstanceOverlap) || (!wasEmitting && incomingAnyEmitting)));

    public static bool ResolveNodeEmitting(bool incomingAnyEmitting, bool sawGuestEmitting, int debugSpawned)
        => incomingAnyEmitting || (!sawGuestEmitting && debugSpawned == 0);

    /// <summary>
    /// A weapon-local latch targets one exact attached instance. If the current frame does not report
    /// that exact target, the latch is stale, whether attachment moved to another instance or became
    /// zero. Drop it instead of reattaching from retained local-space controls.
    /// </summary>
    public static bool ShouldClearWeaponSpline(uint currentAttached, uint weaponSplineTarget) => weaponSplineTarget != 0 && currentAttached != weaponSplineTarget;

    /// <summary>
    /// Converts world-space spline controls into a target's local space. Returns false, writing
    /// nothing, if the transform cannot be inverted or a converted point is not finite.
    /// </summary>
    public static bool TryLatchLocalSpline(Transform3D targetStated, ReadOnlySpan<Vector3> worldPoints, out Vector3[] localPoints)
    {
        // The out array is set empty first, so it is empty on every false return. The result is a
        // new array, not shared with the inputs.
        localPoints = Array.Empty<Vector3>();
        if (worldPoints.Length < 2) return false;
        var determinant = targetStated.Basis.Determinant();
        // Same near-singular threshold as ApplyWorldSplineOverride.
        if (!float.IsFinite(determinant) || Mathf.Abs(determinant) <= 1e-6f) return false;
        var inverse = targetStated.AffineInverse();
        var local = new Vector3[worldPoints.Length];
        for (var i = 0; i < worldPoints.Length; i++)
        {
            var converted = inverse * worldPoints[i];
            if (!converted.IsFinite()) return false;
            local[i] = converted;
        }
        localPoints = local;
        return true;
    }
/// <summary>
/// Per-key state that outlives a walk; it owns one FableFx node, which is freed when the entry
/// retires or the tree exits.
/// </summary>
private sealed class TrackedEffect
    {
        public FableFx Node;
        public uint EffectHash;
        /// <summary>
        /// Copied from each walk's observed owner, which is zero when none was seen.
        /// </summary>
        public uint Owner;
        public uint Attached;
        /// <summary>
        /// WasEmitting reflects the last walk only; SawGuestEmitting stays true once any walk saw
        /// emission.
        /// </summary>
        public bool WasEmitting, SawGuestEmitting;
        /// <summary>
        /// Reset on every walk that sees the key; incremented by Retire otherwise.
        /// </summary>
        public int Absences;
        /// <summary>
        /// Every alive instance ever seen for the key; pass 2 uses it for overlap tests.
        /// </summary>
        public readonly HashSet<uint> KnownInstances = new();
        /// <summary>
        /// Root placement from the last walk, used on intermediate frames.
        /// </summary>
        public Transform3D LastRootTransform = Transform3D.Identity;
        /// <summary>
        /// Raw guest-space root position; zero means no root was read.
        /// </summary>
        public Vector3 StatedGuestPos;
        public bool LastRootIdentity;
        /// <summary>
        /// Null until the first smoothed placement, and set back to null whenever a spline or bone
        /// placement takes over.
        /// </summary>
        public Engine_TickTimeline Timeline;
        // Last stated spline, reused on intermediate display frames.
        public Vector3[] LastStatedSpline;
        public int LastStatedSplineCount;
        // Attachment-local spline latch and the pool its drawn points are written to.
        public uint WeaponSplineTarget;
        public Vector3[] WeaponSplineLocal;
        public Vector3[] DrawnSplinePool;
        public bool HasSplineOverride;
    }

    private readonly Dictionary<uint, TrackedEffect> _tracked = new();
    private readonly Dictionary<uint, WalkEffectSnapshot> _walkSnapshots = new();
    private readonly Stack<WalkEffectSnapshot> _snapshotPool = new();
    private readonly HashSet<uint> _seen = new();
    private readonly List<uint> _deadKeys = new();
    private readonly Dictionary<uint, uint> _keyByInstance = new();
    private readonly Dictionary<uint, (Transform3D Stated, Transform3D Drawn, bool Unrotated)> _boneRoots = new();
    /// <summary>
    /// Receives host spline reads; its 32 slots match StatedSpline so any accepted count fits.
    /// </summary>
    private readonly Vector3[] _guestSplineRead = new Vector3[32];
    private readonly Dictionary<uint, Vector3[]> _drawnSplineByKey = new();
    private readonly HashSet<uint> _counted = new();
    /// <summary>
    /// Shared scratch for local spline controls, reused by every node on every frame.
    /// </summary>
    private readonly Vector3[] _localSplineScratch = new Vector3[32];
    /// <summary>
    /// Per-effect count of root keys, accumulated across all walks.
    /// </summary>
    private readonly Dictionary<uint, int> _census = new();
    private readonly HashSet<uint> _unresolved = new();
    /// <summary>
    /// Nodes retired while still draining, each with the tick it retired at.
    /// </summary>
    private readonly List<(FableFx Node, double RetiredAt)> _retiringNodes = new();
    private int _lastReportedDistinct = -1;
    /// <summary>
    /// Only whether a key is present here is checked, in the placement counters.
    /// </summary>
    private readonly Dictionary<uint, (float, float, float)> _stated = new();
    private readonly List<HostBridge.GuestStatedFx> _statedRows = new();

    /// <summary>
    /// The guest identity axes passed through ToGodot in the same column order as rows: (1,0,0)
    /// gives (-1,0,0), (0,0,1) gives Up, and (0,1,0) gives Back.
    /// </summary>
    private static readonly Basis GuestIdentity = new(new Vector3(-1f, 0f, 0f), Vector3.Up, Vector3.Back);

    /// <summary>
    /// Per-walk fold of every host row sharing a root key, pooled and reused across walks.
    /// </summary>
    private sealed class WalkEffectSnapshot
    {
        public bool HasRoot, RootIdentity, HasAliveNode;
        public Transform3D RootTransform = Transform3D.Identity;
        public Vector3 RootGuestPos;
        public uint EffectHash, ObservedOwner, ObservedAttached;
        public bool AnyEmitting, AnyGuestDrawn;
        public readonly List<uint> AliveInstances = new();
        /// <summary>
        /// Fixed 32-slot buffer; StatedSplineCount says how many slots hold data this walk.
        /// </summary>
        public Vector3[] StatedSpline = new Vector3[32];
        public bool HasStatedSpline, GuestSpline;
        public int StatedSplineCount;
        // Whether Scale and Fade were read from the emitter this walk.
        public bool HasEmitterState;
        public float Scale = 1f, Fade = 1f, Intensity = 1f;
        public Color StatedColour = Colors.White;
        public uint StatedFlushes;
        public bool SaturationMask;

        /// <summary>
        /// Restores every field to its empty-walk value. StatedSpline contents are left in place,
        /// because a count of zero hides them.
        /// </summary>
        public void Reset()
        {
            HasRoot = false;
            HasAliveNode = false;
            AliveInstances.Clear();
            AnyEmitting = false;
            AnyGuestDrawn = false;
            GuestSpline = false;
            HasStatedSpline = false;
            StatedSplineCount = 0;
            HasEmitterState = false;
            Scale = 1f;
            Fade = 1f;
            Intensity = 1f;
            StatedFlushes = 0;
            SaturationMask = false;
            RootTransform = Transform3D.Identity;
            RootGuestPos = Vector3.Zero;
            RootIdentity = false;
            EffectHash = 0;
            ObservedOwner = 0;
            ObservedAttached = 0;
            StatedColour = Colors.White;
        }
    }

    /// <summary>
    /// Host rows from the latest full walk. A nonzero count is what lets frames without new guest
    /// data take the intermediate path.
    /// </summary>
    private readonly List<HostBridge.ActiveFx> _liveFx = new();
}
