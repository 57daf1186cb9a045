/*
 * Mounts the archive set under a game directory, lists every texture that engine-format models
 * reference plus GUI art, and encodes each into the texture cache through Engine_TexLibrary. The
 * work runs in parallel, and the shared Gate lock guards the built and failed counters. Run does a
 * full pass of plain textures and then ORM composites, and writes a marker keyed by the settings
 * fingerprint. RunTextures and RunOrm each do a single pass and can share one caller-owned mount.
 * They write a fast marker that also records the mounted file count, and they skip all work when
 * that marker still matches. While Run works, it installs its own mesh-loader resolver and puts
 * the previous one back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Models;
using Godot;

namespace Peldelix.Textures;

/// <summary>
/// Prebuilds the texture cache from the mounted archive set.
/// </summary>
public static class Engine_TexPrebuild
{
    /// <summary>
    /// One-slot cache for GetOrEnumerate: the last enumerated filesystem, held weakly, with its
    /// texture and ORM lists.
    /// </summary>
    private static WeakReference<BnkFileSystem>? _cachedEnumBanks;
    private static List<Item>? _cachedEnumItems;
    private static List<OrmItem>? _cachedEnumOrms;
    /// <summary>
    /// Done counts every finished item whether it succeeded or not, so Built + Failed equals Done
    /// after a pass, and Current is the last path to finish. On the fast-marker path all four
    /// numbers come from the marker instead, with Done set to Total.
    /// </summary>
    public readonly record struct Progress(int Done, int Total, int Built, int Failed, string Current);

    /// <summary>
    /// One ORM composite job. It is deduplicated on all four fields, so the same specular and
    /// normal pair with a different Min or Max range is built as a separate item.
    /// </summary>
    private readonly record struct OrmItem(
        string Specular,
        string Normal,
        float Min,
        float Max);

    /// <summary>
    /// Both lists of one enumeration, stored per mounted filesystem by EnumerateOnce.
    /// </summary>
    private sealed record Enumeration(List<Item> Items, List<OrmItem> Orm);

    /// <summary>
    /// Serialises counter updates from the parallel bodies and access to the one-slot enumeration
    /// cache.
    /// </summary>
    private static readonly object Gate = new();

    // Keyed by the filesystem the result was derived from.
    private static readonly ConditionalWeakTable<BnkFileSystem, Enumeration> Enumerations = new();

    /// <summary>
    /// Build every asset in the archive set into the cache. Each entry is
    /// independent, so the work runs in parallel; <c>Workers</c> governs how
    /// much of the machine it may take.
    /// </summary>
    public static Progress Run(
        string gameDirectory,
        Action<Progress>? report = null,
        CancellationToken cancel = default)
    {
        // An empty or missing directory yields an all-zero result, and the reason is carried in
        // Current.
        if (gameDirectory.Length == 0 || !Directory.Exists(gameDirectory))
            return new Progress(0, 0, 0, 0, "no game data");

        // Because this using wraps the try/finally, the resolver is restored before the mount is
        // disposed.
        using var banks = BnkFileSystem.Mount(gameDirectory);

        // A missing path gives null rather than throwing, so the library can treat the file as
        // absent.
        Func<string, byte[]?> read = path =>
        {
            if (!banks.TryGetFile(path, out var file))
                return null;

            return file!.ReadAllBytes();
        };
        // Preserve any caller's resolver and restore it on exit so a prebuild
        // never clobbers runtime state.
        Func<string, byte[]?>? prev = Peldelix.Models.Engine_BnkMeshLoader.Resolver;
        Func<string, int, byte[]?>? prevHead = Peldelix.Models.Engine_BnkMeshLoader.HeadResolver;
        // Model loads made during the prebuild resolve against this mount.
        Peldelix.Models.Engine_BnkMeshLoader.SetResolver(read);

        try
        {
        // Run always enumerates afresh and does not go through the per-mount cache.
        var items = Enumerate(banks, out var orm);
        // The total spans both passes, so progress keeps climbing across them. For example, 900
        // textures and 100 ORM items give a total of 1000, and the ORM pass starts at done = 900.
        int total = items.Count + orm.Count;
        int done = 0, built = 0, failed = 0;
        string current = string.Empty;

        var opts = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Engine_TexSettings.Workers),
            // Every item checks the token cooperatively.
            CancellationToken = CancellationToken.None,
        };

        try
        {
            // Parallel.ForEach blocks until it finishes, so every texture is attempted before the
            // ORM pass begins.
            Parallel.ForEach(items, opts, item =>
            {
                // After cancellation, the remaining items return without being counted, so done
                // ends below total.
                if (cancel.IsCancellationRequested)
                    return;

                bool ok = false;
                // A throwing build counts as a failure, like a false result, so one bad asset
                // never stops the pass.
                try { ok = Engine_TexLibrary.PrebuildTexture(item.Path, item.Semantic, read); }
                catch (Exception) { }

                lock (Gate)
                {
                    done++;
                    if (ok) built++; else failed++;
                    current = item.Path;
                }
                // Reports fire when the shared count lands on a multiple of 32, such as 32 or 64.
                // Other counts report nothing until the final snapshot.
                if (report != null && done % 32 == 0)
                    report(Snapshot(done, total, built, failed, current));
            });

            Parallel.ForEach(orm, opts, item =>
            {
                if (cancel.IsCancellationRequested)
                    return;

                bool ok = false;
                try
                {
                    ok = Engine_TexLibrary.PrebuildOrm(
                        item.Specular, item.Normal,
                        item.Min, item.Max, read);
                }
                catch (Exception) { }

                lock (Gate)
                {
                    done++;
                    if (ok) built++; else failed++;
                    current = item.Specular;
                }
                if (report != null && done % 32 == 0)
                    report(Snapshot(done, total, built, failed, current));
            });
        }
        catch (OperationCanceledException) { }

        var final = Snapshot(done, total, built, failed, current);
        // A cancelled or empty run leaves any earlier marker in place.
        if (!cancel.IsCancellationRequested && total > 0)
            WriteMarker(final);
        // The final snapshot is always reported, even when done is not a multiple of 32.
        report?.Invoke(final);
        return final;
        }
        finally
        {
            // Puts back both the plain and the head resolver captured before the run.
            Peldelix.Models.Engine_BnkMeshLoader.SetResolver(prev, prevHead);
        }
    }

    /// <summary>The settings the cache was built with, so a changed setting
    /// makes the marker stale.</summary>
    public static string Fingerprint()
    {
        // Every listed setting and the two fixed constants go into the string. Changing any of
        // them makes IsCurrent and the fast markers see a mismatch. The strengths are formatted to
        // two decimals, so a change below 0.005 may leave the string unchanged.
        return $"model={Engine_TexSettings.Model};weights={Engine_TexSettings.Weights};" +
               $"upscale={Engine_TexSettings.UpscaleEnabled};orm={Engine_TexSettings.OrmEnabled};" +
               $"ao={Engine_TexSettings.OrmAoStrength:F2};metal={Engine_TexSettings.OrmMetallicStrength:F2};" +
               $"height={Engine_TexSettings.OrmHeight};converter={4};" +
               $"policy={3}";
    }

    /// <summary>
    /// Each title's marker lives in that title's own cache root.
    /// </summary>
    public static string MarkerPathFor(Engine_Title title) =>
        Path.Combine(Engine_TexCache.CacheRootFor(title), "prebuild.txt");

    /// <summary>
    /// The full-run marker for the active title.
    /// </summary>
    public static string MarkerPath => MarkerPathFor(Engine_Title.Active);

    /// <summary>Marker of the ORM pass; unlike <see cref="MarkerPath"/>, it is
    /// also keyed by the mounted file count.</summary>
    public static string OrmMarkerPath => Path.Combine(Engine_TexCache.CacheRoot, "orm_prebuild.txt");
    /// <summary>
    /// Unlike MarkerPath, the fast pass markers sit under Engine_TexCache.CacheRoot rather than a
    /// root chosen per title.
    /// </summary>
    public static string TexturesMarkerPath => Path.Combine(Engine_TexCache.CacheRoot, "textures_prebuild.txt");
    /// <summary>
    /// Appending the file count means that adding or removing archive files invalidates a fast
    /// marker even when the settings are unchanged.
    /// </summary>
    private static string BootFingerprint(int fileCount) =>
        $"{Fingerprint()};files={fileCount}";

    /// <summary>
    /// Returns true only when the file and the cache root both exist, total is above zero, and the
    /// stored fingerprint equals the current one for fileCount. For example, a marker written with
    /// files=1200 fails once the mount reports 1201.
    /// </summary>
    public static bool TryReadFastMarker(
        string markerPath,
        int fileCount,
        out int built,
        out int total,
        out int failed)
    {
        built = total = failed = 0;
        // The cache directory must exist as well, so deleting the cache invalidates the marker.
        if (!File.Exists(markerPath) || !Directory.Exists(Engine_TexCache.CacheRoot))
            return false;
        try
        {
            string? fingerprint = null;
            foreach (string line in File.ReadAllLines(markerPath))
            {
                int eq = line.IndexOf('=');
                // Lines with no '=', or with '=' as the first character, are ignored, and so are
                // keys not listed below.
                if (eq <= 0) continue;
                string key = line[..eq], value = line[(eq + 1)..];
                switch (key)
                {
                    case "fingerprint": fingerprint = value; break;
                    // A value that will not parse leaves the output at 0, and a total of 0 makes
                    // the marker count as absent.
                    case "built": int.TryParse(value, out built); break;
                    case "total": int.TryParse(value, out total); break;
                    case "failed": int.TryParse(value, out failed); break;
                }
            }
            return total > 0
                && string.Equals(fingerprint, BootFingerprint(fileCount), StringComparison.Ordinal);
        }
        catch (Exception)
        {
            // Any read or parse failure is treated as having no marker, which forces a rebuild.
            return false;
        }
    }

    /// <summary>
    /// Writes key=value lines in the format that TryReadFastMarker parses. The time uses the local
    /// clock and is never read back by that method.
    /// </summary>
    public static void WriteFastMarker(string markerPath, int fileCount, int built, int total, int failed)
    {
        try
        {
            Directory.CreateDirectory(Engine_TexCache.CacheRoot);
            File.WriteAllText(
                markerPath,
                $"fingerprint={BootFingerprint(fileCount)}\n" +
                $"built={built}\ntotal={total}\nfailed={failed}\n" +
                $"when={DateTime.Now:yyyy-MM-dd HH:mm}\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            GD.PushWarning($"[tex] fast prebuild marker not written: {ex.Message}");
        }
    }

    /// <summary>
    /// Records the full-run result under MarkerPath with the fingerprint alone and no file count,
    /// which is what IsCurrent compares.
    /// </summary>
    private static void WriteMarker(Progress final)
    {
        try
        {
            Directory.CreateDirectory(Engine_TexCache.CacheRoot);
            File.WriteAllText(
                MarkerPath,
                $"fingerprint={Fingerprint()}\n" +
                $"built={final.Built}\ntotal={final.Total}\nfailed={final.Failed}\n" +
                $"when={DateTime.Now:yyyy-MM-dd HH:mm}\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            GD.PushWarning($"[tex] prebuild marker not written: {ex.Message}");
        }
    }

    /// <summary>Whether the cache of this title was built with the current enhancement/codec settings, so the
    /// panel can say it and the user only rebuilds after changing them. Each title has its own cache and its
    /// own marker.</summary>
    public static bool IsCurrent(out string detail) => IsCurrent(Engine_Title.Active, out detail);

    /// <summary>
    /// A missing or unreadable marker returns false and leaves detail empty.
    /// </summary>
    public static bool IsCurrent(Engine_Title title, out string detail)
    {
        detail = string.Empty;
        string markerPath = MarkerPathFor(title);
        if (!File.Exists(markerPath))
            return false;

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            foreach (string line in File.ReadAllLines(markerPath))
            {
                int eq = line.IndexOf('=');
                // Later duplicate keys overwrite earlier ones.
                if (eq > 0)
                    values[line[..eq]] = line[(eq + 1)..];
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        values.TryGetValue("built", out string? built);
        values.TryGetValue("total", out string? total);
        values.TryGetValue("when", out string? when);
        values.TryGetValue("fingerprint", out string? here);

        // Only the fingerprint decides the result, and the counts and time only shape the message.
        // Missing values appear as "?".
        bool same = string.Equals(here, Fingerprint(), StringComparison.Ordinal);
        detail = same
            ? $"Built {built ?? "?"} of {total ?? "?"} on {when ?? "?"}. The game's boot sweep finds them ready."
            : $"Built on {when ?? "?"} for other settings; build again for the current ones.";
        return same;
    }

    /// <summary>
    /// Encode only the directly-loadable texture chain. Unlike
    /// <see cref="Run"/>, this does not build composites such as ORM. A
    /// caller-owned mount can be supplied so one action can include this pass
    /// and the composite pass without two mounts/enumerations.
    /// </summary>
    public static Progress RunTextures(
        string gameDirectory,
        Action<Progress>? report = null,
        CancellationToken cancel = default,
        Lazy<BnkFileSystem>? mount = null)
    {
        // Returns at once with a reason in Current when there is no game data or when enhancement
        // is off.
        if (gameDirectory.Length == 0 || !Directory.Exists(gameDirectory))
            return new Progress(0, 0, 0, 0, "no game data");
        if (!Engine_TexEnhance.Enabled)
            return new Progress(0, 0, 0, 0, "enhancement off");

        // The method mounts and disposes its own filesystem only when the caller passes none. A
        // caller-supplied mount is used but never disposed here.
        using var owned = mount == null ? BnkFileSystem.Mount(gameDirectory) : null;
        var banks = mount?.Value ?? owned!;
        // A matching fast marker skips the whole pass and reports the recorded counts as already
        // complete.
        if (TryReadFastMarker(
            TexturesMarkerPath,
            banks.FileCount,
            out int markerBuilt,
            out int markerTotal,
            out int markerFailed))
        {
            var ready = new Progress(markerTotal, markerTotal, markerBuilt, markerFailed, string.Empty);
            report?.Invoke(ready);
            return ready;
        }

        Func<string, byte[]?> read = path =>
        {
            if (banks.TryGetFile(path, out var file))
            {
                return file!.ReadAllBytes();
            }
            return null;
        };

        // Through EnumerateOnce, a later RunOrm on the same mount reuses this enumeration. Its ORM
        // list reflects OrmEnabled as it stood when that mount was first enumerated.
        var items = EnumerateOnce(banks, out _);
        int total = items.Count;
        int done = 0, built = 0, failed = 0;
        string current = string.Empty;

        var opts = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Engine_TexSettings.Workers),
            CancellationToken = CancellationToken.None,
        };

        Parallel.ForEach(items, opts, item =>
        {
            if (cancel.IsCancellationRequested)
                return;

            bool ok = false;
            try
            {
                ok = Engine_TexLibrary.PrebuildTexture(item.Path, item.Semantic, read);
            }
            catch (Exception) { }

            lock (Gate)
            {
                done++;
                if (ok) built++; else failed++;
                current = item.Path;
            }
            if (report != null && done % 32 == 0)
                report(Snapshot(done, total, built, failed, current));
        });

        var final = Snapshot(done, total, built, failed, current);
        // The fast marker is written even when some items failed, so a texture pass with failures
        // is not retried while the marker matches.
        if (!cancel.IsCancellationRequested && total > 0)
            WriteFastMarker(TexturesMarkerPath, banks.FileCount, final.Built, final.Total, final.Failed);
        report?.Invoke(final);
        return final;
    }

    /// <summary>
    /// The ORM-only counterpart of RunTextures, with the same mount ownership and fast-marker skip.
    /// It is gated on OrmEnabled rather than on enhancement.
    /// </summary>
    public static Progress RunOrm(
        string gameDirectory,
        Action<Progress>? report = null,
        CancellationToken cancel = default,
        Lazy<BnkFileSystem>? mount = null)
    {
        if (gameDirectory.Length == 0 || !Directory.Exists(gameDirectory))
            return new Progress(0, 0, 0, 0, "no game data");
        if (!Engine_TexSettings.OrmEnabled)
            return new Progress(0, 0, 0, 0, "orm disabled");
        using var owned = mount == null ? BnkFileSystem.Mount(gameDirectory) : null;
        var banks = mount?.Value ?? owned!;
        if (TryReadFastMarker(
            OrmMarkerPath,
            banks.FileCount,
            out int markerBuilt,
            out int markerTotal,
            out int markerFailed))
        {
            var ready = new Progress(markerTotal, markerTotal, markerBuilt, markerFailed, string.Empty);
            report?.Invoke(ready);
            return ready;
        }
        Func<string, byte[]?> read = path =>
        {
            if (!banks.TryGetFile(path, out var file))
                return null;

            return file!.ReadAllBytes();
        };
        // Only the ORM list is used here, and it may come from an enumeration already cached by
        // RunTextures.
        EnumerateOnce(banks, out var orm);
        int total = orm.Count;
        int done = 0, built = 0, failed = 0;
        string current = string.Empty;

        var opts = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Engine_TexSettings.Workers),
            CancellationToken = CancellationToken.None,
        };

        Parallel.ForEach(orm, opts, item =>
        {
            if (cancel.IsCancellationRequested)
                return;

            bool ok = false;
            try
            {
                ok = Engine_TexLibrary.PrebuildOrm(
                    item.Specular, item.Normal,
                    item.Min, item.Max, read);
            }
            catch (Exception) { }

            lock (Gate)
            {
                done++;
                if (ok) built++; else failed++;
                // Items may carry only a normal map, so progress then shows that path instead of
                // an empty specular.
                current = item.Specular.Length != 0 ? item.Specular : item.Normal;
            }
            // This pass reports every 16 completions, twice as often as the texture pass.
            if (report != null && done % 16 == 0)
                report(Snapshot(done, total, built, failed, current));
        });

        var final = Snapshot(done, total, built, failed, current);
        // Unlike the texture pass, any failure withholds the marker, so the next call rebuilds
        // every ORM item.
        if (!cancel.IsCancellationRequested && total > 0 && final.Failed == 0)
            WriteFastMarker(OrmMarkerPath, banks.FileCount, final.Built, final.Total, final.Failed);
        report?.Invoke(final);
        return final;
    }


    /// <summary>
    /// Reuses the cached lists only when the weak reference still points at this same filesystem
    /// instance. Enumeration runs outside the lock, so concurrent callers may each enumerate, and
    /// the last one to store wins.
    /// </summary>
    private static List<Item> GetOrEnumerate(BnkFileSystem banks, out List<OrmItem> orm)
    {
        lock (Gate)
        {
            if (_cachedEnumBanks != null &&
                _cachedEnumBanks.TryGetTarget(out var cached) &&
                ReferenceEquals(cached, banks) &&
                _cachedEnumItems != null && _cachedEnumOrms != null)
            {
                orm = _cachedEnumOrms;
                return _cachedEnumItems;
            }
        }
        var items = Enumerate(banks, out orm);
        lock (Gate)
        {
            _cachedEnumBanks = new WeakReference<BnkFileSystem>(banks);
            _cachedEnumItems = items;
            _cachedEnumOrms = orm;
        }
        return items;
    }

    /// <summary>
    /// Packs the counters, already captured by the caller, into a Progress value.
    /// </summary>
    private static Progress Snapshot(
        int done,
        int total,
        int built,
        int failed,
        string current)
    {
        lock (Gate)
        {
            return new Progress(
                done,
                total,
                built,
                failed,
                current);
        }
    }

    /// <summary>
    /// The table holds one Enumeration per filesystem for as long as that object stays alive, and
    /// concurrent callers receive the same stored value.
    /// </summary>
    private static List<Item> EnumerateOnce(BnkFileSystem banks, out List<OrmItem> orm)
    {
        var value = Enumerations.GetValue(
            banks,
            mounted =>
            {
                var items = Enumerate(mounted, out var ormItems);
                return new Enumeration(items, ormItems);
            });
        orm = value.Orm;
        return value.Items;
    }

    /// <summary>
    /// Walks every mounted file once, collecting GUI art directly and material textures from
    /// engine-format models.
    /// </summary>
    private static List<Item> Enumerate(BnkFileSystem banks, out List<OrmItem> orm)
    {
        // Entries are deduplicated by path and semantic together, so one file used as both albedo
        // and specular is built twice.
        var seen = new HashSet<Item>();
        var items = new List<Item>();
        var seenOrm = new HashSet<OrmItem>();
        orm = [];

        void add(string path, TexSemantic semantic)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            var item = new Item(path, semantic);
            if (seen.Add(item))
                items.Add(item);
        }

        foreach (var file in banks.EnumerateAllFiles())
        {
            if (IsUiArt(file.VirtualPath))
            {
                add(file.VirtualPath, TexSemantic.Ui);
                continue;
            }
            if (!file.VirtualPath.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase))
                continue;

            byte[] body;
            // Unreadable files are skipped rather than counted as failures.
            try { body = file.ReadAllBytes(); }
            catch (Exception) { continue; }

            if (!Engine_MdlData.TryParseInfo(body, file.VirtualPath, out var info, out _))
                continue;
            // Stubs and models that are not in the engine format contribute nothing.
            if (info.IsStub || !info.IsEngineFormat)
                continue;

            foreach (var mesh in info.Meshes)
                foreach (var material in mesh.Materials)
                {
                    // Each material adds up to four textures, and add silently drops blank paths.
                    add(material.Diffuse, TexSemantic.Albedo);
                    add(material.Normal, TexSemantic.Normal);
                    add(material.Specular, TexSemantic.Specular);
                    add(material.SelfIllumination, TexSemantic.SelfIllumination);

                    // An ORM job needs at least a specular or a normal map. A missing one is
                    // passed on as an empty string, never as null.
                    if (Engine_TexSettings.OrmEnabled &&
                        (!string.IsNullOrWhiteSpace(material.Specular) ||
                         !string.IsNullOrWhiteSpace(material.Normal)))
                    {
                        var ormItem = new OrmItem(
                            material.Specular ?? string.Empty,
                            material.Normal ?? string.Empty,
                            material.SpecularPowerMin,
                            material.SpecularPowerMax);
                        if (seenOrm.Add(ormItem))
                            orm.Add(ormItem);
                    }
                }
        }

        // GUI art goes first. OrderBy is stable, so each group keeps its discovery order.
        return [.. items.OrderBy(item => item.Semantic == TexSemantic.Ui ? 0 : 1)];
    }

    /// <summary>
    /// Separators are normalised before the prefix check, so a path such as ART\GUI\icon.TEX
    /// matches in any letter case.
    /// </summary>
    private static bool IsUiArt(string virtualPath) =>
        virtualPath.EndsWith(".tex", StringComparison.OrdinalIgnoreCase) &&
        virtualPath.Replace('\\', '/').StartsWith("art/gui/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Its value equality is what the seen set relies on for deduplication.
    /// </summary>
    private readonly record struct Item(string Path, TexSemantic Semantic);
}
