using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// UI Logbook — the tasks a title keeps, read out of the same coordinator save the inventory is.
///
/// A quest or a job is a GDB definition. What the hero HOLDS of it is read from the hero's quest log. Its
/// title is a `NameTag` babel key and its body its `DescriptionTag`. Only unlocked, open entries that the
/// game marks `OnWorldMap` are listed, jobs and quests apart by the definition's `Type`.
/// </summary>
public static class Engine_UiQuestSource
{
    public const string QuestsSource = "quests";
    public const string JobsSource = "jobs";
    /// <summary>
    /// A definition counts as a job only when its Type field reads 5. A missing Type or any other
    /// value lists it as a quest.
    /// </summary>
    private const uint JobType = 5;

    private static readonly uint NameTagField = Engine_GameHash.Fnv1("NameTag");
    private static readonly uint DescriptionField = Engine_GameHash.Fnv1("DescriptionTag");
    private static readonly uint FirstObjectiveField = Engine_GameHash.Fnv1("FirstObjectiveTag");
    private static readonly uint TypeField = Engine_GameHash.Fnv1("Type");
    private static readonly uint PriorityField = Engine_GameHash.Fnv1("DisplayPriority");

    public const string RegionsSource = "regions";
    private const int RegionEventType = 41;
    /// <summary>
    /// This is added to the region number to form the row id, so region 3 becomes row id 1002.
    /// </summary>
    private const uint RegionIdBias = 999;

    public const string FamilySource = "family";
    public const string SalesSource = "sales";

    /// <summary>
    /// Both are read through on each call, so they stay null until the inventory source has loaded
    /// them. Every reader here checks for null.
    /// </summary>
    private static GdbMulti? Globals => Engine_UiInventorySource.Globals;

    private static Engine_BabelDatabase? Strings => Engine_UiInventorySource.Strings;

    /// <summary>
    /// UI18's fast-travel list — every region with an active stop whose name resolves in the text table.
    /// </summary>
    public static IReadOnlyList<Engine_UiMenuSources.Row> Regions(string argument)
    {
        var regions = Fable2Bridge.GetFastTravelRegions();
        if (regions.Count == 0) return None;

        var rows = new List<Engine_UiMenuSources.Row>(regions.Count);
        int unresolved = 0;
        foreach (var (name, region) in regions)
        {
            // A region whose name has no text, or only empty text, is skipped and counted in the
            // report.
            Engine_BabelDatabase? strings = Strings;
            if (strings is null || !strings.TryGetString(name, out string? label) || label.Length == 0)
            {
                unresolved++;
                continue;
            }
            rows.Add(new Engine_UiMenuSources.Row(
                $"Region:{name:X8}", label, QuestIcon, RegionEventType, region + RegionIdBias, 11,
                true, false, null, "", "", false, false, true, false,
                Engine_UiMenuConstants.Emphasis.None, false, false, 0u));
        }
        Report = string.Concat($"{rows.Count} region(s) of {regions.Count} with an active stop",
            unresolved == 0 ? string.Empty : $", {unresolved} whose name did not resolve");
        GD.Print($"[quest-source] {Report}");
        return rows;
    }

    /// <summary>
    /// UI23's family, a row per member the hero holds; the parameter is the member's index.
    /// </summary>
    public static IReadOnlyList<Engine_UiMenuSources.Row> Family(string argument)
    {
        var members = Fable2Bridge.GetFamily();
        if (members.Count == 0)
        {
            Say("no family — the hero states none, or none is resident");
            return None;
        }

        var rows = new List<Engine_UiMenuSources.Row>(members.Count);
        // The row id is the member's position in the list the bridge returns. It holds only while
        // that order does.
        for (int i = 0; i < members.Count; i++)
            rows.Add(new Engine_UiMenuSources.Row(
                members[i], members[i], QuestIcon, FamilyEventType, (uint)i, 11,
                true, false, null, "", "", false, false, true, false,
                Engine_UiMenuConstants.Emphasis.None, false, false, 0u));
        Say($"{rows.Count} family member(s)");
        return rows;
    }

    /// <summary>
    /// Prints only when the text differs from the last one said, so repeated calls with the same
    /// outcome log once.
    /// </summary>
    private static void Say(string report)
    {
        if (_said == report)
            return;
        _said = report;
        Report = report;
        GD.Print($"[quest-source] {report}");
    }

    /// <summary>
    /// MP17, the sale / shortage screen. The title is the item's name read from the text table; items
    /// whose name does not resolve are left out.
    ///
    /// The parameter is the item id; whether the row is a sale (1) or a shortage (0) rides the row id and
    /// the SELECT action.
    /// </summary>
    public static IReadOnlyList<Engine_UiMenuSources.Row> Sales(string argument)
    {
        var sales = Fable2Bridge.GetSales();
        if (sales.Count == 0) return None;

        var rows = new List<Engine_UiMenuSources.Row>(sales.Count);
        int unresolved = 0;
        foreach (var (item, isSale) in sales)
        {
            Engine_BabelDatabase? strings = Strings;
            if (strings is null || !strings.TryGetString(item, out string? title) || title.Length == 0)
            {
                unresolved++;
                continue;
            }
            // A sale and a shortage of the same item get distinct row ids. The id shows the item
            // in hex and the action in decimal: item 26 as a sale gives "Sale:0000001A:1" and
            // "Sale:select:26:1".
            int sale = isSale ? 1 : 0;
            rows.Add(new Engine_UiMenuSources.Row(
                $"Sale:{item:X8}:{sale}", title, QuestIcon, SalesEventType, item, 11,
                false, false, $"{SaleAction}select:{item}:{sale}", "", "", false, false, true, false,
                Engine_UiMenuConstants.Emphasis.None, false, false, 0u));
        }
        Report = string.Concat($"{rows.Count} sale(s)/shortage(s) of {sales.Count}",
            unresolved == 0 ? string.Empty : $", {unresolved} whose name did not resolve");
        GD.Print($"[quest-source] {Report}");
        return rows;
    }

    public const string SaleAction = "Sale:";
    public const string QuestAction = "Quest:";

    /// <summary>The quest-log icon.</summary>
    private const string QuestIcon = @"Art\GUI\WheelIcons\icon_logbook.tga";
    private const int QuestEventType = 42;
    private const int JobEventType = 43;
    private const int FamilyEventType = 45;
    private const int SalesEventType = 44;

    /// <summary>The quest log. <see cref="None"/> when there are none, so UI17 shows its own line.</summary>
    public static IReadOnlyList<Engine_UiMenuSources.Row> Quests(string argument) => Rows(jobs: false);

    /// <summary>Jobs, the same log narrowed to job definitions.</summary>
    public static IReadOnlyList<Engine_UiMenuSources.Row> Jobs(string argument) => Rows(jobs: true);

    /// <summary>
    /// One shared empty list serves every empty result. Nothing here ever adds to it.
    /// </summary>
    private static readonly List<Engine_UiMenuSources.Row> None = new();

    /// <summary>
    /// The open quests or jobs of the hero's log, highest display priority first. The primary quest is
    /// emphasised unless the trail is overridden; otherwise the active one is.
    /// </summary>
    private static IReadOnlyList<Engine_UiMenuSources.Row> Rows(bool jobs)
    {
        var log = Fable2Bridge.GetQuestLog();
        if (log.Count == 0)
        {
            Report = "the hero states no quest log";
            return None;
        }

        var picked = new List<(Fable2Bridge.QuestEntry Entry, int Priority, string Label)>();
        foreach (Fable2Bridge.QuestEntry entry in log)
            if (entry.Unlocked && !entry.Completed && !entry.Failed && entry.OnWorldMap
                && IsJob(entry.RecordId) == jobs)
                picked.Add((entry, PriorityOf(entry.RecordId), LabelOf(entry.RecordId)));
        // Highest priority comes first. List.Sort is not stable, so entries of equal priority may
        // not keep their log order.
        picked.Sort((a, b) => b.Priority.CompareTo(a.Priority));

        bool trailOverridden = Fable2Bridge.QuestTrailOverridden();
        var rows = new List<Engine_UiMenuSources.Row>(picked.Count);
        foreach (var (entry, _, label) in picked)
        {
            // Primary outranks Active. With the trail overridden, a primary entry shows as Active
            // if it is active, and as plain otherwise.
            Engine_UiMenuConstants.Emphasis emphasis =
                entry.Primary && !trailOverridden ? Engine_UiMenuConstants.Emphasis.PrimaryQuest
                : entry.Active ? Engine_UiMenuConstants.Emphasis.ActiveQuest
                : Engine_UiMenuConstants.Emphasis.None;
            // The row id shows the record in hex and the SELECT action in decimal: record 42 gives
            // "Quest:0000002A" and "Quest:select:42".
            rows.Add(new Engine_UiMenuSources.Row(
                $"Quest:{entry.RecordId:X8}", label, QuestIcon, jobs ? JobEventType : QuestEventType,
                entry.RecordId, 11, false, false, $"{QuestAction}select:{entry.RecordId}", "", "",
                false, false, true, !entry.Viewed, emphasis, false, false, 0u));
        }
        Report = $"{rows.Count} {(jobs ? "job" : "quest")}(s) of {log.Count} log entr(y/ies)";
        GD.Print($"[quest-source] {Report}");
        return rows;
    }

    private static bool IsJob(uint definition)
        => TryNumber(definition, TypeField, out uint type) && type == JobType;

    /// <summary>
    /// A definition without a priority sorts as 0. A stored value above int.MaxValue turns negative
    /// in the cast and sorts last.
    /// </summary>
    private static int PriorityOf(uint definition)
        => TryNumber(definition, PriorityField, out uint priority) ? (int)priority : 0;

    /// <summary>
    /// Field type 1 is tried before type 5, and the first that resolves wins.
    /// </summary>
    private static bool TryNumber(uint definition, uint field, out uint value)
        => TryDefinitionField(definition, field, 1, out value) || TryDefinitionField(definition, field, 5, out value);

    /// <summary>The definition's `DescriptionTag` text, or empty when it does not resolve.</summary>
    public static string DescriptionOf(uint definition)
    {
        // The tag is a key into the record view's Names table, which holds the babel key.
        if (!TryDefinitionField(definition, DescriptionField, 4, out uint tag))
            return string.Empty;
        GdbMulti? globals = Globals;
        if (globals is null || !globals.TryLookup(definition, out GdbCursor cursor)
            || !cursor.View.Names.TryGetValue(tag, out string? key) || key.Length == 0)
            return string.Empty;
        Engine_BabelDatabase? strings = Strings;
        return strings is not null && strings.TryGetString(key, out string? text) ? text : string.Empty;
    }

    public static string TitleOf(uint definition) => LabelOf(definition);

    /// <summary>The definition's `FirstObjectiveTag` key, or empty.</summary>
    public static string FirstObjectiveTagOf(uint definition)
    {
        if (!TryDefinitionField(definition, FirstObjectiveField, 4, out uint tag))
            return string.Empty;
        GdbMulti? globals = Globals;
        if (globals is null || !globals.TryLookup(definition, out GdbCursor cursor)
            || !cursor.View.Names.TryGetValue(tag, out string? key))
            return string.Empty;
        // Unlike the label, an empty key is returned as it is.
        return key ?? string.Empty;
    }

    /// <summary>The `NameTag` text, else its raw key, else a `!!!` marker with the definition id.</summary>
    private static string LabelOf(uint definition)
    {
        GdbMulti? globals = Globals;
        if (!TryDefinitionField(definition, NameTagField, 4, out uint tag)
            || globals is null || !globals.TryLookup(definition, out GdbCursor cursor)
            || !cursor.View.Names.TryGetValue(tag, out string? key) || key.Length == 0)
            return $"!!!{definition:X8}";
        Engine_BabelDatabase? strings = Strings;
        // Text that is missing or empty falls back to the raw key, so the label is never empty.
        return strings is not null && strings.TryGetString(key, out string? text) && text.Length != 0 ? text : key;
    }

    private static bool TryDefinitionField(uint definition, uint field, int type, out uint value)
    {
        value = 0;
        GdbMulti? globals = Globals;
        return globals is not null && globals.TryLookup(definition, out GdbCursor cursor)
            && globals.TryFindInherited(cursor, field, type, out _, out value, out GdbFieldType _);
    }

    /// <summary>
    /// Holds the last outcome of whichever list was built most recently. Regions, sales and the log
    /// set it directly, and family sets it through Say.
    /// </summary>
    public static string Report { get; private set; } = "not read yet";

    private static string _said = string.Empty;
}
