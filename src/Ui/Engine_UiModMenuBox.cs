namespace Peldelix.Ui;

/// <summary>A mod's custom menu box: its message as the page body, its options as choices
/// shown a page at a time. Picking an option answers its index; cancelling answers -1.</summary>
public sealed class Engine_UiModMenuBox : Engine_UiMenuBoxDialog
{
    /// <summary>The page markers. Crossing into them changes which entries one screen is
    /// showing; they never answer the mod's box.</summary>
    public const string NextPageLabel = "Next page";
    public const string PreviousPageLabel = "Previous page";

    private readonly string _body;
    private readonly IReadOnlyList<string> _options;
    private readonly bool _cancelable;
    private Action<int>? _answered;
    private int _page;

    public static int RowsPerPage => 6;

    public static Engine_UiModMenuBox? Active { get; private set; }

    public uint Id { get; }
    public int Player { get; }

    private Engine_UiModMenuBox(uint id, int player, string body, IReadOnlyList<string> options,
        bool cancelable, Action<int>? answered)
    {
        Id = id;
        Player = player;
        _body = body;
        _options = options;
        _cancelable = cancelable;
        _answered = answered;
    }

    public static Engine_UiModMenuBox Open(uint id, int player, string body, IReadOnlyList<string> options,
        bool cancelable, Action<int>? answered)
    {
        // The old box answers -1 and leaves Active before the new box takes its place.
        Active?.Answer(-1);
        var dialog = new Engine_UiModMenuBox(id, player, body, options, cancelable, answered) { IsOpen = true };
        Active = dialog;
        dialog.ShowPageOf(0, 0);

        return dialog;
    }

    public void Cancel() => Answer(-1);

    /// <summary>Shows one page of the mod's options with `highlight` as the highlighted row;
    /// the markers move to the next or previous page.</summary>
    private void ShowPageOf(int page, int highlight)
    {
        _page = page;
        // A null cancel handler leaves the box with no way to cancel when it is not cancelable.
        ShowPage(_body, _cancelable ? Cancel : null, highlight);
        foreach (var row in Page(_options.Count, page, RowsPerPage))
            if (row.Next) AddChoice(NextPageLabel, () => ShowPageOf(_page + 1, 0));
            else if (row.Previous) AddChoice(PreviousPageLabel, () => ShowPageOf(_page - 1, 0));
            else { int option = row.Option; AddChoice(_options[option], () => Answer(option)); }
    }

    private void Answer(int option)
    {
        // _answered is cleared first so a second Answer, from a cancel or from Open replacing the
        // box, does nothing. Active is cleared before the callback, so the callback can open a new
        // box.
        var answered = _answered;
        _answered = null;
        ClearPages();
        if (Active == this) Active = null;
        answered?.Invoke(option);
    }
}
