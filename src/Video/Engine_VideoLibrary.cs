using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Peldelix.Video;

/// <summary>
/// The game's movies, as plain files on disk.
///
/// The <c>.bik</c> videos are ordinary Bink files in the install folder, so the library points
/// at that folder and reads each file straight off disk.
/// </summary>
public sealed class Engine_VideoLibrary
{
    public int Count => _byName.Count;

    /// <summary>
    /// Everything the library holds, as the names a game asks for (the file's base name, for
    /// instance <c>BA_INTRO</c>), taken from the same index the loader reads.
    /// </summary>
    public IReadOnlyList<string> Names { get; private set; } = Array.Empty<string>();

    /// <summary>The folder the library was built from.</summary>
    public string Directory { get; private set; } = string.Empty;

    /// <summary>Build the library from the install folder.</summary>
    public static Engine_VideoLibrary Load(string gameDataRoot)
    {
        var library = new Engine_VideoLibrary();
        // An empty root gives an empty library: Count 0 and no Names.
        if (string.IsNullOrEmpty(gameDataRoot)) return library;

        // The root itself or its data/ folder, whichever first holds art/videos or language.
        foreach (var candidate in new[] { gameDataRoot, System.IO.Path.Combine(gameDataRoot, "data") })
        {
            var videos = System.IO.Path.Combine(candidate, "art", "videos");
            var language = System.IO.Path.Combine(candidate, "language");
            if (!System.IO.Directory.Exists(videos) && !System.IO.Directory.Exists(language))
                continue;

            library.Directory = candidate;
            // The base folder is indexed first so its names win in _byName.
            library.IndexFolder(candidate, videos);

            // Localised movies live per language: language/<LANG>/videos/*.bik.
            // They are indexed after the base folder, so a base copy of the same name wins.
            try
            {
                if (System.IO.Directory.Exists(language))
                    foreach (var langDir in System.IO.Directory.EnumerateDirectories(language).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                        library.IndexFolder(candidate, System.IO.Path.Combine(langDir, "videos"));
            }
            catch (Exception) { /* an unreadable folder is just "no movies here" */ }

            // Only the first matching candidate is indexed. Once the root matches, data/ is never
            // tried.
            break;
        }

        // Names is a snapshot and reflects only what was indexed above.
        library.Names = library._byName.Keys.ToArray();
        return library;
    }

    /// <summary>
    /// One pass over one folder of clips. Names and relative paths are kept
    /// separately because the two aren't the same keyspace.
    /// </summary>
    private void IndexFolder(string root, string folder)
    {
        if (!System.IO.Directory.Exists(folder)) return;
        // A failure partway keeps whatever was indexed before it.
        try
        {
            // Sorted so the copy that wins a name does not depend on the order the file system
            // lists files.
            foreach (var file in System.IO.Directory.EnumerateFiles(folder, "*.bik", SearchOption.AllDirectories)
                                                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                // TryAdd, so the first copy of a name wins.
                _byName.TryAdd(System.IO.Path.GetFileNameWithoutExtension(file), file);
                // Keys are relative to the chosen candidate. With root/data chosen,
                // data/art/videos/X.bik is stored as art/videos/X.bik, which is why RelativeKey
                // drops data/.
                _byRelativePath[System.IO.Path.GetRelativePath(root, file).Replace('\\', '/')] = file;
            }
        }
        catch (Exception) { /* an unreadable folder is just "nothing here" */ }
    }

    /// <summary>
    /// Clips keyed by base name and by path relative to the install root, both case-insensitively,
    /// so a lookup works with either <c>BA_IP1</c> or <c>data/art/videos/BA_IP1.bik</c>.
    /// </summary>
    private readonly Dictionary<string, string> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _byRelativePath = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The file's bytes, or <c>null</c> when the library doesn't have it. <paramref name="nameOrPath"/> may be a bare name or any spelling of a path.</summary>
    public byte[]? Read(string nameOrPath)
    {
        var file = Resolve(nameOrPath);
        if (file == null) return null;
        // An unreadable file counts as absent, so the loader falls back to its resolver.
        try { return File.ReadAllBytes(file); }
        catch (Exception) { return null; }
    }

    public bool Contains(string nameOrPath) => Resolve(nameOrPath) != null;

    private string? Resolve(string nameOrPath)
    {
        // A caller may hand a full spelling: data/art/videos/BA_IP1.bik, ~/BA_IP1.bik.
        // Only the leaf is the name; the directories never are.
        var name = RelativeKey(nameOrPath);
        if (name.Length > 0 && _byRelativePath.TryGetValue(name, out var path))
            return path;

        // Then the base name: art/videos/BA_IP1.bik, ~/BA_IP1.bik and BA_IP1 all give BA_IP1.
        var key = Path.GetFileNameWithoutExtension(name);
        return key.Length == 0 || !_byName.TryGetValue(key, out var byName) ? null : byName;
    }

    /// <summary>
    /// Fold whatever spelling the caller handed in down to the one the
    /// movies are indexed under: forward slashes, nothing up to a colon, no <c>data/</c> prefix,
    /// no leading or trailing slash.
    /// </summary>
    private static string RelativeKey(string nameOrPath)
    {
        var key = nameOrPath.Replace('\\', '/').TrimEnd('/');
        // Only the text up to the first colon is dropped, and only one leading data/.
        int colon = key.IndexOf(':');
        if (colon >= 0) key = key[(colon + 1)..];      // <game>:\... or game://
        key = key.TrimStart('/');
        if (key.StartsWith("data/", StringComparison.OrdinalIgnoreCase)) key = key["data/".Length..];
        return key;
    }
}
