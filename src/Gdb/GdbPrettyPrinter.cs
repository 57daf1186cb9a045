/*
 * Renders a patch database as a readable text report: a header with counts, the authored name
 * dictionary, then one block per record listing each property with its formatted value. Names come
 * from the patch's authored strings first, then from the base database, and for unnamed records
 * from the weapon and item indexes. When the base database holds the same record, each property is
 * compared with the value found there and tagged as modified, baseline or new. Failures come back
 * as report text rather than exceptions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Godot;


namespace Peldelix.Gdb
{
    public static class GdbPrettyPrinter
    {
        /// <summary>
        /// Loads the patch through GdbPatchBuilder and passes the file's byte count on for the
        /// header. A missing path, or any exception while reading or loading, is returned as a
        /// bracketed message.
        /// </summary>
        public static string Print(string filePath, GdbMulti? baseMulti = null)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return $"[GdbPrettyPrinter] File not found: '{filePath}'";
            }

            try
            {
                byte[] bytes = File.ReadAllBytes(filePath);
                GdbPatchDatabase db = GdbPatchBuilder.LoadOrCreatePatchDatabase(filePath);
                return Print(db, filePath, baseMulti, bytes.LongLength);
            }
            catch (Exception ex)
            {
                return $"[GdbPrettyPrinter] Error reading '{filePath}': {ex.Message}";
            }
        }

        public static string Print(
            GdbPatchDatabase? db,
            string title = "",
            GdbMulti? baseMulti = null,
            long fileSize = -1)
        {
            if (db == null)
            {
                return "[GdbPrettyPrinter] Null database";
            }

            // Without an explicit base, the base database is preferred and the general database is
            // used when it is null. If both are null, names fall back to hex and properties get no
            // comparison tag except [AUTHORED].
            baseMulti ??= Engine_GameGdb.BaseDatabase ?? Engine_GameGdb.Database;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("================================================================================");
            sb.AppendLine($" GDB Title Update Patch: {(string.IsNullOrEmpty(title) ? "(in-memory)" : title)}");
            if (fileSize >= 0)
            {
                sb.AppendLine($" Size: {fileSize:N0} bytes");
            }
            sb.AppendLine($" Records: {db.Entries.Count}  |  Aliases: {db.Aliases.Count}  |  Authored Names: {db.Names.Count}");
            sb.AppendLine("================================================================================");

            if (db.Names.Count > 0)
            {
                sb.AppendLine(" Authored String Dictionary:");
                foreach (var (nameHash, text) in db.Names)
                {
                    sb.AppendLine($"   • 0x{nameHash:X8} => \"{text}\"");
                }
                sb.AppendLine("--------------------------------------------------------------------------------");
            }

            if (db.Entries.Count == 0)
            {
                sb.AppendLine(" (No records in patch)");
                sb.AppendLine("================================================================================");
                return sb.ToString();
            }

            for (int i = 0; i < db.Entries.Count; i++)
            {
                GdbPatchEntry entry = db.Entries[i];
                // Authored names from the patch win. An empty authored string counts as absent and
                // falls through to the base database's NameOf.
                string entryName = db.Names.TryGetValue(entry.Id, out string? authored) && !string.IsNullOrEmpty(authored)
                    ? authored
                    : (baseMulti?.NameOf(entry.Id) ?? string.Empty);

                if (string.IsNullOrEmpty(entryName))
                {
                    // Unnamed records may belong to a weapon or an item; name
                    // them after the matching index entry.
                    if (Peldelix.Equipment.Engine_WeaponIndex.TryGetByHash(entry.Id, out Peldelix.Equipment.WeaponEntry rdbItem))
                    {
                        entryName = rdbItem.Name;
                        // The suffix marks a record whose id equals the weapon's component hash
                        // rather than the weapon entry's own hash.
                        if (rdbItem.Detail.WeaponComponent == entry.Id)
                        {
                            entryName += " (WeaponComponent)";
                        }
                    }
                    else if (Peldelix.Equipment.Engine_ItemIndex.TryGetByHash(entry.Id, out Peldelix.Equipment.ItemEntry item))
                    {
                        entryName = item.Name;
                        if (item.Detail.InventoryComponentHash == entry.Id)
                        {
                            entryName += " (InventoryItemComponent)";
                        }
                    }
                }
                string nameDisplay = !string.IsNullOrEmpty(entryName) ? $"\"{entryName}\"" : "(unnamed)";

                sb.AppendLine($" [Record {i + 1}/{db.Entries.Count}] Hash: 0x{entry.Id:X8} {nameDisplay} (Flags: 0x{entry.SchemaFlags:X2}, Fields: {entry.Properties.Count})");

                GdbCursor vanillaCursor = default;
                // vanillaCursor is meaningful only when hasVanilla is true.
                bool hasVanilla = baseMulti != null && baseMulti.TryLookup(entry.Id, out vanillaCursor);

                foreach (GdbPatchProperty prop in entry.Properties)
                {
                    string propName = db.Names.TryGetValue(prop.NameHash, out string? pName) && !string.IsNullOrEmpty(pName)
                        ? pName
                        : (baseMulti?.NameOf(prop.NameHash) ?? string.Empty);

                    if (string.IsNullOrEmpty(propName))
                    {
                        // The parent field hash gets a fixed label when no name resolves. Every
                        // other unnamed property shows its hash in hex.
                        propName = prop.NameHash == 1600329685u ? "parent" : $"0x{prop.NameHash:X8}";
                    }

                    string valStr = FormatValue(prop.Type, prop.Value, baseMulti);

                    bool isAuthored = db.Names.ContainsKey(prop.NameHash);
                    string status = string.Empty;

                    // TryFindInherited finds the field through the base record's lookup, and only
                    // raw values are compared, so the same raw under a different type still reads
                    // as Baseline. Records absent from the base get [AUTHORED] when the patch
                    // names the property, and no tag otherwise.
                    if (hasVanilla && baseMulti != null)
                    {
                        if (baseMulti.TryFindInherited(vanillaCursor, prop.NameHash, -1, out GdbCursor _, out uint vanillaRaw, out GdbFieldType vanillaType))
                        {
                            string vanillaVal = FormatValue(vanillaType, vanillaRaw, baseMulti);
                            if (prop.Value != vanillaRaw)
                            {
                                status = $" [MODIFIED] (Vanilla: {vanillaVal})";
                            }
                            else
                            {
                                status = $" [Baseline: {vanillaVal}]";
                            }
                        }
                        else
                        {
                            status = " [PROMOTED / NEW FIELD]";
                        }
                    }
                    else if (isAuthored)
                    {
                        status = " [AUTHORED]";
                    }

                    // Property names are left-aligned in 24 columns. Longer names push the rest of
                    // the line to the right.
                    sb.AppendLine($"   • {propName,-24} (0x{prop.NameHash:X8}) [{prop.Type}] = {valStr}{status}");
                }

                sb.AppendLine();
            }

            sb.AppendLine("================================================================================");
            return sb.ToString();
        }

        public static void Log(string filePath)
        {
            string output = Print(filePath, null);
            // Sends the whole report to Godot's output in a single print call.
            Godot.GD.Print(output);
        }

        /// <summary>
        /// Formats a raw 32-bit value by field type. Int is reinterpreted as signed, so 0xFFFFFFFF
        /// prints -1. Float bits are reinterpreted and printed with up to six decimals in invariant
        /// culture, so one third prints 0.333333. String shows only the hash. Enum and both
        /// reference kinds add a name from multi when one exists. Unknown types print as hex.
        /// </summary>
        private static string FormatValue(GdbFieldType type, uint raw, GdbMulti? multi)
        {
            switch (type)
            {
                case GdbFieldType.Bool:
                {
                    return raw != 0 ? "true" : "false";
                }
                case GdbFieldType.Int:
                {
                    return ((int)raw).ToString(CultureInfo.InvariantCulture);
                }
                case GdbFieldType.Float:
                {
                    float val = BitConverter.Int32BitsToSingle((int)raw);
                    return val.ToString("0.######", CultureInfo.InvariantCulture);
                }
                case GdbFieldType.String:
                {
                    return $"<string 0x{raw:X8}>";
                }
                case GdbFieldType.Enum:
                {
                    string? enumName = multi?.NameOf(raw);
                    return (enumName != null && enumName.Length > 0) ? $"{enumName} ({raw})" : $"{raw}";
                }
                case GdbFieldType.Reference:
                case GdbFieldType.ResourceReference:
                {
                    string? targetName = multi?.NameOf(raw);
                    return (targetName != null && targetName.Length > 0)
                        ? $"→ {targetName} (0x{raw:X8})"
                        : $"→ 0x{raw:X8}";
                }
                default:
                {
                    return $"0x{raw:X8}";
                }
            }
        }
    }
}
