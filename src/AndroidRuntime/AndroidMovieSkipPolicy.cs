using System;

namespace Peldelix.AndroidRuntime;

/// Frame-deadline skip policy for Android movie playback: a video request that
/// stays gated without a presented frame for the dwell time is finished once.
///
/// Each request is identified by its generation; a new generation restarts the
/// dwell timer and allows one more finish.
public sealed class AndroidMovieSkipPolicy
{
    private readonly bool _enabled;
    private readonly double _dwell;
    private bool _haveRequest;
    private bool _attempted;
    private uint _generation;
    private double _requestedAt;

    public AndroidMovieSkipPolicy(bool enabled, double dwellSeconds)
    {
        // The dwell must be finite and between half a second and a minute.
        if (!double.IsFinite(dwellSeconds) || dwellSeconds < 0.5 || dwellSeconds > 60.0)
        {
            throw new ArgumentOutOfRangeException(nameof(dwellSeconds));
        }
        _enabled = enabled;
        _dwell = dwellSeconds;
    }

    /// True when this call should finish the still-gated request. Each request
    /// can finish at most once: after this returns true, further calls for the
    /// same generation return false.
    public bool ShouldFinish(bool wanted, uint generation, bool hasPayload, double monotonicSeconds)
    {
        // A rejected call changes no state, so the dwell timer starts only at the first call that
        // passes every gate.
        if (!_enabled || !wanted || !hasPayload || !double.IsFinite(monotonicSeconds))
        {
            return false;
        }

        // The first qualifying call, or a new generation, restarts the timer and re-allows one
        // finish.
        if (!_haveRequest || generation != _generation)
        {
            _haveRequest = true;
            _generation = generation;
            _requestedAt = monotonicSeconds;
            _attempted = false;
        }

        // Equal dwell suffices; a negative delta never arms.
        if (_attempted || monotonicSeconds - _requestedAt < _dwell)
        {
            return false;
        }

        // With a 2-second dwell and a request at 10.0, this returns false at 11.9, true at 12.0
        // and false at 12.5.
        _attempted = true;
        return true;
    }
}
