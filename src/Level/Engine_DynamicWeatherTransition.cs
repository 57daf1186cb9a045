using System;

namespace Peldelix.Level;

/// <summary>
/// Timed, eased mix from the current weather state to a target state.
/// </summary>
public sealed class Engine_DynamicWeatherTransition
{
    /// <summary>The current value. Advance moves it toward the target over the remaining time.</summary>
    public DynamicWeatherState Value { get; private set; }

    private DynamicWeatherState _from;

    private DynamicWeatherState _target;

    private double _elapsed;

    private double _duration;

    public Engine_DynamicWeatherTransition(DynamicWeatherState initial)
    {
        // Value, start and target begin equal, and a zero duration makes Advance a no-op until
        // Begin.
        Value = _from = _target = initial.Sanitized();
    }

    /// <summary>
    /// Starts a change from the current Value. Zero or invalid seconds apply it immediately; the same target with a
    /// positive time keeps the running mix.
    /// </summary>
    public void Begin(DynamicWeatherState target, float seconds)
    {
        target = target.Sanitized();
        // Re-requesting the running target keeps its timing. A zero or invalid time still falls
        // through and snaps.
        if (_target.Equals(target) && float.IsFinite(seconds) && seconds > 0f)
        {
            return;
        }

        // Starting from the current Value lets an interrupted change go on from the blended state
        // without a jump.
        _from = Value;
        _target = target;
        _elapsed = 0f;
        _duration = float.IsFinite(seconds) ? Math.Max(seconds, 0f) : 0f;
        if (_duration == 0f)
        {
            Value = _target;
        }
    }

    /// <summary>One step toward the target, eased to be slow at the start and the end.</summary>
    public void Advance(float seconds)
    {
        if (!float.IsFinite(seconds) || seconds <= 0f || _elapsed >= _duration)
        {
            return;
        }

        _elapsed = Math.Min(_elapsed + seconds, _duration);
        float raw = (float)(_elapsed / _duration);
        // Smoothstep: raw 0.25 gives 0.15625, raw 0.5 gives 0.5, raw 1 gives 1.
        float t = raw * raw * (3f - 2f * raw);
        Value = DynamicWeatherState.Lerp(_from, _target, t);
    }
}
