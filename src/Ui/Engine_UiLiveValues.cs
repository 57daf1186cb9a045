using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// Binds one document's mapped controls to a mounted tree, then drives them each frame.
/// </summary>
public sealed class Engine_UiLiveValues
{
    /// <summary>
    /// Bars built by the last Bind, in binding order.
    /// </summary>
    private readonly List<Bar> _bars = [];
    private readonly List<Field> _fields = [];

    /// <summary>The renderer's active theme, used to paint text fields.</summary>
    public Engine_UiTheme? Theme { get; set; }

    /// <summary>
    /// Fields repainted by the last Apply; unchanged text is not counted.
    /// </summary>
    public int TextsApplied { get; private set; }
    /// <summary>
    /// Reset only when Apply is given texts, so a call without texts leaves the previous count.
    /// </summary>
    public int FieldsMatched { get; private set; }

    /// <summary>The bars this frame reads: name, name hash, fill, and the full scale it spans.</summary>
    public IEnumerable<(string Name, uint NameHash, Node3D Fill, float FullScaleX)> Bars
    {
        get
        {
            foreach (Bar b in _bars)
                yield return (b.Name, b.NameHash, b.Fill, b.FullScaleX);
        }
    }

    /// <summary>Bindings whose element has no usable node in the mounted tree.</summary>
    public int BarsUnresolved { get; private set; }

    /// <summary>
    /// Published meters that reached a bound bar in the last Apply, including bars with no fill
    /// node.
    /// </summary>
    public int MetersApplied { get; private set; }

    /// <summary>
    /// Replaces all earlier bindings. Nodes are indexed by element ordinal, so nodes[i] must be the
    /// node mounted for document element i.
    /// </summary>
    public void Bind(
        Engine_BgfDocument document,
        Engine_UiBindings bindings,
        IReadOnlyList<Node3D> nodes)
    {
        _bars.Clear();
        _fields.Clear();
        BarsUnresolved = 0;

        // Collects every meter element first, so FindFill can tell which bar owns a nested element
        // even when that bar is bound later in the list.
        HashSet<int> bound = [];
        foreach (Engine_UiBindings.Binding b in bindings.All)
            if (b.Kind == Engine_UiBindings.Kind.Meter) bound.Add(b.ElementOrdinal);

        foreach (Engine_UiBindings.Binding binding in bindings.All)
        {
            if (binding.Kind == Engine_UiBindings.Kind.Text)
            {
                // A text field needs a MeshInstance3D to paint. Any other node, or an ordinal
                // outside the node list, is counted in BarsUnresolved as well.
                if (binding.ElementOrdinal >= 0
                    && binding.ElementOrdinal < nodes.Count
                    && nodes[binding.ElementOrdinal] is MeshInstance3D t)
                {
                    _fields.Add(new Field
                    {
                        NameHash = binding.NameHash,
                        Name = binding.Name,
                        Node = t,
                    });
                }
                else BarsUnresolved++;
                continue;
            }

            if (binding.Kind != Engine_UiBindings.Kind.Meter)
                continue;

            if (binding.ElementOrdinal < 0
                || binding.ElementOrdinal >= nodes.Count
                || nodes[binding.ElementOrdinal] is not { } barNode)
            {
                BarsUnresolved++;
                continue;
            }

            (Node3D? fill, float full) = FindFill(document, binding.ElementOrdinal, nodes, bound);
            // The BarEnd cap is looked up only when a fill exists, so a bar without a fill never
            // moves a cap.
            Node3D? cap = fill is null ? null : Engine_UiTheme.FindByName(barNode, "BarEnd") as Node3D;
            // Added even with no fill, so a published value still counts in MetersApplied.
            _bars.Add(new Bar(binding.NameHash, binding.Name, fill, cap, full));
        }
    }

    /// <summary>
    /// The node the bar's drain writes and the full scale it spans: the widest positive
    /// <c>scale.x</c> write under this bar on an element that is also drained to nothing,
    /// else the bar's own <c>BarMiddle</c> at full scale, else no fill.
    /// </summary>
    private static (Node3D? Fill, float FullScale) FindFill(
        Engine_BgfDocument document,
        int root,
        IReadOnlyList<Node3D> nodes,
        HashSet<int> bound)
    {
        uint scaleX = Engine_GameHash.AttributeId("scale.x");
        Dictionary<int, float> split = [];

        // Elements whose scale.x is also written down to nothing: a drain.
        HashSet<int> expired = [];

        foreach (BgfSlide slide in document.Slides)
        {
            foreach (BgfSlideEntry entry in slide.Entries)
            {
                // Only entries on the bar itself or its descendants are considered.
                if (entry.CommandCount == 0 || !IsUnder(document, entry.ElementOrdinal, root))
                    continue;
                foreach (BgfAttribute command in entry.Commands)
                {
                    if (command.Id != scaleX || command.Type != BgfValueType.Float)
                        continue;
                    float value = command.AsFloat();
                    // A zero or negative write does not count as a width; it marks the element as
                    // drained.
                    if (value <= 0f)
                    {
                        expired.Add(entry.ElementOrdinal);
                        continue;
                    }
                    // Keeps the widest positive write per element across all slides.
                    if (!split.TryGetValue(entry.ElementOrdinal, out float seen) || value > seen)
                        split[entry.ElementOrdinal] = value;
                }
            }
        }

        uint middle = Engine_GameHash.Sdbm("BarMiddle");
        int full = -1;
        // Scans in ordinal order and takes the first match, within both the element table and the
        // node list.
        for (int r = 0; r < document.Elements.Length && r < nodes.Count; r++)
        {
            if (document.Elements[r].NameHash != middle || nodes[r] is not MeshInstance3D)
                continue;
            // Only this bar's own BarMiddle, not one under another bound bar.
            if (NearestBound(document, r, bound) != root)
                continue;
            full = r;
            break;
        }

        int fill = -1;
        float best = 0f;
        foreach ((int ordinal, float width) in split)
        {
            // A candidate needs both a positive write and a drain to zero or below.
            if (!expired.Contains(ordinal) || ordinal >= nodes.Count || nodes[ordinal] is not MeshInstance3D)
                continue;
            // Leaves out elements that sit under a nested bound bar, so one bar never takes
            // another's fill.
            if (NearestBound(document, ordinal, bound) != root)
                continue;
            // The comparison is strict, so on a tie the first candidate enumerated stays.
            if (width > best)
            {
                best = width;
                fill = ordinal;
            }
        }

        // With writes of 0, 0.5 and 2.0 on one element, the full scale is 2.0, and a meter at 50%
        // sets the width to 1.0.
        if (fill >= 0)
            return (nodes[fill], best);
        if (full < 0)
            return (null, 1f);
        return (nodes[full], 1f);
    }

    /// <summary>
    /// Walks up from the element itself, so a bound element is its own nearest. The step cap ends a
    /// parent chain that loops. Returns -1 when no bound element is found before the chain leaves
    /// the table.
    /// </summary>
    private static int NearestBound(Engine_BgfDocument document, int ordinal, HashSet<int> bound)
    {
        int at = ordinal;
        for (int i = 0; at >= 0 && at < document.Elements.Length && i <= document.Elements.Length; i++, at = document.Elements[at].ParentOrdinal)
            if (bound.Contains(at))
                return at;
        return -1;
    }

    /// <summary>
    /// Uses the same bounded walk; an element counts as under itself.
    /// </summary>
    private static bool IsUnder(Engine_BgfDocument document, int ordinal, int root)
    {
        int at = ordinal;
        for (int i = 0; at >= 0 && at < document.Elements.Length && i <= document.Elements.Length; i++, at = document.Elements[at].ParentOrdinal)
            if (at == root)
                return true;
        return false;
    }

    /// <summary>The published meter that <see cref="Describe"/> reports.</summary>
    public static readonly uint PlayerHealthHash = Engine_GameHash.Fnv1("PlayerHealth");

    /// <summary>
    /// Counters reset on every call. Texts are optional, and without them fields stay as last
    /// painted.
    /// </summary>
    public void Apply(IReadOnlyDictionary<uint, float> meters, IReadOnlyDictionary<uint, string>? texts = null)
    {
        MetersApplied = 0;
        TextsApplied = 0;
        if (texts is not null)
        {
            FieldsMatched = 0;
            foreach (Field field in _fields)
            {
                if (!texts.TryGetValue(field.NameHash, out string? display))
                    continue;
                FieldsMatched++;
                if (display == field.Shown)
                    continue;
                // Shown is recorded even when no theme is set and nothing gets painted. That text
                // is then not painted until it changes.
                field.Shown = display;
                SetText(field.Node, display);
                TextsApplied++;
            }
        }

        foreach (Bar bar in _bars)
        {
            // Only a published value moves a bar; an unpublished meter leaves it as drawn.
            if (!meters.TryGetValue(bar.NameHash, out float percent))
                continue;

            // Width only.
            float fraction = Mathf.Clamp(percent, 0f, 100f) / 100f;
            // A value of 150 is clamped to 100, and 40% of a full scale of 2.0 gives 0.8. A NaN
            // percent passes the clamp and is dropped by SetFillWidth.
            float width = fraction * bar.FullScaleX;

            if (bar.Fill is not null)
                SetFillWidth(bar.Fill, width);
            // The end cap follows the fill at the same width.
            if (bar.Cap is not null)
                SetFillWidth(bar.Cap, width);
            // Counts a published bar even when it has neither fill nor cap.
            MetersApplied++;
        }
    }

    /// <summary>
    /// Sets only the node's x scale, leaving the rest of its transform as composed;
    /// a non-finite width is skipped.
    /// </summary>
    private static void SetFillWidth(Node3D node, float fill)
    {
        // A non-finite width can come from a NaN meter or a non-finite full scale in the document.
        if (!float.IsFinite(fill))
            return;
        Engine_UiBasisScale.SetX(node, fill);
    }

    private void SetText(MeshInstance3D node, string display)
    {
        // Without a theme nothing is painted.
        if (Theme is null) return;
        // Each setting falls back to a default when the node has no such meta: size 18, halign 0,
        // valign 1, no wrap, an empty box and white.
        int size = node.HasMeta("text_size") ? (int)node.GetMeta("text_size") : 18;
        int halign = node.HasMeta("text_halign") ? (int)node.GetMeta("text_halign") : 0;
        int valign = node.HasMeta("text_valign") ? (int)node.GetMeta("text_valign") : 1;
        int wrap = node.HasMeta("text_wrap") ? (int)node.GetMeta("text_wrap") : 0;
        Vector2 box = node.HasMeta("text_box") ? (Vector2)node.GetMeta("text_box") : Vector2.Zero;
        Color colour = node.HasMeta("text_colour") ? (Color)node.GetMeta("text_colour") : Colors.White;
        // The colour's own alpha is ignored and text is always drawn opaque.
        Color over = new(colour.R, colour.G, colour.B, 1f);
        Theme.Paint(node, display, size, over, halign, valign, box.X, box.Y, wrap);
    }

    /// <summary>One diagnostic summary line of what was bound and applied.</summary>
    public string Describe(
        IReadOnlyDictionary<uint, float> meters,
        IReadOnlyDictionary<uint, string>? texts = null)
    {
        // meters= pairs the last Apply's count with the size of the dictionary passed here, so
        // both should be the same frame's values.
        string health = meters.TryGetValue(PlayerHealthHash, out float value)
            ? value.ToString("0.#") + "%"
            : "not published";

        return $"[ui-values] bars={_bars.Count} fields={_fields.Count} "
             + $"unresolved={BarsUnresolved} meters={MetersApplied}/{meters.Count} "
             + $"texts={TextsApplied} matched={FieldsMatched}/{_fields.Count} "
             + $"published={(texts is null ? "?" : texts.Count.ToString())} "
             + $"PlayerHealth={health}";
    }

    /// <summary>
    /// A class rather than a struct, so Apply can update Shown while it iterates _fields.
    /// </summary>
    private sealed class Field
    {
        public required uint NameHash { get; init; }
        public required string Name { get; init; }
        public required MeshInstance3D Node { get; init; }
        /// <summary>The string this control is currently drawn with, to spare rebuilding it.</summary>
        public string Shown { get; set; } = string.Empty;
    }

    private readonly record struct Bar(uint NameHash, string Name, Node3D? Fill, Node3D? Cap, float FullScaleX);
}
