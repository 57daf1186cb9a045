/*
 * Produces the starting files for each kind of new mod. Each template pairs an id, a display name
 * and a blurb with a function that takes the mod's id and title and returns relative paths with
 * file contents. Most contents are constant text holding {mod}, {MOD} and {title} placeholders,
 * which Fill substitutes. The menu and front-end templates also replace {id} with a Lua-safe form
 * of the id, so the global table names in Lua match the commands in JSON. The quest-hooks script
 * is assembled from the ModApi event catalogue, and the effect file is built as an object model
 * and then serialised. Files within a template name one another's keys, so a renamed key must
 * change in every file that uses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Peldelix.Fx;

namespace Peldelix.Mods;

/// <summary>
/// Starter contents for a new mod: a folder whose code the launcher's
/// catalogue, scripting engines, HUD pieces and spell records pick up
/// unchanged, each file documenting the contract it implements.
/// </summary>
public static class ModTemplates
{
    /// <summary>
    /// The templates a new mod can start from, in the order they are offered.
    /// </summary>
    public static readonly IReadOnlyList<ModTemplate> All = new[]
    {
        new ModTemplate("combat_tweak", @"Combat tweak", @"Scales the heroes' hit damage by a settings.json value and logs a downed hero.",
            (mod, title) => new (string Path, string Contents)[]
            {
                ("settings.json", Fill(CombatTweakSettings, mod, title)),
                ("mod/init.lua", Fill(CombatTweakLua, mod, title)),
            }),
        new ModTemplate("hud_piece", @"HUD piece", @"A gold meter under the health widget, fed by a value init.lua publishes every tick.",
            (mod, title) => new (string Path, string Contents)[]
            {
                ("mod/init.lua", Fill(HudPieceLua, mod, title)),
                ("ui/hud.json", Fill(HudPieceJson, mod, title)),
                ("language/en-uk/text/book.babel.csv", Fill(HudPieceBabel, mod, title)),
            }),
        new ModTemplate("custom_spell", @"Custom spell", @"Frost Nova in Chaos's slot: a spells/ record with its own damage and Lua on cast and hit.",
            (mod, title) => new (string Path, string Contents)[]
            {
                ("spells/frost.json", Fill(CustomSpellJson, mod, title)),
                ("settings.json", Fill(CustomSpellSettings, mod, title)),
            }),
        new ModTemplate("quest_hooks", @"Quest hooks", @"Handlers for level loads, items and kills, counting in the save; quest and dialogue events when the API has them.",
            (mod, title) => new (string Path, string Contents)[]
            {
                ("mod/init.lua", QuestHooksLua(mod, title)),
            }),
        new ModTemplate("fx_effect", @"Effect", @"An effect of the mod's own (fx/effects/), played by init.lua where a hero's hit lands — the same file the FX Lab writes.",
            (mod, title) => new (string Path, string Contents)[]
            {
                (Engine_FxModEffects.PathOf(mod + "_green_flame"), FxEffectJson(mod)),
                ("mod/init.lua", Fill(FxEffectLua, mod, title)),
            }),
        new ModTemplate("native_handler", @"Native handler", @"A C++ handler for the Hit event under native/, compiled into the game by the launcher.",
            (mod, title) => new (string Path, string Contents)[]
            {
                ("native/handler.cpp", ModApi.NativeTemplate(ModApi.Find("hit")!, mod)),
                ("README.md", Fill(NativeReadme, mod, title)),
            }),
        new ModTemplate("mod_menu", @"Mod menu", @"A menu of the mod's own, opened from a row on the pause list; its rows call the mod's Lua.",
            (mod, title) => new (string Path, string Contents)[]
            {
                ("ui/templates.json", Fill(ModMenuJson, mod, title).Replace("{id}", LuaIdentifier(mod))),
                ("mod/init.lua", Fill(ModMenuLua, mod, title).Replace("{id}", LuaIdentifier(mod))),
                ("language/en-uk/text/book.babel.csv", Fill(ModMenuBabel, mod, title)),
            }),
        new ModTemplate("front_end", @"Front end", @"A row on the title screen whose mod/frontend.lua puts up a menu box and answers it with a notice — mods' Lua where there is no game.",
            (mod, title) => new (string Path, string Contents)[]
            {
                ("ui/templates.json", Fill(FrontEndJson, mod, title).Replace("{id}", LuaIdentifier(mod))),
                ("mod/frontend.lua", Fill(FrontEndLua, mod, title).Replace("{id}", LuaIdentifier(mod))),
                ("language/en-uk/text/book.babel.csv", Fill(FrontEndBabel, mod, title)),
            }),
        new ModTemplate("hud_text", @"HUD text", @"A line of HUD text in the top-right corner showing the hero's gold, a value init.lua publishes.",
            (mod, title) => new (string Path, string Contents)[]
            {
                ("mod/init.lua", Fill(HudTextLua, mod, title)),
                ("ui/hud.json", Fill(HudTextJson, mod, title)),
            }),
    };

    /// <summary>
    /// Turns a mod id into a name usable as a Lua global. Every character outside ASCII letters,
    /// digits and underscore becomes '_', so "my-mod" gives "my_mod" and "é" gives "_".
    /// </summary>
    static string LuaIdentifier(string mod)
    {
        // The extra slot of capacity leaves room for the leading underscore that may be added
        // below.
        var s = new StringBuilder(mod.Length + 1);
        foreach (var c in mod)
            s.Append(c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' ? c : '_');
        // Lua names cannot start with a digit or be empty, so "3d-mod" becomes "_3d_mod" and ""
        // becomes "_".
        return s.Length == 0 || char.IsDigit(s[0]) ? "_" + s : s.ToString();
    }

    /// <summary>
    /// Non-player hits are skipped (attacker_player 0), and so are victims whose position comes
    /// back nil. The effect name here must equal the one FxEffectJson gives the definition.
    /// </summary>
    const string FxEffectLua = "-- {title}: an effect of the mod's own.\n"
        + "--\n"
        + "-- fx/effects/{mod}_green_flame.json is the particle bank's own model as JSON; open it in the\n"
        + "-- Mod Studio's FX Lab (Effects) to change its emitters with a live preview, or clone any\n"
        + "-- shipped effect there. Peldelix.play_fx asks Godot to draw it; the game spawns nothing.\n"
        + "\n"
        + "-- \"hit_landed\": a hit was delivered. Where a player's hero lands one, the flame bursts on\n"
        + "-- the victim for a second and a half. Peldelix.play_fx_on(e.victim, ...) would ride the victim.\n"
        + "Peldelix.on(\"hit_landed\", function(e)\n"
        + "\tif e.attacker_player == 0 then\n"
        + "\t\treturn\n"
        + "\tend\n"
        + "\tlocal x, y, z = Peldelix.position(e.victim)\n"
        + "\tif x ~= nil then\n"
        + "\t\tPeldelix.play_fx(\"{mod}_green_flame\", x, y, z, { duration = 1.5, scale = 0.8 })\n"
        + "\tend\n"
        + "end)\n";

    /// <summary>
    /// 1.5 matches the default in CombatTweakLua's Peldelix.setting call, so the mod behaves the same
    /// with or without this file.
    /// </summary>
    const string CombatTweakSettings = "{\n"
        + "\t\"{mod}\": {\n"
        + "\t\t\"hero_damage\": 1.5\n"
        + "\t}\n"
        + "}\n";

    /// <summary>
    /// multiplier is read once when the script loads, so a later change to settings.json takes
    /// effect only on the next session. Example: a player's 10-damage hit becomes 15 at the default
    /// 1.5.
    /// </summary>
    const string CombatTweakLua = "-- {title}: a combat tweak.\n"
        + "--\n"
        + "-- Runs once per session, after the game's own scripts. Peldelix.on subscribes to an event the\n"
        + "-- game raises (the Mod API Guide lists them all: docs/modding/reference-events.md in the SDK);\n"
        + "-- e is a table of that event's fields.\n"
        + "\n"
        + "-- The multiplier lives in settings.json as \"{mod}.hero_damage\", so a player can tune it.\n"
        + "local multiplier = Peldelix.setting(\"{mod}.hero_damage\", 1.5)\n"
        + "\n"
        + "-- \"hit\": every hit, before it is delivered. e.damage is writable: assigning it changes what\n"
        + "-- the victim takes. e.attacker_player is 1 or 2 when a player's hero dealt the hit.\n"
        + "Peldelix.on(\"hit\", function(e)\n"
        + "\tif e.attacker_player ~= 0 then\n"
        + "\t\te.damage = e.damage * multiplier\n"
        + "\tend\n"
        + "\t-- return true  -- drops the hit entirely: no damage, no response\n"
        + "end)\n"
        + "\n"
        + "-- \"hero_downed\": a player's hero reached zero health. Returning true here skips the game's\n"
        + "-- knockdown, scar and revive flow and leaves the hero with 1 health.\n"
        + "Peldelix.on(\"hero_downed\", function(e)\n"
        + "\tPeldelix.log(\"{title}: player \" .. tostring(e.player) .. \"'s hero was downed\")\n"
        + "end)\n";

    /// <summary>
    /// Gold is clamped to cap before it is published, so the meter's value never exceeds its max. A
    /// purse of 1500 shows as 1000 of 1000, a full bar. A nil purse counts as 0.
    /// </summary>
    const string HudPieceLua = "-- {title}: a HUD piece fed from Lua.\n"
        + "--\n"
        + "-- Peldelix.publish(key, number) states a mod value; ui/hud.json reads it as \"mod:<key>\".\n"
        + "-- The meter here shows the hero's purse against a cap, under the health widget.\n"
        + "\n"
        + "local cap = 1000  -- the meter is full at this much gold\n"
        + "\n"
        + "-- \"tick\": once per game step, e.seconds that step's. Peldelix.hero(1) is\n"
        + "-- player one's hero, or nil before a session starts.\n"
        + "Peldelix.on(\"tick\", function(e)\n"
        + "\tlocal hero = Peldelix.hero(1)\n"
        + "\tif hero == nil then\n"
        + "\t\treturn\n"
        + "\tend\n"
        + "\tlocal gold = Peldelix.gold(hero) or 0\n"
        + "\tif gold > cap then\n"
        + "\t\tgold = cap\n"
        + "\tend\n"
        + "\tPeldelix.publish(\"{mod}.gold_share\", gold)\n"
        + "\tPeldelix.publish(\"{mod}.gold_cap\", cap)\n"
        + "end)\n";

    /// <summary>
    /// value and max read the two keys that HudPieceLua publishes; a renamed key in either file
    /// leaves the meter without data.
    /// </summary>
    const string HudPieceJson = "{\n"
        + "\t\"pieces\": [\n"
        + "\t\t{\n"
        + "\t\t\t\"id\": \"{mod}.gold_share\",\n"
        + "\t\t\t\"kind\": \"meter\",\n"
        + "\t\t\t\"follow\": \"group.PlayerHealth.PlayerHealth\",\n"
        + "\t\t\t\"followElement\": \"BarMax, Bar\",\n"
        + "\t\t\t\"offset\": [0, 3],\n"
        + "\t\t\t\"size\": [0, 6],\n"
        + "\t\t\t\"value\": \"mod:{mod}.gold_share\",\n"
        + "\t\t\t\"max\": \"mod:{mod}.gold_cap\",\n"
        + "\t\t\t\"fill\": \"#d8b23a\",\n"
        + "\t\t\t\"back\": \"#000000b8\"\n"
        + "\t\t}\n"
        + "\t]\n"
        + "}\n";

    /// <summary>
    /// The description is wrapped in double quotes because its text contains a comma, which would
    /// otherwise split the CSV row.
    /// </summary>
    const string HudPieceBabel = "key,value\n"
        + "{MOD}_GOLD_SHARE_NAME,Gold\n"
        + "{MOD}_GOLD_SHARE_DESCRIPTION,\"The hero's purse, shown as a share of a thousand gold.\"\n";

    /// <summary>
    /// The pause-root entry is a patch that adds one row opening "{mod}.menu". Both row commands
    /// call functions in the {id}_menu table that ModMenuLua defines, and the gold row passes "100"
    /// as the argument.
    /// </summary>
    const string ModMenuJson = "{\n"
        + "\t\"menus\": {\n"
        + "\t\t\"pause-root\": {\n"
        + "\t\t\t\"patch\": true,\n"
        + "\t\t\t\"entries\": [\n"
        + "\t\t\t\t{ \"name\": \"{mod}.menu\", \"tag\": \"{MOD}_MENU\", \"opens\": \"{mod}.menu\", \"hostOnly\": true }\n"
        + "\t\t\t]\n"
        + "\t\t},\n"
        + "\t\t\"{mod}.menu\": {\n"
        + "\t\t\t\"title\": \"{MOD}_MENU\",\n"
        + "\t\t\t\"entries\": [\n"
        + "\t\t\t\t{ \"name\": \"greet\", \"tag\": \"{MOD}_MENU_GREET\", \"command\": \"Mod:lua:{id}_menu.greet\" },\n"
        + "\t\t\t\t{ \"name\": \"gold\", \"tag\": \"{MOD}_MENU_GOLD\", \"command\": \"Mod:lua:{id}_menu.give_gold:100\" }\n"
        + "\t\t\t]\n"
        + "\t\t}\n"
        + "\t}\n"
        + "}\n";

    /// <summary>
    /// {id}_menu has to be global because row commands look functions up by name. In give_gold, an
    /// argument of "100" becomes 100 through tonumber, and a non-numeric one gives 0.
    /// </summary>
    const string ModMenuLua = "-- {title}: a menu of the mod's own.\n"
        + "--\n"
        + "-- ui/templates.json defines the menu \"{mod}.menu\" and a row on the pause list that opens it.\n"
        + "-- A row whose command is Mod:lua:<function>[:<arg>] calls that global function as\n"
        + "-- function(arg, e): arg is the text after the second colon (nil when there is none), e the\n"
        + "-- row's mod_menu_row event (e.menu, e.row, e.player, e.mod).\n"
        + "\n"
        + "{id}_menu = {}\n"
        + "\n"
        + "function {id}_menu.greet(arg, e)\n"
        + "\tPeldelix.log(\"{title}: hello, player \" .. tostring(e.player))\n"
        + "end\n"
        + "\n"
        + "-- The player who chose the row gets the gold: e.player is 1 or 2.\n"
        + "function {id}_menu.give_gold(arg, e)\n"
        + "\tlocal hero = Peldelix.hero(e.player)\n"
        + "\tif hero ~= nil then\n"
        + "\t\tPeldelix.give_gold(hero, tonumber(arg) or 0)\n"
        + "\tend\n"
        + "end\n"
        + "\n"
        + "-- Every row of the menu raises mod_menu_row, whatever its command.\n"
        + "Peldelix.on(\"mod_menu_row\", function(e)\n"
        + "\tPeldelix.log(\"{title}: \" .. tostring(e.menu) .. \"/\" .. tostring(e.row) .. \" chosen\")\n"
        + "end)\n";

    /// <summary>
    /// These keys are the tags and title used in ModMenuJson. "Take 100 gold" matches the ":100"
    /// argument of the gold row's command.
    /// </summary>
    const string ModMenuBabel = "key,value\n"
        + "{MOD}_MENU,{title}\n"
        + "{MOD}_MENU_GREET,Say hello\n"
        + "{MOD}_MENU_GOLD,Take 100 gold\n";

    /// <summary>
    /// The row's command names {id}_frontend.ask, so this JSON and FrontEndLua must get the same
    /// {id} replacement.
    /// </summary>
    const string FrontEndJson = "{\n"
        + "\t\"menus\": {\n"
        + "\t\t\"frontend-root\": {\n"
        + "\t\t\t\"patch\": true,\n"
        + "\t\t\t\"entries\": [\n"
        + "\t\t\t\t{ \"name\": \"{mod}.title\", \"tag\": \"{MOD}_TITLE_ROW\", \"command\": \"Mod:lua:{id}_frontend.ask\" }\n"
        + "\t\t\t]\n"
        + "\t\t}\n"
        + "\t}\n"
        + "}\n";

    /// <summary>
    /// asked holds the id that menu_box returned, so any other box's answer is ignored, and it is
    /// cleared once answered. Option 0 gives the hello notice, other non-negative options give
    /// goodbye, and a negative option shows nothing. When e is nil, player 0 is used.
    /// </summary>
    const string FrontEndLua = "-- {title} on the title screen (mod/frontend.lua).\n"
        + "--\n"
        + "-- No game runs here: no hero, no save, no world. This file runs in the front end's own Lua,\n"
        + "-- the current presentation's, where Peldelix offers notice, menu_box, message_box, open_menu,\n"
        + "-- publish/value and log, and the events mod_menu_row, mod_menu_box, mod_message_box and\n"
        + "-- mod_notice (Peldelix.frontend is true). ui/templates.json adds a row to the title's menu whose\n"
        + "-- command calls {id}_frontend.ask; the box's answer comes back as mod_menu_box.\n"
        + "\n"
        + "{id}_frontend = {}\n"
        + "\n"
        + "local asked = nil\n"
        + "\n"
        + "function {id}_frontend.ask(arg, e)\n"
        + "\tasked = Peldelix.menu_box(\"{title}\", \"Pick one.\", { \"Hello\", \"Goodbye\" }, e and e.player or 0)\n"
        + "end\n"
        + "\n"
        + "Peldelix.on(\"mod_menu_box\", function(e)\n"
        + "\tif asked == nil or e.id ~= asked then\n"
        + "\t\treturn\n"
        + "\tend\n"
        + "\tasked = nil\n"
        + "\tif e.option >= 0 then\n"
        + "\t\tPeldelix.notice(\"{title}\", e.option == 0 and \"Hello from the title screen.\" or \"Goodbye.\", 0, e.player)\n"
        + "\tend\n"
        + "end)\n"
        + "\n"
        + "Peldelix.on(\"mod_notice\", function(e)\n"
        + "\tPeldelix.log(\"{title}: notice \" .. tostring(e.id) .. \" gone (\" .. tostring(e.outcome) .. \")\")\n"
        + "end)\n";

    /// <summary>
    /// The single key is the tag of the title-screen row in FrontEndJson.
    /// </summary>
    const string FrontEndBabel = "key,value\n"
        + "{MOD}_TITLE_ROW,{title}\n";

    /// <summary>
    /// It publishes the raw purse each tick, with no cap, under the key that HudTextJson's text
    /// reads.
    /// </summary>
    const string HudTextLua = "-- {title}: a line of HUD text fed from Lua.\n"
        + "--\n"
        + "-- A text piece's \"text\" is a literal, a Babel tag, or mod:<key> — a value Peldelix.publish\n"
        + "-- states — drawn through its \"format\". An unpublished value draws nothing.\n"
        + "\n"
        + "Peldelix.on(\"tick\", function(e)\n"
        + "\tlocal hero = Peldelix.hero(1)\n"
        + "\tif hero == nil then\n"
        + "\t\treturn\n"
        + "\tend\n"
        + "\tPeldelix.publish(\"{mod}.gold\", Peldelix.gold(hero) or 0)\n"
        + "end)\n";

    /// <summary>
    /// The format "{0:0} gold" survives Fill because only {mod}, {MOD} and {title} are replaced.
    /// </summary>
    const string HudTextJson = "{\n"
        + "\t\"pieces\": [\n"
        + "\t\t{\n"
        + "\t\t\t\"id\": \"{mod}.gold_text\",\n"
        + "\t\t\t\"kind\": \"text\",\n"
        + "\t\t\t\"anchor\": [1, 0],\n"
        + "\t\t\t\"offset\": [-48, 40],\n"
        + "\t\t\t\"text\": \"mod:{mod}.gold\",\n"
        + "\t\t\t\"format\": \"{0:0} gold\",\n"
        + "\t\t\t\"size\": 18,\n"
        + "\t\t\t\"colour\": \"#d8b23a\",\n"
        + "\t\t\t\"align\": \"right\"\n"
        + "\t\t}\n"
        + "\t]\n"
        + "}\n";

    /// <summary>
    /// on_cast and on_hit hold Lua source, and their inner strings use single quotes so they need
    /// no JSON escaping. Fill also substitutes the {mod} inside the setting key, matching the
    /// chill_seconds entry in CustomSpellSettings.
    /// </summary>
    const string CustomSpellJson = "{\n"
        + "\t\"replaces\": \"Chaos\",\n"
        + "\t\"name\": \"Frost Nova\",\n"
        + "\t\"description\": \"A ring of frost that chills everything it touches.\",\n"
        + "\t\"damage\": 1.3,\n"
        + "\t\"on_cast\": \"Peldelix.log('frost cast')\",\n"
        + "\t\"on_hit\": \"Peldelix.log('frost hit ' .. tostring(e.victim) .. ' chilled for ' .. tostring(Peldelix.setting('{mod}.chill_seconds', 2)) .. 's')\"\n"
        + "}\n";

    /// <summary>
    /// 2 matches the default that on_hit passes to Peldelix.setting.
    /// </summary>
    const string CustomSpellSettings = "{\n"
        + "\t\"{mod}\": {\n"
        + "\t\t\"chill_seconds\": 2\n"
        + "\t}\n"
        + "}\n";

    /// <summary>
    /// Built by concatenation instead of Fill because part of the text comes from the event
    /// catalogue. The mod id and title are inserted directly into the Lua.
    /// </summary>
    static string QuestHooksLua(string mod, string title)
    {
        // The header sets up PeldelixModSave with "or {}" so that an existing table is kept. The
        // kills and items keys are prefixed by the mod id.
        var s = new StringBuilder();
        s.Append("-- ").Append(title).Append(": quest-style hooks.\n")
         .Append("--\n")
         .Append("-- Each handler runs when the game reaches that seam; e carries the event's fields, listed\n")
         .Append("-- above each body. What a mod puts in PeldelixModSave persists with the save game.\n")
         .Append("\n")
         .Append("PeldelixModSave = PeldelixModSave or {}\n")
         .Append("local kills_key = \"").Append(mod).Append(".kills\"\n")
         .Append("local items_key = \"").Append(mod).Append(".items\"\n")
         .Append("\n");
        // Each call goes through Handler, which throws if the catalogue lacks the event, so these
        // three events must exist whenever this template's files are generated.
        s.Append(Handler("level_loaded", "\tPeldelix.log(\"" + title + ": entered \" .. tostring(e.level) .. (e.from_save and \" from a save\" or \"\"))\n"));
        s.Append('\n');
        // Only items given to a player (player not 0) are counted, incrementing the saved count
        // from 0 when it is absent.
        s.Append(Handler("item_added", "\tif e.player ~= 0 then\n"
            + "\t\tPeldelixModSave[items_key] = (PeldelixModSave[items_key] or 0) + 1\n"
            + "\t\tPeldelix.log(\"" + title + ": player \" .. tostring(e.player) .. \" received item \" .. tostring(e.definition))\n"
            + "\tend\n"));
        s.Append('\n');
        // Only kills with a player killer are counted. The running total is logged straight after
        // the increment, so the first kill logs "1 so far".
        s.Append(Handler("entity_died", "\tif e.killer_player ~= 0 then\n"
            + "\t\tPeldelixModSave[kills_key] = (PeldelixModSave[kills_key] or 0) + 1\n"
            + "\t\tPeldelix.log(\"" + title + ": \" .. tostring(Peldelix.name(e.entity)) .. \" slain; \" .. tostring(PeldelixModSave[kills_key]) .. \" so far\")\n"
            + "\tend\n"));
        // These two events are optional: each one is appended, using the catalogue's own Lua
        // template, only when ModApi.Find returns it.
        foreach (var name in new[] { "quest_state", "dialogue" })
            if (ModApi.Find(name) is { } ev)
                s.Append('\n').Append("-- ").Append(ev.Summary).Append('\n').Append(ModApi.LuaTemplate(ev));
        return s.ToString();
    }

    /// <summary>
    /// Writes one Peldelix.on block: the event summary, a commented list of fields, the caller's
    /// body, an optional cancel hint, then the closing "end)". The body must be tab-indented and
    /// end with a newline, because it is appended verbatim.
    /// </summary>
    static string Handler(string luaName, string body)
    {
        // An unknown event name fails here instead of producing a script that subscribes to
        // nothing.
        var ev = ModApi.Find(luaName) ?? throw new InvalidOperationException($"no event '{luaName}' in the catalog");
        var s = new StringBuilder();
        s.Append("-- ").Append(ev.Summary).Append('\n');
        // It uses the catalogue's LuaName instead of the luaName argument, so the subscribed name
        // is the one the catalogue records.
        s.Append("Peldelix.on(\"").Append(ev.LuaName).Append("\", function(e)\n");
        // Fields whose type ends in '*' are left out of the listed comments; every other field
        // gets a line.
        foreach (var field in ev.Fields.Where(f => !f.Type.EndsWith('*')))
            s.Append("\t-- e.").Append(field.Name).Append(": ").Append(field.Meaning).Append('\n');
        s.Append(body);
        // The "return true" hint appears only for events the catalogue marks as cancellable,
        // followed by that event's own cancel text.
        if (ev.Cancellable)
            s.Append("\t-- return true  -- ").Append(ev.Cancel).Append('\n');
        s.Append("end)\n");
        return s.ToString();
    }
    /// <summary>
    /// Written alongside native/handler.cpp, which ModApi.NativeTemplate produces for the
    /// catalogue's "hit" event.
    /// </summary>
    const string NativeReadme = "# {title}\n"
        + "\n"
        + "A native mod: C++ under `native/` against `core/peldelix_mod.h`.\n"
        + "\n"
        + "The launcher compiles every `native/*.cpp` of an enabled mod into the game module when the\n"
        + "game is built (allow the mod's native code when the launcher asks). `native/handler.cpp`\n"
        + "subscribes to the Hit event with `PELDELIX_MOD_ON(Hit, OnHit)`; its fields are listed in the\n"
        + "handler, and `e.damage` is writable. A guest function no event covers is hooked by its config\n"
        + "name with `REX_EXTERN(name) { ... }` and `PELDELIX_MOD_ORIGINAL(name)`.\n"
        + "\n"
        + "The Mod Studio's Guide (Script API & Hard Mods) and the Mod API Guide (`docs/modding/` in the SDK) describe every event and\n"
        + "helper; `PeldelixModApi.NewNativeHandler(event, file)` writes a skeleton for any of them.\n";

    /// <summary>
    /// The match is case-insensitive and ordinal, so "HUD_PIECE" finds "hud_piece". The first match
    /// in All's order wins, and null is returned when none matches.
    /// </summary>
    public static ModTemplate? Find(string id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A green flame effect: one emitter whose generic timelines are empty
    /// but for a few constant slots, and one system of two visuals sharing
    /// one flame atlas — an opaque self-lit core and delayed puffs.
    /// </summary>
    static string FxEffectJson(string mod)
    {
        // The name must match the PathOf argument in All and the "{mod}_green_flame" that
        // FxEffectLua passes to Peldelix.play_fx, or the effect's file and the Lua call point at
        // different effects.
        var def = new Engine_FxEffectJson.Definition { Name = mod + "_green_flame", UpdateFrequency = 1 };
        // There is one emitter, starting with 4 particles, capped at 48, and spawning within a
        // 0.15 radius.
        var emitter = new FxEmitter
        {
            TypeId = 0, SubType = 1, MaxActive = 48f, InitialNum = 4f, SpawnRadius = 0.15f,
        };
        // All 28 generic slots get a timeline. Slots 2, 4, 5 and 11 carry one key pair whose first
        // element is 0, and every other slot gets an empty key list.
        for (var slot = 0; slot < 28; slot++)
        {
            (float, float)[] keys = slot switch
            {
                2 => new[] { (0f, 24f) },
                4 => new[] { (0f, 0.6f) },
                5 => new[] { (0f, 0.2f) },
                11 => new[] { (0f, 1f) },
                _ => Array.Empty<(float, float)>(),
            };
            // MakeTimeline receives the slot index as well as its keys, so each timeline is built
            // for its own slot.
            emitter.Generic[slot] = Engine_FxBank.MakeTimeline(slot, keys);
        }
        // The four vector timelines use indices 0 to 3, and the last of them is assigned to
        // LightColour.
        emitter.Vec0 = Engine_FxBank.MakeVecTimeline(0);
        emitter.Vec1 = Engine_FxBank.MakeVecTimeline(1);
        emitter.Vec2 = Engine_FxBank.MakeVecTimeline(2);
        emitter.LightColour = Engine_FxBank.MakeVecTimeline(3);
        // This runs only after every generic and vector timeline has been assigned, so it sees the
        // final ones.
        Engine_FxBank.LinkParameters(emitter);
        // Both visuals use the same texture on a 4 by 4 frame grid at frame speed 20. Each ColorSq
        // is its Color squared component by component: 0.4, 1, 0.5 gives 0.16, 1, 0.25, and 0.1,
        // 0.5, 0.2 gives 0.01, 0.25, 0.04. The puffs' InvSpan of 1/30 is the reciprocal of their
        // 30 DelayFrames.
        var system = new FxSystemDef { Mode = 1, LastStartFrames = 30, ChildCount = 1, Visuals =
        {
            // the core: opaque and self-lit
            new FxVisual { HasTexture = true, Texture = @"art\fx\pfx_textures\fxt_flames_double_03.tex", TexCols = 4, TexRows = 4, FrameSpeed = 20,
                HasColor = true, Color = new[] { 0.4f, 1f, 0.5f }, ColorSq = new float[] { 0.16f, 1f, 0.25f },
                HasSize = true, SizeX = 0.5f, SizeY = 0.7f,
                HasSelfIllum = true, SelfIllum = 1f, HasAlpha = true, Alpha = 1f },
            // puffs: darker, starting transparent after a delay
            new FxVisual { HasTexture = true, Texture = @"art\fx\pfx_textures\fxt_flames_double_03.tex", TexCols = 4, TexRows = 4, FrameSpeed = 20,
                HasColor = true, Color = new[] { 0.1f, 0.5f, 0.2f }, ColorSq = new float[] { 0.01f, 0.25f, 0.04f },
                HasSize = true, SizeX = 0.2f, SizeY = 0.3f,
                HasSelfIllum = true, SelfIllum = 1f, HasAlpha = true, Alpha = 0f, Delay = 1f, DelayFrames = 30, InvSpan = 1f / 30 },
        }};
        // The definition holds one emitter and one system, so index 0 is the only valid index into
        // either list.
        def.Emitters.Add(emitter);
        def.Systems.Add(system);
        // A single part is added after the emitter and the system.
        def.Parts.Add(new FxEffectPart(0, 0, 1, 0, -1));
        // This is the same serialiser the FX Lab uses, so the file can be reopened and edited
        // there.
        return Engine_FxEffectJson.Serialize(def);
    }

    /// <summary>
    /// Placeholders are replaced in order {mod}, {MOD}, {title}. The title goes in last, so braces
    /// inside a title stay literal, and {id} is left untouched for the callers that replace it
    /// afterwards.
    /// </summary>
    static string Fill(string text, string mod, string title) => text
        .Replace("{mod}", mod)
        .Replace("{MOD}", mod.ToUpperInvariant())
        .Replace("{title}", title);
}
