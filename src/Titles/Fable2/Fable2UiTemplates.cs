/*
 * Builds the game's default UI templates, which are its menu trees and its screen layouts, and
 * holds them in an Engine_UiTemplateSet that is either passed in or returned. Both paths start by
 * turning each Engine_UiMenuPopulation table into a menu template. Apply then lays the embedded
 * JSON in Text over those menus. AuthoredDefaults instead builds the whole set in code: it edits
 * the table menus, adds the launcher's own menus and screens, and then fills in wide layouts, rest
 * states and purses on screens that already exist. GameTemplatesText serializes that code-built
 * set and leaves out any menu still identical to its untouched table. The class keeps no state of
 * its own, only constants and static methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

// The Fable 2 UI templates: the menu trees and screen layouts the launcher ships as defaults.
public static class Fable2UiTemplates {
    /// <summary>
    /// Registers the population tables before ApplyText runs, so the JSON in Text is applied on top
    /// of menus that already exist. The order matters. RegisterPopulationTables stores each menu by
    /// plain indexer assignment, so running it after ApplyText would replace every menu the text
    /// had set under a matching script name with the bare table version.
    /// </summary>
    public static void Apply(Engine_UiTemplateSet set) {
        RegisterPopulationTables(set.Menus);
        // The embedded template text is the only varying input here; the remaining arguments are
        // fixed values passed straight through to ApplyText.
        set.ApplyText(Text, string.Empty, "the game's templates", true);
    }

    /// <summary>
    /// Builds a complete set in code, without ApplyText. The call order is required. BuildDefaults
    /// edits AugmentMenu, AugmentRemoveMenu, DyeMenu, OptionsMenu and LogbookMenu only when
    /// TryGetValue finds them, so the tables must be registered first. The three State passes look
    /// screens up by id, so they must run after BuildDefaults has added the screens; run earlier,
    /// they would find nothing and silently change nothing.
    /// </summary>
    public static Engine_UiTemplateSet AuthoredDefaults() {
        // A new, empty set on every call, so nothing from an earlier call or from Apply carries
        // over into the authored defaults.
        var set = new Engine_UiTemplateSet();
        RegisterPopulationTables(set.Menus);
        BuildDefaults(set.Menus, set.Screens);
        // The three passes touch separate properties. StateWideLayouts sets the Wide lists,
        // StateRestStates sets RestFromFile, RestPose and RestOpacity, and StatePurses sets Purse.
        // Their order among themselves therefore does not change the result.
        StateWideLayouts(set.Screens);
        StateRestStates(set.Screens);
        StatePurses(set.Screens);
        return set;
    }

    // The authored defaults as template JSON; menus identical to their population table are left out.
    public static string GameTemplatesText() {
        // BuildDefaults has already edited this set's population menus in place, for example the
        // dye sources and the options submenus, so these menus cannot also serve as the baseline
        // for the comparison below.
        var set = AuthoredDefaults();
        // A second set of population menus used only as the comparison baseline.
        // RegisterPopulationTables creates new template and entry objects on every call, so these
        // share nothing with set.Menus and still hold the unedited rows.
        var tables = new Dictionary<string, Engine_UiMenuTemplate>();
        RegisterPopulationTables(tables);
        // Collects only the menus worth writing. A menu is skipped when it would add nothing over
        // what the population tables already produce.
        var menus = new JsonObject();
        foreach (var (name, menu) in set.Menus) {
            // The edited menu is converted to JSON once, and that node is used both for the string
            // comparison and as the value stored when the menu is kept.
            var json = Engine_UiTemplateJson.MenuJson(menu);
            // A menu is written in two cases: when no table has its name (pause-root,
            // frontend-root and the other launcher menus), or when its serialized text differs
            // from the table's. Both sides go through the same MenuJson and Write, so any changed
            // field, added child or reordered row makes the strings differ. A table menu that
            // BuildDefaults did not touch serializes identically and is dropped.
            if (!tables.TryGetValue(name, out var table) || Engine_UiTemplateJson.Write(Engine_UiTemplateJson.MenuJson(table))
                    != Engine_UiTemplateJson.Write(json))
                menus[name] = json;
        }
        // Screens have no baseline to compare against, so every screen in the set is written.
        var screens = new JsonObject();
        // The key is the id formatted with the invariant culture, so id 1010 always becomes the
        // property name "1010" whatever the current culture's number formatting is.
        foreach (var (id, template) in set.Screens)
            screens[id.ToString(CultureInfo.InvariantCulture)] = Engine_UiTemplateJson.ScreenJson(template, false);
        // The result has a "menus" object and a "screens" object at the top level, the same
        // top-level shape as the Text constant.
        return Engine_UiTemplateJson.Write(new JsonObject { ["menus"] = menus, ["screens"] = screens });
    }

    // The menus the game's populators build, every row mapped by its TextTag and EventType, with the
    // highlight a one-based row of the table.
    private static void RegisterPopulationTables(Dictionary<string, Engine_UiMenuTemplate> menus) {
        // Each table yields one menu template, named and stored by the table's Script. Its rows
        // are built in table order.
        foreach (var table in Engine_UiMenuPopulation.All) {
            var menu = new Engine_UiMenuTemplate { Name = table.Script };
            // This map holds the entries already built from this table, keyed by row name with
            // ordinal, case-sensitive comparison. A later row with the same name replaces the
            // earlier one in the map, so any row after it that names that parent attaches to the
            // most recent row of that name.
            var byName = new Dictionary<string, Engine_UiMenuEntry>(StringComparer.Ordinal);
            foreach (var row in table.Entries) {
                // Row fields are copied one to one into the entry. EventType is cast to int to fit
                // the template's integer field.
                var entry = new Engine_UiMenuEntry { Name = row.Name, Tag = row.TextTag, Icon = row.IconTexture, EventType = (int)row.EventType };
                // The entry is recorded under its name before its own parent is resolved, so rows
                // further down the table can nest under it.
                byName[row.Name] = entry;
                // A row nests under its parent only when that parent appeared earlier in the
                // table, because byName holds only rows already seen. A row with an empty Parent,
                // or one naming a parent that is unknown or comes later, is placed at the top
                // level and is not lost. For example, rows A (no parent), B (parent A) and C
                // (parent Z) give top-level A and C, with B as A's only child.
                if (row.Parent.Length > 0 && byName.TryGetValue(row.Parent, out var parent))
                    parent.Children.Add(entry);
                else
                    menu.Entries.Add(entry);
            }
            // HighlightIndex counts from one, and only top-level entries count, not children. With
            // three top-level entries, index 2 selects Entries[1].Name. An index of 0, a negative
            // value or 4 leaves Highlight as it was.
            if (table.HighlightIndex >= 1 && table.HighlightIndex <= menu.Entries.Count)
                menu.Highlight = menu.Entries[table.HighlightIndex - 1].Name;
            // an empty table and childless submenus fill from captures named after themselves
            if (menu.Entries.Count == 0)
                menu.Source = "capture:Root";
            // This runs after every row is attached, because an entry is known to be childless
            // only once the whole table has been read.
            foreach (var entry in menu.Entries)
                SourceChildlessSubmenus(entry);
            // Indexer assignment, so a later table with the same Script replaces the earlier menu
            // instead of throwing.
            menus[table.Script] = menu;
        }
    }

    /// <summary>
    /// The icon shared by the three ability category rows and the SpellAssigning row in
    /// AbilitiesMenu.
    /// </summary>
    private const string AbilityHeaderIcon = "Art\\GUI\\WheelIcons\\Abilities\\icon_strength.tga";
    /// <summary>
    /// The event type of the gift menu's Gold row. The same value, 7, appears as that row's
    /// eventType in Text.
    /// </summary>
    private const int GiftGoldEventType = 7;
    /// <summary>
    /// The prefix for inventory category text tags. Only the hair dye row builds its tag from it,
    /// giving GUI_SCREEN_INVENTORY_CATEGORIES_DYE_HERO_HAIR.
    /// </summary>
    private const string CategoryTag = "GUI_SCREEN_INVENTORY_CATEGORIES_";

    /// <summary>
    /// An ability row reads from a source named after the row itself: AbilityCategory("Will", tag)
    /// yields Source "abilities:Will". Renaming a row therefore also renames the source it asks
    /// for. All the category helpers below set event type 301, the same value
    /// SourceChildlessSubmenus looks for.
    /// </summary>
    private static Engine_UiMenuEntry AbilityCategory(string name, string tag) => new() {
        Name = name, Tag = tag, Icon = AbilityHeaderIcon, EventType = 301,
        Source = $"abilities:{name}"
    };

    /// <summary>
    /// A shop row is sourced by its own name with a "shop:" prefix, so BuyWeapons reads
    /// "shop:BuyWeapons". The name and the source key must stay in step.
    /// </summary>
    private static Engine_UiMenuEntry ShopCategory(string name, string tag) => new() {
        Name = name, Tag = tag, Icon = "Art\\GUI\\WheelIcons\\icon_items.tga", EventType = 301,
        Source = $"shop:{name}"
    };

    /// <summary>
    /// The source comes from the separate half argument, not from the name, so the row name and the
    /// source key can differ. WeaponsMenu uses name Melee with source "weapons:melee".
    /// </summary>
    private static Engine_UiMenuEntry WeaponCategory(string name, string tag, string half) => new() {
        Name = name, Tag = tag, Icon = "Art\\GUI\\WheelIcons\\icon_world_map.tga", EventType = 301,
        Source = $"weapons:{half}"
    };

    /// <summary>
    /// The source argument is used whole, with no prefix added. WorldMapMenu passes plain keys such
    /// as "quests" and "properties".
    /// </summary>
    private static Engine_UiMenuEntry WorldMapCategory(string name, string tag, string source) => new() {
        Name = name, Tag = tag, Icon = "Art\\GUI\\WheelIcons\\icon_logbook.tga", EventType = 301,
        Source = source
    };

    /// <summary>
    /// Changes the entry it is given and returns that same instance, so the call can wrap a helper
    /// inline inside a collection initializer, as EquipmentMenu does for Suits.
    /// </summary>
    private static Engine_UiMenuEntry Uncounted(Engine_UiMenuEntry entry) {
        entry.Counted = false;
        return entry;
    }

    /// <summary>
    /// The overload with no operation. ItemCategory("X", tag, 5) yields Source "inventory:5". A
    /// call whose third argument is a string binds to the overload below.
    /// </summary>
    private static Engine_UiMenuEntry ItemCategory(string name, string tag, params int[] categories) =>
        ItemCategory(name, tag, string.Empty, categories);

    /// <summary>
    /// Source is "inventory:", then the operation and a colon when one is given, then the
    /// categories joined by commas. ItemCategory("Accessories", tag, "wear", 23, 24) gives
    /// "inventory:wear:23,24". With no operation and no categories the source is just "inventory:".
    /// </summary>
    private static Engine_UiMenuEntry ItemCategory(string name, string tag, string operation, params int[] categories) => new() {
        Name = name, Tag = tag, Icon = "Art\\GUI\\WheelIcons\\icon_world_map.tga", EventType = 301,
        Source = $"inventory:{(operation.Length == 0 ? string.Empty : operation + ":")}{string.Join(",", categories)}"
    };

    /// <summary>
    /// Visits children before the entry itself, so leaves at any depth are reached. An entry that
    /// has children never receives a capture source itself.
    /// </summary>
    private static void SourceChildlessSubmenus(Engine_UiMenuEntry entry) {
        foreach (var child in entry.Children)
            SourceChildlessSubmenus(child);
        // Four conditions must all hold: the entry has no children, no source is set yet (a source
        // from the table wins), the name is non-empty so it can form the key, and the event type
        // is 301. For example, a leaf named Expressions with event type 301 becomes
        // "capture:Expressions", while a leaf with event type 64 stays without a source.
        if (entry.Children.Count == 0 && entry.Source.Length == 0 && entry.Name.Length > 0
                && entry.EventType == 301)
            entry.Source = $"capture:{entry.Name}";
    }

    /// <summary>
    /// Turns the registered population menus and an empty screen map into the code-authored
    /// defaults. Table menus are edited in place only when present. The launcher's menus and
    /// several game menus are assigned outright, replacing any table menu of the same name, so
    /// GameTemplatesText writes them unless they match that table exactly. Every screen is
    /// registered through AddScreen, and the later State passes in AuthoredDefaults depend on these
    /// screens existing when this returns.
    /// </summary>
    private static void BuildDefaults(Dictionary<string, Engine_UiMenuTemplate> menus, Dictionary<uint, Engine_UiScreenTemplate> screens) {
        // Both augment menus keep whatever rows their table gave them but take a title and an
        // inventory source. The assignment replaces the "capture:Root" source an empty table would
        // have received.
        if (menus.TryGetValue("AugmentMenu", out var augment)) {
            augment.Title = "GUI_SCREEN_TITLE_AUGMENT";
            augment.Source = "inventory:augment";
        }

        if (menus.TryGetValue("AugmentRemoveMenu", out var augmentRemove)) {
            // Same treatment as the augment menu, with the removal title and the
            // "inventory:augmentremove" source.
            augmentRemove.Title = "GUI_SCREEN_AUGMENT_REMOVAL_TITLE";
            augmentRemove.Source = "inventory:augmentremove";
        }

        // the dye rows take their clothing categories; hair dye follows them
        if (menus.TryGetValue("DyeMenu", out var dye)) {
            // Only top-level rows are visited. The seven clothing names map to the same category
            // numbers that EquipmentMenu uses for its wear rows of those names. Any other row maps
            // to 0 and keeps whatever source the table or SourceChildlessSubmenus gave it.
            foreach (var entry in dye.Entries) {
                var category = entry.Name switch {
                    "Hats" => 17,
                    "Coats" => 18,
                    "Shirts" => 19,
                    "Gloves" => 20,
                    "Pants" => 21,
                    "Shoes" => 22,
                    "Accessories" => 23,
                    _ => 0
                };
                // Accessories (23) also takes category 24, matching EquipmentMenu's Accessories
                // row. Hats gives "inventory:dye:17" and Accessories gives "inventory:dye:23,24".
                if (category != 0)
                    entry.Source = $"{"inventory"}:dye:{category}{(category == 23 ? ",24" : string.Empty)}";
            }
            // Appended after the loop, not inside it, because adding to dye.Entries while the
            // foreach is enumerating it would throw InvalidOperationException. The new row already
            // carries its source, so the mapping above does not need to see it.
            dye.Entries.Add(new() {
                Name = "Dye Hero Hair", Tag = $"{CategoryTag}DYE_HERO_HAIR", Icon = "Art\\GUI\\WheelIcons\\icon_world_map.tga",
                EventType = 301, Source = $"{"inventory"}:dye:9,10,11"
            });
        }

        // optionsmenu: Video and Controls become submenus holding the launcher's own settings
        if (menus.TryGetValue("OptionsMenu", out var options)) {
            // Video and Controls are found by exact name. If a table lacks one of them, that half
            // of the reshaping is skipped without error. With no Video row, the ModSettings row is
            // not inserted either.
            var videoIndex = options.Entries.FindIndex(entry => entry.Name == "Video");
            if (videoIndex >= 0) {
                var videoItem = options.Entries[videoIndex];
                // The original Video row keeps its name and event type but is relabelled with the
                // gamma tag, because it becomes the first child under a new VideoSettings row that
                // takes over the video tag.
                videoItem.Tag = "GUI_SCREEN_OPTIONS_GAMMA";
                // Replacing the slot in place keeps the options order. The wrapper reuses the
                // Video icon and is host-only and uncounted, like its weather child and the two
                // rows added below.
                options.Entries[videoIndex] = new() {
                    Name = "VideoSettings", Tag = "GUI_SCREEN_OPTIONS_VIDEO", Icon = videoItem.Icon,
                    HostOnly = true, Counted = false,
                    Children = {
                        videoItem,
                        new() {
                            Name = "DynamicSkyAndWeather", Tag = "Dynamic Sky and Weather",
                            Icon = videoItem.Icon, HostOnly = true, Counted = false, Command = "options:weather"
                        }
                    }
                };
                // Inserted directly after the new video submenu. This shifts every later entry,
                // Controls included, down by one place.
                options.Entries.Insert(videoIndex + 1, new() {
                    Name = "ModSettings", Tag = "Mods", Icon = videoItem.Icon,
                    HostOnly = true, Counted = false, Source = "mod-settings"
                });
            }

            // Searched after the insert, so the index reflects the shifted list. An index taken
            // before the insert would now point at the row one place before Controls.
            var controlsIndex = options.Entries.FindIndex(entry => entry.Name == "Controls");
            if (controlsIndex >= 0) {
                var controls = options.Entries[controlsIndex];
                // The wrapper keeps the Controls tag, so the visible label is unchanged. The
                // original row moves one level down, where it sits beside the vibration and input
                // commands.
                options.Entries[controlsIndex] = new() {
                    Name = "ControlsSettings", Tag = controls.Tag, Icon = controls.Icon,
                    HostOnly = true, Counted = false,
                    Children = {
                        controls,
                        new() {
                            Name = "ControllerVibration", Tag = "Controller Vibration", Icon = controls.Icon,
                            HostOnly = true, Counted = false, Command = "options:vibration"
                        },
                        new() {
                            Name = "ControllerAndKeyboard", Tag = "Controller and Keyboard", Icon = controls.Icon,
                            HostOnly = true, Counted = false, Command = "options:input"
                        }
                    }
                };
            }
        }

        if (menus.TryGetValue("LogbookMenu", out var logbook)) {
            // Only top-level rows named exactly Achievements are matched. They are flagged Drop
            // rather than removed from the list, so they stay in the template carrying that flag.
            // The pause menu adds its own Achievements row, which opens screen 1013.
            foreach (var entry in logbook.Entries) {
                if (string.Equals(entry.Name, "Achievements", StringComparison.Ordinal))
                    entry.Drop = true;
            }
        }

        // the pause menu: saving, the book tabs (host and player-two variants), the launcher's screens and co-op
        menus["pause-root"] = new() {
            Name = "pause-root", Highlight = "Map",
            Entries = {
                new() {
                    // Highlight names Map, a name shared by the two Map rows. Each book tab comes
                    // as a pair with opposite When conditions: Tab adds Source "spawn" and event
                    // type 300, while HostTab gives player two only the PauseTab command. Saving
                    // shows only when not player two, and its children pick PauseSaving 0, 1 or 2
                    // or PauseQuit 1 or 2, with the desktop variants host-only.
                    Name = "Saving", Tag = $"{"GUI_SCREEN_PAUSE_SAVING"}", When = "!player-two",
                    Children = {
                        new() { Name = "SaveAndContinue", Tag = $"{"GUI_SCREEN_PAUSE_SAVE_AND_CONTINUE"}", Command = $"{"PauseSaving:0"}" },
                        new() { Name = "SaveAndQuit", Tag = $"{"Save and Quit to Title"}", Command = $"{"PauseSaving:1"}" },
                        new() { Name = "SaveAndQuitToDesktop", HostOnly = true, Tag = $"{"Save and Quit to Desktop"}", Command = $"{"PauseQuit:1"}" },
                        new() { Name = "QuitDontSave", Tag = $"{"Quit to Title and Don't Save"}", Command = $"{"PauseSaving:2"}" },
                        new() { Name = "QuitToDesktopDontSave", HostOnly = true, Tag = $"{"Quit to Desktop and Don't Save"}", Command = $"{"PauseQuit:2"}" }
                    }
                },
                Tab("Map", $"GUI_SCREEN_PAUSE_WORLD_MAP", 2, $"!player-two"),
                HostTab("Map", $"GUI_SCREEN_PAUSE_WORLD_MAP", 2, $"player-two"),
                Tab("Abilities", $"GUI_SCREEN_PAUSE_ABILITIES", 3, $"!player-two"),
                HostTab("Abilities", $"GUI_SCREEN_PAUSE_ABILITIES", 3, $"player-two"),
                Tab("Items", $"GUI_SCREEN_PAUSE_ITEMS", 4, $"!player-two"),
                HostTab("Items", $"GUI_SCREEN_PAUSE_ITEMS", 4, $"player-two"),
                Tab("Weapons", $"GUI_SCREEN_PAUSE_WEAPONS", 5, $"!player-two"),
                HostTab("Weapons", $"GUI_SCREEN_PAUSE_WEAPONS", 5, $"player-two"),
                Tab("Clothing", $"GUI_SCREEN_PAUSE_CLOTHING", 6, $"!player-two"),
                HostTab("Clothing", $"GUI_SCREEN_PAUSE_CLOTHING", 6, $"player-two"),
                Tab("Logbook", $"GUI_SCREEN_PAUSE_LOGBOOK", 7, $"!player-two"),
                HostTab("Logbook", $"GUI_SCREEN_PAUSE_LOGBOOK", 7, $"player-two"),
                new() {
                    Name = "Achievements", Tag = "Achievements", HostOnly = true,
                    Command = Engine_UiHostScreens.OpenCommand(1013)
                },
                new() {
                    Name = "Multiplayer", Tag = "Multiplayer", HostOnly = true,
                    Command = Engine_UiHostScreens.OpenCommand(Engine_UiMultiplayerPage.ScreenId)
                },
                Tab("Options", $"GUI_SCREEN_PAUSE_OPTIONS", 8),
                new() {
                    Name = "Kick", Tag = "Kick", HostOnly = true, When = $"!player-two",
                    Children = {
                        new() {
                            // The confirmation sits one level below Kick, so kicking takes a
                            // second selection. Both rows are host-only, and the group is hidden
                            // when player two views the menu. Player two sees HenchmanQuit in its
                            // place, which reuses the QuitDontSave and QuitToDesktopDontSave names
                            // under a different parent.
                            Name = "KickConfirm", HostOnly = true, Tag = "Kick the other Hero out of your game (they lose unsaved progress)",
                            Command = $"{"PauseCoop:kick"}"
                        }
                    }
                },
                new() {
                    Name = "HenchmanQuit", Tag = $"{"Leave or Quit"}", HostOnly = true, When = $"player-two",
                    Children = {
                        new() { Name = "LeaveGame", HostOnly = true, Tag = "Leave this co-op game (your Hero is saved)", Command = $"{"PauseCoop:leave"}" },
                        new() { Name = "QuitDontSave", Tag = $"{"Quit to Title"}", Command = $"{"PauseSaving:2"}" },
                        new() { Name = "QuitToDesktopDontSave", HostOnly = true, Tag = $"{"Quit to Desktop"}", Command = $"{"PauseQuit:2"}" }
                    }
                }
            }
        };

        // Assigned outright, replacing any AbilitiesMenu from the population tables. The three
        // learn rows read "abilities:" sources, while SpellAssigning uses event type 23 and has no
        // source.
        menus["AbilitiesMenu"] = new() {
            Name = "AbilitiesMenu",
            Entries = {
                AbilityCategory("Strength", "GUI_SCREEN_ABILITIES_LEARN_STRENGTH"),
                AbilityCategory("Skill", $"{"GUI_SCREEN_ABILITIES_LEARN_SKILL"}"),
                AbilityCategory("Will", $"{"GUI_SCREEN_ABILITIES_LEARN_WILL"}"),
                new() {
                    Name = "SpellAssigning", Tag = $"{"GUI_SCREEN_ABILITIES_SPELL_ASSIGNER"}", Icon = AbilityHeaderIcon,
                    EventType = 23
                }
            }
        };

        // All six rows share one icon and event type 301 and differ only in their source key.
        // Properties uses the literal label "Properties" instead of a GUI tag.
        menus["WorldMapMenu"] = new() {
            Name = "WorldMapMenu",
            Entries = {
                WorldMapCategory("Quests", "GUI_SCREEN_WORLD_MAP_QUESTS", $"{"quests"}"),
                WorldMapCategory("Jobs", "GUI_SCREEN_WORLD_MAP_JOBS", $"{"jobs"}"),
                WorldMapCategory("Sales", "GUI_SCREEN_WORLD_MAP_SALES", $"{"sales"}"),
                WorldMapCategory("Family", "GUI_SCREEN_WORLD_MAP_FAMILY", $"{"family"}"),
                WorldMapCategory("Regions", $"{"GUI_SCREEN_WORLD_MAP_REGIONS"}", $"{"regions"}"),
                WorldMapCategory("Properties", $"{"Properties"}", $"{"properties"}")
            }
        };

        // Buy and sell rows for items, weapons and clothing, each sourced by "shop:" plus the row
        // name. Screen 22 names this menu as its MenuScript.
        menus["ShopMenu"] = new() {
            Name = "ShopMenu",
            Entries = {
                ShopCategory("BuyItems", "GUI_SCREEN_SHOP_BUY_ITEMS"),
                ShopCategory("SellItems", $"{"GUI_SCREEN_SHOP_SELL_ITEMS"}"),
                ShopCategory("BuyWeapons", $"{"GUI_SCREEN_SHOP_BUY_WEAPONS"}"),
                ShopCategory("SellWeapons", $"{"GUI_SCREEN_SHOP_SELL_WEAPONS"}"),
                ShopCategory("BuyClothing", $"{"GUI_SCREEN_SHOP_BUY_CLOTHING"}"),
                ShopCategory("SellClothing", $"{"GUI_SCREEN_SHOP_SELL_CLOTHING"}")
            }
        };

        // Splits weapons into melee and ranged halves. The items book, screen 15, selects this
        // menu for mode 3 through MenuScriptByMode.
        menus["WeaponsMenu"] = new() {
            Name = "WeaponsMenu",
            Entries = {
                WeaponCategory("Melee", $"{"GUI_SCREEN_INVENTORY_CATEGORIES_MELEE_WEAPONS"}", "melee"),
                WeaponCategory("Ranged", $"{"GUI_SCREEN_INVENTORY_CATEGORIES_RANGED_WEAPONS"}", "ranged")
            }
        };

        // the gift menu lists the inventory; its gold row shows only when the player has gold
        menus["GiftGivingMenu"] = new() {
            Name = "GiftGivingMenu", Source = $"{"inventory"}:gift:",
            Entries = {
                new() {
                    // The menu-level source "inventory:gift:" ends in a colon with no category
                    // list after it. Gold is the only fixed row, and its When condition "has-gold"
                    // controls whether it shows.
                    Name = "Gold", Tag = $"{"GUI_SCREEN_GIFT_GOLD"}", Icon = "Art\\GUI\\WheelIcons\\icon_gold_coin.tga",
                    EventType = GiftGoldEventType, When = "has-gold"
                }
            }
        };

        // The menu name comes from the loop variable, so the template's Name and its dictionary
        // key always match.
        foreach (var script in new[] { "ItemsMenu" }) {
            // Each row names an operation and one or more categories. Most rows use "use", while
            // Augmentations and Dyes use "augmentselect" and "dyeselect". KeyItems takes its
            // category list from Engine_UiInventorySource.Category.KeyItemsFold instead of a
            // literal. Screen 15 uses this menu as its MenuScript and for mode 1.
            menus[script] = new() {
                Name = script,
                Entries = {
                    ItemCategory("KeyItems", "GUI_SCREEN_INVENTORY_CATEGORIES_TOOLS", "use", Engine_UiInventorySource.Category.KeyItemsFold),
                    ItemCategory("Books", "GUI_SCREEN_INVENTORY_CATEGORIES_BOOKS", "use", 16),
                    ItemCategory("Food and Drink", "GUI_SCREEN_INVENTORY_CATEGORIES_FOOD", "use", 5),
                    ItemCategory("Potions", "GUI_SCREEN_INVENTORY_CATEGORIES_POTIONS", "use", 6),
                    ItemCategory("Gifts", "GUI_SCREEN_INVENTORY_CATEGORIES_GIFTS", "use", 3),
                    ItemCategory("Trophies", "GUI_SCREEN_INVENTORY_CATEGORIES_TROPHIES", "use", 4),
                    ItemCategory("Augmentations", "GUI_SCREEN_INVENTORY_CATEGORIES_AUGMENTATIONS", "augmentselect", 7),
                    ItemCategory("Dyes", "GUI_SCREEN_INVENTORY_CATEGORIES_DYES", "dyeselect", 8),
                    ItemCategory("Furniture", "GUI_SCREEN_INVENTORY_CATEGORIES_FURNITURE", "use", 15)
                }
            };
        }

        // Every row uses the "wear" operation. Suits is wrapped in Uncounted, so it carries
        // Counted false. Accessories covers categories 23 and 24, giving "inventory:wear:23,24",
        // the same pair the dye menu uses.
        menus["EquipmentMenu"] = new() {
            Name = "EquipmentMenu",
            Entries = {
                Uncounted(ItemCategory("Suits", $"{"GUI_SCREEN_INVENTORY_CATEGORIES_SUITS"}", "wear", 25)),
                ItemCategory("Hats", $"{"GUI_SCREEN_INVENTORY_CATEGORIES_HATS"}", "wear", 17),
                ItemCategory("Coats", $"{"GUI_SCREEN_INVENTORY_CATEGORIES_COATS"}", "wear", 18),
                ItemCategory("Shirts", $"{"GUI_SCREEN_INVENTORY_CATEGORIES_SHIRTS"}", "wear", 19),
                ItemCategory("Gloves", $"{"GUI_SCREEN_INVENTORY_CATEGORIES_GLOVES"}", "wear", 20),
                ItemCategory("Pants", $"{"GUI_SCREEN_INVENTORY_CATEGORIES_PANTS"}", "wear", 21),
                ItemCategory("Shoes", $"{"GUI_SCREEN_INVENTORY_CATEGORIES_SHOES"}", "wear", 22),
                ItemCategory("Accessories", $"{"GUI_SCREEN_INVENTORY_CATEGORIES_MASKS"}", "wear", 23, 24)
            }
        };

        // the launcher's multiplayer book: hosting and friend codes, then one row per network page source
        var multiplayer = new Engine_UiMenuTemplate {
            Name = "multiplayer-root",
            Entries = {
                new() { Name = "Hosting", Tag = "My game", HostOnly = true, Source = $"{"hosting"}" },
                new() { Name = "AddFriend", Tag = "Add a friend (paste code)", HostOnly = true, Command = $"{"Net:paste"}" },
                new() { Name = "MyCode", Tag = "My friend code", HostOnly = true, Command = $"{"Net:code"}" }
            }
        };
        // The three fixed rows come first, then one host-only row per (source, name) pair from
        // Engine_UiNetworkSource.Pages, in the order that collection yields them. Each row's tag
        // is its name.
        foreach (var (source, name) in Engine_UiNetworkSource.Pages)
            multiplayer.Entries.Add(new() { Name = name, Tag = name, HostOnly = true, Source = source });
        // Stored once all rows are added. The dictionary holds a reference to the same template
        // either way.
        menus["multiplayer-root"] = multiplayer;

        // Has no fixed rows. Everything it lists comes from the "mods" source, shown under a fixed
        // title.
        menus["mods-root"] = new() { Name = "mods-root", Title = "Active Mods", Source = "mods" };

        // Two host-only rows that map Continue and Back to the HostBox:accept and HostBox:cancel
        // commands.
        menus["hostbox-root"] = new() {
            Name = "hostbox-root",
            Entries = {
                new() { Name = "Continue", Tag = "Continue", HostOnly = true, Command = "HostBox:accept" },
                new() { Name = "Back", Tag = "Back", HostOnly = true, Command = "HostBox:cancel" }
            }
        };

        // The highlight names the single Achievements row, which carries event type 150, the same
        // value as the logbook's Achievements row in Text. Screen 1013 names this menu as its
        // Menu.
        menus["achievements-root"] = new() {
            Name = "achievements-root", Highlight = "Achievements", Source = "achievements",
            Entries = {
                new() { Name = "Achievements", Tag = "Achievements", EventType = 150, HostOnly = true }
            }
        };

        // The title menu. New Game opens HeroCard through Opens rather than a command. Load Game
        // and Language set no command or children here. The mods, multiplayer and quit rows are
        // host-only, while Subtitles holds two plain On and Off children.
        menus["frontend-root"] = new() {
            Name = "frontend-root",
            Entries = {
                new() { Name = "New Game", Tag = "GUI_SCREEN_FRONT_END_NEW_GAME", Opens = "HeroCard" },
                new() { Name = "Load Game", Tag = "GUI_SCREEN_FRONT_END_LOAD_GAME" },
                new() {
                    Name = "Downloadable Content", Tag = "GUI_DOWNLOADABLE_CONTENT", HostOnly = true,
                    Children = {
                        new() { Name = "Mods", Tag = "Active Mods", HostOnly = true, Command = "Net:mods" }
                    }
                },
                new() { Name = "Multiplayer", Tag = "Multiplayer", HostOnly = true, Command = "Net:book" },
                new() { Name = "Language", Tag = "GUI_SCREEN_FRONT_END_LANGUAGE" },
                new() {
                    Name = "Subtitles", Tag = "GUI_SCREEN_OPTIONS_SUBTITLES",
                    Children = {
                        new() { Name = "SubtitlesOn", Tag = "GUI_CONTROLS_ON" },
                        new() { Name = "SubtitlesOff", Tag = "GUI_CONTROLS_OFF" }
                    }
                },
                new() { Name = "QuitToDesktop", Tag = "Quit to Desktop", HostOnly = true, Command = "QuitToDesktop" }
            }
        };

        // the screen templates
        AddScreen(screens, new() {
            ScreenId = 0, Name = "pause", Presentation = "pausemainmenu", ListLift = 0f, Menu = "pause-root",
            ChromeUnits = { "Foreground" }, OwnedElsewhere = { "ExpandableMenu.Buttons", "MenuHighlight" },
            PageRootUnit = "Pages", ScrollContent = "Foreground.Pages.Contents.MiniMap.Legend", ScrollMask = "Mask",
            ScrollBar = "Foreground.Pages.Contents.Scrollbar", BackdropUnit = "BackgroundTint",
            FlowMeasured = "Foreground.Pages.Contents.MiniMap.Legend.CurrentObjective",
            FlowBase = "Foreground.Pages.Contents.MiniMap.Legend.Fixed",
            FlowMoved = { "Foreground.Pages.Contents.MiniMap.Legend.Fixed" }, FlowWhenDrawn = true
        });

        // The abilities book uses three pages (Page1, Page2 and Page4) stacked at the origin, and
        // it is the only screen with HasSpellBlade set. Its purse, rest state and wide layout are
        // added later by the State passes.
        AddScreen(screens, new() {
            ScreenId = 14, Name = "abilities", OwnsList = true, Provider = "abilities", HasSpellBlade = true,
            Presentation = "abilitiesscreen", ChromeUnits = { "Foreground" }, OwnedElsewhere = { "ExpandableMenu.Buttons", "MenuHighlight" },
            PageRootUnit = "Pages", BackdropUnit = "background_red", ScrollContent = "Foreground.Book.Pages.Page2.Contents.Text",
            ScrollMask = "Mask", ScrollBar = "Foreground.Book.Pages.Page2.Contents.Scrollbar",
            Pages = { "Foreground.Book.Pages.Page1", "Foreground.Book.Pages.Page2", "Foreground.Book.Pages.Page4" },
            PageStackAt = Vector3.Zero
        });

        // the item books: items, clothing, gift, furniture upgrade and decoration
        foreach (var id in new uint[] { 15, 16, 25, 26, 27 }) {
            // One template per item-book id. Pages, chrome and provider are shared, and every
            // difference is chosen by id inside the initializer. Id 26 gets empty scroll paths and
            // a RowAction whose "{id}" stays literal, since the string is not interpolated. Id 27
            // alone commits by highlight and has a flip action. An id added to the array without
            // updating the switches falls to the defaults: named "decoration", giftgivingscreen,
            // no menu script, green backdrop, ModelHider preview.
            AddScreen(screens, new() {
                ScreenId = id, OwnsList = true, CommitsByHighlight = id == 27,
                RowAction = id == 26 ? "Furniture:upgrade:{id}" : string.Empty,
                FlipAction = id == 27 ? "screen:unlearn" : string.Empty,
                ScrollContent = id == 26 ? string.Empty : "Foreground.Book.Pages.Page2.Contents.ItemDescription",
                ScrollMask = id == 26 ? string.Empty : "Mask",
                ScrollBar = id == 26 ? string.Empty : "Foreground.Book.Pages.Page2.Contents.Scrollbar",
                Pages = { "Foreground.Book.Pages.Page1", "Foreground.Book.Pages.Page2" },
                Name = id switch {
                    15 => "items",
                    16 => "clothing",
                    25 => "gift",
                    26 => "upgradefurniture",
                    _ => "decoration"
                },
                Provider = "item-book",
                MenuScript = id switch {
                    15 => "ItemsMenu",
                    25 => "GiftGivingMenu",
                    _ => string.Empty
                },
                MenuScriptByMode = id == 15
                    ? new Dictionary<int, string> { [1] = "ItemsMenu", [3] = "WeaponsMenu" }
                    : new Dictionary<int, string>(),
                Presentation = id switch {
                    16 => "equipmentscreen",
                    26 => "upgradefurniture",
                    _ => "giftgivingscreen"
                },
                ChromeUnits = { "Foreground" }, OwnedElsewhere = { "ExpandableMenu.Buttons", "MenuHighlight" },
                PageRootUnit = "Pages", PageStackAt = Vector3.Zero,
                BackdropUnit = id == 26 ? "background_grey" : "background_green",
                PreviewAnchor = id == 16
                    ? "Foreground.Book.Pages.Page1.Contents.TypeSpecific.model_proxy.model"
                    : "Foreground.Book.Pages.Page1.Contents.ModelHider.model_proxy.model"
            });
        }

        // Five scroll regions, one per book page. ScrollContent, ScrollMask and ScrollBar are
        // pipe-separated lists read by position: the third content path, ExpressionsPage.Contents,
        // pairs with the third mask and the third scrollbar. The three lists must keep the same
        // count. StatFields pairs a numeric id with a group.value element path, listed by group
        // rather than in numeric order. For example, id 0 maps to other.ExpressionsValue, near the
        // end.
        AddScreen(screens, new() {
            ScreenId = 17, Name = "logbook", OwnsList = true, PageStackAt = Vector3.Zero, Provider = "logbook",
            ScrollContent = "Foreground.Book.Pages.StatsPage.Contents.LogBook.Stats|Foreground.Book.Pages.RenownPage.Contents.LogBook.Renown|Foreground.Book.Pages.ExpressionsPage.Contents|Foreground.Book.Pages.CompletedQuestsPage.Contents.Quests|Foreground.Book.Pages.HelpPage.Contents.LogBook",
            ScrollMask = "Mask|Mask|Mask|Mask|Mask",
            ScrollBar = "Foreground.Book.Pages.StatsPage.Contents.LogBook.Scrollbar|Foreground.Book.Pages.RenownPage.Contents.LogBook.Scrollbar|Foreground.Book.Pages.ExpressionsPage.Scrollbar|Foreground.Book.Pages.CompletedQuestsPage.Contents.Scrollbar|Foreground.Book.Pages.HelpPage.Contents.Scrollbar",
            FlowMeasured = "Foreground.Book.Pages.ExpressionsPage.Contents.Description",
            FlowBase = "Foreground.Book.Pages.ExpressionsPage.Contents.Effects",
            FlowMoved = { "Foreground.Book.Pages.ExpressionsPage.Contents.Effects" },
            StatFields = {
                (2, "combat.DecapitationValue"), (3, "combat.GroinshotsValue"), (4, "combat.EnemiesDisarmedValue"),
                (5, "combat.ReversalsValue"), (6, "combat.DamageDealtValue"), (7, "combat.TotalManaSpentValue"),
                (8, "combat.DamageTakenValue"), (9, "combat.DeathsValue"), (11, "combat.ResurrectionPhialsValue"),
                (13, "combat.HitsTakenValue"), (14, "combat.AttacksBlockedValue"), (15, "combat.FlourishesDoneValue"),
                (16, "combat.CoopStrikesValue"),
                (109, "kills.TotalValue"), (110, "kills.BansheesKilledValue"), (111, "kills.BalverinesKilledValue"),
                (112, "kills.BanditsKilledValue"), (113, "kills.BeetlesKilledValue"), (114, "kills.TrollsKilledValue"),
                (115, "kills.ShardsKilledValue"), (116, "kills.ShadowsKilledValue"), (117, "kills.HollowmenKilledValue"),
                (118, "kills.GuardsKilledValue"), (119, "kills.LucienGuardsKilledValue"), (120, "kills.LucienSoldiersKilledValue"),
                (121, "kills.HobbesKilledValue"), (122, "kills.VillagersKilledValue"), (123, "kills.HighwayMenKilledValue"),
                (17, "money.MoneyPropertiesOwnedValue"), (18, "money.MoneyEarnedValue"), (19, "money.MoneySpentValue"),
                (20, "money.MoneyRightNowValue"), (22, "money.MoneyMadeMageDiceValue"), (23, "money.MoneyMadeBartendingValue"),
                (24, "money.MoneyMadeWoodchoppingValue"), (25, "money.MoneyMadeBlacksmithingValue"), (27, "money.MoneyMadeKeystoneValue"),
                (28, "money.MoneyMadeWizardsTowerValue"), (29, "money.MoneyMadeRealEstateValue"), (30, "money.MoneyMadeAssasinationsValue"),
                (31, "money.MoneyMadeBountyHuntsValue"), (32, "money.MoneyMadeSlaveryValue"),
                (33, "adventure.TotalRenownValue"), (106, "adventure.MostTrophyRenownValue"), (35, "adventure.GoldDonatedToTempleValue"),
                (36, "adventure.PeopleSacrificedToEvilValue"), (37, "adventure.AssassinationsCompletedValue"), (38, "adventure.BountiesCollectedValue"),
                (39, "adventure.SlavesRescuedValue"), (40, "adventure.PeoplePutIntoSlaveryValue"), (41, "adventure.MostGoodPointsValue"),
                (42, "adventure.MostEvilPointsValue"), (43, "adventure.MostNobilityPointsValue"), (44, "adventure.MostCorruptionPointsValue"),
                (45, "adventure.TotalExpEarnedValue"), (46, "adventure.TotalStrengthExpEarnedValue"), (47, "adventure.TotalSkillExpEarnedValue"),
                (48, "adventure.TotalWillExpEarnedValue"), (49, "adventure.TotalGenearalExpEarnedValue"),
                (50, "games.TopScoreWestcliffShootingValue"), (96, "games.BiggestWinMageDiceValue"), (97, "games.BiggestWinKeystoneValue"),
                (98, "games.BiggestWinWizardsTowerValue"), (83, "games.BestFullCrucibleTimeValue"),
                (54, "relationships.NumPeopleFallenInLoveWithYouValue"), (55, "relationships.TimesMarriedValue"), (56, "relationships.TimesDivorcedValue"),
                (57, "relationships.TimesWidowedValue"), (58, "relationships.NumChildrenValue"), (59, "relationships.MostLoveEarnedValue"),
                (60, "relationships.MostHumourEarnedValue"), (61, "relationships.MostFearEarnedValue"), (62, "relationships.MostHateEarnedValue"),
                (63, "relationships.TimesMaritalSexValue"), (64, "relationships.TimesExtraMaritalSexValue"), (65, "relationships.TimesPaidForSexValue"),
                (66, "relationships.NumNpcRewardsCollectedValue"), (67, "relationships.MostCoopExpressionBonusesValue"),
                (69, "crime.NumCrimesCommitedValue"), (70, "crime.CrimeFinesLeviedValue"), (71, "crime.CrimeFinesPaidValue"),
                (72, "crime.CrimeFinesPaidCommunityServiceValue"),
                (74, "other.TotalFoodDrinkConsumedValue"), (75, "other.TotalAlcoholConsumedValue"), (76, "other.TotalPotionsConsumedValue"),
                (77, "other.AmountOfTimeDrunkValue"), (78, "other.TotalVomitsValue"), (79, "other.TotalDistanceTraveledValue"),
                (80, "other.NumChickensKickedValue"), (81, "other.FurthestChickenKickValue"), (0, "other.ExpressionsValue"),
                (84, "other.STDsValue"), (1, "other.TimePlayedValue")
            },
            Presentation = "logbookscreen", ChromeUnits = { "Foreground" }, OwnedElsewhere = { "ExpandableMenu.Buttons", "MenuHighlight" },
            PageRootUnit = "Pages", BackdropUnit = "background_yellow"
        });

        // The options book has four pages, commits on highlight and turns off the bottom-end fade.
        // It is the only screen that sets PageElement, pointing at the expandable menu, and
        // PageSlide, set to 2.
        AddScreen(screens, new() {
            ScreenId = 18, Name = "options", OwnsList = true, CommitsByHighlight = true,
            Pages = { "Foreground.Book.Pages.Page1", "Foreground.Book.Pages.Page2", "Foreground.Book.Pages.Page3", "Foreground.Book.Pages.Page4" },
            Provider = "options", FadesBottomEnd = false, Presentation = "optionsscreen", ChromeUnits = { "Foreground" },
            OwnedElsewhere = { "ExpandableMenu.Buttons", "MenuHighlight" }, PageRootUnit = "Pages", BackdropUnit = "background_purple",
            PageStackAt = Vector3.Zero, PageElement = "Foreground.ExpandableMenu", PageSlide = 2
        });

        // The crime book has three pages, each with its own text region, mask and scrollbar,
        // listed in page order in the three pipe lists.
        AddScreen(screens, new() {
            ScreenId = 21, Name = "crime", OwnsList = true,
            Pages = { "Foreground.Book.Pages.Page1", "Foreground.Book.Pages.Page2", "Foreground.Book.Pages.Page3" },
            Provider = "crime", Presentation = "crimescreen", ChromeUnits = { "Foreground" },
            OwnedElsewhere = { "ExpandableMenu.Buttons", "MenuHighlight" }, PageRootUnit = "Pages", BackdropUnit = "background_grey",
            ScrollContent = "Foreground.Book.Pages.Page1.Contents.Text|Foreground.Book.Pages.Page2.Contents.Text|Foreground.Book.Pages.Page3.Contents.Text",
            ScrollMask = "Mask|Mask|Mask",
            ScrollBar = "Foreground.Book.Pages.Page1.Contents.Scrollbar|Foreground.Book.Pages.Page2.Contents.Scrollbar|Foreground.Book.Pages.Page3.Contents.Scrollbar"
        });

        // The scrollbar list ends in an empty segment. There are two content regions and two
        // masks, but only the first region names a scrollbar, and the Page3 group has an empty
        // path in that slot.
        AddScreen(screens, new() {
            ScreenId = 22, Name = "shop", OwnsList = true,
            Pages = { "Foreground.Book.Pages.Page1", "Foreground.Book.Pages.Page2", "Foreground.Book.Pages.Page3" },
            PageStackAt = Vector3.Zero, MenuScript = "ShopMenu", Provider = "item-book", Presentation = "shopscreen",
            ChromeUnits = { "Foreground" }, OwnedElsewhere = { "ExpandableMenu.Buttons", "MenuHighlight" },
            PageRootUnit = "Pages", BackdropUnit = "background_green",
            ScrollContent = "Foreground.Book.Pages.Page2.Contents.Text.Group|Foreground.Book.Pages.Page3.Contents.Group",
            ScrollMask = "Mask|Mask", ScrollBar = "Foreground.Book.Pages.Page2.Contents.Scrollbar|",
            PreviewAnchor = "Foreground.Book.Pages.Page1.Contents.ModelHider.model_proxy.model"
        });

        // Six map ground units precede Foreground in the chrome list, and StateWideLayouts later
        // lists the same six as WideGround. No backdrop unit is set. The first and last scroll
        // regions both use the MaskPage2 mask. FlowTailAnchor and FlowTailMoved add a second group
        // of moved elements, anchored on GargoylesDestroyedAmount, after the main FlowMoved list.
        AddScreen(screens, new() {
            ScreenId = 23, Name = "worldmap", OwnsList = true,
            Pages = { "Foreground.Book.Pages.Page1", "Foreground.Book.Pages.Page2" },
            PageStackAt = Vector3.Zero, Provider = "worldmap", Presentation = "worldmapscreen",
            ChromeUnits = { "WorldMap_Spring_A", "WorldMap_Spring_B", "WorldMap_Spring_C", "WorldMap_Spring_D", "WorldMap_Spring_C2", "WorldMap_Spring_A2", "Foreground" },
            OwnedElsewhere = { "ExpandableMenu.Buttons", "MenuHighlight" }, PageRootUnit = "Pages",
            ScrollContent = "Foreground.Book.Pages.Page1.Contents.Text|Foreground.Book.Pages.QuestsPage.Contents.Description|Foreground.Book.Pages.FamilyPage.Contents.Group|Foreground.Book.Pages.Page2.Contents.Legend|Foreground.Book.Pages.SalesPage.Contents.Description",
            ScrollMask = "MaskPage2|MaskQuests|MaskFamily|MaskPage3|MaskPage2",
            ScrollBar = "Foreground.Book.Pages.Page1.Contents.Scrollbar|Foreground.Book.Pages.QuestsPage.Contents.Scrollbar|Foreground.Book.Pages.FamilyPage.Contents.Scrollbar|Foreground.Book.Pages.Page2.Contents.Scrollbar|Foreground.Book.Pages.SalesPage.Contents.Scrollbar",
            FlowMeasured = "Foreground.Book.Pages.Page1.Contents.Text.MerchantsList",
            FlowBase = "Foreground.Book.Pages.Page1.Contents.Text.MerchantListBase",
            FlowMoved = {
                "Foreground.Book.Pages.Page1.Contents.Text.OwnedAmount",
                "Foreground.Book.Pages.Page1.Contents.Text.BuildingsOwned",
                "Foreground.Book.Pages.Page1.Contents.Text.ChestAmount",
                "Foreground.Book.Pages.Page1.Contents.Text.ChestsOpened",
                "Foreground.Book.Pages.Page1.Contents.Text.DigspotAmount",
                "Foreground.Book.Pages.Page1.Contents.Text.DigspotsDug",
                "Foreground.Book.Pages.Page1.Contents.Text.Lines.line10",
                "Foreground.Book.Pages.Page1.Contents.Text.Lines.line11",
                "Foreground.Book.Pages.Page1.Contents.Text.DivespotsSearchedAmount",
                "Foreground.Book.Pages.Page1.Contents.Text.DivespotsSearched",
                "Foreground.Book.Pages.Page1.Contents.Text.GargoylesDestroyedAmount",
                "Foreground.Book.Pages.Page1.Contents.Text.GargoylesDestroyed",
                "Foreground.Book.Pages.Page1.Contents.Text.Lines.line12",
                "Foreground.Book.Pages.Page1.Contents.Text.Lines.line13",
                "Foreground.Book.Pages.Page1.Contents.Text.Lines.line14"
            },
            FlowTailAnchor = "Foreground.Book.Pages.Page1.Contents.Text.GargoylesDestroyedAmount",
            FlowTailMoved = { "Foreground.Book.Pages.Page1.Contents.Text.SilverKeysFoundAmount", "Foreground.Book.Pages.Page1.Contents.Text.SilverKeysFound" }
        });

        // Two pages and two scroll regions with masks and scrollbars in order. Real estate is the
        // only screen that sets FadesTopEnd to false; options turns off the bottom end instead.
        AddScreen(screens, new() {
            ScreenId = 28, Name = "realestate", Presentation = "realestatescreen",
            Pages = { "Foreground.Book.Pages.Page1", "Foreground.Book.Pages.Page2" },
            Provider = "realestate", OwnsList = true, FadesTopEnd = false, ChromeUnits = { "Foreground" },
            OwnedElsewhere = { "ExpandableMenu.Buttons", "MenuHighlight" }, PageRootUnit = "Pages", BackdropUnit = "background_grey",
            ScrollContent = "Foreground.Book.Pages.Page1.Group|Foreground.Book.Pages.Page2.Contents.Group",
            ScrollMask = "Mask|Mask",
            ScrollBar = "Foreground.Book.Pages.Page1.Contents.Scrollbar|Foreground.Book.Pages.Page2.Contents.Scrollbar"
        });

        // A minimal screen with one chrome unit and no provider, pages or rest settings.
        AddScreen(screens, new() { ScreenId = 1, Name = "photomode", Presentation = "photomodescreen", ChromeUnits = { "PhotoMode" } });
        // Has only an id, a name and a presentation.
        AddScreen(screens, new() { ScreenId = 2, Name = "spellwheel", Presentation = "spellsmenu" });

        // Sets RestFromFile, a preview anchor and a provider but no pages or page root. Its wide
        // layout is set separately in StateWideLayouts, with left, right and stretch lists instead
        // of the ExpandableMenu pattern the books use.
        AddScreen(screens, new() {
            ScreenId = 24, Name = "coop", Presentation = "coopscreen",
            ChromeUnits = { "LeftPage", "RightPage", "LeftFrame2", "RightFrame2", "LeftBackground", "RightBackground", "Connecting", "menu", "loadgame" },
            PreviewAnchor = "RightPage.model_proxy.model", RestFromFile = true, Provider = "coop"
        });

        // A pop-up that takes input once revealed. RevealedAccept is the command the accept button
        // sends, here box:dismiss, and no back command is set.
        AddScreen(screens, new() {
            ScreenId = 5, Name = "questrepeatable", Presentation = "questrepeatable", OwnsRevealedInput = true, RevealedAccept = "box:dismiss",
            ChromeUnits = { "PaperBackground", "Buttons", "Stars", "DetailsGroup", "QuestTitle", "QuestDescription", "QuestDescription2", "RiskLevel", "Remember", "Condition1", "Condition2" },
            Provider = "questbox", RestFromFile = true
        });

        // The only revealed-input screen that maps both an accept command and a back command. It
        // also sets no chrome, provider or RestFromFile.
        AddScreen(screens, new() {
            ScreenId = 29, Name = "creditsscreen", Presentation = "creditsscreen", OwnsRevealedInput = true,
            RevealedAccept = "screen:select", RevealedBack = "screen:back"
        });

        // An info card with paper chrome, its own provider and its rest state read from file, but
        // no revealed input.
        AddScreen(screens, new() {
            ScreenId = 7, Name = "displaybox", Presentation = "displaybox", ChromeUnits = { "Paper" }, Provider = "infocard", RestFromFile = true
        });

        // Accept confirms through minigame:confirm. The chrome lists the paper box, button and
        // amount units.
        AddScreen(screens, new() {
            ScreenId = 11, Name = "minigamecompleted", Presentation = "minigamecompleted", OwnsRevealedInput = true, RevealedAccept = "minigame:confirm",
            ChromeUnits = { "paperbox", "Select", "Motif", "Amounts", "Title" }, Provider = "minigame", RestFromFile = true
        });

        // Accept sends screen:dismiss. Unlike screens 5, 7, 10 and 11, no provider is set here.
        AddScreen(screens, new() {
            ScreenId = 12, Name = "questcompletion", Presentation = "questcompletion", OwnsRevealedInput = true, RevealedAccept = "screen:dismiss",
            ChromeUnits = { "Component", "frame2", "leaf", "Bullet1", "Bullet2", "Buttons", "Image", "QuestTitle", "QuestDescription", "Reward", "RenownPoints", "Points" },
            RestFromFile = true
        });

        // Only a back command, screen:back, is mapped. The whole layout sits under the single
        // "elements" chrome unit.
        AddScreen(screens, new() {
            ScreenId = 10, Name = "query", Presentation = "queryscreen", OwnsRevealedInput = true, RevealedBack = "screen:back",
            ChromeUnits = { "elements" }, Provider = "querycard", RestFromFile = true
        });

        // Besides the menu buttons and highlight, the front end lists the choosecard, loadgame and
        // dialog units as owned elsewhere. Its wide layout is assigned separately in
        // StateWideLayouts.
        AddScreen(screens, new() {
            ScreenId = 1010, Name = "frontend", Presentation = "frontendmainmenu",
            ChromeUnits = { "Foreground", "LiveCountdown", "LoadingAnimation" }, RestFromFile = true, PageRootUnit = "Pages",
            OwnedElsewhere = { "ExpandableMenu.Buttons", "MenuHighlight", "choosecard", "loadgame", "dialog" }
        });

        // The title screen with four chrome units. Only the dialog unit is owned elsewhere.
        AddScreen(screens, new() {
            ScreenId = 1011, Name = "title", Presentation = "frontendstartupscreen", RestFromFile = true,
            ChromeUnits = { "logo", "White", "PressStart", "Legal" }, OwnedElsewhere = { "dialog" }
        });

        // The scrolling backdrop uses Scrolling as both its chrome and its page root.
        // StateWideLayouts also lists Scrolling as its wide ground.
        AddScreen(screens, new() {
            ScreenId = 1012, Name = "backdrop", Presentation = "scrollingbackground", ChromeUnits = { "Scrolling" },
            RestFromFile = true, PageRootUnit = "Scrolling"
        });

        // the launcher's own books reuse the logbook layout
        foreach (var (id, name, provider) in new (uint, string, string)[] {
            (1014, "multiplayer", "multiplayer"), (1015, "mods", "multiplayer"), (1016, "hostbox", "hostbox")
        }) {
            // Three launcher books built from one tuple list. Each reuses the logbook presentation
            // and its single ExpressionsPage scroll region, and the mods book shares the
            // multiplayer provider. StateRestStates does not list these ids, so RestFromFile is
            // not set for them here.
            AddScreen(screens, new() {
                ScreenId = id, Name = name, OwnsList = true, Provider = provider, Presentation = "logbookscreen",
                ChromeUnits = { "Foreground" }, OwnedElsewhere = { "ExpandableMenu.Buttons", "MenuHighlight" },
                PageRootUnit = "Pages", BackdropUnit = "background_yellow",
                ScrollContent = "Foreground.Book.Pages.ExpressionsPage.Contents", ScrollMask = "Mask",
                ScrollBar = "Foreground.Book.Pages.ExpressionsPage.Scrollbar"
            });
        }

        // The same logbook layout as the launcher books, plus Menu "achievements-root". The pause
        // menu's Achievements row opens this id.
        AddScreen(screens, new() {
            ScreenId = 1013, Name = "achievements", OwnsList = true, Provider = "achievements", Presentation = "logbookscreen",
            Menu = "achievements-root", ChromeUnits = { "Foreground" }, OwnedElsewhere = { "ExpandableMenu.Buttons", "MenuHighlight" },
            PageRootUnit = "Pages", BackdropUnit = "background_yellow",
            ScrollContent = "Foreground.Book.Pages.ExpressionsPage.Contents", ScrollMask = "Mask",
            ScrollBar = "Foreground.Book.Pages.ExpressionsPage.Scrollbar"
        });

        // Has both a presentation and a box presentation. Every BoxPaths key maps to an identical
        // path, and trailing slashes, as in "Buttons/Buttons/", are part of both the keys and the
        // values.
        AddScreen(screens, new() {
            ScreenId = 8, Name = "receiveitems", Presentation = "receiveitemsscreen", PreviewAnchor = "Foreground.SpinningCube.Cube",
            BoxPresentation = "receiveitemsscreen", BoxUnits = { "Foreground", "CardBack" },
            BoxPaths = {
                ["NameAndIcon"] = "NameAndIcon", ["Title"] = "Title", ["Text"] = "Text", ["IconGraphic"] = "IconGraphic",
                ["Buttons"] = "Buttons", ["Mask"] = "Mask", ["NameAndIcon/IconGraphic"] = "NameAndIcon/IconGraphic",
                ["NameAndIcon/Title"] = "NameAndIcon/Title", ["NameAndIcon/Text"] = "NameAndIcon/Text",
                ["Buttons/Buttons/"] = "Buttons/Buttons/", ["PaperBackground"] = "PaperBackground", ["Group"] = "Group",
                ["Scrollbar/UpArrow"] = "Scrollbar/UpArrow", ["Scrollbar/DownArrow"] = "Scrollbar/DownArrow",
                ["Scrollbar/Icon"] = "Scrollbar/Icon"
            }
        });

        // A box-only screen: BoxPresentation is set but Presentation is not. Its paths cover the
        // message box and its action and text children.
        AddScreen(screens, new() {
            ScreenId = 1020, Name = "messagebox", BoxPresentation = "messageboxmulti", BoxUnits = { "Background", "paper" },
            BoxPaths = {
                ["MessageBox"] = "MessageBox", ["paperbox"] = "paperbox", ["MessageText"] = "MessageText",
                ["MessageBox/Action"] = "MessageBox/Action", ["MessageBox/MessageText"] = "MessageBox/MessageText"
            }
        });

        // The query box maps each choice and button element to itself, including the reload and
        // equip-and-continue variants.
        AddScreen(screens, new() {
            ScreenId = 1021, Name = "querybox", BoxPresentation = "querybox", BoxUnits = { "QueryBox", "Background", "Paper" },
            BoxPaths = {
                ["Choices"] = "Choices", ["Affirmative"] = "Affirmative", ["Negative"] = "Negative", ["XAChoices"] = "XAChoices",
                ["EquipAndContinue"] = "EquipAndContinue", ["Continue"] = "Continue", ["ReloadChoices"] = "ReloadChoices",
                ["Reload"] = "Reload", ["Cancel"] = "Cancel", ["Text"] = "Text"
            }
        });

        // The numeric adjuster box includes the price widget's text and arrows, with the arrows
        // path ending in a slash.
        AddScreen(screens, new() {
            ScreenId = 1022, Name = "numericbox", BoxPresentation = "numericadjusterbox", BoxUnits = { "QueryBox", "Background", "Paper" },
            BoxPaths = {
                ["Text"] = "Text", ["PriceWidget"] = "PriceWidget", ["Arrows"] = "Arrows", ["up"] = "up", ["down"] = "down",
                ["PriceWidget/Text"] = "PriceWidget/Text", ["PriceWidget/Arrows/"] = "PriceWidget/Arrows/"
            }
        });

        // The menu box lists both "GamerTag" and "gamertag" as separate keys, since the keys are
        // distinct strings.
        AddScreen(screens, new() {
            ScreenId = 1023, Name = "menubox", BoxPresentation = "menubox", BoxUnits = { "Group" },
            BoxPaths = {
                ["Choices"] = "Choices", ["Title"] = "Title", ["Multiplayer_Button"] = "Multiplayer_Button", ["Choice1"] = "Choice1",
                ["Frame"] = "Frame", ["OK/CANCEL"] = "OK/CANCEL", ["Negative"] = "Negative", ["GamerTag"] = "GamerTag",
                ["gamertag"] = "gamertag", ["Choices/Multiplayer_Button"] = "Choices/Multiplayer_Button",
                ["Choice1/Frame/Choice1"] = "Choice1/Frame/Choice1", ["Choice1/Choice1"] = "Choice1/Choice1",
                ["Choice1/RimSelect"] = "Choice1/RimSelect", ["OK/CANCEL/Negative"] = "OK/CANCEL/Negative"
            }
        });
    }

    /// <summary>
    /// Builds a pause tab as the host's own view sees it: a PauseTab command with the tab number,
    /// Source "spawn" and event type 300. Tab("Items", tag, 4, "!player-two") gives command
    /// "PauseTab:4". An empty when leaves the row unconditional, as the Options tab uses. The
    /// method is internal, so other code in the assembly can build the same row.
    /// </summary>
    internal static Engine_UiMenuEntry Tab(string name, string tag, uint tab, string when = "") => new() {
        Name = name, Tag = tag, When = when, Command = $"PauseTab:{tab}", Source = "spawn", EventType = 300
    };

    // Pause tabs for player two: the same command without the spawned page.
    private static Engine_UiMenuEntry HostTab(string name, string tag, uint tab, string when = "") => new() {
        Name = name, Tag = tag, When = when, Command = $"PauseTab:{tab}", HostOnly = true
    };

    /// <summary>
    /// Stores each template under its own ScreenId through the indexer, so registering the same id
    /// twice keeps the later template instead of throwing.
    /// </summary>
    private static void AddScreen(Dictionary<uint, Engine_UiScreenTemplate> screens, Engine_UiScreenTemplate template) =>
        screens[template.ScreenId] = template;

    /// <summary>
    /// Sets rest state for the book screens. Each screen listed for the key light is marked to take
    /// its rest state from file, and a few screens get extra element poses and opacities. Every
    /// lookup is guarded, so an id with no screen is skipped silently.
    /// </summary>
    private static void StateRestStates(Dictionary<uint, Engine_UiScreenTemplate> screens) {
        // the expandable menu's key light at its rest pose
        foreach (var id in new uint[] { 0, 14, 15, 16, 17, 18, 21, 22, 23, 25, 26, 27, 28 }) {
            // Each listed screen gets RestFromFile and the same key light pose: six slots, with
            // only the first given (22) and the other five null. The interpolation only joins
            // constants and yields "Foreground.ExpandableMenu.KeyLight".
            if (screens.TryGetValue(id, out var screen)) {
                screen.RestFromFile = true;
                screen.RestPose[$"{"Foreground"}.{"ExpandableMenu"}.{"KeyLight"}"] = [22, null, null, null, null, null];
            }
        }

        // The items book, screen 15, alone gets a Page1_Background pose of 66 and a hidden
        // ExpandableMenu title, along with the hidden dye swatch the other item books get.
        if (screens.TryGetValue(15, out var itembook)) {
            itembook.RestPose[$"{"Foreground"}.{"Book"}.{"Pages"}.{"Page1_Background"}"] = [66, null, null, null, null, null];
            foreach (var dimmed in new[] { "Foreground.ExpandableMenu.Title", "Foreground.Book.Pages.Page1.Contents.DyeSwatch" })
                itembook.RestOpacity[dimmed] = 0;
        }

        // The gift, furniture upgrade and decoration books hide the dye swatch at rest. The joined
        // key is "Foreground.Book.Pages.Page1.Contents.DyeSwatch".
        foreach (var id in new uint[] { 25, 26, 27 }) {
            if (screens.TryGetValue(id, out var screen))
                screen.RestOpacity[$"{"Foreground"}.{"Book"}.{"Pages"}.{"Page1"}.{"Contents"}.{"DyeSwatch"}"] = 0;
        }

        // The clothing book poses its TypeSpecific model proxy, the parent of its PreviewAnchor
        // path, with 20 in the first slot, and hides its dye swatch.
        if (screens.TryGetValue(16, out var clothing)) {
            clothing.RestPose["Foreground.Book.Pages.Page1.Contents.TypeSpecific.model_proxy"] = [20, null, null, null, null, null];
            clothing.RestOpacity["Foreground.Book.Pages.Page1.Contents.DyeSwatch"] = 0;
        }

        // The shop hides the same Page1 dye swatch as the item books.
        if (screens.TryGetValue(22, out var shop))
            shop.RestOpacity[$"{"Foreground"}.{"Book"}.{"Pages"}.{"Page1"}.{"Contents"}.{"DyeSwatch"}"] = 0;

        // The world map hides the quests page scrollbar at rest. That scrollbar is the second of
        // the five in its ScrollBar list.
        if (screens.TryGetValue(23, out var worldmap))
            worldmap.RestOpacity[$"{"Foreground"}.{"Book"}.{"Pages"}.{"QuestsPage"}.{"Contents"}.{"Scrollbar"}"] = 0;
    }

    // The pages that show the player's purse.
    private static void StatePurses(Dictionary<uint, Engine_UiScreenTemplate> screens) {
        // Twelve book screens show the purse. The pause screen, id 0, shares their key light pose
        // in StateRestStates but is not in this list, so it gets no purse.
        foreach (var id in new uint[] { 14, 15, 16, 17, 18, 21, 22, 23, 25, 26, 27, 28 }) {
            if (screens.TryGetValue(id, out var screen))
                screen.Purse = true;
        }
    }

    /// <summary>
    /// Assigns the left, right, stretch and ground element lists used for wide layouts. Each
    /// assignment is guarded, so a screen that is not registered is skipped.
    /// </summary>
    private static void StateWideLayouts(Dictionary<uint, Engine_UiScreenTemplate> screens) {
        // Each tuple pairs a screen id with the units for its right side, and every screen in this
        // list gets the ExpandableMenu alone on its left. The pause screen's right side is its
        // frame, pages and tokens rather than a book. The shop adds its front page and both page
        // textures.
        foreach (var (id, book) in new (uint, string[])[] {
            (0, ["Foreground.RightFrame", "Foreground.Pages", "Foreground.ReusableTokens"]),
            (14, ["Foreground.Book"]), (15, ["Foreground.Book"]), (16, ["Foreground.Book"]),
            (25, ["Foreground.Book"]), (26, ["Foreground.Book"]), (27, ["Foreground.Book"]),
            (17, ["Foreground.Book", "Foreground.Mask"]), (18, ["Foreground.Book"]), (21, ["Foreground.Book"]),
            (22, ["Foreground.Book", "Foreground.FrontPage", "Foreground.PageTextureFar", "Foreground.PageTextureNear"]), (23, ["Foreground.Book"]),
            (28, ["Foreground.Book"]), (1014, ["Foreground.Book", "Foreground.Mask"]), (1015, ["Foreground.Book", "Foreground.Mask"]),
            (1016, ["Foreground.Book", "Foreground.Mask"]), (1013, ["Foreground.Book", "Foreground.Mask"])
        }) {
            if (screens.TryGetValue(id, out var screen)) {
                screen.WideLeft = ["Foreground.ExpandableMenu"];
                // The spread copies the tuple's array into a new collection, so a screen does not
                // hold the very array written in the tuple list.
                screen.WideRight = [.. book];
            }
        }

        // The front end uses the same left and right split as the books but is handled separately,
        // after the loop.
        if (screens.TryGetValue(1010, out var frontend)) {
            frontend.WideLeft = ["Foreground.ExpandableMenu"];
            frontend.WideRight = ["Foreground.Book"];
        }

        // The scrolling backdrop has only a ground list, with no left or right side.
        if (screens.TryGetValue(1012, out var backdrop))
            backdrop.WideGround = ["Scrolling"];

        // Co-op splits its own page and frame units into left and right, and stretches the two
        // background page textures instead of using the ExpandableMenu layout.
        if (screens.TryGetValue(24, out var coop)) {
            coop.WideLeft = ["Foreground.LeftPage", "Foreground.LeftFrame2"];
            coop.WideRight = ["Foreground.RightPage", "Foreground.RightFrame2"];
            coop.WideStretch = ["Foreground.LeftBackground.PageTexture", "Foreground.RightBackground.PageTexture"];
        }

        // The world map already received its left and right lists in the loop above. This adds the
        // six ground units it also carries as chrome.
        if (screens.TryGetValue(23, out var worldmap))
            worldmap.WideGround = ["WorldMap_Spring_A", "WorldMap_Spring_B", "WorldMap_Spring_C", "WorldMap_Spring_D", "WorldMap_Spring_C2", "WorldMap_Spring_A2"];
    }

    // The templates the game ships with, applied over the population tables.
    private const string Text = """
{
  "menus": {
    "OptionsMenu": {
      "highlight": "",
      "title": "",
      "source": "",
      "rowCommand": "",
      "entries": [
        {
          "name": "Game",
          "tag": "GUI_SCREEN_OPTIONS_GAME",
          "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_logbook.tga",
          "eventType": 70
        },
        {
          "name": "VideoSettings",
          "tag": "GUI_SCREEN_OPTIONS_VIDEO",
          "hostOnly": true,
          "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_logbook.tga",
          "counted": false,
          "children": [
            {
              "name": "Video",
              "tag": "GUI_SCREEN_OPTIONS_GAMMA",
              "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_logbook.tga",
              "eventType": 72
            },
            {
              "name": "DynamicSkyAndWeather",
              "tag": "Dynamic Sky and Weather",
              "command": "options:weather",
              "hostOnly": true,
              "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_logbook.tga",
              "counted": false
            }
          ]
        },
        {
          "name": "ModSettings",
          "tag": "Mods",
          "source": "mod-settings",
          "hostOnly": true,
          "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_logbook.tga",
          "counted": false
        },
        {
          "name": "ControlsSettings",
          "tag": "GUI_SCREEN_OPTIONS_CONTROLS",
          "hostOnly": true,
          "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_logbook.tga",
          "counted": false,
          "children": [
            {
              "name": "Controls",
              "tag": "GUI_SCREEN_OPTIONS_CONTROLS",
              "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_logbook.tga",
              "eventType": 71
            },
            {
              "name": "ControllerVibration",
              "tag": "Controller Vibration",
              "command": "options:vibration",
              "hostOnly": true,
              "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_logbook.tga",
              "counted": false
            },
            {
              "name": "ControllerAndKeyboard",
              "tag": "Controller and Keyboard",
              "command": "options:input",
              "hostOnly": true,
              "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_logbook.tga",
              "counted": false
            }
          ]
        },
        {
          "name": "Audio",
          "tag": "GUI_SCREEN_OPTIONS_AUDIO",
          "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_logbook.tga",
          "eventType": 73
        }
      ]
    },
    "LogbookMenu": {
      "highlight": "",
      "title": "",
      "source": "",
      "rowCommand": "",
      "entries": [
        {
          "name": "Personality",
          "tag": "GUI_SCREEN_LOGBOOK_PERSONALITY",
          "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
          "eventType": 301,
          "children": [
            {
              "name": "Alignment",
              "tag": "GUI_SCREEN_LOGBOOK_ALIGNMENT",
              "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
              "eventType": 64
            },
            {
              "name": "Renown",
              "tag": "GUI_SCREEN_LOGBOOK_RENOWN",
              "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
              "eventType": 65
            },
            {
              "name": "Attractiveness",
              "tag": "GUI_SCREEN_LOGBOOK_ATTRACTIVENESS",
              "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
              "eventType": 66
            },
            {
              "name": "Stats",
              "tag": "GUI_SCREEN_LOGBOOK_STATS",
              "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
              "eventType": 67
            },
            {
              "name": "Dog",
              "tag": "GUI_SCREEN_LOGBOOK_DOG",
              "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
              "eventType": 68
            }
          ]
        },
        {
          "name": "Expressions",
          "tag": "GUI_SCREEN_LOGBOOK_EXPRESSIONS",
          "source": "capture:Expressions",
          "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
          "eventType": 301
        },
        {
          "name": "CompletedQuests",
          "tag": "GUI_SCREEN_LOGBOOK_COMPLETED_QUESTS",
          "source": "capture:CompletedQuests",
          "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
          "eventType": 301
        },
        {
          "name": "Achievements",
          "tag": "GUI_SCREEN_LOGBOOK_ACHIEVEMENTS",
          "drop": true,
          "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
          "eventType": 150
        },
        {
          "name": "Help",
          "tag": "GUI_SCREEN_LOGBOOK_HELP",
          "source": "capture:Help",
          "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
          "eventType": 301
        }
      ]
    },
    "AugmentMenu": {
      "highlight": "",
      "title": "GUI_SCREEN_TITLE_AUGMENT",
      "source": "inventory:augment",
      "rowCommand": "",
      "entries": []
    },
    "AugmentRemoveMenu": {
      "highlight": "",
      "title": "GUI_SCREEN_AUGMENT_REMOVAL_TITLE",
      "source": "inventory:augmentremove",
      "rowCommand": "",
      "entries": []
    },
    "DyeMenu": {
      "highlight": "",
      "title": "",
      "source": "",
      "rowCommand": "",
      "entries": [
        {
          "name": "Hats",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_HATS",
          "source": "inventory:dye:17",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Coats",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_COATS",
          "source": "inventory:dye:18",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Shirts",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_SHIRTS",
          "source": "inventory:dye:19",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Gloves",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_GLOVES",
          "source": "inventory:dye:20",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Pants",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_PANTS",
          "source": "inventory:dye:21",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Shoes",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_SHOES",
          "source": "inventory:dye:22",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Accessories",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_MASKS",
          "source": "inventory:dye:23,24",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Dye Hero Hair",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_DYE_HERO_HAIR",
          "source": "inventory:dye:9,10,11",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        }
      ]
    },
    "AbilitiesMenu": {
      "highlight": "",
      "title": "",
      "source": "",
      "rowCommand": "",
      "entries": [
        {
          "name": "Strength",
          "tag": "GUI_SCREEN_ABILITIES_LEARN_STRENGTH",
          "source": "abilities:Strength",
          "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_strength.tga",
          "eventType": 301
        },
        {
          "name": "Skill",
          "tag": "GUI_SCREEN_ABILITIES_LEARN_SKILL",
          "source": "abilities:Skill",
          "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_strength.tga",
          "eventType": 301
        },
        {
          "name": "Will",
          "tag": "GUI_SCREEN_ABILITIES_LEARN_WILL",
          "source": "abilities:Will",
          "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_strength.tga",
          "eventType": 301
        },
        {
          "name": "SpellAssigning",
          "tag": "GUI_SCREEN_ABILITIES_SPELL_ASSIGNER",
          "icon": "Art\\GUI\\WheelIcons\\Abilities\\icon_strength.tga",
          "eventType": 23
        }
      ]
    },
    "EquipmentMenu": {
      "highlight": "",
      "title": "",
      "source": "",
      "rowCommand": "",
      "entries": [
        {
          "name": "Suits",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_SUITS",
          "source": "inventory:wear:25",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301,
          "counted": false
        },
        {
          "name": "Hats",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_HATS",
          "source": "inventory:wear:17",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Coats",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_COATS",
          "source": "inventory:wear:18",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Shirts",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_SHIRTS",
          "source": "inventory:wear:19",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Gloves",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_GLOVES",
          "source": "inventory:wear:20",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Pants",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_PANTS",
          "source": "inventory:wear:21",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Shoes",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_SHOES",
          "source": "inventory:wear:22",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Accessories",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_MASKS",
          "source": "inventory:wear:23,24",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        }
      ]
    },
    "GiftGivingMenu": {
      "highlight": "",
      "title": "",
      "source": "inventory:gift:",
      "rowCommand": "",
      "entries": [
        {
          "name": "Gold",
          "tag": "GUI_SCREEN_GIFT_GOLD",
          "when": "has-gold",
          "icon": "Art\\GUI\\WheelIcons\\icon_gold_coin.tga",
          "eventType": 7
        }
      ]
    },
    "ShopMenu": {
      "highlight": "",
      "title": "",
      "source": "",
      "rowCommand": "",
      "entries": [
        {
          "name": "BuyItems",
          "tag": "GUI_SCREEN_SHOP_BUY_ITEMS",
          "source": "shop:BuyItems",
          "icon": "Art\\GUI\\WheelIcons\\icon_items.tga",
          "eventType": 301
        },
        {
          "name": "SellItems",
          "tag": "GUI_SCREEN_SHOP_SELL_ITEMS",
          "source": "shop:SellItems",
          "icon": "Art\\GUI\\WheelIcons\\icon_items.tga",
          "eventType": 301
        },
        {
          "name": "BuyWeapons",
          "tag": "GUI_SCREEN_SHOP_BUY_WEAPONS",
          "source": "shop:BuyWeapons",
          "icon": "Art\\GUI\\WheelIcons\\icon_items.tga",
          "eventType": 301
        },
        {
          "name": "SellWeapons",
          "tag": "GUI_SCREEN_SHOP_SELL_WEAPONS",
          "source": "shop:SellWeapons",
          "icon": "Art\\GUI\\WheelIcons\\icon_items.tga",
          "eventType": 301
        },
        {
          "name": "BuyClothing",
          "tag": "GUI_SCREEN_SHOP_BUY_CLOTHING",
          "source": "shop:BuyClothing",
          "icon": "Art\\GUI\\WheelIcons\\icon_items.tga",
          "eventType": 301
        },
        {
          "name": "SellClothing",
          "tag": "GUI_SCREEN_SHOP_SELL_CLOTHING",
          "source": "shop:SellClothing",
          "icon": "Art\\GUI\\WheelIcons\\icon_items.tga",
          "eventType": 301
        }
      ]
    },
    "WorldMapMenu": {
      "highlight": "",
      "title": "",
      "source": "",
      "rowCommand": "",
      "entries": [
        {
          "name": "Quests",
          "tag": "GUI_SCREEN_WORLD_MAP_QUESTS",
          "source": "quests",
          "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
          "eventType": 301
        },
        {
          "name": "Jobs",
          "tag": "GUI_SCREEN_WORLD_MAP_JOBS",
          "source": "jobs",
          "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
          "eventType": 301
        },
        {
          "name": "Sales",
          "tag": "GUI_SCREEN_WORLD_MAP_SALES",
          "source": "sales",
          "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
          "eventType": 301
        },
        {
          "name": "Family",
          "tag": "GUI_SCREEN_WORLD_MAP_FAMILY",
          "source": "family",
          "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
          "eventType": 301
        },
        {
          "name": "Regions",
          "tag": "GUI_SCREEN_WORLD_MAP_REGIONS",
          "source": "regions",
          "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
          "eventType": 301
        },
        {
          "name": "Properties",
          "tag": "Properties",
          "source": "properties",
          "icon": "Art\\GUI\\WheelIcons\\icon_logbook.tga",
          "eventType": 301
        }
      ]
    },
    "ItemsMenu": {
      "highlight": "",
      "title": "",
      "source": "",
      "rowCommand": "",
      "entries": [
        {
          "name": "KeyItems",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_TOOLS",
          "source": "inventory:use:2,9,10,11,12,13,14,26",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Books",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_BOOKS",
          "source": "inventory:use:16",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Food and Drink",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_FOOD",
          "source": "inventory:use:5",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Potions",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_POTIONS",
          "source": "inventory:use:6",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Gifts",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_GIFTS",
          "source": "inventory:use:3",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Trophies",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_TROPHIES",
          "source": "inventory:use:4",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Augmentations",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_AUGMENTATIONS",
          "source": "inventory:augmentselect:7",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Dyes",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_DYES",
          "source": "inventory:dyeselect:8",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Furniture",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_FURNITURE",
          "source": "inventory:use:15",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        }
      ]
    },
    "WeaponsMenu": {
      "highlight": "",
      "title": "",
      "source": "",
      "rowCommand": "",
      "entries": [
        {
          "name": "Melee",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_MELEE_WEAPONS",
          "source": "weapons:melee",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        },
        {
          "name": "Ranged",
          "tag": "GUI_SCREEN_INVENTORY_CATEGORIES_RANGED_WEAPONS",
          "source": "weapons:ranged",
          "icon": "Art\\GUI\\WheelIcons\\icon_world_map.tga",
          "eventType": 301
        }
      ]
    },
    "pause-root": {
      "highlight": "Map",
      "title": "",
      "source": "",
      "rowCommand": "",
      "entries": [
        {
          "name": "Saving",
          "tag": "GUI_SCREEN_PAUSE_SAVING",
          "when": "!player-two",
          "children": [
            {
              "name": "SaveAndContinue",
              "tag": "GUI_SCREEN_PAUSE_SAVE_AND_CONTINUE",
              "command": "PauseSaving:0"
            },
            {
              "name": "SaveAndQuit",
              "tag": "Save and Quit to Title",
              "command": "PauseSaving:1"
            },
            {
              "name": "SaveAndQuitToDesktop",
              "tag": "Save and Quit to Desktop",
              "command": "PauseQuit:1",
              "hostOnly": true
            },
            {
              "name": "QuitDontSave",
              "tag": "Quit to Title and Don't Save",
              "command": "PauseSaving:2"
            },
            {
              "name": "QuitToDesktopDontSave",
              "tag": "Quit to Desktop and Don't Save",
              "command": "PauseQuit:2",
              "hostOnly": true
            }
          ]
        },
        {
          "name": "Map",
          "tag": "GUI_SCREEN_PAUSE_WORLD_MAP",
          "command": "PauseTab:2",
          "source": "spawn",
          "when": "!player-two",
          "eventType": 300
        },
        {
          "name": "Map",
          "tag": "GUI_SCREEN_PAUSE_WORLD_MAP",
          "command": "PauseTab:2",
          "when": "player-two",
          "hostOnly": true
        },
        {
          "name": "Abilities",
          "tag": "GUI_SCREEN_PAUSE_ABILITIES",
          "command": "PauseTab:3",
          "source": "spawn",
          "when": "!player-two",
          "eventType": 300
        },
        {
          "name": "Abilities",
          "tag": "GUI_SCREEN_PAUSE_ABILITIES",
          "command": "PauseTab:3",
          "when": "player-two",
          "hostOnly": true
        },
        {
          "name": "Items",
          "tag": "GUI_SCREEN_PAUSE_ITEMS",
          "command": "PauseTab:4",
          "source": "spawn",
          "when": "!player-two",
          "eventType": 300
        },
        {
          "name": "Items",
          "tag": "GUI_SCREEN_PAUSE_ITEMS",
          "command": "PauseTab:4",
          "when": "player-two",
          "hostOnly": true
        },
        {
          "name": "Weapons",
          "tag": "GUI_SCREEN_PAUSE_WEAPONS",
          "command": "PauseTab:5",
          "source": "spawn",
          "when": "!player-two",
          "eventType": 300
        },
        {
          "name": "Weapons",
          "tag": "GUI_SCREEN_PAUSE_WEAPONS",
          "command": "PauseTab:5",
          "when": "player-two",
          "hostOnly": true
        },
        {
          "name": "Clothing",
          "tag": "GUI_SCREEN_PAUSE_CLOTHING",
          "command": "PauseTab:6",
          "source": "spawn",
          "when": "!player-two",
          "eventType": 300
        },
        {
          "name": "Clothing",
          "tag": "GUI_SCREEN_PAUSE_CLOTHING",
          "command": "PauseTab:6",
          "when": "player-two",
          "hostOnly": true
        },
        {
          "name": "Logbook",
          "tag": "GUI_SCREEN_PAUSE_LOGBOOK",
          "command": "PauseTab:7",
          "source": "spawn",
          "when": "!player-two",
          "eventType": 300
        },
        {
          "name": "Logbook",
          "tag": "GUI_SCREEN_PAUSE_LOGBOOK",
          "command": "PauseTab:7",
          "when": "player-two",
          "hostOnly": true
        },
        {
          "name": "Achievements",
          "tag": "Achievements",
          "command": "Screen:open:1013",
          "hostOnly": true
        },
        {
          "name": "Multiplayer",
          "tag": "Multiplayer",
          "command": "Screen:open:1014",
          "hostOnly": true
        },
        {
          "name": "Options",
          "tag": "GUI_SCREEN_PAUSE_OPTIONS",
          "command": "PauseTab:8",
          "source": "spawn",
          "eventType": 300
        },
        {
          "name": "Kick",
          "tag": "Kick",
          "when": "!player-two",
          "hostOnly": true,
          "children": [
            {
              "name": "KickConfirm",
              "tag": "Kick the other Hero out of your game (they lose unsaved progress)",
              "command": "PauseCoop:kick",
              "hostOnly": true
            }
          ]
        },
        {
          "name": "HenchmanQuit",
          "tag": "Leave or Quit",
          "when": "player-two",
          "hostOnly": true,
          "children": [
            {
              "name": "LeaveGame",
              "tag": "Leave this co-op game (your Hero is saved)",
              "command": "PauseCoop:leave",
              "hostOnly": true
            },
            {
              "name": "QuitDontSave",
              "tag": "Quit to Title",
              "command": "PauseSaving:2"
            },
            {
              "name": "QuitToDesktopDontSave",
              "tag": "Quit to Desktop",
              "command": "PauseQuit:2",
              "hostOnly": true
            }
          ]
        }
      ]
    },
    "multiplayer-root": {
      "highlight": "",
      "title": "",
      "source": "",
      "rowCommand": "",
      "entries": [
        {
          "name": "Hosting",
          "tag": "My game",
          "source": "hosting",
          "hostOnly": true
        },
        {
          "name": "AddFriend",
          "tag": "Add a friend (paste code)",
          "command": "Net:paste",
          "hostOnly": true
        },
        {
          "name": "MyCode",
          "tag": "My friend code",
          "command": "Net:code",
          "hostOnly": true
        },
        {
          "name": "Friends",
          "tag": "Friends",
          "source": "friends",
          "hostOnly": true
        },
        {
          "name": "Friend Requests",
          "tag": "Friend Requests",
          "source": "requests",
          "hostOnly": true
        },
        {
          "name": "Invitations",
          "tag": "Invitations",
          "source": "invites",
          "hostOnly": true
        },
        {
          "name": "Games",
          "tag": "Games",
          "source": "games",
          "hostOnly": true
        }
      ]
    },
    "mods-root": {
      "highlight": "",
      "title": "Active Mods",
      "source": "mods",
      "rowCommand": "",
      "entries": []
    },
    "hostbox-root": {
      "highlight": "",
      "title": "",
      "source": "",
      "rowCommand": "",
      "entries": [
        {
          "name": "Continue",
          "tag": "Continue",
          "command": "HostBox:accept",
          "hostOnly": true
        },
        {
          "name": "Back",
          "tag": "Back",
          "command": "HostBox:cancel",
          "hostOnly": true
        }
      ]
    },
    "achievements-root": {
      "highlight": "Achievements",
      "title": "",
      "source": "achievements",
      "rowCommand": "",
      "entries": [
        {
          "name": "Achievements",
          "tag": "Achievements",
          "hostOnly": true,
          "eventType": 150
        }
      ]
    },
    "frontend-root": {
      "highlight": "",
      "title": "",
      "source": "",
      "rowCommand": "",
      "entries": [
        {
          "name": "New Game",
          "tag": "GUI_SCREEN_FRONT_END_NEW_GAME",
          "opens": "HeroCard"
        },
        {
          "name": "Load Game",
          "tag": "GUI_SCREEN_FRONT_END_LOAD_GAME"
        },
        {
          "name": "Downloadable Content",
          "tag": "GUI_DOWNLOADABLE_CONTENT",
          "hostOnly": true,
          "children": [
            {
              "name": "Mods",
              "tag": "Active Mods",
              "command": "Net:mods",
              "hostOnly": true
            }
          ]
        },
        {
          "name": "Multiplayer",
          "tag": "Multiplayer",
          "command": "Net:book",
          "hostOnly": true
        },
        {
          "name": "Language",
          "tag": "GUI_SCREEN_FRONT_END_LANGUAGE"
        },
        {
          "name": "Subtitles",
          "tag": "GUI_SCREEN_OPTIONS_SUBTITLES",
          "children": [
            {
              "name": "SubtitlesOn",
              "tag": "GUI_CONTROLS_ON"
            },
            {
              "name": "SubtitlesOff",
              "tag": "GUI_CONTROLS_OFF"
            }
          ]
        },
        {
          "name": "QuitToDesktop",
          "tag": "Quit to Desktop",
          "command": "QuitToDesktop",
          "hostOnly": true
        }
      ]
    }
  },
  "screens": {
    "0": {
      "name": "pause",
      "restFromFile": true,
      "menu": "pause-root",
      "scrollContent": "Foreground.Pages.Contents.MiniMap.Legend",
      "scrollMask": "Mask",
      "scrollBar": "Foreground.Pages.Contents.Scrollbar",
      "flowMeasured": "Foreground.Pages.Contents.MiniMap.Legend.CurrentObjective",
      "flowBase": "Foreground.Pages.Contents.MiniMap.Legend.Fixed",
      "flowMoved": [
        "Foreground.Pages.Contents.MiniMap.Legend.Fixed"
      ],
      "flowWhenDrawn": true,
      "presentation": "pausemainmenu",
      "pageRootUnit": "Pages",
      "backdropUnit": "BackgroundTint",
      "listLift": 0,
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.RightFrame",
        "Foreground.Pages",
        "Foreground.ReusableTokens"
      ],
      "restPose": {
        "Foreground.ExpandableMenu.KeyLight": [
          22
        ]
      }
    },
    "14": {
      "name": "abilities",
      "ownsList": true,
      "restFromFile": true,
      "purse": true,
      "provider": "abilities",
      "hasSpellBlade": true,
      "scrollContent": "Foreground.Book.Pages.Page2.Contents.Text",
      "scrollMask": "Mask",
      "scrollBar": "Foreground.Book.Pages.Page2.Contents.Scrollbar",
      "presentation": "abilitiesscreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_red",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book"
      ],
      "pages": [
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2",
        "Foreground.Book.Pages.Page4"
      ],
      "pageStackAt": [
        0,
        0,
        0
      ],
      "restPose": {
        "Foreground.ExpandableMenu.KeyLight": [
          22
        ]
      }
    },
    "15": {
      "name": "items",
      "ownsList": true,
      "restFromFile": true,
      "purse": true,
      "menuScript": "ItemsMenu",
      "menuScriptByMode": {
        "1": "ItemsMenu",
        "3": "WeaponsMenu"
      },
      "previewAnchor": "Foreground.Book.Pages.Page1.Contents.ModelHider.model_proxy.model",
      "provider": "item-book",
      "scrollContent": "Foreground.Book.Pages.Page2.Contents.ItemDescription",
      "scrollMask": "Mask",
      "scrollBar": "Foreground.Book.Pages.Page2.Contents.Scrollbar",
      "presentation": "giftgivingscreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_green",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book"
      ],
      "pages": [
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2"
      ],
      "pageStackAt": [
        0,
        0,
        0
      ],
      "restPose": {
        "Foreground.ExpandableMenu.KeyLight": [
          22
        ],
        "Foreground.Book.Pages.Page1_Background": [
          66
        ]
      },
      "restOpacity": {
        "Foreground.ExpandableMenu.Title": 0,
        "Foreground.Book.Pages.Page1.Contents.DyeSwatch": 0
      }
    },
    "16": {
      "name": "clothing",
      "ownsList": true,
      "restFromFile": true,
      "purse": true,
      "previewAnchor": "Foreground.Book.Pages.Page1.Contents.TypeSpecific.model_proxy.model",
      "provider": "item-book",
      "scrollContent": "Foreground.Book.Pages.Page2.Contents.ItemDescription",
      "scrollMask": "Mask",
      "scrollBar": "Foreground.Book.Pages.Page2.Contents.Scrollbar",
      "presentation": "equipmentscreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_green",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book"
      ],
      "pages": [
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2"
      ],
      "pageStackAt": [
        0,
        0,
        0
      ],
      "restPose": {
        "Foreground.ExpandableMenu.KeyLight": [
          22
        ],
        "Foreground.Book.Pages.Page1.Contents.TypeSpecific.model_proxy": [
          20
        ]
      },
      "restOpacity": {
        "Foreground.Book.Pages.Page1.Contents.DyeSwatch": 0
      }
    },
    "25": {
      "name": "gift",
      "ownsList": true,
      "restFromFile": true,
      "purse": true,
      "menuScript": "GiftGivingMenu",
      "previewAnchor": "Foreground.Book.Pages.Page1.Contents.ModelHider.model_proxy.model",
      "provider": "item-book",
      "scrollContent": "Foreground.Book.Pages.Page2.Contents.ItemDescription",
      "scrollMask": "Mask",
      "scrollBar": "Foreground.Book.Pages.Page2.Contents.Scrollbar",
      "presentation": "giftgivingscreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_green",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book"
      ],
      "pages": [
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2"
      ],
      "pageStackAt": [
        0,
        0,
        0
      ],
      "restPose": {
        "Foreground.ExpandableMenu.KeyLight": [
          22
        ]
      },
      "restOpacity": {
        "Foreground.Book.Pages.Page1.Contents.DyeSwatch": 0
      }
    },
    "26": {
      "name": "upgradefurniture",
      "ownsList": true,
      "restFromFile": true,
      "purse": true,
      "rowAction": "Furniture:upgrade:{id}",
      "previewAnchor": "Foreground.Book.Pages.Page1.Contents.ModelHider.model_proxy.model",
      "provider": "item-book",
      "presentation": "upgradefurniture",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_grey",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book"
      ],
      "pages": [
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2"
      ],
      "pageStackAt": [
        0,
        0,
        0
      ],
      "restPose": {
        "Foreground.ExpandableMenu.KeyLight": [
          22
        ]
      },
      "restOpacity": {
        "Foreground.Book.Pages.Page1.Contents.DyeSwatch": 0
      }
    },
    "27": {
      "name": "decoration",
      "ownsList": true,
      "restFromFile": true,
      "purse": true,
      "commitsByHighlight": true,
      "previewAnchor": "Foreground.Book.Pages.Page1.Contents.ModelHider.model_proxy.model",
      "provider": "item-book",
      "flipAction": "screen:unlearn",
      "scrollContent": "Foreground.Book.Pages.Page2.Contents.ItemDescription",
      "scrollMask": "Mask",
      "scrollBar": "Foreground.Book.Pages.Page2.Contents.Scrollbar",
      "presentation": "giftgivingscreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_green",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book"
      ],
      "pages": [
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2"
      ],
      "pageStackAt": [
        0,
        0,
        0
      ],
      "restPose": {
        "Foreground.ExpandableMenu.KeyLight": [
          22
        ]
      },
      "restOpacity": {
        "Foreground.Book.Pages.Page1.Contents.DyeSwatch": 0
      }
    },
    "17": {
      "name": "logbook",
      "ownsList": true,
      "restFromFile": true,
      "purse": true,
      "provider": "logbook",
      "scrollContent": "Foreground.Book.Pages.StatsPage.Contents.LogBook.Stats|Foreground.Book.Pages.RenownPage.Contents.LogBook.Renown|Foreground.Book.Pages.ExpressionsPage.Contents|Foreground.Book.Pages.CompletedQuestsPage.Contents.Quests|Foreground.Book.Pages.HelpPage.Contents.LogBook",
      "scrollMask": "Mask|Mask|Mask|Mask|Mask",
      "scrollBar": "Foreground.Book.Pages.StatsPage.Contents.LogBook.Scrollbar|Foreground.Book.Pages.RenownPage.Contents.LogBook.Scrollbar|Foreground.Book.Pages.ExpressionsPage.Scrollbar|Foreground.Book.Pages.CompletedQuestsPage.Contents.Scrollbar|Foreground.Book.Pages.HelpPage.Contents.Scrollbar",
      "flowMeasured": "Foreground.Book.Pages.ExpressionsPage.Contents.Description",
      "flowBase": "Foreground.Book.Pages.ExpressionsPage.Contents.Effects",
      "flowMoved": [
        "Foreground.Book.Pages.ExpressionsPage.Contents.Effects"
      ],
      "presentation": "logbookscreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_yellow",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book",
        "Foreground.Mask"
      ],
      "statFields": [
        {
          "id": 2,
          "path": "combat.DecapitationValue"
        },
        {
          "id": 3,
          "path": "combat.GroinshotsValue"
        },
        {
          "id": 4,
          "path": "combat.EnemiesDisarmedValue"
        },
        {
          "id": 5,
          "path": "combat.ReversalsValue"
        },
        {
          "id": 6,
          "path": "combat.DamageDealtValue"
        },
        {
          "id": 7,
          "path": "combat.TotalManaSpentValue"
        },
        {
          "id": 8,
          "path": "combat.DamageTakenValue"
        },
        {
          "id": 9,
          "path": "combat.DeathsValue"
        },
        {
          "id": 11,
          "path": "combat.ResurrectionPhialsValue"
        },
        {
          "id": 13,
          "path": "combat.HitsTakenValue"
        },
        {
          "id": 14,
          "path": "combat.AttacksBlockedValue"
        },
        {
          "id": 15,
          "path": "combat.FlourishesDoneValue"
        },
        {
          "id": 16,
          "path": "combat.CoopStrikesValue"
        },
        {
          "id": 109,
          "path": "kills.TotalValue"
        },
        {
          "id": 110,
          "path": "kills.BansheesKilledValue"
        },
        {
          "id": 111,
          "path": "kills.BalverinesKilledValue"
        },
        {
          "id": 112,
          "path": "kills.BanditsKilledValue"
        },
        {
          "id": 113,
          "path": "kills.BeetlesKilledValue"
        },
        {
          "id": 114,
          "path": "kills.TrollsKilledValue"
        },
        {
          "id": 115,
          "path": "kills.ShardsKilledValue"
        },
        {
          "id": 116,
          "path": "kills.ShadowsKilledValue"
        },
        {
          "id": 117,
          "path": "kills.HollowmenKilledValue"
        },
        {
          "id": 118,
          "path": "kills.GuardsKilledValue"
        },
        {
          "id": 119,
          "path": "kills.LucienGuardsKilledValue"
        },
        {
          "id": 120,
          "path": "kills.LucienSoldiersKilledValue"
        },
        {
          "id": 121,
          "path": "kills.HobbesKilledValue"
        },
        {
          "id": 122,
          "path": "kills.VillagersKilledValue"
        },
        {
          "id": 123,
          "path": "kills.HighwayMenKilledValue"
        },
        {
          "id": 17,
          "path": "money.MoneyPropertiesOwnedValue"
        },
        {
          "id": 18,
          "path": "money.MoneyEarnedValue"
        },
        {
          "id": 19,
          "path": "money.MoneySpentValue"
        },
        {
          "id": 20,
          "path": "money.MoneyRightNowValue"
        },
        {
          "id": 22,
          "path": "money.MoneyMadeMageDiceValue"
        },
        {
          "id": 23,
          "path": "money.MoneyMadeBartendingValue"
        },
        {
          "id": 24,
          "path": "money.MoneyMadeWoodchoppingValue"
        },
        {
          "id": 25,
          "path": "money.MoneyMadeBlacksmithingValue"
        },
        {
          "id": 27,
          "path": "money.MoneyMadeKeystoneValue"
        },
        {
          "id": 28,
          "path": "money.MoneyMadeWizardsTowerValue"
        },
        {
          "id": 29,
          "path": "money.MoneyMadeRealEstateValue"
        },
        {
          "id": 30,
          "path": "money.MoneyMadeAssasinationsValue"
        },
        {
          "id": 31,
          "path": "money.MoneyMadeBountyHuntsValue"
        },
        {
          "id": 32,
          "path": "money.MoneyMadeSlaveryValue"
        },
        {
          "id": 33,
          "path": "adventure.TotalRenownValue"
        },
        {
          "id": 106,
          "path": "adventure.MostTrophyRenownValue"
        },
        {
          "id": 35,
          "path": "adventure.GoldDonatedToTempleValue"
        },
        {
          "id": 36,
          "path": "adventure.PeopleSacrificedToEvilValue"
        },
        {
          "id": 37,
          "path": "adventure.AssassinationsCompletedValue"
        },
        {
          "id": 38,
          "path": "adventure.BountiesCollectedValue"
        },
        {
          "id": 39,
          "path": "adventure.SlavesRescuedValue"
        },
        {
          "id": 40,
          "path": "adventure.PeoplePutIntoSlaveryValue"
        },
        {
          "id": 41,
          "path": "adventure.MostGoodPointsValue"
        },
        {
          "id": 42,
          "path": "adventure.MostEvilPointsValue"
        },
        {
          "id": 43,
          "path": "adventure.MostNobilityPointsValue"
        },
        {
          "id": 44,
          "path": "adventure.MostCorruptionPointsValue"
        },
        {
          "id": 45,
          "path": "adventure.TotalExpEarnedValue"
        },
        {
          "id": 46,
          "path": "adventure.TotalStrengthExpEarnedValue"
        },
        {
          "id": 47,
          "path": "adventure.TotalSkillExpEarnedValue"
        },
        {
          "id": 48,
          "path": "adventure.TotalWillExpEarnedValue"
        },
        {
          "id": 49,
          "path": "adventure.TotalGenearalExpEarnedValue"
        },
        {
          "id": 50,
          "path": "games.TopScoreWestcliffShootingValue"
        },
        {
          "id": 96,
          "path": "games.BiggestWinMageDiceValue"
        },
        {
          "id": 97,
          "path": "games.BiggestWinKeystoneValue"
        },
        {
          "id": 98,
          "path": "games.BiggestWinWizardsTowerValue"
        },
        {
          "id": 83,
          "path": "games.BestFullCrucibleTimeValue"
        },
        {
          "id": 54,
          "path": "relationships.NumPeopleFallenInLoveWithYouValue"
        },
        {
          "id": 55,
          "path": "relationships.TimesMarriedValue"
        },
        {
          "id": 56,
          "path": "relationships.TimesDivorcedValue"
        },
        {
          "id": 57,
          "path": "relationships.TimesWidowedValue"
        },
        {
          "id": 58,
          "path": "relationships.NumChildrenValue"
        },
        {
          "id": 59,
          "path": "relationships.MostLoveEarnedValue"
        },
        {
          "id": 60,
          "path": "relationships.MostHumourEarnedValue"
        },
        {
          "id": 61,
          "path": "relationships.MostFearEarnedValue"
        },
        {
          "id": 62,
          "path": "relationships.MostHateEarnedValue"
        },
        {
          "id": 63,
          "path": "relationships.TimesMaritalSexValue"
        },
        {
          "id": 64,
          "path": "relationships.TimesExtraMaritalSexValue"
        },
        {
          "id": 65,
          "path": "relationships.TimesPaidForSexValue"
        },
        {
          "id": 66,
          "path": "relationships.NumNpcRewardsCollectedValue"
        },
        {
          "id": 67,
          "path": "relationships.MostCoopExpressionBonusesValue"
        },
        {
          "id": 69,
          "path": "crime.NumCrimesCommitedValue"
        },
        {
          "id": 70,
          "path": "crime.CrimeFinesLeviedValue"
        },
        {
          "id": 71,
          "path": "crime.CrimeFinesPaidValue"
        },
        {
          "id": 72,
          "path": "crime.CrimeFinesPaidCommunityServiceValue"
        },
        {
          "id": 74,
          "path": "other.TotalFoodDrinkConsumedValue"
        },
        {
          "id": 75,
          "path": "other.TotalAlcoholConsumedValue"
        },
        {
          "id": 76,
          "path": "other.TotalPotionsConsumedValue"
        },
        {
          "id": 77,
          "path": "other.AmountOfTimeDrunkValue"
        },
        {
          "id": 78,
          "path": "other.TotalVomitsValue"
        },
        {
          "id": 79,
          "path": "other.TotalDistanceTraveledValue"
        },
        {
          "id": 80,
          "path": "other.NumChickensKickedValue"
        },
        {
          "id": 81,
          "path": "other.FurthestChickenKickValue"
        },
        {
          "id": 0,
          "path": "other.ExpressionsValue"
        },
        {
          "id": 84,
          "path": "other.STDsValue"
        },
        {
          "id": 1,
          "path": "other.TimePlayedValue"
        }
      ],
      "pageStackAt": [
        0,
        0,
        0
      ],
      "restPose": {
        "Foreground.ExpandableMenu.KeyLight": [
          22
        ]
      }
    },
    "18": {
      "name": "options",
      "ownsList": true,
      "restFromFile": true,
      "purse": true,
      "commitsByHighlight": true,
      "pageElement": "Foreground.ExpandableMenu",
      "pageSlide": 2,
      "provider": "options",
      "fadesBottomEnd": false,
      "presentation": "optionsscreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_purple",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book"
      ],
      "pages": [
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2",
        "Foreground.Book.Pages.Page3",
        "Foreground.Book.Pages.Page4"
      ],
      "pageStackAt": [
        0,
        0,
        0
      ],
      "restPose": {
        "Foreground.ExpandableMenu.KeyLight": [
          22
        ]
      }
    },
    "21": {
      "name": "crime",
      "ownsList": true,
      "restFromFile": true,
      "purse": true,
      "provider": "crime",
      "scrollContent": "Foreground.Book.Pages.Page1.Contents.Text|Foreground.Book.Pages.Page2.Contents.Text|Foreground.Book.Pages.Page3.Contents.Text",
      "scrollMask": "Mask|Mask|Mask",
      "scrollBar": "Foreground.Book.Pages.Page1.Contents.Scrollbar|Foreground.Book.Pages.Page2.Contents.Scrollbar|Foreground.Book.Pages.Page3.Contents.Scrollbar",
      "presentation": "crimescreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_grey",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book"
      ],
      "pages": [
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2",
        "Foreground.Book.Pages.Page3"
      ],
      "restPose": {
        "Foreground.ExpandableMenu.KeyLight": [
          22
        ]
      }
    },
    "22": {
      "name": "shop",
      "ownsList": true,
      "restFromFile": true,
      "purse": true,
      "menuScript": "ShopMenu",
      "previewAnchor": "Foreground.Book.Pages.Page1.Contents.ModelHider.model_proxy.model",
      "provider": "item-book",
      "scrollContent": "Foreground.Book.Pages.Page2.Contents.Text.Group|Foreground.Book.Pages.Page3.Contents.Group",
      "scrollMask": "Mask|Mask",
      "scrollBar": "Foreground.Book.Pages.Page2.Contents.Scrollbar|",
      "presentation": "shopscreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_green",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book",
        "Foreground.FrontPage",
        "Foreground.PageTextureFar",
        "Foreground.PageTextureNear"
      ],
      "pages": [
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2",
        "Foreground.Book.Pages.Page3"
      ],
      "pageStackAt": [
        0,
        0,
        0
      ],
      "restPose": {
        "Foreground.ExpandableMenu.KeyLight": [
          22
        ]
      },
      "restOpacity": {
        "Foreground.Book.Pages.Page1.Contents.DyeSwatch": 0
      }
    },
    "23": {
      "name": "worldmap",
      "ownsList": true,
      "restFromFile": true,
      "purse": true,
      "provider": "worldmap",
      "scrollContent": "Foreground.Book.Pages.Page1.Contents.Text|Foreground.Book.Pages.QuestsPage.Contents.Description|Foreground.Book.Pages.FamilyPage.Contents.Group|Foreground.Book.Pages.Page2.Contents.Legend|Foreground.Book.Pages.SalesPage.Contents.Description",
      "scrollMask": "MaskPage2|MaskQuests|MaskFamily|MaskPage3|MaskPage2",
      "scrollBar": "Foreground.Book.Pages.Page1.Contents.Scrollbar|Foreground.Book.Pages.QuestsPage.Contents.Scrollbar|Foreground.Book.Pages.FamilyPage.Contents.Scrollbar|Foreground.Book.Pages.Page2.Contents.Scrollbar|Foreground.Book.Pages.SalesPage.Contents.Scrollbar",
      "flowMeasured": "Foreground.Book.Pages.Page1.Contents.Text.MerchantsList",
      "flowBase": "Foreground.Book.Pages.Page1.Contents.Text.MerchantListBase",
      "flowMoved": [
        "Foreground.Book.Pages.Page1.Contents.Text.OwnedAmount",
        "Foreground.Book.Pages.Page1.Contents.Text.BuildingsOwned",
        "Foreground.Book.Pages.Page1.Contents.Text.ChestAmount",
        "Foreground.Book.Pages.Page1.Contents.Text.ChestsOpened",
        "Foreground.Book.Pages.Page1.Contents.Text.DigspotAmount",
        "Foreground.Book.Pages.Page1.Contents.Text.DigspotsDug",
        "Foreground.Book.Pages.Page1.Contents.Text.Lines.line10",
        "Foreground.Book.Pages.Page1.Contents.Text.Lines.line11",
        "Foreground.Book.Pages.Page1.Contents.Text.DivespotsSearchedAmount",
        "Foreground.Book.Pages.Page1.Contents.Text.DivespotsSearched",
        "Foreground.Book.Pages.Page1.Contents.Text.GargoylesDestroyedAmount",
        "Foreground.Book.Pages.Page1.Contents.Text.GargoylesDestroyed",
        "Foreground.Book.Pages.Page1.Contents.Text.Lines.line12",
        "Foreground.Book.Pages.Page1.Contents.Text.Lines.line13",
        "Foreground.Book.Pages.Page1.Contents.Text.Lines.line14"
      ],
      "flowTailAnchor": "Foreground.Book.Pages.Page1.Contents.Text.GargoylesDestroyedAmount",
      "flowTailMoved": [
        "Foreground.Book.Pages.Page1.Contents.Text.SilverKeysFoundAmount",
        "Foreground.Book.Pages.Page1.Contents.Text.SilverKeysFound"
      ],
      "presentation": "worldmapscreen",
      "pageRootUnit": "Pages",
      "chrome": [
        "WorldMap_Spring_A",
        "WorldMap_Spring_B",
        "WorldMap_Spring_C",
        "WorldMap_Spring_D",
        "WorldMap_Spring_C2",
        "WorldMap_Spring_A2",
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book"
      ],
      "wideGround": [
        "WorldMap_Spring_A",
        "WorldMap_Spring_B",
        "WorldMap_Spring_C",
        "WorldMap_Spring_D",
        "WorldMap_Spring_C2",
        "WorldMap_Spring_A2"
      ],
      "pages": [
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2"
      ],
      "pageStackAt": [
        0,
        0,
        0
      ],
      "restPose": {
        "Foreground.ExpandableMenu.KeyLight": [
          22
        ]
      },
      "restOpacity": {
        "Foreground.Book.Pages.QuestsPage.Contents.Scrollbar": 0
      }
    },
    "28": {
      "name": "realestate",
      "ownsList": true,
      "restFromFile": true,
      "purse": true,
      "provider": "realestate",
      "scrollContent": "Foreground.Book.Pages.Page1.Group|Foreground.Book.Pages.Page2.Contents.Group",
      "scrollMask": "Mask|Mask",
      "scrollBar": "Foreground.Book.Pages.Page1.Contents.Scrollbar|Foreground.Book.Pages.Page2.Contents.Scrollbar",
      "fadesTopEnd": false,
      "presentation": "realestatescreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_grey",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book"
      ],
      "pages": [
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2"
      ],
      "restPose": {
        "Foreground.ExpandableMenu.KeyLight": [
          22
        ]
      }
    },
    "1": {
      "name": "photomode",
      "presentation": "photomodescreen",
      "chrome": [
        "PhotoMode"
      ]
    },
    "2": {
      "name": "spellwheel",
      "presentation": "spellsmenu"
    },
    "24": {
      "name": "coop",
      "restFromFile": true,
      "previewAnchor": "RightPage.model_proxy.model",
      "provider": "coop",
      "presentation": "coopscreen",
      "chrome": [
        "LeftPage",
        "RightPage",
        "LeftFrame2",
        "RightFrame2",
        "LeftBackground",
        "RightBackground",
        "Connecting",
        "menu",
        "loadgame"
      ],
      "wideLeft": [
        "Foreground.LeftPage",
        "Foreground.LeftFrame2"
      ],
      "wideRight": [
        "Foreground.RightPage",
        "Foreground.RightFrame2"
      ],
      "wideStretch": [
        "Foreground.LeftBackground.PageTexture",
        "Foreground.RightBackground.PageTexture"
      ]
    },
    "5": {
      "name": "questrepeatable",
      "restFromFile": true,
      "provider": "questbox",
      "ownsRevealedInput": true,
      "revealedAccept": "box:dismiss",
      "presentation": "questrepeatable",
      "chrome": [
        "PaperBackground",
        "Buttons",
        "Stars",
        "DetailsGroup",
        "QuestTitle",
        "QuestDescription",
        "QuestDescription2",
        "RiskLevel",
        "Remember",
        "Condition1",
        "Condition2"
      ]
    },
    "29": {
      "name": "creditsscreen",
      "ownsRevealedInput": true,
      "revealedAccept": "screen:select",
      "revealedBack": "screen:back",
      "presentation": "creditsscreen"
    },
    "7": {
      "name": "displaybox",
      "restFromFile": true,
      "provider": "infocard",
      "presentation": "displaybox",
      "chrome": [
        "Paper"
      ]
    },
    "11": {
      "name": "minigamecompleted",
      "restFromFile": true,
      "provider": "minigame",
      "ownsRevealedInput": true,
      "revealedAccept": "minigame:confirm",
      "presentation": "minigamecompleted",
      "chrome": [
        "paperbox",
        "Select",
        "Motif",
        "Amounts",
        "Title"
      ]
    },
    "12": {
      "name": "questcompletion",
      "restFromFile": true,
      "ownsRevealedInput": true,
      "revealedAccept": "screen:dismiss",
      "presentation": "questcompletion",
      "chrome": [
        "Component",
        "frame2",
        "leaf",
        "Bullet1",
        "Bullet2",
        "Buttons",
        "Image",
        "QuestTitle",
        "QuestDescription",
        "Reward",
        "RenownPoints",
        "Points"
      ]
    },
    "10": {
      "name": "query",
      "restFromFile": true,
      "provider": "querycard",
      "ownsRevealedInput": true,
      "revealedBack": "screen:back",
      "presentation": "queryscreen",
      "chrome": [
        "elements"
      ]
    },
    "1010": {
      "name": "frontend",
      "restFromFile": true,
      "presentation": "frontendmainmenu",
      "pageRootUnit": "Pages",
      "chrome": [
        "Foreground",
        "LiveCountdown",
        "LoadingAnimation"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight",
        "choosecard",
        "loadgame",
        "dialog"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book"
      ]
    },
    "1011": {
      "name": "title",
      "restFromFile": true,
      "presentation": "frontendstartupscreen",
      "chrome": [
        "logo",
        "White",
        "PressStart",
        "Legal"
      ],
      "ownedElsewhere": [
        "dialog"
      ]
    },
    "1012": {
      "name": "backdrop",
      "restFromFile": true,
      "presentation": "scrollingbackground",
      "pageRootUnit": "Scrolling",
      "chrome": [
        "Scrolling"
      ],
      "wideGround": [
        "Scrolling"
      ]
    },
    "1014": {
      "name": "multiplayer",
      "ownsList": true,
      "provider": "multiplayer",
      "scrollContent": "Foreground.Book.Pages.ExpressionsPage.Contents",
      "scrollMask": "Mask",
      "scrollBar": "Foreground.Book.Pages.ExpressionsPage.Scrollbar",
      "presentation": "logbookscreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_yellow",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book",
        "Foreground.Mask"
      ]
    },
    "1015": {
      "name": "mods",
      "ownsList": true,
      "provider": "multiplayer",
      "scrollContent": "Foreground.Book.Pages.ExpressionsPage.Contents",
      "scrollMask": "Mask",
      "scrollBar": "Foreground.Book.Pages.ExpressionsPage.Scrollbar",
      "presentation": "logbookscreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_yellow",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book",
        "Foreground.Mask"
      ]
    },
    "1016": {
      "name": "hostbox",
      "ownsList": true,
      "provider": "hostbox",
      "scrollContent": "Foreground.Book.Pages.ExpressionsPage.Contents",
      "scrollMask": "Mask",
      "scrollBar": "Foreground.Book.Pages.ExpressionsPage.Scrollbar",
      "presentation": "logbookscreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_yellow",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book",
        "Foreground.Mask"
      ]
    },
    "1013": {
      "name": "achievements",
      "ownsList": true,
      "menu": "achievements-root",
      "provider": "achievements",
      "scrollContent": "Foreground.Book.Pages.ExpressionsPage.Contents",
      "scrollMask": "Mask",
      "scrollBar": "Foreground.Book.Pages.ExpressionsPage.Scrollbar",
      "presentation": "logbookscreen",
      "pageRootUnit": "Pages",
      "backdropUnit": "background_yellow",
      "chrome": [
        "Foreground"
      ],
      "ownedElsewhere": [
        "ExpandableMenu.Buttons",
        "MenuHighlight"
      ],
      "wideLeft": [
        "Foreground.ExpandableMenu"
      ],
      "wideRight": [
        "Foreground.Book",
        "Foreground.Mask"
      ]
    },
    "8": {
      "name": "receiveitems",
      "previewAnchor": "Foreground.SpinningCube.Cube",
      "presentation": "receiveitemsscreen",
      "boxPresentation": "receiveitemsscreen",
      "boxUnits": [
        "Foreground",
        "CardBack"
      ],
      "boxPaths": {
        "NameAndIcon": "NameAndIcon",
        "Title": "Title",
        "Text": "Text",
        "IconGraphic": "IconGraphic",
        "Buttons": "Buttons",
        "Mask": "Mask",
        "NameAndIcon/IconGraphic": "NameAndIcon/IconGraphic",
        "NameAndIcon/Title": "NameAndIcon/Title",
        "NameAndIcon/Text": "NameAndIcon/Text",
        "Buttons/Buttons/": "Buttons/Buttons/",
        "PaperBackground": "PaperBackground",
        "Group": "Group",
        "Scrollbar/UpArrow": "Scrollbar/UpArrow",
        "Scrollbar/DownArrow": "Scrollbar/DownArrow",
        "Scrollbar/Icon": "Scrollbar/Icon"
      }
    },
    "1020": {
      "name": "messagebox",
      "boxPresentation": "messageboxmulti",
      "boxUnits": [
        "Background",
        "paper"
      ],
      "boxPaths": {
        "MessageBox": "MessageBox",
        "paperbox": "paperbox",
        "MessageText": "MessageText",
        "MessageBox/Action": "MessageBox/Action",
        "MessageBox/MessageText": "MessageBox/MessageText"
      }
    },
    "1021": {
      "name": "querybox",
      "boxPresentation": "querybox",
      "boxUnits": [
        "QueryBox",
        "Background",
        "Paper"
      ],
      "boxPaths": {
        "Choices": "Choices",
        "Affirmative": "Affirmative",
        "Negative": "Negative",
        "XAChoices": "XAChoices",
        "EquipAndContinue": "EquipAndContinue",
        "Continue": "Continue",
        "ReloadChoices": "ReloadChoices",
        "Reload": "Reload",
        "Cancel": "Cancel",
        "Text": "Text"
      }
    },
    "1022": {
      "name": "numericbox",
      "boxPresentation": "numericadjusterbox",
      "boxUnits": [
        "QueryBox",
        "Background",
        "Paper"
      ],
      "boxPaths": {
        "Text": "Text",
        "PriceWidget": "PriceWidget",
        "Arrows": "Arrows",
        "up": "up",
        "down": "down",
        "PriceWidget/Text": "PriceWidget/Text",
        "PriceWidget/Arrows/": "PriceWidget/Arrows/"
      }
    },
    "1023": {
      "name": "menubox",
      "boxPresentation": "menubox",
      "boxUnits": [
        "Group"
      ],
      "boxPaths": {
        "Choices": "Choices",
        "Title": "Title",
        "Multiplayer_Button": "Multiplayer_Button",
        "Choice1": "Choice1",
        "Frame": "Frame",
        "OK/CANCEL": "OK/CANCEL",
        "Negative": "Negative",
        "GamerTag": "GamerTag",
        "gamertag": "gamertag",
        "Choices/Multiplayer_Button": "Choices/Multiplayer_Button",
        "Choice1/Frame/Choice1": "Choice1/Frame/Choice1",
        "Choice1/Choice1": "Choice1/Choice1",
        "Choice1/RimSelect": "Choice1/RimSelect",
        "OK/CANCEL/Negative": "OK/CANCEL/Negative"
      }
    }
  }
}
""";
}
