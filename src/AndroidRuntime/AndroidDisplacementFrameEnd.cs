using Godot;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Seals the displacement gate's frame. Its process priority puts it after
/// the other nodes of the tree, so by the time it runs every dispersion of
/// the frame has marked itself.
/// </summary>
public sealed partial class AndroidDisplacementFrameEnd : Node {
    /// <summary>
    /// Godot processes lower priorities first, so this node runs after every node with a lower
    /// priority.
    /// </summary>
    public override void _Ready() => ProcessPriority = int.MaxValue - 1;

    public override void _Process(double delta)
        => AndroidDisplacementGate.EndFrame();
}
