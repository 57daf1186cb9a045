using System.Collections.Generic;

namespace Peldelix.Ui;
/// <summary>
/// The host box's text page: the title and the question of the box that is up, and the
/// accept and cancel commands its buttons carry.
/// </summary>
public static class Engine_UiHostBoxPage
{
    public const uint ScreenId = 1016u;
    public const string MenuName = "hostbox-root";
    public const string AcceptCommand = "HostBox:accept";
    public const string CancelCommand = "HostBox:cancel";

    /// Title and question resolve from the box that is up; with no question the page
    /// gets no values.
    private const string Title = "ExpressionsPage.Title";
    private const string Description = "ExpressionsPage.Contents.Description";
    private static readonly Dictionary<string, string> NoValues = new();

    /// <summary>
    /// The row is not read. Without a question, the shared empty dictionary is returned, and
    /// callers see it only as read-only. A missing title becomes an empty string.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Values(Engine_UiExpandableMenu.Item row)
        => Engine_UiHostBoxes.Question is { } question
            ? new Dictionary<string, string>
                {
                    [Title] = Engine_UiHostBoxes.PageTitle ?? string.Empty,
                    [Description] = question,
                }
            : NoValues;

    /// The page's flags, taken from the multiplayer page.
    public static IReadOnlyDictionary<string, bool> Active(Engine_UiExpandableMenu.Item row) => Engine_UiMultiplayerPage.Active(row);
}
