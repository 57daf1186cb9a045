/*
 * Turns an edited Godot level tree into patch overlays for a mod package: a level GDB patch, a
 * globals GDB patch and a save-map patch of layer and entity changes. Compile runs in two phases.
 * TakeSceneSnapshot walks the live scene on the calling thread and copies each record node and
 * layer container into plain snapshot objects. CompileSnapshots then compares those snapshots with
 * the base level view, the base save document and a baseline list of spawned record hashes to find
 * deletions, new placements, layer moves and transform edits. SaveToModPackage reads any overlays
 * already in the package, compiles on top of copies of them, writes the result and only then
 * stores the current record hashes back on the level root as the next baseline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Mods;

namespace Peldelix.Level
{
    /// <summary>
    /// Serializes edited Godot level trees into Peldelix mod package GDB patch overlays.
    /// </summary>
    public static class LevelGdbPatchCompiler
    {
        /// <summary>
        /// Name hash of the Float scale property written on transform entries; the code registers
        /// it in Names as "Scale" whenever it writes that property.
        /// </summary>
        public const uint HashScale = 0xEC462524U;

        /// <summary>
        /// Reference field name hashes that TryFindTransformHierarchy tries first, in this order,
        /// when looking for the record's transform owner; the first field that leads to a usable
        /// owner wins.
        /// </summary>
        private static readonly uint[] TransformComponentFieldHashes =
        {
            0xF73572C4U,
            0x619F96CFU,
            0x6B177DD0U,
            0x5883C406U,
            0xFC8A57C5U,
            0xFB32DB6FU,
            0x05BD8E7BU
        };

        /// <summary>
        /// Compiles the supplied Godot scene tree directly into F2 GDB patches.
        /// </summary>
        public static LevelPatchCompileResult Compile(
            Node3D levelRoot,
            GdbView? baseLevelView,
            GdbSaveDocument baseSaveDoc,
            GdbMulti? supplementalMulti = null,
            GdbPatchDatabase? existingLevelPatch = null,
            GdbPatchDatabase? existingGlobalsPatch = null)
        {
            // A null root is rejected here because every later step reads metadata from it.
            if (levelRoot == null)
            {
                throw new ArgumentNullException(nameof(levelRoot));
            }

            // Missing gdb_level_path metadata leaves the level path empty, which
            // WriteCompileResultToModPackage later reports as an error.
            var levelGdbSubPath = levelRoot.HasMeta("gdb_level_path") ? levelRoot.GetMeta("gdb_level_path").AsString() : string.Empty;
            // Without explicit gdb_save_path metadata, the save path comes from the level path
            // through SiblingWithExtension with ".save".
            var saveSubPath = levelRoot.HasMeta("gdb_save_path")
                ? levelRoot.GetMeta("gdb_save_path").AsString()
                : Engine_LevelGdb.SiblingWithExtension(levelGdbSubPath, ".save");

            // 1. Serialize scene-tree into transient snapshots on the Godot main thread
            TakeSceneSnapshot(levelRoot, baseSaveDoc, out var recordSnapshots, out var layerSnapshots, out var baselineSpawnedHashes);

            // 2. Compile snapshots into F2 patch structures
            return CompileSnapshots(
                levelGdbSubPath,
                saveSubPath,
                recordSnapshots,
                layerSnapshots,
                baselineSpawnedHashes,
                baseLevelView,
                baseSaveDoc,
                supplementalMulti,
                existingLevelPatch,
                existingGlobalsPatch);
        }

        /// <summary>
        /// Serializes current scene-tree state into transient C# structs for background/off-thread comparison.
        /// </summary>
        public static void TakeSceneSnapshot(
            Node3D levelRoot,
            GdbSaveDocument baseSaveDoc,
            out List<LevelSceneRecordSnapshot> recordSnapshots,
            out List<LevelSceneLayerSnapshot> layerSnapshots,
            out HashSet<uint> baselineSpawned)
        {
            // A null base save is swapped for an empty document so FindLayer and the entity
            // lookups below always have something to query.
            if (baseSaveDoc == null)
            {
                baseSaveDoc = new GdbSaveDocument();
            }

            // Record nodes are keyed by record hash; layer containers are keyed by name, ignoring
            // case.
            var liveNodesByHash = new Dictionary<uint, Node3D>();
            var layerContainers = new Dictionary<string, Node3D>(StringComparer.OrdinalIgnoreCase);

            // This walk can change the scene: duplicate record hashes are given new hashes, names
            // and metadata here, which is one reason the snapshot must be taken on the thread that
            // owns the nodes.
            CollectSceneNodesRecursive(levelRoot, liveNodesByHash, layerContainers, baseSaveDoc);

            // Capture layer containers
            layerSnapshots = new List<LevelSceneLayerSnapshot>(layerContainers.Count);
            // Only containers that carry a parseable load state become layer snapshots; the rest
            // still affect records through ResolveEffectiveNodeLayerAndState.
            foreach (var (layerName, container) in layerContainers)
            {
                var loadStateMeta = container.HasMeta("gdb_layer_load") ? container.GetMeta("gdb_layer_load").AsString() : string.Empty;
                var layerTag = container.HasMeta("gdb_layer_tag") ? container.GetMeta("gdb_layer_tag").AsString() : string.Empty;
                var loadState = GdbSaveLoadStateExtensions.ParseLoadState(loadStateMeta);

                // Unknown stands for "no requested state", and CompileSnapshots skips such layers
                // as well.
                if (loadState != GdbSaveLoadState.Unknown)
                {
                    layerSnapshots.Add(new LevelSceneLayerSnapshot
                    {
                        LayerName = layerName,
                        LayerTag = layerTag,
                        LoadState = loadState
                    });
                }
            }

            // Capture record nodes
            recordSnapshots = new List<LevelSceneRecordSnapshot>(liveNodesByHash.Count);
            foreach (var (recordHash, recordNode) in liveNodesByHash)
            {
                // Resolves the layer name, tag and load state for the record from its own metadata
                // and its nearest layer container.
                ResolveEffectiveNodeLayerAndState(recordNode, baseSaveDoc, out var effectiveLayerName, out var effectiveLayerTag, out var effectiveLoadState);

                var entityNameMeta = recordNode.HasMeta("gdb_entity_name") ? recordNode.GetMeta("gdb_entity_name").AsString() : string.Empty;
                // Without gdb_entity_name metadata the node name is used minus its hash suffix, so
                // "Crate [0x1A2B3C4D]" becomes "Crate".
                var entityName = string.IsNullOrWhiteSpace(entityNameMeta) ? StripHashSuffix(recordNode.Name.ToString()) : entityNameMeta;

                // HasBaseTransform records whether a base transform was stored; CompileSnapshots
                // compares transforms only when it is true.
                var hasBase = LevelRecordMetadata.TryGetBaseTransform(recordNode, out var baseTransform);
                // Takes the current transform in region space relative to the level root, the same
                // space as the base transform it is compared against.
                var currentRegionTransform = LevelRecordMetadata.ComputeRegionTransform(recordNode, levelRoot);
                // The new-placement flag is only a request; CompileSnapshots clears it when the
                // base save already has the hash.
                var isNew = recordNode.HasMeta("gdb_is_new_placement") && recordNode.GetMeta("gdb_is_new_placement").AsBool();

                var modelPath = LevelRecordMetadata.FindModelPath(recordNode);
                // Nodes without category metadata count as Prop, the zero category.
                var cat = recordNode.HasMeta("gdb_node_category") ? (LevelNodeCategory)recordNode.GetMeta("gdb_node_category").AsByte() : LevelNodeCategory.Prop;

                // Every value is copied into the snapshot, so CompileSnapshots never reads a Godot
                // node.
                recordSnapshots.Add(new LevelSceneRecordSnapshot
                {
                    RecordHash = recordHash,
                    ParentHash = LevelRecordMetadata.GetParentHash(recordNode),
                    EntityName = entityName,
                    Category = cat,
                    LayerName = effectiveLayerName,
                    LayerTag = effectiveLayerTag,
                    LoadState = effectiveLoadState,
                    SourceDb = recordNode.HasMeta("gdb_source_db") ? recordNode.GetMeta("gdb_source_db").AsString() : string.Empty,
                    ModelPath = modelPath,
                    CurrentRegionTransform = currentRegionTransform,
                    BaseRegionTransform = baseTransform,
                    HasBaseTransform = hasBase,
                    IsNewPlacement = isNew
                });
            }

            // Baseline layer manifest from scene tree metadata
            baselineSpawned = new HashSet<uint>();
            // The baseline is the hash list CommitBaselineStateToScene stored on the root after
            // the last successful save; if it is missing, nothing counts as deleted.
            if (levelRoot.HasMeta("gdb_spawned_record_hashes"))
            {
                // Godot metadata stores the hashes as 64-bit integers; casting back to uint gives
                // the original 32-bit value, e.g. 4026531840 becomes 0xF0000000.
                var metaList = levelRoot.GetMeta("gdb_spawned_record_hashes").AsInt64Array();
                foreach (var hash in metaList)
                {
                    var u = (uint)hash;
                    // Zero marks "no record" across this class, so it never enters the baseline.
                    if (u != 0)
                    {
                        baselineSpawned.Add(u);
                    }
                }
            }
        }

        /// <summary>
        /// Pure background/off-thread comparison against underlying raw game structures.
        /// Safe to execute in Task.Run as it does not access Godot Engine Objects.
        /// </summary>
        public static LevelPatchCompileResult CompileSnapshots(
            string gdbSubPath,
            string saveSubPath,
            IReadOnlyList<LevelSceneRecordSnapshot> recordSnapshots,
            IReadOnlyList<LevelSceneLayerSnapshot> layerSnapshots,
            IReadOnlyCollection<uint>? baselineSpawnedHashes,
            GdbView? baseLevelView,
            GdbSaveDocument baseSaveDoc,
            GdbMulti? supplementalMulti = null,
            GdbPatchDatabase? existingLevelPatch = null,
            GdbPatchDatabase? existingGlobalsPatch = null)
        {
            // An empty save path falls back to the ".save" sibling of the GDB path; despite its
            // name, this variable holds the save path.
            var levelGdbSubPath = string.IsNullOrWhiteSpace(saveSubPath) ? Engine_LevelGdb.SiblingWithExtension(gdbSubPath, ".save") : saveSubPath;
            // The patch databases start as deep copies of what the package already holds, so
            // earlier edits carry over and the caller's databases are left unchanged.
            var result = new LevelPatchCompileResult
            {
                LevelGdbSubPath = NormalizeSubPath(gdbSubPath),
                LevelSaveSubPath = NormalizeSubPath(levelGdbSubPath),
                LevelGdbPatch = ClonePatchDatabase(existingLevelPatch),
                GlobalsGdbPatch = ClonePatchDatabase(existingGlobalsPatch),
                SavePatch = new SaveMapPatch()
            };

            // Same empty-document fallback as in TakeSceneSnapshot, since callers may run this
            // without taking a snapshot first.
            baseSaveDoc ??= new GdbSaveDocument();

            // Holds the accepted layer snapshots by name, ignoring case, for
            // DetermineLayerLoadState further down.
            var snapshotLayerMap = new Dictionary<string, LevelSceneLayerSnapshot>(StringComparer.OrdinalIgnoreCase);

            // 1. Compile save map overlays from layer snapshots
            if (layerSnapshots != null)
            {
                foreach (var layerSnapshot in layerSnapshots)
                {
                    // Layers with no name or an Unknown state never produce an override.
                    if (string.IsNullOrEmpty(layerSnapshot.LayerName) || layerSnapshot.LoadState == GdbSaveLoadState.Unknown)
                    {
                        continue;
                    }

                    // When two snapshots share a name, the later one replaces the earlier in this
                    // map.
                    snapshotLayerMap[layerSnapshot.LayerName] = layerSnapshot;

                    var baseLayer = baseSaveDoc.FindLayer(layerSnapshot.LayerName);
                    // An override is written only when the base save lacks the layer or holds a
                    // different load state, so layers left as they are add nothing to the patch.
                    if (baseLayer == null || baseLayer.LoadState != layerSnapshot.LoadState)
                    {
                        var layerPatch = result.SavePatch.GetOrCreateLayer(layerSnapshot.LayerName, layerSnapshot.LayerTag);
                        layerPatch.LoadOverride = layerSnapshot.LoadState;
                        result.LayerStateOverrideCount++;
                    }
                }
            }

            // 2. Compile deletions from baseline layer manifest
            var currentRecordHashes = new HashSet<uint>();
            // Records that IsAbyssCulled reports on are left out of the current set, so a baseline
            // record moved there is handled as a deletion in the loop below.
            foreach (var record in recordSnapshots)
            {
                if (record.RecordHash != 0 && !LevelRecordMetadata.IsAbyssCulled(record.CurrentRegionTransform))
                {
                    currentRecordHashes.Add(record.RecordHash);
                }
            }

            if (baselineSpawnedHashes != null)
            {
                foreach (var baselineHash in baselineSpawnedHashes)
                {
                    // A deletion is a hash present in the last committed baseline but absent from
                    // the live records, e.g. a node the user removed.
                    if (baselineHash != 0 && !currentRecordHashes.Contains(baselineHash))
                    {
                        // Takes the entity out of the save map as well as hiding its transform
                        // below.
                        result.SavePatch.RemoveEntity(baselineHash);
                        result.DeletedRecordCount++;

                        // Move the deleted record's transform out of view at (0, -9999, 0) with zero scale
                        var ownerView = ResolveRecordView(baselineHash, baseLevelView, supplementalMulti);
                        // The deleted record is not new, so Emit tries to patch its existing
                        // transform hierarchy in the owning view; only when that cannot be traced
                        // does it build synthetic entries.
                        EmitRecordTransformEntries(result.LevelGdbPatch, ownerView, baselineHash, 0, string.Empty, string.Empty, 
                            new Transform3D(Basis.FromScale(Vector3.Zero), new Vector3(0f, -9999f, 0f)), isNewPlacement: false);
                        // Leaves the globals patch with no entries for this record, so only the
                        // level patch describes it.
                        ClearRecordTransformEntries(result.GlobalsGdbPatch, ownerView, baselineHash);
                    }
                }
            }

            // 3. Compile new placements, layer moves, and transforms
            foreach (var snapshot in recordSnapshots)
            {
                // Same filter as the current-hash set: zero and abyss-culled records were handled
                // as absent or deleted.
                if (snapshot.RecordHash == 0 || LevelRecordMetadata.IsAbyssCulled(snapshot.CurrentRegionTransform))
                {
                    continue;
                }

                GdbView? ownerView = null;

                // The owner view is looked up only when a base view exists; the later ??= lines
                // resolve it on demand otherwise.
                if (baseLevelView != null)
                {
                    ownerView = ResolveRecordView(snapshot.RecordHash, baseLevelView, supplementalMulti);
                }

                // A node flagged as new whose hash the base save already holds is treated as an
                // existing record.
                var isBrandNewPlacement = snapshot.IsNewPlacement && !baseSaveDoc.TryGetEntity(snapshot.RecordHash, out _, out _);
                // Writes the refined flag back onto the snapshot object, so anything reading this
                // snapshot afterwards sees the corrected value.
                snapshot.IsNewPlacement = isBrandNewPlacement;

                // Blank layer names fall back to DefaultLayer; blank tags use a fixed tag for
                // DefaultLayer and otherwise "id_" plus the eight-digit hex FNV-1 hash of the
                // layer name.
                var effectiveLayerName = string.IsNullOrWhiteSpace(snapshot.LayerName) ? "DefaultLayer" : snapshot.LayerName;
                var effectiveLayerTag = string.IsNullOrWhiteSpace(snapshot.LayerTag)
                    ? (effectiveLayerName.Equals("DefaultLayer", StringComparison.OrdinalIgnoreCase) ? "id_5A4CBED4" : $"id_{Engine_GameHash.Fnv1(effectiveLayerName):X8}")
                    : snapshot.LayerTag;

                var effectiveLoadState = snapshot.LoadState;

                // The base entity found here drives the layer and name comparison for existing
                // records below.
                var foundInBaseSave = baseSaveDoc.TryGetEntity(snapshot.RecordHash, out var baseEntity, out _);
                // Load state the record's layer has before this record is considered: a save-patch
                // override first, then the layer snapshot, then the base save, then AlwaysOn.
                var baseLayerState = DetermineLayerLoadState(effectiveLayerName, snapshotLayerMap, baseSaveDoc, result.SavePatch);

                var isMovedToDifferentLayer = false;
                // A record whose own load state differs from its layer's is moved into a derived
                // layer named with the state, so the state applies to the record alone.
                if (effectiveLoadState != GdbSaveLoadState.Unknown && effectiveLoadState != baseLayerState)
                {
                    var suffix = "_" + effectiveLoadState.ToXmlAttribute();
                    // The suffix check keeps repeated compiles from stacking suffixes, e.g. "Town"
                    // gains "_" plus the state's XML attribute once and is not extended again.
                    if (!effectiveLayerName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        effectiveLayerName += suffix;
                        effectiveLayerTag = $"id_{Engine_GameHash.Fnv1(effectiveLayerName):X8}";
                    }

                    // Records that share a derived layer share one layer patch entry.
                    var layerPatch = result.SavePatch.GetOrCreateLayer(effectiveLayerName, effectiveLayerTag);
                    // The counter rises only when the override actually changes, so a derived
                    // layer shared by several records counts once.
                    if (layerPatch.LoadOverride != effectiveLoadState)
                    {
                        layerPatch.LoadOverride = effectiveLoadState;
                        result.LayerStateOverrideCount++;
                    }

                    isMovedToDifferentLayer = true;
                }

                // Brand-new records always get a save-map entity and are counted as placements,
                // not layer moves.
                if (isBrandNewPlacement)
                {
                    result.SavePatch.UpsertEntity(effectiveLayerName, snapshot.RecordHash, snapshot.EntityName, effectiveLayerTag);
                    result.NewPlacementCount++;
                }
                else if (foundInBaseSave)
                {
                    // Layer names are compared ignoring case and entity names exactly; a rename
                    // alone counts as a layer move.
                    if (!string.Equals(baseEntity.LayerName, effectiveLayerName, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(baseEntity.EntityName, snapshot.EntityName, StringComparison.Ordinal))
                    {
                        result.SavePatch.UpsertEntity(effectiveLayerName, snapshot.RecordHash, snapshot.EntityName, effectiveLayerTag);
                        result.LayerMoveCount++;
                    }
                }
                else if (isMovedToDifferentLayer)
                {
                    // A record missing from the base save and not new gets an entity only when it
                    // was moved into a derived layer.
                    result.SavePatch.UpsertEntity(effectiveLayerName, snapshot.RecordHash, snapshot.EntityName, effectiveLayerTag);
                    result.LayerMoveCount++;
                }

                // Compile transforms
                var hasTransformChanged = isBrandNewPlacement;
                if (!isBrandNewPlacement && snapshot.HasBaseTransform)
                {
                    // Tolerances of 0.001 keep float noise from reading as an edit, e.g. a shift
                    // of 0.0004 is ignored.
                    hasTransformChanged = !GdbTransformMath.AreTransformsEquivalent(
                        snapshot.CurrentRegionTransform,
                        snapshot.BaseRegionTransform,
                        0.001f,
                        0.001f);
                }

                // For unchanged records, clearing both patches removes transform entries left from
                // earlier saves, so the record returns to its base state.
                if (!hasTransformChanged)
                {
                    if (!isBrandNewPlacement)
                    {
                        var owner = ownerView ?? ResolveRecordView(snapshot.RecordHash, baseLevelView, supplementalMulti);
                        ClearRecordTransformEntries(result.LevelGdbPatch, owner, snapshot.RecordHash);
                        ClearRecordTransformEntries(result.GlobalsGdbPatch, owner, snapshot.RecordHash);
                    }
                    continue;
                }

                // Placements are counted separately above, so this counts only edits to existing
                // records.
                if (!isBrandNewPlacement)
                {
                    result.ModifiedTransformCount++;
                }

                var targetDb = result.LevelGdbPatch;
                // Resolved here even without a base view, because Emit needs a view, or null, to
                // choose between patching the hierarchy and building synthetic entries.
                ownerView ??= ResolveRecordView(snapshot.RecordHash, baseLevelView, supplementalMulti);
                EmitRecordTransformEntries(targetDb, ownerView, snapshot.RecordHash, snapshot.ParentHash, snapshot.EntityName, snapshot.ModelPath, snapshot.CurrentRegionTransform, isBrandNewPlacement);
                // The transform is emitted into the level patch only; any copy in the globals
                // patch is cleared.
                ClearRecordTransformEntries(result.GlobalsGdbPatch, ownerView, snapshot.RecordHash);
            }

            return result;
        }

        public static bool SaveToModPackage(
            Node3D levelRoot,
            string modPackagePath,
            GdbView? baseLevelView,
            GdbSaveDocument baseSaveDoc,
            GdbMulti? supplementalMulti,
            out LevelPatchCompileResult result,
            out string error)
        {
            error = string.Empty;

            // Normalized the same way CompileSnapshots normalizes it, so the ".tu" entry looked up
            // in the package matches the one that will be written.
            var levelGdbSubPath = NormalizeSubPath(levelRoot.HasMeta("gdb_level_path") ? levelRoot.GetMeta("gdb_level_path").AsString() : string.Empty);
            // Either database is null when the package or its entry is missing; ClonePatchDatabase
            // then starts from an empty database.
            ReadExistingModTuDatabases(modPackagePath, levelGdbSubPath, out var existingLevelPatch, out var existingGlobalsPatch);

            result = Compile(
                levelRoot,
                baseLevelView,
                baseSaveDoc,
                supplementalMulti,
                existingLevelPatch,
                existingGlobalsPatch);

            // On failure the baseline is not committed, so the scene still reflects the last saved
            // state and the next compile finds the same deletions again.
            if (!WriteCompileResultToModPackage(modPackagePath, result, out error))
            {
                return false;
            }

            // Runs only after a successful write, making the current record hashes the baseline
            // for detecting deletions next time.
            CommitBaselineStateToScene(levelRoot);

            return true;
        }

        public static bool WriteCompileResultToModPackage(
            string modPackagePath,
            LevelPatchCompileResult result,
            out string error)
        {
            error = string.Empty;

            // Without a level .tu sub-path nothing can be placed, so the method stops before
            // touching the file system.
            if (string.IsNullOrEmpty(result.LevelGdbTuSubPath))
            {
                error = "Level root is missing gdb_level_path metadata.";
                return false;
            }

            // Non-empty patches are serialized into payloads; empty ones are passed to
            // IncrementalSync by path alone.
            var overlayBytes = new List<(string SubPath, byte[] Payload)>();
            var overlayEmpties = new List<string>();

            if (result.LevelGdbPatch.Entries.Count > 0)
            {
                overlayBytes.Add((result.LevelGdbTuSubPath, GdbWriter.Serialize(result.LevelGdbPatch)));
            }
            else
            {
                overlayEmpties.Add(result.LevelGdbTuSubPath);
            }

            // An empty globals patch is likewise passed as an empty overlay path.
            if (result.GlobalsGdbPatch.Entries.Count > 0)
            {
                overlayBytes.Add(("globals/globals.gdb.tu", GdbWriter.Serialize(result.GlobalsGdbPatch)));
            }
            else
            {
                overlayEmpties.Add("globals/globals.gdb.tu");
            }

            // With no save sub-path, the save patch goes into neither list.
            if (!result.SavePatch.IsEmpty && !string.IsNullOrEmpty(result.LevelSaveTuSubPath))
            {
                overlayBytes.Add((result.LevelSaveTuSubPath, result.SavePatch.SerializeToUtf8()));
            }
            else if (!string.IsNullOrEmpty(result.LevelSaveTuSubPath))
            {
                overlayEmpties.Add(result.LevelSaveTuSubPath);
            }

            try
            {
                // The parent directory is created before any package is created or opened.
                var dir = Path.GetDirectoryName(modPackagePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // A missing package is first created through ModWorkspace, with the file name
                // without extension as its mod id.
                if (!File.Exists(modPackagePath))
                {
                    var modId = Path.GetFileNameWithoutExtension(modPackagePath);
                    ModWorkspace.CreateModPackage(dir ?? string.Empty, modId, out _, out _);
                }

                // All overlays are handed over in one call, non-empty and empty together.
                F2ModPackage.IncrementalSync(modPackagePath, overlayBytes, overlayEmpties);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the file system or package code becomes the error message and
                // a false result rather than propagating.
                error = ex.Message;
                return false;
            }
        }

        private static void ReadExistingModTuDatabases(
            string modPackagePath,
            string gdbSubPath,
            out GdbPatchDatabase? existingLevelPatch,
            out GdbPatchDatabase? existingGlobalsPatch)
        {
            existingLevelPatch = null;
            existingGlobalsPatch = null;

            // The level overlay entry is the GDB sub-path with ".tu" appended; an empty sub-path
            // skips the level lookup entirely.
            var levelTuSubPath = string.IsNullOrEmpty(gdbSubPath) ? string.Empty : gdbSubPath + ".tu";

            // A missing or unopenable package leaves both outputs null; the open error is
            // discarded.
            if (!File.Exists(modPackagePath) || !F2ModPackage.TryOpen(modPackagePath, out var pkg, out _) || pkg == null)
            {
                return;
            }

            // The package is disposed once both entries have been read.
            using (pkg)
            {
                if (!string.IsNullOrEmpty(levelTuSubPath) && pkg.TryGetEntry(levelTuSubPath, out var levelEntry) && levelEntry != null)
                {
                    // The raw entry bytes are turned into a patch database to serve as the
                    // starting point for the compile.
                    existingLevelPatch = GdbPatchBuilder.LoadOrCreatePatchDatabase(pkg.ReadEntryBytes(levelEntry));
                }

                if (pkg.TryGetEntry("globals/globals.gdb.tu", out var globalsEntry) && globalsEntry != null)
                {
                    existingGlobalsPatch = GdbPatchBuilder.LoadOrCreatePatchDatabase(pkg.ReadEntryBytes(globalsEntry));
                }
            }
        }

        public static void CommitBaselineStateToScene(Node3D levelRoot)
        {
            var live = new Dictionary<uint, Node3D>();
            var containers = new Dictionary<string, Node3D>(StringComparer.OrdinalIgnoreCase);
            // The same walk Compile uses, but without a base save, so any duplicates still present
            // are rehashed against live hashes only.
            CollectSceneNodesRecursive(levelRoot, live, containers);

            // Hashes are widened to long because the metadata is stored as an Int64 array, which
            // TakeSceneSnapshot reads back.
            var hashes = new List<long>(live.Count);
            foreach (var hash in live.Keys)
            {
                hashes.Add(hash);
            }

            levelRoot.SetMeta("gdb_spawned_record_hashes", hashes.ToArray());
        }

        public static void ClearRecordTransformEntries(
            GdbPatchDatabase targetDb,
            GdbView? ownerView,
            uint recordHash)
        {
            // These synthetic hashes use the same "0x{hash:X8}_..." strings as Emit's fallback
            // branch, e.g. 0x00AB12CD gives "0x00AB12CD_TransformComponent", so both kinds of
            // entry can be removed.
            var recordTransformHash = Engine_GameHash.Fnv1($"0x{recordHash:X8}_TransformComponent");
            var recordPositionHash = Engine_GameHash.Fnv1($"0x{recordHash:X8}_Position");
            var recordRotationHash = Engine_GameHash.Fnv1($"0x{recordHash:X8}_Rotation");

            // When the base hierarchy can be traced, the position vector, rotation vector and
            // owner entries that Emit may have patched are removed.
            if (ownerView != null &&
                ownerView.TryLookup(recordHash, out var recordIndex) &&
                TryFindTransformHierarchy(ownerView, recordIndex, out var transformOwnerHash, out _, out var posVecHash, out var rotVecHash, out _))
            {
                GdbPatchBuilder.RemoveEntry(targetDb, posVecHash);
                GdbPatchBuilder.RemoveEntry(targetDb, rotVecHash);
                // Also remove the transform owner entry itself
                GdbPatchBuilder.RemoveEntry(targetDb, transformOwnerHash);
            }

            // The synthetic entries are removed unconditionally, since the record may have been
            // emitted through the fallback in an earlier save.
            GdbPatchBuilder.RemoveEntry(targetDb, recordPositionHash);
            GdbPatchBuilder.RemoveEntry(targetDb, recordRotationHash);
            GdbPatchBuilder.RemoveEntry(targetDb, recordTransformHash);

            // Also purge orphaned static mesh components and entities
            GdbPatchBuilder.RemoveEntry(targetDb, Engine_GameHash.Fnv1($"0x{recordHash:X8}_StaticMeshComponent"));
            // Removes the record's own entry, which the fallback branch creates for synthetic
            // placements.
            GdbPatchBuilder.RemoveEntry(targetDb, recordHash);
        }

        private static void EmitRecordTransformEntries(
            GdbPatchDatabase targetDb,
            GdbView? ownerView,
            uint recordHash,
            uint parentHash,
            string entityName,
            string modelPath,
            Transform3D regionTransform,
            bool isNewPlacement)
        {
            // Splits the region transform into a GDB position, three rotation components and one
            // uniform scale.
            GdbTransformMath.ExtractGdbTransform(
                regionTransform,
                out var posX,
                out var posY,
                out var posZ,
                out var rotX,
                out var rotY,
                out var rotZ,
                out var scale);

            // When the base stores rotation as a single float, the X rotation component is the
            // value written.
            var rotScalar = rotX;

            // Values are stored as their raw IEEE-754 bits because patch properties hold uint
            // payloads.
            var posXRaw = BitConverter.SingleToUInt32Bits(posX);
            var posYRaw = BitConverter.SingleToUInt32Bits(posY);
            var posZRaw = BitConverter.SingleToUInt32Bits(posZ);
            var rotXRaw = BitConverter.SingleToUInt32Bits(rotX);
            var rotYRaw = BitConverter.SingleToUInt32Bits(rotY);
            var rotZRaw = BitConverter.SingleToUInt32Bits(rotZ);
            var rotScalarRaw = BitConverter.SingleToUInt32Bits(rotScalar); // If rotation is plain float
            var scaleRaw = BitConverter.SingleToUInt32Bits(scale);

            // These name-table entries map the field hashes written below to readable names in the
            // patch.
            targetDb.Names[0xBD7C27D4U] = "Position";
            targetDb.Names[0x21EBC83BU] = "Rotation";
            targetDb.Names[0x050C5D47U] = "X";
            targetDb.Names[0x050C5D46U] = "Y";
            targetDb.Names[0x050C5D45U] = "Z";
            if (!string.IsNullOrEmpty(entityName))
            {
                targetDb.Names[recordHash] = entityName;
            }

            // Existing records whose transform owner can be traced are patched in place; brand-new
            // or untraceable records go to the synthetic branch.
            if (!isNewPlacement && ownerView != null &&
                ownerView.TryLookup(recordHash, out var recordIndex) &&
                TryFindTransformHierarchy(ownerView, recordIndex, out var tOwnerHash, out var tOwnerIndex, out var posVecHash, out var rotVecHash, out var rotScalarIsFloat))
            {
                // Patch Position vector
                var posOwnerFlags = ownerView.TryLookup(posVecHash, out var pi) ? ownerView.RecordSchemaFlags(pi) : (byte)0x01;
                var posPatch = GetOrCreateEntry(targetDb, posVecHash, posOwnerFlags);
                SetProperty(posPatch, 0x050C5D47U, GdbFieldType.Float, posXRaw);
                SetProperty(posPatch, 0x050C5D46U, GdbFieldType.Float, posYRaw);
                SetProperty(posPatch, 0x050C5D45U, GdbFieldType.Float, posZRaw);

                // Set owner reference to Position vector (Use the transform owner's own schema flags!)
                var tOwnerFlags = ownerView.RecordSchemaFlags(tOwnerIndex);
                var ownerPatch = GetOrCreateEntry(targetDb, tOwnerHash, tOwnerFlags);
                SetProperty(ownerPatch, 0xBD7C27D4U, GdbFieldType.Reference, posVecHash);

                // Patch Rotation
                var hasSingleAxisRotation = Math.Abs(rotY) <= 0.0001f && Math.Abs(rotZ) <= 0.0001f;
                // A scalar is written only if the base already stores rotation as a float and the
                // rotation is single-axis; otherwise a vector entry is written and referenced,
                // turning a float rotation into a reference.
                if (rotScalarIsFloat && hasSingleAxisRotation)
                {
                    SetProperty(ownerPatch, 0x21EBC83BU, GdbFieldType.Float, rotScalarRaw);
                }
                else
                {
                    // When the base has no rotation vector, the synthetic rotation hash is used so
                    // ClearRecordTransformEntries can find it later.
                    var rotHash = rotVecHash != 0 ? rotVecHash : Engine_GameHash.Fnv1($"0x{recordHash:X8}_Rotation");
                    // The rotation entry borrows the position vector's flags when no base rotation
                    // vector exists.
                    var rotOwnerFlags = rotVecHash != 0 && ownerView.TryLookup(rotVecHash, out var ri) ? ownerView.RecordSchemaFlags(ri) : posOwnerFlags;
                    var rotPatch = GetOrCreateEntry(targetDb, rotHash, rotOwnerFlags);
                    SetProperty(rotPatch, 0x050C5D47U, GdbFieldType.Float, rotXRaw);
                    SetProperty(rotPatch, 0x050C5D46U, GdbFieldType.Float, rotYRaw);
                    SetProperty(rotPatch, 0x050C5D45U, GdbFieldType.Float, rotZRaw);

                    // Set owner reference to Rotation vector
                    SetProperty(ownerPatch, 0x21EBC83BU, GdbFieldType.Reference, rotHash);
                }

                // If the game's scale is stored at the transform owner and differs from base, patch it
                if (ownerView.TryFindLocalRaw(tOwnerIndex, HashScale, (byte)GdbFieldType.Float, out _, out _) || Math.Abs(scale - 1.0f) > 0.001f)
                {
                    targetDb.Names[HashScale] = "Scale";
                    SetProperty(ownerPatch, HashScale, GdbFieldType.Float, scaleRaw);
                }
            }
            else
            {
                // Fallback for completely new placements or un-traceable records: Generate a synthetic SimpleTransformComponent
                var syntheticTransformHash = Engine_GameHash.Fnv1($"0x{recordHash:X8}_TransformComponent");
                var syntheticPosHash = Engine_GameHash.Fnv1($"0x{recordHash:X8}_Position");
                var syntheticRotHash = Engine_GameHash.Fnv1($"0x{recordHash:X8}_Rotation");

                var posPatch = GetOrCreateEntry(targetDb, syntheticPosHash, schemaFlags: 0x01);
                SetProperty(posPatch, 0x050C5D47U, GdbFieldType.Float, posXRaw);
                SetProperty(posPatch, 0x050C5D46U, GdbFieldType.Float, posYRaw);
                SetProperty(posPatch, 0x050C5D45U, GdbFieldType.Float, posZRaw);

                var rotPatch = GetOrCreateEntry(targetDb, syntheticRotHash, schemaFlags: 0x01);
                SetProperty(rotPatch, 0x050C5D47U, GdbFieldType.Float, rotXRaw);
                SetProperty(rotPatch, 0x050C5D46U, GdbFieldType.Float, rotYRaw);
                SetProperty(rotPatch, 0x050C5D45U, GdbFieldType.Float, rotZRaw);

                var transPatch = GetOrCreateEntry(targetDb, syntheticTransformHash, schemaFlags: 0x01);
                // Type reference for the synthetic transform; the record entry below uses the same
                // property name hash for its parent.
                SetProperty(transPatch, 0x5F6317D5U, GdbFieldType.Reference, 0x619F96CFU); // SimpleTransformComponent
                SetProperty(transPatch, 0xBD7C27D4U, GdbFieldType.Reference, syntheticPosHash);
                SetProperty(transPatch, 0x21EBC83BU, GdbFieldType.Reference, syntheticRotHash);

                // Unlike the hierarchy branch, scale is written here only when it is not 1.
                if (Math.Abs(scale - 1.0f) > 0.001f)
                {
                    targetDb.Names[HashScale] = "Scale";
                    SetProperty(transPatch, HashScale, GdbFieldType.Float, scaleRaw);
                }

                // The record entry is what links the synthetic components; a parent reference is
                // written only when a parent hash is known.
                var recordPatch = GetOrCreateEntry(targetDb, recordHash, schemaFlags: 0x01);
                if (parentHash != 0)
                {
                    SetProperty(recordPatch, 0x5F6317D5U, GdbFieldType.Reference, parentHash);
                }

                SetProperty(recordPatch, 0x619F96CFU, GdbFieldType.Reference, syntheticTransformHash);
                targetDb.Names[0x619F96CFU] = "SimpleTransformComponent";

                if (!string.IsNullOrWhiteSpace(modelPath))
                {
                    var cleanedModelPath = modelPath.Replace('\\', '/').TrimStart('/');
                    if (cleanedModelPath.StartsWith("game://", StringComparison.OrdinalIgnoreCase))
                    {
                        cleanedModelPath = cleanedModelPath.Substring("game://".Length);
                    }

                    var syntheticStaticMeshHash = Engine_GameHash.Fnv1($"0x{recordHash:X8}_StaticMeshComponent");
                    // The path hash is stored as a resource reference, and the name table maps it
                    // back to the cleaned path.
                    var syntheticModelFilePathHash = Engine_PropModelIndex.PathHash(cleanedModelPath);

                    var meshPatch = GetOrCreateEntry(targetDb, syntheticStaticMeshHash, schemaFlags: 0x01);
                    SetProperty(meshPatch, 0x5F6317D5U, GdbFieldType.Reference, 0x29CF50D1U); // StaticMeshComponent
                    SetProperty(meshPatch, 0x0C17DB4EU, GdbFieldType.ResourceReference, syntheticModelFilePathHash); // ModelFile
                    targetDb.Names[0x0C17DB4EU] = "ModelFile";
                    targetDb.Names[syntheticModelFilePathHash] = cleanedModelPath;

                    // The record references its static mesh entry; ClearRecordTransformEntries
                    // removes that entry by the same synthetic hash.
                    SetProperty(recordPatch, 0x29CF50D1U, GdbFieldType.Reference, syntheticStaticMeshHash);
                    targetDb.Names[0x29CF50D1U] = "StaticMeshComponent";
                }
            }
        }

        private static bool TryFindTransformHierarchy(
            GdbView view,
            int recordIndex,
            out uint transformOwnerHash,
            out int transformOwnerIndex,
            out uint posVecHash,
            out uint rotVecHash,
            out bool rotationIsScalarFloat)
        {
            // All outputs are reset first, so a failed search returns zero hashes and index -1.
            transformOwnerHash = 0;
            transformOwnerIndex = -1;
            posVecHash = 0;
            rotVecHash = 0;
            rotationIsScalarFloat = false;

            // 1. Check for explicit TransformComponent fields in the allowlist
            foreach (var fieldNameHash in TransformComponentFieldHashes)
            {
                // A field qualifies only if it is a reference, its target is in this view and that
                // target passes TryInspectTransformOwner.
                if (view.TryFindLocalRaw(recordIndex, fieldNameHash, (byte)GdbFieldType.Reference, out var ownerHash, out _) &&
                    view.TryLookup(ownerHash, out var ownerIndex) &&
                    TryInspectTransformOwner(view, ownerIndex, out posVecHash, out rotVecHash, out rotationIsScalarFloat))
                {
                    transformOwnerHash = ownerHash;
                    transformOwnerIndex = ownerIndex;
                    return true;
                }
            }

            // 2. No explicit allowlist field - check if the record itself is a live TransformComponent
            if (TryInspectTransformOwner(view, recordIndex, out posVecHash, out rotVecHash, out rotationIsScalarFloat))
            {
                transformOwnerHash = view.RecordHash(recordIndex);
                transformOwnerIndex = recordIndex;
                return true;
            }

            // 3. Fallback: Scan all raw reference fields of the record for an owner that is a live TransformComponent
            foreach (var rawField in view.RawFields(recordIndex))
            {
                if (rawField.Type == GdbFieldType.Reference && rawField.RawValue != 0 &&
                    view.TryLookup(rawField.RawValue, out var ownerIndex) && ownerIndex != recordIndex &&
                    TryInspectTransformOwner(view, ownerIndex, out posVecHash, out rotVecHash, out rotationIsScalarFloat))
                {
                    transformOwnerHash = rawField.RawValue;
                    transformOwnerIndex = ownerIndex;
                    return true;
                }
            }

            // False sends Emit to the synthetic branch and makes Clear remove only the synthetic
            // hashes.
            return false;
        }

        private static bool TryInspectTransformOwner(
            GdbView view,
            int candidateIndex,
            out uint posVecHash,
            out uint rotVecHash,
            out bool rotationIsScalarFloat)
        {
            posVecHash = 0;
            rotVecHash = 0;
            rotationIsScalarFloat = false;

            // Read 'Position' field (Hash: 0xBD7C27D4)
            if (!view.TryFindFieldOwner(candidateIndex, 0xBD7C27D4U, (byte)GdbFieldType.Reference, out var posField, out var posOwnerIndex) ||
                posField.Raw == 0 ||
                !view.TryReadVec3Ref(posField.Raw, out var px, out var py, out var pz))
            {
                return false;
            }

            // A candidate is accepted only when its position reference is non-zero and points at a
            // readable three-component vector.
            posVecHash = posField.Raw;

            // Read 'Rotation' field (Hash: 0x21EBC83B)
            if (view.TryFindLocalRaw(posOwnerIndex, 0x21EBC83BU, (byte)GdbFieldType.Reference, out var rotRef, out _) &&
                rotRef != 0 &&
                view.TryReadVec3Ref(rotRef, out var rx, out var ry, out var rz))
            {
                rotVecHash = rotRef;
            }
            else if (view.TryFindLocalRaw(posOwnerIndex, 0x21EBC83BU, (byte)GdbFieldType.Float, out _, out _))
            {
                // Rotation is a plain float scalar
                rotationIsScalarFloat = true;
            }

            return true;
        }

        private static GdbView? ResolveRecordView(
            uint recordHash,
            GdbView? baseLevelView,
            GdbMulti? supplementalMulti)
        {
            // 1. Unified live lookup across base level and any supplemental packages
            if (baseLevelView != null && baseLevelView.TryLookup(recordHash, out _))
            {
                return baseLevelView;
            }

            // A supplemental match counts only when its cursor is valid.
            if (supplementalMulti != null && supplementalMulti.TryLookup(recordHash, out var cursor) && cursor.Valid)
            {
                return cursor.View;
            }

            // 2. Fallback to the primary base level view
            return baseLevelView;
        }

        private static GdbPatchEntry GetOrCreateEntry(GdbPatchDatabase db, uint id, byte schemaFlags)
        {
            // Linear search by id; at most one entry per id is expected because entries are added
            // only through this method.
            var existing = db.Entries.FirstOrDefault(e => e.Id == id);
            if (existing != null)
            {
                // Existing flags are replaced only when they are zero, so flags copied from the
                // base are never overwritten.
                if (existing.SchemaFlags == 0 && schemaFlags != 0)
                {
                    existing.SchemaFlags = schemaFlags;
                }

                return existing;
            }

            // Zero flags are replaced with 0x01, so entries created here never have zero flags.
            var entry = new GdbPatchEntry(id, schemaFlags != 0 ? schemaFlags : (byte)0x01);
            db.Entries.Add(entry);

            return entry;
        }

        private static void SetProperty(GdbPatchEntry entry, uint nameHash, GdbFieldType type, uint rawValue)
        {
            // Upsert by name hash: the first matching property has its type and value replaced,
            // otherwise a new property is appended.
            var propIndex = entry.Properties.FindIndex(p => p.NameHash == nameHash);
            if (propIndex >= 0)
            {
                entry.Properties[propIndex].Type = type;
                entry.Properties[propIndex].Value = rawValue;
            }
            else
            {
                entry.Properties.Add(new GdbPatchProperty(nameHash, type, rawValue));
            }
        }

        public static uint GenerateUniqueRecordHash(uint originalHash, string nodeName, IEnumerable<uint>? liveHashes = null, GdbSaveDocument? baseSaveDoc = null)
        {
            // Collisions are checked against live hashes and every entity in the base save, so a
            // new hash cannot shadow an existing record.
            var existing = new HashSet<uint>();
            if (liveHashes != null)
            {
                foreach (var h in liveHashes)
                {
                    existing.Add(h);
                }
            }

            if (baseSaveDoc != null)
            {
                foreach (var h in baseSaveDoc.EntriesByHash.Keys)
                {
                    existing.Add(h);
                }
            }

            var newHash = 0u;
            var attempt = 0;
            do
            {
                attempt++;
                // Create unique hash combining node name, original base hash, and a random GUID
                newHash = Engine_GameHash.Fnv1($"{nodeName}_{originalHash:X8}_{Guid.NewGuid():N}");
                // Zero means "no record" throughout this class, so a zero hash is replaced with
                // 0x90000000 plus the attempt number, e.g. 0x90000001 on the first try.
                if (newHash == 0)
                {
                    newHash = 0x90000000u + (uint)attempt;
                }
            }
            while (existing.Contains(newHash));

            return newHash;
        }

        private static void CollectSceneNodesRecursive(
            Node current,
            Dictionary<uint, Node3D> liveNodesByHash,
            Dictionary<string, Node3D> layerContainers,
            GdbSaveDocument? baseSaveDoc = null)
        {
            // The tree is walked depth-first in child order, so the first node seen with a given
            // hash keeps it and later copies are rehashed.
            if (current is Node3D node3d)
            {
                if (node3d.HasMeta("gdb_is_layer_container") && node3d.GetMeta("gdb_is_layer_container").AsBool())
                {
                    if (node3d.HasMeta("gdb_layer_name"))
                    {
                        var layerName = node3d.GetMeta("gdb_layer_name").AsString();
                        // The first container seen for a layer name wins; later containers with
                        // the same name are ignored.
                        if (!string.IsNullOrEmpty(layerName) && !layerContainers.ContainsKey(layerName))
                        {
                            layerContainers[layerName] = node3d;
                        }
                    }
                }

                if (LevelRecordMetadata.IsRecordNode(node3d, out var recordHash) && recordHash != 0)
                {
                    // A second, different node with a hash already seen (such as a copied node) is
                    // rehashed; meeting the same node again changes nothing.
                    if (liveNodesByHash.TryGetValue(recordHash, out var existingNode) && !ReferenceEquals(existingNode, node3d))
                    {
                        // Duplicate hash detected! Auto-generate a new unique hash!
                        var newHash = GenerateUniqueRecordHash(recordHash, node3d.Name.ToString(), liveNodesByHash.Keys, baseSaveDoc);
                        // The copy gets the new hash, keeps the original as its parent hash, is
                        // marked new and loses its base transform, so CompileSnapshots emits it as
                        // a placement.
                        node3d.SetMeta("record_hash", (long)newHash);
                        node3d.SetMeta("gdb_parent_hash", (long)recordHash);
                        node3d.SetMeta("gdb_is_new_placement", true);
                        node3d.RemoveMeta("gdb_base_transform");

                        // The copy takes the original's model path if it has none, so a synthetic
                        // mesh entry can be written for it.
                        var inheritedModelPath = LevelRecordMetadata.FindModelPath(node3d);
                        if (string.IsNullOrEmpty(inheritedModelPath) && existingNode != null)
                        {
                            inheritedModelPath = LevelRecordMetadata.FindModelPath(existingNode);
                        }
                        if (!string.IsNullOrEmpty(inheritedModelPath))
                        {
                            node3d.SetMeta("model_path", inheritedModelPath);
                        }

                        var cleanName = StripHashSuffix(node3d.Name.ToString());
                        // The visible name is updated to the new hash, e.g. "Crate [0x1A2B3C4D]"
                        // becomes "Crate [0x90000001]".
                        node3d.Name = $"{cleanName} [0x{newHash:X8}]";

                        // Registering the new hash makes later duplicates avoid it as well.
                        liveNodesByHash[newHash] = node3d;
                    }
                    else
                    {
                        liveNodesByHash[recordHash] = node3d;
                    }
                }
            }

            var childCount = current.GetChildCount();
            for (var index = 0; index < childCount; index++)
            {
                CollectSceneNodesRecursive(current.GetChild(index), liveNodesByHash, layerContainers, baseSaveDoc);
            }
        }

        private static void ResolveEffectiveNodeLayerAndState(
            Node3D recordNode,
            GdbSaveDocument baseSaveDoc,
            out string layerName,
            out string layerTag,
            out GdbSaveLoadState loadState)
        {
            // The node's own layer metadata is the starting value, which the nearest layer
            // container may replace.
            layerName = recordNode.HasMeta("gdb_layer_name") ? recordNode.GetMeta("gdb_layer_name").AsString() : string.Empty;
            layerTag = recordNode.HasMeta("gdb_layer_tag") ? recordNode.GetMeta("gdb_layer_tag").AsString() : string.Empty;
            var loadStateMeta = recordNode.HasMeta("gdb_layer_load") ? recordNode.GetMeta("gdb_layer_load").AsString() : string.Empty;

            var parent = recordNode.GetParent();
            // Walks up to the nearest ancestor marked as a layer container and stops there;
            // containers further up are never consulted.
            while (parent != null)
            {
                if (parent.HasMeta("gdb_is_layer_container") && parent.GetMeta("gdb_is_layer_container").AsBool() && parent.HasMeta("gdb_layer_name"))
                {
                    var gdbLayerName = parent.GetMeta("gdb_layer_name").AsString();
                    // A container with an empty name, or the same name as the node, leaves the
                    // node's own tag and load state in place.
                    if (string.IsNullOrEmpty(gdbLayerName) || string.Equals(gdbLayerName, layerName, StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    // Otherwise the container decides the name and tag, while the load state
                    // changes only if the container has one.
                    layerName = gdbLayerName;
                    layerTag = parent.HasMeta("gdb_layer_tag") ? parent.GetMeta("gdb_layer_tag").AsString() : string.Empty;
                    loadStateMeta = parent.HasMeta("gdb_layer_load") ? parent.GetMeta("gdb_layer_load").AsString() : loadStateMeta;
                    break;
                }

                parent = parent.GetParent();
            }

            if (string.IsNullOrWhiteSpace(layerName))
            {
                layerName = "DefaultLayer";
            }

            // A blank tag comes from the base save's layer, then the fixed DefaultLayer tag, then
            // "id_" plus the FNV-1 hex of the name.
            if (string.IsNullOrWhiteSpace(layerTag))
            {
                var baseLayer = baseSaveDoc.FindLayer(layerName);
                layerTag = baseLayer != null && !string.IsNullOrEmpty(baseLayer.LayerTag)
                    ? baseLayer.LayerTag
                    : (layerName.Equals("DefaultLayer", StringComparison.OrdinalIgnoreCase) ? "id_5A4CBED4" : $"id_{Engine_GameHash.Fnv1(layerName):X8}");
            }

            // CompileSnapshots treats an Unknown state as "no change requested" for the record.
            loadState = GdbSaveLoadStateExtensions.ParseLoadState(loadStateMeta);
        }

        private static GdbSaveLoadState DetermineLayerLoadState(
            string layerName,
            IReadOnlyDictionary<string, LevelSceneLayerSnapshot> layerSnapshots,
            GdbSaveDocument baseSaveDoc,
            SaveMapPatch savePatch)
        {
            // 1. Check if a previous layer override exists in savePatch
            var existingPatchLayer = savePatch.Layers.FirstOrDefault(l => string.Equals(l.LayerName, layerName, StringComparison.OrdinalIgnoreCase));
            // Because CompileSnapshots records snapshot and derived-layer overrides in the save
            // patch first, this branch usually decides the state.
            if (existingPatchLayer?.LoadOverride != null && existingPatchLayer.LoadOverride != GdbSaveLoadState.Unknown)
            {
                return existingPatchLayer.LoadOverride.Value;
            }

            // 2. Check if the layer exists in our transient Godot snapshot
            if (layerSnapshots.TryGetValue(layerName, out var snapshot) && snapshot.LoadState != GdbSaveLoadState.Unknown)
            {
                return snapshot.LoadState;
            }

            // 3. Fallback to the immutable base game save layer state (if the layer didn't exist, fallback to AlwaysOn)
            var baseLayer = baseSaveDoc.FindLayer(layerName);
            return baseLayer?.LoadState ?? GdbSaveLoadState.AlwaysOn;
        }

        private static string StripHashSuffix(string nodeName)
        {
            // marker > 0 keeps a name that begins with " [0x" whole; "Crate [0x1A2B3C4D]" becomes
            // "Crate".
            var marker = nodeName.LastIndexOf(" [0x", StringComparison.OrdinalIgnoreCase);
            return marker > 0 ? nodeName[..marker].Trim() : nodeName.Trim();
        }

        private static string NormalizeSubPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            var normalized = path.Replace('\\', '/').TrimStart('/');
            if (normalized.StartsWith("game://", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("game://".Length);
            }

            if (normalized.StartsWith("data/", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("data/".Length);
            }

            return normalized;
        }

        private static GdbPatchDatabase ClonePatchDatabase(GdbPatchDatabase? source)
        {
            // A null source gives an empty database; otherwise names, aliases, entries and
            // properties are copied into new objects so the compile can edit them freely.
            var clone = new GdbPatchDatabase();
            if (source == null)
            {
                return clone;
            }

            foreach (var name in source.Names)
            {
                clone.Names[name.Key] = name.Value;
            }

            clone.Aliases.AddRange(source.Aliases);

            foreach (var entry in source.Entries)
            {
                // Each entry and property is rebuilt, so changes to the clone never reach the
                // source database.
                var clonedEntry = new GdbPatchEntry(entry.Id, entry.SchemaFlags);
                foreach (var prop in entry.Properties)
                {
                    clonedEntry.Properties.Add(new GdbPatchProperty(prop.NameHash, prop.Type, prop.Value));
                }

                clone.Entries.Add(clonedEntry);
            }

            return clone;
        }
    }
}
