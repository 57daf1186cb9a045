using Godot;
using System;
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Level;

/// <summary>Planar reflection shared across same-height water surfaces.</summary>
public sealed partial class Engine_WaterReflection : Node
{
    /// <summary>The process frame in which a mirror's water was last seen by an eye.</summary>
    static ulong _seenFrame;
    /// <summary>
    /// True while reflections are on and a mirror's water was seen within
    /// the last couple of render turns.
    /// </summary>
    public static bool WaterInView =>
        Enabled
        && _seenFrame != 0
        && Engine.GetProcessFrames() - _seenFrame <= (ulong)(2 * Math.Max(Cadence, 1) + 1);

    public const string NodeName = "WaterReflections";

    /// <summary>
    /// Cached as StringName so each parameter set does not convert a string.
    /// </summary>
    static readonly StringName SecondTextureName = "reflection_tex_second";
    static readonly StringName SecondEnabledName = "second_reflection";
    static readonly StringName FirstEyeName = "first_eye";
    static readonly StringName SecondEyeName = "second_eye";
    const int TileSize = 256;
    public static bool Enabled = true;
    /// <summary>Frames between renders; 1 reflects every frame.</summary>
    public static int Cadence = 4;
    /// <summary>A mirror held unchanged this many frames is drawn again anyway.</summary>
    public static int HoldFrames = 30;
    /// <summary>
    /// Render layer 2. The mirror cull mask decides whether mirror cameras draw it.
    /// </summary>
    public const uint WaterLayer = 1u << 1;
    /// <summary>Surfaces this close in height share one mirror.</summary>
    const float SharePlaneMetres = 0.25f;

    /// <summary>
    /// One planar view per viewport against distinct same-height waters.
    /// </summary>
    sealed class MirrorRig
    {
        public SubViewport? Viewport;
        public Camera3D? Camera;
        /// <summary>Where this mirror's world was when it was drawn — held against a turn.</summary>
        public Transform3D RenderedEye;
        public int RenderedFrame = int.MinValue;
    }

    sealed class Body
    {
        public MeshInstance3D? Surface;
        public float Height;
        public readonly List<MeshInstance3D> Sharers = new();
        public readonly List<ShaderMaterial> Readers = new();
        /// <summary>One per eye. The second eye is the enhanced view's — null all session in the others.</summary>
        public readonly MirrorRig?[] Mirrors = new MirrorRig?[2];
    }

    readonly List<Body> _bodies = new();
    /// <summary>
    /// The rotation start for each eye, so the two eyes cycle independently.
    /// </summary>
    readonly int[] _turn    = new int[2];
    int _shared;
    Camera3D? _view;
    /// <summary>A surface farther than this from the eye is not counted as seen.</summary>
    const float ReachMetres = 160.0f;
    /// <summary>Mesh LOD threshold of the mirror views.</summary>
    const float ReflectionLodPixels = 4.0f;
    /// <summary>Far plane cap of the mirror cameras.</summary>
    const float ReflectionFar = 50.0f;
    int _frame;
    /// <summary>Below this it has not moved, and the old mirror is still right — differencing, not re-drawing, is the saving.</summary>
    const float MoveMetres = 0.02f;
    const float TurnCosine = 0.9999985f;
    /// <summary>Renders skipped because the eye had not moved or turned since the last one.</summary>
    public static long Held;

    /// <summary>
    /// The mirror's far plane: the eye's own with classic materials, otherwise
    /// capped at <see cref="ReflectionFar"/>. It is never widened beyond the eye's.
    /// </summary>
    static float MirrorFar(float viewFar) =>
        Peldelix.Models.Engine_ClassicMaterial.Active ? viewFar : Mathf.Min(viewFar, ReflectionFar);

    /// <summary>
    /// Give each same-height water surface a mirrored off-screen view. Adjacent
    /// tiles, and an enhanced view's own dual surface, read the one mirror instead
    /// of drawing their own; a surface alone on its height keeps its own view.
    /// </summary>
    public void Mount(Node3D water, Camera3D view)
    {
        _view = view;
        foreach (Node node in water.GetChildren())
        {
            if (node is not MeshInstance3D surface
                || surface.MaterialOverride is not ShaderMaterial material)
            {
                continue;
            }

            // The height is the world origin's Y plus the local box's mid-height. For example,
            // origin Y 10 with a box from -0.1 spanning 0.2 gives 10.0.
            Aabb box = surface.GetAabb();
            float height = surface.GlobalTransform.Origin.Y
                + (box.Position.Y + box.Size.Y * 0.5f);
            // Every child surface goes on the water layer, even one that is skipped just below for
            // having no mirror.
            surface.Layers = WaterLayer;

            if (!material.HasMeta(Engine_ClassicWater.Meta)
                && !material.GetShaderParameter("guest_water").AsBool())
            {
                continue;
            }

            // Matching is against each body's founding height, not its sharers' heights. So two
            // surfaces 0.2 m apart can still land in separate bodies if the founder sits 0.3 m
            // from the second.
            Body? body = _bodies.Find(candidate =>
                Mathf.Abs(candidate.Height - height) <= SharePlaneMetres);
            bool background = surface.Name == "VistaOcean";
            // A background ocean never founds a body. It only reads one that an earlier child at
            // its height already made, so child order decides whether it reflects at all.
            if (background && body is null)
            {
                material.SetShaderParameter("planar_reflection", false);
                continue;
            }

            if (body is not null)
            {
                // A shared reader binds only the first eye's mirror here. The second eye's mirror
                // is bound by the SyncViews call at the end of Mount.
                Texture2D mirrorTexture = body.Mirrors[0]!.Viewport!.GetTexture();
                material.SetShaderParameter(
                    "reflection_tex", mirrorTexture);
                BindMirror(material, mirrorTexture);
                material.SetShaderParameter("planar_reflection", true);
                body.Readers.Add(material);
                // The background surface reads the mirror but is left out of the sharers, so
                // seeing only it never counts the body as watched.
                if (!background)
                {
                    body.Sharers.Add(surface);
                }
                _shared++;
                continue;
            }

            MirrorRig mirror = NewMirror(view);
            material.SetShaderParameter(
                "reflection_tex", mirror.Viewport!.GetTexture());
            BindMirror(material, mirror.Viewport.GetTexture());
            material.SetShaderParameter("planar_reflection", true);
            Body created = new() { Surface = surface, Height = height };
            created.Mirrors[0] = mirror;
            created.Readers.Add(material);
            _bodies.Add(created);
        }

        if (_bodies.Count > 0)
        {
            GD.Print($"[water] {_bodies.Count} planar reflection(s) at " +
                $"{TileSize}x{TileSize}, {_shared} surface(s) sharing one");
        }
        // Mirrors for the second eye are made now, so a level mounted while the view is already
        // split still gets both.
        SyncViews();
    }

    public override void _EnterTree() => Engine_Views.ViewsChanged += SyncViews;
    public override void _ExitTree()
    {
        Engine_Views.ViewsChanged -= SyncViews;

        foreach (Body body in _bodies)
        {
            foreach (ShaderMaterial material in body.Readers)
            {
                if (!GodotObject.IsInstanceValid(material))
                {
                    continue;
                }

                // Classic materials take mirrors through sampler bindings. The others take them
                // through the planar shader parameters.
                if (material.HasMeta(Engine_ClassicWater.Meta))
                {
                    BindMirror(material, null);
                    BindMirror(material, null, Engine_ClassicWater.ReflectionSamplerSecond);
                    continue;
                }

                material.SetShaderParameter("planar_reflection", false);
                material.SetShaderParameter("reflection_tex", default);
                material.SetShaderParameter(SecondEnabledName, false);
                material.SetShaderParameter(SecondTextureName, default);
            }
            // Readers are cleared only after their parameters are reset, so no material keeps a
            // texture from a freed viewport.
            body.Readers.Clear();
            body.Sharers.Clear();
        }
        _bodies.Clear();
        // With no view, _Process returns early and nothing renders.
        _view = null;
    }

    /// <summary>
    /// One tile's worth of pixels and a camera to fill it.
    /// </summary>
    MirrorRig NewMirror(Camera3D view)
    {
        SubViewport target = new()
        {
            // A reflection does not need the eye's full resolution.
            Size = new Vector2I(TileSize, TileSize),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            RenderTargetClearMode = SubViewport.ClearMode.Always,
            TransparentBg = false,
            PositionalShadowAtlasSize = 0,
            GuiDisableInput = true,
            HandleInputLocally = false,
            Msaa3D = Viewport.Msaa.Disabled,
            UseHdr2D = true,
            MeshLodThreshold = ReflectionLodPixels,
        };
        Camera3D camera = new()
        {
            CullMask = Engine_ReflectionLayer.MirrorCullMask,
            Near = view.Near,
            Far = MirrorFar(view.Far),
            KeepAspect = Camera3D.KeepAspectEnum.Height,
            // The target's own world is the whole reflection pass, so its camera
            // is current within it; the shared current-camera query stays the eye.
            Current = true,
        };
        target.AddChild(camera);
        AddChild(target);
        return new MirrorRig { Viewport = target, Camera = camera };
    }

    /// <summary>
    /// Gives the right eye its own reflection target while the view is split,
    /// and removes it again when the view is no longer split.
    /// </summary>
    void SyncViews()
    {
        // The view must still be valid, because NewMirror copies its near and far planes.
        bool split = Engine_Views.Split && _view is not null
            && GodotObject.IsInstanceValid(_view);
        foreach (Body body in _bodies)
        {
            MirrorRig? mirror = body.Mirrors[1];
            if (split && mirror is null)
            {
                mirror = NewMirror(_view!);
                body.Mirrors[1] = mirror;
                foreach (ShaderMaterial m in body.Readers)
                {
                    Texture2D reflection =
                        mirror.Viewport!.GetTexture();
                    if (m.HasMeta(Engine_ClassicWater.Meta))
                    {
                        BindMirror(
                            m,
                            reflection,
                            Engine_ClassicWater.ReflectionSamplerSecond);
                        continue;
                    }

                    m.SetShaderParameter(SecondTextureName,
                        reflection);
                    m.SetShaderParameter(SecondEnabledName, true);
                }
            }
            else if (!split && mirror is not null)
            {
                foreach (ShaderMaterial m in body.Readers)
                {
                    if (m.HasMeta(Engine_ClassicWater.Meta))
                    {
                        BindMirror(
                            m,
                            null,
                            Engine_ClassicWater.ReflectionSamplerSecond);
                        continue;
                    }

                    m.SetShaderParameter(SecondEnabledName, false);
                    m.SetShaderParameter(SecondTextureName, default);
                }
                // Freeing the viewport frees its camera child with it.
                if (GodotObject.IsInstanceValid(mirror.Viewport)) mirror.Viewport!.QueueFree();
                body.Mirrors[1] = null;
            }
        }
    }

    /// <summary>
    /// Re-applies the current mirror cull mask to every mirror camera.
    /// </summary>
    public void ApplyCullMask()
    {
        foreach (Body body in _bodies)
        {
            foreach (MirrorRig? mirror in body.Mirrors)
            {
                if (mirror?.Camera is { } camera
                    && GodotObject.IsInstanceValid(camera))
                {
                    camera.CullMask = Engine_ReflectionLayer.MirrorCullMask;
                }
            }
        }
    }

    public int BodyCount => _bodies.Count;

    /// <summary>
    /// Stops every mirror from rendering.
    /// </summary>
    public void DisableAll()
    {
        foreach (Body body in _bodies)
        {
            foreach (MirrorRig? mirror in body.Mirrors)
            {
                if (mirror?.Viewport is { } viewport
                    && GodotObject.IsInstanceValid(viewport))
                {
                    viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
                }
            }
        }
    }

    public override void _Process(double delta)
    {
        using var _phase = Engine_FramePhases.Measure("waterreflection");
        if (Engine_RdHealth.IsDeviceLost)
        {
            DisableAll();
            return;
        }
        if (_view is null || _bodies.Count == 0) return;

        bool enhanced = Engine_Views.Split;
        // Eye positions are published every frame, ahead of the cadence gate, so shaders track the
        // eyes between mirror draws.
        if (enhanced) PublishEyes();
        // The frame counter advances only while reflections are enabled. Hold times therefore
        // count enabled frames.
        if (!Enabled || ++_frame % Math.Max(Cadence, 1) != 0) return;

        int eyes = enhanced ? 2 : 1;
        for (int view = 0; view < eyes; view++)
        {
            if (!TrySource(view, out Camera3D? source, out Vector2 screen)
                || source is null)
            {
                continue;
            }
            RenderTurn(view, source, screen);
        }
    }

    /// <summary>
    /// Finds the camera and screen size that feed one eye's mirrors.
    /// </summary>
    bool TrySource(int view, out Camera3D? camera, out Vector2 screen)
    {
        camera = null;
        // This square default gives an aspect of 1 if no viewport size is found.
        screen = new Vector2(TileSize, TileSize);
        if (view == 0)
        {
            SubViewport? first = Engine_Views.FirstViewport;
            if (first?.GetCamera3D() is { } eye)
            {
                camera = eye;
                screen = first.Size;
                return true;
            }
            camera = _view;
            // Without a first split viewport, the eye's own visible viewport size is used.
            screen = _view!.GetViewport()?.GetVisibleRect().Size ?? screen;
            return true;
        }
        Camera3D? second = Engine_Views.Second;
        if (second is null || !GodotObject.IsInstanceValid(second)) return false;
        SubViewport? secondViewport = Engine_Views.SecondViewport;
        if (secondViewport is null) return false;
        camera = second;
        screen = secondViewport.Size;
        return true;
    }

    /// <summary>
    /// Publishes both eye positions, once a frame, while two eyes render.
    /// </summary>
    void PublishEyes()
    {
        if (!TrySource(0, out Camera3D? first, out _)
            || !TrySource(1, out Camera3D? second, out _)
            || first is null || second is null)
        {
            return;
        }
        Vector3 firstEye  = first.GlobalPosition;
        Vector3 secondEye = second.GlobalPosition;
        foreach (Body body in _bodies)
        {
            if (body.Mirrors[1] is null) continue;
            foreach (ShaderMaterial material in body.Readers)
            {
                // Classic materials have no eye parameters to receive.
                if (material.HasMeta(Engine_ClassicWater.Meta)) continue;
                material.SetShaderParameter(FirstEyeName,  firstEye);
                material.SetShaderParameter(SecondEyeName, secondEye);
            }
        }
    }

    /// <summary>
    /// Renders at most one stale, seen mirror from one eye this turn.
    /// </summary>
    void RenderTurn(int view, Camera3D source, Vector2 screen)
    {
        Transform3D eye = source.GlobalTransform;
        float eyeFov = source.Fov;
        Godot.Collections.Array<Plane> frustum = source.GetFrustum();
        int seen = 0;
        MirrorRig? stale = null;
        Body? staleBody = null;
        // Round-robin, so no body is always the one deferred.
        for (int step = 0; step < _bodies.Count; step++)
        {
            Body body = _bodies[(_turn[view] + step) % _bodies.Count];
            MirrorRig? mirror = body.Mirrors[view];
            if (mirror is null) continue;
            // A body counts as watched if its founding surface or any sharer is seen.
            bool watched = Seen(body.Surface, frustum, eye.Origin);
            for (int i = 0; !watched && i < body.Sharers.Count; i++)
            {
                watched = Seen(body.Sharers[i], frustum, eye.Origin);
            }
            if (!watched) continue;
            seen++;
            // Only the first stale mirror in rotation order is drawn, so each eye draws at most
            // one mirror per turn. Stale is not called once one is found, so Held counts only the
            // mirrors checked before it.
            if (stale is null && Stale(mirror, eye)) { stale = mirror; staleBody = body; }
        }
        if (seen != 0) _seenFrame = Engine.GetProcessFrames();
        // The start point advances by one, and only when something was seen, so the next turn
        // begins with the following body.
        _turn[view] = seen == 0 ? _turn[view] : (_turn[view] + 1) % _bodies.Count;

        // Either nothing is watching, or nothing watched has moved since it was
        // drawn.
        if (stale is null || staleBody is null) return;
        Camera3D mCam = stale.Camera!;
        mCam.Fov = eyeFov;
        // The mirror follows the eye's aspect handling, so its framing matches the eye's.
        if (mCam.KeepAspect != source.KeepAspect) mCam.KeepAspect = source.KeepAspect;
        if (mCam.Near != source.Near) mCam.Near = source.Near;
        float far = MirrorFar(source.Far);
        if (mCam.Far != far) mCam.Far = far;
        // Width follows the eye's aspect at a fixed height of 256, clamped to 1..1024. For
        // example, a 1920x1080 screen gives 455x256. The Max guards against a zero-height screen.
        Vector2I size = new(Mathf.Clamp(
            Mathf.RoundToInt(TileSize * screen.X / Mathf.Max(screen.Y, 1.0f)), 1, 1024), TileSize);
        // The viewport is resized only on a change, so an unchanged size is not reassigned every
        // draw.
        if (stale.Viewport!.Size != size) stale.Viewport.Size = size;
        mCam.GlobalTransform = Mirror(eye, staleBody.Height);
        stale.Viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        // The eye recorded here is the one Stale later compares against.
        stale.RenderedEye = eye;
        stale.RenderedFrame = _frame;
    }

    static bool Seen(MeshInstance3D? surface, Godot.Collections.Array<Plane> frustum, Vector3 eye) =>
        surface is not null && GodotObject.IsInstanceValid(surface)
        && surface.IsVisibleInTree() && InView(surface, frustum, eye);

    /// <summary>
    /// A mirror needs drawing once it has been held <see cref="HoldFrames"/> frames,
    /// or when the eye has moved or turned since it was last drawn.
    /// </summary>
    bool Stale(MirrorRig mirror, in Transform3D eye)
    {
        // A mirror that has never been drawn still has a zero basis in RenderedEye. Its dot
        // products come out as 0, below TurnCosine, so the turn test always marks it for drawing.
        if (_frame - mirror.RenderedFrame >= HoldFrames) return true;

        var last = mirror.RenderedEye;
        // TurnCosine 0.9999985 is about 0.1 degrees. The view direction and the up axis are
        // checked separately, so a pure roll is also caught by the up test.
        bool moved = last.Origin.DistanceSquaredTo(eye.Origin) > MoveMetres * MoveMetres
            || last.Basis.Column2.Dot(eye.Basis.Column2) < TurnCosine
            || last.Basis.Column1.Dot(eye.Basis.Column1) < TurnCosine;
        if (!moved) Held++;
        return moved;
    }

    /// <summary>
    /// Whether a surface's box is within reach of the eye and not wholly outside
    /// any plane of the frustum.
    /// </summary>
    static bool InView(
        MeshInstance3D surface,
        Godot.Collections.Array<Plane> frustum,
        Vector3 eye)
    {
        Aabb box = surface.GlobalTransform * surface.GetAabb();
        // This is the distance to the nearest point of the box, 0 when the eye is inside it. For
        // example, an eye 200 m from a tile's edge is out of reach even if the tile is large.
        if (eye.Clamp(box.Position, box.End).DistanceTo(eye) > ReachMetres) return false;

        foreach (Plane plane in frustum)
        {
            bool allBehind = true;
            for (int i = 0; i < 8 && allBehind; i++)
            {
                // Godot's frustum planes face outward, so a point over a plane is outside it. A
                // box is culled only when all 8 corners lie outside one plane. Boxes straddling a
                // frustum corner can therefore still count as seen.
                if (!plane.IsPointOver(box.GetEndpoint(i))) allBehind = false;
            }
            if (allBehind) return false;
        }
        return true;
    }

    /// <summary>
    /// eye.xz, 2h - eye.y: reflect in the water plane.
    /// </summary>
    static Transform3D Mirror(Transform3D eye, float height)
    {
        Vector3 position = eye.Origin;
        // For example, water at height 2 and an eye at Y 5 put the mirror camera at Y -1.
        position.Y = 2.0f * height - position.Y;
        Vector3 forward = -eye.Basis.Column2;
        Vector3 up      =  eye.Basis.Column1;
        // Flipping Y on both forward and up reflects the orientation in the horizontal water
        // plane.
        forward.Y = -forward.Y;
        up.Y      = -up.Y;
        // Straight down hands both vectors to LookingAt as the same direction and
        // trips its guard.
        if (Mathf.Abs(forward.Normalized().Dot(up.Normalized())) > 0.999f)
        {
            up = Vector3.Up;
        }
        return new Transform3D(Basis.LookingAt(forward, up), position);
    }

    /// <summary>Binds a mirror to the first eye's reflection sampler.</summary>
    static void BindMirror(ShaderMaterial material, Texture2D? mirror) =>
        BindMirror(material, mirror, "ps_g_ReflectionSampler");

    static void BindMirror(
        ShaderMaterial material,
        Texture2D? mirror,
        string sampler)
    {
        // Every pass in the NextPass chain gets the sampler, so multi-pass water reflects in each
        // pass.
        for (Material? pass = material; pass is ShaderMaterial shader; pass = shader.NextPass)
        {
            shader.SetShaderParameter(sampler, mirror);
        }
        // A paired material, kept as meta on this one, takes the same mirror.
        if (material.HasMeta(Engine_ClassicWater.MistedPairMeta)
            && material.GetMeta(Engine_ClassicWater.MistedPairMeta).Obj
                is ShaderMaterial pair)
        {
            for (Material? pass = pair; pass is ShaderMaterial shader;
                pass = shader.NextPass)
            {
                shader.SetShaderParameter(sampler, mirror);
            }
        }
    }
}
