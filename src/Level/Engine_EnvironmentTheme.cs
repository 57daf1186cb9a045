/*
 * Reads environment settings (sky, fog, weather, clouds, tone mapping and a flat classic parameter
 * array) out of a list of byte buffers that are either env_theme files or GDB databases. Every
 * public method builds a private Extractor through Create, which sorts each buffer into an
 * env_theme file or a parsed GdbView. When any env_theme file is present, each extraction reads
 * one evaluated env_theme block and ignores the GDB views. Otherwise records are found by hash
 * across the views, fields are read through base-record links, and a chain picks theme records:
 * first the level theme, then the level's DaySet entry nearest TargetTime, then any DaySet.
 * TargetTime must be set on the extractor before an Extract call, and FoldPaintedSky blends two
 * finished sky themes by weight.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using Peldelix.Core;
using Peldelix.Gdb;

namespace Peldelix.Level;

/// <summary>
/// Static entry points. Each call builds a fresh Extractor from the offered buffers, so nothing is
/// cached and every call parses the bytes again. Methods that fail still return an empty, non-null
/// theme object through their out parameter.
/// </summary>
public static class Engine_EnvironmentTheme
{
    /// <summary>
    /// Length of the ToneMapTheme Present and V arrays as this class walks them. The loops in
    /// ExtractToneMap, ApplyToneMapRecord and TryExtractToneMapEnvTheme run over indices 0 to 37.
    /// </summary>
    private const int ToneMapParamCount = 38;
    /// <summary>
    /// Number of classic parameters. Each one takes four floats in the output array, so
    /// TryEvaluateClassic needs at least 194 × 4 = 776 slots.
    /// </summary>
    private const int ClassicParameterCount = 194;

    /// <summary>
    /// Uses 0.5 as the target time, the same midday fallback Extractor uses.
    /// </summary>
    public static bool TryExtractSky(IReadOnlyList<byte[]> gdbs, out SkyTheme theme) => TryExtractSky(gdbs, 0.5f, out theme);

    /// <summary>
    /// Passes targetTime through unchecked, unlike the painted overload. With env_theme files it
    /// sets the time at which the block is evaluated; otherwise it selects the DaySet entry nearest
    /// to it.
    /// </summary>
    public static bool TryExtractSky(IReadOnlyList<byte[]> gdbs, float targetTime, out SkyTheme theme)
    {
        // The theme is assigned before any early return, so callers always get a usable object
        // even when the result is false.
        theme = new SkyTheme();
        var extractor = Extractor.Create(gdbs);
        if (extractor is null)
            return false;

        extractor.TargetTime = targetTime;
        return extractor.ExtractSky(theme);
    }

    /// <summary>
    /// Reads only the DaySet named by daySetHash, in overrides mode, so the result carries only the
    /// groups that the entry's record chain restates. FoldPaintedSky can then lay it over a base
    /// theme.
    /// </summary>
    public static bool TryExtractSky(IReadOnlyList<byte[]> gdbs, float targetTime, uint daySetHash, out SkyTheme theme)
    {
        theme = new SkyTheme();
        var extractor = Extractor.Create(gdbs);
        if (extractor is null)
            return false;

        // A non-finite or negative time falls back to 0.5. For example, NaN and -0.1 both select
        // the entry nearest to midday.
        extractor.TargetTime = float.IsFinite(targetTime) && targetTime >= 0f ? targetTime : 0.5f;
        return extractor.ExtractSkyPainted(daySetHash, theme);
    }

    /// <summary>
    /// Delegates to the lighting theme's DaySet lookup. The Extractor below plays no part in it.
    /// </summary>
    public static List<float> DaySetTimes(IReadOnlyList<byte[]> gdbs, uint daySetHash)
        => Lighting.Engine_LightingTheme.DaySetTimes(gdbs, daySetHash);

    /// <summary>
    /// Fold one painted sky over a base theme by weight. Stated values
    /// interpolate, textures switch over at half weight, and the Has flags
    /// are the union of both.
    /// </summary>
    public static SkyTheme FoldPaintedSky(SkyTheme into, SkyTheme painted, float weight)
    {
        // Clamping makes a weight of 1.5 act as 1 and a weight of -0.2 act as 0.
        float w = System.Math.Clamp(weight, 0f, 1f);
        // A zero weight or a painted theme with nothing stated returns the same into instance, not
        // a copy. Callers must not assume the result is a fresh object.
        if (w <= 0f || !painted.HasAny)
            return into;
        // Scalar and colour flags become stated if either side states them. Texture flags take the
        // painted side only from w ≥ 0.5: at w = 0.4 a painted overlay texture is ignored and
        // into's flag and hash stand, while at w = 0.5 both switch over. SourceTimeOfDay,
        // MainLightTimeFactor and LightRigXyRotation are copied from into unchanged.
        var r = new SkyTheme
        {
            HasAny = into.HasAny || painted.HasAny,
            HasSkyColour = into.HasSkyColour || painted.HasSkyColour,
            HasComplementaryColour = into.HasComplementaryColour || painted.HasComplementaryColour,
            HasSunsetColour = into.HasSunsetColour || painted.HasSunsetColour,
            HasFogColour = into.HasFogColour || painted.HasFogColour,
            HasSunIntensity = into.HasSunIntensity || painted.HasSunIntensity,
            HasRayleigh = into.HasRayleigh || painted.HasRayleigh,
            HasMie = into.HasMie || painted.HasMie,
            HasComplementaryBias = into.HasComplementaryBias || painted.HasComplementaryBias,
            HasNearFog = into.HasNearFog || painted.HasNearFog,
            HasFarFog = into.HasFarFog || painted.HasFarFog,
            HasNearDistance = into.HasNearDistance || painted.HasNearDistance,
            HasNearDensity = into.HasNearDensity || painted.HasNearDensity,
            HasFarDistance = into.HasFarDistance || painted.HasFarDistance,
            HasFarDensity = into.HasFarDensity || painted.HasFarDensity,
            HasCloseFogMaxDistance = into.HasCloseFogMaxDistance || painted.HasCloseFogMaxDistance,
            HasFoggingStart = into.HasFoggingStart || painted.HasFoggingStart,
            HasSunAxis = into.HasSunAxis || painted.HasSunAxis,
            HasMoonAxis = into.HasMoonAxis || painted.HasMoonAxis,
            HasMoonParams = into.HasMoonParams || painted.HasMoonParams,
            HasStarBrightness = into.HasStarBrightness || painted.HasStarBrightness,
            HasMainLightColour = into.HasMainLightColour || painted.HasMainLightColour,
            HasSkyOverlayTexture = (painted.HasSkyOverlayTexture && w >= 0.5f) || into.HasSkyOverlayTexture,
            HasMoonTexture = (painted.HasMoonTexture && w >= 0.5f) || into.HasMoonTexture,
            HasMoonGlareTexture = (painted.HasMoonGlareTexture && w >= 0.5f) || into.HasMoonGlareTexture,
            HasSunDiscTexture = (painted.HasSunDiscTexture && w >= 0.5f) || into.HasSunDiscTexture,
            HasSunBeamsTexture = (painted.HasSunBeamsTexture && w >= 0.5f) || into.HasSunBeamsTexture,
            HasSunGlareTexture = (painted.HasSunGlareTexture && w >= 0.5f) || into.HasSunGlareTexture,
            HasSunDiscParams = into.HasSunDiscParams || painted.HasSunDiscParams,
            HasSunDiscColour = into.HasSunDiscColour || painted.HasSunDiscColour,
            HasSunBeams = into.HasSunBeams || painted.HasSunBeams,
            HasSunGlare = into.HasSunGlare || painted.HasSunGlare,
            HasMainLightElevation = into.HasMainLightElevation || painted.HasMainLightElevation,
            SourceTimeOfDay = into.SourceTimeOfDay,
            SunIntensity = FoldScalar(into.SunIntensity, painted.SunIntensity, painted.HasSunIntensity, w),
            Rayleigh = FoldScalar(into.Rayleigh, painted.Rayleigh, painted.HasRayleigh, w),
            Mie = FoldScalar(into.Mie, painted.Mie, painted.HasMie, w),
            ComplementaryBias = FoldScalar(into.ComplementaryBias, painted.ComplementaryBias, painted.HasComplementaryBias, w),
            NearDistance = FoldScalar(into.NearDistance, painted.NearDistance, painted.HasNearDistance, w),
            NearDensity = FoldScalar(into.NearDensity, painted.NearDensity, painted.HasNearDensity, w),
            FarDistance = FoldScalar(into.FarDistance, painted.FarDistance, painted.HasFarDistance, w),
            FarDensity = FoldScalar(into.FarDensity, painted.FarDensity, painted.HasFarDensity, w),
            CloseFogMaxDistance = FoldScalar(into.CloseFogMaxDistance, painted.CloseFogMaxDistance, painted.HasCloseFogMaxDistance, w),
            FoggingStart = FoldScalar(into.FoggingStart, painted.FoggingStart, painted.HasFoggingStart, w),
            SunAxisElevation = FoldScalar(into.SunAxisElevation, painted.SunAxisElevation, painted.HasSunAxis, w),
            SunAxisZOffset = FoldScalar(into.SunAxisZOffset, painted.SunAxisZOffset, painted.HasSunAxis, w),
            SunAxisXyRotation = FoldScalar(into.SunAxisXyRotation, painted.SunAxisXyRotation, painted.HasSunAxis, w),
            MainLightTimeFactor = into.MainLightTimeFactor,
            MoonIntensity = FoldScalar(into.MoonIntensity, painted.MoonIntensity, painted.HasMoonParams, w),
            MoonSize = FoldScalar(into.MoonSize, painted.MoonSize, painted.HasMoonParams, w),
            MoonGlareIntensity = FoldScalar(into.MoonGlareIntensity, painted.MoonGlareIntensity, painted.HasMoonParams, w),
            MoonGlareSize = FoldScalar(into.MoonGlareSize, painted.MoonGlareSize, painted.HasMoonParams, w),
            MoonTransparency = FoldScalar(into.MoonTransparency, painted.MoonTransparency, painted.HasMoonParams, w),
            MoonAxisElevation = FoldScalar(into.MoonAxisElevation, painted.MoonAxisElevation, painted.HasMoonAxis, w),
            MoonAxisZOffset = FoldScalar(into.MoonAxisZOffset, painted.MoonAxisZOffset, painted.HasMoonAxis, w),
            MoonAxisXyRotation = FoldScalar(into.MoonAxisXyRotation, painted.MoonAxisXyRotation, painted.HasMoonAxis, w),
            StarBrightness = FoldScalar(into.StarBrightness, painted.StarBrightness, painted.HasStarBrightness, w),
            SunDiscSize = FoldScalar(into.SunDiscSize, painted.SunDiscSize, painted.HasSunDiscParams, w),
            SunDiscIntensity = FoldScalar(into.SunDiscIntensity, painted.SunDiscIntensity, painted.HasSunDiscParams, w),
            SunBeamsWidth = FoldScalar(into.SunBeamsWidth, painted.SunBeamsWidth, painted.HasSunBeams, w),
            SunBeamsHeight = FoldScalar(into.SunBeamsHeight, painted.SunBeamsHeight, painted.HasSunBeams, w),
            SunBeamsIntensity = FoldScalar(into.SunBeamsIntensity, painted.SunBeamsIntensity, painted.HasSunBeams, w),
            SunGlareIntensity = FoldScalar(into.SunGlareIntensity, painted.SunGlareIntensity, painted.HasSunGlare, w),
            SunGlareSize = FoldScalar(into.SunGlareSize, painted.SunGlareSize, painted.HasSunGlare, w),
            LightRigXyRotation = into.LightRigXyRotation,
            SkyOverlayTextureHash = painted.HasSkyOverlayTexture && w >= 0.5f ? painted.SkyOverlayTextureHash : into.SkyOverlayTextureHash,
            MoonTextureHash = painted.HasMoonTexture && w >= 0.5f ? painted.MoonTextureHash : into.MoonTextureHash,
            MoonGlareTextureHash = painted.HasMoonGlareTexture && w >= 0.5f ? painted.MoonGlareTextureHash : into.MoonGlareTextureHash,
            SunDiscTextureHash = painted.HasSunDiscTexture && w >= 0.5f ? painted.SunDiscTextureHash : into.SunDiscTextureHash,
            SunBeamsTextureHash = painted.HasSunBeamsTexture && w >= 0.5f ? painted.SunBeamsTextureHash : into.SunBeamsTextureHash,
            SunGlareTextureHash = painted.HasSunGlareTexture && w >= 0.5f ? painted.SunGlareTextureHash : into.SunGlareTextureHash,
        };
        // Colours are folded after the initializer, channel by channel, into r's own arrays. Those
        // arrays must exist on a new SkyTheme with at least three entries.
        FoldColour(into.SkyColour, painted.SkyColour, painted.HasSkyColour, w, r.SkyColour);
        FoldColour(into.ComplementaryColour, painted.ComplementaryColour, painted.HasComplementaryColour, w, r.ComplementaryColour);
        FoldColour(into.SunsetColour, painted.SunsetColour, painted.HasSunsetColour, w, r.SunsetColour);
        FoldColour(into.FogColour, painted.FogColour, painted.HasFogColour, w, r.FogColour);
        FoldColour(into.MainLightColour, painted.MainLightColour, painted.HasMainLightColour, w, r.MainLightColour);
        FoldColour(into.SunDiscColour, painted.SunDiscColour, painted.HasSunDiscColour, w, r.SunDiscColour);
        // All four elevation slots are gated by one flag, HasMainLightElevation, so either all
        // four interpolate or none do.
        for (int i = 0; i < 4; i++)
            r.MainLightElevation[i] = FoldScalar(into.MainLightElevation[i], painted.MainLightElevation[i], painted.HasMainLightElevation, w);
        return r;
    }

    /// <summary>
    /// Blends linearly toward b only when the painted side states the value. For example, a = 10, b
    /// = 20, w = 0.25 gives 10 + 10 × 0.25 = 12.5; an unstated b leaves 10.
    /// </summary>
    private static float FoldScalar(float a, float b, bool stated, float w)
        => stated ? a + ((b - a) * w) : a;

    /// <summary>
    /// Applies the FoldScalar blend to each of the first three channels. For example, a stated (1,
    /// 0.5, 0) folded into (0, 0, 0) at w = 0.5 gives (0.5, 0.25, 0).
    /// </summary>
    private static void FoldColour(float[] a, float[] b, bool stated, float w, float[] target)
    {
        for (int i = 0; i < 3; i++)
            target[i] = stated ? a[i] + ((b[i] - a[i]) * w) : a[i];
    }

    /// <summary>
    /// Weather takes no time argument, so the extractor keeps its 0.5 default. That default drives
    /// both the DaySet entry choice and the time at which the env_theme block is evaluated.
    /// </summary>
    public static bool TryExtractWeather(IReadOnlyList<byte[]> gdbs, out WeatherTheme theme)
    {
        theme = new WeatherTheme();
        var extractor = Extractor.Create(gdbs);
        return extractor is not null && extractor.ExtractWeather(theme);
    }

    /// <summary>
    /// Uses the same midday default as the sky overload.
    /// </summary>
    public static bool TryExtractClouds(IReadOnlyList<byte[]> gdbs, out CloudTheme theme) => TryExtractClouds(gdbs, 0.5f, out theme);

    public static bool TryExtractClouds(IReadOnlyList<byte[]> gdbs, float targetTime, out CloudTheme theme)
    {
        theme = new CloudTheme();
        var extractor = Extractor.Create(gdbs);
        if (extractor is null)
            return false;

        extractor.TargetTime = targetTime;
        return extractor.ExtractClouds(theme);
    }

    /// <summary>
    /// Applies every record named recordHash, at most one per view, in view order. Later views
    /// therefore overwrite parameters that earlier ones stated. The result is always false when
    /// env_theme files are present.
    /// </summary>
    public static bool TryExtractToneMapRecord(IReadOnlyList<byte[]> gdbs, uint recordHash, out ToneMapTheme theme)
    {
        theme = new ToneMapTheme();
        var extractor = Extractor.Create(gdbs);
        return extractor is not null && extractor.ExtractToneMapRecord(recordHash, theme);
    }

    /// <summary>
    /// Works on one already-parsed env_theme file and writes into the caller's theme. The Present
    /// flags are cleared first because ApplyEnvThemeToneMap only ever sets them to true; without
    /// the reset, flags from an earlier use of the same theme would survive.
    /// </summary>
    public static bool TryExtractToneMapEnvTheme(Engine_EnvThemeFile file, float time, ToneMapTheme theme)
    {
        for (int i = 0; i < ToneMapParamCount; i++)
            theme.Present[i] = false;
        return Extractor.ApplyEnvThemeToneMap(Engine_EnvThemeFile.Evaluate(new[] { file }, time), time, theme);
    }

    public static bool TryExtractToneMap(IReadOnlyList<byte[]> gdbs, out ToneMapTheme theme) => TryExtractToneMap(gdbs, 0.5f, out theme);

    public static bool TryExtractToneMap(IReadOnlyList<byte[]> gdbs, float targetTime, out ToneMapTheme theme)
    {
        theme = new ToneMapTheme();
        var extractor = Extractor.Create(gdbs);
        if (extractor is null)
            return false;

        extractor.TargetTime = targetTime;
        return extractor.ExtractToneMap(theme);
    }

    /// <summary>
    /// Adds one row per LevelData record and one per record holding a local DaySets field, across
    /// all views. Returns an empty list when no buffer parses.
    /// </summary>
    public static List<(string Record, uint RecordHash, List<float> Values)> ListDaySetOwners(IReadOnlyList<byte[]> gdbs)
    {
        var rows = new List<(string Record, uint RecordHash, List<float> Values)>();
        Extractor.Create(gdbs)?.CollectDaySetOwners(rows);
        return rows;
    }

    /// <summary>
    /// Returns the times sorted ascending. The result is false when nothing parses, when env_theme
    /// files are present (CollectDaySetTimes then adds nothing), or when no DaySet entry has a
    /// theme record.
    /// </summary>
    public static bool TryGetDaySetTimes(IReadOnlyList<byte[]> gdbs, out List<float> times)
    {
        times = new List<float>();
        var extractor = Extractor.Create(gdbs);
        if (extractor is null)
            return false;

        extractor.CollectDaySetTimes(times);
        times.Sort();
        return times.Count > 0;
    }

    /// <summary>
    /// values holds four floats per parameter, starting at index × 4. A shorter array returns false
    /// before any parsing; on success the first 776 entries are overwritten.
    /// </summary>
    public static bool TryEvaluateClassic(IReadOnlyList<byte[]> gdbs, float dayFraction, float[] values)
    {
        if (values.Length < ClassicParameterCount * 4)
            return false;

        var extractor = Extractor.Create(gdbs);
        return extractor is not null && extractor.EvaluateClassic(dayFraction, values);
    }

    // True when any offered GDB is an env_theme file.
    public static bool CarriesEnvThemes(IReadOnlyList<byte[]> gdbs)
    {
        // Null entries are skipped, and the scan stops at the first env_theme file found.
        foreach (var bytes in gdbs)
            if (bytes is not null && Engine_EnvThemeFile.TryGet(bytes, out _))
                return true;
        return false;
    }

    // The resolved block at a time angle, across every env_theme file offered.
    public static bool TryEvaluateEnvThemes(IReadOnlyList<byte[]> gdbs, float time, out Engine_EnvThemeFile.Block block)
    {
        // Null buffers and buffers that are not env_theme files are skipped here rather than
        // failing the call.
        block = null;
        var files = new List<Engine_EnvThemeFile>();
        foreach (var bytes in gdbs)
            if (bytes is not null && Engine_EnvThemeFile.TryGet(bytes, out var file))
                files.Add(file);
        // With no files, block stays null, so callers must check the result before using it.
        if (files.Count == 0)
            return false;
        block = Engine_EnvThemeFile.Evaluate(files, time);
        return true;
    }

    /// <summary>
    /// Locates a record by view index and record index within that view. default has Valid = false
    /// and is what every lookup helper returns for "not found"; its Db and Index are then 0 and
    /// must not be used.
    /// </summary>
    private readonly record struct RecordRef(int Db, int Index, bool Valid);

    /// <summary>
    /// Holds the parsed views and env_theme files for one call. Most reads go through FindField,
    /// which follows base-record links, and FieldToRecord, which turns a link field's raw hash into
    /// a record by searching every view.
    /// </summary>
    private sealed class Extractor
    {
        /// <summary>
        /// Means "any field type". FindLocalField turns it into -1 before calling TryFindFirst.
        /// </summary>
        private const byte AnyType = 255;
        /// <summary>
        /// Type codes compared against GdbField types. ReadFloat asks for FloatType; Stated pairs
        /// ObjectType with colour-record fields and FloatType with flat channels.
        /// </summary>
        private const byte FloatType = 3;
        private const byte ObjectType = 6;
        /// <summary>
        /// A raw link or texture value equal to this is treated, like 0, as "no reference" by
        /// FieldToRecord, Texture, the lookups and ReadCloudLayerRecord.
        /// </summary>
        private const uint EmptyHash = 2166136261u;
        /// <summary>
        /// The base-record link field. FindField and CountField follow it; ReadFloatDeep skips it
        /// because ReadFloat already walks it.
        /// </summary>
        private const uint TableRecordFieldHash = 1600329685u;
        private const uint LevelDataHash = 306154237u;
        private const uint LevelThemeFieldHash = 2920790360u;
        private const uint DaySetsFieldHash = 138652481u;
        private const uint DaySetThemeFieldHash = 3044946576u;
        private const uint TimeOfDaySliderHash = 2535703241u;
        private const uint MainLightTimeFactorHash = 1882910707u;
        private const uint RedHash = 975380850u;
        private const uint GreenHash = 1619826578u;
        private const uint BlueHash = 2979077321u;
        private const uint FactorHash = 3206666864u;

        /// <summary>
        /// Views keep buffer order, minus env_theme files and unparsable buffers. View 0 is
        /// therefore the first GDB that parses, and every "level" lookup depends on that position.
        /// </summary>
        private readonly List<GdbView> _views = new();
        private readonly List<Engine_EnvThemeFile> _envThemes = new();

        // The DaySet time the extractor resolves to. 0.5 is midday, the fallback.
        public float TargetTime { get; set; } = 0.5f;

        /// <summary>
        /// Returns null when no buffer yields either kind; every caller treats null as failure.
        /// </summary>
        public static Extractor? Create(IReadOnlyList<byte[]> gdbs)
        {
            var extractor = new Extractor();
            foreach (var bytes in gdbs)
            {
                if (bytes is null)
                    continue;
                // A buffer recognised as an env_theme file is never also parsed as a GDB view.
                if (Engine_EnvThemeFile.TryGet(bytes, out var envTheme))
                {
                    extractor._envThemes.Add(envTheme);
                    continue;
                }
                if (GdbView.TryParseShared(bytes, out var view, out _))
                    extractor._views.Add(view);
            }
            return extractor._views.Count > 0 || extractor._envThemes.Count > 0 ? extractor : null;
        }

        public bool ExtractSky(SkyTheme theme)
        {
            // Any env_theme file switches sky extraction to the block path, and the GDB views
            // offered alongside are ignored.
            if (_envThemes.Count > 0)
                return ApplyEnvThemeSky(theme);
            // Each stage of the chain writes into the same theme, so later stages overwrite fields
            // that earlier ones stated. For example, a level-theme near-fog distance is replaced
            // when the chosen DaySet theme states its own.
            bool any = RunChain(
                theme,
                (t, r) => ApplySkyThemeRecord(r, (SkyTheme)t),
                (t, owner, hash) =>
                {
                    // A nested link is resolved from the owner record's field and then read as a
                    // full sky theme.
                    var nested = ResolvePortableRecordField(owner, hash);
                    return nested.Valid && ApplySkyThemeRecord(nested, (SkyTheme)t);
                },
                time => theme.SourceTimeOfDay = time);
            if (!any)
                // Nothing reachable by the record chain: take the first record
                // that yields a sky theme.
                any = ApplyFirstMatching(r => ApplySkyThemeRecord(r, theme));

            // HasAny reports whether any stage or the fallback wrote something.
            theme.HasAny = any;
            return any;
        }

        // Like ExtractSky's DaySet branch, but for one DaySet picked by hash
        // and applying only the fields its record chain overrides.
        public bool ExtractSkyPainted(uint daySetHash, SkyTheme theme)
        {
            // When the hash matches in several views, LookupFirst takes the lowest-numbered view.
            var set = LookupFirst(daySetHash);
            // Within the chosen DaySet, the entry is still picked by TargetTime, as the nearest on
            // the wrapped day.
            if (!set.Valid || !SelectThemeFromDaySet(set, out var skyTheme, out float time))
                return false;
            theme.SourceTimeOfDay = time;
            // overridesOnly skips every texture, and every group whose fields occur fewer than
            // twice along the record chain.
            theme.HasAny = ApplySkyThemeRecord(skyTheme, theme, overridesOnly: true);
            return theme.HasAny;
        }

        // Outside overrides mode every field counts; in it, a group counts
        // when one of its fields is stated at least twice along the chain.
        private bool Stated(RecordRef record, bool overridesOnly, params (uint Hash, byte Type)[] fields)
        {
            if (!overridesOnly)
                return true;
            // A colour group counts if any one of its fields reaches two, whether the linked
            // colour record or a flat channel; zero hashes are skipped. For example, a red channel
            // stated on a DaySet theme record and again on its base counts 2, so the whole colour
            // group is read.
            foreach (var (hash, type) in fields)
                if (hash != 0 && CountField(record, hash, type) >= 2)
                    return true;
            return false;
        }

        // Occurrences of a field on this record and the records it links to,
        // capped at two.
        private int CountField(RecordRef record, uint fieldHash, byte expectedType)
        {
            if (!record.Valid || record.Db >= _views.Count)
                return 0;

            int count = 0;
            var current = record;
            // The key packs view and record into one long, so a cycle in base links ends the walk
            // instead of looping; the 64-step cap bounds long chains.
            var visited = new HashSet<long>();
            for (int depth = 0; depth < 64; depth++)
            {
                long key = ((long)current.Db << 48) ^ current.Index;
                if (!visited.Add(key))
                    return count;

                // The count rises only when the field is on this record. At 2 the walk stops
                // early, because callers only test for ≥ 2.
                if (FindLocalField(current, fieldHash, expectedType, out _) && ++count >= 2)
                    return count;
                // With no base link the chain ends and the count so far stands.
                if (!FindLocalField(current, TableRecordFieldHash, AnyType, out var link))
                    return count;

                current = FieldToRecord(link);
                if (!current.Valid)
                    return count;
            }
            return count;
        }

        public bool ExtractWeather(WeatherTheme theme)
        {
            if (_envThemes.Count > 0)
                return ApplyEnvThemeWeather(theme);
            // sharedGlobalsMayApply is false for weather. The level theme then serves only as a
            // fallback when the level DaySet applies nothing, and the cross-view level-theme
            // search is skipped.
            bool any = RunChain(
                theme,
                (t, r) => ApplyWeatherThemeRecord(r, (WeatherTheme)t),
                (t, owner, hash) =>
                {
                    var nested = ResolvePortableRecordField(owner, hash);
                    return nested.Valid && ApplyWeatherThemeRecord(nested, (WeatherTheme)t);
                },
                time => theme.SourceTimeOfDay = time,
                sharedGlobalsMayApply: false);
            theme.HasAny = any;
            return any;
        }

        // The level theme first, then the level's DaySet, then any DaySet in
        // the offered files.
        private bool RunChain(
            object theme,
            Func<object, RecordRef, bool> applyRecord,
            Func<object, RecordRef, uint, bool> applyField,
            Action<float> setTime,
            bool sharedGlobalsMayApply = true)
        {
            // any collects every stage's result; applied tracks only the DaySet stages and the
            // weather fallback.
            bool any = false;

            // Each level-theme attempt runs only if the previous ones found nothing, in this
            // order: the level-theme link on view 0's LevelData record; the same link on the first
            // view-0 record holding it locally; the record named by the level-theme hash in view
            // 0, read directly; then such records in any view, stopping at the first that applies.
            if (sharedGlobalsMayApply)
            {
                bool fog = false;
                foreach (var record in LookupAllInDb(LevelDataHash, 0))
                    fog |= applyField(theme, record, LevelThemeFieldHash);
                if (!fog)
                {
                    var record = FirstRecordWithFieldInDb(LevelThemeFieldHash, 0);
                    if (record.Valid)
                        fog |= applyField(theme, record, LevelThemeFieldHash);
                }
                if (!fog)
                    foreach (var record in LookupAllInDb(LevelThemeFieldHash, 0))
                        fog |= applyRecord(theme, record);
                if (!fog)
                    foreach (var record in LookupAll(LevelThemeFieldHash))
                        if (applyRecord(theme, record)) { fog = true; break; }
                any |= fog;
            }

            bool applied = false;
            // The level DaySet is searched in view 0 only and applied over the level theme; its
            // entry nearest TargetTime wins.
            var set = FindDaySet(levelOnly: true);
            if (set.Valid && SelectThemeFromDaySet(set, out var skyTheme, out float time))
            {
                setTime(time);
                applied = applyRecord(theme, skyTheme);
            }

            // Weather only: repeats the view-0 level-theme attempts above, without the cross-view
            // search, when the DaySet gave nothing.
            if (!applied && !sharedGlobalsMayApply)
            {
                bool fog = false;
                foreach (var record in LookupAllInDb(LevelDataHash, 0))
                    fog |= applyField(theme, record, LevelThemeFieldHash);
                if (!fog)
                {
                    var record = FirstRecordWithFieldInDb(LevelThemeFieldHash, 0);
                    if (record.Valid)
                        fog |= applyField(theme, record, LevelThemeFieldHash);
                }
                if (!fog)
                    foreach (var record in LookupAllInDb(LevelThemeFieldHash, 0))
                        fog |= applyRecord(theme, record);
                applied |= fog;
            }

            // Last resort: any DaySet in any view, reached only when nothing in this second half
            // applied.
            if (!applied)
            {
                set = FindDaySet(levelOnly: false);
                if (set.Valid && SelectThemeFromDaySet(set, out var globalSkyTheme, out var globalTime))
                {
                    setTime(globalTime);
                    applied = applyRecord(theme, globalSkyTheme);
                }
            }

            any |= applied;
            return any;
        }

        public bool ExtractClouds(CloudTheme theme)
        {
            if (_envThemes.Count > 0)
                return ApplyEnvThemeClouds(theme);
            bool any = RunChain(
                theme,
                (t, r) => ApplyCloudThemeRecord(r, (CloudTheme)t),
                (t, owner, hash) =>
                {
                    var nested = ResolvePortableRecordField(owner, hash);
                    return nested.Valid && ApplyCloudThemeRecord(nested, (CloudTheme)t);
                },
                time => theme.SourceTimeOfDay = time);

            // Counts every enabled slot after the whole chain, so a layer enabled by the level
            // theme and left untouched by the DaySet still counts.
            int count = 0;
            foreach (var layer in theme.Layers)
                if (layer.Enabled)
                    count++;
            theme.LayerCount = count;
            theme.HasAny = any;
            return any;
        }

        public bool ExtractToneMapRecord(uint recordHash, ToneMapTheme theme)
        {
            // A raw record lookup has no env_theme counterpart, so env_theme input returns false.
            if (_envThemes.Count > 0)
                return false;
            bool any = false;
            foreach (var toneMap in LookupAll(recordHash))
                any |= ApplyToneMapThemeRecord(toneMap, theme);
            theme.HasAny = any;
            return any;
        }

        public bool ExtractToneMap(ToneMapTheme theme)
        {
            if (_envThemes.Count > 0)
                return ApplyEnvThemeToneMap(theme);
            bool applied = RunChain(
                theme,
                (t, r) => ApplyToneMapThemeRecord(r, (ToneMapTheme)t),
                (t, owner, hash) =>
                {
                    var nested = ResolvePortableRecordField(owner, hash);
                    return nested.Valid && ApplyToneMapThemeRecord(nested, (ToneMapTheme)t);
                },
                time => theme.SourceTimeOfDay = time);
            theme.HasAny = applied;
            // When the fog-trace environment variable is "1", prints each stated parameter through
            // Godot, formatted to four decimals. For example, 1.23456 prints as "Contrast=1.2346".
            if (System.Environment.GetEnvironmentVariable("PELDELIX_FOG_TRACE") == "1")
            {
                var sb = new System.Text.StringBuilder("[tone-trace] stated:");
                for (int i = 0; i < ToneMapParamCount; i++)
                    if (theme.Present[i])
                        sb.Append(' ').Append((ToneMapParam)i).Append('=').Append(theme.V[i].ToString("0.####"));
                GD.Print(sb.ToString());
            }
            return applied;
        }

        private bool ApplyToneMapThemeRecord(RecordRef themeRecord, ToneMapTheme theme)
        {
            if (!themeRecord.Valid)
                return false;

            bool any = false;
            // Reads the toneMap link and then the toneMapHdr link, so the second overwrites any
            // parameter both of them state.
            var toneMap = ResolvePortableRecordField(themeRecord, 3814581541u);
            if (toneMap.Valid)
                any |= ApplyToneMapRecord(toneMap, theme);

            var toneMapHdr = ResolvePortableRecordField(themeRecord, 1952219377u);
            if (toneMapHdr.Valid)
                any |= ApplyToneMapRecord(toneMapHdr, theme);

            // No linked tone-map records: read the theme record itself.
            if (!any)
                any = ApplyToneMapRecord(themeRecord, theme);

            return any;
        }

        /// <summary>
        /// Looks each of the 38 parameters up by ToneMapTheme.FieldHashes. Found values overwrite V
        /// and set Present; missing ones leave both untouched, so values from earlier stages
        /// persist.
        /// </summary>
        private bool ApplyToneMapRecord(RecordRef root, ToneMapTheme theme)
        {
            if (!root.Valid)
                return false;
            bool any = false;
            for (int i = 0; i < ToneMapParamCount; i++)
            {
                if (ReadFloatDeep(root, ToneMapTheme.FieldHashes[i], out float value))
                {
                    theme.V[i] = value;
                    theme.Present[i] = true;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Read a float field from a record or, failing that, from the records
        /// it links to, down to the given depth. A record never donates to itself.
        /// </summary>
        private bool ReadFloatDeep(RecordRef record, uint fieldHash, out float value, int depth = 2)
        {
            value = 0;
            if (!record.Valid || record.Db >= _views.Count)
                return false;
            // Tries a direct read first, which already follows the base-link chain through
            // FindField.
            if (ReadFloat(record, fieldHash, out value))
                return true;
            if (depth <= 0)
                return false;
            // Then walks each record-link field in field order, depth first, and the first linked
            // record (or one below it) holding the field wins. With the default depth of 2 the
            // search reaches links of links.
            foreach (var link in _views[record.Db].Fields(record.Index))
            {
                // Base links are skipped here because ReadFloat has already followed them.
                if (link.Hash == TableRecordFieldHash)
                    continue;
                if (!IsRecordLink(link))
                    continue;
                var target = FieldToRecord(link);
                // Self-links are skipped; longer cycles end when the depth runs out.
                if (!target.Valid || (target.Db == record.Db && target.Index == record.Index))
                    continue;
                if (ReadFloatDeep(target, fieldHash, out value, depth - 1))
                    return true;
            }
            return false;
        }

        private bool ApplyCloudThemeRecord(RecordRef themeRecord, CloudTheme theme)
        {
            if (!themeRecord.Valid)
                return false;

            // Layers hang off a linked root record when one exists, otherwise off the theme record
            // itself.
            var root = ResolvePortableRecordField(themeRecord, 1949893743u);
            if (!root.Valid)
                root = themeRecord;

            // Holds one link field hash per cloud layer slot, in slot order.
            uint[] layerNames = { 1784088897u, 1784088898u, 1784088899u, 1784088900u };
            bool any = false;
            for (int i = 0; i < 4; i++)
            {
                // Each layer is read into a clone, and the clone replaces the slot only when at
                // least one field was read. A layer record yielding nothing therefore leaves the
                // stored layer as it was.
                var layer = theme.Layers[i].Clone();
                var layerRecord = ResolvePortableRecordField(root, layerNames[i]);
                if (layerRecord.Valid && ReadCloudLayerRecord(layerRecord, layer) > 0)
                {
                    theme.Layers[i] = layer;
                    any = true;
                }
            }

            // No linked layer applied: read the root itself as the first layer.
            if (!any)
            {
                var layer = theme.Layers[0].Clone();
                // The root on its own needs at least two read fields or a density map. A root
                // stating only a height is rejected, and slot 0 stays as it was.
                bool hasMapOrTwoValues = ReadCloudLayerRecord(root, layer) >= 2 || layer.HasDensityMap;
                if (hasMapOrTwoValues)
                {
                    theme.Layers[0] = layer;
                    any = true;
                }
            }

            return any;
        }

        /// <summary>
        /// Returns how many fields were read, counting each axis separately, so X and Y of one pair
        /// count as two.
        /// </summary>
        private int ReadCloudLayerRecord(RecordRef layerRecord, CloudLayerTheme layer)
        {
            if (!layerRecord.Valid)
                return 0;

            int fields = 0;
            // The density map is kept as a raw hash unless it is 0 or EmptyHash. Like the floats,
            // it is searched along base links.
            if (FindField(layerRecord, 327293823u, AnyType, out var densityMap)
                && densityMap.Raw != 0 && densityMap.Raw != EmptyHash)
            {
                layer.HasDensityMap = true;
                layer.DensityMapHash = densityMap.Raw;
                fields++;
            }
            // On a successful read this sets the Has flag, assigns the value and counts it; a
            // failed read changes nothing.
            void Numeric(uint hash, Action<float> assign, Action flag)
            {
                if (ReadFloat(layerRecord, hash, out float value)) { flag(); assign(value); fields++; }
            }
            Numeric(510833380u, v => layer.PositionX = v, () => layer.HasPosition = true);
            Numeric(510833381u, v => layer.PositionY = v, () => layer.HasPosition = true);
            Numeric(2617330894u, v => layer.SizeX = v, () => layer.HasSize = true);
            Numeric(2617330895u, v => layer.SizeY = v, () => layer.HasSize = true);
            Numeric(176922660u, v => layer.TextureScaleX = v, () => layer.HasTextureScale = true);
            Numeric(176922661u, v => layer.TextureScaleY = v, () => layer.HasTextureScale = true);
            Numeric(1558382400u, v => layer.VelocityX = v, () => layer.HasVelocity = true);
            Numeric(1558382401u, v => layer.VelocityY = v, () => layer.HasVelocity = true);
            Numeric(4101877792u, v => layer.Height = v, () => layer.HasHeight = true);
            Numeric(943708979u, v => layer.Transparency = v, () => layer.HasTransparency = true);
            Numeric(3293708684u, v => layer.Brightness = v, () => layer.HasBrightness = true);
            Numeric(366809233u, v => layer.AmbientLight = v, () => layer.HasAmbient = true);
            Numeric(3048255123u, v => layer.NormalStrength = v, () => layer.HasNormalStrength = true);
            Numeric(290351025u, v => layer.TranslucencyStrength = v, () => layer.HasTranslucencyStrength = true);

            // Enabled is only ever set to true here, never cleared.
            if (fields > 0)
                layer.Enabled = true;
            return fields;
        }

        /// <summary>
        /// Scans views in order and records in index order, stopping at the first record that apply
        /// accepts. A rejected record has written nothing, because every write in the sky readers
        /// also makes them return true.
        /// </summary>
        private bool ApplyFirstMatching(Func<RecordRef, bool> apply)
        {
            for (int db = 0; db < _views.Count; db++)
            {
                for (int i = 0; i < _views[db].RecordCount; i++)
                {
                    if (apply(new RecordRef(db, i, Valid: true)))
                        return true;
                }
            }
            return false;
        }

        private bool ApplySkyThemeRecord(RecordRef themeRecord, SkyTheme theme, bool overridesOnly = false)
        {
            if (!themeRecord.Valid)
                return false;

            bool any = false;
            // Sky and fog are read from linked records when present, otherwise from the theme
            // record itself. The sun falls back only to a linked sky record, never to the theme
            // record.
            var sky = ResolvePortableRecordField(themeRecord, 606125988u);
            any |= sky.Valid ? ApplySkyRecord(sky, theme, overridesOnly) : ApplySkyRecord(themeRecord, theme, overridesOnly);

            var fog = ResolvePortableRecordField(themeRecord, 3723848858u);
            any |= fog.Valid ? ApplyFogRecord(fog, theme, overridesOnly) : ApplyFogRecord(themeRecord, theme, overridesOnly);

            var sun = ResolvePortableRecordField(themeRecord, 639681389u);
            if (sun.Valid)
                any |= ApplySunRecord(sun, theme, overridesOnly);
            else if (sky.Valid)
                any |= ApplySunRecord(sky, theme, overridesOnly);

            // The light-rig group is read only from a linked record.
            var lightRig = ResolvePortableRecordField(themeRecord, 185936989u);
            if (lightRig.Valid)
            {
                var colour = new float[3];
                // Reads the colour first through a linked colour record, then from flat fields:
                // three channels plus a factor. Either path fills colour before it is copied.
                if (Stated(lightRig, overridesOnly,
                    (1084304786u, ObjectType),
                    (2675311471u, FloatType),
                    (3822620571u, FloatType),
                    (1048393850u, FloatType),
                    (3867006683u, FloatType))
                    && (ReadColourRecordField(lightRig, 1084304786u, colour)
                        || ReadFlatColour(lightRig, 2675311471u, 3822620571u,
                            1048393850u, 3867006683u, colour)))
                {
                    Array.Copy(colour, theme.MainLightColour, 3);
                    theme.HasMainLightColour = true;
                    any = true;
                }

                // Each of the four elevation slots has its own field. Every stated slot sets the
                // shared flag and fills only its own slot.
                any |= Param(lightRig, 4291268641u, v =>
                    { theme.HasMainLightElevation = true; theme.MainLightElevation[0] = v; }, overridesOnly);
                any |= Param(lightRig, 4291268647u, v =>
                    { theme.HasMainLightElevation = true; theme.MainLightElevation[1] = v; }, overridesOnly);
                any |= Param(lightRig, 3341279826u, v =>
                    { theme.HasMainLightElevation = true; theme.MainLightElevation[2] = v; }, overridesOnly);
                any |= Param(lightRig, 3341279832u, v =>
                    { theme.HasMainLightElevation = true; theme.MainLightElevation[3] = v; }, overridesOnly);
                // LightRigXyRotation has no Has flag, but reading it still counts toward any.
                any |= Param(lightRig, 1043137152u, v => theme.LightRigXyRotation = v,
                    overridesOnly);
                // The time factor is taken only when finite and positive, and it does not count
                // toward any. A light rig stating only the time factor therefore reports nothing
                // applied.
                if (Stated(lightRig, overridesOnly, (MainLightTimeFactorHash, FloatType))
                    && ReadFloat(lightRig, MainLightTimeFactorHash, out float timeFactor)
                    && float.IsFinite(timeFactor) && timeFactor > 0f)
                    theme.MainLightTimeFactor = timeFactor;
            }

            return any;
        }

        private bool ApplySkyRecord(RecordRef sky, SkyTheme theme, bool overridesOnly = false)
        {
            if (!sky.Valid)
                return false;

            bool any = false;
            var colour = new float[3];
            // Uses the same two-path colour read as the light rig. colour is reused across groups,
            // which is safe because a read writes all three channels only after all three succeed.
            if (Stated(sky, overridesOnly,
                (3616173632u, ObjectType),
                (2259867309u, FloatType),
                (239891777u, FloatType),
                (4258015156u, FloatType),
                (309582641u, FloatType))
                && (ReadColourRecordField(sky, 3616173632u, colour)
                    || ReadFlatColour(sky, 2259867309u, 239891777u,
                        4258015156u, 309582641u, colour)))
            {
                Array.Copy(colour, theme.SkyColour, 3);
                theme.HasSkyColour = true;
                any = true;
            }

            if (Stated(sky, overridesOnly,
                (1555960930u, ObjectType),
                (1350564415u, FloatType),
                (3658646379u, FloatType),
                (93568874u, FloatType),
                (3560116843u, FloatType))
                && (ReadColourRecordField(sky, 1555960930u, colour)
                    || ReadFlatColour(
                        sky, 1350564415u, 3658646379u,
                        93568874u,
                        3560116843u,
                        colour)))
            {
                Array.Copy(colour, theme.ComplementaryColour, 3);
                theme.HasComplementaryColour = true;
                any = true;
            }

            if (Stated(sky, overridesOnly,
                (2305974967u, ObjectType),
                (2305724036u, FloatType),
                (2411952804u, FloatType),
                (3488451471u, FloatType),
                (2990830162u, FloatType))
                && (ReadColourRecordField(sky, 2305974967u, colour)
                    || ReadFlatColour(
                        sky, 2305724036u, 2411952804u, 3488451471u,
                        2990830162u, colour)))
            {
                Array.Copy(colour, theme.SunsetColour, 3);
                theme.HasSunsetColour = true;
                any = true;
            }

            any |= Param(sky, 3362308316u, v =>
                { theme.HasSunIntensity = true; theme.SunIntensity = v; }, overridesOnly);
            any |= Param(sky, 1501786944u, v =>
                { theme.HasRayleigh = true; theme.Rayleigh = v; }, overridesOnly);
            any |= Param(sky, 3623621164u, v =>
                { theme.HasMie = true; theme.Mie = v; }, overridesOnly);
            any |= Param(sky, 765512073u, v =>
                { theme.HasComplementaryBias = true; theme.ComplementaryBias = v; }, overridesOnly);
            any |= Param(sky, 646074715u, v =>
                { theme.HasSunAxis = true; theme.SunAxisElevation = v; }, overridesOnly);
            any |= Param(sky, 787772601u, v =>
                { theme.HasSunAxis = true; theme.SunAxisZOffset = v; }, overridesOnly);
            any |= Param(sky, 776827548u, v =>
                { theme.HasSunAxis = true; theme.SunAxisXyRotation = v; }, overridesOnly);
            // The sky record can also state the time factor. If the light rig states one too, the
            // light rig's value wins because it is applied later.
            if (Stated(sky, overridesOnly, (MainLightTimeFactorHash, FloatType))
                && ReadFloat(sky, MainLightTimeFactorHash, out float skyTimeFactor)
                && float.IsFinite(skyTimeFactor) && skyTimeFactor > 0f)
                theme.MainLightTimeFactor = skyTimeFactor;
            // Texture fields are read only outside overrides mode.
            if (!overridesOnly)
            {
                any |= Texture(sky, 4173389205u, h =>
                    { theme.HasSkyOverlayTexture = true; theme.SkyOverlayTextureHash = h; });
                any |= Texture(sky, 551063363u, h =>
                    { theme.HasMoonTexture = true; theme.MoonTextureHash = h; });
                any |= Texture(sky, 4073148812u, h =>
                    { theme.HasMoonGlareTexture = true; theme.MoonGlareTextureHash = h; });
                any |= Texture(sky, 1797908643u, h =>
                    { theme.HasSunDiscTexture = true; theme.SunDiscTextureHash = h; });
                any |= Texture(sky, 3317899816u, h =>
                    { theme.HasSunBeamsTexture = true; theme.SunBeamsTextureHash = h; });
                any |= Texture(sky, 1230884139u, h =>
                    { theme.HasSunGlareTexture = true; theme.SunGlareTextureHash = h; });
            }
            // Moon and star values are read in both modes; under overrides each is gated by
            // Stated.
            any |= Param(sky, 2376500733u, v =>
                { theme.HasMoonParams = true; theme.MoonIntensity = v; }, overridesOnly);
            any |= Param(sky, 1998472205u, v =>
                { theme.HasMoonParams = true; theme.MoonSize = v; }, overridesOnly);
            any |= Param(sky, 845916990u, v =>
                { theme.HasMoonParams = true; theme.MoonGlareIntensity = v; }, overridesOnly);
            any |= Param(sky, 1497266116u, v =>
                { theme.HasMoonParams = true; theme.MoonGlareSize = v; }, overridesOnly);
            any |= Param(sky, 2939018196u, v =>
                { theme.HasMoonParams = true; theme.MoonTransparency = v; }, overridesOnly);
            any |= Param(sky, 4078964982u, v =>
                { theme.HasMoonAxis = true; theme.MoonAxisElevation = v; }, overridesOnly);
            any |= Param(sky, 1113527504u, v =>
                { theme.HasMoonAxis = true; theme.MoonAxisZOffset = v; }, overridesOnly);
            any |= Param(sky, 1767802539u, v =>
                { theme.HasMoonAxis = true; theme.MoonAxisXyRotation = v; }, overridesOnly);
            any |= Param(sky, 3844632792u, v =>
                { theme.HasStarBrightness = true; theme.StarBrightness = v; }, overridesOnly);

            return any;
        }

        private bool ApplySunRecord(RecordRef sun, SkyTheme theme, bool overridesOnly = false)
        {
            if (!sun.Valid)
                return false;

            bool any = false;
            // Disc size and intensity share HasSunDiscParams, so either one being read marks both
            // as stated.
            any |= Param(sun, 2621431533u, v =>
            { theme.HasSunDiscParams = true; theme.SunDiscSize = v; }, overridesOnly);
            any |= Param(sun, 1919532893u, v =>
            { theme.HasSunDiscParams = true; theme.SunDiscIntensity = v; }, overridesOnly);
            var colour = new float[3];
            if (Stated(sun, overridesOnly,
                (1089205886u, ObjectType),
                (870627875u, FloatType),
                (920241615u, FloatType),
                (3156817790u, FloatType),
                (1274785983u, FloatType))
                && (ReadColourRecordField(sun, 1089205886u, colour)
                    || ReadFlatColour(
                        sun, 870627875u, 920241615u,
                        3156817790u, 1274785983u, colour)))
            {
                Array.Copy(colour, theme.SunDiscColour, 3);
                theme.HasSunDiscColour = true;
                any = true;
            }
            any |= Param(sun, 595030609u, v =>
            { theme.HasSunBeams = true; theme.SunBeamsWidth = v; }, overridesOnly);
            any |= Param(sun, 2141590794u, v =>
            { theme.HasSunBeams = true; theme.SunBeamsHeight = v; }, overridesOnly);
            any |= Param(sun, 92093066u, v =>
            { theme.HasSunBeams = true; theme.SunBeamsIntensity = v; }, overridesOnly);
            any |= Param(sun, 2061274853u, v =>
            { theme.HasSunGlare = true; theme.SunGlareIntensity = v; }, overridesOnly);
            any |= Param(sun, 1471098613u, v =>
            { theme.HasSunGlare = true; theme.SunGlareSize = v; }, overridesOnly);
            // These texture hashes repeat the sky record's. When the sun is a separate record, its
            // textures overwrite those read from the sky.
            if (!overridesOnly)
            {
                any |= Texture(sun, 1797908643u, h =>
                { theme.HasSunDiscTexture = true; theme.SunDiscTextureHash = h; });
                any |= Texture(sun, 3317899816u, h =>
                { theme.HasSunBeamsTexture = true; theme.SunBeamsTextureHash = h; });
                any |= Texture(sun, 1230884139u, h =>
                { theme.HasSunGlareTexture = true; theme.SunGlareTextureHash = h; });
            }
            return any;
        }

        private bool ApplyFogRecord(RecordRef fog, SkyTheme theme, bool overridesOnly = false)
        {
            if (!fog.Valid)
                return false;

            bool any = false;
            var colour = new float[3];
            if (Stated(fog, overridesOnly,
                (1714763605u, ObjectType),
                (573171330u, FloatType),
                (1302157858u, FloatType),
                (2271548921u, FloatType),
                (16785600u, FloatType))
                && (ReadColourRecordField(fog, 1714763605u, colour)
                    || ReadFlatColour(fog, 573171330u, 1302157858u,
                        2271548921u, 16785600u, colour)))
            {
                Array.Copy(colour, theme.FogColour, 3);
                theme.HasFogColour = true;
                any = true;
            }

            // Each near or far value sets both its group flag and its own flag. HasNearFog
            // therefore means at least one of near distance or near density was read.
            any |= Param(fog, 3661593258u, v =>
            {
                theme.NearDistance = v;
                theme.HasNearFog = true;
                theme.HasNearDistance = true;
            }, overridesOnly);
            any |= Param(fog, 2448427717u, v =>
            {
                theme.NearDensity = v;
                theme.HasNearFog = true;
                theme.HasNearDensity = true;
            }, overridesOnly);
            any |= Param(fog, 4279584325u, v =>
            {
                theme.FarDistance = v;
                theme.HasFarFog = true;
                theme.HasFarDistance = true;
            }, overridesOnly);
            any |= Param(fog, 3789496500u, v =>
            {
                theme.FarDensity = v;
                theme.HasFarFog = true;
                theme.HasFarDensity = true;
            }, overridesOnly);
            any |= Param(fog, 3427524464u, v =>
            {
                theme.CloseFogMaxDistance = v;
                theme.HasCloseFogMaxDistance = true;
            }, overridesOnly);
            any |= Param(fog, 1968015754u, v =>
            {
                theme.FoggingStart = v;
                theme.HasFoggingStart = true;
            }, overridesOnly);

            // The trace re-reads the raw fog fields whatever the mode, so it shows what the record
            // holds, with "-" for an absent field.
            if (System.Environment.GetEnvironmentVariable("PELDELIX_FOG_TRACE") == "1")
            {
                GD.Print($"[fog-trace] Fogging record states:"
                    + (ReadFloat(fog, 3661593258u, out float tnd) ? $" NearDistance={tnd}" : " NearDistance=-")
                    + (ReadFloat(fog, 2448427717u, out float tnn) ? $" NearDensity={tnn}" : " NearDensity=-")
                    + (ReadFloat(fog, 4279584325u, out float tfd) ? $" FarDistance={tfd}" : " FarDistance=-")
                    + (ReadFloat(fog, 3789496500u, out float tfn) ? $" FarDensity={tfn}" : " FarDensity=-")
                    + (ReadFloat(fog, 1968015754u, out float tfs) ? $" FoggingStart={tfs}" : " FoggingStart=-")
                    + (ReadFloat(fog, 3427524464u, out float tfmax) ? $" CloseFogMaxDistance={tfmax}" : " CloseFogMaxDistance=-")
                    + (theme.HasFogColour ? $" CloseFogColour=({theme.FogColour[0]:0.000},{theme.FogColour[1]:0.000},{theme.FogColour[2]:0.000})" : " CloseFogColour=-"));
            }
            return any;
        }

        private bool ApplyWeatherThemeRecord(RecordRef themeRecord, WeatherTheme theme)
        {
            if (!themeRecord.Valid)
                return false;

            bool any = false;
            var sky = ResolvePortableRecordField(themeRecord, 606125988u);
            // Weather reuses the sky link for rain and snow, falling back to the theme record
            // itself.
            any |= sky.Valid ? ApplyWeatherSkyRecord(sky, theme) : ApplyWeatherSkyRecord(themeRecord, theme);

            var wind = ResolvePortableRecordField(themeRecord, 3190310995u);
            any |= wind.Valid ? ApplyWeatherWindRecord(wind, theme) : ApplyWeatherWindRecord(themeRecord, theme);

            var groundMist = ResolvePortableRecordField(themeRecord, 1705670927u);
            // Ground mist needs a linked record; the theme record itself is not tried.
            if (groundMist.Valid && ReadFloat(groundMist, 1824746030u, out float strength))
            {
                theme.HasGroundMist = true;
                theme.GroundMistStrength = strength;
                any = true;
            }

            return any;
        }

        private bool ApplyWeatherSkyRecord(RecordRef sky, WeatherTheme theme)
        {
            bool any = false;
            if (!sky.Valid)
                return false;

            // Weather readers never pass overridesOnly, so any stated value is read.
            any |= Param(sky, 4456081u, v =>
            { theme.HasRain = true; theme.RainDensity = v; });
            any |= Param(sky, 4064890156u, v =>
            { theme.HasRain = true; theme.RainSize = v; });
            any |= Param(sky, 473149144u, v =>
            { theme.HasSnow = true; theme.SnowFallSpeed = v; });
            any |= Param(sky, 3309861239u, v =>
            { theme.HasSnow = true; theme.SnowSize = v; });

            return any;
        }

        private bool ApplyWeatherWindRecord(RecordRef wind, WeatherTheme theme)
        {
            bool any = false;
            if (!wind.Valid)
                return false;

            any |= Param(wind, 1182749472u, v =>
            { theme.HasWind = true; theme.WindStrengthMin = v; });
            any |= Param(wind, 1048528590u, v =>
            { theme.HasWind = true; theme.WindStrengthMax = v; });
            any |= Param(wind, 3965514771u, v =>
            { theme.HasWind = true; theme.WindStrengthVariation = v; });
            any |= Param(wind, 2267341272u, v =>
            { theme.HasWind = true; theme.WindXyRotationMin = v; });
            any |= Param(wind, 2401562166u, v =>
            { theme.HasWind = true; theme.WindXyRotationMax = v; });
            any |= Param(wind, 3603258076u, v =>
            { theme.HasWind = true; theme.WindElevationMin = v; });
            any |= Param(wind, 3737478962u, v =>
            { theme.HasWind = true; theme.WindElevationMax = v; });
            any |= Param(wind, 2713790503u, v =>
            { theme.HasWind = true; theme.WindChangeFrequency = v; });
            any |= Param(wind, 1531312243u, v =>
            { theme.HasWind = true; theme.WindChangeDuration = v; });
            any |= Param(wind, 1534193053u, v =>
            { theme.HasWind = true; theme.WindDirectionVariation = v; });

            return any;
        }

        /// <summary>
        /// Stated is checked before the read. In overrides mode a field found only once is ignored,
        /// even though ReadFloat would find it.
        /// </summary>
        private bool Param(RecordRef record, uint hash, Action<float> assign, bool overridesOnly = false)
        {
            if (!Stated(record, overridesOnly, (hash, FloatType))
                || !ReadFloat(record, hash, out float value))
                return false;
            assign(value);
            return true;
        }

        /// <summary>
        /// Textures follow base links like floats but never consult Stated. The callers skip them
        /// in overrides mode instead.
        /// </summary>
        private bool Texture(RecordRef record, uint hash, Action<uint> assign)
        {
            if (!FindField(record, hash, AnyType, out var field))
                return false;
            if (field.Raw == 0 || field.Raw == EmptyHash)
                return false;
            assign(field.Raw);
            return true;
        }

        public void CollectDaySetTimes(List<float> times)
        {
            if (_envThemes.Count > 0)
                return;
            // Prefers the level DaySet in view 0, otherwise the first DaySet found in any view.
            var mainDaySet = FindDaySet(levelOnly: true);
            if (!mainDaySet.Valid)
                mainDaySet = FindDaySet(levelOnly: false);
            if (!mainDaySet.Valid)
                return;

            // Each record-link field of the DaySet is treated as an entry. Entries without a time
            // slider default to 0.5.
            foreach (var field in _views[mainDaySet.Db].Fields(mainDaySet.Index))
            {
                if (!IsRecordLink(field))
                    continue;
                var referenced = FieldToRecord(field);
                if (!referenced.Valid)
                    continue;
                // Entries without a theme record carry no day anchor.
                if (!ResolvePortableRecordField(referenced, DaySetThemeFieldHash).Valid)
                    continue;

                float time = 0.5f;
                if (ReadFloat(referenced, TimeOfDaySliderHash, out float slider))
                    time = Lighting.Chain.NormalizeTimeOfDay(slider);
                // Drops only exact duplicate times, compared after normalisation.
                if (!times.Contains(time))
                    times.Add(time);
            }
        }

        // Pick the DaySet entry whose time lies nearest the target time,
        // wrapping around the day, and return its theme record and time.
        private bool SelectThemeFromDaySet(RecordRef daySet, out RecordRef outTheme, out float outTime)
        {
            outTheme = default;
            outTime = 0.5f;
            if (!daySet.Valid)
                return false;

            bool found = false;
            float bestDistance = float.MaxValue;
            // Walks entries in field order. On a tie the earlier entry stays, because the
            // comparison is strictly less.
            foreach (var field in _views[daySet.Db].Fields(daySet.Index))
            {
                if (!IsRecordLink(field))
                    continue;
                var referenced = FieldToRecord(field);
                if (!referenced.Valid)
                    continue;
                var skyTheme = ResolvePortableRecordField(referenced, DaySetThemeFieldHash);
                if (!skyTheme.Valid)
                    continue;

                float time = 0.5f;
                if (ReadFloat(referenced, TimeOfDaySliderHash, out float slider))
                    time = Lighting.Chain.NormalizeTimeOfDay(slider);

                // Distance wraps around the day. For example, target 0.95 against an entry at 0.05
                // gives |0.05 − 0.95| = 0.9, then min(0.9, 0.1) = 0.1, which beats an entry at 0.7
                // (distance 0.25).
                float distance = Math.Abs(time - TargetTime);
                distance = MathF.Min(distance, 1f - distance);
                if (!found || distance < bestDistance)
                {
                    bestDistance = distance;
                    outTheme = skyTheme;
                    outTime = time;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Builds rows for inspection. LevelData rows carry a single value, 1 or 0, for whether the
        /// DaySets link resolves; other rows list their entries' slider values.
        /// </summary>
        public void CollectDaySetOwners(List<(string Record, uint RecordHash, List<float> Values)> rows)
        {
            for (int db = 0; db < _views.Count; db++)
            {
                foreach (var levelData in LookupAllInDb(LevelDataHash, db))
                {
                    // Row labels start with "db" and the view index, then the record kind and
                    // name.
                    rows.Add(($"db{db}:LevelData:{_views[db].RecordName(levelData.Index)}", _views[db].RecordHash(levelData.Index), new List<float> {
                        ResolvePortableRecordField(levelData, DaySetsFieldHash).Valid ? 1f : 0f }));
                }
                for (int i = 0; i < _views[db].RecordCount; i++)
                {
                    var record = new RecordRef(db, i, Valid: true);
                    if (FindLocalField(record, DaySetsFieldHash, AnyType, out _))
                    {
                        var daySet = ResolvePortableRecordField(record, DaySetsFieldHash);
                        var values = new List<float>();
                        if (daySet.Valid)
                            foreach (var field in _views[daySet.Db].Fields(daySet.Index))
                            {
                                if (!IsRecordLink(field))
                                    continue;
                                var valueRecord = FieldToRecord(field);
                                // Slider values pass through ToLinearInput, so they are divided by
                                // 255 and clamped at 0; for example, 12 becomes about 0.047.
                                if (valueRecord.Valid && ReadFloat(valueRecord, TimeOfDaySliderHash, out float valueTime))
                                    values.Add(ToLinearInput(valueTime));
                            }
                        rows.Add(($"db{db}:{_views[db].RecordName(i)}", _views[db].RecordHash(i), values));
                    }
                }
            }
        }

        /// <summary>
        /// Makes two passes over the view range: first the DaySets link of LevelData records, then
        /// any record with a local DaySets field whose link resolves. levelOnly limits the range to
        /// view 0; with no views, maxDb is 0 and default is returned.
        /// </summary>
        private RecordRef FindDaySet(bool levelOnly)
        {
            int maxDb = levelOnly ? Math.Min(_views.Count, 1) : _views.Count;

            for (int db = 0; db < maxDb; db++)
            {
                foreach (var levelData in LookupAllInDb(LevelDataHash, db))
                {
                    var ds = ResolvePortableRecordField(levelData, DaySetsFieldHash);
                    if (ds.Valid)
                        return ds;
                }
            }

            for (int db = 0; db < maxDb; db++)
            {
                for (int i = 0; i < _views[db].RecordCount; i++)
                {
                    var record = new RecordRef(db, i, Valid: true);
                    if (FindLocalField(record, DaySetsFieldHash, AnyType, out _))
                    {
                        var ds = ResolvePortableRecordField(record, DaySetsFieldHash);
                        if (ds.Valid)
                            return ds;
                    }
                }
            }

            return default;
        }

        private RecordRef FirstRecordWithFieldInDb(uint fieldHash, int db)
        {
            if (db >= _views.Count)
                return default;

            for (int i = 0; i < _views[db].RecordCount; i++)
            {
                var record = new RecordRef(db, i, Valid: true);
                if (FindLocalField(record, fieldHash, AnyType, out _))
                    return record;
            }

            return default;
        }

        /// <summary>
        /// TryLookup yields at most one index per view, so the list holds at most one entry per
        /// view, in view order. Hashes 0 and EmptyHash match nothing.
        /// </summary>
        private List<RecordRef> LookupAll(uint hash)
        {
            var matches = new List<RecordRef>();
            if (hash is 0 or EmptyHash)
                return matches;

            for (int db = 0; db < _views.Count; db++)
            {
                if (_views[db].TryLookup(hash, out int index))
                    matches.Add(new RecordRef(db, index, Valid: true));
            }

            return matches;
        }

        private List<RecordRef> LookupAllInDb(uint hash, int db)
        {
            var matches = new List<RecordRef>();
            if (hash is 0 or EmptyHash || db >= _views.Count)
                return matches;

            if (_views[db].TryLookup(hash, out int index))
                matches.Add(new RecordRef(db, index, Valid: true));

            return matches;
        }

        private RecordRef LookupFirst(uint hash)
        {
            var matches = LookupAll(hash);
            return matches.Count > 0 ? matches[0] : default;
        }

        /// <summary>
        /// Searches only the record's own fields, with no base-link walk.
        /// </summary>
        private bool FindLocalField(RecordRef record, uint fieldHash, byte expectedType, out GdbField found)
        {
            found = default;
            if (!record.Valid || record.Db >= _views.Count)
                return false;
            // AnyType becomes -1 for TryFindFirst; any other type code is passed as given.
            return _views[record.Db].TryFindFirst(record.Index, fieldHash, expectedType == AnyType ? -1 : expectedType, out found);
        }

        private bool FindField(RecordRef record, uint fieldHash, byte expectedType, out GdbField found)
        {
            found = default;
            if (!record.Valid || record.Db >= _views.Count)
                return false;

            // Follow the base-record link until the field turns up; a linked
            // record that carries no link of its own ends the walk.
            var current = record;
            var visited = new HashSet<long>();
            // Uses the same view-and-index key and 64-step cap as CountField, guarding against
            // cyclic or very long base chains.
            for (int depth = 0; depth < 64; depth++)
            {
                long key = ((long)current.Db << 48) ^ current.Index;
                if (!visited.Add(key))
                    return false;

                bool hasLink = FindLocalField(current, TableRecordFieldHash, AnyType, out var link);
                if (depth > 0 && !hasLink)
                    return false;
                // A match on a nearer record wins, so a value on the record itself shadows one on
                // its base.
                if (FindLocalField(current, fieldHash, expectedType, out found))
                    return true;
                if (!hasLink)
                    return false;

                current = FieldToRecord(link);
                if (!current.Valid)
                    return false;
            }
            return false;
        }

        // The classic parameter block: defaults, then the level theme, then the
        // DaySet entries around dayFraction blended over it by their flags.
        public bool EvaluateClassic(float dayFraction, float[] output)
        {
            if (_envThemes.Count > 0)
                return EvaluateClassicEnvTheme(dayFraction, output);

            // baseValues holds four floats per parameter and baseFlags one per parameter.
            // ClassicDefaults fills the indices it lists and sets their flags; all others stay 0.
            int count = ClassicParameterCount;
            var baseValues = new float[count * 4];
            var baseFlags = new float[count];
            ClassicDefaults(baseValues, baseFlags);

            // Finding the level theme mirrors RunChain's first steps, but only the first match is
            // used. The last fallback takes the record named by the level-theme hash itself.
            RecordRef classic = default;
            foreach (var levelData in LookupAllInDb(LevelDataHash, 0))
            {
                classic = ResolvePortableRecordField(levelData, LevelThemeFieldHash);
                if (classic.Valid)
                    break;
            }
            if (!classic.Valid)
            {
                var owner = FirstRecordWithFieldInDb(LevelThemeFieldHash, 0);
                classic = owner.Valid ? ResolvePortableRecordField(owner, LevelThemeFieldHash) : default;
            }
            if (!classic.Valid)
            {
                var direct = LookupAll(LevelThemeFieldHash);
                classic = direct.Count > 0 ? direct[0] : default;
            }
            // LoadClassic rewrites every parameter in baseValues and zeroes those the level theme
            // lacks. The defaults therefore remain only when no level theme record is found.
            bool any = classic.Valid && LoadClassic(classic, baseValues, baseFlags);

            var keys = new List<(float Time, RecordRef Theme)>();
            var daySet = FindDaySet(levelOnly: true);
            if (!daySet.Valid)
                daySet = FindDaySet(levelOnly: false);
            if (daySet.Valid)
            {
                foreach (var field in _views[daySet.Db].Fields(daySet.Index))
                {
                    if (!IsRecordLink(field))
                        continue;
                    var entry = FieldToRecord(field);
                    var entryTheme = entry.Valid ? ResolvePortableRecordField(entry, DaySetThemeFieldHash) : default;
                    // An entry joins the blend only if it has both a theme record and a slider
                    // value.
                    if (entryTheme.Valid && ReadFloat(entry, TimeOfDaySliderHash, out float slider))
                    {
                        // The slider reads hh.mm.
                        int hhmm = (int)(slider * 100f);
                        // For example, slider 18.00 gives hhmm 1800: 0 minutes and 18 hours, so
                        // time = 18/24 = 0.75. Slider 6.30 gives 630, so 30/60/24 + 6/24 ≈ 0.2708.
                        float time = hhmm % 100 * (1f / 60f) * (1f / 24f) + hhmm / 100 * (1f / 24f);
                        keys.Add((time, entryTheme));
                    }
                }
            }
            // Keys are sorted by time so that FindIndex below finds the first key after
            // dayFraction.
            keys.Sort((a, b) => a.Time.CompareTo(b.Time));

            // Output starts from the base values, and the keys are blended over it below.
            Array.Copy(baseValues, output, count * 4);
            if (keys.Count > 0)
            {
                var values = new float[count * 4];
                var flags = new float[count];
                // A single key applies at every time of day, with no interpolation.
                if (keys.Count == 1)
                {
                    LoadClassic(keys[0].Theme, values, flags);
                }
                else
                {
                    // When no key is later than dayFraction, next wraps to the first key. With
                    // keys at 0.25 and 0.75 and dayFraction 0.9: next is 0, previous is 1, from =
                    // 0.75, to = 0.25 + 1 = 1.25, t = 0.15/0.5 = 0.3. At 0.1: from = 0.75 − 1 =
                    // −0.25, to = 0.25, t = 0.35/0.5 = 0.7.
                    int next = keys.FindIndex(k => k.Time > dayFraction);
                    if (next < 0)
                        next = 0;
                    int previous = (next - 1 + keys.Count) % keys.Count;
                    float from = keys[previous].Time;
                    float to = keys[next].Time;
                    if (from > dayFraction)
                        from--;
                    if (to < dayFraction)
                        to++;
                    // t runs from 0 at the previous key to 1 at the next.
                    float t = Math.Clamp((dayFraction - from) / (to - from), 0f, 1f);

                    var fromValues = new float[count * 4];
                    var fromFlags = new float[count];
                    var toValues = new float[count * 4];
                    var toFlags = new float[count];
                    LoadClassic(keys[previous].Theme, fromValues, fromFlags);
                    LoadClassic(keys[next].Theme, toValues, toFlags);
                    // Parameters a key cannot read load as zero with flag 0. A parameter stated by
                    // only one of the two keys therefore fades in: flag 1 at one end and 0 at the
                    // other gives 0.5 midway.
                    for (int i = 0; i < count * 4; i++)
                        values[i] = fromValues[i] * (1f - t) + toValues[i] * t;
                    for (int i = 0; i < count; i++)
                        flags[i] = fromFlags[i] * (1f - t) + toFlags[i] * t;
                }

                // Values are added over the base scaled by (1 − flag). With flag 1, a stated value
                // v replaces the base. With flag 0.5 and only the from-key stating v, the blended
                // value is 0.5v, so output = 0.5 × base + 0.5v.
                for (int p = 0; p < count; p++)
                    for (int c = 0; c < 4; c++)
                        output[p * 4 + c] = output[p * 4 + c] * (1f - flags[p]) + values[p * 4 + c];
                // any becomes true once any key exists, even if none of its parameters were read.
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Group paths are comma-separated field names. Each name is hashed with Fnv1 and resolved
        /// as a link from the previous record, starting at theme. Each resolved group, failed ones
        /// included, is cached per path string for this call.
        /// </summary>
        private bool LoadClassic(RecordRef theme, float[] values, float[] flags)
        {
            bool any = false;
            var groups = new Dictionary<string, RecordRef>();
            foreach (var param in Engine_ClassicThemeParams.All)
            {
                if (!groups.TryGetValue(param.Group, out var group))
                {
                    group = theme;
                    foreach (var part in param.Group.Split(','))
                        group = group.Valid ? ResolvePortableRecordField(group, Engine_GameHash.Fnv1(part)) : default;
                    groups[param.Group] = group;
                }
                if (!group.Valid)
                    continue;

                int o = param.Index * 4;
                uint fieldHash = Engine_GameHash.Fnv1(param.Field);
                bool read = false;
                // Type 3 is a float stored in the first of the four slots. Any other type is a
                // colour, read from a linked colour record or from flat Red, Green and Blue fields
                // named after the parameter.
                if (param.Type == 3)
                {
                    if (ReadFloat(group, fieldHash, out float value))
                    {
                        values[o] = value;
                        values[o + 1] = 0f;
                        values[o + 2] = 0f;
                        values[o + 3] = 0f;
                        read = true;
                    }
                }
                else
                {
                    var colour = ResolvePortableRecordField(group, fieldHash);
                    float r = 0f, g = 0f, b = 0f, factor = 1f;
                    bool hasRgb = colour.Valid
                        ? ReadFloat(colour, RedHash, out r) && ReadFloat(colour, GreenHash, out g) && ReadFloat(colour, BlueHash, out b)
                        : ReadFloat(group, Engine_GameHash.Fnv1(param.Field + "Red"), out r)
                            && ReadFloat(group, Engine_GameHash.Fnv1(param.Field + "Green"), out g)
                            && ReadFloat(group, Engine_GameHash.Fnv1(param.Field + "Blue"), out b);
                    if (hasRgb)
                    {
                        // Only type 2 reads a factor, and a missing factor counts as 1. Other
                        // colour types keep the initial factor of 1.
                        if (param.Type == 2
                            && !(colour.Valid
                                ? ReadFloat(colour, FactorHash, out factor)
                                : ReadFloat(group, Engine_GameHash.Fnv1(param.Field + "Factor"), out factor)))
                            factor = 1f;
                        // Channels are scaled by the factor and divided by 255; for example, red
                        // 255 with factor 2 gives 2.0. The fourth slot is set to 1 for colours.
                        values[o] = r * factor * (1f / 255f);
                        values[o + 1] = g * factor * (1f / 255f);
                        values[o + 2] = b * factor * (1f / 255f);
                        values[o + 3] = 1f;
                        read = true;
                    }
                }

                if (read)
                {
                    flags[param.Index] = 1f;
                    any = true;
                }
                else
                {
                    // Unread parameters are zeroed with flag 0, overwriting whatever the arrays
                    // already held.
                    values[o] = values[o + 1] = values[o + 2] = values[o + 3] = 0f;
                    flags[param.Index] = 0f;
                }
            }
            return any;
        }

        /// <summary>
        /// Sets only the listed indices. Colours fill RGB and put 1 in the fourth slot; floats fill
        /// only the first slot; both set the flag. Every other entry is left as the caller had it.
        /// </summary>
        private static void ClassicDefaults(float[] values, float[] flags)
        {
            void Colour(int i, float r, float g, float b)
            {
                values[i * 4] = r;
                values[i * 4 + 1] = g;
                values[i * 4 + 2] = b;
                values[i * 4 + 3] = 1f;
                flags[i] = 1f;
            }
            void Float(int i, float v)
            {
                values[i * 4] = v;
                flags[i] = 1f;
            }

            Colour(0, 1f, 1f, 1f);
            Colour(2, 0.8f, 0.8f, 1f);
            Colour(3, 1f, 1f, 1f);
            Colour(4, 0f, 0f, 0f);
            Float(7, 10f);
            Float(8, 1f);
            Float(9, 1f);
            Colour(10, 1f, 1f, 1f);
            Colour(11, 1f, 1f, 1f);
            Float(12, 0f);
            Colour(13, 1f, 0.3f, 0.1f);
            Float(14, 1e6f);
            Float(15, 10f);
            Float(16, 0.3f);
            Float(17, 100f);
            Float(18, 0.3f);
            Colour(19, 1f, 1f, 1f);
            Float(20, 100f);
            Float(53, 50f);
            Float(54, 20f);
            Float(55, 70f);
            Float(56, 20f);
            Float(57, 0f);
            Float(58, 1f);
            Float(59, 70f);
            Float(60, 0f);
            Float(61, 0f);
            Float(62, 50f);
            Float(63, 0f);
            Float(64, 0f);
        }

        /// <summary>
        /// Field types 4, 6 and 7 are treated as links to other records; ObjectType (6) is one of
        /// them.
        /// </summary>
        private static bool IsRecordLink(GdbField field)
            => (byte)field.Type is 4 or 6 or 7;

        /// <summary>
        /// The raw value is the target's record hash, resolved through LookupFirst. A hash present
        /// in several views therefore resolves to the lowest-numbered view.
        /// </summary>
        private RecordRef FieldToRecord(GdbField field)
        {
            if (field.Raw == 0 || field.Raw == EmptyHash)
                return default;
            if (!IsRecordLink(field))
                return default;
            return LookupFirst(field.Raw);
        }

        private RecordRef ResolvePortableRecordField(RecordRef record, uint fieldHash)
        {
            if (!FindField(record, fieldHash, AnyType, out var field))
                return default;
            return FieldToRecord(field);
        }

        /// <summary>
        /// Non-finite floats are treated as missing, so NaN and infinity never reach a theme.
        /// </summary>
        private bool ReadFloat(RecordRef record, uint fieldHash, out float value)
        {
            value = 0f;
            if (!FindField(record, fieldHash, FloatType, out var field))
                return false;
            if (!float.IsFinite(field.AsFloat))
                return false;
            value = field.AsFloat;
            return true;
        }

        /// <summary>
        /// All three channels must read, or nothing is written to outColour.
        /// </summary>
        private bool ReadColour(RecordRef record, uint red, uint green, uint blue, float[] outColour)
        {
            if (!ReadFloat(record, red, out float r)
                || !ReadFloat(record, green, out float g)
                || !ReadFloat(record, blue, out float b))
                return false;

            // Channels are authored 0..255.
            outColour[0] = ToLinearInput(r);
            outColour[1] = ToLinearInput(g);
            outColour[2] = ToLinearInput(b);
            return true;
        }

        private bool ReadFlatColour(RecordRef record, uint red, uint green, uint blue, uint factorHash, float[] outColour)
        {
            if (!ReadColour(record, red, green, blue, outColour))
                return false;

            // The factor applies only when its hash is nonzero and it reads as finite and
            // positive. For example, channels 255, 128, 0 become 1, ≈0.502, 0, and with factor 2
            // become 2, ≈1.004, 0.
            if (factorHash != 0 && ReadFloat(record, factorHash, out float factor) && float.IsFinite(factor) && factor > 0f)
            {
                outColour[0] *= factor;
                outColour[1] *= factor;
                outColour[2] *= factor;
            }
            return true;
        }

        private bool ReadColourRecordField(RecordRef record, uint fieldHash, float[] outColour)
        {
            // The colour must sit in a linked record holding the shared Red, Green and Blue fields
            // and an optional Factor field.
            var colour = ResolvePortableRecordField(record, fieldHash);
            if (!colour.Valid)
                return false;

            if (!ReadColour(colour,
                RedHash, GreenHash, BlueHash,
                outColour))
                return false;

            if (ReadFloat(colour, FactorHash, out float factor) && float.IsFinite(factor) && factor > 0f)
            {
                outColour[0] *= factor;
                outColour[1] *= factor;
                outColour[2] *= factor;
            }
            return true;
        }

        /// <summary>
        /// Scales 0..255 to 0..1 and clamps negatives to 0; for example, 128 gives ≈0.502 and −5
        /// gives 0. Values above 255 are not clamped.
        /// </summary>
        private static float ToLinearInput(float value)
            => MathF.Max(value * (1f / 255f), 0f);

        // ------------------------------------------------------------------
        // env_theme extraction.

        private static readonly (ToneMapParam Param, string Name)[] EnvToneMapNames =
        {
            (ToneMapParam.MiddleGray, "Exposure"),
            (ToneMapParam.Contrast, "Contrast"),
            (ToneMapParam.ContrastClamping, "Contrast Clamping"),
            (ToneMapParam.ContrastEnhancement, "Contrast Enhancement"),
            (ToneMapParam.ContrastEnhancementExponent, "Contrast Enhancement Exponent"),
            (ToneMapParam.ContrastMaxDeviation, "Contrast Enhancement Max Deviation"),
            (ToneMapParam.BloomThresholdAvgFactor, "Bloom Threshold"),
            (ToneMapParam.BloomFactor, "Bloom Strength"),
            (ToneMapParam.BloomBlurSize, "Bloom Blur Size"),
            (ToneMapParam.Saturation, "Saturation"),
            (ToneMapParam.SaturationMasked, "Saturation Masked"),
            (ToneMapParam.Brightness, "Brightness"),
            (ToneMapParam.BrightnessMasked, "Brightness Masked"),
            (ToneMapParam.RadialBlurFactor, "Radial Blur Factor"),
            (ToneMapParam.DofNearPlane, "Depth of Field Near Plane"),
            (ToneMapParam.DofNearFocalPlane, "Depth of Field Near Focal Plane"),
            (ToneMapParam.DofFarFocalPlane, "Depth of Field Far Focal Plane"),
            (ToneMapParam.DofFarPlane, "Depth of Field Far Plane"),
            (ToneMapParam.DofNearBlur, "Depth of Field Near Blur Amount"),
            (ToneMapParam.DofFarBlur, "Depth of Field Far Blur Amount"),
        };

        // Classic parameter indices and their env_theme block names.
        private static readonly (int Index, string Name)[] ClassicEnvThemeNames =
        {
            (0, "Main Light Colour"),
            (1, "Main Light Shadowed"),
            (2, "Ambient Colour"),
            (4, "Ambient Normal Map Darkening"),
            (5, "Distant Shadow Factor"),
            (6, "Enable Light Zone Shadow Culling"),
            (7, "Sun Intensity"),
            (8, "Sky Beta Rayleigh Multiplier"),
            (9, "Sky Beta Mie Multiplier"),
            (10, "Sky Colour"),
            (11, "Sky Complementary Colour"),
            (12, "Sky Complementary Colour Bias"),
            (13, "Sunset Colour"),
            (14, "Fogging Start"),
            (15, "Near Distance"),
            (16, "Near Density"),
            (17, "Far Distance"),
            (18, "Far Density"),
            (19, "Close Fog Colour"),
            (20, "Close Fog Max Distance"),
            (22, "Exposure"),
            (23, "Contrast"),
            (27, "Contrast Enhancement"),
            (28, "Contrast Enhancement Exponent"),
            (29, "Contrast Enhancement Max Deviation"),
            (30, "Contrast Clamping"),
            (34, "Bloom Threshold"),
            (35, "Bloom Strength"),
            (36, "Bloom Blur Size"),
            (44, "Saturation"),
            (45, "Saturation Masked"),
            (46, "Brightness"),
            (47, "Brightness Masked"),
            (48, "Radial Blur Factor"),
            (53, "Main Light Elevation"),
            (54, "Main Light Elevation"),
            (55, "Main Light Elevation"),
            (56, "Main Light Elevation"),
            (57, "Main Light XY Rotation"),
            (58, "Time Factor"),
            (59, "Sun Axis Elevation"),
            (61, "Sun Axis XY Rotation Offset"),
            (62, "Moon Axis Elevation"),
            (64, "Moon Axis XY Rotation Offset"),
            (65, "Moon Intensity"),
            (66, "Moon Size"),
            (67, "Moon Glare Intensity"),
            (68, "Moon Glare Size"),
            (69, "Moon Transparency"),
            (70, "Star Brightness"),
            (71, "Snow Size"),
            (72, "Snow Fall Speed"),
            (73, "Rain Size"),
            (74, "Rain Density"),
            (75, "Hide Occlusion Errors"),
            (76, "Wind Strength Minimum"),
            (77, "Wind Strength Maximum"),
            (78, "Wind Strength Variation"),
            (79, "Wind XY Rotation Minimum"),
            (80, "Wind Elevation Minimum"),
            (81, "Wind XY Rotation Maximum"),
            (82, "Wind Elevation Maximum"),
            (83, "Wind Direction Variation"),
            (84, "Wind Change Frequency"),
            (85, "Wind Change Duration"),
            (86, "Depth of Field Near Plane"),
            (87, "Depth of Field Near Focal Plane"),
            (88, "Depth of Field Far Focal Plane"),
            (89, "Depth of Field Far Plane"),
            (90, "Depth of Field Near Blur Amount"),
            (91, "Depth of Field Far Blur Amount"),
            (92, "Sun Disc Size"),
            (93, "Sun Disc Colour"),
            (94, "Sun Disc Intensity"),
            (95, "Sun Beams Width"),
            (96, "Sun Beams Height"),
            (97, "Sun Beams Intensity"),
            (100, "Sun Glare Intensity"),
            (101, "Sun Glare Size"),
            (102, "Disable Vista Water"),
            (133, "Cloud Transparency 1"),
            (134, "Cloud Height 1"),
            (135, "Cloud Normal Strength 1"),
            (137, "Cloud Ambient Light 1"),
            (138, "Cloud Brightness 1"),
            (141, "Cloud Size X 1"),
            (142, "Cloud Size Y 1"),
            (143, "Cloud Scale X 1"),
            (144, "Cloud Scale Y 1"),
            (145, "Cloud Velocity X 1"),
            (146, "Cloud Velocity Y 1"),
            (147, "Cloud Transparency 2"),
            (148, "Cloud Height 2"),
            (149, "Cloud Normal Strength 2"),
            (151, "Cloud Ambient Light 2"),
            (152, "Cloud Brightness 2"),
            (155, "Cloud Size X 2"),
            (156, "Cloud Size Y 2"),
            (157, "Cloud Scale X 2"),
            (158, "Cloud Scale Y 2"),
            (159, "Cloud Velocity X 2"),
            (160, "Cloud Velocity Y 2"),
            (189, "Strength"),
        };

        /// <summary>
        /// Evaluates all env_theme files at TargetTime again on every call. Each Apply path calls
        /// it once.
        /// </summary>
        private Engine_EnvThemeFile.Block EnvBlock() => Engine_EnvThemeFile.Evaluate(_envThemes, TargetTime);

        /// <summary>
        /// Assigns the block's value even when the name is not stated, and returns only the stated
        /// flag. An unstated name still overwrites the target with whatever value the block
        /// returns.
        /// </summary>
        private static bool EnvFloat(Engine_EnvThemeFile.Block block, string name, Action<float> assign)
        {
            assign(block.Float(name));
            return block.IsStated(name);
        }

        /// <summary>
        /// Behaves like EnvFloat for colours, copying only X, Y and Z of the vector.
        /// </summary>
        private static bool EnvColour(Engine_EnvThemeFile.Block block, string name, float[] into)
        {
            var v = block.Vector(name);
            into[0] = v.X;
            into[1] = v.Y;
            into[2] = v.Z;
            return block.IsStated(name);
        }

        /// <summary>
        /// A texture hash of 0 counts as absent and leaves the target unchanged, unlike floats.
        /// </summary>
        private static bool EnvTexture(Engine_EnvThemeFile.Block block, string name, Action<uint> assign)
        {
            uint hash = block.TextureHash(name);
            if (hash == 0)
                return false;
            assign(hash);
            return true;
        }

        private bool ApplyEnvThemeSky(SkyTheme theme)
        {
            var block = EnvBlock();
            // Every flag is reassigned from the block, so flags set earlier on the same theme are
            // replaced, including being set back to false.
            theme.HasSkyColour = EnvColour(block, "Sky Colour", theme.SkyColour);
            theme.HasComplementaryColour = EnvColour(block, "Sky Complementary Colour", theme.ComplementaryColour);
            theme.HasSunsetColour = EnvColour(block, "Sunset Colour", theme.SunsetColour);
            theme.HasFogColour = EnvColour(block, "Close Fog Colour", theme.FogColour);
            theme.HasMainLightColour = EnvColour(block, "Main Light Colour", theme.MainLightColour);
            theme.HasSunDiscColour = EnvColour(block, "Sun Disc Colour", theme.SunDiscColour);

            theme.HasSunIntensity = EnvFloat(block, "Sun Intensity", v => theme.SunIntensity = v);
            theme.HasRayleigh = EnvFloat(block, "Sky Beta Rayleigh Multiplier", v => theme.Rayleigh = v);
            theme.HasMie = EnvFloat(block, "Sky Beta Mie Multiplier", v => theme.Mie = v);
            theme.HasComplementaryBias = EnvFloat(block, "Sky Complementary Colour Bias", v => theme.ComplementaryBias = v);
            // The single | evaluates both sides, so both values are assigned; || would skip the
            // density when the distance is stated.
            theme.HasNearFog = EnvFloat(block, "Near Distance", v => theme.NearDistance = v) | EnvFloat(block, "Near Density", v => theme.NearDensity = v);
            theme.HasFarFog = EnvFloat(block, "Far Distance", v => theme.FarDistance = v) | EnvFloat(block, "Far Density", v => theme.FarDensity = v);
            // Close fog max distance is written but sets no flag.
            EnvFloat(block, "Close Fog Max Distance", v => theme.CloseFogMaxDistance = v);
            theme.HasFoggingStart = EnvFloat(block, "Fogging Start", v => theme.FoggingStart = v);
            theme.HasSunAxis = EnvFloat(block, "Sun Axis Elevation", v => theme.SunAxisElevation = v)
                | EnvFloat(block, "Sun Axis XY Rotation Offset", v => theme.SunAxisXyRotation = v);
            // One elevation fills all four slots.
            theme.HasMainLightElevation = EnvFloat(block, "Main Light Elevation", v =>
            {
                for (int i = 0; i < 4; i++)
                    theme.MainLightElevation[i] = v;
            });
            EnvFloat(block, "Main Light XY Rotation", v => theme.LightRigXyRotation = v);
            // The time factor is taken when finite and positive, whether or not the block states
            // it.
            float eiTimeFactor = block.Float("Time Factor");
            if (float.IsFinite(eiTimeFactor) && eiTimeFactor > 0f)
                theme.MainLightTimeFactor = eiTimeFactor;

            theme.HasMoonParams = EnvFloat(block, "Moon Intensity", v => theme.MoonIntensity = v)
                | EnvFloat(block, "Moon Size", v => theme.MoonSize = v)
                | EnvFloat(block, "Moon Glare Intensity", v => theme.MoonGlareIntensity = v)
                | EnvFloat(block, "Moon Glare Size", v => theme.MoonGlareSize = v)
                | EnvFloat(block, "Moon Transparency", v => theme.MoonTransparency = v);
            theme.HasMoonAxis = EnvFloat(block, "Moon Axis Elevation", v => theme.MoonAxisElevation = v)
                | EnvFloat(block, "Moon Axis XY Rotation Offset", v => theme.MoonAxisXyRotation = v);
            theme.HasStarBrightness = EnvFloat(block, "Star Brightness", v => theme.StarBrightness = v);

            theme.HasSunDiscParams = EnvFloat(block, "Sun Disc Size", v => theme.SunDiscSize = v)
                | EnvFloat(block, "Sun Disc Intensity", v => theme.SunDiscIntensity = v);
            theme.HasSunBeams = EnvFloat(block, "Sun Beams Width", v => theme.SunBeamsWidth = v)
                | EnvFloat(block, "Sun Beams Height", v => theme.SunBeamsHeight = v)
                | EnvFloat(block, "Sun Beams Intensity", v => theme.SunBeamsIntensity = v);
            theme.HasSunGlare = EnvFloat(block, "Sun Glare Intensity", v => theme.SunGlareIntensity = v)
                | EnvFloat(block, "Sun Glare Size", v => theme.SunGlareSize = v);
            theme.HasSkyOverlayTexture = EnvTexture(block, "Sky Overlay Texture", h => theme.SkyOverlayTextureHash = h);
            theme.HasMoonTexture = EnvTexture(block, "Moon Texture", h => theme.MoonTextureHash = h);
            theme.HasMoonGlareTexture = EnvTexture(block, "Moon Glare Texture", h => theme.MoonGlareTextureHash = h);
            theme.HasSunDiscTexture = EnvTexture(block, "Sun Disc Texture", h => theme.SunDiscTextureHash = h);
            theme.HasSunBeamsTexture = EnvTexture(block, "Sun Beams Texture", h => theme.SunBeamsTextureHash = h);
            theme.HasSunGlareTexture = EnvTexture(block, "Sun Glare Texture", h => theme.SunGlareTextureHash = h);

            // SourceTimeOfDay is the fractional part of TargetTime; for example, 1.25 gives 0.25
            // and −0.25 gives 0.75.
            theme.SourceTimeOfDay = TargetTime - MathF.Floor(TargetTime);
            // The env_theme sky path reports success whenever it runs, even if the block states
            // nothing.
            theme.HasAny = true;
            return true;
        }

        private bool ApplyEnvThemeWeather(WeatherTheme theme)
        {
            var block = EnvBlock();
            theme.HasRain = EnvFloat(block, "Rain Density", v => theme.RainDensity = v) | EnvFloat(block, "Rain Size", v => theme.RainSize = v);
            theme.HasSnow = EnvFloat(block, "Snow Fall Speed", v => theme.SnowFallSpeed = v) | EnvFloat(block, "Snow Size", v => theme.SnowSize = v);
            theme.HasWind = EnvFloat(block, "Wind Strength Minimum", v => theme.WindStrengthMin = v)
                | EnvFloat(block, "Wind Strength Maximum", v => theme.WindStrengthMax = v)
                | EnvFloat(block, "Wind Strength Variation", v => theme.WindStrengthVariation = v)
                | EnvFloat(block, "Wind XY Rotation Minimum", v => theme.WindXyRotationMin = v)
                | EnvFloat(block, "Wind XY Rotation Maximum", v => theme.WindXyRotationMax = v)
                | EnvFloat(block, "Wind Elevation Minimum", v => theme.WindElevationMin = v)
                | EnvFloat(block, "Wind Elevation Maximum", v => theme.WindElevationMax = v)
                | EnvFloat(block, "Wind Change Frequency", v => theme.WindChangeFrequency = v)
                | EnvFloat(block, "Wind Change Duration", v => theme.WindChangeDuration = v)
                | EnvFloat(block, "Wind Direction Variation", v => theme.WindDirectionVariation = v);
            // Ground mist reads the plain "Strength" name, the same name ClassicEnvThemeNames maps
            // to classic index 189.
            theme.HasGroundMist = EnvFloat(block, "Strength", v => theme.GroundMistStrength = v);
            theme.SourceTimeOfDay = TargetTime - MathF.Floor(TargetTime);
            // Unlike the sky path, weather succeeds only when at least one group is stated.
            theme.HasAny = theme.HasRain || theme.HasSnow || theme.HasWind || theme.HasGroundMist;
            return theme.HasAny;
        }

        private bool ApplyEnvThemeClouds(CloudTheme theme)
        {
            var block = EnvBlock();
            // The block names the first two layers, numbered from 1.
            int layers = 0;
            for (int layer = 0; layer < 2; layer++)
            {
                // Invariant culture keeps the name suffixes "1" and "2" the same under any system
                // locale.
                string n = (layer + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                var l = theme.Layers[layer];
                l.HasDensityMap = EnvTexture(block, "Cloud Texture " + n, h => l.DensityMapHash = h);
                l.HasTransparency = EnvFloat(block, "Cloud Transparency " + n, v => l.Transparency = v);
                l.HasNormalStrength = EnvFloat(block, "Cloud Normal Strength " + n, v => l.NormalStrength = v);
                l.HasHeight = EnvFloat(block, "Cloud Height " + n, v => l.Height = v);
                l.HasAmbient = EnvFloat(block, "Cloud Ambient Light " + n, v => l.AmbientLight = v);
                l.HasBrightness = EnvFloat(block, "Cloud Brightness " + n, v => l.Brightness = v);
                l.HasSize = EnvFloat(block, "Cloud Size X " + n, v => l.SizeX = v) | EnvFloat(block, "Cloud Size Y " + n, v => l.SizeY = v);
                l.HasTextureScale = EnvFloat(block, "Cloud Scale X " + n, v => l.TextureScaleX = v) | EnvFloat(block, "Cloud Scale Y " + n, v => l.TextureScaleY = v);
                l.HasVelocity = EnvFloat(block, "Cloud Velocity X " + n, v => l.VelocityX = v) | EnvFloat(block, "Cloud Velocity Y " + n, v => l.VelocityY = v);
                // A layer is enabled when any of its groups is stated. Slots 2 and 3 are never
                // touched by this path.
                l.Enabled = l.HasDensityMap || l.HasTransparency || l.HasNormalStrength || l.HasHeight || l.HasAmbient || l.HasBrightness || l.HasSize || l.HasTextureScale || l.HasVelocity;

                if (l.Enabled)
                    layers++;
            }
            theme.LayerCount = layers;
            theme.SourceTimeOfDay = TargetTime - MathF.Floor(TargetTime);
            theme.HasAny = layers > 0;
            return theme.HasAny;
        }

        /// <summary>
        /// Shares the static writer below with TryExtractToneMapEnvTheme, passing the block
        /// evaluated at TargetTime.
        /// </summary>
        private bool ApplyEnvThemeToneMap(ToneMapTheme theme) => ApplyEnvThemeToneMap(EnvBlock(), TargetTime, theme);

        /// <summary>The per-block write of <see cref="ApplyEnvThemeToneMap(ToneMapTheme)"/>, shared with
        /// TryExtractToneMapEnvTheme.</summary>
        internal static bool ApplyEnvThemeToneMap(Engine_EnvThemeFile.Block block, float time, ToneMapTheme theme)
        {
            // Writes the 20 names in EnvToneMapNames; for example, "Exposure" feeds MiddleGray.
            // Values are assigned even when unstated, but Present is only ever set to true here,
            // so callers reusing a theme must clear it first. The remaining parameters of the 38
            // keep their values.
            bool stated = false;
            foreach (var (param, name) in EnvToneMapNames)
            {
                theme[param] = block.Float(name);
                if (block.IsStated(name))
                {
                    theme.Present[(int)param] = true;
                    stated = true;
                }
            }
            // Uses the same fractional-part rule as the sky path, applied to the given time.
            theme.SourceTimeOfDay = time - MathF.Floor(time);
            theme.HasAny = stated;
            return stated;
        }

        // Defaults first, then every named parameter straight from the block
        // at the given time.
        private bool EvaluateClassicEnvTheme(float dayFraction, float[] output)
        {
            // Output is cleared and then defaulted, and the flags go to a throwaway array because
            // this path does no blending.
            int count = ClassicParameterCount;
            Array.Clear(output, 0, count * 4);
            ClassicDefaults(output, new float[count]);

            var block = Engine_EnvThemeFile.Evaluate(_envThemes, dayFraction);
            // Every listed index is written from the block whether stated or not, replacing its
            // default. Indices 53 to 56 all read "Main Light Elevation", so those four slots
            // match. Unlisted indices keep their defaults or zero.
            foreach (var (index, name) in ClassicEnvThemeNames)
            {
                int o = index * 4;
                // The type is taken from Engine_ClassicThemeParams.All at the position equal to
                // the index.
                if (Engine_ClassicThemeParams.All[index].Type == 3)
                {
                    output[o] = block.Float(name);
                    output[o + 1] = output[o + 2] = output[o + 3] = 0f;
                }
                else
                {
                    var v = block.Vector(name);
                    output[o] = v.X;
                    output[o + 1] = v.Y;
                    output[o + 2] = v.Z;
                    output[o + 3] = 1f;
                }
            }
            // Always succeeds once any env_theme file is present.
            return true;
        }
    }
}
