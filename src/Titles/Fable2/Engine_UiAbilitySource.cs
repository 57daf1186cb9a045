/*
 * Builds the rows of the abilities menu for one category. Each row pairs the hero's current level
 * with a label read from the game database, plus a marker, a cost check and an action string. A
 * fixed table of fourteen built-in abilities is walked first, then every mod ability whose
 * category matches. Levels and experience come fresh from HostBridge.GetHeroVitals on each call.
 * Labels come from each ability's AbilityGroupRecords list, resolved through the shared string
 * book. The same table also serves the unlearn confirmation and the Will spell labels.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Host;
using Peldelix.Text;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_UiMenuSources;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The abilities, enumerated from their own <i>AbilityGroupRecords</i>: for Strength
/// AbilityHeavyWeaponsBase, AbilityPhysiqueBase, AbilityToughnessBase, for Skill
/// AbilityRangedWeaponsBase, AbilityAccuracyBase, AbilitySpeedBase, and for Will
/// AbilityLightningBase, AbilityFireballBase, AbilitySlowTimeBase, AbilitySwordsBase,
/// AbilityVortexBase, AbilityChaosBase, AbilityForcePushBase, and AbilityDeadRisingBase.
/// </summary>
public static class Engine_UiAbilitySource
{
    public const string SourceName = "abilities";
    /// <summary>The category ids.</summary>
    public const string Strength = "Strength", Skill = "Skill", Will = "Will";

    /// <summary>The event a category only mods add opens — Will's.</summary>
    private const int ModCategoryEvent = 22;

    private const string AbilityIcon = "Art\\GUI\\WheelIcons\\icon_abilities.tga";

    public const string AbilityAction = "Ability:";

    /// <summary>
    /// A maxed Heavy Weapons or Ranged Weapons row shows the fixed marker 8.
    /// </summary>
    private const int HeavyWeapons = 1, RangedWeapons = 4, MaxedStylesSlide = 8;

    /// <summary>
    /// Re-reads the roster from the hero on every call — never cached.
    /// </summary>
    public static IReadOnlyList<Peldelix.Ui.Engine_UiMenuSources.Row> Rows(string category)
    {
        // An empty category never matches the table or a mod, so it returns the shared empty list
        // straight away.
        if (category.Length == 0)
        {
            return None;
        }
        // A category outside the three built-ins is accepted only when some mod ability names it,
        // and its rows then open the Will event.
        if (!CategoryEvent.TryGetValue(category, out var resolved))
        {
            if (!Engine_UiModAbilities.All.Any(a => a.Category == category))
            {
                return None;
            }
            resolved = ModCategoryEvent;
        }

        var vitals = HostBridge.GetHeroVitals();
        // AbilityLevels is indexed by the table's type numbers 1 to 14, so it needs at least
        // fifteen entries; on failure Report is set but the per-category log is left untouched.
        if (!vitals.Known || vitals.AbilityLevels is null || vitals.AbilityLevels.Length <= 14)
        {
            Report = "the hero states no ability levels";
            return None;
        }

        var rows = new List<Row>();
        int uncounted = 0;
        foreach (var (type, record, ab) in Abilities)
        {
            if (ab != category)
            {
                continue;
            }
            int level = vitals.AbilityLevels[type];
            // named is false when the record's own name had to stand in for a label; those rows
            // are tallied for the report.
            string label = LabelOf(record, level, out bool named);
            if (!named)
            {
                uncounted++;
            }
            int maximum = Engine_AbilityRecords.MaxLevel(record);
            // A record whose maximum reads as zero or less is never treated as maxed, so it always
            // keeps the odd marker and may stay affordable.
            bool maxed = maximum > 0 && level >= maximum;
            // Worked values: level 2 not maxed gives 5. Maxed at level 5 gives 10, except Heavy
            // Weapons and Ranged Weapons, which give 8.
            int marker = !maxed ? level * 2 + 1 : type == HeavyWeapons || type == RangedWeapons ? MaxedStylesSlide : level * 2;
            // A maxed row is never affordable; otherwise the cost for the current level must fit
            // within the category's spendable experience.
            bool affordable = !maxed && Engine_AbilityRecords.TryCost(record, level, out int cost) && cost <= Affordable(vitals, category);
            // The row id is the record's entry id when that is non-zero, else the FNV-1 hash of
            // the record name.
            rows.Add(new Row(record, label, AbilityIcon, resolved, Engine_AbilityRecords.EntryId(record) is var id && id != 0 ? id : Engine_GameHash.Fnv1(record), marker, false, false, AbilityAction + "learn:" + type, "", "", false, false, affordable, false, Engine_UiMenuConstants.Emphasis.None, false, false, 0u));
        }

        int modded = 0;
        foreach (var ability in Engine_UiModAbilities.All)
        {
            // modded counts every mod ability before the category filter. As a result, 65536 +
            // modded stays distinct for each mod across all categories, not just within this one.
            modded++;
            if (ability.Category != category)
            {
                continue;
            }
            int level = Engine_UiModAbilities.Level(ability, 0);
            bool maxed = level >= ability.MaxLevel;
            int? cost = Engine_UiModAbilities.Cost(ability, 0);
            // The mod's NameTag is tried in the string book, falling back to its Name when there
            // is no book, no entry, or an empty entry.
            string label = Engine_UiInventorySource.Strings is { } strings && strings.TryGetString(ability.NameTag, out string key) && key.Length != 0 ? key : ability.Name;
            rows.Add(new Row(ability.Name, label, AbilityIcon, resolved, (uint)(65536 + modded), maxed ? level * 2 : level * 2 + 1, false, false, "Mod:buy:" + ability.Name, "", "", false, false, !maxed && cost.HasValue && Engine_UiModAbilities.CanAfford(ability, 0), false, Engine_UiMenuConstants.Emphasis.None, false, true, 0u));
        }

        var counted = 0;
        foreach (var row in rows)
        {
            if (row.Counted)
            {
                counted++;
            }
        }
        // counted tallies rows whose Counted flag is set, which the report describes as
        // upgradeable now.
        Report = $"{rows.Count} {category} abilit(y/ies), {counted} upgradeable now" + (uncounted == 0 ? string.Empty : $", {uncounted} with no NameTextTag");
        // Reported keeps the last text per category so the log line prints only when that
        // category's report changes, not on every refresh.
        if (!Reported.TryGetValue(category, out var said) || said != Report)
        {
            Reported[category] = Report;
            GD.Print("[ability-source] " + Report);
        }
        return rows;
    }

    /// <summary>
    /// What this category's own bar holds to spend, plus the shared pool at 0:
    /// 1 Strength, 2 Skill, 3 Will.
    /// </summary>
    private static int Affordable(HostBridge.HeroVitals vitals, string category)
    {
        var experience = vitals.ExperienceAvailable;
        // Index 3 is the highest slot read, so four entries are needed; otherwise nothing is
        // affordable.
        if (experience is null || experience.Length <= 3)
        {
            return 0;
        }
        // Example: with experience {10, 4, 0, 7}, Skill can spend 2 + 10 = 12.
        return (int)experience[category switch { Strength => 1, Skill => 2, Will => 3, _ => 0 }] + (int)experience[0];
    }

    /// <summary>
    /// Asks before taking one level of the ability away.
    /// </summary>
    /// <returns>False when the record is not one of the fourteen, so the caller's own
    /// switch is left to say so; true otherwise, even when nothing is owned and there
    /// is nothing to take.</returns>
    public static bool AskUnlearn(string record)
    {
        int type = 0;
        foreach (var (value, name, _) in Abilities)
        {
            if (name == record)
            {
                type = value;
                break;
            }
        }
        // Table types start at 1, so 0 means the record was not found.
        if (type == 0)
        {
            return false;
        }
        var vitals = HostBridge.GetHeroVitals();
        // Without usable vitals the level reads as 0, which leads to the cannot-discard message.
        int level = vitals.Known && vitals.AbilityLevels is { } levels && levels.Length > 14 ? levels[type] : 0;
        var book = Engine_UiInventorySource.Strings;
        // Fills %1 with the label for one level below the current one, clamped at 0. A tag missing
        // from the book is shown as the raw tag.
        string Tag(string tag) => (book is not null && book.TryGetString(tag, out string text) ? text : tag).Replace("%1", LabelOf(record, System.Math.Max(level - 1, 0), out _), System.StringComparison.Ordinal);
        // Nothing owned means nothing to take, so the player is told rather than asked.
        if (level <= 0)
        {
            Peldelix.Ui.Engine_UiHostBoxes.Tell(Tag("GUI_SCREEN_ABILITY_CANNOT_DISCARD_ABILITY"));
            return true;
        }
        // The unlearn action is posted only from the confirm callback, carrying the table's type
        // number.
        Peldelix.Ui.Engine_UiHostBoxes.Ask(Tag("GUI_SCREEN_ABILITIES_DISCARD_CONFIRM"), () => HostBridge.PostFrontEndAction(AbilityAction + "unlearn:" + type), null, "");
        return true;
    }

    /// <summary>
    /// The Will spell at that index (0 to 7) — its NameTextTag where one is named,
    /// the record otherwise.
    /// </summary>
    public static string WillLabel(int spell)
    {
        // Only eight Will entries follow the six Strength and Skill entries in the table.
        if (spell < 0 || spell > 7)
        {
            return string.Empty;
        }
        // Index 6 is AbilityLightningBase, so spell 0 to 7 maps onto table types 7 to 14.
        return LabelOf(Abilities[6 + spell].Record, 0, out _);
    }

    /// <summary>
    /// Type numbers double as indexes into the hero's AbilityLevels and as the id in learn and
    /// unlearn actions, so their order must match the host's.
    /// </summary>
    private static readonly (int Type, string Record, string Category)[] Abilities =
    [
        (1, "AbilityHeavyWeaponsBase", Strength),
        (2, "AbilityPhysiqueBase", Strength),
        (3, "AbilityToughnessBase", Strength),
        (4, "AbilityRangedWeaponsBase", Skill),
        (5, "AbilityAccuracyBase", Skill),
        (6, "AbilitySpeedBase", Skill),
        (7, "AbilityLightningBase", Will),
        (8, "AbilityFireballBase", Will),
        (9, "AbilitySlowTimeBase", Will),
        (10, "AbilitySwordsBase", Will),
        (11, "AbilityVortexBase", Will),
        (12, "AbilityChaosBase", Will),
        (13, "AbilityForcePushBase", Will),
        (14, "AbilityDeadRisingBase", Will),
    ];

    /// <summary>Each category's own cursor event.</summary>
    private static readonly Dictionary<string, int> CategoryEvent = new() { [Strength] = 20, [Skill] = 21, [Will] = 22 };
    /// <summary>
    /// Returned on every early exit; callers receive it read-only through IReadOnlyList.
    /// </summary>
    private static readonly List<Row> None = [];
    public static string Report { get; private set; } = "not read yet";
    private static readonly Dictionary<string, string> Reported = [];

    private static readonly uint GroupRecordsField = Engine_GameHash.Fnv1("AbilityGroupRecords");
    private static readonly uint NameTextTagField = Engine_GameHash.Fnv1("NameTextTag");

    /// <summary>
    /// The level's own name. The record is the fallback: never a Babel tag.
    /// </summary>
    private static string LabelOf(string record, int level, out bool named)
    {
        named = false;
        var globals = Engine_UiInventorySource.Globals;
        if (globals is null || !globals.TryLookup(Engine_GameHash.Fnv1(record), out var cursor) ||
            !globals.TryFindInherited(cursor, GroupRecordsField, (int)GdbFieldType.Reference, out _, out uint list, out var _) ||
            !globals.TryLookup(list, out var listCursor))
        {
            return record;
        }
        int levels = 0;
        // Counts Record1, Record2 and so on until the first missing one, up to sixteen; each
        // present record is one level.
        for (int i = 1; i <= 16; i++)
        {
            if (!globals.TryFindInherited(listCursor, Engine_GameHash.Fnv1($"Record{i}"), (int)GdbFieldType.ResourceReference, out _, out _, out var _))
            {
                break;
            }
            levels = i;
        }
        if (levels == 0)
        {
            return record;
        }
        bool maxed = level >= levels;
        // Example: with three records, level 0 reads Record1, level 1 reads Record2, and level 3
        // or more reads Record3 as maxed.
        int present = maxed ? levels : System.Math.Clamp(level + 1, 1, levels);
        if (!globals.TryFindInherited(listCursor, Engine_GameHash.Fnv1($"Record{present}"), (int)GdbFieldType.ResourceReference, out _, out uint name, out _) ||
            !globals.TryLookup(name, out var nameCursor) ||
            !globals.TryFindInherited(nameCursor, NameTextTagField, (int)GdbFieldType.String, out _, out uint tagField, out _) ||
            nameCursor.View.Names.TryGetValue(tagField, out string? tagValue) is false || tagValue is null or { Length: 0 })
        {
            return record;
        }
        // For a maxed ability the tag's final character is replaced by "6".
        var tag = maxed ? tagValue[..^1] + "6" : tagValue;
        named = true;
        var book = Engine_UiInventorySource.Strings;
        // The resolved text is used when non-empty, else the tag itself, so a named label may
        // still be a raw tag.
        return book is not null && book.TryGetString(tag, out string text) && text.Length != 0 ? text : tag;
    }
}
