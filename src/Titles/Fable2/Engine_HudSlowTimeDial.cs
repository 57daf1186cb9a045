using Godot;

namespace Peldelix.Titles.Fable2;

/// The slow-time dial: two textured quads sharing one spin axis, faded together.
public sealed partial class Engine_HudSlowTimeDial : Node3D
{
	/// Guest units to world units.
	public float UnitsPerGuestPixel { get; set; } = 1f;

	/// Extra scale applied to the pieces on top of UnitsPerGuestPixel.
	public float PieceScale { get; set; } = 1f;

	/// Looks a texture up by its hash; a null result leaves the piece untextured.
	public System.Func<uint, Texture2D>? ResolveTexture { get; set; }

	private readonly MeshInstance3D[] _quads = new MeshInstance3D[Segments];
	private readonly ShaderMaterial[] _materials = new ShaderMaterial[Segments];
	private readonly System.Collections.Generic.Dictionary<uint, Texture2D> _textures = new();
	/// <summary>
	/// NaN marks a piece with no drawn angle yet, so its next stated angle is jumped to rather than
	/// eased toward.
	/// </summary>
	private readonly float[] _drawnAngle = new[] { float.NaN, float.NaN };
	private readonly float[] _lastStatedAngle = new[] { float.NaN, float.NaN };

	private static readonly StringName Param_tint = "tint";
	private static readonly StringName Param_tex = "tex";
	private static readonly Shader MarkerShader = GD.Load<Shader>("res://src/Engine/ui/ui_world_marker.gdshader");

	private const int Segments = 2;

	/// Base rotation of each piece, in degrees.
	private static readonly float[] BaseDegrees = { 90f, 0f };

	public override void _Ready()
	{
		ProcessPriority = 880;
		for (int i = 0; i < Segments; i++)
		{
			ShaderMaterial material = new() { Shader = MarkerShader };
			MeshInstance3D quad = new()
			{
				Name = $"Segment{i}",
				Mesh = new QuadMesh { Size = Vector2.One },
				MaterialOverride = material,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
				Visible = false,
			};
			AddChild(quad);
			_quads[i] = quad;
			_materials[i] = material;
		}
	}

	/// The dial to draw, or null to hide it.
	public void Feed(Dial? dial) => _dial = dial;
	private Dial? _dial;

	private Texture2D TextureFor(uint hash)
	{
		if (!_textures.TryGetValue(hash, out Texture2D? texture))
		{
			texture = ResolveTexture?.Invoke(hash);
			// A null result is cached as well, so a failing hash is resolved and logged only once.
			_textures[hash] = texture;
			if (texture is null)
				GD.Print($"[hud-slowtime] texture {hash:X8} did not resolve — the dial draws untextured");
		}
		return texture;
	}

	public override void _Process(double delta)
	{
		if (_dial is not { } dial || dial.Alpha <= 0.004f)
		{
			// Clearing here makes a dial that reappears snap to its stated angles instead of
			// easing from stale ones.
			_drawnAngle[0] = _drawnAngle[1] = float.NaN;
			HideSegments();
			return;
		}
		float scale = UnitsPerGuestPixel * PieceScale;

		for (int i = 0; i < Segments; i++)
		{
			Segment? slot = i == 0 ? dial.First : dial.Second;
			MeshInstance3D quad = _quads[i];
			if (slot is not { } segment || segment.HalfExtent <= 0f)
			{
				_drawnAngle[i] = float.NaN;
				quad.Visible = false;
				continue;
			}
			// A newly stated angle is jumped to when far off and eased toward when close;
			// between stated angles the velocity carries the drawn angle on.
			if (float.IsNaN(_drawnAngle[i]) || segment.Angle != _lastStatedAngle[i])
			{
				_lastStatedAngle[i] = segment.Angle;
				// Beyond 0.5 radians the angle jumps; closer, it moves halfway in one step (drawn
				// 1.0, stated 1.2 gives 1.1). The ease happens only once per new stated value, and
				// velocity carries it on from there.
				if (float.IsNaN(_drawnAngle[i]) || Mathf.Abs(_drawnAngle[i] - segment.Angle) > 0.5f)
					_drawnAngle[i] = segment.Angle;
				else
					_drawnAngle[i] = Mathf.Lerp(_drawnAngle[i], segment.Angle, 0.5f);
			}
			else if (segment.Velocity != 0f)
			{
				_drawnAngle[i] += segment.Velocity * (float)delta;
			}

			// BaseDegrees is in degrees, while the drawn angle is in radians.
			float radians = Mathf.DegToRad(BaseDegrees[i]) + _drawnAngle[i];
			// Guest y runs down, so it is negated for world space.
			quad.Position = new Vector3(segment.Centre.X * scale, -segment.Centre.Y * scale, 0f);
			quad.Rotation = new Vector3(0f, 0f, -radians);
			// HalfExtent is a radius, and the quad mesh is one unit wide, so it is doubled
			// (HalfExtent 8 at scale 0.5 gives 8 world units).
			quad.Scale = new Vector3(2f * segment.HalfExtent * scale, 2f * segment.HalfExtent * scale, 1f);
			quad.Visible = true;

			ShaderMaterial material = _materials[i];
			material.SetShaderParameter(Param_tint, new Color(1f, 1f, 1f, dial.Alpha));
			if (TextureFor(segment.Texture) is { } texture)
				material.SetShaderParameter(Param_tex, texture);
		}
	}

	private void HideSegments()
	{
		for (int i = 0; i < Segments; i++)
			_quads[i].Visible = false;
	}

	/// One of the two pieces: its texture, where its centre lands relative to the hero (guest
	/// pixels, y down), its radius, its angle in radians and its angular velocity.
	public readonly record struct Segment(Vector2 Centre, float HalfExtent, uint Texture, float Angle, float Velocity = 0f);

	/// The dial's fade and its two pieces, either of which may be absent.
	public readonly record struct Dial(float Alpha, Segment? First, Segment? Second);
}
