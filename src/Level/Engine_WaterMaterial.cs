using System.Runtime.CompilerServices;

using Godot;

using Peldelix.AndroidRuntime;
using Peldelix.Textures;

namespace Peldelix.Level;

/// <summary>
/// Mirror and water surfaces, shaded from the <c>.water</c> payload a stage ships.
/// </summary>
public static class Engine_WaterMaterial
{
    public const string ShaderPath = "res://src/Engine/level/water/water.gdshader";

    /// <summary>
    /// Whether the <c>PELDELIX_WATER</c> environment variable selects the shader's guest path.
    /// </summary>
    public static bool GuestMode =>
        OS.GetEnvironment("PELDELIX_WATER").Equals("guest", System.StringComparison.OrdinalIgnoreCase);

    public delegate string? FindByName(string fileName);

    public delegate byte[]? ReadAsset(string virtualPath);

    private static readonly StringName GuestWaterName = "guest_water";
    private static readonly StringName HasWaterMaskName = "has_water_mask";
    private static readonly StringName NormalMapName = "normal_map";
    private static readonly StringName WBiasName = "w_bias";
    private static readonly StringName WDeepName = "w_deep";
    private static readonly StringName WEdgeName = "w_edge";
    private static readonly StringName WGlitName = "w_glit";
    private static readonly StringName WMaskBoundsName = "w_mask_bounds";
    private static readonly StringName WPhaseName = "w_phase";
    private static readonly StringName WReflpName = "w_reflp";
    private static readonly StringName WScaleName = "w_scale";
    private static readonly StringName WSpeedName = "w_speed";
    private static readonly StringName WSurfaceName = "w_surface";
    private static readonly StringName WaterMaskName = "water_mask";

    /// <summary>
    /// Advances the drift phase of every water material under <paramref name="water"/>, wrapping each
    /// component into [0, 1).
    /// </summary>
    /// <param name="water">The surface root whose children are the per-body material carriers.</param>
    /// <param name="delta">Seconds since the last drawn frame.</param>
    public static void AdvancePhases(Node3D water, float delta)
    {
        if (water is null)
        {
            return;
        }

        // Only direct MeshInstance3D children whose override material has passed through Apply
        // advance. Other children are skipped.
        for (int child = 0, last = water.GetChildCount(); child < last; child++)
        {
            if (water.GetChild(child) is not MeshInstance3D instance)
            {
                continue;
            }

            if (instance.MaterialOverride is not ShaderMaterial material ||
                !Phases.TryGetValue(material, out Phase? phase))
            {
                continue;
            }

            // Floor wraps both ways: 0.9 + 0.3 gives 0.2, and -0.1 gives 0.9.
            Vector4 next = phase.Value + phase.Speed * delta;
            phase.Value = new Vector4(
                next.X - Mathf.Floor(next.X),
                next.Y - Mathf.Floor(next.Y),
                next.Z - Mathf.Floor(next.Z),
                next.W - Mathf.Floor(next.W));
            material.SetShaderParameter(WPhaseName, phase.Value);
        }
    }

    /// <summary>The drift and last bound theme of each material.</summary>
    private static readonly ConditionalWeakTable<ShaderMaterial, Phase> Phases = new();

    /// <summary>
    /// A fresh material for one body: the shared shader, the default theme, the body's normal map and,
    /// when its tiles give one, the water mask. Returns <see langword="null"/> with
    /// <paramref name="error"/> set when the shader is missing.
    /// </summary>
    public static ShaderMaterial Build(WaterBody body, ReadAsset read, FindByName? findByName, out string error)
    {
        error = string.Empty;
        Shader? shader = AndroidWaterZenith.Load(ShaderPath);
        if (shader is null)
        {
            error = "water shader missing at " + ShaderPath;
            // Null despite the non-null return type; callers must check error.
            return null!;
        }

        var material = new ShaderMaterial { Shader = shader };

        if (GuestMode)
        {
            material.SetShaderParameter(GuestWaterName, true);
        }

        Texture2D? normalMap = LoadTexture(body.NormalMapPath, read, findByName);
        if (normalMap is not null)
        {
            material.SetShaderParameter(NormalMapName, normalMap);
        }
        else
        {
            string stated = body.NormalMapPath;
            GD.Print(stated is { Length: > 0 }
                ? "[water] no normal map bound; stated path was '" + stated + "'"
                : "[water] no normal map bound; the body states no NormalMapPath at all");
        }

        // The first Apply registers the material for phase drift and uploads every theme uniform.
        Apply(material, WaterTheme.Default);

        // Without a mask the surface stays opaque.
        Engine_WaterMask.Mask? waterMask = Engine_WaterMask.TryBuild(body);
        // Without a mask, has_water_mask is never set.
        if (waterMask is { } readyMask)
        {
            material.SetShaderParameter(WaterMaskName, readyMask.Texture);
            material.SetShaderParameter(WMaskBoundsName, readyMask.Bounds);
            material.SetShaderParameter(HasWaterMaskName, true);
        }

        return material;
    }

    /// <summary>
    /// Binds a body's theme uniforms, uploading only those that changed since the last call.
    /// </summary>
    public static void Apply(ShaderMaterial material, WaterTheme theme)
    {
        Phase phase = Phases.GetOrCreateValue(material);
        // A new Phase starts with zero vectors, so the first call uploads every uniform even when
        // values match those zeros.
        bool first = !phase.HasTheme;

        Vector4 bias = new(theme[7], theme[8], theme[6], theme[16]);
        if (first || phase.Bias != bias)
        {
            phase.Bias = bias;
            material.SetShaderParameter(WBiasName, bias);
        }

        // Also the rate AdvancePhases adds each frame.
        Vector4 speed = new(theme[20], theme[21], theme[22], theme[23]);
        if (first || phase.Speed != speed)
        {
            phase.Speed = speed;
            material.SetShaderParameter(WSpeedName, speed);
        }

        float normalScale = theme[24];
        float reflectionScale = theme[25];
        Vector4 scale = new(normalScale, normalScale, reflectionScale, reflectionScale);
        if (first || phase.Scale != scale)
        {
            phase.Scale = scale;
            material.SetShaderParameter(WScaleName, scale);
        }

        Vector4 surface = new(theme[0], theme[1], theme[2], 0f);
        if (first || phase.Surface != surface)
        {
            phase.Surface = surface;
            material.SetShaderParameter(WSurfaceName, surface);
        }

        Vector4 deep = new(theme[3], theme[4], theme[5], theme[11]);
        if (first || phase.Deep != deep)
        {
            phase.Deep = deep;
            material.SetShaderParameter(WDeepName, deep);
        }

        Vector4 reflp = new(theme[9], theme[10], theme[12], theme[13]);
        if (first || phase.Reflp != reflp)
        {
            phase.Reflp = reflp;
            material.SetShaderParameter(WReflpName, reflp);
        }

        // Only two components come from the theme; the others are always zero.
        Vector4 glit = new(theme[14], theme[15], 0f, 0f);
        if (first || phase.Glit != glit)
        {
            phase.Glit = glit;
            material.SetShaderParameter(WGlitName, glit);
        }

        Vector4 edge = Engine_WaterTheme.EdgeBlend(theme);
        if (first || phase.Edge != edge)
        {
            phase.Edge = edge;
            material.SetShaderParameter(WEdgeName, edge);
        }

        // Set only after every group, so the first flag covers all of them in this call.
        phase.HasTheme = true;
    }

    /// <summary>One surface's drift and the theme it was last bound from.</summary>
    private sealed class Phase
    {
        public Vector4 Speed, Value;
        public bool HasTheme;
        public Vector4 Bias, Scale, Surface, Deep, Reflp, Glit, Edge;
    }

    /// <returns>The texture, or null when it is missing or does not decode.</returns>
    public static Texture2D? LoadTexture(string? path, ReadAsset read, FindByName? findByName)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // Unifies separators and trims outer slashes: "\a\b.dds" becomes "a/b.dds".
        string requested = path.Replace('\\', '/').Trim('/');
        // Tries the path as given, then under "data/". Only then is the bare file name handed to
        // findByName.
        byte[]? data = read(requested) ?? read("data/" + requested);
        if (data is null && findByName is not null)
        {
            int slash = requested.LastIndexOf('/');
            string leaf = slash < 0 ? requested : requested[(slash + 1)..];
            if (findByName(leaf) is { } resolved)
            {
                data = read(resolved);
            }
        }

        if (data is null)
        {
            GD.Print("[water] normal map not found: " + requested);
            return null;
        }

        ImageTexture? texture = Engine_TexImage.TryCreateTexture(data, out string error);
        if (texture is null)
        {
            GD.Print("[water] " + requested + ": " + error);
        }

        return texture;
    }
}
