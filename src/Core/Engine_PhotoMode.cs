/*
 * Keeps photo mode's eight values in one array indexed in parallel with Settings, Minimum, Maximum
 * and Steps, so reordering one table means reordering all four. Select moves a wrapping cursor,
 * Adjust steps the chosen value, and Display formats it.
 */
using System;

namespace Peldelix.Core;

/// <summary>Photo mode's presentation controls, isolated from any game's input.</summary>
public sealed class Engine_PhotoMode
{
    public static readonly string[] Filters =
    [
        "Original",
        "Vivid",
        "Warm",
        "Cool",
        "Sepia",
        "Monochrome",
        "Noir",
    ];

    public static readonly string[] Settings =
    [
        "Filter", "Field of view", "Camera tilt", "Move speed", "Exposure", "Contrast", "Saturation", "Vignette",
    ];

    private static readonly float[] Minimum = [0, 15, -180, 0.25f, -3, 0.5f, 0, 0];

    private static readonly float[] Maximum = [Filters.Length - 1, 110, 180, 20, 3, 2, 2, 1];
    private static readonly float[] Steps = [1, 2, 2, 0.25f, 0.1f, 0.05f, 0.1f, 0.05f];

    private readonly float[] _values = new float[Settings.Length];

    private bool _toggleHeld;

    public int Selected { get; private set; }

    public float this[int setting] => _values[setting];

    public int Filter => (int)_values[0];

    public Engine_PhotoMode()
    {
        Reset(60f);
    }

    /// <summary>
    /// Edge-detects the chord: holding the key or both sticks returns true on the first call only,
    /// then false until the chord is released.
    /// </summary>
    public bool TogglePressed(bool keyboard, bool leftStick, bool rightStick)
    {
        var chord = keyboard || (leftStick && rightStick);
        var pressed = chord && !_toggleHeld;
        _toggleHeld = chord;
        return pressed;
    }

    public void Reset(float fov)
    {
        _values[0] = 0;
        // A non-finite field of view falls back to 60; a finite one is clamped, so 130 becomes
        // 110.
        _values[1] = float.IsFinite(fov) ? Math.Clamp(fov, Minimum[1], Maximum[1]) : 60f;
        _values[2] = 0;
        _values[3] = 3;
        _values[4] = 0;
        _values[5] = 1;
        _values[6] = 1;
        _values[7] = 0;
        Selected = 0;
    }

    /// <summary>
    /// Adding Settings.Length keeps the remainder non-negative: from 0, a negative direction gives
    /// (0 - 1 + 8) % 8 = 7.
    /// </summary>
    public void Select(int direction) =>
        Selected = (Selected + Math.Sign(direction) + Settings.Length) % Settings.Length;

    public void Adjust(int setting, int direction)
    {
        if ((uint)setting >= _values.Length || direction == 0)
        {
            return;
        }

        var value = _values[setting] + Steps[setting] * Math.Sign(direction);
        // The filter wraps instead of clamping: up from Noir gives (7 + 7) % 7 = 0, Original, and
        // down from 0 gives (-1 + 7) % 7 = 6.
        _values[setting] = setting == 0
            ? ((int)value + Filters.Length) % Filters.Length
            : Math.Clamp(value, Minimum[setting], Maximum[setting]);
    }

    public string Display(int setting) => setting switch
    {
        0 => Filters[Filter],
        1 or 2 => $"{_values[setting]:0}°",
        3 => $"{_values[setting]:0.##} m/s",
        4 => $"{_values[setting]:+0.0;-0.0;0.0} EV",
        _ => $"{_values[setting]:0.00}",
    };
}
