/*
 * Turns the actions declared in each mod's input.json into Godot InputMap actions and reports
 * their press and release edges per player to the guest through HostBridge. Declarations load
 * lazily on the first read of All. Load registers them, and ReadBindings lays the user's stored
 * rebinds over their keys and pad bindings, then re-registers every action. Each frame Pump first
 * drops held entries for actions that are no longer declared. It then samples the keyboard, both
 * players' pads, touch and one-shot Fire arms, and Post sends only state changes. A separate claim
 * set, keyed by action and player seat, drives Withhold and WithheldKeys, which strip claimed
 * inputs from ordinary game input; ClaimGeneration counts every change to that set.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;

namespace Peldelix.Mods;

// The mod-input surface: a mod declares a synthetic input action in its own input.json, and this
// host registers it into the game's InputMap as "mod.<mod>.<action>", reports it to the guest while
// the bound key/button is held, and releases it the frame the binding is gone. The game never binds
// to mods; it only reads actions.
//
// A mod may also CLAIM one of its actions for a player: while claimed, the action's own pad inputs
// and keys are withheld from that player's ordinary game input (Withhold/WithheldKeys).

public static class ModInput
{
    /// <summary>
    /// Relative name of the declaration file that ModEntries reads inside each mod.
    /// </summary>
    public const string ModInputPath = "input.json";
    public const string ActionPrefix = "mod.";
    /// <summary>
    /// A trigger or stick reading counts as held only when strictly past this, as in PadDown and
    /// PadModifierHeld; a reading of exactly 0.5 is not held.
    /// </summary>
    public const float AxisThreshold = 0.5f;

    /// <summary>
    /// Device id given to every joypad event that Register adds, so one binding matches any pad.
    /// Pump also uses it for both pads when devices is false, and PadDown then returns false for it
    /// because it is negative.
    /// </summary>
    internal const int AllDevices = -1;

    // Settings keys under which the user's rebinds of a mod action are stored.
    public const string KeyPrefix = "key_";
    public const string PadPrefix = "pad_";
    /// <summary>
    /// Stored compares this without regard to case and turns it into an empty rebind, which leaves
    /// the action with no keys or pad inputs.
    /// </summary>
    public const string Unbound = "none";

    /// <summary>
    /// Null until the first read of All, and again after Reload.
    /// </summary>
    private static List<Action>? _actions;
    /// <summary>
    /// The last rebind map passed to ReadBindings. Load reapplies it, so rebinds made before the
    /// first load still take effect.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? _lastValues;
    private static uint _pressTick;
    /// <summary>
    /// False when HostBridge.SimClock had no value on the sampled frame; _pressTick is then 0.
    /// </summary>
    private static bool _pressTickKnown;

    /// <summary>
    /// Goes up when Claim actually adds or removes a seat, and when ClearClaims empties a non-empty
    /// set. A reader can compare it with an earlier value to detect a change in claims.
    /// </summary>
    public static int ClaimGeneration { get; private set; }

    /// <summary>
    /// The first read runs Load, which also registers every action in the InputMap.
    /// </summary>
    public static IReadOnlyList<Action> All => _actions ??= Load();

    // Re-read the declarations. The next Pump registers whatever is declared THEN.
    public static void Reload()
    {
        // The InputMap entries stay until the next Load erases them. An action that disappears
        // while held is released by Pump's prune, not here.
        _actions = null;
        ClearClaims();
        ModInputPresses.Clear();
        ModInputTouch.Clear();
    }

    /// <summary>
    /// For example, an action named "tools.jump" is stored under "key_tools.jump".
    /// </summary>
    public static string KeySettingKey(Action action) => KeyPrefix + action.Name;

    public static string PadSettingKey(Action action) => PadPrefix + action.Name;

    // The effective keys of `action`: the user's rebind when there is one, else the declaration.
    public static IReadOnlyList<Key> EffectiveKeys(Action action)
        => _keyRebinds.TryGetValue(action.Name, out var keys) ? keys : action.Keys;

    /// <summary>
    /// A pad rebind replaces the buttons and the triggers together. The stick axis is never
    /// rebound.
    /// </summary>
    public static (IReadOnlyList<JoyButton> Buttons, IReadOnlyList<JoyAxis> Triggers) EffectivePad(Action action)
        => _padRebinds.TryGetValue(action.Name, out var pad) ? (pad.Buttons, pad.Triggers) : (action.Buttons, action.Triggers);

    // The user's rebinds for every mod action. A changed map re-registers; the same map is not
    // rebuilt every tick.
    public static void ReadBindings(IReadOnlyDictionary<string, string>? values)
    {
        // Only a new map instance counts as a change: a map edited in place and passed again is
        // not reapplied.
        if (ReferenceEquals(values, _lastValues)) return;
        _lastValues = values;
        // Before the first load only the map is kept; Load applies it later.
        if (_actions is not null) { ApplyRebinds(_actions, values); foreach (var action in _actions) Register(action); }
    }

    // The action bucket is REPLACED wholesale — never appended — so rebind-after-rebind cannot stack.
    private static readonly Dictionary<string, List<Key>> _keyRebinds = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds both lists per action, so a rebind that names only buttons leaves the action with no
    /// triggers.
    /// </summary>
    private static readonly Dictionary<string, (List<JoyButton> Buttons, List<JoyAxis> Triggers)> _padRebinds = new(StringComparer.Ordinal);

    /// <summary>
    /// Every InputMap name that Register added, so Load can erase them all, including actions that
    /// are no longer declared.
    /// </summary>
    private static readonly List<StringName> _registered = new();
    /// <summary>
    /// The last state sent for each action and player; Post compares against it to send edges only.
    /// </summary>
    private static readonly Dictionary<(string Name, int Player), bool> _held = new();
    /// <summary>
    /// Only seats 1 and 2 are ever stored, because Claim expands seat 0 into both.
    /// </summary>
    private static readonly HashSet<(string Name, int Player)> _claims = new();
    /// <summary>
    /// Reused for every WithheldKeys call and refilled each time, so a set a caller keeps changes
    /// on the next call.
    /// </summary>
    private static readonly HashSet<Key> _withheldKeys = new();
    /// <summary>
    /// Starts at a value no real frame count matches, so the first Press call samples the clock.
    /// </summary>
    private static ulong _pressTickFrame = ulong.MaxValue;
    /// <summary>
    /// One-shot arms set by Fire; Pump removes each arm when it is consumed.
    /// </summary>
    private static readonly HashSet<(string Name, int Player)> _fired = new();

    private static void ApplyRebinds(IReadOnlyList<Action> actions, IReadOnlyDictionary<string, string>? values)
    {
        // Cleared first, so a setting that has been removed sends its action back to the
        // declaration.
        _keyRebinds.Clear();
        _padRebinds.Clear();
        if (values is null) return;
        foreach (var action in actions)
        {
            // The value "none" becomes an empty string, which yields no names and stores an empty
            // key list. A value made only of unknown names also ends up as an empty list.
            if (values.TryGetValue(KeySettingKey(action), out var keysRaw))
                if (Stored(keysRaw) is { } keysText)
                {
                    var keys = new List<Key>();
                    foreach (var name in Names(keysText))
                    {
                        // For example, "Q, Space" gives [Q, Space]; a name the engine cannot
                        // resolve is warned about and skipped.
                        var code = OS.FindKeycodeFromString(name);
                        if (code == Key.None) GD.PushWarning($"[mod-input] {KeySettingKey(action)}: unknown key '{name}'; ignored");
                        else keys.Add(code);
                    }
                    _keyRebinds[action.Name] = keys;
                }
            // Same three-way rule as for keys, applied to the pad setting.
            if (values.TryGetValue(PadSettingKey(action), out var padRaw))
                if (Stored(padRaw) is { } padText)
                {
                    var (padButtons, padTriggers, unknown) = ParsePad(padText);
                    foreach (var name in unknown) GD.PushWarning($"[mod-input] {PadSettingKey(action)}: unknown button '{name}'; ignored");
                    _padRebinds[action.Name] = (padButtons, padTriggers);
                }
        }
    }

    // A stored value is ONE of three things: absent = no rebind = the declaration; Unbound ("none")
    // = removed; anything else = the rebind.
    private static string? Stored(string raw)
    {
        // Whitespace, then quotes, then whitespace again: "  \"none\" " reduces to none, and
        // "\"\"" reduces to empty, which means no rebind.
        string text = raw.Trim().Trim('"').Trim();
        if (text.Length == 0) return null;
        // Returns an empty string rather than null for an explicit removal, so the caller still
        // stores a rebind that has no entries.
        return text.Equals(ModInput.Unbound, StringComparison.OrdinalIgnoreCase) ? string.Empty : text;
    }

    /// <summary>
    /// Splits on commas and drops empty parts, so "A,,LB " yields A and LB.
    /// </summary>
    public static IEnumerable<string> Names(string list)
    {
        foreach (var part in list.Split(','))
        {
            string name = part.Trim();
            if (name is { Length: > 0 }) yield return name;
        }
    }

    // Pad NAMES → bindings: button names first, trigger names after; anything else is reported back
    // as unknown.
    public static (List<JoyButton> Buttons, List<JoyAxis> Triggers, List<string> Unknown) ParsePad(string list)
    {
        var buttons = new List<JoyButton>();
        var triggers = new List<JoyAxis>();
        var unknown = new List<string>();
        foreach (var name in Names(list))
        {
            // Buttons are tried first. TryButton rejects "lt" and "rt", so those fall through to
            // TryTrigger and become triggers.
            if (TryButton(name, out var button)) buttons.Add(button);
            else if (TryTrigger(name, out var axis)) triggers.Add(axis);
            else unknown.Add(name);
        }
        return (buttons, triggers, unknown);
    }

    // The name a binding's pad field uses for a button, in the spelling TryButton accepts back; a
    // button with no short form answers in the enum's own spelling.
    public static string PadName(JoyButton button)
        => button switch
        {
            JoyButton.A => nameof(JoyButton.A),
            JoyButton.B => nameof(JoyButton.B),
            JoyButton.X => nameof(JoyButton.X),
            JoyButton.Y => nameof(JoyButton.Y),
            JoyButton.LeftShoulder => "LB",
            JoyButton.RightShoulder => "RB",
            JoyButton.LeftStick => "L3",
            JoyButton.RightStick => "R3",
            JoyButton.Start => nameof(JoyButton.Start),
            JoyButton.Back => nameof(JoyButton.Back),
            _ => button.ToString(),
        };

    /// <summary>
    /// Every axis other than TriggerLeft renders as "RT".
    /// </summary>
    public static string TriggerName(JoyAxis axis) => axis == JoyAxis.TriggerLeft ? "LT" : "RT";

    // Every token the declaration names for `pad`, in declaration order — buttons first, then
    // triggers — rendered in the spelling TryButton accepts back.
    public static string DeclaredPadText(Action action)
    {
        // Uses the declaration and ignores rebinds. Buttons [LeftShoulder, A] with Triggers
        // [TriggerRight] give "LB,A,RT".
        var names = new List<string>();
        foreach (var button in action.Buttons) names.Add(PadName(button));
        foreach (var trigger in action.Triggers) names.Add(TriggerName(trigger));
        return string.Join(",", names);
    }

    /// <summary>
    /// Returns false for a blank or undeclared action name, or for a player outside 0..2. Otherwise
    /// it returns true, even when nothing changed. Reading All here can trigger Load.
    /// </summary>
    public static bool Claim(int player, string action, bool on)
    {
        action = (action ?? string.Empty).Trim();
        if (action.Length == 0 || player is < 0 or > 2 || !Has(All, action)) return false;
        // Seat 0 claims for BOTH player seats; the Claimed readers stay exact.
        bool changed = false;
        // Seat 0 expands to seats 1 and 2; `changed` is true if either seat's set entry changed.
        foreach (int seat in player == 0 ? new[] { 1, 2 } : new[] { player })
            changed |= on ? _claims.Add((action, seat)) : _claims.Remove((action, seat));
        if (changed)
        {
            // A repeated claim or release changes nothing, so the generation stays the same.
            ClaimGeneration++;
            GD.Print($"[mod-input] '{action}' {(on ? "claimed" : "released")} for player {(player == 0 ? "1 and 2" : $"{player}")}");
        }
        return true;
    }

    /// <summary>
    /// Compares the exact seat. Seat 0 is never stored, so Claimed(0, ...) is always false.
    /// </summary>
    public static bool Claimed(int player, string action) => _claims.Contains(((action ?? string.Empty).Trim(), player));

    public static List<string> Claims(int player)
    {
        var names = new List<string>();
        // Follows the declaration order of All.
        foreach (var a in All) if (_claims.Contains((a.Name, player))) names.Add(a.Name);
        return names;
    }

    public static void ClearClaims()
    {
        // Emptying a set that is already empty does not bump the generation.
        if (_claims.Count == 0) return;
        _claims.Clear();
        ClaimGeneration++;
    }

    // Strip a claimed action's pad inputs (and its pad chord modifier) from `player`'s game input
    // while its chord modifier is held.
    public static void Withhold(int player, ref uint buttons, ref uint leftTrigger, ref uint rightTrigger)
    {
        // Does nothing before the declarations load or while no claims exist.
        if (_claims.Count == 0 || _actions is null) return;
        // The untouched inputs are kept, so each action's modifier test sees the real pad state
        // even after an earlier action has cleared bits.
        uint rawButtons = buttons;
        uint rawLeft = leftTrigger;
        uint rawRight = rightTrigger;
        foreach (var action in _actions)
        {
            if (!_claims.Contains((action.Name, player))) continue;
            var modifier = action.ChordModifier;
            bool modifierHeld = modifier switch
            {
                ModInputClaims.Modifier.Key => ChordKeyHeld(action),
                ModInputClaims.Modifier.None => true,
                _ => ModInputClaims.ModifierHeld(modifier, rawButtons, rawLeft, rawRight),
            };
            if (!modifierHeld) continue;
            var (padButtons, padTriggers) = EffectivePad(action);
            // Uses the effective pad, so a claimed action withholds its rebound buttons rather
            // than its declared ones.
            buttons &= ~ModInputClaims.PadBits(padButtons);
            foreach (var axis in padTriggers)
            {
                if (axis == JoyAxis.TriggerLeft) leftTrigger = 0;
                if (axis == JoyAxis.TriggerRight) rightTrigger = 0;
            }
            // The chord's own trigger or shoulder is withheld too. Key and None chords have no pad
            // input to strip.
            switch (modifier)
            {
                case ModInputClaims.Modifier.LT:
                    leftTrigger = 0;
                    break;
                case ModInputClaims.Modifier.RT:
                    rightTrigger = 0;
                    break;
                case ModInputClaims.Modifier.LB:
                case ModInputClaims.Modifier.RB:
                    buttons &= ~ModInputClaims.ModifierBit(modifier);
                    break;
            }
        }
    }

    // The keys withheld from player 1's keyboard: every player-1-claimed action's keys (and its
    // chord key) while its chord modifier is held.
    public static IReadOnlySet<Key> WithheldKeys()
    {
        _withheldKeys.Clear();
        if (_claims.Count == 0 || _actions is null) return _withheldKeys;
        foreach (var action in _actions)
        {
            // Only player 1's claims count, since the keyboard belongs to player 1.
            if (!_claims.Contains((action.Name, 1))) continue;
            // A key chord must be held, and then the chord key itself is withheld as well. A pad
            // chord is checked on player 1's joypad.
            if (action.ChordModifier == ModInputClaims.Modifier.Key)
            {
                if (!ChordKeyHeld(action)) continue;
                _withheldKeys.Add(action.ChordKey);
            }
            else if (action.ChordModifier != ModInputClaims.Modifier.None && !PadModifierHeld(action, JoypadOf(1))) continue;
            foreach (var key in EffectiveKeys(action)) _withheldKeys.Add(key);
        }
        return _withheldKeys;
    }

    // Apply the mod-driven presses to `player`'s pad state; the simulation tick is sampled once per
    // process frame.
    public static void Press(int player, ref uint buttons, ref uint leftTrigger, ref uint rightTrigger)
    {
        // Does nothing while ModInputPresses has no pending presses.
        if (!ModInputPresses.Any) return;
        ulong frame = Engine.GetProcessFrames();
        // Every Press call in the same process frame, for either player, shares one sampled tick.
        if (frame != _pressTickFrame)
        {
            _pressTickFrame = frame;
            var clock = HostBridge.SimClock();
            _pressTickKnown = clock.HasValue;
            // Item2 of the clock tuple is the tick; a missing clock leaves 0, with _pressTickKnown
            // set false.
            _pressTick = clock?.Item2 ?? 0u;
        }
        ModInputPresses.Apply(player, ref buttons, ref leftTrigger, ref rightTrigger, _pressTick, _pressTickKnown, Time.GetTicksMsec());
    }

    public static void KeepSplit(ref GameInput.PadState state, uint beforeWithhold, uint beforePress)
    {
        // Bits set in beforeWithhold but not in beforePress. With beforeWithhold 0b0110 and
        // beforePress 0b0010 this is 0b0100, which is cleared from the physical and other masks.
        uint withheld = beforeWithhold & ~beforePress;
        state.PhysicalButtons &= ~withheld;
        state.OtherButtons &= ~withheld;
        // Bits present now but not in beforePress go to OtherButtons: with Buttons 0b1010 and
        // beforePress 0b0010, bit 0b1000 is added.
        state.OtherButtons |= state.Buttons & ~beforePress;
    }

    /// <summary>
    /// Player 1 maps to pad slot 0, and player 2 to slot 1.
    /// </summary>
    private static int JoypadOf(int player) => GameInput.JoypadForPad(player - 1);

    /// <summary>
    /// False when the action has no chord key or the dev menu has the keyboard captured. Otherwise
    /// either the logical or the physical key counts.
    /// </summary>
    private static bool ChordKeyHeld(Action action)
        => action.ChordKey != Key.None
        && !GameDevMenu.KeyboardCaptured
        && (Input.IsKeyPressed(action.ChordKey) || Input.IsPhysicalKeyPressed(action.ChordKey));

    /// <summary>
    /// None is always held and Key checks the keyboard. Pad chords need a joypad id of 0 or more,
    /// and then the trigger or shoulder on that pad.
    /// </summary>
    private static bool PadModifierHeld(Action action, int joypad)
    {
        switch (action.ChordModifier)
        {
            case ModInputClaims.Modifier.None:
                return true;
            case ModInputClaims.Modifier.Key:
                return ChordKeyHeld(action);
        }
        if (joypad < 0) return false;
        return action.ChordModifier switch
        {
            ModInputClaims.Modifier.LT => GameInput.GameTrigger(joypad, JoyAxis.TriggerLeft) > AxisThreshold,
            ModInputClaims.Modifier.RT => GameInput.GameTrigger(joypad, JoyAxis.TriggerRight) > AxisThreshold,
            ModInputClaims.Modifier.LB => GameInput.GameButtonHeld(joypad, JoyButton.LeftShoulder),
            ModInputClaims.Modifier.RB => GameInput.GameButtonHeld(joypad, JoyButton.RightShoulder),
            _ => false,
        };
    }

    public static void Pump(bool devices)
    {
        // A guest that is down releases every held action, drops the claims and the pending presses.
        if (!HostBridge.IsGuestUp)
        {
            // The held map is emptied without posting releases.
            _held.Clear();
            ClearClaims();
            ModInputPresses.Clear();
            return;
        }
        // Reading All here can run Load.
        var actions = All;
        // Nothing declared and nothing held: the common case, no per-frame work.
        if (actions.Count == 0 && _held.Count == 0) return;
        // Prune first, so an action removed by a re-read file releases its input before the
        // survivors are touched.
        if (_held.Count != 0)
        {
            // Stale keys are gathered first, because removing from _held while enumerating it
            // would throw.
            var stale = new List<(string Name, int Player)>();
            foreach (var ((name, player), wasHeld) in _held)
            {
                // A release is posted only for an entry that was actually down.
                if (wasHeld && !Has(actions, name)) HostBridge.PostModInput(name, player, false);
                if (!Has(actions, name)) stale.Add((name, player));
            }
            foreach (var key in stale) _held.Remove(key);
        }
        bool keyboard = devices && !GameDevMenu.KeyboardCaptured;
        // When devices is false both pads are negative and the keyboard is off. Only fired arms
        // can then hold an action, so every other action releases.
        int pad1 = devices ? GameInput.JoypadForPad(0) : ModInput.AllDevices;
        int pad2 = devices ? GameInput.JoypadForPad(1) : ModInput.AllDevices;
        foreach (var action in actions)
        {
            // Needs a key held and the chord held, and the action must not be suppressed by
            // ModInputClaims.PlainSuppressed, which is given the other actions. The last argument
            // is true on this keyboard path and false on the pad paths.
            bool keys = keyboard && KeysDown(action) && KeyChordHeld(action)
                && !ModInputClaims.PlainSuppressed(action, actions, KeyChordHeld, true);
            // Each player's PHYSICAL pad drives their own actions.
            bool held = PadDown(action, pad1) && PadModifierHeld(action, pad1)
                && !ModInputClaims.PlainSuppressed(action, actions, a => PadModifierHeld(a, pad1), false);
            // Player 2 has no keyboard or touch path.
            bool held2 = PadDown(action, pad2) && PadModifierHeld(action, pad2)
                && !ModInputClaims.PlainSuppressed(action, actions, a => PadModifierHeld(a, pad2), false);
            // Touch: a labelled pill the holder presses — see ModInputTouch. Player 1 only.
            bool touched = devices && ModInputTouch.Down(action);
            // A fired press lasts one tick and is consumed only when nothing physical holds it.
            bool firedNow = keys || held || touched || _fired.Remove((action.Name, 1));
            Post(action, 1, firedNow);
            // Player 2's arm is consumed only when player 2's pad is not holding the action.
            Post(action, 2, held2 || _fired.Remove((action.Name, 2)));
        }
    }

    // Arm `action` at `player` for exactly one tick.
    public static void Fire(Action action, int player = 1) => _fired.Add((action.Name, player == 2 ? 2 : 1));

    /// <summary>
    /// A pad chord on a keyboard binding is read from player 1's pad.
    /// </summary>
    private static bool KeyChordHeld(Action action)
        => action.ChordModifier switch
        {
            ModInputClaims.Modifier.None => true,
            ModInputClaims.Modifier.Key => ChordKeyHeld(action),
            _ => PadModifierHeld(action, GameInput.JoypadForPad(0)),
        };

    /// <summary>
    /// Exact, case-sensitive name match with a linear scan.
    /// </summary>
    private static bool Has(IReadOnlyList<Action> actions, string name)
    {
        foreach (var action in actions)
            if (action.Name == name) return true;
        return false;
    }

    // Report an edge to the guest; an unchanged state posts nothing.
    private static void Post(Action action, int player, bool down)
    {
        var key = (action.Name, player);
        // A missing entry counts as not held, so a first false posts nothing and a first true
        // posts a press.
        if ((_held.TryGetValue(key, out bool wasHeld) && wasHeld) == down) return;
        _held[key] = down;
        HostBridge.PostModInput(action.Name, player, down);
    }

    /// <summary>
    /// An empty effective key list, for example after a "none" rebind, never reads as held.
    /// </summary>
    private static bool KeysDown(Action action)
    {
        foreach (var key in EffectiveKeys(action))
            if (Input.IsKeyPressed(key) || Input.IsPhysicalKeyPressed(key)) return true;
        return false;
    }

    /// <summary>
    /// A negative joypad id, which is what Pump passes with devices off, is never held.
    /// </summary>
    private static bool PadDown(Action action, int joypad)
    {
        if (joypad < 0) return false;
        var (buttons, triggers) = EffectivePad(action);
        foreach (var button in buttons)
        {
            // Buttons that GameInput.PadInputOf maps are read through GameInput.GameButtonHeld;
            // any other button is read raw from the engine.
            bool down = GameInput.PadInputOf(button, JoyAxis.Invalid) is null
                ? Input.IsJoyButtonPressed(joypad, button)
                : GameInput.GameButtonHeld(joypad, button);
            if (down) return true;
        }
        foreach (var trigger in triggers)
            if (GameInput.GameTrigger(joypad, trigger) > AxisThreshold) return true;
        if (action.Axis is { } axis)
        {
            float value = Input.GetJoyAxis(joypad, axis);
            // For "-LeftY" (sign -1), a reading of -0.7 is held and 0.3 is not. Sign 0 holds in
            // either direction past 0.5.
            return action.AxisSign switch
            {
                > 0 => value > AxisThreshold,
                < 0 => value < -AxisThreshold,
                _ => Mathf.Abs(value) > AxisThreshold,
            };
        }
        return false;
    }

    private static List<Action> Load()
    {
        // The previous registrations are erased before re-reading, so an action that is no longer
        // declared leaves the InputMap.
        foreach (var name in _registered)
            if (InputMap.HasAction(name)) InputMap.EraseAction(name);
        _registered.Clear();
        var actions = ReadDeclared();
        // Reapplies the last stored rebinds, so a reload keeps the user's bindings.
        ApplyRebinds(actions, _lastValues);
        foreach (var action in actions) Register(action);
        if (actions.Count != 0) GD.Print($"[mod-input] {actions.Count} action(s) declared");
        return actions;
    }

    // The same declarations, read with System.Text.Json from an explicit mods root; a broken file is
    // skipped silently.
    public static List<Action> ReadDeclaredFromJson(string modsRoot, string packageExtension)
    {
        // Parses the same format, but posts no warnings and reads no touch, wheel or wheel_icon
        // fields. An action here therefore needs a key, button, trigger or axis to survive.
        var actions = new List<Action>();
        foreach (var (mod, text) in ModEntries.ReadEnabledText(modsRoot, packageExtension, ModInputPath))
        {
            JsonDocument document;
            try
            {
                // Accepts trailing commas and comments. A file that still fails to parse is
                // skipped entirely.
                document = JsonDocument.Parse(text, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (Exception)
            {
                continue;
            }
            // Disposes the document once its elements have been read.
            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object) continue;
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    string actionName = property.Name.Trim();
                    if (actionName.Length == 0 || property.Value.ValueKind != JsonValueKind.Object) continue;
                    var action = ParseJsonElement(mod, actionName, property.Value);
                    if (action is null) continue;
                    // A later declaration of the same name replaces the earlier one and moves to
                    // the end of the list.
                    actions.RemoveAll(a => a.Name == action.Name);
                    actions.Add(action);
                }
            }
        }
        return actions;
    }

    private static Action? ParseJsonElement(string mod, string actionName, JsonElement binding)
    {
        // The full name is mod, a dot, then the action, as in "tools.jump".
        string name = mod + "." + actionName;
        // A missing or non-string label, or a null string, falls back to the action name.
        string label = binding.TryGetProperty("label", out var labelValue) && labelValue.ValueKind == JsonValueKind.String
            ? labelValue.GetString() ?? actionName
            : actionName;
        var keys = new List<Key>();
        foreach (var keyName in JsonNames(binding, "keys"))
        {
            // Unresolved key names are dropped without a warning.
            var code = SafeFindKeycode(keyName);
            if (code != Key.None) keys.Add(code);
        }
        var buttons = new List<JoyButton>();
        var triggers = new List<JoyAxis>();
        foreach (var buttonName in JsonNames(binding, "buttons"))
        {
            if (TryButton(buttonName, out var button)) buttons.Add(button);
            else if (TryTrigger(buttonName, out var trigger)) triggers.Add(trigger);
        }
        JoyAxis? axis = null;
        int axisSign = 0;
        if (binding.TryGetProperty("axis", out var axisValue) && axisValue.ValueKind == JsonValueKind.String)
        {
            string axisText = (axisValue.GetString() ?? string.Empty).Trim();
            if (axisText.Length != 0)
            {
                // A leading sign sets the direction: "+LeftX" gives LeftX with sign 1. An
                // unparsable name such as "foo" leaves no axis and resets the sign to 0.
                if (axisText[0] == '+' || axisText[0] == '-')
                {
                    axisSign = axisText[0] == '+' ? 1 : -1;
                    axisText = axisText.Substring(1);
                }
                if (Enum.TryParse<JoyAxis>(axisText, true, out var parsed) && parsed != JoyAxis.Invalid) axis = parsed;
                else axisSign = 0;
            }
        }
        // Touch and wheel entries are not considered here, unlike in Parse.
        if (keys.Count == 0 && buttons.Count == 0 && triggers.Count == 0 && !axis.HasValue) return null;
        string chord = binding.TryGetProperty("chord", out var chordValue) && chordValue.ValueKind == JsonValueKind.String
            ? (chordValue.GetString() ?? string.Empty).Trim()
            : string.Empty;
        var chordKey = Key.None;
        // A chord that ParseModifier reads as a key must resolve to a keycode; if it does not, the
        // chord is cleared to empty.
        if (ModInputClaims.ParseModifier(chord) == ModInputClaims.Modifier.Key)
        {
            chordKey = SafeFindKeycode(chord);
            if (chordKey == Key.None) chord = string.Empty;
        }
        return new Action(name, mod, label, keys, buttons, triggers, axis, axisSign) { Chord = chord, ChordKey = chordKey };
    }

    // Key names without the engine's keycode table when running under the test host.
    private static Key SafeFindKeycode(string keyName)
    {
        string name = keyName.Trim();
        if (name.Length == 0) return Key.None;
        // Under the test host the engine's keycode lookup is not used. A single digit maps by
        // offset, so "7" gives Key.Key0 + 7, and other names parse as Key enum names without
        // regard to case, so "space" gives Space.
        if (Engine_AppRoot.IsTestHost)
        {
            if (name.Length == 1 && char.IsAsciiDigit(name[0])) return Key.Key0 + (name[0] - '0');
            return Enum.TryParse<Key>(name, true, out var key) ? key : Key.None;
        }
        return OS.FindKeycodeFromString(name);
    }

    private static IEnumerable<string> JsonNames(JsonElement binding, string field)
    {
        // A field may be one string or an array of strings. Non-string items and blank names are
        // skipped.
        if (!binding.TryGetProperty(field, out var value)) yield break;
        if (value.ValueKind == JsonValueKind.String)
        {
            string? name = value.GetString()?.Trim();
            if (!string.IsNullOrEmpty(name)) yield return name;
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String) continue;
                string? name = item.GetString()?.Trim();
                if (!string.IsNullOrEmpty(name)) yield return name;
            }
        }
    }

    // Every enabled mod's input.json; a later declaration of the same action replaces the earlier.
    public static List<Action> ReadDeclared()
    {
        // Later mods in ReadEnabledText order override earlier ones with the same action name,
        // just as ReadDeclaredFromJson does.
        var actions = new List<Action>();
        foreach (var (mod, text) in ModEntries.ReadEnabledText(ModInputPath))
        {
            // Anything that does not parse to a dictionary is warned about and the whole file is
            // skipped.
            Variant root = Json.ParseString(text);
            if (root.VariantType != Variant.Type.Dictionary)
            {
                GD.PushWarning($"[mod-input] {mod}:{ModInputPath} is not a JSON object; ignored");
                continue;
            }
            foreach (var entry in root.AsGodotDictionary())
            {
                // A blank name or a value that is not a dictionary skips just that entry.
                string actionName = entry.Key.AsString().Trim();
                if (actionName.Length == 0 || entry.Value.VariantType != Variant.Type.Dictionary)
                {
                    GD.PushWarning($"[mod-input] {mod}: '{actionName}' is not a binding object; ignored");
                    continue;
                }
                var action = Parse(mod, actionName, entry.Value.AsGodotDictionary());
                if (action is null) continue;
                actions.RemoveAll(a => a.Name == action.Name);
                actions.Add(action);
            }
        }
        return actions;
    }

    private static Action? Parse(string mod, string actionName, Godot.Collections.Dictionary binding)
    {
        // Same "mod.action" naming as ParseJsonElement, so InputMap names and setting keys agree
        // across both readers.
        string name = string.Concat(mod, ".", actionName);
        string label = binding.TryGetValue("label", out var labelValue) && labelValue.VariantType == Variant.Type.String
            ? labelValue.AsString()
            : actionName;
        var keys = new List<Key>();
        foreach (var keyName in Names(binding, "keys"))
        {
            var code = OS.FindKeycodeFromString(keyName);
            if (code == Key.None) GD.PushWarning($"[mod-input] {name}: unknown key '{keyName}'; ignored");
            else keys.Add(code);
        }
        var buttons = new List<JoyButton>();
        var triggers = new List<JoyAxis>();
        // Order as in ParsePad: button names first, then LT/RT or TriggerLeft/TriggerRight as
        // triggers; anything else is warned about.
        foreach (var buttonName in Names(binding, "buttons"))
        {
            if (TryButton(buttonName, out var button)) buttons.Add(button);
            else if (TryTrigger(buttonName, out var trigger)) triggers.Add(trigger);
            else GD.PushWarning($"[mod-input] {name}: unknown button '{buttonName}'; ignored");
        }
        JoyAxis? axis = null;
        int axisSign = 0;
        if (binding.TryGetValue("axis", out var axisValue) && axisValue.VariantType == Variant.Type.String)
        {
            string axisText = axisValue.AsString().Trim();
            if (axisText.Length != 0)
            {
                if (axisText[0] == '+' || axisText[0] == '-')
                {
                    axisSign = axisText[0] == '+' ? 1 : -1;
                    axisText = axisText.Substring(1);
                }
                // Enum names are matched without regard to case, and Invalid is rejected. A bad
                // axis warns and drops the sign along with it.
                if (Enum.TryParse<JoyAxis>(axisText, true, out var parsed) && parsed != JoyAxis.Invalid) axis = parsed;
                else
                {
                    GD.PushWarning($"[mod-input] {name}: unknown axis '{axisValue.AsString()}'; ignored");
                    axisSign = 0;
                }
            }
        }
        // ModInputTouch parses any touch pill from the same binding object.
        var touch = ModInputTouch.Parse(name, label, binding);
        string wheel = WheelOf(binding, label);
        // An action with no physical binding is still kept when it has a touch pill or a wheel entry.
        if (keys.Count == 0 && buttons.Count == 0 && triggers.Count == 0 && !axis.HasValue
            && touch?.Pill is not { Length: > 0 } && wheel.Length == 0)
        {
            GD.PushWarning(string.Concat("[mod-input] ", name, ": no key, button or axis bound, nor a touch pill or wheel entry; ignored"));
            return null;
        }
        string chord = binding.TryGetValue("chord", out var chordValue) && chordValue.VariantType == Variant.Type.String
            ? chordValue.AsString().Trim()
            : string.Empty;
        var chordKey = Key.None;
        if (ModInputClaims.ParseModifier(chord) == ModInputClaims.Modifier.Key)
        {
            // Same key-chord rule as the JSON reader, but a failure is reported here.
            chordKey = OS.FindKeycodeFromString(chord);
            if (chordKey == Key.None)
            {
                GD.PushWarning($"[mod-input] {name}: chord '{chord}' is neither LT, RT, LB, RB nor a key name; ignored");
                chord = string.Empty;
            }
        }
        // wheel_icon is optional text and defaults to empty.
        return new Action(name, mod, label, keys, buttons, triggers, axis, axisSign)
        {
            Chord = chord,
            ChordKey = chordKey,
            Touch = touch,
            Wheel = wheel,
            WheelIcon = binding.TryGetValue("wheel_icon", out var iconValue) && iconValue.VariantType == Variant.Type.String
                ? iconValue.AsString().Trim()
                : string.Empty,
        };
    }

    // "wheel": true uses the label, a string is its own wheel text, anything else means no entry.
    private static string WheelOf(Godot.Collections.Dictionary binding, string label)
    {
        // For example, "wheel": true with label "Dash" gives "Dash", "wheel": false gives empty,
        // and a number gives empty.
        if (!binding.TryGetValue("wheel", out var value)) return string.Empty;
        return value.VariantType switch
        {
            Variant.Type.Bool => value.AsBool() ? label : string.Empty,
            Variant.Type.String => value.AsString().Trim(),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Same string-or-array rule as JsonNames, applied to Godot variants.
    /// </summary>
    private static IEnumerable<string> Names(Godot.Collections.Dictionary binding, string field)
    {
        if (!binding.TryGetValue(field, out var value)) yield break;
        if (value.VariantType == Variant.Type.String)
        {
            string name = value.AsString().Trim();
            if (name.Length > 0) yield return name;
        }
        else if (value.VariantType == Variant.Type.Array)
        {
            foreach (var item in value.AsGodotArray())
            {
                if (item.VariantType != Variant.Type.String) continue;
                string name = item.AsString().Trim();
                if (name.Length > 0) yield return name;
            }
        }
    }

    // LT/RT are triggers, never buttons; raw JoyButton names are the fallback.
    public static bool TryButton(string name, out JoyButton button)
    {
        // Matching trims first and ignores case. "select" is an alias for Back.
        switch (name.Trim().ToLowerInvariant())
        {
            case "a": button = JoyButton.A; return true;
            case "b": button = JoyButton.B; return true;
            case "x": button = JoyButton.X; return true;
            case "y": button = JoyButton.Y; return true;
            case "lb": button = JoyButton.LeftShoulder; return true;
            case "rb": button = JoyButton.RightShoulder; return true;
            case "l3": button = JoyButton.LeftStick; return true;
            case "r3": button = JoyButton.RightStick; return true;
            case "start": button = JoyButton.Start; return true;
            case "back":
            case "select":
                button = JoyButton.Back; return true;
            case "lt":
            case "rt":
                button = JoyButton.Invalid; return false;
            default:
                // Falls back to JoyButton enum names without regard to case, such as "DpadUp"; the
                // Invalid member is rejected.
                return Enum.TryParse(name.Trim(), true, out button) && button != JoyButton.Invalid;
        }
    }

    public static bool TryTrigger(string name, out JoyAxis axis)
    {
        // Accepts the short names and the enum spellings, without regard to case.
        switch (name.Trim().ToLowerInvariant())
        {
            case "lt":
            case "triggerleft":
                axis = JoyAxis.TriggerLeft; return true;
            case "rt":
            case "triggerright":
                axis = JoyAxis.TriggerRight; return true;
            default:
                axis = JoyAxis.Invalid; return false;
        }
    }

    /// <summary>
    /// Erasing and re-adding replaces the action's events instead of adding to them, so a rebind
    /// leaves no earlier binding behind. The 0.2 passed to AddAction is the action's deadzone.
    /// </summary>
    private static void Register(Action action)
    {
        StringName name = action.InputMapAction;
        if (InputMap.HasAction(name)) InputMap.EraseAction(name);
        InputMap.AddAction(name, 0.2f);
        // The name is recorded once, however often the action is re-registered.
        if (!_registered.Contains(name)) _registered.Add(name);
        foreach (var key in EffectiveKeys(action))
            InputMap.ActionAddEvent(name, new InputEventKey { Keycode = key });
        var (buttons, triggers) = EffectivePad(action);
        foreach (var button in buttons)
        {
            // Buttons that GameInput maps expand into that input's physical pad events on any
            // device; unmapped buttons bind the raw button.
            if (GameInput.PadInputOf(button, JoyAxis.Invalid) is { } input)
            {
                foreach (var ev in GameInput.PhysicalPadEvents(input, AllDevices)) InputMap.ActionAddEvent(name, ev);
                continue;
            }
            InputMap.ActionAddEvent(name, new InputEventJoypadButton { ButtonIndex = button, Device = AllDevices });
        }
        foreach (var trigger in triggers)
        {
            // A trigger adds events only when GameInput maps it; otherwise the trigger gets no
            // InputMap event, though PadDown still reads it.
            if (GameInput.PadInputOf(JoyButton.Invalid, trigger) is { } input)
                foreach (var ev in GameInput.PhysicalPadEvents(input, AllDevices)) InputMap.ActionAddEvent(name, ev);
        }
        if (action.Axis is { } axis)
        {
            // Sign +1 binds only the positive direction and -1 only the negative; sign 0 binds
            // both.
            if (action.AxisSign >= 0)
                InputMap.ActionAddEvent(name, new InputEventJoypadMotion { Axis = axis, AxisValue = 1f, Device = AllDevices });
            if (action.AxisSign <= 0)
                InputMap.ActionAddEvent(name, new InputEventJoypadMotion { Axis = axis, AxisValue = -1f, Device = AllDevices });
        }
    }

    /// <summary>
    /// A single declared action. Name is "mod.action", and the lists hold the declaration before
    /// any rebind.
    /// </summary>
    public sealed record Action(
        string Name,
        string Mod,
        string Label,
        IReadOnlyList<Key> Keys,
        IReadOnlyList<JoyButton> Buttons,
        IReadOnlyList<JoyAxis> Triggers,
        JoyAxis? Axis,
        int AxisSign)
    {
        /// <summary>
        /// Adds the "mod." prefix, giving "mod.&lt;mod&gt;.&lt;action&gt;".
        /// </summary>
        public StringName InputMapAction => ActionPrefix + Name;
        public string Chord { get; init; } = string.Empty;
        /// <summary>
        /// Recomputed from Chord on every read.
        /// </summary>
        public ModInputClaims.Modifier ChordModifier => ModInputClaims.ParseModifier(Chord);
        /// <summary>
        /// Key.None unless the chord names a resolvable key.
        /// </summary>
        public Key ChordKey { get; init; }
        public string Wheel { get; init; } = string.Empty;
        public string WheelIcon { get; init; } = string.Empty;
        /// <summary>
        /// Null when the binding declares no touch; only the Godot reader sets it.
        /// </summary>
        public ModInputTouch.Spec? Touch { get; init; }
    }
}
