using System;
using System.Text.Json;

namespace Peldelix.Level;

/// <summary>
/// The sky's costs (sky_radiance_lean): whether the sky's reflection map is kept lean. Only what
/// the debug channel's render op calls stands here so far: reading its request, and the switch
/// it flips live.
/// </summary>
public static class Engine_SkyCosts
{
    /// <summary>Whether the sky's reflection map is kept at its smallest size.</summary>
    public static bool RadianceLean { get; set; }

    /// <summary>
    /// A boolean property of a request, or null when the request does not name it.
    /// </summary>
    internal static bool? ReadRequest(JsonElement request, string key)
    {
        if (!request.TryGetProperty(key, out var property)) { return null; }
        if (property.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) {
            throw new ArgumentException(key + " must be a boolean.");
        }
        return property.GetBoolean();
    }
}
