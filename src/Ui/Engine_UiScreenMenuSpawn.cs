using System;
using System.Collections.Generic;

namespace Peldelix.Ui;

/// <summary>
/// Turns spawned menu rows into an expandable menu tree and reports whether their live state has
/// arrived yet.
/// </summary>
public static class Engine_UiScreenMenuSpawn
{
    public static List<Row> Rows()
    {
        List<Row> rows = new();
        foreach (Engine_UiModel.MenuRow r in Engine_UiMenuSources.SpawnedRows())
        {
            // Rows are keyed and parented by name, so a nameless row could never be found or given
            // children.
            if (r.Name.Length == 0) continue;
            // Ghosted and Emphasis stay null here, so Unstated reports true for any list built
            // only by this method.
            rows.Add(new Row(r.Name, r.Parent,
                r.Label.Length == 0 ? r.Name : r.Label,
                r.EventType, r.Id, r.Rating, null, null));
        }
        return rows;
    }

    // Rebuild the iced menu from these rows: expose every named menuop, restore
    // expansion (`open`), then replay the event for every committable row.
    public static void Build(Engine_UiExpandableMenu script, IReadOnlyList<Row> rows,
        ICollection<string> open)
    {
        script.Clear();
        // Ordinal keys: names match case-sensitively, and a repeated name replaces the earlier
        // entry as the target for later children.
        Dictionary<string, Engine_UiExpandableMenu.Item> items = new(StringComparer.Ordinal);

        // BGF rows arrive carrying their parent's name rather than spawn order
        // (where the spawn expressed hierarchy through the actor tree). Walk
        // the rows level by level: anything whose parent has been added this
        // pass goes in; the remainder waits a pass. The first pass over a flat
        // screen adds everything, so flat screens behave as before.
        List<Row> pending = new(rows);
        // Placement order, parents before children; the field pass below runs only after every
        // item has its final parent.
        List<(Row Row, Engine_UiExpandableMenu.Item Item)> added = new(rows.Count);
        while (pending.Count != 0)
        {
            List<Row> later = new();
            int placed = 0;
            foreach (Row row in pending)
            {
                Engine_UiExpandableMenu.Item? parent = null;
                // An empty parent and the literal "Root" both mean top level.
                bool root = row.Parent.Length == 0
                    || string.Equals(row.Parent, "Root", StringComparison.Ordinal);
                if (!root && !items.TryGetValue(row.Parent, out parent))
                {
                    later.Add(row);
                    continue;
                }
                Engine_UiExpandableMenu.Item item = script.Add(row.Name, parent);
                items[row.Name] = item;
                added.Add((row, item));
                placed++;
            }
            // Nothing could be placed yet nothing was resolvable either: the
            // remaining rows point at parents that do not exist. Put them at
            // the root rather than looping forever.
            if (placed == 0)
            {
                // Rows whose parents never appear, including rows that name each other as parents,
                // land at the root.
                foreach (Row row in later)
                {
                    Engine_UiExpandableMenu.Item item = script.Add(row.Name, null);
                    items[row.Name] = item;
                    added.Add((row, item));
                }
                break;
            }
            // Every pass before this point placed at least one row, so pending shrinks each pass
            // and the loop ends.
            pending = later;
        }

        foreach ((Row row, Engine_UiExpandableMenu.Item item) in added)
        {
            item.StatedLabel = row.Label;
            item.TextTag = row.Label;
            item.EventType = row.EventType;
            // The 32-bit Id splits into 16-bit halves: 0x00030005 gives IdLow 5 and IdHigh 3.
            item.IdLow = (int)(row.Id & 0xFFFF);
            item.IdHigh = (int)((row.Id >> 16) & 0xFFFF);
            item.RatingSlide = row.Rating;
            item.Committable = true;
            // Until live state arrives, rows show as not ghosted with default emphasis.
            item.Ghosted = row.Ghosted ?? false;
            item.Emphasis = row.Emphasis ?? default;
            // Entries in `open` must be slash-joined paths as PathOf builds them.
            item.IsOpen = open.Contains(PathOf(item));
        }
        // Runs once, after every item's fields are set.
        script.UpdateAfterSpawning();
        script.UpdateAllGhosting();
    }

    /// <summary>
    /// Joins names with "/" but leaves out the outermost ancestor (the one with no parent): C under
    /// B under A gives "B/C".
    /// </summary>
    public static string PathOf(Engine_UiExpandableMenu.Item item)
    {
        string path = item.Name;
        Engine_UiExpandableMenu.Item? p = item.Parent;
        while (p != null && p.Parent != null)
        {
            path = p.Name + "/" + path;
            p = p.Parent;
        }
        return path;
    }

    // True while any spawned row of the expected kinds lacks its live value —
    // gates the dead re-apply poll (spawn-screen-menu arm).
    public static bool Unstated(IReadOnlyList<Row> rows)
    {
        // An empty list counts as stated.
        foreach (Row r in rows)
            if (r.Ghosted == null || r.Emphasis == null)
                return true;
        return false;
    }

    // Live state only: `Ghosted` / `Emphasis` are filled from the running
    // machines (resolve-ui-machine-state) and stay null until they have run, so
    // the menu script keeps its own defaults rather than shipping baked copies.
    public readonly record struct Row(string Name, string Parent, string Label,
        int EventType, uint Id, int Rating, bool? Ghosted,
        Engine_UiMenuConstants.Emphasis? Emphasis);
}
