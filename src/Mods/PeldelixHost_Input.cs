/*
 * Forwards mod input calls (action claims, synthetic presses and taps, touch areas and sticks) to
 * the ModInput helpers. The accepted player ranges differ: claim_input takes 0..2, while the claim
 * queries, press, tap and presses accept only 1 or 2, and move_stick clamps to 0..3. A player
 * outside the range yields false or an empty array without calling the helper.
 */
using System;
using Godot;
using Peldelix.Core;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_UiInputMode;
namespace Peldelix.Mods;
public partial class PeldelixHost {
    /// <summary>
    /// Seat 0 is accepted here, but input_claimed and input_claims never report it back.
    /// </summary>
    public bool claim_input(long player, string action, bool on)
        => player is >= 0 and <= 2 && ModInput.Claim((int)player, action ?? string.Empty, on);
    public bool claim_input(long player, string action) => claim_input(player, action, true);
    public bool input_claimed(long player, string action)
        => player is 1 or 2 && ModInput.Claimed((int)player, action ?? string.Empty);
    public Godot.Collections.Array<string> input_claims(long player) {
        var list = new Godot.Collections.Array<string>();
        if (player is 1 or 2) foreach (string name in ModInput.Claims((int)player)) list.Add(name);
        return list;
    }
    /// <summary>
    /// held is passed through unchecked; press and tap differ only in which ModInputPresses entry
    /// they reach.
    /// </summary>
    public bool press(long player, string button, long held)
        => player is 1 or 2 && ModInputPresses.Press((int)player, button ?? string.Empty, held);
    public bool tap(long player, string button, long ticks)
        => player is 1 or 2 && ModInputPresses.Tap((int)player, button ?? string.Empty, ticks);
}
public partial class PeldelixHost {
    public bool touch_area(string action, Rect2 rect) => ModInputTouch.SetArea(action ?? string.Empty, rect);
    public bool touch_mode() => Engine_UiInputMode.Touch;
    public Vector2 touch_stick() => ModInputTouch.Stick();
    public Vector2 move_stick(long player) {
        // The current process frame count goes with the request, so each reading is tied to the
        // frame it is taken on.
        var (x, z) = ModInputSticks.Move((int)Math.Clamp(player, 0, 3), Engine.GetProcessFrames());
        return new(x, z);
    }
    public Godot.Collections.Array<string> presses(long player) {
        var list = new Godot.Collections.Array<string>();
        // Only the first element of the tuple returned by For is listed.
        if (player is 1 or 2) foreach (string name in ModInputPresses.For((int)player).Item1) list.Add(name);
        return list;
    }
}
