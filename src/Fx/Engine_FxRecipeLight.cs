using Godot;
namespace Peldelix.Fx;

/// <summary>
/// A scripted light for recipe meshes: base energy plus the recipe's flicker
/// amplitude, re-evaluated every frame.
/// </summary>
public partial class Engine_FxRecipeLight : OmniLight3D
{
    private float _phase;

    public float BaseEnergy { get; set; } = 1f;

    public Engine_FxRecipeLight() => LightVolumetricFogEnergy = 0f;
    public float Flicker { get; set; }

    public override void _Process(double delta)
    {
        // A zero or negative Flicker leaves LightEnergy at its last value and freezes the phase,
        // so raising Flicker later resumes the wave where it stopped.
        if (Flicker <= 0f)
        {
            return;
        }
        _phase += (float)delta;
        // The weights 0.6 and 0.4 keep the wave within [-1, 1], so energy swings over BaseEnergy ×
        // (1 ± Flicker); Flicker 0.2 gives 0.8 to 1.2 × base.
        float wave = Mathf.Sin(_phase * 23f) * 0.6f + Mathf.Sin(_phase * 7.3f) * 0.4f;
        LightEnergy = BaseEnergy * (1f + Flicker * wave);
    }
}
