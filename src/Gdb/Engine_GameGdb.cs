using System;
using System.Collections.Generic;
using System.IO;
using Peldelix.Core;
using Peldelix.Level;
using Environment = System.Environment;

namespace Peldelix.Gdb;

/// <summary>
/// The database the guest's props and spawn tables read is only what this builds, and
/// everything else here reports on or corrects it.
/// </summary>
/// <remarks>
/// <para><b>No resolver at all means there is no database, and it is a valid way to run.</b> <see
/// cref="Database"/> is then null and <see cref="TryLookup"/> fails on all of it.</para>
///
/// <para><b>Resolver provided but nothing found is reported.</b> The files that were not found are
/// named, and a database with no records draws a printed warning.</para>
/// </remarks>
public static class Engine_GameGdb
{
    // Held across the whole check-and-set, so the resolver cannot be replaced while a guest read
    // is building against it.
    private static readonly object BuildLock = new();
    /// <summary>
    /// All six cached fields are read and written only under BuildLock.
    /// </summary>
    private static Func<string, byte[]>? _resolver;
    private static GdbMulti? _multi;
    private static List<GdbView>? _supplementalViews;
    private static bool _built;
    /// <summary>
    /// Where the base databases are read from; when unset, they are read from the game's data root.
    /// </summary>
    private static Func<string, byte[]>? _baseResolver;
    /// <summary>
    /// Kept apart from _multi and _built, so SetResolver and Invalidate leave the base cache alone
    /// and only SetBaseResolver clears it.
    /// </summary>
    private static GdbMulti? _baseMulti;
    private static bool _baseBuilt;

    /// <summary>
    /// Installs the resolver every reader here uses, and discards whatever was built against the one it
    /// replaces.
    /// </summary>
    public static void SetResolver(Func<string, byte[]>? resolver)
    {
        lock (BuildLock)
        {
            _resolver = resolver;
            _multi = null;
            _supplementalViews = null;
            _built = false;
        }
    }
    /// <summary>See <see cref="_baseResolver"/> for what this is.</summary>
    public static void SetBaseResolver(Func<string, byte[]>? baseResolver)
    {
        lock (BuildLock)
        {
            _baseResolver = baseResolver;
            _baseMulti = null;
            _baseBuilt = false;
        }
    }
    /// <summary>
    /// Keeps the installed resolver and only drops what was built, so the next read of Database or
    /// GetSupplementalViews rebuilds against the same source.
    /// </summary>
    public static void Invalidate()
    {
        lock (BuildLock)
        {
            _multi = null;
            _supplementalViews = null;
            _built = false;
        }
    }

    /// <summary>
    /// True only for an exact install of <paramref name="read"/> as this process' active database
    /// source.
    /// </summary>
    public static bool MatchesActiveResolver(Func<string, byte[]>? read)
    {
        // A null never matches, even when no resolver is installed.
        if (read == null)
            return false;
        // Delegate equality compares target and method, so a second delegate over the same method
        // and target also matches.
        lock (BuildLock)
            return _resolver != null && Equals(read, _resolver);
    }

    /// <summary>
    /// Reads every supplemental database once for the whole resolver.
    /// </summary>
    public static System.Collections.Generic.List<GdbView> GetSupplementalViews()
    {
        lock (BuildLock)
        {
            // Nothing is cached without a resolver, so a later SetResolver gets a fresh read.
            if (_resolver == null) return new System.Collections.Generic.List<GdbView>();
            if (_supplementalViews == null)
            {
                var list = new System.Collections.Generic.List<GdbView>();
                foreach (var path in Engine_LevelProps.SupplementalGdbPaths)
                {
                    // Bare, then with the game's `data/` data root — two spellings
                    // for the SAME engine path.
                    var blob = _resolver(path) ?? _resolver("data/" + path);
                    // A blob that cannot be parsed contributes nothing.
                    if (blob != null && GdbView.TryParseShared(blob, out var view, out _))
                        list.Add(view);
                }
                _supplementalViews = list;
            }
            // A copy of the list is returned, so callers cannot change the cached one; the views
            // in it are shared.
            return new System.Collections.Generic.List<GdbView>(_supplementalViews);
        }
    }

    /// <summary>
    /// Raw TOC blobs of the supplemental databases for the caller-owned resolver.
    /// </summary>
    public static System.Collections.Generic.List<byte[]> LoadSupplementalBlobs(
        Func<string, byte[]> resolver, bool includeTu = true)
    {
        var blobs = new System.Collections.Generic.List<byte[]>();
        foreach (var path in Engine_LevelProps.SupplementalGdbPaths)
        {
            var toc = resolver(path) ?? resolver("data/" + path);
            // Added even when null, so each path gets one slot, followed by its .tu when one was
            // found.
            blobs.Add(toc);
            if (includeTu)
            {
                var tu = resolver(path + ".tu") ?? resolver("data/" + path + ".tu");
                if (tu != null) blobs.Add(tu);
            }
        }
        return blobs;
    }

    // Reads a base database from the game's data root when no base resolver was set.
    private static byte[]? DefaultBaseFileResolver(string virtualPath)
    {
        var root = Engine_GameData.Resolve();
        if (string.IsNullOrEmpty(root)) return null; // no GameData to read from, so there is no base

        // The read is not case-insensitive on a case-sensitive file-system, so the spelling has to be
        // matched rather than presumed.
        var relative = virtualPath.Replace('\\', '/').TrimStart('/');
        // Separators are normalised first: "\a\b.gdb" becomes "a/b.gdb".
        var full = FindIgnoringCase(root, relative) ?? FindIgnoringCase(root, "data/" + relative);
        return full is null ? null : File.ReadAllBytes(full);
    }

    /// <summary>
    /// Resolves a directory path left to right, comparing one component at a time.
    /// </summary>
    internal static string? FindIgnoringCase(string root, string relative)
    {
        var exact = Path.Combine(root, relative);
        if (File.Exists(exact)) return exact;

        var dir = root;
        // Empty components are dropped, so "a//b" resolves like "a/b". An empty path yields no
        // parts and ends in null.
        var parts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            // Only the last component is matched against files; every earlier one must be a
            // directory.
            var last = i == parts.Length - 1;
            string? hit = null;
            try
            {
                // When several names differ only by case, the first one enumerated wins.
                foreach (var path in last ? Directory.EnumerateFiles(dir) : Directory.EnumerateDirectories(dir))
                    if (string.Equals(Path.GetFileName(path), parts[i], StringComparison.OrdinalIgnoreCase))
                    {
                        hit = path;
                        break;
                    }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            if (hit is null) return null;
            dir = hit;
        }
        return parts.Length == 0 ? null : dir;
    }

    /// <summary>
    /// Reads one base database's bytes, trying it bare and then under the game's own data root —
    /// the same two spellings <see cref="Database"/> reports on for its own inputs.
    /// </summary>
    public static byte[]? ReadBaseBytes(string virtualPath)
    {
        Func<string, byte[]>? r;
        // Only the choice of resolver is made under the lock. The reads themselves run outside it.
        lock (BuildLock) r = _baseResolver ?? DefaultBaseFileResolver;
        return r(virtualPath) ?? r("data/" + virtualPath);
    }

    /// <summary>
    /// The supplemental databases read through the base resolver, without their .tu overrides.
    /// </summary>
    public static GdbMulti? BaseDatabase
    {
        get
        {
            lock (BuildLock)
            {
                if (_baseBuilt) return _baseMulti;
                // The base resolver is read without .tu files, so this is the database before
                // overrides.
                var r = _baseResolver ?? DefaultBaseFileResolver;
                _baseMulti = GdbMulti.Build(LoadSupplementalBlobs(r, includeTu: false));
                // Cache only when a base resolver was set, or when there were bytes to cache;
                // otherwise the files are looked for again on the next read.
                if (_baseMulti != null || _baseResolver != null) _baseBuilt = true;
                return _baseMulti;
            }
        }
    }

    public static GdbMulti? Database
    {
        get
        {
            lock (BuildLock)
            {
                // With no resolver, _multi is null, because SetResolver clears it. Nothing is
                // cached, so installing a resolver later triggers a build.
                if (_built || _resolver == null) return _multi;
                var blobs = LoadSupplementalBlobs(_resolver);         // each file read ONCE for everyone
                var missing = new System.Collections.Generic.List<string>();
                foreach (var path in Engine_LevelProps.SupplementalGdbPaths)
                    if ((_resolver(path) ?? _resolver("data/" + path)) == null) missing.Add(path);
                _multi = GdbMulti.Build(blobs);
                // Set even when the build gives null or no records. The warning then prints once,
                // and nothing is retried until SetResolver or Invalidate.
                _built = true;
                // Printed, not traced: an empty or partly missing database has to show in the log.
                LogPrint(
                    $"[game-gdb] {blobs.Count - missing.Count}/{blobs.Count} database(s) read, {_multi?.RecordCount ?? 0} record(s)"
                    + (missing.Count == 0 ? string.Empty : " — NOT FOUND: " + string.Join(", ", missing))
                    + (_multi == null || _multi.RecordCount == 0
                        ? "  *** every GDB-backed field will be empty ***" : string.Empty));
                return _multi;
            }
        }
    }

    /// <summary>
    /// <see cref="Godot.GD.Print(object[])"/>, skipped when running under a test host.
    /// </summary>
    private static void LogPrint(string message)
    {
        // Matched against both the domain name and the command line, so either one marking a test
        // host silences the log.
        if (AppDomain.CurrentDomain.FriendlyName.Contains("testhost", StringComparison.OrdinalIgnoreCase) ||
            Environment.CommandLine.Contains("testhost", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Any failure to print is swallowed, so logging can never make a database read fail.
        try { Godot.GD.Print(message); } catch { }
    }

    /// <summary>
    /// A record by its 32-bit name hash — the game's own key, which is how every prop and
    /// streaming record names its gdb_maker_param. False when there is no database or no record.
    /// </summary>
    public static bool TryLookupHash(uint hash, out GdbCursor cursor)
    {
        cursor = default;
        var db = Database;
        // Hash 0 is never looked up.
        return db != null && hash != 0 && db.TryLookup(hash, out cursor);
    }

    public static bool TryLookup(string recordName, out GdbCursor cursor)
    {
        cursor = default;
        var db = Database;
        // The name is hashed with Fnv1, so this reaches the same records as TryLookupHash.
        return db != null && !string.IsNullOrEmpty(recordName)
            && db.TryLookup(Engine_GameHash.Fnv1(recordName), out cursor);
    }
}
