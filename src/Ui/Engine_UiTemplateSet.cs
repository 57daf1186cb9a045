using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Peldelix.Ui;

/// <summary>
/// One game's screen-definition documents, parsed: screens and menus by id/name, plus
/// which mod owns each piece. Composition is last-wins; a mod replacing another mod's
/// piece is recorded as a conflict.
/// </summary>
public sealed class Engine_UiTemplateSet
{
    /// <summary>
    /// Parsed menu screens by template id. Screen templates are composed as whole records.
    /// </summary>
    public readonly Dictionary<uint, Engine_UiScreenTemplate> Screens = new();

    /// <summary>Parsed menus by name — the template and every variant.</summary>
    public readonly Dictionary<string, Engine_UiMenuTemplate> Menus = new();

    /// <summary>Dialog records composed from the shipped modals file and overrides.</summary>
    public readonly Engine_UiModals Modals = new();

    /// <summary>Row-action entries composed from the game's own table document and overrides.</summary>
    public readonly Engine_UiRowActions RowActions = new();

    /// <summary>The owner of each piece, keyed by piece ("menu:…", "screen:…").</summary>
    public readonly Dictionary<string, string> Owners = new(StringComparer.Ordinal);

    /// <summary>Every piece one mod took over from another.</summary>
    public readonly List<Engine_UiTemplates.ModConflict> Conflicts = new();

    /// <summary>Where warnings go; unset drops them.</summary>
    public Action<string>? Warn { get; set; }

    /// <summary>Where composition reports go: one line per mod-over-mod replacement.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>
    /// Composes one template document (a game's shipped document, a mod's
    /// ui/templates.json or the player's overrides file) onto the set; warnings name
    /// <paramref name="where"/>. Returns how many records it changed. A document that is
    /// not a JSON object is rejected without touching the set.
    /// <paramref name="shipped"/> means the document came from the game's own tree, so
    /// no mod provenance is recorded for its menus.
    /// </summary>
    public int ApplyText(string text, string owner, string where, bool shipped = false)
    {
        // A document that does not parse as an object changes nothing and counts as zero.
        var root = Engine_UiTemplateJson.ParseObject(text);

        if (root is null)
        {
            Warn?.Invoke($"'{where}' is not a JSON object; ignored");
            return 0;
        }

        var changed = 0;

        if (root.TryGetPropertyValue("menus", out var menus) && menus is JsonObject menuObject)
        {
            foreach (var (name, value) in menuObject)
            {
                // A record flagged "patch" is a delta over the standing menu; anything
                // else replaces the whole record of that name.
                if (value is JsonObject api && api.TryGetPropertyValue("patch", out var apiFlag)
                    && Engine_UiTemplateJson.Flag(apiFlag))
                {
                    changed += PatchMenu(name, api, owner, where, shipped);
                    continue;
                }

                // A record that does not parse is skipped and leaves the standing menu in place.
                var parsed = Engine_UiTemplateJson.ParseMenu(name, value);

                if (parsed is null)
                {
                    continue;
                }

                if (!shipped)
                {
                    Menus.TryGetValue(parsed.Name, out var standing);
                    // Example: the standing menu is stock with source "a". A mod record with
                    // source "a" stays stock, and one with source "b" is marked as the mod's. An
                    // empty source is never the mod's.
                    parsed.SourceFromMod = parsed.Source.Length != 0
                        && (standing is null || standing.SourceFromMod || standing.Source != parsed.Source);
                    foreach (var entry in parsed.Entries)
                    {
                        // Top-level entries are matched at any depth, so an entry a mod moved up
                        // from a nested position keeps its stock counterpart.
                        Provenance(entry, standing is null ? null : Standing(standing.Entries, entry, true));
                    }
                }
                NoteOwner("menu:" + name, owner);
                Menus[parsed.Name] = parsed;
                changed++;
            }
        }

        if (root.TryGetPropertyValue("screens", out var screens) && screens is JsonObject screenObject)
        {
            foreach (var (key, value) in screenObject)
            {
                // Screen keys must be unsigned decimal ids. Others are warned about and skipped.
                if (!uint.TryParse(key, out var screenId))
                {
                    Warn?.Invoke($"'{where}': screen '{key}' is not a screen id; ignored");
                    continue;
                }

                // A patching screen merges over the standing record of that id.
                var patch = value is JsonObject apiObject
                    && apiObject.TryGetPropertyValue("patch", out var apiFlag)
                    && Engine_UiTemplateJson.Flag(apiFlag);
                Screens.TryGetValue(screenId, out var standing);
                // Only a patch passes the standing record as the base to merge onto; a whole
                // record replaces it.
                var parsed = Engine_UiTemplateJson.ParseScreen(screenId, value, patch ? standing : null);

                if (parsed is not null)
                {
                    // A patch owns each of its fields; a whole record owns the screen.
                    if (patch && value is JsonObject patchRecord)
                    {
                        foreach (var (field, _) in patchRecord)
                        {
                            if (field != "patch")
                            {
                                NoteOwner("screen:" + key + "/" + field, owner);
                            }
                        }
                    }
                    else
                    {
                        NoteOwner("screen:" + key, owner);
                    }

                    Screens[screenId] = parsed;
                    changed++;
                }
            }
        }

        // Modals and row actions receive the whole document and take their own sections. They run
        // even when there are no menus or screens.
        changed += Modals.ApplyText(text,
            piece => NoteOwner(piece, owner),
            warning => Warn?.Invoke($"'{where}': {warning}"));
        changed += RowActions.ApplyText(text, owner,
            piece => NoteOwner(piece, owner), warning => Warn?.Invoke($"'{where}': {warning}"));

        return changed;
    }

    /// <summary>
    /// Records one piece's owner, reporting a replacement of another mod's piece. An
    /// empty owner (base content) records nothing.
    /// </summary>
    public void NoteOwner(string piece, string owner)
    {
        if (owner.Length == 0)
        {
            return;
        }

        // Owner names compare case-insensitively, so a mod re-applying its own piece is not a
        // conflict.
        if (Owners.TryGetValue(piece, out var previous)
            && !string.Equals(previous, owner, StringComparison.OrdinalIgnoreCase))
        {
            Conflicts.Add(new Engine_UiTemplates.ModConflict(piece, owner, previous));
            Log?.Invoke($"'{piece}': mod '{owner}' replaces mod '{previous}'");
        }

        // The latest owner is kept, so a later conflict names the most recent mod as the loser.
        Owners[piece] = owner;
    }

    /// <summary>
    /// Marks one entry's provenance against its standing counterpart. A record is stock
    /// only when it has a standing counterpart that is itself stock with the same spawn
    /// event type; a source is a mod's when the entry is, or when the standing source
    /// was a mod's or differs.
    /// </summary>
    public static void Provenance(Engine_UiMenuEntry entry, Engine_UiMenuEntry? standing)
    {
        // The null-forgiving standing below holds: when standing is null, FromMod is already true
        // and the check short-circuits.
        entry.FromMod = standing is null || standing.FromMod
            || standing.SpawnEventType != entry.SpawnEventType;
        entry.SourceFromMod = entry.Source.Length != 0
            && (entry.FromMod || standing!.SourceFromMod || standing.Source != entry.Source);

        foreach (var child in entry.Children)
        {
            // Once an entry is a mod's, every descendant is compared against null and so is a
            // mod's too. Children match only among the standing children, not at any depth.
            Provenance(child, entry.FromMod || standing is null
                ? null : Standing(standing.Children, child, false));
        }
    }

    /// <summary>
    /// One name's standing counterpart among siblings: a sibling with the same name and
    /// the same when construct wins, else the first with the same name. With
    /// <paramref name="anyDepth"/>, an unmatched name is looked for in the siblings'
    /// children too.
    /// </summary>
    static Engine_UiMenuEntry? Standing(List<Engine_UiMenuEntry> entries, Engine_UiMenuEntry entry, bool anyDepth)
    {
        Engine_UiMenuEntry? variant = null;

        foreach (var sibling in entries)
        {
            if (sibling.Name == entry.Name)
            {
                // An exact when match returns at once. Otherwise the first same-named sibling is
                // kept as the fallback.
                if (string.Equals(sibling.When, entry.When, StringComparison.Ordinal))
                {
                    return sibling;
                }

                variant ??= sibling;
            }
        }

        if (variant is not null || !anyDepth)
        {
            return variant;
        }

        // Depth-first: the first sibling subtree holding the name wins.
        foreach (var sibling in entries)
        {
            if (Standing(sibling.Children, entry, true) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Merges one per-menu patch record: menu-level fields override, and an entries list
    /// patches by name — a patch replaces the standing row sharing its name, an
    /// unmatched patch inserts at its before/after mark (else appends), and a "remove"
    /// patch drops the matched row. An entry with a "parent" goes under the named entry.
    /// An unmatched remove is ignored.
    /// </summary>
    int PatchMenu(string name, JsonObject record, string owner, string where, bool shipped)
    {
        // A missing menu is not a blocker: the patch starts from an empty one.
        if (!Menus.TryGetValue(name, out var menu))
        {
            // The new menu is stored immediately, so a patch with no entries still leaves a menu
            // under this name.
            menu = new Engine_UiMenuTemplate { Name = name };
            Menus[name] = menu;
        }

        // Menu-level fields layer over what is there, including Source; a changed
        // Source is a mod's unless the document is shipped.
        var standingSource = menu.Source;
        Engine_UiTemplateJson.ApplyMenuFields(menu, record);

        if (!shipped && menu.Source != standingSource)
        {
            menu.SourceFromMod = menu.Source.Length != 0;
        }

        if (!record.TryGetPropertyValue("entries", out var entriesNode)
            || entriesNode is not JsonArray entriesList)
        {
            // Only entry changes are counted; menu-level field changes alone return 0.
            return 0;
        }

        int applied = 0;

        foreach (var patchNode in entriesList)
        {
            if (patchNode is not JsonObject patch)
            {
                continue;
            }

            var entryName = patch.TryGetPropertyValue("name", out var n)
                ? Engine_UiTemplateJson.Text(n) : string.Empty;

            if (entryName.Length == 0)
            {
                continue;
            }

            var parentName = patch.TryGetPropertyValue("parent", out var p)
                ? Engine_UiTemplateJson.Text(p) : string.Empty;
            // The parent is found depth-first at any level, taking the first entry with that name.
            var siblings = parentName.Length == 0
                ? menu.Entries : FindEntry(menu.Entries, parentName)?.Children;

            if (siblings is null)
            {
                Warn?.Invoke($"'{where}': menu '{name}' has no entry '{parentName}' to put '{entryName}' under; ignored");
                continue;
            }

            // Ownership is recorded before the entry is parsed or removed. A remove, or an entry
            // that does not parse, still claims the row.
            NoteOwner("menu:" + name + "/" + entryName, owner);

            // An entry is matched by name and, when the patch gives one, by its when
            // construct.
            var variant = patch.TryGetPropertyValue("when", out var w);
            var when = variant ? Engine_UiTemplateJson.Text(w!) : string.Empty;
            // Without "when", any variant of the name matches. A remove then drops every variant,
            // and a replacement collapses them into one.
            bool Match(Engine_UiMenuEntry e) =>
                e.Name == entryName && (!variant || string.Equals(e.When, when, StringComparison.Ordinal));
            var standingIndex = siblings.FindIndex(Match);

            if (patch.TryGetPropertyValue("remove", out var remove) && Engine_UiTemplateJson.Flag(remove))
            {
                if (standingIndex >= 0)
                {
                    // All matching rows go, not only the first one found.
                    siblings.RemoveAll(Match);
                    applied++;
                }

                continue;
            }

            var parsed = Engine_UiTemplateJson.ParseEntry(patch);

            if (parsed is not null)
            {
                // Provenance against whatever already stands under the same match.
                if (!shipped)
                {
                    Provenance(parsed, standingIndex >= 0 ? siblings[standingIndex] : null);
                }

                if (standingIndex >= 0)
                {
                    siblings[standingIndex] = parsed;

                    // Later siblings matching the same entry are duplicates of the
                    // replaced one.
                    for (var i = siblings.Count - 1; i > standingIndex; i--)
                    {
                        if (Match(siblings[i]))
                        {
                            siblings.RemoveAt(i);
                        }
                    }
                }
                else
                {
                    siblings.Insert(InsertIndex(siblings, patch), parsed);
                }

                applied++;
            }
        }

        return applied;
    }

    /// <summary>
    /// Where an appended (not standing) entry lands: after the row it names with
    /// <c>"after"</c>, else before the row named with <c>"before"</c>, else last.
    /// </summary>
    static int InsertIndex(List<Engine_UiMenuEntry> siblings, JsonObject patch)
    {
        // "after" takes precedence and anchors on the last row with that name. Example: for [A, B,
        // A], after A gives index 3. An unmatched mark falls through to the next rule.
        if (patch.TryGetPropertyValue("after", out var afterNode))
        {
            var name = Engine_UiTemplateJson.Text(afterNode);
            var after = siblings.FindLastIndex(e => e.Name == name);

            if (after >= 0)
            {
                return after + 1;
            }
        }

        if (patch.TryGetPropertyValue("before", out var beforeNode))
        {
            var name = Engine_UiTemplateJson.Text(beforeNode);
            // "before" anchors on the first row with that name.
            var before = siblings.FindIndex(e => e.Name == name);

            if (before >= 0)
            {
                return before;
            }
        }

        return siblings.Count;
    }

    public static Engine_UiMenuEntry? FindEntry(List<Engine_UiMenuEntry> entries, string name)
    {
        foreach (var entry in entries)
        {
            if (entry.Name == name)
            {
                return entry;
            }

            if (FindEntry(entry.Children, name) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// What this composition looks like as one document: menus by name, screens keyed
    /// by id, modals and row actions. <paramref name="full"/> is passed to each screen's
    /// serialiser. Ownership is recorded separately (Owners) and is not a record field.
    /// </summary>
    public JsonObject Snapshot(bool full = true)
    {
        var menus = new JsonObject();

        foreach (var (name, template) in Menus)
        {
            menus[name] = Engine_UiTemplateJson.MenuJson(template);
        }

        var screens = new JsonObject();

        foreach (var (id, template) in Screens)
        {
            // Ids are written with the invariant culture so the keys parse back as screen ids.
            screens[id.ToString(CultureInfo.InvariantCulture)] = Engine_UiTemplateJson.ScreenJson(template, full);
        }

        return new JsonObject
        {
            ["menus"] = menus,
            ["screens"] = screens,
            ["modals"] = JsonNode.Parse(Modals.ToJson()),
            ["rowActions"] = JsonNode.Parse(RowActions.ToJson()),
        };
    }

    public string SnapshotText(bool full = true) => Engine_UiTemplateJson.Write(Snapshot(full));
}
