using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Game;

/// <summary>
/// Pure formatting and basis validation for the per-frame camera report. Godot object access and
/// file I/O stay in GameWorld so this stays directly importable.
/// </summary>
internal static class GameCameraTelemetry
{
    /// <summary>
    /// Returns null only when the current drawn global transform cannot produce a valid global pose.
    /// Optional regions stay explicit nulls rather than reusing the main camera or neutral values.
    /// </summary>
    internal static Dictionary<string, object?>? Describe(
        Transform3D? camera,
        float? fovDegrees,
        Transform3D? region,
        bool usesGuestWorldMap)
    {
        // Forward is the camera's -Z axis and right its +X axis; a zero-length or non-finite axis
        // yields no pose at all.
        if (camera is not Transform3D drawn ||
            !drawn.Origin.IsFinite() ||
            !drawn.Basis.IsFinite() ||
            !TryDirection(-drawn.Basis.Z, out var forward) ||
            !TryDirection(drawn.Basis.X, out var right))
        {
            return null;
        }

        Dictionary<string, object?>? regionLocal = null;
        string? regionError = null;
        if (region is Transform3D regionTransform)
        {
            // A singular transform means a malformed or unregistered region, so no regional
            // position/basis is emitted rather than guessed.
            float determinant = regionTransform.Basis.Determinant();
            // A zero or non-finite determinant leaves no usable inverse, so only the error is
            // reported.
            if (!regionTransform.Origin.IsFinite() ||
                !regionTransform.Basis.IsFinite() ||
                !float.IsFinite(determinant) ||
                determinant == 0)
            {
                regionError = "non-finite or singular region transform";
            }
            else
            {
                // The point goes through the full affine inverse including translation; directions
                // use only the inverse basis, then are renormalized because the region basis may
                // scale them.
                var toRegion = regionTransform.AffineInverse();
                var positionRegional = toRegion * drawn.Origin;
                if (positionRegional.IsFinite() &&
                    TryDirection(toRegion.Basis * forward, out var forwardRegional) &&
                    TryDirection(toRegion.Basis * right, out var rightRegional))
                {
                    regionLocal = Pose(positionRegional, forwardRegional, rightRegional);
                }
                else
                {
                    regionError = "non-finite or singular region transform";
                }
            }
        }

        return new Dictionary<string, object?>
        {
            ["global"] = Pose(drawn.Origin, forward, right),
            // Present only for a loaded guest map with a valid region pose; null otherwise.
            ["guestWorld"] = usesGuestWorldMap && regionLocal is not null
                ? Pose(ToGuest(drawn.Origin), ToGuest(forward), ToGuest(right))
                : null,
            ["regionLocal"] = regionLocal,
            ["regionAvailable"] = regionLocal is not null,
            ["regionError"] = regionError,
            ["fovDegrees"] = fovDegrees is float fov && float.IsFinite(fov)
                ? Math.Round(fov, 6)
                : null,
            ["source"] = "current viewport Camera3D drawn GlobalTransform; region point uses affine inverse and directions use inverse basis",
            // regionLocal uses the actual region node transform.
            ["axes"] = "Godot world; guestWorld=(-globalX,globalZ,globalY); regionLocal uses actual region inverse, normally (guestX,height,guestY)"
        };
    }

    /// <summary>
    /// Example: (1, 2, 3) becomes (-1, 3, 2).
    /// </summary>
    private static Vector3 ToGuest(Vector3 value) => new(-value.X, value.Z, value.Y);

    private static bool TryDirection(Vector3 value, out Vector3 unit)
    {
        unit = default;
        float length = value.Length();
        // A finite vector can still overflow its length to infinity, hence the separate length
        // check.
        if (!value.IsFinite() || !float.IsFinite(length) || length <= 0)
        {
            return false;
        }

        unit = value / length;
        // Checked again because the division itself can produce non-finite components.
        return unit.IsFinite();
    }

    private static Dictionary<string, object?> Pose(Vector3 position, Vector3 forward, Vector3 right) => new()
    {
        ["position"] = Components(position),
        ["forward"] = Components(forward),
        ["right"] = Components(right),
    };

    private static Dictionary<string, double> Components(Vector3 value) => new()
    {
        ["x"] = Math.Round(value.X, 6),
        ["y"] = Math.Round(value.Y, 6),
        ["z"] = Math.Round(value.Z, 6),
    };
}
