using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Models;

/// <summary>
/// The classic path's sun-shadow caster scene: a world of its own, rendered by the classic shadow
/// cameras, that holds a copy of every registered caster drawing the same mesh as its source node.
/// Update shows the casters within reach of the live cameras and keeps moving ones in step.
/// </summary>
public static class Engine_ClassicCasters
{
    private sealed class Caster
    {
        public GeometryInstance3D Node = null!;
        public Rid Instance;
        public bool Dynamic;
        public bool Shown;
        public Transform3D Placed;
    }

    private readonly record struct Marking(byte Casting, float Reach);

    private static World3D? _world;
    private static readonly Dictionary<ulong, Caster> Casters = new();
    private static readonly Dictionary<ulong, Marking> Marks = new();
    private static readonly List<ulong> Gone = new();

    /// <summary>The caster world the shadow viewports render.</summary>
    public static World3D World => _world ??= new World3D();

    public static int Count => Casters.Count;
    public static int Shown { get; private set; }

    /// <summary>
    /// States how a node casts, over its own CastShadow: casting 0 never casts; reach is the distance from a camera beyond
    /// which it is not drawn into the shadow maps, 0 for no limit.
    /// </summary>
    public static void Mark(GeometryInstance3D node, byte casting, float reach)
        => Marks[node.GetInstanceId()] = new Marking(casting, MathF.Max(reach, 0f));

    /// <summary>
    /// A mark decides; an unmarked node never casts when its own shadow is off, unless a shadow
    /// proxy casts for it (Engine_ShadowProxy turns a proxied body's own shadow off).
    /// </summary>
    public static bool NeverCasts(GeometryInstance3D node)
        => Marks.TryGetValue(node.GetInstanceId(), out var mark)
            ? mark.Casting == 0
            : node.CastShadow == GeometryInstance3D.ShadowCastingSetting.Off
              && !(node is MeshInstance3D body && Peldelix.Entities.Engine_ShadowProxy.ProxyOf(body) != null);

    /// <summary>
    /// Adds a node's copy to the caster world. A dynamic caster follows its node every update; a
    /// static one only when Moved says so.
    /// </summary>
    public static void Register(GeometryInstance3D node, bool dynamic)
    {
        ulong id = node.GetInstanceId();
        Rid mesh = node.GetBase();
        if (!mesh.IsValid)
            return;
        if (Casters.TryGetValue(id, out var known))
        {
            known.Dynamic |= dynamic;
            RenderingServer.InstanceSetBase(known.Instance, mesh);
            AttachSkeleton(known);
            return;
        }
        Rid instance = RenderingServer.InstanceCreate2(mesh, World.Scenario);
        RenderingServer.InstanceGeometrySetCastShadowsSetting(instance, RenderingServer.ShadowCastingSetting.ShadowsOnly);
        RenderingServer.InstanceSetVisible(instance, false);
        var caster = new Caster { Node = node, Instance = instance, Dynamic = dynamic };
        Casters[id] = caster;
        AttachSkeleton(caster);
        Place(caster);
    }

    /// <summary>A skinned node's copy deforms with the node's skeleton, as the node itself does.</summary>
    private static void AttachSkeleton(Caster caster)
    {
        if (caster.Node is MeshInstance3D mesh && mesh.GetSkinReference() is { } skin)
            RenderingServer.InstanceAttachSkeleton(caster.Instance, skin.GetSkeleton());
    }

    /// <summary>The node moved: its copy takes the new transform.</summary>
    public static void Moved(Node3D node)
    {
        if (Casters.TryGetValue(node.GetInstanceId(), out var caster))
            Place(caster);
    }

    /// <summary>A batch's instances or bounds changed: copies drawing it take its bounds.</summary>
    public static void BatchChanged(MultiMesh batch)
    {
        Rid rid = batch.GetRid();
        foreach (var caster in Casters.Values)
            if (IsInstanceValid(caster.Node) && caster.Node.GetBase() == rid)
                RenderingServer.InstanceSetCustomAabb(caster.Instance, batch.CustomAabb);
    }

    /// <summary>Shows the casters that are in the tree, cast, and lie within reach of any camera.</summary>
    public static void Update(params Vector3[] cameras)
    {
        int shown = 0;
        Gone.Clear();
        foreach (var (id, caster) in Casters)
        {
            if (!IsInstanceValid(caster.Node) || !caster.Node.IsInsideTree())
            {
                Gone.Add(id);
                continue;
            }
            if (caster.Dynamic)
                Place(caster);
            bool show = caster.Node.IsVisibleInTree() && !NeverCasts(caster.Node) && InReach(caster, cameras);
            if (show != caster.Shown)
            {
                RenderingServer.InstanceSetVisible(caster.Instance, show);
                caster.Shown = show;
            }
            if (show)
                shown++;
        }
        foreach (ulong id in Gone)
            Forget(id);
        Shown = shown;
    }

    /// <summary>How many casters there are of each kind, for the debug reports.</summary>
    public static Dictionary<string, int> Census()
    {
        var census = new Dictionary<string, int> { ["dynamic"] = 0, ["static"] = 0, ["shown"] = 0, ["never"] = 0 };
        foreach (var caster in Casters.Values)
        {
            census[caster.Dynamic ? "dynamic" : "static"]++;
            if (caster.Shown) census["shown"]++;
            if (IsInstanceValid(caster.Node) && NeverCasts(caster.Node)) census["never"]++;
        }
        return census;
    }

    /// <summary>Frees every copy and forgets the marks.</summary>
    public static void Clear()
    {
        foreach (var caster in Casters.Values)
            RenderingServer.FreeRid(caster.Instance);
        Casters.Clear();
        Marks.Clear();
        Shown = 0;
    }

    private static void Forget(ulong id)
    {
        if (Casters.Remove(id, out var caster))
            RenderingServer.FreeRid(caster.Instance);
        Marks.Remove(id);
    }

    private static void Place(Caster caster)
    {
        if (!IsInstanceValid(caster.Node) || !caster.Node.IsInsideTree())
            return;
        Transform3D transform = caster.Node.GlobalTransform;
        if (transform.IsEqualApprox(caster.Placed))
            return;
        RenderingServer.InstanceSetTransform(caster.Instance, transform);
        caster.Placed = transform;
    }

    private static bool InReach(Caster caster, Vector3[] cameras)
    {
        if (!Marks.TryGetValue(caster.Node.GetInstanceId(), out var mark) || mark.Reach <= 0f || cameras.Length == 0)
            return true;
        Aabb bounds = caster.Node.GlobalTransform * caster.Node.GetAabb();
        foreach (Vector3 camera in cameras)
        {
            Vector3 nearest = camera.Clamp(bounds.Position, bounds.End);
            if (nearest.DistanceTo(camera) <= mark.Reach)
                return true;
        }
        return false;
    }

    private static bool IsInstanceValid(GodotObject node) => GodotObject.IsInstanceValid(node);
}
