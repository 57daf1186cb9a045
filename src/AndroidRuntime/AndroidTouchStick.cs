using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

using Godot;

using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Models;
using Peldelix.Ui;


namespace Peldelix.AndroidRuntime;

[SuppressMessage("Style", "IDE1006:Naming Styles",
	Justification = "Touch stick are best distinguished by their prefixed _.")]
public partial class AndroidTouchStick : Node2D
{
	private TouchStickLook _look;

	/// <summary>What the two drawings were made from.</summary>
	private TouchStickLook _baseDrawn, _knobDrawn;

	private readonly Node2D _knob = new() { Name = "Knob", Visible = false };

	private Vector2 _knobAt;

	public override void _Ready()
	{
		_knob.Draw += DrawKnobItem;
		AddChild(_knob);
	}

	public override void _Draw()
	{
		_baseDrawn = _look; if (_look.Origin is { } at) DrawBase(this, at, _look);
	}

	/// <summary>The knob is an item of its own, so moving it redraws it and not
	/// the base.</summary>
	private void DrawKnobItem()
	{
		// Drawn at the knob node's own origin, so the knob is placed by moving the node.
		_knobDrawn = _look.KnobOnly; DrawKnob(_knob, Vector2.Zero, _look);
	}

	/// <summary>Takes this frame's look and knob offset from the origin. The base redraws only
	/// when its look changed; the knob moves by its node and redraws only when its own look
	/// changed.</summary>
	public void Follow(in TouchStickLook look, Vector2 knob)
	{
		_look = look;
		if (look != _baseDrawn) QueueRedraw();
		_knob.Visible = look.Origin != null;
		if (look.Origin is not { } origin) return;
		if (origin + knob != _knobAt)
		{
			_knobAt = origin + knob;
			_knob.Position = _knobAt;
		}
		if (look.KnobOnly != _knobDrawn) _knob.QueueRedraw();
	}

	public static void DrawBase(CanvasItem on, Vector2 origin, in TouchStickLook look)
	{
		var trim = Engine_UiKeyGlyphs.TrimColour with { A = look.Alpha * 0.9f };
		on.DrawCircle(origin, look.Radius, Engine_UiKeyGlyphs.PlateColour with { A = look.Alpha * 0.55f });
		on.DrawArc(origin, look.Radius, 0f, Mathf.Tau, 64, trim, 2.5f * look.Unit, true);
		// The sprint ring sits at 1.3 times the plate radius, with full trim alpha and double
		// width while sprinting, else 30% alpha.
		on.DrawArc(origin, look.Radius * 1.3f, 0f, Mathf.Tau, 64,
			trim with { A = trim.A * (look.Sprinting ? 1f : 0.3f) },
			(look.Sprinting ? 4f : 2f) * look.Unit, true);
	}

	/// <summary>At is already in the space on draws in.</summary>
	public static void DrawKnob(CanvasItem on, Vector2 at, in TouchStickLook look)
	{
		on.DrawCircle(at, look.Radius * 0.45f,
			Engine_UiKeyGlyphs.PlateColour with { A = look.Alpha * 0.9f });
		on.DrawArc(at, look.Radius * 0.45f, 0f, Mathf.Tau, 48,
			Engine_UiKeyGlyphs.TrimColour with { A = look.Alpha },
			2.5f * look.Unit, true);
	}
}

public sealed class AndroidTouchWheelRelease
{
	public const double GoneFor = 0.25;

	public const double NeverShownFor = 1.5;

	private bool _seen;

	private double _latched, _gone;

	/// <returns>True when the press is let go.</returns>
	public bool Update(bool latched, bool shown, double delta)
	{
		// Letting go clears both timers and the seen flag, so each press starts fresh.
		if (!latched) { _seen = false; _latched = _gone = 0; return false; }
		_latched += delta;
		// Being shown restarts the hidden timer.
		if (shown) { _seen = true; _gone = 0; return false; }
		_gone += delta;
		// Once the wheel has been shown, release after 0.25 s hidden; if it never showed, release
		// after 1.5 s held in all.
		return _seen ? _gone >= GoneFor : _latched >= NeverShownFor;
	}
}
