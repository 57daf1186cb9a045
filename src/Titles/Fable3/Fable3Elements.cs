using System.Globalization;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_UiModel;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The GUI engine's elements, kept by the title so that the result of running the
/// script is something that can be seen.
/// </summary>
public static partial class Fable3Elements
{
    /// <summary>
    /// Threshold for Element.Hidden: an opacity at or below this counts as hidden.
    /// </summary>
    public const float HiddenOpacity = 0.09765625f;

    /// <summary>The document the HUD's elements are loaded from.</summary>
    public const string HudDocument = "hud";

    /// <summary>The document the three interaction text elements are loaded from.</summary>
    public const string InteractionDocument = "interactionmode";

    /// <summary>
    /// Caps the Reported set, so at most this many distinct document:path keys are ever logged and
    /// the set stops growing.
    /// </summary>
    private const int MaxReported = 600;

    /// <summary>
    /// The same Element can sit under a path here and under its handle in ByAddress, so changes
    /// through either key show in both.
    /// </summary>
    private static readonly Dictionary<(string Document, string Path), Element> ByPath = new();
    private static readonly Dictionary<uint, Element> ByAddress = new();
    private static readonly Dictionary<uint, string> Documents = new();
    private static readonly HashSet<string> Reported = new();

    /// <summary>Where lines are reported; the launcher's log normally.</summary>
    public static Action<string> Log { get; set; } = message => Godot.GD.Print(message);

    /// <summary>
    /// Resolves TextBabel's tag key. By default through Fable3Strings' current table;
    /// null when there is none or it lacks the tag.
    /// </summary>
    public static Func<uint, string> TagText { get; set; } = DefaultTagText;

    /// <summary>
    /// Resolves a Ui.TextName name through the GUI text resolver, with Fable3Strings'
    /// current table beside it.
    /// </summary>
    public static Func<string, string> TagNameText { get; set; } = DefaultTagNameText;

    /// <summary>
    /// Raised whenever this class learns something about a document or an element.
    /// </summary>
    public static ulong Generation { get; private set; }

    /// <summary>
    /// Pre-increment, so the first stamp is 1 and a Stamp of 0 means the element was never stated.
    /// </summary>
    internal static ulong NextStamp() => ++Generation;

    /// <summary>
    /// The HUD root document's Scene state, the one datum the displayed screen depends
    /// on - 3 for the ambient level cutscene, 2 for hidden. A boolean would answer
    /// presence, not screen.
    /// </summary>
    public static int? HudRootState { get; private set; }

    /// <summary>
    /// False while HudRootState is null, so an unstated HUD root counts as shown.
    /// </summary>
    public static bool HudHidden => HudRootState == 2;

    /// <summary>
    /// The document a presentation has loaded, or its handle when it loaded none.
    /// </summary>
    public static string DocumentOf(uint presentation) =>
        presentation is 0u ? string.Empty
            : Documents.TryGetValue(presentation, out var name) ? name
            : "#" + presentation.ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>
    /// A ui-through-Lua native's document argument: '=' followed by a document name,
    /// or a presentation's handle in hex.
    /// </summary>
    public static string DocumentOfKey(string key) =>
        key.StartsWith('=') ? key[1..] : DocumentOf(Parse(key));

    /// <summary>
    /// The name a document file loads as: whatever follows the final backslash or slash,
    /// cut at the last full stop and lower-cased.
    /// </summary>
    public static string DocumentName(string file)
    {
        // Example: "Ui\\HUD.Doc.xml" gives "hud.doc", and a file with no separator or full stop is
        // only lower-cased.
        var name = file.Replace('\\', '/');
        var slash = name.LastIndexOf('/');
        name = slash < 0 ? name : name[(slash + 1)..];
        // Last full stop, except one at the head: '.document' keeps its name.
        var dot = name.LastIndexOf('.');
        return (dot > 0 ? name[..dot] : name).ToLowerInvariant();
    }

    /// <summary>
    /// Ordinal, so root names that differ only in case are tracked separately.
    /// </summary>
    private static readonly Dictionary<string, string> LatestByRoot = new(StringComparer.Ordinal);

    /// <summary>
    /// The most recent document to own this root name. A script that assigns the same
    /// path to two presentations in turn knows each only by that path, so the key a
    /// caller builds names the one loaded last.
    /// </summary>
    public static string? LatestDocumentOf(string root) =>
        LatestByRoot.TryGetValue(root, out var document) ? document : null;

    /// <summary>
    /// The document is looked up by the path's first segment, so "Scene.Title" uses whichever
    /// document last stated "Scene".
    /// </summary>
    public static Element? Latest(string path)
    {
        var dot = path.IndexOf('.');
        var document = LatestDocumentOf(dot < 0 ? path : path[..dot]);
        return document is null ? null : Get(document, path);
    }

    /// <summary>Elements that exist and that nothing has targeted yet are absent, not hidden.</summary>
    public static Element? Get(string document, string path) =>
        ByPath.TryGetValue((document, path), out var element) ? element : null;

    /// <summary>Every element by document name, then dotted path, with its value.</summary>
    public static IEnumerable<KeyValuePair<(string Document, string Path), Element>> All => ByPath;

    /// <summary>
    /// This scans every element, so it costs the same whatever the document holds.
    /// </summary>
    public static IEnumerable<KeyValuePair<(string Document, string Path), Element>> Of(string document)
    {
        foreach (var row in ByPath)
            if (row.Key.Document == document) yield return row;
    }

    /// <summary>
    /// Generation is increased, not reset, so stamps stay ascending across a clear and observers
    /// still see a change.
    /// </summary>
    public static void Clear()
    {
        ByPath.Clear();
        ByAddress.Clear();
        Documents.Clear();
        LatestByRoot.Clear();
        Reported.Clear();
        HudRootState = null;
        Generation++;
    }

    public static void Register(Engine_UiGuiNatives router)
    {
        foreach (var (name, handler) in Routes)
            router.Register(name, new Engine_UiGuiNatives.Handler(call => handler(call)));
    }

    /// <summary>
    /// Returns false for names with no route, so the caller can hand the call on elsewhere.
    /// </summary>
    public static bool Take(GuiNativeCall call)
    {
        if (!Routes.TryGetValue(call.Name, out var handler))
            return false;
        handler(call);
        return true;
    }

    private static readonly Dictionary<string, Action<GuiNativeCall>> Routes = BuildRoutes();

    private static Dictionary<string, Action<GuiNativeCall>> BuildRoutes()
    {
        var routes = new Dictionary<string, Action<GuiNativeCall>>(StringComparer.Ordinal);

        // A later Add with the same name replaces the earlier handler.
        void Add(string name, Action<GuiNativeCall> handler) => routes[name] = handler;

        Add("@Presentation.Load", call => Load(Parse(call.Argument(0).Text), call.Argument(1).Text));
        // Each text statement replaces the whole StatedText, so the last of Text, TextTag or
        // TextName wins.
        Add("@Ui.Text", call => Apply(call, (element, value) =>
            SetStated(element, new StatedText(value.Text, null, null, Via(call)))));
        Add("@Ui.TextTag", call => Apply(call, (element, value) =>
            SetStated(element, new StatedText(null, Parse(value.Text), null, Via(call)))));
        Add("@Ui.TextName", call => Apply(call, (element, value) =>
            SetStated(element, new StatedText(null, null, value.Text, Via(call)))));
        Add("@Ui.Position", call => Apply(call,
            (element, value) => element.Position = (value.Number, call.Argument(4).Number, call.Argument(5).Number)));
        Add("@Ui.Visible", call => Apply(call, (element, value) => element.Visible = value.Boolean));
        // The cast truncates a fractional slide toward zero.
        Add("@Ui.State", call => Apply(call, (element, value) => Slide(element, (int)value.Number)));
        Add("@Ui.Opacity", call => Apply(call, (element, value) =>
        {
            element.StatedOpacity = value.Number;
            element.Opacity = value.Number;
            // Clearing Visible lets Hidden fall back to the unscaled opacity test, and stops a
            // Ui.Visible(false) stated earlier from forcing StatedDrawnOpacity to zero.
            element.Visible = null;
        }));
        Add("@Ui.Active", call => Apply(call, (element, value) => element.StatedActive = value.Boolean));
        // Arguments 3 to 6 are divided by 255: (255, 128, 0, 255) becomes (1, about 0.502, 0, 1).
        Add("@Ui.Colour", call => Apply(call, (element, red) => element.Colour =
            (red.Number / 255f, call.Argument(4).Number / 255f,
                call.Argument(5).Number / 255f, call.Argument(6).Number / 255f)));
        Add("@Ui.Time", call => Apply(call, (element, value) => element.Time = value.Number));
        Add("@Ui.Texture", call => Apply(call, (element, value) =>
        {
            element.StatedTexture = value.Text;
            element.Texture = value.Text;
        }));

        return routes;
    }

    /// <summary>Attaches a document to its presentation, which loading a file is all it does.</summary>
    public static void Load(uint presentation, string file)
    {
        // A zero handle or an empty file records nothing and raises no stamp.
        if (presentation is 0u || file.Length is 0)
            return;
        var document = DocumentName(file);

        // Loading a document again starts it afresh, so what its previous load held
        // is forgotten.
        Documents[presentation] = document;
        Fable3LuaContracts.Forget(document);
        // Keys are collected first because removing from ByPath while enumerating it would throw.
        var forgotten = new List<(string, string)>();
        foreach (var row in ByPath)
            if (row.Key.Document == document)
            {
                forgotten.Add(row.Key);
                // Elements with a zero address were never added to ByAddress.
                if (row.Value.Address is not 0u) ByAddress.Remove(row.Value.Address);
            }
        foreach (var path in forgotten)
            ByPath.Remove(path);

        // Stamped even when nothing was forgotten, since the presentation's document changed.
        NextStamp();
        Log($"[fable3-elements] {presentation:X8} loads '{file}' as document '{document}'"
            + (forgotten.Count is 0 ? string.Empty
                : $" ({forgotten.Count} element(s) of its previous load forgotten)"));
    }

    /// <summary>
    /// Records the HUD's own root state and states it as the slide of the HUD
    /// document's Scene element.
    /// </summary>
    public static void StateHudRoot(int state, string via)
    {
        HudRootState = state;
        StateSlide(HudDocument, "Scene", state);
        Log($"[fable3-elements] HUD root state = {state} ("
            + state switch { 2 => "hidden", 3 => "ambient cutscene", _ => "shown" }
            + $") by sub_{via}");
    }

    /// <summary>
    /// An element created here has address 0, so handle-based calls cannot reach it until a path
    /// lookup binds it.
    /// </summary>
    public static Element State(string document, string path, Action<Element> set)
    {
        var element = ElementAt(document, path, 0u);
        set(element);
        element.Stamp = NextStamp();
        return element;
    }

    public static Element StateSlide(string document, string path, int slide) =>
        State(document, path, element => Slide(element, slide));

    private static void Slide(Element element, int slide)
    {
        element.StatedState = slide;
        element.State = slide;
        // Generation + 1 is the stamp the next NextStamp returns, which both State and Apply
        // assign right after set, so this equals element.Stamp when the slide was the latest
        // change.
        element.StatedStateStamp = Generation + 1;
    }

    /// <summary>
    /// An existing element keeps its address, and its root is still made the latest for the
    /// document.
    /// </summary>
    private static Element ElementAt(string document, string path, uint address)
    {
        if (!ByPath.TryGetValue((document, path), out var element))
        {
            element = new Element { Address = address, Key = (document, path) };
            ByPath[(document, path)] = element;
        }
        var dot = path.IndexOf('.');
        LatestByRoot[dot < 0 ? path : path[..dot]] = document;
        return element;
    }

    private static string Via(GuiNativeCall call) => call.Argument(4).Text;

    private static void SetStated(Element element, StatedText stated) => element.Stated = stated;
}
