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

    /// <summary>
    /// A turn about the up axis from its sine and cosine, with a scale per Godot axis. The stored
    /// frame is mirrored into Godot's by the Y/Z swap, so a stored turn of +yaw is -yaw about
    /// Godot's Y.
    /// </summary>
    public static Basis YawScaleBasis(float sin, float cos, float scaleX, float scaleY, float scaleZ) =>
        new(new Vector3(cos, 0f, sin) * scaleX, new Vector3(0f, 1f, 0f) * scaleY, new Vector3(-sin, 0f, cos) * scaleZ);

    /// <summary>
    /// A stored quaternion (x, y, z, w) taken through the Y/Z swap: the axis swaps its Y and Z and
    /// the turn reverses, so the Godot quaternion is (-x, -z, -y, w).
    /// </summary>
    public static Basis QuaternionBasis(float x, float y, float z, float w, float scale)
    {
        var rotation = new Quaternion(-x, -z, -y, w);
        // A zero-length or non-finite quaternion falls back to no rotation.
        rotation = rotation.IsFinite() && rotation.LengthSquared() > 1e-8f ? rotation.Normalized() : Quaternion.Identity;
        return new Basis(rotation).Scaled(new Vector3(scale, scale, scale));
    }

    /// <summary>
    /// A stored Euler triple: rotX turns about the stored up axis (the heading), rotY about the
    /// stored Y, rotZ about the stored X, applied heading first. Through the Y/Z swap these are
    /// turns of -rotX about Godot's Y, -rotY about Godot's Z and -rotZ about Godot's X.
    /// </summary>
    public static Basis RotationBasis(float rotX, float rotY, float rotZ, float scale) =>
        Basis.FromEuler(new Vector3(-rotZ, -rotX, -rotY), EulerOrder.Yzx).Scaled(new Vector3(scale, scale, scale));

    /// <summary>
    /// The reverse of <see cref="BuildTransform"/> for an Euler placement: the stored position,
    /// the Euler triple <see cref="RotationBasis"/> reads and the mean scale of the basis.
    /// </summary>
    public static void ExtractGdbTransform(Transform3D transform, out float x, out float y, out float z,
        out float rotX, out float rotY, out float rotZ, out float scale)
    {
        (x, y, z) = ToFablePosition(transform.Origin);
        Vector3 axes = transform.Basis.Scale;
        scale = (axes.X + axes.Y + axes.Z) / 3f;
        Vector3 euler = transform.Basis.Orthonormalized().GetEuler(EulerOrder.Yzx);
        rotX = -euler.Y;
        rotY = -euler.Z;
        rotZ = -euler.X;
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
