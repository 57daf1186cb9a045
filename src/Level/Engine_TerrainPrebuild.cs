/*
 * Walks every .ehf file in the mounted banks, collects the distinct diffuse and normal texture
 * paths named by their LOD entries, and asks the texture library to prebuild each one in parallel
 * while reporting progress. A marker file keyed on the bank file count skips the whole pass when
 * an earlier run completed with no failures. The counters are shared across workers and only
 * touched under Gate, which Snapshot also takes so it copies them consistently.
 */
using System.Threading;
using Peldelix.Textures;
using BnkEngine = Peldelix.Bnk.BnkFileSystem;
using Cache = Peldelix.Textures.Engine_TexCache;
using Enhance = Peldelix.Textures.Engine_TexEnhance;
using Library = Peldelix.Textures.Engine_TexLibrary;
using Prebuild = Peldelix.Textures.Engine_TexPrebuild;
using Settings = Peldelix.Textures.Engine_TexSettings;

namespace Peldelix.Level;

/// <summary>Additive terrain-diffuse cache priming during the main-menu wait; never awaited by gameplay.</summary>
public static class Engine_TerrainPrebuild
{
    public static string TerrainMarkerPath => Path.Combine(Cache.CacheRoot, "terrain_prebuild.txt");

    public readonly record struct Progress(int Done, int Total, int Built, int Failed, string Current);

    private static readonly object Gate = new();

    public static Progress Run(
        string gameDirectory,
        Action<Progress>? report = null,
        CancellationToken cancel = default,
        Lazy<BnkEngine>? mount = null)
    {
        // Each early exit returns an all-zero Progress with the reason in Current and reports
        // nothing.
        if (gameDirectory.Length == 0 || !Directory.Exists(gameDirectory)) return new(0, 0, 0, 0, "no game data");
        if (!Enhance.Enabled) return new(0, 0, 0, 0, "enhancement off");
        if (Settings.UpscaleWhen != "boot")
            return new(0, 0, 0, 0, "upscaling deferred: " + Settings.UpscaleWhen);

        // A caller-supplied mount is used but not disposed here. Only a mount created here is
        // owned, and it is disposed when Run returns.
        using var owned = mount is null
            ? BnkEngine.Mount(gameDirectory)
            : null;
        var banks = mount?.Value ?? owned!;
        // When a marker matching the current bank file count exists, its stored counts are
        // reported as a finished run and no texture is touched.
        if (Prebuild.TryReadFastMarker(TerrainMarkerPath, banks.FileCount,
                out var storedBuilt, out var storedTotal, out var storedFailed))
        {
            var substituted = new Progress(storedTotal, storedTotal, storedBuilt,
                storedFailed, string.Empty);
            report?.Invoke(substituted);
            return substituted;
        }

        // Paths are compared case-insensitively, and through TryAdd the first semantic seen for a
        // path wins.
        var unique = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in banks.EnumerateAllFiles())
        {
            if (!source.VirtualPath.EndsWith(".ehf", StringComparison.OrdinalIgnoreCase)) continue;
            byte[]? body;
            // An unreadable or unparsable .ehf is skipped silently and simply contributes no
            // paths.
            try { body = source.ReadAllBytes(); } catch (Exception) { continue; }
            if (body is null || !Engine_EhfBody.TryParse(body, out var parsed, out _)) continue;
            foreach (var entry in parsed.Lods)
            {
                AddPath(unique, entry.BaseDiffuse, false);
                AddPath(unique, entry.DetailDiffuse, false);
                AddPath(unique, entry.BaseNormal, true);
                AddPath(unique, entry.DetailNormal, true);
            }
        }

        var paths = new List<KeyValuePair<string, bool>>(unique);
        var total = paths.Count;
        var done = 0;
        var built = 0;
        var failed = 0;
        var current = string.Empty;
        byte[]? Read(string path)
        {
            return banks.TryGetFile(path, out var file) ? file.ReadAllBytes() : null;
        }
        // The loop itself is given no live token, so no OperationCanceledException escapes.
        // Instead each item checks cancel on its own, which lets items that have already started
        // finish.
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Settings.Workers),
            CancellationToken = CancellationToken.None,
        };
        Parallel.ForEach(paths, options, item =>
        {
            // A cancelled item returns before touching the counters, so after cancellation done
            // stays below total.
            if (cancel.IsCancellationRequested) return;
            var success = false;
            var writtenNow = false;
            try
            {
                var semantic = item.Value ? TexSemantic.Normal : TexSemantic.Albedo;
                success = Library.PrebuildTexture(item.Key, semantic,
                    path => Read(path) ?? Read("data/" + path));
                writtenNow = success;
            }
            catch (Exception) { /* one unreadable asset never aborts the batch */ }
            // done, built, failed and current are shared by all workers, so they change only under
            // Gate.
            lock (Gate)
            {
                done++;
                if (writtenNow) built++;
                else if (!success) failed++;
                current = item.Key;
            }

            // Progress goes out on every eighth completion; the final snapshot below is always
            // reported.
            if (report is not null && done % 8 == 0) report(Snapshot(done, total, built, failed, current));
        });

        var result = Snapshot(done, total, built, failed, current);
        // The marker is written only after an uncancelled, failure-free pass over at least one
        // path, so a partial or failing run redoes its work next time.
        if (!cancel.IsCancellationRequested && total > 0 && result.Failed == 0)
            Prebuild.WriteFastMarker(TerrainMarkerPath, banks.FileCount,
                result.Built, result.Total, result.Failed);
        report?.Invoke(result);
        return result;
    }

    private static void AddPath(Dictionary<string, bool> unique, string? path, bool normalMap)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        // Backslashes become forward slashes and outer slashes are trimmed, so tex\a.dds and
        // /tex/a.dds map to the same key.
        unique.TryAdd(path.Replace('\\', '/').Trim('/'), normalMap);
    }

    private static Progress Snapshot(int done, int total, int built, int failed, string current)
    {
        lock (Gate)
        {
            return new(done, total, built, failed, current);
        }
    }
}
