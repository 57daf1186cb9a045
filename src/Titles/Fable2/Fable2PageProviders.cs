/*
 * Supplies the content of each book-style menu page: nested provider classes answer the generic
 * page's queries (text values, textures, active flags, opacities, positions, slides, tints,
 * rotations) for one page name, working from an Engine_UiPageContext plus static state set on this
 * class from outside. Register binds one provider instance to each page-name constant. Shared
 * helpers turn the current BookPage index into per-page active flags, choose between the screen
 * template's page list and a fallback list, and compute star-rating widgets. BookPage, Widgets and
 * the Coop* properties are read on every query, so callers must set them before the page is drawn.
 * Apart from that, the only provider state is the logbook orb and the world map's last trace line
 * and estate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Core;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The content of each Fable 2 menu page — what it says, what widgets it
/// shows, and where they stand. Handed to the generic page.
///
/// Each page in the book is its own element, opened on the row the player
/// picked. Registered on the stock page names by <see cref="Register"/>.
/// </summary>
public static class Fable2PageProviders
{
    // One name per page the book can show, so each page is named from a single place.
    public const string Abilities = "abilities";
    public const string Logbook = "logbook";
    public const string Crime = "crime";
    public const string WorldMap = "worldmap";
    public const string Options = "options";
    public const string ItemBook = "item-book";
    public const string Achievements = "achievements";
    public const string RealEstate = "realestate";
    public const string QuestBox = "questbox";
    public const string QueryCard = "querycard";
    public const string InfoCard = "infocard";
    public const string Multiplayer = "multiplayer";
    public const string Coop = "coop";
    public const string MiniGame = "minigame";

    // Items, shops, gifts, furniture and decoration open through the same item
    // book — ScreenId is how it tells them apart.
    private const uint ShopScreenId = 22;
    /// <summary>
    /// Each of these ids is compared with page.ScreenId in ItemBookProvider. A screen id that
    /// matches none of them takes the plain Engine_UiItemPage path in every method there.
    /// </summary>
    private const uint ItemsScreenId = 15;
    private const uint GiftScreenId = 25;
    private const uint FurnitureScreenId = 26;
    private const uint DecorationScreenId = 27;
    // A gift row that hands out gold rather than an item.
    private const int GiftGoldEventType = 7;
    // The combined row id of a decoration that is already placed.
    private const uint DecorationPlacedId = 268435455;
    // The page-button layout furniture and decoration rows show.
    private const int DecorationButtonsSlide = 10;
    // The shop page that carries the stat widgets.
    private const int ShopStatsPage = 1;
    /// <summary>
    /// Rows of these two event types take their star count from Engine_UiItemPage.ShopRating in
    /// ShopStarSlides. Every other shop row uses its own RatingSlide.
    /// </summary>
    private const int ShopBuyEventType = 30;
    private const int ShopSellEventType = 31;

    /// <summary>
    /// Equipment swaps the model hider for the type-specific pane (see HiderOf and HideSlideOf). It
    /// also adds the footer slide, and on rows that are not cover rows it adds the footer opacity
    /// wildcard.
    /// </summary>
    private const uint EquipmentScreenId = 16;

    // Title rows draw no page.
    private const int TitleRowEventType = 301;
    // Item ratings run 1..10, two slides to a star.
    private const int RatingSlides = 10;

    // Reused by most pages, which all lay out their own namespace the same way:
    // left page, right page.
    private static readonly string[] RealEstatePageElements =
    {
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2",
    };

    /// <summary>
    /// The item book uses these pages for every screen except the shop. Furniture and decoration
    /// also use them to set PageButtons slides on both pages.
    /// </summary>
    private static readonly string[] BookPageElements =
    {
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2",
    };

    /// <summary>
    /// This is the fallback used when the screen template names no pages. The index order matches
    /// PageIndexOf and OptionWidgets: Game, Controls, Video, Audio.
    /// </summary>
    private static readonly string[] OptionsPageElements =
    {
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2",
        "Foreground.Book.Pages.Page3",
        "Foreground.Book.Pages.Page4",
    };

    /// <summary>
    /// These are fallback pages, indexed by CrimeProvider.Active in the order PayFine,
    /// ResistArrest, CommunityService.
    /// </summary>
    private static readonly string[] CrimePageElements =
    {
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2",
        "Foreground.Book.Pages.Page3",
    };

    /// <summary>
    /// The shop's three pages. Index ShopStatsPage (1) names Page2, where the stat widgets are
    /// switched on and placed.
    /// </summary>
    private static readonly string[] ShopPageElements =
    {
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2",
        "Foreground.Book.Pages.Page3",
    };

    // The shop's front cover and pages each draw their own star widget; all of
    // them get the same star count.
    private static readonly string[] ShopStarRatings =
    {
        "FrontPage.Contents.StarRating",
        "Page1.Contents.StarRating",
        "Page2.Contents.StarRating",
        "Page3.Contents.StarRating",
    };

    // The Ability Menu's pages; Page4 is the blade page.
    private static readonly string[] AbilityPageElements =
    {
        "Foreground.Book.Pages.Page1",
        "Foreground.Book.Pages.Page2",
        "Foreground.Book.Pages.Page4",
    };

    /// <summary>
    /// Source of the mini-game title, button label and rows. While it is null, MiniGameProvider
    /// returns the empty value and slide sets instead of reading rows.
    /// </summary>
    public static Engine_UiGuiWidgets? Widgets { get; set; }

    // Whether Player Two is playing their own hero, whether one is available,
    // whether Player Two has been accepted, and whether Player Two is remote.
    public static bool CoopOwnHero { get; set; }
    public static bool CoopHeroAvailable { get; set; }
    public static bool CoopPlayerTwoAccepted { get; set; }
    public static bool CoopRemotePlayerTwo { get; set; }

    // The page of the book currently shown.
    public static int BookPage { get; set; }

    // The status line under each player's name.
    public static string CoopPlayerOneStatus { get; set; } = string.Empty;
    public static string CoopPlayerTwoStatus { get; set; } = string.Empty;
    // The players' names.
    public static string CoopPlayerOneName { get; set; } = string.Empty;
    public static string CoopPlayerTwoName { get; set; } = string.Empty;

    /// <summary>
    /// Binds each page-name constant to one new provider instance. Fields a provider keeps, such as
    /// the logbook orb or the world map's last trace line, are therefore shared by every query made
    /// on that page name.
    /// </summary>
    public static void Register()
    {
        Engine_UiPageProviders.RegisterShipped(Abilities, new AbilitiesProvider());
        Engine_UiPageProviders.RegisterShipped(Logbook, new LogbookProvider());
        Engine_UiPageProviders.RegisterShipped(Crime, new CrimeProvider());
        Engine_UiPageProviders.RegisterShipped(WorldMap, new WorldMapProvider());
        Engine_UiPageProviders.RegisterShipped(Options, new OptionsProvider());
        Engine_UiPageProviders.RegisterShipped(ItemBook, new ItemBookProvider());
        Engine_UiPageProviders.RegisterShipped(Achievements, new AchievementsProvider());
        Engine_UiPageProviders.RegisterShipped(RealEstate, new RealEstateProvider());
        Engine_UiPageProviders.RegisterShipped(QuestBox, new QuestBoxProvider());
        Engine_UiPageProviders.RegisterShipped(QueryCard, new QueryCardProvider());
        Engine_UiPageProviders.RegisterShipped(InfoCard, new InfoCardProvider());
        Engine_UiPageProviders.RegisterShipped(Multiplayer, new MultiplayerProvider());
        Engine_UiPageProviders.RegisterShipped(Coop, new CoopProvider());
        Engine_UiPageProviders.RegisterShipped(MiniGame, new MiniGameProvider());
    }

    // Shows only the given page — and none while the row has children, is a
    // title row, or is of type 23.
    private static Dictionary<string, bool> BookPages(int page, Engine_UiExpandableMenu.Item? row, params string[] pages)
    {
        // A covering row hides every page. For example, page 1 with a title row gives false for
        // both Page1 and Page2. A null row never covers, which is how BookPagesByOpacity leaves
        // the choice to the index alone.
        var covered = row is not null &&
            (row.Children is { Count: > 0 } || row.EventType == TitleRowEventType || row.EventType == 23);
        var active = new Dictionary<string, bool>(pages.Length);
        for (var i = 0; i < pages.Length; i++)
        {
            // Only index page is true. Example: page 2 over three pages gives Page1 false, Page2
            // false, Page3 true. An out-of-range page, whether negative or at least pages.Length,
            // leaves every page false instead of throwing.
            active[pages[i]] = !covered && i == page;
        }
        return active;
    }

    /// <summary>
    /// Passes no row, so children, title rows and type 23 never hide a page here; only the index
    /// decides.
    /// </summary>
    private static Dictionary<string, bool> BookPagesByOpacity(int page, params string[] pages) =>
        BookPages(page, null, pages);

    // The screen template's own pages, when it names any.
    private static string[] PagesOf(in Engine_UiPageContext page, string[] fallback)
    {
        // Looks up the screen template by the context's ScreenId. A null template, or one whose
        // page list is empty, gives the fallback array instead.
        var template = Engine_UiTemplates.Screen(page.ScreenId);
        return template?.Pages is { Count: > 0 } pages ? pages.ToArray() : fallback;
    }

    private static void AddItemStars(Dictionary<string, bool> active, Engine_UiExpandableMenu.Item? row)
    {
        // A missing row or a rating outside 1..10 turns both the lit and unlit widget of every
        // star off, so no stars show at all rather than five empty ones.
        if (row is null || row.RatingSlide < 1 || row.RatingSlide > RatingSlides)
        {
            for (var star = 1; star <= 5; star++)
            {
                active[$"StarRating.staron.staron{star}"] = false;
                active[$"StarRating.staroff.staroff{star}"] = false;
            }
            return;
        }
        // Two slides make one star, rounded up. RatingSlide 1 or 2 gives 1 star, 7 gives (7+1)/2 =
        // 4, and 10 gives 5. The clamp keeps the result within 1..5.
        var lit = Math.Clamp((row.RatingSlide + 1) / 2, 1, 5);
        for (var star = 1; star <= 5; star++)
        {
            // Each of the five positions shows exactly one of its on and off widgets. With lit =
            // 4, stars 1 to 4 show on and star 5 shows off.
            active[$"StarRating.staron.staron{star}"] = star <= lit;
            active[$"StarRating.staroff.staroff{star}"] = star > lit;
        }
    }

    // Buy and sell rows rate from the shop; every other row from its own rating.
    private static IReadOnlyDictionary<string, int> ShopStarSlides(Engine_UiExpandableMenu.Item? row, Engine_BabelDatabase? strings)
    {
        int stars;
        // A null row makes the nullable EventType pattern fail, so it reaches the else branch,
        // which returns NoSlides.
        if (row?.EventType is ShopBuyEventType or ShopSellEventType)
        {
            // Row cannot be null here, because the pattern above only matches a non-null row.
            stars = Engine_UiItemPage.ShopRating(row!, strings);
            // A shop rating outside 1..5 sets no star slides at all; it is not clamped.
            if (stars < 1 || stars > 5)
            {
                return Engine_UiPageProviders.NoSlides;
            }
        }
        else
        {
            if (row is null || row.RatingSlide < 1 || row.RatingSlide > RatingSlides)
            {
                return Engine_UiPageProviders.NoSlides;
            }
            // Uses the same rounding as AddItemStars: for example, RatingSlide 5 gives 3 stars.
            stars = Math.Clamp((row.RatingSlide + 1) / 2, 1, 5);
        }
        var slides = new Dictionary<string, int>(ShopStarRatings.Length);
        foreach (var element in ShopStarRatings)
        {
            // The cover and all three pages get the same count; stars 3 writes 3 to all four keys.
            // ItemBookProvider.Slides later drops the cover's key when a shop front-page state
            // exists.
            slides[element] = stars;
        }
        return slides;
    }

    /// <summary>
    /// Coop profile-selection page. Its own text, opacities and active flags come from the static
    /// Coop* properties. Engine_UiCoopPage.State supplies more, merged so that this class's text
    /// and opacities win, while its active flags can only be narrowed by that state.
    /// </summary>
    private sealed class CoopProvider : Engine_UiPageProvider
    {
        // The left page's selectors, hidden while the coop pages show.
        private const string Sliders = "Foreground.LeftPage.Sliders";
        // How far Player Two's frame group shifts right, before scaling.
        private const float RightFrameShift = 3.2999878f;

        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page)
        {
            // The ordinal comparer makes element paths match exactly, character by character.
            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                // Fallbacks while no player name is known.
                ["Foreground.LeftPage.ProfileSelector.gamertag.gamertag"] =
                    CoopPlayerOneName.Length != 0 ? CoopPlayerOneName : "Player 1",
                ["Foreground.RightPage.ProfileSelector.gamertag.gamertag"] =
                    CoopPlayerTwoName.Length != 0 ? CoopPlayerTwoName : "Player 2",
                // Player Two either plays their own hero or loads one.
                ["Foreground.RightPage.ProfileSelector.Buttons.Title2"] = CoopOwnHero ? "Use Henchman" : "Load Hero",
                ["Foreground.LeftPage.ProfileSelector.gamertag.reputation"] = CoopPlayerOneStatus,
                ["Foreground.RightPage.ProfileSelector.gamertag.reputation"] = CoopPlayerTwoStatus,
            };
            // A remote Player Two selects a save.
            if (CoopRemotePlayerTwo)
            {
                // Set before the coop state is merged, so the TryAdd loop below cannot replace
                // this label.
                values["Foreground.RightPage.buttons.LoadGroup.LoadText"] = "Select Save";
            }
            // TryAdd keeps every key already set above, so the coop state only adds elements this
            // method did not name.
            foreach (var (element, value) in Coop(in page).Values)
            {
                values.TryAdd(element, value);
            }
            return values;
        }

        /// <summary>
        /// Rebuilt on every call from the current Player Two name and remote flag. Values, Slides,
        /// Opacities and Active each ask for a fresh state, so nothing is cached between them.
        /// </summary>
        private static Engine_UiCoopPage.Statements Coop(in Engine_UiPageContext page) =>
            Engine_UiCoopPage.State(page.Strings, CoopPlayerTwoName, CoopRemotePlayerTwo);

        public IReadOnlyDictionary<string, int> Slides(in Engine_UiPageContext page)
        {
            // Slides come only from the coop state; this page adds none of its own.
            var widgets = Coop(in page);
            return widgets.Slides;
        }

        // The page's own opacities win; the coop page state fills in the rest.
        public IReadOnlyDictionary<string, float> Opacities(in Engine_UiPageContext page)
        {
            // A fresh dictionary is built on each call, because the LoadGroup opacity depends on
            // CoopPlayerTwoAccepted at the time of the call.
            var opacities = OwnOpacities();
            foreach (var (element, value) in Coop(in page).Opacities)
            {
                opacities.TryAdd(element, value);
            }
            return opacities;
        }

        private static Dictionary<string, float> OwnOpacities() => new(StringComparer.Ordinal)
        {
            // Both players' cards fully shown.
            ["Foreground.LeftPage.ProfileSelector.gamertag"] = 1,
            ["Foreground.LeftPage.ProfileSelector.gamertag.gamertag"] = 1,
            ["Foreground.RightPage.ProfileSelector.gamertag"] = 1,
            ["Foreground.RightPage.ProfileSelector.gamertag.gamertag"] = 1,
            ["Foreground.RightPage.ProfileSelector"] = 1,
            ["Foreground.RightPage.ProfileSelector.Buttons"] = 1,
            ["Foreground.RightPage.ProfileSelector.Buttons.*"] = 1,
            ["Foreground.LeftPage.ProfileSelector"] = 1,
            ["Foreground.LeftPage.ProfileSelector.gamertag.reputation"] = 1,
            ["Foreground.RightPage.ProfileSelector.gamertag.reputation"] = 1,
            // The selectors' children faded out.
            [Sliders + ".*"] = 0,
            // Player Two's load group dims once Player Two is accepted.
            ["Foreground.RightPage.buttons.LoadGroup"] = CoopPlayerTwoAccepted ? 0.5f : 1f,
            ["Foreground.RightPage.buttons.LoadGroup.*"] = 1,
        };

        /// <summary>
        /// As with the NaN opacity in ItemBookProvider, a NaN component marks an axis this page
        /// does not set.
        /// </summary>
        public IReadOnlyDictionary<string, Vector3> Positions(in Engine_UiPageContext page) =>
            new Dictionary<string, Vector3>(StringComparer.Ordinal)
            {
                // The hero choice buttons along the bottom of Player Two's card.
                ["Foreground.RightPage.ProfileSelector.Buttons.Title2"] = new(272f, -688f, float.NaN),
                ["Foreground.RightPage.ProfileSelector.Buttons.icon_button_x"] = new(306f, -688f, float.NaN),
                // The cancel and accept groups up to the row position.
                ["Foreground.RightPage.buttons.CancelGroup"] = new(float.NaN, -36.5f, float.NaN),
                ["Foreground.RightPage.buttons.AcceptGroup"] = new(float.NaN, -36.5f, float.NaN),
                ["Foreground.RightFrame2.Group"] =
                    new(263f + MathF.Max(0f, RightFrameShift) / 1.04f, float.NaN, float.NaN),
            };

        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page)
        {
            var active = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var side in new[] { "LeftPage", "RightPage" })
            {
                // The profile card's score, star and picture widgets are unused here.
                active[$"Foreground.{side}.ProfileSelector.gamertag.reputation"] = false;
                // The reputation flags just set to false are replaced further down by whether a
                // status exists. The other four widgets stay off.
                active[$"Foreground.{side}.ProfileSelector.gamertag.gamerscore"] = false;
                active[$"Foreground.{side}.ProfileSelector.gamertag.star"] = false;
                active[$"Foreground.{side}.ProfileSelector.gamertag.score"] = false;
                active[$"Foreground.{side}.ProfileSelector.gamertag.gamerpic"] = false;
            }
            // The selectors are hidden while the coop pages show.
            active[Sliders] = false;
            active["Foreground.LeftPage.PlayerArrowLabels"] = false;
            // Player One's card offers no hero choice.
            active["Foreground.LeftPage.ProfileSelector.Buttons.Title2"] = false;
            active["Foreground.LeftPage.ProfileSelector.Buttons.icon_button_x2"] = false;
            active["Foreground.RightPage.ProfileSelector.Buttons.Title"] = false;
            active["Foreground.RightPage.ProfileSelector.Buttons.icon_button_y"] = false;
            // Player Two's hero choice only while a hero is available.
            active["Foreground.RightPage.ProfileSelector.Buttons"] = true;
            active["Foreground.RightPage.ProfileSelector.Buttons.Title2"] = CoopHeroAvailable;
            active["Foreground.RightPage.ProfileSelector.Buttons.icon_button_x"] = CoopHeroAvailable;
            // The status lines only when there is a status to show.
            active["Foreground.LeftPage.ProfileSelector.gamertag.reputation"] =
                CoopPlayerOneStatus.Length != 0;
            active["Foreground.RightPage.ProfileSelector.gamertag.reputation"] =
                CoopPlayerTwoStatus.Length != 0;
            // The load group stays drawn; the pickbox goes once Player Two plays
            // their own hero.
            active["Foreground.RightPage.buttons.LoadGroup"] = true;
            active["Foreground.RightPage.Pickbox"] = !CoopOwnHero;
            // The coop page state can only hide what this page shows.
            foreach (var (element, value) in Coop(in page).Active)
            {
                // An element the state turns off always goes off. One the state turns on stays on
                // only if this method set it true or left it unset. Example: the Pickbox set false
                // here with the state saying true gives false; an unset element with the state
                // saying true gives true.
                active[element] = value && (!active.TryGetValue(element, out var own) || own);
            }
            // Written after the merge, so the coop state can never turn loadgame back on.
            active["loadgame"] = false;
            return active;
        }
    }

    /// <summary>
    /// Values, textures and slides come from Engine_UiAbilityPage. This class only chooses which
    /// page shows and where its contents sit, and the blade-assignment flow overrides the BookPage
    /// index.
    /// </summary>
    private sealed class AbilitiesProvider : Engine_UiPageProvider
    {
        private const string BladePage = "Page4";
        private const string BladeInstructions = "Foreground.Book.Pages.Page4.Contents.Blade.Same";
        // The blade page's instruction texts sit lower.
        private const float BladeInstructionsY = -140;

        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page) =>
            Engine_UiAbilityPage.Values(
                page.Row,
                page.Vitals.AbilityLevels,
                page.Vitals.ExperienceAvailable,
                page.Hero.SpellDamage,
                page.Strings);

        public IReadOnlyDictionary<string, uint> Textures(in Engine_UiPageContext page) =>
            Engine_UiAbilityPage.Textures(page.Row);

        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page)
        {
            var pages = PagesOf(in page, AbilityPageElements);
            // The blade-assignment flow opens the menu on its own page alone.
            if (Fable2Bridge.AbilitiesAssignmentOpen())
            {
                var assignment = new Dictionary<string, bool>(pages.Length);
                foreach (var element in pages)
                {
                    // EndsWith picks Page4 in the fallback list and any template page whose path
                    // ends the same way. If several pages match, all of them are shown.
                    assignment[element] = element.EndsWith(BladePage, StringComparison.Ordinal);
                }
                return assignment;
            }
            // Outside the assignment flow the usual book rule applies: the BookPage index decides,
            // and covering rows hide every page.
            return BookPages(Fable2PageProviders.BookPage, page.Row, pages);
        }

        public IReadOnlyDictionary<string, Vector3> Positions(in Engine_UiPageContext page)
        {
            var pages = PagesOf(in page, AbilityPageElements);
            string? shown = null;
            if (Fable2Bridge.AbilitiesAssignmentOpen())
            {
                foreach (var element in pages)
                {
                    // If several pages end with Page4, the last one in the list wins.
                    if (element.EndsWith(BladePage, StringComparison.Ordinal)) { shown = element; }
                }
            }
            else if (Fable2PageProviders.BookPage >= 0 && Fable2PageProviders.BookPage < pages.Length)
            {
                // An out-of-range BookPage leaves shown null, and the method then returns
                // NoPositions.
                shown = pages[Fable2PageProviders.BookPage];
            }
            if (shown == null)
            {
                return Engine_UiPageProviders.NoPositions;
            }
            // The shown page's Contents is reset to the origin. With BookPage 2 on the fallback
            // list that is Page4.Contents, which also lowers the instructions.
            var positions = new Dictionary<string, Vector3>(2) { [shown + ".Contents"] = Vector3.Zero };
            if (shown.EndsWith(BladePage, StringComparison.Ordinal))
            {
                // The NaN components leave x and z unset; only y is moved, to -140.
                positions[BladeInstructions] = new Vector3(float.NaN, BladeInstructionsY, float.NaN);
            }
            return positions;
        }

        public IReadOnlyDictionary<string, int> Slides(in Engine_UiPageContext page) =>
            Engine_UiAbilityPage.Slides(page.Row, page.Vitals.AbilityLevels, page.Vitals.ExperienceAvailable);
    }

    /// <summary>
    /// Every query is delegated to Engine_UiLogbookPage. The orb view is the only data this class
    /// adds.
    /// </summary>
    private sealed class LogbookProvider : Engine_UiPageProvider
    {
        /// <summary>
        /// Null until the first Prepare. Values passes whatever the last Prepare fetched, so it
        /// relies on Prepare running first to see current orb data.
        /// </summary>
        private Fable2Bridge.LogbookOrbView? _orb;

        // The orb is fetched once per Prepare rather than on every query.
        public void Prepare(in Engine_UiPageContext page) => _orb = Fable2Bridge.GetLogbookOrbView();

        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page) =>
            Engine_UiLogbookPage.Values(page.Row, page.Hero, page.Quests, page.Strings, _orb);

        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page) =>
            Engine_UiLogbookPage.Active(page.Row);

        public IReadOnlyDictionary<string, int> Slides(in Engine_UiPageContext page) =>
            Engine_UiLogbookPage.Slides(page.Row, page.Hero);

        public IReadOnlyDictionary<string, Vector3> Positions(in Engine_UiPageContext page) =>
            Engine_UiLogbookPage.Positions(page.Row, page.Hero);

        public IReadOnlyDictionary<string, uint> Textures(in Engine_UiPageContext page) =>
            Engine_UiLogbookPage.Textures(page.Row);
    }

    /// <summary>
    /// A thin pass-through: each query is answered from the row alone by Engine_UiMultiplayerPage.
    /// </summary>
    private sealed class MultiplayerProvider : Engine_UiPageProvider
    {
        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page) => Engine_UiMultiplayerPage.Values(page.Row);
        public IReadOnlyDictionary<string, uint> Textures(in Engine_UiPageContext page) => Engine_UiMultiplayerPage.Textures(page.Row);
        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page) => Engine_UiMultiplayerPage.Active(page.Row);
    }

    /// <summary>
    /// A thin pass-through: each query is answered from the row alone by Engine_UiAchievementPage.
    /// </summary>
    private sealed class AchievementsProvider : Engine_UiPageProvider
    {
        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page) => Engine_UiAchievementPage.Values(page.Row);
        public IReadOnlyDictionary<string, uint> Textures(in Engine_UiPageContext page) => Engine_UiAchievementPage.Textures(page.Row);
        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page) => Engine_UiAchievementPage.Active(page.Row);
    }

    /// <summary>
    /// The estate data is fetched again from the bridge on each Values and Slides call. Active and
    /// Positions depend only on BookPage.
    /// </summary>
    private sealed class RealEstateProvider : Engine_UiPageProvider
    {
        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page) =>
            Engine_UiRealEstatePage.Values(Fable2Bridge.GetRealEstate(), page.Strings);

        public IReadOnlyDictionary<string, int> Slides(in Engine_UiPageContext page) =>
            Engine_UiRealEstatePage.Slides(Fable2Bridge.GetRealEstate());

        /// <summary>
        /// Uses the opacity variant, so a row with children or a title row does not hide these
        /// pages.
        /// </summary>
        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page) =>
            BookPagesByOpacity(Fable2PageProviders.BookPage, RealEstatePageElements);

        public IReadOnlyDictionary<string, Vector3> Positions(in Engine_UiPageContext page)
        {
            // Without this range check, a BookPage of -1 or 2 would index past the two-page list.
            if (Fable2PageProviders.BookPage < 0 || Fable2PageProviders.BookPage >= RealEstatePageElements.Length)
            {
                return Engine_UiPageProviders.NoPositions;
            }
            return new Dictionary<string, Vector3>(1)
            {
                [RealEstatePageElements[Fable2PageProviders.BookPage] + ".Contents"] = Vector3.Zero,
            };
        }
    }

    /// <summary>
    /// Five fixed rows are filled from Widgets. Rows past the listed count are blanked instead of
    /// keeping earlier text.
    /// </summary>
    private sealed class MiniGameProvider : Engine_UiPageProvider
    {
        private const int MiniGameRows = 5;

        public bool FillsOnDraw => true;

        // The rows are authored as Amounts.Amount1..5.
        private static string RowPath(int row, string field) =>
            "Amounts.Amount" + (row + 1).ToString(CultureInfo.InvariantCulture) + field;

        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page)
        {
            var gui = Fable2PageProviders.Widgets;
            if (gui is null)
            {
                return Engine_UiPageProviders.NoValues;
            }
            var values = new Dictionary<string, string>
            {
                ["Title"] = gui.MiniGameTitle,
                ["Select.Select"] = gui.MiniGameButton,
            };
            var rows = gui.MiniGame;
            for (var row = 0; row < MiniGameRows; row++)
            {
                // Example: with three listed rows, rows 0 to 2 get a label and amount, and rows 3
                // and 4 get empty strings. If more than five rows are listed, only the first five
                // show.
                var listed = row < rows.Count;
                values[RowPath(row, ".Name")] = listed ? rows[row].Label : string.Empty;
                // The amount is formatted with the invariant culture, so the text does not vary
                // with the machine's locale.
                values[RowPath(row, ".Amount")] =
                    listed ? rows[row].Displayed.ToString(CultureInfo.InvariantCulture) : string.Empty;
            }
            return values;
        }

        public IReadOnlyDictionary<string, int> Slides(in Engine_UiPageContext page)
        {
            var gui = Fable2PageProviders.Widgets;
            if (gui is null)
            {
                return Engine_UiPageProviders.NoSlides;
            }
            // The keys are the row groups themselves, built by RowPath with no field, such as
            // Amounts.Amount1.
            var slides = new Dictionary<string, int>();
            for (var row = 0; row < MiniGameRows; row++)
            {
                // A listed row shows slide 2, an empty one slide 1.
                slides[RowPath(row, string.Empty)] = row < gui.MiniGame.Count ? 2 : 1;
            }
            return slides;
        }
    }

    /// <summary>
    /// Every query reads the showing box from Engine_UiDisplayBoxes.ShowingOf(4) again and builds a
    /// fresh statement, so the three answers reflect the state at the time of each call.
    /// </summary>
    private sealed class QuestBoxProvider : Engine_UiPageProvider
    {
        public bool FillsOnDraw => true;

        private static Engine_UiQuestBoxPage.Statement Stated(in Engine_UiPageContext page) =>
            Engine_UiQuestBoxPage.Of(Engine_UiDisplayBoxes.ShowingOf(4), page.Strings);

        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page) => Engine_UiQuestBoxPage.Values(Stated(in page));
        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page) => Engine_UiQuestBoxPage.Active(Stated(in page));
        public IReadOnlyDictionary<string, int> Slides(in Engine_UiPageContext page) => Engine_UiQuestBoxPage.Slides(Stated(in page));
    }

    private sealed class QueryCardProvider : Engine_UiPageProvider
    {
        public bool FillsOnDraw => true;

        // The charity children, whose cards keep the second button layout.
        private static readonly uint[] CharityChildren =
        {
            Engine_GameHash.Fnv1("TEXT_CREATURE_NAME_CHILDSPLAYCHARITY_FARMER"),
            Engine_GameHash.Fnv1("TEXT_CREATURE_NAME_CHILDSPLAYCHARITY_MONK"),
            Engine_GameHash.Fnv1("TEXT_CREATURE_NAME_CHILDSPLAYCHARITY_POSH"),
            Engine_GameHash.Fnv1("TEXT_CREATURE_NAME_CHILDSPLAYCHARITY_QUEST"),
            Engine_GameHash.Fnv1("TEXT_CREATURE_NAME_CHILDSPLAYCHARITY_SHOPKEEPER"),
        };

        public IReadOnlyDictionary<string, int> Slides(in Engine_UiPageContext page)
        {
            // The card is fetched from the bridge on each Slides call; no other query is answered
            // here.
            var (visible, texture, charity) = Fable2Bridge.GetQueryCard();
            if (!visible)
            {
                // While the card is hidden, no button slide is set.
                return Engine_UiPageProviders.NoSlides;
            }
            // Slide 1 is chosen only for a charity card whose texture is not one of the listed
            // children. Charity children and non-charity cards get slide 2. Example: charity true
            // with the MONK hash finds index ≥ 0, so slide 2.
            var showButtons = charity && Array.IndexOf(CharityChildren, texture) < 0;
            return new Dictionary<string, int> { ["elements.buttons"] = showButtons ? 1 : 2 };
        }
    }

    /// <summary>
    /// Reads the box from ShowingOf(8) on every query. With no box showing, each query returns its
    /// empty set.
    /// </summary>
    private sealed class InfoCardProvider : Engine_UiPageProvider
    {
        public bool FillsOnDraw => true;

        private static Engine_UiStatedBoxes.Box? Card => Engine_UiDisplayBoxes.ShowingOf(8);

        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page)
        {
            var card = Card;
            if (card is null)
            {
                return Engine_UiPageProviders.NoValues;
            }
            // The body is used as given, while fields 0, 4 and 5 are resolved through the string
            // database.
            return new Dictionary<string, string>
            {
                ["Paper.Text"] = card.Body,
                ["Paper.Title"] = Engine_UiGuiText.Resolve(card.Field(0), page.Strings),
                ["Paper.Accept"] = Engine_UiGuiText.Resolve(card.Field(4), page.Strings),
                ["Paper.Info"] = Engine_UiGuiText.Resolve(card.Field(5), page.Strings),
            };
        }

        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page)
        {
            var card = Card;
            if (card is null)
            {
                return Engine_UiPageProviders.NoActive;
            }
            // The Info text and abyx both follow flag 2, so they appear and disappear together.
            return new Dictionary<string, bool>
            {
                ["Paper.Accept"] = card.Flag(1),
                ["Paper.Info"] = card.Flag(2),
                ["Paper.abyx"] = card.Flag(2),
            };
        }

        public IReadOnlyDictionary<string, float> Opacities(in Engine_UiPageContext page)
        {
            var card = Card;
            if (card is null)
            {
                return Engine_UiPageProviders.NoOpacities;
            }
            // The hold button follows flag 1, like the Accept text's active flag; the meter
            // follows flag 3.
            return new Dictionary<string, float>
            {
                ["Paper.HoldButton"] = card.Flag(1) ? 1f : 0f,
                ["Paper.HoldButton.HoldMeter"] = card.Flag(3) ? 1f : 0f,
            };
        }

        public IReadOnlyDictionary<string, int> Slides(in Engine_UiPageContext page)
        {
            if (Card is not null)
            {
                return new Dictionary<string, int> { ["#0"] = 7 };
            }
            return Engine_UiPageProviders.NoSlides;
        }
    }

    // Crime's three choices have one page each: Page1 pay fine, Page2 resist
    // arrest, Page3 community service.
    private sealed class CrimeProvider : Engine_UiPageProvider
    {
        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page) =>
            Engine_UiCrimePage.Values(page.Crime, page.Strings);

        public IReadOnlyDictionary<string, int> Slides(in Engine_UiPageContext page)
        {
            // A missing row gives the empty name, so both pages show slide 1.
            var kind = page.Row?.Name ?? string.Empty;
            return new Dictionary<string, int>
            {
                ["Foreground.Book.Pages.Page2"] = kind == "ResistArrest" ? 2 : 1,
                ["Foreground.Book.Pages.Page3"] = kind == "CommunityService" ? 2 : 1,
            };
        }

        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page)
        {
            var kind = page.Row?.Name;
            // An unknown or missing row name falls back to PayFine's page, index 0.
            var pageIndex = kind switch
            {
                "PayFine" => 0,
                "ResistArrest" => 1,
                "CommunityService" => 2,
                _ => 0,
            };
            // The opacity variant is used, so children or a title row never hide these pages. The
            // index alone picks the page.
            var active = BookPagesByOpacity(pageIndex, PagesOf(in page, CrimePageElements));
            // An unavailable choice hides its button and label.
            active["Page1.Contents.Select.icon_button_a"] = page.Crime.CanPayFine;
            active["Page1.Contents.Select.Select"] = page.Crime.CanPayFine;
            active["Page3.Contents.Select.icon_button_a"] = page.Crime.CanServe;
            active["Page3.Contents.Select.Select"] = page.Crime.CanServe;
            return active;
        }
    }

    // The World Map page, merged with the minimap's own widgets.
    private sealed class WorldMapProvider : Engine_UiPageProvider
    {
        /// <summary>
        /// Values and Active each combine the world map's set with the minimap's through
        /// Engine_UiMinimapPage.Merge. Textures and rotations come from the minimap only, and
        /// slides from the world map only.
        /// </summary>
        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page) =>
            Engine_UiMinimapPage.Merge(
                Engine_UiWorldMapPage.Values(page.Row, page.WorldMap, page.Strings),
                Engine_UiMinimapPage.Values(page.Row, page.WorldMap, page.Strings));

        public IReadOnlyDictionary<string, uint> Textures(in Engine_UiPageContext page) =>
            Engine_UiMinimapPage.Textures(page.Row, page.WorldMap);

        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page) =>
            Engine_UiMinimapPage.Merge(
                Engine_UiWorldMapPage.Active(page.Row),
                Engine_UiMinimapPage.Active(page.Row, page.WorldMap));

        public IReadOnlyDictionary<string, float> Rotations(in Engine_UiPageContext page) =>
            Engine_UiMinimapPage.Rotations(page.Row, page.WorldMap);

        public IReadOnlyDictionary<string, int> Slides(in Engine_UiPageContext page) =>
            Engine_UiWorldMapPage.Slides(page.Row, page.WorldMap);

        // The last line traced, so each change is printed once.
        private string _preparedFor = string.Empty;

        public void Prepare(in Engine_UiPageContext page)
        {
            // A negative region means the row names none. The bridge is only told about
            // non-negative regions, so a region set earlier is not cleared.
            var region = Engine_UiWorldMapPage.RegionOf(page.Row);
            if (region >= 0)
            {
                Fable2Bridge.SetWorldMapRegion((uint)region);
            }
            // Ask for the row's estate only when it changes.
            var estate = Engine_UiPropertySource.UidOf(page.Row?.Name);
            // _propertyAsked starts at 0, so a row whose uid is 0 sends no request until some
            // other uid has been asked for.
            if (estate != _propertyAsked)
            {
                _propertyAsked = estate;
                Fable2Bridge.RequestPropertyEstate(estate);
            }
            var row = page.Row;
            // Because & binds tighter than |, only IdLow is masked. Example: IdHigh 2 and IdLow
            // 0x10005 give 0x20000 | 0x0005 = 131077.
            var line = row != null
                ? $"'{row.Name}' type={row.EventType} id={(uint)(row.IdHigh << 16 | row.IdLow & 0xFFFF)}"
                : "no row";
            // Printing only when the line changes keeps the trace to one line per row change, not
            // one per Prepare.
            if (line != _preparedFor)
            {
                _preparedFor = line;
                Godot.GD.Print($"[worldmap-prepare] {line} -> region {region}");
            }
        }

        // The estate last asked for.
        private ulong _propertyAsked;
    }

    /// <summary>
    /// The shown page comes from the picked row's name, or from the pending options page while one
    /// is open, mapped through PageIndexOf. Slides mark the picked row within that page, and Player
    /// Two's pause trims the Game page.
    /// </summary>
    private sealed class OptionsProvider : Engine_UiPageProvider
    {
        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page)
        {
            var pages = PagesOf(in page, OptionsPageElements);
            // The opacity variant is used, so only the picked name decides which page is shown.
            var active = BookPagesByOpacity(PageIndexOf(PickedRow(in page)), pages);
            // Only when Player Two holds the pause are the first page's rows cut down.
            if (!GameUi.PauseIsPlayerTwos() || pages.Length == 0)
            {
                return active;
            }
            // OptionWidgets[0] is the Game row list. It is paired with pages[0], which PageIndexOf
            // treats as the Game page.
            var widgets = OptionWidgets[0];
            // A copy keeps the base page flags and adds the row flags on top.
            var overridden = new Dictionary<string, bool>(active);
            // Player Two keeps only the first row.
            for (var i = 1; i < widgets.Length; i++)
            {
                // Example: of the five Game rows, indices 1 to 4 (BreadcrumbSize to Auto_joinable)
                // are set false.
                overridden[pages[0] + "." + widgets[i]] = false;
            }
            return overridden;
        }

        /// <summary>
        /// While the pending options state is open, its page name wins over the row's name, so the
        /// book stays on that page.
        /// </summary>
        private static string? PickedRow(in Engine_UiPageContext page) =>
            Engine_UiOptionsPending.Open ? Engine_UiOptionsPending.Page : page.Row?.Name;

        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page) =>
            Engine_UiOptionsPage.Values(page.Options, page.Sliders, page.Strings, page.OptionsPageOpen);

        // The sliders' positions, plus the shown page's contents.
        public IReadOnlyDictionary<string, Vector3> Positions(in Engine_UiPageContext page)
        {
            // Starts from the slider positions and adds the shown page's Contents at the origin.
            var positions = new Dictionary<string, Vector3>(Engine_UiOptionsPage.Positions(page.Sliders));
            var pages = PagesOf(in page, OptionsPageElements);
            var shown = PageIndexOf(PickedRow(in page));
            if (shown >= 0 && shown < pages.Length)
            {
                positions[pages[shown] + ".Contents"] = Vector3.Zero;
            }
            return positions;
        }

        /// <summary>
        /// Unknown or null names map to 0 (Game), so the result is always 0 to 3. The range checks
        /// elsewhere only matter for a template with fewer pages.
        /// </summary>
        private static int PageIndexOf(string? row) => row switch
        {
            "Game" => 0,
            "Controls" => 1,
            "Video" => 2,
            "Audio" => 3,
            _ => 0,
        };

        // The picked row shows slide 2, the others slide 1.
        public IReadOnlyDictionary<string, int> Slides(in Engine_UiPageContext page)
        {
            // While the host options page is open, this page sets no slides.
            if (Engine_UiHostOptionsPage.Open)
            {
                return Engine_UiPageProviders.NoSlides;
            }
            var pages = PagesOf(in page, OptionsPageElements);
            var shown = PageIndexOf(PickedRow(in page));
            // shown must index both the page list and OptionWidgets, so a template with more than
            // four pages is still limited by OptionWidgets.
            if (shown < 0 || shown >= pages.Length || shown >= OptionWidgets.Length)
            {
                return Engine_UiPageProviders.NoSlides;
            }
            // With no pending options state, row 0 counts as picked. Example: on the Audio page
            // with pending Row 2, slider1 gets 1, slider2 gets 1, slider3 gets 2 and pickbox1 gets
            // 1.
            var picked = Engine_UiOptionsPending.Open ? Engine_UiOptionsPending.Row : 0;
            var slides = new Dictionary<string, int>(OptionWidgets[shown].Length);
            for (var i = 0; i < OptionWidgets[shown].Length; i++)
            {
                slides[pages[shown] + "." + OptionWidgets[shown][i]] = i == picked ? 2 : 1;
            }
            return slides;
        }

        public bool NeedsOptionSliders => true;

        // The rows each page offers, in the order its page stacks them.
        private static readonly string[][] OptionWidgets =
        [
            ["Contents.Options.Subtitles_pickbox", "Contents.Options.BreadcrumbSize_pickbox",
             "Contents.Options.TutorialBoxes_pickbox", "Contents.Options.MultiplayerOrbs_pickbox",
             "Contents.Options.Auto_joinable_pickbox"],
            ["Contents.pickbox1"],
            ["Contents.slider1"],
            ["Contents.slider1", "Contents.slider2", "Contents.slider3", "Contents.pickbox1"],
        ];
    }

    /// <summary>
    /// One provider serves several screens that share the item book. Each method branches on
    /// page.ScreenId against the private screen ids, and any other id takes the plain
    /// Engine_UiItemPage path.
    /// </summary>
    private sealed class ItemBookProvider : Engine_UiPageProvider
    {
        private const string DyeSwatch = "Foreground.Book.Pages.Page1.Contents.DyeSwatch";
        /// <summary>
        /// These are the slides HideSlideOf writes to the hider element: 2 for the model hider, 4
        /// for equipment's type-specific pane.
        /// </summary>
        private const int ModelHiderHideSlide = 2;
        private const int TypeSpecificItemOffSlide = 4;
        // The equipment footer's normal state.
        private const int FooterNormalSlide = 1;
        // The depth of the model hider's parchment.
        private const float ModelHiderParchmentDepth = 43;

        // The bag icon gold gift rows show.
        private static readonly IReadOnlyDictionary<string, uint> GoldBag = new Dictionary<string, uint>
        {
            ["Contents.ItemImage"] = Engine_GameHash.ResourcePath(@"Art\GUI\WheelIcons\Items\icon_bag.tex"),
        };

        // The equipment footer's children, left at their current opacity.
        private static readonly IReadOnlyDictionary<string, float> EquipmentFooter =
            new Dictionary<string, float>(StringComparer.Ordinal)
            {
                ["Foreground.Book.Pages.Page1.Contents.Footer.*"] = float.NaN,
            };

        // The dye swatch made visible.
        private static readonly IReadOnlyDictionary<string, float> DyeShown =
            new Dictionary<string, float>(StringComparer.Ordinal)
            {
                [DyeSwatch] = 1,
            };

        // The shop's front cover shows the near parchment.
        private static readonly IReadOnlyDictionary<string, float> ShopFrontPageParchment =
            new Dictionary<string, float>(StringComparer.Ordinal)
            {
                ["Foreground.PageTextureNear"] = 1,
            };

        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page)
        {
            // Furniture rows draw from their own page state, with a Done label on both pages.
            if (page.ScreenId == FurnitureScreenId)
            {
                // Starts from the furniture state's values, or from an empty set when there is no
                // state. It copies them so the two Done labels can be added.
                var furniture = new Dictionary<string, string>(
                    Engine_UiFurniturePage.State(page.Row, page.Strings)?.Values ?? new Dictionary<string, string>());
                // A missing string database or a missing key gives an empty label.
                var done = page.Strings is { } strings && strings.TryGetString("GUI_DONE", out var label)
                    ? label
                    : string.Empty;
                furniture["Page1.Contents.PageButtons.B.B.Text"] = done;
                furniture["Page2.Contents.PageButtons.B.B.Text"] = done;
                return furniture;
            }

            var values = Engine_UiItemPage.Values(page.Row, page.Strings);
            // Front-page values are written over item values that share an element path.
            if (page.ScreenId == ShopScreenId &&
                Engine_UiShopFrontPage.State(page.Strings) is { } front)
            {
                var merged = new Dictionary<string, string>(values);
                foreach (var (element, value) in front.Values) { merged[element] = value; }
                return merged;
            }
            // Only decoration continues past here, to add its title.
            if (page.ScreenId != DecorationScreenId)
            {
                return values;
            }

            var withTitle = new Dictionary<string, string>(values);
            withTitle["ExpandableMenu.Title.Group.Title"] = page.Strings is { } labels
                && labels.TryGetString("GUI_SCREEN_TITLE_DECORATION", out var title)
                    ? title
                    : string.Empty;
            return withTitle;
        }

        // A gold gift row shows the bag icon; furniture rows show none of their own.
        public IReadOnlyDictionary<string, uint> Textures(in Engine_UiPageContext page)
        {
            // The gold check needs both the gift screen and the gold event type. On other screens
            // a row of type 7 gets ordinary item textures.
            if (page.ScreenId == GiftScreenId && page.Row?.EventType == GiftGoldEventType)
            {
                return GoldBag;
            }
            // Furniture sets no textures here; every other screen asks the item page for the row's
            // textures.
            return page.ScreenId == FurnitureScreenId
                ? Engine_UiPageProviders.NoTextures
                : Engine_UiItemPage.Textures(page.Row);
        }

        // Items show the use button only for a usable row; gold gifts, furniture
        // and decoration hide the value and rating widgets.
        private static void RowSwitches(Dictionary<string, bool> active, in Engine_UiPageContext page)
        {
            // A title row counts as no row, so the use-button flags are left as the base flags set
            // them.
            var hasRow = page.Row is { } row && row.EventType != TitleRowEventType;
            switch (page.ScreenId)
            {
                case ItemsScreenId when hasRow:
                    var usable = Engine_UiItemPage.Usable(page.Row);
                    active["PageButtons.A.A.Text"] = usable;
                    active["PageButtons.A.A.a_button"] = usable;
                    break;
                // A gold-type gift row and every furniture and decoration row hide the value and
                // rating. Other gift rows change nothing here.
                case GiftScreenId when page.Row?.EventType == GiftGoldEventType:
                case FurnitureScreenId:
                case DecorationScreenId:
                    active["Contents.ItemValue"] = false;
                    active["Contents.ItemValueName"] = false;
                    active["Contents.StarRating"] = false;
                    if (page.ScreenId == DecorationScreenId)
                    {
                        active["Page1.Contents.ItemImage"] = false;
                    }
                    break;
            }
        }

        public IReadOnlyDictionary<string, Color> Tints(in Engine_UiPageContext page)
        {
            // Items with a dye colour tint the swatch. Otherwise furniture takes the tints from
            // its own state, and any remaining case sets none.
            if (page.ScreenId == ItemsScreenId &&
                Engine_UiItemPage.DyeColour(page.Row) is { } dye)
            {
                return new Dictionary<string, Color> { [DyeSwatch + ".dynamic"] = dye };
            }
            return page.ScreenId == FurnitureScreenId &&
                    Engine_UiFurniturePage.State(page.Row, page.Strings) is { } furniture
                ? furniture.Tints
                : Engine_UiPageProviders.NoTints;
        }

        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page)
        {
            // The shop uses three pages; every other screen uses two.
            var pages = page.ScreenId == ShopScreenId ? ShopPageElements : BookPageElements;
            var active = BookPages(Fable2PageProviders.BookPage, page.Row, pages);
            // Stars are set before the row switches, so furniture, decoration and gold-gift rows
            // can turn the StarRating group off afterwards.
            AddItemStars(active, page.Row);
            RowSwitches(active, in page);
            if (page.ScreenId == ShopScreenId)
            {
                // The shop cover shows only when there is no row or the row is a title row.
                active["Foreground.FrontPage"] = page.Row is null || page.Row.EventType == TitleRowEventType;
                // ShopStatsPage 1 names Page2, where the stat widgets are switched on.
                Engine_UiItemPage.ShopStatsActive(active, ShopPageElements[ShopStatsPage]);
                if (Engine_UiShopFrontPage.State(page.Strings) is { } front)
                {
                    // Front-page flags are applied last, so they override both the page flags and
                    // the star flags.
                    foreach (var (element, value) in front.Active) { active[element] = value; }
                }
            }
            return active;
        }

        public IReadOnlyDictionary<string, float> Opacities(in Engine_UiPageContext page)
        {
            var coverRow = page.Row is null || page.Row.EventType == TitleRowEventType;
            if (page.ScreenId == ShopScreenId)
            {
                // The shop returns early: a cover row gets the near parchment, and any other row
                // sets no opacities.
                return coverRow ? ShopFrontPageParchment : Engine_UiPageProviders.NoOpacities;
            }
            if (page.ScreenId == ItemsScreenId && Engine_UiItemPage.DyeColour(page.Row) is not null)
            {
                return DyeShown;
            }
            if (page.ScreenId == FurnitureScreenId)
            {
                return Engine_UiFurniturePage.State(page.Row, page.Strings)?.Opacities
                    ?? Engine_UiPageProviders.NoOpacities;
            }
            // Equipment on a real row gets the footer wildcard. Every remaining case sets no
            // opacities.
            return page.ScreenId != EquipmentScreenId || coverRow
                ? Engine_UiPageProviders.NoOpacities
                : EquipmentFooter;
        }

        public IReadOnlyDictionary<string, Vector3> Positions(in Engine_UiPageContext page)
        {
            var pages = page.ScreenId == ShopScreenId ? ShopPageElements : BookPageElements;
            // An out-of-range BookPage sets no positions, not even the shown page's Contents.
            if (Fable2PageProviders.BookPage < 0 || Fable2PageProviders.BookPage >= pages.Length)
            {
                return Engine_UiPageProviders.NoPositions;
            }
            // Example: equipment at BookPage 0 puts Page1.Contents at the origin,
            // Page1.Contents.TypeSpecific at (200, 0, -41) and its PageTexture at (-204, 0, 43).
            // MapHighlight and model_proxy are added below.
            var positions = new Dictionary<string, Vector3>
            {
                [pages[Fable2PageProviders.BookPage] + ".Contents"] = Vector3.Zero,
                [pages[Fable2PageProviders.BookPage] + "." + HiderOf(page.ScreenId)] =
                    new(200, 0, -41),
                [pages[Fable2PageProviders.BookPage] + "." + HiderOf(page.ScreenId) + ".PageTexture"] =
                    new(-204, 0, ModelHiderParchmentDepth),
            };
            if (page.ScreenId == ShopScreenId)
            {
                // Shop stat positions are added under Page2, the same page that Active switches
                // the stats on for.
                Engine_UiItemPage.ShopStatsPositions(positions, ShopPageElements[ShopStatsPage]);
            }
            if (page.ScreenId == EquipmentScreenId)
            {
                var model = pages[Fable2PageProviders.BookPage] + "." + HiderOf(page.ScreenId);
                positions[model + ".MapHighlight"] = new(16, 50, 42);
                positions[model + ".model_proxy"] = new(30, 30, 350);
            }
            return positions;
        }

        public IReadOnlyDictionary<string, int> Slides(in Engine_UiPageContext page)
        {
            // The shop's stars come from ShopStarSlides; every other screen takes the item page's
            // slides.
            var shared = page.ScreenId == ShopScreenId
                ? ShopStarSlides(page.Row, page.Strings)
                : Engine_UiItemPage.Slides(page.Row, page.Strings);
            var pages = page.ScreenId == ShopScreenId ? ShopPageElements : BookPageElements;
            if (Fable2PageProviders.BookPage < 0 || Fable2PageProviders.BookPage >= pages.Length)
            {
                // An out-of-range BookPage returns the shared slides alone, with no hider, footer
                // or button slides.
                return shared;
            }
            // Copied into a new dictionary, so the shared set stays as it was returned and the
            // extra keys are added on top.
            var slides = new Dictionary<string, int>(shared.Count + 1);
            foreach (var (element, value) in shared)
            {
                slides[element] = value;
            }
            // Example: the shop at BookPage 1 sets Page2.Contents.ModelHider to 2. Equipment at
            // BookPage 0 sets Page1.Contents.TypeSpecific to 4.
            slides[pages[Fable2PageProviders.BookPage] + "." + HiderOf(page.ScreenId)] = HideSlideOf(page.ScreenId);
            if (page.ScreenId == EquipmentScreenId)
            {
                // The footer key always names Page1, whichever page BookPage shows.
                slides["Foreground.Book.Pages.Page1.Contents.Footer"] = FooterNormalSlide;
            }
            if (page.ScreenId == ShopScreenId &&
                Engine_UiShopFrontPage.State(page.Strings) is { } front)
            {
                // The cover star count from ShopStarSlides is dropped first. The cover then shows
                // a star slide only if front.Slides sets one.
                slides.Remove("FrontPage.Contents.StarRating");
                foreach (var (element, value) in front.Slides)
                {
                    slides[element] = value;
                }
            }
            // Furniture rows show the page-button layout on both pages.
            if (page.ScreenId == FurnitureScreenId)
            {
                foreach (var side in BookPageElements)
                {
                    slides[side + ".Contents.PageButtons"] = DecorationButtonsSlide;
                }
            }
            // Decoration rows set the A and Y buttons by whether the piece is placed.
            if (page.ScreenId == DecorationScreenId)
            {
                // Uses the same id combination as the world map trace. A piece counts as placed
                // only when the combined id equals DecorationPlacedId.
                var placed = page.Row is { } row && (row.IdHigh << 16 | row.IdLow & 0xFFFF) == DecorationPlacedId;
                foreach (var side in BookPageElements)
                {
                    slides[side + ".Contents.PageButtons"] = DecorationButtonsSlide;
                    // A placed piece gets Y slide 1 and A slide 2; a piece that is not placed gets
                    // the reverse.
                    slides[side + ".Contents.PageButtons.Y"] = placed ? 1 : 2;
                    slides[side + ".Contents.PageButtons.A"] = placed ? 2 : 1;
                }
            }
            return slides;
        }

        // Equipment hides its type-specific pane; every other screen its model hider.
        private static string HiderOf(uint screenId) =>
            screenId == EquipmentScreenId ? "Contents.TypeSpecific" : "Contents.ModelHider";

        private static int HideSlideOf(uint screenId) =>
            screenId == EquipmentScreenId ? TypeSpecificItemOffSlide : ModelHiderHideSlide;
    }
}
