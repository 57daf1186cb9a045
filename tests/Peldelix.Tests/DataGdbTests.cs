using Godot;
using Peldelix.Gdb;
using Xunit;

namespace Peldelix.Tests;

/// <summary>The game database: placements read into transforms and written back.</summary>
public class DataGdbTests
{
    [Fact]
    public void Placement_HeadingEulerAndQuaternionFormsAgree()
    {
        const float yaw = 0.7f;
        var heading = new GdbPlacement { X = 1, Y = 2, Z = 3, Yaw = yaw };
        var euler = new GdbPlacement { X = 1, Y = 2, Z = 3, HasRotation = true, RotX = yaw };
        var quaternion = new GdbPlacement
        {
            X = 1, Y = 2, Z = 3, HasRotation = true, RotationIsQuaternion = true,
            RotZ = MathF.Sin(yaw / 2), RotW = MathF.Cos(yaw / 2),
        };

        Transform3D expected = GdbTransformMath.BuildTransform(heading);
        Assert.Equal(new Vector3(1, 3, 2), expected.Origin);
        Assert.True(GdbTransformMath.AreTransformsEquivalent(expected, GdbTransformMath.BuildTransform(euler)));
        Assert.True(GdbTransformMath.AreTransformsEquivalent(expected, GdbTransformMath.BuildTransform(quaternion)));
        // The quaternion's yaw is the heading the placement keeps.
        Assert.Equal(yaw, GdbTransformMath.QuaternionYaw(0, 0, quaternion.RotZ, quaternion.RotW), 5);
    }

    [Fact]
    public void ExtractGdbTransform_GivesBackWhatBuildTransformRead()
    {
        var placement = new GdbPlacement
        {
            X = 10, Y = -4, Z = 2.5f, HasRotation = true, RotX = 1.2f, RotY = 0.3f, RotZ = -0.4f, Scale = 1.5f,
        };

        GdbTransformMath.ExtractGdbTransform(GdbTransformMath.BuildTransform(placement),
            out float x, out float y, out float z, out float rotX, out float rotY, out float rotZ, out float scale);

        Assert.Equal((10f, -4f, 2.5f), (x, y, z));
        Assert.Equal(1.2f, rotX, 4);
        Assert.Equal(0.3f, rotY, 4);
        Assert.Equal(-0.4f, rotZ, 4);
        Assert.Equal(1.5f, scale, 4);
    }
}
