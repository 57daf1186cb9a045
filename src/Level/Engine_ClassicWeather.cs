/*
 * Draws rain curtains and snow blocks for one view each frame from the host's weather floats. Pump
 * reads the feed and moves the camera and its frustum into guest space with ToGuest. It then runs
 * PumpRain and PumpSnow; each stays hidden until its theme param passes Gate, and each builds its
 * mesh and shader once on first use, giving up for good if that fails. Rain rewrites a fixed
 * 32-quad mesh each frame: six curtains ahead of the eye, split at roof outlines and jittered by
 * random bytes that advance thirty times a second. Snow shares one point mesh across up to 96
 * lazily created nodes, one per 16-unit grid block in view, and gives each roofed block its own
 * material copy carrying clip planes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Models;
using Peldelix.Textures;

namespace Peldelix.Level;

/// <summary>
/// Rain falling in curtains in front of the camera, and snow drifting on the wind, both driven by the
/// guest's weather feed. Rain is six camera-facing curtains, cut where they cross a roof; snow is a point
/// draw repeated over 16-unit blocks around the camera, each block clipped by up to three roofs.
/// </summary>
public partial class Engine_ClassicWeather : Node3D
{
    /// <summary>
    /// Gate is both the threshold the rain and snow params must pass and the factor that turns the
    /// wind's W into the 0..1 strength w: a W of 10 gives 0.5, and 20 or more gives 1.
    /// </summary>
    private const float Gate = 0.05f;
    private const int    Curtains   = 6;
    /// <summary>
    /// Room for the six curtains plus the pieces that roof cuts append; cutting stops adding pieces
    /// once this many exist, and the rain mesh always holds this many quads.
    /// </summary>
    private const int    MaxSegments = 32;
    private const int    SnowPoints = 4096;
    private const float  SnowBlock  = 16.0f;
    /// <summary>
    /// Depth at which the viewport corners are unprojected to bound the snow grid; it is also sent
    /// to the snow shader in SnowParams1.
    /// </summary>
    private const float  SnowReach  = 30.0f;
    /// <summary>
    /// Cap on snow blocks per frame; the grid walk stops once this many slots are used.
    /// </summary>
    private const int    MaxBlocks  = 96;
    private const int    MaxLights  = 64;
    private const double TitleFrame = 1.0 / 30; // the rain's random streams step thirty times a second

    /// <summary>
    /// Entry names passed to Engine_ClassicShaders.Compose to build the two materials.
    /// </summary>
    private const string RainVertex = "VSHADER_SKY_RAIN", RainPixel = "PSHADER_SKY_RAIN";
    private const string SnowVertex = "VSHADER_SKY_SNOW", SnowPixel = "PSHADER_SKY_SNOW";
    private const string RainTexture = "Globals/Engine/Textures/RainStreaks.tex";
    private const string SnowTexture = "Globals/Engine/Textures/Snowflakes.tex";

    /// <summary>
    /// Set per node as an instance parameter, so every snow block shares one material yet gets its
    /// own grid origin.
    /// </summary>
    private static readonly StringName GridOrigin = "vs_g_GridOrigin";
    private static readonly StringName VsCameraPosName = "vs_g_CameraPos";
    private static readonly StringName VsCameraDirName = "vs_g_CameraDir";
    private static readonly StringName PsRainDiffColourName = "ps_g_RainDiffColour";
    private static readonly StringName PsRainSpecColourName = "ps_g_RainSpecColour";
    private static readonly StringName PsRainLightName = "ps_g_RainLight";
    private static readonly StringName PsRainTextureSamplerName = "ps_g_RainTextureSampler";
    private static readonly StringName VsClipShapeName = "vs_g_ClipShape";
    private static readonly StringName VsPushVectorName = "vs_g_PushVector";
    private static readonly StringName VsPushVectorOverDistName = "vs_g_PushVectorOverDist";
    private static readonly StringName VsTimeName = "vs_g_Time";
    private static readonly StringName VsCamPosName = "vs_g_CamPos";
    private static readonly StringName VsSnowParams1Name = "vs_g_SnowParams1";
    private static readonly StringName VsSnowParams2Name = "vs_g_SnowParams2";
    private static readonly StringName XrPointRangeName = "xr_point_range";
    private static readonly StringName PsSnowColourName = "ps_g_SnowColour";
    private static readonly StringName PsSnowTextureSamplerName = "ps_g_SnowTextureSampler";
    private static readonly StringName VsGridSizeName = "vs_g_GridSize";

    /// <summary>
    /// Set in _Ready for View 0 and cleared in _ExitTree only while it still points at this node.
    /// </summary>
    public static Engine_ClassicWeather? Instance { get; private set; }

    // The second view's weather.
    public static Engine_ClassicWeather? Second { get; private set; }

    // The feed: zone flag and colour, clock, light count, the snow pushes from 8, the pushes over
    // distance from 72, then eight floats per light from 80.
    private readonly float[] _weather = new float[592];

    // ---- rain ------------------------------------------------------------------------------------------
    // Seven floats per segment: start x/y, end x/y, bottom, top, then the texture scale.
    private readonly float[] _records = new float[MaxSegments * 7];
    /// <summary>
    /// The curtain each segment came from, so pieces cut from a curtain keep reading that curtain's
    /// four vertex random bytes.
    /// </summary>
    private readonly int[]   _segmentCurtain = new int[MaxSegments];
    /// <summary>
    /// One byte per curtain, drawn from the curtain LCG, which BuildCurtains turns into a
    /// texture-scale stretch.
    /// </summary>
    private readonly byte[]  _curtainRandom = new byte[Curtains];
    /// <summary>
    /// Four bytes per curtain: the first two jitter that curtain's wind, the third offsets U and
    /// the fourth offsets V.
    /// </summary>
    private readonly byte[]  _vertexRandom = new byte[Curtains * 4];

    // The mesh's two streams: a Vector3 position and a Vector2 UV per vertex, four vertices per segment.
    private readonly byte[]  _rainPositions = new byte[MaxSegments * 4 * 12];
    /// <summary>
    /// Each UV is two floats, 8 bytes, and each position 12 bytes; EnsureRain refuses a mesh whose
    /// strides differ because these arrays are copied raw.
    /// </summary>
    private readonly byte[]  _rainUvs = new byte[MaxSegments * 4 * 8];

    private MeshInstance3D? _rain;
    private ArrayMesh?      _rainMesh;
    private ShaderMaterial? _rainMaterial;
    /// <summary>
    /// Set on the first EnsureRain call, so a failed setup is not retried every frame.
    /// </summary>
    private bool            _rainTried;

    // Up to three nearest lights within twenty units: position and inverse squared range, then diffuse.
    private readonly Vector4[] _rainLights = new Vector4[3 * 2];
    /// <summary>
    /// Lights in reach this frame, as squared distance and their offset into _weather; sorted so
    /// the nearest come first.
    /// </summary>
    private readonly (float Distance, int Base)[] _lightOrder = new (float, int)[MaxLights];
    /// <summary>
    /// States of two LCGs (multiplier 69069, increment 1); each advances once per byte drawn, and
    /// only on 30 Hz steps.
    /// </summary>
    private uint _curtainSeed = 0x3039;
    private uint _vertexSeed  = 1;
    /// <summary>
    /// The last 30 Hz step seen; starting at -1 makes the first Pump step.
    /// </summary>
    private long _tick = -1;

    // ---- snow ------------------------------------------------------------------------------------------
    private readonly MeshInstance3D?[] _blocks = new MeshInstance3D[MaxBlocks];
    /// <summary>
    /// Per-slot shallow copies of the snow material, made the first time a slot is roofed and
    /// reused on later frames.
    /// </summary>
    private readonly ShaderMaterial?[] _blockMaterials = new ShaderMaterial[MaxBlocks];
    // The materials of the blocks that are roofed this frame.
    private readonly List<ShaderMaterial> _roofed = new();
    /// <summary>
    /// Three roofs times five planes for the block being written; BlockRoofs clears it for every
    /// block.
    /// </summary>
    private readonly Vector4[]         _blockClip = new Vector4[15];
    /// <summary>
    /// Filled by StatePushes from feed floats 8..71; the two vectors below come from 72..79.
    /// </summary>
    private readonly Vector4[]         _push = new Vector4[16];
    private readonly Vector4[]         _pushOverDistance = new Vector4[2];
    /// <summary>
    /// All fifteen set to (0,0,0,1) in _Ready and never changed afterwards; the shared snow
    /// material carries this one.
    /// </summary>
    private readonly Vector4[]         _clipShape = new Vector4[15];
    /// <summary>
    /// Frustum planes in guest space, kept in Godot's order near, far, left, top, right, bottom,
    /// which BuildCurtains indexes by number.
    /// </summary>
    private readonly Plane[]           _planes = new Plane[6];
    private readonly Vector3[]         _corners = new Vector3[8];
    private ArrayMesh?      _snowMesh;
    private ShaderMaterial? _snowMaterial;
    private bool      _snowTried;

    /// <summary>The view this weather belongs to: 0 for the main window, 1 for the second one.</summary>
    public int View { get; init; }
    /// <summary>
    /// With one view the weather draws on layer 21; with two or more, view 0 uses layer 29 and any
    /// other view layer 30.
    /// </summary>
    private uint DrawLayers => Engine_ClassicViews.Count <= 1 ? 1u << 21
        : View == 0 ? 1u << 29 : 1u << 30;
    /// <summary>
    /// Blocks shown by the last snow pass; zero while snow is off.
    /// </summary>
    public int  SnowBlocks { get; private set; }
    public bool Raining { get; private set; }
    /// <summary>
    /// Static, so whichever view pumped last sets it; Vector3.Zero when the feed carries no zone.
    /// </summary>
    public static Vector3 ZoneColour { get; private set; }

    public override void _Ready()
    {
        if (View == 0) { Instance = this; Name = "ClassicWeather"; }
        else           { Second   = this; Name = "ClassicWeatherSecondView"; }
        // TopLevel ignores the parent's transform. The X and Z flip combines with Vertex: guest
        // (x,y,z) is stored as (x,z,-y), the flip places it at (-x,z,y), and ToGuest maps that
        // back to (x,y,z).
        TopLevel  = true;
        Transform = new Transform3D(Basis.FromScale(new Vector3(-1, 1, -1)), Vector3.Zero);
        // Every clip plane starts open.
        for (int p = 0; p < _clipShape.Length; p++) _clipShape[p] = new Vector4(0, 0, 0, 1);
    }

    public override void _ExitTree()
    {
        // Compared by identity so a newer weather node already holding the slot is not cleared.
        if (Instance == this) Instance = null;
        if (Second   == this) Second   = null;
    }

    public void Pump(Camera3D camera, Vector2 viewport)
    {
        // With the theme not live both effects hide, keeping their nodes for later reuse.
        if (!Engine_ClassicTheme.Live) { HideRain(); HideSnow(0); return; }

        uint layers = DrawLayers;
        // Layers are checked every frame because the view count can change; equal values are not
        // reassigned.
        if (_rain is not null && _rain.Layers != layers) _rain.Layers = layers;
        foreach (var block in _blocks)
            if (block is not null && block.Layers != layers) block.Layers = layers;

        // got is how many floats the host filled; below 80 the header and pushes are treated as
        // absent and the fallbacks below apply.
        uint got = HostBridge.GetClassicWeather(_weather);
        bool zone = got >= 80 && _weather[0] != 0;
        var zoneColour = zone ? new Vector3(_weather[1], _weather[2], _weather[3]) : Vector3.Zero;
        ZoneColour = zoneColour;
        StatePushes(got);
        float clock = got >= 80 ? _weather[4] : Engine_ClassicFeed.Seconds;
        // The requested light count is clamped to the lights actually filled: got 592 allows 64,
        // got 100 allows only 2.
        int lights = got >= 80 ? Math.Clamp((int)_weather[5], 0, (int)((got - 80) / 8)) : 0;
        var wind = Engine_ClassicFeed.Wind;
        // Example: wind.W 10 gives w 0.5; 30 gives 1 after clamping.
        float w = Sat(wind.W * Gate);

        var frustum = camera.GetFrustum();
        // Planes move to guest space so the curtain and block tests can run directly on guest
        // coordinates.
        for (int p = 0; p < 6 && p < frustum.Count; p++) _planes[p] = ToGuest(frustum[p]);
        ((global::Godot.Collections.Array)frustum).Dispose();

        // Milliseconds become 30 Hz steps (1000 ms is tick 30); the random streams advance only
        // when the tick changes, so a faster frame rate does not speed up the flicker.
        long tick = (long)(Time.GetTicksMsec() / 1000d / TitleFrame);
        bool step = tick != _tick;
        _tick = tick;

        var eye = ToGuest(camera.GlobalPosition);
        // Godot cameras look down -Z, so forward is the basis's negated Z.
        var forward = ToGuest(-camera.GlobalBasis.Z);
        var right = ToGuest(camera.GlobalBasis.X);
        using (Engine_FramePhases.Measure("classic.rain"))
            PumpRain(eye, forward, right, wind, w, zone, zoneColour, lights, step);
        using (Engine_FramePhases.Measure("classic.snow"))
            PumpSnow(camera, viewport, eye, wind, w, zone, zoneColour, clock);
    }

    // ---- rain ------------------------------------------------------------------------------------------

    private void PumpRain(Vector3 eye, Vector3 forward, Vector3 right, Vector4 wind, float w, bool zone, Vector3 zoneColour, int lights, bool step)
    {
        // Theme params 74 and 73 give rain strength and density; writing !(on > Gate) also hides
        // rain when the param is NaN.
        float on = Engine_ClassicTheme.Param(74, 0), heavy = Engine_ClassicTheme.Param(73, 0);
        if (!(on > Gate) || !EnsureRain()) { HideRain(); return; }

        float rain = Sat(on), density = Sat(heavy);
        if (step)
        {
            for (int c = 0; c < Curtains; c++)
            {
                // Bits 7..14 of the state are taken before the state steps.
                _curtainRandom[c] = (byte)((_curtainSeed >> 7) & 255);
                _curtainSeed = _curtainSeed * 69069 + 1;
            }
            for (int v = 0; v < _vertexRandom.Length; v++)
            {
                _vertexRandom[v] = (byte)((_vertexSeed >> 7) & 255);
                _vertexSeed = _vertexSeed * 69069 + 1;
            }
        }
        // Fails when the camera looks nearly straight up or down, leaving no horizontal direction
        // for the curtains.
        if (!BuildCurtains(eye, forward)) { HideRain(); return; }

        int count = Curtains;
        // The six curtain records fill the first slots, each mapped to itself, before roof cuts
        // append pieces after them.
        for (int c = 0; c < Curtains; c++) _segmentCurtain[c] = c;
        count = CutAtRoofs(eye, count);

        // Denser rain shrinks the texture scale: density 0 gives across 0.5 and down 0.21, density
        // 1 gives 0.1 and 0.03. slant grows with wind strength up to 0.3.
        float across = 0.5f - density * 0.4f, down = 0.21f - density * 0.18f, slant = 0.3f * w;
        // Unused quads collapse to one point at z -10000; with zero area the fixed-size mesh draws
        // nothing for them.
        for (int s = count; s < MaxSegments; s++)
            for (int k = 0; k < 4; k++) Vertex(s * 4 + k, 0, 0, -10000, 0, 0);
        for (int s = 0; s < count; s++)
        {
            int curtain = _segmentCurtain[s];
            int b = s * 7;
            float sx = _records[b], sy = _records[b + 1], ex = _records[b + 2], ey = _records[b + 3],
                  low = _records[b + 4], high = _records[b + 5], scale = _records[b + 6];
            float r0 = _vertexRandom[curtain * 4], r1 = _vertexRandom[curtain * 4 + 1],
                  r2 = _vertexRandom[curtain * 4 + 2], r3 = _vertexRandom[curtain * 4 + 3];
            // Each curtain's wind is jittered by up to ±0.15 per axis from its first two random
            // bytes.
            var gust = new Vector3(wind.X + (r0 / 255f - 0.5f) * 0.3f, wind.Y + (r1 / 255f - 0.5f) * 0.3f, 0);
            // U follows each endpoint's position along the camera's right axis, plus the curtain's
            // offset from its third byte.
            float u0 = (sx * right.X + sy * right.Y) * across + r2 / 256f;
            float u1 = (ex * right.X + ey * right.Y) * across + r2 / 256f;
            float v0 = low * down + r3 / 256f;
            float v1 = high * down + r3 / 256f;
            // Only the bottom vertices get lean, so streaks slant with the wind across the view;
            // taller segments slant more. Example: height 10, gust·right 0.5, w 1 gives 10 × 0.5 ×
            // 0.3 = 1.5.
            float lean = (high - low) * gust.Dot(right) * slant;
            int v = s * 4;
            // Vertex order is bottom start, top start, bottom end, top end, matching the index
            // pattern EnsureRain builds.
            Vertex(v, sx, sy, low, (u0 + lean) * scale, v0 * scale);
            Vertex(v + 1, sx, sy, high, u0 * scale, v1 * scale);
            Vertex(v + 2, ex, ey, low, (u1 + lean) * scale, v0 * scale);
            Vertex(v + 3, ex, ey, high, u1 * scale, v1 * scale);
        }

        var mesh = _rainMesh!.GetRid();
        // Whole-buffer region updates copy the raw bytes, which is why EnsureRain checks for 12-
        // and 8-byte strides.
        RenderingServer.MeshSurfaceUpdateVertexRegion(mesh, 0, 0, _rainPositions);
        RenderingServer.MeshSurfaceUpdateAttributeRegion(mesh, 0, 0, _rainUvs);

        // Inside a zone the rain takes a quarter of the zone colour, otherwise a flat 0.1 grey.
        var tint = zone ? zoneColour * 0.25f : new Vector3(0.1f, 0.1f, 0.1f);
        // Alpha is 0.25 times one minus the clamped strength: a strength of 0.6 gives 0.1.
        var colour = new Vector4(tint.X, tint.Y, tint.Z, 0.25f * (1 - rain));
        var material = _rainMaterial!;
        material.SetShaderParameter(VsCameraPosName, new Vector4(eye.X, eye.Y, eye.Z, 1));
        material.SetShaderParameter(VsCameraDirName, new Vector4(forward.X, forward.Y, forward.Z, 0));
        material.SetShaderParameter(PsRainDiffColourName, colour);
        material.SetShaderParameter(PsRainSpecColourName, colour);
        RainLights(eye, lights);
        material.SetShaderParameter(PsRainLightName, _rainLights);
        _rain!.Visible = true;
        Raining = true;
    }

    /// <summary>Lays the six curtains out ahead of the camera, each spanning the view between the
    /// frustum's left and right planes and between its top and bottom planes.</summary>
    private bool BuildCurtains(Vector3 eye, Vector3 forward)
    {
        // sign is the squared horizontal length of forward; below 0.01 there is no usable heading.
        float sign = forward.X * forward.X + forward.Y * forward.Y;
        if (sign < 0.01f) return false;
        float e = 1 / MathF.Sqrt(sign);
        var direction = new Vector3(forward.X * e, forward.Y * e, 0);
        var perp = new Vector3(-direction.Y, direction.X, 0);
        Plane left = _planes[2], top = _planes[3], right = _planes[4], bottom = _planes[5];
        // Built from i = 5 down to 0, so record 0 is the farthest curtain at 31.5 units and record
        // 5 the nearest at 1.5; the distances step by 6.
        for (int i = Curtains - 1; i >= 0; i--)
        {
            int b = (Curtains - 1 - i) * 7;
            float distance = 6f * i + 1.5f;
            var centre = eye + direction * distance;
            // The curtain's top and bottom are where the top and bottom frustum planes pass over
            // its centre.
            float high = HeightOn(top, centre.X, centre.Y), low = HeightOn(bottom, centre.X, centre.Y);
            var on = new Vector3(centre.X, centre.Y, high);
            var off = new Vector3(centre.X, centre.Y, low);
            // Hit measures how far along perp and -perp the left and right planes lie, once at the
            // top height and once at the bottom; Max takes the wider reach at each side so the
            // curtain spans the view at both heights.
            float uR = Hit(left, on, perp);
            float uL = Hit(right, on, -perp);
            float wR = Hit(left, off, perp);
            float wL = Hit(right, off, -perp);
            var start = centre + perp * MathF.Max(uR, wR);
            var end = centre - perp * MathF.Max(uL, wL);
            _records[b] = start.X; _records[b + 1] = start.Y;
            _records[b + 2] = end.X; _records[b + 3] = end.Y;
            _records[b + 4] = low; _records[b + 5] = high;
            // The curtain's byte stretches the texture scale: 255 × 0.005490196 adds about 1.4 to
            // the distance, so the nearest curtain at 1.5 reaches up to (1.5 + 1.4) / 1.5 ≈ 1.93
            // and the farthest at 31.5 about 1.04.
            _records[b + 6] = (distance + _curtainRandom[Curtains - 1 - i] * 0.005490196f) / distance;
        }
        return true;
    }

    /// <summary>
    /// Cross product of (p − c) and (n − c): positive when p lies to the right of the directed line
    /// c→n, zero on it.
    /// </summary>
    private static float Side(Vector2 c, Vector2 n, Vector2 p) => (p.X - c.X) * (n.Y - c.Y) - (p.Y - c.Y) * (n.X - c.X);

    /// <summary>
    /// p counts as inside only when strictly right of all four edges, which holds inside a
    /// clockwise outline; points on an edge are outside.
    /// </summary>
    private static bool Inside(ReadOnlySpan<Vector2> corners, Vector2 p)
    {
        for (int j = 0; j < 4; j++)
            if (Side(corners[j], corners[(j + 1) & 3], p) <= 0) return false;
        return true;
    }

    /// <summary>Cuts the rain segments at every roof the last Engine_ClassicRoofs.Build collected
    /// around the eye, in its order: the pieces under a roof start at the roof's top.</summary>
    private int CutAtRoofs(Vector3 eye, int count)
    {
        Span<Vector2> corners = stackalloc Vector2[4];
        foreach (var roof in Engine_ClassicRoofs.Roofs)
        {
            // Footprints run counter-clockwise (Engine_ClassicRoofs.Contains); CutAtRoof and
            // Inside read an outline the other way round.
            corners[0] = roof.C3; corners[1] = roof.C2; corners[2] = roof.C1; corners[3] = roof.C0;
            // count can grow with each roof as cut pieces are appended.
            count = CutAtRoof(corners, roof.Top, count);
        }
        return count;
    }

    /// <summary>Splits the segments that cross one roof's outline and raises the bottom of the pieces
    /// inside it to the roof's top; segments left with no height are dropped.</summary>
    private int CutAtRoof(ReadOnlySpan<Vector2> corners, float top, int count)
    {
        Span<float> cuts = stackalloc float[4];
        // end is fixed, so pieces appended in this pass are not cut again by the same roof.
        for (int c = 0, end = count; c < end; c++)
        {
            int s = c * 7;
            // Segments whose bottom is already at or above this roof's top, or NaN, are left
            // alone.
            if (!(_records[s + 4] < top)) continue;
            Vector2 a = new(_records[s], _records[s + 1]), second = new(_records[s + 2], _records[s + 3]);
            bool crossed = false;
            for (int j = 0; j < 4 && !crossed; j++)
            {
                Vector2 v0 = corners[j], v1 = corners[(j + 1) & 3];
                // If both endpoints lie on the outer side of one edge, the segment cannot touch
                // the outline.
                crossed = Side(v0, v1, a) <= 0 && Side(v0, v1, second) <= 0;
            }
            if (crossed) continue;
            int n = 0;
            for (int j = 0; j < 4; j++)
                if (Crossing(a, second, corners[j], corners[(j + 1) & 3], out float t)) cuts[n++] = t;
            // With no crossing the segment is wholly inside or outside; its midpoint decides, and
            // inside raises its bottom to the roof's top.
            if (n == 0) { if (Inside(corners, (a + second) * 0.5f)) _records[s + 4] = top; continue; }
            // Sorting orders the cut parameters along the segment. Crossings at t 0.3 and 0.7 give
            // pieces 0–0.3, 0.3–0.7 (raised, its midpoint being inside) and 0.7–1.
            cuts[..n].Sort();

            float low = _records[s + 4], fell = _records[s + 5], fallen = _records[s + 6];
            for (int i = 0; i <= n && count < MaxSegments; i++)
            {
                float t0 = i == 0 ? 0 : cuts[i - 1], t1 = i == n ? 1 : cuts[i];
                Vector2 from = a.Lerp(second, t0), to = a.Lerp(second, t1);
                int d = count * 7;
                _records[d] = from.X; _records[d + 1] = from.Y;
                _records[d + 2] = to.X; _records[d + 3] = to.Y;
                _records[d + 4] = Inside(corners, (from + to) * 0.5f) ? top : low;
                _records[d + 5] = fell; _records[d + 6] = fallen;
                _segmentCurtain[count] = _segmentCurtain[c];
                // A piece is kept only if its top is still above its bottom; otherwise the next
                // piece overwrites its slot.
                if (_records[d + 5] > _records[d + 4]) count++;
            }
            // The original is zeroed so the compaction loop below removes it.
            _records[s + 4] = _records[s + 5] = 0;
        }
        for (int c = 0; c < count; c++)
        {
            int s = c * 7;
            // Swap-remove: the last segment moves into this slot and c-- rechecks it, so segment
            // order is not preserved.
            if (_records[s + 5] <= _records[s + 4]) { count--; Array.Copy(_records, count * 7, _records, s, 7); _segmentCurtain[c] = _segmentCurtain[count]; c--; }
        }
        return count;
    }

    /// <summary>
    /// Segment intersection by cross products: t is the position along a→b and u along c→n. t must
    /// be strictly between 0 and 1, so a touch at a rain segment's endpoint does not split it;
    /// near-parallel pairs report none.
    /// </summary>
    private static bool Crossing(Vector2 a, Vector2 b, Vector2 c, Vector2 n, out float t)
    {
        t = 0;
        Vector2 ab = b - a, cn = n - c;
        float denominator = ab.X * cn.Y - ab.Y * cn.X;
        if (MathF.Abs(denominator) < 1e-12f) return false;
        Vector2 ac = c - a;
        t = (ac.X * cn.Y - ac.Y * cn.X) / denominator;
        float u = (ac.X * ab.Y - ac.Y * ab.X) / denominator;
        return t > 0 && t < 1 && u >= 0 && u <= 1;
    }

    /// <summary>
    /// Returns how far point must move along direction to reach the plane: 0 on the plane, -1 when
    /// the point is on the positive side and direction does not lead back, -2 when nearly parallel.
    /// Example: distance −3, along 0.5 gives 6.
    /// </summary>
    private static float Hit(Plane plane, Vector3 point, Vector3 direction)
    {
        float distance = plane.Normal.Dot(point) - plane.D;
        float along = plane.Normal.Dot(direction);
        if (distance == 0) return 0;
        if ((distance > 0 && along >= 0) || (distance < 0 && along <= 0)) return -1;
        if (MathF.Abs(along) < 0.001f) return -2;
        return -distance / along;
    }

    /// <summary>
    /// The z where the plane passes over (x, y); near-vertical planes give 0.
    /// </summary>
    private static float HeightOn(Plane plane, float x, float y)
    {
        float z = plane.Normal.Z;
        if (MathF.Abs(z) < 0.01f) return 0;
        return -(plane.Normal.X * x + plane.Normal.Y * y - plane.D) / z;
    }

    /// <summary>
    /// Fills the three light slots with the nearest lights within twenty units; empty slots are
    /// zeroed.
    /// </summary>
    private void RainLights(Vector3 eye, int count)
    {
        int n = 0;
        for (int i = 0; i < count && i < MaxLights; i++)
        {
            int at = 80 + i * 8;
            var p = new Vector3(_weather[at], _weather[at + 1], _weather[at + 2]);
            float d = eye.DistanceSquaredTo(p);
            // 400 is twenty squared.
            if (d < 400f) _lightOrder[n++] = (d, at);
        }
        // Tuples compare by distance first, then by base offset.
        Array.Sort(_lightOrder, 0, n);
        for (int i = 0; i < 3; i++)
        {
            if (i >= n)
            {
                _rainLights[i * 2] = Vector4.Zero;
                _rainLights[i * 2 + 1] = Vector4.Zero;
                continue;
            }
            int at = _lightOrder[i].Base;
            float d = MathF.Sqrt(_lightOrder[i].Distance);
            // shine is 1 out to 15 units and fades linearly to 0 at 20 (17.5 gives 0.5); under 5
            // units it is also scaled from half at the eye up to full at 5 (2.5 gives 0.75).
            float range = _weather[at + 3], shine = Sat(1 - (d - 15) / 5);
            if (d < 5) shine *= (d / 5 + 1) * 0.5f;
            float c = 0.25f * shine;
            // A range of 0 sends 0 instead of dividing by zero.
            _rainLights[i * 2] = new Vector4(_weather[at], _weather[at + 1], _weather[at + 2], range != 0 ? 1 / (range * range) : 0);
            _rainLights[i * 2 + 1] = new Vector4(_weather[at + 4] * c, _weather[at + 5] * c, _weather[at + 6] * c, 0);
        }
    }

    private void Vertex(int index, float x, float y, float z, float u, float v)
    {
        var position = MemoryMarshal.Cast<byte, float>(_rainPositions.AsSpan(index * 12, 12));
        // Guest (x, y, z) is stored as (x, z, −y); the node's flip then places it where ToGuest
        // maps back to the guest point.
        position[0] = x; position[1] = z; position[2] = -y;
        var uv = MemoryMarshal.Cast<byte, float>(_rainUvs.AsSpan(index * 8, 8));
        uv[0] = u; uv[1] = v;
    }

    private bool EnsureRain()
    {
        if (_rainMaterial is not null) return true;
        if (_rainTried) return false;
        _rainTried = true;
        // The flag string is passed to Compose along with the two entry names.
        var shader = Engine_ClassicShaders.Compose(RainVertex, RainPixel, "unshaded, cull_disabled, depth_draw_never, blend_premul_alpha");
        // The composed code must declare vs_g_CameraPos, one of the named uniforms PumpRain sets.
        if (shader is null || !shader.Code.Contains("vs_g_CameraPos", StringComparison.Ordinal))
        {
            GD.Print("[classic] the rain shaders predate their named constants; rain stays off until the shaders are compiled again");
            return false;
        }
        var material = new ShaderMaterial { Shader = shader };
        bool placeholder;
        if (Engine_TexLibrary.Get(RainTexture, TexSemantic.Unknown, Engine_BnkMeshLoader.ReadBytes, out placeholder) is not { } streaks) { GD.Print($"[classic] {RainTexture} did not load; no rain"); return false; }
        material.SetShaderParameter(PsRainTextureSamplerName, streaks);

        // Two triangles per quad, (v, v+1, v+2) and (v+3, v+2, v+1), over the bottom/top,
        // start/end order Vertex writes.
        var index = new int[MaxSegments * 6];
        for (int c = 0; c < MaxSegments; c++)
        {
            int v = c * 4;
            index[c * 6] = v; index[c * 6 + 1] = v + 1; index[c * 6 + 2] = v + 2;
            index[c * 6 + 3] = v + 3; index[c * 6 + 4] = v + 2; index[c * 6 + 5] = v + 1;
        }
        var surface = new global::Godot.Collections.Array(); surface.Resize((int)Mesh.ArrayType.Max);
        surface[(int)Mesh.ArrayType.Vertex] = new Vector3[MaxSegments * 4];
        surface[(int)Mesh.ArrayType.TexUV] = new Vector2[MaxSegments * 4];
        surface[(int)Mesh.ArrayType.Index] = index;
        var mesh = new ArrayMesh();
        Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, surface);
        surface.Dispose();
        mesh.SurfaceSetMaterial(0, material);

        // Strides are read back from the surface format; PumpRain's raw byte copies need 12 bytes
        // per position and 8 per UV.
        long format = (long)mesh.SurfaceGetFormat(0);
        bool layout = RenderingServer.MeshSurfaceGetFormatVertexStride((RenderingServer.ArrayFormat)format, MaxSegments * 4) == 12
            && RenderingServer.MeshSurfaceGetFormatAttributeStride((RenderingServer.ArrayFormat)format, MaxSegments * 4) == 8;
        if (!layout) { GD.Print("[classic] the rain mesh's streams are not the expected layout; no rain"); return false; }

        _rainMesh = mesh;
        // The large cull margin keeps the node drawn although its vertices are rewritten every
        // frame, away from the bounds the mesh was built with.
        _rain = new MeshInstance3D { Name = "ClassicRain", Mesh = mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Layers = DrawLayers, ExtraCullMargin = 16384, Visible = false };
        AddChild(_rain, false, InternalMode.Disabled);
        _rainMaterial = material;
        return true;
    }

    private void HideRain() { if (_rain is not null) _rain.Visible = false; Raining = false; }

    // ---- snow ------------------------------------------------------------------------------------------

    private void PumpSnow(Camera3D camera, Vector2 viewport, Vector3 eye, Vector4 wind, float w, bool zone, Vector3 zoneColour, float clock)
    {
        // Param 71 gates snow and, clamped, scales flake size; param 72 clamped becomes fall, sent
        // scaled by 0.7.
        float on = Engine_ClassicTheme.Param(71, 0);
        if (!(on > Gate) || !EnsureSnow()) { HideSnow(0); return; }

        float snow = Sat(on), fall = Sat(Engine_ClassicTheme.Param(72, 0));

        // The blocks cover the view out to SnowReach; the camera's corners are unprojected into guest space.
        var min = eye;
        var max = eye;
        Vector2 size = camera.GetViewport().GetVisibleRect().Size;
        for (int i = 0; i < 4; i++)
        {
            // Bit 0 of i picks the right edge and bit 1 the bottom edge of the viewport.
            var corner = ToGuest(camera.ProjectPosition(new((i & 1) != 0 ? size.X : 0, (i & 2) != 0 ? size.Y : 0), SnowReach));
            min = min.Min(corner); max = max.Max(corner);
        }
        // The bounds rise 2.5 above the highest corner and never go below z 0.
        max.Z += 2.5f;
        if (min.Z < 0) min.Z = 0;

        // & ~15 rounds down to a multiple of 16, negatives included, then +3 shifts the grid: 37.2
        // → 32 → 35, and −5.5 → −6 → −16 → −13.
        int fx = ((int)Mathf.Floor(min.X) & ~15) + 3, fy = ((int)Mathf.Floor(min.Y) & ~15) + 3, fz = ((int)Mathf.Floor(min.Z) & ~15) + 3;
        // Exclusive ends: a block starts only while its origin is below floor(max) + 1.
        int right = (int)Mathf.Floor(max.X) + 1, far = (int)Mathf.Floor(max.Y) + 1, top = (int)Mathf.Floor(max.Z) + 1;

        bool roofs = Engine_ClassicRoofs.Count != 0;
        if (roofs)
        {
            // PumpRain runs before PumpSnow, so the rain cut in the next Pump reads the roof list
            // built here.
            Engine_ClassicRoofs.Build(min, max, eye);
            roofs = Engine_ClassicRoofs.Roofs.Count != 0;
        }
        _roofed.Clear();

        int n = 0;
        // Walks x, then y, then z in 16-unit steps, stopping when MaxBlocks slots are used.
        for (int x = fx; x < right && n < MaxBlocks; x += 16)
        for (int y = fy; y < far && n < MaxBlocks; y += 16)
        for (int z = fz; z < top && n < MaxBlocks; z += 16)
        {
            var origin = new Vector3(x, y, z);
            // Blocks outside the frustum, or with no corner within thirty units of the eye, are
            // skipped.
            if (!InFrustum(origin - new Vector3(0, 2.5f, 0),
                origin + new Vector3(SnowBlock, SnowBlock, SnowBlock)) || !CornerWithin(origin, eye)) continue;

            // Slots fill in order from 0, so the first n nodes are the ones in use and HideSnow(n)
            // hides the rest.
            int slot = n++;
            var node = Block(slot);
            node.SetInstanceShaderParameter(GridOrigin, new Vector4(x, y, z, 0));
            node.Visible = true;
            if (roofs && BlockRoofs(origin))
            {
                // The clip shape rides the material, so each roofed block gets its own copy.
                var mine = _blockMaterials[slot] ??= Engine_MaterialCopy.Shallow(_snowMaterial!);
                mine.SetShaderParameter(VsClipShapeName, _blockClip);
                node.MaterialOverride = mine;
                _roofed.Add(mine);
            }
            else if (node.MaterialOverride != null) node.MaterialOverride = null;
        }
        HideSnow(n);
        SnowBlocks = n;
        // The shared material gets this frame's parameters; each roofed copy gets them too, plus
        // the pushes, since StatePushes sends pushes only to the shared material.
        SnowShared(_snowMaterial!, eye, wind, w, snow, fall, viewport, zone, zoneColour, clock);
        foreach (var mine in _roofed)
        {
            SnowShared(mine, eye, wind, w, snow, fall, viewport, zone, zoneColour, clock);
            mine.SetShaderParameter(VsPushVectorName, _push);
            mine.SetShaderParameter(VsPushVectorOverDistName, _pushOverDistance);
        }
    }

    // ---- snow roofs ------------------------------------------------------------------------------------

    /// <summary>Writes up to three roofs overlapping the block as five planes apiece: the four edges of
    /// the outline and the roof's top. The slots left over clip nothing.</summary>
    /// <returns>Whether any roof overlapped the block.</returns>
    private bool BlockRoofs(Vector3 origin)
    {
        // march is the block's far corner.
        var march = origin + new Vector3(SnowBlock, SnowBlock, SnowBlock);
        Span<Vector2> corners = stackalloc Vector2[4];
        int found = 0;
        // Clearing all fifteen planes keeps a roof from an earlier block from lingering.
        Array.Clear(_blockClip);
        foreach (var roof in Engine_ClassicRoofs.Roofs)
        {
            if (found == 3) break;
            // Box overlap on all three axes.
            if (roof.Max.X < origin.X || roof.Min.X > march.X || roof.Max.Y < origin.Y || roof.Min.Y > march.Y
                || roof.Max.Z < origin.Z || roof.Min.Z > march.Z) continue;
            corners[0] = roof.C0;
            corners[1] = roof.C1;
            corners[2] = roof.C2;
            corners[3] = roof.C3;
            bool separate = false;
            // Separating-axis test on the footprint's four edges: in C0..C3 order, if all four
            // block corners give Side ≥ 0 for one edge, the roof misses the block.
            for (int j = 0; j < 4 && !separate; j++)
            {
                Vector2 v0 = corners[j], v1 = corners[(j + 1) & 3];
                separate = Side(v0, v1, new Vector2(origin.X, origin.Y)) >= 0 && Side(v0, v1, new Vector2(march.X, origin.Y)) >= 0
                    && Side(v0, v1, new Vector2(origin.X, march.Y)) >= 0 && Side(v0, v1, new Vector2(march.X, march.Y)) >= 0;
            }
            if (separate) continue;
            for (int j = 0; j < 4; j++)
            {
                Vector2 corner = corners[j], edge = corners[(j + 1) & 3] - corner;
                // Rotating each edge this way gives the outline's edge normal; w = −n·corner makes
                // n·p + w zero on the edge.
                var normal = new Vector2(edge.Y, -edge.X);
                float length = normal.Length();
                normal = length > 0.0001f ? normal / length : Vector2.Zero;
                _blockClip[found * 5 + j] = new Vector4(normal.X, normal.Y, 0, -(normal.X * corner.X + normal.Y * corner.Y));
            }
            // The top plane evaluates to z − Top.
            _blockClip[found * 5 + 4] = new Vector4(0, 0, 1, -roof.Top);
            found++;
        }
        for (int i = found; i < 3; i++)
            _blockClip[i * 5] = new Vector4(0, 0, 0, 1);
        return found != 0;
    }

    private static void SnowShared(ShaderMaterial m, Vector3 eye, Vector4 wind, float w, float size, float fall, Vector2 viewport, bool zone, Vector3 zoneColour, float clock)
    {
        m.SetShaderParameter(VsTimeName, new Vector4(clock, clock, clock, clock));
        m.SetShaderParameter(VsCamPosName, new Vector4(eye.X, eye.Y, eye.Z, 1));
        // Point-size term is viewport width × size × 0.109375: 1280 wide at size 1 gives 140.
        m.SetShaderParameter(VsSnowParams1Name, new Vector4(25.0f, SnowReach, viewport.X * size * 0.109375f, 1));
        m.SetShaderParameter(VsSnowParams2Name, new Vector4(wind.X * w * 0.7f, wind.Y * w * 0.7f, fall * 0.7f, 1));
        // Point-size limits scale with width: 1280 gives (1, 64), 1920 gives (1.5, 96).
        float departure = viewport.X / 1280.0f;
        m.SetShaderParameter(XrPointRangeName, new Vector2(departure, 64.0f * departure));

        // In a zone the flakes are three quarters white plus a quarter of the zone colour.
        var tint = zone ? Vector3.One * 0.75f + zoneColour * 0.25f : Vector3.One;
        m.SetShaderParameter(PsSnowColourName, new Vector4(tint.X, tint.Y, tint.Z, 1));
    }

    /// <summary>The block's box against the view frustum.</summary>
    private bool InFrustum(Vector3 min, Vector3 max)
    {
        foreach (var plane in _planes)
        {
            // Picks the box corner lying farthest against the normal; if even that one is on the
            // positive side, the whole box is outside. Boxes that straddle a plane count as
            // inside.
            var p = new Vector3(plane.Normal.X >= 0 ? min.X : max.X, plane.Normal.Y >= 0 ? min.Y : max.Y, plane.Normal.Z >= 0 ? min.Z : max.Z);
            if (plane.Normal.Dot(p) - plane.D > 0) return false;
        }
        return true;
    }

    /// <summary>Any of a block's eight corners within thirty units of the camera.</summary>
    private static bool CornerWithin(Vector3 origin, Vector3 eye)
    {
        // The three bits of i pick each corner's offsets; 900 is thirty squared.
        for (int i = 0; i < 8; i++) if ((origin + new Vector3((i & 1) * SnowBlock, ((i >> 1) & 1) * SnowBlock, ((i >> 2) & 1) * SnowBlock)).DistanceSquaredTo(eye) <= 900f) return true;
        return false;
    }

    private MeshInstance3D Block(int index)
    {
        var node = _blocks[index];
        if (node is null)
        {
            // Nodes are created on first use and kept; Pump refreshes their layers.
            node = new MeshInstance3D { Name = $"ClassicSnow{index}", Mesh = _snowMesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Layers = DrawLayers, ExtraCullMargin = 16384 };
            AddChild(node, false, InternalMode.Disabled);
            _blocks[index] = node;
        }
        return node;
    }

    private void HideSnow(int from)
    {
        for (int i = from; i < _blocks.Length; i++)
        {
            var node = _blocks[i];
            // Hides nodes from index from onward; from 0 also resets the count.
            if (node is not null && node.Visible) node.Visible = false;
        }
        if (from == 0) SnowBlocks = 0;
    }

    /// <summary>Builds the shared point mesh and the snow shader; each block carries its own grid origin
    /// as an instance parameter.</summary>
    private bool EnsureSnow()
    {
        if (_snowMaterial is not null) return true;
        if (_snowTried) return false;
        _snowTried = true;
        // The extra source adds defines and the xr_point_range uniform; XR_POINT_SIZE clamps sizes
        // to the range SnowShared sets each frame.
        var shader = Engine_ClassicShaders.Compose(SnowVertex, SnowPixel, "unshaded, cull_disabled, depth_draw_never, blend_premul_alpha", 0,
            "#define XR_ALPHA_OUT(a) 0.0\n#define XR_PARAM_GEN_ZW POINT_COORD\nuniform vec2 xr_point_range = vec2(1.0, 64.0);\n#define XR_POINT_SIZE(s) clamp((s), xr_point_range.x, xr_point_range.y)");
        // The composed code must declare the per-instance grid origin and write POINT_SIZE.
        if (shader is null || !shader.Code.Contains("instance uniform vec4 vs_g_GridOrigin", StringComparison.Ordinal)
            || !shader.Code.Contains("POINT_SIZE", StringComparison.Ordinal))
        {
            GD.Print("[classic] the snow shaders predate the point draw; snow stays off until the shaders are compiled again");
            return false;
        }
        // Render priority 10 places it after transparent materials of lower priority.
        var material = new ShaderMaterial { Shader = shader, RenderPriority = 10 };
        bool placeholder;
        if (Engine_TexLibrary.Get(SnowTexture, TexSemantic.Unknown, Engine_BnkMeshLoader.ReadBytes, out placeholder) is not { } flakes) { GD.Print($"[classic] {SnowTexture} did not load; no snow"); return false; }
        material.SetShaderParameter(PsSnowTextureSamplerName, flakes);
        material.SetShaderParameter(VsGridSizeName, new Vector4(SnowBlock, SnowBlock, SnowBlock, 1));
        // The shared material keeps the open clip shape; roofed copies set their own.
        material.SetShaderParameter(VsClipShapeName, _clipShape);
        material.SetShaderParameter(VsPushVectorName, _push);
        material.SetShaderParameter(VsPushVectorOverDistName, _pushOverDistance);

        var surface = new global::Godot.Collections.Array(); surface.Resize((int)Mesh.ArrayType.Max);
        // The 4096 point positions are left at zero here.
        surface[(int)Mesh.ArrayType.Vertex] = new Vector3[SnowPoints];
        var mesh = new ArrayMesh();
        Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Points, surface);
        surface.Dispose();
        mesh.SurfaceSetMaterial(0, material);

        _snowMesh = mesh;
        _snowMaterial = material;
        return true;
    }

    private void StatePushes(uint got)
    {
        // Without the header the pushes keep their last values.
        if (got < 80) return;
        bool changed = false;
        for (int i = 0; i < _push.Length; i++)
        {
            var v = new Vector4(_weather[8 + i * 4], _weather[9 + i * 4],
                _weather[10 + i * 4], _weather[11 + i * 4]);
            // changed records whether any vector differs, so the shared material is re-sent only
            // on a change.
            changed |= v != _push[i]; _push[i] = v;
        }
        for (int i = 0; i < _pushOverDistance.Length; i++)
        {
            var v = new Vector4(_weather[72 + i * 4], _weather[73 + i * 4],
                _weather[74 + i * 4], _weather[75 + i * 4]);
            changed |= v != _pushOverDistance[i]; _pushOverDistance[i] = v;
        }
        // Only the shared material is updated here; PumpSnow sends the pushes to roofed copies
        // each frame.
        if (!changed || _snowMaterial is null) return;
        _snowMaterial.SetShaderParameter(VsPushVectorName, _push);
        _snowMaterial.SetShaderParameter(VsPushVectorOverDistName, _pushOverDistance);
    }

    private static float Sat(float value) => Math.Clamp(value, 0f, 1f);

    /// <summary>
    /// Godot (x, y, z) becomes guest (−x, z, y).
    /// </summary>
    private static Vector3 ToGuest(Vector3 godot) => new(-godot.X, godot.Z, godot.Y);

    /// <summary>
    /// The mapping only permutes axes and flips one sign, so dot products are unchanged and D
    /// carries over as is.
    /// </summary>
    private static Plane ToGuest(Plane godot) => new(ToGuest(godot.Normal), godot.D);
}
