/*
 * Builds and drives a two-layer rain and snow effect whose quads are placed entirely by their
 * shaders. Build creates each layer from its shader and slot cap, skipping any layer with no slots
 * or a missing shader, then pushes the look parameters. Each frame, _Process resends the shelter
 * boxes, but only when the shelter version has changed. The caller feeds weather through Apply,
 * which sets live particle counts, visibility, wind and brightness. It also calls AdvanceMotion,
 * which integrates drift offsets from the wind last stored by Apply. Both layers share one wind
 * vector, and snow drifts under an extra gust factor.
 */
using System;
using Godot;
using Godot.Collections;
using Peldelix.Core;

namespace Peldelix.Level;

// Quad-billboard precipitation: each layer is a mesh of view-facing quads that its shader
// places and animates; the wind drifts both layers together.
public partial class Engine_DynamicPrecipitation : Node3D
{
	public const string NodeName = "DynamicPrecipitation";
	public const string RainShaderPath = "res://src/Engine/level/environment/dynamic/dynamic_rain.gdshader";
	public const string SnowShaderPath = "res://src/Engine/level/environment/dynamic/dynamic_snow.gdshader";

 	/// <summary>
 	/// These names must match uniforms in both shaders for the count, wind and brightness values to
 	/// take effect.
 	/// </summary>
 	private static readonly StringName CountName = "particle_count";
  	private static readonly StringName WindName = "wind";
	private static readonly StringName BrightnessName = "brightness";

	// Per-layer cap tuning points.
	public static readonly int RainSlots = Engine_Switches.Int("dynamic_sky_rain_slots", 8000);
	/// <summary>
	/// A slot count fixes a layer's quad total when the mesh is built, and Apply only scales the
	/// live count within it; a value of zero or less drops that layer.
	/// </summary>
	public static readonly int SnowSlots = Engine_Switches.Int("dynamic_sky_snow_slots", 12000);

	private MeshInstance3D _rain;
	private MeshInstance3D _snow;
	/// <summary>
	/// This is the last wind vector sent by Apply. AdvanceMotion integrates it, so drift stays
	/// still until Apply has run.
	/// </summary>
	private Vector3 _wind;
	private bool _windSent;
	/// <summary>
	/// Drift offsets accumulate in double so precision holds as the sums grow; they are cast to
	/// float only when sent.
	/// </summary>
	private double _windX;
	private double _windZ;
	private double _snowWindX;
	private double _snowWindZ;
	private double _motionTime;

	// Build the node with one layer for rain and one for snow; null when neither is available.
	public static Engine_DynamicPrecipitation Build()
	{
		if (RainSlots <= 0 && SnowSlots <= 0)
			return null;

		var set = new Engine_DynamicPrecipitation { Name = NodeName };

		set._rain = Layer("Rain", RainShaderPath, RainSlots);
		set._snow = Layer("Snow", SnowShaderPath, SnowSlots);

		// Both layers can still be null here when neither shader loaded.
		if (set._rain is null && set._snow is null)
			return null;

		if (set._rain is not null)
			set.AddChild(set._rain);
		if (set._snow is not null)
			set.AddChild(set._snow);

		// Build bypasses the Look setter, so the look-driven parameters are pushed here once the
		// layers exist.
		set.ApplyLook();
		return set;
	}

	private static MeshInstance3D Layer(string name, string shaderPath, int slots)
	{
		if (slots <= 0)
			return null;

		var shader = GD.Load<Shader>(shaderPath);
		if (shader is null)
		{
			GD.Print($"[dynamic-sky] precipitation shader missing at {shaderPath}");
			return null;
		}

		var material = new ShaderMaterial { Shader = shader };
		// The count starts at zero and the mesh hidden, so nothing draws until Apply sets a
		// positive count.
		material.SetShaderParameter(CountName, 0);
		material.SetShaderParameter(WindName, new Vector3(2f, 0f, 0.5f));
		material.SetShaderParameter(BrightnessName, 1.0f);

		return new MeshInstance3D
		{
			Name = name,
			Mesh = BuildQuads(slots),
			MaterialOverride = material,

			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,

			// The mesh sits at the origin; its content is the whole world box.
			ExtraCullMargin = 16384f,
			Visible = false,
		};
	}

	// slots x 4 verts with fixed (corner, slot) attributes; positions are zero and the shader
	// places each quad itself. The bounds promise Godot that the shader moves these particles
	// far beyond the origin mesh.
	private static ArrayMesh BuildQuads(int particles)
	{
		// For example, 8000 slots give 32000 vertices and 48000 indices.
		int verts = particles * 4;
		var positions = new Vector3[verts];
		var uvs = new Vector2[verts];
		var custom = new Vector2[verts];
		var indices = new int[particles * 6];
		var uvCorners = new[]
		{
			new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
		};

		for (int particle = 0; particle < particles; particle++)
		{
			for (int corner = 0; corner < 4; corner++)
			{
				int vertex = particle * 4 + corner;
				positions[vertex] = Vector3.Zero;
				uvs[vertex] = uvCorners[corner];
				// The slot index rides in the second UV channel's x, shared by all four corners,
				// so the shader can tell quads apart.
				custom[vertex] = new Vector2(particle, 0f);
			}

			int i = particle * 6, start = particle * 4;
			// Each quad is two triangles, corners 0,1,2 and 1,3,2, where the UVs are 0=(0,0),
			// 1=(1,0), 2=(0,1) and 3=(1,1).
			indices[i + 0] = start;
			indices[i + 1] = start + 1;
			indices[i + 2] = start + 2;
			indices[i + 3] = start + 1;
			indices[i + 4] = start + 3;
			indices[i + 5] = start + 2;
		}

		var arrays = new Godot.Collections.Array();
		// Godot's surface arrays are sized to ArrayType.Max, and unused channels are left null.
		arrays.Resize((int)Mesh.ArrayType.Max);
		arrays[(int)Mesh.ArrayType.Vertex] = positions;
		arrays[(int)Mesh.ArrayType.TexUV] = uvs;
		arrays[(int)Mesh.ArrayType.TexUV2] = custom;
		arrays[(int)Mesh.ArrayType.Index] = indices;

		var mesh = new ArrayMesh();
		Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays);
		// The box spans -4096 to 4096 on each axis.
		mesh.CustomAabb = new Aabb(
			new Vector3(-4096f, -4096f, -4096f),
			new Vector3(8192f, 8192f, 8192f));
		return mesh;
	}

	// Push the current look's size, speed, colour and volume settings into each layer's material.
	private void ApplyLook()
	{
		// Either layer may be null when its slots or shader were unavailable, and its parameters
		// are then skipped.
		if (_rain?.MaterialOverride is ShaderMaterial rain)
		{
			rain.SetShaderParameter(PrecipitationNames.particle_size, new Vector2(_look.RainWidth, _look.RainLength));
			rain.SetShaderParameter(PrecipitationNames.min_pixels, new Vector2(1.0f, 6f));
			rain.SetShaderParameter(PrecipitationNames.max_pixels, new Vector2(2.0f, 48f));
			// Opacity is clamped into 0..1 and fall speed is floored at 0.1, so a zero or negative
			// look value still moves the rain.
			rain.SetShaderParameter(PrecipitationNames.particle_colour, new Color(0.78f, 0.82f, 0.90f, Math.Clamp(_look.RainOpacity, 0f, 1f)));
			rain.SetShaderParameter(PrecipitationNames.fall_speed, MathF.Max(_look.RainSpeed, 0.1f));
			rain.SetShaderParameter(PrecipitationNames.sway, 0f);
			rain.SetShaderParameter(PrecipitationNames.wind_scale, 1f);
			rain.SetShaderParameter(PrecipitationNames.size_jitter, 0.6f);
			rain.SetShaderParameter(PrecipitationNames.speed_jitter, 0.3f);
			rain.SetShaderParameter(PrecipitationNames.box, new Vector3(12f, 10f, 12f));
			rain.SetShaderParameter (PrecipitationNames.box_far, new Vector3(32f, 16f, 32f));
			rain.SetShaderParameter(PrecipitationNames.near_fraction, 0.45f);
			rain.SetShaderParameter (PrecipitationNames.depth_fade, 0.05f);
			rain.SetShaderParameter (PrecipitationNames.fog_tint, new Color(0.70f, 0.73f, 0.80f, 1f));
		}

		if (_snow?.MaterialOverride is ShaderMaterial snow)
		{
			snow.SetShaderParameter(PrecipitationNames.particle_size, new Vector2(_look.SnowSize, _look.SnowSize));
			snow.SetShaderParameter(PrecipitationNames.min_pixels, new Vector2(0.65f, 0.65f));
			snow.SetShaderParameter(PrecipitationNames.max_pixels, new Vector2(5.0f, 5.0f));
			snow.SetShaderParameter(PrecipitationNames.particle_colour, new Color(1f, 1f, 1f, Math.Clamp(_look.SnowOpacity, 0f, 1f)));
			// Snow fall speed is floored at 0.05 and sway at 0.
			snow.SetShaderParameter(PrecipitationNames.fall_speed, MathF.Max(_look.SnowSpeed, 0.05f));
			snow.SetShaderParameter(PrecipitationNames.sway, MathF.Max(_look.SnowSway, 0f));
			snow.SetShaderParameter(PrecipitationNames.wind_scale, 0.8f);
			snow.SetShaderParameter(PrecipitationNames.size_jitter, 0.8f);
			snow.SetShaderParameter(PrecipitationNames.speed_jitter, 0.6f);
			snow.SetShaderParameter(PrecipitationNames.box, new Vector3(16f, 12f, 16f));
			snow.SetShaderParameter (PrecipitationNames.box_far, new Vector3(42f, 26f, 42f));
			snow.SetShaderParameter (PrecipitationNames.near_fraction, 0.65f);
			snow.SetShaderParameter (PrecipitationNames.depth_fade, 0.035f);
			snow.SetShaderParameter (PrecipitationNames.fog_tint, new Color(0.74f, 0.76f, 0.8f, 1.0f));
		}
	}

	public override void _Process(double delta)
	{
		// Shelter parameters are resent only when Engine_WeatherShelter.Version differs from the
		// last one seen. The initial -1 makes the first frame push them unless the version is
		// itself -1.
		if (_shelterVersion == Engine_WeatherShelter.Version)
			return;

		_shelterVersion = Engine_WeatherShelter.Version;

		foreach (var layer in new[] { _rain, _snow })
		{
			if (layer?.MaterialOverride is not ShaderMaterial material)
				continue;

			// The shader receives the shelter flags as floats, 1 or 0.
			material.SetShaderParameter(
							PrecipitationNames.shelter_on,
							Engine_WeatherShelter.HasBox ? 1f : 0f);

			material.SetShaderParameter(
				PrecipitationNames.shelter_box,
				Engine_WeatherShelter.ToBox);

			material.SetShaderParameter(
				PrecipitationNames.shelter_on_second,
				Engine_WeatherShelter.HasBoxTwo ? 1f : 0f);

			material.SetShaderParameter(
				PrecipitationNames.shelter_box_second,
				Engine_WeatherShelter.ToBoxTwo);
		}
	}

	// Advance the wind drift of both layers (snow with a slow gust), and pass the motion time
	// and lightning flash to the shaders.
	public void AdvanceMotion(float delta, float lightning)
	{
		// Non-finite or negative steps are dropped rather than added to the accumulators.
		if (!float.IsFinite(delta) || delta < 0f)
			return;

		_windX += (double)_wind.X * delta;
		_windZ += (double)_wind.Z * delta;
		_motionTime += delta;
		// The gust factor stays between 0.5 and 1.5, so it scales snow drift without reversing it;
		// at t=0 it is exactly 1.0.
		var snowGust = 1.0 + 0.35 * Math.Sin(_motionTime * 0.43) + 0.15 * Math.Sin(_motionTime * 1.13);
		_snowWindX += _wind.X * delta * snowGust;
		_snowWindZ += _wind.Z * delta * snowGust;

		foreach (var layer in new[] { _rain, _snow })
		{
			var layerMaterial = layer?.MaterialOverride as ShaderMaterial;
			layerMaterial?.SetShaderParameter(PrecipitationNames.motion_time, (float)_motionTime);
			layerMaterial?.SetShaderParameter(PrecipitationNames.wind_offset, layer == _snow ? new Vector2((float)_snowWindX, (float)_snowWindZ) : new Vector2((float)_windX, (float)_windZ));
			// Lightning is clamped to 0..2, and a non-finite value sends 0.
			layerMaterial?.SetShaderParameter(PrecipitationNames.lightning_flash, float.IsFinite(lightning) ? Math.Clamp(lightning, 0f, 2f) : 0f);
		}
	}

	// Scale weather density into each layer's live particle count; wind and brightness go to
	// both layers, and only when they change.
	public void Apply(float rain, float snowFall, Vector2 windDir, float windSpeed, float brightness)
	{
		// For example, rain 0.5 with RainDensity 1.2 gives 0.6, which times 8000 slots is 4800
		// live quads; products above 1 cap at the full slot count.
		int rainCount = (int)(Math.Clamp(rain * _look.RainDensity, 0f, 1f) * RainSlots);
		int snowCount = (int)(Math.Clamp(snowFall * _look.SnowDensity, 0f, 1f) * SnowSlots);

		// Counts are resent only when they change, and the Look setter's -1 reset forces a resend
		// on the next call.
		if (rainCount != _rainCount && (_rain?.MaterialOverride is ShaderMaterial rainMaterial))
		{
			_rainCount = rainCount;
			rainMaterial.SetShaderParameter(CountName, rainCount);
			// A zero count hides the layer outright, so it costs no draw.
			_rain.Visible = rainCount > 0;
		}

		if (snowCount != _snowCount && (_snow?.MaterialOverride is ShaderMaterial snowMaterial))
		{
			_snowCount = snowCount;
			snowMaterial.SetShaderParameter(CountName, snowCount);
			_snow.Visible = snowCount > 0;
		}

		// A near-zero direction falls back to (1, 0.25) so that Normalized has a usable vector.
		if (windDir.LengthSquared() < 1e-6f)
			windDir = new Vector2(1, 0.25f);
		windDir = windDir.Normalized();

		// Speed is clamped to 0..4 and then doubled, so the wind magnitude stays within 0..8; for
		// example, windSpeed 3 gives 6 along the direction.
		var speed = Math.Clamp(windSpeed, 0f, 4f) * 2f;
		var wind = new Vector3(windDir.X * speed, 0, windDir.Y * speed);
		// _windSent makes the first Apply push the wind even when it equals the zero default.
		bool windChanged = !_windSent || !wind.IsEqualApprox(_wind);
		// Brightness is resent only when it moves more than 0.01 from the previous call's value.
		bool brightnessChanged = MathF.Abs(brightness - _brightness) > 0.01f;
		_wind = wind;
		_windSent = true;
		_brightness = brightness;

		foreach (var layer in new[] { _rain, _snow })
		if (layer?.MaterialOverride is ShaderMaterial material)
		{
			if (windChanged)
				material.SetShaderParameter(WindName, wind);
			if (brightnessChanged)
				material.SetShaderParameter(BrightnessName, brightness);
		}

		// The parent node hides when both computed counts are zero.
		Visible = rainCount > 0 || snowCount > 0;
	}
}
