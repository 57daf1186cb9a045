/*
 * Maps an asset path to button glyph art. A path containing the buttons folder gets its button
 * from the folder name and its layer from the file name's suffix. A path starting with the
 * controller folder gets LS or RS from its file name. Any other path, or any unknown folder or
 * suffix, yields null.
 */
using System.IO;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Fable's button glyphs: the button art under <c>/hudassests/version4/buttons/&lt;folder>/</c>, plus
/// the left/right thumbstick art under <c>art/gui_memmount/controller/</c>, resolved through the
/// shared glyph pipeline.
/// </summary>
public static class Fable3Glyphs
{
    private const string Buttons = "/hudassests/version4/buttons/";
    private const string MountedController = "art/gui_memmount/controller/";

    public static Engine_UiKeyGlyphs.GlyphArt? ArtFor(string path)
    {
        int at = path.IndexOf(Buttons, System.StringComparison.Ordinal);
        if (at >= 0)
        {
            string rest = path[(at + Buttons.Length)..];
            int slash = rest.IndexOf('/');
            // A slash at 0 (empty folder name) or no slash (file directly in the buttons folder)
            // rejects the path, as does an unmapped folder.
            if (slash <= 0 || ButtonOf(rest[..slash]) is not { } button) return null;
            string stem = Path.GetFileNameWithoutExtension(rest);
            if (stem.EndsWith("_24x24", System.StringComparison.Ordinal)) stem = stem[..^"_24x24".Length];
            // The suffix is everything after the first underscore, so
            // "a_complete_pressed_24x24.png" gives stem "a_complete_pressed" and suffix
            // "complete_pressed". A stem without an underscore is matched whole.
            string suffix = stem.Contains('_') ? stem[(stem.IndexOf('_') + 1)..] : stem;
            return suffix switch
            {
                // The complete art is drawn in front of the base.
                "complete" or "complete_pressed" => new(button, Engine_UiKeyGlyphs.GlyphLayer.Whole),
                "orb" => new(button, Engine_UiKeyGlyphs.GlyphLayer.Whole),
                "rim" or "text" or "orbt" or "back" or "textb" or "stick" or "start" or "trigger"
                    => new(button, Engine_UiKeyGlyphs.GlyphLayer.Overlay),
                _ => null
            };
        }

        if (path.StartsWith(MountedController, System.StringComparison.Ordinal))
        {
            string mount = Path.GetFileNameWithoutExtension(path);
            // Only the file name's prefix counts, so any "left…" file maps to LS.
            string? stick = mount.StartsWith("left", System.StringComparison.Ordinal) ? "LS"
                : mount.StartsWith("right", System.StringComparison.Ordinal) ? "RS" : null;
            return stick is null ? null : new(stick, Engine_UiKeyGlyphs.GlyphLayer.Whole);
        }

        return null;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "A" or "LeftButton" map to null.
    /// </summary>
    private static string? ButtonOf(string folder) => folder switch
    {
        "a" => "A",
        "b" => "B",
        "x" => "X",
        "y" => "Y",
        "back" => "Back",
        "start" => "Start",
        "dpad" => "DPad",
        "leftbutton" => "LB",
        "rightbutton" => "RB",
        "lefttrigger" => "LT",
        "righttrigger" => "RT",
        "leftstick" => "LS",
        "rightstick" => "RS",
        _ => null
    };
}
