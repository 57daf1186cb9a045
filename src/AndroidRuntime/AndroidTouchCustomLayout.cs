/*
 * Keeps per-screen touch control adjustments, turns them into moved and resized control bounds,
 * and stores them as JSON. Load must run first: it sets the file path, reads the stored layouts
 * and converts the older single-layout form into the per-screen form. Move, Resize, the reset
 * methods and the preset methods all edit the shared _file. Each edit then goes through Changed,
 * which raises Version and rewrites the whole file. Apply reads the same state each time it builds
 * a screen's controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Peldelix.AndroidRuntime;

/// One control's adjustment: Dx/Dy move it by fractions of the screen's width and height, Size scales its footprint.
public sealed record TouchAdjust(float Dx, float Dy, float Size);

/// Each screen's layout, as the player shaped it, keyed by the screen it was drawn on.
public static class AndroidTouchCustomLayout
{
	public const string FileName = "android-touch-layouts.json";

	public static int Version { get; private set; }

	/// <summary>
	/// Holds all state; Load replaces it, and LoadPreset replaces its Screens.
	/// </summary>
	private static LayoutsFile _file = new();
	/// <summary>
	/// Stays empty until Load, so earlier edits are kept in memory only.
	/// </summary>
	private static string _path = "";

	/// The screen's layout; empty when it has none.
	public static IReadOnlyDictionary<string, TouchAdjust> Current(TouchContext screen)
		=> _file.Screens.TryGetValue(screen.ToString(), out var adjusts)
			? adjusts
			: new Dictionary<string, TouchAdjust>();

	/// <summary>
	/// Lists only player-saved names, sorted case-insensitively; Default is never stored here.
	/// </summary>
	public static IEnumerable<string> Presets
		=> _file.Saved.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Gives a readable label for each screen; any screen not listed falls back to its enum name.
	/// </summary>
	public static string ScreenName(TouchContext screen) => screen switch
	{
		TouchContext.World => "In the world",
		TouchContext.Menu => "Menus",
		TouchContext.Wheel => "Held wheel",
		TouchContext.PubGame => "Pub games",
		TouchContext.Photo => "Photo mode",
		TouchContext.Mirror => "The mirror",
		TouchContext.Decorate => "Decorating",
		TouchContext.ModScreen => "Mod screens",
		_ => screen.ToString()
	};

	/// Moveable and resizable: not sticks, look areas, controls over the HUD, spell controls or the mod area.
	public static bool Editable(TouchControl control) => !(
		control.Kind is TouchControlKind.Stick or TouchControlKind.Look
		|| control.OverHud || control.Id.StartsWith("Spell:", StringComparison.Ordinal)
		|| control.Id == "SpellsClose" || AndroidTouchModControls.IsArea(control));

	/// The screen's controls, each moved and sized by what the player set for it on that screen.
	public static IReadOnlyList<TouchControl> Apply(IReadOnlyList<TouchControl> controls, Vector2 size, TouchContext screen)
	{
		var adjusts = Current(screen);
		// Set deletes empty screens, so a screen with no adjustments returns the caller's list
		// unchanged.
		if (adjusts.Count == 0)
			return controls;
		var result = new List<TouchControl>(controls.Count);
		foreach (var control in controls)
			result.Add(Editable(control) && adjusts.TryGetValue(control.Id, out var adjust)
				? control with { Bounds = Adjusted(control.Bounds, adjust, size) }
				: control);
		return result;
	}

	/// A footprint, sized and moved, kept inside the screen.
	public static Rect2 Adjusted(Rect2 bounds, TouchAdjust adjust, Vector2 size)
	{
		// Example on a 1000x500 screen: bounds at (100,100) sized 200x100 with Dx 0.1 and Size 1.5
		// gives a 300x150 extent. The center moves from (200,150) to (300,150), and the result is
		// a rect at (150,75).
		var extent = bounds.Size * adjust.Size;
		var center = bounds.GetCenter() + new Vector2(adjust.Dx * size.X, adjust.Dy * size.Y);
		// Each axis is clamped to [half extent, screen minus half extent]. When the extent is
		// wider than the screen, Max makes both limits equal, so the left or top edge sits at 0.
		center = new Vector2(
			Mathf.Clamp(center.X, extent.X * 0.5f, Mathf.Max(extent.X * 0.5f, size.X - extent.X * 0.5f)),
			Mathf.Clamp(center.Y, extent.Y * 0.5f, Mathf.Max(extent.Y * 0.5f, size.Y - extent.Y * 0.5f)));
		return new Rect2(center - extent * 0.5f, extent);
	}

	public static TouchAdjust Of(TouchContext screen, string id)
		=> Current(screen).TryGetValue(id, out var adjust) ? adjust : new TouchAdjust(0, 0, 1);

	public static void Move(TouchContext screen, string id, Vector2 delta, Vector2 size)
	{
		// Guards the division below; a zero-sized screen ignores the drag.
		if (size.X <= 0 || size.Y <= 0)
			return;
		var adjust = Of(screen, id);
		// Turns pixel deltas into screen fractions, so a 50-pixel drag on a 1000-wide screen adds
		// 0.05 to Dx.
		Set(screen, id, adjust with { Dx = adjust.Dx + delta.X / size.X, Dy = adjust.Dy + delta.Y / size.Y });
	}

	public const float MinSize = 0.5f;
	public const float MaxSize = 2f;
	public const float SizeStep = 0.1f;

	public static void Resize(TouchContext screen, string id, int steps)
	{
		var adjust = Of(screen, id);
		// Rounds to two places so stepping back lands exactly on 1, which lets Set treat it as the
		// default and drop it.
		var size = MathF.Round(Math.Clamp(adjust.Size + steps * SizeStep, MinSize, MaxSize), 2);
		Set(screen, id, adjust with { Size = size });
	}

	public static void ResetControl(TouchContext screen, string id)
	{
		if (_file.Screens.TryGetValue(screen.ToString(), out var adjusts) && adjusts.Remove(id))
			Changed();
	}

	public static void ResetScreen(TouchContext screen)
	{
		if (_file.Screens.Remove(screen.ToString()))
			Changed();
	}

	public const string DefaultName = "Default";

	public static void SavePreset(string name)
	{
		// Empty names and any casing of Default are refused, because LoadPreset uses Default to
		// clear all screens.
		name = name.Trim();
		if (name.Length == 0 || name.Equals(DefaultName, StringComparison.OrdinalIgnoreCase))
			return;
		// A deep copy of each screen's dictionary keeps later edits from changing the saved
		// preset.
		_file.Saved[name] = Copy(_file.Screens);
		Changed();
	}

	public static void LoadPreset(string name)
	{
		if (name.Equals(DefaultName, StringComparison.OrdinalIgnoreCase))
		{
			_file.Screens.Clear();
			Changed();
		}
		else if (_file.Saved.TryGetValue(name, out var screens))
		{
			// Copies again, so editing the loaded layout leaves the preset as it was; unknown
			// names do nothing.
			_file.Screens = Copy(screens);
			Changed();
		}
	}

	public static void DeletePreset(string name)
	{
		if (_file.Saved.Remove(name))
			Changed();
	}

	public static void Load(string path)
	{
		_path = path;
		// Any read or parse failure is logged, and loading goes on with an empty layout.
		_file = new LayoutsFile();
		try
		{
			if (File.Exists(path))
				_file = JsonSerializer.Deserialize<LayoutsFile>(File.ReadAllText(path), AndroidJsonContext.Default.LayoutsFile) ?? new();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			GD.PrintErr($"[android] touch layouts: {ex.Message}");
		}
		var world = TouchContext.World.ToString();
		// The old single layout becomes the World screen, unless a World layout already exists.
		if (_file.Current.Count > 0 && !_file.Screens.ContainsKey(world))
			_file.Screens[world] = _file.Current;
		foreach (var (name, screen) in _file.Presets)
			_file.Saved.TryAdd(name, new() { [world] = screen });
		// Clearing the old fields means the next write stores only the per-screen form; Load
		// itself writes nothing.
		_file.Current = new();
		_file.Presets = new();
		Version++;
	}

	private static void Set(TouchContext screen, string id, TouchAdjust adjust)
	{
		var name = screen.ToString();
		if (!_file.Screens.TryGetValue(name, out var adjusts))
			_file.Screens[name] = adjusts = new();
		// Default adjustments are removed, not stored, so the file holds only real changes.
		if (adjust is { Dx: 0, Dy: 0, Size: 1 })
			adjusts.Remove(id);
		else
			adjusts[id] = adjust;
		if (adjusts.Count == 0)
			_file.Screens.Remove(name);
		Changed();
	}

	private static Dictionary<string, Dictionary<string, TouchAdjust>> Copy(Dictionary<string, Dictionary<string, TouchAdjust>> screens)
		=> screens.ToDictionary(pair => pair.Key, pair => new Dictionary<string, TouchAdjust>(pair.Value));

	private static void Changed()
	{
		// Version rises before the write, so it also rises when the write fails or when no path is
		// set.
		Version++;
		if (_path.Length == 0)
			return;
		try
		{
			File.WriteAllText(_path, JsonSerializer.Serialize(_file, AndroidJsonContext.Default.LayoutsFile));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			GD.PrintErr($"[android] touch layouts: {ex.Message}");
		}
	}

	/// The stored layouts; Current and Presets hold the older single-layout form, moved to the world screen on load.
	public sealed class LayoutsFile
	{
		public Dictionary<string, TouchAdjust> Current { get; set; } = new();
		public Dictionary<string, Dictionary<string, TouchAdjust>> Presets { get; set; } = new();
		/// Every screen's layout, by screen name.
		public Dictionary<string, Dictionary<string, TouchAdjust>> Screens { get; set; } = new();
		/// Named copies of a whole set of screens.
		public Dictionary<string, Dictionary<string, Dictionary<string, TouchAdjust>>> Saved { get; set; } = new();
	}
}
