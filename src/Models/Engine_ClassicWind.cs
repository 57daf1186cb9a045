using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Models;

/// <summary>
/// The foliage wind: feeds the sway speed and per-frame wind factors to the materials that sway.
/// </summary>
public static class Engine_ClassicWind
{
	/// <summary>The shader's name for the sway speed register.</summary>
	private static readonly StringName SwaySpeed = "vs_g_SwaySpeed";

	/// <summary>The shader's name for the wind factors register.</summary>
	private static readonly StringName WindFactors = "vs_g_WindFactors";


	/// <summary>
	/// The materials carrying the wind. Two models that own the same recipe entry resolve one
	/// instance, so a model's material is not necessarily unique, and the register must reach every
	/// one of them.
	/// </summary>
	private static readonly List<WeakReference<ShaderMaterial>> _materials = new();

	/// <summary>The amplitude the first material was registered under.</summary>
	private static float? _amplitude;

	/// <summary>The scaled amplitude, computed on the first pump.</summary>
	private static Vector4? _scaled;
	/// <summary>
	/// The factors written last, kept so an unchanged wind can be skipped.
	/// </summary>
	private static Vector4 _factors;
	/// <summary>
	/// Row1 is about 156.95 and Row2 about 23.02.
	/// </summary>
	private static readonly float Row1 = new Vector2(-35, 153).Length();
	private static readonly float Row2 = new Vector2(1, 23).Length();
	private const float Row3 = 60.0f;

	public static void Register(ShaderMaterial material, float amplitude, float speed)
	{
		// The sway speed is set once here and is never pumped.
		material.SetShaderParameter(SwaySpeed, new Vector4(speed, speed, speed, speed));

		lock (_materials)
		{
			// The amplitude of the first material registered holds.
			_amplitude ??= amplitude;
			// Held weakly so registration does not keep a material alive; dead entries are pruned
			// in Pump.
			_materials.Add(new WeakReference<ShaderMaterial>(material));

			// A model streamed in after the pump's last change takes the register now; the others
			// hold theirs until the direction next moves.
			if (_scaled != null)
			{
				material.SetShaderParameter(WindFactors, _factors);
			}
		}
	}

	/// <summary>
	/// The wind's component along each per-frame register the sway reads, scaled by the amplitude.
	/// </summary>
	public static void Pump(Vector3 direction, float speed)
	{
		lock (_materials)
		{
			if (_materials.Count == 0)
			{
				return;
			}

			if (_scaled == null)
			{
				// Fixed on the first pump, so later speeds and amplitudes do not change it. For
				// example, speed 2 and amplitude 0.5 give (1, 1, 2, 0.2).
				float scale = speed * _amplitude.GetValueOrDefault();
				_scaled = new Vector4(scale, scale, 2.0f * scale, 0.2f * scale);
			}

			var scaled = _scaled.Value;

			// For that example with a unit direction, this gives (0.25, 0.64, 8.69, 0.33). The
			// 1e-10 keeps a zero direction from dividing by zero.
			var factors = new Vector4(
				100.0f * scaled.X / ((direction * 400.0f).Length() + 1e-10f),
				100.0f * scaled.Y / (Row1 + 1e-10f),
				100.0f * scaled.Z / (Row2 + 1e-10f),
				100.0f * scaled.W / Row3);

			// An unchanged wind writes nothing.
			if (factors == _factors)
			{
				return;
			}

			_factors = factors;

			// Runs backwards so RemoveAt does not skip the next entry.
			for (int i = _materials.Count - 1; i >= 0; i--)
			{
				if (!_materials[i].TryGetTarget(out var material) || !GodotObject.IsInstanceValid(material))
				{
					_materials.RemoveAt(i);
					continue;
				}

				Engine_ClassicMaterial.SetOnPasses(material, WindFactors, factors);
			}
		}
	}
}
