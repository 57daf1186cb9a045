using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Game;
using Peldelix.Host;

namespace Peldelix.Mods;

/// <summary>
/// A mod action may name a pill and/or a caption to surface on the touch screen, optionally gated
/// on a flag.
/// </summary>
public static class ModInputTouch
{
    /// <summary>
    /// An absent part is always the empty string, never null.
    /// </summary>
    public sealed record Spec(string Pill, string Caption, string When);

    public static Vector2 Stick()
    {
        var touch = GameInput.Touch;
        // Raw stick values are scaled by 32767, and the vector is clamped to length 1. For
        // example, (32767, 32767) gives about (0.707, 0.707) rather than (1, 1).
        return new Vector2(touch.LeftX / 32767f, touch.LeftY / 32767f).LimitLength(1f);
    }

    public static Spec? Parse(string name, string label, Godot.Collections.Dictionary binding)
    {
        if (!binding.TryGetValue("touch", out var raw))
            return null;

        switch (raw.VariantType)
        {
            case Variant.Type.Bool:
                // true surfaces the action's label as the pill. false means no touch controls,
                // without a warning.
                return raw.AsBool() ? new Spec(label, string.Empty, string.Empty) : null;

            case Variant.Type.String:
            {
                var text = raw.AsString().Trim();
                // A blank string is treated like false.
                return text.Length == 0 ? null : new Spec(text, string.Empty, string.Empty);
            }

            case Variant.Type.Dictionary:
            {
                var record = raw.AsGodotDictionary();
                string Text(string key) => record.TryGetValue(key, out var value) && value.VariantType == Variant.Type.String
                    ? value.AsString().Trim()
                    : string.Empty;
                // The pill comes from "pill", or else from the object's own "label" key. A missing
                // or non-string key reads as empty.
                var spec = new Spec(Text("pill") is { Length: > 0 } pill ? pill : Text("label"), Text("caption"), Text("when"));
                if (spec.Pill.Length == 0 && spec.Caption.Length == 0)
                {
                    GD.PushWarning($"[mod-input] {name}: \"touch\" names neither a pill nor a caption; ignored");
                    return null;
                }
                return spec;
            }

            default:
                GD.PushWarning($"[mod-input] {name}: \"touch\" is not true, a string or an object; ignored");
                return null;
        }
    }

    /// <summary>Whether the spec's gate flag is set; an action with no gate is always eligible.</summary>
    public static bool Shown(ModInput.Action action)
    {
        if (action.Touch is not { } spec)
            return false;
        // An unset gate hides the action. A gate value of 0.5 or more shows it.
        return spec.When.Length == 0 || HostBridge.TryGetModValue(spec.When, out var value) && value >= 0.5f;
    }

    /// <summary>Whether the action's touch spec names a pill.</summary>
    public static bool HasPill(ModInput.Action action) => action.Touch is { Pill.Length: > 0 };

    // HELD BY A TOUCH
    // The action names currently held by a touch.
    private static readonly HashSet<string> _held = new HashSet<string>(StringComparer.Ordinal);

    public static void SetHeld(IEnumerable<string> actions)
    {
        _held.Clear();
        foreach (var action in actions)
            _held.Add(action);
    }

    public static void SetHeld(IReadOnlyList<string> actions)
    {
        _held.Clear();
        for (var index = 0; index < actions.Count; index++)
            _held.Add(actions[index]);
    }

    // CHORDS. The pad's pressed buttons and trigger values.
    private static uint _padButtons;
    private static uint _padLeft;
    private static uint _padRight;

    public static void SetPad(uint buttons, uint leftTrigger, uint rightTrigger)
    {
        _padButtons = buttons;
        _padLeft = leftTrigger;
        _padRight = rightTrigger;
    }

    /// <summary>
    /// Held by a touch, or by the pad unless the action has a pill.
    /// </summary>
    public static bool Down(ModInput.Action action)
        => _held.Contains(action.Name) || PadDown(action);

    // The action is held iff its binding's own pad buttons or triggers are down and any named
    // modifier is held too. A key modifier never counts here, and an action with a pill is not
    // reached by the pad at all.
    private static bool PadDown(ModInput.Action action)
    {
        // An idle pad ends the check early. A pilled action is reachable only by touch.
        if ((_padButtons == 0 && _padLeft == 0 && _padRight == 0) || HasPill(action))
            return false;
        var modifier = action.ChordModifier;
        // The && binds tighter than ||, so a key modifier always rejects the action, and a named
        // pad modifier rejects it unless it is held.
        if (modifier == ModInputClaims.Modifier.Key || modifier != ModInputClaims.Modifier.None
            && !ModInputClaims.ModifierHeld(modifier, _padButtons, _padLeft, _padRight))
        {
            return false;
        }

        var (buttons, axes) = ModInput.EffectivePad(action);
        // A single overlapping button bit is enough.
        if ((ModInputClaims.PadBits(buttons) & _padButtons) != 0)
            return true;
        foreach (var axis in axes)
        {
            // A trigger counts above 30. Any axis other than TriggerLeft is read as the right
            // trigger.
            if ((axis == JoyAxis.TriggerLeft ? _padLeft : _padRight) > 30u)
                return true;
        }
        return false;
    }

    // ASSIGNED AREAS
    // A mod names where each of its touch controls is, by declared action name. The game's own pill
    // areas are reported with a timestamp and drop out once older than HudAreaLife milliseconds.
    private const ulong HudAreaLife = 250UL;
    private static readonly Dictionary<string, Rect2> _areas = new Dictionary<string, Rect2>(StringComparer.Ordinal);
    private static readonly Dictionary<string, (Rect2 Canvas, ulong At)> _hudAreas = new Dictionary<string, (Rect2, ulong)>(StringComparer.Ordinal);

    /// <returns>Whether the name was declared; an empty or zero rect deletes the area.</returns>
    public static bool SetArea(string action, Rect2 rect)
    {
        // A null name becomes empty, and surrounding spaces are dropped before the ordinal lookup.
        var name = (action ?? string.Empty).Trim();
        if (!Declared(name))
            return false;
        if (rect.Size.X <= 0 || rect.Size.Y <= 0)
            _areas.Remove(name);
        else
            _areas[name] = rect;
        return true;
    }

    /// <summary>Records a game pill's canvas rect together with the current time.</summary>
    public static void HudArea(string action, Rect2 canvas) => _hudAreas[action] = (canvas, Time.GetTicksMsec());

    public static bool AnyAreas => _areas.Count > 0 || _hudAreas.Count > 0;

    /// <summary>
    /// The areas in effect. A game pill's rect is mapped through <paramref name="fromHud"/> and
    /// skipped when stale or when the mapping yields nothing.
    /// </summary>
    public static void Areas(List<(string Action, Rect2 Rect)> into, Func<Rect2, Rect2?> fromHud)
    {
        // The caller's list is refilled from empty: mod areas first, then fresh game pills.
        into.Clear();
        foreach (var (action, rect) in _areas)
            into.Add((action, rect));
        var now = Time.GetTicksMsec();
        foreach (var (action, (canvas, at)) in _hudAreas)
        {
            // Unsigned subtraction on engine ticks. An area reported at 1000 and read at 1251 is
            // 251 ms old and is skipped.
            if (now - at > HudAreaLife)
                continue;
            if (fromHud(canvas) is { } rect)
                into.Add((action, rect));
        }
    }

    public static void Clear()
    {
        _areas.Clear();
        _hudAreas.Clear();
        _held.Clear();
        // Zeroing the pad makes PadDown false until the next SetPad.
        SetPad(0, 0, 0);
    }

    private static bool Declared(string name)
    {
        foreach (var action in ModInput.All)
        {
            if (action.Name == name)
                return true;
        }
        return false;
    }
}
