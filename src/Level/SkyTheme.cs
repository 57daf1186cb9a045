/*
 * Decoded sky, fog, sun, moon and main-light settings for a level. Has flags sit beside values
 * that start at fixed defaults. Colour and elevation values are get-only arrays, so writers change
 * their elements and never replace the arrays. The texture hashes start at 0, which
 * Engine_EnvironmentTextures.ResolvePath turns into null, so no texture resolves until a hash is
 * set.
 */
using Godot;
using Peldelix.Core;

namespace Peldelix.Level;

/// <summary>
/// A level's decoded sky settings.  Only the tracks present are decoded, so the defaults
/// survive for the rest.
/// </summary>
public sealed class SkyTheme
{
    /// <summary>
    /// A single summary flag, separate from the per-track Has flags.
    /// </summary>
    public bool HasAny { get; set; }
    public bool HasSkyColour { get; set; }
    public bool HasComplementaryColour { get; set; }
    public bool HasSunsetColour { get; set; }
    public bool HasFogColour { get; set; }
    public bool HasSunIntensity { get; set; }
    public bool HasRayleigh { get; set; }
    public bool HasMie { get; set; }
    public bool HasComplementaryBias { get; set; }
    public bool HasNearFog { get; set; }
    public bool HasFarFog { get; set; }
    public bool HasNearDistance { get; set; }
    public bool HasNearDensity { get; set; }
    public bool HasFarDistance { get; set; }
    public bool HasFarDensity { get; set; }
    public bool HasCloseFogMaxDistance { get; set; }
    public bool HasFoggingStart { get; set; }
    public bool HasSunAxis { get; set; }
    public bool HasMoonAxis { get; set; }
    public bool HasMoonParams { get; set; }
    public bool HasStarBrightness { get; set; }
    public bool HasMainLightColour { get; set; }
    public bool HasSkyOverlayTexture { get; set; }
    public bool HasMoonTexture { get; set; }
    public bool HasMoonGlareTexture { get; set; }
    public bool HasSunDiscTexture { get; set; }
    public bool HasSunBeamsTexture { get; set; }
    public bool HasSunGlareTexture { get; set; }
    public bool HasSunDiscParams { get; set; }
    public bool HasSunDiscColour { get; set; }
    public bool HasSunBeams { get; set; }
    public bool HasSunGlare { get; set; }
    public bool HasMainLightElevation { get; set; }
    /// <summary>
    /// Each colour is an RGB triple. The array reference cannot be reassigned, so any holder of it
    /// sees later in-place edits.
    /// </summary>
    public float[] SkyColour { get; } = { 0.42f, 0.56f, 0.76f };
    public float[] ComplementaryColour { get; } = { 0.72f, 0.64f, 0.54f };
    public float[] SunsetColour { get; } = { 1f, 0.47f, 0.22f };
    public float[] FogColour { get; } = { 0.48f, 0.55f, 0.62f };
    public float SunIntensity { get; set; } = 1f;
    public float Rayleigh { get; set; } = 1f;
    public float Mie { get; set; } = 1f;
    public float ComplementaryBias { get; set; } = 0.35f;
    public float NearDistance { get; set; } = 10f;
    public float NearDensity { get; set; } = 0.3f;
    public float FarDistance { get; set; } = 100f;
    public float FarDensity { get; set; } = 0.3f;
    public float CloseFogMaxDistance { get; set; } = 100f;
    /// <summary>
    /// The 1e6 default sits far beyond the 100 defaults of FarDistance and CloseFogMaxDistance.
    /// </summary>
    public float FoggingStart { get; set; } = 1e6f;
    public float SunAxisXyRotation { get; set; }
    public float SunAxisZOffset { get; set; }
    /// <summary>
    /// Sun and moon axis elevations share the same 26 default.
    /// </summary>
    public float SunAxisElevation { get; set; } = 26f;
    public float LightRigXyRotation { get; set; }
    public float MainLightTimeFactor { get; set; } = 1f;
    /// <summary>
    /// Four-element array, sized unlike the RGB triples.
    /// </summary>
    public float[] MainLightElevation { get; } = { 50f, 20f, 70f, 20f };
    public float[] MainLightColour { get; } = { 1f, 1f, 1f };
    public float MoonIntensity { get; set; } = 1f;
    public float MoonSize { get; set; } = 1f;
    public float MoonGlareSize { get; set; } = 1f;
    /// <summary>
    /// Moon glare, sun beams and sun glare intensities default to 0, while their sizes default to
    /// 1.
    /// </summary>
    public float MoonGlareIntensity { get; set; }
    public float MoonTransparency { get; set; } = 1f;
    public float MoonAxisZOffset { get; set; }
    public float MoonAxisXyRotation { get; set; }
    public float MoonAxisElevation { get; set; } = 26f;
    public float StarBrightness { get; set; }
    public float[] SunDiscColour { get; } = { 1f, 1f, 1f };
    public float SunDiscSize { get; set; } = 1f;
    public float SunDiscIntensity { get; set; } = 1f;
    public float SunBeamsWidth { get; set; } = 1f;
    public float SunBeamsHeight { get; set; } = 1f;
    public float SunBeamsIntensity { get; set; }
    public float SunGlareSize { get; set; } = 1f;
    public float SunGlareIntensity { get; set; }
    /// <summary>
    /// 0 is one of the values ResolvePath rejects, so an unset hash yields no texture.
    /// </summary>
    public uint SkyOverlayTextureHash { get; set; }
    public uint MoonTextureHash { get; set; }
    public uint MoonGlareTextureHash { get; set; }
    public uint SunDiscTextureHash { get; set; }
    public uint SunBeamsTextureHash { get; set; }
    public uint SunGlareTextureHash { get; set; }
    public float SourceTimeOfDay { get; set; } = -1f;
    /// <summary>
    /// Starts at 0; nothing in this class changes it.
    /// </summary>
    public int Revision { get; set; }
}
