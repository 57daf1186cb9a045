namespace Peldelix.Ui;

/// <summary>
/// The arithmetic that fits a window box to its question, and the placement rule it leaves
/// behind: the paper grows with the text up to a cap, and what does not fit scrolls.
/// </summary>
public static class Engine_UiHostBoxLayout
{
    /// Half of the 51.2 local units of edge kept around one paper height.
    public const float CornerLocal = 25.6f;

    /// The clearance kept between the paper and each canvas edge, in canvas pixels.
    public const float Margin = 20f;

    /// The clearance above the button row and below a prompt's top edge, in canvas pixels.
    public const float PromptGap = 8f;

    /// The highest a paper may stand before its top edge crosses the canvas's own.
    public static float MaxPaper(float canvasHeight, float centreY)
        => canvasHeight - Margin * 2f - 2f * Godot.Mathf.Abs(centreY);

    /// <summary>
    /// The paper is the authored height grown to the text — capped at the canvas — and the
    /// text window is the part of it the text may stand in, under <c>topPad</c> above the
    /// first line and <c>belowText</c> under it. <see cref="Fit.ScrollRange"/> is what stays
    /// below that: zero when the text fits.
    /// </summary>
    public static Fit For(float textHeight, float authoredPaper, float maxPaper,
        float topPad, float belowText)
    {
        // Example: topPad 40 and belowText 60 give fixedTerms 100, the paper height the text
        // window is measured inside.
        float fixedTerms = topPad + belowText;
        // The cap is never below fixedTerms + 1, so the window stays at least one pixel even on a
        // canvas too short for the pads: maxPaper 80 with fixedTerms 100 gives cap 101 and window
        // 1.
        float cap = Godot.Mathf.Max(maxPaper, fixedTerms + 1f);
        // The paper grows with the text but never shrinks below the authored height unless the cap
        // forces it. Example: text 300, fixedTerms 100, authored 250, cap 350 gives paper 350,
        // window 250 and scroll 50.
        float paper = Godot.Mathf.Clamp(textHeight + fixedTerms,
            Godot.Mathf.Min(authoredPaper, cap), cap);
        float window = paper - fixedTerms;
        return new Fit(paper, window, Godot.Mathf.Max(0f, textHeight - window));
    }

    /// <summary>
    /// The fitted paper height, the text window inside it, and how far the text scrolls.
    /// </summary>
    public readonly record struct Fit(float PaperHeight, float TextWindow, float ScrollRange)
    {
        /// <summary>
        /// A half-pixel threshold keeps rounding leftovers from switching scrolling on.
        /// </summary>
        public bool Scrolls => ScrollRange > 0.5f;
    }

    /// <summary>
    /// A paper's middle in paper-local units: its height in local units less the edge kept
    /// around it; zero for a non-positive scale.
    /// </summary>
    public static float MiddleLocal(float paperHeight, float unitsPerLocal)
        => unitsPerLocal > 0f
            ? Godot.Mathf.Max(0f, paperHeight / unitsPerLocal - CornerLocal * 2f)
            : 0f;

    /// The top of the text window: <paramref name="topPad"/> under the paper's top edge.
    public static float WindowTop(Fit fit, float centreY, float topPad)
        => centreY + fit.PaperHeight * 0.5f - topPad;

    /// <summary>
    /// The text window hangs down from its top by its fitted height.
    /// </summary>
    public static float WindowBottom(Fit fit, float centreY, float topPad)
        => WindowTop(fit, centreY, topPad) - fit.TextWindow;

    /// How far a prompt's block must be moved for the paper's growth over its authored height.
    public static float PromptShift(Fit fit, float authoredPaper) => -(fit.PaperHeight - authoredPaper) * 0.5f;
}
