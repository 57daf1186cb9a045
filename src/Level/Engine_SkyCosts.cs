using System;
using System.Text.Json;

namespace Peldelix.Level;

/// <summary>
/// The sky's costs (sky_radiance_lean): whether the sky's reflection map is kept lean, the
/// debug channel's request reader and the switch it flips live.
/// </summary>
public static class Engine_SkyCosts
{
    private static bool? _radianceLean;

    /// <summary>Whether the sky's reflection map is kept at its smallest size.</summary>
    public static bool RadianceLean
    {
        get => _radianceLean ??= Peldelix.Core.Engine_Switches.Flag("sky_radiance_lean", false);
        set => _radianceLean = value;
    }

    /// <summary>
    /// Whether the lean map is held: the switch read once per query, with the inputs it was
    /// decided on kept in <see cref="LastInputs"/>.
    /// </summary>
    public static bool LeanRadianceState
    {
        get
        {
            bool lean = RadianceLean;
            LastInputs = $"lean={lean}";
            return lean;
        }
    }

    /// <summary>The inputs the last <see cref="LeanRadianceState"/> read was decided on.</summary>
    public static string LastInputs { get; private set; } = string.Empty;

    /// <summary>True only while the lean map is held, so nothing is known to read the radiance.</summary>
    public static bool RadianceKnownUnread => LeanRadianceState;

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
