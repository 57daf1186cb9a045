using Godot;
using System.Collections.Generic;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// The dirty flag for the touch HUD: every field the overlay's draw reads, copied by value.
/// Two snapshots compare EQUAL exactly when this frame may reuse the last raster, and UNEQUAL
/// as soon as something the user can see changes.
///
/// The control set is compared by reference, not copied: copying every button's rectangle each
/// frame to detect an edit would cost more than the raster it skips.
/// </summary>
public readonly record struct TouchDrawnOverlay(
    IReadOnlyList<TouchControl> Controls,
    TouchContext Context,
    Vector2 Size,
    float Scale,
    float Opacity,
    float Density,
    (Vector2 Origin, float Radius)? Slots,
    int Spell,
    object? Atlas,
    bool Picker,
    uint DPadBits,
    ulong Active,
    ulong Latched,
    float Hold,
    TouchStickLook InlineStick,
    Vector2 InlineKnob)
    : System.IEquatable<TouchDrawnOverlay>;

/// <summary>
/// The touch HUD's dirty-flag decision, kept free of Godot nodes so it can be tested headless.
///
/// A skipped redraw must be identical to the one it replaced. Over-redrawing is the safe
/// direction and only costs what this exists to remove; under-redrawing leaves a stale control.
/// </summary>
public static class AndroidTouchDrawState
{
    /// <summary>
    /// The longest the overlay reuses its last raster before redrawing anyway, so anything that
    /// changes on a timer never stays stale for longer than this.
    /// </summary>
    public const double LongestKept = 1.0;

    /// <summary>The overlay's idle alpha: the full opacity in the world context, nine tenths
    /// elsewhere.</summary>
    public static float IdleAlpha(float opacity, TouchContext context) =>
        opacity * (context == TouchContext.World ? 1.0f : 0.9f);

    /// <summary>Captures this frame's draw inputs. Active and latched states are gathered once
    /// as bitmasks by control index, skipping sticks, look pads and the d-pad.
    /// </summary>
    public static TouchDrawnOverlay Overlay(AndroidTouchPad pad, Vector2 size, float scale,
        float opacity, float density, (Vector2 Origin, float Radius)? slots, int spell,
        object? atlas, bool picker, double now)
    {
        // Bit i stands for control i, so any press, release or latch change alters a mask and
        // makes the snapshot unequal. For example, active controls 0 and 3 give 0b1001 = 9.
        ulong active = 0;
        ulong latched = 0;
        var controls = pad.Controls;
        for (var i = 0; i < controls.Count; i++)
        {
            var control = controls[i];
            // The stick and d-pad reach the snapshot through the inline stick, its knob and
            // DPadBits instead of these masks.
            var painted = control.Kind;
            if (painted != TouchControlKind.Stick
                && painted != TouchControlKind.Look
                && painted != TouchControlKind.DPad)
            {
                if (pad.IsActive(control.Id)) active |= 1UL << i;
                if (pad.IsLatched(control.Id)) latched |= 1UL << i;
            }
        }
        // The inline stick is only laid out while the picker is open.
        var inlineStick = picker
            ? PickerLook(pad, size, scale, opacity)
            : default;
        // The knob is pinned to zero when no stick origin is laid out, so knob motion under a
        // hidden stick never breaks equality or forces a redraw.
        return new TouchDrawnOverlay(controls, pad.Context, size, scale, opacity, density,
            slots, spell, atlas, picker, pad.DPadBits, active, latched,
            pad.HoldProgress("RT", now), inlineStick,
            inlineStick.Origin is null ? Vector2.Zero : pad.StickKnob);
    }

    /// <summary>The laid-out stick disc for this frame's overlay draw, or none while the picker
    /// is open.
    /// </summary>
    public static TouchStickLook Stick(AndroidTouchPad pad, Vector2 size, float scale,
        float opacity, bool picker)
    {
        // The picker's inline stick and this disc are exclusive: whichever one Overlay lays out,
        // this returns the other as default.
        return picker
            ? default
            : PickerLook(pad, size, scale, opacity);
    }

    private static TouchStickLook PickerLook(AndroidTouchPad pad, Vector2 size, float scale,
        float opacity)
    {
        // With no stick control the origin is null and sprinting is forced false, so neither can
        // differ between frames that show no stick.
        var origin = HasStick(pad.Controls) ? pad.StickOrigin : null;
        return new TouchStickLook(origin, pad.StickRadius, origin != null && pad.Sprinting,
            AndroidTouchLayout.Unit(size, scale), IdleAlpha(opacity, pad.Context));
    }

    private static bool HasStick(IReadOnlyList<TouchControl> controls)
    {
        for (var i = 0; i < controls.Count; i++)
            if (controls[i].Kind == TouchControlKind.Stick) return true;
        return false;
    }

    /// <summary>Redraw when the artwork is missing, the last draw is at least
    /// <see cref="LongestKept"/> old, or any draw input changed.</summary>
    public static bool NeedsRedraw(in TouchDrawnOverlay now, in TouchDrawnOverlay drawn,
        bool artMissing, double sinceDrawn)
        => artMissing || sinceDrawn >= LongestKept || !now.Equals(drawn);
}
