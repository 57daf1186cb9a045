/*
 * Turns identifiers taken from model records into relative .mdl asset paths by reading two fixed
 * tables that are built when the class's static fields are initialized. LookupParentHash answers
 * from a table keyed by 32-bit parent hash. LookupEntityKey answers from a table keyed by
 * lowercase entity names: it tries the key exactly, then retries with its trailing digits removed.
 * Both tables come from the same Build helper, which turns literal row arrays into dictionaries.
 * Nothing in the class adds to or removes from either table afterwards, so the lookups only read
 * shared state. Both methods report a miss as null rather than throwing.
 */
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Resolves model records whose <c>EntityKey</c> is a runtime ID sequence like
/// <c>"workbench0"</c>, <c>"workbench1"</c>... (or whose parent hash is known) to the
/// original model path.
/// </summary>
public static class Engine_GdbModelHashlist
{
    /// <summary>
    /// Returns the path stored for the given parent hash, or null when the hash is zero or is not
    /// in the table. Because &amp;&amp; short-circuits, a zero hash is rejected before the
    /// dictionary is probed. The hash must match a key exactly as a uint; there is no fallback or
    /// partial match, unlike the entity-key lookup. Different hashes can give the same path:
    /// 4133112076, 3499900998 and 717618845 all resolve to ESA_Books_Block_V2.mdl. A returned path
    /// therefore cannot be used to recover a single hash.
    /// </summary>
    public static string? LookupParentHash(uint parentHash) =>
        parentHash != 0 && ParentHashOverrides.TryGetValue(parentHash, out string? path)
            ? path
            : null;

    /// <summary>
    /// Resolves an entity key in two stages against EntityKeyOverrides: an exact match first, then
    /// a match on the key with its trailing decimal digits stripped. This lets instance names such
    /// as "workbench0" and "workbench17" both reach the "workbench" row. The dictionary uses the
    /// default string comparer, which is ordinal and case-sensitive, and every key in the table is
    /// lowercase, so "Workbench0" finds nothing. The argument must not be null, because the first
    /// statement reads Length and would throw NullReferenceException. Any miss returns null.
    /// </summary>
    public static string? LookupEntityKey(string entityKey)
    {
        // An empty key is answered at once, without probing the table. This also keeps the
        // digit-stripping stage from running on a zero-length string.
        if (entityKey.Length == 0)
        {
            // Returning null here gives an empty key the same result as an unknown key, so callers
            // see a single miss value for both cases.
            return null;
        }
        // The exact match runs first so that rows whose names end in digits take priority over the
        // stripped form. For example, "bsopenstallv2" hits its own row and yields
        // BS_Market_MarketStall_Open_V2.mdl; stripping first would turn it into "bsopenstallv" and
        // give the Open_V1 model instead. In the same way, "bsmarketstallv4" resolves to
        // MarketStall_V2 here. "bsmarketstallv5" has no row of its own, so it falls through to
        // "bsmarketstallv" and the plain MarketStall model.
        if (EntityKeyOverrides.TryGetValue(entityKey, out string? found))
        {
            // On an exact hit the stored path is returned unchanged. Digit-bearing keys that have
            // their own rows, such as "shippingcrate3lid" or "bsmarketdock2", therefore never
            // reach the stripping stage.
            return found;
        }
        // TrimEnd removes every trailing character that is in the set, not just one, so the whole
        // numeric suffix goes at once. "bsmarketdock25" becomes "bsmarketdock", not
        // "bsmarketdock2", and "bsopenstallv12" becomes "bsopenstallv", not "bsopenstallv1". Only
        // the end of the string is trimmed, so digits inside a name survive, as in
        // "qo060gargoylestatue" or "bwtowerrailings10slope". The set holds only ASCII 0 to 9, so a
        // key ending in a letter, such as "shippingcrate3lidb", is left unchanged and the length
        // check below fails.
        string baseName = entityKey.TrimEnd("0123456789".ToCharArray());
        // Comparing lengths shows whether anything was stripped. When nothing was, the key has
        // already failed the exact lookup and probing again with the same string would fail too,
        // so && skips the second call. "found" needs no reset between the two TryGetValue calls,
        // because the ternary reads it only after the second call has succeeded. Worked example:
        // "workbench3" (length 10) misses exactly, trims to "workbench" (length 9) and returns
        // ESA_Workbench.mdl. "candle7" trims to "candle", which has no row, so the result is null.
        return baseName.Length != entityKey.Length
               && EntityKeyOverrides.TryGetValue(baseName, out found)
            ? found
            : null;
    }

    /// <summary>
    /// Builds a dictionary from a literal array of key/path pairs. It is generic over the key type
    /// so that one helper fills both the uint-keyed table and the string-keyed table. The notnull
    /// constraint matches Dictionary's rule that keys cannot be null. Rows are inserted in array
    /// order. No comparer is passed, so the default equality comparer for TKey is used; for strings
    /// that comparer is ordinal and case-sensitive, which is the matching LookupEntityKey relies
    /// on.
    /// </summary>
    private static Dictionary<TKey, string> Build<TKey>((TKey Key, string Path)[] rows)
        where TKey : notnull
    {
        // Presizing to rows.Length lets every row fit without the dictionary regrowing during the
        // loop. Duplicate keys only leave some of that capacity unused.
        var result = new Dictionary<TKey, string>(rows.Length);
        // Deconstruction unpacks each tuple by position, so the element names declared in the row
        // type do not need to match these local names.
        foreach ((TKey key, string path) in rows)
        {
            // TryAdd returns false instead of throwing ArgumentException when the key is already
            // present, and the return value is not checked. A repeated key therefore keeps the
            // path from its first row, and later rows with that key are dropped silently. Using
            // Add here would turn a duplicate into an exception during static field
            // initialization, surfacing as TypeInitializationException on first use of the class.
            // The indexer would let the last row win instead. Repeated paths under different keys
            // are unaffected, because only keys are compared.
            result.TryAdd(key, path);
        }
        // The new dictionary goes straight into a static readonly field. No code in this class
        // adds to or removes from it later, so after initialization it is only read.
        return result;
    }

    /// <summary>
    /// Hash-keyed table read by LookupParentHash. It is filled during static field initialization,
    /// which completes before either lookup can read it. Many rows share one path because the map
    /// runs only from hash to path: ESA_Shipping_Crate_V1.mdl appears under 1477037670, 1014050344,
    /// 2984833090, 3082603376 and 1948532268. To add an entry, append a (uint, string) pair. If
    /// that hash already appears, Build ignores the new row and keeps the earlier path. A row keyed
    /// 0 would never be reached, because LookupParentHash returns null for zero before looking.
    /// </summary>
    private static readonly Dictionary<uint, string> ParentHashOverrides = Build(new (uint, string)[]
    {
        (2761203838, "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_TownHouse_Basic_Facade_Mid\\BS_TownHouse_Basic_Facade_Mid.mdl"),
        (2507851955, "Art\\Environment\\Shared assets\\Doors_Windows\\dotXSI\\ESA_MdBoxWin\\ESA_MdBoxWin\\ESA_MdBoxWin.mdl"),
        (3330927346, "Art\\Environment\\Shared assets\\Walls\\dotXSI\\Stone_Wall_Medium_Straight_Spiked\\Stone_Wall_Medium_Straight_Spiked.mdl"),
        (652931952, "Art\\Environment\\Shared assets\\Walls\\dotXSI\\Stone_Wall_Medium_Post_Spiked\\Stone_Wall_Medium_Post_Spiked.mdl"),
        (1554778840, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Light_Ceiling\\BS_Light_Ceiling.mdl"),
        (4133112076, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Books_Block_V2\\ESA_Books_Block_V2.mdl"),
        (13949976, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_CandleHolder\\BS_CandleHolder.mdl"),
        (2296983865, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shelf_Long\\ESA_Shelf_Long.mdl"),
        (2223287547, "Art\\Environment\\Regions\\Brightwood\\Props\\dotXSI\\BW_Tower_Railings\\BW_Tower_Railings.mdl"),
        (3400308810, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Cemetary_OilLamp_Single\\BS_Cemetary_OilLamp_Single.mdl"),
        (1839215957, "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_TownHouse_V3\\BS_TownHouse_V3\\exterior.mdl"),
        (2713138995, "Art\\Environment\\Shared assets\\Doors_Windows\\dotXSI\\ESA_TISmBoxWin\\ESA_TISmBoxWin\\ESA_TISmBoxWin.mdl"),
        (1601623437, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Sack_Grain\\ESA_Sack_Grain.mdl"),
        (561055048, "Art\\Environment\\Regions\\Brightwood\\Props\\dotXSI\\BW_Tower_ComfyChair\\BW_Tower_ComfyChair.mdl"),
        (3499900998, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Books_Block_V2\\ESA_Books_Block_V2.mdl"),
        (1477037670, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shipping_Crate_V1\\ESA_Shipping_Crate_V1.mdl"),
        (717618845, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Books_Block_V2\\ESA_Books_Block_V2.mdl"),
        (958382511, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Arch\\BS_Market_Docks_Arch.mdl"),
        (1014050344, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shipping_Crate_V1\\ESA_Shipping_Crate_V1.mdl"),
        (2863119382, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Wall_Buffer\\BS_Market_Wall_Buffer.mdl"),
        (1778109600, "Art\\Environment\\Regions\\Brightwood\\Props\\dotXSI\\BW_Tower_Book1\\BW_Tower_Book1.mdl"),
        (389336757, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Quill\\ESA_Quill.mdl"),
        (3364880325, "Art\\Environment\\Regions\\Brightwood\\Props\\dotXSI\\BW_Tower_Railings\\BW_Tower_Railings.mdl"),
        (2984833090, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shipping_Crate_V1\\ESA_Shipping_Crate_V1.mdl"),
        (3786873447, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Wall\\BS_Market_Docks_Wall.mdl"),
        (2785754708, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Table_Tavern\\ESA_Table_Tavern.mdl"),
        (405784026, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_MannequinTorso\\BS_MannequinTorso.mdl"),
        (982807708, "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Dresser_UltraDecorative\\ESA_F_Dresser_UltraDecorative.mdl"),
        (1160770856, "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_TownHouse_V1_Facade_Mid\\BS_TownHouse_V1_Facade_Mid.mdl"),
        (1471655040, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_HangingBasket\\ESA_HangingBasket.mdl"),
        (1614814491, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_GrandfatherClock\\BS_GrandfatherClock.mdl"),
        (3886453104, "Art\\Environment\\Regions\\Dungeon\\Tombs\\Pieces\\dotXSI\\Cellar_Large_Room\\Cellar_Large_Room.mdl"),
        (2637875443, "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Chair_Wooden_UltraDecorative\\ESA_F_Chair_Wooden_UltraDecorative.mdl"),
        (3252336853, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Till\\BS_Till.mdl"),
        (35427700, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Slums_ThinWall_V1\\BS_Slums_ThinWall_V1.mdl"),
        (435151685, "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_TownHouse_V2_Facade_Mid\\BS_TownHouse_V2_Facade_Mid.mdl"),
        (1161273116, "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Bookcase_Normal\\ESA_F_Bookcase_Normal.mdl"),
        (2778492497, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_HayBale_Block\\ESA_HayBale_Block.mdl"),
        (2809222248, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Wall_Straight\\BS_Market_Wall_Straight.mdl"),
        (3082603376, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shipping_Crate_V1\\ESA_Shipping_Crate_V1.mdl"),
        (2284377882, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Fireplace_Grate\\ESA_Fireplace_Grate.mdl"),
        (3418353421, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_BuntingVertical\\BS_BuntingVertical.mdl"),
        (3335255950, "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Table_Decorative\\ESA_F_Table_Decorative.mdl"),
        (186824045, "Art\\Environment\\Regions\\Dungeon\\Tombs\\Pieces\\dotXSI\\Cellar_Corridor_Stairs\\Cellar_Corridor_Stairs.mdl"),
        (809440528, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Buttress_V1\\BS_Buttress_V1.mdl"),
        (1887768576, "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_Price_List\\ESA_Shop_Price_List.mdl"),
        (1948532268, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shipping_Crate_V1\\ESA_Shipping_Crate_V1.mdl"),
        (3332599434, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Abacus\\BS_Abacus.mdl"),
        (3659340370, "Art\\Environment\\Regions\\Dungeon\\Tombs\\Pieces\\dotXSI\\Cellar_Wall_Plain\\Cellar_Wall_Plain.mdl"),
        (2229873703, "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Table_Decorative\\ESA_F_Table_Decorative.mdl"),
        (757951079, "Art\\Environment\\Shared assets\\Walls\\dotXSI\\Stone_Wall_Medium_Curved_Spiked\\Stone_Wall_Medium_Curved_Spiked.mdl"),
        (1295556542, "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Stove_Normal\\ESA_F_Stove_Normal.mdl"),
        (1598260529, "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_Covered_Crate\\ESA_Shop_Covered_Crate.mdl"),
        (2307431483, "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_Shelf_Small\\ESA_Shop_Shelf_Small.mdl"),
        (2363829919, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_HatStand\\BS_HatStand.mdl"),
        (2516452909, "Art\\Environment\\Regions\\Brightwood\\Props\\dotXSI\\BW_Farm_Cupboard\\BW_Farm_Cupboard.mdl"),
        (3043527849, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shelf_Medium\\ESA_Shelf_Medium.mdl"),
        (3171877622, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Fireplace_Bucket\\ESA_Fireplace_Bucket.mdl"),
        (3606095593, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_PictureFrame4\\ESA_PictureFrame4.mdl"),
        (4166543698, "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Dresser_UltraDecorative\\ESA_F_Dresser_UltraDecorative.mdl"),
        (3540439289, "Art\\Environment\\Regions\\Dungeon\\Tombs\\Pieces\\dotXSI\\Cellar_Small_Room\\Cellar_Small_Room.mdl"),
        (61557817, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Books_Block_V2\\ESA_Books_Block_V2.mdl"),
        (488908930, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Wall_Tower\\BS_Market_Wall_Tower.mdl"),
        (891255744, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Platform1\\BS_Market_Docks_Platform1.mdl"),
        (1048426276, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_PictureFrame5\\ESA_PictureFrame5.mdl"),
        (1879240890, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Cask_Small_V1\\ESA_Cask_Small_V1.mdl"),
        (2369517323, "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Drawers_UltraDecorative\\ESA_F_Drawers_UltraDecorative.mdl"),
        (2563918205, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_BedWarmer\\ESA_BedWarmer.mdl"),
        (2614232707, "Art\\Environment\\Shared assets\\Doors_Windows\\dotXSI\\ESA_SmArchedWin_V1\\ESA_SmArchedWin_V1.mdl"),
        (3651743717, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_PictureFrame2\\ESA_PictureFrame2.mdl"),
        (4029706003, "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_Covered_Table\\ESA_Shop_Covered_Table.mdl"),
        (882014285, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Light_Ceiling\\BS_Light_Ceiling.mdl"),
        (2379003324, "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_Banner_V3\\ESA_Shop_Banner_V3.mdl"),
        (2901162373, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shelf_Medium\\ESA_Shelf_Medium.mdl"),
        (3023902106, "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Table_Decorative\\ESA_F_Table_Decorative.mdl"),
        (3119846602, "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_Shelf_Small\\ESA_Shop_Shelf_Small.mdl"),
        (3531260577, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shelf_Medium\\ESA_Shelf_Medium.mdl"),
        (3792754709, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Books_Block_V2\\ESA_Books_Block_V2.mdl"),
        (235524145, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Books_Block_V2\\ESA_Books_Block_V2.mdl"),
        (417804001, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Fireplace_Grate\\ESA_Fireplace_Grate.mdl"),
        (711073302, "Art\\Environment\\Regions\\Dungeon\\Tombs\\Pieces\\dotXSI\\Cellar_Trapdoor_External\\Cellar_Trapdoor_External.mdl"),
        (847019265, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_HatStand\\BS_HatStand.mdl"),
        (925156593, "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_WallClock\\BS_WallClock.mdl"),
        (1759346580, "Art\\Environment\\Regions\\Dungeon\\Tombs\\Pieces\\dotXSI\\Cellar_Corridor_Stair_Corner\\Cellar_Corridor_Stair_Corner.mdl"),
        (1883693926, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Guardpost\\BS_Market_Guardpost.mdl"),
        (1955213393, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Wall_Slope\\BS_Market_Wall_Slope.mdl"),
        (2305303187, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Wall_Buttress\\BS_Market_Docks_Wall_Buttress.mdl"),
        (2336353400, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Wall_thin\\BS_Market_Docks_Wall_thin.mdl"),
        (2586726854, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Wall_Gate\\BS_Market_Wall_Gate.mdl"),
        (2926646306, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Workbench\\ESA_Workbench.mdl"),
        (3323427664, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Cask_Large_V2\\ESA_Cask_Large_V2.mdl"),
        (3652031241, "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Dresser_UltraDecorative\\ESA_F_Dresser_UltraDecorative.mdl"),
        (4258715941, "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Easel\\ESA_Easel.mdl"),
        (2719219850, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_LockGates\\BS_Market_LockGates.mdl"),
        (75385006, "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_Gatehouse_Rear\\BS_Market_Gatehouse_Rear\\exterior.mdl"),
        (486381798, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Crane\\BS_Market_Docks_Crane.mdl"),
        (1381738992, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Jetty_5Steps\\BS_Market_Docks_Jetty_5Steps.mdl"),
        (2308679809, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Jetty\\BS_Market_Docks_Jetty.mdl"),
        (3083269117, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Bridge\\BS_Market_Bridge.mdl"),
        (3972579700, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Platform1\\BS_Market_Docks_Platform1.mdl"),
        (1139701821, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Castle_Arch\\BS_Market_Castle_Arch.mdl"),
        (3607996316, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Archway\\BS_Market_Archway.mdl"),
        (3578987739, "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_ClockTower\\BS_Market_ClockTower.mdl"),
    });

    /// <summary>
    /// Name-keyed table read by LookupEntityKey, matched case-sensitively both directly and after
    /// trailing digits are removed. Since stripping removes the whole digit suffix, a row whose
    /// name ends in digits can only be reached by an exact match. Rows "bsopenstallv1" to
    /// "bsopenstallv6" use this to override the stem "bsopenstallv", alternating between the
    /// Open_V1 and Open_V2 models. Several names point at one path, as "dresserupgradeable" and
    /// "dresserultradecorative" do. Paths here are separate string literals from those in
    /// ParentHashOverrides, so changing a path in one table does not change it in the other.
    /// </summary>
    private static readonly Dictionary<string, string> EntityKeyOverrides = Build(new (string, string)[]
    {
        ("bsmarkettownhousesmall", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_TownHouse_Basic_Facade_Mid\\BS_TownHouse_Basic_Facade_Mid.mdl"),
        ("booksgroupv", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Books_Block_V2\\ESA_Books_Block_V2.mdl"),
        ("esamdboxwin", "Art\\Environment\\Shared assets\\Doors_Windows\\dotXSI\\ESA_MdBoxWin\\ESA_MdBoxWin\\ESA_MdBoxWin.mdl"),
        ("lightfixingceiling", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Light_Ceiling\\BS_Light_Ceiling.mdl"),
        ("shippingcrate", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shipping_Crate_V1\\ESA_Shipping_Crate_V1.mdl"),
        ("smallwallstraight", "Art\\Environment\\Shared assets\\Walls\\dotXSI\\Stone_Wall_Medium_Straight_Spiked\\Stone_Wall_Medium_Straight_Spiked.mdl"),
        ("smallwallpost", "Art\\Environment\\Shared assets\\Walls\\dotXSI\\Stone_Wall_Medium_Post_Spiked\\Stone_Wall_Medium_Post_Spiked.mdl"),
        ("candleholder", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_CandleHolder\\BS_CandleHolder.mdl"),
        ("shelflong", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shelf_Long\\ESA_Shelf_Long.mdl"),
        ("oillanternsingle", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Cemetary_OilLamp_Single\\BS_Cemetary_OilLamp_Single.mdl"),
        ("staticbwtowerrailings", "Art\\Environment\\Regions\\Brightwood\\Props\\dotXSI\\BW_Tower_Railings\\BW_Tower_Railings.mdl"),
        ("shelfmedium", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shelf_Medium\\ESA_Shelf_Medium.mdl"),
        ("slumstreethouse", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_TownHouse_Basic_Facade_Mid\\BS_TownHouse_Basic_Facade_Mid.mdl"),
        ("grainsack", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Sack_Grain\\ESA_Sack_Grain.mdl"),
        ("esatismboxwin", "Art\\Environment\\Shared assets\\Doors_Windows\\dotXSI\\ESA_TISmBoxWin\\ESA_TISmBoxWin\\ESA_TISmBoxWin.mdl"),
        ("dresserupgradeable", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Dresser_UltraDecorative\\ESA_F_Dresser_UltraDecorative.mdl"),
        ("tablelargesquareupgradeable", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Table_Decorative\\ESA_F_Table_Decorative.mdl"),
        ("comfychair", "Art\\Environment\\Regions\\Brightwood\\Props\\dotXSI\\BW_Tower_ComfyChair\\BW_Tower_ComfyChair.mdl"),
        ("goblet", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Goblet\\ESA_Goblet.mdl"),
        ("fireplacegrate", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Fireplace_Grate\\ESA_Fireplace_Grate.mdl"),
        ("bsmarketdockarch", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Arch\\BS_Market_Docks_Arch.mdl"),
        ("bsmarketwalljoiner", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Wall_Buffer\\BS_Market_Wall_Buffer.mdl"),
        ("bookcaseultradecorative", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Bookcase_UltraDecorative\\ESA_F_Bookcase_UltraDecorative.mdl"),
        ("tablestandardupgradeable", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Table_Decorative\\ESA_F_Table_Decorative.mdl"),
        ("quill", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Quill\\ESA_Quill.mdl"),
        ("bwtowerrailings10slope", "Art\\Environment\\Regions\\Brightwood\\Props\\dotXSI\\BW_Tower_Railings\\BW_Tower_Railings.mdl"),
        ("bsdockwall", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Wall\\BS_Market_Docks_Wall.mdl"),
        ("signgeneralstore", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Sign_GeneralStore\\ESA_Sign_GeneralStore.mdl"),
        ("esasigngeneralstore", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Sign_GeneralStore\\ESA_Sign_GeneralStore.mdl"),
        ("generalstorecanopyfront", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_GeneralShop_Canopy_Front\\BS_Market_GeneralShop_Canopy_Front.mdl"),
        ("generalstorecanopyside", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_GeneralShop_Canopy_Side\\BS_Market_GeneralShop_Canopy_Side.mdl"),
        ("generalstorecounter", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_GeneralShop_Counter\\BS_Market_GeneralShop_Counter.mdl"),
        ("generalstorestairsfloor", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_GeneralShop_Stairs_Floor\\BS_Market_GeneralShop_Stairs_Floor.mdl"),
        ("bsopenstallv", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_MarketStall_Open_V1\\BS_Market_MarketStall_Open_V1.mdl"),
        ("bsopenstallv1", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_MarketStall_Open_V1\\BS_Market_MarketStall_Open_V1.mdl"),
        ("bsopenstallv2", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_MarketStall_Open_V2\\BS_Market_MarketStall_Open_V2.mdl"),
        ("bsopenstallv3", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_MarketStall_Open_V1\\BS_Market_MarketStall_Open_V1.mdl"),
        ("bsopenstallv4", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_MarketStall_Open_V2\\BS_Market_MarketStall_Open_V2.mdl"),
        ("bsopenstallv5", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_MarketStall_Open_V1\\BS_Market_MarketStall_Open_V1.mdl"),
        ("bsopenstallv6", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_MarketStall_Open_V2\\BS_Market_MarketStall_Open_V2.mdl"),
        ("bsmarketstall", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_MarketStall\\BS_Market_MarketStall.mdl"),
        ("bsmarketstallv", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_MarketStall\\BS_Market_MarketStall.mdl"),
        ("bsmarketstallv4", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_MarketStall_V2\\BS_Market_MarketStall_V2.mdl"),
        ("bsmarketstallv6", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_MarketStall_V3\\BS_Market_MarketStall_V3.mdl"),
        ("bstarotstall", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_TarotStall\\BS_Market_TarotStall.mdl"),
        ("marketstallbeer", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_MarketStall_Beer\\ESA_Shop_MarketStall_Beer.mdl"),
        ("beeropenstall", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_MarketStall_Beer\\ESA_Shop_MarketStall_Beer.mdl"),
        ("marketstallfish", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_MarketStall_Fish\\ESA_Shop_MarketStall_Fish.mdl"),
        ("fishmarketstall", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_MarketStall_Fish\\ESA_Shop_MarketStall_Fish.mdl"),
        ("marketstallfruitveg", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_MarketStall_FruitVeg\\ESA_Shop_MarketStall_FruitVeg.mdl"),
        ("fruitvegopenstall", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_MarketStall_FruitVeg\\ESA_Shop_MarketStall_FruitVeg.mdl"),
        ("marketstallgifts", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_MarketStall_Gifts\\ESA_Shop_MarketStall_Gifts.mdl"),
        ("giftmarketstall", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_MarketStall_Gifts\\ESA_Shop_MarketStall_Gifts.mdl"),
        ("marketstallmeat", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_MarketStall_Meat\\ESA_Shop_MarketStall_Meat.mdl"),
        ("meatmarketstall", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_MarketStall_Meat\\ESA_Shop_MarketStall_Meat.mdl"),
        ("marketstallpies", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_MarketStall_Pies\\ESA_Shop_MarketStall_Pies.mdl"),
        ("piemarketstall", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_MarketStall_Pies\\ESA_Shop_MarketStall_Pies.mdl"),
        ("pubtable", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Table_Tavern\\ESA_Table_Tavern.mdl"),
        ("hatstand", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_HatStand\\BS_HatStand.mdl"),
        ("grandfatherclock", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_GrandfatherClock\\BS_GrandfatherClock.mdl"),
        ("hangingbasket", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_HangingBasket\\ESA_HangingBasket.mdl"),
        ("mannequintorso", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_MannequinTorso\\BS_MannequinTorso.mdl"),
        ("cellarlargeroom", "Art\\Environment\\Regions\\Dungeon\\Tombs\\Pieces\\dotXSI\\Cellar_Large_Room\\Cellar_Large_Room.mdl"),
        ("pisspot", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Pisspot\\ESA_Pisspot.mdl"),
        ("bsmarketwallstraight", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Wall_Straight\\BS_Market_Wall_Straight.mdl"),
        ("bsmarketshantie2", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_Shantie2\\BS_Market_Shantie2.mdl"),
        ("bsmarketshantie3", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_Shantie3\\BS_Market_Shantie3.mdl"),
        ("till", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Till\\BS_Till.mdl"),
        ("tablelargesquareultradecorative", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Table_UltraDecorative\\ESA_F_Table_UltraDecorative.mdl"),
        ("shippingcrate3lid", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shipping_Crate_V1\\ESA_Shipping_Crate_V1.mdl"),
        ("bookcasenormal", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Bookcase_Normal\\ESA_F_Bookcase_Normal.mdl"),
        ("haybaleblock", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_HayBale_Block\\ESA_HayBale_Block.mdl"),
        ("bsslumswall", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Slums_ThinWall_V1\\BS_Slums_ThinWall_V1.mdl"),
        ("fireplacebucket", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Fireplace_Bucket\\ESA_Fireplace_Bucket.mdl"),
        ("tablestandardultradecorative", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Table_UltraDecorative\\ESA_F_Table_UltraDecorative.mdl"),
        ("buntingvertical", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_BuntingVertical\\BS_BuntingVertical.mdl"),
        ("vase", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Vase\\BS_Vase.mdl"),
        ("chairwoodenultradecorative", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Chair_Wooden_UltraDecorative\\ESA_F_Chair_Wooden_UltraDecorative.mdl"),
        ("casksmall", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Cask_Small_V1\\ESA_Cask_Small_V1.mdl"),
        ("abacus", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Abacus\\BS_Abacus.mdl"),
        ("spiritbottle", "Art\\Inventory\\Objects\\dotXSI\\OB_SpiritBottle\\OB_SpiritBottle.mdl"),
        ("wallclock", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_WallClock\\BS_WallClock.mdl"),
        ("easel", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Easel\\ESA_Easel.mdl"),
        ("buttress", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Buttress_V1\\BS_Buttress_V1.mdl"),
        ("tablestandardworn", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Table_UltraDecorative\\ESA_F_Table_UltraDecorative.mdl"),
        ("cellarwallplain", "Art\\Environment\\Regions\\Dungeon\\Tombs\\Pieces\\dotXSI\\Cellar_Wall_Plain\\Cellar_Wall_Plain.mdl"),
        ("shippingcrate2lid", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Shipping_Crate_V1\\ESA_Shipping_Crate_V1.mdl"),
        ("shoppricelist", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_Price_List\\ESA_Shop_Price_List.mdl"),
        ("bedwarmer", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_BedWarmer\\ESA_BedWarmer.mdl"),
        ("cellarcorridorstairs", "Art\\Environment\\Regions\\Dungeon\\Tombs\\Pieces\\dotXSI\\Cellar_Corridor_Stairs\\Cellar_Corridor_Stairs.mdl"),
        ("bsmarketsmallshop", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_SmallShop_Facade\\BS_Market_SmallShop_Facade.mdl"),
        ("jug", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Jug\\BS_Jug.mdl"),
        ("fireplacepoker", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Fireplace_Poker\\ESA_Fireplace_Poker.mdl"),
        ("dresserultradecorative", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Dresser_UltraDecorative\\ESA_F_Dresser_UltraDecorative.mdl"),
        ("coveredcrate", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_Covered_Crate\\ESA_Shop_Covered_Crate.mdl"),
        ("farmcupboard", "Art\\Environment\\Regions\\Brightwood\\Props\\dotXSI\\BW_Farm_Cupboard\\BW_Farm_Cupboard.mdl"),
        ("shopshelfsmall", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_Shelf_Small\\ESA_Shop_Shelf_Small.mdl"),
        ("obejctfurnituresmallwallcorner", "Art\\Environment\\Shared assets\\Walls\\dotXSI\\Stone_Wall_Medium_Curved_Spiked\\Stone_Wall_Medium_Curved_Spiked.mdl"),
        ("cellarsmallroom", "Art\\Environment\\Regions\\Dungeon\\Tombs\\Pieces\\dotXSI\\Cellar_Small_Room\\Cellar_Small_Room.mdl"),
        ("esasmarchedwinv", "Art\\Environment\\Shared assets\\Doors_Windows\\dotXSI\\ESA_SmArchedWin_V1\\ESA_SmArchedWin_V1.mdl"),
        ("bsmarketdock", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Platform1\\BS_Market_Docks_Platform1.mdl"),
        ("bsmarketdock2", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Platform1\\BS_Market_Docks_Platform1.mdl"),
        ("bsmarketdockcrane", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Crane\\BS_Market_Docks_Crane.mdl"),
        ("bsmarketdockjetty", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Jetty\\BS_Market_Docks_Jetty.mdl"),
        ("bsmarketdockjettysteps", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Jetty_5Steps\\BS_Market_Docks_Jetty_5Steps.mdl"),
        ("bsdockswallthin", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Wall_thin\\BS_Market_Docks_Wall_thin.mdl"),
        ("bsdockwallthin", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Wall_thin\\BS_Market_Docks_Wall_thin.mdl"),
        ("bsmarketwalltower", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Wall_Tower\\BS_Market_Wall_Tower.mdl"),
        ("coveredtable", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_Covered_Table\\ESA_Shop_Covered_Table.mdl"),
        ("artistsbrush", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Artists_Brush\\ESA_Artists_Brush.mdl"),
        ("windowsmallarched", "Art\\Environment\\Shared assets\\Doors_Windows\\dotXSI\\ESA_SmArchedWin_V1\\ESA_SmArchedWin_V1.mdl"),
        ("toybox", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Toy_Box\\ESA_Toy_Box.mdl"),
        ("cupboardultradecorative", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Cupboard_UltraDecorative\\ESA_F_Cupboard_UltraDecorative.mdl"),
        ("drawersultradecorative", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Drawers_UltraDecorative\\ESA_F_Drawers_UltraDecorative.mdl"),
        ("artistspalette", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Artists_Palette\\ESA_Artists_Palette.mdl"),
        ("mug", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Mug_V2\\ESA_Mug_V2.mdl"),
        ("statictowerstove", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Stove_Normal\\ESA_F_Stove_Normal.mdl"),
        ("cratewine", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Crate_Wine\\ESA_Crate_Wine\\ESA_Crate_Wine.mdl"),
        ("cellarcorridorstaircorner", "Art\\Environment\\Regions\\Dungeon\\Tombs\\Pieces\\dotXSI\\Cellar_Corridor_Stair_Corner\\Cellar_Corridor_Stair_Corner.mdl"),
        ("cellartrapdoorexternal", "Art\\Environment\\Regions\\Dungeon\\Tombs\\Pieces\\dotXSI\\Cellar_Trapdoor_External\\Cellar_Trapdoor_External.mdl"),
        ("mannequinhead", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_MannequinHead\\BS_MannequinHead.mdl"),
        ("workbench", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_Workbench\\ESA_Workbench.mdl"),
        ("qo060gargoylestatue", "Art\\Environment\\Shared assets\\Old Kingdom\\dotXSI\\OK_Statue_Dolphin_V1\\OK_Statue_Dolphin_V1.mdl"),
        ("staticwoodenbucket", "Art\\Environment\\Shared assets\\Props\\dotXSI\\ESA_BucketWooden\\ESA_BucketWooden.mdl"),
        ("bowerstonewallclosedgate", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Wall_Gate\\BS_Market_Wall_Gate.mdl"),
        ("bsguardpost", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Guardpost\\BS_Market_Guardpost.mdl"),
        ("vasev", "Art\\Environment\\Regions\\Bowerstone\\Props\\dotXSI\\BS_Vase_V2\\BS_Vase_V2.mdl"),
        ("bookcaseworn", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Bookcase_Worn\\ESA_F_Bookcase_Worn.mdl"),
        ("bsmarketwallslope", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Wall_Slope\\BS_Market_Wall_Slope.mdl"),
        ("bsdockswallbuttress", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Docks_Wall_Buttress\\BS_Market_Docks_Wall_Buttress.mdl"),
        ("chairwoodenupgradeable", "Art\\Environment\\Shared assets\\Furniture\\dotXSI\\ESA_F_Chair_Wooden_UltraDecorative\\ESA_F_Chair_Wooden_UltraDecorative.mdl"),
        ("weaponrack", "Art\\Environment\\Shared assets\\ShopClutter\\dotXSI\\ESA_Shop_Weapon_Rack\\ESA_Shop_Weapon_Rack.mdl"),
        ("bsmarketbridge", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Bridge\\BS_Market_Bridge.mdl"),
        ("bsmarketarch", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Archway\\BS_Market_Archway.mdl"),
        ("bsmarketarchcastle", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_Castle_Arch\\BS_Market_Castle_Arch.mdl"),
        ("qo700clocktowerbase", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_ClockTower\\BS_Market_ClockTower.mdl"),
        ("bslockgate", "Art\\Environment\\Regions\\Bowerstone\\Structures\\dotXSI\\BS_Market_LockGates\\BS_Market_LockGates.mdl"),
        ("bsgatehouserear", "Art\\Environment\\Regions\\Bowerstone\\Buildings\\dotXSI\\BS_Market_Gatehouse_Rear\\BS_Market_Gatehouse_Rear\\exterior.mdl"),
    });
}
