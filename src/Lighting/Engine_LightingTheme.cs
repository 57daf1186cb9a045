/*
 * Builds a LightingTheme, made of main light, ambient, lightmap and darkening colours plus a
 * shadowed amount, from record-store blobs at a given time of day. The entry points first try
 * decoded environment-theme data. When that isn't available, they build a Chain from the same
 * blobs, and ApplyThemeRecord reads either a day set's nearest theme stop or, failing that, the
 * painted records. FoldPainted then mixes a painted theme into another by weight, slot by slot.
 * Each slot carries a Has flag so that folding and callers can tell stated values from defaults.
 */
using System;
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Level;

namespace Peldelix.Lighting;

public static class Engine_LightingTheme
{
    /// <summary>
    /// Mixes each stated slot linearly: into + (painted − into) × w, with w clamped to 0..1.
    /// Example: into 0.2, painted 0.6 and weight 0.5 give 0.4, and a weight of 3 is treated as 1.
    /// Slots the painted theme doesn't state keep into's value. Flags are OR-ed, the source time
    /// stays into's, and PaintedWeight keeps the larger of the two.
    /// </summary>
    public static LightingTheme FoldPainted(LightingTheme into, LightingTheme painted, float weight)
    {
        float w = Math.Clamp(weight, 0f, 1f);
        var result = new LightingTheme
        {
            HasAny = into.HasAny || painted.HasAny,
            HasMainLightColour = into.HasMainLightColour || painted.HasMainLightColour,
            HasMainLightShadowed = into.HasMainLightShadowed || painted.HasMainLightShadowed,
            HasAmbientColour = into.HasAmbientColour || painted.HasAmbientColour,
            HasLightmapColour = into.HasLightmapColour || painted.HasLightmapColour,
            HasDarkeningColour = into.HasDarkeningColour || painted.HasDarkeningColour,
            SourceTimeOfDay = into.SourceTimeOfDay,
            PaintedWeight = Math.Max(into.PaintedWeight, w),
            MainLightShadowed = painted.HasMainLightShadowed
                ? into.MainLightShadowed + (painted.MainLightShadowed - into.MainLightShadowed) * w
                : into.MainLightShadowed,
        };
        // Fold writes in place into the arrays of the new result, so it runs after the object
        // initializer has built that result.
        Fold(into.MainLightColour, painted.MainLightColour, painted.HasMainLightColour, w, result.MainLightColour);
        Fold(into.AmbientColour, painted.AmbientColour, painted.HasAmbientColour, w, result.AmbientColour);
        Fold(into.LightmapColour, painted.LightmapColour, painted.HasLightmapColour, w, result.LightmapColour);
        Fold(into.DarkeningColour, painted.DarkeningColour, painted.HasDarkeningColour, w, result.DarkeningColour);
        return result;
    }

    /// <summary>
    /// Only the first three entries are touched, so a, b and target must each hold at least three.
    /// </summary>
    private static void Fold(float[] a, float[] b, bool stated, float w, float[] target)
    {
        for (int i = 0; i < 3; i++)
        {
            target[i] = stated ? a[i] + (b[i] - a[i]) * w : a[i];
        }
    }

    public static bool TryExtract(IReadOnlyList<byte[]> gdbs, float targetTime,
        uint daySetHash, out LightingTheme theme)
    {
        theme = new LightingTheme();

        // Where the data carries standalone environment-theme files, the day set's theme is
        // decoded from those instead of walking the day set's records.
        if (Engine_EnvironmentTheme.CarriesEnvThemes(gdbs))
        {
            // When the day-set hash maps to no environment-theme block, the method fails here
            // without trying the record chain.
            if (!Engine_EnvThemeFile.TryMapTheme(daySetHash, out var envBlock, out _))
            {
                return false;
            }
            // Bad or negative times default to 0.5. Evaluate receives the time unwrapped, but the
            // stored source time keeps only its fractional part, so 1.25 becomes 0.25.
            float et = float.IsFinite(targetTime) && targetTime >= 0f ? targetTime : 0.5f;
            ApplyEnvTheme(Engine_EnvThemeFile.Evaluate(new[] { envBlock }, et), theme);
            theme.SourceTimeOfDay = et - MathF.Floor(et);
            // ApplyEnvTheme always sets HasAny, so this path succeeds whenever a block was mapped.
            return theme.HasAny;
        }

        Chain? chain = Chain.Create(gdbs);
        if (chain == null)
        {
            return false;
        }

        // The day set is found here by record hash rather than by the default search. Its theme is
        // applied with overridesOnly set, so a slot counts only when its field appears on two or
        // more layers of the upgrade-base chain.
        RecordRef daySet = chain.FindDaySetByHash(daySetHash);
        float time = float.IsFinite(targetTime) && targetTime >= 0f ? targetTime : 0.5f;
        if (!daySet.Valid || !chain.SelectThemeFrom(daySet, time, out RecordRef themeRecord, out float sourceTime))
        {
            return false;
        }

        theme.SourceTimeOfDay = sourceTime;
        theme.HasAny = ApplyThemeRecord(chain, themeRecord, theme, true);
        return theme.HasAny;
    }

    // Copies a decoded environment-theme blend into the theme.
    private static void ApplyEnvTheme(Engine_EnvThemeFile.Block block, LightingTheme theme)
    {
        void Colour(Engine_EnvThemeFile.Block b, string name, float[] into)
        {
            var v = b.Vector(name);
            into[0] = v.X; into[1] = v.Y; into[2] = v.Z;
        }
        Colour(block, "Main Light Colour", theme.MainLightColour);
        Colour(block, "Ambient Colour", theme.AmbientColour);
        Colour(block, "Ambient Normal Map Darkening", theme.DarkeningColour);
        theme.MainLightShadowed = block.Float("Main Light Shadowed");
        theme.HasMainLightColour = block.IsStated("Main Light Colour");
        theme.HasAmbientColour = block.IsStated("Ambient Colour");
        theme.HasDarkeningColour = block.IsStated("Ambient Normal Map Darkening");
        theme.HasMainLightShadowed = block.IsStated("Main Light Shadowed");
        theme.HasAny = true;
    }

    // Every theme stop time stated by the given day set, sorted.
    public static List<float> DaySetTimes(IReadOnlyList<byte[]> gdbs, uint daySetHash)
    {
        // Returns an empty list when no store parses or the hash matches no record.
        var times = new List<float>();
        Chain? chain = Chain.Create(gdbs);
        if (chain == null)
        {
            return times;
        }

        RecordRef daySet = chain.FindDaySetByHash(daySetHash);
        if (daySet.Valid)
        {
            chain.CollectTimes(daySet, times);
            times.Sort();
        }
        return times;
    }

    // The painted-theme blend lengths; anything unstated stays at five seconds.
    public static void ReadPaintedBlendTimes(IReadOnlyList<byte[]> gdbs,
        out float blendIn, out float blendOut)
    {
        // The defaults are set before the chain is built, so a null chain leaves them in place.
        blendIn = blendOut = 5f;
        Chain? chain = Chain.Create(gdbs);
        chain?.ReadPaintedBlendTimes(ref blendIn, ref blendOut);
    }

    public static bool TryExtract(IReadOnlyList<byte[]> gdbs, float targetTime, out LightingTheme theme)
    {
        theme = new LightingTheme();
        // Unlike the hashed overload, this one lets TryEvaluateEnvThemes choose the environment
        // data and uses the chain's default day set.
        float t = float.IsFinite(targetTime) && targetTime >= 0f ? targetTime : 0.5f;

        // Environment-theme records, where present, are evaluated before the record chain.
        if (Engine_EnvironmentTheme.TryEvaluateEnvThemes(gdbs, t, out Engine_EnvThemeFile.Block envBlock))
        {
            ApplyEnvTheme(envBlock, theme);
            return theme.HasAny;
        }

        Chain? chain = Chain.Create(gdbs);
        if (chain == null)
        {
            return false;
        }

        bool any = false;
        // overridesOnly is off here, so every slot with a readable value is applied.
        if (chain.SelectThemeFromDaySet(t, out RecordRef themeRecord, out float sourceTime))
        {
            theme.SourceTimeOfDay = sourceTime;
            any |= ApplyThemeRecord(chain, themeRecord, theme);
        }

        // Without a day-set theme, fall back to the painted environment-theme records.
        if (!any)
        {
            // Every store's copy of the fixed-hash record is applied in store order. Later copies
            // overwrite slots set by earlier ones, and any becomes true if even one of them states
            // something.
            foreach (RecordRef painted in chain.LookupAll(2920790360u))
            {
                any |= ApplyThemeRecord(chain, painted, theme);
            }
        }

        theme.HasAny = any;
        return any;
    }

    // With overridesOnly, a slot counts only when its upgrade chain overrides one of its fields.
    private static bool Stated(Chain chain, RecordRef lighting, bool overridesOnly,
        params (uint Hash, byte Type)[] fields)
    {
        // Without overridesOnly every slot qualifies; with it, Overrides checks each listed hash
        // and type pair.
        return !overridesOnly || chain.Overrides(lighting, fields);
    }

    private static bool ApplyThemeRecord(Chain chain, RecordRef themeRecord, LightingTheme theme,
        bool overridesOnly = false)
    {
        if (!themeRecord.Valid)
        {
            return false;
        }

        // A theme may point at a separate lighting record through this field; if it doesn't, the
        // theme's own fields are read.
        RecordRef lighting = chain.ResolveRecordField(themeRecord, 185936989u);
        if (!lighting.Valid)
        {
            lighting = themeRecord;
        }

        bool any = false;
        // One scratch buffer serves all slots, and Array.Copy moves each result out before the
        // next slot reuses it. Values are copied only after a read has filled all three channels.
        var colour = new float[3];

        // The colour record wins over the flat per-channel fields, which carry their own
        // brightness factor.
        if (Stated(chain, lighting, overridesOnly,
                (1084304786u, 6), (2675311471u, 3), (3822620571u, 3),
                (1048393850u, 3), (3867006683u, 3))
            && (chain.ReadColourRecordField(lighting, 1084304786u, colour)
                || chain.ReadFlatColour(lighting, 2675311471u, 3822620571u,
                    1048393850u, 3867006683u, colour)))
        {
            // Reached only when the slot qualifies and one of the two sources supplied all three
            // channels.
            Array.Copy(colour, theme.MainLightColour, 3);
            theme.HasMainLightColour = true;
            any = true;
        }

        if (Stated(chain, lighting, overridesOnly,
                (771144763u, 6), (1920350624u, 3), (4068438688u, 3),
                (668850763u, 3), (3041213310u, 3))
            && (chain.ReadColourRecordField(lighting, 771144763u, colour)
                || chain.ReadFlatColour(lighting, 1920350624u, 4068438688u,
                    668850763u, 3041213310u, colour)))
        {
            Array.Copy(colour, theme.AmbientColour, 3);
            theme.HasAmbientColour = true;
            any = true;
        }

        if (Stated(chain, lighting, overridesOnly,
                (3075880351u, 6), (3005720860u, 3), (2861821548u, 3),
                (992998855u, 3), (3001256842u, 3))
            && (chain.ReadColourRecordField(lighting, 3075880351u, colour)
                || chain.ReadFlatColour(lighting, 3005720860u, 2861821548u,
                    992998855u, 3001256842u, colour)))
        {
            Array.Copy(colour, theme.LightmapColour, 3);
            theme.HasLightmapColour = true;
            any = true;
        }

        if (Stated(chain, lighting, overridesOnly,
                (2425164043u, 6), (2220857904u, 3),
                (112968368u, 3), (1687963259u, 3)))
        {
            // The darkening colour takes no brightness factor.
            if (chain.ReadColourRecordField(lighting, 2425164043u,
                    colour, useFactor: false)
                || chain.ReadFlatColour(lighting, 2220857904u, 112968368u,
                    1687963259u, 0u, colour))
            {
                Array.Copy(colour, theme.DarkeningColour, 3);
                theme.HasDarkeningColour = true;
                any = true;
            }
        }

        // The shadowed amount is a single raw float, with none of the factor or 1/255 scaling the
        // colour slots get.
        if (Stated(chain, lighting, overridesOnly, (1172800697u, 3))
            && chain.ReadFloat(lighting, 1172800697u, out float shadowed))
        {
            theme.MainLightShadowed = shadowed;
            theme.HasMainLightShadowed = true;
            any = true;
        }

        // True when at least one slot was written; any slot not written keeps whatever the theme
        // held before.
        return any;
    }
}
