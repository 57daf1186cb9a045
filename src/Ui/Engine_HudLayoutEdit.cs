using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace Peldelix.Ui;

/// <summary>
/// 1.8.14 — what the HUD brush edits, as pure data and text: `Engine_HudModLayout.Move` is everything that
/// says where a piece is placed, nine presets say where a drag puts one, and a snapshot names what it was
/// placed against. Pure, so every branch here can be driven without a running game.
/// </summary>
public static class Engine_HudLayoutEdit
{
    /// <summary>Two anchors this close are the same anchor — a drag lands within float error of one.</summary>
    public const float Tolerance = 0.001f;

    /// <summary>One anchor of the 3 × 3 preset grid the editor picks between.</summary>
    public readonly record struct Preset(string Label, float X, float Y);

    /// <summary>
    /// The order is row-major and matters: NearestPreset returns an index into this array and
    /// breaks ties toward the earlier entry.
    /// </summary>
    public static readonly Preset[] Presets =
    {
        new("Top Left", 0f, 0f),
        new("Top Centre", 0.5f, 0f),
        new("Top Right", 1f, 0f),
        new("Middle Left", 0f, 0.5f),
        new("Centre", 0.5f, 0.5f),
        new("Middle Right", 1f, 0.5f),
        new("Bottom Left", 0f, 1f),
        new("Bottom Centre", 0.5f, 1f),
        new("Bottom Right", 1f, 1f),
    };

    /// <summary>
    /// The resolver is set explicitly so these options carry type info even where reflection-based
    /// serialization is not on by default.
    /// </summary>
    internal static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    /// <summary>What an edit changed against what was loaded: pieces placed anew, and pieces dropped.</summary>
    public sealed record Changes(IReadOnlyDictionary<string, Engine_HudModLayout.Move> Set, IReadOnlyList<string> Removed)
    {
        public bool Empty => Set.Count == 0 && Removed.Count == 0;
    }

    // ------------------------------------------------------------- presets

    /// <summary>The preset closest to an anchor, by Manhattan distance.</summary>
    public static int NearestPreset(float x, float y)
    {
        var best = 0;
        var bestDistance = float.MaxValue;
        for (var i = 0; i < Presets.Length; i++)
        {
            var distance = MathF.Abs(Presets[i].X - x) + MathF.Abs(Presets[i].Y - y);
            // A strict comparison keeps the first of equally near presets. For example, (0.25, 0)
            // is 0.25 from both Top Left and Top Centre and gives Top Left.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return best;
    }

    /// <summary>The preset an anchor sits on, or -1 when it sits on none.</summary>
    public static int PresetOf(float x, float y)
    {
        var nearest = NearestPreset(x, y);
        // Written as a negated <= so that a NaN coordinate yields -1 instead of matching.
        if (!(MathF.Abs(Presets[nearest].X - x) <= Tolerance) || !(MathF.Abs(Presets[nearest].Y - y) <= Tolerance))
            return -1;
        return nearest;
    }

    // --------------------------------------------------------------- moves

    /// <summary>Move a piece onto another anchor without moving it on screen.</summary>
    public static Engine_HudModLayout.Move Rebase(Engine_HudModLayout.Move move, float anchorX, float anchorY,
        float width, float height, float scale)
    {
        // A scale of zero or less is read as 1. Drag and Snap do the same.
        var s = scale > 0f ? scale : 1f;
        return new Engine_HudModLayout.Move(
            anchorX,
            anchorY,
            move.OffsetX + (move.AnchorX - anchorX) * width / s,
            move.OffsetY + (move.AnchorY - anchorY) * height / s);
    }

    /// <summary>Rebase a piece onto the preset nearest to where it sits on screen.</summary>
    public static Engine_HudModLayout.Move Snap(Engine_HudModLayout.Move move, float width, float height, float scale)
    {
        // An unsized screen would divide by zero, so the move comes back unchanged.
        if (width <= 0f || height <= 0f)
            return move;

        var s = scale > 0f ? scale : 1f;
        var x = (move.AnchorX * width + move.OffsetX * s) / width;
        var y = (move.AnchorY * height + move.OffsetY * s) / height;
        // Clamping makes a piece dragged off screen snap to the nearest edge or corner preset.
        var preset = Presets[NearestPreset(Math.Clamp(x, 0f, 1f), Math.Clamp(y, 0f, 1f))];
        return Rebase(move, preset.X, preset.Y, width, height, s);
    }

    /// <summary>Shift a piece by a drag measured in screen pixels.</summary>
    public static Engine_HudModLayout.Move Drag(Engine_HudModLayout.Move move, float dx, float dy, float scale)
    {
        var s = scale > 0f ? scale : 1f;
        // Pixels become offset units. For example, 30 px at scale 1.5 is an offset of 20.
        return move with { OffsetX = move.OffsetX + dx / s, OffsetY = move.OffsetY + dy / s };
    }

    /// <summary>
    /// Per-component tolerance keeps float drift from a drag that returned to its start from
    /// counting as a change.
    /// </summary>
    public static bool Same(Engine_HudModLayout.Move a, Engine_HudModLayout.Move b) =>
        MathF.Abs(a.AnchorX - b.AnchorX) <= Tolerance
        && MathF.Abs(a.AnchorY - b.AnchorY) <= Tolerance
        && MathF.Abs(a.OffsetX - b.OffsetX) <= Tolerance
        && MathF.Abs(a.OffsetY - b.OffsetY) <= Tolerance;

    // ---------------------------------------------------------------- diff

    public static Changes Diff(IReadOnlyDictionary<string, Engine_HudModLayout.Move> loaded,
        IReadOnlyDictionary<string, Engine_HudModLayout.Move> edited)
    {
        var set = new Dictionary<string, Engine_HudModLayout.Move>(StringComparer.Ordinal);
        // Only new or changed placements are written, so unchanged entries keep their text as
        // loaded.
        foreach (var (id, move) in edited)
            if (!loaded.TryGetValue(id, out var before) || !Same(before, move))
                set[id] = move;

        var removed = new List<string>();
        foreach (var id in loaded.Keys)
            if (!edited.ContainsKey(id))
                removed.Add(id);
        // Sorted so the same edit always yields the same order.
        removed.Sort(StringComparer.Ordinal);

        return new Changes(set, removed);
    }

    // --------------------------------------------------------------- write

    /// <summary>Apply the changes to a JSON text's section and return the indented result.</summary>
    public static string Apply(string existing, string section, Changes changes)
    {
        var root = ParseObject(existing);
        Apply(root, section, changes);
        return root.ToJsonString(Indented) + "\n";
    }

    public static void Apply(JsonObject root, string section, Changes changes)
    {
        // A missing section, or one that isn't an object, is replaced by an empty object.
        if (root[section] is not JsonObject pieces)
        {
            pieces = new JsonObject();
            root[section] = pieces;
        }

        // Removals run before sets, so an id in both lists ends up placed.
        foreach (var id in changes.Removed)
            pieces.Remove(id);

        foreach (var (id, move) in changes.Set)
        {
            // An existing entry is reused, so any keys other than anchor and offset survive.
            if (pieces[id] is not JsonObject entry)
            {
                entry = new JsonObject();
                pieces[id] = entry;
            }

            entry["anchor"] = new JsonArray(move.AnchorX, move.AnchorY);
            entry["offset"] = new JsonArray(move.OffsetX, move.OffsetY);
        }
    }

    /// <summary>Whether a snapshot was taken with the mods' layer over the shipped one.</summary>
    public static bool SnapshotIsBeneath(string text) =>
        ParseObject(text)["layer"] is JsonValue value
        && value.TryGetValue<string>(out var layer)
        && layer == "shipped+mods";

    /// <summary>The text as a JSON object — an empty one when it is blank, malformed, or not an object.</summary>
    public static JsonObject ParseObject(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new JsonObject();

        try
        {
            // Valid JSON that isn't an object, including a literal null, also gives an empty
            // object.
            return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }
}
