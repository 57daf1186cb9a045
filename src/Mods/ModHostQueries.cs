using System;
using System.Collections.Generic;
using System.Globalization;

namespace Peldelix.Mods;

public static class ModHostQueries
{
    // Negative, so they can never collide with the ids the script gives its
    // questions (ids 0, 1, 2...) or with the 0 returned when nobody was asked.
    private static long _next;

    private static readonly Dictionary<long, Action<IReadOnlyDictionary<string, object?>>> _pending = new();

    public static int Pending => _pending.Count;

    public static long Ask(
        string what, string arguments,
        Action<IReadOnlyDictionary<string, object?>> answered)
    {
        if (!Host.HostBridge.IsGuestUp)
        {
            // The script is not running; there is nobody to ask and nobody
            // will ever answer, so do not keep the dialog waiting.
            return 0;
        }

        // Pre-decrement makes the first id -1, then -2, and so on.
        var id = --_next;
        _pending[id] = answered;
        Host.HostBridge.PostModCommand(
            string.Create(CultureInfo.InvariantCulture, $"query {id} {what} {arguments}").TrimEnd());
        return id;
    }

    /// <summary>
    /// Routes a "reply query ..." line to the question that asked it.
    /// False when no question is waiting on that id.
    /// </summary>
    public static bool Take(IReadOnlyList<KeyValuePair<string, object?>> fields)
    {
        var id = 0L;
        for (var i = 0; i < fields.Count; i++)
        {
            var (key, value) = fields[i];
            if (key == "id" && value is long number)
            {
                id = number;
            }
        }

        // Rejects 0 (no usable id field) and any non-negative id, which belongs to the script's
        // own questions. The entry is removed before the callback, so a second reply with the same
        // id returns false.
        if (id >= 0 || !_pending.Remove(id, out var answered))
        {
            return false;
        }

        var copy = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (key, value) in fields)
        {
            copy[key] = value;
        }

        answered(copy);
        return true;
    }

    public static void Clear() => _pending.Clear();
}
