/*
 * Builds a full-screen modal that collects a game version, an ISO path, an optional title update
 * path and a classic-shaders flag, then checks them before raising InstallRequested. _Ready builds
 * the widget tree once. Every input change (dropdown, checkbox toggle, typed path, file-picker
 * result) leads to RefreshState, which works out visibility, enabled state and the error label
 * again from the selected pressing and the stored _dialogError text. OnStartPressed checks that
 * the files exist, reads the disc's executable and matches it to the pressing, and, when the
 * update is wanted, loads it and checks it against both the pressing and that executable. On
 * success it invokes the event and frees the node; otherwise it stores the message and refreshes.
 */
using System;
using System.IO;
using Godot;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Native;
using Peldelix.Launcher.Xiso;

namespace Peldelix.Launcher;

/// <summary>
/// Centred modal for installing game assets. The version dropdown lists the game's supported pressings
/// (<see cref="SupportedGame"/>); the title update is optional and, when wanted, must be the exact update for
/// the selected version.
/// </summary>
[Tool]
public partial class InstallDialog : Control
{
    /// <summary>
    /// Minimum panel width in pixels; the height of 0 lets the panel grow to fit its column.
    /// </summary>
    const int PopupWidth = 700;

    /// <summary>
    /// The game this dialog installs; it decides which pressings the dropdown lists and what every
    /// validation step checks against.
    /// </summary>
    readonly Engine_Title _title;
    readonly Font _font;
    readonly int _fontSize;
    readonly SmartStyle _style;

    /// <summary>
    /// Assigned in _Ready; the handlers that call RefreshState are attached there too, so nothing
    /// reads these before the tree is built.
    /// </summary>
    OptionButton _versionOption = null!;
    Label _versionSummary = null!;
    LineEdit _isoEdit = null!, _xexpEdit = null!;
    CheckBox _updateCheck = null!, _classicShadersCheck = null!;
    Label _xexpLabel = null!, _errorLabel = null!;
    Button _startButton = null!;
    PanelContainer _frame = null!;
    /// <summary>
    /// The last validation message, shown by RefreshState while non-empty. It is cleared by a
    /// version change, a file-picker result, Dismiss and each press of Start, but not by typing in
    /// a path field, so a message stays until one of those happens.
    /// </summary>
    string _dialogError = string.Empty;

    /// <summary>Emits (isoPath, titleUpdatePath, installClassicShaders).</summary>
    public event System.Action<string, string, bool>? InstallRequested;

    public Engine_Title TargetTitle => _title;

    /// <summary>
    /// Targets Engine_Title.Active when no title is given.
    /// </summary>
    public InstallDialog(Font font, int fontSize, SmartStyle style)
        : this(Engine_Title.Active, font, fontSize, style) { }

    public InstallDialog(Engine_Title title, Font font, int fontSize, SmartStyle style)
    {
        _title = title;
        _font = font;
        _fontSize = fontSize;
        _style = style;
    }

    public override void _Ready()
    {
        // Covers the whole parent and stops mouse input, so clicks land on the dialog rather than
        // on controls behind it.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;

        // Added before the centre container so it draws beneath the panel and dims everything
        // behind it.
        ColorRect backdrop = new() { Color = new Color(0.08f, 0.06f, 0.04f, 0.65f) };
        backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(backdrop);

        CenterContainer center = new();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        _frame = new PanelContainer { CustomMinimumSize = new Vector2(PopupWidth, 0) };
        StyleBoxFlat shell = new()
        {
            BgColor = LauncherTokens.ParchmentGlassStrong,
            BorderColor = LauncherTokens.Gold,
            ShadowColor = new Color(0, 0, 0, 0.55f),
            ShadowSize = 24,
            ShadowOffset = new Vector2(0, 8),
        };
        shell.SetBorderWidthAll(1);
        shell.SetCornerRadiusAll(10);
        shell.ContentMarginLeft = 24;
        shell.ContentMarginRight = 24;
        shell.ContentMarginTop = 18;
        shell.ContentMarginBottom = 20;
        _frame.AddThemeStyleboxOverride("panel", shell);
        center.AddChild(_frame);

        VBoxContainer column = new();
        column.AddThemeConstantOverride("separation", 10);
        _frame.AddChild(column);

        Label title = MakeLabel("Install " + _title.Name);
        // A transparent box that only draws a gold underline beneath the heading.
        StyleBoxFlat heading = new() { BgColor = new Color(0f, 0f, 0f, 0f) };
        heading.BorderColor = LauncherTokens.Gold;
        heading.BorderWidthBottom = 2;
        heading.ContentMarginBottom = 6;
        title.AddThemeStyleboxOverride("normal", heading);
        title.AddThemeFontSizeOverride("font_size", _fontSize + 4);
        title.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
        column.AddChild(title);

        Label intro = MakeLabel("Select your game version and its ISO. To install with the title update, tick the box "
            + "and select either the default.xexp itself or the package it came in, under any name. Other pressings "
            + "are not supported. This restriction will be eased as we eventually support more versions closer to "
            + "release.");
        intro.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(intro);

        column.AddChild(MakeLabel("Game version"));
        _versionOption = MakeDropdown();
        // Items are added in Pressings order, so a dropdown index maps directly to an array index
        // in SelectedPressing.
        foreach (SupportedGame.Pressing pressing in Pressings)
        {
            _versionOption.AddItem(pressing.DisplayName);
        }
        _versionOption.Selected = 0;
        // A message about the previous pressing no longer applies, so it is cleared before
        // refreshing.
        _versionOption.ItemSelected += _ =>
        {
            _dialogError = string.Empty;
            RefreshState();
        };
        column.AddChild(_versionOption);

        _versionSummary = MakeLabel(string.Empty);
        _versionSummary.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _versionSummary.AddThemeColorOverride("font_color", LauncherTokens.Sepia);
        column.AddChild(_versionSummary);

        column.AddChild(MakeLabel("Game ISO"));
        // The lambda reads _isoEdit when the button is pressed, not when it is built, so it sees
        // the field once AddPathRow has returned.
        _isoEdit = AddPathRow(column, () => BrowseForFile("Select the " + _title.Name + " ISO",
            new[] { "*.iso ; Disc image" }, _isoEdit));

        // Starts unticked; RefreshState also disables it and forces it off for pressings that have
        // no title update.
        _updateCheck = new CheckBox { Text = "Install with the title update", ButtonPressed = false };
        _updateCheck.AddThemeFontSizeOverride("font_size", _fontSize);
        _updateCheck.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
        _updateCheck.AddThemeColorOverride("font_pressed_color", LauncherTokens.Walnut);
        _updateCheck.AddThemeColorOverride("font_hover_color", LauncherTokens.Walnut);
        _updateCheck.AddThemeColorOverride("font_hover_pressed_color", LauncherTokens.Walnut);
        _updateCheck.AddThemeColorOverride("font_disabled_color", LauncherTokens.Sepia);
        _updateCheck.AddThemeIconOverride("unchecked", MakeCheckIcon(false));
        _updateCheck.AddThemeIconOverride("checked", MakeCheckIcon(true));
        // Toggling shows or hides the title-update row and can change whether Start is enabled.
        _updateCheck.Toggled += _ => RefreshState();
        column.AddChild(_updateCheck);

        // Not wired to RefreshState; its state is only read in OnStartPressed and passed through
        // the event.
        _classicShadersCheck = new CheckBox
        {
            Text = "Build the classic shaders (for the original look; can be done later)",
            ButtonPressed = false,
        };
        _classicShadersCheck.AddThemeFontSizeOverride("font_size", _fontSize);
        _classicShadersCheck.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
        _classicShadersCheck.AddThemeColorOverride("font_pressed_color", LauncherTokens.Walnut);
        _classicShadersCheck.AddThemeColorOverride("font_hover_color", LauncherTokens.Walnut);
        _classicShadersCheck.AddThemeColorOverride("font_hover_pressed_color", LauncherTokens.Walnut);
        _classicShadersCheck.AddThemeIconOverride("unchecked", MakeCheckIcon(false));
        _classicShadersCheck.AddThemeIconOverride("checked", MakeCheckIcon(true));
        column.AddChild(_classicShadersCheck);

        _xexpLabel = MakeLabel("Title update (.xexp or package)");
        column.AddChild(_xexpLabel);
        _xexpEdit = AddPathRow(column, () => BrowseForFile(
            "Select the title update",
            new[] { "*.xexp ; Title update patch", "* ; Title update package" },
            _xexpEdit));

        // Hidden until RefreshState finds a non-empty _dialogError.
        _errorLabel = MakeLabel(string.Empty);
        _errorLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _errorLabel.Visible = false;
        column.AddChild(_errorLabel);

        column.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4) });

        HBoxContainer buttonRow = new();
        buttonRow.AddThemeConstantOverride("separation", 8);
        column.AddChild(buttonRow);

        // Disabled until RefreshState sees a non-empty ISO path.
        _startButton = MakeButton("Start Install", 160, true);
        _startButton.Disabled = true;
        _startButton.Pressed += OnStartPressed;
        buttonRow.AddChild(_startButton);

        Button cancel = MakeButton("Cancel", 110);
        cancel.Pressed += Dismiss;
        buttonRow.AddChild(cancel);

        // Fills the version summary and the checkbox text, and hides the update row, before the
        // first frame.
        RefreshState();
    }

    /// <summary>
    /// Closes without raising InstallRequested, so a cancel shows up only as the node leaving the
    /// tree.
    /// </summary>
    void Dismiss()
    {
        _dialogError = string.Empty;
        QueueFree();
    }

    /// <summary>
    /// A framed button: gold border, walnut text, emerald fill for the primary action, brightening with the
    /// theme's own emerald-lit and gold-bright on hover. Every state is spelled out here rather than relying
    /// on a fallback.
    /// </summary>
    Button MakeButton(string text, int minimumWidth, bool isPrimary = false)
    {
        // Apply sets the shared font and size before the state-specific styles and colours are
        // added.
        Button button = new()
        {
            Text = text,
            CustomMinimumSize = new Vector2(minimumWidth, 38),
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        Apply(button);

        if (isPrimary)
        {
            StyleBoxFlat normal = new()
            {
                BgColor = LauncherTokens.Emerald,
                BorderColor = LauncherTokens.Gold,
                ShadowColor = new Color(LauncherTokens.Gold, 0.25f),
                ShadowSize = 8,
            };
            normal.SetBorderWidthAll(1);
            normal.SetCornerRadiusAll(6);
            normal.ContentMarginLeft = 14;
            normal.ContentMarginRight = 14;

            StyleBoxFlat hover = new()
            {
                BgColor = LauncherTokens.EmeraldLit,
                BorderColor = LauncherTokens.GoldBright,
                ShadowColor = new Color(LauncherTokens.Gold, 0.4f),
                ShadowSize = 12,
            };
            hover.SetBorderWidthAll(1);
            hover.SetCornerRadiusAll(6);
            hover.ContentMarginLeft = 14;
            hover.ContentMarginRight = 14;

            button.AddThemeStyleboxOverride("normal", normal);
            button.AddThemeStyleboxOverride("hover", hover);
            // The primary button reuses its normal style when pressed, while the secondary button
            // below reuses its hover style.
            button.AddThemeStyleboxOverride("pressed", normal);
            button.AddThemeStyleboxOverride("disabled", Fill(new Color(0.2f, 0.2f, 0.2f, 0.35f)));
            button.AddThemeColorOverride("font_color", LauncherTokens.Cream);
            button.AddThemeColorOverride("font_disabled_color", LauncherTokens.Sepia);
        }
        else
        {
            StyleBoxFlat normal = new()
            {
                BgColor = new Color(0f, 0f, 0f, 0f),
                BorderColor = LauncherTokens.Sepia,
            };
            normal.SetBorderWidthAll(1);
            normal.SetCornerRadiusAll(6);
            normal.ContentMarginLeft = 14;
            normal.ContentMarginRight = 14;

            StyleBoxFlat hover = new()
            {
                BgColor = new Color(LauncherTokens.Gold, 0.15f),
                BorderColor = LauncherTokens.Gold,
            };
            hover.SetBorderWidthAll(1);
            hover.SetCornerRadiusAll(6);
            hover.ContentMarginLeft = 14;
            hover.ContentMarginRight = 14;

            button.AddThemeStyleboxOverride("normal", normal);
            button.AddThemeStyleboxOverride("hover", hover);
            button.AddThemeStyleboxOverride("pressed", hover);
            button.AddThemeStyleboxOverride("disabled", Fill(new Color(0.3f, 0.3f, 0.3f, 0.35f)));
            button.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
            button.AddThemeColorOverride("font_hover_color", LauncherTokens.GoldInk);
            button.AddThemeColorOverride("font_disabled_color", LauncherTokens.Sepia);
        }

        return button;
    }

    /// <summary>
    /// A plain rounded fill with padding, used for the disabled look of both button kinds.
    /// </summary>
    static StyleBoxFlat Fill(Color color)
    {
        StyleBoxFlat box = new() { BgColor = color };
        box.SetCornerRadiusAll(6);
        box.ContentMarginLeft = 10; box.ContentMarginRight = 10;
        box.ContentMarginTop = 6; box.ContentMarginBottom = 6;
        return box;
    }

    /// <summary>
    /// Returns the LineEdit. Its parent is the HBox row, which RefreshState finds through GetParent
    /// to hide the Browse button along with the field.
    /// </summary>
    LineEdit AddPathRow(VBoxContainer column, System.Action onBrowse)
    {
        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 8);
        column.AddChild(row);

        LineEdit edit = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 36) };
        Apply(edit);
        StyleBoxFlat field = new()
        {
            BgColor = LauncherTokens.ParchmentLit,
            BorderColor = new Color(LauncherTokens.Gold, 0.4f),
        };
        field.SetBorderWidthAll(1);
        field.SetCornerRadiusAll(6);
        field.ContentMarginLeft = 10; field.ContentMarginRight = 10;
        edit.AddThemeStyleboxOverride("normal", field);
        // The same box is used for focus, so focusing the field does not change its look.
        edit.AddThemeStyleboxOverride("focus", field);
        edit.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
        // Typing re-checks whether Start can be enabled but leaves any shown error in place.
        edit.TextChanged += _ => RefreshState();
        row.AddChild(edit);

        Button browse = MakeButton("Browse...", 110);
        browse.Pressed += onBrowse;
        row.AddChild(browse);

        return edit;
    }

    void BrowseForFile(string title, string[] filters, LineEdit target)
    {
        // Opens where the target path points; when that field is blank, as the update field
        // usually is at first, it falls back to the ISO path.
        string startDir = !string.IsNullOrWhiteSpace(target.Text) ? target.Text : _isoEdit.Text;
        NativeFilePicker.OpenFile(title, filters, startDir, "LastInstallBrowseDir", path =>
        {
            // The picker may answer after the dialog or the field has been freed, so the result is
            // dropped unless both are still valid.
            if (!GodotObject.IsInstanceValid(this) || !GodotObject.IsInstanceValid(target)) return;
            target.Text = path;
            _dialogError = string.Empty;
            RefreshState();
        });
    }

    /// <summary>
    /// Looked up again from _title on each access instead of being cached.
    /// </summary>
    SupportedGame.Pressing[] Pressings => SupportedGame.PressingsFor(_title);

    SupportedGame.Pressing SelectedPressing
        => Pressings[Math.Clamp(_versionOption.Selected, 0, Pressings.Length - 1)];

    void OnStartPressed()
    {
        string iso = _isoEdit.Text;
        // The update path is used only when the box is ticked and the pressing has an update, so
        // text left in a hidden field is ignored.
        bool install = _updateCheck.ButtonPressed && SelectedPressing.HasTitleUpdate;
        string updatePath = install ? _xexpEdit.Text : string.Empty;

        _dialogError = string.Empty;

        // Checks run in order: ISO exists, then the disc alone or the update path and the update,
        // and only the first failure's message is kept.
        if (!File.Exists(iso))
        {
            _dialogError = "The selected ISO path does not exist.";
        }
        else if (!install)
        {
            // The executable identity is discarded because it is only needed to match a title
            // update.
            if (DiscIsSupported(_title, iso, SelectedPressing, out _, out string discError))
            {
                InstallRequested?.Invoke(iso, string.Empty, _classicShadersCheck.ButtonPressed);
                // On success the node is freed right away and returns before RefreshState, so no
                // error is shown.
                QueueFree();
                return;
            }

            _dialogError = discError;
        }
        else if (!File.Exists(updatePath))
        {
            _dialogError = "The selected title update path does not exist.";
        }
        else if (TitleUpdateFitsDisc(_title, iso, updatePath, SelectedPressing, out string error))
        {
            InstallRequested?.Invoke(iso, updatePath, _classicShadersCheck.ButtonPressed);
            QueueFree();
            return;
        }
        else
        {
            _dialogError = error;
        }

        // Reached only on failure; it shows the new message while the dialog stays open.
        RefreshState();
    }

    static bool TitleUpdateFitsDisc(
        Engine_Title title,
        string isoPath,
        string updatePath,
        SupportedGame.Pressing pressing,
        out string error)
    {
        // Checks the disc first so the expected executable identity is available for the update
        // check; each stage returns false with its own message.
        if (!DiscIsSupported(title, isoPath, pressing, out XexIdentity expectedExecutable, out error))
        {
            return false;
        }

        // After a successful TryLoad the update is non-null, which the null-forgiving operator
        // below relies on.
        if (!TitleUpdate.TryLoad(updatePath, out TitleUpdate? update, out error))
        {
            return false;
        }

        // The update must both belong to the selected pressing and apply to the executable read
        // from the disc; && stops at the first failure, so error holds that stage's message.
        return SupportedGame.IsTitleUpdate(title, update!.Identity, pressing, out error)
            && update.AppliesTo(expectedExecutable, out error);
    }

    /// <summary>
    /// Confirms the disc's game executable is a supported pressing for the selected version.
    /// </summary>
    static bool DiscIsSupported(
        Engine_Title title,
        string isoPath,
        SupportedGame.Pressing pressing,
        out XexIdentity executable,
        out string error)
    {
        // Set first so the out value is defined on the early-return failure paths.
        executable = default;
        // Reads only the first 65536 bytes of default.xex from the disc's root, not the whole
        // file, and prefixes any read error for the user.
        if (!XisoExtractor.TryReadRootFileHead(isoPath, "default.xex", 65536, out byte[]? head, out string readErr))
        {
            error = "The ISO's game executable could not be read: " + readErr;
            return false;
        }

        // A head that reads but cannot be parsed gets a separate message from one that cannot be
        // read.
        if (!TitleUpdate.TryReadExecutable(head, out executable, out string idErr))
        {
            error = "The ISO's game executable could not be identified: " + idErr;
            return false;
        }

        return SupportedGame.IsExecutable(title, executable, pressing, out error);
    }

    /// <summary>
    /// Works everything out again from the current widgets and _dialogError, so it can be called
    /// any number of times in any order.
    /// </summary>
    void RefreshState()
    {
        SupportedGame.Pressing pressing = SelectedPressing;
        _versionSummary.Text = pressing.Summary;

        _updateCheck.Disabled = !pressing.HasTitleUpdate;
        if (!pressing.HasTitleUpdate)
        {
            // Sets the box without emitting Toggled, which would otherwise call RefreshState again
            // from inside itself.
            _updateCheck.SetPressedNoSignal(false);
        }
        _updateCheck.Text = pressing.HasTitleUpdate
            ? "Install with the title update (" + pressing.TitleUpdateName + ")"
            : "Install with the title update (none confirmed for this version)";

        bool updateShown = _updateCheck.ButtonPressed && pressing.HasTitleUpdate;
        _xexpLabel.Visible = updateShown;
        // The row is the HBox built by AddPathRow; hiding it hides both the field and its Browse
        // button.
        if (_xexpEdit.GetParent() is Control xexpRow)
        {
            xexpRow.Visible = updateShown;
        }
        // Only checks for empty text; existence is tested on press. For example, an ISO path with
        // the update box ticked and an empty update field keeps Start disabled.
        _startButton.Disabled = _isoEdit.Text.Length == 0 || (updateShown && _xexpEdit.Text.Length == 0);

        _errorLabel.Visible = _dialogError.Length != 0;
        _errorLabel.Text = _dialogError.Length == 0 ? string.Empty : _dialogError;
    }

    /// <summary>
    /// The font is applied only when one was given, so the theme default stays otherwise; the size
    /// override is always set.
    /// </summary>
    void Apply(Control control)
    {
        if (_font != null) control.AddThemeFontOverride("font", _font);
        control.AddThemeFontSizeOverride("font_size", _fontSize);
    }

    Label MakeLabel(string text)
    {
        Label label = new() { Text = text };
        Apply(label);
        // Label text takes its colour from the supplied style, while other controls here use the
        // launcher's walnut colour.
        label.AddThemeColorOverride("font_color", _style.Text);
        return label;
    }

    /// <summary>
    /// A gold-framed white field with square-cut corners for the checkbox indicator, ticked in walnut.
    /// </summary>
    static ImageTexture MakeCheckIcon(bool ticked)
    {
        const int size = 20;
        Image image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        Color ink = LauncherTokens.Walnut;
        Color fill = Colors.White;
        Color outline = LauncherTokens.Gold;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                bool isCorner = (x == 0 || x == size - 1) && (y == 0 || y == size - 1);
                if (isCorner) continue;
                bool isOuterBorder = x == 0 || y == 0 || x == size - 1 || y == size - 1;
                image.SetPixel(x, y, isOuterBorder ? outline : fill);
            }
        }

        if (ticked)
        {
            DrawStroke(image, new Vector2(4.5f, 10f), new Vector2(8.5f, 14f), 1.3f, ink);
            DrawStroke(image, new Vector2(8.5f, 14f), new Vector2(15.5f, 5.5f), 1.3f, ink);
        }

        return ImageTexture.CreateFromImage(image);
    }

    static void DrawStroke(Image image, Vector2 from, Vector2 to, float radius, Color ink)
    {
        // The squared length is kept, so dividing the dot product by it gives the projection
        // parameter t along the segment directly.
        Vector2 segment = to - from;
        float length = segment.LengthSquared();

        // Every pixel is tested by the distance from its centre to the nearest point on the
        // segment. Pixels within radius get full ink. Pixels in the next one-pixel band are
        // blended by how far into it they lie: with radius 1.3, a distance of 1.8 blends halfway
        // toward ink.
        for (int y = 0; y < image.GetHeight(); y++)
        {
            for (int x = 0; x < image.GetWidth(); x++)
            {
                Vector2 point = new(x + 0.5f, y + 0.5f);
                // A zero-length segment sets t to 0, so the stroke becomes a dot at its start
                // point instead of dividing by zero.
                float t = length == 0 ? 0 : Mathf.Clamp((point - from).Dot(segment) / length, 0f, 1f);
                float distance = point.DistanceTo(from + segment * t);
                if (distance <= radius)
                {
                    image.SetPixel(x, y, ink);
                }
                else if (distance <= radius + 1f)
                {
                    Color existing = image.GetPixel(x, y);
                    image.SetPixel(x, y, existing.Lerp(ink, radius + 1f - distance));
                }
            }
        }
    }

    /// <summary>
    /// The cross-platform OptionButton coloured to match the dialog, with walnut text.
    /// </summary>
    OptionButton MakeDropdown()
    {
        // FitToLongestItem is off and overrun trims with an ellipsis, so long version names are
        // cut short instead of widening the dialog.
        OptionButton button = new()
        {
            CustomMinimumSize = new Vector2(0, 36),
            FitToLongestItem = false,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        Apply(button);

        StyleBoxFlat field = new() { BgColor = LauncherTokens.ParchmentLit, BorderColor = new Color(LauncherTokens.Gold, 0.4f) };
        field.SetBorderWidthAll(1);
        field.SetCornerRadiusAll(6);
        field.ContentMarginLeft = 10;
        field.ContentMarginRight = 10;

        StyleBoxFlat focused = new() { BgColor = LauncherTokens.ParchmentLit, BorderColor = LauncherTokens.Gold };
        focused.SetBorderWidthAll(1);
        focused.SetCornerRadiusAll(6);
        focused.ContentMarginLeft = 10;
        focused.ContentMarginRight = 10;

        button.AddThemeStyleboxOverride("normal", field);
        button.AddThemeStyleboxOverride("hover", focused);
        button.AddThemeStyleboxOverride("pressed", focused);
        button.AddThemeStyleboxOverride("focus", focused);
        button.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
        button.AddThemeColorOverride("font_hover_color", LauncherTokens.Walnut);
        button.AddThemeColorOverride("font_pressed_color", LauncherTokens.Walnut);
        button.AddThemeColorOverride("font_focus_color", LauncherTokens.Walnut);

        // Theme overrides on the button affect only the button, so the font and size for its popup
        // list are set on the popup separately.
        PopupMenu popup = button.GetPopup();
        if (_font != null) popup.AddThemeFontOverride("font", _font);
        popup.AddThemeFontSizeOverride("font_size", _fontSize);
        return button;
    }
}
