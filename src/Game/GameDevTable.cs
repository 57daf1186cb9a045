using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace Peldelix.Game;

/// <summary>
/// Sortable, selectable table for the dev window (systems, entities, timers, ECS).
/// Title clicks cycle ascending/descending on that column (numbers numerically,
/// "8.5%" and "12 M" columns too); the clicked row's FIRST cell is its identity and
/// survives refreshes as the selection, reselection firing Picked again.
/// </summary>
public partial class GameDevTable : Tree
{
    public event Action<string[]>? Picked;
    public string? SelectedKey { get; private set; }

    private readonly List<string[]> _rows = new();
    private readonly List<TreeItem> _items = new();
    private TreeItem? _root;
    private int _sortColumn = -1;
    private bool _descending = true; // first click on a fresh column sorts descending

    public GameDevTable(string[] titles, int sortColumn = -1)
    {
        Columns = titles.Length;
        ColumnTitlesVisible = true;
        HideRoot = true;
        SelectMode = SelectModeEnum.Row;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        for (var i = 0; i < titles.Length; i++)
        {
            SetColumnTitle(i, titles[i]);
            SetColumnExpand(i, i == 0); // the identity column soaks up spare width
            SetColumnClipContent(i, true);
            if (i > 0)
            {
                SetColumnCustomMinimumWidth(i, 90);
            }
        }

        _sortColumn = sortColumn;
        ColumnTitleClicked += (column, _) =>
        {
            // Clicking the current column flips direction; a different column starts descending.
            _descending = column != _sortColumn || !_descending;
            _sortColumn = (int)column;
            // Show clears _rows before copying its argument, so it must get a copy, not _rows
            // itself.
            var snapshot = _rows.ToArray();
            Callable.From(() => Show(snapshot)).CallDeferred(); // deferred: clicks fire mid-event-dispatch
        };
        ItemSelected += () =>
        {
            var item = GetSelected();
            if (item is null)
            {
                return;
            }

            // Items are reused in row order, so an item's position is its row index.
            var index = _items.IndexOf(item);
            if (index >= 0 && index < _rows.Count)
            {
                SelectedKey = _rows[index][0];
                Picked?.Invoke(_rows[index]);
            }
        };
    }

    public void SetColumnWidth(int column, int width) => SetColumnCustomMinimumWidth(column, width);

    /// <summary>Replaces the rows, re-sorting: rows reuse their items (values update),
    /// surplus items free -- never a whole-tree rebuild.</summary>
    public void Show(IReadOnlyList<string[]> rows)
    {
        _rows.Clear();
        _rows.AddRange(rows);
        if (_sortColumn >= 0 && _sortColumn < Columns)
        {
            // Every row needs at least column + 1 cells.
            var column = _sortColumn;
            // List.Sort is not stable, so rows with equal keys may swap places between refreshes.
            _rows.Sort((a, b) => {
                var c = Compare(a[column], b[column]);
                return _descending ? -c : c;
            });
        }

        _root ??= CreateItem();
        while (_items.Count < _rows.Count)
        {
            _items.Add(CreateItem(_root));
        }

        while (_items.Count > _rows.Count)
        {
            _items[^1].Free();
            _items.RemoveAt(_items.Count - 1);
        }

        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            var item = _items[i];
            // A shorter row leaves the previous text in its remaining cells.
            for (var c = 0; c < Columns && c < row.Length; c++)
            {
                // Writing only on change avoids touching unchanged cells every refresh.
                if (item.GetText(c) != row[c])
                {
                    item.SetText(c, row[c]);
                }
            }

            // The IsSelected check keeps each refresh from reselecting, and so re-raising Picked,
            // for an already highlighted row.
            if (SelectedKey is not null && row[0] == SelectedKey && !item.IsSelected(0))
            {
                item.Select(0); // carry the highlight across refreshes
            }
        }
    }

    /// <summary>Numbers compare numerically ("8.5", "12 M" skip the suffix)...</summary>
    private static int Compare(string a, string b)
    {
        // Numeric order applies only when both cells parse; a number beside text falls back to the
        // text comparison.
        if (double.TryParse(Trim(a), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
            double.TryParse(Trim(b), NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
        {
            return x.CompareTo(y);
        }

        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); // ...the rest by name

        // Suffixes are dropped, not scaled: "8.5%" becomes 8.5, and "900 K" sorts above "2 M".
        static string Trim(string s) => s.TrimEnd('%', ' ', 'M', 'K', 'B', 's');
    }
}
