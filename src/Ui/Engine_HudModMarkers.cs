using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Mods;
using Peldelix.Textures;

namespace Peldelix.Ui;

public static class Engine_HudModMarkers
{
    /// <summary>
    /// Mod marker ids live in 0x800000..0xFFFFFF, which fits the 24 bits SpriteKey keeps.
    /// </summary>
    public const uint FirstHostId = 0x800000u;

    private const uint LastHostId = 0xFFFFFFu;

    public const uint SpriteType = 9000;

    public const double GoneSeconds = 5;

    public const float PointLift = 0.25f;

    private static readonly Color Ink = new(1f, 0.8784314f, 0.5019608f, 1f);

    private static readonly Color HealthFill = new(0.72f, 0.09f, 0.07f, 1f);

    private static readonly Dictionary<uint, Marker> _marks = [];

    private static readonly Dictionary<string, Texture2D?> _icons = new(StringComparer.OrdinalIgnoreCase);

    private static readonly List<uint> _gone = [];

    private static uint _nextHostId = FirstHostId;

    public const double TrailHoldSeconds = 0.45;

    /// <summary>
    /// After the hold, a trail drains 0.9 of a full bar per second. A drop from full to empty
    /// clears in about 1.1 s, which is about 1.56 s after the drop.
    /// </summary>
    public const double TrailDrainPerSecond = 0.9;

    // The trail a decline leaves behind, for the moment the meter reads it at.
    // Never brighter than the fill, and absent once it has drained onto the
    // fill (called without a restatement, an eye's frame still needs it).
    public static float MeterTrail(float fill, float trailFrom, double dropAt, double clock)
    {
        // NaN DropAt means no decline is pending. A trail at or under the fill is never drawn.
        if (double.IsNaN(dropAt) || trailFrom <= fill) return fill;
        // Time past the hold. For example, with trailFrom 0.8 and fill 0.5 dropped at 10 s, at
        // 10.6 s held is 0.15 and the trail reads 0.8 - 0.135 = 0.665. By about 10.8 s it has
        // reached the fill.
        double held = clock - dropAt - TrailHoldSeconds;
        if (held <= 0) return trailFrom;
        return (float)Math.Max(fill, trailFrom - TrailDrainPerSecond * held);
    }

    // A rising restatement cancels the decline: the trail releases once the
    // fill reaches it, so a heal never draws one behind it.
    public static void Restate(MeterState meter, float value, float max, string style, double clock)
    {
        // A non-finite value reads as empty, and the fill always stays within 0..1.
        float fill = max > 0 && float.IsFinite(value) ? Math.Clamp(value / max, 0, 1) : 0;
        float level = MeterTrail(meter.Fill, meter.TrailFrom, meter.DropAt, clock);
        // A second drop while a trail still shows starts from where that trail has drained to, not
        // from the older fill, and restarts the hold. For example, with the trail at 0.7 over a
        // fill of 0.5, a drop to 0.3 keeps 0.7. A rise that stays below the trail leaves it
        // draining.
        if (fill < meter.Fill) { meter.TrailFrom = Math.Max(level, meter.Fill); meter.DropAt = clock; }
        else if (fill >= level) meter.DropAt = double.NaN;
        meter.Fill = fill;
        meter.Value = float.IsFinite(value) ? value : 0;
        meter.Max = max;
        meter.Style = style ?? string.Empty;
    }

    // A literal colour or a name as words: #RRGGBB or #RRGGBBAA, or health
    // (the game's own red). Anything else is the warm default.
    public static Color MeterColour(string style)
    {
        // Only the first word that is neither "numbers" nor a size is tried as a colour. If that
        // word is not health or a valid # colour, the default wins even when a later word is a
        // colour.
        string colour = MeterWords(style).FirstOrDefault(w =>
            !w.Equals("numbers", StringComparison.OrdinalIgnoreCase)
            && SizeWord(w) == null)
            ?? string.Empty;
        if (colour.Equals("health", StringComparison.OrdinalIgnoreCase)) return HealthFill;
        return colour.StartsWith('#') && Color.HtmlIsValid(colour.AsSpan())
            ? Color.FromHtml(colour.AsSpan()) : Ink;
    }

    public static bool MeterNumbers(string style) =>
        MeterWords(style).Any(w => w.Equals("numbers", StringComparison.OrdinalIgnoreCase));

    // x followed by a number, from a quarter up to four times; anything
    // else is 1.
    public static float MeterSize(string style)
    {
        return MeterWords(style).Select(SizeWord).FirstOrDefault(n => n != null) ?? 1f;
    }

    private static float? SizeWord(string word)
    {
        // For example, "x2" gives 2, "x10" gives 4 and "x0.1" gives 0.25, while "x0", "x" and "xl"
        // give null, and the last of those then counts as a colour word. Invariant culture reads
        // "x1.5" the same in every locale.
        return word.Length > 1 && (word[0] == 'x' || word[0] == 'X')
            && float.TryParse(word.AsSpan(1), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float n)
            && float.IsFinite(n) && n > 0
                ? Math.Clamp(n, 0.25f, 4f) : null;
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 2.5 reads "2". For example, 42.6 of 100 reads "43 /
    /// 100".
    /// </summary>
    public static string MeterText(float value, float max) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{Math.Round(value):0} / {Math.Round(max):0}");

    /// <summary>
    /// Spaces, commas and plus signs all separate words, so "health+numbers,x2" is three words.
    /// </summary>
    private static string[] MeterWords(string style) =>
        (style ?? string.Empty).Split([' ', ',', '+'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Seconds since engine start, taken from millisecond ticks.
    /// </summary>
    public static double Clock => Time.GetTicksMsec() / 1000.0;

    public static Func<string, Texture2D?> LoadIcon { get; set; } = null!;

    public static int Count => _marks.Count;

    public static IEnumerable<Marker> All => _marks.Values;

    // 0 if the handle (when given) no longer resolves or nothing was shown.
    public static uint Add(int player, uint handle, Vector3 point, string icon, string text)
    {
        uint entity = handle != 0 ? HostBridge.ModHandleAddress(handle) : 0;
        // When there is nothing to draw, or a handle is given that no longer resolves, no id is
        // allocated.
        if ((icon.Length == 0 && text.Length == 0) || (handle != 0 && entity == 0))
            return 0;
        uint id = _nextHostId;
        // Ids cycle through FirstHostId..LastHostId, so an id is never 0 and 0 stays free to mean
        // failure.
        _nextHostId = _nextHostId >= LastHostId ? FirstHostId : _nextHostId + 1;
        Set(id, player, handle, point, icon, text);
        return id;
    }

    public static void Set(uint id, int player, uint handle, Vector3 point, string icon, string text)
    {
        if (id == 0) return;
        // A handle that no longer resolves leaves Entity 0, and the mark then sits at its point.
        uint entity = handle != 0 ? HostBridge.ModHandleAddress(handle) : 0;
        // The meter survives a Set, so restating icon or text keeps the fill and any trail
        // running. SeenAt starts over because the record is replaced.
        MeterState? keptMeter = _marks.TryGetValue(id, out var existing) ? existing.Meter : null;
        // Any player other than 1 or 2 becomes 0, which is shown to every view.
        _marks[id] = new Marker(id, player is 1 or 2 ? player : 0, entity, handle, point,
            icon ?? string.Empty, text ?? string.Empty) { Meter = keptMeter };
    }

    // A meter above its point (health, a boss's wounds): a fraction of max
    // under an optional name, seen like a marker; style picks its color and
    // any numbers after it.
    public static uint AddMeter(int player, uint handle, Vector3 point,
        float value, float max, string style)
    {
        uint entity = handle != 0 ? HostBridge.ModHandleAddress(handle) : 0;
        // An invalid max or a dead handle fails before an id is taken.
        if (max <= 0 || !float.IsFinite(max) || (handle != 0 && entity == 0)) return 0;
        uint id = _nextHostId;
        _nextHostId = _nextHostId >= LastHostId ? FirstHostId : _nextHostId + 1;
        Set(id, player, handle, point, string.Empty, string.Empty);
        SetMeter(id, value, max, style, Clock);
        return id;
    }

    // Restates an existing meter's fill (a boss losing health calls this as
    // it goes, and again at zero to take it off the screen); false when the
    // id is not live. max 0 drops the meter whatever else it said.
    public static bool SetMeter(uint id, float value, float max, string style, double clock)
    {
        if (!_marks.TryGetValue(id, out var mark)) return false;
        if (max <= 0 || !float.IsFinite(max))
        {
            mark.Meter = null;
            // With no icon or text left the mark would draw nothing, so it is removed outright.
            if (mark.Icon.Length == 0 && mark.Text.Length == 0) _marks.Remove(id);
            return true;
        }
        if (mark.Meter == null)
        {
            float start = float.IsFinite(value) ? Math.Clamp(value / max, 0, 1) : 0;
            // Starting with the trail on the fill means a first showing never draws a decline.
            mark.Meter = new MeterState { Fill = start, TrailFrom = start };
        }
        // A blank style keeps the one already set.
        Restate(mark.Meter, value, max, string.IsNullOrWhiteSpace(style) ? mark.Meter.Style : style, clock);
        return true;
    }

    public static bool Remove(uint id) => _marks.Remove(id);

    public static void Clear()
    {
        _marks.Clear();
        // Emptying the icon cache lets names that failed before be looked up again.
        _icons.Clear();
    }

    // The game's own point size: full out to ten units, easing to the hall's
    // 75 percent from ten to seventeen, 60 percent beyond (HUD_PointSprites).
    public static float DistanceSize(float distanceSquared)
    {
        // Non-finite or negative input counts as right at the eye.
        if (!float.IsFinite(distanceSquared) || distanceSquared < 0) return 1f;
        if (distanceSquared >= 300f) return 0.6f;
        // From ten to about 17.3 units (squared 100 to 300) the size eases linearly from 0.75 to
        // 0.6. For example, squared 200 gives 0.675.
        if (distanceSquared >= 100f) return 0.75f - 0.00075f * (distanceSquared - 100f);
        // Inside ten units the size still falls, from 1 down to 0.75 at squared 100. For example,
        // five units (25) gives 0.9375. The three pieces meet without a jump.
        return 1f - distanceSquared / 400f;
    }

    // A marker follows its own screen: 0 goes to both halves of a split
    // screen, 1/2 to its player, and one screen (shared or single) shows all.
    public static bool ShownTo(int markerPlayer, int viewPlayer, bool sharedScreen) =>
        markerPlayer == 0 || markerPlayer == viewPlayer
        || (sharedScreen && markerPlayer is 1 or 2);

    // Held together with the game sprites' keys so the eyes share the table;
    // a synthetic id can never complete a real texture hash.
    public static uint SpriteKey(uint id) => 0xFE000000u | (id & LastHostId);

    // Opinions belong to player one; on a split screen player two sees its
    // own sprites and the ones that are not opinions.
    public static bool IsOpinionIcon(uint type) => type is >= 1 and <= 20 or >= 22 and <= 26;

    /// <summary>
    /// Hearts fall inside the opinion range too, so they follow the opinion rule as well.
    /// </summary>
    public static bool IsHeartIcon(uint type) => type is >= 22 and <= 26;

    /// <summary>
    /// Player two's view sees game sprites only on a split screen, and then only its own and the
    /// non-opinion ones. Other views see player one's sprites, and player two's only on one screen
    /// with no online host.
    /// </summary>
    public static bool GameIconShownTo(bool playerTwo, bool opinion, int viewPlayer, bool split, bool hostOnline) =>
        viewPlayer == 2 ? split && (playerTwo || !opinion) : !playerTwo || (!split && !hostOnline);

    // Hearts on one shared screen in local co-op carry their player's number.
    public static string GameIconBadge(uint type, bool playerTwo, bool split, bool localCoop) =>
        !split && localCoop && IsHeartIcon(type) ? playerTwo ? "2" : "1" : string.Empty;

    // The named icons a mod can call by, each a path among the game's own
    // textures.
    public static readonly IReadOnlyDictionary<string, string> IconAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["quest"] = "art/gui/hud/inworld_reward_icon_quest.tex",
            ["reward"] = "art/gui/hud/inworld_reward_icon.tex",
            ["freebie"] = "art/gui/hud/inworld_reward_icon_freebie.tex",
            ["reward_quest"] = "art/gui/wheelicons/rewards/reward_quest.tex",
            ["engaged"] = "art/gui/wheelicons/npcstatus/icon_npc_engaged.tex",
            ["married"] = "art/gui/wheelicons/npcstatus/icon_npc_married.tex",
            ["child"] = "art/gui/wheelicons/npcstatus/icon_npc_child.tex",
            ["follow"] = "art/gui/wheelicons/npcstatus/icon_npc_follow.tex",
            ["wait"] = "art/gui/wheelicons/npcstatus/icon_npc_wait.tex",
            ["romance"] = "art/gui/wheelicons/icon_romantically_interested.tex",
            ["love"] = "art/gui/wheelicons/opinions/opinion_love.tex",
            ["exit"] = "art/gui/wheelicons/icon_level_exit.tex",
            ["gold"] = "art/gui/wheelicons/icon_gold_coin.tex",
            ["button_a"] = "art/gui/controller/icon_button_a.tex",
            ["player1"] = "art/gui/wheelicons/splashopinions/icon_player1.tex",
            ["player2"] = "art/gui/wheelicons/splashopinions/icon_player2.tex",
            ["dig"] = "art/gui/wheelicons/pet/icon_pet_point_dig.tex",
            ["chest"] = "art/gui/wheelicons/pet/icon_pet_point_chest.tex",
            ["pet_quest"] = "art/gui/wheelicons/pet/icon_pet_point_quest.tex",
            ["talk"] = "art/gui/multiplayer/orb_icon_talk.tex",
            ["lock"] = "art/gui/icon_lock.tex",
            ["opinion_attractiveness"] = "art/gui/wheelicons/splashopinions/opinion_attractiveness.tex",
            ["opinion_ridiculousness"] = "art/gui/wheelicons/splashopinions/opinion_ridiculousness.tex",
            ["opinion_love"] = "art/gui/wheelicons/splashopinions/opinion_love.tex",
            ["opinion_morality"] = "art/gui/wheelicons/splashopinions/opinion_morality.tex",
            ["opinion_respect"] = "art/gui/wheelicons/splashopinions/opinion_respect.tex",
            ["opinion_ugly"] = "art/gui/wheelicons/splashopinions/opinion_ugly.tex",
            ["opinion_fear"] = "art/gui/wheelicons/splashopinions/opinion_fear.tex",
            ["opinion_hate"] = "art/gui/wheelicons/splashopinions/opinion_hate.tex",
            ["opinion_evil"] = "art/gui/wheelicons/splashopinions/opinion_evil.tex",
            ["opinion_disrespect"] = "art/gui/wheelicons/splashopinions/opinion_disrespect.tex",
            ["opinion_renown"] = "art/gui/wheelicons/splashopinions/opinion_renown.tex",
            ["opinion_attractiveness_gold"] = "art/gui/wheelicons/splashopinions/opinion_attractiveness_gold.tex",
            ["opinion_ridiculousness_gold"] = "art/gui/wheelicons/splashopinions/opinion_ridiculousness_gold.tex",
            ["opinion_love_gold"] = "art/gui/wheelicons/splashopinions/opinion_love_gold.tex",
            ["opinion_morality_gold"] = "art/gui/wheelicons/splashopinions/opinion_morality_gold.tex",
            ["opinion_respect_gold"] = "art/gui/wheelicons/splashopinions/opinion_respect_gold.tex",
            ["opinion_ugly_gold"] = "art/gui/wheelicons/splashopinions/opinion_ugly_gold.tex",
            ["opinion_fear_gold"] = "art/gui/wheelicons/splashopinions/opinion_fear_gold.tex",
            ["opinion_hate_gold"] = "art/gui/wheelicons/splashopinions/opinion_hate_gold.tex",
            ["opinion_evil_gold"] = "art/gui/wheelicons/splashopinions/opinion_evil_gold.tex",
            ["opinion_disrespect_gold"] = "art/gui/wheelicons/splashopinions/opinion_disrespect_gold.tex",
            ["morph_fat"] = "art/gui/wheelicons/splashopinions/morph_fat.tex",
            ["morph_thin"] = "art/gui/wheelicons/splashopinions/morph_thin.tex",
            ["morph_tall"] = "art/gui/wheelicons/splashopinions/morph_tall.tex",
            ["morph_short"] = "art/gui/wheelicons/splashopinions/morph_short.tex",
            ["morph_strong"] = "art/gui/wheelicons/splashopinions/morph_strong.tex",
            ["morph_weak"] = "art/gui/wheelicons/splashopinions/morph_weak.tex",
            ["morph_attractive"] = "art/gui/wheelicons/splashopinions/morph_attractive.tex",
            ["morph_ugly"] = "art/gui/wheelicons/splashopinions/morph_ugly.tex",
            ["morph_good"] = "art/gui/wheelicons/splashopinions/morph_good.tex",
            ["morph_evil"] = "art/gui/wheelicons/splashopinions/morph_evil.tex",
        };

    // The game's own sprites, then each marker (so the two overlay as the
    // game's does). Distances come from a view position an eye can give itself.
    public static void Compose(
        List<Engine_HudWorldSprites.Sprite> into,
        IReadOnlyList<HostBridge.WorldSprite> game,
        int viewPlayer,
        bool split,
        bool localCoop,
        bool hostOnline,
        Func<Vector3, float?> distanceSquaredTo,
        double clock)
    {
        // Game sprites are added first, so markers follow them in the list.
        ComposeGame(into, game, viewPlayer, split, localCoop, hostOnline);
        // Only one screen in local co-op counts as shared. Elsewhere a mark for player 1 or 2
        // shows to that view alone.
        ComposeMarkers(into, viewPlayer, !split && localCoop, distanceSquaredTo, clock);
    }

    // The game's own markers, nothing else: pooled sprites are skipped, and
    // each one goes only to the view it belongs to.
    public static void ComposeGame(
        List<Engine_HudWorldSprites.Sprite> into,
        IReadOnlyList<HostBridge.WorldSprite> game,
        int viewPlayer,
        bool split,
        bool localCoop,
        bool hostOnline)
    {
        foreach (HostBridge.WorldSprite sprite in game)
            if (!sprite.Pooled && GameIconShownTo(sprite.PlayerTwo, IsOpinionIcon(sprite.Type), viewPlayer, split, hostOnline))
            {
                // Only hearts on one local co-op screen get a "1" or "2" badge.
                string badge = GameIconBadge(sprite.Type, sprite.PlayerTwo, split, localCoop);
                into.Add(new(sprite.Type, sprite.TextureHash, sprite.Colour, sprite.Entity,
                    sprite.Anchor, sprite.Scale, sprite.Title, sprite.Opinion, sprite.Object, badge, null, null));
            }
    }

    // A mod mark carries its own owned bar, and its text falls back to a
    // numbers meter's reading. A mark whose entity stays unseen for too long
    // is dropped.
    public static void ComposeMarkers(
        List<Engine_HudWorldSprites.Sprite> into,
        int viewPlayer,
        bool sharedScreen,
        Func<Vector3, float?> distanceSquaredTo,
        double clock)
    {
        if (_marks.Count == 0) return;
        // Ids to drop are gathered during the walk and removed after it.
        _gone.Clear();
        foreach (Marker mark in _marks.Values)
        {
            Vector3 at;
            if (mark.Entity != 0)
            {
                if (!GameEntities.TryGuestPosition(mark.Entity, out Vector3 seated))
                {
                    // The first miss only stamps the time. A mark is dropped after more than
                    // GoneSeconds of consecutive misses, since any sighting resets SeenAt.
                    if (double.IsNaN(mark.SeenAt)) mark.SeenAt = clock;
                    else if (clock - mark.SeenAt > GoneSeconds) _gone.Add(mark.Id);
                    continue;
                }
                // This is stamped for every mark, whether or not this view shows it, so a mark
                // hidden from one half of a split screen does not time out while its entity is
                // found.
                mark.SeenAt = clock;
                // The mark is lifted along Z by the entity's drawn height, or by 1.8 when there is
                // no current entity table.
                float height = GameEntities.Current?.DrawnHeight(mark.Entity) ?? 1.8f;
                at = seated + new Vector3(0, 0, height);
            }
            else
            {
                at = mark.Point + new Vector3(0, 0, PointLift);
            }
            // The game's own falloff, then the size its meter chose.
            if (ShownTo(mark.Player, viewPlayer, sharedScreen))
            {
                // A null distance counts as zero, which gives full size. For example, squared
                // distance 200 with style x2 gives 0.675 * 2 = 1.35.
                float size = DistanceSize(distanceSquaredTo(at) ?? 0f) * (mark.Meter?.Style is { } ms ? MeterSize(ms) : 1f);
                // Above the icon (if there is one) or alone: the fill drains and
                // the colour a decline wears are the meter's own to give, and a
                // drained-but-visible trail keeps the mark on screen without a
                // restatement (an eye only restates while the value changes).
                Engine_HudWorldSprites.Bar? bar = null;
                string text = mark.Text;
                if (mark.Meter is { } meter)
                {
                    bar = new Engine_HudWorldSprites.Bar(meter.Fill, MeterTrail(meter.Fill, meter.TrailFrom, meter.DropAt, clock),
                        MeterColour(meter.Style));
                    // The mark's own text takes precedence, and the reading only fills an empty
                    // one.
                    if (text.Length == 0 && MeterNumbers(meter.Style)) text = MeterText(meter.Value, meter.Max);
                }
                into.Add(new Engine_HudWorldSprites.Sprite(SpriteType, 0, Ink,
                    mark.Entity, at, size, text, string.Empty, SpriteKey(mark.Id), string.Empty,
                    Icon(mark.Icon), bar));
            }
        }
        foreach (uint id in _gone) _marks.Remove(id);
    }

    // A named icon from the title's own alias table (or the built-in one)
    // becomes its path; anything else is taken as a path as it stands.
    public static string IconPath(string icon) =>
        (Engine_TitleGame.Active.MarkerIconAliases ?? IconAliases).TryGetValue(icon ?? string.Empty, out string? path)
            ? path : icon ?? string.Empty;

    private static Texture2D? Icon(string name)
    {
        if (name.Length == 0) return null;
        // Misses are cached too, so each unknown name warns once until Clear.
        if (!_icons.TryGetValue(name, out var texture))
        {
            // A title's alias table, when it has one, replaces the built-in table rather than
            // adding to it.
            texture = LoadIcon?.Invoke(IconPath(name));
            if (texture == null) GD.PushWarning($"[mod-ui] mark: no icon '{name}' in the game's textures or the mods' art; the text is drawn alone");
            _icons[name] = texture;
        }
        return texture;
    }

    // Game names are bare slash paths; a .png is a mod's own art, read from
    // the game's textures or else an enabled mod's folder.
    public static Texture2D? LoadIconWith(
        string name,
        Func<string, Texture2D?> gameTexture)
    {
        // Backslashes become slashes and leading slashes are dropped, so both spellings of a path
        // find the same file.
        string path = name.Replace('\\', '/').TrimStart('/');
        if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            return gameTexture(path);
        // The game's textures are tried before enabled mods, so a game file at the same path wins.
        byte[]? bytes = Engine_BnkTextureLoader.ReadBytes(path) ?? ModEntries.ReadEnabledBytes(path);
        if (bytes == null) return null;
        var image = new Image();
        // A PNG that fails to decode yields null, the same as a missing one.
        return image.LoadPngFromBuffer(bytes) != Error.Ok ? null : ImageTexture.CreateFromImage(image);
    }
    /// <summary>
    /// This is mutable so Restate can update it in place while the Marker record around it is
    /// replaced.
    /// </summary>
    public sealed class MeterState
    {
        public float Value { get; set; }

        public float Fill { get; set; }

        // The trail behind a decline: the fill the value had, drained down to
        // the new one over a short hold once it fell.
        public float TrailFrom { get; set; }

        public float Max { get; set; } = 1f;

        // A colour, numbers, and a size — words, in any order.
        public string Style { get; set; } = string.Empty;

        public double DropAt { get; set; } = double.NaN;
    }

    /// <summary>
    /// Id, player and place are fixed per record, and Set replaces the whole record. SeenAt and
    /// Meter change in place.
    /// </summary>
    public sealed record Marker(uint Id, int Player, uint Entity, uint Handle, Vector3 Point, string Icon, string Text)
    {
        public double SeenAt { get; set; } = double.NaN;

        public MeterState? Meter { get; set; }
    }
}
