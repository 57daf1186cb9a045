/*
 * Maps 32-bit path hashes back to virtual model paths and builds name-based keys for matching
 * placements to models. The tables are built lazily on first lookup from the model source delegate
 * plus any registered paths, all under one lock. Invalidation drops the tables and bumps Version,
 * so the next lookup rebuilds them. When several assets share a hash, Choose ranks them by archive
 * and then by path length. A registered path is placed ahead of scanned ones.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Peldelix.Level;

/// <summary>
/// The resolver behind <c>PROP_MODEL</c> hashes.
/// </summary>
public static class Engine_PropModelIndex
{
    /// <summary>
    /// Starting value of PathHash, so it is also what an empty path hashes to. Resolve treats it,
    /// like zero, as naming nothing.
    /// </summary>
    public const uint NullHash = 2166136261u;
    /// <summary>
    /// The delegate is enumerated afresh on every build.
    /// </summary>
    private static Func<IEnumerable<PropModelAsset>>? _models;
    /// <summary>
    /// Null means the index is not built. BuildLocked assigns it last, so a non-null value marks
    /// the whole index as ready.
    /// </summary>
    private static Dictionary<uint, List<PropModelAsset>>? _byPathHash;
    /// <summary>
    /// BuildLocked fills both with the same KeysFor keys, but each key has a separate list in each
    /// table.
    /// </summary>
    private static Dictionary<string, List<PropModelAsset>>? _byToken;
    private static Dictionary<string, List<PropModelAsset>>? _byCompactKey;
    private static List<(string LowerPath, PropModelAsset Asset)>? _lowerPaths;
    /// <summary>
    /// Memo of ResolveByPath, keyed by the lowercased forward-slash path. It stores null answers
    /// too, so it is dropped whenever the index or a registration changes.
    /// </summary>
    private static Dictionary<string, string?>? _lowerPathCache;
    /// <summary>
    /// Keyed by hash, so a later registration whose path hashes the same replaces the earlier one.
    /// It survives Invalidate and is cleared only when the model source is set to null.
    /// </summary>
    private static readonly Dictionary<uint, PropModelAsset> _registeredPaths = [];

    /// <summary>
    /// Each suffix is tried once, in this order, so "facademid" goes before "facade" or "mid" can
    /// match. For example, "Tower_LOD1" becomes "towerlod1" and then "tower".
    /// </summary>
    private static readonly string[] TokenSuffixes =
        ["facademid", "facade", "lod1", "lod0", "mid"];

    private static readonly string[] EntityPrefixes =
    [
        "NewObjectBuilding",
        "ObjectBuilding",
        "NewObjectFurniture",
        "ObjectFurniture",
        "NewObjectStatic",
        "ObjectStatic",
        "NewObject",
        "Object",
        "Static",
        "New",
    ];

    /// <summary>
    /// EntityKey strips only the first match, so longer prefixes must precede the prefixes they
    /// begin with. "Static" is absent here, so EntityKey keeps it while EntityToken removes it.
    /// </summary>
    private static readonly string[] EntityKeyPrefixes =
    [
        "NewObjectBuilding",
        "ObjectBuilding",
        "NewObjectFurniture",
        "ObjectFurniture",
        "NewObjectStatic",
        "ObjectStatic",
        "NewObject",
        "Object",
        "New",
    ];

    /// <summary>
    /// Guards every table, the registrations and Version. A C# lock is re-entrant, which
    /// ResolveByPath relies on.
    /// </summary>
    private static readonly object IndexLock = new();

    /// <summary>
    /// Passing null also forgets every registered path. A non-null source keeps the registrations
    /// and only invalidates the tables.
    /// </summary>
    public static void SetModelSource(Func<IEnumerable<PropModelAsset>>? source)
    {
        lock (IndexLock)
        {
            _models = source;
            if (source is null) _registeredPaths.Clear();
            InvalidateLocked();
        }
    }

    // Register a virtual path so its hash resolves even without a scanned model source.
    // A registered path is placed first among the candidates for its hash.
    public static void RegisterPath(string? virtualPath, string archivePath = "mod")
    {
        if (string.IsNullOrWhiteSpace(virtualPath)) return;
        // The hash is the same either way, because PathHash ignores case and maps '/' to '\\'.
        var path = virtualPath.Trim().Replace('/', '\\');
        uint hash = PathHash(path);
        var asset = new PropModelAsset(path, archivePath);
        lock (IndexLock)
        {
            _registeredPaths[hash] = asset;
            // If the index is not built yet, BuildLocked will overlay this entry from
            // _registeredPaths. If it is built, only the hash table is patched in place; the token
            // and compact-key tables are left unchanged.
            if (_byPathHash is not null)
            {
                if (!_byPathHash.TryGetValue(hash, out var candidates))
                {
                    candidates = [];
                    _byPathHash[hash] = candidates;
                }
                else candidates.RemoveAll(a => string.Equals(
                    a.VirtualPath, path, StringComparison.OrdinalIgnoreCase));
                // Any same-path entry was removed above, ignoring case. Inserting at 0 lets Choose
                // keep this entry on ties.
                candidates.Insert(0, asset);
            }
            // A memoised answer, even a null one, may now be stale.
            _lowerPathCache = null;
            Version++;
        }
    }

    /// <summary>Monotonic generation.</summary>
    public static int Version { get; private set; }

    /// <summary>Call if assets load after the first lookup.</summary>
    public static void Invalidate()
    {
        lock (IndexLock) InvalidateLocked();
    }

    private static void InvalidateLocked()
    {
        Version++;
        _byPathHash = null;
        _byToken = _byCompactKey = null;
        _lowerPaths = null;
        _lowerPathCache = null;
    }

    /// <summary>The retail path hash: FNV-1 over the lowercase, backslash-normalised path.</summary>
    public static uint PathHash(string path)
    {
        uint h = NullHash;
        foreach (char c in path.ToLowerInvariant())
        {
            // The byte cast keeps only the low 8 bits of each char, so '/' and '\\' hash alike,
            // and non-ASCII characters can collide.
            byte b = (byte)(c == '/' ? '\\' : c);
            // Multiply-then-XOR order, wrapping modulo 2^32. For example, "Props/Crate.mdl" and
            // "props\\crate.mdl" give the same hash.
            h *= 16777619u;
            h ^= b;
        }
        return h;
    }

    /// <summary>Number of distinct path hashes indexed. Zero before any asset is registered.</summary>
    public static int Count
    {
        get { Build(); return _byPathHash?.Count ?? 0; }
    }

    /// <summary>Resolve a virtual path through its path hash; results are memoised per path.</summary>
    public static string? ResolveByPath(string path)
    {
        if (path.Length == 0) return null;
        // The memo key uses forward slashes, but PathHash still receives the original path.
        string lower = path.Replace('\\', '/').ToLowerInvariant();
        lock (IndexLock)
        {
            if (_lowerPathCache is not null && _lowerPathCache.TryGetValue(lower, out var hit))
                return hit;
            // The lock is re-entrant, so Resolve can take it again.
            string? resolved = Resolve(PathHash(path), Array.Empty<string>());
            BuildLocked();
            _lowerPathCache ??= [];
            // Null results are memoised until the next invalidation or registration.
            _lowerPathCache[lower] = resolved;
            return resolved;
        }
    }

    /// <summary>What a placement is called: lowercase name without underscores, minus LOD and facade suffixes.</summary>
    public static string ModelToken(string name)
    {
        var key = new StringBuilder(name.Length);
        foreach (char c in name)
            if (c is not '_') key.Append(char.ToLowerInvariant(c));
        var token = key.ToString();
        // Each suffix is stripped only if something would remain, so "mid" alone stays "mid".
        // "boxlod0mid" loses only "mid", because "lod0" was checked before "mid" was removed.
        foreach (string q in TokenSuffixes)
            if (token.Length > q.Length && token.EndsWith(q, StringComparison.Ordinal))
                token = token[..^q.Length];
        return token;
    }

    /// <summary>
    /// Strips a trailing numeric serial, then prefixes, then applies ModelToken. For example,
    /// "ObjectStatic_Crate_03" → "ObjectStatic_Crate" → "_Crate" → "crate".
    /// </summary>
    public static string EntityToken(string entityName)
    {
        string name = entityName;
        int sep = name.LastIndexOf('_');
        // A serial needs at least one character after the last underscore, and all of them ASCII
        // digits. "Lamp_" and "Lamp_2b" keep their tails.
        bool serial = sep >= 0 && sep + 1 < name.Length;
        for (int i = sep + 1; serial && i < name.Length; i++)
            if (!char.IsAsciiDigit(name[i])) serial = false;
        if (serial) name = name[..sep];

        bool stripped = true;
        // Repeats until no prefix matches, so "NewStaticLamp" loses "New" and then "Static".
        while (stripped)
        {
            stripped = false;
            foreach (string p in EntityPrefixes)
            {
                // A name equal to or shorter than the prefix is kept whole.
                if (name.Length <= p.Length || !name.StartsWith(p, StringComparison.Ordinal))
                    continue;
                name = name[p.Length..];
                stripped = true;
                break;
            }
        }

        return ModelToken(name);
    }

    public static IReadOnlyList<PropModelAsset> ByCompactKey(string key)
    {
        Build();
        return _byCompactKey is not null && _byCompactKey.TryGetValue(key, out var found)
            ? found
            : Array.Empty<PropModelAsset>();
    }

    public static IEnumerable<KeyValuePair<string, List<PropModelAsset>>> CompactKeys()
    {
        Build();
        return _byCompactKey ?? [];
    }

    /// <summary>
    /// With no preferred archives, this gives -5000 for a model_headers archive, 100 for
    /// globals_models.bnk, 50 for other _models.bnk archives and 0 otherwise.
    /// </summary>
    public static int ArchivePreference(string archivePath)
        => ArchiveScore(archivePath, Array.Empty<string>());

    /// <summary>
    /// Unlike EntityToken, the serial stays, because only letters and digits are filtered. For
    /// example, "NewObjectFurniture_Chair_02" → "chair02".
    /// </summary>
    public static string EntityKey(string entityName)
    {
        string name = entityName;
        foreach (string p in EntityKeyPrefixes)
            if (name.Length > p.Length && name.StartsWith(p, StringComparison.Ordinal))
            {
                name = name[p.Length..];
                break;
            }
        var key = new StringBuilder(name.Length);
        foreach (char c in name)
            if (char.IsLetterOrDigit(c)) key.Append(char.ToLowerInvariant(c));
        return key.ToString();
    }

    public static IEnumerable<string> KeysFor(string virtualPath, string name)
    {
        var keys = new List<string>();
        // Skips empty values and duplicates, so each key appears once.
        static void Add(string value, ref List<string> output)
        {
            if (value.Length != 0 && !output.Contains(value)) output.Add(value);
        }
        Add(ModelToken(name), ref keys);
        Add(Engine_GmdLayout.CompactKey(name), ref keys);
        string token = ModelToken(name);
        // Only models named exterior or interior also get keys from their parent folder.
        if (token != "exterior" && token != "interior") return keys;
        string path = virtualPath.Replace('\\', '/');
        int slash = path.LastIndexOf('/');
        if (slash <= 0) return keys;
        string parent = path[..slash];
        int parentSlash = parent.LastIndexOf('/');
        string parentName = parentSlash < 0 ? parent : parent[(parentSlash + 1)..];
        Add(ModelToken(parentName), ref keys);
        Add(Engine_GmdLayout.CompactKey(parentName), ref keys);
        // For example, "props/house01/exterior.mdl" adds "house01" and "house01exterior", plus
        // their compact forms.
        Add(ModelToken(parentName) + token, ref keys);
        Add(Engine_GmdLayout.CompactKey(parentName) + token, ref keys);
        return keys;
    }

    private static string NameWithoutExtension(string path)
    {
        int slash = path.LastIndexOfAny(['/', '\\']);
        string name = slash < 0 ? path : path[(slash + 1)..];
        int dot = name.LastIndexOf('.');
        // A leading dot is not treated as an extension, and only the last dot counts: "a/b.c.mdl"
        // gives "b.c".
        return dot > 0 ? name[..dot] : name;
    }

    /// <summary>Resolve a path hash to a model path, or <c>null</c> if it names no model we know.</summary>
    public static string? Resolve(uint pathHash, IReadOnlyList<string>? preferredArchives = null)
    {
        if (pathHash == 0 || pathHash == NullHash) return null;
        lock (IndexLock)
        {
            BuildLocked();
            if (_byPathHash is null || !_byPathHash.TryGetValue(pathHash, out var candidates)
                || candidates.Count == 0) return null;
            return Choose(candidates, preferredArchives ?? Array.Empty<string>());
        }
    }

    private static string Choose(List<PropModelAsset> candidates, IReadOnlyList<string> preferredArchives)
    {
        PropModelAsset best = candidates[0];
        if (candidates.Count == 1) return best.VirtualPath;

        int bestScore = int.MinValue;
        foreach (var candidate in candidates)
        {
            int score = ArchiveScore(candidate.ArchivePath, preferredArchives);
            // Within one archive rank, shorter paths win; length is capped at 200. For example, a
            // 30-character path in globals_models.bnk scores 70 and beats a 20-character path in
            // another _models.bnk at 30. Preferring that second archive lifts it to 3980.
            score -= Math.Min(candidate.VirtualPath.Length, 200);
            // Only a strictly greater score replaces the current best, so ties keep the earlier
            // candidate.
            if (score <= bestScore) continue;
            best = candidate;
            bestScore = score;
        }
        return best.VirtualPath;
    }

    private static int ArchiveScore(string archivePath, IReadOnlyList<string> preferred)
    {
        // Header archives rank lowest even when they are listed as preferred.
        if (archivePath.Contains("model_headers", StringComparison.OrdinalIgnoreCase))
            return -5000;
        for (int i = 0; i < preferred.Count; i++)
            if (EndsWithNormalised(archivePath, preferred[i]))
                return 4000 - i;
        if (EndsWithNormalised(archivePath, "globals_models.bnk"))
            return 100;
        return EndsWithNormalised(archivePath, "_models.bnk") ? 50 : 0;
    }

    /// <summary>
    /// The path is lowercased and '\\' is mapped to '/', but the suffix is compared as given. A
    /// suffix therefore matches only if it is already lowercase with forward slashes.
    /// </summary>
    internal static bool EndsWithNormalised(string path, string suffix)
    {
        if (suffix.Length > path.Length) return false;
        int offset = path.Length - suffix.Length;
        for (int i = 0; i < suffix.Length; i++)
            if (char.ToLowerInvariant(path[offset + i] == '\\' ? '/' : path[offset + i]) != suffix[i])
                return false;
        return true;
    }

    private static void Build()
    {
        lock (IndexLock)
            BuildLocked();
    }

    private static void BuildLocked()
    {
        // With neither a source nor a registration, nothing is built and lookups return null.
        if (_byPathHash is not null || (_models is null && _registeredPaths.Count == 0)) return;
        var byPathHash = new Dictionary<uint, List<PropModelAsset>>();
        var byToken = new Dictionary<string, List<PropModelAsset>>();
        var byCompactKey = new Dictionary<string, List<PropModelAsset>>();
        var lower = new List<(string LowerPath, PropModelAsset Asset)>();

        if (_models is not null)
        foreach (var asset in _models())
        {
            if (asset.VirtualPath.Length == 0) continue;

            uint hash = PathHash(asset.VirtualPath);
            if (!byPathHash.TryGetValue(hash, out var candidates))
            {
                candidates = [];
                byPathHash[hash] = candidates;
            }
            candidates.Add(asset);
            lower.Add((asset.VirtualPath.Replace('\\', '/').ToLowerInvariant(), asset));

            string name = NameWithoutExtension(asset.VirtualPath);
            // Each asset goes into both key tables under every key that KeysFor gives.
            foreach (string key in KeysFor(asset.VirtualPath, name))
            {
                if (!byCompactKey.TryGetValue(key, out var compactList))
                    byCompactKey[key] = compactList = [];
                compactList.Add(asset);
                if (!byToken.TryGetValue(key, out var list))
                    byToken[key] = list = [];
                list.Add(asset);
            }
        }
        // Overlay explicitly registered virtual paths on top of any scanned pool. A scanned
        // entry with the same path is replaced, and the registered one is placed first.
        foreach (var (hash, reg) in _registeredPaths)
        {
            if (!byPathHash.TryGetValue(hash, out var candidates))
                byPathHash[hash] = candidates = [];
            else candidates.RemoveAll(a => string.Equals(
                a.VirtualPath, reg.VirtualPath, StringComparison.OrdinalIgnoreCase));
            candidates.Insert(0, reg);
        }
        // The tables are published only after a full pass, so if the source throws, nothing is
        // assigned and the next lookup retries.
        _byToken = byToken;
        _byCompactKey = byCompactKey;
        _lowerPaths = lower;
        _byPathHash = byPathHash;
    }

}
