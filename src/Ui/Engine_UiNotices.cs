using System;
using System.Collections.Generic;

namespace Peldelix.Ui;

/// <summary>queued modal boxes, settled FIFO by the installed tick.</summary>
public static class Engine_UiNotices
{
    public const string ModBoxName = "PeldelixModNotice";
    public const float DefaultSeconds = 5f;

    /// <summary>bounded so a runaway producer cannot grow the queue forever.</summary>
    public const int MaxQueued = 16;

    /// <summary>The displayed notice, null while the surface is free.</summary>
    public static Notice Current { get; private set; }

    public static int Queued => _queue.Count;

    /// <summary>Queues a box and returns it; it displays once the surface is
    /// free. Past <see cref="MaxQueued"/> the oldest waiter settles with
    /// outcome -1.</summary>
    public static Notice Post(
        uint id,
        int player,
        string title,
        string text,
        float seconds,
        string boxName = ModBoxName,
        Action<int> done = null
    )
    {
        // Zero or negative seconds fall back to DefaultSeconds, so 0 becomes 5.
        Notice notice = new(
            id,
            player,
            Engine_UiModRequest.Body(title, text),
            seconds > 0f ? seconds : DefaultSeconds,
            boxName,
            done
        );

        // Evicts the oldest waiters until there is room, so a 17th post settles the oldest with
        // -1; the displayed notice does not count.
        while (_queue.Count >= MaxQueued)
        {
            _queue.Dequeue().Done?.Invoke(-1);
        }

        _queue.Enqueue(notice);
        return notice;
    }

    /// <summary>Promotes the next queued notice when the surface is free and
    /// returns it for display, or null if nothing is waiting.</summary>
    public static Notice TakeNext()
    {
        if (Current != null || _queue.Count == 0)
        {
            return null;
        }

        Current = _queue.Dequeue();
        return Current;
    }

    /// <summary>Settles the displayed notice with <paramref name="outcome"/>
    /// (0 timeout, 1 advance, -1 removed/flushed) and frees the surface.</summary>
    public static void Finish(int outcome)
    {
        // Current is cleared before the callback runs, so a callback that calls TakeNext or Post
        // sees a free surface and its promotion is not wiped afterwards.
        Notice notice = Current;
        Current = null;
        notice?.Done?.Invoke(outcome);
    }

    /// <summary>Settles the displayed notice and every queued one with -1.</summary>
    public static void Clear()
    {
        // With no displayed notice this settles nothing.
        Finish(-1);
        while (_queue.Count != 0)
        {
            _queue.Dequeue().Done?.Invoke(-1);
        }
    }

    private static readonly Queue<Notice> _queue = new();

    public sealed record Notice(
        uint Id,
        int Player,
        string Body,
        float Seconds,
        string BoxName,
        Action<int> Done
    );
}
