using System;
using System.Collections.Generic;
using Godot;
using System.Threading;
using Peldelix.Core;
using Peldelix.Fx;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Android opt-in variant of the water shader: a copy of the imported shader composed with
/// the zenith define. Armed by a config key; other platforms get the imported shader unchanged.
/// </summary>
public static class AndroidWaterZenith
{
    public const string Key = "android_water_zenith_once";
    public const string Define = "FABLE_WATER_ZENITH_VERTEX";

    private static Shader _built;
    private static readonly object Gate = new();

    public static bool Wanted(System.Collections.Generic.IReadOnlyDictionary<string, string> values) =>
        Engine_PeldelixConfig.Bool(values, Key, false);

    public static string Compose(string code) =>
        Engine_FxDepthReads.Compose(code, Define);

    /// <summary>
    /// Memoised COPY of the imported shader (never mutated in place), so
    /// the ordinary resource cache stays untouched.
    /// </summary>
    public static Shader Load(string path)
    {
        // The imported shader is returned as-is when the load fails or the variant is not armed.
        var original = GD.Load<Shader>(path);
        if (original is null || !Chosen.Value) return original;
        // Built once, from the first path loaded while armed. Every later call returns that same
        // instance, whatever path it passes.
        lock (Gate) return _built ??= new Shader { Code = Compose(original.Code) };
    }

    // Lazy (thread-safe) single read of the config.
    private static readonly System.Lazy<bool> Chosen = new(() =>
    {
        // Off-Android is settled before the config is touched. A config failure means off.
        if (!Engine_Platform.IsAndroid) return false;
        try { return Wanted(Engine_PeldelixConfig.Read(out _)); }
        catch (System.Exception) { return false; }
    }, LazyThreadSafetyMode.ExecutionAndPublication);
}
