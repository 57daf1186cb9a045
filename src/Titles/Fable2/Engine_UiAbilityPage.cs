/*
 * Builds the text, image and slide values that the ability book's widgets show for one highlighted
 * menu row, each keyed by a widget path. Values is the main path. It seeds the name, description,
 * button and cost keys as empty and fills the orb totals. It then hands a mod ability to
 * ModValues, or resolves the game record, works out the current level, the maxed state and the
 * next level's record, and passes them to Description, TotalXp, Button, Stats and Target. Stats
 * and SpellRows turn a record's or spell power entry's numbers into label and value pairs, which
 * Fill lays into fixed slot counts. Textures, MovieFor and Slides are separate lookups for the
 * same row, and Report's last printed line is the only state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Fills the ability book's pages for the highlighted row. A game ability's figures and
/// labels come from its record and the localized strings. A mod ability's come from its
/// own definition.
/// </summary>
public static class Engine_UiAbilityPage
{
    /// <summary>
    /// These constants are the widget paths that key the returned dictionaries, so each string must
    /// match its widget's path exactly.
    /// </summary>
    private const string Page1Name = "Foreground.Book.Pages.Page1.Contents.AbilityName";
    private const string Page2Name = "Foreground.Book.Pages.Page2.Contents.AbilityName";
    private const string Page2Description = "Foreground.Book.Pages.Page2.Contents.Text.Description";
    private const string Page1TotalXp = "Foreground.Book.Pages.Page1.Contents.TotalXP";
    private const string AbilityCost = "Page4.Contents.AbilityCost";

    // GUI_SCREEN_ABLITY_EXPERIENCE_COST is the game's own spelling of the tag.
    private const string CostTag = "GUI_SCREEN_ABLITY_EXPERIENCE_COST";
    private const string Page1Target = "Page1.Contents.Target";
    private const string Page1TargetValue = "Page1.Contents.TargetValue";
    private const string Page1Range = "Page1.Contents.Range";
    private const string Page1RangeValue = "Page1.Contents.RangeValue";

    // Slide values for an orb group: lit and plain.
    private const int OrbHighlighted = 3;
    private const int OrbPlain = 1;

    /// <summary>
    /// %1 is the placeholder replaced in descriptions, button labels and the cost line; in buttons
    /// it carries the level, in the cost line the cost.
    /// </summary>
    private const string StatToken = "%1";

    private const string LevelTagPrefix = "GUI_SCREEN_ABILITIES_LEVEL_";
    private const string MaximisedTag = "GUI_SCREEN_ABILITIES_ABILITY_MAXIMISED";
    private const string TimesSignTag = "GUI_SCREEN_ABILITIES_TIMES_SIGN";
    private const string LearnLabel = "Contents.Buttons.Buttons.Learn.Learn";
    private const string UnlearnLabel = "Contents.Buttons.Buttons.Unlearn.Unlearn";
    private const string LearnTag = "GUI_SCREEN_ABILITIES_LEARN";
    private const string LearnWithParametersTag = "GUI_SCREEN_ABILITIES_LEARN_WITH_PARAMETERS";
    private const string DiscardTag = "GUI_SCREEN_ABILITIES_DISCARD";
    private const string DiscardWithParametersTag = "GUI_SCREEN_ABILITIES_DISCARD_WITH_PARAMETERS";
    /// <summary>
    /// %2 carries the cost in the parameterised Learn and Discard labels.
    /// </summary>
    private const string CostToken = "%2";

    // Event types that mark a row as a category rather than an ability.
    private const int SubmenuEventType = 301;
    private const int SpellAssignEventType = 23;

    private const int DeltaStatType = 3;
    private const string StatsHeading = "Text.Stats.targetted.Stats";

    private const string PhysicalStatsHeadingTag = "GUI_ABILITY_STATS";
    private const string SpellStatsHeadingTag = "GUI_SPELLS_STATS_TARGETED_STATS";
    /// <summary>
    /// Fixed slot counts of the targetted and area stat columns; Stats blanks this many and Fill
    /// never writes past them, so extra spell rows are dropped.
    /// </summary>
    private const int TargetedRows = 7;
    private const int AreaRows = 4;

    // No stats are shown for an ability at this level.
    private const int StatsHiddenAtLevel = 5;
    private const string SecondsTag = "GUI_SPELLS_STATS_SECONDS";
    private const string MetresTag = "GUI_SPELLS_STATS_METRES";

    /// <summary>
    /// The widget that shows the highlighted ability's tarot card image.
    /// </summary>
    public const string TarotFrame = "Contents.tarot.tarot_card_frame";

    // Ability types whose movie is chosen per level.
    private const int HeavyWeapons = 1;
    private const int RangedWeapons = 4;

    /// <summary>
    /// Weapon-style movies are named path_N.bik for the next level N, or path_ALL.bik once maxed.
    /// </summary>
    private const string MovieAllSuffix = "ALL";
    private const string MovieExtension = ".bik";

    /// <summary>
    /// Every text value the pages need for one highlighted row: orb totals, name, level,
    /// description, experience total, button labels, cost, stats and target line.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Values(
        Engine_UiExpandableMenu.Item? row, int[]? levels, float[]? wallet,
        float[]? spellDamage, Engine_BabelDatabase? strings)
    {
        // Capacity is only a starting size; the orb loop, Stats and Target add more keys. Seeding
        // these keys as empty means even an early return carries every name, description, button
        // and cost key.
        var values = new Dictionary<string, string>(9)
        {
            [Page1Name] = string.Empty,
            [Page2Name] = string.Empty,
            [Page2Description] = string.Empty,
            [Page1TotalXp] = string.Empty,
            [LearnLabel] = string.Empty,
            [UnlearnLabel] = string.Empty,
            [AbilityCost] = string.Empty,
        };
        // Orb text is the wallet figure truncated to an integer, for example 12.9 gives "12"; a
        // missing or short wallet leaves that orb's text empty.
        for (int i = 0; i < OrbValuePaths.Length; i++)
        {
            values[OrbValuePaths[i]] = wallet is not null && i < wallet.Length
                ? ((int)wallet[i]).ToString(CultureInfo.InvariantCulture)
                : string.Empty;
        }

        // A category row or unnamed row gets no name; Stats is called with known set to false only
        // to blank the stat columns and heading.
        if (row is null
            || IsCategory(row)
            || string.IsNullOrEmpty(row.Name))
        {
            Stats(values, strings, default, 0, string.Empty, false, 1);
            return values;
        }

        // Mod abilities are checked before game records, so a mod name that also matches a game
        // record takes over its page.
        if (Engine_UiModAbilities.TryGet(row.Name, out Engine_UiModAbilities.Ability mod))
        {
            return ModValues(values, strings, mod, wallet);
        }

        if (!Engine_AbilityRecords.TryGet(row.Name, out Engine_AbilityRecords.Ability ability))
        {
            // No record resolved: the row's own label stands in the name fields.
            values[Page1Name] = row.StatedLabel ?? string.Empty;
            values[Page2Name] = values[Page1Name];
            Stats(values, strings, default, 0, string.Empty, false, 1);
            Report($"'{row.Name}' IS NOT A GDB RECORD — the page keeps only the row's own " +
                $"label ('{values[Page1Name]}'); every other field is empty and the guest's " +
                $"last text stands in its place");
            return values;
        }

        // The current level is read at the ability's type index; a missing array or an
        // out-of-range type counts as level 0.
        int current = levels is not null && ability.Type >= 0 && ability.Type < levels.Length
            ? levels[ability.Type]
            : 0;
        // nextRecord is the record one level up. Maxed is decided by the record's maximum level
        // when that is positive, else by whether the next record exists; with a maximum of 3,
        // level 3 is maxed and level 2 is not.
        string nextRecord = Engine_AbilityRecords.RecordForLevel(ability.BaseRecord, current + 1);
        int maxLevel = Engine_AbilityRecords.MaxLevel(ability.BaseRecord);
        bool maxed = maxLevel > 0 ? current >= maxLevel : nextRecord.Length == 0 || !Engine_AbilityRecords.Exists(nextRecord);
        // The level tag names the level a purchase would reach, so level 2 reads the LEVEL_3
        // string; a maxed ability shows the maximised string instead.
        string levelTag = !maxed
            ? Babel(strings, LevelTagPrefix + (current + 1).ToString(CultureInfo.InvariantCulture))
            : Babel(strings, MaximisedTag);

        string nameTag = ability.NameTag;
        string descriptionTag = ability.DescriptionTag;
        // Per-level tags, when present, replace the record's own. The current level's tag is kept
        // only if it resolves to text; otherwise the next level's tag is used whenever it is
        // non-empty, even if it has no string, and only then the record's own tag.
        if (Engine_AbilityRecords.TryTags(
                ability.BaseRecord, current,
                out string currentName, out string currentDescription, out string nextName, out string nextDescription))
        {
            nameTag = Babel(strings, currentName).Length != 0 ? currentName
                : nextName.Length != 0 ? nextName
                : ability.NameTag;
            descriptionTag = Babel(strings, currentDescription).Length != 0 ? currentDescription
                : nextDescription.Length != 0 ? nextDescription
                : ability.DescriptionTag;
        }

        // The chosen tags are written into the record copy so the name lookup below and
        // Description read them.
        ability = ability with { NameTag = nameTag };
        ability = ability with { DescriptionTag = descriptionTag };

        // The record's name comes first; the row's label stands in when it has none.
        string strengthName = Babel(strings, ability.NameTag);
        if (strengthName.Length == 0)
        {
            strengthName = row.StatedLabel ?? string.Empty;
        }

        // Name and level string are joined by one space; a missing level string leaves the bare
        // name. Both pages show the same heading.
        values[Page1Name] = levelTag.Length == 0
            ? strengthName
            : strengthName + " " + levelTag;
        values[Page2Name] = values[Page1Name];
        values[Page2Description] = Description(strings, ability, current, nextRecord, maxed);
        values[Page1TotalXp] = TotalXp(strings, ability.Type, wallet);

        int cost = 0;
        // Costs and parameterised labels appear only when the ability is not maxed and the record
        // yields a cost; otherwise the plain Learn and Discard tags are used with nothing
        // substituted.
        bool parameterised = !maxed && Engine_AbilityRecords.TryCost(ability.BaseRecord, current, out cost);
        values[LearnLabel] = Button(strings, parameterised ? LearnWithParametersTag : LearnTag,
            current + 1, parameterised ? cost : 0, parameterised);
        // Discard offers half the cost by integer division, so a cost of 75 shows 37, and names
        // the current level rather than the next; at level 0 it always gets the plain Discard tag.
        values[UnlearnLabel] = Button(strings, current > 0 && parameterised ? DiscardWithParametersTag : DiscardTag,
            current, parameterised ? cost / 2 : 0, current > 0 && parameterised);
        // The cost line uses %1 for the cost, unlike the buttons, where %1 is the level.
        values[AbilityCost] = parameterised
            ? Babel(strings, CostTag).Replace(StatToken,
                cost.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            : string.Empty;

        // The spell damage multiplier is chosen by current level and defaults to 1, so spell
        // damage figures are unscaled when the array is missing or too short.
        float damage = spellDamage is not null && current >= 0 && current < spellDamage.Length
            ? spellDamage[current]
            : 1f;
        // Target writes the four target and range keys, which the report line below reads, so it
        // has to run before Report.
        Stats(values, strings, ability, current, nextRecord, true, damage);
        Target(values, strings, ability, current, nextRecord, maxed);

        // MovieFor is called here only for the log line; its result is not stored in the values.
        Report($"'{row.Name}' -> {ability.BaseRecord} type {ability.Type} level {current}" +
            $"{(maxed ? " MAXED" : string.Empty)} | name '{values[Page1Name]}'" +
            $" | xp '{values[Page1TotalXp]}' | learn '{values[LearnLabel]}'" +
            $" | target '{values[Page1Target]}' | movie '{MovieFor(row, levels)}'");
        return values;
    }

    /// <summary>
    /// A mod ability's page, read from its own definition. What the mod does not give is
    /// left empty.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ModValues(
        Dictionary<string, string> values, Engine_BabelDatabase? strings,
        Engine_UiModAbilities.Ability mod, float[]? wallet)
    {
        // Mod level and cost are read at index 0. A maxed mod has no cost, which turns Learn into
        // the plain tag and empties the cost line.
        int level = Engine_UiModAbilities.Level(mod, 0);
        bool maxed = level >= mod.MaxLevel;
        int? cost = maxed ? null : Engine_UiModAbilities.Cost(mod, 0);
        // The mod's name tag is resolved first, falling back to the mod's raw name when it has no
        // string.
        string Base = Babel(strings, mod.NameTag);
        if (Base.Length == 0) Base = mod.Name;
        string stage = maxed ? Babel(strings, MaximisedTag) : Babel(strings, LevelTagPrefix + (level + 1).ToString(CultureInfo.InvariantCulture));
        values[Page1Name] = stage.Length == 0 ? Base : Base + " " + stage;
        values[Page2Name] = values[Page1Name];
        // The description's %1 takes the mod's stat text, or nothing once maxed.
        string description = Babel(strings, mod.DescriptionTag).Replace(
            StatToken,
            maxed ? string.Empty : Engine_UiModAbilities.Stat(mod, 0),
            StringComparison.Ordinal);
        values[Page2Description] = description;
        values[Page1TotalXp] = ModTotalXp(strings, mod, wallet);
        values[LearnLabel] = Button(strings, cost is not null ? LearnWithParametersTag : LearnTag,
            level + 1, cost ?? 0, cost is not null);

        // A mod that does not refund gets an empty Unlearn label; one that does shows a refund
        // amount only from level 1 up, and the plain Discard tag below that.
        int? refund = level > 0 ? Engine_UiModAbilities.RefundAmount(mod, 0) : null;
        values[UnlearnLabel] = !mod.Refunds ? string.Empty : Button(strings,
            refund is not null ? DiscardWithParametersTag : DiscardTag, level, refund ?? 0, refund is not null);
        values[AbilityCost] = cost is null
            ? string.Empty
            : Babel(strings, CostTag).Replace(StatToken, cost.Value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

        // Stats gets no ability here, so it only blanks both columns and the heading; the target
        // and range keys are blanked separately because Stats leaves them alone.
        Stats(values, strings, default, 0, string.Empty, false, 1);
        values[Page1Target] = string.Empty;
        values[Page1TargetValue] = string.Empty;
        values[Page1Range] = string.Empty;
        values[Page1RangeValue] = string.Empty;

        Report($"'{mod.Name}' -> mod ability ({mod.Mod}) level {level}{(maxed ? " MAXED" : string.Empty)}" +
            $" | name '{values[Page1Name]}' | learn '{values[LearnLabel]}'");
        return values;
    }

    private static string ModTotalXp(Engine_BabelDatabase? strings, Engine_UiModAbilities.Ability mod, float[]? wallet)
    {
        // A mod in exactly one discipline is shown like a game ability of that discipline, with
        // its label and pool. Otherwise the general pool is added to the pool of every listed
        // category whose Pool is positive, under the mod's own label. With no categories, only the
        // general pool is shown.
        IReadOnlyList<string> categories = Engine_UiModAbilities.DisciplinesOf(mod);
        if (categories.Count == 1)
        {
            return TotalXp(strings, ModDisciplineType(categories[0]), wallet);
        }

        // Four wallet slots are needed: the general pool and the three discipline pools.
        if (wallet is null || wallet.Length < 4)
        {
            return string.Empty;
        }

        int total = (int)wallet[0];
        foreach (string category in categories)
        {
            int slot = Engine_UiModAbilities.Pool(category);
            if (slot > 0)
            {
                total += (int)wallet[slot];
            }
        }

        string label = mod.TotalXpTag.Length == 0 ? string.Empty : Babel(strings, mod.TotalXpTag);
        string value = total.ToString(CultureInfo.InvariantCulture);
        return label.Length == 0 ? value : label + " " + value;
    }

    /// <summary>
    /// Maps a discipline name to one ability type inside that discipline's range in Discipline: 2
    /// gives slot 1, 5 slot 2 and 8 slot 3. An unknown name gives 0, for which TotalXp returns
    /// empty.
    /// </summary>
    private static int ModDisciplineType(string category)
        => category switch
        {
            "Strength" => 2,
            "Skill" => 5,
            "Will" => 8,
            _ => 0,
        };

    /// <summary>
    /// The last console line printed. It is shared by every call, so repeated refreshes of the same
    /// row log once.
    /// </summary>
    private static string _reported = string.Empty;

    /// <summary>
    /// Console only. The same line is printed only when its content changes.
    /// </summary>
    private static void Report(string line)
    {
        if (_reported == line)
        {
            return;
        }

        _reported = line;
        GD.Print("[ability-page] " + line);
    }

    private static void Target(
        Dictionary<string, string> values, Engine_BabelDatabase? strings,
        Engine_AbilityRecords.Ability ability, int level, string nextRecord, bool maxed)
    {
        // All four keys are set first so they exist in every game-ability result; the range keys
        // are never filled with anything else here.
        values[Page1Target] = string.Empty;
        values[Page1TargetValue] = string.Empty;
        values[Page1Range] = string.Empty;
        values[Page1RangeValue] = string.Empty;

        // A style ability names its style level on the target line.
        if (StyleLevelPrefix.TryGetValue(ability.Type, out string? stylePrefix))
        {
            // The style level shown is the next one while learning and the current one once maxed,
            // clamped to 1–4. Level 0 unmaxed gives 1 and level 4 maxed gives 4; the digit is
            // appended to a prefix ending in _0.
            int slot = Math.Clamp(maxed ? level : level + 1, 1, 4);
            values[Page1Target] = Babel(strings, stylePrefix + slot.ToString(CultureInfo.InvariantCulture));
            return;
        }

        // Other types need both a row tag and a property, which only types 2, 3, 5 and 6 have,
        // plus a readable value on the next level's record; otherwise the target line stays empty.
        if (!StatRowTag.TryGetValue(ability.Type, out string? row)
            || !StatProperty.TryGetValue(ability.Type, out string? property)
            || nextRecord.Length == 0
            || !Engine_AbilityRecords.TryFloat(nextRecord, property, out float value))
        {
            return;
        }

        values[Page1Target] = Babel(strings, row);
        // Type 3's value is truncated before formatting, so 25.7 shows as "25.0"; other types keep
        // up to two decimals, e.g. "1.25".
        values[Page1TargetValue] = ability.Type == 3
            ? FormatStat((int)value)
            : FormatStat(value);
    }

    /// <summary>
    /// Page 1's experience total: the discipline's label, then the general pool plus the
    /// discipline's own pool.
    /// </summary>
    private static string TotalXp(Engine_BabelDatabase? strings, int type, float[]? wallet)
    {
        // For type 5 the slot is 2. A wallet of 100, 20, 30, 40 gives 100 + 30 = 130, shown after
        // that slot's total label. Each pool is truncated before adding.
        int slot = Discipline(type);
        if (slot == 0 || wallet is null || wallet.Length < 4)
        {
            return string.Empty;
        }

        string label = Babel(strings, TotalXpTag[slot]);
        int total = (int)wallet[0] + (int)wallet[slot];
        string value = total.ToString(CultureInfo.InvariantCulture);
        return label.Length == 0 ? value : label + " " + value;
    }

    /// <summary>
    /// Ability types fall into discipline slots by range: 1–3 slot 1, 4–6 slot 2, 7–14 slot 3,
    /// anything else 0. The slot indexes the wallet, OrbGroupPaths and TotalXpTag alike, where 1–3
    /// are Strength, Skill and Will.
    /// </summary>
    private static int Discipline(int type)
        => type switch
        {
            >= 1 and <= 3 => 1,
            >= 4 and <= 6 => 2,
            >= 7 and <= 14 => 3,
            _ => 0,
        };

    private static string Description(
        Engine_BabelDatabase? strings, Engine_AbilityRecords.Ability ability, int level,
        string nextRecord, bool maxed)
    {
        // An empty template yields an empty description; otherwise %1 takes the next level's
        // figure, or is removed when maxed.
        string template = Babel(strings, ability.DescriptionTag);
        if (template.Length == 0)
        {
            return string.Empty;
        }

        return template.Replace(StatToken, maxed ? string.Empty : Fragment(strings, ability, level, nextRecord));
    }

    /// <summary>
    /// The figure a description hangs in its %1 slot, read from the next level's record.
    /// </summary>
    private static string Fragment(
        Engine_BabelDatabase? strings, Engine_AbilityRecords.Ability ability, int level, string nextRecord)
    {
        // Only types with a stat property have a figure; a next record without that property
        // yields empty text.
        if (!StatProperty.TryGetValue(ability.Type, out string? property)
            || !Engine_AbilityRecords.TryFloat(nextRecord, property, out float value))
        {
            return string.Empty;
        }

        const int Mighty = 3;
        // Type 3 shows the integer gain over the current level, so next 150 and current 100 give
        // "+ 50".
        if (ability.Type == Mighty)
        {
            Engine_AbilityRecords.TryFloat(Engine_AbilityRecords.RecordForLevel(ability.BaseRecord, level), property, out float current);
            return $"+ {(int)value - (int)current}";
        }

        // Other types show the next level's multiplier, prefixed by the localized times sign and a
        // space when that string exists; 1.5 becomes the sign followed by "1.5".
        string digits = FormatStat(value);
        string sign = Babel(strings, TimesSignTag);
        return sign.Length == 0 ? digits : sign + " " + digits;
    }

    /// <summary>
    /// A Learn or Discard label, carrying the level and the cost when the tag takes them.
    /// </summary>
    private static string Button(Engine_BabelDatabase? strings, string tag, int level, int cost, bool parameterised)
    {
        string label = Babel(strings, tag);
        // Without parameters, the localized label is returned unchanged.
        if (label.Length == 0 || !parameterised)
        {
            return label;
        }

        // %1 takes the level and %2 the cost, so level 3 with cost 500 fills both into the label.
        return label.Replace(StatToken, level.ToString(CultureInfo.InvariantCulture))
            .Replace(CostToken, cost.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Two decimals with the trailing zeroes taken off, keeping one digit after the point.
    /// </summary>
    private static string FormatStat(float value)
    {
        // F2 always prints a decimal point, so trimming zeroes stops there: 2 gives "2.00", then
        // "2.", then "2.0"; 0.5 gives "0.5"; 10 gives "10.0"; 1.25 stays. InvariantCulture keeps
        // the point a period.
        string text = value.ToString("F2", CultureInfo.InvariantCulture).TrimEnd('0');
        return text.EndsWith(".", StringComparison.Ordinal) ? text + "0" : text;
    }

    /// <summary>
    /// Clears both stat columns and their heading, then fills them for a known ability:
    /// spell rows for a spell, a single row for an ability with a numeric stat.
    /// </summary>
    private static void Stats(
        Dictionary<string, string> values, Engine_BabelDatabase? strings,
        Engine_AbilityRecords.Ability ability, int level, string nextRecord, bool known, float damage)
    {
        // Every stat key is written on every call, so each result carries the full set of slots.
        for (int slot = 1; slot <= TargetedRows; slot++)
        {
            values[$"Stats.targetted.Effect{slot}"] = string.Empty;
            values[$"Stats.targetted.EffectValue{slot}"] = string.Empty;
        }

        for (int slot = 1; slot <= AreaRows; slot++)
        {
            values[$"Stats.area.Effect{slot}"] = string.Empty;
            values[$"Stats.area.EffectValue{slot}"] = string.Empty;
        }

        values[StatsHeading] = string.Empty;

        // Types 7–14 are spells; physical means a type with a stat row tag (2, 3, 5 or 6). Nothing
        // past the blanks is shown for an unknown ability, at level 5, or for any other type.
        bool spell = ability.Type >= 7 && ability.Type <= 14;
        bool physical = StatRowTag.ContainsKey(ability.Type);
        if (!known || level == StatsHiddenAtLevel || !(spell || physical))
        {
            return;
        }

        // Spells fill both columns from that level's power entries, and the damage multiplier is
        // passed on to scale the damage rows.
        values[StatsHeading] = Babel(strings, spell ? SpellStatsHeadingTag : PhysicalStatsHeadingTag);
        if (spell)
        {
            Fill(values, strings, "Stats.targetted", SpellRows(strings, ability.Type, level, false, damage), TargetedRows);
            Fill(values, strings, "Stats.area", SpellRows(strings, ability.Type, level, true, damage), AreaRows);
            return;
        }

        // A physical ability shows one targetted row with the same figure as its description's %1;
        // with no figure, the heading stays but the row is blank.
        string fragment = Fragment(strings, ability, level, nextRecord);
        if (fragment.Length == 0)
        {
            return;
        }

        values["Stats.targetted.Effect1"] = Babel(strings, StatRowTag[ability.Type]);
        values["Stats.targetted.EffectValue1"] = fragment;
    }

    /// <summary>
    /// Whether the row is a mod ability, which has no movie.
    /// </summary>
    public static bool WantsNoMovie(Engine_UiExpandableMenu.Item? row)
        => row is not null && Engine_UiModAbilities.TryGet(row.Name, out _);

    /// <summary>
    /// The movie for the highlighted row. Weapon styles pick a clip by the next level, or the
    /// ALL clip once maxed. Every other ability has a single clip.
    /// </summary>
    public static string MovieFor(Engine_UiExpandableMenu.Item? row, int[]? levels)
    {
        if (row is null || !Engine_AbilityRecords.TryGet(row.Name, out Engine_AbilityRecords.Ability ability))
        {
            return string.Empty;
        }

        // The base record's video path wins, with the ability's own path as fallback; with
        // neither, no movie is named.
        string strengthPath = Engine_AbilityRecords.VideoPathOf(ability.BaseRecord);
        if (strengthPath.Length == 0) strengthPath = ability.VideoPath;
        if (strengthPath.Length == 0)
        {
            return string.Empty;
        }

        if (ability.Type is HeavyWeapons or RangedWeapons)
        {
            // The level is read only when the levels array covers types up to 14 and the type is
            // 1–14; otherwise it is 0.
            int strengthLevel = levels is not null && levels.Length > 14 && ability.Type > 0 && ability.Type < 15
                ? levels[ability.Type]
                : 0;
            int strengthCount = Engine_AbilityRecords.MaxLevel(ability.BaseRecord);
            // With base path P, level 1 of 3 gives P_2.bik and level 3 of 3 gives P_ALL.bik. A
            // record without a positive maximum never reaches ALL.
            string strengthLevelName = strengthCount > 0 && strengthLevel >= strengthCount
                ? MovieAllSuffix
                : (strengthLevel + 1).ToString(CultureInfo.InvariantCulture);
            return strengthPath + "_" + strengthLevelName + MovieExtension;
        }

        return strengthPath + MovieExtension;
    }

    /// <summary>
    /// Style prefixes end in _0; Target appends the style level digit.
    /// </summary>
    private static readonly Dictionary<int, string> StyleLevelPrefix = new()
    {
        [HeavyWeapons] = "GUI_SCREEN_ABILITIES_LEVELS_BRUTAL_STYLES_0",
        [RangedWeapons] = "GUI_SCREEN_ABILITIES_LEVELS_SKILL_STYLES_0",
    };
    /// <summary>
    /// Index order matters: 0 is the general orb and 1–3 are the discipline slots from Discipline,
    /// matching OrbValuePaths, TotalXpTag and the wallet.
    /// </summary>
    private static readonly string[] OrbGroupPaths =
    {
        "Contents.experienceorbs.General",
        "Contents.experienceorbs.Strength",
        "Contents.experienceorbs.Skill",
        "Contents.experienceorbs.Will",
    };
    private static readonly string[] OrbValuePaths =
    {
        "Contents.experienceorbs.General.valueText",
        "Contents.experienceorbs.Strength.valueText",
        "Contents.experienceorbs.Skill.valueText",
        "Contents.experienceorbs.Will.valueText",
    };
    /// <summary>
    /// Index 0 is empty because the general pool has no total line of its own.
    /// </summary>
    private static readonly string[] TotalXpTag =
    {
        string.Empty,
        "GUI_SCREEN_ABILITIES_STRENGTH_TOTAL_XP",
        "GUI_SCREEN_ABILITIES_SKILL_TOTAL_XP",
        "GUI_SCREEN_ABILITIES_WILL_TOTAL_XP",
    };
    /// <summary>
    /// The record property read for each physical type's next-level figure, keyed by ability type.
    /// </summary>
    private static readonly Dictionary<int, string> StatProperty = new()
    {
        [2] = "MeleeDamageMultiplier",
        [3] = "MaxHealthModifier",
        [5] = "RangedDamageMultiplier",
        [6] = "MeleeAttackSpeedMultiplier",
    };

    /// <summary>
    /// The localized label for that figure's stat row and target line, keyed like StatProperty.
    /// </summary>
    private static readonly Dictionary<int, string> StatRowTag = new()
    {
        [2] = "GUI_SPELLS_STATS_DAMAGE",
        [3] = "GUI_SPELLS_STATS_LIFE",
        [5] = "GUI_SPELLS_STATS_DAMAGE",
        [6] = "GUI_SPELLS_STATS_SPEED",
    };
    /// <summary>
    /// The power entry family per spell type, indexed by type minus 7, so types 7–14 map to the
    /// eight entries in order.
    /// </summary>
    private static readonly string[] SpellFamily =
        { "Lightning", "Fireball", "SlowTime", "Swords", "Vortex", "Chaos", "ForcePush", "DeadRising" };

    /// <summary>
    /// One stat row: a string tag that Fill resolves, and an already formatted value.
    /// </summary>
    private readonly record struct SpellStat(string Tag, string Value);

    /// <summary>
    /// The stat rows of one spell column, targetted or area, read from the spell's power
    /// entry for the level.
    /// </summary>
    private static List<SpellStat> SpellRows(Engine_BabelDatabase? strings, int type, int level, bool area, float damage)
    {
        static string Count(int value) => value.ToString(CultureInfo.InvariantCulture);

        var rows = new List<SpellStat>(4);
        // A type outside 7–14, or a level with no power entry in that column, gives no rows.
        int index = type - 7;
        if (index < 0 || index >= SpellFamily.Length
            || !Engine_AbilityRecords.TryPowerEntry(SpellFamily[index], area, level, out Peldelix.Gdb.GdbCursor edge))
        {
            return rows;
        }

        // Local readers over the resolved power entry. Unit appends the localized seconds or
        // metres suffix after a space when that string exists.
        float F(string property) => Engine_AbilityRecords.FloatOn(edge, property);
        int I(string property) => Engine_AbilityRecords.IntOn(edge, property);
        bool B(string property) => Engine_AbilityRecords.BoolOn(edge, property);

        string Unit(float value, string tag)
        {
            string digits = FormatStat(value);
            string suffix = Babel(strings, tag);
            return suffix.Length == 0 ? digits : digits + " " + suffix;
        }

        // Where a row multiplies by damage, the level's multiplier scales it, so TotalDamage 40 at
        // 1.5 shows "60.0"; durations, counts and distances are never scaled.
        switch (index)
        {
            case 0:
                rows.Add(new("GUI_SPELLS_STATS_LIGHTNING_DURATION", Unit(F("ElectrifyDuration"), SecondsTag)));
                rows.Add(new("GUI_SPELLS_STATS_DAMAGE", FormatStat(F("TotalDamage") * damage)));
                // Only Lightning's area column lists a target count.
                if (area)
                {
                    rows.Add(new("GUI_SPELLS_STATS_NUMBER_OF_TARGETS", Count(I("MaxNumVictimsToAffect"))));
                }
                break;
            case 1:
                // Fireball damage is creature damage plus impact damage, then scaled.
                rows.Add(new("GUI_SPELLS_STATS_DAMAGE", FormatStat((F("CreatureDamage") + F("CreatureImpactDamage")) * damage)));
                break;
            case 2:
                // SlowTime's area column shows only a duration. Its targetted column lists damage
                // only when it is positive, and it is not scaled.
                if (area)
                {
                    rows.Add(new("GUI_SPELLS_STATS_DURATION", Unit(F("Duration"), SecondsTag)));
                }
                else
                {
                    if (F("DamageAmount") > 0f)
                    {
                        rows.Add(new("GUI_SPELLS_STATS_DAMAGE", FormatStat(F("DamageAmount"))));
                    }

                    rows.Add(new("GUI_SPELLS_STATS_SLOWTIME_DISTANCE", Unit(F("MaxTargetTravelDistance"), MetresTag)));
                    rows.Add(new("GUI_SPELLS_STATS_SLOWTIME_DAMAGE_MULTIPLIER", FormatStat(F("WeaponDamageMultiplier"))));
                    rows.Add(new("GUI_SPELLS_STATS_SLOWTIME_DAMAGE_DURATION", Unit(F("WeaponDamageDuration"), SecondsTag)));
                    // The appear-behind row has a label and no value; the knockdown row appears
                    // only when the truncated factor is positive.
                    if (B("AppearBehindTarget"))
                    {
                        rows.Add(new("GUI_SPELLS_STATS_SLOWTIME_APPEAR", string.Empty));
                    }

                    if ((int)F("TargetKnockdownKinetcisFactor") > 0)
                    {
                        rows.Add(new("GUI_SPELLS_STATS_SLOWTIME_KNOCKDOWN", FormatStat((int)F("TargetKnockdownKinetcisFactor"))));
                    }

                    rows.Add(new("GUI_SPELLS_STATS_STUN_TIME", Unit(F("TargetStunnedTime"), SecondsTag)));
                }
                break;
            case 3:
                rows.Add(new("GUI_SPELLS_STATS_BLADES_NUMBER", Count(I("NumSwords"))));
                // Swords shows damage per sword in the area column and total damage in the
                // targetted one.
                rows.Add(area
                    ? new("GUI_SPELLS_STATS_BLADES_DAMAGE_PER_SWORD", FormatStat(F("DamagePerSword") * damage))
                    : new("GUI_SPELLS_STATS_TOTAL_DAMAGE", FormatStat(F("TotalDamage") * damage)));
                break;
            case 4:
                rows.Add(new("GUI_SPELLS_STATS_DURATION", Unit(F("Duration"), SecondsTag)));
                rows.Add(new("GUI_SPELLS_STATS_TOTAL_DAMAGE", FormatStat(F("TotalDamage") * damage)));
                rows.Add(new("GUI_SPELLS_STATS_NUMBER_OF_TARGETS", Count(I("MaxNumCreatures"))));
                break;
            case 5:
                rows.Add(new("GUI_SPELLS_STATS_DURATION", Unit(F("Duration"), SecondsTag)));
                break;
            case 6:
                rows.Add(new("GUI_SPELLS_STATS_DAMAGE", FormatStat(F("DamageAmount") * damage)));
                // Collision damage is scaled only in the targetted column. The stun row appears
                // only when the truncated time is positive and shows an integer without the
                // seconds suffix.
                rows.Add(new("GUI_SPELLS_STATS_FORCE_PUSH_COLLISION",
                    FormatStat(area ? F("CollisionDamageAmount") : F("CollisionDamageAmount") * damage)));
                if ((int)F("StunnedTime") > 0)
                {
                    rows.Add(new("GUI_SPELLS_STATS_STUN_TIME", Count((int)F("StunnedTime"))));
                }
                break;
            case 7:
                rows.Add(new("GUI_SPELLS_STATS_DEAD_RISING_NUMBER", Count(I("NumToRise"))));
                rows.Add(new("GUI_SPELLS_STATS_DURATION", Unit(F("Duration"), SecondsTag)));
                // The two invulnerability flags swap between columns: the area column's plain row
                // reads InvulnerableNonFlourish and its flourish row reads Invulnerable. Both rows
                // carry a single space as their value.
                bool plain = B(area ? "InvulnerableNonFlourish" : "Invulnerable");
                bool flourish = B(area ? "Invulnerable" : "InvulnerableNonFlourish");
                if (plain)
                {
                    rows.Add(new("GUI_SPELLS_STATS_DEAD_RISING_INVULNERABLE", " "));
                }
                if (flourish)
                {
                    rows.Add(new("GUI_SPELLS_STATS_DEAD_RISING_INVULNERABLE_FLOURISH", " "));
                }
                break;
        }

        return rows;
    }

    /// <summary>
    /// The tarot card image for the highlighted row: a mod ability's own image key, or the
    /// hashed texture path of a game ability's image.
    /// </summary>
    public static IReadOnlyDictionary<string, uint> Textures(Engine_UiExpandableMenu.Item? row)
    {
        var textures = new Dictionary<string, uint>(1);
        // A mod row never falls through to the game lookup; without an image key, its dictionary
        // is empty.
        if (row is not null && Engine_UiModAbilities.TryGet(row.Name, out Engine_UiModAbilities.Ability mod))
        {
            uint? key = Engine_UiModAbilities.ImageKey(mod);
            if (key is not null)
            {
                textures[TarotFrame] = key.Value;
            }

            return textures;
        }

        if (row is null
            || IsCategory(row)
            || string.IsNullOrEmpty(row.Name)
            || !Engine_AbilityRecords.TryGet(row.Name, out Engine_AbilityRecords.Ability ability)
            || ability.ImagePath.Length == 0)
        {
            return textures;
        }

        // A game ability's texture key is the game hash of its image path with .tex appended.
        textures[TarotFrame] = Engine_GameHash.ResourcePath(ability.ImagePath + ".tex");
        return textures;
    }

    /// <summary>
    /// Rows land in their column's own slots; slots past the last row are blanked.
    /// </summary>
    private static void Fill(
        Dictionary<string, string> values, Engine_BabelDatabase? strings, string group,
        List<SpellStat> rows, int slots)
    {
        // Tags are resolved here. With 3 rows and 7 slots, slots 4–7 are blanked, and rows beyond
        // the slot count are dropped.
        for (int slot = 1; slot <= slots; slot++)
        {
            bool hasRow = slot <= rows.Count;
            values[$"{group}.Effect{slot}"] = hasRow ? Babel(strings, rows[slot - 1].Tag) : string.Empty;
            values[$"{group}.EffectValue{slot}"] = hasRow ? rows[slot - 1].Value : string.Empty;
        }
    }

    /// <summary>
    /// A missing database, an empty tag or a missing string all yield empty text, which callers
    /// treat as absent and fall back from.
    /// </summary>
    private static string Babel(Engine_BabelDatabase? strings, string tag)
        => strings is not null && tag.Length != 0 && strings.TryGetString(tag, out string value) ? value : string.Empty;

    private static bool IsCategory(Engine_UiExpandableMenu.Item row)
        => row.EventType == SubmenuEventType || row.EventType == SpellAssignEventType;

    /// <summary>
    /// The orb groups' slides for the highlighted row. The discipline that an upgrade would
    /// draw from is lit, and so is the general orb when it holds experience. Nothing is lit
    /// once the ability is maxed.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Slides(Engine_UiExpandableMenu.Item? row, int[]? levels, float[]? orbs)
    {
        // Every orb starts plain, and only the lit ones are raised to the highlighted slide.
        var slides = new Dictionary<string, int>(OrbGroupPaths.Length);
        for (int i = 0; i < OrbGroupPaths.Length; i++)
        {
            slides[OrbGroupPaths[i]] = OrbPlain;
        }

        // Mod rows need four orb figures. A mod at or above its maximum level lights nothing;
        // otherwise each of its disciplines with a positive pool is lit.
        if (row is not null && orbs is not null && orbs.Length > 3
            && Engine_UiModAbilities.TryGet(row.Name, out Engine_UiModAbilities.Ability mod))
        {
            if (Engine_UiModAbilities.Level(mod, 0) >= mod.MaxLevel)
            {
                return slides;
            }

            foreach (string category in Engine_UiModAbilities.DisciplinesOf(mod))
            {
                int pool = Engine_UiModAbilities.Pool(category);
                if (pool > 0)
                {
                    slides[OrbGroupPaths[pool]] = OrbHighlighted;
                }
            }

            // The general orb lights when its truncated figure is at least 1, so 0.6 does not
            // light it.
            if ((int)orbs[0] > 0)
            {
                slides[OrbGroupPaths[0]] = OrbHighlighted;
            }

            return slides;
        }

        if (row is null || orbs is null || orbs.Length <= 3
            || !Engine_AbilityRecords.TryGet(row.Name, out Engine_AbilityRecords.Ability ability))
        {
            return slides;
        }

        // The level is read with the same 14-type bound as MovieFor. Only a positive maximum level
        // stops the lighting here, so a record without one always lights its discipline.
        int current = levels is not null && levels.Length > 14 && ability.Type > 0 && ability.Type < 15
            ? levels[ability.Type]
            : 0;
        int maxLevel = Engine_AbilityRecords.MaxLevel(ability.BaseRecord);
        if (maxLevel > 0 && current >= maxLevel)
        {
            return slides;
        }

        // Type 5, for example, lights the Skill orb at slot 2.
        int slot = Discipline(ability.Type);
        if (slot > 0)
        {
            slides[OrbGroupPaths[slot]] = OrbHighlighted;
        }

        if ((int)orbs[0] > 0)
        {
            slides[OrbGroupPaths[0]] = OrbHighlighted;
        }

        return slides;
    }
}
