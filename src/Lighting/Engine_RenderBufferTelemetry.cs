/*
 * Keeps the latest render-buffer size sample for readers on any thread. Publish checks its inputs
 * and swaps in a new immutable record with an increasing sequence number. Invalid input clears the
 * sample instead.
 */
using System;
using System.Threading;

namespace Peldelix.Lighting;

internal sealed class Engine_RenderBufferTelemetry {
    internal sealed record Sample(
        long Sequence,
        DateTime Utc,
        int InternalWidth,
        int InternalHeight,
        int TargetWidth,
        int TargetHeight,
        uint Views);

    private Sample? _latest;
    private long _sequence;

    internal Sample? Latest => Volatile.Read(ref _latest);

    internal bool Publish(
        int width,
        int height,
        int targetWidth,
        int targetHeight,
        uint views,
        DateTime utc) {
        // Any non-positive size, zero views or a time whose Kind is not Utc clears the sample and
        // returns false. A Local DateTime, for example, is rejected.
        if (width <= 0 || height <= 0 || targetWidth <= 0 || targetHeight <= 0
            || views == 0 || utc.Kind != DateTimeKind.Utc) {
            Clear();
            return false;
        }
        // The sequence rises atomically with each accepted sample, so readers can tell a newer
        // sample from one they have already seen.
        Volatile.Write(
            ref _latest,
            new Sample(
                Interlocked.Increment(ref _sequence),
                utc,
                width,
                height,
                targetWidth,
                targetHeight,
                views));
        return true;
    }

    internal void Clear() {
        Volatile.Write(ref _latest, null);
    }
}
