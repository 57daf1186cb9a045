/*
 * Reads treeDiagnosticDistance from a JSON request and first restores every instance it hid
 * before. For a non-zero distance, it then hides visible tree LOD1 models farther away than that
 * value by calling publish. It remembers each one's prior visibility so the next request can undo
 * the hiding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Peldelix.Core;

/// <summary>
/// Diagnostic that hides visible tree LOD1 instances beyond a requested distance.
/// </summary>
internal sealed class Engine_TreeDistanceDiagnostic
{
    /// <summary>
    /// Maps an instance id to the visibility it had before hiding; always true, since only visible
    /// entries are added.
    /// </summary>
    private readonly Dictionary<ulong, bool> _saved = [];

    internal int Metres { get; private set; }

    internal int Hidden => _saved.Count;

    internal void ApplyRequest(
        JsonElement request,
        Func<IEnumerable<Entry>> capture,
        Action<ulong, bool> publish)
    {
        JsonElement element;
        if (!request.TryGetProperty("treeDiagnosticDistance", out element))
        {
            return;
        }
        // Invalid values throw before any restore, so the previous hiding stays in effect; for
        // example, 50 and 12.5 throw, while 0 and 250 pass.
        if (element.ValueKind != JsonValueKind.Number
            || !element.TryGetInt32(out var value)
            || (value != 0 && (value is < 100 or > 1000)))
        {
            throw new JsonException("treeDiagnosticDistance must be zero or an integer from 100 through 1000.");
        }
        // Restore before recapturing so only the selected instances are hidden.
        foreach (var (id, visible) in _saved)
        {
            publish(id, visible);
        }
        _saved.Clear();
        Metres = 0;
        if (value == 0)
        {
            return;
        }
        foreach (var entry in capture())
        {
            var path = entry.Path.Replace('\\', '/');
            // With value 250, "Props\PineTree_LOD1.mdl" at distance 300 yields the file
            // "PineTree_LOD1.mdl" and is hidden, but at exactly 250 it stays visible.
            var file = path[(path.LastIndexOf('/') + 1)..];
            // TryAdd is checked last, so an id listed twice by capture is stored and hidden only
            // once.
            if (file.Contains("tree", StringComparison.OrdinalIgnoreCase)
                && file.EndsWith("_LOD1.mdl", StringComparison.OrdinalIgnoreCase)
                && entry.Visible
                && double.IsFinite(entry.Distance)
                && entry.Distance > value
                && _saved.TryAdd(entry.Id, entry.Visible))
            {
                publish(entry.Id, false);
            }
        }
        // Set last, so Metres stays 0 if capture or publish throws.
        Metres = value;
    }

    internal readonly record struct Entry(
        ulong Id,
        string Path,
        bool Visible,
        double Distance);
}
