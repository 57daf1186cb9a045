using System;
using Godot;
using Peldelix.Core;
using Peldelix.Host;

namespace Peldelix.Level;

/// <summary>
/// Weather particles, drawn as one batched mesh of quads that a shader
/// positions. Rain count = rain density * 15000; snow is not density-driven.
/// </summary>
public static class Engine_Weather
{
    public const string ShaderPath = "res://src/Engine/level/environment/weather.gdshader";
    public const int MaxRain = 20000;
    public const int MaxSnow = 8000;
    private const float RainDensityToCount = 15000f;
    private const float SnowBaseCount = 4096f;
    public const float WeatherGate = 0.05f;   // below this no particles are spawned

    /// <summary>
    /// Both gates are strict: density 0.05 gives 0. Density 0.5 gives 7500 quads, and density 1
    /// gives 15000, which stays under MaxRain.
    /// </summary>
    public static int RainCount(float rainDensity, float rainSize)
    {
        if (rainSize <= WeatherGate || rainDensity <= WeatherGate) return 0;
        return Math.Clamp((int)(rainDensity * RainDensityToCount), 0, MaxRain);
    }

    /// <summary>
    /// Snow is either 4096 or 0. With the current constants the clamp to MaxSnow never changes it.
    /// </summary>
    public static int SnowCount(float snowFallSpeed, float snowSize) =>
        Math.Clamp(snowFallSpeed > WeatherGate && snowSize > WeatherGate ? (int)SnowBaseCount : 0,
                   0, MaxSnow);

    /// <summary>
    /// The level's weather node: room for MaxRain rain and MaxSnow snow quads, started at the
    /// level theme's rain and snow and then driven by the guest's weather. Null when the shader
    /// does not load.
    /// </summary>
    public static Engine_WeatherNode? Build(WeatherTheme weather, float windAngle, float windSpeed)
    {
        var shader = GD.Load<Shader>(ShaderPath);
        if (shader == null)
        {
            GD.Print($"[weather] shader missing at {ShaderPath}");
            return null;
        }

        var material = new ShaderMaterial { Shader = shader };
        // The wind in the shader's plane, its direction times its speed.
        material.SetShaderParameter("wind", new Vector2(MathF.Cos(windAngle), MathF.Sin(windAngle)) * windSpeed);
        var node = new Engine_WeatherNode
        {
            Name = "Weather",
            RainCapacity = MaxRain,
            SnowCapacity = MaxSnow,
            Mesh = BuildQuads(MaxRain, MaxSnow),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        node.Attach(material);
        node.Apply(weather.RainDensity, weather.RainSize, weather.SnowFallSpeed, weather.SnowSize, "theme");
        return node;
    }

    private static ArrayMesh BuildQuads(int rain, int snow)
    {
        var total = rain + snow;
        // Six vertices per quad, two triangles with no index buffer.
        var vertices = new Vector3[total * 6];
        var uvs = new Vector2[total * 6];
        var customs = new Vector2[total * 6];
        Vector2[] corners =
        {
            new(0, 0), new(1, 0), new(0, 1),
            new(1, 0), new(1, 1), new(0, 1),
        };
        for (var I = 0; I < total; I++)
        {
            var isSnow = I >= rain;
            // UV2 holds a per-kind index and a kind flag (0 rain, 1 snow). Snow indices restart at
            // 0 after the rain quads.
            var custom = new Vector2(isSnow ? I - rain : I, isSnow ? 1f : 0f);
            for (var k = 0; k < 6; k++)
            {
                var v = I * 6 + k;
                // Vertices sit at origin; the shader places each quad.
                vertices[v] = Vector3.Zero;
                uvs[v] = corners[k];
                customs[v] = custom;
            }
        }

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        arrays[(int)Mesh.ArrayType.TexUV2] = customs;

        var mesh = new ArrayMesh();
        Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays);
        mesh.SurfaceSetName(0, "Weather");
        // Every vertex sits at the origin, so the computed bounds would be empty and the mesh
        // culled. The box spans -4096..4096 on each axis.
        mesh.CustomAabb = new Aabb(new Vector3(-4096f, -4096f, -4096f), new Vector3(8192f, 8192f, 8192f));
        return mesh;
    }

    public static Vector3 WindWorld { get; set; } = Vector3.Zero;
}
