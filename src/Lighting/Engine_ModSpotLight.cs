/*
 * Each frame, varies the light's energy around BaseEnergy with two summed sine waves scaled by
 * Flicker, and skips this when Flicker is zero or negative.
 */
using Godot;

namespace Peldelix.Lighting;

public partial class Engine_ModSpotLight : SpotLight3D
{
	public float BaseEnergy { get; set; } = 1f;

	public float Flicker { get; set; } = 0f;

	private float _phase = 0f;

	public override void _Process (double delta)
	{
		if(Flicker <= 0)
			return;

		_phase += (float)delta;

		var n = Mathf.Sin(_phase * 23f) * 0.6f
		      + Mathf.Sin(_phase * 7.3f) * 0.4f;

		// The waves sum to between -1 and 1, so a Flicker of 0.5 keeps the energy between 0.5 and
		// 1.5 times BaseEnergy.
		LightEnergy = BaseEnergy * (1f + (Flicker * n));
	}
}
