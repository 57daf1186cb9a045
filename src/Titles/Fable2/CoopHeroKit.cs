/*
 * Keeps two snapshots of a hero, a local one and a remote one, for a co-op session, stored as
 * immutable Kit values in static properties. Sample fills Local from the live hero through the
 * host bridges, while SampleChosenSave and SampleLocalPlayerTwo build kits from a save on disk
 * through KitFromSave. HandlePick and SetLocalWeapon override the local weapons, and Sample keeps
 * reporting that override until the live hero shows the same weapon. UserDataRoot must be set
 * before either save read can run, and RecordName should be set before kits are built, or weapon
 * and trick names come out empty. ResetSession clears the shared static state between sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Host;
using Peldelix.Mods;

namespace Peldelix.Titles.Fable2;

public static class CoopHeroKit
{
    /// <summary>
    /// Ability levels are always stored in an array of this fixed length, whatever length the
    /// source has.
    /// </summary>
    private const int AbilityCount = 15;
    public const int PickKind = 1005;
    /// <summary>
    /// Weapon record set by SetLocalWeapon that Sample reports in place of the live value until the
    /// two agree; 0 means no override.
    /// </summary>
    private static uint _pendingMelee;
    private static uint _pendingRanged;
    /// <summary>
    /// Name of the last save SampleChosenSave tried to read. It is stored before the read, so a
    /// save that fails is not retried until the name changes or ResetSession clears this.
    /// </summary>
    private static string _sampledSave = string.Empty;

    /// <summary>
    /// Same guard for SampleLocalPlayerTwo, also stored before the read.
    /// </summary>
    private static string _sampledLocalTwo = string.Empty;

    /// <summary>
    /// A default Kit has Known false and null arrays, and callers treat that as "no kit". A with
    /// expression shares array references, so an array held by one kit must not be changed in
    /// place.
    /// </summary>
    public readonly record struct Kit(
        bool Known, bool Female, float Morality, float Purity, int Renown,
        float Strength, float Skill, float Will, int[] AbilityLevels, uint[] Worn,
        (uint Record, int Count)[] Inventory, string Name, int Money,
        float[] Experience, float[] TotalExperience,
        uint Face, float Fat, float Height, float Tan,
        uint MeleeId = 0, uint RangedId = 0,
        uint DogDefinition = 0, int DogSearching = 0, int DogCombat = 0,
        string[] DogTricks = null, uint[] DogWorn = null, string DogName = null, Fable2Bridge.WornDye[] WornDyes = null, Fable2Bridge.Scar[] Scars = null)
    {
        public bool Known { get; init; } = Known;
        public bool Female { get; init; } = Female;
        public float Morality { get; init; } = Morality;
        public float Purity { get; init; } = Purity;
        public int Renown { get; init; } = Renown;
        public float Strength { get; init; } = Strength;
        public float Skill { get; init; } = Skill;
        public float Will { get; init; } = Will;
        public int[] AbilityLevels { get; init; } = AbilityLevels;
        public uint[] Worn { get; init; } = Worn;

        public (uint Record, int Count)[] Inventory { get; init; } = Inventory;
        public string Name { get; init; } = Name;
        public int Money { get; init; } = Money;
        public float[] Experience { get; init; } = Experience;
        public float[] TotalExperience { get; init; } = TotalExperience;
        public uint Face { get; init; } = Face;
        public float Fat { get; init; } = Fat;
        public float Height { get; init; } = Height;
        public float Tan { get; init; } = Tan;
        public uint MeleeId { get; init; } = MeleeId;
        public uint RangedId { get; init; } = RangedId;
        public uint DogDefinition { get; init; } = DogDefinition;
        public int DogSearching { get; init; } = DogSearching;
        public int DogCombat { get; init; } = DogCombat;
        public string[] DogTricks { get; init; } = DogTricks;
        public uint[] DogWorn { get; init; } = DogWorn;
        public string DogName { get; init; } = DogName;
        public Fable2Bridge.WornDye[] WornDyes { get; init; } = WornDyes;
        public Fable2Bridge.Scar[] Scars { get; init; } = Scars;
        /// <summary>
        /// The creature name depends only on Female.
        /// </summary>
        public string Creature => Female ? "CreatureHeroFemale" : "CreatureHero";
    }

    /// <summary>
    /// A default kit fails because Known is false. A known kit also fails when Strength is
    /// negative.
    /// </summary>
    public static bool HasLooks(in Kit kit) => kit.Known && kit.Strength >= 0f;

    /// <summary>
    /// Turns a record id into a name. While this is null, weapon names in logs are empty and every
    /// dog trick is dropped.
    /// </summary>
    public static Func<uint, string> RecordName { get; set; }

    /// <summary>
    /// Tries the display name first, then the peer name, then an ellipsis followed by the last
    /// eight characters of the peer id. For example, the id "abcdef0123456789" gives "…23456789",
    /// and an id shorter than eight characters is used whole. The result is empty when there is no
    /// local peer.
    /// </summary>
    public static string LocalName
    {
        get
        {
            if (NetBridge.Self() is not { } self)
            {
                return string.Empty;
            }

            if (self.DisplayName.Length > 0)
            {
                return self.DisplayName;
            }

            return NetBridge.PeerName(self.PeerId) is { Length: > 0 } name
                ? name
                : "…" + self.PeerId[^Math.Min(8, self.PeerId.Length)..];
        }
    }

    /// <summary>
    /// Set by Sample, SampleChosenSave and SetLocalWeapon. ResetSession clears it only when it came
    /// from a save.
    /// </summary>
    public static Kit Local { get; private set; }

    public static Kit Remote { get; internal set; }

    /// <summary>
    /// Returns without touching Local when there is no hero entity or the vitals are unknown, so
    /// the last kit stays. With appearanceOnly and a known previous kit, stats, money, experience,
    /// body shape and dog come from the previous kit. Worn items, inventory, face, weapons, dyes
    /// and scars are read fresh unless the fresh value is empty or zero. Name is always set empty
    /// here.
    /// </summary>
    public static void Sample(bool appearanceOnly = false)
    {
        uint entity = HostBridge.HeroEntityAddress();
        if (entity == 0)
        {
            return;
        }

        // Captured before any read, so the keepLooks fallbacks below compare against the kit as it
        // was before this call.
        Kit previous = Local;
        HostBridge.HeroVitals vitals = HostBridge.GetHeroVitals();
        if (!vitals.Known)
        {
            return;
        }

        List<HostBridge.GuestWornItem> wornItems = HostBridge.GetEntityWornItems(entity);
        // Uses the entity's own flag when it returns a value, otherwise the first worn item's
        // flag, and false when nothing is worn.
        bool female = Fable2Bridge.GetEntityFemale(entity) ?? (wornItems.Count > 0 && wornItems[0].Female);
        // Only items with a dye in slot 0 or 1 are kept, as the save's worn dyes leave undyed items out.
        Fable2Bridge.WornDye[] wornDyes = [.. Fable2Bridge.GetEntityWornDyes(entity).FindAll(static dye => dye.Primary is not null || dye.Secondary is not null)];
        Fable2Bridge.Scar[] scars = [.. Fable2Bridge.GetEntityScars(entity)];
        uint[] worn = new uint[wornItems.Count];
        for (int i = 0; i < wornItems.Count; i++)
        {
            worn[i] = wornItems[i].Hash;
        }

        int[] levels = new int[AbilityCount];
        // Copies at most AbilityCount entries. A source of 10 leaves indices 10 to 14 at 0, and a
        // source of 20 drops its last 5.
        if (vitals.AbilityLevels is { } source)
        {
            for (int i = 0; i < Math.Min(AbilityCount, source.Length); i++)
            {
                levels[i] = source[i];
            }
        }

        uint melee = 0, ranged = 0;
        // An override is reported until the live weapon matches it, and then it is cleared. For
        // example, with pending 0x10 and live 0x20 the kit gets 0x10, and a later sample that
        // reads 0x10 clears the pending value. When the weapon read returns nothing, both stay 0
        // and the overrides are left untouched.
        if (Fable2Bridge.HeroWeapons() is var (sampledMelee, sampledRanged))
        {
            melee = sampledMelee;
            ranged = sampledRanged;
            if (_pendingMelee != 0)
            {
                if (melee == _pendingMelee)
                {
                    _pendingMelee = 0;
                }
                else
                {
                    melee = _pendingMelee;
                }
            }

            if (_pendingRanged != 0)
            {
                if (ranged == _pendingRanged)
                {
                    _pendingRanged = 0;
                }
                else
                {
                    ranged = _pendingRanged;
                }
            }
        }

        Dictionary<uint, int> stacks = [];
        foreach (Fable2Bridge.InventoryRecord item in Fable2Bridge.GetHeroInventory())
        {
            // Entries with the same record merge into one stack, and each entry counts as at least
            // 1. Two entries with counts 0 and 3 give 4.
            stacks[item.RecordId] = stacks.GetValueOrDefault(item.RecordId) + Math.Max(1, item.Count);
        }

        (uint Record, int Count)[] inventory = new (uint, int)[stacks.Count];
        int inventoryIndex = 0;
        foreach (KeyValuePair<uint, int> item in stacks)
        {
            inventory[inventoryIndex++] = (item.Key, item.Value);
        }

        // The four experience pools.
        float[] experience = new float[4];
        float[] total = new float[4];
        for (int pool = 0; pool < 4; pool++)
        {
            // A null or short array gives 0 for the missing pools, because a null length compared
            // with pool is false.
            experience[pool] = vitals.ExperienceAvailable?.Length > pool ? vitals.ExperienceAvailable[pool] : 0f;
            total[pool] = vitals.ExperienceEarned?.Length > pool ? vitals.ExperienceEarned[pool] : 0f;
        }

        // The hero's face and the shape of its body.
        (uint Face, float Fat, float Height, float Tan) looks = Fable2Bridge.HeroLooks() ?? (0u, 0f, 0f, 0f);

        // The first sample never keeps anything, because the previous kit is not yet known.
        bool keepLooks = appearanceOnly && previous.Known;

        // The hero's dog: its kind, worn gear, name, manners and tricks.
        HostBridge.HeroDerived derivedStats = Fable2Bridge.GetHeroDerived();
        uint dogDefinition = 0;
        int dogSearching = 0, dogCombat = 0;
        string[] dogTricks = null;
        uint[] dogWorn = null;
        string? dogName = null;
        // The dog is read only when both flags are set. Otherwise the dog fields stay 0 or null.
        if (derivedStats.Known && derivedStats.DogKnown)
        {
            dogDefinition = derivedStats.DogDefinition;
            List<HostBridge.GuestWornItem> dogGear = HostBridge.GetEntityWornItems(derivedStats.DogEntity);
            dogWorn = new uint[dogGear.Count];
            for (int i = 0; i < dogGear.Count; i++)
            {
                dogWorn[i] = dogGear[i].Hash;
            }

            dogName = derivedStats.DogName;
            dogSearching = derivedStats.DogSearching;
            dogCombat = derivedStats.DogCombat;
            List<string> names = [];
            // Ids that resolve to nothing are dropped, so the tricks array can be shorter than the
            // id list.
            foreach (uint id in derivedStats.DogTrickIds ?? [])
            {
                if (RecordName?.Invoke(id) is { Length: > 0 } resolved)
                {
                    names.Add(resolved);
                }
            }

            dogTricks = [.. names];
        }

        // An empty sample keeps the previous worn items and inventory.
        if (keepLooks)
        {
            // An empty fresh list does not replace a non-empty previous one.
            if (worn.Length == 0 && previous.Worn is { Length: > 0 })
            {
                worn = previous.Worn;
            }

            if (inventory.Length == 0 && previous.Inventory is { Length: > 0 })
            {
                inventory = previous.Inventory;
            }
        }

        // With nothing worn the previous dyes are kept.
        Local = new Kit(
            Known: true,
            Female: keepLooks ? previous.Female : female,
            Morality: keepLooks ? previous.Morality : vitals.MoralityBase,
            Purity: keepLooks ? previous.Purity : vitals.PurityBase,
            Renown: keepLooks ? previous.Renown : vitals.RenownBase,
            Strength: keepLooks ? previous.Strength : vitals.Strength,
            Skill: keepLooks ? previous.Skill : vitals.Skill,
            Will: keepLooks ? previous.Will : vitals.Will,
            AbilityLevels: keepLooks ? previous.AbilityLevels : levels,
            Worn: worn,
            Inventory: inventory,
            Name: string.Empty,
            Money: keepLooks ? previous.Money : vitals.Gold,
            Experience: keepLooks ? previous.Experience : experience,
            TotalExperience: keepLooks ? previous.TotalExperience : total,
            Face: keepLooks && looks.Face == 0 ? previous.Face : looks.Face,
            Fat: keepLooks ? previous.Fat : looks.Fat,
            Height: keepLooks ? previous.Height : looks.Height,
            Tan: keepLooks ? previous.Tan : looks.Tan,
            MeleeId: keepLooks && melee == 0 ? previous.MeleeId : melee,
            RangedId: keepLooks && ranged == 0 ? previous.RangedId : ranged,
            DogDefinition: keepLooks ? previous.DogDefinition : dogDefinition,
            DogSearching: keepLooks ? previous.DogSearching : dogSearching,
            DogCombat: keepLooks ? previous.DogCombat : dogCombat,
            DogTricks: keepLooks ? previous.DogTricks : dogTricks,
            DogWorn: keepLooks ? previous.DogWorn : dogWorn,
            DogName: keepLooks ? previous.DogName : dogName,
            WornDyes: keepLooks && wornItems.Count == 0 ? previous.WornDyes : wornDyes,
            Scars: keepLooks && scars.Length == 0 && previous.Scars is { Length: > 0 } ? previous.Scars : scars);
    }

    /// <summary>
    /// True while Local came from a save. ResetSession uses it to decide whether Local is cleared.
    /// </summary>
    public static bool ChosenSaveRead { get; private set; }

    /// <summary>
    /// Both save reads return early while this is null without recording the save name, so they can
    /// run once it is set.
    /// </summary>
    public static string UserDataRoot { get; set; }

    /// <summary>
    /// Reads each chosen save name at most once. The pending weapon overrides are cleared before
    /// the read, so the save's own weapons apply. On failure Local stays unchanged and
    /// ChosenSaveRead becomes false.
    /// </summary>
    public static void SampleChosenSave()
    {
        string name = Fable2Bridge.CoopHeroSaveName();
        if (name is null || name == _sampledSave || UserDataRoot is null)
        {
            return;
        }

        _sampledSave = name;
        _pendingMelee = 0;
        _pendingRanged = 0;
        if (KitFromSave(name, string.Empty) is not { } kit)
        {
            ChosenSaveRead = false;
            return;
        }

        ChosenSaveRead = true;
        Local = kit;
    }

    /// <summary>
    /// Returns true only when a new Remote kit was built from the save. That kit is named "Player
    /// 2".
    /// </summary>
    public static bool SampleLocalPlayerTwo()
    {
        string name = Fable2Bridge.CoopHeroSaveName();
        if (name is null || name == _sampledLocalTwo || UserDataRoot is null)
        {
            return false;
        }

        _sampledLocalTwo = name;
        if (KitFromSave(name, "Player 2") is not { } kit)
        {
            return false;
        }

        Remote = kit;
        return true;
    }

    /// <summary>
    /// Returns null when no save directory is found or the save cannot be read, and logs which case
    /// happened. The save is filtered before its lists are copied into new arrays for the kit.
    /// </summary>
    private static Kit? KitFromSave(string name, string heroName)
    {
        string directory = Engine_SaveHero.FindSaveDirectory(UserDataRoot, name);
        Engine_SaveHero.Hero save = directory is null ? null : Engine_SaveHero.Read(directory);
        if (save is null)
        {
            GD.Print(
                $"[coop-kit] chosen save '{name}' could not be read " +
                $"({(directory is null ? "no directory under " + UserDataRoot : directory)})");
            return null;
        }

        int left = Fable2KitFilter.FilterKit(directory, save);
        if (left != 0)
        {
            // Picks "entry" for a count of 1 and "entries" for any other count.
            GD.Print($"[coop-kit] chosen save '{name}': {left} entr{(left == 1 ? "y" : "ies")} of missing mods left out of the kit");
        }

        // Dog trick ids become names, and ids with no name are dropped. Each dye slot and scar is
        // converted into the bridge's own types.
        Kit kit = new(
            Known: true,
            Female: save.Female,
            Morality: save.Morality,
            Purity: save.Purity,
            Renown: save.Renown,
            Strength: save.Strength,
            Skill: save.Skill,
            Will: save.Will,
            AbilityLevels: save.AbilityLevels,
            Worn: [.. save.Worn],
            Inventory: [.. save.Inventory],
            Name: heroName,
            Money: save.Money,
            Experience: save.Experience,
            TotalExperience: save.TotalExperience,
            Face: save.Face,
            Fat: save.Fat,
            Height: save.Height,
            Tan: save.Tan,
            MeleeId: save.Melee,
            RangedId: save.Ranged,
            DogDefinition: save.DogRecord,
            DogSearching: save.DogSniffing,
            DogCombat: save.DogCombat,
            DogTricks: [.. save.DogTricks.ConvertAll(id => RecordName?.Invoke(id) ?? string.Empty).FindAll(trick => trick.Length != 0)],
            DogWorn: [.. save.DogWorn],
            DogName: save.DogName,
            WornDyes: [.. save.WornDyes.ConvertAll(dye => new Fable2Bridge.WornDye(dye.Item, SlotOf(dye.Primary), SlotOf(dye.Secondary)))],
            Scars: [.. save.Scars.ConvertAll(scar => new Fable2Bridge.Scar(scar.Item, scar.Scar, scar.Permanent))]);
        GD.Print(
            $"[coop-kit] chosen save '{name}' read: {save.Worn.Count} worn, {save.Inventory.Count} inventory record(s), melee '{Name(save.Melee)}' (0x{save.Melee:X8}), " +
            $"ranged '{Name(save.Ranged)}' (0x{save.Ranged:X8}), " +
            $"money {save.Money}, renown {save.Renown}, face 0x{save.Face:X8}");
        return kit;
    }

    /// <summary>
    /// A missing dye in a slot stays null, matching the live sample, where a null slot means that
    /// slot has no dye.
    /// </summary>
    private static Fable2Bridge.SlotDye? SlotOf(Engine_SaveHero.Dye dye) =>
        dye is null ? null : new Fable2Bridge.SlotDye(dye.Red, dye.Green, dye.Blue, dye.Brightness);

    /// <summary>
    /// Record 0 gives an empty name without calling the resolver.
    /// </summary>
    private static string Name(uint record) => record == 0 ? string.Empty : RecordName?.Invoke(record) ?? string.Empty;

    /// <summary>
    /// Accepts only op "weapon" with a non-zero record. The record may be hex with a 0x prefix or a
    /// plain decimal number, so "0x1A" and "26" both give 26. Text that fails to parse becomes 0
    /// and is rejected.
    /// </summary>
    public static bool HandlePick(string fields)
    {
        string op = string.Empty;
        uint record = 0;
        foreach (KeyValuePair<string, object> pair in PeldelixHost.ParseFieldsPlain(fields))
        {
            if (pair.Key == "op")
            {
                op = pair.Value as string ?? string.Empty;
            }
            else if (pair.Key == "record")
            {
                // Non-string values are turned into text with the invariant culture before
                // parsing.
                string text = pair.Value as string ?? System.Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                record = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? uint.TryParse(text.AsSpan(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint hex) ? hex : 0
                    : uint.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out uint plain) ? plain : 0;
            }
        }

        if (op != "weapon" || record == 0)
        {
            return false;
        }

        // The weapon class is looked up from the record, and SetLocalWeapon rejects any class
        // other than 1 or 2.
        return SetLocalWeapon(record, Engine_UiInventorySource.WeaponClassOf(record));
    }

    /// <summary>
    /// Class 1 sets the melee weapon and class 2 sets the ranged one. It fails when Local is
    /// unknown or the record is 0. The pending value keeps the choice in later samples until the
    /// live hero shows it.
    /// </summary>
    public static bool SetLocalWeapon(uint record, int weaponClass)
    {
        Kit kit = Local;
        if (!kit.Known || record == 0 || weaponClass is not 1 and not 2)
        {
            return false;
        }

        if (weaponClass == 1)
        {
            _pendingMelee = record;
            kit = Local;
            kit = kit with { MeleeId = record };
            Local = kit;
        }
        else
        {
            _pendingRanged = record;
            kit = Local;
            kit = kit with { RangedId = record };
            Local = kit;
        }

        GD.Print(
            $"[coop-kit] local hero's {(weaponClass == 1 ? "melee" : "ranged")} weapon is " +
            $"now 0x{record:X8} '{Name(record)}' — the host equips it from the record");
        return true;
    }

    /// <summary>
    /// The default kit has Known false, which marks the remote hero as absent.
    /// </summary>
    public static void ForgetRemote() => Remote = default;

    /// <summary>
    /// Clears both sampled save names, so the same saves are read again in the next session. Local
    /// is cleared only when it came from a save; a kit from a live sample is kept.
    /// </summary>
    public static void ResetSession()
    {
        ForgetRemote();
        if (ChosenSaveRead)
        {
            Local = default;
        }

        _sampledSave = string.Empty;
        _sampledLocalTwo = string.Empty;
        ChosenSaveRead = false;
        _pendingMelee = 0;
        _pendingRanged = 0;
    }
}
