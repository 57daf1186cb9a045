/*
 * Decides, per guest entity, whether to draw the transform the guest stated or a smoothed one from
 * a per-address timeline, and turns the same per-address tables (_nodes, _skeletons, _bodies,
 * _clipAnimators) into plain dictionaries and strings for diagnostics. Drawn keeps _bodies and
 * _movers in step with each entity and bumps LiveOnlyEntities or BlendedEntities depending on
 * which transform it returns. A trace is armed with BeginTrace, filled by SampleTrace for the
 * matching address until its budget runs out, and read back with TraceReport. ArmCloseup renders
 * once into a shared SubViewport whose image CloseupImage returns.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Godot;
using Peldelix.Animations;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Gdb;
using Peldelix.Host;
using Peldelix.Models;
using Peldelix.Textures;

namespace Peldelix.Game;

/// <summary>
/// Game entities: the bodies the guest simulates, drawn and smoothed between
/// their restated ticks, together with the diagnostics that describe them.
/// </summary>
public partial class GameEntities : Node3D
{
  /// <summary>Smooths the drawn body between restated ticks, and records every tick through a
  /// stated transform whether or not it is drawn.</summary>
  Transform3D Drawn(HostBridge.GuestEntity entity, Transform3D stated) {
    // Entities that neither interpolate nor own a skeleton drop any timeline and mover entry, so
    // if they start interpolating later they begin from a fresh Reset rather than a stale sample.
    if (!entity.Interpolate && !_skeletons.ContainsKey(entity.Address)) {
      _bodies.Remove(entity.Address);
      _movers.Remove(entity.Address);
      LiveOnlyEntities ++;
      return stated;
    }

    var tick = Engine_TickClock.GuestGameTick;

    // On first sighting the timeline is seeded at the current tick with the stated transform, and
    // that transform is drawn unchanged; blending can only start once a later, different transform
    // arrives.
    if (!_bodies.TryGetValue(entity.Address, out var timeline)) {
      timeline = new(true);
      timeline.Reset(tick, stated);
      _bodies[entity.Address] = timeline;
      LiveOnlyEntities ++;
      return stated;
    }

    // A restatement is any approximate change in origin or basis from the newest stored sample, so
    // tiny float differences do not count as motion.
    var restated = !stated.Origin.IsEqualApprox(timeline.Newest.Origin)
                 || !stated.Basis.IsEqualApprox(timeline.Newest.Basis);

    if (restated) {
      var previous = timeline.Newest;
      // A jump of more than 4 units (squared distance over 16) is treated as a teleport: the
      // timeline restarts there and the stated transform is drawn, so the body never blends across
      // the gap. A move of 3 units gives 9 and is smoothed; a move of 5 gives 25 and snaps.
      if (previous.Origin.DistanceSquaredTo(stated.Origin) > 16f) {
        timeline.Reset(tick, stated);
        _movers.Remove(entity.Address);
        LiveOnlyEntities ++;
        return stated;
      }
    }

    // The guest stamps every simulated tick with its own game tick, so a
    // differing value is a new geometry. The frame rate can skip one, so a
    // further tick since the newest sample also reads as a restatement --
    // which lets a record the guest only built into after its own frame rate
    // settled still take the stated transform from the next Step that carries
    // a new one.
    if (restated || (_tickCompletedThisWalk && tick - timeline.NewestTick >= 4)) {
      // The stamp passed to Observe comes from the current tick, the newest stored tick, whether
      // the timeline is empty and whether the transform actually changed.
      var stamp = ResolvePlacementStamp(tick, timeline.NewestTick, timeline.Empty, restated);

      timeline.Observe(stamp, stated);
    }

    // Only a changed transform marks the entity as a mover and notifies the drawn-frame clock; a
    // sample filed because ticks elapsed does not.
    if (restated) {
      _movers.Add(entity.Address);
      Engine_DrawnFrame.NoteRestated();
    }

    // Advance runs on every pass through here, even with no new sample, so the blend moves forward
    // with the draw clock's NowUsec and DrawTick.
    var drawn = timeline.Advance(Engine_DrawnFrame.NowUsec, Engine_DrawnFrame.DrawTick);

    // Once the timeline reports Settled, the blended value is discarded, the entity leaves _movers
    // and the stated transform is drawn.
    if (timeline.Settled) {
      _movers.Remove(entity.Address);
      LiveOnlyEntities ++;
      return stated;
    }

    // The smoothing clock only advances inside Drawn, so a bound entity that
    // settles and restates within one draw-tick undercount never ticks again
    // and the blend starts the restatement from a frozen position. Counted in
    // _movers for exactly the smoothing window, then removed.
    _movers.Add(entity.Address);

    // Only this path returns the blended transform; every earlier return counts toward
    // LiveOnlyEntities instead.
    BlendedEntities ++;
    return drawn;
  }

  /// <summary>Arms the per-tick trace for one body, for the given number of samples.</summary>
  public void BeginTrace(uint address, int frames) {
    // Arming replaces any earlier trace: the address and sample budget are overwritten and
    // collected samples discarded.
    _traceAddress = address;
    _traceRemaining = frames;
    _trace.Clear();
  }

  /// <summary>The samples the armed trace has collected so far.</summary>
  public List<Dictionary<string, object>> TraceReport() {
    // Each sample becomes a dictionary with vectors as three-element float arrays; a NaN newest
    // tick, recorded when the body had no timeline, is reported as null.
    var report = new List<Dictionary<string, object>>();
    foreach (var (usec, tick, drawn, stated, hip, newest, drawTick) in _trace) {
      report.Add(new Dictionary<string, object> {
        ["usec"] = usec,
        ["tick"] = tick,
        ["drawn"] = new[] { drawn.X, drawn.Y, drawn.Z },
        ["stated"] = new[] { stated.X, stated.Y, stated.Z },
        ["hip"] = new[] { hip.X, hip.Y, hip.Z },
        ["newest"] = double.IsFinite(newest) ? (object?)newest : null,
        ["drawTick"] = drawTick,
      });
    }
    return report;
  }

  /// <summary>
  /// Records one sample when the address matches the armed trace and budget remains, decrementing
  /// first, so at most frames samples are kept per BeginTrace. The hip is the rig's hip bone pose
  /// mapped through the node's local Transform, or zero without a rig or hip bone; the tick is
  /// HostBridge.SimTick.
  /// </summary>
  void SampleTrace(uint address, MeshInstance3D node, Transform3D stated, Engine_EntitySkeleton? rig) {
    if (address != _traceAddress || _traceRemaining <= 0)
      return;

    _traceRemaining --;

    var hip = Vector3.Zero;
    if (rig != null && rig.TryBone(Engine_TitleRig.RigRole.Hip, out var hipBone))
      hip = (node.Transform * rig.Node.GetBoneGlobalPose(hipBone)).Origin;

    // NaN marks a body that has no smoothing timeline at this moment.
    var newest = _bodies.TryGetValue(address, out var timeline) ? timeline.NewestTick : double.NaN;
    _trace.Add((Time.GetTicksUsec(), HostBridge.SimTick, node.Transform.Origin, stated.Origin, hip, newest, Engine_DrawnFrame.DrawTick));
  }

  /// <summary>Arm a closeup render of a node, aimed at one of its bones when named.
  /// The viewport renders once and then stays disabled until armed again.
  /// Returns false when the address has no node.</summary>
  public bool ArmCloseup(uint address, string bone, float distance, int size) {
    if (!_nodes.TryGetValue(address, out var node))
      return false;

    // The viewport and camera are built once on first use, share the scene's World3D so they see
    // the same objects, and start disabled so nothing renders until armed.
    if (_closeup == null) {
      _closeup = new SubViewport {
        Size = new Vector2I(size, size),
        RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
        RenderTargetClearMode = SubViewport.ClearMode.Always,
        World3D = GetViewport().World3D,
        Msaa3D = Viewport.Msaa.Msaa4X,
      };
      _closeupCamera = new Camera3D { Current = true, Near = 0.02f, Far = 50f, Fov = 30f };
      _closeup.AddChild(_closeupCamera);
      AddChild(_closeup);
    }

    // Size is reapplied on every arm because the one viewport is reused across calls that may ask
    // for different sizes.
    _closeup.Size = new Vector2I(size, size);

    // Default aim is one unit above the node origin; a non-empty bone name the rig resolves
    // replaces it with that bone's world position.
    var target = node.GlobalTransform.Origin + Vector3.Up;
    var forward = -node.GlobalTransform.Basis.Z;
    if (_skeletons.TryGetValue(address, out var rig) && bone.Length != 0 && rig.TryBone(bone, out var boneIndex))
      target = (node.GlobalTransform * rig.Node.GetBoneGlobalPose(boneIndex)).Origin;

    // The eye sits distance units along the node's forward axis (negative local Z) from the target
    // and looks back at it, so the shot faces the front of the body.
    var eye = target + forward.Normalized() * distance;
    _closeupCamera!.GlobalTransform = new Transform3D(Basis.Identity, eye).LookingAt(target, Vector3.Up);
    // Setting Once after placing the camera makes the single render use this size and placement.
    _closeup.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
    return true;
  }

  /// <summary>
  /// Null before the first ArmCloseup; otherwise the viewport's current texture image, which
  /// reflects the last render that has actually run.
  /// </summary>
  public Image? CloseupImage() {
    return _closeup?.GetTexture().GetImage();
  }

  /// <summary>
  /// Lists only live clip animators; the ages are milliseconds since the rig was last seen and
  /// since a bone write was last asked for, with -1 where no time was recorded. Address and top
  /// clip key are eight-digit hex.
  /// </summary>
  public List<Dictionary<string, object>> DescribeAnimators() {
    var animators = new List<Dictionary<string, object>>();
    var now = Time.GetTicksMsec();
    foreach (var (address, animator) in _clipAnimators) {
      if (!animator.Alive)
        continue;

      animators.Add(new Dictionary<string, object> {
        ["address"] = $"{address:X8}",
        ["seenMsAgo"] = _rigSeenMs.TryGetValue(address, out var seen) ? (long)(now - seen) : -1L,
        ["writeAskedMsAgo"] = _boneWriteAskedMs.TryGetValue(address, out var asked) ? (long)(now - asked) : -1L,
        ["driven"] = animator.Driven,
        ["lastFallback"] = animator.LastFallback,
        ["bones"] = animator.BoneCount,
        ["restBones"] = animator.LastRestBones,
        ["mostlyRestFrames"] = animator.MostlyRestFrames,
        ["topClip"] = $"{animator.LastTopKey:X8}",
        ["topShare"] = animator.LastTopShare,
        ["postOps"] = animator.PostOpsApplied,
        ["channels"] = animator.LastChannels,
        ["overlays"] = animator.LastOverlays,
        ["clips"] = animator.DescribeClips(),
      });
    }
    return animators;
  }

  /// <summary>
  /// Null when the address has no clip animator; otherwise the animator builds its own description.
  /// </summary>
  public List<Dictionary<string, object>>? DescribeLeaves(uint address) {
    if (!_clipAnimators.TryGetValue(address, out var animator))
      return null;
    return animator.Describe(address);
  }

  /// <summary>
  /// Null when the address has no rig; the filter is passed through to the rig unchanged.
  /// </summary>
  public List<string>? DescribeLocalSources(uint address, string filter) {
    if (!_skeletons.TryGetValue(address, out var rig))
      return null;
    return rig.DescribeLocalSources(address, filter);
  }

  /// <summary>
  /// Needs both a node and a rig, else null. Reports the node subtree, binds whose rest times bind
  /// pose is not identity, bones carrying scale, and per surface how far CPU-skinned vertices move
  /// from an anchor bone's pose.
  /// </summary>
  public Dictionary<string, object>? DescribeSkinning(uint address, string anchor) {
    if (!_nodes.TryGetValue(address, out var node) || !_skeletons.TryGetValue(address, out var rig))
      return null;

    var skeleton = rig.Node;
    var boneCount = skeleton.GetBoneCount();
    var report = new Dictionary<string, object> {
      ["node"] = node.GetPath().ToString(),
      ["skeletonPath"] = node.Skeleton.ToString(),
      ["bones"] = boneCount,
      ["skinIsRigs"] = node.Skin == rig.Skin,
    };

    var tree = new List<string>();
    // Recursive walk indented two spaces per depth; the 64-line cap is checked on entry, so large
    // trees are truncated rather than walked in full.
    void Walk(Node current, int depth) {
      if (tree.Count >= 64)
        return;
      var visibility = current is Node3D spatial ? $" visible={spatial.Visible}" : string.Empty;
      var meshInfo = current is MeshInstance3D meshNode
        ? $" mesh={meshNode.Mesh?.GetSurfaceCount() ?? 0} surfaces skin={(meshNode.Skin == null ? "none" : meshNode.Skin.GetBindCount().ToString())} layers={meshNode.Layers:X}"
        : string.Empty;
      tree.Add($"{new string(' ', depth * 2)}{current.Name} [{current.GetType().Name}]{visibility}{meshInfo}");
      foreach (var child in current.GetChildren())
        Walk(child, depth + 1);
    }
    Walk(node, 0);
    report["tree"] = tree;

    // The rest needs skin binds and raw surface arrays, so anything but a skinned ArrayMesh ends
    // here with only the tree.
    if (node.Skin is not { } skin || node.Mesh is not ArrayMesh arrayMesh) {
      report["error"] = "no skin or not an ArrayMesh";
      return report;
    }

    var bindCount = skin.GetBindCount();
    var posed = new Transform3D[bindCount];
    var notInverseRest = new List<string>();
    for (var bind = 0; bind < bindCount; bind++) {
      var bone = skin.GetBindBone(bind);
      var name = skin.GetBindName(bind).ToString();
      // A bind with no bone index falls back to a lookup by its name.
      if (bone < 0 && name.Length != 0)
        bone = skeleton.FindBone(name);

      // Unresolvable binds are listed and posed as identity, so vertices that reference them still
      // get a defined matrix.
      if (bone < 0 || bone >= boneCount) {
        notInverseRest.Add($"bind {bind}: no bone (bone={bone} name='{name}')");
        posed[bind] = Transform3D.Identity;
        continue;
      }

      var bindPose = skin.GetBindPose(bind);
      // For a consistent bind, the bone's global rest times its bind pose is identity; origin and
      // basis offsets measure the deviation. A bind is also listed when its bone index differs
      // from its own index, since posed is later read by bone number for the anchor.
      var restBind = skeleton.GetBoneGlobalRest(bone) * bindPose;
      var originOff = restBind.Origin.Length();
      var scale = restBind.Basis.Scale;
      var basisOff = (restBind.Basis.X - Vector3.Right).Length() + (restBind.Basis.Y - Vector3.Up).Length() + (restBind.Basis.Z - Vector3.Back).Length();
      if (bone != bind || originOff > 0.001f || basisOff > 0.001f)
        notInverseRest.Add($"bind {bind} -> bone {bone} '{skeleton.GetBoneName(bone)}': rest*bind origin={originOff:0.0000} basisOff={basisOff:0.0000} scale=({scale.X:0.000},{scale.Y:0.000},{scale.Z:0.000})");
      // posed holds each bind's current skinning matrix, used below to skin vertices on the CPU.
      posed[bind] = skeleton.GetBoneGlobalPose(bone) * bindPose;
    }
    report["binds"] = bindCount;
    report["bindsNotInverseRest"] = notInverseRest;

    var scaledBones = new List<string>();
    for (var bone = 0; bone < boneCount; bone++) {
      var poseScale = skeleton.GetBonePoseScale(bone);
      var globalScale = skeleton.GetBoneGlobalPose(bone).Basis.Scale;
      // A bone is listed only if its pose scale or its global scale differs from one by more than
      // 0.001.
      if ((poseScale - Vector3.One).Length() <= 0.001f && (globalScale - Vector3.One).Length() <= 0.001f)
        continue;
      scaledBones.Add($"{bone} '{skeleton.GetBoneName(bone)}' pose=({poseScale.X:0.000},{poseScale.Y:0.000},{poseScale.Z:0.000}) global=({globalScale.X:0.000},{globalScale.Y:0.000},{globalScale.Z:0.000})");
    }
    report["scaledBones"] = scaledBones;

    var anchorBone = skeleton.FindBone(anchor);
    report["anchor"] = anchorBone < 0 ? "none: displacement is from the bind position" : skeleton.GetBoneName(anchorBone);
    // The anchor's matrix is read from posed by bone index; if the anchor is missing or its index
    // is not below the bind count, identity is used and displacement is measured from the
    // unskinned vertex.
    var anchorPose = anchorBone >= 0 && anchorBone < bindCount ? posed[anchorBone] : Transform3D.Identity;

    var surfaces = new List<object>();
    for (var surface = 0; surface < arrayMesh.GetSurfaceCount(); surface++) {
      var arrays = arrayMesh.SurfaceGetArrays(surface);
      var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
      var boneIds = arrays[(int)Mesh.ArrayType.Bones].AsInt32Array();
      var weights = arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array();
      // Influences per vertex is inferred from array lengths: 4000 bone ids over 1000 vertices
      // gives 4. With no vertices it is 0 and the vertex loop is skipped.
      var influences = vertices.Length == 0 ? 0 : boneIds.Length / vertices.Length;

      var moved = new List<(float Distance, int Vertex)>();
      var idsOutOfRange = 0;
      var weightSumsOff = 0;
      for (var vertex = 0; vertex < vertices.Length && influences > 0; vertex++) {
        var sum = Vector3.Zero;
        var total = 0f;
        for (var slot = 0; slot < influences; slot++) {
          var weight = weights[vertex * influences + slot];
          var id = boneIds[vertex * influences + slot];
          if (weight <= 0f)
            continue;
          if (id < 0 || id >= bindCount) {
            idsOutOfRange++;
            continue;
          }
          // Each weighted influence transforms the vertex by its bind's posed matrix; the sum is
          // divided by the total weight below, so uneven weights still yield an average.
          sum += posed[id] * vertices[vertex] * weight;
          total += weight;
        }
        // A total further than 0.02 from one, such as 0.97, is counted as off, but the normalized
        // position is still used.
        if (Mathf.Abs(total - 1f) > 0.02f)
          weightSumsOff++;
        // Displacement compares the skinned position with the vertex moved rigidly by the anchor
        // pose; a vertex with no usable weight reports zero.
        var distance = total > 0f ? (sum / total - anchorPose * vertices[vertex]).Length() : 0f;
        moved.Add((distance, vertex));
      }

      // Descending order puts the furthest-moved vertices first, so the loop below lists at most
      // the top twelve.
      moved.Sort((a, b) => b.Distance.CompareTo(a.Distance));

      var furthest = new List<string>();
      for (var rank = 0; rank < Math.Min(12, moved.Count); rank++) {
        var vertex = moved[rank].Vertex;
        var weighted = new List<string>();
        for (var slot = 0; slot < influences; slot++) {
          var weight = weights[vertex * influences + slot];
          var id = boneIds[vertex * influences + slot];
          if (weight > 0f)
            weighted.Add($"{(id >= 0 && id < boneCount ? skeleton.GetBoneName(id) : "?" + id)}@{weight:0.00}");
        }
        furthest.Add($"v{vertex} moved {moved[rank].Distance:0.000} at ({vertices[vertex].X:0.00},{vertices[vertex].Y:0.00},{vertices[vertex].Z:0.00}) {string.Join(' ', weighted)}");
      }

      // Counts every vertex displaced more than half a unit, not only the twelve listed.
      var movedOverHalfUnit = 0;
      foreach (var entry in moved) {
        if (entry.Distance > 0.5f)
          movedOverHalfUnit++;
      }

      surfaces.Add(new Dictionary<string, object> {
        ["surface"] = surface,
        ["vertices"] = vertices.Length,
        ["influencesPerVertex"] = influences,
        ["idsOutOfRange"] = idsOutOfRange,
        ["weightSumsOff"] = weightSumsOff,
        ["movedOverHalfUnit"] = movedOverHalfUnit,
        ["furthest"] = furthest,
      });
    }
    report["surfaces"] = surfaces;
    return report;
  }

  /// <summary>
  /// Returns null only when the address has no node; every other section is filled from whatever
  /// the scene, HostBridge and the lookup helpers supply, and the bones, post-op and region
  /// sections are added only when their source exists.
  /// </summary>
  public Dictionary<string, object>? DescribeBones(uint address) {
    if (!_nodes.TryGetValue(address, out var node))
      return null;

    var report = new Dictionary<string, object> {
      ["visible"] = node.Visible && node.IsVisibleInTree(),
      ["surfaces"] = node.Mesh?.GetSurfaceCount() ?? 0,
      ["skinned"] = node.Skin != null && !node.Skeleton.IsEmpty,
    };
    // Null when there is no Twins object; the record id comes from the node's entity_record
    // metadata, defaulting to 0.
    report["twinHidden"] = Twins?.IsHidden(node.GetMeta("entity_record", 0u).AsUInt32());
    report["position"] = $"({node.GlobalPosition.X:0.00},{node.GlobalPosition.Y:0.00},{node.GlobalPosition.Z:0.00})";

    if (_skeletons.TryGetValue(address, out var rig)) {
      var skeleton = rig.Node;
      var bones = new List<string>();
      for (var bone = 0; bone < skeleton.GetBoneCount(); bone++) {
        var pose = skeleton.GetBonePose(bone);
        // Euler angles in YXZ order are converted from radians to degrees, 57.295776 being 180
        // divided by pi.
        var rotation = pose.Basis.GetEuler(EulerOrder.Yxz) * 57.295776f;
        var global = (skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(bone)).Origin;
        var scale = skeleton.GetBonePoseScale(bone);
        // Scale is appended only when it differs from one, with a squared length above 1e-06.
        var scaleText = (scale - Vector3.One).LengthSquared() > 1e-06f ? $" scale=({scale.X:0.000},{scale.Y:0.000},{scale.Z:0.000})" : string.Empty;
        bones.Add($"{bone} '{skeleton.GetBoneName(bone)}' parent={skeleton.GetBoneParent(bone)} rot=({rotation.X:0.0},{rotation.Y:0.0},{rotation.Z:0.0}) "
                + $"local=({pose.Origin.X:0.00},{pose.Origin.Y:0.00},{pose.Origin.Z:0.00}) global=({global.X:0.00},{global.Y:0.00},{global.Z:0.00}){scaleText}");
      }
      report["bones"] = bones;
    }

    var morphs = new List<string>();
    foreach (var morph in HostBridge.GetBoneMorph(address))
      morphs.Add($"bone {morph.Bone} off=({morph.Offset.X:0.000},{morph.Offset.Y:0.000},{morph.Offset.Z:0.000}) sc=({morph.Scale.X:0.000},{morph.Scale.Y:0.000},{morph.Scale.Z:0.000})");
    report["morph"] = morphs;

    var partMorphs = new List<string>();
    // generation is reported next to the morphs, along with the bridge's global statement and
    // morph counters.
    var entityPartMorphs = HostBridge.GetEntityPartMorphs(address, out var generation);
    foreach (var partMorph in entityPartMorphs) {
      var targets = new List<string>();
      foreach (var (model, weight) in partMorph.Targets)
        targets.Add($"{model:X8}@{weight:0.000}");
      partMorphs.Add($"{partMorph.BaseModel:X8} <- {string.Join(' ', targets)}");
    }
    report["partMorphs"] = partMorphs;
    report["partMorphGeneration"] = generation;
    report["partMorphStatements"] = HostBridge.PartMorphStatements;
    report["partMorphsMorphed"] = HostBridge.PartMorphsMorphed;

    var textureLayers = new List<string>();
    foreach (var composite in HostBridge.GetEntityTextureLayers(address, out _)) {
      var layers = new List<string>();
      foreach (var layer in composite.Layers) {
        layers.Add($"{layer.Texture:X8} mode={layer.Mode} w={layer.Weight:0.000}"
                 + (layer.HasTint ? $" tint={layer.Tint:X8} b={layer.Brightness:0.00}" : string.Empty)
                 + " '" + (Engine_TexPathIndex.Resolve(layer.Texture) ?? "?") + "'");
      }
      // Overlay composites are prefixed, and texture hashes with no known path show as a question
      // mark.
      textureLayers.Add($"{(composite.Overlay ? "OVERLAY " : string.Empty)}{composite.Original:X8} '{Engine_TexPathIndex.Resolve(composite.Original) ?? "?"}': {string.Join(" | ", layers)}");
    }
    report["textureLayers"] = textureLayers;

    var wornItems = HostBridge.GetEntityWornItems(address);
    var worn = new List<string>();
    foreach (var item in wornItems) {
      var name = Engine_GdbCatalog.All?.NameOf(item.Hash) ?? "?";
      var detail = Engine_HiddenClusters.DetailFor(item.Hash);
      worn.Add($"{item.Hash:X8} '{name}'{(item.Female ? " female" : "")}{(item.Open ? " open" : "")} clusters=[{(detail == null ? "-" : string.Join(",", detail.ClustersCovered))}]");
    }
    report["worn"] = worn;

    var parts = new List<string>();
    var hides = HostBridge.GetEntityPartHides(address);
    var hiddenPerPart = Engine_HiddenClusters.HiddenPerPart(hides);
    foreach (var part in hides) {
      var hidden = hiddenPerPart.TryGetValue(part.Hash, out var clusters) ? string.Join(";", clusters) : "";
      parts.Add($"{part.Hash:X8} layer {part.Layer}{(part.Body ? " body" : "")} covers=[{string.Join(";", part.Covers)}] hidden=[{hidden}]");
    }
    report["parts"] = parts;

    if (HostBridge.GetAnimPostOps(address) is { } postOps) {
      var ops = new List<string>();
      foreach (var op in postOps.Ops)
        ops.Add($"{(op.Kind == 0 ? "aim" : "look")} uid {op.RecordUid:X8} mode {op.Mode} w {op.Weight:0.000} rw {op.RecordWeight:0.000} q0=({op.Targets[0].X:0.00},{op.Targets[0].Y:0.00},{op.Targets[0].Z:0.00},{op.Targets[0].W:0.00})");
      report["postOps"] = new Dictionary<string, object> {
        ["aimOn"] = postOps.AimOn,
        ["lookOn"] = postOps.LookOn,
        ["aimBones"] = postOps.AimBones,
        ["lookBones"] = postOps.LookBones,
        ["ops"] = ops,
      };
    }

    if (_nodes.TryGetValue(address, out var regionNode) && Engine_BodyVariants.SourceMesh(regionNode) is ArrayMesh sourceMesh) {
      var regions = Engine_MdlMesh.SurfaceRegions(sourceMesh);
      var surfaceRegions = new List<string>();
      for (var surface = 0; surface < sourceMesh.GetSurfaceCount(); surface++) {
        var region = surface < regions.Length ? regions[surface] : string.Empty;
        // Bit number surface of the collapsed mask marks a hidden surface, so the UInt128 covers
        // up to 128 surfaces; a surface past the end of regions gets an empty region name.
        var collapsed = (Engine_HiddenClusters.CollapsedMask(regionNode) & UInt128.One << surface) != UInt128.Zero;
        surfaceRegions.Add($"{surface} '{sourceMesh.SurfaceGetName(surface)}' region='{region}'{(collapsed ? " HIDDEN" : "")}");
      }
      report["surfaceRegions"] = surfaceRegions;
    }

    return report;
  }

  /// <summary>
  /// Lists bones whose global pose basis has a negative determinant, meaning a reflection, then
  /// inserts a count line at the front; a node without a resolvable skeleton yields one placeholder
  /// line.
  /// </summary>
  static List<string> MirroredBones(MeshInstance3D node) {
    var mirrored = new List<string>();
    if (node.Skeleton.IsEmpty || node.GetNodeOrNull<Skeleton3D>(node.Skeleton) is not { } skeleton) {
      mirrored.Add("(no skeleton)");
      return mirrored;
    }

    var count = skeleton.GetBoneCount();
    for (var bone = 0; bone < count; bone++) {
      var determinant = skeleton.GetBoneGlobalPose(bone).Basis.Determinant();
      if (determinant < 0f)
        mirrored.Add($"{skeleton.GetBoneName(bone)} det={determinant:0.###}");
    }
    mirrored.Insert(0, $"{mirrored.Count} of {count} bones mirrored");
    return mirrored;
  }
}
