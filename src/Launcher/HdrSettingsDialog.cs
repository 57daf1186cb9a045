/*
 * Builds a modal overlay for editing two HDR brightness values stored in a RuntimeSettingsModel:
 * peak nits and paper-white nits. Each value has a spin box paired with a slider that covers a
 * narrower range. An edit to either control is mirrored into its partner under the _updating
 * guard. CommitValues then writes both values into the model, saves it, refreshes the headroom
 * preview and calls the onSave callback. Detect Display reads the primary display's peak through
 * HdrDisplayDetector, applies it the same way and briefly restyles its button. Clicking the dimmed
 * backdrop, pressing Escape or clicking Done frees the dialog.
 */
using System;
using System.Globalization;
using Godot;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Native;

namespace Peldelix.Launcher;

[Tool]
public partial class HdrSettingsDialog : Control
{
    /// <summary>
    /// Minimum width of the centred panel in pixels; its height follows the content.
    /// </summary>
    private const int PopupWidth = 560;

    // --- Inputs ---
    private readonly RuntimeSettingsModel _model;
    private readonly SmartStyle _style;
    private readonly Font _font;
    private readonly int _fontSize;
    /// <summary>
    /// Called after each commit, once the model has already been saved.
    /// </summary>
    private readonly Action _onSave;

    // --- Controls ---
    private HSlider? _peakSlider;
    private SpinBox? _peakSpin;
    private HSlider? _whiteSlider;
    private SpinBox? _whiteSpin;
    private Label? _metricsLabel;
    private Button? _detectBtn;
    private Label? _detectStatusLabel;
    /// <summary>
    /// Incremented on each detect press. A pending revert timer acts only if the generation it
    /// captured still matches, so an older timer cannot clear a newer flash early.
    /// </summary>
    private int _detectFlashGeneration;
    /// <summary>
    /// Set while code writes to paired controls. The ValueChanged handlers fired by those writes
    /// return at once instead of mirroring back and committing again.
    /// </summary>
    private bool _updating;

    /// <summary>
    /// Only stores the inputs. The controls are built in _Ready, so every control field stays null
    /// until the node enters the tree.
    /// </summary>
    public HdrSettingsDialog(
        RuntimeSettingsModel model,
        SmartStyle style,
        Font font,
        int fontSize,
        Action onSave)
    {
        _model = model;
        _style = style;
        _font = font;
        _fontSize = fontSize;
        _onSave = onSave;
    }

    public override void _Ready()
    {
        // Covering the whole viewport with a Stop filter swallows mouse input, so nothing behind
        // the dialog receives clicks.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;

        var overlay = new ColorRect { Color = LauncherTokens.InkGlass };
        overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // A left press on the backdrop dismisses the dialog. Presses on the panel never reach this
        // handler because the panel also stops mouse input.
        overlay.GuiInput += (@event) => {
            if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            {
                Dismiss();
            }
        };
        AddChild(overlay);

        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore lets clicks outside the panel fall through this full-rect container to the
        // backdrop.
        center.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(center);

        var panel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(PopupWidth, 0),
            MouseFilter = MouseFilterEnum.Stop,
        };

        var panelStyle = new StyleBoxFlat
        {
            BgColor = _style.PopupBg,
            BorderColor = _style.Border,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10,
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            ShadowColor = new Color(0, 0, 0, 0.4f),
            ShadowSize = 12,
            ShadowOffset = new Vector2(0, 4),
            ContentMarginLeft = 16,
            ContentMarginRight = 16,
            ContentMarginTop = 12,
            ContentMarginBottom = 16,
        };
        panelStyle.SetBorderWidthAll(1);
        panel.AddThemeStyleboxOverride("panel", panelStyle);
        center.AddChild(panel);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 12);
        panel.AddChild(root);

        // --- Title & Header ---
        var header = new VBoxContainer();
        header.AddThemeConstantOverride("separation", 2);
        var title = MakeLabel("HDR Display Calibration");
        title.AddThemeColorOverride("font_color", _style.TabSelected);
        title.AddThemeFontSizeOverride("font_size", _fontSize + 3);
        header.AddChild(title);

        var subtitle = MakeLabel("Calibrate the peak highlight brightness and diffuse paper white for your monitor. Legacy torch and flame radiance scales dynamically to prevent clipping.");
        subtitle.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        subtitle.AddThemeColorOverride("font_color", _style.TextDisabled);
        header.AddChild(subtitle);
        root.AddChild(header);

        root.AddChild(new HSeparator());

        // --- Slider Controls Grid ---
        var grid = new VBoxContainer();
        grid.AddThemeConstantOverride("separation", 12);

        // A missing, unparsable, zero or negative stored value falls back to 1000.
        double peakNits = ReadDouble("hdr_peak_nits", 1000.0);
        if (peakNits <= 0) peakNits = 1000.0;

        var peakRow = new HBoxContainer();
        var peakLabel = MakeLabel("Peak Brightness (nits)");
        peakLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        peakRow.AddChild(peakLabel);

        // The spin box accepts 100 to 10000 in steps of 10, a wider range than the slider's.
        _peakSpin = new SpinBox
        {
            MinValue = 100,
            MaxValue = 10000,
            Step = 10,
            Value = peakNits,
            CustomMinimumSize = new Vector2(100, 0),
        };
        Apply(_peakSpin);
        peakRow.AddChild(_peakSpin);
        grid.AddChild(peakRow);

        // The slider spans only 400 to 2000. A stored 3000 puts the slider at its 2000 end, while
        // the spin box keeps 3000.
        _peakSlider = new HSlider
        {
            MinValue = 400,
            MaxValue = 2000,
            Step = 25,
            Value = Math.Clamp(peakNits, 400, 2000),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        Apply(_peakSlider);
        grid.AddChild(_peakSlider);

        var peakHint = MakeLabel("The maximum nit capacity for specular highlights, sun glints, and spells.");
        peakHint.AddThemeColorOverride("font_color", _style.TextDisabled);
        grid.AddChild(peakHint);

        // The same fallback rule applies here, with 200 as the default.
        double refNits = ReadDouble("hdr_reference_nits", 200.0);
        if (refNits <= 0) refNits = 200.0;

        var whiteRow = new HBoxContainer();
        var whiteLabel = MakeLabel("Paper White (nits)");
        whiteLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        whiteRow.AddChild(whiteLabel);

        _whiteSpin = new SpinBox
        {
            MinValue = 50,
            MaxValue = 1000,
            Step = 5,
            Value = refNits,
            CustomMinimumSize = new Vector2(100, 0),
        };
        Apply(_whiteSpin);
        whiteRow.AddChild(_whiteSpin);
        grid.AddChild(whiteRow);

        // The slider spans 80 to 500, inside the spin box's 50 to 1000.
        _whiteSlider = new HSlider
        {
            MinValue = 80,
            MaxValue = 500,
            Step = 10,
            Value = Math.Clamp(refNits, 80, 500),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        Apply(_whiteSlider);
        grid.AddChild(_whiteSlider);

        var whiteHint = MakeLabel("Baseline luminance for diffuse white surfaces and UI text (standard: 200 nits).");
        whiteHint.AddThemeColorOverride("font_color", _style.TextDisabled);
        grid.AddChild(whiteHint);

        root.AddChild(grid);

        // --- Dynamic Headroom & Math Preview ---
        var previewBg = new PanelContainer();
        var previewStyle = new StyleBoxFlat
        {
            BgColor = _style.ChildBg,
            BorderColor = _style.Border,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            ContentMarginLeft = 12,
            ContentMarginRight = 12,
            ContentMarginTop = 6,
            ContentMarginBottom = 6,
        };
        previewStyle.SetBorderWidthAll(1);
        previewBg.AddThemeStyleboxOverride("panel", previewStyle);

        // Left empty here; UpdateMetrics fills it once both spin boxes exist.
        _metricsLabel = MakeLabel(string.Empty);
        _metricsLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        previewBg.AddChild(_metricsLabel);
        root.AddChild(previewBg);

        // --- Update Connections & Metrics ---
        _peakSlider.ValueChanged += (double val) =>
        {
            if (_updating) return;
            _updating = true;
            _peakSpin.Value = val;
            CommitValues();
            _updating = false;
        };

        _peakSpin.ValueChanged += (double val) =>
        {
            if (_updating) return;
            _updating = true;
            // A spin value outside the slider range pins the slider to its nearest end. The
            // committed value is still the full spin value.
            _peakSlider.Value = Math.Clamp(val, _peakSlider.MinValue, _peakSlider.MaxValue);
            CommitValues();
            _updating = false;
        };

        _whiteSlider.ValueChanged += (double val) =>
        {
            if (_updating) return;
            _updating = true;
            _whiteSpin.Value = val;
            CommitValues();
            _updating = false;
        };

        _whiteSpin.ValueChanged += (double val) =>
        {
            if (_updating) return;
            _updating = true;
            _whiteSlider.Value = Math.Clamp(val, _whiteSlider.MinValue, _whiteSlider.MaxValue);
            CommitValues();
            _updating = false;
        };

        // Fills the preview from the loaded values without saving.
        UpdateMetrics();

        root.AddChild(new HSeparator());

        // --- Detect Display Status Label ---
        _detectStatusLabel = MakeLabel(string.Empty);
        _detectStatusLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Stays hidden until a detect attempt reports a result.
        _detectStatusLabel.Visible = false;
        root.AddChild(_detectStatusLabel);

        // --- Buttons Row ---
        var buttonRow = new HBoxContainer();
        buttonRow.AddThemeConstantOverride("separation", 8);

        _detectBtn = new Button
        {
            Text = "Detect Display"
        };
        Apply(_detectBtn);
        _detectBtn.TooltipText = "Query Windows DXGI or Linux DRM hardware reports for monitor peak brightness.";
        _detectBtn.Pressed += OnDetectDisplay;
        buttonRow.AddChild(_detectBtn);

        var defaultsBtn = new Button
        {
            Text = "Reset Defaults"
        };
        Apply(defaultsBtn);
        defaultsBtn.TooltipText = "Reset to standard 1000 nits peak and 200 nits paper white.";
        defaultsBtn.Pressed += () =>
        {
            // All four writes happen under the guard, so their handlers return early and the
            // values are committed once, as 1000 and 200.
            _updating = true;
            _peakSpin.Value = 1000.0;
            _peakSlider.Value = 1000.0;
            _whiteSpin.Value = 200.0;
            _whiteSlider.Value = 200.0;
            CommitValues();
            _updating = false;
            _detectStatusLabel.Visible = false;
        };
        buttonRow.AddChild(defaultsBtn);

        var spacer = new Control
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        buttonRow.AddChild(spacer);

        var doneBtn = new Button
        {
            Text = "Done"
        };
        Apply(doneBtn);

        var doneStyle = new StyleBoxFlat
        {
            BgColor = LauncherTokens.Emerald,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            ContentMarginLeft = 16,
            ContentMarginRight = 16,
            ContentMarginTop = 4,
            ContentMarginBottom = 4,
        };
        var doneHoverStyle = new StyleBoxFlat
        {
            BgColor = LauncherTokens.EmeraldLit,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            ContentMarginLeft = 16,
            ContentMarginRight = 16,
            ContentMarginTop = 4,
            ContentMarginBottom = 4,
        };
        doneBtn.AddThemeStyleboxOverride("normal", doneStyle);
        doneBtn.AddThemeStyleboxOverride("hover", doneHoverStyle);
        doneBtn.AddThemeStyleboxOverride("pressed", doneHoverStyle);
        doneBtn.AddThemeColorOverride("font_color", LauncherTokens.Cream);
        doneBtn.AddThemeColorOverride("font_hover_color", Colors.White);
        doneBtn.Pressed += Dismiss;
        buttonRow.AddChild(doneBtn);

        root.AddChild(buttonRow);
    }

    private void OnDetectDisplay()
    {
        // Runs synchronously on the button press.
        var info = HdrDisplayDetector.QueryPrimaryDisplay();
        int currentGen = ++_detectFlashGeneration;

        // Only a successful query with a positive peak changes the values. On failure the current
        // values stay and only the message is shown.
        if (info.Success && info.PeakNits > 0)
        {
            _updating = true;
            // The spin box takes the rounded reading and the slider is clamped into its range. A
            // reported 2400 gives a spin value of 2400 with the slider at 2000.
            _peakSpin!.Value = Math.Round(info.PeakNits);
            _peakSlider!.Value = Math.Clamp(info.PeakNits, (float)_peakSlider.MinValue, (float)_peakSlider.MaxValue);
            CommitValues();
            _updating = false;

            _detectStatusLabel!.Text = "✓ " + info.StatusMessage;
            _detectStatusLabel.AddThemeColorOverride("font_color", LauncherTokens.EmeraldLit);
            _detectStatusLabel.Visible = true;

            FlashDetectButton(true, "✓ Detected!");
        }
        else
        {
            _detectStatusLabel!.Text = "✗ " + info.StatusMessage;
            _detectStatusLabel.AddThemeColorOverride("font_color", new Color("#ff6b6b"));
            _detectStatusLabel.Visible = true;

            FlashDetectButton(false, "✗ Not Found");
        }

        // The timer keeps running while the tree is paused. It reverts the button only if no newer
        // detect press happened and both the dialog and the button are still valid, because the
        // dialog may be freed within the 2.5 seconds.
        GetTree().CreateTimer(2.5, true, false, false).Timeout += () =>
        {
            if (currentGen == _detectFlashGeneration && GodotObject.IsInstanceValid(this) && GodotObject.IsInstanceValid(_detectBtn))
            {
                RevertDetectButton();
            }
        };
    }

    /// <summary>
    /// Overrides the normal, hover and pressed styles alike, so hovering or pressing during the
    /// flash does not bring back the themed look.
    /// </summary>
    private void FlashDetectButton(bool success, string label)
    {
        _detectBtn!.Text = label;

        var flashStyle = new StyleBoxFlat
        {
            BgColor = success ? LauncherTokens.Emerald : LauncherTokens.Crimson,
            BorderColor = success ? LauncherTokens.GoldBright : new Color("#ff6b6b"),
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            ContentMarginLeft = 12,
            ContentMarginRight = 12,
            ContentMarginTop = 4,
            ContentMarginBottom = 4,
        };
        flashStyle.SetBorderWidthAll(1);

        _detectBtn.AddThemeStyleboxOverride("normal", flashStyle);
        _detectBtn.AddThemeStyleboxOverride("hover", flashStyle);
        _detectBtn.AddThemeStyleboxOverride("pressed", flashStyle);
        _detectBtn.AddThemeColorOverride("font_color", Colors.White);
        _detectBtn.AddThemeColorOverride("font_hover_color", Colors.White);
    }

    /// <summary>
    /// Removes exactly the stylebox and color overrides that FlashDetectButton added, restoring the
    /// inherited theme. The font and size overrides from Apply are left in place.
    /// </summary>
    private void RevertDetectButton()
    {
        _detectBtn!.Text = "Detect Display";
        _detectBtn.RemoveThemeStyleboxOverride("normal");
        _detectBtn.RemoveThemeStyleboxOverride("hover");
        _detectBtn.RemoveThemeStyleboxOverride("pressed");
        _detectBtn.RemoveThemeColorOverride("font_color");
        _detectBtn.RemoveThemeColorOverride("font_hover_color");
    }

    /// <summary>
    /// Both values are read from the spin boxes, since they hold the full range, and stored as
    /// whole-number strings in invariant culture. For example, 1234.6 becomes "1235", which
    /// ReadDouble parses back. The model is saved on every change, including each step of a slider
    /// drag.
    /// </summary>
    private void CommitValues()
    {
        _model.Values["hdr_peak_nits"] = ((int)Math.Round(_peakSpin!.Value)).ToString(CultureInfo.InvariantCulture);
        _model.Values["hdr_reference_nits"] = ((int)Math.Round(_whiteSpin!.Value)).ToString(CultureInfo.InvariantCulture);
        _model.Save();
        UpdateMetrics();
        _onSave();
    }

    /// <summary>
    /// With peak 1000 and white 200, headroom is 5.00 and flame radiance is 1 + 0.375 × 4 = 2.50.
    /// That gives a flame peak of about 500 nits and about 500 nits remaining. Headroom is floored
    /// at 1, so a peak below paper white yields a flame radiance of 1.00. The white floor of 1.0
    /// keeps the division finite.
    /// </summary>
    private void UpdateMetrics()
    {
        double peak = _peakSpin!.Value;
        double white = _whiteSpin!.Value;
        double headroom = Math.Max(peak / Math.Max(white, 1.0), 1.0);
        double flameRadiance = 1.0 + 0.375 * (headroom - 1.0);
        double flamePeak = flameRadiance * white;

        _metricsLabel!.Text = $"Dynamic Headroom: {headroom:0.00}x  |  Legacy Flame Radiance: {flameRadiance:0.00}x (~{flamePeak:0} nits)\n" +
                              $"Unbounded Specular Headroom: ~{peak - flamePeak:0} nits remaining for glints, sun, and bloom.";
    }

    /// <summary>
    /// Returns the fallback when the key is absent or its text is not a float in invariant culture.
    /// Callers separately replace non-positive results.
    /// </summary>
    private double ReadDouble(string key, double fallback)
    {
        if (_model.Values.TryGetValue(key, out string? raw) &&
            double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
        {
            return val;
        }
        return fallback;
    }

    /// <summary>
    /// Handling Escape here means it fires only when no focused control consumed the key first.
    /// Marking the event handled stops it from reaching nodes behind the dialog.
    /// </summary>
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true, Keycode: Key.Escape })
        {
            Dismiss();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Every dismissal path only frees the node, deferred to the end of the frame. No extra save is
    /// needed because each change was already committed.
    /// </summary>
    private void Dismiss() => QueueFree();

    /// <summary>
    /// The font override is applied only when a font was given; the size override is always
    /// applied. Buttons, sliders and spin boxes also get a pointing-hand cursor.
    /// </summary>
    private void Apply(Control control)
    {
        if (_font is not null)
        {
            control.AddThemeFontOverride("font", _font);
        }

        control.AddThemeFontSizeOverride("font_size", _fontSize);
        if (control is Button || control is HSlider || control is SpinBox)
        {
            control.MouseDefaultCursorShape = CursorShape.PointingHand;
        }
    }

    /// <summary>
    /// Labels default to the style's text color. Callers that set font_color afterwards, such as
    /// the title and the hints, replace it.
    /// </summary>
    private Label MakeLabel(string text)
    {
        var label = new Label { Text = text };
        Apply(label);
        label.AddThemeColorOverride("font_color", _style.Text);
        return label;
    }
}
