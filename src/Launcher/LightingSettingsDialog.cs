/*
 * Builds a modal dialog over the launcher for editing lighting, shadow, fog and tone settings
 * stored as string values in a RuntimeSettingsModel. Each row reads its starting value from the
 * model and falls back to the definition's default in RuntimeCVarSet. Every edit writes the model
 * at once, refreshes the model's preset bookkeeping, saves and calls the owner's callback. The two
 * core range rows also go through the named lighting presets. A shared re-entrancy flag and a list
 * of rebind closures let presets and reset push model values back into the controls without those
 * writes echoing back into the model.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Peldelix.Launcher.Core;

namespace Peldelix.Launcher;

/// <summary>Advanced native Lighting & Shadow settings dialog.</summary>
[Tool]
public partial class LightingSettingsDialog : Control
{
    /// <summary>
    /// Shared settings store that every row reads its starting value from and writes each change
    /// into; the dialog holds it and never replaces it.
    /// </summary>
    private readonly RuntimeSettingsModel _model;
    private readonly SmartStyle _style;
    private readonly Font _font;
    private readonly int _fontSize;
    /// <summary>
    /// Owner callback run after each committed change, preset or reset, so the rest of the launcher
    /// can react.
    /// </summary>
    private readonly Action _onSave;

    /// <summary>
    /// The core range slider/spin pairs are kept as fields because CommitCoreValues,
    /// ApplyNamedPreset, ResetAllDefaults and UpdateMetrics read or set them directly, unlike the
    /// cvar rows, which are reached only through their rebind closures.
    /// </summary>
    private HSlider _lightRangeSlider;
    private SpinBox _lightRangeSpin;
    private HSlider _shadowRangeSlider;
    private SpinBox _shadowRangeSpin;
    /// <summary>
    /// Footer summary text; it is rewritten by UpdateMetrics from the spin boxes, not from the
    /// model.
    /// </summary>
    private Label _metricsLabel;
    private Button _perfPresetBtn;
    private Button _balancedPresetBtn;
    private Button _qualityPresetBtn;
    /// <summary>
    /// Re-entrancy guard. While it is true, every value-changed, toggled and item-selected handler
    /// in the dialog returns at once, so programmatic updates to paired controls or rebinds don't
    /// write back into the model or save again.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// One closure per cvar-backed row; each re-reads its cvar from the model and sets its control
    /// to match. ResetAllDefaults runs them all after restoring defaults.
    /// </summary>
    private readonly List<Action> _rebindControls = [];

    /// <summary>
    /// Minimum card width in pixels; the card height is worked out from the viewport in _Ready.
    /// </summary>
    private const int PopupWidth = 680;

    /// <summary>
    /// Only stores the dependencies; nothing is built until _Ready, so these must be set before the
    /// node enters the tree.
    /// </summary>
    public LightingSettingsDialog(RuntimeSettingsModel model, SmartStyle style, Font font, int fontSize, Action onSave)
    {
        _model = model;
        _style = style;
        _font = font;
        _fontSize = fontSize;
        _onSave = onSave;
    }

    /// <summary>
    /// Builds the full control tree in one pass: scrim, centred card, header, preset strip,
    /// scrolling list of setting rows, metrics card and footer buttons. It ends with UpdateMetrics,
    /// which needs _metricsLabel and both range spin boxes to exist already.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stopping the mouse on the full-rect root keeps clicks from reaching launcher controls
        // under the dialog.
        MouseFilter = MouseFilterEnum.Stop;

        // Scrim
        ColorRect scrim = new() { Color = LauncherTokens.InkGlass };
        scrim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // A left press anywhere on the dimmed backdrop closes the dialog. Clicks on the card never
        // get here because the card stops the mouse itself.
        scrim.GuiInput += (@event) =>
        {
            if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                Dismiss();
        };
        AddChild(scrim);

        CenterContainer center = new();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore lets clicks in the empty space around the card fall through to the scrim below,
        // so clicking outside still dismisses.
        center.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(center);

        // Calculate explicit popup height
        float viewportHeight = GetViewportRect().Size.Y;
        // The card is 60px shorter than the viewport and held between 400 and 660. For example, a
        // 720px viewport gives 660, a 600px one gives 540 and a 300px one gives 400. A reported
        // height of 100 or less is treated as unknown and uses 660.
        float cardHeight = Math.Clamp(viewportHeight > 100f ? viewportHeight - 60f : 660f, 400f, 660f);

        PanelContainer card = new()
        {
            CustomMinimumSize = new Vector2(PopupWidth, cardHeight),
            MouseFilter = MouseFilterEnum.Stop
        };
        StyleBoxFlat cardStyle = new()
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
            ContentMarginBottom = 16
        };
        cardStyle.SetBorderWidthAll(1);
        card.AddThemeStyleboxOverride("panel", cardStyle);
        center.AddChild(card);

        // ExpandFill lets this column take the card's full height, so the scroll area below can
        // expand into the space the header and footer leave.
        VBoxContainer vbox = new() { SizeFlagsVertical = SizeFlags.ExpandFill };
        vbox.AddThemeConstantOverride("separation", 12);
        card.AddChild(vbox);

        // ── Header ─────────────────────────────────────────────────────
        VBoxContainer headerVbox = new();
        headerVbox.AddThemeConstantOverride("separation", 2);

        Label title = MakeLabel("Advanced Lighting & Shadows");
        title.AddThemeColorOverride("font_color", _style.TabSelected);
        title.AddThemeFontSizeOverride("font_size", _fontSize + 3);
        headerVbox.AddChild(title);

        // Word wrapping lets the long subtitle grow in height instead of forcing the card wider
        // than PopupWidth.
        Label subtitle = MakeLabel("Configure fixture light and dynamic shadow draw distances in metres, and atmospheric illumination. Presets adjust core distance ranges together or you can tune each dial individually.");
        subtitle.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        subtitle.AddThemeColorOverride("font_color", _style.TextDisabled);
        headerVbox.AddChild(subtitle);
        vbox.AddChild(headerVbox);

        // ── Presets Strip ────────────────────────────────────────────
        HBoxContainer presetStrip = new();
        presetStrip.AddThemeConstantOverride("separation", 8);

        Label presetsHeader = MakeLabel("Presets:");
        presetsHeader.AddThemeColorOverride("font_color", _style.TextDisabled);
        presetStrip.AddChild(presetsHeader);

        // Each preset button hands only a preset name to ApplyNamedPreset; the model decides what
        // values the name sets.
        _perfPresetBtn = new Button { Text = "Performance" };
        StyleButton(_perfPresetBtn);
        _perfPresetBtn.TooltipText = "Focused distance ranges: 45m light range, 30m shadow range.";
        _perfPresetBtn.Pressed += () => ApplyNamedPreset("performance");
        presetStrip.AddChild(_perfPresetBtn);

        _balancedPresetBtn = new Button { Text = "Balanced" };
        StyleButton(_balancedPresetBtn);
        _balancedPresetBtn.TooltipText = "Default balance: 65m light range, 50m shadow range.";
        _balancedPresetBtn.Pressed += () => ApplyNamedPreset("balanced");
        presetStrip.AddChild(_balancedPresetBtn);

        _qualityPresetBtn = new Button { Text = "Quality" };
        StyleButton(_qualityPresetBtn);
        _qualityPresetBtn.TooltipText = "Extended fidelity: 85m light range, 70m shadow range.";
        _qualityPresetBtn.Pressed += () => ApplyNamedPreset("quality");
        presetStrip.AddChild(_qualityPresetBtn);

        vbox.AddChild(presetStrip);
        vbox.AddChild(new HSeparator());

        // ── Scrollable Tuning Content ─────────────────────────────────
        ScrollContainer scroll = new()
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        vbox.AddChild(scroll);

        MarginContainer scrollMargin = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        scrollMargin.AddThemeConstantOverride("margin_left", 8);
        scrollMargin.AddThemeConstantOverride("margin_right", 24);
        scrollMargin.AddThemeConstantOverride("margin_top", 4);
        scrollMargin.AddThemeConstantOverride("margin_bottom", 12);
        scroll.AddChild(scrollMargin);

        VBoxContainer list = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", 16);
        scrollMargin.AddChild(list);

        // ── Core Range (Slider + SpinBox Sync) ────────────────────────
        list.AddChild(MakeSectionHeader("Core Distances & Shadow Coverage"));

        // The starting light range comes from the model if set, otherwise from the cvar
        // definition's default, otherwise from the literal 65.0. ParseDouble is given the same
        // default string as its own fallback for unparsable text.
        string lightRangeDefault = GetCVarDefault("placed_light_range", "65.0");
        double lightRangeVal = RuntimeSettingsModel.ParseDouble(_model.GetValueOrDefault("placed_light_range", lightRangeDefault), lightRangeDefault);

        // The core rows use the general overload with an explicit commit action instead of the
        // cvar overload, because changing either range also recomputes the lighting preset name
        // and the metrics text.
        Control lightRangeRow = BuildSliderSpinRow(
            "Light Range (metres)",
            "Maximum distance from the camera in metres beyond which placed fixture lights fade and cull (Performance: 45m, Balanced: 65m, Quality: 85m).",
            20, 150, 5,
            currentValue: lightRangeVal,
            out _lightRangeSlider, out _lightRangeSpin,
            onCommit: (val) =>
            {
                // The edited value is stored with one decimal in invariant culture, e.g. 70
                // becomes "70.0", whatever the user's locale.
                _model.Values["placed_light_range"] = val.ToString("0.0", CultureInfo.InvariantCulture);
                // CommitCoreValues rewrites both ranges from their spin boxes and saves, so the
                // slider handler must set the spin box before this runs.
                CommitCoreValues();
            });
        list.AddChild(lightRangeRow);

        // Same lookup chain as the light range, with 30.0 as the last resort if the cvar has no
        // definition.
        string shadowRangeDefault = GetCVarDefault("placed_shadow_range", "30.0");
        double shadowRangeVal = RuntimeSettingsModel.ParseDouble(_model.GetValueOrDefault("placed_shadow_range", shadowRangeDefault), shadowRangeDefault);

        Control shadowRangeRow = BuildSliderSpinRow(
            "Shadow Range (metres)",
            "Maximum distance from the camera in metres beyond which placed light shadows fade and cull (Performance: 10m, Balanced: 30m, Quality: 70m).",
            10, 100, 5,
            currentValue: shadowRangeVal,
            out _shadowRangeSlider, out _shadowRangeSpin,
            onCommit: (val) =>
            {
                _model.Values["placed_shadow_range"] = val.ToString("0.0", CultureInfo.InvariantCulture);
                CommitCoreValues();
            });
        list.AddChild(shadowRangeRow);

        // ── Directional Shadows & Splits ─────────────────────────────
        list.AddChild(MakeSectionHeader("Directional Sun & Moon Shadows"));

        // From here on each row is tied to a cvar by name. The name picks the model key, the
        // default and the rebind target, and it must also appear in ResetAllDefaults for Reset
        // Defaults to restore it.
        list.AddChild(BuildCheckBoxRow("sun_shadows", "Directional Sun & Moon Shadows", "Dynamic real-time shadow cascades cast across the terrain by the sun and moon (default: on)."));
        // Numeric rows give slider minimum, maximum and step. The step also decides how the value
        // is written: whole-number steps such as 25 store an integer, and steps under 1 store two
        // decimals.
        list.AddChild(BuildSliderSpinRow("sun_shadow_distance", "Sun Shadow Distance (metres)", "Maximum distance in metres from the camera for directional sun and moon shadows (default: 200m).", 50, 600, 25));
        list.AddChild(BuildSliderSpinRow("sun_shadow_reach_scale", "Sun Shadow Reach Multiplier", "Multiplier on size-tiered sun shadow reach distances for props and architecture (default: 1.0x).", 0.2, 3, 0.05));
        // Option rows pair stored values with display labels by index: picking "4 Cascades
        // (Crisper near shadows)" stores "4".
        list.AddChild(BuildOptionRow("sun_shadow_splits", "Sun Shadow Cascades", "Number of shadow cascade splits used by directional sunlight (default: 2 cascades).", new[] { "2", "4" }, new[] { "2 Cascades (Lower GPU load)", "4 Cascades (Crisper near shadows)" }));
        list.AddChild(BuildOptionRow("sun_shadow_map", "Sun Shadow Map Resolution", "Resolution of the directional shadow map atlas (default: 4096).", new[] { "2048", "4096", "8192" }, new[] { "2048 x 2048 (Performance)", "4096 x 4096 (Standard)", "8192 x 8192 (Ultra)" }));
        list.AddChild(BuildSliderSpinRow("sun_light_scale", "Sun Energy Multiplier", "Multiplier on directional sun and moon light intensity (default: 1.35x).", 0.2, 3.0, 0.05));
        // Stored values need not be numeric; the matching is a case-insensitive string comparison,
        // so "Full" in the model still selects the first entry.
        list.AddChild(BuildOptionRow("tree_shadow_reach", "Tree Shadow Reach", "Distance at which tree canopy shadows are cast into the world (default: Full Cascade Depth).", new[] { "full", "stated" }, new[] { "Full Cascade Depth (recommended)", "Stated Range (authentic 360)" }));

        // ── Placed Lights & WorldSpace Shadows ───────────────────────
        list.AddChild(MakeSectionHeader("Placed Fixtures & World Shadows"));

        list.AddChild(BuildCheckBoxRow("placed_light_shadows", "Placed Fixture Shadows", "Enable dynamic shadow casting for torches, lanterns, and braziers based on the active shadow budget (default: on)."));
        list.AddChild(BuildSliderSpinRow("placed_shadow_limit", "Shadowing Fixture Limit", "Maximum number of nearby lamps, torches, and braziers casting dynamic cubemap shadows at once when Placed Fixture Shadows is on (Low: 1, Balanced: 2, High: 4, Ultra: 8).", 1, 8, 1));
        list.AddChild(BuildCheckBoxRow("placed_light_fade", "Distance Cutoff Fading", "Gradually fade and cull distant fixtures beyond the light range to reduce draw calls (default: on)."));
        list.AddChild(BuildSliderSpinRow("placed_light_limit", "Lit Fixture Limit", "The most placed fixtures lit at once, the nearest first; the rest fade out until near. 0 lights every fixture in range (default: 0; Quality preset on a phone: 24).", 0, 64, 1));
        list.AddChild(BuildSliderSpinRow("placed_light_scale", "Fixture Intensity Scale", "Multiplier on outdoor torch, lamp, and fixture brightness (default: 1.0x).", 0.2, 3.0, 0.05));
        list.AddChild(BuildSliderSpinRow("placed_light_reach_scale", "Fixture Reach Scale", "Multiplier on outdoor torch, lamp, and fixture radius (default: 1.0x).", 0.25, 3.0, 0.05));
        list.AddChild(BuildSliderSpinRow("building_interior_ambient_scale", "Building Interior Ambient Scale", "Multiplier on ambient fill inside town buildings in outdoor levels (default: 1.0x; caves unaffected).", 0, 2, 0.05));
        list.AddChild(BuildSliderSpinRow("building_interior_light_scale", "Building Interior Light Scale", "Multiplier on placed light intensity inside town buildings in outdoor levels (default: 1.0x; caves unaffected).", 0, 3, 0.05));
        list.AddChild(BuildSliderSpinRow("building_interior_reach_scale", "Building Interior Reach Scale", "Multiplier on placed light radius inside town buildings in outdoor levels (default: 1.0x; caves unaffected).", 0.25, 3.0, 0.05));
        list.AddChild(BuildOptionRow("static_shadow_resolution", "Static Shadow Resolution", "Atlas size for pre-baked static fixture shadows (2048=balanced 6x6 grid, 4096=sharp 8x8 grid, 8192=ultra 8x8 grid). Baked on-demand on the GPU during level load.", new[] { "2048", "4096", "8192" }, new[] { "2048 (Default)", "4096 (High)", "8192 (Ultra)" }));
        list.AddChild(BuildOptionRow("terrain_ao_resolution", "Ground Contact AO Resolution", "Resolution of the cropped 2D ground contact AO map (2048=Performance, 4096=Balanced, 8192=Quality). Baked on-demand on the GPU during level load.", new[] { "2048", "4096", "8192" }, new[] { "2048 (Performance)", "4096 (Balanced)", "8192 (Quality)" }));

        // ── Illumination & Lift ──────────────────────────────────────
        list.AddChild(MakeSectionHeader("Illumination & Tone Mapping"));

        list.AddChild(BuildCheckBoxRow("sdfgi_enabled", "Global Illumination (SDFGI)", "Real-time bounced sky and surface global illumination in Modern mode. Disabling keeps Modern direct lighting and AO while saving GPU time on integrated GPUs (default: on)."));
        list.AddChild(BuildCheckBoxRow("gi_half_resolution", "Half-Resolution GI Resolve", "Evaluate global illumination at half resolution for improved frame rates (default: on)."));
        list.AddChild(BuildSliderSpinRow("ambient_light_scale", "Ambient Fill Multiplier", "General ambient fill light intensity across exterior environments (default: 1.0x).", 0.2, 3.0, 0.1));
        list.AddChild(BuildSliderSpinRow("bloom_scale", "Bloom Intensity Scale", "Multiplier on the scene's bloom in the modern compositor (default: 1.0x; 0.0 turns scene bloom off). The sun, moon and lamp halos glow regardless.", 0.0, 2.0, 0.05));
        list.AddChild(BuildSliderSpinRow("modern_dark_lift", "Exterior Dark Frame Lift", "Exposure compensation cap for very dark outdoor night scenes (default: 1.0).", 1, 16, 0.5));
        list.AddChild(BuildOptionRow("modern_tone_curve", "Tone Mapping Curve", "Color tone curve mapping scene radiance to display output (default: fable).", new[] { "fable", "filmic", "all" }, new[] { "Fable (Stylised HDR + CDF contrast)", "Filmic (Interiors only)", "All (Filmic everywhere)" }));
        list.AddChild(BuildCheckBoxRow("modern_depth_of_field", "Depth of Field Blur", "Cinematic focal distance blurring during cutscenes and dialogue (default: off)."));

        list.AddChild(BuildSliderSpinRow("interior_ambient_scale", "Interior Ambient Scale", "Flat ambient fill scalar in caves, cellars, and building interiors (default: 1.0x).", 0.1, 4.0, 0.1));
        list.AddChild(BuildSliderSpinRow("interior_ambient_neutral", "Interior Neutral Lift", "Pulls interior ambient color tint toward neutral white to preserve color vibrancy (default: 0.0).", 0.0, 1.0, 0.05));
        list.AddChild(BuildSliderSpinRow("interior_dark_lift", "Interior Dark Frame Lift", "Normalized exposure floor lift for sky-less caves and interior chambers (default: 1.0).", 0.25, 8.0, 0.05));
        list.AddChild(BuildSliderSpinRow("fx_additive_gain", "Additive Particle FX Gain", "Radiance multiplier on particle effects, Will spells, and magic glows (default: 1.0x).", 0.2, 3.0, 0.1));
        list.AddChild(BuildSliderSpinRow("baked_light_weight", "Fable Lightmap Bake Weight", "Blend weight of original 2008 offline vertex bakes in the modern lighting model (default: 0.45).", 0.0, 1.5, 0.05));
        list.AddChild(BuildCheckBoxRow("prop_probe_bake_weight", "Fable Static Prop Bake Weight", "Applies offline vertex bake weighting to unbaked static props and clutter (default: off)."));

        // ── Fog & Shafts ─────────────────────────────────────────────
        list.AddChild(MakeSectionHeader("Fog & Light Shafts"));

        list.AddChild(BuildCheckBoxRow("volumetric_fog", "3D Volumetric Fog & Light Rays", "Enables Godot's 3D Volumetric Fog so sun shadows and dynamic lights scatter through the atmosphere (default: on)."));
        list.AddChild(BuildSliderSpinRow("outdoor_fog_scale", "Outdoor Fog Density", "Atmospheric fog density multiplier in outdoor sky-lit levels (default: 1.0; 0.0 removes atmospheric fog).", 0.0, 4.0, 0.05));
        list.AddChild(BuildSliderSpinRow("interior_fog_scale", "Interior Fog Density", "Atmospheric fog density multiplier inside caves and interiors (default: 1.0; 0.0 removes cave fog).", 0.0, 4.0, 0.05));
        list.AddChild(BuildSliderSpinRow("outdoor_volumetric_shaft_scale", "Outdoor Light Shaft Intensity", "Multiplier on volumetric light-shaft in-scattering radiance across placed and dynamic lights outdoors (default: 1.0x).", 0.0, 4.0, 0.05));
        list.AddChild(BuildSliderSpinRow("interior_volumetric_shaft_scale", "Interior Light Shaft Intensity", "Multiplier on volumetric light-shaft in-scattering radiance across placed and dynamic lights in caves and interiors (default: 1.0x).", 0.0, 4.0, 0.05));

        // ── Effective Metrics (Footer Summary) ───────────────────────
        VBoxContainer metricsVbox = new();
        metricsVbox.AddThemeConstantOverride("separation", 8);
        PanelContainer metricsCard = new();
        StyleBoxFlat metricsStyle = new() { BgColor = _style.ChildBg, BorderColor = _style.Border, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6, CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 6, ContentMarginBottom = 6 };
        metricsStyle.SetBorderWidthAll(1);
        metricsCard.AddThemeStyleboxOverride("panel", metricsStyle);
        // The label starts empty and is filled by the UpdateMetrics call at the end of _Ready.
        _metricsLabel = MakeLabel(string.Empty);
        _metricsLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        metricsCard.AddChild(_metricsLabel);
        metricsVbox.AddChild(metricsCard);
        metricsVbox.AddChild(new HSeparator());

        HBoxContainer footerBtns = new();
        footerBtns.AddThemeConstantOverride("separation", 8);

        Button resetBtn = new() { Text = "Reset Defaults" };
        StyleButton(resetBtn);
        resetBtn.TooltipText = "Reset all lighting and shadow settings to their canonical default values.";
        // Resetting acts on the whole dialog at once and then re-syncs every row in place; the
        // dialog stays open.
        resetBtn.Pressed += ResetAllDefaults;
        footerBtns.AddChild(resetBtn);

        // The expanding spacer pushes Done to the right edge and leaves Reset Defaults on the
        // left.
        Control spacer = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        footerBtns.AddChild(spacer);

        // Done only closes the dialog. The row handlers have already written and saved each value
        // as it changed, so there is nothing left to apply here.
        Button closeBtn = new() { Text = "Done" };
        Apply(closeBtn);
        StyleBoxFlat closeStyle = new() { BgColor = LauncherTokens.Emerald, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6, CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, ContentMarginLeft = 16, ContentMarginRight = 16, ContentMarginTop = 4, ContentMarginBottom = 4 };
        StyleBoxFlat closeHover = new() { BgColor = LauncherTokens.EmeraldLit, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6, CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, ContentMarginLeft = 16, ContentMarginRight = 16, ContentMarginTop = 4, ContentMarginBottom = 4 };
        closeBtn.AddThemeStyleboxOverride("normal", closeStyle);
        closeBtn.AddThemeStyleboxOverride("hover", closeHover);
        closeBtn.AddThemeStyleboxOverride("pressed", closeHover);
        closeBtn.AddThemeColorOverride("font_color", LauncherTokens.Cream);
        closeBtn.AddThemeColorOverride("font_hover_color", Colors.White);
        closeBtn.Pressed += Dismiss;
        footerBtns.AddChild(closeBtn);

        metricsVbox.AddChild(footerBtns);
        vbox.AddChild(metricsVbox);

        UpdateMetrics();
    }

    /// <summary>
    /// Section heading: a larger accent-coloured label over a separator. It holds no state and has
    /// no rebind entry.
    /// </summary>
    private Control MakeSectionHeader(string title)
    {
        VBoxContainer v = new();
        v.AddThemeConstantOverride("separation", 2);

        Label l = MakeLabel(title);
        l.AddThemeColorOverride("font_color", _style.TabSelected);
        l.AddThemeFontSizeOverride("font_size", _fontSize + 1);
        v.AddChild(l);

        HSeparator sep = new();
        v.AddChild(sep);

        return v;
    }

    /// <summary>Reads the canonical default value for a RuntimeCVarDefinition by cvar name.</summary>
    private static string GetCVarDefault(string cvarName, string fallback = "")
    {
        // Linear search for the first definition whose Name matches exactly (case-sensitive). A
        // missing definition or a null default yields the fallback.
        return RuntimeCVarSet.All.FirstOrDefault(d => d.Name == cvarName)?.DefaultValue ?? fallback;
    }

    /// <summary>
    /// Builds a row whose spin box and slider edit one value and stay in sync. The spin box accepts
    /// up to twice the slider's maximum, while the slider is clamped to its own range. onCommit
    /// runs once per user change with the unclamped value.
    /// </summary>
    private Control BuildSliderSpinRow(string title, string description, double min, double max, double step, double currentValue, out HSlider slider, out SpinBox spin, Action<double> onCommit)
    {
        VBoxContainer vbox = new();
        vbox.AddThemeConstantOverride("separation", 2);

        HBoxContainer hbox = new();
        Label tLabel = MakeLabel(title);
        tLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        hbox.AddChild(tLabel);

        // The spin box's limit is max * 2, so a value typed above the slider's range is kept. For
        // example, 180 on the 20–150 light range stays 180 in the spin box and the model while the
        // slider sits at 150.
        spin = new SpinBox
        {
            MinValue = min,
            MaxValue = max * 2,
            Step = step,
            Value = currentValue,
            CustomMinimumSize = new Vector2(80, 0)
        };
        Apply(spin);
        hbox.AddChild(spin);
        vbox.AddChild(hbox);

        Label desc = MakeLabel(description);
        desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        desc.AddThemeColorOverride("font_color", _style.TextDisabled);
        vbox.AddChild(desc);

        // The slider shows the current value clamped into its own range, so a stored value beyond
        // it shows at the end stop instead of being rejected.
        slider = new HSlider
        {
            MinValue = min,
            MaxValue = max,
            Step = step,
            Value = Math.Clamp(currentValue, min, max),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Scrollable = false
        };
        Apply(slider);
        vbox.AddChild(slider);

        // Connect two-way sync
        HSlider sRef = slider;
        SpinBox spRef = spin;
        // Setting spRef.Value raises the spin box's own ValueChanged. The _updating check makes
        // that inner call return at once, so the change is committed only once and the two
        // handlers don't ping-pong.
        sRef.ValueChanged += (val) =>
        {
            if (_updating) return;
            _updating = true;
            // The spin box is updated before onCommit because the core-range commit reads its
            // values back from the spin boxes.
            spRef.Value = val;
            onCommit(val);
            _updating = false;
        };
        // Going the other way, the slider gets the clamped value while onCommit receives the spin
        // box's full value, so typed values beyond the slider range still reach the model.
        spRef.ValueChanged += (val) =>
        {
            if (_updating) return;
            _updating = true;
            sRef.Value = Math.Clamp(val, min, max);
            onCommit(val);
            _updating = false;
        };

        return vbox;
    }

    // ── CVar-aware overloads: derive defaults from the canonical RuntimeCVarSet ──

    private Control BuildSliderSpinRow(string cvarName, string title, string description, double min, double max, double step)
    {
        // Overload for rows backed by a cvar. The default comes from the cvar definition, or "1.0"
        // when none exists, and the model's current value is preferred over it.
        string defVal = GetCVarDefault(cvarName, "1.0");
        RuntimeSettingsModel.ParseDouble(defVal, defVal); // validate parseable
        // Model text that can't be parsed falls back to the definition default, so the row always
        // opens on a number.
        double currentVal = RuntimeSettingsModel.ParseDouble(_model.GetValueOrDefault(cvarName, defVal), defVal);

        Control row = BuildSliderSpinRow(
            title, description, min, max, step,
            currentValue: currentVal,
            out HSlider _slider, out SpinBox _spin,
            onCommit: (val) =>
            {
                // Integer steps write as integer; fractional steps write with two decimal places
                _model.Values[cvarName] = step < 1.0
                    ? val.ToString("0.00", CultureInfo.InvariantCulture)
                    : ((int)Math.Round(val)).ToString(CultureInfo.InvariantCulture);
                // The changed cvar name is passed so the model can refresh its desktop and
                // graphics preset state for this one key. Then the model is saved and the owner
                // notified. Examples of the stored text: a 0.05-step value of 1.35 becomes "1.35",
                // and a 1-step value of 3 becomes "3".
                _model.RefreshDesktopPreset(cvarName);
                _model.RefreshGraphicsPreset(cvarName);
                _model.Save();
                _onSave();
            });

        // Track rebind so ResetAllDefaults can reset this control
        _rebindControls.Add(() =>
        {
            // The rebind reads the model again at the time it runs, after ResetAllDefaults has
            // written defaults, rather than using the value captured when the row was built. The
            // slider is clamped as in the constructor.
            string d = GetCVarDefault(cvarName, "1.0");
            double v = RuntimeSettingsModel.ParseDouble(_model.GetValueOrDefault(cvarName, d), d);
            _spin.Value = v;
            _slider.Value = Math.Clamp(v, min, max);
        });

        return row;
    }

    /// <summary>
    /// Builds a checkbox row for a boolean cvar. Booleans are stored as the strings "true" and
    /// "false", and the default comes from the cvar definition, or false when none is defined.
    /// </summary>
    private Control BuildCheckBoxRow(string cvarName, string title, string description)
    {
        VBoxContainer vbox = new();
        vbox.AddThemeConstantOverride("separation", 2);

        string defVal = GetCVarDefault(cvarName, "false");
        bool defBool = ParseBool(defVal, false);
        // The model value is parsed first; blank text falls back to the definition's default
        // parsed as a bool.
        bool currentBool = ParseBool(_model.GetValueOrDefault(cvarName, defVal), defBool);

        CheckBox cb = new()
        {
            Text = title,
            ButtonPressed = currentBool
        };
        StyleCheckBox(cb);
        // Each toggle writes, refreshes the model's preset state for this key, saves and notifies.
        // When _updating is set, as during a rebind, it returns without doing any of this.
        cb.Toggled += (state) =>
        {
            if (_updating) return;
            _model.Values[cvarName] = state ? "true" : "false";
            _model.RefreshDesktopPreset(cvarName);
            _model.RefreshGraphicsPreset(cvarName);
            _model.Save();
            _onSave();
        };

        // Track rebind so ResetAllDefaults can reset this control
        _rebindControls.Add(() =>
        {
            // The rebind sets ButtonPressed from the model under the _updating guard that
            // ResetAllDefaults holds, so any toggle event this raises is ignored.
            string d = GetCVarDefault(cvarName, "false");
            cb.ButtonPressed = ParseBool(_model.GetValueOrDefault(cvarName, d), ParseBool(d, false));
        });

        vbox.AddChild(cb);

        Label desc = MakeLabel(description);
        desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        desc.AddThemeColorOverride("font_color", _style.TextDisabled);
        vbox.AddChild(desc);

        return vbox;
    }

    /// <summary>
    /// Builds a dropdown row. options holds the values written to the model, and optionLabels holds
    /// the matching display text. A null or shorter labels array falls back to the raw value for
    /// the missing entries.
    /// </summary>
    private Control BuildOptionRow(string cvarName, string title, string description, string[] options, string[] optionLabels = null)
    {
        VBoxContainer vbox = new();
        vbox.AddThemeConstantOverride("separation", 2);

        HBoxContainer hbox = new();
        Label tLabel = MakeLabel(title);
        tLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        hbox.AddChild(tLabel);

        OptionButton opt = new() { CustomMinimumSize = new Vector2(170, 0) };
        StyleDropdown(opt);

        for (int i = 0; i < options.Length; i++)
        {
            // Item ids equal array indices, so a selected index maps straight back to options.
            string lbl = optionLabels != null && i < optionLabels.Length ? optionLabels[i] : options[i];
            opt.AddItem(lbl, i);
        }

        // Use canonical CVar default for initial selection
        string defVal = GetCVarDefault(cvarName, options[0]);
        // Stored text is trimmed of whitespace and then of surrounding double quotes before
        // matching. For example, a stored value of "8192" wrapped in quotes still selects the 8192
        // entry. With no definition, the first option serves as the default.
        string current = _model.GetValueOrDefault(cvarName, defVal).Trim().Trim('"');
        int idx = Array.FindIndex(options, o => o.Equals(current, StringComparison.OrdinalIgnoreCase));
        // A value that matches no option shows the first entry. Nothing is written to the model
        // until the user actually picks something.
        opt.Selected = idx >= 0 ? idx : 0;

        opt.ItemSelected += (selIdx) =>
        {
            if (_updating) return;
            // The index is checked against options before use, so an out-of-range selection writes
            // nothing.
            if (selIdx >= 0 && selIdx < options.Length)
            {
                _model.Values[cvarName] = options[selIdx];
                _model.RefreshDesktopPreset(cvarName);
                _model.RefreshGraphicsPreset(cvarName);
                _model.Save();
                _onSave();
            }
        };

        // Track rebind so ResetAllDefaults can reset this control
        _rebindControls.Add(() =>
        {
            // The rebind repeats the same trim-and-match rule as the initial selection, falling
            // back to the first entry for unknown values.
            string d = GetCVarDefault(cvarName, options[0]);
            string cur = _model.GetValueOrDefault(cvarName, d).Trim().Trim('"');
            int found = Array.FindIndex(options, o => o.Equals(cur, StringComparison.OrdinalIgnoreCase));
            opt.Selected = found >= 0 ? found : 0;
        });

        hbox.AddChild(opt);
        vbox.AddChild(hbox);

        Label desc = MakeLabel(description);
        desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        desc.AddThemeColorOverride("font_color", _style.TextDisabled);
        vbox.AddChild(desc);
        return vbox;
    }

    /// <summary>
    /// Shared commit for the two core range rows. It rewrites both ranges from their spin boxes, so
    /// the pair stays consistent whichever one changed, and then recomputes the lighting preset
    /// name from the new values.
    /// </summary>
    private void CommitCoreValues()
    {
        _model.Values["placed_light_range"] = _lightRangeSpin.Value.ToString("0.0", CultureInfo.InvariantCulture);
        _model.Values["placed_shadow_range"] = _shadowRangeSpin.Value.ToString("0.0", CultureInfo.InvariantCulture);
        // The preset name is worked out by the model from the current values. It is stored
        // alongside them so a hand-tuned pair can end up recorded as a named preset or as none.
        _model.Values["lighting_preset"] = _model.CurrentLightingPreset();

        // The refresh calls get no key here, unlike the per-row handlers, so the model reconsiders
        // its preset state as a whole.
        _model.RefreshDesktopPreset();
        _model.RefreshGraphicsPreset();
        _model.Save();
        // The metrics label is updated before the owner is notified, so the footer already shows
        // the new preset and ranges.
        UpdateMetrics();
        _onSave();
    }

    /// <summary>
    /// Applies a named preset through the model and then pulls the resulting ranges back into the
    /// four core controls.
    /// </summary>
    private void ApplyNamedPreset(string presetName)
    {
        // The model decides which values the preset name sets. The dialog only re-reads the two
        // core ranges afterward, so any other keys the preset changes are not reflected in other
        // rows until they are rebound.
        _model.ApplyLightingPreset(presetName);

        // The spin and slider assignments below raise ValueChanged. With _updating set, the
        // handlers skip them, so applying a preset doesn't run CommitCoreValues once per control.
        _updating = true;
        string lRangeDef = GetCVarDefault("placed_light_range", "65.0");
        string sRangeDef = GetCVarDefault("placed_shadow_range", "50.0");
        double lRange = RuntimeSettingsModel.ParseDouble(_model.GetValueOrDefault("placed_light_range", lRangeDef), lRangeDef);
        double sRange = RuntimeSettingsModel.ParseDouble(_model.GetValueOrDefault("placed_shadow_range", sRangeDef), sRangeDef);

        // The clamp limits must match the slider ranges built in _Ready (20–150 and 10–100); if
        // one changes, the other must change too.
        _lightRangeSpin.Value = lRange;
        _lightRangeSlider.Value = Math.Clamp(lRange, 20, 150);
        _shadowRangeSpin.Value = sRange;
        _shadowRangeSlider.Value = Math.Clamp(sRange, 10, 100);
        _updating = false;

        UpdateMetrics();
        _onSave();
    }

    /// <summary>
    /// Resets the core ranges by applying the balanced preset, then restores each listed cvar to
    /// its definition default, saves, and rebinds every control from the model.
    /// </summary>
    private void ResetAllDefaults()
    {
        _model.ApplyLightingPreset("balanced");
        // Restore all lighting/environment CVars to their canonical defaults
        string[] resetKeys =
        [
            // Shadows
            "sun_shadows", "sun_shadow_distance", "sun_shadow_reach_scale", "sun_shadow_splits", "sun_shadow_map", "sun_light_scale",
            "tree_shadow_reach", "placed_light_shadows", "placed_shadow_limit",
            // Fixtures
            "placed_light_fade", "placed_light_limit", "placed_light_scale", "placed_light_reach_scale",
            "building_interior_ambient_scale", "building_interior_light_scale", "building_interior_reach_scale",
            "static_shadow_resolution", "terrain_ao_resolution",
            // Fidelity
            "sdfgi_enabled", "gi_half_resolution", "ambient_light_scale", "bloom_scale", "modern_dark_lift", "modern_tone_curve",
            "modern_depth_of_field", "interior_ambient_scale", "interior_ambient_neutral",
            "interior_dark_lift", "fx_additive_gain", "baked_light_weight", "prop_probe_bake_weight",
            // Fog & Shafts
            "volumetric_fog", "outdoor_fog_scale", "interior_fog_scale",
            "outdoor_volumetric_shaft_scale", "interior_volumetric_shaft_scale"
        ];

        // Only keys whose definition has a non-empty default are overwritten. A key with no
        // definition keeps its current model value, and a rebind then shows that value.
        foreach (string key in resetKeys)
        {
            string defVal = GetCVarDefault(key, "");
            if (!string.IsNullOrEmpty(defVal))
                _model.Values[key] = defVal;
        }

        // The model refreshes its preset state and saves once after the whole batch, instead of
        // once per key as the row handlers do.
        _model.RefreshDesktopPreset();
        _model.RefreshGraphicsPreset();
        _model.Save();

        // Rebind ALL dynamic controls to their newly-reset default values
        _updating = true;

        // Re-sync the core range sliders/spinboxes
        string lRangeDef = GetCVarDefault("placed_light_range", "65.0");
        // The core ranges come from the model as the balanced preset left them, with the
        // definition defaults used only if a key is absent.
        string sRangeDef = GetCVarDefault("placed_shadow_range", "50.0");
        double lRange = RuntimeSettingsModel.ParseDouble(_model.GetValueOrDefault("placed_light_range", lRangeDef), lRangeDef);
        double sRange = RuntimeSettingsModel.ParseDouble(_model.GetValueOrDefault("placed_shadow_range", sRangeDef), sRangeDef);
        _lightRangeSpin.Value = lRange;
        _lightRangeSlider.Value = Math.Clamp(lRange, 20, 150);
        _shadowRangeSpin.Value = sRange;
        _shadowRangeSlider.Value = Math.Clamp(sRange, 10, 100);

        // Rebind all dynamic option buttons and sliders to their canonical defaults
        foreach (Action rebind in _rebindControls)
            rebind();

        // _updating is cleared only after all rebinds have run, so no handler fires a partial save
        // during the batch.
        _updating = false;

        // The metrics are recomputed from the now-synced spin boxes and the owner is told once for
        // the whole reset.
        UpdateMetrics();
        _onSave();
    }

    /// <summary>
    /// Rebuilds the footer text from the model's current preset name and the two core spin boxes.
    /// It writes nothing back.
    /// </summary>
    private void UpdateMetrics()
    {
        // Capitalises the first letter of a named preset, e.g. "quality" becomes "Quality". An
        // empty name, meaning the values match no preset, shows as "Custom".
        string modePreset = _model.CurrentLightingPreset();
        string presetLabel = modePreset.Length > 0
            ? char.ToUpperInvariant(modePreset[0]) + modePreset[1..]
            : "Custom";

        // The values are read from the spin boxes rather than the model, so a spin value above the
        // slider range is shown in full.
        double shadowRange = _shadowRangeSpin.Value;
        double lightRange = _lightRangeSpin.Value;

        // The "0" format prints whole metres, e.g. a range of 65.0 prints as "65m".
        _metricsLabel.Text = $"Preset: {presetLabel}  |  Light Range: {lightRange:0}m  |  Shadow Range: {shadowRange:0}m\n" +
                             $"Range-Governed: All visible lights in view cast dynamic shadows within {shadowRange:0}m with smooth distance fade.";
    }

    /// <summary>
    /// Escape closes the dialog only if no focused control consumed the key first, because this
    /// runs in the unhandled-input pass.
    /// </summary>
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is InputEventKey key && key.Pressed && key.Keycode == Key.Escape)
        {
            Dismiss();
            // Marking the event handled stops other nodes from also reacting to the same Escape
            // press.
            GetViewport().SetInputAsHandled();
        }
    }

    // ── Theming utilities ────────────────────────────────────────────────

    private void StyleDropdown(OptionButton option)
    {
        // Apply adds the shared font, size and pointer cursor; the rest styles the closed button
        // and its popup list separately, because the popup is a separate control with its own
        // theme.
        Apply(option);

        // Selected button chrome — warm parchment with a gold edge, not a
        // default Godot grey slab.
        StyleBoxFlat buttonBox = new()
        {
            BgColor = LauncherTokens.ParchmentLit,
            BorderColor = new Color(LauncherTokens.Gold, 0.5f),
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            ContentMarginLeft = 10,
            ContentMarginRight = 10,
            ContentMarginTop = 4,
            ContentMarginBottom = 4
        };
        buttonBox.SetBorderWidthAll(1);
        StyleBoxFlat buttonHover = new()
        {
            BgColor = LauncherTokens.ParchmentLit,
            BorderColor = LauncherTokens.Gold,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            ContentMarginLeft = 10,
            ContentMarginRight = 10,
            ContentMarginTop = 4,
            ContentMarginBottom = 4
        };
        buttonHover.SetBorderWidthAll(1);
        option.AddThemeStyleboxOverride("normal", buttonBox);
        option.AddThemeStyleboxOverride("hover", buttonHover);
        option.AddThemeStyleboxOverride("pressed", buttonHover);
        option.AddThemeStyleboxOverride("focus", buttonHover);

        option.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
        option.AddThemeColorOverride("font_hover_color", LauncherTokens.Walnut);
        option.AddThemeColorOverride("font_pressed_color", LauncherTokens.Walnut);
        option.AddThemeColorOverride("font_focus_color", LauncherTokens.Walnut);
        option.AddThemeColorOverride("font_disabled_color", LauncherTokens.Sepia);

        PopupMenu popup = option.GetPopup();
        // The popup inherits nothing from the button's overrides, so the font and size are set on
        // it too. The font is applied only when one was supplied.
        if (_font is not null)
            popup.AddThemeFontOverride("font", _font);
        popup.AddThemeFontSizeOverride("font_size", _fontSize);

        // Opaque parchment panel with a gold hairline border and native shadow.
        StyleBoxFlat panelBox = new()
        {
            BgColor = LauncherTokens.ParchmentRaised,
            BorderColor = LauncherTokens.Gold,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            ShadowColor = new Color(0f, 0f, 0f, 0.45f),
            ShadowSize = 12,
            ShadowOffset = new Vector2(0, 4),
            ContentMarginLeft = 6,
            ContentMarginRight = 6,
            ContentMarginTop = 6,
            ContentMarginBottom = 6
        };
        panelBox.SetBorderWidthAll(1);
        popup.AddThemeStyleboxOverride("panel", panelBox);

        // Hover row: translucent gold, readable walnut text.
        StyleBoxFlat hoverBox = new()
        {
            BgColor = new Color(LauncherTokens.Gold, 0.22f),
            CornerRadiusBottomLeft = 4,
            CornerRadiusBottomRight = 4,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            ContentMarginLeft = 8,
            ContentMarginRight = 8,
            ContentMarginTop = 3,
            ContentMarginBottom = 3
        };
        popup.AddThemeStyleboxOverride("hover", hoverBox);

        popup.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
        popup.AddThemeColorOverride("font_hover_color", LauncherTokens.Oak);
        popup.AddThemeColorOverride("font_accelerator_color", LauncherTokens.Sepia);
        popup.AddThemeColorOverride("font_disabled_color", LauncherTokens.Sepia);
        popup.AddThemeColorOverride("font_separator_color", LauncherTokens.Sepia);
    }

    /// <summary>
    /// Styles the preset, reset and similar buttons. Normal has a half-alpha gold border, and
    /// hover, pressed and focus share a full-gold border, so keyboard focus looks the same as
    /// hover.
    /// </summary>
    private void StyleButton(Button button)
    {
        Apply(button);

        // Warm parchment button chrome with a gold border, matching the
        // mod/launch affordances elsewhere in the launcher.
        StyleBoxFlat normalBox = new()
        {
            BgColor = LauncherTokens.ParchmentLit,
            BorderColor = new Color(LauncherTokens.Gold, 0.5f),
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            ContentMarginLeft = 12,
            ContentMarginRight = 12,
            ContentMarginTop = 4,
            ContentMarginBottom = 4
        };
        normalBox.SetBorderWidthAll(1);

        StyleBoxFlat hoverBox = new()
        {
            BgColor = LauncherTokens.ParchmentLit,
            BorderColor = LauncherTokens.Gold,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            ContentMarginLeft = 12,
            ContentMarginRight = 12,
            ContentMarginTop = 4,
            ContentMarginBottom = 4
        };
        hoverBox.SetBorderWidthAll(1);

        button.AddThemeStyleboxOverride("normal", normalBox);
        button.AddThemeStyleboxOverride("hover", hoverBox);
        button.AddThemeStyleboxOverride("pressed", hoverBox);
        button.AddThemeStyleboxOverride("focus", hoverBox);

        button.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
        button.AddThemeColorOverride("font_hover_color", LauncherTokens.Walnut);
        button.AddThemeColorOverride("font_pressed_color", LauncherTokens.Walnut);
        button.AddThemeColorOverride("font_focus_color", LauncherTokens.Walnut);
    }

    /// <summary>
    /// Checkbox text colours: walnut normally, oak on hover, sepia when disabled.
    /// </summary>
    private void StyleCheckBox(CheckBox cb)
    {
        Apply(cb);
        cb.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
        cb.AddThemeColorOverride("font_pressed_color", LauncherTokens.Walnut);
        cb.AddThemeColorOverride("font_hover_color", LauncherTokens.Oak);
        cb.AddThemeColorOverride("font_hover_pressed_color", LauncherTokens.Oak);
        cb.AddThemeColorOverride("font_focus_color", LauncherTokens.Walnut);
        cb.AddThemeColorOverride("font_disabled_color", LauncherTokens.Sepia);
    }

    /// <summary>
    /// Freeing the node removes the whole dialog, its controls and the closures that capture them
    /// at the end of the frame. The model keeps whatever was already written.
    /// </summary>
    private void Dismiss() => QueueFree();

    /// <summary>
    /// Common theming for every control the dialog creates. The font is overridden only when one
    /// was supplied, but the font size always is.
    /// </summary>
    private void Apply(Control control)
    {
        if (_font is not null)
            control.AddThemeFontOverride("font", _font);
        control.AddThemeFontSizeOverride("font_size", _fontSize);
        // The Button check also covers CheckBox and OptionButton, since both derive from Button,
        // so they get the pointing-hand cursor too.
        if (control is Button or HSlider or SpinBox)
            control.MouseDefaultCursorShape = CursorShape.PointingHand;
        // Turning off wheel scrolling keeps the mouse wheel from changing a slider's value while
        // the user scrolls the settings list past it.
        if (control is Slider slider)
            slider.Scrollable = false;
        if (control is CheckBox check)
        {
            check.AddThemeColorOverride("font_color", LauncherTokens.Walnut);
            check.AddThemeColorOverride("font_pressed_color", LauncherTokens.Walnut);
            check.AddThemeColorOverride("font_hover_color", LauncherTokens.Oak);
            check.AddThemeColorOverride("font_hover_pressed_color", LauncherTokens.Oak);
            check.AddThemeColorOverride("font_focus_color", LauncherTokens.Walnut);
            check.AddThemeColorOverride("font_disabled_color", LauncherTokens.Sepia);
        }
    }

    /// <summary>
    /// Reads a stored boolean through RuntimeConfig's normaliser. Blank text yields the fallback,
    /// any value that normalises to "true" yields true, and everything else yields false.
    /// </summary>
    private static bool ParseBool(string value, bool fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;
        return RuntimeConfig.NormalizeBoolValue(value) == "true";
    }

    /// <summary>
    /// All labels go through Apply for font and size and then get the standard text colour. Callers
    /// may override that colour afterward, as the subtitles and descriptions do.
    /// </summary>
    private Label MakeLabel(string text)
    {
        Label label = new() { Text = text };
        Apply(label);
        label.AddThemeColorOverride("font_color", _style.Text);
        return label;
    }
}
