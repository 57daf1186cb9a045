using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Assets;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Level;
using Peldelix.Models;

namespace Peldelix.Lighting;

/// <summary>
/// Bakes every registered level scenario's static lamp shadow map (<c>.gst</c>)
/// and ambient occlusion cache (<c>.gao</c>) ahead of time so runtime loads only
/// read them, and runs scoped in-game bakes for scenarios whose caches are missing.
/// </summary>
public static class Engine_LevelShadowPrebuild {
    internal sealed class ShadowBakeManifest {
        public int Resolution { get; set; }
        public int LightsPerMap { get; set; }
        public float PlacedReachScale { get; set; }
        public float InteriorReachScale { get; set; }
        public int ShadowMapVersion { get; set; }
    }

    /// <summary>Progress snapshot delivered to the launcher's AO progress window.</summary>
    public readonly record struct Progress(int Done, int Total, int Built, int UpToDate, int Failed, string Current);

    /// <summary>
    /// Discover every scenario, skip up-to-date shadow maps and AO caches, and
    /// bake + write stale/missing ones.
    /// </summary>
    public static Progress Run(
        string gameDirectory,
        Action<Progress>? report = null,
        System.Threading.CancellationToken cancel = default,
        Lazy<BnkFileSystem>? mount = null) {
        // These early returns never invoke report.
        if (string.IsNullOrEmpty(gameDirectory) || !System.IO.Directory.Exists(gameDirectory)) {
            return new Progress(0, 0, 0, 0, 0, "no game data");
        }

        // No static shadow maps in classic lighting mode.
        if (Engine_ClassicMaterial.Active) {
            return new Progress(0, 0, 0, 0, 0, "classic lighting active (shadow maps disabled)");
        }

        using BnkFileSystem? ownedBanks = mount == null
            ? BnkFileSystem.Mount(gameDirectory)
            : null;
        // Only a bank mounted here is disposed by the using declaration. A caller-supplied mount
        // stays open.
        BnkFileSystem banks = mount?.Value ?? ownedBanks!;
        // A missing file reads as null rather than throwing.
        Func<string, byte[]?> read = path => banks.TryGetFile(path, out BnkFile file) ? file.ReadAllBytes() : null;

        List<LevelEntry> levels = Engine_LevelIndex.Discover(banks);
        if (levels.Count == 0) {
            return new Progress(0, 0, 0, 0, 0, "no levels discovered");
        }

        int resolution = Engine_LevelShadowMaps.ConfiguredAtlasResolution;
        int lightsPerMap = Engine_LevelShadowMaps.ConfiguredLightsPerMap;
        float placedReach = Engine_LevelLights.PlacedRange;
        float interiorReach = Engine_LevelLights.BuildingInteriorReachScale;
        bool bakeAo = Engine_LevelAmbientOcclusion.BakedAoEnabled;
        int aoResolution = Engine_LevelAmbientOcclusion.TerrainAoResolution;
        // No whole-cache purge here: a stale/missing level rebakes on its own below.
        try {
            // A leftover manifest is deleted, and any failure is swallowed, so a locked or
            // read-only cache directory never stops the prebuild.
            string manifestPath = System.IO.Path.Combine(
                Engine_LevelShadowMaps.CacheShadowsDirectory, "shadow_bake_manifest.json");
            if (System.IO.File.Exists(manifestPath)) {
                System.IO.File.Delete(manifestPath);
            }
        } catch (Exception) {
        }

        List<(LevelEntry level, string scenario)> entries = new();
        foreach (LevelEntry level in levels) {
            IReadOnlyList<string> scenarios = level.Scenarios;
            if (scenarios.Count == 0) {
                // A level without a scenario list yields exactly one entry, and "defaultscenario"
                // is used when its own scenario is empty.
                entries.Add((level, level.Scenario.Length > 0 ? level.Scenario : "defaultscenario"));
                continue;
            }

            for (int s = 0; s < scenarios.Count; s++) {
                entries.Add((level, scenarios[s]));
            }
        }

        // The total counts scenario entries, not levels. For example, a level with 2 scenarios
        // plus two levels without a list gives 4.
        int total = entries.Count;
        int done = 0;
        int built = 0;
        int upToDate = 0;
        int failed = 0;

        report?.Invoke(new Progress(0, total, 0, 0, 0, "Checking static shadows & AO..."));
        bool allValid = true;
        if (bakeAo) {
            try {
                // With AO baking on, an empty or missing .selfao directory skips the quick
                // all-valid shortcut and forces the per-entry pass.
                if (!System.IO.Directory.Exists(Peldelix.Models.Engine_ModelSelfAo.CacheModelsAoDirectory)
                    || System.IO.Directory.GetFiles(Peldelix.Models.Engine_ModelSelfAo.CacheModelsAoDirectory, "*.selfao").Length == 0) {
                    allValid = false;
                }
            } catch (Exception) {
                allValid = false;
            }
        }
        if (allValid) {
            // The quick pass stops at the first stale or missing file. It skips manifest
            // resolution, so an empty scenario stays empty when the paths are computed.
            foreach ((LevelEntry level, string scenario) in entries) {
                LevelEntry scenarioLevel = CloneWithScenario(level, scenario);
                Engine_LevelGdb.TryRead(scenarioLevel, read, out string? gdbPath);
                string shadowPath = Engine_LevelShadowMaps.GetShadowMapDiskPath(scenarioLevel, gdbPath);
                string aoPath = Engine_LevelAmbientOcclusion.GetScenarioAoDiskPath(scenarioLevel, gdbPath);
                
                // These are the same validity arguments as the main loop and both in-game bakes,
                // so all passes agree on what counts as current.
                bool sV = Engine_LevelShadowMaps.IsFileValid(shadowPath, resolution, lightsPerMap, placedReach, interiorReach, 2u);
                bool aV = !bakeAo || Engine_LevelAmbientOcclusion.IsFileValid(aoPath);
                
                if (!sV || !aV) {
                    allValid = false;
                    break;
                }
            }
        }

        // On this path built stays 0 and every entry counts as up to date.
        if (allValid) {
            // Every scenario's on-disk cache already matches the current lighting
            // config: report them all up to date so the UI can close on its own.
            done = total;
            upToDate = total;
            Progress upToDateProgress = new Progress(done, total, built, upToDate, failed, "All static shadows & AO up to date");
            report?.Invoke(upToDateProgress);
            return upToDateProgress;
        }

        try {
            System.IO.Directory.CreateDirectory(Engine_LevelShadowMaps.CacheShadowsDirectory);
            if (bakeAo) {
                System.IO.Directory.CreateDirectory(Engine_LevelAmbientOcclusion.CacheAoDirectory);
            }
        } catch {
            // Best effort; the bake below will surface a write failure per entry.
        }

        // Cache key -> written disk path. Scenario entries often alias a single
        // .gst, so lamp shadow bakes are deduped per (heightfield, gdb path, atlas
        // settings) tuple and copied across aliases instead of re-baking. Same idea
        // for AO per (heightfield, gdb path, AO resolution).
        var writtenShadowDiskPathCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Both alias caches compare keys ignoring case, matching the path comparisons below.
        var writtenAoDiskPathCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try {
            for (int i = 0; i < entries.Count; i++) {
            if (cancel.IsCancellationRequested) {
                break;
            }

            (LevelEntry level, string scenario) = entries[i];
            LevelEntry scenarioLevel = CloneWithScenario(level, scenario);
            // An unresolvable scenario is counted as done and failed, but no progress is reported
            // for it until the next entry.
            if (!Engine_LevelManifest.TryResolve(scenarioLevel, read, out _, out _, out string? resolvedScenario)) {
                done++;
                failed++;
                continue;
            }

            // The empty scenario is filled in before the disk paths are derived, so they name the
            // resolved scenario.
            if (scenarioLevel.Scenario.Length == 0) {
                scenarioLevel.Scenario = resolvedScenario!;
            }

            Engine_LevelGdb.TryRead(scenarioLevel, read, out string? usedGdbPath);
            string shadowDiskPath = Engine_LevelShadowMaps.GetShadowMapDiskPath(scenarioLevel, usedGdbPath);
            string aoDiskPath = Engine_LevelAmbientOcclusion.GetScenarioAoDiskPath(scenarioLevel, usedGdbPath);
            // A null gdb path interpolates as empty, which is why alias caching requires a
            // non-empty path. Example key: "a.ghf|b.gdb|2048|4".
            string shadowCacheKey = $"{scenarioLevel.HeightfieldPath}|{usedGdbPath}|{resolution}|{lightsPerMap}";
            string aoCacheKey = $"{scenarioLevel.HeightfieldPath}|{usedGdbPath}|{aoResolution}";

            bool shadowValid = Engine_LevelShadowMaps.IsFileValid(shadowDiskPath, resolution, lightsPerMap,
                placedReach, interiorReach, 2u);
            bool aoValid = !bakeAo || Engine_LevelAmbientOcclusion.IsFileValid(aoDiskPath);

            // Files that were already valid seed the alias cache, so later sibling scenarios can
            // copy them instead of baking.
            if (shadowValid && !string.IsNullOrEmpty(usedGdbPath)) {
                writtenShadowDiskPathCache[shadowCacheKey] = shadowDiskPath;
            }
            if (aoValid && bakeAo && !string.IsNullOrEmpty(usedGdbPath)) {
                writtenAoDiskPathCache[aoCacheKey] = aoDiskPath;
            }

            if (shadowValid && aoValid) {
                done++;
                upToDate++;
                report?.Invoke(new Progress(done, total, built, upToDate, failed, scenarioLevel.Name));
                continue;
            }

            report?.Invoke(new Progress(done, total, built, upToDate, failed,
                $"Baking {scenarioLevel.Name} ({scenario})..."));

            // Alias short-circuit: if the gst/ao cache for this (heightfield, gdb
            // path) was already baked under a sibling scenario in this same run, a
            // byte copy is enough. Saves the full GPU dispatch.
            if (!shadowValid && !string.IsNullOrEmpty(usedGdbPath) &&
                writtenShadowDiskPathCache.TryGetValue(shadowCacheKey, out string? aliasShadowPath) &&
                !string.Equals(aliasShadowPath, shadowDiskPath, StringComparison.OrdinalIgnoreCase) &&
                System.IO.File.Exists(aliasShadowPath)) {
                try {
                    string? parent = System.IO.Path.GetDirectoryName(shadowDiskPath);
                    if (!string.IsNullOrEmpty(parent)) {
                        System.IO.Directory.CreateDirectory(parent);
                    }

                    System.IO.File.Copy(aliasShadowPath, shadowDiskPath, overwrite: true);
                    shadowValid = true;
                } catch (Exception) {
                    // Fall through to the normal GPU bake; a failed alias copy must
                    // not skip baking, only short-circuit it.
                }
            }

            if (!aoValid && !string.IsNullOrEmpty(usedGdbPath) &&
                writtenAoDiskPathCache.TryGetValue(aoCacheKey, out string? aliasAoPath) &&
                !string.Equals(aliasAoPath, aoDiskPath, StringComparison.OrdinalIgnoreCase) &&
                System.IO.File.Exists(aliasAoPath)) {
                try {
                    string? parent = System.IO.Path.GetDirectoryName(aoDiskPath);
                    if (!string.IsNullOrEmpty(parent)) {
                        System.IO.Directory.CreateDirectory(parent);
                    }

                    System.IO.File.Copy(aliasAoPath, aoDiskPath, overwrite: true);
                    aoValid = true;
                } catch (Exception) {
                }
            }

            StaticShadowMapContainer? pendingShadowContainer = null;
            StaticAoContainer? pendingAoContainer = null;
            // This is seeded with usedGdbPath, and TryBuildWorldGeometry overwrites it through its
            // out parameter whenever it runs.
            string cacheKey = usedGdbPath;
            if (!shadowValid || !aoValid) {
                try {
                // One trace for both outputs: the shadow and AO bakes below share an
                // identical world BVH, so building it once here replaces two full
                // assemble-and-trace cycles.
                if (Engine_LevelShadowMaps.TryBuildWorldGeometry(scenarioLevel, read,
                        out Engine_LevelShadowMaps.BvhTree? sharedWorldTree,
                        out List<Engine_LevelProps.StaticShadowPropBlock> sharedPropBlocks,
                        out HashSet<uint> sharedWorldStaticPropIds,
                        out HashSet<string> sharedWorldBuildingIds,
                        out List<Engine_LevelShadowMaps.BakeLightSpec> sharedLightSpecs,
                        out List<GhfHeights> sharedHeightfields,
                        out cacheKey, out _, out _) && sharedWorldTree != null) {
                    // This is called after assembly and again between the shadow and AO bakes.
                    AndroidBakedShadows.BetweenSteps();

                    if (!shadowValid) {
                        pendingShadowContainer = Engine_LevelShadowMaps.BakeFromBvh(
                            sharedWorldTree, sharedLightSpecs, resolution, lightsPerMap,
                            placedReach, interiorReach);
                    }
                    AndroidBakedShadows.BetweenSteps();
                    if (!aoValid) {
                        GhfHeights primaryTerrain = Engine_LevelAmbientOcclusion.SelectPrimaryTerrain(sharedHeightfields);
                        pendingAoContainer = Engine_LevelAmbientOcclusion.BakeFromBvh(
                            sharedWorldTree, sharedPropBlocks,
                            sharedWorldStaticPropIds, sharedWorldBuildingIds,
                            primaryTerrain, read);
                    }
                }
                } catch (Exception bakeEx) {
                    GD.PrintErr("[shadow-prebuild] failed to bake " + scenarioLevel.Name + ": " + bakeEx.Message);
                }
            }

            // A scenario counts as built only when every file it needed actually
            // landed on disk; otherwise it is reported as failed.
            bool writeOk = true;
            if (!shadowValid) {
                if (pendingShadowContainer != null) {
                    try {
                        Engine_LevelShadowMaps.WriteToFileAtomic(shadowDiskPath, pendingShadowContainer);
                        // The texels are dropped right after the write, so the large buffer is not
                        // held until the loop moves on.
                        pendingShadowContainer.Texels = Array.Empty<ushort>();
                        if (!string.IsNullOrEmpty(cacheKey)) {
                            // This key uses the cacheKey returned by geometry assembly rather than
                            // usedGdbPath. When the two differ, the entry will not match the
                            // lookup key built for sibling scenarios, and those siblings bake
                            // again instead of copying.
                            writtenShadowDiskPathCache[$"{scenarioLevel.HeightfieldPath}|{cacheKey}|{resolution}|{lightsPerMap}"] = shadowDiskPath;
                        }
                    } catch (Exception writeEx) {
                        GD.PrintErr("[shadow-prebuild] failed to write " + shadowDiskPath + ": " + writeEx.Message);
                        writeOk = false;
                    }
                } else {
                    // A missing container means geometry assembly or the bake failed, and the entry
                    // counts as failed.
                    writeOk = false;
                }
            }

            if (!aoValid) {
                if (pendingAoContainer != null) {
                    try {
                        Engine_LevelAmbientOcclusion.WriteToFileAtomic(aoDiskPath, pendingAoContainer);
                        pendingAoContainer.PropAoBytes = Array.Empty<byte>();
                        pendingAoContainer.TerrainAoBytes = Array.Empty<byte>();
                        if (!string.IsNullOrEmpty(cacheKey)) {
                            writtenAoDiskPathCache[$"{scenarioLevel.HeightfieldPath}|{cacheKey}|{aoResolution}"] = aoDiskPath;
                        }
                    } catch (Exception writeEx) {
                        GD.PrintErr("[ao-prebuild] failed to write " + aoDiskPath + ": " + writeEx.Message);
                        writeOk = false;
                    }
                } else {
                    writeOk = false;
                }
            }

            // An entry completed only by alias copies still counts as built.
            if (writeOk) {
                built++;
            } else {
                failed++;
            }
            // This is called only for entries that went through the bake path, not for up-to-date
            // or unresolved ones.
            AndroidBakedShadows.AfterArea();
            done++;
            report?.Invoke(new Progress(done, total, built, upToDate, failed, scenarioLevel.Name));
            }
        } finally {
            // Release the bake caches once the bake is done. Force a compacting
            // gen-2 collection only when a bake actually wrote.
            Engine_LevelShadowMaps.ClearBakeCaches();
            Engine_LevelAmbientOcclusion.ClearBakeCaches();
            Peldelix.Models.Engine_ModelSelfAo.ClearMemoryCache();
            // CompactOnce applies to the next blocking gen-2 collection only and then resets. The
            // forced compacting collection runs only when at least one entry was built.
            if (built > 0) {
                System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            }
        }

        // After cancellation, done can be less than total, yet the same completion text is
        // reported.
        Progress finalProgress = new(done, total, built, upToDate, failed,
            "Static shadows & AO prebuild complete");
        report?.Invoke(finalProgress);
        return finalProgress;
    }

    // --- In-game background bakes --------------------------------------------
    // One generation gate serializes the work across *all* levels and scenarios:
    // each request bumps the generation, and a worker whose generation has gone stale
    // at any checkpoint drops its result.
    private static readonly object AsyncBakeGate = new();
    /// <summary>
    /// Interlocked.Increment starts from 0, so the first generation is 1. That is why 0 in
    /// _loadBakePendingGeneration can mean that no bake is pending.
    /// </summary>
    private static int _asyncBakeGeneration;

    // Dedicated-client load-cover progress. _loadBakePendingGeneration is the
    // generation of a still-unfinished bake (0 = none); _loadBakeStatus names
    // its current phase. Both are accessed through Volatile so the main-thread
    // poll sees a consistent view, and a worker that loses the race to a newer
    // request can never clear them.
    private static int _loadBakePendingGeneration;
    private static string _loadBakeStatus = string.Empty;

    /// <summary>
    /// True while the latest scenario request's background bake is still
    /// running - the dedicated client's load cover checks this so a map that is
    /// waiting on its first in-game bake keeps the cover up.
    /// </summary>
    public static bool IsLoadBakePending {
        get {
            // A pending bake counts only while its generation is still the newest one. A
            // superseded request or ClearActiveScenario therefore ends the wait even while the old
            // worker is still running. A lost render device also releases the cover.
            int pending = System.Threading.Volatile.Read(ref _loadBakePendingGeneration);
            return pending != 0
                   && pending == System.Threading.Volatile.Read(ref _asyncBakeGeneration)
                   && !Engine_RdHealth.IsDeviceLost;
        }
    }

    /// <summary>Phase name of the pending bake; meaningful only while IsLoadBakePending.</summary>
    public static string LoadBakeStatus => System.Threading.Volatile.Read(ref _loadBakeStatus);

    /// <summary>
    /// The level whose scenario is currently loaded (scenario-pinned clone of the
    /// discovered entry). Written by <see cref="EnsureScenarioBuiltAsync"/> and
    /// read by <see cref="OnLightingConfigReloaded"/> - both under
    /// <see cref="AsyncBakeGate"/>.
    /// </summary>
    private static LevelEntry? _activeScenarioLevel;
    private static string _activeScenarioGdbPath = string.Empty;

    /// <summary>
    /// If the given scenario's baked lamp shadow map or AO cache is missing on disk,
    /// run a scoped GPU bake for that single scenario right now on the calling thread
    /// and write the results before returning. Synchronous by design; any failure is
    /// logged and the affected cache is left as whatever prior state was valid.
    /// </summary>
    public static void EnsureScenarioBuilt(LevelEntry level, string gdbPath, Func<string, byte[]?> read) {
        // Test hosts must never run the full GPU bake.
        if (Engine_AppRoot.IsTestHost || Engine_ClassicMaterial.Active
            || AndroidBakedShadows.LevelsIgnoreBakes) {
            // AndroidBakedShadows.LevelsIgnoreBakes: a missing map must not
            // trigger a bake the user opted out of.
            return;
        }

        int resolution = Engine_LevelShadowMaps.ConfiguredAtlasResolution;
        int lightsPerMap = Engine_LevelShadowMaps.ConfiguredLightsPerMap;
        float placedReach = Engine_LevelLights.PlacedRange;
        float interiorReach = Engine_LevelLights.BuildingInteriorReachScale;
        bool bakeAo = Engine_LevelAmbientOcclusion.BakedAoEnabled;
        string diskPath = Engine_LevelShadowMaps.GetShadowMapDiskPath(level, gdbPath);
        string aoDiskPath = Engine_LevelAmbientOcclusion.GetScenarioAoDiskPath(level, gdbPath);
        bool shadowValid = Engine_LevelShadowMaps.IsFileValid(diskPath, resolution, lightsPerMap,
            placedReach, interiorReach, 2u);
        bool aoValid = !bakeAo || Engine_LevelAmbientOcclusion.IsFileValid(aoDiskPath);
        // Shadow atlas and AO are separate GPU bakes with separate persisted cache files.
        // If shadows are present but AO is missing, still run the fallback so the AO
        // for this scenario is materialized.
        if (shadowValid && aoValid) {
            // Nothing is logged when both caches are current.
            return;
        }

        var watch = System.Diagnostics.Stopwatch.StartNew();
        try {
            // ONE trace, two bakes: dispatching both modes off one assembly saves a
            // full second geometry-assemble-and-trace cycle vs. two independent passes.
            if (!Engine_LevelShadowMaps.TryBuildWorldGeometry(level, read,
                    out Engine_LevelShadowMaps.BvhTree? worldTree,
                    out List<Engine_LevelProps.StaticShadowPropBlock> shadowPropBlocks,
                    out HashSet<uint> shadowWorldStaticPropIds,
                    out HashSet<string> shadowWorldBuildingIds,
                    out List<Engine_LevelShadowMaps.BakeLightSpec> bakeLightSpecs,
                    out List<GhfHeights> bakeHeightfields,
                    out _, out _, out _)
                || worldTree == null) {
                // A failed assembly returns without logging, and the finally block still clears
                // the caches.
                return;
            }

            // Shadow container: GPU bake straight off the shared BVH. Write it
            // immediately, drop the texel buffer, *then* allocate AO on the same
            // thread — never hold full shadow + full AO together.
            if (!shadowValid) {
                StaticShadowMapContainer container = Engine_LevelShadowMaps.BakeFromBvh(
                    worldTree, bakeLightSpecs, resolution, lightsPerMap, placedReach, interiorReach);
                try {
                    Engine_LevelShadowMaps.WriteToFileAtomic(diskPath, container);
                    // A failed write leaves the texels in place, but the container goes out of
                    // scope when the method returns.
                    container.Texels = Array.Empty<ushort>();
                } catch (Exception writeEx) {
                    GD.PrintErr("[shadow-bake] failed to write " + diskPath + ": " + writeEx.Message);
                }
            }

            if (!aoValid) {
                GhfHeights primaryTerrain = Engine_LevelAmbientOcclusion.SelectPrimaryTerrain(bakeHeightfields);
                StaticAoContainer aoContainer = Engine_LevelAmbientOcclusion.BakeFromBvh(
                    worldTree,
                    shadowPropBlocks,
                    shadowWorldStaticPropIds,
                    shadowWorldBuildingIds,
                    primaryTerrain,
                    read);
                try {
                    Engine_LevelAmbientOcclusion.WriteToFileAtomic(aoDiskPath, aoContainer);
                    aoContainer.PropAoBytes = Array.Empty<byte>();
                    aoContainer.TerrainAoBytes = Array.Empty<byte>();
                } catch (Exception writeEx) {
                    GD.PrintErr("[ao-bake] failed to write " + aoDiskPath + ": " + writeEx.Message);
                }
            }

            watch.Stop();
            // The flags report what was attempted, so a write failure logged above still shows as
            // true here.
            GD.Print($"[lighting-bake] {level.Name} ({level.Scenario}): on-demand GPU bake completed in {watch.ElapsedMilliseconds} ms (shadows={!shadowValid}, ao={!aoValid})");
        } catch (Exception ex) {
            GD.PrintErr($"[lighting-bake] {level.Name}: failed on-demand bake ({ex.Message})");
        } finally {
            Engine_LevelShadowMaps.ClearBakeCaches();
            Engine_LevelAmbientOcclusion.ClearBakeCaches();
        }
    }

    /// <summary>
    /// Background GPU bake for a level+scenario with no valid on-disk cache.
    /// Every request bumps a single generation counter so a newer request
    /// (another level, another scenario) obsoletes any older in-flight job at its
    /// next checkpoint. Geometry assembly and the bakes run on a dedicated
    /// background thread over a snapshot clone of the level entry; the results
    /// are written to disk for future sessions and hot-bound if still active.
    /// </summary>
    public static void EnsureScenarioBuiltAsync(LevelEntry level, string gdbPath, Level.Engine_LevelProps.StaticLightingBakeSnapshot? prebuiltSnapshot = null) {
        // The generation is bumped before the test-host, classic-lighting and opt-out early
        // return, so even a request that never bakes obsoletes any older worker at its next
        // checkpoint.
        var snapshot = CloneWithScenario(level, level.Scenario);
        int generation = System.Threading.Interlocked.Increment(ref _asyncBakeGeneration);
        // A new request supersedes the previous level's pending load-cover
        // status; a stale worker that finishes clears nothing (see below).
        System.Threading.Volatile.Write(ref _loadBakePendingGeneration, 0);
        System.Threading.Volatile.Write(ref _loadBakeStatus, string.Empty);
        // The active scenario is recorded before any early return, so OnLightingConfigReloaded can
        // rebind it even when no bake was needed or allowed.
        lock (AsyncBakeGate) {
            _activeScenarioLevel = snapshot;
            _activeScenarioGdbPath = gdbPath ?? string.Empty;
        }

        // Test hosts, classic lighting and opted-out levels never bake.
        if (Engine_AppRoot.IsTestHost || Engine_ClassicMaterial.Active
            || AndroidBakedShadows.LevelsIgnoreBakes) {
            return;
        }

        int resolution = Engine_LevelShadowMaps.ConfiguredAtlasResolution;
        int lightsPerMap = Engine_LevelShadowMaps.ConfiguredLightsPerMap;
        float placedReach = Engine_LevelLights.PlacedRange;
        float interiorReach = Engine_LevelLights.BuildingInteriorReachScale;
        // An in-game AO bake needs both flags. The synchronous path and the prebuild check only
        // BakedAoEnabled.
        bool bakeAo = Engine_LevelAmbientOcclusion.BakedAoEnabled
                      && AndroidBakedShadows.InGameBakesAo;
        // A null gdb path is normalized once, and the same value is used for disk paths and hot
        // binds.
        string safeGdbPath = gdbPath ?? string.Empty;
        string diskPath = Engine_LevelShadowMaps.GetShadowMapDiskPath(snapshot, safeGdbPath);
        string aoDiskPath = Engine_LevelAmbientOcclusion.GetScenarioAoDiskPath(snapshot, safeGdbPath);
        bool shadowValid = Engine_LevelShadowMaps.IsFileValid(diskPath, resolution, lightsPerMap,
            placedReach, interiorReach, 2u);
        // When AO is not baked in-game this stays true: AO is simply not needed
        // for the current scenario bake.
        bool aoValid = !bakeAo || Engine_LevelAmbientOcclusion.IsFileValid(aoDiskPath);
        if (shadowValid && aoValid) {
            return;
        }

        // While a load cover is up, publish this bake as pending so the cover
        // waits for it.
        bool coverWait = Engine_ServerSyncs.LoadCoverActive;
        if (coverWait) {
            // The status is written before the generation, so a poll that sees the new pending
            // generation also sees a phase name.
            System.Threading.Volatile.Write(ref _loadBakeStatus, "assembling BVH");
            System.Threading.Volatile.Write(ref _loadBakePendingGeneration, generation);
        }

        // Hand the prebuilt snapshot straight to assembly on the worker: the bake
        // is its sole consumer.
        Level.Engine_LevelProps.StaticLightingBakeSnapshot? capturedSnapshot = prebuiltSnapshot;
        var workerThread = new System.Threading.Thread(() => {
            Task? pendingShadowWrite = null;
            StaticShadowMapContainer? pendingShadowContainer = null;
            try {
                // The first check runs before waiting for archives, so a request superseded while
                // queued does no work.
                if (IsBackgroundBakeStale()) {
                    return;
                }

                // Wait until the game archives are mounted before assembling geometry.
                Engine_GameAssets? archives = Engine_GameAssets.Instance;
                // If archives is null, the null-conditional call already yields null. A null
                // result from WaitForArchives ends the bake without logging.
                if (archives?.WaitForArchives() == null || archives == null || IsBackgroundBakeStale()) {
                    return;
                }

                // Read through the shared game-asset reader.
                Func<string, byte[]?> read = archives.ReadAllBytes;

                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                // Only the snapshot path receives IsBackgroundBakeStale as a cancel callback.
                // Plain assembly runs to completion even if the request is superseded meanwhile,
                // and is only dropped at the check below.
                bool geometryRebuilt = capturedSnapshot != null
                    ? Engine_LevelShadowMaps.TryBuildWorldGeometryFromSnapshot(
                        snapshot, capturedSnapshot, read, IsBackgroundBakeStale,
                        out Engine_LevelShadowMaps.BvhTree? worldTree,
                        out List<Engine_LevelProps.StaticShadowPropBlock> shadowPropBlocks,
                        out HashSet<uint> shadowWorldStaticPropIds,
                        out HashSet<string> shadowWorldBuildingIds,
                        out List<Engine_LevelShadowMaps.BakeLightSpec> bakeLightSpecs,
                        out List<GhfHeights> bakeHeightfields,
                        out _, out _, out _)
                    : Engine_LevelShadowMaps.TryBuildWorldGeometry(
                        snapshot, read,
                        out worldTree,
                        out shadowPropBlocks,
                        out shadowWorldStaticPropIds,
                        out shadowWorldBuildingIds,
                        out bakeLightSpecs,
                        out bakeHeightfields,
                        out _, out _, out _);
                // Geometry assembly has consumed the snapshot; release it now so a
                // bake that bails below doesn't keep it alive.
                capturedSnapshot = null;
                if (!geometryRebuilt || worldTree == null || IsBackgroundBakeStale()) {
                    return;
                }

                // When both shadow and AO are missing, share one GPU BVH session
                // between the two bakes.
                Engine_GpuBvhBaker.GpuBakeSession? gpuSession =
                    (!shadowValid && !aoValid) ? Engine_GpuBvhBaker.TryCreateSession(worldTree) : null;
                try {
                if (!shadowValid && !IsBackgroundBakeStale()) {
                    // Drop to below-normal priority once a bake is about to run,
                    // but never while a dedicated-client load cover is up: there
                    // the bake is the area load.
                    if (!Engine_ServerSyncs.LoadCoverActive && System.Threading.Thread.CurrentThread.Priority != System.Threading.ThreadPriority.BelowNormal) {
                        System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                    }

                    // For example, this reports "baking 12 lamp shadows" when 12 light specs were
                    // assembled.
                    ReportLoadBakePhase($"baking {bakeLightSpecs.Count} lamp shadows");
                    StaticShadowMapContainer shadowContainer = Engine_LevelShadowMaps.BakeFromBvh(
                        worldTree,
                        bakeLightSpecs,
                        resolution,
                        lightsPerMap,
                        placedReach,
                        interiorReach,
                        isCancelled: IsBackgroundBakeStale,
                        liveGameplayPaced: true,
                        gpuSession: gpuSession);
                    // A result that goes stale during the bake is neither written nor bound. Its
                    // texels are dropped at once.
                    if (!IsBackgroundBakeStale()) {
                        if (!aoValid) {
                            // Deferred: write the shadow file on a background task
                            // while the AO bake below runs, and hot-bind it after.
                            pendingShadowContainer = shadowContainer;
                            // The shadow file is written on a pool task while the AO bake runs.
                            // The container is kept in pendingShadowContainer so it can be
                            // hot-bound once the write is joined.
                            pendingShadowWrite = Task.Run(() => {
                                try {
                                    Engine_LevelShadowMaps.WriteToFileAtomic(diskPath, shadowContainer);
                                } catch (Exception writeEx) {
                                    GD.PrintErr("[shadow-bake] failed to write " + diskPath + ": " + writeEx.Message);
                                }
                            });
                        } else {
                            try {
                                Engine_LevelShadowMaps.WriteToFileAtomic(diskPath, shadowContainer);
                            } catch (Exception writeEx) {
                                GD.PrintErr("[shadow-bake] failed to write " + diskPath + ": " + writeEx.Message);
                            }
                            ReportLoadBakePhase("binding lamp shadows");
                            Engine_LevelShadowMaps.HotBindIfActive(snapshot, safeGdbPath, shadowContainer);
                        }
                    } else {
                        shadowContainer.Texels = Array.Empty<ushort>();
                    }
                }

                if (!aoValid && !IsBackgroundBakeStale()) {
                    if (!Engine_ServerSyncs.LoadCoverActive && System.Threading.Thread.CurrentThread.Priority != System.Threading.ThreadPriority.BelowNormal) {
                        System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                    }

                    ReportLoadBakePhase("baking ground AO");
                    GhfHeights primaryTerrain = Engine_LevelAmbientOcclusion.SelectPrimaryTerrain(bakeHeightfields);
                    StaticAoContainer aoContainer = Engine_LevelAmbientOcclusion.BakeFromBvh(
                        worldTree,
                        shadowPropBlocks,
                        shadowWorldStaticPropIds,
                        shadowWorldBuildingIds,
                        primaryTerrain,
                        read,
                        isCancelled: IsBackgroundBakeStale,
                        liveGameplayPaced: true,
                        gpuSession: gpuSession);
                    // Join the deferred shadow write before binding.
                    if (pendingShadowWrite != null) {
                        try {
                            pendingShadowWrite.GetAwaiter().GetResult();
                        } catch {
                            // Disk errors were already logged by the write task.
                        }

                        pendingShadowWrite = null;
                    }

                    if (pendingShadowContainer != null) {
                        if (!IsBackgroundBakeStale()) {
                            ReportLoadBakePhase("binding lamp shadows");
                            Engine_LevelShadowMaps.HotBindIfActive(snapshot, safeGdbPath, pendingShadowContainer);
                        } else {
                            pendingShadowContainer.Texels = Array.Empty<ushort>();
                        }

                        pendingShadowContainer = null;
                    }

                    // Write the .gao before the hot bind so any cache check
                    // triggered by the bind finds it on disk.
                    if (!IsBackgroundBakeStale()) {
                        try {
                            Engine_LevelAmbientOcclusion.WriteToFileAtomic(aoDiskPath, aoContainer);
                        } catch (Exception writeEx) {
                            GD.PrintErr("[ao-bake] failed to write " + aoDiskPath + ": " + writeEx.Message);
                        }

                        ReportLoadBakePhase("binding ground AO");
                        Engine_LevelAmbientOcclusion.HotBindIfActive(snapshot, safeGdbPath, aoContainer);
                    } else {
                        aoContainer.PropAoBytes = Array.Empty<byte>();
                        aoContainer.TerrainAoBytes = Array.Empty<byte>();
                    }
                }

                watch.Stop();
                // A stale worker stays silent, so the log names only bakes that were still current
                // at the end.
                if (!IsBackgroundBakeStale()) {
                    GD.Print($"[lighting-bake] {snapshot.Name} ({snapshot.Scenario}): background GPU bake completed in {watch.ElapsedMilliseconds} ms (shadows={!shadowValid}, ao={!aoValid})");
                }
                } finally {
                    // The session is disposed only after both bakes have used it.
                    gpuSession?.Dispose();
                }
            } catch (Exception ex) {
                GD.PrintErr($"[lighting-bake] {snapshot.Name}: failed background GPU bake ({ex.Message})");
            } finally {
                // Join a shadow write still in flight and drop any unbound texels.
                if (pendingShadowWrite != null) {
                    try {
                        pendingShadowWrite.GetAwaiter().GetResult();
                    } catch {
                        // Disk errors were already logged by the write task.
                    }
                }

                if (pendingShadowContainer != null) {
                    pendingShadowContainer.Texels = Array.Empty<ushort>();
                }

                // Clear the bake caches only if no newer request has started.
                if (System.Threading.Volatile.Read(ref _asyncBakeGeneration) == generation) {
                    Engine_LevelShadowMaps.ClearBakeCaches();
                    Engine_LevelAmbientOcclusion.ClearBakeCaches();
                }

                // Clear the load-cover status only if still ours - a newer
                // request's bake owns it when this worker went stale mid-flight.
                if (System.Threading.Interlocked.CompareExchange(ref _loadBakePendingGeneration, 0, generation) == generation) {
                    System.Threading.Volatile.Write(ref _loadBakeStatus, string.Empty);
                }

                AndroidBakedShadows.AfterInGameBake();
            }

            // Device loss is treated the same as being superseded, so every checkpoint also stops
            // on a lost render device.
            bool IsBackgroundBakeStale() =>
                // Stale once a newer request bumped the generation or the render
                // device was lost.
                System.Threading.Volatile.Read(ref _asyncBakeGeneration) != generation
                || Engine_RdHealth.IsDeviceLost;

            // Phase label for the dedicated client's load cover. Only the
            // generation currently owning the pending status reports: once a
            // request is superseded, a stale worker must not overwrite it.
            void ReportLoadBakePhase(string phase) {
                // Once a request is superseded, its phase writes are ignored, because the pending
                // generation is no longer this worker's.
                if (System.Threading.Volatile.Read(ref _loadBakePendingGeneration) == generation) {
                    System.Threading.Volatile.Write(ref _loadBakeStatus, phase);
                }
            }
        }) {
            IsBackground = true,
            Name = "Peldelix.LightingBake"
        };
        // The priority follows whether a load cover was up at request time. IsBackground lets
        // process exit proceed without waiting for this thread.
        workerThread.Priority = coverWait
            ? System.Threading.ThreadPriority.Normal
            : System.Threading.ThreadPriority.BelowNormal;
        workerThread.Start();
    }

    /// <summary>
    /// After a lighting-config reload, rebind the active scenario's shadow map
    /// and AO cache, and rebake in the background whichever could not be bound.
    /// </summary>
    public static void OnLightingConfigReloaded() {
        if (Engine_AppRoot.IsTestHost) {
            return;
        }

        LevelEntry? level;
        string gdbPath;
        // The active scenario is copied under the gate and used outside it.
        // EnsureScenarioBuiltAsync takes the gate again.
        lock (AsyncBakeGate) {
            level = _activeScenarioLevel;
            gdbPath = _activeScenarioGdbPath;
        }

        if (level == null) {
            return;
        }

        // Both loads always run, so AO is rebound even when the shadow map fails. Either failure
        // queues a full background rebuild without a prebuilt snapshot, and that rebuild bumps the
        // generation again.
        bool shadowBound = Engine_LevelShadowMaps.LoadOrClear(level, gdbPath);
        bool aoBound = Engine_LevelAmbientOcclusion.LoadOrClear(level, gdbPath);
        if (!shadowBound || !aoBound) {
            EnsureScenarioBuiltAsync(level, gdbPath);
        }
    }

    /// <summary>Drop the active scenario (world teardown); stale async workers bail on the bumped generation.</summary>
    public static void ClearActiveScenario() {
        // The bump comes first, so a running worker is stale before the status is cleared. Its
        // later CompareExchange then fails, and it cannot wipe a newer request's status.
        System.Threading.Interlocked.Increment(ref _asyncBakeGeneration);
        System.Threading.Volatile.Write(ref _loadBakePendingGeneration, 0);
        System.Threading.Volatile.Write(ref _loadBakeStatus, string.Empty);
        lock (AsyncBakeGate) {
            _activeScenarioLevel = null;
            _activeScenarioGdbPath = string.Empty;
        }
    }

    /// <summary>
    /// This is a shallow copy: only the listed members carry over, and Scenarios is shared by
    /// reference.
    /// </summary>
    public static LevelEntry CloneWithScenario(LevelEntry source, string scenario) {
        return new LevelEntry {
            World = source.World,
            LevelPath = source.LevelPath,
            Group = source.Group,
            Name = source.Name,
            Scenarios = source.Scenarios,
            Scenario = scenario,
            HeightfieldPath = source.HeightfieldPath,
            HeightfieldSize = source.HeightfieldSize,
            AdjacentEhfPaths = source.AdjacentEhfPaths,
            MainEhfPath = source.MainEhfPath,
            Variant = source.Variant,
        };
    }
}
