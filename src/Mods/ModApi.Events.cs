/*
 * Lists the event kinds the host raises as compact rows that Catalogue turns into ModApiEvent
 * records, each with a PascalCase name derived from its Lua name and a kind equal to its position.
 * Alongside are the named numbers shared with Lua and Godot, the read-only verdict queries, and
 * the Lua globals called by their own names. Fable3Raised is built from Events by looking up five
 * rows by Lua name. It works only because Events is declared above it in this file, so its
 * initializer runs first; moved above Events, it would find Events still null.
 */
using System.Collections.Generic;

namespace Peldelix.Mods;

// The event catalogue: one entry per event kind the host raises, numbered in the order
// PeldelixHost.SignalNames lists them (the kind is the event's index there and its bit in
// ModEventMask), with the named numbers, the reads a verdict may make, and what Fable 3 raises.
public static partial class ModApi
{
    /// <summary>
    /// Each row gives the Lua name, summary, seam (the host function named as raising it, or
    /// empty), the text for what cancelling does (empty when none is given), the fields a handler
    /// receives, and the relay note. Counting from tick as kind 0, hit is kind 12. Inserting or
    /// removing a row shifts the kind of every later row, while appending at the end keeps existing
    /// kinds. Only hit's damage field passes a fourth argument, true. Fable3Raised looks up
    /// mod_menu_row, mod_message_box, mod_notice, mod_menu_box and menu_screen by name, so renaming
    /// one makes First throw during type initialization.
    /// </summary>
    public static readonly IReadOnlyList<ModApiEvent> Events = Catalogue(
    [
        E("tick", "Once per game step, with that step's length.", "", "", [F("seconds", "float", "the step's length in seconds")], ""),
        E("hero_ready", "A player's hero is there: the session has started for that player.", "", "", [F("player", "int", "the player, 1 or 2"), F("hero", "entity", "the hero")], ""),
        E("hero_gone", "The hero a player had has left.", "", "", [F("player", "int", "the player, 1 or 2"), F("hero", "entity", "the hero that left")], ""),
        E("lua_ready", "The game's Lua has loaded the mods' scripts.", "", "", [], ""),
        E("save_loaded", "A save game was loaded.", "", "", [], ""),
        E("game_action", "A player's hero received a game action (ACTION_* ids).", "", "", [], ""),
        E("ability_request", "A player asked for an ability (REQUEST_* types).", "", "", [], ""),
        E("melee_swing", "A melee swing started.", "", "", [], "player two's swings reach the host's AI"),
        E("roll_can_start", "A roll is about to be allowed to start.", "", "", [], ""),
        E("roll_started", "A roll started.", "", "", [], ""),
        E("block", "A block was raised.", "", "", [], ""),
        E("anim_event", "An animation event fired on a creature.", "", "a mod that cancels it keeps the event from acting (a committed swing grants ALLOW_ACTION_INTERRUPT later)", [], ""),
        E("hit", "Every hit, before it is delivered.", "", "drops the hit entirely: no damage, no response", [F("attacker_player", "int", "1 or 2 when a player's hero dealt the hit, else 0"), F("victim", "entity", "who is hit"), F("victim_player", "int", "1 or 2 when a player's hero is hit, else 0"), F("spell_type", "int", "the spell that dealt the hit (SPELL_*)"), F("damage", "float", "the damage the hit carries; assigning it changes what the victim takes", true)], "the host's hits reach the joiner's looks"),
        E("hit_landed", "A hit was delivered.", "", "", [F("attacker_player", "int", "1 or 2 when a player's hero landed the hit, else 0"), F("victim", "entity", "who was hit")], ""),
        E("hit_response", "A creature responds to a hit it took.", "", "", [], ""),
        E("spell_charge", "A spell started charging.", "", "", [], ""),
        E("spell_charge_level", "A charging spell reached a new level.", "", "", [], ""),
        E("spell_launch", "A spell is about to be cast.", "", "", [], ""),
        E("spell_launched", "A spell was cast.", "", "", [], ""),
        E("spell_created", "A spell's effect was created in the world.", "", "", [], ""),
        E("experience", "A hero gained experience.", "", "", [], ""),
        E("entity_died", "A creature died.", "", "", [F("entity", "entity", "who died"), F("killer_player", "int", "1 or 2 when a player's hero dealt the blow, else 0")], ""),
        E("hero_downed", "A player's hero reached zero health.", "", "skips the game's knockdown, scar and revive flow and leaves the hero with 1 health", [F("player", "int", "the player, 1 or 2")], ""),
        E("damage", "A creature took damage.", "", "", [], ""),
        E("level_loaded", "A level finished loading.", "", "", [F("level", "string", "the level's name"), F("from_save", "bool", "the level came up from a save")], ""),
        E("level_unloading", "The game started to unload the level.", "", "", [], ""),
        E("game_saving", "The game is about to save.", "", "", [], ""),
        E("item_added", "An item was added to an inventory.", "", "", [F("player", "int", "1 or 2 when a player's hero received it, else 0"), F("definition", "string", "the item's record")], ""),
        E("item_used", "An item was used.", "", "", [], ""),
        E("held_item", "The item a hero holds changed.", "", "", [], ""),
        E("weapon_equipped", "A weapon was equipped.", "", "", [], ""),
        E("ability_level", "An ability's level changed (ABILITY_* types).", "", "", [], ""),
        E("gold", "A hero's gold changed.", "", "", [], ""),
        E("relation", "The relation between two creatures changed (RELATION_*).", "", "", [], ""),
        E("input_action", "A player's input action fired.", "", "", [], ""),
        E("quest_started", "A quest started.", "", "", [], ""),
        E("quest_ended", "A quest ended.", "", "", [], ""),
        E("quest_objective", "A quest objective changed.", "", "", [], ""),
        E("dialogue", "A line of dialogue was spoken.", "", "", [], ""),
        E("entity_spawned", "A creature or object entered the world.", "", "", [], ""),
        E("entity_removed", "A creature or object left the world.", "", "", [F("entity", "entity", "the entity that left")], ""),
        E("expression_started", "A hero started an expression.", "", "", [], ""),
        E("renown", "A hero's renown changed.", "", "", [], ""),
        E("morality", "A hero's morality changed.", "", "", [], ""),
        E("purity", "A hero's purity changed.", "", "", [], ""),
        E("marriage", "A hero married.", "", "", [], ""),
        E("dog_trick", "The dog performed a trick.", "", "", [], ""),
        E("ranged_shot", "A ranged weapon was fired.", "", "", [], ""),
        E("status_effect", "A status effect was put on or taken off a creature.", "", "", [], ""),
        E("target_changed", "A hero's target changed.", "", "", [], ""),
        E("opinion_deed", "A villager formed an opinion from a deed.", "", "", [], ""),
        E("opinion_modified", "A villager's opinion was changed.", "", "", [], ""),
        E("time_of_day", "The time of day changed.", "", "", [], ""),
        E("weather_theme", "The game blends to another environment theme (its weather and sky look).", "EnvironmentTheme.BlendToEnvironmentTheme", "keeps the theme from blending", [], ""),
        E("sleep_menu", "The sleep menu opened.", "", "", [], ""),
        E("travel", "A hero travelled to another region.", "", "", [], ""),
        E("fast_travel", "A hero used fast travel.", "", "", [], ""),
        E("menu_opened", "A game menu opened.", "", "", [], ""),
        E("menu_closed", "A game menu closed.", "", "", [], ""),
        E("menu_screen", "A host menu screen opened, closed or changed.", "PeldelixHost.RaiseHostScreen", "", [F("screen", "int", "the screen"), F("player", "int", "the player it is for"), F("host", "bool", "the screen is the host's own"), F("open", "bool", "the screen is open")], ""),
        E("weather_region", "The weather of a region changed.", "", "", [], ""),
        E("sleep_chosen", "A time to sleep until was chosen.", "", "", [], ""),
        E("slow_time", "Time was slowed or restored.", "", "", [], ""),
        E("summoned", "A creature was summoned.", "", "", [], ""),
        E("crime", "A crime was committed.", "", "", [], ""),
        E("achievement", "An achievement was won.", "", "", [], ""),
        E("collectable_taken", "A collectable was taken.", "", "", [], ""),
        E("partner_consent", "A partner answered a request for consent.", "", "", [], ""),
        E("property_bought", "A property was bought.", "", "", [], ""),
        E("property_sold", "A property was sold.", "", "", [], ""),
        E("rent_paid", "Rent was paid.", "", "", [], ""),
        E("property_rented", "A property was rented out.", "", "", [], ""),
        E("property_condition", "A property's condition changed.", "", "", [], ""),
        E("divorce", "A hero divorced.", "", "", [], ""),
        E("widowed", "A hero was widowed.", "", "", [], ""),
        E("child_born", "A child was born.", "", "", [], ""),
        E("gift_given", "A gift was given.", "", "", [], ""),
        E("gift_accepted", "A gift was accepted.", "", "", [], ""),
        E("engaged", "A hero became engaged.", "", "", [], ""),
        E("follow", "A creature started or stopped following a hero.", "", "", [], ""),
        E("furniture_upgraded", "A piece of furniture was upgraded.", "", "", [], ""),
        E("redecorating", "Redecorating a building started or ended.", "", "", [F("building", "entity", "the building"), F("on", "bool", "redecorating started"), F("player", "int", "the player who redecorates")], ""),
        E("household_budget", "A household's budget changed.", "", "", [], ""),
        E("tracked_stat", "A tracked statistic changed.", "", "", [], ""),
        E("partnership", "A partnership changed.", "", "", [], ""),
        E("household_restored", "A household was restored.", "", "", [], ""),
        E("dynamic_weather", "The dynamic weather changed.", "", "", [], ""),
        E("mod_menu_row", "A mod's menu row was chosen, before its command runs.", "PeldelixHost.RaiseModMenuRow", "refuses the row: its command does not run", [F("menu", "string", "the menu"), F("row", "string", "the row"), F("player", "int", "the player who chose it"), F("mod", "string", "the mod that owns the row"), F("command", "string", "the command that will run; a handler may answer another"), F("button", "string", "the button that chose the row"), F("subject_kind", "string", "what the row is about"), F("definition", "string", "the record the row is about"), F("spell", "int", "the spell the row is about")], ""),
        E("mod_message_box", "A mod's message box was answered.", "PeldelixHost.RaiseModMessageBox", "", [F("id", "int", "the box"), F("button", "int", "the button chosen"), F("player", "int", "the player who answered")], ""),
        E("mod_notice", "A mod's notice went away.", "PeldelixHost.RaiseModNotice", "", [F("id", "int", "the notice"), F("outcome", "int", "how it went away"), F("player", "int", "the player it was shown to")], ""),
        E("mod_menu_box", "A mod's menu box was answered.", "PeldelixHost.RaiseModMenuBox", "", [F("id", "int", "the box"), F("option", "int", "the option chosen, -1 on cancel"), F("player", "int", "the player who answered")], ""),
        E("mod_ability", "A mod's ability was used.", "", "", [], ""),
        E("spell_pick", "A spell was picked on the wheel.", "", "", [], ""),
        E("partner_message", "A message came from the co-op partner.", "", "", [], ""),
        E("look_at_button", "A player's look-at button went down or up.", "rex_CPlayer_SetLookAtButtonDown", "", [], ""),
        E("vortex_started", "A vortex started.", "", "", [], ""),
        E("vortex_ended", "A vortex ended.", "", "", [], ""),
        E("fireball_impact", "A fireball struck.", "", "", [], ""),
        E("paused", "The game paused or resumed.", "", "", [F("mode", "int", "what paused the game"), F("paused", "bool", "the game is paused")], ""),
        E("start_game", "A game session starts.", "", "", [], ""),
        E("cutscene", "A cutscene started or ended for a player.", "", "", [F("player", "int", "the player"), F("kinds", "int", "the cutscene kinds now playing (CUTSCENE_*)")], ""),
        E("health_changed", "A creature's health changed.", "", "", [], ""),
        E("status_applying", "A status is about to be applied to a creature.", "", "", [], ""),
        E("save_written", "A save game was written.", "", "", [], ""),
        E("lock_lost", "A hero lost the lock on a target.", "", "", [], ""),
        E("attack_mode_changed", "A player's attack mode changed (ATTACK_MODE_*).", "", "", [], ""),
        E("item_removed", "An item was removed from an inventory.", "", "", [], ""),
        E("expression_wheel", "The expression wheel opened or closed.", "", "", [], ""),
        E("spell_ended", "A spell ended.", "", "", [], ""),
        E("spell_charge_ended", "A spell stopped charging.", "", "", [], ""),
        E("melee_swing_ended", "A melee swing ended.", "", "", [], ""),
        E("action_move_interrupt", "A creature's action was interrupted by movement.", "", "", [], ""),
        E("camera_changed", "The camera a player's game uses changed (CAMERA_*).", "", "", [F("player", "int", "the player"), F("mode", "int", "the camera mode now active")], ""),
        E("vortex_caught", "A creature was caught in a vortex.", "", "", [], ""),
        E("appearance_changed", "A hero's appearance changed.", "", "", [], ""),
        E("morph_changed", "A hero's body morph changed.", "", "", [], ""),
        E("guild_seals", "A hero's guild seals changed.", "", "", [], ""),
        E("treasury", "The treasury changed.", "", "", [], ""),
        E("kingdom_decision", "A kingdom decision was made.", "", "", [], ""),
        E("chest_opened", "A chest was opened.", "", "", [], ""),
        E("item_bought", "An item was bought.", "", "", [], ""),
        E("item_sold", "An item was sold.", "", "", [], ""),
        E("shop_price", "A shop priced an item.", "", "", [], ""),
        E("dig_spot_dug", "A dig spot was dug.", "", "", [], ""),
        E("demon_door", "A demon door was opened or spoken to.", "", "", [], ""),
        E("drink", "A hero drank.", "", "", [], ""),
        E("sanctuary", "A hero entered or left the sanctuary.", "", "", [], ""),
        E("sanctuary_request", "A hero asked for the sanctuary.", "", "", [], ""),
        E("weapon_level_up", "A weapon levelled up.", "", "", [], ""),
        E("weapon_augment_unlocked", "A weapon's augment was unlocked.", "", "", [], ""),
        E("weapon_upgrade_ready", "A weapon's upgrade is ready.", "", "", [], ""),
        E("hand_holding", "Hand holding started or ended.", "", "", [], ""),
        E("hand_holding_request", "A creature asked to hold a hero's hand.", "", "", [], ""),
        E("interaction_started", "An interaction started.", "", "", [], ""),
        E("interaction_result", "An interaction had a result.", "", "", [], ""),
        E("interaction_mode", "The interaction mode changed.", "", "", [], ""),
        E("relationship_stage", "A relationship reached another stage.", "", "", [], ""),
        E("dog_dig", "The dog dug.", "", "", [], ""),
        E("dog_leading", "The dog started or stopped leading.", "", "", [], ""),
        E("dog_trick_learned", "The dog learned a trick.", "", "", [], ""),
        E("dog_learned", "The dog learned something.", "", "", [], ""),
        E("dive_spot_used", "A dive spot was used.", "", "", [], ""),
        E("vomit", "A creature vomited.", "", "", [], ""),
        E("job_started", "A job started.", "", "", [], ""),
        E("job_level", "A job's level changed.", "", "", [], ""),
        E("job_earnings", "A job paid.", "", "", [], ""),
        E("job_worked", "A job was worked.", "", "", [], ""),
        E("job_multiplier", "A job's multiplier changed.", "", "", [], ""),
        E("job_summary", "A job's summary was shown.", "", "", [], ""),
        E("guild_message", "A guild message came.", "", "", [], ""),
        E("title_changed", "A hero's title changed.", "", "", [], ""),
        E("title_unlocked", "A title was unlocked.", "", "", [], ""),
        E("chapter_progress", "The story moved on.", "", "", [], ""),
        E("scar_added", "A hero was scarred.", "", "", [], ""),
        E("scar_removed", "A scar was taken away.", "", "", [], ""),
        E("age_changed", "A hero aged.", "", "", [], ""),
        E("hero_stage", "A hero reached another stage.", "", "", [], ""),
        E("clothing_worn", "A piece of clothing was put on.", "", "", [], ""),
        E("clothing_removed", "A piece of clothing was taken off.", "", "", [], ""),
        E("clothing_dyed", "A piece of clothing was dyed.", "", "", [], ""),
        E("pub_game_started", "A pub game started.", "", "", [], ""),
        E("pub_game_finished", "A pub game finished.", "", "", [], ""),
        E("village_wealth", "A village's wealth changed.", "", "", [], ""),
        E("gargoyle_destroyed", "A gargoyle was destroyed.", "", "", [], ""),
    ]);

    // Kinds are given by position, so an event's kind is its index in the list.
    private static List<ModApiEvent> Catalogue(IReadOnlyList<(string Lua, string Summary, string Seam, string Cancel, ModApiField[] Fields, string Relayed)> rows)
    {
        // Sized to the row count so adding never regrows the list.
        var events = new List<ModApiEvent>(rows.Count);
        // Rows are visited in list order, which is what ties each kind to its position.
        foreach (var row in rows)
        {
            // Splits on underscores and upper-cases the first character of each part, so
            // "spell_charge_level" becomes "SpellChargeLevel". Every part must be non-empty:
            // part[0] on an empty part throws, so a doubled, leading or trailing underscore fails
            // the type's static initialization.
            var name = string.Concat(row.Lua.Split('_').Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
            // events.Count before the add is this row's index, which becomes its kind. The
            // constructor takes the seam before the summary, the reverse of the row's order.
            events.Add(new ModApiEvent(name, row.Lua, events.Count, row.Seam, row.Summary, row.Cancel, row.Fields, row.Relayed));
        }
        // Returned as the list itself. Callers see it through IReadOnlyList, so the order and
        // kinds stay fixed after initialization.
        return events;
    }

    /// <summary>
    /// Packs the arguments into an unnamed tuple by position. Catalogue's parameter gives the
    /// elements their names in the same order. Because the first four and the last are all strings,
    /// swapping two arguments in a row still compiles and silently moves text into the wrong
    /// column.
    /// </summary>
    private static (string, string, string, string, ModApiField[], string) E(string lua, string summary, string seam, string cancel, ModApiField[] fields, string relayed)
        => (lua, summary, seam, cancel, fields, relayed);

    /// <summary>The named numbers, the same on Lua (Peldelix.NAME) and Godot (ConstantsMeaning).</summary>
    public static readonly IReadOnlyList<(string Name, int Value)> Constants =
    [
        ("SPELL_LIGHTNING", 0), ("SPELL_FIREBALL", 1), ("SPELL_SLOW_TIME", 2), ("SPELL_BLADES", 3),
        ("SPELL_VORTEX", 4), ("SPELL_CHAOS", 5), ("SPELL_FORCE_PUSH", 6), ("SPELL_RAISE_DEAD", 7),
        ("ABILITY_HEAVY_WEAPONS", 1), ("ABILITY_PHYSIQUE", 2), ("ABILITY_TOUGHNESS", 3), ("ABILITY_RANGED_WEAPONS", 4),
        ("ABILITY_ACCURACY", 5), ("ABILITY_SPEED", 6), ("ABILITY_LIGHTNING", 7), ("ABILITY_FIREBALL", 8),
        ("ABILITY_SLOW_TIME", 9), ("ABILITY_BLADES", 10), ("ABILITY_VORTEX", 11), ("ABILITY_CHAOS", 12),
        ("ABILITY_FORCE_PUSH", 13), ("ABILITY_RAISE_DEAD", 14),
        ("REQUEST_MELEE_PRESSED", 16), ("REQUEST_MELEE_RELEASED", 17), ("REQUEST_MAGIC_CHARGE", 18),
        ("ACTION_INTERACT", 11), ("ACTION_LOCK_SET", 49), ("ACTION_LOCK_RELEASE", 50),
        ("ACTION_SPRINT_SET", 66), ("ACTION_SPRINT_RELEASE", 67),
        ("RELATION_NEUTRAL", 1), ("RELATION_ALLY", 2), ("RELATION_ENEMY", 4),
        ("ATTACK_MODE_MELEE", 1), ("ATTACK_MODE_RANGED", 2), ("ATTACK_MODE_MAGIC", 3),
        ("CREATURE_ELITE", 1), ("CREATURE_LIEUTENANT", 2),
        ("CAMERA_DEFAULT", 0), ("CAMERA_SIMPLE", 1), ("CAMERA_GAME", 2), ("CAMERA_RANGED_AIM", 3),
        ("CAMERA_MAGIC_AIM", 4), ("CAMERA_ICS", 7), ("CAMERA_FIRST_PERSON", 8), ("CAMERA_COMBAT_CANNED_ACTION", 9),
        ("CAMERA_CANNED_ACTION", 10), ("CAMERA_CUTSCENE", 11), ("CAMERA_TRACKING", 12), ("CAMERA_FREE", 13),
        ("CAMERA_FREEZE", 14),
    ];

    /// <summary>The query verbs that change nothing, which a verdict handler may read at once (VerdictReadMeaning).</summary>
    public static readonly IReadOnlyList<(string Lua, string Meaning)> VerdictReads =
    [
        ("hero", "player p's hero"),
        ("in_cutscene", "the cutscene kinds playing for player p"),
        ("camera_mode", "the camera the game has active for player p"),
        ("coop_state", "the co-op mode and this machine's hero"),
        ("combat_state", "player p's hero's combat counters"),
        ("expressions", "what player p's quick actions choose from"),
        ("locomotion", "player p's hero's locomotion fields"),
        ("parry", "player p's hero's parry window and wedge"),
        ("player_text", "a text value player p holds"),
        ("spell_parts", "the parts of player p's spell cast"),
        ("vortex_held", "the creatures player p's vortex holds"),
    ];

    /// <summary>The Lua globals a mod calls by their own name, not through Peldelix.</summary>
    public static readonly IReadOnlySet<string> LuaGlobals = new HashSet<string>(StringComparer.Ordinal)
    {
        "require", "print", "pairs", "ipairs", "next", "type", "tostring", "tonumber", "pcall", "error", "select",
    };

    /// <summary>
    /// What raises each event on Fable 3: the events the host itself raises, whatever the title.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> Fable3Raised = new[]
        {
            "mod_menu_row", "mod_message_box", "mod_notice", "mod_menu_box", "menu_screen",
        }
        .Select(name => Events.First(e => e.LuaName == name))
        .ToDictionary(e => e.Kind, e => e.Seam);

    /// <summary>The events only Fable 3 raises: none yet.</summary>
    public static readonly IReadOnlySet<int> Fable3Only = new HashSet<int>();
}
