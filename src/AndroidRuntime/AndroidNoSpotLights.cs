using System;
using Godot;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Optionally keeps spotlights out of the Android build; omni lights are kept.
/// android_no_spot_lights turns it on, and it is off by default.
/// </summary>
public static class AndroidNoSpotLights
{
	public const string Key = "android_no_spot_lights";

	private static bool? _on;

	/// <summary>
	/// Read once on first access; later profile changes are not picked up.
	/// </summary>
	public static bool Active => _on ??= Engine_Platform.IsAndroid && Read();

	/// <summary>Omni lights are always shown, spotlights only when they are not turned off.</summary>
	public static bool Shown(bool omni, bool noSpots) => omni || !noSpots;

	private static bool Read()
	{
		// An unreadable profile leaves spotlights on.
		try { return Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), Key, false); }
		catch (Exception) { return false; }
	}
}
