/*
 * Builds a Godot node tree of the placed entity instances for one level. Build reads the level's
 * GDB and its sibling .save file and turns the save into (record hash, name) pairs. It describes
 * each hash through a catalogue merged from the level and supplemental GDBs, then looks up the
 * hash's placement in the level GDB first and each supplemental GDB after. Each placed entity
 * becomes an Engine_EntityInstance carrying metadata, an optional animator and a light probe
 * sample. In the editor, or when editor mode is forced, nodes are grouped under a Layers node by
 * their owning save layer; otherwise they go straight under the root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;
using Godot;
using Peldelix.Animations;
using Peldelix.Game;
using Peldelix.Gdb;
using Peldelix.Level;
using Peldelix.Lighting;
using static System.Globalization.CultureInfo;

namespace Peldelix.Entities;

/// <summary>
/// Places every entity instance in a level. The save file beside the
/// level's GDB lists the entities. The GDB catalogue describes each one.
/// The level's GDB, or a supplemental GDB, supplies its placement.
/// </summary>
public static class Engine_LevelEntities
{
    public const string NodeName = "Entities";

    /// <summary>Build the entity container; null when nothing placed.</summary>
    public static Node3D? Build(LevelEntry level, Func<string,byte[]?> read, out EntityPlaceStats stats)
        => Build(level, read, probes: null, lighting: null, inspect: null, out stats);

    /// <summary>
    /// Returns null in three cases: the level GDB is missing or fails to parse, the save lists no
    /// entities, or no entity could be placed. Stats are filled in even when null is returned.
    /// </summary>
    public static Node3D? Build(LevelEntry level, Func<string,byte[]?> read, LightProbeField? probes, LightingFrame? lighting, EntityInspectData? inspect, out EntityPlaceStats stats)
    {
        stats = new EntityPlaceStats();
        var gdbBytes = Engine_LevelGdb.TryRead(level, read, out string gdbPath);
        if (gdbBytes == null || !GdbView.TryParseShared(gdbBytes, out var view, out _)) return null;
        string savePath = Engine_LevelGdb.SiblingWithExtension(gdbPath, ".save");
        var saveBytes = read(savePath);
        // Editor mode parses the full save document so each entity's owning layer can be found
        // later. The runtime path only needs the flat hash-to-name list.
        bool editorLayerSplit = Engine.IsEditorHint() || Engine_LevelScene.ForceEditorMode;
        GdbSaveDocument? saveDocument = null;
        List<KeyValuePair<uint,string>> map;
        if (editorLayerSplit)
        {
            saveDocument = Engine_GdbSaveMap.ParseDocument(saveBytes, out _);
            // latestOnly keeps one entry per entity, and the map is rebuilt in the same (hash,
            // name) shape the runtime parser gives.
            var parsedEntities = saveDocument.GetAllEntities(latestOnly: true);
            map = new List<KeyValuePair<uint,string>>(parsedEntities.Count);
            foreach (var item in parsedEntities) map.Add(new KeyValuePair<uint,string>(item.RecordHash, item.EntityName));
        }
        else
        {
            map = Engine_GdbSaveMap.Parse(saveBytes);
        }
        stats.SaveEntities = map.Count;
        if (map.Count == 0) return null;
        var gdbs = new List<byte[]?> { gdbBytes };
        var supplementalViews = new List<(string Label,GdbView View)>();
        foreach (var p in Engine_LevelProps.SupplementalGdbPaths)
        {
            // Each supplemental path adds one entry to gdbs, which is null when neither the bare
            // nor the data/ path reads. Only views that parse join supplementalViews, and they are
            // labelled with the data/ path even when the bare path was the one read.
            var bytes = read(p) ?? read("data/" + p); gdbs.Add(bytes);
            if (bytes != null && GdbView.TryParseShared(bytes, out var supplementalView, out _)) supplementalViews.Add(("data/" + p, supplementalView));
        }
        // The merged catalogue is used to describe entities and extract gameplay data. Placements
        // come only from the individual views.
        var multi = GdbMulti.Build(gdbs);
        var container = new Node3D { Name = NodeName };
        // One name set is shared by the layer nodes and the entity nodes, so names stay unique
        // across the whole tree.
        var used = new HashSet<string>();
        Node3D? editorLayersRoot = null;
        var editorLayerContainers = new Dictionary<string,Node3D>(StringComparer.Ordinal);
        // Creates the Layers root and each layer node lazily, on first use. A cached node that has
        // since been freed fails IsInstanceValid and is rebuilt instead of being reused.
        Node3D GetOrCreateEditorLayerContainer(string layerName, string layerTag, GdbSaveLoadState loadState)
        {
            string key = string.IsNullOrWhiteSpace(layerName) ? "Unassigned" : layerName;
            if (editorLayerContainers.TryGetValue(key, out var found) && GodotObject.IsInstanceValid(found)) return found;
            if (editorLayersRoot == null || !GodotObject.IsInstanceValid(editorLayersRoot))
            {
                editorLayersRoot = new Node3D { Name = "Layers" };
                container.AddChild(editorLayersRoot);
            }
            var layerNode = new Node3D { Name = UniqueName(used, key) };
            LevelRecordMetadata.StampLayerContainer(layerNode, key, layerTag, loadState);
            editorLayersRoot.AddChild(layerNode);
            editorLayerContainers[key] = layerNode;
            return layerNode;
        }
        foreach (var (hash, name) in map)
        {
            // A zero hash, or a hash the catalogue cannot describe, is skipped without being
            // counted as a creature.
            if (hash == 0 || !Engine_EntityCatalog.TryDescribe(multi, hash, out var entity)) continue;
            stats.Creatures++;
            // The level's GDB first, then the supplemental ones.
            int missingRecord=Engine_GdbPlacements.MissingRecord; var placementSource=gdbPath;
            bool resolved=Engine_GdbPlacements.TryLookupPlacement(view,hash,name,true,out var p);
            // Supplemental views are tried in list order, and the first one that resolves wins.
            // placementSource records which GDB supplied the transform.
            if(!resolved) foreach(var extra in supplementalViews) if(Engine_GdbPlacements.TryLookupPlacement(extra.View,hash,name,true,out p)){resolved=true;placementSource=extra.Label;break;}
            // An unplaced creature is counted and skipped. For the first three such creatures that
            // the level GDB does hold, every field's hash and type code is printed to help find
            // the missing transform shape.
            if (!resolved) { stats.NoTransform++; if (missingRecord!=Engine_GdbPlacements.MissingRecord) stats.CreatureMissingRecord++; else if (++stats.CreatureMissingTransform<=3 && view.TryLookup(hash,out int index)){var sb=new StringBuilder();foreach(var f in view.Fields(index))sb.Append($" {f.Hash:X8}:t{(byte)f.Type}");GD.Print($"[entities] no transform shape for '{entity.Name}' 0x{hash:X8}:{sb}");} continue; }
            if (name.Length != 0) entity.Name = name;
            string nodeLabel = name.Length != 0 ? name : entity.Name;
            var node = new Engine_EntityInstance
            {
                Name = UniqueName(used, editorLayerSplit ? $"{nodeLabel} [0x{hash:X8}]" : nodeLabel),
                Transform = Engine_LevelProps.BuildTransform(p),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.On
            };
            node.SetMeta("entity_name", entity.Name); node.SetMeta("entity_hash", $"0x{entity.EntityHash:X8}");
            var models=new Godot.Collections.Array<string>();
            // Every model hash is stored, but only the hashes that resolve to a model path go into
            // entity_models.
            var modelHashes=new Godot.Collections.Array<long>(); foreach(var mh in entity.ModelHashes)
            { modelHashes.Add((long)mh); var model=Engine_PropModelIndex.Resolve(mh,[]); if(model!=null)models.Add(model); }
            node.SetMeta("entity_models",models); node.SetMeta("entity_model_hashes",modelHashes);GC.KeepAlive(modelHashes);
            // An animator is added only when at least one model resolved. It holds 1 clip in the
            // editor or under the Android one-clip setting, and 24 clips otherwise.
            if (models.Count!=0) { node.AddChild(new Engine_EntityAnimator{Name="Animator",ClipLimit=editorLayerSplit||AndroidMemoryRelease.LevelAnimatorOneClip?1:24}); stats.Animated++; }
            var gameplay=Engine_EntityGameplay.Extract(multi,hash);
            if(gameplay!=null)
            { node.SetMeta("entity_faction",gameplay.FactionName); node.SetMeta("entity_profile",gameplay.CombatProfileName);
              node.SetMeta("entity_stats",ToDictionary(gameplay.CoreFields)); node.SetMeta("entity_combat",ToDictionary(gameplay.CombatFields)); }
            Engine_LevelBakedLighting.StoreProbeSample(node,node.Transform.Origin,probes);
            if (inspect!=null) Engine_EntityInspect.Annotate(node,hash,inspect);
            if (editorLayerSplit && saveDocument!=null)
            {
                bool hasLayerOwner = saveDocument.TryGetEntity(hash,out var _,out var owningLayer);
                // When the save document has no owning layer, the entity goes in the "Unassigned"
                // layer with that tag, and its load state is AlwaysOn.
                string layerName = hasLayerOwner && owningLayer!=null ? owningLayer.LayerName : "Unassigned";
                string layerTag = hasLayerOwner && owningLayer!=null ? owningLayer.LayerTag : "id_5A4CBED4";
                var loadState = hasLayerOwner && owningLayer!=null ? owningLayer.LoadState : GdbSaveLoadState.AlwaysOn;
                Node3D layerContainer = GetOrCreateEditorLayerContainer(layerName,layerTag,loadState);
                layerContainer.AddChild(node);
                // Metadata is stamped after the node is parented and before the load-state visuals
                // are applied.
                LevelRecordMetadata.StampRecordNode(node,hash,p.ParentHash,nodeLabel,layerName,layerTag,loadState,placementSource,node.Transform,LevelNodeCategory.CreatureOrNpc,false);
                Engine_LevelProps.ApplyEditorLoadStateVisuals(node,loadState,true);
            }
            else container.AddChild(node);
            stats.Placed++;
        }
        // The empty container is freed so that callers see null rather than a node with no
        // entities.
        if (stats.Placed == 0) { container.QueueFree(); return null; }
        return container;
    }

    private static Godot.Collections.Dictionary ToDictionary(List<KeyValuePair<string,string>> pairs)
    {
        var dictionary=new Godot.Collections.Dictionary(); foreach(var item in pairs) dictionary[item.Key]=item.Value; return dictionary;
    }
    /// <summary>
    /// Replaces any character other than letters, digits, space, '-' and '_' with '_', and trims
    /// the result. A result left empty becomes "Entity". A name that is already taken gets " (2)",
    /// " (3)" and so on: a second "Guard:Captain" becomes "Guard_Captain (2)".
    /// </summary>
    private static string UniqueName(HashSet<string> used, string raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (char ch in raw) sb.Append(char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-' || ch == '_' ? ch : '_');
        var clean = sb.ToString().Trim();
        if (clean.Length == 0) clean = "Entity";
        if (used.Add(clean)) return clean;
        for (int i = 2; ; i++) { var candidate = $"{clean} ({i})"; if (used.Add(candidate)) return candidate; }
    }
}
