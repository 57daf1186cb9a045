namespace Peldelix.AndroidRuntime;

using System.Threading;
using Godot;
using Peldelix.Core;
using Peldelix.Fx;
using Peldelix.Level;

/// <summary>
/// `sky_dome_globals`: the sky dome's Rayleigh and Mie coefficients read
/// from global shader parameters published from the CPU, instead of
/// computed in the shader.
/// </summary>
/// <remarks>
/// The sky shader is composed with the <c>FABLE_SKY_GLOBALS</c> define, and
/// the two global shader parameters are registered before it first compiles.
/// </remarks>
public static class AndroidSkyGlobals
{
    public const string Key = "sky_dome_globals";

    /// <summary>
    /// Whether the horizon distance is written every publish: while the
    /// radiance is not known to be unread.
    /// </summary>
    public static bool KeepsRefreshing(bool radianceKnownUnread) => !radianceKnownUnread;

    public const string Define = "FABLE_SKY_GLOBALS";

    public const string BetaRayleighGlobal = "fable_sky_beta_rayleigh";

    public const string BetaMieGlobal = "fable_sky_beta_mie";

    /// <summary>
    /// The sky material's horizon distance parameter.
    /// </summary>
    static readonly StringName HorizonDistanceName = "horizon_distance";

    /// <summary>
    ///     The composed sky shader, built once and shared by every caller.
    /// </summary>
    static Shader? _built;

    static readonly object Gate = new();

    /// <summary>
    ///     Read once: on Android and wanted in the config; the choice does
    ///     not change within a run.
    /// </summary>
    static readonly Lazy<bool> Chosen = new(() =>
    {
        if (!Engine_Platform.IsAndroid)
        {
            return false;
        }
        try
        {
            return Wanted(Engine_PeldelixConfig.Read(out _));
        }
        catch (Exception)
        {
            // A file that will not read keeps the default off.
            return false;
        }
    }, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>The choice the config makes, off by default.</summary>
    public static bool Wanted(IReadOnlyDictionary<string, string> values) =>
        Engine_PeldelixConfig.Bool(values, Key, false);

    /// <summary>
    ///     The shader code with the <c>#define</c> added.
    /// </summary>
    public static string Compose(string code) => Engine_FxDepthReads.Compose(code, Define);

    /// <summary>
    ///     The shader at <paramref name="path"/>; for the sky shader, when
    ///     chosen, one composed shader shared by every caller. Any other
    ///     path, or when not chosen, gets the loaded shader unchanged.
    /// </summary>
    /// <remarks>
    /// Also registers the two global shader parameters, once, before the
    /// composed shader ever compiles.
    /// </remarks>
    public static Shader Load(string path)
    {
        var source = GD.Load<Shader>(path);
        // The path must match exactly. Any other shader, or any run where this is off, gets the
        // loaded shader back untouched.
        if (source == null || !Chosen.Value || path != "res://src/Engine/level/environment/sky.gdshader")
        {
            // A null load still reaches its caller unchanged.
            return source!;
        }

        // The lock makes concurrent first loads build a single shader and register the globals
        // once.
        lock (Gate)
        {
            if (_built == null)
            {
                // The globals are registered before the composed shader is created, so its global
                // uniforms already exist when it first compiles. Names already registered are left
                // as they are.
                var existing = RenderingServer.GlobalShaderParameterGetList();
                if (!existing.Contains(BetaRayleighGlobal))
                {
                    // These starting values hold until the first Publish overwrites them.
                    RenderingServer.GlobalShaderParameterAdd(BetaRayleighGlobal, RenderingServer.GlobalShaderParameterType.Vec3, new Vector3(0.001f, 0.0015f, 0.004f));
                }
                if (!existing.Contains(BetaMieGlobal))
                {
                    RenderingServer.GlobalShaderParameterAdd(BetaMieGlobal, RenderingServer.GlobalShaderParameterType.Vec3, new Vector3(0.0056f, 0.0064f, 0.0105f));
                }
                // The shader is composed from the first caller's source. Every later load returns
                // this same instance.
                _built = new Shader { Code = Compose(source.Code) };
            }
            return _built;
        }
    }

    /// <summary>
    ///     Whether <paramref name="material"/> uses the composed shader.
    /// </summary>
    public static bool Drives(ShaderMaterial? material) =>
        _built != null && material != null && ReferenceEquals(material.Shader, _built);

    /// <summary>
    ///     Publishes the scattering coefficients as global shader parameters
    ///     and keeps the material's horizon distance at 1900.
    /// </summary>
    /// <returns>
    /// Whether the values were published.
    /// </returns>
    public static bool Publish(ShaderMaterial material, float[] betaRayleigh, float[] betaMie)
    {
        // Materials not using the composed shader never touch the shared globals.
        if (!Drives(material))
        {
            return false;
        }
        // Both arrays must hold at least three elements, and only the first three are read. These
        // globals are shared, so every shader reading them sees the new values.
        RenderingServer.GlobalShaderParameterSet(
            BetaRayleighGlobal,
            new Vector3(betaRayleigh[0], betaRayleigh[1], betaRayleigh[2]));
        RenderingServer.GlobalShaderParameterSet(
            BetaMieGlobal,
            new Vector3(betaMie[0], betaMie[1], betaMie[2]));
        const float horizonDistance = 1900f;
        // The write is skipped only when radiance is known to be unread and the material already
        // holds 1900. Otherwise the horizon distance is written on every publish.
        if (KeepsRefreshing(Engine_SkyCosts.RadianceKnownUnread) || material.GetShaderParameter(HorizonDistanceName).AsSingle() != horizonDistance)
        {
            material.SetShaderParameter(HorizonDistanceName, horizonDistance);
        }
        return true;
    }
}
