using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Vector3 = Godot.Vector3;
using Vector4 = Godot.Vector4;

namespace Peldelix.Models;

/// <summary>
/// Placed lights write their own packets through this path.
/// </summary>
public static class Engine_ClassicPlacedLights
{
    /// <summary>Twenty floats per packet.</summary>
    private const int Stride = 20;

    /// <summary>The ceiling on a light's fade endpoint.</summary>
    private const float FadeCeiling = 1000.0f;

    private static Node? _level;
    private static int _retry;

    /// <summary>The published level, for schedules that reseed with it.</summary>
    public static Node? Level
    {
        get => _level;
        set
        {
            // Only a different level drops the fixtures and zeroes the retry, so the next Write
            // collects at once.
            if (!ReferenceEquals(_level, value))
            {
                _level = value;
                _fixtures.Clear();
                _retry = 0;
            }
        }
    }

    public static readonly StringName Meta = "classic_placed_light";

    private static readonly List<Fixture> _fixtures = new();

    private static readonly List<(float Distance, int Index, float Attenuation, float Flicker)> _passed = new();

    private sealed class Fixture
    {
        public Light3D? Node;
        public float[]? Values;
        public uint Seed;
        public float Walk;
        public bool Started;
        public double Last;
    }

    /// <summary>
    /// Stamp a light's intended values.
    /// </summary>
    public static void Stamp(Node node, Godot.Vector3 colour, float intensity, float range, bool spot,
        float halfAngle, float fadeDistance, float fadeRange, float brightness, float radius, float rate,
        bool casts)
    {
        // Thirteen floats: colour 0-2, intensity 3, range 4, kind 5 (9 spot, 8 other), half angle
        // 6, fade distance 7, fade range 8, brightness 9, radius 10, rate 11, casts 12.
        node.SetMeta(Meta, new float[]
        {
            colour.X, colour.Y, colour.Z, intensity, range, spot ? 9.0f : 8.0f,
            halfAngle, fadeDistance, fadeRange, brightness, radius, rate, casts ? 1.0f : 0.0f,
        });
    }

    /// <summary>
    /// Write each placed packet and return the source count.
    /// </summary>
    public static int Write(float[] raw, int count, int capacity, Camera3D camera)
    {
        if (_level == null || !GodotObject.IsInstanceValid(_level))
        {
            return count;
        }

        if (_fixtures.Count == 0)
        {
            // With no fixtures, Collect runs on the first call and then at most once every 121
            // calls. Once any fixture is found, the list is not rescanned until Level changes.
            if (_retry-- <= 0)
            {
                Collect(_level);
                _retry = 120;
            }
        }

        if (_fixtures.Count == 0)
        {
            return count;
        }

        double seconds = Time.GetTicksUsec() / 1000000.0;
        Godot.Vector3 cameraPosition = camera.GlobalPosition;
        Godot.Collections.Array<Plane> frustum = camera.GetFrustum();

        // Collect the sources that survive the cull first.
        _passed.Clear();
        for (int index = 0; index < _fixtures.Count; index++)
        {
            Fixture fixture = _fixtures[index];
            if (!GodotObject.IsInstanceValid(fixture.Node))
            {
                continue;
            }

            float[] v = fixture.Values!;
            Vector3 position = fixture.Node!.GlobalPosition;
            // Game convention: X negated, Y and Z swapped, so Godot (1, 2, 3) becomes (-1, 3, 2).
            Vector3 gamePosition = new(-position.X, position.Z, position.Y);

            if (!fixture.Started)
            {
                // Seeded from the game position, so each light walks its own way. An X + Y of 2.5
                // gives 2500, and a negative sum wraps through the uint cast.
                fixture.Seed = (uint)(long)((gamePosition.X + gamePosition.Y) * 1000.0f);
                fixture.Last = seconds;
                fixture.Started = true;
            }

            // The flicker, as a walk with the light's own severity and rate.
            float elapsed = (float)((seconds - fixture.Last) * 30.0);
            fixture.Last = seconds;
            // Random2 lies in [0, 2), so the walk drifts toward a target in [-1, 1) at the light's
            // rate. The clamp bounds the overshoot from a long gap.
            fixture.Walk += (Random2(ref fixture.Seed) - fixture.Walk - 1.0f)
                * v[11] * elapsed;
            fixture.Walk = Math.Clamp(fixture.Walk, -1.0f, 1.0f);

            // Brightness scales the walk: a walk of -0.5 with brightness 0.4 gives 0.8, held
            // within [0, 2].
            float attenuation = Math.Clamp(fixture.Walk * v[9] + 1.0f, 0.0f, 2.0f);
            // A casting spot keeps a steady 1; other lights swing by their radius, unclamped.
            float flicker = v[5] == 9.0f && v[12] != 0.0f
                ? 1.0f : fixture.Walk * v[10] + 1.0f;

            float distance = cameraPosition.DistanceTo(position);
            float endpoint = Math.Min(v[7], FadeCeiling);
            if (endpoint > 0.0f && distance >= endpoint)
            {
                continue;
            }

            if (endpoint > 0.0f && v[8] > 0.0f)
            {
                // Linear fade over the last fade range: endpoint 100, range 20 and distance 90
                // give half.
                attenuation *= Math.Clamp((endpoint - distance) / v[8], 0.0f, 1.0f);
            }

            float luminance = (v[0] * v[0] + v[1] * v[1] + v[2] * v[2])
                * v[3] * v[3];
            if (luminance <= 0.0001f || luminance * attenuation * attenuation <= 0.0001f)
            {
                continue; // dark, or faded past visibility: cannot win a slot
            }

            if (!InView(frustum, position, v[4]))
            {
                continue; // out of view: cannot win a slot
            }

            _passed.Add((distance, index, attenuation, flicker));
        }

        // Nearest first, which then decides the cap.
        if (count + _passed.Count > capacity)
        {
            // Sorting happens only when the survivors overflow the slots; otherwise they keep
            // fixture order.
            _passed.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        }

        foreach ((_, int index, float attenuation, float flicker) in _passed)
        {
            if (count >= capacity)
            {
                break;
            }

            Fixture fixture = _fixtures[index];
            float[] v = fixture.Values!;
            Vector3 position = fixture.Node!.GlobalPosition;
            Vector3 forward = -fixture.Node.GlobalBasis.Z.Normalized();

            // Packets go after the count already in raw, so raw must hold capacity × Stride
            // floats.
            int o = count * Stride;
            // Cleared first so unused fields, and a non-spot's direction, read zero.
            Array.Clear(raw, o, Stride);

            // The game-convention position.
            raw[o + 0] = -position.X;
            raw[o + 1] = position.Z;
            raw[o + 2] = position.Y;
            raw[o + 3] = v[4];
            raw[o + 4] = v[0] * v[3];
            raw[o + 5] = v[1] * v[3];
            raw[o + 6] = v[2] * v[3];
            raw[o + 7] = attenuation;

            // A spot's direction, aimed along its transform's forward.
            if (v[5] == 9.0f)
            {
                raw[o + 8] = -forward.X;
                raw[o + 9] = forward.Z;
                raw[o + 10] = forward.Y;
            }

            raw[o + 11] = v[5];
            raw[o + 12] = v[4];
            raw[o + 13] = v[6];
            raw[o + 14] = flicker;

            // The fixture's own flag says whether it casts.
            raw[o + 15] = v[12] != 0.0f ? 1.0f : 0.0f;

            raw[o + 17] = count;
            count++;
        }

        return count;
    }

    /// <summary>Every source's position and reach, for the departure grid.</summary>
    public static void Reaches(Node level, List<(Vector3 Position, float Reach)> into)
    {
        into.Clear();
        // This scans the tree on every call rather than the cached fixtures, and reports
        // Godot-space positions.
        foreach (Node node in level.FindChildren(
            "*", "Light3D", owned: true))
        {
            if (node is not Light3D light || !light.HasMeta(Meta))
            {
                continue;
            }

            float[]? v = light.GetMeta(Meta).AsFloat32Array();
            if (v == null || v.Length < 13
                || (v[0] * v[0]
                    + v[1] * v[1]
                    + v[2] * v[2])
                    * v[3] * v[3]
                    <= 0.0001f)
            {
                continue;
            }

            // A casting spot keeps its own range; every other light reaches
            // further by its radius.
            bool spot = v[5] == 9.0f
                && v[12] != 0.0f;
            // Range 10 with radius 0.5 reaches 15; a casting spot stays at 10.
            float reach = v[4] *
                          (spot ? 1.0f : 1.0f + MathF.Abs(v[10]));
            into.Add((light.GlobalPosition, reach));
        }
    }

    /// <summary>The device's own generator, so the walk is the device's walk.</summary>
    private static float Random2(ref uint seed)
    {
        // The uint arithmetic wraps; the next line rotates right by 13.
        seed = seed * 9377u + 9439u;
        seed = (seed >> 13) | (seed << 19);
        // Result in [0, 2), in steps of 1/65536.
        return (seed % 131072u) / 65536.0f;
    }

    // ---- culling ----

    /// <summary>
    /// Whether a sphere clears every frustum plane.
    /// </summary>
    private static bool InView(Godot.Collections.Array<Plane> frustum, Godot.Vector3 centre, float radius)
    {
        foreach (Plane plane in frustum)
        {
            // A light is outside once its centre is more than radius past any plane; the light's
            // range is that radius.
            if (plane.DistanceTo(centre) > radius)
            {
                return false;
            }
        }

        return true;
    }

    // ---- gathering ----

    private static void Collect(Node level)
    {
        _fixtures.Clear();
        foreach (Node node in level.FindChildren(
            "*", "Light3D", owned: true))
        {
            if (node is not Light3D light || !light.HasMeta(Meta))
            {
                continue;
            }

            float[]? values = light.GetMeta(Meta).AsFloat32Array();
            if (values == null || values.Length < 13) // twelve values + the casts flag
            {
                continue;
            }

            _fixtures.Add(new Fixture { Node = light, Values = values });
        }
    }
}
