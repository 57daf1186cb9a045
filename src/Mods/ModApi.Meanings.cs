/*
 * Holds the modding API's contract as compile-time constants: a version number, the Lua and host
 * mask limits, the cutscene bit flags, and prose strings stating what each call, event and value
 * means for both surfaces. Nothing here runs. Every member is a const, so any code that reads one
 * gets the value baked in at compile time and must be rebuilt to see a change. Several strings are
 * joined from others at compile time, so editing one meaning (the cutscene kinds) also changes the
 * strings that embed it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using Godot;

namespace Peldelix.Mods;

// The modding API, once: both surfaces derive from these tables, so a
// name and its meaning live in one place.

public static partial class ModApi
{
    /// <summary>
    /// A single integer for the contract. Being a const, its value is copied into every assembly
    /// compiled against it, so a consumer built earlier keeps reporting the old number until it is
    /// rebuilt.
    /// </summary>
    public const int Version = 2;

    // The contract's limits.
    public const int LuaMaskBits = 20;
    /// <summary>
    /// A Lua mask is LuaMaskGroups groups of LuaMaskBits bits each: 10 × 20 = 200, the value
    /// LuaMaskCapacity states, so changing either factor alone leaves the three out of step.
    /// </summary>
    public const int LuaMaskGroups = 10;
    /// <summary>
    /// Equals LuaMaskBits × LuaMaskGroups (20 × 10), written out as its own literal rather than
    /// computed from them.
    /// </summary>
    public const int LuaMaskCapacity = 200;
    /// <summary>
    /// The host side splits its mask into this many words: 256 / 4 gives 64 bits to a word.
    /// </summary>
    public const int HostMaskWords = 4;
    /// <summary>
    /// Equals HostMaskWords × 64 (4 × 64), written out as a literal, so the two must be changed
    /// together.
    /// </summary>
    public const int HostMaskCapacity = 256;

    /// <summary>
    /// The rule every player-aware entry follows: players are numbered 1 or 2, and a call must not
    /// fall back to player one. It names the helpers that answer which hero is meant, and states
    /// that an event crosses machines only when its effect belongs on the other one.
    /// </summary>
    public const string PlayerAgnostic =
        "EVERY API SERVES BOTH PLAYERS; NEVER ASSUME PLAYER ONE. Events " +
        "carry the player they are about (1 or 2), every helper takes a " +
        "player or an entity, and the \"which hero\" questions have one " +
        "answer each, the one the base game's own co-op fixes use: " +
        "player_of (is it a hero), player_for (who \"the hero\" is for " +
        "an NPC or a dog), acting_player / run_as_player (the hero a " +
        "script stands for), combat_state(p), player_here(p) (where a " +
        "hero's own effects are made) and world_here (where the world's " +
        "are). An event decided on one machine reaches the other when its " +
        "effect belongs there (RELAYED: player two's swings reach the " +
        "host's AI; the host's hits reach the joiner's looks), so a mod " +
        "needs no co-op channel of its own. What is shown follows the " +
        "player it is for: a box, question, tutorial, fade, camera or " +
        "Player.* call made while acting as player p appears on p's " +
        "screen and acts on p's hero (online on p's machine, the answer " +
        "coming back; split screen in p's half) — show_to_player(p, ...) " +
        "asks for it outright.";

    /// <summary>
    /// Shared wording for events that cross from the machine where the hero is played. On the
    /// receiving machine the copy is flagged as a replica, its actor is remapped to that machine's
    /// copy of the hero, and object references from the deciding machine arrive as 0.
    /// </summary>
    private const string RelayedFromPlayer =
        "RELAYED: decided where the hero is played; online, the other " +
        "machine receives a copy as a replica (peldelix_mod_event_replica / " +
        "Peldelix.event_replica(); Godot's e.replica) with the actor as its " +
        "own copy of that hero and the deciding machine's objects 0 — the " +
        "host's AI sees player two's, the joiner sees player one's";

    /// <summary>
    /// Player 0 is answered only when no hero exists. A hero answers itself and a dog its master.
    /// For anything else the nearer living hero is chosen, with 3 m of hysteresis, so the answer
    /// should not flip back and forth while both heroes stand at about the same distance.
    /// </summary>
    private const string PlayerForMeaning =
        "the player an entity deals with, 1 or 2 (0 only with no hero): " +
        "a hero its own, a dog its master's, anything else the nearer " +
        "living hero with 3 m of hysteresis";

    /// <summary>
    /// The same entity crosses the surfaces in two forms, so a value taken from native code cannot
    /// be handed to Lua or Godot as-is, and a handle cannot be handed to native code.
    /// </summary>
    public const string HandleNote =
        "an entity: natively its address, in Lua and Godot its handle";

    /// <summary>
    /// Bit 1 of the cutscene mask: a full cutscene is the top game-flow state, and it holds for
    /// every player at once.
    /// </summary>
    public const int CutsceneFull = 1;
    /// <summary>
    /// Bit 2: a foreground interactive cutscene holds that player's hero.
    /// </summary>
    public const int CutsceneInteractive = 2;
    /// <summary>
    /// Bit 4: the game has taken over the camera for that hero's held LT, so what LT frames is not
    /// a target lock.
    /// </summary>
    public const int CutsceneLookAt = 4;
    /// <summary>
    /// All three bits together, 1 | 2 | 4 = 7. A mask reading 6 means interactive and look-at both
    /// hold, but not a full cutscene; test one kind with (mask &amp; CutsceneFull) != 0.
    /// </summary>
    public const int CutsceneAll = CutsceneFull | CutsceneInteractive
        | CutsceneLookAt;

    /// <summary>
    /// Public, and spliced into InCutsceneMeaning by compile-time concatenation, so its bit numbers
    /// must stay in step with CutsceneFull, CutsceneInteractive and CutsceneLookAt.
    /// </summary>
    public const string CutsceneKindsMeaning =
        "1 FULL, a full cutscene is the top " +
        "game-flow state (GUI.PlayFullCutscene queued it; the game's own " +
        "GUI.IsFullCutscenePlaying answers it) — every player's; 2 " +
        "INTERACTIVE, a foreground interactive cutscene holds the hero " +
        "(Player.SetForegroundCutsceneInEffect, which the shipped scenes " +
        "set with the vignette and the cutscene microphone); 4 LOOK_AT, " +
        "the game has given that hero's held LT a camera " +
        "(Player.SetOverrideCameraMode with the LOOK_AT scope: a " +
        "conversation's talking camera on the speaker, a quest's " +
        "look-at, a scene's own camera) — while it holds, what a held LT " +
        "frames is the game's choice, not a target lock";

    /// <summary>
    /// Player 0 ORs both players' bits together, and 0 means no kind holds. For example, player 2
    /// in a conversation camera during a full cutscene reads 1 | 4 = 5. The cutscene event reports
    /// the same bits on each rising and falling edge.
    /// </summary>
    private const string InCutsceneMeaning =
        "the cutscene statements holding NOW for player 1 or 2 (0: either " +
        "player), as bits — " + CutsceneKindsMeaning + "; 0 for none. The cutscene event is " +
        "the same three, on each edge. Both players are principals: on " +
        "an online joiner it answers what that machine's guest states";

    /// <summary>
    /// Decides whose menu is on screen. Only an online joiner, or a local player two who owns the
    /// pause screen or a shop, answers 2; every other case answers 1.
    /// </summary>
    private const string MenuPlayerMeaning =
        "whose menu: 2 on an online joiner, and in local co-op while " +
        "player two owns the pause (the pause screen's owner) or their " +
        "shop; 1 otherwise";

    /// <summary>
    /// A statement lapses two ticks after it was last made, so it must be restated every tick.
    /// Stated from the Lua tick it therefore never lapses. Wheel down moves to the next target on
    /// the right, wheel up to the next on the left, and at most one notch is held waiting. Pads are
    /// unaffected.
    /// </summary>
    private const string WheelSwitchesTargetMeaning =
        "that hero's target lock switches by the MOUSE WHEEL " +
        "this tick — state it each tick the lock holds (it lapses two " +
        "ticks later; the Lua tick runs every guest tick, so a lock " +
        "stated from it never lapses): while it holds and the hero is " +
        "locked under the third-person camera the keyboard and mouse " +
        "drive, the mouse's movement never switches target and each " +
        "wheel notch is one switch through the camera's own Targeting." +
        "CheckForBetterTargetInDirection (down the next target right, " +
        "up the next left), waiting on the camera's ClearToRotate as a " +
        "stick flick does, at most one notch waiting; without it a " +
        "mouse flick switches; a pad is untouched";

    /// <summary>
    /// Channels multiply the lit colour: 1 leaves it, 2 doubles it. The modern look caps a channel
    /// at 31.875 / 4 = 7.96875. Alpha is stored but never drawn. Untint restores 1, 1, 1, 1
    /// whatever was there before, which is why a mod should untint only what it tinted.
    /// </summary>
    private const string EntityTintMeaning =
        "tints an entity through the game's own appearance setter " +
        "(component 3, the one a corpse's grey goes through): linear " +
        "multipliers of its lit colour, 1 untouched, above 1 brighter " +
        "(the modern look caps a lane at 31.875/4); both looks draw it " +
        "and co-op replicates it; a is stored but drawn by no shader " +
        "(opacity is not the tint's); untint puts back the constructor's " +
        "1, 1, 1, 1 — untint only what you tinted. Guest tick";

    /// <summary>
    /// Reset restores alpha 1, scale 1, saturation mask off and drawable on. Any value the game
    /// rewrites every frame overrides a mod's setting. Taking a body out of the drawn set hides it
    /// but leaves it simulating.
    /// </summary>
    private const string AppearanceMeaning =
        "the other setters of the same renderable (component 3), " +
        "replicated like the tint: alpha 0..1 (0 hides the body), a " +
        "uniform scale, the saturation mask (drawn desaturated), " +
        "drawable (off takes the body out of the drawn set; it keeps " +
        "simulating); reset = the constructor's 1, 1, off, on. A value " +
        "the game restates each frame (a Blades sword's scale and " +
        "alpha, a death's alpha ramp) wins. Guest tick";

    /// <summary>
    /// Entity 0 in lock_target lets the game pick the target. release_lock clears only the force
    /// byte and the look-at flag, so a physically held LT keeps its own lock. locked_target answers
    /// 0 unless player mode 4 or the force byte holds.
    /// </summary>
    private const string LockMeaning =
        "the target lock as the game's own LT states it, for player " +
        "1 or 2: lock_target sets the targeting component's SetTarget " +
        "(entity 0: the game's own pick), the force byte and the " +
        "look-at flag; release_lock clears the last two (a held LT is " +
        "the trigger's); switch_target is the camera's own flick, left " +
        "or right, and answers the target held; locked_target is the " +
        "target while player mode 4 or the force byte holds, else " +
        "0. Guest tick";

    /// <summary>
    /// Each action passes the same gates as the quick menu and answers true only when it was
    /// performed. Definitions and expressions are given as "0x…" hash strings. On an online joiner,
    /// a weapon pick goes through the host's co-op kit and comes back replicated, so the caller
    /// handles both cases the same way.
    /// </summary>
    private const string QuickActionMeaning =
        "the quick menu's own actions for player 1 or 2's hero, gated " +
        "as the game gates its quick menu (the hero alive, the d-pad " +
        "up, CanPlayerOpenQuickMenu for that player), true when " +
        "performed: use_item uses an inventory item by definition (the " +
        "item handle by record, the game's Use, the handle released; " +
        "the UI data generation moves); equip_weapon is the weapon " +
        "set's own EquipWeaponByRecord for a weapon the inventory " +
        "holds — on an online joiner the pick crosses to the co-op kit " +
        "(PELDELIX_MOD_HOST_HERO_KIND, CoopHeroKit.SetLocalWeapon), whose " +
        "kit the host equips from and replicates back, so the caller " +
        "never cares; perform_expression is StartExpression on the " +
        "performer (component 154) for an expression it knows, " +
        "released at once (a tap: the basic form); assign_spell puts " +
        "spell type 0..7 on every tier the hero knows (the spell " +
        "manager's known and offered tables) through the game's own " +
        "assign. Definitions and expressions are \"0x…\" record hashes. " +
        "Guest tick";

    // The quick menu's own options behind its wheel — natively
    // PELDELIX_QUICK_UNGATED (1) and PELDELIX_QUICK_HELD (2): ungated skips
    // the menu's d-pad gate (a walking-type player mode, no busy
    // action), still refused for a hero not alive and while any
    // cutscene kind holds; held leaves an expression's release to a
    // release_expression call.
    private const string QuickOptionsMeaning =
        "the quick actions with options: ungated skips the quick menu's " +
        "own gate (the d-pad up and CanPlayerOpenQuickMenu: a " +
        "walking-type player mode, no busy action) and is still refused " +
        "for a hero not alive and while any cutscene kind holds " +
        "(in_cutscene); held (perform_expression) leaves the expression " +
        "unreleased — an extendable one extends when the game's own " +
        "one-second countdown (the expression action's +0x90, set in its " +
        "constructor sub_8284F380) runs out and plays on until " +
        "release_expression; release_expression is the performer's own " +
        "end of a held expression (sub_82414A50), the call GameAction 25 " +
        "(the extend release) makes from the hero's action receiver: " +
        "released before the countdown the basic form plays, released " +
        "while extending the extension ends. Natively flags are " +
        "PELDELIX_QUICK_UNGATED 1 and PELDELIX_QUICK_HELD 2. Guest tick";

    /// <summary>
    /// The sprint flag sits in the sprint component (146). end_sprint clears it and stops the
    /// movement's sprint mode, so a sprint button still held down does not restart the sprint until
    /// it is pressed again. The call answers false when the hero was not sprinting.
    /// </summary>
    private const string SprintMeaning =
        "the sprint as the game holds it, by player: sprinting is the " +
        "sprint component's (146) flag +0x24, the byte the action " +
        "receiver tests before it ends a sprint on GameAction 67 (sprint " +
        "release); end_sprint is that release's own call, " +
        "sub_8284A8C0(component, 0): the flag cleared and the movement's " +
        "sprint mode (52) stopped — a held sprint button sprints again " +
        "only on its next press. False when not sprinting";

    /// <summary>
    /// A held value survives the loader copying the table again, but an active state's own
    /// MovementParams are read first and still win. Writing a non-number (false, nil or "-")
    /// releases the hold and restores the value from the last load. Only the ten listed fields can
    /// be set.
    /// </summary>
    private const string LocomotionMeaning =
        "per-hero locomotion: each hero's locomotion component (110) " +
        "copies a LocomotionData table into its own name->value map " +
        "when it loads one (sub_8283E408: at creation, indoors/outdoors, " +
        "a movement-mode change), and every read takes the active " +
        "locomotion state's MovementParams first, then that map " +
        "(sub_821B2280). set_locomotion writes this hero's own entry " +
        "for one of the ten fields the loader copies " +
        "(MinControlMagForMovement, MinVelMagForMovement, " +
        "MaxTurnSpeedStatic, MaxTurnSpeedRunning, MaxSpeed, " +
        "SprintSpeedMultiplier, SprintTerminationSpeedFraction, " +
        "FrictionCoefficient, MaxSpeedLateralStatic, " +
        "MaxSpeedLateralRunning) through the map's own operator[], live, " +
        "and holds it across the loader's next copy; a state's own " +
        "MovementParams (the Idle state's turn cap) still win while it " +
        "is active. A non-number (false, nil, \"-\") stops holding the " +
        "field and puts back what the last load copied. locomotion reads " +
        "the hero's own entry (the held value, or what the load copied). " +
        "Guest tick";

    /// <summary>
    /// Two fields, a window in seconds and a wedge angle in degrees, are written into the hero's
    /// own copy of the table and held for that player's next hero. A value that is missing or below
    /// zero leaves that field as it was, so either one can be changed alone.
    /// </summary>
    private const string ParryMeaning =
        "per-hero parry: each hero's player component copies " +
        "HeroCombatBalanceParams into its own table when it is made " +
        "(sub_823E9BF0), and the parry reads that copy by name each time " +
        "(sub_829897B0): set_parry writes this hero's " +
        "InputWindowSecondsForParry (seconds) and " +
        "MeleeParryWedgeAngle (degrees), live, and holds them for that " +
        "player's next hero; a missing or negative value leaves that " +
        "one. parry reads both. Guest tick";

    /// <summary>
    /// A spell type counts as assignable only when it is both known and offered on some tier.
    /// Natively these types come as a bit mask, while Lua gets a list. The highlighted expression
    /// reads 0 / nil whenever no wheel is up for that player.
    /// </summary>
    private const string ExpressionsMeaning =
        "what the quick actions choose from, by player: the performer's " +
        "known expressions (its +0x88 vector: the record, counted " +
        "uses; the record is the id perform_expression takes), the " +
        "spell types the hero can assign (known AND offered on some " +
        "tier: the quick wheel's own test; a bit mask natively, a list " +
        "in Lua), and the expression the expression wheel highlights " +
        "while it is up for that player (0 / nil with no wheel up)";

    /// <summary>
    /// The property is read as an int first and then as an enum, with inherited values included. A
    /// record the database lacks, or a property it does not have, answers 0 / nil, so 0 cannot be
    /// told apart from a missing value.
    /// </summary>
    private const string RecordIntMeaning =
        "a GDB record's integer or enum property, INHERITED, through " +
        "the game's typed getter (GDBEntry_GetPropTyped on the entry " +
        "FindEntryByHash gives, as an int then as an enum): definition " +
        "the record's \"0x…\" hash, field the property's name (Category, " +
        "WeaponType, …); 0 / nil for a record the database lacks or a " +
        "property it has not got. Guest tick";

    /// <summary>
    /// Looks the property up by its name's FNV-1 hash, inherited values included. A missing record
    /// or property answers "" / nil.
    /// </summary>
    private const string RecordStringMeaning =
        "a GDB record's string property, INHERITED, through the game's " +
        "own getter (the property name's FNV-1 on the entry " +
        "FindEntryByHash gives — what the d-pad reads IconGraphic " +
        "with): definition the record's \"0x…\" hash, field the " +
        "property's name (NameTag, IconGraphic, …); \"\" / nil for a " +
        "record the database lacks or a property it has not got. Guest " +
        "tick";

    /// <summary>
    /// Kinds 1 to 3 are accepted and 4 is refused. The level runs 0 to 4, and source 0 means the
    /// entity itself, which also gives chaos its direction. No damage is dealt, and the
    /// status_effect event still fires.
    /// </summary>
    private const string StatusMeaning =
        "a status through the spell's own per-victim installer, without the " +
        "spell: kind 1 electrified, 2 chaos, 3 burning (4, a vortex, is " +
        "refused), for seconds at spell level 0..4, from source (0: the " +
        "entity itself; chaos takes its direction from it), no damage; clear_status " +
        "runs the game's own remover; has_status reads the component. The " +
        "status_effect event fires either way. Guest tick";

    /// <summary>
    /// While the override holds, the whole velocity is multiplied by the factor: 0.5 halves the
    /// speed and 0 holds the hero in place, while turning, rolls and blocks stay free. The game
    /// never clears a script's override, so a mod should take it only while none holds and clear it
    /// when done.
    /// </summary>
    public const string SpeedMeaning =
        "the player component's own movement-speed override for player " +
        "1 or 2, what the scripts' Player.SetOverriddenMovementSpeedMultiplier " +
        "and SetPlayerMovementSpeedOverridden state: the locomotion update " +
        "multiplies the whole velocity by the factor while the override " +
        "holds, so 0 holds the hero in place (turning, rolls and blocks " +
        "are untouched); clear puts the byte back; speed_multiplier " +
        "answers whether one holds and the factor — the game never " +
        "clears a script's, so take it only while none holds, and give it back";

    /// <summary>
    /// The action's address is reused by the next action anyone plays, so a stored address can
    /// later point at another action. An action of the same priority interrupts only after
    /// ALLOW_ACTION_INTERRUPT has been granted. Strikes, rolls and plain blocks run at 6, while the
    /// preemptive block and parry run at 8 and need no grant.
    /// </summary>
    public const string ActionMeaning =
        "the action an entity's action " +
        "manager (component 49) runs — 0 for none or " +
        "once stopped; its address is reused by the next action anyone " +
        "plays — its clock (vtable slot 7, the float the commitment is timed " +
        "by; what writes it is unproven), and the interrupt permission the " +
        "rule reads: a same-priority action gets in only once the running " +
        "one has granted ALLOW_ACTION_INTERRUPT (strikes, rolls and plain " +
        "blocks play at priority 6; the preemptive block and parry at 8 " +
        "need none); allow_action_interrupt grants it exactly as the " +
        "animation event does — a mod that cancels that anim_event (a " +
        "committed swing) grants it later. Any creature, both heroes";

    /// <summary>
    /// The type is read from the Type field of the definition's Lua table when the factory builds
    /// the action. An action the factory never saw answers -1 and "" / nil. Only the last 64
    /// actions are remembered, a reused address takes the later type, and strikes always answer -1.
    /// </summary>
    public const string ActionKindMeaning =
        "what an action IS: its definition is a Lua table of " +
        "the game's scripts (Action.SetCurrentAction(entity, def)), not a " +
        "GDB record and not kept on the object; every action is made from it " +
        "by the one factory " +
        "(sub_8218A8E0, hooked as rex_CActionFactory_CreateFromDefinition), " +
        "which reads the table's Type — EScriptableAction of the game's " +
        "own scriptableactionenum.lua: 0 PLAY_ANIMATION, 1 MELEE_STRIKE, " +
        "2 STRAFE (the roll), 16 BATCH, 48 LOOP, ... 88 DIG. " +
        "action_type answers that id (-1 for an action the factory never " +
        "saw), action_name its enum name (\"\" / nil unknown); " +
        "melee_swing and anim_event carry both. Named for the last 64 " +
        "actions made; an address reused later takes the later type. A " +
        "strike is never factory-made (the manager clones it), so it " +
        "answers -1; melee_swing's strike and flourish state what it is";

    /// <summary>
    /// Only meaningful on the title screens, where no game, hero or save is loaded. No signed-in
    /// pad answers -1 / nil. Counting saved games enumerates content on every device, so it should
    /// be asked once per screen, and it answers -1 / nil with no front end up.
    /// </summary>
    public const string FrontEndMeaning =
        "the front end's own state, on the title and its " +
        "screens (no game, no hero, no save loaded): the signed-in pad's " +
        "user index (-1 / nil none: dword_83496AF8 against the sign-in " +
        "mask dword_83496A70, as the New Game guard reads them), the " +
        "signed-in profile's saved games on every device " +
        "(rex_lhSaveManager_CountSavedGamesAllDevices on the front end's " +
        "save manager — a content enumeration, ask once a screen; -1 / nil " +
        "with no front end), and the current Gameface presentation's name " +
        "(\"FrontendMainMenu\", ...)";

    /// <summary>
    /// An entity is living only while it is in the world and, for a creature, its byte still reads
    /// 1, which holds from construction until Die runs. An entity with no creature component counts
    /// as living for as long as it is in the world.
    /// </summary>
    public const string LivingMeaning =
        "in the world and, " +
        "for a creature, not yet died: alive's bit and the " +
        "creature component's own byte the target selector tests (1 " +
        "from construction, 0 once Die ran); an entity without a " +
        "creature component counts as living while in the world";

    /// <summary>
    /// Slot 0..4 maps to spell type 0..7, read from row 0 of the slot table that the launch uses.
    /// An empty slot answers -1.
    /// </summary>
    public const string SlotMeaning =
        "the spell player 1 or 2's hero holds in slot 0..4 (0 Lightning .. " +
        "7 Dead Rising), -1 for none: the spell manager's slot table, row " +
        "0, what the launch reads";

    /// <summary>
    /// Lists the entities in the order the vortex's own held list keeps them, each given as a
    /// handle while it stays in the world. An entity can be listed without the vortex ever having
    /// hit it.
    /// </summary>
    public const string VortexHeldMeaning =
        "who the live vortex of a cast " +
        "holds now, by the serial its events carry: " +
        "the component's own held list (+0x1B0, the " +
        "vector its update appends a capture to and erases a release from), in its order, each a handle while it is in the world " +
        "— whether or not the vortex ever hit it. vortex_caught " +
        "states each capture and release as it happens";

    /// <summary>
    /// The status time the installer gets is seconds × factor plus a uniform draw in [0, spread).
    /// For example, seconds 3, factor 1 and spread 5 give a time from 3 up to just under 8. A field
    /// that the spell's class does not carry is absent, which the C and query surfaces report as
    /// -1.
    /// </summary>
    public const string SpellBalanceMeaning =
        "one power (level 0..4) of a spell for a caster's definitions " +
        "(its spell manager's +400): the Targeted definition " +
        "sub_8260D580 hands the factory, fed to the class's own data " +
        "read as the factory feeds a new spell — its defaults per power " +
        "under the definition's GDB PowerN values. status_seconds / " +
        "status_spread: the status the class's Start installs on each " +
        "victim, its seconds before the victim's own factor and the " +
        "spread of the uniform draw the Start adds (the installer gets " +
        "seconds × factor + [0, spread)) — Lightning ElectrifyDuration and " +
        "5, Fireball CreatureBurnTime and 0, Chaos Duration and 2; " +
        "duration: Vortex's Duration, the twister's life; swords: Blades' " +
        "NumSwords, the swords one cast makes. A field the class does not " +
        "carry is absent (-1 on the C and query surfaces)";

    /// <summary>
    /// Each machine makes its own copy of a cast's spell, each with its own serial. The host's
    /// serial is the shared name. On the host, when playing alone and in local co-op, both mappings
    /// answer the serial itself. On a joiner they answer 0 / nil / ok false until the cast is
    /// paired, and a spell made by cast_spell never pairs.
    /// </summary>
    public const string CastSerialMeaning =
        "one cast, one identity online: the game makes " +
        "a cast's spell on both machines, each with its own serial (the " +
        "deciding machine's cast action replicates its Start as message " +
        "0x5B, 0x5C or 0x5E and the other machine's copy launches through " +
        "its own factory). A cast is paired " +
        "by that replicated release — the caster's network id and the fields " +
        "the message carries, in the order the game's guaranteed, " +
        "sequential channel starts them — and its spells by creation order; " +
        "the HOST's serial is the shared name (hits are decided there, and " +
        "a relayed hit_landed carries this machine's serial once paired). " +
        "host_serial(serial) is the host's serial of this machine's spell, " +
        "local_serial(host_serial) this machine's spell for the host's: each " +
        "the serial itself on the host, alone and in local co-op; on the " +
        "joiner 0 / nil / ok false while unpaired. A spell no cast action " +
        "made (cast_spell) never pairs";

    /// <summary>
    /// Parts are read live and checked against the serial each time. The origin falls back in this
    /// order: the twister's point, then the fireball's reported impact point, then the shot's
    /// current position, then the caster's position. A cast the factory never saw answers nil / ok
    /// false.
    /// </summary>
    public const string CastPartsMeaning =
        "what a cast put in the world, by the serial its hits and events " +
        "carry (spell_created / vortex_started / fireball_impact, a hit's " +
        "spell_serial), read live and validated: the spell object while it " +
        "still carries the serial, type, targeted, level, caster; the live " +
        "vortex component and its entity; the fireball's shot entity while " +
        "it is in the world and whether it detonated; the Blades' live " +
        "swords; and the origin — the twister's point, the fireball's impact " +
        "point once reported, else its shot's position, else the caster's. " +
        "Nil / ok false for a cast the factory never saw";

    /// <summary>
    /// Neither call deals damage or names an attacker. Hit and HitLanded still fire, but
    /// HitResponse is not offered, so a handler cannot change the response.
    /// </summary>
    private const string KnockbackMeaning =
        "a hit of the game's own shape through its one receiver, no " +
        "damage and no attacker: knockback is a Force Push's knockdown " +
        "hit along dir scaled by force (whether the physics keeps the " +
        "length is unproven), stagger the flinch a 0-damage melee tap " +
        "plays. Hit and HitLanded fire; HitResponse is not offered. " +
        "Guest tick";

    /// <summary>
    /// play_sound falls back to the entity's position when it has no emitter. Point sounds share
    /// eight API-owned emitters, and a ninth frees the oldest. An empty tag is allowed, and
    /// stop_sound with entity 0 matches on the point emitters.
    /// </summary>
    private const string SoundMeaning =
        "the game's own " +
        "cue player (the body of the scripts' Sound.PlayEvent): " +
        "play_sound starts a cue on an entity's sound component's " +
        "emitter (or at its position when it has none), " +
        "play_sound_at on an emitter of the " +
        "API's own at a point (eight kept, the oldest freed); cue names are the audio banks' " +
        "event names (an .adb's strings), the cue's own volume and " +
        "attenuation apply, and the tag (may be empty) is what stop_sound " +
        "matches on that entity's emitter (entity 0: the point emitters), " +
        "fading over milliseconds. play_music / stop_music are " +
        "SoundTools.PlayMusic / StopMusic's own bodies: the MUSIC_* " +
        "cues, stopped with the game's 2 s fade. Guest tick";

    /// <summary>
    /// Loops above 1 wrap the animation in a LOOP action with NumLoops, while 1 or fewer plays it
    /// once. Because it runs as an ordinary action, any action of higher priority takes the body
    /// back.
    /// </summary>
    private const string AnimationMeaning =
        "a named animation as the shipped AI plays one: Action.SetCurrentAction " +
        "with a PLAY_ANIMATION action (Anim the GDB animation record's name, " +
        "OverrideLooking, SpeedMultiplier, BlendInTime), wrapped in a LOOP with " +
        "NumLoops for loops above 1, so the game's own evaluator plays it and the pose feed " +
        "shows it; a higher-priority action keeps the body. " +
        "stop_animation is Action.FinishScriptedActions. Guest tick";

    /// <summary>
    /// The axes are 0 love, 1 fear, 2 attractiveness, 3 morality and 4 respect, and each is clamped
    /// to [-1, 1], so adding 0.5 to 0.8 stores 1. Player two's opinion is kept in its own block. A
    /// deed runs through the villager's own rules, so the change it makes is the record's, not the
    /// caller's.
    /// </summary>
    private const string OpinionSetMeaning =
        "a villager's opinion of a hero, " +
        "per hero: modify_opinion is the game's own " +
        "ModifyAxisValue on axis 0 love 1 fear 2 attractiveness 3 " +
        "morality 4 respect, clamped to [-1, 1], in player two's own " +
        "block for their hero (opinion_modified fires); add_deed posts " +
        "the deed message the game's debug post sends (MESSAGE_EVENT_DEED_PERSON " +
        "from the hero to the villager at the hero's position, extra_data the " +
        "Deed record's id), so the record's strength and kind and the " +
        "villager's own rules apply (opinion_deed fires, routed to the doer's player). Guest tick";

    /// <summary>
    /// Each order calls the game's own script entries, and npc_go_to returns without waiting for
    /// the move. npc_stop undoes follow, movement and the script target together. The AI may take
    /// the body back at any time, and the caller is not told.
    /// </summary>
    public const string NpcMeaning =
        "orders a creature as the shipped " +
        "quests do, through the game's own entries in its Lua VM: " +
        "npc_follow is Follow.FollowEntity (the follow component, " +
        "radius the quests' 2), npc_go_to ScriptFunction.StartScriptControlledMovement " +
        "(the AI's script move-to, not waited for), npc_flee the AI's " +
        "Navigation.FleeFromEntity at sprint, npc_attack " +
        "CombatRegister:SetScriptTarget (the enemy relationship plus the " +
        "combat info's ScriptTarget), npc_set_hostile " +
        "Faction.AddTemporaryEntityRelationship FACTION_STATUS_ENEMY / " +
        "RemoveTemporaryEntityRelationship against that entity — a hero is " +
        "its own entity, so player two's hero is hostile on its own — and " +
        "npc_stop ends them all (StopFollowing, StopScriptControlledMovement, " +
        "ClearScriptTarget). The AI mind may retake the body later " +
        "(combat, a cutscene), which the call cannot see. Guest tick";

    /// <summary>
    /// Hours are clamped to 0..24, and time_of_day fires from the next clock update rather than at
    /// once. Weather blends toward an EnvTheme record at a weight of 0..1 over seconds, and a
    /// weather_theme handler may cancel it. In co-op the host's weather applies to everyone.
    /// </summary>
    public const string TimeWeatherMeaning =
        "set_time_of_day sets the game " +
        "clock to hours 0..24 through Timing.SetTimeOfDayAbsolute's own " +
        "body on the time manager (clamped; an online session tells the " +
        "partner; time_of_day fires from the next clock update), " +
        "time_of_day reads it back; set_weather blends the GAME's " +
        "environment theme — its weather and sky look — as the quests do, " +
        "EnvironmentTheme.BlendToEnvironmentTheme(theme, weight 0..1, " +
        "seconds), so weather_theme fires and a handler may cancel it; " +
        "theme is an EnvTheme* record name. The Dynamic Sky's own weather " +
        "override (dynamic_sky_weather) is the host's switch, not this; in " +
        "co-op the host's weather is " +
        "everyone's. Guest tick";

    /// <summary>
    /// A key is looked up in the running book first, then in the enabled mods' book for the current
    /// culture, then in their en-uk rows, and finally in the engine's own words. A key that none of
    /// these know is shown exactly as written.
    /// </summary>
    public const string TextMeaning =
        "a mod's text in the culture the game runs in: a bare key " +
        "(QUICKSAVE_SAVED) or each {KEY} inside a text, looked up " +
        "in the running book, the enabled mods' " +
        "language/<culture>/text/book.babel.csv, their en-uk rows, " +
        "then the engine's own words; a key nothing knows stays as written. " +
        "A notice's, message box's and menu box's title, text, captions and " +
        "options take {KEY}s as they are (docs/modding/gdb-and-text.md, Text keys).";

    /// <summary>
    /// Player 0 means every player this machine plays. The returned id is what unmark takes, and a
    /// marker placed on an entity is removed together with that entity.
    /// </summary>
    public const string MarkMeaning =
        "a marker on the HUD's world-icon channel " +
        "over an entity or at a world point for player " +
        "1 or 2 (0: every player this machine plays): icon a game texture path " +
        "(art/gui/.../x.tex) or an enabled mod's PNG (art/x.png), text a " +
        "line under it; it rides the drawn body, is placed as the game's own " +
        "icons are (each player's camera and half) and sized by the game's distance curve (sub_821AA758); " +
        "returns the id unmark takes; a marker on an entity goes with " +
        "the entity.";

    /// <summary>
    /// now() stands still under every pause mode, and a long frame adds at most 0.25 s, so a 1 s
    /// hitch moves it by only 0.25. Called at now 10, after(2, fn) runs fn on the first tick past
    /// 12. Reusing a key replaces the timer under it, and a Lua reload drops every timer.
    /// </summary>
    public const string TimerMeaning =
        "THE game clock and timers on the guest tick: now() is the sum of " +
        "the tick's seconds while no paused mode is in force (it stands still " +
        "while the world does: the pause, every menu, a level change; a hitch " +
        "counts at most 0.25 s; a 32-bit float, exact to a millisecond for " +
        "four hours); real_now() counts every tick, menus included; " +
        "after(seconds, fn [, key]) runs fn once, protected, on the first tick " +
        "the game clock passes now + seconds, in due order, and answers key or " +
        "a number; a key replaces the timer standing under it; cancel(key or " +
        "id) drops it; a Lua reload drops every timer";

    // Per-entity state the bus owns (actor keyed): a table of values
    // under handles, held across a Lua reload (a brand-new runtime)
    // and dropped when the bus raises the entity's entity_removed.
    public const string EntityStoreMeaning =
        "a value per entity HANDLE (entity_set(e, key, v), nil clears; " +
        "entity_value(e, key [, default])), kept across a Lua reload " +
        "and forgotten when the bus raises that entity's entity_removed — no " +
        "handler needed";

    /// <summary>
    /// The defaults are max 100, floor 0, regen 0 and delay 0. With floor 0, spending 8 from a pool
    /// of 5 is refused and takes nothing. With floor -10, the same spend leaves -3, but a pool at 0
    /// still refuses. A pool not yet declared counts as full, so a spend answers true and takes
    /// nothing.
    /// </summary>
    public const string PoolMeaning =
        "a REGENERATING POOL in " +
        "player p's store under key, so player:key HUD sources and " +
        "Peldelix.player_value read it on both co-op machines: pool " +
        "declares or restates it (max 100, floor 0, regen 0 per second, " +
        "delay 0 seconds after a spend, each a number or " +
        "function(p) read every tick; max_key key .. \".max\"; the " +
        "seconds since the last spend under key .. \".rest\") and " +
        "answers value, max; ticked where p's hero is played: regen " +
        "once delay has passed since a spend, clamped to floor..max; " +
        "pool_spend(p, key, n) takes n and answers true, or refuses " +
        "(false, nothing taken) when the pool holds less than n — " +
        "unless floor is below 0 and the pool holds more than 0, which " +
        "goes into debt down to floor; a pool not stated yet is full (true, nothing taken); " +
        "pool_value(p, key) answers value, max (nil for no such pool)";

    /// <summary>
    /// A player is in play only while all of these hold at once: no pause or GUI mode, no level
    /// change, no loading, the player's hero standing, and no full cutscene for that player.
    /// </summary>
    public const string InPlayMeaning =
        "whether player 1 or 2 is IN PLAY: no pause or GUI mode and no level " +
        "change in force (the paused event's modes), no level loading " +
        "(level_unloading .. level_loaded), that player's hero standing, and no " +
        "FULL cutscene for them — what a HUD or a timer that must not run " +
        "behind a menu asks";

    public const string SpellInfoMeaning =
        "a spell type's (0..7) name tag (the wheel's " +
        "GUI_SCREEN_ABILITIES_WILL_<X>_NAME_LEVEL_06) and wheel icon path " +
        "(art/gui/wheelicons/abilities/<stem>.tex), the ones the game draws it " +
        "with — a stand-in spell (spells/<id>.json) overlays exactly these, so the answer " +
        "is the stand-in's; nil / empty for another type";

    /// <summary>
    /// The numbers are identical on both surfaces, so a value can cross between Lua and Godot
    /// unchanged. The mask constants are bits (CREATURE_ELITE | CREATURE_LIEUTENANT = 3), while the
    /// others are plain ids.
    /// </summary>
    public const string ConstantsMeaning =
        "the named numbers, the same on Lua " +
        "(Peldelix.<NAME>) and Godot (constants()): SPELL_LIGHTNING 0 .. " +
        "SPELL_RAISE_DEAD 7 (the spell types); ABILITY_HEAVY_WEAPONS 1, " +
        "PHYSIQUE 2, TOUGHNESS 3, RANGED_WEAPONS 4, ACCURACY 5, SPEED 6, " +
        "LIGHTNING 7 .. RAISE_DEAD 14 (ability_level's types); " +
        "REQUEST_MELEE_PRESSED 16, REQUEST_MELEE_RELEASED 17, " +
        "REQUEST_MAGIC_CHARGE 18 (ability_request's types); " +
        "ACTION_INTERACT 11, ACTION_LOCK_SET 49, ACTION_LOCK_RELEASE 50, " +
        "ACTION_SPRINT_SET 66, ACTION_SPRINT_RELEASE 67 (game_action " +
        "ids); RELATION_NEUTRAL 1, RELATION_ALLY 2, RELATION_ENEMY 4; " +
        "ATTACK_MODE_MELEE 1, ATTACK_MODE_RANGED 2, " +
        "ATTACK_MODE_MAGIC 3 (attack_mode);" +
        " CREATURE_ELITE 1, CREATURE_LIEUTENANT 2 (creature_tier's " +
        "bits); CAMERA_DEFAULT 0, SIMPLE 1, GAME 2, RANGED_AIM 3, " +
        "MAGIC_AIM 4, ICS 7, FIRST_PERSON 8, COMBAT_CANNED_ACTION 9, " +
        "CANNED_ACTION 10, CUTSCENE 11, TRACKING 12, FREE 13, FREEZE 14 " +
        "(the game's ECameraMode: camera_mode, camera_override)";

    /// <summary>
    /// Fires only on a real change and never at session start. A mod must therefore read its
    /// settings when it needs them, because a handler alone would miss the starting values.
    /// </summary>
    public const string SettingChangedMeaning =
        "a mod setting changed LIVE (the Options › Mods page, a script's " +
        "set_setting, the debug channel's mod-setting): the key, its new " +
        "value and the previous one, after Peldelix.setting answers the new " +
        "value; only on a real change, never at session start (read " +
        "settings at the call)";

    /// <summary>
    /// record_number reads a float property (database type 3) as stored and otherwise falls back to
    /// an int or enum one. record_bool reads type 0 only. A wrong type counts as missing and
    /// answers nil / false.
    /// </summary>
    public const string RecordNumberMeaning =
        "a GDB record's NUMBER, BOOL or EXISTENCE " +
        "through the game's own lookup and typed getter (FindEntryByHash, " +
        "GDBEntry_GetPropTyped — record_int's path), INHERITED: " +
        "record_number a float property (the database's type 3) as " +
        "stored, else an int or enum one as a number; record_bool a bool " +
        "property (type 0); record_exists whether the record is there. " +
        "nil / false for a record the database lacks or a property it has " +
        "not got as that type. Guest tick";

    /// <summary>
    /// Only type-6 properties are read, and the answer is the hash of the record they name. A
    /// property of any other type counts as absent.
    /// </summary>
    public const string RecordRefMeaning =
        "a GDB record's REFERENCE property (the database's " +
        "type 6), INHERITED, through the game's own lookup and typed getter: the " +
        "hash of the record it names — the value word the game itself " +
        "looks up (GDBManager_FindEntryByHash after the type-6 read). " +
        "Absent for a record the database lacks or a property it has not " +
        "got as a reference. Guest tick";

    /// <summary>
    /// The tier bits combine, so an elite lieutenant answers 1 | 2 = 3. The value comes from the
    /// creature's definition, not from anything set at runtime.
    /// </summary>
    public const string CreatureTierMeaning =
        "a creature's rank as its definition states it, bits " +
        "CREATURE_ELITE 1 (the GDB bool IsElite) and CREATURE_LIEUTENANT 2 " +
        "(IsLieutenant): the bytes the creature component's init reads from the " +
        "definition and the game's own Creature.IsElite / Creature.IsLieutenant " +
        "answer";

    /// <summary>
    /// n runs 1..100. Each item is added on its own, with its own notifications and item_added
    /// event. The answer is how many were added and the last item.
    /// </summary>
    public const string AddItemsMeaning =
        "n of a definition (1..100) " +
        "through the game's own add, once per item — each add's " +
        "notifications and item_added event as one add's — answering how many " +
        "were added and the last item";

    /// <summary>
    /// A sticky statement is restated every tick until it is switched off or the player's lock ends
    /// by any route. It shares one store with Godot's wheel_switches_target, and it holds for four
    /// heroes at most.
    /// </summary>
    public const string WheelStickyMeaning =
        "the wheel-switched " +
        "lock made STICKY: on true states it and the guest tick " +
        "restates it every tick until on false or that hero's player no " +
        "longer holds a lock (the game's own release, or release_lock) — " +
        "the one store a Godot script's wheel_switches_target lives in " +
        "too; at most four heroes at once";

    /// <summary>
    /// The grant is made at once when the action's clock already reads the given seconds, and
    /// otherwise on the first tick that it does. It is dropped if the action stops, if the clock
    /// runs backwards (a sign the address now belongs to another action), or after a minute of
    /// ticks. At most 32 can wait.
    /// </summary>
    public const string InterruptAtMeaning =
        "the interrupt grant deferred to the action's own clock: granted " +
        "at once when the clock already reads seconds, else on the first " +
        "guest tick it does — no polling; dropped, ungranted, when the " +
        "action stops, its clock runs backwards (the address is another " +
        "action's now) or a minute of ticks passes; a second call restates the " +
        "time; at most 32 wait (false / 0 past that, or for a stopped " +
        "action or one +0x4C holds back)";

    /// <summary>
    /// A drop leaves a pale trail that holds for 0.45 s and then drains at 0.9 of a bar per second,
    /// so a fall from full to half drains in about 0.56 s after the hold. Setting max 0 removes the
    /// fill, and "x&lt;n&gt;" scales the marker within 0.25..4.
    /// </summary>
    public const string WorldMeterMeaning =
        "a WORLD METER: a bar filled value of max on the marker channel, " +
        "by the marker's own rules (each player's camera and half, lifted " +
        "by the drawn height, sized by the game's distance curve, gone " +
        "with its entity) — world_meter makes a marker that is only the " +
        "bar, mark_meter puts a fill on any marker (or restates it IN " +
        "PLACE by id: the value changes without re-marking; max 0 takes " +
        "it off; an empty style keeps the standing one), unmark removes " +
        "it; style \"bar\" (\"\": the HUD's gold), \"health\" (red) or an " +
        "HTML colour (\"#5fa8ff\"), and \"numbers\" after it (\"health " +
        "numbers\") draws \"value / max\" under a marker with no text, " +
        "\"x<n>\" (\"health x1.5\") draws the marker n times the curve's " +
        "size (0.25 .. 4); a drop leaves a pale trail that holds 0.45 s, " +
        "then drains at 0.9 of a bar a second; returns the id (0 / nil " +
        "for no max).";

    /// <summary>
    /// Player 0 means every player this machine plays, and 0 seconds switches at once. The layer is
    /// separate from the game's own fade, so a level change's fade neither clears it nor is cleared
    /// by it.
    /// </summary>
    public const string FadeMeaning =
        "fades player 1 or 2's screen (0: every player this machine " +
        "plays) to black or back over seconds (0: at once): a host-drawn " +
        "layer over that player's half (their whole window alone or " +
        "online), independent of the game's own fade, which level " +
        "changes own.";

    /// <summary>
    /// Player 0 means every player this machine plays. Meters stack in the order they were first
    /// shown, and reusing an id restates that meter in place rather than adding another. The
    /// game-art styles draw a lit copy, leaving the shipped meter as authored.
    /// </summary>
    public const string MeterMeaning =
        "shows or restates the HUD meter id for player 1 or 2 (0: every " +
        "player this machine plays): label above a bar at value of max (a " +
        "timer, a boss bar) in style \"bar\" (the default), \"boss\" " +
        "(wide, red) or \"timer\" (narrow) — the HUD's own primitives — or " +
        "in the game's own meter art, \"generic\" (hud.bgf's GenericMeter: " +
        "the ornate bar), \"crucible\" (CrucibleMeter: the plain red bar) " +
        "or \"price\" (PriceWidget: the bowl, the value as a number), a " +
        "copy lit on its own fader slide while the shipped original stays " +
        "as authored; stacked under the top centre of that player's " +
        "screen in the order first shown; the same id restates it in " +
        "place; meter_remove takes it down.";

    /// <summary>
    /// Player 0 claims for both players. A claimed action's inputs are hidden from the game's view
    /// of that player's pad, while the mod still hears its own input_action events. All claims
    /// clear when the mods' Lua reloads or the game shuts down.
    /// </summary>
    public const string InputClaimMeaning =
        "claims (or releases) a mod's input action — its scoped " +
        "input.json name <mod>.<action> — for player 1 or 2 (0: both): " +
        "while claimed, the action's pad buttons, triggers and keys are " +
        "withheld from the pad the guest sees for that player, and a " +
        "chord's modifier with them while the chord is held (the " +
        "keyboard's F1-F4 d-pad keys included); the action's own " +
        "input_action events still fire. Cleared when the mods' Lua " +
        "reloads and when the game goes down.";

    /// <summary>
    /// Player 0 applies the override to both players. An icon that is not 128 × 128 is fitted to
    /// the slot, and "" clears it. Slide 0 clears the slide override. Every override is dropped
    /// when the mods' Lua reloads or the game shuts down.
    /// </summary>
    public const string HudOverrideMeaning =
        "a HUD override by element name for player 1 or " +
        "2 (0: both; the shared HUD is the local player's, the second half local " +
        "player two's): hud_icon states the texture an element shows — a " +
        "game texture path (Art\\GUI\\WheelIcons\\expressions.tex) or an " +
        "enabled mod's PNG under art/, fitted to the 128 x 128 slot when it " +
        "is not that size, \"\" clears — and on a MOD'S OWN picture piece of ui/hud.json, " +
        "named by its id, the texture that player's copy of the piece shows, " +
        "any path (game:// or not, a mod PNG, res://), drawn at the piece's " +
        "size and region, over its own texture; hud_slide the slide it " +
        "sits on as the game counts them (0 clears); hud_hold keeps a HUD " +
        "piece visible, its slide owners held on their shown (\"in\") slides " +
        "while the guest would hide it and an element of its trunk (its " +
        "root and each lone child below it) the guest fades by stated " +
        "opacity alone drawn at its authored opacity — the d-pad, and the " +
        "health readout (PlayerHealth, player two's CoopHealth) with its " +
        "copies. An element is a slide-toggle binding name (DPadUp) or an " +
        "element path by its trailing segments (dpadmenu.group.up.up). " +
        "Everything goes when the mods' Lua reloads or the game goes down.";

    /// <summary>
    /// Energy 1 matches a placed lamp, and range 0 means 6 m. Stating a cone, at most 89 degrees
    /// from the axis to the edge, turns the light into a spot aimed along the given direction. The
    /// returned id is what light_remove takes.
    /// </summary>
    public const string LightMeaning =
    "an omni light of a colour at an energy (1: a placed " +
        "lamp's) over a range in metres (0: 6), on an entity in its own " +
        "frame — riding the body, at a model helper when one is named, gone " +
        "with the entity — or at a world point (guest axes); placed as " +
        "play_fx_on places an effect (Engine_FxPlayer.Mount). A SPOT when " +
        "a cone is stated (degrees from the axis to the edge, at most 89): " +
        "it shines along the stated direction in the offset's axes (the " +
        "entity's or the helper's — it turns with them — the world's for a " +
        "point), the attenuation its edge falloff (0 or 1 linear, the title's own). " +
        "Modern: a Godot light like the FX feed's own (zero decay, no shadow map); classic: a point light — or a " +
        "spot light with that direction and cone — appended to the guest's " +
        "light list for every draw its sphere meets; returns the id " +
        "light_remove takes; everything goes when the game goes down.";

    /// <summary>
    /// Names may be at most 32 characters and payloads at most 256 bytes. Messages arrive once and
    /// in the order they were sent. Sending answers false when playing alone, in local co-op, for a
    /// bad name, or for a payload over the limit.
    /// </summary>
    public const string PartnerMeaning =
        "sends a mod's own message — name " +
        "(a word of letters, digits, '_', '.', '-'; at most 32) and payload " +
        "(any text, at most 256 bytes) from mod — to THE OTHER MACHINE of an " +
        "online session, where it is raised as partner_message " +
        "(mod, name, payload, from: the player the sender plays) once and in the " +
        "order sent, on the route the game's own cross-machine calls take " +
        "(core/event_relay.h pm: lines); either machine " +
        "may send; nothing is sent alone or in local co-op (false), for a bad name, or a payload over the limit.";

    /// <summary>
    /// The mode is 1 melee, 2 ranged or 3 magic, and 0 for a player no keyboard plays on this
    /// machine. attack_mode_changed fires on the machine whose keyboard plays that player.
    /// </summary>
    public const string AttackModeMeaning =
        "the keyboard's ATTACK MODE " +
        "for player p: which pad button the attack key presses — " +
        "1 melee (X), 2 ranged (Y), 3 magic (B), ATTACK_MODE_*, set by " +
        "the mode keys (Fable III's 1, 2, 3); 0 for a player no keyboard " +
        "plays on this machine. Host state: the attack_mode_changed " +
        "event follows each change, on the machine whose keyboard plays the player.";

    /// <summary>
    /// Answers -1 until any camera has been stated, and also for a player whose camera runs on the
    /// other machine. camera_changed fires on each change.
    /// </summary>
    public const string CameraModeMeaning =
        "the camera the game has ACTIVE for player p, as the game's " +
        "ECameraMode (CAMERA_*): the camera its own manager picked " +
        "(CameraManager:FrameUpdate walks the debug, override, multiplayer and normal sets and " +
        "activates the first valid set's best camera) — 2 GAME the " +
        "third-person camera, 3 RANGED_AIM, 4 MAGIC_AIM, 7 ICS an " +
        "interactive scene's, 8 FIRST_PERSON (the game's own " +
        "first-person look and a camera_override hold alike), " +
        "9 COMBAT_CANNED_ACTION, 10 CANNED_ACTION; -1 before any is " +
        "stated and for a player whose camera runs on the other " +
        "machine. The camera_changed event follows each change.";

    /// <summary>
    /// Only mode 8 or 2 is accepted, and 0 / nil releases the hold. A scene's own override replaces
    /// it until that override is released, and canned-action cameras suspend it. The hold is never
    /// saved and is cleared each time the mods' Lua loads, so it must be stated again from init.lua
    /// or on lua_ready.
    /// </summary>
    public const string CameraOverrideMeaning =
        "HOLDS a camera for player p through the game's " +
        "own per-player hold, CameraManager.SetCameraOverride (the call " +
        "the quests make for their first-person shots): mode " +
        "CAMERA_FIRST_PERSON (8) or CAMERA_GAME (2); 0 / nil lets it go. " +
        "Options: fov (degrees; the camera's own when absent, first " +
        "person 75), pitch_limit (degrees above and below level; first " +
        "person's own 55), blend (seconds in and out; the camera's own " +
        "when absent), aim (true: while the player aims a gun the game's " +
        "aim camera takes over). The hold holds in combat. It YIELDS to " +
        "the game: a scene's or quest's own camera override replaces " +
        "it, and it comes back once theirs is released (also after a " +
        "level or save load); a full cutscene and the canned-action " +
        "cameras (opening a chest, digging, a ladder, a door, a " +
        "finishing move) suspend it. It is NEVER SAVED (the save's " +
        "camera record is written without it) and a held look-at half is not a cutscene " +
        "(in_cutscene). The eye is the game's (the head's collision " +
        "point): no option moves it. Cleared when the mods' Lua loads " +
        "(each session): state it from init.lua or on lua_ready. Split " +
        "screen: each player's own.";

    /// <summary>
    /// Answers the live FOV in degrees, or 0 when there is no camera. Every camera rewrites its FOV
    /// each update, so camera_override's fov option is the only way to change it.
    /// </summary>
    public const string CameraFovMeaning =
        "the field of view of player p's live camera in degrees: the " +
        "horizontal 4:3 angle the game's cameras state (70 the " +
        "default, first person 75), from the camera manager's live block " +
        "the player's view is drawn from (manager+0x90, +0x30 " +
        "copied from the active camera each frame), 0 with no camera. " +
        "Every camera writes its own FOV each update, so there is no " +
        "per-player FOV to set: camera_override's fov is " +
        "the stated way.";

    /// <summary>
    /// Hiding a bone also hides every bone below it. The hide affects drawing only, so the pose and
    /// the shadow are unchanged. Each part and player is a separate statement: a hide for all views
    /// still stands after the same part is shown for player 1.
    /// </summary>
    public const string HidePartMeaning =
        "HIDES a part of an entity in the drawing " +
        "(on) or shows it again: part a bone of the entity's rig " +
        "by its rig name, the same in either title (Shadow_Neck: the bone " +
        "and every bone under it — the head, the face, the " +
        "hair and hat; a skeleton that names its bones by hash, " +
        "Fable 3's, is matched by the name's hash), drawn at nothing after the " +
        "game's pose. Drawing only: the game's pose is untouched and the shadow " +
        "keeps the part. Kept per entity handle across the entity's rebuilds " +
        "until shown again or the mods' Lua loads again (lua_ready). player 1 " +
        "or 2 hides it in that player's view alone, 0 (or absent) in every " +
        "view: on split screen the other half still draws it; on one view it " +
        "is hidden when the view is that player's (alone player one's, a " +
        "shared couch screen both players', an online host player one's, an " +
        "online joiner player two's). Each part and player is its own " +
        "statement: showing it for player 1 leaves a hide for every view " +
        "standing.";

    /// <summary>
    /// The spell is lent to the hero's tiers through a write that raises no spell_pick and sends
    /// nothing to the session. The player's own slots come back once the charge ends by any of the
    /// listed routes. The charge is refused unless the hero has the spell on its first tier.
    /// </summary>
    public const string ChargeSpellMeaning =
        "charges spell type 0..7 " +
        "(SPELL_*) through the player's OWN magic charge: held true holds the " +
        "magic button with the spell lent to every tier the hero has it " +
        "(known and offered) and the tiers above emptied, so the charge " +
        "stops where the spell does; held false lets the button go and the " +
        "cast goes out as the game casts it (spell_launch, spell_launched, " +
        "spell_created). The tiers are lent through the slot table's own " +
        "writer with its NOTIFY clear — the game's \"not a choice\" write: " +
        "no spell_pick, nothing sent to the session — and the player's own " +
        "slots come back the same way once the charge is over (the charge " +
        "ended without a release, the cast's last slot out, a second after a release " +
        "that charged nothing, the hero gone, the mods' Lua " +
        "reloaded); a real pick made meanwhile is what comes back for its slot. " +
        "On the machine that plays the player; refused when the hero has not " +
        "got the spell on its first tier.";

    /// <summary>
    /// A trigger pulled with true / 1 goes to full, and 2..255 pulls it that far. A tap lasts
    /// 1..600 ticks, and with no world up it counts frames instead. A tap whose guest stops ticking
    /// is dropped after 10 s. All presses clear along with the claims.
    /// </summary>
    public const string PressMeaning =
        "PRESSES a pad button on player 1 or 2's pad — the mirror of an input " +
        "claim: OR'd into that player's pad state after the claims are withheld " +
        "(GameInput, both pad paths), so the guest reads it as the player's own " +
        "pad, focused or not. Names are input.json's (A B X Y LB RB L3 R3 Start Back DpadUp " +
        "DpadDown DpadLeft DpadRight) and LT / RT; press holds until " +
        "released (held false / 0), a trigger pulled by held (true / 1 full, " +
        "2..255 that much); tap holds for at least ticks whole guest game ticks " +
        "(1..600; game+0xFC, the counter the pad publish reads; with no world " +
        "up it counts frames; a tap whose guest stops ticking goes after 10 s). Cleared with the claims: the mods' Lua " +
        "reloading, the game going down.";

    /// <summary>
    /// Names may be at most 96 characters and payloads at most 1024 bytes. A longer payload is cut,
    /// and a mod error reports it. The signal reaches Godot on its next frame. Published texts
    /// follow the same bounds.
    /// </summary>
    public const string SignalMeaning =
        "LUA AND NATIVE TO GODOT ON THIS MACHINE, the same-machine twin " +
        "of send_to_partner: signal(name, payload) — name scoped " +
        "\"<mod>.<name>\" (letters, digits, '_', '.', '-'; at most 96), " +
        "payload any text up to 1024 bytes carried exactly (longer is cut " +
        "and a mod error says so) — is raised by " +
        "PeldelixHost as mod_signal(mod, name, payload) and " +
        "mod_event(\"mod_signal\", e) on Godot's next frame; " +
        "publish_text(key, text) keeps a text (the same bounds) that " +
        "PeldelixHost.get_text(key) reads, and value_changed(key, value) fires when a published text or " +
        "number changes.";

    /// <summary>
    /// Requires every Lua call to have a Godot twin and every Godot call a Lua twin, matched in
    /// ModApi.Twins, and a test fails for any entry without one. Where one side cannot read
    /// synchronously, it asks the other side instead.
    /// </summary>
    public const string ParityRule =
        "BOTH SURFACES HAVE THE SAME ACCESS: every Lua " +
        "call has a Godot form and every Godot call a Lua form, matched " +
        "by meaning in ModApi.Twins (a test fails on an entry with no " +
        "twin). Where one surface reads at the call and the other " +
        "cannot, the other ASKS: Godot's ask(what, args, callback) and " +
        "call_lua for what the guest answers, Lua's " +
        "Peldelix.ask_host(what, fn, ...) for what the host holds. " +
        "Inside an event both read at the call: a Lua handler's " +
        "Peldelix.* reads, a Godot verdict's read(what, args). " +
        "An entry one surface cannot have is listed with its " +
        "reason.";

    /// <summary>
    /// Answers true only when the handler was still registered. The event kind stays subscribed
    /// afterwards, so a later on() is heard at once.
    /// </summary>
    public const string OffMeaning =
        "takes back a handler Peldelix.on took (the bus's " +
        "events and the runtime's own), as Godot's remove_verdict and " +
        "disconnect; true when it stood. " +
        "The kind stays subscribed, so a later on() is heard " +
        "at once";

    /// <summary>
    /// Missing texts answer nil. Texts do not carry over to a new game VM, which must be given
    /// every text again.
    /// </summary>
    public const string TextReadMeaning =
        "the PUBLISHED TEXTS as the host states them: every " +
        "surface's publish_text (a native hook's, a Godot script's, a Lua " +
        "mod's own at once) — get_text answers the text, nil for none; " +
        "has_text whether one stands. A new game VM is stated every " +
        "text again";

    /// <summary>
    /// Reaches only the game VM, on the guest's next tick, so the front end's Lua never hears it.
    /// The name and payload follow the same bounds as Lua's signal.
    /// </summary>
    public const string SignalLuaMeaning =
        "GODOT TO LUA ON THIS MACHINE, the other way of Peldelix.signal: " +
        "PeldelixHost.signal_lua(name, payload) — name scoped \"<mod>.<name>\", " +
        "payload up to 1024 bytes carried exactly — raises Lua's " +
        "mod_signal { mod, name, payload } in the game VM on the " +
        "guest's next tick (the game VM only: mod/frontend.lua does not hear it)";

    /// <summary>
    /// Arrives a frame after Godot's own value_changed. Text changes always arrive, but number
    /// changes arrive only once a value_changed handler is subscribed.
    /// </summary>
    public const string ValueChangedMeaning =
        "a published number or text CHANGED, whoever published " +
        "it — the same changes Godot's value_changed(key, value) hears, a " +
        "frame later: texts always, numbers once a value_changed handler " +
        "is subscribed";

    /// <summary>
    /// The callback runs on a later tick and gets plain data, or nil for none. ask_host answers
    /// false when the request could not be posted. Action requests call the callback with true once
    /// they are done.
    /// </summary>
    public const string AskHostMeaning =
        "THE HOST'S READS AND ACTIONS a Lua mod has no synchronous form of, asked of Godot on " +
        "this machine: ask_host(what, fn, a, b, c, d) and fn(value) runs on a later tick with the answer (plain data: a number, a text, a " +
        "boolean, a table of them; nil for none), false when it could not be " +
        "posted; what is one of ModApi.HostCalls — " +
        "fade_state(p), hud_overrides(p), input_claimed(p, action), " +
        "input_claims(p), input_label(name), inventory_items(p), " +
        "lights(), markers(), meters(), minimap(p), minimap_point(x, y, " +
        "z), mods(), move_stick(p), presses(p), snapshot_time(key), touch_mode(), touch_stick(), " +
        "and the actions inventory_action(p, operation, definition), own_screen(p, on) (the " +
        "asking mod's), set_setting(key, v), save_snapshot(key), " +
        "load_snapshot(key), which Peldelix.set_setting / save_snapshot / load_snapshot name " +
        "(fn(true) once done)";

    /// <summary>
    /// Godot's timers count from the same tick and pause signals as Lua's but from the host's own
    /// start, so durations match Lua's while absolute times may differ. A rebuilt host starts with
    /// no timers.
    /// </summary>
    public const string GodotRuntimeMeaning =
        "Godot's: counted by PeldelixHost from the same tick and paused statements " +
        "Lua's runtime " +
        "counts (heard while a script is loaded), from this host's " +
        "start — durations agree with Lua's, absolute values need not; " +
        "fn is a Callable run on the main thread; a key is a String; a host " +
        "made again (Reload mods) starts with no timer";

    /// <summary>
    /// Godot and Lua share one pool per key. pool_value reads the store at the call, while
    /// pool_spend runs on the guest's next tick and its callback arrives on a later frame.
    /// </summary>
    public const string GodotPoolMeaning =
        "Godot's pool IS the Lua runtime's (declared there through run_lua and " +
        "stated again to each new game VM), so a pool Lua and Godot " +
        "both name is one pool; options max, floor, regen, delay, max_key are " +
        "numbers (and a String); pool_value reads the player store at " +
        "the call (empty for no maximum stated there); pool_spend runs " +
        "Peldelix.pool_spend on the guest's next tick, callback(taken) on a " +
        "later frame";

    /// <summary>
    /// Answers the request id, or 0 when the query could not be posted.
    /// </summary>
    public const string AskMeaning =
        "query with its answer handed to " +
        "callback(result) instead of reply — the callable form of " +
        "every guest read a Lua mod makes at the call (each Lua " +
        "read's Godot twin is the query verb of the same meaning); the id, 0 when not " +
        "posted";

    /// <summary>
    /// Each morph's type id is derived from the FNV-1 hash of its lower-case
    /// "&lt;mod&gt;.&lt;name&gt;", with the top bit cleared and the id moved past 0x100. The stored
    /// weight is clamped to the declared range and falls back to the default. An unregistered type
    /// answers the game's own 0.
    /// </summary>
    public const string ModMorphMeaning =
        "MODS' OWN MORPHS: a mod declares morphs in morphs.json " +
        "(name, label, default, min, max, step); each one's type is " +
        "FNV-1 of \"<mod>.<name>\" in lower case, top bit cleared, " +
        "moved past 0x100 (morph_id), which its GDB records carry as " +
        "MorphType (a .gdb.csv writes @morph:<name>). The weight is " +
        "the player store's morph.<id>, saved with the hero " +
        "and the same on both co-op machines: read it (the stored weight clamped " +
        "to the declared range, else the default) or set it (clamped; the " +
        "hero is redrawn and morph_changed raised on every machine). " +
        "The morph hook answers the weight function sub_822DA028 with it for " +
        "either player's hero, manual look or automatic; " +
        "an unregistered type is the game's own (0).";

    /// <summary>
    /// Only reads that change nothing are allowed, and only from inside a verdict handler, where
    /// the read runs at once on the game's thread. Any other case answers { ok = false, error }
    /// without reading. An event raised by the read gets no verdict.
    /// </summary>
    public const string VerdictReadMeaning =
        "a guest read answered AT ONCE " +
        "from inside an on_verdict handler — the verdict runs on the " +
        "game's thread inside the seam, so the read runs there too, " +
        "through the same answer as query: the " +
        "Dictionary ask's callback would get ({ ok, <fields> }), the " +
        "Lua handler's synchronous " +
        "Peldelix.* read. Only the query verbs that change nothing (ModApi.VerdictReads: not spawn, not " +
        "lua_int); " +
        "outside a verdict handler, or for any other verb, " +
        "{ ok = false, error } and nothing is read — use ask there. A read runs guest code: " +
        "an event it raises gets no verdict";

    /// <summary>
    /// The callback gets ok false when the expression raised an error. Otherwise it gets up to five
    /// results, with whole numbers as ints and tables as null.
    /// </summary>
    public const string CallLuaMeaning =
        "runs a Lua EXPRESSION once in " +
        "the game VM on the guest's next tick and calls " +
        "callback({ ok, values }) on a later frame: ok false when " +
        "it raised (the error is in the Mods error list), values " +
        "its first five results (a number — a whole one as an int —, " +
        "a text, a boolean or null; a table crosses as null) — the " +
        "answering form of " +
        "run_lua, through which any Peldelix.* call is reachable";

    /// <summary>
    /// Hashes are stored as text because a float holds integers exactly only up to 2^24 =
    /// 16,777,216, so a full 32-bit hash would lose bits. Texts may be at most 256 bytes. Each key
    /// holds one type, and writing the other type replaces it.
    /// </summary>
    public const string PlayerTextMeaning =
        "TYPED per-player values in the same store, under the same " +
        "keys, owners and save as the numbers: a text (at most 256 " +
        "bytes) kept exactly, and a hash kept as its " +
        "\"0x%08x\" text — a 32-bit record hash survives where a float would " +
        "not. A key holds one type: a number written over a text replaces it and " +
        "the other way round; the number readers answer nil / the " +
        "fallback for a text key.";

    /// <summary>
    /// Each {TAG} inside a label is replaced from the string book, and a tag the book does not have
    /// is drawn as written.
    /// </summary>
    public const string MenuLabelMeaning =
        "A row's label is a Babel tag, a literal, or a literal with tags in " +
        "braces (\"{QUICKSLOTS_SLOT_1}: {OBJECT_HEALTH_POTION_NAME}\"): " +
        "each {TAG} (letters, digits, '_') is drawn as the " +
        "string book says, or as written when the book has no such tag — a " +
        "mod's Lua has no text lookup of its own.";

    /// <summary>
    /// The "source" forms build the rows from the host's own catalogs, with p 0 (or p absent)
    /// meaning the owner of the open menus. The rows carry types but no command, so the menu's
    /// rowCommand runs for each one.
    /// </summary>
    public const string HostListMeaning =
        "a mod's menu need not build the catalogs: " +
        "an entry's \"source\" may be inventory:usable[:p[:<categories>]] (what player p's " +
        "hero can use from the inventory; p 0 the menus' owner), expressions[:p] (the " +
        "expressions player p's hero knows) or spells_known[:p] (the wills p's hero can assign), beside " +
        "abilities:<category>; p absent is the player whose menus are open. " +
        "The rows are typed (item:0x…, expression:0x…, will:<n>) and carry " +
        "no command, " +
        "so the menu's rowCommand runs for each and mod_menu_row carries " +
        "subject_kind, definition and spell.";
}
