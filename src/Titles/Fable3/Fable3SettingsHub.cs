/*
 * Supplies the options menu's settings hub as one shared page. Its rows are two fixed entries
 * followed by one per ModSettingsUi page, and each row is paired with a slot key. Count builds the
 * rows only while the list is empty, whereas Read rebuilds them every time. Commit pushes the page
 * that For returns for the row under Fable3HostOptions.Cursor.
 */
using System;
using System.Collections.Generic;
using Peldelix.Mods;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The options menu's mod hub, rebuilt on each read: input and weather
/// first, then one row per mod that declared a settings page.
/// </summary>
public sealed class Fable3SettingsHub : Engine_UiHostOptionsPage
{
    public static Fable3SettingsHub Page { get; } = new();

    readonly List<(string Title, string Slot)> _rows = new();

    void Build()
    {
        _rows.Clear();
        _rows.Add(("Controller and Keyboard", "options:input"));
        _rows.Add(("Dynamic Sky and Weather", "options:weather"));
        foreach (var page in ModSettingsUi.Pages) _rows.Add((page.Title, "options:mod:" + page.Mod));
    }

    public override string Name => "Fable3Settings";
    public override string Title => "Settings";
    public override int Count
    {
        get
        {
            // The two fixed rows keep the list non-empty after the first build, so later Count
            // calls reuse the rows until Read rebuilds them.
            if (_rows.Count == 0) Build();
            return _rows.Count;
        }
    }

    public override string RowTitle(int row)
    {
        // A row outside the list yields an empty title instead of throwing.
        return row < 0 || row >= _rows.Count ? string.Empty : _rows[row].Title;
    }

    public override int Choices(int row) => 1;
    public override string Caption(int row, int index) => string.Empty;

    public override int[] Read()
    {
        Build();
        // Returns one zero per row, matching the single choice each row offers.
        return new int[_rows.Count];
    }

    public override bool Commit(Func<int, int> index)
    {
        int row = Fable3HostOptions.Cursor;
        if (row >= 0 && row < _rows.Count
            && For(_rows[row].Slot) is { } page)
            Fable3HostOptions.Push(page);
        // Returns false in every case, even after a page has been pushed.
        return false;
    }
}
