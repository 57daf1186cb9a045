using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Fx;
using Peldelix.Level;
using Peldelix.Lighting;
using StringComparer = System.StringComparer;

namespace Peldelix.Models;

/// <summary>Which surface-shader family a level draws with. A launch-time choice (`shader_variant`):
/// Full is the game's shaders unchanged; Lite routes the world through the trimmed models in
/// `src/Engine/material/lite/`; LiteFlat is Lite with the terrain drawn by the flat lite terrain shader.
/// PELDELIX_SHADER_VARIANT overrides the configured value.</summary>
public static class Engine_ShaderVariant {
  public enum Mode { Full, Lite, LiteFlat }

  /// <summary>`launcher_config.toml` key selecting the family. Set it and relaunch.</summary>
  public const string Key = "shader_variant";

  /// <summary>The lite-model families: each full shader maps to its lite, environment-mapped and
  /// no-specular copies (no environment-mapped copy for the tree and wind shaders).</summary>
  private static readonly Dictionary<string, ModelSet> Models = new(StringComparer.Ordinal) {
    ["res://src/Engine/material/standard_material.gdshader"] = new(
      "res://src/Engine/material/lite/standard_material_lite.gdshader",
      "res://src/Engine/material/lite/standard_material_lite_env.gdshader",
      "res://src/Engine/material/lite/standard_material_lite_nospec.gdshader"),
    ["res://src/Engine/material/standard_material_culled.gdshader"] = new(
      "res://src/Engine/material/lite/standard_material_culled_lite.gdshader",
      "res://src/Engine/material/lite/standard_material_culled_lite_env.gdshader",
      "res://src/Engine/material/lite/standard_material_culled_lite_nospec.gdshader"),
    ["res://src/Engine/material/standard_material_translucent.gdshader"] = new(
      "res://src/Engine/material/lite/standard_material_translucent_lite.gdshader",
      "res://src/Engine/material/lite/standard_material_translucent_lite_env.gdshader",
      "res://src/Engine/material/lite/standard_material_translucent_lite_nospec.gdshader"),
    ["res://src/Engine/material/standard_material_tree.gdshader"] = new(
      "res://src/Engine/material/lite/standard_material_tree_lite.gdshader",
      null,
      "res://src/Engine/material/lite/standard_material_tree_lite_nospec.gdshader"),
    ["res://src/Engine/material/standard_material_wind.gdshader"] = new(
      "res://src/Engine/material/lite/standard_material_wind_lite.gdshader",
      null,
      "res://src/Engine/material/lite/standard_material_wind_lite_nospec.gdshader"),
  };

  public const string TerrainFullPath = "res://src/Engine/level/terrain/terrain_splat.gdshader";
  public const string TerrainLitePath = "res://src/Engine/level/terrain/lite/terrain_splat_lite.gdshader";
  public const string TerrainLiteNoCliffPath = "res://src/Engine/level/terrain/lite/terrain_splat_lite_nocliff.gdshader";
  public const string TerrainFlatPath = "res://src/Engine/level/terrain/lite/terrain_splat_lite_flat.gdshader";
  public const string TerrainFlatNoCliffPath = "res://src/Engine/level/terrain/lite/terrain_splat_lite_flat_nocliff.gdshader";
  public const string TerrainPagePath = "res://src/Engine/level/terrain/lite/terrain_splat_lite_page.gdshader";

  private const string MaterialLite = "res://src/Engine/material/lite/";
  private const string TerrainLite = "res://src/Engine/level/terrain/lite/";

  public const string NoBakedAo = "FABLE_LITE_NO_BAKED_AO";
  public const string NoStaticShadow = "FABLE_LITE_NO_STATIC_SHADOW";

  /// <summary>
  /// Env is null for families with no environment-mapped copy.
  /// </summary>
  private readonly record struct ModelSet(string Lite, string Env, string NoSpec);

  /// <summary>
  /// Full is the source composed from; the defines are applied in array order.
  /// </summary>
  private readonly record struct Build(string Full, string[] Defines);

  /// <summary>The chosen family, whether lite paths take their high-end (`/lite/modern/`) copies, and whether
  /// Full composes the modern direct sources. Resolved once per instance.</summary>
  private static readonly Lazy<(Mode Current, bool ModernBuilds, bool ModernDirect)> Chosen =
    new(Choose, LazyThreadSafetyMode.ExecutionAndPublication);

  public static Mode Current => Chosen.Value.Current;
  public static bool ModernBuilds => Chosen.Value.ModernBuilds;
  public static bool ModernDirect => Chosen.Value.ModernDirect;
  /// <summary>
  /// True for both Lite and LiteFlat.
  /// </summary>
  public static bool Lite => Current != Mode.Full;
  public static bool FlatTerrain => Current == Mode.LiteFlat;

  /// <summary>
  /// Whitespace is trimmed before quotes and case is ignored, so ' "Lite" ' parses as Lite. Any
  /// other text, empty included, means Full.
  /// </summary>
  public static Mode Parse(string value) => value.Trim().Trim('"').ToLowerInvariant() switch {
    "lite" => Mode.Lite, "lite_flat" => Mode.LiteFlat,
    _ => Mode.Full,
  };

  /// <summary>The family actually drawn: a lite wish is refused off Android (unless forced by the
  /// environment) and while dynamic surface weather or dynamic cloud shadows are on.</summary>
  public static Mode Decide(Mode wanted, bool platform, bool surfaceWeather, bool cloudShadows, out string refusal) {
    // The first failing condition names the refusal: platform, then surface weather, then cloud
    // shadows. A Full wish is never refused. An empty refusal means the wish stands.
    refusal = wanted == Mode.Full ? string.Empty
      : !platform ? "not Android (PELDELIX_SHADER_VARIANT forces it)"
      : surfaceWeather ? "dynamic surface weather is on"
      : cloudShadows ? "dynamic cloud shadows are on"
      : string.Empty;
    return refusal.Length != 0 ? Mode.Full : wanted;
  }

  /// <summary>
  /// Modern direct needs a runtime host, the modern lighting model and debug view 0, all at once.
  /// </summary>
  public static bool DecideModernDirect(bool runtime, bool modernLighting, int debugView) =>
    runtime && modernLighting && debugView == 0;

  private static int ConfiguredDebugView() {
    // Any non-empty PELDELIX_LEVEL_DEBUG counts as debug view 1, which keeps modern direct off. An
    // unreadable config counts as view 0.
    if (!string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PELDELIX_LEVEL_DEBUG"))) return 1;
    try { return Engine_PeldelixConfig.Int(Engine_PeldelixConfig.Read(out _), "lighting_debug_view", 0); }
    catch (Exception) { return 0; }
  }

  private static (Mode Current, bool ModernBuilds, bool ModernDirect) Choose() {
    // A non-empty environment value beats the config key. It also lifts the test-host short cut
    // and the Android-only rule below.
    var Forced = System.Environment.GetEnvironmentVariable("PELDELIX_SHADER_VARIANT") ?? string.Empty;
    string Value;
    try {
      Value = Forced.Length != 0 ? Forced : Engine_PeldelixConfig.String(Engine_PeldelixConfig.Read(out _), Key, "full");
    } catch (Exception) {
      // An unreadable config draws Full.
      Value = "full";
    }
    var Wanted = Parse(Value);
    if (Wanted == Mode.Full) {
      return (Mode.Full, false, DecideModernDirect(!Engine_AppRoot.IsTestHost,
        Engine_LightingFrame.ModernModel, ConfiguredDebugView()));
    }
    // Test hosts draw Full unless the environment forces a variant. Modern direct stays off there,
    // and the weather and sky flags are never queried.
    if (Engine_AppRoot.IsTestHost && Forced.Length == 0) return (Mode.Full, false, false);
    bool SurfaceWeather, CloudShadows;
    try {
      SurfaceWeather = Engine_DynamicSurfaceWeather.Enabled;
      CloudShadows = Engine_DynamicSky.Enabled && Engine_DynamicSky.CloudShadows;
    } catch (Exception) {
      // If the weather or sky state cannot be read, both count as on, so a lite wish is refused
      // rather than drawn over unknown weather.
      SurfaceWeather = CloudShadows = true;
    }
    // A forced environment value stands in for the Android check, so forcing works on any
    // platform. Weather and cloud shadows can still refuse it.
    var Picked = Decide(Wanted, Engine_Platform.IsAndroid || Forced.Length != 0, SurfaceWeather, CloudShadows, out var Refusal);
    var ModernModels = Picked != Mode.Full && Engine_LightingFrame.ModernModel;
    // Modern direct is decided only when Full is actually drawn, which includes a refused lite
    // wish. ModernBuilds on the line above holds only when lite is drawn.
    var Direct = Picked == Mode.Full && DecideModernDirect(!Engine_AppRoot.IsTestHost,
      Engine_LightingFrame.ModernModel, ConfiguredDebugView());
    if (!Engine_AppRoot.IsTestHost) {
      GD.Print(Refusal.Length != 0
        ? "[shader] variant " + Value + " refused, drawing full: " + Refusal
        : $"[shader] variant {Value}: lite surface shaders, {(ModernModels ? "modern" : "fable")} model builds (relaunch to change)");
    }
    return (Picked, ModernModels, Direct);
  }

  /// <summary>A lite path as this build flavour draws it: the high-end copy under `/lite/modern/`.</summary>
  private static string Flavour(string litePath) =>
    ModernBuilds ? litePath.Replace("/lite/", "/lite/modern/", StringComparison.Ordinal) : litePath;

  /// <summary>
  /// This undoes Flavour, so both flavours compare equal to the plain lite constants.
  /// </summary>
  private static string Unflavour(string path) => path.Replace("/lite/modern/", "/lite/", StringComparison.Ordinal);

  /// <summary>Every variant path with the full copy it is composed from and the defines it is composed with.</summary>
  private static readonly Dictionary<string, Build> Builds = BuildBuilds();

  /// <summary>Every lite build of the model families and the terrain, plus a high-end mirror of each under
  /// `/lite/modern/` that adds FABLE_LITE_MODERN.</summary>
  private static Dictionary<string, Build> BuildBuilds() {
    var Lite = new Dictionary<string, Build>(StringComparer.Ordinal);
    foreach (var (Full, Models) in Engine_ShaderVariant.Models) {
      // The plain lite copy gets FABLE_LITE and FABLE_LITE_NO_ENVMAP, and the env copy only
      // FABLE_LITE. The no-specular copy carries FABLE_LITE_NO_SPEC alone, without FABLE_LITE.
      Lite[Models.Lite] = new Build(Full, ["FABLE_LITE", "FABLE_LITE_NO_ENVMAP"]);
      Lite[Models.NoSpec] = new Build(Full, ["FABLE_LITE_NO_SPEC"]);
      if (Models.Env is { } Env) Lite[Env] = new Build(Full, ["FABLE_LITE"]);
    }
    Lite[TerrainLitePath] = new Build(TerrainFullPath, ["FABLE_LITE"]);
    Lite[TerrainLiteNoCliffPath] = new Build(TerrainFullPath, ["FABLE_LITE", "FABLE_LITE_NO_CLIFF"]);
    Lite[TerrainFlatPath] = new Build(TerrainFullPath, ["FABLE_LITE", "FABLE_LITE_FLAT_TERRAIN"]);
    Lite[TerrainFlatNoCliffPath] = new Build(TerrainFullPath, ["FABLE_LITE", "FABLE_LITE_FLAT_TERRAIN", "FABLE_LITE_NO_CLIFF"]);
    // The paged terrain build carries only FABLE_TERRAIN_PAGE, not FABLE_LITE.
    Lite[TerrainPagePath] = new Build(TerrainFullPath, ["FABLE_TERRAIN_PAGE"]);

    // High-end builds, mirrored from the lite ones with FABLE_LITE_MODERN added.
    foreach (var (Path, Build) in new List<KeyValuePair<string, Build>>(Lite)) {
      Lite[Path.Replace("/lite/", "/lite/modern/", StringComparison.Ordinal)] =
        new Build(Build.Full, [..Build.Defines, "FABLE_LITE_MODERN"]);
    }
    return Lite;
  }

  /// <summary>The full copy each variant path stands in for.</summary>
  private static Dictionary<string, string> BuildFullOf() {
    // Maps every build path, in both flavours, back to its full source.
    var Full = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var (Path, Build) in Builds) Full[Path] = Build.Full;
    return Full;
  }

  /// <summary>
  /// Static fields initialise in textual order, so this has to stay below Builds; placed above it,
  /// BuildFullOf would read a null dictionary.
  /// </summary>
  private static readonly Dictionary<string, string> FullOf = BuildFullOf();

  /// <summary>Whether `path` is a variant path this class composes.</summary>
  public static bool IsBuild(string path) => Builds.ContainsKey(path);

  /// <summary>Whether the modern direct source should be composed for this Full surface: the model
  /// families' full shaders, the terrain splat and the culled cutout/translucent bases.</summary>
  public static bool ShouldComposeModernDirect(string path) => ModernDirect && (
    Models.ContainsKey(path)
    || path == TerrainFullPath
    || path == "res://src/Engine/material/standard_material_cutout_culled.gdshader"
    || path == "res://src/Engine/material/standard_material_translucent_culled.gdshader"
  );

  /// <summary>
  /// Modern direct is the full source with FABLE_MODERN_DIRECT composed in.
  /// </summary>
  public static string ComposeModernDirect(string fullCode) => Peldelix.Fx.Engine_FxDepthReads.Compose(fullCode, "FABLE_MODERN_DIRECT");

  /// <summary>A build's shader under the active overrides: the build's defines, the baked-AO and
  /// static-shadow switches, the ambient fold, the process-wide extra defines and the android lean
  /// fragments.</summary>
  public static string Compose(string fullCode, string path) => Compose(WithExtraDefines(Compose(fullCode,
    path, NoBakedAoFor(Engine_LevelAmbientOcclusion.BakedAoEnabled, Engine_LightingFrame.ModernModel, FableNoBakedAoOn),
    NoStaticShadows.Value, AndroidLightTablePacking.On, AndroidModernAmbientFold.On), ProcessExtraDefines.Value),
    path, AndroidFableAmbientOff.On);

  /// <summary>The android-only lean fragments, applied after the compose.</summary>
  private static string Compose(string code, string path, bool fableAmbientOff) {
    // The order is fixed: the fable ambient-off fragment first, then flat leaves, then the
    // flat-cutout debug fragment last.
    return AndroidFlatCutouts.ComposeDebug(AndroidFlatLeaves.Compose(AndroidFableAmbientOff.Compose(
      code, fableAmbientOff, false, FoldsAmbient(path)), path), path, AndroidFlatCutouts.DebugOn);
  }

  /// <summary>The build's defines, then the optional baked-AO, static-shadow (with its one-row light table)
  /// and ambient-fold switches; the fold also disables the ambient light in the render mode.</summary>
  public static string Compose(string fullCode, string path, bool noBakedAo, bool noStaticShadow, bool oneRowLight, bool ambientFold = false) {
    var Code = fullCode;
    // Throws KeyNotFoundException for a path that is not a build, so callers check IsBuild first.
    // The build's own defines go in before the optional switches.
    foreach (var Define in Builds[path].Defines) Code = Peldelix.Fx.Engine_FxDepthReads.Compose(Code, Define);
    if (noBakedAo) Code = Peldelix.Fx.Engine_FxDepthReads.Compose(Code, NoBakedAo);
    if (noStaticShadow) {
      Code = Peldelix.Fx.Engine_FxDepthReads.Compose(Code, NoStaticShadow);
      // The one-row light table is only composed together with the static-shadow switch; on its
      // own the flag does nothing.
      if (oneRowLight) Code = Peldelix.Fx.Engine_FxDepthReads.Compose(Code, "FABLE_LITE_ONE_ROW_LIGHT");
    }
    // The fold applies only to high-end builds, and it also turns the ambient light off in the
    // render mode.
    if (ambientFold && FoldsAmbient(path)) {
      Code = Peldelix.Fx.Engine_FxDepthReads.Compose(Code, "FABLE_LITE_AMBIENT_FOLD");
      Code = Engine_ShaderSpecialisation.WithRenderMode(Code, "ambient_light_disabled");
    }
    return Code;
  }

  /// <summary>Whether the path is a high-end build, the only kind the ambient fold applies to.</summary>
  public static bool FoldsAmbient(string path) =>
    Builds.TryGetValue(path, out var Build) && Array.IndexOf(Build.Defines, "FABLE_LITE_MODERN") >= 0;

  /// <summary>Whether the baked-AO fragment should be left out of the shader.</summary>
  public static bool NoBakedAoFor(bool bakedAoEnabled, bool modernModel) => NoBakedAoFor(
    bakedAoEnabled, modernModel, true);

  /// <summary>The decision with the fable discard as an input.</summary>
  public static bool NoBakedAoFor(bool bakedAoEnabled, bool modernModel, bool fableFold) =>
    !bakedAoEnabled || !modernModel && fableFold;

  /// <summary>Whether the fable model drops the baked-AO fragment: always off Android, by config on it.
  /// Resolved once per instance.</summary>
  public static bool FableNoBakedAoOn => FableNoBakedAoChosen.Value;
  /// <summary>
  /// This is true off Android and on any read failure. On Android the key defaults to true.
  /// </summary>
  private static readonly Lazy<bool> FableNoBakedAoChosen = new(() => {
    try {
      return !Engine_Platform.IsAndroid || Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), FableNoBakedAoKey, true);
    } catch (Exception) {
      return true;
    }
  });
  public const string FableNoBakedAoKey = "lite_fable_no_baked_ao";

  /// <summary>The fold defines: the fable-model fold, and the modern-model fold with its AO-defaults define
  /// when the level's AO sits at the defaults.</summary>
  public static string[] LeverDefines(bool foldFableModel, bool foldModernModel = false, bool aoAtDefaults = false) {
    // The capacity of three is the most this can add. The AO-defaults define only comes with the
    // modern fold.
    var Defines = new List<string>(3);
    if (foldFableModel) Defines.Add(FoldFableModel);
    if (foldModernModel) { Defines.Add(FoldModernModel); if (aoAtDefaults) Defines.Add(FoldAoDefaults); }
    return [..Defines];
  }
  public const string FoldModernModelKey = "lite_fold_modern_model";
  public const string FoldModernModel = "FABLE_LITE_FOLD_MODERN_MODEL";
  public const string FoldAoDefaults = "FABLE_LITE_FOLD_AO_DEFAULTS";

  /// <summary>Whether baked AO is on at the defaults (strength 1, light_affect 0.25).</summary>
  public static bool AoAtDefaults(bool bakedAoEnabled, float strength, float lightAffect) =>
    bakedAoEnabled && strength == 1f && lightAffect == 0.25f;

  /// <summary>The current level AO settings, read at compose time.</summary>
  private static bool ModernAoAtDefaults() {
    try {
      // An unreadable level AO state counts as not at defaults, so the AO-defaults define is left
      // out.
      return AoAtDefaults(Engine_LevelAmbientOcclusion.BakedAoEnabled,
        Engine_LevelAmbientOcclusion.BakedAoStrength, Engine_LevelAmbientOcclusion.AoLightAffect);
    } catch (Exception) { return false; }
  }

  public static bool FoldModernModelWanted(IReadOnlyDictionary<string, string> values) =>
    Engine_PeldelixConfig.Bool(values, FoldModernModelKey, false);

  public static bool FoldModernModelOn => FoldModernModelChosen.Value;
  /// <summary>
  /// The fold and lighting switches here and below apply only on Android, default off, and turn off
  /// on any read failure. Each one is read once.
  /// </summary>
  private static readonly Lazy<bool> FoldModernModelChosen = new(() => {
    try { return Engine_Platform.IsAndroid && FoldModernModelWanted(Engine_PeldelixConfig.Read(out _)); }
    catch (Exception) { return false; }
  }, LazyThreadSafetyMode.ExecutionAndPublication);

  public const string FoldFableModelKey = "lite_fold_fable_model";
  public const string FoldFableModel = "FABLE_LITE_FOLD_FABLE_MODEL";
  public static bool FoldFableModelWanted(IReadOnlyDictionary<string, string> values) =>
    Engine_PeldelixConfig.Bool(values, FoldFableModelKey, false);

  public static bool FoldFableModelOn => FoldFableModelChosen.Value;
  private static readonly Lazy<bool> FoldFableModelChosen = new(() => {
    try { return Engine_Platform.IsAndroid && FoldFableModelWanted(Engine_PeldelixConfig.Read(out _)); }
    catch (Exception) { return false; }
  }, LazyThreadSafetyMode.ExecutionAndPublication);

  /// <summary>The process-wide defines: skip black lights, half-precision lighting and world vertex, then
  /// the extra ones.</summary>
  public static string[] ProcessDefines(bool skipBlackLights,
    IEnumerable<string> extra, bool worldVertex = false) => ProcessDefines(skipBlackLights, false, extra, worldVertex);
  public static string[] ProcessDefines(bool skipBlackLights, bool halfPrecisionLighting,
    IEnumerable<string> extra, bool worldVertex = false) {
    // The order is fixed: skip black lights, mediump, world vertex, then the extras as given.
    // Extras are not deduplicated here.
    var Defines = new List<string>();
    if (skipBlackLights) Defines.Add(SkipBlackLights);
    if (halfPrecisionLighting) Defines.Add(Mediump);
    if (worldVertex) Defines.Add(WorldVertex);
    Defines.AddRange(extra);
    return [..Defines];
  }
  public const string Mediump = "FABLE_LITE_MEDIUMP";
  public const string HalfPrecisionLightingKey = "lite_half_precision_lighting";
  public static bool HalfPrecisionLightingWanted(IReadOnlyDictionary<string, string> values) =>
    Engine_PeldelixConfig.Bool(values, HalfPrecisionLightingKey, false);
  public static bool HalfPrecisionLightingOn => HalfPrecisionLightingChosen.Value;
  private static readonly Lazy<bool> HalfPrecisionLightingChosen = new(() => {
    try { return Engine_Platform.IsAndroid && HalfPrecisionLightingWanted(Engine_PeldelixConfig.Read(out _)); }
    catch (Exception) { return false; }
  }, LazyThreadSafetyMode.ExecutionAndPublication);

  /// <summary>Every process-wide define, resolved once per instance.</summary>
  private static readonly Lazy<string[]> ProcessExtraDefines = new(() => ProcessDefines(
    SkipBlackLightsOn, HalfPrecisionLightingOn,
    [..LeverDefines(FoldFableModelOn, FoldModernModelOn, ModernAoAtDefaults()),
    ..AndroidLeanShading.Defines(),
    ..AndroidFogTrims.Defines(),
    ..AndroidLeanTerms.Defines(),
    ..AndroidLeanVaryings.Defines(),
    ..NormalMapDefines(NormalMapsOn), ..AndroidGroundShading.ProcessDefines(),
    ..AndroidFlatCutouts.DebugDefines(AndroidFlatCutouts.DebugOn), ..ExtraDefines.Value],
    WorldVertexOn));

  /// <summary>`lite_extra_defines` - a comma-separated list of upper-case define names.</summary>
  public static string[] ParseDefines(string value) => value.Trim().Trim('"')
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
    .Where(name => System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Z][A-Z0-9_]*$"))
    .Distinct(StringComparer.Ordinal).ToArray();
  /// <summary>
  /// Example: ' "FOO, bar,BAZ_1,FOO" ' parses to [FOO, BAZ_1]. Lower-case and malformed names are
  /// dropped, and repeats keep their first position. An unreadable config gives no extras.
  /// </summary>
  private static readonly Lazy<string[]> ExtraDefines = new(() => {
    try { return ParseDefines(Engine_PeldelixConfig.String(Engine_PeldelixConfig.Read(out _), "lite_extra_defines", "")); }
    catch (Exception) { return []; }
  });
  public const string SkipBlackLights = "FABLE_LITE_SKIP_BLACK_LIGHTS";
  public const string SkipBlackLightsKey = "lite_skip_black_lights";
  public static bool SkipBlackLightsOn => SkipBlackLightsChosen.Value;
  private static readonly Lazy<bool> SkipBlackLightsChosen = new(() => {
    try { return Engine_Platform.IsAndroid && SkipBlackLightsWanted(Engine_PeldelixConfig.Read(out _)); }
    catch (Exception) { return false; }
  }, LazyThreadSafetyMode.ExecutionAndPublication);
  /// <summary>
  /// Unlike the other Android switches, this key defaults to on; the caller still limits it to
  /// Android.
  /// </summary>
  public static bool SkipBlackLightsWanted(IReadOnlyDictionary<string, string> values) =>
    Engine_PeldelixConfig.Bool(values, SkipBlackLightsKey, true);

  /// <summary>`lite_normal_maps` - how the lite shaders read the normal map on Android: Full (default),
  /// Direct, Fast (derivative) or Off. Resolved once per instance.</summary>
  public enum NormalMapPath { Full, Direct, Fast, Off }
  public const string NormalMapsKey = "lite_normal_maps";
  /// <summary>
  /// Unknown text falls back to Full.
  /// </summary>
  public static NormalMapPath ParseNormalMaps(string value) => value.Trim().Trim('"').ToLowerInvariant() switch {
    "direct" => NormalMapPath.Direct, "fast" => NormalMapPath.Fast, "off" => NormalMapPath.Off,
    _ => NormalMapPath.Full,
  };
  /// <summary>
  /// The Full path adds no define.
  /// </summary>
  public static string[] NormalMapDefines(NormalMapPath path) => path switch {
    NormalMapPath.Direct => ["FABLE_LITE_NM_DIRECT"], NormalMapPath.Fast => ["FABLE_LITE_NM_DERIV"],
    NormalMapPath.Off => ["FABLE_SPEC_NO_NORMAL_MAP"],
    _ => [],
  };
  public static NormalMapPath NormalMapsOn => NormalMapsChosen.Value;
  private static readonly Lazy<NormalMapPath> NormalMapsChosen = new(() => {
    try {
      return Engine_Platform.IsAndroid ? ParseNormalMaps(Engine_PeldelixConfig.String(
        Engine_PeldelixConfig.Read(out _), NormalMapsKey, "full")) : NormalMapPath.Full;
    } catch (Exception) { return NormalMapPath.Full; }
  }, LazyThreadSafetyMode.ExecutionAndPublication);

  /// <summary>Whether `define` is one of the chosen normal-map path's defines.</summary>
  public static bool ProcessWide(string define) => System.Array.IndexOf(NormalMapDefines(NormalMapsOn), define) >= 0;

  public const string WorldVertex = "FABLE_LITE_WORLD_VERTEX";
  public const string WorldVertexKey = "lite_world_vertex";
  public static bool WorldVertexWanted(IReadOnlyDictionary<string, string> values) =>
    Engine_PeldelixConfig.Bool(values, WorldVertexKey, false);

  public static bool WorldVertexOn => WorldVertexChosen.Value;
  private static readonly Lazy<bool> WorldVertexChosen = new(() => {
    try { return Engine_Platform.IsAndroid && WorldVertexWanted(Engine_PeldelixConfig.Read(out _)); }
    catch (Exception) { return false; }
  }, LazyThreadSafetyMode.ExecutionAndPublication);

  /// <summary>Whether the static-shadow blocks are compiled out: when levels ignore their baked shadows.</summary>
  public static bool NoStaticShadowsOn => NoStaticShadows.Value;
  /// <summary>
  /// Read once; later changes to the bake setting need a relaunch.
  /// </summary>
  private static readonly Lazy<bool> NoStaticShadows = new(() =>
    AndroidBakedShadows.LevelsIgnoreBakes);

  /// <summary>Every variant shader path, lite and high-end.</summary>
  public static IEnumerable<string> AllVariantPaths => FullOf.Keys;

  /// <summary>The variant paths this build flavour draws with: the high-end copies only under the high-end
  /// flavour, the plain lite copies otherwise.</summary>
  public static IEnumerable<string> ActiveVariantPaths => FullOf.Keys.Where(
    Path => Path.Contains("/lite/modern/", StringComparison.Ordinal) == ModernBuilds);

  /// <summary>The full copy a variant path stands in for, or the path itself for anything else.</summary>
  public static string FullPathOf(string path) => FullOf.GetValueOrDefault(path, path);

  /// <summary>Whether the path draws vegetation: anything but the culled and translucent families.</summary>
  public static bool DrawsVegetation(string path) {
    // Only the culled and translucent families are excluded, so terrain and any unrelated path
    // count as vegetation.
    var Full = FullPathOf(path);
    return Full != "res://src/Engine/material/standard_material_culled.gdshader"
      && Full != "res://src/Engine/material/standard_material_translucent.gdshader";
  }

  /// <summary>Whether the path draws grass: a vegetation no-specular build.</summary>
  public static bool DrawsGrass(string path) {
    // Only no-specular builds carry FABLE_LITE_NO_SPEC, in both flavours, since the mirror keeps
    // the defines.
    return DrawsVegetation(path) && Builds.TryGetValue(path, out var Build)
      && Array.IndexOf(Build.Defines, "FABLE_LITE_NO_SPEC") >= 0;
  }

  /// <summary>Whether a path is the terrain splat shader or one of its variants.</summary>
  public static bool IsTerrainSplat(string path) =>
    path is not null && FullPathOf(path) == TerrainFullPath;

  /// <summary>Whether warming should skip the path: every variant under Full; under Lite the replaced full
  /// shaders and the other flavour's copies.</summary>
  public static bool SkipWarm(string path) => !Lite ? FullOf.ContainsKey(path)
    : Models.ContainsKey(path) || path == TerrainFullPath
    || FullOf.ContainsKey(path) && path.Contains("/lite/modern/", StringComparison.Ordinal) != ModernBuilds;

  /// <summary>The replacement shader path for a material's full shader path, picked by its specular map,
  /// environment map, PBR setting and foliage flag. Null: not one of the variant's materials, a family
  /// without the environment-mapped copy, or the Full mode - keep the full shader.</summary>
  public static string ModelPath(string fullPath, bool specularMap, bool envmap, bool pbr, bool foliage) {
    if (!Lite || !Models.TryGetValue(fullPath, out var Set)) return null;
    // Without PBR, a material that lacks a specular map, or is foliage without an environment map,
    // takes the no-specular copy. A tree leaf with a specular map but no environment map gets
    // NoSpec.
    if (!pbr && (!specularMap || foliage && !envmap)) return Flavour(Set.NoSpec);
    // A specular map plus an environment map wants the environment-mapped copy. For the tree and
    // wind families this is null, so they keep the full shader. Everything else, PBR included,
    // takes the plain lite copy.
    return envmap && specularMap ? Set.Env is { } Env ? Flavour(Env) : null : Flavour(Set.Lite);
  }

  /// <summary>The terrain shader: under Lite the lite splat when normals are bound and the terrain is not
  /// flat, the flat one otherwise; the full splat under Full.</summary>
  public static string TerrainPath(bool normalsBound) => Lite ? Flavour(normalsBound && !FlatTerrain
    ? TerrainLitePath : TerrainFlatPath) : TerrainFullPath;

  /// <summary>The no-cliff twin of a lite terrain build, in the same flavour, or null where there is none.</summary>
  public static string TerrainNoCliffPath(string path) => path is null ? null
    : (Unflavour(path) switch {
      TerrainLitePath => TerrainLiteNoCliffPath, TerrainFlatPath => TerrainFlatNoCliffPath, _ => null })
    is { } No ? path.Contains("/lite/modern/", StringComparison.Ordinal)
      ? No.Replace("/lite/", "/lite/modern/", StringComparison.Ordinal) : No : null;

  /// <summary>The paged terrain shader under Lite, the full splat otherwise.</summary>
  public static string PageTerrainPath => Lite ? Flavour(TerrainPagePath) : TerrainFullPath;

  /// <summary>
  /// This matches "#define NAME" at the start of any line, leading whitespace allowed. The word
  /// boundary keeps FOO from matching FOO_BAR, and a commented-out define does not match.
  /// </summary>
  public static bool Defines(string code, string name) =>
    System.Text.RegularExpressions.Regex.IsMatch(code,
      @"^\s*#define\s+" + System.Text.RegularExpressions.Regex.Escape(name) + @"\b",
      System.Text.RegularExpressions.RegexOptions.Multiline);

  public static string WithExtraDefines(string code, IEnumerable<string> defines) {
    // Defines already present in the code are skipped, so none is composed twice.
    foreach (var Define in defines)
      if (!Defines(code, Define)) code = Peldelix.Fx.Engine_FxDepthReads.Compose(code, Define);
    return code;
  }
}
