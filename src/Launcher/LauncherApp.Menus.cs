/*
 * Styles the launcher's Godot controls, builds its top menus and wires the drawer tabs for
 * whichever game title is active. ApplyStyles reads the active title screen into _screen, then
 * builds StyleBoxFlat faces, subscribes handlers and, when _phone is null, replaces the primary
 * button and progress bar with a GameLaunchDock. Picking a game from the menu goes through
 * SwitchTitle, which persists the choice, clears cached build status and calls ApplyTitleScreen to
 * reload wordmark, backgrounds, info tabs and about links from the new screen. Menu item ids are
 * list indices, so each IdPressed handler resolves its target at press time.
 */
using System;
using Godot;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Platform = Peldelix.Launcher.Core.Platform;


namespace Peldelix.Launcher;

public partial class LauncherApp : Control
{
	/// <summary>
	/// Sets theme overrides and event handlers on the controls. It reads _screen, _phone,
	/// _buttonStyle and _infoStyle, so those must be ready before it runs.
	/// </summary>
	void ApplyStyles()
	{
		// Must be set first, because ApplyBackgrounds, ApplyWordmark and the warning text below
		// all read _screen.
		_screen = LauncherTitleScreen.Active;

		ApplyBackgrounds();

		var menuBarStyle = GlassCard();
		menuBarStyle.BgColor = LauncherTokens.SlateGlass;
		menuBarStyle.BorderColor = new Color(1, 1, 1, 0.22f);
		_menuBar.AddThemeStyleboxOverride("panel", menuBarStyle);
		_gameMenu.Visible = false;

		_wordmark.BbcodeEnabled = true;
		_wordmark.FitContent = true;
		_wordmark.AutowrapMode = TextServer.AutowrapMode.Off;
		// Clears only the minimum width and keeps the current minimum height, so FitContent with
		// wrapping off sets the wordmark's width from its text.
		_wordmark.CustomMinimumSize = new Vector2(0, _wordmark.CustomMinimumSize.Y);
		ApplyWordmark();
		_wordmark.MouseFilter = MouseFilterEnum.Ignore;
		_wordmark.VerticalAlignment = VerticalAlignment.Center;
		_wordmark.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.65f));
		_wordmark.AddThemeConstantOverride("shadow_offset_x", 1);
		_wordmark.AddThemeConstantOverride("shadow_offset_y", 2);

		// The normal and hover faces use the same margins, corner radius and border width, so
		// button text does not move when the pointer enters; only the colours change.
		var menuButtonStyle = new StyleBoxFlat
		{
			BgColor = LauncherTokens.InkGlass,
			BorderColor = new Color(LauncherTokens.Gold, 0.35f)
		};
		menuButtonStyle.ContentMarginLeft = 10;
		menuButtonStyle.ContentMarginRight = 10;
		menuButtonStyle.ContentMarginTop = 4;
		menuButtonStyle.ContentMarginBottom = 4;
		menuButtonStyle.SetCornerRadiusAll(6);
		menuButtonStyle.SetBorderWidthAll(1);
		var menuHover = new StyleBoxFlat
		{
			BgColor = new Color(LauncherTokens.Oak, 0.72f),
			BorderColor = new Color(LauncherTokens.Gold, 0.7f)
		};
		menuHover.ContentMarginLeft = 10;
		menuHover.ContentMarginRight = 10;
		menuHover.ContentMarginTop = 4;
		menuHover.ContentMarginBottom = 4;
		menuHover.SetCornerRadiusAll(6);
		menuHover.SetBorderWidthAll(1);
		foreach (var button in new[] { _gameMenu, _fileMenu, _aboutMenu })
		{
			button.MouseDefaultCursorShape = CursorShape.PointingHand;
			button.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
			button.AddThemeColorOverride("font_color", LauncherTokens.Cream);
			button.AddThemeColorOverride("font_hover_color", LauncherTokens.GoldBright);
			button.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.6f));
			button.AddThemeConstantOverride("shadow_offset_x", 1);
			button.AddThemeConstantOverride("shadow_offset_y", 1);
			button.AddThemeStyleboxOverride("normal", menuButtonStyle);
			button.AddThemeStyleboxOverride("hover", menuHover);
			// Pressed reuses the hover face, so a held button looks the same as a hovered one.
			button.AddThemeStyleboxOverride("pressed", menuHover);
			button.AddThemeStyleboxOverride("focus", FocusFace());
		}

		var warningPanelStyle = new StyleBoxFlat
		{
			BgColor = LauncherTokens.InkGlass,
			BorderColor = new Color(LauncherTokens.Gold, 0.18f),
		};
		// A radius far larger than the panel's height makes the short ends fully round.
		warningPanelStyle.SetCornerRadiusAll(999);
		warningPanelStyle.SetBorderWidthAll(1);
		warningPanelStyle.ContentMarginLeft = 16;
		warningPanelStyle.ContentMarginRight = 16;
		_warningPanel.AddThemeStyleboxOverride("panel", warningPanelStyle);
		// An empty WarningText leaves the label's existing text in place rather than clearing it,
		// so visibility below depends on whatever text the label already holds.
		if (_screen.WarningText.Length != 0)
		{
			_warningLabel.Text = _screen.WarningText;
		}
		_warningPanel.Visible = _warningLabel.Text.Length > 0;
		_warningLabel.HorizontalAlignment = HorizontalAlignment.Center;
		_warningLabel.AddThemeColorOverride("font_color", new Color(LauncherTokens.Cream, 0.82f));

		// A fully transparent fill, so only the children of the action panel are drawn.
		_actionPanel.AddThemeStyleboxOverride("panel", Fill(new Color(0, 0, 0, 0), null));
		_primaryButton.MouseDefaultCursorShape = CursorShape.PointingHand;
		_primaryButton.AddThemeStyleboxOverride("normal",
			ButtonFace(_buttonStyle.Button, new Color(LauncherTokens.Gold, 0.55f), new Color(LauncherTokens.Gold, 0.2f), 10));
		_primaryButton.AddThemeStyleboxOverride("hover",
			ButtonFace(_buttonStyle.ButtonHovered, new Color(LauncherTokens.Gold, 0.8f), new Color(LauncherTokens.Gold, 0.38f), 14));
		_primaryButton.AddThemeStyleboxOverride("pressed",
			ButtonFace(_buttonStyle.ButtonActive, new Color(LauncherTokens.Gold, 0.55f), null, 10));
		_primaryButton.AddThemeStyleboxOverride("disabled",
			ButtonFace(new Color(LauncherTokens.OakDim, 0.85f), new Color(LauncherTokens.Gold, 0.35f), null, 10));

		// Track and fill share the same fade offsets and alphas and differ only in opacity, so
		// both edges fade alike.
		_progressTrack.Texture = FadeTexture(new Color(LauncherTokens.Gold, 0.18f), EdgeFadeOffsets, EdgeFadeAlphas);
		_progressFill.Texture = FadeTexture(new Color(LauncherTokens.Gold, 0.85f), EdgeFadeOffsets, EdgeFadeAlphas);

		_primaryButton.AddThemeColorOverride("font_color", LauncherTokens.Cream);
		_primaryButton.AddThemeColorOverride("font_disabled_color", _infoStyle.TextDisabled);
		_primaryButton.Pressed += OnPrimaryPressed;
		// Called after the Pressed subscription above, so both handlers are attached before the
		// button is used.
		WirePrimaryButtonInteractions();
		_primaryButton.ClipText = true;
		_primaryButton.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;

		// Build controls are created only when _phone is set; the non-phone branch below checks
		// _buildControls for null before hiding them.
		if (_phone != null)
		{
			BuildBuildControls();
		}

		ApplySystemFont(_artCredit, LauncherScale.Font(12));
		_artCredit.AddThemeColorOverride("font_color", new Color(LauncherTokens.Cream, 0.72f));
		_artCredit.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.75f));
		_artCredit.AddThemeConstantOverride("shadow_offset_x", 1);

		var infoStyle = GlassCard();
		infoStyle.BgColor = LauncherTokens.ParchmentGlassStrong;
		infoStyle.ContentMarginLeft = 24;
		infoStyle.ContentMarginRight = 24;
		infoStyle.ContentMarginTop = 16;
		infoStyle.ContentMarginBottom = 24;
		_infoPanel.AddThemeStyleboxOverride("panel", infoStyle);
		// The info drawer starts open only when _phone is set; the matching tab button further
		// down is shown only while the drawer is hidden.
		_infoPanel.Visible = _phone != null;

		_drawerClose.MouseDefaultCursorShape = CursorShape.PointingHand;
		_drawerClose.AddThemeColorOverride("font_color", LauncherTokens.SepiaInk);
		_drawerClose.AddThemeColorOverride("font_hover_color", LauncherTokens.GoldInk);
		_drawerClose.AddThemeStyleboxOverride("normal", new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0) });
		_drawerClose.AddThemeStyleboxOverride("hover", new StyleBoxFlat { BgColor = new Color(LauncherTokens.Gold, 0.22f) });
		_drawerClose.AddThemeStyleboxOverride("pressed", new StyleBoxFlat { BgColor = new Color(LauncherTokens.Gold, 0.35f) });
		_drawerClose.AddThemeStyleboxOverride("focus", FocusFace());
		_drawerClose.Pressed += DismissDrawer;
		_infoTitle.AddThemeColorOverride("font_color", _infoStyle.Text);
		var titleDivider = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0) };
		titleDivider.BorderColor = _infoStyle.Border;
		titleDivider.BorderWidthBottom = 2;
		titleDivider.ContentMarginBottom = 4;
		_infoTitle.AddThemeStyleboxOverride("normal", titleDivider);
		_infoTabs.MouseDefaultCursorShape = CursorShape.PointingHand;
		_infoTabs.AddThemeStyleboxOverride("tab_selected", TabFill(LauncherTokens.Gold, 2));
		_infoTabs.AddThemeStyleboxOverride("tab_unselected", TabFill(new Color(0, 0, 0, 0), 0));
		_infoTabs.AddThemeStyleboxOverride("tab_hovered", TabFill(LauncherTokens.Sepia, 1));
		_infoTabs.AddThemeConstantOverride("h_separation", 12);
		_infoTabs.AddThemeColorOverride("font_selected_color", LauncherTokens.GoldInk);
		_infoTabs.AddThemeColorOverride("font_unselected_color", LauncherTokens.SepiaInk);
		var infoBodyStyle = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0) };
		infoBodyStyle.ContentMarginLeft = 4;
		infoBodyStyle.ContentMarginRight = 4;
		infoBodyStyle.ContentMarginTop = 8;
		infoBodyStyle.ContentMarginBottom = 8;
		_bodyScroll.AddThemeStyleboxOverride("panel", infoBodyStyle);
		_bodyScroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
		_infoBody.FitContent = true;
		_infoBody.AddThemeColorOverride("default_color", _infoStyle.Text);
		_infoBody.AddThemeConstantOverride("line_separation", 5);

		var settingsStyle = new StyleBoxFlat { BgColor = LauncherTokens.ParchmentGlassStrong };
		settingsStyle.BorderColor = new Color(LauncherTokens.Gold, 0.55f);
		settingsStyle.SetBorderWidthAll(1);
		settingsStyle.SetCornerRadiusAll(10);
		settingsStyle.ShadowColor = new Color(0, 0, 0, 0.45f);
		settingsStyle.ShadowSize = 20;
		settingsStyle.ShadowOffset = new Vector2(0, 6);
		settingsStyle.ContentMarginLeft = 24;
		settingsStyle.ContentMarginRight = 24;
		settingsStyle.ContentMarginTop = 16;
		settingsStyle.ContentMarginBottom = 24;
		_settingsDrawer.AddThemeStyleboxOverride("panel", settingsStyle);
		_settingsDrawer.Visible = _phone != null;
		_settingsTitle.AddThemeColorOverride("font_color", _infoStyle.Text);
		var settingsDivider = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0) };
		settingsDivider.BorderColor = _infoStyle.Border;
		settingsDivider.BorderWidthBottom = 2;
		settingsDivider.ContentMarginBottom = 4;
		_settingsTitle.AddThemeStyleboxOverride("normal", settingsDivider);
		_settingsTabs.MouseDefaultCursorShape = CursorShape.PointingHand;
		_settingsTabs.AddThemeStyleboxOverride("tab_selected", TabFill(LauncherTokens.Gold, 2));
		_settingsTabs.AddThemeStyleboxOverride("tab_unselected", TabFill(new Color(0, 0, 0, 0), 0));
		_settingsTabs.AddThemeStyleboxOverride("tab_hovered", TabFill(LauncherTokens.Sepia, 1));
		_settingsTabs.AddThemeConstantOverride("h_separation", 12);
		_settingsTabs.AddThemeColorOverride("font_selected_color", LauncherTokens.GoldInk);
		_settingsTabs.AddThemeColorOverride("font_unselected_color", LauncherTokens.SepiaInk);
		_settingsClose.MouseDefaultCursorShape = CursorShape.PointingHand;
		_settingsClose.AddThemeColorOverride("font_color", LauncherTokens.SepiaInk);
		_settingsClose.AddThemeColorOverride("font_hover_color", LauncherTokens.GoldInk);
		_settingsClose.AddThemeStyleboxOverride("normal", new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0) });
		_settingsClose.AddThemeStyleboxOverride("hover", new StyleBoxFlat { BgColor = new Color(LauncherTokens.Gold, 0.22f) });
		_settingsClose.AddThemeStyleboxOverride("pressed", new StyleBoxFlat { BgColor = new Color(LauncherTokens.Gold, 0.35f) });
		_settingsClose.AddThemeStyleboxOverride("focus", FocusFace());
		_settingsClose.Pressed += DismissSettingsDrawer;

		StyleTab(_infoTab, "i", false);
		// The third argument is the only difference between the two tab buttons besides their
		// glyph.
		StyleTab(_settingsTab, "⚙", true);
		_infoTab.Pressed += ToggleInfoDrawer;
		_settingsTab.Pressed += ToggleSettingsDrawer;
		// Each tab button is visible exactly when its drawer is not, so one of the pair is always
		// on screen.
		_infoTab.Visible = !_infoPanel.Visible;
		_settingsTab.Visible = !_settingsDrawer.Visible;

		// The three manage panels are seeded with the current selection before they are
		// subscribed, so seeding does not call back into SetSelectedManageTitle.
		_moddingPanel.SetTitle(_selectedManageTitle);
		_reinstallPanel.SetTitle(_selectedManageTitle);
		_savesPanel.SetTitle(_selectedManageTitle);
		_moddingPanel.TitleChanged += SetSelectedManageTitle;
		_reinstallPanel.TitleChanged += SetSelectedManageTitle;
		_savesPanel.TitleChanged += SetSelectedManageTitle;
		// After a mod change the settings panel reloads for the current title before RefreshState
		// recomputes the launcher state.
		_moddingPanel.ModsChanged += () =>
		{
			_settingsPanel.ReloadForTitle();
			RefreshState();
		};

		// Without _phone, the primary button, progress bar and build controls are hidden and the
		// GameLaunchDock takes over their actions; it is added to the tree before Configure is
		// called.
		if (_phone == null)
		{
			_primaryButton.Visible = false;
			_progressTrack.Visible = false;
			_progressClip.Visible = false;
			if (_buildControls != null)
			{
				_buildControls.Visible = false;
			}
			_launchDock = new GameLaunchDock();
			_actionPanel.AddChild(_launchDock);
			_launchDock.Configure(_font, _buttonStyle, _infoStyle);
			_launchDock.PrimaryActionRequested += OnDockPrimaryAction;
			_launchDock.OverflowActionRequested += OnDockOverflowAction;
			_launchDock.PauseBuildRequested += OnPauseBuildPressed;
			_launchDock.StopBuildRequested += OnStopBuildPressed;
			_reinstallPanel.ReinstallRequested += StartInstallFlow;
			_reinstallPanel.BuildGameCodeRequested += StartGameCodeBuild;
			_reinstallPanel.PauseBuildRequested += OnPauseBuildPressed;
			// Resume is routed to the same handler as pause.
			_reinstallPanel.ResumeBuildRequested += OnPauseBuildPressed;
			_reinstallPanel.StopBuildRequested += OnStopBuildPressed;
			_reinstallPanel.CompileShadersRequested += StartShaderBuild;
			_reinstallPanel.BuildModernizedAssetsRequested += StartAssetPrebuild;
			_reinstallPanel.UninstallRequested += OnUninstallTitle;
			// The new channel is stored before the check starts, so StartUpdateCheck uses the
			// channel just chosen.
			_updatePanel.ChannelChanged += channel =>
			{
				ReleaseUpdates.Channel = channel;
				StartUpdateCheck("Update check: ", false);
			};
			_updatePanel.CheckRequested += () => StartUpdateCheck("Update check: ", false);
			_updatePanel.InstallRequested += StartUpdateInstall;
		}

		// Runs last, after every override above is in place.
		ApplyScale();
	}

	/// <summary>
	/// If OnPhoneManageTitleSelected returns true, it has handled the choice and the local
	/// selection and panels stay unchanged; otherwise all three panels are moved to the new title
	/// and the debug drawer is refreshed.
	/// </summary>
	void SetSelectedManageTitle(Engine_Title title)
	{
		if (OnPhoneManageTitleSelected(title))
		{
			return;
		}
		_selectedManageTitle = title;
		_moddingPanel.SetTitle(title);
		_reinstallPanel.SetTitle(title);
		_savesPanel.SetTitle(title);
		RefreshDebugDrawer();
	}

	/// <summary>
	/// Builds the three menus and applies the popup style to each. The about handler is attached
	/// once here and reads _aboutLinks at press time, so PopulateAboutMenu can rebuild the list on
	/// a title switch without re-subscribing; ids outside the list are ignored.
	/// </summary>
	void WireMenus()
	{
		PopulateGameMenu();
		// The file menu's item list depends on whether _phone is null.
		PopulateMenu(_fileMenu, _phone == null ? FileMenuItems : AndroidFileMenuItems, OnFileMenu);
		_aboutMenu.GetPopup().IdPressed += id =>
		{
			int i = (int)id;
			if (i >= 0 && i < _aboutLinks.Count)
			{
				Platform.TryOpenUrl(_aboutLinks[i].Url);
			}
		};
		PopulateAboutMenu();
		StylePopup(_gameMenu.GetPopup());
		StylePopup(_fileMenu.GetPopup());
		StylePopup(_aboutMenu.GetPopup());
	}

	/// <summary>
	/// Adds one radio item per entry in Engine_Title.All, with id equal to its index, so a pressed
	/// id maps straight back to Engine_Title.All[id].
	/// </summary>
	void PopulateGameMenu()
	{
		var popup = _gameMenu.GetPopup();
		popup.Clear();
		for (int i = 0; i < Engine_Title.All.Count; i++)
		{
			popup.AddRadioCheckItem(PhoneTitleLabel(Engine_Title.All[i]), i);
		}
		popup.IdPressed += id =>
		{
			int i = (int)id;
			if (i >= 0 && i < Engine_Title.All.Count)
			{
				SwitchTitle(Engine_Title.All[i]);
			}
		};
		RefreshGameMenu();
	}

	/// <summary>
	/// Item i matches Engine_Title.All[i] because PopulateGameMenu cleared the popup and added
	/// items in that order. The object casts force reference comparison, so exactly the active
	/// instance is checked.
	/// </summary>
	void RefreshGameMenu()
	{
		var popup = _gameMenu.GetPopup();
		for (int i = 0; i < Engine_Title.All.Count; i++)
		{
			popup.SetItemChecked(i, (object)Engine_Title.All[i] == (object)Engine_Title.Active);
		}
		_gameMenu.Text = Engine_Title.Active.Name;
	}

	void ApplyWordmark()
	{
		_wordmark.Text = _screen.Wordmark;
	}

	/// <summary>
	/// Gathers each title's about links in the order of Engine_Title.All, then the shared links,
	/// dropping any URL already seen regardless of letter case. The first link for a URL keeps its
	/// label: if two titles list the same URL in different case, only the first title's entry
	/// appears. Popup ids are indices into _aboutLinks.
	/// </summary>
	void PopulateAboutMenu()
	{
		_aboutLinks.Clear();
		var seenUrls = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var title in Engine_Title.All)
		{
			foreach (var link in LauncherTitleScreen.For(title).AboutLinks)
			{
				if (seenUrls.Add(link.Url))
				{
					_aboutLinks.Add(link);
				}
			}
		}

		foreach (var link in SharedAboutLinks)
		{
			if (seenUrls.Add(link.Url))
			{
				_aboutLinks.Add(link);
			}
		}
		var popup = _aboutMenu.GetPopup();
		popup.Clear();
		for (int i = 0; i < _aboutLinks.Count; i++)
		{
			popup.AddItem(_aboutLinks[i].Label, i);
		}
	}

	/// <summary>
	/// A fresh BackgroundManager is built from the current screen's backgrounds each time, and the
	/// art credit is updated after Initialize.
	/// </summary>
	void ApplyBackgrounds()
	{
		_backgrounds = new BackgroundManager(_background, _backgroundNext, _screen.Backgrounds);
		_backgrounds.Initialize();
		UpdateArtCredit();
	}

	/// <summary>
	/// An empty tab list hides the tab bar, but the body is still refreshed.
	/// </summary>
	void ApplyInfoTabs()
	{
		_infoTabList = _screen.InfoTabs;
		_infoTabs.ClearTabs();
		foreach (var tab in _infoTabList)
		{
			_infoTabs.AddTab(tab.Name);
		}
		_infoTabs.Visible = _infoTabList.Count != 0;
		RefreshInfoBody();
	}

	/// <summary>
	/// Reloads everything that comes from the active title screen. ApplyLayout is deferred with
	/// CallDeferred, so it runs after this call chain has finished changing text, backgrounds and
	/// tabs.
	/// </summary>
	void ApplyTitleScreen()
	{
		_screen = LauncherTitleScreen.Active;
		ApplyWordmark();
		CallDeferred(MethodName.ApplyLayout);
		ApplyBackgrounds();
		ApplyInfoTabs();
		PopulateAboutMenu();
		// The window title is set only outside the editor.
		if (!Engine.IsEditorHint())
		{
			DisplayServer.WindowSetTitle(_screen.WindowTitle);
		}
		_settingsPanel.ReloadForTitle();
		_moddingPanel.ReloadForTitle();
		ApplyScale();
	}

	/// <summary>
	/// Selecting the already active title does nothing. While a pipeline run, a running game or an
	/// Android install is in progress, the switch is refused and the menu is redrawn so it still
	/// shows the title that remains active.
	/// </summary>
	void SwitchTitle(Engine_Title title)
	{
		if ((object)title == (object)Engine_Title.Active)
		{
			return;
		}
		if (_pipeline.Running || _launch.GameIsRunning || AndroidInstalling)
		{
			Log("Finish the running install or build, or close the game, before switching to " + title.Name + ".");
			RefreshGameMenu();
			return;
		}

		// The choice is saved to the ini and the cached reinstall, game-code and texture status is
		// invalidated before ApplyTitleScreen and RefreshState run, so they read the new title's
		// status rather than stale values.
		Engine_Title.Active = title;
		Ini.SetString(ActiveTitleKey, title.Key, TitleSection);
		Ini.Save();
		Installer.InvalidateReinstallStepStatus();
		Peldelix.Launcher.Recompile.GameCodeBuild.InvalidateStatus();
		Peldelix.Textures.Engine_TexSettings.Invalidate();
		RefreshGameMenu();
		ApplyTitleScreen();
		ReloadAndroidTitle();
		Log("Switched to " + title.Name + ".");
		RefreshState();
		RefreshDebugDrawer();
	}

	/// <summary>
	/// Gives a popup a bordered, shadowed panel and a hover row in the info style. The hover and
	/// normal font colours are the same, so only the row background marks the hovered item.
	/// </summary>
	void StylePopup(PopupMenu popup)
	{
		var panel = new StyleBoxFlat
		{
			BgColor = _infoStyle.PopupBg,
			BorderColor = _infoStyle.Border,
		};
		panel.SetBorderWidthAll(1);
		panel.ShadowColor = new Color(0, 0, 0, 0.4f);
		panel.ShadowSize = 14;
		panel.ContentMarginLeft = 4;
		panel.ContentMarginRight = 4;
		panel.ContentMarginTop = 4;
		panel.ContentMarginBottom = 4;
		popup.AddThemeStyleboxOverride("panel", panel);

		var hover = new StyleBoxFlat { BgColor = _infoStyle.Header };
		hover.ContentMarginLeft = 8;
		hover.ContentMarginRight = 8;
		hover.ContentMarginTop = 2;
		hover.ContentMarginBottom = 2;
		popup.AddThemeStyleboxOverride("hover", hover);

		popup.AddThemeFontSizeOverride("font_size", LauncherScale.Font(14));
		popup.AddThemeColorOverride("font_color", _infoStyle.Text);
		popup.AddThemeColorOverride("font_hover_color", _infoStyle.Text);
		popup.AddThemeColorOverride("font_separator_color", _infoStyle.Separator);
		popup.AddThemeColorOverride("font_disabled_color", _infoStyle.TextDisabled);
	}

	/// <summary>
	/// An empty string in items becomes a separator but still takes a slot in labels, so ids stay
	/// equal to positions. For { "Open", "", "Quit" }, Open gets id 0, the separator takes slot 1
	/// and Quit gets id 2; pressing Quit passes "Quit" to onSelected. The empty-label check means a
	/// separator slot never reaches onSelected.
	/// </summary>
	static void PopulateMenu(MenuButton button, string[] items, Action<string> onSelected)
	{
		var popup = button.GetPopup();
		popup.Clear();
		var labels = new System.Collections.Generic.List<string>();
		foreach (var label in items)
		{
			if (label.Length == 0)
			{
				popup.AddSeparator();
				labels.Add(string.Empty);
			}
			else
			{
				popup.AddItem(label, labels.Count);
				labels.Add(label);
			}
		}
		popup.IdPressed += id =>
		{
			int i = (int)id;
			if (i >= 0 && i < labels.Count && labels[i].Length != 0)
			{
				onSelected(labels[i]);
			}
		};
	}

	/// <summary>
	/// Info tabs come from the active screen, while the settings tabs are a fixed list from
	/// DebugTabs. On a tab change each drawer refreshes its content first and then runs its
	/// fade-in.
	/// </summary>
	void WireTabs()
	{
		ApplyInfoTabs();
		_infoTabs.TabChanged += _ =>
		{
			RefreshInfoBody();
			FadeInNewsContent();
		};

		_settingsTabs.ClearTabs();
		foreach (var tab in DebugTabs)
		{
			_settingsTabs.AddTab(tab);
		}
		_settingsTabs.TabChanged += _ =>
		{
			RefreshDebugDrawer();
			FadeInTabContent();
		};
	}

}
