/*
 * Drives retirement of a game region through a per-frame state machine. It waits for zero workers
 * and a later frame, requests a clear-and-collect, then further collections each a frame apart,
 * until three passes finish. Callers feed frame numbers, non-decreasing clock seconds and worker
 * counts to Advance and act on the returned work item. Paused time is excluded from elapsed time,
 * and a bad clock or worker count, a timeout, a collection error or a returning worker ends in a
 * terminal failed stage.
 */
namespace Peldelix.Game;

public sealed class GameRegionRetirement
{
    public readonly record struct Snapshot(string Stage, double ElapsedSeconds, int Workers, int FinalizerPasses, bool NewBuildBlocked, string Error, bool ApplicationPaused, double ExcludedPauseSeconds);
    public const int CollectionPasses = 3;
    public const double TimeoutSeconds = 120.0;
    readonly double _started;
    /// <summary>
    /// Progress may only happen on a frame strictly after the recorded one, hence the +1 here and
    /// in the constructor.
    /// </summary>
    ulong _minimumFrame;
    int _passes, _workers;
    double _elapsed, _lastClock, _pauseStarted, _excludedPauseSeconds;
    bool _applicationPaused;
    string _stage = "waiting-workers", _error = string.Empty;
    public GameRegionRetirement(ulong frame, double seconds, bool applicationPaused = false) { if (!double.IsFinite(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds)); _started = seconds; _lastClock = seconds; _applicationPaused = applicationPaused; _pauseStarted = seconds; _minimumFrame = frame + 1UL; }
    public bool NextCollectionIsLast => _passes == CollectionPasses - 1;
    /// <summary>
    /// An ongoing pause is counted up to the last observed clock, so the reported paused total
    /// grows before the pause ends.
    /// </summary>
    public Snapshot Status => new(_stage, _elapsed, _workers, _passes, _stage != "complete", _error, _applicationPaused, _excludedPauseSeconds + (_applicationPaused ? _lastClock - _pauseStarted : 0.0));
    /// <summary>
    /// The clock is checked even when the pause state does not change, and a clock that goes
    /// backwards fails retirement.
    /// </summary>
    public RegionRetirementWork SetApplicationPaused(bool paused, double seconds) { if (_stage is "complete" or "failed") return RegionRetirementWork.None; if (!ObserveClock(seconds)) return Fail("invalid retirement pause clock"); if (paused == _applicationPaused) return RegionRetirementWork.None; if (paused) _pauseStarted = seconds; else _excludedPauseSeconds += seconds - _pauseStarted; _applicationPaused = paused; return RegionRetirementWork.None; }
    /// <summary>
    /// A null load state counts like any value of 3 or more, and a departing key of 0 matches any
    /// current key.
    /// </summary>
    public static bool PreservePreloadHold(bool inGame, uint? currentKey, uint departingKey, uint? fullLoadState) => inGame && currentKey is uint current && (departingKey == 0 || current != departingKey) && (fullLoadState is >= 3U or null);
    /// <summary>
    /// Max only raises the required frame, so an earlier frame never lowers it.
    /// </summary>
    public void RequireDeletionFrame(ulong frame) => _minimumFrame = Math.Max(_minimumFrame, frame + 1UL);
    /// <summary>
    /// The timeout is waived once the last pass has finished or finishes on this call. While
    /// paused, only an in-progress collection can advance.
    /// </summary>
    public RegionRetirementWork Advance(ulong frame, double seconds, int workers, bool collectionFinished, string collectionError = "") { if (_stage is "complete" or "failed") return RegionRetirementWork.None; _workers = Math.Max(0, workers); if (!ObserveClock(seconds) || workers < 0) return Fail("invalid retirement clock or worker count"); var finalCollectionSettled = _passes == CollectionPasses || (_stage == "collecting" && NextCollectionIsLast && collectionFinished); if (_elapsed >= TimeoutSeconds && !finalCollectionSettled) return Fail($"retirement timed out during {_stage} after {_elapsed:0.00}s ({_workers} worker(s), {_passes} pass(es))"); if (_stage != "waiting-workers" && workers != 0) return Fail("a region producer resumed after retirement was quiescent"); if (_applicationPaused && _stage != "collecting") return RegionRetirementWork.None; if (_stage == "waiting-workers") { if (workers != 0 || frame < _minimumFrame) return RegionRetirementWork.None; _stage = "collecting"; return RegionRetirementWork.ClearAndCollect; } if (_stage == "collecting") { if (!collectionFinished) return RegionRetirementWork.None; if (collectionError.Length != 0) return Fail(collectionError); _passes++; _minimumFrame = frame + 1UL; _stage = "waiting-frame"; return RegionRetirementWork.None; } if (frame < _minimumFrame) return RegionRetirementWork.None; if (_passes == CollectionPasses) { _stage = "complete"; return RegionRetirementWork.Complete; } _stage = "collecting"; return RegionRetirementWork.Collect; }
    RegionRetirementWork Fail(string error) { _stage = "failed"; _error = error; return RegionRetirementWork.Failed; }
    /// <summary>
    /// Example: started at 10, 5 s already excluded, paused since 40, now 50 gives 50 - 10 - 5 - 10
    /// = 25 s elapsed.
    /// </summary>
    bool ObserveClock(double seconds) { if (!double.IsFinite(seconds) || seconds < _lastClock) return false; _lastClock = seconds; _elapsed = seconds - _started - _excludedPauseSeconds - (_applicationPaused ? seconds - _pauseStarted : 0.0); return true; }
}
