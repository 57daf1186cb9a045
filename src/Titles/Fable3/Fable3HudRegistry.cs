/*
 * Keeps the HUD state that GUI scripts report through the native router, so it can be handed back
 * as Statement records. Register maps each named native call to a static method, and each method
 * writes into one of several static dictionaries: slides keyed by kind and hash, positions keyed
 * by hash, or path records keyed by document, path and channel. StatementsFor then yields the
 * stored records for a document. Most writes take a fresh stamp from Fable3Elements.NextStamp.
 * Clear empties every store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peldelix.Ui;
using Kind = Peldelix.Ui.Engine_UiBindings.Kind;
using Statement = Peldelix.Titles.Fable3.Fable3HudStatements.Statement;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// One keeper for every stated element on the HUD — the dpad and the interaction-mode prompt.
/// </summary>
public static class Fable3HudRegistry
{
    /// <summary>
    /// These names form the first part of each Paths key, and StatementsFor uses them to filter
    /// path records.
    /// </summary>
    public const string HudDocument = "hud";
    public const string InteractionDocument = "interactionmode";

    // Statement-record channels — a path may carry all four at once.
    private const int ChannelState = 0;
    /// <summary>
    /// The channel is part of the Paths key, so the state, text, texture and opacity records for
    /// one path sit side by side instead of replacing each other.
    /// </summary>
    private const int ChannelText = 1;
    private const int ChannelTexture = 2;
    private const int ChannelOpacity = 3;

    public const string ScriptPositionedAttribute = "ScriptPositioned";

    /// <summary>
    /// DpadSlot uses its slot number as an index into this array, so slot 0 is "up", and only that
    /// slot gets an fx opacity record.
    /// </summary>
    public static readonly string[] DpadDirections = ["up", "left", "down", "right"];

    // What a GUI decided to do, keyed by whose hash it is.
    private static readonly Dictionary<(Kind, uint), Statement> Slides = new();
    /// <summary>
    /// Holds at most one reset record per kind, written by SlideReset.
    /// </summary>
    private static readonly Dictionary<Kind, Statement> Resets = new();
    private static readonly Dictionary<uint, (float, float)> PlacedNames = new();
    /// <summary>
    /// Holds records for elements addressed by a dotted path rather than by a hash.
    /// </summary>
    private static readonly Dictionary<(string Document, string Path, int Channel), Statement> Paths = new();

    private static readonly Dictionary<uint, Statement> Texts = new();
    private static readonly Dictionary<uint, Statement> Images = new();
    /// <summary>
    /// Keyed by line hash; the owning box is stored, but Line returns only the text.
    /// </summary>
    private static readonly Dictionary<uint, (uint Box, string Text)> LineTexts = new();
    private static readonly Dictionary<uint, (uint Box, string Text)[]> BoxLineLists = new();

    /// <summary>
    /// Gives callers a read-only view of the positions written by Place.
    /// </summary>
    public static IReadOnlyDictionary<uint, (float X, float Y)> Placed => PlacedNames;

    /// <summary>Which kind a bindable attribute means.</summary>
    public static Kind? KindOf(string attribute) => attribute switch
    {
        "SlideToggleName"  => Kind.SlideToggle,
        "SlideSetName"     => Kind.SlideSet,
        "SlideFaderName"   => Kind.SlideFader,
        "SlideFader2Name"  => Kind.SlideFader2,
        _ => null,
    };

    /// <summary>
    /// True for the four slide attributes and for TextName, MeterName and ScriptPositioned.
    /// </summary>
    public static bool IsStatedAttribute(string attribute) =>
        KindOf(attribute) != null || attribute is "TextName" or "MeterName" or ScriptPositionedAttribute;

    /// <summary>
    /// Resets, slides, texts and images are yielded whatever the document is; only path records are
    /// filtered by it.
    /// </summary>
    public static IEnumerable<Statement> StatementsFor(string document)
    {
        foreach (var statement in Resets.Values) yield return statement;
        foreach (var statement in Slides.Values) yield return statement;
        foreach (var statement in Texts.Values) yield return statement;
        foreach (var statement in Images.Values) yield return statement;
        foreach (var entry in Paths)
            if (entry.Key.Document == document) yield return entry.Value;
    }

    /// <summary>
    /// Hash arguments arrive as hex text and go through Parse, which gives 0 for text it cannot
    /// read; numeric arguments are cast to int, which truncates toward zero.
    /// </summary>
    public static void Register(Engine_UiGuiNatives router)
    {
        router.Register("@Hud.Slide", call =>
            Slide(call.Argument(0).Text, Parse(call.Argument(1).Text), (int)call.Argument(2).Number));
        router.Register("@Hud.SlideReset", call =>
            SlideReset(call.Argument(0).Text, (int)call.Argument(1).Number));
        router.Register("@Hud.Unfiled", call =>
            Unfiled(call.Argument(0).Text, Parse(call.Argument(1).Text)));
        router.Register("@Hud.Destroyed", call =>
            Destroyed(call.Argument(0).Text));
        router.Register("@Hud.Place", call =>
            Place(Parse(call.Argument(0).Text), call.Argument(1).Number, call.Argument(2).Number));
        router.Register("@Hud.Unplace", call =>
            Unplace(Parse(call.Argument(0).Text)));
        router.Register("@Hud.Dpad.Slide", call =>
            DpadSlide((int)call.Argument(0).Number, (int)call.Argument(1).Number));
        router.Register("@Hud.Dpad.Slot", call =>
            DpadSlot((int)call.Argument(0).Number, (int)call.Argument(1).Number, call.Argument(2).Text,
                (int)call.Argument(3).Number, call.Argument(4).Boolean));
        router.Register("@Interaction.Panel", call =>
            InteractionPanel((int)call.Argument(0).Number));
    }

    /// <summary>
    /// Unknown attributes are ignored, and a later call for the same kind and hash replaces the
    /// earlier record.
    /// </summary>
    public static void Slide(string attribute, uint hash, int slide)
    {
        var kind = KindOf(attribute);
        if (kind is null) return;

        Slides[(kind.Value, hash)] = new Statement("", slide, null, null, null, Fable3Elements.NextStamp(), null, null, kind.Value, hash, false, 0, null);
    }

    public static void SlideReset(string attribute, int slide)
    {
        var kind = KindOf(attribute);
        if (kind is null) return;

        // Drops every per-hash slide of this kind first, so after the reset only the reset record
        // remains for that kind until new Slide calls arrive.
        DropKind(kind.Value);
        Resets[kind.Value] = new Statement("", slide, null, null, null, Fable3Elements.NextStamp(), null, null, kind, 0, true, 0, null);
    }

    public static void Unfiled(string attribute, uint hash)
    {
        if (attribute == ScriptPositionedAttribute) PlacedNames.Remove(hash);
        else if (KindOf(attribute) is { } kind) Slides.Remove((kind, hash));
        // Stamps even when nothing was removed.
        Fable3Elements.NextStamp();
    }

    public static void Destroyed(string attribute)
    {
        // Clears every position, or drops a whole kind together with its reset record.
        if (attribute == ScriptPositionedAttribute) PlacedNames.Clear();
        else if (KindOf(attribute) is { } kind)
        {
            DropKind(kind);
            Resets.Remove(kind);
        }
        Fable3Elements.NextStamp();
    }

    public static void Place(uint hash, float x, float y)
    {
        PlacedNames[hash] = (x, y);
        Fable3Elements.NextStamp();
    }

    public static void Unplace(uint hash)
    {
        PlacedNames.Remove(hash);
        Fable3Elements.NextStamp();
    }

    /// <summary>
    /// Player 0 maps to "dpad"; any other number maps to "dpad2".
    /// </summary>
    public static string DpadRoot(int player) => player == 0 ? "dpad" : "dpad2";

    public static void DpadSlide(int player, int slide) =>
        SetPath(HudDocument, DpadRoot(player) + ".dpad.dpadmenu", ChannelState, slide);

    public static void DpadSlot(int player, int slot, string texture, int count, bool flash)
    {
        // Out-of-range slots are ignored.
        if (slot < 0 || slot >= DpadDirections.Length) return;
        // For example, player 1 and slot 2 give "dpad2.dpad.dpadmenu.group.down", and the texture
        // path below is that row followed by ".down".
        var row = $"{DpadRoot(player)}.dpad.dpadmenu.group.{DpadDirections[slot]}";
        SetPath(HudDocument, $"{row}.{DpadDirections[slot]}", ChannelTexture, texture: texture);
        // A count of zero or less is written as empty text, which blanks the counter.
        SetPath(HudDocument, $"{row}.Counter.Counter", ChannelText,
            text: count > 0 ? count.ToString(CultureInfo.InvariantCulture) : "");
        // A flashing slot is written with opacity 100, and a non-flashing one with 0.
        if (slot == 0) SetPath(HudDocument, $"{row}.fx", ChannelOpacity, opacity: flash ? 100f : 0f);
    }

    public static void InteractionPanel(int panel) =>
        SetPath(InteractionDocument, "LowerElements.InfoBox", ChannelState, panel);

    public static void StateText(uint nameHash, string text)
    {
        Texts[nameHash] = new Statement("", null, null, text, null, Fable3Elements.NextStamp(), null, null, Kind.Text, nameHash, false, 0, null);
    }

    public static void StateImage(uint nameHash, uint textureHash)
    {
        Images[nameHash] = new Statement("", null, null, null, null, Fable3Elements.NextStamp(), null, null, Kind.Image, nameHash, false, textureHash, null);
    }

    public static void StateLine(uint box, uint lineHash, string text)
    {
        // Line text is kept apart from Statement records and is read back through Line.
        LineTexts[lineHash] = (box, text);
        Fable3Elements.NextStamp();
    }

    public static void StateBoxLines(uint box, (uint Box, string Text)[] lines)
    {
        // An empty array is ignored and the previous list is kept; this store takes no stamp.
        if (lines.Length == 0) return;
        BoxLineLists[box] = lines;
    }

    public static IReadOnlyList<(uint Box, string Text)>? BoxLines(uint box) =>
        BoxLineLists.TryGetValue(box, out var lines) ? lines : null;

    public static string? Line(uint lineHash) =>
        LineTexts.TryGetValue(lineHash, out var line) ? line.Text : null;

    public static void Clear()
    {
        Texts.Clear();
        Images.Clear();
        LineTexts.Clear();
        BoxLineLists.Clear();
        Slides.Clear();
        Resets.Clear();
        PlacedNames.Clear();
        Paths.Clear();
    }

    /// <summary>
    /// Each call replaces the record for this document, path and channel with a fresh stamp; the
    /// fields not passed stay null.
    /// </summary>
    private static void SetPath(string document, string path, int channel, int? state = null,
        string? text = null, string? texture = null, float? opacity = null) =>
        Paths[(document, path, channel)] = new Statement(path, state, opacity, text, null, Fable3Elements.NextStamp(), null, texture, null, 0, false, 0, null);

    private static void DropKind(Kind kind)
    {
        // The keys are collected first because removing entries from a Dictionary while
        // enumerating it throws.
        var keys = new List<(Kind, uint)>();
        foreach (var key in Slides.Keys) if (key.Item1 == kind) keys.Add(key);
        foreach (var key in keys) Slides.Remove(key);
    }

    /// <summary>
    /// Reads bare hex, so "1A" gives 26; text with a "0x" prefix or other unreadable input gives 0.
    /// </summary>
    private static uint Parse(string hex) =>
        uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
