using System;
using Godot;
using Godot.NativeInterop;
using Peldelix.Textures;
using Environment = System.Environment;

namespace Peldelix.Core;

/// <summary>ArrayMesh surface upload marshaller.
/// <para><see cref="AddSurface"/> hands the upload to
/// <see cref="Engine_ServerSyncs"/> together with an estimate of its staging
/// cost; <see cref="AddSurfaceDirect"/> adds the surface on the calling
/// thread. Both skip the upload once the rendering device is lost.</para></summary>
public static class Engine_ArrayMeshes
{
    // Shared empty LOD dictionary and blend-shape array.
    static readonly Godot.Collections.Dictionary NoLods = new();
    static readonly Godot.Collections.Array<Godot.Collections.Array> NoBlendShapes = [];
    /// <summary>
    /// Null until first read. The driver and the environment variable are read once per process.
    /// </summary>
    static bool? _stripSurfaceLods;

    /// <summary>Godot's D3D12 renderer can double-free the vertex data backing
    /// a simplified surface LOD after rapid retargeting. PELDELIX does not use
    /// hardware LOD selection yet, so suppress ArrayMesh LODs under Godot's
    /// D3D12 driver unless <c>PELDELIX_D3D12_KEEP_SURFACE_LODS=1</c> is set
    /// for engine diagnostics.</summary>
    public static bool ShouldStripSurfaceLodsForD3d12(bool isD3d12, string keepLodsEnv = null)
    {
        // Only an exact "1", after trimming, keeps LODs. Values such as "true" or "yes" still
        // strip them.
        return isD3d12 && !string.Equals(keepLodsEnv?.Trim(), "1", StringComparison.Ordinal);
    }

    static bool StripSurfaceLods
    {
        get
        {
            if (_stripSurfaceLods.HasValue) return _stripSurfaceLods.Value;
            _stripSurfaceLods = ShouldStripSurfaceLodsForD3d12(
                Engine_TextureUpload.IsD3D12Driver,
                Environment.GetEnvironmentVariable("PELDELIX_D3D12_KEEP_SURFACE_LODS"));
            return _stripSurfaceLods.Value;
        }
    }

    /// <summary>Appends a surface to <paramref name="mesh"/> through the GPU
    /// upload queue. The device-lost check is repeated when the upload runs.</summary>
    public static void AddSurface(ArrayMesh mesh, Mesh.PrimitiveType primitive,
        Godot.Collections.Array arrays,
        Godot.Collections.Array<Godot.Collections.Array> blendShapes = null,
        Godot.Collections.Dictionary lods = null,
        Mesh.ArrayFormat flags = default)
    {
        if (Engine_RdHealth.IsDeviceLost)
        {
            Engine_RdHealth.NoteSuppressed();
            return;
        }

        // A null blend-shape list is replaced by the shared empty array.
        var shapes = blendShapes ?? NoBlendShapes;
        // Under D3D12 (see StripSurfaceLods) the caller's LODs are replaced
        // with the shared empty dictionary, so the surface renders at LOD 0.
        var levels = StripSurfaceLods || lods == null || lods.Count == 0
            ? NoLods : lods;

        // The size estimate is computed on the calling thread, before the upload is queued.
        Engine_ServerSyncs.RunGpuUpload(EstimateSurfaceBytes(arrays), () =>
        {
            // The device can be lost between queuing and running, so the check is repeated here.
            if (Engine_RdHealth.IsDeviceLost)
            {
                Engine_RdHealth.NoteSuppressed();
                return;
            }
            // The count taken before the add lets the health check confirm that exactly this call
            // added a surface.
            int before = mesh.GetSurfaceCount();
            mesh.AddSurfaceFromArrays(primitive, arrays, shapes, levels, flags);
            Engine_RdHealth.CheckArrayMeshSurfaceAdded(mesh, before, "Engine_ArrayMeshes.AddSurface");
        });
        // Keep the managed wrappers alive until the upload has been handed off.
        GC.KeepAlive(mesh);
        GC.KeepAlive(arrays);
        GC.KeepAlive(shapes);
        GC.KeepAlive(levels);
    }

    /// <summary>Synchronous variant of <see cref="AddSurface"/>: adds the
    /// surface on the calling thread without going through the upload queue.</summary>
    public static void AddSurfaceDirect(ArrayMesh mesh, Mesh.PrimitiveType primitive,
        Godot.Collections.Array arrays,
        Godot.Collections.Array<Godot.Collections.Array> blendShapes = null,
        Godot.Collections.Dictionary lods = null,
        Mesh.ArrayFormat flags = default)
    {
        if (Engine_RdHealth.IsDeviceLost)
        {
            Engine_RdHealth.NoteSuppressed();
            return;
        }

        var shapes = blendShapes ?? NoBlendShapes;
        // Uses the same LOD rule as AddSurface, so both paths produce identical surfaces.
        var levels = StripSurfaceLods || lods == null || lods.Count == 0
            ? NoLods : lods;
        int before = mesh.GetSurfaceCount();
        mesh.AddSurfaceFromArrays(primitive, arrays, shapes, levels, flags);
        Engine_RdHealth.CheckArrayMeshSurfaceAdded(mesh, before, "Engine_ArrayMeshes.AddSurfaceDirect");
        GC.KeepAlive(mesh);
        GC.KeepAlive(arrays);
        GC.KeepAlive(shapes);
        GC.KeepAlive(levels);
    }

    /// <summary>Crude upper bound on the staging cost of one surface: per-vertex
    /// attributes plus 32-bit indices. Used only for upload budgeting.</summary>
    public static long EstimateSurfaceBytes(Godot.Collections.Array arrays)
    {
        // Empty arrays get a flat 16 KiB guess.
        if (arrays.Count <= 0) return 16 * 1024;
        // Slot 0 is Godot's vertex array and slot 12 its index array. For example, 1000 vertices
        // and 3000 indices give 48000 + 12000 = 60000 bytes, with a 4 KiB floor.
        long vertices = arrays[0].AsVector3Array().Length;
        long indexCount = arrays.Count > 12 ? arrays[12].AsInt32Array().Length : 0;
        return Math.Max(4 * 1024, vertices * 48 + indexCount * 4);
    }
}
