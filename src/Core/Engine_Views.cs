using System.Collections.Generic;
using Godot;

namespace Peldelix.Core;

/// <summary>
/// Split-screen camera coordinator.
/// </summary>
public static class Engine_Views
{
    /// <summary>
    /// Never more than two cameras.
    /// </summary>
    private static readonly List<Camera3D> Scratch = new(2);

    /// <summary>
    /// Second player's camera; Split is true while it is a valid instance.
    /// </summary>
    public static Camera3D? Second { get; private set; }

    /// <summary>First player's viewport.</summary>
    public static SubViewport? FirstViewport { get; private set; }

    public static SubViewport? SecondViewport { get; private set; }

    /// <summary>
    /// Checking instance validity lets a freed second camera drop back to a single view without any
    /// reset.
    /// </summary>
    public static bool Split => Second is not null && GodotObject.IsInstanceValid(Second);

    public static bool Stacked { get; private set; }

    public static event System.Action? ViewsChanged;

    public static void SetSplit(SubViewport first, SubViewport second, Camera3D secondCamera)
    {
        FirstViewport = first;
        SecondViewport = second;
        Second = secondCamera;
        // Only SetSplit raises this; SetStacked does not.
        ViewsChanged?.Invoke();
    }

    public static void SetStacked(bool stacked)
    {
        Stacked = stacked;
    }

    /// <summary>
    /// Cameras to test against: when split, the first viewport's camera (or primary as a
    /// fallback) and the second camera; otherwise primary. The returned list is shared
    /// and reused on every call.
    /// </summary>
    public static IReadOnlyList<Camera3D> Cameras(Camera3D? primary)
    {
        // Every call clears the same list, so a list returned earlier changes too.
        Scratch.Clear();
        if (Split)
        {
            var camera = FirstViewport?.GetCamera3D();
            if (camera is not null && GodotObject.IsInstanceValid(camera))
            {
                Scratch.Add(camera);
            }
            else if (primary is not null && GodotObject.IsInstanceValid(primary))
            {
                Scratch.Add(primary);
            }
            // Split above guarantees this is a valid instance. The first view always comes before
            // the second.
            Scratch.Add(Second!);
        }
        else if (primary is not null && GodotObject.IsInstanceValid(primary))
        {
            Scratch.Add(primary);
        }
        return Scratch;
    }

    /// <summary>Live first view when split; window otherwise.</summary>
    public static Camera3D? Primary(Camera3D? window)
    {
        if (Split)
        {
            var camera = FirstViewport?.GetCamera3D();
            if (camera is not null && GodotObject.IsInstanceValid(camera))
            {
                return camera;
            }
        }
        return window;
    }

    public static float NearestEyeDistanceSquared(Camera3D? primary, Vector3 point)
    {
        // Returns float.MaxValue when no camera is usable.
        var nearest = float.MaxValue;
        foreach (var camera in Cameras(primary))
        {
            var distance = camera.GlobalPosition.DistanceSquaredTo(point);
            if (distance < nearest)
            {
                nearest = distance;
            }
        }
        return nearest;
    }

    public static bool SphereInAnyView(Camera3D? primary, Vector3 centre, float radius)
    {
        foreach (var camera in Cameras(primary))
        {
            if (SphereInView(camera, centre, radius))
            {
                return true;
            }
        }
        return false;
    }

    public static bool SphereInView(Camera3D camera, Vector3 centre, float radius)
    {
        foreach (var plane in camera.GetFrustum())
        {
            // A positive distance means outside the plane. A sphere inside all six planes can
            // still lie outside near the frustum corners, so culling keeps some spheres it could
            // drop.
            if (plane.DistanceTo(centre) > radius)
            {
                return false;
            }
        }
        return true;
    }
}
