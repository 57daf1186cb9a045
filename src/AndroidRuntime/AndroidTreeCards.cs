using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Peldelix.Core;
using Peldelix.Fx;
using Peldelix.Game;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;
using Godot;
using Environment = Godot.Environment;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Distant tree models replaced by cards on Android.
///
/// <para>
/// Each registered tree model is captured once into an atlas cell by an
/// off-screen orthographic camera.  One <see cref="MultiMeshInstance3D"/>
/// then carries a camera-facing card per tree record, so the distant cost
/// is one draw for all tree records rather than one per tree kind.
/// </para>
///
/// <para>
/// Captures are redone when the view turns far enough, when the sun or
/// ambient light changes, and after leaving split screen.  During split
/// screen the tree models keep their full reach and no cards are shown.
/// </para>
/// </summary>
public partial class AndroidTreeCards : Node
{
    // ---- config -------------------------------------------------------

    public const string Key = "tree_billboards";
    public const string TurnKey = "tree_billboard_turn_degrees";
    public const float TurnDefault = 0.0f;
    public const string PerFrameKey = "tree_billboard_kinds_per_frame";
    public const int PerFrameDefault = 4;
    public const string StartKey = "tree_billboard_start_scale";

    public const string DumpKey = "tree_billboards_dump_atlas";

    // Debug switches:
    //   hide_cards          the cards are never shown.
    //   opaque_cut          the card shader is built with the opaque-cut define.
    //   draw_last           the cards get a large sorting offset.
    //   first_capture_only  no recapture after the first full capture.
    public const string HideCardsKey = "tree_billboards_debug_hide_cards";
    public const string OpaqueCutKey = "tree_billboards_debug_opaque_cut";
    public const string DrawLastKey = "tree_billboards_debug_draw_last";
    public const string FirstCaptureOnlyKey = "tree_billboards_debug_first_capture_only";

    /// <summary>The shader define for the opaque-cut switch.</summary>
    public const string OpaqueCutDefine = "TREE_CARDS_OPAQUE_CUT";

    // Sorting offset given to the cards when draw_last is on.
    public const float DrawLastOffset = -100000.0f;
    public const string ShaderPath = "res://src/android/tree_cards.gdshader";
    /// <summary>
    /// The number of frames after the last new kind before it is captured.
    /// </summary>
    public const int SettleFrames = 30;
    /// <summary>
    /// The number of frames after a pass ends before light is checked again.
    /// </summary>
    public const int MinCaptureFrames = 30;
    /// <summary>
    /// The number of frames after a pass ends before a turn can start another pass.
    /// </summary>
    public const int TurnGapFrames = 10;
    /// <summary>
    /// 900 frames is 15 seconds at 60 frames a second.
    /// </summary>
    const int LoadWaitFrames = 900;
    /// <summary>
    /// The number of frames an atlas job may take before captures are given up on this node.
    /// </summary>
    const int JobTimeoutFrames = 300;
    const int LightCheckFrames = 15;
    /// <summary>
    /// This is the orthographic height of one atlas cell in metres, and each model is scaled so its
    /// bounding sphere fits one cell.
    /// </summary>
    const float CellMetres = 0.5f;
    /// <summary>
    /// Near is 0.05 and Far is 2.5, so a model scaled to a 0.25 m radius at this depth spans depth
    /// 0.75 to 1.25 and is never clipped.
    /// </summary>
    const float CaptureDepth = 1.0f;
    /// <summary>floats per instance in the multimesh buffer.</summary>
    const int Stride = 16;

    readonly record struct Choice(
        bool On, bool Dump, float Turn, int PerFrame, float StartScale, DebugSwitches Debug);

    public readonly record struct DebugSwitches(
        bool HideCards, bool OpaqueCut, bool DrawLast, bool FirstCaptureOnly)
    {
        public bool Any => HideCards || OpaqueCut || DrawLast || FirstCaptureOnly;
    }

    /// <summary>
    /// The configuration is read once per process. Off Android, or on any failure reading it, the
    /// default leaves On false, so Register and Tick return at once.
    /// </summary>
    static readonly Lazy<Choice> Chosen = new(() =>
    {
        try
        {
            return Engine_Platform.IsAndroid
                ? Read(Engine_PeldelixConfig.Read(out _))
                : default;
        }
        catch (Exception) { return default; }
    });

    /// <summary>The chosen configuration, read from the given values.</summary>
    static Choice Read(IReadOnlyDictionary<string, string> values) => new(
        On: Engine_PeldelixConfig.Bool(values, Key, false),
        Dump: Engine_PeldelixConfig.Bool(values, DumpKey, false),
        Turn: AndroidTreeCardMaths.TurnLimit(Engine_PeldelixConfig.Float(values, TurnKey, TurnDefault)),
        PerFrame: AndroidTreeCardMaths.KindsPerFrame(Engine_PeldelixConfig.Int(values, PerFrameKey, PerFrameDefault)),
        StartScale: AndroidTreeCardMaths.StartScale(Engine_PeldelixConfig.Float(values, StartKey, 1.0f)),
        Debug: Debug(values));

    /// <summary>The debug switches, read the same way.</summary>
    public static DebugSwitches Debug(IReadOnlyDictionary<string, string> values) => new(
        HideCards: Engine_PeldelixConfig.Bool(values, HideCardsKey, false),
        OpaqueCut: Engine_PeldelixConfig.Bool(values, OpaqueCutKey, false),
        DrawLast: Engine_PeldelixConfig.Bool(values, DrawLastKey, false),
        FirstCaptureOnly: Engine_PeldelixConfig.Bool(values, FirstCaptureOnlyKey, false));

    /// <summary>Turn limit, kinds per frame and start scale for the given values.</summary>
    public static (float, int, float) Levers(IReadOnlyDictionary<string, string> values)
    {
        var choice = Read(values);
        return (choice.Turn, choice.PerFrame, choice.StartScale);
    }

    public static bool On => Chosen.Value.On;

    public static float StartScaleChosen => Chosen.Value.StartScale;

    /// <summary>
    /// Keys are case-insensitive, so model paths that differ only in letter case share one kind.
    /// </summary>
    static readonly Dictionary<string, Kind> Kinds =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is registration order, and a kind's index here is its atlas cell. Kinds are only
    /// removed all at once, by Forget.
    /// </summary>
    static readonly List<Kind> Order = [];
    // Off-screen and out of the way.  The camera does not look at it.
    static readonly Vector3 Stage = new(0.0f, 5000.0f, 0.0f);

    sealed class Kind
    {
        public required string Model;
        public required Mesh Mesh;
        public Vector4 Sphere;
        public float Start;
        public int Cell;
        public readonly List<Source> Sources = [];
        public readonly HashSet<ulong> SourceIds = [];
        public bool Dirty = true;
        public List<Card> Records = [];
        public int Signature;
        // The copy of the model placed in the capture viewport for this kind.
        public GeometryInstance3D Capture;
        public bool Pictured;
        public bool Failed;
    }

    readonly record struct Source(
        GeometryInstance3D Node, ulong Id, float F, float StatedCull, float Start);
    readonly record struct Card(Vector4 Sphere, float Start, float StatedCull);

    sealed class Pass
    {
        public required string Why;
        public required List<Kind> Kinds;
        public bool Full;
        public int Next;
        public int Frames;
        public int Placed;
        public double MainMs;
    }

    static AndroidTreeCards _instance;

    int _cursor;
    int _count;
    bool _flagsChanged;
    // Spare record list, swapped with a kind's own list when it changes.
    List<Card> _scratch = [];
    // NaN so that the first Step always uploads.
    float _uploadedReach = float.NaN;

    /// <summary>
    /// These are static, so they outlive a freed card node that Tick later recreates.
    /// </summary>
    static ulong _kindAddedFrame;
    static ulong _areaFirstFrame;
    static bool _split;

    // ---- registration (called by Engine_PropStreamer) -----------------

    /// <summary>
    /// Notes a newly committed node.  Cheap and safe anywhere; nothing is
    /// rendered or read back until the node is on screen and settled.
    /// </summary>
    public static void Register(GeometryInstance3D node, Mesh mesh)
    {
        if (!On) return;
        if (!node.HasMeta("classic_billboard")) return;
        if (!node.HasMeta("model_path")) return;

        float[] classic;
        // classic_billboard needs at least two floats with a positive first. The first is F and
        // the second is the stated cull distance.
        if (node.GetMeta("classic_billboard").AsFloat32Array() is not { Length: >= 2 } given
            || given[0] <= 0.0f) return;
        classic = given;

        string path = node.GetMeta("model_path").AsString();
        float f = classic[0], statedCull = classic[1];
        float start = AndroidTreeCardMaths.Start(f, statedCull, Chosen.Value.StartScale);

        // Kinds are keyed by model path. The first registration fixes the kind's mesh and sphere,
        // and its cell is its index in Order.
        if (!Kinds.TryGetValue(path, out Kind kind))
        {
            kind = new Kind
            {
                Model = path,
                Mesh = mesh,
                Sphere = SphereOf(mesh),
                Cell = Order.Count,
                Start = start
            };
            Kinds[path] = kind;
            Order.Add(kind);
            _kindAddedFrame = Engine.GetProcessFrames();
            // The FirstCaptureWaiting window counts from the first kind registered after Order was
            // last empty.
            if (Order.Count == 1) _areaFirstFrame = _kindAddedFrame;
        }

        // The node is restamped before the duplicate check, so a node registered twice still gets
        // the current mode's stamps.
        Restamp(node, mesh, f, statedCull);
        ulong id = node.GetInstanceId();
        // A node that is already known adds no second source and leaves Dirty as it is.
        if (!kind.SourceIds.Add(id)) return;

        kind.Sources.Add(new Source(node, id, f, statedCull, start));
        // A kind's Start is the smallest over all its sources.
        kind.Start = MathF.Min(kind.Start, start);
        kind.Dirty = true;
        // A new source clears Failed, so the kind gets another capture attempt.
        kind.Failed = false;
    }

    /// <summary>
    /// Rewrites a node's fade band and range stamps for the current mode
    /// and reapplies its visibility range when they changed.
    /// </summary>
    static void Restamp(GeometryInstance3D node, Mesh mesh, float f, float statedCull)
    {
        if (!node.HasMeta("tree_fade_band") || !node.HasMeta("stated_range")
            || node.GetMeta("tree_fade_band").AsFloat32Array() is not { Length: >= 6 } band
            || node.GetMeta("stated_range").AsFloat32Array() is not { Length: >= 3 } range) return;

        var (b, r) = AndroidTreeCardMaths.Restamped(
            band, range, f, statedCull, Chosen.Value.StartScale, !_split);
        if (ReferenceEquals(b, band)) return; // nothing to do

        node.SetMeta("tree_fade_band", b);
        node.SetMeta("stated_range", r);
        Engine_PropStreamer.ApplyVisibilityRange(node, mesh, 1.0f);
    }

    static Mesh MeshOf(GeometryInstance3D node) => node switch
    {
        MultiMeshInstance3D { Multimesh: { Mesh: { } multi } } => multi,
        MeshInstance3D { Mesh: { } single } => single,
        _ => null
    };

    /// <summary>
    /// A mesh's bounding sphere in renderer space: the model-pipeline sphere
    /// if the extractor stamped one, else the AABB's circumscribing sphere.
    /// </summary>
    static Vector4 SphereOf(Mesh mesh)
    {
        // The stamped sphere is used only when it has exactly four floats and a positive radius.
        if (mesh.HasMeta("mdl_bound_sphere")
            && mesh.GetMeta("mdl_bound_sphere").AsFloat32Array() is { Length: 4 } s
            && s[3] > 0.0f)
            return new Vector4(s[0], s[1], s[2], s[3]);
        var aabb = mesh.GetAabb();
        var c = aabb.GetCenter();
        // In the fallback, the AABB centre is converted to renderer space and the radius is half
        // the diagonal. A 2 by 4 by 4 box has a diagonal of 6 and a radius of 3.
        return new Vector4(c.X, -c.Z, c.Y, aabb.Size.Length() * 0.5f);
    }

    // ---- wiring (called by Engine_Exp) --------------------------------

    /// <summary>
    /// Per-frame entry point: follows split-screen changes, creates the
    /// card node when first needed and steps it with the viewport's camera.
    /// </summary>
    public static void Tick(Node owner)
    {
        if (!On) return;

        bool split = GameSplitView.Active;
        // Split changes are followed even before the card node exists, so registered models are
        // restamped regardless.
        if (split != _split) SplitChanged(split);

        if (_instance is null || !GodotObject.IsInstanceValid(_instance))
        {
            // The node is created only once a kind is registered, and created again if the
            // previous one was freed.
            if (Order.Count == 0) return;
            _instance = new AndroidTreeCards { Name = nameof(AndroidTreeCards) };
            owner.AddChild(_instance);
        }
        if (!_instance.IsInsideTree()) return;
        // Without a 3D camera there is no step that frame.
        if (owner.GetViewport()?.GetCamera3D() is { } camera) _instance.Step(camera);
    }

    long _jobId;
    long _submitted;
    ulong _submittedFrame;
    readonly List<Kind> _batch = [];

    DirectionalLight3D _sun;
    ulong _sunSearchFrame;
    float _capturedYaw;
    Vector3 _capturedSun;
    Vector3 _capturedSunColour;
    Vector3 _capturedAmbient;
    double _capturedSeconds;
    ulong _passEndFrame;
    bool _lightStale;
    Pass _pass;
    bool _firstDone;
    bool _warnedNoAtlas;
    Vector3? _areaHeading;
    readonly List<GeometryInstance3D> _shown = [];
    // One atlas dump per area.
    bool _dumped;

    /// <summary>
    /// This is null unless the card node is in the tree with a built material.
    /// </summary>
    public static MultiMeshInstance3D WarmCards =>
        On && _instance is { } cards
        && GodotObject.IsInstanceValid(cards) && cards.IsInsideTree()
        && cards._material != null ? cards._warm : null;

    /// <summary>
    /// True while the very first capture is still pending, for at most
    /// <see cref="LoadWaitFrames"/> frames after the area's first tree model
    /// registered, and never once the atlas has failed to arrive.
    /// </summary>
    public static bool FirstCaptureWaiting => On && !_split && _instance is { } i
        && GodotObject.IsInstanceValid(i) && i._material != null && Order.Count > 0
        && i._count > 0 && !i._firstDone && !i._warnedNoAtlas
        && Engine.GetProcessFrames() - _areaFirstFrame < LoadWaitFrames;

    /// <summary>
    /// Restamps every tree model for the new mode, drops any capture in
    /// progress and, when back to one view, asks for a fresh capture.
    /// The cards are not shown while split screen holds.
    /// </summary>
    static void SplitChanged(bool split)
    {
        _split = split;

        foreach (var kind in Order)
            foreach (var source in kind.Sources)
                if (GodotObject.IsInstanceValid(source.Node) && MeshOf(source.Node) is { } mesh)
                    Restamp(source.Node, mesh, source.F, source.StatedCull);

        if (_instance is { } i && GodotObject.IsInstanceValid(i))
        {
            // A batch in flight is dropped without marking its kinds pictured.
            i.AbortPass();
            // Leaving split screen asks for a full recapture, and entering it clears the request.
            i._lightStale = !split;
        }

        GD.Print(split
            ? "[tree-cards] split screen: tree models to their full reach, no cards"
            : "[tree-cards] one view again: cards from where they take over");
    }

    public static void Forget()
    {
        // Capture models are freed before the registry empties, since ReleaseRegion walks Order.
        if (_instance is { } i && GodotObject.IsInstanceValid(i)) i.ReleaseRegion();
        Kinds.Clear();
        Order.Clear();
    }

    string RegionLine()
    {
        if (Order.Count == 0) return "region: no tree models";
        var spans = new List<(float start, float culled)>(_count);
        foreach (var kind in Order)
            foreach (var c in kind.Records)
                spans.Add((c.Start, c.StatedCull));
        var spread = AndroidTreeCardMaths.RegionSpread(spans,
            Engine_TreeReach.TreeFarReach);
        return spread.Describe(Order.Count, Chosen.Value.StartScale)
               + $", {(Chosen.Value.PerFrame <= 0 ? "all models in one frame" : $"{Chosen.Value.PerFrame} models a frame")}, "
               + $"turn {(Chosen.Value.Turn > 0.0f ? $"{Chosen.Value.Turn:0} deg" : "off")}";
    }

    // ---- per-frame driver ---------------------------------------------

    Godot.SubViewport _viewport;
    Camera3D _camera;
    DirectionalLight3D _light;
    AndroidTreeCardAtlas _atlas;
    MultiMesh _multi;
    MultiMeshInstance3D _cards;
    MultiMeshInstance3D _warm;
    ShaderMaterial _material;
    // StringName caches, so shader parameters are not set by plain strings
    // every call.
    static Godot.StringName _atlasName;
    static Godot.StringName _cellsName;
    static Godot.StringName _lightmapColourName;
    static Godot.StringName _ambientScaleName;
    static Godot.StringName _bakedAoName;
    static Godot.StringName _probeRName;
    static Godot.StringName _probeGName;
    static Godot.StringName _probeBName;

    public override void _Ready()
    {
        _atlas = new AndroidTreeCardAtlas();
        _atlas.Resized = rows =>
        {
            // The atlas may call back after this node has been freed.
            if (!GodotObject.IsInstanceValid(this)) return;
            _material?.SetShaderParameter(_cellsName ??= "atlas_cells",
                new Vector2(AndroidTreeCardAtlas.Columns, rows));
        };
        // With its own world, capture models never appear in the main scene and the main scene
        // never appears in the capture. The clear and the transparent background leave unused
        // cells empty.
        _viewport = new Godot.SubViewport
        {
            Name = "TreeCardCapture",
            OwnWorld3D = true,
            TransparentBg = true,
            UseHdr2D = true,
            Msaa3D = Godot.Viewport.Msaa.Disabled,
            ScreenSpaceAA = Godot.Viewport.ScreenSpaceAAEnum.Disabled,
            UseTaa = false,
            UseDebanding = false,
            UseOcclusionCulling = false,
            PositionalShadowAtlasSize = 0,
            GuiDisableInput = true,
            RenderTargetUpdateMode = Godot.SubViewport.UpdateMode.Disabled,
            RenderTargetClearMode = Godot.SubViewport.ClearMode.Always,
            Size = new Vector2I(AndroidTreeCardAtlas.CellSize, AndroidTreeCardAtlas.CellSize),
            MeshLodThreshold = 0.0f
        };
        // The atlas is a compositor effect on this camera, so it sees each capture render.
        _camera = new Camera3D
        {
            Name = "TreeCardCamera",
            Projection = Camera3D.ProjectionType.Orthogonal,
            KeepAspect = Camera3D.KeepAspectEnum.Height,
            Near = 0.05f,
            Far = 2.5f,
            Size = CellMetres,
            Current = true,
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.0f, 0.0f, 0.0f, 0.0f),
                TonemapMode = Godot.Environment.ToneMapper.Linear,
                AmbientLightSource = Godot.Environment.AmbientSource.Disabled
            },
            Compositor = new Compositor
            {
                CompositorEffects = new Godot.Collections.Array<CompositorEffect> { _atlas }
            },
            Transform = new Transform3D(Basis.Identity, Stage)
        };
        // The capture sun stays hidden until CopyLight finds a visible sun to copy.
        _light = new DirectionalLight3D
        {
            Name = "TreeCardSun",
            ShadowEnabled = false,
            Visible = false
        };
        _viewport.AddChild(_camera);
        _viewport.AddChild(_light);
        AddChild(_viewport);

        // ---- presentation --------------------------------------------
        var quad = new QuadMesh { Size = new Vector2(2.0f, 2.0f) };
        // Custom data carries each card's cell, start, end and pictured flag, and there are no
        // per-instance colours.
        _multi = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = false,
            UseCustomData = true,
            Mesh = quad
        };
        _material = CardMaterial();

        // TopLevel places the cards in world coordinates whatever this node's transform is.
        _cards = new MultiMeshInstance3D
        {
            Name = "TreeCards",
            Multimesh = _multi,
            MaterialOverride = _material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            TopLevel = true,
            Visible = false
        };
        if (Chosen.Value.Debug.DrawLast)
            _cards.SortingOffset = DrawLastOffset;
        AddChild(_cards);
        var diagnosis = Chosen.Value.Debug;
        if (diagnosis.Any)
            GD.Print($"[tree-cards] debug: hide cards {diagnosis.HideCards}, opaque cut {diagnosis.OpaqueCut}, "
                + $"draw last {diagnosis.DrawLast}, first capture only {diagnosis.FirstCaptureOnly}");

        // A single card at the origin with empty custom data, sharing the
        // card material.
        var warmContent = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = false,
            UseCustomData = true,
            Mesh = quad,
            InstanceCount = 1
        };
        // Zero custom data means cell 0, start 0, end 0 and not pictured.
        warmContent.SetInstanceTransform(0, Transform3D.Identity);
        warmContent.SetInstanceCustomData(0, new Color(0.0f, 0.0f, 0.0f, 0.0f));
        _warm = new MultiMeshInstance3D
        {
            Name = "TreeCardWarm",
            Multimesh = warmContent,
            MaterialOverride = _material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            TopLevel = true,
            Visible = false
        };
        AddChild(_warm);
    }

    public override void _ExitTree()
    {
        // Only the current instance clears the static, so an older node leaving does not drop a
        // newer one.
        if (ReferenceEquals(_instance, this)) _instance = null;
    }

    // The card material, built from a private copy of the card shader with
    // the chosen defines composed in.
    ShaderMaterial CardMaterial()
    {
        var shader = GD.Load<Shader>(ShaderPath);
        if (shader is null)
        {
            // With no shader the material is null, so Step does nothing, WarmCards is null and
            // FirstCaptureWaiting stays false.
            GD.PushError($"[tree-cards] {ShaderPath} did not load; no cards are drawn");
            return null;
        }
        var code = shader.Code;
        var fog = AndroidLeanShading.FogOn;
        foreach (var define in CardDefines(fog, Chosen.Value.Debug.OpaqueCut))
            code = Engine_FxDepthReads.Compose(code, define);

        // A new Shader holds the composed code, leaving the loaded resource unchanged.
        var material = new ShaderMaterial { Shader = new Shader { Code = code } };
        if (AndroidOpaqueOrder.CutoutPriority is { } priority)
            material.RenderPriority = priority;
        material.SetShaderParameter(_atlasName ??= "tree_atlas", _atlas.Texture);
        // The atlas starts at one row, and Resized updates the row count.
        material.SetShaderParameter(_cellsName ??= "atlas_cells",
            new Vector2(AndroidTreeCardAtlas.Columns, 1));
        return material;
    }

    /// <summary>Shader defines for the card's far-fog path.</summary>
    public static string[] FogDefines(AndroidLeanShading.FogPath fog) => fog switch
    {
        AndroidLeanShading.FogPath.Lean => ["FABLE_LITE", "FABLE_LITE_FOG_LEAN"],
        AndroidLeanShading.FogPath.Table => ["FABLE_LITE", "FABLE_LITE_FOG_LEAN", "FABLE_LITE_FOG_TABLE"],
        _ => ["FABLE_LITE"]
    };

    /// <summary>
    /// The fog path's defines, with the opaque-cut define appended when that
    /// switch is on.
    /// </summary>
    public static string[] CardDefines(AndroidLeanShading.FogPath fog, bool opaqueCut) =>
        opaqueCut
            ? [..FogDefines(fog), OpaqueCutDefine]
            : FogDefines(fog);

    /// <summary>
    /// The index of the first instance in a batch that is standing (has a
    /// non-zero scale), or 0 if there is none.
    /// </summary>
    static int FirstStanding(MultiMesh batch)
    {
        // Scale is judged by the basis's first column, and a length above 1e-4 counts as standing.
        if (Engine_PropShadow.StatedTransforms(batch) is { } parts)
            for (int i = 0; i < parts.Length; i++)
                if (parts[i].Basis.Column0.LengthSquared() > 1e-8f) return i;
        return 0;
    }

    /// <summary>Copies the static and realtime lighting parameters Mat_Pro_St_Lite reads.</summary>
    static void CopyInstanceLighting(GeometryInstance3D source, GeometryInstance3D model)
    {
        Engine_LevelBakedLighting.ReadInstanceLighting(source, true, out bool anchor, out Vector4 r, out Vector4 g,
            out Vector4 b, out Vector4 scaleColour, out float scale);
        model.SetInstanceShaderParameter(_lightmapColourName ??= "lightmap_colour",
            scaleColour);
        model.SetInstanceShaderParameter(_ambientScaleName ??= "fable_ambient_scale",
            scale);
        // Probe colours are copied only for anchored instances, and baked AO only when it is
        // stored as a float.
        if (anchor)
        {
            model.SetInstanceShaderParameter(_probeRName ??= "probe_r", r);
            model.SetInstanceShaderParameter(_probeGName ??= "probe_g", g);
            model.SetInstanceShaderParameter(_probeBName ??= "probe_b", b);
        }
        var aoName = Engine_LevelBakedLighting.InstanceBakedAoMetaName;
        if (source.HasMeta(aoName) && source.GetMeta(aoName) is { VariantType: Variant.Type.Float } ao)
            model.SetInstanceShaderParameter(_bakedAoName ??= "instance_baked_ao",
                (float)ao.AsDouble());
    }

    void Step(Camera3D camera)
    {
        // Without a card material nothing is read, captured or shown.
        if (_material == null) return;
        ulong frame = Engine.GetProcessFrames();

        // A changed record set or a changed tree-far reach both need a new upload, because each
        // card's end is worked out from that reach.
        if (ReadOne() || !_uploadedReach.Equals(Engine_TreeReach.TreeFarReach))
            _flagsChanged = true;

        // No capture runs in split screen, but the records and the upload below are still kept
        // current.
        if (!_split)
        {
            if (_pass != null) Advance(camera, frame);
            else StartIfDue(camera, frame);
        }

        // Upload runs after the capture step so that a batch finished this frame shows as pictured
        // in this frame's data.
        if (_flagsChanged)
        {
            _flagsChanged = false;
            Upload();
        }

        // Hidden in split screen, where the tree models keep their full reach.
        bool show = !_split && _firstDone && _count > 0 && !Chosen.Value.Debug.HideCards;
        if (_cards.Visible != show) _cards.Visible = show;
    }

    void StartIfDue(Camera3D camera, ulong frame)
    {
        // This flag is set only by the atlas timeout and never cleared, so once it trips no
        // capture starts again on this node.
        if (_warnedNoAtlas) return;

        // New kinds first: they are the ones nobody can see yet.
        if (frame - _kindAddedFrame >= SettleFrames && _count > 0)
        {
            // The pass waits SettleFrames after the last new kind, so a burst of registrations
            // lands in one pass, and it needs at least one card record. Failed kinds stay out
            // until a new source clears Failed.
            List<Kind> todo = null;
            foreach (var kind in Order)
                if (!kind.Pictured && !kind.Failed) (todo ??= []).Add(kind);
            // [..Order] is a copy, so kinds registered during the pass are not added to it.
            if (todo != null)
            {
                // The first capture is a full pass over every kind; later
                // ones cover only the new kinds.
                Begin(camera, "models", _firstDone ? todo : [..Order], full: !_firstDone);
                return;
            }
        }

        // FirstCaptureOnly stops recaptures only; new kinds above are still captured.
        if (!_firstDone || Chosen.Value.Debug.FirstCaptureOnly) return;

        // Back to one view: recapture before anything else.
        if (_lightStale)
        {
            // _lightStale is set when split screen ends.
            Begin(camera, "one view again", [..Order], full: true);
            return;
        }

        float yaw = AndroidTreeCardMaths.YawDegrees(Heading(camera));
        // A turn recapture also waits TurnGapFrames after the previous pass ends.
        if (AndroidTreeCardMaths.Turned(_capturedYaw, yaw, Chosen.Value.Turn)
            && frame - _passEndFrame >= TurnGapFrames)
        {
            Begin(camera, $"turn {AndroidTreeCardMaths.YawBetween(_capturedYaw, yaw):0} deg",
                [..Order], full: true);
            return;
        }

        // Light changes slowly; checking every few frames is enough.
        if (frame - _passEndFrame < MinCaptureFrames || frame % LightCheckFrames != 0) return;
        // Light is compared with the values saved by the last full pass, together with the seconds
        // since then.
        var (sun, sunColour) = SunNow();
        double seconds = Now();
        string why = AndroidTreeCardMaths.LightReason(_capturedSun, sun,
            _capturedSunColour, sunColour, _capturedAmbient, AmbientNow(camera),
            seconds - _capturedSeconds);
        if (why != null)
            Begin(camera, "light: " + why, [..Order], full: true);
    }

    /// <summary>Monotonic seconds.</summary>
    static double Now() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    void Begin(Camera3D camera, string why, List<Kind> kinds, bool full)
    {
        // Only a full pass resets the heading, light and time baseline. A pass for new kinds keeps
        // the baseline of the last full pass.
        _pass = new Pass { Why = why, Kinds = kinds, Full = full };
        if (full)
        {
            var (sun, sunColour) = SunNow();
            _capturedYaw = AndroidTreeCardMaths.YawDegrees(Heading(camera));
            _capturedSun = sun;
            _capturedSunColour = sunColour;
            _capturedAmbient = AmbientNow(camera);
            _capturedSeconds = Now();
            _lightStale = false;
        }
        // The first batch is sent in the same frame the pass begins.
        Submit(camera, Engine.GetProcessFrames());
    }

    void Advance(Camera3D camera, ulong frame)
    {
        var pass = _pass;

        // _submitted is zero when nothing is in flight, including after a batch in which no kind
        // could be placed.
        if (_submitted != 0)
        {
            // Job ids rise by one with each submit, so Done below _submitted means this batch's
            // cells are not in the atlas yet.
            if (_atlas.Done < _submitted)
            {
                // Hold a complete pair; never show the half-built texture.
                if (frame > _submittedFrame + JobTimeoutFrames)
                {
                    // After JobTimeoutFrames without the atlas, cards are given up for this node
                    // and the pass is dropped.
                    _warnedNoAtlas = true;
                    GD.PushWarning("[tree-cards] the capture's atlas did not arrive "
                        + "(was the capture's colour RGBA16F?); no cards are drawn");
                    AbortPass();
                }
                return;
            }
            // Pictured is set only once the atlas holds the batch, so the uploaded flag never runs
            // ahead of the capture.
            foreach (var kind in _batch)
            {
                if (!kind.Pictured)
                {
                    kind.Pictured = true;
                    _flagsChanged = true;
                }
            }
            _batch.Clear();
            _submitted = 0;
        }

        // The next batch is sent in the same frame the last one finished.
        if (pass.Next < pass.Kinds.Count)
        {
            Submit(camera, frame);
            return;
        }

        _pass = null;
        _passEndFrame = frame;

        int columns = Order.Count, rows = AndroidTreeCardMaths.Rows(columns, AndroidTreeCardAtlas.Columns);
        GD.Print($"[tree-cards] capture ({pass.Why}): {pass.Placed} of {pass.Kinds.Count} "
            + $"tree models in {pass.Frames} frame(s), "
            + $"atlas {AndroidTreeCardAtlas.Columns * AndroidTreeCardAtlas.CellSize}x{rows * AndroidTreeCardAtlas.CellSize} "
            + $"({AndroidTreeCardMaths.AtlasBytes(columns, AndroidTreeCardAtlas.CellSize) / 1048576.0:0.0} MB with mips), "
            + $"{pass.MainMs:0.00} ms on the main thread");
        // Only a full pass ends the first capture, and the first pass of an area is always full.
        if (!_firstDone && pass.Full)
        {
            _firstDone = true;
            GD.Print("[tree-cards] " + RegionLine());
            // The atlas is dumped at most once per area, because ReleaseRegion clears _dumped.
            if (!_dumped && Chosen.Value.Dump)
            {
                _dumped = true;
                _atlas.Dump(Save);
            }
        }
    }

    void Submit(Camera3D camera, ulong frame)
    {
        long start = Stopwatch.GetTimestamp();
        var pass = _pass;

        // A PerFrame of 0 puts every kind into one grid.
        int batch = Chosen.Value.PerFrame;
        var (columns, rows) = batch > 0
            ? AndroidTreeCardMaths.BatchGrid(batch, batch)
            // 0 = all kinds at once.
            : AndroidTreeCardMaths.BatchGrid(0, Order.Count);
        int cells = columns * rows;
        var pixels = new Vector2I(columns * AndroidTreeCardAtlas.CellSize,
                                  rows * AndroidTreeCardAtlas.CellSize);
        // The viewport is resized only when the grid changes, keeping CellSize pixels per cell.
        if (_viewport.Size != pixels) _viewport.Size = pixels;

        var (forward, heading) = AndroidTreeCardMaths.CaptureHeading(
            Chosen.Value.Turn, _areaHeading, Heading(camera));
        _areaHeading = heading;

        var basis = Basis.LookingAt(forward, Vector3.Up);
        _camera.Transform = new Transform3D(basis, Stage);
        // KeepAspect is Height, so this height covers all rows and the width follows the
        // viewport's column-to-row ratio. A 3 by 2 grid is 1.0 m tall and 1.5 m wide.
        _camera.Size = rows * CellMetres;
        // Capture models from the previous batch are hidden, so each render holds only this batch.
        foreach (var shown in _shown)
            if (GodotObject.IsInstanceValid(shown)) shown.Visible = false;
        _shown.Clear();

        _batch.Clear();
        var cellOf = new List<int>(cells);
        while (pass.Next < pass.Kinds.Count && cellOf.Count < cells)
        {
            var kind = pass.Kinds[pass.Next++];
            // A kind whose capture model cannot be built is marked Failed and skipped without
            // using a grid slot.
            if (Place(kind, cellOf.Count, columns, rows, basis))
            {
                // cellOf maps each grid slot to the kind's fixed atlas cell.
                cellOf.Add(kind.Cell);
                _batch.Add(kind);
                _shown.Add(kind.Capture);
            }
            else
            {
                kind.Failed = true;
            }
        }

        pass.Frames++;
        pass.Placed += cellOf.Count;
        // When nothing was placed no job is sent, so Advance moves straight on to the next batch.
        if (cellOf.Count > 0)
        {
            CopyLight(camera);
            _submitted = ++_jobId;
            _submittedFrame = frame;
            // The atlas row count is sized for every kind, not just the kinds in this pass.
            _atlas.Submit(_submitted, AndroidTreeCardMaths.Rows(Order.Count, AndroidTreeCardAtlas.Columns),
                columns, [.. cellOf]);
            // The capture viewport draws only on request: Once renders a single frame and then
            // returns to Disabled.
            _viewport.RenderTargetUpdateMode = Godot.SubViewport.UpdateMode.Once;
        }
        pass.MainMs += (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
    }

    void AbortPass()
    {
        _pass = null;
        _submitted = 0;
        _batch.Clear();
    }

    bool ReadOne()
    {
        if (Order.Count == 0) return false;

        // Anything whose node set changed, plus one more kind in turn, so
        // moved or freed nodes are noticed without a per-frame walk of all.
        bool changed = false;
        // The rotating index visits every kind once per Order.Count frames. A moved or freed node
        // is therefore noticed within that many frames even if nothing marked it dirty.
        int leg = _cursor++ % Order.Count;
        for (int i = 0; i < Order.Count; i++)
        {
            var kind = Order[i];
            if (!kind.Dirty && i != leg) continue;
            kind.Dirty = false;
            changed |= Read(kind);
        }
        return changed;
    }

    bool Read(Kind kind)
    {
        // Filled into the spare list, which is swapped with the kind's own
        // only when the records changed.
        var records = _scratch;
        records.Clear();

        // The loop walks backwards so RemoveAt leaves the indexes still to visit in place.
        for (int i = kind.Sources.Count - 1; i >= 0; i--)
        {
            var s = kind.Sources[i];
            var node = s.Node;
            // Freed or detached nodes are dropped along with their id, so the same node can
            // register again.
            if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree())
            {
                kind.Sources.RemoveAt(i);
                kind.SourceIds.Remove(s.Id);
                continue;
            }
            // Hidden nodes stay registered but give no cards on this read.
            if (!node.IsVisibleInTree()) continue;

            // A tree-far batch is one node standing for many trees: one card
            // per stated instance transform.
            var transform = node.GlobalTransform;
            if (node is MultiMeshInstance3D { Multimesh: { } multi })
            {
                if (Engine_PropShadow.StatedTransforms(multi) is { } parts)
                    foreach (var part in parts)
                        AddCard(transform * part, s);
                continue;
            }
            AddCard(transform, s);
        }

        var signature = new HashCode();
        foreach (var r in records) signature.Add(r);
        int hash = signature.ToHashCode();
        // When both the count and the hash of the records match, the kind's list is left as it is.
        if (records.Count == kind.Records.Count && hash == kind.Signature) return false;
        kind.Signature = hash;
        // The old list becomes the spare, so steady reads allocate no new lists.
        _scratch = kind.Records;
        kind.Records = records;
        return true;

        void AddCard(Transform3D t, Source from)
        {
            // A card is added only when Record succeeds for this transform.
            if (AndroidTreeCardMaths.Record(t, kind.Sphere, out var centre, out float radius))
                records.Add(new Card(
                    new Vector4(centre.X, centre.Y, centre.Z, radius),
                    from.Start, from.StatedCull));
        }
    }

    void Upload()
    {
        // The reach every record's end below is judged against.
        float reach = Engine_TreeReach.TreeFarReach;
        _uploadedReach = reach;

        int count = 0;
        foreach (var kind in Order) count += kind.Records.Count;
        _count = count;
        if (count == 0)
        {
            if (_multi.InstanceCount != 0) _multi.InstanceCount = 0;
            return;
        }

        var data = new float[count * Stride];
        Aabb box = default;
        float largest = 0.0f;
        int i = 0;
        foreach (var kind in Order)
        {
            foreach (var card in kind.Records)
            {
                var centre = new Vector3(card.Sphere.X, card.Sphere.Y, card.Sphere.Z);
                float radius = card.Sphere.W;
                // The 2 by 2 quad scaled by the radius gives a card 2r wide, the sphere's full
                // diameter.
                Engine_PropShadow.WriteSlot(data, i,
                    new Transform3D(Basis.FromScale(new Vector3(radius, radius, radius)), centre));
                // Floats 12 to 15 of each slot are the instance's custom data: atlas cell, start,
                // end and the pictured flag.
                data[i + 12] = kind.Cell;
                data[i + 13] = card.Start;
                // Where this card ends, given the current tree-far reach.
                data[i + 14] = AndroidTreeCardMaths.CardEnd(card.Start, card.StatedCull, reach);
                // Whether this kind's atlas cell has been captured.
                data[i + 15] = kind.Pictured ? 1.0f : 0.0f;
                // The box starts at the first centre, because a default AABB would always take in
                // the world origin.
                box = i == 0 ? new Aabb(centre, Vector3.Zero) : box.Expand(centre);
                largest = MathF.Max(largest, radius);
                i += Stride;
            }
        }
        // InstanceCount must already equal count before the buffer is set, since the buffer has to
        // hold exactly count * Stride floats.
        if (_multi.InstanceCount != count) _multi.InstanceCount = count;
        RenderingServer.MultimeshSetBuffer(_multi.GetRid(), data);
        // The custom AABB covers every centre plus the largest card radius.
        _multi.CustomAabb = box.Grow(largest);
    }

    // ---- capture discipline -------------------------------------------

    static Vector3 Heading(Camera3D camera)
    {
        var forward = -camera.GlobalBasis.Z;
        var flat = new Vector3(forward.X, 0, forward.Z);
        // Looking straight up or down leaves no horizontal heading, so -Z is used.
        return flat.LengthSquared() > 1e-6f ? flat.Normalized() : new Vector3(0, 0, -1);
    }

    /// <summary>
    /// The sun the trees are lit by: a directional light named "Sun",
    /// found by walking up from the first live registered tree.  Searched
    /// at most once every 60 frames while none is cached.
    /// </summary>
    DirectionalLight3D Sun()
    {
        if (_sun is { } cached && GodotObject.IsInstanceValid(cached) && cached.IsInsideTree())
            return cached;
        _sun = null;

        ulong frame = Engine.GetProcessFrames();
        // After a missed search, the next one waits at least 60 frames.
        if (frame < _sunSearchFrame) return null;
        _sunSearchFrame = frame + 60;

        foreach (var kind in Order)
            foreach (var source in kind.Sources)
            {
                var node = source.Node;
                if (GodotObject.IsInstanceValid(node) && node.IsInsideTree())
                {
                    // Only the first live source is searched, and each of its ancestors is checked
                    // for a child named "Sun".
                    for (var parent = node.GetParent(); parent is not null; parent = parent.GetParent())
                        if (parent.GetNodeOrNull<DirectionalLight3D>("Sun") is { } light)
                            return _sun = light;
                    return null;
                }
            }
        return null;
    }

    (Vector3 direction, Vector3 colour) SunNow()
    {
        // No sun, or a hidden one, reads as zero direction and zero colour.
        if (Sun() is not { } sun || !sun.IsVisibleInTree()) return (Vector3.Zero, Vector3.Zero);
        var c = sun.LightColor;
        return (-sun.GlobalBasis.Z, new Vector3(c.R, c.G, c.B) * sun.LightEnergy);
    }

    /// <summary>
    /// The camera's own environment if it has one, else its world's.
    /// </summary>
    static Godot.Environment MainEnvironment(Camera3D camera) =>
        camera.Environment ?? camera.GetWorld3D()?.Environment;

    /// <summary>The ambient light of the camera's environment.</summary>
    static Vector3 AmbientNow(Camera3D camera)
    {
        if (MainEnvironment(camera) is not { } env
            || env.AmbientLightSource == Godot.Environment.AmbientSource.Disabled) return Vector3.Zero;
        var c = env.AmbientLightColor;
        return new Vector3(c.R, c.G, c.B) * env.AmbientLightEnergy;
    }

    void CopyLight(Camera3D camera)
    {
        var sun = Sun();
        bool has = sun is not null && sun.IsVisibleInTree();
        _light.Visible = has;
        if (has)
        {
            // A directional light needs only an orientation, so its position stays at the origin.
            _light.Transform = new Transform3D(sun.GlobalBasis.Orthonormalized(), Vector3.Zero);
            _light.LightColor = sun.LightColor;
            _light.LightEnergy = sun.LightEnergy;
            _light.LightIndirectEnergy = sun.LightIndirectEnergy;
            _light.LightSpecular = sun.LightSpecular;
            _light.LightCullMask = sun.LightCullMask;
            _light.LightIntensityLux = sun.LightIntensityLux;
            _light.LightTemperature = sun.LightTemperature;
            _light.LightAngularDistance = sun.LightAngularDistance;
            _light.LightNegative = sun.LightNegative;
        }

        var env = _camera.Environment;
        var main = MainEnvironment(camera);
        if (main is null
            || main.AmbientLightSource == Godot.Environment.AmbientSource.Disabled)
        {
            env.AmbientLightSource = Godot.Environment.AmbientSource.Disabled;
            return;
        }

        // The capture world has no sky, so ambient is copied as a flat colour with no sky
        // contribution.
        env.AmbientLightSource = Godot.Environment.AmbientSource.Color;
        env.AmbientLightColor = main.AmbientLightColor;
        env.AmbientLightEnergy = main.AmbientLightEnergy;
        env.AmbientLightSkyContribution = 0.0f;
    }

    static void Save(Image image)
    {
        const string path = "user://tree_cards_atlas.png";
        if (image == null)
        {
            GD.Print("[tree-cards] the atlas could not be read back");
            return;
        }
        // The image is converted to RGBA8 and from linear to sRGB before writing, as the PNG holds
        // 8-bit sRGB.
        if (image.IsCompressed() || image.GetFormat() != Image.Format.Rgba8)
            image.Convert(Image.Format.Rgba8);
        image.LinearToSrgb();
        Error error = image.SavePng(path);
        GD.Print($"[tree-cards] atlas {image.GetWidth()}x{image.GetHeight()} written to "
            + $"{ProjectSettings.GlobalizePath(path)} ({error})");
    }

    /// <summary>
    /// Puts the kind's capture model into its cell of the capture grid,
    /// scaled so its bounding sphere fits the cell.
    /// </summary>
    bool Place(Kind kind, int slot, int columns, int rows, Basis facing)
    {
        if (kind.Capture == null || !GodotObject.IsInstanceValid(kind.Capture))
        {
            kind.Capture = CaptureModel(kind);
            if (kind.Capture == null) return false;
        }

        Vector2 cell = AndroidTreeCardMaths.CellCentre(slot, columns, rows) * CellMetres;
        // The cell lies CaptureDepth in front of the camera at Stage, moved along the camera's
        // right and up axes by the cell's offset in metres.
        Vector3 centre = Stage - facing.Z * CaptureDepth + facing.X * cell.X + facing.Y * cell.Y;
        // The scale makes the bounding sphere's diameter equal one cell. A radius of 5 m gives 0.5
        // * 0.5 / 5 = 0.05, and the 0.001 floor keeps a zero radius from dividing by zero.
        float scale = CellMetres * 0.5f / MathF.Max(kind.Sphere.W, 0.001f);
        // The model takes the capture camera's own basis, so in camera space it is never rotated.
        // The same side of the model always faces the capture, and only the sun's direction
        // relative to it changes with heading.
        Basis basis = facing.Scaled(new Vector3(scale, scale, scale));
        // Renderer-space spheres are stored as (x, -z, y), and reading them back as (X, Z, -Y)
        // undoes that. An AABB centre of (1, 2, 3) is stored as (1, -3, 2) and comes back as (1,
        // 2, 3).
        var sphereCentre = new Vector3(kind.Sphere.X, kind.Sphere.Z, -kind.Sphere.Y);
        // Subtracting the rotated, scaled sphere centre puts the sphere's centre on the cell
        // centre rather than the mesh origin.
        kind.Capture.Transform = new Transform3D(basis, centre - basis * sphereCentre);
        kind.Capture.Visible = true;
        return true;
    }

    /// <summary>
    /// A copy of the first live source of a kind, with its materials and
    /// instance lighting, added hidden to the capture viewport.
    /// </summary>
    GeometryInstance3D CaptureModel(Kind kind)
    {
        bool far = Engine_PropFarShading.Active
            && AndroidTreeCardMaths.CaptureFar(Engine_PropFarShading.Metres, kind.Start);
        foreach (var source in kind.Sources)
        {
            var node = source.Node;
            if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree()) continue;

            bool useFar = far && Engine_PropFarShading.IsRegistered(node);
            GeometryInstance3D model;
            if (node is MultiMeshInstance3D { Multimesh: { } batch })
            {
                var mesh = batch.Mesh ?? kind.Mesh;
                var single = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    UseColors = batch.UseColors,
                    Mesh = mesh
                };
                single.InstanceCount = 1;
                single.SetInstanceTransform(0, Transform3D.Identity);
                // The single instance takes the colour of the first standing instance, since
                // instance 0 may be scaled to nothing.
                if (batch.UseColors && batch.InstanceCount > 0)
                    single.SetInstanceColor(0, Engine_ServerSyncs.InstanceColor(batch, FirstStanding(batch)));
                model = new MultiMeshInstance3D { Multimesh = single };
                model.MaterialOverride = useFar
                    ? FarOf(node.MaterialOverride, mesh.SurfaceGetMaterial(0))
                    : node.MaterialOverride;
            }
            else if (node is MeshInstance3D meshNode)
            {
                var mesh = meshNode.Mesh ?? kind.Mesh;
                var copy = new MeshInstance3D { Mesh = mesh };
                // Only surfaces present on both the mesh and the node are copied.
                int surfaces = Math.Min(mesh.GetSurfaceCount(), meshNode.GetSurfaceOverrideMaterialCount());
                for (int i = 0; i < surfaces; i++)
                {
                    var material = meshNode.GetSurfaceOverrideMaterial(i);
                    if (useFar) material = FarOf(material, mesh.SurfaceGetMaterial(i));
                    if (material != null) copy.SetSurfaceOverrideMaterial(i, material);
                }
                model = copy;
                model.MaterialOverride = node.MaterialOverride;
            }
            else
            {
                continue;
            }

            model.Name = "Capture";
            model.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            model.GIMode = GeometryInstance3D.GIModeEnum.Disabled;
            // Layers are copied so the copied sun's cull mask treats the copy as it treats the
            // source.
            model.Layers = node.Layers;
            // The model is added hidden, and Place shows it for the batch it belongs to.
            model.Visible = false;
            _viewport.AddChild(model);
            CopyInstanceLighting(node, model);
            return model;
        }
        return null;
    }

    /// <summary>The far-shading material: the node's own if it already is one, else a far copy of the shared one.</summary>
    static Material FarOf(Material own, Material shared)
    {
        if (own != null && !Engine_ShaderSpecialisation.IsFarCopy(own)) return own;
        // When no far copy can be made, the node's own material is kept, even if it is null.
        return Engine_ShaderSpecialisation.FarCopy(shared) ?? own;
    }

    void ReleaseRegion()
    {
        foreach (var kind in Order)
        {
            if (kind.Capture is { } shown && GodotObject.IsInstanceValid(shown)) shown.QueueFree();
            kind.Capture = null;
        }
        if (_multi.InstanceCount != 0) _multi.InstanceCount = 0;
        AbortPass();
        _shown.Clear();
        _cards.Visible = false;
        _count = 0;
        _cursor = 0;
        _firstDone = false;
        _areaHeading = null;
        _lightStale = false;
        _dumped = false;
        _sun = null;
        _sunSearchFrame = 0;
    }
}
