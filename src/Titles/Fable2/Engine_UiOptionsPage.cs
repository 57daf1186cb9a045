/*
 * Builds the captions and slider pip positions for an options menu from the game's committed
 * options or from a page's pending choices. It also tracks which options page is open, along with
 * its cursor and choice indices, taken either from the guest game's page or from a host-side page
 * object. Beyond that, it keeps the pause map key's texts and textures per presentation, places
 * the pause minimap's icons and markers, and caches pick-box captions per scope path. Enter or
 * EnterHost opens a page. Follow or Track then update the shared static state, and Values and
 * Positions read it. Follow only acts after Enter has named a guest page, because Enter sizes the
 * arrays that Follow writes into.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peldelix.Host;
using Peldelix.Text;
using Peldelix.Ui;
using GodotVector2 = Godot.Vector2;
using GodotVector3 = Godot.Vector3;
namespace Peldelix.Titles.Fable2;
public static class Engine_UiOptionsPage
{
    /// <summary>
    /// Each pick-box path ends in its text child, and these full paths are the keys of the caption
    /// dictionary that Values returns.
    /// </summary>
    private const string TextChild = ".grp.text";

    private const string Subtitles = "Options.Subtitles_pickbox" + TextChild;

    private const string Breadcrumb = "Options.BreadcrumbSize_pickbox" + TextChild;

    private const string TutorialBoxes = "Options.TutorialBoxes_pickbox" + TextChild;

    private const string MultiplayerOrbs = "Options.MultiplayerOrbs_pickbox" + TextChild;

    private const string AutoJoinable = "Options.Auto_joinable_pickbox" + TextChild;

    private const string InvertCamera = "Page2.Contents.pickbox1" + TextChild;

    /// <summary>
    /// Babel string tags that Toggle looks up for off and on rows.
    /// </summary>
    private const string OffTag = "GUI_CONTROLS_OFF";

    private const string OnTag = "GUI_CONTROLS_ON";

    private const string Gamma = "Page3.Contents.slider1";

    private const string Sfx = "Page4.Contents.slider1";

    private const string Music = "Page4.Contents.slider2";

    private const string Speech = "Page4.Contents.slider3";

    /// <summary>
    /// Edges must stay in ascending order: BreadcrumbTag keeps the last edge the size reaches. For
    /// example, a size of 1.2 passes 0, 0.5 and 1 and gives MEDIUM.
    /// </summary>
    private static readonly (float Edge, string Tag)[] BreadcrumbSizes =
        [(0f, "GUI_OPTIONS_BCRUMB_OFF"), (0.5f, "GUI_OPTIONS_BCRUMB_LOW"),
         (1f, "GUI_OPTIONS_BCRUMB_MEDIUM"), (1.5f, "GUI_OPTIONS_BCRUMB_HIGH"),
         (2f, "GUI_OPTIONS_BCRUMB_VERYHIGH")];

    /// <summary>
    /// Indexed by the committed orb option or by the Game page's row 3 pending index; an index
    /// outside 0..2 gives an empty caption.
    /// </summary>
    private static readonly string[] OrbModes =
    [
        "GUI_CONTROLS_OFF", "GUI_SCREEN_OPTIONS_ORBS_FRIENDS", "GUI_SCREEN_OPTIONS_ORBS_ALL",
    ];

    /// The slider scope paths and their caption tags.
    private static readonly (string Slider, string Tag)[] SliderLabels =
    [
        ("Page3.Contents.slider1", "GUI_SCREEN_OPTIONS_GAMMA"),
        ("Page4.Contents.slider1", "GUI_SCREEN_OPTIONS_SOUNDS"),
        ("Page4.Contents.slider2", "GUI_SCREEN_OPTIONS_MUSIC"),
        ("Page4.Contents.slider3", "GUI_SCREEN_OPTIONS_VOICE"),
    ];

    /// Speaker output choices: TV, HiFi, Surround.
    private const string Speaker = "Page4.Contents.pickbox1" + TextChild;

    /// <summary>
    /// Indexed by sliders.Speaker or by the Audio page's row 3 pending index, so the order must
    /// match both.
    /// </summary>
    private static readonly string[] SpeakerModes =
    [
        "GUI_SCREEN_OPTIONS_AUDIO_TV", "GUI_SCREEN_OPTIONS_AUDIO_HIFI",
        "GUI_SCREEN_OPTIONS_AUDIO_SURROUND",
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below BreadcrumbSizes. A pending
    /// breadcrumb index picks the tag in the same order, so index 2 gives MEDIUM.
    /// </summary>
    private static readonly string[] BreadcrumbTags = Array.ConvertAll(BreadcrumbSizes, size => size.Tag);

    /// Each slider's pip lies on x in [-210, 230], value 0 at the left end.
    private const string PipChild = ".grp.pip";

    /// <summary>
    /// x = clamped value × 440 − 210. For example, 0.25 gives 110 − 210 = −100, and 0.5 gives 10.
    /// </summary>
    private const float PipSpan = 440f;

    private const float PipOrigin = 210f;

    /// <summary>
    /// Returns pip positions keyed by slider path plus ".grp.pip", covering four entries when the
    /// sliders are known and none otherwise.
    /// </summary>
    public static IReadOnlyDictionary<string, GodotVector3> Positions(HostBridge.OptionSliders sliders)
    {
        var places = new Dictionary<string, GodotVector3>(4);
        if (!sliders.Known)
            return places;
        // An open page's pending slider values override the committed ones.
        sliders = Engine_UiOptionsPending.Pending(sliders);
        Place(places, Gamma, sliders.Gamma);
        Place(places, Sfx, sliders.Sfx);
        Place(places, Music, sliders.Music);
        Place(places, Speech, sliders.Speech);
        return places;
    }

    private static void Place(Dictionary<string, GodotVector3> places, string slider, float value)
    {
        // Track values clamp to [0, 1]; the pip's x runs from -210 to 230.
        float clamped = value < 0 ? 0f : value > 1 ? 1f : value;
        // Only x carries the value; y stays 0 and z stays −1 for every pip.
        places[slider + PipChild] = new GodotVector3(clamped * PipSpan - PipOrigin, 0f, -1f);
    }

    /// The captions of the options rows. With the page open they follow the pending choices;
    /// otherwise they follow the committed options.
    public static IReadOnlyDictionary<string, string> Values(
        HostBridge.GameOptions options, HostBridge.OptionSliders sliders, Engine_BabelDatabase? strings, bool pageOpen = false)
    {
        var values = new Dictionary<string, string>(11);
        // With the page closed, every pick-box key starts blank, so each key is present even when
        // the options below are unknown.
        if (!pageOpen)
        {
            values[Subtitles] = string.Empty;
            values[Breadcrumb] = string.Empty;
            values[TutorialBoxes] = string.Empty;
            values[MultiplayerOrbs] = string.Empty;
            values[AutoJoinable] = string.Empty;
            values[InvertCamera] = string.Empty;
            values[Speaker] = string.Empty;
        }

        // With the page open, only the rows of the current pending page get keys. If no pending
        // page is open, the dictionary comes back empty.
        if (pageOpen)
        {
            if (Engine_UiOptionsPending.Open)
                switch (Engine_UiOptionsPending.Page)
                {
                    case "Game":
                        values[Subtitles] = Toggle(strings, Engine_UiOptionsPending.IndexOf(0));
                        values[Breadcrumb] = Pick(strings, BreadcrumbTags, Engine_UiOptionsPending.IndexOf(1));
                        values[TutorialBoxes] = Toggle(strings, Engine_UiOptionsPending.IndexOf(2));
                        values[MultiplayerOrbs] = Pick(strings, OrbModes, Engine_UiOptionsPending.IndexOf(3));
                        values[AutoJoinable] = Toggle(strings, Engine_UiOptionsPending.IndexOf(4));
                        break;
                    case "Controls":
                        values[InvertCamera] = Toggle(strings, Engine_UiOptionsPending.IndexOf(0));
                        break;
                    case "Audio":
                        // On the Audio page, row 3 is the only choice row; rows 0–2 are sliders.
                        values[Speaker] = Pick(strings, SpeakerModes, Engine_UiOptionsPending.IndexOf(3));
                        break;
                }

            return values;
        }

        // The speaker caption comes from the slider state, not the options, so it is filled even
        // when the options are unknown.
        if (sliders.Known)
            values[Speaker] = sliders.Speaker is >= 0 and < 3 ? Babel(strings, SpeakerModes[sliders.Speaker]) : string.Empty;

        // Unknown options leave the blank captions set above.
        if (!options.Known)
            return values;
        values[Subtitles] = Toggle(strings, options.Subtitles);
        values[TutorialBoxes] = Toggle(strings, options.TutorialBoxes);
        values[AutoJoinable] = Toggle(strings, options.AutoJoinable);
        values[InvertCamera] = Toggle(strings, options.InvertCamera);
        // The breadcrumb option is a float size mapped through the edges. For example, 1.7 reaches
        // 1.5 but not 2, so it shows HIGH.
        values[Breadcrumb] = Babel(strings, BreadcrumbTag(options.Breadcrumb));
        values[MultiplayerOrbs] = options.MultiplayerOrbs is >= 0 and < 3 ? Babel(strings, OrbModes[options.MultiplayerOrbs]) : string.Empty;
        return values;
    }

    private static string BreadcrumbTag(float size)
    {
        // The highest edge not above the size; anything below stays Off.
        var tag = BreadcrumbSizes[0].Tag;
        // A NaN or negative size fails every comparison except none, so the Off tag chosen first
        // remains.
        foreach (var (edge, candidate) in BreadcrumbSizes)
            if (size >= edge)
                tag = candidate;
        return tag;
    }

    private static string Toggle(Engine_BabelDatabase? strings, bool on) =>
        Babel(strings, on ? OnTag : OffTag);

    /// <summary>
    /// A negative index means no index is known and gives a blank; 0 shows Off and any positive
    /// index shows On.
    /// </summary>
    private static string Toggle(Engine_BabelDatabase? strings, int index) =>
        index >= 0 ? Toggle(strings, index != 0) : string.Empty;

    /// Picks the tag behind a choice index.
    private static string Pick(Engine_BabelDatabase? strings, string[] tags, int index) =>
        index < 0 || index >= tags.Length ? string.Empty : Babel(strings, tags[index]);

    /// <summary>
    /// A missing database or tag gives an empty string rather than null.
    /// </summary>
    private static string Babel(Engine_BabelDatabase? strings, string tag) =>
        strings != null && strings.TryGetString(tag, out var text) ? text : string.Empty;
}

/// Tracks the open options page: its cursor row, its rows' choice indices and its pending
/// slider values, from the guest's page or from the host's own page.
public static class Engine_UiOptionsPending
{
    /// <summary>
    /// Input codes that Track acts on; any other code changes nothing.
    /// </summary>
    private const uint RowBack = 28;

    private const uint RowNext = 29;

    private const uint ChoiceBack = 30;

    private const uint ChoiceNext = 31;

    private const uint Accept = 36;

    private const uint Cancel = 37;

    /// <summary>
    /// An empty name means no page is open; Open tests exactly this.
    /// </summary>
    public static string Page { get; private set; } = string.Empty;

    public static int Row { get; private set; }

    /// The guest's page number while no host page is open; -1 otherwise.
    public static int GuestPageIndex =>
        Engine_UiHostOptionsPage.Current == null
            && GuestPages.TryGetValue(Page, out var guest)
        ? guest.Page : -1;

    /// A pending slider value; null when the row holds none.
    public static float? SliderValue(int row) =>
        row < 0 || row >= _slider.Length || float.IsNaN(_slider[row]) ? null : _slider[row];

    /// The committed sliders with the open page's pending values folded in.
    public static HostBridge.OptionSliders Pending(HostBridge.OptionSliders committed)
    {
        // Returns the committed values unchanged when no page is open or the committed sliders are
        // unknown.
        if (!Open || !committed.Known) return committed;
        return Page switch
        {
            "Video" => committed with { Gamma = SliderValue(0) ?? committed.Gamma },
            "Audio" => committed with { Sfx = SliderValue(0) ?? committed.Sfx, Music = SliderValue(1) ?? committed.Music, Speech = SliderValue(2) ?? committed.Speech },
            _ => committed,
        };
    }

    /// <summary>
    /// Choice index per row of the open page, with −1 meaning unknown.
    /// </summary>
    private static int[] _index = Array.Empty<int>();

    /// <summary>
    /// Choice counts per row, filled only for host pages; ChoiceNext reads them as its upper bound.
    /// </summary>
    private static int[] _count = Array.Empty<int>();

    private static float[] _slider = Array.Empty<float>();

    /// The guest's pages: page number and, per row, whether the row is a choice (true) or a
    /// slider (false).
    private static readonly Dictionary<string, (int Page, bool[] Live)> GuestPages =
        new(StringComparer.Ordinal)
        {
            ["Game"] = (0, [true, true, true, true, true]),
            ["Controls"] = (1, [true]),
            ["Video"] = (2, new bool[1]),
            ["Audio"] = (3, [false, false, false, true]),
        };

    public static bool Open => Page.Length > 0;

    /// <summary>
    /// Out-of-range rows give −1. Track also passes this method to the host page's Commit so it can
    /// read the pending indices.
    /// </summary>
    public static int IndexOf(int row) =>
        row < 0 || row >= _index.Length ? -1 : _index[row];

    public static void Enter(string page)
    {
        // Entering the page that is already open keeps its cursor and indices, and an empty name
        // is ignored.
        if (page.Length == 0 || string.Equals(Page, page, StringComparison.Ordinal))
            return;
        Page = page;
        Row = 0;
        _count = [];
        // Guest pages start with −1 indices and NaN sliders until Follow fills them. Unknown names
        // get empty arrays, so IndexOf returns −1 for every row.
        if (GuestPages.TryGetValue(page, out var guest))
        {
            _index = new int[guest.Live.Length];
            _slider = new float[guest.Live.Length];
            Array.Fill(_index, -1);
            Array.Fill(_slider, float.NaN);
        }
        else
        {
            _index = [];
            _slider = [];
        }
    }

    /// Takes the guest page's cursor, choice indices and slider values while no host page
    /// is open.
    public static void Follow(Fable2Bridge.GuestOptionsPage guest)
    {
        // A host page takes priority over the guest page, and Page must already name a guest page
        // from Enter.
        if (!guest.Known || Engine_UiHostOptionsPage.Current != null || !GuestPages.TryGetValue(Page, out var shape))
            return;
        var rows = shape.Live;
        // Every guest shape has at least one row, so the clamp range is never inverted.
        Row = Math.Clamp(guest.Cursor, 0, rows.Length - 1);
        for (var row = 0; row < rows.Length; row++)
        {
            // A row counts as served only if the guest reports an index array long enough to cover
            // it. Slider rows also need a long enough value array; otherwise they fall back to
            // NaN.
            var served = guest.Indices != null && row < guest.Indices.Length;
            _index[row] = rows[row] && served ? guest.Indices[row] : -1;
            _slider[row] = !rows[row] && served && guest.Values != null && row < guest.Values.Length
                ? guest.Values[row] : float.NaN;
        }
    }

    /// <summary>
    /// Closing also detaches any host page, so Follow and GuestPageIndex apply again.
    /// </summary>
    public static void Leave()
    {
        Page = string.Empty;
        Row = 0;
        _index = [];
        _count = [];
        _slider = [];
        Engine_UiHostOptionsPage.Current = null;
    }

    /// Opens the host's own page with the indices and choice counts it reports.
    public static void EnterHost(Engine_UiHostOptionsPage page)
    {
        // Re-entering the same host page instance keeps the current pending indices.
        if (ReferenceEquals(Engine_UiHostOptionsPage.Current, page))
            return;
        Page = page.Name;
        Row = 0;
        // Starting indices come from the page itself and counts from Choices per row. Host pages
        // hold no pending slider values.
        _index = page.Read();
        _count = new int[_index.Length];
        for (var row = 0; row < _count.Length; row++)
            _count[row] = page.Choices(row);
        _slider = [];
        Engine_UiHostOptionsPage.Current = page;
    }

    /// Sets a row's index on the host's page, capped to the row's last choice.
    public static void SetIndex(int row, int index)
    {
        // Only host pages accept direct index writes. Rows outside the array and negative indices
        // are ignored.
        var host = Engine_UiHostOptionsPage.Current;
        if (host == null || row < 0 || row >= _index.Length || index < 0)
            return;
        // Caps the index to the last choice. For example, with 3 choices an index of 7 becomes 2,
        // and with 0 choices it becomes 0.
        _index[row] = Math.Min(index, Math.Max(0, host.Choices(row) - 1));
    }

    public static void Track(uint code)
    {
        var host = Engine_UiHostOptionsPage.Current;
        if (host == null)
            return;
        // Accept commits first; a refused commit keeps the page open.
        if (code == Accept && !host.Commit(IndexOf))
            return;
        switch (code)
        {
            case RowBack: Row = Math.Max(0, Row - 1); break;
            case RowNext: Row = Math.Min(host.Count - 1, Row + 1); break;
            case ChoiceBack:
                // Steps down only from 1 or more, so unknown (−1) and first (0) choices stay put,
                // and the host is told the new index. For example, 2 becomes 1.
                if (Row < _index.Length && _index[Row] > 0)
                    host.Changed(Row, --_index[Row]);
                break;
            case ChoiceNext:
                // Steps up until the row's last choice. For example, with 3 choices an index of 1
                // becomes 2 and then stays at 2.
                if (Row < _index.Length && _index[Row] >= 0 && _index[Row] < _count[Row] - 1)
                    host.Changed(Row, ++_index[Row]);
                break;
            // Accept and cancel both leave the page.
            case Accept:
            case Cancel: Leave(); break;
        }
    }
}

/// The pause map key's texts and textures, keyed by name; a new presentation or key 1 clears
/// them before the new values land.
public sealed class Engine_UiPauseMapKey
{
    /// <summary>
    /// Texts are keyed by text name and textures by alias name; both belong to the presentation in
    /// _presentation.
    /// </summary>
    private readonly Dictionary<string, string> _texts = new(StringComparer.Ordinal);

    private readonly Dictionary<string, uint> _textures = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at 0, and Texts and Textures return null for presentation 0.
    /// </summary>
    private uint _presentation;

    public void State(Engine_UiModel.GuiNativeCall call)
    {
        // Argument 0 is a hex presentation id, 1 is a decimal key, 2 and 3 are non-empty names,
        // and 5 is a hex texture id. If any of these fail to parse, the call is dropped with no
        // change.
        if (!uint.TryParse(call.Argument(0).Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var presentation)
            || !int.TryParse(call.Argument(1).Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var key)
            || call.Argument(2).Text is not { Length: > 0 } textName
            || call.Argument(3).Text is not { Length: > 0 } aliasName
            || !uint.TryParse(call.Argument(5).Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var texture))
            return;
        // A new presentation, or key 1, starts a fresh set. Later keys for the same presentation
        // add to it.
        if (presentation != _presentation || key == 1)
        {
            _presentation = presentation;
            _texts.Clear();
            _textures.Clear();
        }

        // A missing text in argument 4 is stored as an empty string.
        _texts[textName] = call.Argument(4).Text ?? string.Empty;
        _textures[aliasName] = texture;
    }

    /// Null unless the key set values for this presentation.
    public IReadOnlyDictionary<string, string>? Texts(uint presentation) =>
        presentation != 0 && presentation == _presentation && _texts.Count > 0 ? _texts : null;

    public IReadOnlyDictionary<string, uint>? Textures(uint presentation) =>
        presentation != 0 && presentation == _presentation && _textures.Count > 0 ? _textures : null;
}

/// Places the pause-screen minimap's player and dog icons and the map markers over the map
/// image.
public static class Engine_UiPauseMinimap
{
    public const string MapImagePath = "Foreground.Pages.Contents.MiniMap.Bowerstone";

    public const string MiniMapPath = "Foreground.Pages.Contents.MiniMap";

    /// <summary>
    /// Cache of the level name and the scenario read when that level was first seen.
    /// </summary>
    private static string _levelFor = string.Empty;
    private static string _scenarioFor = string.Empty;
    private const string Player = "MiniMap.Player";
    private const string Dog = "MiniMap.Dog";

    private const float PlayerDepth = -3.1f;

    private const float DogDepth = -3f;

    public const float MarkerDepth = -2.9f;

    /// <summary>
    /// Result holder: positions, rotations and active flags keyed by icon path, plus marker tokens
    /// with their 2D offsets.
    /// </summary>
    public sealed class Statements
    {
        public readonly Dictionary<string, GodotVector3> Positions = new(StringComparer.Ordinal);
        public readonly Dictionary<string, float> Rotations = new(StringComparer.Ordinal);
        public readonly Dictionary<string, bool> Active = new(StringComparer.Ordinal);
        public readonly List<(string Image, GodotVector2 Offset)> Markers = new();
    };

    /// Empty when no level is loaded; without a resolved map, a map image or a live extent only
    /// the icons' active flags are set.
    public static Statements State(GodotVector3? mapImageAt, IReadOnlyList<Engine_UiModel.MapMarker> markers)
    {
        var result = new Statements();
        if (Peldelix.Host.HostBridge.GetCurrentLevel() is not { Level.Length: > 0 } level)
            return result;
        // The scenario is re-read only when the level name changes.
        if (level.Level != _levelFor)
        {
            _levelFor = level.Level;
            _scenarioFor = Peldelix.Host.HostBridge.GetActiveScenario() ?? string.Empty;
        }
        var info = Engine_UiMinimapPage.Resolve(level.Level, _scenarioFor, "pause");
        // The active flags are set before the placement checks, so they survive the early return
        // below.
        var proper = info is { Proper: true };
        result.Active[Player] = proper;
        result.Active[Dog] = proper;
        var live = Fable2Bridge.GetMinimapLive();
        if (info == null || mapImageAt is not GodotVector3 image || live.Extent <= 0f)
            return result;
        // Markers and icons are placed relative to the map image's x and y; its z is dropped.
        var origin = new GodotVector2(image.X, image.Y);
        foreach (var marker in markers)
            result.Markers.Add((marker.Token,
                Engine_UiMinimapPage.Project(info, origin, new GodotVector3(marker.X, marker.Y, marker.Z), live.Extent)));
        // When Place returns null, the icon gets no position or rotation entry.
        if (Engine_UiMinimapPage.Place(info, origin, live.Hero, live.Extent) is GodotVector2 player)
        {
            result.Positions[Player] = new GodotVector3(player.X, player.Y, PlayerDepth);
            result.Rotations[Player] = PlayerTurn(info, live.Hero);
        }
        if (Engine_UiMinimapPage.Place(info, origin, live.Dog, live.Extent) is GodotVector2 dog)
            result.Positions[Dog] = new GodotVector3(dog.X, dog.Y, DogDepth);
        return result;
    }

    public static float PlayerTurn(Engine_UiMinimapPage.Info info, uint hero)
    {
        // Yaw is Atan2(forward.X, forward.Y), or 0 with no forward vector. For example, with
        // IconRotation 0, DegreesToNorth 90 and forward (1, 0), the yaw is π/2, so the turn is 0.
        var yaw = Engine_UiMinimapPage.Forward(hero) is GodotVector3 forward
            ? Godot.Mathf.Atan2(forward.X, forward.Y)
            : 0f;
        return Godot.Mathf.DegToRad(info.IconRotation + info.DegreesToNorth) - yaw;
    }

    /// Half the map image's size: 50 times its scale.
    public static float? ImageHalfSize(Engine_UiScreen? pauseRoot)
    {
        if (pauseRoot == null)
            return null;
        // Uses the first Bowerstone node under a MiniMap parent. For example, a scale of 2 or −2
        // gives 100.
        foreach (var node in pauseRoot.Nodes)
            if (node.Name == "Bowerstone" && node.Parent is { Name: "MiniMap" })
                return 50f * Math.Abs(node.ScaleX);
        return null;
    }
}

/// Pick-box captions, keyed by scope path.
public static class Engine_UiPickBoxes
{
    /// <summary>
    /// Shared static cache that lives across screens until Init removes an entry.
    /// </summary>
    private static readonly Dictionary<string, string> Captions = new(StringComparer.Ordinal);

    public static void Init(Engine_UiModel.GuiNativeCall call)
    {
        // Argument 1 is the pick box's path; clearing it makes Caption return null until Set runs.
        if (call.Argument(1).Text is { Length: > 0 } path)
            Captions.Remove(path);
    }

    public static void Set(Engine_UiModel.GuiNativeCall call)
    {
        // Argument 3 is the caption. A missing one is stored as empty, so Caption can tell empty
        // (set) apart from null (never set).
        if (call.Argument(1).Text is { Length: > 0 } path)
            Captions[path] = call.Argument(3).Text ?? string.Empty;
    }

    public static string? Caption(string path) =>
        Captions.TryGetValue(path, out var value) ? value : null;
}
