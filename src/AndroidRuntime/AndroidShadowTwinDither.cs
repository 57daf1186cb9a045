namespace Peldelix.AndroidRuntime;

using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;

/// <summary>
/// On the phone, a shadow twin whose fade has ended and whose alpha is full
/// draws with one shared material that keeps it whole, instead of the
/// shadow caster's own shader.
/// </summary>
public static class AndroidShadowTwinDither
{
    public const string Key = "prop_shadow_twin_whole";

    /// <summary>The shadow caster's shader, the only one this applies to.</summary>
    const string CasterPath = "res://src/Engine/entities/shadow_caster.gdshader";

    public const string ShaderPath = "res://src/android/shadow_caster_whole.gdshader";

    /// <summary>
    /// Entries live only as long as their node, so this table never keeps a freed twin alive.
    /// </summary>
    static readonly ConditionalWeakTable<GeometryInstance3D, State> Twins = new();

    /// <summary>
    ///     The choice, read once at first use: on Android and wanted in the
    ///     config; off when the config cannot be read.
    /// </summary>
    static readonly Lazy<bool> Chosen = new(() =>
    {
        // A config that won't read keeps this off for the whole run.
        try
        {
            return Engine_Platform.IsAndroid
                && Wanted(Engine_PeldelixConfig.Read(out _));
        }
        catch (Exception)
        {
            return false;
        }
    });

    /// <summary>
    /// One material is shared by every whole twin. Settle compares it by reference, so it must stay
    /// a single instance.
    /// </summary>
    static readonly Lazy<ShaderMaterial> WholeMaterial = new(() =>
        new ShaderMaterial { Shader = GD.Load<Shader>(ShaderPath) });

    /// <summary>
    ///     The choice the config makes, off by default.
    /// </summary>
    public static bool Wanted(IReadOnlyDictionary<string, string> values) =>
        Engine_PeldelixConfig.Bool(values, Key, false);

    /// <summary>
    ///     Whether this runs: read once, the choice does not change within a
    ///     run.
    /// </summary>
    public static bool On => Chosen.Value;

    /// <summary>
    ///     What <c>Register</c> may take: exactly one surface, drawn with the
    ///     shadow caster's own shader.
    /// </summary>
    public static bool Eligible(int surfaces, string? surfaceShaderPath) =>
        surfaces == 1 && surfaceShaderPath == CasterPath;

    /// <summary>
    ///     Whether a twin draws whole: no fade-out band and full alpha.
    /// </summary>
    public static bool Whole(float fadeOutEnd, float alpha) =>
        !(fadeOutEnd > 0f) && alpha >= 1f;

    /// <summary>
    ///     Tracks an eligible twin and settles its material. Twins that are
    ///     not eligible, or any twin while this is off, are left unchanged.
    /// </summary>
    public static void Register(MultiMeshInstance3D twin)
    {
        // A twin without a multimesh or a mesh is never tracked.
        if (!On || twin.Multimesh?.Mesh is not { } mesh)
        {
            return;
        }

        // Only a single surface drawn with a shader can be the shadow
        // caster; anything else is left alone.
        if (mesh.GetSurfaceCount() is not 1
            || mesh.SurfaceGetMaterial(0) is not ShaderMaterial { Shader: { } shader }
            || !Eligible(mesh.GetSurfaceCount(), shader.ResourcePath))
        {
            return;
        }

        // Registering again replaces any earlier state with fresh defaults (no band, full alpha).
        // The twin then draws whole until Band or Alpha reports otherwise.
        var state = new State();
        Twins.AddOrUpdate(twin, state);
        Settle(twin, state);
    }

    /// <summary>
    ///     Records a tracked twin's fade-out end and settles its material.
    /// </summary>
    public static void Band(GeometryInstance3D node, float fadeOutEnd)
    {
        if (!On || !Twins.TryGetValue(node, out var state))
        {
            return;
        }
        state.FadeOutEnd = fadeOutEnd;
        Settle(node, state);
    }

    /// <summary>
    ///     Records a tracked twin's alpha and settles its material.
    /// </summary>
    public static void Alpha(GeometryInstance3D node, float alpha)
    {
        if (!On || !Twins.TryGetValue(node, out var state))
        {
            return;
        }
        state.Alpha = alpha;
        Settle(node, state);
    }

    /// <summary>
    ///     Cheap to call redundantly: the material override is only set when
    ///     it changes.
    /// </summary>
    static void Settle(GeometryInstance3D twin, State state)
    {
        // Null removes the override, and the twin draws with its surface's own material again. A
        // NaN fade-out end counts as no band.
        var desired = Whole(state.FadeOutEnd, state.Alpha) ? WholeMaterial.Value : null;
        if (!ReferenceEquals(twin.MaterialOverride, desired))
        {
            twin.MaterialOverride = desired;
        }
    }

    sealed class State
    {
        public float FadeOutEnd;
        public float Alpha = 1f;
    }
}
