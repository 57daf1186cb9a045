/*
 * Reads an optional boolean flag from a JSON request and holds a process-wide switch that starts
 * enabled.
 */
using System;
using System.Text.Json;

namespace Peldelix.Fx;

internal static class Engine_FxGeometryWork
{
    internal static bool? ReadRequest(JsonElement request)
    {
        // An absent property gives null, so callers can tell "not sent" from false.
        if (!request.TryGetProperty("fxBulkGeometry", out var v)) return null;
        if (v.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw new ArgumentException("fxBulkGeometry must be a boolean.");
        return v.GetBoolean();
    }

    internal static bool Enabled = true;
}
