/*
 * Drives the desktop side of the launcher window: the menu commands, the layout pass, the two
 * sliding drawers, the Pause/Stop build buttons and the info text filled from GitHub. RefreshState
 * is the hub. It polls the pipeline, the update download and the running game, pushes one card
 * state per title into the launch dock when there is one, and picks the warning text. It then
 * refreshes the build controls, the info body and the settings drawer. ApplyLayout computes every
 * position from the window size and stores the base positions that the drawer tweens animate from
 * and to. Android handlers are tried first in several entry points, and they take over when they
 * report that they handled the call.
 */
using Godot;
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using System.Net.Http;
using Peldelix.Core;
using Peldelix.Launcher;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Install;
using Peldelix.Launcher.Native;
using Peldelix.Launcher.Recompile;
using Peldelix.Launcher.Updates;

using Peldelix.AndroidRuntime;

namespace Peldelix.Launcher;

public partial class LauncherApp : Control
{
    /// <summary>
    /// Dispatches on the exact menu item text, and paired cases are two labels for the same action.
    /// The Android handler gets the first try, and when it returns true the switch is skipped. Text
    /// that matches no case does nothing.
    /// </summary>
    private void OnFileMenu(string item)
    {
        if (OnAndroidFileMenu(item)) return;
        switch (item)
        {
            case "Set Shared Install Folder":
            case "Set Install Folder":
                ShowInstallFolderDialog();
                break;

            case "Open Fable 2 Folder":
                OpenTitleDataFolder(Engine_Title.Fable2);
                break;

            case "Open Fable 3 Folder":
                OpenTitleDataFolder(Engine_Title.Fable3);
                break;

            case "Open Saves Folder":
                // The folder is created first so the shell is never handed a missing path on a
                // first run. CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Engine_AppRoot.SaveDirectory);
                OS.ShellOpen(Engine_AppRoot.SaveDirectory);
                break;

            case "Open Logs Folder":
                Directory.CreateDirectory(Engine_AppRoot.LogsDirectory);
                OS.ShellOpen(Engine_AppRoot.LogsDirectory);
                break;

            case "Uninstall":
                // Acts on _selectedManageTitle, the title picked for management, rather than on
                // Engine_Title.Active.
                OnUninstallTitle(_selectedManageTitle);
                break;

            case "Show Announcements":
            case "Show Info Panel":
                ShowDrawer();
                break;

            case "Show Launch Options":
            case "Show Debug Panel":
                ShowSettingsDrawer();
                break;

            case "Close":
                // Closing from the editor's project preview pauses the editor and
                // takes the whole window with it. Only the real window quits.
                if (!Engine.IsEditorHint()) GetTree().Quit();
                break;
        }
    }

    /// <summary>
    /// Prefers the resolved game-data directory and falls back to the title's AssetsDirectory when
    /// that comes back empty. The chosen folder is created before it is opened.
    /// </summary>
    private static void OpenTitleDataFolder(Engine_Title title)
    {
        var f = Installer.ResolveGameDataDirectory(title);
        if (f.Length == 0) f = title.AssetsDirectory;
        Directory.CreateDirectory(f);
        OS.ShellOpen(f);
    }

    private void OnUninstallTitle(Engine_Title title)
    {
        // When nothing was removed and nothing failed, a fixed message naming the title is logged
        // instead of a summary.
        Log(Installer.UninstallManagedFiles(title, out var summary) || summary.Length != 0
            ? summary
            : "No " + title.Name + " launcher-managed files to uninstall.");
        // Refreshes the state so the cards and the warning reflect the files that were just
        // removed.
        RefreshState();
    }

    private void ShowInstallFolderDialog()
    {
        // The callback runs when the native picker returns, which can be after this node has been
        // freed; the validity check stops it from touching a dead node.
        NativeFilePicker.OpenDirectory(
            "Select Install Folder",
            Installer.GetInstallBasePath(),
            "LastGameFolderBrowseDir",
            path =>
            {
                if (!GodotObject.IsInstanceValid(this)) return;
                // Makes sure the stored path ends in a separator: "C:/Games" becomes "C:/Games/",
                // while "C:/Games/" and "C:\Games\" are kept as they are.
                var installPath = path.EndsWith('/') || path.EndsWith('\\')
                    ? path
                    : path + "/";
                // Written to key GamePath in section Game and saved at once, so the choice is kept
                // even if the launcher closes right after.
                Ini.SetString("GamePath", installPath, "Game");
                Ini.Save();
                Log("Install path set to: " + installPath);
                RefreshState();
            });
    }

    /// <summary>
    /// Prints to the Godot output and keeps a rolling console buffer of at most 200 lines. Adding
    /// the 201st line drops the oldest one.
    /// </summary>
    private void Log(string message)
    {
        GD.Print(message);
        _consoleLines.Add(message);
        if (_consoleLines.Count > 200) _consoleLines.RemoveAt(0);
        RefreshInfoBody();
    }

    private void ApplyLayout()
    {
        float screenW = Size.X;
        float screenH = Size.Y;

        // Size the display scale to the window first, so that everything laid out below
        // is laid out at the final scale rather than one frame behind it.
        LauncherScale.Update(new Vector2(screenW, screenH));
        // Applying the scale here, before any Px or Font call below, means every pixel value in
        // this pass is read at the new scale.
        ApplyScale();

        var screen = Size;

        // Reserve a fixed header height so the info-tab baseline doesn't hop when the
        // pipeline strip toggles visible/hidden (different row sets → different heights).
        bool hasDock = _launchDock != null;
        bool pipelineStripActive = hasDock &&
            (_pipeline.Running || (_downloadProgress != null && !_downloadProgress.IsComplete));
        // The layout supplies a position and size for the warning, action, info and settings
        // areas. It also takes the menu bar height and whether the dock and its strip are present.
        var layout = LauncherLayout.Build(
            Vector2.Zero, screen, _menuBarHeight, hasDock, pipelineStripActive);

        // The header column is the source of truth for the menu bar's width.
        float menuOffX = _headerCol.OffsetLeft;
        float edge = LauncherScale.Px(12f);
        _menuBar.Position = new Vector2(edge, edge);
        // Width is the header column's minimum width plus its left offset on both sides. For
        // example, a minimum width of 300 and an offset of 16 give 332.
        _menuBar.Size = new Vector2(_headerCol.GetCombinedMinimumSize().X + menuOffX * 2, _menuBarHeight);

        // Each edge tab is 88 scaled pixels tall around its anchor and 30 wide. The info tab
        // extends rightward from its anchor, and the settings tab extends leftward.
        _infoTab.OffsetTop = -LauncherScale.Px(44f);
        _infoTab.OffsetBottom = LauncherScale.Px(44f);
        _infoTab.OffsetRight = LauncherScale.Px(30f);
        _settingsTab.OffsetTop = -LauncherScale.Px(44f);
        _settingsTab.OffsetBottom = LauncherScale.Px(44f);
        _settingsTab.OffsetLeft = -LauncherScale.Px(30f);

        // Warning panel and art credit are positioned independently of the header
        // column; the credit sits just above the panel.
        _artCredit.Position = new Vector2(layout.WarningPos.X + 12, layout.WarningPos.Y - ArtCreditHeight);
        _artCredit.Size = new Vector2(layout.WarningSize.X - 24, ArtCreditHeight);
        _warningBasePos = layout.WarningPos;
        _warningPanel.Position = _warningBasePos;
        _warningPanel.Size = layout.WarningSize;
        _warningLabel.Position = new Vector2(10, 0);
        _warningLabel.Size = new Vector2(layout.WarningSize.X - 20, layout.WarningSize.Y);

        _actionBasePos = layout.ActionPos;
        _actionPanel.Position = _actionBasePos;
        _actionPanel.Size = layout.ActionSize;
        // With a dock, the dock fills the action panel and the standalone button and progress
        // controls keep their old geometry. Without one, the button, track and fill all take the
        // full action size, but the clip starts at zero width and shows nothing of what it holds.
        if (_launchDock != null)
        {
            _launchDock.Position = Vector2.Zero;
            _launchDock.Size = layout.ActionSize;
        }
        else
        {
            _primaryButton.Position = Vector2.Zero;
            _primaryButton.Size = layout.ActionSize;
            _progressTrack.Position = Vector2.Zero;
            _progressTrack.Size = layout.ActionSize;
            _progressClip.Position = Vector2.Zero;
            _progressClip.Size = new Vector2(0f, layout.ActionSize.Y);
            _progressFill.Position = Vector2.Zero;
            _progressFill.Size = _primaryButton.Size;
            // Build controls hang off the right edge of the action panel, of which
            // they are a direct child.
            if (_buildControls != null)
            {
                // Placed 10 scaled pixels to the right of the action panel's right edge, 240 wide
                // and as tall as the panel.
                _buildControls.Position = new Vector2(layout.ActionSize.X + LauncherScale.Px(10f), 0);
                _buildControls.Size = new Vector2(LauncherScale.Px(240f), layout.ActionSize.Y);
            }
        }

        _drawerBasePos = layout.InfoPos;
        _infoPanel.Position = _drawerBasePos;
        _infoPanel.Size = layout.InfoSize;

        _settingsDrawerBasePos = layout.SettingsPos;
        _settingsDrawer.Position = _settingsDrawerBasePos;
        _settingsDrawer.Size = layout.SettingsSize;
        // Rerun after the scale change so the update dots are sized and placed with the new pixel
        // values and tab rects.
        RefreshUpdateDots();
    }

    private void DismissDrawer()
    {
        // Fades the info panel out and slides it 28 pixels left over 0.16 seconds, with both
        // tweens running in parallel. The callback hides the panel and shows the edge tab again.
        var t = CreateTween();
        t.SetParallel(true);
        t.TweenProperty(_infoPanel, "modulate", new Color(1, 1, 1, 0), 0.16).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        t.TweenProperty(_infoPanel, "position", _drawerBasePos + new Vector2(-28, 0), 0.16).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        t.TweenCallback(Callable.From(() =>
        {
            _infoPanel.Visible = false;
            _infoTab.Visible = true;
        }));
    }

    private void ShowDrawer()
    {
        // The start state is set explicitly: fully transparent and 28 pixels left of the base. The
        // drawer therefore always animates from the same spot, whether or not a dismiss ran
        // before. It then eases in over 0.22 seconds.
        _infoTab.Visible = false;
        _infoPanel.Visible = true;
        _infoPanel.Modulate = new Color(1, 1, 1, 0);
        _infoPanel.Position = _drawerBasePos + new Vector2(-28, 0);
        var t = CreateTween();
        t.SetParallel(true);
        t.TweenProperty(_infoPanel, "modulate", Colors.White, 0.22).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        t.TweenProperty(_infoPanel, "position", _drawerBasePos, 0.22).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
    }

    private void DismissSettingsDrawer()
    {
        // The settings persist only when the drawer closes, so the INI is written
        // once rather than once per control touched.
        _settingsPanel.SaveIfDirty();
        var t = CreateTween();
        t.SetParallel(true);
        t.TweenProperty(_settingsDrawer, "modulate", new Color(1, 1, 1, 0), 0.16).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        // The settings drawer slides 24 pixels to the right, the opposite way from the info
        // drawer's 28 pixels to the left.
        t.TweenProperty(_settingsDrawer, "position", _settingsDrawerBasePos + new Vector2(24, 0), 0.16).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        t.TweenCallback(Callable.From(() =>
        {
            _settingsDrawer.Visible = false;
            _settingsTab.Visible = true;
        }));
    }

    private void ShowSettingsDrawer()
    {
        _settingsTab.Visible = false;
        _settingsDrawer.Visible = true;
        _settingsDrawer.Modulate = new Color(1, 1, 1, 0);
        // Mirrors ShowDrawer, but the drawer starts 24 pixels right of its base and eases back to
        // it.
        _settingsDrawer.Position = _settingsDrawerBasePos + new Vector2(24, 0);
        var t = CreateTween();
        t.SetParallel(true);
        t.TweenProperty(_settingsDrawer, "modulate", Colors.White, 0.22).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        t.TweenProperty(_settingsDrawer, "position", _settingsDrawerBasePos, 0.22).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
    }

    private void ToggleInfoDrawer()
    {
        // The choice rests only on the panel's Visible flag, which the show path sets to true at
        // once.
        if (_infoPanel.Visible) DismissDrawer();
        else ShowDrawer();
    }

    private void ToggleSettingsDrawer()
    {
        if (_settingsDrawer.Visible) DismissSettingsDrawer();
        else ShowSettingsDrawer();
    }

    private void RefreshState()
    {
        // On Android the whole refresh is delegated, so none of the desktop polling below runs.
        if (_phone != null)
        {
            RefreshAndroidState();
            return;
        }
        RefreshUpdateDots();
        var hasInstalledBuild = Installer.InstalledBuildExists();


        // Poll the pipeline
        var pipelineRunning = _pipeline.Running;

        // Poll the update download: commit its finished state once per pass, and build a
        // button label while it is actually running.
        if (_downloadProgress != null && _downloadProgress.IsComplete)
        {
            // A successful download leaves _updateError empty. A failed one stores the message and
            // logs it.
            _updateError = _downloadProgress.HasError ? _downloadProgress.GetErrorMessage() : string.Empty;
            if (_downloadProgress.HasError) Log("The update failed: " + _updateError);
            // Clearing the progress makes sure the finished download is committed only once. From
            // then on updateInProgress is false and the update dots can show again.
            _downloadProgress = null;
        }
        var updateInProgress = _downloadProgress != null && !_downloadProgress.IsComplete;
        var updateProgressLabel = updateInProgress
            ? ReleaseInstaller.BuildProgressButtonLabel(_downloadProgress)
            : string.Empty;
        var gameRunning = _launch.GameIsRunning;
        _lastGameRunning = gameRunning;

        if (_launchDock != null)
        {
                        // Builds one card state for each title in Engine_Title.All, sharing one
                        // snapshot of the pipeline label, status and fraction.
                        var phaseLabel = _pipeline.Label;
            var phaseStatus = _pipeline.DisplayStatus();
            var pipelineFraction = _pipeline.Fraction;
            var states = new Dictionary<Engine_Title, TitleCardState>();
            foreach (var t in Engine_Title.All)
            {
                var assetsExist = Installer.AssetsExist(t);
                var runtimeExists = Installer.TitleRuntimeExists(t);
                var displayVersion = string.Empty;
                // NeedsBuildCached is queried only when both the assets and the runtime exist.
                // Otherwise needsBuild is false and the reason passed on stays empty.
                var needsBuild = assetsExist && runtimeExists
                    && GameCodeBuild.NeedsBuildCached(t, out displayVersion);
                states[t] = GameLaunchDock.EvaluateCardState(
                    title: t,
                    assetsExist: assetsExist,
                    titleRuntimeExists: runtimeExists,
                    needsBuild: needsBuild,
                    needsBuildReason: displayVersion,
                    installedBuildExists: hasInstalledBuild,
                    downloadInProgress: updateInProgress,
                    downloadLabel: updateProgressLabel,
                    gameRunning: gameRunning,
                    runningGameTitle: _launch.RunningTitle,
                    pipelineRunning: pipelineRunning,
                    pipelineTitle: _pipeline.ActiveTitle,
                    pipelineLabel: phaseLabel,
                    pipelineStatus: phaseStatus,
                    pipelineFraction: pipelineFraction);
            }
            // The strip shows for either a pipeline run or a download, and the pipeline's label
            // wins when both are busy.
            var stripBusy = pipelineRunning || updateInProgress;
            var stripLabel = pipelineRunning
                ? ProgressLabel.BuildButtonLabel(phaseLabel, phaseStatus)
                : updateProgressLabel;
            // A download passes -1 instead of a fraction, so its progress reaches the strip only
            // through the label.
            var stripFrac = pipelineRunning ? pipelineFraction : -1f;
            // Keep the header height constant: only re-layout when the strip's
            // visibility flips, never on plain text/progress updates.
            var ctrl = _pipeline.Control;
            _launchDock.UpdateStates(
                states,
                showPipelineStrip: stripBusy,
                pipelineSummary: stripLabel,
                pipelineFraction: stripFrac,
                showBuildControls: ctrl != null,
                isPaused: ctrl?.IsPaused == true,
                isStopping: ctrl?.IsStopping == true);
            // For example, starting a build flips stripBusy from false to true and triggers one
            // re-layout. The progress ticks that follow change only text and fraction, so they
            // cause no further layout passes.
            if (stripBusy != _lastPipelineStripVisible)
            {
                _lastPipelineStripVisible = stripBusy;
                ApplyLayout();
            }
        }

        // Warning panel: shows the standing install-folder warning, unless an error from a
        // finished pipeline run takes its place.
        if (_warningLabel != null && _warningPanel != null)
        {
            // An error is shown only once the run has stopped. It is prefixed with the title's
            // Name and a colon when the failed run belonged to a title, and it takes precedence
            // over the screen warning.
            if (_pipeline.Error.Length > 0 && !_pipeline.Running)
            {
                var titlePrefix = _pipeline.LastErrorTitle != null ? _pipeline.LastErrorTitle.Name + ": " : string.Empty;
                _warningLabel.Text = titlePrefix + _pipeline.Error;
                _warningPanel.Visible = true;
            }
            else if (_screen.WarningText.Length > 0)
            {
                _warningLabel.Text = _screen.WarningText;
                _warningPanel.Visible = true;
            }
            else
            {
                _warningLabel.Text = string.Empty;
                _warningPanel.Visible = false;
            }
        }

        RefreshBuildControls();


        RefreshInfoBody();
        RefreshDebugDrawer();
    }

    private void BuildBuildControls()
    {
        // Created hidden and parented to the action panel, so ApplyLayout positions it relative to
        // that panel. Until this runs, RefreshBuildControls does nothing because the fields are
        // still null.
        _buildControls = new HBoxContainer
        {
            Visible = false,
        };
        _buildControls.AddThemeConstantOverride("separation", LauncherScale.Px(8f));
        _actionPanel.AddChild(_buildControls);

        _pauseBuildButton = MakeBuildControlButton("Pause", OnPauseBuildPressed);
        _buildControls.AddChild(_pauseBuildButton);
        _stopBuildButton = MakeBuildControlButton("Stop", OnStopBuildPressed);
        _buildControls.AddChild(_stopBuildButton);
    }

    private Button MakeBuildControlButton(string text, Action onPressed)
    {
        var btn = new Button
        {
            Text = text,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        // Every state gets a corner radius of 10 and a Gold colour whose alpha rises to 0.80 on
        // hover and drops to 0.35 when disabled, where the face is a dimmed OakDim.
        btn.AddThemeStyleboxOverride("normal", ButtonFace(
            _buttonStyle.Button,
            new Color(LauncherTokens.Gold, 0.55f),
            cornerRadius: 10));
        btn.AddThemeStyleboxOverride("hover", ButtonFace(
            _buttonStyle.ButtonHovered,
            new Color(LauncherTokens.Gold, 0.80f),
            cornerRadius: 10));
        btn.AddThemeStyleboxOverride("pressed", ButtonFace(
            _buttonStyle.ButtonActive,
            new Color(LauncherTokens.Gold, 0.55f),
            cornerRadius: 10));
        btn.AddThemeStyleboxOverride("disabled", ButtonFace(
            new Color(LauncherTokens.OakDim, 0.85f),
            new Color(LauncherTokens.Gold, 0.35f),
            cornerRadius: 10));
        btn.AddThemeStyleboxOverride("focus", FocusFace());
        // Cream text, not Gold, for the Pause/Stop labels.
        btn.AddThemeColorOverride("font_color", LauncherTokens.Cream);
        btn.AddThemeColorOverride("font_disabled_color", _infoStyle.TextDisabled);
        ApplyFont(btn, LauncherScale.Font(14f));
        btn.Pressed += onPressed;
        return btn;
    }

    private void RefreshBuildControls()
    {
        // With a dock these buttons stay hidden, because the dock receives the same pause and stop
        // state through UpdateStates.
        if (_buildControls == null || _pauseBuildButton == null || _stopBuildButton == null) return;
        if (_launchDock != null)
        {
            _buildControls.Visible = false;
            return;
        }
        var ctrl = _pipeline.Control;
        // Shown only while the pipeline exposes a control handle, which is when a run can be
        // paused or stopped.
        _buildControls.Visible = ctrl != null;
        if (ctrl == null) return;

        // Pause toggles between Pause/Resume with the matching label; both stay
        // disabled while a Stop is in flight so the runner thread can wind down.
        if (ctrl.IsPaused) _pauseBuildButton.Text = "Resume";
        else _pauseBuildButton.Text = "Pause";
        _pauseBuildButton.Disabled = ctrl.IsStopping;
        _stopBuildButton.Text = ctrl.IsStopping ? "Stopping..." : "Stop";
        _stopBuildButton.Disabled = ctrl.IsStopping;
    }

    private void OnPauseBuildPressed()
    {
        // Refreshes at once so the button labels flip to Resume or Stopping... without waiting for
        // the next refresh.
        _pipeline.TogglePause(Log);
        RefreshState();
    }

    private void OnStopBuildPressed()
    {
        _pipeline.Stop(Log);
        RefreshState();
    }

    private static Godot.Panel UpdateDot()
    {
        // The dot ignores the mouse so it never steals clicks from the tab it overlaps.
        var dot = new Godot.Panel
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
        };
        var face = new StyleBoxFlat { BgColor = new Color("#c62828") };
        // A corner radius of 64 is far larger than the 9-pixel dot, which turns the square into a
        // circle.
        face.SetCornerRadiusAll(64);
        face.BorderColor = new Color(LauncherTokens.ParchmentLit, 0.9f);
        face.SetBorderWidthAll(1);
        dot.AddThemeStyleboxOverride("panel", face);
        return dot;
    }

    private void RefreshUpdateDots()
    {
        // The Updates tab is found by name in DebugTabs. The method does nothing if that tab is
        // missing or the tab bar is not built or not yet populated.
        int updatesTab = Array.IndexOf(DebugTabs, "Updates");
        if (updatesTab < 0 || _settingsTabs == null || updatesTab >= _settingsTabs.TabCount) return;

        // On the first call, one dot is created on the tab bar and one on the settings edge tab.
        // The tab bar's Draw event is hooked once so the dot follows the tab whenever the bar
        // redraws.
        if (_updateTabDot == null)
        {
            _updateTabDot = UpdateDot();
            _settingsTabs.AddChild(_updateTabDot);
            _settingsTabs.Draw += RefreshUpdateDots;
            _updateEdgeDot = UpdateDot();
            _settingsTab.AddChild(_updateEdgeDot);
        }

        // Visible while an update is available and no download is running.
        bool show = _updates.UpdateAvailable && _downloadProgress == null;
        _updateTabDot.Visible = show;
        _updateEdgeDot.Visible = show;
        if (!show) return;

        float dotSize = LauncherScale.Px(9f);
        var tabRect = _settingsTabs.GetTabRect(updatesTab);
        _updateTabDot.Size = new Vector2(dotSize, dotSize);
        // The tab dot sits at the top of the Updates tab, 8 scaled pixels in from its right end.
        _updateTabDot.Position = new Vector2(tabRect.End.X - LauncherScale.Px(8f), tabRect.Position.Y);
        _updateEdgeDot.Size = new Vector2(dotSize, dotSize);
        // The edge dot is centred on the handle's left edge, half outside it, and 6 scaled pixels
        // down.
        _updateEdgeDot.Position = new Vector2(-dotSize * 0.5f, LauncherScale.Px(6f));
    }

    private void RefreshDebugDrawer()
    {
        if (RefreshAndroidDrawer()) return;
        if (_settingsTabs == null) return;

        // The current tab index is clamped into DebugTabs and turned into a name, so exactly one
        // panel is made visible. The fixed indices used by OnDockOverflowAction pick the intended
        // panel only while DebugTabs keeps that order.
        var tabName = DebugTabs[Mathf.Clamp(_settingsTabs.CurrentTab, 0, DebugTabs.Length - 1)];
        bool showSettings = tabName == "Settings";
        bool showModding = tabName == "Modding";
        bool showInstall = tabName == "Install";
        bool showSaves = tabName == "Saves";
        bool showUpdates = tabName == "Updates";

        _settingsPanel.Visible = showSettings;
        _moddingPanel.Visible = showModding;
        _reinstallPanel.Visible = showInstall;
        _savesPanel.Visible = showSaves;
        if (showSaves) _savesPanel.Refresh(_launch.GameIsRunning);

        _updatePanel.Visible = showUpdates;
        if (showUpdates)
        {
            bool downloading = _downloadProgress != null;
            // Installing is offered only when an update is available and nothing is downloading.
            // The last flag is true only when nothing is downloading, building or running.
            _updatePanel.SetState(
                DescribeUpdateState(downloading),
                DescribeInstalledBuild(),
                !downloading && _updates.UpdateAvailable,
                !downloading && !_pipeline.Running && !_launch.GameIsRunning);
        }

        if (showInstall)
        {
            bool running = _pipeline.Running;
            var selected = _reinstallPanel.SelectedTitle;
            // Progress and errors show only for the title they belong to; a run without a title shows for any.
            bool showProgress = running && (_pipeline.ActiveTitle == null || _pipeline.ActiveTitle == selected);
            bool showError = !running && _pipeline.Error.Length > 0
                && (_pipeline.LastErrorTitle == null || _pipeline.LastErrorTitle == selected);
            _reinstallPanel.Refresh(running, _launch.GameIsRunning);
            _reinstallPanel.SetBuildControls(
                showProgress && _pipeline.Control != null,
                _pipeline.Control?.IsPaused ?? false,
                _pipeline.Control?.IsStopping ?? false);
            _reinstallPanel.SetProgress(
                showProgress ? _pipeline.Label : string.Empty,
                showProgress ? _pipeline.DisplayStatus() : showError ? _pipeline.Status : string.Empty,
                showError ? _pipeline.Error : string.Empty);
        }
    }

    private void RefreshInfoBody()
    {
        if (_infoTabs == null || _infoBody == null) return;

        // Clearing the key forces a full rebuild when the desktop tabs come back after the Android
        // log.
        if (ShowAndroidInstallationLog()) { _infoBodyMadeFrom = string.Empty; return; }
        if (_infoTabList.Count == 0)
        {
            _infoBody.Text = string.Empty;
            _infoBodyMadeFrom = string.Empty;
            return;
        }
        // The clamp guards against a current tab of -1 or one past the end of the list.
        var index = Mathf.Clamp(_infoTabs.CurrentTab, 0, _infoTabList.Count - 1);
        var tab = _infoTabList[index];

        // A fetch that lands has to repaint, and flipping the flag alone does not: the key below would
        // not change, and the cached label would stand. Everything the writer can show is in the key.
        var state = string.Join('|', new object[]
        {
            _infoTabs.CurrentTab, tab.Source, LauncherScale.Font(100f),
            _commitsLoading, _commitsLoaded, _commits.Count,
            _contributorsLoading, _contributorsLoaded, _contributors.Count,
            _news.AvatarGeneration
        });
        // For example, when commits finish loading, _commitsLoading goes from True to False and
        // _commitsLoaded from False to True, so the key changes and the writer runs once. A repeat
        // call with nothing changed returns here. The scaled font size is in the key so that a
        // rescale also forces a rebuild.
        if (state == _infoBodyMadeFrom) return;
        _infoBodyMadeFrom = state;

        switch (tab.Source)
        {
            case LauncherInfoSource.ProjectChangeLog: WriteChangeLog(); break;
            case LauncherInfoSource.ProjectContributors: WriteCredits(); break;
            // Tabs that are not fetched from GitHub show their static Text.
            default: _infoBody.Text = tab.Text; break;
        }
    }

    private void WriteChangeLog()
    {
        // The checks run in order: still loading, then failed, then empty, and only after those
        // the list itself. A failed fetch leaves _commitsLoaded false, so it shows the error
        // notice rather than the empty one.
        if (_commitsLoading)
        {
            LauncherNews.WriteNotice(_infoBody, "Fetching the latest changes from GitHub...", string.Empty);
            return;
        }
        if (!_commitsLoaded)
        {
            LauncherNews.WriteNotice(_infoBody, "The change log could not be loaded from GitHub.",
                "Check your connection, or reopen the launcher.", isError: true);
            return;
        }
        if (_commits.Count == 0)
        {
            LauncherNews.WriteNotice(_infoBody, "No changes are listed for this project yet.", string.Empty);
            return;
        }
        LauncherNews.WriteChangeLog(_infoBody, _commits);
    }

    private void WriteCredits()
    {
        // The same order as the change log: loading, failed, empty, then the list.
        if (_contributorsLoading)
        {
            LauncherNews.WriteNotice(_infoBody, "Loading the contributors from GitHub...", string.Empty);
            return;
        }
        if (!_contributorsLoaded)
        {
            LauncherNews.WriteNotice(_infoBody, "The contributors could not be loaded from GitHub.",
                "Check your connection, or reopen the launcher.", isError: true);
            return;
        }
        if (_contributors.Count == 0)
        {
            LauncherNews.WriteNotice(_infoBody, "No contributors are listed for this project yet.", string.Empty);
            return;
        }
        _news.WriteCredits(_infoBody, _contributors);
    }

    private async void InitPatches()
    {
        // Whatever the fetch returns is handed straight to the patch set. Showing the window is
        // deferred so the node is added from the main loop rather than from the await
        // continuation.
        var json = await GitHubApi.HttpGetAsync(PatchSource.GetPatchesLocation());
        _patches.Init(json);
        CallDeferred(nameof(ShowPatchesWindowIfAny));
    }

    private void ShowPatchesWindowIfAny()
    {
        // Never in the editor, and only when there is at least one patch.
        if (Engine.IsEditorHint() || !_patches.HasPatches) return;
        var win = new PatchesWindow(_patches, null, LauncherScale.Font(14f), _patchesStyle);
        AddChild(win);
        AnimateIn(win);
    }

    /// <summary>
    /// The stages run one after another: commits, then contributors, then avatars. Each stage sets
    /// its flags and defers a repaint. A null result from a fetch means failure: the list becomes
    /// empty and its Loaded flag stays false.
    /// </summary>
    private async void FetchGitHubData()
    {
        var repo = GitHubApi.GetRepositoryName();
        var branch = GitHubApi.GetRepositoryBranch();

        // The change log is the project's own commit history on GitHub.
        var commits = await GitHubApi.FetchCommitsAsync(repo, branch);
        _commits = commits ?? [];
        _commitsLoaded = commits != null;
        _commitsLoading = false;
        CallDeferred(nameof(RefreshInfoBody));

        // Then the people behind it, from the same repository.
        var contributors = await GitHubApi.FetchContributorsAsync(repo);
        _contributors = contributors ?? [];
        _contributorsLoaded = contributors != null;
        _contributorsLoading = false;
        CallDeferred(nameof(RefreshInfoBody));


        // RefreshInfoBody is passed as the callback for each avatar batch. Those repaints take
        // effect because AvatarGeneration is part of the info body's key.
        await _news.LoadAvatarsAsync(_contributors, RefreshInfoBody);
    }

    private void OnDockPrimaryAction(Engine_Title title, TitleCardActionKind action)
    {
        // Ignored in the editor. Otherwise the title is made active and saved before any action,
        // so code that reads Engine_Title.Active acts on the clicked card. DownloadRuntime does
        // not use the title.
        if (Engine.IsEditorHint()) return;
        RememberActiveAndScopedTitle(title);
        switch (action)
        {
            case TitleCardActionKind.Install:
                StartInstallFlow(title);
                break;
            case TitleCardActionKind.BuildGameCode:
                StartGameCodeBuild(title);
                break;
            case TitleCardActionKind.DownloadRuntime:
                StartUpdateInstall();
                break;
            case TitleCardActionKind.Play:
                ExecutePrimaryForTitle(title, elevate: false);
                break;
        }
    }

    private void OnDockOverflowAction(Engine_Title title, TitleCardOverflowAction action)
    {
        // Every overflow action selects the title for management, but only RunAsAdmin also makes
        // it the active title.
        SetSelectedManageTitle(title);
        switch (action)
        {
            case TitleCardOverflowAction.RunAsAdmin:
                RememberActiveAndScopedTitle(title);
                ExecutePrimaryForTitle(title, elevate: true);
                break;
            case TitleCardOverflowAction.OpenDataFolder:
                OpenTitleDataFolder(title);
                break;
            case TitleCardOverflowAction.ManageInstall:
                OpenDrawerToTab(2, title);
                break;
            case TitleCardOverflowAction.ManageMods:
                OpenDrawerToTab(1, title);
                break;
            case TitleCardOverflowAction.ViewSaves:
                OpenDrawerToTab(3, title);
                break;
        }
    }

    private void OpenDrawerToTab(int tabIndex, Engine_Title title)
    {
        // The tab is switched and the panels refreshed before the drawer is shown, so it slides in
        // with the right panel. If the drawer is already open, only the tab changes.
        SetSelectedManageTitle(title);
        _settingsTabs.CurrentTab = tabIndex;
        RefreshDebugDrawer();
        if (!_settingsDrawer.Visible)
            ShowSettingsDrawer();
    }

    private void RememberActiveAndScopedTitle(Engine_Title title)
    {
        // The title key is saved under TitleSection right away, so it survives a restart.
        Engine_Title.Active = title;
        Ini.SetString(ActiveTitleKey, title.Key, TitleSection);
        Ini.Save();
        SetSelectedManageTitle(title);
    }

    private void OnPrimaryPressed()
    {
        // The Android path is checked before the editor guard. The desktop path plays the active
        // title without elevation.
        if (_phone != null)
        {
            PrimaryAndroid();
            return;
        }
        if (Engine.IsEditorHint()) return;
        ExecutePrimaryForTitle(Engine_Title.Active, elevate: false);
    }
}
