using Peldelix.Core;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Peldelix.Textures;

/// <summary>Maps 32-bit resource path hashes back to virtual paths. The index is built lazily from a replaceable path source;
/// explicitly registered paths override source entries with the same hash.</summary>
public static class Engine_TexPathIndex
{
    /// <summary>
    /// Resolve treats this as the empty-string hash and never looks it up.
    /// </summary>
    public const uint NullHash = 0x811C9DC5;

    /// <summary>
    /// One lock guards the source, the registered paths and the built index.
    /// </summary>
    private static readonly object IndexLock = new();
    private static Func<IEnumerable<string>> _paths;
    private static readonly Dictionary<uint, string> _registeredPaths = [];
    private static Dictionary<uint, string> _byPathHash;

    /// <summary>Replaces the path source and drops the built index; a null source also clears the registered paths.</summary>
    public static void SetPathSource(Func<IEnumerable<string>> source)
    {
        lock (IndexLock)
        {
            _paths = source;
            if (source == null)
            {
                _registeredPaths.Clear();
            }
            // The next Resolve or Count rebuilds from the new source.
            _byPathHash = null;
        }
    }

    /// <summary>Registers a virtual path (slashes normalised to backslashes); it survives index rebuilds and overrides the source on a hash collision.</summary>
    public static void RegisterPath(string virtualPath)
    {
        if (string.IsNullOrWhiteSpace(virtualPath))
        {
            return;
        }
        // Normalised before hashing, so "a/b" and "a\b" register under one hash. Source paths are
        // hashed exactly as given.
        string normalised = virtualPath.Trim().Replace('/', '\\');
        uint hash = PathHash(normalised);
        lock (IndexLock)
        {
            _registeredPaths[hash] = normalised;
            // Patches a live index directly, so registering never forces a rebuild.
            if (_byPathHash != null)
            {
                _byPathHash[hash] = normalised;
            }
        }
    }

    /// <summary>Drop the loaded index; the next Resolve rebuilds it from the source.</summary>
    public static void Invalidate()
    {
        lock (IndexLock)
        {
            _byPathHash = null;
        }
    }

    public static uint PathHash(string path) => Engine_GameHash.ResourcePath(path);

    /// <summary>Indexed path count; builds the index if needed.</summary>
    public static int Count
    {
        get
        {
            lock (IndexLock)
            {
                // This can enumerate the whole source while holding the lock.
                BuildLocked();
                return _byPathHash?.Count ?? 0;
            }
        }
    }

    /// <summary>Path behind a hash; null for 0, the empty-string hash, or a hash the index does not hold.</summary>
    public static string Resolve(uint pathHash)
    {
        // Checked outside the lock, so these values never trigger a build.
        if (pathHash == 0 || pathHash == NullHash)
        {
            return null;
        }
        lock (IndexLock)
        {
            BuildLocked();
            return _byPathHash != null && _byPathHash.TryGetValue(pathHash, out string path) ? path : null;
        }
    }

    private static void BuildLocked()
    {
        if (_byPathHash != null)
        {
            return;
        }
        Dictionary<uint, string> built = new();
        if (_paths != null)
        {
            foreach (string p in _paths())
            {
                built.TryAdd(PathHash(p), p); // first path wins
            }
        }
        foreach (KeyValuePair<uint, string> kv in _registeredPaths) // registered paths override same-hash source entries
        {
            built[kv.Key] = kv.Value;
        }
        // Published only after a complete build. If the source throws, the index stays null and
        // the next call retries.
        _byPathHash = built;
    }
}
