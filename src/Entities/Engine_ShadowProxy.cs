using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Models;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

namespace Peldelix.Entities;

public static class Engine_ShadowProxy
{
    /// <summary>
    /// Returns the explicit override once one has been assigned; until then proxies are on only
    /// while the level's sun far depth is positive.
    /// </summary>
    public static bool Enabled
    {
        get => _enabled ?? Peldelix.Lighting.Engine_LevelLighting.SunFarDepth > 0f;
        set => _enabled = value;
    }
    private static bool? _enabled;

    public const string NodeName = "ShadowProxy";
    private const int MinSkinnedSurfaces = 1;
    private const int MaxSurfaces = 128;
    private const int MinRigidSurfaces = 2;

    /// <summary>
    /// Instance ids of bodies whose own shadow is replaced by a live proxy, and Sync adds each body
    /// it gives a proxy.
    /// </summary>
    private static readonly HashSet<ulong> Proxied = new();

    /// <summary>
    /// Holds the last Sync signature, or "never" for excluded bodies, so an unchanged body can
    /// return early.
    /// </summary>
    private static readonly StringName StateMeta = "shadow_proxy_state";
    private static readonly StringName AlphaScissor = "alpha_scissor_on";

    /// <summary>
    /// Active counts proxies currently in the tree, Built counts successful mesh builds, and
    /// SurfacesMerged counts source surfaces folded into merged casters.
    /// </summary>
    public static int Active;
    public static int Built;
    public static int SurfacesMerged;
    private const string CasterShaderPath = "res://src/Engine/entities/shadow_caster.gdshader";
    private const string SolidCasterShaderPath = "res://src/Engine/entities/shadow_caster_solid.gdshader";
    private const string CutoutCasterShaderPath = "res://src/Engine/entities/shadow_caster_cutout.gdshader";

    public static bool IsProxied(ulong body) => Proxied.Contains(body);
    public static void MarkProxied(ulong instance, bool proxied)
    {
        if (proxied) Proxied.Add(instance);
        else Proxied.Remove(instance);
    }

    /// <summary>
    /// Public entry for non-skinned meshes with no body, no hidden mask and no skinning, going
    /// through the same cache as Sync. On success, merged is the number of source surfaces no
    /// longer drawn separately; for example 10 source surfaces built into 3 (one merged plus two
    /// kept) gives 10 - (3 - 1) = 8.
    /// </summary>
    public static ArrayMesh? MergedCaster(ArrayMesh source, out int merged, bool always = false)
    {
        merged = 0;
        var count = source.GetSurfaceCount();

        // Rejects meshes outside the surface range: at least one surface when always is set,
        // otherwise at least two, and never more than 64.
        if (count < (always ? MinSkinnedSurfaces : MinRigidSurfaces) || count > 64)
        {
            return null;
        }

        // Skinned sources are refused here, since surface 0 carrying bone data marks the mesh as
        // skinned.
        if ((source.SurfaceGetFormat(0) & Mesh.ArrayFormat.FormatBones) != 0)
        {
            return null;
        }

        var built = MergedFor(source, null, System.UInt128.Zero, false, always);

        if (built != null)
        {
            merged = count - (built.GetSurfaceCount() - 1);
        }

        return built;
    }

    /// <summary>
    /// Clears only the proxied-id set; proxies, caches and follower flags are kept.
    /// </summary>
    public static void Forget() => Proxied.Clear();

    public static bool UsesSolidProxyCaster(bool skinned, bool always)
    {
        return skinned || always;
    }

    public static bool UsesStaticShadowReach(bool skinned, bool follows)
    {
        // A proxy following the source at runtime changes visual AABBs every
        // frame. Its shadow cull decisions must stay as live as its caster.
        return !skinned && !follows;
    }

    /// <summary>
    /// A dedicated cutout caster is allowed only for skinned or always-proxied bodies, and only
    /// when the resolved shader path ends in one of the four standard material file names, compared
    /// ordinally.
    /// </summary>
    public static bool CanUseDedicatedCutoutCaster(bool skinned, bool always, string? shaderResourcePath)
    {
        if ((!skinned && !always) || string.IsNullOrEmpty(shaderResourcePath))
        {
            return false;
        }

        return shaderResourcePath.EndsWith("/standard_material.gdshader", StringComparison.Ordinal)
            || shaderResourcePath.EndsWith("/standard_material_culled.gdshader", StringComparison.Ordinal)
            || shaderResourcePath.EndsWith("/standard_material_cutout_culled.gdshader", StringComparison.Ordinal)
            || shaderResourcePath.EndsWith("/standard_material_phong.gdshader", StringComparison.Ordinal);
    }

    /// <summary>
    /// Merged results per source mesh, keyed by hidden-surface mask and the always flag; a null
    /// result is stored too, so a failed build for that key is served from the cache afterwards.
    /// </summary>
    private static readonly ConditionalWeakTable<Mesh, Dictionary<(System.UInt128, bool), ArrayMesh?>> Cache = new();

    private static ShaderMaterial Caster => CasterMaterial.Value;
    /// <summary>
    /// Caster materials and the cutout shader load on first use; WarmShader forces all three.
    /// </summary>
    private static readonly Lazy<ShaderMaterial> CasterMaterial = new(() =>
        new ShaderMaterial { Shader = GD.Load<Shader>(CasterShaderPath) });
    private static readonly Lazy<ShaderMaterial> SolidCasterMaterial = new(() =>
        new ShaderMaterial { Shader = GD.Load<Shader>(SolidCasterShaderPath) });

    private static readonly Lazy<Shader> CutoutCasterShader = new(() =>
        GD.Load<Shader>(CutoutCasterShaderPath));

    /// <summary>
    /// One cutout caster per source material, held weakly so it goes away with that material.
    /// </summary>
    private static readonly ConditionalWeakTable<ShaderMaterial, ShaderMaterial> CutoutCasters = new();

    private static readonly StringName AlbedoTexParam = "albedo_tex";
    private static readonly StringName AlphaScissorThresholdParam = "alpha_scissor_threshold";

    /// <summary>
    /// The lock serialises lookups and inserts, so concurrent builders for one material get the
    /// same caster. Only the albedo texture and a float or int scissor threshold are copied; an int
    /// is converted to float, and a parameter of any other type leaves the cutout shader's default
    /// in place.
    /// </summary>
    private static ShaderMaterial GetOrCreateCutoutCaster(ShaderMaterial source)
    {
        lock (CutoutCasters)
        {
            if (CutoutCasters.TryGetValue(source, out var existing))
            {
                return existing;
            }

            var caster = new ShaderMaterial
            {
                Shader = CutoutCasterShader.Value,
            };

            var albedo = source.GetShaderParameter(AlbedoTexParam);
            if (albedo.VariantType == Variant.Type.Object
                && albedo.AsGodotObject() is Texture2D texture)
            {
                caster.SetShaderParameter(AlbedoTexParam, texture);
            }

            var threshold = source.GetShaderParameter(AlphaScissorThresholdParam);
            if (threshold.VariantType is Variant.Type.Float or Variant.Type.Int)
            {
                caster.SetShaderParameter(AlphaScissorThresholdParam, (float)threshold);
            }

            CutoutCasters.AddOrUpdate(source, caster);
            return caster;
        }
    }

    public static void WarmShader()
    {
        _ = CasterMaterial.Value;
        _ = SolidCasterMaterial.Value;
        _ = CutoutCasterShader.Value;
    }

    /// Bodies whose proxy follows them at runtime, with their principal flag.
    private static readonly ConditionalWeakTable<MeshInstance3D, StrongBox<bool>> Followers = new();

    // A changed collapse mask or enabled state needs the caster rebuilt.
    private static readonly ConditionalWeakTable<MeshInstance3D, StrongBox<(System.UInt128 Mask, bool Enabled)>> BuiltFor = new();

    /// <summary>
    /// Returns true only when the body is newly added to or removed from the follower table. For a
    /// known follower whose principal flag changes, the flag is updated and the skeleton helper is
    /// told, but false is still returned.
    /// </summary>
    public static bool MarkFollower(MeshInstance3D body, bool follows, bool principal)
    {
        var known = Followers.TryGetValue(body, out var state);
        if (!follows)
        {
            if (!known) return false;
            Followers.Remove(body);
            return true;
        }

        if (known)
        {
            if (state!.Value != principal)
            {
                state.Value = principal;
                Engine_ShadowSkeletons.SetFollowerEveryFrame(body, principal);
            }
            return false;
        }

        Followers.Add(body, new StrongBox<bool>(principal));
        return true;
    }

    private static bool IsFollower(MeshInstance3D body, out bool principal)
    {
        if (Followers.TryGetValue(body, out var state))
        {
            principal = state!.Value;
            return true;
        }
        principal = false;
        return false;
    }

    private static readonly ConditionalWeakTable<MeshInstance3D, MeshInstance3D> Proxies = new();

    /// <summary>
    /// A stale entry whose proxy node was freed yields null, so callers never receive a dead
    /// instance.
    /// </summary>
    public static MeshInstance3D? ProxyOf(MeshInstance3D body)
    {
        return Proxies.TryGetValue(body, out var proxy) && GodotObject.IsInstanceValid(proxy) ? proxy : null;
    }

    /// <summary>
    /// Picks the same mask Sync stores for the current mode: the classic collapsed mask while
    /// classic materials are active, otherwise the shadow collapsed mask.
    /// </summary>
    private static System.UInt128 EffectiveCollapsedMask(MeshInstance3D body)
    {
        return
            Peldelix.Models.Engine_ClassicMaterial.Active
                ? Peldelix.Entities.Engine_HiddenClusters.CollapsedMask(body)
                : Peldelix.Entities.Engine_HiddenClusters.ShadowCollapsedMask(body);
    }

    /// <summary>
    /// Pure bit arithmetic on layer masks. For a stationary proxy, 0x10401 becomes 0x1; a following
    /// proxy gets a fixed mask chosen by whether bit 0x2000 of the body is set (0x10001 when clear,
    /// 0x2400 when set).
    /// </summary>
    public static uint ComputeProxyLayers(uint bodyLayers, bool follows)
    {
        if (!follows)
        {
            // A stationary proxy drops the follower-only layers.
            return bodyLayers & ~0x10400u;
        }

        return (bodyLayers & 0x2000u) == 0
            ? 0x10001u
            : 0x2400u;
    }

    // A hidden cluster rebuilds only its owning caster.
    public static void SyncHidden(MeshInstance3D body)
    {
        // The full Sync runs only when the body was never built or when its stored mask or enabled
        // state differs from the current one.
        if (BuiltFor.TryGetValue(body, out var built))
        {
            var (mask, enabled) = built.Value;
            var current = EffectiveCollapsedMask(body);
            if (mask == current && enabled == Enabled)
            {
                return;
            }
        }

        Sync(body);
    }

    /// <summary>
    /// Must run with the body inside the tree; freed or detached bodies are ignored and keep their
    /// current state.
    /// </summary>
    public static void Sync(MeshInstance3D body)
    {
        if (!GodotObject.IsInstanceValid(body) || !body.IsInsideTree()) return;

        // With classic materials active, no proxy is built: the inputs are recorded for SyncHidden
        // and the body is handed to the classic caster registry.
        if (Peldelix.Models.Engine_ClassicMaterial.Active)
        {
            BuiltFor.GetOrCreateValue(body).Value = (
                Peldelix.Entities.Engine_HiddenClusters.CollapsedMask(body),
                Enabled
            );
            Peldelix.Models.Engine_ClassicCasters.Register(body, true);
            return;
        }

        // Bodies that never cast lose any existing proxy and its bookkeeping. The "never" mark
        // cannot equal a real signature, so a later change always gets a full rebuild.
        if (Peldelix.Models.Engine_ClassicCasters.NeverCasts(body))
        {
            if (ProxyOf(body) is { } excluded)
            {
                Engine_ShadowSkeletons.Forget(body);
                Proxies.Remove(body);
                excluded.QueueFree();
                Proxied.Remove(body.GetInstanceId());
            }
            body.SetMeta(StateMeta, "never");
            Peldelix.Lighting.Engine_ShadowReach.Exclude(body);
            return;
        }

        var collapsed = Engine_HiddenClusters.ShadowCollapsedMask(body);
        BuiltFor.GetOrCreateValue(body).Value = (collapsed, Enabled);

        // Skinning is read from surface 0's format; a body without an ArrayMesh has count 0 and
        // counts as not skinned. Only non-skinned bodies consult the follower table, while skinned
        // ones always follow.
        var mesh = Engine_BodyVariants.SourceMesh(body) as ArrayMesh;
        var count = mesh?.GetSurfaceCount() ?? 0;
        var skinned = count != 0 && (mesh!.SurfaceGetFormat(0) & Mesh.ArrayFormat.FormatBones) != 0;
        var principal = false;
        var bodyFollows = !skinned && IsFollower(body, out principal);
        var follows = skinned || bodyFollows;

        var rigid = (body.Layers & 0x44000u) != 0;
        var firstPersonHolder = (body.Layers & 0x2000u) != 0;
        // always lowers the surface minimum to one and selects the solid caster; it applies to
        // followers or first-person holders, but never to rigid bodies.
        var always = (follows || firstPersonHolder) && !rigid;
        var proxy = Enabled
                    && !rigid && mesh != null
                    && count <= MaxSurfaces
                    && count >= (always ? MinSkinnedSurfaces : MinRigidSurfaces);
        var wanted = System.UInt128.Zero;
        if (proxy)
        {
            // Skinned meshes get a proxy with collapse applied.
            wanted = count >= 128 ? collapsed : collapsed & ((System.UInt128.One << count) - System.UInt128.One);
        }
        // Every input that changes the proxy is folded into this string: mesh id, mask, skeleton
        // path, layers, visibility range end and follow mode. It is empty when no proxy is wanted.
        var signature = proxy
            ? $"{mesh!.GetInstanceId()}:{wanted:X}:{body.Skeleton}:{body.Layers:X}:{body.VisibilityRangeEnd:0.#}:{(follows ? 'f' : 'c')}"
            : string.Empty;
        // An unchanged signature is a no-op, provided the wanted proxy still exists; the body's
        // own shadow is turned back off in case something re-enabled it.
        if (body.HasMeta(StateMeta) && body.GetMeta(StateMeta).AsString() == signature
            && (signature.Length == 0 || ProxyOf(body) != null))
        {
            if (signature.Length != 0 && body.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off && ProxyOf(body) != null)
            {
                body.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            }
            return;
        }
        body.SetMeta(StateMeta, signature);

        var proxyInstance = ProxyOf(body);
        // The mesh is built or fetched before any node work, so a failed build falls into the
        // no-proxy path below.
        var merged = proxy ? MergedFor(mesh!, body, wanted, skinned, always) : null;

        var bodyId = body.GetInstanceId();

        // Without a merged mesh, any old proxy is freed and the body casts its own shadow again,
        // unless it is rigid. A body that just lost its proxy is handed back to the static shadow
        // reach when it is neither skinned nor rigid.
        if (merged == null)
        {
            if (proxyInstance != null)
            {
                Engine_ShadowSkeletons.Forget(body);
                Proxies.Remove(body);
                proxyInstance.QueueFree();
                body.CastShadow = rigid ? GeometryInstance3D.ShadowCastingSetting.Off : GeometryInstance3D.ShadowCastingSetting.On;
                if (Proxied.Remove(bodyId)) // just lost the proxy
                {
                    if (!skinned && !rigid)
                    {
                        Peldelix.Lighting.Engine_ShadowReach.Adopt(body);
                    }
                }
            }
            if (rigid)
            {
                body.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                Peldelix.Lighting.Engine_ShadowReach.Exclude(body);
                return;
            }

            // A stationary body with no proxy also drops the follower-only layers, as
            // ComputeProxyLayers does for stationary proxies.
            if (!follows && (body.Layers & 0x10400u) != 0)
                body.Layers &= ~0x10400u;
            return;
        }

        // A parent transform moves children automatically. Parenting a proxy
        // to the skinned source while following instead multiplies twice.
        var standing = follows && body.GetParent() is Node3D letParent
                       && letParent is not BoneAttachment3D;
        // Parses as (parent == body) == standing, so the proxy is recreated when its placement is
        // wrong: a child that should stand beside the body, or a sibling that should be a child.
        if (proxyInstance != null && proxyInstance.GetParent() == body == standing)
        {
            Engine_ShadowSkeletons.Forget(body);
            Proxies.Remove(body);
            proxyInstance.QueueFree();
            proxyInstance = null;
        }
        if (proxyInstance == null)
        {
            proxyInstance = new MeshInstance3D
            {
                Name = NodeName + "_" + body.Name,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.ShadowsOnly,
                GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            };
            if (standing)
            {
                // The proxy sits beside the source and starts at its
                // global transform.
                ((Node3D)body.GetParent()).AddChild(proxyInstance, false, Node.InternalMode.Disabled);
                proxyInstance.GlobalTransform = body.GlobalTransform;
                proxyInstance.Visible = body.IsVisibleInTree();
                var ours = proxyInstance;
                // A sibling is not freed along with its source, so the body's exit frees it
                // explicitly.
                body.TreeExiting += () =>
                {
                    if (GodotObject.IsInstanceValid(ours) && ours.IsInsideTree())
                    {
                        ours.QueueFree();
                    }
                };
            }
            else
            {
                // Otherwise the proxy rides the source as its child.
                body.AddChild(proxyInstance, false, Node.InternalMode.Disabled);
            }
            Proxies.AddOrUpdate(body, proxyInstance);
            Active++;
            var live = proxyInstance;
            proxyInstance.TreeExiting += () =>
            {
                Active--;
                // The current proxy leaving clears its id and skeleton link, but a child proxy
                // stays in Proxies because it comes back when the body re-enters.
                if (GodotObject.IsInstanceValid(body) && ProxyOf(body) == live)
                {
                    // The current proxy left the tree: drop its bookkeeping. A child proxy stays
                    // registered, since it returns with its body.
                    Proxied.Remove(bodyId);
                    Engine_ShadowSkeletons.Forget(body);
                    if (live.GetParent() != body) Proxies.Remove(body);
                }
                else if (!GodotObject.IsInstanceValid(body))
                {
                    // The source is gone.
                    Proxied.Remove(bodyId);
                }
            };
            // On re-entry the id is restored and the signature removed, so the next Sync cannot
            // take the early return and must relink the proxy.
            proxyInstance.TreeEntered += () =>
            {
                Active++;
                if (GodotObject.IsInstanceValid(body) && ProxyOf(body) == live)
                {
                    // A registered proxy is back with its body; the next Sync relinks it.
                    Proxied.Add(bodyId);
                    body.RemoveMeta(StateMeta);
                }
            };
        }
        proxyInstance.Mesh = merged;

        var proxyLayers = ComputeProxyLayers(body.Layers, follows);
        var layersChanged = proxyInstance.Layers != proxyLayers;
        if (layersChanged)
        {
            proxyInstance.Layers = proxyLayers;
        }
        // A body range above zero is copied as-is. Otherwise skinned proxies end at 75 with an 8
        // margin, and other proxies get 0 with fading disabled.
        proxyInstance.VisibilityRangeEnd
            = body.VisibilityRangeEnd > 0f ? body.VisibilityRangeEnd
              : skinned ? 75f : 0f;
        proxyInstance.VisibilityRangeEndMargin
            = body.VisibilityRangeEnd > 0f ? body.VisibilityRangeEndMargin
              : skinned ? 8f : 0f;
        proxyInstance.VisibilityRangeFadeMode
            = body.VisibilityRangeEnd > 0f
                ? body.VisibilityRangeFadeMode
                : GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled;
        Peldelix.Level.Engine_PropFade.Copy(body, proxyInstance);
        proxyInstance.CustomAabb = body.CustomAabb;
        if (skinned && proxyInstance.CustomAabb.Size.LengthSquared() < 0.0001f)
        {
            // Without bounds the skinned shadow would be culled while the
            // body itself still renders.
            proxyInstance.CustomAabb = new Aabb(new Vector3(-1.5f, -0.5f, -1.5f), new Vector3(3f, 3f, 3f));
        }
        if (!body.Skeleton.IsEmpty && body.GetNodeOrNull(body.Skeleton) is Skeleton3D srcSkeleton)
        {
            // The proxy skins against a skeleton kept in step with the source.
            var skeleton = Engine_ShadowSkeletons.Ensure(body, proxyInstance, srcSkeleton);
            // The skeleton path is taken relative to the proxy, so it resolves whether the proxy
            // is a child or a sibling.
            proxyInstance.Skeleton = proxyInstance.GetPathTo(skeleton);
            proxyInstance.Skin = body.Skin;
        }
        else
        {
            proxyInstance.Skeleton = new NodePath();
            proxyInstance.Skin = null;
            // Rigid-mesh proxies that stand beside the body or follow it get their transform
            // mirrored; child proxies drop any follow link and move with their parent.
            if (standing || bodyFollows)
            {
                Engine_ShadowSkeletons.Follow(body, proxyInstance, principal);
            }
            else
            {
                Engine_ShadowSkeletons.Forget(body);
            }
        }
        // A following proxy whose layers changed is re-placed by the skeleton helper.
        if (layersChanged && follows)
        {
            Engine_ShadowSkeletons.Placed(body);
        }
        body.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        Proxied.Add(bodyId);
        // Only non-skinned, non-following proxies enter the static shadow reach; the others are
        // released from it and forced back to ShadowsOnly.
        if (UsesStaticShadowReach(skinned, follows))
        {
            Peldelix.Lighting.Engine_ShadowReach.Adopt(proxyInstance);
        }
        else
        {
            Peldelix.Lighting.Engine_ShadowReach.Release(proxyInstance);
            proxyInstance.CastShadow = GeometryInstance3D.ShadowCastingSetting.ShadowsOnly;
            if (standing)
            {
                // A sibling proxy does not inherit the source's visibility.
                proxyInstance.Visible = body.IsVisibleInTree();
            }
        }
    }

    /// <summary>
    /// The lock covers only the cache lookups, so two threads can build the same key at once; the
    /// first one stored wins and the other build is discarded. The time spent waiting for the lock
    /// and building is added to the calling thread's counters.
    /// </summary>
    private static ArrayMesh? MergedFor(ArrayMesh source, MeshInstance3D? body,
                                        System.UInt128 hidden, bool skinned, bool always)
    {
        var perMesh = Cache.GetOrCreateValue(source);

        var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        lock (perMesh)
        {
            _mergeWaitMs += (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            if (perMesh.TryGetValue((hidden, always), out var cached))
            {
                return cached;
            }
        }

        var t1 = System.Diagnostics.Stopwatch.GetTimestamp();
        var built = Build(source, body, hidden, skinned, always);
        _mergeBuildMs += (System.Diagnostics.Stopwatch.GetTimestamp() - t1) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

        var t2 = System.Diagnostics.Stopwatch.GetTimestamp();
        lock (perMesh)
        {
            _mergeWaitMs += (System.Diagnostics.Stopwatch.GetTimestamp() - t2) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Another thread may have built it while we worked.
            if (perMesh.TryGetValue((hidden, always), out var raced))
            {
                return raced;
            }
            perMesh[(hidden, always)] = built;
            return built;
        }
    }

    /// <summary>
    /// These are per thread, so TakeMergeTimes reports and resets only the calling thread's totals.
    /// </summary>
    [ThreadStatic] private static double _mergeWaitMs;
    [ThreadStatic] private static double _mergeBuildMs;

    /// (wait on the shared per-mesh lock, build) in ms, then reset.
    public static (double Wait, double Build) TakeMergeTimes()
    {
        var t = (_mergeWaitMs, _mergeBuildMs);
        _mergeWaitMs = 0;
        _mergeBuildMs = 0;
        return t;
    }

    /// <summary>
    /// Returns null for the whole mesh if any visible surface is not a triangle list, has empty
    /// vertex or index arrays, or, when skinned, lacks four bone and weight entries per vertex.
    /// Hidden surfaces are skipped before these checks.
    /// </summary>
    private static ArrayMesh? Build(ArrayMesh source, MeshInstance3D? body, System.UInt128 hidden, bool skinned, bool always)
    {
        var verts = new List<Vector3>();
        var bones = new List<int>();
        var weights = new List<float>();
        var tris = new List<int>();

        // Alpha-scissored surfaces keep their own surface and material;
        // all other surfaces merge into one caster.
        var kept = new List<(Array arrays, Material? material, Dictionary? lods)>();
        var lodSources = new List<(int baseIndex, int[] full, List<(float distance, int[] indices)> steps)>();
        var merged = 0;

        for (int s = 0; s < source.GetSurfaceCount(); s++)
        {
            if ((hidden & (System.UInt128.One << s)) != System.UInt128.Zero)
                continue; // Model says this cluster never casts.
            if (source.SurfaceGetPrimitiveType(s) != Mesh.PrimitiveType.Triangles) return null;

            var arrays = Engine_MdlSurfaceArrays.Of(source, s, nameof(Build));

            // Skinned surfaces must carry four bones and weights per vertex.
            var v = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            var idxs = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            var binds = skinned ? arrays[(int)Mesh.ArrayType.Bones].AsInt32Array() : System.Array.Empty<int>();
            var skinWeights = skinned ? arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array() : System.Array.Empty<float>();

            if (v.Length == 0 || idxs.Length == 0 || skinned && (binds.Length != v.Length * 4 || skinWeights.Length != v.Length * 4))
            {
                return null;
            }

            // The surface's own LOD steps are read here; a kept surface carries them unchanged,
            // and a merged one feeds them to MergedLods.
            var cutoutLod = Engine_MdlMesh.SurfaceLods(source, s);

            // Alpha-scissored cards stay separate: they are discarded by
            // their own materials, which the merged caster does not reproduce.
            if ((source.SurfaceGetMaterial(s) is ShaderMaterial material
                 && material.GetShaderParameter(AlphaScissor) is { VariantType: Variant.Type.Bool } on
                 && on.AsBool()))
            {
                // A kept surface carries only position, UV, index and, when skinned, bone data;
                // its material and LODs travel with it.
                var keptArrays = new Array();
                keptArrays.Resize((int)Mesh.ArrayType.Max);
                keptArrays[(int)Mesh.ArrayType.Vertex] = v;
                keptArrays[(int)Mesh.ArrayType.TexUV] = arrays[(int)Mesh.ArrayType.TexUV];
                if (skinned)
                {
                    keptArrays[(int)Mesh.ArrayType.Bones] = binds;
                    keptArrays[(int)Mesh.ArrayType.Weights] = skinWeights;
                }
                keptArrays[(int)Mesh.ArrayType.Index] = idxs;
                kept.Add((keptArrays, material, cutoutLod));
                continue;
            }

            // Indices are offset by the vertices already gathered; a surface appended after 300
            // vertices maps its index 0 to 300.
            var baseIndex = verts.Count;
            verts.AddRange(v);
            bones.AddRange(binds);
            weights.AddRange(skinWeights);
            foreach (var i in idxs) tris.Add(baseIndex + i);

            var step = new List<(float, int[])>();
            if (cutoutLod != null)
            {
                foreach (var key in cutoutLod.Keys)
                {
                    step.Add((key.AsSingle(), cutoutLod[key].AsInt32Array()));
                }

                // Steps are sorted by distance so MergedLods can pair the i-th step of every
                // surface.
                step.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            }
            lodSources.Add((baseIndex, idxs, step));
            merged++;
        }

        // Without always, at least two merged surfaces are required and kept surfaces do not
        // count; with always, any number passes this check.
        if (merged < (always ? MinSkinnedSurfaces : MinRigidSurfaces) && !always) return null;
        if (merged == 0 && kept.Count == 0)
        {
            return null;
        }

        var result = new ArrayMesh();
        Array? one = null;
        Dictionary? mergedLods = null;
        ShaderMaterial? casterMat = null;
        long mergedBytes = 4096;
        if (merged != 0)
        {
            one = new Array();
            one.Resize((int)Mesh.ArrayType.Max);
            one[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
            // Only skinned surfaces carry bone data.
            if (skinned)
            {
                one[(int)Mesh.ArrayType.Bones] = bones.ToArray();
                one[(int)Mesh.ArrayType.Weights] = weights.ToArray();
            }
            one[(int)Mesh.ArrayType.Index] = tris.ToArray();

            mergedLods = MergedLods(lodSources);
            casterMat = UsesSolidProxyCaster(skinned, always) ? SolidCasterMaterial.Value : Caster;
            // The estimate allows 24 bytes per vertex and 4 per index, with a floor of 4096: 1000
            // vertices and 3000 indices give 36000 bytes.
            mergedBytes = System.Math.Max(4096, verts.Count * 24L + tris.Count * 4);
        }
        for (int k = 0; k < kept.Count; k++)
        {
            mergedBytes += Core.Engine_ArrayMeshes.EstimateSurfaceBytes(kept[k].arrays);
        }

        // Skip the upload once the rendering device is lost; the check is
        // repeated when the queued upload runs.
        if (Peldelix.Core.Engine_RdHealth.IsDeviceLost)
        {
            Peldelix.Core.Engine_RdHealth.NoteSuppressed();
            return null;
        }

        var aborted = false;
        // Inside the upload, any device loss or surface that fails to append sets aborted, and the
        // result is then discarded as a whole rather than returned with missing surfaces.
        Core.Engine_ServerSyncs.RunGpuUpload(mergedBytes, () =>
        {
            if (Peldelix.Core.Engine_RdHealth.IsDeviceLost)
            {
                Peldelix.Core.Engine_RdHealth.NoteSuppressed();
                aborted = true;
                return;
            }
            
            if (one != null && casterMat != null)
            {
                var beforeMerged = result.GetSurfaceCount();
                Core.Engine_ArrayMeshes.AddSurfaceDirect(result, Mesh.PrimitiveType.Triangles, one, null, mergedLods);
                if (result.GetSurfaceCount() <= beforeMerged)
                {
                    aborted = true;
                    return;
                }
                result.SurfaceSetMaterial(beforeMerged, casterMat);
            }

            foreach (var (arrays, material, lods) in kept)
            {
                if (Peldelix.Core.Engine_RdHealth.IsDeviceLost)
                {
                    aborted = true;
                    return;
                }

                // Each kept surface brings its own LOD steps.
                var before = result.GetSurfaceCount();
                Core.Engine_ArrayMeshes.AddSurfaceDirect(result, Mesh.PrimitiveType.Triangles, arrays, null, lods);
                var after = result.GetSurfaceCount();
                if (after <= before)
                {
                    aborted = true;
                    return;
                }

                // Where the source uses a standard material, a dedicated
                // cutout caster replaces the full visual material.
                Material? shadowMaterial = material;
                if (material is ShaderMaterial cutoutMaterial
                    && CanUseDedicatedCutoutCaster(
                        skinned,
                        always,
                        Engine_ShaderVariant.FullPathOf(
                            Engine_ShaderSpecialisation.PathOf(cutoutMaterial.Shader))))
                {
                    shadowMaterial = GetOrCreateCutoutCaster(cutoutMaterial);
                }

                // The new surface is always the last one, so after - 1 addresses it.
                result.SurfaceSetMaterial(after - 1, shadowMaterial);
            }
        });
        // Counters rise only for a mesh that is actually returned.
        if (aborted || Peldelix.Core.Engine_RdHealth.IsDeviceLost || result.GetSurfaceCount() == 0)
        {
            return null;
        }
        Built++;
        SurfacesMerged += merged;
        return result;
    }

    /// LOD distances with every merged surface's indices concatenated per
    /// step; surfaces with fewer steps keep their last one.
    internal static Dictionary? MergedLods(List<(int baseIndex, int[] full, List<(float distance, int[] indices)> steps)> sources)
    {
        // Each output step takes, from every surface, its i-th step, or its last when it has
        // fewer, or its full indices when it has none. The step distance is the largest distance
        // among those choices. Steps A (10, 20) and B (15) give 15 with A's first and B's step,
        // then 20 with A's second and B's step again.
        var maxSteps = 0;
        foreach (var (_, _, steps) in sources)
        {
            maxSteps = System.Math.Max(maxSteps, steps.Count);
        }
        if (maxSteps == 0)
        {
            return null;
        }

        Dictionary lods = new Dictionary();
        float previous = 0;
        for (int i = 0; i < maxSteps; i++)
        {
            float distance = 0;
            var indices = new List<int>();
            foreach (var (baseIndex, full, steps) in sources)
            {
                int[] step = full;
                if (steps.Count > 0)
                {
                    var chosen = steps[System.Math.Min(i, steps.Count - 1)];
                    step = chosen.indices;
                    distance = System.Math.Max(distance, chosen.distance);
                }
                foreach (var index in step)
                {
                    indices.Add(baseIndex + index);
                }
            }
            // Equal distances cannot both carry the cut-off.
            if (distance <= previous)
            {
                continue;
            }
            previous = distance;
            lods[distance] = indices.ToArray();
        }
        return lods.Count > 0 ? lods : null;
    }
}
