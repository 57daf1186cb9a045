namespace Peldelix.Models;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using Peldelix.Core;
using Peldelix.Level;
using Environment = Godot.Environment;

/// Tree sprites drawn as cards. Every card is one placement of a model's impostor, a cell of an atlas the
/// model is rendered into each frame. One material draws the whole kind from both views.
public partial class Engine_ClassicBillboards : Node
{
    /// <summary>
    /// Node meta key for the billboard record: a float array whose element 0 becomes the kind's F
    /// and element 1 its cull distance.
    /// </summary>
    public const string Meta = "classic_billboard";
    /// <summary>
    /// The atlas is Columns cells wide and one cell per row high. For example, 19 visible kinds
    /// need 3 rows, giving a 2048 x 768 target.
    /// </summary>
    private const int Cell = 256;
    private const int Columns = 8;
    private const string VertexEntry = "VSHADER_TREEBILLBOARD";
    private const string PixelEntry = "PSHADER_TREEBILLBOARD";
    /// <summary>
    /// Each impostor sits 50 units in front of its atlas camera, well inside the 0.05 to 100 clip
    /// range. At radius one it spans depths 49 to 51.
    /// </summary>
    private const float CaptureDepth = 50f;
    private const float AlphaThreshold = 0.5f;

    private static readonly StringName RowUniform = "xr_light_row";
    private static readonly StringName CullUniform = "xr_billboard_cull";
    private static readonly StringName ScreenShadow = "ps_g_ScreenShadowMap";
    private static readonly StringName TreeAmbient = "xr_tree_ambient";
    private static readonly StringName TreeStatedX = "xr_tree_stated_x";
    private static readonly StringName TreeStatedY = "xr_tree_stated_y";
    private static readonly StringName VsS16Name = "vs_s16";
    private static readonly StringName VsS17Name = "vs_s17";
    private static readonly StringName XrUseGuestPositionName = "xr_use_guest_position";
    private static readonly StringName XrSpecConstantsName = "xr_spec_constants";
    private static readonly StringName XrAlphaThresholdName = "xr_alpha_threshold";
    private static readonly StringName PsDiffuseTextureSamplerName = "ps_g_DiffuseTextureSampler";
    private static readonly StringName PsDiffuseTextureSamplerSecondName = Engine_ClassicShaders.SecondViewSampler("ps_g_DiffuseTextureSampler");
    private static readonly StringName XrBooleansName = "xr_booleans";
    private static readonly StringName VsCameraPosName = "vs_g_CameraPos";
    private static readonly StringName VsCameraZVectorName = "vs_g_CameraZVector";

    /// <summary>
    /// Negates view-space Z and leaves the other axes as they are.
    /// </summary>
    private static readonly Projection ViewConvention = new(
        new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, -1, 0), new Vector4(0, 0, 0, 1));

    private Shader _shader;
    private ShaderMaterial _cards;
    private bool _shaderTried;

    public static Engine_ClassicBillboards Instance { get; private set; }

    /// The live lighting brightness the atlas is captured under; the capture and card rows are scaled by it.
    public static float Brightness { get; private set; } = 1f;

    /// Whether this build carries the shaders the cards are drawn with. Read from the module once, so startup
    /// can state the answer without compiling the shaders.
    private static int _available = -1;

    public static bool Available
    {
        get
        {
            // Checked on every read, so the cached shader answer below only matters while the
            // classic material is active.
            if (!Engine_ClassicMaterial.Active) return false;
            if (_available < 0)
            {
                string vs = Engine_ClassicShaders.Source(VertexEntry);
                // The vertex source must read the radius from CUSTOM0.x, the lane BuildCards
                // writes each card's radius into. EnsureShader applies the same test to the
                // composed shader.
                _available = vs != null && vs.Contains("CUSTOM0.x") && Engine_ClassicShaders.Source(PixelEntry) != null ? 1 : 0;
            }
            return _available == 1;
        }
    }

    public (int kinds, int visible, int placements) Counts
    {
        get
        {
            var placements = 0;
            foreach (var kind in _kinds.Values) placements += kind.Placements;
            return (_kinds.Count, _visible.Count, placements);
        }
    }

    private sealed class Kind
    {
        public string Model = "";
        public Mesh Mesh;
        public Vector4 Sphere;
        public float F, Cull;
        public int Placements;
        public int Signature;
        public Vector4 CaptureAmbient;
        public Vector4 CaptureStatedX;
        public Vector4 CaptureStatedY;
        public GeometryInstance3D AmbientFrom;
        public Vector4 AmbientHeld;

        public readonly List<GeometryInstance3D> Sources = [];
        public bool Dirty = true;

        public MeshInstance3D Draw;

        /// One impostor per view, each standing in its own view's atlas.
        public readonly Impostor[] Impostors = new Impostor[2];

        /// The kind's atlas cell this frame, and the constant row its cards read.
        public int CellIndex = -1, Row;
    }

    private sealed class Impostor
    {
        public MeshInstance3D Node;
        public int Row;
        /// <summary>
        /// NaN never compares equal, so the first Place call always uploads the ambient and both
        /// lanes.
        /// </summary>
        public Vector4 Ambient = new(float.NaN, 0, 0, 0);
        public Vector4 StatedX = new(float.NaN, 0, 0, 0), StatedY;
    }

    private sealed class Atlas
    {
        public SubViewport Viewport;
        public Camera3D Camera;
        public Engine_ClassicImpostorMips Mips;
        public int Row;
        public Vector3 Forward = new(0, 0, -1);
    }

    /// <summary>
    /// Model paths that differ only in case share one kind.
    /// </summary>
    private readonly Dictionary<string, Kind> _kinds = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Kind> _visible = [];
    private readonly List<Vector3> _points = [];
    private readonly List<float> _radii = [];
    private readonly Dictionary<ulong, ShaderMaterial> _captureMaterials = [];

    /// The atlas or atlases the cards sample — always the first, the second only while two views are live.
    private readonly Atlas[] _atlases = new Atlas[2];

    public override void _Ready()
    {
        Instance = this;
        Name = "ClassicBillboards";
        _atlases[0] = MakeAtlas("ImpostorAtlas", "ImpostorCamera");
    }

    private Atlas MakeAtlas(string name, string cameraName)
    {
        // The atlas's own mip chain, built by a compositor effect on the atlas camera.
        var mips = new Engine_ClassicImpostorMips();
        var viewport = new SubViewport
        {
            Name = name,
            OwnWorld3D = true,
            TransparentBg = true,
            Msaa3D = Viewport.Msaa.Disabled, ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Disabled,
            UseHdr2D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            RenderTargetClearMode = SubViewport.ClearMode.Always,
            Size = new Vector2I(Cell * Columns, Cell),
            MeshLodThreshold = 0f
        };
        var compositorEffects = new Godot.Collections.Array<CompositorEffect> { mips };
        var camera = new Camera3D
        {
            Name = cameraName, Projection = Camera3D.ProjectionType.Orthogonal, KeepAspect = Camera3D.KeepAspectEnum.Height,
            Near = 0.05f, Far = 100f, Current = true,
            Environment = new Environment { BackgroundMode = Environment.BGMode.Color, BackgroundColor = new Color(0, 0, 0, 0), TonemapMode = Environment.ToneMapper.Linear },
            Compositor = new Compositor { CompositorEffects = compositorEffects }
        };
        // Keeps the managed effect array reachable until the compositor has been assigned.
        GC.KeepAlive(compositorEffects);
        viewport.AddChild(camera);
        AddChild(viewport);
        return new Atlas { Viewport = viewport, Camera = camera, Mips = mips };
    }

    public override void _ExitTree()
    {
        // The rows are process-wide, so release them before dropping the instance references — otherwise a
        // scene reload or a toggle-off leaves them consumed forever.
        foreach (var atlas in _atlases)
        {
            // Skips atlases never made and atlases whose row was never claimed (row 0).
            if (atlas is not { Row: not 0 }) continue;
            Engine_ClassicConstants.ReleaseRow(atlas.Row);
            atlas.Row = 0;
        }
        foreach (var kind in _kinds.Values) Engine_ClassicConstants.ReleaseRow(kind.Row);
        _kinds.Clear();
        // A newer instance may already have taken the static slot, so it is cleared only if it
        // still points here.
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    /// Registers a spawned prop as a tree when it carries the billboard record. Kind identity is the model
    /// path alone.
    public static void Register(GeometryInstance3D node, Mesh mesh)
    {
        var marks = Instance;
        // Registrations arriving before _Ready, or while the classic material is off, are dropped
        // and not retried.
        if (marks is null || !Engine_ClassicMaterial.Active || !node.HasMeta(Meta)) return;
        var block = node.GetMeta(Meta).AsFloat32Array();
        if (block == null || block.Length < 2 || !node.HasMeta("model_path")) return;
        var model = node.GetMeta("model_path").AsString();
        // The first node registered under a path fixes the kind's mesh, F, cull distance and
        // sphere. Later nodes with the same path reuse them, even if their record differs.
        if (!marks._kinds.TryGetValue(model, out var kind))
        {
            kind = new Kind { Model = model, Mesh = mesh, F = block[0], Cull = block[1], Sphere = SphereOf(mesh) };
            marks._kinds[model] = kind;
        }
        // Registering the same node twice leaves the kind clean.
        if (kind.Sources.Contains(node)) return;
        kind.Sources.Add(node);
        kind.Dirty = true;
    }

    /// The mesh's object-space bounding sphere — a record bound when the resource carries one, else the loaded
    /// mesh's own box: centre swapped into guest Z-up space, radius the half-diagonal.
    private static Vector4 SphereOf(Mesh mesh)
    {
        if (mesh.HasMeta("mdl_bound_sphere"))
        {
            var block = mesh.GetMeta("mdl_bound_sphere").AsFloat32Array();
            // The record is used only when it has exactly four floats and a positive radius.
            // Otherwise the box fallback applies.
            if (block is { Length: 4 } && block[3] > 0f) return new Vector4(block[0], block[1], block[2], block[3]);
        }
        var box = mesh.GetAabb();
        var c = box.GetCenter();
        return new Vector4(c.X, -c.Z, c.Y, box.Size.Length() * 0.5f);
    }

    /// Every frame: the cards are rebuilt where needed, the kinds in range are picked, the atlases are stood
    /// at the camera and each visible kind is placed in its cell and given its constant rows.
    public void Pump(Camera3D camera)
    {
        var atlas = _atlases[0];
        if (atlas is null || !Engine_ClassicTheme.Live || !EnsureShader()) { Hide(); return; }
        Brightness = BillboardBrightness();
        var eye = camera.GlobalPosition;
        Follow(atlas, camera);
        var second = Engine_ClassicViews.Count > 1 ? Engine_ClassicViews.Camera(1) : null;
        var otherAtlas = SecondAtlas(second is not null);
        if (otherAtlas is not null) Follow(otherAtlas, second);

        using (Engine_FramePhases.Measure("classic.billboards.cards")) Rebuild();
        using var measure = Engine_FramePhases.Measure("classic.billboards.capture");
        var phase = Stopwatch.GetTimestamp();

        _visible.Clear();
        foreach (var kind in _kinds.Values)
        {
            // A kind is kept when it is in range of either eye. The second eye counts only while
            // two views are live.
            if (kind.Draw is null || kind.Placements <= 0 || (!InRange(kind, eye)
                && !(Engine_ClassicViews.Count > 1 && InRange(kind, Engine_ClassicViews.Eye(1)))))
            {
                if (kind.Draw is not null) kind.Draw.Visible = false;
                foreach (var card in kind.Impostors) if (card is not null) card.Node.Visible = false;
                kind.CellIndex = -1;
                continue;
            }
            // Cells are packed in visiting order every frame, so a kind's cell can move between
            // frames. Place and KindRow both read it from CellIndex.
            kind.CellIndex = _visible.Count;
            _visible.Add(kind);
        }
        if (_visible.Count == 0) { atlas.Viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled; if (otherAtlas is not null) otherAtlas.Viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled; return; }
        Engine_FramePhases.Lap("classic.billboards.range", ref phase);

        // Ceiling division: 8 kinds need 1 row, 9 need 2.
        var rows = (_visible.Count + Columns - 1) / Columns;
        // Stand's CaptureRow borrows FramePs/FrameVs as scratch space. FrameRows must run after it
        // to refill them with the card copies that KindRow writes into.
        Stand(atlas, camera, rows);
        if (otherAtlas is not null) Stand(otherAtlas, second, rows);
        FrameRows(camera);
        Engine_FramePhases.Lap("classic.billboards.setup", ref phase);
        var placeTicks = 0L;
        var rowTicks = 0L;
        foreach (var kind in _visible)
        {
            var placeStart = Stopwatch.GetTimestamp();
            Place(kind, rows, 0);
            if (otherAtlas is not null) Place(kind, rows, 1);
            kind.Draw.Visible = true;
            var rowStart = Stopwatch.GetTimestamp();
            KindRow(kind, rows);
            placeTicks += rowStart - placeStart;
            rowTicks += Stopwatch.GetTimestamp() - rowStart;
        }
        var msPerTick = 1000.0 / Stopwatch.Frequency;
        Engine_FramePhases.Record("classic.billboards.place", placeTicks * msPerTick);
        Engine_FramePhases.Record("classic.billboards.rows", rowTicks * msPerTick);
    }

    /// The horizontal facing of the camera, which the impostors turn to: the cards turn about vertical only,
    /// so the trunk axis stays screen-vertical. A camera looking straight up or down keeps the last facing.
    private static void Follow(Atlas atlas, Camera3D camera)
    {
        var facing = -camera.GlobalBasis.Z;
        var flat = new Vector3(facing.X, 0f, facing.Z);
        // Below this threshold the camera is looking nearly straight up or down, and the previous
        // facing is kept.
        if (flat.LengthSquared() > 1e-6f) atlas.Forward = flat.Normalized();
    }

    private void Stand(Atlas atlas, Camera3D camera, int rows)
    {
        var size = new Vector2I(Cell * Columns, rows * Cell);
        if (atlas.Viewport.Size != size) atlas.Viewport.Size = size;
        atlas.Viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        // Only the camera's rotation is copied, with scale stripped. The atlas lives in its own
        // world, so its origin is independent of the game world.
        atlas.Camera.GlobalTransform = new Transform3D(camera.GlobalBasis.Orthonormalized(), Vector3.Zero);
        // With KeepAspect Height this is the vertical extent. Each row is 2 units tall, and the
        // width is Columns * 2 = 16 units, so every cell is a 2 x 2 square matching a model of
        // radius one.
        atlas.Camera.Size = rows * 2f;
        CaptureRow(atlas);
    }

    /// The second view's atlas, made on first need and rendered only while two views are live.
    private Atlas SecondAtlas(bool split)
    {
        var atlas = _atlases[1];
        if (!split)
        {
            // The mode is written only when it actually changes.
            if (atlas is not null && atlas.Viewport.RenderTargetUpdateMode != SubViewport.UpdateMode.Disabled)
                atlas.Viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
            return null;
        }
        if (atlas is null)
        {
            atlas = _atlases[1] = MakeAtlas("ImpostorAtlasSecondView", "ImpostorCameraSecondView");
            // If the card material is made later, CardMaterial picks up this atlas by itself.
            _cards?.SetShaderParameter(PsDiffuseTextureSamplerSecondName, atlas.Mips.Texture);
        }
        return atlas;
    }

    /// Nothing drawable this frame: both atlases stop rendering and every kind's cards are hidden.
    private void Hide()
    {
        foreach (var atlas in _atlases)
        {
            if (atlas is null) continue;
            atlas.Viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        }
        foreach (var kind in _kinds.Values) if (kind.Draw is not null) kind.Draw.Visible = false;
    }

    /// Whether the kind's cards are in range of an eye: the nearest point of their bounds within the cull
    /// distance, and the farthest corner beyond the start of the far band.
    private static bool InRange(Kind kind, Vector3 eye)
    {
        // F = 400 gives a far-band start of 300, so the test compares against 90000.
        float far = 0.75f * kind.F, outer = far * far;
        float cull = kind.Cull * kind.Cull;
        // Compared squared, so no square root is needed.
        var box = kind.Draw.GetAabb();
        // Clamping the eye into the box gives the nearest point, at distance zero when the eye is
        // inside. A kind at or beyond its cull distance is dropped.
        if ((eye.Clamp(box.Position, box.End) - eye).LengthSquared() >= cull) return false;

        // The corner farthest from the eye.
        var c = box.GetCenter();
        var e = box.Size * 0.5f;
        var corner = new Vector3(
            eye.X < c.X ? c.X + e.X : c.X - e.X,
            eye.Y < c.Y ? c.Y + e.Y : c.Y - e.Y,
            eye.Z < c.Z ? c.Z + e.Z : c.Z - e.Z);
        return (corner - eye).LengthSquared() >= outer;
    }

    /// The brightest channel of the current light: the sun colour times the theme's host colour, plus the zone
    /// tint and the global ambient. Never below a small positive floor.
    public static float BillboardBrightness()
    {
        var feed = Engine_ClassicFeed.RawFrame;
        var sunHandle = new Vector3(feed[8], feed[9], feed[10]);
        var ambient = Engine_ClassicFeed.GlobalAmbient;
        var tint = Level.Engine_ClassicWeather.ZoneColour;
        var hostColour = new Vector3(
            MathF.Max(Engine_ClassicTheme.Param(192, 0), Engine_ClassicTheme.Param(193, 0)),
            MathF.Max(Engine_ClassicTheme.Param(192, 1), Engine_ClassicTheme.Param(193, 1)),
            MathF.Max(Engine_ClassicTheme.Param(192, 2), Engine_ClassicTheme.Param(193, 2)));
        var light = sunHandle * hostColour + tint + ambient;
        var danger = Math.Max(light.X, Math.Max(light.Y, light.Z));
        // Also catches NaN and infinities. The floor keeps the 1 / (0.25 * Brightness) in
        // CaptureRow finite; at the floor that value is 40000.
        if (!float.IsFinite(danger) || danger <= 1e-4f) return 1e-4f;
        return danger;
    }

    // Every dirty kind rebuilds, and one clean kind per frame is rebuilt in turn, so placements that moved
    // without marking their kind are picked up eventually.
    private int _rebuildCursor;

    private void Rebuild()
    {
        if (_kinds.Count == 0) return;
        // visited advances only for clean kinds, because the && stops at a dirty one.
        int visited = 0, start = _rebuildCursor++ % _kinds.Count;
        foreach (var kind in _kinds.Values)
        {
            if (!kind.Dirty && visited++ != start) continue;
            kind.Dirty = false;
            BuildCards(kind);
        }
    }

    private void BuildCards(Kind kind)
    {
        var points = _points;
        var radii = _radii;
        points.Clear();
        radii.Clear();
        var modelRadius = kind.Sphere.W;
        // Walked backwards so RemoveAt does not skip the next source.
        for (int s = kind.Sources.Count - 1; s >= 0; s--)
        {
            var source = kind.Sources[s];
            // The card is the impostor's cell at the object's position, at the model radius scaled by the
            // length of the placement's first basis column.
            if (!GodotObject.IsInstanceValid(source) || !source.IsInsideTree())
            {
                kind.Sources.RemoveAt(s);
            }
            else if (source.IsVisibleInTree())
            {
                var transform = source.GlobalTransform;
                // A MultiMesh carries one placement per stated instance; a mesh spawned as its own node is one
                // placement.
                if (source is MultiMeshInstance3D { Multimesh: { } multiMesh })
                {
                    var placements = Engine_PropShadow.StatedTransforms(multiMesh);
                    // A MultiMesh without stated transforms contributes no cards this pass. The
                    // loop moves on to the next source.
                    if (placements is null) continue;
                    foreach (var placement in placements) PlaceCard(transform * placement);
                }
                else PlaceCard(transform);
            }
        }

        // Ambient and lanes are refreshed even when the placement signature below is unchanged.
        kind.CaptureAmbient = CaptureAmbient(kind);
        (kind.CaptureStatedX, kind.CaptureStatedY) = CaptureTreeLanes(kind);

        // Unchanged placements keep the uploaded mesh.
        var signature = new HashCode();
        for (int i = 0; i < points.Count; i++) { signature.Add(points[i]); signature.Add(radii[i]); }
        var placed = signature.ToHashCode();
        if (kind.Draw is not null && points.Count == kind.Placements && placed == kind.Signature) return;
        kind.Signature = placed;
        kind.Placements = points.Count;

        // With no placements the draw node is kept but hidden. Placements of zero also makes Pump
        // skip the kind.
        if (points.Count == 0) { if (kind.Draw is not null) kind.Draw.Visible = false; return; }

        using var measure = Engine_FramePhases.Measure("classic.billboards.upload");
        int n = points.Count;
        // Four vertices per card, all at the same point. Each vertex has one RgbaFloat custom
        // value of four floats, of which only x (the radius) is set.
        var verts = new Vector3[n * 4];
        var vColor = new float[n * 4 * 4];
        var indexes = new int[n * 6];
        // The bounds of the cards, grown by the largest radius: the vertex shader extends each point into a
        // card, so the engine's culling must see the grown box.
        var box = new Aabb(points[0], Vector3.Zero);
        float slack = 0f;
        for (int i = 0; i < n; ++i)
        {
            // The point at each corner, the scaled radius in the first custom lane.
            for (int c = 0; c < 4; ++c)
            {
                verts[i * 4 + c] = points[i];
                vColor[(i * 4 + c) * 4] = radii[i];
            }
            // Two triangles per card, corners (0,1,2) and (0,2,3).
            indexes[i * 6] = i * 4;
            indexes[i * 6 + 1] = i * 4 + 1;
            indexes[i * 6 + 2] = i * 4 + 2;
            indexes[i * 6 + 3] = i * 4;
            indexes[i * 6 + 4] = i * 4 + 2;
            indexes[i * 6 + 5] = i * 4 + 3;
            box = box.Expand(points[i]);
            slack = Math.Max(slack, radii[i]);
        }
        var surface = new Godot.Collections.Array();
        surface.Resize((int)Mesh.ArrayType.Max);
        surface[(int)Mesh.ArrayType.Vertex] = verts;
        surface[(int)Mesh.ArrayType.Custom0] = vColor;
        surface[(int)Mesh.ArrayType.Index] = indexes;
        var card = new ArrayMesh();
        Engine_ArrayMeshes.AddSurface(card, Mesh.PrimitiveType.Triangles, surface, null, null,
            Mesh.ArrayFormat.FormatCustom0 | (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift));
        surface.Dispose();
        // The margin is three times the largest radius. For example, a radius of 10 grows every
        // side by 30.
        card.CustomAabb = box.Grow(slack * 3f);
        if (kind.Draw is null)
        {
            _cards ??= CardMaterial();
            // TopLevel so no parent's transform can displace the cards: each point is already a world position.
            kind.Draw = new MeshInstance3D { Name = "Billboards", MaterialOverride = _cards, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Layers = 0x200000, TopLevel = true, Visible = false };
            AddChild(kind.Draw);
            // The kind's own constant row, claimed once.
            kind.Row = Engine_ClassicConstants.AcquireRow();
            kind.Draw.SetInstanceShaderParameter(RowUniform, kind.Row);
            kind.Draw.SetInstanceShaderParameter(CullUniform, kind.Cull);
        }
        kind.Draw.Mesh = card;
        kind.Draw.GlobalTransform = Transform3D.Identity;

        void PlaceCard(Transform3D world)
        {
            // Only the first column's length is taken, so the card radius follows the placement's
            // X scale.
            var scale = world.Basis.Column0.Length();
            // Zero-scale and non-finite placements produce no card.
            if (scale < 1e-4f || !float.IsFinite(scale)) return;
            points.Add(world.Origin);
            radii.Add(scale * modelRadius);
        }
    }

    private ShaderMaterial CardMaterial()
    {
        var material = new ShaderMaterial { Shader = _shader };
        material.SetShaderParameter(VsS16Name, Engine_ClassicAtmosphere.ExtinctionTexture);
        material.SetShaderParameter(VsS17Name, Engine_ClassicAtmosphere.InScatteringTexture);
        material.SetShaderParameter(XrUseGuestPositionName, true);
        material.SetShaderParameter(XrSpecConstantsName, 2u);
        material.SetShaderParameter(XrAlphaThresholdName, AlphaThreshold);
        material.SetShaderParameter(PsDiffuseTextureSamplerName, _atlases[0].Mips.Texture);
        // The second view's atlas exists only once two views have been live; until then the first stands in.
        material.SetShaderParameter(PsDiffuseTextureSamplerSecondName, (_atlases[1] ?? _atlases[0]).Mips.Texture);
        return material;
    }

    private bool EnsureShader()
    {
        if (_shader is not null) return true;
        // Only one compile attempt per instance. After a failure, Pump hides the cards on every
        // later frame.
        if (_shaderTried) return false;
        _shaderTried = true;
        // The prelude declares the cull distance and its discard, and binds the camera parameters and the
        // diffuse sampler per view.
        string prelude = "instance uniform float xr_billboard_cull = 1.0e9;\n"
            + "#define XR_BEFORE_OUTPUT(c) if (distance(v_texcoord0.xyz, xr_const(xr_ps_constants, 19).xyz) >= xr_billboard_cull) { discard; }\n"
            + Engine_ClassicShaders.ViewParam("vs_g_CameraPos", false, Engine_ClassicRegisters.Vs.HostBillboardEye, "true") + "\n"
            + Engine_ClassicShaders.ViewParam("vs_g_CameraZVector", false, Engine_ClassicRegisters.Vs.HostBillboardForward, "true") + "\n"
            + Engine_ClassicShaders.ViewSampler("ps_g_DiffuseTextureSampler");
        _shader = Engine_ClassicShaders.Compose(VertexEntry, PixelEntry, "unshaded, depth_draw_opaque, cull_disabled, shadows_disabled, fog_disabled", 0, prelude);
        if (_shader is null || !_shader.Code.Contains("CUSTOM0.x"))
        {
            GD.Print("[classic] the tree billboard shaders predate the record's radius; billboards stay off until the shaders are compiled again");
            _shader = null;
            return false;
        }
        return true;
    }

    /// The atlas's own constant row for this frame: a copy of the frame with the capture's brightness and the
    /// atlas camera's eye.
    private void CaptureRow(Atlas atlas)
    {
        if (atlas.Row == 0)
        {
            atlas.Row = Engine_ClassicConstants.AcquireRow();
            if (atlas.Row == 0) return;
        }
        Engine_ClassicConstants.CopyFrame(true, FramePs);
        Engine_ClassicConstants.CopyFrame(false, FrameVs);
        // This is the reciprocal of the card rows' 0.25 * Brightness in CardRows. At Brightness 2
        // the capture gets 2 and the cards get 0.5.
        FramePs[Engine_ClassicRegisters.Ps.GlobalAmbientAndBrightness * 4 + 3] = 1f / (0.25f * Brightness);
        FrameVs[Engine_ClassicRegisters.Vs.GlobalAmbientAndBrightness * 4 + 3] = 1f / (0.25f * Brightness);
        var eye = ToGuest(atlas.Camera.GlobalPosition);
        SetVec(FramePs, Engine_ClassicRegisters.Ps.EyePosition, eye, 1);
        SetVec(FrameVs, Engine_ClassicRegisters.Vs.EyePosition, eye, 1);
        Engine_ClassicConstants.SetRowBlock(true, atlas.Row, 0, FramePs);
        Engine_ClassicConstants.SetRowBlock(false, atlas.Row, 0, FrameVs);
    }

    private void Place(Kind kind, int rows, int view)
    {
        var atlas = _atlases[view];
        var card = kind.Impostors[view];
        if (card is null)
        {
            var draw = new MeshInstance3D { Name = "Impostor", Mesh = kind.Mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            // Every surface with a classic material shades through a capture copy of it.
            for (int s = 0; s < kind.Mesh.GetSurfaceCount(); s++)
            {
                // Surfaces without a ShaderMaterial keep the mesh's own material.
                if (kind.Mesh.SurfaceGetMaterial(s) is not ShaderMaterial { } own) continue;
                var captured = CaptureMaterial(own);
                if (captured is not null) draw.SetSurfaceOverrideMaterial(s, captured);
            }
            // Parented under the atlas camera so it renders in that viewport's own world. TopLevel
            // stops the camera's transform from being composed with the global transform set
            // below.
            atlas.Camera.AddChild(draw);
            draw.TopLevel = true;
            card = kind.Impostors[view] = new Impostor { Node = draw };
        }
        var node = card.Node;
        node.Visible = true;
        // Instance parameters are written only when a value changes.
        if (card.Row != atlas.Row)
        {
            card.Row = atlas.Row;
            node.SetInstanceShaderParameter(RowUniform, atlas.Row);
        }
        if (kind.CaptureAmbient != card.Ambient) { card.Ambient = kind.CaptureAmbient; node.SetInstanceShaderParameter(TreeAmbient, kind.CaptureAmbient); }
        if (kind.CaptureStatedX != card.StatedX || kind.CaptureStatedY != card.StatedY)
        {
            card.StatedX = kind.CaptureStatedX;
            card.StatedY = kind.CaptureStatedY;
            node.SetInstanceShaderParameter(TreeStatedX, kind.CaptureStatedX);
            node.SetInstanceShaderParameter(TreeStatedY, kind.CaptureStatedY);
        }
        var atlasBasis = atlas.Camera.GlobalBasis;
        int column = kind.CellIndex % Columns, row = kind.CellIndex / Columns;
        // Cell centres in camera units. Column c lies at 2c - 7, and row r at rows - 1 - 2r. With
        // rows = 3, row 0 is at +2 and row 2 at -2.
        var eye = atlas.Camera.GlobalPosition - atlasBasis.Z * CaptureDepth
            + atlasBasis.X * (2 * column - (Columns - 1))
            + atlasBasis.Y * (rows - 1 - 2 * row);
        // The model turned to the atlas's facing, scaled to radius one and centred on its sphere in the cell.
        float radius = Math.Max(kind.Sphere.W, 1e-3f);
        var basis = Basis.LookingAt(atlas.Forward, Vector3.Up).Scaled(Vector3.One / radius);
        // Undoes SphereOf's swap: guest (x, y, z) maps back to Godot (x, z, -y).
        var center = new Vector3(kind.Sphere.X, kind.Sphere.Z, -kind.Sphere.Y);
        // Moves the model so its sphere centre lands exactly on the cell centre.
        node.GlobalTransform = new Transform3D(basis, eye - basis * center);
    }

    /// The ambient the kind's cell is captured under — the first live placement's, zero where it carries
    /// none. The cached value is returned while that placement and its header are unchanged.
    private static Vector4 CaptureAmbient(Kind kind)
    {
        foreach (var source in kind.Sources)
        {
            if (!GodotObject.IsInstanceValid(source) || !source.IsInsideTree()) continue;
            // Only the first live source is consulted. If it has no header, the result is zero
            // without looking at later sources.
            if (!Engine_ClassicTransfer.TreeAmbientOf(source, out var header)) return Vector4.Zero;
            if (ReferenceEquals(source, kind.AmbientFrom) && header == kind.AmbientHeld) return kind.CaptureAmbient;

            kind.AmbientFrom = source;
            kind.AmbientHeld = header;
            // A header marked per-instance takes its tint from the first instance colour.
            if (header.W > 1.5f)
            {
                // The placement needs colours and at least one instance. Otherwise the ambient is
                // zero.
                if (source is not MultiMeshInstance3D { Multimesh: { UseColors: true, InstanceCount: > 0 } colours })
                    return Vector4.Zero;
                var tint = Peldelix.Core.Engine_ServerSyncs.InstanceColor(colours, 0);
                return new Vector4(tint.R * header.X, tint.G * header.Y, tint.B * header.Z, 1f);
            }
            return header;
        }
        return Vector4.Zero;
    }

    private static (Vector4 x, Vector4 y) CaptureTreeLanes(Kind kind)
    {
        static Vector3 Guest(Vector3 g) => new(-g.X, g.Z, g.Y);
        if (!FirstPlacement(kind, out var placement)) return (Vector4.Zero, Vector4.Zero);
        var recordedX = Guest(placement.Basis * new Vector3(1, 0, 0));
        // The second lane is taken from Godot's -Z axis.
        var recordedY = Guest(placement.Basis * new Vector3(0, 0, -1));
        // Dividing by the squared length inverts the scale: an axis of length 2 becomes a vector
        // of length 0.5. The floor prevents division by zero.
        var x = recordedX / Math.Max(recordedX.LengthSquared(), 1e-12f);
        var y = recordedY / Math.Max(recordedY.LengthSquared(), 1e-12f);
        return (new Vector4(x.X, x.Y, x.Z, TreeSeed(Guest(placement.Origin))), new Vector4(y.X, y.Y, y.Z, 1));
    }

    private static bool FirstPlacement(Kind kind, out Transform3D placement)
    {
        foreach (var source in kind.Sources)
        {
            if (!GodotObject.IsInstanceValid(source) || !source.IsInsideTree()) continue;
            if (source is MultiMeshInstance3D { Multimesh: { } multiMesh })
            {
                var placements = Engine_PropShadow.StatedTransforms(multiMesh);
                if (placements is null || placements.Length <= 0) continue;
                placement = source.GlobalTransform * placements[0];
                return true;
            }
            placement = source.GlobalTransform;
            return true;
        }
        placement = Transform3D.Identity;
        return false;
    }

    /// A seed in [0, 10) hashed from the exact bits of a guest-space position.
    private static float TreeSeed(Vector3 position)
    {
        static uint Ror13(uint v) => (v >> 13) | (v << 19);
        // Relies on uint wraparound. Positive and negative zero hash differently, because their
        // bits differ.
        uint seed = Ror13((Ror13((Ror13(BitConverter.SingleToUInt32Bits(position.X) * 9377u + 9439u) +
            BitConverter.SingleToUInt32Bits(position.Y)) * 9377u + 9439u) + BitConverter.SingleToUInt32Bits(position.Z)) * 9377u + 9439u);
        // The modulo gives 0 to 655359, and 655359 / 65536 is about 9.99998.
        return (seed % 655360u) / 65536f;
    }

    /// The capture copy of a classic material, cached by the material's instance id: the screen shadow is
    /// bound to white and its boolean cleared. Null when the material is not a classic one.
    private ShaderMaterial CaptureMaterial(ShaderMaterial own)
    {
        if (!own.HasMeta(Engine_ClassicMaterial.ClassicMeta)) return null;
        var key = own.GetInstanceId();
        // A cached copy is reused only while it is still a valid object. Otherwise a fresh copy
        // replaces it.
        if (_captureMaterials.TryGetValue(key, out var cached) && GodotObject.IsInstanceValid(cached)) return cached;
        var copy = Engine_MaterialCopy.Shallow(own);
        copy.SetShaderParameter(ScreenShadow, Engine_ClassicScreenShadow.White);
        // Only materials that declare xr_booleans are touched. Bit 20 is cleared and every other
        // bit is kept.
        if (copy.GetShaderParameter(XrBooleansName).VariantType != Variant.Type.Nil)
        {
            var booleans = copy.GetShaderParameter(XrBooleansName).AsUInt32();
            copy.SetShaderParameter(XrBooleansName, booleans & ~(1u << 20));
        }
        _captureMaterials[key] = copy;
        return copy;
    }

    /// The frame copies the card rows are built on, one pair per view.
    private static readonly float[] FramePs = new float[1024];
    /// <summary>
    /// 1024 floats hold 256 four-float registers, so every register passed to Set must be below
    /// 256.
    /// </summary>
    private static readonly float[] FrameVs = new float[1024];
    private static readonly float[] SecondPs = new float[1024];
    private static readonly float[] SecondVs = new float[1024];

    private void FrameRows(Camera3D camera)
    {
        // When no view camera is registered, the first view falls back to the camera passed to
        // Pump.
        CardRows(0, Engine_ClassicViews.Camera(0) ?? camera, FramePs, FrameVs);
        if (Engine_ClassicViews.Count > 1 && Engine_ClassicViews.Camera(1) is { } second) CardRows(1, second, SecondPs, SecondVs);

        // The camera's guest position and its normalised horizontal facing.
        var guestEye = ToGuest(camera.GlobalPosition);
        var facing = ToGuestDirection(-camera.GlobalBasis.Z);
        var yaw = new Vector2(facing.X, facing.Y);
        _cards?.SetShaderParameter(VsCameraPosName, new Vector4(guestEye.X, guestEye.Y, guestEye.Z, 1));
        // A camera with no horizontal facing sends (0, 0).
        _cards?.SetShaderParameter(VsCameraZVectorName, new Vector4(yaw.LengthSquared() > 1e-8f ? yaw.Normalized().X : 0, yaw.LengthSquared() > 1e-8f ? yaw.Normalized().Y : 0, 0, 0));
    }

    private void CardRows(int view, Camera3D camera, float[] ps, float[] vs)
    {
        Engine_ClassicConstants.CopyFrameView(view, true, ps);
        Engine_ClassicConstants.CopyFrameView(view, false, vs);
        Set(vs, 114, 1.5f, 2f, 0, 0);
        ViewRows(camera, vs);
        Set(ps, 31, 0.25f * Brightness, 0, 0, 0);
    }

    private void KindRow(Kind kind, int rows)
    {
        // A kind with no claimed row gets no rows for either view.
        if (kind.Row == 0) return;
        KindRow(kind, rows, 0, FramePs, FrameVs);
        if (Engine_ClassicViews.Count > 1) KindRow(kind, rows, 1, SecondPs, SecondVs);
    }

    /// One view's row for a kind: the sphere centre at unit radius, the kind's atlas cell, and its far band.
    private void KindRow(Kind kind, int rows, int view, float[] ps, float[] vs)
    {
        SetVec(vs, 8, new Vector3(kind.Sphere.X / Math.Max(kind.Sphere.W, 1e-3f), kind.Sphere.Y / Math.Max(kind.Sphere.W, 1e-3f), kind.Sphere.Z / Math.Max(kind.Sphere.W, 1e-3f)), 1);
        // Cell offsets in atlas UV. For cell 10 with 2 rows, the column offset is 0.25 and the row
        // offset is 0.5.
        float column = kind.CellIndex % Columns / (float)Columns, row = (float)(kind.CellIndex / Columns) / rows;
        Set(vs, 113, 1f / Columns, column, row, 1f / rows);
        // Far-band start and the reciprocal of its width. F = 400 gives 300 and 1/50. The floor
        // keeps a zero F finite.
        Set(ps, 29, 0.75f * kind.F, 1f / Math.Max(0.125f * kind.F, 1e-3f), 0, 0);
        Engine_ClassicConstants.SetRowBlockView(view, true, kind.Row, 0, ps);
        Engine_ClassicConstants.SetRowBlockView(view, false, kind.Row, 0, vs);
    }

    /// The camera's view rows in guest space, and the clip planes of that view.
    private static void ViewRows(Camera3D camera, float[] vs)
    {
        var view = ViewConvention * new Projection(camera.GlobalTransform.AffineInverse()) * Engine_ClassicShaders.GuestToGodot;
        var clip = Engine_ClassicShaders.GuestToClip(camera) * view.Inverse();
        // Component d of each column forms row d, so registers 115 to 117 hold the first three
        // rows of the view.
        for (int d = 0; d < 3; ++d) Set(vs, 115 + d, view.X[d], view.Y[d], view.Z[d], view.W[d]);
        for (int i = 0; i < 4; ++i) Set(vs, 72 + i, clip.X[i], clip.Y[i], clip.Z[i], clip.W[i]);
    }

    private static void Set(float[] into, int register, float x, float y, float z, float w)
    {
        int at = register * 4;
        into[at] = x;
        into[at + 1] = y;
        into[at + 2] = z;
        into[at + 3] = w;
    }

    private static void SetVec(float[] into, int register, Vector3 v, float w) => Set(into, register, v.X, v.Y, v.Z, w);
    /// <summary>
    /// Position swap: Godot (x, y, z) becomes guest (-x, z, y).
    /// </summary>
    private static Vector3 ToGuest(Vector3 godot) => new(-godot.X, godot.Z, godot.Y);
    /// Direction form of the axis swap.
    private static Vector3 ToGuestDirection(Vector3 godot) => new(-godot.X, godot.Z, godot.Y);
}
