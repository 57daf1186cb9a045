using Godot;
using Peldelix.Level;

namespace Peldelix.Models;

/// <summary>
/// Publishes the level's wind as global shader parameters: the direction and factors the grass
/// and foliage shaders read, and the tree wind and clock.
/// </summary>
public static class Engine_SceneWind
{
    private static readonly StringName WindDirectionName = "fable_wind_direction";
    private static readonly StringName WindFactorsName = "fable_wind_factors";
    /// <summary>xyz the wind direction, w the tree speed.</summary>
    private static readonly StringName TreeWindName = "fable_tree_wind";
    /// <summary>x the tree clock, y the tree phase.</summary>
    private static readonly StringName TreeClockName = "fable_tree_clock";
    /// <summary>
    /// NaN never compares equal, so the first pump always publishes direction and factors.
    /// </summary>
    private static Vector3 _direction = new(float.NaN, 0f, 0f);
    private static float? _amplitude, _scale;
    private static Vector2 _factors;
    /// <summary>
    /// The length of (-35, 153), about 156.95.
    /// </summary>
    private static readonly float Row1 = new Vector2(-35f, 153f).Length();

    /// <summary>
    /// Only the first amplitude is kept; later calls are ignored.
    /// </summary>
    public static void NoteAmplitude(float amplitude) => _amplitude ??= amplitude;

    public static void Pump() => Pump(0f);

    /// <param name="worldDelta">World seconds since the previous pump; zero steps the trees
    /// by the atmosphere's own clock.</param>
    public static void Pump(float worldDelta)
    {
        Engine_GuestAtmosphere.Read();
        // Outdoors only; otherwise the no-wind state.
        var direction = Vector3.Zero;
        var factors = Vector2.Zero;
        var wind = Engine_GuestAtmosphere.Wind;
        if (Engine_GuestAtmosphere.SceneUp)
        {
            direction = new Vector3(wind.X, wind.Y, wind.Z);
            // Converted from Z-up to Y-up and scaled by the wind strength.
            Engine_Weather.WindWorld = Engine_GmdSkeleton.ZUpToYUp * (direction * wind.W);
            // The scale is fixed once, from the first wind strength seen after an amplitude is
            // known.
            if (_scale == null && _amplitude is { } amplitude)
                _scale = wind.W * amplitude;
            var scale = _scale ?? 0f;
            // Unit direction and scale 2 give (200 / 400, 200 / 156.95) = (0.5, 1.27). The 1e-10
            // keeps the divisors non-zero.
            factors = new Vector2(100f * scale / ((direction * 400f).Length() + 1e-10f),
                100f * scale / (Row1 + 1e-10f));
        }

        Engine_GuestAtmosphere.StepTrees(worldDelta > 0f
            ? Engine_GuestAtmosphere.InterpolatedSeconds(worldDelta)
            : Engine_GuestAtmosphere.Seconds());
        // Every pump, whether or not the wind changed.
        RenderingServer.GlobalShaderParameterSet(TreeWindName, new Vector4(direction.X, direction.Y,
            direction.Z, Engine_GuestAtmosphere.TreeSpeed));
        RenderingServer.GlobalShaderParameterSet(TreeClockName, new Vector2(
            Engine_GuestAtmosphere.TreeClock, Engine_GuestAtmosphere.TreePhase));

        // Grass and foliage parameters are sent only when they change.
        if (direction == _direction && factors == _factors)
            return;
        _direction = direction;
        _factors = factors;
        RenderingServer.GlobalShaderParameterSet(WindDirectionName, direction);
        RenderingServer.GlobalShaderParameterSet(WindFactorsName, factors);
    }
}
