/*
 * Builds a front-end menu from a tree of static entries plus rows pulled from named sources, and
 * later refreshes those sourced rows. BuildInto clears the menu and spawns each entry whose
 * condition holds, recursing into children. It then spawns the entry's source rows, and finally
 * the template's root-level source rows. Before spawning, Expanded regroups source rows under
 * generated header rows. RefreshSources re-reads every source and either patches the existing
 * sourced items in place when they still line up, or removes and respawns them, reopening items
 * that were open. Entry looks up an entry anywhere in the tree by name.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Ui;

public sealed class Engine_UiMenuTemplate
{
    public string Name = string.Empty;
    public string Highlight = string.Empty;
    public string Title = string.Empty;

    public string Source = string.Empty;

    public bool SourceFromMod;

    public List<Engine_UiMenuEntry> Entries = new();

    public string RowCommand = string.Empty;

    /// <summary>
    /// Depth-first search over every top-level entry and its descendants, comparing names
    /// ordinally; returns the first match or null when no entry has that name.
    /// </summary>
    public Engine_UiMenuEntry Entry(string name)
    {
        foreach (var entry in Entries)
        {
            foreach (var found in Walk(entry))
            {
                if (string.Equals(found.Name, name, StringComparison.Ordinal))
                    return found;
            }
        }

        return null;

        bool Match(Engine_UiMenuEntry item) => string.Equals(item.Name, name, StringComparison.Ordinal);

        // Yields the parent before its descendants, so an ancestor wins over a child with the same
        // name.
        IEnumerable<Engine_UiMenuEntry> Walk(Engine_UiMenuEntry parent)
        {
            if (Match(parent))
                yield return parent;
            foreach (var child in parent.Children)
            {
                foreach (var found in Walk(child))
                    yield return found;
            }
        }
    }

    /// <summary>
    /// Uses |= rather than || so that every entry and the root source are refreshed even after one
    /// reports a change; the result is true if any of them changed.
    /// </summary>
    public bool RefreshSources(Engine_FrontEndMenu menu)
    {
        var changed = false;
        foreach (var entry in Entries)
            changed |= RefreshEntry(menu, entry, RowCommand);
        if (Source.Length > 0)
            changed |= RefreshUnder(menu, menu.Model.MenuRoot, "Root", Source, Name, RowCommand, SourceFromMod);
        return changed;
    }

    /// <summary>
    /// Refreshes children before the entry itself. Entries without a source, or whose name is not
    /// found in the menu, contribute only their children's result. The entry name is passed both as
    /// the parent name and as the source argument, matching how BuildInto spawned the rows.
    /// </summary>
    private static bool RefreshEntry(Engine_FrontEndMenu menu, Engine_UiMenuEntry entry, string rowCommand)
    {
        var changed = false;
        foreach (var child in entry.Children)
            changed |= RefreshEntry(menu, child, rowCommand);
        if (entry.Source.Length == 0)
            return changed;
        var item = menu.Find(entry.Name);
        if (item is null)
            return changed;
        return changed | RefreshUnder(menu, item, entry.Name, entry.Source, entry.Name, rowCommand, entry.SourceFromMod);
    }

    /// <summary>
    /// Either patches the existing sourced items or rebuilds them, returning whether anything in
    /// the menu changed.
    /// </summary>
    private static bool RefreshUnder(Engine_FrontEndMenu menu, Engine_UiExpandableMenu.Item item, string parentName, string source, string argument, string rowCommand, bool placedByMod)
    {
        var rows = Expanded(Engine_UiMenuSources.Rows(source, argument), placedByMod);

        var owned = new List<Engine_UiExpandableMenu.Item>();
        var retained = new List<Engine_UiExpandableMenu.Item>();
        // owned holds the direct sourced children, the ones removed on a rebuild. retained also
        // lists the sourced children of each 301 item right after it, which mirrors the
        // header-then-members order Expanded produces.
        foreach (var child in item.Children)
        {
            if (!child.Sourced)
                continue;
            owned.Add(child);
            retained.Add(child);
            if (child.EventType != 301)
                continue;
            foreach (var grandchild in child.Children)
            {
                if (grandchild.Sourced)
                    retained.Add(grandchild);
            }
        }

        // When the item layout still matches the rows, fields are updated in place so the items
        // and their state survive; touched reports only the fields that actually differed.
        if (SameRows(retained, rows))
        {
            var touched = false;
            for (var i = 0; i < rows.Count; i++)
            {
                // An explicit nonzero Emphasis wins; otherwise Emphasised maps to 1 and its
                // absence to 0. For example, Emphasis 0 with Emphasised true gives 1.
                var emphasis = (Engine_UiMenuConstants.Emphasis)((int)rows[i].Emphasis is not 0
                    ? (int)rows[i].Emphasis
                    : rows[i].Emphasised ? 1 : 0);
                if (retained[i].Emphasis != emphasis)
                {
                    retained[i].Emphasis = emphasis;
                    touched = true;
                }

                if (!string.Equals(retained[i].Name, rows[i].Name, StringComparison.Ordinal))
                {
                    retained[i].Name = rows[i].Name;
                    touched = true;
                }

                if (retained[i].Ghosted != rows[i].Ghosted)
                {
                    retained[i].Ghosted = rows[i].Ghosted;
                    touched = true;
                }
                // FromMod and Instance are copied every time and never count as a change.
                retained[i].FromMod = rows[i].FromMod;
                retained[i].Instance = rows[i].Instance;

                var row = rows[i];
                // Headers skip the command, label and count fields, matching SpawnSourced, which
                // leaves headers without a stated label or fallback command.
                if (row.IsHeader)
                    continue;
                // A row without its own command falls back to the template's RowCommand, or null
                // when that is empty.
                var command = row.Command ?? (rowCommand.Length > 0 ? rowCommand : null);
                if (retained[i].Unviewed == row.Unviewed
                    && retained[i].Counted == row.Counted
                    && retained[i].RatingSlide == row.Rating
                    && string.Equals(retained[i].Command, command, StringComparison.Ordinal)
                    && string.Equals(retained[i].StatedLabel, row.Label, StringComparison.Ordinal))
                    continue;
                retained[i].Unviewed = row.Unviewed;
                retained[i].Counted = row.Counted;
                retained[i].RatingSlide = row.Rating;
                retained[i].Command = command;
                retained[i].StatedLabel = row.Label;
                touched = true;
            }
            return touched;
        }

        // The layout changed, so the sourced items are rebuilt; the names of open items are kept
        // so they can be reopened afterwards.
        var remember = new HashSet<string>(StringComparer.Ordinal);
        foreach (var child in owned)
        {
            if (child.IsOpen && child.Name.Length > 0)
                remember.Add(child.Name);
            // Only direct sourced children are removed; children the template spawned itself stay
            // in place.
            item.Children.Remove(child);
            menu.Model.Forget(child);
        }

        SpawnSourced(menu, rows, parentName, rowCommand);

        // Reopens a respawned item only if it is sourced, has children and had an open item with
        // its name before the rebuild.
        foreach (var child in item.Children)
        {
            if (child.Sourced && child.Children.Count > 0 && remember.Contains(child.Name))
                child.IsOpen = true;
        }
        menu.Model.UpdateAfterSpawning();
        return true;
    }

    /// <summary>
    /// Spawns one button per row. A non-header row with a Group goes under that group's header;
    /// every other row goes under parentName. Id is split into its low and high 16 bits, so Id
    /// 0x00030007 gives 7 and 3. Every spawned item is marked Sourced, which RefreshUnder relies on
    /// to tell these items apart from the template's own.
    /// </summary>
    internal static void SpawnSourced(
        Engine_FrontEndMenu menu,
        IReadOnlyList<Engine_UiMenuSources.Row> rows,
        string parentName,
        string rowCommand = "")
    {
        foreach (var row in rows)
        {
            var parent = row.Group.Length > 0 && !row.IsHeader
                ? row.Group
                : parentName;
            var child = menu.Model.SpawnButton(
                row.Name,
                row.Label,
                row.Icon,
                row.EventType,
                (int)row.Id & 0xffff,
                (int)(row.Id >> 16) & 0xffff,
                row.Rating,
                parent);

            child.StatedLabel = row.IsHeader ? null : row.Label;
            child.Committable = row.Committable;
            child.Sourced = true;
            child.HostOnly = row.HostOnly;
            child.FromMod = row.FromMod;
            child.Ghosted = row.Ghosted;
            child.Emphasis = (Engine_UiMenuConstants.Emphasis)((int)row.Emphasis is not 0
                ? (int)row.Emphasis
                : row.Emphasised ? 1 : 0);
            child.Counted = row.Counted;
            child.Unviewed = row.Unviewed;
            child.Instance = row.Instance;
            child.Command = row.Command ?? (!row.IsHeader && rowCommand.Length > 0 ? rowCommand : null);
        }
    }

    /// <summary>
    /// Gathers rows that share a Group behind a synthesised header, which is placed where the
    /// group's first row appeared; other rows keep their positions. For example, rows A(g), B, C(g)
    /// become header g, A, C, B. The header's label is GroupTag, or the group name when GroupTag is
    /// empty. With placedByMod, every row is marked FromMod.
    /// </summary>
    private static List<Engine_UiMenuSources.Row> Expanded(
        IReadOnlyList<Engine_UiMenuSources.Row> rows,
        bool placedByMod)
    {
        var headers = new Dictionary<string, List<Engine_UiMenuSources.Row>>(StringComparer.Ordinal);
        var blocks = new List<(Engine_UiMenuSources.Row Row, List<Engine_UiMenuSources.Row> Instances)>(rows.Count);
        foreach (var itemRow in rows)
        {
            var row = placedByMod && !itemRow.FromMod ? (itemRow with { FromMod = true }) : itemRow;
            if (row.Group.Length > 0 && !headers.ContainsKey(row.Group))
            {
                var instances = new List<Engine_UiMenuSources.Row>();
                headers[row.Group] = instances;
                blocks.Add((new Engine_UiMenuSources.Row(
                    row.Group,
                    row.GroupTag.Length > 0 ? row.GroupTag : row.Group,
                    string.Empty,
                    301,
                    0,
                    11,
                    false,
                    false,
                    null,
                    row.Group,
                    row.GroupTag,
                    IsHeader: true) { FromMod = row.FromMod }, instances));
            }

            if (row.Group.Length > 0 && !row.IsHeader)
                headers[row.Group].Add(row);
            else
                blocks.Add((row, null));
        }

        // The capacity allows for one added header per group.
        var expanded = new List<Engine_UiMenuSources.Row>(rows.Count + headers.Count);
        foreach (var (row, instances) in blocks)
        {
            expanded.Add(row);
            if (instances is not null)
                expanded.AddRange(instances);
        }
        return expanded;
    }

    /// <summary>
    /// Counts must match. At each position a row matches when the names are equal; when the names
    /// differ, the row still matches if its Id is nonzero, the event types agree and the id read
    /// back from the item equals the row's Id. This lets a renamed row with a stable id be patched
    /// rather than respawned.
    /// </summary>
    private static bool SameRows(
        List<Engine_UiExpandableMenu.Item> current,
        IReadOnlyList<Engine_UiMenuSources.Row> rows)
    {
        if (current.Count != rows.Count)
            return false;
        for (var i = 0; i < rows.Count; i++)
        {
            if (string.Equals(current[i].Name, rows[i].Name, StringComparison.Ordinal))
                continue;
            if (rows[i].Id == 0 || current[i].EventType != rows[i].EventType)
                return false;
            if (!Engine_UiScreenMenu.RowId(current[i], out var id) || id != rows[i].Id)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Builds into a fresh menu whose items are not committable.
    /// </summary>
    public Engine_FrontEndMenu Build(IReadOnlyDictionary<string, bool> facts = null)
    {
        var menu = new Engine_FrontEndMenu();
        BuildInto(menu, false, facts);
        return menu;
    }

    /// <summary>
    /// The order matters: the menu is cleared, entries and their sources are spawned, the root
    /// source follows, and the spawn and ghosting updates run. The title and highlight are applied
    /// last, once the items exist.
    /// </summary>
    public void BuildInto(Engine_FrontEndMenu menu, bool committable, IReadOnlyDictionary<string, bool> facts = null)
    {
        void Spawn(Engine_UiMenuEntry entry, string parent)
        {
            // An entry whose When condition fails is skipped together with all of its children and
            // source rows.
            if (!Engine_UiRowConditions.Holds(entry.When, facts))
                return;
            var item = menu.Model.SpawnButton(
                entry.Name,
                entry.Tag,
                entry.Icon,
                entry.SpawnEventType,
                0,
                0,
                entry.Rating,
                parent);
            item.Command = entry.Command;
            item.Opens = entry.Opens;
            item.HostOnly = entry.HostOnly;
            item.FromMod = entry.FromMod;
            Engine_UiScreenActions.RefreshSettingLabel(item);
            item.Committable = committable;
            foreach (var child in entry.Children)
                Spawn(child, entry.Name);
            // The entry's sourced rows follow its static children. They use the entry name as both
            // parent and source argument, which is the same pair RefreshEntry uses later.
            SpawnSourced(menu, Expanded(Engine_UiMenuSources.Rows(entry.Source, entry.Name), entry.SourceFromMod), entry.Name, RowCommand);
        }

        menu.Clear();
        foreach (var entry in Entries)
            Spawn(entry, "Root");
        SpawnSourced(menu, Expanded(Engine_UiMenuSources.Rows(Source, Name), SourceFromMod), "Root", RowCommand);
        menu.Model.UpdateAfterSpawning();
        menu.Model.UpdateAllGhosting();

        // The title and highlight are applied only when they are non-empty.
        if (Title.Length > 0)
            menu.Model.SetRootTitle(Title);
        if (Highlight.Length > 0)
            menu.Highlight(Highlight);
    }
}
