/*
 * Builds hero entries for adult and child, male and female from a supplied list of model paths,
 * and turns an entry into a composite entity resource on request. Each entry's part models are
 * chosen by matching lowercased path and file-name fragments against the `.mdl` paths the source
 * yields. SetModelSource sets the source, and the entry list is built lazily on the first call to
 * Entries, TryGet or BuildResource. The list is then cached until a different source is set.
 * Lookups compare file names only, ignoring folders and case.
 */
using Godot.Collections;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Models;

namespace Peldelix.Hero;

/// <summary>
/// An assembled hero: display name, sex and age flags, and the part models that make up its
/// composite.
/// </summary>
public sealed class HeroEntry
{
    public string Name { get; init; } = string.Empty;

    public bool Female { get; init; }
    public bool Child { get; init; }

    // The part models, base first, in the order they are added to the composite.
    public List<string> ModelPaths { get; } = new();
    /// <summary>
    /// Kept parallel to ModelPaths, because Add appends to both together, so index i in each list
    /// refers to the same model.
    /// </summary>
    public List<uint> ModelHashes { get; } = new();

    public override string ToString() => Name;
}

public static class Engine_HeroCatalog
{
    // The virtual root the entries resolve under, in the game's own slashes.
    public const string Folder = "hero";
    public const string Extension = ".entity";

    /// <summary>
    /// While this is null, Build does nothing and Entries stays empty.
    /// </summary>
    private static Func<IEnumerable<string>>? _modelSource;
    /// <summary>
    /// Null means the list has not been built yet, or that the source changed since it was built.
    /// </summary>
    private static List<HeroEntry>? _entries;

    public static void SetModelSource(Func<IEnumerable<string>>? source)
    {
        // Passing the same delegate keeps the cached list. Any other value, including null, drops
        // it so the next access rebuilds.
        if (ReferenceEquals(_modelSource, source)) return;
        _modelSource = source;
        _entries = null;
    }

    public static IReadOnlyList<HeroEntry> Entries
    {
        // With no source set, each call returns a new empty list.
        get { Build(); return _entries ?? new List<HeroEntry>(); }
    }

    public static string FileNameOf(HeroEntry entry) => entry.Name + Extension;

    public static string VirtualPathOf(HeroEntry entry) => Folder + "/" + FileNameOf(entry);

    /// <summary>
    /// Only the part after the last slash is compared. For example, `x\hero\HERO FEMALE.entity`
    /// matches the entry named "Hero Female" whatever folder is given.
    /// </summary>
    public static bool TryGet(string virtualPath, out HeroEntry? entry)
    {
        entry = null;
        Build();
        if (_entries is null) return false;
        string norm = virtualPath.Replace('\\', '/');
        int slash = norm.LastIndexOf('/');
        string fileName = slash < 0 ? norm : norm[(slash + 1)..];
        foreach (HeroEntry candidate in _entries)
        {
            if (!string.Equals(FileNameOf(candidate), fileName, StringComparison.OrdinalIgnoreCase)) continue;
            entry = candidate;
            return true;
        }
        return false;
    }

    public static Engine_EntityResource? BuildResource(string virtualPath)
    {
        // When TryGet returns true, entry is set, which is why the null-forgiving access below
        // holds.
        if (!TryGet(virtualPath, out HeroEntry? entry)) return null;
        var composite = new Engine_EntityResource
        {
            EntityName = entry!.Name,
            // Keyed by the virtual path.
            EntityHash = $"0x{Engine_GameHash.ResourcePath(VirtualPathOf(entry)):X8}",
        };
        composite.ModelPaths.AddRange(entry.ModelPaths);
        composite.ModelHashes.AddRange(entry.ModelHashes);
        // Each call builds a new composite and passes it to Engine_EntityIndex.AppendComposite
        // before returning it.
        Engine_EntityIndex.AppendComposite(composite);
        return composite;
    }

    private static void Build()
    {
        // Runs at most once per source.
        if (_entries is not null || _modelSource is null) return;
        var models = new List<string>();
        foreach (string path in _modelSource())
            if (path.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase)) models.Add(path);
        var built = new List<HeroEntry>();
        // Yields entries in the order Hero Male, Hero Child Male, Hero Female, Hero Child Female.
        // Any entry whose body mesh is missing is left out, so the list can hold fewer than four.
        foreach (bool female in new[] { false, true })
            foreach (bool child in new[] { false, true })
            {
                HeroEntry? entry = Assemble(models, female, child);
                if (entry is not null) built.Add(entry);
            }
        _entries = built;
    }

    /// <summary>
    /// Only the body is required. Eye and thin parts that are not found are passed as null, and Add
    /// skips them.
    /// </summary>
    private static HeroEntry? Assemble(List<string> models, bool female, bool child)
    {
        var entry = new HeroEntry
        {
            Name = (child ? "Hero Child " : "Hero ") + (female ? "Female" : "Male"),
            Female = female,
            Child = child,
        };
        if (child)
        {
            // Takes the first path in source order whose file name starts with the prefix. The two
            // prefixes differ after "ch_herochild_", so neither matches the other sex.
            string? body = ByLeaf(models, female ? "ch_herochild_female" : "ch_herochild_male");
            if (body is null) return null;
            Add(entry, body);
            Add(entry, ByLeafSide(models, "ch_eyecase_herochild", left: true));
            Add(entry, ByLeafSide(models, "ch_eyecase_herochild", left: false));
            Add(entry, ByLeafSide(models, "ch_eye_herochild", left: true));
            Add(entry, ByLeafSide(models, "ch_eye_herochild", left: false));
            return entry;
        }
        // Adult parts are matched against the whole lowercased path, not just the file name.
        string gender = female ? "herofemale" : "heromale";
        string? baseMesh = BestBody(models, gender, "morph_body");
        if (baseMesh is null) return null;
        Add(entry, baseMesh);
        Add(entry, BestBody(models, gender, "morph_thin"));
        Add(entry, Eye(models, true));
        Add(entry, Eye(models, false));
        return entry;
    }

    private static string? ByLeaf(List<string> models, string leafPrefix)
    {
        foreach (string path in models)
            if (Leaf(path).StartsWith(leafPrefix, StringComparison.Ordinal)) return path;
        return null;
    }

    private static string? ByLeafSide(List<string> models, string leafPrefix, bool left)
    {
        // The side marker must appear in the file name. For example, `ch_eye_herochild_l.mdl` is
        // the left eye, and the `_` in "ch_eye_" keeps eyecase files from matching.
        string wanted = left ? "_l." : "_r.";
        foreach (string path in models)
        {
            string leaf = Leaf(path);
            if (leaf.StartsWith(leafPrefix, StringComparison.Ordinal)
                && leaf.Contains(wanted, StringComparison.Ordinal)) return path;
        }
        return null;
    }

    /// <summary>
    /// Lowercased file name after the last slash, with backslashes treated as slashes.
    /// </summary>
    private static string Leaf(string path)
    {
        string lower = Lower(path);
        int slash = lower.LastIndexOf('/');
        return slash < 0 ? lower : lower[(slash + 1)..];
    }

    private static void Add(HeroEntry entry, string? path)
    {
        // Skips nulls and repeats. The hash is taken from the path as given, not the lowercased
        // form.
        if (path is null || entry.ModelPaths.Contains(path)) return;
        entry.ModelPaths.Add(path);
        entry.ModelHashes.Add(Engine_GameHash.ResourcePath(path));
    }

    /// <summary>
    /// A candidate must contain the gender and token and must not contain "child". It scores 100,
    /// plus 30 for "ch_"+gender and plus 10 for "/body/" or "_body". For example,
    /// `.../body/ch_heromale_morph_body.mdl` scores 140. Because the comparison is strict, ties
    /// keep the earliest path.
    /// </summary>
    private static string? BestBody(List<string> models, string gender, string token)
    {
        string? best = null;
        int bestScore = 0;
        foreach (string path in models)
        {
            string lower = Lower(path);
            if (!lower.Contains(gender, StringComparison.Ordinal)
                || !lower.Contains(token, StringComparison.Ordinal)
                || lower.Contains("child", StringComparison.Ordinal)) continue;
            int score = 100;
            if (lower.Contains("ch_" + gender, StringComparison.Ordinal)) score += 30;
            if (lower.Contains("/body/", StringComparison.Ordinal) || lower.Contains("_body", StringComparison.Ordinal)) score += 10;
            if (score > bestScore) { bestScore = score; best = path; }
        }
        return best;
    }

    /// <summary>
    /// Eyes ignore gender, so both adult sexes get the same pick. Brown scores 70, blue 60, any
    /// other colour 40, and ties keep the earliest path.
    /// </summary>
    private static string? Eye(List<string> models, bool left)
    {
        string tail = left ? "_l." : "_r.";
        string? best = null;
        int bestScore = 0;
        foreach (string path in models)
        {
            string lower = Lower(path);
            if (!lower.Contains("ch_eye_adult_", StringComparison.Ordinal)
                || !Leaf(path).Contains(tail, StringComparison.Ordinal)
                || Excluded(lower)) continue;
            int score = 40;
            if (lower.Contains("adult_brown", StringComparison.Ordinal)) score += 30;
            else if (lower.Contains("adult_blue", StringComparison.Ordinal)) score += 20;
            if (score > bestScore) { bestScore = score; best = path; }
        }
        return best;
    }

    /// <summary>
    /// Markers may appear anywhere in the lowercased path, folders included.
    /// </summary>
    private static bool Excluded(string lower)
    {
        foreach (string marker in new[] { "blind", "turned", "lucien", "franken", "child", "eyecase" })
            if (lower.Contains(marker, StringComparison.Ordinal)) return true;
        return false;
    }

    private static string Lower(string path) => path.Replace('\\', '/').ToLowerInvariant();
}
