using System;
using System.Collections.Generic;

namespace Peldelix.Gdb;

/// <summary>
/// Collect the canonical model paths a selected entity/wrapper can draw.
///
/// The interesting data is deliberately not limited to the wrapper's own
/// fields. <c>Dae_*</c> records put reusable appearance components behind REF
/// fields (body templates, outfit records, composite models, etc.). Therefore
/// this walks the selected record, every inherited parent and the appearance
/// components they point at, then returns a de-duplicated list of model path
/// hashes.
/// </summary>
public static class Engine_EntityModels
{
    public const uint MorphComponent        = 223009306u;
    public const uint CompositeModelRecord  = 2097110754u;

    public const uint Model              = 2419359252u;
    public const uint RetextureableModel = 3296962858u;
    public const uint CharacterFolder    = 270718674u;
    public const uint Character          = 3139520066u;

    // Composite/outfit components use their own field names in addition to the
    // generic model-path fields above.
    public const uint LegsAccessories    = 1031484288u;
    public const uint TorsoAccessories   = 4121982164u;

    /// <summary>
    /// Hashes of the canonical model paths, no duplicates. Order follows the
    /// walk: entity fields, fields inherited from parents, then reachable
    /// appearance components. Values that are not themselves model records but
    /// are components (for example <c>MorphComponent</c>) are followed exactly
    /// like Dae appearance links.
    /// </summary>
    public static List<uint> ForEntity(GdbMulti multi, uint entityHash)
    {
        // Always returns a list, which is empty when the entity does not resolve.
        var models = new List<uint>();
        if (!multi.TryLookup(entityHash, out var entity)) return models;

        var roots = new List<GdbCursor>();
        // Field hashes already taken from a closer record. The walk goes from the entity up
        // through its parents, so the child's value wins and the parent's same field is skipped. A
        // child value of zero still hides the parent's value.
        var visited = new HashSet<uint>();
        var inheritedRecords = new HashSet<uint>();
        var cursor = entity;
        // The 64-level cap and the inheritedRecords set both stop a parent cycle from looping
        // forever.
        for (int depth = 0; depth < 64 && cursor.Valid; depth++)
        {
            uint parent = 0;
            var fieldsForRecord = new List<uint>();
            foreach (var field in cursor.View.RawFields(cursor.Record))
            {
                // Parent-record reference.
                if (field.Hash == 1600329685u && field.Type == GdbFieldType.Reference)
                {
                    parent = field.RawValue;
                    continue;
                }
                if (visited.Contains(field.Hash)) continue;
                fieldsForRecord.Add(field.Hash);

                // A scalar in a Dae record can be a model path.
                if (IsValueType(field.Type) && IsModelPathField(field.Hash)) Add(models, field.RawValue);

                // Composite outfit entries and mesh records are usually
                // reference/resource payloads. They may resolve to either a
                // direct model path or another appearance-bearing record.
                if (IsLinkType(field.Type) && IsAppearanceField(field.Hash)
                    && multi.TryLookup(field.RawValue, out var linked))
                    roots.Add(linked);
            }
            foreach (uint hash in fieldsForRecord) visited.Add(hash);
            // The chain ends at a missing parent, the sentinel, a parent already walked, or a
            // parent that does not resolve.
            if (parent == 0 || parent == GdbDatabase.FnvOffsetBasis
                || !inheritedRecords.Add(parent) || !multi.TryLookup(parent, out cursor)) break;
        }

        // Appearance records are walked only after the whole entity chain, so models from the
        // entity's own fields come first in the list.
        WalkAppearance(multi, roots, models);
        return models;
    }

    private static void WalkAppearance(GdbMulti multi, List<GdbCursor> roots, List<uint> models)
    {
        // A stack, so the most recently found link is expanded first and the walk is depth-first.
        var pending = new Stack<GdbCursor>(roots);
        var visited = new HashSet<uint>();
        // At most 512 distinct records are expanded. Links still pending at the cap are dropped.
        while (pending.Count != 0 && visited.Count < 512)
        {
            var start = pending.Pop();
            uint startHash = start.View.RecordHash(start.Record);
            // A record reached by a second path is skipped. A record whose hash is 0 is never
            // marked as visited.
            if (startHash != 0 && !visited.Add(startHash)) continue;

            var visitedFields = new HashSet<uint>();
            var inheritedRecords = new HashSet<uint>();
            var cursor = start;
            // Only the first Character field met on this record's chain is followed, so parents
            // cannot stack further characters on top.
            bool followedCharacter = false;
            for (int depth = 0; depth < 64 && cursor.Valid; depth++)
            {
                uint parent = 0;
                // Hashes are recorded as visited only after the whole record has been read.
                // Repeated fields within one record are therefore all used; only parents are
                // shadowed.
                var fieldsForRecord = new List<uint>();
                foreach (var field in cursor.View.RawFields(cursor.Record))
                {
                    // Parent-record reference.
                    if (field.Hash == 1600329685u && field.Type == GdbFieldType.Reference)
                    {
                        parent = field.RawValue;
                        continue;
                    }
                    // List-like fields are taken from every level of the chain instead of being
                    // overridden.
                    bool inherited = IsInheritedListEntry(field.Hash);
                    if (!inherited && visitedFields.Contains(field.Hash)) continue;
                    if (field.Hash == Character)
                    {
                        if (followedCharacter) continue;
                        followedCharacter = true;
                    }
                    if (!inherited) fieldsForRecord.Add(field.Hash);

                    if (IsValueType(field.Type) && IsModelPathField(field.Hash)) Add(models, field.RawValue);
                    if (IsLinkType(field.Type) && IsAppearanceField(field.Hash)
                        && field.RawValue != 0 && field.RawValue != GdbDatabase.FnvOffsetBasis
                        && multi.TryLookup(field.RawValue, out var linked))
                        pending.Push(linked);
                }
                foreach (uint hash in fieldsForRecord) visitedFields.Add(hash);
                if (parent == 0 || parent == GdbDatabase.FnvOffsetBasis
                    || !inheritedRecords.Add(parent) || !multi.TryLookup(parent, out cursor)) break;
            }
        }
    }

    /// <summary>
    /// ResourceReference counts both as a value and as a link, so one such field can add a model
    /// hash and also be followed.
    /// </summary>
    private static bool IsValueType(GdbFieldType type)
    {
        return type == GdbFieldType.Float
            || type == GdbFieldType.String
            || type == GdbFieldType.ResourceReference;
    }

    private static bool IsLinkType(GdbFieldType type)
    {
        return type == GdbFieldType.Reference || type == GdbFieldType.ResourceReference;
    }

    private static bool IsModelPathField(uint hash)
    {
        if (hash == 202890062u || hash == 1468939259u
            || hash == 1468939256u || hash == 326293350u
            || hash == Model) return true;

        // Otherwise only the known character-part slot fields count.
        return Array.IndexOf(PartFields, hash) >= 0;
    }

    /// <summary>
    /// Every model-path field is also followed as a link, so a model record can lead to further
    /// appearance records.
    /// </summary>
    private static bool IsAppearanceField(uint hash)
    {
        if (IsModelPathField(hash)) return true;
        if (hash == LegsAccessories || hash == TorsoAccessories
            || hash == RetextureableModel || hash == CharacterFolder || hash == Character) return true;
        return Array.IndexOf(AppearanceFields, hash) >= 0;
    }

    private static bool IsInheritedListEntry(uint hash)
    {
        // These list-like fields merge across the inheritance chain; every other
        // inherited field is treated as an override.
        return hash == RetextureableModel || hash == Character || hash == 326293350u;
    }

    /// <summary>
    /// Zero and the sentinel are never listed. The list keeps the order in which hashes were first
    /// found.
    /// </summary>
    private static void Add(List<uint> models, uint hash)
    {
        if (hash == 0 || hash == GdbDatabase.FnvOffsetBasis) return;
        if (models.Contains(hash)) return;
        models.Add(hash);
    }

    // Character-part slot fields of equipment records.
    private static readonly uint[] PartFields =
    {
        86592393u, 1417534014u, 3592611245u, 328915972u,
        2456491659u, 2366240079u, 2366240081u, 2366240110u,
        1694743877u, 1694743899u, 2697980983u,
        24960035u, 24960036u, 24960037u, 24960038u, 24960039u,
    };

    // Wrapper/component records and appearance lists that are followed.
    private static readonly uint[] AppearanceFields =
    {
        2813783894u, 567481034u, 701452497u, 3462670869u,
        2003278724u, 223009306u, 2097110754u, 1007068388u,
        838832079u, 1364882906u,
    };
}
