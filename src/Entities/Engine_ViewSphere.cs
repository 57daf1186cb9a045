using Godot;

namespace Peldelix.Entities;

/// <summary>
///     The frustum cull and the transform onto a model's rig.
/// </summary>
public static class Engine_ViewSphere
{
    /// <summary>
    ///     True when the sphere clears every cull plane.
    /// </summary>
    /// <remarks>
    ///     An empty set keeps everything, so it answers yes.
    /// </remarks>
    public static bool InsideAll(Plane[] planes, Vector3 centre, float radius, float margin)
    {
        var reach = radius + margin;
        foreach (var plane in planes)
            if (plane.DistanceTo(centre) > reach) return false;
        return true;
    }

    /// <summary>
    ///     A localspace sphere carried onto the world by its rig's transform.
    /// </summary>
    /// <remarks>
    ///     The centre follows the rig; the radius grows by the rig's largest scaling axis,
    ///     taken as absolute values so a flipped rig still scales it up.
    /// </remarks>
    public static (Vector3 Centre, float Radius) ToWorld(Transform3D rigWorld, Vector3 centre,
        float radius)
    {
        // E.g. scale (1, -2, 0.5) with radius 3 gives radius 6.
        var scale = rigWorld.Basis.Scale.Abs();
        return (rigWorld * centre, radius * Mathf.Max(scale.X, Mathf.Max(scale.Y, scale.Z)));
    }
}
