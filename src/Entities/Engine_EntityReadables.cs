/*
 * Builds a map from record hash to the text tags that label a record, reading fields through
 * inherited lookups on GDB records. Extract first visits each key of the save map. It then visits
 * the other records of the first view, and hands each cursor to ExtractFor. ExtractFor tries three
 * sources in a fixed order and keeps the first one that yields any tag. IsRef and IsTagType filter
 * raw field values so zero or empty hashes and non-text field types are never collected, and
 * records with no tag are left out of the result.
 */
using System;
using System.Collections.Generic;
using Peldelix.Gdb;

namespace Peldelix.Entities;

// Resolves the text tag hashes for readable objects: readable component →
// textTag key, else the textTags group, else name/description tags on the
// item or creature component.
public static class Engine_EntityReadables
{
    public const uint TextTags = 1889371947u;
    public const uint ReadableComponent = 2309731454u;
    public const uint TextTag = 3103019592u;
    public const uint NameTag = 2505418492u;
    public const uint DescriptionTag = 3626217771u;
    public const uint InventoryItemComponent = 3274801411u;
    public const uint CreatureComponent = 3283684687u;

    /// <summary>
    /// Field type passed to TryFindInherited when a component or group reference is wanted; the
    /// tag-field lookups pass -1 instead.
    /// </summary>
    private const int RefFieldType = 6;
    /// <summary>
    /// Hash treated the same as zero: IsRef rejects it and the view scan skips records carrying it.
    /// </summary>
    private const uint EmptyHash = 2166136261u;

    // Tag-ref field hashes checked on a textTags group.
    public static readonly uint[] TagFields = { 489163684u, 489163687u, 489163686u, 489163681u, 489163680u };

    /// <summary>
    /// Save-map entries are handled first, so the later view scan skips any hash they already
    /// filled through the ContainsKey check.
    /// </summary>
    public static Dictionary<uint, ReadableInfo> Extract(GdbMulti multi, IReadOnlyList<KeyValuePair<uint, string>> saveMap)
    {
        var result = new Dictionary<uint, ReadableInfo>();
        foreach (var kv in saveMap)
        {
            // Keys the multi cannot resolve are skipped silently instead of failing the whole
            // extraction.
            if (!multi.TryLookup(kv.Key, out var entity))
            {
                continue;
            }
            var info = ExtractFor(multi, entity);
            if (info != null)
            {
                result[kv.Key] = info;
            }
        }

        // Also resolve tags for every record of the primary view that was
        // not covered by the save map.
        if (multi.Views.Count > 0)
        {
            // Only view 0 is scanned here.
            var view = multi.Views[0];
            for (int r = 0; r < view.RecordCount; r++)
            {
                uint h = view.RecordHash(r);
                if (h == 0 || h == EmptyHash || result.ContainsKey(h))
                {
                    continue;
                }
                // The cursor is built straight from the record index, so this path needs no
                // TryLookup.
                var info = ExtractFor(multi, new GdbCursor(view, r));
                if (info != null)
                {
                    result[h] = info;
                }
            }
        }
        return result;
    }

    private static ReadableInfo ExtractFor(GdbMulti multi, GdbCursor entity)
    {
        var info = new ReadableInfo();

        // 1) Readable component → textTag.
        if (multi.TryFindInherited(entity, ReadableComponent, RefFieldType, out _, out var reactsRef, out _) && IsRef(reactsRef)
            && multi.TryLookup(reactsRef, out var readable)
            && multi.TryFindInherited(readable, TextTag, -1, out _, out var tag, out var tagType)
            && IsTagType(tagType) && IsRef(tag))
        {
            info.TagsRecordHash = reactsRef;
            info.TagHashes.Add(tag);
        }

        // 2) Fallback: textTags group on the entity itself.
        if (info.TagHashes.Count == 0
            && multi.TryFindInherited(entity, TextTags, RefFieldType, out _, out var groupRef, out _) && IsRef(groupRef)
            && multi.TryLookup(groupRef, out var group))
        {
            // TagsRecordHash is set as soon as the group resolves, even if none of its fields
            // pass; step 3 may then still add tags while this hash stays.
            info.TagsRecordHash = groupRef;
            // Every passing field is added, so one group can contribute up to five tags.
            foreach (uint field in TagFields)
            {
                if (multi.TryFindInherited(group, field, -1, out _, out var v, out var t) && IsTagType(t) && IsRef(v))
                {
                    info.TagHashes.Add(v);
                }
            }
        }

        // 3) Items: name/description tags on the entity, its
        //    InventoryItemComponent or CreatureComponent.
        if (info.TagHashes.Count == 0)
        {
            // The entity itself comes first, so an entity with its own name tag never consults its
            // item or creature component.
            var creatures = new List<GdbCursor> { entity };
            foreach (uint cmp in new[] { InventoryItemComponent, CreatureComponent })
            {
                if (multi.TryFindInherited(entity, cmp, RefFieldType, out _, out var componentRef, out _) && IsRef(componentRef)
                    && multi.TryLookup(componentRef, out var creature))
                {
                    creatures.Add(creature);
                }
            }
            foreach (var creature in creatures)
            {
                if (info.TagHashes.Count > 0)
                {
                    break;
                }
                // Name and description are read from the same candidate, giving up to two tags;
                // the break above stops at the first candidate that gave any.
                foreach (uint field in new[] { NameTag, DescriptionTag })
                {
                    if (multi.TryFindInherited(creature, field, -1, out _, out var v, out var t) && IsTagType(t) && IsRef(v))
                    {
                        info.TagHashes.Add(v);
                    }
                }
            }
        }

        // Null signals "no tags", which Extract uses to leave the record out.
        return info.TagHashes.Count > 0 ? info : null;
    }

    private static bool IsRef(uint hash) => hash != 0 && hash != EmptyHash;

    private static bool IsTagType(GdbFieldType type) =>
        type == GdbFieldType.String || type == GdbFieldType.ResourceReference;
}
