using System;
using System.Collections.Generic;
using System.Linq;
using Peldelix.Text;

namespace Peldelix.Ui;

/// <summary>
/// A drawn screen's list as an ordinary menu: the rows the game stated for the screen's
/// presentation (<see cref="Engine_UiMenuModel"/>), or, until it states any, the buttons the
/// file authors, built into a <see cref="Engine_FrontEndMenu"/> whose cursor and open rows
/// survive each rebuild.
/// </summary>
public sealed class Engine_UiScreenMenu
{
    /// <summary>The menu the view binds to.</summary>
    public Engine_FrontEndMenu Menu { get; } = new();

    /// <summary>The menu's row script: the cursor, the visible rows and the open submenus.</summary>
    public Engine_UiExpandableMenu Script => Menu.Model;

    /// <summary>The strings the row labels resolve through.</summary>
    public Engine_BabelDatabase? Strings { get; set; }

    /// <summary>The stated menus the rows are read from.</summary>
    public Engine_UiMenuModel? Model { get; set; }

    /// <summary>The screen this list belongs to.</summary>
    public uint ScreenId { get; set; }

    /// <summary>The presentation the list was last built for.</summary>
    public uint Presentation { get; private set; }

    /// <summary>The script that populates the list, as the game stated it or the file names it.</summary>
    public string PopulationScript { get; private set; } = string.Empty;

    /// <summary>True when the rows are the game's stated ones rather than the file's authored buttons.</summary>
    public bool Stated { get; private set; }

    /// <summary>True while the game holds the list's input off.</summary>
    public bool StatedInputLock => Model?.Menus.TryGetValue(Presentation, out var menu) == true && menu.InputDisabled;

    /// <summary>How many rows the list holds.</summary>
    public int Count => _rows.Count;

    /// <summary>True when the highlighted row is a mod's ability.</summary>
    public bool HighlightedIsModAbility => Script.Highlighted is { } row && Engine_UiModAbilities.TryGet(row.Name, out _);

    private List<Engine_UiScreenMenuSpawn.Row> _rows = new();
    private Engine_UiScreen? _screen;

    /// <summary>The packed identifier a row carries; false when it carries none.</summary>
    public static bool RowId(Engine_UiExpandableMenu.Item item, out uint id)
    {
        id = ((uint)item.IdHigh & 0xFFFFu) << 16 | ((uint)item.IdLow & 0xFFFFu);
        return item.IdLow >= 0;
    }

    /// <summary>
    /// Reads the rows for <paramref name="address"/> and rebuilds the menu when they changed;
    /// true when it was rebuilt.
    /// </summary>
    public bool Rebuild(uint address, Engine_UiScreen screen)
    {
        bool moved = address != Presentation || !ReferenceEquals(screen, _screen);
        Presentation = address;
        _screen = screen;
        return Build(moved);
    }

    /// <summary>Reads the rows again after the game's data changed; true when the menu was rebuilt.</summary>
    public bool Resource() => _screen != null && Build(false);

    /// <summary>Rebuilds the rows after a dye or augment flow began or ended, whether or not they read the same.</summary>
    public void FollowDyeFlow()
    {
        if (_screen != null)
        {
            Build(true);
        }
    }

    /// <summary>
    /// Commits the highlighted row: a row with children opens or closes, any other row posts its
    /// event to the game. False when nothing was committed.
    /// </summary>
    public bool Commit()
    {
        if (Script.Highlighted is not { } row || row.IsGhosted)
        {
            return false;
        }
        bool parent = row.Children.Count > 0;
        if (Script.Select() is not { } fired)
        {
            return false;
        }
        if (parent)
        {
            return true;
        }
        if (!row.Committable)
        {
            return false;
        }
        RowId(row, out uint id);
        return Engine_UiSource.Current.MenuEvent(fired.Name, fired.EventType, id) != 0;
    }

    /// <summary>Closes the submenu the cursor is in; false at the top level.</summary>
    public bool Collapse() => Script.CloseParent();

    public string Describe()
        => $"screen {ScreenId} list 0x{Presentation:X8}: {_rows.Count} {(Stated ? "stated" : "authored")} row(s)"
            + (PopulationScript.Length == 0 ? string.Empty : $", populated by '{PopulationScript}'")
            + $" — {Script.Describe()}";

    private bool Build(bool force)
    {
        Engine_UiMenuModel.Menu? stated = Model != null && Model.Menus.TryGetValue(Presentation, out var menu) ? menu : null;
        List<Engine_UiScreenMenuSpawn.Row> rows = new();
        if (stated is { Rows.Count: > 0 })
        {
            foreach (Engine_UiMenuModel.Row row in stated.Rows)
            {
                string name = stated.Renames.TryGetValue(row.Name, out string? renamed) ? renamed : row.Name;
                string label = stated.Labels.TryGetValue(row.Name, out string? text) ? text
                    : row.Label.Length > 0 ? row.Label : name;
                bool ghosted = stated.Ghosting.TryGetValue(row.Name, out bool ghost) ? ghost
                    : Engine_UiMenuModel.EffectivelyGhosted(stated, row);
                Engine_UiMenuConstants.Emphasis emphasis = stated.Emphases.TryGetValue(row.Name, out var stressed)
                    ? stressed : row.Emphasis;
                rows.Add(new Engine_UiScreenMenuSpawn.Row(name, row.Parent,
                    Engine_UiGuiText.Resolve(label, Strings), row.EventType, row.Id, row.Rating, ghosted, emphasis));
            }
            Stated = true;
            PopulationScript = stated.PopulationScript.Length > 0
                ? stated.PopulationScript : Engine_ExpandableMenuItems.PopulationScriptOf(_screen);
        }
        else
        {
            foreach (Engine_ExpandableMenuItems.Button button in Engine_ExpandableMenuItems.Read(_screen))
            {
                rows.Add(new Engine_UiScreenMenuSpawn.Row(button.Name, string.Empty,
                    Engine_UiGuiText.Resolve(button.Authored, Strings), 0, 0, Engine_UiExpandableMenu.EmptyRatingSlide, null, null));
            }
            Stated = false;
            PopulationScript = Engine_ExpandableMenuItems.PopulationScriptOf(_screen);
        }

        if (!force && rows.SequenceEqual(_rows))
        {
            return false;
        }
        _rows = rows;

        // The cursor and the open submenus are carried over by name.
        string? highlighted = Script.Highlighted?.Name;
        HashSet<string> open = new(StringComparer.Ordinal);
        foreach (Engine_UiExpandableMenu.Item item in Script.SpawnedItems)
        {
            if (item.IsOpen)
            {
                open.Add(Engine_UiScreenMenuSpawn.PathOf(item));
            }
        }
        Engine_UiScreenMenuSpawn.Build(Script, rows, open);
        if (highlighted != null && Script.Find(highlighted) is { } again && Script.VisibleIndexOf(again) is >= 1 and var index)
        {
            Script.Highlight(index);
        }
        else if (stated is { InitiallySelected: > 0 })
        {
            Script.Highlight(stated.InitiallySelected);
        }
        return true;
    }
}
