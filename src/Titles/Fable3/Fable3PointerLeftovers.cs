using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Hands what the pointer left over to the pad, once every frame.
/// </summary>
/// <remarks>
/// Runs late in the frame, after the rest of the frame's processing.
/// </remarks>
public partial class Fable3PointerLeftovers : Node
{
    /// <summary>
    /// Godot processes higher priority values later, so the leftovers reach the pad after other
    /// nodes have had the pointer this frame.
    /// </summary>
    public override void _Ready() => ProcessPriority = 100000;

    public override void _Process(double delta) => Engine_UiPointer.HandLeftoversToPad();
}
