/*
 * Keeps drawn entity bodies in step with the guest: it retires the ones a frame no longer lists,
 * produces diagnostic reports, and carries dead creatures over into corpses. Retire sweeps the
 * addresses that are neither in _seen nor owned by the skip index, and RetireAddress drops each
 * address from every per-address map. Before that, it offers the node to TryAdoptRetiredCorpse,
 * which relies on the DeadCorpseTrack that ObserveCorpseLiveness builds frame by frame and that
 * ResolveEffectiveAppearance reads to pin a fading corpse's last look. A crumble is staged in two
 * steps: TryCapturePendingCrumble stores world bone poses, and TryStartPendingCrumble later builds
 * a disarticulated rig from them once a fresh skeleton exists. DescribeTwins, DescribeDoubles,
 * ReportRig and ReportUndrivenWeights only read this state and report it, except for the optional
 * hide pass in DescribeTwins.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Models;
using Peldelix.Physics;

namespace Peldelix.Game
{
    public partial class GameEntities : Node3D
    {
        /// <summary>
        /// Where a drawn body stands in world terms: the node's placement, carried by the deformation
        /// of the bone that dominates its mesh (that bone's pose against its rest).
        /// </summary>
        private Transform3D AdoptedWorld(uint address, MeshInstance3D node)
        {
            // Starts from the node's own global placement, which is returned unchanged when the
            // address has no rig, no source mesh is found, or the dominant bone is outside the
            // skeleton.
            Transform3D a = node.GlobalTransform;
            if (_skeletons.TryGetValue(address, out var rig))
            {
                var mesh = Engine_BodyVariants.SourceMesh(node);
                if (mesh != null)
                {
                    var skeleton = rig.Node;
                    int dominant = DominantBone(mesh);
                    // The range check rejects a negative result from DominantBone and any index at
                    // or past the skeleton's bone count.
                    if (dominant >= 0 && dominant < skeleton.GetBoneCount())
                    {
                        // Pose times inverse rest is the bone's displacement from its rest.
                        // Applied on the right, it acts in the node's local space first, and when
                        // pose equals rest the product is identity and the placement is kept.
                        a *= skeleton.GetBoneGlobalPose(dominant) * skeleton.GetBoneGlobalRest(dominant).AffineInverse();
                    }
                }
            }

            return a;
        }

        public Dictionary<string, object> DescribeTwins(string needle, bool apply = false)
        {
            // The needle is lowered once, and each model key is then tested as an ordinal,
            // case-sensitive substring against it.
            var key = needle.ToLowerInvariant();
            // Stays -1 in the result when no hide pass ran, either because apply was false or
            // because no twins exist.
            int applied = -1;

            // Applied as one pass over the drawn place set, measured as a delta.
            if (apply)
            {
                var twins = Twins;
                if (twins != null)
                {
                    // The result is the change in the hidden count, so 10 before and 13 after
                    // reports 3. Twins that were already hidden add nothing.
                    int before = twins.HiddenByPlace;
                    // Refreshes _drawnPlaces so that the hide pass works on the current drawn set.
                    FillDrawnPlaces();
                    twins.HideAtPlaces(_drawnPlaces, 0.75f);
                    applied = twins.HiddenByPlace - before;
                }
            }

            var exposure = new List<Dictionary<string, object>>();

            foreach (var (address, node) in _nodes)
            {
                // The meta is read as a 64-bit integer and cast to uint, which keeps the low 32
                // bits. A missing meta gives 0, which stands for no model.
                uint hash = node.HasMeta("entity_model")
                    ? (uint)node.GetMeta("entity_model").AsInt64()
                    : 0u;
                var model = hash == 0 ? null : ModelKeyFor(hash);
                // Nodes with no model hash, or with a hash that does not resolve to a key, are
                // left out of the report.
                if (model == null || !model.Contains(key, StringComparison.Ordinal))
                {
                    continue;
                }
                var at = node.GlobalTransform.Origin;
                // "seen" is the same test Retire uses to keep a node: listed this frame or owned
                // by the skip index.
                exposure.Add(new Dictionary<string, object>
                {
                    ["address"] = $"{address:X8}",
                    ["model"] = model,
                    ["modelHash"] = $"{hash:X8}",
                    ["record"] = node.HasMeta("entity_record")
                        ? $"{(uint)node.GetMeta("entity_record").AsInt64():X8}"
                        : null,
                    ["at"] = $"{at.X:F2},{at.Y:F2},{at.Z:F2}",
                    ["visible"] = node.Visible,
                    ["rigged"] = _skeletons.ContainsKey(address),
                    ["adopted"] = _adoptions.ContainsKey(address),
                    ["seen"] = _seen.Contains(address) || _skipIndex.Owns(address),
                });
            }

            // Which place models have a drawn twin.
            int drawn = 0;
            // Filled again because the apply branch may not have run. When it did run, the set is
            // filled twice.
            FillDrawnPlaces();
            foreach (var (placeModel, _) in _drawnPlaces)
            {
                if (placeModel.Contains(key, StringComparison.Ordinal))
                {
                    drawn++;
                }
            }
            // "twins" is null when no twins object exists.
            return new Dictionary<string, object>
            {
                ["live"] = exposure,
                ["drawnPlaces"] = drawn,
                ["drawnTotal"] = _drawnPlaces.Count,
                ["applied"] = applied,
                ["ticks"] = _ticks,
                ["everSettled"] = _everSettled,
                ["twins"] = Twins?.DescribeByModel(key, _drawnPlaces),
            };
        }

        /// <summary>
        /// Pairs of a visible entity body and a drawn static twin standing within
        /// <paramref name="radius"/> of it. Pairs are reported, not removed.
        /// </summary>
        public Dictionary<string, object> DescribeDoubles(float radius)
        {
            var exposure = new List<Dictionary<string, object>>();
            var unresolved = new List<Dictionary<string, object>>();
            var twins = Twins;
            // Without twins there is nothing to pair against, so only an error entry is returned.
            if (twins == null)
            {
                return new Dictionary<string, object> { ["error"] = "no twins" };
            }

            // Drawn twins bucketed once by unit cell.
            var buckets = new Dictionary<(int x, int y, int z), List<int>>();
            // Each entry is a tuple of model, position, record, adopted flag and node. The buckets
            // store indices into this list rather than copies.
            var drawn = twins.DrawnTwins();
            for (int i = 0; i < drawn.Count; i++)
            {
                // Cell floors each coordinate, so a twin at (2.7, -0.2, 5.0) falls in cell (2, -1,
                // 5).
                var cell = Cell(drawn[i].Item2);
                if (!buckets.TryGetValue(cell, out var list))
                {
                    list = new List<int>();
                    buckets[cell] = list;
                }
                list.Add(i);
            }
            // Distances are compared squared, so a square root is taken only for pairs that are
            // reported.
            float radiusSq = radius * radius;

            foreach (var (address, node) in _nodes)
            {
                // Hidden nodes and nodes outside the scene tree take no part in pairing.
                if (!node.Visible || !node.IsInsideTree())
                {
                    continue;
                }
                uint modelHash = node.HasMeta("entity_model")
                    ? (uint)node.GetMeta("entity_model").AsInt64()
                    : 0u;
                uint record = node.HasMeta("entity_record")
                    ? (uint)node.GetMeta("entity_record").AsInt64()
                    : 0u;
                string model = modelHash == 0 ? null : ModelKeyFor(modelHash);
                var at = node.GlobalTransform.Origin;

                // An unresolved model is still checked for pairs. Its pair entries then carry a
                // null entityModel.
                if (model == null)
                {
                    unresolved.Add(new Dictionary<string, object>
                    {
                        ["address"] = $"{address:X8}",
                        ["modelHash"] = $"{modelHash:X8}",
                        ["record"] = $"{record:X8}",
                        ["at"] = $"{at.X:F2},{at.Y:F2},{at.Z:F2}",
                    });
                }

                var homeCell = Cell(at);
                // Only the home cell and its 26 neighbours are searched, so a twin is found only
                // when its cell is within one step on each axis. With a radius of at most 1, every
                // twin within the radius lies in those cells.
                for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (!buckets.TryGetValue((homeCell.x + dx, homeCell.y + dy, homeCell.z + dz), out var bucket))
                    {
                        continue;
                    }
                    foreach (int i in bucket)
                    {
                    var (twinModel, twinPosition, twinRecord, adopted, twinNode) = drawn[i];
                    float distSq = twinPosition.DistanceSquaredTo(at);
                    // The bound is inclusive, so a twin exactly at the radius is reported. One
                    // twin can pair with several entities, and each pair is its own entry.
                    if (distSq > radiusSq)
                    {
                        continue;
                    }
                    // A twin record of 0 is reported as null rather than 00000000.
                    exposure.Add(new Dictionary<string, object>
                    {
                        ["address"] = $"{address:X8}",
                        ["entityModel"] = model,
                        ["entityRecord"] = $"{record:X8}",
                        ["rigged"] = _skeletons.ContainsKey(address),
                        ["adopted"] = _adoptions.ContainsKey(address),
                        ["twinModel"] = twinModel,
                        ["twinNode"] = twinNode,
                        ["twinRecord"] = twinRecord == 0 ? null : $"{twinRecord:X8}",
                        ["twinAdopted"] = adopted,
                        ["distance"] = $"{MathF.Sqrt(distSq):F3}",
                        ["at"] = $"{at.X:F2},{at.Y:F2},{at.Z:F2}",
                    });
                    }
                }
            }

            // Unadopted visible nodes whose record also has a static twin. Diagnostic only.
            var claims = new List<Dictionary<string, object>>();
            // A second pass that, unlike the first, does not require the node to be in the tree.
            // It keeps visible, unadopted nodes whose nonzero record is known to the twins.
            foreach (var (address, node) in _nodes)
            {
                if (!node.Visible || _adoptions.ContainsKey(address))
                {
                    continue;
                }
                uint record = node.HasMeta("entity_record")
                    ? (uint)node.GetMeta("entity_record").AsInt64()
                    : 0u;
                if (record == 0 || !twins.HasRecord(record))
                {
                    continue;
                }
                uint modelHash = node.HasMeta("entity_model")
                    ? (uint)node.GetMeta("entity_model").AsInt64()
                    : 0u;
                var at = node.GlobalTransform.Origin;
                claims.Add(new Dictionary<string, object>
                {
                    ["address"] = $"{address:X8}",
                    ["record"] = $"{record:X8}",
                    ["entityModel"] = modelHash == 0 ? null : ModelKeyFor(modelHash),
                    ["twinModels"] = twins.ModelsOfRecord(record),
                    ["rigged"] = _skeletons.ContainsKey(address),
                    ["at"] = $"{at.X:F2},{at.Y:F2},{at.Z:F2}",
                });
            }

            // drawnTwins counts every drawn twin, not only those that took part in a pair.
            return new Dictionary<string, object>
            {
                ["ticks"] = _ticks,
                ["drawnEntities"] = _nodes.Count,
                ["drawnTwins"] = drawn.Count,
                ["pairs"] = exposure,
                ["unresolvedModel"] = unresolved,
                ["ownNodesWithRecordTwin"] = claims,
            };
        }

        /// <summary>
        /// Flooring rather than truncating keeps cells one unit wide across zero: -0.2 maps to -1,
        /// not 0.
        /// </summary>
        private static (int x, int y, int z) Cell(Vector3 at) =>
            (Mathf.FloorToInt(at.X), Mathf.FloorToInt(at.Y), Mathf.FloorToInt(at.Z));

        // A model key is cached per hash, an unknown one too, so the index is asked once.
        private string ModelKeyFor(uint modelHash)
        {
            // A cached null also counts as a hit, so a hash that failed to resolve is not looked
            // up again while it stays in _modelKeys.
            if (_modelKeys.TryGetValue(modelHash, out var key))
            {
                return key;
            }
            var source = Engine_PropModelIndex.Resolve(modelHash);
            // A hash the prop index cannot resolve is stored as null.
            key = source == null ? null : Engine_StaticTwins.ModelKey(source);
            _modelKeys[modelHash] = key;
            return key;
        }

        /// <summary>
        /// Counts the weighted vertices that lean on a bone the guest never poses, and names the
        /// bones most used that way.
        /// </summary>
        private static void ReportUndrivenWeights(ArrayMesh array, Engine_EntitySkeleton skeleton)
        {
            // Maps a bone index to the number of vertex influences it receives while the skeleton
            // does not pose it.
            var hot = new Dictionary<int, int>();
            int anchored = 0;
            int weighted = 0;

            for (int surface = 0; surface < array.GetSurfaceCount(); surface++)
            {
                var arrays = Engine_MdlSurfaceArrays.Of(array, surface, nameof(ReportUndrivenWeights));
                // Surfaces whose array list is too short, or that lack bones or weights, are
                // skipped and add to neither count.
                if (arrays.Count <= (int)Mesh.ArrayType.Weights)
                {
                    continue;
                }
                if (arrays[(int)Mesh.ArrayType.Bones].VariantType == Variant.Type.Nil ||
                    arrays[(int)Mesh.ArrayType.Weights].VariantType == Variant.Type.Nil)
                {
                    continue;
                }
                var bones = arrays[(int)Mesh.ArrayType.Bones].AsInt32Array();
                var weights = arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array();

                // Vertices take four influences each, and the loop stops at the shorter of the two
                // arrays. Ten bone entries give two vertices, and the trailing partial group is
                // ignored.
                for (int v = 0; v + 3 < bones.Length && v + 3 < weights.Length; v += 4)
                {
                    weighted++;
                    bool touchesUndriven = false;
                    for (int k = 0; k < 4; k++)
                    {
                        // Weights at or below 0.0001 are treated as no influence, and bones that
                        // the skeleton poses are not counted.
                        if (weights[v + k] <= 0.0001f || skeleton.IsPosed(bones[v + k]))
                        {
                            continue;
                        }
                        touchesUndriven = true;
                        // A missing key leaves count at 0, so the first hit stores 1.
                        hot.TryGetValue(bones[v + k], out int count);
                        hot[bones[v + k]] = count + 1;
                    }
                    // A vertex counts once toward anchored however many undriven bones it touches,
                    // while hot counts every influence.
                    if (touchesUndriven)
                    {
                        anchored++;
                    }
                }
            }

            if (anchored == 0)
            {
                GD.Print("    every weighted vertex of ", weighted,
                    " attaches to a bone the guest drives — nothing is anchored in bind");
                return;
            }

            // Which bones are asked of, most-used first.
            var ranked = new List<KeyValuePair<int, int>>(hot);
            // Sorted by descending count. List.Sort is not stable, so bones with equal counts can
            // come out in any order.
            ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
            var names = new List<string>();
            // At most the five most-used undriven bones are named.
            for (int i = 0; i < ranked.Count && i < 5; i++)
            {
                names.Add($"'{skeleton.BoneName(ranked[i].Key)}'[{ranked[i].Key}] x{ranked[i].Value}");
            }

            GD.Print($"    ANCHORED IN BIND: {anchored} of {weighted} vertices carry weight on a bone " +
                $"the guest never drives, across {hot.Count} such bone(s) — {string.Join(", ", names)} " +
                "— those vertices stay put while their parents move, which is the sheet of triangles on screen");
        }

        /// <summary>
        /// What a mesh's bones look like next to the skeleton we animate — printed for at most eight
        /// rigged meshes: bone range, weight normalisation, bind source and bounds.
        /// </summary>
        private void ReportRig(Mesh mesh, Engine_EntitySkeleton skeleton)
        {
            // Reports stop after eight. Non-ArrayMesh meshes and meshes without surfaces return
            // without using up a report.
            if (_rigReports >= 8 || mesh is not ArrayMesh array || array.GetSurfaceCount() == 0)
            {
                return;
            }
            // Only surface 0 is checked for bone range and weight sums. ReportUndrivenWeights
            // later scans every surface.
            var arrays = Engine_MdlSurfaceArrays.Of(array, 0, nameof(ReportRig));
            if (arrays.Count <= (int)Mesh.ArrayType.Bones || arrays[(int)Mesh.ArrayType.Bones].VariantType == Variant.Type.Nil)
            {
                // A mesh without a bone array still uses up one of the eight reports.
                _rigReports++;
                GD.Print($"[rig] '{array.ResourceName}' has NO bone array — it is rigged in the guest " +
                    "but our mesh reader produced no weights, so it can only draw in bind pose");
                return;
            }

            var bones = arrays[(int)Mesh.ArrayType.Bones].AsInt32Array();
            // meshMax starts at 0, so a mesh whose bone indices are all 0 or below returns before
            // counting toward the cap.
            int meshMax = 0;
            foreach (int b in bones)
            {
                if (b > meshMax)
                {
                    meshMax = b;
                }
            }
            if (meshMax == 0)
            {
                return;
            }
            _rigReports++;

            var weights = arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array();
            int unnormalised = 0;
            for (int v = 0; v + 3 < weights.Length; v += 4)
            {
                float sum = weights[v] + weights[v + 1] + weights[v + 2] + weights[v + 3];
                // The tolerance is 0.01, so a sum of 0.995 passes and 0.98 is counted as
                // unnormalised.
                if (Mathf.Abs(sum - 1f) > 0.01f)
                {
                    unnormalised++;
                }
            }

            // An index equal to or above the skeleton's bone count cannot address any of its
            // bones, which is the out-of-range case.
            GD.Print($"[rig] '{array.ResourceName}': mesh highest bone index={meshMax}, " +
                $"skeleton bones={skeleton.BoneCount} (guest rig {skeleton.GuestBoneCount}, " +
                $"{skeleton.Mapped} mapped by name), " +
                $"{unnormalised} of {weights.Length / 4} vertices have weights that do not sum to 1" +
                (meshMax >= skeleton.BoneCount ? " — OUT OF RANGE, the skeleton is not the model's table" :
                    " — in range"));
            // The bind comes from the model; the guest's own bind is only measured against it.
            GD.Print("    bind: from the MODEL"
                + (skeleton.BindGap > 0.0005f
                    ? $"; the guest's own bind differs by up to {skeleton.BindGap:0.####} at " +
                        $"'{skeleton.BindGapBone}' — measured, not used"
                    : "; the guest's bind agrees with it"));
            ReportUndrivenWeights(array, skeleton);
            var aabb = array.GetAabb();
            var bindAabb = skeleton.Bounds(rest: true);
            var liveAabb = skeleton.Bounds(rest: false);
            GD.Print($"    mesh aabb pos={aabb.Position} size={aabb.Size}");
            GD.Print($"    bind bones pos={bindAabb.Position} size={bindAabb.Size}");
            GD.Print($"    live bones pos={liveAabb.Position} size={liveAabb.Size}");
            // Compares the diagonal lengths of the two bone bounds. A bind diagonal of 1.5 with a
            // live one of 4.0 gives 2.7x and prints EXPLODED.
            if (liveAabb.Size.Length() > bindAabb.Size.Length() * 2f)
            {
                GD.Print($"    EXPLODED — live extent is {liveAabb.Size.Length() / bindAabb.Size.Length():0.#}x " +
                    $"the bind extent{skeleton.DescribeOutlier()}");
            }
        }

        /// <summary>
        /// Sweeps the entities this frame did not mention and the skip index does not own.
        /// </summary>
        private void Retire()
        {
            // Skips the sweep when the node count equals seen plus skip-owned hits. The shortcut
            // treats those two groups as exactly covering _nodes.
            if (_nodes.Count == _seen.Count + _skipIndex.OwnedHits)
            {
                return;
            }

            // The addresses are collected first because RetireAddress removes entries from _nodes,
            // which cannot change while it is being enumerated.
            _gone.Clear();
            foreach (var entry in _nodes)
            {
                if (!_seen.Contains(entry.Key) && !_skipIndex.Owns(entry.Key))
                {
                    _gone.Add(entry.Key);
                }
            }
            foreach (uint address in _gone)
            {
                RetireAddress(address);
            }
        }

        /// <summary>
        /// Forget an address against every piece of guest state derived from it.
        /// </summary>
        private void RetireAddress(uint address)
        {
            // If corpse adoption takes the node, it is neither forgotten nor freed here. Otherwise
            // it is freed only while still a valid instance. Either way the address leaves _nodes
            // below.
            if (!TryAdoptRetiredCorpse(address) &&
                _nodes.TryGetValue(address, out var node) &&
                GodotObject.IsInstanceValid(node))
            {
                Engine_EntityAppearance.Forget(node);
                // QueueFree defers the deletion to the end of the frame, so the node stays usable
                // for the rest of this one.
                node.QueueFree();
            }
            _nodes.Remove(address);
            _nodeUid.Remove(address);
            _seen.Remove(address);
            if (SkipIndexEnabled)
            {
                // Unparking happens only while the skip index is enabled.
                _skipIndex.Unpark(address);
            }
            _guestPlacements.Remove(address);
            _lastLook.Remove(address);
            _batches?.Demote(address);
            _still.Remove(address);
            // Item1 of the adoption goes to Release, and Item2 is the unique id looked up in the
            // host's dead list by a linear scan.
            if (_adoptions.TryGetValue(address, out var adoption))
            {
                // The twin is released as dead when the host lists the adopted unique id among its dead.
                bool dead = false;
                foreach (ulong uniqueId in HostBridge.GetDeadEntities())
                {
                    if (uniqueId == adoption.Item2)
                    {
                        dead = true;
                        break;
                    }
                }
                Twins?.Release(adoption.Item1, dead);
                _adoptions.Remove(address);
            }
            // Every per-address map is cleared from here on. A new map keyed by address needs an
            // entry here, or an address reused by a later entity inherits the old state.
            _skeletons.Remove(address);
            _lastModelHash.Remove(address);
            _disarticulated.Remove(address);
            _pendingCrumble.Remove(address);
            _deadCorpseState.Remove(address);
            _sawEtherealAlive.Remove(address);
            _rigSeenMs.Remove(address);
            _viewSpheres.Remove(address);
            _boneWriteAskedMs.Remove(address);
            _lastLit.Remove(address);
            _eyes.Remove(address);
            _bodyAndEyes.Remove(address);
            _clipAnimators.Remove(address);
            _bodies.Remove(address);
            _movers.Remove(address);
            _written.Remove(address);
            _compositeParts.Remove(address);
            _partMorphs.Remove(address);
            _textureLayers.Remove(address);
            _meshParts.Remove(address);
            _multiMeshSplit.Remove(address);
            _interiorMeshesPending.Remove(address);
            _interiorNodes.Remove(address);
            _nodeMesh.Remove(address);
            _relit.Remove(address);
            _attachments.Forget(address);
            _followers.Remove(address);
            _attachedStated.Remove(address);
            _childFacts.Remove(address);
            _justDetached.Remove(address);
            _unrigged.Remove(address);
            _awaitingRig.Remove(address);
            _extentHeldStreak.Remove(address);
            _drawRanges.Remove(address);
            _entityLightZone.Remove(address);
            _entityLayers.Remove(address);
            _offscreenDeferred.Remove(address);
        }

        private void ClearCorpseState()
        {
            // The corpse set and the three tracking maps are cleared together, so that no track
            // outlives the corpses built from it.
            _corpses.Clear();
            _deadCorpseState.Clear();
            _sawEtherealAlive.Clear();
            _pendingCrumble.Clear();
        }

        private Vector3 CurrentEyePosition()
        {
            // The first pose view's eye wins. Without pose views the hero position is used, and
            // the origin when there is no hero.
            if (_poseViewCount > 0)
            {
                return _poseViews[0].Eye;
            }
            return HeroPosition ?? Vector3.Zero;
        }

        private void ObserveCorpseLiveness(in HostBridge.GuestEntity entity, float walkDelta)
        {
            // A live creature marks the ethereal flag, which stays set until the address is
            // retired or the corpse state is cleared. Its dead track is dropped, so a creature
            // that dies again starts a new track.
            if (!entity.Appearance.IsDeadCreature)
            {
                if (Engine_CorpsePolicy.IsEtherealAppearance(entity.Appearance))
                {
                    _sawEtherealAlive.Add(entity.Address);
                }

                _deadCorpseState.Remove(entity.Address);
                return;
            }

            // A track is created on the first frame the creature is seen dead.
            if (!_deadCorpseState.TryGetValue(entity.Address, out var track))
            {
                track = new DeadCorpseTrack { RecordHash = entity.RecordHash };
                _deadCorpseState[entity.Address] = track;
            }
            // DeathAge sums walkDelta over every dead observation, and the record hash follows the
            // latest frame.
            track.DeathAge += walkDelta;
            track.RecordHash = entity.RecordHash;

            // The model path is looked up again on every dead frame until one resolves, and from
            // then on it is fixed.
            if (track.ModelPath == null)
            {
                string resolved = entity.ModelHash != 0
                    ? Engine_PropModelIndex.Resolve(entity.ModelHash)
                    : null;
                // As a fallback, the first composite model path whose name is excluded is taken
                // from the tracked mesh.
                if (string.IsNullOrEmpty(resolved) &&
                    _nodeMesh.TryGetValue(entity.Address, out var trackedMesh))
                {
                    resolved = FirstExcludedCompositeModelPath(trackedMesh);
                }
                if (!string.IsNullOrEmpty(resolved))
                {
                    track.ModelPath = resolved;
                    track.RecordExcluded = Engine_CorpsePolicy.IsExcludedRecord(entity.RecordHash, track.ModelPath);
                }
                else if (!track.RecordExcluded)
                {
                    // Without a path, exclusion is judged from the record alone. Once true, it is
                    // not computed again on this branch.
                    track.RecordExcluded = Engine_CorpsePolicy.IsExcludedRecord(entity.RecordHash, null);
                }
            }

            // Only a drawn body larger than scale 0.05 counts as seen dead, and that frame's look
            // is kept for later pinning.
            if (entity.Appearance.Drawn(false) && entity.Appearance.Scale > 0.05f)
            {
                track.SawVisibleWhileDead = true;
                track.LastDeadLook = entity.Appearance.VisualOnly;
            }
        }

        /// <summary>
        /// Returns the first composite path with an excluded name, in the order ModelPathsOf gives,
        /// or null when there is none or the mesh is null.
        /// </summary>
        private static string FirstExcludedCompositeModelPath(Mesh mesh)
        {
            if (mesh == null)
            {
                return null;
            }
            foreach (var path in Engine_MdlComposite.ModelPathsOf(mesh))
            {
                if (Engine_CorpsePolicy.HasExcludedName(path))
                {
                    return path;
                }
            }
            return null;
        }

        private HostBridge.EntityAppearance ResolveEffectiveAppearance(in HostBridge.GuestEntity entity,
            Engine_TitleGame title, out DeadCorpseTrack corpseTrack)
        {
            corpseTrack = null;
            // Only a dead, rigged or rig-awaiting, non-principal, non-companion creature that was
            // never seen ethereal while alive, and that has a visible, non-excluded dead track,
            // gets its look pinned.
            if (Engine_CorpsePolicy.Enabled &&
                entity.Appearance.IsDeadCreature &&
                !IsPrincipal(entity.Address) &&
                entity.Address != title.CompanionEntityAddress &&
                !_sawEtherealAlive.Contains(entity.Address) &&
                (_skeletons.ContainsKey(entity.Address) || _awaitingRig.Contains(entity.Address)) &&
                _deadCorpseState.TryGetValue(entity.Address, out var track) &&
                track.SawVisibleWhileDead &&
                !track.RecordExcluded)
            {
                // While the creature is unpinned, fully opaque and drawable, the guest's own
                // appearance passes through. The first fade below 0.98 or loss of drawability pins
                // the track for good.
                if (!track.FadePinned &&
                    entity.Appearance.Alpha >= 0.98f &&
                    entity.Appearance.Drawable)
                {
                    return entity.Appearance;
                }
                track.FadePinned = true;
                // corpseTrack is set only on the pinned path. Every other return leaves it null.
                corpseTrack = track;
                var visual = track.LastDeadLook.VisualOnly;
                var lanes = visual.TintLanes;
                // A tint that is not finite, or that is all zero, is replaced by ones, so the
                // pinned body is not drawn black or invalid.
                if (!lanes.IsFinite() || (lanes.X == 0f && lanes.Y == 0f && lanes.Z == 0f && lanes.W == 0f))
                {
                    lanes = Vector4.One;
                }
                // A scale that is not finite, or that is at or below 0.05, falls back to 1.
                float scale = float.IsFinite(visual.Scale) && visual.Scale > 0.05f ? visual.Scale : 1f;
                // The pinned look is the kept snapshot made fully opaque, with the lowest flag bit
                // set on top of its own flags.
                var effective = visual with
                {
                    Alpha = 1f,
                    CameraAlpha = 1f,
                    Scale = scale,
                    TintLanes = lanes,
                    Flags = visual.Flags | 1u,
                };
                return effective;
            }

            return entity.Appearance;
        }

        /// <summary>
        /// A creature's motion over its last step, converted to per-second velocity. Steps longer
        /// than four units are not body motion and give none.
        /// </summary>
        private static Vector3 ComputeInheritedVelocity(in HostBridge.GuestEntity entity)
        {
            if (!IsUsablePlacement(entity.PreviousPosition))
            {
                return Vector3.Zero;
            }
            var deltaEarth = ToGodot(entity.Position) - ToGodot(entity.PreviousPosition);
            // A squared length above 16 is a step longer than 4 units, which gives zero velocity.
            if (!deltaEarth.IsFinite() || deltaEarth.LengthSquared() > 16f)
            {
                return Vector3.Zero;
            }
            // Scales a per-step delta to units per second at fifteen steps a second, so a 0.2-unit
            // step gives 3.
            return deltaEarth * 15f;
        }

        private void TryCapturePendingCrumble(uint address, ulong uniqueId,
            Transform3D captureWorld, Engine_EntitySkeleton liveRig, Vector3 inheritedVelocity)
        {
            // The scratch dictionary is reused across calls, so its contents are copied into the
            // pending entry's own Bones.
            liveRig.CaptureWorldBones(captureWorld, _capturedBonesScratch);
            var pending = new PendingCrumble
            {
                UniqueId = uniqueId,
                EntityWorld = captureWorld,
                InheritedVelocity = inheritedVelocity,
            };
            foreach (var kv in _capturedBonesScratch)
            {
                pending.Bones[kv.Key] = kv.Value;
            }
            // A later capture for the same address replaces any earlier one.
            _pendingCrumble[address] = pending;
        }

        private void TryStartPendingCrumble(uint address, MeshInstance3D node, Mesh mesh,
            Transform3D toWorld, uint modelHash, ulong uniqueId)
        {
            if (!_pendingCrumble.TryGetValue(address, out var pending))
            {
                return;
            }
            // The pending capture is used up on the first attempt, even when the checks below stop
            // the start.
            _pendingCrumble.Remove(address);
            // A mismatch aborts only when both unique ids are nonzero. A 0 on either side is
            // accepted.
            if (pending.UniqueId != 0ul && uniqueId != 0ul && pending.UniqueId != uniqueId)
            {
                return;
            }
            // The start needs a model hash, a rig read from the mesh, a positive crumble check for
            // that model, and a fresh skeleton for the address.
            if (modelHash == 0 || Engine_MdlRig.TryFrom(mesh) is not { } parentRig ||
                !Engine_TitleGame.Active.Rig.IsDisarticulatedCrumble(0u, modelHash,
                    Engine_PropModelIndex.Resolve(modelHash),
                    parentRig.Parents) ||
                !_skeletons.TryGetValue(address, out var fresh))
            {
                return;
            }
            fresh.IsDisarticulated = true;
            Engine_ShadowSkeletons.SetEveryFrame(fresh.Node, true);
            // The rest scratch only grows, to the largest bone count seen, and is reused after
            // that.
            if (_restGlobalsScratch.Length < fresh.BoneCount)
            {
                _restGlobalsScratch = new Transform3D[fresh.BoneCount];
            }
            fresh.CopyRestGlobals(_restGlobalsScratch);
            // The node's live placement is used when it is in the tree. Otherwise the world
            // captured at death is used.
            var liveRootWorld = node.IsInsideTree() ? node.GlobalTransform : pending.EntityWorld;
            var rig = new Engine_DisarticulatedRig();
            // The seed is the address XORed with the low 32 bits of the unique id.
            rig.Initialize(liveRootWorld, fresh.BoneNames,
                new ReadOnlySpan<Transform3D>(_restGlobalsScratch, 0, fresh.BoneCount), fresh.Parents,
                pending.Bones, pending.InheritedVelocity, address ^ (uint)uniqueId);
            // The rig's initial model-space poses are written onto the fresh skeleton before it is
            // registered.
            fresh.ApplyModelSpacePoses(rig.ModelPoses);
            _disarticulated[address] = rig;
        }

        private bool TryAdoptRetiredCorpse(uint address)
        {
            // Adoption is refused during shutdown, with the corpse policy off, in game while the
            // world is inactive, or when there is no dead track or no valid node.
            if (_shuttingDown || !Engine_CorpsePolicy.Enabled ||
                (HostBridge.IsInGame && !HostBridge.WorldIsActive()) ||
                !_deadCorpseState.TryGetValue(address, out var track) ||
                !_nodes.TryGetValue(address, out var node) ||
                !GodotObject.IsInstanceValid(node))
            {
                return false;
            }

            // A missing or invalid skeleton is passed to the policy as hasSkeleton false rather
            // than stopping adoption here.
            bool hasSkeleton = _skeletons.TryGetValue(address, out var skeleton) &&
                GodotObject.IsInstanceValid(skeleton.Node);
            // rig is null when the address has no disarticulated rig.
            _disarticulated.TryGetValue(address, out var rig);
            var candidate = new Engine_CorpsePolicy.CorpseCandidate(
                true,
                hasSkeleton,
                track.SawVisibleWhileDead,
                _sawEtherealAlive.Contains(address),
                IsPrincipal(address),
                address == Engine_TitleGame.Active.CompanionEntityAddress,
                track.RecordHash,
                track.ModelPath,
                track.RecordExcluded);
            if (!Engine_CorpsePolicy.IsEligibleCorpse(candidate))
            {
                return false;
            }

            // The node is taken out of batching before the corpse set takes it over.
            Unbatch(address, node);
            _corpses.Adopt(node, skeleton, rig, track.LastDeadLook, track.DeathAge);
            // Returning true makes RetireAddress leave the node alive instead of freeing it.
            return true;
        }
    }
}
