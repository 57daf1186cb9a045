/*
 * Builds a text-only page for one of the title's menu screens from a flat dictionary of node paths
 * to probed values, plus the screen's scalar state. Compose picks one builder per root and hands
 * any other root to Fable3BoxScreenModel, while RootOf maps a focus kind to the same roots.
 * Builders read captions through Text, which treats a missing node and empty text alike as absent,
 * and fall back to resolve for localized strings. Stats, quests and schedule take their row
 * windows or row lists from the state; hero status reads only the dictionary.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Maps the behaviour's view state to <see cref="Fable3ScreenPage"/> via the
/// screens' format strings, without Godot, so every detail screen's column
/// arithmetic and the stateful window positions can be checked against
/// plain dictionaries.
/// </summary>
public static class Fable3ScreenModel
{
    public const string HeroStatus = "HeroStatus";
    public const string Stats = "StatsBox";
    public const string Promises = "Promises";
    public const string Quests = "QuestSummary";
    public const string Schedule = "KingsSchedule";

    /// <summary>
    /// Separator placed between a row's columns, such as a caption, its score and its rank.
    /// </summary>
    const string Gap = "    ";

    /// <summary>
    /// Known roots go to the builders below; every other root goes to the box screen model, whose
    /// result may be null.
    /// </summary>
    public static Fable3ScreenPage? Compose(
        string root,
        IReadOnlyDictionary<string, Probe> stated,
        Fable3ScreenState screen,
        System.Func<string, string> resolve) =>
        root switch
        {
            HeroStatus => HeroStatusPage(stated, resolve),
            Stats => StatsPage(stated, screen, resolve),
            Promises => PromisesPage(stated, screen, resolve),
            Quests => QuestsPage(stated, screen, resolve),
            Schedule => SchedulePage(stated, screen, resolve),
            _ => Fable3BoxScreenModel.Compose(root, stated, screen, resolve),
        };

    /// <summary>The positioning root a focus kind belongs to, or <c>null</c>.</summary>
    public static string RootOf(string kind) => kind switch
    {
        "screen:herostatus" => HeroStatus,
        "screen:promises" => Promises,
        "screen:stats" => Stats,
        "screen:quests" => Quests,
        "screen:schedule" => Schedule,
        _ => Fable3BoxScreenModel.RootOf(kind),
    };

    /// <summary>A fixed number of pips, filled first. ■□.</summary>
    public static string Pips(int filled, int of)
    {
        // Clamps filled into 0..of so both string lengths stay non-negative: Pips(8, 6) gives six
        // filled pips and Pips(-1, 6) gives six empty ones.
        var f = filled < 0 ? 0 : filled > of ? of : filled;
        return new string('■', f) + new string('□', of - f);
    }

    // Hero status --

    /// <summary>
    /// Three sections of display-only stats, the titles gated by their value's
    /// hidden flag. A slider is the time out of 1000.
    /// </summary>
    static Fable3ScreenPage HeroStatusPage(
        IReadOnlyDictionary<string, Probe> stated,
        System.Func<string, string> resolve)
    {
        // First-section rows appear only when the value node exists and carries a State, which is
        // drawn as six pips.
        var rows = new List<Fable3ScreenPage.Row>();
        foreach (var (id, caption) in new[] {
            ("Strength", "TEXT_GUI_STRENGTH"),
            ("Will", "TEXT_GUI_WILL"),
            ("Skill", "TEXT_GUI_SKILL")})
        {
            if (At(stated, $"HeroStatus.Section1.Values.{id}") is { } v && v.State is { } state)
                rows.Add(new Fable3ScreenPage.Row(id, resolve(caption) + Gap + Pips(state, 6), false, ""));
        }
        foreach (var (id, caption) in new[] {
            ("Morality", "TEXT_GUI_MORALITY"),
            ("Attractiveness", "TEXT_GUI_ATTRACTIVENESS"),
            ("Weight", "TEXT_GUI_WEIGHT")})
        {
            // The second section reads Time instead and divides it by 1000 before it goes to the
            // options slider; a missing node or Time leaves the row out.
            if (At(stated, $"HeroStatus.Section2.Values.{id}") is { } v && v.Time is { } percent)
                rows.Add(new Fable3ScreenPage.Row(id, resolve(caption) + Gap + Fable3OptionsModel.Slider(percent / 1000), false, ""));
        }
        // Title ids and value widget names differ only for Spell, whose value sits under Spells.
        foreach (var (id, widget) in new[] {
            ("Melee", "Melee"), ("Ranged", "Ranged"), ("Spell", "Spells"), ("SpellCombined", "SpellCombined")})
        {
            var title = At(stated, $"HeroStatus.Section3.Titles.{id}");
            var value = At(stated, $"HeroStatus.Section3.Values.{widget}");
            // The row is skipped when its title is missing or empty, or when its value node is
            // hidden; a missing value node does not skip it.
            if (title is not { } t || string.IsNullOrEmpty(t.Text) || value is { Hidden: true })
                continue;
            // A positive State draws that many filled marks after the title; a zero, negative or
            // missing State shows the title alone.
            if (value is { } stat && stat.State is { } state && state > 0)
                rows.Add(new Fable3ScreenPage.Row(id, t.Text + Gap + new string((char)9632, stat.State!.Value), false, ""));
            else
                rows.Add(new Fable3ScreenPage.Row(id, t.Text, false, ""));
        }
        // No row is selected on this page, and Back is its only prompt.
        return new Fable3ScreenPage(
            resolve("GUI_TEXT_HERO_STATUS_TITLE"), rows, -1, string.Empty,
            new[] { new Fable3ScreenPage.Prompt("B", resolve("GUI_BACK")) }, false);
    }

    // Stats --

    /// <summary>
    /// The board for the current mode, as a window: per-name indexed nodes
    /// inside the visible slots. Categories is mode 2, full statistics mode 3
    /// and friends mode 4.
    /// </summary>
    static Fable3ScreenPage StatsPage(
        IReadOnlyDictionary<string, Probe> stated,
        Fable3ScreenState screen,
        System.Func<string, string> resolve)
    {
        // An explicit StatsPage wins; otherwise the first field is used if it is 3 or 4, else mode
        // 2. Fields [5] or no fields both give mode 2.
        var mode = screen.StatsPage ?? (screen.Field(0, 2) is 3 or 4 ? screen.Field(0, 2) : 2);
        // Field 1 is the absolute position of the emphasized entry; when the field is absent it is
        // 0, which emphasizes the first entry.
        var emphasis = screen.Field(1, 0);
        var rows = new List<Fable3ScreenPage.Row>();
        var selected = -1;
        var title = Text(stated, "StatsBox.Title") ?? resolve("TEXT_GUI_STATS_SCREEN_TITLE");
        var details = Text(stated, "StatsBox.Buttons.A_Button.Group.Text") ?? resolve("GUI_TEXT_MORE_DETAILS");
        var prompts = new List<Fable3ScreenPage.Prompt>();
        // Without a stored window the list starts at 0 with no total limit and shows 9 slots for
        // modes 3 and 4, 8 otherwise, so only missing nodes shorten it.
        if (!screen.StatsWindows.TryGetValue(mode, out var window))
        {
            var defaultVisible = mode switch { 4 => 9, 3 => 9, _ => 8 };
            window = (0, int.MaxValue, defaultVisible);
        }
        var (first, total, visible) = window;
        // slot is the node's local index, while first + slot is the absolute position. The loop
        // stops at visible or when the absolute position reaches total, so window (10, 12, 8)
        // visits slots 0 and 1 only.
        for (var slot = 0; slot < visible && first + slot < total; slot++)
        {
            var k = slot.ToString(CultureInfo.InvariantCulture);
            string? name;
            switch (mode)
            {
                case 3:
                {
                    var p = $"StatsBox.Table.FullStatistics.Details.CompStatisticDetails{k}.Statistics.Title.";
                    name = Board(p, "Statistic");
                    break;
                }
                case 4:
                {
                    var p = $"StatsBox.Table.FriendsStatistics.Details.CompStatisticFriendsOnly{k}.Line1.";
                    name = Board(p, "GamerTag");
                    break;
                }
                default:
                    name = Text(stated, $"StatsBox.Table.Categories.Details.CompStatisticCategories{k}.Categories.Category01");
                    break;
            }
            // A slot without a caption is skipped without ending the loop, so later slots can
            // still show.
            if (name is null)
                continue;
            // selected counts rows, not slots, so skipped slots shift it: with first 10, emphasis
            // 12 and slot 1 empty, slot 2 becomes row 1.
            if (first + slot == emphasis)
                selected = rows.Count;
            // Row ids use the local slot, so the same id names different entries as the window
            // scrolls.
            rows.Add(new Fable3ScreenPage.Row((mode == 3 ? "Statistic" : mode == 4 ? "Friend" : "Category") + k, name, false, ""));
        }
        // The Friends board has no details to be told about.
        if (mode != 4)
            prompts.Add(new Fable3ScreenPage.Prompt("A", details));
        prompts.Add(new Fable3ScreenPage.Prompt("B", resolve("GUI_BACK")));
        return new Fable3ScreenPage(title, rows, selected, string.Empty, prompts, true);

        // A board row's caption, score and rank; null when the row has no caption.
        string? Board(string path, string name)
        {
            if (Text(stated, path + name) is not { } caption)
                return null;
            // The score column is added even when the score is missing, leaving the caption
            // followed by a gap; the rank is appended with a # only when present.
            var line = caption + Gap + (Text(stated, path + "Score") ?? string.Empty);
            return Text(stated, path + "Rank") is { } rank ? line + Gap + "#" + rank : line;
        }
    }

    // Promises --

    /// <summary>
    /// The signature and its one-line oath; once signed the signature is
    /// ticked and the back prompt replaces the accept prompt.
    /// </summary>
    static Fable3ScreenPage PromisesPage(
        IReadOnlyDictionary<string, Probe> stated,
        Fable3ScreenState screen,
        System.Func<string, string> resolve)
    {
        // Field 0 decides when it is present; otherwise the built promise's Signed flag does, and
        // a null promise counts as unsigned.
        var signed = screen.Field(0, screen.Promise?.Signed == true ? 1 : 0) != 0;
        var rows = new List<Fable3ScreenPage.Row>();
        var signature = Text(stated, "Promises.Player.GamerTag");
        // Without a signature text there is no row, but the oath and prompt still appear.
        if (signature is not null)
            rows.Add(new Fable3ScreenPage.Row("Signature", signed ? signature + Gap + "✓" : signature, false, ""));
        var prompts = new List<Fable3ScreenPage.Prompt>();
        // Exactly one prompt is shown: Back once signed, Accept before. Each takes the node's
        // button text first, then the localized fallback.
        if (signed)
            prompts.Add(new Fable3ScreenPage.Prompt("B", Text(stated, "Promises.Buttons.Buttons.B_Button.Group.Text") ?? resolve("GUI_BACK")));
        else
            prompts.Add(new Fable3ScreenPage.Prompt("A", Text(stated, "Promises.Buttons.Buttons.A_Button.Group.Text") ?? resolve("GUI_ACCEPT")));
        // The oath fills the description slot, or is empty when the node is missing.
        return new Fable3ScreenPage(
            resolve("GUI_PROMISE"), rows, -1,
            Text(stated, "Promises.Promise.Promise") ?? string.Empty, prompts, false);
    }

    // Quests --

    /// <summary>
    /// The listed quests up to the row that ends the list, and the objective
    /// title and description.
    /// </summary>
    static Fable3ScreenPage QuestsPage(
        IReadOnlyDictionary<string, Probe> stated,
        Fable3ScreenState screen,
        System.Func<string, string> resolve)
    {
        var rows = new List<Fable3ScreenPage.Row>();
        var selected = -1;
        // Rows come in ascending key order because QuestRows is sorted. The third tuple member
        // stops the walk after its row, whether or not that row was shown.
        foreach (var (k, (index, isSelected, last)) in screen.QuestRows)
        {
            var pre = "QuestSummary.Details.QuestSummaryDetails" + k.ToString(CultureInfo.InvariantCulture);
            // Rows with index 0, or with no quest name, add nothing.
            if (index != 0 && Text(stated, pre + ".Text.QuestName") is { } name)
            {
                // Location and seal value are appended only when present, e.g. name, gap, location
                // when there is no seal.
                var entry = name;
                if (Text(stated, pre + ".Text.QuestLocation") is { } location)
                    entry += Gap + location;
                if (Text(stated, pre + ".Text.GuildSealValue") is { } seal)
                    entry += Gap + seal;
                // If several rows are flagged, the last one shown wins.
                if (isSelected)
                    selected = rows.Count;
                rows.Add(new Fable3ScreenPage.Row("Quest" + k.ToString(CultureInfo.InvariantCulture), entry, false, ""));
            }
            if (last)
                break;
        }
        // One line each for the objective title and description; if one is missing only the other
        // remains, and if both are missing the result is empty.
        var description = string.Join("\n",
            Present(Text(stated, "QuestSummary.ObjectiveTitle"), Text(stated, "QuestSummary.ObjectiveDecription")));
        return new Fable3ScreenPage(
            resolve("TEXT_GUI_QUEST_SUMMARY_TITLE"), rows, selected, description,
            new[] { new Fable3ScreenPage.Prompt("A", resolve("GUI_SELECT")), new Fable3ScreenPage.Prompt("B", resolve("GUI_BACK")) }, true);
    }

    // King's schedule --

    /// <summary>The board of appointments, current marked.</summary>
    static Fable3ScreenPage SchedulePage(
        IReadOnlyDictionary<string, Probe> stated,
        Fable3ScreenState screen,
        System.Func<string, string> resolve)
    {
        var rows = new List<Fable3ScreenPage.Row>();
        // Rows come in key order. Type 4 rows and rows without task text are left out; type 2 is
        // drawn filled, every other type empty.
        foreach (var (k, (type, _)) in screen.ScheduleRows)
        {
            if (type == 4
                || Text(stated, "KingsSchedule.Tasks.Task" + k.ToString(CultureInfo.InvariantCulture)) is not { } title)
                continue;
            rows.Add(new Fable3ScreenPage.Row(
                "Task" + k.ToString(CultureInfo.InvariantCulture),
                (type == 2 ? "■ " : "□ ") + title, false, ""));
        }
        return new Fable3ScreenPage(
            Text(stated, "KingsSchedule.Title") ?? resolve("TEXT_GUI_KINGS_SCHEDULE_TITLE"), rows, -1,
            Text(stated, "KingsSchedule.SubTitle") ?? string.Empty,
            new[] { new Fable3ScreenPage.Prompt("A", resolve("GUI_ACCEPT")) }, false);
    }

    // Shared --

    public readonly record struct Probe(int? State, bool Hidden, string? Text, float? Time);

    /// <summary>
    /// Returns null rather than a default probe, so callers can tell a missing node from a zeroed
    /// one.
    /// </summary>
    static Probe? At(IReadOnlyDictionary<string, Probe> stated, string path) =>
        stated.TryGetValue(path, out var probe) ? probe : null;

    /// <summary>
    /// Empty text counts as absent, the same as a missing node, so the ?? fallbacks above also
    /// cover blank nodes.
    /// </summary>
    static string? Text(IReadOnlyDictionary<string, Probe> stated, string path) =>
        stated.TryGetValue(path, out var probe) && !string.IsNullOrEmpty(probe.Text) ? probe.Text : null;

    /// <summary>
    /// Drops null and empty entries and keeps the order of the rest.
    /// </summary>
    static IEnumerable<string> Present(params string?[] texts)
    {
        foreach (var text in texts)
            if (!string.IsNullOrEmpty(text))
                yield return text;
    }

    /// <summary>A node's indexed group members, in index order.</summary>
    public static List<(int Index, string Name, Probe Probe)> Indexed(
        IReadOnlyDictionary<string, Probe> stated, string prefix)
    {
        // Matches paths that are the prefix followed only by digits. NumberStyles.None rejects
        // signs and spaces, so with prefix "Row", "Row12" gives 12, while "Row-1", "Row" itself
        // and digit runs too large for an int do not match. Name holds the full path.
        var found = new List<(int Index, string Name, Probe Probe)>();
        foreach (var (path, probe) in stated)
            if (path.Length > prefix.Length && path.StartsWith(prefix, System.StringComparison.Ordinal)
                && int.TryParse(path[prefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                found.Add((index, path, probe));
        // The sort is unstable, so paths that parse to the same index, such as "Row01" and "Row1",
        // come back in no fixed order.
        found.Sort((a, b) => a.Index.CompareTo(b.Index));
        return found;
    }
}
