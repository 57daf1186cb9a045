/*
 * Builds the Saves page for one selected title: where its saves live, how many slots are filled,
 * and a list of older saves that can be swapped into the slots. _Ready creates the controls once.
 * Refresh rebuilds the slot picker and the older-save rows from disk whenever the title, the
 * styling or the running state changes. SetTitle, the embedded selector, Configure and SwapIn all
 * end in Refresh. Configure restyles existing labels, but the Open Saves Folder button keeps
 * whatever font was set when _Ready ran.
 */
using System;
using System.IO;
using System.Linq;
using Godot;
using Peldelix.Core;
using Peldelix.Save;
using Peldelix.Launcher.Core;

namespace Peldelix.Launcher;

/// <summary>
/// The Saves page: choose a game, open its saves folder, and see
/// that game's slots and older saves.
/// </summary>
public partial class SavesPanel : VBoxContainer
{
    private Font? _font;
    private int _fontSize = 18;
    private SmartStyle? _style;
    /// <summary>
    /// Starts at Engine_Title.Active, and only SetTitle changes it. The remembered active game is
    /// never written from here.
    /// </summary>
    private Engine_Title _selectedTitle = Engine_Title.Active;
    private GameScopeSelector? _scopeSelector;
    private Label? _where;
    private Label? _status;
    private OptionButton? _outgoing;
    private VBoxContainer? _rows;
    /// <summary>
    /// Holds the running flag from the last Refresh, so SetTitle, Configure and SwapIn can rebuild
    /// with the same locked state.
    /// </summary>
    private bool _gameRunning;

    /// <summary>Raised when the page title selector changes its visible game.</summary>
    public event Action<Engine_Title>? TitleChanged;

    /// <summary>The title whose slots this page is showing.</summary>
    public Engine_Title SelectedTitle => _selectedTitle;

    /// <summary>Show saves for a specific title without mutating the remembered active game.</summary>
    public void SetTitle(Engine_Title title)
    {
        // For the same title object there is no rebuild, only a re-sync of the selector. notify:
        // false keeps the selector's TitleSelected handler from calling back into SetTitle.
        if (ReferenceEquals(_selectedTitle, title))
        {
            _scopeSelector?.SetSelectedTitle(title, notify: false);
            _scopeSelector?.Refresh();
            return;
        }
        _selectedTitle = title;
        _scopeSelector?.SetSelectedTitle(title, notify: false);
        // Clears any swap message left over from the previous game.
        if (_status is not null) _status.Text = string.Empty;
        Refresh(_gameRunning);
    }

    /// <summary>True while the page's game selector accepts input.</summary>
    private bool _scopeInteractive = true;

    /// <summary>Lock page-local selection to the game chosen by the host.</summary>
    public void SetScopeInteractive(bool interactive)
    {
        _scopeInteractive = interactive;
        // The selector is null before _Ready, so the value is also kept in _scopeInteractive and
        // applied when the selector is built.
        if (_scopeSelector is not null) _scopeSelector.Interactive = interactive;
    }

    /// <summary>Optional compact "N/M" label for each selector row.</summary>
    private static string DescribeTitleSaveBadge(Engine_Title title)
    {
        // Counts the subfolders under the SaveGames folder as used slots. For example, two
        // subfolders with SaveSlots of 3 gives "2/3 slots". Any exception gives an empty badge.
        try
        {
            var gameRoot = Engine_SaveLayout.SaveGames(Engine_AppRoot.SaveDirectory, title.TitleId);
            var used = Directory.Exists(gameRoot) ? Directory.GetDirectories(gameRoot).Length : 0;
            return $"{used}/{title.SaveSlots} slots";
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 8);

        _scopeSelector = new GameScopeSelector(_selectedTitle)
        {
            BadgeProvider = DescribeTitleSaveBadge,
            Interactive = _scopeInteractive,
        };
        _scopeSelector.Configure(_font, _fontSize);
        // A user pick updates this page and raises TitleChanged for the host. A direct SetTitle
        // call does not raise it.
        _scopeSelector.TitleSelected += title =>
        {
            SetTitle(title);
            TitleChanged?.Invoke(title);
        };
        AddChild(_scopeSelector);

        _where = Styled(new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart });
        AddChild(_where);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var label = Styled(new Label { Text = "To make room:" });
        row.AddChild(label);
        _outgoing = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddChild(_outgoing);
        var open = Styled(new Button { Text = "Open Saves Folder" });
        open.Pressed += () =>
        {
            // Opens GameDirectory rather than the SaveGames folder. It is created first so the
            // shell always has a folder to open.
            var gameRoot = Engine_SaveLayout.GameDirectory(Engine_AppRoot.SaveDirectory, _selectedTitle.TitleId);
            Directory.CreateDirectory(gameRoot);
            OS.ShellOpen(gameRoot);
        };
        row.AddChild(open);
        AddChild(row);

        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        var inset = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        inset.AddThemeConstantOverride(
            "margin_right", LauncherScale.Px(12f));
        inset.AddThemeConstantOverride(
            "margin_bottom", LauncherScale.Px(4f));
        scroll.AddChild(inset);
        _rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        inset.AddChild(_rows);
        AddChild(scroll);

        _status = Styled(new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart });
        AddChild(_status);

        // The first build assumes the game is not running. The host must call Refresh(true) to
        // lock the page.
        Refresh(gameRunning: false);
    }

    /// <summary>Apply the font and theme to every control on the page.</summary>
    public void Configure(Font? font, int fontSize, SmartStyle style)
    {
        _font = font;
        _fontSize = fontSize;
        _style = style;
        _scopeSelector?.Configure(font, fontSize);
        if (_rows is not null)
        {
            // Searches recursively with owned set to false, so labels created in code are matched
            // too. Refresh then rebuilds the rows and restyles _outgoing.
            foreach (var label in FindChildren("*", "Label", true, false).OfType<Label>())
                Styled(label);
            Refresh(_gameRunning);
        }
    }

    /// <summary>Style one control and hand it back.</summary>
    private T Styled<T>(T control) where T : Control
    {
        if (_font is not null) control.AddThemeFontOverride("font", _font);
        control.AddThemeFontSizeOverride("font_size", _fontSize);
        if (control is Label && _style is not null)
            control.AddThemeColorOverride("font_color", _style.Text);
        if (control is BaseButton)
            control.MouseDefaultCursorShape = CursorShape.PointingHand;
        return control;
    }

    /// <summary>Rebuild the page for the selected game.</summary>
    public void Refresh(bool gameRunning)
    {
        // Before _Ready the controls do not exist. _where and _outgoing are assigned only there.
        if (_rows is null) return;
        _gameRunning = gameRunning;
        _scopeSelector?.Refresh();
        var title = _selectedTitle;
        var directory = Engine_AppRoot.SaveDirectory;
        var movesTo = Engine_SaveLayout.SaveGames(directory, title.TitleId);
        // Slot names are sorted ordinally so the dropdown order is stable. A missing folder counts
        // as zero used slots.
        var occupied = Directory.Exists(movesTo)
            ? Directory.GetDirectories(movesTo).Select(Path.GetFileName).OfType<string>()
                .OrderBy(n => n, StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();
        _where.Text =
            $"{title.Name}'s saves are in {Engine_SaveLayout.GameDirectory(directory, title.TitleId)}: "
          + $"{occupied.Length} of {title.SaveSlots} slots used.";
        _outgoing.Clear();
        foreach (var name in occupied) _outgoing.AddItem(name);
        // The outgoing picker is enabled only when every slot is filled and the game is not
        // running. For example, it is enabled at 3 of 3 and disabled at 2 of 3.
        _outgoing.Disabled = occupied.Length < title.SaveSlots || gameRunning;

        // QueueFree frees the old rows at frame end, so for the rest of this call the old and new
        // rows share _rows.
        foreach (var child in _rows.GetChildren()) child.QueueFree();
        var older = Engine_SaveMigration.ListOlderSaves(directory, title.TitleId);
        if (older.Count == 0)
            _rows.AddChild(Styled(new Label { Text = "No older saves." }));
        foreach (var save in older)
        {
            var rowBox = new HBoxContainer();
            var info = Styled(new Label
            {
                Text = $"{save.Name} · {save.Label} · {save.Modified.ToLocalTime():yyyy-MM-dd HH:mm}",
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                ClipText = true,
            });
            rowBox.AddChild(info);
            var swap = Styled(new Button { Text = "Swap in", Disabled = gameRunning });
            // The foreach variable is new on each pass, so each button swaps in its own save.
            swap.Pressed += () => SwapIn(save);
            rowBox.AddChild(swap);
            _rows.AddChild(rowBox);
        }
        // _outgoing is created unstyled in _Ready, so it is styled again on every rebuild.
        Styled(_outgoing);
    }

    /// <summary>Swap an older save in, naming a slot to move out first when needed.</summary>
    private void SwapIn(Engine_SaveMigration.OlderSave save)
    {
        // Does nothing while the game is marked running, matching the disabled Swap in buttons.
        if (_gameRunning) return;
        var title = _selectedTitle;
        // Passes a slot name only when an item is selected, otherwise null.
        var outgoing = _outgoing.ItemCount > 0 && _outgoing.Selected >= 0
            ? _outgoing.GetItemText(_outgoing.Selected) : null;
        var result = Engine_SaveMigration.SwapIn(
            Engine_AppRoot.SaveDirectory, title.TitleId, save, outgoing, out var detail);
        // A null result means the swap did not happen and detail gives the reason. Otherwise
        // result names the slot the save now occupies.
        _status.Text = result is null
            ? "Not swapped in: " + detail
            : $"{save.Name} from {save.Label} is in the slots as {result}.";
        GD.Print("[saves] " + _status.Text);
        // Rebuilds so the counts, dropdown and older list match the new layout. Refresh leaves the
        // status text as it is.
        Refresh(_gameRunning);
    }
}
