using System;

namespace Peldelix.Ui;

/// <summary>
/// Shortens a text to a pixel budget, keeping its quantity, best and exclamation marks
/// after the ellipsis.
/// </summary>
public static class Engine_UiTextTruncate
{
    public const string Ellipsis = "...";

    /// <summary>A quantity badge's open mark; the digits after it stay with it.</summary>
    public const string QuantityMark = " x";

    /// <summary>String table key of the "Best" label.</summary>
    public const string BestTag = $"GUI_SCREEN_INVENTORY_BEST";

    /// <summary>Inline image mark, budgeted as one line height.</summary>
    public const string Exclamation = "<exclamation.img>";

    /// <summary>The mark after a best name - the label, parenthesised.</summary>
    public static string BestMark(string best) => " <s2>(" + best + ")</s2>";

    /// <summary>The trim applied to a source that does not fit <paramref name="truncate"/>.</summary>
    public static string Apply(string source, int truncate, Func<string, int> measure,
        int averageCharWidth, int lineHeight, string? best)
    {
        // A text that fits, or a non-positive budget, comes back unchanged.
        if (truncate <= 0 || measure(source) <= truncate) return source;

        int budget = truncate - measure(Ellipsis);

        bool dev = best is not null;
        bool quantity = false, worn = false, replaceable = false;
        string mark = QuantityMark;

        // Only the first " x" is examined. Its digits up to the next space form the mark, so
        // "Potion x12" gives " x12", whose width leaves the budget and every copy of which leaves
        // the source.
        if (source.IndexOf(QuantityMark, StringComparison.Ordinal) is var at and >= 0)
        {
            quantity = true;
            int from = at + QuantityMark.Length;
            if (from < source.Length && source[from] != ' ')
            {
                int digits = from;
                while (digits < source.Length && source[digits] != ' ') digits++;
                mark = QuantityMark + source[from..digits];
                budget -= measure(mark);
                source = source.Replace(mark, string.Empty, StringComparison.Ordinal);
            }
        }

        // This applies only when a best label is known: "Best" gives " <s2>(Best)</s2>".
        string? traces = dev ? BestMark(best!) : null;
        if (traces is not null && source.Contains(traces, StringComparison.Ordinal))
        {
            worn = true;
            budget -= measure(traces);
            source = source.Replace(traces, string.Empty, StringComparison.Ordinal);
        }

        if (source.Contains(Exclamation, StringComparison.Ordinal))
        {
            replaceable = true;
            // The image is budgeted as one line height rather than measured.
            budget -= lineHeight;
            source = source.Replace(Exclamation, string.Empty, StringComparison.Ordinal);
        }

        // The first guess comes from the average width, at least one character: a 90-pixel budget
        // at 6 pixels each keeps 15.
        int keep = Math.Max(1, budget / Math.Max(1, averageCharWidth));
        var shrunk = Left(source, keep);
        int width = measure(shrunk);

        // Each pass adds at least one character while under budget; the step back after it drops
        // characters while over budget, down to one.
        while (width < budget && keep < source.Length)
        {
            keep += Math.Max(1, (budget - width) / Math.Max(1, averageCharWidth));
            shrunk = Left(source, keep);
            width = measure(shrunk);
        }

        keep = Math.Min(keep, source.Length);
        while (width > budget && keep > 1)
        {
            keep--;
            shrunk = Left(source, keep);
            width = measure(shrunk);
        }

        // Marks return in a fixed order (quantity, best, image) whatever their order in the
        // source.
        var result = shrunk + Ellipsis;
        if (quantity) result += mark;
        if (worn) result += traces;
        if (replaceable) result += Exclamation;
        return result;
    }

    private static string Left(string text, int count) => text[..Math.Min(count, text.Length)];
}
