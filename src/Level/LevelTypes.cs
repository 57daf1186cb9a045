/*
 * Declares level-wide enumerations and constant tables: aurora and weather modes, weather presets,
 * node, prop and tone-map parameter kinds, fixed unsigned 32-bit keys for environment fields, and
 * integer indices for water theme parameters. The enums all number from zero in declaration order,
 * and LevelNodeCategory is stored in a byte. The two Count members give table sizes that follow
 * from the members before them.
 */
namespace Peldelix.Level;

/// <summary>
/// Auto is the zero member and so the default value.
/// </summary>
public enum DynamicAuroraMode
{
    Auto,
    On,
    Off,
}

/// <summary>
/// Fixed is the default; None is the last member with value 3, not zero, so a field left unset
/// reads as Fixed.
/// </summary>
public enum DynamicWeatherMode
{
    Fixed,
    Theme,
    Random,
    None,
}

/// <summary>
/// Theme here is 0 while DynamicWeatherMode.Theme is 1, so casting DynamicWeatherMode.Theme to this
/// enum yields Clear (1), not Theme (0).
/// </summary>
public enum DynamicWeatherPreset
{
    Theme,
    Clear,
    PartlyCloudy,
    Cloudy,
    Overcast,
    Rain,
    Storm,
    Snow,
    Fog,
    LightRain,
    LightSnow,
    Blizzard,
}

/// <summary>
/// Fixed unsigned 32-bit keys named after environment records and fields, where Null has the same
/// value as GdbHash.Null. Several related names have consecutive values: Layer1 to Layer4 run from
/// 1784088897 to 1784088900, and each X/Y pair, such as PositionX and PositionY or SizeX and SizeY,
/// differs by one with X first.
/// </summary>
public static class EnvHash
{
    public const uint Null = 2166136261u;
    public const uint Clouds = 1949893743u;
    public const uint Layer1 = 1784088897u;
    public const uint Layer2 = 1784088898u;
    public const uint Layer3 = 1784088899u;
    public const uint Layer4 = 1784088900u;
    public const uint DensityMap = 327293823u;
    public const uint PositionX = 510833380u;
    public const uint PositionY = 510833381u;
    public const uint SizeX = 2617330894u;
    public const uint SizeY = 2617330895u;
    public const uint TextureScaleX = 176922660u;
    public const uint TextureScaleY = 176922661u;
    public const uint VelocityX = 1558382400u;
    public const uint VelocityY = 1558382401u;
    public const uint Height = 4101877792u;
    public const uint Transparency = 943708979u;
    public const uint NormalStrength = 3048255123u;
    public const uint TranslucencyStrength = 290351025u;
    public const uint Brightness = 3293708684u;
    public const uint AmbientLight = 366809233u;
    public const uint LevelData = 306154237u;
    public const uint EnvThemeGlobal = 2920790360u;
    public const uint EnvironmentThemeDaySet = 138652481u;
    public const uint Theme = 3044946576u;
    public const uint TimeOfDay = 2535703241u;
    public const uint Sky = 606125988u;
    public const uint Lighting = 185936989u;
    public const uint Fogging = 3723848858u;
    public const uint Wind = 3190310995u;
    public const uint GroundMist = 1705670927u;
    public const uint SunRecord = 639681389u;
    public const uint ToneMappingRecord = 3814581541u;
    public const uint DepthOfFieldRecord = 1952219377u;
    public const uint Red = 975380850u;
    public const uint Green = 1619826578u;
    public const uint Blue = 2979077321u;
    public const uint Factor = 3206666864u;
    public const uint SunIntensity = 3362308316u;
    public const uint SkyBetaRayleighMultiplier = 1501786944u;
    public const uint SkyBetaMieMultiplier = 3623621164u;
    public const uint SkyColour = 3616173632u;
    public const uint SkyComplementaryColour = 1555960930u;
    public const uint SkyComplementaryColourBias = 765512073u;
    public const uint SunsetColour = 2305974967u;
    public const uint SkyOverlayTexture = 4173389205u;
    public const uint MoonTexture = 551063363u;
    public const uint MoonGlareTexture = 4073148812u;
    public const uint DiscTexture = 1797908643u;
    public const uint SkyColourRed = 2259867309u;
    public const uint SkyColourGreen = 239891777u;
    public const uint SkyColourBlue = 4258015156u;
    public const uint SkyColourFactor = 309582641u;
    public const uint SkyComplementaryColourRed = 1350564415u;
    public const uint SkyComplementaryColourGreen = 3658646379u;
    public const uint SkyComplementaryColourBlue = 93568874u;
    public const uint SkyComplementaryColourFactor = 3560116843u;
    public const uint SunsetColourRed = 2305724036u;
    public const uint SunsetColourGreen = 2411952804u;
    public const uint SunsetColourBlue = 3488451471u;
    public const uint SunsetColourFactor = 2990830162u;
    public const uint CloseFogColour = 1714763605u;
    public const uint CloseFogColourRed = 573171330u;
    public const uint CloseFogColourGreen = 1302157858u;
    public const uint CloseFogColourBlue = 2271548921u;
    public const uint CloseFogColourFactor = 16785600u;
    public const uint MainLightColour = 1084304786u;
    public const uint MainLightColourRed = 2675311471u;
    public const uint MainLightColourGreen = 3822620571u;
    public const uint MainLightColourBlue = 1048393850u;
    public const uint MainLightColourFactor = 3867006683u;
    public const uint SunAxisElevation = 646074715u;
    public const uint SunAxisZOffset = 787772601u;
    public const uint SunAxisXyRotationOffset = 776827548u;
    public const uint TimeFactor = 1882910707u;
    /// <summary>
    /// MainLightElevation0 and MainLightElevation6 differ by 6, as do MainLightElevation12 and
    /// MainLightElevation18, while the two pairs lie far apart from each other.
    /// </summary>
    public const uint MainLightElevation0 = 4291268641u;
    public const uint MainLightElevation6 = 4291268647u;
    public const uint MainLightElevation12 = 3341279826u;
    public const uint MainLightElevation18 = 3341279832u;
    public const uint LightRigXyRotation = 1043137152u;
    public const uint NearDistance = 3661593258u;
    public const uint NearDensity = 2448427717u;
    public const uint FarDistance = 4279584325u;
    public const uint FarDensity = 3789496500u;
    public const uint CloseFogMaxDistance = 3427524464u;
    public const uint FoggingStart = 1968015754u;
    public const uint MoonIntensity = 2376500733u;
    public const uint MoonSize = 1998472205u;
    public const uint MoonGlareIntensity = 845916990u;
    public const uint MoonGlareSize = 1497266116u;
    public const uint MoonTransparency = 2939018196u;
    public const uint MoonAxisElevation = 4078964982u;
    public const uint MoonAxisZOffset = 1113527504u;
    public const uint MoonAxisXyRotationOffset = 1767802539u;
    public const uint StarBrightness = 3844632792u;
    public const uint DiscSize = 2621431533u;
    public const uint DiscIntensity = 1919532893u;
    public const uint DiscColour = 1089205886u;
    public const uint DiscColourRed = 870627875u;
    public const uint DiscColourGreen = 920241615u;
    public const uint DiscColourBlue = 3156817790u;
    public const uint DiscColourFactor = 1274785983u;
    public const uint SunBeamsWidth = 595030609u;
    public const uint SunBeamsHeight = 2141590794u;
    public const uint SunBeamsIntensity = 92093066u;
    public const uint SunBeamsTexture = 3317899816u;
    public const uint GlareIntensity = 2061274853u;
    public const uint GlareSize = 1471098613u;
    public const uint GlareTexture = 1230884139u;
    public const uint Strength = 1824746030u;
    public const uint RainDensity = 4456081u;
    public const uint RainSize = 4064890156u;
    public const uint SnowFallSpeed = 473149144u;
    public const uint SnowSize = 3309861239u;
    public const uint WindStrengthMin = 1182749472u;
    public const uint WindStrengthMax = 1048528590u;
    public const uint WindStrengthVariation = 3965514771u;
    public const uint WindXyRotationMin = 2267341272u;
    public const uint WindXyRotationMax = 2401562166u;
    public const uint WindElevationMin = 3603258076u;
    public const uint WindElevationMax = 3737478962u;
    public const uint WindChangeFrequency = 2713790503u;
    public const uint WindChangeDuration = 1531312243u;
    public const uint WindDirectionVariation = 1534193053u;
}

/// <summary>
/// Backed by a byte; the eight members take values 0 to 7, and a cast can still store any other
/// byte value, which then matches none of them.
/// </summary>
public enum LevelNodeCategory : byte
{
    Prop,
    CreatureOrNpc,
    VillageOrNpcMarker,
    CombatSpawner,
    PatrolOrSpline,
    TriggerOrExit,
    StaticEnvironment,
    AiNavGraph,
}

/// <summary>
/// Static is the zero member and so the default class.
/// </summary>
public enum PropModelClass
{
    Static,
    Tree,
    Repeated,
}

public enum PropRole
{
    Main,
    Lod,
    Shadow,
}

/// <summary>
/// Members number 0 to 37 in order and Count is 38, so an array of length Count has exactly one
/// slot per parameter. Inserting a member before Count shifts every later value and raises Count,
/// while a member placed after Count would fall outside that length.
/// </summary>
public enum ToneMapParam
{
    ExposureSpeed,
    MiddleGray,
    Contrast,
    MinLumPct,
    AvgLumPct,
    MaxLumPct,
    ContrastEnhancement,
    ContrastEnhancementExponent,
    ContrastMaxDeviation,
    ContrastClamping,
    MinLumUpperBound,
    AvgLumLowerBound,
    MaxLumLowerBound,
    BloomThresholdAvgFactor,
    BloomFactor,
    BloomBlurSize,
    InverseBloomThreshold,
    InverseBloomDarkeningFactor,
    InverseBloomStrength,
    ColourSensitivityThreshold,
    OverlayScaleU,
    OverlayScaleV,
    OverlayStrength,
    Saturation,
    SaturationMasked,
    Brightness,
    BrightnessMasked,
    RadialBlurFactor,
    RadialBlurFalloff,
    RadialBlurMagnification,
    RadialBlurBlurSize,
    RadialBlurBlurIntensity,
    /// <summary>
    /// The six depth-of-field entries take 32 to 37, the last indices below Count.
    /// </summary>
    DofNearPlane,
    DofNearFocalPlane,
    DofFarFocalPlane,
    DofFarPlane,
    DofNearBlur,
    DofFarBlur,
    Count,
}

/// <summary>
/// Plain int constants rather than an enum, so they index arrays without a cast. Values run from 0
/// to 29 with no gaps and Count is 30, one past DisableVistaWater. Nothing here derives them, so a
/// new parameter must take 30 and Count must move to 31 by hand.
/// </summary>
public static class WaterThemeParam
{
    /// <summary>
    /// ShallowR to DeepB occupy 0 to 5 as two consecutive RGB triples.
    /// </summary>
    public const int ShallowR = 0;
    public const int ShallowG = 1;
    public const int ShallowB = 2;
    public const int DeepR = 3;
    public const int DeepG = 4;
    public const int DeepB = 5;
    public const int NormalScale = 6;
    public const int FresnelBias = 7;
    public const int ReflectionBias = 8;
    public const int ReflectionScale = 9;
    public const int RefractionScale = 10;
    public const int ReflectionStrength = 11;
    public const int GlitterBend = 12;
    public const int GlitterStrength = 13;
    public const int GlitterPower = 14;
    public const int ShadowScaleBias = 15;
    public const int MaxRefractionDistance = 16;
    public const int EdgeBlendMax = 17;
    public const int EdgeBlendMin = 18;
    public const int EdgeBlendBias = 19;
    /// <summary>
    /// Speed pairs keep X before Y at consecutive indices; for example, NormalMapSpeed0X is 20 and
    /// NormalMapSpeed0Y is 21.
    /// </summary>
    public const int NormalMapSpeed0X = 20;
    public const int NormalMapSpeed0Y = 21;
    public const int NormalMapSpeed1X = 22;
    public const int NormalMapSpeed1Y = 23;
    public const int NormalMapScale0 = 24;
    public const int NormalMapScale1 = 25;
    public const int DetailMapSpeedX = 26;
    public const int DetailMapSpeedY = 27;
    public const int DetailMapScale = 28;
    public const int DisableVistaWater = 29;
    public const int Count = 30;
}
