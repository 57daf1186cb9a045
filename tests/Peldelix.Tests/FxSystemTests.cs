using Godot;
using Peldelix.Fx;
using Xunit;

namespace Peldelix.Tests;

public class FxSystemTests
{
    // A guest world matrix (row-major, rows as axes, translation last) decomposes into an
    // entity-mesh transform and row scales, and composes back into the columns the guest
    // shaders read.
    [Fact]
    public void GuestWorldMatrixDecomposesAndComposesBack()
    {
        float[] world =
        {
            0f, 2f, 0f, 0f,
            -2f, 0f, 0f, 0f,
            0f, 0f, 3f, 0f,
            5f, 6f, 7f, 1f,
        };
        Assert.False(Engine_FxSystem.IsExactGuestIdentity4x4(world));
        Assert.True(Engine_FxSystem.TryDecomposeGuestWorldMatrix(world, out var entity, out var scale, out bool identity));
        Assert.False(identity);
        Assert.Equal(new Vector3(2f, 2f, 3f), scale);
        Assert.Equal(new Vector3(-5f, 7f, 6f), entity.Origin);

        var columns = new Vector4[3];
        Engine_FxSystem.ComposeGuestMatWorldColumns(entity, scale, columns);
        for (int k = 0; k < 3; k++)
            Assert.True(columns[k].IsEqualApprox(new Vector4(world[k], world[4 + k], world[8 + k], world[12 + k])), $"column {k}: {columns[k]}");

        float[] degenerate = (float[])world.Clone();
        degenerate[0] = degenerate[1] = degenerate[2] = 0f;
        Assert.False(Engine_FxSystem.TryDecomposeGuestWorldMatrix(degenerate, out _, out _, out _));
    }
}
