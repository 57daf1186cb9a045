using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Gdb;
using Peldelix.Lighting;
using Peldelix.Models;

namespace Peldelix.Level;

/// <summary>
/// The prop build: the level's placed records (its GDB against the save beside it) and the static
/// props and foliage its .engine_level states, resolved to model files and laid out under one
/// streamer, which reads each model once the scene is up. The level's lights and effects are
/// spawned into the same container, on the props that host them.
/// </summary>
public static partial class Engine_LevelProps
{
    /// <summary>
    /// Models that rode along with a substitute, by the substitute's path: the model a level
    /// placed before the title's props seam swapped it for another.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Companions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The model placed beside <paramref name="modelPath"/> when it was substituted, or null.</summary>
    public static string? CompanionPath(string modelPath) =>
        Companions.TryGetValue(modelPath, out string? companion) ? companion : null;

    /// <summary>One resolved prop: its model, where it stands, and the record that placed it (null for none).</summary>
    private sealed class PlacedProp
    {
        public string ModelPath = string.Empty;
        public Transform3D Transform;
        public GdbPlacement? Placement;
    }

    /// <summary>One .engine_level block whose model resolved, with its instances' transforms.</summary>
    private sealed class StatedBlock
    {
        public EngineLevelBlock Block = null!;
        public string ModelPath = string.Empty;
        public string ShadowModelPath = string.Empty;
        public bool Foliage;
        public readonly List<EngineLevelInstance> Instances = new();
        public readonly List<Transform3D> Transforms = new();
    }

    /// <summary>What the props of a level resolve to, before any node is made.</summary>
    private sealed class Collected
    {
        public string GdbPath = string.Empty;
        public GdbView View = null!;
        public List<GdbView> Supplemental = null!;
        public List<GdbPlacement> Placements = null!;
        public List<SaveEntity> SaveEntities = null!;
        public readonly List<PlacedProp> Props = new();
        public readonly Dictionary<uint, string> ModelPaths = new();
        public readonly List<StatedBlock> Blocks = new();
    }

    /// <summary>
    /// Builds the level's props. Null when the level has no parsable GDB or nothing resolved. With
    /// applyBakes the snapshot carries what the static lighting bake needs from them; otherwise
    /// it is null and a bake reads the level again.
    /// </summary>
    public static Node3D? Build(LevelEntry level, Func<string, byte[]?> read, LightProbeField? probes,
        LightingFrame? lighting, LightmapContainer? lightmaps, EntityInspectData? inspect,
        List<GdbView>? supplementalViews, bool applyBakes,
        out StaticLightingBakeSnapshot? snapshot, out PropBuildStats stats)
    {
        stats = new PropBuildStats();
        snapshot = null;
        Collected? collected = Collect(level, read, supplementalViews, stats);
        if (collected == null)
            return null;

        var container = new Engine_PropStreamer { Name = "Props" };
        // The streamer reads the level's bake container through this path.
        container.SetMeta("level_gdb", collected.GdbPath);
        // The save layer of each record, and the layers that are always on, so copies can be
        // gated by their layer.
        var layerRecords = new List<long>();
        var layerKeys = new List<long>();
        var alwaysOn = new HashSet<long>();
        foreach (SaveEntity entity in collected.SaveEntities)
        {
            if (entity.Record == 0 || entity.LayerHash == 0)
                continue;
            layerRecords.Add(entity.Record);
            layerKeys.Add(entity.LayerHash);
            if (entity.LayerAlwaysOn)
                alwaysOn.Add(entity.LayerHash);
        }
        container.SetMeta("layer_records", layerRecords.ToArray());
        container.SetMeta("layer_keys", layerKeys.ToArray());
        container.SetMeta("layer_alwayson", new List<long>(alwaysOn).ToArray());

        var hosts = new Dictionary<uint, Node3D>();
        foreach (PlacedProp prop in collected.Props)
        {
            var node = new MeshInstance3D { Name = NameOf(prop.ModelPath), Transform = prop.Transform };
            node.SetMeta(Engine_PropStreamer.ModelPathMeta, prop.ModelPath);
            if (prop.Placement is { } placement)
            {
                node.SetMeta(Engine_PropStreamer.RecordMeta, (long)placement.Hash);
                if (Engine_GdbPlacements.UsesDisplacement(collected.View, placement.Hash))
                    Engine_ClassicDisplacement.NoteRecord(placement.Hash);
                // The first prop of a record hosts the emitters mounted on it.
                hosts.TryAdd(placement.Hash, node);
                if (inspect != null)
                    Engine_EntityInspect.Annotate(node, placement.Hash, inspect);
            }
            Engine_LevelBakedLighting.StoreProbeSample(node, prop.Transform.Origin, probes);
            container.AddChild(node);
            stats.Instances++;
        }

        foreach (StatedBlock stated in collected.Blocks)
        {
            PropModelClass modelClass = Engine_PropDrawRange.ClassOf(stated.ModelPath);
            stats.Blocks++;
            // A lone instance, or one whose authored bake the streamer will apply by its key,
            // stands as its own node: the streamer bakes single props only.
            if (!stated.Foliage && (stated.Instances.Count == 1 || (lightmaps != null && !Engine_LightingFrame.ModernModel)))
            {
                for (int i = 0; i < stated.Instances.Count; i++)
                {
                    EngineLevelInstance instance = stated.Instances[i];
                    var node = new MeshInstance3D { Name = NameOf(stated.ModelPath), Transform = stated.Transforms[i] };
                    node.SetMeta(Engine_PropStreamer.ModelPathMeta, stated.ModelPath);
                    // Kept as hex text: the key's high byte reads negative as an Int64.
                    if (lightmaps != null && instance.Hash != 0)
                        node.SetMeta("bake_key", $"0x{instance.Hash:X16}");
                    if (instance.Casting == 0)
                        node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                    Engine_PropDrawRange.Stamp(node, StatedRange.FromStatic(instance.Values), modelClass,
                        PropRole.Main, false, 0f);
                    Engine_LevelBakedLighting.StoreProbeSample(node, stated.Transforms[i].Origin, probes);
                    container.AddChild(node);
                    stats.Instances++;
                }
                stats.SingleInstances++;
                continue;
            }

            container.AddChild(Batch(stated, modelClass));
            stats.BatchedInstances++;
            stats.Instances += stated.Instances.Count;
        }

        Engine_LevelLights.Spawn(container, collected.View, collected.Supplemental, collected.Placements,
            collected.ModelPaths, out List<Engine_LevelLights.ResolvedLightInstance> resolvedLights,
            out HashSet<uint> lightHosts);
        Engine_LevelFx.Spawn(container, collected.View, collected.Supplemental, collected.Placements,
            collected.ModelPaths, hosts, probes);

        // The snapshot is taken only for a bake that will run off it.
        if (applyBakes)
            snapshot = Snapshot(collected, lightHosts, resolvedLights);
        if (container.GetChildCount() == 0)
        {
            container.QueueFree();
            return null;
        }
        return container;
    }

    /// <summary>
    /// The level's static props and lights as the bake reads them, without building a scene.
    /// False when the level has no parsable GDB or no prop resolved.
    /// </summary>
    public static bool TryCollectStaticGeometryAndLights(LevelEntry level, Func<string, byte[]> read,
        out List<StaticShadowPropBlock> propBlocks, out HashSet<uint> lightHosts,
        out HashSet<string> lightHostModels, out List<Engine_LevelLights.ResolvedLightInstance> resolvedLights,
        out string gdbPath)
    {
        propBlocks = new List<StaticShadowPropBlock>();
        lightHosts = new HashSet<uint>();
        lightHostModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        resolvedLights = new List<Engine_LevelLights.ResolvedLightInstance>();
        gdbPath = string.Empty;

        Collected? collected = Collect(level, p => read(p), null, new PropBuildStats());
        if (collected == null)
            return false;
        gdbPath = collected.GdbPath;
        var hosts = new HashSet<uint>();
        List<Engine_LevelLights.ResolvedLightInstance> lights = Engine_LevelLights.ResolvePlacements(collected.View,
            collected.Supplemental, collected.Placements, collected.ModelPaths, hosts, out _, out _);
        StaticLightingBakeSnapshot snapshot = Snapshot(collected, hosts, lights);
        propBlocks = snapshot.PropBlocks;
        lightHosts = snapshot.LightHosts;
        lightHostModels = snapshot.LightHostModels;
        resolvedLights = snapshot.ResolvedLights;
        return propBlocks.Count != 0;
    }

    /// <summary>
    /// Reads the level's GDB, save and .engine_level and resolves every prop they place. Null
    /// without a parsable GDB.
    /// </summary>
    private static Collected? Collect(LevelEntry level, Func<string, byte[]?> read, List<GdbView>? supplementalViews,
        PropBuildStats stats)
    {
        byte[] gdbBytes = Engine_LevelGdb.TryRead(level, p => read(p)!, out string gdbPath);
        if (gdbBytes == null || !GdbView.TryParseShared(gdbBytes, out GdbView view, out _))
            return null;

        var collected = new Collected
        {
            GdbPath = gdbPath,
            View = view,
            Supplemental = supplementalViews ?? LoadSupplementalViews(read),
        };
        collected.SaveEntities = Engine_GdbSaveMap.ParseEntities(
            read(Engine_LevelGdb.SiblingWithExtension(gdbPath, ".save"))!, out _);
        var saveMap = new List<KeyValuePair<uint, string>>(collected.SaveEntities.Count);
        foreach (SaveEntity entity in collected.SaveEntities)
            saveMap.Add(new KeyValuePair<uint, string>(entity.Record, entity.Name));
        stats.SaveEntities = saveMap.Count;
        collected.Placements = Engine_GdbPlacements.Parse(view, saveMap);
        var views = new List<GdbView>(collected.Supplemental.Count + 1) { view };
        views.AddRange(collected.Supplemental);
        GdbMulti multi = GdbMulti.Build(views);

        // Save entities the level's own database does not place are looked up in the
        // supplemental ones, split per model as Parse splits them.
        var found = new HashSet<uint>();
        foreach (GdbPlacement placement in collected.Placements)
            found.Add(placement.Hash);
        foreach (var (hash, name) in saveMap)
        {
            if (hash == 0 || found.Contains(hash))
                continue;
            foreach (GdbView extra in collected.Supplemental)
            {
                if (!Engine_GdbPlacements.TryLookupPlacement(extra, hash, name, name.Length > 0, out GdbPlacement? hit))
                    continue;
                stats.SupplementalHits++;
                found.Add(hash);
                if (hit!.ModelPathHashes.Count <= 1)
                {
                    collected.Placements.Add(hit);
                    break;
                }
                foreach (uint modelHash in hit.ModelPathHashes)
                {
                    GdbPlacement copy = hit.Clone();
                    copy.ModelPathHash = modelHash;
                    copy.ModelPathHashes = new() { modelHash };
                    collected.Placements.Add(copy);
                }
                break;
            }
        }

        Engine_TitleProps title = Engine_TitleGame.Active.Props;
        bool levelPlacesBase = title.PlacesSubstitutedBase(collected.Placements);
        // The same mesh through the same transform is placed once.
        var placed = new HashSet<(string, Vector3I)>();
        foreach (GdbPlacement placement in collected.Placements)
        {
            stats.Placements++;
            // Creatures are the entities' to place.
            if (Engine_EntityCatalog.TryDescribe(multi, placement.Hash, out _))
            {
                stats.RejectedCharacter++;
                continue;
            }
            if (placement.SkeletonFileHash != 0)
            {
                stats.Skeletal++;
                continue;
            }

            var modelHashes = new List<uint>(1);
            string? shellPath = null;
            if (placement.ModelPathHash != 0)
            {
                modelHashes.Add(placement.ModelPathHash);
            }
            else
            {
                stats.NoModelHash++;
                if (placement.StatesAppearance)
                    stats.NoModelHashWithAppearance++;
                // A template in another database may name the model the record inherits.
                modelHashes = Engine_EntityModels.ForEntity(multi, placement.Hash);
                if (modelHashes.Count != 0)
                {
                    stats.SupplementalModelFills++;
                }
                else
                {
                    // A few shells are placed without a hash; the title names their model.
                    shellPath = title.NoHashShellModel(Engine_PropModelIndex.EntityKey(placement.EntityName)) is { } shell
                        ? Engine_PropModelIndex.ResolveByPath(shell)
                        : null;
                    if (shellPath != null)
                        stats.Shells++;
                    // Else the title's curated model for the record's parent, or for its key.
                    else if ((Engine_TitleGame.Active.CuratedModelForParent(placement.ParentHash)
                                 ?? Engine_TitleGame.Active.CuratedModelForKey(Engine_PropModelIndex.EntityKey(placement.EntityName)))
                             is { } curated && Engine_PropModelIndex.ResolveByPath(curated) is { } curatedPath)
                    {
                        shellPath = curatedPath;
                        stats.CuratedMatched++;
                    }
                    else
                        continue;
                }
            }

            Transform3D transform = BuildTransform(placement);
            if (shellPath != null)
                PlaceModel(placement, shellPath, transform);
            foreach (uint modelHash in modelHashes)
            {
                string? modelPath = Engine_PropModelIndex.Resolve(modelHash);
                if (modelPath == null)
                {
                    stats.UnresolvedModel++;
                    continue;
                }
                PlaceModel(placement, modelPath, transform);
            }
        }

        CollectLayoutChildren(collected, placed, stats);
        CollectEngineLevel(level, read, collected, placed, stats);
        return collected;

        // One model of a record, with whatever the title's props seam swaps in or adds to it.
        void PlaceModel(GdbPlacement placement, string modelPath, Transform3D transform)
        {
            string? substitute = title.SubstituteModel(placement, placement.EntityName, modelPath, levelPlacesBase,
                out string? companion);
            if (substitute != null && !title.RejectSubstitute(placement.EntityName, substitute))
            {
                if (companion != null)
                {
                    Companions[substitute] = companion;
                    if (Place(collected, placed, companion, transform, placement))
                        stats.Companions++;
                }
                modelPath = substitute;
            }

            // Entered even where the model already stands there: the record's lights and effects
            // find their attachment points on it.
            collected.ModelPaths.TryAdd(placement.Hash, modelPath);
            if (!Place(collected, placed, modelPath, transform, placement))
            {
                stats.DuplicateTransform++;
                return;
            }

            foreach (string part in title.CompanionParts(modelPath, out _))
                if (Engine_PropModelIndex.ResolveByPath(part) is { } partPath
                    && Place(collected, placed, partPath, transform, placement))
                    stats.Companions++;
        }
    }

    /// <summary>
    /// The doors, windows, signs and lamps a placed building shell lays out in its .gmd sidecar,
    /// placed through the shell's transform. They carry no record of their own.
    /// </summary>
    private static void CollectLayoutChildren(Collected collected, HashSet<(string, Vector3I)> placed,
        PropBuildStats stats)
    {
        int shells = collected.Props.Count;
        for (int i = 0; i < shells; i++)
        {
            PlacedProp shell = collected.Props[i];
            if (!Engine_GmdLayout.IsShellParent(shell.ModelPath))
                continue;
            byte[]? sidecar = Engine_BnkMeshLoader.ReadBytes(shell.ModelPath + ".gmd");
            if (sidecar == null)
            {
                stats.GmdSidecarsMissing++;
                continue;
            }
            stats.GmdSidecarsLoaded++;
            foreach (GmdLayoutChild child in Engine_GmdLayout.Parse(sidecar))
            {
                string? path = LayoutChildPath(child);
                if (path == null)
                {
                    stats.GmdChildrenMissing++;
                    continue;
                }
                if (Engine_GmdLayout.ShouldEmit(child.AssetKey, path)
                    && Place(collected, placed, path, shell.Transform * child.Local, null))
                    stats.GmdChildren++;
            }
        }
    }

    /// <summary>A layout child's model: the game path its entry names, else the first model its key names.</summary>
    private static string? LayoutChildPath(GmdLayoutChild child)
    {
        const string instance = "Layout.Instance.";
        int at = child.RawPath.IndexOf(instance, StringComparison.OrdinalIgnoreCase);
        string gamePath = at < 0 ? child.RawPath : child.RawPath[(at + instance.Length)..];
        if (Engine_PropModelIndex.ResolveByPath(gamePath) is { } resolved)
            return resolved;
        IReadOnlyList<PropModelAsset> byKey = Engine_PropModelIndex.ByCompactKey(child.AssetKey);
        return byKey.Count == 0 ? null : byKey[0].VirtualPath;
    }

    /// <summary>Adds one prop unless the same model already stands at the same spot.</summary>
    private static bool Place(Collected collected, HashSet<(string, Vector3I)> placed, string modelPath,
        Transform3D transform, GdbPlacement? placement)
    {
        if (!placed.Add((NormalisePath(modelPath), SpotOf(transform.Origin))))
            return false;
        collected.Props.Add(new PlacedProp { ModelPath = modelPath, Transform = transform, Placement = placement });
        return true;
    }

    /// <summary>A position rounded to the centimetre, so one spot compares equal however it was read.</summary>
    private static Vector3I SpotOf(Vector3 origin) =>
        new((int)MathF.Round(origin.X * 100f), (int)MathF.Round(origin.Y * 100f), (int)MathF.Round(origin.Z * 100f));

    /// <summary>The static prop (type 2) and foliage (type 21) blocks of the level's .engine_level.</summary>
    private static void CollectEngineLevel(LevelEntry level, Func<string, byte[]?> read, Collected collected,
        HashSet<(string, Vector3I)> placed, PropBuildStats stats)
    {
        string enginePath = Engine_LevelGdb.EngineLevelPath(level, p => read(p)!, collected.GdbPath);
        byte[]? bytes = enginePath.Length == 0 ? null : read(enginePath) ?? read("data/" + enginePath);
        if (bytes == null)
            return;
        EngineLevelFile file = Engine_EngineLevelFile.Parse(bytes);
        stats.EngineLevelError = file.Error;
        stats.EngineLevelType21Blocks = file.Type21Blocks;

        foreach (EngineLevelBlock block in file.PropBlocks)
        {
            stats.EngineLevelBlocks++;
            string? modelPath = Engine_PropModelIndex.ResolveByPath(block.ModelPath);
            if (modelPath == null)
            {
                stats.EngineLevelUnresolved++;
                continue;
            }
            var stated = new StatedBlock
            {
                Block = block,
                ModelPath = modelPath,
                ShadowModelPath = Engine_PropModelIndex.ResolveByPath(block.ShadowModelPath) ?? string.Empty,
            };
            foreach (EngineLevelInstance instance in block.Instances)
            {
                Transform3D transform = InstanceTransform(instance);
                // A prop the GDB already placed is not placed again.
                if (!placed.Add((NormalisePath(modelPath), SpotOf(transform.Origin))))
                {
                    stats.EngineLevelDuplicate++;
                    continue;
                }
                stated.Instances.Add(instance);
                stated.Transforms.Add(transform);
            }
            stats.EngineLevelInstances += stated.Instances.Count;
            if (stated.Instances.Count != 0)
                collected.Blocks.Add(stated);
        }

        foreach (EngineLevelBlock block in file.FoliageBlocks)
        {
            string? modelPath = Engine_PropModelIndex.ResolveByPath(block.ModelPath);
            if (modelPath == null)
            {
                stats.FoliageUnresolved++;
                continue;
            }
            var stated = new StatedBlock { Block = block, ModelPath = modelPath, Foliage = true };
            foreach (EngineLevelInstance instance in block.Instances)
            {
                stated.Instances.Add(instance);
                stated.Transforms.Add(InstanceTransform(instance));
            }
            stats.FoliageBlocks++;
            stats.FoliageInstances += stated.Instances.Count;
            collected.Blocks.Add(stated);
        }
    }

    /// <summary>
    /// An .engine_level instance in Godot space: its position (slots 0 to 2) and its scale (slots 9
    /// to 11) through the Y/Z swap, turned by its full rotation where one is stated, or by its
    /// heading (sine and cosine in slots 6 and 7).
    /// </summary>
    private static Transform3D InstanceTransform(EngineLevelInstance instance)
    {
        float[] v = instance.Values;
        Vector3 origin = GdbTransformMath.ToGodotPosition(v[0], v[1], v[2]);
        if (instance.Rotation is { } q)
        {
            Basis rotation = GdbTransformMath.QuaternionBasis(q.X, q.Y, q.Z, q.W, 1f);
            return new Transform3D(rotation * Basis.FromScale(new Vector3(v[9], v[11], v[10])), origin);
        }
        float sin = v[6], cos = v[7];
        if (!float.IsFinite(sin) || !float.IsFinite(cos) || sin * sin + cos * cos < 1e-6f)
        {
            sin = 0f;
            cos = 1f;
        }
        return new Transform3D(GdbTransformMath.YawScaleBasis(sin, cos, v[9], v[11], v[10]), origin);
    }

    /// <summary>
    /// One batch for a block's instances: the transforms recorded for the bounds and the shadow
    /// twin, the instances' spot and spread for the streamer's reach, and the block's stated range.
    /// </summary>
    private static MultiMeshInstance3D Batch(StatedBlock stated, PropModelClass modelClass)
    {
        Transform3D[] transforms = stated.Transforms.ToArray();
        var batch = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            InstanceCount = transforms.Length,
        };
        // One upload of every transform, twelve floats each.
        var buffer = new float[transforms.Length * 12];
        var bounds = new Aabb(transforms[0].Origin, Vector3.Zero);
        for (int i = 0; i < transforms.Length; i++)
        {
            Engine_PropShadow.WriteSlot(buffer, i * 12, transforms[i]);
            bounds = bounds.Expand(transforms[i].Origin);
        }
        batch.Buffer = buffer;
        Engine_PropShadow.RecordBuilt(batch, transforms);
        // The batch reaches as far as its farthest instance from its centre.
        Vector3 centre = bounds.GetCenter();
        float spread = 0f;
        foreach (Transform3D transform in transforms)
            spread = MathF.Max(spread, transform.Origin.DistanceTo(centre));
        batch.CustomAabb = bounds;

        var node = new MultiMeshInstance3D { Name = NameOf(stated.ModelPath), Multimesh = batch };
        node.SetMeta(Engine_PropStreamer.ModelPathMeta, stated.ModelPath);
        node.SetMeta(Engine_PropStreamer.BatchBoundsMeta, bounds);
        node.SetMeta(Engine_PropStreamer.BatchSpreadMeta, spread);
        // Foliage states its casting per block, a static block per instance: the batch casts unless none of them does.
        if (stated.Foliage ? stated.Block.Casting == 0 : stated.Instances.TrueForAll(instance => instance.Casting == 0))
            node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        StatedRange range = stated.Foliage
            ? StatedRange.FromFoliage(stated.Block.DrawDistance, stated.Block.FadeFraction)
            : StatedRange.FromStatic(stated.Instances[0].Values);
        Engine_PropDrawRange.Stamp(node, range, modelClass, PropRole.Main, false, spread);
        return node;
    }

    /// <summary>The snapshot the static lighting bake takes from the collected props and lights.</summary>
    private static StaticLightingBakeSnapshot Snapshot(Collected collected, HashSet<uint> lightHosts,
        List<Engine_LevelLights.ResolvedLightInstance> resolvedLights)
    {
        var snapshot = new StaticLightingBakeSnapshot { GdbPath = collected.GdbPath };
        var byModel = new Dictionary<string, StaticShadowPropBlock>(StringComparer.OrdinalIgnoreCase);
        foreach (PlacedProp prop in collected.Props)
        {
            if (!byModel.TryGetValue(prop.ModelPath, out StaticShadowPropBlock? block))
            {
                block = new StaticShadowPropBlock
                {
                    ModelPath = prop.ModelPath,
                    ModelClass = Engine_PropDrawRange.ClassOf(prop.ModelPath),
                };
                byModel.Add(prop.ModelPath, block);
                snapshot.PropBlocks.Add(block);
            }
            block.Instances.Add(prop.Transform);
            block.InstanceHashes.Add(prop.Placement?.Hash ?? 0u);
            block.InstanceCasting.Add(3);
        }

        foreach (StatedBlock stated in collected.Blocks)
        {
            var block = new StaticShadowPropBlock
            {
                ModelPath = stated.ModelPath,
                ShadowModelPath = stated.ShadowModelPath,
                ModelClass = Engine_PropDrawRange.ClassOf(stated.ModelPath),
                Foliage = stated.Foliage,
            };
            for (int i = 0; i < stated.Instances.Count; i++)
            {
                block.Instances.Add(stated.Transforms[i]);
                block.InstanceHashes.Add(0u);
                block.InstanceCasting.Add(stated.Foliage ? stated.Block.Casting : stated.Instances[i].Casting);
            }
            snapshot.PropBlocks.Add(block);
        }

        snapshot.LightHosts.UnionWith(lightHosts);
        foreach (uint host in lightHosts)
            if (collected.ModelPaths.TryGetValue(host, out string? model))
                snapshot.LightHostModels.Add(model);
        snapshot.ResolvedLights.AddRange(resolvedLights);
        return snapshot;
    }
}
