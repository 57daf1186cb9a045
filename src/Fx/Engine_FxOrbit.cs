using Godot;
namespace Peldelix.Fx;

/// <summary>
/// Constant-velocity yaw for an orbit effect node, in full turns per second.
/// </summary>
public partial class Engine_FxOrbit : Node3D
{
    public float TurnsPerSecond { get; set; }

    public override void _Process(double delta)
    {
        if (TurnsPerSecond != 0f)
        {
            // Tau turns full turns into radians: 0.5 turns per second over a 1/60 s frame rotates
            // π/60.
            RotateY(TurnsPerSecond * Mathf.Tau * (float)delta);
        }
    }
}
