using Godot;
using Environment = Godot.Environment;

namespace Peldelix.Ui;

/// <summary>A dialog's 3D models, projected back onto the fixed dialog camera.</summary>
public partial class Engine_UiFigureStage : Node3D
{
    /// <summary>The scale a figure is drawn at, in percent of its mesh, when the
    /// caller gives none.</summary>
    public const float AuthoredScalePercent = 350f;
    /// <summary>How far the back wall sits behind the canvas plane.  Both distances
    /// live in the same fictitious units: the plane stands at z = -C.</summary>
    public const float CanvasPlaneDistance = 40f;
    /// <summary>The scale between those units and the engine's meshes, which are
    /// in metres.</summary>
    public const float MetresPerCanvasUnit = 0.01f;

    /// <summary>Tiny here and just past the back wall: the stage is a window
    /// this camera looks through, and nothing in it gets clipped against either
    /// plane.</summary>
    private const float Near = 0.5f;
    /// <summary>
    /// Far has to stay beyond CanvasPlaneDistance. A figure at depth 0 sits at z = -40, which is 20
    /// inside this limit.
    /// </summary>
    private const float Far = 60f;

    /// <summary>What the stage is built from and what it mirrors into the frame.</summary>
    private readonly SubViewport _view = new()
    {
        Name = "FigureView", OwnWorld3D = true, TransparentBg = true,
        Msaa3D = global::Godot.Viewport.Msaa.Msaa4X,
        RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,

    };
    private readonly Camera3D _camera = new()
    {
        Name = "FigureCamera", Projection = Camera3D.ProjectionType.Perspective,

        KeepAspect = Camera3D.KeepAspectEnum.Height, Near = Near, Far = Far, Current = true,
    };
    private readonly MeshInstance3D _screen = new() { Name = "FigureScreen" };
    /// <summary>
    /// Show and Mirror share these slots. Bodies are never removed, only hidden, so a slot keeps
    /// the body built on its first use.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, Figure> _figures = [];

    /// <summary>A figure of slot, back at the factory position until told otherwise.</summary>
    private sealed class Figure
    {
        public required MeshInstance3D Body;
        /// <summary>
        /// Zero means no entity: Show never treats key 0 as unchanged.
        /// </summary>
        public uint Key;
    }

    /// <summary>Why the stage is showing nothing, for the session's diagnostics.</summary>
    public string LastReport { get; private set; } = string.Empty;

    public override void _Ready()
    {
        // The backdrop is the viewport's clear: the view renders transparent, so
        // only the figures reach the wall.
        AddChild(_view);
        _view.AddChild(_camera);
        _view.AddChild(new WorldEnvironment
        {
            Environment = new global::Godot.Environment
            {
                BackgroundMode = global::Godot.Environment.BGMode.ClearColor,
                AmbientLightSource = global::Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new(0.3f, 0.3f, 0.3f, 1f),
                AmbientLightEnergy = 1f,
                TonemapMode = global::Godot.Environment.ToneMapper.Linear,
            },
        });

        var key = new DirectionalLight3D
        {
            Name = "Key",
            LightEnergy = 1.1f,
            ShadowEnabled = false,
        };
        key.LookAtFromPosition(new(1.5f, 2.5f, 2f), Vector3.Zero, Vector3.Up);
        _view.AddChild(key);
        var rim = new DirectionalLight3D
        {
            Name = "Rim",
            LightColor = new(0.65f, 0.9f, 1f, 1f),
            LightEnergy = 0.9f,
            ShadowEnabled = false,
        };
        rim.LookAtFromPosition(new(-1.5f, 0.5f, -2f), Vector3.Zero, Vector3.Up);
        _view.AddChild(rim);

        // The back wall carries the viewport's image over whatever stands behind
        // the dialog.
        _screen.Mesh = new QuadMesh { Size = Vector2.One };
        _screen.MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            // The view renders with a transparent background, so the texture's
            // alpha tells the UI which pixels the figures own.
            AlbedoTexture = _view.GetTexture(),
        };
        AddChild(_screen);
        // The stage starts hidden with its view not updating; only Refresh turns both on once a
        // body is visible.
        Visible = false;
    }

    /// <summary>Size the wall and the camera to the frame they stand in.  Twice the
    /// half width is the wall's breadth, its height the vertical field.
    /// <paramref name="pixels"/> sets the render buffer's size when it is positive
    /// and differs from the current one.</summary>
    public void Frame(float halfWidth, float height, Vector2I pixels)
    {
        // The quad mesh is 1 × 1, so its scale is its size: the wall spans 2 × halfWidth across
        // and height up.
        _screen.Scale = new Vector3(2f * halfWidth, height, 1f);
        // A pixel size of zero or less in either axis leaves the render buffer as it is, and an
        // equal size is not assigned again.
        if (pixels.X > 0 && pixels.Y > 0 && _view.Size != pixels)
        {
            _view.Size = pixels;
        }
        // This is the vertical field that makes the canvas plane at CanvasPlaneDistance exactly
        // fill the view's height. For example, height 720 gives a half height of 3.6 m at 40,
        // atan(0.09) ≈ 5.14°, so Fov ≈ 10.3°.
        _camera.Fov = Mathf.RadToDeg(2f * Mathf.Atan(
            0.5f * height * MetresPerCanvasUnit / CanvasPlaneDistance));
    }

    /// <summary>Put slot's body where the engine put it: anchor is the engine's
    /// position in canvas units, heading the figure's yaw, scalePercent its size.
    /// A null mesh keeps the body the slot already built as long as the key is
    /// unchanged.</summary>
    public bool Show(int slot, uint key, Mesh mesh, Skin skin, Skeleton3D rig,
        Vector3 anchor, float heading, float scalePercent)
    {
        // A slot's first Show needs both a mesh and a nonzero key; otherwise no body is built.
        if (!_figures.TryGetValue(slot, out Figure figure))
        {
            if (mesh is null || key == 0)
            {
                LastReport = "slot " + slot + ": no body to show";
                return false;
            }
            figure = new() { Body = new() { Name = $"Figure{slot}" } };
            _view.AddChild(figure.Body);
            _figures[slot] = figure;
        }
        // With a null mesh, the body is kept only when the same nonzero key is shown again. Any
        // other key hides it.
        bool unchanged = figure.Key == key && key != 0;
        if (mesh is null && !unchanged)
        {
            figure.Body.Visible = false;
            LastReport = $"slot {slot}: no body for entity 0x{key:X8}";
            return false;
        }

        // Dressing runs only when the mesh itself changes, so LastReport is not rewritten on
        // repeat calls with the same mesh.
        if (mesh is not null && figure.Body.Mesh != mesh)
        {
            figure.Body.Mesh = mesh;
            int dressed = Dress(figure.Body, mesh);
            LastReport = $"slot {slot}: entity 0x{key:X8} " +
                $"({dressed}/{mesh.GetSurfaceCount()} surface(s) textured)";
        }
        if (skin is not null && figure.Body.Skin != skin)
        {
            figure.Body.Skin = skin;
        }

        // A freed rig fails IsInstanceValid. GetPathTo needs both nodes in the tree, so nothing
        // binds while the stage is detached.
        if (rig is not null && GodotObject.IsInstanceValid(rig)
            && rig.IsInsideTree() && figure.Body.IsInsideTree())
        {
            // Relative path: an absolute one would be looked up against the
            // stage's own root, which never holds the scene tree's Skeleton3D.
            NodePath path = figure.Body.GetPathTo(rig);
            if (figure.Body.Skeleton != path)
            {
                figure.Body.Skeleton = path;
            }
        }
        // The key is recorded even when a null mesh kept the existing body.
        figure.Key = key;

        // The engine frame's back: depth in front of the plane, zero at it.
        float depth = -anchor.Z;
        // Example: anchor.Z = -100 gives depth 100 and z = -(40 - 1) = -39, one metre nearer the
        // camera than the plane.
        figure.Body.Position = new(
            anchor.X * MetresPerCanvasUnit,
            anchor.Y * MetresPerCanvasUnit,
            -(CanvasPlaneDistance - depth * MetresPerCanvasUnit));
        // Zero or negative falls back to 350%. The 0.01 factor here turns percent into a ratio, so
        // 350 becomes 3.5.
        float scale = (scalePercent > 0f ? scalePercent : AuthoredScalePercent)
            * MetresPerCanvasUnit;
        // The heading is in radians about the vertical axis, and the scale is uniform.
        figure.Body.Basis = new Basis(Vector3.Up, heading).Scaled(Vector3.One * scale);
        figure.Body.Visible = true;
        Refresh();
        return true;
    }

    /// <summary>The mesh a slot's body carries now, or null when it is not shown.</summary>
    public Mesh MeshOf(int slot) =>
        _figures.TryGetValue(slot, out Figure figure) && figure.Body.Visible ? figure.Body.Mesh : null;

    /// <summary>Take slot off the stage.</summary>
    public void Hide(int slot)
    {
        if (_figures.TryGetValue(slot, out Figure figure))
        {
            figure.Body.Visible = false;
        }
        Refresh();
    }

    /// <summary>Empty the whole stage.</summary>
    public void HideAll()
    {
        foreach (Figure figure in _figures.Values)
        {
            figure.Body.Visible = false;
        }
        Refresh();
    }

    /// <summary>The stage renders frames on demand: none when nothing stands on
    /// it, and the screens behind it are free of its buffer then.</summary>
    private void Refresh()
    {
        bool any = false;
        foreach (Figure figure in _figures.Values)
        {
            // A single visible body is enough to keep the view rendering.
            any |= figure.Body.Visible;
        }
        Visible = any;
        // With nothing visible the viewport stops rendering, so an empty stage costs no frames.
        _view.RenderTargetUpdateMode = any
            ? global::Godot.SubViewport.UpdateMode.Always
            : global::Godot.SubViewport.UpdateMode.Disabled;
    }

    /// <summary>Texture the body's surfaces through the stage material, without a
    /// per-surface report.</summary>
    private static int Dress(MeshInstance3D body, Mesh mesh) =>
        Engine_UiStageMaterial.Dress(body, mesh, null);

    /// <summary>The engine's canvas transform carried into world space: one canvas
    /// pixel is <see cref="MetresPerCanvasUnit"/> m, and the world plane stands the
    /// engine's -40 back, so the sprites and the wall keep their depths.</summary>
    public static Transform3D StageFromCanvas(Transform3D canvas) =>
        new Transform3D(
            Basis.Identity.Scaled(Vector3.One * MetresPerCanvasUnit),
            new Vector3(0, 0, -CanvasPlaneDistance)) * canvas;

    /// <summary>A model mirrored from a dialog entity, written at that entry's own
    /// placement carried into the stage.  Returns the dressing report when the
    /// body's mesh changed, or null otherwise and when there is no model to show.</summary>
    public string Mirror(int slot, MeshInstance3D source, Transform3D canvas)
    {
        Mesh mesh = source.Mesh;
        if (mesh is null)
        {
            // A source without a mesh hides the slot instead of keeping its previous body.
            Hide(slot);
            return null;
        }
        if (!_figures.TryGetValue(slot, out Figure figure))
        {
            // Bodies made here are never given a key, so a later Show with a null mesh on this
            // slot hides them.
            figure = new() { Body = new() { Name = $"Model{slot}" } };
            _view.AddChild(figure.Body);
            _figures[slot] = figure;
        }

        string report = null;
        if (figure.Body.Mesh != mesh)
        {
            figure.Body.Mesh = mesh;
            // Each surface is dressed from its own rectangle of the texture, and
            // those rectangles go into the report.
            System.Collections.Generic.List<string> rects = [];
            int dressed = Engine_UiStageMaterial.Dress(figure.Body, mesh, rects);
            report = $"{dressed}/{mesh.GetSurfaceCount()} surface(s) textured " +
                $"[{string.Join(" ", rects)}]";
        }
        if (figure.Body.Skin != source.Skin)
        {
            // The source's skin is copied even when it is null, clearing any skin the body had.
            figure.Body.Skin = source.Skin;
        }
        // A model bound to a skeleton is bound to the same rig on the stage.
        if (!source.Skeleton.IsEmpty)
        {
            // The skeleton path is relative to the source, so it is resolved from the source node,
            // not from the stage body.
            var rig = source.GetNodeOrNull<Skeleton3D>(source.Skeleton);
            if (rig is not null && rig.IsInsideTree() && figure.Body.IsInsideTree())
            {
                NodePath bind = figure.Body.GetPathTo(rig);
                if (figure.Body.Skeleton != bind)
                {
                    figure.Body.Skeleton = bind;
                }
            }
        }
        // The dialog scene's own placement, carried into stage metres.
        figure.Body.Transform = StageFromCanvas(canvas);
        figure.Body.Visible = true;
        Refresh();
        return report;
    }
}
