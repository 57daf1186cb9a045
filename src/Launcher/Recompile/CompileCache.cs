using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Peldelix.Recompile;

/// <summary>
/// One tree of compile inputs. A file under <see cref="Directory"/> is known to the cache by
/// <see cref="Prefix"/> and its path relative to the tree, so the same sources hash the same
/// wherever the tree sits. A prehashed tree takes its files' hashes from a list made when it was
/// installed; a disk-hashed tree hashes each file it is asked about.
/// </summary>
public sealed class CompileInputRoot
{
    private readonly IReadOnlyDictionary<string, string>? _hashes;
    private readonly Dictionary<string, string> _diskHashes = new(StringComparer.Ordinal);

    private CompileInputRoot(string prefix, string directory, IReadOnlyDictionary<string, string>? hashes, bool tracked)
    {
        Prefix = prefix;
        Directory = Path.GetFullPath(directory);
        _hashes = hashes;
        Tracked = tracked;
    }

    public string Prefix { get; }
    public string Directory { get; }

    /// <summary>Whether the inputs read from this tree are reported in <see cref="CompileCache.TrackedInputs"/>.</summary>
    public bool Tracked { get; }

    /// <summary>A tree whose files' hashes are given, keyed by relative path with forward slashes.</summary>
    public static CompileInputRoot Prehashed(string prefix, string directory, IReadOnlyDictionary<string, string> hashes, bool tracked) =>
        new(prefix, directory, hashes, tracked);

    /// <summary>A tree whose files are hashed from disk when first asked about.</summary>
    public static CompileInputRoot DiskHashed(string prefix, string directory, bool tracked) =>
        new(prefix, directory, null, tracked);

    /// <summary>The file's path relative to this tree, or null when it lies outside it.</summary>
    internal string? Relative(string path)
    {
        string relative = Path.GetRelativePath(Directory, Path.GetFullPath(path));
        if (relative == "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            return null;
        return relative.Replace('\\', '/');
    }

    /// <summary>The hash of a file of this tree; null when it is not there.</summary>
    internal string? Hash(string relative)
    {
        if (_hashes != null)
            return _hashes.TryGetValue(relative, out string? known) ? known : null;
        lock (_diskHashes)
        {
            if (_diskHashes.TryGetValue(relative, out string? hashed))
                return hashed;
            string path = Path.Combine(Directory, relative);
            if (!File.Exists(path))
                return null;
            hashed = CompileCache.HashFile(path);
            _diskHashes[relative] = hashed;
            return hashed;
        }
    }
}

/// <summary>Reads the dependency file a compiler writes (make syntax) into the paths it names.</summary>
public static class CompileDepfile
{
    /// <summary>
    /// The prerequisites of every rule in <paramref name="text"/>, in order and once each: the
    /// targets before each ':' are dropped, line continuations are joined, and escaped spaces,
    /// '#' and '$$' are unescaped.
    /// </summary>
    public static List<string> Parse(string text)
    {
        var paths = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var word = new StringBuilder();
        bool inTargets = true;

        void Finish()
        {
            if (word.Length == 0)
                return;
            string path = word.ToString();
            word.Clear();
            if (!inTargets && seen.Add(path))
                paths.Add(path);
        }

        for (int index = 0; index < text.Length; index++)
        {
            char character = text[index];
            char next = index + 1 < text.Length ? text[index + 1] : '\0';
            if (character == '\\' && (next == '\n' || next == '\r'))
            {
                // A continued line: the break counts as white space.
                Finish();
                index++;
                if (next == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
                    index++;
                continue;
            }
            if (character == '\\' && (next == ' ' || next == '#' || next == '\\' && index + 2 < text.Length && text[index + 2] == ' '))
            {
                word.Append(next);
                index++;
                continue;
            }
            if (character == '$' && next == '$')
            {
                word.Append('$');
                index++;
                continue;
            }
            if (character == '\n' || character == '\r')
            {
                Finish();
                inTargets = true;
                continue;
            }
            if (character == ' ' || character == '\t')
            {
                Finish();
                continue;
            }
            // A ':' ends the targets, unless it is a drive letter's ("C:\...", "C:/...").
            if (character == ':' && inTargets && !(word.Length == 1 && char.IsAsciiLetter(word[0]) && (next == '\\' || next == '/')))
            {
                word.Clear();
                inTargets = false;
                continue;
            }
            word.Append(character);
        }
        Finish();
        return paths;
    }
}

/// <summary>
/// A cache of compiled objects keyed by what they were compiled from, so a compile that has been
/// done before, on the same sources, headers and recipe, is never done again.
///
/// <para>Each entry is a folder under <c>&lt;root&gt;/entries/&lt;key&gt;</c>, the key hashing the
/// recipe, the source's name and hash, and whether the precompiled header was used. It holds the
/// object and <c>inputs.txt</c>, every input the compile read (from its dependency file) by name and
/// hash; an entry whose inputs no longer hash the same is not used. Inputs are named through the
/// <see cref="CompileInputRoot"/>s, so the cache survives the trees moving. Each run is one
/// generation: the entries a run used are stamped with it, and <see cref="KeepOnlyUsed"/> drops
/// the rest.</para>
/// </summary>
public sealed class CompileCache
{
    private const string EntriesFolder = "entries";
    private const string InputsName = "inputs.txt";
    private const string ObjectName = "object.o";
    private const string UsedName = "used.txt";
    private const string GenerationName = "generation.txt";
    private const string PchKey = "pch";
    private static readonly string[] SourceExtensions = { ".c", ".cc", ".cpp", ".cxx" };

    private readonly string _root;
    private readonly IReadOnlyList<CompileInputRoot> _roots;
    private readonly HashSet<string> _sources;
    private readonly string _recipe;
    private readonly long _generation;
    private readonly HashSet<string> _tracked = new(StringComparer.Ordinal);
    private readonly HashSet<string> _found = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private string _pchHash = string.Empty;

    /// <param name="root">The cache folder.</param>
    /// <param name="roots">The trees the compile's inputs come from.</param>
    /// <param name="sources">The input files, by path relative to their tree; the cache is complete when each source among them was found.</param>
    /// <param name="includes">The include folders, which the recipe covers, so moving a header's folder misses.</param>
    /// <param name="recipe">Everything else the objects depend on: compiler version, flags, target.</param>
    public CompileCache(string root, IReadOnlyList<CompileInputRoot> roots, IEnumerable<string> sources,
        IReadOnlyCollection<string> includes, string recipe)
    {
        _root = root;
        _roots = roots;
        _sources = new HashSet<string>(sources.Select(source => source.Replace('\\', '/'))
            .Where(source => SourceExtensions.Contains(Path.GetExtension(source), StringComparer.OrdinalIgnoreCase)), StringComparer.Ordinal);
        _recipe = HashText(recipe + "\n" + string.Join("\n", includes));
        Directory.CreateDirectory(Path.Combine(_root, EntriesFolder));
        string generationPath = Path.Combine(_root, GenerationName);
        long previous = File.Exists(generationPath) && long.TryParse(File.ReadAllText(generationPath).Trim(), out long read) ? read : 0;
        _generation = previous + 1;
        File.WriteAllText(generationPath, _generation.ToString());
        string pch = Path.Combine(EntryDirectory(PchKey), InputsName);
        if (File.Exists(pch) && InputsHold(pch))
            _pchHash = HashText(File.ReadAllText(pch));
    }

    /// <summary>Whether every source the build compiles was found in the cache this run.</summary>
    public bool Complete
    {
        get
        {
            lock (_gate)
                return _sources.Count != 0 && _sources.All(source => _found.Contains(source));
        }
    }

    /// <summary>The names of the tracked trees' files the cached and stored compiles read.</summary>
    public IReadOnlyCollection<string> TrackedInputs
    {
        get
        {
            lock (_gate)
                return _tracked.ToArray();
        }
    }

    /// <summary>Paths by file name, so an include named only by its file name finds every file it may mean.</summary>
    public static ILookup<string, string> FileNameIndex(IReadOnlyDictionary<string, string> files) =>
        files.Keys.ToLookup(path => Path.GetFileName(path.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The bundle files that share their file name with another file in the include folders, one
    /// "name: path, path" line each, sorted. Such a name can resolve to either file, so the text goes
    /// into the recipe: a change in which files share a name changes every key.
    /// </summary>
    public static string SameNames(IEnumerable<string> bundlePaths, ILookup<string, string> index, IEnumerable<string> includes)
    {
        string[] folders = includes.Select(include => include.Replace('\\', '/').TrimEnd('/') + "/").ToArray();
        var lines = new SortedSet<string>(StringComparer.Ordinal);
        foreach (string path in bundlePaths)
        {
            string name = Path.GetFileName(path.Replace('\\', '/'));
            string[] candidates = index[name]
                .Where(candidate => folders.Length == 0 || folders.Any(folder => candidate.Replace('\\', '/').StartsWith(folder, StringComparison.Ordinal)))
                .OrderBy(candidate => candidate, StringComparer.Ordinal)
                .ToArray();
            if (candidates.Length > 1)
                lines.Add(name + ": " + string.Join(", ", candidates));
        }
        return string.Join("\n", lines);
    }

    public static string HashText(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    internal static string HashFile(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// The cached object for <paramref name="source"/>, or null when none fits. <paramref name="extra"/>
    /// is anything else the compile of this one source depends on (its own defines).
    /// </summary>
    public string? Find(string source, string? extra)
    {
        (string name, string? hash) = Describe(source);
        if (hash == null)
            return null;
        string entry = EntryDirectory(Key(name, hash, UsesPch(null), extra));
        string objectPath = Path.Combine(entry, ObjectName);
        string inputs = Path.Combine(entry, InputsName);
        string? hit = null;
        if (File.Exists(objectPath) && File.Exists(inputs) && InputsHold(inputs))
            hit = objectPath;
        else
        {
            entry = EntryDirectory(Key(name, hash, UsesPch(true), extra));
            objectPath = Path.Combine(entry, ObjectName);
            inputs = Path.Combine(entry, InputsName);
            if (_pchHash.Length != 0 && File.Exists(objectPath) && File.Exists(inputs) && InputsHold(inputs))
            {
                hit = objectPath;
                // The object is keyed on the precompiled header, so this run uses that entry too
                // (under the gate: parallel finds stamp the same file).
                lock (_gate)
                    Touch(EntryDirectory(PchKey));
            }
        }
        if (hit == null)
            return null;
        Touch(entry);
        Track(inputs);
        Found(name);
        return hit;
    }

    /// <summary>
    /// Keeps the precompiled header <paramref name="output"/> built from the inputs in the dependency
    /// file text <paramref name="dependencies"/>; the objects stored with it depend on it.
    /// </summary>
    public void StorePch(string dependencies, string output, string? extra, string? copyTo)
    {
        string entry = EntryDirectory(PchKey);
        string inputs = WriteEntry(entry, dependencies, output);
        _pchHash = HashText(File.ReadAllText(inputs));
        if (!string.IsNullOrEmpty(copyTo))
            File.Copy(output, copyTo, true);
    }

    /// <summary>
    /// Keeps the object <paramref name="built"/> compiled from <paramref name="source"/>, which read the
    /// inputs its dependency file text <paramref name="dependencies"/> names; returns the cached copy.
    /// </summary>
    public string Store(string source, string built, string dependencies, bool usesPch, string? extra)
    {
        (string name, string? hash) = Describe(source);
        hash ??= HashFile(source);
        string entry = EntryDirectory(Key(name, hash, UsesPch(usesPch), extra));
        WriteEntry(entry, dependencies, built);
        Found(name);
        return Path.Combine(entry, ObjectName);
    }

    /// <summary>
    /// Drops the entries no run of the last <paramref name="generations"/> used, then, when
    /// <paramref name="maxBytes"/> is above 0, the least recently used until the cache fits.
    /// <paramref name="log"/> hears what was dropped.
    /// </summary>
    public void KeepOnlyUsed(int generations, long maxBytes, Action<string>? log)
    {
        string entries = Path.Combine(_root, EntriesFolder);
        if (!Directory.Exists(entries))
            return;
        var kept = new List<(string Directory, long Generation, long Bytes)>();
        foreach (string entry in Directory.EnumerateDirectories(entries))
        {
            string used = Path.Combine(entry, UsedName);
            long generation = File.Exists(used) && long.TryParse(File.ReadAllText(used).Trim(), out long read) ? read : 0;
            if (generation <= _generation - Math.Max(1, generations))
            {
                TryDeleteDirectory(entry);
                log?.Invoke("compile cache: dropped " + Path.GetFileName(entry));
                continue;
            }
            long bytes = Directory.EnumerateFiles(entry).Sum(file => new FileInfo(file).Length);
            kept.Add((entry, generation, bytes));
        }
        if (maxBytes <= 0)
            return;
        long total = kept.Sum(entry => entry.Bytes);
        foreach (var entry in kept.OrderBy(entry => entry.Generation))
        {
            if (total <= maxBytes)
                break;
            TryDeleteDirectory(entry.Directory);
            total -= entry.Bytes;
            log?.Invoke("compile cache: dropped " + Path.GetFileName(entry.Directory) + " (size)");
        }
    }

    private string UsesPch(bool? usesPch) => usesPch == true ? _pchHash : string.Empty;

    private string Key(string name, string hash, string pch, string? extra) =>
        HashText(_recipe + "\n" + name + "\n" + hash + "\n" + pch + "\n" + (extra ?? string.Empty))[..32];

    private string EntryDirectory(string key) => Path.Combine(_root, EntriesFolder, key);

    /// <summary>A file's name through the input trees (its full path outside them) and its hash.</summary>
    private (string Name, string? Hash) Describe(string path)
    {
        foreach (CompileInputRoot root in _roots)
        {
            string? relative = root.Relative(path);
            if (relative == null)
                continue;
            string? hash = root.Hash(relative);
            if (hash != null)
                return (root.Prefix + relative, hash);
        }
        string full = Path.GetFullPath(path);
        return (full.Replace('\\', '/'), File.Exists(full) ? HashFile(full) : null);
    }

    /// <summary>Whether every input an entry lists still hashes the same.</summary>
    private bool InputsHold(string inputsPath)
    {
        foreach (string line in File.ReadLines(inputsPath))
        {
            int tab = line.IndexOf('\t');
            if (tab <= 0)
                continue;
            string name = line[(tab + 1)..];
            string? now = HashOfName(name);
            if (now == null || !now.Equals(line[..tab], StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    private string? HashOfName(string name)
    {
        foreach (CompileInputRoot root in _roots)
        {
            if (name.StartsWith(root.Prefix, StringComparison.Ordinal))
            {
                string? hash = root.Hash(name[root.Prefix.Length..]);
                if (hash != null)
                    return hash;
            }
        }
        return Path.IsPathRooted(name) && File.Exists(name) ? HashFile(name) : null;
    }

    private string WriteEntry(string entry, string dependencies, string built)
    {
        var lines = new List<string>();
        foreach (string dependency in CompileDepfile.Parse(dependencies))
        {
            (string name, string? hash) = Describe(dependency);
            if (hash != null)
                lines.Add(hash + "\t" + name);
        }
        Directory.CreateDirectory(entry);
        File.Copy(built, Path.Combine(entry, ObjectName), true);
        string inputs = Path.Combine(entry, InputsName);
        File.WriteAllLines(inputs, lines);
        Touch(entry);
        Track(inputs);
        return inputs;
    }

    /// <summary>A source is found under its name and under its path within its tree.</summary>
    private void Found(string name)
    {
        CompileInputRoot? root = _roots.FirstOrDefault(candidate => name.StartsWith(candidate.Prefix, StringComparison.Ordinal));
        lock (_gate)
        {
            _found.Add(name);
            if (root != null)
                _found.Add(name[root.Prefix.Length..]);
        }
    }

    private void Touch(string entry) => File.WriteAllText(Path.Combine(entry, UsedName), _generation.ToString());

    private void Track(string inputsPath)
    {
        foreach (string line in File.ReadLines(inputsPath))
        {
            int tab = line.IndexOf('\t');
            if (tab <= 0)
                continue;
            string name = line[(tab + 1)..];
            CompileInputRoot? root = _roots.FirstOrDefault(candidate => name.StartsWith(candidate.Prefix, StringComparison.Ordinal));
            if (root is { Tracked: true })
                lock (_gate)
                    _tracked.Add(name[root.Prefix.Length..]);
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { Directory.Delete(path, true); } catch (Exception) { }
    }
}
