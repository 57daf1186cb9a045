using System.Collections.Generic;
using Godot;

namespace Peldelix.Mods;

/// <summary>Input claiming: a held chorded action takes the press away from plain actions that share its inputs.</summary>
public static class ModInputClaims
{
    /// <summary>
    /// Each constant is a single distinct bit, so button sets combine with OR. PadBit and
    /// ModifierBit use 0 to mean "no bit".
    /// </summary>
    public const uint DpadUp = 0x0001, DpadDown = 0x0002, DpadLeft = 0x0004, DpadRight = 0x0008;
    public const uint Start = 0x0010, Back = 0x0020, LeftThumb = 0x0040, RightThumb = 0x0080;
    public const uint LeftShoulder = 0x0100, RightShoulder = 0x0200;
    public const uint ButtonA = 0x1000, ButtonB = 0x2000, ButtonX = 0x4000, ButtonY = 0x8000;

    public enum Modifier { None, LT, RT, LB, RB, Key }

    /// <summary>The modifier a chord's text names; anything unrecognised is a keyboard key.</summary>
    public static Modifier ParseModifier(string chord)
    {
        // Null and whitespace read as None, and the match ignores case and padding, so " Rb "
        // parses as RB.
        switch ((chord ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "": return Modifier.None;
            case "lt": return Modifier.LT;
            case "rt": return Modifier.RT;
            case "lb": return Modifier.LB;
            case "rb": return Modifier.RB;
            default: return Modifier.Key;
        }
    }

    /// <summary>The pad modifier words.</summary>
    public static readonly string[] PadModifiers = { "LT", "RT", "LB", "RB" };

    /// <summary>
    /// Buttons not listed map to 0, which leaves a mask unchanged when ORed in.
    /// </summary>
    public static uint PadBit(JoyButton button) => button switch
    {
        JoyButton.A => ButtonA,
        JoyButton.B => ButtonB,
        JoyButton.X => ButtonX,
        JoyButton.Y => ButtonY,
        JoyButton.LeftShoulder => LeftShoulder,
        JoyButton.RightShoulder => RightShoulder,
        JoyButton.LeftStick => LeftThumb,
        JoyButton.RightStick => RightThumb,
        JoyButton.Start => Start,
        JoyButton.Back => Back,
        JoyButton.DpadUp => DpadUp,
        JoyButton.DpadDown => DpadDown,
        JoyButton.DpadLeft => DpadLeft,
        JoyButton.DpadRight => DpadRight,
        _ => 0,
    };

    public static uint PadBits(IEnumerable<JoyButton> buttons)
    {
        uint bits = 0;
        foreach (var b in buttons) bits |= PadBit(b);
        return bits;
    }

    /// <summary>The one pad-button bit a pad modifier claims.</summary>
    public static uint ModifierBit(Modifier modifier) => modifier switch
    {
        Modifier.LB => LeftShoulder,
        Modifier.RB => RightShoulder,
        _ => 0,
    };

    /// <summary>
    /// Whether a modifier is held in a captured pad state: a trigger pulled past 30, a shoulder by its bit.
    /// </summary>
    public static bool ModifierHeld(Modifier modifier, uint buttons, uint leftTrigger, uint rightTrigger) => modifier switch
    {
        Modifier.LT => leftTrigger > 30,
        Modifier.RT => rightTrigger > 30,
        Modifier.LB => (buttons & LeftShoulder) != 0,
        Modifier.RB => (buttons & RightShoulder) != 0,
        _ => false,
    };

    /// <summary>
    /// Whether a plain (unchorded) action is silenced because a held chorded action of another name
    /// shares its inputs: its keys when <paramref name="keyboard"/> is set, else its pad buttons or triggers.
    /// <paramref name="chordHeld"/> decides whether a chorded action is currently held.
    /// Chorded actions are never suppressed.
    /// </summary>
    public static bool PlainSuppressed(ModInput.Action plain, IReadOnlyList<ModInput.Action> actions,
        System.Func<ModInput.Action, bool> chordHeld, bool keyboard)
    {
        // Chorded actions return here, so only plain actions can be silenced.
        if (plain.Chord.Length != 0) return false;
        foreach (var c in actions)
        {
            // Plain actions, released chords and any chord with the same name as the plain action
            // are skipped. A chorded action therefore never silences a plain one of its own name.
            if (c.Chord.Length == 0 || c.Name == plain.Name || !chordHeld(c)) continue;
            if (keyboard ? SharesKey(plain, c) : SharesPad(plain, c)) return true;
        }
        return false;
    }

    /// <summary>
    /// One shared button or one shared axis is enough, compared on the bindings
    /// ModInput.EffectivePad reports.
    /// </summary>
    private static bool SharesPad(ModInput.Action a, ModInput.Action b)
    {
        var (buttonsA, axesA) = ModInput.EffectivePad(a);
        var (buttonsB, axesB) = ModInput.EffectivePad(b);
        foreach (var item in buttonsA)
            if (Contains(buttonsB, item)) return true;
        foreach (var item in axesA)
            if (Contains(axesB, item)) return true;
        return false;
    }

    private static bool SharesKey(ModInput.Action a, ModInput.Action b)
    {
        var keysB = ModInput.EffectiveKeys(b);
        foreach (var item in ModInput.EffectiveKeys(a))
            if (Contains(keysB, item)) return true;
        return false;
    }

    /// <summary>
    /// Linear search by value equality. An empty list never matches.
    /// </summary>
    private static bool Contains<T>(this IReadOnlyList<T> list, T value) where T : struct
    {
        foreach (var item in list)
            if (item.Equals(value)) return true;
        return false;
    }
}
