/*
 * Each frame this pushes the guest's rain and snow into the weather mesh's shader, dimmed by
 * Engine_WeatherShelter. Attach must run before Apply, which does nothing while no material is
 * set. _Process reads the guest weather, ticks the shelter tracker and re-uploads the shelter
 * boxes only when its Version moves. It then scales rain density and snow size by the shelter's
 * Falling before calling Apply. Apply clamps the inputs, turns them into quad counts through
 * Engine_Weather and writes the shader parameters only when a value differs from the last call.
 */
using System;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Models;

namespace Peldelix.Level;

public partial class Engine_WeatherNode : MeshInstance3D
{
    /// <summary>
    /// These cap the counts Apply sends, because the mesh holds only this many quads of each kind.
    /// </summary>
    public int RainCapacity { get; init; }
    public int SnowCapacity { get; init; }
    private ShaderMaterial _material = null!;
    private bool _raining, _snowing;
    private bool _everApplied;
    private float _rainDensity = -1f;
    private float _rainSize = -1f;
    private float _snowFallSpeed = -1f;
    private float _snowSize = -1f;
    /// <summary>
    /// Starts at -1 because Version starts at 0 and only counts up, so the first frame with a
    /// material always uploads the shelter parameters.
    /// </summary>
    private int _shelterVersion = -1;

    public void Attach(ShaderMaterial material)
    {
        _material = material;
        MaterialOverride = material;
    }

    public void Apply(float rainDensity, float rainSize, float snowFallSpeed,
                      float snowSize, string source)
    {
        if (_material == null) return;
        rainDensity = Math.Clamp(rainDensity, 0f, 1f);
        rainSize = Math.Clamp(rainSize, 0f, 4f);
        snowFallSpeed = Math.Clamp(snowFallSpeed, 0f, 6f);
        snowSize = Math.Clamp(snowSize, 0f, 4f);
        // Apply runs every frame, so the shader writes are skipped when
        // the parameters didn't change.
        if (_everApplied && rainDensity == _rainDensity && rainSize == _rainSize
            && snowFallSpeed == _snowFallSpeed && snowSize == _snowSize)
            return;
        _everApplied = true;
        _rainDensity = rainDensity; _rainSize = rainSize;
        _snowFallSpeed = snowFallSpeed; _snowSize = snowSize;
        var rain = Engine_Weather.RainCount(rainDensity, rainSize);
        var snow = Engine_Weather.SnowCount(snowFallSpeed, snowSize);
        // For example, density 1 gives 15000 rain and stays under the cap, while density 0.04 is
        // under the 0.05 gate and gives 0 rain.
        rain = Math.Min(rain, RainCapacity);
        snow = Math.Min(snow, SnowCapacity);
        // Size and speed are floored at 0.15, so the shader never gets zero-sized or motionless
        // particles. Turning weather off comes from a count of 0.
        _material.SetShaderParameter("rain_p", new Vector4(rain, Mathf.Max(rainSize, 0.15f), 14f, 0.34f));
        _material.SetShaderParameter("snow_p", new Vector4(snow, Mathf.Max(snowSize, 0.15f), Mathf.Max(snowFallSpeed, 0.15f), 1f));
        Visible = rain > 0 || snow > 0;
        // The log fires only when rain or snow switches on or off, not on every density change.
        if (rain > 0 != _raining || snow > 0 != _snowing)
        {
            _raining = rain > 0;
            _snowing = snow > 0;
            GD.Print($"[weather] {source}: {rain} rain (density {rainDensity:0.00}), {snow} snow (size {snowSize:0.00}, speed {snowFallSpeed:0.00})");
        }
    }

    /// <summary>
    /// The shelter state is static, so it is cleared here to keep a later level from starting with
    /// a stale building or box.
    /// </summary>
    public override void _ExitTree() => Engine_WeatherShelter.Reset();

    public override void _Process(double delta)
    {
        // Classic look hides the weather; _everApplied resets so the next
        // weather state re-applies.
        if (Engine_ClassicMaterial.Active)
        {
            Visible = false;
            _everApplied = false;
            return;
        }
        // Without guest weather the last applied state stays on screen.
        if (HostBridge.Weather() is not { } w) return;
        Engine_WeatherShelter.Tick((float)delta);
        if (_shelterVersion != Engine_WeatherShelter.Version && _material != null)
        {
            _shelterVersion = Engine_WeatherShelter.Version;
            _material.SetShaderParameter("shelter_on", Engine_WeatherShelter.HasBox ? 1f : 0f);
            _material.SetShaderParameter("shelter_box", Engine_WeatherShelter.ToBox);
            _material.SetShaderParameter("shelter_on_second", Engine_WeatherShelter.HasBoxTwo ? 1f : 0f);
            _material.SetShaderParameter("shelter_box_second", Engine_WeatherShelter.ToBoxTwo);
        }
        // Scaling snow size below the 0.05 gate turns snow off in SnowCount, just as low density
        // does for rain.
        var inside = Engine_WeatherShelter.Falling;
        Apply(w.RainDensity * inside, w.RainSize, w.SnowFallSpeed, w.SnowSize * inside, "guest");
    }
}
