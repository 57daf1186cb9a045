/*
 * Mirrors the state of a Lua mini-game bar driven by text commands of the form
 * g_MiniGameBar:Command(arg). Run parses each command and dispatches it. Show must come first: it
 * creates a template element per colour and resets every entry, and Spawn does nothing for a
 * colour whose table is still empty. Spawned buttons reuse freed entries or clone the colour's
 * template, and they are tracked by a numeric index that later remove and hit commands match
 * exactly. Version increases after every recognised command, so readers can detect changes.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable3;

public readonly record struct Fable3LuaParameter(string Text, float? Number);

/// <summary>
/// State for the <c>g_MiniGameBar</c> Lua helper.
/// </summary>
public sealed class Fable3MiniGameBar
{
    public enum Colour { A, B, X, Y, Black }

    public sealed class Element
    {
        public required Colour Colour { get; init; }
        public required int Copy { get; init; }
        /// <summary>
        /// Null means the property has not been set yet.
        /// </summary>
        public float? X { get; set; }
        public float? ScaleX { get; set; }
        public float? Opacity { get; set; }
    }

    private sealed class Entry
    {
        public required Element Element { get; init; }
        public bool Used { get; set; }
        /// <summary>
        /// -1 marks an entry with no assigned index.
        /// </summary>
        public float Index { get; set; } = -1;
    }

    /// <summary>
    /// One list per colour, indexed by the enum's integer value. Entry 0 in each list is that
    /// colour's template.
    /// </summary>
    private readonly List<Entry>[] _tables = [[], [], [], [], []];
    private readonly List<Element> _elements = [];
    /// <summary>
    /// Each entry is created lazily by Template and is also recorded once in _elements.
    /// </summary>
    private readonly Element[] _templates = new Element[5];

    public const float LeftMostButtonX = -310f;
    public const float RightMostButtonX = 310f;
    public const float Length = RightMostButtonX - LeftMostButtonX;
    public const float PipStartX = 0f;
    public const float PipMovePerSecond = 67.8f;
    public const float ParkedX = -1900;
    public const int ShowSlide = 2, HideSlide = 1;

    public const string BarPath = "Layer.Bar";
    public const string ButtonsPath = BarPath + ".Elements.Buttons";
    public const string PipPath = BarPath + ".Elements.pip";
    public const string HighlightsPath = BarPath + ".Elements.HitHighlights";

    public IReadOnlyList<Element> Elements => _elements;
    public bool Found { get; private set; }
    public int? BarSlide { get; private set; }
    public string Background { get; private set; }
    public float? PipX { get; private set; }
    public ulong Version { get; private set; }

    public static string TemplateName(Colour colour) => colour switch
    {
        Colour.A => "ButtonA",
        Colour.B => "ButtonB",
        Colour.X => "ButtonX",
        Colour.Y => "ButtonY",
        _ => "ButtonBlack",
    };

    /// <summary>
    /// The codes map to colours in this way: G to A, R to B, B to X, Y to Y, and Bl to Black. Any
    /// other code yields null.
    /// </summary>
    public static Colour? ColourOf(string code) => code switch
    {
        "G" => Colour.A,
        "R" => Colour.B,
        "B" => Colour.X,
        "Y" => Colour.Y,
        "Bl" => Colour.Black,
        _ => null,
    };

    private Element Template(Colour colour)
    {
        var existing = _templates[(int)colour];
        if (existing != null) return existing;
        existing = new Element { Colour = colour, Copy = 0 };
        _templates[(int)colour] = existing;
        _elements.Add(existing);
        return existing;
    }

    /// <summary>
    /// The command name is the text between the prefix and the first '(', and the literal is
    /// whatever lies between that '(' and the last ')', parsed with invariant culture. An unknown
    /// command or malformed text returns false and leaves Version unchanged. A known command bumps
    /// Version even when its guard skips the change.
    /// </summary>
    public bool Run(string chunk, IReadOnlyDictionary<string, Fable3LuaParameter> parameters)
    {
        string source = chunk.Trim();
        const string barPrefix = "g_MiniGameBar:";
        if (!source.StartsWith(barPrefix, StringComparison.Ordinal)) return false;
        int open = source.IndexOf('(');
        int close = source.LastIndexOf(')');
        if (open < 0 || close < open) return false;
        string command = source[barPrefix.Length..open];
        float? literal = float.TryParse(source[(open + 1)..close].Trim(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float value) ? value : null;

        float? number(string name) => parameters.TryGetValue(name, out var parameter) ? parameter.Number : null;
        string text(string name) => parameters.TryGetValue(name, out var parameter) ? parameter.Text : null;
        switch (command)
        {
            case "Show": Show(); break;
            case "Hide": if (Found) BarSlide = HideSlide; break;
            case "SpawnButton":
                if (text("String1") is { } code && ColourOf(code) is { } colour)
                    Spawn(colour, number("Float1"), number("Float2"), number("Float3"));
                break;
            case "RemoveButton":
                // A literal argument takes precedence over Float1. Colours are tried in the order
                // A, Y, X, B, Black, and the short-circuit stops after the first removal.
                if ((literal ?? number("Float1")) is { } index)
                    _ = Remove(Colour.A, index) || Remove(Colour.Y, index)
                        || Remove(Colour.X, index) || Remove(Colour.B, index)
                        || Remove(Colour.Black, index);
                break;
            case "SetButtonHitLevel":
                // Each level dims the button by 10: a level of 3 gives opacity 70. Black buttons
                // are not affected.
                if (number("Float1") is { } hitIndex && number("Float2") is { } state)
                    SetOpacityOfUsed(hitIndex, 100 - state * 10);
                break;
            case "SetButtonHitFinal":
                if (number("Float1") is { } finalIndex) SetOpacityOfUsed(finalIndex, 20);
                break;
            case "SetBackground":
                if (text("String1") is { } asset) Background = asset;
                break;
            case "SetPipTravel":
                // A travel of 2 gives a pip X of 135.6.
                if (Found && literal is { } travel)
                    PipX = PipStartX + travel * PipMovePerSecond;
                break;
            default: return false;
        }
        Version++;
        return true;
    }

    /// <summary>
    /// The black template gets opacity 0 on every call, but the other colours only when their table
    /// is created. The loop below then resets every entry of every colour anyway: each is marked
    /// unused, unindexed, transparent and parked offscreen.
    /// </summary>
    private void Show()
    {
        Found = true;
        foreach (var colour in new[] { Colour.A, Colour.B, Colour.X, Colour.Y })
        {
            var table = _tables[(int)colour];
            if (table.Count == 0)
            {
                var visual = Template(colour);
                table.Add(new Entry { Element = visual });
                visual.Opacity = 0;
            }
        }
        var black = Template(Colour.Black);
        if (_tables[(int)Colour.Black].Count == 0)
            _tables[(int)Colour.Black].Add(new Entry { Element = black });
        black.Opacity = 0;
        foreach (var colour in new[] { Colour.A, Colour.X, Colour.B, Colour.Y, Colour.Black })
            foreach (var entry in _tables[(int)colour])
            {
                entry.Used = false;
                entry.Index = -1;
                entry.Element.Opacity = 0;
                entry.Element.X = ParkedX;
            }
        BarSlide = ShowSlide;
    }

    /// <summary>
    /// The first unused entry is reused. When every entry is in use, the template is cloned, and
    /// its Copy number is the table's current count. Without both a position and a scale, the entry
    /// is still marked used but keeps its old placement.
    /// </summary>
    private void Spawn(Colour colour, float? position, float? scale, float? index)
    {
        var table = _tables[(int)colour];
        if (table.Count == 0) return;
        var entry = table.Find(e => !e.Used);
        if (entry == null)
        {
            var template = table[0].Element;
            var copy = new Element
            {
                Colour = colour, Copy = table.Count,
                X = template.X, ScaleX = template.ScaleX, Opacity = template.Opacity,
            };
            _elements.Add(copy);
            entry = new Entry { Element = copy };
            table.Add(entry);
        }
        entry.Used = true;
        entry.Index = index ?? -1;
        if (position is not { } normalisedPosition || scale is not { } widthScale) return;
        entry.Element.ScaleX = widthScale;
        // The normalised position spans the bar, so 0 gives -310, 0.5 gives 0, and 1 gives 310.
        entry.Element.X = LeftMostButtonX + normalisedPosition * Length;
        entry.Element.Opacity = 100;
    }

    /// <summary>
    /// Frees only the first used entry whose index matches exactly, and reports whether one was
    /// found.
    /// </summary>
    private bool Remove(Colour colour, float index)
    {
        foreach (var entry in _tables[(int)colour])
        {
            if (!entry.Used || entry.Index != index) continue;
            entry.Used = false;
            entry.Index = -1;
            entry.Element.Opacity = 0;
            entry.Element.X = ParkedX;
            return true;
        }
        return false;
    }

    private void SetOpacityOfUsed(float index, float opacity)
    {
        foreach (var colour in new[] { Colour.A, Colour.B, Colour.X, Colour.Y })
            foreach (var entry in _tables[(int)colour])
                if (entry.Used && entry.Index == index) entry.Element.Opacity = opacity;
    }
}
