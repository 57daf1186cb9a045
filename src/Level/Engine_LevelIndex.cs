/*
 * Builds the list of playable levels by joining three sources: the level lines of the registry
 * list, every .ghf heightfield in the file system, and the .ehf references inside .engine_level
 * files. Each heightfield goes to the registered level whose folder contains it. Adjacent and main
 * .ehf paths are then attached by file stem, and each heightfield becomes one LevelEntry, sorted
 * by group, level path and variant. Registered levels with no heightfield under their folder
 * produce no entries, and ByGroup wraps Discover for grouped display.
 */
namespace Peldelix.Level;

using System.Text;
using System.Text.RegularExpressions;
using Peldelix.Bnk;

// Discovers loadable levels from the registry list in the game data.
public static class Engine_LevelIndex
{
    /// <summary>
    /// The copy under 'data/' is preferred, and the root copy is read only when it is absent.
    /// </summary>
    public const string RegistryPath = "data/scenarios.list";
    public const string RootRegistryPath = "scenarios.list";

    // One line per level:  level:'<world>/<path>' <sceneCount> 'Name' 'Name'...
    private static readonly Regex LevelLine = new(
        @"level:'([^']+)'\s+(\d+)((?:\s*'[^']*')*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Pulls each quoted name out of the trailing part that LevelLine captures. Empty quotes match
    /// too and are filtered out later.
    /// </summary>
    private static readonly Regex Quoted = new(
        @"'([^']*)'",
        RegexOptions.Compiled);

    private sealed record RegisteredLevel(string World, string Path, string[] Scenarios);

    public static List<LevelEntry> Discover(BnkFileSystem filesystem)
    {
        var registered = ReadRegistry(filesystem);

        // Group heightfields under the longest registered path that is a prefix
        // of them.
        var byRegistered = new Dictionary<RegisteredLevel, List<BnkFile>>();
        foreach (var file in filesystem.EnumerateAllFiles())
        {
            if (!file.VirtualPath.EndsWith(".ghf", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // When registered paths nest, the longest prefix wins, so 'town/market' owns
            // 'worlds/albion/town/market/x.ghf' over 'town'. On equal lengths the earlier registry
            // line keeps it. Matching ignores case, and heightfields under no registered folder
            // are dropped.
            RegisteredLevel owner = null;
            foreach (var level in registered)
            {
                var prefix = $"worlds/{level.World}/{level.Path}/";
                if (!file.VirtualPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (owner == null || level.Path.Length > owner.Path.Length)
                {
                    owner = level;
                }
            }
            if (owner != null)
            {
                if (!byRegistered.TryGetValue(owner, out var files))
                {
                    byRegistered[owner] = files = new List<BnkFile>();
                }
                files.Add(file);
            }
        }

        var adjacency = BuildAdjacency(filesystem);

        // Map each ehf's file-stem (without .ehf) to its virtual
        // path so AdjacentEhfPaths holds resolved paths.
        var ehfByStem = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var file in filesystem.EnumerateAllFiles())
        {
            if (file.VirtualPath.EndsWith(".ehf", StringComparison.OrdinalIgnoreCase))
            {
                // If several .ehf files share a stem, the one enumerated last is kept.
                ehfByStem[StemOf(file.VirtualPath)] = file.VirtualPath;
            }
        }

        var levels = new List<LevelEntry>();
        foreach (var (owner, files) in byRegistered)
        {
            var segments = owner.Path.Split('/');
            // For Path 'town/market', name is 'market' and group is 'town'. A one-segment path
            // 'market' is grouped under the world instead.
            var name = segments[^1];
            // With more than one path segment, the first one is the group.
            var group = segments.Length > 1 ? segments[0] : owner.World;
            // Variants are named only when a level owns more than one heightfield. A single one
            // gets an empty Variant and so the plain scene path.
            var variantSuffix = files.Count > 1;

            files.Sort((a, b) => string.Compare(a.VirtualPath, b.VirtualPath, StringComparison.OrdinalIgnoreCase));
            foreach (var file in files)
            {
                // The stem is the leaf minus '.ghf', an ending the filter above guarantees. It
                // keys both the adjacency map and ehfByStem, so 'town_a.ghf' links to
                // 'town_a.ehf'.
                var stem = file.VirtualPath[(file.VirtualPath.LastIndexOf('/') + 1)..];
                stem = stem[..^".ghf".Length];
                // A stem 'bridge_id_00ff00ff' gives Variant 'bridge', while a stem without that
                // suffix keeps its full name.
                levels.Add(new LevelEntry
                {
                    World = owner.World,
                    LevelPath = owner.Path,
                    Group = group,
                    Name = name,
                    Scenarios = owner.Scenarios,
                    HeightfieldPath = file.VirtualPath,
                    HeightfieldSize = file.Size,
                    Variant = variantSuffix ? IdSuffix.Replace(stem, string.Empty) : string.Empty,
                    AdjacentEhfPaths = adjacency.TryGetValue(stem, out var ehfs) ? ehfs : System.Array.Empty<string>(),
                    MainEhfPath = ehfByStem.TryGetValue(stem, out var mainEhf) ? mainEhf : string.Empty,
                });
            }
        }
        // Orders by group, then registered path, then variant, all ignoring case, so the variants
        // of one level sit together.
        levels.Sort((a, b) =>
        {
            var byGroup = string.Compare(a.Group, b.Group, StringComparison.OrdinalIgnoreCase);
            if (byGroup != 0)
            {
                return byGroup;
            }
            var byPath = string.Compare(a.LevelPath, b.LevelPath, StringComparison.OrdinalIgnoreCase);
            return byPath == 0
                ? string.Compare(a.Variant, b.Variant, StringComparison.OrdinalIgnoreCase)
                : byPath;
        });
        return levels;
    }

    // Map a main heightfield's file-stem (without ".ehf") to the list
    // of adjacent .ehf paths the level's .engine_level declares.
    private static Dictionary<string, string[]> BuildAdjacency(BnkFileSystem filesystem)
    {
        // ehfByName is keyed by leaf with '.ehf', and ghfNames by stem without an extension, so
        // each reference below is tested against both forms.
        var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        var ehfByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var ghfNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var engineFiles = new List<BnkFile>();
        foreach (var f in filesystem.EnumerateAllFiles())
        {
            var p = f.VirtualPath;
            if (p.EndsWith(".ehf", StringComparison.OrdinalIgnoreCase))
            {
                ehfByName[LeafOf(p)] = p;
            }
            else if (p.EndsWith(".ghf", StringComparison.OrdinalIgnoreCase))
            {
                ghfNames.Add(StemOf(p));
            }
            else if (p.EndsWith(".engine_level", StringComparison.OrdinalIgnoreCase))
            {
                engineFiles.Add(f);
            }
        }

        foreach (var ef in engineFiles)
        {
            byte[] data;
            try
            {
                data = ef.ReadAllBytes();
            }
            catch (System.Exception)
            {
                continue;
            }
            var refs = Engine_EngineLevel.ReadEhfReferences(data);
            // A file must name at least a main heightfield and one neighbour to contribute.
            if (refs.Count < 2)
            {
                continue;
            }

            string main = null;
            var adj = new List<string>();
            foreach (var r in refs)
            {
                var leaf = Engine_EngineLevel.LeafOf(r);
                var stem = leaf.EndsWith(".ehf", StringComparison.OrdinalIgnoreCase)
                    ? leaf[..^".ehf".Length]
                    : leaf;

                // The first reference whose stem names an existing .ghf becomes the main one.
                // Every other reference, before or after it, counts as adjacent only if an .ehf
                // with that exact leaf exists, and references matching neither are ignored.
                if (main == null && ghfNames.Contains(stem))
                {
                    main = stem;
                }
                else if (ehfByName.TryGetValue(leaf, out var p))
                {
                    adj.Add(p);
                }
            }
            if (main != null && adj.Count > 0)
            {
                // When two .engine_level files name the same main stem, the later one replaces the
                // earlier list.
                result[main] = adj.ToArray();
            }
        }
        return result;
    }

    private static string LeafOf(string path)
    {
        var i = path.LastIndexOf('/');
        return i < 0 ? path : path[(i + 1)..];
    }

    /// <summary>
    /// 'worlds/a/b.ghf' gives leaf 'b.ghf' and stem 'b'. Only the last dot is cut, so 'x.y.ehf' has
    /// stem 'x.y'.
    /// </summary>
    private static string StemOf(string path)
    {
        var leaf = LeafOf(path);
        var d = leaf.LastIndexOf('.');
        return d < 0 ? leaf : leaf[..d];
    }

    // The trailing id suffix removed from a heightfield's stem to name its variant.
    private static readonly Regex IdSuffix = new(
        @"_id_[0-9a-f]{8}$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static List<RegisteredLevel> ReadRegistry(BnkFileSystem filesystem)
    {
        var levels = new List<RegisteredLevel>();
        // A registry that is missing or cannot be read yields an empty list, and so no levels at
        // all.
        if (!filesystem.TryGetFile(RegistryPath, out var file)
            && !filesystem.TryGetFile(RootRegistryPath, out file))
        {
            return levels;
        }

        string text;
        try
        {
            text = Encoding.UTF8.GetString(file.ReadAllBytes());
        }
        catch (System.Exception)
        {
            return levels;
        }

        foreach (Match match in LevelLine.Matches(text))
        {
            // For level:'albion\town\market' 2 'Day' 'Night', the path becomes
            // 'albion/town/market'. That gives world 'albion', rest 'town/market' and scenarios
            // Day and Night.
            var path = match.Groups[1].Value.Replace('\\', '/').Trim().Trim('/');
            if (path.Length == 0)
            {
                continue;
            }
            var separator = path.IndexOf('/');
            var world = separator < 0 ? path : path[..separator];
            var rest = separator < 0 ? string.Empty : path[(separator + 1)..];
            // A line naming only a world, with no folder under it, registers nothing.
            if (rest.Length == 0)
            {
                continue;
            }
            var names = Quoted.Matches(match.Groups[3].Value)
                              .Select(m => m.Groups[1].Value)
                              .Where(s => s.Length != 0)
                              .ToArray();
            levels.Add(new RegisteredLevel(world, rest, names));
        }
        return levels;
    }

    public static List<IGrouping<string, LevelEntry>> ByGroup(BnkFileSystem filesystem)
    {
        // GroupBy keeps Discover's sorted order inside each group, and only the groups themselves
        // are reordered by key.
        return Discover(filesystem)
            .GroupBy(level => level.Group, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
