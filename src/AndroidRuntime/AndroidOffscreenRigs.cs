using System;
using Peldelix.Core;
using Peldelix.Game;
using static Godot.GD;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// android_offscreen_rig_walks = N, default 1, at most MaxWalks. Values below 2 or
/// not finite mean 1. The value goes to GameEntities.OffscreenRigWalks and is
/// re-read whenever the setting changes.
/// </summary>
public static class AndroidOffscreenRigs
{
	public const string Key = "android_offscreen_rig_walks";

	public const int MaxWalks = 8;

	private static bool _hooked;

	public static int Walks(double value)
		=> double.IsFinite(value) && value >= 2 ? (int)Math.Min(MaxWalks, Math.Floor(value)) : 1;

	public static void Apply()
	{
		var value = 1.0;
		try
		{
			value = Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), Key, 1f);
		}
		catch (Exception)
		{
			value = 1;
		}
		GameEntities.OffscreenRigWalks = Walks(value);
		// The change handler is attached only once, so re-applying from inside it adds no second
		// handler.
		if (_hooked)
			return;
		_hooked = true;
		// Re-apply whenever the setting changes.
		Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
		{
			// The key is matched regardless of case.
			if (string.Equals(name, Key, StringComparison.OrdinalIgnoreCase))
				Apply();
		};
	}
}
