using Peldelix.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// The engine patch switches a running Android config asks for, applied to
/// the engine's project settings. Each switch is off unless the config sets
/// it; the front-to-back reach is clamped to <see cref="MaxReach"/>.
/// </summary>
public static class AndroidEnginePatchSwitches {
	public const string SunShadowBeyondFadeKey = "android_sun_shadow_skip_beyond_fade";

	public const string SunShadowFacingAwayKey = "android_sun_shadow_skip_facing_away";

	public const string LampOutOfRangeKey = "android_lamp_skip_out_of_range";

	public const string LampBufferSkipsUnlitKey = "android_lamp_buffer_skips_unlit";

	/// <summary>
	/// How far front-to-back sorting looks ahead, in objects (0 = sort
	/// everything).
	/// </summary>
	public const string FrontToBackReachKey = "android_opaque_front_to_back_reach";

	public const string DepthNotStoredKey = "android_depth_not_stored";

	/// <summary>The largest reach a config may ask for.</summary>
	public const int MaxReach = 1000;

	/// <summary>
	/// The engine setting the reach is written to.
	/// </summary>
	public const string FrontToBackReachSetting =
		"rendering/renderer/opaque_front_to_back_reach_mobile";

	/// <summary>
	/// Each switch's config key and the engine setting it drives.
	/// </summary>
	public static readonly IReadOnlyList<(string Key, string Setting)> Bools = [
		(SunShadowBeyondFadeKey,
			"rendering/renderer/sun_shadow_skip_beyond_fade_mobile"),
		(SunShadowFacingAwayKey,
			"rendering/renderer/sun_shadow_skip_facing_away_mobile"),
		(LampOutOfRangeKey,
			"rendering/renderer/light_skip_out_of_range_mobile"),
		(LampBufferSkipsUnlitKey,
			"rendering/renderer/light_buffer_skips_unlit_mobile"),
		(DepthNotStoredKey,
			"rendering/renderer/depth_not_stored_mobile"),
	];

	/// <summary>
	/// Last value handed to Set for each setting. An unchanged config then writes and logs nothing.
	/// Keys match the exact setting strings.
	/// </summary>
	private static readonly Dictionary<string, object> Applied =
		new(StringComparer.Ordinal);

	/// <summary>
	/// What the running config asks of the patched engine.
	/// </summary>
	/// <returns>(bools in <see cref="Bools"/> order, reach clamped to
	/// <see cref="MaxReach"/>)</returns>
	public static (bool[] Switches, int Reach) Wanted(
			IReadOnlyDictionary<string, string?> values) => (
		Bools.Select(entry => Engine_PeldelixConfig.Bool(values, entry.Key, false)).ToArray(),
		Math.Clamp(Engine_PeldelixConfig.Int(values, FrontToBackReachKey, 0), 0, MaxReach));

	/// <summary>
	/// Everything is derived again from values on each call, but only settings whose wanted value
	/// changed are written.
	/// </summary>
	public static void Apply(IReadOnlyDictionary<string, string?> values) {
		(bool[] wanted, int reach) = Wanted(values);
		for (int i = 0; i < wanted.Length; i++) {
			// Only settings that exist in this engine build are touched.
			Set(Bools[i].Setting, wanted[i], wanted[i]);
		}
		// The reach is remembered as an int but written to the engine as a float.
		Set(FrontToBackReachSetting, reach, (float)reach);
		// This runs on every call, whether or not any setting changed.
		AndroidCutoutPrepass.Apply();
	}

	private static void Set(string setting, object wanted, Variant value) {
		// A setting is recorded as applied before the existence check, so a setting this engine
		// build lacks is looked up once per distinct wanted value.
		if (Applied.TryGetValue(setting, out object? previous) && previous.Equals(wanted)) {
			return;
		}
		Applied[setting] = wanted;
		if (ProjectSettings.HasSetting(setting)) {
			ProjectSettings.SetSetting(setting, value);
			GD.Print($"[android] engine {setting} = {value}");
		}
	}
}
