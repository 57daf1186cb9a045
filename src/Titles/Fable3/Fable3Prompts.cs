using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Lays out one of the screens' button captions: the A / B keycap drawn
/// with the words after it.
/// </summary>
/// <remarks>
/// The cap is sized from the word height it sits beside, and the words
/// follow a fixed gap from it.
/// </remarks>
public static class Fable3Prompts
{
    /// <summary>A cap's side as a share of the word height it sits beside.</summary>
    private const float CapScale = 1.15f;

    /// <summary>The fixed gap between a cap and its words, in screen units.</summary>
    private const float Gap = 8f;

    /// <summary>Feeds the key captions their fonts, unless they already have some.</summary>
    public static void UseFonts(Engine_UiFontLibrary fonts)
    {
        // The first library set wins; later calls never replace it.
        if (Engine_UiKeyGlyphs.Fonts == null)
        {
            Engine_UiKeyGlyphs.Fonts = fonts;
        }
    }

    /// <summary>How wide a caption of this word is at this size, cap and all.</summary>
    public static float Measure(UiFont font, string label, float scale) =>
        font.Font.LineHeight * CapScale * scale + Gap * scale
        + Engine_UiCanvasText.Measure(font, label) * scale;

    /// <summary>Draws a cap and its word, returning the caption's measure.</summary>
    public static float Draw(
        CanvasItem into,
        UiFont font,
        string button,
        string label,
        Vector2 origin,
        float scale,
        Color colour)
    {
        // At a line height of 20 and scale 1, the cap is 23 square. The words start 31 past the
        // origin, and the cap sits 1.5 above the line's top to centre on it.
        var lineHeight = font.Font.LineHeight * scale;
        var side = lineHeight * CapScale;
        var keycap = Engine_UiKeyGlyphs.KeycapFor(button);
        into.DrawTextureRect(
            keycap,
            new Rect2(origin + new Vector2(0f, (lineHeight - side) * 0.5f), new Vector2(side, side)),
            false);
        var words = origin.X + side + Gap * scale;
        Engine_UiCanvasText.DrawLine(into, font, label, new Vector2(words, origin.Y), scale, colour);
        // Returning Measure keeps the caller's spacing equal to what Measure predicts, so the two
        // formulas must stay in step with this layout.
        return Measure(font, label, scale);
    }
}
