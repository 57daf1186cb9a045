/*
 * Works out the edits that turn one HUD JSON object into another, and lists the value sources a
 * HUD file reads. Diff folds the "pieces" and "clones" arrays into id-keyed maps through ById, and
 * reads "hide" as an ordered id list through Strings. It reads "scale" and "layout" as objects
 * keyed by id, and a missing section counts as empty. ModKeys and SourceKeys walk the same pieces
 * and clones: they read each piece's SourceFields and split each clone's string values on '/'. No
 * state is kept, and only the JSON passed in is read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Peldelix.Ui;

public static class Engine_HudModEdit
{
    /// <summary>
    /// Top-level property names of a HUD file; Diff, ModKeys and SourceKeys look up sections by
    /// these.
    /// </summary>
    public const string PiecesKey = "pieces";
    public const string ClonesKey = "clones";
    public const string HideKey = "hide";
    public const string ScaleKey = "scale";

    /// <summary>One difference between two HUD files: its kind, the entry's id and, for a set, the new value.</summary>
    public sealed record Op(OpKind Kind, string Id, JsonNode Value);

    public enum OpKind { RemoveEntry, SetPiece, SetClone, Hide, Show, SetScale, RemoveScale, SetLayout, RemoveLayout }

    /// <summary>The two lists folded back to the <c>id → entry</c> form the game reads — so the diff
    /// compares like with like.</summary>
    public static Dictionary<string, JsonObject> ById(JsonObject hud, string listKey)
    {
        // Ordinal comparison, so "hp" and "HP" are separate entries.
        var found = new Dictionary<string, JsonObject>(System.StringComparer.Ordinal);
        // A missing or non-array section gives an empty map. Entries without a non-empty id are
        // skipped, and with a repeated id the later entry overwrites the earlier one.
        if (hud[listKey] is JsonArray entries)
            foreach (JsonNode node in entries)
                if (node is JsonObject entry && Engine_UiMenuEdit.Text(entry, "id") is { Length: > 0 } id)
                    found[id] = entry;
        return found;
    }

    /// <summary>Ids in file order; duplicates dropped.</summary>
    static List<string> Strings(JsonObject hud, string key)
    {
        var list = new List<string>();
        // Non-string items are skipped, and the linear Contains check keeps the first occurrence
        // only.
        if (hud[key] is not JsonArray array) return list;
        foreach (JsonNode node in array)
            if (node is JsonValue value && value.TryGetValue(out string? text) && !list.Contains(text))
                list.Add(text);
        return list;
    }

    /// <summary>The changes that turn <paramref name="before"/> into <paramref name="after"/> — every
    /// removal first, then the pieces, clones, hides, scales and layouts that were set.</summary>
    public static List<Op> Diff(JsonObject before, JsonObject after)
    {
        var ops = new List<Op>();
        Dictionary<string, JsonObject> pieceBefore = ById(before, PiecesKey);
        Dictionary<string, JsonObject> pieceAfter = ById(after, PiecesKey);
        Dictionary<string, JsonObject> cloneBefore = ById(before, ClonesKey);
        Dictionary<string, JsonObject> cloneAfter = ById(after, ClonesKey);

        // An entry is removed only when its id appears in neither list afterwards. So "hp" moving
        // from pieces to clones yields no RemoveEntry, just a SetClone.
        foreach (string id in pieceBefore.Keys.Concat(cloneBefore.Keys).Distinct(System.StringComparer.Ordinal))
            if (!pieceAfter.ContainsKey(id) && !cloneAfter.ContainsKey(id))
                ops.Add(new Op(OpKind.RemoveEntry, id, null));

        // Ids that leave the hide list become Show ops, queued with the other removals ahead of
        // every set.
        List<string> hiddenBefore = Strings(before, HideKey), hiddenAfter = Strings(after, HideKey);
        foreach (string id in hiddenBefore.Where(id => !hiddenAfter.Contains(id)))
            ops.Add(new Op(OpKind.Show, id, null));
        // A missing or non-object section is treated as empty, so every key in the other side
        // counts as added or removed.
        var scaleBefore = before[ScaleKey] as JsonObject ?? new JsonObject();
        var scaleAfter = after[ScaleKey] as JsonObject ?? new JsonObject();
        foreach ((string id, JsonNode _) in scaleBefore)
            if (!scaleAfter.ContainsKey(id)) ops.Add(new Op(OpKind.RemoveScale, id, null));
        var layoutBefore = before["layout"] as JsonObject ?? new JsonObject();
        var layoutAfter = after["layout"] as JsonObject ?? new JsonObject();
        foreach ((string id, JsonNode _) in layoutBefore)
            if (!layoutAfter.ContainsKey(id)) ops.Add(new Op(OpKind.RemoveLayout, id, null));

        // A set op is emitted for a new id or an entry that Same reports as changed. The entry is
        // deep-cloned so the op does not share nodes with the after document.
        foreach ((string id, JsonObject entry) in pieceAfter)
            if (!pieceBefore.TryGetValue(id, out JsonObject old) || !Engine_UiMenuEdit.Same(old, entry))
                ops.Add(new Op(OpKind.SetPiece, id, entry.DeepClone()));
        foreach ((string id, JsonObject entry) in cloneAfter)
            if (!cloneBefore.TryGetValue(id, out JsonObject old) || !Engine_UiMenuEdit.Same(old, entry))
                ops.Add(new Op(OpKind.SetClone, id, entry.DeepClone()));
        foreach (string id in hiddenAfter.Where(id => !hiddenBefore.Contains(id)))
            ops.Add(new Op(OpKind.Hide, id, null));
        // A property whose value is JSON null still yields SetScale, with a null Value via the
        // null-conditional clone.
        foreach ((string id, JsonNode value) in scaleAfter)
            if (!scaleBefore.TryGetPropertyValue(id, out JsonNode old) || !Engine_UiMenuEdit.Same(old, value))
                ops.Add(new Op(OpKind.SetScale, id, value?.DeepClone()));
        foreach ((string id, JsonNode value) in layoutAfter)
            if (!layoutBefore.TryGetPropertyValue(id, out JsonNode old) || !Engine_UiMenuEdit.Same(old, value))
                ops.Add(new Op(OpKind.SetLayout, id, value?.DeepClone()));
        return ops;
    }

    /// <summary>The piece fields that may name a value source.</summary>
    public static readonly string[] SourceFields = { "value", "max", "widthFrom", "index", "text" };

    /// <summary>Every mod key a HUD file reads — from a piece's source fields and from each
    /// `/`-separated part of a clone's values — without its <c>mod:</c> prefix, sorted and distinct.</summary>
    public static List<string> ModKeys(JsonObject hud)
    {
        // The ordinal SortedSet makes the result both distinct and sorted without a separate pass.
        var keys = new SortedSet<string>(System.StringComparer.Ordinal);
        void Take(string source)
        {
            const string Prefix = "mod:";
            string text = source.Trim();
            // Only trimmed text starting with "mod:" and having something after it counts: "
            // mod:hp " adds "hp", while "mod:" alone adds nothing.
            if (text.StartsWith(Prefix, System.StringComparison.Ordinal) && text.Length > Prefix.Length)
                keys.Add(text[Prefix.Length..]);
        }
        foreach (JsonObject piece in ById(hud, PiecesKey).Values)
            foreach (string field in SourceFields) Take(Engine_UiMenuEdit.Text(piece, field));
        // A clone value such as "mod:a/mod:b" is split into parts, adding both "a" and "b".
        foreach (JsonObject clone in ById(hud, ClonesKey).Values)
            if (clone["values"] is JsonObject values)
                foreach ((string _, JsonNode node) in values)
                    if (node is JsonValue value && value.TryGetValue(out string? text))
                        foreach (string part in text.Split('/'))
                            Take(part);
        return keys.ToList();
    }

    /// <summary>Every mod, game and player source the file reads, kind-prefixed as written.</summary>
    public static List<string> SourceKeys(JsonObject hud)
    {
        // Unlike ModKeys, this keeps each source's kind prefix and admits game and player sources
        // as well.
        var keys = new SortedSet<string>(System.StringComparer.Ordinal);
        void Take(string text)
        {
            Engine_UiValueSources.Source source = Engine_UiValueSources.Parse(text);
            // The is-pattern binds before &&, so a source needs one of the three kinds and a
            // non-empty key. The trimmed original text, prefix included, is what gets stored.
            if (source.Kind is Engine_UiValueSources.Kind.Mod or Engine_UiValueSources.Kind.Game or Engine_UiValueSources.Kind.Player
                && source.Key.Length > 0) keys.Add(text.Trim());
        }
        // The same fields and clone splitting as ModKeys, so the two methods scan identical text.
        foreach (JsonObject piece in ById(hud, PiecesKey).Values)
            foreach (string field in SourceFields) Take(Engine_UiMenuEdit.Text(piece, field));
        foreach (JsonObject clone in ById(hud, ClonesKey).Values)
            if (clone["values"] is JsonObject values)
                foreach ((string _, JsonNode value) in values)
                    if (value is JsonValue entry && entry.TryGetValue(out string? text))
                        foreach (string part in text.Split('/')) Take(part);
        return keys.ToList();
    }
}
