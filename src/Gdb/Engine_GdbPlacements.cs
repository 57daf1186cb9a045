/*
 * Turns database records into placement objects that carry a position, an optional rotation, a
 * scale and the model path hashes to instantiate. Parse picks which records to visit, either the
 * save map's keys or every record in the view, and TryLookupPlacement resolves each one. It tries
 * four transform strategies in a fixed order, from named component references down to scanning raw
 * payload bytes, then climbs parent references for model hashes and appearance flags and reads the
 * skeleton hashes. Parent chains are walked with a visited set and a 64-level cap, so cyclic or
 * very deep templates end the walk instead of looping. Failed lookups increment two public static
 * counters, which this class never resets.
 */
using Peldelix.Core;
using System;
using System.Collections.Generic;
namespace Peldelix.Gdb;

public static class Engine_GdbPlacements
{
    /// <summary>
    /// Float value of pi. Rotation triplets are accepted only while every component stays within Pi
    /// + 0.25, about 3.39.
    /// </summary>
    public const float Pi = 3.1415927f;

    /// <summary>
    /// Counts lookups that failed because the record hash was zero or not found in the view. Only
    /// TryLookupPlacement increments it.
    /// </summary>
    public static int MissingRecord;
    /// <summary>
    /// Counts records that were found but for which none of the four transform strategies produced
    /// a position.
    /// </summary>
    public static int MissingTransform;

    /// <summary>
    /// Returns placements in visiting order. Repeated instance hashes yield at most one placement,
    /// or one set of split copies.
    /// </summary>
    public static List<GdbPlacement> Parse(GdbView view, IReadOnlyList<KeyValuePair<uint, string>> saveMap)
    {
        List<GdbPlacement> placements = new();
        // Instance hashes already turned into placements, so repeated save-map keys or record
        // hashes are emitted once.
        HashSet<uint> emitted = new();

        void Emit(uint instanceHash, string entityName)
        {
            if (instanceHash == 0 || !emitted.Add(instanceHash))
            {
                return;
            }
            // A non-empty entity name makes the lookup lenient, needing only finite coordinates;
            // an unnamed entry must also pass PlausiblePosition.
            if (!TryLookupPlacement(view, instanceHash, entityName, entityName.Length > 0, out GdbPlacement? placement))
            {
                // Forgetting a failed hash lets a later entry with the same hash try again. For
                // example, an unnamed entry can fail the strict check and a later named entry with
                // the same key can still pass the lenient one.
                emitted.Remove(instanceHash);
                return;
            }
            if (placement!.ModelPathHashes.Count > 1)
            {
                // One instance owning several model slots — emit one copy per
                // model hash, all sharing the instance's transform, so every
                // piece instantiates independently.
                foreach (uint modelHash in placement.ModelPathHashes)
                {
                    GdbPlacement copy = placement.Clone();
                    copy.ModelPathHash = modelHash;
                    // Each copy gets its own single-element list, so every copy reports exactly
                    // one model hash.
                    copy.ModelPathHashes = new() { modelHash };
                    placements.Add(copy);
                }
            }
            else
            {
                placements.Add(placement);
            }
        }

        // A non-empty save map limits output to its keys, in map order. Otherwise every record in
        // the view is tried with an empty name, and therefore with the strict check.
        if (saveMap.Count > 0)
        {
            foreach (KeyValuePair<uint, string> pair in saveMap)
            {
                Emit(pair.Key, pair.Value);
            }
        }
        else
        {
            for (int i = 0; i < view.RecordCount; i++)
            {
                Emit(view.RecordHash(i), string.Empty);
            }
        }

        return placements;
    }

    /// <summary>
    /// Resolves one record hash into a placement. On failure it returns false, leaves placement
    /// null and bumps MissingRecord or MissingTransform.
    /// </summary>
    public static bool TryLookupPlacement(
        GdbView view,
        uint recordHash,
        string entityName,
        bool lenient,
        out GdbPlacement? placement)
    {
        placement = null;
        if (recordHash == 0 || !view.TryLookup(recordHash, out int record))
        {
            MissingRecord++;
            return false;
        }
        // One Transform is shared by the strategies below. Each strategy writes to it only after
        // succeeding, so a failed attempt leaves nothing behind for the next one, and
        // short-circuiting stops at the first one that returns true.
        Transform transform = new();
        if (
            !TryComponentTransformRecord(view, record, transform, lenient)
            && !TryTransformRecord(view, record, transform, lenient)
            && !TryIndexedInlineTransform(view, record, transform)
            && !TryAnyComponentTransform(view, record, transform, lenient)
        )
        {
            MissingTransform++;
            return false;
        }

        // A scale at or below 0.0001 falls back to 1, so a placement never carries a zero scale.
        GdbPlacement value = new()
        {
            Hash = recordHash,
            EntityName = entityName,
            X = transform.X,
            Y = transform.Y,
            Z = transform.Z,
            RotX = transform.RotX,
            RotY = transform.RotY,
            RotZ = transform.RotZ,
            HasRotation = transform.HasRotation,
            RotationIsQuaternion = transform.RotationIsQuaternion,
            RotW = transform.RotW,
            Scale = transform.Scale > 0.0001f ? transform.Scale : 1f,
        };
        // Yaw is 0 when there is no rotation, and comes from GdbTransformMath.QuaternionYaw for a
        // quaternion. Otherwise it is RotX, which for a single float heading holds the heading
        // itself, so heading 1.57 gives Yaw 1.57. A non-finite RotX gives 0.
        value.Yaw = !value.HasRotation
            ? 0
            : value.RotationIsQuaternion
                ? GdbTransformMath.QuaternionYaw(value.RotX, value.RotY, value.RotZ, value.RotW)
                : float.IsFinite(value.RotX) ? value.RotX : 0;

        if (view.TryFindLocalRaw(record, 1600329685u, (int)GdbFieldType.Reference, out uint parent, out _)) // parent
        {
            value.ParentHash = parent;
        }

        // Model hashes come from the record's own template chain first. The direct parent's chain
        // is searched only when that yields nothing.
        value.ModelPathHashes = CollectModelPathHashes(view, record);
        if (value.ModelPathHashes.Count == 0 && value.ParentHash != 0 && view.TryLookup(value.ParentHash, out int parentRecord))
        {
            value.ModelPathHashes = CollectModelPathHashes(view, parentRecord);
        }
        if (value.ModelPathHashes.Count > 0)
        {
            value.ModelPathHash = value.ModelPathHashes[0];
        }
        else
        {
            // StatesAppearance is computed only when no model hash was found. It marks records
            // whose own chain, or their direct parent's chain, still carries one of the mesh or
            // appearance component fields.
            value.StatesAppearance = StatesAppearanceComponent(view, record)
                || (value.ParentHash != 0 && view.TryLookup(value.ParentHash, out int stateParent)
                    && StatesAppearanceComponent(view, stateParent));
        }

        // Skeleton hashes accept Float, String or Reference fields and reject zero and 0x811C9DC5.
        // A missing field leaves the property at 0.
        if (TryReadInheritedHash(view, record, 3285216826u, out uint skeletonFileHash))
        {
            value.SkeletonFileHash = skeletonFileHash;
        }

        if (TryReadInheritedHash(view, record, 1680034546u, out uint retargetSkeletonFileHash))
        {
            value.RetargetSkeletonFileHash = retargetSkeletonFileHash;
        }

        placement = value;
        return true;
    }

    /// <summary>
    /// Each candidate must be a local Reference field that resolves in the view. The first target
    /// that passes TryTransformRecord fills the transform, and the remaining fields are not read.
    /// </summary>
    private static bool TryComponentTransformRecord(
        GdbView view,
        int record,
        Transform transform,
        bool lenient)
    {
        // The known host components that may own the record's position,
        // tried in order.
        return TryComponentTransformField(
            view,
            record,
            4147475140u,
            transform,
            lenient)
            || TryComponentTransformField(
                view,
                record,
                1637848783u,
                transform,
                lenient)
            || TryComponentTransformField(
                view,
                record,
                1796701648u,
                transform,
                lenient)
            || TryComponentTransformField(
                view,
                record,
                1485030406u,
                transform,
                lenient)
            || TryComponentTransformField(
                view,
                record,
                4236924869u,
                transform,
                lenient);
    }

    private static bool TryAnyComponentTransform(
        GdbView view,
        int record,
        Transform transform,
        bool lenient)
    {
        // Last resort: any reference field whose target owns a `Position`
        // record is a component, and the first one that resolves wins.
        foreach (GdbField field in view.Fields(record))
        {
            // The component != record check keeps a self-reference from re-reading the record's
            // own transform, which TryTransformRecord already rejected earlier in the chain with
            // the same leniency.
            if (
                field.Type == GdbFieldType.Reference
                && field.Raw != 0
                && view.TryLookup(field.Raw, out int component)
                && component != record
                && TryTransformRecord(view, component, transform, lenient)
            )
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Follows one reference field to its component record. Returns false when the local Reference
    /// field is not found or its hash is not in the view.
    /// </summary>
    private static bool TryComponentTransformField(
        GdbView view,
        int record,
        uint componentFieldHash,
        Transform transform,
        bool lenient
    )
    {
        if (
            !view.TryFindLocalRaw(record, componentFieldHash, (int)GdbFieldType.Reference, out uint componentRecordHash, out _)
            || !view.TryLookup(componentRecordHash, out int componentRecord)
        )
        {
            return false;
        }

        return TryTransformRecord(view, componentRecord, transform, lenient);
    }

    /// <summary>
    /// Returns true as soon as a position is accepted, even when no rotation or scale is found.
    /// Rotation and scale only refine the transform.
    /// </summary>
    private static bool TryTransformRecord(
        GdbView view,
        int record,
        Transform transform,
        bool lenient)
    {
        // positionRecord is the record reported as owning the Position field. Rotation and scale
        // are read from it below, not from the record passed in.
        if (!view.TryFindFieldOwner(
                record,
                3179030484u, // Position
                6,
                out GdbField positionField,
                out int positionRecord))
        {
            return false;
        }

        // The Position field's raw value is a reference that TryReadVec3Ref resolves to three
        // floats.
        if (!view.TryReadVec3Ref(
                positionField.Raw,
                out float x,
                out float y,
                out float z))
        {
            return false;
        }

        // A lenient lookup only needs finite coordinates; a strict one must
        // also lie within the plausible world bounds.
        if (lenient)
        {
            if (!Finite3(x, y, z))
            {
                return false;
            }
        }
        else if (!PlausiblePosition(x, y, z))
        {
            return false;
        }

        transform.X = x;
        transform.Y = y;
        transform.Z = z;

        // The rotation sits on the record owning the position: either a
        // vector reference or a single float heading.
        if (
            view.TryFindLocalRaw(positionRecord, 569100347u, (int)GdbFieldType.Reference, out uint rotationRef, out _) // Rotation
            && view.TryReadVec3Ref(rotationRef, out float rotX, out float rotY, out float rotZ)
            && Finite3(rotX, rotY, rotZ)
        )
        {
            transform.RotX = rotX;
            transform.RotY = rotY;
            transform.RotZ = rotZ;
            transform.HasRotation = true;
            // Fable III stores the rotation as a quaternion; a fourth
            // component within unit range marks it as such.
            if (
                Peldelix.Core.Engine_Title.Active == Peldelix.Core.Engine_Title.Fable3
                && view.TryReadVecWRef(rotationRef, out float rotW) && MathF.Abs(rotW) <= 1.003f
            )
            {
                // Example: a W of 0.707 passes the 1.003 bound and marks a quaternion. A W of 1.5
                // fails, and the three components stay Euler angles.
                transform.RotW = rotW;
                transform.RotationIsQuaternion = true;
            }
        }
        else if (
            view.TryFindLocalRaw(positionRecord, 569100347u, (int)GdbFieldType.Float, out uint headingBits, out _)
        )
        {
            // When the rotation field is a Float rather than a Reference, its bits are a single
            // heading angle. The heading goes into RotX with the other axes zeroed, and a NaN or
            // infinite heading leaves HasRotation false.
            float yaw = BitConverter.Int32BitsToSingle((int)headingBits);
            if (float.IsFinite(yaw))
            {
                transform.RotX = yaw;
                transform.RotY = 0;
                transform.RotZ = 0;
                transform.HasRotation = true;
            }
        }

        // Scale is looked up on the position's owner first, then on the record itself. Only finite
        // values in (0.001, 100] are kept, so 250 or 0 leaves the default of 1.
        if (
            view.TryFindLocalRaw(positionRecord, 3964020004u, (int)GdbFieldType.Float, out uint scaleBits, out _) // Scale
            || view.TryFindLocalRaw(record, 3964020004u, (int)GdbFieldType.Float, out scaleBits, out _)
        )
        {
            float scale = BitConverter.Int32BitsToSingle((int)scaleBits);
            if (float.IsFinite(scale) && scale is > 0.001f and <= 100f)
            {
                transform.Scale = scale;
            }
        }

        return true;
    }

    /// <summary>
    /// Falls back to scanning the record's raw payload bytes when no field-based transform was
    /// found.
    /// </summary>
    private static bool TryIndexedInlineTransform(GdbView view, int record, Transform transform)
    {
        if (!view.TryPayloadRange(record, out int rangeStart, out int rangeEnd))
        {
            return false;
        }

        // Backing up 4 bytes cancels the +4 that TryInlineTransform adds to its first offset, so
        // the scan begins at the payload start. A payload range of 20..80 gives recordStart 16 and
        // a first probe at 20. A range starting below 4 is passed unchanged, so its scan starts 4
        // bytes in.
        int recordStart = rangeStart >= 4 ? rangeStart - 4 : rangeStart;
        return TryInlineTransform(view, recordStart, rangeEnd, transform);
    }

    /// <summary>
    /// Probes every 4-byte step for an inline vector that is a plausible position and does not look
    /// like a rotation triplet.
    /// </summary>
    private static bool TryInlineTransform(GdbView view, int rangeStart, int rangeEnd, Transform transform)
    {
        List<Transform> candidates = new();
        // The offset + 16 <= rangeEnd bound keeps the marker word and the three floats inside the
        // range.
        for (int offset = rangeStart + 4; offset + 16 <= rangeEnd; offset += 4)
        {
            if (
                !TryReadInlineVec3(view, offset, rangeEnd, out float x, out float y, out float z)
                || !PlausiblePosition(x, y, z)
                || LooksLikeRotationTriplet(x, y, z)
            )
            {
                continue;
            }

            Transform candidate = new()
            {
                X = x,
                Y = y,
                Z = z,
            };
            // Rotation is searched around each candidate, so the winning position carries the
            // rotation nearest to it.
            candidate.HasRotation = TryFindNearbyInlineRotation(view, rangeStart, rangeEnd, offset, candidate);
            bool duplicate = false;
            foreach (Transform existing in candidates)
            {
                float dx = existing.X - candidate.X;
                float dy = existing.Y - candidate.Y;
                float dz = existing.Z - candidate.Z;
                // A candidate within 0.1 units of an earlier one (squared distance under 0.01) is
                // dropped as a repeat.
                if (dx * dx + dy * dy + dz * dz < 0.01f)
                {
                    duplicate = true;
                    break;
                }
            }
            if (!duplicate)
            {
                candidates.Add(candidate);
            }
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        // The first plausible position in the record wins.
        Transform best = candidates[0];
        transform.X = best.X;
        transform.Y = best.Y;
        transform.Z = best.Z;
        // Scale and quaternion data are not copied, so inline transforms keep a scale of 1 and a
        // non-quaternion rotation.
        transform.RotX = best.RotX;
        transform.RotY = best.RotY;
        transform.RotZ = best.RotZ;
        transform.HasRotation = best.HasRotation;
        return true;
    }

    /// <summary>
    /// Searches up to 96 bytes before the position, nearest first, then up to 96 bytes after it,
    /// for an inline vector that passes LooksLikeRotationTriplet. On a match the angles go into
    /// transform and the method returns true.
    /// </summary>
    private static bool TryFindNearbyInlineRotation(
        GdbView view,
        int rangeStart,
        int rangeEnd,
        int positionOffset,
        Transform transform)
    {
        // Example: a position at 200 in a range starting at 40 scans back from 196 down to 104. In
        // a range starting at 150 it scans back only to 150.
        int before = positionOffset > rangeStart + 96 ? positionOffset - 96 : rangeStart;
        for (int offset = positionOffset - 4; offset >= before; offset -= 4)
        {
            if (
                TryReadInlineVec3(view, offset, rangeEnd, out float rotX, out float rotY, out float rotZ)
                && LooksLikeRotationTriplet(rotX, rotY, rotZ)
            )
            {
                transform.RotX = rotX;
                transform.RotY = rotY;
                transform.RotZ = rotZ;
                return true;
            }

            // Stopping at offset 0 keeps the backward loop from probing a negative offset.
            if (offset == 0)
            {
                break;
            }
        }

        // The forward window is capped at rangeEnd, and the loop condition keeps each probed
        // vector's 16 bytes inside it.
        int after = Math.Min(rangeEnd, positionOffset + 96);
        for (int offset = positionOffset + 4; offset + 16 <= after; offset += 4)
        {
            if (
                TryReadInlineVec3(view, offset, rangeEnd, out float rotX, out float rotY, out float rotZ)
                && LooksLikeRotationTriplet(rotX, rotY, rotZ)
            )
            {
                transform.RotX = rotX;
                transform.RotY = rotY;
                transform.RotZ = rotZ;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads an inline vector laid out as a u32 marker equal to 1384 followed by three floats
    /// stored as z, y, x. The outputs are zeroed first. It returns false when the 16 bytes overrun
    /// rangeEnd, the marker differs, or any float is non-finite.
    /// </summary>
    private static bool TryReadInlineVec3(
        GdbView view,
        int at,
        int rangeEnd,
        out float x,
        out float y,
        out float z)
    {
        x = 0;
        y = 0;
        z = 0;
        if (at + 16 > rangeEnd || view.ReadU32At(at) != 1384u)
        {
            return false;
        }

        z = view.ReadF32At(at + 4);
        y = view.ReadF32At(at + 8);
        x = view.ReadF32At(at + 12);
        return Finite3(x, y, z);
    }

    /// <summary>
    /// Resolves only the model path hashes and the parent hash, with the same own-chain-then-parent
    /// fallback as TryLookupPlacement. It needs no transform and touches no counter. hashes is
    /// never null, and parentHash is set whenever the record has a parent field, even when no
    /// hashes are found.
    /// </summary>
    public static bool TryLookupModelPathHashes(
        GdbView view,
        uint recordHash,
        out List<uint> hashes,
        out uint parentHash)
    {
        hashes = new();
        parentHash = 0;
        if (recordHash == 0 || !view.TryLookup(recordHash, out int record))
        {
            return false;
        }

        if (view.TryFindLocalRaw(record, 1600329685u, (int)GdbFieldType.Reference, out uint parent, out _)) // parent
        {
            parentHash = parent;
        }

        hashes = CollectModelPathHashes(view, record);
        if (hashes.Count == 0 && parentHash != 0 && view.TryLookup(parentHash, out int parentRecord))
        {
            hashes = CollectModelPathHashes(view, parentRecord);
        }

        return hashes.Count > 0;
    }

    /// <summary>
    /// Walks a record and every parent template, gathering model path hashes
    /// from animated, static and multiple mesh slots and model file fields.
    /// </summary>
    public static List<uint> CollectModelPathHashes(GdbView view, int record)
    {
        List<uint> hashes = new();
        HashSet<int> seen = new();
        // Slot names accumulate across the whole walk. A slot name declared on a child therefore
        // also suppresses the matching collector on every ancestor visited after it.
        HashSet<uint> slotNamesSeen = new();
        int current = record;
        // Each level tries the animated, static and multiple mesh collectors, then plain model
        // file fields, each only while that level has found nothing. The walk stops at the first
        // level that yields any hash, on a repeated record, where the parent chain ends, or after
        // 64 levels.
        for (int depth = 0; depth < 64; depth++)
        {
            if (!seen.Add(current))
            {
                break;
            }

            // Gather the slot-name fields visited on this walk: a declared
            // slot name suppresses the matching collector below.
            foreach (GdbField field in view.Fields(current))
            {
                if (
                    field.Hash == 2604781578u || field.Hash == 2903338503u
                )
                {
                    if (field.Raw != 0)
                    {
                        slotNamesSeen.Add(field.Raw);
                    }
                }
            }

            // A mesh collector is skipped once the walk has seen a slot-name value equal to that
            // collector's component field hash.
            if (!slotNamesSeen.Contains(567481034u))
            {
                CollectAnimatedMeshModelPathHashes(view, current, hashes);
            }

            if (hashes.Count == 0 && !slotNamesSeen.Contains(701452497u))
            {
                CollectStaticMeshModelPathHashes(view, current, hashes);
            }

            if (hashes.Count == 0 && !slotNamesSeen.Contains(3462670869u))
            {
                CollectStaticMultipleModelPathHashes(view, current, hashes);
            }

            if (hashes.Count == 0)
            {
                CollectModelFileFields(view, current, hashes);
            }

            if (hashes.Count > 0
                || !view.TryFindLocalRaw(current, 1600329685u, (int)GdbFieldType.Reference, out uint parent, out _) // parent
                || parent == 0
                || !view.TryLookup(parent, out int parentRecord))
            {
                break;
            }

            current = parentRecord;
        }

        return hashes;
    }

    /// <summary>
    /// True if the record, or one of its parent templates, carries a static
    /// mesh, animated mesh, multiple mesh or states appearance component.
    /// </summary>
    public static bool StatesAppearanceComponent(GdbView view, int record)
    {
        HashSet<int> seen = new();
        int current = record;
        // Returns false on a cycle, on a missing, zero or unknown parent, or after 64 levels
        // without a match.
        for (int depth = 0; depth < 64; depth++)
        {
            if (!seen.Add(current))
            {
                return false;
            }

            if (
                view.TryFindLocalRaw(current, 701452497u, (int)GdbFieldType.Reference, out _, out _) // static mesh
                || view.TryFindLocalRaw(current, 567481034u, (int)GdbFieldType.Reference, out _, out _) // animated mesh
                || view.TryFindLocalRaw(current, 3462670869u, (int)GdbFieldType.Reference, out _, out _) // multiple mesh
                || view.TryFindLocalRaw(current, 2813783894u, (int)GdbFieldType.Reference, out _, out _) // states appearance
            )
            {
                return true;
            }

            if (
                !view.TryFindLocalRaw(current, 1600329685u, (int)GdbFieldType.Reference, out uint parent, out _) // parent
                || parent == 0
                || !view.TryLookup(parent, out int parentRecord)
            )
            {
                return false;
            }

            current = parentRecord;
        }

        return false;
    }

    /// <summary>
    /// Keeps first-seen order and drops zero, 0x811C9DC5 and repeats. The first hash appended
    /// therefore becomes a placement's ModelPathHash.
    /// </summary>
    private static void AppendUnique(List<uint> hashes, uint hash)
    {
        if (hash == 0 || hash == 0x811C9DC5 || hashes.Contains(hash))
        {
            return;
        }

        hashes.Add(hash);
    }

    /// <summary>
    /// The lookup passes -1 as the type and then checks the reported type itself. Only Float or
    /// String values are accepted, and zero and 0x811C9DC5 are rejected.
    /// </summary>
    private static bool TryReadModelPathHashField(
        GdbView view,
        int record,
        uint fieldHash,
        out uint hash)
    {
        hash = 0;
        if (!view.TryFindLocalRaw(record, fieldHash, -1, out uint raw, out GdbFieldType type))
        {
            return false;
        }

        if (type != GdbFieldType.Float && type != GdbFieldType.String)
        {
            return false;
        }

        hash = raw;
        return hash != 0 && hash != 0x811C9DC5;
    }

    /// <summary>
    /// Same value checks as TryReadModelPathHashField, but resolved through TryFindFieldOwner
    /// instead of the record's local fields. Reference fields are accepted as well.
    /// </summary>
    private static bool TryReadInheritedHash(
        GdbView view,
        int record,
        uint fieldHash,
        out uint hash)
    {
        hash = 0;
        if (!view.TryFindFieldOwner(record, fieldHash, -1, out GdbField field, out _))
        {
            return false;
        }

        if (field.Type != GdbFieldType.Float
            && field.Type != GdbFieldType.String
            && field.Type != GdbFieldType.Reference)
        {
            return false;
        }

        hash = field.Raw;
        return hash != 0 && hash != 0x811C9DC5;
    }

    /// <summary>
    /// Reads three fixed fields in a fixed order and appends every one that passes, not just the
    /// first.
    /// </summary>
    private static void CollectModelFileFields(GdbView view, int record, List<uint> hashes)
    {
        if (TryReadModelPathHashField(view, record, 202890062u, out uint dataFileHash))
        {
            AppendUnique(hashes, dataFileHash);
        }

        if (TryReadModelPathHashField(view, record, 1468939259u, out uint abstractReferenceHash))
        {
            AppendUnique(hashes, abstractReferenceHash);
        }

        if (TryReadModelPathHashField(view, record, 1468939256u, out uint abstractModelHash))
        {
            AppendUnique(hashes, abstractModelHash);
        }
    }

    /// <summary>
    /// Collects model file fields from this record, or from the nearest parent
    /// template that declares them, so a record without local model fields
    /// still resolves through its template.
    /// </summary>
    private static void CollectModelFileFieldsAndParents(GdbView view, int record, List<uint> hashes)
    {
        HashSet<int> seen = new();
        int current = record;
        for (int depth = 0; depth < 64; depth++)
        {
            if (!seen.Add(current))
            {
                return;
            }

            // A record that declares any of the three fields locally ends the climb even if every
            // value was rejected. For example, a mesh record whose first field is 0 adds nothing,
            // and its template is not consulted.
            int before = hashes.Count;
            bool localModelFile = view.TryFindLocalRaw(current, 202890062u, -1, out _, out _)
                || view.TryFindLocalRaw(current, 1468939259u, -1, out _, out _)
                || view.TryFindLocalRaw(current, 1468939256u, -1, out _, out _);
            CollectModelFileFields(view, current, hashes);
            if (localModelFile || hashes.Count != before)
            {
                return;
            }

            if (!view.TryFindLocalRaw(current, 1600329685u, (int)GdbFieldType.Reference, out uint parent, out _) // parent
                || parent == 0
                || !view.TryLookup(parent, out int parentRecord))
            {
                return;
            }

            current = parentRecord;
        }
    }

    /// <summary>
    /// After the mesh record's own model file fields, field 326293350u is followed through
    /// TryFindFieldOwner. A Reference target contributes its model file fields and the reference
    /// hash itself is appended too. A Float or String value is appended directly, and zero or any
    /// other type adds nothing.
    /// </summary>
    private static void CollectMeshRecordModelPathHashes(GdbView view, int meshRecord, List<uint> hashes)
    {
        CollectModelFileFieldsAndParents(view, meshRecord, hashes);
        if (!view.TryFindFieldOwner(meshRecord, 326293350u, -1, out GdbField field, out _)
            || field.Raw == 0)
        {
            return;
        }

        if (field.Type == GdbFieldType.Reference)
        {
            if (view.TryLookup(field.Raw, out int modelRecord))
            {
                CollectModelFileFieldsAndParents(view, modelRecord, hashes);
            }

            AppendUnique(hashes, field.Raw);
            return;
        }

        if (field.Type == GdbFieldType.Float || field.Type == GdbFieldType.String)
        {
            AppendUnique(hashes, field.Raw);
        }
    }

    /// <summary>
    /// Every field of the list record that matches slotHash is followed, so a list holding the slot
    /// several times contributes each referenced mesh.
    /// </summary>
    private static void CollectStaticMultipleSlotModelPathHashes(
        GdbView view,
        int listRecord,
        uint slotHash,
        List<uint> hashes)
    {
        foreach (GdbField field in view.Fields(listRecord))
        {
            if (field.Hash == slotHash
                && field.Type == GdbFieldType.Reference
                && field.Raw != 0
                && view.TryLookup(field.Raw, out int meshRecord))
            {
                CollectMeshRecordModelPathHashes(view, meshRecord, hashes);
            }
        }
    }

    /// <summary>
    /// Follows every non-parent reference in the list, including the slot fields handled just
    /// before. AppendUnique drops the repeated hashes, so this pass only adds meshes found under
    /// other field names.
    /// </summary>
    private static void CollectStaticMultipleFallbackModelPathHashes(GdbView view, int listRecord, List<uint> hashes)
    {
        foreach (GdbField field in view.Fields(listRecord))
        {
            if (
                field.Hash != 1600329685u // parent
                && field.Type == GdbFieldType.Reference
                && field.Raw != 0
                && view.TryLookup(field.Raw, out int meshRecord)
            )
            {
                CollectMeshRecordModelPathHashes(view, meshRecord, hashes);
            }
        }
    }

    /// <summary>
    /// Follows the record's local reference under 701452497u to a mesh record and collects model
    /// file fields from it or its nearest declaring template. A missing or unresolved reference
    /// adds nothing.
    /// </summary>
    private static void CollectStaticMeshModelPathHashes(GdbView view, int record, List<uint> hashes)
    {
        if (
            !view.TryFindLocalRaw(record, 701452497u, (int)GdbFieldType.Reference, out uint meshHash, out _)
            || !view.TryLookup(meshHash, out int meshRecord)
        )
        {
            return;
        }

        CollectModelFileFieldsAndParents(view, meshRecord, hashes);
    }

    /// <summary>
    /// Whether the instance displaces its mesh. The flag is read from the
    /// static mesh record and its parent templates; the nearest setting wins.
    /// </summary>
    public static bool UsesDisplacement(GdbView view, uint recordHash)
    {
        // Returns false when the record is unknown, when TryFindFieldOwner finds no Reference
        // field under 701452497u, or when that reference does not resolve.
        if (!view.TryLookup(recordHash, out int record)
            || !view.TryFindFieldOwner(record, 701452497u, (int)GdbFieldType.Reference, out GdbField meshField, out _)
            || !view.TryLookup(meshField.Raw, out int meshRecord))
        {
            return false;
        }

        // Only the first record in the walk with a local Bool flag sets stated. For example, a
        // mesh record set to false under a template set to true gives false, and no flag anywhere
        // also gives false.
        bool? stated = null;
        VisitRecordAndParents(view, meshRecord, r =>
        {
            if (!stated.HasValue
                && view.TryFindLocalRaw(r, UseDisplacementHash, (int)GdbFieldType.Bool, out uint raw, out _))
            {
                stated = raw != 0;
            }
        });
        return stated == true;
    }

    /// <summary>u32 hash of the displacement behaviour flag's authored name.</summary>
    private static readonly uint UseDisplacementHash = Engine_GameHash.Fnv1("UseDisplacement");

    /// <summary>
    /// Calls visit on the record, then on each parent in turn, nearest first. It stops on a
    /// repeated record, on a missing, zero or unknown parent, or after 64 visits.
    /// </summary>
    private static void VisitRecordAndParents(GdbView view, int record, Action<int> visit)
    {
        HashSet<int> seen = new();
        int current = record;
        for (int depth = 0; depth < 64; depth++)
        {
            if (!seen.Add(current))
            {
                return;
            }

            visit(current);
            if (!view.TryFindLocalRaw(current, 1600329685u, (int)GdbFieldType.Reference, out uint parent, out _) // parent
                || parent == 0
                || !view.TryLookup(parent, out int parentRecord))
            {
                return;
            }

            current = parentRecord;
        }
    }

    /// <summary>
    /// Collects the model file fields of the record's animated mesh component.
    /// </summary>
    private static void CollectAnimatedMeshModelPathHashes(GdbView view, int record, List<uint> hashes)
    {
        // Same path as CollectStaticMeshModelPathHashes, but through the local reference under
        // 567481034u.
        if (
            !view.TryFindLocalRaw(record, 567481034u, (int)GdbFieldType.Reference, out uint meshHash, out _)
            || !view.TryLookup(meshHash, out int meshRecord)
        )
        {
            return;
        }

        CollectModelFileFieldsAndParents(view, meshRecord, hashes);
    }

    /// <summary>
    /// The list field is found through TryFindFieldOwner with type code 6. Hashes from the two
    /// fixed slots come first and the fallback pass comes last, so slot meshes decide the primary
    /// model hash.
    /// </summary>
    private static void CollectStaticMultipleComponentModelPathHashes(
        GdbView view,
        int componentRecord,
        List<uint> hashes)
    {
        if (!view.TryFindFieldOwner(
                componentRecord,
                2003278724u,
                6,
                out GdbField listField,
                out _)
            || !view.TryLookup(listField.Raw, out int listRecord))
        {
            return;
        }

        CollectStaticMultipleSlotModelPathHashes(view, listRecord, 63509920u, hashes);
        CollectStaticMultipleSlotModelPathHashes(view, listRecord, 63509923u, hashes);
        CollectStaticMultipleFallbackModelPathHashes(view, listRecord, hashes);
    }

    /// <summary>
    /// Follows the local reference under 3462670869u to a component record, whose mesh list is then
    /// walked.
    /// </summary>
    private static void CollectStaticMultipleModelPathHashes(GdbView view, int record, List<uint> hashes)
    {
        if (
            !view.TryFindLocalRaw(record, 3462670869u, (int)GdbFieldType.Reference, out uint meshHash, out _)
            || !view.TryLookup(meshHash, out int meshRecord)
        )
        {
            return;
        }

        CollectStaticMultipleComponentModelPathHashes(view, meshRecord, hashes);
    }

    public static bool Finite3(float x, float y, float z)
    {
        return float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z);
    }

    /// <summary>
    /// Accepts finite points with x and y in [-256, 768] and z in [-256, 512], excluding points
    /// whose absolute coordinates sum to 1 or less. For example, (0.5, 0.3, 0.1) sums to 0.9 and is
    /// rejected as near the origin.
    /// </summary>
    public static bool PlausiblePosition(float x, float y, float z)
    {
        return Finite3(x, y, z)
            && x >= -256f
            && x <= 768f
            && y >= -256f
            && y <= 768f
            && z >= -256f
            && z <= 512f
            && MathF.Abs(x) + MathF.Abs(y) + MathF.Abs(z) > 1f;
    }

    /// <summary>
    /// Accepts finite triplets whose components all stay within Pi + 0.25 and that are either all
    /// near zero or have y and z both within 0.02 of 0, of -Pi or of +Pi. For example, (1.2, 0.01,
    /// -0.005) passes and (1.2, 0.5, 0) fails.
    /// </summary>
    public static bool LooksLikeRotationTriplet(float x, float y, float z)
    {
        if (!Finite3(x, y, z))
        {
            return false;
        }

        if (
            MathF.Abs(x) > Pi + 0.25f
            || MathF.Abs(y) > Pi + 0.25f
            || MathF.Abs(z) > Pi + 0.25f
        )
        {
            return false;
        }

        if (MathF.Abs(x) + MathF.Abs(y) + MathF.Abs(z) < 0.00001f)
        {
            return true;
        }

        if ((MathF.Abs(y) < 0.02f && MathF.Abs(z) < 0.02f)
            || (MathF.Abs(y + Pi) < 0.02f && MathF.Abs(z + Pi) < 0.02f)
            || (MathF.Abs(y - Pi) < 0.02f && MathF.Abs(z - Pi) < 0.02f))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Mutable scratch result filled by the transform strategies and copied into a GdbPlacement.
    /// Scale starts at 1, so a strategy that finds no scale leaves it neutral.
    /// </summary>
    private sealed class Transform
    {
        public float X;
        public float Y;
        public float Z;
        public float RotX;
        public float RotY;
        public float RotZ;
        public bool HasRotation;
        public bool RotationIsQuaternion;
        public float RotW;
        public float Scale = 1f;
    }
}
