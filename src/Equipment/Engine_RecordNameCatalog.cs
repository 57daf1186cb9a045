/*
 * Maps Equipment record hashes to fixed English labels and keeps a static table of component slot
 * schemas, each with default field values, which callers look up by slot hash or by slot name. The
 * Slot and Field helpers compute each hash from its name through Engine_GameHash.Fnv1 while the
 * type initializes. AllComponentSchemas is then indexed into two dictionaries, one by hash and one
 * by case-insensitive name, and the two TryGetComponentSchema overloads read them.
 * TryGetCuratedNodeName reads its own hand-written hash-to-label table. IsLocalizedTextTagField
 * and IsGenericPlaceholderName only classify strings against fixed name lists and text patterns.
 * All state is static and built once at type initialization, and no member here changes it
 * afterwards, so the textual order of the static initializers matters.
 */
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Gdb;

namespace Peldelix.Equipment;

/// <summary>
/// Human-readable labels for Equipment GDB node trees when FNV-1 preimages are not available.
/// Record hashes (Hash32 of GDB names) remain authoritative for serialization.
/// </summary>
public static class Engine_RecordNameCatalog
{
    /// <summary>
    /// Written as a hex literal while its neighbours are decimal. It is still an ordinary uint, so
    /// it compares and hashes as a dictionary key exactly like the others. The constant is public
    /// so callers can test a record hash against the root directly instead of going through the
    /// label table.
    /// </summary>
    public const uint WorldEntityRootHash = 0x46F79080u;
    /// <summary>
    /// These named constants are reused as keys in CuratedNodeNames below. Changing a value here
    /// therefore moves both the public constant and the label lookup together, and any caller that
    /// compares against the constant sees the same value the table uses.
    /// </summary>
    public const uint InteractiveWorldObjectBaseHash = 1837909912u;
    public const uint InventoryItemBaseHash = 3375985174u;
    public const uint CreaturesAndNpcsBaseHash = 3446251688u;
    public const uint BuildingsAndShopsBaseHash = 3156089178u;
    public const uint InteractivePropsBaseHash = 1483623071u;
    public const uint VisualEffectsAndSoundBaseHash = 2591530431u;
    public const uint WorldMarkersAndTriggersBaseHash = 4273717359u;
    public const uint LootTablesAndGeneratorsBaseHash = 18049787u;
    public const uint FurnitureBaseHash = 3684789194u;
    /// <summary>
    /// Declared beside the node constants but not used as a key in CuratedNodeNames. Passing it to
    /// TryGetCuratedNodeName therefore returns false with an empty name.
    /// </summary>
    public const uint RemoveComponentFieldHash = 2604781578u;

    /// <summary>
    /// Hand-written hash-to-label table that is read only through TryGetCuratedNodeName. The [key]
    /// = value initializer form calls the dictionary indexer rather than Add. If two entries ever
    /// shared a hash, type initialization would not throw; the later line would silently replace
    /// the earlier label. Keys mix the named constants above with bare literals. Adding an entry
    /// needs only a new line, and the label is display text that plays no part in serialization.
    /// </summary>
    private static readonly Dictionary<uint, string> CuratedNodeNames = new()
    {
        [WorldEntityRootHash] = "World Entity Root",
        [InteractiveWorldObjectBaseHash] = "Interactive World Object Base",
        [InventoryItemBaseHash] = "Inventory Item Base",
        [VisualEffectsAndSoundBaseHash] = "Visual Effects & Sound Emitters Base",
        [CreaturesAndNpcsBaseHash] = "Creatures & NPCs Base",
        [WorldMarkersAndTriggersBaseHash] = "World Markers & Triggers Base",
        [BuildingsAndShopsBaseHash] = "Buildings, Real Estate & Shops Base",
        [LootTablesAndGeneratorsBaseHash] = "Loot Tables & Random Item Generators Base",
        [FurnitureBaseHash] = "Furniture Base",
        [618581923u] = "Physics Props Base",
        [2473195931u] = "Projectiles Base",
        [1092492396u] = "Bullets & Ammunition Base",
        [4250132012u] = "Hero & Henchman Templates Base",
        [InteractivePropsBaseHash] = "Interactive Props, Chests & Doors Base",
        [531769272u] = "Mounted & Prop Weapons Base",
        [2290531143u] = "Display & Rack Weapons Base",
        [2195677711u] = "Breakable Crates, Barrels & Props Base",
        [1373118409u] = "Smashable Barrels & Urns Base",
        [1312927765u] = "Smashable Crates Base",
        [3084775439u] = "Doors & Gates Base",
        [448618699u] = "Treasure Chests & Containers Base",
        [2587903350u] = "Ornate & Silver Chests Base",
        [3901488236u] = "Switches, Levers & Triggers Base",
        [3171438595u] = "Digging & Dive Spots Base",
        [4014107434u] = "Quest Seals & Music Boxes Base",
        [1637520189u] = "Interactive Cage Keys Base",
        [3553993882u] = "Money Bags Base",
        [1531639979u] = "Gold Bags Base",
        [508697452u] = "Expression Props Root",
        [3588979837u] = "Lute Expression Base",
        [3657782443u] = "Human & Villager Creatures Base",
        [1934185059u] = "Villagers, Guards & Bandits Base",
        [171914089u] = "Hammer (Hero Companion) Base",
        [1792153978u] = "Garth (Hero Companion) Base",
        [1634188180u] = "Hero Children & Spouses Base",
        [2516632880u] = "Reaver (Hero Companion) Base",
        [1863160708u] = "Lucien Base",
        [533243621u] = "Monsters & Enemy Creatures Base",
        [4245204460u] = "Hobbes Base",
        [1242224830u] = "Hollow Men Base",
        [2295128118u] = "Beetles Base",
        [1180297156u] = "Balverines Base",
        [1521143315u] = "Banshees Base",
        [144812869u] = "Trolls & Companions Base",
        [733649482u] = "Trolls Base",
        [1708771588u] = "Companion Dogs Base",
        [3860457207u] = "Lucien's Soldiers & Spire Guards Base",
        [1128260236u] = "Commandants & Necromancers Base",
        [4260420699u] = "Spire Shards Base",
        [4172526327u] = "Ambient Wildlife Base",
        [245991768u] = "Fauna (Hares & Chickens) Base",
        [1655803168u] = "Residential Houses & Estates Base",
        [2801894281u] = "Farmhouses & Country Estates Base",
        [3017848341u] = "Shops, Stalls & Taverns Base",
        [82820930u] = "Market Stalls Base",
        [1798139335u] = "Town Shops Base",
        [90998176u] = "Public & Landmark Buildings Base",
        [1297290096u] = "Navigation & Spawn Markers Base",
        [892044044u] = "Creature & Encounter Spawn Markers Base",
        [2799102837u] = "Quest & Camera Markers Base",
        [3369782458u] = "Travel & Waypoint Markers Base",
        [3968794286u] = "Player Start Markers Base",
        [2065567018u] = "AI & Patrol Markers Base",
        [1573325554u] = "Village & Region Managers Base",
        [4127537731u] = "Villages Base",
        [1601878229u] = "Region Controllers Base",
        [718830896u] = "Double Beds Base",
        [4124813264u] = "Desks Base",
        [221648382u] = "Cupboards Base",
        [1614044744u] = "Drawers Base",
        [582884478u] = "Dining Tables Base",
        [1904643030u] = "Comfy Chairs Base",
        [2018458403u] = "Bedside Tables Base",
        [1781836829u] = "Child Beds Base",
        [3108701212u] = "Bookcases Base",
        [240174943u] = "Closets Base",
        [1703953301u] = "Dressers Base",
        [1628033930u] = "Stoves Base",
        [592424889u] = "Sinks Base",
        [443900459u] = "Quest & Story Items Base",
        [2334642629u] = "Letters, Clues & Notes Base",
        [1747268667u] = "Diaries & Journals Base",
        [2116506827u] = "Archaeology Clues Base",
        [1693853554u] = "Letters & Warrants Base",
        [1453268515u] = "Cave Diary Pages Base",
        [1355817533u] = "Ancient Scrolls & Artifacts Base",
        [770197991u] = "Highlighted Quest Objects Base",
        [2128380931u] = "Quest Collectibles Base",
        [502114760u] = "Knothole Island Books Base",
        [1355949528u] = "Murgo Silver Statues Base",
        [1669998626u] = "Tarot & Fate Cards Base",
        [3314543359u] = "Contracts & Quest Letters Base",
        [3948881857u] = "Wanted Warrants Base",
        [760581534u] = "Quest Keys Base",
        [1709004106u] = "Quest Bottles & Seals Base",
        [273414023u] = "Sketch Fragments Base",
        [370165073u] = "Treasure & Gargoyle Maps Base",
        [3135047525u] = "Plans & Maps Base",
        [1378375898u] = "Augments Base",
        [981917909u] = "Special Augments Base",
        [2557535841u] = "Accessories & Jewellery Base",
        [1804941786u] = "Masks & Costume Accessories Base",
        [359277133u] = "Earrings Base",
        [3007389564u] = "Necklaces Base",
        [1195559435u] = "Rings Base",
        [2373881454u] = "Clothing & Armor Base",
        [3084675299u] = "Hats & Headwear Base",
        [2442479149u] = "Full Outfits & Suits Base",
        [1304952866u] = "Coats & Robes Base",
        [3433475432u] = "Trousers Base",
        [2675589484u] = "Boots & Footwear Base",
        [1164602447u] = "Armored & Guard Boots Base",
        [3898118832u] = "Shirts & Vests Base",
        [2022126244u] = "Gloves & Gauntlets Base",
        [4123180938u] = "Skirts & Dress Trousers Base",
        [487756164u] = "Books & Documents Base",
        [930050352u] = "Instructional Books Base",
        [2453137907u] = "Dog Trick Books Base",
        [2946873375u] = "Lore & History Books Base",
        [2933233744u] = "See the Future Lore Books Base",
        [3289420509u] = "Story & Sequel Books Base",
        [1145223302u] = "Biographies Base",
        [1553544943u] = "Quest Journals & Diaries Base",
        [2034079437u] = "Rare & Adventure Books Base",
        [1302816442u] = "Dog Treasure Hunting Books Base",
        [83680397u] = "Dog Combat Books Base",
        [909041587u] = "Spire & Knothole Books Base",
        [3299444731u] = "Lucien's Diary Base",
        [238476179u] = "Trophies & Temple Keys Base",
        [29852109u] = "Hero Titles Base",
        [825838070u] = "Food & Drink Base",
        [3185658512u] = "Apple Pies Base",
        [2235229118u] = "Meat Pies Base",
        [999637781u] = "Blueberry Pies Base",
        [847371417u] = "Cheese Base",
        [4058378869u] = "Peanuts Base",
        [1529886060u] = "Apples Base",
        [4018018427u] = "Alcoholic Drinks Base",
        [2251328897u] = "Beers Base",
        [3939971293u] = "Spirits Base",
        [3264365157u] = "Wines Base",
        [1221649488u] = "Potions Base",
        [3069744601u] = "Knothole Morph Potions Base",
        [1062537104u] = "Weight Gain Potions Base",
        [3452936667u] = "Weight Loss Potions Base",
        [294945795u] = "Height Increase Potions Base",
        [1662078983u] = "Shrinking Potions Base",
        [4079663691u] = "Muscle Increase Potions Base",
        [3066660559u] = "Muscle Reduction Potions Base",
        [3354498711u] = "Scar Vanishing Potions Base",
        [1659067876u] = "Will Increase Potions Base",
        [3385746081u] = "Will Reduction Potions Base",
        [3888504259u] = "Experience Potions Base",
        [2727165111u] = "Skill Experience Potions Base",
        [3302070779u] = "Strength Experience Potions Base",
        [3140496819u] = "Will Experience Potions Base",
        [3279218927u] = "General Experience Potions Base",
        [50421316u] = "Dog Breed Potions Base",
        [1440094290u] = "Gifts Base",
        [2924605295u] = "Toy Gifts Base",
        [2514280718u] = "Hero Doll Gifts Base",
        [1318170623u] = "Gems Base",
        [3069484379u] = "Rubies Base",
        [812187299u] = "Diamonds Base",
        [1696875795u] = "Jet Gems Base",
        [2569177323u] = "Chocolates Base",
        [1770165571u] = "Gift Rings Base",
        [2484967547u] = "Gift Jewellery Base",
        [274030019u] = "Flowers Base",
        [1066083495u] = "Perfumes Base",
        [2041579288u] = "Makeup Base",
        [1298006599u] = "Special Makeup Base",
        [1476819424u] = "Dyes Base",
        [999457951u] = "Clothing & Hair Dyes Base",
        [634036809u] = "See the Future Dyes Base",
        [2372111639u] = "Rare Dyes Base",
        [1144235600u] = "Hair & Facial Hair Base",
        [4262037451u] = "Haircuts Base",
        [2221064387u] = "Beards Base",
        [3713360639u] = "Moustaches Base",
        [2807515766u] = "Special Hair Base",
        [1574851052u] = "Tattoos Base",
        [2849939196u] = "Body Tattoos Base",
        [3092092705u] = "Face Tattoos Base",
        [2170367116u] = "Weapons Base",
        [994354516u] = "NPC Carried Weapons Base",
        [1978333902u] = "NPC Carried Weapon (Shadow_R_Heel)",
        [3169726438u] = "Heavy Melee Weapons Base",
        [2226466553u] = "Hammers Base",
        [390558446u] = "Unique Hammers Base",
        [2341715596u] = "Maces Base",
        [2041013954u] = "Unique Maces Base",
        [210274403u] = "Iron Mace (Socketed Variant)",
        [3160372077u] = "Axes Base",
        [4018282136u] = "Unique Axes Base",
        [1265252505u] = "Light Melee Weapons Base",
        [3878850165u] = "Longswords Base",
        [2947117819u] = "Iron Longsword (Augmented Variant Base)",
        [799254729u] = "Master Longsword (Augmented Variant Base)",
        [289195379u] = "Rusty Longsword (Augmented Variant Base)",
        [3551483942u] = "Steel Longsword (Augmented Variant Base)",
        [4076341912u] = "Cutlasses Base",
        [815551897u] = "Championship Cutlass Base",
        [1775372536u] = "Cleavers Base",
        [1193564949u] = "Katanas Base",
        [3869329074u] = "Great Swords Base",
        [3658402452u] = "Firearms & Bows Base",
        [435060054u] = "Rifles & Blunderbusses Base",
        [1787183565u] = "Blunderbusses Base",
        [4270475234u] = "Clockwork Rifles Base",
        [2354233544u] = "Flintlock Rifles Base",
        [2174552595u] = "Turret Rifles Base",
        [1860405660u] = "Pistols & Bows Base",
        [964118803u] = "Flintlock Pistols Base",
        [1178752502u] = "Championship Pistol Base",
        [3278724631u] = "Clockwork Pistols Base",
        [2587516495u] = "Turret Pistols Base",
        [2040334890u] = "Bows Base",
        [2087734784u] = "Longbows Base",
        [3307312423u] = "Splintered Longbow",
        [2477866534u] = "Recurve Bows Base",
        [2334827501u] = "Splintered Recurve Bow",
        [2203858633u] = "Shortbows Base",
        [2752254840u] = "Splintered Shortbow",
        [4285597074u] = "Crossbows Base",
        [2087679638u] = "Light Crossbows Base",
        [106735703u] = "Heavy Crossbows Base",
        [4287450380u] = "Repeater Crossbows Base",
    };

    /// <summary>Localized string tag fields that link to the translation table.</summary>
    private static readonly HashSet<string> LocalizedTagFieldNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "NameTag",
        "DescriptionTag",
        "TextTag",
        "BuildingName",
        "BuildingDescription",
        "BuildingAnecdotes",
        "BuildingBenefits",
        "BuildingAddress",
        "JobTag",
        "WorldIconText",
        "MessageBoxTextTag",
        "OverrideMessageTextTag",
        "OverriddenTextTag",
        "SummerTextTag",
        "WinterTextTag",
        "NameGroupTag",
    };

    /// <summary>
    /// Builds one field schema and derives its hash from the name at construction, so a field's
    /// hash always matches its Name as hashed by Engine_GameHash.Fnv1 and cannot drift from it. The
    /// default value is kept as text whatever the field type: Float fields pass "1.0", Bool fields
    /// pass "false", Enum fields pass a number such as "16". The description defaults to an empty
    /// string when omitted.
    /// </summary>
    private static ComponentFieldSchema Field(string name, GdbFieldType type, string defaultVal, string desc = "") =>
        new(name, Engine_GameHash.Fnv1(name), type, defaultVal, desc);

    /// <summary>
    /// Builds one slot schema, hashing slotName the same way Field hashes field names. The params
    /// array lets a slot list any number of default fields, including none. DyeComponent and
    /// MarkerComponent, for example, pass no fields and end up with an empty array rather than
    /// null. The display name, category and summary are free text and are not hashed.
    /// </summary>
    private static ComponentSlotSchema Slot(string slotName, string displayName, string category, string summary, params ComponentFieldSchema[] defaultFields) =>
        new(slotName, Engine_GameHash.Fnv1(slotName), displayName, category, summary, defaultFields);

    /// <summary>
    /// Master list of every component slot schema, grouped by category string. Static initializers
    /// run in textual order, so this list must stay above SchemaByHash and SchemaByName: both are
    /// built by walking it. The builders visit entries in list order, so if a slot name or slot
    /// hash were repeated, the later entry would shadow the earlier one in the lookup maps while
    /// both stayed in this list.
    /// </summary>
    public static IReadOnlyList<ComponentSlotSchema> AllComponentSchemas { get; } = new List<ComponentSlotSchema>
    {
        // ==========================================
        // 1. CORE ITEM COMPONENTS
        // ==========================================
        Slot("InventoryItemComponent", "Inventory Item Component", "Core Item", "Defines localized Display Name (NameTag), Description (DescriptionTag), wheel icon, star rating, inventory category, and usability flags.",
            Field("NameTag", GdbFieldType.String, "", "Localized display name written to book.babel.csv."),
            Field("DescriptionTag", GdbFieldType.String, "", "Localized item description written to book.babel.csv."),
            Field("IconGraphic", GdbFieldType.String, @"art\gui\wheelicons\items.tex", "2D UI wheel icon texture path."),
            Field("Rating", GdbFieldType.Int, "1", "Star quality tier (1 to 5)."),
            Field("Category", GdbFieldType.Enum, "16", "Inventory tab category enum."),
            Field("GUIScreenScaleMultiplier", GdbFieldType.Float, "1.0", "Scale multiplier for 3D item preview."),
            Field("UsableFromInventory", GdbFieldType.Bool, "false", "Whether the player can use this item from the inventory."),
            Field("DestroyItemAfterUse", GdbFieldType.Bool, "false", "Whether using the item consumes it."),
            Field("VisibleInGUI", GdbFieldType.Bool, "true", "Whether the item is visible in inventory menus."),
            Field("IsPermanent", GdbFieldType.Bool, "false", "Prevents selling or discarding the item."),
            Field("CanHaveAugmentsRemoved", GdbFieldType.Bool, "true", "Allows removing socketed augments."),
            Field("DLCVersion", GdbFieldType.Int, "0", "DLC requirement flag (0 = base game).")),

        Slot("ShopItemComponent", "Shop Item Component", "Core Item", "Defines base gold value (BasePrice) and merchant restock rate.",
            Field("BasePrice", GdbFieldType.Int, "100", "Base value in gold before regional/opinion modifiers."),
            Field("BaseSalesPerDay", GdbFieldType.Float, "0.25", "Daily restock rate for merchants."),
            Field("Infinite", GdbFieldType.Bool, "false", "Whether merchants have infinite stock of this item.")),

        // ==========================================
        // 2. APPEARANCE & VISUALS
        // ==========================================
        Slot("GraphicAppearanceStaticMeshComponent", "Static Mesh Appearance Component", "Appearance & Visuals", "Assigns the 3D static mesh (ModelFile) and shadow/reflection flags for weapons and world props.",
            Field("ModelFile", GdbFieldType.String, "", "Static 3D mesh asset path (.mdl)."),
            Field("ShadowCaster", GdbFieldType.Bool, "true", "Casts dynamic shadows."),
            Field("DontCastDistantShadows", GdbFieldType.Bool, "false", "Skips distant cascade shadow rendering."),
            Field("IncludeInReflection", GdbFieldType.Bool, "false", "Renders in planar water reflections."),
            Field("IncludeInRefraction", GdbFieldType.Bool, "false", "Renders in water refraction pass."),
            Field("UseDisplacement", GdbFieldType.Bool, "false", "Enables vertex displacement.")),

        Slot("GraphicAppearanceAnimatedMeshComponent", "Animated Mesh Appearance Component", "Appearance & Visuals", "Assigns a rigged/skeletal 3D model (ModelFile) for crossbows, creatures, and articulated objects.",
            Field("ModelFile", GdbFieldType.String, "", "Animated skeletal 3D model path (.mdl)."),
            Field("SkeletonFile", GdbFieldType.String, "", "Skeleton hierarchy asset path (.skl)."),
            Field("ShadowCaster", GdbFieldType.Bool, "true", "Casts dynamic shadows."),
            Field("DontCastDistantShadows", GdbFieldType.Bool, "false", "Skips distant cascade shadow rendering."),
            Field("IncludeInReflection", GdbFieldType.Bool, "false", "Renders in planar water reflections."),
            Field("IncludeInRefraction", GdbFieldType.Bool, "false", "Renders in water refraction pass.")),

        Slot("GraphicAppearanceComponent", "Graphic Appearance LOD Component", "Appearance & Visuals", "Controls rendering LOD distances, fade-in ranges, tinting, and alpha depth writes.",
            Field("Alpha", GdbFieldType.Float, "1.0", "Base opacity multiplier."),
            Field("LodFadeDistance", GdbFieldType.Float, "30.0", "Distance at which LOD transitions occur."),
            Field("BillboardDistance", GdbFieldType.Float, "70.0", "Distance at which billboard rendering activates."),
            Field("DecimationDistance", GdbFieldType.Float, "10000.0", "Mesh decimation distance."),
            Field("EnableLightZoneShadowCulling", GdbFieldType.Bool, "true", "Enables light-zone shadow culling.")),

        Slot("GraphicAppearanceMorphComponent", "Character Morph Appearance Component", "Appearance & Visuals", "Configures skeletal and texture morphing for creatures, villagers, and heroes.",
            Field("CharacterFolder", GdbFieldType.String, "", "Character art folder path."),
            Field("BaseSkeletalMorphFilename", GdbFieldType.String, "", "Base skeletal morph asset filename.")),

        Slot("AppearanceModifierComponent", "Appearance Modifier Component", "Appearance & Visuals", "Configures wearable clothing, armor, hair, beard, tattoo, and makeup slots, body coverage, and dye channels.",
            Field("ClusterSortLayer", GdbFieldType.Int, "0", "Sorting layer priority for garment clusters."),
            Field("HasSecondaryDyes", GdbFieldType.Bool, "false", "Supports a secondary dye channel.")),

        Slot("DyeComponent", "Dye Component", "Appearance & Visuals", "Links a dye bottle item to its color palette definitions."),

        Slot("GraphicAppearanceLightComponent", "Light Appearance Component", "Appearance & Visuals", "Attaches a dynamic point or spot light source to an entity or item.",
            Field("Range", GdbFieldType.Float, "6.0", "Light attenuation radius."),
            Field("Intensity", GdbFieldType.Float, "1.0", "Light brightness multiplier."),
            Field("CastShadows", GdbFieldType.Bool, "false", "Enables shadow casting from this light."),
            Field("InitialActive", GdbFieldType.Bool, "true", "Light starts active on spawn.")),

        // ==========================================
        // 3. COMBAT & WEAPONS
        // ==========================================
        Slot("WeaponComponent", "Weapon Component", "Combat & Weapons", "Core combat stats for melee and ranged weapons (DamageMultiplier, AttackSpeedMultiplier, WeaponType).",
            Field("DamageMultiplier", GdbFieldType.Float, "10.0", "Base damage per hit."),
            Field("AttackSpeedMultiplier", GdbFieldType.Float, "1.0", "Attack speed multiplier."),
            Field("WeaponType", GdbFieldType.Enum, "1", "Weapon animation and grip class."),
            Field("IsRanged", GdbFieldType.Bool, "false", "True for ranged firearms/bows/crossbows."),
            Field("FlourishWait", GdbFieldType.Float, "0.6", "Charge/windup time for flourish attacks."),
            Field("BonusWait", GdbFieldType.Float, "0.2", "Combo timing window."),
            Field("Credibility", GdbFieldType.Float, "0.2", "NPC threat/credibility rating."),
            Field("DamageMultipliedBySpeed", GdbFieldType.Bool, "false", "Scales damage by swing velocity."),
            Field("HasInfiniteAmmo", GdbFieldType.Bool, "true", "Whether ranged weapon has unlimited ammo."),
            Field("InitialAmmo", GdbFieldType.Int, "20", "Starting ammo count if finite.")),

        Slot("FirearmComponent", "Firearm Component", "Combat & Weapons", "Ranged ballistics, magazine capacity, reload time, spread cone, and aim ranges for pistols, rifles, crossbows, and bows.",
            Field("BulletCapacity", GdbFieldType.Int, "1", "Rounds held per reload."),
            Field("ShotsPerReload", GdbFieldType.Int, "1", "Rounds loaded per reload cycle."),
            Field("ReloadTime", GdbFieldType.Float, "1.25", "Seconds required to reload."),
            Field("PeriodBetweenShots", GdbFieldType.Float, "0.2", "Minimum delay between shots in multi-shot magazines."),
            Field("ProjectilesPerShot", GdbFieldType.Int, "1", "Pellets/projectiles fired per trigger pull (e.g. blunderbuss > 1)."),
            Field("SpreadConeAngle", GdbFieldType.Float, "2.0", "Projectile spread cone in degrees."),
            Field("Range", GdbFieldType.Float, "35.0", "Maximum effective projectile range."),
            Field("OptimumRange", GdbFieldType.Float, "12.0", "Ideal combat engagement range."),
            Field("NearRange", GdbFieldType.Float, "2.5", "Close-quarters threshold range."),
            Field("ZoomMaxFOV", GdbFieldType.Float, "50.0", "Field of view when zoomed in."),
            Field("Scoped", GdbFieldType.Bool, "false", "Enables scope overlay when aiming."),
            Field("CanLockAndSubTarget", GdbFieldType.Bool, "true", "Allows precision sub-targeting.")),

        Slot("AugmentableComponent", "Augmentable Component", "Combat & Weapons", "Defines augment socket capacity (NumberOfSlots) on weapons/jewelry or marks an item as an augment stone.",
            Field("NumberOfSlots", GdbFieldType.Int, "0", "Number of augment slots on this weapon/item.")),

        Slot("WeaponOpinionEffectsComponent", "Weapon Opinion Effects Component", "Combat & Weapons", "Social reaction modifiers when unsheathing or brandishing a weapon around villagers.",
            Field("Scariness", GdbFieldType.Float, "0.0", "Fear reaction modifier."),
            Field("Attractiveness", GdbFieldType.Float, "0.0", "Attractiveness reaction modifier."),
            Field("Aggressiveness", GdbFieldType.Float, "0.0", "Aggressiveness reaction modifier."),
            Field("Morality", GdbFieldType.Float, "0.0", "Morality reaction modifier.")),

        Slot("CarriedComponent", "Carried Holster Component", "Combat & Weapons", "Controls how a weapon or trophy attaches to the character's holster or carry bone (DefaultCarrySlot).",
            Field("DefaultCarrySlot", GdbFieldType.String, "", "Default character bone/holster slot name."),
            Field("SlotType", GdbFieldType.Enum, "1", "Holster slot type (hip, back, etc.).")),

        Slot("BonusContainerComponent", "Bonus Container Component", "Combat & Weapons", "Holds passive combat and stat bonus references."),

        Slot("ProjectileComponent", "Projectile Component", "Combat & Weapons", "Defines impact particles, knockdown, and damage behavior for thrown/fired projectiles.",
            Field("ApplyDamageToTarget", GdbFieldType.Bool, "true", "Applies direct damage on impact."),
            Field("DestroySelfOnImpact", GdbFieldType.Bool, "false", "Destroys projectile entity on impact."),
            Field("Blockable", GdbFieldType.Bool, "false", "Whether enemies can block the projectile."),
            Field("Knockdown", GdbFieldType.Bool, "true", "Knocks down target on hit.")),

        Slot("BulletComponent", "Bullet Component", "Combat & Weapons", "Configures firearm bullet speed, tracer visuals, and impact physics.",
            Field("Speed", GdbFieldType.Float, "60.0", "Projectile velocity in m/s.")),

        // ==========================================
        // 4. CONSUMABLES & SOCIAL
        // ==========================================
        Slot("OnUseEffectComponent", "On-Use Effect Component", "Consumables & Social", "Defines gameplay effects triggered when consuming food, drink, or potions.",
            Field("InstantEffect", GdbFieldType.Bool, "true", "Applies effect immediately upon consumption."),
            Field("SleepSkipHours", GdbFieldType.Int, "0", "Hours skipped when used (for beds/sleep items).")),

        Slot("OnActionUseComponent", "On-Action Use Component", "Consumables & Social", "World interaction trigger flags and Lua script callback when the player activates an entity.",
            Field("ScriptToRun", GdbFieldType.String, "", "Lua script or action invoked on use."),
            Field("WorldIconText", GdbFieldType.String, "", "Localized interaction prompt text tag."),
            Field("UsableInWorld", GdbFieldType.Bool, "false", "Can be interacted with directly in the 3D world."),
            Field("UsableInCombat", GdbFieldType.Bool, "false", "Can be used while in combat."),
            Field("DisturbOnUse", GdbFieldType.Bool, "false", "Alerts nearby NPCs when used.")),

        Slot("GiftComponent", "Gift & Social Component", "Consumables & Social", "Controls gifting eligibility, romantic/morality/purity shifts, alcohol level, and villager opinion effects.",
            Field("CanBeGift", GdbFieldType.Bool, "true", "Allows presenting this item as a gift to NPCs."),
            Field("IsRomantic", GdbFieldType.Bool, "false", "Marks the gift as romantic."),
            Field("IsRing", GdbFieldType.Bool, "false", "Marks the gift as an engagement/wedding ring."),
            Field("PurityModifier", GdbFieldType.Int, "0", "Purity/corruption shift when consumed or gifted."),
            Field("BeggarMoralityModifier", GdbFieldType.Int, "0", "Morality shift when gifted to a beggar."),
            Field("AlcoholLevel", GdbFieldType.Float, "0.0", "Drunkenness level added when consumed."),
            Field("PeakEffect", GdbFieldType.Float, "0.5", "Peak villager opinion multiplier."),
            Field("InitialEffect", GdbFieldType.Float, "0.2", "Initial villager opinion multiplier."),
            Field("PersistentEffect", GdbFieldType.Float, "0.2", "Permanent villager opinion shift.")),

        Slot("MoneyComponent", "Money Pouch Component", "Consumables & Social", "Configures gold bags and coin pouches that grant gold directly on pickup.",
            Field("Amount", GdbFieldType.Int, "100", "Gold coins granted on pickup."),
            Field("PlaySoundLoop", GdbFieldType.Bool, "true", "Plays coin jingle sound effect.")),

        Slot("ReadableComponent", "Readable Text Component", "Consumables & Social", "Configures books, letters, diaries, and notes that display readable pages or unlock expressions/dog tricks.",
            Field("TextTag", GdbFieldType.String, "", "Localized body text tag for the book or document."),
            Field("IsPopup", GdbFieldType.Bool, "true", "Opens the full-screen reading popup."),
            Field("DestroyBookPostRead", GdbFieldType.Bool, "false", "Consumes the book after reading (e.g. expression/dog manuals).")),

        Slot("HeroTitleComponent", "Hero Title Component", "Consumables & Social", "Configures Hero Title badges sold by Town Criers and binds the localized title text tag.",
            Field("TextTag", GdbFieldType.String, "", "Localized hero title text tag."),
            Field("MessageBoxTextTag", GdbFieldType.String, "", "Localized description text tag.")),

        Slot("TrophyExpressionDataComponent", "Trophy Expression Component", "Consumables & Social", "Configures monster heads and quest trophies that can be shown off to crowds or mounted on house plaques.",
            Field("BaseRenown", GdbFieldType.Int, "100", "Base renown awarded when showing off this trophy."),
            Field("MinAdultsRequired", GdbFieldType.Int, "5", "Minimum crowd size required for full renown.")),

        Slot("FurnitureUnlockComponent", "Furniture Unlock Component", "Consumables & Social", "Categorizes furniture items by room placement type and home value bonus.",
            Field("FurnitureType", GdbFieldType.Enum, "0", "Room furniture slot classification.")),

        // ==========================================
        // 5. CREATURES & NPCS
        // ==========================================
        Slot("CreatureComponent", "Creature Component", "Creatures & NPCs", "Core creature definition including localized NameTag, combat balance table, and audio prefix.",
            Field("NameTag", GdbFieldType.String, "", "Localized creature display name written to book.babel.csv."),
            Field("NameGroupTag", GdbFieldType.String, "", "Name pool tag for random villager names."),
            Field("CombatBalanceDataTableName", GdbFieldType.String, "", "Combat balance table identifier."),
            Field("SoundEventPrefix", GdbFieldType.String, "", "Audio bank event prefix.")),

        Slot("HealthComponent", "Health Component", "Creatures & NPCs", "Controls creature hitpoints, invulnerability, regeneration, and knockdown thresholds.",
            Field("Health", GdbFieldType.Float, "100.0", "Base maximum health."),
            Field("CanDie", GdbFieldType.Bool, "true", "Whether the entity can be killed."),
            Field("Invulnerable", GdbFieldType.Bool, "false", "Ignores incoming damage.")),

        Slot("FactionComponent", "Faction Component", "Creatures & NPCs", "Assigns creature allegiance and hostility rules toward the Hero, villagers, guards, and monsters.",
            Field("Faction", GdbFieldType.Enum, "0", "Primary faction identifier.")),

        Slot("CombatComponent", "Combat Component", "Creatures & NPCs", "Configures AI combat style, block/dodge behavior, and attack engagement rules.",
            Field("CombatStyle", GdbFieldType.String, "", "Combat style record name.")),

        Slot("AIBrainComponent", "AI Brain Component", "Creatures & NPCs", "Binds the high-level AI behavior tree and zone update logic.",
            Field("Brain", GdbFieldType.String, "", "AI brain definition name.")),

        Slot("OpinionReactionComponent", "Opinion & Social Reaction Component", "Creatures & NPCs", "Controls NPC personality traits, opinion thresholds, and reactions to Hero expressions and morality."),

        Slot("GossipComponent", "Gossip Component", "Creatures & NPCs", "Enables ambient villager gossip dialogue and rumor topics."),

        Slot("TalkComponent", "Talk & Dialogue Component", "Creatures & NPCs", "Configures voice narrator ID and dialogue playback capabilities.",
            Field("Narrator", GdbFieldType.String, "", "Voice narrator identifier.")),

        Slot("VillagerComponent", "Villager Component", "Creatures & NPCs", "Configures villager job title (JobTag), daily schedule, and home/workplace bindings.",
            Field("JobTag", GdbFieldType.String, "", "Localized job title text tag.")),

        Slot("VillageMemberComponent", "Village Member Component", "Creatures & NPCs", "Registers an NPC or building with a parent village population manager."),

        Slot("InventoryComponent", "Entity Inventory Component", "Creatures & NPCs", "Holds an NPC's or container's carried items and equipment loadout."),

        Slot("ExperienceRewardComponent", "Experience Reward Component", "Creatures & NPCs", "Configures XP orbs dropped when this creature is defeated in combat.",
            Field("Experience", GdbFieldType.Int, "10", "Base general experience granted.")),

        Slot("NPCRewardGiverComponent", "NPC Reward Giver Component", "Creatures & NPCs", "Configures gifts, discounts, and rewards given by friendly/romanced villagers."),

        Slot("NavigationComponent", "Navigation Speed Component", "Creatures & NPCs", "Controls walk, run, and sprint movement speeds for navigating creatures.",
            Field("WalkSpeed", GdbFieldType.Float, "1.5", "Base walking speed in m/s."),
            Field("RunSpeed", GdbFieldType.Float, "4.5", "Base running speed in m/s.")),

        Slot("PhysicsSimulationCharacterNavigatorComponent", "Character Physics Navigator Component", "Creatures & NPCs", "Havok character capsule controller and pathfinding collision settings.",
            Field("PhysicsFile", GdbFieldType.String, "", "Havok physics file path.")),

        Slot("GenderComponent", "Gender Component", "Creatures & NPCs", "Specifies entity gender for animations, voice selection, and clothing morphs.",
            Field("Gender", GdbFieldType.Enum, "0", "Gender enum value.")),

        Slot("StatsComponent", "Hero Stats Component", "Creatures & NPCs", "Tracks Hero physique, skill, will, morality, and purity stat progressions."),

        Slot("PlayerAbilityComponent", "Player Ability Component", "Creatures & NPCs", "Configures unlocked Hero combat abilities, spells, and skill levels."),

        // ==========================================
        // 6. BUILDINGS & ECONOMY
        // ==========================================
        Slot("BuildingComponent", "Building & Real Estate Component", "Buildings & Economy", "Defines property name (BuildingName), description, purchase price, rent income, and upgrade tiers.",
            Field("BuildingName", GdbFieldType.String, "", "Localized building name written to book.babel.csv."),
            Field("BuildingAddress", GdbFieldType.String, "", "Localized region/address text tag."),
            Field("BuildingAnecdotes", GdbFieldType.String, "", "Localized property description/anecdote tag."),
            Field("BuildingBenefits", GdbFieldType.String, "", "Localized property bonus description tag.")),

        Slot("ShopComponent", "Merchant Shop Component", "Buildings & Economy", "Configures merchant store stock lists, markup/markdown pricing multipliers, and opening hours."),

        Slot("WorkplaceComponent", "Workplace Component", "Buildings & Economy", "Defines job slots and wages associated with a shop, tavern, or smithy."),

        Slot("LocationManagerComponent", "Location Manager Component", "Buildings & Economy", "Manages interior/exterior bounds and occupant slots for a building or camp."),

        Slot("RandomlyGeneratedItem", "Random Loot Table Component", "Buildings & Economy", "Defines weighted random item generation tables for chests, shops, and enemy drops.",
            Field("TableEntry", GdbFieldType.String, "", "Loot table entry identifier.")),

        // ==========================================
        // 7. WORLD & SIMULATION
        // ==========================================
        Slot("PhysicsSimulationDynamicComponent", "Dynamic Physics Component", "World & Simulation", "Havok rigid-body collision, mass, friction, and motion settings for dropped/world items.",
            Field("Mass", GdbFieldType.Float, "-1.0", "Rigid-body mass (-1 uses Havok file default)."),
            Field("Radius", GdbFieldType.Float, "1.0", "Bounding sphere radius."),
            Field("HavokFrictionOverride", GdbFieldType.Float, "30.0", "Surface friction override."),
            Field("IgnoredByCamera", GdbFieldType.Bool, "false", "Prevents camera collision clipping.")),

        Slot("PhysicsSimulationStaticComponent", "Static Physics Component", "World & Simulation", "Static non-moving Havok collision for fixed quest pedestals, chests, buildings, and static props.",
            Field("Radius", GdbFieldType.Float, "1.0", "Bounding sphere radius."),
            Field("IgnoredByCamera", GdbFieldType.Bool, "false", "Prevents camera collision clipping."),
            Field("Navigable", GdbFieldType.Bool, "false", "Allows navigation mesh traversal.")),

        Slot("PhysicsSimpleComponent", "Simple Physics Transform Component", "World & Simulation", "Lightweight spatial position/rotation component for particle emitters, sound sources, and markers."),

        Slot("ObjectComponent", "World Object Component", "World & Simulation", "Defines world-object durability, breakability, and scorching behavior.",
            Field("Breakable", GdbFieldType.Bool, "false", "Whether the object can be smashed."),
            Field("Toughness", GdbFieldType.Float, "0.0", "Damage threshold required to break."),
            Field("Scorchable", GdbFieldType.Bool, "true", "Receives spell scorch decals.")),

        Slot("BreakableComponent", "Breakable Prop Component", "World & Simulation", "Configures smashable barrels, crates, and pots, including debris meshes and loot drops."),

        Slot("ChestComponent", "Treasure Chest Component", "World & Simulation", "Configures open/close animations, silver key requirements, and chest loot delivery.",
            Field("OpenerAnimName", GdbFieldType.String, "", "Animation played when opening the chest.")),

        Slot("DoorComponent", "Door & Gate Component", "World & Simulation", "Configures door lock states, opening animations, and breakable door replacements.",
            Field("OverrideMessageTextTag", GdbFieldType.String, "", "Localized prompt text tag when locked.")),

        Slot("BedComponent", "Bed Sleep Component", "World & Simulation", "Configures sleep healing, time advancement, and marital bonuses for beds."),

        Slot("DiggingSpotComponent", "Digging Spot Component", "World & Simulation", "Configures buried treasure spots detected by the player's dog."),

        Slot("TargetedComponent", "Targeting Component", "World & Simulation", "Configures interaction targeting range, highlight priority, and lock-on focal offsets.",
            Field("Targetable", GdbFieldType.Bool, "true", "Allows player targeting/interaction."),
            Field("ValidRange", GdbFieldType.Float, "3.0", "Maximum interaction targeting distance."),
            Field("Priority", GdbFieldType.Float, "0.0", "Targeting selection priority.")),

        Slot("HighlightedItemComponent", "Quest Highlight Glow Component", "World & Simulation", "Renders an interaction glow/sparkle around key quest items and collectibles in the world.",
            Field("Active", GdbFieldType.Bool, "true", "Enables the quest highlight glow."),
            Field("Scale", GdbFieldType.Float, "1.0", "Highlight effect scale.")),

        Slot("ParticleEmitterComponent", "Particle Emitter Component", "World & Simulation", "Spawns visual particle effects (fire, smoke, magic aura, blood, weather).",
            Field("ParticleEmitter", GdbFieldType.String, "", "Particle emitter effect definition name.")),

        Slot("ParticleAttacherComponent", "Particle Attacher Component", "World & Simulation", "Attaches ambient or elemental particle emitters to potions, magic items, and weapons."),

        Slot("SoundComponent", "Sound Emitter Component", "World & Simulation", "Plays ambient or looping 3D positional audio events.",
            Field("PerFrameSoundEvent", GdbFieldType.String, "", "Sound event identifier.")),

        Slot("ExplosionComponent", "Explosion Component", "World & Simulation", "Configures blast radius, impulse force, camera shake, and damage for explosions."),

        Slot("MarkerComponent", "World Marker Component", "World & Simulation", "Defines spawn points, waypoints, patrol nodes, and level script markers."),

        Slot("VillageComponent", "Village Manager Component", "World & Simulation", "Configures village economy, town crier, pub games, and regional laws."),

        Slot("ObjectAttachmentComponent", "Object Attachment Component", "World & Simulation", "Controls dummy/bone attachment rules and physics reactions when an item is attached to a character.",
            Field("DetachOnRagdoll", GdbFieldType.Bool, "false", "Drops the item if the holder ragdolls."),
            Field("PassOnDamageToParent", GdbFieldType.Bool, "false", "Forwards impacts to the parent entity.")),

        Slot("NetworkComponent", "Network Sync Component", "World & Simulation", "Co-op network replication component."),

        Slot("AnimationManagerComponent", "Animation Manager Component", "World & Simulation", "Manages skeletal animation playback for animated entities."),

        Slot("DogLeadToComponent", "Dog Lead-To Component", "World & Simulation", "Allows the player's dog to sniff out and lead the Hero to this object.",
            Field("Active", GdbFieldType.Bool, "true", "Enables dog treasure-sniffing detection."),
            Field("Priority", GdbFieldType.Int, "5", "Dog alert priority."),
            Field("Radius", GdbFieldType.Float, "15.0", "Detection radius in meters.")),

        Slot("ActionManagerSimpleComponent", "Simple Action Manager Component", "World & Simulation", "Lightweight action state machine for multi-shot clockwork weapons."),

        Slot("WhereaboutsComponent", "Whereabouts Component", "World & Simulation", "Tracks world region location for interactive entities."),

        Slot("MapwhoComponent", "Mapwho Spatial Grid Component", "World & Simulation", "Registers the entity in the spatial partition grid.")
    };

    /// <summary>
    /// Built right after AllComponentSchemas because C# runs static field initializers top to
    /// bottom. If these two lines moved above the list, the builders would iterate a list that is
    /// still null. The type initializer would then throw, and every member of the class would
    /// become unusable.
    /// </summary>
    private static readonly Dictionary<uint, ComponentSlotSchema> SchemaByHash = BuildSchemaByHash();
    /// <summary>
    /// Name index built from the same list. It is case-insensitive, unlike the hash index, which
    /// matches exact uint values only.
    /// </summary>
    private static readonly Dictionary<string, ComponentSlotSchema> SchemaByName = BuildSchemaByName();

    /// <summary>
    /// Indexes every schema by the SlotHash that Slot computed from its name. This is the map the
    /// uint overload of TryGetComponentSchema reads.
    /// </summary>
    private static Dictionary<uint, ComponentSlotSchema> BuildSchemaByHash()
    {
        // Default uint equality is all a hash key needs; no custom comparer is required.
        var map = new Dictionary<uint, ComponentSlotSchema>();
        // Indexer assignment rather than Add means a repeated hash replaces the earlier schema
        // instead of throwing during type initialization. Iterating in list order makes the last
        // matching entry win.
        foreach (var schema in AllComponentSchemas)
            map[schema.SlotHash] = schema;
        // The map is returned once and stored in a readonly static field; nothing in this class
        // adds to it later.
        return map;
    }

    /// <summary>
    /// Indexes schemas by SlotName for the string overload of TryGetComponentSchema. The comparer
    /// makes the lookup case-insensitive, so "weaponcomponent" and "WEAPONCOMPONENT" both find the
    /// WeaponComponent schema.
    /// </summary>
    private static Dictionary<string, ComponentSlotSchema> BuildSchemaByName()
    {
        // OrdinalIgnoreCase compares characters without any culture rules, so the result does not
        // depend on the machine's locale settings.
        var map = new Dictionary<string, ComponentSlotSchema>(System.StringComparer.OrdinalIgnoreCase);
        // As in the hash index, a later schema with the same name, ignoring case, would replace an
        // earlier one rather than raise an error.
        foreach (var schema in AllComponentSchemas)
            map[schema.SlotName] = schema;
        // Names and hashes come from the same Slot call, so for every list entry both indexes
        // point to the same schema object.
        return map;
    }

    /// <summary>
    /// Looks up a schema by slot hash. On a miss, TryGetValue leaves schema at its default, null,
    /// even though the out type is non-nullable; the ! only silences the nullable warning. Callers
    /// must check the bool before using schema.
    /// </summary>
    public static bool TryGetComponentSchema(uint slotHash, out ComponentSlotSchema schema)
        => SchemaByHash.TryGetValue(slotHash, out schema!);

    /// <summary>
    /// Looks up a schema by slot name, ignoring case. The name is not trimmed here, unlike
    /// IsLocalizedTextTagField, so " WeaponComponent" with a leading space misses. A null name
    /// makes Dictionary.TryGetValue throw ArgumentNullException rather than return false.
    /// </summary>
    public static bool TryGetComponentSchema(string slotName, out ComponentSlotSchema schema)
        => SchemaByName.TryGetValue(slotName, out schema!);

    /// <summary>True when this field stores a localized string key into book.babel.csv.</summary>
    public static bool IsLocalizedTextTagField(string fieldName)
    {
        // Null, empty and whitespace-only names return false before the set is consulted. Blank
        // input therefore never counts as a localized field.
        if (string.IsNullOrWhiteSpace(fieldName))
            return false;
        // Surrounding whitespace is trimmed, and LocalizedTagFieldNames compares with
        // OrdinalIgnoreCase. For example, " nametag " becomes "nametag", which matches "NameTag"
        // and returns true. "Name" returns false because only the exact listed names match, not
        // prefixes.
        return LocalizedTagFieldNames.Contains(fieldName.Trim());
    }

    /// <summary>
    /// Returns a hand-written label for a record hash when CuratedNodeNames has one. The label is
    /// only a display name; the hash stays the identity. On success name holds the label; otherwise
    /// it holds an empty string.
    /// </summary>
    public static bool TryGetCuratedNodeName(uint recordHash, out string name)
    {
        // A hash of zero is rejected before the lookup, so it can never produce a label even if
        // such a key were added. An entry whose label is null or empty is treated the same as a
        // missing entry.
        if (recordHash != 0 && CuratedNodeNames.TryGetValue(recordHash, out var curated) &&
            !string.IsNullOrEmpty(curated))
        {
            // The stored string is returned unchanged; no trimming or formatting is applied.
            name = curated;
            return true;
        }

        // On failure name is set to an empty string rather than null, so callers that ignore the
        // return value still get a usable string.
        name = string.Empty;
        return false;
    }
    /// <summary>
    /// Returns true when text matches any of a fixed set of placeholder patterns: exact phrases,
    /// tag-style prefixes or suffixes, and hex-style fallback names. Every comparison ignores case
    /// and works on the trimmed text. The order of the checks does not change the result, because
    /// each one can only return true.
    /// </summary>
    public static bool IsGenericPlaceholderName(string? text)
    {
        // Null, empty and whitespace-only text counts as a placeholder here.
        // IsLocalizedTextTagField does the opposite and returns false for blank input.
        if (string.IsNullOrWhiteSpace(text))
            return true;

        // Trimmed once so that leading or trailing spaces never stop a match. For example, "
        // Baseitem  " is caught by the Baseitem check below.
        var t = text.Trim();
        // Whole-string matches only: "Place text here..." with any extra words after it is not
        // caught by this line.
        if (t.Equals("Place text here...", System.StringComparison.OrdinalIgnoreCase))
            return true;
        // Matches the spaced form in any casing, such as "gui needs text".
        if (t.Equals("Gui Needs Text", System.StringComparison.OrdinalIgnoreCase))
            return true;
        // Redundant with the GUI_ prefix check further down, which would also catch this text.
        // Keeping it does not change the result.
        if (t.Equals("GUI_NEEDS_TEXT", System.StringComparison.OrdinalIgnoreCase))
            return true;
        // Exact match only, so "Baseitem Sword" falls through to the later checks and is not
        // flagged by this line.
        if (t.Equals("Baseitem", System.StringComparison.OrdinalIgnoreCase))
            return true;
        // Prefix checks catch raw tag keys shown in place of text. For example, "inv_item_sword"
        // returns true here because case is ignored.
        if (t.StartsWith("INV_ITEM_", System.StringComparison.OrdinalIgnoreCase))
            return true;
        // Any text starting with "TEXT_" in any casing, such as "text_intro", is treated as a raw
        // tag key.
        if (t.StartsWith("TEXT_", System.StringComparison.OrdinalIgnoreCase))
            return true;
        // Also covers the "GUI_NEEDS_TEXT" exact match above, together with any other "GUI_" key.
        if (t.StartsWith("GUI_", System.StringComparison.OrdinalIgnoreCase))
            return true;
        // Suffix check for tag-style names: "HERO_NAME" and "sword_name" return true. "NAME" alone
        // and "Rename" do not, because neither ends with an underscore followed by NAME.
        if (t.EndsWith("_NAME", System.StringComparison.OrdinalIgnoreCase) && t.Contains('_'))
            return true;
        // Same rule for description keys: "SWORD_DESC" returns true, while "DESC" alone returns
        // false.
        if (t.EndsWith("_DESC", System.StringComparison.OrdinalIgnoreCase) && t.Contains('_'))
            return true;
        // Catches generated fallback names such as "unnamed 0x12AB34CD". Only the prefix is
        // checked, so anything after it is accepted.
        if (t.StartsWith("unnamed 0x", System.StringComparison.OrdinalIgnoreCase))
            return true;
        // Catches generated fallback names such as "Item 0x12AB34CD". "Items 0x…" does not match
        // because the prefix requires a single space after "Item".
        if (t.StartsWith("Item 0x", System.StringComparison.OrdinalIgnoreCase))
            return true;
        // A bare hex-style label: "0x" plus exactly eight more characters, ten in total.
        // "0x12AB34CD" returns true, while "0x12AB" (six characters) and "0x12AB34CDEF" (twelve
        // characters) return false. Only the length is tested, so the last eight characters need
        // not be hex digits.
        if (t.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase) && t.Length == 10)
            return true;
        // Any other non-blank text, such as "Iron Longsword", is treated as a real name.
        return false;
    }
}
