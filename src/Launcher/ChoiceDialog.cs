/*
 * Builds a modal, window-filling popup in _Ready from the heading, message and choices given to
 * the constructor. It lays out a translucent overlay, a centred fixed-width panel, a title label,
 * a wrapping message, one button per choice, and a trailing Cancel button. Colours come from the
 * SmartStyle passed in, and the optional font and size go through the shared Apply helper.
 */
using System.Collections.Generic;
using Godot;
using Peldelix.Launcher.Core;

namespace Peldelix.Launcher;

/// <summary>
/// A small popup with labelled buttons, used for the launcher's two-option
/// questions before an archive is written (a preset may already exist; save
/// data may already have been imported), in place of the original
/// <c>ChoiceBox</c> popup (<c>launcher-scene.cpp</c> lines 210-228,
/// 610-671 and 1221-1251; UI spec §3).
/// </summary>
[Tool]
public partial class ChoiceDialog : Control
{
	private const int PopupWidth = 640;

	public sealed record Choice(string Label, System.Action Chosen);

	private readonly Font? _font;
	private readonly int _fontSize;
	private readonly SmartStyle _style;
	private readonly string _heading;
	private readonly string _text;
	private readonly IReadOnlyList<Choice> _choices;

	public ChoiceDialog(Font? font, int fontSize, SmartStyle style, string heading, string text, IReadOnlyList<Choice> choices)
	{
		_font = font;
		_fontSize = fontSize;
		_style = style;
		_heading = heading;
		_text = text;
		_choices = choices;
	}

	public override void _Ready()
	{
		// Filling the parent and stopping mouse events keeps clicks from reaching controls beneath
		// while the dialog is open.
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		MouseFilter = MouseFilterEnum.Stop;

		var overlay = new ColorRect { Color = new Color(0.8f, 0.8f, 0.8f, 0.35f) };
		overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(overlay);

		var center = new CenterContainer();
		center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(center);

		// Only the width is fixed; a height of 0 lets the panel grow to fit its column.
		var panel = new PanelContainer
		{
			CustomMinimumSize = new Vector2(PopupWidth, 0),
		};
		var frame = new StyleBoxFlat { BgColor = _style.PopupBg };
		frame.BorderColor = _style.Border;
		frame.SetBorderWidthAll(1);
		frame.ContentMarginLeft = frame.ContentMarginRight = 10;
		frame.ContentMarginTop = 6;
		frame.ContentMarginBottom = 8;
		panel.AddThemeStyleboxOverride("panel", frame);
		center.AddChild(panel);

		var column = new VBoxContainer();
		column.AddThemeConstantOverride("separation", 4);
		panel.AddChild(column);

		var heading = MakeLabel(_heading);
		var titleBg = new StyleBoxFlat { BgColor = _style.TitleBg };
		titleBg.ContentMarginLeft = titleBg.ContentMarginRight = 4;
		titleBg.ContentMarginTop = titleBg.ContentMarginBottom = 2;
		heading.AddThemeStyleboxOverride("normal", titleBg);
		column.AddChild(heading);

		var message = MakeLabel(_text);
		// Wrapping is bounded by the column width, which follows the panel's 640-pixel minimum, so
		// long messages add lines instead of widening the popup.
		message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		column.AddChild(message);

		column.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6) });

		foreach (var choice in _choices)
		{
			var button = MakeButton(choice.Label);
			// The choice's callback runs first and the dialog is then queued for deletion; if the
			// callback throws, QueueFree is not reached and the dialog stays.
			button.Pressed += () =>
			{
				choice.Chosen();
				QueueFree();
			};
			column.AddChild(button);
		}

		column.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4) });

		var cancel = MakeButton("Cancel");
		// Cancel frees the dialog without invoking any choice callback.
		cancel.Pressed += QueueFree;
		column.AddChild(cancel);
	}

	private Button MakeButton(string text)
	{
		var button = new Button
		{
			Text = text,
			CustomMinimumSize = new Vector2(0, 34),
			Alignment = HorizontalAlignment.Center,
		};
		Apply(button);
		button.AddThemeStyleboxOverride("normal", Fill(_style.Button));
		button.AddThemeStyleboxOverride("hover", Fill(_style.ButtonHovered));
		button.AddThemeStyleboxOverride("pressed", Fill(_style.ButtonActive));
		button.AddThemeColorOverride("font_color", _style.Text);
		return button;
	}

	/// <summary>
	/// Each button state gets its own box with the same 8-pixel side and 3-pixel top and bottom
	/// margins, so only the colour changes on hover or press.
	/// </summary>
	private static StyleBoxFlat Fill(Color color)
	{
		var style = new StyleBoxFlat { BgColor = color };
		style.ContentMarginLeft = style.ContentMarginRight = 8;
		style.ContentMarginTop = style.ContentMarginBottom = 3;
		return style;
	}

	private void Apply(Control control)
	{
		// With no font given, the theme's font is kept, but the size override is still applied.
		if (_font != null)
		{
			control.AddThemeFontOverride("font", _font);
		}
		control.AddThemeFontSizeOverride("font_size", _fontSize);
	}

	private Label MakeLabel(string text)
	{
		var label = new Label { Text = text };
		Apply(label);
		label.AddThemeColorOverride("font_color", _style.Text);
		return label;
	}
}
