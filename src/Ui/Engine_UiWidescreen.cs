using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// The positions of widescreen overrides, read out of the entry file itself.
///
/// Some elements carry their widescreen position in attributes that normal
/// layout ignores:
///
/// widescreenXPos='2', WidescreenXWidth='13.4', widescreenYPos='4.5'
///
/// An override is recorded against the element's parent, and only that parent
/// is moved. Attributes that are absent or zero are not recorded.
/// </summary>
public sealed class Engine_UiWidescreen
{
    /// <summary>
    /// ParentOrdinal indexes both the document's elements and the builder's ByOrdinal list. A null
    /// field means the attribute was absent or zero.
    /// </summary>
    public readonly record struct Override(int ParentOrdinal, float? X, float? Y, float? ScaleX);

    private readonly List<Override> _overrides = new();

    /// <summary>
    /// The narrowest window aspect that counts as widescreen.
    /// </summary>
    public const float WidescreenAspect = 1.55f;

    /// <summary>
    /// The factor a corner piece's current X extent is divided by before it is
    /// applied to all four corners.
    /// </summary>
    public const float ScaleRatio = 0.75f;

    /// <summary>
    /// The X extent given to Layer.Screenshot by ApplyNamedFixups.
    /// </summary>
    public const float ScreenshotScaleX = 12.8f;

    public const string XAttribute = "widescreenXPos";
    public const string YAttribute = "widescreenYPos";
    /// <summary>
    /// Spelled with a capital W, unlike the other two. The ids are hashed from these exact strings.
    /// </summary>
    public const string WidthAttribute = "WidescreenXWidth";

    public int Count => _overrides.Count;

    public IReadOnlyList<Override> Overrides => _overrides;

    /// <summary>
    /// Collects the widescreen attributes of every element in the document.
    /// </summary>
    public static Engine_UiWidescreen Read(Engine_BgfDocument document)
    {
        var widescreen = new Engine_UiWidescreen();
        uint xId = Engine_GameHash.AttributeId(XAttribute);
        uint yId = Engine_GameHash.AttributeId(YAttribute);
        uint widthId = Engine_GameHash.AttributeId(WidthAttribute);
        for (int i = 0; i < document.Elements.Length; i++)
        {
            BgfElement element = document.Elements[i];
            float? x = Stated(element, xId);
            float? y = Stated(element, yId);
            float? width = Stated(element, widthId);
            if (x is null && y is null && width is null)
                continue;

            // A parent outside the element table, such as a negative ordinal, drops the override
            // without any report.
            int parent = element.ParentOrdinal;
            if (parent >= 0 && parent < document.Elements.Length)
                widescreen._overrides.Add(new Override(parent, x, y, width));
        }
        return widescreen;
    }

    /// <summary>
    /// The attribute's numeric value, or null when it is absent or zero.
    /// </summary>
    private static float? Stated(BgfElement element, uint id)
    {
        if (!element.TryGetAttribute(id, out BgfAttribute attribute))
            return null;

        // Any other value type reads as 0 and so counts as absent.
        float value = attribute.Type switch
        {
            BgfValueType.Int1 or BgfValueType.Int2 => attribute.AsInt(),
            BgfValueType.Float => attribute.AsFloat(),
            _ => 0f,
        };
        // Zero means "not stated", so an element can never be moved to 0.
        return value != 0f ? value : (float?)null;
    }

    /// <summary>
    /// Applies recorded Widescreen positions to a loaded tree, by engine
    /// ordinal. The tree is the one <see cref="Engine_UiSceneBuilder"/> builds
    /// from the same document. Returns the number of elements moved.
    /// </summary>
    public int Apply(Engine_UiSceneBuilder builder)
    {
        IReadOnlyList<Godot.Node3D> byOrdinal = builder.ByOrdinal;
        int applied = 0;
        foreach (Override item in _overrides)
        {
            // Ordinals past the built tree are skipped and are not counted in the result.
            if (item.ParentOrdinal >= byOrdinal.Count)
                continue;
            Godot.Node3D node = byOrdinal[item.ParentOrdinal];
            if (node is null)
                continue;

            builder.SetLivePosition(item.ParentOrdinal, item.X, item.Y);
            // Read after SetLivePosition, so writing it back below cannot restore an older origin
            // if that call moved the node.
            Transform3D transform = node.Transform;
            if (item.ScaleX is { } scaleX)
            {
                // The X axis is set along Y x Z with the given length; the other
                // two axes are left untouched.
                Basis basis = transform.Basis;
                Vector3 crossY = basis.Y.Cross(basis.Z);
                // If Y and Z are parallel or zero, the world X axis is used.
                Vector3 unit = crossY.LengthSquared() > 1e-6f ? crossY.Normalized() : new Vector3(1, 0, 0);
                // The X axis length becomes exactly the stated width, for example 13.4.
                basis.X = unit * scaleX;
                transform.Basis = basis;
            }
            node.Transform = transform;
            // Counted even when only the position was set.
            applied++;
        }
        return applied;
    }

    /// <summary>
    /// Fixes named vignette and screenshot pieces. Returns how many of the six were changed, and a
    /// report that is empty when none were.
    /// </summary>
    public static int ApplyNamedFixups(Godot.Node3D root, out string report)
    {
        int applied = 0;
        var missing = new List<string>();

        // Without TopLeftCorner no corner is touched, since the width is taken from it.
        Godot.Node3D frame = Find(root, "Layer.VignetteBorder.OpacityGroup.Component.OpacityModifier.TopLeftCorner");
        if (frame is not null)
        {
            Transform3D t = frame.Transform;
            // A TopLeftCorner X length of 0.6 gives 0.6 / 0.75 = 0.8 for all four corners.
            // TopLeftCorner itself is rescaled, so a second call grows it again, to 1.0667.
            float width = t.Basis.X.Length() / ScaleRatio;
            foreach (string piece in new[] { "TopLeftCorner", "TopRightCorner", "BottomRightCorner", "BottomLeftCorner" })
            {
                Godot.Node3D node = Find(root, "Layer.VignetteBorder.OpacityGroup.Component.OpacityModifier." + piece);
                if (node is null)
                {
                    missing.Add(piece);
                    continue;
                }
                SetScaleX(node, width);
                applied++;
            }
        }
        else
        {
            missing.Add("TopLeftCorner");
        }

        Godot.Node3D opacityGroup = Find(root, "Layer.VignetteBorder.OpacityGroup.Component");
        if (opacityGroup is not null)
        {
            opacityGroup.SetMeta("opacity", 1f);
            applied++;
        }
        else
        {
            missing.Add("Layer.VignetteBorder.OpacityGroup.Component");
        }

        Godot.Node3D screenshot = Find(root, "Layer.Screenshot");
        if (screenshot is not null)
        {
            SetScaleX(screenshot, ScreenshotScaleX);
            applied++;
        }
        else
        {
            missing.Add("Layer.Screenshot");
        }

        // Missing pieces go unreported when nothing at all was applied.
        report = applied == 0
            ? string.Empty
            : missing.Count == 0
                ? $"[ui-widescreen] applied {applied} named fixup(s)"
                : $"[ui-widescreen] applied {applied} named fixup(s); NOT FOUND: {string.Join(", ", missing)}";
        return applied;
    }

    private static Godot.Node3D Find(Godot.Node root, string path)
    {
        return Engine_UiTheme.FindByPath(root, path);
    }

    /// <summary>
    /// Sets only the X extent of a placement; see
    /// <see cref="Engine_UiBasisScale.SetX"/>.
    /// </summary>
    private static void SetScaleX(Godot.Node3D node, float scaleX)
    {
        Engine_UiBasisScale.SetX(node, scaleX);
    }

    /// <summary>
    /// Whether the window aspect reaches <see cref="WidescreenAspect"/>.
    /// </summary>
    public static bool IsWidescreen(Vector2 viewport)
    {
        // A zero height counts as not widescreen and avoids dividing by zero. 1920x1080 gives 1.78
        // and 16:10 gives 1.6, both widescreen; 3:2 gives 1.5, which is not.
        return viewport.Y > 0f && viewport.X / viewport.Y >= WidescreenAspect;
    }

    public string Describe()
    {
        return $"[ui-widescreen] {_overrides.Count} element(s) carry a wide layout";
    }
}
