using Godot;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Mods;
using Peldelix.Ui;
using System.Globalization;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// List provider: the native screens, with their own word lists, sounds and
/// exits, fed by the runtime's record tables and the native whole-pool
/// inventory scan over the bridge. Sounds, prompts and exits stay with the
/// native list.
/// </summary>
public static class Engine_UiModListSources
{
    /// <summary>The player's known expressions.</summary>
    public const string ExpressionsSource = "expressions";

    /// <summary>The player's known wills, one bit each.</summary>
    public const string SpellsKnownSource = "spells_known";

    /// <summary>
    /// Re-ask window.
    /// </summary>
    public const ulong RefreshMs = 1000;

    private const string WillIcon = "Art\\GUI\\WheelIcons\\icon_abilities.tga";

    /// <summary>
    /// Latest expressions and will answers of one local player.
    /// </summary>
    private sealed class Answer
    {
        /// <summary>The known will bits.</summary>
        public uint Mask;

        /// <summary>The known expression records.</summary>
        public readonly List<uint> Records = new();

        /// <summary>Host ask tag, zero when idle.</summary>
        public long Pending;

        /// <summary>
        /// Millisecond the last ask went out. A new ask abandons a dead one.
        /// </summary>
        public ulong AskedAt;

        /// <summary>A host has been asked once.</summary>
        public bool Asked;
    }

    private static readonly Answer[] Expressions = { new Answer(), new Answer() };
    private static readonly Answer[] Spells = { new Answer(), new Answer() };

    /// <summary>Latest whole-pool inventories, one per local player.</summary>
    private sealed class Stacks
    {
        /// <summary>Host ask tag, zero when idle.</summary>
        public long Pending;

        /// <summary>Millisecond the last ask went out.</summary>
        public ulong AskedAt;

        /// <summary>A host has been asked once.</summary>
        public bool Asked;

        /// <summary>The last complete whole-pool scan the menu reads.</summary>
        public List<Fable2Bridge.InventoryRecord> Records = new();

        /// <summary>A scan in progress: every ask writes into the same list.</summary>
        public List<Fable2Bridge.InventoryRecord> Reading = new();
    }

    private static readonly Stacks[] Inventories = { new Stacks(), new Stacks() };

    /// <summary>A selected player's possessions, records and counts from the pool.</summary>
    public static List<Fable2Bridge.InventoryRecord> Inventory(int player)
    {
        // Anything but 1 or 2 falls back to the menu's player, so the index below is always 0 or
        // 1.
        player = player is 1 or 2 ? player : Engine_UiModMenus.MenuPlayer == 2 ? 2 : 1;
        var answer = Inventories[player - 1];
        var now = Time.GetTicksMsec();
        // An ask still pending after 10 seconds counts as lost, and a new scan replaces it.
        if (answer.Pending != 0 && now - answer.AskedAt < 10000) return answer.Records;
        // At most one new scan per RefreshMs; callers meanwhile get the last complete scan.
        if (answer.Asked && now - answer.AskedAt < RefreshMs) return answer.Records;
        answer.Asked = true;
        // A fresh Reading list marks a new scan, so replies to an older one fail the reference
        // check and are dropped.
        answer.Reading = new(); AskInventory(answer, player, 0, now);
        return answer.Records;
    }

    private static void AskInventory(Stacks stacks, int player, int offset, ulong now)
    {
        stacks.AskedAt = now;
        var reading = stacks.Reading;
        stacks.Pending = ModHostQueries.Ask("inventory", $"{player} {offset}", fields =>
        {
            // A newer ask began.
            if (!ReferenceEquals(reading, stacks.Reading)) return;
            stacks.Pending = 0;
            // A failed page empties the published inventory rather than keeping stale stacks.
            if (!fields.TryGetValue("ok", out var done) || done is not true) { stacks.Records = new(); return; }
            var count = Int(fields, "count");
            for (var i = 1; i <= count; i++)
            {
                var k = i.ToString(CultureInfo.InvariantCulture);
                // Ids are read as hex with or without 0x, so "10" and "0x10" both give 16; missing
                // or unparseable entries are skipped.
                if (fields.TryGetValue("d" + k, out var d) && d is string ds
                    && uint.TryParse(ds.StartsWith("0x") ? ds[2..] : ds, NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture, out var record))
                    reading.Add(new Fable2Bridge.InventoryRecord(
                        record, Int(fields, "n" + k), Int(fields, "c" + k),
                        Int(fields, "v" + k) != 0, 0u));
            }
            int next = Int(fields, "next"), total = Int(fields, "total");
            // Paging continues only while next moves forward and stays below total, so a host
            // repeating an offset cannot loop. For example, pages at offset 0, then 50, then 100,
            // with total 120, stop when next reaches 150.
            if (next > Int(fields, "offset") && next < total)
            {
                // Each page restarts the clock, so the 10-second window applies per page, not per
                // scan.
                AskInventory(stacks, player, next, Time.GetTicksMsec());
                return;
            }
            // Records are swapped only once the last page arrives, so the menu never shows a
            // partial scan.
            stacks.Records = reading;
        });
    }

    /// <summary>The native expression list as rows of the shared native menu.</summary>
    public static IReadOnlyList<Engine_UiMenuSources.Row> ExpressionRows(string argument)
    {
        var player = PlayerOf(argument);
        var answer = Expressions[player - 1];
        Refresh(answer, ExpressionsSource, player, fields =>
        {
            // Only a successful answer reaches here, so a failed one keeps the previous list.
            answer.Records.Clear();
            var count = Int(fields, "count");
            for (var i = 1; i <= count; i++)
            {
                if (!fields.TryGetValue("e" + i.ToString(CultureInfo.InvariantCulture), out var e)
                        || e is not string s) continue;
                // Record zero is never listed.
                if (uint.TryParse(s.StartsWith("0x") ? s[2..] : s, NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture, out var record) && record != 0)
                    answer.Records.Add(record);
            }
        });
        var rows = new List<Engine_UiMenuSources.Row>(answer.Records.Count);
        foreach (var record in answer.Records)
        {
            rows.Add(new Engine_UiMenuSources.Row(
                ModRowSubject.ExpressionRow(record), ExpressionLabel(record),
                string.Empty, 0, record, 11, false, false, null, "", "", false, false,
                true, false, Engine_UiMenuConstants.Emphasis.None, false, true, 0));
        }
        return rows;
    }

    /// <summary>The native will-ribbon as rows for the shared spell menu.</summary>
    public static IReadOnlyList<Engine_UiMenuSources.Row> SpellRows(string argument)
    {
        var player = PlayerOf(argument);
        var answer = Spells[player - 1];
        Refresh(answer, SpellsKnownSource, player, fields => answer.Mask = (uint)Int(fields, "mask"));
        var rows = new List<Engine_UiMenuSources.Row>();
        // One known bit per will.
        for (var will = 0; will < 8; will++)
        {
            // Only the low eight bits are read; higher mask bits are ignored.
            if ((answer.Mask & 1u << will) == 0) continue;
            rows.Add(new Engine_UiMenuSources.Row(
                ModRowSubject.WillRow(will), Engine_UiAbilitySource.WillLabel(will),
                WillIcon, 0, (uint)(7 + will), 11, false, false, null, "", "",
                false, false, true, false, Engine_UiMenuConstants.Emphasis.None, false, true, 0));
        }
        return rows;
    }

    /// <summary>
    /// NumberStyles.None rejects signs and spaces, so anything but a bare 1 or 2 falls back to the
    /// menu's player.
    /// </summary>
    private static int PlayerOf(string argument) =>
        int.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out var p) && p is 1 or 2
            ? p : Engine_UiModMenus.MenuPlayer == 2 ? 2 : 1;

    private static void Refresh(Answer answer, string what, int player, Action<IReadOnlyDictionary<string, object>> take)
    {
        var now = Time.GetTicksMsec();
        // Same windows as the inventory scan: a pending ask blocks for up to 10 seconds, and any
        // ask blocks for RefreshMs.
        if (answer.Pending != 0 && now - answer.AskedAt < 10000) return;
        if (answer.Asked && now - answer.AskedAt < RefreshMs) return;
        answer.Asked = true; answer.AskedAt = now;
        answer.Pending = ModHostQueries.Ask(what, player.ToString(CultureInfo.InvariantCulture), fields =>
        {
            // A failed answer still clears Pending but leaves the previous data.
            answer.Pending = 0;
            if (fields.TryGetValue("ok", out var done) && done is true) take(fields);
        });
    }

    /// <summary>
    /// Only long values count; missing keys or any other type read as 0.
    /// </summary>
    private static int Int(IReadOnlyDictionary<string, object> fields, string key) =>
        fields.TryGetValue(key, out var v) && v is long l ? (int)l : 0;

    private static string ExpressionLabel(uint record)
    {
        var database = Engine_GameGdb.Database;
        if (database is not null && database.TryLookup(record, out var cursor))
        {
            var name = Engine_UiLogbookPage.Babel(
                Engine_TitleGame.Active.Strings,
                Engine_UiLogbookPage.Text(database, cursor, "NameTag"));
            if (name.Length != 0) return name;
        }
        // With no database, no such record or an empty name, the row shows the record in hex.
        return ModRowSubject.Hex(record);
    }
}
