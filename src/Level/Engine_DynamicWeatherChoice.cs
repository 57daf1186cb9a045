using System;
using Godot;

namespace Peldelix.Level;

/// <summary>Decides which weather the driver runs each frame from the level's weather rule
/// and the weather switch. Locally it rolls, drifts or keeps the level's own theme;
/// remotely the host's decision arrives as a level statement.</summary>
public static class Engine_DynamicWeatherChoice
{
	public const string ThemeToken = "theme";
	public const string InteriorToken = "interior";

	static readonly Random Dice = new();
	static float _untilDrift = -1;
	static string _token = ThemeToken;
	static string _stated;
	static string _statedLevel = string.Empty;
	static bool _statedHere;
	public static DynamicWeatherRule Rule { get; private set; } = DynamicWeatherRule.Random;
	/// <summary>Rolled weather for the current level; null before the first roll.</summary>
	public static DynamicWeatherPreset? Pick { get; private set; }
	public static string Level { get; private set; } = string.Empty;
	/// <summary>What the driver runs: a preset name, "theme" or "interior".</summary>
	public static string Token => _token;
	public static int Generation { get; private set; }
	public static float BlendSeconds { get; private set; }
	/// <summary>True on non-authority clients whose choice is replicated.</summary>
	public static bool Remote { get; set; }
	/// <summary>Level statement for the replication board.</summary>
	public static string Statement => Level + "|" + _token;

	public static void SetLevel(LevelEntry level)
	{
		var rule = Engine_DynamicWeatherRules.Resolve(level);
		// A previous roll carries over only when the new rule equals the old one and is random.
		if (rule != Rule || rule.Mode != DynamicWeatherMode.Random) Pick = null;
		Rule = rule;
		// Lower-cased name/scenario key; a host statement applies only when its level part equals
		// this.
		Level = (level.Name + "/" + level.Scenario).ToLowerInvariant();
		// The next host statement for this level snaps instead of blending.
		_statedHere = false;
		GD.Print($"[dynamic-sky] {level}: scenario='{level.Scenario}' weather rule={rule.Mode} preset={rule.Preset} ({rule.Reason})");
		// Applies the rule at once without advancing the drift timer.
		Tick(0);
	}
	/// <summary>Records the host's decision.</summary>
	public static void State(string statement)
	{
		int separator = statement.IndexOf('|');
		// A missing or leading separator is ignored; only the first '|' splits, so "a/b|Clear"
		// gives level "a/b" and token "Clear".
		if (separator <= 0) return;
		_statedLevel = statement[..separator];
		_stated = statement[(separator + 1)..];
	}
	/// <summary>Runs the rule for one frame: rolls or drifts locally, switches to the host's
	/// statement when remote. The first remote change snaps.</summary>
	public static void Tick(float delta)
	{
		delta = float.IsFinite(delta) ? MathF.Max(delta, 0) : 0;
		string next;
		float blend = Engine_DynamicSky.BlendSeconds;
		if (Remote)
		{
			// Statements for another level wait until the level key matches.
			if (_stated is null || _statedLevel != Level) return;
			blend = _statedHere ? blend : 0;
			// The snap is used up by the first statement even when its token matches the current
			// one.
			_statedHere = true;
			next = _stated;
		}
		else next = Decide(delta, ref blend);
		if (next == _token) return;
		GD.Print($"[dynamic-sky] weather {_token} -> {next}{(Remote ? " (the host's)" : string.Empty)}");
		_token = next;
		BlendSeconds = blend;
		// Consumers see a weather change only through this counter, which moves only when the
		// token differs.
		Generation++;
	}
	/// <summary>State the token runs: indoor-matching coverage, the theme, or a preset.</summary>
	public static DynamicWeatherState StateOf(string token, WeatherTheme theme)
	{
		if (token == InteriorToken)
		{
			var state = DynamicWeatherState.Of(DynamicWeatherPreset.Clear);
			state.Coverage = .1f;
			state.Cirrus = .1f;
			return state;
		}
		// Unparsable tokens and "theme" fall back to the level theme.
		if (!Engine_DynamicSky.TryParsePreset(token, out var preset) || preset == DynamicWeatherPreset.Theme)
			return DynamicWeatherState.FromTheme(theme);
		return DynamicWeatherState.Of(preset);
	}
	static string Decide(float delta, ref float blend)
	{
		// The switch always wins: an explicit weather setting is a game-level choice.
		if (Engine_DynamicSky.TryParsePreset(Engine_DynamicSky.WeatherSwitch, out var masked) && masked != DynamicWeatherPreset.Theme)
			return masked.ToString();
		switch (Rule.Mode)
		{
			case DynamicWeatherMode.Fixed: return Rule.Preset.ToString();
			case DynamicWeatherMode.None: return InteriorToken;
			case DynamicWeatherMode.Random:
				// The first roll uses the normal blend.
				if (Pick is null)
				{
					var rolled = Engine_DynamicWeatherRules.Roll(Dice);
					Pick = rolled;
					_untilDrift = NextDriftSeconds();
					GD.Print($"[dynamic-sky] rolled {rolled}");
					return rolled.ToString();
				}
				if (_untilDrift < 0) _untilDrift = NextDriftSeconds();
				_untilDrift -= delta;
				if (_untilDrift <= 0)
				{
					_untilDrift = NextDriftSeconds();
					var drifted = Engine_DynamicWeatherRules.Drift(Pick.Value, Dice);
					// The timer restarts even when the drift keeps the same preset.
					if (drifted != Pick.Value)
					{
						Pick = drifted;
						// Drifts blend three times slower than other changes.
						blend = Engine_DynamicSky.BlendSeconds * 3;
						return drifted.ToString();
					}
				}
				return Pick.Value.ToString();
			default: return ThemeToken;
		}
	}
	/// <summary>Next drift interval around the configured mean.</summary>
	static float NextDriftSeconds() => MathF.Max(Engine_DynamicWeatherRules.ChangeMinutes, .1f) * 60 * (.6f + (float)Dice.NextDouble() * .8f);
}
