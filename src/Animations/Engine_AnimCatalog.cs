using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Peldelix.Assets;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Models;

namespace Peldelix.Animations;

/// <summary>
/// Process-wide catalogue. Loading and the binding-task handoff run under Gate; the per-frame
/// readers (IsReady, BindingsReady, AllBindings, ClipAt) read without it.
/// </summary>
public static class Engine_AnimCatalog
{
    // One process-wide data file and decoder, shared by every skeleton in the
    // game so the page catalogues are held only once.
    private static readonly Engine_AnimDataFile Data = new();
    /// <summary>
    /// The decoder caches over Data, so Reset closes the data and clears that cache together; a new
    /// build then never decodes against stale bytes.
    /// </summary>
    private static readonly Engine_AnimDecoder Decoder = new(Data);

    private static readonly List<AnimClip> Clips = new();
    private static readonly Dictionary<uint, AnimClip> ByKey = new();

    /// <summary>
    /// Key0 to position in Clips. The .gdb scan resolves references through this, so the values
    /// must stay in step with Clips order.
    /// </summary>
    private static readonly Dictionary<uint, int> IndexByKey = new();

    private static readonly List<ModelAnimationBinding> Bindings = new();
    private static readonly Dictionary<uint, List<ModelAnimationBinding>> BindingsByModel = new();

    private static readonly object Gate = new();

    /// <summary>
    /// Set once a load has been attempted, even a failed one. A failed load is not retried until
    /// Reset.
    /// </summary>
    private static bool _tried;
    private static bool _ready;

    // Whether the .gdb scan has finished. Read without holding Gate on the hot
    // per-frame path; it is a plain flag and the transition is one way.
    private static volatile bool _boundTried;

    // The scan that is (or is about to be) running in the background.
    private static Task? _bindingTask;

    // Optional override for where archive paths come from - the validation
    // headless has no Engine_GameAssets singleton, so it supplies its own.
    private static Func<IEnumerable<string>>? _fileSource;

    // Set by the validation headless so it can enumerate without a live
    // Engine_GameAssets singleton.
    public static void SetFileSource(Func<IEnumerable<string>>? source)
    {
        // Passing the same delegate again keeps the loaded catalogue. Any other value, null
        // included, wipes it.
        if (_fileSource == source) return;
        Reset();
        _fileSource = source;
    }

    // Resolve a game file by its exact path or, failing that, by any mounted
    // file carrying that extension.
    private static byte[]? ReadAnimFile(string exactPath, string extension)
    {
        // The exact path wins. Otherwise the first readable file with the extension in enumeration
        // order is taken, so with several candidates the archive order decides.
        byte[]? bytes = Engine_BnkMeshLoader.ReadBytes(exactPath);
        if (bytes != null) return bytes;
        foreach (string path in AllFilePaths())
        {
            if (!path.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) continue;
            bytes = Engine_BnkMeshLoader.ReadBytes(path);
            if (bytes != null)
            {
                GD.Print($"[anim] resolved {extension} as {path}");
                return bytes;
            }
        }
        return null;
    }

    private static IEnumerable<string> AllFilePaths()
    {
        // A registered source replaces the Engine_GameAssets singleton entirely; the two are never
        // mixed.
        if (_fileSource != null)
        {
            foreach (string path in _fileSource()) yield return path;
            yield break;
        }
        Engine_GameAssets? assets = Engine_GameAssets.Instance;
        // With neither a source nor a singleton this yields nothing, and every load fails as if no
        // files were mounted.
        if (assets == null) yield break;
        foreach (BnkFile file in assets.EnumerateAllFiles())
            yield return file.VirtualPath;
    }

    public static IReadOnlyList<AnimClip> AllClips => Clips;

    // (clip count, animation data bytes) - the total memory the catalogue owns.
    internal static (long Clips, long DataBytes) DataCensus() => (Clips.Count, Data.Size);

    /// <summary>
    /// The engine that reconstructs animation poses. Callers decode tracks
    /// through this shared instance so they share its cache with every
    /// character pose decode.
    /// </summary>
    public static Engine_AnimDecoder ActiveDecoder => Decoder;

    public static bool IsReady => _ready;

    // Drop everything derived from the mounted archives so a new build reads
    // fresh data.
    public static void Reset()
    {
        lock (Gate)
        {
            _tried = false;
            _ready = false;
            _boundTried = false;
            _bindingTask = null;
            Clips.Clear();
            ByKey.Clear();
            IndexByKey.Clear();
            Bindings.Clear();
            BindingsByModel.Clear();
            Data.Close();
            Decoder.ClearCache();
        }
    }

    /// <summary>
    /// Start resolving model-to-animation bindings in the background. Cheap and
    /// safe to call repeatedly: the work happens off the calling thread, so the
    /// first character that appears no longer pays for a whole-archive scan.
    /// </summary>
    public static void Prewarm()
    {
        // The check is unlocked, so calls made before the scan ends may each queue a task. They
        // converge on the single _bindingTask in BeginBindings.
        if (_boundTried) return;
        _ = Task.Run(() =>
        {
            try { EnsureBindings(); }
            catch (Exception e) { GD.PushWarning($"[anim] prewarm failed: {e.Message}"); }
        });
    }

    // Load the toc and data files from the mounted archives once and keep them.
    public static bool EnsureLoaded()
    {
        lock (Gate)
            return EnsureLoadedLocked();
    }

    private static bool EnsureLoadedLocked()
    {
        // A load that already ran returns its result without touching the archives again.
        if (_tried)
            return _ready;

        byte[]? tocBytes = ReadAnimFile(
            "data/fable2_anims.animation_toc", ".animation_toc");
        if (tocBytes == null)
        {
            // No toc mounted: fall back to standalone .csa clips.
            _tried = true;
            return LoadCsaClipsLocked();
        }

        // Marked before parsing, so a bad toc or a missing data file is not re-read on every call.
        _tried = true;

        List<AnimClip> parsed;
        if (!Engine_AnimBank.TryParse(tocBytes, out parsed))
            return false;

        byte[]? dataBytes = ReadAnimFile("data/fable2_anims.animation_data", ".animation_data");
        if (dataBytes == null)
        {
            GD.PushWarning("[anim] no .animation_data in the mounted archives");
            return false;
        }
        if (!Data.Open(dataBytes))
            return false;

        // Clips are added only after the data opens, so any failure above leaves the catalogue
        // empty.
        Clips.AddRange(parsed);
        // A duplicate Key0 resolves to the later clip in both maps.
        for (int i = 0; i < Clips.Count; i++)
        {
            ByKey[Clips[i].Key0] = Clips[i];
            IndexByKey[Clips[i].Key0] = i;
        }
        _ready = true;
        GD.Print($"[anim] catalog ready with {Clips.Count} clip(s)");

        // Gate is still held here. Monitor locks are re-entrant, so the nested lock in
        // BeginBindings does not deadlock.
        BeginBindings();

        return true;
    }

    /// <summary>
    /// Without a toc, clips live as standalone .csa files. Concatenate every
    /// unique .csa into one buffer the standard decoder reads with a per-clip
    /// offset.
    /// </summary>
    private static bool LoadCsaClipsLocked()
    {
        // Keyed by path hash: two paths with the same hash count as one clip.
        var byHash = new Dictionary<uint, (string Path, byte[] Bytes, Engine_CsaFile.Clip Clip)>();
        int csaFiles = 0;
        int rejected = 0;
        foreach (string path in AllFilePaths())
        {
            if (!path.EndsWith(".csa", StringComparison.OrdinalIgnoreCase)) continue;
            csaFiles++;
            byte[]? bytes = Engine_BnkMeshLoader.ReadBytes(path);
            // Stays "unreadable" when bytes is null, because TryParse is then never called.
            string reason = "unreadable";
            if (bytes == null || !Engine_CsaFile.TryParse(bytes, out var clip, out reason))
            {
                rejected++;
                // Only the first 8 rejections are logged; the count still covers all of them.
                if (rejected <= 8) GD.PushWarning($"[anim] {path}: {reason}");
                continue;
            }
            uint hash = Engine_GameHash.ResourcePath(path);
            // The same clip can be mounted in more than one place with
            // differing bytes. Keep the copy with the fullest skeleton.
            if (!byHash.TryGetValue(hash, out var existing)
                || existing.Clip.Bones.Count < clip.Bones.Count)
                byHash[hash] = (path, bytes, clip);
        }
        if (byHash.Count == 0)
        {
            GD.PushWarning("[anim] no .animation_toc and no .csa in the mounted archives");
            return false;
        }

        // Offsets follow dictionary order. For example, files of 100, 250 and 40 bytes land at 0,
        // 100 and 350 in a 390-byte blob.
        long total = 0;
        foreach (var (_, bytes, _) in byHash.Values) total += bytes.Length;
        var blob = new byte[total];
        int cursor = 0;
        foreach (var (hash, (path, bytes, clip)) in byHash)
        {
            Buffer.BlockCopy(bytes, 0, blob, cursor, bytes.Length);
            // A CSA holds exactly one clip and names no skeleton. Key0 carries
            // the path hash.
            var entry = new AnimClip
            {
                Key0 = hash,
                Key1 = clip.Tiers.Count == 0 ? 0u
                    : clip.Tiers[clip.Tiers.Count - 1].Item1,
                DataOffset = (uint)cursor,
                DataSizeBytes = (uint)bytes.Length,
                TocFrameCount = (uint)clip.FrameCount,
                Fps = clip.Fps,
                Name = System.IO.Path.GetFileNameWithoutExtension(
                    path.Replace('\\', '/')),
            };
            foreach (var ev in clip.Events)
                entry.Events.Add(new AnimEvent { Time = ev.Time, Name = ev.Name });
            var track = new List<AnimTrackBone>(clip.Bones.Count);
            foreach (var bone in clip.Bones)
                track.Add(new AnimTrackBone
                {
                    Name = Engine_CsaFile.BoneName(bone.NameHash),
                    Parent = bone.Parent,
                });
            entry.TrackMap = track;
            Clips.Add(entry);
            cursor += bytes.Length;
        }
        // Open takes its v8 path only if the blob starts with the CSA magic, i.e. the first
        // concatenated file. On failure Clips is cleared so no clip points into an empty blob.
        if (!Data.Open(blob))
        {
            Clips.Clear();
            return false;
        }
        for (int i = 0; i < Clips.Count; i++)
        {
            ByKey[Clips[i].Key0] = Clips[i];
            IndexByKey[Clips[i].Key0] = i;
        }
        // CSA clips carry no model bindings; the scan is marked done.
        _boundTried = true;
        _ready = true;
        GD.Print($"[anim] catalog ready with {Clips.Count} AnimFile v8 clip(s) from {csaFiles} file(s), {rejected} rejected, {total} bytes");
        return true;
    }

    // True once the whole-archive .gdb scan has completed.
    public static bool BindingsReady => _boundTried;

    // Guards the one-time startup pass so it cannot run twice when several
    // callers race it during the first scene build.
    private static int _prewarming;

    /// <summary>
    /// Start, once, the background pass that every later pose request would
    /// have done on its own: load the catalogue and scan the archives for
    /// model bindings. It returns immediately and is cheap to call every frame.
    ///
    /// This is the same work <see cref="BeginBindings"/> and
    /// <see cref="EnsureLoaded"/> do, released from the request that used to
    /// trigger it.
    /// </summary>
    public static void BeginPrewarm()
    {
        // Only one prewarm task runs at a time. The flag is released in finally, so a later call
        // can try again while bindings are still not done.
        if (_boundTried || Interlocked.CompareExchange(ref _prewarming, 1, 0) != 0)
            return;
        _ = Task.Run(() =>
        {
            try
            {
                // EnsureLoaded starts the scan only on the first successful load. This call covers
                // a catalogue that was already loaded; BeginBindings ignores repeats.
                if (EnsureLoaded()) BeginBindings();
            }
            catch (Exception) { /* nothing to pose against in this data set */ }
            finally { Volatile.Write(ref _prewarming, 0); }
        });
    }

    /// <summary>
    /// Start the .gdb scan in the background if it has not run yet. Returns at
    /// once and never blocks, so the scan does not land on the first pose
    /// request. Only .gdb files are read.
    /// </summary>
    public static void BeginBindings()
    {
        lock (Gate)
        {
            // A non-null _bindingTask means a scan is queued or running, and at most one is ever
            // started.
            if (!_ready || _boundTried || _bindingTask != null) return;
            // Resolve the archive paths here, on the caller's thread: a
            // headless host reads them from a registered provider that is not
            // necessarily thread-bound.
            var paths = new List<string>(GdbPaths());
            // No .gdb files: no task starts and _boundTried stays false, so the next call
            // enumerates again.
            if (paths.Count == 0) return;
            _bindingTask = Task.Run(() => ScanFiles(paths));
        }
    }

    // Read each .gdb and ask the scan to index every animation reference it
    // holds.
    private static void ScanFiles(List<string> paths)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Dictionary<uint, int> indexByKey;
        List<AnimClip> clips;
        lock (Gate)
        {
            // A Reset since this scan was queued makes it stale; it then leaves the catalogue alone.
            if (_bindingTask == null || _bindingTask.Id != Task.CurrentId) return;
            indexByKey = new Dictionary<uint, int>(IndexByKey);
            clips = new List<AnimClip>(Clips);
        }
        var bindings = new List<ModelAnimationBinding>();
        // Shared across all files so a reference repeated in several levels is indexed once.
        var seen = new HashSet<(uint, int, uint)>();
        int references = 0, parsed = 0, total = 0;
        foreach (string path in paths)
        {
            byte[]? bytes;
            try { bytes = Engine_BnkMeshLoader.ReadBytes(path); }
            catch (Exception e)
            {
                GD.PushWarning($"[anim] {path}: read threw {e.GetType().Name}: {e.Message}");
                continue;
            }
            // Empty or missing files do not count toward total; unparseable ones do.
            if (bytes == null || bytes.Length == 0) continue;
            total++;
            // The shared parse borrows the bytes; nothing from it outlives
            // this iteration.
            if (!GdbView.TryParseShared(bytes, out var gdb, out string reason)) continue;
            parsed++;
            // A local list is filled here without Gate and published to Bindings under Gate at the
            // end. Readers wait for _boundTried, which is written last.
            references += Engine_AnimGdbScan.Scan(gdb, indexByKey, clips, bindings, seen);
        }
        // The scan borrowed pooled buffers; every record it wanted was
        // decoded out of them during the scan.
        Engine_AnimGdbScan.ReleaseScratch();
        lock (Gate)
        {
            if (_bindingTask == null || _bindingTask.Id != Task.CurrentId) return;
            // _bindingTask is cleared but _boundTried stays false, so BeginBindings may start a new
            // scan.
            if (total == 0)
            {
                // Nothing could be read; let a later call try again.
                _bindingTask = null;
                return;
            }
            Bindings.AddRange(bindings);
            foreach (var binding in Bindings)
            {
                if (!BindingsByModel.TryGetValue(binding.ModelPathHash, out var list))
                    BindingsByModel[binding.ModelPathHash] = list = new();
                list.Add(binding);
            }
            // Must stay after the BindingsByModel fill: this volatile write publishes both lists to
            // lock-free readers.
            _boundTried = true;
        }
        GD.Print($"[anim] scanned {parsed}/{total} gdb file(s) in {sw.ElapsedMilliseconds} ms off-thread");
        GD.Print($"[anim] {Bindings.Count} model binding(s) from {references} reference(s)");
    }

    // Make sure the bindings have been resolved. Scans the .gdb level files once;
    // the result is cached in `Bindings`. Safe to call repeatedly.
    public static bool EnsureBindings()
    {
        if (_boundTried)
            return Bindings.Count > 0;
        // A caller that needs the answer now loads the catalogue first, since
        // the scan resolves names against it, then waits for the scan.
        if (!EnsureLoaded())
            return false;
        BeginBindings();
        Task? task;
        lock (Gate) task = _bindingTask;
        // Blocks the caller until the scan ends, rethrowing a scan exception wrapped in an
        // AggregateException. With no task (no .gdb files) it returns the current count.
        task?.Wait();
        return Bindings.Count > 0;
    }

    // Only .gdb files are scanned for animation references.
    private static IEnumerable<string> GdbPaths()
    {
        foreach (string path in AllFilePaths())
        {
            if (path.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase))
                yield return path;
        }
    }

    public static IReadOnlyList<ModelAnimationBinding> AllBindings
    {
        get
        {
            // Empty until the scan is complete, so a list still being filled is never exposed.
            if (!_boundTried)
                return Array.Empty<ModelAnimationBinding>();
            return Bindings;
        }
    }

    public static IReadOnlyList<ModelAnimationBinding> BindingsForModelHash(uint modelHash)
    {
        // An explicit query is a demand for the whole index: wait out the
        // background pass rather than return a partial answer.
        if (!EnsureBindings())
            return Array.Empty<ModelAnimationBinding>();

        if (!BindingsByModel.TryGetValue(modelHash, out var hits))
            return Array.Empty<ModelAnimationBinding>();

        // Hands out the shared list itself, not a copy.
        return hits;
    }

    /// <summary>
    /// Does not trigger a load: null until the catalogue is ready. Indices match the values in
    /// IndexByKey.
    /// </summary>
    public static AnimClip? ClipAt(int index) =>
        index >= 0 && index < Clips.Count ? Clips[index] : null;

    public static AnimClip? Find(uint key0)
    {
        if (!EnsureLoaded())
            return null;

        return ByKey.TryGetValue(key0, out var clip) ? clip : null;
    }
}

public sealed class AnimEvent
{
    public float Time { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Param { get; set; } = string.Empty;
}

public sealed class AnimTrackBone
{
    public string Name { get; set; } = string.Empty;
    public int Parent { get; set; } = -1;
}

public sealed class AnimClip
{
    public uint Key0 { get; set; }
    public uint Key1 { get; set; }
    public uint DataOffset { get; set; }
    public uint TocFrameCount { get; set; }
    public uint DataSizeBytes { get; set; }
    public float Fps { get; set; }
    public IReadOnlyList<AnimTrackBone>? TrackMap { get; set; }

    public float DurationSeconds
    {
        get
        {
            // Zero when either value is unknown; otherwise, for example, 60 frames at 30 fps gives
            // 2 seconds.
            if (Fps <= 0f || TocFrameCount == 0u)
                return 0f;
            return TocFrameCount / Fps;
        }
    }

    public string Name { get; set; } = string.Empty;
    public List<AnimEvent> Events { get; } = new();
}
