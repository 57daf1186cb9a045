/*
 * Builds blended ("composited") hero textures and keeps them cached. Source textures are decoded
 * to CPU RGBA, resized to one common size, tinted and blended, then uploaded as GPU textures
 * cached under a key that encodes every layer's parameters. MorphLock guards all shared state: the
 * composite cache and its weak over-limit side table, the byte-budgeted decode cache, the two
 * in-flight boards and the epoch counter. An epoch bump from SetResolver, Invalidate or
 * ReleaseRegionTextures lets earlier builds finish and hand out results but never cache them. Off
 * the main thread, callers wanting the same composite or decode join one Flight; ApplyTo prepares
 * every surface off-thread, then commits material copies in one GPU-upload callback.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Godot;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Host;
using Peldelix.Models;
using Peldelix.Textures;
using GuestTextureComposite = Peldelix.Host.HostBridge.GuestTextureComposite;
using GuestTextureLayer = Peldelix.Host.HostBridge.GuestTextureLayer;

namespace Peldelix.Hero;

public static class Engine_HeroTextureMorph
{
    /// <summary>
    /// CPU copy of one decoded source texture. A failed read leaves Ok false, Width and Height 0
    /// and Rgba empty. When Ok is true, Rgba holds exactly Width*Height*4 bytes, as set by Fill or
    /// Fit. Callers check Ok before touching pixels.
    /// </summary>
    private sealed class DecodedTexture
    {
        public byte[] Rgba { get; set; } = System.Array.Empty<byte>();
        public int Width { get; set; }
        public int Height { get; set; }
        public bool HasAlpha { get; set; }
        /// <summary>
        /// Set true only by Fill after the size checks pass, or by Fit on a resized copy.
        /// </summary>
        public bool Ok { get; set; }

        /// <summary>Stamp from the decoded clock, read by the least-recently-used trim.</summary>
        public long LastUsed { get; set; }
    }

    /// <summary>One observable read of the texture-morph work done so far.</summary>
    public readonly record struct CacheSnapshot(int DecodedEntries,
                                                long DecodedRgbaBytes,
                                                int CompositedEntries,
                                                long CompositesBuilt);

    /// <summary>
    /// When Composited already holds this many entries, the next Publish moves all of them into
    /// OverLimit as weak references.
    /// </summary>
    public const int CompositedLimit = 64;

    private static readonly object MorphLock = new();
    /// <summary>
    /// Strong references to finished composites, keyed by the cache key from CompositePrepared,
    /// Composite or Resolve; the comparer ignores case.
    /// </summary>
    private static readonly Dictionary<string, ImageTexture> Composited = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, DecodedTexture> DecodedCache = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Composites evicted in bulk by MakeRoomForComposite, held weakly so Revive can still hand
    /// back any that something else keeps alive.
    /// </summary>
    private static readonly Dictionary<string, System.WeakReference<ImageTexture>> OverLimit = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// In-flight composite builds keyed by composite cache key; each entry is stamped with the
    /// epoch it started in.
    /// </summary>
    private static readonly Dictionary<string, Flight> CompositeFlights = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// In-flight source decodes keyed by the path with backslashes turned into slashes.
    /// </summary>
    private static readonly Dictionary<string, Flight> DecodeFlights = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serialises the material copies made in CommitSurfacePatch.
    /// </summary>
    private static readonly object DuplicateGate = new();
    /// <summary>
    /// Each drop of cached textures increments this. Builds capture it when they start, and Publish
    /// and DecodeSource store their results only while it is unchanged.
    /// </summary>
    private static long _textureEpoch;
    /// <summary>
    /// Read by Pairs to load the game data that morph pairs come from.
    /// </summary>
    private static System.Func<string, byte[]> _resolver;
    /// <summary>
    /// Built lazily by Pairs; null means the next call rebuilds it.
    /// </summary>
    private static List<TextureMorphPair> _pairs;

    /// <summary>Composited textures built in this process (cache hits not counted).</summary>
    private static long _compositesBuilt;

    // joined/revived: another caller asked while it built / while the
    // bounded cache had let it fall out. disk: reloaded instead of rebuilt.
    // decodesJoined/sourcesDecoded: per-path decodes joined / actually read.
    private static long _compositesJoined, _compositesRevived, _compositesFromDisk;
    private static long _decodesJoined, _sourcesDecoded;

    /// <summary>Smallest composite side; larger sources still win.</summary>
    private const int MinimumCompositeSize = 64;

    /// <summary>Byte budget for the decoded RGBA sources the composites read.
    /// 0 leaves the decoded cache unbounded; an evicted decode just re-reads.</summary>
    private static readonly long SourceBudgetBytes = ReadSourceBudget();

    /// <summary>Bytes of decoded RGBA held in <see cref="DecodedCache"/>, counted
    /// only while a budget is set. Accessed only under <see cref="MorphLock"/>.</summary>
    private static long _decodedBytes;

    // Used when no figure is configured and the device is not in low-RAM mode.
    private const int DefaultSourceBudgetMb = 64;

    /// <summary>Use stamp for the least-recently-used trim in <see cref="TrimDecodedTo"/>.
    /// Accessed only under <see cref="MorphLock"/>.</summary>
    private static long _decodedClock;

    /// <summary>Current sizes of the decoded and composited caches.</summary>
    public static CacheSnapshot CacheMetrics
    {
        // Sums the Rgba lengths afresh rather than reading _decodedBytes, which is only kept up to
        // date while a source budget is set. The figure is therefore right even when the cache is
        // unbounded.
        get
        {
            lock (MorphLock)
            {
                long bytes = 0;
                foreach (DecodedTexture texture in DecodedCache.Values) bytes += texture.Rgba.Length;
                return new CacheSnapshot(DecodedCache.Count, bytes, Composited.Count, CompositesBuilt);
            }
        }
    }

    /// <summary>Sets the resolver and drops every morph table, composite and decode.</summary>
    public static void SetResolver(System.Func<string, byte[]> resolver)
    {
        // Resolver, pairs and caches change under one lock, so no reader sees the new resolver
        // next to pairs or composites from the old one.
        lock (MorphLock)
        {
            _resolver = resolver;
            _pairs = null;
            // The bump makes every build that is still running publish without caching, so results
            // from the old resolver never re-enter the emptied caches.
            _textureEpoch++;
            Composited.Clear();
            OverLimit.Clear();
            DecodedCache.Clear();
            _decodedBytes = 0;
        }
    }

    /// <summary>
    /// Drops morph tables, composites and decodes together; every texture is
    /// refetched on next use.
    /// </summary>
    public static void Invalidate()
    {
        // Flight boards are left alone; Board ignores their stale-epoch entries and overwrites
        // them on the next request.
        lock (MorphLock)
        {
            _pairs = null;
            _textureEpoch++;
            Composited.Clear();
            OverLimit.Clear();
            DecodedCache.Clear();
            _decodedBytes = 0;
        }
    }

    /// <summary>
    /// Drops every composite and decode while keeping the morph tables, then
    /// forgets the composed ORM maps.
    /// </summary>
    public static void ReleaseRegionTextures()
    {
        lock (MorphLock)
        {
            // The bump keeps builds that are already running from caching composites or decodes
            // that were just dropped.
            _textureEpoch++;
            Composited.Clear();
            OverLimit.Clear();
            DecodedCache.Clear();
            _decodedBytes = 0;
        }
        // Called after MorphLock is released, so the library's own work never runs inside this
        // lock.
        Engine_TexLibrary.ForgetComposedOrms();
    }

    /// <summary>
    /// Drops only the CPU-side decoded RGBA of the morph source textures,
    /// keeping the composited GPU textures. The next composite that needs a
    /// source re-reads it.
    /// </summary>
    public static void TrimDecodedSources()
    {
        // The epoch is not bumped, so a decode already in progress still lands in the cache when
        // it finishes.
        lock (MorphLock)
        {
            DecodedCache.Clear();
            // Shrinks the emptied dictionary's internal storage as well as its contents.
            DecodedCache.TrimExcess();
            _decodedBytes = 0;
        }
    }

    /// <summary>
    /// Returns the cached list when one exists. With no resolver it caches an empty list, which
    /// stays until SetResolver or Invalidate clears it.
    /// </summary>
    public static List<TextureMorphPair> Pairs()
    {
        lock (MorphLock)
        {
            if (_pairs != null) return _pairs;
            if (_resolver == null) { _pairs = new List<TextureMorphPair>(); return _pairs; }
        }
        // The build runs outside MorphLock so loading game data never blocks other cache users.
        // Concurrent first callers may each build, and the later assignment replaces the earlier
        // one.
        List<TextureMorphPair> built = Engine_GdbTextureMorphs.Build(
            GdbMulti.Build(Engine_GameGdb.LoadSupplementalBlobs(_resolver, true)));
        GD.Print($"[morph] {built.Count} texture morph pair(s), {Engine_TexPathIndex.Count} texture(s) indexed");
        lock (MorphLock) _pairs = built;
        return built;
    }

    /// <summary>
    /// Each morph type's weight comes from the hero's current morph state.
    /// </summary>
    public static Dictionary<uint, List<TextureMorphEntry>> Active(HeroMorphStats stats) =>
        Active(type => Engine_HeroMorphState.Weight(stats, type));

    /// <summary>Composited GPU textures built in this process.</summary>
    public static long CompositesBuilt => System.Threading.Interlocked.Read(ref _compositesBuilt);

    /// <summary>
    /// Read together: (clients that shared an in-flight build, revived after a
    /// past-limit cache hand-off, from disk, decode-only joins, source reads).
    /// </summary>
    public static (long joined, long revived, long disk, long decodesJoined,
                   long decoded) SavedWork =>
        (System.Threading.Interlocked.Read(ref _compositesJoined),
         System.Threading.Interlocked.Read(ref _compositesRevived),
         System.Threading.Interlocked.Read(ref _compositesFromDisk),
         System.Threading.Interlocked.Read(ref _decodesJoined),
         System.Threading.Interlocked.Read(ref _sourcesDecoded));

    /// <summary>
    /// Registers the caller on the board, unless a live flight already sits
    /// there. <paramref name="running"/> comes back non-null exactly for a
    /// caller with someone to join.
    /// </summary>
    private static Flight Board(Dictionary<string, Flight> flights, string key,
                                long epoch, out Flight running)
    {
        // Caller holds MorphLock. If an entry from the same epoch is present, this caller has
        // someone to join: it gets null back and running is set. A missing entry, or one from an
        // older epoch, is replaced by a new Flight owned by this caller.
        if (flights.TryGetValue(key, out running) && running.Epoch == epoch)
            return null;
        running = null;
        var mine = new Flight(epoch);
        flights[key] = mine;
        return mine;
    }

    /// <summary>
    /// Waits for the value <paramref name="running"/> publishes, on the calling
    /// thread; false when the wait would block the main thread, or the builder
    /// produced nothing, so the caller builds for itself.
    /// </summary>
    private static bool Await(Flight running, ref long joined, out object result)
    {
        result = null;
        // The main thread never waits for another builder; it gets false back and builds for
        // itself without registering a flight.
        if (OS.GetThreadCallerId() == OS.GetMainThreadId()) return false;
        // Land signals this event in a finally block, so waiters wake even when the builder
        // throws.
        running.Landed.Wait();
        // Answered is set only after a build or decode returns, so a builder that threw leaves its
        // joiners to do the work themselves.
        if (!running.Answered) return false;
        // Counted in the joined tally only when a result was actually shared.
        System.Threading.Interlocked.Increment(ref joined);
        result = running.Result;
        return true;
    }

    /// <summary>
    /// Takes down this caller's board entry — unless an epoch bump already
    /// replaced it with a newer flight — then wakes the joiners.
    /// </summary>
    private static void Land(Dictionary<string, Flight> flights, string key, Flight mine)
    {
        // The entry is removed only if it is still this caller's own Flight. An entry replaced
        // after an epoch bump belongs to a newer builder and stays.
        lock (MorphLock)
            if (flights.TryGetValue(key, out var current) && ReferenceEquals(current, mine))
                flights.Remove(key);
        // Signalled after the lock is released. Result and Answered were written before this
        // point, so woken joiners read finished values.
        mine.Landed.Set();
    }

    /// <summary>
    /// An over-limit composite that is still alive after the bounded cache
    /// handed it off. It returns to the cache only when there is room.
    /// </summary>
    private static ImageTexture Revive(string key)
    {
        // Caller holds MorphLock. Returns null for no entry, a collected target, or a Godot object
        // that has already been freed.
        if (!OverLimit.TryGetValue(key, out var wanted) ||
            !wanted.TryGetTarget(out var texture) ||
            !GodotObject.IsInstanceValid(texture))
            return null;
        // Counted on every hit, whether or not the texture moves back into Composited.
        System.Threading.Interlocked.Increment(ref _compositesRevived);
        // With Composited full, the texture is handed out but stays tracked only weakly in
        // OverLimit.
        if (Composited.Count < CompositedLimit)
        {
            OverLimit.Remove(key);
            Composited[key] = texture; // only with room to spare, as for any fresh build
        }
        return texture;
    }

    /// <summary>
    /// Makes room before a hand-off without forgetting what is still alive:
    /// evicted textures are tracked weakly.
    /// </summary>
    private static void MakeRoomForComposite()
    {
        // Caller holds MorphLock. Below the limit nothing moves. At 64 entries, dead weak
        // references are swept first. Then all 64 strong entries become weak ones and Composited
        // is emptied, so the cache clears in one step instead of dropping one entry at a time.
        if (Composited.Count < CompositedLimit) return;
        var dead = new List<string>();
        foreach (var (key, wanted) in OverLimit)
            if (!wanted.TryGetTarget(out _)) dead.Add(key);
        foreach (string key in dead) OverLimit.Remove(key);
        foreach (var (key, texture) in Composited)
            OverLimit[key] = new System.WeakReference<ImageTexture>(texture);
        Composited.Clear();
    }

    /// <summary>
    /// Clones every shader surface that names a morph-composited texture and
    /// swaps in the composite; every unmorphed surface keeps its shared
    /// material untouched.
    /// </summary>
    /// <param name="tan">Skin tone 0 to 1; 0.5 with no composites changes nothing.</param>
    public static void ApplyTo(ArrayMesh mesh, IReadOnlyList<GuestTextureComposite> composites,
                               float tan = 0.5f)
    {
        // No composites and a neutral tan of exactly 0.5 mean no surface can change, so the mesh
        // is left as it is.
        if (composites.Count == 0 && tan == 0.5f) return;
        var direct = new Dictionary<uint, GuestTextureComposite>();
        var overlays = new Dictionary<uint, GuestTextureComposite>();
        // Wildcard composites apply to every material's texture in their slot.
        var wildcard = new GuestTextureLayer[3][];
        foreach (GuestTextureComposite composite in composites)
        {
            if (composite.Wildcard)
            {
                // Maps a wildcard's Original to a texture slot: 0 to slot 0, 1 to slot 2, 2 to
                // slot 1. Any other value is dropped.
                int unit = composite.Original switch
                { 0 => 0, 1 => 2, 2 => 1, _ => -1 };
                if (unit >= 0) wildcard[unit] = composite.Layers;
            }
            else (composite.Overlay ? overlays : direct)[composite.Original] = composite;
        }
        // One plan per patched surface, holding everything prepared off the main thread. The GPU
        // work waits for CommitSurfacePatch.
        var surfacePlans = new List<(int Surface, ShaderMaterial Source,
                                     List<(int Texture, Engine_HeroTextureMorph.PreparedComposite Result)> PassTextures,
                                     Engine_TexLibrary.PreparedOrm PreparedOrm, bool InvalidOrm)>();
        // CPU images this call owns, released in the finally block whether or not the commit ran.
        var transientSources = new List<Image>();
        try
        {
            for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
            {
                // Only shader materials carrying the texture-name meta can be matched against
                // composites.
                if (mesh.SurfaceGetMaterial(surface) is not ShaderMaterial material ||
                    !material.HasMeta("mdl_texture_names")) continue;
                string[] names = (string[])material.GetMeta("mdl_texture_names");
                GuestTextureLayer[] overlay = null;
                // The overlay is picked by the hash of the slot-0 texture name and then applies to
                // every slot of the surface.
                if (names.Length > 0 && names[0].Length > 0 &&
                    overlays.TryGetValue(Engine_TexPathIndex.PathHash(names[0]), out var overlayComposite))
                    overlay = overlayComposite.Layers;
                bool composedDependency = false;
                var entries = new List<(int Texture, Engine_HeroTextureMorph.PreparedComposite Result)>(3);
                Engine_HeroTextureMorph.PreparedComposite diffuseComposite = null;
                Engine_HeroTextureMorph.PreparedComposite normalComposite = null;
                for (int index = 0; index < names.Length && index < Engine_MdlMaterial.TextureParameters.Length; index++)
                {
                    if (names[index].Length == 0) continue;
                    uint hash = Engine_TexPathIndex.PathHash(names[index]);
                    direct.TryGetValue(hash, out GuestTextureComposite composite);
                    // A wildcard for this slot overrides any direct composite for the texture.
                    if (index < wildcard.Length && wildcard[index] is { } shared)
                        composite = new GuestTextureComposite(hash, shared, false, false);
                    GuestTextureLayer[] wildcardOverlay = overlay;
                    // 0 diffuse, 1 normal, 2 specular: the overlay map that answers this slot.
                    var mapKind = index switch { 1 => Engine_HeroTextureMorph.OverlayMap.Normal, 2 => Engine_HeroTextureMorph.OverlayMap.Specular, _ => Engine_HeroTextureMorph.OverlayMap.Diffuse };
                    // The skin-tone swap is applied only to slot 0, and only when no slot-0
                    // wildcard is set.
                    GuestTextureLayer[] layers = index == 0 && wildcard[0] == null
                        ? SkinLayers(names[index], composite.Layers, tan) : composite.Layers;
                    Engine_HeroTextureMorph.PreparedComposite prepared =
                        CompositePrepared(hash, layers, wildcardOverlay, mapKind);
                    // Null means neither the layers nor the overlays change this slot's texture.
                    if (prepared == null) continue;
                    entries.Add((index, prepared));
                    // Slot 2's result is kept as diffuseComposite and slot 1's as normalComposite;
                    // both feed the ORM step below.
                    if (index == 2) diffuseComposite = prepared;
                    else if (index == 1) normalComposite = prepared;
                    // Only slots 1 and 2 feed the composed ORM map, so only their composites
                    // require a new one.
                    composedDependency |= index == 1 || index == 2;
                }
                // A surface with no changed slots keeps its shared material and gets no plan.
                if (entries.Count == 0) continue;
                Engine_TexLibrary.PreparedOrm preparedOrm = null;
                bool invalidOrm = false;
                if (composedDependency && Engine_TexSettings.OrmEnabled)
                {
                    // Without the ORM parameters meta, invalidOrm defers the ORM to commit time.
                    // It is then composed from the committed textures if the variant's shader has
                    // has_orm set.
                    if (material.HasMeta("mdl_orm_params"))
                    {
                        var orm = (Vector3)material.GetMeta("mdl_orm_params");
                        // X above 0.5 enables the ORM; Y and Z give the specular power range
                        // passed to the composer.
                        if (orm.X > 0.5f)
                        {
                            float specMin = orm.Y, specMax = orm.Z;
                            // The identity used for the ORM lookup: the composite's GPU texture if
                            // it already has one, otherwise the live texture currently loaded for
                            // the slot-2 name.
                            Texture2D diffuse = diffuseComposite != null ? diffuseComposite.Ready :
                                (names.Length > 2 && names[2].Length > 0
                                    ? Engine_TexLibrary.TryPeekLiveTexture(names[2], TexSemantic.Specular) : null);
                            Texture2D normal = normalComposite != null ? normalComposite.Ready :
                                (names.Length > 1 && names[1].Length > 0
                                    ? Engine_TexLibrary.TryPeekLiveTexture(names[1], TexSemantic.Normal) : null);
                            // An ORM already composed from these exact textures and settings is
                            // reused, so no CPU source is needed.
                            if (Engine_TexLibrary.TryGetReadyComposedOrmByIdentity(
                                diffuse, normal, specMin, specMax,
                                Engine_TexSettings.OrmAoStrength, Engine_TexSettings.OrmMetallicStrength,
                                Engine_TexSettings.OrmHeight, out Engine_TexLibrary.PreparedOrm readyOrm))
                                preparedOrm = readyOrm;
                            else
                            {
                                // Precedence: the composite's own image before the live path.
                                Image diffuseCpu = null;
                                if (diffuseComposite != null)
                                {
                                    // The composite's own CPU image is preferred. When the
                                    // composite is already on the GPU, its CPU image is looked up
                                    // through the library instead.
                                    diffuseCpu = diffuseComposite.CpuImage;
                                    if (diffuseCpu == null && diffuseComposite.Ready != null)
                                    {
                                        diffuseCpu = Engine_TexLibrary.TryGetOrmSourceCpuImageByPath(
                                            string.Empty, TexSemantic.Specular,
                                            Engine_BnkMeshLoader.ReadBytes, out bool ownedDiffuse, diffuseComposite.Ready);
                                        // Only images the library handed over as owned are
                                        // released by this call.
                                        if (ownedDiffuse && diffuseCpu != null) transientSources.Add(diffuseCpu);
                                        // No CPU image: no plan.
                                        if (diffuseCpu == null) invalidOrm = true;
                                    }
                                }
                                else if (names.Length > 2 && names[2].Length > 0)
                                {
                                    diffuseCpu = Engine_TexLibrary.TryGetOrmSourceCpuImageByPath(
                                        names[2], TexSemantic.Specular,
                                        Engine_BnkMeshLoader.ReadBytes, out bool ownedDiffusePath, null);
                                    if (ownedDiffusePath && diffuseCpu != null) transientSources.Add(diffuseCpu);
                                }
                                Image normalCpu = null;
                                // The normal source is skipped once the plan is already deferred.
                                if (!invalidOrm)
                                {
                                    if (normalComposite != null)
                                    {
                                        normalCpu = normalComposite.CpuImage;
                                        if (normalCpu == null && normalComposite.Ready != null)
                                        {
                                            normalCpu = Engine_TexLibrary.TryGetOrmSourceCpuImageByPath(
                                                string.Empty, TexSemantic.Normal,
                                                Engine_BnkMeshLoader.ReadBytes, out bool ownedNormal, normalComposite.Ready);
                                            if (ownedNormal && normalCpu != null) transientSources.Add(normalCpu);
                                            if (normalCpu == null) invalidOrm = true;
                                        }
                                    }
                                    else if (names.Length > 1 && names[1].Length > 0)
                                    {
                                        normalCpu = Engine_TexLibrary.TryGetOrmSourceCpuImageByPath(
                                            names[1], TexSemantic.Normal,
                                            Engine_BnkMeshLoader.ReadBytes, out bool ownedNormalPath, null);
                                        if (ownedNormalPath && normalCpu != null) transientSources.Add(normalCpu);
                                    }
                                }
                                // Needs at least one CPU source. With neither, preparedOrm stays
                                // null and invalidOrm stays false, so no ORM is set at commit.
                                if (!invalidOrm && (diffuseCpu != null || normalCpu != null))
                                    preparedOrm = Engine_TexLibrary.PrepareComposedOrm(
                                        diffuseCpu, normalCpu, diffuse, normal, specMin, specMax,
                                        Engine_TexSettings.OrmAoStrength, Engine_TexSettings.OrmMetallicStrength,
                                        Engine_TexSettings.OrmHeight);
                            }
                        }
                    }
                    else invalidOrm = true;
                }
                surfacePlans.Add((surface, material, entries, preparedOrm, invalidOrm));
            }
            if (surfacePlans.Count == 0) return;
            // Budget for the upload: 4096 bytes per surface plus every prepared composite and ORM.
            // For example, one surface with a 1,048,576-byte composite estimates 1,052,672.
            // Composites already on the GPU count as 0.
            long estimatedBytes = 0;
            for (int i = 0; i < surfacePlans.Count; ++i)
            {
                var finalPlan = surfacePlans[i];
                estimatedBytes += 4096;
                for (int j = 0; j < finalPlan.PassTextures.Count; ++j)
                    estimatedBytes += finalPlan.PassTextures[j].Result.EstimatedBytes;
                if (finalPlan.PreparedOrm != null)
                    estimatedBytes += finalPlan.PreparedOrm.EstimatedBytes;
            }
            // Static, so it captures nothing; the mesh and plans arrive as arguments. It runs
            // inside the RunGpuUpload callback.
            static void CommitSurfacePatch(Mesh finalMesh,
                List<(int Surface, ShaderMaterial Source,
                      List<(int Texture, Engine_HeroTextureMorph.PreparedComposite Result)> PassTextures,
                      Engine_TexLibrary.PreparedOrm PreparedOrm, bool InvalidOrm)> plans)
            {
                for (int i = 0; i < plans.Count; ++i)
                {
                    var plan = plans[i];
                    ShaderMaterial variant;
                    // Classic materials get an instance copy and others a shallow copy, so the
                    // shared source material is never changed.
                    lock (DuplicateGate)
                    {
                        variant = plan.Source.HasMeta(Engine_ClassicMaterial.ClassicMeta)
                            ? Engine_ClassicMaterial.InstanceCopy(plan.Source)
                            : Engine_MaterialCopy.Shallow(plan.Source);
                    }
                    Texture2D specularReady = null, normalReady = null;
                    for (int p = 0; p < plan.PassTextures.Count; ++p)
                    {
                        var entry = plan.PassTextures[p];
                        int slot = entry.Texture;
                        // Uploads the prepared image, or returns a texture another caller already
                        // published under the same key.
                        Texture2D ready = entry.Result.CommitOnMainThread();
                        if (ready == null) continue;
                        Engine_ClassicMaterial.SetOnPasses(variant,
                            Engine_ClassicMaterial.TextureParameter(variant, slot), ready);
                        // The committed slot 2 and slot 1 textures, kept for the deferred ORM
                        // below.
                        if (slot == 2) specularReady = ready;
                        else if (slot == 1) normalReady = ready;
                    }
                    // Commit the ORM prepared off-thread; a surface whose ORM could
                    // not be prepared composes it here from the committed textures.
                    ImageTexture composedOrm = null;
                    bool hasHeight = false;
                    if (plan.PreparedOrm != null)
                    {
                        composedOrm = plan.PreparedOrm.CommitOnMainThread();
                        hasHeight = plan.PreparedOrm.HasHeight;
                    }
                    else if (plan.InvalidOrm && variant.GetShaderParameter("has_orm").AsBool())
                    {
                        float specMin = variant.GetShaderParameter("spec_power_min").AsSingle();
                        float specMax = variant.GetShaderParameter("spec_power_max").AsSingle();
                        var specEffective = specularReady ?? variant.GetShaderParameter("specular_tex").As<Texture2D>();
                        var normalEffective = normalReady ?? variant.GetShaderParameter("normal_tex").As<Texture2D>();
                        composedOrm = Engine_TexLibrary.ComposedOrm(specEffective, normalEffective,
                            specMin, specMax, Engine_TexSettings.OrmAoStrength, Engine_TexSettings.OrmMetallicStrength,
                            Engine_TexSettings.OrmHeight, out hasHeight);
                    }
                    // has_height is written only alongside a new ORM texture, so the two
                    // parameters always change together.
                    if (composedOrm != null)
                    {
                        variant.SetShaderParameter("orm_tex", composedOrm);
                        variant.SetShaderParameter("has_height", hasHeight);
                    }
                    finalMesh.SurfaceSetMaterial(plan.Surface, variant);
                }
            }
            // The estimated byte count goes to RunGpuUpload along with the commit of every planned
            // surface.
            Engine_ServerSyncs.RunGpuUpload(estimatedBytes, () => CommitSurfacePatch(mesh, surfacePlans));
        }
        finally
        {
            // Disposes every prepared composite and ORM even on an early return or an exception. A
            // committed composite has already given up its CPU image, so disposing it frees
            // nothing more.
            for (int i = 0; i < surfacePlans.Count; ++i)
            {
                var plan = surfacePlans[i];
                for (int j = 0; j < plan.PassTextures.Count; ++j)
                    plan.PassTextures[j].Result.Dispose();
                plan.PreparedOrm?.Dispose();
            }
            for (int i = 0; i < transientSources.Count; ++i)
                transientSources[i].Dispose();
        }
    }

    /// <summary>
    /// The skin-tone swap for the unclothed hero face, torso and legs: layers
    /// the pale or tanned variant over the base, weighted by the distance of
    /// <paramref name="tan"/> from 0.5.
    /// </summary>
    public static GuestTextureLayer[] SkinLayers(string texture, GuestTextureLayer[] layers, float tan)
    {
        // NaN, an infinity or exactly 0.5 leave the layers unchanged.
        if (!float.IsFinite(tan) || tan == 0.5f) return layers;
        // Paths are compared lower-case with forward slashes, so any mix of separators and case
        // matches.
        string name = texture.Replace('\\', '/').ToLowerInvariant();
        string gender, token, tail;
        // Only textures in the two unclothed-hero shared folders take a skin-tone swap.
        if (name.StartsWith("art/characters/heros/unclothed male/pictures/_sharedtextures/", System.StringComparison.Ordinal))
            (gender, token, tail) = ("male", "mhero_", "_01.tex");
        else if (name.StartsWith("art/characters/heros/unclothed female/pictures/_sharedtextures/", System.StringComparison.Ordinal))
            (gender, token, tail) = ("female", "fhero_", "_02.tex");
        else return layers;
        // For example, a leaf of "mhero_face_01.tex" in the male folder gives the part "face"; any
        // other leaf returns the layers unchanged.
        string leaf = name[(name.LastIndexOf('/') + 1)..];
        string part = leaf == token + "face" + tail ? "face"
            : leaf == token + "torso" + tail ? "torso"
            : leaf == token + "legs" + tail ? "legs" : string.Empty;
        if (part.Length == 0) return layers;
        // The swap target follows the same pattern; tan 0.2 on the male face names
        // ".../mhero_face_pale_01.tex", and tan 0.8 the "_tanned_01" file.
        uint swap = Engine_TexPathIndex.PathHash("art/characters/heros/unclothed " + gender
            + "/pictures/_sharedtextures/" + token + part
            + (tan < 0.5f ? "_pale_01.tex" : "_tanned_01.tex"));
        if (Engine_TexPathIndex.Resolve(swap) is null) return layers; // element not in this build
        int count = layers?.Length ?? 0;
        // The result is the base, then the swap, then the remaining layers. Three input layers
        // give four, ordered [layers[0], swap, layers[1], layers[2]]. With no input layers, the
        // base becomes the texture itself at weight 1.
        var flat = new GuestTextureLayer[System.Math.Max(1, count) + 1];
        flat[0] = count > 0 ? layers[0] : new GuestTextureLayer(Engine_TexPathIndex.PathHash(texture), 0, 1f, false, 0u, 0f, 0u, 0u);
        // Weight grows with distance from 0.5: tan 0.2 gives 0.6, tan 1 gives 1, and values
        // outside 0 to 1 are clamped first.
        flat[1] = new GuestTextureLayer(
            swap, 1, System.Math.Abs(System.Math.Clamp(tan, 0f, 1f) - 0.5f) * 2f,
            false, 0u, 0f, 0u, 0u);
        if (count > 1) System.Array.Copy(layers, 1, flat, 2, count - 1);
        return flat;
    }

    /// <summary>
    /// The composite as prepared output: a cached or stored texture, or a CPU
    /// image the caller uploads on the main thread.
    /// </summary>
    private static PreparedComposite CompositePrepared(uint original,
        GuestTextureLayer[] layers, GuestTextureLayer[] overlays, OverlayMap map)
    {
        // Same key and cache logic as Composite, without flight joining. It returns a prepared
        // result whose GPU upload the caller does later.
        layers ??= System.Array.Empty<GuestTextureLayer>();
        overlays ??= System.Array.Empty<GuestTextureLayer>();
        // A composite is needed when there are two or more layers, or one layer that is tinted or
        // names a texture other than the original. One untinted layer equal to the original is the
        // original.
        bool flattens = layers.Length > 1 || (layers.Length == 1 &&
            (layers[0].Texture != original || layers[0].HasTint));
        bool overlaysChangeIt = false;
        foreach (var overlay in overlays)
            if (overlay.Weight > 1e-4f && OverlaySource(overlay, map) != 0) overlaysChangeIt = true;
        if (!flattens && !overlaysChangeIt) return null;
        // The prefix letter keeps diffuse, specular and normal composites of the same layers
        // apart. Next come the original hash as eight hex digits (0x1a2b gives "00001a2b"), each
        // layer, '+' and each overlay.
        var key = new StringBuilder(map == OverlayMap.Specular ? "S" : map == OverlayMap.Normal ? "N" : "L");
        key.Append(original.ToString("x8"));
        foreach (var layer in layers) AppendKey(key, layer);
        key.Append('+');
        foreach (var layer in overlays) AppendKey(key, layer);
        string cacheKey = key.ToString();
        long textureEpoch;
        // The epoch is read in the same lock as the cache check, so the build is stamped with the
        // state it looked at.
        lock (MorphLock)
        {
            textureEpoch = _textureEpoch;
            if (Composited.TryGetValue(cacheKey, out ImageTexture cached))
                return new PreparedComposite(cached);
            ImageTexture revived = Revive(cacheKey);
            if (revived != null) return new PreparedComposite(revived);
        }
        // The disk store is consulted outside the lock; storedName is kept so a fresh build can be
        // saved under it.
        ImageTexture stored = TryStoredComposite(cacheKey, original, layers, overlays, out string storedName);
        if (stored != null)
        {
            System.Threading.Interlocked.Increment(ref _compositesFromDisk);
            // Counted as a disk hit even if an epoch bump keeps Publish from caching the texture.
            return new PreparedComposite(Publish(cacheKey, textureEpoch, stored));
        }
        // Returns a CPU image; the GPU upload happens when the caller commits it.
        return BuildCompositePrepared(original, layers, overlays, map, cacheKey, textureEpoch, storedName);
    }

    /// <summary>The composited texture, or null when nothing in effect reads
    /// from <paramref name="original"/>; the caller draws the unmodified path.</summary>
    public static Texture2D Composite(uint original, GuestTextureLayer[] layers,
                                      GuestTextureLayer[] overlays, OverlayMap map)
    {
        // The blocking variant: it joins or registers an in-flight build and returns an uploaded
        // texture.
        layers ??= [];
        overlays ??= [];
        bool flattens = layers.Length > 1 || (layers.Length == 1 &&
            (layers[0].Texture != original || layers[0].HasTint));
        bool overlaysChangeIt = false;
        foreach (var overlay in overlays)
            if (overlay.Weight > 1e-4f && OverlaySource(overlay, map) != 0) overlaysChangeIt = true;
        if (!flattens && !overlaysChangeIt) return null;
        var key = new StringBuilder(map == OverlayMap.Specular ? "S" : map == OverlayMap.Normal ? "N" : "L");
        key.Append(original.ToString("x8"));
        foreach (var layer in layers) AppendKey(key, layer);
        key.Append('+');
        foreach (var layer in overlays) AppendKey(key, layer);
        string cacheKey = key.ToString();
        long textureEpoch;
        Flight mine, running;
        lock (MorphLock)
        {
            textureEpoch = _textureEpoch;
            if (Composited.TryGetValue(cacheKey, out ImageTexture cached)) return cached;
            ImageTexture revived = Revive(cacheKey);
            if (revived != null) return revived;
            // Registers a flight only when no live one exists for this key in this epoch.
            mine = Board(CompositeFlights, cacheKey, textureEpoch, out running);
        }
        // A joined builder that produced nothing yields null here, so the caller draws the
        // unmodified texture.
        if (running != null && Await(running, ref _compositesJoined, out object shared))
            return shared as Texture2D;
        // No flight of its own: either the join was refused on the main thread, or the builder
        // failed. The build then runs without a board entry.
        if (mine == null)
            return Finish(BuildCompositeWithDisk(original, layers, overlays, map,
                cacheKey, textureEpoch));
        try
        {
            Texture2D texture = Finish(BuildCompositeWithDisk(original, layers, overlays, map,
                cacheKey, textureEpoch));
            // Result and Answered are set before Land signals, so joiners see the finished
            // texture.
            mine.Result = texture;
            mine.Answered = true;
            return texture;
        }
        finally { Land(CompositeFlights, cacheKey, mine); }
    }

    /// <summary>
    /// Reloads a composite an earlier run already finished, a disk hit instead
    /// of a rebuild; otherwise builds it.
    /// </summary>
    private static PreparedComposite BuildCompositeWithDisk(uint original,
        GuestTextureLayer[] layers, GuestTextureLayer[] overlays, OverlayMap map,
        string cacheKey, long epoch)
    {
        // The stored name may be null. Then nothing is loaded now, and KeepAs later gives no name
        // to save under.
        ImageTexture stored = TryStoredComposite(cacheKey, original, layers, overlays, out string storedName);
        if (stored != null)
        {
            System.Threading.Interlocked.Increment(ref _compositesFromDisk);
            return new PreparedComposite(Publish(cacheKey, epoch, stored));
        }
        return BuildCompositePrepared(original, layers, overlays, map, cacheKey, epoch, storedName);
    }

    private static PreparedComposite BuildCompositePrepared(
        uint original, GuestTextureLayer[] layers, GuestTextureLayer[] overlays, OverlayMap map,
        string cacheKey, long epoch, string stored)
    {
        // The base is layer 0's texture, or the original when there are no layers. Without a
        // decodable base there is no composite.
        string basePath = Engine_TexPathIndex.Resolve(layers.Length > 0 ? layers[0].Texture : original);
        DecodedTexture baseTexture = basePath is null ? null : Decode(basePath, epoch);
        if (baseTexture is not { Ok: true }) return null;
        var decoded = new DecodedTexture[layers.Length];
        // Each side is at least 64 and grows to the largest layer that decoded: a 32x32 base with
        // a 128x64 layer gives 128x64.
        int width = System.Math.Max(MinimumCompositeSize, baseTexture.Width);
        int height = System.Math.Max(MinimumCompositeSize, baseTexture.Height);
        for (int i = 1; i < layers.Length; ++i)
        {
            string path = Engine_TexPathIndex.Resolve(layers[i].Texture);
            // Layers that fail to decode stay null or not Ok; BlendAndPrepare skips them and
            // withholds the disk copy.
            decoded[i] = path is null ? null : Decode(path, epoch);
            if (decoded[i] is { Ok: true })
            {
                width = System.Math.Max(width, decoded[i].Width);
                height = System.Math.Max(height, decoded[i].Height);
            }
        }
        // Fit returns a fresh array when it resizes and the cached array itself when the size
        // already matches.
        byte[] output = Fit(baseTexture, width, height).Rgba, pooled = null;
        if (ReferenceEquals(output, baseTexture.Rgba))
        {
            // Fit hands back the cached decode itself when no resize is needed;
            // mutating it would rewrite the cache. Work on a copy.
            pooled = ArrayPool<byte>.Shared.Rent(width * height * 4);
            System.Buffer.BlockCopy(output, 0, pooled, 0, width * height * 4);
            output = pooled;
        }
        // The rented copy is returned to the pool only after blending and image creation are done
        // with it.
        try { return BlendAndPrepare(output, width, height, original, layers, decoded,
            overlays, map, cacheKey, epoch, stored); }
        finally { if (pooled != null) ArrayPool<byte>.Shared.Return(pooled); }
    }

    private static PreparedComposite BlendAndPrepare(
        byte[] output, int width, int height,
        uint original, GuestTextureLayer[] layers, DecodedTexture[] decoded,
        GuestTextureLayer[] overlays, OverlayMap map, string cacheKey, long epoch, string stored)
    {
        // Normal maps get normal-aware mipmaps and compression.
        bool normalAttribute = map == OverlayMap.Normal;
        bool allSourcesResolved = true;
        // Layer 0 tints the base itself.
        if (layers.Length > 0 && layers[0].HasTint)
            new Colourise(layers[0].Tint, layers[0].Brightness)
                .ApplyAll(output, output, width * height);
        // Each further layer supplies both colour and coverage: its own alpha decides how much it
        // covers.
        for (int i = 1; i < layers.Length; ++i)
        {
            var layer = layers[i];
            var contribution = decoded[i];
            if (contribution is { Ok: true })
            {
                contribution = Fit(contribution, width, height);
                Blend(output, width, height, contribution, contribution,
                    layer.Mode, layer.Weight,
                    layer.HasTint ? new Colourise(layer.Tint, layer.Brightness) : null);
            }
            else allSourcesResolved = false;
        }
        foreach (var overlay in overlays)
        {
            // Overlays at near-zero weight, or with no source for this map, are skipped without
            // affecting persistence.
            if (overlay.Weight <= 1e-4f) continue;
            uint textureHash = OverlaySource(overlay, map);
            if (textureHash == 0) continue;
            string texturePath = Engine_TexPathIndex.Resolve(overlay.Texture);
            DecodedTexture coverage = texturePath is null ? null : Decode(texturePath, epoch);
            if (coverage is not { Ok: true }) { allSourcesResolved = false; continue; }
            DecodedTexture source = coverage;
            if (map != OverlayMap.Diffuse)
            {
                // Specular and normal overlays blend their own map, with the
                // colour overlay's alpha as coverage.
                string mapPath = Engine_TexPathIndex.Resolve(textureHash);
                source = mapPath is null ? null : Decode(mapPath, epoch);
            }
            if (source is { Ok: true })
                Blend(output, width, height, Fit(source, width, height),
                    Fit(coverage, width, height), 1, overlay.Weight, null);
            else allSourcesResolved = false;
        }

        // Only a composite that carries every layer gets a file: one built
        // over a failed resolve would be served to every later run.
        string persisted = allSourcesResolved ? KeepAs(stored, cacheKey, original, layers, overlays) : null;
        // Counted at build time, before any GPU upload happens.
        System.Threading.Interlocked.Increment(ref _compositesBuilt);
        // Only the first width*height*4 bytes are read, so a longer pooled array is fine.
        var image = Image.CreateFromData(width, height, false, Image.Format.Rgba8, new System.ReadOnlySpan<byte>(output, 0, width * height * 4));
        image.GenerateMipmaps(normalAttribute);
        Engine_TexImage.CompressBlocks(image, normalAttribute);
        // Carries the key, epoch and storage name so CommitOnMainThread can upload, store and
        // publish the image later.
        return new PreparedComposite(cacheKey, epoch, image, persisted);
    }

    /// <summary>
    /// Blends and uploads in one call. A texture published meanwhile is used as is; otherwise the
    /// image is uploaded through RunGpuUpload. The using block disposes the prepared composite
    /// afterwards.
    /// </summary>
    private static ImageTexture BlendAndUpload(byte[] output, int width, int height,
        uint original, GuestTextureLayer[] layers, DecodedTexture[] decoded,
        GuestTextureLayer[] overlays, OverlayMap map, string cacheKey, long epoch, string stored)
    {
        using var prep = BlendAndPrepare(output, width, height, original, layers, decoded,
            overlays, map, cacheKey, epoch, stored);
        if (prep.Ready is ImageTexture ready) return ready;
        return (ImageTexture)Engine_ServerSyncs.RunGpuUpload(prep.EstimatedBytes,
            () => prep.CommitOnMainThread());
    }

    private static ImageTexture Publish(string cacheKey, long epoch, ImageTexture texture)
    {
        // Applied to every texture passing through, including those from a stale epoch that are
        // not cached.
        Engine_TexLibrary.MarkUnchanging(texture);
        lock (MorphLock)
            // A build from before an epoch bump is handed out but never cached.
            if (epoch == _textureEpoch)
            {
                // Room is made only when the texture is actually going into the cache.
                MakeRoomForComposite();
                Composited[cacheKey] = texture;
            }
        return texture;
    }

    /// <summary>
    /// Returns null for a failed decode, empty sides, or RGBA shorter than width*height*4.
    /// Otherwise the image is built from the decoded Rgba.
    /// </summary>
    private static Image DecodeToImage(string path, long epoch)
    {
        var texture = Decode(path, epoch);
        if (!texture.Ok || texture.Width <= 0 || texture.Height <= 0 ||
            texture.Rgba.Length < texture.Width * texture.Height * 4)
            return null;
        return Image.CreateFromData(texture.Width, texture.Height, false, Image.Format.Rgba8, texture.Rgba);
    }

    /// <summary>
    /// Every parameter that changes the output is written out. Floats go in as raw bits in eight
    /// hex digits, so weights 0.5 and 0.50000006 give different keys. Tint is "-" when untinted, so
    /// an unused tint value never splits the key.
    /// </summary>
    private static void AppendKey(StringBuilder key, GuestTextureLayer layer) =>
        key.Append(layer.Texture.ToString("x8")).Append(layer.Mode)
            .Append(System.BitConverter.SingleToUInt32Bits(layer.Weight).ToString("x8"))
            .Append(layer.HasTint ? layer.Tint.ToString("x8") : "-")
            .Append(System.BitConverter.SingleToUInt32Bits(layer.Brightness).ToString("x8"))
            .Append(layer.Bump.ToString("x8")).Append(layer.Spec.ToString("x8"));

    /// <summary>Which overlay entry answers this output map: colour, specular or bump.</summary>
    private static uint OverlaySource(GuestTextureLayer overlay, OverlayMap map) => map switch
    {
        OverlayMap.Normal => overlay.Bump,
        OverlayMap.Specular => overlay.Spec,
        _ => overlay.Texture,
    };

    /// <summary>Bilinear resample to the given size; the texture itself when
    /// it already has that size.</summary>
    private static DecodedTexture Fit(DecodedTexture texture, int width, int height)
    {
        // Returns the same instance when no resize is needed, so callers must copy before writing
        // to the result.
        if (texture.Width == width && texture.Height == height) return texture;
        var output = new byte[width * height * 4];
        int sourceWidth = texture.Width, sourceHeight = texture.Height;
        var source = texture.Rgba;
        // Source columns are fixed per destination column; compute them once.
        var columns = new (int A, int B, float T)[width];
        for (int x = 0; x < width; ++x)
        {
            // Maps pixel centres. For source width 2 and target width 4, x = 0..3 give -0.25
            // (clamped to 0), 0.25, 0.75 and 1.25 (clamped to 1).
            float sourceX = System.Math.Clamp(((x + 0.5f) * sourceWidth) / width - 0.5f,
                0f, sourceWidth - 1f);
            int a = (int)sourceX;
            // The right neighbour is clamped to the last column; the fraction is the distance past
            // the left column.
            columns[x] = (a, System.Math.Min(a + 1, sourceWidth - 1), sourceX - a);
        }
        for (int y = 0; y < height; ++y)
        {
            float sourceY = System.Math.Clamp(((y + 0.5f) * sourceHeight) / height - 0.5f,
                0f, sourceHeight - 1f);
            int top = (int)sourceY, bottom = System.Math.Min(top + 1, sourceHeight - 1);
            float vertical = sourceY - top;
            for (int x = 0; x < width; ++x)
            {
                var (left, right, horizontal) = columns[x];
                int topLeft = (top * sourceWidth + left) * 4;
                int topRight = (top * sourceWidth + right) * 4;
                int bottomLeft = (bottom * sourceWidth + left) * 4;
                int bottomRight = (bottom * sourceWidth + right) * 4;
                int target = (y * width + x) * 4;
                for (int ch = 0; ch < 4; ++ch)
                {
                    float topLine = source[topLeft + ch] +
                        (source[topRight + ch] - source[topLeft + ch]) * horizontal;
                    float bottomLine = source[bottomLeft + ch] +
                        (source[bottomRight + ch] - source[bottomLeft + ch]) * horizontal;
                    // Adding 0.5 rounds to nearest, and the clamp keeps results within a byte.
                    output[target + ch] = (byte)System.Math.Clamp(
                        topLine + (bottomLine - topLine) * vertical + 0.5f, 0f, 255f);
                }
            }
        }
        // The resized copy is not cached; each call resamples again.
        return new DecodedTexture { Width = width, Height = height, HasAlpha = texture.HasAlpha, Ok = true, Rgba = output };
    }

    /// <summary>The composite's step for one layer, with the optional
    /// <c>colourise</c> shaping applied to the colour first.</summary>
    private static void Blend(byte[] output, int width, int height,
        DecodedTexture colour, DecodedTexture coverage, int mode, float weight,
        Colourise tint)
    {
        int pixels = width * height;
        // Without a tint the colour decode is passed straight to the kernel.
        if (tint is null)
        {
            Engine_HeroTextureKernels.Blend(output, colour.Rgba, coverage.Rgba, pixels, mode, weight);
            return;
        }
        // A tint shapes the colour into a rented buffer, leaving the decode untouched. Coverage
        // still comes from the unshaped texture.
        var shaped = ArrayPool<byte>.Shared.Rent(pixels * 4);
        try
        {
            tint.ApplyAll(colour.Rgba, shaped, pixels);
            Engine_HeroTextureKernels.Blend(output, shaped, coverage.Rgba, pixels, mode, weight);
        }
        finally { ArrayPool<byte>.Shared.Return(shaped); }
    }

    /// <summary>The composite <c>colourise</c>'s shaping applied per pixel:
    /// the colour reduced to unit brightness, and the brightness adjustment
    /// as a piecewise-linear curve.</summary>
    private sealed class Colourise
    {
        /// <summary>
        /// Five points of the brightness curve per row. Brightness -1, -0.5, 0, 0.5 and 1 land
        /// exactly on rows 0 to 4.
        /// </summary>
        private static readonly byte[,] BrightnessRows = {
            { 0, 16, 64, 144, 255 },   // strongly darker
            { 0, 40, 96, 168, 255 },   // darker
            { 0, 64, 128, 192, 255 },  // neutral
            { 0, 96, 154, 206, 255 },  // lighter
            { 0, 128, 180, 220, 255 }, // strongly lighter
        };

        private readonly float[] _colour = new float[3], _toIntensity = new float[3], _curve = new float[5];
        private readonly float _colourAlpha, _pivot;

        public Colourise(uint tint, float brightness)
        {
            // Unpacks the tint from the high byte down. _colour takes the bytes in reverse order
            // and the lowest byte is alpha. Top bytes 0x80, 0x40, 0x20 give channel max 128 and a
            // colour of (0.25, 0.5, 1).
            int a = (int)(tint >> 24 & 0xff), b = (int)(tint >> 16 & 0xff),
                c = (int)(tint >> 8 & 0xff), d = (int)(tint & 0xff);
            int channelMax = System.Math.Max(c, System.Math.Max(b, a));
            // An all-black tint is treated as (1, 1, 1) with max 1, avoiding division by zero.
            if (channelMax == 0) { a = b = c = channelMax = 1; }
            _colour[0] = c / (float)channelMax; _colour[1] = b / (float)channelMax; _colour[2] = a / (float)channelMax;
            _colourAlpha = d / 255f;
            // The three weights are raised to the 0.4545 power, then normalised so they sum to 1.
            float red = System.MathF.Pow(0.212671f, 0.4545f), green = System.MathF.Pow(0.71516f, 0.4545f),
                  blue = System.MathF.Pow(0.072169f, 0.4545f), total = red + green + blue;
            red /= total; green /= total; blue /= total;
            float maximum = channelMax / 255f;
            // Scaled by the tint's strongest channel over 255, so darker tints give smaller
            // intensities.
            _toIntensity[0] = red * maximum; _toIntensity[1] = green * maximum; _toIntensity[2] = blue * maximum;
            // The weighted intensity of the unit-brightness colour.
            _pivot = _colour[0] * red + _colour[1] * green + _colour[2] * blue;
            // -1..1 spans the five rows: 0 is row 2, interpolating between rows.
            float position = (System.Math.Clamp(brightness, -1f, 1f) + 1f) * 2f;
            int low = System.Math.Min(4, (int)position), high = System.Math.Min(4, low + 1);
            float into = position - low;
            for (int i = 0; i < 5; ++i)
                _curve[i] = (BrightnessRows[low, i] * (1f - into) + BrightnessRows[high, i] * into) / 255f;
        }

        public void ApplyAll(byte[] from, byte[] to, int pixels) =>
            Engine_HeroTextureKernels.Colourise(from, to, pixels, _colour, _colourAlpha, _toIntensity, _pivot, _curve);
    }

    /// <summary>
    /// Morph type 19 is skipped and type 1 always has weight 1; other types take their weight from
    /// the callback. Entries with weight at or below 1e-4 are dropped. The rest are grouped by
    /// original texture hash.
    /// </summary>
    public static Dictionary<uint, List<TextureMorphEntry>> Active(System.Func<uint, float> weightOfType)
    {
        var active = new Dictionary<uint, List<TextureMorphEntry>>();
        foreach (var pair in Pairs())
        {
            if (pair.MorphType == 19u) continue;
            float weight = pair.MorphType == 1 ? 1f : weightOfType(pair.MorphType);
            if (weight <= 1e-4f) continue;
            if (!active.TryGetValue(pair.OriginalTextureHash, out var entries))
            {
                entries = new List<TextureMorphEntry>();
                active[pair.OriginalTextureHash] = entries;
            }
            entries.Add(new TextureMorphEntry { MorphHash = pair.MorphTextureHash, Layer = pair.Layer, Weight = weight, Blend = pair.Blend });
        }
        // Sorted by layer, then by morph hash, giving a fixed order that Resolve's last-swap-wins
        // rule depends on.
        foreach (var entries in active.Values)
            entries.Sort((a, b) => a.Layer == b.Layer ? a.MorphHash.CompareTo(b.MorphHash) : a.Layer.CompareTo(b.Layer));
        return active;
    }

    /// <summary>
    /// The morphed texture for a material's texture name, or null when the
    /// name has no active morph and the unmodified texture applies.
    /// </summary>
    public static Texture2D Resolve(string textureName,
        Dictionary<uint, List<TextureMorphEntry>> active)
    {
        // An empty name or no active morphs means the original texture stands.
        if (textureName.Length == 0 || active.Count == 0) return null;
        uint hash = Engine_TexPathIndex.PathHash(textureName);
        if (!active.TryGetValue(hash, out var entries)) return null;
        string basePath = textureName;
        var blended = new List<(string Path, TextureMorphEntry Entry)>();
        foreach (var entry in entries)
        {
            string path = Engine_TexPathIndex.Resolve(entry.MorphHash);
            // Morph textures whose path cannot be resolved are skipped.
            if (path is null) continue;
            // In sorted order the last Swap entry becomes the base. Blend entries keep their
            // relative order.
            if (entry.Blend == TextureMorphBlend.Swap) basePath = path;
            else blended.Add((path, entry));
        }
        // Nothing blended and no replacement: the original stands.
        if (blended.Count == 0 && basePath.Equals(textureName, System.StringComparison.OrdinalIgnoreCase))
            return null;

        // The key is the base hash, then each blended path's hash with 'a' or 'o' and its weight
        // bits. It starts with a hex digit, so it never equals a composite key, which starts with
        // S, N or L.
        var key = new StringBuilder();
        key.Append(Engine_TexPathIndex.PathHash(basePath).ToString("x8"));
        foreach (var (path, entry) in blended)
            key.Append('_').Append(Engine_TexPathIndex.PathHash(path)
                .ToString("x8"))
                .Append(entry.Blend == TextureMorphBlend.Additive ? 'a' : 'o')
                .Append(System.BitConverter.SingleToUInt32Bits(entry.Weight).ToString("x8"));
        string cacheKey = key.ToString();
        long textureEpoch;
        // Only the strong cache is checked here; this path neither revives weak entries nor joins
        // flights.
        lock (MorphLock)
        {
            textureEpoch = _textureEpoch;
            if (Composited.TryGetValue(cacheKey, out ImageTexture cached)) return cached;
        }

        var baseTexture = Decode(basePath, textureEpoch);
        // An undecodable base yields null and the original texture.
        if (!baseTexture.Ok) return null;
        var layers = new List<(DecodedTexture Texture, TextureMorphEntry Entry)>(blended.Count);
        int width = System.Math.Max(MinimumCompositeSize, baseTexture.Width);
        int height = System.Math.Max(MinimumCompositeSize, baseTexture.Height);
        foreach (var (path, entry) in blended)
        {
            var layer = Decode(path, textureEpoch);
            // Layers that fail to decode are left out of the blend.
            if (!layer.Ok) continue;
            layers.Add((layer, entry));
            width = System.Math.Max(width, layer.Width);
            height = System.Math.Max(height, layer.Height);
        }

        var output = Fit(baseTexture, width, height).Rgba;
        if (ReferenceEquals(output, baseTexture.Rgba)) output = (byte[])output.Clone(); // never the cached decode
        foreach (var (layer, entry) in layers)
        {
            var fit = Fit(layer, width, height);
            bool additive = entry.Blend == TextureMorphBlend.Additive;
            for (int y = 0; y < height; ++y)
            {
                int sourceY = fit.Height == height ? y : System.Math.Min(fit.Height - 1, y * fit.Height / height);
                for (int x = 0; x < width; ++x)
                {
                    int sourceX = fit.Width == width ? x : System.Math.Min(fit.Width - 1, x * fit.Width / width);
                    int source = (sourceY * fit.Width + sourceX) * 4;
                    // Coverage is the layer's alpha times the entry weight. With alpha 128 and
                    // weight 0.5 it is about 0.25. Over an output value of 200 with a layer value
                    // of 100, mixing gives 175 and additive gives 225. Alpha is never changed.
                    float coverage = (fit.Rgba[source + 3] / 255f) * entry.Weight;
                    if (coverage <= 0f) continue;
                    int target = (y * width + x) * 4;
                    for (int channel = 0; channel < 3; ++channel)
                    {
                        // Additive records add the covered colour; others mix by coverage.
                        float mixed = additive ? output[target + channel] + fit.Rgba[source + channel] * coverage
                            : output[target + channel] * (1f - coverage) + fit.Rgba[source + channel] * coverage;
                        output[target + channel] = (byte)System.Math.Clamp(mixed + 0.5f, 0f, 255f);
                    }
                }
            }
        }

        System.Threading.Interlocked.Increment(ref _compositesBuilt);
        // Bases whose file name starts with "norm" are treated as normal maps for mipmaps and
        // compression.
        string fileName = System.IO.Path.GetFileName(basePath);
        // Uploaded on this thread with no storage name, then published under the current epoch
        // rule.
        return Publish(cacheKey, textureEpoch,
            ToTexture(output, width, height,
                fileName.StartsWith("norm", System.StringComparison.OrdinalIgnoreCase)));
    }

    private static ImageTexture ToTexture(byte[] rgba, int width, int height, bool normalMap,
                                          string stored = null)
    {
        // The image reads only the first width*height*4 bytes of the array.
        var image = Image.CreateFromData(width, height, false, Image.Format.Rgba8, new System.ReadOnlySpan<byte>(rgba, 0, width * height * 4));
        image.GenerateMipmaps(normalMap);
        Engine_TexImage.CompressBlocks(image, normalMap);
        // With a storage name the disk store uploads and saves; otherwise a plain upload with
        // mipmaps.
        var texture = StoredUpload(image, stored) ?? Engine_TextureUpload.CreateTexture(image, true);
        // The texture owns the CPU image it was uploaded from.
        Engine_TexLibrary.RegisterCpuImage(texture, image);
        return texture;
    }

    /// <summary>
    /// The decoded RGBA of a source texture: from the cache, joined from a
    /// decode another thread is running, or read here.
    /// </summary>
    private static DecodedTexture Decode(string path, long epoch)
    {
        // Separators are normalised for the key, and the dictionaries ignore case. The original
        // path is still the one read from storage.
        string key = path.Replace('\\', '/');
        Flight mine = null, running = null;
        lock (MorphLock)
        {
            // With a stale epoch the cache and board are bypassed, and DecodeSource will not cache
            // the result either.
            if (epoch == _textureEpoch)
            {
                if (DecodedCache.TryGetValue(key, out DecodedTexture cached))
                {
                    // Refreshes the use stamp so the least-recently-used trim spares this entry.
                    cached.LastUsed = ++_decodedClock;
                    return cached;
                }
                mine = Board(DecodeFlights, key, epoch, out running);
            }
        }
        // A joined decode is used only when the builder returned a DecodedTexture.
        if (running != null && Await(running, ref _decodesJoined, out object shared) &&
            shared is DecodedTexture joined)
            return joined;
        // A refused or failed join decodes here without a board entry.
        if (mine == null) return DecodeSource(path, key, epoch);
        try
        {
            DecodedTexture decoded = DecodeSource(path, key, epoch);
            mine.Result = decoded;
            mine.Answered = true;
            return decoded;
        }
        finally { Land(DecodeFlights, key, mine); }
    }

    private static DecodedTexture DecodeSource(string path, string key, long epoch)
    {
        // Counted on every read attempt, including failed ones.
        System.Threading.Interlocked.Increment(ref _sourcesDecoded);
        var value = new DecodedTexture();
        byte[] bytes = Engine_BnkMeshLoader.ReadBytes(path);
        // Missing bytes leave Ok false; that failed decode is still cached, so it is not reread
        // until the cache is dropped.
        if (bytes != null)
        {
            try
            {
                using Image image = Engine_TexImage.TryCreateImage(bytes, out bool hasAlpha, out _);
                if (image != null)
                {
                    value.HasAlpha = hasAlpha;
                    Fill(value, image);
                }
            }
            catch (System.Exception) { value.Ok = false; }
        }
        lock (MorphLock)
        {
            if (epoch == _textureEpoch)
            {
                value.LastUsed = ++_decodedClock;
                // Replacing an entry first subtracts the old entry's bytes, so the running total
                // is not counted twice.
                if (SourceBudgetBytes > 0 && DecodedCache.TryGetValue(key, out DecodedTexture previous))
                    _decodedBytes -= previous.Rgba.Length;
                DecodedCache[key] = value;
                if (SourceBudgetBytes > 0)
                {
                    _decodedBytes += value.Rgba.Length;
                    // The new decode is never the one evicted. With a 64 MiB budget, an 80 MiB
                    // decode evicts everything else and stays, so the total may exceed the budget.
                    TrimDecodedTo(SourceBudgetBytes, value);
                }
            }
        }
        return value;
    }

    /// <summary>Evicts the least recently used decodes, never
    /// <paramref name="keep"/>, until the cache fits <paramref name="budget"/>.
    /// Called under <see cref="MorphLock"/>.</summary>
    private static void TrimDecodedTo(long budget, DecodedTexture keep)
    {
        // Each pass scans the whole cache for the oldest stamp and evicts one entry, repeating
        // until the total fits.
        while (_decodedBytes > budget)
        {
            string victim = null;
            long oldest = long.MaxValue;
            foreach (var (key, texture) in DecodedCache)
            {
                // Empty, failed decodes free nothing and are never chosen.
                if (!ReferenceEquals(texture, keep) && texture.LastUsed < oldest && texture.Rgba.Length != 0)
                {
                    victim = key;
                    oldest = texture.LastUsed;
                }
            }
            // Stops when only the kept entry and empty ones remain, leaving the total over budget.
            if (victim == null) return;
            _decodedBytes -= DecodedCache[victim].Rgba.Length;
            DecodedCache.Remove(victim);
        }
    }

    internal static Texture2D Finish(PreparedComposite prepared)
    {
        // Disposes the prepared composite on every path. A ready texture is returned directly.
        // With no ready texture and an estimate of 0 there is no image, so the result is null.
        // Anything else is uploaded through RunGpuUpload.
        if (prepared == null) return null;
        using (prepared)
        {
            if (prepared.Ready != null || prepared.EstimatedBytes == 0) return prepared.Ready;
            return Engine_ServerSyncs.RunGpuUpload<Texture2D>(prepared.EstimatedBytes,
                () => prepared.CommitOnMainThread());
        }
    }

    private static ImageTexture TryStoredComposite(string cacheKey, uint original,
        GuestTextureLayer[] layers, GuestTextureLayer[] overlays, out string stored)
    {
        // A null name means the disk store does not handle this composite: nothing is loaded, and
        // no name is passed on for saving.
        stored = AndroidCompositeCache.Name(cacheKey, original, layers, overlays);
        return stored is { } name ? AndroidCompositeCache.TryLoad(name) : null;
    }
    /// <summary>
    /// Gives back the name only if recomputing it from the same inputs still yields the name found
    /// at lookup time; otherwise the result is not saved.
    /// </summary>
    private static string KeepAs(string stored, string cacheKey, uint original,
        GuestTextureLayer[] layers, GuestTextureLayer[] overlays) =>
        stored is { } name && AndroidCompositeCache.Name(cacheKey, original,
            layers, overlays) == name ? name : null;
    /// <summary>
    /// Null when there is no storage name, so the caller falls back to a plain upload.
    /// </summary>
    private static ImageTexture StoredUpload(Image image, string stored) =>
        stored is { } key ? AndroidCompositeCache.UploadAndStore(image, key) : null;

    // With no configured figure: 32 MiB in low-RAM mode, otherwise the default.
    private static int UnsetSourceMegabytes()
    { if (Peldelix.Game.AndroidMemoryRelease.LowRamMode) return 32;
        return DefaultSourceBudgetMb; }

    private static long ReadSourceBudget()
    {
        try
        {
            // Runs once, when the static field is initialised.
            int defaultMb = UnsetSourceMegabytes();
            string path;
            // The config value hero_texture_sources_mb in megabytes. A missing value or 0 means
            // the default (32 in low-RAM mode, otherwise 64). A negative value clamps to 0, which
            // leaves the cache unbounded. 128 gives 134,217,728 bytes.
            int mb = Engine_PeldelixConfig.Int(Engine_PeldelixConfig.Read(out path),
                "hero_texture_sources_mb", 0);
            return System.Math.Max(0, mb == 0 ? defaultMb : mb) * 1048576L;
        }
        catch (System.Exception) { return DefaultSourceBudgetMb * 1048576L; }
    }

    private static void Fill(DecodedTexture value, Image image)
    {
        // The composite needs plain RGBA on the CPU, without mipmaps.
        image.ClearMipmaps();
        if (image.IsCompressed()) image.Decompress();
        if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
        int width = image.GetWidth(), height = image.GetHeight();
        // An image with an empty side leaves Ok false.
        if (width <= 0 || height <= 0) return;
        var data = image.GetData();
        // Use the data as is when its size matches exactly; otherwise take its prefix.
        int want = width * height * 4;
        // Data shorter than width*height*4 leaves Ok false, so blending never reads past the
        // array.
        if (data.Length < want) return;
        value.Width = width;
        value.Height = height;
        // Extra trailing data is cut off, so Rgba is always exactly width*height*4 bytes.
        value.Rgba = data.Length == want ? data : data[..want];
        value.Ok = true;
    }

    /// <summary>
    /// Selects which map a composite is built for; overlays pick their colour, specular or bump
    /// source accordingly.
    /// </summary>
    public enum OverlayMap { Diffuse, Specular, Normal }

    /// <summary>One in-flight build or decode that other callers can join.</summary>
    private sealed class Flight
    {
        /// <summary>
        /// The epoch the flight started in; Board treats flights from other epochs as gone.
        /// </summary>
        public readonly long Epoch;
        public readonly System.Threading.ManualResetEventSlim Landed;
        /// <summary>
        /// Written by the builder before Landed is set, and read by joiners only after their wait
        /// returns.
        /// </summary>
        public object Result;
        public bool Answered;

        public Flight(long epoch)
        {
            Epoch = epoch;
            Landed = new System.Threading.ManualResetEventSlim(false);
        }
    }

    /// <summary>
    /// A composite either already on the GPU (<see cref="Ready"/>) or held as a
    /// CPU image that <see cref="CommitOnMainThread"/> uploads and publishes.
    /// </summary>
    internal sealed class PreparedComposite : System.IDisposable
    {
        /// <summary>
        /// Null for instances that wrap a ready texture; CommitOnMainThread then returns Ready
        /// unchanged.
        /// </summary>
        private readonly string _cacheKey;
        private readonly long _epoch;
        private readonly string _stored;
        private bool _disposed;

        public Texture2D Ready { get; private set; }
        public Image CpuImage { get; private set; }

        /// <summary>
        /// Zero when already on the GPU or holding no image; otherwise at least 4096 bytes.
        /// </summary>
        public long EstimatedBytes =>
            Ready != null || CpuImage == null || CpuImage.IsEmpty()
                ? 0 : System.Math.Max(4096L, CpuImage.GetDataSize());

        internal PreparedComposite(Texture2D ready)
        {
            Ready = ready;
        }

        internal PreparedComposite(string cacheKey, long epoch, Image cpuImage, string stored)
        {
            _cacheKey = cacheKey;
            _epoch = epoch;
            CpuImage = cpuImage;
            _stored = stored;
        }

        public Texture2D CommitOnMainThread()
        {
            // Already committed, empty, or without a key: there is nothing to upload.
            if (Ready != null || CpuImage == null || CpuImage.IsEmpty() || _cacheKey == null)
                return Ready;
            lock (MorphLock)
            {
                // If another builder published this key first in the same epoch, its texture is
                // used and this CPU image discarded. Two builders of one key thus end up with one
                // GPU texture.
                if (_epoch == _textureEpoch)
                {
                    if (Composited.TryGetValue(_cacheKey, out ImageTexture cached))
                    {
                        Ready = cached;
                        CpuImage.Dispose();
                        CpuImage = null;
                        return Ready;
                    }
                    ImageTexture revived = Revive(_cacheKey);
                    if (revived != null)
                    {
                        Ready = revived;
                        CpuImage.Dispose();
                        CpuImage = null;
                        return Ready;
                    }
                }
            }
            // Uploads through the disk store when a storage name is set, otherwise directly on the
            // main thread.
            ImageTexture texture = StoredUpload(CpuImage, _stored)
                ?? Engine_TextureUpload.CreateTextureOnMainThread(CpuImage, true);
            // The texture takes over the CPU image; clearing CpuImage afterwards keeps Dispose
            // from releasing it.
            Engine_TexLibrary.RegisterCpuImage(texture, CpuImage);
            // Publish caches only if the epoch is unchanged, but the texture is returned either
            // way.
            Ready = Publish(_cacheKey, _epoch, texture);
            CpuImage = null;
            return Ready;
        }

        public void Dispose()
        {
            // Safe to call more than once; only a CPU image not yet handed to a texture is
            // released.
            if (_disposed) return;
            _disposed = true;
            CpuImage?.Dispose();
            CpuImage = null;
        }
    }
}
