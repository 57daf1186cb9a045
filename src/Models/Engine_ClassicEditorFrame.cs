using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Level;

namespace Peldelix.Models;

/// <summary>
/// Editor mirror of the host send loop, for the <see cref="Engine_ClassicEditorDriver"/>.
/// It composes the 148-float classic frame (and its theme blend) from the authored
/// Atmosphere .gdb -- the editor has no host to send one -- together with the
/// sun light for the classic light list.
/// </summary>
public static class Engine_ClassicEditorFrame
{
    /// <summary>
    /// This must stay 148, the FrameFloats of Engine_ClassicFeed. The feed ignores a Replay shorter
    /// than that and falls back to the host.
    /// </summary>
    private const int FrameFloats = 148;
    private const int LightFloats = 20;

    /// <summary>
    /// Composes the editor frame from the Level's scene settings, and recomposes
    /// only when the day position or the lighting .gdb set changed.
    /// </summary>
    public static void Update(Node level)
    {
        // This is set before the sky check, so placed lights see the level even when no sky or
        // .gdb set exists.
        Engine_ClassicPlacedLights.Level = level;
        var sky = FindSky(level);
        if (sky == null || sky.LightingGdbs.Count == 0) return;

        // Hours map to a day fraction in [0,1). For example 18 gives 0.75, -6 gives 0.75 and 30
        // gives 0.25.
        float t = Mathf.PosMod(sky.TimeOfDay / 24f, 1f);
        // The .gdb list is compared by reference, so edits made inside the same list object do not
        // trigger a recompose.
        if (t == _lastTime && _lastGdbs == sky.LightingGdbs) return;

        var frame = new float[FrameFloats];
        var lights = new float[LightFloats];
        // New arrays are built each time because Replay keeps a reference to them. The last values
        // are committed only on success, so a failed evaluation is retried next frame.
        if (Build(sky.LightingGdbs, t, frame, lights))
        {
            Engine_ClassicFeed.Replay = frame;
            Engine_ClassicLights.Replay = lights;
            Engine_ClassicMist.Replay = Array.Empty<float>();
            _lastTime = t;
            _lastGdbs = sky.LightingGdbs;
        }
    }

    private static Peldelix.Level.Engine_SkyEnvironmentNode FindSky(Node level)
    {
        foreach (Node child in level.FindChildren("*", "WorldEnvironment"))
            if (child is Peldelix.Level.Engine_SkyEnvironmentNode sky) return sky;
        return null;
    }

    public static bool Build(IReadOnlyList<byte[]> gdbs, float dayFraction, float[] frame, float[] lights)
    {
        // This fills _theme. Every F() read below depends on it, so it must run first.
        if (!Peldelix.Level.Engine_EnvironmentTheme.TryEvaluateClassic(gdbs, dayFraction, _theme))
            return false;

        // Solar position exactly as Engine_SkyEnvironmentNode derives it.
        float daySeconds = dayFraction * F(58);
        // This picks the quarter of the day: floor(daySeconds*4), clamped to 0..3. For example 0.6
        // gives 2, which blends F(55) and F(56). Quarter 3 wraps its east term to F(53).
        int west = Math.Clamp((int)(daySeconds * 4f), 0, 3);
        float midWest = F(53 + west);
        float midEast = F(53 + (west + 1) % 4);
        // Across each quarter the cosine runs from 1 to -1, so elevation moves from midWest to
        // midEast. At daySeconds = 0.25*west + 0.25 the angle is pi.
        float elevation = (0.5f * (midWest + midEast)
            + 0.5f * MathF.Cos((daySeconds - 0.25f * west) * (MathF.PI * 4f)) * (midWest - midEast))
            * (MathF.PI / 180f);
        float theta = daySeconds * MathF.Tau;

        Vector3 Axis(float yDegrees, float zDegrees)
        {
            float ct = MathF.Cos(theta), st = MathF.Sin(theta);
            float y = yDegrees * (MathF.PI / 180f), z = zDegrees * (MathF.PI / 180f);
            var guest = new Vector3(ct * MathF.Cos(y), st, -ct * MathF.Sin(y));
            // Rotates the y-tilted circle point about Z by zDegrees.
            return new Vector3(guest.X * MathF.Cos(z) - guest.Y * MathF.Sin(z),
                               guest.X * MathF.Sin(z) + guest.Y * MathF.Cos(z), guest.Z);
        }

        void Put(int at, float x, float y, float z, float w)
        {
            frame[at] = x; frame[at + 1] = y; frame[at + 2] = z; frame[at + 3] = w;
        }

        // The sky sun travel and the shadow axis.
        Vector3 sunDir = Axis(F(59), F(61) + F(57)) + new Vector3(0f, 0f, F(60));
        // A near-zero vector becomes zero rather than being normalized.
        sunDir = sunDir.Length() < 1e-4f ? Vector3.Zero : sunDir.Normalized();
        _skySun[0] = sunDir.X; _skySun[1] = sunDir.Y; _skySun[2] = sunDir.Z;
        HasTheme = true;
        Vector3 swing = Axis(F(59), F(57));
        Vector3 swing2 = new Vector3(swing.X, swing.Y, 0f);
        swing2 = swing2.Length() < 1e-4f ? Vector3.Zero : swing2.Normalized();
        // This points away from the sun. XY comes from the horizontal swing scaled by
        // cos(elevation), and Z comes from sin(elevation).
        Vector3 shadowAxis = -new Vector3(MathF.Cos(elevation) * swing2.X,
            MathF.Cos(elevation) * swing2.Y, MathF.Sin(elevation));

        // The frame is cleared after the sun math, so every slot not written below (33-35,
        // 145-147) is zero.
        Array.Clear(frame);

        Put(0, F(2, 0), F(2, 1), F(2, 2), F(2, 3));
        Put(4, shadowAxis.X, shadowAxis.Y, shadowAxis.Z, 0f);
        Put(8, F(3, 0), F(3, 1), F(3, 2), 0f);
        Put(12, F(4, 0), F(4, 1), F(4, 2), 0f);
        double lampScale = Math.Pow(0.0005800841, 2d) * 248.0502341502772;
        float lampGain = F(8) * 500f;
        Put(16, (float)(lampScale * 0.007337032921211229) * lampGain,
            (float)(lampScale * 0.009459203185216139) * lampGain,
            (float)(lampScale * 0.02572761071664139) * lampGain, 0f);
        Put(20, 0.005614891f * F(9), 0.006375414f * F(9), 0.010514311f * F(9), 0f);
        Put(24, sunDir.X, sunDir.Y, sunDir.Z, 0f);
        // A non-positive F(20) gives a range factor of 1 instead of a division.
        float range = F(20) > 0f ? 1f / F(20) : 1f;
        Put(28, F(14), 1900f, range, 0.0005f);
        Put(32, F(19), F(19, 1), F(19, 2), 0f);

        // 36-131: the 96-float blend, verbatim.
        Array.Copy(_theme, 0, frame, 36, 96);

        // 132: sun colour rgb, intensity; 136: sun direction; 140: visible.
        Put(132, F(0, 0), F(0, 1), F(0, 2), F(0, 3));
        Put(136, shadowAxis.X, shadowAxis.Y, shadowAxis.Z, 0f);
        bool visible = F(1) > 0.5f;
        frame[140] = visible ? 1f : 0f;
        // TrySun in the feed reads slot 141 as the sun intensity.
        frame[141] = 1f;
        frame[142] = 1f;
        frame[143] = 1f;

        // Slots 144-147 are the wind the feed reads when a scene is live. Here that is +X with
        // zero water phase.
        Put(144, 1f, 0f, 0f, 0f);

        // The sun as the first classic light.
        Array.Clear(lights);
        // The sun fills the first light slot: colour from theme element 0, direction from
        // shadowAxis, and a very large range.
        lights[3] = 1e10f;
        lights[4] = F(0, 0);
        lights[5] = F(0, 1);
        lights[6] = F(0, 2);
        lights[7] = 1f;
        lights[8] = shadowAxis.X;
        lights[9] = shadowAxis.Y;
        lights[10] = shadowAxis.Z;
        lights[11] = 10f;
        lights[12] = 1e10f;
        lights[14] = 1f; // invSquaredRange
        lights[15] = 11f; // id

        return true;
    }

    /// <summary>
    /// Only the first 96 floats reach the frame (slots 36-131). The feed's scene flag, slot 39, is
    /// _theme[3], i.e. F(0,3).
    /// </summary>
    private static readonly float[] _theme = new float[776];

    // Set once a theme has been evaluated into the frame.
    public static bool HasTheme { get; private set; }

    // The sky sun travel vector composed from the evaluated theme.
    private static readonly float[] _skySun = new float[3];

    /// <summary>
    /// Holds meaningful values only once HasTheme is true.
    /// </summary>
    public static ReadOnlySpan<float> SkySun => _skySun;

    // The evaluated theme the editor frame was composed from.
    public static ReadOnlySpan<float> Theme => _theme;

    /// <summary>Element <paramref name="index"/> lane <paramref name="lane"/>
    /// of the evaluated theme -- the editor-side source for the textured-
    /// lighting constants the game path reads from the HOST's frame.</summary>
    internal static float F(int index, int lane = 0) => _theme[index * 4 + lane];

    /// <summary>
    /// Starting at NaN guarantees the first Update builds, because NaN compares unequal to every t.
    /// </summary>
    private static float _lastTime = float.NaN;
    private static IReadOnlyList<byte[]> _lastGdbs;
}
