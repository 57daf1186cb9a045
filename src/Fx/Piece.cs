namespace Peldelix.Fx;

using System;
using Godot;

public partial class Engine_FxArcs : MeshInstance3D {
    private readonly Engine_FxRecipePieces.Piece _piece;
    private readonly ImmediateMesh _mesh = new ImmediateMesh();
    private readonly Random _random = new Random();
    private double _until;

    public Engine_FxArcs(Engine_FxRecipePieces.Piece piece) {
        _piece = piece;
        Name = "Arcs";
        Mesh = _mesh;
        MaterialOverride = Engine_FxRecipePieces.Glow(Engine_FxRecipePieces.LoadTexture(piece.Texture), Colors.White, false);
        CastShadow = ShadowCastingSetting.Off;

    }

    public override void _Process(double delta) {
        _until -= delta;
        if (_until > 0) {
            return;
        }

        // Resetting rather than adding to the remainder allows at most one strike per frame, and
        // Rate below 1 is treated as 1 per second. For example, Rate 4 gives 0.25 s between
        // strikes.
        _until = 1.0 / Math.Max(1f, _piece.Rate);
        Strike();
    }

    private Vector3 OnCone(float t, float angle) {
        var r = Mathf.Lerp(_piece.Radius, _piece.RadiusTop, t);
        return new Vector3(Mathf.Cos(angle) * r, t * _piece.Height, Mathf.Sin(angle) * r);
    }

    private void Strike() {
        // Each strike replaces every bolt of the previous one.
        _mesh.ClearSurfaces();

        // face the perpendicular plane toward the nearest active camera
        var subject = new Vector3(0f, 1f, 10f);
        // The first camera found always wins. With no camera, the default subject above is kept.
        var nearest = float.MaxValue;
        foreach (var camera in Peldelix.Core.Engine_Views.Cameras(GetViewport()?.GetCamera3D())) {
            // Squared distance is enough to rank the cameras.
            var distance = camera.GlobalPosition.DistanceSquaredTo(GlobalPosition);
            if (distance < nearest) {
                nearest = distance;
                // Local space, since the vertices are added in this node's frame.
                subject = ToLocal(camera.GlobalPosition);
            }
        }

        // A Count below 1 still makes one attempt, and every bolt may be skipped, so a strike can
        // draw nothing.
        var count = Math.Max(1, _piece.Count);
        // each endpoint gets its own height and horizontal spread around the cone, so every bolt
        // carries a real vertical span rather than lying flat along the ring
        for (var i = 0; i < count; i++) {
            // sparse, and seldom from the whole canopy at once
            if (_random.NextDouble() < 0.35) {
                continue;
            }

            const int segments = 8;
            // The start stays in the lower 70% of the cone. The end is 0.15–0.35 higher, up to
            // just under 1.05, so with an unclamped Lerp it can overshoot the top slightly.
            var t1 = (float)_random.NextDouble() * 0.7f;
            var angle = (float)(_random.NextDouble() * Math.PI * 2);
            var around = OnCone(t1, angle);
            // The end angle drifts by up to a quarter turn either way.
            var away = OnCone(t1 + 0.15f + (float)_random.NextDouble() * 0.2f, angle + (float)(_random.NextDouble() - 0.5f) * Mathf.Pi * 0.5f);

            // the sag is what makes it a jagged spark rather than a chord
            var n = new Vector3[segments + 1];
            // For a 2-unit bolt, sag is 0.25, so at the midpoint each axis jitters by up to ±0.1.
            var sag = around.DistanceTo(away) / segments;
            for (var s = 0; s <= segments; s++) {
                var subFactor = s / (float)segments;
                var point = around.Lerp(away, subFactor);
                // The sine is zero at both ends, so the endpoints stay pinned to the cone.
                var bow = Mathf.Sin(subFactor * Mathf.Pi) * sag * 0.8f;
                n[s] = point + new Vector3(
                    ((float)_random.NextDouble() - 0.5f) * bow,
                    ((float)_random.NextDouble() - 0.5f) * bow,
                    ((float)_random.NextDouble() - 0.5f) * bow);
            }

            // each strike its own brightness, so a volley of them does not pulse as one
            var strike = 0.55f + (float)_random.NextDouble() * 0.45f;
            var colour = _piece.Colour * (_piece.Intensity * strike);
            colour.A = strike;
            _mesh.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip);
            for (var s = 0; s <= segments; s++) {
                // The ribbon widens across both the bolt and the view line, Width/2 on each side,
                // so it faces the camera.
                var side = (away - around).Normalized().Cross((subject - n[s]).Normalized()).Normalized() * (_piece.Width * 0.5f);
                var v = s / (float)segments;
                _mesh.SurfaceSetColor(colour);
                _mesh.SurfaceSetUV(new Vector2(0f, v));
                _mesh.SurfaceAddVertex(n[s] - side);
                _mesh.SurfaceSetColor(colour);
                _mesh.SurfaceSetUV(new Vector2(1f, v));
                _mesh.SurfaceAddVertex(n[s] + side);
            }
            _mesh.SurfaceEnd();
        }
    }
}

// A pulse of light that swells outward and fades: Democles' shockwave.
public partial class Engine_FxShockRing : MeshInstance3D {
    private readonly Engine_FxRecipePieces.Piece _piece;
    private readonly StandardMaterial3D _material;
    private double _age;

    public Engine_FxShockRing(Engine_FxRecipePieces.Piece piece) {
        _piece = piece;
        Name = "ShockRing";
        // A 2×2 plane makes the node scale equal the ring radius in units.
        Mesh = new PlaneMesh {
            Size = Vector2.One * 2f
        };
        _material = Engine_FxRecipePieces.Billboard(Engine_FxRecipePieces.LoadTexture(piece.Texture), false, piece.Blend);
        // The tint comes from AlbedoColor, which is set each frame.
        _material.VertexColorUseAsAlbedo = false;
        MaterialOverride = _material;
        Position = new Vector3(0f, piece.Height, 0f);
        CastShadow = ShadowCastingSetting.Off;
    }

    public override void _Process(double delta) {
        _age += delta;
        // one pass per period: quick flare-out and a slow fade
        var period = Math.Max(0.2f, _piece.Period);
        var phase = (float)(_age % period) / period;
        // never from a dead centre
        var radius = Mathf.Lerp(Math.Max(0.05f, _piece.Radius * 0.1f), _piece.Radius, Mathf.Sqrt(phase));
        Scale = new Vector3(radius, 1f, radius);
        var fade = 1f - phase;
        var colour = _piece.Colour * (_piece.Intensity * fade);
        colour.A = fade;
        _material.AlbedoColor = colour;
    }
}

// Democles's sword of Damocles: a ring of arcane blades above the caster's head, the ring
// revolving around the vertical.
//
// Blades are placed by angle about +Y, so the ring is a proper circle whatever the count. Each
// blade sits a little higher and a little further out than the one before, so the ring reads as a
// spiral lattice rather than a coin. The piece size sets the blade's scale.
public static class Engine_FxOrbitingBlades {
    public static Node3D Make(Engine_FxRecipePieces.Piece piece) {
        var blade = Engine_FxRecipePieces.LoadMesh(
            piece.Mesh.Length > 0 ? piece.Mesh : "art/inventory/weapons/dotxsi/cutlass_master/cutlass_master.mdl");
        var root = new Engine_FxOrbit {
            Name = "Blades",
            TurnsPerSecond = piece.Speed,
        };

        var count = Math.Max(1, piece.Count);
        var image = Engine_FxRecipePieces.LoadTexture(
            piece.Texture.Length > 0 ? piece.Texture : "fxt_democles_aura");
        // one material shared by every blade of the ring
        var metal = new StandardMaterial3D {
            AlbedoColor = new Color(0.75f, 0.78f, 0.85f, 1f),
            Metallic = 0.9f,
            Roughness = 0.25f,
            EmissionEnabled = true,
            Emission = piece.Colour * 0.35f,
        };

        for (var index = 0; index < count; index++) {
            // Blades are spaced evenly. For a count of 4 that is a quarter turn apart.
            var angle = Mathf.Tau * index / count;
            // a vertical drift per blade, so the ring is not planar
            var height = piece.Height + index * piece.Period;
            var radius = piece.Radius + index * piece.Width * 0.25f;

            var arrangement = new Node3D {
                Name = $"Blade_{index}",
                Position = new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius),
            };
            // pointing each arrangement outward: the swing plane faces the radius, so the blades
            // sweep in and out as the ring turns rather than jabbing past the far side of it
            arrangement.RotationDegrees = new Vector3(0f, -Mathf.RadToDeg(angle), 0f);

            // tilted backward out of plumb, so the blade leans over the head instead of hanging
            // straight down like a plumb-line
            var pivot = new Node3D {
                RotationDegrees = new Vector3(90f - piece.Tilt, 0f, 0f),
                Scale = Vector3.One * Math.Max(0.1f, piece.Size),
            };
            // Without a mesh, only the glowing card is added.
            if (blade != null) {
                pivot.AddChild(new MeshInstance3D {
                    Mesh = blade,
                    MaterialOverride = metal,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                });
            }
            arrangement.AddChild(pivot);

            if (image != null) {
                arrangement.AddChild(new MeshInstance3D {
                    Mesh = new QuadMesh { Size = Vector2.One * Math.Max(0.1f, piece.Width) },
                    MaterialOverride = Engine_FxRecipePieces.Glow(image, (piece.Colour * piece.Intensity) with { A = 0.8f }, true),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                });
            }

            root.AddChild(arrangement);
        }

        return root;
    }
}
