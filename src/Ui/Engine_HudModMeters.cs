using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// Meters a mod raises through the HUD: a keyed bar with a label and current/max value.
/// A meter is either drawn natively as pieces, or, for a look that names a game clone,
/// placed as a copy of the game's own meter with the mod's value bound into it.
/// </summary>
public static class Engine_HudModMeters
{
    /// <summary>
    /// The slide raise a copied meter's clone record carries.
    /// </summary>
    public const int FaderRaise = 2;

    /// <summary>
    /// Prefix of the binding sources a meter's value and limit resolve from.
    /// </summary>
    public const string SourcePrefix = "mod:meter.";

    /// <summary>The clone record id a copied meter stands on.</summary>
    public static string CopyId(Style style, string meterId)
        => "group." + style.CloneOf.Split('.')[^1] + ".meter." + meterId;

    /// <summary>
    /// The copied meters for a view, with where each sits, listed in raise order and
    /// stacked down from <see cref="Top"/>.
    /// </summary>
    public static List<Copy> CopiesFor(int viewPlayer, bool sharedScreen)
    {
        var copies = new List<Copy>();
        float top = Top;

        foreach (var meter in All())
        {
            if (!Engine_HudModMarkers.ShownTo(meter.Player, viewPlayer, sharedScreen))
                continue;

            var style = StyleNamed(meter.Style);
            // This must advance top exactly as PiecesFor does, label height plus 4 and then Size.Y
            // plus Gap, so a copy lands where its label and value pieces are drawn.
            if (meter.Label.Length != 0)
                top += style.TextSize + 4;

            if (style.IsCopy)
            {
                string source = SourcePrefix + meter.Id;
                var bindings = new Dictionary<string, string>(System.StringComparer.Ordinal);

                // A meter with id "hp" binds "mod:meter.hp.value/mod:meter.hp.max" into the named
                // meter. A look with an empty MeterName binds nothing and relies on its value
                // text.
                if (style.MeterName.Length != 0)
                    bindings[style.MeterName] = source + ".value/" + source + ".max";

                // The last CloneOf segment also names the group in CopyId. For example,
                // "slidefader2.GenericMeter.GenericMeter" gives "GenericMeter", and CopyId for
                // "hp" is "group.GenericMeter.meter.hp".
                string mover = style.CloneOf.Split('.')[^1];

                var record = new Engine_HudModPieces.Clone(
                    CopyId(style, meter.Id), "peldelix", style.CloneOf,
                    Vector2.Zero, 0, new List<string>(),
                    string.Empty, new List<string>(), bindings, new Dictionary<string, string>(StringComparer.Ordinal),
                    new Dictionary<string, int>(StringComparer.Ordinal) { [mover] = style.RaiseSlide });

                copies.Add(new Copy(meter, style, record, new Vector2(0, top)));
            }

            top += style.Size.Y + Gap;
        }

        return copies;
    }

    /// <summary>
    /// The look registered under <paramref name="name"/> (case-insensitive), or the first.
    /// </summary>
    public static Style StyleNamed(string name)
    {
        foreach (var style in Styles)
            if (string.Equals(style.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase))
                return style;
        // A null, unknown or blank name falls back to the first look, which is "bar".
        return Styles[0];
    }

    /// <summary>
    /// Bumped on every change of the meter set or what a meter shows, so a refresh can hold
    /// its placements until something actually needs re-placing.
    /// </summary>
    public static int Generation { get; private set; }

    /// <summary>How many meters a mod has raised.</summary>
    public static int Count => _meters.Count;

    /// <summary>All meters, in the order they were first raised.</summary>
    public static List<Meter> All()
    {
        var list = new List<Meter>(_meters.Values);
        // Order rises with each new id, so this sort restores raise order whatever order the
        // dictionary enumerates in.
        list.Sort((a, b) => a.Order.CompareTo(b.Order));
        return list;
    }

    /// <summary>
    /// Raises or updates a meter, keyed so changing its value does not re-add it. A non-finite
    /// <paramref name="value"/> reads as zero, and <paramref name="max"/> is held above zero.
    /// </summary>
    public static bool Set(string id, int player, string label, float value, float max, string style)
    {
        // Set, Remove and Resolve all use the trimmed id, so " hp " and "hp" are the same meter.
        id = (id ?? string.Empty).Trim();
        if (id.Length == 0)
            return false;

        // Any player other than 1 or 2 folds to 0. ShownTo decides which views see it.
        int owner = player == 1 || player == 2 ? player : 0;
        // Storing the canonical name lets the change test below compare looks exactly. An unknown
        // name is stored as the first look.
        string look = StyleNamed(style).Name;
        string text = label ?? string.Empty;
        float cur = float.IsFinite(value) ? value : 0;
        // A limit that is non-finite or not above zero becomes the larger of the value and 1, so
        // it is always above zero. For example, value 5 with max 0 gives 5, and value -3 with max
        // NaN gives 1.
        float lim = float.IsFinite(max) && max > 0 ? max : Math.Max(cur, 1);

        if (_meters.TryGetValue(id, out var existing))
        {
            // Value and Max are read through binding sources at draw time, so only owner, label or
            // look changes bump Generation.
            if (existing.Player != owner || existing.Label != text || existing.Style != look)
                Generation++;    // value alone never changes the set of pieces

            // The with-copy keeps Order, so updating a meter never moves it in the stack.
            _meters[id] = existing with { Player = owner, Label = text, Value = cur, Max = lim, Style = look };
            return true;
        }

        _meters[id] = new Meter(id, owner, text, cur, lim, look, _nextOrder++);
        Generation++;
        return true;
    }

    /// <summary>Takes a meter away; false for one that was never raised.</summary>
    public static bool Remove(string id)
    {
        // The id is trimmed the same way Set trims it.
        if (!_meters.Remove((id ?? string.Empty).Trim()))
            return false;

        Generation++;
        return true;
    }

    /// <summary>Forgets every meter.</summary>
    public static void Clear()
    {
        // Clearing an empty set leaves Generation alone so placements are kept.
        if (_meters.Count != 0)
            Generation++;

        _meters.Clear();
    }

    /// <summary>
    /// Resolves a meter's value or limit, or null when the source is not a live meter.
    /// The value is clamped into 0..limit.
    /// </summary>
    public static float? Resolve(string source)
    {
        if (source == null || !source.StartsWith(SourcePrefix, StringComparison.Ordinal))
            return null;

        string rest = source.Substring(SourcePrefix.Length);
        // The last dot splits the id from the field, so ids may hold dots: "mod:meter.a.b.max"
        // gives id "a.b" and field "max". A dot at 0 means an empty id and is rejected.
        int dot = rest.LastIndexOf('.');
        if (dot <= 0)
            return null;

        string id = rest.Substring(0, dot);
        string field = rest.Substring(dot + 1);

        if (!_meters.TryGetValue(id, out var meter))
            return null;

        return field switch
        {
            "value" => Math.Clamp(meter.Value, 0, meter.Max),
            "max" => meter.Max,
            _ => null,
        };
    }

    /// <summary>
    /// The meters, as pieces, for a view: a label above each, a bar filled to value/max by
    /// its own source for a native look, and the value drawn as text over a copied look
    /// that asks for it.
    /// </summary>
    public static List<Engine_HudModPieces.Piece> PiecesFor(int viewPlayer, bool sharedScreen)
    {
        var pieces = new List<Engine_HudModPieces.Piece>();
        float top = Top;

        foreach (var meter in All())
        {
            if (!Engine_HudModMarkers.ShownTo(meter.Player, viewPlayer, sharedScreen))
                continue;

            var style = StyleNamed(meter.Style);
            // The bar is centred on the TopCentre anchor: a 240-wide bar starts at -120.
            float left = -style.Size.X * 0.5f;
            string value = SourcePrefix + meter.Id;

            if (meter.Label.Length != 0)
            {
                pieces.Add(new Engine_HudModPieces.Piece(
                    "meter." + meter.Id + ".label", "peldelix",
                    Engine_HudModPieces.Kind.Text, Engine_HudLayout.Anchor.TopCentre,
                    new Vector2(0, top), new Vector2(style.Size.X, style.TextSize),
                    string.Empty, string.Empty, style.Fill, style.Back, string.Empty,
                    "", "", "", 1f, 0f, 100000f, null, null, 0f, -1f, null, "",
                    meter.Label, "", style.TextSize, null, 1, null, false, null, "", null, 0f, null,
                    Vector2.Zero, ""));
                top += style.TextSize + 4;
            }

            bool copy = style.IsCopy;

            // A copied look draws its own meter, so the value text is the only piece it gets here.
            if (copy && style.ValueText)
            {
                // The text is centred vertically on the bar's band. For "price" (60 high, text 18)
                // it sits at top + 21.
                pieces.Add(new Engine_HudModPieces.Piece(
                    "meter." + meter.Id + ".value", "peldelix",
                    Engine_HudModPieces.Kind.Text, Engine_HudLayout.Anchor.TopCentre,
                    new Vector2(-24, top + style.Size.Y * 0.5f - style.TextSize * 0.5f),
                    new Vector2(style.Size.X, style.TextSize), string.Empty, string.Empty,
                    style.Fill, style.Back, string.Empty,
                    "", "", "", 1f, 0f, 100000f, null, null, 0f, -1f, null, "",
                    value + ".value", "0", style.TextSize, null, 1, null, false, null, "", null, 0f, null,
                    Vector2.Zero, ""));
            }

            // Copied looks get no native bar. CopiesFor places the clone in this slot.
            if (!copy)
                pieces.Add(new Engine_HudModPieces.Piece(
                    "meter." + meter.Id, "peldelix", Engine_HudModPieces.Kind.Meter,
                    Engine_HudLayout.Anchor.TopCentre, new Vector2(left, top), style.Size,
                    value + ".value", value + ".max", style.Fill, style.Back, string.Empty,
                    "", "", "", 1f, 0f, 100000f, style.Chip, style.Border, 1.5f, 1.5f, null, "",
                    "", "", 18, null, 0, null, false, null, "", null, 0f, null,
                    Vector2.Zero, ""));

            // This must stay in step with the advance in CopiesFor.
            top += style.Size.Y + Gap;
        }

        return pieces;
    }

    /// <summary>One line describing a meter.</summary>
    public static string Describe(Meter meter)
        => meter.Id + " player=" + meter.Player + " '" + meter.Label + "' "
           + meter.Value.ToString("0.##", CultureInfo.InvariantCulture) + "/"
           + meter.Max.ToString("0.##", CultureInfo.InvariantCulture) + " " + meter.Style;

    /// <summary>
    /// Where the first meter sits, and the gap between stacked meters.
    /// </summary>
    public const float Top = 44;
    public const float Gap = 10;

    /// <summary>The looks a meter can take; the first is the default.</summary>
    public static readonly IReadOnlyList<Style> Styles = new[]
    {
        new Style("bar", new Vector2(240f, 12f), new Color(0.93f, 0.74f, 0.33f, 1f), new Color(0.00f, 0.00f, 0.00f, 0.70f), new Color(0.85f, 0.76f, 0.48f, 1f), new Color(0.54f, 0.52f, 0.47f, 1f), 18),
        new Style("boss", new Vector2(440f, 16f), new Color(0.72f, 0.11f, 0.11f, 1f), new Color(0.00f, 0.00f, 0.00f, 0.75f), new Color(0.85f, 0.45f, 0.35f, 1f), new Color(0.60f, 0.52f, 0.40f, 1f), 20),
        new Style("timer", new Vector2(160f, 8f), new Color(0.55f, 0.80f, 1.00f, 1f), new Color(0.00f, 0.00f, 0.00f, 0.60f), new Color(0.80f, 0.90f, 1.00f, 1f), new Color(0.50f, 0.55f, 0.60f, 1f), 16),
        new Style("generic", new Vector2(540, 44), new Color(0.93f, 0.74f, 0.33f, 1f), new Color(0, 0, 0, 0), new Color(0.85f, 0.76f, 0.48f, 1f), new Color(0.54f, 0.52f, 0.47f, 1f), 18, "slidefader2.GenericMeter.GenericMeter", "GenericMeter", false, FaderRaise),
        new Style("crucible", new Vector2(500, 36), new Color(0.93f, 0.74f, 0.33f, 1f), new Color(0, 0, 0, 0), new Color(0.85f, 0.76f, 0.48f, 1f), new Color(0.54f, 0.52f, 0.47f, 1f), 18, "slidefader2.CrucibleMeter.CrucibleMeter", "CrucibleMeter", false, FaderRaise),
        new Style("price", new Vector2(260, 60), new Color(0.93f, 0.74f, 0.33f, 1f), new Color(0, 0, 0, 0), new Color(0.85f, 0.76f, 0.48f, 1f), new Color(0.54f, 0.52f, 0.47f, 1f), 18, "slidefader2.PriceWidget.PriceWidget", "", true, FaderRaise),
    };

    private static readonly Dictionary<string, Meter> _meters = new(StringComparer.Ordinal);

    /// <summary>
    /// The look of a meter.
    /// </summary>
    /// <remarks>
    /// <paramref name="CloneOf"/> and <paramref name="MeterName"/> describe a copied
    /// meter: they name the game clone the meter is drawn from and which of its meters
    /// the value is bound into. <paramref name="ValueText"/> draws the value on top of it.
    /// </remarks>
    public sealed record Style(string Name, Vector2 Size, Color Fill, Color Back, Color Chip, Color Border, int TextSize,
        string CloneOf = "", string MeterName = "", bool ValueText = false,
        int RaiseSlide = 0)
    {
        /// <summary>Whether this look is drawn from a game clone rather than as native pieces.</summary>
        public bool IsCopy => CloneOf.Length != 0;
    }

    /// <summary>
    /// A meter placed for one view: the clone record it stands on, the meter and
    /// look it shows, and where in the view it sits.
    /// </summary>
    public readonly record struct Copy(
        Meter Meter,
        Style Style,
        Engine_HudModPieces.Clone Record,
        Vector2 Offset);

    /// <summary>
    /// This is never reset, not even by Clear, so later meters always sort after earlier ones.
    /// </summary>
    private static int _nextOrder;

    public sealed record Meter(string Id, int Player, string Label, float Value, float Max, string Style, int Order);
}
