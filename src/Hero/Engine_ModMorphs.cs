using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Peldelix.Core;
using Peldelix.Mods;

namespace Peldelix.Hero;

/// The morph sliders mods declare: each enabled mod may ship a morphs.json, an array of
/// { "name", "label", "default", "min", "max", "step" } entries, shown as sliders in Settings.
///
/// The id is fnv1a of the morph's scoped name (`mod.name`), kept at or above
/// <see cref="FirstId"/> so it never collides with the stock morphs.
public static class Engine_ModMorphs {
    /// The manifest each enabled mod may ship.
    public const string ManifestPath = "morphs.json";

    /// A mod's morph id. Top bit masked off, so the value stays non-negative, and moved
    /// past the stock range when it falls below <see cref="FirstId"/>.
    public static uint Id(string scoped)
    {
        // Trimmed and lowercased first, so "Mod.Glow" and " mod.glow" get one id. The mask keeps
        // the hash in 0..0x7FFF_FFFF.
        var id = Engine_GameHash.Fnv1((scoped ?? string.Empty).Trim().ToLowerInvariant()) & 0x7FFF_FFFFu;
        // A masked hash under FirstId is lifted by it, so a hash of 10 becomes 266 and no mod id
        // lands in 0..255.
        return id >= FirstId ? id : id + FirstId;
    }

    /// The keep-store key of a morph's weight: `morph.<id>`.
    public static string StoreKey(uint id) =>
        StorePrefix + id.ToString(CultureInfo.InvariantCulture);

    public const string StorePrefix = "morph.";

    /// `0x` plus eight lowercase hex digits: how a path selector spells a morph id.
    public static string Hex(uint id) => "0x" + id.ToString("x8", CultureInfo.InvariantCulture);

    /// Only the spelling Hex prints.
    public static uint? ParseId(string text)
    {
        // Null reads as empty. "0X" passes too, and hex digits of either case. "0x" alone or more
        // than eight digits gives null.
        text = (text ?? string.Empty).Trim();
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && uint.TryParse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var id)
            ? id
            : null;
    }

    /// What a path's morph selector names: a "0x" id, a scoped name, or a bare one
    /// scoped to `mod`.
    public static uint? Resolve(string reference, string mod)
    {
        reference = (reference ?? string.Empty).Trim();
        if (reference.Length == 0) return null;
        // The id spelling is tried before the dot test, so "0x1f" is always read as an id, never
        // as a name.
        if (ParseId(reference) is { } direct) return direct;
        // Manifest names cannot hold a dot, so a dot marks a name that is already scoped.
        if (reference.Contains('.')) return Id(reference);
        // A bare name without a mod has nothing to scope it to.
        return string.IsNullOrEmpty(mod) ? null : Id(mod + "." + reference);
    }

    static List<ModMorph> _registry;

    /// Bumps on every reload, so a Settings section redraws its sliders.
    public static int Generation { get; private set; }

    /// <summary>
    /// Loads on first read and caches the result until Reload or Set. An empty result from a failed
    /// read is cached as well.
    /// </summary>
    public static IReadOnlyList<ModMorph> All => _registry ?? (_registry = Load());

    public static IReadOnlyList<string> Problems
    {
        // Reading All first makes sure Problems describes the loaded registry, not the empty
        // starting list.
        get { _ = All; return _problems; }
    }

    /// Drops the registry so the next read loads it again.
    public static void Reload()
    {
        _registry = null;
        Generation++;
    }

    /// Install a registry of the caller's own, with no problems.
    public static void Set(IEnumerable<ModMorph> morphs)
    {
        // A null list leaves the registry unset, so the next read of All loads from the mods
        // again.
        _registry = morphs != null ? morphs.ToList() : null;
        _problems = new();
        Generation++;
    }

    /// <summary>
    /// Loads the registry if nothing is cached; Peek does not.
    /// </summary>
    public static ModMorph Find(uint id) => All.FirstOrDefault(m => m.Id == id);

    /// The registry as it stands, without loading it.
    public static ModMorph Peek(uint id) => id < FirstId
        ? null
        : _registry?.FirstOrDefault(m => m.Id == id);

    /// By any spelling <see cref="Resolve"/> accepts without a mod: a "0x" id or a scoped name.
    public static ModMorph Find(string reference) =>
        Resolve(reference, mod: null) is { } id ? Find(id) : null;

    static List<ModMorph> Load()
    {
        var files = new List<(string Mod, string Text)>();
        try
        {
            files = ModEntries.ReadEnabledText(ManifestPath);
        }
        catch (Exception e)
        {
            // A failed read leaves one problem and an empty registry, and no file is parsed.
            _problems = [$"{ManifestPath}: {e.Message}"];
            return new();
        }

        var loaded = new List<string>();
        // Problems gather into a fresh list, which replaces _problems only after Compose finishes.
        var morphs = Compose(files, loaded);
        _problems = loaded;

        return morphs;
    }

    static List<string> _problems = new();

    /// Compose
    ///
    /// The per-file parse as Load feeds it, without the reads around it: the tests call
    /// this with literal files, and the problem wording is one voice either way.
    public static List<ModMorph> Compose(IEnumerable<(string Mod, string Text)> files, List<string> problems)
    {
        var morphs = new List<ModMorph>();
        // Keyed by id across all files, so the first morph to claim an id keeps it, whichever mod
        // it came from.
        var owners = new Dictionary<uint, ModMorph>();

        foreach (var (mod, text) in files)
        {
            var issues = new List<ModMorphIssue>();
            foreach (var m in Parse(mod, text, issues))
            {
                // The id check comes before the capacity check, so a duplicate is reported as a
                // duplicate even when the registry is full.
                if (owners.TryGetValue(m.Id, out var owner))
                    problems.Add(owner.Scoped == m.Scoped
                        ? $"{mod}:{ManifestPath}: '{m.Name}' is declared twice; the first stands"
                        : $"{mod}:{ManifestPath}: '{m.Scoped}' has the id {Hex(m.Id)} '{owner.Scoped}' already holds; rename one");
                else if (morphs.Count >= Capacity)
                    problems.Add($"{mod}:{ManifestPath}: '{m.Scoped}' is past the {Capacity} mod morphs the hook holds");
                else
                {
                    owners[m.Id] = m;
                    morphs.Add(m);
                }
            }
            // Only errors reach Problems. Warnings, such as an unknown field or a range past ±16,
            // are dropped here, and their morphs are still kept.
            foreach (var issue in issues.Where(i => i.Error))
                problems.Add($"{mod}:{ManifestPath}: {(issue.Pointer.Length != 0 ? issue.Pointer + ": " : string.Empty)}{issue.Message}");
        }

        return morphs;
    }

    static readonly HashSet<string> Fields = new(StringComparer.Ordinal)
    {
        "name", "label", "default", "min", "max", "step",
    };

    public static List<ModMorph> Parse(string mod, string text, List<ModMorphIssue> issues)
    {
        var morphs = new List<ModMorph>();

        JsonDocument doc;
        // Null text parses as empty, which JsonDocument rejects, so it is reported as invalid
        // JSON.
        try { doc = JsonDocument.Parse(text ?? string.Empty); }
        catch (JsonException e)
        {
            issues.Add(new(string.Empty, true, $"not valid JSON: {e.Message}"));
            return morphs;
        }

        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                issues.Add(new(string.Empty, true,
                    "must be a JSON array of morphs: [{ \"name\": \"glow\", \"label\": \"Glow\", \"default\": 0, \"min\": 0, \"max\": 1, \"step\": 0.05 }]"));
                return morphs;
            }

            // Case-insensitive to match Id's lowercasing: "Glow" and "glow" would share one id.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var index = 0;
            foreach (var entry in doc.RootElement.EnumerateArray())
            {
                // Counted before any check, so the pointer gives the entry's real array position
                // even after entries were skipped.
                var at = $"[{index++}]";
                if (entry.ValueKind != JsonValueKind.Object)
                {
                    issues.Add(new(at, true, "a morph is an object { \"name\": .., \"min\": .., \"max\": .. }"));
                    continue;
                }

                foreach (var field in entry.EnumerateObject())
                    if (!Fields.Contains(field.Name))
                        issues.Add(new(at + "." + field.Name, false,
                            "not a morph field (name, label, default, min, max, step); ignored"));

                var name = entry.TryGetProperty("name", out var nameValue) && nameValue.ValueKind == JsonValueKind.String
                    ? nameValue.GetString().Trim()
                    : string.Empty;

                // Letters, digits and _ only, so a name never holds the dot that Resolve uses to
                // tell scoped names from bare ones.
                if (name.Length == 0 || !name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                {
                    issues.Add(new(at + ".name", true,
                        "a morph needs a name of letters, digits and _ (it is the morph's id)"));
                    continue;
                }

                if (!seen.Add(name))
                {
                    issues.Add(new(at + ".name", true, $"'{name}' is declared twice"));
                    continue;
                }

                // Every failed number leaves the whole morph out.
                var ok = true;

                float Number(string field, float fallback)
                {
                    // A missing field takes its fallback with no issue. A present null, string or
                    // other non-number is an error.
                    if (!entry.TryGetProperty(field, out var v)) return fallback;
                    if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d)) return (float)d;
                    issues.Add(new(at + "." + field, true, "must be a number"));
                    ok = false;
                    return fallback;
                }

                var minimum = Number("min", 0f);
                var maximum = Number("max", 1f);
                // Falls back to min, so min must be read first.
                var @default = Number("default", minimum);
                var step = Number("step", 0.05f);

                var label = entry.TryGetProperty("label", out var labelValue)
                    && labelValue.ValueKind == JsonValueKind.String
                    && labelValue.GetString().Trim().Length != 0
                        ? labelValue.GetString().Trim()
                        : name;

                // All four numbers are read before this check, so every bad field is reported in
                // one pass.
                if (!ok) continue;

                // Equal bounds are rejected, since a slider needs some range.
                if (!(maximum > minimum))
                {
                    issues.Add(new(at, true, $"max ({maximum}) must be above min ({minimum})"));
                    continue;
                }
                if (@default < minimum || @default > maximum)
                {
                    issues.Add(new(at + ".default", true, $"{@default} is outside {minimum}..{maximum}"));
                    continue;
                }
                // A step equal to the range is allowed: 0..1 with step 1 gives just the two ends.
                // The default 0.05 gives 20 steps over 0..1.
                if (!(step > 0) || step > maximum - minimum)
                {
                    issues.Add(new(at + ".step", true, $"must be above 0 and at most the range ({maximum - minimum})"));
                    continue;
                }
                // A range past ±16 is kept, with a warning.
                if (minimum < -16f || maximum > 16f)
                    issues.Add(new(at, false,
                        "a weight past ±16 pushes a target far beyond its model; the guest blends it unclamped"));

                morphs.Add(new(mod, name, label, @default, minimum, maximum, step));
            }
        }

        return morphs;
    }

    /// Publish
    ///
    /// The handoff the hook reads: the count, then per morph its id as two 16-bit halves
    /// (so no bit is lost as a float), its default, min and max; last the generation,
    /// which tells the hook to re-read the set.
    public static void Publish(
        IReadOnlyList<ModMorph> morphs,
        Action<string, float> set,
        int generation)
    {
        // A list from Set is not capped, so morphs past Capacity are never written here.
        var count = Math.Min(morphs.Count, Capacity);
        set(SettingPrefix + "count", count);

        for (var i = 0; i < count; i++)
        {
            var morph = morphs[i];
            // Each half fits in 16 bits and so stays exact as a float: 0x12345678 goes out as hi
            // 4660 (0x1234) and lo 22136 (0x5678).
            var key = SettingPrefix + i.ToString(CultureInfo.InvariantCulture) + ".";
            set(key + "hi", morph.Id >> 16);
            set(key + "lo", morph.Id & 0xFFFF);
            set(key + "default", morph.Default);
            set(key + "min", morph.Minimum);
            set(key + "max", morph.Maximum);
        }

        set(SettingPrefix + "generation", generation);
    }

    public const string SettingPrefix = "peldelix.morphs.";

    /// <summary>
    /// Id never returns a value below this.
    /// </summary>
    public const uint FirstId = 256;
    /// <summary>
    /// Compose admits at most this many mod morphs, and Publish writes at most this many.
    /// </summary>
    public const int Capacity = 256;

    /// Weight
    ///
    /// What a morph's weight is right now: the stored value clamped to its range, else
    /// the default.
    public static float Weight(ModMorph morph, float? stored)
    {
        // A null, NaN or infinite stored value gives the default. A finite one outside the range
        // is clamped.
        return stored is { } s && float.IsFinite(s) ? morph.Clamp(s) : morph.Default;
    }
}
