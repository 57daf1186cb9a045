using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Peldelix.Core;
using Peldelix.Hero;
using Peldelix.Level;

namespace Peldelix.Gdb
{
    /// <summary>
    /// A plain-text way to change a database, written one property per line. The first column
    /// names the entry and the second the property. An optional third column states the type, and
    /// the last column holds the value.
    ///
    /// <code>
    /// entry,property,type,value
    /// NewEntry,parent,ref,ParentEntry
    /// NewEntry,enabled,bool,true
    /// NewEntry,@flags,int,1
    /// OtherName,@alias,NewEntry
    /// </code>
    ///
    /// The type is <c>bool</c>, <c>int</c>, <c>float</c>, <c>string</c>, <c>enum</c>, <c>ref</c>,
    /// <c>resref</c>, or <c>t</c><i>N</i> for a type that has no word of its own. A property that the
    /// entry or its parents already hold keeps its type. A new property must state its type. A new
    /// entry begins with its parent row.
    ///
    /// An entry, a property or a value can be written as a <c>#xxxxxxxx</c> or <c>0xXXXXXXXX</c> hash
    /// literal. Blank lines are ignored. A line opened by <c>#</c> is also ignored, unless its first
    /// column is a hash literal.
    /// </summary>
    public static class GdbCsvOverlay
    {
        public const string CsvSuffix = ".gdb.csv";

        /// <summary>
        /// A value written as <c>@morph:Name</c> is the hash that <see cref="Engine_ModMorphs.Resolve"/>
        /// gives that morph. It is taken by <c>int</c> and <c>enum</c> properties.
        /// </summary>
        public const string MorphPrefix = "@morph:";

        /// <summary>
        /// A value written as <c>@model:path/to/body.pck</c> is that model's hash (<see cref="ModelHash"/>).
        /// It is taken by <c>string</c> and <c>resref</c> properties.
        /// </summary>
        public const string ModelPrefix = "@model:";

        /// <summary>The hash of the property that links an entry to its parent.</summary>
        private const uint ParentHash = 0x5F6317D5;

        /// <summary>The type a parent link is stored as.</summary>
        private const GdbFieldType ParentLinkType = (GdbFieldType)6;

        /// <summary>The hash of an empty name, which names no entry.</summary>
        private const uint EmptyNameHash = 2166136261u;

        /// <summary>
        /// The value a model named by path has, <see cref="Engine_PropModelIndex.PathHash"/>.
        /// </summary>
        /// <remarks>
        /// Backslashes, a leading <c>/</c> and a leading <c>"data/"</c> are normalised away, so
        /// <c>@model:data/model/x/y.pck</c> and <c>model/x/y.pck</c> are one value.
        /// </remarks>
        public static uint ModelHash(string path)
        {
            // Worked example: "\data\model\x.pck" becomes "/data/model/x.pck", then
            // "data/model/x.pck", then "model/x.pck". Every leading slash goes, but only one
            // "data/".
            var normalized = (path ?? "").Trim().Replace('\\', '/').TrimStart('/');
            if (normalized.StartsWith("data/", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring("data/".Length);
            return Engine_PropModelIndex.PathHash(normalized);
        }

        /// <summary>
        /// Two reserved rows, named for the thing they say: `@flags` sets an entry's record flags,
        /// `@alias` names a name — its value is the entry the name refers to.
        /// </summary>
        private const string FlagsRow = "@flags";
        private const string AliasRow = "@alias";

        /// <param name="database">
        /// The database that rows are read against and applied to. Without one, rows are only
        /// checked and nothing is applied.
        /// </param>
        public static GdbCsvResult Parse(string text, GdbMulti database)
        {
            return Parse(text, database, null);
        }

        /// <param name="mod">
        /// The name of the mod that a <c>@morph:</c> value is resolved against
        /// (<see cref="Engine_ModMorphs.Resolve"/>).
        /// </param>
        public static GdbCsvResult Parse(string text, GdbMulti database, string mod)
        {
            GdbCsvResult result = new GdbCsvResult();
            if (string.IsNullOrEmpty(text)) return result;

            ParseState state = new ParseState(database, result, mod);
            bool headerSkipped = false;

            // All line endings become "\n" before splitting, so the 1-based index i + 1 matches
            // the line number an editor shows, whatever endings the file uses.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                // Only the first line can carry a byte order mark, and it is dropped before the
                // blank and comment tests so that a header after it is still recognised.
                if (i == 0 && line.StartsWith('\uFEFF')) line = line.Substring(1).Trim();  // UTF-8 BOM
                if (line.Length == 0) continue;

                // '#' opens a comment unless the line's first column is a #xxxxxxxx hash literal.
                if (line[0] == '#' && !(line.Length > 9 && line[9] == ',' && TryParseHashLiteral(line.Substring(0, 9), out _)))
                    continue;

                List<string> fields = Engine_Csv.SplitLine(line);
                for (int f = 0; f < fields.Count; f++) fields[f] = fields[f].Trim();

                // The first meaningful line may be a declaration of the shape this parser takes.
                bool declaringHeader = !headerSkipped;
                headerSkipped = true;
                if (declaringHeader && fields.Count >= 2 &&
                    fields[0].Equals("entry", StringComparison.OrdinalIgnoreCase) &&
                    fields[1].Equals("property", StringComparison.OrdinalIgnoreCase)) continue;

                if (fields.Count != 3 && fields.Count != 4)
                {
                    result.Errors.Add($"line {i + 1}: expected entry,property,value or entry,property,type,value — got {fields.Count} column(s)");
                    continue;
                }

                string entryKey = fields[0];
                // In the four-column form fields[2] is the type token, not the property; the
                // property is always fields[1].
                string propertyKey = fields.Count == 4 ? fields[2] : null;
                string value = fields[fields.Count - 1];

                int lineNumber = i + 1;
                if (entryKey.Length == 0 || fields[1].Length == 0)
                {
                    result.Errors.Add($"line {lineNumber}: the entry and the property cannot be empty");
                    continue;
                }

                GdbFieldType? statedType = null;
                if (propertyKey != null)
                {
                    if (!TryParseType(propertyKey, out GdbFieldType t))
                    {
                        result.Errors.Add($"line {lineNumber}: unknown type '{propertyKey}' (bool, int, float, string, enum, ref, resref, or t<N>)");
                        continue;
                    }
                    statedType = t;
                }

                // Applied counts accepted rows, including those that were only checked because no
                // database was given.
                string error = state.ApplyRow(lineNumber, entryKey, fields[1], statedType, value);
                if (error != null) result.Errors.Add($"line {lineNumber}: {error}");
                else result.Applied++;
            }

            return result;
        }

        /// <summary>
        /// The inverse of <see cref="Parse"/>: write a database as a CSV, so it can be read,
        /// rebuilt, and mixed with other databases by hand.
        /// </summary>
        /// <remarks>
        /// An entry or a name is written by the name the patch records. If the patch has no name,
        /// the name that <paramref name="names"/> knows is used. Otherwise it is written as a
        /// <c>#xxxxxxxx</c> literal.
        ///
        /// Each entry's parent row comes first. An <c>@flags</c> row is written only where the
        /// flags differ from the inherited ones. Alias rows come last.
        /// </remarks>
        public static string Format(GdbPatchDatabase database, GdbMulti names)
        {
            string EntryText(uint id)
            {
                if (database.Names.TryGetValue(id, out string n) && n.Length > 0) return Quote(n);
                string fromIndex = names?.NameOf(id) ?? string.Empty;
                return fromIndex.Length > 0 ? Quote(fromIndex) : $"#{id:x8}";
            }

            string NameText(uint hash)
            {
                if (database.Names.TryGetValue(hash, out string n) && n.Length > 0) return Quote(n);
                string fromIndex = names?.NameOf(hash) ?? string.Empty;
                return fromIndex.Length > 0 ? Quote(fromIndex) : $"#{hash:x8}";
            }

            StringBuilder csv = new StringBuilder();
            csv.Append("entry,property,type,value\n");

            foreach (var entry in database.Entries)
            {
                string entryText = EntryText(entry.Id);

                // Parent first, because a reader records an entry when it meets it.
                var properties = new List<GdbPatchProperty>(entry.Properties);
                // false sorts before true, so the parent row, whose comparison is false, goes
                // ahead of every other property.
                properties.Sort((a, b) => (a.NameHash != ParentHash).CompareTo(b.NameHash != ParentHash));

                // An entry takes its record's flags from names if it has a record there. Otherwise
                // it takes its parent's flags, or 1. Write `@flags` only where the entry's own
                // flags differ.
                byte inherited = 1;
                if (names != null && names.TryLookup(entry.Id, out var owner))
                    inherited = owner.View.RecordSchemaFlags(owner.Record);
                else
                {
                    var parent = entry.Properties.Find(p => p.NameHash == ParentHash);
                    // A parent that is itself new in this patch has no record in names, so its
                    // patch entry's flags are used.
                    var newParent = parent == null ? null : database.Entries.Find(e => e.Id == parent.Value);
                    if (newParent != null) inherited = newParent.SchemaFlags;
                    else if (parent != null && names != null && names.TryLookup(parent.Value, out var pw))
                        inherited = pw.View.RecordSchemaFlags(pw.Record);
                }
                if (entry.SchemaFlags != inherited)
                    csv.Append(entryText).Append(',').Append(FlagsRow).Append(",int,").Append(entry.SchemaFlags).Append('\n');

                foreach (var p in properties)
                {
                    string property = p.NameHash == ParentHash ? "parent" : NameText(p.NameHash);

                    string value;
                    switch (p.Type)
                    {
                        case GdbFieldType.Bool: value = p.Value != 0 ? "true" : "false"; break;
                        // The value is written signed, so a stored 0xFFFFFFFF comes out as -1.
                        // Parse reads it back to the same dword.
                        case GdbFieldType.Int: value = ((int)p.Value).ToString(CultureInfo.InvariantCulture); break;
                        case GdbFieldType.Float: value = FormatFloat(p.Value); break;
                        case GdbFieldType.String:
                        // NameText falls back to a 9-character "#xxxxxxxx", which is the one
                        // literal form a string value accepts on the way back in.
                        case GdbFieldType.Enum: value = NameText(p.Value); break;
                        case GdbFieldType.Reference:
                        case GdbFieldType.ResourceReference: value = EntryText(p.Value); break;
                        // An unnamed type is written as a 0xXXXXXXXX literal, which the default
                        // case of TryParseValue reads back as it stands.
                        default: value = $"0x{p.Value:X8}"; break;
                    }

                    csv.Append(entryText).Append(',').Append(property).Append(',').Append(TypeToken(p.Type)).Append(',').Append(value).Append('\n');
                }
            }

            // Aliases come after every entry because an alias's target must already resolve when
            // the file is read again.
            foreach (var (aliasHash, target) in database.Aliases)
                csv.Append(NameText(aliasHash)).Append(',').Append(AliasRow).Append(',').Append(EntryText(target)).Append('\n');

            return csv.ToString();
        }

        public static string TypeToken(GdbFieldType type)
        {
            switch (type)
            {
                case GdbFieldType.Bool: return "bool";
                case GdbFieldType.Int: return "int";
                case GdbFieldType.Float: return "float";
                case GdbFieldType.String: return "string";
                case GdbFieldType.Enum: return "enum";
                case GdbFieldType.Reference: return "ref";
                case GdbFieldType.ResourceReference: return "resref";
                default: return $"t{(byte)type}";
            }
        }

        public static bool TryParseType(string token, out GdbFieldType type)
        {
            type = GdbFieldType.Bool;
            switch (token.Trim().ToLowerInvariant())
            {
                case "bool": type = GdbFieldType.Bool; return true;
                case "int": type = GdbFieldType.Int; return true;
                case "float": type = GdbFieldType.Float; return true;
                case "string": type = GdbFieldType.String; return true;
                case "enum": type = GdbFieldType.Enum; return true;
                case "ref": type = GdbFieldType.Reference; return true;
                case "resref": type = GdbFieldType.ResourceReference; return true;
                default:
                    string t = token.Trim().ToLowerInvariant();
                    // NumberStyles.None refuses signs and spaces, and a byte limits the type to
                    // t0..t255, so "t256" or "t-1" is an unknown type.
                    if (t.Length >= 2 && t[0] == 't' && byte.TryParse(t.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out byte n))
                    {
                        type = (GdbFieldType)n;
                        return true;
                    }
                    return false;
            }
        }

        public static bool TryParseHashLiteral(string text, out uint hash)
        {
            hash = 0;
            if (text.Length == 9 && text[0] == '#')
                return uint.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hash);
            return text.Length == 10 && text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                uint.TryParse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hash);
        }

        /// <summary>
        /// A finite float in its shortest invariant form; anything else as its bits, which
        /// <see cref="Parse"/> reads back unchanged.
        /// </summary>
        private static string FormatFloat(uint bits)
        {
            float f = BitConverter.Int32BitsToSingle(unchecked((int)bits));
            // float.ToString gives the shortest text that parses back to the same float. NaN and
            // infinities go out as their bits, and Parse reads a 0x value before trying a number.
            return float.IsFinite(f) ? f.ToString(CultureInfo.InvariantCulture) : $"0x{bits:X8}";
        }

        /// <summary>RFC 4180 quoting — only when the field needs it, so a plain file stays plain.</summary>
        private static string Quote(string field)
        {
            // Only a comma, a quote or a line break forces quoting, with any inner quote doubled.
            if (field.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
                return "\"" + field.Replace("\"", "\"\"") + "\"";
            return field;
        }

        /// <summary>Where a property's type was found: nowhere, on the entry itself, or on a parent.</summary>
        private enum Where
        {
            None,
            Local,
            Inherited,
        }

        /// <summary>The state of one parse: the entries this file has opened and declared.</summary>
        private sealed class ParseState
        {
            private readonly GdbMulti _database;
            private readonly GdbCsvResult _result;
            private readonly string _mod;

            /// <summary>The entries this file changes or declares, by id, so a later row finds them.</summary>
            private readonly Dictionary<uint, GdbPatchEntry> _entries = new Dictionary<uint, GdbPatchEntry>();

            /// <summary>Entries this file declares — the ones it may write a record flag on.</summary>
            private readonly HashSet<uint> _declared = new HashSet<uint>();

            public ParseState(GdbMulti database, GdbCsvResult result, string mod)
            {
                _database = database;
                _result = result;
                _mod = mod;
            }

            private GdbPatchDatabase Db => _result.Database;

            /// <returns>null, or one row's error for the batch to report.</returns>
            public string ApplyRow(int line, string entryKey, string propertyKey, GdbFieldType? statedType, string value)
            {
                // An alias row is taken before the parent and flags tests, so "@alias" is never
                // stored as a property.
                if (propertyKey.Equals(AliasRow, StringComparison.OrdinalIgnoreCase))
                    return ApplyAlias(entryKey, value);

                bool parent = propertyKey.Equals("parent", StringComparison.OrdinalIgnoreCase) ||
                    (TryParseHashLiteral(propertyKey, out uint literal) && literal == ParentHash);
                bool flags = propertyKey.Equals(FlagsRow, StringComparison.OrdinalIgnoreCase);

                // Without a database nothing is applied; only the values that need no lookup are checked.
                if (_database == null)
                {
                    if (flags && !byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                        return $"{FlagsRow} takes a number 0..255, not '{value}'";

                    // Without a database only bool, int and float values are tried, and nothing is
                    // written to the result's entries.
                    if (statedType.HasValue && (statedType.Value == GdbFieldType.Bool || statedType.Value == GdbFieldType.Int || statedType.Value == GdbFieldType.Float) &&
                        !TryParseValue(statedType.Value, value, out _, out string databaseless))
                        return $"'{entryKey}.{propertyKey}' ({GdbCsvOverlay.TypeToken(statedType.Value)}) {databaseless}";

                    return null;
                }

                // A parent row for an entry that already exists does not come here; it becomes an
                // ordinary property row further on.
                if (!TryResolveEntry(entryKey, out uint entryId, out bool existsInDatabase, out bool existsInOverlay))
                {
                    // A file may create an entry of its own, but a new entry is declared by its
                    // parent row, which is also what its record flags come from.
                    if (!parent)
                        return $"'{entryKey}' is not an entry of the database; a new entry starts with its parent row: {entryKey},parent,<ParentEntry>";

                    entryId = GdbCsvOverlay.TryParseHashLiteral(entryKey, out uint newId)
                        ? newId
                        : Engine_GameHash.Fnv1(entryKey);
                    // A name given as a hash literal is not recorded, so Format writes it back as
                    // a literal.
                    if (!GdbCsvOverlay.TryParseHashLiteral(entryKey, out _))
                        Db.Names[entryId] = entryKey;

                    // A parent that fails to resolve leaves no entry in _entries, so every later
                    // row for that entry is refused as well.
                    if (!ResolveReference(value, out uint parentId, out string parentError))
                        return $"the parent of new entry '{entryKey}' {parentError}";

                    // A new entry starts with its parent's flags; a later @flags row for it
                    // replaces them.
                    var created = new GdbPatchEntry(entryId, FlagsOf(parentId));
                    // Any stated type on the parent row is not checked here; the link is always
                    // stored as ParentLinkType.
                    created.Properties.Add(new GdbPatchProperty(ParentHash, ParentLinkType, parentId));
                    Db.Names[ParentHash] = "parent";
                    Db.Entries.Add(created);
                    _entries[entryId] = created;
                    _declared.Add(entryId);
                    return null;
                }

                if (flags)
                {
                    // An @flags row must come after the parent row of its entry, because only then
                    // is the entry in _declared.
                    if (!_declared.Contains(entryId))
                        return $"'{entryKey}' is a shipped entry; {FlagsRow} can only be set on an entry this file declares";
                    if (!byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte bits))
                        return $"{FlagsRow} takes a number 0..255, not '{value}'";
                    _entries[entryId].SchemaFlags = bits;
                    return null;
                }

                uint propertyHash;
                if (parent)
                {
                    propertyHash = ParentHash;
                    Db.Names[ParentHash] = "parent";
                }
                else if (!TryParseHashLiteral(propertyKey, out propertyHash))
                    propertyHash = Engine_GameHash.Fnv1(propertyKey);

                var into = GetOrOpenEntry(entryId);

                // A second row for the same property of one entry is refused; the first row stands.
                if (into.Properties.Exists(p => p.NameHash == propertyHash))
                    return $"'{entryKey}.{propertyKey}' is set twice in this file; the first row stands";

                GdbFieldType type;
                // Local and Inherited are treated alike here: a known type is kept, and only a new
                // property must state its own.
                if (ResolveType(entryId, propertyHash, out GdbFieldType known) == Where.None)
                {
                    if (!statedType.HasValue)
                        return $"'{entryKey}' has no property '{propertyKey}', on itself or its parents; a new property states its type: {entryKey},{propertyKey},<type>,{value}";
                    type = statedType.Value;
                }
                else
                {
                    if (statedType.HasValue && statedType.Value != known)
                        return $"'{entryKey}.{propertyKey}' is {GdbCsvOverlay.TypeToken(known)}; its type cannot change to {GdbCsvOverlay.TypeToken(statedType.Value)}";
                    type = known;
                }

                if (!TryParseValue(type, value, out uint raw, out string error))
                    return $"'{entryKey}.{propertyKey}' ({GdbCsvOverlay.TypeToken(type)}) {error}";

                into.Properties.Add(new GdbPatchProperty(propertyHash, type, raw));
                // A parent row records no name here because "parent" was recorded above.
                if (!parent && !TryParseHashLiteral(propertyKey, out _))
                    Db.Names[propertyHash] = propertyKey;
                return null;
            }

            /// <summary>
            /// One more name for an entry. `<name>,@alias,<entry>` says that <paramref name="targetKey"/>
            /// also answers to <paramref name="aliasKey"/> — two names, one entry — without adding a
            /// second entry or a second copy of its properties.
            /// </summary>
            private string ApplyAlias(string aliasKey, string targetKey)
            {
                // Nothing to point at without a database.
                if (_database == null) return null;

                uint aliasId;
                if (GdbCsvOverlay.TryParseHashLiteral(aliasKey, out uint literal)) aliasId = literal;
                else
                {
                    aliasId = Engine_GameHash.Fnv1(aliasKey);
                    Db.Names[aliasId] = aliasKey;
                }

                if (!ResolveReference(targetKey, out uint target, out string error))
                    return $"the alias '{aliasKey}' {error}";

                Db.Aliases.Add((aliasId, target));
                return null;
            }

            /// <summary>The entry this file changes by that id, opened on first use with its current flags.</summary>
            private GdbPatchEntry GetOrOpenEntry(uint id)
            {
                if (!_entries.TryGetValue(id, out GdbPatchEntry entry))
                {
                    // An entry opened only to change properties keeps its current flags, so Format
                    // writes no @flags row for it.
                    entry = new GdbPatchEntry(id, FlagsOf(id));
                    Db.Entries.Add(entry);
                    _entries[id] = entry;
                }
                return entry;
            }

            /// <summary>An entry's record flags: this file's, else the database's, else 1.</summary>
            private byte FlagsOf(uint id)
            {
                if (_entries.TryGetValue(id, out GdbPatchEntry entry))
                    return entry.SchemaFlags;
                if (_database != null && _database.TryLookup(id, out var owner))
                    return owner.View.RecordSchemaFlags(owner.Record);
                // 1 is the default flag value when neither this file nor the database knows the
                // entry.
                return 1;
            }

            /// <summary>
            /// The entry a key names: a hash literal as it stands, else its name's hash. An entry of
            /// the database is given by its record's own hash.
            /// </summary>
            /// <param name="inOverlay">True when this file already changes or declares the entry.</param>
            /// <param name="inDatabase">True when the database already holds the entry.</param>
            private bool TryResolveEntry(string key, out uint id, out bool inDatabase, out bool inOverlay)
            {
                inDatabase = false;
                inOverlay = false;

                bool literal = TryParseHashLiteral(key, out id);
                if (!literal) id = Engine_GameHash.Fnv1(key);

                if (_database != null && _database.TryLookup(id, out var owner))
                {
                    // The record's own hash replaces the key's hash. Any key that looks up the
                    // same record therefore gives one id, and _entries and _declared are keyed by
                    // that id.
                    id = owner.View.RecordHash(owner.Record);
                    inDatabase = true;
                }
                if (_entries.ContainsKey(id)) inOverlay = true;
                return inDatabase || inOverlay || (literal && _database == null);
            }

            /// <summary>
            /// An entry a value names: `#xxxxxxxx` is the hash as it stands, and a name must be an
            /// entry of the database or one this file declares.
            /// </summary>
            private bool ResolveReference(string key, out uint id, out string error)
            {
                error = null;
                // A hash literal is accepted whether or not any entry has that hash.
                if (TryParseHashLiteral(key, out id)) return true;

                // An empty key would hash to EmptyNameHash, which names no entry.
                if (key.Length == 0)
                {
                    error = "names no entry (empty)";
                    return false;
                }

                if (TryResolveEntry(key, out id, out _, out _)) return true;
                error = $"names '{key}', which is neither an entry of the database nor one this file declares (a #xxxxxxxx literal states a hash as-is)";
                return false;
            }

            /// <summary>
            /// The type of a property by its hash, looked for on the entry and then up its parents,
            /// in this file first and then in the database.
            /// </summary>
            /// <returns>
            /// <see cref="Where.None"/> when no type is known; <see cref="Where.Local"/> when the
            /// entry holds the property itself; <see cref="Where.Inherited"/> when a parent does.
            /// </returns>
            private Where ResolveType(uint entryId, uint propertyHash, out GdbFieldType type)
            {
                type = GdbFieldType.Bool;

                // visited stops the walk on a parent cycle, and 0 or EmptyNameHash ends it as "no
                // parent".
                var visited = new HashSet<uint>();
                uint cursor = entryId;
                bool sawPatch = false;

                while (cursor != 0 && cursor != EmptyNameHash && visited.Add(cursor))
                {
                    uint parent = 0;

                    // For one cursor, this file's entry is searched before the database record. A
                    // property or parent link the file sets therefore shadows the shipped one.
                    if (_entries.TryGetValue(cursor, out var patch))
                    {
                        var own = patch.Properties.Find(p => p.NameHash == propertyHash);
                        if (own != null)
                        {
                            type = own.Type;
                            return sawPatch ? Where.Inherited : Where.Local;
                        }

                        var up = patch.Properties.Find(p => p.NameHash == ParentHash);
                        if (up != null) parent = up.Value;
                    }

                    if (_database != null && _database.TryLookup(cursor, out var owner))
                    {
                        // Local first, so an entry that declares the same property as its parent wins
                        // its own.
                        if (owner.View.TryFindLocalRaw(owner.Record, propertyHash, -1, out _, out type))
                            return sawPatch ? Where.Inherited : Where.Local;

                        // A hit through the database's own parent chain is Inherited even on the
                        // first step.
                        // It is searched only when this file has not re-parented the entry.
                        if (parent == 0 && _database.TryFindInherited(owner, propertyHash, -1, out _, out _, out type)) return Where.Inherited;

                        // The database's parent link is followed only when this file has not set
                        // one, so a re-parented entry is walked through its new parent.
                        if (parent == 0 && owner.View.TryFindLocalRaw(owner.Record, ParentHash, (int)ParentLinkType, out uint held, out _)) parent = held;
                    }

                    cursor = parent;
                    // sawPatch is true after the first step, so any later hit counts as Inherited.
                    sawPatch = true;
                }

                return Where.None;
            }

            /// <summary>
            /// The value a row writes, settled at the type it writes it as.
            /// </summary>
            private bool TryParseValue(GdbFieldType type, string value, out uint raw, out string error)
            {
                raw = 0;
                error = null;

                // A `@model:` value is already a hash, before anything else reads the word as a
                // number or a name.
                if (value.StartsWith(GdbCsvOverlay.ModelPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    switch (type)
                    {
                        case GdbFieldType.String:
                        case GdbFieldType.ResourceReference:
                            string path = value.Substring(GdbCsvOverlay.ModelPrefix.Length).Trim();
                            if (path.Length == 0) { error = "'@model:' names no model"; return false; }
                            raw = GdbCsvOverlay.ModelHash(path);
                            return true;
                        default:
                            error = $"'{value}' names a model by its hash; this property is {GdbCsvOverlay.TypeToken(type)}";
                            return false;
                    }
                }

                // A `@morph:` value is the hash of a mod's morph, resolved against the mod this
                // file belongs to.
                if (value.StartsWith(GdbCsvOverlay.MorphPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    switch (type)
                    {
                        case GdbFieldType.Int:
                        case GdbFieldType.Enum:
                            string morph = value.Substring(GdbCsvOverlay.MorphPrefix.Length).Trim();
                            // Only without a database does a missing mod name fall back to "mod",
                            // so a file can still be checked on its own.
                            if (!(Engine_ModMorphs.Resolve(morph, _database != null ? _mod : (_mod ?? "mod")) is uint hash))
                            {
                                error = morph.Length == 0 ? "'@morph:' names no morph" : $"'@morph:{morph}' needs the mod it belongs to: write @morph:<mod>.{morph}";
                                return false;
                            }
                            raw = hash;
                            return true;
                        default:
                            error = $"'{value}' names a mod morph, a MorphType value; this property is {GdbCsvOverlay.TypeToken(type)}";
                            return false;
                    }
                }

                switch (type)
                {
                    case GdbFieldType.Bool:
                        switch (value.ToLowerInvariant())
                        {
                            // Matching is case-insensitive: "TRUE" and "1" both store 1.
                            case "true": case "1": raw = 1; return true;
                            case "false": case "0": raw = 0; return true;
                            default: error = $"takes true/false, not '{value}'"; return false;
                        }

                    case GdbFieldType.Int:
                        // A 0x prefix is read as hex first, so "0x10" stores 16 and not the hash
                        // of the text.
                        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                            uint.TryParse(value.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint hex))
                        { raw = hex; return true; }

                        // Negatives first: a GDB holds an int as a dword, so -1 is stored as its uint form.
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int asInt))
                        { raw = unchecked((uint)asInt); return true; }

                        // Only values from 2147483648 to 4294967295 reach this point, since
                        // int.TryParse fails on them.
                        if (uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out raw)) return true;
                        error = $"takes a whole number, not '{value}'"; return false;

                    case GdbFieldType.Float:
                        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                            uint.TryParse(value.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint bits))
                        { raw = bits; return true; }

                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                        { raw = BitConverter.SingleToUInt32Bits(f); return true; }
                        error = $"takes a number, not '{value}'"; return false;

                    case GdbFieldType.String:
                        // Only the "#xxxxxxxx" form counts as a literal here; "0x..." text is
                        // hashed like any other word.
                        if (value.Length == 9 && value[0] == '#' && TryParseHashLiteral(value, out raw)) return true;
                        raw = Engine_GameHash.Fnv1(value);
                        Db.Names[raw] = value;
                        return true;

                    case GdbFieldType.Enum:
                        if (TryParseHashLiteral(value, out raw)) return true;
                        // A plain decimal is stored as the number itself: "5" stores 5, not the
                        // hash of "5".
                        if (uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out raw)) return true;

                        // An empty value would store the hash of an empty name, an enum that names nothing.
                        if (value.Length == 0) { error = $"takes a number or a name, not an empty value"; return false; }

                        // An enum that names no number names a value by its own name.
                        raw = Engine_GameHash.Fnv1(value);
                        Db.Names[raw] = value;
                        return true;

                    case GdbFieldType.Reference:
                        return ResolveReference(value, out raw, out error);

                    case GdbFieldType.ResourceReference:
                        if (TryParseHashLiteral(value, out raw)) return true;
                        // An entry of that name wins over a file of that name.
                        if (!TryResolveEntry(value, out raw, out _, out _))
                        {
                            if (value.Length == 0) { error = "names no resource (empty)"; return false; }
                            raw = GdbPatchBuilder.HashStringOrAssetPath(value);
                            // A virtual path's text is not recorded as a name.
                            if (!GdbPatchBuilder.IsVirtualAssetPath(value))
                                Db.Names[raw] = value;
                        }
                        return true;

                    default:
                        // A type this parser does not read: take the value as a hash literal or as
                        // the number it reads as.
                        if (TryParseHashLiteral(value, out raw) || uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out raw)) return true;
                        error = $"takes a number or a literal, not '{value}'"; return false;
                }
            }
        }
    }
}
