using System.Text.Json.Nodes;

namespace Peldelix.Ui;

/// <summary>
/// The menu editor's tree logic — testable with only a <see cref="JsonArray"/>.
///
/// A menu is ordered with nesting; rows are reached by a path of child indices.
/// Two rows differ between two trees when they sit at different places, so a diff
/// compares order and parents, not just the folder where a row lived.
///
/// A folder's <c>name</c> is its only anchor, so two placements with one name
/// make a patch naming either of them ambiguous. <see cref="NameTaken"/> refuses
/// that while editing; a branch carrying a duplicate still ships through the
/// patch's whole-branch rule rather than breaking the menu it can no longer reach.
/// </summary>
public static class Engine_UiMenuEdit
{
    public const string EntriesKey = "entries";
    public const string ChildrenKey = "children";
    public const string NameKey = "name";

    /// <summary>An anchored row's identity behind its name — the when rule.</summary>
    private const char KeySeparator = '\x01';
    /// <summary>A placement's identity behind its parent's name.</summary>
    private const char PathSeparator = '\x02';

    /// <summary>Whether two values match, two whole values compared as one.</summary>
    public static bool Same(JsonNode a, JsonNode b)
    {
        // A null on both sides counts as a match, and a null on one side never does.
        if (a is null || b is null) return a is null && b is null;
        switch (a)
        {
            case JsonObject ao when b is JsonObject bo:
                // Equal counts plus a lookup of every key make key order irrelevant, so
                // {"a":1,"b":2} matches {"b":2,"a":1}.
                if (ao.Count != bo.Count) return false;
                foreach (var (key, av) in ao)
                    if (!bo.TryGetPropertyValue(key, out var bv) || !Same(av, bv)) return false;
                return true;
            case JsonArray aa when b is JsonArray ba:
                if (aa.Count != ba.Count) return false;
                for (int i = 0; i < aa.Count; i++) if (!Same(aa[i], ba[i])) return false;
                return true;
            case JsonValue av2 when b is JsonValue bv2:
                var an = Number(av2);
                var bn = Number(bv2);
                // Numbers match within a relative tolerance of 1e-9, never below an absolute 1e-9:
                // 3 matches 3.0, and 1e12 matches 1e12+500 because the allowance there is 1000.
                // Anything non-numeric is compared by its JSON text.
                return an is { } ax && bn is { } bx
                    ? Math.Abs(ax - bx) <= 1e-9 * Math.Max(1, Math.Abs(ax))
                    : av2.ToJsonString() == bv2.ToJsonString();
            default:
                return false;
        }
    }

    public static double? NumberOf(JsonNode node) => node is JsonValue v ? Number(v) : null;

    private static double? Number(JsonValue value)
    {
        // Double is tried first, so any numeric value is read as a double whenever it can be.
        if (value.TryGetValue<double>(out var d)) return d;
        if (value.TryGetValue<long>(out var l)) return l;
        if (value.TryGetValue<int>(out var i)) return i;
        return value.TryGetValue<float>(out var f) ? f : null;
    }

    public static string Name(JsonObject entry) => Text(entry, NameKey);

    public static string Text(JsonObject record, string key)
        => record[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : string.Empty;

    public static double Number(JsonObject record, string key, double fallback)
        => record[key] is JsonValue v && Number(v) is { } d ? d : fallback;

    public static bool Flag(JsonObject record, string key, bool fallback)
        => record[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    public static JsonArray Children(JsonObject entry)
        => entry[ChildrenKey] as JsonArray ?? new JsonArray();

    public static JsonArray Entries(JsonObject menu)
        => menu[EntriesKey] as JsonArray ?? new JsonArray();

    /// <summary>Sets a field, dropping it once it is back at the base's value — an edited record keeps only what differs from the base.</summary>
    public static void SetField(JsonObject row, string key, JsonNode value)
    {
        // A null value, or a value equal to the field's default, removes the key. Keys with no
        // entry in Defaults are always written.
        if (value is null || (Defaults.TryGetValue(key, out var d) && Same(value, d))) row.Remove(key);
        else row[key] = value;
    }

    /// <summary>A row's own fields — what a patch carries and a branch copy keeps; <see cref="ChildrenKey"/> and the patch's own keys belong to placement.</summary>
    public static JsonObject OwnFields(JsonObject entry)
    {
        var own = new JsonObject();
        foreach (var (key, value) in entry)
            if (key != ChildrenKey && Array.IndexOf(PatchKeys, key) < 0) own[key] = value?.DeepClone();
        return own;
    }

    public static JsonObject? RowAt(JsonArray entries, IReadOnlyList<int> path)
        => Locate(entries, path) is var (list, i) ? list[i] as JsonObject : null;

    private static (JsonArray List, int Index)? Locate(JsonArray entries, IReadOnlyList<int> path)
    {
        // An empty path names no row. Every step before the last must be an object that carries a
        // children array.
        if (path.Count == 0) return null;
        var list = entries;
        for (int d = 0; d < path.Count - 1; d++)
        {
            if (path[d] < 0 || path[d] >= list.Count || list[path[d]] is not JsonObject folder
                || folder[ChildrenKey] is not JsonArray children) return null;
            list = children;
        }
        int at = path[^1];
        return at < 0 || at >= list.Count ? null : (list, at);
    }

    private static JsonObject? ParentOf(JsonArray entries, IReadOnlyList<int> path)
        => path.Count < 2 ? null : RowAt(entries, path.Take(path.Count - 1).ToArray());

    public static int[]? Move(JsonArray entries, IReadOnlyList<int> path, int direction)
    {
        if (Locate(entries, path) is not var (list, at)) return null;
        // Only the sign of direction counts, so a move is always one step; with zero or a step off
        // either end, the list is left untouched.
        int to = at + Math.Sign(direction);
        if (direction == 0 || to < 0 || to >= list.Count) return null;
        var node = list[at];
        list.RemoveAt(at);
        list.Insert(to, node);
        var moved = path.ToArray();
        moved[^1] = to;
        return moved;
    }

    public static int[]? Nest(JsonArray entries, IReadOnlyList<int> path)
    {
        if (Locate(entries, path) is not var (list, at)) return null;
        // The row goes to the end of its previous sibling's children. That sibling keeps index
        // at-1 after the removal, so [3] becomes [2, k].
        if (at == 0 || list[at - 1] is not JsonObject folder) return null;
        var node = list[at];
        list.RemoveAt(at);
        if (folder[ChildrenKey] is not JsonArray children)
        {
            children = new JsonArray();
            folder[ChildrenKey] = children;
        }
        children.Add(node);
        var moved = path.ToArray();
        moved[^1] = at - 1;
        return moved.Append(children.Count - 1).ToArray();
    }

    public static int[]? Promote(JsonArray entries, IReadOnlyList<int> path)
    {
        if (path.Count < 2) return null;
        // The parent is found before the removal. The outer list is a different array, so the
        // index `under` still holds afterwards.
        if (Locate(entries, path) is not var (list, at) || ParentOf(entries, path) is not { } folder
            || Locate(entries, path.Take(path.Count - 1).ToArray()) is not var (above, under)) return null;
        var node = list[at];
        list.RemoveAt(at);
        // An emptied folder loses its children key rather than keeping an empty array.
        if (list.Count == 0) folder.Remove(ChildrenKey);
        above.Insert(under + 1, node);
        var moved = path.Take(path.Count - 1).ToArray();
        // The row lands right after its former folder, so [1,4] becomes [2].
        moved[^1] = under + 1;
        return moved;
    }

    /// <summary>Adds a row at a path's place, or into the folder at that path when <paramref name="child"/>; with no path it lands at the top.</summary>
    public static int[] Add(JsonArray entries, IReadOnlyList<int>? path, JsonObject row, bool child)
    {
        // A missing or unresolvable path appends the row at the top level instead of failing.
        if (path is null || Locate(entries, path) is not var (list, at))
        {
            entries.Add(row);
            return [entries.Count - 1];
        }
        // A row that is not an object falls through to a sibling insert, even when child is set.
        if (child && list[at] is JsonObject folder)
        {
            if (folder[ChildrenKey] is not JsonArray children)
            {
                children = new JsonArray();
                folder[ChildrenKey] = children;
            }
            children.Add(row);
            return path.Append(children.Count - 1).ToArray();
        }
        list.Insert(at + 1, row);
        var landed = path.ToArray();
        landed[^1] = at + 1;
        return landed;
    }

    public static bool Remove(JsonArray entries, IReadOnlyList<int> path)
    {
        if (Locate(entries, path) is not var (list, at)) return false;
        list.RemoveAt(at);
        // The path's parent prefix is unaffected by the removal, so ParentOf still finds the
        // folder.
        if (list.Count == 0 && ParentOf(entries, path) is { } folder) folder.Remove(ChildrenKey);
        return true;
    }

    public static bool NameTaken(JsonArray entries, string name, JsonObject? except = null)
    {
        foreach (var node in entries)
            if (node is JsonObject entry)
            {
                // The excepted row is skipped together with its whole subtree, so a rename does
                // not collide with the row itself.
                if (!ReferenceEquals(entry, except) && (Name(entry) == name || NameTaken(Children(entry), name, except))) return true;
            }
        return false;
    }

    /// <summary>The menus whose records differ, sorted by name — a menu that came back to its base is not a change.</summary>
    public static List<string> Changed(IReadOnlyDictionary<string, JsonObject> loaded, IReadOnlyDictionary<string, JsonObject> edited)
    {
        var changed = new List<string>();
        // Menus present only in the loaded set are not reported.
        foreach (var (name, menu) in edited)
            if (!loaded.TryGetValue(name, out var before) || !Same(before, menu)) changed.Add(name);
        changed.Sort(StringComparer.Ordinal);
        return changed;
    }

    /// <summary>The source text with each changed menu replacing its record; every menu it does not name, and the rest of the source, is untouched.</summary>
    public static string ApplyMenus(string? existing, IReadOnlyDictionary<string, JsonObject> menus)
    {
        var root = Engine_HudLayoutEdit.ParseObject(existing);
        // A missing or non-object menus value is replaced by an empty object.
        if (root["menus"] is not JsonObject all) root["menus"] = all = [];
        foreach (var (name, menu) in menus) all[name] = menu.DeepClone();
        return root.ToJsonString(Engine_HudLayoutEdit.Indented) + "\n";
    }

    /// <summary>The patch a mod authored as a flat menu replaces becomes: only what differs, its rows as edit instructions. Null when nothing differs.</summary>
    public static JsonObject? Patch(JsonObject baseMenu, JsonObject edited)
    {
        // Count==1 below means only this marker is present, so no header field changed.
        var patch = new JsonObject { ["patch"] = true };
        foreach (string field in MenuFields)
            if (Text(baseMenu, field) != Text(edited, field)) patch[field] = Text(edited, field);
        var entries = Diff(Entries(baseMenu), Entries(edited));
        if (entries.Count == 0 && patch.Count == 1) return null;
        patch[EntriesKey] = entries;
        return patch;
    }

    public static JsonArray Diff(JsonArray baseEntries, JsonArray edited)
    {
        var before = new Dictionary<string, Placed>(StringComparer.Ordinal);
        Index(baseEntries, string.Empty, before);

        var stays = new HashSet<string>(StringComparer.Ordinal);
        Stays(edited, string.Empty, baseEntries, before, stays);

        var ops = new JsonArray();
        // Every removal is emitted before any add or rewrite in the op list.
        Removals(baseEntries, string.Empty, stays, ops);
        Walk(edited, string.Empty, before, stays, ops);
        return ops;
    }

    /// <summary>A row's identity within its folder — its name, widened by its when rule so two states of one row are two rows.</summary>
    public static string Key(JsonObject entry)
    {
        string name = Name(entry);
        string when = Text(entry, "when");
        // A row without a name has an empty key even when it has a when rule, and the diff skips
        // it. Name "quit" with when "host" gives "quit\x01host".
        return name.Length == 0 || when.Length == 0 ? name : name + KeySeparator + when;
    }

    private static string Id(string parent, JsonObject entry)
    {
        string key = Key(entry);
        // The id is the chain of keys from the top, so one name under two folders gives two ids.
        return key is { Length: > 0 } ? parent.Length == 0 ? key : parent + PathSeparator + key : string.Empty;
    }

    private static string NameOf(string id)
    {
        // The last segment, stripped of its when part: "a\x02b\x01x" gives "b".
        string tail = id[(id.LastIndexOf(PathSeparator) + 1)..];
        int cut = tail.IndexOf(KeySeparator);
        return cut < 0 ? tail : tail[..cut];
    }

    private static void Index(JsonArray list, string parent, Dictionary<string, Placed> into)
    {
        foreach (var node in list)
        {
            if (node is not JsonObject entry) continue;
            string id = Id(parent, entry);
            if (id is not { Length: > 0 }) continue;
            // When ids repeat, the first placement is kept.
            into.TryAdd(id, new Placed(parent, entry));
            Index(Children(entry), id, into);
        }
    }

    /// <summary>
    /// The edited placements that keep no added work, each standing after a longest run of the placements that stayed in the base — a longest
    /// increasing subsequence, asked once per folder.
    /// </summary>
    private static void Stays(JsonArray list, string parent, JsonArray baseList, Dictionary<string, Placed> before, HashSet<string> stays)
    {
        var sequence = BaseSiblings(parent, baseList, before).OfType<JsonObject>().Select(e => Id(parent, e)).ToList();

        var held = new List<string>();
        var heldAt = new List<int>();
        foreach (var node in list)
        {
            if (node is not JsonObject entry) continue;
            string id = Id(parent, entry);
            // Ids include the parent chain, so a held id is always among the base siblings of this
            // folder.
            if (id is not { Length: > 0 } || !before.ContainsKey(id)) continue;
            held.Add(id);
            heldAt.Add(sequence.IndexOf(id));
        }
        // Rows outside the run count as moved; they are removed and then added back at their new
        // place.
        foreach (int index in LongestIncreasing(heldAt)) stays.Add(held[index]);

        // The recursion also enters added rows, which hold nothing because their ids are not in
        // the base.
        foreach (var node in list)
            if (node is JsonObject entry && Id(parent, entry) is { Length: > 0 } nested) Stays(Children(entry), nested, baseList, before, stays);
    }

    private static JsonArray BaseSiblings(string parent, JsonArray baseList, Dictionary<string, Placed> before)
        => parent.Length == 0 ? baseList : before.TryGetValue(parent, out var placed) ? Children(placed.Entry) : new JsonArray();

    /// <summary>The positions that form a longest strictly increasing run, in order of the run they belong to.</summary>
    private static List<int> LongestIncreasing(List<int> values)
    {
        // The search is quadratic and strict, and among runs of equal length the first one found
        // wins. [2,0,1,3] gives positions [1,2,3]; an empty input gives an empty run.
        int n = values.Count;
        var length = new int[n];
        var previous = new int[n];
        int end = -1;
        for (int i = 0; i < n; i++)
        {
            length[i] = 1;
            previous[i] = -1;
            for (int j = 0; j < i; j++)
                if (values[j] < values[i] && length[j] + 1 > length[i])
                {
                    length[i] = length[j] + 1;
                    previous[i] = j;
                }
            if (end < 0 || length[i] > length[end]) end = i;
        }
        var run = new List<int>();
        for (int i = end; i >= 0; i = previous[i]) run.Add(i);
        run.Reverse();
        return run;
    }

    private static void Removals(JsonArray list, string parent, HashSet<string> stays, JsonArray ops)
    {
        foreach (var node in list)
        {
            if (node is not JsonObject entry) continue;
            string id = Id(parent, entry);
            if (id is not { Length: > 0 }) continue;
            // A removed row takes its branch with it, so its children get no ops of their own.
            if (!stays.Contains(id))
            {
                var op = new JsonObject { [NameKey] = Name(entry), ["remove"] = true };
                string when = Text(entry, "when");
                if (when.Length > 0) op["when"] = when;
                // The parent is named by its bare name, without its when rule.
                if (parent.Length > 0) op["parent"] = NameOf(parent);
                ops.Add(op);
            }
            else Removals(Children(entry), id, stays, ops);
        }
    }

    private static void Walk(JsonArray list, string parent, Dictionary<string, Placed> before, HashSet<string> stays, JsonArray ops)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] is not JsonObject entry) continue;
            string id = Id(parent, entry);
            if (id is not { Length: > 0 }) continue;
            if (stays.Contains(id))
            {
                // A rewrite carries the whole branch, so its children are not walked.
                if (!Same(OwnFields(before[id].Entry), OwnFields(entry))) ops.Add(Whole(entry, parent));   // its own fields changed: rewrite it, children kept
                else Walk(Children(entry), id, before, stays, ops);
                continue;
            }
            var add = Whole(entry, parent);
            string? previous = PreviousName(list, i);
            // The anchor is the nearest named row before this one, which may itself be an earlier
            // add; Walk emits such adds first. Failing that, the next row that stayed is used. A
            // row with neither anchor gets no placement key.
            if (previous is not null) add["after"] = previous;
            else if (NextStanding(list, i, parent, stays) is { } following) add["before"] = following;
            ops.Add(add);
        }
    }

    /// <summary>The whole of a branch an add names, its folder reached across the layer boundary by name.</summary>
    private static JsonObject Whole(JsonObject entry, string parent)
    {
        var branch = StripPlacing(entry);
        if (parent.Length > 0) branch["parent"] = NameOf(parent);
        return branch;
    }

    /// <summary>A branch copy holding only what the applier keeps — placement keys drop, children recurse.</summary>
    private static JsonObject StripPlacing(JsonObject entry)
    {
        var copy = OwnFields(entry);
        if (entry[ChildrenKey] is JsonArray nested)
        {
            var children = new JsonArray();
            foreach (var node in nested) children.Add(node is JsonObject child ? StripPlacing(child) : node?.DeepClone());
            copy[ChildrenKey] = children;
        }
        return copy;
    }

    /// <summary>The name of the nearest named row before the one at <paramref name="at"/> in the same folder.</summary>
    private static string? PreviousName(JsonArray list, int at)
    {
        for (int i = at - 1; i >= 0; i--)
            if (list[i] is JsonObject entry && Name(entry) is { Length: > 0 } name) return name;
        return null;
    }

    private static string? NextStanding(JsonArray list, int at, string parent, HashSet<string> stays)
    {
        for (int i = at + 1; i < list.Count; i++)
            if (list[i] is JsonObject entry && Id(parent, entry) is { Length: > 0 } id && stays.Contains(id)) return Name(entry);
        return null;
    }

    public enum CommandKind { None, Opens, Lua, Other }

    public static CommandKind KindOf(string? command)
        => string.IsNullOrEmpty(command) ? CommandKind.None
            : command.StartsWith("Opens:", StringComparison.Ordinal) ? CommandKind.Opens
            : command.StartsWith("Mod:lua:", StringComparison.Ordinal) ? CommandKind.Lua
            : CommandKind.Other;

    /// <summary>
    /// Why a command will not be delivered as typed, or empty when it parses cleanly.
    ///
    /// The runtime parses at the moment of activation and rejects what it cannot
    /// read; a designer's string that misses the form silently does nothing, so
    /// this parses the same way and says what is wrong.
    /// </summary>
    public static string Check(string? command)
    {
        switch (KindOf(command))
        {
            case CommandKind.Opens:
                return Engine_UiModMenuCommand.Parse(command!).Verb == Engine_UiModMenuVerb.Opens
                    ? string.Empty
                    : "Opens: names no menu";
            case CommandKind.Lua:
                if (Engine_UiModMenuCommand.Parse(command!).Verb == Engine_UiModMenuVerb.Lua) return string.Empty;
                // Only the part before the first ':' after the prefix is reported, so "Mod:lua:
                // :x" names no function.
                string rest = command!["Mod:lua:".Length..];
                int cut = rest.IndexOf(':');
                string name = (cut < 0 ? rest : rest[..cut]).Trim();
                return name.Length == 0
                    ? "Mod:lua: names no function"
                    : $"'{name}' is not a Lua function name — identifiers joined by dots (my_mod.on_row)";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// The enabled list a trial switches to: the given text in place of the mod in test,
    /// or appended when it was not in the list.
    /// </summary>
    public static List<(string Mod, string Text)> Substitute(IEnumerable<(string Mod, string Text)> enabled, string mod, string text)
    {
        var entries = new List<(string Mod, string Text)>();
        bool replaced = false;
        foreach (var (m, t) in enabled)
        {
            // Matching ignores case, and the list keeps its own spelling of the name. Every
            // matching entry is replaced.
            if (string.Equals(m, mod, StringComparison.OrdinalIgnoreCase))
            {
                // An empty text drops the mod from the list.
                if (!string.IsNullOrEmpty(text)) entries.Add((m, text));
                replaced = true;
            }
            else entries.Add((m, t));
        }
        // Order is kept and an unmatched mod goes last. It is added only with non-empty text and a
        // non-empty name.
        if (!replaced && !string.IsNullOrEmpty(text) && mod.Length > 0) entries.Add((mod, text));
        return entries;
    }

    /// <summary>The keys a patch entry may carry — placement and the action. Every other key names a row field.</summary>
    public static readonly string[] PatchKeys = ["patch", "after", "before", "parent", "remove"];

    /// <summary>The menu header keys a patch may replace.</summary>
    public static readonly string[] MenuFields = ["highlight", "title", "source", "rowCommand"];

    /// <summary>
    /// SetField drops a field once it is set back to one of these values.
    /// </summary>
    private static readonly Dictionary<string, JsonNode?> Defaults = new(StringComparer.Ordinal)
    {
        ["command"] = JsonValue.Create(string.Empty),
        ["opens"] = JsonValue.Create(string.Empty),
        ["source"] = JsonValue.Create(string.Empty),
        ["icon"] = JsonValue.Create(string.Empty),
        ["eventType"] = JsonValue.Create(0),
        ["rating"] = JsonValue.Create(11),
        ["hostOnly"] = JsonValue.Create(false),
        ["drop"] = JsonValue.Create(false),
        ["counted"] = JsonValue.Create(true),
    };

    private sealed record Placed(string Parent, JsonObject Entry);
}
