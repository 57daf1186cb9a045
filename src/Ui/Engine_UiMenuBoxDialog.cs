using System;
using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// A frontend menu box dialog: a page of choices with a highlighted cursor, driven by the
/// pad and the mouse with a delay between steps, and the paging of long lists behind
/// previous and next markers.
/// </summary>
public class Engine_UiMenuBoxDialog
{
    /// <summary>
    /// _options and _actions are kept in step: row i runs _actions[i]. Only ShowPage, AddChoice and
    /// ClearPages change them, and always together.
    /// </summary>
    private readonly List<Engine_UiGuiBoxes.MenuOption> _options = [];
    private readonly List<Action> _actions = [];
    private Action? _back;
    /// <summary>
    /// The starting row asked of ShowPage; AddChoice moves the highlight there once that row exists.
    /// </summary>
    private int _requestedHighlight;
    /// <summary>
    /// Counts down by delta in Drive; input is answered only once it reaches zero.
    /// </summary>
    private double _inputDelay;

    /// <summary>Seconds to wait after a step before input is answered again.</summary>
    public const double StepDelay = 0.2;

    public bool IsOpen { get; protected set; }
    public Engine_UiGuiBoxes.MenuBoxModel? Menu { get; private set; }

    /// <summary>
    /// True while something else owns the dialog's input, so <see cref="Drive"/> yields it.
    /// </summary>
    protected virtual bool Poll() => false;

    /// <summary>
    /// Advances the cursor and fires an option, from any source that carries steps:
    /// the pad (<paramref name="direction"/>, <paramref name="accept"/>, <paramref name="back"/>)
    /// or the mouse (<paramref name="pointed"/> and <paramref name="clicked"/>).
    /// </summary>
    public void Drive(
        double delta,
        int direction,
        bool accept,
        bool back,
        int pointed = -1,
        bool clicked = false)
    {
        // Returns before the countdown, so the delay does not run down while the dialog is closed
        // or yielded.
        if (!IsOpen || Poll())
        {
            return;
        }

        _inputDelay -= delta;
        if (_inputDelay > 0 || Menu is null)
        {
            return;
        }

        // Back on a page that cannot be cancelled is ignored, and other input is still handled.
        // Back sets no delay.
        if (back && Menu.Cancelable)
        {
            _back?.Invoke();
            return;
        }

        // The pointer moves the cursor directly; a direction press then steps from there.
        if (pointed >= 0 && pointed < _options.Count)
        {
            Menu.Highlight = pointed;
        }

        if (direction != 0 && _options.Count > 0)
        {
            // Adding Count keeps the sum non-negative before the modulo. Any magnitude steps one
            // row: highlight 0, direction -5 and 4 rows give (0 - 1 + 4) % 4 = 3.
            Menu.Highlight =
                (Menu.Highlight + Math.Sign(direction) + _options.Count)
                % _options.Count;
            _inputDelay = StepDelay;
            // A direction press takes the frame, so an accept in the same call is not handled.
            return;
        }

        // The pointer has already moved the highlight, so a click fires the pointed row.
        if (accept || (clicked && pointed >= 0 && pointed < _options.Count))
        {
            if (_options.Count > 0 && _options[Menu.Highlight].Enabled)
            {
                // The delay is set before the action runs, so whatever the action sets, such as a
                // new page's delay, stands.
                _inputDelay = StepDelay;
                _actions[Menu.Highlight]();
            }
        }
    }

    /// <summary>
    /// Clears the rows; the page's choices are added afterwards with AddChoice. A negative
    /// highlight becomes 0.
    /// </summary>
    protected void ShowPage(string text, Action? back, int highlight = 0)
    {
        _actions.Clear();
        _options.Clear();
        Menu = new Engine_UiGuiBoxes.MenuBoxModel(text, _options, back is not null)
        {
            Highlight = 0,
        };
        _requestedHighlight = Math.Max(0, highlight);
        // Input is ignored for StepDelay after a page is shown.
        _inputDelay = StepDelay;
        _back = back;
    }
    
    /// <summary>
    /// Adds a row to the page being laid out. Rows are display order;
    /// <see cref="Engine_UiMenuBoxDialog.Page"/> decides which of them share the
    /// page and where the range markers go, including that a list that fits is
    /// one page.
    /// </summary>
    protected void AddChoice(string text, Action action, bool enabled = true)
    {
        _options.Add(new Engine_UiGuiBoxes.MenuOption(text, enabled));
        _actions.Add(action);
        // Keeps Highlight a valid index into the rows added so far, which Drive relies on when
        // indexing, and moves it to the requested row once that row is added.
        if (Menu is not null && Menu.Highlight >= _options.Count)
        {
            Menu.Highlight = 0;
        }
        if (Menu is not null && _requestedHighlight == _options.Count - 1)
        {
            Menu.Highlight = _requestedHighlight;
        }
    }
    
    /// <summary>
    /// How a paged menu lays itself out: pages of <paramref name="perPage"/> rows with the
    /// first lacking the `prev` row and the last lacking `next`. A list that fits is one
    /// page and gets neither.
    /// </summary>
    public static List<Row> Page(int count, int page, int perPage)
    {
        List<Row> rows = new();
        if (count <= 0 || perPage <= 0)
        {
            return rows;
        }
        // With fewer than 3 rows a middle page has no room for an option beside both markers, so
        // only the first perPage options are laid out.
        if (count <= perPage || perPage < 3)
        {
            for (int i = 0; i < Math.Min(count, perPage); i++)
            {
                rows.Add(Row.OptionAt(i));
            }
            return rows;
        }

        int pages = PageCount(count, perPage);
        page = Math.Clamp(page, 0, pages - 1);
        int first = FirstOn(page, perPage);
        bool next = page < pages - 1;
        // Take 12 options at 5 per page. Page 0 shows options 0-3 and next; pages 1 and 2 show
        // prev, 3 options and next; page 3 shows prev and options 10-11.
        int capacity = perPage - (page > 0 ? 1 : 0) - (next ? 1 : 0);
        if (page > 0)
        {
            rows.Add(Row.PreviousPage);
        }
        for (int i = first; i < Math.Min(count, first + capacity); i++)
        {
            rows.Add(Row.OptionAt(i));
        }
        if (next)
        {
            rows.Add(Row.NextPage);
        }
        return rows;
    }

    /// <summary>How many pages <see cref="Page"/> lays a list of this size over this many to a page.</summary>
    public static int PageCount(int count, int perPage)
    {
        // Must match the single-page rule in Page, or the page count and the layout disagree.
        if (count <= perPage || perPage < 3)
        {
            return 1;
        }
        // The first page holds perPage - 1 options beside its `next` marker, each middle
        // page perPage - 2 between both markers, and the last up to perPage - 1 after `prev`.
        int remaining = count - (perPage - 1);
        int pages = 1;
        // While more options are left than the last page can hold, a middle page is taken off: 12
        // options at 5 per page leave 8, then 5, then 2, which gives 4 pages.
        while (remaining > perPage - 1)
        {
            remaining -= perPage - 2;
            pages++;
        }
        return pages + 1;
    }

    /// <summary>
    /// Page p ≥ 1 starts after the first page's perPage - 1 options and p - 1 middle pages of
    /// perPage - 2. Page 2 at 5 per page starts at 4 + 3 = 7.
    /// </summary>
    private static int FirstOn(int page, int perPage) =>
        page == 0 ? 0 : perPage - 1 + (page - 1) * (perPage - 2);
        
    /// <summary>
    /// Closes the dialog, so Drive returns at once. The pending delay is kept.
    /// </summary>
    protected void ClearPages()
    {
        IsOpen = false;
        Menu = null;
        _back = null;
        _actions.Clear();
        _options.Clear();
    }
    
    /// <summary>
    /// One drawn row of a paged menu: the option's index, or which marker it is.
    /// </summary>
    public readonly record struct Row(int Option, bool Next, bool Previous)
    {
        public static Row OptionAt(int index) => new(index, false, false);
        /// <summary>
        /// Markers carry Option -1, so they never index a choice.
        /// </summary>
        public static readonly Row PreviousPage = new(-1, false, true);
        public static readonly Row NextPage = new(-1, true, false);
    }
}
