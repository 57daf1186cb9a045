/*
 * Fixed opaque text colours for menu items, titles, headings, body text and negative text, each
 * built from 0–255 channel values.
 */
using Godot;

namespace Peldelix.Ui;

public static class Engine_UiThemeText
{
    /// <summary>
    /// Each channel is divided by 255, so 96 becomes about 0.376 and 255 becomes 1.
    /// </summary>
    private static Color Rgba(int r, int g, int b, int a)
    {
        return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
    }

    public static readonly Color MenuItemDefault = Rgba(0, 0, 96, 255);

    public static readonly Color MenuItemFolder = Rgba(0, 0, 0, 255);

    public static readonly Color MenuItemEmphasised = Rgba(0, 32, 255, 255);

    public static readonly Color MenuItemGhosted = Rgba(48, 48, 48, 255);

    public static readonly Color MenuItemHighlighted = Rgba(64, 16, 0, 255);

    public static readonly Color PageTitle = Rgba(0, 0, 0, 255);

    public static readonly Color Subheading = Rgba(0, 0, 0, 255);

    public static readonly Color Normal = Rgba(0, 0, 0, 255);

    public static readonly Color Negative = Rgba(96, 0, 0, 255);
}
