namespace Peldelix.Titles.Fable2;

using System.Collections.Generic;
using Peldelix.Ui;
using Peldelix.Text;
using Peldelix.Host;

/// <summary>
/// Marks the world-map information pages a selection touches and supplies their up-to-date text.
/// </summary>
public static class Engine_UiWorldMapPage
{
    /// <summary>The key a region's information records start at; event code 41 is the mode they share.</summary>
    const int RegionKeyBase = 999;
    const int RegionInfoMode = 41;

    /// <summary>The lines <c>RegionInfoMode</c> reports.</summary>
    const string PageTitle = "Page1.Contents.PageTitle";
    const string Distance = "Text.DistanceAmount";
    const string Travel = "Text.TraveltimeAmount";
    const string Fine = "Text.FineAmount";
    const string Merchants = "Text.MerchantsList";
    const string Owned = "Text.OwnedAmount";
    const string Chests = "Text.ChestAmount";
    const string Digspots = "Text.DigspotAmount";
    const string Divespots = "Text.DivespotsSearchedAmount";
    const string Gargoyles = "Text.GargoylesDestroyedAmount";
    const string SilverKeys = "Text.SilverKeysFoundAmount";
    const string SilverKeysLabel = "Text.SilverKeysFound";
    const string GargoylesLabel = "Text.GargoylesDestroyed";
    const string GargoylesTag = "GUI_SCREEN_WORLD_MAP_REGIONS_INFO_PAGE_GARGOYLES_DESTROYED";
    const string SilverKeysTag = "GUI_SCREEN_WORLD_MAP_REGIONS_INFO_PAGE_SILVERKEYS_FOUND";
    const string SilverBooksTag = "GUI_SCREEN_WORLD_MAP_REGIONS_INFO_PAGE_SILVERBOOKS_FOUND";
    const string MysteryIsland = "MysteryIsland";

    /// <summary>The star meter, one slide per star held, and its five stars.</summary>
    const string StarRating = "Page1.Contents.Text.StarRating";
    const int StarSlides = 5;

    /// <summary>The event types of the other pages: quests, jobs, sales, family.</summary>
    const int QuestEventType = 42, JobEventType = 43, SalesEventType = 44, FamilyEventType = 45;

    /// <summary>
    /// The page a menu category shows for rows without a page of their own.
    /// </summary>
    private static string? CategoryPageOf(string rootName) => rootName switch
    {
        "Quests" => QuestsPage,
        "Jobs" => JobsPage,
        "Sales" => SalesPage,
        "Properties" => SalesPage,
        "Family" or "Families" => FamilyPage,
        _ => null,
    };
    const string QuestsPage = "Foreground.Book.Pages.QuestsPage";
    const string QuestTitle = "QuestsPage.Contents.PageTitle";
    const string QuestDescription = "QuestsPage.Contents.Description";
    const string JobTitle = "JobsPage.Contents.PageTitle";
    const string JobDescription = "JobsPage.Contents.Description";
    const string JobsPage = "Foreground.Book.Pages.JobsPage";
    const string SalesPage = "Foreground.Book.Pages.SalesPage";
    const string SaleAButton = "SalesPage.Contents.AButton";
    const string FamilyPage = "Foreground.Book.Pages.FamilyPage";
    const string RegionPage = "Foreground.Book.Pages.Page1";
    const string MapPage = "Foreground.Book.Pages.Page2";

    public static int RegionOf(Engine_UiExpandableMenu.Item? row)
    {
        if (row == null || row.EventType != RegionInfoMode) return -1;
        // The row's id is the region's record key, counted from RegionKeyBase.
        long region = ((uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF))) - RegionKeyBase;
        return region is >= 0 and < int.MaxValue ? (int)region : -1;
    }

    /// <summary>
    /// Which book pages show for this row: each event type owns its page, a row without one takes its
    /// category's, and every other page is hidden.
    /// </summary>
    public static IReadOnlyDictionary<string, bool> Active(Engine_UiExpandableMenu.Item? row)
    {
        var active = new Dictionary<string, bool>();
        // Every category page starts hidden. FriendsPage is never chosen below, so it stays
        // hidden.
        foreach (var pageName in CategoryPages) active[pageName] = false;
        // This climbs until its parent is a root, so it ends at the row's first-level ancestor, or
        // at the row itself when the row is that high.
        var category = row;
        while (category?.Parent?.Parent != null) category = category.Parent;
        active[RegionPage] = false;
        active[MapPage] = false;
        // No row, a branch with children, or event type 301 shows no page at all.
        if (row == null || row.Children.Count > 0 || row.EventType == 301) return active;
        string? page = row.EventType switch
        {
            QuestEventType => QuestsPage,
            JobEventType => JobsPage,
            SalesEventType => SalesPage,
            FamilyEventType => FamilyPage,
            RegionInfoMode => RegionPage,
            _ => null,
        };
        // A row's category is used only when the row sits below the category. An unknown category
        // name falls back to the region page.
        page ??= category != row && category != null ? CategoryPageOf(category.Name) ?? RegionPage : null;
        // The minimap, when shown, takes the region page's place.
        if (page == RegionPage && Engine_UiMinimapPage.Shown) page = MapPage;
        if (page != null) active[page] = true;
        // The A button shows only for real sale rows, not for Properties rows that borrow the
        // sales page.
        if (page == SalesPage) active[SaleAButton] = row.EventType == SalesEventType;
        if (page == JobsPage)
        {
            uint key = (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF));
            // The job key is built the same way as the other row ids.
            active["JobsPage.Contents.AButton"] = Engine_UiQuestPages.JobPromptShown(key);
        }
        return active;
    }

    private static readonly string[] CategoryPages =
    {
        "Foreground.Book.Pages.QuestsPage", "Foreground.Book.Pages.JobsPage",
        "Foreground.Book.Pages.SalesPage", "Foreground.Book.Pages.FamilyPage", "Foreground.Book.Pages.FriendsPage",
    };

    /// <summary>
    /// The slides a row sets: a job's star rating, and the region's star meter.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Slides(
        Peldelix.Ui.Engine_UiExpandableMenu.Item? row, Peldelix.Host.HostBridge.WorldMapRegion region)
    {
        // A job takes its rating from its quest log entry; the stars show only for ratings 1 to 5.
        var slides = new Dictionary<string, int>(2);
        if (row?.EventType == JobEventType)
        {
            uint item = (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF));
            foreach (var quest in Fable2Bridge.GetQuestLog())
            {
                if (quest.RecordId != item) continue;
                slides["JobsPage.Contents.StarRating"] = quest.Rating;
                // A rating outside 1 to 5 still sets the rating slide but leaves the stars unset.
                if (quest.Rating is < 1 or > 5) break;
                slides["JobsPage.Contents.Stars"] = quest.Rating;
                break;
            }
        }
        // The meter is set only when the region matches the row and holds a count of zero or more.
        if (!region.IsFor(RegionOf(row)) || region.Stars < 0) return slides;
        // The meter's slide is one past the stars held, capped at five.
        int slide = region.Stars > StarSlides ? StarSlides : region.Stars;
        slides[StarRating] = slide + 1;
        return slides;
    }

    /// <summary>
    /// The live text of the selected row's pages. Every line starts blank, so a row without its own
    /// text clears what the last one filled in.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Values(Peldelix.Ui.Engine_UiExpandableMenu.Item? row,
        Peldelix.Host.HostBridge.WorldMapRegion region, Engine_BabelDatabase? strings)
    {
        // Each line starts blank, so anything no filler below sets clears what the previous row
        // showed.
        var values = new Dictionary<string, string>(14)
        {
            [PageTitle] = string.Empty,
            [Distance] = string.Empty,
            [Travel] = string.Empty,
            [Fine] = string.Empty,
            [Merchants] = string.Empty,
            [Owned] = string.Empty,
            [Chests] = string.Empty,
            [Digspots] = string.Empty,
            [Divespots] = string.Empty,
            [Gargoyles] = string.Empty,
            [GargoylesLabel] = string.Empty,
            [SilverKeys] = string.Empty,
            [SilverKeysLabel] = string.Empty,
        };
        Engine_UiQuestPages.Blank(values);
        // A sale row fills the details of the first sale with its key.
        if (row is { EventType: SalesEventType })
            foreach (var sale in Fable2Bridge.GetSaleDetails())
            {
                // Only the first sale with this key is used.
                if (sale.NameKey == (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF)))
                {
                    Engine_UiQuestPages.FillSale(values, sale, strings);
                    break;
                }
            }
        // Quests and jobs fill their page from the quest log.
        if (row is { EventType: (QuestEventType or JobEventType) } quest)
        {
            uint item = (uint)((quest.IdHigh << 16) | (quest.IdLow & 0xFFFF));
            // The quest's stated label is preferred, with its name used when the label is null.
            Engine_UiQuestPages.Fill(values, item, quest.EventType == JobEventType,
                quest.StatedLabel ?? quest.Name, strings);
        }
        // Any row may name a property, whose page fills by that name.
        if (row is { } place)
            Engine_UiPropertySource.FillPage(values, place.Name, strings);
        // A family row fills the family page.
        if (row is { EventType: FamilyEventType } who)
            Engine_UiFamilyPage.Fill(values, (uint)((who.IdHigh << 16) | (who.IdLow & 0xFFFF)), strings);
        // When the region does not match the row, the region lines stay blank.
        if (!region.IsFor(RegionOf(row))) return values;
        // A region name missing from the string table, or mapping to empty text, is shown as the
        // raw name.
        values[PageTitle] = strings != null && strings.TryGetString(region.Name, out string title)
            && title.Length > 0 ? title : region.Name;
        values[Distance] = region.Distance;
        values[Travel] = region.Travel;
        values[Fine] = region.Fine;
        values[Merchants] = region.Merchants;
        values[Owned] = region.Owned;
        values[Chests] = region.Chests;
        values[Digspots] = region.Digspots;
        values[Divespots] = region.Divespots;
        // Gargoyles count only on the mystery island, named alone or with a prefix.
        bool baddies = string.Equals(region.Name, MysteryIsland, StringComparison.OrdinalIgnoreCase)
            || region.Name.EndsWith(MysteryIsland, StringComparison.OrdinalIgnoreCase);
        values[Gargoyles] = baddies ? region.Gargoyles : string.Empty;
        values[GargoylesLabel] = baddies ? Babel(strings, GargoylesTag) : string.Empty;
        // The mystery island counts silver books in place of silver keys.
        values[SilverKeys] = region.SilverKeys;
        values[SilverKeysLabel] = Babel(strings, baddies ? SilverBooksTag : SilverKeysTag);
        return values;
    }

    /// <summary>
    /// A missing or empty tag gives empty text, never the tag itself.
    /// </summary>
    private static string Babel(Engine_BabelDatabase? strings, string tag) =>
        strings != null && strings.TryGetString(tag, out string text) && text.Length > 0 ? text : string.Empty;

}
