using System;
using System.Globalization;
using Peldelix.Core;
using Peldelix.Gdb;

namespace Peldelix.Titles.Fable2
{
    /// <summary>
    /// The database's ability records. Each records its own <c>Type</c>,
    /// the text tags for its name and description, and the image and video
    /// paths the menu shows.
    ///
    /// This table is stateless on purpose: every read goes to the current
    /// database. Absence stays absence: no record, no ability — nothing is
    /// invented to have something to show.
    /// </summary>
    public static class Engine_AbilityRecords
    {
        /// <summary>
        /// A record's payload. The tag properties are the GDB's own text tag
        /// columns, unresolved; an absent tag comes back empty.
        /// </summary>
        public readonly record struct Ability(
            int Type,
            string NameTag,
            string DescriptionTag,
            string BaseRecord,
            string ImagePath,
            string VideoPath)
        {
            /// <summary>True when the record exists. Type 0 means the record
            /// is absent or malformed, which the menu treats as "no ability".</summary>
            public bool Known => Type != 0;
        }

        /// <summary>
        /// Group members are named {stem}Base for the group record and {stem}Level{n} for each
        /// level.
        /// </summary>
        private const string BaseSuffix = "Base";
        private const string LevelInfix = "Level";
        private const string GroupRecordsProperty = "AbilityGroupRecords";

        /// <summary>
        /// A spell's own record hash, as the database keys it. Zero when the
        /// record is unknown.
        /// </summary>
        public static uint EntryId(string recordName)
        {
            var multi = Database;
            // Zero for an empty name, no database, a failed lookup or an invalid cursor.
            return !string.IsNullOrEmpty(recordName) && multi != null
                && multi.TryLookup(Engine_GameHash.Fnv1(recordName), out var cursor) && cursor.Valid
                ? cursor.View.RecordHash(cursor.Record)
                : 0u;
        }

        /// <summary>
        /// Reads <paramref name="recordName"/> as an ability. Its level-1
        /// record is consulted first; when that has no <c>Type</c>, the
        /// record's own is used.
        /// </summary>
        public static bool TryGet(string recordName, out Ability ability)
        {
            ability = default;
            if (string.IsNullOrEmpty(recordName))
            {
                return false;
            }
            var multi = Database;
            if (multi == null || !multi.TryLookup(Engine_GameHash.Fnv1(recordName), out var own))
            {
                return false;
            }
            var source = own;
            // Level 1's record is preferred as the source. Each text field still falls back to the
            // record's own value, one field at a time.
            if (TryLevelRecord(recordName, 1, out var sibling))
            {
                source = sibling;
            }
            // A Type of zero or less counts as absent. Only when both records lack a positive Type
            // does this return false, leaving ability as default with Known false.
            if (!TryInt(multi, source, "Type", out var type) || type <= 0)
            {
                if (!TryInt(multi, own, "Type", out type) || type <= 0)
                {
                    return false;
                }
            }
            ability = new Ability(
                type,
                Text(multi, source, own, "NameTextTag"),
                Text(multi, source, own, "DescriptionTextTag"),
                recordName,
                Text(multi, source, own, "ImageFilePathAndName"),
                Text(multi, source, own, "VideoFilePathAndName"));
            return true;
        }

        /// <summary>
        /// The name and description tags the menu shows for
        /// <paramref name="baseRecord"/> at <paramref name="level"/> points
        /// into the group: the bought level's tag, or — for an ability not yet
        /// bought — what the next purchase would grant. Without that level's
        /// record it falls back to the current level's, then level 1's, then
        /// the group record's. Tags come back unresolved.
        /// </summary>
        public static bool TryTags(
            string baseRecord, int level,
            out string nameTag, out string descriptionTag,
            out string nameFallback, out string descriptionFallback)
        {
            nameTag = descriptionTag = nameFallback = descriptionFallback = string.Empty;
            var multi = Database;
            if (multi == null || string.IsNullOrEmpty(baseRecord)
                || !multi.TryLookup(Engine_GameHash.Fnv1(baseRecord), out var root))
            {
                return false;
            }
            var maximum = MaxLevel(baseRecord);
            // Worked values: with maximum 3, level 0 wants 1, level 2 wants 3, level 3 or 5 wants
            // 3. With no group (maximum 0), it wants level + 1, and every level lookup then fails.
            var wanted = maximum > 0 && level >= maximum ? maximum : level + 1;
            var source = root;
            // Tried in order: wanted level, current level (only above 0), level 1, then the group
            // record.
            if (!TryLevelRecord(baseRecord, wanted, out source)
                && !(level > 0 && TryLevelRecord(baseRecord, level, out source))
                && !TryLevelRecord(baseRecord, 1, out source))
            {
                // Each failed TryLevelRecord resets its out cursor to default, so root must be
                // assigned again here.
                source = root;
            }
            nameFallback = TryText(multi, root, "NameTextTag");
            descriptionFallback = TryText(multi, root, "DescriptionTextTag");
            nameTag = Text(multi, source, root, "NameTextTag");
            descriptionTag = Text(multi, source, root, "DescriptionTextTag");
            return nameTag.Length != 0 || descriptionTag.Length != 0;
        }

        /// <summary>
        /// A level record's own tag, falling back to the group record's.
        /// </summary>
        private static string Text(GdbMulti multi, GdbCursor level, GdbCursor root, string property)
        {
            var result = TryText(multi, level, property);
            return result.Length == 0 ? TryText(multi, root, property) : result;
        }

        private static GdbMulti Database => Engine_GameGdb.Database;

        /// <summary>
        /// The record name for a group member's level: the base for level 0
        /// and below, <c>{stem}Level{n}</c> from level 1. Empty when the name
        /// does not end in <c>Base</c>.
        /// </summary>
        public static string RecordForLevel(string baseRecord, int level)
        {
            // A null name throws here, unlike TryGet, which guards with IsNullOrEmpty.
            if (!baseRecord.EndsWith(BaseSuffix, StringComparison.Ordinal))
            {
                return string.Empty;
            }
            var stem = baseRecord.Substring(0, baseRecord.Length - BaseSuffix.Length);
            // Worked values: "XBase" at level 2 gives "XLevel2"; at level 0 or -1 it gives "XBase"
            // unchanged.
            return level <= 0 ? baseRecord : $"{stem}{LevelInfix}{level}";
        }

        /// <summary>
        /// A group's maximum level: the number of its <c>Record{n}</c> level
        /// records, stopping at the first gap. Zero means the record is not in
        /// a group at all.
        /// </summary>
        public static int MaxLevel(string baseRecord)
        {
            var multi = Database;
            // A null name throws on Length rather than returning 0.
            if (multi == null || baseRecord.Length == 0
                || !multi.TryLookup(Engine_GameHash.Fnv1(baseRecord), out var root)
                || !multi.TryFindInherited(
                    root, Engine_GameHash.Fnv1(GroupRecordsProperty), 6,
                    out _, out var groupHash, out _)
                || !multi.TryLookup(groupHash, out var group))
            {
                return 0;
            }
            var maximum = 0;
            // Capped at 16. A gap ends the count, so Record1, Record2, Record4 yields 2.
            for (var level = 1; level <= 16; level++)
            {
                if (!multi.TryFindInherited(
                        group, Engine_GameHash.Fnv1($"Record{level}"), 7,
                        out _, out _, out _))
                {
                    break;
                }
                maximum = level;
            }
            return maximum;
        }

        /// <summary>
        /// The cursor of a group member's record at a level: the record the
        /// group's <c>Record{level}</c> reference points at, reached through
        /// the base record's group.
        /// </summary>
        public static bool TryLevelRecord(string baseRecord, int level, out GdbCursor cursor)
        {
            cursor = default;
            var multi = Database;
            // Level 0 and below never resolve here; the base record stands for those.
            if (multi == null || baseRecord.Length == 0 || level < 1
                || !multi.TryLookup(Engine_GameHash.Fnv1(baseRecord), out var root)
                || !multi.TryFindInherited(
                    root, Engine_GameHash.Fnv1(GroupRecordsProperty), 6,
                    out _, out var groupHash, out _)
                || !multi.TryLookup(groupHash, out var group)
                || !multi.TryFindInherited(
                    group, Engine_GameHash.Fnv1($"Record{level}"), 7,
                    out _, out var recordHash, out _))
            {
                return false;
            }
            // The group can hold a Record{level} reference whose target is missing; that still
            // returns false.
            return multi.TryLookup(recordHash, out cursor);
        }

        /// <summary>
        /// A spell's video, read from its level-1 record. Empty when that
        /// record has none; absence stays absence.
        /// </summary>
        public static string VideoPathOf(string baseRecord)
        {
            var multi = Database;
            if (multi == null || !TryLevelRecord(baseRecord, 1, out var level)
                || !multi.TryFindInherited(
                    level, Engine_GameHash.Fnv1("VideoFilePathAndName"), 4,
                    out _, out var hash, out _)
                || !level.View.Names.TryGetValue(hash, out var path))
            {
                return string.Empty;
            }
            return path;
        }

        /// <summary>True when the database knows the record at all.</summary>
        public static bool Exists(string recordName)
        {
            var multi = Database;
            return multi != null && recordName.Length != 0
                && multi.TryLookup(Engine_GameHash.Fnv1(recordName), out _);
        }

        /// <summary>
        /// What buying <paramref name="level"/> costs. The cost lives on the
        /// record of the NEXT level up, falling back to the base record.
        /// </summary>
        public static bool TryCost(string baseRecord, int level, out int cost)
        {
            cost = 0;
            var multi = Database;
            if (multi == null || baseRecord.Length == 0)
            {
                return false;
            }
            // Buying level n reads ExperienceCost from the Level{n+1} record. For example, level 0
            // reads Level1. If that record has no cost, the base record's cost is used.
            if (TryLevelRecord(baseRecord, level + 1, out var levelRecord)
                && TryInt(multi, levelRecord, "ExperienceCost", out cost))
            {
                return true;
            }
            return multi.TryLookup(Engine_GameHash.Fnv1(baseRecord), out var root)
                && TryInt(multi, root, "ExperienceCost", out cost);
        }

        // ----- Magic records -----

        /// <summary>
        /// One power of a Magic spell — its level-N record, the coordinate a
        /// spell in battle points at.
        /// </summary>
        public static bool TryPowerEntry(string family, bool area, int level, out GdbCursor entry)
        {
            entry = default;
            var multi = Database;
            if (multi == null || string.IsNullOrEmpty(family)
                || !Engine_GameGdb.TryLookup("HeroMagicDef", out var def)
                || !TryRef(multi, def, family, out var magic)
                || !TryRef(multi, magic, family + (area ? "Area" : "Targeted"), out var shape))
            {
                return false;
            }
            // The invariant culture keeps the digits in the property name ASCII whatever the
            // current locale is.
            return TryRef(multi, shape, "Power" + level.ToString(System.Globalization.CultureInfo.InvariantCulture), out entry);
        }

        /// <summary>A record reference — a record-hash field — followed to its target.</summary>
        public static bool TryRef(GdbMulti multi, GdbCursor at, string property, out GdbCursor target)
        {
            target = default;
            return multi.TryFindInherited(at, Engine_GameHash.Fnv1(property), 6, out _, out var hash, out _)
                   && multi.TryLookup(hash, out target);
        }

        public static float FloatOn(GdbCursor at, string property)
        {
            var multi = Engine_GameGdb.Database;
            return multi != null && multi.TryFindInherited(at, Engine_GameHash.Fnv1(property), 3, out _, out var bits, out _)
                ? BitConverter.Int32BitsToSingle(unchecked((int)bits))
                : 0f;
        }

        /// <summary>An enum or integer property — follows ancestry, reads either tag.</summary>
        public static int IntOrEnumOn(GdbCursor at, string property)
        {
            var multi = Engine_GameGdb.Database;
            return multi != null && TryInt(multi, at, property, out var value) ? value : 0;
        }

        // ----- Raw property access for the simulation's datasets -----

        public static int IntOn(GdbCursor at, string property)
        {
            var multi = Engine_GameGdb.Database;
            return multi != null
                && multi.TryFindInherited(at, Engine_GameHash.Fnv1(property), 1, out _, out var bits, out _)
                ? unchecked((int)bits) : 0;
        }

        public static bool BoolOn(GdbCursor at, string property)
        {
            var multi = Engine_GameGdb.Database;
            return multi != null
                && multi.TryFindInherited(at, Engine_GameHash.Fnv1(property), 0, out _, out var bits, out _)
                && bits != 0u;
        }

        /// <summary>
        /// A single float off one record, by name.
        /// </summary>
        public static bool TryFloat(string recordName, string property, out float value)
        {
            value = 0f;
            var multi = Database;
            if (multi == null || recordName.Length == 0
                || !multi.TryLookup(Engine_GameHash.Fnv1(recordName), out var at)
                || !multi.TryFindInherited(at, Engine_GameHash.Fnv1(property), 3, out _, out var bits, out _))
            {
                return false;
            }
            value = BitConverter.Int32BitsToSingle(unchecked((int)bits));
            return true;
        }

        // ----- These tables' own read path -----

        private static bool TryInt(GdbMulti multi, GdbCursor at, string property, out int value)
        {
            value = 0;
            var name = Engine_GameHash.Fnv1(property);
            // The second lookup is tried only when the first finds nothing, so a value under the
            // first tag wins.
            if (!multi.TryFindInherited(at, name, 1, out _, out var bits, out _)
                && !multi.TryFindInherited(at, name, 5, out _, out bits, out _))
            {
                return false;
            }
            value = unchecked((int)bits);
            return true;
        }

        private static string TryText(GdbMulti multi, GdbCursor at, string property)
        {
            // The stored hash is resolved through the found record's view Names table. An invalid
            // cursor or an unknown hash gives an empty string, never null.
            return multi.TryFindInherited(at, Engine_GameHash.Fnv1(property), 4, out var cursor, out var messageHash, out _)
                   && cursor.Valid
                   && cursor.View.Names.TryGetValue(messageHash, out var text)
                ? text
                : string.Empty;
        }
    }
}
