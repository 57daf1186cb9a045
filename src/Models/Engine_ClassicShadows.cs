using System;
using Godot;
using Peldelix.Core;
using Environment = Godot.Environment;

namespace Peldelix.Models;

/// <summary>
/// Classic's directional shadow cascades. Each cascade has its own <see cref="SubViewport"/>,
/// orthographic <see cref="Camera3D"/> and <see cref="Capture"/> compositor effect, drawing the
/// caster world from the sun. A second set of cascades is built once a second view is live.
/// </summary>
[Tool]
public partial class Engine_ClassicShadows : Node
{
    /// <summary>
    /// The four-slot arrays below hold two sets of this many cascades, indexed set * Cascades +
    /// cascade. Biases and Params carry exactly one entry per cascade, so raising this means
    /// growing both tables and those arrays.
    /// </summary>
    public const int Cascades = 2;
    /// <summary>
    /// Texel size follows from this and each window: 2 * 15 / 1024 ≈ 0.029 units for cascade 0, and
    /// 2 * 35 / 1024 ≈ 0.068 for cascade 1.
    /// </summary>
    public const int MapSize = 1024;

    /// <summary>
    /// The shadow pass layer, admitted by every cascade camera's cull mask.
    /// </summary>
    public const uint ShadowPassLayer = 1u << 23;

    /// <summary>
    /// The layer near casters answer to, the first cascade camera's caster mask.
    /// </summary>
    public const uint NearCasterLayer = 1u << 24;

    /// <summary>
    /// The far maps' caster mask.
    /// </summary>
    public const uint FarCasterLayer = 1u << 25;

    /// <summary>
    /// The caster formats an object's flag word selects: near unless <c>0x40</c> is set, far unless
    /// <c>0x40</c> or <c>0x80</c> is set, and two-sided when <c>0x100</c> is set.
    /// </summary>
    public static byte CastingOf(uint flags) =>
        (byte)((((flags & 0x40u) == 0 ? CastsNear : 0)
                + ((flags & 0xC0u) == 0 ? CastsFar : 0)
                + ((flags & 0x100u) != 0 ? CastsTwoSided : 0)));

    /// <summary>
    /// The caster layers a classic instance casts (nothing when Classic is off): the near format's,
    /// the far's, or both.
    /// </summary>
    public static uint CasterLayers(byte casting)
    {
        // With Classic off nothing casts into the cascade layers, whatever the casting bits say.
        if (!Engine_ClassicMaterial.Active)
            return 0;
        // The two-sided bit adds no layer; only the near and far bits pick one. CastsDefault (3)
        // yields both layers.
        return (((casting & CastsNear) != 0 ? NearCasterLayer : 0u)
            | ((casting & CastsFar) != 0 ? FarCasterLayer : 0u));
    }

    /// <summary>
    /// One bit per caster format: an instance casts into one or both, and
    /// <see cref="CastsTwoSided"/> marks it as two-sided.
    /// </summary>
    public const byte CastsNear = 1;
    public const byte CastsFar = 2;
    public const byte CastsTwoSided = 4;
    public const byte CastsDefault = CastsNear | CastsFar;

    /// <summary>
    /// The live instance.
    /// </summary>
    public static Engine_ClassicShadows Instance { get; private set; }

    /// <summary>
    /// The render texture cascade <paramref name="cascade"/>'s capture fills.
    /// </summary>
    public Texture2D CascadeTexture(int cascade) => _captures[cascade].Texture;

    /// <summary>
    /// The same, for a view: <paramref name="view"/> zero reads the primary capture, through its own
    /// image once that is ready; any other view reads the second set's capture.
    /// </summary>
    public Texture2D CascadeTextureFor(int view, int cascade)
    {
        // Zero is the only view read from the first set; every other value, including views past
        // the second, reads set 1.
        if (view == 0)
        {
            var primary = _captures[cascade];
            // Until the deferred bind has set OwnReady, the own texture shows no image, so the
            // primary texture is returned instead.
            return primary.Own && primary.OwnReady ? primary.OwnTexture : primary.Texture;
        }

        // Null until the second set has been built.
        return _captures[2 + cascade]?.Texture;
    }

    /// <summary>
    /// The camera drawing cascade <paramref name="cascade"/>.
    /// </summary>
    public Camera3D CascadeCamera(int cascade) => _cameras[cascade];

    /// <summary>
    /// Slots 0-1 are the first set and 2-3 the second, which only BuildSet(1) fills.
    /// </summary>
    private readonly SubViewport[] _viewports = new SubViewport[4];
    private readonly Camera3D[] _cameras = new Camera3D[4];
    private readonly Capture[] _captures = new Capture[4];

    /// <summary>
    /// How many sets of cascades are rendering: one by default, more once further views are live.
    /// The second set is only built when it is first needed.
    /// </summary>
    private int _activeSets = 1;

    /// <summary>
    /// Scratch buffers reused for every cascade of every set. Each write call takes them before the
    /// next cascade overwrites them.
    /// </summary>
    private readonly float[] _registers = new float[16];
    private readonly float[] _four = new float[4];

    /// <summary>
    /// Per-cascade depth bias handed to the capture: constant and slope.
    /// </summary>
    private static readonly (float Constant, float Slope)[] Biases =
    {
        (0.001f, 2f),
        (0.005f, 5f),
    };

    /// <summary>
    /// Per-cascade window: half-size, distance behind the target toward the light, and offset of the
    /// target along the view direction.
    /// </summary>
    private static readonly (float Radius, float Behind, float Forward)[] Params =
    {
        (15f, 100f, 10f),
        (35f, 120f, 25f),
    };

    /// <summary>
    /// One environment shared by every cascade camera of both sets.
    /// </summary>
    private static readonly Godot.Environment DepthOnly = new Godot.Environment();

    /// <summary>
    /// What the captures bind: <c>capture</c> runs the capture, any other mode is bound instead.
    /// </summary>
    public static string MapMode = "capture";

    public override void _Ready()
    {
        // The first set exists before Instance is published, so anything reaching the instance
        // finds slots 0-1 filled.
        BuildSet(0);
        Instance = this;
    }

    /// <summary>
    /// Builds cascade set <paramref name="set"/>: one capture, viewport, camera and compositor per
    /// cascade, named <c>ClassicShadow{cascade}[View{set}]</c>.
    /// </summary>
    private void BuildSet(int set)
    {
        for (int cascade = 0; cascade < Cascades; cascade++)
        {
            // For example, set 1, cascade 0 lands in slot 2.
            int index = set * Cascades + cascade;
            var capture = new Capture
            {
                BiasConstant = Biases[cascade].Constant,
                BiasSlope = Biases[cascade].Slope,
            };

            // The capture runs as this camera's compositor effect, so it reads only this
            // viewport's depth.
            var compositor = new Compositor { CompositorEffects = new Godot.Collections.Array<CompositorEffect> { capture } };

            var viewport = new SubViewport
            {
                Name = set == 0 ? $"ClassicShadow{cascade}" : $"ClassicShadow{cascade}View{set}",
                Size = new Vector2I(MapSize, MapSize),
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
                RenderTargetClearMode = SubViewport.ClearMode.Always,
                PositionalShadowAtlasSize = 0,
                GuiDisableInput = true,
                HandleInputLocally = false,
                Msaa3D = Viewport.Msaa.Disabled,
                ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Disabled,
                // Temporal AA jitters the projection each frame; on a shadow map that reads back as
                // crawling shadow edges. TAA stays on the main view.
                UseTaa = false,
                // Debanding adds per-frame dither noise that would crawl the resolved map.
                UseDebanding = false,
                World3D = Engine_ClassicCasters.World,
            };

            // Size is the ortho window width (2 * radius) and Far is the depth range PlaceSet
            // publishes (radius + behind), so camera and matrix cover the same box.
            var camera = new Camera3D
            {
                Projection = Camera3D.ProjectionType.Orthogonal,
                KeepAspect = Camera3D.KeepAspectEnum.Height,
                Size = Params[cascade].Radius * 2f,
                Near = 0.01f,
                Far = Params[cascade].Radius + Params[cascade].Behind,
                Current = true,
                Compositor = compositor,
                Environment = DepthOnly,
            };

            viewport.AddChild(camera);
            AddChild(viewport);
            _viewports[index] = viewport;
            _cameras[index] = camera;
            _captures[index] = capture;
        }
    }

    /// <summary>
    /// Switches between one and two rendering sets for <paramref name="views"/> views, building the
    /// second set on first use. With more than one view the primary captures write into their own
    /// image (<see cref="Capture.Own"/>) and the second set's viewports render; otherwise those
    /// viewports are disabled.
    /// </summary>
    private void Sets(int views)
    {
        // An unchanged count returns at once; only a change rewrites Own and the second set's
        // update modes.
        if (views == _activeSets)
            return;

        // The second set is built once and kept. Dropping back to one view only disables its
        // viewports.
        if (views > 1 && _captures[2] == null)
            BuildSet(1);

        _activeSets = views;
        for (int cascade = 0; cascade < Cascades; cascade++)
        {
            // Primaries write into their own image only while several views render, so CopyForView
            // has a source separate from the bound image.
            _captures[cascade].Own = views > 1;
            var viewport = _viewports[2 + cascade];
            if (viewport != null)
                viewport.RenderTargetUpdateMode = views > 1 ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
        }
    }

    /// <summary>
    /// Copies the finished cascades of the set shadowing <paramref name="view"/> into the primary
    /// captures' bound images (<see cref="Capture.Bound"/>), over the area both images share.
    /// </summary>
    public void CopyForView(RenderingDevice rd, int view)
    {
        for (int cascade = 0; cascade < Cascades; cascade++)
        {
            // The clamp maps view 0 to set 0 and any higher view to set 1. For example, view 3,
            // cascade 1 reads slot 3.
            int source = Math.Clamp(view, 0, 1) * Cascades + cascade;
            var captured = _captures[source];
            if (captured == null)
                continue;
            var primary = _captures[cascade];
            if (primary == null)
                continue;
            var from = captured.Source;
            var to = primary.Bound;
            // With Own off, a primary's Source is its own target, so from == to and the copy is
            // skipped.
            if (!from.IsValid || !to.IsValid || from == to)
                continue;
            var sourceSize = captured.SourceSize;
            var boundSize = primary.BoundSize;
            // Only the overlap is copied, so differing sizes never read or write outside either
            // image.
            int width = Math.Min(sourceSize.X, boundSize.X);
            int height = Math.Min(sourceSize.Y, boundSize.Y);
            if (width <= 0 || height <= 0)
                continue;
            rd.TextureCopy(from, to, Vector3.Zero, Vector3.Zero, new Vector3(width, height, 1f), 0, 0, 0, 0);
        }
    }

    public override void _ExitTree()
    {
        // Only the published instance clears the caster world, so another instance leaving the
        // tree leaves the live one's casters alone.
        if (Instance == this)
        {
            Instance = null;
            Engine_ClassicCasters.Clear();
        }
    }

    /// <summary>
    /// Updates the caster scene, then places every live set's cascade cameras along the sun and
    /// writes their shadow matrices and map resolution registers.
    /// </summary>
    public void Pump(Camera3D main, Vector3 sunTravelGuest)
    {
        int views = Engine_ClassicViews.Count;
        // Sets runs first so the second set exists before its cameras are placed.
        Sets(views);

        // Casters gather around the main camera, and around the second view's camera when one is live.
        using (Engine_FramePhases.Measure("classic.shadows.casters"))
        {
            if (views > 1 && Engine_ClassicViews.Camera(1) is { } extraCamera)
                Engine_ClassicCasters.Update(main.GlobalPosition, extraCamera.GlobalPosition);
            else
                Engine_ClassicCasters.Update(main.GlobalPosition);
        }

        var travel = sunTravelGuest.Normalized();

        // A zero or non-finite sun direction skips placement. Cameras and registers keep last
        // frame's values, and the layer 21 step below is skipped too.
        if (!travel.IsFinite() || travel.IsZeroApprox())
            return;

        // One set per view: each cascade's window re-centres on the eye it shadows.
        for (int set = 0; set < views; set++)
        {
            // A view without a camera is shadowed around the main camera.
            var eye = set == 0
                ? main
                : Engine_ClassicViews.Camera(set) ?? main;
            PlaceSet(set, eye, travel);
        }

        // The main view keeps layer 21 in its cull mask.
        if ((main.CullMask & (1u << 21)) == 0)
            main.CullMask |= 1u << 21;
    }

    /// <summary>
    /// One cascade set's cameras and shader registers, derived from <paramref name="main"/> and
    /// <paramref name="travel"/> alone -- a second view runs its own set beside the first's.
    /// </summary>
    private void PlaceSet(int set, Camera3D main, Vector3 travel)
    {
        var origin = ToGuest(main.GlobalPosition);
        // Forward goes through the same swap as the origin, so at = origin + forward * bias stays
        // in guest space.
        var forward = ToGuest(-main.GlobalTransform.Basis.Z).Normalized();

        for (int cascade = 0; cascade < Cascades; cascade++)
        {
            var (radius, behind, forwardBias) = Params[cascade];

            // The window centre sits ahead of the eye by 10 units for cascade 0 and 25 for cascade
            // 1.
            var at = origin + forward * forwardBias;

            // The basis depends only on travel, so it is identical for both cascades.
            Basis(travel, out var xAxis, out var yAxis, out var up);

            // Re-anchor on the world grid along the light's plane so the maps move in whole texels
            // rather than sliding under the camera.
            float texel = 2f * radius / MapSize;
            float alongX = at.Dot(xAxis);
            float alongY = at.Dot(yAxis);
            // Truncate rounds toward zero, so negative coordinates also land on whole texels,
            // moving toward zero.
            float snappedX = MathF.Truncate(alongX / texel) * texel;
            float snappedY = MathF.Truncate(alongY / texel) * texel;
            at += xAxis * (snappedX - alongX) + yAxis * (snappedY - alongY);

            // The eye sits behind units back toward the light. With a depth range of radius +
            // behind, the box ends radius units past the target.
            var eye = at - travel * behind;

            var view = LookAtRH(eye, at, up);
            // Depth maps view z of -0.01 to 0 and -(radius + behind) to 1; x and y map
            // -radius..radius onto -1..1.
            var proj = OrthoRH(-radius, radius, -radius, radius, 0.01f, radius + behind);
            var tex = TexMat(MapSize);
            // Row-vector order: a point times view, then projection, then the texture matrix gives
            // map UV and depth.
            var m = Multiply(Multiply(view, proj), tex);

            // Stored transposed, so each run of four registers is one column of m.
            for (int column = 0; column < 4; column++)
            {
                for (int row = 0; row < 4; row++)
                    _registers[column * 4 + row] = m[row, column];
            }

            int offset = cascade == 0 ? Engine_ClassicRegisters.Ps.DirectionalLightShadowTransform0
                : Engine_ClassicRegisters.Ps.DirectionalLightShadowTransform1;
            // Matrices are written per set. Resolution below is not, since every set shares
            // MapSize.
            Engine_ClassicConstants.SetFrameView(set, true, offset, _registers);

            // Both are 1 / 1024, the UV size of one texel.
            _four[0] = 1f / MapSize;
            _four[1] = 1f / MapSize;
            _four[2] = 0f;
            _four[3] = 0f;
            // Cascade 1's resolution register is the slot after cascade 0's.
            int slot = cascade == 0 ? Engine_ClassicRegisters.Ps.ShadowMapResolution0
                : Engine_ClassicRegisters.Ps.ShadowMapResolution0 + 1;
            Engine_ClassicConstants.SetFrame(true, slot, _four);

            // Null only while this set has not been built.
            if (_cameras[set * Cascades + cascade] is { } camera)
            {
                // Near casters render into the first cascade, far into the second, plus the shadow
                // pass layer.
                camera.CullMask = (cascade == 0 ? NearCasterLayer : FarCasterLayer) | ShadowPassLayer;

                // ToGodot and ToGuest are the same swap and each undoes itself: Godot (1, 2, 3)
                // becomes guest (-1, 3, 2) and back.
                var godotEye = ToGodot(eye);
                var godotAt = ToGodot(at);
                var godotUp = ToGodot(up);
                // The camera is built from the same eye, target and up as the published matrix, so
                // the rendered map matches the shader lookups.
                camera.GlobalTransform = new Transform3D(Godot.Basis.LookingAt(godotAt - godotEye, godotUp), godotEye);
            }
        }
    }

    /// <summary>
    /// Godot -> guest axis swap (Y-up to Z-up).
    /// </summary>
    internal static Vector3 ToGuest(Vector3 godot) => new(-godot.X, godot.Z, godot.Y);

    /// <summary>
    /// Guest -> Godot axis swap, the inverse of <see cref="ToGuest"/>.
    /// </summary>
    internal static Vector3 ToGodot(Vector3 guest) => new(-guest.X, guest.Z, guest.Y);

    /// <summary>
    /// The light plane's axes for a shadow along <paramref name="travel"/>, in guest space:
    /// (<paramref name="xAxis"/>, <paramref name="yAxis"/>), built from <paramref name="up"/>, which is
    /// world Y, or Z when the light runs nearly along Y.
    /// </summary>
    private static void Basis(Vector3 travel, out Vector3 xAxis, out Vector3 yAxis, out Vector3 up)
    {
        up = new Vector3(0, 1, 0);
        // When travel lies within about 8 degrees of the Y axis (|dot| > 0.99), the cross product
        // with Y nears zero, so Z is used.
        if (MathF.Abs(travel.Dot(up)) > 0.99f)
            up = new Vector3(0, 0, 1);

        var toLight = -travel;
        xAxis = up.Cross(toLight).Normalized();
        // travel is unit length, and xAxis is unit and perpendicular to it, so yAxis comes out
        // unit length without normalising.
        yAxis = toLight.Cross(xAxis);
    }

    /// <summary>
    /// View matrix looking from <paramref name="eye"/> at <paramref name="at"/>. Row-major,
    /// translation in the last row.
    /// </summary>
    internal static float[,] LookAtRH(Vector3 eye, Vector3 at, Vector3 up)
    {
        // f points from the target to the eye, so the view looks down -f.
        Vector3 f = (eye - at).Normalized();
        Vector3 u = up.Cross(f).Normalized();
        Vector3 n = f.Cross(u);

        // The axes fill the columns, and the last row moves the eye to the origin.
        return new float[,]
        {
            { u.X, n.X, f.X, 0 },
            { u.Y, n.Y, f.Y, 0 },
            { u.Z, n.Z, f.Z, 0 },
            { -u.Dot(eye), -n.Dot(eye), -f.Dot(eye), 1 },
        };
    }

    /// <summary>
    /// Orthographic projection with depth mapped to [0, 1].
    /// </summary>
    private static float[,] OrthoRH(float l, float r, float b, float t, float zn, float zf) => new[,]
    {
        { 2f / (r - l), 0, 0, 0 },
        { 0, 2f / (t - b), 0, 0 },
        { 0, 0, 1f / (zn - zf), 0 },
        { (l + r) / (l - r), (t + b) / (b - t), zn / (zn - zf), 1 },
    };

    /// <summary>
    /// NDC -> UV with the half-texel offset.
    /// </summary>
    internal static float[,] TexMat(int size)
    {
        // The offset is 0.5 + 0.5 / 1024 = 0.50048828. NDC x of -1 maps to 0.5 / 1024 and 1 maps
        // to 1 + 0.5 / 1024; y is flipped.
        float offset = 0.5f + 0.5f / size;
        return new float[,]
        {
            { 0.5f, 0, 0, 0 },
            { 0, -0.5f, 0, 0 },
            { 0, 0, 1, 0 },
            { offset, offset, 0, 1 },
        };
    }

    /// <summary>
    /// Plain a * b. In row-vector use, a applies first.
    /// </summary>
    internal static float[,] Multiply(float[,] a, float[,] b)
    {
        var result = new float[4, 4];

        for (int row = 0; row < 4; row++)
        {
            for (int column = 0; column < 4; column++)
            {
                float sum = 0;
                for (int k = 0; k < 4; k++)
                    sum += a[row, k] * b[k, column];
                result[row, column] = sum;
            }
        }

        return result;
    }
}
