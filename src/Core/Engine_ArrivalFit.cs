using System;
using System.Collections.Generic;
using System.Threading;
using Godot;

namespace Peldelix.Core;

/// <summary>Draws one tick-sampled channel along a line fitted through the
/// last few samples it was given, timed by when each arrived rather than by
/// the tick it was stamped with.
///
/// <para>Position and scalar are read, a tenth of a second behind the frame's
/// clock, off the least-squares line through the kept samples against their
/// arrival times; rotation turns between the two samples that bracket that
/// time. Once the source repeats its newest sample and the drawn value has
/// arrived on it, the fit is resting and <see cref="Engine_TickTimeline"/>
/// hands the channel back to its base smoothing. Fits are pooled:
/// <see cref="Rent"/> one per channel and <see cref="Return"/> it when done.</para></summary>
public sealed class Engine_ArrivalFit
{
    /// <summary>Samples the line is fitted through. The setting's text says "the
    /// last few" positions; four span three ticks, a fifth of a second, of a 15 Hz game.</summary>
    const int Kept = 4;
    /// <summary>The line is read a tenth of a second behind the frame's clock.</summary>
    const long BehindUsec = 100_000;
    /// <summary>Marks a sample no frame has seen yet.</summary>
    const long Unstamped = long.MinValue;
    const float RestMetres = 0.001f;
    const float RestSpeed = 0.01f;
    const float RestRadians = 0.001f;
    const float RestScalar = 0.0001f;

    static readonly Stack<Engine_ArrivalFit> Pool = new();
    static long _live;
    static long _stops;

    /// <summary>Fits rented and not yet returned.</summary>
    public static long Live => Interlocked.Read(ref _live);

    /// <summary>Fits that came to rest on their samples.</summary>
    public static long Stops => Interlocked.Read(ref _stops);

    // The kept samples, oldest first.
    readonly Vector3[] _positions = new Vector3[Kept];
    readonly Quaternion[] _rotations = new Quaternion[Kept];
    readonly float[] _scalars = new float[Kept];
    /// <summary>When each kept sample arrived, in microseconds of the caller's clock.</summary>
    readonly long[] _arrivals = new long[Kept];
    int _count;
    /// <summary>The oldest kept sample is the drawn state the fit was seeded with, not yet stamped.</summary>
    bool _drawnSeed;
    bool _still;

    /// <summary>True once the drawn value has arrived at a sample the source holds still.</summary>
    public bool Resting { get; private set; }

    Engine_ArrivalFit() { }

    /// <summary>A fit whose history starts with the drawn state and the newest sample.</summary>
    public static Engine_ArrivalFit Rent(Vector3 target, Quaternion targetRotation, float targetScalar,
        Vector3 drawn, Quaternion drawnRotation, float drawnScalar)
    {
        Engine_ArrivalFit fit;
        lock (Pool)
            fit = Pool.Count > 0 ? Pool.Pop() : new Engine_ArrivalFit();
        Interlocked.Increment(ref _live);
        fit._count = 0;
        fit.Keep(drawn, drawnRotation.Normalized(), drawnScalar);
        fit.Keep(target, targetRotation.Normalized(), targetScalar);
        fit._drawnSeed = true;
        fit._still = false;
        fit.Resting = false;
        return fit;
    }

    public static void Return(Engine_ArrivalFit fit)
    {
        if (fit == null) return;
        Interlocked.Decrement(ref _live);
        lock (Pool)
            Pool.Push(fit);
    }

    /// <summary>Adds a sample to the line. A replay (the source repeating its
    /// newest sample) lets the fit come to rest.</summary>
    public void Observe(Vector3 position, Quaternion rotation, float scalar, bool replay)
    {
        Keep(position, rotation.Normalized(), scalar);
        _still = replay;
        if (!replay) Resting = false;
    }

    /// <summary>Keeps a sample as the newest, dropping the oldest once <see cref="Kept"/> are held.</summary>
    void Keep(Vector3 position, Quaternion rotation, float scalar)
    {
        if (_count == Kept)
        {
            Array.Copy(_positions, 1, _positions, 0, Kept - 1);
            Array.Copy(_rotations, 1, _rotations, 0, Kept - 1);
            Array.Copy(_scalars, 1, _scalars, 0, Kept - 1);
            Array.Copy(_arrivals, 1, _arrivals, 0, Kept - 1);
            _drawnSeed = false;
            _count--;
        }
        _positions[_count] = position;
        _rotations[_count] = rotation;
        _scalars[_count] = scalar;
        _arrivals[_count] = Unstamped;
        _count++;
    }

    /// <summary>Turns everything the fit holds about a vertical axis through <paramref name="pivot"/>.</summary>
    public void TurnAbout(Vector3 pivot, Basis turn, Quaternion spin)
    {
        for (int i = 0; i < _count; i++)
        {
            _positions[i] = pivot + turn * (_positions[i] - pivot);
            _rotations[i] = (spin * _rotations[i]).Normalized();
        }
    }

    /// <summary>Produces the drawn state for one frame.</summary>
    public void Advance(ulong nowUsec, out Vector3 position, out Quaternion rotation, out float scalar)
    {
        int newest = _count - 1;
        if (Resting)
        {
            position = _positions[newest];
            rotation = _rotations[newest];
            scalar = _scalars[newest];
            return;
        }

        // Observe has no clock, so a sample's arrival is the clock of the first frame that sees
        // it (the frame it arrived in). The drawn state the fit was seeded with is stamped with
        // that frame's draw time, so the first frame draws exactly it.
        long now = (long)nowUsec;
        if (_drawnSeed)
        {
            _arrivals[0] = now - BehindUsec;
            _drawnSeed = false;
        }
        for (int i = 0; i < _count; i++)
            if (_arrivals[i] == Unstamped) _arrivals[i] = now;

        // A tenth of a second behind, and never past the newest arrival: nothing later has been
        // stated.
        long at = Math.Min(now - BehindUsec, _arrivals[newest]);

        // The least-squares line through the kept samples against their arrival times, in
        // seconds from the draw time and metres from the newest sample, read at the draw time.
        Vector3 origin = _positions[newest];
        float scalarOrigin = _scalars[newest];
        double meanSeconds = 0.0;
        Vector3 meanOffset = Vector3.Zero;
        double meanScalar = 0.0;
        for (int i = 0; i < _count; i++)
        {
            meanSeconds += (_arrivals[i] - at) * 1e-6;
            meanOffset += _positions[i] - origin;
            meanScalar += _scalars[i] - scalarOrigin;
        }
        meanSeconds /= _count;
        meanOffset /= _count;
        meanScalar /= _count;

        double spread = 0.0;
        Vector3 lean = Vector3.Zero;
        double scalarLean = 0.0;
        for (int i = 0; i < _count; i++)
        {
            double seconds = (_arrivals[i] - at) * 1e-6 - meanSeconds;
            spread += seconds * seconds;
            lean += (_positions[i] - origin - meanOffset) * (float)seconds;
            scalarLean += (_scalars[i] - scalarOrigin - meanScalar) * seconds;
        }
        // Samples that all arrived in one frame give no slope; the line is then their mean.
        Vector3 slope = spread > 1e-12 ? lean / (float)spread : Vector3.Zero;
        double scalarSlope = spread > 1e-12 ? scalarLean / spread : 0.0;
        position = origin + meanOffset - slope * (float)meanSeconds;
        scalar = scalarOrigin + (float)(meanScalar - scalarSlope * meanSeconds);

        // Rotation turns between the samples that arrived either side of the draw time.
        int later = 0;
        while (later < _count && _arrivals[later] <= at) later++;
        if (later == 0)
            rotation = _rotations[0];
        else if (later == _count)
            rotation = _rotations[newest];
        else
        {
            int earlier = later - 1;
            float weight = (float)((double)(at - _arrivals[earlier]) / (_arrivals[later] - _arrivals[earlier]));
            rotation = _rotations[earlier].Slerp(_rotations[later], weight).Normalized();
        }

        if (_still
            && (origin - position).Length() < RestMetres && slope.Length() < RestSpeed
            && rotation.AngleTo(_rotations[newest]) < RestRadians
            && Mathf.Abs(scalarOrigin - scalar) < RestScalar)
        {
            Resting = true;
            Interlocked.Increment(ref _stops);
            position = origin;
            rotation = _rotations[newest];
            scalar = scalarOrigin;
        }
    }
}
