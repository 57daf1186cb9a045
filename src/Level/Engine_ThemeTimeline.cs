using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peldelix.Lighting;

namespace Peldelix.Level;

/// <summary>
/// Time-interpolated extraction over the environment theme tables.
///
/// Themes are authored at the day-set times <c>_DaySetTimes</c>. A time of day with
/// no authored theme key of its own is blended from the themes authored at the two
/// set times bracketing it, wrapping cyclically across the 0/1 seam.
///
/// Extracted themes are memoised per loaded set.
/// </summary>
public static class Engine_ThemeTimeline
{
    // Memoise per loaded set, keyed by identity of the byte[] list — the same handles
    // the extractors use, so the cache can never serve different data than the
    // source. A weak table, so an entry goes once its set is no longer referenced.
    private static readonly ConditionalWeakTable<object, Memo> Memos = new();

    /// <summary>
    /// Only successful extractions are stored, so a failed extract is tried again on the next call.
    /// The one exception is the timeline parse, whose failure is remembered.
    /// </summary>
    private sealed class Memo
    {
        /// <summary>
        /// Null means the timeline has not been read yet; an empty list means it was read and gave
        /// nothing.
        /// </summary>
        public List<float>? Times;
        /// <summary>
        /// Painted entries are keyed by paint hash and slot time together, since one slot time can
        /// carry different themes under different paints.
        /// </summary>
        public readonly Dictionary<(uint Hash, float Time), SkyTheme> PaintedSky = new();
        public readonly Dictionary<(uint Hash, float Time), LightingTheme> PaintedLighting = new();
        /// <summary>
        /// Time keys are the exact floats Resolve returns from the timeline list, so lookups hit by
        /// exact equality. An arbitrary target time is never used as a key.
        /// </summary>
        public readonly Dictionary<float, SkyTheme> Sky = new();
        public readonly Dictionary<float, LightingTheme> Lighting = new();
        public readonly Dictionary<float, CloudTheme> Clouds = new();
        public readonly Dictionary<float, ToneMapTheme> ToneMap = new();
        public readonly Dictionary<float, WaterTheme> Water = new();
        // Painted-set timelines: per paint hash, the day-set times the set carries.
        public readonly Dictionary<uint, List<float>> PaintedTimes = new();
    }

    /// <summary>
    /// GetOrCreateValue keys on the list object's identity, not its contents. A different list
    /// holding the same arrays gets a fresh, empty memo.
    /// </summary>
    private static Memo MemoFor(IReadOnlyList<byte[]> gdbs) =>
        Memos.GetOrCreateValue(gdbs);

    private static bool CachedTimes(IReadOnlyList<byte[]> gdbs, out List<float> times)
    {
        var memo = MemoFor(gdbs);
        // A cached empty list reports false. A set whose timeline failed to parse then falls back
        // to the single-key read on every later call, with no re-parse.
        if (memo.Times is not null) { times = memo.Times; return times.Count > 0; }
        bool ok = Engine_EnvironmentTheme.TryGetDaySetTimes(gdbs, out times!);
        // A failure is stored as an empty list rather than left null, so the parse is never
        // repeated for this set.
        memo.Times = ok && times is not null ? times : new List<float>();
        times = memo.Times;
        return ok && times.Count > 0;
    }

    private static bool CachedSky(IReadOnlyList<byte[]> gdbs, float time, out SkyTheme theme)
    {
        var memo = MemoFor(gdbs);
        if (memo.Sky.TryGetValue(time, out theme)) return true;
        bool ok = Engine_EnvironmentTheme.TryExtractSky(gdbs, time, out theme);
        if (ok) memo.Sky[time] = theme;
        return ok;
    }

    private static bool CachedClouds(IReadOnlyList<byte[]> gdbs, float time, out CloudTheme theme)
    {
        var memo = MemoFor(gdbs);
        if (memo.Clouds.TryGetValue(time, out theme)) return true;
        bool ok = Engine_EnvironmentTheme.TryExtractClouds(gdbs, time, out theme);
        if (ok) memo.Clouds[time] = theme;
        return ok;
    }

    private static bool CachedToneMap(IReadOnlyList<byte[]> gdbs, float time, out ToneMapTheme theme)
    {
        var memo = MemoFor(gdbs);
        if (memo.ToneMap.TryGetValue(time, out theme)) return true;
        bool ok = Engine_EnvironmentTheme.TryExtractToneMap(gdbs, time, out theme);
        if (ok) memo.ToneMap[time] = theme;
        return ok;
    }
    private static bool CachedWater(IReadOnlyList<byte[]> gdbs, float time, out WaterTheme theme)
    {
        var memo = MemoFor(gdbs);
        if (memo.Water.TryGetValue(time, out theme)) return true;
        bool ok = Engine_WaterTheme.TryExtract(gdbs, time, out theme);
        if (ok) memo.Water[time] = theme;
        return ok;
    }

    private static bool CachedLighting(IReadOnlyList<byte[]> gdbs, float time, out LightingTheme theme)
    {
        var memo = MemoFor(gdbs);
        if (memo.Lighting.TryGetValue(time, out theme)) return true;
        bool ok = Engine_LightingTheme.TryExtract(gdbs, time, out theme);
        if (ok) memo.Lighting[time] = theme;
        return ok;
    }

    /// <summary>
    /// The two authored set times bracketing an arbitrary target time, with the lerp
    /// weight from the first to the second. <paramref name="TimeA"/> may be greater
    /// than <paramref name="TimeB"/> — that is the wrap-across-midnight case.
    /// </summary>
    public readonly record struct Bracket(float TimeA, float TimeB, float Weight);

    /// <summary>The bracket for <paramref name="target"/>; a target past the end
    /// resolves like a target before the start, through one rule.</summary>
    public static Bracket Resolve(IReadOnlyList<float> sortedTimes, float target)
    {
        // With no set times there is nothing to bracket, so the target comes back as both ends.
        // The blended readers never get here, since they fall back below two times.
        if (sortedTimes.Count == 0) return new(target, target, 0f);
        // A single set time brackets every target with itself at weight 0.
        if (sortedTimes.Count == 1) return new(sortedTimes[0], sortedTimes[0], 0f);

        // Positions live in [0,1); the target is reduced once, here.
        float t = target - MathF.Floor(target);

        // The scan assumes sortedTimes is ascending. Using <= means a target exactly on a set time
        // becomes TimeA with weight 0, so the authored theme is served unblended. Example: with
        // times {0.25, 0.75} and t 0.25, hi is 1 and the bracket is (0.25, 0.75, 0).
        int hi = 0; // first set time strictly greater than t (midnight when none is)
        while (hi < sortedTimes.Count && sortedTimes[hi] <= t) hi++;
        int prev = hi - 1;
        int next = hi;

        // No set time at or below t, or none above it: the bracket wraps across
        // midnight from the last set time back round to the first.
        if (prev < 0 || next >= sortedTimes.Count)
        {
            // The wrap bracket always runs from the last time to the first. Example with times
            // {0.25, 0.75}: t 0.9 lies past the last time, so into is 0.9 − 0.75 = 0.15 over a
            // span of 0.5, giving w 0.3. t 0.1 lies before the first time, so into is 0.1 + 0.25 =
            // 0.35, giving w 0.7. A target of −0.1 is first reduced to 0.9.
            float tA = sortedTimes[^1];
            float tB = sortedTimes[0];
            // The span is the distance from tA forward through midnight to tB. It is near zero
            // only when the times sit at the very ends of [0,1), and then the guard gives weight 0
            // instead of dividing by it.
            float span = 1f - tA + tB;
            float into = prev < 0 ? t + (1f - tA) : t - tA;
            float w = span > 1e-5f ? into / span : 0f;
            return new(tA, tB, Math.Clamp(w, 0f, 1f));
        }

        // Here a <= t < b, so gap is always positive; the guard only catches a gap too small to
        // divide by. Example: {0.25, 0.75} at t 0.5 gives w 0.5.
        float a = sortedTimes[prev];
        float b = sortedTimes[next];
        float gap = b - a;
        return new(a, b, gap > 1e-5f ? Math.Clamp((t - a) / gap, 0f, 1f) : 0f);
    }

    /// <summary>
    /// Sky theme AT an arbitrary time of day, by blending the sky authored at the two
    /// enclosing set times. Falls back to the single-key read when the timeline will
    /// not parse.
    /// </summary>
    public static bool TryExtractSkyBlended(IReadOnlyList<byte[]> gdbs, float targetTime, out SkyTheme theme)
    {
        // Below two set times there is no bracket to blend, so the single-key read at the raw
        // target is used, uncached.
        if (!CachedTimes(gdbs, out var times) || times.Count < 2)
            return Engine_EnvironmentTheme.TryExtractSky(gdbs, targetTime, out theme);

        var (a, b, w) = Resolve(times, targetTime);
        // Both ends are read even at weight 0, so both are cached for later frames.
        bool haveA = CachedSky(gdbs, a, out var ta);
        bool haveB = CachedSky(gdbs, b, out var tb);
        // If only one end extracts, that side is returned whole with its own SourceTimeOfDay, not
        // the target's. If neither does, theme holds the failed B read and the result is false.
        if (!haveA || !haveB)
        {
            theme = haveA ? ta : tb;
            return haveA || haveB;
        }

        // BlendSky leaves SourceTimeOfDay at −1; the next line must follow to stamp the target.
        theme = BlendSky(ta, tb, w);
        theme.SourceTimeOfDay = targetTime - MathF.Floor(targetTime); // normalised to [0,1)
        return true;
    }

    /// <summary>Cloud theme at an arbitrary time of day, blended like
    /// <see cref="TryExtractSkyBlended(IReadOnlyList{byte[]}, float, out SkyTheme)"/>
    /// (same bracketing).</summary>
    public static bool TryExtractCloudsBlended(IReadOnlyList<byte[]> gdbs, float targetTime, out CloudTheme theme)
    {
        if (!CachedTimes(gdbs, out var times) || times.Count < 2)
            return Engine_EnvironmentTheme.TryExtractClouds(gdbs, targetTime, out theme);

        // This uses the same bracketing, fallback and partial-read rules as the sky reader.
        var (a, b, w) = Resolve(times, targetTime);
        bool haveA = CachedClouds(gdbs, a, out var ta);
        bool haveB = CachedClouds(gdbs, b, out var tb);
        if (!haveA || !haveB)
        {
            theme = haveA ? ta : tb;
            return haveA || haveB;
        }

        theme = BlendClouds(ta, tb, w);
        theme.SourceTimeOfDay = targetTime - MathF.Floor(targetTime); // normalised to [0,1)
        return true;
    }

    /// <summary>
    /// Lighting theme at an arbitrary time of day, blended across the two authored set
    /// times enclosing it (same bracketing as the sky/clouds readers above — see
    /// <see cref="BlendLighting"/>).
    /// </summary>
    public static bool TryExtractLightingBlended(IReadOnlyList<byte[]> gdbs, float targetTime, out LightingTheme theme)
    {
        if (!CachedTimes(gdbs, out var times) || times.Count < 2)
            return Engine_LightingTheme.TryExtract(gdbs, targetTime, out theme);

        var (a, b, w) = Resolve(times, targetTime);
        bool haveA = CachedLighting(gdbs, a, out var ta);
        bool haveB = CachedLighting(gdbs, b, out var tb);
        if (!haveA || !haveB)
        {
            theme = haveA ? ta : tb;
            return haveA || haveB;
        }

        // BlendLighting copies SourceTimeOfDay from the A side; the next line replaces it with the
        // target.
        theme = BlendLighting(ta, tb, w);
        theme.SourceTimeOfDay = targetTime - MathF.Floor(targetTime); // normalised to [0,1)
        return true;
    }

    /// <summary>
    /// PAINTED-SET lighting at an arbitrary time of day: blend across the bracketing
    /// slots of the paint <paramref name="daySetHash"/>, each extracted under that
    /// hash. When the set carries its own environment themes, this reads the lighting
    /// for <paramref name="targetTime"/> directly instead.
    /// </summary>
    public static bool TryExtractLightingBlended(IReadOnlyList<byte[]> gdbs, float targetTime, uint daySetHash, out LightingTheme theme)
    {
        // Sets carrying their own environment themes are read at the target directly, bypassing
        // the painted timeline and its caches.
        if (Engine_EnvironmentTheme.CarriesEnvThemes(gdbs))
            return Engine_LightingTheme.TryExtract(gdbs, targetTime, daySetHash, out theme);

        var memo = MemoFor(gdbs);
        // Painted timelines are cached per hash, and the painted sky reader shares this entry. An
        // empty timeline is cached too, so it is never fetched again for that hash.
        if (!memo.PaintedTimes.TryGetValue(daySetHash, out var times))
            memo.PaintedTimes[daySetHash] = times = Engine_LightingTheme.DaySetTimes(gdbs, daySetHash);
        // With no slots under this hash, the result is a default theme and false.
        if (times.Count == 0) { theme = new LightingTheme(); return false; }
        // A single slot serves every target time unblended.
        if (times.Count < 2) return CachedPainted(gdbs, daySetHash, times[0], out theme);

        // Resolve needs this list in ascending order.
        var (a, b, w) = Resolve(times, targetTime);
        bool haveA = CachedPainted(gdbs, daySetHash, a, out var ta);
        bool haveB = CachedPainted(gdbs, daySetHash, b, out var tb);
        if (!haveA || !haveB)
        {
            theme = haveA ? ta : tb;
            return haveA || haveB;
        }

        theme = BlendLighting(ta, tb, w);
        theme.SourceTimeOfDay = targetTime - MathF.Floor(targetTime); // normalised to [0,1)
        return true;
    }

    private static bool CachedPainted(IReadOnlyList<byte[]> gdbs, uint daySetHash, float time, out LightingTheme theme)
    {
        var memo = MemoFor(gdbs);
        if (memo.PaintedLighting.TryGetValue((daySetHash, time), out theme)) return true;
        bool ok = Engine_LightingTheme.TryExtract(gdbs, time, daySetHash, out theme);
        if (ok) memo.PaintedLighting[(daySetHash, time)] = theme;
        return ok;
    }

    /// <summary>
    /// PAINTED-SET SKY at an arbitrary time of day, blended across the bracketing
    /// slots — the sky counterpart of
    /// <see cref="TryExtractLightingBlended(IReadOnlyList{byte[]}, float, uint, out LightingTheme)"/>
    /// above, reading each slot's sky under the paint's hash.
    /// </summary>
    public static bool TryExtractSkyBlended(IReadOnlyList<byte[]> gdbs, float targetTime, uint daySetHash, out SkyTheme theme)
    {
        // This reader always goes through the painted timeline, whatever the set carries.
        var memo = MemoFor(gdbs);
        if (!memo.PaintedTimes.TryGetValue(daySetHash, out var times))
            memo.PaintedTimes[daySetHash] = times = Engine_LightingTheme.DaySetTimes(gdbs, daySetHash);
        if (times.Count == 0) { theme = new SkyTheme(); return false; }
        if (times.Count < 2) return CachedPaintedSky(gdbs, daySetHash, times[0], out theme);

        var (a, b, w) = Resolve(times, targetTime);
        bool haveA = CachedPaintedSky(gdbs, daySetHash, a, out var ta);
        bool haveB = CachedPaintedSky(gdbs, daySetHash, b, out var tb);
        if (!haveA || !haveB)
        {
            theme = haveA ? ta : tb;
            return haveA || haveB;
        }

        theme = BlendSky(ta, tb, w);
        // This stamps the target over the −1 that BlendSky leaves.
        theme.SourceTimeOfDay = targetTime - MathF.Floor(targetTime);
        return true;
    }

    private static bool CachedPaintedSky(IReadOnlyList<byte[]> gdbs, uint daySetHash, float time, out SkyTheme theme)
    {
        var memo = MemoFor(gdbs);
        if (memo.PaintedSky.TryGetValue((daySetHash, time), out theme)) return true;
        bool ok = Engine_EnvironmentTheme.TryExtractSky(gdbs, time, daySetHash, out theme);
        if (ok) memo.PaintedSky[(daySetHash, time)] = theme;
        return ok;
    }

    /// <summary>ToneMap theme at an arbitrary time of day, blended like the others
    /// (same bracketing).</summary>
    public static bool TryExtractToneMapBlended(IReadOnlyList<byte[]> gdbs, float targetTime, out ToneMapTheme theme)
    {
        if (!CachedTimes(gdbs, out var times) || times.Count < 2)
            return Engine_EnvironmentTheme.TryExtractToneMap(gdbs, targetTime, out theme);

        var (a, b, w) = Resolve(times, targetTime);
        bool haveA = CachedToneMap(gdbs, a, out var ta);
        bool haveB = CachedToneMap(gdbs, b, out var tb);
        if (!haveA || !haveB)
        {
            theme = haveA ? ta : tb;
            return haveA || haveB;
        }

        theme = BlendToneMap(ta, tb, w);
        theme.SourceTimeOfDay = targetTime - MathF.Floor(targetTime);
        return true;
    }

    /// <summary>Water theme at an arbitrary time of day, blended like every other channel
    /// (same bracketing).</summary>
    public static bool TryExtractWaterBlended(IReadOnlyList<byte[]> gdbs, float targetTime, out WaterTheme theme)
    {
        if (!CachedTimes(gdbs, out var times) || times.Count < 2)
            return Engine_WaterTheme.TryExtract(gdbs, targetTime, out theme);

        var (a, b, w) = Resolve(times, targetTime);
        bool haveA = CachedWater(gdbs, a, out var ta);
        bool haveB = CachedWater(gdbs, b, out var tb);
        if (!haveA || !haveB)
        {
            theme = haveA ? ta : tb;
            return haveA || haveB;
        }

        theme = BlendWater(ta, tb, w);
        theme.SourceTimeOfDay = targetTime - MathF.Floor(targetTime);
        return true;
    }

    /// <summary>
    /// Two water themes cross-faded at weight <paramref name="w"/> (0 → <paramref name="a"/>,
    /// 1 → <paramref name="b"/>).
    ///
    /// Per-field: a field BOTH sources declare interpolates; one declared on one side
    /// takes that side whole; one declared on NEITHER is <see cref="WaterTheme.Defaults"/>.
    /// </summary>
    public static WaterTheme BlendWater(WaterTheme a, WaterTheme b, float w)
    {
        // Stated is the OR of both sides, so the blend claims every field either side declared.
        var o = new WaterTheme { HasAny = a.HasAny || b.HasAny };
        // The loop indexes Stated, Values and Defaults at 0–29, so all three must hold at least 30
        // entries.
        for (int i = 0; i < 30; i++)
        {
            o.Stated[i] = a.Stated[i] || b.Stated[i];
            // Example: A states 2.0, B is silent, w 0.7 gives 2.0, not a fade toward B's stored
            // value. With neither side stating the field, the result is Defaults[i].
            o.Values[i] = o.Stated[i]
                ? LerpStated(a.Stated[i], a.Values[i], b.Stated[i], b.Values[i], w)
                : WaterTheme.Defaults[i];
        }
        return o;
    }

    /// <summary>Blend of two tone-map states: every value lerps, and a slot is
    /// <see cref="ToneMapTheme.Present"/> when either side has it.</summary>
    public static ToneMapTheme BlendToneMap(ToneMapTheme a, ToneMapTheme b, float w)
    {
        var o = new ToneMapTheme { HasAny = a.HasAny || b.HasAny };
        // Unlike water, every value lerps whether Present or not, so an absent slot still blends
        // with whatever it holds. V and Present must hold at least 38 entries.
        for (int i = 0; i < 38; i++)
        {
            o.V[i] = Lerp(a.V[i], b.V[i], w);
            o.Present[i] = a.Present[i] || b.Present[i];
        }
        return o;
    }

    /// <summary>
    /// Two sky themes cross-faded at weight <paramref name="w"/> (0 → <paramref name="a"/>,
    /// 1 → <paramref name="b"/>) into a new theme — the sky counterpart of
    /// <see cref="BlendLighting"/>. Fog distances and densities declared on only one
    /// side take that side whole (<see cref="LerpStated"/>); texture identities are
    /// DISCRETE, so they switch AT the 0.5 crossing rather than fade.
    /// </summary>
    public static SkyTheme BlendSky(SkyTheme a, SkyTheme b, float w) =>
        BlendSkyInto(a, b, w, new SkyTheme());

    /// <summary><paramref name="o"/> is a caller-owned scratch the fields are
    /// rewritten into.</summary>
    public static SkyTheme BlendSkyInto(SkyTheme a, SkyTheme b, float w, SkyTheme o)
    {
        // This is the switch side for discrete fields. A w below 0.5 picks a; exactly 0.5 already
        // picks b.
        SkyTheme aSide = w < 0.5f ? a : b;
        o.HasAny = a.HasAny || b.HasAny;
        o.HasSkyColour = a.HasSkyColour || b.HasSkyColour;
        o.HasComplementaryColour = a.HasComplementaryColour || b.HasComplementaryColour;
        o.HasSunsetColour = a.HasSunsetColour || b.HasSunsetColour;
        o.HasFogColour = a.HasFogColour || b.HasFogColour;
        o.HasSunIntensity = a.HasSunIntensity || b.HasSunIntensity;
        o.HasRayleigh = a.HasRayleigh || b.HasRayleigh;
        o.HasMie = a.HasMie || b.HasMie;
        o.HasComplementaryBias = a.HasComplementaryBias || b.HasComplementaryBias;
        o.HasNearFog = a.HasNearFog || b.HasNearFog;
        o.HasFarFog = a.HasFarFog || b.HasFarFog;
        o.HasNearDistance = a.HasNearDistance || b.HasNearDistance;
        o.HasNearDensity = a.HasNearDensity || b.HasNearDensity;
        o.HasFarDistance = a.HasFarDistance || b.HasFarDistance;
        o.HasFarDensity = a.HasFarDensity || b.HasFarDensity;
        o.HasCloseFogMaxDistance = a.HasCloseFogMaxDistance || b.HasCloseFogMaxDistance;
        o.HasFoggingStart = a.HasFoggingStart || b.HasFoggingStart;
        o.HasSunAxis = a.HasSunAxis || b.HasSunAxis;
        o.HasMoonAxis = a.HasMoonAxis || b.HasMoonAxis;
        o.HasMoonParams = a.HasMoonParams || b.HasMoonParams;
        o.HasStarBrightness = a.HasStarBrightness || b.HasStarBrightness;
        o.HasMainLightColour = a.HasMainLightColour || b.HasMainLightColour;
        // Texture presence flags follow the same side as their hashes instead of being OR-ed. A
        // flag therefore never claims a texture whose hash came from the other side.
        o.HasSkyOverlayTexture = aSide.HasSkyOverlayTexture;
        o.HasMoonTexture = aSide.HasMoonTexture;
        o.HasMoonGlareTexture = aSide.HasMoonGlareTexture;
        o.HasSunDiscTexture = aSide.HasSunDiscTexture;
        o.HasSunBeamsTexture = aSide.HasSunBeamsTexture;
        o.HasSunGlareTexture = aSide.HasSunGlareTexture;
        o.HasSunDiscParams = a.HasSunDiscParams || b.HasSunDiscParams;
        o.HasSunDiscColour = a.HasSunDiscColour || b.HasSunDiscColour;
        o.HasSunBeams = a.HasSunBeams || b.HasSunBeams;
        o.HasSunGlare = a.HasSunGlare || b.HasSunGlare;
        o.HasMainLightElevation = a.HasMainLightElevation || b.HasMainLightElevation;
        // These lerp whatever their Has flag says, so a value from a side that did not declare it
        // still pulls the result. Only the fog fields below go by the flag.
        o.SunIntensity = Lerp(a.SunIntensity, b.SunIntensity, w);
        o.Rayleigh = Lerp(a.Rayleigh, b.Rayleigh, w);
        o.Mie = Lerp(a.Mie, b.Mie, w);
        o.ComplementaryBias = Lerp(a.ComplementaryBias, b.ComplementaryBias, w);
        // Example: A declares NearDistance 50, B does not, w 0.5 gives 50, not 25.
        o.NearDistance = LerpStated(a.HasNearDistance, a.NearDistance, b.HasNearDistance, b.NearDistance, w);
        o.NearDensity = LerpStated(a.HasNearDensity, a.NearDensity, b.HasNearDensity, b.NearDensity, w);
        o.FarDistance = LerpStated(a.HasFarDistance, a.FarDistance, b.HasFarDistance, b.FarDistance, w);
        o.FarDensity = LerpStated(a.HasFarDensity, a.FarDensity, b.HasFarDensity, b.FarDensity, w);
        o.CloseFogMaxDistance = LerpStated(a.HasCloseFogMaxDistance, a.CloseFogMaxDistance, b.HasCloseFogMaxDistance, b.CloseFogMaxDistance, w);
        o.FoggingStart = LerpStated(a.HasFoggingStart, a.FoggingStart, b.HasFoggingStart, b.FoggingStart, w);
        o.SunAxisElevation = Lerp(a.SunAxisElevation, b.SunAxisElevation, w);
        o.SunAxisZOffset = Lerp(a.SunAxisZOffset, b.SunAxisZOffset, w);
        o.SunAxisXyRotation = Lerp(a.SunAxisXyRotation, b.SunAxisXyRotation, w);
        o.MainLightTimeFactor = Lerp(a.MainLightTimeFactor, b.MainLightTimeFactor, w);
        o.MoonIntensity = Lerp(a.MoonIntensity, b.MoonIntensity, w);
        o.MoonSize = Lerp(a.MoonSize, b.MoonSize, w);
        o.MoonGlareIntensity = Lerp(a.MoonGlareIntensity, b.MoonGlareIntensity, w);
        o.MoonGlareSize = Lerp(a.MoonGlareSize, b.MoonGlareSize, w);
        o.MoonTransparency = Lerp(a.MoonTransparency, b.MoonTransparency, w);
        o.MoonAxisElevation = Lerp(a.MoonAxisElevation, b.MoonAxisElevation, w);
        o.MoonAxisZOffset = Lerp(a.MoonAxisZOffset, b.MoonAxisZOffset, w);
        o.MoonAxisXyRotation = Lerp(a.MoonAxisXyRotation, b.MoonAxisXyRotation, w);
        o.StarBrightness = Lerp(a.StarBrightness, b.StarBrightness, w);
        o.SunDiscSize = Lerp(a.SunDiscSize, b.SunDiscSize, w);
        o.SunDiscIntensity = Lerp(a.SunDiscIntensity, b.SunDiscIntensity, w);
        o.SunBeamsWidth = Lerp(a.SunBeamsWidth, b.SunBeamsWidth, w);
        o.SunBeamsHeight = Lerp(a.SunBeamsHeight, b.SunBeamsHeight, w);
        o.SunBeamsIntensity = Lerp(a.SunBeamsIntensity, b.SunBeamsIntensity, w);
        o.SunGlareIntensity = Lerp(a.SunGlareIntensity, b.SunGlareIntensity, w);
        o.SunGlareSize = Lerp(a.SunGlareSize, b.SunGlareSize, w);
        o.LightRigXyRotation = Lerp(a.LightRigXyRotation, b.LightRigXyRotation, w);
        // DISCRETE texture identity: lerping two texture hashes would name a texture
        // that exists in no set.
        o.SkyOverlayTextureHash = aSide.SkyOverlayTextureHash;
        o.MoonTextureHash = aSide.MoonTextureHash;
        o.MoonGlareTextureHash = aSide.MoonGlareTextureHash;
        o.SunDiscTextureHash = aSide.SunDiscTextureHash;
        o.SunBeamsTextureHash = aSide.SunBeamsTextureHash;
        o.SunGlareTextureHash = aSide.SunGlareTextureHash;
        // −1 marks a blend with no single source time; the public readers overwrite it.
        o.SourceTimeOfDay = -1f;
        // This is bumped on every rewrite, so a reused scratch shows a new revision after each
        // call.
        o.Revision++;
        // Colours are written into o's own arrays over the shared length. Elements past the
        // shorter input keep what the scratch held before.
        LerpInto(a.SkyColour, b.SkyColour, w, o.SkyColour);
        LerpInto(a.ComplementaryColour, b.ComplementaryColour, w, o.ComplementaryColour);
        LerpInto(a.SunsetColour, b.SunsetColour, w, o.SunsetColour);
        LerpInto(a.FogColour, b.FogColour, w, o.FogColour);
        LerpInto(a.MainLightColour, b.MainLightColour, w, o.MainLightColour);
        LerpInto(a.SunDiscColour, b.SunDiscColour, w, o.SunDiscColour);
        // The four elevation entries are indexed directly, so all three arrays must hold at least
        // four.
        for (int i = 0; i < 4; i++)
            o.MainLightElevation[i] = Lerp(a.MainLightElevation[i], b.MainLightElevation[i], w);
        return o;
    }

    /// <summary>Cross-fade two cloud themes. Layer geometry is lerped only where the
    /// layer is enabled on both sides; a layer enabled on one side takes that side
    /// whole. Density maps are discrete identities, so they switch AT the 0.5 crossing
    /// rather than fade.</summary>
    public static CloudTheme BlendClouds(CloudTheme a, CloudTheme b, float w)
    {
        // This uses the same 0.5 switch point as the sky.
        var leanSide = w < 0.5f ? a : b;

        var o = new CloudTheme { HasAny = a.HasAny || b.HasAny };
        int active = 0;
        for (int i = 0; i < 4; i++)
        {
            var la = a.Layers[i]; var lb = b.Layers[i]; var lo = o.Layers[i];
            var ls = leanSide.Layers[i]; // the side this frame leans on (identity switch point)
            // A layer enabled on either side stays enabled across the whole bracket and fades
            // through its transparency.
            lo.Enabled = la.Enabled || lb.Enabled;
            // The map follows the identity switch ('ls'); when that side has no
            // density map, the other side's map and flag are taken instead, so a map
            // present on only one side of the bracket stays for the whole bracket.
            lo.HasDensityMap = ls.HasDensityMap;
            lo.DensityMapHash = ls.DensityMapHash;
            // Example: A has a map, B has none, w 0.8. ls is B, so A's map and flag are taken. If
            // neither side has a map, the flag stays false.
            if (!ls.HasDensityMap)
            {
                // This picks the side opposite ls. When a and b are one object, it is the same
                // layer.
                var lt = ReferenceEquals(leanSide, a) ? lb : la;
                lo.HasDensityMap = lt.HasDensityMap;
                lo.DensityMapHash = lt.DensityMapHash;
            }
            // These flags OR as elsewhere, but the geometry below is gated by Enabled, not by
            // these flags.
            lo.HasPosition = la.HasPosition || lb.HasPosition;
            lo.HasSize = la.HasSize || lb.HasSize;
            lo.HasTextureScale = la.HasTextureScale || lb.HasTextureScale;
            lo.HasVelocity = la.HasVelocity || lb.HasVelocity;
            lo.HasHeight = la.HasHeight || lb.HasHeight;
            lo.HasTransparency = la.HasTransparency || lb.HasTransparency;
            lo.HasBrightness = la.HasBrightness || lb.HasBrightness;
            lo.HasAmbient = la.HasAmbient || lb.HasAmbient;
            lo.HasNormalStrength = la.HasNormalStrength || lb.HasNormalStrength;
            lo.HasTranslucencyStrength = la.HasTranslucencyStrength || lb.HasTranslucencyStrength;

            // A disabled layer contributes transparency 0 (clear), so a layer fades
            // in or out across the bracket rather than holding an opaque neutral.
            float aT = la.Enabled ? la.Transparency : 0f;
            float bT = lb.Enabled ? lb.Transparency : 0f;
            // Example: A enabled at 0.8, B disabled, w 0.25 gives 0.6; at w 1 the layer is fully
            // clear.
            lo.Transparency = Lerp(aT, bT, w);
            lo.PositionX = LerpGeom(la.PositionX, lb.PositionX, la.Enabled, lb.Enabled, w);
            lo.PositionY = LerpGeom(la.PositionY, lb.PositionY, la.Enabled, lb.Enabled, w);
            lo.SizeX = LerpGeom(la.SizeX, lb.SizeX, la.Enabled, lb.Enabled, w);
            lo.SizeY = LerpGeom(la.SizeY, lb.SizeY, la.Enabled, lb.Enabled, w);
            lo.TextureScaleX = LerpGeom(la.TextureScaleX, lb.TextureScaleX, la.Enabled, lb.Enabled, w);
            lo.TextureScaleY = LerpGeom(la.TextureScaleY, lb.TextureScaleY, la.Enabled, lb.Enabled, w);
            lo.VelocityX = LerpGeom(la.VelocityX, lb.VelocityX, la.Enabled, lb.Enabled, w);
            lo.VelocityY = LerpGeom(la.VelocityY, lb.VelocityY, la.Enabled, lb.Enabled, w);
            lo.Height = LerpGeom(la.Height, lb.Height, la.Enabled, lb.Enabled, w);
            lo.Brightness = LerpGeom(la.Brightness, lb.Brightness, la.Enabled, lb.Enabled, w);
            lo.AmbientLight = LerpGeom(la.AmbientLight, lb.AmbientLight, la.Enabled, lb.Enabled, w);
            lo.NormalStrength = LerpGeom(la.NormalStrength, lb.NormalStrength, la.Enabled, lb.Enabled, w);
            lo.TranslucencyStrength = LerpGeom(la.TranslucencyStrength, lb.TranslucencyStrength, la.Enabled, lb.Enabled, w);
            // LayerCount counts layers enabled on either side, including one that is fading out.
            if (lo.Enabled) active++;
        }
        o.LayerCount = active;
        return o;
    }

    private static float LerpGeom(float a, float b, bool hasA, bool hasB, float w)
    {
        // With neither side enabled, b's value is returned.
        if (hasA && hasB) return Lerp(a, b, w);
        return hasA ? a : b;
    }

    /// <summary>
    /// Interpolate a field by the STATED flag, never by its value: a declared zero is
    /// data, an absent declaration is nothing. Two declared still lerp; one declared and
    /// one not takes the declared side whole; both absent is the field's zero.
    /// </summary>
    private static float LerpStated(bool aHas, float a, bool bHas, float b, float w)
    {
        // Example: both absent gives 0 whatever values are stored; A states 3, B absent gives 3 at
        // any w.
        if (aHas && bHas) return Lerp(a, b, w);
        if (aHas) return a;
        return bHas ? b : 0f;
    }

    /// <summary>
    /// A non-finite a yields b and a non-finite b yields a, so a NaN or infinity on one side never
    /// spreads into the blend. Both non-finite yields b. w is not clamped here; Resolve's weights
    /// are already clamped to [0,1].
    /// </summary>
    private static float Lerp(float a, float b, float w) =>
        float.IsFinite(a) ? (float.IsFinite(b) ? a + (b - a) * w : a) : b;

    /// <summary>Interpolate two lighting themes at <paramref name="w"/>: each flag is set
    /// when either side declares it, and every value and colour channel lerps.
    /// <paramref name="o"/> is a caller-owned scratch the result's arrays are rewritten
    /// into.</summary>
    public static LightingTheme BlendLightingInto(LightingTheme a, LightingTheme b, float w, LightingTheme o)
    {
        // Flags OR, while values lerp whatever their flags say.
        o.HasAny = a.HasAny || b.HasAny;
        o.HasMainLightColour = a.HasMainLightColour || b.HasMainLightColour;
        o.HasMainLightShadowed = a.HasMainLightShadowed || b.HasMainLightShadowed;
        o.HasAmbientColour = a.HasAmbientColour || b.HasAmbientColour;
        o.HasLightmapColour = a.HasLightmapColour || b.HasLightmapColour;
        o.HasDarkeningColour = a.HasDarkeningColour || b.HasDarkeningColour;

        o.MainLightShadowed = Lerp(a.MainLightShadowed, b.MainLightShadowed, w);
        o.PaintedWeight = Lerp(a.PaintedWeight, b.PaintedWeight, w);
        // This takes a's time as it stands; the blended readers overwrite it with the target.
        o.SourceTimeOfDay = a.SourceTimeOfDay;
        LerpInto(a.MainLightColour, b.MainLightColour, w, o.MainLightColour);
        LerpInto(a.AmbientColour, b.AmbientColour, w, o.AmbientColour);
        LerpInto(a.LightmapColour, b.LightmapColour, w, o.LightmapColour);
        LerpInto(a.DarkeningColour, b.DarkeningColour, w, o.DarkeningColour);
        return o;
    }

    /// <summary>Allocating convenience for single-resolve callers.</summary>
    public static LightingTheme BlendLighting(LightingTheme a, LightingTheme b, float w) =>
        BlendLightingInto(a, b, w, new LightingTheme());

    /// <summary>
    /// Lerp two float arrays element by element into <paramref name="target"/>, over the
    /// length all three share; target elements past a shorter endpoint are left as they are.
    /// </summary>
    private static void LerpInto(float[] a, float[] b, float w, float[] target)
    {
        for (int i = 0; i < target.Length && i < a.Length && i < b.Length; i++)
            target[i] = Lerp(a[i], b[i], w);
    }
}
