namespace Peldelix.Titles.Fable3;

/// <summary>
/// The shaped contents of a Fable 3 screen page: heading, rows, selection,
/// caption, footer prompts and an optional query box.
/// </summary>
/// <param name="Title">The card's heading.</param>
/// <param name="Rows">The page's rows.</param>
/// <param name="Selected">The selected row, or <c>-1</c> for none.</param>
/// <param name="Description">The caption for the selected row, empty when the page has none.</param>
/// <param name="Prompts">The footer's prompt pills.</param>
/// <param name="Cursor">Whether the page shows a cursor.</param>
/// <param name="Query">The open query box, if any.</param>
public readonly record struct Fable3ScreenPage(
    string Title,
    System.Collections.Generic.IReadOnlyList<Fable3ScreenPage.Row> Rows,
    int Selected,
    string Description,
    System.Collections.Generic.IReadOnlyList<Fable3ScreenPage.Prompt> Prompts,
    bool Cursor,
    Fable3ScreenPage.QueryBox? Query = null)
{
    /// <summary>
    /// The closed page: no heading, rows, selection, prompts or cursor.
    /// </summary>
    public static readonly Fable3ScreenPage Closed = new(string.Empty, [], -1, string.Empty, [], false);

    /// <summary>
    /// A question shown over the page, with its own prompts.
    /// </summary>
    public sealed record QueryBox(
        string Title,
        string Text,
        System.Collections.Generic.IReadOnlyList<Prompt> Prompts);

    /// <param name="Name">The row's name.</param>
    /// <param name="Line">The formatted value line.</param>
    /// <param name="Ghosted">Whether the row is drawn dimmed.</param>
    /// <param name="Description">The row's own caption, empty on most rows.</param>
    public readonly record struct Row(
        string Name,
        string Line,
        bool Ghosted = false,
        string Description = "");

    /// <summary>
    /// A footer pill that pairs a button with its label. Both the page footer and a query box use
    /// this same type for their prompts.
    /// </summary>
    public readonly record struct Prompt(string Button, string Label);
}
