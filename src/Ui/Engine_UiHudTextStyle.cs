/*
 * Reads text size and optional colour metadata from a Godot mesh node and stores them as title or
 * body style, depending on whether its name contains "Title" or "Main".
 */
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// The text sizes and colours the game's HUD writes in, captured from its
/// title and main text nodes.
/// </summary>
public static class Engine_UiHudTextStyle
{
    private static readonly StringName TextColourName = "text_colour";
    private static readonly StringName TextSizeName = "text_size";

    public static int TitleSize { get; private set; } = 22;
    public static int BodySize { get; private set; } = 18;
    public static Color TitleColour { get; private set; } = new(1.0f, 0.8784314f, 0.5019608f);
    public static Color BodyColour { get; private set; } = Colors.White;
    public static bool Captured { get; private set; }

    public static void Capture(MeshInstance3D node)
    {
        // Freed nodes and nodes without text size metadata change nothing.
        if (!GodotObject.IsInstanceValid(node) || !node.HasMeta(TextSizeName)) return;
        string name = node.Name;
        int size = (int)node.GetMeta(TextSizeName);
        Color? colour = node.HasMeta(TextColourName) ? node.GetMeta(TextColourName).AsColor() : null;

        // A name containing both words counts as title, since title is checked first.
        if (name.Contains("Title", StringComparison.OrdinalIgnoreCase))
        {
            TitleSize = size;
            // A missing colour, or one with alpha 0.5 or less, keeps the earlier colour while the
            // size still updates.
            if (colour is { A: > 0.5f } c) TitleColour = c;
            Captured = true;
        }
        else if (name.Contains("Main", StringComparison.OrdinalIgnoreCase))
        {
            BodySize = size;
            if (colour is { A: > 0.5f } c) BodyColour = c;
            Captured = true;
        }
    }
}
