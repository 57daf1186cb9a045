/*
 * Smooths a coarse, wrapping day fraction into a continuous one. It estimates how fast the raw
 * updates advance and moves the smoothed value toward, and slightly past, the latest raw value
 * between them. Large or backward steps snap straight to the raw value, and frozen or zero-delta
 * frames accept small changes directly.
 */
namespace Peldelix.Level;

/// <summary>
/// Sun-clock smoothing. A direct update from the host's coarse time steps is
/// visibly stepped, so this advances only between host updates and accepts
/// any genuine jump.
/// </summary>
public struct SunClockInterpolator
{
    public const float SnapThreshold = 0.004f;

    private bool _initialized;
    private float _lastRawFraction;
    private float _smoothedFraction;
    private float _ratePerSecond;
    private float _elapsedSinceRaw;

    public float Step(float rawFraction, bool frozen, float worldDelta)
    {
        if (!float.IsFinite(rawFraction))
            return _smoothedFraction;

        float raw = Wrap01(rawFraction);
        if (!_initialized)
        {
            _initialized = true;
            _lastRawFraction = raw;
            _smoothedFraction = raw;
            _ratePerSecond = 0f;
            _elapsedSinceRaw = 0f;
            return raw;
        }

        // The shortest wrapped difference treats a move from 0.99 to 0.01 as +0.02, so midnight
        // crossings are not read as backward jumps.
        float signedStep = ShortestSignedDelta(_lastRawFraction, raw);
        if (MathF.Abs(signedStep) > SnapThreshold || signedStep < -0.000001f)
        {
            _lastRawFraction = raw;
            _smoothedFraction = raw;
            _ratePerSecond = 0f;
            _elapsedSinceRaw = 0f;
            return raw;
        }

        if (frozen || worldDelta <= 0f)
        {
            if (MathF.Abs(signedStep) > 0.0000001f)
            {
                _lastRawFraction = raw;
                _smoothedFraction = raw;
                _ratePerSecond = 0f;
                _elapsedSinceRaw = 0f;
            }
            return _smoothedFraction;
        }

        _elapsedSinceRaw += worldDelta;
        // The rate is the raw advance divided by the time since the last raw change, capped at
        // 0.02 per second and blended 65/35 with the previous estimate. For example, an advance of
        // 0.002 over 0.5 s observes a rate of 0.004.
        if (signedStep > 0.0000001f)
        {
            float observedRate = Math.Clamp(
                signedStep / MathF.Max(_elapsedSinceRaw, 0.01f),
                0f,
                0.02f);
            _ratePerSecond = _ratePerSecond <= 0.00000001f
                ? observedRate
                : _ratePerSecond * 0.65f + observedRate * 0.35f;
            _lastRawFraction = raw;
            _elapsedSinceRaw = 0f;
        }
        else if (_elapsedSinceRaw > 0.25f)
        {
            // After 0.25 s without raw progress the rate decays, so the smoothing eases to a stop.
            _ratePerSecond *= MathF.Exp(-10f * worldDelta);
        }

        float remaining = MathF.Max(0f, ShortestSignedDelta(_smoothedFraction, _lastRawFraction));
        float predictiveRate = _ratePerSecond * 0.08f;
        float correctionRate = MathF.Max(0f, _ratePerSecond + (remaining - predictiveRate) * 6f);
        // The step is capped at the remaining lag plus 0.08 s of rate, so the smoothed value leads
        // raw by at most that much.
        float step = MathF.Min(correctionRate * worldDelta, remaining + _ratePerSecond * 0.08f);
        _smoothedFraction = Wrap01(_smoothedFraction + step);
        return _smoothedFraction;
    }

    private static float Wrap01(float v)
    {
        float w = v - MathF.Floor(v);
        // The extra checks catch rounding, such as a tiny negative input whose wrapped value
        // rounds to exactly 1.
        return w < 0f ? w + 1f : w >= 1f ? 0f : w;
    }

    private static float ShortestSignedDelta(float from, float to)
    {
        float d = to - from;
        if (d > 0.5f)
            d -= 1f;
        else if (d < -0.5f)
            d += 1f;
        return d;
    }
}
