/*
 * Declares the Godot signals the host node raises toward mods, one delegate per signal, with no
 * logic of its own. Godot's C# source generator reads each [Signal] delegate and registers a
 * signal named after the delegate minus its "EventHandler" suffix, so "tickEventHandler" becomes
 * the signal "tick". The class is partial so the generator can add the matching SignalName
 * constants, C# events and emit helpers to it. Every payload is an untyped dictionary, so the keys
 * inside each one are a convention between emitter and listener that the compiler cannot check.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Godot.Collections;

namespace Peldelix.Mods;

/// <summary>
/// Node through which game events and replies are signalled to mods.
/// </summary>
public partial class PeldelixHost : Node
{
    // Game->mod events.
    [Signal] public delegate void mod_eventEventHandler(string name, Dictionary e);

    /// <summary>
    /// Pairs a 64-bit numeric id with a result dictionary. Long maps to Godot's 64-bit integer
    /// Variant, so the id keeps its full width when it reaches script listeners.
    /// </summary>
    [Signal] public delegate void replyEventHandler(long id, Dictionary result);

    /// <summary>
    /// From here on, each signal carries only a payload dictionary and its name alone identifies
    /// the event. A listener that connects by string must use the exact snake_case name left after
    /// the suffix is stripped, so renaming a delegate renames the signal and silently detaches
    /// those listeners.
    /// </summary>
    [Signal] public delegate void tickEventHandler(Dictionary e);
    [Signal] public delegate void hero_readyEventHandler(Dictionary e);
    [Signal] public delegate void hero_goneEventHandler(Dictionary e);
    [Signal] public delegate void lua_readyEventHandler(Dictionary e);
    [Signal] public delegate void save_loadedEventHandler(Dictionary e);
    [Signal] public delegate void game_actionEventHandler(Dictionary e);
    [Signal] public delegate void ability_requestEventHandler(Dictionary e);
    [Signal] public delegate void melee_swingEventHandler(Dictionary e);
    [Signal] public delegate void roll_can_startEventHandler(Dictionary e);
    [Signal] public delegate void roll_startedEventHandler(Dictionary e);
    [Signal] public delegate void blockEventHandler(Dictionary e);
    [Signal] public delegate void anim_eventEventHandler(Dictionary e);
    [Signal] public delegate void hitEventHandler(Dictionary e);
    [Signal] public delegate void hit_landedEventHandler(Dictionary e);
    [Signal] public delegate void hit_responseEventHandler(Dictionary e);
    [Signal] public delegate void spell_chargeEventHandler(Dictionary e);
    [Signal] public delegate void spell_charge_levelEventHandler(Dictionary e);
    [Signal] public delegate void spell_launchEventHandler(Dictionary e);
    [Signal] public delegate void spell_launchedEventHandler(Dictionary e);
    [Signal] public delegate void spell_createdEventHandler(Dictionary e);
    [Signal] public delegate void experienceEventHandler(Dictionary e);
    [Signal] public delegate void entity_diedEventHandler(Dictionary e);
    [Signal] public delegate void hero_downedEventHandler(Dictionary e);
    /// <summary>
    /// Like every signal here, damage exposes no typed fields. A listener reading a key the emitter
    /// did not set gets nothing back rather than a compile error, so key names must stay in step on
    /// both sides.
    /// </summary>
    [Signal] public delegate void damageEventHandler(Dictionary e);
    [Signal] public delegate void level_loadedEventHandler(Dictionary e);
    [Signal] public delegate void level_unloadingEventHandler(Dictionary e);
    [Signal] public delegate void game_savingEventHandler(Dictionary e);
    [Signal] public delegate void item_addedEventHandler(Dictionary e);
    [Signal] public delegate void item_usedEventHandler(Dictionary e);
    [Signal] public delegate void held_itemEventHandler(Dictionary e);
    [Signal] public delegate void weapon_equippedEventHandler(Dictionary e);
    [Signal] public delegate void ability_levelEventHandler(Dictionary e);
    [Signal] public delegate void goldEventHandler(Dictionary e);
    [Signal] public delegate void relationEventHandler(Dictionary e);
    [Signal] public delegate void input_actionEventHandler(Dictionary e);
    [Signal] public delegate void quest_startedEventHandler(Dictionary e);
    [Signal] public delegate void quest_endedEventHandler(Dictionary e);
    [Signal] public delegate void quest_objectiveEventHandler(Dictionary e);
    [Signal] public delegate void dialogueEventHandler(Dictionary e);
    [Signal] public delegate void entity_spawnedEventHandler(Dictionary e);
    [Signal] public delegate void entity_removedEventHandler(Dictionary e);
    [Signal] public delegate void expression_startedEventHandler(Dictionary e);
    [Signal] public delegate void renownEventHandler(Dictionary e);
    [Signal] public delegate void moralityEventHandler(Dictionary e);
    [Signal] public delegate void purityEventHandler(Dictionary e);
    [Signal] public delegate void marriageEventHandler(Dictionary e);
    [Signal] public delegate void dog_trickEventHandler(Dictionary e);
    [Signal] public delegate void ranged_shotEventHandler(Dictionary e);
    [Signal] public delegate void status_effectEventHandler(Dictionary e);
    [Signal] public delegate void target_changedEventHandler(Dictionary e);
    [Signal] public delegate void opinion_deedEventHandler(Dictionary e);
    [Signal] public delegate void opinion_modifiedEventHandler(Dictionary e);
    [Signal] public delegate void time_of_dayEventHandler(Dictionary e);
    [Signal] public delegate void weather_themeEventHandler(Dictionary e);
    [Signal] public delegate void sleep_menuEventHandler(Dictionary e);
    [Signal] public delegate void travelEventHandler(Dictionary e);
    [Signal] public delegate void fast_travelEventHandler(Dictionary e);
    [Signal] public delegate void menu_openedEventHandler(Dictionary e);
    [Signal] public delegate void menu_closedEventHandler(Dictionary e);
    [Signal] public delegate void menu_screenEventHandler(Dictionary e);
    [Signal] public delegate void weather_regionEventHandler(Dictionary e);
    [Signal] public delegate void sleep_chosenEventHandler(Dictionary e);
    [Signal] public delegate void slow_timeEventHandler(Dictionary e);
    [Signal] public delegate void summonedEventHandler(Dictionary e);
    /// <summary>
    /// To add another event, declare one more delegate in this form with the EventHandler suffix
    /// and Variant-compatible parameters; the generator then supplies its SignalName entry and
    /// event automatically.
    /// </summary>
    [Signal] public delegate void crimeEventHandler(Dictionary e);
}
