/*
 * Declares a batch of Godot signals on the PeldelixHost node, one delegate per signal, so that
 * other code can emit them and GDScript or C# listeners can connect to them. Godot's source
 * generator strips the EventHandler suffix and registers each signal under the remaining
 * snake_case name, such as rent_paid. It also adds a generated event and emit helper for each one
 * to this partial class. Every signal except hand_holding_request passes a single untyped Godot
 * Dictionary, whose keys the compiler does not check, so emitters and listeners must agree on them
 * by convention. GlobalClass registers the node type with the editor so scenes can add it by name.
 */
using Godot;
using Godot.Collections;

namespace Peldelix.Mods
{
    [GlobalClass]
    public partial class PeldelixHost : Node
    {
        #region Signals

        /// <summary>
        /// The delegate name is the signal's public identity. Renaming achievementEventHandler
        /// renames the signal achievement, which breaks any connection made by its string name.
        /// Changing the parameter list changes how many arguments every connected callable must
        /// accept.
        /// </summary>
        [Signal] public delegate void achievementEventHandler(Dictionary e);

        [Signal] public delegate void collectable_takenEventHandler(Dictionary e);

        [Signal] public delegate void partner_consentEventHandler(Dictionary e);

        [Signal] public delegate void property_boughtEventHandler(Dictionary e);

        [Signal] public delegate void property_soldEventHandler(Dictionary e);

        [Signal] public delegate void rent_paidEventHandler(Dictionary e);

        [Signal] public delegate void property_rentedEventHandler(Dictionary e);

        [Signal] public delegate void property_conditionEventHandler(Dictionary e);

        [Signal] public delegate void divorceEventHandler(Dictionary e);

        [Signal] public delegate void widowedEventHandler(Dictionary e);

        [Signal] public delegate void child_bornEventHandler(Dictionary e);

        [Signal] public delegate void gift_givenEventHandler(Dictionary e);

        [Signal] public delegate void gift_acceptedEventHandler(Dictionary e);

        [Signal] public delegate void engagedEventHandler(Dictionary e);

        [Signal] public delegate void followEventHandler(Dictionary e);

        [Signal] public delegate void furniture_upgradedEventHandler(Dictionary e);

        [Signal] public delegate void redecoratingEventHandler(Dictionary e);

        [Signal] public delegate void household_budgetEventHandler(Dictionary e);

        [Signal] public delegate void tracked_statEventHandler(Dictionary e);

        [Signal] public delegate void partnershipEventHandler(Dictionary e);

        [Signal] public delegate void household_restoredEventHandler(Dictionary e);

        [Signal] public delegate void dynamic_weatherEventHandler(Dictionary e);

        /// <summary>
        /// The mod_ signals use the same one-Dictionary shape as the signals above them. Nothing in
        /// this file sets them apart except the name prefix.
        /// </summary>
        [Signal] public delegate void mod_menu_rowEventHandler(Dictionary e);

        [Signal] public delegate void mod_message_boxEventHandler(Dictionary e);

        [Signal] public delegate void mod_noticeEventHandler(Dictionary e);

        [Signal] public delegate void mod_menu_boxEventHandler(Dictionary e);

        [Signal] public delegate void mod_abilityEventHandler(Dictionary e);

        [Signal] public delegate void spell_pickEventHandler(Dictionary e);

        [Signal] public delegate void partner_messageEventHandler(Dictionary e);

        [Signal] public delegate void look_at_buttonEventHandler(Dictionary e);

        [Signal] public delegate void vortex_startedEventHandler(Dictionary e);

        [Signal] public delegate void vortex_endedEventHandler(Dictionary e);

        [Signal] public delegate void fireball_impactEventHandler(Dictionary e);

        [Signal] public delegate void pausedEventHandler(Dictionary e);

        [Signal] public delegate void start_gameEventHandler(Dictionary e);

        [Signal] public delegate void cutsceneEventHandler(Dictionary e);

        [Signal] public delegate void health_changedEventHandler(Dictionary e);

        /// <summary>
        /// Godot can only marshal signal parameters of Variant-compatible types.
        /// Godot.Collections.Dictionary meets that rule, but a System.Collections.Generic
        /// dictionary would not be accepted as a parameter here.
        /// </summary>
        [Signal] public delegate void status_applyingEventHandler(Dictionary e);

        [Signal] public delegate void lock_lostEventHandler(Dictionary e);

        [Signal] public delegate void attack_mode_changedEventHandler(Dictionary e);

        [Signal] public delegate void item_removedEventHandler(Dictionary e);

        [Signal] public delegate void expression_wheelEventHandler(Dictionary e);

        [Signal] public delegate void spell_endedEventHandler(Dictionary e);

        [Signal] public delegate void spell_charge_endedEventHandler(Dictionary e);

        [Signal] public delegate void melee_swing_endedEventHandler(Dictionary e);

        [Signal] public delegate void action_move_interruptEventHandler(Dictionary e);

        [Signal] public delegate void camera_changedEventHandler(Dictionary e);

        [Signal] public delegate void vortex_caughtEventHandler(Dictionary e);

        [Signal] public delegate void appearance_changedEventHandler(Dictionary e);

        [Signal] public delegate void morph_changedEventHandler(Dictionary e);

        [Signal] public delegate void guild_sealsEventHandler(Dictionary e);

        [Signal] public delegate void treasuryEventHandler(Dictionary e);

        [Signal] public delegate void kingdom_decisionEventHandler(Dictionary e);

        [Signal] public delegate void chest_openedEventHandler(Dictionary e);

        [Signal] public delegate void item_boughtEventHandler(Dictionary e);

        [Signal] public delegate void item_soldEventHandler(Dictionary e);

        [Signal] public delegate void shop_priceEventHandler(Dictionary e);

        [Signal] public delegate void dig_spot_dugEventHandler(Dictionary e);

        [Signal] public delegate void demon_doorEventHandler(Dictionary e);

        [Signal] public delegate void drinkEventHandler(Dictionary e);

        [Signal] public delegate void sanctuaryEventHandler(Dictionary e);

        [Signal] public delegate void sanctuary_requestEventHandler(Dictionary e);

        [Signal] public delegate void weapon_level_upEventHandler(Dictionary e);

        [Signal] public delegate void weapon_augment_unlockedEventHandler(Dictionary e);

        [Signal] public delegate void weapon_upgrade_readyEventHandler(Dictionary e);

        /// <summary>
        /// hand_holding keeps the Dictionary payload, unlike the request signal declared after it,
        /// so the two signals need listeners with different parameter lists.
        /// </summary>
        [Signal] public delegate void hand_holdingEventHandler(Dictionary e);

        /// <summary>
        /// This is the only parameterless signal here. Its emit helper takes no payload, so
        /// callables connected to it must take no parameters, and a handler written for the
        /// Dictionary shape used elsewhere cannot be reused for it.
        /// </summary>
        [Signal] public delegate void hand_holding_requestEventHandler();
        #endregion
    }
}
