using System;
using System.Collections.Generic;

namespace Peldelix.Ui;

/// <summary>
/// One expandable tree for the action menus. No Godot, no I/O.
///
/// Rows have an IsOpen flag, and an open row's available children follow it in the visible list.
/// Visible is recomputed only when dirty; code that changes the tree calls DirtyLayout.
/// </summary>
public sealed class Engine_UiExpandableMenu
{
    public const string RootName = "Root";
    public const int NumVisible = 10;
    public const int HighlightSlot = 4;
    public const int EmptyRatingSlide = 11;
    public const Engine_UiMenuConstants.Emphasis NoEmphasis = Engine_UiMenuConstants.Emphasis.None;

    private Item _root = new() { Name = RootName, IsOpen = true };
    /// <summary>Visible-relative, 1-based; <see cref="Highlighted"/> is null while this is out of range.</summary>
    public int CurrentHighlightIdx { get; private set; } = 1;
    /// <summary>The first visible slot; reset to 1 when the menu is cleared.</summary>
    public int VisibleStartIdx { get; private set; } = 1;
    public Item MenuRoot => _root;

    private readonly List<Item> _visible = new();
    private bool _dirty = true;
    /// <summary>All visible rows, depth-first. Recomputed when dirty.</summary>
    public IReadOnlyList<Item> Visible { get { if (_dirty) Recompute(); return _visible; } }
    /// <summary>The highlighted row, or null if nothing's visible.</summary>
    public Item Highlighted => CurrentHighlightIdx is >= 1 && CurrentHighlightIdx <= Visible.Count ? Visible[CurrentHighlightIdx - 1] : null;
    public void DirtyLayout() => _dirty = true;
    /// <summary>
    /// On menus that know their own children, marks every submenu row without children as
    /// automatically ghosted while automatic ghosting is on.
    /// </summary>
    public void UpdateAllGhosting()
    {
        if (!KnowsItsOwnChildren)
        {
            return;
        }

        // This local function shadows the private Recompute; calls inside it recurse here, not
        // into the layout pass.
        void Recompute(Item parent)
        {
            foreach (var child in parent.Children)
            {
                // A submenu row (event 301) with nothing under it has nothing to offer.
                child.AutoGhosted = child.EventType == 301 && child.Children.Count == 0 && AutomaticGhostingOnSubmenus;
                Recompute(child);
            }
        }
        Recompute(MenuRoot);
    }
    /// <summary>Empty the tree: no entries, just the root, cursor back at the top.</summary>
    public void Clear()
    {
        KnowsItsOwnChildren = false;
        MenuRoot.Children.Clear();
        CurrentHighlightIdx = 1;
        VisibleStartIdx = 1;
        NumberOfItems = 0;
        _spawned.Clear();
        _dirty = true;
    }
    /// <summary>Every row added on this level since the last clear or push.</summary>
    public int NumberOfItems { get; private set; }
    public bool UpDownInputDisabled { get; private set; }
    /// <summary>Disables scrolling on this menu.</summary>
    public void SetDisabled(bool disabled) => UpDownInputDisabled = disabled;
    /// <summary>While set, <see cref="Select"/> refuses to act.</summary>
    public bool Animating { get; set; }
    public IReadOnlyList<Item> SpawnedItems => _spawned;
    /// <summary>
    /// -1 when the tree is empty.
    /// </summary>
    public int GetLastItemIndex() => NumberOfItems - 1;
    /// <summary>
    /// Saves the tree, highlight, spawned rows and item count, then starts an empty tree. One level
    /// deep: a second push overwrites the first.
    /// </summary>
    public void PushMenuState()
    {
        // The spawned list is copied because it is cleared next. VisibleStartIdx is not saved.
        _backup = new Backup(MenuRoot, CurrentHighlightIdx, new List<Item>(_spawned), NumberOfItems);
        _root = new Item { Name = RootName, IsOpen = true };
        NumberOfItems = 0;
        _spawned.Clear();
        CurrentHighlightIdx = 1;
        _dirty = true;
    }

    public bool PopMenuState()
    {
        var backup = _backup;
        if (backup is null)
        {
            return false;
        }

        _root = backup.Root;
        CurrentHighlightIdx = backup.Highlight;
        NumberOfItems = backup.Items;
        _spawned.Clear();
        _spawned.AddRange(backup.Spawned);
        // One pop per push; a second pop returns false.
        _backup = null;
        _dirty = true;
        return true;
    }

    public void UpdateAfterSpawning()
    {
        _dirty = true;
        // Runs the layout pass now, so the cursor is clamped before the next read.
        Recompute();
    }
    /// <summary>Writes the root row's stated label.</summary>
    public void SetRootTitle(string title) => MenuRoot.StatedLabel = title;
    private readonly List<Item> _spawned = new();
    private Backup _backup;

    /// <summary>
    /// Add a row as the last child of its parent (default: the top level) and return it.
    /// </summary>
    public Item Add(string name, Item parent = null)
    {
        var item = new Item { Name = name, Parent = parent ?? MenuRoot };
        item.Parent.Children.Add(item);
        _spawned.Add(item);
        NumberOfItems++;
        _dirty = true;
        return item;
    }

    /// <summary>Recursive, so a row's whole subtree leaves the spawned list too.</summary>
    internal void Forget(Item item)
    {
        _spawned.Remove(item);
        // Children are forgotten before the list is cleared. The item stays under its parent, and
        // NumberOfItems is unchanged.
        foreach (var child in item.Children)
        {
            Forget(child);
        }
        item.Children.Clear();
        _dirty = true;
    }

    /// <summary>Remove the first row anywhere in the tree with this name.</summary>
    public bool Remove(string name)
    {
        var child = Find(name);
        // Null when no row has this name. Walk never yields the root, so the root is never
        // removed.
        if (child?.Parent is not { } parent)
        {
            return false;
        }
        parent.Children.Remove(child);
        _spawned.Remove(child);
        _dirty = true;
        return true;
    }

    public bool KnowsItsOwnChildren { get; private set; }
    public bool AutomaticGhostingOnSubmenus { get; private set; } = true;

    public void TurnOffAutomaticGhostingOnSubmenus() => AutomaticGhostingOnSubmenus = false;

    /// <summary>
    /// A shorthand of Add for spawned buttons. Empty text tags and icon textures keep the row's
    /// defaults. parentName is null/empty or "Root" at the top level, else a row's Name.
    /// </summary>
    public Item SpawnButton(string name, string textTag, string iconTexture, int eventType, int idLow, int idHigh, int ratingSlide, string parentName)
    {
        // An unknown parent name makes Find return null, so the row goes to the top level.
        Item parent = string.IsNullOrEmpty(parentName) || string.Equals(parentName, RootName, StringComparison.Ordinal) ? null : Find(parentName);
        // Turns on UpdateAllGhosting for this tree until the next Clear.
        KnowsItsOwnChildren = true;
        var row = Add(name, parent);
        // Throws on a null tag or texture; only empty strings keep the defaults.
        if (textTag.Length != 0) { row.TextTag = textTag; }
        if (iconTexture.Length != 0) { row.IconTexture = iconTexture; }
        row.EventType = eventType;
        row.IdLow = idLow;
        row.IdHigh = idHigh;
        row.RatingSlide = ratingSlide;
        row.Committable = true;
        return row;
    }
    /// <summary>First row anywhere in the tree with this name, depth-first.</summary>
    public Item Find(string name)
    {
        // Ordinal, case-sensitive match; with duplicate names the first depth-first wins. The root
        // is not searched, which is why SpawnButton treats "Root" itself.
        foreach (var item in Walk(MenuRoot))
        {
            if (string.Equals(item.Name, name, StringComparison.Ordinal))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>1-based slot of an item in the visible list, 0 when it isn't visible.</summary>
    public int VisibleIndexOf(Item item)
    {
        for (var i = 0; i < Visible.Count; i++)
        {
            if (ReferenceEquals(Visible[i], item))
            {
                return i + 1;
            }
        }
        return 0;
    }
    /// <summary>
    /// Move the highlight by one row if there's anything there. False at an edge or while scrolling
    /// is disabled.
    /// </summary>
    public bool ScrollUp()
    {
        if (!UpDownInputDisabled && CurrentHighlightIdx > 1)
        {
            CurrentHighlightIdx--;
            return true;
        }
        return false;
    }

    public bool ScrollDown()
    {
        // Reading Visible may run a layout pass first; ScrollUp needs no count.
        if (!UpDownInputDisabled && CurrentHighlightIdx < Visible.Count)
        {
            CurrentHighlightIdx++;
            return true;
        }
        return false;
    }

    /// <summary>Promote a visible row to highlight (1-based); clamped.</summary>
    public void Highlight(int index) => CurrentHighlightIdx = Visible.Count == 0 ? 1 : Math.Clamp(index, 1, Visible.Count);

    /// <summary>
    /// Expands or collapses the highlighted row if it has children. Returns the event data of what
    /// activated, or null while animating or when the highlight is empty or ghosted.
    /// </summary>
    public Fired? Select()
    {
        if (Animating)
        {
            return null;
        }
        var row = Highlighted;
        if (row is null || row.IsGhosted)
        {
            return null;
        }
        // Built before the toggle, so a row that opens or closes still reports its event.
        var fired = new Fired(row.Name, row.EventType, row.IdLow, row.IdHigh);
        if (row.Children.Count > 0)
        {
            row.IsOpen = !row.IsOpen;
            _dirty = true;
            if (row.IsOpen)
            {
                if (Engine_UiMenuFormatter.AutoCollapse(this, row) is { } collapsed)
                {
                    CollapseAndHighlight(collapsed);
                }
                else
                {
                    // On expand, the highlight moves down one row onto the first child.
                    CurrentHighlightIdx++;
                }
            }
        }
        return fired;
    }

    /// <summary>
    /// Collapse a row and shift the highlight to account for its hidden children, then move it down one.
    /// </summary>
    public void CollapseAndHighlight(Item row)
    {
        // Taken before IsOpen is cleared, while the children still sit in the visible list after
        // the row.
        var rowIndex = VisibleIndexOf(row);
        var children = row.Children.Count;
        row.IsOpen = false;
        _dirty = true;
        if (rowIndex >= 1 && rowIndex < CurrentHighlightIdx)
        {
            // Shifts by the direct child count only. With the row at 2, 3 children and the cursor
            // at 7, the cursor becomes 4, then 5 after the step below.
            CurrentHighlightIdx -= children;
        }
        CurrentHighlightIdx++;
    }

    /// <summary>Close the highlighted row's parent submenu, if it has one, and highlight the parent.</summary>
    public bool CloseParent()
    {
        var row = Highlighted;
        if (row?.Parent is null || ReferenceEquals(row.Parent, MenuRoot))
        {
            return false;
        }
        // This index stays valid after the collapse, because only rows after the parent leave the
        // visible list.
        var parentIndex = VisibleIndexOf(row.Parent);
        if (parentIndex < 1)
        {
            return false;
        }
        row.Parent.IsOpen = false;
        _dirty = true;
        Highlight(parentIndex);
        return true;
    }

    /// <summary>
    /// The first and last visible rows shown (1-based inclusive; (1, 0) when nothing is visible).
    /// </summary>
    public (int First, int Last) Window() => Window(CurrentHighlightIdx, Visible.Count);
    public static (int First, int Last) Window(int highlight, int total)
    {
        if (total <= 0)
        {
            return (1, 0);
        }
        var lo = Math.Max(highlight - 2, 1);                    // at most 2 rows above the cursor
        // Rows left from lo to the end, so the window never runs past the last row.
        var loose = total - lo + 1;
        // Worked numbers: with 20 rows, cursor 1 gives (1, 8), cursor 5 gives (3, 12), cursor 19
        // gives (17, 20); 10 rows show only once the cursor has 2 rows above it.
        var wanted = NumVisible - (2 - (highlight - lo));       // fewer once the cursor is near the top
        var span = Math.Min(loose, wanted);
        return (lo, lo + span - 1);
    }

    private void Recompute()
    {
        _visible.Clear();
        Collect(MenuRoot);
        _dirty = false;
        // Keep the cursor on a row that exists.
        if (_visible.Count == 0) { CurrentHighlightIdx = 1; return; }
        // Clamps after rows vanish, e.g. a collapse below the cursor.
        if (CurrentHighlightIdx > _visible.Count) { CurrentHighlightIdx = _visible.Count; }
        if (CurrentHighlightIdx < 1) { CurrentHighlightIdx = 1; }
    }

    private void Collect(Item parent)
    {
        foreach (var child in parent.Children)
        {
            // An unavailable row hides its whole subtree, even when open.
            if (!child.Available)
            {
                continue;
            }
            _visible.Add(child);
            if (child.IsOpen)
            {
                Collect(child);
            }
        }
    }

    private static IEnumerable<Item> Walk(Item from)
    {
        foreach (var child in from.Children)
        {
            yield return child;
            foreach (var c in Walk(child))
            {
                yield return c;
            }
        }
    }

    /// <summary>Console/log dump: visible count, cursor, window bounds, then each visible row at its slot.</summary>
    public string Describe()
    {
        var rows = new List<string>();
        for (var i = 0; i < Visible.Count; i++)
        {
            var item = Visible[i];
            var tag = item.StatedLabel ?? item.TextTag;
            // "*" marks the cursor slot; an empty label prints as <EMPTY>.
            rows.Add($"{i + 1}{(i + 1 == CurrentHighlightIdx ? "*" : string.Empty)}={(tag.Length == 0 ? "<EMPTY>" : tag)}{(item.Ghosted ? " ghosted" : string.Empty)}{(item.Children.Count == 0 ? string.Empty : item.IsOpen ? " open" : " closed")}");
        }
        var (first, last) = Window();
        return $"{Visible.Count} visible, cursor {CurrentHighlightIdx}, window {first}..{last}{(rows.Count == 0 ? string.Empty : ": " + string.Join(", ", rows))}";
    }


    /// <summary>One menu row.</summary>
    public sealed class Item
    {
        public string Name = "_no name_";
        /// <summary>The text tag this row's text is generated from.</summary>
        public string TextTag = "_no tag_";
        /// <summary>A label written directly, shown instead of the text tag when set.</summary>
        public string StatedLabel;
        public bool? HeadingOverride;
        /// <summary>Top-level rows are headings unless overridden.</summary>
        public bool IsHeading => HeadingOverride ?? (Parent != null && Parent.Parent == null);

        public string IconTexture = "_no texture_";
        public int EventType;
        public int IdLow = -1;
        public int IdHigh;
        public bool Ghosted;                                  // not selectable
        public bool Unviewed;
        public bool Sourced;
        public Engine_UiMenuConstants.Emphasis Emphasis;
        /// <summary>
        /// Setting true always picks SuggestedMenuItem (the button style); any other emphasis reads as true.
        /// </summary>
        public bool Emphasised { get => Emphasis != Engine_UiMenuConstants.Emphasis.None; set => Emphasis = value ? Engine_UiMenuConstants.Emphasis.SuggestedMenuItem : Engine_UiMenuConstants.Emphasis.None; }
        public string Opens;
        public string Command;
        public bool HostOnly, FromMod;
        public bool Committable;
        public bool Counted = true;
        public bool AutoGhosted;                              // set by UpdateAllGhosting
        public int RatingSlide = 11;
        public readonly List<Item> Children = new();
        public bool IsOpen;                                   // submenu expanded: children visible in their place
        public Item Parent;                                   // null for the root
        public string ParentName;
        public int Ordinal = -1;
        public bool Available = true;                         // false rows are left out of the visible list
        public uint Instance;

        public Item()
        {
        }

        public Item(string name, string textTag, string parentName = null)
        {
            Name = name;
            TextTag = textTag;
            ParentName = parentName;
        }

        public bool IsGhosted => Ghosted || AutoGhosted;

        public bool GuestHighlightable => !HostOnly && !FromMod;

        /// <summary>Number of ancestors above this row.</summary>
        public int Depth
        {
            get
            {
                var depth = 0;
                // Top-level rows have depth 1 and the root 0.
                for (var item = this; item?.Parent != null; item = item.Parent)
                {
                    depth++;
                }
                return depth;
            }
        }
    }

    private sealed record Backup(Item Root, int Highlight, List<Item> Spawned, int Items);

    public readonly record struct Fired(string Name, int EventType, int IdLow, int IdHigh);
}
