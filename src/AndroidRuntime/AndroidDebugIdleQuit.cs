// Purpose: The Android debug-channel idle quit. android_debug_idle_quit_minutes (peldelix.ini) ends the game after that many minutes without a debug-channel request.
// Connects to: Heard, called on every debug-channel request, and Tick, called periodically.

using System;
using Godot;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime;

public static class AndroidDebugIdleQuit
{
	public const string Key = "android_debug_idle_quit_minutes";

	/// <summary>
	/// -1 means no request has been heard yet, so Due stays false until Heard runs once.
	/// </summary>
	private static long _lastHeardMs = -1;

	// The Key value, read once on the first Tick.
	private static double? _minutes;

	public static void Heard()
	{
		_lastHeardMs = (long)Time.GetTicksMsec();
	}

	public static void Tick()
	{
		// Read once and cached for the process. A missing or negative value becomes 0, which
		// disables the quit.
		var minutes = _minutes ??= ReadMinutes();
		var now = (long)Time.GetTicksMsec();
		if (!Due(minutes, _lastHeardMs, now)) return;
		GD.Print($"[android] no debug-channel request for {minutes:0.#} min ({Key}): ending the game");
		OS.Kill(OS.GetProcessId());
	}

	// Due once the full idle time has passed since the last request; never before the first request or when off.
	public static bool Due(double minutes, long lastHeardMs, long nowMs)
	{
		// For example, 2.5 minutes is due 150000 ms after the last request.
		return minutes > 0 && lastHeardMs >= 0 && nowMs - lastHeardMs >= minutes * 60000.0;
	}

	private static double ReadMinutes()
	{
		try { return Math.Max(0, Engine_PeldelixConfig.Int(Engine_PeldelixConfig.Read(out _), Key, 0)); }
		catch (Exception) { return 0; }
	}
}
