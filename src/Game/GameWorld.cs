/*
 * Keeps a Godot copy of the guest's world in step with the guest, once per frame. It follows which
 * level the guest reports and builds that level's node tree on a worker task. It mounts the result
 * once the guest's entities are ready and holds a load cover until props, entities, uploads, bakes
 * and pipeline warm-up have settled. It tears the region down when the guest leaves the game or
 * changes level. The same frame pass drives Godot's camera by blending the two newest guest poses
 * on a tick timeline, then drawing Mouse Look or a host-owned aim camera on top. Around this it
 * manages memory: Android retires a torn-down region over several frames and blocks the next
 * build, while elsewhere the large-object heap is compacted after loads, at teardown, at the pause
 * menu, at a deadline or past a growth high-watermark.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Peldelix.Assets;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Fx;
using Peldelix.Hero;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;
using Peldelix.Ui;
using Environment = System.Environment;

namespace Peldelix.Game;

/// <summary>
/// Owns Godot's camera, builds the guest's level when the guest enters
/// one, and tears it down when the guest leaves.
/// </summary>
public partial class GameWorld : Node3D
{
    /// <summary>
    /// Accumulates the posted Mouse Look motion. ObserveMouseLook feeds it, and DrawMouseLook turns
    /// its remainder into the ahead pose drawn over the blended guest camera.
    /// </summary>
    private readonly Engine_MouseLook _mouseLook = new();
    /// <summary>
    /// Host-side aim camera. It runs only while a mode 3 aim request with a finite head point is
    /// posted under keyboard-and-mouse input. Begin, ObserveGuest, Evaluate and End drive it from
    /// ProcessBody and EndHostAim.
    /// </summary>
    private readonly Engine_HostAimCamera _hostAimCamera = new();
    /// <summary>
    /// Last Android pause state seen by _Notification. It is kept even when no retirement exists,
    /// so the next BeginRegionRetirement starts with the right pause flag.
    /// </summary>
    private bool _applicationPaused;
    /// <summary>
    /// WorldBuildHeld as it was on the previous Android frame. A true-to-false edge lets
    /// PumpRegionRetirement drop the standing region's mesh copies exactly once per release.
    /// </summary>
    private bool _buildWasHeld;
    /// <summary>
    /// Created by each Android teardown and not cleared in this class, so RetirementStatus still
    /// reports the last retirement after it completes.
    /// </summary>
    private GameRegionRetirement? _retirement;
    /// <summary>
    /// The build task that was in flight when retirement began. Until it completes it counts as one
    /// extra active worker passed to Advance.
    /// </summary>
    private Task? _retiringBuild;
    /// <summary>
    /// Background collection started for the retirement. Its completion, or its exception, is
    /// reported to Advance on a later frame.
    /// </summary>
    private Task? _retirementCollection;
    /// <summary>
    /// Each Before/After pair works the same way: ObserveRetirementMemory writes the After fields,
    /// and BeginRegionRetirement copies them into the Before fields once per retirement.
    /// </summary>
    private long _retirementManagedBefore;
    private long _retirementManagedAfter;
    private long _retirementTextureBefore;
    private long _retirementTextureAfter;
    private long _retirementBufferBefore;
    private long _retirementBufferAfter;

    /// <summary>
    /// On Android, track whether the application is paused so region
    /// retirement can account for the time the OS kept it asleep.
    /// </summary>
    public override void _Notification(int what)
    {
        // Pause and resume only matter to retirement timing, so other platforms ignore every
        // notification.
        if (!Engine_Platform.IsAndroid)
        {
            return;
        }
        if (what != NotificationApplicationResumed
            && what != NotificationApplicationPaused)
        {
            return;
        }

        // Recorded before the retirement is told, so a retirement created later also starts with
        // the current state.
        _applicationPaused = what == NotificationApplicationPaused;
        // With no retirement the null-conditional yields null, the comparison is false and nothing
        // is logged.
        if (_retirement?.SetApplicationPaused(
                _applicationPaused,
                Time.GetTicksMsec() / 1000.0)
            == RegionRetirementWork.Failed)
        {
            GD.PrintErr(
                "[region-retirement] " + _retirement.Status.Error
                + "; next build remains blocked; relaunch the app to recover");
        }
    }

    /// <summary>
    /// Plain release memory without rebuilding fragmented large-object segments.
    /// </summary>
    private static bool CollectWithoutCompaction(long before)
    {
        // When the compaction experiment is armed, this returns false so that
        // CompactLargeObjectHeap goes on to its deferral and Compact path.
        // AndroidCompactsLargeObjects has already set CompactOnce as a side effect.
        if (AndroidCompactsLargeObjects())
        {
            return false;
        }
        // A plain full collection. Without CompactOnce set, the large-object heap is swept but its
        // segments are not moved.
        GC.Collect();
        GD.Print(
            $"[game-world] collected region-load buffers without LOH compaction: "
            + $"{before / 1_048_576.0:0} MB -> "
            + $"{GC.GetTotalMemory(false) / 1_048_576.0:0} MB live");
        // The snapshot is only printed when one exists; the pattern binds it and skips a null.
        if (LevelReads.LastCompleted is { } reads)
        {
            GD.Print($"[level-reads] release boundary; completed-build snapshot (not live bytes): {reads}");
        }
        return true;
    }

    /// <summary>
    /// Arm one aggressive compaction experiment without extending region lifetime.
    /// A deep Android sleep can turn a long explicit collection into an Activity ANR.
    /// </summary>
    private static bool AndroidCompactsLargeObjects()
    {
        bool requested;
        try
        {
            // Any exception while reading or parsing the config counts as "not requested", so a
            // broken config file cannot arm the compaction.
            requested = Engine_PeldelixConfig.Bool(
                Engine_PeldelixConfig.Read(out _),
                "android_loh_compaction",
                false);
        }
        catch (Exception)
        {
            return false;
        }
        if (!requested)
        {
            return false;
        }
        try
        {
            // CompactOnce makes the next blocking full collection compact the large-object heap,
            // and the runtime then resets the setting. Arming it here affects whichever collection
            // runs next.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            return true;
        }
        catch (PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null until the first Android teardown. Afterwards it combines the gate's status with the
    /// before/after managed, texture and buffer byte counts.
    /// </summary>
    public RegionRetirementDiagnostics? RetirementStatus =>
        _retirement is null
            ? null
            : new RegionRetirementDiagnostics(
                _retirement.Status,
                _retirementManagedBefore,
                _retirementManagedAfter,
                _retirementTextureBefore,
                _retirementTextureAfter,
                _retirementBufferBefore,
                _retirementBufferAfter);

    /// <summary>
    /// False when there is no retirement. StartBuild returns early while this is true, so no new
    /// build begins until the retirement unblocks.
    /// </summary>
    private bool RetirementBlocksBuild => _retirement?.Status.NewBuildBlocked == true;

    /// <summary>
    /// Called from TearDownRegion before any node is freed, so the "before" readings still include
    /// the standing region. The frame count is narrowed to uint to match the value
    /// PumpRegionRetirement passes.
    /// </summary>
    private void BeginRegionRetirement()
    {
        _retirement = new GameRegionRetirement(
            (uint)Godot.Engine.GetFramesDrawn(),
            Time.GetTicksMsec() / 1000.0,
            _applicationPaused);
        // Whatever build was running at teardown is captured here, because TearDownRegion clears
        // _build right afterwards.
        _retiringBuild = _build;
        ObserveRetirementMemory();
        _retirementManagedBefore = _retirementManagedAfter;
        _retirementTextureBefore = _retirementTextureAfter;
        _retirementBufferBefore = _retirementBufferAfter;
        // Keeps the cover up and tells the host a build is pending for the whole retirement;
        // PumpRegionRetirement or ReleaseRetiredFence lowers it later.
        SetWorldBuildHeld(true);
        GD.Print(
            $"[region-retirement] started: managed {_retirementManagedBefore} B, "
            + $"textures {_retirementTextureBefore} B, "
            + $"buffers {_retirementBufferBefore} B; {_standing}");
    }

    private void ReleaseRetiredFence()
    {
        // The pattern fails when there is no retirement, so a missing retirement leaves the hold
        // as it is.
        if (_retirement is { Status.NewBuildBlocked: false })
        {
            SetWorldBuildHeld(false);
        }
    }

    /// <summary>
    /// Observe the abandoned build and the retirement collections, and keep
    /// the next build blocked until the retirement reports completion.
    /// </summary>
    private bool PumpRegionRetirement()
    {
        // While the retirement blocks, this returns false on every outcome except Complete, and
        // ProcessBody then skips level following and camera driving for that frame.
        if (_retirement is { Status.NewBuildBlocked: true })
        {
            // The frame counter is narrowed to uint, then widened back to ulong for Advance and
            // RequireDeletionFrame.
            ulong frame = (uint)Godot.Engine.GetFramesDrawn();
            int workers = Engine_RegionWorkers.GlobalActive;
            // An unfinished abandoned build still counts as a worker, so a level still being built
            // keeps the retirement waiting.
            if (_retiringBuild is { IsCompleted: false })
            {
                ++workers;
            }
            else
            {
                // The worker may have stored a region and an error after TearDownRegion cleared
                // them. Freeing the region and clearing the error here keeps either from reaching
                // the next build.
                _retiringBuild = null;
                if (_builtRegion is { } spareRegion)
                {
                    _builtRegion = null;
                    spareRegion.QueueFree();
                    // The deletion frame is recorded so the retirement waits until Godot has
                    // processed this QueueFree.
                    _retirement.RequireDeletionFrame(frame);
                    GD.Print(
                        "[region-retirement] queued the abandoned worker's detached region for deletion");
                }
                _buildError = string.Empty;
            }

            // GetResult rethrows the task's exception, so a failed collection becomes the text
            // passed to Advance instead of escaping the frame.
            bool collectionComplete = _retirementCollection is { IsCompleted: true };
            string collectionFailure = string.Empty;
            if (collectionComplete)
            {
                try
                {
                    _retirementCollection!.GetAwaiter().GetResult();
                }
                catch (Exception error)
                {
                    collectionFailure =
                        "collection failed: " + error.GetType().Name + ": " + error.Message;
                }
                _retirementCollection = null;
                // Memory is measured only after a collection has finished, so each logged pass
                // shows what that pass left behind.
                ObserveRetirementMemory();
                GD.Print(
                    $"[region-retirement] pass {_retirement.Status.FinalizerPasses + 1}: "
                    + $"managed {_retirementManagedAfter} B, "
                    + $"textures {_retirementTextureAfter} B, "
                    + $"buffers {_retirementBufferAfter} B; "
                    + "renderer counters, not OS residency");
            }

            // Advance chooses the next step from the frame, the elapsed seconds, the worker count
            // and the collection outcome; only the four results handled below lead to any action
            // here.
            RegionRetirementWork work = _retirement.Advance(
                frame,
                Time.GetTicksMsec() / 1000.0,
                workers,
                collectionComplete,
                collectionFailure);
            if (work is RegionRetirementWork.ClearAndCollect
                or RegionRetirementWork.Collect)
            {
                try
                {
                    // ClearAndCollect also drops the level caches before collecting, so their
                    // buffers are unreachable by the time the background collection runs.
                    if (work == RegionRetirementWork.ClearAndCollect)
                    {
                        Engine_LevelCaches.ReleaseRegion();
                    }
                    // Compaction is attempted only on the retirement's final pass and only when
                    // Android memory release is wanted. The last check arms CompactOnce on this
                    // thread before the task starts.
                    bool compact = _retirement.NextCollectionIsLast
                        && AndroidMemoryRelease.Wanted()
                        && AndroidCompactsLargeObjects();
                    // The collection runs on the thread pool, so the main thread keeps drawing
                    // frames while the collector and finalizers work.
                    _retirementCollection = Task.Run(() =>
                    {
                        if (compact)
                        {
                            Compact(GC.GetTotalMemory(false));
                            return;
                        }
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    });
                }
                catch (Exception error)
                {
                    // Task.Run failing to start is turned into a faulted task, so the next frame
                    // reports it to Advance like any other failed collection.
                    _retirementCollection = Task.FromException(error);
                }
            }
            else if (work == RegionRetirementWork.Complete)
            {
                ObserveRetirementMemory();
                GD.Print(
                    $"[region-retirement] completed in {_retirement.Status.ElapsedSeconds:0.00}s after "
                    + $"{_retirement.Status.FinalizerPasses} pass(es): "
                    + $"managed {_retirementManagedBefore}->{_retirementManagedAfter} B, "
                    + $"textures {_retirementTextureBefore}->{_retirementTextureAfter} B, "
                    + $"buffers {_retirementBufferBefore}->{_retirementBufferAfter} B; "
                    + "unreferenced retirement measured, allocation release not guaranteed");
                // The level lookups below are made only while HostBridge.IsInGame is true.
                // Otherwise all three values stay null, and PreservePreloadHold decides from the
                // torn-down key alone.
                bool atMenus = HostBridge.IsInGame;
                HostBridge.LevelChange? change = atMenus
                    ? HostBridge.GetLevelChange() : null;
                var level = atMenus ? HostBridge.GetCurrentLevel() : null;
                // An active key counts only when the current level has a non-empty name. A waiting
                // state counts only for a full load.
                uint? active = level is { Level.Length: > 0 }
                    ? level.Value.Key : null;
                uint? waiting = change is { FullLoad: true }
                    ? change.Value.State : null;
                bool hold = GameRegionRetirement.PreservePreloadHold(
                    atMenus, active, _torndownKey, waiting);
                SetWorldBuildHeld(hold);
                GD.Print(hold
                    ? "[region-retirement] destination exists; preload hold transfers to its build"
                    : "[region-retirement] released preload hold so the guest can advance to a destination or title");
                // True on the completion frame lets ProcessBody continue in the same frame with
                // the hold already settled.
                return true;
            }
            else if (work == RegionRetirementWork.Failed)
            {
                // A failed retirement keeps NewBuildBlocked set, so this frame and later ones
                // return false and the world stays unbuilt.
                GD.PrintErr(
                    "[region-retirement] " + _retirement.Status.Error
                    + "; next build remains blocked; relaunch the app to recover");
            }
            return false;
        }
        if (Engine_Platform.IsAndroid)
        {
            // Outside retirement, Android memory release is pumped every frame with the current
            // hold state.
            AndroidMemoryRelease.PumpLoad(WorldBuildHeld);
            // On the frame the hold drops, and only when the prop hold ended before its 3600-frame
            // limit, the standing region's mesh copies are forgotten once.
            if (_buildWasHeld && !WorldBuildHeld && _region is { }
                && _propHoldFrames < PropHoldFrameLimit)
            {
                AndroidMemoryRelease.ForgetMeshCopies(_region);
            }
            _buildWasHeld = WorldBuildHeld;
        }
        return true;
    }

    private void ObserveRetirementMemory()
    {
        // The managed figure comes from the GC without forcing a collection. The texture and
        // buffer figures come from Godot's renderer monitors, which return doubles and are cast to
        // long.
        _retirementManagedAfter = GC.GetTotalMemory(false);
        _retirementTextureAfter = (long)Performance.GetMonitor(
            Performance.Monitor.RenderTextureMemUsed);
        _retirementBufferAfter = (long)Performance.GetMonitor(
            Performance.Monitor.RenderBufferMemUsed);
    }

    /// <summary>
    /// Burst magnitudes, for the probe. `Outstanding` is what is still owed
    /// to the look (fraction of the whole expected turn).
    /// </summary>
    public static double MouseLookOutstanding { get; private set; }
    /// <summary>
    /// These statics are read by other systems and probes. ObserveMouseLook, DrawMouseLook and the
    /// host aim code rewrite them each frame that drives the camera.
    /// </summary>
    public static double MouseLookOutstandingPitch { get; private set; }
    public static int MouseLookMode { get; private set; }
    public static Vector3 MouseLookPivot { get; private set; }
    public static double MouseLookAbsorbed { get; private set; }
    public static double MouseLookAbsorbedPitch { get; private set; }
    /// <summary>The manipulated hero, or 0 for an ordinary look.</summary>
    public static uint MouseLookAim { get; private set; }
    public static bool HostAimActive { get; private set; }
    public static uint HostAimObject { get; private set; }
    public static float ActiveAimFov { get; private set; }
    public static HostBridge.MouseLookState? LastMouseLook { get; private set; }

    /// <summary>
    /// Zero is never treated as an aim target, so a caller passing 0 gets false even while host aim
    /// is active.
    /// </summary>
    public static bool IsHostAiming(uint aimObject) =>
        HostAimActive && aimObject != 0 && aimObject == HostAimObject;
    public static uint MouseLookSequence { get; private set; }

    /// <summary>
    /// The pivot and rotation aiming used when the ahead point was computed —
    /// the host's ahead render applies them so the aim dot sits on the crosshair.
    /// </summary>
    private static Vector3 _aheadPivot;
    /// <summary>
    /// Identity means "no turn"; TurnAimAhead then returns points unchanged. The host aim path
    /// resets it to identity each frame.
    /// </summary>
    private static Basis _aheadTurn = Basis.Identity;

    public static Vector3 TurnAimAhead(Vector3 guest)
    {
        // Points pass through unchanged when no hero is being aimed or the last draw had no turn.
        if (MouseLookAim == 0 || _aheadTurn.IsEqualApprox(Basis.Identity))
        {
            return guest;
        }
        // Guest to Godot is (-x, z, y), and that map is its own inverse. For example, guest
        // (1,2,3) becomes Godot (-1,3,2) and converts back to (1,2,3) once the turn about
        // _aheadPivot has been applied.
        Vector3 godot = new(-guest.X, guest.Z, guest.Y);
        Vector3 turned = _aheadPivot + _aheadTurn * (godot - _aheadPivot);
        return new Vector3(-turned.X, turned.Z, turned.Y);
    }
    public static uint MouseLookFlicks { get; private set; }
    public static bool HasActiveWorld { get; private set; }

    /// <summary>
    /// True once a mounted world has streamed its props, built its entities
    /// and finished its uploads and bakes, so warm-up and settling can run.
    /// </summary>
    public static bool ReadyForWarmupAndSettle { get; private set; }
    /// <summary>
    /// These counters are written with Interlocked and read with Volatile, so other threads see
    /// current values.
    /// </summary>
    public static int ActiveWorldFrames => Volatile.Read(ref _activeWorldFrames);
    public static int SettleFrames => Volatile.Read(ref _settleFrames);

    private static int _activeWorldFrames;
    private static int _settleFrames;

    public static bool ShouldEnableSceneRendering(
        bool hasActiveWorld,
        bool coverHeld,
        bool readyForWarmupAndSettle)
    {
        // 3-D is enabled exactly when a world is active; the cover and readiness arguments do not
        // change the result. ProcessBody writes the inverse into the viewport's Disable3D.
        return hasActiveWorld;
    }

    // Cover release is the terminal warmup boundary; the settle window under
    // the cover already counts as a real gameplay update.
    public static bool ShouldEnableWorldQualityAndEffects(
        bool hasActiveWorld,
        bool coverHeld,
        bool readyForWarmupAndSettle) =>
        hasActiveWorld && (!coverHeld || readyForWarmupAndSettle);

    public static bool AreGuestEntitiesReadyForMount(
        bool worldActive,
        bool worldReady,
        bool worldActiveSupported,
        bool hasFullLoadInFlight,
        int inFlightState,
        int waitFrames,
        int waitLimit)
    {
        // Checks run in order. A reached wait limit returns true before anything else. Callers in
        // this class pass 0 and 1, so this check never fires there; FollowGuestIntoTheWorld keeps
        // its own frame limit instead.
        if (waitFrames >= waitLimit)
        {
            return true;
        }
        // A full load in flight below state 5 blocks the mount whatever the world flags say.
        if (hasFullLoadInFlight
            && inFlightState < 5)
        {
            return false;
        }
        // When the guest reports world activity, only that flag or a full load at state 5 or
        // higher counts. Example: worldActive false, worldReady true and no full load returns
        // false here, but would return true on the branch below.
        if (worldActiveSupported)
        {
            return worldActive
                || (hasFullLoadInFlight
                    && inFlightState >= 5);
        }
        return worldActive
            || worldReady
            || (hasFullLoadInFlight
                && inFlightState >= 5);
    }

    /// <summary>
    /// The mask applied at the most recent mount. ApplyDx12Skip3d compares the new mask with it so
    /// that global overrides set for a bit are undone only when that bit is dropped.
    /// </summary>
    private static Dx12Skip3dMask _appliedSkip3dMask;

    public static Dx12Skip3dMask ActiveDx12Skip3dMask => _appliedSkip3dMask;

    /// <summary>
    /// Parse a list of 3-D world parts to leave out of rendering, separated by
    /// commas, semicolons, bars or whitespace. Unknown names are ignored.
    /// </summary>
    public static Dx12Skip3dMask ParseDx12Skip3d(string raw)
    {
        // Null, empty or whitespace input yields no skipping.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Dx12Skip3dMask.None;
        }
        Dx12Skip3dMask mask = Dx12Skip3dMask.None;
        // Tokens are trimmed and lower-cased, and each match is OR-ed into the mask. Example:
        // "Terrain; SSAO|hud foo" gives Terrain|Ssao|Hud3d = 1+128+2048 = 2177; "foo" adds
        // nothing, and repeated names are harmless.
        foreach (string token in raw.Split(
                     new[] { ',', ';', '|', ' ', '\t' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            mask |= token.Trim().ToLowerInvariant() switch
            {
                "terrain" => Dx12Skip3dMask.Terrain,
                "props" => Dx12Skip3dMask.Props,
                "entities" => Dx12Skip3dMask.Entities,
                "hero" => Dx12Skip3dMask.Hero,
                "fx" => Dx12Skip3dMask.Fx,
                "environment" or "env" or "sky" => Dx12Skip3dMask.Environment,
                "skydome" => Dx12Skip3dMask.SkyDome,
                "clouds" => Dx12Skip3dMask.Clouds,
                "water" => Dx12Skip3dMask.Water,
                "reflections" or "reflection" => Dx12Skip3dMask.Reflections,
                "ssao" => Dx12Skip3dMask.Ssao,
                "sun_shadows" or "sunshadows" or "sunshadow" => Dx12Skip3dMask.SunShadows,
                "lights" or "placedlights" or "placed_lights" => Dx12Skip3dMask.Lights,
                "prepass" or "depthprepass" or "depth_prepass" => Dx12Skip3dMask.DepthPrepass,
                "hud3d" or "hud" => Dx12Skip3dMask.Hud3d,
                "all" => Dx12Skip3dMask.All,
                _ => Dx12Skip3dMask.None,
            };
        }
        return mask;
    }

    /// <summary>The environment variable wins over the config file.</summary>
    private static Dx12Skip3dMask ResolveDx12Skip3d()
    {
        // A non-blank environment value replaces the config value entirely; the two are never
        // merged.
        string? fromEnvironment = System.Environment.GetEnvironmentVariable("PELDELIX_DX12_SKIP_3D");
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            return ParseDx12Skip3d(fromEnvironment);
        }
        // With no config value the empty default parses to None.
        return ParseDx12Skip3d(Engine_PeldelixConfig.String(
            Engine_PeldelixConfig.Read(out _), "dx12_skip_3d", string.Empty));
    }

    private void ApplyDx12Skip3d(Node3D region, Dx12Skip3dMask mask)
    {
        // Each global override below is set when its bit is present and reset only when the
        // previous mask had the bit. A level mounted without a bit therefore leaves unrelated
        // overrides alone.
        Dx12Skip3dMask previous = _appliedSkip3dMask;
        _appliedSkip3dMask = mask;
        if ((mask & Dx12Skip3dMask.Ssao) != 0)
        {
            // False forces the effect off; null hands the choice back to the lighting code's own
            // settings.
            Engine_LevelLighting.SsaoOverride = false;
        }
        else if ((previous & Dx12Skip3dMask.Ssao) != 0)
        {
            Engine_LevelLighting.SsaoOverride = null;
        }
        if ((mask & Dx12Skip3dMask.SunShadows) != 0)
        {
            Engine_LevelLighting.SunShadowOverride = false;
        }
        else if ((previous & Dx12Skip3dMask.SunShadows) != 0)
        {
            Engine_LevelLighting.SunShadowOverride = null;
        }
        if ((mask & Dx12Skip3dMask.Lights) != 0)
        {
            Engine_LightShadowBudget.LightsEnabled = false;
        }
        else if ((previous & Dx12Skip3dMask.Lights) != 0)
        {
            Engine_LightShadowBudget.LightsEnabled = true;
        }
        if ((mask & Dx12Skip3dMask.DepthPrepass) != 0)
        {
            Engine_DepthPrepassMarker.Enabled = false;
        }
        else if ((previous & Dx12Skip3dMask.DepthPrepass) != 0)
        {
            Engine_DepthPrepassMarker.Enabled = true;
        }
        if ((mask & Dx12Skip3dMask.Hud3d) != 0)
        {
            Engine_HudView.Enabled = false;
            Engine_HudWorldSprites.Suppressed = true;
        }
        else if ((previous & Dx12Skip3dMask.Hud3d) != 0)
        {
            Engine_HudView.Enabled = true;
            Engine_HudWorldSprites.Suppressed = false;
        }
        // Reflections are only ever switched off here. Teardown frees them, and a later mount
        // without the bit rebuilds them through MountWaterReflections.
        if ((mask & Dx12Skip3dMask.Reflections) != 0 && _reflections is not null)
        {
            _reflections.DisableAll();
        }
        // Set on every call, so dropping the Hero bit at the next mount turns hero rendering back
        // on.
        GameEntities.SkipHeroRendering = (mask & Dx12Skip3dMask.Hero) != 0;
        if ((mask & Dx12Skip3dMask.Fx) != 0)
        {
            Engine_FxDisplacement.Current?.SetEnabled(false);
        }
        else if ((previous & Dx12Skip3dMask.Fx) != 0)
        {
            Engine_FxDisplacement.Current?.SetEnabled(true);
        }
        // Entity and effect nodes exist only when their bits were clear at mount, and
        // TearDownRegion clears both fields, so at mount these branches are usually skipped.
        if (_entities is not null)
        {
            _entities.Visible = (mask & Dx12Skip3dMask.Entities) == 0;
        }
        if (_fx is not null)
        {
            _fx.Visible = (mask & Dx12Skip3dMask.Fx) == 0;
        }
        // With no bits set, the region subtree is left untouched and nothing is logged.
        if (mask == Dx12Skip3dMask.None)
        {
            return;
        }
        ApplySkipToSubtree(region, mask);
        GD.Print($"[game-world] dx12_skip_3d active: {mask}");
    }

    private static void ApplySkipToSubtree(Node root, Dx12Skip3dMask mask)
    {
        // Only the region's direct children are matched for terrain, props, entities, water, mist
        // and environment. The recursion below exists for the parts that may be nested.
        foreach (Node child in root.GetChildren())
        {
            string name = child.Name.ToString();
            // Environment implies both the sky dome and the clouds, so "env" hides all three
            // without listing them.
            bool skyDome = (mask & (Dx12Skip3dMask.Environment | Dx12Skip3dMask.SkyDome)) != 0;
            bool clouds = (mask & (Dx12Skip3dMask.Environment | Dx12Skip3dMask.Clouds)) != 0;
            bool skip =
                ((mask & Dx12Skip3dMask.Terrain) != 0
                    && (name == "Terrain"
                        || name.StartsWith("Terrain_", StringComparison.Ordinal)
                        || name.StartsWith("AdjacentTerrain", StringComparison.Ordinal)))
                || ((mask & Dx12Skip3dMask.Props) != 0 && name == "Props")
                || ((mask & Dx12Skip3dMask.Entities) != 0 && name == "Entities")
                || ((mask & Dx12Skip3dMask.Water) != 0 && name == "Water")
                || ((mask & Dx12Skip3dMask.Fx) != 0 && name == "Mist")
                || ((mask & Dx12Skip3dMask.SunShadows) != 0 && child is DirectionalLight3D)
                || ((mask & Dx12Skip3dMask.Lights) != 0
                    && (child is OmniLight3D || child is SpotLight3D))
                || (skyDome && (name == "SkyEnvironment" || name == "Celestial"))
                || (clouds && name == "Clouds")
                || ((mask & Dx12Skip3dMask.Environment) != 0
                    && (child is WorldEnvironment
                        || child is DirectionalLight3D
                        || name == "DynamicPrecipitation"
                        || name == "DynamicCloudShadows"
                        || name == "Weather"));
            // SunShadows without Environment keeps the directional light and drops only its
            // shadows. With Environment the light is hidden by the next branch instead.
            if (skip && child is DirectionalLight3D sun
                && (mask & Dx12Skip3dMask.Environment) == 0)
            {
                // Only the sun's shadows go; the light itself stays.
                sun.ShadowEnabled = false;
            }
            else if (skip && child is Node3D node)
            {
                // Matched nodes are hidden rather than removed, so the region tree keeps its shape
                // for later lookups by name.
                node.Visible = false;
            }
            else if (skip && child is WorldEnvironment environment)
            {
                // WorldEnvironment is not a Node3D and has no Visible property, so it is disabled
                // by clearing its Environment resource.
                environment.Environment = null;
            }
            // Descent happens only when a bit that can match nested nodes is set (sun shadows,
            // lights, sky dome, clouds). A mask of only Terrain or Props stops at the first level.
            if (child.GetChildCount() > 0
                && (mask & (Dx12Skip3dMask.SunShadows | Dx12Skip3dMask.Lights
                    | Dx12Skip3dMask.SkyDome | Dx12Skip3dMask.Clouds)) != 0)
            {
                ApplySkipToSubtree(child, mask);
            }
        }
    }

    /// <summary>
    /// Under the cover, render effects wait for readiness and enough settle frames. Example: with
    /// 10 required, settleFrames 9 gives false and 10 gives true; with no cover the active world
    /// alone decides.
    /// </summary>
    public static bool ShouldRunRenderEffects(
        bool hasActiveWorld,
        bool coverHeld,
        bool readyForWarmupAndSettle,
        int settleFrames,
        int requiredSettleFrames) =>
        hasActiveWorld
        && (!coverHeld
            || (readyForWarmupAndSettle && settleFrames >= requiredSettleFrames));

    /// <summary>
    /// Guest positions farther than one million units from the guest origin are rejected by
    /// TryStatedCamera.
    /// </summary>
    private const float MaxCameraReach = 1_000_000f;
    /// <summary>
    /// Poses rejected because they were not finite, too far from the guest
    /// origin, or had no direction. A guest that hands over NaN must not
    /// move Godot's camera or corrupt its transform interpolation.
    /// </summary>
    public static int NonFiniteCameras;
    /// <summary>
    /// Frames drawn through the timeline rather than straight from the
    /// newest pose.
    /// </summary>
    public static long BlendedCameras;
    /// <summary>
    /// Frames where the line restarted at the stated pose: flagged poses, the first pose on an
    /// empty line, or jumps over 4 units.
    /// </summary>
    public static long LiveOnlyCameras;
    /// <summary>
    /// Looked up again only when missing or freed, so most frames skip GetViewport.
    /// </summary>
    private Viewport? _cachedRootViewport;
    /// <summary>
    /// The last transform and FoV actually written to Godot. ApplyCameraToGodot compares against
    /// them to skip unchanged writes.
    /// </summary>
    private Transform3D _lastCameraTransform;
    private float _lastCameraFov;

    /// <summary>
    /// The "how" codes stored in camera trace rows: carried (line advanced without a new pose),
    /// observed (new pose blended) and reset.
    /// </summary>
    public const int CameraCarried = 0, CameraObserved = 1, CameraReset = 2;
    /// <summary>
    /// Frames drawn by advancing the timeline with no new guest state.
    /// </summary>
    public static long CarriedCameras;

    /// <summary>
    /// Apply a camera to Godot, writing each property only when it changed
    /// or the camera was marked dirty.
    /// </summary>
    private void ApplyCameraToGodot(Transform3D transform, float fov)
    {
        // A dirty camera rewrites every property even when values match, which covers handoffs
        // where the title, photo mode or a teardown changed the camera behind this cache.
        if (_cameraDirty || !_lastCameraTransform.IsEqualApprox(transform))
        {
            _camera.GlobalTransform = transform;
            _lastCameraTransform = transform;
        }

        // Ignore invalid FoV without corrupting Godot's camera state.
        if (float.IsFinite(fov)
            && fov >= 1f
            && fov <= 179f)
        {
            // An out-of-range FoV leaves both the camera and the cached value unchanged, so the
            // last good FoV stays in use.
            if (_cameraDirty || !Mathf.IsEqualApprox(_lastCameraFov, fov))
            {
                _camera.Fov = fov;
                _lastCameraFov = fov;
            }
        }
        // KEEP_HEIGHT locks the vertical axis and lets horizontal FoV expand with
        // the window's aspect ratio.
        if (_cameraDirty || _lastKeepAspect != Camera3D.KeepAspectEnum.Height)
        {
            _camera.KeepAspect = Camera3D.KeepAspectEnum.Height;
            _lastKeepAspect = Camera3D.KeepAspectEnum.Height;
        }
        // Dirty lasts for exactly one application; later frames write only the properties that
        // changed.
        _cameraDirty = false;
    }

    /// <summary>
    /// -1 is not a valid KeepAspect value, so the first application always writes Height.
    /// </summary>
    private Camera3D.KeepAspectEnum _lastKeepAspect =
        (Camera3D.KeepAspectEnum)(-1);

    /// <summary>
    /// True at construction, so the first applied pose writes every property.
    /// </summary>
    private bool _cameraDirty = true;

    /// <summary>
    /// The camera, once per guest tick. Every host frame blends the two
    /// newest observations by the playhead, so the camera and the party are
    /// judged by one clock.
    /// </summary>
    private readonly Engine_TickTimeline _cameraLine = new(stillWhenUnchanged: true);

    /// <summary>
    /// Release the host's aim on every path that leaves the world; the
    /// residual mouse delta is forwarded to the guest only when asked.
    /// </summary>
    private void EndHostAim(bool forwardResidualDelta)
    {
        // Read before End clears it, so the residual delta is forwarded only when an aim was
        // actually running.
        bool wasActive = _hostAimCamera.Active || HostAimActive;
        _hostAimCamera.End();
        HostBridge.SetHostAim(false, Vector3.Zero);
        HostAimActive = false;
        HostAimObject = 0;
        ActiveAimFov = 0f;
        // The accumulated delta is taken whether or not it is forwarded, so stale aim motion never
        // leaks into the next aim or look.
        var residual = GameInput.TakeHostAimDelta();
        if (forwardResidualDelta && wasActive && residual != Vector2.Zero)
        {
            HostBridge.PostMouseLook(residual.X, residual.Y);
        }
    }

    /// <summary>
    /// Evaluates and applies the host aim pose. Extracted so the torn-read
    /// path and the aim-request path use one rule.
    /// </summary>
    private void EvaluateAndApplyHostAim(
        double delta, uint cameraTick, bool hasPair)
    {
        // Mouse motion is consumed every frame the aim camera runs, then evaluated together with
        // the guest pose already given to Begin or ObserveGuest.
        var mouse = GameInput.TakeHostAimDelta();
        _hostAimCamera.ApplyMouseDelta(mouse.X, mouse.Y);
        // The aim camera is evaluated on the shared drawn-frame clock, so it
        // moves the same way whatever the render rate.
        Transform3D drawn = _hostAimCamera.Evaluate(
            Engine_DrawnFrame.NowUsec,
            Engine_DrawnFrame.DrawTick,
            delta,
            out float fov,
            out Vector3 head);
        ActiveAimFov = fov;
        HostBridge.SetHostAim(true, head);
        // The line restarts at the aim pose, so when aim ends the guest blend starts from the pose
        // on screen rather than from stale observations.
        _cameraLine.Reset(cameraTick, drawn, fov);
        _lineDrawn = drawn;
        // Host aim draws no Mouse Look turn, so ahead points must not be rotated while it runs.
        _aheadTurn = Basis.Identity;
        BlendedCameras++;
        ApplyCameraToGodot(drawn, fov);
        SampleCameraTrace(drawn.Origin, CameraObserved, cameraTick);
        _split.Follow(_camera);
        // Shared with the guest path, so only the first drive of any kind logs and arms a draw
        // trace.
        if (!_reported)
        {
            _reported = true;
            GD.Print(
                $"[game-world] driving Godot's camera from host aim: "
                + $"pos={drawn.Origin} fov={_camera.Fov:F1}deg "
                + $"pair={(hasPair ? "yes" : "no")}");
            Engine_FramePhases.ArmDrawTrace("camera-drive", 5);
        }
    }

    /// <summary>Record the camera for the next <paramref name="frames"/> frames.</summary>
    public void BeginCameraTrace(int frames)
    {
        // A new trace discards any earlier rows. SampleCameraTrace then records one row per driven
        // frame until the count reaches zero.
        _cameraTraceRemaining = frames;
        _cameraTrace.Clear();
        _cameraTracePositions.Clear();
    }

    /// <summary>
    /// One trace sample. Playhead holds the draw tick, Newest the newest observed line tick, and
    /// Alpha the unclamped interpolation factor.
    /// </summary>
    private readonly record struct CameraTraceRow(
        ulong Usec, ulong Now, uint Tick, uint Stamp, uint Frame, int How,
        double Playhead, double Newest, double Alpha, double Margin);

    /// <summary>
    /// Parallel lists: index i in each describes the same sample, so both are cleared and appended
    /// together.
    /// </summary>
    private readonly List<CameraTraceRow> _cameraTrace = new();
    private readonly List<Vector3> _cameraTracePositions = new();

    public System.Collections.Generic.List<
        System.Collections.Generic.Dictionary<string, object>>
        CameraTraceReport()
    {
        var report = new System.Collections.Generic.List<
            System.Collections.Generic.Dictionary<string, object>>();
        // Flags are derived from alpha: above 1 is extrapolating, 1.5 or more is held. A NaN
        // alpha, recorded when the playhead was not ready, sets neither flag.
        for (int i = 0; i < _cameraTrace.Count; i++)
        {
            var row = _cameraTrace[i];
            var pos = _cameraTracePositions[i];
            report.Add(new System.Collections.Generic.Dictionary<string, object>
            {
                ["usec"] = row.Usec,
                ["now"] = row.Now,
                ["tick"] = row.Tick,
                ["stamp"] = row.Stamp,
                ["frame"] = row.Frame,
                ["how"] = row.How,
                ["playhead"] = row.Playhead,
                ["newest"] = row.Newest,
                ["alpha"] = row.Alpha,
                ["margin"] = row.Margin,
                ["extrapolated"] = row.Alpha > 1.0,
                ["held"] = row.Alpha >= 1.5,
                ["pos"] = new float[] { pos.X, pos.Y, pos.Z }
            });
        }
        return report;
    }

    private void SampleCameraTrace(Vector3 position, int how, uint stamp)
    {
        // Calls made while no trace is armed cost one comparison.
        if (_cameraTraceRemaining <= 0)
        {
            return;
        }
        --_cameraTraceRemaining;
        ulong now = Engine_DrawnFrame.NowUsec;
        var playhead = Engine_DrawnFrame.Playhead;
        _cameraTrace.Add(new CameraTraceRow(
            Time.GetTicksUsec(), now, HostBridge.SimTick, stamp,
            Engine_GuestFrame.Frame, how, Engine_DrawnFrame.DrawTick,
            _cameraLine.NewestTick,
            // The real alpha, unclamped (>1 = extrapolating, >=1.5 = held).
            playhead.Ready ? playhead.Alpha(now) : double.NaN,
            playhead.MarginTicks));
        _cameraTracePositions.Add(position);
    }

    /// <summary>
    /// Passes a per-frame streaming budget in milliseconds: 14 while the load holds and 6 after
    /// release.
    /// </summary>
    private static void SetStreamBudget(Node node, double milliseconds) =>
        Engine_PropStreamer.SetBudget(node, milliseconds);

    /// <summary>
    /// True from mount until TearDownRegion.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Key of the mounted level; FollowGuestIntoTheWorld compares it with the guest's current key
    /// to detect a level change.
    /// </summary>
    private uint _standingKey;
    /// <summary>
    /// Key of the level last taken down. The same key is not rebuilt until the guest reports a
    /// different level or leaves the game.
    /// </summary>
    private uint _torndownKey;
    private Node3D? _region;
    private Engine_WaterReflection? _reflections;
    private GameEntities? _entities;
    private GameFx? _fx;
    /// <summary>
    /// Assigned in _Ready, so it must not be used before the node enters the tree.
    /// </summary>
    private Camera3D _camera = null!;
    private GameSplitView _split = null!;
    private Func<string>? _preDrawDetailProvider;
    private bool _reported;

    private Task? _build;
    /// <summary>
    /// Written by the build worker and read on the main thread only after _build has completed.
    /// </summary>
    private Node3D? _builtRegion;
    private string _buildError = string.Empty;
    private string _buildingLevel = string.Empty;
    private System.Diagnostics.Stopwatch? _buildClock;
    private bool _announced;
    /// <summary>
    /// Frames left before retrying after a failed or discarded build; it is set to RetryFrames,
    /// which is 120.
    /// </summary>
    private int _retryDelay;
    private bool _waitingForGuest;
    private const int RetryFrames = 120;
    private bool _scenarioReported;
    /// <summary>
    /// Frames spent waiting for the guest's entities after the build finished; reports come every
    /// 300 frames and the wait gives up at 1800.
    /// </summary>
    private int _entityWaitFrames;
    private const int EntityWaitReportFrames = 300;
    private const int EntityWaitFrameLimit = 1800;

    private int _entityTicks;
    private int _entityReports;
    /// <summary>
    /// Android reports every 30 frames, at most once per level; other platforms report every 120
    /// frames, up to ten times.
    /// </summary>
    private static int EntityReportFrames => Engine_Platform.IsAndroid ? 30 : 120;
    private static int EntityReportLimit => Engine_Platform.IsAndroid ? 1 : 10;

    /// <summary>
    /// The entities node for the standing level, if it has one.
    /// </summary>
    public GameEntities? Entities => _entities;

    // The whole world runs on the reversed axes the compiled assets use, so
    // the camera goes through the same conversion.
    private static Vector3 ToGodot(Vector3 fable) =>
        GuestToGodot(fable);

    /// <summary>
    /// Guest-space -> compiled-asset-space (see <see cref="ToGodot"/>).
    /// </summary>
    public static Vector3 GuestToGodot(Vector3 fable) =>
        new(-fable.X, fable.Z, fable.Y);

    public override void _Ready()
    {
        // These are statics, so they outlive any instance and are reset when a new world node
        // enters the tree.
        HasActiveWorld = false;
        ReadyForWarmupAndSettle = false;
        System.Threading.Interlocked.Exchange(ref _activeWorldFrames, 0);
        System.Threading.Interlocked.Exchange(ref _settleFrames, 0);
        // Fable's camera FoV is vertical fov.
        _camera = new Camera3D
        {
            Name = "GuestCamera",
            Near = 0.05f,
            Far = 20_000f,
            Attributes = Engine_LevelLighting.BuildCameraAttributes(),
            Compositor = Engine_LevelLighting.BuildCompositor(),
        };
        // The camera is added and made current before anything else runs, and the depth prepass
        // marker is attached to it first.
        AddChild(_camera);
        Engine_DepthPrepassMarker.Attach(_camera);
        _camera.MakeCurrent();
        _split = new GameSplitView { Name = "SplitView" };
        AddChild(_split);
        // A frame-phase report names what the renderer was doing, not just
        // where the frame was.
        _preDrawDetailProvider = DescribePreDrawState;
        Engine_FramePhases.PreDrawDetailProvider = _preDrawDetailProvider;
        // Only one handler is registered at a time; _ExitTree unregisters it by passing null.
        Engine_RdHealth.RegisterDeviceLostHandler(OnDeviceLost);
    }

    /// <summary>
    /// Idempotent — after device loss the reflections are switched off until
    /// the next teardown and remount rebuilds them.
    /// </summary>
    private void OnDeviceLost()
    {
        // The reflections may already be freed during teardown, so validity is checked before
        // disabling.
        if (_reflections is not null && GodotObject.IsInstanceValid(_reflections))
        {
            _reflections.DisableAll();
        }
    }

    private string DescribePreDrawState()
    {
        // Builds the one-line renderer summary used in frame-phase reports. Each value falls back
        // (-1, 0 or the zero vector) when its node is missing or freed.
        Viewport root = GetViewport();
        WorldEnvironment? env = _region?.GetNodeOrNull<WorldEnvironment>("SkyEnvironment");
        bool ssaoEnabled = env?.Environment?.SsaoEnabled == true;
        bool sdfgi = env?.Environment?.SdfgiEnabled == true;
        bool sunShadow = false;
        if (_region is not null)
        {
            // Only the first directional light among the region's direct children is reported.
            foreach (Node child in _region.GetChildren())
            {
                if (child is DirectionalLight3D sun)
                {
                    sunShadow = sun.ShadowEnabled;
                    break;
                }
            }
        }
        int positionalAtlas = (root is not null && GodotObject.IsInstanceValid(root))
            ? root.PositionalShadowAtlasSize
            : -1;
        int refl = (_reflections is not null && GodotObject.IsInstanceValid(_reflections))
            ? _reflections.BodyCount
            : 0;
        Vector3 guest = (_camera is not null && GodotObject.IsInstanceValid(_camera))
            ? _camera.GlobalPosition
            : Vector3.Zero;
        return $"driver={RenderingServer.GetCurrentRenderingDriverName()} "
               + $"coverHeld={CoverHeld} worldReady={ReadyForWarmupAndSettle} "
               + $"skip3d={_appliedSkip3dMask} sunShadow={sunShadow} ssao={ssaoEnabled} "
               + $"sdfgi={sdfgi} posAtlas={positionalAtlas} "
               + $"depthMarker={Engine_DepthPrepassMarker.EffectiveVisible} "
               + $"refl={refl} placedLights="
               + $"{(Engine_LightShadowBudget.LightsEnabled ? "on" : "off")} "
               + $"cam=({guest.X:0.0},{guest.Y:0.0},{guest.Z:0.0})";
    }

    public override void _ExitTree()
    {
        // Leave like a real game exit: release the aim, the frame-phase hook,
        // the device-loss handler and the compositor, and re-enable 3-D.
        EndHostAim(false);
        _cameraDirty = true;
        _cachedRootViewport = null;
        // The hook is cleared only when it is still ours, so a provider installed later by someone
        // else survives this exit.
        if (_preDrawDetailProvider is not null
            && ReferenceEquals(Engine_FramePhases.PreDrawDetailProvider, _preDrawDetailProvider))
        {
            Engine_FramePhases.PreDrawDetailProvider = null;
        }
        _preDrawDetailProvider = null;
        Engine_RdHealth.RegisterDeviceLostHandler(null);
        Engine_LevelLighting.ReleaseCompositor(_camera, true);
        // 3-D is re-enabled because ProcessBody may have disabled it while no world was active.
        if (GetViewport() is { } viewport)
        {
            viewport.Disable3D = false;
        }
    }

    // The guest's camera line, blended, before Mouse Look is drawn onto it.
    private Transform3D _lineDrawn = Transform3D.Identity;

    /// <summary>
    /// Last level whose failure was logged, so repeated retries of the same level log its error
    /// only once.
    /// </summary>
    private string _reportedFailure = string.Empty;
    /// <summary>
    /// True from mount until the release in ReleaseWhenPropsHaveStreamed or a teardown.
    /// </summary>
    private bool _holdingForProps;
    /// <summary>
    /// Counts every held frame; reports come every 300 frames and the guest is forced free at 3600.
    /// </summary>
    private int _propHoldFrames;
    /// <summary>
    /// Consecutive ready frames; any frame that is not ready resets it to zero.
    /// </summary>
    private int _readyFrames;
    private const int ReleaseSettleFrames = 10;
    private const int PropHoldReportFrames = 300;
    private const int PropHoldFrameLimit = 3600;
    /// <summary>
    /// Streaming budget in milliseconds per frame while the cover is up. Release drops it to 6.
    /// </summary>
    private const double HeldStreamMsPerFrame = 14.0;
    // Guest steps taken while the world build holds; the freeze starts at two.
    private static int _activeHoldGuestSteps;

    /// <summary>
    /// The level now standing, as "world/level", or empty.
    /// </summary>
    private string _standing = string.Empty;

    // Where the hold began, on the Stopwatch clock.
    private static long _heldSince;

    // Seconds to defer the post-load large-object heap compaction; 0
    // compacts immediately.
    public const string DeferSecondsKey = "loh_compaction_defer_seconds";

    /// <summary>
    /// Consecutive frames with the pause menu's root active that trigger a deferred compaction.
    /// </summary>
    private const int CompactionPauseFrames = 3;
    /// <summary>
    /// Stopwatch timestamp when a deferred compaction becomes due; 0 means none is pending.
    /// </summary>
    private static long _compactionDue;
    private static int _compactionPauseFrames;

    // ---- LARGE OBJECT HEAP HIGH-WATERMARK --------------------------------
    // Trigger heap compaction whenever live LOH bytes exceed the baseline
    // captured at the last compaction by the threshold.
    private const long LohGrowthThresholdBytes = 1_073_741_824L; // 1 GiB
    /// <summary>
    /// Negative means no baseline yet. The first valid reading or compaction sets it.
    /// </summary>
    private static long _lohBaselineBytes = -1L;

    // Cheap monotonic frame counter gates the GC.GetGCMemoryInfo() call to
    // once every LohCheckIntervalFrames frames, keeping the steady-state cost
    // of this check effectively zero.
    private const int LohCheckIntervalFrames = 300;
    /// <summary>
    /// Counts eligible frames toward the next 300-frame LOH check.
    /// </summary>
    private static int _lohCheckFrameCounter;

    /// <summary>Camera samples still owed to a trace.</summary>
    private int _cameraTraceRemaining;

    /// <summary>
    /// Periodically report the guest's entities: how many have a model, how
    /// many of those resolve, which component ids the modelless ones carry,
    /// and a few unresolved examples.
    /// </summary>
    private void TraceEntities()
    {
        // The tick counter advances only while loaded. Example on Android: the 30th tick reports,
        // the count becomes 1 and later ticks return early.
        if (!_loaded || ++_entityTicks % EntityReportFrames != 0
            || _entityReports >= EntityReportLimit)
        {
            return;
        }
        var guest = HostBridge.PeekEntities(
            out uint unknown, out var unknownPlacements);
        // Nothing is reported, and no report is used up, when the guest has no entities and no
        // unknown placements.
        if (guest.Count == 0 && unknown == 0)
        {
            return;
        }
        _entityReports++;
        int withModel = 0, resolved = 0;
        var components = new Dictionary<byte, int>();
        int modellessSampled = 0;
        // Of the modelless entities, count those that are neither a light
        // (component 8) nor a composite emitter (component 20).
        bool fable3 = Engine_Title.Active == Engine_Title.Fable3;
        int modellessUnpromoted = 0;
        var unpromotedExamples = new StringBuilder();
        foreach (HostBridge.GuestEntity entity in guest)
        {
            if (entity.ModelHash == 0)
            {
                // Only the first 512 modelless entities are sampled for components. The rest are
                // still counted through guest.Count - withModel in the summary line.
                if (modellessSampled >= 512)
                {
                    continue;
                }
                modellessSampled++;
                // The component-list fetch runs for the 512-entity sample only.
                byte[] modelComponents =
                    HostBridge.GetEntityComponents(entity.Address);
                foreach (byte id in modelComponents)
                {
                    // A new id reads as 0 from TryGetValue, so the first sighting stores 1.
                    components.TryGetValue(id, out int count);
                    components[id] = count + 1;
                }
                if (fable3
                    && Array.IndexOf(modelComponents, (byte)8) < 0
                    && Array.IndexOf(modelComponents, (byte)20) < 0)
                {
                    modellessUnpromoted++;
                    unpromotedExamples.Append($"\n    0x{entity.Address:X8} "
                        + $"components=[{string.Join(",", modelComponents)}]");
                }
                continue;
            }
            withModel++;
            if (Engine_PropModelIndex.Resolve(entity.ModelHash) != null)
            {
                resolved++;
            }
        }
        // Sorted in place, largest entity count first, so the busiest unknown vtables lead the
        // line.
        Array.Sort(unknownPlacements, (a, b) => b.Entities.CompareTo(a.Entities));
        string vtables = unknownPlacements.Length == 0
            ? string.Empty
            : "  unknown vtables: " + string.Join(", ", Array.ConvertAll(
                unknownPlacements, placement => $"0x{placement.Vtable:X8}x{placement.Entities}"));
        GD.Print(
            $"[guest-entities] live={guest.Count} unknownPlacement={unknown} "
            + $"withModel={withModel} (noModel={guest.Count - withModel}) "
            + $"resolved={resolved}/{withModel}{vtables}");
        if (modellessSampled > 0)
        {
            // The component histogram is sorted by count and its top 16 ids are printed as
            // "idxcount".
            var pairs = new List<KeyValuePair<byte, int>>(components);
            pairs.Sort((a, b) => b.Value.CompareTo(a.Value));
            var head = new List<string>();
            for (int i = 0; i < pairs.Count && i < 16; i++)
            {
                head.Add($"{pairs[i].Key}x{pairs[i].Value}");
            }
            GD.Print(
                $"[guest-entities] modelless sample {modellessSampled} entity(s), "
                + $"{components.Count} distinct component id(s) — most common: "
                + string.Join(" ", head));
            if (fable3)
            {
                GD.Print(
                    $"[guest-modelless] {modellessUnpromoted} of {modellessSampled} sampled "
                    + "modelless entity(s) are neither a light (component 8) nor a composite "
                    + $"(component 20):{unpromotedExamples}");
            }
        }
        TracePoses(guest);
        // A few unresolved models, by name, so the next tool knows what to look for.
        int examined = 0;
        // A second pass over the same snapshot logs at most four entities whose model hash is set
        // but does not resolve.
        foreach (HostBridge.GuestEntity entity in guest)
        {
            if (examined >= 4 || entity.ModelHash == 0
                || Engine_PropModelIndex.Resolve(entity.ModelHash) != null)
            {
                continue;
            }
            examined++;
            GD.Print(
                $"    unresolved 0x{entity.Address:X8} "
                + $"pos={entity.Position} rot={entity.Rotation} "
                + $"model=0x{entity.ModelHash:X8} "
                + $"record=0x{entity.RecordHash:X8}");
        }
    }

    public override void _Process(double delta)
    {
        // The whole frame pass is timed under "world_process" in the frame-phase report.
        using (Engine_FramePhases.Measure("world_process"))
        {
            ProcessBody(delta);
        }
    }

    private void ProcessBody(double delta)
    {
        // Nothing runs while the host bridge reports no ABI version.
        if (HostBridge.TryGetAbiVersion() == null)
        {
            return;
        }
        // A blocking retirement ends the frame here, before level following or camera work.
        if (!PumpRegionRetirement())
        {
            return;
        }
        FollowGuestIntoTheWorld();
        // The frame counter advances only while a world is mounted; TearDownRegion and each mount
        // reset it.
        if (HasActiveWorld)
        {
            System.Threading.Interlocked.Increment(ref _activeWorldFrames);
        }
        ReleaseWhenPropsHaveStreamed();
        if (_cachedRootViewport is null
            || !GodotObject.IsInstanceValid(_cachedRootViewport))
        {
            _cachedRootViewport = GetViewport();
        }
        // Disable3D is written only when it differs, so 3-D stays on exactly while a world is
        // active.
        if (_cachedRootViewport is { } rootViewport)
        {
            bool disable3d = !ShouldEnableSceneRendering(
                HasActiveWorld,
                CoverHeld,
                ReadyForWarmupAndSettle);
            if (rootViewport.Disable3D != disable3d)
            {
                rootViewport.Disable3D = disable3d;
            }
        }
        // The freeze decision and the cover flag are refreshed each frame before any camera work.
        UpdateGuestLoadFreeze();
        Engine_ServerSyncs.LoadCoverActive = CoverHeld;
        PumpDeferredCompaction();
        PumpLohHighWatermark();
        TraceEntities();
        // When the title drives the camera itself, the guest pose is skipped for this frame and
        // the next guest pose rewrites every property.
        if (Engine_TitleGame.Active.ApplyCamera(_camera))
        {
            _cameraDirty = true;
            // The title owns this camera and has already set its transform; the
            // next guest pose must restate every property, and stale aim must
            // not blend across the handoff.
            EndHostAim(false);
            return;
        }
        // Photo mode owns the camera; aim is dropped without forwarding its residual delta.
        if (GamePhotoMode.Active)
        {
            _cameraDirty = true;
            EndHostAim(false);
            return;
        }
        // First read of the posted look; it is compared below with a second read taken after the
        // camera fetch.
        var look = HostBridge.GetMouseLook();
        var cameraPair = HostBridge.GetCameraPair();
        HostBridge.GuestCamera camera;
        // A camera pair is preferred, and its second element is the pose used; a single camera
        // serves when there is no pair.
        if (cameraPair is { } pair)
        {
            camera = pair.Item2;
        }
        else if (HostBridge.GetCamera() is { } single)
        {
            camera = single;
        }
        else
        {
            return;
        }
        // The second read of the same state. The torn check below compares its sequence with the
        // first read's.
        var aimLook = HostBridge.GetMouseLook();
        // Until the guest's camera producer has run, its camera may still be
        // default-constructed; such a pose must never reach Godot.
        if (camera.IsDefault)
        {
            return;
        }
        if (!TryStatedCamera(camera, out var stated, out float stableFov))
        {
            return;
        }
        // Every line observation, reset and trace row this frame is stamped with this guest tick.
        uint stamp = Engine_TickClock.GuestGameTick;

        // The two reads of the posted look disagree, or the second one was
        // taken mid-write: carry the line without observing a new pose.
        bool torn = look is { } first && aimLook is { } second
            && (first.Sequence != second.Sequence || (second.Sequence & 1) != 0);
        // A torn read counts as an odd sequence in the second read, or sequences that differ
        // between the two reads.
        if (torn)
        {
            MouseLookTornReads++;
            // A running aim camera keeps evaluating from its own state, so a torn read does not
            // interrupt aiming.
            if (_hostAimCamera.Active)
            {
                EvaluateAndApplyHostAim(delta, stamp, cameraPair != null);
                return;
            }
            // Posted totals are still taken from the second read so the outstanding look stays
            // current.
            if (aimLook != null)
            {
                var posted = aimLook.Value;
                _mouseLook.ObservePosted(posted.Posted, posted.PostedPitch);
            }
            // With an empty line there is nothing to carry, so the camera is left where it was.
            if (!_cameraLine.Empty)
            {
                _lineDrawn = _cameraLine.Advance(
                    Engine_DrawnFrame.NowUsec, Engine_DrawnFrame.DrawTick);
                var tornDrawn = DrawMouseLook(_lineDrawn);
                ApplyCameraToGodot(tornDrawn, _cameraLine.DrawnScalar);
                SampleCameraTrace(tornDrawn.Origin, CameraCarried, stamp);
                _split.Follow(_camera);
            }
            return;
        }
        // LastMouseLook updates only when both reads returned a state.
        if (look != null && aimLook != null)
        {
            LastMouseLook = aimLook;
        }
        bool flagged = cameraPair is { Item2.Flag: true };
        bool stateChanged = Engine_GuestFrame.Changed;
        // Host aim needs both reads, keyboard-and-mouse input, mode 3, a non-zero aim object and a
        // finite head point; anything else ends a running aim below.
        bool hostAimForCurrentRequest = look != null
            && aimLook != null
            && Engine_UiInputMode.KeyboardMouse
            && aimLook.Value.Mode == 3
            && aimLook.Value.Aim != 0
            && aimLook.Value.HasHead
            && aimLook.Value.HeadGuest.IsFinite();
        if (hostAimForCurrentRequest)
        {
            var request = aimLook!.Value;
            // The turn-about is suppressed and the outstanding look zeroed because the host aim
            // camera, not Mouse Look, owns the view while aiming.
            ObserveMouseLook(request, allowTurnAbout: false);
            MouseLookOutstanding = 0;
            MouseLookOutstandingPitch = 0;
            Vector3 head = ToGodot(request.HeadGuest);
            // Aim begins afresh when none is running or the aimed object changed; a running aim on
            // the same object only takes new guest state.
            if (!_hostAimCamera.Active
                || HostAimObject != request.Aim)
            {
                // Seam the handoff: start from the pose now on screen, discard
                // any residual delta, then take the mouse.
                Transform3D start = _cameraLine.Empty
                    ? stated : DrawMouseLook(_lineDrawn);
                _hostAimCamera.Begin(
                    start,
                    stated,
                    head,
                    stableFov,
                    request.PitchLimit,
                    request.Factor,
                    request.LookInverted,
                    stamp);
                HostAimActive = true;
                HostAimObject = request.Aim;
                GameInput.TakeHostAimDelta();
            }
            else if (stateChanged)
            {
                // Guest state is passed to the running aim camera only on frames where the guest
                // actually stepped.
                _hostAimCamera.ObserveGuest(
                    stamp,
                    stated,
                    head,
                    stableFov,
                    request.PitchLimit,
                    request.Factor,
                    request.LookInverted,
                    flagged);
            }
            if (stateChanged)
            {
                Engine_DrawnFrame.NoteRestated();
            }
            EvaluateAndApplyHostAim(delta, stamp, cameraPair != null);
            return;
        }
        // Leaving aim forwards the leftover mouse delta to the guest as ordinary look.
        if (_hostAimCamera.Active || HostAimActive)
        {
            EndHostAim(forwardResidualDelta: true);
        }
        // The FoV is published in mode 3 even without host aim, and cleared otherwise.
        ActiveAimFov = look != null && aimLook is { Mode: 3 }
            ? stableFov
            : 0f;
        if (look != null && aimLook != null)
        {
            var snapshot = aimLook.Value;
            // New guest state, or an empty line, gets a full observation that may turn the line;
            // otherwise only posted totals are updated.
            if (stateChanged || _cameraLine.Empty)
            {
                ObserveMouseLook(snapshot);
            }
            else
            {
                _mouseLook.ObservePosted(
                    snapshot.Posted,
                    snapshot.PostedPitch);
            }
        }

        // NoteRestated is called only on a guest step whose pose or FoV differs from the line's
        // newest sample, or when the line is empty.
        if ((_cameraLine.Empty || !stated.Origin.IsEqualApprox(_cameraLine.Newest.Origin)
             || !stated.Basis.IsEqualApprox(_cameraLine.Newest.Basis)
             || !Mathf.IsEqualApprox(stableFov, _cameraLine.NewestScalar))
            && stateChanged)
        {
            Engine_DrawnFrame.NoteRestated();
        }

        // Every render frame is drawn between the two newest guest poses, at
        // the playhead's clock.
        Transform3D blended = stated;
        float blendedScalar = stableFov;
        int how;
        // Three cases: no new state means carry the line; a flagged pose, an empty line or a jump
        // over 4 units means reset; anything else is observed and blended. Example: newest at
        // (0,0,0) and stated at (3,0,3) gives 18 > 16, a reset; (2,0,2) gives 8, a blend.
        if (!stateChanged && !_cameraLine.Empty)
        {
            blended = _cameraLine.Advance(
                Engine_DrawnFrame.NowUsec, Engine_DrawnFrame.DrawTick);
            blendedScalar = _cameraLine.DrawnScalar;
            CarriedCameras++;
            how = CameraCarried;
        }
        else if (flagged || _cameraLine.Empty
            || _cameraLine.Newest.Origin.DistanceSquaredTo(stated.Origin)
                > 4.0f * 4.0f)
        {
            // A flagged pose, the first pose after a gap, or a position change
            // this large is a teleport: restart rather than drag.
            _cameraLine.Reset(stamp, stated, stableFov);
            LiveOnlyCameras++;
            blended = stated;
            how = CameraReset;
        }
        else
        {
            _cameraLine.Observe(stamp, stated, stableFov);
            blended = _cameraLine.Advance(
                Engine_DrawnFrame.NowUsec, Engine_DrawnFrame.DrawTick);
            blendedScalar = _cameraLine.DrawnScalar;
            BlendedCameras++;
            how = CameraObserved;
        }
        // Kept before Mouse Look is drawn, so the torn-read path and the aim handoff restart from
        // the same blended pose.
        _lineDrawn = blended;
        // Remember the pose and turn it. Every later draw applies the same
        // turn to its blended ahead point (TurnAimAhead).
        blended = DrawMouseLook(blended);
        ApplyCameraToGodot(blended, blendedScalar);
        SampleCameraTrace(blended.Origin, how, stamp);
        _split.Follow(_camera);
        // The first guest-driven frame logs once and arms a five-frame draw trace.
        if (!_reported)
        {
            _reported = true;
            GD.Print(
                $"[game-world] driving Godot's camera from the guest: "
                + $"pos={blended.Origin} fov={_camera.Fov:F1}deg "
                + $"pair={(cameraPair == null ? "no" : "yes")}");
            Engine_FramePhases.ArmDrawTrace("camera-drive", 5);
        }
    }

    /// <summary>Reads of the posted look that disagreed with each other.</summary>
    public static long MouseLookTornReads;

    /// <summary>
    /// Observe a posted motion and, when it turns, turn the camera line
    /// about the previous pivot so the next blend starts from the pose on screen.
    /// </summary>
    private void ObserveMouseLook(HostBridge.MouseLookState look, bool allowTurnAbout = true)
    {
        // The mode and pivot are captured before Observe replaces them, because the line must turn
        // about the pivot that produced the motion now being absorbed.
        int previousMode = _mouseLook.Mode;
        var previousPivot = _mouseLook.PivotOffsets;
        var (about, adopted) = _mouseLook.Observe(
            look.Posted, look.Taken, look.Absorbed,
            look.PostedPitch, look.TakenPitch, look.AbsorbedPitch,
            look.Factor, look.Pivot, look.Mode, look.PitchLimit, look.Aim);
        // The line turns only when Observe reports a turn, a previous mode existed and the line
        // has a newest sample to anchor the rotation.
        if (allowTurnAbout
            && (about != 0 || adopted != 0)
            && previousMode != 0
            && !_cameraLine.Empty)
        {
            Transform3D anchor = _cameraLine.Newest;
            _cameraLine.TurnAbout(
                Engine_MouseLook.PivotFor(anchor, previousMode, previousPivot),
                Engine_MouseLook.Rotation(anchor, previousMode, about, adopted));
        }
        // The resulting state is published through the static properties for probes and other
        // systems.
        MouseLookMode = _mouseLook.Mode;
        MouseLookPivot = _mouseLook.PivotOffsets;
        MouseLookAbsorbed = _mouseLook.Absorbed;
        MouseLookAbsorbedPitch = _mouseLook.AbsorbedPitch;
        MouseLookFlicks = look.Flicks;
        MouseLookSequence = look.Sequence;
    }

    /// <summary>
    /// Render the drawn guest pose plus the Mouse Look remainder, and
    /// remember the ahead pivot and turn for <see cref="TurnAimAhead"/>.
    /// </summary>
    private Transform3D DrawMouseLook(Transform3D drawn)
    {
        MouseLookOutstanding = _mouseLook.Outstanding;
        var (point, turn) = _mouseLook.Ahead(drawn);
        // Outstanding pitch is published only in mode 3, clamped by the pitch limit against the
        // drawn pose.
        MouseLookOutstandingPitch = _mouseLook.Mode == 3
            ? Engine_MouseLook.BoundPitch(
                drawn,
                _mouseLook.OutstandingPitch,
                _mouseLook.PitchLimit)
            : 0;
        MouseLookAim = _mouseLook.Aim;
        // Stored so TurnAimAhead applies the same pivot and turn to ahead points the host draws
        // later in this frame.
        _aheadPivot = point;
        _aheadTurn = turn;
        return _mouseLook.DrawAhead(drawn);
    }

    /// <summary>
    /// Validate the guest's camera, then return its pose in Godot space and
    /// its vertical FoV. The basis is built from the guest's own forward and
    /// up vectors, with up made orthogonal to forward.
    /// </summary>
    internal static bool TryStatedCamera(
        HostBridge.GuestCamera camera,
        out Transform3D stated,
        out float verticalFov)
    {
        // Identity and 0 are written first, so every false return leaves defined outputs.
        stated = Transform3D.Identity;
        verticalFov = 0;
        Vector3 cameraPosition = ToGodot(camera.Position);
        Vector3 cameraForward = ToGodot(camera.Forward).Normalized();
        Vector3 cameraUp = ToGodot(camera.Up);
        // Any non-finite component, a position beyond MaxCameraReach or a zero forward rejects the
        // pose and counts it in NonFiniteCameras.
        if (!cameraPosition.IsFinite()
            || !cameraForward.IsFinite()
            || !cameraUp.IsFinite()
            || cameraPosition.Length() > MaxCameraReach
            || cameraForward.IsZeroApprox())
        {
            NonFiniteCameras++;
            return false;
        }
        // Preserve the guest's own up edge; reject it when it is parallel to forward.
        Vector3 godotForward = -cameraForward;
        // The part of up along forward is removed. Example: forward axis (0,0,1) and up (0,1,0.5)
        // give 0.5, and up becomes (0,1,0). An up parallel to forward becomes zero and is rejected
        // below.
        Vector3 godotUp = (cameraUp
            - (godotForward * cameraUp.Dot(godotForward))).Normalized();
        if (!godotUp.IsFinite() || godotUp.IsZeroApprox())
        {
            NonFiniteCameras++;
            return false;
        }
        if (!float.IsFinite(camera.VerticalFovDegrees)
            || camera.VerticalFovDegrees < 1f
            || camera.VerticalFovDegrees > 179f)
        {
            // A pose with an unusable projection must not move Godot's camera.
            NonFiniteCameras++;
            return false;
        }
        // Right is up × back. With up (0,1,0) and back (0,0,1) it is (1,0,0), giving a
        // right-handed basis whose columns are right, up and back.
        Vector3 godotRight = godotUp.Cross(godotForward);
        Basis cameraBasis = new(godotRight, godotUp, godotForward);
        stated = new Transform3D(cameraBasis, cameraPosition);
        verticalFov = camera.VerticalFovDegrees;
        return true;
    }

    /// <summary>
    /// Hold the guest's load back until the renderer has streamed the level's
    /// props, the entities are ready, uploads and bakes have finished, the
    /// pipeline has warmed and a few settled frames have been drawn — or until
    /// the frame limit, after which the guest is released anyway.
    /// </summary>
    private void ReleaseWhenPropsHaveStreamed()
    {
        // Runs once per frame while a mounted level is held; it returns early until every
        // condition holds or the frame limit is reached.
        if (!_loaded || !_holdingForProps)
        {
            return;
        }
        int built = 0, total = 0, decided = 0;
        if (_region != null)
        {
            // Progress is summed over the region's streamers: built and total props, plus pending
            // bakes or variants in decided.
            Engine_PropStreamer.SumProgress(_region, ref built, ref total,
                ref decided);
        }
        // An empty region with nothing decided counts as streamed. Example: 120 of 130 built
        // counts as still streaming, and so does 130 of 130 with one bake pending.
        bool streaming = (total > 0 && built < total) || decided > 0;
        if (_entities != null)
        {
            _entities.LoadHold = true;
        }
        // Entity readiness only gates the load when the active title states entities.
        bool twinsWaiting = Engine_TitleGame.Active.StatesEntities
            && _entities != null && !_entities.ReadyForRelease;
        // Classic loading is told whether props and entities are done, and returns the name of
        // what it still waits on, or an empty string when finished.
        string classicLoad = Engine_ClassicLoad.Pump(!streaming && !twinsWaiting);
        bool uploading = Engine_ServerSyncs.PendingUploadCount > 0;
        bool legacyBaking = Engine_LevelShadowPrebuild.IsLoadBakePending;
        bool ready = !streaming && !twinsWaiting && !uploading && !legacyBaking
                     && classicLoad.Length == 0;
        if (ready)
        {
            if (!ReadyForWarmupAndSettle)
            {
                GD.Print(
                    $"[dx12-trace] worldReady reached for {_standing} after "
                    + $"{_propHoldFrames} frames (props={built}/{total}, uploads=0)");
                Engine_FramePhases.ArmDrawTrace("warmup-ready", 2);
            }
            // Settle frames count up only across consecutive ready frames; one frame that is not
            // ready resets them to zero.
            ReadyForWarmupAndSettle = true;
            System.Threading.Interlocked.Increment(ref _settleFrames);
        }
        else
        {
            ReadyForWarmupAndSettle = false;
            System.Threading.Interlocked.Exchange(ref _settleFrames, 0);
        }
        string warmupPending = Engine_PipelineWarmup.Pump(this, ready);
        // Despite its name, true here means the hold continues: either the world is not ready or
        // warm-up still reports pending work.
        bool releaseHold = !ready || warmupPending.Length != 0;
        Engine_GiRefresh.HoldForWorldLoad = releaseHold;
        _readyFrames = ready ? _readyFrames + 1 : 0;
        // Even when everything is ready, the hold lasts until ten consecutive ready frames have
        // been drawn. Example: ready from frame 50 means release on frame 59 at the earliest.
        if (!releaseHold && _readyFrames < ReleaseSettleFrames)
        {
            releaseHold = true;
        }
        // Each milestone is marked on every held frame its condition holds, not only the first.
        if (!streaming)
        {
            Engine_LoadTimeline.Mark("props");
        }
        if (!twinsWaiting)
        {
            Engine_LoadTimeline.Mark("entities");
        }
        if (!legacyBaking)
        {
            Engine_LoadTimeline.Mark("lighting-bake");
        }
        if (ready)
        {
            Engine_LoadTimeline.Mark("world");
        }
        if (ready && warmupPending.Length == 0)
        {
            Engine_LoadTimeline.Mark("warmed");
        }
        _propHoldFrames++;
        if (releaseHold)
        {
            // Held progress is logged every 300 frames with whatever is still outstanding.
            if (_propHoldFrames % PropHoldReportFrames == 0)
            {
                string baking = legacyBaking
                    ? "lighting bake (" + Engine_LevelShadowPrebuild.LoadBakeStatus
                        + "), "
                    : string.Empty;
                GD.Print(
                    $"[game-world] still holding the guest for {_standing}: "
                    + $"{built}/{total} prop(s) streamed ({decided} bake(s) or variant(s) "
                    + "to apply), "
                    + $"{baking}classic waiting on {(classicLoad.Length != 0 ? classicLoad : "nothing")}, "
                    + (warmupPending.Length != 0 ? "pipeline warm-up waiting on "
                        + warmupPending + ", " : "")
                         + $"entities waiting on {(_entities != null ? _entities.ReleaseWait : "no feed")}, "
                    + $"{_readyFrames} settle frame(s) "
                    + $"after {_propHoldFrames} frame(s)");
            }
            // At 3600 held frames the error is logged and control falls through to the release
            // below even though loading is unfinished.
            if (_propHoldFrames >= PropHoldFrameLimit)
            {
                GD.PrintErr(
                    $"[game-world] {_standing} did not finish loading "
                    + $"({built}/{total} props, {decided} bake(s) or variant(s), "
                    + $"classic waiting on {(classicLoad.Length != 0 ? classicLoad : "nothing")}) "
                    + $"after {_propHoldFrames} frame(s) — releasing the guest "
                    + "anyway. A world that fills in late is worse than one the "
                    + "player cannot leave.");
            }
            else
            {
                return;
            }
        }
        // Release order: the GI hold, timeline, classic load and warm-up end first, then temporal
        // history is reset before the cover drops.
        _holdingForProps = false;
        Engine_GiRefresh.HoldForWorldLoad = false;
        Engine_LoadTimeline.Released();
        Engine_ClassicLoad.End();
        Engine_PipelineWarmup.End();
        _entities?.ReportLoadBuilds();
        Engine_FramePhases.ArmDrawTrace("cover-release", 3);
        // Temporal history accumulated under the cover must not blend into
        // the release frame.
        Engine_PostFxEffect.ResetHistory();
        SetWorldBuildHeld(false);
        if (_entities != null)
        {
            _entities.LoadHold = false;
        }
        if (_region != null)
        {
            // After release the streaming budget falls from 14 to 6 ms per frame.
            SetStreamBudget(_region, 6.0);
        }
        // Only a completed load logs its time. The seconds run from _heldSince, which is set when
        // the hold rose, usually at StartBuild.
        if (!releaseHold)
        {
            double forcedSeconds =
                (System.Diagnostics.Stopwatch.GetTimestamp() - _heldSince)
                / (double)System.Diagnostics.Stopwatch.Frequency;
            GD.Print(
                $"[game-world] {_standing} loaded in {forcedSeconds:0.00} s — finished "
                + "streaming its props and their bakes, compiled its classic shaders, built every entity "
                + $"mesh, reconciled its copies and drew {ReleaseSettleFrames} settled frame(s) "
                + $"after {_propHoldFrames} frame(s) — releasing the guest; "
                + (_entities?.DescribeHero() ?? "no entity feed"));
        }
        // Compaction runs once per released load, before the frame metrics are reset.
        CompactLargeObjectHeap();
        // Wall-clock metrics belong to the finished load; reset after
        // compaction so the gameplay sample starts clean.
        Engine_FramePhases.ResetMetrics();
    }

    /// <summary>Cover requested by this world while it builds or loads.</summary>
    public static bool WorldBuildHeld { get; private set; }

    /// <summary>
    /// The load cover is up while the world build holds or classic loading
    /// is still settling.
    /// </summary>
    public static bool CoverHeld =>
        WorldBuildHeld || Engine_ClassicLoad.Settling;

    // Freeze the guest's simulation while the world build holds, once the
    // guest has stepped twice or its entities have made their first walk.
    public static bool FreezeGuestForLoad { get; private set; }

    /// <summary>
    /// Count every delivered guest step while the build holds; the second
    /// step is the earliest point the freeze applies.
    /// </summary>
    private void UpdateGuestLoadFreeze()
    {
        // Outside a held build, or while the guest's world is inactive, there is no freeze and the
        // step count restarts.
        if (!WorldBuildHeld || !HostBridge.WorldIsActive())
        {
            _activeHoldGuestSteps = 0;
            FreezeGuestForLoad = false;
            return;
        }
        // A mounted level that has already been released is never frozen, even if the hold is
        // still up.
        if (_loaded && !_holdingForProps)
        {
            FreezeGuestForLoad = false;
            return;
        }
        if (Engine_GuestFrame.Changed)
        {
            _activeHoldGuestSteps++;
        }
        // Example: the first guest step under the hold leaves the guest running; the second
        // freezes it, unless the entities' first walk has already done so.
        FreezeGuestForLoad = _activeHoldGuestSteps >= 2
            || (_entities != null && _entities.HasInitialWalk);
    }

    private static void SetWorldBuildHeld(bool held)
    {
        // Only the false-to-true edge records the start time, resets the steps and runs pending
        // deferred compaction behind the cover.
        if (held && !WorldBuildHeld)
        {
            _heldSince = System.Diagnostics.Stopwatch.GetTimestamp();
            _activeHoldGuestSteps = 0;
            Engine_GiRefresh.HoldForWorldLoad = true;
            // The hold is the one point where the player is certain they are
            // waiting: do the deferred heap work now, behind a cover.
            RunDeferredCompaction("the next load");
        }
        // Every false call clears the freeze, the GI hold and the frozen time base, even when the
        // hold was already down.
        if (!held)
        {
            _activeHoldGuestSteps = 0;
            FreezeGuestForLoad = false;
            Engine_GiRefresh.HoldForWorldLoad = false;
            HostBridge.SetTimeBaseFrozen(false);
        }
        // The flag is stored before CoverHeld is read, so the server-sync cover reflects the new
        // state.
        WorldBuildHeld = held;
        Engine_ServerSyncs.LoadCoverActive = CoverHeld;
        HostBridge.SetWorldBuildPending(held);
    }

    /// <summary>
    /// After a load, compact the large-object heap — immediately, or deferred
    /// to the first pause menu, the next load or a deadline. Android only
    /// collects, unless its compaction experiment is armed.
    /// </summary>
    private static void CompactLargeObjectHeap()
    {
        long before = GC.GetTotalMemory(forceFullCollection: false);
        // On Android a plain collection replaces compaction, unless the compaction experiment is
        // armed.
        if (Engine_Platform.IsAndroid
            && CollectWithoutCompaction(before))
        {
            return;
        }
        int seconds = DeferSeconds();
        // Example: 30 seconds sets the deadline 30 × Frequency ticks ahead and resets the
        // pause-menu counter; 0 compacts immediately.
        if (seconds > 0)
        {
            _compactionDue = System.Diagnostics.Stopwatch.GetTimestamp()
                + seconds * System.Diagnostics.Stopwatch.Frequency;
            _compactionPauseFrames = 0;
            GD.Print(
                $"[game-world] large-object heap compaction deferred: at the "
                + $"first pause menu, the next load, or in {seconds} s "
                + $"({before / 1048576.0:0} MB live)");
            return;
        }
        Compact(before);
    }

    /// <summary>The region is gone: compact now.</summary>
    private static void CompactImmediateOnTeardown()
    {
        long before = GC.GetTotalMemory(forceFullCollection: false);
        // Any pending deferral is dropped because this compaction supersedes it.
        _compactionDue = 0;
        Compact(before);
    }

    /// <summary>Seconds to defer compaction, read once per load.</summary>
    private static int DeferSeconds()
    {
        try
        {
            // Negative config values clamp to 0, meaning compact immediately; a missing key or a
            // read failure gives 30 seconds.
            return Math.Max(0, Engine_PeldelixConfig.Int(
                Engine_PeldelixConfig.Read(out _), DeferSecondsKey, 30));
        }
        catch (Exception)
        {
            return 30;
        }
    }

    /// <summary>Run a deferred compaction at the pause menu or its deadline.</summary>
    private static void PumpDeferredCompaction()
    {
        // Nothing runs under the build hold, because SetWorldBuildHeld already runs the pending
        // compaction when the hold rises.
        if (_compactionDue == 0 || WorldBuildHeld)
        {
            return;
        }
        Engine_UiModel.PauseState? pause = HostBridge.GetPauseState();
        // Counts consecutive frames with the pause root active; any other frame resets the count.
        _compactionPauseFrames = pause is { RootActive: true }
            ? _compactionPauseFrames + 1
            : 0;
        // Three paused frames in a row trigger the compaction before the deadline would.
        if (_compactionPauseFrames >= CompactionPauseFrames)
        {
            RunDeferredCompaction("the pause menu");
        }
        else if (System.Diagnostics.Stopwatch.GetTimestamp() >= _compactionDue)
        {
            RunDeferredCompaction("its deadline");
        }
    }

    /// <summary>Compact now, if a compaction was deferred, and say why now.</summary>
    private static void RunDeferredCompaction(string when)
    {
        // A no-op when nothing is pending, so calls from SetWorldBuildHeld are cheap.
        if (_compactionDue == 0)
        {
            return;
        }
        // Cleared before compacting, so a pump during the compaction cannot start a second one.
        _compactionDue = 0;
        GD.Print(
            "[game-world] running the deferred large-object heap compaction at " + when);
        Compact(GC.GetTotalMemory(false));
    }

    /// <summary>
    /// The compaction primitive: drop decoded caches, run a forced full
    /// collection and a finalizer wait, then an aggressive compacting one,
    /// and take the live LOH size as the new high-watermark baseline.
    /// </summary>
    private static void Compact(long before)
    {
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        // Decoded caches are dropped first so their buffers are unreachable before the collections
        // run.
        Engine_HeroTextureMorph.TrimDecodedSources();
        Engine_TerrainSplatMaterial.ClearSharedCache();
        // A non-compacting full collection followed by a finalizer wait frees objects held only
        // through finalizers, so the compacting pass moves less.
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: false);
        GC.WaitForPendingFinalizers();
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
            System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        // CompactOnce plus an aggressive compacting collection compacts the large-object heap
        // once; the runtime then resets the mode.
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        GCMemoryInfo memory = GC.GetGCMemoryInfo();
        long liveLoh = ReadLohLiveBytes(memory);
        // A negative reading means unavailable and leaves the old baseline in place.
        if (liveLoh >= 0)
        {
            _lohBaselineBytes = liveLoh;
        }
        GD.Print(
            $"[game-world] compacted the large-object heap: "
            + $"{before / 1048576.0:0} MB -> "
            + $"{GC.GetTotalMemory(false) / 1048576.0:0} MB live, "
            + $"{memory.TotalCommittedBytes / 1048576.0:0} MB committed, "
            + $"{System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds:0} ms");
    }

    /// <summary>
    /// Pure trigger decision for the LOH high-watermark compactor.
    ///
    /// Compaction runs whenever live LOH bytes have grown by at least
    /// <paramref name="growthThresholdBytes"/> (default 1 GiB) above the
    /// baseline. Gated by: world build held (never compact while cover
    /// is up), device loss active, or no baseline recorded yet.
    /// </summary>
    public static bool ShouldTriggerLohHighWatermark(
        long currentLohBytes,
        long baselineLohBytes,
        bool worldBuildHeld,
        bool deviceLost,
        long growthThresholdBytes = LohGrowthThresholdBytes)
    {
        // The cover, device loss or a missing baseline each suppress compaction outright.
        if (worldBuildHeld || deviceLost || baselineLohBytes < 0)
        {
            return false;
        }
        // Example: baseline 524,288,000 and current 1,600,000,000 bytes differ by 1,075,712,000,
        // which is at least 1,073,741,824, so compaction triggers.
        return currentLohBytes - baselineLohBytes >= growthThresholdBytes;
    }

    /// <summary>
    /// Cheap per-frame check: every LohCheckIntervalFrames frames, read the
    /// current LOH size without triggering a full heap walk. Compact if the
    /// delta from baseline exceeds LohGrowthThresholdBytes.
    /// </summary>
    private static void PumpLohHighWatermark()
    {
        // The frame counter does not advance under the cover or while the device is lost.
        if (WorldBuildHeld || Engine_RdHealth.IsDeviceLost)
        {
            return;
        }
        // The GC memory info is read only on every 300th eligible frame.
        if (++_lohCheckFrameCounter < LohCheckIntervalFrames)
        {
            return;
        }
        _lohCheckFrameCounter = 0;

        GCMemoryInfo info = GC.GetGCMemoryInfo();
        long currentLoh = ReadLohLiveBytes(info);
        if (currentLoh < 0)
        {
            return;
        }
        // First valid reading establishes the baseline.
        if (_lohBaselineBytes < 0)
        {
            _lohBaselineBytes = currentLoh;
            return;
        }
        // The same hold and device flags are passed again so the pure decision function stays the
        // one rule.
        if (!ShouldTriggerLohHighWatermark(
                currentLoh,
                _lohBaselineBytes,
                WorldBuildHeld,
                Engine_RdHealth.IsDeviceLost))
        {
            return;
        }

        long delta = currentLoh - _lohBaselineBytes;
        GD.Print(
            $"[game-world] LOH high-watermark reached "
            + $"(+{delta / 1048576.0:0} MB over {_lohBaselineBytes / 1048576.0:0} MB baseline); compacting");
        Compact(GC.GetTotalMemory(false));
    }

    /// <summary>
    /// Build the guest's level on a worker thread while the guest waits in
    /// its own loading screen.
    /// </summary>
    private void StartBuild(Engine_GameAssets assets, HostBridge.StartLevel start)
    {
        // A blocking retirement returns before any state changes, and FollowGuestIntoTheWorld
        // tries again on a later frame.
        if (RetirementBlocksBuild)
        {
            return;
        }
        string world = start.World;
        string level = start.Level;
        _buildingLevel = world + "/" + level;
        _buildClock = System.Diagnostics.Stopwatch.StartNew();
        // Entity walks from the previous level are dropped before the new build begins.
        HostEntityWalk.Discard();
        // The cover rises before the worker starts, so the guest's wait is covered from the first
        // frame.
        SetWorldBuildHeld(true);
        GD.Print(
            $"[game-world] building {world}/{level} on a worker thread; "
            + "the guest waits in its own loading screen");
        Engine_LoadTimeline.Open("build " + world + "/" + level);
        // The worker writes only _builtRegion and _buildError; the main thread reads them after
        // the task reports completion.
        _build = Task.Run(() =>
        {
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                _builtRegion = assets.BuildLevelNode(world, level, out string buildError);
                _buildError = buildError;
                Engine_LoadTimeline.Add(
                    Engine_LoadTimeline.Category.RegionBuild,
                    System.Diagnostics.Stopwatch.GetTimestamp() - started,
                    1);
            }
            catch (Exception error)
            {
                // An exception becomes an error string with no region, which TakeBuiltRegion
                // reports as a failure.
                _builtRegion = null;
                _buildError = error.GetType().Name + ": " + error.Message;
            }
        });
    }

    /// <summary>
    /// Take the finished build, discarding it when the guest has moved on to
    /// another level meanwhile.
    /// </summary>
    private Node3D? TakeBuiltRegion(HostBridge.StartLevel start, out bool failed)
    {
        Node3D? region = _builtRegion;
        _builtRegion = null;
        // A failure means no region plus error text. A null region with no error is a silent
        // retry.
        failed = region is null && _buildError.Length != 0;
        if (region is not null && _buildClock != null)
        {
            GD.Print(
                $"[game-world] {_buildingLevel} built in {_buildClock.ElapsedMilliseconds} ms "
                + "of WALL time off the main thread");
            _buildClock = null;
        }
        // The comparison ignores case. A build for another level is freed and null is returned
        // without failing, so a rebuild follows after the retry delay.
        if (region is not null
            && !_buildingLevel.Equals(
                start.World + "/" + start.Level, StringComparison.OrdinalIgnoreCase))
        {
            GD.Print(
                $"[game-world] built {_buildingLevel} but the guest is now in "
                + $"{start.World}/{start.Level} — discarding it and rebuilding");
            region.QueueFree();
            return null;
        }
        return region;
    }

    /// <summary>
    /// Follow the guest: tear down when it leaves the game or changes level,
    /// build the level it is in, and mount that build once the guest has
    /// activated its entities.
    /// </summary>
    private void FollowGuestIntoTheWorld()
    {
        // Leaving the game tears down a mounted level or an in-flight build. Clearing _torndownKey
        // lets a later return to the same level rebuild it.
        if (!HostBridge.IsInGame)
        {
            if (Engine_Platform.IsAndroid)
            {
                ReleaseRetiredFence();
            }
            if (_loaded || _build != null)
            {
                GD.Print(
                    "[game-world] the guest has left the game — taking "
                    + (_loaded ? _standing : _buildingLevel) + " down");
                TearDownRegion();
                _torndownKey = 0;
            }
            return;
        }
        HostBridge.LevelChange? change = HostBridge.GetLevelChange();
        // A full load at state 3 or higher toward another destination tears down the standing
        // level before the guest arrives.
        if (_loaded && change is { FullLoad: true, State: >= 3 } leaving)
        {
            string destination = leaving.World + "/" + leaving.Level;
            if (!destination.Equals(_standing, StringComparison.OrdinalIgnoreCase))
            {
                GD.Print(
                    $"[game-world] the guest is changing level (state {leaving.State}, "
                    + $"travel {leaving.TravelType}) to {destination} — taking {_standing} down");
                TearDownRegion();
                return;
            }
        }
        // A full load below state 3 waits without building.
        if (change is { FullLoad: true, State: < 3 })
        {
            return;
        }
        bool worldReady = HostBridge.WorldIsReady();
        if (HostBridge.GetCurrentLevel() is not { } current || current.Level.Length == 0)
        {
            return;
        }
        // The level just taken down is not rebuilt while the guest still reports its key.
        if (_torndownKey != 0 && current.Key == _torndownKey)
        {
            return;
        }
        _torndownKey = 0;
        if (_loaded)
        {
            // The same key means the standing level is still correct and nothing more is needed
            // this frame.
            if (current.Key == _standingKey)
            {
                return;
            }
            GD.Print(
                $"[game-world] the guest is in {current.World}/{current.Level} but {_standing} "
                + $"is standing (key 0x{_standingKey:X8} -> 0x{current.Key:X8}) — taking it down");
            TearDownRegion();
            // On Android the retirement started by the teardown must run first; the next build
            // begins on a later frame.
            if (Engine_Platform.IsAndroid)
            {
                return;
            }
        }
        var start = new HostBridge.StartLevel(current.World, current.Level, current.Entrance);
        if (!_announced)
        {
            _announced = true;
            GD.Print(
                $"[game-world] the guest is going to {start.World}/{start.Level} "
                + $"(entrance '{start.Entrance}')");
        }
        Engine_GameAssets? assets = Engine_GameAssets.Instance;
        if (assets is null)
        {
            return;
        }
        // The scenario is applied only before a build starts, so a running build keeps the
        // scenario it began with.
        if (_build == null)
        {
            string? scenario = HostBridge.GetActiveScenario() ?? HostBridge.GetStartScenario();
            if (scenario is { Length: > 0 })
            {
                assets.CurrentScenario = scenario.ToLowerInvariant();
                if (!_scenarioReported)
                {
                    _scenarioReported = true;
                    uint[] layers = HostBridge.GetActiveLayers();
                    GD.Print(
                        $"[game-world] the guest's scenario is '{assets.CurrentScenario}', "
                        + $"{layers.Length} layer(s) active");
                }
            }
        }
        if (_build == null)
        {
            // After a failed or discarded build, 120 frames pass before the next attempt.
            if (_retryDelay > 0)
            {
                _retryDelay--;
                return;
            }
            StartBuild(assets, start);
            return;
        }
        if (!_build.IsCompleted)
        {
            return;
        }
        bool worldActive = HostBridge.WorldIsActive();
        // ABI versions from 50 report world activity; a missing version counts as 0.
        bool worldActiveSupported = HostBridge.TryGetAbiVersion().GetValueOrDefault() >= 50;
        bool fullLoad = change is { FullLoad: true };
        int state = change is { } inFlight ? (int)inFlight.State : 0;
        // Zero and one are passed as the wait arguments, so the wait limit is enforced here by
        // _entityWaitFrames.
        bool entitiesReady = AreGuestEntitiesReadyForMount(
            worldActive, worldReady, worldActiveSupported, fullLoad, state, 0, 1);
        // Waits up to 1800 frames, logging every 300, before mounting anyway.
        if (!entitiesReady && _entityWaitFrames < EntityWaitFrameLimit)
        {
            _entityWaitFrames++;
            if (_entityWaitFrames % EntityWaitReportFrames == 0)
            {
                _waitingForGuest = true;
                GD.Print(
                    $"[game-world] {start.World}/{start.Level} is built; waiting for the "
                    + "guest to activate its entities (needs level-change state 5, currently "
                    + (change is { } waiting ? waiting.State.ToString() : "no command in flight")
                    + ", "
                    + $"worldReady={worldReady}, worldActive={worldActive})"
                    + (change == null
                        ? "\n    gameflow queue: " + HostBridge.DescribeGameFlowQueue()
                        : string.Empty));
            }
            return;
        }
        if (_entityWaitFrames >= EntityWaitFrameLimit && !entitiesReady)
        {
            GD.PrintErr(
                $"[game-world] the guest never reported its entities ready for "
                + $"{start.World}/{start.Level} after {_entityWaitFrames} frame(s) "
                + $"(worldActive={worldActive}, worldReady={worldReady}, level change "
                + (change is { } late ? $"state {late.State}" : "not in the queue")
                + ") — "
                + "mounting anyway rather than leaving the world unreachable.");
        }
        _waitingForGuest = false;
        _entityWaitFrames = 0;
        Node3D? region = TakeBuiltRegion(start, out bool failed);
        // No region means the hold drops, the build slot clears and the retry delay starts.
        if (region is null)
        {
            SetWorldBuildHeld(false);
            _build = null;
            _retryDelay = RetryFrames;
            if (failed)
            {
                string name = start.World + "/" + start.Level;
                // The same failing level logs only once until a different level fails.
                if (name != _reportedFailure)
                {
                    _reportedFailure = name;
                    GD.PrintErr("[game-world] could not build " + name + ": " + _buildError);
                }
            }
            return;
        }
        // The mount state is set before anything is added, and the per-world frame counters
        // restart at zero.
        _loaded = true;
        ReadyForWarmupAndSettle = false;
        System.Threading.Interlocked.Exchange(ref _activeWorldFrames, 0);
        System.Threading.Interlocked.Exchange(ref _settleFrames, 0);
        HasActiveWorld = true;
        _standing = start.World + "/" + start.Level;
        _standingKey = current.Key;
        _region = region;
        _holdingForProps = true;
        _propHoldFrames = 0;
        _readyFrames = 0;
        long mountStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        TimeSpan pauseBefore = GC.GetTotalPauseDuration();
        // The skip mask is applied before the region enters the tree, so skipped parts are never
        // drawn visible.
        Dx12Skip3dMask skip = ResolveDx12Skip3d();
        ApplyDx12Skip3d(region, skip);
        AddChild(region);
        Engine_FramePhases.ArmDrawTrace("mount", 2);
        double treeMs = System.Diagnostics.Stopwatch.GetElapsedTime(mountStarted).TotalMilliseconds;
        Engine_ClassicLoad.Begin(region);
        Engine_PipelineWarmup.Begin();
        // The held streaming budget applies until release lowers it.
        SetStreamBudget(region, HeldStreamMsPerFrame);
        // Reflections are mounted only when neither Water nor Reflections is skipped.
        if ((skip & (Dx12Skip3dMask.Water | Dx12Skip3dMask.Reflections)) == 0)
        {
            MountWaterReflections(region);
        }
        // ShadowReach is added only when classic materials are inactive.
        if (!Engine_ClassicMaterial.Active)
        {
            region.AddChild(new Engine_ShadowReach { Name = "ShadowReach" });
        }
        Engine_LoadTimeline.Mark("mounted");
        long twinsStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        // Static twins are built from the mounted region and handed to the entities node, which
        // retires them later.
        Engine_StaticTwins twins = Engine_StaticTwins.Build(region);
        long twinsTicks = System.Diagnostics.Stopwatch.GetTimestamp() - twinsStarted;
        Engine_LoadTimeline.Add(Engine_LoadTimeline.Category.StaticTwins, twinsTicks, twins.Instances);
        GD.Print(
            $"[game-world] the guest owns entities here; {twins.Instances} static "
            + $"drawable(s) across {twins.Records} `.save` record(s) are waiting to be retired");
        // Entity and effect nodes are created only when their skip bits are clear, which is why
        // their fields may stay null.
        if ((skip & Dx12Skip3dMask.Entities) == 0)
        {
            _entities = new GameEntities { Name = "GameEntities", Twins = twins };
            AddChild(_entities);
        }
        if ((skip & Dx12Skip3dMask.Fx) == 0)
        {
            _fx = new GameFx { Name = "GameFx" };
            AddChild(_fx);
        }
        // Light counts are configured from the config file, then mounted on this node.
        Engine_StableLightCounts.Configure(Engine_PeldelixConfig.Read(out _));
        Engine_StableLightCounts.Mount(this);
        GD.Print(
            $"[game-world] built and mounted {start.World}/{start.Level} in "
            + $"{System.Diagnostics.Stopwatch.GetElapsedTime(mountStarted).TotalMilliseconds:0} ms "
            + $"(tree {treeMs:0}, "
            + $"static twins {twinsTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0}, "
            + $"gc pause {(GC.GetTotalPauseDuration() - pauseBefore).TotalMilliseconds:0})");
    }

    /// <summary>
    /// Take the standing level down. On Android the region is retired over
    /// several frames; elsewhere it is released at once.
    /// </summary>
    private void TearDownRegion()
    {
        // Streaming stops first, so no worker touches the region while it is being removed.
        Engine_PropStreamer.StopAll();
        // On Android the retirement starts before any node is freed, so its "before" readings
        // include the region.
        bool retire = Engine_Platform.IsAndroid;
        if (retire)
        {
            BeginRegionRetirement();
        }
        if (_entities != null)
        {
            // Each node is detached before QueueFree, so it leaves the tree at once even though
            // deletion happens later.
            RemoveChild(_entities);
            _entities.QueueFree();
            _entities = null;
            Engine_EntityAppearance.ForgetAll();
        }
        HostEntityWalk.Discard();
        HostBridge.ResetEntityWalkState();
        Engine_EntityHighlight.Forget();
        Engine_ShadowProxy.Forget();
        if (_fx != null)
        {
            RemoveChild(_fx);
            _fx.QueueFree();
            _fx = null;
        }
        if (_reflections != null)
        {
            RemoveChild(_reflections);
            _reflections.QueueFree();
            _reflections = null;
        }
        if (_region != null)
        {
            RemoveChild(_region);
            _region.QueueFree();
            _region = null;
        }
        Engine_PropShadow.Forget();
        Engine_PropFarShading.Forget();
        // Off Android the caches are released and compaction is scheduled at once; Android leaves
        // this to the retirement.
        if (!retire)
        {
            ReleaseRegionAtOnce();
        }
        // Recorded so FollowGuestIntoTheWorld does not rebuild this level while the guest still
        // reports it.
        _torndownKey = _standingKey;
        EndHostAim(false);
        _cameraDirty = true;
        LastMouseLook = null;
        _loaded = false;
        HasActiveWorld = false;
        ReadyForWarmupAndSettle = false;
        System.Threading.Interlocked.Exchange(ref _activeWorldFrames, 0);
        System.Threading.Interlocked.Exchange(ref _settleFrames, 0);
        _standing = string.Empty;
        _standingKey = 0;
        _waitingForGuest = false;
        _holdingForProps = false;
        Engine_GiRefresh.HoldForWorldLoad = false;
        Engine_ClassicLoad.End();
        Engine_PipelineWarmup.End();
        Engine_ClassicLoad.Abandon();
        Engine_ClassicVertexBakes.Clear();
        Engine_ClassicPrtRows.Clear();
        Engine_ClassicZones.Clear();
        Engine_LightZones.Clear();
        _entityWaitFrames = 0;
        // The build slot is cleared without waiting for the task; on Android the retirement keeps
        // observing it through _retiringBuild.
        _build = null;
        _buildError = string.Empty;
        _announced = false;
        _scenarioReported = false;
        _entityReports = 0;
        _entityTicks = 0;
        // Empty-mesh counters restart so the next level's counts start at zero.
        Engine_BnkMeshLoader.ResetEmptyMeshCounts();
    }

    private void ReleaseRegionAtOnce()
    {
        Engine_LevelCaches.ReleaseRegion();
        // Compaction is queued with CallDeferred rather than run inside the teardown call.
        Callable.From(() => CompactImmediateOnTeardown()).CallDeferred();
        SetWorldBuildHeld(false);
        // Any region the worker has already produced is freed here, since no mount will take it.
        _builtRegion?.QueueFree();
        _builtRegion = null;
    }

    private void MountWaterReflections(Node3D region)
    {
        // Reflections are mounted only when the region has a direct child named "Water".
        Node3D? water = region.GetNodeOrNull<Node3D>("Water");
        if (water is null)
        {
            return;
        }
        _reflections = new Engine_WaterReflection { Name = "WaterReflections" };
        AddChild(_reflections);
        _reflections.Mount(water, _camera);
    }

    public readonly record struct RegionRetirementDiagnostics(
        GameRegionRetirement.Snapshot Gate,
        long ManagedBeforeBytes,
        long ManagedAfterBytes,
        long TextureBeforeBytes,
        long TextureAfterBytes,
        long BufferBeforeBytes,
        long BufferAfterBytes);

    /// <summary>Parts of the 3-D world that can be left out of rendering.</summary>
    [Flags]
    public enum Dx12Skip3dMask
    {
        /// <summary>
        /// Each part has its own bit, so masks combine with OR.
        /// </summary>
        None = 0,
        Terrain = 1,
        Props = 2,
        Entities = 4,
        Fx = 8,
        Environment = 16,
        Water = 32,
        Reflections = 64,
        Ssao = 128,
        SunShadows = 256,
        Lights = 512,
        DepthPrepass = 1024,
        Hud3d = 2048,
        SkyDome = 4096,
        Clouds = 8192,
        Hero = 16384,
        /// <summary>
        /// All sets each of the fifteen bits above: 32767 is 2^15 − 1.
        /// </summary>
        All = 32767,
    }
}
