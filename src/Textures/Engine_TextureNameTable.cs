/*
 * Builds a lookup from the engine hash of each texture path to that path, by scanning a directory
 * tree or taking a given list, optionally filtered by extension; both factories feed Add, which
 * normalizes each path and hashes it so lookups by hash succeed.
 */
using System.Collections;
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Ui;

namespace Peldelix.Textures;

/// <summary>
/// Resolves engine texture hashes to paths under a data root.
///
/// Hashes with no matching file are simply absent: a UV reference that
/// never resolves is not an error.
/// </summary>
public sealed class Engine_TextureNameTable
{
    private readonly Dictionary<uint, string> _byHash = new();

    public int Count => _byHash.Count;

    public static Engine_TextureNameTable FromDirectory(
        string root,
        IEnumerable<string> extensions = null)
    {
        var table = new Engine_TextureNameTable();
        // A missing root gives an empty table rather than an error.
        if (!Directory.Exists(root))
        {
            return table;
        }

        // A null set means no filter; extensions are kept without the leading dot and compared
        // ignoring case, so ".DDS" and "dds" both accept "a/b.dds".
        HashSet<string> wanted = null;
        if (extensions != null)
        {
            wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var extension in extensions)
            {
                wanted.Add(extension.TrimStart('.'));
            }
        }

        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            if (wanted != null)
            {
                var extension = Path.GetExtension(file).TrimStart('.');
                if (!wanted.Contains(extension))
                {
                    continue;
                }
            }

            // Stored relative to root, so the hashed text matches the engine's path form rather
            // than the absolute disk path.
            table.Add(Path.GetRelativePath(root, file));
        }

        return table;
    }

    public static Engine_TextureNameTable FromPaths(
        IEnumerable<string> paths,
        IEnumerable<string> extensions = null)
    {
        var table = new Engine_TextureNameTable();
        HashSet<string> wanted = null;
        if (extensions != null)
        {
            wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var extension in extensions)
            {
                wanted.Add(extension.TrimStart('.'));
            }
        }

        foreach (var path in paths)
        {
            if (wanted != null)
            {
                var extension = Path.GetExtension(path).TrimStart('.');
                if (!wanted.Contains(extension))
                {
                    continue;
                }
            }

            table.Add(path);
        }

        return table;
    }

    public void Add(string relativePath)
    {
        // Paths are hashed with backslashes and in lower case.
        var normalized = relativePath.Replace('/', '\\').ToLowerInvariant();
        // The indexer overwrites, so "A/b.dds" and "a\b.dds" share one entry and the last one
        // added wins, as does any later path with an equal hash.
        _byHash[Engine_GameHash.ResourcePath(normalized)] = normalized;
    }

    public bool TryResolve(uint hash, out string path)
    {
        return _byHash.TryGetValue(hash, out path);
    }

    public string Resolve(FacUvRecord uv)
    {
        // Unresolved hashes give an empty string, never null.
        return _byHash.TryGetValue(uv.TextureHash, out var path) ? path : string.Empty;
    }

    public IReadOnlyDictionary<uint, string> Entries => _byHash;
}
