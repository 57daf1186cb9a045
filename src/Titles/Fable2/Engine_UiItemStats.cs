/*
 * Turns one game-database row into display stats for an item: a list of labelled lines,
 * augmentation names, a chosen primary line, a rating and two flags. For reads the item's
 * inventory category and sends it to one branch: weapon, gift effects, trophy renown, bonus
 * effects, furniture level, appearance effects or suit totals. Each branch appends to shared line
 * and augment lists and updates one primary line by reference. The database comes from
 * Engine_GameGdb.Database on each call, and labels come from the string database, so a tag with no
 * text yields an empty label. AugmentSlotCode, AugmentSlotUse and SuitPieces are public helpers
 * over the same rows.
 */
namespace Peldelix.Titles.Fable2;

using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Text;
using System.Globalization;

/// <summary>What an inventory item, shop piece or suit actually does, read out of the row.</summary>
public static class Engine_UiItemStats
{
    /// <summary>
    /// An empty label marks "no primary chosen yet"; Add tests Label.Length against this to decide
    /// whether the first added line becomes primary.
    /// </summary>
    private static readonly Line NoLine = new(string.Empty, string.Empty);

    /// <summary>
    /// Returned when there is no database, the id is zero or the row is not found. It has empty
    /// lists, zero rating and both flags false, so Any is false.
    /// </summary>
    public static readonly Stats None = new Stats([], [], NoLine, 0, false, false);

    /// <summary>What the row says about itself.</summary>
    /// <param name="record">The id of the row.</param>
    /// <param name="socketed">Augmentations already fitted to this exact item, in slot order; null
    /// falls back to whatever the definition is seeded with.</param>
    public static Stats For (
        uint record,
        Engine_BabelDatabase strings,
        IReadOnlyList<(uint Primary, uint Secondary)>? socketed = null )
    {
        GdbMulti? multi = Engine_GameGdb.Database;
        if ( multi == null || record == 0U || !multi.TryLookup ( record, out GdbCursor at ) )
        {
            return None;
        }

        List<Line> lines = [];
        List<string> augments = [];
        Line primary = NoLine;
        int rating = 0;
        bool usable = false;

        // Only the presence of the shop component is checked; none of its fields are read.
        bool priced = Engine_AbilityRecords.TryRef ( multi, at, ShopItemComponent, out _ );

        // Stays 0 when the row has no inventory component, and 0 matches no case, so such a row
        // yields no lines even if it has weapon or effect components.
        int category = 0;
        if ( Engine_AbilityRecords.TryRef ( multi, at, InventoryItemComponent, out GdbCursor inventory ) )
        {
            rating = Engine_AbilityRecords.IntOrEnumOn ( inventory, "Rating" );
            usable = Engine_AbilityRecords.BoolOn ( inventory, "UsableFromInventory" );
            category = Engine_AbilityRecords.IntOrEnumOn ( inventory, "Category" );
        }

        switch ( category )
        {
            case 1:
            {
                Weapon ( multi, at, lines, augments, ref primary, strings, socketed );
                break;
            }

            case 3:
            {
                // Gift values are read from the "Effects" list and shown with percent formatting,
                // so a value like 0.25 becomes "25%".
                Effect ( multi, at, GiftComponent, Effects, lines, ref primary, strings, percent:true );

                break;
            }

            case 4:
            {
                if ( Engine_AbilityRecords.TryRef ( multi, at, TrophyExpressionData, out GdbCursor trophy ) )
                {
                    if ( Engine_AbilityRecords.TryRef ( multi, trophy, "ExpressionData", out GdbCursor data ) )
                    {
                        Add ( lines, ref primary, Babel ( strings, "GUI_SCREEN_INVENTORY_RENOWN" ), Engine_AbilityRecords.IntOn ( data, "RenownBonus" ) );
                    }
                }

                break;
            }

            case 5:
            case 6:
            {
                if ( Engine_AbilityRecords.TryRef ( multi, at, BonusEffects, out GdbCursor bonuses ) )
                {
                    foreach ( (string Property, string Label, bool Percent) in Bonuses )
                    {
                        // The tuple's third item is passed as Number's asFloat argument. True
                        // entries are read as floats and shown with percent formatting; false
                        // entries are read as integers and printed as whole numbers.
                        Number ( bonuses, Property, Babel ( strings, Label ), Percent, lines, ref primary );
                    }
                }

                break;
            }

            case 15:
            {
                if ( Engine_AbilityRecords.TryRef ( multi, at, FurnitureUnlock, out GdbCursor furniture ) )
                {
                    Add ( lines, ref primary, Babel ( strings, "GUI_SCREEN_INVENTORY_FURNITURE_UPGRADEPRICE" ), Engine_AbilityRecords.IntOn ( furniture, "Level" ) );
                }

                break;
            }

            case 9:
            case 10:
            case 11:
            case 12:
            case 13:
            case 17:
            case 18:
            case 19:
            case 20:
            case 21:
            case 22:
            case 23:
            {
                // All of these categories share one path: appearance values from the modifier's
                // DefaultMaleEffects list, with the largest magnitude becoming primary.
                Effect ( multi, at, AppearanceModifier, DefaultMaleEffects, lines, ref primary, strings, percent:true );

                break;
            }

            case 25:
            {
                Suit ( multi, at, lines, ref primary, strings );

                break;
            }
        }

        return new Stats ( lines, augments, primary, rating, usable, priced );
    }

    private static void Weapon (
        GdbMulti multi,
        GdbCursor at,
        List<Line> lines,
        List<string> augments,
        ref Line primary,
        Engine_BabelDatabase strings,
        IReadOnlyList<(uint, uint)>? socketed )
    {
        if ( Engine_AbilityRecords.TryRef ( multi, at, WeaponComponent, out GdbCursor weapon ) )
        {
            Number ( weapon, "DamageMultiplier", Babel ( strings, "GUI_SCREEN_INVENTORY_WEAPON_DAMAGE" ), asFloat:true, lines, ref primary );

            // A speed of exactly 0 is taken as "not set" and adds no line.
            float speed = Engine_AbilityRecords.FloatOn ( weapon, "AttackSpeedMultiplier" );
            if ( speed != 0F )
            {
                // Within 0.003 of 1 counts as normal, so 1.002 shows normal and 1.01 shows fast.
                // Only the word is shown, not the multiplier.
                string label = MathF.Abs ( speed - 1F ) < 0.003F ? "GUI_SCREEN_EQUIPMENT_NORMAL" : speed > 1F ? "GUI_SCREEN_EQUIPMENT_FAST" : "GUI_SCREEN_EQUIPMENT_SLOW";
                lines.Add ( new Line ( Babel ( strings, "GUI_SCREEN_INVENTORY_WEAPON_ATTACK_SPEED" ), Babel ( strings, label ) ) );
            }
        }

        if ( Engine_AbilityRecords.TryRef ( multi, at, FirearmComponent, out GdbCursor firearm ) )
        {
            Number ( firearm, "BulletCapacity", Babel ( strings, "GUI_SCREEN_INVENTORY_FIREARM_AMMO" ),         asFloat:false, lines, ref primary );
            Number ( firearm, "ReloadTime",     Babel ( strings, "GUI_SCREEN_INVENTORY_FIREARM_RELOAD_TIME" ),  asFloat:true,  lines, ref primary );
            Number ( firearm, "Range",          Babel ( strings, "GUI_SCREEN_INVENTORY_FIREARM_RANGE" ),        asFloat:true,  lines, ref primary );
        }

        if ( Engine_AbilityRecords.TryRef ( multi, at, AugmentableComponent, out GdbCursor augmentable ) )
        {
            // Augments fitted to this item take priority; otherwise the definition's seeded list
            // is used. An empty non-null list means every slot shows as empty.
            IReadOnlyList<(uint Primary, uint Secondary)> file = socketed ?? Seeded ( multi, augmentable );
            int slots = Engine_AbilityRecords.IntOrEnumOn ( augmentable, "NumberOfSlots" );

            // At most 8 slots are listed, whatever NumberOfSlots says.
            for ( int index = 0; index < slots && index < 8; index++ )
            {
                // Slots past the end of the fitted list get the empty-slot label, which is itself
                // empty if that tag has no text.
                augments.Add ( index < file.Count ? AugmentName ( multi, file[index], strings ) : Babel ( strings, AugmentEmptyTag ) );
            }
        }
    }

    /// <summary>How many pips to draw and how many of them are filled, one decimal digit per slot
    /// for up to five slots, starting at the hundreds: 1 for an empty slot, 2 for a filled one.</summary>
    public static int AugmentSlotCode (
        uint definition,
        IReadOnlyList<(uint Primary, uint Secondary)>? socketed )
    {
        (int Slots, int Filled) use = AugmentSlotUse ( definition, socketed );
        // Example: 3 slots with 1 filled gives 2×100 + 1×1000 + 1×10000 = 11200. Five filled slots
        // gives 2222200, the largest possible value, which fits in an int.
        int code = 0;
        int weight = 100;

        // Only the first five slots get digits; the count of filled slots still comes from the
        // whole list.
        for ( int slot = 0; slot < use.Slots && slot < MaxPipSlots; slot++ )
        {
            code += ( ( slot < use.Filled ? 2 : 1 ) * weight );
            weight *= 10;
        }

        return code;
    }

    /// <summary>
    /// Returns (0, 0) when the definition or its augmentable component is missing. Slots are
    /// reported as stored, without the caps used by Weapon or AugmentSlotCode. Filled is the length
    /// of the fitted or seeded list, not compared against Slots.
    /// </summary>
    public static (int Slots, int Filled) AugmentSlotUse (
        uint definition,
        IReadOnlyList<(uint Primary, uint Secondary)>? socketed )
    {
        GdbMulti? multi = Engine_GameGdb.Database;
        if ( multi == null || definition == 0U || !multi.TryLookup ( definition, out GdbCursor at ) )
        {
            return ( 0, 0 );
        }
        if ( !Engine_AbilityRecords.TryRef ( multi, at, AugmentableComponent, out GdbCursor augmentable ) )
        {
            return ( 0, 0 );
        }

        return (
            Engine_AbilityRecords.IntOrEnumOn ( augmentable, "NumberOfSlots" ),
            ( socketed ?? Seeded ( multi, augmentable ) ).Count );
    }

    /// <summary>What a definition ships with, used when the caller has nothing newer.</summary>
    private static List<(uint Primary, uint Secondary)> Seeded ( GdbMulti multi, GdbCursor augmentable )
    {
        List<(uint Primary, uint Secondary)> seeded = [];

        if ( !Engine_AbilityRecords.TryRef ( multi, augmentable, "InitialAugmentations", out GdbCursor initial ) )
        {
            return seeded;
        }

        // Reads Augmentation1 to Augmentation8 in order and stops at the first missing entry, so a
        // gap hides every entry after it.
        for ( int index = 1; index <= 8; index++ )
        {
            if ( !Engine_AbilityRecords.TryRef ( multi, initial, "Augmentation" + index.ToString ( CultureInfo.InvariantCulture ), out GdbCursor entry ) )
            {
                break;
            }

            uint primary = TypeOn ( multi, entry, "PrimaryType" );
            // Entries without a primary type are skipped, but later entries are still read; the
            // result can be shorter than the number of entries present.
            if ( primary != 0U )
            {
                seeded.Add ( ( primary, TypeOn ( multi, entry, "SecondaryType" ) ) );
            }
        }

        return seeded;
    }

    private static uint TypeOn ( GdbMulti multi, GdbCursor entry, string property )
    {
        // A missing property and the value 2166136261 both collapse to 0. Callers treat 0 as "no
        // type".
        if ( !multi.TryFindInherited ( entry, Engine_GameHash.Fnv1 ( property ), -1, out _, out uint value, out _ ) || value == 2166136261U )
        {
            return 0U;
        }

        return value;
    }

    /// <summary>Both halves of an augmentation name, shown the way the shop lists it.</summary>
    private static string AugmentName ( GdbMulti multi, (uint Primary, uint Secondary) pair, Engine_BabelDatabase strings )
    {
        // Each part adds its name and an underscore, and an unresolved part adds nothing. Example:
        // a primary named A with no secondary gives "INV_ITEM_AUGMENTATION_A_NAME".
        string tag = string.Concat ( "INV_ITEM_AUGMENTATION_", TagPart ( multi, pair.Primary ), TagPart ( multi, pair.Secondary ), "NAME" );

        string text = Babel ( strings, tag );
        if ( text.Length == 0 )
        {
            // Tries the same tag with a "TEXT_" prefix. If both lookups are empty, the raw tag
            // itself is shown.
            text = Babel ( strings, "TEXT_" + tag );
        }

        return text.Length == 0 ? tag : text;
    }

    private static string TagPart ( GdbMulti multi, uint type )
    {
        if ( type == 0U || !multi.TryLookup ( type, out GdbCursor row ) ||
             !multi.TryFindInherited ( row, Engine_GameHash.Fnv1 ( "NameTag" ), -1, out _, out uint tag, out _ ) )
        {
            return string.Empty;
        }

        string name = multi.NameOf ( tag );
        return name.Length == 0 ? string.Empty : name + "_";
    }

    private static void Effect (
        GdbMulti multi,
        GdbCursor at,
        string component,
        string list,
        List<Line> lines,
        ref Line primary,
        Engine_BabelDatabase strings,
        bool percent )
    {
        if ( !Engine_AbilityRecords.TryRef ( multi, at, component, out GdbCursor owner ) ||
             !Engine_AbilityRecords.TryRef ( multi, owner, list, out GdbCursor effects ) )
        {
            return;
        }

        // Primary becomes the line with the largest absolute value. A strict comparison means the
        // earliest attribute in Appearance order wins ties, and this replaces any primary set
        // before.
        float best = 0F;

        foreach ( string attribute in Appearance )
        {
            float value = Engine_AbilityRecords.FloatOn ( effects, attribute );
            // Zero values add no line, so an all-zero effect list leaves lines and primary
            // unchanged.
            if ( value == 0F )
            {
                continue;
            }

            Line line = new ( Babel ( strings, "GUI_SCREEN_APPEARANCE_" + attribute.ToUpperInvariant() ), Format ( value, percent ) );

            lines.Add ( line );
            if ( MathF.Abs ( value ) > best )
            {
                best = MathF.Abs ( value );
                primary = line;
            }
        }
    }

    /// <summary>The pieces a suit row's part list references.</summary>
    public static IReadOnlyCollection<uint> SuitPieces ( uint suit )
    {
        // A set, so a piece referenced by several fields appears once. It comes back empty if any
        // link from suit to part list is missing.
        HashSet<uint> pieces = [];
        GdbMulti? multi = Engine_GameGdb.Database;

        if ( multi == null || suit == 0U || !multi.TryLookup ( suit, out GdbCursor at ) ||
             !Engine_AbilityRecords.TryRef ( multi, at, AppearanceModifier, out GdbCursor modifier ) ||
             !Engine_AbilityRecords.TryRef ( multi, modifier, SuitParts, out GdbCursor parts ) )
        {
            return pieces;
        }

        foreach ( (uint id, GdbFieldType type, uint value) in multi.InheritedFields ( parts ) )
        {
            // Fields with id 1600329685 and any field that is not a reference are ignored. Suit
            // uses the same filter, so both methods agree on which pieces count.
            if ( id == 1600329685U || type is not ( GdbFieldType.Reference or GdbFieldType.ResourceReference ) )
            {
                continue;
            }

            if ( value != 0U && value != 2166136261U )
            {
                pieces.Add ( value );
            }
        }

        return pieces;
    }

    private static void Suit (
        GdbMulti multi,
        GdbCursor at,
        List<Line> lines,
        ref Line primary,
        Engine_BabelDatabase strings )
    {
        if ( !Engine_AbilityRecords.TryRef ( multi, at, AppearanceModifier, out GdbCursor modifier ) ||
             !Engine_AbilityRecords.TryRef ( multi, modifier, SuitParts, out GdbCursor parts ) )
        {
            return;
        }

        Dictionary<string, float> totals = [];
        HashSet<uint> seen = [];

        foreach ( (uint id, GdbFieldType type, uint value) in multi.InheritedFields ( parts ) )
        {
            if ( id == 1600329685U || type is not ( GdbFieldType.Reference or GdbFieldType.ResourceReference ) )
            {
                continue;
            }
            // The seen set makes each piece contribute once, even if it is referenced twice.
            // Pieces whose row cannot be found are skipped silently.
            if ( value == 0U || value == 2166136261U || !seen.Add ( value ) || !multi.TryLookup ( value, out GdbCursor mesh ) )
            {
                continue;
            }
            if ( !Engine_AbilityRecords.TryRef ( multi, mesh, AppearanceModifier, out GdbCursor piece ) ||
                 !Engine_AbilityRecords.TryRef ( multi, piece, DefaultMaleEffects, out GdbCursor effects ) )
            {
                continue;
            }

            foreach ( string attribute in Appearance )
            {
                float contribution = Engine_AbilityRecords.FloatOn ( effects, attribute );
                if ( contribution != 0F )
                {
                    // Sums each attribute across pieces. Example: pieces with Attractiveness 0.1
                    // and 0.15 total 0.25, shown as "25%".
                    totals[attribute] = totals.GetValueOrDefault ( attribute ) + contribution;
                }
            }
        }

        float best = 0F;

        foreach ( string attribute in Appearance )
        {
            // Lines come out in Appearance order, not piece order. An attribute whose pieces
            // cancel to exactly 0 is dropped.
            if ( !totals.TryGetValue ( attribute, out float value ) || value == 0F )
            {
                continue;
            }

            Line line = new ( Babel ( strings, "GUI_SCREEN_APPEARANCE_" + attribute.ToUpperInvariant() ), Format ( value, percent:true ) );

            lines.Add ( line );
            if ( MathF.Abs ( value ) > best )
            {
                best = MathF.Abs ( value );
                primary = line;
            }
        }
    }

    private static void Number ( GdbCursor at, string property, string label, bool asFloat, List<Line> lines, ref Line primary )
    {
        // An untranslated label suppresses the whole line, even when the value is nonzero.
        if ( label.Length == 0 )
        {
            return;
        }

        if ( asFloat )
        {
            float value = Engine_AbilityRecords.FloatOn ( at, property );
            if ( value == 0F )
            {
                return;
            }

            // Float values always go through percent formatting, whatever the caller's intent: a
            // DamageMultiplier of 1.5 shows "1.5", and 0.5 shows "50%".
            Add ( lines, ref primary, label, Format ( value, percent:true ) );
        }
        else
        {
            int value = Engine_AbilityRecords.IntOn ( at, property );
            if ( value != 0 )
            {
                Add ( lines, ref primary, label, value );
            }
        }
    }

    private static void Add ( List<Line> lines, ref Line primary, string label, int value ) =>
        Add ( lines, ref primary, label, value.ToString ( CultureInfo.InvariantCulture ) );

    private static void Add ( List<Line> lines, ref Line primary, string label, string value )
    {
        Line line = new ( label, value );

        lines.Add ( line );
        // First-wins rule for numeric lines: only the first line added while primary is still
        // empty becomes primary.
        if ( primary.Label.Length == 0 )
        {
            primary = line;
        }
    }

    /// <summary>Values below one in magnitude are shown as a percentage when asked for.</summary>
    private static string Format ( float value, bool percent )
    {
        // Magnitudes of 1 or more, or any value when percent is off, print with up to two
        // decimals. Smaller magnitudes are scaled by 100 with a "%" suffix, so 0.125 gives
        // "12.5%".
        if ( !percent || MathF.Abs ( value ) >= 1F )
        {
            return value.ToString ( "0.##", CultureInfo.InvariantCulture );
        }

        return ( value * 100F ).ToString ( "0.##", CultureInfo.InvariantCulture ) + "%";
    }

    private static string Babel ( Engine_BabelDatabase? strings, string tag ) =>
        strings != null && strings.TryGetString ( tag, out string text ) && text.Length != 0 ? text : string.Empty;

    /// <summary>The fields read from a potion or skill book's bonus effects, with their labels.</summary>
    private static readonly (string Property, string Label, bool Percent)[] Bonuses =
    [
        ( "MaxHealthModifier",    "GUI_SCREEN_INVENTORY_MAXHEALTH",      false ),
        ( "HealthModifier",       "GUI_SCREEN_INVENTORY_HEALTH",         false ),
        ( "ManaModifier",         "GUI_SCREEN_INVENTORY_MANA",           false ),
        ( "GeneralExpModifier",   "GUI_SCREEN_INVENTORY_EXP",            false ),
        ( "StrengthExpModifier",  "GUI_SCREEN_INVENTORY_EXP_STRENGTH",   false ),
        ( "SkillExpModifier",     "GUI_SCREEN_INVENTORY_EXP_SKILL",      false ),
        ( "WillExpModifier",      "GUI_SCREEN_INVENTORY_EXP_WILL",       false ),
        ( "MoralityModifier",     "GUI_SCREEN_INVENTORY_MORALITY",       true  ),
        ( "PurityModifier",       "GUI_SCREEN_INVENTORY_PURITY",         true  ),
        ( "FatModifier",          "GUI_SCREEN_INVENTORY_FAT",            true  ),
        ( "AgeModifier",          "GUI_SCREEN_INVENTORY_AGE",            true  ),
        ( "AlcoholLevel",         "GUI_SCREEN_INVENTORY_ALCOHOL",        true  ),
    ];

    /// <summary>
    /// Both effect branches iterate this order, and its entries are upper-cased to build
    /// GUI_SCREEN_APPEARANCE_ label tags, so order decides line order and tie-breaks for primary.
    /// </summary>
    private static readonly string[] Appearance =
    [
        "Attractiveness", "Poshness", "Friendliness", "Politeness", "Ridiculousness", "Entertainment", "Romance", "Extroversion",
        "Morality", "Scariness", "Crudeness", "Raunchiness", "Purity", "Funny", "Aggressiveness", "Childishness", "MoralityGood",
        "MoralityEvil", "Rudeness", "Ugliness", "Transvestism",
    ];

    private const string InventoryItemComponent = "InventoryItemComponent";
    private const string ShopItemComponent = "ShopItemComponent";
    private const string WeaponComponent = "WeaponComponent";
    private const string FirearmComponent = "FirearmComponent";
    private const string AugmentableComponent = "AugmentableComponent";
    private const string AppearanceModifier = "AppearanceModifierComponent";
    private const string TrophyExpressionData = "TrophyExpressionDataComponent";
    private const string FurnitureUnlock = "FurnitureUnlockComponent";
    private const string BonusEffects = "BonusEffects";
    private const string DefaultMaleEffects = "DefaultMaleEffects";
    private const string GiftComponent = "GiftComponent";
    private const string Effects = "Effects";
    private const string AugmentsHeaderTag = "GUI_SCREEN_AUGMENT_AUGMENTS";
    private const string AugmentEmptyTag = "GUI_SCREEN_AUGMENT_EMPTY";
    public const string Bullet = "<bullet.img>";
    /// <summary>
    /// The cap AugmentSlotCode applies; beyond five slots the code would run out of digits in an
    /// int.
    /// </summary>
    private const int MaxPipSlots = 5;
    private const string SuitParts = "SuitParts";

    /// <summary>What a row says about itself.</summary>
    public readonly record struct Stats (
        IReadOnlyList<Line> Lines,
        IReadOnlyList<string> Augments,
        Line Primary,
        int Rating,
        bool Usable,
        bool Priced)
    {
        /// <summary>
        /// Only lines and augments count. A row with just a rating or flags still reports false.
        /// </summary>
        public bool Any => Lines.Count > 0 || Augments.Count > 0;
    }

    /// <summary>One line of the grid.</summary>
    public readonly record struct Line ( string Label, string Value );
}
