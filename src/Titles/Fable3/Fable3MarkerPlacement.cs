/*
 * Projects world markers onto the screen and fades them in and out. Behind and Push handle depths
 * near or behind the camera, and Clamp and LiftCorner keep a marker's pixel position inside a
 * margin of the window. FadesOf looks up a component's fade-in and fade-out opacity tracks once,
 * and Alpha then samples them each frame, or falls back to a linear ramp when no tracks were
 * found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Peldelix.Core;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

public static class Fable3MarkerPlacement
{
    public const float Side = 37.5f;
    public const float IconLift = 25f;
    public const float Near = 0.1f;

    public readonly record struct Fades(BgfAnimation In, BgfAnimation Out);

    private static readonly uint OpacityId = Engine_GameHash.AttributeId("opacity");

    /// <summary>
    /// Written as a negated comparison so that a NaN depth also counts as behind, along with any
    /// depth below 0.1.
    /// </summary>
    public static bool Behind(float depth) => !(depth >= Near);

    /// <summary>
    /// Returns the larger of 0.2 and twice the depth's magnitude: depth -0.05 gives 0.2, and depth
    /// -0.3 gives 0.6.
    /// </summary>
    public static float Push(float depth)
    {
        const float minimum = 0.2f;
        float push = 2f * MathF.Abs(depth);
        return minimum - push >= 0f ? minimum : push;
    }

    /// <summary>
    /// Only a node named component whose parent is named "Layer" qualifies. Its slides are taken in
    /// document order, with the second slide as the fade-in and the third as the fade-out. Both
    /// must carry an opacity track for the Contents.Icon child, or the result is null.
    /// </summary>
    public static Fades? FadesOf(Engine_UiScreen screen, string component)
    {
        UiNode node = null;
        foreach (UiNode candidate in screen.Nodes)
            if (candidate.Name == component && candidate.Parent?.Name == "Layer")
            {
                node = candidate;
                break;
            }

        // Child passes null through, so a missing node or a missing Contents child simply yields a
        // null icon.
        var icon = Child(Child(node, "Contents"), "Icon");
        if (node == null || icon == null) return null;
        var document = screen.Document;
        var slides = new List<BgfSlide>();
        foreach (var slide in document.Slides)
            if (slide.OwnerElement == node.Ordinal) slides.Add(slide);

        var In = slides.Count > 1 ? OpacityTrack(document, slides[1], icon.Ordinal) : null;
        var Out = slides.Count > 2 ? OpacityTrack(document, slides[2], icon.Ordinal) : null;
        return In != null && Out != null ? new Fades(In, Out) : null;
    }

    /// <summary>
    /// The elapsed time is clamped to one second, and the tracks are sampled in milliseconds. Their
    /// percentage opacity is scaled to the range 0 to 1.
    /// </summary>
    public static float Alpha(Fades? fades, bool fadingOut, float seconds)
    {
        float elapsed = Math.Clamp(seconds, 0, 1);
        if (!fades.HasValue) return fadingOut ? 1 - elapsed : elapsed;
        return Math.Clamp((fadingOut ? fades.Value.Out : fades.Value.In).Evaluate(elapsed * 1000f) / 100f, 0, 1);
    }

    private static UiNode Child(UiNode parent, string name)
    {
        if (parent == null) return null;
        foreach (var child in parent.Children) if (child.Name == name) return child;
        return null;
    }

    /// <summary>
    /// Returns the first animation activated by one of the element's entries that targets the same
    /// element and the opacity attribute. Indices outside the animation table are ignored.
    /// </summary>
    private static BgfAnimation OpacityTrack(Engine_BgfDocument document, BgfSlide slide, int element)
    {
        foreach (var entry in slide.Entries)
        {
            if (entry.ElementOrdinal != element) continue;
            foreach (int animation in entry.ActivatedAnimations ?? [])
                if (animation >= 0 && animation < document.Animations.Length
                    && document.Animations[animation].ElementOrdinal == element
                    && document.Animations[animation].AttributeId == OpacityId)
                    return document.Animations[animation];
        }
        return null;
    }

    /// <summary>
    /// Margins scale with window height against a base of 720. At 1280x720, X is held in the range
    /// 138 to 1154.8 and Y in the range 112 to 655.2.
    /// </summary>
    public static Godot.Vector2 Clamp(Godot.Vector2 pixel, Godot.Vector2 window)
    {
        float unit = window.Y / 720f;
        return new(
            Godot.Mathf.Min(Godot.Mathf.Max(pixel.X, window.X * 0.1f + 10 * unit),
                window.X - window.X * 0.09f - 10 * unit),
            Godot.Mathf.Min(Godot.Mathf.Max(pixel.Y, window.Y * 0.1f + 40 * unit),
                window.Y - window.Y * 0.09f));
    }

    /// <summary>
    /// At unit 1 this moves the point right by 18.75 and up by 6.25.
    /// </summary>
    public static Godot.Vector2 LiftCorner(Godot.Vector2 placed, float unit)
        => new(placed.X + 0.5f * Side * unit, placed.Y - 0.25f * IconLift * unit);
}
