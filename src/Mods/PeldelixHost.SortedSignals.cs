/*
 * Declares the signals a PeldelixHost node can emit, as one part of a partial class, so that
 * Godot's C# source generator can register each signal by name for connections from C# or
 * GDScript. Each [Signal] delegate whose name ends in EventHandler becomes a signal named by the
 * text before that suffix, so ability_levelEventHandler yields "ability_level". Most signals carry
 * a single Godot Dictionary as their payload, while a few carry typed ids, names and values
 * instead. The declarations hold no state and run no code of their own.
 */
using Godot;
using Godot.Collections;

namespace Peldelix.Mods
{

public partial class PeldelixHost : Node
{
    /// <summary>
    /// The class must stay partial, because the generator adds the members it builds for each
    /// signal, such as its SignalName entry and a matching C# event, to another part of this same
    /// class. Renaming a delegate renames its signal, so any connection made with the old string
    /// name stops finding it.
    /// </summary>
    [Signal]
    public delegate void ability_levelEventHandler(Dictionary e);
    /// <summary>
    /// Entries run in alphabetical order of signal name, from ability_level here to reply at the
    /// end. A new signal belongs in its sorted place. The order has no effect on how the signals
    /// are registered or connected.
    /// </summary>
    [Signal]
    public delegate void ability_requestEventHandler(Dictionary e);
    [Signal]
    public delegate void achievementEventHandler(Dictionary e);
    [Signal]
    public delegate void action_move_interruptEventHandler(Dictionary e);
    [Signal]
    public delegate void age_changedEventHandler(Dictionary e);
    [Signal]
    public delegate void anim_eventEventHandler(Dictionary e);
    [Signal]
    public delegate void appearance_changedEventHandler(Dictionary e);
    [Signal]
    public delegate void attack_mode_changedEventHandler(Dictionary e);
    [Signal]
    public delegate void blockEventHandler(Dictionary e);
    [Signal]
    public delegate void camera_changedEventHandler(Dictionary e);
    [Signal]
    public delegate void chapter_progressEventHandler(Dictionary e);
    [Signal]
    public delegate void chest_openedEventHandler(Dictionary e);
    [Signal]
    public delegate void child_bornEventHandler(Dictionary e);
    [Signal]
    public delegate void clothing_dyedEventHandler(Dictionary e);
    [Signal]
    public delegate void clothing_removedEventHandler(Dictionary e);
    [Signal]
    public delegate void clothing_wornEventHandler(Dictionary e);
    [Signal]
    public delegate void collectable_takenEventHandler(Dictionary e);
    [Signal]
    public delegate void crimeEventHandler(Dictionary e);
    [Signal]
    public delegate void cutsceneEventHandler(Dictionary e);
    /// <summary>
    /// The payload is an untyped Dictionary, so the signature does not fix which keys arrive. A
    /// handler has to check that a key is present before it reads that key.
    /// </summary>
    [Signal]
    public delegate void damageEventHandler(Dictionary e);
    [Signal]
    public delegate void demon_doorEventHandler(Dictionary e);
    [Signal]
    public delegate void dialogueEventHandler(Dictionary e);
    [Signal]
    public delegate void dig_spot_dugEventHandler(Dictionary e);
    [Signal]
    public delegate void dive_spot_usedEventHandler(Dictionary e);
    [Signal]
    public delegate void divorceEventHandler(Dictionary e);
    [Signal]
    public delegate void dog_digEventHandler(Dictionary e);
    [Signal]
    public delegate void dog_leadingEventHandler(Dictionary e);
    [Signal]
    public delegate void dog_learnedEventHandler(Dictionary e);
    [Signal]
    public delegate void dog_trickEventHandler(Dictionary e);
    [Signal]
    public delegate void dog_trick_learnedEventHandler(Dictionary e);
    [Signal]
    public delegate void drinkEventHandler(Dictionary e);
    [Signal]
    public delegate void dynamic_weatherEventHandler(Dictionary e);
    [Signal]
    public delegate void engagedEventHandler(Dictionary e);
    [Signal]
    public delegate void entity_diedEventHandler(Dictionary e);
    [Signal]
    public delegate void entity_removedEventHandler(Dictionary e);
    [Signal]
    public delegate void entity_spawnedEventHandler(Dictionary e);
    [Signal]
    public delegate void experienceEventHandler(Dictionary e);
    [Signal]
    public delegate void expression_startedEventHandler(Dictionary e);
    [Signal]
    public delegate void expression_wheelEventHandler(Dictionary e);
    [Signal]
    public delegate void fast_travelEventHandler(Dictionary e);
    [Signal]
    public delegate void fireball_impactEventHandler(Dictionary e);
    [Signal]
    public delegate void followEventHandler(Dictionary e);
    [Signal]
    public delegate void furniture_upgradedEventHandler(Dictionary e);
    [Signal]
    public delegate void game_actionEventHandler(Dictionary e);
    [Signal]
    public delegate void game_savingEventHandler(Dictionary e);
    [Signal]
    public delegate void gargoyle_destroyedEventHandler(Dictionary e);
    [Signal]
    public delegate void gift_acceptedEventHandler(Dictionary e);
    [Signal]
    public delegate void gift_givenEventHandler(Dictionary e);
    [Signal]
    public delegate void goldEventHandler(Dictionary e);
    [Signal]
    public delegate void guild_messageEventHandler(Dictionary e);
    [Signal]
    public delegate void guild_sealsEventHandler(Dictionary e);
    [Signal]
    public delegate void hand_holdingEventHandler(Dictionary e);
    [Signal]
    public delegate void hand_holding_requestEventHandler(Dictionary e);
    [Signal]
    public delegate void health_changedEventHandler(Dictionary e);
    [Signal]
    public delegate void held_itemEventHandler(Dictionary e);
    [Signal]
    public delegate void hero_downedEventHandler(Dictionary e);
    [Signal]
    public delegate void hero_goneEventHandler(Dictionary e);
    [Signal]
    public delegate void hero_readyEventHandler(Dictionary e);
    [Signal]
    public delegate void hero_stageEventHandler(Dictionary e);
    [Signal]
    public delegate void hitEventHandler(Dictionary e);
    [Signal]
    public delegate void hit_landedEventHandler(Dictionary e);
    [Signal]
    public delegate void hit_responseEventHandler(Dictionary e);
    [Signal]
    public delegate void household_budgetEventHandler(Dictionary e);
    [Signal]
    public delegate void household_restoredEventHandler(Dictionary e);
    [Signal]
    public delegate void input_actionEventHandler(Dictionary e);
    [Signal]
    public delegate void interaction_modeEventHandler(Dictionary e);
    [Signal]
    public delegate void interaction_resultEventHandler(Dictionary e);
    [Signal]
    public delegate void interaction_startedEventHandler(Dictionary e);
    [Signal]
    public delegate void item_addedEventHandler(Dictionary e);
    [Signal]
    public delegate void item_boughtEventHandler(Dictionary e);
    [Signal]
    public delegate void item_removedEventHandler(Dictionary e);
    [Signal]
    public delegate void item_soldEventHandler(Dictionary e);
    [Signal]
    public delegate void item_usedEventHandler(Dictionary e);
    [Signal]
    public delegate void job_earningsEventHandler(Dictionary e);
    [Signal]
    public delegate void job_levelEventHandler(Dictionary e);
    [Signal]
    public delegate void job_multiplierEventHandler(Dictionary e);
    [Signal]
    public delegate void job_startedEventHandler(Dictionary e);
    [Signal]
    public delegate void job_summaryEventHandler(Dictionary e);
    [Signal]
    public delegate void job_workedEventHandler(Dictionary e);
    [Signal]
    public delegate void kingdom_decisionEventHandler(Dictionary e);
    [Signal]
    public delegate void level_loadedEventHandler(Dictionary e);
    [Signal]
    public delegate void level_unloadingEventHandler(Dictionary e);
    [Signal]
    public delegate void lock_lostEventHandler(Dictionary e);
    [Signal]
    public delegate void look_at_buttonEventHandler(Dictionary e);
    [Signal]
    public delegate void lua_readyEventHandler(Dictionary e);
    [Signal]
    public delegate void marriageEventHandler(Dictionary e);
    [Signal]
    public delegate void melee_swingEventHandler(Dictionary e);
    [Signal]
    public delegate void melee_swing_endedEventHandler(Dictionary e);
    /// <summary>
    /// Unlike the Dictionary signals, this one passes two integers directly. They are declared long
    /// because Godot's Variant integer is 64-bit, so a GDScript handler receives them as int with
    /// no narrowing.
    /// </summary>
    [Signal]
    public delegate void menu_box_answeredEventHandler(long id, long option);
    [Signal]
    public delegate void menu_closedEventHandler(Dictionary e);
    [Signal]
    public delegate void menu_openedEventHandler(Dictionary e);
    [Signal]
    public delegate void menu_screenEventHandler(Dictionary e);
    /// <summary>
    /// This has the same two-integer shape as menu_box_answered, with the second value named button
    /// instead of option. A handler written to take one Dictionary argument will not match the two
    /// arguments sent when this signal is emitted.
    /// </summary>
    [Signal]
    public delegate void message_box_answeredEventHandler(long id, long button);
    [Signal]
    public delegate void mod_abilityEventHandler(Dictionary e);
    /// <summary>
    /// The string name is paired with the Dictionary, so one signal can carry events whose identity
    /// is known only at runtime. Every emit reaches every connection, so a receiver that cares
    /// about one event must compare the name itself.
    /// </summary>
    [Signal]
    public delegate void mod_eventEventHandler(string name, Dictionary e);
    [Signal]
    public delegate void mod_menu_boxEventHandler(Dictionary e);
    [Signal]
    public delegate void mod_menu_rowEventHandler(Dictionary e);
    [Signal]
    public delegate void mod_message_boxEventHandler(Dictionary e);
    [Signal]
    public delegate void mod_noticeEventHandler(Dictionary e);
    /// <summary>
    /// All three arguments are strings, so any structured data in the payload travels as text, and
    /// the receiver must parse it. No Dictionary is involved here.
    /// </summary>
    [Signal]
    public delegate void mod_signalEventHandler(string mod, string name, string payload);
    [Signal]
    public delegate void moralityEventHandler(Dictionary e);
    [Signal]
    public delegate void morph_changedEventHandler(Dictionary e);
    /// <summary>
    /// This signal carries an id and an outcome as two 64-bit integers, the same shape as the two
    /// answered signals above. A GDScript handler therefore needs exactly two parameters.
    /// </summary>
    [Signal]
    public delegate void notice_doneEventHandler(long id, long outcome);
    [Signal]
    public delegate void opinion_deedEventHandler(Dictionary e);
    [Signal]
    public delegate void opinion_modifiedEventHandler(Dictionary e);
    [Signal]
    public delegate void partner_consentEventHandler(Dictionary e);
    [Signal]
    public delegate void partner_messageEventHandler(Dictionary e);
    [Signal]
    public delegate void partnershipEventHandler(Dictionary e);
    [Signal]
    public delegate void pausedEventHandler(Dictionary e);
    [Signal]
    public delegate void property_boughtEventHandler(Dictionary e);
    [Signal]
    public delegate void property_conditionEventHandler(Dictionary e);
    [Signal]
    public delegate void property_rentedEventHandler(Dictionary e);
    [Signal]
    public delegate void property_soldEventHandler(Dictionary e);
    [Signal]
    public delegate void pub_game_finishedEventHandler(Dictionary e);
    [Signal]
    public delegate void pub_game_startedEventHandler(Dictionary e);
    [Signal]
    public delegate void purityEventHandler(Dictionary e);
    [Signal]
    public delegate void quest_endedEventHandler(Dictionary e);
    [Signal]
    public delegate void quest_objectiveEventHandler(Dictionary e);
    [Signal]
    public delegate void quest_startedEventHandler(Dictionary e);
    [Signal]
    public delegate void ranged_shotEventHandler(Dictionary e);
    [Signal]
    public delegate void redecoratingEventHandler(Dictionary e);
    [Signal]
    public delegate void relationEventHandler(Dictionary e);
    [Signal]
    public delegate void relationship_stageEventHandler(Dictionary e);
    [Signal]
    public delegate void renownEventHandler(Dictionary e);
    [Signal]
    public delegate void rent_paidEventHandler(Dictionary e);
    /// <summary>
    /// This is the only signal here that pairs an integer id with a Dictionary result. Godot passes
    /// signal arguments by position, so a handler must declare both parameters in this order.
    /// </summary>
    [Signal]
    public delegate void replyEventHandler(long id, Dictionary result);
}
}
