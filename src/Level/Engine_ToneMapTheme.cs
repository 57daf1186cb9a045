using System;

namespace Peldelix.Level;

/// <summary>
/// One theme's worth of tone-map values: a present-flag and a live float per param.
/// </summary>
public sealed class ToneMapTheme
{
    /// <summary>
    /// Defaults and FieldHashes are indexed in enum order and must have exactly ParamCount (38)
    /// entries. A param added before ToneMapParam.Count needs both tables updated.
    /// </summary>
    public const int ParamCount = (int)ToneMapParam.Count;
    /// <summary>Seconds into the active timeline this theme was recorded at (-1 when not a real time of day).</summary>
    public float SourceTimeOfDay { get; set; } = -1f;

    public bool[] Present { get; } = new bool[ParamCount];
    /// <summary>
    /// Starts as a copy of Defaults, so params a theme never sets read the engine default, and
    /// writes to one theme never reach the shared static table.
    /// </summary>
    public float[] V { get; } = (float[])Defaults.Clone();
    public bool HasAny { get; set; }

    /// <summary>Engine defaults for params the themes leave unset.</summary>
    public static readonly float[] Defaults =
    {
        0.01f, 0.45f, 0f, 0.001f, 0.5f, 0.999f, 0f, 2f, 32f, 1f,
        0.1f, 0.15f, 0.3f, 0.9f, 1f, 4f, 0.2f, 0.01f, 0f, 0.15f,
        0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.2f, 0.87f, 0.935f,
        1.4f, 0.9f, 1f, 5f, 6f, 60f, 0f, 0f,
    };

    /// <summary>
    /// The enum is cast straight to an index, so a value outside 0..37 throws
    /// IndexOutOfRangeException.
    /// </summary>
    public float this[ToneMapParam param]
    {
        get => V[(int)param];
        set => V[(int)param] = value;
    }

    public bool IsPresent(ToneMapParam param) => Present[(int)param];

    /// <summary>Per-parameter name hash, indexed in ToneMapParam order.</summary>
    public static readonly uint[] FieldHashes =
    {
        0x8CFC8E0Bu, 0x8CFF48DAu, 0xF8759F93u, 0xF8C7DC9Fu, 0x19E6701Fu,
        0xE7ED3001u, 0x764DDEBFu, 0x46F8F7BAu, 0x4D7CF2C8u, 0xD8307020u,
        0x76DA55FFu, 0xF93A84D6u, 0x08DAFD90u, 0x0CCF2A5Bu, 0xAC1D43B5u,
        0x29190CAAu, 0xECA73689u, 0xE7F3EABEu, 0xF3ADF073u, 0xCC8CE6F7u,
        0x30042E1Bu, 0x30042E18u, 0x48857310u, 0x5B748069u, 0x6A5BB2AAu,
        0xC452018Cu, 0x6F2F9C27u, 0x1B39E8FAu, 0x82D8E57Au, 0xAC7AE46Fu,
        0xAA18CDEBu, 0x5EF04B5Bu, 0x08B67B97u, 0x458B0070u, 0xA2A4EB86u,
        0x1EE3FFAEu, 0xA2E867ACu, 0x1D782F5Fu,
    };

    public static uint HashOf(ToneMapParam param) => FieldHashes[(int)param];
    public static float DefaultOf(ToneMapParam param) => Defaults[(int)param];

    /// <summary>
    /// Copies the arrays element by element, so the clone shares no array with this theme.
    /// </summary>
    public ToneMapTheme Clone()
    {
        var copy = new ToneMapTheme { HasAny = HasAny, SourceTimeOfDay = SourceTimeOfDay };
        Array.Copy(Present, copy.Present, ParamCount);
        Array.Copy(V, copy.V, ParamCount);
        return copy;
    }

    /// <summary>Copies every field in place.</summary>
    public void CopyFrom(ToneMapTheme other)
    {
        // Present and V are get-only, so their existing arrays are overwritten rather than
        // replaced. Any references held to them see the new values.
        HasAny = other.HasAny;
        SourceTimeOfDay = other.SourceTimeOfDay;
        Array.Copy(other.Present, Present, ParamCount);
        Array.Copy(other.V, V, ParamCount);
    }
}
