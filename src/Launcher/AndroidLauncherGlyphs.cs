using System;
using Godot;

namespace Peldelix.Launcher;

/// <summary>
/// Draws cross and gear glyphs as button icons instead of font characters.
/// Coverage uses 4x4 supersampling: each pixel's alpha is the share of its 16 samples
/// that fall inside the shape.
///
/// Cross: two diagonal strokes clipped to a half-extent of 0.355.
/// Gear: ring from radius 0.13 to 0.45, solid to 0.31, with eight teeth beyond.
/// </summary>
public static class AndroidLauncherGlyphs
{
    public enum Glyph
    {
        Cross,
        Gear
    }

    /// <summary>
    /// Replaces the button text with the glyph icon, sized to the theme font and tinted
    /// with the button's font colors.
    /// </summary>
    public static void Apply(Button button, Glyph glyph)
    {
        button.Text = string.Empty;
        // Icons are at least 8 pixels wide.
        var size = Math.Max(8, button.GetThemeFontSize("font_size"));
        // A rebuild happens only when the font size changes the width.
        if (button.Icon is ImageTexture image && image.GetWidth() == size)
        {
            return;
        }
        var keys = Coverage(glyph, size);
        var pixels = new byte[size * size * 4];
        for (var index = 0; index < keys.Length; index++)
        {
            // White RGB with coverage as alpha, so the icon colour overrides tint it.
            pixels[index * 4] = pixels[index * 4 + 1] = pixels[index * 4 + 2] = 255;
            pixels[index * 4 + 3] = keys[index];
        }
        button.Icon = ImageTexture.CreateFromImage(Image.CreateFromData(
            size,
            size,
            false,
            Image.Format.Rgba8,
            pixels));
        button.IconAlignment = HorizontalAlignment.Center;
        foreach (var (icon, font) in new[]
        {
            ("icon_normal_color", "font_color"),
            ("icon_hover_color", "font_hover_color"),
            ("icon_pressed_color", "font_pressed_color"),
            ("icon_focus_color", "font_focus_color"),
            ("icon_hover_pressed_color", "font_hover_pressed_color"),
            ("icon_disabled_color", "font_disabled_color"),
        })
        {
            // The colours are copied as they are now; later font colour changes do not reach the
            // icon.
            button.AddThemeColorOverride(icon, button.GetThemeColor(font));
        }
    }

    public static byte[] Coverage(Glyph glyph, int size)
    {
        var pixels = new byte[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var hits = 0;
                for (var sy = 0; sy < 4; sy++)
                {
                    for (var sx = 0; sx < 4; sx++)
                    {
                        // Each sample is at the centre of a 4x4 subcell, with the image mapped to
                        // -0.5..0.5 around its centre. For size 16 and x = sx = 0, u = 0.125 / 16
                        // - 0.5 = -0.4921875.
                        var u = (x + (sx + 0.5f) / 4) / size - 0.5f;
                        var v = (y + (sy + 0.5f) / 4) / size - 0.5f;
                        if (glyph == Glyph.Cross ? InCross(u, v) : InGear(u, v))
                        {
                            hits++;
                        }
                    }
                }
                // 0 to 16 hits map to alpha 0 to 255; for example, 8 hits give 127.
                pixels[y * size + x] = (byte)(hits * 255 / 16);
            }
        }
        return pixels;
    }

    /// <summary>Two diagonal strokes; ±0.28 diagonal clamp makes Minkowski union 0.355 on axes.</summary>
    private static bool InCross(float u, float v)
    {
        if (Math.Abs(u) > 0.35500002f || Math.Abs(v) > 0.35500002f)
        {
            return false;
        }
        // This is the nearest point (a, a) on the u = v stroke, clamped to its ends. 0.28 + 0.075
        // = 0.355, so the box clip squares off the round caps.
        var a = Math.Clamp((u + v) * 0.5f, -0.28f, 0.28f);
        var b = Math.Clamp((u - v) * 0.5f, -0.28f, 0.28f);
        var first = MathF.Sqrt((u - a) * (u - a) + (v - a) * (v - a));
        var second = MathF.Sqrt((u - b) * (u - b) + (v + b) * (v + b));
        return MathF.Min(first, second) <= 0.075f;
    }

    /// <summary>Beyond the solid ring, teeth sit on whole angular bands and narrow by 35% towards the outer edge.</summary>
    private static bool InGear(float u, float v)
    {
        var radius = MathF.Sqrt(u * u + v * v);
        if (radius < 0.13f || radius > 0.45f)
        {
            return false;
        }
        if (radius <= 0.31f)
        {
            return true;
        }
        // The angle is in eighths of a turn, -4 to 4, so teeth are centred every 45 degrees.
        var band = MathF.Atan2(v, u) / (MathF.PI * 2) * 8;
        // Half-width is 0.21 band at radius 0.31, shrinking to 0.21 * 0.65 = 0.1365 at 0.45.
        var clearance = 0.21f * (1 - 0.35f * (radius - 0.31f) / 0.13999999f);
        return MathF.Abs(band - MathF.Round(band)) <= clearance;
    }
}
