/*
 * Sets up the launcher's main control. It looks up the scene's child nodes, finds the launcher,
 * runtime and game-data folders, loads config, and mounts game files through a shared asset
 * singleton. It also builds the style boxes, the font and the scaled font sizes the controls use,
 * and the tweens behind the entrance, hover and tab-change animations. BindNodes must run before
 * ApplyScale, PlayEntrance or the fade helpers, because they all read the fields it fills.
 * ApplyFont reads _font and ApplyScale passes _infoStyle, so both should be set before ApplyScale
 * runs.
 */
using System;
using System.IO;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Launcher.Core;

namespace Peldelix.Launcher;

public partial class LauncherApp : Control
{
    /// <summary>
    /// Node paths are relative to this control and mirror the scene tree layout, so renaming or
    /// moving a node in the scene means changing the matching string here.
    /// </summary>
    void BindNodes()
    {
        _background = GetNode<TextureRect>("Background");
        _backgroundNext = GetNode<TextureRect>("BackgroundNext");
        _menuBar = GetNode<Panel>("MenuBar");
        _headerCol = GetNode<VBoxContainer>("MenuBar/HeaderCol");
        _wordmark = GetNode<RichTextLabel>("MenuBar/HeaderCol/Wordmark");
        _fileMenu = GetNode<MenuButton>("MenuBar/HeaderCol/MenuRow/FileMenu");
        _aboutMenu = GetNode<MenuButton>("MenuBar/HeaderCol/MenuRow/AboutMenu");
        _gameMenu = GetNode<MenuButton>("MenuBar/HeaderCol/MenuRow/GameMenu");
        _warningPanel = GetNode<Panel>("WarningPanel");
        _warningLabel = GetNode<Label>("WarningPanel/WarningLabel");
        _actionPanel = GetNode<Panel>("ActionPanel");
        _primaryButton = GetNode<Button>("ActionPanel/PrimaryButton");
        _progressTrack = GetNode<TextureRect>("ActionPanel/ProgressTrack");
        _progressClip = GetNode<Control>("ActionPanel/ProgressClip");
        _progressFill = GetNode<TextureRect>("ActionPanel/ProgressClip/ProgressFill");
        _artCredit = GetNode<Label>("ArtCredit");
        _infoPanel = GetNode<Panel>("InfoPanel");
        _drawerClose = GetNode<Button>("InfoPanel/DrawerClose");
        _settingsDrawer = GetNode<Panel>("SettingsDrawer");
        _settingsClose = GetNode<Button>("SettingsDrawer/SettingsClose");
        _settingsTitle = GetNode<Label>("SettingsDrawer/SettingsColumn/SettingsTitle");
        _settingsTabs = GetNode<TabBar>("SettingsDrawer/SettingsColumn/SettingsTabs");
        _infoTab = GetNode<Button>("InfoTab");
        _settingsTab = GetNode<Button>("SettingsTab");
        _infoTitle = GetNode<Label>("InfoPanel/InfoColumn/InfoTitle");
        _infoTabs = GetNode<TabBar>("InfoPanel/InfoColumn/InfoTabs");
        _infoBody = GetNode<RichTextLabel>("InfoPanel/InfoColumn/BodyScroll/InfoBody");
        _bodyScroll = GetNode<ScrollContainer>("InfoPanel/InfoColumn/BodyScroll");
        _settingsPanel = GetNode<SettingsPanel>(
            "SettingsDrawer/SettingsColumn/SettingsPanel");
        _moddingPanel = GetNode<ModdingPanel>(
            "SettingsDrawer/SettingsColumn/ModdingPanel");
        _reinstallPanel = GetNode<ReinstallPanel>(
            "SettingsDrawer/SettingsColumn/ReinstallPanel");
        // The saves panel is built in code rather than in the scene. It copies the reinstall
        // panel's size flags so it fills the settings column the same way, and it starts hidden so
        // that only tab selection reveals it.
        _savesPanel = new SavesPanel
        {
            Name = "SavesPanel",
            Visible = false,
            SizeFlagsHorizontal = _reinstallPanel.SizeFlagsHorizontal,
            SizeFlagsVertical = _reinstallPanel.SizeFlagsVertical,
        };
        // AddSibling places the new panel directly after _reinstallPanel under the same parent.
        _reinstallPanel.AddSibling(_savesPanel);

        // Built like the saves panel: hidden, with the same size flags.
        _updatePanel = new UpdatePanel
        {
            Name = "UpdatePanel",
            Visible = false,
            SizeFlagsHorizontal = _reinstallPanel.SizeFlagsHorizontal,
            SizeFlagsVertical = _reinstallPanel.SizeFlagsVertical,
        };
        // Added after _savesPanel, so the column ends with reinstall, saves, update.
        // FadeInTabContent maps tab indices 2, 3 and 4 to these panels in that order.
        _savesPanel.AddSibling(_updatePanel);
    }

    // --- paths --------------------------------------------------------------

    static bool IsExportedBuild() => OS.HasFeature("template");

    /// <summary>The folder holding the host launcher exe.</summary>
    static string GetHostExecutableDirectory()
    {
        // GetDirectoryName returns null for a root or null path, and then AppContext.BaseDirectory
        // is used instead. The trailing separator is trimmed in both branches so callers can join
        // paths uniformly, e.g. "dir/launcher.exe" gives "dir".
        string? dir = Path.GetDirectoryName(OS.GetExecutablePath());
        return dir?.TrimEnd(Path.DirectorySeparatorChar)
               ?? AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    }

    static string ResolveLauncherDirectory()
    {
        // A non-empty PELDELIX_LAUNCHER_DIR overrides the default and is returned with its
        // trailing separator trimmed. If it is unset or empty, Engine_AppRoot.Path is returned as
        // it is, without trimming.
        var env = System.Environment.GetEnvironmentVariable("PELDELIX_LAUNCHER_DIR");
        if (!string.IsNullOrEmpty(env))
            return env.TrimEnd(Path.DirectorySeparatorChar);
        return Engine_AppRoot.Path;
    }

    /// <summary>
    /// The parameterless overload mounts the files of whichever title is currently active.
    /// </summary>
    void MountGameAssets() => MountGameAssets(Engine_Title.Active);

    void MountGameAssets(Engine_Title title)
    {
        // If the asset singleton does not exist, nothing is mounted and no handlers are attached.
        var assets = Peldelix.Assets.Engine_GameAssets.Instance;
        if (assets is null)
            return;

        // The flag makes sure the Mounted and MountFailed handlers are attached only once. Without
        // it, every later mount, for example after switching titles, would add another handler and
        // repeat each log line and the texture check.
        if (!_gameAssetsSignalsBound)
        {
            _gameAssetsSignalsBound = true;
            // Runs on every successful mount: it logs the file count with thousands separators and
            // then samples textures from the newly mounted set.
            assets.Mounted += count =>
            {
                Log($"Game assets mounted: {count:N0} files.");
                VerifyTextureLoad(assets);
            };
            assets.MountFailed += reason => Log("Game assets mount failed: " + reason);
        }

        // An empty string means no install was found for this title. Mount is then skipped and the
        // user is told to install first.
        string root = Installer.ResolveGameDataDirectory(title);
        if (root.Length == 0)
        {
            Log(title.Name + " assets not mounted: no install found. Install the game first.");
            return;
        }

        assets.Mount(root);
    }

    /// <summary>
    /// Walks the mounted files in enumeration order and tries to decode each .tex file with
    /// Engine_TexImage. It counts attempts and successes, logs the first four decoded thumbnails,
    /// and finishes with a single summary line.
    /// </summary>
    void VerifyTextureLoad(Peldelix.Assets.Engine_GameAssets assets)
    {
        int attempted = 0;
        int loaded = 0;
        foreach (var file in assets.EnumerateAllFiles())
        {
            // The suffix test ignores case, so ".TEX" files are also counted.
            if (!file.VirtualPath.EndsWith(".tex", StringComparison.OrdinalIgnoreCase))
                continue;
            attempted++;
            var bytes = assets.ReadAllBytes(file.VirtualPath);
            // A file whose bytes can't be read still counts as attempted but never as loaded.
            if (bytes is null)
                continue;
            var img = Peldelix.Textures.Engine_TexImage.TryCreateImage(bytes, out var err);
            try
            {
                if (img is not null)
                {
                    loaded++;
                    // Each decoded image goes through the full thumbnail path: mipmaps dropped,
                    // decompressed, then resized to 16x16 with bilinear filtering.
                    img.ClearMipmaps();
                    img.Decompress();
                    img.Resize(16, 16, Image.Interpolation.Bilinear);
                    if (loaded <= 4)
                        Log($"  thumbnail ok {img.GetWidth()}x{img.GetHeight()} <- {file.VirtualPath}");
                }
                // Stops once 200 attempts have been counted, so very large installs don't stall
                // the launcher on this check.
                if (attempted >= 200)
                    break;
            }
            finally
            {
                // The finally block disposes the native image on every path, including the break
                // above.
                img?.Dispose();
            }
        }
        Log($"ResourceLoader.Load as Texture2D: {loaded}/{attempted} of first 200 .tex");
    }

    /// <summary>
    /// Search order: the PELDELIX_RUNTIME_DIR variable, then the project's own build folder, then
    /// preset build folders beside the project. An exported build skips every source-tree lookup
    /// and returns null unless the variable is set.
    /// </summary>
    static string? ResolveRuntimeDirectory()
    {
        var env = System.Environment.GetEnvironmentVariable("PELDELIX_RUNTIME_DIR");
        if (!string.IsNullOrEmpty(env))
            return env.TrimEnd(Path.DirectorySeparatorChar);

        if (IsExportedBuild())
            return null;

        string projectRoot = ProjectSettings.GlobalizePath("res://");
        // The repository root is taken to be the parent of the Godot project folder.
        string repoRoot = Path.GetFullPath(Path.Combine(projectRoot, ".."));
        string localBuild = Path.Combine(projectRoot, "build");
        // A folder counts as a runtime directory only if it contains the platform's executable
        // file.
        if (File.Exists(Path.Combine(localBuild, Platform.ExecutableName)))
            return localBuild.TrimEnd(Path.DirectorySeparatorChar);

        string presetsBuild = Path.Combine(repoRoot, "out", "build");
        if (!Directory.Exists(presetsBuild))
            return null;

        // Presets are visited in file-system enumeration order, which is not sorted. The first
        // preset with the executable in any candidate subfolder wins.
        foreach (var preset in Directory.EnumerateDirectories(presetsBuild))
        {
            // Candidates are tried in this order for each preset: bin, the preset folder itself,
            // the per-configuration bin folders, and then the configuration folders themselves.
            foreach (var cfg in new[]
                     {
                         Path.Combine("bin"), "",
                         Path.Combine("RelWithDebInfo", "bin"),
                         Path.Combine("Release", "bin"),
                         Path.Combine("Debug", "bin"),
                         "RelWithDebInfo", "Release", "Debug",
                     })
            {
                // An empty entry stands for the preset folder itself, because joining it to the
                // preset path would add nothing.
                string candidate = cfg.Length == 0 ? preset : Path.Combine(preset, cfg);
                if (File.Exists(Path.Combine(candidate, Platform.ExecutableName)))
                    return candidate.TrimEnd(Path.DirectorySeparatorChar);
            }
        }

        return null;
    }

    // --- config -------------------------------------------------------------

    void LoadLauncherConfig()
    {
        // Bundled defaults first, then the user's config on top.
        if (Godot.FileAccess.FileExists(BundledConfig))
        {
            // The using declaration closes the file at the end of the block. If Open returns null,
            // the bundled defaults are simply skipped.
            using var f = Godot.FileAccess.Open(BundledConfig, Godot.FileAccess.ModeFlags.Read);
            if (f is not null)
                Ini.LoadDefaultsFromText(f.GetAsText());
        }

        // The user config lives in the launcher data directory and is loaded after the defaults.
        Ini.Load(Path.Combine(LauncherPaths.GetLauncherDataDirectory(), "config.cfg"));
    }

    /// <summary>Which Fable is active, from the launcher config; falls back to Fable 2.</summary>
    static void LoadActiveTitle() =>
        Engine_Title.Active = Engine_Title.Find(
                                  Ini.GetString(ActiveTitleKey, Engine_Title.Fable2.Key, TitleSection))
                              ?? Engine_Title.Fable2;

    /// <summary>Windowing backends may reset the window title during startup;
    /// re-assert it so we own it regardless of the display backend.</summary>
    void ReapplyWindowTitle() =>
        DisplayServer.WindowSetTitle(_screen.WindowTitle);

    // --- style --------------------------------------------------------------

    static void ApplyWindowIcon() => Engine_TitleIcon.Apply();

    /// <summary>
    /// Tries the imported project font first and then a raw TTF in the launcher asset folder loaded
    /// at runtime. The result is wrapped so that glyphs get 1 px of extra spacing. It returns null
    /// if both attempts fail, and ApplyFont then leaves the theme font in place.
    /// </summary>
    Font? LoadLauncherFont()
    {
        var font = ResourceLoader.Load<Font>("res://assets/launcher/fable2.ttf");
        if (font is null)
        {
            string path = LauncherPaths.GetLauncherAssetPath("fable2.ttf");
            if (File.Exists(path))
            {
                var dynamic = new FontFile();
                // LoadDynamicFont reports its outcome as an Error value, and only Error.Ok is
                // accepted.
                if (dynamic.LoadDynamicFont(path) == Error.Ok)
                    font = dynamic;
            }
        }

        if (font is null)
            return null;

        return new FontVariation
        {
            BaseFont = font,
            SpacingGlyph = 1,
        };
    }

    /// <summary>
    /// Builds one SmartStyle per area from its theme foreground and background pair. ApplyScale
    /// uses _infoStyle to configure the settings-drawer panels.
    /// </summary>
    void BuildStyles()
    {
        _menuStyle = SmartStyle.FromTheme(LauncherTheme.MenuBarForeground, LauncherTheme.MenuBarBackground);
        _warningStyle = SmartStyle.FromTheme(LauncherTheme.WarningForeground, LauncherTheme.WarningBackground);
        _buttonStyle = SmartStyle.FromTheme(LauncherTheme.LaunchButtonForeground, LauncherTheme.LaunchButtonBackground);
        _infoStyle = SmartStyle.FromTheme(LauncherTheme.ChangeLogForeground, LauncherTheme.ChangeLogBackground);
        _patchesStyle = SmartStyle.FromTheme(LauncherTheme.PatchesForeground, LauncherTheme.PatchesBackground);
        _baseStyle = SmartStyle.FromTheme(LauncherTheme.BaseForeground, LauncherTheme.BaseBackground);
    }

    /// <summary>
    /// offsets and alphas are read in parallel, so alphas needs at least as many entries as
    /// offsets. Each stop scales the base alpha: a color alpha of 0.8 with a stop alpha of 0.5
    /// gives 0.4.
    /// </summary>
    static GradientTexture2D FadeTexture(Color color, float[] offsets, float[] alphas)
    {
        var colors = new Color[offsets.Length];
        for (int i = 0; i < offsets.Length; i++)
            colors[i] = new Color(color, color.A * alphas[i]);
        // A 256x4 texture filled from left to right. The StyleBoxTexture stretches it to the
        // control's size, so only the horizontal profile matters.
        return new GradientTexture2D
        {
            Gradient = new Gradient { Offsets = offsets, Colors = colors },
            Width = 256,
            Height = 4,
            Fill = GradientTexture2D.FillEnum.Linear,
            FillFrom = new Vector2(0f, 0f),
            FillTo = new Vector2(1f, 0f),
        };
    }

    /// <summary>General horizontal gradient of one color, with an alpha per stop.</summary>
    static StyleBoxTexture HorizontalFade(Color color, float[] offsets, float[] alphas)
    {
        var box = new StyleBoxTexture { Texture = FadeTexture(color, offsets, alphas) };
        // The margins are zeroed so this style box adds no padding to whatever it backs.
        box.ContentMarginLeft = 0f;
        box.ContentMarginRight = 0f;
        box.ContentMarginTop = 0f;
        box.ContentMarginBottom = 0f;
        return box;
    }

    /// <summary>Fade-in/out gradient for horizontal divider lines at the left/right edges.</summary>
    static StyleBoxTexture EdgeFaded(Color color) => HorizontalFade(color, EdgeFadeOffsets, EdgeFadeAlphas);

    /// <summary>Translucent antique-gold glass card.</summary>
    static StyleBoxFlat GlassCard()
    {
        // Gold border at 45% opacity over the parchment glass fill.
        var card = new StyleBoxFlat
        {
            BgColor = LauncherTokens.ParchmentGlass,
            BorderColor = new Color(LauncherTokens.Gold, 0.45f),
        };
        // 1 px border and radius-10 corners, with a soft 18 px shadow shifted 6 px down so the
        // card appears lifted.
        card.SetBorderWidthAll(1);
        card.SetCornerRadiusAll(10);
        card.ShadowColor = new Color(0, 0, 0, 0.4f);
        card.ShadowSize = 18;
        card.ShadowOffset = new Vector2(0f, 6f);
        return card;
    }

    /// <summary>Square-cornered flat style with optional border.</summary>
    static StyleBoxFlat Fill(Color color, Color? border = null)
    {
        var box = new StyleBoxFlat { BgColor = color };
        // The border width is set only when a border color is given. Otherwise the box keeps
        // StyleBoxFlat's default border width.
        if (border is { } b)
        {
            box.BorderColor = b;
            box.SetBorderWidthAll(1);
        }
        return box;
    }

    /// <summary>
    /// The fill is fully transparent and only the bottom border is drawn, so underlineWidth
    /// controls how thick the tab underline is.
    /// </summary>
    StyleBoxFlat TabFill(Color underline, int underlineWidth)
    {
        var box = new StyleBoxFlat
        {
            BgColor = new Color(0, 0, 0, 0),
            BorderColor = underline,
            BorderWidthBottom = underlineWidth,
        };
        // Horizontal and top padding are 8 px and bottom padding is 6 px.
        box.ContentMarginLeft = 8f;
        box.ContentMarginRight = 8f;
        box.ContentMarginTop = 8f;
        box.ContentMarginBottom = 6f;
        return box;
    }

    /// <summary>
    /// glowSize is used only when glow is given. The glow is a shadow with zero offset, so it
    /// spreads evenly around all four sides.
    /// </summary>
    static StyleBoxFlat ButtonFace(Color bg, Color border, Color? glow = null, int glowSize = 10, int cornerRadius = 6)
    {
        var box = new StyleBoxFlat { BgColor = bg, BorderColor = border };
        box.SetBorderWidthAll(1);
        box.SetCornerRadiusAll(cornerRadius);
        box.ContentMarginLeft = 24f;
        box.ContentMarginRight = 24f;
        box.ContentMarginTop = 12f;
        box.ContentMarginBottom = 12f;
        if (glow is { } g)
        {
            box.ShadowColor = g;
            box.ShadowSize = glowSize;
            box.ShadowOffset = Vector2.Zero;
        }
        return box;
    }

    /// <summary>
    /// When tracking is above zero, a new FontVariation wrapping _font is created on each call. The
    /// font_size override is set even when no launcher font loaded.
    /// </summary>
    void ApplyFont(Control control, int size, int tracking = 0)
    {
        if (_font is not null)
        {
            if (tracking > 0)
                control.AddThemeFontOverride("font", new FontVariation { BaseFont = _font, SpacingGlyph = tracking });
            else
                control.AddThemeFontOverride("font", _font);
        }
        control.AddThemeFontSizeOverride("font_size", size);
    }

    /// <summary>Drops the font override so the theme font applies, and sets the size.</summary>
    void ApplySystemFont(Control control, int size)
    {
        // Removing the override lets the control fall back to the theme font, while the size is
        // still pinned explicitly.
        control.RemoveThemeFontOverride("font");
        control.AddThemeFontSizeOverride("font_size", size);
    }

    /// <summary>
    /// Base point sizes go through LauncherScale.Font, with 14 as the shared body size. Headings,
    /// tabs and close buttons get their own scaled sizes, and then the drawer panels are configured
    /// and resized.
    /// </summary>
    void ApplyScale()
    {
        int body = LauncherScale.Font(14);
        ApplyFont(_wordmark, LauncherScale.Font(18), 2);
        // Menubar labels (File / Game / Help) use the theme font at body size.
        foreach (var menuBtn in new[] { _gameMenu, _fileMenu, _aboutMenu })
            ApplySystemFont(menuBtn, body);
        ApplySystemFont(_warningLabel, LauncherScale.Font(13));
        ApplyFont(_primaryButton, LauncherScale.Font(22));
        ApplySystemFont(_artCredit, LauncherScale.Font(12));
        ApplyFont(_infoTitle, LauncherScale.Font(20));
        ApplySystemFont(_infoTabs, LauncherScale.Font(13));
        ApplySystemFont(_infoBody, body);
        ApplyFont(_settingsTitle, LauncherScale.Font(20));
        ApplySystemFont(_settingsTabs, LauncherScale.Font(13));
        _drawerClose.AddThemeFontSizeOverride("font_size", LauncherScale.Font(19));
        _settingsClose.AddThemeFontSizeOverride("font_size", LauncherScale.Font(19));
        _infoTab.AddThemeFontSizeOverride("font_size", LauncherScale.Font(16));
        _settingsTab.AddThemeFontSizeOverride("font_size", LauncherScale.Font(16));
        // _launchDock may be null, and in that case only the primary button gets styled here.
        _launchDock?.ApplyStylesAndScale();
        _settingsPanel.Configure(null, body, _infoStyle);
        _moddingPanel.Configure(null, body, _infoStyle);
        // The reinstall panel is configured only when ScaleAndroidInstallation returns false.
        if (!ScaleAndroidInstallation(body))
            _reinstallPanel.Configure(null, body, _infoStyle);
        _savesPanel.Configure(null, body, _infoStyle);
        _updatePanel.Configure(null, body, _infoStyle);
        // The recursive pass forces the body size onto every descendant of these three panels,
        // replacing any size they set for themselves. The saves and update panels get no recursive
        // pass.
        ScaleFonts(_settingsPanel, body);
        ScaleFonts(_moddingPanel, body);
        ScaleFonts(_reinstallPanel, body);
    }

    /// <summary>
    /// Recursion only continues through Control children, so anything under a non-Control child is
    /// never reached. Internal children are not visited.
    /// </summary>
    static void ScaleFonts(Control root, int size)
    {
        root.AddThemeFontSizeOverride("font_size", size);
        foreach (var child in root.GetChildren(false))
        {
            if (child is Control c)
                ScaleFonts(c, size);
        }
    }

    void WirePrimaryButtonInteractions()
    {
        // Focus ring + input feedback for the play button.
        _primaryButton.AddThemeStyleboxOverride("focus", FocusFace());
        // Hovering lifts the button 2 px over 0.14 s, but only while it is enabled. The target is
        // an absolute position, so the button's resting position is assumed to be (0, 0) in its
        // parent.
        _primaryButton.MouseEntered += () =>
        {
            if (_primaryButton.Disabled)
                return;
            _primaryButton.CreateTween()
                .TweenProperty(_primaryButton, "position", new Vector2(0f, -2f), 0.14)
                .SetTrans(Tween.TransitionType.Quad)
                .SetEase(Tween.EaseType.Out);
        };
        // Mouse exit always returns the button to zero, even if it is disabled, so it can't stay
        // raised after being disabled while hovered.
        _primaryButton.MouseExited += () =>
        {
            _primaryButton.CreateTween()
                .TweenProperty(_primaryButton, "position", Vector2.Zero, 0.14)
                .SetTrans(Tween.TransitionType.Quad)
                .SetEase(Tween.EaseType.Out);
        };
        // Pressing dims the button to 88% brightness quickly. Releasing restores full white over a
        // slightly longer 0.16 s.
        _primaryButton.ButtonDown += () =>
            _primaryButton.CreateTween()
                .TweenProperty(_primaryButton, "modulate", new Color(0.88f, 0.88f, 0.88f, 1f), 0.07);
        _primaryButton.ButtonUp += () =>
            _primaryButton.CreateTween()
                .TweenProperty(_primaryButton, "modulate", Colors.White, 0.16);
    }

    /// <summary>Bright gold outline used for keyboard-focus indication everywhere.</summary>
    static StyleBoxFlat FocusFace()
    {
        // Transparent fill with a 2 px gold border and rounded corners. The expand margins draw
        // the ring 3 px outside the control's rectangle, so it surrounds the face instead of
        // covering it.
        var ring = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0), BorderColor = LauncherTokens.Gold };
        ring.SetBorderWidthAll(2);
        ring.SetCornerRadiusAll(8);
        ring.ExpandMarginLeft = 3f;
        ring.ExpandMarginRight = 3f;
        ring.ExpandMarginTop = 3f;
        ring.ExpandMarginBottom = 3f;
        return ring;
    }

    /// <summary>Style a tongue tab: a glass face flush with the drawer and a
    /// gold accent carried around its outer rounded corners.</summary>
    static void StyleTab(Button tab, string glyph, bool rightSide)
    {
        // Builds separate normal, hover and pressed boxes. In each one, the edge facing the drawer
        // loses its border and the two outer corners are rounded to 14.
        tab.Text = glyph;
        tab.MouseDefaultCursorShape = Control.CursorShape.PointingHand;

        Color face = LauncherTokens.ParchmentGlass;
        var normal = new StyleBoxFlat
        {
            BgColor = face,
            BorderColor = new Color(LauncherTokens.Gold, 0.55f),
            ShadowColor = new Color(0, 0, 0, 0.35f),
            ShadowSize = 8,
        };
        // All corners are zeroed first so that only the two outer corners set below end up
        // rounded.
        normal.SetCornerRadiusAll(0);
        normal.SetBorderWidthAll(1);
        if (rightSide)
        {
            normal.BorderWidthRight = 0;
            normal.CornerRadiusTopLeft = 14;
            normal.CornerRadiusBottomLeft = 14;
        }
        else
        {
            normal.BorderWidthLeft = 0;
            normal.CornerRadiusTopRight = 14;
            normal.CornerRadiusBottomRight = 14;
        }

        // Hover uses a lighter face, a full-strength gold border and a gold glow in place of the
        // dark shadow.
        var hot = new StyleBoxFlat
        {
            BgColor = LauncherTokens.ParchmentLit,
            BorderColor = LauncherTokens.Gold,
            ShadowColor = new Color(LauncherTokens.Gold, 0.4f),
            ShadowSize = 12,
        };
        hot.SetCornerRadiusAll(0);
        hot.SetBorderWidthAll(1);
        if (rightSide)
        {
            hot.BorderWidthRight = 0;
            hot.CornerRadiusTopLeft = 14;
            hot.CornerRadiusBottomLeft = 14;
        }
        else
        {
            hot.BorderWidthLeft = 0;
            hot.CornerRadiusTopRight = 14;
            hot.CornerRadiusBottomRight = 14;
        }

        // Pressed uses a raised face, a brighter gold border and a shorter, darker shadow, so the
        // tab looks pushed in.
        var down = new StyleBoxFlat
        {
            BgColor = LauncherTokens.ParchmentRaised,
            BorderColor = LauncherTokens.GoldBright,
            ShadowColor = new Color(0, 0, 0, 0.5f),
            ShadowSize = 4,
        };
        down.SetCornerRadiusAll(0);
        down.SetBorderWidthAll(1);
        if (rightSide)
        {
            down.BorderWidthRight = 0;
            down.CornerRadiusTopLeft = 14;
            down.CornerRadiusBottomLeft = 14;
        }
        else
        {
            down.BorderWidthLeft = 0;
            down.CornerRadiusTopRight = 14;
            down.CornerRadiusBottomRight = 14;
        }

        tab.AddThemeStyleboxOverride("normal", normal);
        tab.AddThemeStyleboxOverride("hover", hot);
        tab.AddThemeStyleboxOverride("pressed", down);
        tab.AddThemeStyleboxOverride("focus", FocusFace());
        // Only the normal and hover text colors are overridden.
        tab.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
        tab.AddThemeColorOverride("font_hover_color", LauncherTokens.GoldInk);
    }

    /// <summary>
    /// Every element is made transparent and moved away from its resting place, then tweened back.
    /// The base-position fields must already hold the resting positions, or elements will settle in
    /// the wrong place.
    /// </summary>
    void PlayEntrance()
    {
        // The launch dock animates when it exists, otherwise the primary button does. In both
        // cases the resting position is zero.
        var play = _launchDock ?? (Control)_primaryButton;
        _settingsDrawer.Modulate = new Color(1, 1, 1, 0f);
        // Start offsets: settings drawer 28 px right, info panel 28 px left, play control 10 px
        // below, warning 8 px below.
        _settingsDrawer.Position = _settingsDrawerBasePos + new Vector2(28f, 0f);
        _infoPanel.Modulate = new Color(1, 1, 1, 0f);
        _infoPanel.Position = _drawerBasePos + new Vector2(-28f, 0f);
        play.Modulate = new Color(1, 1, 1, 0f);
        play.Position = new Vector2(0f, 10f);
        _warningPanel.Modulate = new Color(1, 1, 1, 0f);
        _warningPanel.Position = _warningBasePos + new Vector2(0f, 8f);

        var tween = CreateTween();
        // Parallel mode lets the staggered delays overlap. With 0.3 s each and delays of 0, 0.03,
        // 0.06 and 0.12 s, the warning panel finishes last at 0.42 s.
        tween.SetParallel(true);
        TweenEntrance(tween, _settingsDrawer, _settingsDrawerBasePos, 0.3f, 0f);
        TweenEntrance(tween, _infoPanel, _drawerBasePos, 0.3f, 0.03f);
        TweenEntrance(tween, play, Vector2.Zero, 0.3f, 0.06f);
        TweenEntrance(tween, _warningPanel, _warningBasePos, 0.3f, 0.12f);
    }

    /// <summary>
    /// The fade and the slide share the same delay, duration and easing, so each control appears
    /// and moves in lockstep. This only works on a tween in parallel mode.
    /// </summary>
    static void TweenEntrance(Tween tween, Control control, Vector2 target, float duration, float delay)
    {
        tween.TweenProperty(control, "modulate", Colors.White, duration)
            .SetDelay(delay)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.Out);
        tween.TweenProperty(control, "position", target, duration)
            .SetDelay(delay)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.Out);
    }

    /// <summary>Soft glass fade-in (~200 ms) for the floating settings panels.</summary>
    static void AnimateIn(Control control)
    {
        // The control is shifted 14 px down first. The tween target is computed after the shift,
        // so subtracting 14 px lands exactly on the starting position.
        control.Modulate = new Color(1, 1, 1, 0f);
        control.Position += new Vector2(0f, 14f);

        var tween = control.CreateTween();
        tween.SetParallel(true);
        tween.TweenProperty(control, "modulate", Colors.White, 0.2)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.Out);
        tween.TweenProperty(control, "position", control.Position - new Vector2(0f, 14f), 0.2)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.Out);
    }

    /// <summary>Brief fade-in for the settings drawer panel when the user picks a new tab.</summary>
    void FadeInTabContent()
    {
        // Tab indices follow the panel order in the column. Index 2 shows _phone when it exists
        // and the reinstall panel otherwise, and any unknown index falls back to the settings
        // panel.
        Control panel = _settingsTabs.CurrentTab switch
        {
            0 => _settingsPanel,
            1 => _moddingPanel,
            2 => (Control)_phone ?? _reinstallPanel,
            3 => _savesPanel,
            4 => _updatePanel,
            _ => _settingsPanel,
        };

        // Panels that are hidden are skipped, so no tween runs on them.
        if (!panel.Visible)
            return;

        // The fade starts from 40% opacity rather than zero, so switching tabs dips the content
        // briefly instead of blanking it.
        panel.Modulate = new Color(1f, 1f, 1f, 0.4f);
        panel.CreateTween()
            .TweenProperty(panel, "modulate", Colors.White, 0.18)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.Out);
    }

    /// <summary>Brief fade-in for the news body when the user picks a new tab.</summary>
    void FadeInNewsContent()
    {
        // The same rule applies to the news body: nothing is animated while it is hidden.
        if (!_infoBody.Visible)
            return;

        _infoBody.Modulate = new Color(1f, 1f, 1f, 0.4f);
        _infoBody.CreateTween()
            .TweenProperty(_infoBody, "modulate", Colors.White, 0.18)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.Out);
    }
}
