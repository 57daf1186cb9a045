/*
 * Rebuilds a particle bank's bytes from the shipped bank plus an edited model. Compose parses the
 * shipped bytes twice, once into a frame table that records where each record sits and once into
 * the editable model, then applies the mod sources and calls Write. Write walks the system, entity
 * and effect sections in shipped order. It copies each untouched record's bytes unchanged,
 * re-encodes each record the edits reached, appends records that exist only in the model, and
 * patches each section's count afterwards. Templates supplies the commonest markers, versions and
 * trailing words for records with no shipped frame behind them. BigEndianWriter holds the output
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Peldelix.Fx.Xex;

namespace Peldelix.Fx;

/**
 * Writes a particle bank back out. Records the edits reached are serialised from the model;
 * every other framed record, and every byte outside the framed sections, is copied from the
 * shipped bank unchanged.
 */
public static class Engine_FxBankWriter
{
    private const uint STANDARD_EMITTER_GATE = 3131961357u;
    private const uint SPLINE_PROPERTIES_GATE = 1354100737u;
    private const uint ENTITY_TIMELINE_GATE = 1255640153u;
    private const uint FIRST_SYSTEM_VISUAL_GATE = 937526713u;
    private const float FRAMERATE = 30f;
    private const float DefaultSpawnRadius = 0.1f;
    private const float DefaultRestitution = 1f;

    public sealed record Composed(byte[] Bytes, Engine_FxModEffects.Result Result);

    /**
     * Read the shipped bank, apply the mod sources to its model, write the result.
     */
    public static Composed? Compose(byte[] shipped, IReadOnlyList<Engine_FxModEffects.Source> sources, out string error)
    {
        // The frame table is parsed first because Write needs record offsets; on failure the
        // parser's own message is passed on, or a generic one when it left none.
        var frames = new Peldelix.Fx.Xex.XexBank();
        if (!Peldelix.Fx.Xex.XexBankParser.ParseBank(shipped, frames))
        {
            error = frames.Error.Length != 0 ? frames.Error : "the shipped particle bank does not parse";
            return null;
        }

        var bank = new FxBank();
        // The model is parsed from the same bytes, so edits land on a copy whose ids match the
        // frame table's records.
        Engine_FxBank.Parse(shipped, bank);
        var result = Engine_FxModEffects.Apply(bank, sources);
        error = string.Empty;
        return new(Write(shipped, frames, bank, result), result);
    }
    #region Bank
    /// <param name="shipped">The bank it was parsed from.</param>
    /// <param name="x">The frame table of the shipped bank.</param>
    /// <param name="bank">The model, already edited by the caller.</param>
    /// <param name="result">Which records the edits actually reached.</param>
    public static byte[] Write(byte[] shipped, XexBank x, FxBank bank, Engine_FxModEffects.Result result)
    {
        // Built once per write and passed to every encoder, so FreshMaterialId sees every id
        // handed out earlier in this write.
        var templates = new Templates(x);
        // The extra 4096 bytes only size the first buffer; the writer grows on demand if
        // re-encoded records are larger.
        var w = new BigEndianWriter(shipped.Length + 4096);

        // Everything before the system section is copied as shipped.
        w.Raw(shipped, 0, x.Section3Offset);

        var systems = new Dictionary<uint, FxSystemDef>();
        // Keyed by id, so a later system with a repeated id replaces the earlier one in the
        // lookup.
        foreach (var system in bank.Systems) systems[system.Id] = system;
        w.U32(x.Section3Param);
        // The count is not known until shipped and appended systems are both written, so a zero
        // word is reserved here and patched at the end of the section.
        int systemCount = w.Reserve();
        int writtenSystems = 0;
        foreach (var frame in x.Systems)
        {
            // A system is re-encoded only when the edits reached it and the model still holds it;
            // otherwise its shipped byte range is copied, which keeps its place and count.
            if (result.StatedSystems.Contains(frame.Id) && systems.TryGetValue(frame.Id, out var model))
                EncodeSystem(w, model, x.BankVersion, templates, frame, shipped);
            else w.Raw(shipped, frame.FileBegin, frame.FileEnd - frame.FileBegin);
            writtenSystems++;
        }
        // Systems the edits reached that have no shipped frame are appended after all shipped
        // ones, encoded from templates alone.
        foreach (var system in bank.Systems)
            if (result.StatedSystems.Contains(system.Id) && !x.SystemById.ContainsKey(system.Id))
            {
                EncodeSystem(w, system, x.BankVersion, templates, null, null);
                writtenSystems++;
            }
        w.Patch(systemCount, (uint)writtenSystems);

        var emitters = new Dictionary<uint, FxEmitter>();
        // Emitters are keyed by entity id, the id the entity descriptor records carry.
        foreach (var emitter in bank.Emitters) emitters[emitter.EntityId] = emitter;
        w.U32(x.Section4Param);
        int entityCount = w.Reserve();
        int written = 0;
        foreach (var record in x.EntityOrder)
        {
            // Descriptors with a negative index or an unknown type give no frame; they are skipped
            // and not counted.
            var frame = EntityAt(x, record);
            if (frame is null) continue;
            // The shipped frame is reused as a layout source only when the model kept the same
            // type; after a type change the templates supply markers and versions instead.
            if (result.StatedEmitters.Contains(record.EntityId) && emitters.TryGetValue(record.EntityId, out var model))
                EncodeEntity(w, model, x.BankVersion, x.Fable3Layout, templates, frame.TypeId == model.TypeId ? frame : null);
            else w.Raw(shipped, frame.FileBegin, frame.FileEnd - frame.FileBegin);
            written++;
        }
        // New entities are appended after the shipped ones, in model order.
        foreach (var model in bank.Emitters)
            if (result.StatedEmitters.Contains(model.EntityId) && !x.EntityById.ContainsKey(model.EntityId))
            {
                EncodeEntity(w, model, x.BankVersion, x.Fable3Layout, templates, null);
                written++;
            }
        w.Patch(entityCount, (uint)written);

        w.U32(x.Section5Version);
        int collections = w.Reserve();
        int collectionCount = 0;
        // Effects follow the same rule: re-encode when the edits reached them and the model finds
        // the hash, copy shipped bytes otherwise, append new ones after.
        foreach (var record in x.Effects)
        {
            if (result.StatedEffects.Contains(record.Id) && bank.FindByHash(record.Id) is { } model)
            {
                EncodeEffect(w, bank, model, x.Section5Version, templates);
                collectionCount++;
                continue;
            }
            w.Raw(shipped, record.FileBegin, record.FileEnd - record.FileBegin);
            collectionCount++;
        }
        foreach (var model in bank.Effects)
            if (result.StatedEffects.Contains(model.NameHash) && !x.EffectById.ContainsKey(model.NameHash))
            {
                EncodeEffect(w, bank, model, x.Section5Version, templates);
                collectionCount++;
            }
        w.Patch(collections, (uint)collectionCount);

        // Bytes from the end of the framed sections to the end of the file are copied unchanged.
        w.Raw(shipped, x.EndOffset, shipped.Length - x.EndOffset);
        return w.ToArray();
    }
    /// <returns>The framed entity a descriptor record points at, or null.</returns>
    static XexEntityType? EntityAt(XexBank x, XexEntityRef r) => r.Index < 0 ? null : r.TypeId switch
    {
        0 => x.StdEmitters[r.Index],
        3 => x.Orbitals[r.Index],
        4 => x.Attractors[r.Index],
        5 => x.SplineEntities[r.Index],
        6 => x.Roots[r.Index],
        7 => x.PointLights[r.Index],
        8 => x.SpotLights[r.Index],
        9 => x.SplineEmitters[r.Index],
        _ => null
    };

    /// <param name="like">
    /// The parsed frame the writer is rewriting, or null for an entity no record sits
    /// behind; its markers and versions are reused where present.
    /// </param>
    public static void EncodeEntity(BigEndianWriter w, FxEmitter e, uint bankVersion, bool fable3, Templates t,
        XexEntityType? like)
    {
        // Each entity starts with type, id and subtype; the body after them depends on the type,
        // and an unknown type throws.
        w.U32(e.TypeId);
        w.U32(e.EntityId);
        w.U32(e.SubType);
        switch (e.TypeId)
        {
            case 0:
                var standard = like as XexStandardEmitterType;
                // Subtypes above 3 are clamped to 3 before choosing the shape-specific tail.
                var shape = (XexEmitterShape)Math.Min(e.SubType, 3u);
                // The wrapper marker is kept as the shipped frame had it; without a frame, the
                // bank's commonest choice decides.
                bool gate = standard?.HadMarker ?? t.StdWrapper.Present;
                uint wrapper = standard != null && standard.HadMarker ? standard.WrapperVersion : t.StdWrapper.Version;
                bool layoutTail = shape switch
                {
                    XexEmitterShape.Sphere or XexEmitterShape.Disc
                        => e.SpawnRadius != DefaultSpawnRadius || e.ShapeFlagA || e.ShapeFlagB,
                    XexEmitterShape.Mesh => e.ShapeFlagA,
                    _ => false
                };
                // Non-default shape fields or collision settings can only be stored behind the
                // marker, so it is switched on when missing. For example, a sphere with radius 0.2
                // and no marker gets the marker at version max(template, 3).
                if (!gate && (layoutTail || e.GlobalCollider
                    || e.CollisionRestitution != DefaultRestitution))
                {
                    gate = true;
                    wrapper = Math.Max(t.StdWrapper.Version, 3);
                }
                // Collision fields are written only at wrapper version 3 or later, so an older
                // marker is raised to 3 when they hold non-default values.
                if (gate && wrapper < 3
                    && (e.GlobalCollider || e.CollisionRestitution != DefaultRestitution))
                {
                    wrapper = 3;
                }
                if (gate)
                {
                    w.U32(STANDARD_EMITTER_GATE);
                    w.U32(wrapper);
                    // Only sphere and disc carry radius and two flags, mesh carries one flag, and
                    // any other shape writes nothing here.
                    switch (shape)
                    {
                        case XexEmitterShape.Sphere:
                        case XexEmitterShape.Disc:
                            w.F32(e.SpawnRadius);
                            w.Bool(e.ShapeFlagA);
                            w.Bool(e.ShapeFlagB);
                            break;
                        case XexEmitterShape.Mesh:
                            w.Bool(e.ShapeFlagA);
                            break;
                    }
                }
                // Scalar and vector tracks are written in a fixed interleaved order of generic
                // slots; reordering these calls would shift every later field.
                Scalar(w, e, 4, like, t);
                Scalar(w, e, 5, like, t);
                Vector(w, e.Vec0, 0, like, t);
                for (int i = 6; i <= 11; i++) Scalar(w, e, i, like, t);
                Vector(w, e.Vec1, 1, like, t);
                Scalar(w, e, 12, like, t);
                Scalar(w, e, 13, like, t);
                Vector(w, e.Vec2, 2, like, t);
                Scalar(w, e, 14, like, t);
                w.Bool(e.ReleaseTrail);
                // Same condition as the wrapper check above, so collision fields appear exactly
                // when the version written allows them.
                if (gate && wrapper >= 3)
                {
                    w.Bool(e.GlobalCollider);
                    w.F32(e.CollisionRestitution);
                }
                EmitterCommon(w, e, bankVersion, fable3, t, like);
                break;
            case 9:
                var spline = like as XexSplineEmitterType;
                // Spline emitters write the shared emitter block first and the spline block after
                // it, the reverse of spline entities.
                EmitterCommon(w, e, bankVersion, fable3, t, like);
                // The returned version decides whether the straight and scale-by-length flags
                // follow; 0 without a marker drops both.
                uint splineVersion = SplineHeader(w, spline?.Spline, t);
                w.Bool(e.SplineRandomGenerator);
                w.Bool(e.SplineReverseFlow);
                w.F32(e.SplineRateEmitter);
                w.Bool(e.SplineLooped);
                w.Bool(e.SplineRandomStart);
                if (splineVersion >= 3) w.Bool(e.SplineStraight);
                // The model's value is written, as for spline entities.
                if (splineVersion >= 4) w.Bool(e.SplineScaleEmissionByLength);
                w.I32(e.AnimationMode);
                w.I32(e.NumSplineSegments);
                w.F32(e.RandomiseAnimMagnitude);
                w.F32(e.SmoothAnimationSpeed);
                w.F32(e.JerkyAnimationRate);
                w.Bool(e.RandomiseAnimMagnitudeFlag);
                w.Bool(e.RandomiseAnimationRates);
                break;
            case 3:
                w.Bool(e.PositionalInteractable);
                // Orbitals use generic slot 25 before the rotation rate, then slots 0 and 1 like
                // the other non-emitter entities.
                Scalar(w, e, 25, like, t);
                w.F32(e.AngularRotationRate);
                Scalar(w, e, 0, like, t);
                Scalar(w, e, 1, like, t);
                EntityCommon(w, e, t, like);
                break;
            case 4:
                w.Bool(e.PositionalInteractable);
                Scalar(w, e, 26, like, t);
                Scalar(w, e, 27, like, t);
                w.Bool(e.GlobalAttractor);
                Scalar(w, e, 0, like, t);
                Scalar(w, e, 1, like, t);
                EntityCommon(w, e, t, like);
                break;
            case 5:
                w.Bool(e.PositionalInteractable);
                uint entityVersion = SplineHeader(w, (like as XexSplineEntityType)?.Spline, t);
                // The point count precedes the points; each point is written as three floats, with
                // missing components written as 0.
                w.U32((uint)e.SplinePoints.Length);
                foreach (float[] p in e.SplinePoints)
                {
                    w.F32(p.Length > 0 ? p[0] : 0); w.F32(p.Length > 1 ? p[1] : 0); w.F32(p.Length > 2 ? p[2] : 0);
                }
                w.Bool(e.SplineRandomGenerator);
                w.Bool(e.SplineReverseFlow);
                w.F32(e.SplineRate);
                w.Bool(e.SplineLooped);
                w.Bool(e.SplineRandomStart);
                if (entityVersion >= 3) w.Bool(e.SplineStraight);
                if (entityVersion >= 4) w.Bool(e.SplineScaleEmissionByLength);
                Scalar(w, e, 0, like, t);
                Scalar(w, e, 1, like, t);
                EntityCommon(w, e, t, like);
                break;
            case 6:
                EntityCommon(w, e, t, like);
                break;
            case 7:
                w.Bool(e.PositionalInteractable);
                w.U32(e.HaloTextureHash);
                Vector(w, e.LightColour, 3, like, t);
                for (int i = 15; i <= 23; i++) Scalar(w, e, i, like, t);
                Scalar(w, e, 0, like, t);
                Scalar(w, e, 1, like, t);
                EntityCommon(w, e, t, like);
                break;
            case 8:
                // The spotlight texture hash and shadow flag are not in the model, so they come
                // from the shipped frame, or 0 and false for a new entity.
                var spot = like as XexSpotLightEntityType;
                w.Bool(e.PositionalInteractable);
                w.U32(spot?.SpotLightTextureHash ?? 0);
                w.U32(e.HaloTextureHash);
                w.Bool(spot?.SpotLightCastsShadows ?? false);
                Vector(w, e.LightColour, 3, like, t);
                // Spotlights write slot 15, then slot 24, then 16 to 23, unlike point lights,
                // which write 15 to 23 in sequence.
                Scalar(w, e, 15, like, t);
                Scalar(w, e, 24, like, t);
                for (int i = 16; i <= 23; i++) Scalar(w, e, i, like, t);
                Scalar(w, e, 0, like, t);
                Scalar(w, e, 1, like, t);
                EntityCommon(w, e, t, like);
                break;
            default:
                throw new InvalidDataException($"entity type {e.TypeId} has no layout in the bank");
        }
    }

    /// <summary>The spline block's marker and version, written only when the marker is present.</summary>
    /// <returns>The version written, which gates the bool fields after it, or 0 without a marker.</returns>
    static uint SplineHeader(BigEndianWriter w, XexSplineObject? like, Templates t)
    {
        // A shipped frame's marker wins; without one the template's presence and version are used,
        // and no marker means version 0.
        bool hadMarker = like?.HadMarker ?? t.Spline.Present;
        uint version = like != null && like!.HadMarker ? like.Version : (hadMarker ? t.Spline.Version : 0u);
        if (hadMarker)
        {
            w.U32(SPLINE_PROPERTIES_GATE);
            w.U32(version);
        }
        return hadMarker ? version : 0u;
    }

    /// <summary>The fields standard and spline emitters share, followed by the common entity block.</summary>
    static void EmitterCommon(BigEndianWriter w, FxEmitter e, uint bankVersion, bool fable3, Templates t,
        XexEntityType? like)
    {
        w.Bool(e.PositionalInteractable);
        Scalar(w, e, 2, like, t);
        Scalar(w, e, 3, like, t);
        // Four fade values are always written; missing ones are written as 0.
        w.I32((int)e.MaxActive);
        w.F32(e.InitialNum);
        for (int i = 0; i < 4; i++) w.F32(i < e.Fades.Length ? e.Fades[i] : 0);
        w.Bool(e.SortParticles);
        // This flag exists only from bank version 2 on.
        if (bankVersion >= 2) w.Bool(e.ForceToFullSizeRenderBuffer);
        w.Bool(e.AttachToRoot);
        // The two scattering values are not in the model; they come from the shipped emitter
        // frame, or 0 and false.
        if (fable3)
        {
            var emitter = like as XexEmitterType;
            w.F32(emitter?.InternalScattering ?? 0);
            w.Bool(emitter?.AtmosScattering ?? false);
        }
        EntityCommon(w, e, t, like);
    }

    static void EntityCommon(BigEndianWriter w, FxEmitter e, Templates t, XexEntityType? like)
    {
        // The version comes from the shipped frame, else the commonest version of that entity type
        // in the bank, else 0; the trailing key below follows the same order.
        w.U32(like?.Version ?? (t.EntityVersion.TryGetValue(e.TypeId, out uint v) ? v : 0u));
        for (int i = 0; i < 3; i++) w.F32(i < e.Pos.Length ? e.Pos[i] : 0);
        // Missing quaternion components default to 0, 0, 0, 1, the identity rotation.
        for (int i = 0; i < 4; i++) w.F32(i < e.Quat.Length ? e.Quat[i] : (i == 3 ? 1 : 0));
        w.Bool(e.UseLife);
        w.I32(e.LifetimeFrames);
        w.F32(e.ProcessRadius);
        w.U32(like?.TrailingKey ?? (t.EntityTrailing.TryGetValue(e.TypeId, out uint tr) ? tr : 0u));
    }

    /// <summary>
    /// The keys to write for a timeline: the engine keys when there are any and either the
    /// timeline carries keys of its own or the engine track is not present; otherwise the
    /// timeline's own keys.
    /// </summary>
    public static IReadOnlyList<(float T, float V)> KeysOf(FxTimeline t) =>
        t.Engine.Keys.Count != 0 && (t.Keys.Count != 0 || !t.Engine.Present)
            ? t.Engine.Keys.Select(k => (k.TimeSecs, k.Value)).ToList()
            : t.Keys;
    /// <summary>
    /// Same selection as the scalar overload, with three value components per key.
    /// </summary>
    public static IReadOnlyList<(float T, float X, float Y, float Z)> KeysOf(FxVectorTimeline t) =>
        t.Engine.Keys.Count != 0 && (t.Keys.Count != 0 || !t.Engine.Present)
            ? t.Engine.Keys.Select(k => (k.TimeSecs, k.X, k.Y, k.Z)).ToList()
            : t.Keys;

    /// <summary>One scalar timeline: its marker if any, then the keys it carries.</summary>
    static void Scalar(BigEndianWriter w, FxEmitter e, int index, XexEntityType? like, Templates t)
    {
        // The shipped frame's track at this slot supplies the marker; without a frame the
        // bank-wide timeline template does.
        var track = like?.Scalar[index];
        TimelineMarker(w, track is null ? t.Timeline : (track.HadMarker, track.MarkerVersion));
        // Keys are written as count then time/value pairs; an empty timeline writes a count of 0
        // and nothing else.
        var keys = KeysOf(e.Generic[index]);
        w.I32(keys.Count);
        foreach (var k in keys)
        {
            w.F32(k.T);
            w.F32(k.V);
        }
    }

    static void Vector(BigEndianWriter w, FxVectorTimeline v, int index, XexEntityType? like, Templates t)
    {
        var track = like?.Vec[index];
        TimelineMarker(w, track is null ? t.Timeline : (track.HadMarker, track.MarkerVersion));
        var keys = KeysOf(v);
        w.I32(keys.Count);
        foreach (var k in keys) { w.F32(k.T); w.F32(k.X); w.F32(k.Y); w.F32(k.Z); }
    }

    static void TimelineMarker(BigEndianWriter w, (bool Present, uint Version) marker)
    {
        // Without a marker nothing is written, so readers must know from the frame whether one
        // precedes the key count.
        if (!marker.Present) return;
        w.U32(ENTITY_TIMELINE_GATE);
        w.U32(marker.Version);
    }

    /// <summary>
    /// A number of frames back to seconds, half a frame added; no frames is 0.
    /// </summary>
    public static float SecondsFor(int frames) => frames > 0 ? (frames + 0.5f) / FRAMERATE : 0f;

    #endregion
    #region System

    /// <param name="like">
    /// The parsed frame the writer is rewriting, or null for a system no record sits
    /// behind. Its first child supplies the marker and material header; otherwise the
    /// templates do.
    /// </param>
    /// <param name="file">The shipped bank the record's bytes come from.</param>
    public static void EncodeSystem(BigEndianWriter w, FxSystemDef s, uint bankVersion, Templates t,
        XexSystemDef? like, byte[]? file)
    {
        // Only the first shipped child is consulted, and its marker and material header are
        // applied to every visual written.
        var child = like?.Children.FirstOrDefault();
        // Children of segments without a texture (or mesh, for mesh systems) are kept as
        // shipped bytes, interleaved with the model's visuals by start frame.
        var concrete = new List<XexSystemChild>();
        // Shipped children are kept only when the mode is unchanged and the shipped bytes are
        // available; a mode change drops them all.
        if (like != null && file != null && like.MaterialType == s.Mode)
            for (int seg = 0; seg < like.Segments.Count; seg++)
            {
                var segment = like.Segments[seg];
                if (s.Mode == 4 ? segment.MeshPath.Length != 0 : segment.TexPath.Length != 0) continue;
                concrete.Add(like.Children[like.ChildOrder[seg]]);
            }
        w.U32(s.Id);
        w.U32(s.Mode);
        // The child count covers both the model's visuals and the kept shipped children.
        w.I32(s.Visuals.Count + concrete.Count);
        int nextParsed = 0;
        // The loop runs once past the last visual so that remaining kept children are flushed.
        for (int i = 0; i <= s.Visuals.Count; i++)
        {
            // Kept children whose start frame is at or below this visual's delay are written
            // first; on the final pass int.MaxValue flushes the rest.
            int before = i < s.Visuals.Count ? s.Visuals[i].DelayFrames : int.MaxValue;
            while (nextParsed < concrete.Count && concrete[nextParsed].StartFrames <= before)
                w.Raw(file!, concrete[nextParsed].FileBegin, concrete[nextParsed++].FileEnd - concrete[nextParsed - 1].FileBegin);
            if (i == s.Visuals.Count) break;
            var v = s.Visuals[i];
            bool hadMarker = child?.HadMarker ?? t.Child.Present;
            uint version = child?.MarkerVersion ?? t.Child.Version;
            if (hadMarker)
            {
                w.U32(FIRST_SYSTEM_VISUAL_GATE);
                w.U32(version);
            }
            w.F32(SecondsFor(v.DelayFrames));
            // Every written visual gets a newly generated material id, unique against all ids in
            // the bank and those issued earlier in this write.
            w.U32(t.FreshMaterialId(s.Id, i));
            EncodeMaterial(w, s.Mode, v, bankVersion, child?.Material.Hdr ?? t.MaterialHeader);
            w.U32(child?.Material.TrailingId ?? t.MaterialTrailing);
        }
        // Loop bounds are plain frames divided by 30, without the half frame SecondsFor adds.
        w.F32(s.LoopStartFrames / FRAMERATE);
        w.F32(s.LoopEndFrames / FRAMERATE);
        w.U32((uint)s.LoopCount);
        w.U32(like?.TrailingId ?? t.SystemTrailing);
    }

    /// <summary>
    /// One visual's material: header, tag count, then a body of tag/payload pairs in
    /// ascending tag order, which tags depending on the system mode.
    /// </summary>
    static void EncodeMaterial(BigEndianWriter w, uint mode, FxVisual v, uint bankVersion, uint header)
    {
        // The body goes to its own buffer because the tag count must be written before it and is
        // only known after all tags are chosen.
        var body = new BigEndianWriter(256);
        int tags = 0;
        void Tag(uint tag) { body.U32(tag); tags++; }
        Tag(0x0002);
        // Without an alpha the value 1 is written.
        body.F32(v.HasAlpha ? v.Alpha : 1f);
        Tag(0x0004);
        // A colour whose square no longer matches the squared colour is rebuilt from the squared one.
        for (int i = 0; i < 3; i++)
        {
            float comp = i < v.ColorSq.Length ? v.ColorSq[i] : 1f;
            float c = i < v.Color.Length ? v.Color[i] : 1f;
            // For example, colour 0.6 with squared colour 0.25: 0.36 differs, so sqrt(0.25) = 0.5
            // is written; negative squares are clamped to 0 first.
            body.F32(c * c == comp ? c : MathF.Sqrt(MathF.Max(0f, comp)));
        }
        // Texture data is written only for modes 1 to 3 and only when a non-empty texture is set.
        if (mode is 1 or 2 or 3 && v.HasTexture && v.Texture.Length != 0)
        {
            // Paths are stored with backslashes, and the hash is taken over the converted path.
            string texture = v.Texture.Replace('/', '\\');
            Tag(0x0008);
            body.U32(XexBankParser.Fnv1LowerResourceName(texture));
            body.Str(texture);
            // Frame grid sizes below 1 are written as 1.
            body.U32((uint)Math.Max(1, v.TexCols));
            body.U32((uint)Math.Max(1, v.TexRows));
            body.Bool(v.RandomFrame);
            body.F32(v.FrameSpeed);
            body.Bool(v.Displacement);
            body.Bool(v.SaturationMask);
            // Before bank version 2 the soft depth field is a single bool, true for any positive
            // contrast.
            if (bankVersion < 2) body.Bool(v.SoftDepthContrast > 0f);
            else body.F32(v.SoftDepthContrast);
        }
        if (mode == 1)
        {
            Tag(0x0010);
            body.F32(v.HasSize ? v.SizeX : 1f);
            body.F32(v.HasSize ? v.SizeY : 1f);
            Tag(0x0020);
            body.U32((uint)Math.Max(0, v.SpritePoints));
        }
        if (mode is 1 or 2 or 3)
        {
            Tag(0x0040);
            // Negative blend values mean unset and are written as 1 and 5.
            body.U32((uint)(v.SrcBlend >= 0 ? v.SrcBlend : 1));
            Tag(0x0080);
            body.U32((uint)(v.DstBlend >= 0 ? v.DstBlend : 5));
            Tag(0x0100);
            body.U32((uint)Math.Max(0, v.BlendOp));
        }
        if (mode == 1)
        {
            Tag(0x0200);
            body.F32(v.HasRotation ? v.RotSpeed : 0f);
            body.F32(v.HasRotation ? v.RotSpread : 0f);
            body.Bool(v.HasRotation && v.RotInitialRandom);
        }
        if (mode is 2 or 3 or 4)
        {
            Tag(0x0400);
            body.F32(v.HasTrailWidth ? v.TrailWidth : 1f);
        }
        if (mode is 2 or 3)
        {
            Tag(0x0800);
            // The segment count prefers NumSegments, then TrailLen, then 1, and is clamped at 0.
            body.U32((uint)Math.Max(0, v.HasNumSegments ? v.NumSegments : (v.HasTrailLen ? v.TrailLen : 1)));
        }
        bool hasMesh = mode == 4 && v.HasMesh && v.MeshPath.Length != 0;
        if (hasMesh)
        {
            string mesh = v.MeshPath.Replace('/', '\\');
            Tag(0x1000);
            body.U32(XexBankParser.Fnv1LowerResourceName(mesh));
            body.Str(mesh);
            body.Bool(v.Displacement);
        }
        if (mode == 1)
        {
            // The flicker period is written in seconds, back from the frames the parser kept.
            bool flicker = v.HasFlicker;
            Tag(0x2000);
            body.F32(flicker ? SecondsFor(v.FlickerFrames) : 0);
            body.F32(flicker ? v.FlickerBaseX : 1);
            body.F32(flicker ? v.FlickerBaseY : 1);
            body.F32(flicker ? v.FlickerSpreadX : 0);
            body.F32(flicker ? v.FlickerSpreadY : 0);
            body.Bool(!flicker || v.FlickerShared);
        }
        else if (hasMesh)
        {
            bool scale = v.HasRandScale;
            // Frequency is rounded to whole frames and then written in seconds. For example, 0.5
            // gives (int)(15.5) = 15 frames, then 15.5 / 30 ≈ 0.5167; any positive frequency gives
            // at least one frame, and below 0.0001 it gives 0.
            int freqFrames = scale && v.RsFreq > 0.0001f ? Math.Max(1, (int)(v.RsFreq * FRAMERATE + 0.5f)) : 0;
            Tag(0x2000);
            body.F32(SecondsFor(freqFrames));
            body.F32(scale ? v.RsMin : 1);
            body.F32(scale ? v.RsRange : 0);
        }
        if (mode == 4)
        {
            bool orient = v.HasOrient;
            Tag(0x4000);
            body.F32(orient ? v.OrSpeed : 0);
            body.F32(orient ? v.OrSpread : 0);
            body.Bool(orient && v.OrRandAngle);
            // Without orientation the axis is written as 1, 0, 0.
            for (int i = 0; i < 3; i++) body.F32(orient && i < v.OrAxis.Length ? v.OrAxis[i] : (i == 0 ? 1 : 0));
            body.Bool(!orient || v.OrRandAxis);
        }
        if (mode is 1 or 2 or 3)
        {
            Tag(0x8000);
            body.F32(v.SelfIllum);
        }
        if (mode == 1)
        {
            Tag(0x10000);
            body.F32(v.HasGlobalScale && v.GlobalScale.Length > 0 ? v.GlobalScale[0] : 1f);
            body.F32(v.HasGlobalScale && v.GlobalScale.Length > 1 ? v.GlobalScale[1] : 1f);
            // The align quaternion tag is optional, so it changes the tag count only when present.
            if (v.HasAlignQuat)
            {
                Tag(0x20000);
                for (int i = 0; i < 4; i++) body.F32(i < v.AlignQuat.Length ? v.AlignQuat[i] : 0f);
            }
        }
        // Header, tag count, then the buffered body.
        w.U32(header);
        w.I32(tags);
        w.Raw(body.ToArray());
    }
    #endregion
    #region Effect collection

    public static void EncodeEffect(BigEndianWriter w, FxBank bank, FxEffect effect, uint sectionVersion, Templates t)
    {
        // Out-of-range system indices, negative ones included, are written as 0.
        uint SystemId(int index) => index >= 0 && index < bank.Systems.Count ? bank.Systems[index].Id : 0u;

        w.U32(effect.NameHash);
        // Section version 2 adds the z-sort flag, and version 3 adds the update frequency.
        if (sectionVersion >= 2) w.Bool(effect.ZSortEmitters);
        if (sectionVersion >= 3) w.U32(effect.UpdateFrequency);

        // Consecutive parts with the same vector form one group; parts without a valid emitter are skipped.
        var groups = new List<List<FxEffectPart>>();
        int lastGroup = int.MinValue;
        foreach (var part in effect.Parts)
        {
            if (part.Emitter < 0 || part.Emitter >= bank.Emitters.Count) continue;
            // Groups break when the vector value changes. For example, vectors 1, 1, 2, 1 give
            // three groups; skipped parts do not break a group.
            if (groups.Count == 0 || part.Vector != lastGroup) { groups.Add([]); lastGroup = part.Vector; }
            groups[^1].Add(part);
        }
        w.I32(groups.Count);
        foreach (var group in groups)
        {
            // The group id is taken from the first part only.
            w.U32(group[0].Group);
            w.I32(group.Count);
            foreach (var part in group)
            {
                w.U32(bank.Emitters[part.Emitter].EntityId);
                w.U32(SystemId(part.System));
                w.U32(SystemId(part.TrailSystem));
            }
        }
        // Every re-encoded or new effect ends with the bank's commonest effect trailing word.
        w.U32(t.EffectTrailing);
    }

    #endregion
    #region Templates

    /// <summary>The commonest markers, versions and trailing words of the shipped bank, used where no parsed record supplies them.</summary>
    public sealed class Templates
    {
        public readonly (bool Present, uint Version) StdWrapper;
        public readonly (bool Present, uint Version) Spline;
        public readonly (bool Present, uint Version) Timeline;
        public readonly (bool Present, uint Version) Child;
        public readonly uint MaterialHeader;
        public readonly uint MaterialTrailing;
        public readonly uint SystemTrailing;
        public readonly uint EffectTrailing;
        public readonly Dictionary<uint, uint> EntityVersion = [];
        public readonly Dictionary<uint, uint> EntityTrailing = [];
        public readonly HashSet<uint> MaterialIds = [];

        public Templates(XexBank x)
        {
            // All eight entity kinds are pooled so per-type versions and trailing keys can be
            // counted in one pass.
            var entities = new List<XexEntityType>();
            entities.AddRange(x.StdEmitters); entities.AddRange(x.Orbitals); entities.AddRange(x.Attractors);
            entities.AddRange(x.SplineEntities); entities.AddRange(x.Roots); entities.AddRange(x.PointLights);
            entities.AddRange(x.SpotLights); entities.AddRange(x.SplineEmitters);
            foreach (var group in entities.GroupBy(e => e.TypeId))
            {
                EntityVersion[group.Key] = Commonest(group.Select(e => e.Version), 0u);
                EntityTrailing[group.Key] = Commonest(group.Select(e => e.TrailingKey), 0u);
            }
            // With no standard emitters in the bank the wrapper defaults to present at version 3,
            // and the spline block to present at version 4.
            StdWrapper = Commonest(x.StdEmitters.Select(e => (e.HadMarker, e.WrapperVersion)), (true, 3u));
            Spline = Commonest(x.SplineEntities.Select(e => (e.Spline.HadMarker, e.Spline.Version))
                .Concat(x.SplineEmitters.Select(e => (e.Spline.HadMarker, e.Spline.Version))), (true, 4u));
            // Scalar tracks with keys only.
            Timeline = Commonest(entities.SelectMany(e => e.Scalar).Where(s => s.Keys.Count != 0)
                .Select(s => (s.HadMarker, s.MarkerVersion)), (false, 0u));
            // Children are enumerated lazily; each of the following lines walks all systems again.
            var children = x.Systems.SelectMany(s => s.Children);
            Child = Commonest(children.Select(c => (c.HadMarker, c.MarkerVersion)), (false, 0u));
            MaterialHeader = Commonest(children.Select(c => c.Material.Hdr), 0u);
            MaterialTrailing = Commonest(children.Select(c => c.Material.TrailingId), 0u);
            SystemTrailing = Commonest(x.Systems.Select(s => s.TrailingId), 0u);
            EffectTrailing = Commonest(x.Effects.Select(e => e.TrailingId), 0u);
            // Both the material table's ids and every child's material id are reserved so fresh
            // ids avoid them.
            foreach (var m in x.Materials) MaterialIds.Add(m.Id);
            foreach (var c in children) MaterialIds.Add(c.MaterialId);
        }

        /// <summary>
        /// An id no record holds yet, for a child a system did not have. A colliding id is
        /// bumped until it is unique.
        /// </summary>
        public uint FreshMaterialId(uint system, int slot)
        {
            // The seed is a lowercased hash of the system id and slot; zero or an id already held
            // is re-mixed until unused, and the accepted id is added to the set so it cannot be
            // issued twice.
            uint id = FxBank.Fnv1Lower($"0x{system:X8}#material{slot}");
            while (id == 0 || !MaterialIds.Add(id)) id = unchecked(id * 0x01000193u ^ 0x5A);
            return id;
        }

        /// <summary>The value seen most often; on a tie, the one that reached that count first.</summary>
        static T Commonest<T>(IEnumerable<T> values, T fallback)
        {
            // The fallback is returned only when the sequence is empty, since the first value
            // always exceeds a count of 0.
            var counts = new Dictionary<T, int>();
            T best = fallback;
            int bestCount = 0;
            foreach (var value in values)
            {
                int count = counts.TryGetValue(value, out int seen) ? seen + 1 : 1;
                counts[value] = count;
                if (count > bestCount)
                {
                    bestCount = count;
                    best = value;
                }
            }
            return best;
        }
    }
    #endregion

    /// <summary>
    /// A growable big-endian byte buffer with reserved words that can be patched later.
    /// </summary>
    public sealed class BigEndianWriter(int capacity)
    {
        /// <summary>
        /// At least 16 bytes, even for a tiny or zero capacity.
        /// </summary>
        private byte[] _bytes = new byte[Math.Max(16, capacity)];
        private int _length;

        public int Length => _length;
        /// <summary>
        /// Growth doubles the buffer, or grows to exactly what is needed if doubling is not enough.
        /// </summary>
        void Ensure(int more) { if (_length + more > _bytes.Length) Array.Resize(ref _bytes, Math.Max(_bytes.Length * 2, _length + more)); }
        public void U8(byte v) { Ensure(1); _bytes[_length++] = v; }
        public void Bool(bool v) => U8(v ? (byte)1 : (byte)0);
        /// <summary>
        /// The most significant byte is written first.
        /// </summary>
        public void U32(uint v) { Ensure(4); _bytes[_length] = (byte)(v >> 24); _bytes[_length + 1] = (byte)(v >> 16); _bytes[_length + 2] = (byte)(v >> 8); _bytes[_length + 3] = (byte)v; _length += 4; }
        public void I32(int v) => U32((uint)v);
        /// <summary>
        /// The float's IEEE bits are written as a big-endian word.
        /// </summary>
        public void F32(float v) => U32((uint)BitConverter.SingleToInt32Bits(v));
        /// <summary>
        /// A string is its byte length, excluding the terminator, then ASCII bytes, then a single
        /// zero byte.
        /// </summary>
        public void Str(string s) { var bytes = Encoding.ASCII.GetBytes(s); U32((uint)bytes.Length); Raw(bytes); U8(0); }
        public void Raw(byte[] source) => Raw(source, 0, source.Length);
        /// <summary>
        /// A zero or negative count writes nothing.
        /// </summary>
        public void Raw(byte[] source, int offset, int count) { if (count <= 0) return; Ensure(count); Buffer.BlockCopy(source, offset, _bytes, _length, count); _length += count; }
        /// <summary>
        /// Returns the offset of a zero placeholder word that Patch later overwrites in place
        /// without changing the length.
        /// </summary>
        public int Reserve() { int at = _length; U32(0); return at; }
        public void Patch(int at, uint v) { _bytes[at] = (byte)(v >> 24); _bytes[at + 1] = (byte)(v >> 16); _bytes[at + 2] = (byte)(v >> 8); _bytes[at + 3] = (byte)v; }
        public byte[] ToArray() { var output = new byte[_length]; Buffer.BlockCopy(_bytes, 0, output, 0, _length); return output; }
    }
}
