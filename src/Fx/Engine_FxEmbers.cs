/*
 * Builds a GPU particle node for rising, spiralling embers from a recipe piece. Make copies the
 * piece's fields into uniforms of one shared particle process shader, which is compiled on first
 * use and reused by every later call. Each call still creates its own ShaderMaterial and particle
 * node. Inside the shader, start seeds each particle's random values and process moves it along a
 * widening helix as its age goes from 0 to 1. The quad each particle draws uses a billboard
 * material from Engine_FxRecipePieces.
 */
using Godot;

namespace Peldelix.Fx;

/// <summary>
/// Warm rising embers: particles rise along the normal with a slow spin about it,
/// widening from the base radius to the top radius as they go.
/// </summary>
public static class Engine_FxEmbers
{
    private static Shader _shader;

    /// <summary>
    /// CUSTOM holds per-particle state: x is a random start angle, y is normalised age, and z and w
    /// are random factors that scale radius and spin by 0.8 to 1.2. Example: at t = 0.5 with
    /// radius0 0.3 and radius1 1.4, the radius is 0.85 times the factor, so 0.68 to 1.02, and the
    /// height is 1.5 plus jitter. Writing the size onto the basis diagonal replaces any rotation.
    /// </summary>
    private const string ProcessShader = @"shader_type particles;
uniform float height = 3.0;
uniform float radius0 = 0.3;
uniform float radius1 = 1.4;
uniform float spin = 4.0;
uniform float size0 = 0.5;
uniform float size1 = 0.15;
uniform vec4 color0 : source_color = vec4(1.0, 0.6, 0.15, 1.0);
uniform vec4 color1 : source_color = vec4(0.6, 0.05, 0.0, 0.0);
uniform float jitter = 0.15;

uint pcg(uint v) {
	uint state = v * 747796405u + 2891336453u;
	uint word = ((state >> ((state >> 28u) + 4u)) ^ state) * 277803737u;
	return (word >> 22u) ^ word;
}

float rnd(uint seed) {
	return float(pcg(seed)) / 4294967295.0;
}

void start() {
	uint s = RANDOM_SEED + NUMBER * 7919u;
	CUSTOM = vec4(rnd(s) * 6.2831853, 0.0, rnd(s + 1u), rnd(s + 2u));
	TRANSFORM[3].xyz = vec3(0.0);
}

void process() {
	CUSTOM.y += DELTA / LIFETIME;
	float t = CUSTOM.y;
	if (t >= 1.0) {
		ACTIVE = false;
	}
	float rr = mix(radius0, radius1, t) * (0.8 + 0.4 * CUSTOM.z);
	float a = CUSTOM.x + spin * t * LIFETIME * (0.8 + 0.4 * CUSTOM.w);
	vec3 p = vec3(cos(a) * rr, t * height + jitter * sin(a * 3.0 + CUSTOM.z * 6.0), sin(a) * rr);
	TRANSFORM[3].xyz = p;
	COLOR = mix(color0, color1, t);
	float sz = mix(size0, size1, t);
	TRANSFORM[0].xyz = vec3(sz, 0.0, 0.0);
	TRANSFORM[1].xyz = vec3(0.0, sz, 0.0);
	TRANSFORM[2].xyz = vec3(0.0, 0.0, sz);
}";

    private static StandardMaterial3D ParticleMaterial(Engine_FxRecipePieces.Piece piece)
    {
        // Billboard sets a plain Enabled billboard, so Particles mode is set afterwards to replace
        // it for the GPU particle draw pass.
        var material = Engine_FxRecipePieces.Billboard(Engine_FxRecipePieces.LoadTexture(piece.Texture), true, piece.Blend);
        material.BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles;
        return material;
    }

    public static Node3D Make(Engine_FxRecipePieces.Piece piece)
    {
        if (_shader == null)
        {
            _shader = new Shader { Code = ProcessShader };
        }

        var material = new ShaderMaterial { Shader = _shader };
        material.SetShaderParameter("height", piece.Height);
        material.SetShaderParameter("radius0", piece.Radius);
        material.SetShaderParameter("radius1", piece.RadiusTop);
        material.SetShaderParameter("spin", piece.Speed);
        material.SetShaderParameter("size0", piece.Size);
        material.SetShaderParameter("size1", piece.SizeEnd);
        // Only RGB is scaled by intensity and the alpha is kept, so Intensity 2 turns (1, 0.5,
        // 0.2, 0.8) into (2, 1, 0.4, 0.8).
        material.SetShaderParameter("color0", (piece.Colour * piece.Intensity) with { A = piece.Colour.A });
        material.SetShaderParameter("color1", piece.ColourEnd);

        // Amount is at least 8 and Lifetime at least 0.2 seconds. The visibility box spans
        // RadiusTop plus 1 on each side horizontally, and from -1 up to Height + 1.
        var particles = new GpuParticles3D
        {
            Name = "Embers",
            Amount = System.Math.Max(8, piece.Count),
            Lifetime = System.Math.Max(0.2f, piece.Period),
            LocalCoords = true,
            ProcessMaterial = material,
            DrawPass1 = new QuadMesh { Size = Vector2.One, Material = ParticleMaterial(piece) },
            Explosiveness = 0f,
            Randomness = 0.3f,
            VisibilityAabb = new Aabb(
                new Vector3(-piece.RadiusTop - 1f, -1f, -piece.RadiusTop - 1f),
                new Vector3(2f * piece.RadiusTop + 2f, piece.Height + 2f, 2f * piece.RadiusTop + 2f)),
            Emitting = true,
        };

        return particles;
    }
}
