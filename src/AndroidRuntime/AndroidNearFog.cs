using System;
using Godot;
using Peldelix.Core;
using static Godot.GD;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Near fog handling on Android. Where the renderer draws no volumetric fog,
/// the published density depends on android_near_fog.
/// </summary>
public static class AndroidNearFog
{
	public const string Key = "android_near_fog";

	private static int _generation = int.MinValue;
	private static bool _keep = true;
	private static bool? _draws;

	/// <summary>The density to publish on this platform.</summary>
	public static float Published(float density)
	{
		// Off Android, or with no fog, the profile is never read.
		if (!Engine_Platform.IsAndroid || density <= 0)
			return density;
		return Published(density, Keep, RendererDrawsVolumetricFog);
	}

	/// <summary>
	/// A renderer that draws volumetric fog, or a profile that turns the setting off,
	/// gets the density unchanged.
	/// </summary>
	public static float Published(float density, bool keepNearFog, bool rendererDrawsVolumetricFog)
	{
		if (!keepNearFog || rendererDrawsVolumetricFog)
			return density;
		// The density is zeroed only when the setting is on and the renderer draws no volumetric
		// fog.
		return 0;
	}

	// Volumetric fog is part of Forward+ only.
	public static bool DrawsVolumetricFog(string renderingMethod)
		=> renderingMethod == "forward_plus";

	private static bool RendererDrawsVolumetricFog
		=> _draws ??= DrawsVolumetricFog(RenderingServer.GetCurrentRenderingMethod());

	/// <summary>Fails open like every Android toggle: an unreadable profile keeps the fog.</summary>
	private static bool Keep
	{
		get
		{
			// The profile is re-read only when Engine_Switches.Generation changes; the
			// int.MinValue start forces a read on first use.
			if (Engine_Switches.Generation == _generation)
				return _keep;
			try
			{
				_keep = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), Key, true);
			}
			catch (Exception)
			{
				_keep = true;
			}
			_generation = Engine_Switches.Generation;
			return _keep;
		}
	}
}
