using Godot;
using Peldelix.Models;
using Xunit;

namespace Peldelix.Tests;

public class ModelsTests
{
    // A closed box of side 2 around the origin, its faces as 12 triangles.
    private static Engine_ModelSelfAo.CompositeSurfaceInput Box()
    {
        var p = new Vector3[8];
        for (int i = 0; i < 8; i++)
            p[i] = new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1);
        int[] quads = { 0, 1, 3, 2, 4, 5, 7, 6, 0, 1, 5, 4, 2, 3, 7, 6, 0, 2, 6, 4, 1, 3, 7, 5 };
        var indices = new List<int>();
        for (int q = 0; q < quads.Length; q += 4)
            indices.AddRange(new[] { quads[q], quads[q + 1], quads[q + 2], quads[q], quads[q + 2], quads[q + 3] });
        return new Engine_ModelSelfAo.CompositeSurfaceInput(p, Array.Empty<Vector3>(), indices.ToArray());
    }

    // A small upward-facing quad centred at the given point.
    private static Engine_ModelSelfAo.CompositeSurfaceInput Quad(Vector3 at)
    {
        var p = new[] { at + new Vector3(-0.1f, 0, -0.1f), at + new Vector3(0.1f, 0, -0.1f), at + new Vector3(0.1f, 0, 0.1f), at + new Vector3(-0.1f, 0, 0.1f) };
        var n = new[] { Vector3.Up, Vector3.Up, Vector3.Up, Vector3.Up };
        return new Engine_ModelSelfAo.CompositeSurfaceInput(p, n, new[] { 0, 2, 1, 0, 3, 2 });
    }

    [Fact]
    public void SelfOcclusionIsHigherInsideABoxThanOutside()
    {
        float[][] inside = Engine_ModelSelfAo.ComputeCompositeSelfAo(new() { Box(), Quad(Vector3.Zero) }, "inside", false);
        float[][] outside = Engine_ModelSelfAo.ComputeCompositeSelfAo(new() { Box(), Quad(new Vector3(0, 3, 0)) }, "outside", false);

        Assert.Equal(2, inside.Length);
        Assert.Equal(4, inside[1].Length);
        Assert.All(inside[1], ao => Assert.True(ao < 0.1f, $"inside ao {ao}"));
        Assert.All(outside[1], ao => Assert.True(ao > 0.9f, $"outside ao {ao}"));
    }
}
