using System;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Android's cursor outline, toggled by the config key.
/// </summary>
public static class AndroidTargetingHighlight
{
	public const string Key = "android_targeting_highlight";

	private static bool? _enabled;
	/// <summary>
	/// Makes sure the change handler is added only once, even when the value is re-read after being
	/// cleared.
	/// </summary>
	private static bool _hooked;

	/// <summary>Read once from config, on by default; the change hook clears the cached value.</summary>
	public static bool Enabled
	{
		get
		{
			if (_enabled is { } cached)
			{
				return cached;
			}

			bool enabled;
			try
			{
				enabled = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), Key, true);
			}
			catch (Exception)
			{
				enabled = true;
			}

			if (!_hooked)
			{
				_hooked = true;
				Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
				{
					if (name.Equals(Key, StringComparison.OrdinalIgnoreCase))
					{
						// Clearing the cache makes the next get re-read the config.
						_enabled = null;
					}
				};
			}

			_enabled = enabled;
			return enabled;
		}
	}

	/// <summary>
	/// Key "android_highlight_depth_test": whether the outline tests against the scene depth.
	/// Off by default; read once, and the change hook clears the cached value.
	/// </summary>
	public static bool DepthTest
	{
		get
		{
			if (_depthTest is { } cached)
			{
				return cached;
			}

			bool enabled;
			try
			{
				enabled = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), DepthTestKey, false);
			}
			catch (Exception)
			{
				// A failed read counts as off, cached like a real value.
				enabled = false;
			}

			// Makes sure this handler is added only once, separately from the one for Enabled.
			if (!_depthTestHooked)
			{
				_depthTestHooked = true;
				Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
				{
					if (name.Equals(DepthTestKey, StringComparison.OrdinalIgnoreCase))
					{
						_depthTest = null;
					}
				};
			}

			_depthTest = enabled;
			return enabled;
		}
	}

	public const string DepthTestKey = "android_highlight_depth_test";

	private static bool? _depthTest;
	private static bool _depthTestHooked;

	/// <summary>Whether the outline composites: only when enabled and the post chain doesn't composite it.</summary>
	public static bool Composites(bool enabled, bool postChainComposites) => enabled && !postChainComposites;

	/// <summary>
	/// Clamps a depth to just inside the near and far planes.
	/// </summary>
	public static float QuadDistance(float test, float near, float far)
	{
		// Example: with near 0.05 and far 100, the result lies in 0.05005..99.9.
		float lo = near * 1.001f;
		// Max keeps hi at or above lo, because Math.Clamp throws when min exceeds max, as it does
		// when near and far nearly meet.
		float hi = MathF.Max(lo, far * 0.999f);
		return Math.Clamp(test, lo, hi);
	}
}
