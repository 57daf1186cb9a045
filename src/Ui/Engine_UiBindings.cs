using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// Every element in the chrome book, classified by the dynamic thing it is.
///
/// A <c>.bgf</c> element declares what will later drive it. An element naming a
/// <c>meter</c> is a health bar, an element carrying a <c>pulser</c> flashes, a
/// <c>primdesc</c> element reads its text from the registry, an <c>imageName</c>
/// element takes a mugshot.
///
/// So this is the index a driver walks rather than the drawer rebuilding it, and
/// naming the attributes here once means the binder, the pulse stepper and any
/// instrumentation agree on what counts as an instrument.
///
/// An instrument points back at its element by index.
/// </summary>
public sealed class Engine_UiBindings
{
    /// <summary>The attributes that make an element something a driver moves, paired with what each one is.</summary>
    public static readonly (Kind Kind, string Attribute)[] Attributes =
    {
        (Kind.Meter, "MeterName"),
        (Kind.Pulser, "PulserName"),
        (Kind.Text, "TextName"),
        (Kind.SlideToggle, "SlideToggleName"),
        (Kind.SlideFader, "SlideFaderName"),
        (Kind.SlideFader2, "SlideFader2Name"),
        (Kind.SlideSet, "SlideSetName"),
        (Kind.PrimDesc, "PrimDescName"),
        (Kind.Image, "ImageName"),
    };

    /// <summary>
    /// Holds one entry per (element, kind) pair, so an element carrying both a meter and a pulser
    /// appears twice. The order follows the ascending element walk in Read.
    /// </summary>
    private readonly List<Binding> _bindings = new();
    /// <summary>
    /// Keys on the hash, not the text, so two names with equal Fnv1 hashes share one list of
    /// ordinals.
    /// </summary>
    private readonly Dictionary<(Kind, uint), List<int>> _byName = new();

    /// <summary>Every binding, in element order.</summary>
    public IReadOnlyList<Binding> All => _bindings;

    /// <summary>Reads every bound element of a document.</summary>
    public static Engine_UiBindings Read(Engine_BgfDocument document)
    {
        var bindings = new Engine_UiBindings();
        // The attribute ids are hashed once, before the element walk, rather than once per element
        // per kind.
        var keys = new (Kind Kind, uint Id)[Attributes.Length];
        for (var i = 0; i < Attributes.Length; i++)
            keys[i] = (Attributes[i].Kind, Engine_GameHash.AttributeId(Attributes[i].Attribute));

        for (var ordinal = 0; ordinal < document.Elements.Length; ordinal++)
        {
            var element = document.Elements[ordinal];
            foreach (var (kind, id) in keys)
            {
                // A missing attribute and a non-string attribute are both skipped without
                // complaint. Each of the nine kinds is tested on its own, so one element can yield
                // several bindings.
                if (!element.TryGetAttribute(id, out var attribute) || attribute.Type != BgfValueType.String)
                    continue;
                var name = document.GetString(attribute.AsStringIndex());
                // An empty name binds nothing, so the element stays undriven for that kind.
                if (name.Length != 0)
                    bindings.Add(new Binding(ordinal, ElementName(document, element, ordinal), kind, name, Engine_GameHash.Fnv1(name)));
            }
        }
        return bindings;
    }

    /// <summary>The element's own name, or its ordinal when it has none.</summary>
    private static string ElementName(Engine_BgfDocument document, BgfElement element, int ordinal)
    {
        // A non-string or empty name falls through to the ordinal form.
        if (element.TryGetAttribute("name", out var attribute) && attribute.Type == BgfValueType.String)
        {
            var name = document.GetString(attribute.AsStringIndex());
            if (name.Length > 0)
                return name;
        }
        // For example, element 12 with no name reports as "#12".
        return $"#{ordinal}";
    }

    private void Add(Binding binding)
    {
        _bindings.Add(binding);
        var key = (binding.Kind, binding.NameHash);
        if (!_byName.TryGetValue(key, out var elements))
            _byName[key] = elements = new List<int>();
        // Ordinals arrive in ascending order, so each list stays sorted without a sort.
        elements.Add(binding.ElementOrdinal);
    }

    /// <summary>The element this name belongs to, or nothing when no element is bound to it.</summary>
    public IReadOnlyList<int> Elements(Kind kind, uint nameHash) =>
        _byName.TryGetValue((kind, nameHash), out var found) ? found : Array.Empty<int>();

    /// <summary>Every element a named instrument binds to, in stanza order.</summary>
    public IReadOnlyList<int> Elements(Kind kind, string name) => Elements(kind, Engine_GameHash.Fnv1(name));

    /// <summary>Every instrument of one kind with the name it binds under.</summary>
    public IEnumerable<(string Name, uint Hash)> Names(Kind kind)
    {
        var seen = new HashSet<uint>();
        foreach (var binding in _bindings)
            if (binding.Kind == kind && seen.Add(binding.NameHash))
                yield return (binding.Name, binding.NameHash);
    }

    /// <summary>How many elements carry each kind, for the startup report.</summary>
    public string Describe()
    {
        var counts = new Dictionary<Kind, int>();
        foreach (var binding in _bindings) counts[binding.Kind] = counts.GetValueOrDefault(binding.Kind) + 1;
        var parts = new List<string>();
        // The order comes from the Attributes table. A kind with no bindings still prints, as
        // zero.
        foreach (var (kind, _) in Attributes)
            parts.Add($"{kind}={counts.GetValueOrDefault(kind)}");
        return $"[ui-bindings] {string.Join(" ", parts)} over {_bindings.Count} bound element(s)";
    }

    /// <summary>One instrument, as the book declares it.</summary>
    /// <param name="ElementOrdinal">The element's index in the document.</param>
    /// <param name="ElementName">Its own <c>name</c> attribute, or its ordinal when it has none.</param>
    /// <param name="Kind">What drives it.</param>
    /// <param name="Name">What it calls that.</param>
    /// <param name="NameHash">The registry key it reads.</param>
    public readonly record struct Binding(int ElementOrdinal, string ElementName, Kind Kind, string Name, uint NameHash);

    /// <summary>
    /// What an element's attribute says will later drive it.
    /// </summary>
    public enum Kind
    {
        Meter,
        Pulser,
        Text,
        SlideToggle,
        SlideFader,
        SlideFader2,
        SlideSet,
        PrimDesc,
        Image,
    }

    /// <summary>
    /// The meter names that place part of the layout rather than show a value.
    /// </summary>
    public static bool IsLayoutMeter(string name) =>
        name is "TopBoxX" or "TopBoxY" or "CornerX" or "CornerY" or "SubtitlesX" or "SubtitlesY";

    /// <summary>
    /// The element the main HUD bar steps along.
    /// </summary>
    public const string FillName = "BarMiddle";

    /// <summary>The cap the engine shows at the end of the bar.</summary>
    public const string FillCapName = "BarEnd";

    /// <summary>The pivot the engine holds the bar at.</summary>
    public const float FillPivotX = -50.0f;
}
