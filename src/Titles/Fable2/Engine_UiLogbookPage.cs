/*
 * Builds the logbook screen's per-refresh dictionaries: which elements are active, pip positions,
 * slide indices, texts and the expression icon texture. Each is built from the selected menu row
 * and a HeroDerived snapshot. Every public method maps the row's EventType to one subject page
 * through SubjectPageOf, and the expression, quest, help and title data come from definitions in
 * Engine_GameGdb's database. Values clears each key it owns before filling it, so a key left over
 * from an earlier selection is written back as blank rather than kept. Two static caches are
 * shared across calls: _effectsCache holds the last expression's effects, so Active (via
 * EffectCountOf) and Values read them only once, and _renownBands is loaded on first use. Text
 * finds a property's string tag up the Definition chain, and Babel localizes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using static Peldelix.Titles.Fable2.Fable2Bridge;
using Godot;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Host;
using Peldelix.Text;
using Peldelix.Ui;
using static Peldelix.Host.HostBridge;

namespace Peldelix.Titles.Fable2
{
    /// <summary>The logbook's page data, built from the game's own records: the subject page
    /// the selected row opens, the morality, renown, attractiveness, stats and dog pages, the
    /// help topics, the selected expression and its effects, and the completed quests with
    /// their titles, rewards, descriptions and conclusions.</summary>
    public static class Engine_UiLogbookPage
    {
        // The subject pages; the selected row's page is the one shown.
        private static readonly string[] SubjectPages =
        {
            "Foreground.Book.Pages.MoralityPage",
            "Foreground.Book.Pages.ExpressionsPage",
            "Foreground.Book.Pages.CompletedQuestsPage",
            "Foreground.Book.Pages.RenownPage",
            "Foreground.Book.Pages.AttractivenessPage",
            "Foreground.Book.Pages.StatsPage",
            "Foreground.Book.Pages.DogPage",
            "Foreground.Book.Pages.HelpPage",
        };
        const int MeterSlide = 1;    // the meters' slide prop (the slider_pip/zoomed rungs)
        const int OpenSlide = 1;    // the book element's slide prop — the logbook window's place in the menu
        private static readonly int[] MoralityEventTypes = { 60, 64 };   // Morality row / Purity row
        const int QuestsEventType = 62;
        /// <summary>
        /// A quest row's combined id minus this base indexes the priority-sorted quest list; for
        /// example, id 1002 selects the third quest.
        /// </summary>
        const int QuestKeyBase = 1000;
        const string QuestTitle = "CompletedQuestsPage.Contents.Title";
        const string QuestDescription = "CompletedQuestsPage.Contents.Quests.DescriptionValue";
        const int HelpEventType = 69;
        /// <summary>
        /// A help row's combined id minus this base indexes HelpSubjects: id 239 is CAMERA and id
        /// 254 is FOLLOWERS, the sixteenth and last.
        /// </summary>
        const int HelpKeyBase = 239;
        const string HelpTitle = "HelpPage.Contents.Title";
        const string HelpText = "HelpPage.Contents.LogBook.Text";
        const string ExpressionTitle = "ExpressionsPage.Title";
        const string ExpressionDescription = "ExpressionsPage.Contents.Description";
        const int ExpressionsEventType = 61;
        const int RenownEventType = 65;
        static readonly string[] HelpSubjects =     // the help subject keys, in id order
        {
            "CAMERA", "MELEE", "BRUTAL", "WILL", "RANGED", "SKILL", "SAFETY", "HOUSE",
            "SHOP", "PEOPLE", "DOG", "MARRIAGE", "EXPERIENCE", "COOP", "RENOWN", "FOLLOWERS",
        };
        /// <summary>
        /// Index i of hero.Attractiveness fills row i; rows past the end of that array are written
        /// blank.
        /// </summary>
        private static readonly string[] AttractivenessRows =
        {
            "Attractiveness.ClothingValue", "Attractiveness.HairValue", "Attractiveness.BeardValue",
            "Attractiveness.MoustacheValue", "Attractiveness.MakeupValue", "Attractiveness.TattooValue",
            "Attractiveness.PurityCorruptionValue", "Attractiveness.MuscleValue", "Attractiveness.FatnessValue",
            "Attractiveness.ScarsValue", "Attractiveness.HomeBonusValue",
        };
        /// <summary>
        /// Each key is prefixed with "RenownPage.Contents.LogBook.Renown."; all six rows get the
        /// same level caption.
        /// </summary>
        private static readonly string[] RenownRegionRows =
        {
            "BowerstoneValue", "RavenscarValue", "WestcliffValue",
            "BloodstoneValue", "FairfaxValue", "BowerlakeValue",
        };
        /// <summary>
        /// Band splits a 0..1 fraction into three bands: below 0.375 is the low band, above 0.625
        /// the high band, and the range between, both ends included, is NEUTRAL.
        /// </summary>
        const float LowBand = 0.375f, HighBand = 0.625f;
        const uint LogbookScreenId = 17;    // the logbook screen
        const string ExpressionIcon = "ExpressionsPage.Contents.Icon";
        const int EffectSlots = 4;          // the Expressions page's Effect1..Effect4 rows
        /// <summary>
        /// Hash of the component name that ExpressionEffects searches for up an expression's
        /// Definition chain.
        /// </summary>
        private static readonly uint EffectsComponent = Engine_GameHash.Fnv1("Effects");
        /// <summary>
        /// The last expression id and its effect list. Values and EffectCountOf both read it, so
        /// the definition is searched only once per selected expression.
        /// </summary>
        private static (uint Id, List<(string Name, float Effect)> Effects) _effectsCache;
        /// <summary>
        /// Null until RenownLevelTag first runs; after that it holds the sorted thresholds for the
        /// rest of the process, even when empty.
        /// </summary>
        private static float[] _renownBands;

        /// <summary>
        /// Which elements are shown: the selected row's subject page, and on the Expressions
        /// page one effect row per effect the selected expression carries.
        /// </summary>
        public static IReadOnlyDictionary<string, bool> Active(Engine_UiExpandableMenu.Item row)
        {
            // Every subject page starts false, so only the selected row's page ends up active and
            // pages from an earlier selection are switched off.
            Dictionary<string, bool> active = new Dictionary<string, bool>();
            foreach (string page in SubjectPages)
                active[page] = false;
            if (row != null)
            {
                string subject = SubjectPageOf(row.EventType);
                if (subject != null)
                    active[subject] = true;
            }

            // The description's inline icon is hidden in every case.
            active["Foreground.Book.Pages.ExpressionsPage.Contents.Description.InlineIcon"] = false;
            // Zero for a null or non-expression row. For an expression row this may search the
            // definition and fill _effectsCache.
            int effects = EffectCountOf(row);
            for (int slot = 0; slot < EffectSlots; slot++)
            {
                // With two effects, Effect1/EffectValue1 and Effect2/EffectValue2 are shown and
                // slots 3 and 4 are hidden.
                bool shown = slot < effects;
                active[$"Foreground.Book.Pages.ExpressionsPage.Contents.Effects.Effect{slot + 1}"] = shown;
                active[$"Foreground.Book.Pages.ExpressionsPage.Contents.Effects.EffectValue{slot + 1}"] = shown;
            }

            // The Stats caption and divider line are shown only when at least one effect exists.
            active["Foreground.Book.Pages.ExpressionsPage.Contents.Effects.Stats"] = effects > 0;
            active["Foreground.Book.Pages.ExpressionsPage.Contents.Effects.line"] = effects > 0;
            return active;
        }

        /// <summary>
        /// The slider pips' placement: x = 440 * f - 210 with the fraction clamped to 0..1,
        /// y = 0, z = -1. The selected subject page's Contents is reset to the origin.
        /// </summary>
        public static IReadOnlyDictionary<string, Vector3> Positions(
            Engine_UiExpandableMenu.Item row, HeroDerived hero)
        {
            // Only the keys written here are touched. When the hero is unknown, the three pips are
            // left out entirely rather than moved.
            Dictionary<string, Vector3> touch = new Dictionary<string, Vector3>(4);
            if (row != null)
            {
                string subject = SubjectPageOf(row.EventType);
                if (subject != null)
                    touch[subject + ".Contents"] = Vector3.Zero;
            }
            if (hero.Known)
            {
                touch["Foreground.Book.Pages.MoralityPage.Contents.LogBook.Morality.slider.grp.pip"] =
                    Pip(hero.MoralityFraction);
                touch["Foreground.Book.Pages.MoralityPage.Contents.LogBook.Morality.slider2.grp.pip"] =
                    Pip(hero.PurityFraction);
                touch["Foreground.Book.Pages.AttractivenessPage.Contents.LogBook.slider.grp.pip"] =
                    Pip(hero.AttractivenessFraction);
            }
            return touch;
        }

        /// <summary>
        /// Maps a 0..1 fraction onto x from -210 to 230: 0 gives -210, 0.5 gives 10, 1 gives 230,
        /// and 1.4 is clamped to 1 first.
        /// </summary>
        private static Vector3 Pip(float value)
            => new Vector3(Mathf.Clamp(value, 0, 1) * 440f - 210f, 0f, -1f);

        /// <summary>
        /// Event types 60 and 64 both open the Morality page. Any type not listed returns null, and
        /// callers then select or move no page.
        /// </summary>
        private static string SubjectPageOf(int eventType)
        {
            switch (eventType)
            {
                case 60: case 64: return "Foreground.Book.Pages.MoralityPage";
                case 61: return "Foreground.Book.Pages.ExpressionsPage";
                case 62: return "Foreground.Book.Pages.CompletedQuestsPage";
                case 65: return "Foreground.Book.Pages.RenownPage";
                case 66: return "Foreground.Book.Pages.AttractivenessPage";
                case 67: return "Foreground.Book.Pages.StatsPage";
                case 68: return "Foreground.Book.Pages.DogPage";
                case 69: return "Foreground.Book.Pages.HelpPage";
                default: return null;
            }
        }

        /// <summary>
        /// The slides: the dog's meters (never below 0), the selected subject page opened,
        /// and the fixed slide for the morality, purity and attractiveness sliders and the
        /// stats and renown scrollbars.
        /// </summary>
        public static IReadOnlyDictionary<string, int> Slides(
            Engine_UiExpandableMenu.Item row, HeroDerived hero)
        {
            // The dog meters are written only when the dog is known, and a negative amount such as
            // -3 is shown as slide 0.
            Dictionary<string, int> slides = new Dictionary<string, int>(6);
            if (hero.DogKnown)
            {
                slides["Foreground.Book.Pages.DogPage.Contents.LogBook.Dog.CombatAmount"] =
                    Math.Max(0, hero.DogCombat);
                slides["Foreground.Book.Pages.DogPage.Contents.LogBook.Dog.SearchingAmount"] =
                    Math.Max(0, hero.DogSearching);
            }

            // The selected page gets OpenSlide; unselected pages get no slide entry.
            if (row != null)
            {
                string subject = SubjectPageOf(row.EventType);
                if (subject != null)
                    slides[subject] = OpenSlide;
            }

            slides["Foreground.Book.Pages.MoralityPage.Contents.LogBook.Morality.slider"] = MeterSlide;    // the morality_slider row — slider_pip
            slides["Foreground.Book.Pages.MoralityPage.Contents.LogBook.Morality.slider2"] = MeterSlide;   // the purity_slider row
            slides["Foreground.Book.Pages.AttractivenessPage.Contents.LogBook.slider"] = MeterSlide;      // the appearance_slider row
            slides["Foreground.Book.Pages.StatsPage.Contents.LogBook.Scrollbar"] = MeterSlide;            // stats_scrollbar (zoomed)
            slides["Foreground.Book.Pages.RenownPage.Contents.LogBook.Scrollbar"] = MeterSlide;           // renown_scrollbar (zoomed)
            return slides;
        }

        // The Stats page's rows, from the logbook screen's template.
        private static IReadOnlyList<(int Field, string Key)> StatRows =>
            Engine_UiTemplates.Screen(LogbookScreenId)?.StatFields ?? [];

        /// <summary>
        /// The pages' texts: the hero pages, the stats overridden by the orb view when one is
        /// given, the help page, the completed quest page, and for an expression row its
        /// title, description and up to four effects with their percentages.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Values(
            Engine_UiExpandableMenu.Item row, HeroDerived hero, List<CompletedQuest> quests,
            Engine_BabelDatabase strings, LogbookOrbView orb = null)
        {
            // The expression title and description are blanked first, so a non-expression row
            // leaves them empty.
            Dictionary<string, string> values = new Dictionary<string, string>(10)
            {
                [ExpressionTitle] = string.Empty,       // clear first
                [ExpressionDescription] = string.Empty,
            };
            // HeroPages writes every Stats.* key first, so the orb loop below overwrites those
            // hero values.
            HeroPages(values, hero, strings);
            if (orb != null)
            {
                values["StatsPage.Contents.LogBook.Title"] = orb.Name;   // the orb's name overrides the title
                // A field index outside orb.Stats gives an empty string rather than a value.
                foreach ((int field, string key) in StatRows)
                    values["Stats." + key] = field >= 0 && field < orb.Stats.Length
                        ? orb.Stats[field].ToString(CultureInfo.InvariantCulture) : string.Empty;
            }

            // HelpPage and QuestsPage each blank their own keys before checking whether the row is
            // theirs.
            HelpPage(values, row, strings);
            QuestsPage(values, row, quests, strings);

            // Only Expressions rows go on to the definition lookup below.
            if (row == null || row.EventType != ExpressionsEventType)
            {
                return values;
            }

            // The record id combines IdHigh shifted 16 bits with the low 16 bits of IdLow: IdHigh
            // 0x12 and IdLow 0x3456 give 0x123456.
            uint id = (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF));
            GdbMulti multi = Engine_GameGdb.Database;
            // If the database is null or has no record for the id, the row's name is tried next; a
            // row with neither returns the values built so far.
            if (multi == null || !multi.TryLookup(id, out GdbCursor definition))
            {
                if (!Engine_GameGdb.TryLookup(row.Name ?? string.Empty, out definition))
                {
                    return values;
                }
            }

            // Read again because the name lookup can succeed when the first read was null; with no
            // database, no text can be resolved.
            multi = Engine_GameGdb.Database;
            if (multi == null)
            {
                return values;
            }

            // An unresolved or unlocalized tag yields an empty string, which triggers the label
            // fallback below.
            string tag = Babel(strings, Text(multi, definition, "NameTag"));
            // The title is the NameTag; empty for a category, so the event's own label stands in.
            values[ExpressionTitle] = tag.Length == 0 ? row.StatedLabel ?? string.Empty : tag;
            values[ExpressionDescription] = Babel(strings,
                Text(multi, definition, "ExpressionDescriptionTextTag"));

            // Served from _effectsCache when EffectCountOf has already built the list for this id.
            List<(string Name, float Effect)> effects = ExpressionEffects(multi, definition, id);
            for (int slot = 0; slot < EffectSlots; slot++)
            {
                string icon = slot < effects.Count ? Babel(strings, effects[slot].Name) : string.Empty;
                // The fraction is scaled by 100 and cut to an integer: 0.5 shows "50%", -0.25
                // shows "-25%".
                string amount = slot < effects.Count
                    ? $"{(int)(effects[slot].Effect * 100)}%" : string.Empty;
                // Slots past the effect count are written blank, so a shorter list clears the
                // leftovers from a longer one.
                values[$"ExpressionsPage.Contents.Effects.Effect{slot + 1}"] = icon;
                values[$"ExpressionsPage.Contents.Effects.EffectValue{slot + 1}"] = amount;
            }

            return values;
        }

        /// <summary>
        /// The ExpressionsPage.Contents.Icon texture: the selected expression's
        /// "IconGraphic" resolved to its resource path hash.
        /// </summary>
        public static IReadOnlyDictionary<string, uint> Textures(Engine_UiExpandableMenu.Item row)
        {
            // Holds at most the icon key; any failed step returns it empty.
            var touch = new Dictionary<string, uint>(1);
            if (row == null || row.EventType != ExpressionsEventType)
            {
                return touch;
            }

            GdbMulti multi = Engine_GameGdb.Database;
            if (multi == null)
            {
                return touch;
            }

            uint id = (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF));
            // Same lookup order as Values: the combined id first, then the row's name.
            if (!multi.TryLookup(id, out GdbCursor definition)
                && !Engine_GameGdb.TryLookup(row.Name ?? string.Empty, out definition))
            {
                return touch;
            }

            // An expression with no IconGraphic gets no texture entry.
            string icon = Text(multi, definition, "IconGraphic");
            if (icon.Length != 0)
            {
                // The texture is addressed by the resource path hash, not by the path string.
                touch[ExpressionIcon] = Engine_GameHash.ResourcePath(icon);
            }

            return touch;
        }

        // The effects inherit along the Definition chain, so find them at any ancestor.
        private static List<(string Name, float Effect)> ExpressionEffects(
            GdbMulti multi, GdbCursor definition, uint id)
        {
            // The cache is matched on the id alone.
            if (_effectsCache.Id == id && _effectsCache.Effects != null)
            {
                return _effectsCache.Effects;
            }

            var effects = new List<(string, float)>();
            // The Effects component is found anywhere up the chain; its value is a blob id that is
            // looked up as the table holding the opinion properties.
            if (multi.TryFindInherited(definition, EffectsComponent, 6, out _,
                out uint blob, out _) && multi.TryLookup(blob, out GdbCursor table))
            {
                // The effects keep OpinionFields order: if only Poshness and Romance are set,
                // Poshness takes slot 1 and Romance slot 2.
                foreach ((string property, string stringId) in OpinionFields)
                {
                    if (multi.TryFindInherited(table, Engine_GameHash.Fnv1(property), 3, out _,
                        out uint raw, out _))
                    {
                        // The raw 32-bit field is reinterpreted as a float, not converted from an
                        // integer.
                        float effect = BitConverter.Int32BitsToSingle((int)raw);
                        // Zero-valued properties are dropped, so only the properties that change
                        // an opinion take slots.
                        if (effect != 0f)
                        {
                            effects.Add((stringId, effect));
                        }
                    }
                }
            }

            // An empty list is cached too, so an expression without effects is not searched again.
            _effectsCache = (id, effects);
            return effects;
        }

        // The number of effects the selected expression row carries.
        private static int EffectCountOf(Engine_UiExpandableMenu.Item row)
        {
            // Non-expression rows and a missing database both count zero effects.
            GdbMulti multi = Engine_GameGdb.Database;
            if (row == null || row.EventType != ExpressionsEventType || multi == null)
            {
                return 0;
            }

            // Same id composition as Values, so the cache key matches.
            uint id = (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF));
            if (_effectsCache.Id == id && _effectsCache.Effects != null)
            {
                return _effectsCache.Effects.Count;
            }

            // Only the id lookup is tried here; if it misses, the count is zero.
            return multi.TryLookup(id, out GdbCursor definition)
                ? ExpressionEffects(multi, definition, id).Count
                : 0;
        }

        private static void QuestsPage(
            Dictionary<string, string> values, Engine_UiExpandableMenu.Item row,
            List<CompletedQuest> quests, Engine_BabelDatabase strings)
        {
            // Blanked first, so every early return below leaves the quest page empty.
            values[QuestTitle] = string.Empty;
            values[QuestDescription] = string.Empty;
            if (row == null || row.EventType != QuestsEventType || quests.Count == 0)
            {
                return;
            }

            // Subtracting the int base from the uint id is done in long arithmetic, so an id below
            // 1000 gives a negative key (999 gives -1) instead of wrapping.
            long key = (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF)) - QuestKeyBase;
            // A key of 0 up to quests.Count - 1 is valid; a key of quests.Count or more returns
            // with the page blank.
            if (key < 0 || key >= quests.Count)
            {
                return;
            }

            // Sorted by priority, highest first, ties in collection order — the sort this
            // row's index belongs to.
            CompletedQuest quest = quests
                .Select((q, at) => (q, at))
                .OrderByDescending(pair => Priority(pair.q.Record))
                .ThenBy(pair => pair.at)
                .Select(pair => pair.q)
                .ToList()[(int)key];
            if (!Engine_GameGdb.TryLookupHash(quest.Record, out GdbCursor definition))
            {
                return;    // the key's hash is not one the game names
            }

            GdbMulti multi = Engine_GameGdb.Database;
            if (multi == null)
            {
                return;
            }

            // The quest's NameTag, localized; empty when either step finds nothing.
            values[QuestTitle] = Babel(strings, Text(multi, definition, "NameTag"));

            // The page's description: the rewards block (reward items, gold, renown), then the
            // quest's description, then the conclusion the quest recorded, if any.
            var description = new StringBuilder();
            // Localized names of the quest's reward items; those without a name are already
            // dropped.
            List<string> rewards = RewardItems(multi, definition, strings);
            // Gold and renown lines appear only for positive amounts.
            bool gold = quest.Money > 0;
            bool renown = quest.Renown > 0;
            // The Rewards heading is written only when there is at least one item, gold or renown.
            if (rewards.Count > 0 || gold || renown)
            {
                // The <s1> markup wraps the heading, and <br> breaks lines in the rich text.
                description.Append("<s1>")
                    .Append(Babel(strings, "GUI_SCREEN_WORLD_MAP_QUESTS_PAGE_REWARDS"))
                    .Append("</s1><br>");
                if (rewards.Count > 0)
                {
                    foreach (string item in rewards)
                    {
                        description.Append("<bullet.img> ").Append(item).Append("<br>");
                    }
                    // An extra break separates the item list from the gold and renown lines.
                    description.Append("<br>");
                }

                if (gold)
                {
                    description.Append("<gold_img> ")
                        .Append(Babel(strings, "GUI_SCREEN_WORLD_MAP_QUESTS_PAGE_MONEY")).Append(' ')
                        .Append(quest.Money.ToString(CultureInfo.InvariantCulture)).Append("<br><br>");
                }
                if (renown)
                {
                    description.Append("<bullet.img> ")
                        .Append(Babel(strings, "GUI_SCREEN_WORLD_MAP_QUESTS_PAGE_RENOWN")).Append(' ')
                        .Append(quest.Renown.ToString(CultureInfo.InvariantCulture)).Append("<br><br>");
                }
            }

            // The Description section is always written, even when the description tag resolves to
            // empty.
            description.Append("<s1>")
                .Append(Babel(strings, "GUI_SCREEN_WORLD_MAP_QUESTS_PAGE_DESCRIPTION"))
                .Append("</s1><br>").Append(Babel(strings, Text(multi, definition, "DescriptionTag")))
                .Append("<br><br>");
            // The Conclusion section appears only when the quest recorded a conclusion tag.
            if (!string.IsNullOrEmpty(quest.Conclusion))
            {
                description.Append("<s1>")
                    .Append(Babel(strings, "GUI_SCREEN_LOGBOOK_COMPLETED_QUESTS_CONCLUSION"))
                    .Append("</s1><br>").Append(Babel(strings, quest.Conclusion)).Append("<br><br>");
            }

            // Values reads this after QuestsPage returns; the early returns above leave it blank.
            values[QuestDescription] = description.ToString();
        }

        /// <summary>
        /// Each Property is hashed with Fnv1 and searched in the Effects table; StringId is the
        /// caption Values localizes for that effect's slot.
        /// </summary>
        private static readonly (string Property, string StringId)[] OpinionFields =
        {
            ("Attractiveness", "GUI_SCREEN_APPEARANCE_ATTRACTIVENESS"),
            ("Poshness", "GUI_SCREEN_APPEARANCE_POSHNESS"),
            ("Friendliness", "GUI_SCREEN_APPEARANCE_FRIENDLINESS"),
            ("Politeness", "GUI_SCREEN_APPEARANCE_POLITENESS"),
            ("Ridiculousness", "GUI_SCREEN_APPEARANCE_RIDICULOUSNESS"),
            ("Entertainment", "GUI_SCREEN_APPEARANCE_ENTERTAINMENT"),
            ("Romance", "GUI_SCREEN_APPEARANCE_ROMANCE"),
            ("Extroversion", "GUI_SCREEN_APPEARANCE_EXTROVERSION"),
            ("Morality", "GUI_SCREEN_APPEARANCE_MORALITY"),
            ("Scariness", "GUI_SCREEN_APPEARANCE_SCARINESS"),
            ("Crudeness", "GUI_SCREEN_APPEARANCE_CRUDENESS"),
            ("Raunchiness", "GUI_SCREEN_APPEARANCE_RAUNCHINESS"),
            ("Purity", "GUI_SCREEN_APPEARANCE_PURITY"),
            ("Funny", "GUI_SCREEN_APPEARANCE_FUNNY"),
            ("Aggressiveness", "GUI_SCREEN_APPEARANCE_AGGRESSIVENESS"),
            ("Childishness", "GUI_SCREEN_APPEARANCE_CHILDISHNESS"),
            ("MoralityGood", "GUI_SCREEN_APPEARANCE_MORALITYGOOD"),
            ("MoralityEvil", "GUI_SCREEN_APPEARANCE_MORALITYEVIL"),
            ("Rudeness", "GUI_SCREEN_APPEARANCE_RUDENESS"),
            ("Ugliness", "GUI_SCREEN_APPEARANCE_UGLINESS"),
            ("Transvestism", "GUI_SCREEN_APPEARANCE_TRANSVESTISM"),
        };

        /// <summary>
        /// A quest whose record is not found sorts with priority 0, among the lowest shown.
        /// </summary>
        private static int Priority(uint record) =>
            Engine_GameGdb.TryLookupHash(record, out GdbCursor definition)
                ? Engine_AbilityRecords.IntOn(definition, "DisplayPriority")
                : 0;

        // The quest's RewardItems refs each name a record whose InventoryItemComponent
        // carries the NameTag.
        private static List<string> RewardItems(
            GdbMulti multi, GdbCursor quest, Engine_BabelDatabase strings)
        {
            // Returned empty when the quest has no RewardItems reference.
            var items = new List<string>();
            if (!Engine_AbilityRecords.TryRef(multi, quest, "RewardItems", out GdbCursor refs))
            {
                return items;
            }

            // Each inherited field of the refs record is one reward element; only its value, a
            // record id, is used.
            foreach ((_, _, uint element) in multi.InheritedFields(refs))    // one per element
            {
                // A zero element, an unknown record or a record without an InventoryItemComponent
                // is skipped.
                if (element != 0
                    && multi.TryLookup(element, out GdbCursor reward)
                    && Engine_AbilityRecords.TryRef(
                        multi, reward, "InventoryItemComponent", out GdbCursor component))
                {
                    string name = Babel(strings, Text(multi, component, "NameTag"));
                    // Items whose name localizes to empty are left off the list.
                    if (name.Length != 0)
                    {
                        items.Add(name);
                    }
                }
            }

            return items;
        }

        // The help row's key — id minus HelpKeyBase — indexes the subject list; the title and
        // text come from that subject's TEXT_TUTORIAL_MENU_n_NAME / TEXT_TUTORIAL_MENU_n_DESC.
        private static void HelpPage(
            Dictionary<string, string> values, Engine_UiExpandableMenu.Item row, Engine_BabelDatabase strings)
        {
            // Blanked first, so non-help rows and out-of-range keys leave the help page empty.
            values[HelpTitle] = string.Empty;
            values[HelpText] = string.Empty;
            if (row == null || row.EventType != HelpEventType)
            {
                return;
            }

            // Long arithmetic as in QuestsPage: id 241 gives key 2, which is BRUTAL; id 238 gives
            // -1 and returns.
            long key = (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF)) - HelpKeyBase;
            if (key < 0 || key >= HelpSubjects.Length)
            {
                return;
            }

            string subject = HelpSubjects[key];
            // For BRUTAL the tags are TEXT_TUTORIAL_MENU_BRUTAL_NAME and
            // TEXT_TUTORIAL_MENU_BRUTAL_DESC.
            values[HelpTitle] = Babel(strings, "TEXT_TUTORIAL_MENU_" + subject + "_NAME");
            values[HelpText] = Babel(strings, "TEXT_TUTORIAL_MENU_" + subject + "_DESC");
        }

        private static void HeroPages(
            Dictionary<string, string> values, HeroDerived hero, Engine_BabelDatabase strings)
        {
            // Clear every hero page's writes first.
            values["MoralityPage.Contents.LogBook.Morality.Name"] = string.Empty;
            // Every key cleared here is either filled below or left blank when the hero, dog or
            // stats are unknown.
            values["MoralityPage.Contents.LogBook.Morality.Desc"] = string.Empty;
            values["MoralityPage.Contents.LogBook.Title"] = string.Empty;
            values["RenownPage.Contents.LogBook.Title"] = string.Empty;
            values["AttractivenessPage.Contents.LogBook.Title"] = string.Empty;
            values["StatsPage.Contents.LogBook.Title"] = string.Empty;
            values["DogPage.Contents.LogBook.Title"] = string.Empty;
            values["Dog.CombatAmount"] = string.Empty;
            values["Dog.SearchingAmount"] = string.Empty;
            values["Dog.CurrentStateAmount"] = string.Empty;
            // StatRows gives the same keys that Values and the stat fill below use.
            foreach ((_, string key) in StatRows)
                values["Stats." + key] = string.Empty;
            foreach (string row in AttractivenessRows)
                values[row] = string.Empty;
            values["RenownPage.Contents.LogBook.Renown.CurrentStateValue"] = string.Empty;

            // The morality grid's axis captions.
            values["MoralityPage.Contents.LogBook.Morality.Evil"] =
                Babel(strings, "GUI_SCREEN_PERSONALITY_MORALITY_EVIL");
            values["MoralityPage.Contents.LogBook.Morality.Good"] =
                Babel(strings, "GUI_SCREEN_PERSONALITY_MORALITY_GOOD");
            values["MoralityPage.Contents.LogBook.Morality.Corrupt"] =
                Babel(strings, "GUI_SCREEN_PERSONALITY_MORALITY_CORRUPT");
            values["MoralityPage.Contents.LogBook.Morality.Pure"] =
                Babel(strings, "GUI_SCREEN_PERSONALITY_MORALITY_PURE");

            // With the hero unknown, only the four axis captions carry text and every other hero
            // key stays blank.
            if (!hero.Known)
            {
                return;
            }

            // Morality 0.8 with purity 0.2 selects
            // GUI_SCREEN_PERSONALITY_MORALITY_GOOD_CORRUPT_NAME and _DESC; 0.5 on both gives
            // NEUTRAL_NEUTRAL.
            string moral = Band(hero.MoralityFraction, "EVIL", "GOOD");
            string pure = Band(hero.PurityFraction, "CORRUPT", "PURE");
            values["MoralityPage.Contents.LogBook.Morality.Name"] =
                Babel(strings, $"GUI_SCREEN_PERSONALITY_MORALITY_{moral}_{pure}_NAME");
            values["MoralityPage.Contents.LogBook.Morality.Desc"] =
                Babel(strings, $"GUI_SCREEN_PERSONALITY_MORALITY_{moral}_{pure}_DESC");

            // One title is shared by the Morality, Renown, Attractiveness and Stats pages.
            string title = Title(hero.TitleTag, strings);
            values["MoralityPage.Contents.LogBook.Title"] = title;
            values["RenownPage.Contents.LogBook.Title"] = title;

            // The raw renown number, formatted without culture-specific grouping.
            values["RenownPage.Contents.LogBook.Renown.CurrentStateValue"] =
                hero.Renown.ToString(CultureInfo.InvariantCulture);
            // Every region row carries the same renown level caption; past the last band
            // the rows stay blank.
            string regionLevel = RenownLevelTag(hero.Renown);
            // A non-empty level tag is localized; if no string exists for it, Babel also yields
            // empty.
            string levelText = regionLevel.Length == 0 ? string.Empty : Babel(strings, regionLevel);
            foreach (string row in RenownRegionRows)
                values["RenownPage.Contents.LogBook.Renown." + row] = levelText;
            values["AttractivenessPage.Contents.LogBook.Title"] = title;
            values["StatsPage.Contents.LogBook.Title"] = title;
            // The dog page's heading is the dog's name, else its name key's string; with
            // neither, the heading is left unwritten.
            if (hero.DogKnown && !string.IsNullOrEmpty(hero.DogName))
            {
                values["DogPage.Contents.LogBook.Title"] = hero.DogName;
            }
            else if (hero.DogKnown && strings != null && strings.TryGetString(hero.DogNameKey, out string dogName))
            {
                values["DogPage.Contents.LogBook.Title"] = dogName;
            }
            else
            {
                // The blank written while clearing is removed, so this key is absent from the
                // result.
                values.Remove("DogPage.Contents.LogBook.Title");
            }
            // Without stats, the Stats.* keys stay at the blanks written above.
            if (hero.StatsKnown)
            {
                foreach ((int field, string key) in StatRows)
                    values["Stats." + key] = hero.Stat(field).ToString(CultureInfo.InvariantCulture);
            }
            if (hero.DogKnown)
            {
                // The text shows the raw dog amounts, while Slides clamps its meters at 0.
                values["Dog.CombatAmount"] = hero.DogCombat.ToString(CultureInfo.InvariantCulture);
                values["Dog.SearchingAmount"] = hero.DogSearching.ToString(CultureInfo.InvariantCulture);
                // States 1 to 7 have their own captions; any other state shows the normal caption.
                values["Dog.CurrentStateAmount"] = Babel(strings, DogStateTag(hero.DogState));
            }

            // Each value is cut to an integer before formatting: 7.9 shows "7".
            for (int at = 0; at < AttractivenessRows.Length; at++)
            {
                values[AttractivenessRows[at]] = at < hero.Attractiveness.Length
                    ? ((int)hero.Attractiveness[at]).ToString(CultureInfo.InvariantCulture)
                    : string.Empty;
            }
        }

        // Region level caption index from RegionRenownBands (ascending thresholds; level n
        // means the renown exceeds n bands).
        private static string RenownLevelTag(int renown)
        {
            // The bands load once. An empty result is cached too, and then every renown value maps
            // to no caption.
            if (_renownBands == null)
            {
                var bands = new List<float>();
                GdbMulti multi = Engine_GameGdb.Database;
                // The RegionRenownBands record is looked up by the Fnv1 hash of its name.
                if (multi != null && multi.TryLookup(Engine_GameHash.Fnv1("RegionRenownBands"),
                    out GdbCursor def))
                {
                    // Only Int and Float fields are read as thresholds; fields of any other type
                    // are skipped.
                    foreach ((uint _, GdbFieldType type, uint raw)
                        in multi.InheritedFields(def))
                    {
                        if (type == GdbFieldType.Int)
                            bands.Add((int)raw);
                        else if (type == GdbFieldType.Float)
                            bands.Add(BitConverter.Int32BitsToSingle((int)raw));
                    }
                }
                // Sorted ascending so the level equals the count of thresholds strictly passed.
                bands.Sort();
                _renownBands = bands.ToArray();
                // Logged once, when the bands are first loaded.
                GD.Print("[logbook] RegionRenownBands: "
                    + (_renownBands.Length == 0 ? "NOT FOUND" : string.Join(", ", _renownBands)));
            }
            // With bands 10, 50, 100: renown 60 passes two bands and gives LEVEL_2, renown 50
            // gives LEVEL_1, and renown 150 reaches level 3, the band count, so the result is
            // empty.
            int level = 0;
            foreach (float threshold in _renownBands)
                if (renown > threshold) level++;
            // Past the last band no caption is written and the rows stay blank.
            return level < _renownBands.Length ? $"GUI_SCREEN_PERSONALITY_RENOWN_LEVEL_{level}" : string.Empty;
        }

        // The dog's state caption; any other state is normal.
        private static string DogStateTag(int state) => state switch
        {
            1 => "GUI_SCREEN_LOGBOOK_DOG_STATE_HAPPY",
            2 => "GUI_SCREEN_LOGBOOK_DOG_STATE_ALERT",
            3 => "GUI_SCREEN_LOGBOOK_DOG_STATE_ANGRY",
            4 => "GUI_SCREEN_LOGBOOK_DOG_STATE_HEELING",
            5 => "GUI_SCREEN_LOGBOOK_DOG_STATE_SCARED",
            6 => "GUI_SCREEN_LOGBOOK_DOG_STATE_SAD",
            7 => "GUI_SCREEN_LOGBOOK_DOG_STATE_LEADING",
            _ => "GUI_SCREEN_LOGBOOK_DOG_STATE_NORMAL",
        };

        /// <summary>
        /// The comparisons are strict, so exactly 0.375 or 0.625 falls in NEUTRAL.
        /// </summary>
        private static string Band(float fraction, string low, string high)
            => fraction < LowBand ? low : fraction > HighBand ? high : "NEUTRAL";

        // The hero title handle names a record whose HeroTitleComponent's TextTag is the
        // title; no handle, no title.
        private static string Title(string handle, Engine_BabelDatabase strings)
        {
            // The handle is parsed as hexadecimal, so "1A2B" names record 0x1A2B; an empty,
            // unparsable or zero handle gives no title.
            if (string.IsNullOrEmpty(handle)
                || !uint.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint record)
                || record == 0)
            {
                return string.Empty;
            }

            GdbMulti multi = Engine_GameGdb.Database;
            // An unknown record also gives an empty title.
            if (multi == null || !multi.TryLookup(record, out GdbCursor definition))
            {
                return string.Empty;
            }

            // The HeroTitleComponent may be on any ancestor; its value is the record whose TextTag
            // is localized.
            return multi.TryFindInherited(
                definition, Engine_GameHash.Fnv1("HeroTitleComponent"), 6, out _,
                out uint component, out _) && multi.TryLookup(component, out GdbCursor titleRecord)
                    ? Babel(strings, Text(multi, titleRecord, "TextTag"))
                    : string.Empty;
        }

        // First property anywhere up the Definition chain, resolved through the string block.
        internal static string Text(GdbMulti multi, GdbCursor at, string property)
        {
            // origin is the record where the property was found, and value indexes that record's
            // view name table; an invalid origin counts as not found.
            if (!multi.TryFindInherited(
                at, Engine_GameHash.Fnv1(property), 4, out GdbCursor origin, out uint value, out _)
                || !origin.Valid)
            {
                return string.Empty;
            }

            // A value missing from the Names table resolves to an empty tag.
            return origin.View.Names.TryGetValue(value, out string tag) ? tag : string.Empty;
        }

        // A text tag's localized string, or empty when there is none.
        internal static string Babel(Engine_BabelDatabase strings, string tag)
            => strings != null && !string.IsNullOrEmpty(tag)
                && strings.TryGetString(tag, out string text) ? text : string.Empty;
    }
}
