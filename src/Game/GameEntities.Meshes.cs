/*
 * Resolves the meshes that game entities are drawn with and keeps their per-instance render state
 * in step. Part lists, morph targets and texture layers are read from the host through HostBridge,
 * cached per address, and read again only when Due reports the address due. Resolve turns single
 * model hashes into meshes and ComposeParts turns part lists into composite meshes; both hand
 * loading to _retirementWorkers and return null until a later call finds the finished mesh in
 * their caches. ResolveMultiMesh leaves interior meshes in _interiorMeshesPending for
 * SyncInteriorMesh to attach as a child node. NoteStill moves still entities into a shared
 * Engine_EntityBatches node, and Unbatch takes them back out.
 */
namespace Peldelix.Game;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldelix;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Hero;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;
using Peldelix.Physics;
using Godot;
using static Peldelix.Host.HostBridge;

/// <summary>The game's entities — the things in a level that move while playing — drawn from the
/// guest's own scene.</summary>
public partial class GameEntities : Node3D
{
    /// <summary>Lights an entity, its cloth and its interior child from the current level lighting.</summary>
    private static void LightEntity(GeometryInstance3D node)
    {
        // The node, its cloth and its interior child get the same sky lighting; when no sky
        // environment is current, null lighting is passed to each call.
        Engine_LevelBakedLighting.ApplyInstanceLighting(node,
            Engine_SkyEnvironmentNode.Current?.Lighting);
        if (Engine_ClothBody.Of(node) is { } cloth)
        {
            Engine_LevelBakedLighting.ApplyInstanceLighting(cloth,
                Engine_SkyEnvironmentNode.Current?.Lighting);
        }

        if (node.GetNodeOrNull<GeometryInstance3D>(InteriorChildName) is { } interior)
        {
            Engine_LevelBakedLighting.ApplyInstanceLighting(interior,
                Engine_SkyEnvironmentNode.Current?.Lighting);
        }
    }

    /// <summary>Lights an entity from the baked lighting sampled at its position inside the level.</summary>
    private static void RelightEntity(Node3D node)
    {
        // Does nothing unless there is a current sky whose parent is a Node3D and the node is a
        // GeometryInstance3D; priorLighting is that same node after the type check.
        if (Engine_SkyEnvironmentNode.Current is not { } sky ||
            sky.GetParent() is not Node3D levelRoot ||
            node is not GeometryInstance3D priorLighting)
        {
            return;
        }

        // Converts the world position into the level root's local space, so LightEntityAt gets
        // level coordinates; for example, with the level root translated by (10,0,0), a node at
        // world (12,0,0) samples at (2,0,0).
        Vector3 levelPosition = levelRoot.GlobalTransform.AffineInverse()
            * node.GlobalPosition;
        Engine_LevelBakedLighting.LightEntityAt(priorLighting, levelPosition,
            sky.Lighting);
        // Cloth and the interior child are sampled at the owner's position, not at their own.
        if (Engine_ClothBody.Of(node) is { } cloth)
        {
            Engine_LevelBakedLighting.LightEntityAt(cloth, levelPosition, sky.Lighting);
        }
        if (node.GetNodeOrNull<GeometryInstance3D>(InteriorChildName) is { } interior)
        {
            Engine_LevelBakedLighting.LightEntityAt(interior, levelPosition, sky.Lighting);
        }
    }

    /// <summary>The entity's expression parts, cached per address and unique id.</summary>
    private uint[] EyesOf(uint address, ulong uniqueId)
    {
        // A cache hit needs the same unique id, so a reused address holding a new entity always
        // queries again. A non-empty list is refreshed each time Due fires. An empty list is kept
        // until the unique id changes.
        if (_eyes.TryGetValue(address, out var held) && held.UniqueId == uniqueId &&
            (held.Eyes.Length == 0 || !Due(address, 30)))
        {
            return held.Eyes;
        }

        // The observed count the host reports is discarded here.
        uint[] eyes = HostBridge.GetEntityMorphParts(address, out _);
        // Empty results are stored too; the check above makes them last for this unique id.
        _eyes[address] = (uniqueId, eyes);
        return eyes;
    }

    /// <summary>The model's own parts and the head — the naked body's tuple, queried once.</summary>
    private uint[] BodyAndEyes(uint address, uint modelHash, uint[] eyes)
    {
        // Eyes is compared by reference, so the combined array is reused only while EyesOf keeps
        // returning the same cached array instance; a fresh query rebuilds it even if its contents
        // are equal.
        if (_bodyAndEyes.TryGetValue(address, out var held) && held.Model == modelHash &&
            held.Eyes == eyes)
        {
            return held.Combined;
        }

        // The model hash comes first, then the eye parts; modelHash 7 with eyes {3,4} gives
        // {7,3,4}, and empty eyes give just {7}.
        uint[] combined = new uint[eyes.Length + 1];
        combined[0] = modelHash;
        eyes.CopyTo(combined, 1);
        _bodyAndEyes[address] = (modelHash, eyes, combined);
        return combined;
    }

    /// <summary>One entity rendered from all of the parts its render-component assignments name.</summary>
    private Mesh ResolveComposite(uint address, out bool hasParts)
    {
        uint[] parts;
        int observed = 0;
        // Cached parts are reused while the address is not due; observed stays 0 on that path, so
        // _builtParts only grows on fresh host queries.
        if (!Due(address, 30) &&
            _compositeParts.TryGetValue(address, out var held))
        {
            parts = held;
        }
        else
        {
            parts = HostBridge.GetEntityMorphParts(address, out observed);
            _compositeParts[address] = parts;
        }

        // hasParts false with null separates "nothing to draw" from the null that ComposeHeld can
        // return below while a composite is still building.
        if (parts.Length == 0)
        {
            hasParts = false;
            return null;
        }

        hasParts = true;
        _builtParts += observed;
        // ComposeHeld uses tan 0.5 for all but the Scout and Materialise principals, which take
        // ManualTan(1) and ManualTan(2); when ComposeParts has no mesh yet, it falls back to the
        // mesh held in _nodeMesh for the address.
        return ComposeHeld(address, parts);
    }

    /// <summary>The entity's mesh composed from the given parts.</summary>
    private Mesh ComposeHeld(uint address, uint[] parts) =>
        ComposeParts(parts, TextureLayersOf(address), PartMorphsOf(address),
            address == _principals.Scout
                ? Engine_TitleGame.Active.ManualTan(1)
                : address == _principals.Materialise
                    ? Engine_TitleGame.Active.ManualTan(2)
                    : 0.5f) ??
               _nodeMesh.GetValueOrDefault(address);

    /// <summary>The entity's per-part target lists, cached per address.</summary>
    private GuestPartMorph[] PartMorphsOf(uint address)
    {
        // The morph preview hero bypasses the cache and queries the host on every call; other
        // entities reuse the cache while not due.
        if (address != _morphPreviewHero && !Due(address, 30) &&
            _partMorphs.TryGetValue(address, out var held))
        {
            return held.Morphs;
        }

        bool hasPrior = _partMorphs.TryGetValue(address, out var prior);
        // The held generation and morphs are handed to the host call, or null for both when
        // nothing is held yet.
        GuestPartMorph[] built = HostBridge.GetEntityPartMorphs(
            address,
            out uint gen,
            hasPrior ? prior.Generation : (uint?)null,
            hasPrior ? prior.Morphs : null);
        // When the generation and length match, the held array is returned and kept, and built is
        // dropped; only a changed generation or count replaces the entry. Contents are not
        // compared.
        if (_partMorphs.TryGetValue(address, out var previous) &&
            previous.Generation == gen && previous.Morphs.Length == built.Length)
        {
            return previous.Morphs;
        }
        _partMorphs[address] = (gen, built);
        return built;
    }

    /// <summary>The entity's texture layers, the morph list's texture-side twin.</summary>
    private GuestTextureComposite[] TextureLayersOf(uint address)
    {
        // Same caching as PartMorphsOf, except no prior state is passed to the host.
        if (address != _morphPreviewHero && !Due(address, 30) &&
            _textureLayers.TryGetValue(address, out var held))
        {
            return held.Layers;
        }

        GuestTextureComposite[] built = HostBridge.GetEntityTextureLayers(address, out uint gen);
        if (_textureLayers.TryGetValue(address, out var previous) &&
            previous.Generation == gen && previous.Layers.Length == built.Length)
        {
            return previous.Layers;
        }
        _textureLayers[address] = (gen, built);
        return built;
    }

    /// <summary>An entity's covering as one host mesh, with its interior parts split off.</summary>
    private Mesh ResolveMultiMesh(uint address, out bool hasParts)
    {
        uint[] bodyParts;
        uint[] interiorParts;
        int observed = 0;
        // On a cache hit, observed is rebuilt as the body plus interior count, so _multiMeshParts
        // grows on every call here, not only on fresh queries.
        if (!Due(address, 30) &&
            _multiMeshSplit.TryGetValue(address, out var held))
        {
            bodyParts = held.Body;
            interiorParts = held.Interior;
            observed = bodyParts.Length + interiorParts.Length;
        }
        else
        {
            uint[] parts = HostBridge.GetEntityMeshParts(address, out observed);
            // The interior list is only asked for when the entity has parts at all.
            uint[] interiorAll = parts.Length > 0
                ? HostBridge.GetEntityInteriorMeshes(address)
                : Array.Empty<uint>();
            if (interiorAll.Length == 0)
            {
                bodyParts = parts;
                interiorParts = Array.Empty<uint>();
            }
            else
            {
                var body = new List<uint>(parts.Length);
                var interior = new List<uint>(interiorAll.Length);
                // Splits parts while keeping their order, with a linear search per part; parts
                // {A,B,C} with interiorAll {C,D} give body {A,B} and interior {C}, and D is
                // ignored because it is not a part.
                for (int i = 0; i < parts.Length; i++)
                {
                    uint part = parts[i];
                    if (Array.IndexOf(interiorAll, part) >= 0) interior.Add(part);
                    else body.Add(part);
                }

                bodyParts = body.ToArray();
                interiorParts = interior.ToArray();
            }

            // The raw list is kept in _meshParts alongside the split.
            _meshParts[address] = parts;
            _multiMeshSplit[address] = (bodyParts, interiorParts);
        }

        // Every path here that yields no pending interior removes the address from
        // _interiorMeshesPending, which makes SyncInteriorMesh free any existing interior child.
        if (bodyParts.Length == 0 && interiorParts.Length == 0)
        {
            _interiorMeshesPending.Remove(address);
            hasParts = false;
            return null;
        }

        hasParts = true;
        _multiMeshParts += observed;
        // With only interior parts, they become the entity's main mesh and no child is needed.
        if (bodyParts.Length == 0)
        {
            _interiorMeshesPending.Remove(address);
            return ComposeParts(interiorParts);
        }

        Mesh bodyMesh = ComposeParts(bodyParts);
        if (interiorParts.Length == 0)
        {
            _interiorMeshesPending.Remove(address);
            return bodyMesh;
        }

        Mesh interiorMesh = ComposeParts(interiorParts);
        // On this path _interiorMeshesPending is left as it was, so an interior from an earlier
        // call stays pending.
        if (bodyMesh == null || interiorMesh == null)
        {
            return null; // Composite job in flight; retry with the same complete relationship.
        }
        _interiorMeshesPending[address] = interiorMesh;
        return bodyMesh;
    }

    /// <summary>The entity's interior child: created when a mesh is pending, replaced when the mesh
    /// changes, removed when nothing is pending.</summary>
    private void SyncInteriorMesh(in GuestEntity entity, MeshInstance3D node,
        bool adopted)
    {
        uint address = entity.Address;
        // With nothing pending, the tracked child is dropped from _interiorNodes; it is released
        // from shadow reach and freed only if Godot still considers it valid.
        if (!_interiorMeshesPending.TryGetValue(address, out var mesh))
        {
            if (_interiorNodes.Remove(address, out var stale) &&
                GodotObject.IsInstanceValid(stale))
            {
                Engine_ShadowReach.Release(stale);
                stale.QueueFree();
            }
            return;
        }

        // Layers are recomputed on every call so a layer change is applied even when the mesh is
        // unchanged.
        uint layers = InteriorEntityLayers(in entity);
        if (!_interiorNodes.TryGetValue(address, out var interior) ||
            !GodotObject.IsInstanceValid(interior))
        {
            // A missing or freed child is rebuilt under InteriorChildName, the name LightEntity
            // and RelightEntity look up to light it together with its owner.
            interior = new MeshInstance3D
            {
                Name = InteriorChildName,
                Mesh = mesh,
                Layers = layers,
                GIMode = GeometryInstance3D.GIModeEnum.Dynamic,
            };
            // Added as an ordinary, non-internal child of the entity node.
            node.AddChild(interior, false, Node.InternalMode.Disabled);
            _interiorNodes[address] = interior;
            LightEntity(interior);
            Engine_PropStreamer.ApplyVisibilityRange(interior, mesh, 1f);
            Engine_ShadowReach.Adopt(interior);
            // Adopted entities skip the hidden-cluster pass here and in both later branches.
            if (!adopted)
            {
                Engine_HiddenClusters.Apply(interior, address);
            }
            Engine_ShadowProxy.Sync(interior);
            Engine_ClassicRoofs.Track(address, node);
            return;
        }
        if (interior.Layers != layers)
        {
            interior.Layers = layers;
            Engine_ShadowProxy.Sync(interior);
        }
        if (interior.Mesh != mesh)
        {
            // A mesh change reruns the full setup: lighting, visibility range, shadow reach
            // registration, hidden clusters, shadow proxy and roof tracking.
            interior.Mesh = mesh;
            LightEntity(interior);
            // Clears the previous range end (0 disables it in Godot) before the range for the new
            // mesh is applied.
            interior.VisibilityRangeEnd = 0;
            Engine_PropStreamer.ApplyVisibilityRange(interior, mesh, 1f);
            // Release then Adopt registers the child again with its new mesh.
            Engine_ShadowReach.Release(interior);
            Engine_ShadowReach.Adopt(interior);
            if (!adopted)
            {
                Engine_HiddenClusters.Apply(interior, address);
            }
            Engine_ShadowProxy.Sync(interior);
            Engine_ClassicRoofs.Track(address, node);
            return;
        }

        // With the mesh and layers unchanged, hidden-cluster state is refreshed only when the
        // address is due.
        if (!adopted && Due(address, 30))
        {
            Engine_HiddenClusters.Apply(interior, address);
            Engine_ShadowProxy.SyncHidden(interior);
        }
    }

    private static int ReadStillReconcileScale()
    {
        // Clamped to 1..8 with a default of 1; a configured 20 reads as 8 and 0 reads as 1.
        return Math.Clamp(Engine_PeldelixConfig.Int(
            Engine_PeldelixConfig.Read(out _), "entity_still_reconcile_scale", 1), 1, 8);
    }

    public static long UnchangedSkipped => _unchangedSkippedTotal;

    public bool LoadHold { get; set; }

    private bool MeshHasCloth(Mesh mesh)
    {
        // Cached per Mesh instance, false results included; a mesh counts as having cloth if any
        // one of its part paths has cloth in the physics index.
        if (_meshHasCloth.TryGetValue(mesh, out var known)) return known;
        bool has = false;
        foreach (string part in PartPathsOf(mesh))
        {
            if (Engine_PhysicsIndex.HasCloth(part)) { has = true; break; }
        }

        _meshHasCloth[mesh] = has;
        return has;
    }

    /// <summary>Counts how long an entity has stood still and, once it has stood long enough,
    /// moves it into the shared batch.</summary>
    private bool NoteStill(in GuestEntity entity, MeshInstance3D node, Mesh mesh, bool adopted)
    {
        // Highlighted or unconstructed entities are demoted, and Unbatch also resets their still
        // count.
        if (entity.Highlighted || !entity.Appearance.IsConstructed)
        {
            Unbatch(entity.Address, node);
            return false;
        }
        // True means the entity stays on the per-instance path; candidates return false whether
        // they are still counting or were just promoted.
        if (StaysAsIs(entity.Address, node, mesh, adopted) ||
            mesh is not ArrayMesh am)
        {
            return true;
        }

        // Promotion needs 60 calls in a row and a written record for this very node, because its
        // Drawn transform places the batch entry.
        int n = _still.GetValueOrDefault(entity.Address) + 1;
        // The count only goes up here; Unbatch is the one place shown that resets it. Promotion is
        // first tried on the 60th call, and then on every call after while it fails.
        _still[entity.Address] = n;
        if (n < 60 || !_written.TryGetValue(entity.Address, out var written) ||
            written.Node != node)
        {
            return false;
        }

        // The batch node is created on the first promotion attempt, as a child of this node.
        if (_batches == null)
        {
            _batches = new Engine_EntityBatches
            {
                Name = "EntityBatches",
            };
            AddChild(_batches);
        }
        uint layers = EntityLayers(in entity);
        // The node is hidden only when Promote reports success. Once promoted, StaysAsIs returns
        // true because the batch contains the address, so counting stops.
        if (_batches.Promote(entity.Address, am, layers, written.Drawn,
                _drawRanges.GetValueOrDefault(entity.Address)))
        {
            node.Visible = false;
        }

        return false;
    }

    /// <summary>Whether a still entity stays on Godot's per-instance path rather than joining the batch.</summary>
    private bool StaysAsIs(uint address, MeshInstance3D node, Mesh mesh, bool adopted)
    {
        // Any failed condition keeps the entity per-instance: adopted, batching disabled, no
        // modern lighting model, absent from _unrigged, or a non-ArrayMesh.
        if (!(!adopted &&
              Engine_EntityBatches.Enabled &&
              Engine_LightingFrame.ModernModel &&
              _unrigged.Contains(address) &&
              mesh is ArrayMesh))
        {
            return true;
        }

        // Entities already batched, or with an interior child or cloth in their mesh or on their
        // node, also stay per-instance.
        if (_batches?.Contains(address) == true ||
            _interiorNodes.ContainsKey(address) ||
            MeshHasCloth(mesh) ||
            Engine_ClothBody.Of(node) != null)
        {
            return true;
        }

        return false;
    }

    /// <summary>Whether this walk's reading of a kind still holds.</summary>
    private bool HeldThisWalk(uint address, Engine_EntitySkipIndex.Kind kind, int tag) =>
        Due(address, RecheckFor(kind, tag)) ? HeldDue(kind) : HoldsKind(address, kind, tag);

    /// <summary>
    /// Parks the entity in _skipIndex under one of three kinds (Adopted, Batched or Still), and
    /// counts each park in _reparked.
    /// </summary>
    private void ParkAsNextWalk(in GuestEntity entity, MeshInstance3D node, bool multiRoute)
    {
        uint address = entity.Address;
        // A modelless entity already known to have nothing to draw is not parked again.
        if (entity.ModelHash == 0 && _nothingToDraw.ContainsKey(address))
        {
            return;
        }

        bool adopted = _adoptions.ContainsKey(address);
        // Adoption is checked first; adopted entities park with record hash 0 and no model key,
        // while batched ones carry their record hash and model key.
        if (adopted || _batches?.Contains(address) == true)
        {
            _skipIndex.Park(address, entity.UniqueId,
                adopted
                    ? Engine_EntitySkipIndex.Kind.Adopted
                    : Engine_EntitySkipIndex.Kind.Batched,
                adopted ? 0 : entity.RecordHash,
                adopted ? null : ModelKeyFor(entity.ModelHash));
            _reparked++;
            return;
        }

        // A Still park needs all of these: constructed, not highlighted, no skeleton, not a mover,
        // this exact node tracked, a non-null mesh, a constructed last look, and StaysAsIs with
        // adopted false.
        if (!entity.Appearance.IsConstructed || entity.Highlighted ||
            _skeletons.ContainsKey(address) || _movers.Contains(address) ||
            !_nodes.TryGetValue(address, out var held) || held != node ||
            !_nodeMesh.TryGetValue(address, out var mesh) || mesh == null ||
            !_lastLook.TryGetValue(address, out var look) ||
            !look.IsConstructed || !StaysAsIs(address, node, mesh, false))
        {
            return;
        }

        // While _reports is below 10, a modelless entity is parked only as a held building, on the
        // multi route with HoldBuildings set; otherwise it is not parked.
        if (entity.ModelHash == 0 && _reports < 10)
        {
            if (multiRoute && HoldBuildings)
            {
                ParkHeldBuilding(entity);
                _reparked++;
            }

            return;
        }

        _skipIndex.Park(address, entity.UniqueId, Engine_EntitySkipIndex.Kind.Still,
            entity.RecordHash, ModelKeyFor(entity.ModelHash));
        _reparked++;
    }

    /// <summary>Demote one batched entity and show its node again.</summary>
    private void Unbatch(uint address, MeshInstance3D node)
    {
        // The still count is cleared first so promotion starts again from zero; the node is shown
        // only if Demote reports removal and the node is still valid.
        _still.Remove(address);
        if (_batches is not null && _batches.Demote(address) &&
            GodotObject.IsInstanceValid(node))
        {
            node.Visible = true;
        }
    }

    /// <summary>Reapplies visibility ranges to the batches and to the unrigged per-instance entities.</summary>
    public void UpdateAllVisibilityRanges()
    {
        _batches?.UpdateVisibilityRanges();
        // Only unrigged entities are walked, and each must have a valid node with a mesh.
        foreach (uint id in _unrigged)
        {
            if (_nodes.TryGetValue(id, out var hosted) &&
                GodotObject.IsInstanceValid(hosted) && hosted.Mesh != null)
            {
                AndroidEntityProps.ApplyVisibilityRange(hosted, hosted.Mesh);
            }
        }
    }

    /// <summary>Pull every batched entity back out, restoring the individual nodes.</summary>
    private void UnbatchAll()
    {
        // Every tracked node goes through Unbatch, so non-batched entities simply lose their still
        // count.
        foreach (var (address, node) in _nodes)
        {
            Unbatch(address, node);
        }
    }

    /// <summary>
    /// Address 0 never matches, so a principal slot holding 0 marks no entity as a hero;
    /// IsPrincipal adds PlayerBrain to the same three.
    /// </summary>
    private bool IsHero(uint address) =>
        address != 0 && (address == _principals.Target ||
                         address == _principals.Scout ||
                         address == _principals.Materialise);

    private bool IsPrincipal(uint address) =>
        address != 0 && (address == _principals.Target ||
                         address == _principals.Scout ||
                         address == _principals.Materialise ||
                         address == _principals.PlayerBrain);

    public static long CreationsDeferred => _creationsDeferred;

    /// <summary>
    /// Returns the composite for this combination of parts, morph state, texture layers and tan if
    /// it is built, and otherwise queues a build and returns null.
    /// </summary>
    private Mesh ComposeParts(uint[] parts,
        GuestTextureComposite[] layers = null,
        GuestPartMorph[] stated = null,
        float tan = 0.5f)
    {
        // FNV-1a 64-bit basis and prime, folding each 32-bit part hash as one unit; order matters,
        // so {A,B} and {B,A} give different signatures.
        ulong signature = 0xcbf29ce484222325UL;
        foreach (uint p in parts)
        {
            signature = (signature ^ p) * 0x100000001b3UL;
        }

        ulong stateSignature = 0xcbf29ce484222325UL;
        // A non-null but empty stated array still folds the bare basis in, so it signs differently
        // from null, though the key below treats both alike.
        if (stated is not null)
        {
            foreach (var entry in stated)
            {
                stateSignature = (stateSignature ^ entry.BaseModel) * 0x100000001b3UL;
                foreach (var (model, weight) in entry.Targets)
                {
                    stateSignature = (stateSignature ^ model) * 0x100000001b3UL;
                    stateSignature =
                        (stateSignature ^ BitConverter.SingleToUInt32Bits(weight)) * 0x100000001b3UL;
                }
            }

            signature = (signature ^ stateSignature) * 0x100000001b3UL;
        }

        ulong layerSignature = 0xcbf29ce484222325UL;
        if (layers != null)
        {
            foreach (var composite in layers)
            {
                // The overlay and wildcard flags fold in as bits 1 and 2, so each combination
                // signs differently.
                layerSignature = (layerSignature ^ composite.Original ^
                                  (uint)(composite.Overlay ? 1 : 0) ^
                                  (uint)(composite.Wildcard ? 2 : 0)) * 0x100000001b3UL;
                foreach (var layer in composite.Layers)
                {
                    layerSignature = (layerSignature ^ layer.Texture) * 0x100000001b3UL;
                    layerSignature = (layerSignature ^ (uint)layer.Mode) * 0x100000001b3UL;
                    layerSignature =
                        (layerSignature ^ BitConverter.SingleToUInt32Bits(layer.Weight)) * 0x100000001b3UL;
                    // The tint only contributes when HasTint is set; otherwise 0 is folded in.
                    layerSignature =
                        (layerSignature ^ (layer.HasTint ? layer.Tint : 0)) * 0x100000001b3UL;
                    layerSignature = (layerSignature ^
                                      BitConverter.SingleToUInt32Bits(layer.Brightness)) * 0x100000001b3UL;
                    layerSignature = (layerSignature ^ layer.Bump) * 0x100000001b3UL;
                }
            }

            signature = (signature ^ layerSignature) * 0x100000001b3UL;
        }

        // The default 0.5 leaves the signature untouched, so the default tan and an omitted tan
        // share cache entries.
        if (tan != 0.5f)
        {
            signature = (signature ^ BitConverter.SingleToUInt32Bits(tan)) * 0x100000001b3UL;
        }

        if (_composedBySignature.TryGetValue(signature, out var held))
        {
            return held;
        }

        // A known key with a built mesh is memoized under this signature; a key still in
        // _compositeJobs returns null. If neither holds, the key is derived again below and the
        // build may be requeued.
        if (_composedKeyBySignature.TryGetValue(signature, out var builtKey))
        {
            if (_composed.TryGetValue(builtKey, out var prior))
            {
                _composedBySignature[signature] = prior;
                return prior;
            }

            if (_compositeJobs.Contains(builtKey))
            {
                _awaitingBuild++;
                return null;
            }
        }

        var paths = new List<string>(parts.Length);
        var guestHashes = new List<long>(parts.Length);
        foreach (uint p in parts)
        {
            // Unresolved parts are dropped and counted; guestHashes stays aligned with paths index
            // by index.
            string path = Engine_PropModelIndex.Resolve(p, Array.Empty<string>());
            if (path != null)
            {
                paths.Add(path);
                guestHashes.Add(p);
            }
            else
            {
                _compositePartsUnresolved++;
            }
        }

        // With no resolvable part, nothing is recorded for this signature, so every later call
        // resolves the parts again.
        if (paths.Count == 0)
        {
            return null;
        }

        // The plain path list is the key; tan, texture layers and stated targets append to it.
        var key = new System.Text.StringBuilder(string.Join('|', paths));
        if (tan != 0.5f)
        {
            key.Append("|tan").Append(BitConverter.SingleToUInt32Bits(tan).ToString("x8"));
        }

        if (layers is { Length: > 0 })
        {
            key.Append("|t").Append(layerSignature.ToString("x16"));
        }

        Dictionary<uint, List<(string Model, float Weight)>> targets = null;
        if (stated is { Length: > 0 })
        {
            key.Append("|s").Append(stateSignature.ToString("x16"));
            targets = new Dictionary<uint, List<(string Model, float Weight)>>();
            foreach (var entry in stated)
            {
                // A base model whose targets all fail to resolve still gets an entry, with an
                // empty list.
                var list = new List<(string Model, float Weight)>(entry.Targets.Length);
                foreach (var (model, weight) in entry.Targets)
                {
                    // An unresolved target model stays out of the blend.
                    string path = Engine_PropModelIndex.Resolve(model, Array.Empty<string>());
                    if (path != null)
                    {
                        list.Add((path, weight));
                    }
                    else
                    {
                        _compositePartsUnresolved++;
                    }
                }

                targets[entry.BaseModel] = list;
            }
        }

        string composedKey = key.ToString();
        // The signature is mapped to its key before the mesh exists, so a repeat call finds the
        // job through _compositeJobs instead of queueing again.
        _composedKeyBySignature[signature] = composedKey;
        // Different signatures can reach the same key, for example when different unresolved parts
        // are dropped, and then share the built mesh.
        if (_composed.TryGetValue(composedKey, out var built))
        {
            _composedBySignature[signature] = built;
            return built;
        }

        _awaitingBuild++;
        // QueueCompositeBuild may decline; null is returned either way and the next call tries
        // again.
        QueueCompositeBuild(composedKey, paths, guestHashes, layers, targets, tan);
        return null;
    }

    /// <summary>Load one mesh file, shared by composite part loads and part-morph targets.</summary>
    private static Mesh LoadMesh(string path)
    {
        if (Engine_PropStreamer.Resolve(path, out bool present) is { } proven)
        {
            string url = "game://" + path;
            if (proven.ResourcePath.Length == 0 && !ResourceLoader.HasCached(url))
            {
                proven.ResourcePath = url;
            }

            return proven;
        }

        // A present header-only file yields an empty ArrayMesh named after the text past the last
        // '/', so "props/crate.mesh" becomes "crate.mesh"; its zero surfaces mark it as a stub in
        // QueueMeshBuild's completion.
        if (present && Engine_PropStreamer.IsHeaderOnly(path))
        {
            return new ArrayMesh { ResourceName = path[(path.LastIndexOf('/') + 1)..] };
        }

        return null;
    }

    /// <summary>Load one part, blending it along its stated targets. A target that fails to load is
    /// skipped rather than failing the part.</summary>
    private static Mesh LoadPart(string path, List<(string Model, float Weight)> stated)
    {
        Mesh loaded = LoadMesh(path);
        // With no stated targets, or a base that is not an ArrayMesh, the part is returned
        // unblended.
        if (stated is null || loaded is not ArrayMesh baseMesh)
        {
            return loaded;
        }

        var targets = new List<(ArrayMesh Mesh, float Weight)>(stated.Count);
        foreach ((string model, float weight) in stated)
        {
            // Targets that fail to load or are not ArrayMesh are left out, so Blend may receive an
            // empty list.
            if (LoadMesh(model) is ArrayMesh target)
            {
                targets.Add((target, weight));
            }
        }

        return Engine_HeroMorph.Blend(baseMesh, targets);
    }

    /// <summary>Load each distinct part of a composite on workers, one iteration per part.</summary>
    private static Dictionary<string, PreloadedPart> PreloadParts(List<string> paths,
        Func<string, List<(string Model, float Weight)>> stated)
    {
        // Keeps first-occurrence order, skips empty paths, and compares ordinally, so a repeated
        // part is loaded only once.
        var distinct = new List<string>(paths.Count);
        var seenParts = new HashSet<string>(StringComparer.Ordinal);
        foreach (string part in paths)
        {
            if (part.Length != 0 && seenParts.Add(part))
            {
                distinct.Add(part);
            }
        }

        var loaded = new PreloadedPart[distinct.Count];
        // Each iteration writes only its own slot. A failure is captured per part instead of
        // ending the loop, so the other parts still load, and ExceptionDispatchInfo keeps the
        // original stack for a later rethrow.
        Parallel.For(0, distinct.Count, i =>
        {
            try
            {
                loaded[i] = new PreloadedPart(LoadPart(distinct[i],
                    stated(distinct[i])), null);
            }
            catch (Exception exception)
            {
                loaded[i] = new PreloadedPart(null,
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception));
            }
        });

        // Entries are keyed by path, so repeated parts in the composite share one load.
        var parts = new Dictionary<string, PreloadedPart>(distinct.Count, StringComparer.Ordinal);
        for (int i = 0; i < distinct.Count; i++)
        {
            parts[distinct[i]] = loaded[i];
        }

        return parts;
    }

    /// <summary>Assemble one entity's composite mesh off the viewport thread.</summary>
    private void QueueCompositeBuild(string key, List<string> paths,
        List<long> hashes,
        GuestTextureComposite[] layers,
        Dictionary<uint, List<(string Model, float Weight)>> targets,
        float tan)
    {
        // The build is declined without any record if the device is lost, the workers are retired,
        // the key is already queued, or the in-flight cap is reached; ComposeParts then requeues
        // it on a later call.
        if (Engine_RdHealth.IsDeviceLost || _retirementWorkers.Retired ||
            _compositeJobs.Contains(key) || _inFlight >= InFlightLimit)
        {
            return;
        }

        // The key is marked and an in-flight slot is taken before the work is queued.
        _compositeJobs.Add(key);
        _inFlight++;
        _retirementWorkers.TryQueue(() => BuildCompositeMesh(key, paths, hashes, targets, tan, layers), null);
    }

    /// <summary>The mesh for a model hash: cached, already resident, or queued for a load.</summary>
    private Mesh Resolve(uint modelHash)
    {
        // Null is cached for hashes with no path and for failed loads, so Resolve never retries
        // those.
        if (_meshes.TryGetValue(modelHash, out var mesh))
        {
            return mesh;
        }

        string path = Engine_PropModelIndex.Resolve(modelHash, Array.Empty<string>());
        if (path == null)
        {
            _meshes[modelHash] = null;
            return null;
        }

        // The streamer's copy is used only once it is fully loaded, has surfaces and its materials
        // are settled; otherwise the model is loaded on a worker.
        if (Engine_PropStreamer.TryPeek(path, out var resident, out bool pending) &&
            !pending && resident != null && resident.GetSurfaceCount() > 0 &&
            Engine_ClassicMaterial.MeshSettled(resident))
        {
            string url = "game://" + path;
            if (resident.ResourcePath.Length == 0 && !ResourceLoader.HasCached(url))
            {
                resident.ResourcePath = url;
            }

            _meshes[modelHash] = resident;
            return resident;
        }

        // Returns null until the worker's completion stores the mesh in _meshes.
        QueueMeshBuild(modelHash, path);
        return null;
    }

    /// <summary>Load one model on a worker. The viewport-thread installation is the second phase.</summary>
    private void QueueMeshBuild(uint modelHash, string path)
    {
        if (Engine_RdHealth.IsDeviceLost || _retirementWorkers.Retired ||
            _meshJobs.Contains(modelHash) || _inFlight >= InFlightLimit)
        {
            return;
        }

        _meshJobs.Add(modelHash);
        _inFlight++;
        _retirementWorkers.TryQueue(() =>
        {
            Mesh mesh = null;
            string error = null;
            try
            {
                // Load time is recorded under the file name without its extension.
                long started = System.Diagnostics.Stopwatch.GetTimestamp();
                mesh = LoadMesh(path);
                Engine_LoadEntityBuilds.NoteMesh(System.IO.Path.GetFileNameWithoutExtension(path),
                    System.Diagnostics.Stopwatch.GetTimestamp() - started);
            }
            catch (Exception caught)
            {
                // Only the exception's type name and message cross back to the completion.
                error = caught.GetType().Name + ": " + caught.Message;
            }

            // The completion runs later from _completions, and only if TryPublish accepts it.
            _retirementWorkers.TryPublish(() => _completions.Enqueue(() =>
            {
                // The job marker and in-flight slot are released before the device-lost check, so
                // a lost device discards the result without holding the slot.
                _meshJobs.Remove(modelHash);
                _inFlight--;
                if (Engine_RdHealth.IsDeviceLost)
                {
                    return;
                }

                if (error != null)
                {
                    GD.PushWarning("[game-entities] mesh load failed (" + error + "): " + path);
                    _meshes[modelHash] = null;
                }
                else if (mesh != null && mesh.GetSurfaceCount() == 0)
                {
                    // The header-only stub: counted rather than cached.
                    _stubReturns[modelHash] =
                        _stubReturns.TryGetValue(modelHash, out int n) ? n + 1 : 1;
                }
                else
                {
                    _meshes[modelHash] = mesh;
                }
            }));
        }, null);
    }

    /// <summary>Tell the renderer an entity's cull box from its mesh and its skeleton's bounds,
    /// keeping the stated box while it still encloses the current extent.</summary>
    private void StateVisibleExtent(uint address, MeshInstance3D node, Engine_EntitySkeleton rig)
    {
        int held = _extentHeldStreak.GetValueOrDefault(address);
        // After two held checks in a row, the box is rechecked at period 300 instead of 30.
        if (!Due(address, held >= 2 ? 300 : 30) ||
            Engine_BodyVariants.SourceMesh(node) is not { } mesh)
        {
            return;
        }

        // The skeleton's bounds are merged into the mesh box and padded on each side; with a
        // margin of 0.1, position (-1,0,-1) and size (2,2,2) become (-1.1,-0.1,-1.1) and
        // (2.2,2.2,2.2).
        var state = rig.Bounds(false);
        var local = mesh.GetAabb().Merge(state);
        var extent = new Aabb
        {
            Position = new Vector3(
                local.Position.X - BoneSkinMargin, local.Position.Y - BoneSkinMargin,
                local.Position.Z - BoneSkinMargin),
            Size = new Vector3(
                local.Size.X + 2 * BoneSkinMargin, local.Size.Y + 2 * BoneSkinMargin,
                local.Size.Z + 2 * BoneSkinMargin),
        };
        bool structurallyFinite = extent.Position.IsFinite() && extent.Size.IsFinite();
        // Non-finite or near-zero extents are ignored and leave the current box in place.
        if (!structurallyFinite || extent.Size.Length() < 0.001f)
        {
            return;
        }

        // Counts cases where the skeleton reaches past the mesh's own bounds.
        if (!mesh.GetAabb().Encloses(state))
        {
            _extentOverflow++;
        }

        var stated = node.CustomAabb;
        // The stated box is kept if it encloses the extent and is at most twice its volume; a
        // stated volume of 10 holds extents of 5 or more, while an extent of 4 is restated.
        if (stated.Size.Length() > 0.001f && stated.Encloses(extent) &&
            extent.Volume >= stated.Volume * 0.5f)
        {
            _extentHeld++;
            _extentHeldStreak[address] = held + 1;
            return;
        }

        _extentHeldStreak[address] = 0;
        // Growing by ExtentHysteresis leaves room for small movement, and the shadow proxy gets
        // the same box.
        var grown = extent.Grow(ExtentHysteresis);
        _extentStated++;
        Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.EntityExtent);
        node.CustomAabb = grown;
        var proxy = Engine_ShadowProxy.ProxyOf(node);
        if (proxy is not null)
        {
            Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.EntityExtent);
            proxy.CustomAabb = grown;
        }
    }
}
