/*
 * Declares the Godot signals a PeldelixHost node exposes to scripts, along with the public
 * properties and private state that the class keeps. Godot's C# source generator turns each
 * [Signal] delegate ending in EventHandler into a signal named after the part before that suffix.
 * Listeners therefore connect to names such as tick, hit_landed or value_changed. Most signals
 * carry a single GodotObject context, while a few carry nothing, a string key, a numeric id or a
 * Variant value. [GlobalClass] registers the node type with the editor, so it can be added to a
 * scene by its class name.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;

namespace Peldelix.Mods;

[GlobalClass]
public partial class PeldelixHost : Node
{
    /// <summary>
    /// Emits a string key together with a payload object. A GDScript handler connected to mod_event
    /// must take two parameters, key then data, to match the declared argument list.
    /// </summary>
    [Signal] public delegate void mod_eventEventHandler(string key, GodotObject data);
    /// <summary>
    /// The long id reaches GDScript as a 64-bit int. The data argument is a GodotObject, so a
    /// listener must read whatever it needs from that object rather than from the signal's
    /// arguments.
    /// </summary>
    [Signal] public delegate void replyEventHandler(long id, GodotObject data);
    /// <summary>
    /// tick, hero_ready, hero_gone, lua_ready and save_loaded declare no parameters, so their
    /// handlers are called with no arguments and learn only that the event fired.
    /// </summary>
    [Signal] public delegate void tickEventHandler();
    [Signal] public delegate void hero_readyEventHandler();
    [Signal] public delegate void hero_goneEventHandler();
    [Signal] public delegate void lua_readyEventHandler();
    [Signal] public delegate void save_loadedEventHandler();
    /// <summary>
    /// game_action and ability_request pass just a string key, with no context object.
    /// </summary>
    [Signal] public delegate void game_actionEventHandler(string key);
    [Signal] public delegate void ability_requestEventHandler(string key);
    /// <summary>
    /// From melee_swing on, signals carry one GodotObject named ctx. The declaration fixes only the
    /// argument's type, not its fields, so listeners must agree with the emitter on what the object
    /// holds. For example, hit_landed arrives in GDScript as hit_landed with one Object argument,
    /// connectable as host.hit_landed.connect(func(ctx): ...).
    /// </summary>
    [Signal] public delegate void melee_swingEventHandler(GodotObject ctx);
    [Signal] public delegate void roll_can_startEventHandler(GodotObject ctx);
    [Signal] public delegate void roll_startedEventHandler(GodotObject ctx);
    [Signal] public delegate void blockEventHandler(GodotObject ctx);
    [Signal] public delegate void anim_eventEventHandler(GodotObject ctx);
    [Signal] public delegate void hitEventHandler(GodotObject ctx);
    [Signal] public delegate void hit_landedEventHandler(GodotObject ctx);
    [Signal] public delegate void hit_responseEventHandler(GodotObject ctx);
    [Signal] public delegate void spell_chargeEventHandler(GodotObject ctx);
    [Signal] public delegate void spell_charge_levelEventHandler(GodotObject ctx);
    [Signal] public delegate void spell_launchEventHandler(GodotObject ctx);
    [Signal] public delegate void spell_launchedEventHandler(GodotObject ctx);
    [Signal] public delegate void spell_createdEventHandler(GodotObject ctx);
    [Signal] public delegate void experienceEventHandler(GodotObject ctx);
    [Signal] public delegate void entity_diedEventHandler(GodotObject ctx);
    [Signal] public delegate void hero_downedEventHandler(GodotObject ctx);
    [Signal] public delegate void damageEventHandler(GodotObject ctx);
    [Signal] public delegate void level_loadedEventHandler(GodotObject ctx);
    [Signal] public delegate void level_unloadingEventHandler(GodotObject ctx);
    [Signal] public delegate void game_savingEventHandler(GodotObject ctx);
    [Signal] public delegate void item_addedEventHandler(GodotObject ctx);
    [Signal] public delegate void item_usedEventHandler(GodotObject ctx);
    [Signal] public delegate void held_itemEventHandler(GodotObject ctx);
    [Signal] public delegate void weapon_equippedEventHandler(GodotObject ctx);
    [Signal] public delegate void ability_levelEventHandler(GodotObject ctx);
    [Signal] public delegate void goldEventHandler(GodotObject ctx);
    [Signal] public delegate void relationEventHandler(GodotObject ctx);
    [Signal] public delegate void input_actionEventHandler(GodotObject ctx);
    [Signal] public delegate void quest_startedEventHandler(GodotObject ctx);
    [Signal] public delegate void quest_endedEventHandler(GodotObject ctx);
    [Signal] public delegate void quest_objectiveEventHandler(GodotObject ctx);
    [Signal] public delegate void dialogueEventHandler(GodotObject ctx);
    [Signal] public delegate void entity_spawnedEventHandler(GodotObject ctx);
    [Signal] public delegate void entity_removedEventHandler(GodotObject ctx);
    [Signal] public delegate void expression_startedEventHandler(GodotObject ctx);
    [Signal] public delegate void renownEventHandler(GodotObject ctx);
    [Signal] public delegate void moralityEventHandler(GodotObject ctx);
    [Signal] public delegate void purityEventHandler(GodotObject ctx);
    [Signal] public delegate void marriageEventHandler(GodotObject ctx);
    [Signal] public delegate void dog_trickEventHandler(GodotObject ctx);
    [Signal] public delegate void ranged_shotEventHandler(GodotObject ctx);
    [Signal] public delegate void status_effectEventHandler(GodotObject ctx);
    [Signal] public delegate void target_changedEventHandler(GodotObject ctx);
    [Signal] public delegate void opinion_deedEventHandler(GodotObject ctx);
    [Signal] public delegate void opinion_modifiedEventHandler(GodotObject ctx);
    [Signal] public delegate void time_of_dayEventHandler(GodotObject ctx);
    [Signal] public delegate void weather_themeEventHandler(GodotObject ctx);
    [Signal] public delegate void sleep_menuEventHandler(GodotObject ctx);
    [Signal] public delegate void travelEventHandler(GodotObject ctx);
    [Signal] public delegate void fast_travelEventHandler(GodotObject ctx);
    [Signal] public delegate void menu_openedEventHandler(GodotObject ctx);
    [Signal] public delegate void menu_closedEventHandler(GodotObject ctx);
    [Signal] public delegate void menu_screenEventHandler(GodotObject ctx);
    [Signal] public delegate void weather_regionEventHandler(GodotObject ctx);
    [Signal] public delegate void sleep_chosenEventHandler(GodotObject ctx);
    [Signal] public delegate void slow_timeEventHandler(GodotObject ctx);
    [Signal] public delegate void summonedEventHandler(GodotObject ctx);
    [Signal] public delegate void crimeEventHandler(GodotObject ctx);
    [Signal] public delegate void achievementEventHandler(GodotObject ctx);
    [Signal] public delegate void collectable_takenEventHandler(GodotObject ctx);
    [Signal] public delegate void partner_consentEventHandler(GodotObject ctx);
    [Signal] public delegate void property_boughtEventHandler(GodotObject ctx);
    [Signal] public delegate void property_soldEventHandler(GodotObject ctx);
    [Signal] public delegate void rent_paidEventHandler(GodotObject ctx);
    [Signal] public delegate void property_rentedEventHandler(GodotObject ctx);
    [Signal] public delegate void property_conditionEventHandler(GodotObject ctx);
    [Signal] public delegate void divorceEventHandler(GodotObject ctx);
    [Signal] public delegate void widowedEventHandler(GodotObject ctx);
    [Signal] public delegate void child_bornEventHandler(GodotObject ctx);
    [Signal] public delegate void gift_givenEventHandler(GodotObject ctx);
    [Signal] public delegate void gift_acceptedEventHandler(GodotObject ctx);
    [Signal] public delegate void engagedEventHandler(GodotObject ctx);
    [Signal] public delegate void followEventHandler(GodotObject ctx);
    [Signal] public delegate void furniture_upgradedEventHandler(GodotObject ctx);
    [Signal] public delegate void redecoratingEventHandler(GodotObject ctx);
    [Signal] public delegate void household_budgetEventHandler(GodotObject ctx);
    [Signal] public delegate void tracked_statEventHandler(GodotObject ctx);
    [Signal] public delegate void partnershipEventHandler(GodotObject ctx);
    [Signal] public delegate void household_restoredEventHandler(GodotObject ctx);
    [Signal] public delegate void dynamic_weatherEventHandler(GodotObject ctx);
    /// <summary>
    /// The mod_ signals, together with message_box_answered, notice_done and menu_box_answered
    /// further down, share the same single-object shape as the game events. A handler cannot tell
    /// them apart by signature, only by which signal it is connected to.
    /// </summary>
    [Signal] public delegate void mod_menu_rowEventHandler(GodotObject ctx);
    [Signal] public delegate void mod_message_boxEventHandler(GodotObject ctx);
    [Signal] public delegate void mod_noticeEventHandler(GodotObject ctx);
    [Signal] public delegate void mod_menu_boxEventHandler(GodotObject ctx);
    [Signal] public delegate void mod_abilityEventHandler(GodotObject ctx);
    [Signal] public delegate void spell_pickEventHandler(GodotObject ctx);
    [Signal] public delegate void partner_messageEventHandler(GodotObject ctx);
    [Signal] public delegate void look_at_buttonEventHandler(GodotObject ctx);
    [Signal] public delegate void vortex_startedEventHandler(GodotObject ctx);
    [Signal] public delegate void vortex_endedEventHandler(GodotObject ctx);
    [Signal] public delegate void fireball_impactEventHandler(GodotObject ctx);
    [Signal] public delegate void pausedEventHandler(GodotObject ctx);
    [Signal] public delegate void start_gameEventHandler(GodotObject ctx);
    [Signal] public delegate void cutsceneEventHandler(GodotObject ctx);
    [Signal] public delegate void health_changedEventHandler(GodotObject ctx);
    [Signal] public delegate void status_applyingEventHandler(GodotObject ctx);
    [Signal] public delegate void lock_lostEventHandler(GodotObject ctx);
    [Signal] public delegate void attack_mode_changedEventHandler(GodotObject ctx);
    [Signal] public delegate void item_removedEventHandler(GodotObject ctx);
    [Signal] public delegate void expression_wheelEventHandler(GodotObject ctx);
    [Signal] public delegate void spell_endedEventHandler(GodotObject ctx);
    [Signal] public delegate void spell_charge_endedEventHandler(GodotObject ctx);
    [Signal] public delegate void melee_swing_endedEventHandler(GodotObject ctx);
    [Signal] public delegate void action_move_interruptEventHandler(GodotObject ctx);
    [Signal] public delegate void camera_changedEventHandler(GodotObject ctx);
    [Signal] public delegate void vortex_caughtEventHandler(GodotObject ctx);
    [Signal] public delegate void appearance_changedEventHandler(GodotObject ctx);
    [Signal] public delegate void morph_changedEventHandler(GodotObject ctx);
    [Signal] public delegate void guild_sealsEventHandler(GodotObject ctx);
    [Signal] public delegate void treasuryEventHandler(GodotObject ctx);
    [Signal] public delegate void kingdom_decisionEventHandler(GodotObject ctx);
    [Signal] public delegate void chest_openedEventHandler(GodotObject ctx);
    [Signal] public delegate void item_boughtEventHandler(GodotObject ctx);
    [Signal] public delegate void item_soldEventHandler(GodotObject ctx);
    [Signal] public delegate void shop_priceEventHandler(GodotObject ctx);
    [Signal] public delegate void dig_spot_dugEventHandler(GodotObject ctx);
    [Signal] public delegate void demon_doorEventHandler(GodotObject ctx);
    [Signal] public delegate void drinkEventHandler(GodotObject ctx);
    [Signal] public delegate void sanctuaryEventHandler(GodotObject ctx);
    [Signal] public delegate void sanctuary_requestEventHandler(GodotObject ctx);
    [Signal] public delegate void weapon_level_upEventHandler(GodotObject ctx);
    [Signal] public delegate void weapon_augment_unlockedEventHandler(GodotObject ctx);
    [Signal] public delegate void weapon_upgrade_readyEventHandler(GodotObject ctx);
    [Signal] public delegate void hand_holdingEventHandler(GodotObject ctx);
    [Signal] public delegate void hand_holding_requestEventHandler(GodotObject ctx);
    [Signal] public delegate void interaction_startedEventHandler(GodotObject ctx);
    [Signal] public delegate void interaction_resultEventHandler(GodotObject ctx);
    [Signal] public delegate void interaction_modeEventHandler(GodotObject ctx);
    [Signal] public delegate void relationship_stageEventHandler(GodotObject ctx);
    [Signal] public delegate void dog_digEventHandler(GodotObject ctx);
    [Signal] public delegate void dog_leadingEventHandler(GodotObject ctx);
    [Signal] public delegate void dog_trick_learnedEventHandler(GodotObject ctx);
    [Signal] public delegate void dog_learnedEventHandler(GodotObject ctx);
    [Signal] public delegate void dive_spot_usedEventHandler(GodotObject ctx);
    [Signal] public delegate void vomitEventHandler(GodotObject ctx);
    [Signal] public delegate void job_startedEventHandler(GodotObject ctx);
    [Signal] public delegate void job_levelEventHandler(GodotObject ctx);
    [Signal] public delegate void job_earningsEventHandler(GodotObject ctx);
    [Signal] public delegate void job_workedEventHandler(GodotObject ctx);
    [Signal] public delegate void job_multiplierEventHandler(GodotObject ctx);
    [Signal] public delegate void job_summaryEventHandler(GodotObject ctx);
    [Signal] public delegate void guild_messageEventHandler(GodotObject ctx);
    [Signal] public delegate void title_changedEventHandler(GodotObject ctx);
    [Signal] public delegate void title_unlockedEventHandler(GodotObject ctx);
    [Signal] public delegate void chapter_progressEventHandler(GodotObject ctx);
    [Signal] public delegate void scar_addedEventHandler(GodotObject ctx);
    [Signal] public delegate void scar_removedEventHandler(GodotObject ctx);
    [Signal] public delegate void age_changedEventHandler(GodotObject ctx);
    [Signal] public delegate void hero_stageEventHandler(GodotObject ctx);
    [Signal] public delegate void clothing_wornEventHandler(GodotObject ctx);
    [Signal] public delegate void clothing_removedEventHandler(GodotObject ctx);
    [Signal] public delegate void clothing_dyedEventHandler(GodotObject ctx);
    [Signal] public delegate void pub_game_startedEventHandler(GodotObject ctx);
    [Signal] public delegate void pub_game_finishedEventHandler(GodotObject ctx);
    [Signal] public delegate void village_wealthEventHandler(GodotObject ctx);
    [Signal] public delegate void gargoyle_destroyedEventHandler(GodotObject ctx);
    [Signal] public delegate void message_box_answeredEventHandler(GodotObject ctx);
    [Signal] public delegate void notice_doneEventHandler(GodotObject ctx);
    [Signal] public delegate void menu_box_answeredEventHandler(GodotObject ctx);
    [Signal] public delegate void save_writtenEventHandler(GodotObject ctx);
    /// <summary>
    /// Unlike the fixed-purpose signals above, mod_signal carries its own name string alongside an
    /// args object. One connection can therefore receive many differently named messages, and a
    /// handler must branch on name.
    /// </summary>
    [Signal] public delegate void mod_signalEventHandler(string name, GodotObject args);
    /// <summary>
    /// The Variant value can hold any Godot type, such as int, float, string, array or object. A
    /// handler should check its type before using it, since the declaration does not narrow it.
    /// </summary>
    [Signal] public delegate void value_changedEventHandler(string key, Variant value);
    /// <summary>
    /// Pairs a 64-bit numeric id with a Variant value. The id reaches GDScript as an int and the
    /// value keeps whatever Godot type it was emitted with.
    /// </summary>
    [Signal] public delegate void setting_changedEventHandler(long id, Variant value);

    /// <summary>
    /// A settable Node reference with no initializer, so it is null until something assigns it.
    /// Code reading it must allow for that case.
    /// </summary>
    public Node ScriptsRoot { get; set; }

    /// <summary>
    /// Starts as a shared empty array rather than null. Iterating it before any assignment runs
    /// zero times instead of throwing, though a later assignment of null would still be possible
    /// through the setter.
    /// </summary>
    public string[] EnabledMods { get; set; } = System.Array.Empty<string>();

    /// <summary>
    /// A long with no initializer starts at 0. Being 64-bit, it can go far past the roughly 2.1
    /// billion limit an int counter would hit.
    /// </summary>
    private long _nextLuaCall;
    /// <summary>
    /// Both flags start false, since bool fields default to false when not initialized.
    /// </summary>
    private bool _luaWatchesValues;
    private bool _splitScreen;
    /// <summary>
    /// Another long that starts at 0, kept separate from _nextLuaCall, so the two values advance
    /// independently.
    /// </summary>
    private long _nextQueryId;
    /// <summary>
    /// Marked readonly, so the array reference can be set only in a field initializer or a
    /// constructor and stays fixed afterwards. Its elements are still writable through the
    /// reference. With no initializer shown, it is null unless a constructor assigns it.
    /// </summary>
    private readonly StringName[] _signalByKind;
    /// <summary>
    /// Has the same readonly rule as _signalByKind: the reference is fixed after construction,
    /// while the StringName elements inside can still be replaced.
    /// </summary>
    private readonly StringName[] _nameByKind;
    /// <summary>
    /// Defaults to false until set, so any check on it treats the mask as not yet sent.
    /// </summary>
    private bool _maskSent;
    /// <summary>
    /// A long defaulting to 0, wide enough to hold a 64-bit id value as received from Godot.
    /// </summary>
    private long _localHero;
    /// <summary>
    /// Both ints default to 0, so before any assignment the mode and menu player read as zero.
    /// </summary>
    private int _coopMode;
    private int _menuPlayer;
    /// <summary>
    /// Defaults to 0, like the other long id fields, until a value is stored in it.
    /// </summary>
    private long _coopStateQuery;
    /// <summary>
    /// An int that starts at 0 when the node is created.
    /// </summary>
    private int _coopStateWait;
    /// <summary>
    /// Starts at 0 like the other long id fields, and is stored separately from _nextQueryId and
    /// _nextLuaCall.
    /// </summary>
    private long _nextBoxId;
}
