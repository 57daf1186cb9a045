/*
 * Attach only queues meshes whose ArrayMesh carries mdl_fur meta, and only while
 * Engine_ClassicMaterial.Active is off. Each Pump call builds shells for the queue, then walks
 * every tracked mesh. For each one it mirrors visibility, fade and layers, picks a shell count
 * from the nearest camera distance, rechains the passes, and on a staggered frame re-shares skin
 * textures, baked lighting and tint. Per-mesh state lives in a Furred record keyed by instance id.
 * Its Last* fields cache what was last sent, so shader parameters are set only on change. Records
 * whose source or shell was freed are gathered in Gone and removed after the walk, because the
 * dictionary cannot change while it is being enumerated.
 */
using System.Collections.Concurrent;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Lighting;

namespace Peldelix.Models;

/// <summary>
/// The GPU path of fur, kept beside the classic one (Engine_ClassicFur): a shell mesh parented
/// under each furred skinned mesh, its shell passes chained through next_pass, with the source's
/// visibility, fade, layers, lighting and tint mirrored onto it.
/// </summary>
public static class Engine_ModernFur
{
    private const string ShaderPath = "res://src/Engine/material/fur_shell.gdshader";
    private const string DepthShaderPath = "res://src/Engine/material/fur_shell_depth.gdshader";

    /// <summary>Sharing what the shells read from the skin material is cheap but not free, so it
    /// recurs at a fixed stagger across the furred meshes rather than frame after frame.</summary>
    private const int ShareFrames = 15;

    /// <summary>
    /// Cached StringName keys, so each parameter set avoids converting a string to a StringName.
    /// </summary>
    private static readonly StringName ShellsName = "fur_shells", LengthName = "fur_length",
        LayerName = "fur_layer", OcclusionName = "fur_occlusion", SlicesName = "fur_slices",
        AlbedoName = "albedo_tex", NormalName = "normal_tex", HasNormalName = "has_normal",
        OrmName = "orm_tex", HasOrmName = "has_orm", PbrName = "is_pbr";
    private static readonly StringName
        ProbeRName = "probe_r", ProbeGName = "probe_g", ProbeBName = "probe_b",
        LightmapColourName = "lightmap_colour", EntityTintName = "entity_tint",
        AmbientScaleName = "fable_ambient_scale";

    private static readonly ConcurrentQueue<MeshInstance3D> Pending = new();
    /// <summary>
    /// Keyed by the source mesh's GetInstanceId, which also lets AttachNow skip a mesh queued
    /// twice.
    /// </summary>
    private static readonly Dictionary<ulong, Furred> FurredById = new();
    private static readonly List<ulong> Gone = [];

    /// <summary>
    /// Each AttachNow tries to load this until a load succeeds. The depth shader, by contrast, is
    /// tried once, and _depthTried records that attempt.
    /// </summary>
    private static Shader? _shader;
    private static Shader? _depthShader;
    private static bool _depthTried;
    /// <summary>
    /// Counts Pump calls; drives the share stagger.
    /// </summary>
    private static long _frame;

    /// <summary>
    /// Shown sums the chained pass counts of shown records. Linked starts at -1 before the first
    /// Link, so Math.Max counts that case as zero.
    /// </summary>
    public static (int Tracked, int Shown) Counts
    {
        get
        {
            var shown = 0;
            foreach (var f in FurredById.Values)
                shown += f.Shown ? Math.Max(f.Linked, 0) : 0;
            return (FurredById.Count, shown);
        }
    }

    public static void Attach(GeometryInstance3D node)
    {
        if (Engine_ClassicMaterial.Active)
            return;
        if (node is MeshInstance3D m && m.Mesh is ArrayMesh { } mesh && mesh.HasMeta("mdl_fur"))
        {
            Engine_InstanceParams.Watch(m);
            Pending.Enqueue(m);
        }
    }

    public static void Pump(Camera3D camera)
    {
        _frame++;
        while (Pending.TryDequeue(out var mesh))
            AttachNow(mesh);

        Gone.Clear();
        // Gone was already cleared, so an early return removes nothing.
        if (!GodotObject.IsInstanceValid(camera) || !camera.IsInsideTree())
            return;

        var tanHalfFov = MathF.Tan(Mathf.DegToRad(camera.Fov) * 0.5f);
        var camPos = camera.GlobalPosition;

        foreach (var (id, furred) in FurredById)
        {
            if (!GodotObject.IsInstanceValid(furred.Source) || !GodotObject.IsInstanceValid(furred.Shell))
            {
                Gone.Add(id);
                continue;
            }
            // Hidden or out-of-tree sources keep all their cached state untouched.
            if (!furred.Source.IsInsideTree() || !furred.Source.IsVisibleInTree())
                continue;

            var appearsSubmitted = Engine_EntityAppearance.IsSubmitted(furred.Source);
            if (furred.Shown != appearsSubmitted)
            {
                furred.Shown = appearsSubmitted;
                furred.Shell.Visible = appearsSubmitted;
            }
            if (!appearsSubmitted)
                continue;

            var (entityTransparency, depth) = Engine_EntityAppearance.FadeOf(furred.Source);
            if (furred.Transparency != entityTransparency)
            {
                furred.Transparency = entityTransparency;
                furred.Shell.Transparency = entityTransparency;
            }
            // Depth passes are wanted only when the fade asks for depth and the transparency is
            // above zero.
            furred.Depth = depth && entityTransparency > 0f;
            if (furred.Shell.Layers != furred.Source.Layers)
                furred.Shell.Layers = furred.Source.Layers;

            // A non-zero CustomAabb takes precedence, then the mesh AABB, then an empty default
            // box.
            var local = furred.Source.CustomAabb.Size != Vector3.Zero
                ? furred.Source.CustomAabb
                : furred.Source.Mesh?.GetAabb() ?? default;
            var world = furred.Source.GlobalTransform * local;
            var halfDiagonal = world.Size.Length() * 0.5f;
            // Distance to the box centre minus half its diagonal underestimates the distance to
            // the nearest point. Flooring it at camera.Near keeps the divisor in the next line
            // from going to zero or below.
            var nearBound = MathF.Max((camPos - world.GetCenter()).Length() - halfDiagonal, camera.Near);
            // Example: Length 0.05, nearBound 1, tanHalfFov 0.767 gives 0.0652 × 142.85713 + 1 ≈
            // 10.3, which truncates to 10 and clamps up to 16. At nearBound 0.2 it gives about 47,
            // which clamps down to 30.
            var shells = Math.Clamp((int)(furred.Length / nearBound / tanHalfFov * 142.85713f + 1f), 16, 30);
            var farthest = nearBound;
            // Other views count only when there are more than one. The shell count keeps the
            // maximum over views, and farthest ends as the smallest distance seen.
            for (var index = 0; index < Engine_ClassicViews.Count && Engine_ClassicViews.Count > 1; index++)
            {
                var other = Engine_ClassicViews.Camera(index);
                if (other == null || !GodotObject.IsInstanceValid(other) || !other.IsInsideTree())
                    continue;
                var otherNear = MathF.Max((other.GlobalPosition - world.GetCenter()).Length() - halfDiagonal,
                    other.Near);
                var otherTan = MathF.Tan(Mathf.DegToRad(other.Fov) * 0.5f);
                shells = Math.Max(shells, Math.Clamp((int)(furred.Length / otherNear / otherTan * 142.85713f + 1f),
                    16, 30));
                farthest = MathF.Min(farthest, otherNear);
            }
            shells = AndroidFurShells.Cap(shells);
            if (furred.LastShells != shells)
            {
                furred.LastShells = shells;
                furred.Shell.SetInstanceShaderParameter(ShellsName, (float)shells);
            }
            // Length grows by 10% per unit of that distance. Example: 0.05 at distance 2 becomes
            // 0.06. It is resent only on a change above 1e-4.
            var barLength = furred.Length * (1f + 0.1f * farthest);
            if (MathF.Abs(furred.LastLength - barLength) > 1e-4f)
            {
                furred.LastLength = barLength;
                furred.Shell.SetInstanceShaderParameter(LengthName, barLength);
            }

            // Passes[0] is the MaterialOverride, so chaining shells − 1 passes draws layers 1
            // through shells − 1.
            Link(furred, shells - 1);
            // Example: with Stagger 3 the record shares at _frame 12, 27, 42 and so on. Records
            // with different Stagger values share on different frames.
            if ((_frame + furred.Stagger) % ShareFrames == 0)
                Share(furred);
        }

        foreach (var id in Gone)
            FurredById.Remove(id);
    }

    private static void AttachNow(MeshInstance3D mesh)
    {
        if (!GodotObject.IsInstanceValid(mesh) || mesh.Mesh is not ArrayMesh originalMesh)
            return;
        if (FurredById.ContainsKey(mesh.GetInstanceId()))
            return;

        var shellMesh = Engine_ClassicFur.Shells(originalMesh);
        if (shellMesh == null)
            return;
        // Only the first entry of the mdl_fur array is read. Its "fur" floats need at least 17
        // values, because indices 8, 9 and 16 are used below.
        var set = originalMesh.GetMeta("mdl_fur").AsGodotArray();
        if (set is not { Count: > 0 })
            return;
        var source = set[0].AsGodotDictionary()["fur"].AsFloat32Array();
        if (source is not { Length: >= 17 })
            return;

        _shader ??= ResourceLoader.Load<Shader>(ShaderPath);
        if (_shader == null)
            return;

        // Skin may be null. The passes then lack skin textures until a later Share finds a
        // ShaderMaterial.
        var skin = SkinOf(mesh, shellMesh);

        var slices = Engine_ClassicFur.SliceArrayFor(source[16]);
        // Twenty-nine passes cover the largest count Link receives, 30 shells minus one. They
        // carry layers 1 to 29.
        var passes = new ShaderMaterial[29];
        for (var i = 0; i < passes.Length; i++)
        {
            var pass = new ShaderMaterial { Shader = _shader, RenderPriority = -16 };
            pass.SetShaderParameter(LayerName, i + 1);
            pass.SetShaderParameter(OcclusionName, source[9]);
            pass.SetShaderParameter(SlicesName, slices);
            if (skin != null)
                CopySkinParameters(pass, skin);
            passes[i] = pass;
        }

        // The shell shares the source Skin, casts no shadow, and starts with the first pass as the
        // head of the next_pass chain.
        var shell = new MeshInstance3D
        {
            Name = "FurShells",
            Mesh = shellMesh,
            Skin = mesh.Skin,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = mesh.GIMode,
            Layers = mesh.Layers,
            MaterialOverride = passes[0],
        };
        mesh.AddChild(shell);
        AndroidCharacterLevers.Shell(mesh, shell);
        // The source's Skeleton path is relative to the source, so it is re-expressed relative to
        // the child shell.
        if (mesh.GetNodeOrNull(mesh.Skeleton) is { } skeleton)
            shell.Skeleton = shell.GetPathTo(skeleton);

        // Stagger spreads records over the ShareFrames frames in attach order.
        var furred = new Furred
        {
            Source = mesh, Shell = shell, Passes = passes, ShellMesh = shellMesh,
            LastSkin = skin, Length = source[8],
            Stagger = FurredById.Count % ShareFrames,
        };
        // Sharing before insertion gives the shell lighting and tint at once. SharedOnce being
        // false forces the lightmap and ambient values out.
        Share(furred);
        FurredById[mesh.GetInstanceId()] = furred;
    }

    /// <summary>
    /// Reads the first source surface index from the shell mesh meta. It takes the MaterialOverride
    /// first, then that surface's override, then the mesh's own surface material. Anything that is
    /// not a ShaderMaterial yields null.
    /// </summary>
    private static ShaderMaterial? SkinOf(MeshInstance3D mesh, ArrayMesh shellMesh)
    {
        if (!shellMesh.HasMeta(Engine_ClassicFur.SourceSurfacesMeta))
            return null;
        var surfaces = shellMesh.GetMeta(Engine_ClassicFur.SourceSurfacesMeta).AsInt32Array();
        if (surfaces is not { Length: > 0 })
            return null;

        var index = surfaces[0];
        return (mesh.MaterialOverride
            ?? mesh.GetSurfaceOverrideMaterial(index)
            ?? mesh.Mesh.SurfaceGetMaterial(index)) as ShaderMaterial;
    }

    /// <summary>
    /// Chains the first <paramref name="count"/> shell passes through next_pass, followed by the
    /// depth passes while the fade asks for them.
    /// </summary>
    private static void Link(Furred furred, int count)
    {
        // If the depth shader failed to load, depth is null and the chain simply ends at the last
        // shell pass.
        var depth = furred.Depth ? DepthPassesOf(furred) : null;
        if (furred.Linked == count && furred.LinkedDepth == (depth != null))
            return;
        furred.Linked = count;
        furred.LinkedDepth = depth != null;
        for (var i = 0; i < furred.Passes.Length; i++)
        {
            // Example: count 3 with depth gives P0→P1→P2→D0→D1→D2, with every later next_pass
            // null. Without depth, P2 ends the chain, so depth passes chained earlier are no
            // longer reached.
            furred.Passes[i].NextPass = i + 1 < count
                ? furred.Passes[i + 1]
                : i + 1 == count && depth != null ? depth[0] : null;
            if (depth != null)
                depth[i].NextPass = i + 1 < count ? depth[i + 1] : null;
        }
    }

    /// <summary>
    /// Built once per record and then cached. The depth passes draw at RenderPriority -128 and copy
    /// the layer and slices of the matching shell pass.
    /// </summary>
    private static ShaderMaterial[]? DepthPassesOf(Furred furred)
    {
        if (furred.DepthPasses != null)
            return furred.DepthPasses;
        if (_depthShader == null && !_depthTried)
        {
            _depthTried = true;
            _depthShader = ResourceLoader.Load<Shader>(DepthShaderPath);
        }
        if (_depthShader == null)
            return null;

        var passes = new ShaderMaterial[furred.Passes.Length];
        for (var i = 0; i < passes.Length; i++)
        {
            var pass = new ShaderMaterial { Shader = _depthShader, RenderPriority = -128 };
            pass.SetShaderParameter(LayerName, i + 1);
            pass.SetShaderParameter(SlicesName, furred.Passes[i].GetShaderParameter(SlicesName));
            passes[i] = pass;
        }
        return furred.DepthPasses = passes;
    }

    private static void CopySkinParameters(ShaderMaterial pass, ShaderMaterial skin)
    {
        pass.SetShaderParameter(AlbedoName, skin.GetShaderParameter(AlbedoName));
        pass.SetShaderParameter(NormalName, skin.GetShaderParameter(NormalName));
        pass.SetShaderParameter(HasNormalName, skin.GetShaderParameter(HasNormalName));
        pass.SetShaderParameter(OrmName, skin.GetShaderParameter(OrmName));
        pass.SetShaderParameter(HasOrmName, skin.GetShaderParameter(HasOrmName));
        pass.SetShaderParameter(PbrName, skin.GetShaderParameter(PbrName));
    }

    /// <summary>
    /// Skin parameters are recopied only when a different, non-null ShaderMaterial is found.
    /// </summary>
    private static void Share(Furred furred)
    {
        var skin = SkinOf(furred.Source, furred.ShellMesh);
        if (skin != null && skin != furred.LastSkin)
        {
            furred.LastSkin = skin;
            for (var i = 0; i < furred.Passes.Length; i++)
                CopySkinParameters(furred.Passes[i], skin);
        }

        if (furred.Shell.GIMode != furred.Source.GIMode)
            furred.Shell.GIMode = furred.Source.GIMode;
        Engine_LevelBakedLighting.ReadInstanceLighting(furred.Source,
            false,
            out var hasProbe, out var probeR, out var probeG, out var probeB,
            out var lightmapColour, out var ambientScale);
        // When no probe is reported, the shell keeps the probe values it last received.
        if (hasProbe && (!furred.LastHasProbe || furred.LastProbeR != probeR
            || furred.LastProbeG != probeG || furred.LastProbeB != probeB))
        {
            furred.LastHasProbe = true;
            furred.LastProbeR = probeR;
            furred.LastProbeG = probeG;
            furred.LastProbeB = probeB;
            furred.Shell.SetInstanceShaderParameter(ProbeRName, probeR);
            furred.Shell.SetInstanceShaderParameter(ProbeGName, probeG);
            furred.Shell.SetInstanceShaderParameter(ProbeBName, probeB);
        }
        // The first share always sends lightmap and ambient, since a real value could equal the
        // cached starting value.
        if (!furred.SharedOnce || furred.LastLightmapColour != lightmapColour)
        {
            furred.LastLightmapColour = lightmapColour;
            furred.Shell.SetInstanceShaderParameter(LightmapColourName, lightmapColour);
        }
        if (!furred.SharedOnce || MathF.Abs(furred.LastAmbientScale - ambientScale) > 1e-4f)
        {
            furred.LastAmbientScale = ambientScale;
            furred.Shell.SetInstanceShaderParameter(AmbientScaleName, ambientScale);
        }
        var tint = Engine_EntityAppearance.GetModernTint(furred.Source);
        // The cache starts at Vector4.One, so a tint equal to that is never sent.
        if (furred.LastEntityTint != tint)
        {
            furred.LastEntityTint = tint;
            furred.Shell.SetInstanceShaderParameter(EntityTintName, tint);
        }
        furred.SharedOnce = true;
    }

    private sealed class Furred
    {
        public required MeshInstance3D Source;
        public required MeshInstance3D Shell;
        public required ShaderMaterial[] Passes;
        public required ArrayMesh ShellMesh;
        public ShaderMaterial? LastSkin;
        /// <summary>
        /// -1 differs from any count produced, so the first Pump always writes the value.
        /// </summary>
        public int Linked = -1, LastShells = -1;
        public required float Length;
        public float LastLength = -1f;
        public int Stagger;
        public bool SharedOnce;
        public bool LastHasProbe;
        public Vector4 LastProbeR, LastProbeG, LastProbeB, LastLightmapColour;
        public float Transparency;
        public bool Shown = true;
        public bool Depth;
        public bool LinkedDepth;
        public ShaderMaterial[]? DepthPasses;
        public Vector4 LastEntityTint = Vector4.One;
        public float LastAmbientScale = -1f;
    }
}
