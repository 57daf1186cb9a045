/*
 * Decides whether each registered effect ShaderMaterial uses its own shader or a cached copy of it
 * whose code has FX_HARD defined. Two flags drive the choice: fx_no_depth_reads, read from config
 * once and then changeable through the setter, and android_fx_hard_all, which is false off Android
 * and reread when the config reports that key changed. Adopt records a material weakly and points
 * it at once. When either flag flips, Repoint walks the registry, re-points live materials and
 * drops dead ones. Copies are cached by resource path, so a shader with no path or no code is
 * never replaced.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using Godot;
using Peldelix.Core;

namespace Peldelix.Fx;

public static class Engine_FxDepthReads
{
	public const string Key = "fx_no_depth_reads";
	public const string RequestKey = "fxNoDepthReads";
	public const string HardDefine = "FX_HARD";
	private static readonly Regex Include = new(@"(?m)^[ \t]*#include\b", RegexOptions.CultureInvariant);
	private static readonly Regex ShaderType = new(@"(?m)^[ \t]*shader_type[^;]*;[^\n]*\n?", RegexOptions.CultureInvariant);
	private static bool? _enabled;
	private static readonly Dictionary<string, Shader> HardShaders = new(StringComparer.Ordinal);
	private static readonly List<Capable> Materials = new();
	private static int _pruneAt = 64;

	public static bool Enabled {
		// Config is read only while no value is cached; after the first read or any set, later
		// config changes to this key are not seen.
		get => _enabled ??= Configured();
		set {
			// Reading Enabled before the assignment may trigger the first config read, so the
			// comparison is against the effective old value; Repoint runs only on a real change.
			var changed = Enabled != value;
			_enabled = value;
			if (changed) { Repoint(); }
		}
	}

	private static bool Configured()
	{
		// Any failure reading the config counts as off.
		try {
			var on = Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), Key, false);
			if (on) { GD.Print("[fx] fx_no_depth_reads: hard particles without the depth texture, glares out of view hidden"); }
			return on;
		} catch (Exception) { return false; }
	}

	/// null keeps whatever the config decided; a boolean in the request decides.
	internal static bool? ReadRequest(JsonElement request)
	{
		if (!request.TryGetProperty(RequestKey, out var property)) { return null; }
		// JSON null, strings and numbers all throw instead of falling back to the config.
		if (property.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) {
			throw new ArgumentException("fxNoDepthReads must be a boolean.");
		}
		return property.GetBoolean();
	}

	public const string HardAllKey = "android_fx_hard_all";
	private static bool? _hardAll;
	private static bool _hardAllHooked;

	public static bool HardAll {
		get {
			if (_hardAll is { } hit) { return hit; }
			var on = false;
			try { on = Engine_Platform.IsAndroid && Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), HardAllKey, false); } catch (Exception) { on = false; }
			// The handler is attached once, on the first uncached read. It clears the cache,
			// recomputes through this getter, and re-points only on the main thread. A change seen
			// on another thread updates the cached value but leaves materials as they were until
			// the next Repoint.
			if (!_hardAllHooked) {
				_hardAllHooked = true;
				Engine_PeldelixConfig.OnConfigChanged += (name, _) => {
					if (!string.Equals(name, HardAllKey, StringComparison.OrdinalIgnoreCase)) { return; }
					var before = _hardAll ?? false;
					_hardAll = null;
					if (HardAll != before && OS.GetThreadCallerId() == OS.GetMainThreadId()) { Repoint(); }
				};
			}
			_hardAll = on;
			if (on) { GD.Print("[fx] android_fx_hard_all: every effect particle hard, soft fades included"); }
			return on;
		}
	}

	public static bool ShouldBeHard(bool noDepthReads, bool hardAll, bool soft)
		=> hardAll || noDepthReads && !soft;

	public static bool Adoptable(float softDepth, string mode)
		=> SoftMode(mode) && (softDepth <= 0f || Engine_Platform.IsAndroid);

	public static bool SoftMode(string mode)
		=> mode != "addlayer" && mode != "disp";

	/// Inserts the define before the first #include, otherwise after the shader_type line,
	/// otherwise at the top.
	public static string Compose(string code, string define)
	{
		// Returned code always uses LF line endings. Example: "shader_type spatial;" with no
		// newline matches up to the ';', so at points past ';' and the define is inserted after an
		// added "\n".
		var text = code.Replace("\r\n", "\n", StringComparison.Ordinal);
		var line = "#define " + define + "\n";
		var include = Include.Match(text);
		if (include.Success) { return text.Insert(include.Index, line); }
		var shaderType = ShaderType.Match(text);
		if (!shaderType.Success) { return line + text; }
		var at = shaderType.Index + shaderType.Length;
		if (at <= 0 || text[at - 1] == '\n') { return text.Insert(at, line); }
		return text.Insert(at, "\n" + line);
	}

	public static Shader Hard(Shader soft)
	{
		var path = soft.ResourcePath;
		// A path is needed as the cache key, so such shaders are returned unchanged and the
		// material stays on the soft shader.
		if (path.Length == 0 || soft.Code.Length == 0) { return soft; }
		// A cached copy that Godot has freed is rebuilt from the current soft code.
		if (HardShaders.TryGetValue(path, out var hard) && GodotObject.IsInstanceValid(hard)) { return hard; }
		hard = new Shader { Code = Compose(soft.Code, HardDefine) };
		HardShaders[path] = hard;
		return hard;
	}

	public static void Adopt(ShaderMaterial material, Shader soft, bool softFade = false)
	{
		// Pruning is amortised: after a prune the next one waits until the list reaches twice the
		// live count, never less than 64. For example, 64 entries with 40 live leaves 40 and sets
		// the threshold to 80.
		if (Materials.Count >= _pruneAt) {
			Prune(false);
			_pruneAt = Math.Max(64, Materials.Count * 2);
		}
		Materials.Add(new Capable(new WeakReference<ShaderMaterial>(material), soft, softFade));
		Point(material, soft, ShouldBeHard(Enabled, HardAll, softFade));
	}

	private static void Point(ShaderMaterial material, Shader soft, bool hard)
	{
		var target = hard ? Hard(soft) : soft;
		// Assigns only when the target differs, so an unchanged material is not reset.
		if (!ReferenceEquals(material.Shader, target)) { material.Shader = target; }
	}

	private static void Repoint()
	{
		var count = Prune(true);
		GD.Print($"[fx] {Key} {(Enabled ? "on" : "off")}, {HardAllKey} {(HardAll ? "on" : "off")}: {count} effect materials re-pointed");
	}

	private static int Prune(bool repoint)
	{
		var enabled = Enabled;
		var hardAll = HardAll;
		var kept = 0;
		for (var i = 0; i < Materials.Count; i++) {
			var entry = Materials[i];
			// An entry survives only if its material is still reachable and both it and its soft
			// shader are valid Godot objects.
			if (entry.Material.TryGetTarget(out var material) && GodotObject.IsInstanceValid(material) && GodotObject.IsInstanceValid(entry.Soft)) {
				if (repoint) { Point(material, entry.Soft, ShouldBeHard(enabled, hardAll, entry.SoftFade)); }
				// Compacts in place while keeping order; the tail is cut off after the loop.
				Materials[kept++] = entry;
			}
		}
		Materials.RemoveRange(kept, Materials.Count - kept);
		return kept;
	}

	/// <summary>
	/// Counts dead entries that have not yet been pruned.
	/// </summary>
	public static int AdoptedCount => Materials.Count;

	/// <summary>
	/// The material is held weakly so the registry does not keep it alive; the soft shader is held
	/// strongly.
	/// </summary>
	private readonly record struct Capable(WeakReference<ShaderMaterial> Material, Shader Soft, bool SoftFade);
}
