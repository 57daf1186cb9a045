/*
 * Builds a nested dictionary snapshot of GC state and engine cache sizes for a host caller.
 * Describe reads the latest collection of any kind and the latest full-blocking collection through
 * Split. It can optionally force a compacting full collection and report its duration and the
 * resulting heap. It then adds Caches, which calls Measure once per named cache; each census
 * returns an entry count and a byte total. A census that throws is recorded as an error entry for
 * that name, and the rest of the snapshot continues. Byte sizes are reported in MB rounded to one
 * decimal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Threading;
using Peldelix.Animations;
using Peldelix.Assets;
using Peldelix.Bnk;
using Peldelix.Gdb;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;
using Peldelix.Physics;
using Peldelix.Ui;

namespace Peldelix.Core;

/// <summary>
///     Headless read-out for the runtime heap for host callers: GC generations, the last
///     full-blocking collection, and the engine's long-lived caches.
/// </summary>
public static partial class Engine_HeapCensus
{
    /// <summary>
    /// 1,048,576 bytes; Round divides by this value.
    /// </summary>
    private const double Mb = 1024d * 1024d;

    public static Dictionary<string, object?> Describe(bool collect)
    {
        // Both readings are taken before any forced collection, so they show the heap as the
        // caller found it.
        var o = new Dictionary<string, object?>
        {
            ["gc"] = Split(GC.GetGCMemoryInfo(GCKind.Any)),
            ["lastFullBlocking"] = Split(GC.GetGCMemoryInfo(GCKind.FullBlocking))
        };

        // A true argument forces a blocking full collection, which pauses the process for the
        // measured time.
        if (collect)
        {
            var start = Stopwatch.GetTimestamp();
            // Compact the large-object heap once in this explicit maintenance collection.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            // Generation 2 is collected in forced, blocking, compacting mode, and the CompactOnce
            // setting above makes this collection compact the large-object heap too.
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            o["collectMs"] = Math.Round(Stopwatch.GetElapsedTime(start).TotalMilliseconds, 1);
            // Taken after the forced collection has returned, so this reading describes that
            // collection.
            o["live"] = Split(GC.GetGCMemoryInfo(GCKind.FullBlocking));
        }

        // Cache sizes are measured after the optional collection.
        o["caches"] = Caches();
        return o;
    }

    private static Dictionary<string, object?> Caches()
    {
        var o = new Dictionary<string, object?>();
        // Method groups and lambdas alike must return an entry count and a byte total; the lambdas
        // below adapt caches whose census has a different shape.
        Measure("anim.sharedClips", Engine_ClipAnimator.SharedCensus, o);
        Measure("anim.dataFile", Engine_AnimCatalog.DataCensus, o);
        Measure("terrain.splatSources", Engine_TerrainSplatMaterial.SharedCensus, o);
        Measure("hero.textureMorphSources", () =>
        {
            var cache = Hero.Engine_HeroTextureMorph.CacheMetrics;
            return (cache.DecodedEntries, cache.DecodedRgbaBytes);
        }, o);
        Measure("gdb.liveDatabases", GdbMulti.LiveCensus, o);
        Measure("text.banks", Engine_BnkTextBankLoader.Census, o);
        Measure("lighting.lightmapContainers", Engine_LevelBakedLighting.ContainerCensus, o);
        Measure("lighting.staticShadowAtlas", Engine_LevelShadowMaps.AtlasCensus, o);
        Measure("lighting.shadowBakeTriangles", Engine_LevelShadowMaps.TriangleCensus, o);
        Measure("physics.clothIndex", Engine_PhysicsIndex.Census, o);
        // Nested containers loaded from inside an outer archive, and the bytes they keep resident.
        Measure("bnk.nestedContainers", () => (Interlocked.Read(ref BnkFileSystem.NestedLoads),
            Interlocked.Read(ref BnkFileSystem.NestedResidentBytes)), o);
        Measure("bnk.mountedFiles", () =>
        {
            var (mounted, handles, residentBytes) = Engine_GameAssets.GetHeapCensus();
            return ((long)mounted, residentBytes);
        }, o);
        Measure("ui.presentationHost", () =>
        {
            var (systems, frameHandles, residentBytes) = Engine_UiPresentationHost.GetHeapCensus();
            // Systems and frame handles are summed into the single entry count.
            return ((long)(systems + frameHandles), residentBytes);
        }, o);
        Measure("ui.bitmapFonts", () => (
            (long)Engine_BitmapFontTexture.CachedFontCount,
            Engine_BitmapFontTexture.CachedFontBytes), o);
        // What the most recent level build read: entries and the bytes still held afterwards.
        Measure("level.lastBuildReads", () =>
        {
            // With no completed build, the default value reports zero entries and zero bytes.
            var read = LevelReads.LastCompleted ?? default;
            return ((long)read.Entries, read.HeldBytes);
        }, o);
        // Mesh surface readbacks recorded by the native surface-array publication.
        Measure("native.surfaceArraysRecorded", () => ((long)Engine_MdlSurfaceArrays.Readbacks,
            Engine_MdlSurfaceArrays.RecordedBytes), o);

        return o;
    }

    /// <summary>
    /// Matches the order of GCMemoryInfo.GenerationInfo; the loop stops at the shorter of the two
    /// arrays.
    /// </summary>
    private static readonly string[] GenerationNames = ["gen0", "gen1", "gen2", "loh", "poh"];

    /// <summary>
    /// One collection's reading split by generation: the heap as a whole, then each generation's
    /// size before and after the collection and what it left fragmented, in MB.
    /// </summary>
    private static Dictionary<string, object?> Split(GCMemoryInfo info)
    {
        var generations = new Dictionary<string, object?>();
        var infos = info.GenerationInfo;
        for (var i = 0; i < infos.Length && i < GenerationNames.Length; i++)
        {
            generations[GenerationNames[i]] = new Dictionary<string, object?>
            {
                ["beforeMB"] = Round(infos[i].SizeBeforeBytes),
                ["afterMB"] = Round(infos[i].SizeAfterBytes),
                ["fragmentedMB"] = Round(infos[i].FragmentationAfterBytes),
            };
        }

        return new Dictionary<string, object?>
        {
            ["index"] = info.Index,
            ["generation"] = info.Generation,
            ["compacted"] = info.Compacted,
            ["heapMB"] = Round(info.HeapSizeBytes),
            ["fragmentedMB"] = Round(info.FragmentedBytes),
            ["committedMB"] = Round(info.TotalCommittedBytes),
            ["promotedMB"] = Round(info.PromotedBytes),
            ["generations"] = generations,
        };
    }

    private static double Round(long bytes)
    {
        // Example: 1,572,864 bytes give 1.5.
        return Math.Round(bytes / Mb, 1);
    }

    private static void Measure(string name, Func<(long Entries, long Bytes)> census,
        Dictionary<string, object?> o)
    {
        try
        {
            var (entries, bytes) = census();
            o[name] = new Dictionary<string, object?> { ["entries"] = entries, ["MB"] = Round(bytes) };
        }
        catch (Exception exception)
        {
            // Only the exception message is kept, under "error" instead of the "entries" and "MB"
            // keys, and the remaining caches are still measured.
            o[name] = new Dictionary<string, object?> { ["error"] = exception.Message };
        }
    }
}
