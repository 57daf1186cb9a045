/*
 * Reads lighting data from a chain of parsed record stores. Chain.Create keeps each blob that
 * parses, in input order, and that order sets priority: name lookups and reference resolution both
 * take the first store that holds a matching record. Field reads go through FindField, which
 * checks a record and then follows its upgrade-base link for up to 64 steps, so inherited values
 * are found. The float and colour readers sit on top of FindField, as does the day-set search that
 * picks a theme stop by time of day. TerrainLightmap and LightmapContainer are plain holders for
 * baked-lighting blobs, textures and atlas state, keyed by lightmap key.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using Peldelix.Core;
using Peldelix.Gdb;
using static Peldelix.Core.Engine_GameHash;

namespace Peldelix.Lighting;

// A record reference inside a member store; invalid means unresolved or a missing link.
public readonly record struct RecordRef(int Db, int Index, bool Valid);

// The chain of record stores; a record's fields are looked up along its
// upgradeBaseRecord links.
public sealed class Chain
{
    private readonly List<GdbView> _views = new();

    /// <summary>
    /// Parses each non-null blob, skips the ones TryParseShared rejects and keeps the rest in input
    /// order. It returns null rather than an empty chain when none survive, so callers test for
    /// null before use.
    /// </summary>
    public static Chain? Create(IReadOnlyList<byte[]> gdbs)
    {
        var chain = new Chain();
        foreach (byte[]? blob in gdbs)
        {
            if (blob != null && GdbView.TryParseShared(blob, out GdbView view, out _))
            {
                chain._views.Add(view);
            }
        }

        return chain._views.Count == 0 ? null : chain;
    }

    /// <summary>
    /// Finds the chain's default day set through FindDaySet and picks its nearest theme stop. On
    /// failure outTheme stays invalid and outTime echoes the target.
    /// </summary>
    public bool SelectThemeFromDaySet(float targetTime, out RecordRef outTheme, out float outTime)
    {
        outTheme = default;
        outTime = targetTime;

        RecordRef daySet = FindDaySet();
        return daySet.Valid && SelectThemeFrom(daySet, targetTime, out outTheme, out outTime);
    }

    /// <summary>
    /// Scans every record of every store and compares record hashes, unlike LookupAll, which uses
    /// each store's TryLookup. The first match in store order wins, and no match returns the
    /// default, invalid reference.
    /// </summary>
    public RecordRef FindDaySetByHash(uint hash)
    {
        for (int db = 0; db < _views.Count; db++)
        {
            for (int i = 0, n = _views[db].RecordCount; i < n; i++)
            {
                if (_views[db].RecordHash(i) == hash)
                {
                    return new RecordRef(db, i, true);
                }
            }
        }

        return default;
    }

    /// <summary>
    /// Only reference-typed fields of the day set count as stops. A stop whose target doesn't
    /// resolve, or that lacks a finite float under the constant hash, is skipped. Found times are
    /// appended unsorted, in field order. The caller checks daySet for validity, since its Db
    /// indexes the store list directly.
    /// </summary>
    public void CollectTimes(RecordRef daySet, List<float> times)
    {
        foreach (GdbField field in _views[daySet.Db].Fields(daySet.Index))
        {
            if (field.Type is not (GdbFieldType.Reference
                or GdbFieldType.ResourceReference))
            {
                continue;
            }

            RecordRef theme = FieldToRecord(field);
            if (theme.Valid && ReadFloat(theme, 2535703241u, out float themeTime))
            {
                times.Add(NormalizeTimeOfDay(themeTime));
            }
        }
    }

    // Takes the blend lengths from the first lighting record, store by store, that states
    // a positive one.
    public void ReadPaintedBlendTimes(ref float blendIn, ref float blendOut)
    {
        // Field names are hashed here with Fnv1 on each call, while the lighting-record name below
        // is a precomputed constant.
        uint bundleField = Fnv1("PaintedEnvironmentThemeBlendTimes");
        uint inField = Fnv1("PaintedThemeBlendInTime");
        uint outField = Fnv1("PaintedThemeBlendOutTime");

        for (int db = 0; db < _views.Count; db++)
        {
            foreach (RecordRef lighting in LookupAllInDb(306154237u, db))
            {
                // When the lighting record links a bundle record, both lengths are read from the
                // bundle only; otherwise they are read from the lighting record itself. ReadFloat
                // follows upgrade-base links in either case.
                RecordRef bundle = ResolveRecordField(lighting, bundleField);
                RecordRef scope = bundle.Valid ? bundle : lighting;
                bool stated = false;
                // A zero or negative length counts as unstated and leaves the caller's value.
                // Example: the first record gives in 3 and out 0, so blendIn becomes 3 and
                // blendOut keeps its incoming value. The search then stops, because one length was
                // stated.
                if (ReadFloat(scope, inField, out float blendInTime) && blendInTime > 0f)
                {
                    blendIn = blendInTime;
                    stated = true;
                }

                if (ReadFloat(scope, outField, out float blendOutTime) && blendOutTime > 0f)
                {
                    blendOut = blendOutTime;
                    stated = true;
                }

                if (stated)
                {
                    return;
                }
            }
        }
    }

    // Picks the day set's theme stop closest to the target time, wrapping around midnight.
    public bool SelectThemeFrom(RecordRef daySet, float targetTime,
        out RecordRef outTheme, out float outTime)
    {
        outTheme = default;
        outTime = targetTime;

        bool found = false;
        float closest = float.MaxValue;

        foreach (GdbField field in _views[daySet.Db].Fields(daySet.Index))
        {
            if (field.Type is not (GdbFieldType.Reference
                or GdbFieldType.ResourceReference))
            {
                continue;
            }

            RecordRef point = FieldToRecord(field);
            if (!point.Valid)
            {
                continue;
            }

            // A stop is a reference to a point record that must itself link a theme; points
            // without that link are passed over.
            RecordRef theme = ResolveRecordField(point, 3044946576u);
            if (!theme.Valid)
            {
                continue;
            }

            // A point without a finite stored time is placed at the target time itself, giving
            // distance zero. It therefore wins unless an earlier stop already had distance zero.
            float pointTime = targetTime;
            if (ReadFloat(point, 2535703241u, out float stopTime))
            {
                pointTime = NormalizeTimeOfDay(stopTime);
            }

            // Distance is measured on a one-day circle, taking both times as fractions in 0..1.
            // Example: a stop at 0.05 and a target at 0.95 differ by 0.9 directly, but the wrapped
            // distance is 0.1. The strict less-than keeps the earliest stop on ties.
            float distance = MathF.Abs(pointTime - targetTime);
            distance = MathF.Min(distance, 1f - distance);

            if (!found || distance < closest)
            {
                closest = distance;
                outTheme = theme;
                outTime = pointTime;
                found = true;
            }
        }

        return found;
    }

    // Stored as hours with the minutes in the hundredths; returns the fraction of a day.
    public static float NormalizeTimeOfDay(float time)
    {
        // Non-finite, negative, or 24-and-over input falls back to 0.5, midday as a fraction of a
        // day.
        if (!float.IsFinite(time) || time is < 0f or >= 24f)
        {
            return 0.5f;
        }

        // Truncates to whole hundredths, then scales hours by 1/24 and minutes by 1/60 of an hour.
        // Example: 6.5 gives 650 ticks, hour 6 and minutes 50, so 6/24 + 50/1440 ≈ 0.2847.
        int ticks = (int)(time * 100f);
        int hour = ticks / 100;
        int fraction = ticks % 100;
        return (hour * 0.041666668f) +
            (fraction * 0.016666668f * 0.041666668f);
    }

    // Every day set in the chain with its theme stop times, record scope order preserved.
    public List<(string RecordName, RecordRef DaySet, List<float> Times)> ListLevelDaySets()
    {
        // Entries come from two passes, so one record can be listed twice. It appears once under
        // its plain name when it matches the lighting-record name hash, and again with a store
        // prefix if it also carries the level link itself.
        var sets = new List<(string, RecordRef, List<float>)>();
        uint nameHash = 306154237u;
        uint levelField = 138652481u;
        uint timeField = 2535703241u;
        for (int db = 0; db < _views.Count; db++)
        {
            foreach (RecordRef lighting in LookupAllInDb(nameHash, db))
            {
                // A lighting record whose level link doesn't resolve is still listed, with an
                // invalid day set and an empty time list.
                RecordRef daySet = ResolveRecordField(lighting, levelField);
                var times = new List<float>();
                if (daySet.Valid)
                {
                    foreach (GdbField f in _views[daySet.Db].Fields(daySet.Index))
                    {
                        if (f.Type is not (GdbFieldType.Reference
                            or GdbFieldType.ResourceReference))
                        {
                            continue;
                        }

                        RecordRef theme = FieldToRecord(f);
                        if (theme.Valid && ReadFloat(theme, timeField, out float time))
                        {
                            times.Add(NormalizeTimeOfDay(time));
                        }
                    }
                }

                // This pass uses the plain record name; the second pass prefixes the store index,
                // as in "db1:Name", which keeps same-named records from different stores apart.
                sets.Add((_views[db].RecordName(lighting.Index), daySet, times));
            }
        }

        // Then every record that carries its own level-record link, named by its store.
        for (int db = 0; db < _views.Count; db++)
        {
            for (int i = 0; i < _views[db].RecordCount; i++)
            {
                var record = new RecordRef(db, i, true);
                // FindLocalField checks only the record itself, so records that merely inherit the
                // link through upgrade bases are not listed. 0xFF accepts any field type.
                if (!FindLocalField(record, levelField, 0xFF, out _))
                {
                    continue;
                }

                RecordRef daySet = ResolveRecordField(record, levelField);
                var times = new List<float>();
                if (daySet.Valid)
                {
                    foreach (GdbField f in _views[daySet.Db].Fields(daySet.Index))
                    {
                        if (f.Type is not (GdbFieldType.Reference
                            or GdbFieldType.ResourceReference))
                        {
                            continue;
                        }

                        RecordRef theme = FieldToRecord(f);
                        if (theme.Valid && ReadFloat(theme, timeField, out float time))
                        {
                            times.Add(NormalizeTimeOfDay(time));
                        }
                    }
                }

                sets.Add(($"db{db}:{_views[db].RecordName(i)}", daySet, times));
            }
        }

        return sets;
    }

    // The first day set reachable from a lighting record, else from any record's own
    // level-record link.
    private RecordRef FindDaySet()
    {
        // Two passes in order of preference. First come lighting records found by name, store by
        // store; then any record in any store that carries the level link itself. The first one
        // whose link resolves wins.
        uint nameField = 306154237u;
        uint levelField = 138652481u;
        for (int db = 0; db < _views.Count; db++)
        {
            foreach (RecordRef lighting in LookupAllInDb(nameField, db))
            {
                RecordRef daySet = ResolveRecordField(lighting, levelField);
                if (daySet.Valid)
                {
                    return daySet;
                }
            }
        }

        for (int db = 0; db < _views.Count; db++)
        {
            for (int i = 0; i < _views[db].RecordCount; i++)
            {
                var record = new RecordRef(db, i, true);
                if (!FindLocalField(record, levelField, 0xFF, out _))
                {
                    continue;
                }

                RecordRef daySet = ResolveRecordField(record, levelField);
                if (daySet.Valid)
                {
                    return daySet;
                }
            }
        }

        return default;
    }

    // Every store's copy of the record with the given name hash, in store order.
    public List<RecordRef> LookupAll(uint hash)
    {
        var result = new List<RecordRef>();
        // A zero hash or 0x811C9DC5u is treated as no name and returns an empty list.
        if (hash == 0 || hash == 0x811C9DC5u)
        {
            return result;
        }

        for (int db = 0; db < _views.Count; db++)
        {
            // Each store adds at most one entry, so the list is never longer than the store count.
            if (_views[db].TryLookup(hash, out int index))
            {
                result.Add(new RecordRef(db, index, true));
            }
        }

        return result;
    }

    /// <summary>
    /// Applies the same filters as LookupAll to a single store; an out-of-range store index yields
    /// an empty list.
    /// </summary>
    private List<RecordRef> LookupAllInDb(uint hash, int db)
    {
        var result = new List<RecordRef>();
        if (hash == 0 || hash == 0x811C9DC5u || db >= _views.Count)
        {
            return result;
        }

        if (_views[db].TryLookup(hash, out int index))
        {
            result.Add(new RecordRef(db, index, true));
        }

        return result;
    }

    /// <summary>
    /// References resolve to the earliest store that holds the name, so records in earlier blobs
    /// shadow same-named ones in later blobs.
    /// </summary>
    private RecordRef LookupFirst(uint hash)
    {
        List<RecordRef> all = LookupAll(hash);
        return all.Count > 0 ? all[0] : default;
    }

    // Direct presence in a record, unlike FindField which also walks upgrade links
    private bool FindLocalField(RecordRef record, uint fieldHash, byte expectedType, out GdbField found)
    {
        found = default;
        if (!record.Valid || record.Db >= _views.Count)
        {
            return false;
        }

        // Translates the 0xFF wildcard into -1 for TryFindFirst.
        return _views[record.Db].TryFindFirst(record.Index, fieldHash,
            expectedType == 0xFF ? -1 : expectedType, out found);
    }

    // Whether any of the given fields is carried by two or more layers of the record's
    // upgradeBaseRecord chain.
    public bool Overrides(RecordRef record, params (uint Hash, byte Type)[] fields)
    {
        // Returns on the first qualifying field; a zero hash in the list is skipped.
        foreach ((uint hash, byte type) in fields)
        {
            if (hash != 0 && CountField(record, hash, type) >= 2)
            {
                return true;
            }
        }

        return false;
    }

    // Counts the layers along the upgradeBaseRecord chain, the record itself included,
    // that carry the field, stopping at two.
    private int CountField(RecordRef record, uint fieldHash, byte expectedType)
    {
        // Walks the same upgrade-base path as FindField. Example: a record that sets the field,
        // and whose base also sets it, counts 2, and the walk stops there; a record that only
        // inherits the field counts 1.
        if (!record.Valid || record.Db >= _views.Count)
        {
            return 0;
        }

        int count = 0;
        var current = record;
        var visited = new HashSet<long>();
        for (int depth = 0; depth < 64; depth++)
        {
            // The visited key puts the store index in the high bits and the record index in the
            // low bits. A link loop therefore ends the walk with the count so far, instead of
            // running to the 64-step cap.
            long key = ((long)current.Db << 48) ^ current.Index;
            if (!visited.Add(key))
            {
                return count;
            }

            // Because of short-circuiting, the count only increases when the field is present on
            // this layer.
            if (FindLocalField(current, fieldHash, expectedType, out _) && ++count >= 2)
            {
                return count;
            }

            // The link field is matched by hash with any type and followed through FieldToRecord,
            // so a link that resolves nowhere ends the chain.
            if (!FindLocalField(current, 1600329685u, 0xFF, out GdbField linkField))
            {
                return count;
            }

            current = FieldToRecord(linkField);
            if (!current.Valid)
            {
                return count;
            }
        }

        return count;
    }

    // Looks for the field in the record itself, then along its upgradeBaseRecord chain.
    private bool FindField(RecordRef record, uint fieldHash, byte expectedType, out GdbField found)
    {
        // The nearest layer wins: the record's own field shadows any base's. A cycle, a missing or
        // unresolved link, or 64 steps without a match all return false.
        found = default;
        if (!record.Valid || record.Db >= _views.Count)
        {
            return false;
        }

        RecordRef current = record;
        var visited = new HashSet<long>();
        for (int depth = 0; depth < 64; depth++)
        {
            long key = ((long)current.Db << 48) ^ current.Index;
            if (!visited.Add(key))
            {
                return false;
            }

            if (FindLocalField(current, fieldHash, expectedType, out found))
            {
                return true;
            }

            if (!FindLocalField(current, 1600329685u, 0xFF, out GdbField linkField))
            {
                return false;
            }

            current = FieldToRecord(linkField);
            if (!current.Valid)
            {
                return false;
            }
        }

        return false;
    }

    private RecordRef FieldToRecord(GdbField field)
    {
        // Zero and 0x811C9DC5u mean an empty reference. Only reference and resource-reference
        // fields resolve, and their raw value is taken as the target record's name hash.
        if (field.Raw == 0 || field.Raw == 0x811C9DC5u)
        {
            return default;
        }

        return field.Type is GdbFieldType.Reference
            or GdbFieldType.ResourceReference
                ? LookupFirst(field.Raw)
                : default;
    }

    public RecordRef ResolveRecordField(RecordRef record, uint fieldHash)
    {
        // The lookup accepts any field type, but FieldToRecord turns a non-reference field into an
        // invalid reference.
        return FindField(record, fieldHash, 0xFF, out GdbField field)
            ? FieldToRecord(field)
            : default;
    }

    public bool ReadFloat(RecordRef record, uint fieldHash, out float value)
    {
        value = 0f;
        // The float type filter is passed down to each layer's lookup, so a same-named field of
        // another type on a nearer layer doesn't end the walk toward a base that holds a float.
        if (!FindField(record, fieldHash, (byte)GdbFieldType.Float, out GdbField field))
        {
            return false;
        }

        // NaN or infinity reads as absent, so callers fall back as if the field were missing.
        if (!float.IsFinite(field.AsFloat))
        {
            return false;
        }

        value = field.AsFloat;
        return true;
    }

    private bool ReadColour(RecordRef record, uint red, uint green, uint blue, float[] outColour)
    {
        // All three components are read before any is written, so on failure outColour keeps its
        // previous contents. One missing channel fails the whole colour.
        if (!ReadFloat(record, red, out float r) ||
            !ReadFloat(record, green, out float g) ||
            !ReadFloat(record, blue, out float b))
        {
            return false;
        }

        outColour[0] = ToLinearInput(r);
        outColour[1] = ToLinearInput(g);
        outColour[2] = ToLinearInput(b);
        return true;
    }

    // Reads the three components and scales them by the factor field when it states a
    // positive value.
    public bool ReadFlatColour(RecordRef record, uint red, uint green, uint blue,
        uint factorHash, float[] outColour)
    {
        if (!ReadColour(record, red, green, blue, outColour))
        {
            return false;
        }

        // A factor that is zero, negative or unreadable leaves the colour unscaled. A zero
        // factorHash turns scaling off entirely, as the darkening slot uses it.
        if (factorHash != 0 && ReadFloat(record, factorHash, out float factor) &&
            float.IsFinite(factor) && factor > 0f)
        {
            outColour[0] *= factor;
            outColour[1] *= factor;
            outColour[2] *= factor;
        }

        return true;
    }

    /// <summary>
    /// This overload applies the colour block's brightness factor.
    /// </summary>
    public bool ReadColourRecordField(RecordRef record, uint fieldHash, float[] outColour)
    {
        return ReadColourRecordField(record, fieldHash, outColour, true);
    }

    public bool ReadColourRecordField(RecordRef record, uint fieldHash, float[] outColour,
        bool useFactor)
    {
        // The field links to a separate colour block whose three channel fields and optional
        // factor have fixed hashes; failure at any step returns false.
        RecordRef colourBlock = ResolveRecordField(record, fieldHash);
        if (!colourBlock.Valid)
        {
            return false;
        }

        if (!ReadColour(colourBlock, 975380850u, 1619826578u, 2979077321u, outColour))
        {
            return false;
        }

        if (useFactor && ReadFloat(colourBlock, 3206666864u, out float factor) &&
            float.IsFinite(factor) && factor > 0f)
        {
            outColour[0] *= factor;
            outColour[1] *= factor;
            outColour[2] *= factor;
        }

        return true;
    }

    // Stored components run 0-255; negatives clamp to zero.
    private static float ToLinearInput(float value)
    {
        if (!float.IsFinite(value))
        {
            return 0f;
        }

        // Multiplies by 1/255 with no upper clamp: 128 gives about 0.502 and 510 gives 2.0. NaN or
        // infinity becomes 0.
        return MathF.Max(value * 0.003921569f, 0f);
    }
}

// A terrain lightmap blob with its sample resolution.
public sealed class TerrainLightmap
{
    public byte[] Blob { get; init; } = Array.Empty<byte>();

    public byte[] IntensityBlob { get; init; } = Array.Empty<byte>();
    public uint SamplesX { get; init; }
    public uint SamplesY { get; init; }
}

// Baked-lighting data and textures by lightmap key.
public sealed class LightmapContainer
{
    public uint Version { get; set; }

    public uint BuiltChangelist { get; set; }
    public bool SharedKeyTable { get; set; }

    public Dictionary<ulong, TerrainLightmap> TerrainLightmapBlobs { get; } = new();
    public Dictionary<ulong, byte[]> ObjectLightmapBlobs { get; } = new();

    public Dictionary<ulong, byte[]> ObjectSecondLightmapBlobs { get; } = new();

    public Dictionary<ulong, Godot.ImageTexture> ObjectTextures { get; } = new();

    public Dictionary<ulong, Godot.ImageTexture> ObjectSecondTextures { get; } = new();

    public Godot.ImageTexture? ObjectAtlas { get; set; }
    public bool ObjectAtlasBuilt { get; set; }

    public Godot.Image? ObjectAtlasImage { get; set; }
    public bool ObjectAtlasComposed { get; set; }
    public Dictionary<ulong, Godot.Rect2> ObjectAtlasRects { get; } = new();

    public Dictionary<ulong, uint[]> VertexBakes { get; } = new();

    public Dictionary<ulong, uint[]> U32Arrays { get; } = new();
    public Dictionary<ulong, byte[]> Blocks48 { get; } = new();

    /// <summary>
    /// Counts only terrain blobs and first-layer object blobs; second-layer object blobs and the
    /// other tables are left out.
    /// </summary>
    public int TextureCount => TerrainLightmapBlobs.Count + ObjectLightmapBlobs.Count;
}
