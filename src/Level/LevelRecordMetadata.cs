using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Gdb;
using Peldelix.Models;

namespace Peldelix.Level
{
    /// <summary>
    /// Canonical definition of the per-node meta keys used by Peldelix.Level.
    ///
    /// A GDB record corresponds to a contiguous subtree of nodes in the
    /// running Peldelix.Level scene graph. The root of each record subtree
    /// is a Node3D and carries these meta entries; descendants are
    /// resolved by walking the tree to the nearest ancestor that has the
    /// meta set.
    ///
    /// Most keys are namespaced with a leading "gdb_" to avoid collision
    /// with anything Godot or other plugins register.
    /// </summary>
    public static class LevelRecordMetadata
    {
        /// <summary>Raw (pre-final-xor) record hash of this node. uint32.</summary>
        public const string RecordHashMeta = "record_hash";

        /// <summary>Raw parent hash. uint32. 0 for top-level records.</summary>
        public const string ParentHashMeta = "gdb_parent_hash";

        /// <summary>The entity name for this record (e.g. "PF_PolyA").</summary>
        public const string EntityNameMeta = "gdb_entity_name";

        /// <summary>Save layer that owns this record (e.g. "DefaultLayer").</summary>
        public const string LayerNameMeta = "gdb_layer_name";

        /// <summary>Save layer's per-layer XMB tag (root-parent hash).</summary>
        public const string LayerTagMeta = "gdb_layer_tag";

        /// <summary>Save-layer load state.</summary>
        public const string LayerLoadStateMeta = "gdb_layer_load";

        /// <summary>
        /// Which GDB DB this record lives in (e.g. "level", "globals", "entity").
        /// Records don't cross DBs.
        /// </summary>
        public const string SourceDbMeta = "gdb_source_db";

        /// <summary>
        /// The region-import transform to restore when the node is reset
        /// to its sealed post-bake state.
        ///
        /// Note: this meta is stored as Godot's transform in node-local
        /// space. To get region space, accumulate Node3D.Transform up the
        /// chain from the record root to the level root.
        /// </summary>
        public const string BaseTransformMeta = "gdb_base_transform";

        /// <summary>
        /// The original layer name this record was assigned in the SAVE
        /// file when it was baked into the scene. For new placements
        /// this is the layer of the insertion point.
        /// </summary>
        public const string BaseLayerNameMeta = "gdb_base_layer_name";

        /// <summary>
        /// The original save-layer load state when this record was
        /// baked. Used by the transform-reset feature to know whether
        /// the node should start out visible.
        /// </summary>
        public const string BaseLoadStateMeta = "gdb_base_layer_load";

        /// <summary>
        /// True when this record was created by the user via drag-and-drop
        /// in Peldelix-Level. New placements allow operations that import
        /// records cannot (full transform, delete-from-scene).
        /// </summary>
        public const string IsNewPlacementMeta = "gdb_is_new_placement";

        /// <summary>
        /// Node category of the record, stored explicitly so the
        /// save serializer doesn't have to reflect.
        /// </summary>
        public const string NodeCategoryMeta = "gdb_node_category";

        /// <summary>
        /// Absolute path to the source level's GDB file on disk. Needed
        /// by the move-records feature and by the save serializer.
        /// </summary>
        public const string LevelGdbPathMeta = "gdb_level_path";

        /// <summary>
        /// Absolute path to the save folder. Needed by the save
        /// serializer to find save.xml, SaveManifest, and the DBs.
        /// </summary>
        public const string LevelSavePathMeta = "gdb_save_path";

        /// <summary>Level name (derived from GDB filename without extension).</summary>
        public const string LevelNameMeta = "gdb_level_name";

        /// <summary>Currently active save scenario/branch name.</summary>
        public const string ScenarioNameMeta = "gdb_scenario_name";

        /// <summary>Semicolon-separated list of save scenarios/branches for this level.</summary>
        public const string AvailableScenariosMeta = "gdb_available_scenarios";

        /// <summary>
        /// Newline-separated list of raw record hashes that Peldelix.Level spawned for the
        /// current save branch. Save serialization uses this to preserve Dangerous Minds-only
        /// records that are not part of Fort Rox while still excluding Peldelix.Level debug helpers.
        /// </summary>
        public const string SpawnedRecordHashesMeta = "gdb_spawned_record_hashes";

        /// <summary>
        /// True when this node is a save-layer container, not an actual GDB record.
        /// Save serialization must not count these synthetic containers as real records.
        /// </summary>
        public const string IsLayerContainerMeta = "gdb_is_layer_container";

        public const string OwnerRecordHashMeta = "gdb_owner_record_hash";

        /// <summary>Human-readable one-line summary used by the inspector Summary view.</summary>
        public const string SummaryTextMeta = "gdb_summary_text";

        /// <summary>
        /// For MeshInstance3D nodes that render 3D geometry, this is set to
        /// the model path so there is always a single place to check when
        /// replacing it (model import, mod system, etc.).
        /// Format is a game-relative path with forward slashes and no leading slash,
        /// e.g. "Scenarios/Fort_Rox/Scenario_Architecture/CrabCop_Character.o2.mesh.BNK".
        /// </summary>
        public const string ModelPathMeta = "model_path";

        /// <summary>
        /// These are the values written to SourceDbMeta.
        /// </summary>
        public const string SourceDbLevel = "level";
        public const string SourceDbGlobals = "globals";
        public const string SourceDbEntity = "entity";

        // ---- Helpers -------------------------------------------------

        /// <summary>
        /// Stamps the canonical record metadata onto a node. The record's
        /// root node is the only one that gets these; descendants are
        /// identified by walking up ancestors.
        /// </summary>
        public static void StampRecordNode(
            Node3D node,
            uint recordHash,
            uint parentHash,
            string entityName,
            string layerName,
            string layerTag,
            GdbSaveLoadState loadState,
            string sourceDb,
            Transform3D baseRegionTransform,
            LevelNodeCategory category,
            bool isNewPlacement = false)
        {
            // Hashes are stored widened to long so that values above int.MaxValue keep their value
            // when stored in a Variant. The getters cast back to uint.
            node.SetMeta(RecordHashMeta, (long)recordHash);
            node.SetMeta(ParentHashMeta, (long)parentHash);
            node.SetMeta(EntityNameMeta, entityName ?? string.Empty);
            // An empty layer name falls back to "DefaultLayer". The base copy at 169 uses the same
            // fallback, so a reset restores the same layer.
            node.SetMeta(LayerNameMeta, string.IsNullOrEmpty(layerName) ? "DefaultLayer" : layerName);
            // An empty tag gets a fixed default tag that is paired with the "DefaultLayer"
            // fallback above.
            node.SetMeta(LayerTagMeta, string.IsNullOrEmpty(layerTag) ? "id_5A4CBED4" : layerTag);
            node.SetMeta(LayerLoadStateMeta, loadState.ToXmlAttribute());
            // An empty source DB defaults to "level".
            node.SetMeta(SourceDbMeta, string.IsNullOrEmpty(sourceDb) ? SourceDbLevel : sourceDb);
            node.SetMeta(BaseTransformMeta, baseRegionTransform);
            node.SetMeta(BaseLayerNameMeta, string.IsNullOrEmpty(layerName) ? "DefaultLayer" : layerName);
            // The base load state starts equal to the current load state. Only the current value
            // is meant to change after stamping.
            node.SetMeta(BaseLoadStateMeta, loadState.ToXmlAttribute());
            node.SetMeta(IsNewPlacementMeta, isNewPlacement);
            node.SetMeta(NodeCategoryMeta, (int)category);
        }

        /// <summary>
        /// Stamps a save-layer container node. These nodes are scene-tree
        /// buckets for records and must be ignored by save serialization.
        /// </summary>
        public static void StampLayerContainer(Node3D layerNode, string layerName, string layerTag, GdbSaveLoadState loadState)
        {
            // Containers get no record hash. This keeps them out of FindOwningRecordNode,
            // IsRecordNode and CollectRecordHashes.
            layerNode.SetMeta(IsLayerContainerMeta, true);
            layerNode.SetMeta(LayerNameMeta, layerName);
            layerNode.SetMeta(LayerTagMeta, layerTag);
            layerNode.SetMeta(LayerLoadStateMeta, loadState.ToXmlAttribute());
            // Containers set only the current and base load states. They have no base layer name
            // or base transform.
            layerNode.SetMeta(BaseLoadStateMeta, loadState.ToXmlAttribute());
        }

        /// <summary>True if this is a save-layer container, not a GDB record.</summary>
        public static bool IsLayerContainer(Node node)
        {
            // A meta entry that is present but false does not mark a container.
            return node != null && node.HasMeta(IsLayerContainerMeta) && node.GetMeta(IsLayerContainerMeta).AsBool();
        }

        public static uint GetRecordHash(Node node)
        {
            // A missing meta reads as 0, which is the same value IsRecordNode treats as "not a
            // record".
            return node != null && node.HasMeta(RecordHashMeta)
                ? (uint)node.GetMeta(RecordHashMeta).AsInt64()
                : 0u;
        }

        /// <summary>
        /// A missing parent hash reads as 0, the same value used for top-level records.
        /// </summary>
        public static uint GetParentHash(Node node)
        {
            return node != null && node.HasMeta(ParentHashMeta)
                ? (uint)node.GetMeta(ParentHashMeta).AsInt64()
                : 0u;
        }

        /// <summary>
        /// A missing entity name reads as an empty string, matching what StampRecordNode stores for
        /// null.
        /// </summary>
        public static string GetEntityName(Node node)
        {
            return node != null && node.HasMeta(EntityNameMeta)
                ? node.GetMeta(EntityNameMeta).AsString()
                : string.Empty;
        }

        /// <summary>Walks up until a node carrying a layer name is found.</summary>
        public static string GetLayerName(Node node)
        {
            // Null nodes, and nodes with no container ancestor, default to "DefaultLayer".
            if (node == null) return "DefaultLayer";
            // The node's own layer meta wins even if the node is not a container. An empty value
            // falls through to the ancestor walk.
            if (node.HasMeta(LayerNameMeta))
            {
                string n = node.GetMeta(LayerNameMeta).AsString();
                if (!string.IsNullOrEmpty(n)) return n;
            }
            var parent = node.GetParent();
            while (parent != null)
            {
                // Only layer-container ancestors are consulted. An ancestor record's layer meta is
                // ignored.
                if (IsLayerContainer(parent) && parent.HasMeta(LayerNameMeta))
                {
                    // A container's value is returned as stored, even when it is empty.
                    return parent.GetMeta(LayerNameMeta).AsString();
                }
                parent = parent.GetParent();
            }
            return "DefaultLayer";
        }

        public static GdbSaveLoadState GetLoadState(Node node)
        {
            // Null nodes, and nodes with no container ancestor, default to AlwaysOn.
            if (node == null) return GdbSaveLoadState.AlwaysOn;
            // Unlike GetLayerName, the node's own load-state meta is used without an emptiness
            // check.
            if (node.HasMeta(LayerLoadStateMeta))
            {
                return GdbSaveLoadStateExtensions.ParseLoadState(node.GetMeta(LayerLoadStateMeta).AsString());
            }
            var parent = node.GetParent();
            while (parent != null)
            {
                if (IsLayerContainer(parent) && parent.HasMeta(LayerLoadStateMeta))
                {
                    return GdbSaveLoadStateExtensions.ParseLoadState(parent.GetMeta(LayerLoadStateMeta).AsString());
                }
                parent = parent.GetParent();
            }
            return GdbSaveLoadState.AlwaysOn;
        }

        /// <summary>
        /// Reads the stored region-import transform of the node. Returns
        /// false (and the identity transform) when none is stored.
        ///
        /// To reset to base: set `node.Transform = BaseTransform`.
        /// </summary>
        public static bool TryGetBaseTransform(Node node, out Transform3D baseTransform)
        {
            if (node != null && node.HasMeta(BaseTransformMeta))
            {
                var v = node.GetMeta(BaseTransformMeta);
                // A meta value of any other Variant type is treated as absent, and identity is
                // returned.
                if (v.VariantType == Variant.Type.Transform3D)
                {
                    baseTransform = v.AsTransform3D();
                    return true;
                }
            }
            baseTransform = Transform3D.Identity;
            return false;
        }

        /// <summary>
        /// Walks from the given node up until it finds a Node3D that carries
        /// a record hash meta key. Returns null if none found.
        /// </summary>
        public static Node3D FindOwningRecordNode(Node startNode)
        {
            var n = startNode;
            while (n != null)
            {
                // A record hash of 0 counts as "no record". Layer containers carry no hash, so the
                // walk passes through them.
                if (n is Node3D n3 && GetRecordHash(n3) != 0)
                    return n3;
                n = n.GetParent();
            }
            return null;
        }

        /// <summary>
        /// Finds the GDB level root: the nearest Node3D (starting at the given
        /// node) carrying LevelGdbPathMeta. Returns null if not found.
        /// </summary>
        public static Node3D FindLevelRootNode(Node startNode)
        {
            var n = startNode;
            while (n != null)
            {
                if (n is Node3D n3 && n3.HasMeta(LevelGdbPathMeta))
                    return n3;
                n = n.GetParent();
            }
            return null;
        }

        /// <summary>
        /// Computes the full accumulated local transform from levelRoot's
        /// children down to <paramref name="node"/> (inclusive of node's
        /// own local transform). Assumes node is a descendant of
        /// levelRoot.
        /// </summary>
        public static Transform3D ComputeRegionTransform(Node3D node, Node3D levelRoot = null)
        {
            // The search starts at the node itself, so a node that carries LevelGdbPathMeta is its
            // own root.
            if (levelRoot == null)
                levelRoot = FindLevelRootNode(node);
            // With no level root, or when the node is the root itself, the local transform is used
            // as region space.
            if (levelRoot == null || node == levelRoot)
                return node.Transform;

            // The product starts with the node's own local transform. The level root's own
            // transform is never included.
            Transform3D accum = node.Transform;
            var p = node.GetParent();
            // If levelRoot is not an ancestor, this walks all the way to the top of the tree.
            while (p != null && p != levelRoot)
            {
                // The parent is multiplied on the left, so the ancestors nearest the root are
                // applied last. Non-Node3D ancestors add nothing to the chain.
                if (p is Node3D p3)
                    accum = p3.Transform * accum;
                p = p.GetParent();
            }
            return accum;
        }

        /// <summary>
        /// Sets the node's Transform such that its accumulated
        /// Region-space transform matches the given region transform.
        /// It adjusts by walking the local chain in the other direction.
        /// </summary>
        public static void ApplyRegionTransform(Node3D node, Transform3D desiredRegionTransform, Node3D levelRoot = null)
        {
            if (levelRoot == null)
                levelRoot = FindLevelRootNode(node);
            if (levelRoot == null || node == levelRoot)
            {
                node.Transform = desiredRegionTransform;
                return;
            }
            // If the parent is not a Node3D, the desired transform is applied directly as the
            // local transform.
            var parent = node.GetParent() as Node3D;
            if (parent != null && parent != levelRoot)
            {
                // node.Transform = inv(parentAccum) * desiredRegionTransform
                Transform3D parentAccum = ComputeRegionTransform(parent, levelRoot);
                // Cancels the accumulated parent chain. For example, if the parents add a
                // translation of (0,10,0) and the desired region origin is (0,12,0), the local
                // origin becomes (0,2,0).
                node.Transform = parentAccum.AffineInverse() * desiredRegionTransform;
            }
            else
            {
                // A parent that is the level root adds nothing, because ComputeRegionTransform
                // stops below the root. So here the local transform equals the region transform.
                node.Transform = desiredRegionTransform;
            }
        }

        /// <summary>
        /// True when a node is part of a GDB record (has a hash meta).
        /// </summary>
        public static bool IsRecordNode(Node node)
        {
            // This checks only this node and not its ancestors. Use FindOwningRecordNode to
            // resolve descendants.
            return GetRecordHash(node) != 0u;
        }

        public static bool IsRecordNode(Node node, out uint recordHash)
        {
            recordHash = GetRecordHash(node);
            return recordHash != 0u;
        }

        /// <summary>
        /// True if the transform places the node in the Abyss (far below the
        /// level) or collapses it to a degenerate basis. Save serialization
        /// and manifests should not treat such nodes as saveable level records.
        /// </summary>
        public static bool IsAbyssCulled(Transform3D transform)
        {
            // This tests the node's local transform only. A near-zero determinant also counts as
            // culled: a uniform scale of 0.04 gives a determinant of 0.000064, which is at or
            // below 0.0001.
            return transform.Origin.Y <= -9000f
                || transform.Origin.Z <= -9000f
                || Math.Abs(transform.Basis.Determinant()) <= 0.0001f;
        }

        public static bool IsAbyssCulled(Node node)
        {
            // Nodes that are not Node3D are never reported as culled.
            return node is Node3D n3 && IsAbyssCulled(n3.Transform);
        }

        /// <summary>Recursively gathers all record-root hashes in a tree.</summary>
        public static void CollectRecordHashes(Node root, ISet<uint> into, bool includeCulled = false)
        {
            if (root == null) return;
            uint h = GetRecordHash(root);
            // Only non-zero hashes are collected, and duplicates collapse in the set. The
            // recursion still descends into culled nodes, so their record children can still be
            // collected.
            if (h != 0 && (includeCulled || !IsAbyssCulled(root))) into.Add(h);
            for (int i = 0; i < root.GetChildCount(); i++)
                CollectRecordHashes(root.GetChild(i), into, includeCulled);
        }

        /// <summary>
        /// Looks on the node and its immediate children for a MODEL_PATH_META entry.
        /// For 3D geometry nodes this falls back to the MeshInstance3D.Mesh.ResourcePath.
        /// Returns the game-relative path (game://  → path without prefix).
        /// </summary>
        public static string FindModelPath(Godot.Node node)
        {
            if (node == null) return string.Empty;

            // Node itself
            if (node.HasMeta(ModelPathMeta))
            {
                var v = node.GetMeta(ModelPathMeta).AsString();
                if (!string.IsNullOrEmpty(v)) return v;
            }

            if (node is Godot.MeshInstance3D mi)
            {
                var res = mi.Mesh?.ResourcePath ?? string.Empty;
                if (Engine_BnkMeshLoader.Recognises(res))
                    return res.Substring("game://".Length);
            }

            // Walk immediate children (level_geometry nodes sometimes wrap the mesh in a child)
            int n = node.GetChildCount();
            for (int i = 0; i < n; i++)
            {
                var child = node.GetChild(i);
                // An empty model-path meta on a child does not stop the search. The child's mesh
                // is checked next.
                if (child.HasMeta(ModelPathMeta))
                {
                    var v = child.GetMeta(ModelPathMeta).AsString();
                    if (!string.IsNullOrEmpty(v)) return v;
                }
                if (child is Godot.MeshInstance3D mic)
                {
                    var res = mic.Mesh?.ResourcePath ?? string.Empty;
                    // Same prefix stripping as for the node's own mesh.
                    if (Engine_BnkMeshLoader.Recognises(res))
                        return res.Substring("game://".Length);
                }
            }

            // An empty string means that no model path was found on the node or its direct
            // children.
            return string.Empty;
        }
    }
}
