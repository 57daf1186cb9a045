using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Text;

namespace Peldelix.Ui
{
    public static class Engine_UiDetailPages
    {
        public const uint WorldMapScreenId = 23;
        public const uint OptionsScreenId = 18;

        /// <summary>
        /// Shared by every row-only context, so it must stay empty.
        /// </summary>
        private static readonly List<HostBridge.CompletedQuest> EmptyQuests = new List<HostBridge.CompletedQuest>();

        /// <summary>
        /// Rows of these two event types make an owned screen with host rows show instance 2 of
        /// Foreground.Book in Slides.
        /// </summary>
        private const int SubmenuEventType = 301;
        private const int SpellAssignEventType = 23;

        /// <summary>A page that owns a screen's resolution rebinds its displayed fields the FRAME it
        /// draws, not only when its row is selected — a re-select re-derives from the LIVE world, so
        /// the greeting wears the current hour at once.</summary>
        public static bool FillOnDraw(uint screenId, Engine_UiOwnedBook book)
        {
            Engine_UiPageProvider page = Provider(screenId);
            // Returns false and leaves the book untouched when there is no provider or it does not
            // fill on draw.
            if (page == null || !page.FillsOnDraw)
            {
                return false;
            }
            // Resolved with no row: a fill-on-draw page works from the live world, not from a
            // selected subject.
            var context = Row(screenId, null);
            book.HostValues = page.Values(context);
            book.HostActive = page.Active(context);
            IReadOnlyDictionary<string, int> slides = page.Slides(context);
            // An empty slide map is stored as null, so the book sees "no slides" rather than an
            // empty set.
            book.HostSlides = slides != null && slides.Count > 0 ? slides : null;
            book.HostTextures = page.Textures(context);
            book.HostOpacity = page.Opacities(context);
            return true;
        }

        private static Engine_UiPageProvider Provider(uint screenId)
        {
            Engine_UiScreenTemplate authored = Engine_UiTemplates.Screen(screenId);
            // An empty provider name means no provider, without a lookup; Find may also yield
            // null.
            return authored == null || authored.Provider.Length == 0 ? null : Engine_UiPageProviders.Find(authored.Provider);
        }

        /// <summary>A screen composed here, whole, as data — no primed base book at all.</summary>
        public static bool Owns(uint screenId) => Provider(screenId) != null;
        /// <summary>
        /// A screen without a provider never needs the option sliders.
        /// </summary>
        public static bool NeedsOptionSliders(uint screenId) => Provider(screenId)?.NeedsOptionSliders ?? false;

        /// <summary>Once per selection change, BEFORE the page's children are built: classification the
        /// page needs, so its own <c>Values</c>/<c>Active</c>/<c>Textures</c>/<c>Opacities</c> queries —
        /// which also run EVERY frame, to rebind the greeting — stay read-only lookups.</summary>
        public static void Prepare(uint screenId, Engine_UiExpandableMenu.Item row)
        {
            Engine_UiPageProvider page = Provider(screenId);
            if (page == null)
            {
                return;
            }
            var context = Row(screenId, row);
            page.Prepare(context);
        }

        /// <summary>Every field a <b>data-derived</b> page displays, keyed by its <c>{tag}</c>.
        /// A page with no provider returns nothing.</summary>
        public static IReadOnlyDictionary<string, string> Values(uint screenId, Engine_UiExpandableMenu.Item row,
            HostBridge.HeroVitals vitals, HostBridge.HeroDerived hero, List<HostBridge.CompletedQuest> quests, HostBridge.CrimeScreen crime,
            HostBridge.WorldMapRegion worldMap, HostBridge.GameOptions options, HostBridge.OptionSliders sliders, Engine_BabelDatabase strings,
            bool optionsPageOpen = false)
        {
            // Host rows are always off for field values.
            var context = Context(screenId, row, vitals, hero, quests, crime, worldMap, options, sliders, strings, optionsPageOpen, hostRows: false);
            return Provider(screenId)?.Values(context) ?? Engine_UiPageProviders.NoValues;
        }

        /// <summary>Data-derived element→texture bindings (the <c>&lt;picture&gt;</c> thumbnail) for the
        /// row it was opened on.</summary>
        public static IReadOnlyDictionary<string, uint> Textures(uint screenId, Engine_UiExpandableMenu.Item row)
        {
            var context = Row(screenId, row);
            return Provider(screenId)?.Textures(context) ?? Engine_UiPageProviders.NoTextures;
        }

        /// <summary>Data-derived element→activity bindings for the row it was opened on.</summary>
        public static IReadOnlyDictionary<string, bool> Active(uint screenId, Engine_UiExpandableMenu.Item row)
        {
            var context = Row(screenId, row);
            return Provider(screenId)?.Active(context) ?? Engine_UiPageProviders.NoActive;
        }

        /// <summary>Data-derived element→opacity bindings for the row it was opened on.</summary>
        public static IReadOnlyDictionary<string, float> Opacities(uint screenId, Engine_UiExpandableMenu.Item row)
        {
            var context = Row(screenId, row);
            return Provider(screenId)?.Opacities(context) ?? Engine_UiPageProviders.NoOpacities;
        }

        /// <summary>Data-derived element→position bindings. Where the screen authors a stack position
        /// for its page root, that position is added under the root's <c>Foreground.Book.</c> key.</summary>
        public static IReadOnlyDictionary<string, Vector3> Positions(uint screenId, HostBridge.OptionSliders sliders,
            Engine_UiExpandableMenu.Item row = null, HostBridge.HeroDerived hero = default)
        {
            // A row-only context, then only sliders and hero are filled in; every other material
            // stays empty.
            var context = Row(screenId, row);
            context = context with { Sliders = sliders, Hero = hero };
            IReadOnlyDictionary<string, Vector3> positions = Provider(screenId)?.Positions(context) ?? Engine_UiPageProviders.NoPositions;
            Engine_UiScreenTemplate authored = Engine_UiTemplates.Screen(screenId);
            // Without an authored stack position or page root, the provider's map is returned as
            // it stands.
            if (authored == null || authored.PageStackAt == null || authored.PageRootUnit.Length == 0)
            {
                return positions;
            }
            Vector3 moved = authored.PageStackAt.GetValueOrDefault();
            // A fresh copy, because the provider's map is read-only and may be the shared empty
            // one; one extra slot for the root key.
            var merged = new Dictionary<string, Vector3>(positions.Count + 1);
            foreach ((string key, Vector3 value) in positions)
            {
                merged[key] = value;
            }
            // Written last, so it overrides any provider entry of the same key; a root unit
            // "Panel" gives the key "Foreground.Book.Panel".
            merged["Foreground.Book." + authored.PageRootUnit] = moved;
            return merged;
        }

        /// <summary>Data-derived element→tint bindings: a screen recolouring a LIVE engine attribute,
        /// read HERE so a colour changed under the open screen tells over.</summary>
        public static IReadOnlyDictionary<string, Color> Tints(uint screenId, Engine_UiExpandableMenu.Item row = null)
        {
            var context = Row(screenId, row);
            return Provider(screenId)?.Tints(context) ?? Engine_UiPageProviders.NoTints;
        }

        /// <summary>Data-derived element→rotation (degrees) bindings.</summary>
        public static IReadOnlyDictionary<string, float> Rotations(uint screenId, Engine_UiExpandableMenu.Item row = null)
        {
            var context = Row(screenId, row);
            return Provider(screenId)?.Rotations(context) ?? Engine_UiPageProviders.NoRotations;
        }

        /// <summary>A per-selection movie, from the active title game.</summary>
        public static string Movie(uint screenId, Engine_UiExpandableMenu.Item row, HostBridge.HeroVitals vitals)
        {
            // Bypasses the page providers entirely; the movie comes only from the active title
            // game.
            return Peldelix.Core.Engine_TitleGame.Active.ScreenMovie(screenId, row, vitals);
        }

        /// <summary>The slide instance per element group a page's selection shows. An owned screen with
        /// host rows also picks the instance of its <c>Foreground.Book</c> from the row's event type.</summary>
        public static IReadOnlyDictionary<string, int> Slides(uint screenId, Engine_UiExpandableMenu.Item row,
            HostBridge.WorldMapRegion worldMap, bool hostRows, HostBridge.HeroVitals vitals = default, HostBridge.HeroDerived hero = default)
        {
            var context = Row(screenId, row);
            context = context with { WorldMap = worldMap, HostRows = hostRows, Vitals = vitals, Hero = hero };
            IReadOnlyDictionary<string, int> own = Provider(screenId)?.Slides(context) ?? Engine_UiPageProviders.NoSlides;
            // Unowned screens, or owned screens without host rows, keep the provider's slides
            // unchanged.
            if (!Owns(screenId) || !hostRows)
            {
                return own;
            }
            // Copies the provider's slides, then overrides Foreground.Book; a null row also gets
            // instance 2.
            var merged = new Dictionary<string, int>(own)
            {
                // A row that is neither a submenu nor a spell assignment shows instance 1; all else 2.
                ["Foreground.Book"] = row != null && row.EventType != SubmenuEventType && row.EventType != SpellAssignEventType ? 1 : 2,
            };
            return merged;
        }

        /// <returns>A context carrying only the screen and its row; every other material is empty.</returns>
        private static Engine_UiPageContext Row(uint screenId, Engine_UiExpandableMenu.Item row)
            => Context(screenId, row, default, default, EmptyQuests, default, default, default, default,
                strings: null, optionsPageOpen: false, hostRows: false);

        private static Engine_UiPageContext Context(uint screenId, Engine_UiExpandableMenu.Item row,
            HostBridge.HeroVitals vitals, HostBridge.HeroDerived hero, List<HostBridge.CompletedQuest> quests, HostBridge.CrimeScreen crime,
            HostBridge.WorldMapRegion worldMap, HostBridge.GameOptions options, HostBridge.OptionSliders sliders, Engine_BabelDatabase strings,
            bool optionsPageOpen = false, bool hostRows = false)
            => new Engine_UiPageContext
            {
                ScreenId = screenId,
                Row = row,
                Vitals = vitals,
                Hero = hero,
                Quests = quests,
                Crime = crime,
                WorldMap = worldMap,
                Options = options,
                Sliders = sliders,
                Strings = strings,
                OptionsPageOpen = optionsPageOpen,
                HostRows = hostRows,
            };
    }
}
