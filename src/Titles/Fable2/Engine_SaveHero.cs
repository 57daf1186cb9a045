/*
 * Turns a save directory into a filled-in Hero by reading two files in order. Read clears
 * LastError, and ReadHeroSave fills the customisation values from the length-prefixed XML of
 * herosave.bin when that file exists. ReadMainSave then inflates and parses mainsave.bin, finds
 * the hero entity, and overwrites or adds values from each component it recognises, looking each
 * one up by the FNV-1 hash of its name. The dog comes from its own entity through ReadDog, and
 * per-item dye and augmentation data comes through ReadInventoryInstance. A failure either throws
 * one of the exception types Read catches or leaves a message in the static LastError, and Read
 * then returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Peldelix.Core;
using Peldelix.Save;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Reads a Fable II native save: the tabular <c>herosave.bin</c> customisation
/// file and the hero entity of the <c>mainsave.bin</c> SBBF container.
/// </summary>
/// <remarks>
/// <c>herosave.bin</c> is a four-byte big-endian length, then UTF-8 XML
/// holding the customisation block (money, gender, morality, purity, renown,
/// abilities, experience). Floats may be a base-10 value followed by a hex
/// bit pattern, or a plain base-10 value, so both forms are accepted.
/// <para>
/// <c>mainsave.bin</c> is an inflated document whose <c>EntityManager</c>
/// holds an <c>Entity</c> per NPC — the hero is the one whose
/// <c>UniqueID</c> reads <c>{1, 0}</c>. The mapping is component by
/// component: <c>MorphComponent</c> carries the scars,
/// <c>WeaponSetManagerComponent</c> the last weapons, and so on.
/// </para>
/// </remarks>
public static class Engine_SaveHero
{
    /// <summary>
    /// The result of one Read. Values from herosave.bin are written first, and any that
    /// mainsave.bin also carries are overwritten by it, so a field reflects mainsave.bin whenever
    /// both files hold it.
    /// </summary>
    public sealed class Hero
    {
        /// <summary>
        /// True only when the herosave.bin Gender value parses to exactly 1. A missing or
        /// unparsable value reads as 0, which gives false.
        /// </summary>
        public bool Female;
        public int Money;
        public float Morality, Purity;
        public int Renown;
        /// <summary>Per-attribute percentages read from <c>mainsave.bin</c>.</summary>
        public float Strength, Skill, Will, Fat, Height, Tan;
        public uint Face, Melee, Ranged;
        public float ChapterProgress;
        /// <summary>
        /// Fifteen slots, filled from HeroAbility0 to HeroAbility14 in herosave.bin. StatsComponent
        /// entries then replace only the indices they name within 0 to 14.
        /// </summary>
        public int[] AbilityLevels = new int[15];
        /// <summary>
        /// Four slots indexed as General, Strength, Skill, Will, which is the order ReadMainSave
        /// uses for ExperienceComponent. TotalExperience follows the same order.
        /// </summary>
        public float[] Experience = new float[4];
        public float[] TotalExperience = new float[4];
        public List<uint> Worn = new();
        /// <summary>
        /// One entry per worn item that has at least one non-blank dye. A dye slot whose colour and
        /// brightness are all zero is stored as null.
        /// </summary>
        public List<(uint Item, Dye? Primary, Dye? Secondary)> WornDyes = new();
        /// <summary>
        /// The first value is the scar's BodyArea and the second its TextureMorphRecordID; the
        /// names are kept as they stand.
        /// </summary>
        public List<(uint Item, uint Scar, bool Permanent)> Scars = new();
        /// <summary>
        /// Entries in save order. Count is at least 1, and the entries are laid end to end to form
        /// a run of global units that modifiers index into.
        /// </summary>
        public List<(uint Item, int Count)> Inventory = new();
        /// <summary>
        /// Case-insensitive, so quest names that differ only by case collapse into one entry.
        /// </summary>
        public HashSet<string> CompletedQuests =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by an entry's position in Inventory, not by its unit, so EntryAtUnit is needed to
        /// go from a worn unit to its instance data.
        /// </summary>
        public Dictionary<int, InventoryInstance> InventoryInstances = new();
        public List<uint> UnlockedExpressions = new();
        public List<(int Set, int Slot, int Ability)> AssignedSpells = new();
        public uint Title;
        public List<string> UnlockedTitles = new();
        public List<string> FreeTitles = new();
        public uint DogRecord;
        public int DogSniffing, DogCombat;
        public List<uint> DogTricks = new();
        public string DogName = string.Empty;
        public List<uint> DogWorn = new();
        /// <summary>
        /// Set as soon as any inventory entry yields instance data, including data marked
        /// Unsupported.
        /// </summary>
        public bool HasInventoryInstanceData;
    }

    /// <summary>
    /// Per-item extra data. A null list or array means that instance type was absent. Unsupported
    /// is set when any InstanceData has an unknown type or repeats a type already read.
    /// </summary>
    public sealed class InventoryInstance
    {
        public List<Augmentation>? Augmentations;
        public Dye[]? Dyes;
        public bool Unsupported;
    }

    public sealed record Augmentation(uint Primary, uint Secondary);
    public sealed record Dye(
        byte Red, byte Green, byte Blue, float Brightness);

    /// <summary>
    /// Accepts a uint, or a non-negative int widened to uint. A missing node or null text yields
    /// the fallback if one is given. Any other value, including a negative int, throws
    /// InvalidDataException, which Read reports.
    /// </summary>
    static uint Unsigned(SaveNode? node, uint? fallback = null)
    {
        switch (node?.Text)
        {
            case uint value: return value;
            case int value when value >= 0: return (uint)value;
            case null when fallback is { } value: return value;
            default: throw new InvalidDataException(
                "Invalid saved inventory value.");
        }
    }

    /// <summary>
    /// A dye counts only when at least one of its four fields is non-zero; an all-zero dye is
    /// treated as an empty slot.
    /// </summary>
    static bool Dyed(Dye dye) =>
        dye.Brightness != 0f || dye.Red != 0 || dye.Green != 0 || dye.Blue != 0;

    /// <summary>The single entry occupying a global inventory unit, if any.</summary>
    static int? EntryAtUnit(List<(uint Item, int Count)> inventory, int unit)
    {
        // Walks the entries, keeping the first unit of each in start. For [(A,3),(B,1)], units 0
        // to 2 give entry 0, unit 3 gives entry 1, and unit 4 or above gives null.
        int start = 0;
        for (int i = 0; i < inventory.Count; i++)
        {
            if (unit < start + inventory[i].Count) return i;
            start += inventory[i].Count;
        }
        return null;
    }

    /// <summary>The item occupying a global inventory unit, if any.</summary>
    static uint? ItemAtUnit(List<(uint Item, int Count)> inventory, int unit)
    {
        // Same walk as EntryAtUnit, returning the item instead of the position. A negative unit
        // matches the first non-empty entry, since it is below start + count.
        int start = 0;
        foreach (var (item, count) in inventory)
        {
            if (unit < start + count) return item;
            start += count;
        }
        return null;
    }

    /// <summary>The text of the named child element, trimmed, if present.</summary>
    internal static string? ChildText(XmlElement root, string name) =>
        root.SelectSingleNode(name)?.InnerText?.Trim();

    /// <summary>The directory belonging to one Fable II save, found by name.</summary>
    public static string? FindSaveDirectory(string userDataRoot, string saveName) =>
        Engine_SaveDirectory.Find(userDataRoot, saveName, Engine_Title.Fable2.TitleId);

    /// <summary>Why the last <see cref="Read"/> returned null — kept so the
    /// caller can say what it needed rather than leaving the reason unknown.</summary>
    public static string LastError { get; private set; } = string.Empty;

    /// <summary>Reads <c>herosave.bin</c> (the customisation record) and
    /// <c>mainsave.bin</c> (the hero entity). <c>herosave.bin</c> may be absent.</summary>
    public static Hero? Read(string saveDirectory)
    {
        // LastError is shared static state, so it is cleared on entry. Without that, a message
        // from an earlier failed call would survive into this one.
        LastError = string.Empty;
        try
        {
            var hero = new Hero();
            // Runs before the main save so that mainsave.bin values written afterwards take
            // precedence over the customisation file.
            ReadHeroSave(Path.Combine(saveDirectory, "herosave.bin"), hero);
            if (ReadMainSave(Path.Combine(saveDirectory, "mainsave.bin"), hero))
                return hero;
            // Keeps a more specific message set by ReadMainSave. The generic text is used when
            // nothing was recorded, for example when mainsave.bin is absent.
            LastError = LastError.Length > 0
                ? LastError : "mainsave.bin holds no hero entity";
            return null;
        }
        catch (Exception error) when (error is IOException
            or InvalidDataException or XmlException
            or IndexOutOfRangeException or ArgumentException
            or InvalidOperationException or UnauthorizedAccessException
            or OverflowException)
        {
            // Only the listed exception types are turned into a null result with a message. Any
            // other type propagates to the caller.
            LastError = error.GetType().Name + ": " + error.Message;
            return null;
        }
    }

    // -- herosave.bin -------------------------------------------------

    static void ReadHeroSave(string path, Hero hero)
    {
        // herosave.bin is optional, so a missing file leaves every field at its default and
        // reading goes on with mainsave.bin.
        if (!File.Exists(path)) return;
        // Parsing it as though it could be arbitrarily large would make a
        // corrupt length into an out-of-memory condition rather than a
        // reported error.
        if (new FileInfo(path).Length > 1 << 20)
            throw new InvalidDataException(
                "herosave.bin exceeds the supported size limit");
        byte[] data = File.ReadAllBytes(path);
        if (data.Length < 4) throw new InvalidDataException("herosave.bin is truncated");
        // Big-endian length prefix: the bytes 00 00 01 00 give 256. A set top bit makes the value
        // negative, which the check below rejects along with zero.
        int length = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
        // The XML must fit in the bytes after the prefix and stay within 1 << 20 (1,048,576)
        // bytes. Trailing bytes beyond the length are ignored.
        if (length <= 0 || length > data.Length - 4 || length > 1 << 20)
            throw new InvalidDataException("herosave.bin has an invalid XML length");

        string xml = Encoding.UTF8.GetString(data, 4, length);
        // DTDs are rejected, no external resources are resolved, and the text is capped at 1 << 20
        // characters before the tree is built.
        var document = new XmlDocument { XmlResolver = null };
        using (var reader = new StringReader(xml))
        using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 1 << 20,
        })) document.Load(xmlReader);
        var root = document.DocumentElement;
        if (root == null || root.Name != "HeroSave")
            throw new InvalidDataException("herosave.bin does not contain HeroSave");

        // A missing or non-integer element reads as 0 rather than failing the read.
        int Int(string name) =>
            int.TryParse(ChildText(root, name), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int value) ? value : 0;
        float Float(string name)
        {
            string? value = ChildText(root, name);
            if (value == null) return 0f;
            // Either a raw IEEE bit pattern, separated from the base-10 value
            // by a space, or a floating point value.
            int space = value.LastIndexOf(' ');
            // ChildText has trimmed the value, so a space here is internal. For "0.5 3F000000" the
            // hex part parses and its bits give 0.5f. If the part after the space is not hex, the
            // whole string, space included, goes to float.TryParse, which rejects it and yields 0.
            if (space > 0 && uint.TryParse(value[(space + 1)..],
                NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint raw))
                return BitConverter.Int32BitsToSingle((int)raw);
            return float.TryParse(value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out float parsed) ? parsed : 0f;
        }

        hero.Money = Int("Money");
        hero.Female = Int("Gender") == 1;
        hero.Morality = Float("Morality");
        hero.Purity = Float("Purity");
        hero.Renown = Int("Renown");
        // Element names are HeroAbility0 to HeroAbility14, matching the fixed 15-slot array.
        for (int i = 0; i < 15; i++) hero.AbilityLevels[i] = Int("HeroAbility" + i);
        for (int attribute = 0; attribute < 4; attribute++)
        {
            hero.Experience[attribute] = Float("Experience" + attribute);
            hero.TotalExperience[attribute] = Float("TotalExperience" + attribute);
        }
    }

    // -- mainsave.bin -------------------------------------------------

    /// <summary>Fable II's FNV-1 string hash: basis 2166136261, multiply by
    /// the FNV prime, then XOR each byte, over the ASCII characters of the
    /// name.</summary>
    static uint Fnv1(string text)
    {
        // Standard FNV-1: multiply first, then XOR the byte, since * binds tighter than ^.
        // unchecked lets the 32-bit product wrap. Non-ASCII characters are encoded as ASCII
        // replacement bytes.
        uint hash = 2166136261u;
        foreach (byte b in Encoding.ASCII.GetBytes(text))
            hash = unchecked(hash * 16777619u ^ b);
        return hash;
    }

    static bool ReadMainSave(string path, Hero hero)
    {
        if (!File.Exists(path)) return false;
        byte[] raw = File.ReadAllBytes(path);
        // The raw file is inflated before parsing, and inflated.Length is kept for the diagnostic
        // message below.
        byte[] inflated = SaveStream.Inflate(raw);
        var save = SaveStream.Parse(inflated);

        // Entities can only sit inside EntityManager, the second document:
        // when that is not found, the report says what the tree turned out
        // to be, which is the difference between fixing the reader and
        // guessing at it.
        var first = save.Documents.Count > 0 ? save.Documents[0] : new SaveNode("?");
        // Placeholder nodes named "?" let the diagnostic describe a save with fewer than two
        // documents without a separate branch.
        var second = save.Documents.Count > 1 ? save.Documents[1] : new SaveNode("?");
        SaveNode? entities = second.Name == "EntityManager"
            ? second.Child("Entities") : null;
        if (entities == null)
        {
            LastError = $"after {inflated.Length} inflated byte(s): documents " +
                $"'{first.Name}' then '{second.Name}' ({second.Children.Count} " +
                $"child(ren): {string.Join(",", second.Children.ConvertAll(c => c.Name))})";
            return false;
        }

        SaveNode? heroEntity = null;
        foreach (var entity in entities.All("Entity"))
        {
            // An Entity with no UniqueID is no error; it is skipped.
            var id = entity.Child("UniqueID");
            // The hero is the first Entity whose UIDGameID is the uint 1 and UIDEditorID the uint
            // 0. Values stored as another type do not match.
            if (id != null && id.Child("UIDGameID")?.Text is uint game
                && game == 1 && id.Child("UIDEditorID")?.Text is uint editor
                && editor == 0)
            { heroEntity = entity; break; }
        }
        // The dog is its own entity.
        ReadDog(entities, hero);
        // ReadDog has already run, so dog fields are filled even when the hero turns out to be
        // missing and Read returns null.
        var entityComponents = heroEntity?.Child("EntityComponents");
        if (entityComponents == null)
        {
            int total = 0;
            foreach (var _ in entities.All("Entity")) total++;
            // Counts every Entity, so the message distinguishes an empty manager from one where no
            // entity matched or the match lacked EntityComponents.
            LastError = $"{total} entities, none with UniqueID {{1,0}} " +
                "carrying EntityComponents";
            return false;
        }

        // Components are matched by their Hash attribute rather than by name. If two EC elements
        // share a hash, the later one wins.
        var components = new Dictionary<uint, SaveNode>();
        foreach (var ec in entityComponents.All("EC"))
            if (ec.TryGetAttribute("Hash", out var hash) && hash is uint h)
                components[h] = ec;

        // Inventory must be read first because the appearance, dye and worn lookups below index
        // into it.
        if (components.TryGetValue(Fnv1("InventoryComponent"),
            out var inventoryComponent))
            foreach (var item in inventoryComponent.All("InventoryItem"))
            {
                // Entries with record 0 are dropped before their instance data is read, so
                // InventoryInstances keys stay aligned with Inventory positions.
                uint record = item.Child("RecordID")?.Text is uint r ? r : 0;
                int count = item.Child("Count")?.Text is int c ? c : 1;
                if (record == 0) continue;
                if (ReadInventoryInstance(item) is { } instance)
                {
                    hero.HasInventoryInstanceData = true;
                    // The key is the position this entry is about to take, since the Add below
                    // follows.
                    hero.InventoryInstances.Add(hero.Inventory.Count, instance);
                }
                // A missing Count defaults to 1, and zero or negative counts are raised to 1, so
                // every kept entry covers at least one unit.
                hero.Inventory.Add((record, Math.Max(1, count)));
            }
        // Wearing an item is an AppearanceModifier carrying that item's
        // inventory index — stacked counts shift the indices, so the index
        // names a unit, not a list position.
        if (components.TryGetValue(Fnv1("AppearanceModifierManagerComponent"),
            out var appearanceComponent))
            foreach (var modifier in appearanceComponent.All("Modifier"))
            {
                if (modifier.Child("InventoryIndex")?.Text is int unit
                    && ItemAtUnit(hero.Inventory, unit) is { } worn)
                {
                    hero.Worn.Add(worn);
                    var entry = EntryAtUnit(hero.Inventory, unit);
                    // Dye data is used only when the entry has exactly two dye slots. The tuple is
                    // added only if at least one slot is dyed.
                    if (entry is { } value
                        && hero.InventoryInstances.TryGetValue(
                            value, out var slots) && slots.Dyes is [var left, var right])
                    {
                        if (Dyed(left) || Dyed(right))
                            hero.WornDyes.Add((
                                worn,
                                Dyed(left) ? left : null,
                                Dyed(right) ? right : null));
                    }
                }
            }

        if (components.TryGetValue(Fnv1("MorphComponent"), out var morph))
            foreach (var scar in morph.All("Scar"))
            {
                // BodyArea and TextureMorphRecordID may be stored as uint or int. A missing value
                // reads as 0, and a scar with either value 0 is skipped.
                uint area = scar.Child("BodyArea")?.Text is uint a ? a
                    : scar.Child("BodyArea")?.Text is int ai ? (uint)ai : 0,
                     geometry = scar.Child("TextureMorphRecordID")?.Text is uint g ? g
                    : scar.Child("TextureMorphRecordID")?.Text is int gi ? (uint)gi : 0;
                // Permanent is true only for a stored boolean true; a missing element gives false.
                bool permanent = scar.Child("Permanent")?.Text is true;
                if (area != 0 && geometry != 0)
                    hero.Scars.Add((area, geometry, permanent));
            }

        if (components.TryGetValue(Fnv1("WeaponSetManagerComponent"), out var weapons))
        {
            // Missing or non-uint weapon IDs read as 0.
            hero.Melee = weapons.Child("LastMeleeWeaponID")?.Text is uint m ? m : 0;
            hero.Ranged = weapons.Child("LastRangedWeaponID")?.Text is uint r ? r : 0;
        }

        if (components.TryGetValue(Fnv1("StatsComponent"), out var stats))
        {
            hero.ChapterProgress = stats.Child("ChapterProgress")?.Text is float ch ? ch : 0f;
            // Morality, Purity and Renown keep their herosave.bin values when absent here.
            // ChapterProgress and the percentage fields reset to 0 instead.
            hero.Morality = stats.Child("Morality")?.Text is float m ? m : hero.Morality;
            hero.Purity = stats.Child("Purity")?.Text is float p ? p : hero.Purity;
            hero.Renown = stats.Child("Renown")?.Text is int r ? r : hero.Renown;
            hero.Tan = stats.Child("TanPercentage")?.Text is float t ? t : 0f;
            hero.Fat = stats.Child("FatPercentage")?.Text is float f ? f : 0f;
            hero.Height = stats.Child("HeightPercentage")?.Text is float h ? h : 0f;
            hero.Strength = stats.Child("StrengthPercentage")?.Text is float s ? s : 0f;
            hero.Skill = stats.Child("SkillPercentage")?.Text is float k ? k : 0f;
            hero.Will = stats.Child("WillPercentage")?.Text is float w ? w : 0f;
            // Each HeroAbility carries its own Index. An index outside 0 to 14 is ignored, so the
            // fixed array never overflows.
            foreach (var ability in stats.All("HeroAbility"))
                if (ability.Child("Index")?.Text is int i
                    && ability.Child("Level")?.Text is int level
                    && i >= 0 && i < hero.AbilityLevels.Length)
                    hero.AbilityLevels[i] = level;
            // Title reads as 0 when absent or not a uint.
            hero.Title = stats.Child("TitleRecordID")?.Text is uint ti ? ti : 0;
            foreach (var name in stats.All("UnlockedTitleRecordName"))
                if (name.Child("Name")?.Text is string nm) hero.UnlockedTitles.Add(nm);
            foreach (var name in stats.All("FreeToBuyTitleRecordName"))
                if (name.Child("Name")?.Text is string nm) hero.FreeTitles.Add(nm);
        }

        if (components.TryGetValue(Fnv1("ExperienceComponent"), out var experience))
        {
            // The array order fixes the Experience indices. Names are built as, for example,
            // StrengthExp and TotalStrengthExpEarned. An absent value leaves the herosave.bin
            // figure in place.
            string[] attributes = ["General", "Strength", "Skill", "Will"];
            for (int i = 0; i < attributes.Length; i++)
            {
                if (experience.Child(attributes[i] + "Exp")?.Text is float e)
                    hero.Experience[i] = e;
                if (experience.Child("Total" + attributes[i] + "ExpEarned")?.Text
                    is float t)
                    hero.TotalExperience[i] = t;
            }
        }

        if (components.TryGetValue(Fnv1("ExpressionPerformerComponent"), out var expressions))
            foreach (var info in expressions.All("ExpressionInfo"))
            {
                var entry = info.Child("Expression");
                if (entry == null) continue;
                // Only an expression explicitly marked as not locked counts.
                bool unlocked = entry.Child("Locked")?.Text is false;
                if (!unlocked) continue;
                if (entry.Child("RecordId")?.Text is uint id && id != 0)
                    hero.UnlockedExpressions.Add(id);
            }

        // Reads up to ten fixed slots named AssignedSpells0_0 to AssignedSpells1_4, recording the
        // set, slot and stored int for each one present.
        if (components.TryGetValue(Fnv1("SpellManagerComponent"), out var spells))
            for (int set = 0; set < 2; set++)
                for (int slot = 0; slot < 5; slot++)
                    if (spells.Child($"AssignedSpells{set}_{slot}")?.Text is int id)
                        hero.AssignedSpells.Add((set, slot, id));

        // Face reads as 0 when the component lacks a uint CharacterUID.
        if (components.TryGetValue(Fnv1("GraphicAppearanceMorphComponent"), out var face))
            hero.Face = face.Child("CharacterUID")?.Text is uint fc ? fc : 0;

        if (components.TryGetValue(Fnv1("QuestTrackerComponent"), out var quests))
            foreach (var quest in quests.All("Quest"))
            {
                var info = quest.Child("QuestInfo");
                // A quest counts only when Completed is the boolean true and QuestName is a
                // string.
                if (info?.Child("Completed")?.Text is bool done && done
                    && info.Child("QuestName")?.Text is string name)
                    hero.CompletedQuests.Add(name);
            }

        return true;
    }

    /// <summary>The dog: the first entity, other than PeldelixPartnerDog, with a
    /// component carrying a sniffing level.</summary>
    static void ReadDog(SaveNode entities, Hero hero)
    {
        foreach (var entity in entities.All("Entity"))
        {
            // An entity with this exact name is passed over even if it has a sniffing-level
            // component.
            if (entity.Child("Name")?.Text is string named
                && named == "PeldelixPartnerDog") continue;
            if (entity.Child("EntityComponents") is not { } ec) continue;
            SaveNode? dogComponent = null;
            // The dog component is the first EC that has a SniffingLevel child; entities without
            // one are skipped.
            foreach (var component in ec.All("EC"))
                if (component.Child("SniffingLevel") != null)
                { dogComponent = component; break; }
            if (dogComponent == null) continue;
            hero.DogRecord = entity.Child("RecordID")?.Text is uint r ? r : 0;
            hero.DogSniffing = dogComponent.Child("SniffingLevel")?.Text
                is int sniff ? sniff : 0;
            hero.DogCombat = dogComponent.Child("CombatLevel")?.Text
                is int combat ? combat : 0;
            foreach (var trick in dogComponent.All("TrickRecordID"))
                if (trick.Text is uint id && id != 0) hero.DogTricks.Add(id);
            // The name, items and worn modifiers may sit on any of the dog's
            // components.
            var dogItems = new List<(uint Item, int Count)>();
            foreach (var component in ec.All("EC"))
            {
                // If several components carry PlayerDefinedName, the last one read wins.
                if (component.Child("PlayerDefinedName")?.Text is string dogName)
                    hero.DogName = dogName;
                foreach (var item in component.All("InventoryItem"))
                    if (item.Child("RecordID")?.Text is uint itemRecord && itemRecord != 0)
                        dogItems.Add((itemRecord, 1));
            }
            foreach (var component in ec.All("EC"))
                foreach (var modifier in component.All("Modifier"))
                    if (modifier.Child("InventoryIndex")?.Text is int unit
                        && ItemAtUnit(dogItems, unit) is { } dogWorn)
                        hero.DogWorn.Add(dogWorn);
            // Only the first matching entity is read. If none matches, the dog fields keep their
            // defaults.
            return;
        }
    }

    static InventoryInstance? ReadInventoryInstance(SaveNode item)
    {
        // A missing NumInstanceData means 0 declared entries, which matches an item with no
        // InstanceData and so returns null.
        uint declared = Unsigned(item.Child("NumInstanceData"), 0);
        var instance = new InventoryInstance();
        int read = 0;
        foreach (var data in item.All("InstanceData"))
        {
            read++;
            var type = Unsigned(data.Child("InstanceType"));
            switch (type)
            {
                // Only the first type-1 block fills Augmentations. A repeated type 1 falls through
                // to default and marks the instance Unsupported; type 2 behaves the same way.
                case 1 when instance.Augmentations == null:
                    instance.Augmentations = new();
                    foreach (var augmentation in data.All("Augmentation"))
                        instance.Augmentations.Add(new(
                            Unsigned(augmentation.Child("Primary")),
                            Unsigned(augmentation.Child("Secondary"))));
                    break;
                case 2 when instance.Dyes == null:
                    instance.Dyes = new Dye[2];
                    for (int i = 0; i < 2; i++)
                    {
                        // Reads Colour1 and Brightness1, then Colour2 and Brightness2. A missing
                        // colour, or a brightness that is not a finite float, throws.
                        var colour = data.Child($"Colour{i + 1}")
                            ?? throw new InvalidDataException("Missing item dye colour.");
                        if (data.Child($"Brightness{i + 1}")?.Text
                            is not float brightness
                            || !float.IsFinite(brightness))
                            throw new InvalidDataException("Invalid item dye brightness.");
                        // checked makes a channel above 255 throw OverflowException, which Read
                        // catches and reports.
                        instance.Dyes[i] = new(checked((byte)Unsigned(colour.Child("Red"))),
                            checked((byte)Unsigned(colour.Child("Green"))),
                            checked((byte)Unsigned(colour.Child("Blue"))),
                            brightness);
                    }
                    break;
                default:
                    instance.Unsupported = true;
                    break;
            }
        }
        // The number of InstanceData elements must equal NumInstanceData. For example, one
        // declared with two present throws, even if both were understood.
        if (read != declared)
            throw new InvalidDataException(
                "The saved item instance count does not match its data.");
        return read == 0 ? null : instance;
    }
}
