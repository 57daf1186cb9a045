using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Peldelix.Level;

/// <summary>One strike delivered by the driver: direction from the listener, brightness
/// and distance in metres.</summary>
public readonly record struct DynamicLightningStrike(Vector3 Direction, float Strength, float DistanceMetres)
{
	/// <summary>
	/// Sound travels 343 m/s, so 1715 m waits 5 s; close strikes still wait .25 s, and anything
	/// past 2744 m waits 8 s.
	/// </summary>
	public float DelaySeconds => Math.Clamp(DistanceMetres / 343f, .25f, 8f);
}

/// <summary>Plays thunder for the sky driver's lightning strikes after their speed-of-sound
/// delay, through a small pool of spatial voices.</summary>
public partial class Engine_DynamicThunder : Node
{
	/// <summary>
	/// Holds at most four strikes; a fifth drops the oldest.
	/// </summary>
	readonly List<(DynamicLightningStrike Strike, float Delay)> _pending = [];
	readonly List<AudioStreamPlayer3D> _voices = [];
	readonly List<float> _gains = [];
	readonly List<AudioStream> _clips = [];
	Engine_DynamicSkyDriver _driver;
	float _sfx = 1;
	int _played;
	/// <summary>Strikes waiting out their speed-of-sound delay.</summary>
	public int PendingCount => _pending.Count;
	/// <summary>Strikes that actually sounded.</summary>
	public int PlayedCount => _played;
	public override void _Ready()
	{
		foreach (string file in new[] { "thunder-clap.mp3", "thunder-roll.mp3" })
		{
			string path = "res://assets/dynamic_sky/" + file;
			if (ResourceLoader.Exists(path) && GD.Load<AudioStream>(path) is { } clip) _clips.Add(clip);
		}
		// Voices are reused in turn, so a new strike can cut off one still sounding.
		for (int index = 0; index < 4; index++)
		{
			var voice = new AudioStreamPlayer3D { Name = $"Thunder{index}", AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.Disabled, PanningStrength = .55f };
			AddChild(voice);
			// Top level, so the world position set per strike ignores this node's transform.
			voice.TopLevel = true;
			_voices.Add(voice);
			_gains.Add(0);
		}
	}
	public void Bind(Engine_DynamicSkyDriver driver)
	{
		// Changing drivers drops pending strikes and silences voices from the previous one.
		if (ReferenceEquals(_driver, driver)) return;
		if (_driver != null) _driver.LightningStruck -= Queue;
		_driver = driver;
		_pending.Clear();
		foreach (var voice in _voices) voice.Stop();
		if (_driver != null) _driver.LightningStruck += Queue;
	}
	public void Queue(DynamicLightningStrike strike)
	{
		if (_pending.Count == 4) _pending.RemoveAt(0);
		_pending.Add((strike, strike.DelaySeconds));
	}
	public void Advance(float delta, float exposure = 1, float sfxVolume = 1)
	{
		if (!float.IsFinite(delta) || delta <= 0 || Engine.IsEditorHint()) return;
		// A non-finite volume keeps the previous setting.
		_sfx = float.IsFinite(sfxVolume) ? Math.Clamp(sfxVolume, 0, 1) : _sfx;
		for (int index = 0; index < _voices.Count; index++)
		{
			// Strike gain already carries the distance; scale with the shared exposure track.
			if (_gains[index] > 0) _voices[index].VolumeDb = GainDb(_gains[index], exposure);
		}
		// Iterates backwards because due strikes are removed in place.
		for (int index = _pending.Count - 1; index >= 0; index--)
		{
			var (strike, delay) = _pending[index];
			delay -= delta;
			if (delay > 0) { _pending[index] = (strike, delay); continue; }
			_pending.RemoveAt(index);
			// Without clips, a due strike is consumed silently and not counted as played.
			if (_clips.Count == 0 || _voices.Count == 0) continue;
			int lane = _played % _voices.Count;
			var voice = _voices[lane];
			voice.Stream = _clips[_played % _clips.Count];
			voice.PitchScale = .9f + (float)Random.Shared.NextDouble() * .18f;
			// The peal loses body with distance; far strikes are rumbles.
			float gain = Math.Clamp(strike.Strength, .15f, 1) * Mathf.Lerp(.65f, .3f, Math.Clamp(strike.DistanceMetres / 2500, 0, 1));
			// For example, strength 1 at 1250 m gives a gain of .475.
			_gains[lane] = gain;
			voice.VolumeDb = GainDb(gain, exposure);
			var camera = GetViewport().GetCamera3D();
			Vector3 origin = camera?.GlobalPosition ?? Vector3.Zero;
			// Placed at the strike distance from the camera, or from the world origin when there
			// is no camera.
			voice.GlobalPosition = origin + strike.Direction.Normalized() * strike.DistanceMetres;
			voice.Play(_played % _clips.Count == 0 ? .32f : .12f);
			_played++;
		}
	}
	/// <summary>Gain to decibels, scaled by the sfx volume and by exposure, which never
	/// takes the strike below 30 percent.</summary>
	float GainDb(float gain, float exposure) => Mathf.LinearToDb(MathF.Max(1e-5f, gain * _sfx * Mathf.Lerp(.3f, 1, Math.Clamp(exposure, 0, 1))));
	public override void _ExitTree() => Bind(null);
}
