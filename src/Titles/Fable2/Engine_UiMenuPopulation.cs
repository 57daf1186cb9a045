/*
 * Holds a fixed, read-only list of population tables, each pairing a script name with the menu
 * rows that script builds, and looks a table up by that name. Rows come from the Row helper, which
 * fills one entry with its name, text tag, icon and event, plus an optional parent. A child row
 * points to its parent by the parent row's Name, so parent and child must spell it the same.
 * Nothing here changes after type initialisation, so For can be called from anywhere at any time.
 */
using System;
using System.Collections.Generic;
using Peldelix.Ui;
using EventType = Peldelix.Ui.Engine_UiMenuConstants.EventType;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The menus the game's population scripts build, one table per script, as the shipped
/// templates (Fable2UiTemplates.Text) show them before the launcher's edits: OptionsMenu with
/// Game, Video, Controls and Audio; LogbookMenu; the two augment menus, which have no rows of
/// their own; and DyeMenu's clothing rows. No table names a highlight.
/// </summary>
public static class Engine_UiMenuPopulation
{
    /// <summary>
    /// Icon shared by all four OptionsMenu rows.
    /// </summary>
    private const string OptionsIcon = "Art\\GUI\\WheelIcons\\Abilities\\icon_logbook.tga";
    /// <summary>
    /// Icon shared by every LogbookMenu row, including its submenu heads and their children.
    /// </summary>
    private const string LogbookIcon = "Art\\GUI\\WheelIcons\\icon_logbook.tga";
    /// <summary>
    /// Icon shared by every DyeMenu clothing-category row.
    /// </summary>
    private const string CategoryIcon = "Art\\GUI\\WheelIcons\\icon_world_map.tga";

    /// <summary>
    /// For scans this list in order and returns the first table whose Script matches, so a second
    /// table with the same script name could never be found. The augment tables set only Script, so
    /// their Entries stay as the table type creates them. In LogbookMenu, the five rows whose
    /// parent is "Personality" hang under the Submenu row of that name; the other rows have no
    /// parent.
    /// </summary>
    public static readonly IReadOnlyList<Engine_UiPopulationTable> All =
    [
        new()
        {
            // This is the key For compares against, so it must match the script's name exactly.
            Script = "OptionsMenu",
            Entries =
            {
                Row("Game", "GUI_SCREEN_OPTIONS_GAME", OptionsIcon, EventType.OptionsGameItem),
                Row("Video", "GUI_SCREEN_OPTIONS_VIDEO", OptionsIcon, EventType.OptionsVideoItem),
                Row("Controls", "GUI_SCREEN_OPTIONS_CONTROLS", OptionsIcon, EventType.OptionsControlsItem),
                Row("Audio", "GUI_SCREEN_OPTIONS_AUDIO", OptionsIcon, EventType.OptionsAudioItem),
            },
        },
        new()
        {
            Script = "LogbookMenu",
            Entries =
            {
                Row("Personality", "GUI_SCREEN_LOGBOOK_PERSONALITY", LogbookIcon, EventType.Submenu),
                Row("Alignment", "GUI_SCREEN_LOGBOOK_ALIGNMENT", LogbookIcon, EventType.LogbookPersonalityMoralityItem, "Personality"),
                Row("Renown", "GUI_SCREEN_LOGBOOK_RENOWN", LogbookIcon, EventType.LogbookPersonalityRenownItem, "Personality"),
                Row("Attractiveness", "GUI_SCREEN_LOGBOOK_ATTRACTIVENESS", LogbookIcon, EventType.LogbookPersonalityAttractivenessItem, "Personality"),
                Row("Stats", "GUI_SCREEN_LOGBOOK_STATS", LogbookIcon, EventType.LogbookPersonalityStatsItem, "Personality"),
                Row("Dog", "GUI_SCREEN_LOGBOOK_DOG", LogbookIcon, EventType.LogbookPersonalityDogItem, "Personality"),
                Row("Expressions", "GUI_SCREEN_LOGBOOK_EXPRESSIONS", LogbookIcon, EventType.Submenu),
                Row("CompletedQuests", "GUI_SCREEN_LOGBOOK_COMPLETED_QUESTS", LogbookIcon, EventType.Submenu),
                Row("Achievements", "GUI_SCREEN_LOGBOOK_ACHIEVEMENTS", LogbookIcon, EventType.LogbookAchievements),
                Row("Help", "GUI_SCREEN_LOGBOOK_HELP", LogbookIcon, EventType.Submenu),
            },
        },
        new() { Script = "AugmentMenu" },
        new() { Script = "AugmentRemoveMenu" },
        new()
        {
            Script = "DyeMenu",
            Entries =
            {
                Row("Hats", "GUI_SCREEN_INVENTORY_CATEGORIES_HATS", CategoryIcon, EventType.Submenu),
                Row("Coats", "GUI_SCREEN_INVENTORY_CATEGORIES_COATS", CategoryIcon, EventType.Submenu),
                Row("Shirts", "GUI_SCREEN_INVENTORY_CATEGORIES_SHIRTS", CategoryIcon, EventType.Submenu),
                Row("Gloves", "GUI_SCREEN_INVENTORY_CATEGORIES_GLOVES", CategoryIcon, EventType.Submenu),
                Row("Pants", "GUI_SCREEN_INVENTORY_CATEGORIES_PANTS", CategoryIcon, EventType.Submenu),
                Row("Shoes", "GUI_SCREEN_INVENTORY_CATEGORIES_SHOES", CategoryIcon, EventType.Submenu),
                Row("Accessories", "GUI_SCREEN_INVENTORY_CATEGORIES_MASKS", CategoryIcon, EventType.Submenu),
            },
        },
    ];

    /// <summary>The table the named script populates, or null when the game has none by that name (ordinal match).</summary>
    public static Engine_UiPopulationTable? For(string script)
    {
        foreach (var table in All)
        {
            // The match is ordinal and case-sensitive: For("optionsmenu") finds nothing and
            // returns null.
            if (string.Equals(table.Script, script, StringComparison.Ordinal))
            {
                return table;
            }
        }
        // A name not in the list gives null rather than an empty table, so callers must check for
        // it.
        return null;
    }

    /// <summary>
    /// An empty parent, the default, makes a top-level row; any other value must equal the Name of
    /// a row in the same table.
    /// </summary>
    private static Engine_UiPopulationTable.Entry Row(string name, string textTag, string icon, EventType eventType, string parent = "")
        => new() { Name = name, TextTag = textTag, IconTexture = icon, EventType = eventType, Parent = parent };
}
