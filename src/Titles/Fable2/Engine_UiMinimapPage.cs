using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Gdb;
using Peldelix.Text;
using System;
using System.Collections.Generic;
using Peldelix.Host;
using static Peldelix.Host.HostBridge;
using static Peldelix.Ui.Engine_UiExpandableMenu;

namespace Peldelix.Titles.Fable2;

/// <summary>
///     The Minimap page behind the World Map's Travel pane, opened inward.
///     <para>
///         The page is <c>Foreground.Book.Pages.Page2</c>: <c>Contents</c> holds the map
///         and a legend naming every symbol on it, and the hero's mark and the other
///         marks are drawn over the map image.
///     </para>
///     <para>
///         Each region's map comes from its <c>MinimapInfo</c> record in the game
///         database, named for its level and scenario, or for its level alone.
///     </para>
/// </summary>
public static class Engine_UiMinimapPage
{
    /// <summary>The last line logged, so a repeat of it is not printed again.</summary>
    private static string _said = string.Empty;

    /// <summary>The table holding every region's minimap record.</summary>
    private static readonly uint TableAlias = Engine_GameHash.Fnv1("MinimapInfo");

    /// <summary>
    /// Fields are found by the FNV-1 hash of their names, not by the names.
    /// </summary>
    private static readonly uint BackgroundField
        = Engine_GameHash.Fnv1("MinimapBackgroundImage");

    private static readonly uint DegreesField
        = Engine_GameHash.Fnv1("MinimapDegreesRotationToNorth");

    private static readonly uint ProperField = Engine_GameHash.Fnv1("HasProperMinimap");

    private static readonly uint IconRotationField
        = Engine_GameHash.Fnv1("IconTransformRotation");

    /// <summary>
    /// Resolved records by level and scenario, null where none was found.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Info> _resolved = new();
    private static readonly uint IconScaleField = Engine_GameHash.Fnv1("IconTransformScale");

    /// <summary>The legend shown for a region the hero is not on, in its order.</summary>
    private static readonly (string name, int icon)[] LegendElsewhere =
    [
        ("GUI_SCREEN_MAP_KEY_REGION_EXIT", 18),
        ("SHOP_WEAPONS_CATEGORY", 22),
        ("GUI_SCREEN_MAP_MISCELLANOUS", 24),
        ("GUI_SCREEN_MAP_APPEARANCE", 23)
    ];

    private static readonly uint IconXField = Engine_GameHash.Fnv1("IconTransformX");

    /// <summary>The legend shown for the region the hero stands on, in its order.</summary>
    private static readonly (string name, int icon)[] LegendHere =
    [
        ("GUI_SCREEN_MAP_KEY_HERO", 16),
        ("GUI_SCREEN_MAP_KEY_DOG", 11),
        ("GUI_SCREEN_MAP_KEY_CURRENT_QUEST", 1),
        ("GUI_SCREEN_MAP_KEY_QUEST", 3),
        ("GUI_SCREEN_MAP_KEY_TRAVELLING_MERCHANT", 10),
        ("GUI_SCREEN_MAP_KEY_REGION_EXIT", 18),
        ("SHOP_WEAPONS_CATEGORY", 22),
        ("GUI_SCREEN_MAP_MISCELLANOUS", 24),
        ("GUI_SCREEN_MAP_APPEARANCE", 23)
    ];

    private static readonly uint IconYField = Engine_GameHash.Fnv1("IconTransformY");
    private static readonly uint IconZField = Engine_GameHash.Fnv1("IconTransformZ");

    /// <summary>The page's index within its book.</summary>
    public const string Page = "Foreground.Book.Pages.Page2";

    /// <summary>The subtree swung out as the page's back leaf while it shows.</summary>
    public const string Contents = "Foreground.Book.Pages.Page2.Contents";

    /// <summary>The map image, turned by <c>MinimapDegreesRotationToNorth</c>.</summary>
    public const string MapImage = "Page2.Contents.Bowerstone";
    /// <summary>
    /// A slot's number, from 1, is appended to these names.
    /// </summary>
    private const string LegendName = "Page2.Contents.Legend.KeyName";
    private const string LegendImage = "Page2.Contents.Legend.KeyImage";

    /// <summary>The path the minimap icons are named by, before their number.</summary>
    private const string IconFolder = "art\\gui\\wheelicons\\minimap\\minimap";

    /// <summary>The legend slots the page offers; an unused one is hidden.</summary>
    public const int LegendSlots = 13;

    /// <summary>Half the side of a mark drawn over the map.</summary>
    public const float MarkerHalfExtent = 12f;

    /// <summary>The span a world position is scaled to on the map.</summary>
    private const float MapHalfSpan = 240f;

    /// <summary>Time from one flip to the next, so a held direction flips once.</summary>
    private const float FlipCooldownSeconds = 0.5f;

    /// <summary>
    /// Seconds left before the next flip is allowed.
    /// </summary>
    private static float _flipCooldown;

    /// <summary>Whether the map is up — true reveals markers and legend over the pane.</summary>
    public static bool Shown { get; private set; }

    /// <summary>
    ///     Opens the map on Right and puts it down on Left, while the region row is
    ///     selected, once per cooldown.
    /// </summary>
    /// <param name="regionRow">Whether the selected row is a region.</param>
    /// <param name="horizontal">The horizontal input direction.</param>
    /// <param name="delta">Seconds since the last frame.</param>
    public static void DriveFlip(bool regionRow, int horizontal, float delta)
    {
        // Tabling away from Quests leaves the minimap again, with the flip re-armed.
        if (!regionRow)
        {
            // Leaving the region row closes the map and lets the next Right flip at once.
            Shown = false;
            _flipCooldown = 0f;

            return;
        }

        // The cooldown may go below zero; only a positive value blocks a flip.
        _flipCooldown -= delta;

        // Keeping a direction held moves nothing past the first flip.
        if (_flipCooldown > 0f || horizontal == 0)
        {
            return;
        }

        // Right opens the map the page flips inward to; Left puts it down again.
        if (horizontal > 0 && !Shown)
        {
            // Only a flip that changes the state arms the cooldown; Right while shown does
            // nothing.
            Shown = true;
            _flipCooldown = FlipCooldownSeconds;
        }
        else if (horizontal < 0 && Shown)
        {
            Shown = false;
            _flipCooldown = FlipCooldownSeconds;
        }
    }

    /// <summary>Puts the map back down, for the start of a gameplay.</summary>
    public static void Reset()
    {
        Shown = false;
        _flipCooldown = 0f;
    }

    /// <summary>The minimap record of the region's level and scenario.</summary>
    public static Info Resolve(in WorldMapRegion region)
    {
        // The region's name is only used in log lines.
        return Resolve(region.LevelName, region.Scenario, region.Name);
    }

    /// <summary>
    ///     The <c>MinimapInfo</c> child named for the level and scenario together,
    ///     falling back to the one named for the level alone.
    /// </summary>
    public static Info Resolve(string levelName, string scenarioName, string label)
    {
        if (levelName.Length == 0)
        {
            return null;
        }

        // An empty or null scenario reads as "DefaultScenario", so both share one cache entry and
        // one record name.
        var scenario = string.IsNullOrEmpty(scenarioName) ? "DefaultScenario" : scenarioName;

        // The separator keeps pairs such as "a_b" with "c" and "a" with "b_c" apart in the cache.
        var key = levelName + "\u0001" + scenario;
        if (_resolved.TryGetValue(key, out var cached))
        {
            return cached;
        }

        Info info = null;
        var gdb = Engine_GameGdb.Database;
        if (gdb?.TryLookup(TableAlias, out var infoRecord) == true)
        {
            // Example: level "Bower Lake" with no scenario looks for
            // "regionmap_bower_lake_defaultscenario", then for "bower_lake".
            var combined = Sanitise("regionmap_" + levelName + "_" + scenario);
            var bare = Sanitise(levelName);
            if (!TryChild(gdb, infoRecord, combined, out var record)
                && !TryChild(gdb, infoRecord, bare, out record))
            {
                Say($"[minimap] no MinimapInfo child '{combined}' or '{bare}' for '{label}'");
            }
            else
            {
                info = new Info(
                    Number(gdb, record, BackgroundField, GdbFieldType.String),
                    Float(gdb, record, DegreesField),
                    Float(gdb, record, IconRotationField),
                    new Vector3(
                        Float(gdb, record, IconXField),
                        Float(gdb, record, IconYField),
                        Float(gdb, record, IconZField)),
                    FloatOr(gdb, record, IconScaleField, 1.0f),
                    Number(gdb, record, ProperField, GdbFieldType.Bool) != 0);

                Say($"[minimap] '{label}' -> '{combined}': background={info.Background:X8} " +
                    $"north={info.DegreesToNorth} iconRot={info.IconRotation} offset={info.IconOffset} " +
                    $"scale={info.IconScale} proper={info.Proper}");
            }
        }

        // A miss is cached as null too, so the lookup and its log line happen once per level and
        // scenario. Reset leaves the cache as it is.
        _resolved[key] = info;
        return info;
    }

    /// <summary>Lower-cased, with spaces, brackets and slashes made underscores.</summary>
    private static string Sanitise(string name)
    {
        var value = name.ToLowerInvariant();
        foreach (var (from, to) in new[]
                 {
                     (" ", "_"), ("(", "_"), (")", "_"), ("/", "_"), ("//", "_"),
                     ("\\", "_"), ("\\\\", "_")
                 })
        {
            // Each character is replaced one for one, so "Oakfield (Past)" becomes
            // "oakfield__past_" with two underscores.
            value = value.Replace(from, to);
        }

        return value;
    }

    /// <summary>
    ///     A child of the table by exact name, through the table's own chain so a
    ///     child another record inherits resolves the way its parent's children do.
    /// </summary>
    private static bool TryChild(GdbMulti gdb, GdbCursor table, string name, out GdbCursor child)
    {
        child = default;
        var nameHash = Engine_GameHash.Fnv1(name);
        if (!gdb.TryFindInherited(table, nameHash, (byte)GdbFieldType.Reference, out var obj, out var offset,
                out _))
        {
            return false;
        }

        // An offset of 0 names no record to look up.
        return offset != 0 && gdb.TryLookup(offset, out child);
    }

    private static uint Number(GdbMulti gdb, GdbCursor record, uint field, GdbFieldType type)
    {
        // An absent field reads as 0, so a record without HasProperMinimap is not proper, and a
        // missing background leaves the map texture unset.
        return !gdb.TryFindInherited(record, field, (byte)type, out _, out var value, out _) ? 0u : value;
    }

    /// <summary>A float field, falling back to a whole number one, or zero where there is neither.</summary>
    private static float Float(GdbMulti gdb, GdbCursor record, uint field)
    {
        return FloatOr(gdb, record, field, 0f);
    }

    /// <summary>
    ///     A float field, falling back to a whole number one, or to
    ///     <paramref name="fallback" /> where there is neither or the float is not finite.
    /// </summary>
    private static float FloatOr(GdbMulti gdb, GdbCursor record, uint field,
        float fallback)
    {
        if (gdb.TryFindInherited(record, field, (byte)GdbFieldType.Float, out _, out var bits, out _))
        {
            // The float is stored as its raw bits in the number, so 0x3F800000 reads as 1.0. NaN
            // or infinity gives the fallback.
            var value = BitConverter.Int32BitsToSingle((int)bits);
            return float.IsFinite(value) ? value : fallback;
        }

        if (gdb.TryFindInherited(record, field, (byte)GdbFieldType.Int, out _, out var number, out _) ||
            gdb.TryFindInherited(record, field, (byte)GdbFieldType.Enum, out _, out number, out _))
        {
            // A whole number field is read as signed before widening, so a value past int.MaxValue
            // comes out negative.
            return (int)number;
        }

        return fallback;
    }

    private static void Say(string line)
    {
        // Only a line equal to the one just before is dropped; alternating lines both print.
        if (_said != line)
        {
            _said = line;
            GD.Print(line);
        }
    }

    /// <summary>Readable on the world map's Quests row, with a minimap to swing in.</summary>
    public static bool Standing(Item row)
    {
        return Shown && Engine_UiWorldMapPage.RegionOf(row) >= 0;
    }

    /// <summary>Whether the row shows the region given.</summary>
    private static bool SampleIsFor(Item row, in WorldMapRegion region)
    {
        return region.IsFor(Engine_UiWorldMapPage.RegionOf(row));
    }

    /// <summary>Whether the map the game is showing is the one the player is on.</summary>
    public static bool HeroHere(in WorldMapRegion region, in Fable2Bridge.MinimapLive live)
    {
        // A region LevelKey of 0 never matches, even against a live key of 0.
        return live.Known && region.LevelKey != 0 && live.LevelKey == region.LevelKey;
    }

    /// <summary>
    ///     The legend's lines, in the loaded language where the text database has
    ///     them, and as their keys where it does not.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Values(Item row, in WorldMapRegion region,
        Engine_BabelDatabase strings)
    {
        var values = new Dictionary<string, string>();
        if (!Standing(row) || !SampleIsFor(row, region) || Resolve(region) is not { } info)
        {
            return values;
        }

        var live = Fable2Bridge.GetMinimapLive();
        var legend = Legend(info, HeroHere(region, live), live.PrimaryQuestHere);
        // Slots are capped at 13; the longest legend has nine. Keys are 1-based, as in
        // "Page2.Contents.Legend.KeyName1".
        for (var slot = 0; slot < legend.Count && slot < LegendSlots; slot++)
        {
            // With no text database, or an empty translation, the key itself is shown.
            values[LegendName + (slot + 1)] = strings != null
                                              && strings.TryGetString(legend[slot].name, out var words)
                                              && words.Length != 0
                ? words
                : legend[slot].name;
        }

        return values;
    }

    /// <summary>The textures the minimap draws — the region's map and its legend icons.</summary>
    public static IReadOnlyDictionary<string, uint> Textures(Item row, in WorldMapRegion region)
    {
        var textures = new Dictionary<string, uint>();
        if (!Standing(row) || !SampleIsFor(row, region) || Resolve(region) is not { } info)
        {
            return textures;
        }

        if (info.Background != 0)
        {
            textures[MapImage] = info.Background;
        }

        var live = Fable2Bridge.GetMinimapLive();
        var legend = Legend(info, HeroHere(region, live), live.PrimaryQuestHere);
        for (var slot = 0; slot < legend.Count && slot < LegendSlots; slot++)
        {
            textures[LegendImage + (slot + 1)] = IconHash(legend[slot].icon);
        }

        return textures;
    }

    /// <summary>
    ///     The resource hash of a minimap icon:
    ///     <c>art\gui\wheelicons\minimap\minimap<c>N</c>.tex</c> for icon N.
    /// </summary>
    public static uint IconHash(int icon)
    {
        return Engine_GameHash.ResourcePath(IconFolder + icon + ".tex");
    }

    /// <summary>Which legend slots to show at all; those past the legend's end are hidden.</summary>
    public static IReadOnlyDictionary<string, bool> Active(Item row, in WorldMapRegion region)
    {
        var active = new Dictionary<string, bool>();
        if (!Standing(row))
        {
            return active;
        }

        // Unlike Values and Textures, this fills all thirteen slots whenever the map is up, hiding
        // every one when the region has no legend.
        var shown = 0;
        if (SampleIsFor(row, region) && Resolve(region) is { } info)
        {
            var live = Fable2Bridge.GetMinimapLive();
            shown = Legend(info, HeroHere(region, live), live.PrimaryQuestHere).Count;
        }

        for (var slot = 1; slot <= LegendSlots; slot++)
        {
            active[LegendName + slot] = slot <= shown;
            active[LegendImage + slot] = slot <= shown;
        }

        return active;
    }

    /// <summary>The map image's turn, by <c>MinimapDegreesRotationToNorth</c>.</summary>
    public static IReadOnlyDictionary<string, float> Rotations(Item row, in WorldMapRegion region)
    {
        var rotations = new Dictionary<string, float>();
        if (Standing(row) && SampleIsFor(row, region) && Resolve(region) is { } info)
        {
            rotations[MapImage] = Mathf.DegToRad(info.DegreesToNorth);
        }

        return rotations;
    }

    /// <summary>
    ///     The legend for a region: none without a proper minimap, the general lines
    ///     where the hero is elsewhere, and the full legend where the hero is, its
    ///     third line the quest exit where no primary quest is here.
    /// </summary>
    public static IReadOnlyList<(string name, int icon)> Legend(Info info, bool heroHere, bool questHere)
    {
        if (!info.Proper)
        {
            return [];
        }

        if (!heroHere)
        {
            // The shared array is handed out as read-only; callers must not write to it.
            return LegendElsewhere;
        }

        // A copy, so the swap never changes the shared LegendHere array.
        var legend = new List<(string name, int icon)>(LegendHere);
        if (!questHere)
        {
            // Index 2 is the current-quest line in LegendHere, so that array's order must keep it
            // third. The swapped icon 17 matches the trail mark drawn when no primary quest is
            // here.
            legend[2] = ("GUI_SCREEN_MAP_KEY_CURRENT_QUEST_EXIT", 17);
        }

        return legend;
    }

    /// <summary>
    ///     The marks drawn over the map where the hero is on it: the hero, the dog,
    ///     the quest trail's target, side quests' objectives and merchants.
    /// </summary>
    /// <returns>No <see cref="Marker" /> where there is nothing to draw.</returns>
    public static List<Marker> Markers(Item row, in WorldMapRegion region,
        Vector3? mapImagePosition)
    {
        var markers = new List<Marker>();
        if (!Standing(row) || !SampleIsFor(row, region) || Resolve(region) is not { Proper: true } info
            || mapImagePosition is not { } mapAt)
        {
            return markers;
        }

        var live = Fable2Bridge.GetMinimapLive();
        // A zero or negative extent would divide by zero in Project, so no marks are drawn.
        if (!HeroHere(region, live) || live.Extent <= 0f)
        {
            return markers;
        }

        // Each mark is drawn a step above the one before it.
        var pin = 0f;

        var origin = new Vector2(mapAt.X, mapAt.Y);

        // The player's arrow points where the player faces.
        if (Place(info, origin, live.Hero, live.Extent) is { } heroAt)
        {
            // Vector3.Up turned by the hero's rotation is taken as forward. Facing is 0 when the
            // rotation is unknown.
            var facing = Forward(live.Hero) is { } ahead
                ? Mathf.Atan2(ahead.Y, ahead.X)
                : 0f;

            // The mark turns by its icon rotation plus the map's own, from 270 degrees.
            var rotation = Mathf.DegToRad(270f - (info.IconRotation + info.DegreesToNorth)) - facing;
            // Example: icon rotation 0, north 90 and facing 0 turn the arrow by 180 degrees, π
            // radians.
            markers.Add(new Marker(IconHash(16), heroAt, rotation, pin));
            // Later marks sit 0.1 higher: hero, then dog, trail target, side quests, merchants.
            pin += 0.1f;
        }

        if (Place(info, origin, live.Dog, live.Extent) is { } dogAt)
        {
            markers.Add(new Marker(IconHash(11), dogAt, 0f, pin));
            pin += 0.1f;
        }

        if (live.HasTrailTarget)
        {
            // Icon 1 for a primary quest here, 17 for its exit, as in the legend.
            markers.Add(new Marker(IconHash(live.PrimaryQuestHere ? 1 : 17),
                Project(info, origin, live.TrailTarget, live.Extent), 0f, pin));
            pin += 0.1f;
        }

        foreach (var quest in Fable2Bridge.GetQuestLog())
        {
            // Only non-primary quests with an objective entity and a known position get a mark.
            if (!quest.Primary && quest.ObjectiveEntity != 0
                               && GameEntities.TryGuestPosition(quest.ObjectiveEntity, out var objective))
            {
                markers.Add(new Marker(IconHash(3), Project(info, origin, objective, live.Extent), 0f, pin));
                pin += 0.1f;
            }
        }

        // A null merchant list counts as empty.
        foreach (var merchant in live.Merchants ?? [])
        {
            if (GameEntities.TryGuestPosition(merchant, out var at))
            {
                markers.Add(new Marker(IconHash(10), Project(info, origin, at, live.Extent), 0f, pin));
                pin += 0.1f;
            }
        }

        return markers;
    }

    /// <summary>
    ///     Where one entity's mark goes, or nothing where its location is unknown or
    ///     the region's map has no extent to project it by.
    /// </summary>
    public static Vector2? Place(Info info, Vector2 origin, uint entity, float extent)
    {
        // Written as !(extent > 0) so a NaN extent is rejected as well as zero.
        return entity == 0 || !(extent > 0f)
               || !GameEntities.TryGuestPosition(entity, out var at)
            ? null
            : Project(info, origin, at, extent);
    }

    /// <summary>The hero's facing, or nothing where the hero or its rotation is unknown.</summary>
    public static Vector3? Forward(uint hero)
    {
        return hero == 0
               || !GameEntities.TryGuestRotation(hero, out var rotation)
            ? null
            : rotation * Vector3.Up;
    }

    /// <summary>
    ///     A world position projected onto the map image: scaled by the level's extent,
    ///     turned by the map's and the icons' rotation, scaled by the icon scale and
    ///     moved by the icon offset from the map image's position.
    /// </summary>
    public static Vector2 Project(Info info, Vector2 mapImageAt, Vector3 world, float extent)
    {
        // Worked example: with extent 1000, no rotation and scale 1, world (750, 250) gives
        // eastward 240 × 0.25 = 60 and northward 240 × −0.25 = −60, so the mark lands 60 right and
        // 60 up-negative of the map image plus the offset. Positions from 0 to extent span −120 to
        // +120.
        var fractionX = world.X / extent;
        var fractionY = world.Y / extent;
        var eastward = MapHalfSpan * (fractionX - 0.5f);
        var northward = MapHalfSpan * (fractionY - 0.5f);

        var angle = -Mathf.DegToRad(info.DegreesToNorth + info.IconRotation);
        var cos = Mathf.Cos(angle);
        var sin = Mathf.Sin(angle);
        var rightward = info.IconScale * (eastward * cos + northward * sin);
        var upward = info.IconScale * (-eastward * sin + northward * cos);

        // The offset's Z, not its Y, moves the mark vertically, while the world position's Y gave
        // the northward share.
        return new Vector2(mapImageAt.X + info.IconOffset.X + rightward,
            mapImageAt.Y + info.IconOffset.Z + upward);
    }

    /// <summary>Both dictionaries as one, the second's value winning on a shared key.</summary>
    public static IReadOnlyDictionary<string, T> Merge<T>(IReadOnlyDictionary<string, T> first,
        IReadOnlyDictionary<string, T> second)
    {
        if (second.Count == 0)
        {
            // An empty side returns the other instance itself, not a copy.
            return first;
        }

        if (first.Count == 0)
        {
            return second;
        }

        // The sum is an upper bound on the merged count.
        var merged = new Dictionary<string, T>(first.Count + second.Count);
        foreach (var pair in first)
        {
            merged[pair.Key] = pair.Value;
        }

        foreach (var pair in second)
        {
            merged[pair.Key] = pair.Value;
        }

        return merged;
    }

    /// <summary>The minimap region's <c>MinimapInfo</c> child, as the page reads it.</summary>
    public sealed record Info(
        uint Background,
        float DegreesToNorth,
        float IconRotation,
        Vector3 IconOffset,
        float IconScale,
        bool Proper);

    /// <summary>A mark drawn over the map: its icon, position, turn and depth.</summary>
    public readonly record struct Marker(uint Texture, Vector2 Position, float Rotation, float Depth);
}
