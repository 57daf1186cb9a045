using Godot;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Matches the launcher design reference: worn-oak chrome framing an illuminated
/// parchment page. Parchment carries the reading surface (page, info tab panels, metadata
/// grids), oak carries the framing surfaces (scene-card track, menus, tooltips), and gold
/// carries hierarchy: the title wordmark, selected tabs, the Play border and text, and
/// thin panel rule lines. Keep these values in step with the design reference; the launcher's look is
/// part of its contract.
/// </summary>
public static class LauncherTokens
{
    // Display type size.
    public const int DisplaySize = 22;

    // Spacing scale (4pt base).
    public const int Sp1 = 4;
    /// <summary>
    /// Spacing steps are multiples of Sp1; the suffix is the multiplier, so Sp6 = 6 * 4 = 24.
    /// </summary>
    public const int Sp2 = 8;
    public const int Sp3 = 12;
    public const int Sp4 = 16;
    public const int Sp6 = 24;
    public const int Sp8 = 32;

    // Radii.
    public const int RadiusSm = 6;
    public const int RadiusMd = 10;
    public const int RadiusPill = 999;

    // Type roles.
    public const int InfoTitleSize = 20;
    public const int WordmarkSize = 18;
    public const int BodySize = 14;
    public const int CaptionSize = 12;

    // ── Oak: framing surfaces (scene-card track, menus, tooltips, cards) ────────

    public static readonly Color Oak = new("#1c1512");
    public static readonly Color OakRaised = new("#241d16");
    public static readonly Color OakDim = new("#2a221a");

    // ── Parchment: the reading surface (page, info tab panels, metadata grids) ──

    public static readonly Color Parchment = new("#e3d5ba");
    public static readonly Color ParchmentRaised = new("#ede2cb");
    public static readonly Color ParchmentLit = new("#f3e9d5");

    // ── Gold: hierarchy (wordmark, selected tabs, Play, rule lines, focus) ──────

    public static readonly Color Gold = new("#daa520");
    /// <summary>
    /// Gold must match the ":" colour in LauncherTitleScreen.UnifiedWordmark.
    /// </summary>
    public static readonly Color GoldBright = new("#e8c55a");

    // ── Text and rules ──────────────────────────────────────────────────────────

    public static readonly Color Walnut = new("#2b221b");
    public static readonly Color Sepia = new("#8c7b6b");
    /// <summary>
    /// Cream must match the wordmark's "FABLE" and "RETURN TO ALBION" colour.
    /// </summary>
    public static readonly Color Cream = new("#e8dcc2");

    // ── Status semantics ────────────────────────────────────────────────────────

    public static readonly Color Emerald = new("#276b44");
    public static readonly Color EmeraldLit = new("#2c7a4e");
    public static readonly Color WillCyan = new("#00e5ff");
    public static readonly Color Sunset = new("#e67e22");
    public static readonly Color Crimson = new("#900c3f");

    // ── Translucent glass ───────────────────────────────────────────────────────

    public static readonly Color ParchmentGlass = new(Parchment, 0.78f);
    public static readonly Color ParchmentGlassStrong = new(Parchment, 0.92f);
    public static readonly Color OakGlass = new(Oak, 0.62f);
    /// <summary>
    /// InkGlass and SlateGlass have no named base colour, so their RGBA is given directly.
    /// </summary>
    public static readonly Color InkGlass = new(0.10f, 0.08f, 0.05f, 0.72f);
    public static readonly Color SlateGlass = new(0.22f, 0.22f, 0.22f, 0.68f);

    // ── Ink on parchment (patch and changelog lines, over #e3d5ba) ──────────────
    // Gold-family lines are hard to read on parchment, so text on the page uses these
    // darker brown inks instead.
    public static readonly Color GoldInk = new("#6b5312");
    public static readonly Color SepiaInk = new("#5a4e3e");
}
