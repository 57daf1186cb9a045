/*
 * Declares every signal the mod host exposes. Godot's C# source generator turns each [Signal]
 * delegate into an engine signal named after the delegate without its EventHandler suffix, so
 * tickEventHandler becomes the signal "tick". Because the class is partial, the generated members
 * (SignalName constants, C# events) merge into PeldelixHost alongside its other parts. Scripts
 * connect by these exact snake_case strings, so the names themselves are the contract with mods. A
 * few signals take typed arguments instead of a single payload; they sit at the start and the end
 * of the list.
 */
using Godot;

namespace Peldelix.Mods
{
	/// <summary>
	/// The mod host autoload. This part declares the signals a mod can connect to;
	/// nearly all of them carry a single payload dictionary <c>e</c>.
	/// </summary>
	public partial class PeldelixHost : Node
	{
		/// <summary>
		/// Unlike most signals here, mod_event passes the event's name as a string ahead of the
		/// payload. This lets one connected handler tell events apart by that string instead of by
		/// which signal fired. Renaming any delegate in this file renames its signal and breaks
		/// every string-based connect call in scripts. The EventHandler suffix is required by the
		/// generator and never appears in the signal name.
		/// </summary>
		[Signal]
		public delegate void mod_eventEventHandler(string name, Godot.Collections.Dictionary e);

		/// <summary>
		/// reply pairs a long id with a result dictionary. long matches Godot's 64-bit integer
		/// Variant, so a GDScript int passes through unchanged in either direction. The id is a
		/// separate argument, not a dictionary key, so handlers receive it directly.
		/// </summary>
		[Signal]
		public delegate void replyEventHandler(long id, Godot.Collections.Dictionary result);

		/// <summary>
		/// This is the first of the single-dictionary signals. The parameter name e is what the
		/// editor's signal list and generated connection stubs show. Changing the name affects only
		/// that display, not existing connections.
		/// </summary>
		[Signal]
		public delegate void tickEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// Signal parameters must be Variant-compatible. That is why payloads use
		/// Godot.Collections.Dictionary and not a System.Collections.Generic dictionary, which the
		/// generator would reject. C# handlers can read optional keys with TryGetValue to tolerate
		/// payloads that omit them.
		/// </summary>
		[Signal]
		public delegate void hero_readyEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// Connections to this autoload stay in place until they are disconnected. Godot also drops
		/// a connection when the object that owns the target callable is freed, so a handler bound
		/// to a node cannot outlive it.
		/// </summary>
		[Signal]
		public delegate void hero_goneEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void lua_readyEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void save_loadedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void game_actionEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void ability_requestEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void melee_swingEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void roll_can_startEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void roll_startedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void blockEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void anim_eventEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// hit, hit_landed and hit_response are three independent signals, so a connection to one
		/// never delivers the others. A listener that needs all three must connect each one.
		/// </summary>
		[Signal]
		public delegate void hitEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void hit_landedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void hit_responseEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void spell_chargeEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void spell_charge_levelEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void spell_launchEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void spell_launchedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void spell_createdEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void experienceEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void entity_diedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void hero_downedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void damageEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// Handlers run synchronously inside the emit call, in connection order, unless they were
		/// connected with the Deferred flag. A slow handler on any signal here therefore delays
		/// whatever code emitted it.
		/// </summary>
		[Signal]
		public delegate void level_loadedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void level_unloadingEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void game_savingEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void item_addedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void item_usedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void held_itemEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void weapon_equippedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void ability_levelEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void goldEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void relationEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void input_actionEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// Declaration order in this file has no effect at runtime, because signals are looked up
		/// by name. New signals can go anywhere in the class without disturbing existing
		/// connections.
		/// </summary>
		[Signal]
		public delegate void quest_startedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void quest_endedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void quest_objectiveEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void dialogueEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void entity_spawnedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void entity_removedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void expression_startedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void renownEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void moralityEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void purityEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void marriageEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void dog_trickEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void ranged_shotEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void status_effectEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void target_changedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void opinion_deedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void opinion_modifiedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void time_of_dayEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void weather_themeEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void sleep_menuEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void travelEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void fast_travelEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// Emitting a signal with no connections does nothing. This holds for every signal declared
		/// here, so an unused signal costs only its registration.
		/// </summary>
		[Signal]
		public delegate void menu_openedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void menu_closedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void menu_screenEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void weather_regionEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void sleep_chosenEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void slow_timeEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void summonedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void crimeEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void achievementEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void collectable_takenEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void partner_consentEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void property_boughtEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void property_soldEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void rent_paidEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void property_rentedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void property_conditionEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void divorceEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void widowedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void child_bornEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void gift_givenEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void gift_acceptedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void engagedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void followEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void furniture_upgradedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void redecoratingEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void household_budgetEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void tracked_statEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void partnershipEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void household_restoredEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void dynamic_weatherEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// This group of mod_ prefixed signals follows the same one-dictionary shape as the game
		/// events above. Their names differ from the answer signals further down, which take two
		/// integers and no dictionary.
		/// </summary>
		[Signal]
		public delegate void mod_menu_rowEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void mod_message_boxEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void mod_noticeEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void mod_menu_boxEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void mod_abilityEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void spell_pickEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void partner_messageEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void look_at_buttonEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void vortex_startedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void vortex_endedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void fireball_impactEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// C# code can subscribe through the generated event named after each signal with +=, which
		/// avoids string names. Scripts outside C# still have to connect by the string.
		/// </summary>
		[Signal]
		public delegate void pausedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void start_gameEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void cutsceneEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void health_changedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void status_applyingEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void lock_lostEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void attack_mode_changedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void item_removedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void expression_wheelEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// Paired names such as spell_ended and spell_charge_ended are distinct signals with their
		/// own connections. Nothing in the declarations ties one to the other.
		/// </summary>
		[Signal]
		public delegate void spell_endedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void spell_charge_endedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void melee_swing_endedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void action_move_interruptEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void camera_changedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void vortex_caughtEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void appearance_changedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void morph_changedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void guild_sealsEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void treasuryEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void kingdom_decisionEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void chest_openedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void item_boughtEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void item_soldEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void shop_priceEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void dig_spot_dugEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void demon_doorEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void drinkEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void sanctuaryEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void sanctuary_requestEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// The weapon_ signals each carry their own dictionary. Any keys one of them shares with
		/// another exist only by convention in the emitting code, not because of anything declared
		/// here.
		/// </summary>
		[Signal]
		public delegate void weapon_level_upEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void weapon_augment_unlockedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void weapon_upgrade_readyEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void hand_holdingEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void hand_holding_requestEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void interaction_startedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void interaction_resultEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void interaction_modeEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void relationship_stageEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void dog_digEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void dog_leadingEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void dog_trick_learnedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void dog_learnedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void dive_spot_usedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void vomitEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// Each job_ signal is separate, so a listener that tracks a whole job must connect to each
		/// name it needs.
		/// </summary>
		[Signal]
		public delegate void job_startedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void job_levelEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void job_earningsEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void job_workedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void job_multiplierEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void job_summaryEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void guild_messageEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void title_changedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void title_unlockedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void chapter_progressEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void scar_addedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void scar_removedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void age_changedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void hero_stageEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void clothing_wornEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void clothing_removedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void clothing_dyedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void pub_game_startedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void pub_game_finishedEventHandler(Godot.Collections.Dictionary e);

		[Signal]
		public delegate void village_wealthEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// This is the last single-payload game event before the typed signals that follow.
		/// </summary>
		[Signal]
		public delegate void gargoyle_destroyedEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// message_box_answered takes two longs, an id and a button, instead of a dictionary. A
		/// handler written for the dictionary shape has the wrong argument count, and Godot reports
		/// an error when the signal is emitted to it.
		/// </summary>
		[Signal]
		public delegate void message_box_answeredEventHandler(long id, long button);

		/// <summary>
		/// notice_done uses the same two-integer shape as message_box_answered, with the second
		/// value named outcome. Both values arrive as 64-bit integers.
		/// </summary>
		[Signal]
		public delegate void notice_doneEventHandler(long id, long outcome);

		/// <summary>
		/// menu_box_answered also takes an id and a long, here named option, so its handlers need
		/// the same two-integer signature as the two signals above.
		/// </summary>
		[Signal]
		public delegate void menu_box_answeredEventHandler(long id, long option);

		/// <summary>
		/// save_written goes back to the single-dictionary shape, even though it sits among the
		/// typed signals.
		/// </summary>
		[Signal]
		public delegate void save_writtenEventHandler(Godot.Collections.Dictionary e);

		/// <summary>
		/// mod_signal carries three strings, and its payload is plain text rather than a
		/// dictionary. Any structured data must be encoded into that string by the sender and
		/// decoded by each receiver, and an empty payload is still a valid string.
		/// </summary>
		[Signal]
		public delegate void mod_signalEventHandler(string mod, string name, string payload);

		/// <summary>
		/// value is declared as Variant, so it can hold any Variant-compatible type, including nil.
		/// Handlers cannot assume a type without checking it first, for example with VariantType in
		/// C# or typeof in GDScript.
		/// </summary>
		[Signal]
		public delegate void value_changedEventHandler(string key, Variant value);

		/// <summary>
		/// setting_changed fixes the value to double, which matches Godot's 64-bit float. A
		/// GDScript handler therefore receives a float, and anything it compares against should be
		/// treated as a float too.
		/// </summary>
		[Signal]
		public delegate void setting_changedEventHandler(string key, double value);
	}
}
