using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Host;
using Peldelix.Mods;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Spell Wheel slot pickers. Mods declare the records in a JSON file
/// (<see cref="SpellWheelPath"/>). Picking a choice sends a command line through the host bridge.
/// The game's own wheel is the one record the engine assigns directly.
///
/// `{slot}` in a store key is replaced by the one-based slot number. A record's `exclude` list
/// names will values the record withholds.
/// </summary>
public static class Engine_UiSpellPicks
{
    /// <summary>The declared records: a list under `picks`, one file per enabled mod.</summary>
    public const string SpellWheelPath = "ui/spellwheel.json";

    /// <summary>The store name of the game's own wheel.</summary>
    public const string GameStore = "game";

    /// <summary>The token in a store key that stands for the slot, written one-based.</summary>
    public const string SlotToken = "{slot}";

    /// <summary>Row pitch of the picker layout, in rows of one.</summary>
    public const float LayoutPitch = 1.05f;

    public const float LayoutOverhang = 0.1f;

    private static bool _declared;
    /// <summary>
    /// One cursor per player at indexes 1 and 2. Every player number other than 2 uses index 1.
    /// </summary>
    private static readonly int[] _cursor = new int[3];

    /// <summary>
    /// The stored cursor is clamped on read, so it still gives a valid index after the list shrinks
    /// on reload. A count of 0 gives 0.
    /// </summary>
    public static int Cursor(int player, int count)
        => count > 0 ? Math.Clamp(_cursor[player == 2 ? 2 : 1], 0, count - 1) : 0;

    /// <summary>The mod pick the wheel assigns the given player's slots.</summary>
    public static Pick Active(int player)
        => Mods.Count == 0 ? null : Mods[Cursor(player, Mods.Count)];

    /// <summary>Moves the player's cursor by <paramref name="delta"/>, wrapping around
    /// <paramref name="count"/> entries. It only selects and never runs a command.</summary>
    public static int StepCursor(int player, int delta, int count)
    {
        // C# `%` keeps the sign of the dividend, so adding `count` and taking `%` again wraps
        // negative steps. For example, cursor 0, delta -1, count 5: (-1 % 5 + 5) % 5 = 4.
        int next = count <= 0 ? 0 : ((Cursor(player, count) + delta) % count + count) % count;
        _cursor[player == 2 ? 2 : 1] = next;
        return next;
    }

    /// <summary>Forget the loaded picks, so the next read of <see cref="Mods"/> reads disk and the
    /// next <see cref="Pump"/> declares them again.</summary>
    public static void Reload()
    {
        _mods = null;
        // Clearing the flag makes the next Pump clear and redeclare against the reloaded list.
        _declared = false;
    }

    /// <summary>
    /// Declares the loaded records to the guest once per session. It clears the guest's list and
    /// then posts one declaration line per record. The session resets when the guest goes down.
    /// </summary>
    public static void Pump(bool guestUp)
    {
        // A guest that goes down and comes back has lost its declarations, so the next session
        // sends them again.
        if (!guestUp) { _declared = false; return; }
        if (_declared) return;
        // The flag is set before posting, so the declaration runs once per session even if a post
        // throws partway.
        _declared = true;
        // Clearing first keeps records from an earlier declaration from lingering beside the new
        // ones.
        HostBridge.PostModCommand("spell_pick_clear");
        foreach (var pick in Mods)
            HostBridge.PostModCommand(DeclarationLine(pick));
    }

    /// <summary>The one line that installs a record. Fields are space-separated. An empty field,
    /// or one containing a space, is written as `-`. The excluded values are sorted and
    /// comma-joined, so the line keeps a fixed field count.</summary>
    public static string DeclarationLine(Pick pick)
    {
        // Fields are split on spaces, so an empty or spaced word would shift every later field.
        // `-` keeps the line at seven tokens.
        static string W(string word) => word.Length != 0 && !word.Contains(' ') ? word : "-";
        IEnumerable<int> source = pick.Excluded;
        // Sorting a copy leaves the record's set untouched, and a null set counts as empty. For
        // example, {5, 2} is written "2,5".
        List<int> excluded = new(source ?? Array.Empty<int>());
        excluded.Sort();
        return string.Join(' ',
            "spell_pick_declare", W(pick.Name), W(pick.Mod), W(pick.Store),
            excluded.Count == 0 ? "-" : string.Join(',', excluded.ConvertAll(
                word => word.ToString(CultureInfo.InvariantCulture))),
            W(pick.LegacySaveKey), W(pick.LegacySaveKeyTwo));
    }

    /// <summary>
    /// Places <paramref name="count"/> pickers around the module's origin in up to three rows,
    /// shortest rows on top. Each cell gets a position and a per-picker scale. The row count
    /// chosen is the one that gives the largest scale.
    /// </summary>
    public static (float X, float Y, float Scale)[] Layout(int count, float scale)
    {
        // This is the scale at which `o` pickers fit across: Fit(1) ≈ 1.294, Fit(2) ≈ 0.579,
        // Fit(3) ≈ 0.373.
        static float Fit(int o) => 1.1f / (.85f + LayoutPitch * (o - 1));
        if (count <= 0) return Array.Empty<(float, float, float)>();
        // Try one to three rows and keep the row count whose per-picker scale comes out largest.
        int rows = 1;
        float chord = 0;
        for (int r = 1; r <= Math.Min(3, count); r++)
        {
            // `record` bounds the scale by the pickers per row and by the row count;
            // `perpendicular` also caps it by the scale shared across the whole count.
            float record = Math.Min(Fit((count + r - 1) / r), Fit(r));
            // Example: count 4, scale 1 caps at 0.5. One row gives 0.275, two rows give 0.5 and
            // three rows give 0.373, so two rows win.
            float perpendicular = Math.Min(scale / MathF.Sqrt(count), record);
            // A larger row count has to beat the best so far by more than 0.0001, so a tie keeps
            // fewer rows.
            if (perpendicular > chord + .0001f) { chord = perpendicular; rows = r; }
        }
        // Rows are filled `span` at a time, rounding up, so only the last row can be short.
        int span = (count + rows - 1) / rows;
        // With chord 0.5, rowHalf = 0.5 - 0.175 = 0.325.
        float rowHalf = .5f - chord * .35f;
        var cells = new (float X, float Y, float Scale)[count];
        for (int i = 0; i < count; i++)
        {
            int row = i / span, width = Math.Min(span, count - row * span), inRow = i - row * span;
            // Each row ends at x = rowHalf and earlier pickers step back by pitch × chord. With
            // chord 0.5, a row of two sits at -0.2 and 0.325.
            float x = rowHalf - (width - 1 - inRow) * LayoutPitch * chord;
            // The last row sits at -rowHalf and each earlier row is one pitch further along. With
            // two rows and chord 0.5, that gives 0.2 and -0.325.
            float y = -rowHalf + (rows - 1 - row) * LayoutPitch * chord;
            cells[i] = (x, y, chord);
        }
        return cells;
    }

    /// <summary>
    /// Every `{slot}` is replaced with the one-based number. For example, "wheel_{slot}" with slot
    /// 2 becomes "wheel_3".
    /// </summary>
    public static string KeyFor(string template, int slot)
        => template.Replace(SlotToken, (slot + 1).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>The command an activation runs, built from the record: player, slot, will, the
    /// resolved store key, then the record's name and mod (`-` when empty or containing a space).</summary>
    public static string PickLine(Pick pick, int player, int slot, int will)
    {
        static string W(string word) => word.Length != 0 && !word.Contains(' ') ? word : "-";
        // The slot field is sent zero-based, while the store key inside the same line is
        // one-based.
        return string.Join(' ',
            "spell_pick", player.ToString(CultureInfo.InvariantCulture),
            slot.ToString(CultureInfo.InvariantCulture),
            will.ToString(CultureInfo.InvariantCulture),
            W(KeyFor(pick.Store, slot)), W(pick.Name), W(pick.Mod));
    }

    /// <summary>
    /// A player's activation of a picker. <paramref name="player"/> is 1 or 2 and
    /// <paramref name="slot"/> is 0 to 4. The game's own wheel assigns the spell directly, and only
    /// for a will of 0 or more. A mod record's line is posted to the mod bridge.
    /// </summary>
    public static void Choose(Pick pick, int player, int slot, int will)
    {
        // `&&` binds tighter than `||`, so this is one player test. An out-of-range slot or player
        // is dropped silently.
        if (slot < 0 || slot >= 5 || player != 1 && player != 2) return;
        // The game's wheel never reaches the mod bridge, and a negative will does nothing.
        if (pick.IsGame) { if (will >= 0) Engine_UiSource.Current.AssignSpell(slot, will, player); return; }
        HostBridge.PostModCommand(PickLine(pick, player, slot, will));
    }

    /// <summary>The will a mod record has stored for the player's slot. It is -1 for none, and
    /// always -1 for the game's own record.</summary>
    public static int Stored(Pick pick, int player, int slot)
        => !pick.IsGame && HostBridge.GetPlayerValue(player, KeyFor(pick.Store, slot)) is float value
            ? Will(value)
            : -1;

    /// <summary>The will in effect in the slot, read from the record's expression. A miss is -1.</summary>
    public static int InEffect(Pick pick, int player, int slot)
        => pick.InEffect.Length == 0 ? -1
            : Will(Engine_UiValueSources.Number(KeyFor(pick.InEffect, slot), Readers(player)) ?? -1);

    /// <summary>
    /// A record with no unlock expression is always unlocked. A missing value reads as 0, which
    /// means locked.
    /// </summary>
    public static bool Unlocked(Pick pick, int player) => pick.Unlocked.Length == 0
        || (Engine_UiValueSources.Number(pick.Unlocked, Readers(player)) ?? 0) > 0;

    /// <summary>
    /// Only 0 to 7 count. Fractions truncate, so 3.9 becomes 3, and NaN fails both tests and
    /// becomes -1.
    /// </summary>
    private static int Will(float value) => value >= 0 && value < 8 ? (int)value : -1;

    // The value readers a record's expressions use: mod values, the guest's player values and
    // mod settings.
    private static Engine_UiValueSources.Context Readers(int player) => new()
    {
        Player = player == 2 ? 2 : 1,
        Mod = name => HostBridge.TryGetModValue(name, out var value) ? value : null,
        PlayerValue = (player, key) => HostBridge.GetPlayerValue(player, key),
        Setting = name => ModSettings.TryGet(name, out var value) ? value : null,
    };

    /// <summary>
    /// The enabled mods' declared picks, in registry order. A later declaration replaces an
    /// earlier one with the same name. The record's mod is filled in from the file's owner.
    /// </summary>
    public static IReadOnlyList<Pick> Mods => _mods ??= Load();
    private static List<Pick> _mods;
    public static readonly Pick Game = new("spell", string.Empty, GameStore);

    private static List<Pick> Load()
    {
        List<Pick> all = new();
        foreach (var (mod, text) in ModEntries.ReadEnabledText(SpellWheelPath))
            foreach (var pick in Parse(mod, text))
            {
                // Removing before adding puts a replacement at its later position. For example, A,
                // B, A becomes B, A, and this holds within one file too.
                all.RemoveAll(existing => existing.Name == pick.Name);
                all.Add(pick);
            }
        if (all.Count != 0) GD.Print($"[spell-picks] {all.Count} from mods: {string.Join(", ", all.ConvertAll(p => $"{p.Name} ({p.Mod}, {p.Store})"))}");
        return all;
    }

    /// <summary>Reads one mod's file: a list of records under `picks`. A file of any other shape is
    /// refused. A record without a name or a player store key is skipped.</summary>
    public static List<Pick> Parse(string mod, string text)
    {
        List<Pick> parsed = new();
        // Malformed text does not yield a dictionary, so it falls into the warning below.
        Variant root = Json.ParseString(text);
        if (root.VariantType != Variant.Type.Dictionary || !root.AsGodotDictionary().TryGetValue("picks", out Variant list)
            || list.VariantType != Variant.Type.Array)
        { GD.PushWarning($"[spell-picks] {mod}:{SpellWheelPath} has no \"picks\" list; ignored"); return parsed; }
        foreach (Variant item in list.AsGodotArray())
        {
            // Entries that are not objects are skipped without a warning.
            if (item.VariantType != Variant.Type.Dictionary) continue;
            var record = item.AsGodotDictionary();
            // A missing key reads as empty, and a value that is not a string is converted with
            // AsString.
            string Text(string key) => record.TryGetValue(key, out Variant v) ? v.AsString() : string.Empty;
            HashSet<int> excluded = new();
            // The set drops duplicate values, and an `exclude` that is not an array is ignored.
            if (record.TryGetValue("exclude", out Variant ex) && ex.VariantType == Variant.Type.Array)
                foreach (Variant word in ex.AsGodotArray()) excluded.Add(word.AsInt32());
            // A numeric scale, integer or float, is clamped; anything else takes the default.
            float scale = record.TryGetValue("scale", out Variant s) && s.VariantType is Variant.Type.Float or Variant.Type.Int
                ? Mathf.Clamp((float)s.AsDouble(), .2f, 1f) : .55f;
            var pick = new Pick(Text("name"), mod, Text("store"), Text("inEffect"), Text("unlocked"), excluded, Text("empty"), scale,
                Text("apply"), Text("remove"), Text("legacySaveKey"),
                Text("legacySaveKeyTwo"));
            // A mod record using the game's store is refused, because Choose would route it to the
            // direct spell assignment.
            if (pick.Name.Length == 0 || pick.Store.Length == 0 || pick.IsGame)
            { GD.PushWarning($"[spell-picks] {mod}: a pick needs a name and a player store key; skipped"); continue; }
            parsed.Add(pick);
        }
        return parsed;
    }

    /// <summary>
    /// A spell pick record. The engine draws its slot and reads its value. Activation runs the
    /// commands the record names.
    ///
    /// <paramref name="Empty"/> is the value the slot's count renderer reads as none.
    /// <paramref name="Excluded"/> lists the will values the record withholds.
    /// <paramref name="LegacySaveKey"/> and <paramref name="LegacySaveKeyTwo"/> are storage words
    /// passed on in the declaration line.
    /// </summary>
    public sealed record Pick(string Name, string Mod, string Store,
        string InEffect = "", string Unlocked = "", IReadOnlySet<int> Excluded = null, string Empty = "", float Scale = .55f,
        string Apply = "", string Remove = "", string LegacySaveKey = "", string LegacySaveKeyTwo = "")
    {
        /// <summary>True for the game's own wheel.</summary>
        public bool IsGame => Store == GameStore;

        /// <summary>Whether the record's exclude list withholds this will value.</summary>
        public bool Excludes(int will) => Excluded is { } set && set.Contains(will);
    }
}
