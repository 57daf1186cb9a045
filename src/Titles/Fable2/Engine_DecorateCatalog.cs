/*
 * Builds a catalog of placeable furniture and decorations from a set of game database blobs, and
 * writes the new records it needs into a patch database. It exposes the result as Lua tables and
 * as a replacement globals.gdb.tu virtual file. Attach collects the blobs and the .mdl/.hkx paths
 * from the mounted archive and hashes them into a cache key. It then either restores patch bytes,
 * Lua text and items from catalog.bin, or runs Build and writes that cache. Build makes three
 * ordered passes over every record: upgradeable furniture, static-mesh decorations, then furniture
 * unlock items, which deep-copy a furniture record found by the first pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Gdb;

namespace Peldelix.Titles.Fable2;

public sealed class Engine_DecorateCatalog
{
    public const string Setting = "decorate_mode_enabled";
    /// <summary>
    /// Set by Attach to the cached or freshly built catalog, before the runtime is attached; null
    /// until then.
    /// </summary>
    public static Engine_DecorateCatalog? Current { get; private set; }
    /// <summary>
    /// Keyed by the unlock record's hash (the card); filled only by Build's unlock pass or restored
    /// from the cache.
    /// </summary>
    public readonly Dictionary<uint, Item> Items = new();
    public readonly Dictionary<uint, string> Models = new();
    public readonly HashSet<uint> Furniture = new();
    /// <summary>
    /// Build gives every id it adds to Furniture an entry here, and LuaCatalog relies on that.
    /// Values index Types: 1 to 12 come from the furniture Type field and 13 marks a decoration.
    /// </summary>
    public readonly Dictionary<uint, int> FurnitureTypes = new();
    /// <summary>
    /// Maps a source definition to its generated movable entity names: five for upgradeable
    /// furniture, one for a non-persistent decoration.
    /// </summary>
    public readonly Dictionary<uint, string[]> Movable = new();
    public static readonly string[] Types =
    [
        "Object", "Single bed", "Double bed", "Wardrobe", "Armchair", "Cupboard", "Drawers",
        "Dresser", "Sink", "Stove", "Dining table", "Bedside table", "Table", "Decoration"
    ];
    /// <summary>
    /// Component slots whose PhysicsFile is rewritten on unlock copies when a matching .hkx exists.
    /// </summary>
    private static readonly string[] Physics = ["PhysicsSimulationStaticComponent", "PhysicsSimulationKeyframedComponent", "PhysicsSimulationDynamicComponent"];
    /// <summary>
    /// A record that has any of these components is never taken as a decoration.
    /// </summary>
    private static readonly string[] FixedComponents =
        ["BuildingComponent", "DoorComponent", "BuildingSaleSignComponent", "LevelExitComponent", "CreatureComponent",
            "SwitchComponent", "TriggerComponent", "WorkplaceComponent", "FlameTrapComponent", "LightningTrapComponent", "VaultLineComponent", "ClimbableComponent"];
    /// <summary>
    /// Substrings of the lowercased model file name that exclude it from IsDecorationModel.
    /// </summary>
    private static readonly string[] StructureNames =
        ["door", "fireplace", "hearth", "chimney", "stair", "ceiling", "roof", "pillar", "column", "archway", "building", "window", "banister", "railing", "fence", "gate", "ladder"];

    /// <summary>
    /// Mixed into CacheKey, so changing it makes every existing cache file miss.
    /// </summary>
    private const int CacheFormat = 3;
    /// <summary>
    /// Length of the SHA-256 digest stored after the key in the cache file.
    /// </summary>
    private const int CacheDigestLength = 32;
    /// <summary>
    /// Field, component and entry names are hashed with Engine_GameHash.Fnv1 so they compare
    /// against the database's name hashes.
    /// </summary>
    private static uint H(string name) => Engine_GameHash.Fnv1(name);
    /// <summary>
    /// X8 pads to eight uppercase hex digits, e.g. card 0x1A2B gives "PeldelixDecorate_00001A2B".
    /// </summary>
    public static string DefinitionName(uint card) => $"PeldelixDecorate_{card:X8}";
    public static string CardName(uint card) => $"PeldelixDecorateCard_{card:X8}";
    /// <summary>
    /// E.g. definition 0x10 at level 3 gives "PeldelixDecorateMoved_00000010_3".
    /// </summary>
    public static string MovableName(uint definition, int level) => $"PeldelixDecorateMoved_{definition:X8}_{level}";
    /// <summary>
    /// Resolves the field through the record's inheritance chain and returns false when neither the
    /// record nor anything it inherits from has it.
    /// </summary>
    public static bool Field(GdbMulti db, GdbCursor cursor, string field, out uint value) =>
        db.TryFindInherited(cursor, H(field), -1, out _, out value, out _);
    /// <summary>
    /// Treats the field as a handle to another record. Handles 0 and 2166136261 count as empty and
    /// fail before lookup, leaving component at its default.
    /// </summary>
    public static bool Component(GdbMulti db, GdbCursor cursor, string field, out GdbCursor component)
    {
        component = default;
        return Field(db, cursor, field, out uint handle) && handle != 0 && handle != 2166136261 && db.TryLookup(handle, out component);
    }
    /// <summary>
    /// Sorts by key so results come out in a fixed order, then runs test concurrently into a flag
    /// per position, so test must tolerate parallel calls. Because this is an iterator, the
    /// parallel work only starts when enumeration begins.
    /// </summary>
    private static IEnumerable<KeyValuePair<uint, GdbCursor>> Having(Dictionary<uint, GdbCursor> all, Func<GdbCursor, bool> test)
    {
        var pairs = all.OrderBy(p => p.Key).ToArray();
        var keep = new bool[pairs.Length];
        System.Threading.Tasks.Parallel.For(0, pairs.Length, i => keep[i] = test(pairs[i].Value));
        for (int i = 0; i < pairs.Length; ++i)
            if (keep[i])
                yield return pairs[i];
    }
    /// <summary>
    /// Example: "Art\Props\Cup_01.mdl" becomes "art/props/cup_01.mdl", which ends in .mdl, lies
    /// under /props/ and has a clean name, so it passes. "art/props/stairs_a.mdl" fails because
    /// "stairs" contains "stair". Wall and floor pieces need underscores on both sides ("_wall_")
    /// to be rejected.
    /// </summary>
    public static bool IsDecorationModel(string model)
    {
        string normalized = model.Replace('\\', '/').ToLowerInvariant();
        if (!normalized.EndsWith(".mdl", StringComparison.Ordinal) ||
            (!normalized.Contains("/props/", StringComparison.Ordinal) && !normalized.Contains("/furniture/", StringComparison.Ordinal)))
            return false;
        string name = Path.GetFileNameWithoutExtension(normalized);
        foreach (string structure in StructureNames)
            if (name.Contains(structure, StringComparison.Ordinal))
                return false;
        return !name.Contains("_wall_", StringComparison.Ordinal) && !name.Contains("_floor_", StringComparison.Ordinal);
    }
    /// <summary>
    /// Mutates patch by adding entries, names and aliases. When several views hold the same record
    /// hash, the later view's cursor wins in records.
    /// </summary>
    public static Engine_DecorateCatalog Build(GdbMulti db, IReadOnlyDictionary<uint, string> models, GdbPatchDatabase patch)
    {
        var catalog = new Engine_DecorateCatalog();
        foreach (var pair in models)
            catalog.Models[pair.Key] = pair.Value;
        var furniture = new Dictionary<uint, GdbCursor>();
        var records = new Dictionary<uint, GdbCursor>();
        foreach (GdbView view in db.Views)
            for (int record = 0; record < view.RecordCount; ++record)
                records[view.RecordHash(record)] = new GdbCursor(view, record);
        // First pass: keeps furniture whose Type is 1 to 12 and whose NotActuallyForUpgrades is
        // absent or zero. The furniture map keeps the lowest-keyed record per type as the copy
        // source for the unlock pass.
        foreach (var pair in Having(records, record => Component(db, record, "UpgradeableFurnitureComponent", out _)))
            if (Component(db, pair.Value, "UpgradeableFurnitureComponent", out var upgrade) &&
                Field(db, upgrade, "Type", out uint typeIndex) && typeIndex is > 0 and <= 12 &&
                (!Field(db, upgrade, "NotActuallyForUpgrades", out uint nonPlaceable) || nonPlaceable == 0))
            {
                catalog.Furniture.Add(pair.Key);
                catalog.FurnitureTypes[pair.Key] = (int)typeIndex;
                furniture.TryAdd(typeIndex, pair.Value);
            }
        // Only these component slots are carried onto generated movable entities and onto the root
        // of unlock copies; all other fields are dropped.
        var allowed = new HashSet<uint>(new[] {
            "WhereaboutsComponent", "MapwhoComponent", "ObjectComponent", "GraphicAppearanceComponent",
            "GraphicAppearanceStaticMeshComponent", "GraphicAppearanceAnimatedMeshComponent",
            "PhysicsSimulationStaticComponent", "PhysicsSimulationKeyframedComponent",
            "PhysicsSimulationDynamicComponent", "OwnedEntityComponent", "TargetedComponent",
            "UpgradeableFurnitureComponent", "OnActionUseComponent", "BedComponent",
            "AnimationManagerComponent", "ActionManagerSimpleComponent", "SoundComponent",
            "NetworkComponent", "SpellNotHeatableComponent"
        }.Select(H));
        // ToArray snapshots the set because the loop adds generated ids to catalog.Furniture;
        // enumerating it live would throw. Order() fixes the patch entry order.
        foreach (uint definition in catalog.Furniture.Order().ToArray())
        {
            GdbCursor source = records[definition];
            // The result is ignored because every record in Furniture here already passed the
            // first pass with this component.
            Component(db, source, "UpgradeableFurnitureComponent", out GdbCursor root);
            // A definition with Level_3 but no Level_4 gets BaseLevel 5 for its third movable. The
            // five BaseLevels are then 1, 2, 5, 4, 5 instead of 1 to 5.
            bool large = Component(db, root, "FurnitureLevels", out GdbCursor levels) && Field(db, levels, "Level_3", out _) &&
                         !Field(db, levels, "Level_4", out _);
            // Five names are always generated, whatever the number of levels the definition
            // declares.
            string[] names = new string[5];
            for (int level = 1; level <= names.Length; ++level)
            {
                string movableName = MovableName(definition, level);
                names[level - 1] = movableName;
                string upgradeName = movableName + "_Upgrade";

                // A copy of the inherited upgrade component with BaseLevel dropped, then appended
                // once with the per-level value.
                var base0 = new GdbPatchEntry(H(upgradeName), (byte)1);
                foreach ((uint name, GdbFieldType type, uint value) in db.InheritedFields(root))
                    if (name != H("BaseLevel"))
                        base0.Properties.Add(new(name, type, value));
                base0.Properties.Add(new(H("BaseLevel"), GdbFieldType.Int, (uint)(large && level == 3 ? 5 : level)));

                // The movable entity keeps only allowed components, and its
                // UpgradeableFurnitureComponent handle is pointed at the per-level copy above.
                var entry = new GdbPatchEntry(H(movableName), (byte)1);
                foreach ((uint name, GdbFieldType type, uint value) in db.InheritedFields(source))
                    if (allowed.Contains(name))
                        entry.Properties.Add(new(name, type,
                            name == H("UpgradeableFurnitureComponent") ? base0.Id : value));
                patch.Entries.Add(base0);
                patch.Entries.Add(entry);
                patch.Names[base0.Id] = upgradeName;
                patch.Names[entry.Id] = movableName;
                patch.Aliases.Add((entry.Id, entry.Id));
                // Generated movables are listed as furniture and inherit their definition's type.
                catalog.Furniture.Add(entry.Id);
                catalog.FurnitureTypes[entry.Id] = catalog.FurnitureTypes[definition];
            }
            catalog.Movable[definition] = names;
        }
        // Second pass: the filter below is rechecked in the body. The body also skips anything
        // already in Furniture, which includes all first-pass furniture.
        foreach (var pair in Having(records, record => Component(db, record, "ObjectComponent", out _) &&
                     Component(db, record, "GraphicAppearanceStaticMeshComponent", out var recordMesh) &&
                     Field(db, recordMesh, "ModelFile", out uint recordModel) && models.TryGetValue(recordModel, out string? recordPath) &&
                     IsDecorationModel(recordPath) &&
                     !FixedComponents.Any(slot => Component(db, record, slot, out _))))
        {
            if (catalog.Furniture.Contains(pair.Key) ||
                !Component(db, pair.Value, "ObjectComponent", out _) ||
                !Component(db, pair.Value, "GraphicAppearanceStaticMeshComponent", out var mesh) ||
                !Field(db, mesh, "ModelFile", out uint modelHash) || !models.TryGetValue(modelHash, out string? modelPath) ||
                !IsDecorationModel(modelPath) ||
                FixedComponents.Any(slot => Component(db, pair.Value, slot, out _)))
                continue;
            // Records with dynamic or keyframed physics are listed as furniture but get no movable
            // copy.
            bool persistent = Component(db, pair.Value, "PhysicsSimulationDynamicComponent", out _) ||
                              Component(db, pair.Value, "PhysicsSimulationKeyframedComponent", out _);
            // Containers, inventory items, crates and trophy displays are skipped unless they are
            // persistent.
            if ((Component(db, pair.Value, "InventoryComponent", out _) || Component(db, pair.Value, "ChestComponent", out _) ||
                  Component(db, pair.Value, "InventoryItemComponent", out _) || Component(db, pair.Value, "CrateComponent", out _) ||
                  Component(db, pair.Value, "TrophyDisplayComponent", out _)) && !persistent)
                continue;
            catalog.Furniture.Add(pair.Key);
            catalog.FurnitureTypes[pair.Key] = 13;
            // A non-persistent decoration gets one movable copy of all its inherited fields except
            // ManagedLocationComponent.
            if (!persistent)
            {
                string movableName = MovableName(pair.Key, 1);
                var entry = new GdbPatchEntry(H(movableName), (byte)1);
                foreach ((uint name, GdbFieldType type, uint value) in db.InheritedFields(pair.Value))
                    if (name != H("ManagedLocationComponent"))
                        entry.Properties.Add(new(name, type, value));
                patch.Entries.Add(entry);
                patch.Names[entry.Id] = movableName;
                patch.Aliases.Add((entry.Id, entry.Id));
                catalog.Movable[pair.Key] = new[] { movableName };
                catalog.Furniture.Add(entry.Id);
                catalog.FurnitureTypes[entry.Id] = 13;
            }
        }
        // Third pass: unlock items need inventory Category 15, a Type that the first pass mapped
        // to a source record, a Level from 1 to 5, and a GUIScreenMesh path known in models.
        foreach (var pair in Having(records, record => Component(db, record, "FurnitureUnlockComponent", out _)))
        {
            if (!Component(db, pair.Value, "FurnitureUnlockComponent", out GdbCursor unlock) ||
                !Component(db, pair.Value, "InventoryItemComponent", out GdbCursor inventory) ||
                !Field(db, inventory, "Category", out uint category) || category != 15 ||
                !Field(db, unlock, "Type", out uint wanted) || !furniture.TryGetValue(wanted, out GdbCursor source) ||
                !Field(db, unlock, "Level", out uint level) || level is < 1 or > 5 ||
                !Field(db, inventory, "GUIScreenMesh", out uint icon) || !models.TryGetValue(icon, out string? iconPath))
                continue;
            string name = DefinitionName(pair.Key);
            // Shared by the recursive copy for this one item, so repeated references to the same
            // record reuse a single copy.
            var copied = new Dictionary<uint, uint>();
            // The root copy keeps only allowed components; nested records are copied in full.
            GdbPatchEntry entity = CopyEntry(source, name, true, ref copied);
            patch.Aliases.Add((entity.Id, entity.Id));
            // These edits land on the copied component entries that the entity now references,
            // never on the source records.
            SetEntitySlot("UpgradeableFurnitureComponent", "BaseLevel", GdbFieldType.Int, level);
            SetEntitySlot("GraphicAppearanceStaticMeshComponent", "ModelFile", GdbFieldType.String, icon);
            SetEntitySlot("GraphicAppearanceAnimatedMeshComponent", "ModelFile", GdbFieldType.String, icon);
            // Tries the icon's name with .hkx first. If that is unknown and the path ends in
            // "_static.mdl" (11 characters), the suffix is stripped, e.g.
            // "art/props/bench_static.mdl" gives "art/props/bench.hkx".
            string physicsPath = Path.ChangeExtension(iconPath, ".hkx");
            uint physics = Engine_GameHash.ResourcePath(physicsPath);
            if (!models.ContainsKey(physics) && iconPath.EndsWith("_static.mdl", StringComparison.OrdinalIgnoreCase))
            {
                physicsPath = iconPath[..^11] + ".hkx";
                physics = Engine_GameHash.ResourcePath(physicsPath);
            }
            if (models.ContainsKey(physics))
            {
                foreach (string slot in Physics)
                    SetEntitySlot(slot, "PhysicsFile", GdbFieldType.String, physics);
                // Names are recorded lowercased with backslash separators, as for the icon below.
                patch.Names[physics] = physicsPath.Replace('/', '\\').ToLowerInvariant();
            }
            patch.Names[icon] = iconPath.Replace('/', '\\').ToLowerInvariant();
            // The card record itself is copied into the patch once, from its declared fields only,
            // not its inherited ones.
            if (!patch.Entries.Any(e => e.Id == pair.Key))
            {
                GdbCursor cursor = pair.Value;
                var copy = new GdbPatchEntry(pair.Key, cursor.View.RecordSchemaFlags(cursor.Record));
                foreach ((uint field, GdbFieldType type, uint value) in cursor.View.DeclaredFields(cursor.Record))
                    copy.Properties.Add(new(field, type, value));
                patch.Entries.Add(copy);
            }
            string cardName = CardName(pair.Key);
            patch.Names[H(cardName)] = cardName;
            patch.Aliases.Add((H(cardName), pair.Key));
            // Having yields each key once, so Add never meets a duplicate card here.
            catalog.Items.Add(pair.Key, new Item(pair.Key, entity.Id, (int)wanted, (int)level, iconPath));
            catalog.Furniture.Add(entity.Id);
            catalog.FurnitureTypes[entity.Id] = (int)wanted;
            continue;

            // Recursive deep copy. The source hash is mapped to the new id before its fields are
            // walked, so a cycle or repeated reference resolves to the entry already created.
            // Valid reference fields are rewritten to copied ids named name + "_" + the referenced
            // hash in hex. Once more than 256 copies exist it throws, and that exception leaves
            // Build and Attach.
            GdbPatchEntry CopyEntry(GdbCursor source, string targetName, bool root, ref Dictionary<uint, uint> copied)
            {
                uint sourceHash = source.View.RecordHash(source.Record);
                var target = new GdbPatchEntry(H(targetName), (byte)1);
                copied[sourceHash] = target.Id;
                patch.Entries.Add(target);
                patch.Names[target.Id] = targetName;
                foreach ((uint field, GdbFieldType type, uint value) in db.InheritedFields(source))
                {
                    if (root && !allowed.Contains(field))
                        continue;
                    uint written = value;
                    if (type == GdbFieldType.Reference && written != 0 && written != 2166136261 && db.TryLookup(written, out GdbCursor child))
                    {
                        if (!copied.TryGetValue(written, out uint childId))
                        {
                            if (copied.Count > 256)
                                throw new InvalidOperationException("Furniture definition contains too many dependencies.");
                            childId = CopyEntry(child, name + "_" + written.ToString("X8", CultureInfo.InvariantCulture), false, ref copied).Id;
                        }
                        written = childId;
                    }
                    target.Properties.Add(new(field, type, written));
                    // Uses the original value, not the rewritten one, so source hashes keep
                    // readable names in the patch.
                    string referenceName = db.NameOf(value);
                    if (referenceName.Length != 0)
                        patch.Names[value] = referenceName;
                }
                return target;
            }
            // Finds the slot's handle on the entity and replaces the field in the copied component
            // entry, keeping one value. Does nothing if the entity has no such slot.
            void SetEntitySlot(string slot, string field, GdbFieldType fieldType, uint value)
            {
                GdbPatchProperty? property = entity.Properties.FirstOrDefault(p => p.NameHash == H(slot));
                if (property == null)
                    return;
                var slotProperties = patch.Entries.First(e => e.Id == property.Value);
                slotProperties.Properties.RemoveAll(p => p.NameHash == H(field));
                slotProperties.Properties.Add(new(H(field), fieldType, value));
                patch.Names[H(field)] = field;
            }
        }
        return catalog;
    }
    /// <summary>
    /// Emits three Lua tables keyed by lowercase hex strings, e.g. ["0x00001a2b"]=13 in the
    /// furniture table. Items follow dictionary order, the other two are sorted by key.
    /// </summary>
    public string LuaCatalog()
    {
        var lua = new System.Text.StringBuilder("PeldelixDecorateCatalog = {\n");
        foreach (Item item in Items.Values)
            lua.AppendFormat(CultureInfo.InvariantCulture,
                "[\"0x{0:x8}\"]={{definition=\"{1}\",inventory=\"{2}\",kind={3}}},\n",
                item.Card, DefinitionName(item.Card), CardName(item.Card), item.Type);
        lua.Append("}\nPeldelixDecorateFurniture = {\n");
        // Throws if an id in Furniture has no type, which Build never leaves.
        foreach (uint definition in Furniture.Order())
            lua.AppendFormat(CultureInfo.InvariantCulture, "[\"0x{0:x8}\"]={1},\n", definition, FurnitureTypes[definition]);
        lua.Append("}\nPeldelixDecorateMovable = {\n");
        foreach (var pair in Movable.OrderBy(p => p.Key))
        {
            lua.AppendFormat(CultureInfo.InvariantCulture, "[\"0x{0:x8}\"]={{", pair.Key);
            foreach (string name in pair.Value) lua.Append('"').Append(name).Append("\",");
            lua.Append("},\n");
        }
        return lua.Append("}\n").ToString();
    }
    /// <summary>
    /// Blob order is the supplemental blobs first, then world .gdb files before .gdb.tu files,
    /// since the OrderBy is stable and false sorts first.
    /// </summary>
    public static void Attach(BnkFileSystem mounted)
    {
        static byte[]? Read(BnkFileSystem archive, string path) => archive.TryGetFile(path, out BnkFile file) ? file.ReadAllBytes() : null;
        List<byte[]> blobs = Engine_GameGdb.LoadSupplementalBlobs(path => Read(mounted, path), true);
        string[] mounted1 = mounted.EnumerateAllFiles().Select(f => f.VirtualPath).ToArray();
        foreach (string path in mounted1.Where(p => p.StartsWith("worlds/", StringComparison.OrdinalIgnoreCase) &&
                (p.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".gdb.tu", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(p => p.EndsWith(".tu", StringComparison.OrdinalIgnoreCase)))
            blobs.Add(Read(mounted, path)!);
        var models = new Dictionary<uint, string>();
        // Physics files are included so Build can resolve .hkx hashes. On a hash collision the
        // first path seen is kept.
        foreach (string path in mounted1.Where(p => p.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase) ||
                                                   p.EndsWith(".hkx", StringComparison.OrdinalIgnoreCase)))
            models.TryAdd(Engine_GameHash.ResourcePath(path), path);
        // May be null; CacheKey encodes that case distinctly.
        byte[]? shippedGlobals = Read(mounted, "globals/globals.gdb.tu");
        byte[] key = CacheKey(blobs, models, shippedGlobals);
        string cache = Path.Combine(Engine_Title.Fable2.CacheDirectory, "decorate", "catalog.bin");
        // On a miss or an invalid cache, the patch starts from the shipped globals and is rebuilt,
        // serialized and cached.
        if (!TryReadCache(cache, key, models, out Engine_DecorateCatalog? catalog, out byte[] patchBytes, out string lua))
        {
            var patch = GdbPatchBuilder.LoadOrCreatePatchDatabase(shippedGlobals);
            catalog = Build(GdbMulti.Build(blobs), models, patch);
            patchBytes = GdbWriter.Serialize(patch);
            lua = catalog.LuaCatalog();
            WriteCache(cache, key, catalog, patchBytes, lua);
        }
        Current = catalog;
        // Serves the serialized patch in place of the archive's globals.gdb.tu.
        mounted.AddVirtualFile("globals/globals.gdb.tu", "globals/globals.gdb.tu", patchBytes.Length, () => patchBytes, "Peldelix");
        Engine_DecorateRuntime.Attach(mounted, lua);
    }
    /// <summary>
    /// Every piece is length-prefixed, with -1 for null, so content cannot shift across boundaries.
    /// The module version id ties the cache to this assembly's build, and models is hashed in its
    /// enumeration order.
    /// </summary>
    internal static byte[] CacheKey(IReadOnlyList<byte[]> blobs, IReadOnlyDictionary<uint, string> models, byte[]? shipped)
    {
        using var hash = Engine_Hash.CreateIncrementalSha256();
        void Size(long value)
        {
            Span<byte> buffer = stackalloc byte[8];
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(buffer, value);
            hash.AppendData(buffer);
        }
        void Data(byte[]? bytes)
        {
            if (bytes == null) { Size(-1); return; }
            Size(bytes.Length); hash.AppendData(bytes);
        }
        Size(CacheFormat);
        Data(typeof(Engine_DecorateCatalog).Assembly.ManifestModule.ModuleVersionId.ToByteArray());
        Size(blobs.Count);
        foreach (byte[] blob in blobs) Data(blob);
        Data(shipped);
        Size(models.Count);
        foreach (var pair in models) { Size(pair.Key); Data(System.Text.Encoding.UTF8.GetBytes(pair.Value)); }
        return hash.GetHashAndReset();
    }
    /// <summary>
    /// Expected layout is key, then the SHA-256 of the payload, then the payload. A short file, a
    /// key mismatch, a digest mismatch or a listed exception returns false so the caller rebuilds.
    /// A negative stored length surfaces as an ArgumentException and a truncated payload as an
    /// IOException.
    /// </summary>
    internal static bool TryReadCache(string path, byte[] key, IReadOnlyDictionary<uint, string> models, [NotNullWhen(true)] out Engine_DecorateCatalog? catalog, out byte[] patch, out string lua)
    {
        catalog = null; patch = Array.Empty<byte>(); lua = string.Empty;
        try
        {
            if (!File.Exists(path)) return false;
            byte[] bytes = File.ReadAllBytes(path);
            int payload = key.Length + CacheDigestLength;
            if (bytes.Length < payload ||
                !bytes.AsSpan(0, key.Length).SequenceEqual(key) ||
                !bytes.AsSpan(key.Length, CacheDigestLength).SequenceEqual(Engine_Hash.Sha256(bytes.AsSpan(payload))))
                return false;
            using var reader = new BinaryReader(new MemoryStream(bytes, payload, bytes.Length - payload));
            var result = new Engine_DecorateCatalog();
            foreach (var pair in models) result.Models[pair.Key] = pair.Value;
            byte[] storedPatch = reader.ReadBytes(reader.ReadInt32());
            string storedLua = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            // Only Items and Models are restored; Furniture, FurnitureTypes and Movable stay
            // empty, and their content reaches the runtime through the stored Lua text.
            for (int count = reader.ReadInt32(); count > 0; --count)
            {
                var item = new Item(reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadString());
                result.Items.Add(item.Card, item);
            }
            catalog = result; patch = storedPatch; lua = storedLua;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or OverflowException or FormatException) { return false; }
    }
    internal static void WriteCache(string path, byte[] key, Engine_DecorateCatalog catalog, byte[] patch, string lua)
    {
        // Writing to a uniquely named temp file and moving it over the target keeps readers from
        // seeing a partial cache.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var payload = new MemoryStream();
            using (var writer = new BinaryWriter(payload, System.Text.Encoding.UTF8, true))
            {
                writer.Write(patch.Length); writer.Write(patch);
                byte[] luaBytes = System.Text.Encoding.UTF8.GetBytes(lua);
                writer.Write(luaBytes.Length); writer.Write(luaBytes);
                writer.Write(catalog.Items.Count);
                foreach (Item item in catalog.Items.Values)
                {
                    writer.Write(item.Card); writer.Write(item.Definition); writer.Write(item.Type); writer.Write(item.Level); writer.Write(item.Model);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var output = File.Create(temp))
            {
                output.Write(key);
                // GetBuffer can be longer than the data written, so only the first payload.Length
                // bytes are hashed and written.
                output.Write(Engine_Hash.Sha256(payload.GetBuffer().AsSpan(0, (int)payload.Length)));
                output.Write(payload.GetBuffer(), 0, (int)payload.Length);
            }
            File.Move(temp, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed write leaves no cache, and the next Attach rebuilds.
            try { File.Delete(temp); } catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Card is the unlock record hash, Definition is the copied entity's id, Type indexes Types,
    /// and Level is 1 to 5. Model is the icon mesh path.
    /// </summary>
    public sealed record Item(uint Card, uint Definition, int Type, int Level, string Model);
}
