/*
 * Reads, merges, edits and writes sparse GDB patch databases, held in memory as GdbPatchDatabase
 * entries plus a hash-to-name table and alias pairs. Bytes come in through
 * LoadOrCreatePatchDatabase, which parses them with GdbView. ApplyOverlayToBaseGdb loads a base
 * and an overlay that way, folds the overlay into the base and serializes the result with
 * GdbWriter. Editing code builds entries with BuildPromotedEntry, which turns text into raw 32-bit
 * values via ParseRawValue, stores them with UpsertEntry or RemoveEntry and persists them with
 * SavePatchDatabase. SynthesizeCompleteDatabase expands a sparse database into full records
 * against a GdbMulti base, and every message goes to the static handlers or to Godot output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;

namespace Peldelix.Gdb
{
    public static class GdbPatchBuilder
    {
        /// <summary>
        /// Optional message sinks; when set, LogPrint and LogWarning call them instead of Godot
        /// output. They are static, so one assignment affects every caller in the process.
        /// </summary>
        public static Action<string>? LogHandler;
        public static Action<string>? WarnHandler;

        // Load an existing sparse patch container for editing
        public static GdbPatchDatabase LoadOrCreatePatchDatabase(string tuPath)
        {
            // A blank path or a missing file is not treated as an error: the caller gets an empty
            // database to fill, so the same call serves for loading and for creating.
            if (string.IsNullOrWhiteSpace(tuPath) || !File.Exists(tuPath))
                return new GdbPatchDatabase();

            try
            {
                // Read failures are caught below and also return an empty database, so a caller
                // can tell an unreadable file from an absent one only by the warning.
                byte[] bytes = File.ReadAllBytes(tuPath);
                return LoadOrCreatePatchDatabase(bytes);
            }
            catch (Exception ex)
            {
                LogWarning($"[gdb_patch] Failed to read TU patch at {tuPath}: {ex.Message}");
                return new GdbPatchDatabase();
            }
        }

        // Load an existing sparse patch container for editing from in-memory bytes
        public static GdbPatchDatabase LoadOrCreatePatchDatabase(byte[] bytes)
        {
            GdbPatchDatabase db = new GdbPatchDatabase();
            // Null or empty input returns an empty database without logging a warning.
            if (bytes == null || bytes.Length == 0)
                return db;

            try
            {
                if (!GdbView.TryParse(bytes, out GdbView view, out string error))
                {
                    LogWarning($"[gdb_patch] Failed to parse TU patch bytes: {error}");
                    return db;
                }

                // Each parsed record becomes an entry with the same hash and schema flags. Its
                // declared fields are copied in order with duplicates kept, and the
                // occurrence-based merging further down depends on that order.
                for (int i = 0; i < view.RecordCount; i++)
                {
                    uint id = view.RecordHash(i);
                    byte schemaFlags = view.RecordSchemaFlags(i);

                    GdbPatchEntry entry = new GdbPatchEntry(id, schemaFlags);
                    foreach (var (hash, type, rawValue) in view.DeclaredFields(i))
                    {
                        entry.Properties.Add(new GdbPatchProperty(hash, type, rawValue));
                    }
                    db.Entries.Add(entry);
                }

                // Names are assigned by key rather than added, so a repeated key never throws.
                foreach (var kvp in view.Names)
                {
                    db.Names[kvp.Key] = kvp.Value;
                }

                var aliasPairs = view.AliasPairs();
                foreach (var alias in aliasPairs)
                {
                    db.Aliases.Add(alias);
                }
            }
            catch (Exception ex)
            {
                // An exception partway through leaves in the returned database whatever entries,
                // names and aliases were already copied.
                LogWarning($"[gdb_patch] Error reading TU patch bytes: {ex.Message}");
            }

            return db;
        }

        // Apply the TU sparse patch overlay directly over the base game binary database bytes
        public static byte[] ApplyOverlayToBaseGdb(byte[] baseGdbBytes, byte[] tuGdbBytes)
        {
            // If either side is null or empty, the base comes back as it is, or an empty array
            // when the base is null. A null or empty base with a non-empty overlay therefore
            // returns no overlay data.
            if (tuGdbBytes == null || tuGdbBytes.Length == 0 || baseGdbBytes == null || baseGdbBytes.Length == 0)
                return baseGdbBytes ?? Array.Empty<byte>();

            GdbPatchDatabase tuDb = LoadOrCreatePatchDatabase(tuGdbBytes);
            // An overlay that holds only names, with no entries or aliases, changes nothing, so
            // the base bytes are returned unchanged.
            if (tuDb.Entries.Count == 0 && tuDb.Aliases.Count == 0)
                return baseGdbBytes;

            GdbPatchDatabase baseDb = LoadOrCreatePatchDatabase(baseGdbBytes);
            // A base with no entries, which includes one that failed to parse, is replaced by the
            // overlay serialized on its own.
            if (baseDb.Entries.Count == 0)
                return GdbWriter.Serialize(tuDb);

            // Build lookup map: Record Hash -> GdbPatchEntry
            Dictionary<uint, GdbPatchEntry> entryMap = new Dictionary<uint, GdbPatchEntry>(baseDb.Entries.Count);
            // If the base holds duplicate record hashes, the last one takes the map slot and only
            // that entry receives overlay changes.
            foreach (GdbPatchEntry entry in baseDb.Entries)
            {
                entryMap[entry.Id] = entry;
            }

            foreach (GdbPatchEntry tuEntry in tuDb.Entries)
            {
                if (entryMap.TryGetValue(tuEntry.Id, out GdbPatchEntry? existing) && existing != null)
                {
                    // Record exists: update schema flags if they are non-zero in the patch
                    if (tuEntry.SchemaFlags != 0 && existing.SchemaFlags == 0)
                        existing.SchemaFlags = tuEntry.SchemaFlags;

                    // Occurrence counting is needed only when an overlay entry can repeat a
                    // property hash. Single-property entries skip the dictionary and always use
                    // occurrence 0.
                    Dictionary<uint, int>? occurrenceCounter = tuEntry.Properties.Count > 1
                        ? new Dictionary<uint, int>()
                        : null;

                    // Merge properties: overwrite existing ones and append new ones
                    foreach (var tuProp in tuEntry.Properties)
                    {
                        int occurrence = 0;
                        if (occurrenceCounter != null)
                        {
                            occurrenceCounter.TryGetValue(tuProp.NameHash, out occurrence);
                            occurrenceCounter[tuProp.NameHash] = occurrence + 1;
                        }

                        // The nth overlay property with a given hash replaces the nth base
                        // property with that hash. Example: overlay props H, H against base props
                        // H, X: the first H overwrites base index 0, and the second finds no
                        // second H and is appended after X.
                        int propIdx = FindPropertyOccurrence(existing.Properties, tuProp.NameHash, occurrence);
                        if (propIdx >= 0)
                        {
                            // Value and type are overwritten in place, so the property keeps its
                            // position in the record.
                            existing.Properties[propIdx].Value = tuProp.Value;
                            existing.Properties[propIdx].Type = tuProp.Type;
                        }
                        else
                        {
                            existing.Properties.Add(new GdbPatchProperty(tuProp.NameHash, tuProp.Type, tuProp.Value));
                        }
                    }
                }
                else
                {
                    // Record is entirely new: add it to base database
                    GdbPatchEntry newEntry = new GdbPatchEntry(tuEntry.Id, tuEntry.SchemaFlags);
                    // A new record gets fresh property objects copied from the overlay, so the
                    // merged database shares no property instances with tuDb.
                    foreach (var tuProp in tuEntry.Properties)
                    {
                        newEntry.Properties.Add(new GdbPatchProperty(tuProp.NameHash, tuProp.Type, tuProp.Value));
                    }
                    baseDb.Entries.Add(newEntry);
                    // Once registered, the new entry absorbs any later overlay entry with the same
                    // hash instead of a second record being added.
                    entryMap[newEntry.Id] = newEntry;
                }
            }

            // Bring over any names registered in the TU overlay
            foreach (var kvp in tuDb.Names)
            {
                // An overlay name replaces any base name stored under the same hash.
                baseDb.Names[kvp.Key] = kvp.Value;
            }

            // Merge string/literal aliases
            Dictionary<uint, int> aliasMap = new Dictionary<uint, int>(baseDb.Aliases.Count + tuDb.Aliases.Count);
            // TryAdd keeps the first index for each From hash, so when the base repeats a From
            // value only its first pair can be replaced.
            for (int i = 0; i < baseDb.Aliases.Count; i++)
                aliasMap.TryAdd(baseDb.Aliases[i].From, i);

            foreach (var tuAlias in tuDb.Aliases)
            {
                uint alias = tuAlias.From;
                uint sourceId = tuAlias.To;

                // An overlay alias whose From hash already exists replaces that pair where it
                // stands. Unknown ones are appended and indexed, so a repeated From inside the
                // overlay updates the pair just added.
                if (aliasMap.TryGetValue(alias, out int existingIdx))
                {
                    baseDb.Aliases[existingIdx] = (alias, sourceId);
                }
                else
                {
                    aliasMap.Add(alias, baseDb.Aliases.Count);
                    baseDb.Aliases.Add((alias, sourceId));
                }
            }

            // Serialize combined database back to binary stream
            return GdbWriter.Serialize(baseDb);
        }

        // Synthesize a promoted patch entry from an existing base record and changed properties
        public static GdbPatchEntry BuildPromotedEntry(GdbMulti baseMulti, uint targetRecordHash, IEnumerable<(uint propertyHash, GdbFieldType type, string valueText)> modifiedProps)
        {
            // Zero is rejected as a record hash before any lookup.
            if (targetRecordHash == 0)
                throw new ArgumentException("Target record hash cannot be 0", nameof(targetRecordHash));

            byte schemaFlags = 0;
            // Schema flags come from the base record when it is found. Otherwise, including when
            // baseMulti is null, the entry is created with flags 1.
            if (baseMulti != null && baseMulti.TryLookup(targetRecordHash, out GdbCursor cursor))
            {
                schemaFlags = cursor.View.RecordSchemaFlags(cursor.Record);
            }
            else
            {
                schemaFlags = 1;
            }

            // The entry starts empty: no base field values are copied, only the properties passed
            // in.
            GdbPatchEntry promoted = new GdbPatchEntry(targetRecordHash, schemaFlags);

            foreach (var (propHash, type, valueText) in modifiedProps)
            {
                uint rawValue = ParseRawValue(type, valueText);
                // Repeated property hashes in the input collapse into one property holding the
                // last value and type. The overlay and synthesis code, by contrast, match repeats
                // by occurrence.
                int existingIdx = promoted.Properties.FindIndex(p => p.NameHash == propHash);
                if (existingIdx >= 0)
                {
                    promoted.Properties[existingIdx].Value = rawValue;
                    promoted.Properties[existingIdx].Type = type;
                }
                else
                {
                    promoted.Properties.Add(new GdbPatchProperty(propHash, type, rawValue));
                }
            }

            return promoted;
        }

        // Synthesize a complete physical database by resolving all inherited template fields
        public static GdbPatchDatabase SynthesizeCompleteDatabase(GdbPatchDatabase sparseDb, GdbMulti baseMulti)
        {
            // With no base to resolve against, the same sparse instance is returned, not a copy.
            if (baseMulti == null)
                return sparseDb;

            // Sparse names are copied first, and RecordFieldNames only fills missing keys, so base
            // names never replace them.
            GdbPatchDatabase fullDb = new GdbPatchDatabase();

            // Copy names and aliases from the sparse database
            foreach (var kvp in sparseDb.Names)
                fullDb.Names[kvp.Key] = kvp.Value;
            // Aliases are carried over as they stand; only entries are expanded.
            fullDb.Aliases.AddRange(sparseDb.Aliases);

            foreach (var sparseEntry in sparseDb.Entries)
            {
                byte schemaFlags = sparseEntry.SchemaFlags;
                List<GdbPatchProperty> resolvedProps = new List<GdbPatchProperty>();
                // resolvedIndices maps (hash, nth occurrence) to a position in resolvedProps.
                // seenProps holds hashes already present so that inherited fields never duplicate
                // a declared one. sparseOccurrences counts repeats of each hash among the base
                // record's declared fields.
                var resolvedIndices = new Dictionary<(uint hash, int occurrence), int>();
                var seenProps = new HashSet<uint>();
                var sparseOccurrences = new Dictionary<uint, int>();

                // Records absent from the base keep only their sparse properties and the sparse
                // schema flags.
                if (baseMulti.TryLookup(sparseEntry.Id, out GdbCursor cursor))
                {
                    // Nonzero sparse flags are kept; a zero value is replaced by the base record's
                    // flags.
                    if (schemaFlags == 0)
                        schemaFlags = cursor.View.RecordSchemaFlags(cursor.Record);

                    string recordName = baseMulti.NameOf(sparseEntry.Id);
                    if (!string.IsNullOrEmpty(recordName) && !fullDb.Names.ContainsKey(sparseEntry.Id))
                        fullDb.Names[sparseEntry.Id] = recordName;

                    // Declared fields keep their order and duplicates, and each is indexed by its
                    // occurrence count. Example: declared A, A, B gives keys (A,0)->0, (A,1)->1
                    // and (B,0)->2.
                    foreach (var (hash, type, raw) in cursor.View.DeclaredFields(cursor.Record))
                    {
                        seenProps.Add(hash);
                        sparseOccurrences.TryGetValue(hash, out int occurrence);
                        sparseOccurrences[hash] = occurrence + 1;
                        resolvedIndices[(hash, occurrence)] = resolvedProps.Count;
                        resolvedProps.Add(new GdbPatchProperty(hash, type, raw));
                        RecordFieldNames(fullDb, baseMulti, hash, type, raw);
                    }

                    // Inherited fields only fill hashes not yet seen, so a declared field always
                    // shadows an inherited one. Among inherited fields that share a hash, only the
                    // first is kept, always at occurrence 0.
                    foreach (var (hash, type, raw) in baseMulti.InheritedFields(cursor))
                    {
                        if (seenProps.Add(hash))
                        {
                            resolvedIndices[(hash, 0)] = resolvedProps.Count;
                            resolvedProps.Add(new GdbPatchProperty(hash, type, raw));
                            RecordFieldNames(fullDb, baseMulti, hash, type, raw);
                        }
                    }
                }

                // Layer in modified sparse properties
                Dictionary<uint, int>? occurrenceCounter = sparseEntry.Properties.Count > 1
                    ? new Dictionary<uint, int>()
                    : null;

                // Sparse properties then overwrite or extend the resolved list by the same (hash,
                // occurrence) key. With the example above, a sparse A, A overwrites positions 0
                // and 1, while a third A would be appended under (A,2).
                foreach (var prop in sparseEntry.Properties)
                {
                    int occurrence = 0;
                    if (occurrenceCounter != null)
                    {
                        occurrenceCounter.TryGetValue(prop.NameHash, out occurrence);
                        occurrenceCounter[prop.NameHash] = occurrence + 1;
                    }

                    if (resolvedIndices.TryGetValue((prop.NameHash, occurrence), out int propIdx))
                    {
                        resolvedProps[propIdx].Value = prop.Value;
                        resolvedProps[propIdx].Type = prop.Type;
                    }
                    else
                    {
                        resolvedIndices[(prop.NameHash, occurrence)] = resolvedProps.Count;
                        resolvedProps.Add(new GdbPatchProperty(prop.NameHash, prop.Type, prop.Value));
                    }
                    // Names are recorded for sparse properties too, including newly appended ones,
                    // whenever the base can name them.
                    RecordFieldNames(fullDb, baseMulti, prop.NameHash, prop.Type, prop.Value);
                }

                GdbPatchEntry completeEntry = new GdbPatchEntry(sparseEntry.Id, schemaFlags);
                completeEntry.Properties.AddRange(resolvedProps);
                fullDb.Entries.Add(completeEntry);
            }

            return fullDb;
        }

        /// <summary>
        /// Returns the list index of the zero-based occurrence-th property with nameHash, or -1
        /// when there are fewer matches. Example: hashes [H, X, H] with occurrence 1 return 2, and
        /// occurrence 2 returns -1.
        /// </summary>
        private static int FindPropertyOccurrence(List<GdbPatchProperty> properties, uint nameHash, int occurrence)
        {
            int current = 0;
            for (int i = 0; i < properties.Count; i++)
            {
                if (properties[i].NameHash != nameHash)
                    continue;
                if (current == occurrence)
                    return i;
                current++;
            }

            return -1;
        }

        private static void RecordFieldNames(GdbPatchDatabase fullDb, GdbMulti baseMulti, uint hash, GdbFieldType type, uint raw)
        {
            // A field name is added only when the base knows the hash and no name is stored yet,
            // so existing names are never overwritten.
            string fieldName = baseMulti.NameOf(hash);
            if (!string.IsNullOrEmpty(fieldName) && !fullDb.Names.ContainsKey(hash))
                fullDb.Names[hash] = fieldName;

            // For string fields the raw value is itself looked up as a name hash and recorded the
            // same way.
            if (type == GdbFieldType.String)
            {
                string valueText = baseMulti.NameOf(raw);
                if (!string.IsNullOrEmpty(valueText) && !fullDb.Names.ContainsKey(raw))
                    fullDb.Names[raw] = valueText;
            }
        }

        // Insert or update a record entry in the patch database
        public static void UpsertEntry(GdbPatchDatabase db, GdbPatchEntry entry)
        {
            // Only the first entry with a matching Id is replaced, and the whole entry object is
            // swapped rather than merged.
            int existingIdx = db.Entries.FindIndex(e => e.Id == entry.Id);
            if (existingIdx >= 0)
                db.Entries[existingIdx] = entry;
            else
                db.Entries.Add(entry);
        }

        // Remove a record entry completely (reverting to base GDB state)
        public static bool RemoveEntry(GdbPatchDatabase db, uint entryId)
        {
            // Every entry with the Id is removed; the result is true if at least one was.
            return db.Entries.RemoveAll(e => e.Id == entryId) > 0;
        }

        // Serialize database and write the compiled patch to disk
        public static void SavePatchDatabase(GdbPatchDatabase db, string tuPath)
        {
            // An empty database is never written. An existing file is deleted instead, and a
            // failed delete is logged rather than thrown.
            if (db.Entries.Count == 0)
            {
                // If there are no records, delete the patch container to keep the mod folder clean
                if (File.Exists(tuPath))
                {
                    try
                    {
                        File.Delete(tuPath);
                        LogPrint($"[gdb_patch] Deleted empty TU patch container: {tuPath}");
                    }
                    catch (Exception ex)
                    {
                        LogWarning($"[gdb_patch] Could not delete empty TU patch {tuPath}: {ex.Message}");
                    }
                }
                return;
            }

            // The target folder is created when missing. Serialization and write errors are not
            // caught and reach the caller.
            string? dir = Path.GetDirectoryName(tuPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            byte[] bytes = GdbWriter.Serialize(db);
            File.WriteAllBytes(tuPath, bytes);
            LogPrint($"[gdb_patch] Compiled and wrote {db.Entries.Count} record(s) to TU patch: {tuPath} ({bytes.Length} bytes)");
        }

        private static void LogPrint(string message)
        {
            if (LogHandler != null)
                LogHandler(message);
            else
            {
                // When no handler is set, any exception from the Godot call is swallowed, so
                // logging never throws out of these methods.
                try { Godot.GD.Print(message); }
                catch { }
            }
        }

        private static void LogWarning(string message)
        {
            if (WarnHandler != null)
                WarnHandler(message);
            else
            {
                // Same fallback as LogPrint, for warnings.
                try { Godot.GD.PushWarning(message); }
                catch { }
            }
        }

        // Parse a string value into a raw 32-bit GDB value based on property type
        public static uint ParseRawValue(GdbFieldType type, string value)
        {
            // Blank input maps to 0 for every type.
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            // Support raw hex prefixing "0x..."
            string val = value.Trim();
            // A 0x prefix counts as hex only if the rest parses as a uint: "0x3F800000" sets
            // rawHex to that value, while "0xZZ" leaves isHex false. Each type below decides
            // whether to use it.
            bool isHex = val.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && uint.TryParse(val.AsSpan(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out _);
            uint rawHex = isHex ? uint.Parse(val.AsSpan(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture) : 0;

            switch (type)
            {
                case GdbFieldType.Bool:
                    // Accepts true/false in any case, then integers where any nonzero value gives
                    // 1: "5" gives 1 and "0" gives 0. Anything else, hex text included, gives 0.
                    if (bool.TryParse(val, out bool bVal))
                        return bVal ? 1u : 0u;
                    if (int.TryParse(val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int iVal))
                        return iVal != 0 ? 1u : 0u;
                    return 0;

                case GdbFieldType.Float:
                    // Decimal float text is stored as its IEEE bit pattern, so "1.5" gives
                    // 0x3FC00000. Hex text does not parse as a float here and falls back to its
                    // raw bits.
                    if (float.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float fVal))
                        return BitConverter.SingleToUInt32Bits(fVal);
                    return isHex ? rawHex : 0;

                case GdbFieldType.Int:
                case GdbFieldType.Enum:
                    // Hex is taken as raw bits. Signed parsing comes before unsigned, so "-1"
                    // becomes 0xFFFFFFFF, while "4000000000" still fits through the uint path.
                    if (isHex) return rawHex;
                    if (int.TryParse(val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int i32Val))
                        return (uint)i32Val;
                    if (uint.TryParse(val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out uint ui32Val))
                        return ui32Val;
                    // For enums, convert string name to engine's fnv1 hash (engine convention)
                    if (type == GdbFieldType.Enum)
                        return Peldelix.Core.Engine_GameHash.Fnv1(val);
                    // Non-numeric text for a plain Int yields 0 rather than a hash.
                    return 0;

                case GdbFieldType.String:
                    if (isHex) return rawHex;
                    // Any non-hex string is hashed, with the asset path hash used when the text
                    // looks like a path.
                    return HashStringOrAssetPath(val);

                case GdbFieldType.Reference:
                case GdbFieldType.ResourceReference:
                    // Hex text, then decimal text, is taken as a literal record hash; any other
                    // text is hashed as a string.
                    if (isHex) return rawHex;
                    // A reference can be either a record hash index or an asset string path
                    if (uint.TryParse(val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out uint refVal))
                        return refVal;
                    return HashStringOrAssetPath(val);

                default:
                    // Other types follow the reference rules: hex, then unsigned decimal, then
                    // hashing.
                    if (isHex) return rawHex;
                    if (uint.TryParse(val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out uint genVal))
                        return genVal;
                    return HashStringOrAssetPath(val);
            }
        }

        // Whether a string looks like a virtual asset path or file path
        public static bool IsVirtualAssetPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string val = value.Trim();
            // A string counts as a path if it contains either kind of slash or ends with one of
            // these extensions, compared case-insensitively. For example "body.MDL" qualifies and
            // "body" does not.
            return val.Contains("\\") || val.Contains("/") ||
                   val.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase) ||
                   val.EndsWith(".tex", StringComparison.OrdinalIgnoreCase) ||
                   val.EndsWith(".skl", StringComparison.OrdinalIgnoreCase) ||
                   val.EndsWith(".phy", StringComparison.OrdinalIgnoreCase) ||
                   val.EndsWith(".dds", StringComparison.OrdinalIgnoreCase);
        }

        public static uint HashStringOrAssetPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            string val = value.Trim();
            // Trimmed plain strings go through Engine_GameHash.Fnv1. Path-like strings go through
            // Engine_PropModelIndex.PathHash, so text that gains a slash or asset extension
            // changes which hash is used.
            if (!IsVirtualAssetPath(val))
                return Peldelix.Core.Engine_GameHash.Fnv1(val);

            // Asset paths use the engine's path hash from Engine_PropModelIndex
            return Peldelix.Level.Engine_PropModelIndex.PathHash(val);
        }
    }
}
