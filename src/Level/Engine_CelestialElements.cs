using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Level;

/// <summary>
/// The level's celestial elements on the modern path: the sun beams, sun glare, moon and moon glare
/// as textured quads under one "Celestial" container, each held at a fixed distance along its body's
/// direction from the camera. The sun disc is not among them: the post effect draws it from
/// <see cref="ElementParams"/> (Engine_PostFxSunSources). Sizes, distances and tints follow the
/// classic path's sprites (Engine_ClassicSkyElements) on the theme's own values.
/// </summary>
public static class Engine_CelestialElements
{
    /// <summary>
    /// Below this an element counts as off, the same gate the classic sky elements use.
    /// </summary>
    private const float Gate = 0.0001f;

    /// <summary>
    /// Places the quad at element_distance along element_dir from the camera, spanned by
    /// element_half, with the depth squashed next to the far plane as the classic sky dome does.
    /// </summary>
    private const string ShaderCode =
        "shader_type spatial;\n" +
        "render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;\n" +
        "uniform vec3 element_dir = vec3(0.0, 1.0, 0.0);\n" +
        "uniform float element_distance = 1000.0;\n" +
        "uniform vec2 element_half = vec2(1.0);\n" +
        "uniform vec4 element_colour = vec4(1.0);\n" +
        "uniform vec4 element_uv = vec4(0.0, 0.0, 1.0, 1.0);\n" +
        "uniform sampler2D element_texture : source_color, filter_linear_mipmap, repeat_disable;\n" +
        "void vertex() {\n" +
        "    vec3 forward = normalize(element_dir);\n" +
        "    vec3 side = normalize(cross(abs(forward.y) > 0.999 ? vec3(1.0, 0.0, 0.0) : vec3(0.0, 1.0, 0.0), forward));\n" +
        "    vec3 up = cross(forward, side);\n" +
        "    vec3 world = INV_VIEW_MATRIX[3].xyz + forward * element_distance\n" +
        "        + side * (VERTEX.x * element_half.x) + up * (VERTEX.y * element_half.y);\n" +
        "    POSITION = PROJECTION_MATRIX * VIEW_MATRIX * vec4(world, 1.0);\n" +
        "    POSITION.z = POSITION.w * 1e-6;\n" +
        "    UV = mix(element_uv.xy, element_uv.zw, UV);\n" +
        "}\n" +
        "void fragment() {\n" +
        "    vec4 texel = texture(element_texture, UV);\n" +
        "    ALBEDO = texel.rgb * element_colour.rgb;\n" +
        "    ALPHA = texel.a * element_colour.a;\n" +
        "}\n";

    private static Shader _shader;

    /// <summary>
    /// The theme's element values in one block: moon intensity, size, glare intensity, glare size,
    /// transparency and star brightness (0 to 5), sun disc size, intensity and colour (6 to 10), sun
    /// beams width, height and intensity (11 to 13), sun glare intensity and size (14, 15).
    /// </summary>
    public static float[] ElementParams(SkyTheme sky)
    {
        return new[]
        {
            sky.MoonIntensity, sky.MoonSize, sky.MoonGlareIntensity, sky.MoonGlareSize,
            sky.MoonTransparency, sky.StarBrightness,
            sky.SunDiscSize, sky.SunDiscIntensity,
            sky.SunDiscColour[0], sky.SunDiscColour[1], sky.SunDiscColour[2],
            sky.SunBeamsWidth, sky.SunBeamsHeight, sky.SunBeamsIntensity,
            sky.SunGlareIntensity, sky.SunGlareSize,
        };
    }

    /// <summary>
    /// A quad from -1 to 1 on X and Y with UVs 0..1 (V down), for a shader that places it by
    /// element_dir, element_distance and element_half. Its bounds are huge so it is never culled
    /// wherever the shader puts it.
    /// </summary>
    public static ArrayMesh QuadMesh(string name)
    {
        Vector3[] corners =
        {
            new(-1f, -1f, 0f), new(1f, -1f, 0f), new(1f, 1f, 0f), new(-1f, 1f, 0f),
        };
        Vector2[] uv =
        {
            new(0f, 1f), new(1f, 1f), new(1f, 0f), new(0f, 0f),
        };
        int[] indices = { 0, 1, 2, 0, 2, 3 };
        Godot.Collections.Array arrays = new();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = corners;
        arrays[(int)Mesh.ArrayType.TexUV] = uv;
        arrays[(int)Mesh.ArrayType.Index] = indices;
        ArrayMesh mesh = new() { ResourceName = name };
        Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays);
        arrays.Dispose();
        mesh.SurfaceSetName(0, name);
        mesh.CustomAabb = new Aabb(new Vector3(-8192, -8192, -8192), new Vector3(16384, 16384, 16384));
        return mesh;
    }

    /// <summary>
    /// Builds the "Celestial" container for the theme at the frame's time of day, or null when no
    /// element is on or none of their textures loads.
    /// </summary>
    public static Node3D Build(SkyTheme sky, SkyFrame frame, Func<string, byte[]> read, int renderPriority)
    {
        float[] p = ElementParams(sky);
        Vector3 sun = Direction(frame.SunDirection);
        Vector3 moon = Direction(frame.MoonDirection);
        // The sun elements take the atmosphere's sun colour, as the post effect's disc does.
        var atmosphere = new AtmosphereState();
        Engine_SkyAtmosphere.Compute(Engine_SkyAtmosphere.FromFrame(frame, sky), atmosphere);
        Vector3 sunColour = new(atmosphere.SunElementColour[0], atmosphere.SunElementColour[1], atmosphere.SunElementColour[2]);
        bool sunUp = frame.SkyParams[0] >= Gate;
        // The moon texture is a strip of eight phases, each 1/8 wide.
        int phase = Math.Clamp(Engine_ClassicTheme.MoonPhase, 0, 7);

        var elements = new List<(string Name, bool On, uint Hash, Vector3 Direction, float Distance, Vector2 Half, Vector4 Colour, Vector4 Uv)>
        {
            ("SunBeams", sunUp && p[13] >= Gate && sky.HasSunBeamsTexture, sky.SunBeamsTextureHash, sun, 1900f,
                new Vector2(p[11] * 600f, p[12] * 600f), Tint(sunColour * p[13], 1f), new Vector4(0, 0, 1, 1)),
            ("SunGlare", sunUp && p[14] >= Gate && sky.HasSunGlareTexture, sky.SunGlareTextureHash, sun, 1999f,
                Vector2.One * (p[15] * 2000f), Tint(sunColour * p[14], 1f), new Vector4(0, 0, 1, 1)),
            ("Moon", p[0] >= Gate && sky.HasMoonTexture, sky.MoonTextureHash, moon, 4000f,
                Vector2.One * (p[1] * 400f), Tint(Vector3.One * p[0], p[4]), new Vector4(phase * 0.125f, 0, (phase + 1) * 0.125f, 1)),
            ("MoonGlare", p[2] >= Gate && sky.HasMoonGlareTexture, sky.MoonGlareTextureHash, moon, 1000f,
                Vector2.One * (p[3] * 300f), Tint(Vector3.One * (0.025f * p[2]), 1f), new Vector4(0, 0, 1, 1)),
        };

        Node3D container = null;
        foreach (var element in elements)
        {
            if (!element.On || element.Hash == 0)
                continue;
            Texture2D texture = Engine_EnvironmentTextures.Load(element.Hash, read, out string path);
            if (texture == null)
            {
                GD.Print($"[celestial] {element.Name} texture 0x{element.Hash:X8} " +
                    (path.Length == 0 ? "unresolved" : $"'{path}' did not decode"));
                continue;
            }
            _shader ??= new Shader { Code = ShaderCode };
            var material = new ShaderMaterial { Shader = _shader, RenderPriority = renderPriority };
            material.SetShaderParameter("element_dir", element.Direction);
            material.SetShaderParameter("element_distance", element.Distance);
            material.SetShaderParameter("element_half", element.Half);
            material.SetShaderParameter("element_colour", element.Colour);
            material.SetShaderParameter("element_uv", element.Uv);
            material.SetShaderParameter("element_texture", texture);
            container ??= new Node3D { Name = "Celestial" };
            container.AddChild(new MeshInstance3D
            {
                Name = element.Name,
                Mesh = QuadMesh(element.Name),
                MaterialOverride = material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Layers = 1u | (1u << 15),
                ExtraCullMargin = 16384,
            });
        }
        if (container != null)
            GD.Print($"[celestial] {container.GetChildCount()} element(s) at tod={frame.TimeOfDay:0.##}");
        return container;
    }

    /// <summary>
    /// The frame's direction in Godot axes; a zero-length one falls back to straight up.
    /// </summary>
    private static Vector3 Direction(float[] direction)
    {
        Vector3 godot = Engine_SkyFrame.ToGodot(direction);
        return godot.LengthSquared() > 1e-12f ? godot.Normalized() : Vector3.Up;
    }

    private static Vector4 Tint(Vector3 colour, float alpha) => new(colour.X, colour.Y, colour.Z, alpha);
}
