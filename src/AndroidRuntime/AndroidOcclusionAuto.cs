using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;
using static Godot.GD;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Distance-gated occlusion culling. With `occlusion_culling = auto` on Android, culling
/// turns on once the camera is within `occlusion_auto_metres` of a placed occluder and
/// back off once it is OffFactor times that distance away. `on` keeps culling on.
/// The ray count and BVH build quality are read from peldelix.cfg as well.
/// </summary>
public static class AndroidOcclusionAuto
{
	public enum Mode { Off, On, Auto }
	public const string Key = "occlusion_culling";
	public const string MetresKey = "occlusion_auto_metres";
	/// <summary>Occlusion rays per thread.</summary>
	public const string RaysKey = "occlusion_rays_per_thread";
	/// <summary>BVH build quality: 0 low, 1 medium, 2 high.</summary>
	public const string BuildQualityKey = "occlusion_bvh_quality";
	public const float DefaultMetres = 50f;
	public const int DefaultRays = 512;
	public const int DefaultBuildQuality = 2;
	/// <summary>Culling turns back off once the camera is this times the turn-on distance away.</summary>
	public const float OffFactor = 1.5f;
	const double CheckSeconds = 0.25;
	static Viewport? _viewport;
	static bool _active;
	static bool _tuned;
	static long _lastCheck;

	// true, 1, on and auto are recognised; anything else is off.
	public static Mode Parse(string? value) =>
		(value ?? string.Empty).Trim().Trim('"').ToLowerInvariant() switch
		{
			"true" or "1" or "on" => Mode.On,
			"auto" => Mode.Auto,
			_ => Mode.Off,
		};

	// Android reads on/off/auto; other platforms read a plain boolean.
	public static Mode ModeFor(IReadOnlyDictionary<string, string> values, bool android)
		=> android
			? Parse(values.TryGetValue(Key, out var value) ? value : null)
			: Engine_PeldelixConfig.Bool(values, Key, false) ? Mode.On : Mode.Off;

	// Turn-on is <= metres, turn-off is > metres x OffFactor; between the two the
	// current state holds, which is the hysteresis band.
	public static bool Decide(bool active, float nearestMetres, float onMetres)
		=> active ? nearestMetres <= onMetres * OffFactor : nearestMetres <= onMetres;

	public static float Distance(Aabb box, Vector3 point)
		=> point.Clamp(box.Position, box.End).DistanceTo(point);

	public static float Metres(IReadOnlyDictionary<string, string> values)
		=> float.TryParse(Engine_PeldelixConfig.String(values, MetresKey, string.Empty),
			NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && float.IsFinite(value)
			? Math.Clamp(value, 5, 500)
			: DefaultMetres;

	/// <summary>At least 32.</summary>
	public static int Rays(IReadOnlyDictionary<string, string> values)
		=> Math.Max(32, Int(values, RaysKey, DefaultRays));

	public static int BuildQuality(IReadOnlyDictionary<string, string> values)
		=> Math.Clamp(Int(values, BuildQualityKey, DefaultBuildQuality), 0, 2);

	private static int Int(IReadOnlyDictionary<string, string> values, string key, int fallback)
		=> int.TryParse(Engine_PeldelixConfig.String(values, key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
			? value : fallback;

	private sealed record Settings(Mode Mode, float Metres, int Rays, int BuildQuality);

	/// <summary>One profile snapshot, read once.</summary>
	public static Mode Current => Read.Value.Mode;

	public static bool Builds => Current != Mode.Off;
	public static bool Auto => Current == Mode.Auto;

	// Placed occluder instances with their world bounds, one per placement.
	static readonly List<(GeometryInstance3D Owner, Aabb[] Bounds)> Placed = new();

	/// <summary>
	/// Records a placed occluder's world bounds for the auto mode. Placements are
	/// per-instance transforms, absent for ordinary mesh instances.
	/// </summary>
	public static void Track(GeometryInstance3D owner, Mesh mesh, IReadOnlyList<Transform3D>? placements)
	{
		// Tuning runs before the Auto check, so the On mode gets the configured rays and quality
		// too.
		Tune();
		if (!Auto)
			return;
		_viewport = owner.GetViewport();
		var bounds = mesh.GetAabb();
		var placed = owner.GlobalTransform;
		// Without placements, one box with the identity placement is stored.
		var count = placements?.Count ?? 1;
		var boxes = new Aabb[count];
		for (var i = 0; i < count; i++)
			boxes[i] = placed * ((placements?[i] ?? Transform3D.Identity) * bounds);
		Placed.Add((owner, boxes));
	}

	/// <summary>Once, before the first occluder is placed: applies the configured ray count and BVH quality.</summary>
	private static void Tune()
	{
		if (_tuned)
			return;
		_tuned = true;
		var settings = Read.Value;
		// Only values that differ from the defaults are sent to the RenderingServer.
		if (settings.Rays != DefaultRays)
			RenderingServer.ViewportSetOcclusionRaysPerThread(settings.Rays);
		if (settings.BuildQuality != DefaultBuildQuality)
			RenderingServer.ViewportSetOcclusionCullingBuildQuality((RenderingServer.ViewportOcclusionCullingBuildQuality)settings.BuildQuality);
		Print($"[occlusion] {Key} = {settings.Mode.ToString().ToLowerInvariant()}, auto within {settings.Metres:0} m, {settings.Rays} rays per thread, BVH quality {settings.BuildQuality}");
	}

	/// <summary>
	/// Every CheckSeconds, turns culling on or off by the camera's distance to the
	/// nearest placed occluder.
	/// </summary>
	public static void Tick()
	{
		if (!Auto || _viewport is null)
			return;
		var now = Stopwatch.GetTimestamp();
		// Checks run at most four times a second; the initial zero timestamp lets the first call
		// through.
		if (Stopwatch.GetElapsedTime(_lastCheck, now).TotalSeconds < CheckSeconds)
			return;
		_lastCheck = now;
		if (!GodotObject.IsInstanceValid(_viewport))
		{
			_viewport = null;
			return;
		}
		var camera = _viewport.GetCamera3D();
		if (camera is null)
			return;
		var point = camera.GlobalPosition;
		var nearest = float.PositiveInfinity;
		// Iterating backwards lets RemoveAt drop freed or detached occluders without skipping
		// entries.
		for (var i = Placed.Count - 1; i >= 0; i--)
		{
			var (owner, boxes) = Placed[i];
			if (!GodotObject.IsInstanceValid(owner) || !owner.IsInsideTree())
			{
				Placed.RemoveAt(i);
				continue;
			}
			foreach (var box in boxes)
				nearest = MathF.Min(nearest, Distance(box, point));
		}
		// With no occluders left, nearest stays infinite and culling stays off or turns off.
		var on = Decide(_active, nearest, Read.Value.Metres);
		if (on != _active)
		{
			_active = on;
			_viewport.UseOcclusionCulling = on;
			Print("[occlusion] auto " + (on ? "on" : "off") + ", nearest occluder " + (float.IsFinite(nearest) ? $"{nearest:0} m" : "none"));
		}
	}

	/// <summary>Scene teardown: drops the placed occluders so none carries over into the next world.</summary>
	public static void Clear()
	{
		Placed.Clear();
	}

	/// <summary>
	/// Read once per process; an unreadable profile gives Off with default settings.
	/// </summary>
	private static readonly Lazy<Settings> Read = new(() =>
	{
		try
		{
			var values = Engine_PeldelixConfig.Read(out _);
			return new Settings(ModeFor(values, Engine_Platform.IsAndroid), Metres(values),
				Rays(values), BuildQuality(values));
		}
		catch (Exception)
		{
			return new Settings(Mode.Off, DefaultMetres,
				DefaultRays, DefaultBuildQuality);
		}
	});
}
