/*
 * Names a layer's load state, parses it from text with case ignored, writes it back as an
 * attribute value and tells whether a layer in that state spawns by default.
 */
namespace Peldelix.Gdb;

public enum GdbSaveLoadState
{
    Unknown = 0,
    AlwaysOn,
    InitiallyOn,
    InitiallyOff
}

public static class GdbSaveLoadStateExtensions
{
    public static GdbSaveLoadState ParseLoadState(string? raw)
    {
        // Anything unrecognised, including the text "Unknown" itself, parses to Unknown.
        if (string.IsNullOrEmpty(raw)) return GdbSaveLoadState.Unknown;
        if (raw.Equals("AlwaysOn", StringComparison.OrdinalIgnoreCase)) return GdbSaveLoadState.AlwaysOn;
        if (raw.Equals("InitiallyOn", StringComparison.OrdinalIgnoreCase)) return GdbSaveLoadState.InitiallyOn;
        if (raw.Equals("InitiallyOff", StringComparison.OrdinalIgnoreCase)) return GdbSaveLoadState.InitiallyOff;
        return GdbSaveLoadState.Unknown;
    }

    /// <summary>
    /// Unknown, or any value outside the enum, is written as "InitiallyOff", so it reads back as
    /// InitiallyOff rather than Unknown.
    /// </summary>
    public static string ToXmlAttribute(this GdbSaveLoadState state) => state switch
    {
        GdbSaveLoadState.AlwaysOn => "AlwaysOn",
        GdbSaveLoadState.InitiallyOn => "InitiallyOn",
        GdbSaveLoadState.InitiallyOff => "InitiallyOff",
        _ => "InitiallyOff"
    };

    public static bool SpawnsByDefault(this GdbSaveLoadState state) =>
        state == GdbSaveLoadState.AlwaysOn || state == GdbSaveLoadState.InitiallyOn;
}
