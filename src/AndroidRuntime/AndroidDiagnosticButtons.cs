/*
 * Builds an Android options overlay: a column of buttons for photo mode, graphics, FPS counter,
 * launcher skip, vibration, controller remap, touch editing, diagnostics and export, next to a
 * graphics panel with presets, frame caps, per-option steppers, a shader rebuild offer and a
 * restart note. Setting changes go through Write, which runs a change against the file path from
 * ConfigPath and raises SettingsWritten; ShowSettings then re-reads the file to refresh every
 * label and disabled state. Place sizes the scroll areas and pins the panel's bottom-left to the
 * options rectangle given to Toggle, so it runs after each visibility change. _Process loads saved
 * layouts once a config path exists and watches for a pending shader rebuild. _ExitTree unhooks
 * the handlers connected during setup.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Launcher.Core;
using static Peldelix.Models.Engine_ShaderSpecialisation;

namespace Peldelix.AndroidRuntime;

/// Android-only buttons for stats and dev tools. These call GamePerfOverlay and
/// GameDevMenu directly, which does not depend on Input.IsKeyPressed FunctionV/FunctionK.
public partial class AndroidDiagnosticButtons : CanvasLayer
{
	/// <summary>
	/// Wraps the Toggle methods of the sibling GamePerfOverlay and GameDevMenu. _ExitTree disposes
	/// it and sets it to null, and its null tells _ExitTree that _Ready never ran.
	/// </summary>
	private AndroidDiagnosticActions _actions;
	private Button? _performance;
	private Button? _debug;
	private Label? _frameCap;
	/// <summary>
	/// One entry per cap in AndroidQuickSettings.FrameCaps. The stored Pick delegate is the exact
	/// instance subscribed, which lets _ExitTree unsubscribe it; a fresh lambda would not match.
	/// </summary>
	private readonly List<FrameCapChoice> _frameCapButtons = [];
	/// <summary>
	/// Cap is compared with the stored cap in ShowSettings to disable the button for the current
	/// choice.
	/// </summary>
	private sealed record FrameCapChoice(int Cap, Button Button, Action Pick);
	private Button? _graphicsButton;
	private Button? _fpsCounterButton;
	private Button? _skipLauncherButton;
	private AndroidFpsCounter? _fpsCounter;
	private Button? _preset;
	private GridContainer? _presetChoices;
	private const string GraphicsLabel = "Graphics settings...";
	private PanelContainer? _presetWarning;

	/// "this one may not fit in memory" reasons getting shown are going to be gambles, as they are getting a chance to succeed
	private Label? _presetWarningText;
	private Button? _presetWarningUse;
	private Button? _presetWarningCancel;
	/// <summary>
	/// Preset is compared case-insensitively with the stored preset in ShowSettings to disable the
	/// current choice.
	/// </summary>
	private sealed record PresetChoice(string Preset, Button Button, Action Pick);
	private readonly List<PresetChoice> _presetButtons = [];
	/// <summary>
	/// Preset waiting behind the warning, applied by "Use anyway". Cancel leaves it set, and the
	/// next warned pick overwrites it.
	/// </summary>
	private string? _warnedPreset;
	private Button? _vibration;
	private Button? _photo;
	private Button? _export;
	private Button? _diagnostics;
	private ScrollContainer? _buttonsScroll;
	private VBoxContainer? _buttons;
	private Button? _remapButton;
	private Button? _editButton;
	private AndroidPadRemapMenu? _remap;
	private AndroidTouchEditor? _editor;
	/// <summary>
	/// Set on the first _Process that sees a non-empty config path, so the saved layouts and the
	/// FPS counter state are loaded a single time.
	/// </summary>
	private bool _savedLoaded;
	private Button? _exportSaves;
	private Button? _exportBoth;
	private HBoxContainer? _panel;
	private PanelContainer? _graphics;
	private ScrollContainer? _graphicsScroll;
	private VBoxContainer? _graphicsList;
	private PanelContainer? _about;
	private PanelContainer? _rebuild;
	private Label? _rebuildText;
	private Button? _rebuildNow;
	private Button? _rebuildLater;
	/// <summary>
	/// Last RebuildWaiting value seen by ShowSettings. _Process compares the live value with it to
	/// notice a rebuild becoming pending while the panel is open.
	/// </summary>
	private bool _rebuildWaiting;
	/// <summary>
	/// Set by "Later". ShowSettings clears it only when RebuildWaiting goes from false to true, so
	/// a put-off offer stays hidden until a new rebuild is pending.
	/// </summary>
	private bool _rebuildPutOff;
	private PanelContainer? _restartNote;
	private Label? _restartNoteText;
	private Label? _aboutText;
	/// <summary>
	/// Key of the option whose info panel is showing; null when it is hidden.
	/// </summary>
	private string? _aboutKey;
	/// <summary>
	/// Spacer under the button column. Place gives it the options rectangle's height, so the column
	/// sits above the options.
	/// </summary>
	private Control? _overOptions;
	/// <summary>
	/// Rectangle received by Toggle. Place aligns the panel's left edge with its X and the panel's
	/// bottom with its bottom edge.
	/// </summary>
	private Rect2 _options;
	private const float TopMargin = 8f;
	public Func<string>? ConfigPath { get; set; }

	/// <summary>
	/// Called whenever settings.ini changed, so the runtime knobs already holding
	/// values read at launch can be told about it.
	/// </summary>
	public Action? SettingsWritten { get; set; }
	/// <summary>
	/// One row per AndroidGraphicsOptions.All entry. ShowSettings walks it to refresh values and
	/// step limits, and _ExitTree walks it to unhook the three buttons.
	/// </summary>
	private readonly List<GraphicsRow> _rows = [];

	/// <summary>The touch controls, for the editor to read and preview on.</summary>
	public IAndroidTouchControls? Touch { get; set; }

	/// <summary>
	/// Holds the row's controls together with the delegates subscribed to them, so the same
	/// instances can be removed in _ExitTree.
	/// </summary>
	private sealed record GraphicsRow(
		AndroidGraphicsOption Option,
		Label Value,
		Button Less,
		Button More,
		Button Info,
		Action StepLess,
		Action StepMore,
		Action ShowInfo);

	public override void _Ready()
	{
		Layer = 150;
		// Always keeps _Process and the button handlers running while the scene tree is paused.
		ProcessMode = ProcessModeEnum.Always;
		// Stays hidden until Toggle opens it.
		Visible = false;
		// The parent must have children named GamePerfOverlay and GameDevMenu of those types. The
		// buttons call their toggles through this object.
		_actions = new AndroidDiagnosticActions(
			GetParent().GetNode<GamePerfOverlay>("GamePerfOverlay").Toggle,
			GetParent().GetNode<GameDevMenu>("GameDevMenu").Toggle);

		_panel = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		_panel.AddThemeConstantOverride("separation", 10);

		VBoxContainer controls = new()
		{
			MouseFilter = Control.MouseFilterEnum.Ignore,
			SizeFlagsVertical = Control.SizeFlags.ShrinkEnd
		};
		controls.AddThemeConstantOverride("separation", 10);
		// Shows "custom" until ShowSettings reads the stored preset.
		_preset = CreateButton(AndroidQuickSettings.PresetLabel("custom"));
		_fpsCounterButton = CreateButton(AndroidQuickSettings.FpsCounterLabel(false));
		_skipLauncherButton = CreateButton(AndroidQuickSettings.SkipLauncherLabel(false));
		_vibration = CreateButton(AndroidQuickSettings.VibrationLabel(50));
		_diagnostics = CreateButton(DiagnosticsLabel);
		_performance = CreateButton("  Performance stats");
		_debug = CreateButton("  Developer tools");
		_photo = CreateButton("Photo Mode");
		_graphicsButton = CreateButton(GraphicsLabel);
		_remapButton = CreateButton("Controller buttons...");
		_editButton = CreateButton("Edit touch controls...");
		_export = CreateButton(ExportLabel);
		_exportBoth = CreateButton(ExportChoiceLabel(AndroidLogBundle.Contents.LogsAndSaves));
		_exportSaves = CreateButton(ExportChoiceLabel(AndroidLogBundle.Contents.Saves));
		// Export replaces these buttons' text with the export result, which can be long, so it
		// wraps.
		_exportBoth.AutowrapMode = _exportSaves.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_fpsCounterButton.Pressed += ToggleFpsCounter;
		_skipLauncherButton.Pressed += ToggleSkipLauncher;
		_preset.Pressed += TogglePresetChoices;
		_vibration.Pressed += StepVibration;
		_performance.Pressed += _actions.TogglePerformance;
		_debug.Pressed += _actions.ToggleDebug;
		_photo.Pressed += OpenPhotoMode;
		_graphicsButton.Pressed += ToggleGraphics;
		_remapButton.Pressed += OpenRemap;
		_editButton.Pressed += OpenEditor;
		_export.Pressed += ToggleExportChoices;
		_diagnostics.Pressed += ToggleDiagnostics;
		_exportSaves.Pressed += ExportSaves;
		_exportBoth.Pressed += ExportBoth;
		_buttons = new VBoxContainer
		{
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_buttons.AddThemeConstantOverride("separation", 10);
		// Child order is the column order. The export and diagnostics sub-buttons come after their
		// group buttons, so expanding a group puts its entries at the bottom, where Reveal scrolls
		// to them.
		foreach (Button button in new[]
		{
			_photo, _graphicsButton, _fpsCounterButton, _skipLauncherButton,
			_vibration, _remapButton, _editButton, _diagnostics, _performance,
			_debug, _export, _exportBoth, _exportSaves
		})
		{
			_buttons.AddChild(button);
		}

		// Scrolls vertically only. Place caps its height at the space above the options.
		_buttonsScroll = new ScrollContainer
		{
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			MouseFilter = Control.MouseFilterEnum.Pass,
		};
		_buttonsScroll.AddChild(_buttons);
		controls.AddChild(_buttonsScroll);

		// Sized to the options' height in Place, so the column above it clears them.
		// Width 0 so it takes no space itself.
		controls.AddChild(_overOptions = new Control
		{
			MouseFilter = Control.MouseFilterEnum.Ignore
		});

		_panel.AddChild(controls);
		_panel.AddChild(_graphics = CreateGraphics(_preset));
		_panel.AddChild(_about = CreateAbout());
		// Starts with every group collapsed. These calls run Place, which returns at once because
		// the layer is still hidden.
		ShowGraphics(false);
		ShowExportChoices(false);
		ShowDiagnostics(false);
		AddChild(_panel);

		// Parented to the game like GamePerfOverlay and GameDevMenu, so their rebinds
		// and postings run once instead of once here and again there.
		_remap = new AndroidPadRemapMenu
		{
			Name = "AndroidPadRemapMenu",
			ConfigPath = () => ConfigPath?.Invoke() ?? ""
		};
		_editor = new AndroidTouchEditor
		{
			Name = "AndroidTouchEditor",
			Controls = () => Touch?.LaidOut ?? Array.Empty<TouchControl>(),
			Screen = () => Touch?.CurrentContext ?? TouchContext.World,
			ConfigPath = () => ConfigPath?.Invoke() ?? "",

			// Both managers reread when the editor closes, so they need the change
			// banked the moment it happens.
			OpacityWritten = () => Touch?.RereadSettingsSoon()
		};
		// Deferred because Godot refuses to add a child to a parent that is still setting up its
		// children, which is the case while this node's _Ready runs.
		GetParent().CallDeferred(Node.MethodName.AddChild, _remap);
		GetParent().CallDeferred(Node.MethodName.AddChild, _editor);
		// _fpsCounter is assigned now but joins the tree on the deferred call. The SetShown calls
		// in _Process and ToggleFpsCounter use the same object.
		GetParent().CallDeferred(Node.MethodName.AddChild, _fpsCounter = new AndroidFpsCounter { Name = "AndroidFpsCounter" });
	}

	public override void _Process(double delta)
	{ 
		// Rebuilding needs a button to offer it, so one appearing while the panel is
		// open has to be noticed.
		if (Visible && RebuildWaiting != _rebuildWaiting)
		{
			// Redraws the settings so the rebuild panel appears or hides, and _rebuildWaiting
			// catches up with the live value.
			ShowSettings();
		}
		// Nothing more happens until a non-empty config path exists, and only once after that.
		if (_savedLoaded || ConfigPath?.Invoke() is not { Length: > 0 } config)
		{
			return;
		}

		_savedLoaded = true;
		// The JSON files sit in the same folder as the settings file; for dir/settings.ini the map
		// is dir/android-controller-map.json. An empty directory name yields bare file names.
		string android = Path.GetDirectoryName(config) ?? "";
		AndroidPadRemap.Load(Path.Combine(android, "android-controller-map.json"));
		AndroidTouchCustomLayout.Load(Path.Combine(android, "android-touch-layouts.json"));
		// Only the FPS counter read is guarded here. The two Load calls above run outside the try.
		try
		{
			_fpsCounter?.SetShown(AndroidQuickSettings.FpsCounter(config));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			GD.PrintErr($"[android] options: {ex.Message}");
		}
	}

	/// <summary>Closes the topmost interface: editor, remap, graphics, options. True if any was open.</summary>
	public bool CloseTop()
	{
		// The editor and the remap menu are checked first because opening either hides this layer.
		// The graphics panel closes before the options, so each call backs out one level.
		if (_editor is { Visible: true } editor)
		{
			editor.Close();
		}
		else if (_remap is { Visible: true } remap)
		{
			remap.Close();
		}
		else if (Visible && _graphics is { Visible: true })
		{
			ShowGraphics(false);
		}
		else if (Visible)
		{
			Visible = false;
		}
		else
		{
			return false;
		}

		return true;
	}

	private void OpenRemap()
	{
		// Hides the options so the remap menu is not covered. They come back only through Toggle.
		Visible = false;
		_remap?.Open();
	}

	private void OpenEditor()
	{
		Visible = false;
		_editor?.Open();
	}

	/// <summary>
	/// Builds the graphics panel, filling _presetChoices, _presetButtons, _presetWarning, _rebuild,
	/// _restartNote and _rows along the way. The preset button is passed in so it sits at the top
	/// of the panel rather than in the column.
	/// </summary>
	private PanelContainer CreateGraphics(Button preset)
	{
		PanelContainer panel = new()
		{
			MouseFilter = Control.MouseFilterEnum.Stop,
			SizeFlagsVertical = Control.SizeFlags.ShrinkEnd
		};
		panel.AddThemeStyleboxOverride("panel", AndroidSeeThrough.Box(0.35f, 14f));
		VBoxContainer inner = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
		inner.AddThemeConstantOverride("separation", 6);

		// One push button per preset, revealed when tapped, rather than an OptionButton:
		// its in-place popup opened away from the button on Android. A plain push button
		// involves no popup window at all.
		preset.CustomMinimumSize = new Vector2(510, 52);
		inner.AddChild(preset);
		_presetChoices = new GridContainer
		{
			Columns = 2,
			Visible = false,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_presetChoices.AddThemeConstantOverride("h_separation", 6);
		_presetChoices.AddThemeConstantOverride("v_separation", 6);
		foreach (string choice in AndroidQuickSettings.Presets)
		{
			Button button = CreateButton(GraphicsPresets.Label(choice));
			button.CustomMinimumSize = new Vector2(252, 52);
			// The foreach variable is a new variable on each iteration, so each lambda picks its
			// own preset.
			PresetChoice entry = new PresetChoice(choice, button, () => PickPreset(choice));
			button.Pressed += entry.Pick;
			_presetButtons.Add(entry);
			_presetChoices.AddChild(button);
		}

		inner.AddChild(_presetChoices);
		inner.AddChild(_presetWarning = CreatePresetWarning());
		inner.AddChild(CreateFrameCaps());
		inner.AddChild(_rebuild = CreateRebuild());

		// Below the caps row and the rebuild offer, so the note is read right after
		// the buttons that were pressed to make the change.
		inner.AddChild(_restartNote = CreateRestartNote());
		// Only the option rows scroll. The preset area, warning, caps, rebuild offer and note stay
		// fixed above them, and Place gives the scroll whatever height they leave.
		_graphicsScroll = new ScrollContainer
		{
			MouseFilter = Control.MouseFilterEnum.Pass,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
		};
		_graphicsList = new VBoxContainer
		{
			MouseFilter = Control.MouseFilterEnum.Ignore,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		_graphicsList.AddThemeConstantOverride("separation", 6);
		_graphicsScroll.AddChild(_graphicsList);
		inner.AddChild(_graphicsScroll);
		const int buttonHeight = 52;
		// Each row is laid out as "-", name with impact, value, "+", "?".
		foreach (AndroidGraphicsOption option in AndroidGraphicsOptions.All)
		{
			HBoxContainer row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
			row.AddThemeConstantOverride("separation", 8);

			
			Button less = CreateStepButton("-");
			Button more = CreateStepButton("+");
			Button info = AndroidSeeThrough.Button("?", new Vector2(48, buttonHeight), 22);
			VBoxContainer labels = new()
			{
				MouseFilter = Control.MouseFilterEnum.Ignore,
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
				Alignment = BoxContainer.AlignmentMode.Center,
			};
			labels.AddThemeConstantOverride("separation", 0);
			Label name = new() { Text = option.Name };
			Label impact = new() { Text = AndroidGraphicsOptions.ImpactLabel(option.Impact) };
			// A minimum width keeps the "+" buttons lined up across rows whatever the value text.
			Label value = new()
			{
				CustomMinimumSize = new Vector2(96, 0),
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment=VerticalAlignment.Center,
			};
			name.AddThemeFontSizeOverride("font_size", 18);
			impact.AddThemeFontSizeOverride("font_size", 13);
			impact.AddThemeColorOverride("font_color", ImpactColor(option.Impact));
			value.AddThemeFontSizeOverride("font_size", 18);
			labels.AddChild(name);
			labels.AddChild(impact);
			row.AddChild(less);
			row.AddChild(labels);
			row.AddChild(value);
			row.AddChild(more);
			row.AddChild(info);
			_graphicsList.AddChild(row);
			// Captures the per-iteration option, so each row steps and describes its own option.
			// Direction -1 and 1 are passed to AndroidGraphicsOptions.Step.
			GraphicsRow entry = new(option, value, less, more, info, () => StepGraphics(option, -1), () => StepGraphics(option, 1), () => ToggleAbout(option));
			less.Pressed += entry.StepLess;
			more.Pressed += entry.StepMore;
			info.Pressed += entry.ShowInfo;
			_rows.Add(entry);
		}

		panel.AddChild(inner);
		return panel;
	}

	/// <summary>
	/// Builds the frame cap row. The label reads cap 0 until ShowSettings replaces it with the
	/// stored cap.
	/// </summary>
	private HBoxContainer CreateFrameCaps()
	{
		const int buttonWidth = 70;
		const int buttonHeight = 52;
		HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 6);
		_frameCap = new Label
		{
			Text = AndroidQuickSettings.FrameCapLabel(0),
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			VerticalAlignment = VerticalAlignment.Center
		};
		_frameCap.AddThemeFontSizeOverride("font_size", 18);
		row.AddChild(_frameCap);
		foreach (int cap in AndroidQuickSettings.FrameCaps)
		{
			Button button = CreateButton(AndroidQuickSettings.FrameCapChoiceLabel(cap));
			button.CustomMinimumSize = new Vector2(buttonWidth, buttonHeight);
			// Caps of zero or below get font size 36; the others get 22.
			button.AddThemeFontSizeOverride("font_size", cap <= 0 ? 36 : 22);
			// The cap is captured per iteration, as with the presets.
			FrameCapChoice entry = new(cap, button, () => PickFrameCap(cap));
			button.Pressed += entry.Pick;
			_frameCapButtons.Add(entry);
			row.AddChild(button);
		}

		return row;
	}

	private PanelContainer CreateAbout()
	{
		PanelContainer panel = AndroidSeeThrough.Panel(0.6f);
		panel.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
		panel.Visible = false;
		_aboutText = new Label
		{
			CustomMinimumSize = new Vector2(300, 0),
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		_aboutText.AddThemeFontSizeOverride("font_size", 18);
		panel.AddChild(_aboutText);
		return panel;
	}

	/// <summary>
	/// Builds the preset warning: a near-opaque box with a border and title in the high-impact
	/// colour, the warning text, and Cancel / "Use anyway" buttons.
	/// </summary>
	private PanelContainer CreatePresetWarning()
	{
		StyleBoxFlat box = AndroidSeeThrough.Box(0.92f, 14f);

		box.BorderColor = ImpactColor(AndroidGraphicsImpact.High);
		box.SetBorderWidthAll(3);
		PanelContainer panel = new PanelContainer
		{
			MouseFilter = Control.MouseFilterEnum.Stop,
			Visible = false
		};
		panel.AddThemeStyleboxOverride("panel", box);
		VBoxContainer column = new VBoxContainer();
		column.AddThemeConstantOverride("separation", 8);
		Label title = AndroidSeeThrough.Label("WARNING", 34);
		title.HorizontalAlignment = HorizontalAlignment.Center;
		title.AddThemeColorOverride("font_color", ImpactColor(AndroidGraphicsImpact.High));
		_presetWarningText = new Label
		{
			CustomMinimumSize = new Vector2(480, 0),
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		_presetWarningText.AddThemeFontSizeOverride("font_size", 22);
		HBoxContainer buttons = new HBoxContainer();
		buttons.AddThemeConstantOverride("separation", 8);
		_presetWarningCancel = AndroidSeeThrough.Button("Cancel",
			new Vector2(236, 52), 20);
		_presetWarningUse = AndroidSeeThrough.Button("Use anyway",
			new Vector2(236, 52), 20);
		_presetWarningCancel.Pressed += CancelPresetWarning;
		_presetWarningUse.Pressed += UseWarnedPreset;
		buttons.AddChild(_presetWarningCancel);
		buttons.AddChild(_presetWarningUse);
		column.AddChild(title);
		column.AddChild(_presetWarningText);
		column.AddChild(buttons);
		panel.AddChild(column);
		return panel;
	}

	/// <summary>
	/// Builds the shader rebuild offer. It starts hidden; ShowSettings shows it when a rebuild is
	/// pending and has not been put off.
	/// </summary>
	private PanelContainer CreateRebuild()
	{
		PanelContainer panel = AndroidSeeThrough.Panel(0.6f);
		panel.Visible = false;
		VBoxContainer column = new VBoxContainer();
		column.AddThemeConstantOverride("separation", 8);
		_rebuildText = new Label
		{
			CustomMinimumSize = new Vector2(480, 0),
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		_rebuildText.AddThemeFontSizeOverride("font_size", 18);
		HBoxContainer buttons = new HBoxContainer();
		buttons.AddThemeConstantOverride("separation", 8);
		_rebuildNow = AndroidSeeThrough.Button("Rebuild now", new Vector2(236, 52), 20);
		_rebuildLater = AndroidSeeThrough.Button("Later", new Vector2(236, 52), 20);
		_rebuildNow.Pressed += RebuildNow;
		_rebuildLater.Pressed += PutOffRebuild;
		buttons.AddChild(_rebuildNow);
		buttons.AddChild(_rebuildLater);
		column.AddChild(_rebuildText);
		column.AddChild(buttons);
		panel.AddChild(column);
		return panel;
	}

	/// <summary>
	/// The note ignores the mouse so it never catches a tap meant for something else.
	/// </summary>
	private PanelContainer CreateRestartNote()
	{
		PanelContainer panel = AndroidSeeThrough.Panel(0.6f);
		panel.MouseFilter = Control.MouseFilterEnum.Ignore;
		panel.Visible = false;
		_restartNoteText = new Label
		{
			CustomMinimumSize = new Vector2(480, 0),
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_restartNoteText.AddThemeFontSizeOverride("font_size", 18);
		panel.AddChild(_restartNoteText);
		return panel;
	}
	/// <summary>
	/// A null note hides the panel, and any other text shows it. When neither visibility nor text
	/// changed it returns without laying out again. Otherwise Place runs now, and again deferred,
	/// so the position is recomputed after the container has laid out the new wrapped text.
	/// </summary>
	private void ShowRestartNote(string? note)
	{
		if (_restartNote == null || _restartNoteText == null)
		{
			return;
		}

		bool wasVisible = _restartNote.Visible;
		string before = _restartNoteText.Text;
		_restartNoteText.Text = note ?? "";
		_restartNote.Visible = note != null;
		if (wasVisible == _restartNote.Visible && before == _restartNoteText.Text)
		{
			return;
		}

		Place();
		Callable.From(Place).CallDeferred();
	}

	/// <summary>
	/// Hides the offer until a new rebuild becomes pending.
	/// </summary>
	private void PutOffRebuild()
	{
		_rebuildPutOff = true;
		ShowSettings();
	}

	/// <summary>
	/// Shows progress text and disables both buttons so the rebuild cannot be started twice, waits
	/// for the text to reach the screen, then runs the rebuild.
	/// </summary>
	private async void RebuildNow()
	{
		if (_rebuildText == null || _rebuildNow == null)
		{
			return;
		}

		_rebuildText.Text = "Rebuilding the shaders with shadows. The game pauses for a moment (up to a minute on an older phone).";
		_rebuildNow.Disabled = true;
		if (_rebuildLater != null)
		{
			_rebuildLater.Disabled = true;
		}

		// Two frames, so the label is actually on screen before the build starts and
		// pauses every process; one frame sometimes showed the old text the whole time.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		Peldelix.Models.Engine_ShaderSpecialisation.RebuildNow();
		// The node may have been freed while the frames were awaited, so its fields are only
		// touched if it is still valid.
		if (!IsInstanceValid(this))
		{
			return;
		}

		_rebuildNow.Disabled = false;
		if (_rebuildLater != null)
		{
			_rebuildLater.Disabled = false;
		}

		// ShowSettings rereads RebuildWaiting, hiding the offer once the rebuild has cleared it
		// and restoring the normal text the next time one is pending.
		ShowSettings();
	}

	/// <summary>
	/// Tapping "?" on one option shows it, tapping the same "?" again hides it, and tapping another
	/// option's "?" switches the text without hiding. The text is set even when hiding.
	/// </summary>
	private void ToggleAbout(AndroidGraphicsOption option)
	{
		if (_about == null || _aboutText == null)
		{
			return;
		}

		_aboutKey = _aboutKey == option.Key ? null : option.Key;
		_about.Visible = _aboutKey != null;
		_aboutText.Text = $"{option.Name}\n{option.About}\n{AndroidGraphicsOptions.ImpactLabel(option.Impact)}";
		Place();
	}

	/// <summary>
	/// Each call flips visibility and stores the latest options rectangle. On opening, all groups
	/// collapse and the settings are reread. Place comes last because it does nothing while hidden.
	/// </summary>
	public void Toggle(Rect2 options)
	{
		Visible = !Visible;
		_options = options;
		if (Visible)
		{
			ShowExportChoices(false);
			ShowDiagnostics(false);
			ShowGraphics(false);
			ShowSettings();
		}

		Place();
	}

	/// <summary>
	/// Also resets the info panel and hides any preset warning. The preset choices follow the
	/// panel's visibility, and closing clears the restart note.
	/// </summary>
	private void ShowGraphics(bool shown)
	{
		if (_graphics != null)
		{
			_graphics.Visible = shown;
		}

		_aboutKey = null;
		if (_about != null)
		{
			_about.Visible = false;
		}

		if (_presetChoices != null)
		{
			_presetChoices.Visible = shown;
		}
		if (_presetWarning != null)
		{
			_presetWarning.Visible = false;
		}

		if (!shown)
		{
			ShowRestartNote(null);
		}

		Place();
	}

	private void ToggleGraphics()
	{
		// With _graphics null the pattern fails, so the panel is asked to hide.
		ShowGraphics(_graphics is { Visible: false });
		ShowSettings();
	}

	/// <summary>
	/// Does nothing while hidden. Sets the spacer's height first, then caps both scroll areas, then
	/// shrinks the panel to its minimum size and anchors its bottom edge to the options' bottom
	/// edge.
	/// </summary>
	private void Place()
	{
		if (!Visible || _panel == null)
		{
			return;
		}

		if (_overOptions != null)
		{
			_overOptions.CustomMinimumSize = new Vector2(0, _options.Size.Y);
		}
		// Both the buttons column and the graphics list are capped to leave a margin
		// at the top of the window, so they scroll instead of running off it on any
		// window size or DPI.
		if (_buttonsScroll != null && _buttons != null)
		{
			// The column sits above the spacer, so its room is the distance from the window top to
			// the options' top, less the margins. With the options at y 600 this gives 582; a
			// column with a natural height of 900 scrolls inside 582, and one of 300 keeps 300.
			float top = _options.Position.Y - TopMargin - 10f;
			float height = Math.Max(0f, Math.Min(_buttons.GetCombinedMinimumSize().Y, top));
			_buttonsScroll.CustomMinimumSize = new Vector2(_buttons.GetCombinedMinimumSize().X, height);
		}

		if (_graphics is not null && _graphicsScroll is not null && _graphicsList is not null)
		{
			// The panel's minimum includes the scroll container's minimum, which would
			// otherwise be the whole list; take out its own part and give it what is left.
			float others = _graphics.GetCombinedMinimumSize().Y - _graphicsScroll.CustomMinimumSize.Y;
			float natural = _graphicsList.GetCombinedMinimumSize().Y;
			_graphicsScroll.CustomMinimumSize = new Vector2(0, Math.Max(0f, Math.Min(natural, _options.End.Y - TopMargin - others)));
		}

		// Zeroing the size first makes the container fall back to its minimum rather than keep a
		// larger earlier size.
		_panel.Size = Vector2.Zero;
		Vector2 size = _panel.GetCombinedMinimumSize();
		// Bottom-aligned: with the options ending at 900 and a panel height of 500, the panel's
		// top is at 400.
		_panel.Position = new Vector2(_options.Position.X, _options.End.Y - size.Y);
	}

	/// <summary>True when any of this interface is open, to put it above the options' click catcher.</summary>
	public bool AnyRects => Visible || _remap is { Visible: true } || _editor is { Visible: true };

	/// <summary>
	/// The remap menu and the editor add their own rectangles even while the options are hidden.
	/// The rest count only while the options show.
	/// </summary>
	public void AddRects(List<Rect2> into)
	{
		// All of these are inside the options' popup window, so the click catcher cannot
		// be told to leave them open and has to be given their rectangles as holes.
		if (!AnyRects)
		{
			return;
		}

		_remap?.AddRects(into);
		_editor?.AddRects(into);
		if (!Visible)
		{
			return;
		}

		if (_graphics is { Visible: true })
		{
			into.Add(_graphics.GetGlobalRect());
		}

		if (_about is { Visible: true })
		{
			into.Add(_about.GetGlobalRect());
		}

		// The rebuild panel sits inside the graphics panel, so it only counts while it
		// is actually shown in the tree.
		if (_rebuild != null && _rebuild.IsVisibleInTree())
		{
			into.Add(_rebuild.GetGlobalRect());
		}

		// The button column, so taps on it do not reach what is behind it.
		if (_buttonsScroll is not null)
		{
			into.Add(_buttonsScroll.GetGlobalRect());
		}
	}

	private const string ExportLabel = "Export...";
	private const string DiagnosticsLabel = "Diagnostics...";
	/// <summary>
	/// The two-space indent matches "  Performance stats" and "  Developer tools", which marks them
	/// as sub-items of the button above.
	/// </summary>
	private static string ExportChoiceLabel(AndroidLogBundle.Contents contents) => "  " + AndroidLogBundle.Noun(contents);

	/// <summary>
	/// Hides or shows both export sub-buttons; a null button is skipped.
	/// </summary>
	private void ShowExportChoices(bool shown)
	{
		foreach (Button button in new[] { _exportBoth, _exportSaves })
		{
			if (button != null)
			{
				button.Visible = shown;
			}
		}

		Place();
	}

	private void ToggleExportChoices()
	{
		// The group opens when it is currently hidden. A null _exportBoth fails the pattern and
		// keeps it closed.
		bool shown = _exportBoth is { Visible: false };
		if (shown)
		{
			ShowDiagnostics(false);
		}

		ShowExportChoices(shown);
		if (shown)
		{
			// _exportSaves is last in the column, so revealing it brings the whole group into
			// view.
			Reveal(_exportSaves);
		}
	}

	/// The groups of game information, one button apiece
	private void ShowDiagnostics(bool shown)
	{
		// A null button is skipped, as in ShowExportChoices.
		foreach (Button button in new[] { _performance, _debug })
		{
			if (button != null)
			{
				button.Visible = shown;
			}
		}

		Place();
	}

	private void ToggleDiagnostics()
	{
		// Same test as ToggleExportChoices, using _performance.
		bool shown = _performance is { Visible: false };
		// Only one group is expanded at a time, which keeps the column short.
		if (shown)
		{
			ShowExportChoices(false);
		}

		ShowDiagnostics(shown);
		if (shown)
		{
			// _debug is the lower of the two, so revealing it shows both.
			Reveal(_debug);
		}
	}

	/// Scrolls the column down for buttons that opened beneath its bottom edge.
	private void Reveal(Button? button)
	{
		ScrollContainer? scroll = _buttonsScroll;
		if (button == null || scroll == null)
		{
			return;
		}

		// After the new height has been laid out, or the box is still the old size
		// and the newest button stays where it was.
		Callable.From(() =>
		{
			// The button or the scroll may have been freed before the deferred call runs.
			if (IsInstanceValid(button) && IsInstanceValid(scroll))
			{
				scroll.EnsureControlVisible(button);
			}
		}).CallDeferred();
	}

	private void ExportSaves() => Export(_exportSaves, AndroidLogBundle.Contents.Saves);
	private void ExportBoth() => Export(_exportBoth, AndroidLogBundle.Contents.LogsAndSaves);

	/// <summary>
	/// Does nothing when the button is null or disabled. Both buttons stay disabled while any
	/// export runs, so a second export cannot start meanwhile.
	/// </summary>
	private async void Export(Button? choice, AndroidLogBundle.Contents contents)
	{
		if (choice is not { Disabled: false })
		{
			return;
		}

		Button[] choices = [_exportBoth, _exportSaves];
		foreach (Button button in choices)
		{
			if (button != null)
			{
				button.Disabled = true;
			}
		}

		// The progress text survives ShowSettings because it only resets labels on enabled
		// buttons.
		choice.Text = $"Exporting {AndroidLogBundle.Noun(contents).ToLowerInvariant()}...";
		string result = await AndroidLogBundle.ExportAsync(contents);
		// The await can outlast this menu, so the button is checked before it is used again.
		if (!IsInstanceValid(choice))
		{
			return;
		}

		foreach (Button button in choices)
		{
			if (button != null && IsInstanceValid(button))
			{
				button.Disabled = false;
			}
		}

		// The result stays on the button until the next ShowSettings call, which restores the
		// normal label.
		choice.Text = result;
		Place();
	}

	private void OpenPhotoMode()
	{
		// Hides the options so photo mode opens over the game rather than under this layer.
		Visible = false;
		GamePhotoMode.RequestOpen();
	}

	/// <summary>
	/// The note is worked out before the write, comparing the stored values with the one being
	/// written. A cap of -1 is compared as "0", and a cap of 60 as "60".
	/// </summary>
	private void PickFrameCap(int cap)
	{
		WriteGraphics(config =>
		{
			string note = NoteFor(config, [("max_fps", Math.Max(0, cap).ToString(CultureInfo.InvariantCulture))]);
			AndroidQuickSettings.SetFrameCap(config, cap);
			return note.Length == 0 ? null : note;
		});
	}

	/// <summary>
	/// An empty string means no restart is needed. The callers turn it into null, which hides the
	/// note.
	/// </summary>
	private static string NoteFor(string config, IEnumerable<(string Name, string Value)> writes) =>
		AndroidRestartNotes.ChangesNeedRestart(RuntimeConfig.ReadValues(config), writes)
			? "Applies the next time you start the game."
			: "";

	/// <summary>
	/// Opens or closes the preset list and drops any open warning, then refreshes the labels and
	/// relays out.
	/// </summary>
	private void TogglePresetChoices()
	{
		if (_presetChoices == null)
		{
			return;
		}

		_presetChoices.Visible = !_presetChoices.Visible;
		if (_presetWarning != null)
		{
			_presetWarning.Visible = false;
		}
		ShowSettings();
		Place();
	}
	/// <summary>
	/// A preset with a warning is only staged: the list closes and the warning shows until the
	/// player confirms or cancels. Without a warning, or without the warning controls, it applies
	/// at once.
	/// </summary>
	private void PickPreset(string preset)
	{
		if (GraphicsPresets.PickWarning(preset) is { } warning &&
			_presetWarning != null &&
			_presetWarningText != null)
		{
			if (_presetChoices != null)
			{
				_presetChoices.Visible = false;
			}

			_warnedPreset = preset;
			_presetWarningText.Text = warning;
			_presetWarning.Visible = true;
			Place();
			// Laid out again once the container has sized the wrapped warning text, as in
			// ShowRestartNote.
			Callable.From(Place).CallDeferred();
			return;
		}
		ApplyPreset(preset);
	}

	/// <summary>
	/// Goes back to the list without applying anything.
	/// </summary>
	private void CancelPresetWarning()
	{
		if (_presetWarning != null)
		{
			_presetWarning.Visible = false;
		}
		if (_presetChoices != null)
		{
			_presetChoices.Visible = true;
		}
		Place();
	}

	/// <summary>
	/// Goes back to the list and then applies the staged preset.
	/// </summary>
	private void UseWarnedPreset()
	{
		if (_presetWarning != null)
		{
			_presetWarning.Visible = false;
		}
		if (_presetChoices != null)
		{
			_presetChoices.Visible = true;
		}
		if (_warnedPreset is { } preset)
		{
			ApplyPreset(preset);
		}
	}

	/// <summary>
	/// The restart check reads the file before ApplyPreset changes it, because it compares the old
	/// values with the preset. Values Godot can change live are sent through TrySetGodotCvar.
	/// </summary>
	private void ApplyPreset(string preset)
	{
		WriteGraphics(config =>
		{
			bool restartNeeded = AndroidRestartNotes.PresetNeedsRestart(RuntimeConfig.ReadValues(config), preset);
			AndroidQuickSettings.ApplyPreset(config, preset, (name, value) => Engine_PeldelixConfig.TrySetGodotCvar(name, value));
			return restartNeeded ? "Some of this applies the next time you start the game." : null;
		});
		Place();
	}

	/// <summary>
	/// Reads the stored value, steps it one place in the given direction, and turns the result into
	/// the writes for that option. The note is computed before the writes reach the file, then the
	/// writes go to the file and to Godot.
	/// </summary>
	private void StepGraphics(AndroidGraphicsOption option, int direction)
	{
		WriteGraphics(config =>
		{
			IReadOnlyList<(string Name, string Value)> writes = AndroidGraphicsOptions.Writes(option, AndroidGraphicsOptions.Step(option, AndroidQuickSettings.Value(config, option.Key), direction));
			string note = NoteFor(config, writes);
			AndroidQuickSettings.SetGraphics(config, writes, (name, value) => Engine_PeldelixConfig.TrySetGodotCvar(name, value));
			return note.Length == 0 ? null : note;
		});
	}

	/// <summary>
	/// Runs a change that returns a restart note through Write. written turns true only when the
	/// change returned without throwing, so an IOException inside it leaves the note as it was.
	/// </summary>
	private void WriteGraphics(Func<string, string?> change)
	{
		bool written = false;
		string? note = null;
		Write(config =>
		{
			note = change(config);
			written = true;
		});
		// A failed write has already had its error reported, and what it would offer
		// would describe changes that were never made.
		if (written)
		{
			ShowRestartNote(note);
		}
	}

	private void ToggleFpsCounter()
	{
		Write(config =>
		{
			// Flips the stored value and shows or hides the counter right away, without waiting
			// for a relaunch.
			bool shown = !AndroidQuickSettings.FpsCounter(config);
			AndroidQuickSettings.SetFpsCounter(config, shown);
			_fpsCounter?.SetShown(shown);
		});
	}

	private void ToggleSkipLauncher()
	{
		// Flips the stored flag; the button text follows in ShowSettings.
		Write(config => AndroidQuickSettings.SetSkipLauncher(config, !AndroidQuickSettings.SkipLauncher(config)));
	}

	private void StepVibration()
	{
		Write(config =>
		{
			// Moves to the next level and makes GameInput reread its control settings, so the new
			// level applies at once.
			AndroidQuickSettings.SetVibrationLevel(config, AndroidQuickSettings.NextVibrationLevel(AndroidQuickSettings.VibrationLevel(config)));
			GameInput.RereadControlSettings();
		});
	}

	/// <summary>
	/// Without a config path the change is skipped, but the labels are still refreshed.
	/// SettingsWritten fires only after the change returns. IO, access and argument errors are
	/// logged; any other exception propagates and skips the refresh.
	/// </summary>
	private void Write(Action<string> change)
	{
		if (ConfigPath?.Invoke() is { Length: > 0 } config)
		{
			try
			{
				change(config);
				SettingsWritten?.Invoke();
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
			{
				GD.PrintErr($"[android] options: {ex.Message}");
			}
		}

		ShowSettings();
	}

	/// <summary>
	/// Rereads the file and the game state into every label and disabled state. Any setting change
	/// calls this afterwards, so the display never has to be updated by hand.
	/// </summary>
	private void ShowSettings()
	{
		// An export in progress keeps its text until it finishes.
		if (_exportSaves is { Disabled: false })
		{
			_exportSaves.Text = ExportChoiceLabel(AndroidLogBundle.Contents.Saves);
		}

		if (_exportBoth is { Disabled: false })
		{
			_exportBoth.Text = ExportChoiceLabel(AndroidLogBundle.Contents.LogsAndSaves);
		}

		if (_photo is not null)
		{
			// Refused on the button itself, with the reason, rather than after it is pressed.
			string? refusal = GamePhotoMode.OpenRefusal();
			_photo.Disabled = refusal != null;
			_photo.Text = refusal == null ? "Photo Mode" : $"Photo Mode ({refusal})";
		}

		if (_rebuild is not null && _rebuildText is not null)
		{
			bool waiting = RebuildWaiting;
			// Only on the change from not waiting to waiting are the put-off flag cleared and the
			// offer text reset, which also replaces RebuildNow's progress text.
			if (waiting && !_rebuildWaiting)
			{
				_rebuildPutOff = false;
				_rebuildText.Text = "Shadows need a one-time shader rebuild. Rebuilding pauses the game for a few seconds (up to a minute on an older phone). Rebuild now, or later at the next loading screen?";
			}

			_rebuildWaiting = waiting;
			_rebuild.Visible = waiting && !_rebuildPutOff;
			Place();
		}

		// Without a config path, or before the graphics controls exist, the file-based labels keep
		// their last text.
		if (ConfigPath?.Invoke() is not { Length: > 0 } config ||
			_frameCap == null ||
			_preset == null ||
			_vibration == null)
		{
			return;
		}

		try
		{
			int cap = AndroidQuickSettings.FrameCap(config);
			_frameCap.Text = AndroidQuickSettings.FrameCapLabel(cap);
			foreach (FrameCapChoice choice in _frameCapButtons)
			{
				// Disabling the button for the stored cap marks the current choice and makes a
				// repeat pick impossible.
				choice.Button.Disabled = choice.Cap == cap;
			}

			string selected = AndroidQuickSettings.Preset(config);
			_preset.Text = AndroidQuickSettings.PresetLabel(selected);
			foreach (PresetChoice choice in _presetButtons)
			{
				choice.Button.Disabled = choice.Preset.Equals(selected, StringComparison.OrdinalIgnoreCase);
			}
			if (_fpsCounterButton != null)
			{
				_fpsCounterButton.Text = AndroidQuickSettings.FpsCounterLabel(AndroidQuickSettings.FpsCounter(config));
			}

			if (_skipLauncherButton != null)
			{
				_skipLauncherButton.Text = AndroidQuickSettings.SkipLauncherLabel(AndroidQuickSettings.SkipLauncher(config));
			}

			_vibration.Text = AndroidQuickSettings.VibrationLabel(AndroidQuickSettings.VibrationLevel(config));
			foreach (GraphicsRow row in _rows)
			{
				string value = AndroidQuickSettings.Value(config, row.Option.Key);
				row.Value.Text = AndroidGraphicsOptions.Label(row.Option, value);
				// A row whose setting does not apply right now cannot be stepped; the
				// stored value would change nothing.
				bool applies = AndroidGraphicsOptions.Applies(row.Option, key => AndroidQuickSettings.Value(config, key));
				row.Less.Disabled = !applies || !AndroidGraphicsOptions.CanStep(row.Option, value, -1);
				row.More.Disabled = !applies || !AndroidGraphicsOptions.CanStep(row.Option, value, 1);
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			GD.PrintErr($"[android] options: {ex.Message}");
		}
	}

	/// <summary>
	/// Shared style for the column and the choice buttons. FocusMode None keeps them from taking
	/// keyboard or gamepad focus.
	/// </summary>
	private static Button CreateButton(string text)
	{
		Button button = new()
		{
			Text = text,
			FocusMode = Control.FocusModeEnum.None,
			CustomMinimumSize = new Vector2(250, 56),
			MouseFilter = Control.MouseFilterEnum.Stop
		};
		button.AddThemeFontSizeOverride("font_size", 20);
		AndroidSeeThrough.Style(button);
		return button;
	}

	/// <summary>
	/// Medium and High have their own colours; every other impact gets green.
	/// </summary>
	private static Color ImpactColor(AndroidGraphicsImpact impact) => impact switch
	{
		AndroidGraphicsImpact.Medium => new Color(1f, 0.82f, 0.45f),
		AndroidGraphicsImpact.High => new Color(1f, 0.55f, 0.5f),
		_ => new Color(0.6f, 0.9f, 0.6f)
	};
	/// <summary>
	/// The same as CreateButton, with a smaller size and a larger font for the "-" and "+" glyphs.
	/// </summary>
	private static Button CreateStepButton(string text)
	{
		Button button = new()
		{
			Text = text,
			FocusMode = Control.FocusModeEnum.None,
			CustomMinimumSize = new Vector2(76, 52),
			MouseFilter = Control.MouseFilterEnum.Stop
		};
		button.AddThemeFontSizeOverride("font_size", 28);
		AndroidSeeThrough.Style(button);
		return button;
	}

	public override void _ExitTree()
	{
		// Can be skipped if _Ready never ran.
		if (_actions == null)
		{
			return;
		}
		// Anything connected to global autoloads or this overlay must stop when it leaves the scene.
		foreach (FrameCapChoice choice in _frameCapButtons)
		{
			// Each removal uses the stored delegate instance, so it matches what was added.
			choice.Button.Pressed -= choice.Pick;
		}
		if (_fpsCounterButton != null)
		{
			_fpsCounterButton.Pressed -= ToggleFpsCounter;
		}
		if (_skipLauncherButton != null)
		{
			_skipLauncherButton.Pressed -= ToggleSkipLauncher;
		}
		if (_preset != null)
		{
			_preset.Pressed -= TogglePresetChoices;
		}
		foreach (PresetChoice choice in _presetButtons)
		{
			choice.Button.Pressed -= choice.Pick;
		}
		if (_presetWarningCancel != null)
		{
			_presetWarningCancel.Pressed -= CancelPresetWarning;
		}

		if (_presetWarningUse != null)
		{
			_presetWarningUse.Pressed -= UseWarnedPreset;
		}

		if (_vibration != null)
		{
			_vibration.Pressed -= StepVibration;
		}

		if (_performance != null)
		{
			// _actions is still set here, so these are the same delegates that were added in
			// _Ready.
			_performance.Pressed -= _actions.TogglePerformance;
		}

		if (_debug != null)
		{
			_debug.Pressed -= _actions.ToggleDebug;
		}
		if (_photo != null)
		{
			_photo.Pressed -= OpenPhotoMode;
		}

		if (_graphicsButton != null)
		{
			_graphicsButton.Pressed -= ToggleGraphics;
		}

		if (_remapButton != null)
		{
			_remapButton.Pressed -= OpenRemap;
		}

		if (_editButton != null)
		{
			_editButton.Pressed -= OpenEditor;
		}

		if (_rebuildNow != null)
		{
			_rebuildNow.Pressed -= RebuildNow;
		}

		if (_rebuildLater != null)
		{
			_rebuildLater.Pressed -= PutOffRebuild;
		}

		if (_export != null)
		{
			_export.Pressed -= ToggleExportChoices;
		}

		if (_diagnostics != null)
		{
			_diagnostics.Pressed -= ToggleDiagnostics;
		}

		if (_exportSaves != null)
		{
			_exportSaves.Pressed -= ExportSaves;
		}

		if (_exportBoth != null)
		{
			_exportBoth.Pressed -= ExportBoth;
		}
		foreach (GraphicsRow row in _rows)
		{
			row.Less.Pressed -= row.StepLess;
			row.More.Pressed -= row.StepMore;
			row.Info.Pressed -= row.ShowInfo;
		}

		// Clearing the rows drops the references to their controls and delegates.
		_rows.Clear();
		// Disposed, then set to null so a second _ExitTree returns early at the top.
		_actions.Dispose();
		_actions = null!;
	}
}
