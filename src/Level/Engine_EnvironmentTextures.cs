using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using Peldelix.Core;
using Peldelix.Textures;

namespace Peldelix.Level;

/// <summary>
/// Resolution and decode of the extracted environment textures.  Sky overlays, cloud maps
/// and cloud density maps are loaded the same way, so the hash-to-path index is shared.
/// </summary>
public static class Engine_EnvironmentTextures
{
    /// <summary>The hash's start value.</summary>
    public const uint NullHash = 2166136261u;

    private static Func<IEnumerable<string>> _texturePaths;

    /// <summary>
    /// Registers the pool of loadable texture paths used to resolve zone texture hashes.
    /// </summary>
    public static void SetTexturePathSource(Func<IEnumerable<string>> source)
    {
        _texturePaths = source;
    }

    /// <summary>
    /// FNV-1 32 with forward slashes read as backslashes.  <paramref name="lowercase" />
    /// lower-cases the value first; false hashes it in its original case.
    /// </summary>
    public static uint Hash(string value, bool lowercase)
    {
        // Lower-casing uses the invariant culture, so results do not depend on the thread's
        // locale.
        if (lowercase)
        {
            value = value.ToLowerInvariant();
        }
        uint hash = NullHash;
        foreach (char character in value)
        {
            // Each char is cut to its low byte, so characters above U+00FF can share a hash with
            // others. '/' is hashed as '\' so both separator styles match.
            byte valueByte = (byte)(character == '/' ? '\\' : character);
            // Multiply comes before XOR. Swapping the two steps yields different hashes that no
            // longer match those stored in zones.
            hash *= 16777619u;
            hash ^= valueByte;
        }
        return hash;
    }

    /// <summary>Resolves an environment texture hash to an extracted asset path.</summary>
    public static string ResolvePath(uint hash)
    {
        // 0 and the start value both mean no texture, and so does having no registered source.
        if (hash == 0 || hash == NullHash || _texturePaths == null)
        {
            return null;
        }
        if (Index(false).TryGetValue(hash, out string path))
        {
            return path;
        }
        // A miss may rebuild the index, so paths added to the source since the last build can
        // still be found.
        return Index(true).TryGetValue(hash, out path) ? path : null;
    }

    private static Dictionary<uint, string> Index(bool missed)
    {
        // Read outside the lock. A source registered since the last build differs by reference and
        // forces a rebuild.
        Func<IEnumerable<string>> source = _texturePaths;
        lock (IndexGate)
        {
            long now = Stopwatch.GetTimestamp();
            // A hit never rebuilds; a miss rebuilds at most once every 10 seconds.
            bool stale = missed && now - _indexBuilt > 10 * Stopwatch.Frequency;
            if (_index != null && ReferenceEquals(_indexSource, source) && !stale)
            {
                return _index;
            }
            _indexBuilt = now;
            Dictionary<uint, string> index = new();
            if (source != null)
            {
                // The source is enumerated while the lock is held.
                foreach (string candidate in source())
                {
                    int slash = candidate.LastIndexOf('/');
                    string filename = slash < 0 ? candidate : candidate.Substring(slash + 1);
                    // Four keys per path: the full path and the file name, each lower-cased and
                    // as-is. TryAdd keeps the first path for a hash, so earlier candidates win on
                    // collisions.
                    index.TryAdd(Hash(candidate, true), candidate);
                    index.TryAdd(Hash(filename, true), candidate);
                    index.TryAdd(Hash(candidate, false), candidate);
                    index.TryAdd(Hash(filename, false), candidate);
                }
            }
            _index = index;
            _indexSource = source;
            return index;
        }
    }

    private static readonly object IndexGate = new();
    private static Dictionary<uint, string> _index;
    private static Func<IEnumerable<string>> _indexSource;
    private static long _indexBuilt;

    /// <summary>
    /// Loads the environment texture with the given hash into Godot.
    /// </summary>
    public static Texture2D Load(uint hash, Func<string, byte[]> read, out string path)
        => Load(hash, read, out path, out _);

    /// <summary>As <see cref="Load(uint, Func{string, byte[]}, out string)" />, and whether it carries real alpha.</summary>
    public static Texture2D Load(uint hash, Func<string, byte[]> read, out string path, out bool hasAlpha)
    {
        // Empty rather than null when the hash does not resolve.
        path = string.Empty;
        hasAlpha = false;
        string resolved = ResolvePath(hash);
        if (resolved == null)
        {
            return null;
        }
        path = resolved;
        byte[] bytes = read(resolved);
        if (bytes == null)
        {
            return null;
        }
        return Engine_TexImage.TryCreateTexture(bytes, out hasAlpha, out _);
    }
}
