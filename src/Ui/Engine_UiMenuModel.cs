using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// The mod's model of what the game has stated through its menu convenience
/// methods. It is passive: nothing here runs script or draws.
///
/// One presentation is one menu. Every state starts from
/// <see cref="PresentationInitChunk"/>, which is how the engine abandons a
/// half-built menu.
///
/// A menu is a table of rows. Spawning one is idempotent on its name,
/// identifier and parent, because game scripts re-spawn unconditionally.
/// </summary>
public sealed class Engine_UiMenuModel
{
    public const string HighlightedAttribute = "@Highlighted";
    public const string HighlightedIdAttribute = "@HighlightedId";
    public const string PresentationInitChunk = "GUI:SetAsNotRunningInAnarkStudio()";

    private const int SubmenuEventType = 301;

    private readonly Dictionary<uint, Menu> _menus = [];

    public Menu For(uint presentation)
    {
        if (!_menus.TryGetValue(presentation, out var menu))
        {
            menu = new();
            _menus[presentation] = menu;
        }
        return menu;
    }

    public IReadOnlyDictionary<uint, Menu> Menus => _menus;

    /// <summary>Reset to empty, for example when a fresh play graph is published.</summary>
    public void Reset() => _menus.Clear();

    /// <summary>
    /// Drop one presentation. The engine does this when it tears a
    /// presentation down, and a recycled identifier has to model as new
    /// rather than as a menu still carrying the old one's rows.
    /// </summary>
    public void Forget(uint presentation) => _menus.Remove(presentation);

    /// <summary>How many menu statements the model has applied.</summary>
    public int Applied { get; private set; }

    public void Apply(IReadOnlyList<Engine_UiModel.MenuChunk> chunks)
    {
        foreach (var chunk in chunks)
            Apply(chunk);
    }

    // The first quoted argument of a statement, trimmed, or empty when the
    // statement carries no complete quoted argument.
    private static string QuotedArgument(string chunk)
    {
        // For example, "X(' Foo ')" gives "Foo", and a lone opening quote gives empty.
        var open = chunk.IndexOf('\'');
        if (open < 0)
            return string.Empty;
        var close = chunk.IndexOf('\'', open + 1);
        return close >= 0 ? chunk[(open + 1)..close].Trim() : string.Empty;
    }

    /// <summary>Whether <c>HighlightedMenuItemId</c> is a bare identifier.</summary>
    private static bool HighlightedId(
        Engine_UiModel.MenuChunk chunk, out uint id)
        => uint.TryParse(
            chunk.Attribute(HighlightedIdAttribute),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out id);

    public void Apply(Engine_UiModel.MenuChunk chunk)
    {
        // Applied counts every chunk, including the init chunk, no-op calls and unmodelled
        // methods.
        Applied++;

        // A fresh presentation starts from nothing, so nothing stated under
        // an older presentation is left to show through.
        if (string.Equals(
                chunk.Chunk.Trim(),
                PresentationInitChunk,
                StringComparison.Ordinal))
        {
            _menus.Remove(chunk.Presentation);
            return;
        }

        var menu = For(chunk.Presentation);

        switch (chunk.Method)
        {
            case "SpawnButton"
                or "DeleteAllSpawnedMenuItems"
                or "RepopulateMenuFromPopulationScript":
                if (chunk.Method
                    is "DeleteAllSpawnedMenuItems"
                    or "RepopulateMenuFromPopulationScript")
                    menu.ClearRows();

                // A repopulate without a complete quoted argument keeps the previous script,
                // because ClearRows leaves it alone.
                if (chunk.Method
                    is "RepopulateMenuFromPopulationScript"
                    && QuotedArgument(chunk.Chunk) is { Length: > 0 } script)
                    menu.PopulationScript = script;

                if (chunk.Method == "SpawnButton")
                    Spawn(menu, chunk);
                break;

            case "GetLastItemIndex":
                break;

            // The overloads that target a row by name: String1 is the row's
            // name, Float1 the value.
            case "SetItemGhosting":
            {
                var id = chunk.Attribute("String1");
                var ghosted = chunk.Number("Float1") != 0f;
                // Spawn never adds a row with an empty name, so an empty String1 finds no row and
                // is recorded nowhere.
                if (id.Length > 0)
                    menu.Ghosting[id] = ghosted;
                if (menu.Find(id) is { } ghostedRow)
                    ghostedRow.Ghosted = ghosted;
                break;
            }

            case "SetItemEmphasis":
            {
                var id = chunk.Attribute("String1");
                var emphasis = EmphasisFrom(chunk.Number("Float1"));
                if (id.Length > 0)
                    menu.Emphases[id] = emphasis;
                if (menu.Find(id) is { } emphasisRow)
                    emphasisRow.Emphasis = emphasis;
                break;
            }

            // A one-based row slot rather than a name.
            case "SetItemEmphasisByIndex":
            {
                // The index is truncated, so 2.9 addresses row 2. Zero, negatives and slots past
                // the end are ignored.
                var index = (int)chunk.Number("Float2");
                if (index is >= 1 && index <= menu.Rows.Count)
                    menu.Rows[index - 1].Emphasis = EmphasisFrom(chunk.Number("Float1"));
                break;
            }

            case "RefreshButton":
            {
                var refreshed = menu.Find(chunk.Attribute("String1"));
                if (refreshed is not null)
                {
                    refreshed.Label = chunk.Attribute("String2");
                    // The identifier is replaced, so a later spawn carrying the old identifier no
                    // longer matches this row.
                    refreshed.Id = PackedId(chunk);
                    refreshed.Rating = (int)chunk.Number("Float4");
                }
                break;
            }

            case "RefreshButtonText":
            {
                var refreshed = menu.Find(chunk.Attribute("String1"));
                if (refreshed is not null)
                    refreshed.Label = chunk.Attribute("String2");
                break;
            }

            // The parent is the owner whose rows the name is searched among,
            // so rows of the same name under different owners stay apart.
            case "RefreshChildsButtonText":
            {
                var parent = chunk.Attribute("String4");
                var childName = chunk.Attribute("String1");
                var childText = chunk.Attribute("String2");
                var child = parent.Length > 0
                    ? menu.FindUnder(parent, childName)
                    : menu.Find(childName);
                // Unlike RefreshButtonText, an empty text leaves the label as it was.
                if (child is not null && childText.Length > 0)
                    child.Label = childText;
                break;
            }

            case "SetInitiallySelectedItem":
                // An absent or unparsable value gives 0, which Describe treats as no initial
                // selection.
                menu.InitiallySelected = int.TryParse(chunk.Inline, out var initial) ? initial : 0;
                break;

            case "TurnOffAutomaticGhostingOnSubmenus":
                menu.AutomaticGhostingOnSubmenus = false;
                break;

            case "UpdateAfterSpawning":
                menu.Settled = true;
                break;

            case "SetExpandableMenuDisabled":
                // Only the exact lowercase "true" disables input; "True" or "1" enable it.
                menu.InputDisabled = string.Equals(chunk.Inline, "true", StringComparison.Ordinal);
                break;

            // PushMenuState then PopMenuState bracket a temporary change to
            // the menu; the pushed state is restored on pop.
            case "PushMenuState":
                menu.Push(chunk.Attribute(HighlightedAttribute));
                break;

            case "PopMenuState":
                if (!menu.Pop())
                    return;
                break;

            case "SetSelectedItemGhosting":
            {
                var name = chunk.Attribute(HighlightedAttribute);
                if (name.Length == 0)
                    return;
                var ghosted = chunk.Number("Float1") != 0f;
                // The row in hand by identifier goes first, because the
                // stated name is not always the row.
                if (HighlightedId(chunk, out var id))
                {
                    menu.SelectedFor(name, id).Ghosted = ghosted;
                    if (menu.Find(name, id) is { } chosen)
                        chosen.Ghosted = ghosted;
                    break;
                }
                menu.Ghosting[name] = ghosted;
                if (menu.Find(name) is { } selected)
                    selected.Ghosted = ghosted;
                break;
            }

            case "SetSelectedItemEmphasis":
            {
                var name = chunk.Attribute(HighlightedAttribute);
                if (name.Length == 0)
                    return;
                var emphasis = EmphasisFrom(chunk.Number("Float1"));
                if (HighlightedId(chunk, out var id))
                {
                    menu.SelectedFor(name, id).Emphasis = emphasis;
                    if (menu.Find(name, id) is { } chosen)
                        chosen.Emphasis = emphasis;
                    break;
                }
                menu.Emphases[name] = emphasis;
                if (menu.Find(name) is { } selected)
                    selected.Emphasis = emphasis;
                break;
            }

            case "RefreshSelectedButtonText":
            {
                var name = chunk.Attribute(HighlightedAttribute);
                // The stated name must be the chosen row.
                if (name.Length == 0
                    || !string.Equals(
                        name,
                        chunk.Attribute("String1"),
                        StringComparison.Ordinal))
                    return;
                var text = chunk.Attribute("String2");
                if (HighlightedId(chunk, out var id))
                {
                    menu.SelectedFor(name, id).Label = text;
                    if (menu.Find(name, id) is { } chosen)
                        chosen.Label = text;
                    break;
                }
                menu.Labels[name] = text;
                if (menu.Find(name) is { } selected)
                    selected.Label = text;
                break;
            }

            case "RenameSelectedButton":
            {
                var name = chunk.Attribute(HighlightedAttribute);
                var renamed = chunk.Attribute("String1");
                if (name.Length == 0 || renamed.Length == 0)
                    return;
                // Names are matched case-sensitively: a name's case is not
                // the same name.
                if (HighlightedId(chunk, out var id))
                {
                    // The row is found under its old name before either record is renamed.
                    if (menu.Find(name, id) is { } row)
                        row.Name = renamed;
                    menu.SelectedFor(name, id).Name = renamed;
                    break;
                }
                menu.Renames[name] = renamed;
                if (menu.Find(name) is { } target)
                    target.Name = renamed;
                break;
            }

            // Counting refreshes lets the widgets re-evaluate emphasis and
            // ghosting for every row while staying model-internal.
            case "UpdateAllGhosting":
                menu.GhostRefreshes++;
                break;

            case "FadeOutTopItemEarly":
                // A repeated fade returns early so it does not count as a change.
                if (menu.FadesTopEnd)
                    return;
                menu.FadesTopEnd = true;
                break;

            case "FadeOutBottomItemEarly":
                if (menu.FadesBottomEnd)
                    return;
                menu.FadesBottomEnd = true;
                break;

            // Event dispatch belongs to Engine_UiWidgets; these calls change
            // nothing in the model.
            case "HandleEnter":
            case "CountSpawnedItems":
            case "IsHighlightedItemAtRoot":
            case "GetHighlightedMenuItemData":
                return;

            default:
                NoteUnhandled(chunk);
                return;
        }

        // Generation moves only on the paths that break out of the switch. Every early return
        // leaves it unchanged, including repeated fades, a pop with nothing pushed, empty names
        // and unmodelled methods.
        menu.Generation++;
    }

    private static void Spawn(Menu menu, Engine_UiModel.MenuChunk chunk)
    {
        var name = chunk.Attribute("String1");
        if (name.Length == 0)
            return;

        var parent = chunk.Attribute("String4");
        var id = PackedId(chunk);

        // A spawn matches an existing row only when identifier, name and parent all agree.
        // Re-spawning that row updates it in place and keeps its first Ordinal, so repeated spawns
        // never grow the table.
        var row = menu.Rows.Find(known =>
            known.Id == id
            && string.Equals(known.Name, name, StringComparison.Ordinal)
            && string.Equals(known.Parent, parent, StringComparison.Ordinal));
        if (row is null)
        {
            row = new() { Name = name, Ordinal = menu.Rows.Count };
            menu.Rows.Add(row);
        }

        row.Label = chunk.Attribute("String2");
        row.Icon = chunk.Attribute("String3");
        row.Parent = parent;
        row.Id = id;
        row.EventType = (int)chunk.Number("Float3");
        row.Rating = (int)chunk.Number("Float4");
        // A re-spawn resets ghosting and emphasis on the row, so anything stated about it must
        // come after its latest spawn.
        row.Ghosted = false;
        row.Emphasis = Engine_UiMenuConstants.Emphasis.None;
    }

    /// <summary>The packed identifier a spawn's Float2/Float1 pair carries.</summary>
    private static uint PackedId(Engine_UiModel.MenuChunk chunk)
        => ((uint)(int)chunk.Number("Float2") << 16)
           | ((uint)(int)chunk.Number("Float1") & 0xFFFFu);

    private static Engine_UiMenuConstants.Emphasis EmphasisFrom(float value)
    {
        var index = (int)value;
        return index is < 0 or > 3
            ? Engine_UiMenuConstants.Emphasis.None
            : (Engine_UiMenuConstants.Emphasis)index;
    }

    /// <summary>
    /// Whether a submenu row is actually ghosted right now. The game's
    /// automatic ghosting is computed, not stored, so a submenu's own
    /// emptiness has to be asked about: an empty submenu must ghost; a
    /// submenu with a spawned row must not. Separate from
    /// <see cref="Row.Ghosted"/>, which a scripted statement sets.
    /// </summary>
    public static bool EffectivelyGhosted(Menu menu, Row row)
    {
        // An explicit ghost always wins. Otherwise a row ghosts automatically only when the menu
        // allows it, its EventType equals SubmenuEventType, and no row names it as parent. The
        // parent match is by name only, not identifier.
        if (row.Ghosted)
            return true;
        return menu.AutomaticGhostingOnSubmenus
               && row.EventType == SubmenuEventType
               && !menu.Rows.Exists(child =>
                   string.Equals(child.Parent, row.Name, StringComparison.Ordinal));
    }

    // Every unmodelled method is counted; the first occurrence names the
    // method and the statement in the log.
    private readonly Dictionary<string, int> _unhandled = new(StringComparer.Ordinal);

    private void NoteUnhandled(Engine_UiModel.MenuChunk chunk)
    {
        var method = chunk.Method;
        // A missing method leaves seen at 0, so only its first occurrence is logged.
        _unhandled.TryGetValue(method, out var seen);
        _unhandled[method] = seen + 1;
        if (seen == 0)
            GD.Print(
                $"[menu-model] g_Menu:{method} not modelled — '{chunk.Chunk}' "
                + $"on presentation 0x{chunk.Presentation:X8}");
    }

    /// <summary>One line per menu.</summary>
    public string Describe()
    {
        var summaries = new List<string>();
        foreach (var (presentation, menu) in _menus)
        {
            // Menus without rows are left out. A line reads like "0x0000002A: 3 row(s), 1 ghosted,
            // initial 2, settled".
            if (menu.Rows.Count == 0)
                continue;
            var ghosted = 0;
            foreach (var row in menu.Rows)
                if (EffectivelyGhosted(menu, row))
                    ghosted++;
            summaries.Add(
                $"0x{presentation:X8}: {menu.Rows.Count} row(s), {ghosted} ghosted"
                + (menu.InitiallySelected != 0 ? $", initial {menu.InitiallySelected}" : string.Empty)
                + (menu.Settled ? ", settled" : string.Empty));
        }

        return summaries.Count > 0
            ? $"{Applied} statement(s) | {string.Join(" | ", summaries)}"
            : $"{Applied} statement(s), no menu stated yet";
    }

    /// <summary>
    /// The per-menu part of <see cref="Describe"/>, without the statement
    /// count, or empty when no menu has been stated.
    /// </summary>
    public string DescribeMenus()
    {
        var summary = Describe();
        // The count part contains no " | ", so the first separator follows it. The no-menu line
        // contains none at all, which yields empty.
        var separator = summary.IndexOf(" | ", StringComparison.Ordinal);
        return separator >= 0 ? summary[(separator + 3)..] : string.Empty;
    }

    /// <summary>
    /// Copies a presentation's stated root row labels onto the matching
    /// entries of a front-end menu. Returns whether anything changed, so a
    /// caller knows when its declared text is dirty.
    /// </summary>
    public static bool ApplyStatedLabels(
        Engine_FrontEndMenu menu, IReadOnlyList<Row> stated,
        bool clearUnnamed = true)
    {
        // An empty list returns before the loop, so it never clears labels even when clearUnnamed
        // is set.
        if (stated.Count == 0)
            return false;

        // Only root rows with a name and a label count. When two rows share a name, the later
        // one's label wins.
        var named = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in stated)
            if (row.Name.Length > 0 && row.IsRoot && row.Label.Length > 0)
                named[row.Name] = row.Label;

        var changed = false;
        foreach (var item in menu.Roots)
        {
            // Unavailable, host-only and mod-added entries are never touched.
            if (!item.Available || item.HostOnly || item.FromMod)
                continue;
            if (named.TryGetValue(item.Name, out var text))
            {
                if (!string.Equals(item.StatedLabel, text, StringComparison.Ordinal))
                {
                    item.StatedLabel = text;
                    changed = true;
                }
            }
            else if (clearUnnamed && item.StatedLabel is not null)
            {
                item.StatedLabel = null;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// A spawned menu row as the game last described it.
    /// </summary>
    public sealed class Row
    {
        public required string Name { get; set; }

        /// <summary>The spawning call's parent, or empty for a row of the home menu.</summary>
        public string Parent { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;

        /// <summary>The packed identifier the spawn carried.</summary>
        public uint Id { get; set; }

        public int EventType { get; set; } = 0;
        public int Rating { get; set; }
        public bool Ghosted { get; set; }
        public Engine_UiMenuConstants.Emphasis Emphasis { get; set; }
        public int Ordinal { get; init; }

        /// <summary>
        /// The literal parent "Root" counts as the home menu, the same as an empty parent.
        /// </summary>
        public bool IsRoot => Parent.Length == 0
                              || string.Equals(Parent, "Root", StringComparison.Ordinal);
    }

    /// <summary>
    /// A statement made about the chosen row rather than by the name it
    /// was reached by. It matches on the identifier together with either
    /// its current name or the name it was stated as.
    /// </summary>
    public sealed class SelectedRow
    {
        public required string Name { get; set; }
        public required string StatedAs { get; init; }

        /// <summary>The packed identifier the record went down under.</summary>
        public required uint Id { get; init; }

        public bool? Ghosted { get; set; }
        public Engine_UiMenuConstants.Emphasis? Emphasis { get; set; }
        public string? Label { get; set; }

        public bool Names(string name, uint id)
            => Id == id
               && (string.Equals(Name, name, StringComparison.Ordinal)
                   || string.Equals(StatedAs, name, StringComparison.Ordinal));

        public SelectedRow Copy() => new()
        {
            Name = Name,
            StatedAs = StatedAs,
            Id = Id,
            Ghosted = Ghosted,
            Emphasis = Emphasis,
            Label = Label,
        };
    }

    /// <summary>
    /// One presentation's menu as the stated chunks describe it. The
    /// <c>Ghosting</c>, <c>Emphases</c> and <c>Labels</c> maps keep what was
    /// stated by name, so a row spawned later still has something to land on.
    /// </summary>
    public sealed class Menu
    {
        public readonly List<Row> Rows = [];

        /// <summary>
        /// The statements made about the chosen row rather than by name.
        /// One entry per name and identifier, last write wins.
        /// </summary>
        public readonly List<SelectedRow> Selected = [];

        public string PopulationScript = string.Empty;
        public int InitiallySelected;

        public bool Settled;
        public ulong Generation;
        public bool InputDisabled;
        public int GhostRefreshes;
        public bool FadesTopEnd;
        public bool FadesBottomEnd;

        public readonly Dictionary<string, bool> Ghosting = new(StringComparer.Ordinal);
        public readonly Dictionary<string, Engine_UiMenuConstants.Emphasis> Emphases = new(StringComparer.Ordinal);

        /// <summary>Texts stated for a row by its name, last write wins.</summary>
        public readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal);

        /// <summary>
        /// Names restated for a row by its stated name, last write wins.
        /// </summary>
        public readonly Dictionary<string, string> Renames = new(StringComparer.Ordinal);

        // Submenu rows ghost automatically unless a spawned row names them
        // as its parent; a script can turn this off for the menu.
        public bool AutomaticGhostingOnSubmenus = true;

        /// <summary>The menu state saved by a push, to be restored on pop.</summary>
        /// <param name="Highlighted">The name in hand when the state was pushed.</param>
        private sealed record Saved(
            List<Row> Rows,
            Dictionary<string, bool> Ghosting,
            Dictionary<string, Engine_UiMenuConstants.Emphasis> Emphases,
            Dictionary<string, string> Labels,
            Dictionary<string, string> Renames,
            List<SelectedRow> Selected,
            int InitiallySelected,
            bool Settled,
            string PopulationScript,
            string Highlighted);

        /// <summary>
        /// This fills the existing instance because the map fields are readonly, and it keeps their
        /// ordinal comparers.
        /// </summary>
        private static void Copy<T>(Dictionary<string, T> from, Dictionary<string, T> to)
        {
            to.Clear();
            foreach (var (key, value) in from)
                to[key] = value;
        }

        private Saved? _saved;
        public bool Pushed => _saved is not null;

        /// <summary>
        /// The name <see cref="Saved.Highlighted"/> held, handed out once
        /// after a pop; null when the pushed state recorded no name.
        /// </summary>
        private string? _restoredHighlight;

        /// <summary>
        /// A record is found by identifier plus either its current name or the name it was first
        /// stated as. A row renamed through RenameSelectedButton is still reached under either
        /// name.
        /// </summary>
        public SelectedRow SelectedFor(string name, uint id)
        {
            foreach (var row in Selected)
                if (row.Names(name, id))
                    return row;
            var added = new SelectedRow { Name = name, StatedAs = name, Id = id };
            Selected.Add(added);
            return added;
        }

        /// <summary>
        /// The name is handed out once and then cleared.
        /// </summary>
        public string? TakeRestoredHighlight()
        {
            var name = _restoredHighlight;
            _restoredHighlight = null;
            return name;
        }

        /// <summary>
        /// Only one state is held, so a second push replaces the first snapshot. The lists and maps
        /// are copied, and selection records are copied one by one, so edits made after the push
        /// cannot reach them.
        /// </summary>
        public void Push(string highlighted)
        {
            _saved = new(
                Rows: [.. Rows],
                Ghosting: new(Ghosting, StringComparer.Ordinal),
                Emphases: new(Emphases, StringComparer.Ordinal),
                Labels: new(Labels, StringComparer.Ordinal),
                Renames: new(Renames, StringComparer.Ordinal),
                Selected: Selected.ConvertAll(row => row.Copy()),
                InitiallySelected: InitiallySelected,
                Settled: Settled,
                PopulationScript: PopulationScript,
                Highlighted: highlighted);
            // After a push the menu starts empty and is rebuilt by the spawns that follow. The
            // population script is left in place.
            ClearRows();
        }

        public bool Pop()
        {
            if (_saved is not { } saved)
                return false;
            // ClearRows also empties Selected, which is why it must run before the saved records
            // are added back.
            ClearRows();
            Rows.AddRange(saved.Rows);
            Copy(saved.Ghosting, Ghosting);
            Copy(saved.Emphases, Emphases);
            Copy(saved.Labels, Labels);
            Copy(saved.Renames, Renames);
            Selected.AddRange(saved.Selected);
            InitiallySelected = saved.InitiallySelected;
            Settled = saved.Settled;
            PopulationScript = saved.PopulationScript;
            // An empty recorded name is handed out as null, so TakeRestoredHighlight reports
            // nothing.
            _restoredHighlight = saved.Highlighted.Length > 0
                ? saved.Highlighted
                : null;
            // Clearing the snapshot makes a second pop return false, and Apply then returns
            // without touching Generation.
            _saved = null;
            return true;
        }

        /// <summary>
        /// Reset the rows and everything stated about them before the caller
        /// repopulates: rows, ghosting, emphasis, texts, renames, selection
        /// statements, the initial selection and whether the menu settled.
        /// The population script is kept.
        /// </summary>
        public void ClearRows()
        {
            Rows.Clear();
            Ghosting.Clear();
            Emphases.Clear();
            Labels.Clear();
            Renames.Clear();
            Selected.Clear();
            Settled = false;
            InitiallySelected = 0;
        }

        public Row? Find(string name) => Rows.Find(row => string.Equals(row.Name, name, StringComparison.Ordinal));

        /// <summary>
        /// An identifier match is preferred. Otherwise the first row with that name is returned,
        /// whatever its identifier.
        /// </summary>
        public Row? Find(string name, uint id) => Rows.Find(
                                                      row => row.Id == id
                                                             && string.Equals(row.Name, name, StringComparison.Ordinal))
                                                  ?? Find(name);

        public Row? FindUnder(string parent, string name) => Rows.Find(
            row => string.Equals(row.Name, name, StringComparison.Ordinal)
                   && string.Equals(row.Parent, parent, StringComparison.Ordinal));
    }
}
