using System.Text.Json;
using System.Runtime.InteropServices;
using Godot;
namespace Peldelix.Fx;

/// <summary>
/// Packs a cloud's per-vertex attributes into a byte layout instead of the
/// stock float layout.
/// </summary>
internal static class Engine_FxSurfacePacker
{
    /// <summary>The kill switch for the packed layout.</summary>
    internal static bool Enabled = true;

    /// <summary>Request key fxPackedWrites: null when absent, otherwise the requested boolean.</summary>
    internal static bool? ReadRequest(JsonElement request)
    {
        // An absent key yields null, kept distinct from an explicit false.
        if (!request.TryGetProperty("fxPackedWrites", out JsonElement flag))
        {
            return null;
        }
        // Only JSON true or false is accepted; a string "true" or the number 1 throws instead of
        // being coerced.
        if (flag.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new ArgumentException("fxPackedWrites must be a boolean.");
        }
        return flag.GetBoolean();
    }

    /// <summary>The packed layout.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByteAttributes
    {
        /// <summary>
        /// Pack = 4 and field order fix the byte layout: 4 + 8 + 8 + 16 = 36 bytes per vertex,
        /// against 16 + 8 + 8 + 16 = 48 for FloatAttributes.
        /// </summary>
        internal uint Colour; // RGBA8, NORMALIZED: the shader's rgba/255.
        internal Vector2 Uv;
        internal Vector2 Offset;
        internal Vector4 Motion;
    }

    /// <summary>The stock layout: float colour, texcoord, offset and motion.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct FloatAttributes
    {
        internal Color Colour;
        internal Vector2 Uv;
        internal Vector2 Offset;
        internal Vector4 Motion;
    }
}
