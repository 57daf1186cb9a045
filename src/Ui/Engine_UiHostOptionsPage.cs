/*
 * Resolves options pages from command prefixes, paints them into an owned book, and scrolls a
 * five-row window over longer lists. Apply uses the open page (Current) if there is one; otherwise
 * it resolves a page from the row's command. When a page is open, the choices come from the title
 * game's live cursor; otherwise they come from the page's committed Read values. Paint turns a
 * page into text, visibility flags and opacities, which the static Paint merges into the book. Run
 * resolves a page and hands it to the title game. The static constructor registers the three
 * built-in prefixes before any lookup.
 */
using System;
using System.Collections.Generic;
namespace Peldelix.Ui;
using Peldelix.Core;

/// <summary>
/// The options-list page family: the list's shape once (five rows, the window start, the
/// commit on accept), the families' callbacks apart. One page stands at a time; the row's
/// <c>options:*</c> command opens it.
/// </summary>
public abstract class Engine_UiHostOptionsPage
{
    public const string Buttons = "Page1.Contents.Buttons.Buttons";
    public const string TitleField = "Page1.Contents.OptionName";
    public static readonly string[] Rows =
        { "Options.Subtitles_pickbox", "Options.BreadcrumbSize_pickbox",
          "Options.TutorialBoxes_pickbox", "Options.MultiplayerOrbs_pickbox",
          "Options.Auto_joinable_pickbox" };

    /// <summary>
    /// Lookups compare prefixes ordinally. For returns the first registered prefix the command
    /// starts with, and the resolver receives only the text after that prefix.
    /// </summary>
    private static readonly Dictionary<string, Func<string, Engine_UiHostOptionsPage>> Openers =
        new(StringComparer.Ordinal);

    public static Engine_UiHostOptionsPage Current { get; internal set; }
    public static bool Open => Current != null;

    public abstract string Name { get; }
    public abstract string Title { get; }
    public abstract int Count { get; }
    public abstract string RowTitle(int row);
    public abstract int Choices(int row);
    public abstract string Caption(int row, int index);
    public abstract int[] Read();
    public virtual void Changed(int row, int index) { }
    public virtual bool Commit(Func<int, int> index) => true;

    /// The window's first row: the open page's cursor kept inside the window.
    public static int VisibleStart => Current is { } page
        ? page.WindowStart(Peldelix.Core.Engine_TitleGame.Active.OptionsCursorRow) : 0;

    /// <summary>
    /// Once the selection passes the fifth row, it stays as the window's last row. For example,
    /// with Count 8 and selected 6, 6-5+1 = 2 and the clamp range is [0, 3], so rows 2 to 6 show.
    /// With five or fewer rows, the start is always 0.
    /// </summary>
    public int WindowStart(int selected)
        => Math.Clamp(selected - Rows.Length + 1, 0, Math.Max(0, Count - Rows.Length));

    public Dictionary<string, string> Text(Func<int, int> index, int first = 0)
    {
        var values = new Dictionary<string, string>();
        // The start is clamped with the same upper bound as WindowStart, so the last window is
        // full rather than ending on empty slots.
        var start = Math.Clamp(first, 0, Math.Max(0, Count - Rows.Length));
        for (var at = 0; at < Rows.Length; at++)
        {
            var row = at + start;
            // Slots past Count get empty captions and titles. The title key is the row name
            // without its "_pickbox" suffix, such as "Options.Subtitles".
            var active = row < Count;
            values[Rows[at] + ".grp.text"] = active ? Caption(row, index(row)) : string.Empty;
            values[Rows[at][..^"_pickbox".Length]] = active ? RowTitle(row) : string.Empty;
        }
        // The range is added only when the list outgrows the window. For example, Count 8 with
        // start 2 gives "Title (3-7/8)".
        values[TitleField] = Count > Rows.Length
            ? $"{Title} ({start + 1}-{Math.Min(start + Rows.Length, Count)}/{Count})" : Title;
        return values;
    }

    /// The row's page paints over a live session; the committed values otherwise.
    public static void Apply(Engine_UiOwnedBook book,
        Engine_UiExpandableMenu.Item row)
    {
        // Whether a page is open decides the value source. The committed array stays empty while
        // open, and a row past the committed values reads as choice 0.
        var open = Open;
        var page = Current ?? For(row?.Command);
        if (page == null) return;
        var committed = open ? Array.Empty<int>() : page.Read();
        Paint(book, page.Paint(
            at => open ? Peldelix.Core.Engine_TitleGame.Active.OptionsCursorIndex(at)
                : at < committed.Length ? committed[at] : 0,
            open, open ? Peldelix.Core.Engine_TitleGame.Active.OptionsCursorRow : 0));
    }

    public static void Paint(Engine_UiOwnedBook book, Painted painted)
    {
        book.HostValues = painted.Values;
        // Flags and opacities are merged into fresh copies of the book's current dictionaries, so
        // the page's entries overwrite and other fragments keep their values. A null dictionary
        // starts empty. Text values, by contrast, replace HostValues outright.
        var active = new Dictionary<string, bool>(book.HostActive ?? new Dictionary<string, bool>());
        foreach (var (fragment, visible) in painted.Active) active[fragment] = visible;
        book.HostActive = active;
        var opacity = new Dictionary<string, float>(book.HostOpacity ?? new Dictionary<string, float>());
        foreach (var (fragment, alpha) in painted.Opacity) opacity[fragment] = alpha;
        book.HostOpacity = opacity;
    }

    public Painted Paint(Func<int, int> index, bool open, int cursor)
    {
        // A closed page always shows from row 0 with no cursor.
        var first = open ? WindowStart(cursor) : 0;
        var active = new Dictionary<string, bool>
        {
            ["Foreground.Book.Pages.Page1"] = true,
            [Buttons] = open,
            ["Page1.Contents.Buttons.Buttons.Learn.Edit"] = false,
            ["Page1.Contents.Buttons.Buttons.Learn.Done"] = open,
        };
        var opacity = new Dictionary<string, float> { [Buttons] = 1f };
        for (var at = 0; at < Rows.Length; at++)
        {
            // Slots past the end of the list are hidden.
            active[Rows[at]] = first + at < Count;
            // While open, the cursor row is fully opaque and the other rows are dimmed to 0.6.
            // When closed, every row is at 1.
            opacity[Rows[at]] = !open || cursor == at + first ? 1f : 0.6f;
        }
        return new Painted(Text(index, first), active, opacity);
    }

    public static void Register(string commandPrefix, Func<string, Engine_UiHostOptionsPage> resolve)
        => Openers[commandPrefix] = resolve;

    public static Engine_UiHostOptionsPage For(string command)
    {
        if (string.IsNullOrEmpty(command)) return null;
        foreach (var (prefix, resolve) in Openers)
            if (command.StartsWith(prefix, StringComparison.Ordinal)) return resolve(command[prefix.Length..]);
        return null;
    }

    public static bool Run(string action)
    {
        // Returns false when no prefix matches or the resolver returns null. The title game is
        // entered only with a resolved page.
        if (For(action) is not { } page) return false;
        Peldelix.Core.Engine_TitleGame.Active.EnterHostOptions(page);
        return true;
    }

    /// <summary>
    /// The mod resolver gets the text that follows "options:mod:".
    /// </summary>
    static Engine_UiHostOptionsPage()
    {
        Register("options:weather", _ => Engine_UiWeatherOptions.Page);
        Register("options:mod:", Peldelix.Mods.ModSettingsUi.PageFor);
        Register("options:input", _ => Engine_UiControlsPage.Page);
    }

    public readonly record struct Painted(Dictionary<string, string> Values,
        Dictionary<string, bool> Active, Dictionary<string, float> Opacity);
}
