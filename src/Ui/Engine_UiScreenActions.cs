using System;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Launcher.Core;
using Peldelix.Mods;

namespace Peldelix.Ui;

/// <summary>
/// What a launcher item's Command does when the cursor steps on it. Format:
/// "setting:toggle:key" (feature switches), "setting:cycle:key:v1,v2,..",
/// "setting:set:key=value", the screen levers ("screen:back",
/// "screen:dismiss", "screen:unlearn", "screen:select") and "box:dismiss".
/// Empty Command = no action.
/// </summary>
public static class Engine_UiScreenActions
{
	/// <summary>
	/// Prefixes end in ':', so the key is everything after the prefix.
	/// </summary>
	public const string SettingToggle = "setting:toggle:";
	public const string SettingSet = "setting:set:";
	public const string SettingCycle = "setting:cycle:";
	public const string ScreenBack = "screen:back";
	public const string ScreenDismiss = "screen:dismiss";
	public const string ScreenUnlearn = "screen:unlearn";
	public const string ScreenSelect = "screen:select";
	public const string BoxDismiss = "box:dismiss";

	/// <summary>
	/// Refreshes a stated row's text from the switch values actually in force.
	/// A command that is neither a toggle nor a cycle keeps its label.
	/// </summary>
	public static void RefreshSettingLabel(Engine_UiExpandableMenu.Item item)
	{
		// Null commands and "setting:set" commands leave the label unchanged.
		string? command = item.Command;
		if (command is null)
		{
			return;
		}

		if (command.StartsWith(SettingToggle, StringComparison.Ordinal))
		{
			string key = command[SettingToggle.Length..];
			item.StatedLabel = SettingLabel(key,
				Engine_Switches.Flag(key, false) ? "true" : "false");
		}
		else if (command.StartsWith(SettingCycle, StringComparison.Ordinal)
				 && SplitCycle(command, out string cycleKey, out string[] values))
		{
			// The stored value is trimmed and lower-cased. When the key is unset, the first listed
			// value is shown.
			item.StatedLabel = SettingLabel(cycleKey,
				Engine_Switches.String(cycleKey, values[0]).Trim().ToLowerInvariant());
		}
	}

	private static string SettingLabel(string key, string stored)
	{
		ModSettingsUi.Row? row = Engine_UiWeatherOptions.Page.RowFor(key);
		if (row is not null)
		{
			return row.Label + ": " + row.Caption(row.IndexOfStored(stored));
		}

		// No options row: the key with its value, booleans as On/Off.
		return key + ": " + (stored == "true" ? "On" : stored == "false" ? "Off" : stored);
	}

	/// <summary>"setting:cycle:key:v1,v2,.." → key + ordered values.</summary>
	private static bool SplitCycle(string command, out string key, out string[] values)
	{
		// "setting:cycle:mode:a,b,,c" gives key "mode" and values [a, b, c]. A missing or leading
		// ':' fails, as does a value list with no entries.
		string rest = command[SettingCycle.Length..];
		int split = rest.IndexOf(':');
		key = split > 0 ? rest[..split] : string.Empty;
		values = split > 0
			? rest[(split + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries)
			: Array.Empty<string>();
		return key.Length > 0 && values.Length > 0;
	}

	/// <summary>
	/// Steps a cycle setting to the value after the one in force (the first
	/// value when the stored one is not listed) and writes it.
	/// </summary>
	private static bool CycleSetting(string command)
	{
		if (!SplitCycle(command, out string key, out string[] values))
		{
			return false;
		}

		// An unlisted stored value gives index -1, so the next value is values[0]. With values a,
		// b, c, a stored "c" wraps to "a". Listed values are compared case-insensitively against the
		// lower-cased stored value.
		string stored = Engine_Switches.String(key, values[0]).Trim().ToLowerInvariant();
		int i = Array.FindIndex(values, v => string.Equals(v, stored, StringComparison.OrdinalIgnoreCase));
		string next = values[(i + 1) % values.Length];
		return WriteSetting(key, next);
	}

	/// <summary>
	/// Flips a boolean switch and writes the config.
	/// </summary>
	private static bool ToggleSetting(string key)
	{
		// Reads the config file directly rather than the cached switches. Surrounding whitespace
		// and quotes are stripped, and only "true" or "1" counts as on. A missing key is written
		// as "true".
		bool current = RuntimeConfig.ReadValues(Engine_AppRoot.ConfigPath).TryGetValue(key, out string? raw)
			&& raw.Trim().Trim('"') is "true" or "1";
		return WriteSetting(key, current ? "false" : "true");
	}

	private static bool WriteSetting(string key, string value)
		=> WriteSettings(new System.Collections.Generic.Dictionary<string, string> { [key] = value });

	/// <summary>
	/// Applies a named packet of settings to the RuntimeConfig file and
	/// invalidates the reader cache.
	/// <paramref name="remove"/> deletes keys outright rather than writing
	/// an off value.
	/// </summary>
	public static bool WriteSettings(System.Collections.Generic.IReadOnlyDictionary<string, string> settings,
		System.Collections.Generic.IEnumerable<string>? remove = null)
	{
		string path = Engine_AppRoot.ConfigPath;
		System.Collections.Generic.SortedDictionary<string, string> values = RuntimeConfig.ReadValues(path);
		foreach (System.Collections.Generic.KeyValuePair<string, string> kv in settings)
		{
			values[kv.Key] = kv.Value;
		}

		// Removals run after the writes, so a key both set and removed ends up removed.
		foreach (string key in remove ?? Array.Empty<string>())
		{
			values.Remove(key);
		}

		// On a failed write the switch cache is left untouched.
		if (!RuntimeConfig.WriteValues(path, values, out string? error))
		{
			GD.Print($"[screen-actions] could not write settings to {path}: {error}");
			return false;
		}

		// The switch reader caches, so invalidate it explicitly.
		Engine_Switches.Invalidate();
		GD.Print($"[screen-actions] settings written to {path}");
		return true;
	}

	/// <summary>
	/// Runs the verb one UiScreen element carries through the command list.
	/// </summary>
	public static bool Run(string action, Engine_UiCommandList list = Engine_UiCommandList.Screen)
	{
		return Engine_UiCommands.Run(action, list);
	}

	public static void RegisterVerbs(Engine_UiCommandSet set)
	{
		set.Register(Engine_UiVerbs.Options, OpenOptions);
		set.Register(Engine_UiVerbs.SettingToggle, ToggleSwitch);
		set.Register(Engine_UiVerbs.SettingCycle, CycleSwitch);
		set.Register(Engine_UiVerbs.SettingSet, SetSwitch);
		set.Register(Engine_UiVerbs.ScreenBack, BackScreen);
		set.Register(Engine_UiVerbs.ScreenDismiss, DismissScreen);
		set.Register(Engine_UiVerbs.ScreenUnlearn, UnlearnScreen);
		set.Register(Engine_UiVerbs.ScreenSelect, SelectScreen);
		set.Register(Engine_UiVerbs.BoxDismiss, DismissBox);
	}

	private static Engine_UiCommandResult OpenOptions(
		string _, Engine_UiCommandContext context)
	{
		// Uses the whole command, not the verb's argument, to find the options page.
		return Engine_UiCommandResult.From(
			Engine_UiHostOptionsPage.Run(context.Command),
			$"'{context.Command}' names no options page");
	}

	private static Engine_UiCommandResult ToggleSwitch(
		string key, Engine_UiCommandContext _)
	{
		// An empty key fails without touching the config.
		return Engine_UiCommandResult.From(
			key.Length > 0 && ToggleSetting(key),
			"the switch was not written");
	}

	private static Engine_UiCommandResult CycleSwitch(
		string _, Engine_UiCommandContext context)
	{
		// The whole command is passed because SplitCycle strips the "setting:cycle:" prefix
		// itself.
		return Engine_UiCommandResult.From(
			CycleSetting(context.Command),
			"names no key and values, or was not written");
	}

	private static Engine_UiCommandResult SetSwitch(
		string assignment, Engine_UiCommandContext _)
	{
		bool performed;
		if (assignment.Length == 0)
		{
			performed = false;
		}
		else
		{
			// Splits at the first '=', so "a=b=c" writes key "a" with value "b=c". An empty value
			// ("k=") is written as is, while "=x" fails.
			int split = assignment.IndexOf('=');
			performed = split > 0
				&& WriteSetting(assignment[..split], assignment[(split + 1)..]);
		}

		return Engine_UiCommandResult.From(
			performed,
			"states no <key>=<value>, or was not written");
	}

	private static Engine_UiCommandResult BackScreen(
		string _, Engine_UiCommandContext _1) => Lever(37);

	private static Engine_UiCommandResult DismissScreen(
		string _, Engine_UiCommandContext _1) => Lever(6);

	private static Engine_UiCommandResult UnlearnScreen(
		string _, Engine_UiCommandContext _1) => Lever(39);

	private static Engine_UiCommandResult SelectScreen(
		string _, Engine_UiCommandContext _1) => Lever(36);

	private static Engine_UiCommandResult DismissBox(
		string _, Engine_UiCommandContext _1)
	{
		Engine_UiSource.Current.DisplayBoxAction(Engine_UiSource.BoxAction.Dismiss);
		return Engine_UiCommandResult.Done;
	}

	/// <summary>
	/// Always reports Done, whatever the host does with the code.
	/// </summary>
	private static Engine_UiCommandResult Lever(uint code)
	{
		HostBridge.ScreenAction(code);
		return Engine_UiCommandResult.Done;
	}

	public static bool OwnsRevealedInput(uint screenId)
	{
		// An unknown screen id owns no revealed input.
		return Engine_UiTemplates.Screen(screenId)?.OwnsRevealedInput ?? false;
	}

	public static void RunRevealed(uint screenId, bool accept, bool back)
	{
		if (Engine_UiTemplates.Screen(screenId) is not { } screen)
		{
			return;
		}

		// Accept takes priority when both are set; empty commands are skipped.
		if (accept && screen.RevealedAccept.Length > 0)
		{
			Run(screen.RevealedAccept, Engine_UiCommandList.Revealed);
		}
		else if (back && screen.RevealedBack.Length > 0)
		{
			Run(screen.RevealedBack, Engine_UiCommandList.Revealed);
		}
	}
}
