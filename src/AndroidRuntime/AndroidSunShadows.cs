using Godot;
using Peldelix.Core;
using Peldelix.Lighting;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Android's sun shadow knobs: the directional shadow atlas size and the soft-shadow filter
/// quality, read from the merged config and applied only when they change. Quality 0 is the
/// hard shadow.
/// </summary>
public sealed class AndroidSunShadows
{
	public const string FilterKey = "sun_shadow_filter";
	public const string MapKey = "sun_shadow_map";
	public const int DefaultMap = 1024;
	/// <summary>
	/// Starts at 0, outside the 512..4096 clamp, so the first Apply always sets the atlas.
	/// </summary>
	private int _map;

	/// <param name="values">The file and command-line config this frame merged.</param>
	/// <param name="root">The root viewport, whose sun light carries the shadow bias.</param>
	public void Apply(System.Collections.Generic.IReadOnlyDictionary<string, string> values, Node root)
	{
		// Out-of-range config is pulled in rather than rejected: 8192 becomes 4096, and 100
		// becomes 512.
		int map = Mathf.Clamp(Engine_PeldelixConfig.Int(values, MapKey, DefaultMap), 512, 4096);
		if (map != _map)
		{
			_map = map;
			// The true argument asks Godot for a 16-bit shadow atlas.
			RenderingServer.DirectionalShadowAtlasSetSize(map, true);
			Engine_LevelLighting.SunShadowMap = map;
			// The level's sun keeps the bias it built for the old size; the new atlas needs
			// the new bias.
			if (root.FindChild("Sun", true, false) is DirectionalLight3D sun)
			{
				sun.ShadowBias = Engine_LevelLighting.SunBiasFor(map);
			}
			GD.Print($"[android] sun shadow map {map}");
		}

		int filter = Mathf.Clamp(Engine_PeldelixConfig.Int(values, FilterKey, 0), 0, 5);
		if (filter != _filter)
		{
			_filter = filter;
			// The 0..5 clamp keeps this cast inside ShadowQuality's six values.
			RenderingServer.DirectionalSoftShadowFilterSetQuality((RenderingServer.ShadowQuality)filter);
			GD.Print($"[android] sun shadow filter {(RenderingServer.ShadowQuality)filter}");
		}
	}

	/// <summary>
	/// Starts at -1, outside 0..5, so the first Apply always sets the filter.
	/// </summary>
	private int _filter = -1;
}
