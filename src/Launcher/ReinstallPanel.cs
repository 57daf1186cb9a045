/*
 * Builds and drives the launcher page that shows, for one selected game title, whether its game
 * data, game code, classic shaders and modernized assets exist, and raises events asking the host
 * to install, build or uninstall each. Configure builds the control tree through Build, which ends
 * with a first Refresh. After that the host calls Refresh with its busy and game-running flags,
 * which re-reads the on-disk state through Installer and GameCodeBuild and sets each row's tick,
 * detail text and button enablement. The title comes from the scope selector or SetTitle, and
 * every request event carries the title selected at the moment of the press. Apart from opening a
 * folder, the panel does none of the install or build work itself; SetProgress and
 * SetBuildControls only show what the host reports.
 */
#nullable disable
using System;
using System.IO;
using Godot;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Recompile;

namespace Peldelix.Launcher;

/// <summary>
/// The launcher's "Reinstall / Rebuild" page. Shows which of the files the
/// launcher builds from the player's own game files are present, and lets
/// each of them be installed or built again on its own.
/// </summary>
[Tool]
public partial class ReinstallPanel : VBoxContainer
{
    /// <summary>
    /// Font and size applied to every label and button through Apply; Configure sets both before
    /// Build runs.
    /// </summary>
    private Font _font;
    private int _fontSize = 18;

    /// <summary>
    /// Created by Build and set back to null by Configure when the tree is torn down, which is why
    /// SetTitle and Refresh reach it through the null-conditional operator.
    /// </summary>
    private GameScopeSelector _scopeSelector;
    /// <summary>
    /// The four status rows in display order, filled by AddRow during Build and rewritten on every
    /// Refresh.
    /// </summary>
    private Row _gameData;
    private Row _gameCode;
    private Row _shaders;
    private Row _assets;
    private Button _openFolderButton;
    private Button _uninstallButton;
    private Label _operationLabel;
    private Label _statusLabel;
    private Label _errorLabel;
    private ScrollContainer _errorScroll;
    private HSeparator _progressSeparator;
    private HBoxContainer _buildControls;
    private Button _pauseBuild;
    private Button _stopBuild;
    /// <summary>
    /// True once Build has created the controls; Build returns early while it is set, and Configure
    /// clears it to force a fresh tree.
    /// </summary>
    private bool _built;
    /// <summary>
    /// Arguments of the latest Refresh call, kept so SetTitle can redraw the rows for a new title
    /// without the host passing the flags again.
    /// </summary>
    private bool _lastBusy;
    private bool _lastGameRunning;

    /// <summary>
    /// Controls of one status row: a tick label for done or not, the fixed name, a wrapping detail
    /// line and the row's action button.
    /// </summary>
    private sealed class Row
    {
        public Label Tick;
        public Label Name;
        public Label Detail;
        public Button Action;
    }

    /// <summary>
    /// Style in use until Configure replaces it; its Text and TextDisabled colors and its button
    /// colors are read when controls are made.
    /// </summary>
    private SmartStyle _style = SmartStyle.FromTheme(
        new Color(0.02f, 0.1f, 0.2f, 1.0f),
        new Color(0.2f, 0.8f, 0.4f, 1.0f));
    /// <summary>
    /// The title that every row, button and event acts on; handlers read it at press time, so they
    /// are not tied to the title shown when they were built.
    /// </summary>
    private Engine_Title _selectedTitle = Engine_Title.Active;
    public Engine_Title SelectedTitle => _selectedTitle;
    /// <summary>
    /// Raised only when the user picks a title in the selector, not when the host calls SetTitle.
    /// </summary>
    public event Action<Engine_Title> TitleChanged;
    /// <summary>
    /// Each request event passes the title selected when its button was pressed.
    /// </summary>
    public event Action<Engine_Title> ReinstallRequested;
    public event Action<Engine_Title> BuildGameCodeRequested;
    public event Action<Engine_Title> CompileShadersRequested;
    public event Action<Engine_Title> BuildModernizedAssetsRequested;
    public event Action<Engine_Title> UninstallRequested;
    /// <summary>
    /// Raised from the Pause/Stop pair; unlike the row events they carry no title.
    /// </summary>
    public event Action PauseBuildRequested;
    public event Action ResumeBuildRequested;
    public event Action StopBuildRequested;

    /// <summary>
    /// Shown in a tick when its step is done; an empty tick text means not done.
    /// </summary>
    private const string CheckGlyph = "✓";

    // Green fill for the done state of a row's tick.
    private static readonly Color CheckFill = new(0.16f, 0.52f, 0.33f, 1.0f);

    public void SetTitle(Engine_Title title)
    {
        // Same title again: the selector is still resynced and its badges refreshed, but the rows
        // are left as they are.
        if (_selectedTitle == title)
        {
            _scopeSelector?.SetSelectedTitle(title, notify: false);
            _scopeSelector?.Refresh();
            return;
        }

        _selectedTitle = title;
        _scopeSelector?.SetSelectedTitle(title, notify: false);
        // Before Build has run only the field changes; Build reads it later when it creates the
        // selector and rows.
        if (_built)
        {
            Refresh(_lastBusy, _lastGameRunning);
        }
    }

    /// <summary>
    /// Badge text for each title in the selector: "Installed" or "Not Installed" from
    /// Installer.AssetsExist, or an empty string when that check throws, so one failing title shows
    /// no badge instead of propagating the exception.
    /// </summary>
    private static string DescribeTitleInstallBadge(Engine_Title title)
    {
        try
        {
            return Installer.AssetsExist(title) ? "Installed" : "Not Installed";
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Stores font, size and style, then builds the page; a second call discards the old controls
    /// and builds a new tree so the new style reaches every control.
    /// </summary>
    public void Configure(Font font, int fontSize, SmartStyle style)
    {
        _font = font;
        _fontSize = fontSize;
        _style = style;

        if (_built)
        {
            // QueueFree defers deletion to the end of the frame, so the old children briefly
            // coexist with the new ones; the row, button and label fields are overwritten by
            // Build.
            foreach (Node child in GetChildren())
            {
                child.QueueFree();
            }
            _scopeSelector = null;
            _built = false;
        }

        Build();
    }

    /// <summary>
    /// Creates, top to bottom, the selector, the four rows, the utility buttons and the hidden
    /// progress readout, then calls Refresh so the ticks and details show the real state from the
    /// start.
    /// </summary>
    private void Build()
    {
        // Without this guard a second call would add a second copy of every control.
        if (_built)
        {
            return;
        }

        _built = true;

        AddThemeConstantOverride("separation", 8);
        SizeFlagsVertical = SizeFlags.ExpandFill;

        // Chooses which game this page installs and rebuilds.
        _scopeSelector = new GameScopeSelector(_selectedTitle)
        {
            BadgeProvider = DescribeTitleInstallBadge
        };
        _scopeSelector.Configure(_font, _fontSize);
        // A user pick updates this panel first, so the rows already show the new title when
        // TitleChanged reaches its listeners.
        _scopeSelector.TitleSelected += title =>
        {
            SetTitle(title);
            TitleChanged?.Invoke(title);
        };
        AddChild(_scopeSelector);

        // Everything below the selector scrolls if it has to.
        ScrollContainer scroll = new()
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        AddChild(scroll);

        MarginContainer margin = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        margin.AddThemeConstantOverride("margin_right", LauncherScale.Px(12));
        margin.AddThemeConstantOverride("margin_bottom", LauncherScale.Px(4));
        scroll.AddChild(margin);

        VBoxContainer content = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        content.AddThemeConstantOverride("separation", 8);
        margin.AddChild(content);

        Label lead = MakeLabel("What the launcher builds from your own game files. A tick means it is there and current; each can be built again on its own.");
        lead.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        lead.AddThemeColorOverride("font_color", _style.TextDisabled);
        content.AddChild(lead);

        VBoxContainer rows = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        rows.AddThemeConstantOverride("separation", 6);
        content.AddChild(rows);

        // These lambdas read _selectedTitle when pressed, so after a title change the same buttons
        // act on the new title; Refresh renames this first button to Reinstall once game data is
        // present.
        _gameData = AddRow(rows, "Game data", "Install",
            () => ReinstallRequested?.Invoke(_selectedTitle));
        _gameCode = AddRow(rows, "Game code", "Build",
            () => BuildGameCodeRequested?.Invoke(_selectedTitle));
        _shaders = AddRow(rows, "Classic shaders", "Build",
            () => CompileShadersRequested?.Invoke(_selectedTitle));
        _assets = AddRow(rows, "Modernized assets", "Build",
            () => BuildModernizedAssetsRequested?.Invoke(_selectedTitle));

        content.AddChild(new HSeparator());

        HBoxContainer utility = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        utility.AddThemeConstantOverride("separation", 8);

        _openFolderButton = MakeSecondaryButton("Open Data Folder", OnOpenDataFolderPressed);
        utility.AddChild(_openFolderButton);
        _uninstallButton = MakeDangerButton("Uninstall…", OnUninstallPressed);
        utility.AddChild(_uninstallButton);

        content.AddChild(utility);

        // Everything below is the build's own readout, and stays hidden until
        // there is something to show.
        _progressSeparator = new HSeparator { Visible = false };
        content.AddChild(_progressSeparator);

        // Created empty; SetProgress sets the texts and decides which parts are visible.
        _operationLabel = MakeLabel(string.Empty);
        _operationLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _operationLabel.Visible = false;
        content.AddChild(_operationLabel);

        _statusLabel = MakeLabel(string.Empty);
        _statusLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _statusLabel.Visible = false;
        content.AddChild(_statusLabel);

        // Held in a scroll of their own, so a long error does not change the
        // height of this whole column.
        _errorScroll = new ScrollContainer
        {
            Visible = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            // Horizontal overflow goes to the inner label's own wrapping,
            // not a horizontal scrollbar.
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(0, 140)
        };
        StyleBoxFlat errorFrame = new()
        {
            BgColor = new Color(0.35f, 0.08f, 0.08f, 0.25f),
            BorderColor = new Color(0.6f, 0.15f, 0.15f, 0.6f),
            ContentMarginLeft = 8,
            ContentMarginRight = 8,
            ContentMarginTop = 6,
            ContentMarginBottom = 6
        };
        errorFrame.SetBorderWidthAll(1);
        errorFrame.SetCornerRadiusAll(4);
        PanelContainer errorBox = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        errorBox.AddThemeStyleboxOverride("panel", errorFrame);
        _errorScroll.AddChild(errorBox);

        _errorLabel = MakeLabel(string.Empty);
        _errorLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _errorLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Stop makes the label handle mouse input itself instead of passing it to the controls
        // behind it.
        _errorLabel.MouseFilter = Control.MouseFilterEnum.Stop;
        errorBox.AddChild(_errorLabel);
        content.AddChild(_errorScroll);

        // Pause/Stop for the build this panel is showing. Hidden by default:
        // the panel is also where the launcher reports that ANOTHER task is
        // running, and a Stop button next to that message would stop the
        // wrong build.
        _buildControls = new HBoxContainer { Visible = false };
        _buildControls.AddThemeConstantOverride("separation", 8);
        // One button for both actions: it reads its own text, which SetBuildControls sets to
        // Resume while paused, to choose which event to raise.
        _pauseBuild = MakeActionButton("Pause", () =>
        {
            if (_pauseBuild.Text == "Resume")
            {
                ResumeBuildRequested?.Invoke();
            }
            else
            {
                PauseBuildRequested?.Invoke();
            }
        });
        _buildControls.AddChild(_pauseBuild);
        _stopBuild = MakeActionButton("Stop", () => StopBuildRequested?.Invoke());
        _buildControls.AddChild(_stopBuild);
        content.AddChild(_buildControls);

        // Initial state assumes no task and no running game; the host's later Refresh calls
        // replace it.
        Refresh(busy: false, gameIsRunning: false);
    }

    /// <summary>
    /// Opens the title's game data directory in the system file browser, falling back to
    /// title.AssetsDirectory when Installer returns an empty path.
    /// </summary>
    private void OnOpenDataFolderPressed()
    {
        Engine_Title title = _selectedTitle;
        string target = Installer.ResolveGameDataDirectory(title);
        if (target.Length == 0)
        {
            target = title.AssetsDirectory;
        }

        // Creating the folder first gives OS.ShellOpen an existing path to open; it does nothing
        // when the folder already exists.
        Directory.CreateDirectory(target);
        OS.ShellOpen(target);
    }

    /// <summary>
    /// Asks for confirmation before raising UninstallRequested; the title is copied into a local so
    /// the event carries the title the dialog names, even if the selection changes while the dialog
    /// is open.
    /// </summary>
    private void OnUninstallPressed()
    {
        Engine_Title title = _selectedTitle;
        ConfirmationDialog dialog = new()
        {
            Title = "Uninstall " + title.Name + " Managed Files",
            DialogText = "Remove launcher-extracted game data and compiled code for " + title.Name + "?\n\nYour save games and installed mod packages are preserved.",
            OkButtonText = "Uninstall " + title.Name,
            CancelButtonText = "Cancel",
            DialogAutowrap = true,
            MinSize = new Vector2I(480, 0)
        };
        dialog.Confirmed += () => UninstallRequested?.Invoke(title);
        // Confirm and Cancel both hide the dialog, so freeing it on hide removes it either way
        // instead of leaving one dead dialog behind per click.
        dialog.VisibilityChanged += () =>
        {
            if (!dialog.Visible)
            {
                dialog.QueueFree();
            }
        };

        // Mounts on the root child named Launcher when present, else this control's window, else
        // this panel; with no scene tree, GetTree() is null and the chain falls through to the
        // next choice.
        Node mountNode = GetTree()?.Root.GetNodeOrNull("Launcher");
        if (mountNode == null)
        {
            mountNode = GetWindow();
        }
        if (mountNode == null)
        {
            mountNode = this;
        }

        mountNode.AddChild(dialog);
        dialog.PopupCentered();
    }

    /// <summary>
    /// Shows or hides the panel's own Pause/Stop for the build it is showing.
    /// </summary>
    public void SetBuildControls(bool visible, bool paused, bool stopping)
    {
        // While stopping, both buttons are disabled and Stop reads "Stopping..."; paused only
        // swaps the Pause label, which its handler reads to choose between pause and resume.
        _buildControls.Visible = visible;
        _pauseBuild.Text = paused ? "Resume" : "Pause";
        _pauseBuild.Disabled = stopping;
        _stopBuild.Text = stopping ? "Stopping..." : "Stop";
        _stopBuild.Disabled = stopping;
    }

    /// <summary>
    /// Lays out one row as a tick, a name-over-detail column that takes the spare width, and a
    /// right-aligned action button, appends it to rows, and returns the Row so Refresh can update
    /// it.
    /// </summary>
    private Row AddRow(VBoxContainer rows, string name, string action, Action onPressed)
    {
        Row row = new()
        {
            Tick = MakeCheckBox(),
            Name = MakeLabel(name),
            Detail = MakeLabel(string.Empty)
        };

        HBoxContainer line = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        line.AddThemeConstantOverride("separation", 10);

        row.Tick.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        row.Tick.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        line.AddChild(row.Tick);

        VBoxContainer text = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        text.AddThemeConstantOverride("separation", 0);

        text.AddChild(row.Name);

        // The detail wraps instead of widening the row; its size is _fontSize minus 3 with a floor
        // of 12, so 18 gives 15 and 14 gives 12.
        row.Detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // One step down from the row name, so name-and-detail reads as one
        // row instead of two paragraphs.
        row.Detail.AddThemeFontSizeOverride("font_size",
            Mathf.Max(12, _fontSize - 3));
        row.Detail.AddThemeColorOverride("font_color", _style.TextDisabled);
        text.AddChild(row.Detail);

        line.AddChild(text);

        row.Action = MakeActionButton(action, onPressed);
        row.Action.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        row.Action.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        // This replaces the 150 by 36 minimum that MakeActionButton set, so row buttons can be
        // narrower than the Pause/Stop pair.
        row.Action.CustomMinimumSize = new Vector2(110, 32);
        line.AddChild(row.Action);

        rows.AddChild(line);
        return row;
    }

    private Label MakeCheckBox()
    {
        // A Label, not a Button: "press" is Refresh's decision about what the
        // file on disk actually is, not a second switch for the user to flip.
        Label box = new()
        {
            Text = string.Empty,
            CustomMinimumSize = new Vector2(22, 22),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Glyph size is _fontSize minus 4 with a floor of 12, so 18 gives 14; every box starts
        // with the empty, not-done face.
        box.AddThemeFontSizeOverride("font_size", Mathf.Max(12, _fontSize - 4));
        box.AddThemeColorOverride("font_color", LauncherTokens.Cream);
        box.AddThemeStyleboxOverride("normal", CheckFace(done: false));
        return box;
    }

    /// <summary>
    /// Done faces use the green CheckFill with a fainter gold border; not-done faces are
    /// transparent with a stronger border, so an empty box still reads as a box. Each call makes a
    /// new StyleBoxFlat.
    /// </summary>
    private static StyleBox CheckFace(bool done)
    {
        StyleBoxFlat check = new()
        {
            BgColor = done ? CheckFill : new Color(0, 0, 0, 0),
            BorderColor = done
                ? new Color(LauncherTokens.Gold, 0.4f)
                : new Color(LauncherTokens.Gold, 0.6f),
            ContentMarginLeft = 3,
            ContentMarginRight = 3,
            ContentMarginTop = 2,
            ContentMarginBottom = 2
        };
        check.SetCornerRadiusAll(4);
        check.SetBorderWidthAll(1);
        return check;
    }

    /// <summary>
    /// Primary button with a pill face for each state plus a focus ring; NoTrimming keeps labels
    /// such as "Stopping..." whole instead of cutting them.
    /// </summary>
    private Button MakeActionButton(string text, Action onPressed)
    {
        Button button = new()
        {
            Text = text,
            CustomMinimumSize = new Vector2(150, 36),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = HorizontalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming
        };
        Apply(button);

        button.AddThemeStyleboxOverride("normal",
            ActionFace(_style.Button, new Color(LauncherTokens.Gold, 0.45f)));
        button.AddThemeStyleboxOverride("hover",
            ActionFace(_style.ButtonHovered, new Color(LauncherTokens.Gold, 0.75f)));
        button.AddThemeStyleboxOverride("pressed",
            ActionFace(_style.ButtonActive, new Color(LauncherTokens.Gold, 0.55f)));
        button.AddThemeStyleboxOverride("disabled",
            ActionFace(new Color(LauncherTokens.OakDim, 0.9f), new Color(LauncherTokens.Gold, 0.2f)));
        button.AddThemeStyleboxOverride("focus", ActionFocus());
        button.AddThemeColorOverride("font_color", LauncherTokens.Cream);
        button.AddThemeColorOverride("font_hover_color", LauncherTokens.Cream);
        button.AddThemeColorOverride("font_pressed_color", LauncherTokens.Cream);
        button.AddThemeColorOverride("font_disabled_color",
            new Color(LauncherTokens.Cream, 0.45f));

        button.Pressed += onPressed;
        return button;
    }

    // Calmer than the primary: safe to click (reveal a folder), but not the
    // panel's point.
    private Button MakeSecondaryButton(string text, Action onPressed)
    {
        Button button = new()
        {
            Text = text,
            CustomMinimumSize = new Vector2(130, 32),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = HorizontalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
        };
        Apply(button);

        button.AddThemeStyleboxOverride("normal",
            ActionFace(new Color(LauncherTokens.ParchmentLit, 0.7f),
                new Color(LauncherTokens.Gold, 0.45f)));
        button.AddThemeStyleboxOverride("hover",
            ActionFace(LauncherTokens.ParchmentLit, new Color(LauncherTokens.Gold, 0.8f)));
        button.AddThemeStyleboxOverride("pressed",
            ActionFace(LauncherTokens.ParchmentRaised, new Color(LauncherTokens.Gold, 0.65f)));
        button.AddThemeStyleboxOverride("disabled",
            ActionFace(new Color(LauncherTokens.Parchment, 0.35f),
                new Color(LauncherTokens.Gold, 0.18f)));
        button.AddThemeStyleboxOverride("focus", ActionFocus());
        button.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
        button.AddThemeColorOverride("font_hover_color", LauncherTokens.GoldInk);
        button.AddThemeColorOverride("font_pressed_color", LauncherTokens.GoldInk);
        button.AddThemeColorOverride("font_disabled_color", LauncherTokens.SepiaInk);

        button.Pressed += onPressed;
        return button;
    }

    /// <summary>
    /// Crimson pill for Uninstall, with the same minimum size and ellipsis trimming as the
    /// secondary button.
    /// </summary>
    private Button MakeDangerButton(string text, Action onPressed)
    {
        Button button = new()
        {
            Text = text,
            CustomMinimumSize = new Vector2(130, 32),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            // Matches the other secondary pill.
            Alignment = HorizontalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
        };
        Apply(button);

        button.AddThemeStyleboxOverride("normal",
            ActionFace(new Color(LauncherTokens.Crimson, 0.82f),
                new Color(LauncherTokens.Gold, 0.35f)));
        button.AddThemeStyleboxOverride("hover",
            ActionFace(LauncherTokens.Crimson, new Color(LauncherTokens.GoldBright, 0.75f)));
        button.AddThemeStyleboxOverride("pressed",
            ActionFace(new Color(LauncherTokens.Crimson, 0.95f),
                new Color(LauncherTokens.Gold, 0.55f)));
        button.AddThemeStyleboxOverride("disabled",
            ActionFace(new Color(LauncherTokens.OakDim, 0.75f),
                new Color(LauncherTokens.Gold, 0.18f)));
        button.AddThemeStyleboxOverride("focus", ActionFocus());
        button.AddThemeColorOverride("font_color", LauncherTokens.Cream);
        button.AddThemeColorOverride("font_hover_color", LauncherTokens.Cream);
        button.AddThemeColorOverride("font_pressed_color", LauncherTokens.Cream);
        button.AddThemeColorOverride("font_disabled_color",
            new Color(LauncherTokens.Cream, 0.42f));

        button.Pressed += onPressed;
        return button;
    }

    /// <summary>
    /// A rounded pill with a 1px frame and some vertical margin, drawn by hand
    /// because the shared style table draws rectangles.
    /// </summary>
    private static StyleBox ActionFace(Color fill, Color border)
    {
        StyleBoxFlat box = new()
        {
            BgColor = fill,
            BorderColor = border,
            ContentMarginLeft = 16,
            ContentMarginRight = 16,
            ContentMarginTop = 4,
            ContentMarginBottom = 4
        };
        box.SetCornerRadiusAll(10);
        box.SetBorderWidthAll(1);
        return box;
    }

    /// <summary>
    /// Transparent fill with a 2px bright gold ring and the same 10px radius as ActionFace, so
    /// focus shows as an outline over the button face.
    /// </summary>
    private static StyleBox ActionFocus()
    {
        StyleBoxFlat box = new()
        {
            BgColor = new Color(0, 0, 0, 0),
            BorderColor = new Color(LauncherTokens.GoldBright, 0.9f)
        };
        box.SetCornerRadiusAll(10);
        box.SetBorderWidthAll(2);
        return box;
    }

    public void Refresh(bool busy, bool gameIsRunning)
    {
        // Stored so SetTitle can redraw the rows with the same flags.
        _lastBusy = busy;
        _lastGameRunning = gameIsRunning;

        _scopeSelector?.Refresh();

        Engine_Title title = _selectedTitle;
        // Every action needs no running task and no running game; the build rows and Uninstall
        // also need the game data.
        bool canRebuild = !busy && !gameIsRunning;
        bool gameDataPresent = Installer.AssetsExist(title);
        // upToDate and updateDetail come from the same title-update check and only shape the game
        // data row's text.
        bool upToDate = Installer.CheckInstalledTitleUpdate(title, out string updateDetail);

        // Four cases: present and current shows updateDetail as it is; present but not current
        // prefixes it with "Title update: "; absent and current shows the install hint; absent and
        // not current shows updateDetail alone.
        SetState(
            _gameData,
            gameDataPresent,
            gameDataPresent
                ? upToDate
                    ? updateDetail
                    : "Title update: " + updateDetail
                : upToDate
                    ? "Not installed. Install from your disc image."
                    : updateDetail);
        _gameData.Action.Text = gameDataPresent ? "Reinstall" : "Install";
        _gameData.Action.Disabled = !canRebuild;

        // Initialised because the && short-circuits: with no game data NeedsBuildCached is never
        // called and gameCodeDetail stays empty, but that case shows "Needs the game data."
        // instead.
        string gameCodeDetail = string.Empty;
        bool gameCodeBuilt = gameDataPresent
            && !GameCodeBuild.NeedsBuildCached(title, out gameCodeDetail);
        SetState(
            _gameCode,
            gameCodeBuilt,
            gameDataPresent
                ? gameCodeBuilt
                    ? "Built from the installed executable."
                    : gameCodeDetail
                : "Needs the game data.");
        _gameCode.Action.Disabled = !canRebuild || !gameDataPresent;

        // One status read supplies the shader and asset flags and the asset detail text.
        Installer.ReinstallStepStatus steps = Installer.GetReinstallStepStatus(title);
        SetState(
            _shaders,
            steps.Shaders,
            gameDataPresent
                ? steps.Shaders
                    ? "Built. Drawn when the Look setting is Classic."
                    : "Not built. Needed for the Classic look only."
                : "Needs the game data.");
        _shaders.Action.Disabled = !canRebuild || !gameDataPresent;

        // Set by hand instead of through SetState because this tick is also dimmed to 35% opacity
        // when not built, and the detail falls back to a default line when AssetsDetail is empty.
        _assets.Tick.Text = steps.Assets ? CheckGlyph : string.Empty;
        _assets.Tick.AddThemeStyleboxOverride("normal", CheckFace(steps.Assets));
        _assets.Tick.Modulate = steps.Assets
            ? new Color(1, 1, 1, 1)
            : new Color(1, 1, 1, 0.35f);
        _assets.Detail.Text = !gameDataPresent
            ? "Needs the game data."
            : steps.AssetsDetail.Length > 0
                ? steps.AssetsDetail
                : "Optional. Builds the Modern look's textures ahead of play instead of during it.";
        _assets.Detail.TooltipText = _assets.Detail.Text;
        _assets.Action.Disabled = !canRebuild || !gameDataPresent;

        // The utility labels follow the selected title; Open Folder stays enabled in every state,
        // while Uninstall needs game data and no running task or game.
        _openFolderButton.Text = "Open " + title.Name + " Folder";
        _uninstallButton.Text = "Uninstall " + title.Name + "…";
        _uninstallButton.Disabled = !canRebuild || !gameDataPresent;
    }

    /// <summary>
    /// Sets the tick glyph and face and copies the detail into the tooltip; unlike the assets row
    /// it leaves the tick's Modulate as it is.
    /// </summary>
    private static void SetState(Row row, bool done, string detail)
    {
        row.Tick.Text = done ? CheckGlyph : string.Empty;
        row.Tick.AddThemeStyleboxOverride("normal", CheckFace(done));
        row.Detail.Text = detail;
        row.Detail.TooltipText = detail;
    }

    public void SetProgress(string operationLabel,
        string statusMessage,
        string errorMessage = "")
    {
        // Empty strings hide parts: ("", "", "failed") shows only the separator and the error box,
        // while three empty strings hide the whole readout. Each argument is read with .Length, so
        // a null throws.
        bool active = operationLabel.Length > 0 || statusMessage.Length > 0;
        _progressSeparator.Visible = active || errorMessage.Length > 0;
        _operationLabel.Visible = active;
        _operationLabel.Text = operationLabel;
        _statusLabel.Visible = statusMessage.Length > 0;
        _statusLabel.Text = statusMessage;

        _errorScroll.Visible = errorMessage.Length > 0;
        _errorLabel.Text = errorMessage;
    }

    private void Apply(Control control)
    {
        // A null font leaves the theme's font in place; the size is always overridden, and buttons
        // also get the pointing-hand cursor.
        if (_font != null)
        {
            control.AddThemeFontOverride("font", _font);
        }
        control.AddThemeFontSizeOverride("font_size", _fontSize);
        if (control is Button)
        {
            control.MouseDefaultCursorShape = CursorShape.PointingHand;
        }
    }

    private Label MakeLabel(string text)
    {
        // Every label gets the configured font and size and the style's normal text color; callers
        // override the color for dimmed text.
        Label label = new() { Text = text };
        Apply(label);
        label.AddThemeColorOverride("font_color", _style.Text);
        return label;
    }
}
