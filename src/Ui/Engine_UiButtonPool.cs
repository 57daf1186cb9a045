using Godot;

namespace Peldelix.Ui;

/// <summary>
/// The Buttons pattern group of the pattern book, and the clip area of a screen's
/// expandable list.
/// </summary>
public static class Engine_UiButtonPool
{
    /// <summary>True when a Buttons group holds a Component child whose name starts
    /// with MenuItemButton.</summary>
    public static bool IsButtonPool(Node group)
    {
        foreach (var child in group.GetChildren())
        {
            // All three must hold: a 3D node, element_type metadata equal to Component, and a name
            // beginning with MenuItemButton, compared case-sensitively.
            if (child is Node3D && child.HasMeta("element_type")
                && (string)child.GetMeta("element_type") == "Component"
                && child.Name.ToString().StartsWith("MenuItemButton", System.StringComparison.Ordinal)) return true;
        }

        return false;
    }

    /// <summary>
    /// The rectangle of the expandable menu's mask node: its accumulated position
    /// with a 100 x 100 size scaled by the node, centred on that position. Null when
    /// the screen has no such node.
    /// </summary>
    public static Rect2? ListClip(Engine_UiScreen screen)
    {
        if (screen == null) return null;
        var group = Engine_ExpandableMenuItems.FindGroup(screen);
        // The ordinal indexes MaskByOrdinal, whose entry indexes Nodes. Either out of range,
        // including a negative entry, means no clip.
        if (group == null || group.Ordinal < 0 || group.Ordinal >= screen.MaskByOrdinal.Length) return null;
        var expand = screen.MaskByOrdinal[group.Ordinal];
        if (expand < 0 || expand >= screen.Nodes.Length) return null;
        var node = screen.Nodes[expand];
        var x = 0f;
        var y = 0f;
        // Sums positions only, ignoring parent scale and rotation. A node at (10, 5) under a
        // parent at (100, 50) lands at (110, 55).
        for (var walk = node; walk != null; walk = walk.Parent)
        {
            x += walk.PositionX;
            y += walk.PositionY;
        }
        // ScaleX 2 and ScaleY 1.5 give 200 by 150, so the rect starts 100 left of and 75 above the
        // position.
        var width = 100f * node.ScaleX;
        var height = 100f * node.ScaleY;
        return new Rect2(x - width / 2, y - height / 2, width, height);
    }

    public static Node3D FindButtonPool(Engine_UiTheme book)
    {
        foreach (var group in book.ArtSourceNodes("Buttons"))
        {
            if (IsButtonPool(group)) return group;
        }

        return null;
    }
}
