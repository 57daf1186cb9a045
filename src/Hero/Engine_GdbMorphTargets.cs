/*
 * Collects authored morph target triples (original model, target model, morph type) from a
 * combined GDB. Build scans every record of every view for an inherited reference to a morph
 * target list and hands each distinct list to CollectList. CollectList reads that list's raw
 * fields, then follows the field hashed 0x5F6317D5 as a parent link for up to WalkDepth steps.
 * Each referenced entry is checked by TryReadPair. A single set of triples shared across all lists
 * drops duplicates, so the output keeps the order of first discovery.
 */
using Godot;
using System;
using System.Collections.Generic;
using Peldelix.Gdb;
using Peldelix.Level;

namespace Peldelix.Hero;

public static class Engine_GdbMorphTargets
{
    public const uint MorphTargets = 0xA1F45CDD;
    public const uint OriginalModel = 0xD97C293B;
    public const uint TargetModel = 0x1A77CE85;
    public const uint MorphType = 0x3BF01BE1;

    /// <summary>
    /// Caps the number of records CollectList reads along a parent chain; visitedLists separately
    /// stops a chain that loops back on itself.
    /// </summary>
    public const int WalkDepth = 64;

    public static List<MorphTargetPair> Build(GdbMulti multi)
    {
        List<MorphTargetPair> pairs = new List<MorphTargetPair>();
        // Hashes of lists already walked, so a list referenced by many records is collected only
        // once.
        HashSet<uint> visited = new HashSet<uint>();

        HashSet<(uint, uint, uint)> seenPairs = new HashSet<(uint, uint, uint)>();

        foreach (GdbView view in multi.Views)
        {
            for (int index = 0; index < view.RecordCount; index++)
            {
                GdbCursor modifier = new GdbCursor(view, index);

                if (multi.TryFindInherited(modifier, MorphTargets, (int)GdbFieldType.Reference, out _, out uint listHash, out _) && IsRef(listHash)
                    && visited.Add(listHash))
                {
                    CollectList(multi, listHash, pairs, seenPairs);
                }
            }
        }

        return pairs;
    }

    private static void CollectList(GdbMulti multi, uint listHash,
        List<MorphTargetPair> pairs, HashSet<(uint, uint, uint)> seenPairs)
    {
        if (!multi.TryLookup(listHash, out GdbCursor cursor))
        {
            return;
        }

        // Field names already read in a lower record of the chain; a parent's field with the same
        // name is skipped, so the nearer record's entry wins.
        HashSet<uint> seenRawFields = new HashSet<uint>();
        HashSet<uint> visitedLists = new HashSet<uint>();

        for (int depth = 0; depth < WalkDepth; depth++)
        {
            List<uint> currentStepNames = new List<uint>();

            foreach ((uint name, GdbFieldType type, uint value) in cursor.View.RawFields(cursor.Record))
            {
                if (name == 0x5F6317D5 || seenRawFields.Contains(name))
                {
                    continue;
                }

                currentStepNames.Add(name);

                if (type == GdbFieldType.Reference && IsRef(value) && multi.TryLookup(value, out GdbCursor entry)
                    && TryReadPair(multi, entry, out MorphTargetPair pair)
                    && seenPairs.Add((pair.OriginalModelHash, pair.TargetModelHash, pair.MorphType)))
                {
                    pairs.Add(pair);
                }
            }

            // Names are marked only after the whole record is read, so repeated names within one
            // record are all processed.
            foreach (uint parentNameInStep in currentStepNames)
            {
                seenRawFields.Add(parentNameInStep);
            }

            // The walk ends if there is no parent link, the link is an empty hash, the parent was
            // already visited, or its lookup fails; otherwise cursor moves to the parent for the
            // next step.
            if (!cursor.View.TryFindLocalRaw(cursor.Record, 0x5F6317D5, (int)GdbFieldType.Reference, out uint parent, out _)
                || !IsRef(parent) || !visitedLists.Add(parent) || !multi.TryLookup(parent, out cursor))
            {
                return;
            }
        }
    }

    private static bool TryReadPair(GdbMulti multi, GdbCursor entry, out MorphTargetPair pair)
    {
        pair = default;

        // Each field may come from the entry or what it inherits; a missing one rejects the entry.
        if (!multi.TryFindInherited(entry, OriginalModel, -1, out _, out uint original, out GdbFieldType originalType) ||
            !multi.TryFindInherited(entry, TargetModel, -1, out _, out uint target, out GdbFieldType targetType) ||
            !multi.TryFindInherited(entry, MorphType, -1, out _, out uint type, out GdbFieldType typeKind))
        {
            return false;
        }

        // Both models must be string or resource-reference fields and the type an int or enum
        // field; model hashes that IsRef rejects also fail the entry.
        if (!IsTagType(originalType) || !IsTagType(targetType) || !IsIntType(typeKind) || !IsRef(original) || !IsRef(target))
        {
            return false;
        }

        pair = new MorphTargetPair(original, target, type);
        return true;
    }

    private static bool IsRef(uint hash)
    {
        // Zero and 0x811C9DC5 are both treated as no reference.
        return hash != 0 && hash != 0x811C9DC5;
    }

    private static bool IsIntType(GdbFieldType type)
    {
        return type == GdbFieldType.Int || type == GdbFieldType.Enum;
    }

    private static bool IsTagType(GdbFieldType type)
    {
        return type == GdbFieldType.String || type == GdbFieldType.ResourceReference;
    }
}
