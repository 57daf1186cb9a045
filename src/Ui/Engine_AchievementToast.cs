using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Achievements;
using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// Slides an achievement unlock into view at the bottom of the screen: the
/// icon on the left, the achievement's name and gamerscore beside it, then its
/// description. It rides the same HUD scale as the rest of the overlay.
/// </summary>
public sealed partial class Engine_AchievementToast : Node3D
{
	/// <summary>The shortest step the toast's clock advances by, so it never
	/// stands still on a frame that reports no time.</summary>
	const double _minimumFrameSeconds = 1.0 / 240.0;
	readonly Queue<Queued> _pending = new();

	Queued? _current;
	float _age;
	Engine_UiRoundedPanel? _panel;
	MeshInstance3D? _icon;
	StandardMaterial3D? _iconMaterial;
	MeshInstance3D? _headline;
	MeshInstance3D? _subtitle;
	(uint, bool, float, int)? _built;
	Vector2 _panelSize;

	/// <summary>The design canvas the toast is laid out for.</summary>
	public Vector2 Canvas { get; set; } = new(1280, 720);

	public static Engine_AchievementToast? Current { get; private set; }

	public override void _EnterTree() => Current = this;

	public override void _ExitTree()
	{
		// This clears Current only if it still points here, so a newer toast that entered the tree
		// keeps it.
		if (Current == this)
			Current = null;
	}

	public Engine_UiTheme? Theme { get; set; }

	static readonly Color Fill = new(0.16078432f, 0.09411765f, 0.047058824f, 1f);
	static readonly Color SecondLine = new(0.86f, 0.80f, 0.66f, 1f);

	/// <summary>
	/// The dials the operator's F3 move, and the numbers the editor is seeded
	/// with. One table, because a dial the editor can move and this constant
	/// cannot is a toast that ignores it.
	/// </summary>
	public static readonly Dictionary<string, float> Dials = new()
	{
		["width"] = 324f, ["padX"] = 8f, ["padY"] = 9f, ["icon"] = 31.5f, ["gap"] = 13f, ["lineGap"] = 4f, ["bottom"] = 52f,
		["titleSize"] = 13f, ["bodySize"] = 11.5f,
		["fill"] = 0.88f,        // the body's colour alpha
		["ruleAlpha"] = 0.55f,   // line opacity
		["ruleWidth"] = 1.5f,
	};

	/// <summary>Sets one live dial. False for an unknown name, so the editor's
	/// honesty check can say the toast did not hear the order.</summary>
	public static bool SetDial(string name, float value)
	{
		if (!Dials.ContainsKey(name))
			return false;
		// The version is bumped even when the value did not change, which still forces a rebuild.
		Dials[name] = value;
		// The layout is built once per unlock, so a moved dial must tell it
		// to rebuild.
		_dialsVersion++;
		return true;
	}

	/// <summary>Bumped by every F3 move; the layout rebuilds when it sees this.</summary>
	static int _dialsVersion;

	/// <summary>How long each phase of the toast lasts, in seconds. The first
	/// shows the unlock; the second shows the achievement's own description.</summary>
	public const float UnlockPhaseSeconds = 5.0f;
	public const float DescriptionPhaseSeconds = 5.0f;
	public const float ToastDurationSeconds = UnlockPhaseSeconds + DescriptionPhaseSeconds;
	public const float FadeInSeconds = 0.22f;
	/// <summary>How quickly each message fades in/out at the phase seam.</summary>
	public const float MessageFadeSeconds = 0.32f;
	public const float FadeOutSeconds = 0.55f;
	static readonly StringName OpacityName = "opacity";

	/// <summary>Where the toast sits relative to its bottom edge before sliding up.</summary>
	public const float BaseSlide = 22f;

	/// <summary>How many unlocks wait behind the one on screen.</summary>
	public int Pending => _pending.Count;
	/// <summary>How many unlocks have appeared since launch.</summary>
	public int Shown { get; private set; }
	public string State => _current is { } showing
		? $"showing {showing.AchievementId} '{showing.Name}' at {_age:0.0}/{ToastDurationSeconds:0}s, {_pending.Count} queued"
		: $"idle, {_pending.Count} queued";
	/// <summary>What the toast last put on screen, for the log and the diagnostics.</summary>
	public string LastShown { get; private set; } = "none";

	/// <summary>The operator holds the toast open from the editor, so it can
	/// be read and screenshot; while held, its clock does not run.</summary>
	public bool Held { get; set; }

	/// <summary>The HUD's shared scale factor; the toast is graded by it like
	/// every other piece of the overlay.</summary>
	public float PieceScale { get; set; } = 1f;

	/// <summary>Queue an unlock already resolved into display text — used when
	/// reporting an unlock this frame, so the toast appears without waiting a poll.</summary>
	public void ShowNow(uint achievementId, bool now)
	{
		// This drops the queue and the toast on screen. Advance picks the new one up with its age
		// at zero.
		if (now)
		{
			_pending.Clear();
			// And the toast on screen goes too, so the new one takes its place.
			_current = null;
			_age = 0;
		}
		_pending.Enqueue(Resolve(achievementId));
	}

	void Poll()
	{
		foreach (uint id in Engine_Achievements.TakeNewUnlocks())
			_pending.Enqueue(Resolve(id));
	}

	static Queued Resolve(uint achievementId)
	{
		var def = Engine_Achievements.Definition(achievementId);
		return new Queued(achievementId,
			Name: def?.Name is { Length: > 0 } n ? n : "Achievement Unlocked",
			Description: def?.UnlockedDescription ?? string.Empty,
			Gamerscore: def is { } d ? d.Gamerscore : 0,
			Icon: Engine_Achievements.Icon(achievementId));
	}
	void Advance(float delta)
	{
		if (_current is null)
		{
			if (_pending.Count == 0)
				return;
			// Dequeueing happens before the Held check, so holding still lets a waiting toast come
			// up.
			_current = _pending.Dequeue();
			_age = 0;
			// This forces a layout even when the same achievement is shown twice in a row.
			_built = null;
			Shown++;
			LastShown = $"{_current.Value.AchievementId} '{_current.Value.Name}'" +
				(_current.Value.Icon is null ? " (NO ICON)" : string.Empty);
			GD.Print($"[achievements] toast up — {LastShown}, {_pending.Count} behind it");
		}

		// The operator holds it for inspection: the clock stops.
		if (Held)
			return;

		// A frame that reports zero or negative time still advances the clock by 1/240 s, about
		// 4.2 ms, so a toast always runs out.
		_age += (float)Math.Max(delta, _minimumFrameSeconds);
		// Once the toast is retired, Render hides the node this frame. The next queued toast is
		// dequeued on the following frame.
		if (_age >= ToastDurationSeconds)
		{
			// The whole toast — both phases — has elapsed: retire it.
			_current = null;
			_age = 0;
		}
	}

	public override void _Process(double delta)
	{
		using var phase = Engine_FramePhases.Measure("achievementtoast");
		Poll();
		Advance((float)delta);
		Render();
	}

	/// <summary>At a 720px canvas and an ungraded HUD this reads 1.0.</summary>
	float HudScale => Mathf.Max(Canvas.Y, 1f) / 720f * PieceScale;

	void Render()
	{
		// Without a Theme nothing is drawn, but Advance keeps running, so queued toasts still
		// expire.
		if (_current is not { } toast || Theme is null)
		{
			Visible = false;
			return;
		}

		Visible = true;
		float hud = HudScale;

		float fadeIn = Mathf.Clamp(_age / FadeInSeconds, 0f, 1f);
		// This governs only the last 0.55 s. For example, at 9.725 s it gives (10 − 9.725) / 0.55
		// = 0.5.
		float fadeOut = Mathf.Clamp((ToastDurationSeconds - _age) / FadeOutSeconds, 0f, 1f);
		float opacity = Mathf.Min(fadeIn, fadeOut);

		// Two messages in one slot: the unlock for the first stretch, then the
		// achievement's own description. They cross-fade at the seam rather
		// than swapping under the eye, so the toast still reads as one moment.
		bool showingDescription = _age >= UnlockPhaseSeconds;
		// The copy's opacity multiplier dips to zero exactly at the phase switch. It goes from 1
		// at 4.68 s down to 0 at 5.0 s, then back to 1 at 5.32 s. Because of this, the relayout
		// that the phase change triggers happens while the copy is invisible.
		float seam = Mathf.Clamp(
			showingDescription
				? (_age - UnlockPhaseSeconds) / MessageFadeSeconds
				: (UnlockPhaseSeconds - _age) / MessageFadeSeconds,
			0f, 1f);

		// The layout is built once, to the toast showing it, and rebuilt only
		// when the toast, the phase, the scale or a dial changes.
		if (_built != (toast.AchievementId, showingDescription, hud, _dialsVersion))
		{
			_built = (toast.AchievementId, showingDescription, hud, _dialsVersion);
			Layout(toast, showingDescription, hud);
		}

		// The panel starts BaseSlide × hud below its rest position and rises as fadeIn grows. At
		// 0.11 s and hud 1 it sits 11 units low.
		float slide = (1f - fadeIn) * BaseSlide * hud;
		// The canvas is centred on the origin, so this puts the panel's lower edge `bottom` × hud
		// above the canvas bottom. For example, with a 720 canvas, hud 1 and a panel 60 tall, y =
		// −360 + 52 + 30 = −278.
		Position = new Vector3(
			0f,
			-Canvas.Y * 0.5f + Dials["bottom"] * hud + _panelSize.Y * 0.5f - slide,
			0f);

		// The plate and the icon carry the opacity in their materials.
		_panel.Fit(new Rect2(-_panelSize.X * 0.5f + 18f, -_panelSize.Y * 0.5f + 9f,
			_panelSize.X - 36f, _panelSize.Y - 18f),
			0f, opacity);
		if (_iconMaterial is not null)
			_iconMaterial.AlbedoColor = new Color(1, 1, 1, opacity);

		Fade(_headline, opacity * seam);
		Fade(_subtitle, opacity * seam);
	}

	void Layout(Queued toast, bool showingDescription, float s)
	{
		// The plate is one rounded panel with the rule stroked inside it.
		if (_panel is null)
		{
			_panel = new Engine_UiRoundedPanel { Name = "Panel" };
			AddChild(_panel);
		}
		Color fg = Engine_FrontEndMenuView.LabelColour;
		_panel.Corner(12 * s);
		{
			Color panelFill = Fill; panelFill.A = Dials["fill"];
			Color panelRule = fg; panelRule.A = Dials["ruleAlpha"];
			_panel.Style(panelFill, panelRule, Dials["ruleWidth"] * s);
		}

		float width = Dials["width"] * s;
		float padX = Dials["padX"] * s;
		float padY = Dials["padY"] * s;
		float icon = Dials["icon"] * s;
		// Text never drops below 8 points, so at s = 0.5 a titleSize of 13 still draws at 8.
		int titleSize = Mathf.Max(8, Mathf.RoundToInt(Dials["titleSize"] * s));
		int bodySize = Mathf.Max(8, Mathf.RoundToInt(Dials["bodySize"] * s));

		// Width leads and the copy reflows through the box left past the icon.
		float left = -width * 0.5f;
		float copyLeft = left + padX + icon + Dials["gap"] * s;
		// This is the right edge minus padX minus copyLeft. With the default dials, copyLeft =
		// −109.5 and copyWidth = 162 − 8 + 109.5 = 263.5.
		float copyWidth = width * 0.5f - padX - copyLeft;

		_headline ??= Attach("Headline");
		_subtitle ??= Attach("Subtitle");

		// Name and gamerscore, or — for the second half — the achievement's
		// own description over its name.
		string headlineText = showingDescription ? toast.Description : toast.Name;
		string subtitleText = showingDescription
			? toast.Name
			: (toast.Gamerscore == 0 ? string.Empty : $"{toast.Gamerscore} G");

		SetText(_headline, headlineText, titleSize, fg with { A = 1f }, Vector3.Zero, copyWidth, true);
		SetText(_subtitle, subtitleText, bodySize, SecondLine with { A = 1f }, Vector3.Zero, copyWidth, true);

		var headSize = _headline.Mesh is null ? new Aabb() : _headline.GetAabb();
		var subSize = _subtitle.Mesh is null ? new Aabb() : _subtitle.GetAabb();
		// When the subtitle drew nothing, for example a 0 G unlock, no gap is added and the
		// headline stands alone.
		float lineGap = subSize.Size.Y > 0 ? Dials["lineGap"] * s : 0f;
		float copyHeight = headSize.Size.Y + lineGap + subSize.Size.Y;
		// The panel fits the copy, never shorter than the icon, padded above
		// and below.
		float contentHeight = Mathf.Max(copyHeight, icon) + 2f * padY;
		_panelSize = new Vector2(width, contentHeight);

		// The copy's block centres in the panel; each line is placed off the
		// ink it actually drew.
		float copyCenter = copyHeight * 0.5f;
		_headline.Position = new Vector3(
			copyLeft - headSize.Position.X,
			copyCenter - headSize.Size.Y * 0.5f - headSize.GetCenter().Y, 1f);
		_subtitle.Position = new Vector3(
			copyLeft - subSize.Position.X,
			copyCenter - headSize.Size.Y - lineGap - subSize.Size.Y * 0.5f - subSize.GetCenter().Y, 1f);

		// The achievement's icon, sitting at the left edge, both phases.
		if (_icon is null)
			_icon = Attach("Icon");
		_icon.Position = new Vector3(left + padX + icon * 0.5f, 0, 1f);

		var texture = toast.Icon;
		if (texture is not null)
		{
			// A fresh quad and material are built on every relayout, including the phase switch.
			_icon.Mesh = new QuadMesh { Size = new Vector2(icon, icon) };
			_iconMaterial = Flat(Colors.White);
			_iconMaterial.AlbedoTexture = texture;
			_icon.MaterialOverride = _iconMaterial;
		}
		else
		{
			// An unlock with no icon draws no placeholder.
			_icon.Mesh = null;
			// With no material, Render skips the icon's opacity.
			_iconMaterial = null;
		}
	}

	static void Fade(MeshInstance3D? label, float opacity)
	{
		// A label cleared for empty text has no material, so there is nothing to fade.
		if (label?.MaterialOverride is ShaderMaterial material)
		{
			material.SetShaderParameter(OpacityName, opacity);
			// Inline icons inside the copy fade with it.
			Engine_UiTheme.FadeInlineIcons(label, opacity);
		}
	}

	MeshInstance3D Attach(string name)
	{
		var node = new MeshInstance3D { Name = name };
		AddChild(node);
		return node;
	}

	static StandardMaterial3D Flat(Color colour) => new()
	{
		Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
		ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
		CullMode = BaseMaterial3D.CullModeEnum.Disabled,
		AlbedoColor = colour,
	};

	void SetText(MeshInstance3D node, string text, int pointSize, Color colour, Vector3 position, float boxWidth, bool wrap)
	{
		node.Position = position;
		if (text.Length == 0 || Theme is null)
		{
			node.Mesh = null;
			node.MaterialOverride = null;
			return;
		}
		Theme.Paint(node, text, pointSize, colour, boxWidth: boxWidth, wrapMode: wrap ? 1 : 0);
	}

	readonly record struct Queued(uint AchievementId, string Name, string Description, uint Gamerscore, Texture2D? Icon);
}
