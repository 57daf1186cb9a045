using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Host;

namespace Peldelix.Mods
{
    /// <summary>
    /// Bounded store for Lua failures raised in mod sandboxes, filled from
    /// <see cref="HostBridge.DrainModErrors"/>. The ring trims by count.
    /// </summary>
    public static class ModErrors
    {
        /// <summary>
        /// Once the ring holds 500 entries, each new entry evicts the oldest.
        /// </summary>
        public const int Capacity = 500;

        /// <summary>
        /// Guards both Ring and _sequence, so sequence numbers and ring order always agree.
        /// </summary>
        private static readonly object Gate = new();
        private static readonly Queue<Entry> Ring = new();
        private static long _sequence;

        /// <summary>
        /// One recorded failure. Seq is monotonic across the process lifetime;
        /// callers that want since-a-point semantics keep a watermark and compare.
        /// </summary>
        public sealed record Entry(long Seq, DateTime Time, string Mod, string Text);

        /// <summary>
        /// Read under the lock because a 64-bit read is not guaranteed atomic on 32-bit runtimes.
        /// </summary>
        public static long Sequence { get { lock (Gate) return _sequence; } }

        /// <summary>
        /// Drain the pending error lines into the ring and forward them to Godot's output.
        /// All lines drained in one call share a single timestamp.
        /// </summary>
        public static void Pump()
        {
            // Draining happens outside the lock, so the lock is held only while the ring is
            // updated.
            var lines = HostBridge.DrainModErrors();
            if (lines.Count == 0) return;

            DateTime now = DateTime.Now;
            lock (Gate)
            {
                foreach (string raw in lines)
                {
                    // Strips the CR left by CRLF line endings. Blank lines take no sequence
                    // number.
                    string line = raw.TrimEnd('\r');
                    if (line.Length == 0) continue;

                    var (mod, text) = Split(line);
                    // Pre-increment makes the first Seq 1, so a watermark of 0 returns every
                    // retained entry.
                    Ring.Enqueue(new Entry(++_sequence, now, mod, text));
                    while (Ring.Count > Capacity) Ring.Dequeue();

                    // The warning carries the whole original line, not the split form.
                    GD.PushWarning($"[mods] lua error: {line}");
                }
            }
        }

        /// <summary>Entries with Seq greater than the watermark, oldest first.</summary>
        public static List<Entry> Recent(long sinceSequence)
        {
            var result = new List<Entry>();
            lock (Gate)
            {
                // Entries already evicted cannot be returned, so an old watermark can miss
                // failures without any sign of it.
                foreach (Entry e in Ring)
                    if (e.Seq > sinceSequence) result.Add(e);
            }
            return result;
        }

        /// <summary>
        /// Split a "name: message" line into its source and text. An "event N" source
        /// is replaced by the Lua name of the ModApi event whose kind is N, when found.
        /// Lines without a ": " separator after a non-empty prefix are attributed to "mods".
        /// </summary>
        private static (string Mod, string Text) Split(string line)
        {
            // Splits only at the first ": ". For example, "foo: a: b" gives ("foo", "a: b").
            int sep = line.IndexOf(": ", StringComparison.Ordinal);
            // Also covers a line starting with ": ", where the prefix would be empty.
            if (sep <= 0) return ("mods", line);

            string mod = line.Substring(0, sep);
            string rest = line.Substring(sep + 2);
            if (mod.StartsWith("event ", StringComparison.Ordinal)
                && int.TryParse(mod.AsSpan("event ".Length), out int kind))
            {
                // When no event has that kind, the source stays as "event N".
                foreach (ModApiEvent e in ModApi.Events)
                    if (e.Kind == kind) return ($"handler for \"{e.LuaName}\"", rest);
            }
            return (mod, rest);
        }
    }
}
