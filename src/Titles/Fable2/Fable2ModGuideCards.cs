/*
 * Holds the fixed text of the mod-creation guide: cards grouped into arrays, each built from a
 * heading, three numbers and a body string, and For picks which array a page shows. The caller
 * passes a page key and whether it wants the cards for the page's closing position; the pair is
 * matched exactly, so a key spelled any other way gets no cards. Nothing here is computed: the
 * arrays are built once when the class is first used, and the same instances are handed out on
 * every call.
 */
using System.Collections.Generic;
using Peldelix.Mods;

namespace Peldelix.Titles.Fable2;

/// The mod-creation guide cards, per page.
public static class Fable2ModGuideCards
{
    private static readonly ModGuideCard[] ScriptApi =
    {
        new(
            "⚙ Hard mods — native code",
            1.00f, 0.60f, 0.40f,
            "A hard mod ships C++ under native/. The launcher compiles it into the game code when the mod "
            + "is enabled, after the player allows that mod's native code once per version.\n\n"
            + "SetNativeSource(fileName, source) — writes native/<fileName>.\n"
            + "GetNativeOverrides() — the game functions the mod overrides, read from its sources.\n"
            + "CheckNativeConflicts() — functions this mod replaces (its hook never calls the original) "
                + "while peldelix or another enabled mod hooks them too; any one refuses the build.\n"
            + "GetNativeChains() — functions shared with other owners and the order their hooks run in.\n"
            + "GetNativeHeaderPath() — core/peldelix_mod.h, the header native mods compile against.\n\n"
            + "In the source:\n"
            + "  #include \"core/peldelix_mod.h\"\n"
            + "  PELDELIX_MOD_ORIGINAL(rex_CPlayer_SetLookAtButtonDown);   // the game's own body, as __imp__<name>\n"
            + "  REX_EXTERN(rex_CPlayer_SetLookAtButtonDown) { REX_FUNC_PROLOGUE(); ...; "
                + "__imp__rex_CPlayer_SetLookAtButtonDown(ctx, base); }\n"
            + "  static void Tick(PPCContext* ctx, uint8_t* base, float seconds) { ... }\n"
            + "  PELDELIX_MOD_ON_TICK(Tick);   // runs Tick once per game step\n\n"
            + "  • Hook functions by their config names (Fable2/versions/*/peldelix_config.toml), never sub_ "
                + "addresses — the names hold for both game builds.\n"
            + "  • Shared functions chain. When two mods (or a mod and peldelix) hook one function, the launcher "
                + "compiles each hook under its own symbol and links them in load order: the higher mod's "
                + "__imp__<name> call reaches the lower mod's hook, and the lowest reaches the game. A hook "
                + "that returns without calling the original stops the chain, which is what a gate means. "
                + "A hook that never calls the original replaces the body and must be the only owner of that "
                + "function.\n"
            + "  • Depend on another mod with requires = [\"souls_combat >= 0.1\"] in mod.toml. The required "
                + "mod is placed beneath this one and its native/include/ is on this mod's include path, so "
                + "its exported C functions and its published values (peldelix::mods::Published) are directly "
                + "usable. after = [\"hd-ui\"] orders without requiring.\n"
            + "  • Helpers: peldelix_mod_player_hero, peldelix_mod_local_hero, peldelix_mod_component, "
                + "peldelix_mod_run_game_lua, peldelix_mod_game_lua_int, peldelix_mod_lua_generation, "
                + "peldelix::mods::LoadU32/LoadF32/StoreU8/StoreU32/StoreF32, IsPlayerHero, CallGuest, CallVirtual.\n"
            + "  • Values join native code to the UI: a value that is each player's goes in the player store "
                + "(peldelix_mod_player_set(p, \"my_mod.mana\", v)) and is read as \"player:my_mod.mana\" for whichever "
                + "player a HUD piece or page belongs to; one value for everyone is published "
                + "(peldelix::mods::Publish) and read as \"mod:my_mod.mana\". Settings (peldelix::mods::Setting(key, "
                + "fallback)) are tunables, never a command channel: a choice the UI makes is an engine pick "
                + "or event."),
        new(
            "🗡\uFE0F Worked example: Souls Combat",
            0.60f, 0.90f, 0.60f,
            "The bundled Souls Combat mod is built from exactly these pieces — mod/init.lua (enemy pacing), "
            + "native/ (stamina, roll, guard, lock-on, mana), ui/hud.json (the mana and stamina copies of the "
                + "health bar, one record each for both players), ui/abilities.json (the Stamina ability, run by "
                + "the engine), its Babel text and its icons. Its source folder is Fable2/mods-src/souls_combat "
                + "in the peldelix tree; to take it apart or start a mod from it:\n\n"
            + "  var api := PeldelixModApi.new()\n"
            + "  api.CreateMod(\"my_combat\", \"My Combat\", \"Me\", \"Souls Combat, my way\")\n"
            + "  api.ImportFolder(\"/path/to/Fable2/mods-src/souls_combat\")\n"
            + "  api.SetText(\"SOULS_COMBAT_STAMINA_NAME\", \"Endurance\")\n"
            + "  print(api.ReadText(\"ui/hud.json\"))   # a Set* call replaces the whole record it names, "
                + "so start from what is there\n\n"
            + "Then enable it in the launcher's Mods panel; the game code is rebuilt with its native sources "
                + "on the next Play."),
    };

    /// <summary>
    /// The one card for the closing position of the events page, naming the events each of the two
    /// bundled hard mods relies on. It reuses the same three numbers as the Souls Combat card
    /// above.
    /// </summary>
    private static readonly ModGuideCard[] EventsClosing =
    {
        new(
            "🗡\uFE0F Worked examples: Souls Combat and Spell Weaving",
            0.60f, 0.90f, 0.60f,
            "Both bundled hard mods are built on these events (Fable2/mods-src/souls_combat, "
            + "Fable2/mods-src/spell_weaving in the peldelix tree): stamina spends on MeleeSwing and "
            + "RollStarted and refuses on AbilityRequest and Roll; the guard breaks through Block; "
            + "poise absorbs through HitResponse; the lock-on toggles through GameAction; mana charges "
            + "through SpellCharge, SpellChargeLevel and SpellLaunched; the weave stands its base in "
            + "through SpellLaunch and casts the partner from HitLanded with peldelix_mod_cast_spell. "
            + "Neither hooks a game function by name: the look-at writer, the vortex and the "
            + "fireball's impact are events too (look_at_button, vortex_started / vortex_ended, "
            + "fireball_impact), so both mods are Lua on the API alone."),
    };

    /// <summary>
    /// The tuple switch matches page and flag together, so only two pairs return cards:
    /// ("script-api", false) and ("events", true). Any other pair, such as ("script-api", true), an
    /// unknown page or a null page, falls through to a shared empty array, so callers always get a
    /// list and never null.
    /// </summary>
    public static IReadOnlyList<ModGuideCard> For(string page, bool closing) => (page, closing) switch
    {
        ("script-api", false) => ScriptApi,
        ("events", true) => EventsClosing,
        _ => System.Array.Empty<ModGuideCard>(),
    };
}
