namespace Peldelix.Gdb;

/// <summary>
/// Draw settings read from a record's appearance: distances, fade factors and the LOD and shadow model hashes.
/// </summary>
public readonly record struct GdbDrawSettings(
    float MaxDrawDistance,
    float FadeRangeFactor,
    float LodDistance,
    float BillboardDistance,
    float FadeInDistance,
    float FadeInRangeFactor,
    uint LodModelHash,
    uint ShadowModelHash);
