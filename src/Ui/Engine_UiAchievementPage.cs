using System.Collections.Generic;
using Peldelix.Achievements;

namespace Peldelix.Ui;

/// <summary>
/// The Achievements screen: its rows (one per achievement the title declares) and the book page
/// a row shows, drawn into the same expressions page nodes as the Multiplayer screen.
/// </summary>
public static class Engine_UiAchievementPage
{
    /// <summary>The event type the screen's rows carry.</summary>
    public const int EventType = 150;

    private const string RowPrefix = "Achievement:";
    private const string PageRoot = "Foreground.Book.Pages.ExpressionsPage";
    private const string Title = "ExpressionsPage.Title";
    private const string Description = "ExpressionsPage.Contents.Description";
    private const string Effects = "ExpressionsPage.Contents.Effects";
    private const string Icon = "ExpressionsPage.Contents.Icon";

    /// <summary>One row per declared achievement, its id packed in the row's id.</summary>
    public static IReadOnlyList<Engine_UiMenuSources.Row> Rows(string? argument)
    {
        var rows = new List<Engine_UiMenuSources.Row>();
        foreach (AchievementDefinition definition in Engine_Achievements.Definitions)
        {
            rows.Add(new Engine_UiMenuSources.Row(
                Name: RowPrefix + definition.Id, Label: definition.Name, Icon: string.Empty,
                EventType: EventType, Id: definition.Id, Rating: Engine_UiExpandableMenu.EmptyRatingSlide,
                Committable: true, HostOnly: true));
        }
        return rows;
    }

    /// <summary>
    /// The page's title, description and figures: one achievement's for its row, the totals
    /// for any other.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Values(Engine_UiExpandableMenu.Item? row)
    {
        if (row == null) return NoValues;
        if (Of(row) is { } definition)
        {
            bool unlocked = Engine_Achievements.IsUnlocked(definition.Id);
            string when = unlocked && Engine_Achievements.UnlockedAt(definition.Id) is { } at
                ? $" — unlocked {at.ToLocalTime():d}" : unlocked ? " — unlocked" : string.Empty;
            return new Dictionary<string, string>
            {
                [Title] = definition.Name,
                [Description] = unlocked ? definition.UnlockedDescription : definition.LockedDescription,
                [Effects] = $"{definition.Gamerscore}G{when}",
            };
        }
        return new Dictionary<string, string>
        {
            [Title] = row.StatedLabel is { Length: > 0 } label ? label : row.Name,
            [Description] = $"{Engine_Achievements.UnlockedCount} of {Engine_Achievements.TotalCount} unlocked",
            [Effects] = $"{Engine_Achievements.UnlockedGamerscore} of {Engine_Achievements.TotalGamerscore}G",
        };
    }

    /// <summary>No game page texture stands for an achievement: their images are the title's own, not the game's.</summary>
    public static IReadOnlyDictionary<string, uint> Textures(Engine_UiExpandableMenu.Item? row) => NoTextures;

    /// <summary>Show this page with its figures and without its icon, and hide every other book page.</summary>
    public static IReadOnlyDictionary<string, bool> Active(Engine_UiExpandableMenu.Item? row)
    {
        var active = new Dictionary<string, bool> { [PageRoot] = true, [Effects] = true, [Icon] = false };
        foreach (var page in OtherPages)
        {
            active[page] = false;
        }
        return active;
    }

    /// <summary>The achievement a row stands for: its id is packed in the row's id halves.</summary>
    private static AchievementDefinition? Of(Engine_UiExpandableMenu.Item row)
        => row.IdLow >= 0 && row.EventType == EventType
            ? Engine_Achievements.Definition((uint)(row.IdHigh & 0xFFFF) << 16 | (uint)(row.IdLow & 0xFFFF))
            : null;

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
    private static readonly Dictionary<string, string> NoValues = new();
    private static readonly Dictionary<string, uint> NoTextures = new();
}
