using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Mods;

/// <summary>
/// Pushed input: mods press pad buttons and triggers, either held or for a number of ticks, and the
/// presses are folded into a player's captured pad state.
/// </summary>
public static class ModInputPresses
{
    /// <summary>Where a pushed press lands: a native pad bit or a trigger.</summary>
    public readonly record struct Target(uint Bit, int Trigger); // Bit 0 = trigger; Trigger 0 = pad bit; 1 LT, 2 RT

    // (player, canonical name) -> (target, trigger pull)
    private static readonly Dictionary<(int player, string name), (Target, uint pull)> _holds = new();

    // (player, state) per outstanding tap
    public const int MaxTapTicks = 600;
    /// <summary>
    /// This ends a tap once 10 seconds of wallclock time pass, even if its ticks or frames never
    /// run out.
    /// </summary>
    public const ulong TapCeilingMs = 10_000; // the wallclock bail of last resort
    private static readonly List<(int player, TapState)> _taps = new();

    private sealed class TapState
    {
        public Target Target;
        public int Ticks;
        public bool Started;
        public uint StartTick;
        public bool TickKnown;
        public int Frames;
        public ulong StartMs;
    }

    /// <summary>Whether any press is outstanding.</summary>
    public static bool Any => _holds.Count != 0 || _taps.Count != 0;

    /// <summary>Resolves a pushed button name to a trigger or a native button bit.</summary>
    public static bool TryTarget(string name, out Target target)
    {
        target = default;
        string key = (name ?? string.Empty).Trim();
        if (key.Length == 0) return false;
        if (ModInput.TryTrigger(key, out var trigger))
        {
            // TriggerLeft maps to 1 and any other trigger maps to 2.
            target = new Target(0, trigger == JoyAxis.TriggerLeft ? 1 : 2);
            return true;
        }
        if (ModInput.TryButton(key, out var button))
        {
            uint bit = ModInputClaims.PadBit(button);
            // A button with no native bit is rejected rather than held as a no-op.
            if (bit != 0)
            {
                target = new Target(bit, 0);
                return true;
            }
        }
        return false;
    }

    /// <summary>Holds (held &gt; 0) or releases (held &lt;= 0) a pushed press under its canonical name;
    /// a trigger held above 1 pulls with that strength, capped at 255.</summary>
    public static bool Press(int player, string name, long held)
    {
        if (player is not (1 or 2) || !TryTarget(name, out var target)) return false;
        // Holds are keyed by canonical name, so any alias that resolves to the same target
        // replaces or releases the same entry.
        var key = (player, name: Canonical(target));
        if (held <= 0) _holds.Remove(key);
        else
            _holds[key] = (target, target.Trigger == 0 || held == 1 ? 255u : (uint)Math.Min(held, 255));
        return true;
    }

    /// <summary>Pushes a press down for a number of ticks (counted in frames while no tick is known).</summary>
    public static bool Tap(int player, string name, long ticks)
    {
        if (player is not (1 or 2) || ticks < 1 || !TryTarget(name, out var target)) return false;
        // Taps are capped at 600 ticks before the int cast, so 5000 becomes 600.
        _taps.Add((player, new TapState { Target = target, Ticks = (int)Math.Min(ticks, MaxTapTicks) }));
        return true;
    }

    /// <summary>Folds one player's pushed presses into a captured stream state: buttons OR in, triggers take the stronger pull.</summary>
    public static void Apply(int player, ref uint buttons, ref uint leftTrigger, ref uint rightTrigger,
        uint tick, bool tickKnown, ulong nowMs)
    {
        // Holds are merged on every call until Press releases them or Clear runs.
        foreach (var ((p, _), (target, pull)) in _holds)
            if (p == player) Merge(target, pull, ref buttons, ref leftTrigger, ref rightTrigger);
        // The loop runs in reverse so RemoveAt does not skip the entry after a removed one.
        for (int i = _taps.Count - 1; i >= 0; i--)
        {
            var (p, tap) = _taps[i];
            if (p != player) continue;
            // The clock starts at the tap's first Apply, not at Tap. A tap queued early still gets
            // its full length.
            if (!tap.Started)
            {
                tap.Started = true;
                tap.StartTick = tick;
                tap.TickKnown = tickKnown;
                tap.StartMs = nowMs;
            }
            // Ticks are compared only when both the start and this call know the tick; otherwise
            // frames are compared. A tap of 3 starting at tick 100 merges on ticks 100 to 103 and
            // is removed at 104. If tick falls below StartTick, the unsigned difference wraps
            // large and the tap ends.
            if ((tap.TickKnown && tickKnown ? tick - tap.StartTick > (uint)tap.Ticks : tap.Frames > tap.Ticks)
                || nowMs - tap.StartMs >= TapCeilingMs) { _taps.RemoveAt(i); continue; }
            // Frames are counted even in tick mode, so the frame fallback has a count if the tick
            // stops being known.
            tap.Frames++;
            Merge(tap.Target, 255, ref buttons, ref leftTrigger, ref rightTrigger);
        }
    }

    /// <summary>This player's held names (sorted) and outstanding tap count.</summary>
    public static (List<string> names, int taps) For(int player)
    {
        var names = new List<string>();
        foreach (var ((p, key), _) in _holds)
            if (p == player) names.Add(key);
        int taps = 0;
        foreach (var (p, _) in _taps)
            if (p == player) taps++;
        names.Sort(StringComparer.Ordinal); // deterministic order
        return (names, taps);
    }

    public static void Clear() { _holds.Clear(); _taps.Clear(); }

    private static void Merge(Target target, uint pull, ref uint buttons, ref uint leftTrigger, ref uint rightTrigger)
    {
        switch (target.Trigger)
        {
            // Trigger pulls keep the stronger value, and button bits OR in, so overlapping presses
            // never weaken each other.
            case 1: leftTrigger = Math.Max(leftTrigger, pull); break;
            case 2: rightTrigger = Math.Max(rightTrigger, pull); break;
            default: buttons |= target.Bit; break;
        }
    }

    /// <summary>The canonical name a target is held under.</summary>
    public static string Canonical(Target target) => target.Trigger switch
    {
        1 => "LT",
        2 => "RT",
        _ => target.Bit switch
        {
            ModInputClaims.ButtonA => "A",
            ModInputClaims.ButtonB => "B",
            ModInputClaims.ButtonX => "X",
            ModInputClaims.ButtonY => "Y",
            ModInputClaims.LeftShoulder => "LB",
            ModInputClaims.RightShoulder => "RB",
            ModInputClaims.LeftThumb => "L3",
            ModInputClaims.RightThumb => "R3",
            ModInputClaims.Start => "Start",
            ModInputClaims.Back => "Back",
            ModInputClaims.DpadUp => "DpadUp",
            ModInputClaims.DpadDown => "DpadDown",
            ModInputClaims.DpadLeft => "DpadLeft",
            ModInputClaims.DpadRight => "DpadRight",
            _ => "0x" + target.Bit.ToString("x4", System.Globalization.CultureInfo.InvariantCulture),
        },
    };
}
