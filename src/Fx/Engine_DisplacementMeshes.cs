/*
 * Registers meshes for the heat-haze pass and keeps a copy of each one in Engine_FxDisplacement's
 * scenario. Adopt and AdoptParts only put a node on the list; Pump walks the list, drops nodes
 * that were freed or left the tree, creates each layer instance once the scenario is valid, and
 * after that pushes transform and visibility only when they change. Materials are cached per
 * source material or per albedo texture, and all of them share one lazily loaded shader. At the
 * end of each Pump the live and static counts go to Engine_FxDisplacement and
 * AndroidDisplacementGate, and SeenBy lets unseen layers sleep.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Models;

namespace Peldelix.Fx;

// Gives a mesh its heat haze - the `fx_mesh_disp` pass - by drawing it into the
// displacement layer of Engine_FxDisplacement's scenario.
public static class Engine_DisplacementMeshes
{
    static readonly StringName AlbedoName = "albedo_tex";
    sealed class Held
    {
        public required MeshInstance3D Node;
        public required Mesh Mesh;
        public Engine_FxLayerInstance Instance;   // null until the layer exists
        public ShaderMaterial Material;

        public Transform3D Placed;                // last written to the server
        public Aabb Bounds;
        public bool Visible;                      // written to the server
        public bool Skinned;
    }

    static readonly List<Held> Meshes = new();

    // Keyed by the source material's instance, so each one gets one displacement twin.
    static readonly Dictionary<ulong, ShaderMaterial> PartMaterials = new();

    static Shader _shader;

    // Keyed by the albedo texture of the mesh's first surface.
    static readonly Dictionary<ulong, ShaderMaterial> MeshMaterials = new();

    // The frustum's slack when testing a mesh's box against the camera's planes.
    public const float FrustumSlack = 1f;

    public static bool Adopt(uint record, MeshInstance3D node, Mesh mesh)
    {
        // Returns false without touching the node when the classic material path is active or the
        // record was not noted.
        if (Engine_ClassicMaterial.Active || !Engine_ClassicDisplacement.IsNoted(record)) return false;

        // Bit 19 is the same layer mask that Pump passes when it creates this node's layer
        // instance.
        node.Layers = 1u << 19;
        node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        Engine_FxDisplacement.Ensure(node);
        // Instance stays null here; Pump creates it once the scenario is valid.
        Meshes.Add(new Held { Node = node, Mesh = mesh });
        return true;
    }

    public static void AdoptParts(MeshInstance3D body, ArrayMesh parts)
    {
        Engine_FxDisplacement.Ensure(body);
        // Skinned parts get no material in Pump and are left out of the frustum test in
        // AnyStaticShownIn.
        Meshes.Add(new Held { Node = body, Mesh = parts, Skinned = true });
    }

    public static ShaderMaterial PartMaterial(Material surface)
    {
        // A null surface maps to key 0, so every null surface shares one twin.
        ulong source = surface?.GetInstanceId() ?? 0;
        if (PartMaterials.TryGetValue(source, out var mine)) return mine;

        _shader ??= GD.Load<Shader>("res://src/Engine/fx/fx_mesh_disp.gdshader");
        mine = new ShaderMaterial { Shader = _shader };
        // The albedo is copied only from a ShaderMaterial that holds a Texture2D under albedo_tex;
        // any other source leaves the twin with the shader's default.
        if (surface is ShaderMaterial original && original.GetShaderParameter(AlbedoName).As<Texture2D>() is { } tex)
            mine.SetShaderParameter(AlbedoName, tex);

        PartMaterials[source] = mine;
        return mine;
    }

    static ShaderMaterial MaterialFor(Mesh mesh)
    {
        // A mesh with no surfaces, or whose first material is not a ShaderMaterial, gets a null
        // texture and key 0, so all such meshes share one untextured material.
        Texture2D tex = mesh.GetSurfaceCount() > 0
            ? (mesh.SurfaceGetMaterial(0) as ShaderMaterial)?.GetShaderParameter(AlbedoName).As<Texture2D>()
            : null;

        ulong source = tex?.GetInstanceId() ?? 0;
        if (MeshMaterials.TryGetValue(source, out var mine)) return mine;

        _shader ??= GD.Load<Shader>("res://src/Engine/fx/fx_mesh_disp.gdshader");
        mine = new ShaderMaterial { Shader = _shader };
        if (tex != null) mine.SetShaderParameter(AlbedoName, tex);

        MeshMaterials[source] = mine;
        return mine;
    }

    // The radius uses each axis's own direction cosine against the plane normal rather
    // than one scalar, so the box's corners are what is tested against each plane.
    public static bool BoxTouchesFrustum(Aabb local, Transform3D placed, Plane[] planes)
    {
        // Transforming the local box gives a world-aligned box that encloses the rotated one.
        Aabb world = placed * local;
        Vector3 center = world.GetCenter();
        Vector3 half = world.Size * 0.5f;
        foreach (Plane p in planes)
        {
            Vector3 n = p.Normal;
            // Example: normal (0.6, 0.8, 0) and half (2, 1, 5) give radius 1.2 + 0.8 = 2; a center
            // at distance 3.5 leaves 1.5, which is above the slack of 1, so the box counts as
            // outside.
            float radius = Mathf.Abs(n.X) * half.X + Mathf.Abs(n.Y) * half.Y + Mathf.Abs(n.Z) * half.Z;
            if (p.DistanceTo(center) - radius > FrustumSlack) return false;
        }
        return true;
    }

    // Whether any static mesh still shows from `camera`. A frustum with an unexpected
    // plane count never culls.
    static readonly Func<Camera3D, bool> SeenBy = AnyStaticShownIn;

    static bool AnyStaticShownIn(Camera3D camera)
    {
        var window = camera.GetFrustum();
        // The Godot array is disposed once its planes are copied into the shared Frustum buffer.
        using ((Godot.Collections.Array)window)
        {
            if (window.Count != Frustum.Length) return true;
            for (int i = 0; i < Frustum.Length; i++) Frustum[i] = window[i];
        }

        // Only static meshes that have an instance and were last seen visible can keep the layer
        // awake.
        foreach (Held held in Meshes)
            if (!held.Skinned && held.Instance != null && held.Visible && BoxTouchesFrustum(held.Bounds, held.Placed, Frustum))
                return true;
        return false;
    }

    /// <summary>
    /// Reused on every call, so the test allocates no plane array.
    /// </summary>
    static readonly Plane[] Frustum = new Plane[6];

    public static void Pump()
    {
        if (Meshes.Count == 0) return;

        Rid scenario = Engine_FxDisplacement.Scenario;
        int live = 0;
        int staticIn = 0;
        // Walking backward lets RemoveAt drop an entry without skipping the next one.
        for (int i = Meshes.Count - 1; i >= 0; i--)
        {
            Held held = Meshes[i];
            if (!GodotObject.IsInstanceValid(held.Node) || !held.Node.IsInsideTree())
            {
                // The layer instance is freed before the entry is dropped, so nothing is left in
                // the scenario.
                held.Instance?.Free();
                Meshes.RemoveAt(i);
                continue;
            }

            if (held.Instance == null && scenario.IsValid)
            {
                held.Material = held.Skinned ? null : MaterialFor(held.Mesh);
                held.Placed = ((Node3D)held.Node).GlobalTransform;
                held.Bounds = held.Mesh.GetAabb();
                held.Visible = held.Node.IsVisibleInTree();
                // If Create returns null, Instance stays null and the next Pump tries again.
                held.Instance = Engine_FxLayerInstance.Create(held.Mesh.GetRid(), scenario,
                    1u << 19, 0f, held.Placed, held.Visible,
                    held.Material?.GetRid() ?? default);

                // A skinned part is drawn through its node's skin, so the instance is
                // attached to the same skeleton.
                if (held.Skinned && held.Instance != null)
                {
                    SkinReference skinRef = held.Node.GetSkinReference();
                    if (skinRef != null)
                        RenderingServer.InstanceAttachSkeleton(held.Instance.Rid, skinRef.GetSkeleton());
                }
            }

            if (held.Instance != null)
            {
                Transform3D now = ((Node3D)held.Node).GlobalTransform;
                // Only a changed transform is written to the server.
                if (now != held.Placed)
                {
                    held.Placed = now;
                    held.Instance.SetTransform(now);
                }

                bool shown = held.Node.IsVisibleInTree();
                if (shown != held.Visible)
                {
                    held.Visible = shown;
                    held.Instance.SetVisible(shown);
                }
                // A shown static mesh always counts; a shown skinned part counts as live only when
                // the Android gate does not take its body.
                if (shown && (!held.Skinned || !AndroidDisplacementGate.TakesBody(held.Node, held.Mesh, held.Placed)))
                {
                    if (held.Skinned) live++; else staticIn++;

                    if (!held.Skinned) AndroidDisplacementRect.NoteStatic(held.Bounds, held.Placed);
                }
            }
        }

        if (live > 0) Engine_FxDisplacement.NotifyActive();

        // The gate is held before SleepUnseen runs, and the static count is reported after it.
        AndroidDisplacementGate.HoldIfSeen();

        Engine_FxDisplacement.SleepUnseen(SeenBy);

        AndroidDisplacementGate.NoteStatic(staticIn);

        if (staticIn > 0) Engine_FxDisplacement.NotifyStaticShown();
    }
}
