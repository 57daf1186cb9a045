using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Host;
using FileAccess = Godot.FileAccess;

namespace Peldelix.Mods;

// The mod-settings capability. Each enabled mod's settings.json is an object
// of numeric settings, optionally grouped one level deep:
// { "jumpHeight": 4.5, "debug": { "verbose": true } }.
// Lua reads them through PeldelixSettings["key"].
public static class ModSettings {
	// Shipped with each mod; read-only, a later mod may override an earlier one.
	public const string ModSettingsPath = "settings.json";

	// The player's own layer: what Open Mod Settings persists into. It lives
	// in the user:// data directory.
	public const string PlayerSettingsPath = "user://mod_settings.json";

	// The fold, loaded once: author defaults under the player's values. 'values'
	// is what is in force; 'defaults' is what was shipped, so a reset can offer
	// the way back. Null until the first read.
	private static Dictionary<string, float> _values;
	private static Dictionary<string, float> _defaults;
	private static Dictionary<string, float> _player;

	// Pushed once, after the guest is up: its set_mod_setting needs the VM.
	private static bool _pushed;

	// From both layers.
	public static IReadOnlyDictionary<string, float> All => _values ??= Load();

	public static IReadOnlyDictionary<string, float> Defaults {
		get {
			// Reading All runs Load, which fills _defaults and _owners.
			_ = All;
			return _defaults;
		}
	}

	public static IReadOnlyDictionary<string, float> Player => _player ??= LoadPlayer();

	// Which mod shipped each author default, for the panel to offer a way back
	// to it. Keys the player invented have no owner, and none to return to.
	public static IReadOnlyDictionary<string, string> Owners {
		get {
			_ = All;
			return _owners;
		}
	}

	// Drop the folded layers so the next read folds the mods' settings.json
	// files again, and let the values be pushed once more.
	public static void Reload() {
		// The player layer and runtime overrides are kept. Only the author fold is rebuilt.
		_values = null;
		_defaults = null;
		_pushed = false;
	}

	// Change a setting in the fold and on disk, for the player's hand.
	public static void Persist(string key, float value) {
		_ = Player; // make sure the player layer is loaded before editing it
		// Set runs before the layers take the value, so it still sees the old one and tells
		// listeners of the change.
		Set(key, value);
		_player[key] = value;
		// If the fold is not loaded yet, the next Load picks this value up from the player layer.
		if (_values != null) {
			_values[key] = value;
		}

		SavePlayer();
	}

	public static bool TryGet(string key, out float value) {
		// Runtime overrides are checked first, so a value from Set shadows both the author and
		// player layers.
		return _overrides.TryGetValue(key, out value) || All.TryGetValue(key, out value);
	}

	// Every setting and its value in force: the declared ones, then what mods
	// set for keys that declare none.
	public static IEnumerable<(string Key, float Value)> InForce {
		get {
			foreach (var (key, value) in All) {
				yield return (key, _overrides.TryGetValue(key, out var v) ? v : value);
			}

			foreach (var (key, value) in _overrides) {
				if (!All.ContainsKey(key)) {
					yield return (key, value);
				}
			}
		}
	}

	// Runtime push, for mods that recalibrate mid-run. It overwrites
	// PeldelixSettings[key], so every mod sees it; restart-free by design.
	// Listeners are only told when the value actually differs.
	public static void Set(string key, float value) {
		// Computed before the override is written, so TryGet still sees the previous value. A key
		// with no value yet always counts as changed.
		bool changed = !TryGet(key, out var old) || old != value;
		_overrides[key] = value;
		if (changed) {
			ModGodot.Host?.RaiseSettingChanged(key, value);
		}

		HostBridge.SetModSetting(key, value);

		// Mirror it into the guest where the mods' Lua reads it.
		var code = LuaAssignment(key, value);
		if (code.Length > 0) {
			HostBridge.PostModCommand("run_lua " + code);

			// Outside a game, the frontend's Lua gets the same line.
			if (!HostBridge.IsInGame) {
				HostBridge.PostModCommand("frontend_lua " + code);
			}
		}
	}

	// The Lua line that mirrors a value into the guest: through
	// Peldelix._setting_changed when the guest has it, otherwise straight into
	// PeldelixSettings. Empty when the key is empty or carries a line break or
	// NUL, which no Lua string literal can hold.
	public static string LuaAssignment(string key, float value) {
		if (string.IsNullOrEmpty(key) || key.IndexOfAny(['\n', '\r', '\0']) >= 0) {
			return string.Empty;
		}

		// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
		// not doubled again: a"b becomes a\"b.
		string k = key.Replace("\\", "\\\\").Replace("\"", "\\\"");

		// 'R' is the round-trip format, so the value survives the trip
		// unrounded; non-finite values become 0.
		string v = float.IsFinite(value) ? value.ToString("R", CultureInfo.InvariantCulture) : "0";

		return "if Peldelix and Peldelix._setting_changed then Peldelix._setting_changed(\"" + k + "\", " + v +
			") elseif PeldelixSettings then PeldelixSettings[\"" + k + "\"] = " + v + " end";
	}


	// Push the effective values into the guest once it is up; dropping the
	// latch when it tears down lets a re-enable push again.
	public static void Pump(bool guestUp) {
		if (!guestUp) {
			// A guest that is down resets the latch, so the next time it comes up everything is
			// pushed again.
			_pushed = false;
			return;
		}

		if (_pushed) {
			return;
		}

		foreach (var (key, value) in All) {
			HostBridge.SetModSetting(key, _overrides.TryGetValue(key, out var v) ? v : value);
		}

		foreach (var (key, value) in _overrides) {
			if (!All.ContainsKey(key)) {
				HostBridge.SetModSetting(key, value);
			}
		}

		// The latch is set only after every value has gone out.
		_pushed = true;

		if (All.Count > 0) {
			GD.Print($"[mod-settings] {All.Count} setting(s) pushed");
		}
	}

	// Author defaults first, the player's values over them: an author's
	// {"jumpHeight": 5.0} is the default, and the same key in the player's
	// file wins.
	private static Dictionary<string, float> Load() {
		// Keys are ordinal, so "Jump" and "jump" are separate settings.
		var values = new Dictionary<string, float>(StringComparer.Ordinal);

		// Mods are folded in the order they are listed: a later mod overwrites
		// a key an earlier one also wrote.
		_owners.Clear();
		foreach (var (mod, entry) in ModEntries.ReadEnabledText(ModSettingsPath)) {
			Fold(values, mod, entry, true);
		}

		// The snapshot is taken before the player layer goes on, so it holds author values only.
		_defaults = new Dictionary<string, float>(values, StringComparer.Ordinal);

		// Player keys that no mod declares still enter the fold, without an owner.
		foreach (var (key, value) in Player) {
			values[key] = value;
		}

		return values;
	}

	// The player's own layer. The file is theirs to write, and Open Mod
	// Settings is the way they write it.
	private static Dictionary<string, float> LoadPlayer() {
		var values = new Dictionary<string, float>(StringComparer.Ordinal);

		// A missing or unopenable file gives an empty player layer, with no warning.
		if (!FileAccess.FileExists(PlayerSettingsPath)) {
			return values;
		}

		using var f = FileAccess.Open(PlayerSettingsPath, FileAccess.ModeFlags.Read);

		if (f == null) {
			return values;
		}

		var parsed = Json.ParseString(f.GetAsText());
		if (parsed.VariantType != Variant.Type.Dictionary) {
			GD.PushWarning($"[mod-settings] {PlayerSettingsPath} is not a JSON object; ignored");
			return values;
		}

		foreach (var entry in parsed.AsGodotDictionary()) {
			// Nothing is flattened here, so a nested object in the player's file is warned about
			// and skipped.
			Take(values, "player", entry.Key.AsString(), entry.Value, owned: false);
		}

		return values;
	}

	// The player's file, one top-level setting per key, nothing grouped: what
	// they chose, keyed by the name a mod reads it under.
	private static void SavePlayer() {
		var settings = new Godot.Collections.Dictionary();

		foreach (var (key, value) in Player) {
			settings[key] = value;
		}

		using var f = FileAccess.Open(PlayerSettingsPath, FileAccess.ModeFlags.Write);
		if (f == null) {
			GD.PushWarning($"[mod-settings] cannot write '{PlayerSettingsPath}': {FileAccess.GetOpenError()}");
			return;
		}

		f.StoreString(Json.Stringify(settings, "\t"));

		// Keep 'settings' alive until its text has been stored.
		GC.KeepAlive(settings);
	}

	// The fold of a settings.json document, values only, without recording
	// which mod owns each key.
	public static Dictionary<string, float> Parse(string mod, string text) {
		var values = new Dictionary<string, float>(StringComparer.Ordinal);
		Fold(values, mod, text, false);
		return values;
	}

	private static readonly Dictionary<string, float> _overrides = new(StringComparer.Ordinal);
	private static readonly Dictionary<string, string> _owners = new(StringComparer.Ordinal);

	// One mod's author layer, over 'values'. Keys may nest one level deep:
	// {"debug": {"verbose": true}} reads as "debug.verbose".
	private static void Fold(Dictionary<string, float> values, string mod, string text, bool owned) {
		var parsed = Json.ParseString(text);
		if (parsed.VariantType != Variant.Type.Dictionary) {
			GD.PushWarning($"[mod-settings] {mod}:{ModSettingsPath} is not a JSON object; ignored");
			return;
		}

		foreach (var entry in parsed.AsGodotDictionary()) {
			var key = entry.Key.AsString();

			if (entry.Value.VariantType == Variant.Type.Dictionary) {
				foreach (var inner in entry.Value.AsGodotDictionary()) {
					// Only one level is flattened. A deeper object reaches Take as a dictionary
					// and is warned about and dropped.
					Take(values, mod, key + "." + inner.Key.AsString(), inner.Value, owned);
				}
			} else {
				Take(values, mod, key, entry.Value, owned);
			}
		}
	}

	private static void Take(
		Dictionary<string, float> values, string mod, string key, Variant value, bool owned = true
	) {
		switch (value.VariantType) {
			case Variant.Type.Bool:
				values[key] = value.AsBool() ? 1f : 0f;
				break;
			case Variant.Type.Int:
			case Variant.Type.Float:
				// Ints go through double and are then narrowed to float, so large values lose
				// precision: 16777217 becomes 16777216.
				values[key] = (float)value.AsDouble();
				break;
			// Only invariant-culture numbers are accepted: "4.5" parses, "4,5" does not.
			case Variant.Type.String when float.TryParse(
				value.AsString(),
				NumberStyles.Float,
				CultureInfo.InvariantCulture,
				out var parsed
			):
				values[key] = parsed;
				break;
			default:
				GD.PushWarning($"[mod-settings] {mod}: '{key}' is not a number; ignored");
				// Returning here skips the owner record, so an unusable value leaves the earlier
				// mod's value and owner in place.
				return;
		}

		// A later mod that writes the same key takes over both the value and the ownership.
		if (owned) {
			_owners[key] = mod;
		}
	}
}
