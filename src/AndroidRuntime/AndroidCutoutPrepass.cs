// Purpose: The Android cut-out and grass depth pre-pass switch. android_cutout_depth_prepass (peldelix.ini) turns it on, debug_cutout_prepass_equal picks the colour compare (EQUAL, or GREATER_OR_EQUAL when off) and debug_cutout_prepass_scope the shader set that is marked. The values are read once per launch; a relaunch changes them.
// Connects to: the engine setting rendering/renderer/cutout_depth_prepass_mobile, and the shader composition that adds the depth_prepass_alpha render mode.

using System;
using System.Collections.Generic;
using System.Threading;

using Peldelix.Core;
using Peldelix.Models;

using Godot;
using Timer = System.Threading.Timer;

namespace Peldelix.AndroidRuntime;

public static class AndroidCutoutPrepass
{
	public const string Key = "android_cutout_depth_prepass";

	public const string EqualKey = "debug_cutout_prepass_equal";

	public const string Define = "FABLE_CUTOUT_PREPASS";

	public const string RenderMode = "depth_prepass_alpha";

	public const string EngineSetting = "rendering/renderer/cutout_depth_prepass_mobile";

	// Which cut-out shaders are marked: "all", or a comma list of two_sided, wind, trees, optionally with no_translucent.
	public const string ScopeKey = "debug_cutout_prepass_scope";

	public const Scope DefaultScope = Scope.TwoSided | Scope.Translucent;

	/// <summary>
	/// ExecutionAndPublication makes Load run only once, even when several threads ask first. Its
	/// result holds for the whole process, which is why changes need a relaunch.
	/// </summary>
	private static readonly Lazy<(bool On, bool Equal, Scope Scope)> Chosen = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

	private static Timer _censusTimer;

	// The engine value last written, so Apply writes it only once.
	private static int? _applied;

	public static bool On => Chosen.Value.On;

	public static Scope ChosenScope => Chosen.Value.Scope;

	/// <summary>
	/// Off with the default scope on any platform but Android, and when reading the config throws.
	/// </summary>
	private static (bool, bool, Scope) Load()
	{
		try
		{
			if (!Engine_Platform.IsAndroid) return (false, false, DefaultScope);
			var values = Engine_PeldelixConfig.Read(out string _);
			var on = Wanted(values);
			// A missing equal key means EQUAL whenever the pre-pass is on.
			var equal = Engine_PeldelixConfig.Bool(values, EqualKey, true);
			// The "two_sided" default parses to TwoSided | Translucent, the same as DefaultScope.
			var scope = ParseScope(Engine_PeldelixConfig.String(values, ScopeKey, "two_sided"));
			if (on) GD.Print($"[material] {Key}: cut-outs drawn depth first, colour compare {(equal ? "EQUAL" : "GREATER_OR_EQUAL")}, scope {ScopeText(scope)} (relaunch to change)");
			return (on, equal, scope);
		}
		catch (Exception)
		{
			return (false, false, DefaultScope);
		}
	}

	// A missing key is off.
	public static bool Wanted(IReadOnlyDictionary<string, string> values)
	{
		return Engine_PeldelixConfig.Bool(values, Key, false);
	}

	// 0 off, 1 on with GREATER_OR_EQUAL, 2 on with EQUAL.
	public static int EngineValue(bool on, bool equal)
	{
		return !on
			? 0
			: equal ? 2 : 1;
	}

	public static Scope ParseScope(string text)
	{
		var scope = Scope.None;
		var noTranslucent = false;
		// Words are separated by commas, spaces or semicolons; an unknown word contributes nothing, and an empty set falls back to two_sided.
		foreach (var word in (text ?? string.Empty).Trim().Trim('"').ToLowerInvariant().Split(',', ' ', ';'))
		{
			switch (word.Trim())
			{
				case "all": scope |= Scope.TwoSided | Scope.Wind | Scope.Trees; break;
				case "two_sided": scope |= Scope.TwoSided; break;
				case "wind": scope |= Scope.Wind; break;
				case "trees": scope |= Scope.Trees; break;
				case "no_translucent": noTranslucent = true; break;
			}
		}
		if (scope == Scope.None) scope = Scope.TwoSided;
		// Translucent is added unless no_translucent was given. For example, "wind,no_translucent"
		// gives Wind, "trees" gives Trees | Translucent, and "foo" gives TwoSided | Translucent.
		return noTranslucent ? scope : scope | Scope.Translucent;
	}

	// Canonical order: all (or two_sided, wind, trees), then no_translucent.
	public static string ScopeText(Scope scope)
	{
		var parts = new List<string>(4);
		if ((scope & (Scope.TwoSided | Scope.Wind | Scope.Trees)) == (Scope.TwoSided | Scope.Wind | Scope.Trees)) parts.Add("all");
		else { if (scope.HasFlag(Scope.TwoSided)) parts.Add("two_sided"); if (scope.HasFlag(Scope.Wind)) parts.Add("wind"); if (scope.HasFlag(Scope.Trees)) parts.Add("trees"); }
		if (!scope.HasFlag(Scope.Translucent)) parts.Add("no_translucent");
		return string.Join(",", parts);
	}

	// The census row of one material pass; null when it is neither cut-out nor grass.
	public static Census? Row(string path, bool cutout, bool grass, bool blended, bool character, Scope scope = Scope.All)
	{
		if (!cutout && !grass) return null;
		if (character) return Census.Character;
		var build = BuildOf(path);
		if (build == Scope.None) return Census.OtherBuild;
		// A blended pass whose build is in scope still falls out of scope when Translucent is not
		// chosen.
		if ((scope & build) == 0 || (blended && !scope.HasFlag(Scope.Translucent))) return Census.OutOfScope;
		// Any blended pass left here counts as TranslucentOpaque, whatever its build.
		return blended ? Census.TranslucentOpaque : (build == Scope.Wind ? Census.Wind : build == Scope.Trees ? Census.Tree : Census.TwoSided);
	}

	public static bool Marks(string path, bool cutout, bool grass, bool blended, bool character, bool on, Scope scope = Scope.All)
	{
		// True for exactly the four rows that CensusLine sums as marked.
		return on && Row(path, cutout, grass, blended, character, scope) is Census.TwoSided or Census.Tree or Census.Wind or Census.TranslucentOpaque;
	}

	private static Scope BuildOf(string path)
	{
		return Engine_ShaderVariant.FullPathOf(path) switch
		{
			"res://src/Engine/material/standard_material_tree.gdshader" => Scope.Trees,
			"res://src/Engine/material/standard_material_wind.gdshader" => Scope.Wind,
			"res://src/Engine/material/standard_material.gdshader" => Scope.TwoSided,
			_ => Scope.None,
		};
	}

	// Census order is the census line's field order.
	public enum Census { TwoSided, Tree, Wind, TranslucentOpaque, OutOfScope, Character, OtherBuild }

	[Flags]
	public enum Scope { None = 0, TwoSided = 1, Wind = 2, Trees = 4, Translucent = 8, All = TwoSided | Wind | Trees | Translucent }

	private static int _printedTotal = -1;

	/// <summary>
	/// One counter per Census value, indexed by its int value. The enum must therefore stay
	/// numbered from 0 without gaps.
	/// </summary>
	private static readonly int[] Counts = new int[Enum.GetValues<Census>().Length];

	public static void Note(string path, bool cutout, bool grass, bool blended, bool character)
	{
		// Passes are counted only while the pre-pass is on, so the census timer never starts when
		// it is off.
		if (!On || Row(path, cutout, grass, blended, character, ChosenScope) is not { } census) return;
		Interlocked.Increment(ref Counts[(int)census]);
		if (_censusTimer == null)
		{
			var timer = new Timer(static _ => PrintCensus(), null, 15000, 15000);
			// If another thread installed a timer first, this one is disposed. Only one census
			// runs, every 15 s after a first 15 s wait.
			if (Interlocked.CompareExchange(ref _censusTimer, timer, null) != null) timer.Dispose();
		}
	}

	private static void PrintCensus()
	{
		var c = new int[Counts.Length];
		for (int i = 0; i < c.Length; i++) c[i] = Volatile.Read(ref Counts[i]);
		var total = 0; foreach (var v in c) total += v;
		// A tick prints only when the total changed. The -1 start makes the first tick print.
		if (total == _printedTotal) return;
		_printedTotal = total;
		GD.Print(CensusLine(c, ChosenScope));
	}

	public static string CensusLine(IReadOnlyList<int> c, Scope scope)
	{
		var sum = 0; foreach (var v in c) sum += v;
		// For example, counts 3, 1, 2, 0, 4, 5, 0 give "6 of 15 ... marked".
		return
			$"[material] cut-out pre-pass census, scope {ScopeText(scope)}: {c[(int)Census.TwoSided] + c[(int)Census.Tree] + c[(int)Census.Wind] + c[(int)Census.TranslucentOpaque]} of {sum} cut-out/grass material passes marked " +
			$"(two-sided {c[(int)Census.TwoSided]}, tree {c[(int)Census.Tree]}, wind {c[(int)Census.Wind]}, " +
			$"opaque pass of a translucent {c[(int)Census.TranslucentOpaque]}); not marked: out of scope {c[(int)Census.OutOfScope]}, " +
			$"character {c[(int)Census.Character]}, other build {c[(int)Census.OtherBuild]}";
	}

	// Adds the render mode when the pre-pass define is among the shader's defines.
	public static string Compose(string code, IReadOnlyList<string> defines)
	{
		foreach (var define in defines)
			if (define == Define) return Engine_ShaderSpecialisation.WithRenderMode(code, RenderMode);
		return code;
	}

	public static void Apply()
	{
		var (on, equal, _) = Chosen.Value;
		var value = EngineValue(on, equal);
		// The setting is written only when the value changes. Because _applied starts null, the
		// first call always writes.
		if (_applied == value) return;
		_applied = value;
		// An engine without the setting logs once when the pre-pass was wanted.
		if (ProjectSettings.HasSetting(EngineSetting))
		{
			ProjectSettings.SetSetting(EngineSetting, value);
			GD.Print($"[android] engine {EngineSetting} = {value}");
		}
		else if (value != 0) GD.Print("[android] android_cutout_depth_prepass: the engine has no rendering/renderer/cutout_depth_prepass_mobile (templates without godot-patches/0017); the cut-outs draw as before");
	}
}
