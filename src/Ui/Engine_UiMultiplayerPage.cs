namespace Peldelix.Ui;

/// <summary>
/// The launcher-owned frame when the single Multiplayer screen shows friends, requests, groups,
/// invites, games, network errors, and self.
/// </summary>
public static class Engine_UiMultiplayerPage
{
    /// <summary>The Multiplayer screen's number.</summary>
    public const uint ScreenId = 1014;

    /// <summary>The menu list the Multiplayer screen shows.</summary>
    public const string MenuName = "multiplayer-root";

    /// <summary>The Mods screen's number.</summary>
    public const uint ModsScreenId = 1015;

    /// <summary>
    /// The list a screen's mods state their options in — named, so a mod states rows for <i>this</i>
    /// screen the same way it does for any other menu.
    /// </summary>
    public const string ModsMenuName = "mods-root";

    /// <summary>The source name of the Multiplayer screen.</summary>
    public const string SourceName = "multiplayer";

    /// <summary>
    /// The Multiplayer screen draws into the book's expressions page nodes.
    /// </summary>
    private const string PageRoot = "Foreground.Book.Pages.ExpressionsPage";
    private const string Title = "ExpressionsPage.Title";
    private const string Description = "ExpressionsPage.Contents.Description";
    private const string Effects = "ExpressionsPage.Contents.Effects";
    private const string Icon = "ExpressionsPage.Contents.Icon";

    /// <summary>Whether a row is one of the Multiplayer screen's own: friends, requests, invites, games,
    /// placeholders, self, mods and groups.</summary>
    public static bool Owns(Engine_UiExpandableMenu.Item? row)
    {
        // The prefix checks are ordinal, so they are case-sensitive.
        return row != null && (row.Name.StartsWith("friend:", System.StringComparison.Ordinal)
            || row.Name.StartsWith("request:", System.StringComparison.Ordinal)
            || row.Name.StartsWith("invite:", System.StringComparison.Ordinal)
            || row.Name.StartsWith("game:", System.StringComparison.Ordinal)
            || row.Name.StartsWith("none:", System.StringComparison.Ordinal)
            || row.Name.StartsWith("self:", System.StringComparison.Ordinal)
            || row.Name.StartsWith("mod:", System.StringComparison.Ordinal)
            || Engine_UiNetworkSource.IsGroupName(row.Name));
    }

    /// <summary>The page's title and description for a row.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, string> Values(Engine_UiExpandableMenu.Item? row)
    {
        // The shared empty dictionary is returned for every null row.
        if (row == null) return NoValues;
        // This must be set before Said, Detail and ActionDetail run below, since the source
        // answers for the current row.
        Engine_UiNetworkSource.CurrentRow = row.Name; // the network source answers for the current row
        return new System.Collections.Generic.Dictionary<string, string>
        {
            [Title] = row.StatedLabel is { Length: > 0 } label ? label : row.TextTag is { Length: > 0 } tag and not "_no tag_" ? tag : row.Name,
            [Description] = Engine_UiNetworkSource.Said(row.Name) is { Length: > 0 } uttered ? uttered : Owns(row) ? Engine_UiNetworkSource.Detail(row.Name) : Engine_UiNetworkSource.ActionDetail(row.Name),
        };
    }

    /// <summary>No game page texture is active while the live stream renders.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, uint> Textures(Engine_UiExpandableMenu.Item? row)
    {
        return NoTextures;
    }

    /// <summary>Show this page without its effects and icon, and hide every other book page.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, bool> Active(Engine_UiExpandableMenu.Item? row)
    {
        // Every other book page is switched off on each call, so none stays visible from an
        // earlier screen.
        var active = new System.Collections.Generic.Dictionary<string, bool> { [PageRoot] = true, [Effects] = false, [Icon] = false };
        foreach (var page in OtherPages)
        {
            active[page] = false;
        }
        return active;
    }

    private static readonly string[] OtherPages =
    {
        "Foreground.Book.Pages.MoralityPage",
        "Foreground.Book.Pages.CompletedQuestsPage",
        "Foreground.Book.Pages.RenownPage",
        "Foreground.Book.Pages.AttractivenessPage",
        "Foreground.Book.Pages.StatsPage",
        "Foreground.Book.Pages.DogPage",
        "Foreground.Book.Pages.HelpPage",
    };
    private static readonly System.Collections.Generic.Dictionary<string, string> NoValues = new System.Collections.Generic.Dictionary<string, string>();
    private static readonly System.Collections.Generic.Dictionary<string, uint> NoTextures = new System.Collections.Generic.Dictionary<string, uint>();
    private static readonly System.Collections.Generic.Dictionary<string, bool> NoActive = new System.Collections.Generic.Dictionary<string, bool>();
}
