using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Host;
using Peldelix.Lighting;
using Peldelix.Models;

namespace Peldelix.Game;

/// <summary>
/// The per-frame entity walk: reads the guest's entities, creates, updates and parks their nodes,
/// and times the walk by rows and sections.
/// </summary>
public partial class GameEntities
{
    // The period, in walks, at which a still entity's reading is checked again.
    private const int ReconcileTicks = 30;

    // The tag a parked building carries in the skip index.
    private const int BuildingTag = 1;

    private void ProcessBody(double delta)
    {
        long walkStart = Stopwatch.GetTimestamp();
        // Work finished off the main thread is applied first, so the walk sees its meshes.
        while (_completions.TryDequeue(out var completion)) completion();
        if (_shuttingDown || !HostEntityWalk.TryTake(out var walk) || walk.Entities == null)
        {
            ApplyDrawn();
            return;
        }
        _ticks++;
        // Sections are timed only while a profiler takes the frame's zones.
        _timeSections = Engine_FramePhases.ZoneBegin != null;
        _stillTicksThisWalk = Math.Max(1, ReconcileTicks * StillReconcileScale);
        // A walk ran its tick when the guest's clock moved on since the last walk.
        uint walkTick = walk.AfterTick != 0 ? walk.AfterTick : HostBridge.SimTick;
        _tickCompletedThisWalk = walkTick != _feedTickApplied;
        _feedTickApplied = walkTick;
        _farRigHz = FarRigPoseHz;
        _farRigFromSeconds = _farRigToSeconds;
        _farRigToSeconds = Time.GetTicksMsec() / 1000.0;
        float walkDelta = (float)_guestWalkElapsed;
        _guestWalkElapsed = 0;
        if (HostBridge.IsInGame && HostBridge.WorldIsActive()) _walkedWhileWorldActive = true;
        SampleSimClock();
        ReadPoseViews();
        BeginRowTiming();
        _rigPropsHeld = 0;
        _buildingsHeld = 0;
        _reparked = 0;
        _offscreenDeferredThisWalk = 0;
        Array.Clear(_rigPropMiss);
        _awaitingCreate = 0;
        _awaitingBuild = 0;
        _awaitingStub = 0;
        _dynamicCasterAddresses.Clear();
        _dynamicCasterPositions.Clear();
        _createTicksThisFrame = 0;
        uint hero = HostBridge.HeroEntityAddress();
        var (playerOne, playerTwo) = HostBridge.CoopPlayerEntities();
        _principals = (hero, hero, 0, 0, hero, playerOne, playerTwo, 0);
        if (playerTwo == 0) PlayerTwoPosition = null;
        var title = Engine_TitleGame.Active;
        // While the title holds a look preview, the previewed player's entity (the one that takes
        // that player's tan, ComposeHeld) skips the morph caches.
        int previewPlayer = title.HeroMorphPreviewHeld ? title.HeroMorphPreviewPlayer : 0;
        _morphPreviewHero = previewPlayer == 1 ? _principals.Scout : previewPlayer == 2 ? _principals.Materialise : 0;
        if (walk.Unknown != (uint)_lastUnknown)
        {
            _lastUnknown = (int)walk.Unknown;
            _lastUnknownVtables = walk.UnknownVtables ?? Array.Empty<HostBridge.UnknownPlacement>();
            var keys = new List<string>(_lastUnknownVtables.Length);
            foreach (var unknown in _lastUnknownVtables) keys.Add(UnknownPlacementKey(unknown));
            _unknownSignature = string.Join(",", keys);
        }
        // Batches turned off give their entities back to their own nodes.
        if (!Engine_EntityBatches.Enabled && _batches != null) UnbatchAll();
        // Batches relight once a baked lighting change has landed.
        _batches?.Refresh();
        // The host's attachments this walk, so parts find their parents.
        _attachments.Refresh();
        // A change in their membership sends the children back through the walk, where they join
        // _attached (a detached one is invalidated by PlaceAttached).
        if (_skipAttachmentsVersion != _attachments.Version)
        {
            _skipAttachmentsVersion = _attachments.Version;
            foreach (uint child in _attachments.Children) _skipIndex.Invalidate(child);
        }
        _seen.Clear();
        _liveRecords.Clear();
        _attached.Clear();
        _drawnRecords.Clear();
        _drawnKeys.Clear();
        // Begun even while the index is off, so Retire never reads a past walk's owned hits.
        _skipIndex.BeginWalk();
        Engine_EntityAppearance.BeginWalk();
        Engine_EntityHighlight.BeginWalk();
        Engine_EntitySkeleton.BeginFrame();
        Engine_EntityHighlightLayer.Ensure(this);
        long prologueTicks = Stopwatch.GetTimestamp() - walkStart;
        long skipTicks = 0, clipTicks = 0;
        int posed = 0, posedWritten = 0, pastPrologue = 0;
        var createBudget = EntityCreateBudgetMs > 0
            ? (long)(EntityCreateBudgetMs * Stopwatch.Frequency / 1000.0) : long.MaxValue;
        int created = 0;
        Transform3D toWorld = GlobalTransform;
        ulong nowMs = Time.GetTicksMsec();

        var entities = walk.Entities;
        for (int row = 0; row < entities.Count; row++)
        {
            var entity = entities[row];
            _liveRecords.Add(entity.RecordHash);
            uint address = entity.Address;
            if (address == 0 || !IsUsablePlacement(entity.Position)) continue;
            // While the title restates entities (decorate's targets), each passes through its Appearance.
            if (title.RestatesEntities) entity = title.Appearance(entity);
            _guestPlacements[address] = (entity.Position, entity.Rotation);

            // An unchanged entity the skip index still holds is not walked again.
            long skipFrom = SectionClock();
            Engine_EntitySkipIndex.Kind kind = default;
            int tag = 0;
            bool indexed = SkipIndexEnabled
                && _skipIndex.TryFind(address, entity.UniqueId, row, out kind, out tag);
            if (indexed) SkipIndexHits++;
            if (indexed && !entity.Changed && HeldThisWalk(address, kind, tag))
            {
                _skipIndex.Take();
                SkipIndexHeld++;
                if (kind == Engine_EntitySkipIndex.Kind.RigProp) _rigPropsHeld++;
                else if (tag == BuildingTag) _buildingsHeld++;
                if (_timeSections) skipTicks += Stopwatch.GetTimestamp() - skipFrom;
                continue;
            }
            if (indexed && kind == Engine_EntitySkipIndex.Kind.RigProp && entity.Changed) _rigPropMiss[2]++;
            if (_timeSections) skipTicks += Stopwatch.GetTimestamp() - skipFrom;
            // A record the title claims (its golden cock, its mirror) is drawn by the title, not here.
            if (title.ObserveEntity(in entity)) continue;
            pastPrologue++;
            OpenRow(in entity, SectionClock());

            ObserveCorpseLiveness(in entity, walkDelta);
            var look = ResolveEffectiveAppearance(in entity, title, out var corpseTrack);

            // The node is created once its mesh is there, within the frame's creation budget.
            bool multiRoute = entity.ModelHash == 0;
            Mesh mesh = ResolveMesh(in entity, multiRoute, out bool hasParts);
            bool newMesh = true;
            if (!_nodes.TryGetValue(address, out var node) || !GodotObject.IsInstanceValid(node))
            {
                // A mesh still building is counted by its build; an entity with nothing to draw is
                // parked as such until its recheck.
                if (mesh == null)
                {
                    if (!hasParts)
                    {
                        _nothingToDraw[address] = entity.UniqueId;
                        if (SkipIndexEnabled && !entity.Changed)
                            _skipIndex.Park(address, entity.UniqueId, Engine_EntitySkipIndex.Kind.Nothing,
                                entity.RecordHash, null);
                    }
                    CloseRow();
                    continue;
                }
                if (created >= MaxCreationsPerFrame || _createTicksThisFrame > createBudget)
                {
                    _awaitingCreate++;
                    _creationsDeferred++;
                    CloseRow();
                    continue;
                }
                _createFrom = Stopwatch.GetTimestamp();
                node = CreateNode(in entity, mesh);
                // The world has taken the record over: its static copies are hidden.
                Twins?.Claim(entity.RecordHash);
                _createTicksThisFrame += Stopwatch.GetTimestamp() - _createFrom;
                created++;
            }
            else if (mesh != null && _nodeMesh.GetValueOrDefault(address) != mesh)
            {
                ShowMesh(address, node, mesh);
            }
            else newMesh = false;
            // Every seen address has a node, which Retire's count relies on.
            _seen.Add(address);
            _drawnRecords.Add(entity.RecordHash);
            // The classic lights resolve a record's light zone through the entity last noted for it.
            Engine_ClassicZones.NoteEntity(entity.RecordHash, address);
            // Its model's key names the place it is drawn at, as a held entry's key does (AddDrawn).
            if (entity.ModelHash != 0 && ModelKeyFor(entity.ModelHash) is { } drawnKey)
                _drawnKeys.Add((address, drawnKey));
            _nothingToDraw.Remove(address);
            _nodeUid[address] = entity.UniqueId;
            _lastModelHash[address] = entity.ModelHash;
            if (multiRoute) SyncInteriorMesh(in entity, node, _adoptions.ContainsKey(address));
            // A rigged entity's own node takes the cluster cut by its interior's rule: on a new mesh
            // or a new rig (one the last retry made, TryRig), and when due; adopted entities skip it.
            if (_skeletons.ContainsKey(address) && !_adoptions.ContainsKey(address)
                && (_rigged.Remove(address) || newMesh || Due(address, 30)))
            {
                Engine_HiddenClusters.Apply(node, address);
                Engine_ShadowProxy.SyncHidden(node);
            }

            bool principal = IsPrincipal(address);
            Engine_EntityAppearance.Apply(node, in look, principal);
            Engine_EntityHighlight.Apply(node, entity.Highlighted, entity.HighlightColour, entity.Highlight);
            _lastLook[address] = look;
            uint layers = EntityLayers(in entity);
            if (_entityLayers.GetValueOrDefault(address) != layers)
            {
                _entityLayers[address] = layers;
                node.Layers = layers;
            }

            // The stated pose is smoothed, scaled by the look and placed.
            var stated = PlacementOf(entity);
            Transform3D drawn = Engine_EntityAppearance.Scaled(Drawn(entity, stated), in look);
            _skeletons.TryGetValue(address, out var rig);
            if (corpseTrack != null && rig != null && !_pendingCrumble.ContainsKey(address)
                && entity.Changed)
                TryCapturePendingCrumble(address, entity.UniqueId, toWorld * drawn, rig,
                    ComputeInheritedVelocity(in entity));
            if (_attachments.ParentOf(address) != 0) _attached.Add((address, node, drawn));
            else Place(address, node, drawn);
            // Relit once placed: a new node still stands at the origin until Place.
            RefreshEntityLightZone(address, out uint previousZone);
            if (previousZone != _entityLightZone.GetValueOrDefault(address) || !_relit.Contains(address))
            {
                RelightEntity(node);
                _relit.Add(address);
            }
            if (IsDynamicShadowEntity(address))
            {
                _dynamicCasterAddresses.Add(address);
                _dynamicCasterPositions.Add((toWorld * drawn).Origin);
            }
            if (address != 0 && address == hero)
            {
                HeroPosition = (toWorld * drawn).Origin;
                HeroGuestPosition = entity.Position;
                HeroGuestRotation = entity.Rotation;
                // The hero's zone comes from the walk's own light-zone lookup; a zero answer keeps the known one.
                if (_entityLightZone.GetValueOrDefault(address) is var heroZone and not 0) Engine_LightZones.HeroZone = heroZone;
                SampleFacing(address, node, entity.Rotation);
                title.ObserveHero(entity, walkTick);
                // The dx12 skip mask's hero bit hides the hero; clearing it gives back what the look draws.
                node.Visible = !SkipHeroRendering && look.VisualOnly.Drawn(principal);
            }
            else if (address == playerTwo)
            {
                // The second player's place and zone, which the second view is judged from.
                PlayerTwoPosition = (toWorld * drawn).Origin;
                if (_entityLightZone.GetValueOrDefault(address) is var secondZone and not 0) SecondViewZone = secondZone;
            }

            // Rigs are posed at full rate in view and at the far-rig rate out of it.
            if (rig != null)
            {
                long clipFrom = SectionClock();
                // Parts a mod hides (hide_part), and the head of a player who looks in first person.
                Engine_HiddenPartModifier.EnsureFor(rig.Node, address);
                int player = Engine_FirstPersonView.PlayerOf(address, _principals.Hero, playerTwo);
                if (player != 0) Engine_FirstPersonHead.Ensure(rig.Node, player);
                ulong sinceWrite = nowMs - _boneWriteAskedMs.GetValueOrDefault(address);
                if (principal || InViewForRepose(address, toWorld, nowMs)
                    || FarRigPosesThisStep(address, sinceWrite))
                {
                    var animator = ClipAnimatorFor(address, rig);
                    if (!animator.IsCharacterRig) DriveLocomotion(address, node, rig);
                    _animating.Add(address);
                    _boneWriteAskedMs[address] = nowMs;
                    posed++;
                    if (_written.TryGetValue(address, out var written) && written.Node == node) posedWritten++;
                    if (!principal) FarRigsWritten++;
                }
                else
                {
                    FarRigsHeld++;
                    _offscreenDeferred.Add(address);
                    _offscreenDeferredThisWalk++;
                }
                StateVisibleExtent(address, node, rig);
                // A settled rig prop that did not change is held until its recheck.
                if (SkipIndexEnabled && HoldRigProps && !principal
                    && _clipAnimators.TryGetValue(address, out var clip) && !clip.IsCharacterRig)
                {
                    if (!indexed) _rigPropMiss[0]++;
                    if (_movers.Contains(address)) _rigPropMiss[1]++;
                    else if (!clip.IsSettled) _rigPropMiss[3]++;
                    else if (!entity.Changed)
                    {
                        _skipIndex.Park(address, entity.UniqueId, Engine_EntitySkipIndex.Kind.RigProp,
                            entity.RecordHash, ModelKeyFor(entity.ModelHash));
                        _reparked++;
                    }
                }
                if (_timeSections) clipTicks += Stopwatch.GetTimestamp() - clipFrom;
            }
            else
            {
                // The draw range is stamped on a new node and again when its recheck comes due.
                if (!_drawRanges.ContainsKey(address) || Due(address, _stillTicksThisWalk))
                    StateDrawRange(address, node);
                NoteStill(in entity, node, _nodeMesh.GetValueOrDefault(address),
                    _adoptions.ContainsKey(address));
                if (!entity.Changed && SkipIndexEnabled) ParkAsNextWalk(in entity, node, multiRoute);
            }
            CloseRow();
        }

        _lastEntities = entities;
        _lastCount = entities.Count;
        Peldelix.Fx.Engine_FxRecipes.ApplyEntities(entities, entity => toWorld * PlacementOf(entity), this);
        if (SkipIndexEnabled) _skipIndex.EndWalk();
        Retire();
        RetryRigs();
        // The place hides: a static copy without a record standing where a live entity of its model is drawn is hidden.
        if (_dirtyPlaceHides) { FillDrawnPlaces(); Twins?.HideAtPlaces(_drawnPlaces); _dirtyPlaceHides = false; }
        // The static twins are retired for the records drawn this walk, the held ones with them;
        // without the host's layer report the layer gate is off.
        _skipIndex.AddDrawn(_drawnRecords, _drawnKeys);
        uint[] deactivated = HostBridge.GetDeactivatedLayers();
        _deactivatedLayers.Clear();
        if (deactivated != null) _deactivatedLayers.UnionWith(deactivated);
        Twins?.Reconcile(_liveRecords, _drawnRecords, !HostBridge.EntitiesTruncated,
            deactivated == null ? null : _deactivatedLayers.Contains);
        _reconciledOnce = true;
        if (!Engine_ServerSyncs.LoadCoverActive) _postLoadScreenWalks++;
        long drawnFrom = Stopwatch.GetTimestamp();
        ApplyDrawn(fromWalk: true);
        long drawnTicks = Stopwatch.GetTimestamp() - drawnFrom;
        double toMs = 1000.0 / Stopwatch.Frequency;
        LastLoopMs = (Stopwatch.GetTimestamp() - walkStart) * toMs;
        Engine_FramePhases.Record("ent.loop", LastLoopMs);
        if (_timeSections)
            RecordSections(prologueTicks, skipTicks, clipTicks, drawnTicks,
                LastLoopMs - (prologueTicks + skipTicks + clipTicks + drawnTicks) * toMs, toMs);
        PublishRowCounts(entities.Count, posed, posedWritten, pastPrologue);
    }

    /// <summary>The mesh an entity shows: its covering parts, its model parts or its model hash.</summary>
    private Mesh ResolveMesh(in HostBridge.GuestEntity entity, bool multiRoute, out bool hasParts)
    {
        if (multiRoute) return ResolveMultiMesh(entity.Address, out hasParts);
        uint[] eyes = EyesOf(entity.Address, entity.UniqueId);
        if (eyes.Length != 0)
        {
            // Composed from the body and eyes here: ResolveComposite, when due, fetches the parts
            // again without the body.
            uint address = entity.Address;
            uint[] parts = _compositeParts[address] = BodyAndEyes(address, entity.ModelHash, eyes);
            hasParts = true;
            return ComposeHeld(address, parts);
        }
        Mesh composite = ResolveComposite(entity.Address, out hasParts);
        if (hasParts) return composite;
        if (entity.ModelHash == 0) return null;
        // A hash that resolves to nothing is cached as null; any other null is a load under way,
        // counted as a build the release waits for, or apart when its file is a header-only stub
        // (never cached, so it loads again and again).
        Mesh model = Resolve(entity.ModelHash);
        hasParts = model != null || !_meshes.ContainsKey(entity.ModelHash);
        if (model == null && hasParts)
        {
            if (_stubReturns.ContainsKey(entity.ModelHash)) _awaitingStub++;
            else _awaitingBuild++;
        }
        return model;
    }

    /// <summary>A new node for an entity, rigged when its mesh carries a rig.</summary>
    private MeshInstance3D CreateNode(in HostBridge.GuestEntity entity, Mesh mesh)
    {
        uint address = entity.Address;
        var node = new MeshInstance3D { Name = $"Entity_{address:X8}" };
        node.SetMeta(MetaEntityModel, entity.ModelHash);
        node.SetMeta(MetaEntityRecord, entity.RecordHash);
        node.SetMeta("entity_address", address);
        AddChild(node);
        _nodes[address] = node;
        ShowMesh(address, node, mesh);
        LightEntity(node);
        if (TryRig(address, node, mesh))
        {
            if (_skeletons.TryGetValue(address, out var rig)) ReportRig(mesh, rig);
            TryStartPendingCrumble(address, node, mesh, GlobalTransform, entity.ModelHash, entity.UniqueId);
        }
        else
        {
            _unrigged.Add(address);
            if (Engine_MdlRig.TryFrom(mesh) != null) _awaitingRig.Add(address);
        }
        return node;
    }

    private void ShowMesh(uint address, MeshInstance3D node, Mesh mesh)
    {
        node.Mesh = mesh;
        _nodeMesh[address] = mesh;
        _skipIndex.Invalidate(address);
        AndroidEntityProps.ApplyVisibilityRange(node, mesh);
    }

    /// <summary>The walks between two checks of a held entity's kind.</summary>
    private int RecheckFor(Engine_EntitySkipIndex.Kind kind, int tag) =>
        Math.Max(1, kind == Engine_EntitySkipIndex.Kind.RigProp
            ? Engine_EntitySkipIndex.RigPropRecheckTicks
            : Engine_EntitySkipIndex.RecheckTicks(kind, ReconcileTicks, StillReconcileScale));

    /// <summary>Whether a held kind still holds when its recheck comes due: only an adopted body,
    /// which its twin owns, is held through it; any other is walked again.</summary>
    private bool HeldDue(Engine_EntitySkipIndex.Kind kind) => kind == Engine_EntitySkipIndex.Kind.Adopted;

    /// <summary>Whether what the entity was parked as is still so.</summary>
    private bool HoldsKind(uint address, Engine_EntitySkipIndex.Kind kind, int tag)
    {
        switch (kind)
        {
            case Engine_EntitySkipIndex.Kind.Nothing:
                return _nothingToDraw.ContainsKey(address);
            case Engine_EntitySkipIndex.Kind.Adopted:
                return _adoptions.ContainsKey(address);
            case Engine_EntitySkipIndex.Kind.Batched:
                return _batches?.Contains(address) == true;
            case Engine_EntitySkipIndex.Kind.RigProp:
                if (!HoldRigProps) return false;
                return _skeletons.ContainsKey(address) && !_movers.Contains(address);
            default:
                if (tag == BuildingTag && !HoldBuildings) return false;
                return _nodes.TryGetValue(address, out var node) && GodotObject.IsInstanceValid(node)
                    && !_movers.Contains(address);
        }
    }

    /// <summary>Parks a still building, whose parts its covering names, for the next walk.</summary>
    private void ParkHeldBuilding(in HostBridge.GuestEntity entity)
    {
        string[] keys = null;
        if (_multiMeshSplit.TryGetValue(entity.Address, out var split))
        {
            var parts = new List<string>(split.Body.Length + split.Interior.Length);
            foreach (uint part in split.Body) parts.Add(ModelKeyFor(part));
            foreach (uint part in split.Interior) parts.Add(ModelKeyFor(part));
            // A part whose model resolves to no key names no drawn place.
            parts.RemoveAll(key => key == null);
            keys = parts.ToArray();
        }
        _skipIndex.Park(entity.Address, entity.UniqueId, Engine_EntitySkipIndex.Kind.Still,
            entity.RecordHash, null, keys, BuildingTag);
    }
}
