/*
 * Builds and updates the launcher's row of per-title cards, plus a progress strip above them. The
 * strip shows a running pipeline and can carry Pause and Stop buttons. The static
 * EvaluateCardState turns the orchestrator's observations about one title into a TitleCardState.
 * UpdateStates then writes a batch of those states onto the widgets that the constructor and
 * BuildCard created. Configure and ApplyStylesAndScale restyle those same widgets using the font
 * and style fields. Clicks on the action button, the overflow menu and the strip buttons are
 * turned into the four public events. Each click carries the card's title and the action currently
 * stored for that card.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Launcher.Core;

namespace Peldelix.Launcher;

/// <summary>
/// Land Deed cards — one per title — on the Welcome Camp, with an optional
/// pipeline progress strip above them that the orchestrator drives as it
/// works through its steps for the selected title.
///
/// All state lives here as plain data; the orchestrator pushes fresh
/// <see cref="TitleCardState"/> snapshots in after each filesystem/process
/// observation point. Clicks bubble out through events.
/// </summary>
public sealed partial class GameLaunchDock : VBoxContainer
{
    /// <summary>
    /// Holds one card per title, in the order Engine_Title.All yields them. It is added after the
    /// pipeline strip, so the strip sits above the cards.
    /// </summary>
    private readonly HBoxContainer _cardsRow;

    private readonly PanelContainer _pipelineCard;
    private readonly Label _pipelineLabel;
    private readonly ProgressBar _pipelineBar;
    private readonly HBoxContainer _pipelineButtons;
    private readonly Button _pauseButton;
    private readonly Button _stopButton;

    /// <summary>
    /// Null until Configure runs. Every place that applies it checks for null first, so cards use
    /// the theme font until then.
    /// </summary>
    private Font _displayFont;
    /// <summary>
    /// Keyed by title reference. Both UpdateStates and ApplyStylesAndScale walk this map, so only
    /// titles present at construction ever get drawn.
    /// </summary>
    private readonly Dictionary<Engine_Title, CardWidgets> _cards = new();

    /// <summary>
    /// Default palettes used until Configure replaces them. ApplyCardPrimaryFace and the pipeline
    /// button styling read _buttonStyle on every call.
    /// </summary>
    private SmartStyle _buttonStyle =
        SmartStyle.FromTheme(LauncherTokens.Cream, LauncherTokens.Emerald);
    private SmartStyle _infoStyle =
        SmartStyle.FromTheme(LauncherTokens.Walnut, LauncherTokens.Parchment);

    /// <summary>
    /// Pure state mapping. Inputs are observations the orchestrator makes
    /// (files on disk, running-process identity); the badge and its tooltip
    /// come from the title's <see cref="LauncherTitleScreen"/>.
    /// </summary>
    public static TitleCardState EvaluateCardState(
        Engine_Title title,
        bool assetsExist,
        bool titleRuntimeExists,
        bool needsBuild,
        string needsBuildReason = "",
        bool installedBuildExists = true,
        bool canDownloadBuild = false,
        bool updateAvailable = false,
        bool downloadInProgress = false,
        string downloadLabel = "",
        bool gameRunning = false,
        Engine_Title? runningGameTitle = null,
        bool pipelineRunning = false,
        Engine_Title? pipelineTitle = null,
        string pipelineLabel = "",
        string pipelineStatus = "",
        float pipelineFraction = 0f)
    {
        // The badge and tooltip come from the title screen and are copied into every branch below,
        // so they show whatever the pipeline, download or install state is.
        LauncherTitleScreen screen = LauncherTitleScreen.For(title);
        string badge = screen.StatusBadge;
        string badgeTip = screen.StatusTooltip;

        // Branch order sets precedence: pipeline, then download, then a running game, then missing
        // assets, missing runtime, code build, runtime download, missing files, update, and
        // finally Play. The first matching condition wins.
        if (pipelineRunning)
        {
            // The driven title shows progress; the others show "Busy"
            // so players see where the action is.
            if (pipelineTitle == null || ReferenceEquals(pipelineTitle, title))
            {
                // Falls back from status to label to a fixed text. For example, status "" with
                // label "Assets" gives "Assets".
                string statusLine = pipelineStatus.Length > 0
                    ? pipelineStatus
                    : pipelineLabel.Length > 0 ? pipelineLabel : "Working…";
                // Zero or negative fractions become 0, which UpdateStates treats as hiding the
                // mini bar. Larger values are clamped, so 1.4 becomes 1 and 0.35 stays 0.35.
                float frac = pipelineFraction > 0f
                    ? Math.Clamp(pipelineFraction, 0f, 1f)
                    : 0f;
                return new TitleCardState(
                    title, TitleCardActionKind.None, "Working…", statusLine,
                    PrimaryEnabled: false, CompactButtonFont: true, ShowRunAsAdminOption: false,
                    badge, badgeTip, CardProgressFraction: frac);
            }

            // A null pipelineTitle is caught by the branch above, so pipelineTitle is non-null
            // here. The button keeps the label it would otherwise show, but it is disabled.
            string busyLabel = assetsExist ? "Play" : "Install";
            return new TitleCardState(
                title, TitleCardActionKind.None, busyLabel,
                "Busy (" + pipelineTitle.Name + ")",
                PrimaryEnabled: false, CompactButtonFont: false, ShowRunAsAdminOption: false,
                badge, badgeTip);
        }

        // The download branch makes no title check, so every card shows the download while one is
        // in progress.
        if (downloadInProgress)
        {
            return new TitleCardState(
                title, TitleCardActionKind.None, "Downloading…",
                downloadLabel.Length > 0 ? downloadLabel : "Downloading runtime…",
                PrimaryEnabled: false, CompactButtonFont: true, ShowRunAsAdminOption: false,
                badge, badgeTip);
        }

        if (gameRunning)
        {
            // A null runningGameTitle counts as this title, so every card shows "Running".
            // Otherwise the other cards name the running title and disable their own Play or
            // Install.
            bool thisTitle = runningGameTitle == null || ReferenceEquals(runningGameTitle, title);
            return new TitleCardState(
                title,
                TitleCardActionKind.None,
                thisTitle ? "Running" : (assetsExist ? "Play" : "Install"),
                thisTitle ? "Game session active" : runningGameTitle!.Name + " is running",
                PrimaryEnabled: false, CompactButtonFont: false, ShowRunAsAdminOption: false,
                badge, badgeTip);
        }

        // Install is the only enabled action before assets exist. The checks below assume the
        // assets are present.
        if (!assetsExist)
        {
            return new TitleCardState(
                title, TitleCardActionKind.Install, "Install", "Not installed",
                PrimaryEnabled: true, CompactButtonFont: false, ShowRunAsAdminOption: false,
                badge, badgeTip);
        }

        // A missing title runtime is reported before needsBuild, so a title without a runtime
        // never offers Build Code.
        if (!titleRuntimeExists)
        {
            return new TitleCardState(
                title, TitleCardActionKind.None, "Unavailable", "Runtime not built",
                PrimaryEnabled: false, CompactButtonFont: true, ShowRunAsAdminOption: false,
                badge, badgeTip);
        }

        if (needsBuild)
        {
            return new TitleCardState(
                title, TitleCardActionKind.BuildGameCode, "Build Code",
                needsBuildReason.Length > 0 ? needsBuildReason : "Code build required",
                PrimaryEnabled: true, CompactButtonFont: true, ShowRunAsAdminOption: false,
                badge, badgeTip);
        }

        // When no build is installed, downloading is offered only if canDownloadBuild is set.
        // Otherwise the next branch marks the card unavailable.
        if (!installedBuildExists && canDownloadBuild)
        {
            return new TitleCardState(
                title, TitleCardActionKind.DownloadRuntime, "Download", "Runtime download needed",
                PrimaryEnabled: true, CompactButtonFont: true, ShowRunAsAdminOption: false,
                badge, badgeTip);
        }

        if (!installedBuildExists)
        {
            return new TitleCardState(
                title, TitleCardActionKind.None, "Unavailable", "Missing runtime files",
                PrimaryEnabled: false, CompactButtonFont: true, ShowRunAsAdminOption: false,
                badge, badgeTip);
        }

        // An update is offered only over an installed build, because the missing-build cases
        // returned earlier.
        if (canDownloadBuild && updateAvailable)
        {
            return new TitleCardState(
                title, TitleCardActionKind.DownloadRuntime, "Update", "Runtime update available",
                PrimaryEnabled: true, CompactButtonFont: true, ShowRunAsAdminOption: false,
                badge, badgeTip);
        }

        // Only this final ready state can show the Run as Administrator menu item, and only on
        // Windows.
        return new TitleCardState(
            title, TitleCardActionKind.Play, "Play", "Ready to play",
            PrimaryEnabled: true, CompactButtonFont: false, ShowRunAsAdminOption: OperatingSystem.IsWindows(),
            badge, badgeTip);
    }

    /// <summary>Accepted <see cref="TitleCardState.Action"/>, active title.</summary>
    public event Action<Engine_Title, TitleCardActionKind> PrimaryActionRequested;

    /// <summary>
    /// Raised from a card's overflow menu with the action mapped from the clicked item's id.
    /// </summary>
    public event Action<Engine_Title, TitleCardOverflowAction> OverflowActionRequested;

    /// <summary>
    /// Raised by the strip's Pause and Stop buttons. The Pause button relabels to Resume but raises
    /// the same event.
    /// </summary>
    public event Action PauseBuildRequested;
    public event Action StopBuildRequested;

    public GameLaunchDock()
    {
        // The dock spans the available width, and the cards row below expands to fill it.
        SizeFlagsHorizontal = (SizeFlags.ExpandFill);
        AddThemeConstantOverride("separation", 8);

        // The strip fields are readonly, so they are filled through out parameters during
        // construction. The strip starts hidden until UpdateStates asks for it.
        _pipelineCard = BuildPipelineStrip(out _pipelineLabel, out _pipelineBar, out _pipelineButtons, out _pauseButton, out _stopButton);
        _pipelineCard.Visible = false;
        AddChild(_pipelineCard);

        _cardsRow = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _cardsRow.AddThemeConstantOverride("separation", 12);
        AddChild(_cardsRow);

        // Creates one card per title at construction. Each card's controls and menu item list live
        // in the CardWidgets stored under that title.
        foreach (Engine_Title title in Engine_Title.All)
        {
            CardWidgets card = BuildCard(title);
            _cards[title] = card;
            _cardsRow.AddChild(card.Card);
        }
    }

    /// <summary>One-time visual wiring from the chrome.</summary>
    public void Configure(Font displayFont, SmartStyle buttonStyle, SmartStyle infoStyle)
    {
        // Stores the font and styles before restyling, because ApplyStylesAndScale and the helpers
        // it calls read these fields.
        _displayFont = displayFont;
        _buttonStyle = buttonStyle;
        _infoStyle = infoStyle;
        ApplyStylesAndScale();
    }

    /// <summary>
    /// Recomputes every font size from LauncherScale and rebuilds the card, button and popup
    /// styleboxes. Everything is reapplied from the stored fields on each call.
    /// </summary>
    public void ApplyStylesAndScale()
    {
        int titleSize = LauncherScale.Font(18f);
        int buttonSize = LauncherScale.Font(14f);
        int infoSize = LauncherScale.Font(12f);
        int primaryButtonSize = LauncherScale.Font(19f);

        ApplySecondaryControlButtonStyle(_pauseButton, buttonSize);
        ApplySecondaryControlButtonStyle(_stopButton, buttonSize);
        // The strip label drops any font override so it uses the theme font at the small info
        // size.
        _pipelineLabel.RemoveThemeFontOverride("font");
        _pipelineLabel.AddThemeFontSizeOverride("font_size", infoSize);

        foreach (CardWidgets card in _cards.Values)
        {
            // Each card gets a freshly made stylebox instead of one shared instance.
            card.Card.AddThemeStyleboxOverride("panel", MakeCardFace());

            if (_displayFont != null)
                card.TitleLabel.AddThemeFontOverride("font", _displayFont);
            card.TitleLabel.AddThemeFontSizeOverride("font_size", titleSize);
            card.TitleLabel.AddThemeColorOverride("font_color", LauncherTokens.Cream);

            card.BadgeLabel.RemoveThemeFontOverride("font");
            // The badge is one point smaller than the info text but never below 10. For example,
            // an info size of 10 gives max(10, 9) = 10.
            card.BadgeLabel.AddThemeFontSizeOverride("font_size", Math.Max(10, infoSize - 1));
            card.StatusDot.RemoveThemeFontOverride("font");
            card.StatusDot.AddThemeFontSizeOverride("font_size", infoSize);
            card.StatusLabel.RemoveThemeFontOverride("font");
            card.StatusLabel.AddThemeFontSizeOverride("font_size", infoSize);

            card.OverflowButton.RemoveThemeFontOverride("font");
            card.OverflowButton.AddThemeFontSizeOverride("font_size", buttonSize + 2);
            ApplyOverflowButtonStyle(card.OverflowButton);
            StylePopup(card.OverflowButton.GetPopup(), buttonSize);
            // Resets the action button to the default, non-install face. UpdateStates later picks
            // the face from the card's current action.
            ApplyPrimaryButtonStyle(card.ActionButton, primaryButtonSize);
        }
    }

    /// <summary>
    /// Updates every card plus the optional pipeline strip. Called a handful
    /// of times per pipeline run (start, after each app-poll, after asset
    /// completion, after build completion), so swapping the whole batch is fine.
    /// </summary>
    public void UpdateStates(
        IReadOnlyDictionary<Engine_Title, TitleCardState> states,
        bool showPipelineStrip,
        string pipelineSummary,
        float pipelineFraction,
        bool showBuildControls,
        bool isPaused,
        bool isStopping)
    {
        // Sizes are read again on each update because the action button switches between the
        // compact and primary sizes per state.
        int primaryButtonSize = LauncherScale.Font(19f);
        int compactButtonSize = LauncherScale.Font(14f);

        foreach (KeyValuePair<Engine_Title, CardWidgets> kv in _cards)
        {
            Engine_Title title = kv.Key;
            CardWidgets card = kv.Value;

            // A title missing from the batch is skipped, so its card keeps whatever it last
            // showed.
            if (!states.TryGetValue(title, out TitleCardState state))
                continue;

            // The click handler in BuildCard reads this stored action, so a press always acts on
            // the most recent state.
            card.CurrentAction = state.Action;
            card.ActionButton.Text = state.ButtonLabel;
            card.ActionButton.Disabled = !state.PrimaryEnabled;
            card.ActionButton.AddThemeFontSizeOverride("font_size",
                state.CompactButtonFont ? compactButtonSize : primaryButtonSize);
            // Compact labels fall back to the theme font. Full-size labels use the display font
            // when Configure has supplied one.
            if (state.CompactButtonFont)
                card.ActionButton.RemoveThemeFontOverride("font");
            else if (_displayFont != null)
                card.ActionButton.AddThemeFontOverride("font", _displayFont);

            bool installVariant = state.Action == TitleCardActionKind.Install;
            // The Install action gets the oak face, and all other actions get the palette face.
            // The face is reapplied on each update because the action can change between calls.
            ApplyCardPrimaryFace(card.ActionButton, installVariant);

            card.StatusLabel.Text = state.StatusText;
            card.StatusLabel.TooltipText = state.StatusText;

            // States with action None are told apart by their exact button labels. If
            // EvaluateCardState's "Running" or "Working…" text changes, the dot falls back to the
            // dim colour.
            Color statusColour = state.Action switch
            {
                TitleCardActionKind.Play => new Color("#4cd97b"),
                TitleCardActionKind.BuildGameCode or TitleCardActionKind.DownloadRuntime
                    => LauncherTokens.Sunset,
                TitleCardActionKind.Install => new Color(LauncherTokens.Cream, 0.45f),
                _ => state.ButtonLabel == "Running"
                    ? LauncherTokens.WillCyan
                    : state.ButtonLabel == "Working…"
                        ? LauncherTokens.GoldBright
                        : new Color(LauncherTokens.Cream, 0.35f),
            };
            card.StatusDot.AddThemeColorOverride("font_color", statusColour);

            bool hasBadge = !string.IsNullOrEmpty(state.BadgeText);
            card.BadgePill.Visible = hasBadge;
            if (hasBadge)
            {
                card.BadgeLabel.Text = state.BadgeText!;
                // If the tooltip is null, the pill shows the badge text itself as its tooltip.
                card.BadgePill.TooltipText = state.BadgeTooltip ?? state.BadgeText!;
            }

            // A fraction of 0 hides the mini bar, so only the card that the pipeline is driving
            // shows one.
            card.CardProgress.Visible = state.CardProgressFraction > 0f;
            card.CardProgress.Value = state.CardProgressFraction;

            // The popup and its action list are rebuilt on each update so the Run as Administrator
            // item follows the state.
            RebuildOverflowPopup(card, state.ShowRunAsAdminOption);
        }

        _pipelineCard.Visible = showPipelineStrip;
        if (showPipelineStrip)
        {
            _pipelineLabel.Text = pipelineSummary;
            // A negative fraction turns the bar indeterminate with value 0. Values of 0 and above
            // are clamped, so 1.2 fills the bar and 0.5 fills half.
            _pipelineBar.Indeterminate = pipelineFraction < 0f;
            _pipelineBar.Value = pipelineFraction >= 0f
                ? Math.Clamp(pipelineFraction, 0f, 1f)
                : 0f;
            _pipelineButtons.Visible = showBuildControls;
            if (showBuildControls)
            {
                // While stopping, both buttons are disabled and Stop reads "Stopping…", so neither
                // can be pressed again until the orchestrator clears isStopping.
                _pauseButton.Text = isPaused ? "Resume" : "Pause";
                _pauseButton.Disabled = isStopping;
                _stopButton.Text = isStopping ? "Stopping…" : "Stop";
                _stopButton.Disabled = isStopping;
            }
        }
    }

    /// <summary>
    /// Per-title payload so the click handler knows which title it's acting
    /// against without re-querying the registry.
    /// </summary>
    private sealed class CardWidgets
    {
        /// <summary>
        /// These fields are filled by BuildCard before the card is returned. The null! initialisers
        /// only silence nullability warnings until then.
        /// </summary>
        public Engine_Title Title = null!;
        public PanelContainer Card = null!;
        public Label TitleLabel = null!;
        public PanelContainer BadgePill = null!;
        public Label BadgeLabel = null!;
        public MenuButton OverflowButton = null!;
        public Label StatusDot = null!;
        public Label StatusLabel = null!;
        public Button ActionButton = null!;
        public ProgressBar CardProgress = null!;
        /// <summary>
        /// The last action set by UpdateStates. When it is None, presses on the action button are
        /// ignored.
        /// </summary>
        public TitleCardActionKind CurrentAction;
        /// <summary>
        /// Entry i is the action for popup item id i. RebuildOverflowPopup keeps the list and the
        /// popup in step.
        /// </summary>
        public readonly List<TitleCardOverflowAction> OverflowActions = new();
    }

    private CardWidgets BuildCard(Engine_Title title)
    {
        // Title is set first because RebuildOverflowPopup, at the end of this method, builds the
        // data-folder item from it.
        var widgets = new CardWidgets { Title = title };

        var card = new PanelContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        card.AddThemeStyleboxOverride("panel", MakeCardFace());
        widgets.Card = card;

        var stack = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        stack.AddThemeConstantOverride("separation", 6);
        card.AddChild(stack);

        // Title row: title label + badge pill + overflow menu.
        var titleRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        titleRow.AddThemeConstantOverride("separation", 6);
        stack.AddChild(titleRow);

        var titleLabel = new Label
        {
            Text = title.Name,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleLabel.AddThemeColorOverride("font_color", LauncherTokens.Cream);
        titleLabel.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.65f));
        titleLabel.AddThemeConstantOverride("shadow_offset_x", 1);
        titleLabel.AddThemeConstantOverride("shadow_offset_y", 1);
        titleRow.AddChild(titleLabel);
        widgets.TitleLabel = titleLabel;

        var badgeStyle = new StyleBoxFlat
        {
            BgColor = new Color(LauncherTokens.Sunset, 0.22f),
            BorderColor = new Color(LauncherTokens.GoldBright, 0.65f),
            ContentMarginLeft = 6,
            ContentMarginRight = 6,
            ContentMarginTop = 1,
            ContentMarginBottom = 1
        };
        // A very large corner radius rounds the ends fully, giving the pill shape.
        badgeStyle.SetCornerRadiusAll(999);
        badgeStyle.SetBorderWidthAll(1);
        // The pill stops mouse events so its tooltip can show. The label inside ignores them so
        // hovering the text still reaches the pill.
        var badgePill = new PanelContainer
        {
            Visible = false,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        badgePill.AddThemeStyleboxOverride("panel", badgeStyle);
        var badgeLabel = new Label
        {
            Text = string.Empty,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        badgeLabel.AddThemeColorOverride("font_color", LauncherTokens.GoldBright);
        badgePill.AddChild(badgeLabel);
        titleRow.AddChild(badgePill);
        widgets.BadgePill = badgePill;
        widgets.BadgeLabel = badgeLabel;

        // An expanding spacer pushes the overflow button to the right end of the title row.
        titleRow.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });

        var overflowButton = new MenuButton
        {
            Text = "⋯",
            Flat = false,
            TooltipText = title.Name + " options",
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            CustomMinimumSize = new Vector2(28, 24)
        };
        Engine_Title capturedTitle = title;
        // The lambda captures the widgets object, so it reads the current action list after each
        // rebuild. Ids outside the list are dropped rather than raised.
        overflowButton.GetPopup().IdPressed += (long id) =>
        {
            int index = (int)id;
            if (index >= 0 && index < widgets.OverflowActions.Count)
                OverflowActionRequested?.Invoke(capturedTitle, widgets.OverflowActions[index]);
        };
        titleRow.AddChild(overflowButton);
        widgets.OverflowButton = overflowButton;

        // Status row: dot + label.
        var statusRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        statusRow.AddThemeConstantOverride("separation", 5);
        stack.AddChild(statusRow);

        var statusDot = new Label { Text = "●", VerticalAlignment = VerticalAlignment.Center };
        statusRow.AddChild(statusDot);
        widgets.StatusDot = statusDot;

        var statusLabel = new Label
        {
            Text = string.Empty,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = Control.MouseFilterEnum.Pass
        };
        statusLabel.AddThemeColorOverride("font_color", new Color(LauncherTokens.Cream, 0.78f));
        statusRow.AddChild(statusLabel);
        widgets.StatusLabel = statusLabel;

        // Primary action button.
        var actionButton = new Button
        {
            Text = "Play",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 38),
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand
        };
        // Disabled buttons do not emit Pressed, and a None action is also filtered here, so no
        // event carries None.
        actionButton.Pressed += () =>
        {
            if (widgets.CurrentAction != TitleCardActionKind.None)
                PrimaryActionRequested?.Invoke(capturedTitle, widgets.CurrentAction);
        };
        stack.AddChild(actionButton);
        widgets.ActionButton = actionButton;

        // Per-card mini progress bar — driven only while this title is the
        // pipeline's subject so the other cards stay clean.
        var cardProgress = new ProgressBar
        {
            Visible = false,
            ShowPercentage = false,
            MinValue = 0,
            MaxValue = 1,
            Step = 0.001,
            CustomMinimumSize = new Vector2(0, 4)
        };
        // The range is 0 to 1 with 0.001 steps, matching the fractions produced by
        // EvaluateCardState.
        StyleProgressBar(cardProgress);
        stack.AddChild(cardProgress);
        widgets.CardProgress = cardProgress;

        // Starts the menu without the admin item. UpdateStates rebuilds it once a state arrives.
        RebuildOverflowPopup(widgets, false);
        return widgets;
    }

    /// <summary>
    /// Builds the strip as a label with a hidden controls row on one line and the progress bar
    /// beneath. It hands back the controls that UpdateStates writes to.
    /// </summary>
    private PanelContainer BuildPipelineStrip(
        out Label summaryLabel,
        out ProgressBar bar,
        out HBoxContainer controlsRow,
        out Button pauseBtn,
        out Button stopBtn)
    {
        var strip = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var style = new StyleBoxFlat
        {
            BgColor = LauncherTokens.InkGlass,
            BorderColor = new Color(LauncherTokens.Gold, 0.48f),
            ContentMarginLeft = 10,
            ContentMarginRight = 10,
            ContentMarginTop = 6,
            ContentMarginBottom = 6
        };
        style.SetCornerRadiusAll(8);
        style.SetBorderWidthAll(1);
        strip.AddThemeStyleboxOverride("panel", style);

        var stack = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        stack.AddThemeConstantOverride("separation", 5);
        strip.AddChild(stack);

        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);
        stack.AddChild(row);

        summaryLabel = new Label
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        summaryLabel.AddThemeColorOverride("font_color", LauncherTokens.Cream);
        row.AddChild(summaryLabel);

        // The controls row starts hidden and only appears when UpdateStates is called with
        // showBuildControls.
        controlsRow = new HBoxContainer { Visible = false };
        controlsRow.AddThemeConstantOverride("separation", 6);
        pauseBtn = new Button
        {
            Text = "Pause",
            CustomMinimumSize = new Vector2(74, 24),
            MouseDefaultCursorShape = Control.CursorShape.PointingHand
        };
        pauseBtn.Pressed += () => PauseBuildRequested?.Invoke();
        controlsRow.AddChild(pauseBtn);

        stopBtn = new Button
        {
            Text = "Stop",
            CustomMinimumSize = new Vector2(68, 24),
            MouseDefaultCursorShape = Control.CursorShape.PointingHand
        };
        stopBtn.Pressed += () => StopBuildRequested?.Invoke();
        controlsRow.AddChild(stopBtn);

        row.AddChild(controlsRow);

        bar = new ProgressBar
        {
            ShowPercentage = false,
            MinValue = 0,
            MaxValue = 1,
            Step = 0.001,
            CustomMinimumSize = new Vector2(0, 6),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        StyleProgressBar(bar);
        stack.AddChild(bar);

        return strip;
    }

    /// <summary>
    /// The item id comes from the action list's count, not the popup's item index. The separator
    /// added after the admin item therefore does not shift the id-to-action mapping.
    /// </summary>
    private static void RebuildOverflowPopup(CardWidgets widgets, bool showRunAsAdmin)
    {
        PopupMenu popup = widgets.OverflowButton.GetPopup();
        popup.Clear();
        widgets.OverflowActions.Clear();

        // The admin item and its separator come first only in the ready-to-play state. The four
        // remaining items are always present.
        if (showRunAsAdmin)
        {
            AddOverflowItem("Run as Administrator", TitleCardOverflowAction.RunAsAdmin, popup, widgets);
            popup.AddSeparator();
        }

        AddOverflowItem($"Open {widgets.Title.Name} Data Folder", TitleCardOverflowAction.OpenDataFolder, popup, widgets);
        AddOverflowItem("Manage Install…", TitleCardOverflowAction.ManageInstall, popup, widgets);
        AddOverflowItem("Manage Mods…", TitleCardOverflowAction.ManageMods, popup, widgets);
        AddOverflowItem("View Saves…", TitleCardOverflowAction.ViewSaves, popup, widgets);
    }

    private static void AddOverflowItem(
        string label,
        TitleCardOverflowAction action,
        PopupMenu popup,
        CardWidgets widgets)
    {
        // Adding the item before appending the action makes the id equal to the new action's index
        // in the list.
        popup.AddItem(label, widgets.OverflowActions.Count);
        widgets.OverflowActions.Add(action);
    }

    // ----- styling helpers -----

    private static StyleBoxFlat MakeCardFace()
    {
        // Returns a new instance on every call, so each card and each restyle gets its own
        // stylebox.
        var face = new StyleBoxFlat
        {
            BgColor = new Color(0.11f, 0.09f, 0.07f, 0.80f),
            BorderColor = new Color(LauncherTokens.Gold, 0.45f),
            ShadowColor = new Color(0f, 0f, 0f, 0.42f),
            ShadowSize = 14,
            ShadowOffset = new Vector2(0, 4),
            ContentMarginLeft = 12,
            ContentMarginRight = 12,
            ContentMarginTop = 9,
            ContentMarginBottom = 10
        };
        face.SetCornerRadiusAll(10);
        face.SetBorderWidthAll(1);
        return face;
    }

    private void ApplyPrimaryButtonStyle(Button button, int fontSize)
    {
        // Without a display font the button keeps whatever font override it already had. Only the
        // size and colours are set unconditionally.
        if (_displayFont != null)
            button.AddThemeFontOverride("font", _displayFont);

        button.AddThemeFontSizeOverride("font_size", fontSize);
        button.AddThemeColorOverride("font_color", LauncherTokens.Cream);
        button.AddThemeColorOverride("font_hover_color", LauncherTokens.Cream);
        button.AddThemeColorOverride("font_pressed_color", LauncherTokens.Cream);
        button.AddThemeColorOverride("font_disabled_color", new Color(LauncherTokens.Cream, 0.45f));
        // Every button styled here and the overflow button use the same focus ring, so keyboard
        // focus looks the same across the dock.
        button.AddThemeStyleboxOverride("focus", MakeFocusRing());

        ApplyCardPrimaryFace(button, installVariant: false);
    }

    private void ApplyCardPrimaryFace(Button button, bool installVariant)
    {
        // The hover background is taken from normalBorder, which is ButtonHovered or GoldInk. The
        // normal face glows only in the non-install variant, and hover always glows.
        Color normalBg = installVariant ? new Color(LauncherTokens.OakRaised, 0.92f) : _buttonStyle.Button;
        Color normalBorder = installVariant ? new Color(LauncherTokens.GoldInk, 0.88f) : _buttonStyle.ButtonHovered;
        Color pressedBg = installVariant ? LauncherTokens.Oak : _buttonStyle.ButtonActive;
        Color accentBorder = installVariant ? new Color(LauncherTokens.GoldBright, 0.65f) : new Color(LauncherTokens.Gold, 0.58f);

        button.AddThemeStyleboxOverride("normal", MakeButtonBox(normalBg, accentBorder, glow: !installVariant));
        button.AddThemeStyleboxOverride("hover", MakeButtonBox(normalBorder, new Color(LauncherTokens.GoldBright, 0.90f), glow: true));
        button.AddThemeStyleboxOverride("pressed", MakeButtonBox(pressedBg, accentBorder, glow: false));
        button.AddThemeStyleboxOverride("disabled", MakeButtonBox(
            new Color(LauncherTokens.OakDim, 0.78f),
            new Color(LauncherTokens.Gold, 0.22f),
            glow: false));
    }

    /// <summary>
    /// Glowing boxes add a faint gold shadow. Non-glowing boxes have no shadow.
    /// </summary>
    private static StyleBoxFlat MakeButtonBox(Color bg, Color border, bool glow)
    {
        var box = new StyleBoxFlat
        {
            BgColor = bg,
            BorderColor = border,
            ContentMarginLeft = 12,
            ContentMarginRight = 12,
            ContentMarginTop = 5,
            ContentMarginBottom = 5
        };
        box.SetCornerRadiusAll(6);
        box.SetBorderWidthAll(1);
        if (glow)
        {
            box.ShadowColor = new Color(LauncherTokens.Gold, 0.22f);
            box.ShadowSize = 8;
        }
        return box;
    }

    private static void ApplyOverflowButtonStyle(MenuButton button)
    {
        var normal = new StyleBoxFlat
        {
            BgColor = new Color(1f, 1f, 1f, 0.06f),
            BorderColor = new Color(LauncherTokens.Gold, 0.28f),
            ContentMarginLeft = 6,
            ContentMarginRight = 6,
            ContentMarginTop = 1,
            ContentMarginBottom = 1
        };
        normal.SetCornerRadiusAll(6);
        normal.SetBorderWidthAll(1);

        var hover = new StyleBoxFlat
        {
            BgColor = new Color(LauncherTokens.Gold, 0.24f),
            BorderColor = new Color(LauncherTokens.GoldBright, 0.75f),
            ContentMarginLeft = 6,
            ContentMarginRight = 6,
            ContentMarginTop = 1,
            ContentMarginBottom = 1
        };
        hover.SetCornerRadiusAll(6);
        hover.SetBorderWidthAll(1);

        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        // The pressed state reuses the hover box, so the overflow button looks the same while its
        // menu is held open.
        button.AddThemeStyleboxOverride("pressed", hover);
        button.AddThemeStyleboxOverride("focus", MakeFocusRing());
        button.AddThemeColorOverride("font_color", LauncherTokens.Cream);
        button.AddThemeColorOverride("font_hover_color", LauncherTokens.GoldBright);
    }

    private void ApplySecondaryControlButtonStyle(Button button, int fontSize)
    {
        button.RemoveThemeFontOverride("font");
        // Pause and Stop use a font one point smaller than the button size, but never below 11.
        button.AddThemeFontSizeOverride("font_size", Math.Max(11, fontSize - 1));
        button.AddThemeStyleboxOverride("normal", MakeButtonBox(_buttonStyle.Button, new Color(LauncherTokens.Gold, 0.50f), false));
        button.AddThemeStyleboxOverride("hover", MakeButtonBox(_buttonStyle.ButtonHovered, new Color(LauncherTokens.GoldBright, 0.80f), false));
        button.AddThemeStyleboxOverride("pressed", MakeButtonBox(_buttonStyle.ButtonActive, new Color(LauncherTokens.Gold, 0.55f), false));
        button.AddThemeStyleboxOverride("disabled", MakeButtonBox(
            new Color(LauncherTokens.OakDim, 0.80f),
            new Color(LauncherTokens.Gold, 0.25f),
            false));
        button.AddThemeStyleboxOverride("focus", MakeFocusRing());
        button.AddThemeColorOverride("font_color", LauncherTokens.Cream);
        button.AddThemeColorOverride("font_disabled_color", new Color(LauncherTokens.Cream, 0.45f));
    }

    /// <summary>
    /// The popup colours come from _infoStyle, so Configure must set it before ApplyStylesAndScale
    /// calls this.
    /// </summary>
    private void StylePopup(PopupMenu popup, int fontSize)
    {
        var popupStyle = new StyleBoxFlat
        {
            BgColor = _infoStyle.PopupBg,
            BorderColor = _infoStyle.Border,
            ShadowColor = new Color(0, 0, 0, 0.4f),
            ShadowSize = 12,
            ContentMarginLeft = 4,
            ContentMarginRight = 4,
            ContentMarginTop = 4,
            ContentMarginBottom = 4
        };
        popupStyle.SetBorderWidthAll(1);
        popup.AddThemeStyleboxOverride("panel", popupStyle);

        var hoverStyle = new StyleBoxFlat
        {
            BgColor = _infoStyle.Header,
            ContentMarginLeft = 8,
            ContentMarginRight = 8,
            ContentMarginTop = 2,
            ContentMarginBottom = 2
        };
        popup.AddThemeStyleboxOverride("hover", hoverStyle);
        popup.AddThemeFontSizeOverride("font_size", fontSize);
        popup.AddThemeColorOverride("font_color", _infoStyle.Text);
        popup.AddThemeColorOverride("font_hover_color", _infoStyle.Text);
        popup.AddThemeColorOverride("font_separator_color", _infoStyle.Separator);
        popup.AddThemeColorOverride("font_disabled_color", _infoStyle.TextDisabled);
    }

    /// <summary>
    /// Creates new background and fill boxes on every call, so the card bars and the strip bar do
    /// not share instances.
    /// </summary>
    private static void StyleProgressBar(ProgressBar bar)
    {
        var background = new StyleBoxFlat
        {
            BgColor = new Color(LauncherTokens.Gold, 0.16f)
        };
        background.SetCornerRadiusAll(3);

        var fill = new StyleBoxFlat
        {
            BgColor = LauncherTokens.GoldBright
        };
        fill.SetCornerRadiusAll(3);

        bar.AddThemeStyleboxOverride("background", background);
        bar.AddThemeStyleboxOverride("fill", fill);
    }

    private static StyleBoxFlat MakeFocusRing()
    {
        // The transparent fill leaves the button's face visible, and the 2-pixel expand margins
        // draw the gold ring just outside the button's edges.
        var ring = new StyleBoxFlat
        {
            BgColor = new Color(0, 0, 0, 0),
            BorderColor = LauncherTokens.GoldBright,
            ExpandMarginLeft = 2,
            ExpandMarginRight = 2,
            ExpandMarginTop = 2,
            ExpandMarginBottom = 2
        };
        ring.SetCornerRadiusAll(7);
        ring.SetBorderWidthAll(2);
        return ring;
    }
}
