namespace Peldelix.Ui;

/// <summary>
/// Rows mods state for named menus, kept per player and list until the mod says otherwise, together
/// with the wire text those rows travel in and the handler for the mods' menu messages.
/// </summary>
public static class Engine_UiModRows
{
    /// <summary>The source name a catalog resolves to these rows.</summary>
    public const string RowsSource = "rows";

    /// <summary>The source name a catalog resolves to LIVE values (<see cref="Engine_UiValueSource"/>).</summary>
    public const string ValuesSource = "values";

    /// <summary>The message kind the mods' menu messages travel under.</summary>
    public const int Kind = 1003;

    /// <summary>The most parts one message's rows text may be split into.</summary>
    public const int MaxParts = 20;

    /// <summary>Bumped whenever any list's rows change.</summary>
    public static int Version { get; private set; }

    /// <summary>
    /// Set a menu's rows for a player (1 or 2; anything else sets them for every player). No rows
    /// removes what was said for that list.
    /// </summary>
    public static void Set(string list, System.Collections.Generic.IReadOnlyList<Stated> rows, int player)
    {
        // Lookups in For are exact, so the stored name is the trimmed one; a blank or
        // whitespace-only list name sets nothing and leaves Version unchanged.
        string key = list.Trim();
        if (key.Length == 0)
        {
            return;
        }
        lock (Lists)
        {
            // Any player other than 1 or 2 (for example 0, 3 or -1) is stored under 0, the
            // every-player scope that For falls back to.
            var scoped = (player == 1 || player == 2) ? player : 0;

            var listKey = (scoped, key);
            // Removing the entry, rather than storing an empty list, lets a player's lookup fall
            // back to the every-player rows.
            if (rows.Count == 0)
            {
                Lists.Remove(listKey);
            }
            else
            {
                // Set always stores a copy and never mutates a stored list, so a list For returned
                // stays unchanged after later changes.
                Lists[listKey] = new System.Collections.Generic.List<Stated>(rows);
            }
            // Bumped even when the removed list was never there.
            Version++;
        }
    }

    /// <summary>
    /// A list's rows, the player's own first, else those stated for every player; none for no list.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Stated> For(string? list, int player)
    {
        lock (Lists)
        {
            // Only players 1 and 2 have their own rows; any other player reads the every-player
            // rows directly.
            if (list != null && (player == 1 || player == 2)
                && Lists.TryGetValue((player, list), out var mine))
            {
                return mine;
            }
            return list != null && Lists.TryGetValue((0, list), out var whoever) ? whoever : System.Array.Empty<Stated>();
        }
    }

    /// <summary>Forget every stated row.</summary>
    public static void Clear()
    {
        lock (Lists)
        {
            Lists.Clear();
            Version++;
        }
    }

    /// <summary>
    /// A list's rows for the mod menu's player in their render shape, each label booked through the
    /// mods' text (<see cref="BookLabel"/>).
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Engine_UiMenuSources.Row> Rows(string? list)
    {
        return ToRows(For(list, Engine_UiModMenus.MenuPlayer), BookLabel);
    }

    /// <summary>A mod's label through the mods' text — <see cref="Rows"/>' booking, for the caller
    /// that runs its own map over them.</summary>
    public static string BookLabel(string label) => Mods.ModText.Text(label);

    /// <summary>
    /// Stated rows in their render shape — <i>inert</i> rows that carry each row's command and ghosting,
    /// their labels (or names, where a row has no label) optionally mapped through <paramref name="label"/>.
    /// </summary>
    public static System.Collections.Generic.List<Engine_UiMenuSources.Row> ToRows(System.Collections.Generic.IReadOnlyList<Stated> stated, System.Func<string, string>? label = null)
    {
        var rows = new System.Collections.Generic.List<Engine_UiMenuSources.Row>(stated.Count);
        foreach (var row in stated)
        {
            // An empty label shows the row's name instead.
            var name = row.Label.Length != 0 ? row.Label : row.Name;
            rows.Add(new Engine_UiMenuSources.Row(
                Name: row.Name, Label: label is null ? name : label(name), Icon: string.Empty,
                EventType: 0, Id: 0, Rating: 11, Committable: false,
                Ghosted: row.Ghosted,
                Command: string.IsNullOrEmpty(row.Command) ? null : row.Command,
                Emphasis: Engine_UiMenuConstants.Emphasis.None));
        }
        return rows;
    }

    /// <summary>
    /// The comma-named values of <paramref name="argument"/> as rows, read LIVE for the mod menu's player.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Engine_UiMenuSources.Row> Values(string argument)
    {
        // the live values of the mod menu's player
        var lookups = new Engine_UiValueSource.Lookups(Engine_UiValueSource.Live(Engine_UiModMenus.MenuPlayer), _ => null, "", "");
        return ToRows(ValueRows(argument, lookups));
    }

    /// <summary>Every comma-named value as a stated row — its name the value's key, its label
    /// &quot;label: value&quot;, or the label alone where the value does not resolve.</summary>
    public static System.Collections.Generic.List<Stated> ValueRows(string argument, in Engine_UiValueSource.Lookups lookups)
    {
        var rows = new System.Collections.Generic.List<Stated>();
        // Blank items and surrounding spaces are dropped, so "a, ,b" yields two items.
        foreach (var item in argument.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
        {
            // an item given its own label keeps it: "mod:a = Label" names the key for the
            // catalog and displays the writer's own word.
            var equal = item.IndexOf('=');
            var token = (equal < 0 ? item : item[..equal]).Trim();
            // A bare key is read as a mod value, so "hp" becomes "mod:hp".
            if (!Engine_UiValueSource.IsValue(token))
            {
                token = "mod:" + token;
            }
            var source = Engine_UiValueSource.SplitFormat(token).Item1;
            // the name is the key after its source prefix
            source = source[(source.IndexOf(':') + 1)..];
            // Without "=", the label is the key name itself.
            var label = equal < 0 ? source : item[(equal + 1)..].Trim();
            var value = Engine_UiValueSource.Resolve(token, lookups);
            // Value rows carry no command and are never ghosted.
            rows.Add(new Stated(source, value is null ? label : label + ": " + value, null, false));
        }
        return rows;
    }

    /// <summary>
    /// The wire text of rows, the inverse of <see cref="ParseRows"/>: a ';'-separated list of
    /// 'name|label|command|ghosted' with '\' escaping '|', ';' and itself inside a part.
    /// </summary>
    public static string RowsText(System.Collections.Generic.IEnumerable<Stated> rows)
    {
        // Backslashes must be escaped first, or the backslashes added before '|' and ';' would
        // themselves be doubled. For example, "a|b" becomes "a\|b".
        static string Escape(string text) => text.Replace("\\", "\\\\", System.StringComparison.Ordinal).Replace("|", "\\|", System.StringComparison.Ordinal).Replace(";", "\\;", System.StringComparison.Ordinal);

        var builder = new System.Text.StringBuilder();
        foreach (var row in rows)
        {
            if (builder.Length != 0) builder.Append(';');
            // A null command is written as an empty part, which ParseRows reads back as null. For
            // example, ("x", "X", null, ghosted) gives "x|X||1".
            builder.Append(Escape(row.Name)).Append('|').Append(Escape(row.Label)).Append('|').Append(Escape(row.Command ?? string.Empty)).Append('|').Append(row.Ghosted ? '1' : '0');
        }
        return builder.ToString();
    }

    /// <summary>Parse the wire rows text back into states — empty text is no rows.</summary>
    public static System.Collections.Generic.List<Stated> ParseRows(string text)
    {
        var rows = new System.Collections.Generic.List<Stated>();
        var fields = new System.Collections.Generic.List<string>();
        var field = new System.Text.StringBuilder();
        bool escaped = false;
        void End()
        {
            fields.Add(field.ToString()); field.Clear();
            // Names come back trimmed and labels do not. An empty name takes the trimmed label,
            // and a row with neither is dropped.
            var name = fields[0].Trim();
            var label = fields.Count > 1 ? fields[1] : string.Empty;
            if (name.Length == 0)
            {
                name = label.Trim();
            }
            if (name.Length != 0)
            {
                string? command = fields.Count > 2 && fields[2].Length != 0 ? fields[2] : null;
                // Only "1" or "true", after trimming, ghost a row. Parts after the fourth are
                // ignored.
                var ghosted = fields.Count > 3 && fields[3].Trim() is "1" or "true";
                rows.Add(new Stated(name, label, command, ghosted));
            }
            fields.Clear();
        }
        foreach (var c in text)
        {
            // An escaped character is taken literally. A lone trailing backslash is dropped.
            if (escaped) { field.Append(c); escaped = false; }
            else if (c == '\\') escaped = true;
            else if (c == '|') { fields.Add(field.ToString()); field.Clear(); }
            else if (c == ';') End();
            else field.Append(c);
        }
        // This closes a last row that has no trailing ';'. Empty text, or text ending in ';', adds
        // no empty row.
        if (field.Length != 0 || fields.Count != 0) End();
        return rows;
    }

    /// <summary>
    /// Collect one part of a split rows text: the whole text once every part of the same sequence has
    /// arrived, else null. A one-part text drops whatever was still arriving for that player's menu.
    /// </summary>
    public static string? Assemble(int player, string menu, long seq, int part, int parts, string text)
    {
        // Only one split sequence per player and menu is collected at a time.
        var key = (player, menu);
        if (parts <= 1)
        {
            _arriving.Remove(key);
            return text;
        }
        // Out-of-range counts or indices are rejected without touching what is already arriving.
        if (parts > MaxParts || part < 0 || part >= parts)
        {
            return null;
        }
        // A new sequence number or a different part count discards the pieces gathered so far.
        if (!_arriving.TryGetValue(key, out var pending) || pending.Seq != seq || pending.Parts.Length != parts)
        {
            pending = (seq, new string?[parts]);
            _arriving[key] = pending;
        }
        // A repeated part overwrites the earlier copy.
        pending.Parts[part] = text;
        foreach (var piece in pending.Parts)
        {
            if (piece is null) return null;
        }
        _arriving.Remove(key);
        // Parts are joined by index, not by arrival order. For example, parts 2, 0 and 1 of three
        // complete on the third arrival.
        return string.Concat(pending.Parts);
    }

    /// <summary>One row of a mod's own options: a name, an optional display label, an optional command
    /// the host runs for it, and whether the row is ghosted.</summary>
    public readonly record struct Stated(string Name, string Label, string? Command, bool Ghosted);

    /// <summary>One parsed menu message: its op, player, menu and rows, the screen to open, and the
    /// sequence and part bookkeeping of a split rows text.</summary>
    public readonly record struct Request(Op Op, int Player, string Menu, System.Collections.Generic.IReadOnlyList<Stated> Rows, uint Screen, long Seq = 0, int Part = 0, int Parts = 1, string Text = "");

    /// <summary>All the menu message ops — a mod's lists and its screen navigation share the kind.</summary>
    public enum Op
    {
        /// <summary>Set, or un-say (empty), a named list's rows.</summary>
        MenuRows,

        /// <summary>Open the host screen with that number.</summary>
        OpenScreen,
    }

    /// <summary>
    /// Parse a menu message's fields. Null when the op is unknown, the rows name no menu, or the screen
    /// number is missing or out of range.
    /// </summary>
    public static Request? Parse(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>> fields)
    {
        var values = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.Ordinal);
        string Text(string key) => values.TryGetValue(key, out var v) && v is string s ? s : string.Empty;
        // Only long, double and bool fields count as numbers; strings and anything else read as 0.
        double Number(string key) => values.TryGetValue(key, out var v) ? v switch { long n => n, double d => d, bool b => b ? 1d : 0d, _ => 0d } : 0d;
        foreach (var (name, value) in fields)
        {
            // A repeated field name keeps its last value.
            values[name] = value;
        }
        // the sender's player; 0 speaks for every player
        var player = (int)System.Math.Clamp(Number("player"), 0d, 2d);
        switch (Text("op"))
        {
            case "menu_rows":
            {
                var menu = Text("menu").Trim();
                // Clamping to MaxParts + 1 keeps an oversized count split, so Assemble rejects it.
                // For example, 50 becomes 21 and is refused.
                var parts = (int)System.Math.Clamp(Number("parts"), 1d, (double)MaxParts + 1);
                if (menu.Length == 0)
                {
                    // rows for no menu are ignored
                    return null;
                }
                // a split message's rows are parsed once its parts are assembled
                System.Collections.Generic.IReadOnlyList<Stated> parsed = parts <= 1 ? ParseRows(Text(RowsSource)) : System.Array.Empty<Stated>();
                return new Request(Op.MenuRows, player, menu, parsed, 0, (long)Number("seq"), (int)System.Math.Clamp(Number("part"), 0d, (double)MaxParts + 1), parts, Text(RowsSource));
            }
            case "open_screen":
            {
                // a missing or out-of-range number opens nothing
                var screen = Number("screen");
                // Fractions are truncated, so 3.9 opens screen 3. Zero, negative numbers and NaN
                // give null.
                return screen is >= 1 and <= uint.MaxValue ? new Request(Op.OpenScreen, player, string.Empty, System.Array.Empty<Stated>(), (uint)screen) : null;
            }
            default:
                return null;
        }
    }

    /// <summary>Handle one menu message from a mod: parse its fields, assemble a split rows text, and
    /// set the menu's rows or open the screen.</summary>
    public static void Handle(string fields)
    {
        Request assembled;
        // An unreadable message is only warned about; no state changes.
        if (Parse(Mods.PeldelixHost.ParseFieldsPlain(fields)) is { } parsed) { assembled = parsed; }
        else { Godot.GD.PushWarning("[mod-rows] a menu request the host does not read: " + fields); return; }
        switch (assembled.Op)
        {
            case Op.MenuRows:
            {
                if (assembled.Parts > 1)
                {
                    var full = Assemble(assembled.Player, assembled.Menu, assembled.Seq, assembled.Part, assembled.Parts, assembled.Text);
                    // While parts are still missing, the menu keeps its previous rows.
                    if (full is null) break;
                    assembled = assembled with { Rows = ParseRows(full) };
                }
                else
                {
                    Assemble(assembled.Player, assembled.Menu, assembled.Seq, 0, 1, assembled.Text); // a one-part say clears stragglers of an abandoned one
                }
                // Empty rows here un-say the list for that scope.
                Set(assembled.Menu, assembled.Rows, assembled.Player);
                Godot.GD.Print($"[mod-rows] '{assembled.Menu}' now has {assembled.Rows.Count} row(s) for "
                    + (assembled.Player == 0 ? "every player" : $"player {assembled.Player}")
                    + (assembled.Parts > 1 ? $" ({assembled.Parts} parts)" : string.Empty));
                break;
            }
            case Op.OpenScreen:
                OpenScreen(assembled.Screen, assembled.Player);
                break;
        }
    }

    /// <summary>
    /// Open a host screen for a player playing on this computer, through the same command the host's
    /// own screens run, in the focused mod list (else the host's). False for a player not playing here,
    /// or when the command does not complete.
    /// </summary>
    public static bool OpenScreen(uint screen, int player)
    {
        // No command runs for a player who does not play here.
        if (!Engine_UiModBoxes.PlayedHere(player))
        {
            return false;
        }
        var context = new Engine_UiCommandContext(
            Engine_UiModMenus.FocusedList ?? Engine_UiCommandList.HostList, string.Empty, string.Empty,
            Engine_UiModBoxes.Resolve(player), string.Empty);
        return Engine_UiCommands.Run(Engine_UiHostScreens.OpenCommand(screen), context).Outcome == Engine_UiCommandOutcome.Done;
    }

    /// <summary>
    /// Player 0 holds the every-player rows. This dictionary is also the lock for every access to
    /// it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<(int Player, string List), System.Collections.Generic.List<Stated>> Lists = new();

    private static readonly System.Collections.Generic.Dictionary<(int Player, string Menu), (long Seq, string?[] Parts)> _arriving = new();
}
