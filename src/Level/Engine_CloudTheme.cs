/*
 * Decoded cloud settings for a level. A CloudTheme owns a fixed array of four CloudLayerTheme
 * objects, and each layer pairs Has flags with the values they guard. Engine_Clouds.Build and
 * Update read these objects, and only layers that are enabled, have a density map and have a
 * transparency above zero get a quad.
 */
using Godot;
using Peldelix.Core;

namespace Peldelix.Level;

/// <summary>
/// A level's decoded classic clouds: the settings of its four cloud layers.  Only the tracks
/// present are decoded.
/// </summary>
public sealed class CloudLayerTheme
{
    public bool Enabled { get; set; }
    public bool HasDensityMap { get; set; }
    public bool HasPosition { get; set; }
    public bool HasSize { get; set; }
    public bool HasTextureScale { get; set; }
    public bool HasVelocity { get; set; }
    public bool HasHeight { get; set; }
    public bool HasTransparency { get; set; }
    public bool HasBrightness { get; set; }
    public bool HasAmbient { get; set; }
    public bool HasNormalStrength { get; set; }
    public bool HasTranslucencyStrength { get; set; }
    public uint DensityMapHash { get; set; }
    public float PositionX { get; set; }
    public float PositionY { get; set; }
    public float SizeX { get; set; }
    public float SizeY { get; set; }
    /// <summary>
    /// The 0.001 default is what Build uploads as the UV scale of uniform uv_scale_offset whenever
    /// nothing overwrites it.
    /// </summary>
    public float TextureScaleX { get; set; } = 0.001f;
    public float TextureScaleY { get; set; } = 0.001f;
    public float VelocityX { get; set; }
    public float VelocityY { get; set; }
    public float Height { get; set; }
    public float Transparency { get; set; }
    public float Brightness { get; set; }
    public float AmbientLight { get; set; }
    public float NormalStrength { get; set; }
    public float TranslucencyStrength { get; set; }

    /// <summary>
    /// Every member is a bool, uint or float, so the memberwise copy shares no state with the
    /// original.
    /// </summary>
    public CloudLayerTheme Clone() => (CloudLayerTheme)MemberwiseClone();
}

public sealed class CloudTheme
{
    public bool HasAny { get; set; }
    /// <summary>
    /// Build returns null at once when this is 0, without looking at the layers; otherwise it only
    /// appears in Build's log line.
    /// </summary>
    public int LayerCount { get; set; }
    /// <summary>
    /// Exactly four layers always exist. Build iterates Layers.Length, and Update rejects parsed
    /// indices outside it.
    /// </summary>
    public CloudLayerTheme[] Layers { get; } = { new(), new(), new(), new() };
    public float SourceTimeOfDay { get; set; } = -1f;
}
