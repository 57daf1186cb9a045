using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;

namespace Peldelix.Models;

/// <summary>
/// Fur on the classic path: the shell mesh cut from a furred model's fur blocks, and one shell
/// instance per layer parented under each furred mesh, the layer count following the fur's
/// on-screen size. The shell mesh and slice table are shared with the GPU path (Engine_ModernFur).
/// </summary>
public partial class Engine_ClassicFur : Node
{
    /// <summary>
    /// Meta key on a shell mesh: <c>PackedInt32Array</c>, parallel to its surfaces, naming the
    /// source surface each shell surface was cut from.
    /// </summary>
    public const string SourceSurfacesMeta = "fur_source_surfaces";

    private const string ShaderPath = "res://src/Engine/material/fur_shell.gdshader";

    /// <summary>Layers drawn at most, the base layer included.</summary>
    private const int MaxShells = 30;
    private const int MinShells = 16;

    private static readonly StringName LengthName = "fur_length", LayerName = "fur_layer",
        OcclusionName = "fur_occlusion", SlicesName = "fur_slices", ShellsName = "fur_shells";

    private static readonly ConcurrentQueue<MeshInstance3D> Pending = new();
    private static readonly ConditionalWeakTable<ArrayMesh, ArrayMesh> ShellCache = new();
    private static readonly ConcurrentDictionary<float, float[]> SliceCache = new();

    private readonly Dictionary<ulong, Furred> _furred = new();
    private readonly List<ulong> _gone = [];
    private Shader? _shader;

    public static Engine_ClassicFur? Instance { get; private set; }

    /// <summary>Furred meshes tracked, and shell layers shown over all of them.</summary>
    public (int Furred, int Shells) Counts
    {
        get
        {
            var shells = 0;
            foreach (var f in _furred.Values)
                shells += Math.Max(f.Shown, 0);
            return (_furred.Count, shells);
        }
    }

    public override void _Ready()
    {
        Instance = this;
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Queues a furred mesh; the shells are built on the next pump.</summary>
    public static void Attach(GeometryInstance3D node)
    {
        if (!Engine_ClassicMaterial.Active)
            return;
        if (node is MeshInstance3D m && m.Mesh is ArrayMesh mesh && mesh.HasMeta(Engine_MdlMesh.FurMeta))
            Pending.Enqueue(m);
    }

    /// <summary>
    /// The shell mesh of a furred model: per source surface, the triangles whose vertices all lie in
    /// a fur block, with the block's colours and lanes (CUSTOM0) per vertex. Cached per mesh; null
    /// when the mesh has no fur or no triangle lies in a block.
    /// </summary>
    public static ArrayMesh? Shells(ArrayMesh mesh)
    {
        if (ShellCache.TryGetValue(mesh, out var cached))
            return cached;
        if (!mesh.HasMeta(Engine_MdlMesh.FurMeta) || !mesh.HasMeta(Engine_MdlMesh.SourceVertexMapMeta))
            return null;
        var blocks = mesh.GetMeta(Engine_MdlMesh.FurMeta).AsGodotArray();
        var map = mesh.GetMeta(Engine_MdlMesh.SourceVertexMapMeta).AsInt32Array();

        var shells = new ArrayMesh();
        var sources = new List<int>();
        var slot = 0;
        for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            var arrays = mesh.SurfaceGetArrays(surface);
            var positions = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            var first = slot;
            slot += positions.Length;
            var indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            if (indices.Length == 0)
                continue;

            // The block and the row inside it of every vertex of this surface, -1 outside fur.
            var colours = new Color[positions.Length];
            var lanes = new float[positions.Length * 4];
            var furred = new bool[positions.Length];
            for (var v = 0; v < positions.Length; v++)
            {
                var source = first + v < map.Length ? map[first + v] : -1;
                if (source < 0)
                    continue;
                foreach (var entry in blocks)
                {
                    var block = entry.AsGodotDictionary();
                    var row = source - block["base"].AsInt32();
                    if (row < 0 || row >= block["count"].AsInt32())
                        continue;
                    var blockColours = block["colour"].AsColorArray();
                    var blockLanes = block["lanes"].AsFloat32Array();
                    colours[v] = blockColours[row];
                    Array.Copy(blockLanes, row * 4, lanes, v * 4, 4);
                    furred[v] = true;
                    break;
                }
            }

            var kept = new List<int>();
            for (var t = 0; t + 2 < indices.Length; t += 3)
            {
                if (furred[indices[t]] && furred[indices[t + 1]] && furred[indices[t + 2]])
                {
                    kept.Add(indices[t]);
                    kept.Add(indices[t + 1]);
                    kept.Add(indices[t + 2]);
                }
            }
            if (kept.Count == 0)
                continue;

            var shell = new Godot.Collections.Array();
            shell.Resize((int)Mesh.ArrayType.Max);
            shell[(int)Mesh.ArrayType.Vertex] = positions;
            shell[(int)Mesh.ArrayType.Normal] = arrays[(int)Mesh.ArrayType.Normal];
            shell[(int)Mesh.ArrayType.TexUV] = arrays[(int)Mesh.ArrayType.TexUV];
            shell[(int)Mesh.ArrayType.Bones] = arrays[(int)Mesh.ArrayType.Bones];
            shell[(int)Mesh.ArrayType.Weights] = arrays[(int)Mesh.ArrayType.Weights];
            shell[(int)Mesh.ArrayType.Color] = colours;
            shell[(int)Mesh.ArrayType.Custom0] = lanes;
            shell[(int)Mesh.ArrayType.Index] = kept.ToArray();
            var format = (Mesh.ArrayFormat)((int)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift);
            if ((mesh.SurfaceGetFormat(surface) & Mesh.ArrayFormat.FlagUse8BoneWeights) != 0)
                format |= Mesh.ArrayFormat.FlagUse8BoneWeights;
            shells.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, shell, null, null, format);
            sources.Add(surface);
        }

        var result = sources.Count == 0 ? null : shells;
        result?.SetMeta(SourceSurfacesMeta, sources.ToArray());
        if (result != null)
            ShellCache.AddOrUpdate(mesh, result);
        return result;
    }

    /// <summary>
    /// The height of each of the 30 layers as a fraction of the fur's length, spaced by the
    /// material's slice exponent: 1 gives even spacing, above 1 crowds the layers at the root.
    /// A non-positive or non-finite exponent is taken as 1.
    /// </summary>
    public static float[] SliceArrayFor(float exponent)
    {
        if (!float.IsFinite(exponent) || exponent <= 0f)
            exponent = 1f;
        return SliceCache.GetOrAdd(exponent, e =>
        {
            var slices = new float[MaxShells];
            for (var i = 0; i < slices.Length; i++)
                slices[i] = MathF.Pow(i / (float)(MaxShells - 1), e);
            return slices;
        });
    }

    public void Pump(Camera3D camera)
    {
        while (Pending.TryDequeue(out var mesh))
            AttachNow(mesh);

        _gone.Clear();
        if (camera == null || !IsInstanceValid(camera) || !camera.IsInsideTree())
            return;
        foreach (var (id, furred) in _furred)
        {
            if (!IsInstanceValid(furred.Source))
            {
                foreach (var layer in furred.Layers)
                    if (IsInstanceValid(layer))
                        layer.QueueFree();
                _gone.Add(id);
                continue;
            }
            if (!furred.Source.IsInsideTree())
                continue;
            var visible = furred.Source.IsVisibleInTree();
            var world = furred.Source.GlobalTransform * (furred.Source.Mesh?.GetAabb() ?? default);
            // The same on-screen rule as the GPU path: more layers as the fur grows on screen.
            int ShellsFor(Camera3D view) => Math.Clamp((int)(furred.Length
                / MathF.Max((view.GlobalPosition - world.GetCenter()).Length() - world.Size.Length() * 0.5f, view.Near)
                / MathF.Tan(Mathf.DegToRad(view.Fov) * 0.5f) * 142.85713f + 1f), MinShells, MaxShells);
            var shells = visible ? ShellsFor(camera) : 0;
            // As on the GPU path, the view wanting the most layers decides with several views, and
            // the Android cap applies.
            for (var index = 0; visible && Engine_ClassicViews.Count > 1 && index < Engine_ClassicViews.Count; index++)
            {
                if (Engine_ClassicViews.Camera(index) is not { } other || !IsInstanceValid(other) || !other.IsInsideTree())
                    continue;
                shells = Math.Max(shells, ShellsFor(other));
            }
            shells = AndroidRuntime.AndroidFurShells.Cap(shells);
            if (shells == furred.Shown)
                continue;
            furred.Shown = shells;
            for (var i = 0; i < furred.Layers.Length; i++)
            {
                // Layer instances start at layer 1; the base layer is the mesh itself.
                furred.Layers[i].Visible = i < shells - 1;
                furred.Layers[i].SetInstanceShaderParameter(ShellsName, (float)shells);
            }
        }
        foreach (var id in _gone)
            _furred.Remove(id);
    }

    private void AttachNow(MeshInstance3D mesh)
    {
        if (!IsInstanceValid(mesh) || mesh.Mesh is not ArrayMesh original || _furred.ContainsKey(mesh.GetInstanceId()))
            return;
        var shellMesh = Shells(original);
        if (shellMesh == null)
            return;
        var set = original.GetMeta(Engine_MdlMesh.FurMeta).AsGodotArray();
        var source = set[0].AsGodotDictionary()["fur"].AsFloat32Array();
        if (source is not { Length: >= 17 })
            return;
        _shader ??= ResourceLoader.Load<Shader>(ShaderPath);
        if (_shader == null)
            return;

        var slices = SliceArrayFor(source[16]);
        var layers = new MeshInstance3D[MaxShells - 1];
        for (var i = 0; i < layers.Length; i++)
        {
            var material = new ShaderMaterial { Shader = _shader, RenderPriority = -16 };
            material.SetShaderParameter(LayerName, i + 1);
            material.SetShaderParameter(OcclusionName, source[9]);
            material.SetShaderParameter(SlicesName, slices);
            layers[i] = new MeshInstance3D
            {
                Name = "FurShells",
                Mesh = shellMesh,
                Skin = mesh.Skin,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Layers = mesh.Layers,
                MaterialOverride = material,
                Visible = false,
            };
            mesh.AddChild(layers[i]);
            layers[i].SetInstanceShaderParameter(LengthName, source[8]);
            if (mesh.GetNodeOrNull(mesh.Skeleton) is { } skeleton)
                layers[i].Skeleton = layers[i].GetPathTo(skeleton);
        }
        _furred[mesh.GetInstanceId()] = new Furred { Source = mesh, Layers = layers, Length = source[8] };
    }

    private sealed class Furred
    {
        public required MeshInstance3D Source;
        public required MeshInstance3D[] Layers;
        public required float Length;
        /// <summary>-1 never matches a real count, so the first pump always sets the layers.</summary>
        public int Shown = -1;
    }
}
