using Godot;

namespace Peldelix.Ui;

/// <summary>
/// Sets one axis's extent of a node's placement, leaving the rest of its transform as composed:
/// the basis column of that axis keeps its direction and takes the new length. A column that has
/// collapsed to nothing takes the axis's own direction again.
/// </summary>
public static class Engine_UiBasisScale
{
    public static void SetX(Node3D node, float scale)
    {
        Basis basis = node.Transform.Basis;
        basis.X = Direction(basis.X, Vector3.Right) * scale;
        node.Transform = new Transform3D(basis, node.Transform.Origin);
    }

    public static void SetY(Node3D node, float scale)
    {
        Basis basis = node.Transform.Basis;
        basis.Y = Direction(basis.Y, Vector3.Up) * scale;
        node.Transform = new Transform3D(basis, node.Transform.Origin);
    }

    private static Vector3 Direction(Vector3 column, Vector3 axis)
    {
        float length = column.Length();
        return length > 1e-6f ? column / length : axis;
    }
}
