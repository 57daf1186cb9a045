/*
 * Turns keyboard and mouse actions into pad presses for this title, and filters what each pad port
 * publishes before the shared base publisher handles the rest. The action table is merged once, on
 * first read, with any shell-wide default of the same name, so both key sets answer. PublishPad
 * works through a chain of early exits (mod wheel, mod screen, overlays), then applies the
 * per-port release hold and, for port 0 only, pointer-driven stick and confirm input. The context
 * properties are read both while publishing and by KeyLabel, which picks hint text in a fixed
 * priority: title screen, choices, map, menus, then play.
 */
namespace Peldelix.Titles.Fable3;

using System;
using System.Collections.Generic;
using System.Linq;
using Peldelix.Host;
using Peldelix.Mods;
using Peldelix.Game;
using static Peldelix.Game.GameInput;

/// <summary>
/// Fable III's input policy. It holds the keyboard and mouse actions with the context
/// each one sends in (play, menus, the map table, the expression wheel, the title
/// screen), decides what each port's pad publishes, and names the labels the hints
/// show for each pad button.
///
/// While the on-screen keyboard, the host options or a box is up, the pad publishes
/// nothing. An open mod screen in game lets only bit 4 through.
/// </summary>
public sealed class Fable3Input : GameTitleInput
{
    /// <summary>
    /// The single shared instance; the cached action table below is static as well.
    /// </summary>
    public static Fable3Input Instance { get; } = new Fable3Input();

    /// <summary>
    /// Keys repeat across entries, so the When context is what tells them apart. For example, "3"
    /// is ranged_mode in play, menu_x in menus, map_action_1 on the map table and choice_3 on the
    /// expression wheel.
    /// </summary>
    private static readonly KeyAction[] Actions =
    [
        new("move_forward", "W", "Move forward (left stick up).") { Press = KeyPress.MoveForward },
        new("move_back", "S", "Move back (left stick down).") { Press = KeyPress.MoveBack },
        new("move_left", "A", "Move left (left stick left).") { Press = KeyPress.MoveLeft },
        new("move_right", "D", "Move right (left stick right).") { Press = KeyPress.MoveRight },
        new("walk", "Alt", "Hold to walk: the stick at half deflection.")
            { Press = KeyPress.Walk },
        new("sprint", "Shift", "Hold to run (A held).") { Press = KeyPress.A, When = KeyContext.Play },
        new("interact", "E", "Interact, talk, pick up (A).") { Press = KeyPress.A, When = KeyContext.Play },
        new("roll", "Space", "Roll in combat (A).") { Press = KeyPress.A, When = KeyContext.Play },
        new("attack", "MouseLeft",
            "Attack with the mode 1/2/3 picked: melee, magic or ranged. Hold to block, charge or aim.")
            { Press = KeyPress.Attack, When = KeyContext.PlayNoChoice },
        new("melee_mode", "1", "Put the attack button on melee.")
            { Press = KeyPress.MeleeMode, When = KeyContext.PlayNoChoice },
        new("ranged_mode", "3", "Put the attack button on the ranged weapon.", ["2"])
            { Press = KeyPress.RangedMode, When = KeyContext.PlayNoChoice },
        new("magic_mode", "2", "Put the attack button on magic.", ["3"])
            { Press = KeyPress.MagicMode, When = KeyContext.PlayNoChoice },
        new("melee", "F", "Melee directly, whatever the mode (X).") { Press = KeyPress.X, When = KeyContext.Play },
        new("ranged", "R", "Ranged directly, whatever the mode (Y).") { Press = KeyPress.Y, When = KeyContext.Play },
        new("magic", "C", "Magic directly, whatever the mode (B).") { Press = KeyPress.B, When = KeyContext.Play },
        new("target_lock", "MouseRight,T", "Hold to lock on to a target, or to zoom-aim the ranged weapon (left trigger).")
            { Press = KeyPress.LeftTrigger, When = KeyContext.Play },
        new("first_person", "Ctrl", "Hold for the first-person view (left bumper).")
            { Press = KeyPress.LeftShoulder, When = KeyContext.Play },
        new("look_at", "Tab", "Hold to look at what the game points out (right trigger).")
            { Press = KeyPress.RightTrigger, When = KeyContext.Play },
        new("quick_menu", "Q", "The right bumper in play (the quick menu).", ["Tab"])
            { Press = KeyPress.RightShoulder, When = KeyContext.Play },
        new("camera_mode", "V", "Toggle the camera mode (right stick click).")
            { Press = KeyPress.RightThumb, When = KeyContext.Play },
        new("nickname", "Backspace", "The Back button: change your nickname; in co-op, return to the host.")
            { Press = KeyPress.Back, When = KeyContext.Play },
        new("photo_mode", "F11", "Open or close Photo Mode (L3 + R3 on controller).")
            { Press = KeyPress.PhotoMode },
        new("pause", "Escape", "The Sanctuary (Start). Escape is back in menus.")
            { Press = KeyPress.Pause },
        new("shortcut_up", "F4", "D-pad up: its shortcut.", ["F1"]) { Press = KeyPress.DpadUp, When = KeyContext.Play },
        new("shortcut_left", "F2", "D-pad left: its shortcut.") { Press = KeyPress.DpadLeft, When = KeyContext.Play },
        new("shortcut_down", "F3", "D-pad down: its shortcut.") { Press = KeyPress.DpadDown, When = KeyContext.Play },
        new("shortcut_right", "F1", "D-pad right: its shortcut.", ["F4"])
            { Press = KeyPress.DpadRight, When = KeyContext.Play },
        new("press_start", "Enter,Space,Escape", "Press START on the title screen.")
            { Press = KeyPress.Start, When = KeyContext.TitleScreen },
        new("menu_accept", "1,Enter,E,Space", "Accept in a menu (A).") { Press = KeyPress.A, When = KeyContext.Menu },
        new("menu_x", "3", "A menu's X.") { Press = KeyPress.X, When = KeyContext.Menu },
        new("menu_y", "2", "A menu's Y.") { Press = KeyPress.Y, When = KeyContext.Menu },
        new("back", "Escape", "Back out of a menu (B).") { Press = KeyPress.BackOut },
        new("menu_up", "Up", "Menu up (D-pad up).") { Press = KeyPress.DpadUp, When = KeyContext.Menu },
        new("menu_down", "Down", "Menu down (D-pad down).") { Press = KeyPress.DpadDown, When = KeyContext.Menu },
        new("menu_left", "Left", "Menu left (D-pad left).") { Press = KeyPress.DpadLeft, When = KeyContext.Menu },
        new("menu_right", "Right", "Menu right (D-pad right).") { Press = KeyPress.DpadRight, When = KeyContext.Menu },
        new("tab_prev", "Minus,PageUp", "Previous category in a menu (left bumper).")
            { Press = KeyPress.LeftShoulder, When = KeyContext.Menu },
        new("tab_next", "Equal,PageDown", "Next category in a menu (right bumper).")
            { Press = KeyPress.RightShoulder, When = KeyContext.Menu },
        new("scroll_prev", "BracketLeft", "Scroll back in a menu (left trigger).")
            { Press = KeyPress.LeftTrigger, When = KeyContext.Menu },
        new("scroll_next", "BracketRight", "Scroll on in a menu (right trigger).")
            { Press = KeyPress.RightTrigger, When = KeyContext.Menu },
        new("map_accept", "MouseLeft", "Accept on the map table (A).") { Press = KeyPress.A, When = KeyContext.Map },
        new("map_cancel", "MouseRight", "Cancel on the map table (B). Escape backs out too.")
            { Press = KeyPress.B, When = KeyContext.Map },
        new("map_action_1", "3", "The map table's first context action (Y).")
            { Press = KeyPress.Y, When = KeyContext.Map },
        new("map_action_2", "2", "The map table's second context action (X).")
            { Press = KeyPress.X, When = KeyContext.Map },
        new("map_move_item", "4", "Lift or set down a map item (left trigger).")
            { Press = KeyPress.LeftTrigger, When = KeyContext.Map },
        new("map_orbit_clockwise", "Z", "Orbit the map clockwise (right stick left).")
            { Press = KeyPress.RightStickLeft, When = KeyContext.Map },
        new("map_orbit_anticlockwise", "C", "Orbit the map anticlockwise (right stick right).")
            { Press = KeyPress.RightStickRight, When = KeyContext.Map },
        new("choice_1", "1,MouseLeft", "The first expression choice (A).")
            { Press = KeyPress.A, When = KeyContext.Choice },
        new("choice_2", "2", "The second expression choice (X).") { Press = KeyPress.X, When = KeyContext.Choice },
        new("choice_3", "3", "The third expression choice (Y).") { Press = KeyPress.Y, When = KeyContext.Choice },
        new("choice_4", "4", "The fourth expression choice (right bumper).")
            { Press = KeyPress.RightShoulder, When = KeyContext.Choice },
        new("choice_5", "5", "The fifth expression choice (left bumper).")
            { Press = KeyPress.LeftShoulder, When = KeyContext.Choice }
    ];

    /// <summary>
    /// Built on the first read of KeyActions and kept afterwards. There is no lock, so two
    /// concurrent first reads could each build it, but both builds produce the same content.
    /// </summary>
    private static KeyAction[] _actions;
    public override KeyAction[] KeyActions {
        get => _actions ??= WithShellDefaultsSuperseded(Actions);
    }

    // An action that shares its name with a shell-wide default also answers to that
    // default's keys, added as extra keys after its own.
    static KeyAction[] WithShellDefaultsSuperseded (KeyAction[] actions) {
        // Indexes the shell defaults by name; if two defaults share a name, the later one wins.
        Dictionary<string, KeyAction> shellwide = [];
        foreach (KeyAction shell in GameInput.DefaultKeyActions) shellwide[shell.Name] = shell;
        // The result keeps the input's length and order, entry for entry.
        KeyAction[] superseded = new KeyAction[actions.Length];
        for (int index = 0; index < actions.Length; index++) {
            KeyAction action = actions[index];
            // Actions with no shell-wide namesake are passed through unchanged.
            if (!shellwide.TryGetValue(action.Name, out KeyAction only)) {
                superseded[index] = action;
                continue;
            }
            // Starts from the action's own extra keys, or from an empty list when it has none.
            List<string> extra = [..action.Superseded ?? []];
            // The shell default's primary key goes first, then its extras. A key is skipped when
            // it equals the action's own primary key (compared as whole strings) or is already in
            // the list. Example: own primary "Escape", shell primary "P" with extra "Escape" gives
            // extras [P].
            foreach (string key in new[] {only.Defaults}.Concat(only.Superseded ?? []))
                if (key != action.Defaults && !extra.Contains(key)) extra.Add(key);
            // The with-expression makes a modified copy, so the entry in Actions is left
            // untouched.
            superseded[index] = action with {Superseded = extra.ToArray()};
        }
        return superseded;
    }

    /// <summary>
    /// Per port (four ports, so pad must be 0 to 3): _held is the mask of buttons still being held
    /// back, and _holdNext arms a fresh capture on that port's next publish.
    /// </summary>
    readonly uint[] _held = new uint[4];
    readonly bool[] _holdNext = new bool[4];

    // Every button down at the next publish stays masked until it is released.
    public override void HoldUntilReleased ()
    {
        // Only arms the ports; each port takes its snapshot of held buttons at its own next
        // PublishPad call.
        for (int pad = 0; pad < _holdNext.Length; pad++) _holdNext[pad] = true;
    }

    /// <summary>
    /// Every early return publishes no buttons and centred sticks (apart from the mod-screen case)
    /// but still hands back guest.Buttons as the second field. The order of the checks matters: the
    /// mod wheel wins over the mod screen, which wins over the overlays.
    /// </summary>
    public override GameTitleInput.Published PublishPad (
        int pad, bool connected, GameInput.PadState seen, GameInput.PadState guest)
    {
        // FollowModWheel can rewrite guest by reference; when it returns true, the pad publishes
        // nothing to the game.
        if (Fable3Boxes.FollowModWheel(ModPlayer(pad), ref guest, WorldHasInput))
            return new(new(pad, connected, 0u, 0u, 0u, 0, 0, 0, 0), guest.Buttons, 0, 0);

        // An open mod screen in game owns the pad; only bit 4 passes through.
        if (Peldelix.Mods.ModScreen.Owned && HostBridge.IsInGame)
            return new(new(pad, connected, guest.Buttons & 16u, 0u, 0u, 0, 0, 0, 0),
                guest.Buttons, 0, 0);

        // With any of these overlays up, the game sees an idle pad.
        if (Fable3Keyboard.IsOpen || Fable3HostOptions.IsOpen || Fable3Boxes.PeldelixUp || Fable3Boxes.ModMenuUp)
            return new(new(pad, connected, 0u, 0u, 0u, 0, 0, 0, 0), guest.Buttons, 0, 0);

        // The hold (HoldUntilReleased): buttons down when it began stay masked until they come up.
        if (_holdNext[pad]) {
            // The flag is cleared before the snapshot, so the capture happens exactly once per
            // arming.
            _holdNext[pad] = false;
            _held[pad] = guest.Buttons;
        }
        // Bits drop out of the mask as soon as their button is released and are never re-added
        // until the next arming. Example: held = A|B, and now only B is down, so held becomes B; a
        // later press of A passes through.
        _held[pad] &= guest.Buttons;
        // The same mask is stripped from all three button sets, so no view of the pad leaks a held
        // button.
        guest.Buttons &= ~_held[pad];
        guest.PhysicalButtons &= ~_held[pad];
        guest.OtherButtons &= ~_held[pad];

        // Pointer input only ever feeds port 0.
        if (pad == 0) {
            var (stroke, confirm) = Fable3PointerSteps.Held();

            // The pointer's stroke drives the left stick; its confirm sets bit 12.
            if (stroke != 0) {
                // A nonzero stroke replaces the vertical axis and zeroes the horizontal one,
                // overriding the physical stick. A zero stroke leaves the stick as it is.
                guest.LeftY = stroke;
                guest.LeftX = 0;
            }

            // This is applied after the hold masking, so a pointer confirm is never suppressed by
            // the hold.
            if (confirm)
                guest.Buttons |= GameInput.PadA;
        }

        // The base publisher handles everything after this filtering.
        return base.PublishPad(pad, connected, seen, guest);
    }

    /// <summary>
    /// The world receives input only when the base agrees and no HUD-hidden state, map table,
    /// overlay or mod screen is active.
    /// </summary>
    public override bool WorldHasInput =>
        base.WorldHasInput && !Fable3Elements.HudHidden && !Fable3MapTable.Presented
        && !Fable3Keyboard.IsOpen && !Fable3HostOptions.IsOpen && !Fable3Boxes.PeldelixUp
        && !Fable3Boxes.ModMenuUp && !Peldelix.Mods.ModScreen.Owned;

    /// <summary>
    /// The pointer overlay follows only the on-screen keyboard and the host options.
    /// </summary>
    public override bool PointerOverlay =>
        Fable3Keyboard.IsOpen || Fable3HostOptions.IsOpen;

    /// <summary>
    /// The map counts as up only while neither the on-screen keyboard nor the host options cover
    /// it.
    /// </summary>
    public override bool MapUp =>
        Fable3MapTable.Presented && !Fable3Keyboard.IsOpen && !Fable3HostOptions.IsOpen;

    /// <summary>
    /// Tying this to WorldHasInput means any overlay that blocks world input also hides the choice
    /// labels.
    /// </summary>
    public override bool ChoicesUp =>
        Fable3WorldIcons.ChoicesUp && WorldHasInput;

    public override bool TitleScreenUp => Fable3Splash.Showing;

    /// <summary>
    /// shown turns an action name into its displayed key text. A null return means the button has
    /// no hint. Checks run in priority order, and buttons a branch doesn't list fall through to the
    /// next branch.
    /// </summary>
    public override string KeyLabel (string button, Func<string, string> shown, bool playing) {
        // The title screen overrides only Start; every other button falls through to the later
        // cases.
        if (TitleScreenUp && button == "Start") return shown("press_start");
        // Choices are checked before playing is considered, so the expression wheel relabels these
        // five buttons in any context.
        if (ChoicesUp) switch (button) {
            case "A": return shown("choice_1");
            case "X": return shown("choice_2");
            case "Y": return shown("choice_3");
            case "RB": return shown("choice_4");
            case "LB": return shown("choice_5");
        }
        // Map buttons that aren't listed here (RT, Back, DPad) fall through to the menu labels.
        if (!playing && MapUp) switch (button) {
            case "A": return shown("map_accept");
            case "B": return shown("map_cancel");
            case "X": return shown("map_action_2");
            case "Y": return shown("map_action_1");
            case "LT": return shown("map_move_item");
            case "LS": return "Mouse";
            case "RS": return $"{shown("map_orbit_clockwise")}/{shown("map_orbit_anticlockwise")}";
            case "Start": return shown("pause");
        }
        // This switch ends in a default of null, so when not playing the play labels below are
        // never reached. LS gets an empty label rather than null.
        if (!playing) switch (button) {
            case "A": return shown("menu_accept");
            case "B": return shown("back");
            case "X": return shown("menu_x");
            case "Y": return shown("menu_y");
            case "LB": return shown("tab_prev");
            case "RB": return shown("tab_next");
            case "LT": return shown("scroll_prev");
            case "RT": return shown("scroll_next");
            case "Start": return shown("pause");
            case "Back": return shown("back");
            case "DPad": return "Arrows";
            case "LS": return string.Empty;
            case "RS": return "Wheel";
            default: return null;
        }
        // The attack mode of port 0's player moves the attack label onto one face button: 1 puts
        // it on X, 2 on Y, 3 on B. Any other value, such as 0, keeps the direct melee, ranged and
        // magic labels on all three.
        int attack = Peldelix.Game.GameInput.AttackModeOf(ModPlayer(0));
        // Buttons with no play mapping get null.
        return button switch {
            "A" => shown("interact"),
            "X" => attack == 1 ? shown("attack") : shown("melee"),
            "Y" => attack == 2 ? shown("attack") : shown("ranged"),
            "B" => attack == 3 ? shown("attack") : shown("magic"),
            "LB" => shown("first_person"),
            "RB" => shown("quick_menu"),
            "LT" => shown("target_lock"),
            "RT" => shown("look_at"),
            "Start" => shown("pause"),
            "Back" => shown("nickname"),
            "DPad" => "F1-F4",
            "LS" => "WASD",
            "RS" => "Mouse",
            _ => null
        };
    }
}
