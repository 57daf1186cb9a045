/*
 * Resolves a record's draw settings by walking a chain of records linked through one reference
 * field. TryRead finds the first record on the chain carrying an appearance reference, then reads
 * each float and model hash by walking the appearance's own chain. On each chain the value found
 * nearest the start wins.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Gdb;

/// <summary>
/// Cascade draw settings: the record's type chain is followed to its appearance record, whose
/// float fields supply the distances and factors. The max draw distance is clamped at zero and the
/// billboard distance never exceeds it. LOD and shadow model hashes come from the draw-style group
/// referenced along the appearance chain.
/// </summary>
public static class Engine_GdbDrawSettings
{
    public const uint MaxDrawDistance = 387848198;
    public const uint DrawDistanceFadeRangeFactor = 1573466494;
    public const uint LodDistance = 1527215123;
    public const uint BillboardDistance = 3220999643;
    public const uint FadeInDistance = 1960334291;
    public const uint FadeInRangeFactor = 1588503552;
    public const uint LodModel = 1139079493;
    public const uint ShadowModel = 2856010604;

    /// <summary>
    /// Reads the cascade for a record; false when the record is unknown or has no appearance.
    /// </summary>
    public static bool TryRead(GdbView view, uint recordHash, out GdbDrawSettings settings)
    {
        settings = default;
        // A zero hash or the FNV empty-string hash names no record, so both are rejected before
        // lookup.
        if (recordHash == 0 || recordHash == 2166136261u || !view.TryLookup(recordHash, out int record))
        {
            return false;
        }

        int appearance = -1;
        // The appearance < 0 test keeps the first appearance found along the chain; later links
        // are still visited but ignored.
        Walk(view, record, r =>
        {
            if (appearance < 0
                && view.TryFindLocalRaw(r, 2813783894u, (int)GdbFieldType.Reference, out uint raw, out _)
                && view.TryLookup(raw, out int resolved))
            {
                appearance = resolved;
            }
        });
        if (appearance < 0)
        {
            return false;
        }

        float max = Float(view, appearance, MaxDrawDistance);
        float billboard = Float(view, appearance, BillboardDistance);
        // Float never returns NaN, so this catches only zero and negatives. For example, -5
        // becomes 0, and a billboard distance of 300 with a max of 200 is cut to 200.
        if (max <= 0f)
        {
            max = 0f;
        }

        if (max < billboard)
        {
            billboard = max;
        }

        uint lodModel = 0, shadowModel = 0;
        // Each model hash is filled independently, so one style group can supply the LOD model and
        // a later group the shadow model.
        Walk(view, appearance, r =>
        {
            if (!view.TryFindLocalRaw(r, 701452497u, (int)GdbFieldType.Reference, out uint raw, out _)
                || !view.TryLookup(raw, out int style))
            {
                return;
            }

            if (lodModel == 0)
            {
                lodModel = PathHash(view, style, LodModel);
            }

            if (shadowModel == 0)
            {
                shadowModel = PathHash(view, style, ShadowModel);
            }
        });

        settings = new GdbDrawSettings(
            max,
            Float(view, appearance, DrawDistanceFadeRangeFactor),
            Float(view, appearance, LodDistance),
            billboard,
            Float(view, appearance, FadeInDistance),
            Float(view, appearance, FadeInRangeFactor),
            lodModel,
            shadowModel);
        return true;
    }

    private static float Float(GdbView view, int record, uint field)
    {
        float value = default;
        bool found = false;
        Walk(view, record, r =>
        {
            if (!found && view.TryFindLocalRaw(r, field, (int)GdbFieldType.Float, out uint raw, out _))
            {
                // The raw field word holds IEEE float bits, reinterpreted here without numeric
                // conversion.
                value = BitConverter.Int32BitsToSingle((int)raw);
                found = true;
            }
        });
        // A missing field leaves 0, and NaN or infinity also become 0.
        return float.IsFinite(value) ? value : 0f;
    }

    private static uint PathHash(GdbView view, int record, uint field)
    {
        uint hash = default;
        Walk(view, record, r =>
        {
            // Any field type is requested, but only Float or String raw words count, and zero or
            // the empty-string hash is skipped.
            if (hash == 0 && view.TryFindLocalRaw(r, field, -1, out uint raw, out GdbFieldType type)
                && type is GdbFieldType.Float or GdbFieldType.String && raw != 0 && raw != 2166136261u)
            {
                hash = raw;
            }
        });
        return hash;
    }

    private static void Walk(GdbView view, int record, System.Action<int> visit)
    {
        var visited = new HashSet<int>();
        // The visited set stops on a cycle, and the guard caps the walk at 64 records. The walk
        // ends at the first link that is absent, zero, the empty hash or unresolvable.
        for (int current = record, guard = 0; guard < 64 && visited.Add(current); guard++)
        {
            visit(current);
            if (!view.TryFindLocalRaw(current, 1600329685u, (int)GdbFieldType.Reference, out uint raw, out _)
                || raw == 0 || raw == 2166136261u || !view.TryLookup(raw, out current))
            {
                return;
            }
        }
    }
}
