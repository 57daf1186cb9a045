        using Godot;

namespace Peldelix.Gdb;

public static partial class GdbTransformMath
{
    public const float DefaultPositionEpsilon = 0.001f;
    public const float DefaultBasisEpsilon = 0.001f;

    /// <summary>
    /// Convert a parsed placement into a Godot transform.
    /// </summary>
    public static Transform3D BuildTransform(GdbPlacement placement)
    {
        // NaN, infinite or out-of-range scale (not strictly between 0.01 and 100) falls back to 1.
        float scale = float.IsFinite(placement.Scale) && placement.Scale > 0.01f && placement.Scale < 100f
            ? placement.Scale
            : 1f;

        // Without rotation data only the yaw is used.
        if (!placement.HasRotation)
            return new Transform3D(YawBasis(placement.Yaw, scale), new Vector3(placement.X, placement.Z, placement.Y));

        var basis = placement.RotationIsQuaternion
            ? QuaternionBasis(placement.RotX, placement.RotY, placement.RotZ, placement.RotW, scale)
            : RotationBasis(placement.RotX, placement.RotY, placement.RotZ, scale);
        return new Transform3D(basis, new Vector3(placement.X, placement.Z, placement.Y));
    }

    /// <summary>
    /// Stored Y and Z swap because Godot uses Y as up, e.g. stored (1, 2, 3) becomes (1, 3, 2);
    /// ToFablePosition reverses it.
    /// </summary>
    public static Vector3 ToGodotPosition(float fableX, float fableY, float fableZ) =>
        new(fableX, fableZ, fableY);

    public static (float fableX, float fableY, float fableZ) ToFablePosition(Vector3 godotOrigin) =>
        (godotOrigin.X, godotOrigin.Z, godotOrigin.Y);

    /// <summary>
    /// Rotation about the quaternion's z axis in radians, in the range -π..π; NaN input returns 0.
    /// </summary>
    public static float QuaternionYaw(float x, float y, float z, float w)
    {
        float t3 = 2f * (w * z + x * y);
        float t4 = 1f - 2f * (y * y + z * z);
        float yaw = MathF.Atan2(t3, t4);
        return float.IsFinite(yaw) ? yaw : 0f;
    }

    public static Basis YawBasis(float yaw, float scale = 1.0f)
    {
        var sin = MathF.Sin(yaw);
        var cos = MathF.Cos(yaw);
        // A NaN or infinite yaw gives a non-finite sine or cosine; fall back to no rotation.
        if (!float.IsFinite(sin) || !float.IsFinite(cos))
        {
            sin = 0f;
            cos = 1f;
        }

        return YawScaleBasis(sin, cos, scale, scale, scale);
    }

    private static Basis ToGodotBasis(ReadOnlySpan<float> m)
    {
        return new Basis(
            new Vector3(m[0], m[3], m[6]),
            new Vector3(m[1], m[4], m[7]),
            new Vector3(-m[2], -m[5], -m[8]));
    }

    public static bool AreTransformsEquivalent(
        Transform3D a,
        Transform3D b,
        float positionEpsilon = DefaultPositionEpsilon,
        float basisEpsilon = DefaultBasisEpsilon)
    {
        // Each basis column is compared separately, so scale differences count as well as
        // rotation.
        if (a.Origin.DistanceTo(b.Origin) > positionEpsilon)
            return false;

        return a.Basis.Column0.DistanceTo(b.Basis.Column0) <= basisEpsilon
               && a.Basis.Column1.DistanceTo(b.Basis.Column1) <= basisEpsilon
               && a.Basis.Column2.DistanceTo(b.Basis.Column2) <= basisEpsilon;
    }
}
