using System;
using System.Collections.Generic;
using System.Globalization;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

    /// <summary>
    /// The real-estate screen's own page, `Inventory/Estate`: the building's name, type, owner, values,
    /// variable figures, bonuses, address and history, keyed by the page's markup ids.
    /// </summary>
    public static class Engine_UiRealEstatePage
    {
        /// <summary>Markup ids of the page's controls.</summary>
        private const string Title = "Page1.Contents.Title";
        private const string Type = "Page1.Contents.Type";
        private const string Star = "Page1.Contents.star";
        private const string OwnerLabel = "Page1.Group.Owner";
        private const string OwnerName = "Page1.Group.OwnerName";
        private const string BaseValue = "Page1.Group.BaseValueAmount";
        private const string Decoration = "Page1.Group.DecorationAmount";
        private const string Economy = "Page1.Group.EconomyAmount";
        private const string SalePrice = "Page1.Group.SalePriceAmount";
        private const string Bonuses = "Page1.Group.Bonuses";
        private const string BonusesList = "Page1.Group.BonusesList";
        private const string Page2Title = "Page2.Contents.Title";
        private const string Address = "Page2.Contents.Group.AddressAmount";
        private const string History = "Page2.Contents.Group.HistoryAmount";

        /// <summary>The babel tag symbols.</summary>
        private const string RenterTag = "GUI_SCREEN_REAL_ESTATE_RENTER";
        private const string OwnerOtherTag = "GUI_SCREEN_REAL_ESTATE_OWNER_OTHER";
        private const string TenantOtherTag = "GUI_SCREEN_REAL_ESTATE_TENANT_OTHER";
        private const string SellingFeesTag = "GUI_SCREEN_REAL_ESTATE_SELLING_FEES";
        private const string RentTag = "GUI_RENT";
        private const string ProfitTag = "GUI_SCREEN_REAL_ESTATE_PROFIT";
        private const string NotVacantTag = "GUI_SCREEN_REAL_ESTATE_NOT_VACANT";
        private const string OwnerKilledTag = "GUI_SCREEN_REAL_ESTATE_OWNER_KILLED";
        private const string HeroOpinionTag = "GUI_SCREEN_REAL_ESTATE_HERO_OPINION";
        private const string HouseLegendTag = "GUI_SCREEN_REAL_ESTATE_HOUSE_LEGEND";
        private const string ShopLegendTag = "GUI_SCREEN_REAL_ESTATE_SHOP_LEGEND";

        /// <summary>The type-mask bit that marks a house.</summary>
        private const uint HouseFunction = 1;

        /// <summary>The currency glyph — the renderer's own `GOLD`, `<gold_img>`.</summary>
        private const string Gold = "<gold_img>";
        /// <summary>The bonus list's bullet, "- ".</summary>
        private const string BonusBullet = "- ";

        /// <summary>
        /// The page's word-book, keyed by markup id — EMPTY for a building that is not known.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Values(
            Fable2Bridge.RealEstate estate, Engine_BabelDatabase strings)
        {
            var values = new Dictionary<string, string>(20);
            // An unknown building yields no entries at all, so Lines returns nothing for it
            // either.
            if (!estate.Known)
                return values;

            string name = Tag(estate.Record, NameField, strings);
            values[Title] = name;
            values[Page2Title] = name;
            values[Address] = Tag(estate.Record, AddressField, strings);

            // History is the anecdote AND the legend, "\n\n" between.
            string anecdotes = Tag(estate.Record, AnecdotesField, strings);
            // Bit 1 of the type mask picks the house legend. A building without that bit gets the
            // shop legend.
            string legend = Babel(strings, (estate.TypeMask & HouseFunction) != 0 ? HouseLegendTag : ShopLegendTag);
            // The separator is always added, so a known building's history is never empty. With no
            // anecdotes it is "\n\n" followed by the legend.
            values[History] = anecdotes + "\n\n" + legend;

            // A type outside the table's 0..11 leaves the slot empty, and Lines then drops that
            // line.
            values[Type] = estate.Type >= 0 && estate.Type < TypeTags.Length ? Babel(strings, TypeTags[estate.Type]) : string.Empty;

            // Owner: the renter under the renter tag when there is a tenant, else the hero's title when he
            // owns it, else the occupant or the building's unnamed owner.
            if (estate.HasTenant)
            {
                // Only the tenant case sets a label. Otherwise Lines falls back to the plain owner
                // caption.
                values[OwnerLabel] = Babel(strings, RenterTag);
                values[OwnerName] = estate.Occupant.Length != 0 ? estate.Occupant : Babel(strings, TenantOtherTag);
            }
            else if (estate.Owned)
                values[OwnerName] = HeroTitle(estate.TitleRecord, strings);
            else
                values[OwnerName] = estate.Occupant.Length != 0 ? estate.Occupant : Babel(strings, OwnerOtherTag);

            // Base value is what is left of `Value` once the economy and the decoration are taken out.
            values[BaseValue] = Money(estate.Value - estate.Economy - estate.Decoration);
            values[Decoration] = Money(estate.Decoration);
            values[Economy] = Money(estate.Economy);
            values[SalePrice] = Money(estate.SalePrice);

            // Page 1's variable slots, condition-selected.
            foreach (var row in VariableRows(estate, strings))
                values[row.Key] = row.Value;

            // Each bonus ends in "\n", so a non-empty list always has a trailing newline.
            string bonuses = BonusList(estate.BonusesRecord, strings);
            values[BonusesList] = bonuses;
            // The bonuses marker goes with its list — void when there are none.
            values[Bonuses] = bonuses.Length != 0 ? Babel(strings, "GUI_SCREEN_REAL_ESTATE_BONUSES") : string.Empty;
            return values;
        }

        /// <summary>The star slide's frame, when the building is known and has stars.</summary>
        public static IReadOnlyDictionary<string, int> Slides(Fable2Bridge.RealEstate estate) =>
            estate.Known && estate.Stars > 0 ? new Dictionary<string, int>(1) { [Star] = estate.Stars } : Engine_UiPageProviders.NoSlides;

        /// <summary>
        /// The page as lines: each caption with its value, a row with no value left out, then the bonuses,
        /// the address and the history. Empty when the building is unknown.
        /// </summary>
        public static IReadOnlyList<string> Lines(Fable2Bridge.RealEstate estate, Engine_BabelDatabase strings)
        {
            var lines = new List<string>(16);
            var v = Values(estate, strings);
            // A key the page did not set reads as empty.
            string V(string key) => v.TryGetValue(key, out string? s) ? s : string.Empty;
            void Line(string caption, string value)
            {
                // A row without a value is dropped even when it has a caption. An empty caption
                // prints the value alone.
                if (value.Length != 0)
                    lines.Add(caption.Length != 0 ? caption + " <s1>" + value + "</s1>" : value);
            }

            Line(string.Empty, V(Type));
            string ownerLabel = V(OwnerLabel);
            Line(ownerLabel is { Length: > 0 } ? ownerLabel : Babel(strings, "GUI_SCREEN_REAL_ESTATE_OWNER"),
                 V(OwnerName));
            Line(Babel(strings, "GUI_SCREEN_REAL_ESTATE_BASE_VALUE"), V(BaseValue));
            Line(Babel(strings, "GUI_SCREEN_REAL_ESTATE_DECORATION"), V(Decoration));
            Line(Babel(strings, "GUI_SCREEN_REAL_ESTATE_ECONOMY"), V(Economy));
            Line(Babel(strings, "GUI_SCREEN_REAL_ESTATE_SALE_PRICE"), V(SalePrice));
            // Each slot's caption is its own title value. An unused slot has an empty amount and
            // so prints nothing.
            for (int slot = 1; slot <= 4; slot++)
                Line(V($"Page1.Group.Variable{slot}"), V($"Page1.Group.Variable{slot}Amount"));
            string bonuses = V(BonusesList);
            if (bonuses.Length != 0)
                lines.Add(V(Bonuses) + "<br>" + bonuses.TrimEnd('\n').Replace("\n", "<br>"));
            Line(Babel(strings, "GUI_SCREEN_REAL_ESTATE_ADDRESS"), V(Address));
            string history = V(History);
            if (history.Length != 0)
                lines.Add(Babel(strings, "GUI_SCREEN_REAL_ESTATE_HISTORY") + "<br>" + history.Replace("\n", "<br>"));
            return lines;
        }

        /// <summary>
        /// Page 1's four variable slots for <paramref name="estate"/>, keyed by markup id: for an owned
        /// building the selling fees and the rent or profit, otherwise the occupancy, owner-killed and
        /// hero-opinion figures. Unused slots are empty.
        /// </summary>
        private static Dictionary<string, string> VariableRows(Fable2Bridge.RealEstate estate, Engine_BabelDatabase strings)
        {
            // There are four slots, each with a title key and an amount key.
            var rows = new Dictionary<string, string>(8);

            // One slot's (title, amount) pair: the label tag beside the figure.
            void Row(int slot, string tag, int amount)
            {
                rows[$"Page1.Group.Variable{slot}"] = Babel(strings, tag);
                rows[$"Page1.Group.Variable{slot}Amount"] = Money(amount);
            }

            // Every slot key is set to empty first, so slots the branches below leave untouched
            // are still present.
            for (int slot = 1; slot <= 4; slot++)
            {
                rows[$"Page1.Group.Variable{slot}"] = string.Empty;
                rows[$"Page1.Group.Variable{slot}Amount"] = string.Empty;
            }

            // An owned building uses slots 1 and 4 only. Rent takes precedence over profit, and
            // profit shows only for a business with a positive income.
            if (estate.Owned)
            {
                // Selling fees: only when the building can be sold once purchased.
                if (CanSell(estate.Record))
                    Row(1, SellingFeesTag, estate.SellingFees);
                // Rent: when a tenant lives there.
                if (estate.HasTenant)
                    Row(4, RentTag, estate.Income);
                // Profit: businesses with an income only.
                else if (estate.IsBusiness && estate.Income > 0)
                    Row(4, ProfitTag, estate.Income);
                return rows;
            }

            // The not-owned set.
            Row(1, NotVacantTag, estate.NotVacant);
            Row(2, OwnerKilledTag, estate.OwnerKilled);
            Row(3, HeroOpinionTag, estate.HeroOpinion);
            return rows;
        }

        /// <summary>
        /// Invariant culture means no group separators or local digits: 1500 becomes
        /// "&lt;gold_img&gt;1500" and -200 becomes "&lt;gold_img&gt;-200".
        /// </summary>
        private static string Money(int amount)
            => Gold + amount.ToString(CultureInfo.InvariantCulture);

        /// <summary>The coordinator's own GDB-stored tag at <paramref name="field"/> — word, else raw key.</summary>
        private static string Tag(uint record, uint field, Engine_BabelDatabase strings)
        {
            // Field type 4 holds a key into the record view's Names table. Any missing step, or an
            // empty key, gives empty text.
            GdbMulti? globals = Engine_UiInventorySource.Globals;
            if (globals is null || !globals.TryLookup(record, out GdbCursor cursor)
                || !globals.TryFindInherited(cursor, field, 4, out _, out uint tag, out GdbFieldType _)
                || !cursor.View.Names.TryGetValue(tag, out string? key) || key.Length == 0)
                return string.Empty;
            // Text that is missing or empty falls back to the raw key.
            return strings is not null && strings.TryGetString(key, out string? text) && text.Length != 0 ? text : key;
        }

        /// <summary>The bonus list — the bonus buildings' own short names, one "- " line each.</summary>
        private static string BonusList(uint record, Engine_BabelDatabase strings)
        {
            // Record 0 means the building has no bonuses.
            if (record == 0)
                return string.Empty;
            GdbMulti? globals = Engine_UiInventorySource.Globals;
            // The Bonuses field is a type-6 reference to a second record whose fields list the
            // bonus buildings.
            if (globals is null || !globals.TryLookup(record, out GdbCursor cursor)
                || !globals.TryFindInherited(cursor, BonusesField, 6, out _, out uint reference, out GdbFieldType _)
                || reference == 0 || !globals.TryLookup(reference, out GdbCursor head))
                return string.Empty;

            var text = new System.Text.StringBuilder();
            // Only non-zero reference fields count, in the order InheritedFields yields them. A
            // bonus building without a short name is skipped.
            foreach ((uint _, GdbFieldType type, uint value) in globals.InheritedFields(head))
                if (type == GdbFieldType.Reference && value != 0)
                {
                    string bonus = Tag(value, ShortNameField, strings);
                    if (bonus.Length != 0)
                        text.Append(BonusBullet).Append(bonus).Append('\n');
                }
            return text.ToString();
        }

        private static string HeroTitle(uint record, Engine_BabelDatabase strings)
        {
            // The title takes two hops: the record's HeroTitleComponent reference, then that
            // component's TextTag.
            if (record == 0)
                return string.Empty;
            GdbMulti? globals = Engine_UiInventorySource.Globals;
            if (globals is null || !globals.TryLookup(record, out GdbCursor cursor)
                || !globals.TryFindInherited(cursor, HeroTitleComponentField, 6, out _, out uint component, out GdbFieldType _)
                || component == 0)
                return string.Empty;
            return Tag(component, TextTagField, strings);
        }

        /// <summary>`CanSellOncePurchased` itself — absent means it cannot be sold.</summary>
        private static bool CanSell(uint record)
        {
            // The flag is read as field type 0. Absent or zero means the building cannot be sold.
            GdbMulti? globals = Engine_UiInventorySource.Globals;
            return globals is not null && globals.TryLookup(record, out GdbCursor cursor)
                && globals.TryFindInherited(cursor, CanSellField, 0, out _, out uint can, out GdbFieldType _)
                && can != 0;
        }

        /// <summary>A babel symbol's text, or the symbol itself when the table has no word for it.</summary>
        private static string Babel(Engine_BabelDatabase? strings, string tag)
            => strings is not null && strings.TryGetString(tag, out string? text) ? text : tag;

        /// <summary>BUILDING_TYPE_* (0..11) -> babel symbol.</summary>
        private static readonly string[] TypeTags =
        {
            "GUI_SCREEN_REAL_ESTATE_BUILDING_TYPE_HOME", "GUI_SCREEN_REAL_ESTATE_BUILDING_TYPE_DOCK",
            "GUI_SCREEN_REAL_ESTATE_BUILDING_TYPE_FARM", "GUI_SCREEN_REAL_ESTATE_BUILDING_TYPE_TOWNHALL",
            "GUI_SCREEN_REAL_ESTATE_BUILDING_TYPE_WAREHOUSE", "GUI_SCREEN_REAL_ESTATE_BUILDING_TYPE_SHOP",
            "GUI_SCREEN_REAL_ESTATE_BUILDING_TYPE_BAR", "GUI_SCREEN_REAL_ESTATE_BUILDING_TYPE_BORDELLO",
            "GUI_SCREEN_REAL_ESTATE_BUILDING_TYPE_UNIQUE", "GUI_SCREEN_REAL_ESTATE_BUILDING_TYPE_STALL",
            "GUI_SCREEN_REAL_ESTATE_BUILDING_TYPE_HOUSE", "GUI_SCREEN_REAL_ESTATE_BUILDING_TYPE_TEMPLE",
        };

        /// <summary>
        /// Field names are hashed once at type initialisation, and GDB fields are looked up by
        /// these hashes.
        /// </summary>
        private static readonly uint NameField = Engine_GameHash.Fnv1("BuildingName");
        private static readonly uint AddressField = Engine_GameHash.Fnv1("BuildingAddress");
        private static readonly uint AnecdotesField = Engine_GameHash.Fnv1("BuildingAnecdotes");
        private static readonly uint CanSellField = Engine_GameHash.Fnv1("CanSellOncePurchased");
        private static readonly uint HeroTitleComponentField = Engine_GameHash.Fnv1("HeroTitleComponent");
        private static readonly uint TextTagField = Engine_GameHash.Fnv1("TextTag");
        private static readonly uint BonusesField = Engine_GameHash.Fnv1("Bonuses");
        private static readonly uint ShortNameField = Engine_GameHash.Fnv1("ShortNameTextTag");
    }
