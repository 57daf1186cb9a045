using Godot;
using Peldelix.Gdb;

namespace Peldelix.Entities;

/// <summary>
///     Resolver-fed index of the game's authored entities (the World Explorer "Entities
///     tab"). Builds the game databases through the resolver, catalogs their entity
///     records, and gives each one a virtual path
///     (<c>entities/&lt;name&gt; [&lt;hash&gt;].entity</c>) the FileSystem and the viewer
///     resolver both speak. Works before any scene is loaded.
/// </summary>
public static class Engine_EntityIndex
{
    /// <summary>Virtual folder shown under the Peldelix root in the FileSystem tree.</summary>
    public const string Folder = "entities";

    /// <summary>File extension synthesized entity selections carry.</summary>
    public const string Extension = ".entity";

    /// <summary>Field hash of the link from one record of a component chain to the next.</summary>
    private const uint ComponentLinkHash = 1600329685u;

    /// <summary>Upper bound on the records one component chain is followed through.</summary>
    private const int MaxChainHops = 64;

    private static readonly object IndexLock = new();
    private static Func<string, byte[]>? _resolver;
    private static GdbMulti? _multi;
    private static List<EntityEntry>? _entries;
    private static Dictionary<string, EntityEntry>? _byFileName;

    /// <summary>
    ///     Set (or clear, with null) the resolver the index builds through -- the same
    ///     virtual-path resolver <see cref="Core.Engine_ArchiveFilesystem" /> /
    ///     <see cref="Core.Engine_ModAssets" /> provide. Drops any prior build.
    /// </summary>
    ///
    /// <param name="resolver">The resolver, or null.</param>
    public static void SetResolver(Func<string, byte[]>? resolver)
    {
        // Same lock as the build, so a resolver change waits for an in-flight build and never
        // interleaves with it.
        lock (IndexLock)
        {
            _resolver = resolver;
            _multi    = null;
            _entries  = null;
            _byFileName = null;
        }
    }

    /// <summary>Drops the parsed indices and entries so the next access rebuilds from the current resolver.</summary>
    public static void Invalidate()
    {
        lock (IndexLock)
        {
            _multi    = null;
            _entries  = null;
            _byFileName = null;
        }
    }

    /// <summary>Authored entities. Empty when no resolver is set or the game data is missing.</summary>
    public static IReadOnlyList<EntityEntry> Entries
    {
        get
        {
            Build();
            // _entries is read after the lock is released. If another thread invalidated in
            // between, the caller gets an empty list.
            return _entries ?? [];
        }
    }

    /// <summary>The merged cross-database set the entries were cataloged from (null when empty).</summary>
    public static GdbMulti? Database
    {
        get
        {
            Build();
            return _multi;
        }
    }

    /// <summary>
    ///     The canonical file name for an entry: "&lt;name&gt; [&lt;hash&gt;].entity" -- distinct
    ///     per record (the hash) and filesystem-safe (an unnamed entity is "entity [hash]").
    /// </summary>
    ///
    /// <param name="entry">The entity record.</param>
    public static string FileNameOf(EntityEntry entry)
    {
        System.Text.StringBuilder sb = new(entry.Name.Length + 12);
        foreach (char c in entry.Name)
            sb.Append(char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' ? c : '_');

        // Trim only drops whitespace, so an empty or all-space name falls back to "entity".
        string safe = sb.ToString().Trim();
        if (safe.Length == 0) safe = "entity";
        // Example: name "Old Chest" with hash 0xABCDEF gives "Old Chest [00ABCDEF].entity". The
        // zero-padded hex keeps equally named records apart.
        return $"{safe} [{entry.EntityHash:X8}]{Extension}";
    }

    /// <summary>The virtual path an entry is listed under in the FileSystem.</summary>
    ///
    /// <param name="entry">The entity record.</param>
    public static string VirtualPathOf(EntityEntry entry) => Folder + "/" + FileNameOf(entry);

    /// <summary>Resolves an <c>entities/...</c> virtual path back to its entry (by canonical file name).</summary>
    ///
    /// <param name="virtualPath">The virtual path.</param>
    /// <param name="entry">Receives the entry on success.</param>
    public static bool TryGet(string virtualPath, out EntityEntry? entry)
    {
        entry = null;
        Build();
        if (_byFileName is null) return false;

        // Only the last segment is matched, so any folder prefix and either slash style resolve to
        // the same entry.
        string normalised = virtualPath.Replace('\\', '/');
        int    slash      = normalised.LastIndexOf('/');
        string file       = slash < 0 ? normalised : normalised[(slash + 1)..];
        return _byFileName.TryGetValue(file, out entry);
    }

    /// <summary>Builds the catalog on first access after a resolver change.</summary>
    private static void Build()
    {
        lock (IndexLock)
        {
            BuildLocked();
        }
    }

    /// <summary>Catalogs the entities of the resolver's databases; the caller holds the lock.</summary>
    private static void BuildLocked()
    {
        // Already built, or no resolver to build from. With no resolver the fields stay null and
        // every accessor reports empty.
        if (_entries is not null || _resolver is null) return;

        GdbMulti          multi   = GdbMulti.Build(Engine_GameGdb.LoadSupplementalBlobs(_resolver, true));
        List<EntityEntry> entries = Engine_EntityCatalog.Build(multi);
        Dictionary<string, EntityEntry> byFileName = new();
        foreach (EntityEntry entry in entries)
            byFileName[FileNameOf(entry)] = entry;

        _multi      = multi;
        _byFileName = byFileName;
        // _entries is the built marker checked on entry, so it is assigned after the other two
        // fields.
        _entries    = entries;
        GD.Print($"[entities] indexed {entries.Count} entit(ies) " +
                 $"from {multi.Views.Count} database(s), {multi.RecordCount:N0} records");
    }

    /// <summary>Builds the .entity resource for one catalog path (File System dock / viewer selection).</summary>
    public static Engine_EntityResource? BuildResource(string virtualPath)
    {
        if (!TryGet(virtualPath, out EntityEntry? entry) || Database is null) return null;

        GdbMulti       multi    = Database;
        Engine_EntityResource resource = new()
        {
            EntityName    = entry!.Name,
            EntityHash    = $"0x{entry.EntityHash:X8}",
            NameTag       = entry.NameTagHash == 0 ? string.Empty : multi.NameOf(entry.NameTagHash)
        };

        foreach (uint h in entry.ModelHashes)
        {
            resource.ModelHashes.Add(h);
            // ModelHashes keeps every hash, and each one lands in exactly one of ModelPaths or
            // MissingModels (as 0x-prefixed hex).
            if (Level.Engine_PropModelIndex.Resolve(h) is { } path) resource.ModelPaths.Add(path);
            else resource.MissingModels.Add($"0x{h:X8}");
        }
        // Must follow the loop, because the composite is built only from the resolved ModelPaths.
        AppendComposite(resource);   // the whole set as one multi-surface mesh

        FillGdbFields(multi, entry, resource);
        return resource;
    }

    /// <summary>
    ///     Appends the entity's whole model set to the .entity as ONE mesh, every surface
    ///     (+ LOD chain) intact, with its names and materials. Shared by
    ///     <see cref="BuildResource" /> and the viewer display resolver.
    /// </summary>
    ///
    /// <param name="resource">The .entity being built; appended to only on success.</param>
    public static void AppendComposite(Engine_EntityResource resource)
    {
        ArrayMesh? composite = Models.Engine_MdlComposite.Build(resource.ModelPaths, ResolveModel,
                                                         out int _, out int _);
        // When no model resolves or builds, the resource gets no composite surfaces.
        if (composite is null) return;

        int surfaces = composite.GetSurfaceCount();
        List<(Mesh.PrimitiveType Prim, Godot.Collections.Array Arrays, Godot.Collections.Dictionary Lods,
              float[]? LevelTable, string Name, Material? Mat)> pending = new(surfaces);
        long estimatedBytes = 0;
        // Surface data and its byte estimate are gathered first, so the upload callback only adds
        // surfaces.
        for (int s = 0; s < surfaces; s++)
        {
            Godot.Collections.Array arrays =
                Models.Engine_MdlSurfaceArrays.Of(composite, s, "AppendComposite");
            estimatedBytes += Core.Engine_ArrayMeshes.EstimateSurfaceBytes(arrays);
            pending.Add((composite.SurfaceGetPrimitiveType(s), arrays,
                         Models.Engine_MdlComposite.SurfaceLodsOf(composite, s),
                         Models.Engine_MdlSurfaceArrays.LevelTable(composite, s),
                         composite.SurfaceGetName(s), composite.SurfaceGetMaterial(s)));
        }

        // The budget never drops below 4096 bytes, even for a tiny or zero estimate.
        Core.Engine_ServerSyncs.RunGpuUpload(Math.Max(4096, estimatedBytes), () =>
        {
            for (int s = 0; s < pending.Count; s++)
            {
                (Mesh.PrimitiveType prim, Godot.Collections.Array arrays, Godot.Collections.Dictionary lods,
                 float[]? levelTable, string name, Material? mat) = pending[s];
                // The index AddDirect returns is used, not s, because the resource may already
                // hold surfaces.
                int index = Models.Engine_MdlSurfaceArrays.AddDirect(resource, prim, arrays, lods, levelTable);
                resource.SurfaceSetName(index, name);
                resource.SurfaceSetMaterial(index, mat);
            }
            // Metadata is copied once every surface is in place.
            Models.Engine_MdlSurfaceArrays.CopyMeta(composite, resource);
        });
    }

    /// <summary>
    ///     The whole-entity composite's model resolver: reads the model's bytes and
    ///     builds its mesh (null when either step fails).
    /// </summary>
    ///
    /// <param name="modelPath">A <c>models/...</c> path.</param>
    private static Mesh? ResolveModel(string modelPath)
    {
        if (Models.Engine_BnkMeshLoader.ReadBytes(modelPath) is { } bytes &&
            Models.Engine_MdlMesh.TryCreateMesh(bytes, modelPath, out _, out _) is Mesh mesh) return mesh;
        return null;
    }

    /// <summary>
    ///     Appends the entity's fields along its component chain, then the fields of its
    ///     creature component if present, then the gameplay summary values. Nothing is
    ///     appended when the entity's own record can't be found.
    /// </summary>
    ///
    /// <param name="multi">The merged database set.</param>
    /// <param name="entry">The entity record.</param>
    /// <param name="resource">The resource being filled.</param>
    private static void FillGdbFields(GdbMulti multi, EntityEntry entry, Engine_EntityResource resource)
    {
        // Without the entity's own record, neither the creature fields nor the gameplay values are
        // added.
        if (!multi.TryLookup(entry.EntityHash, out GdbCursor start)) return;

        CollectFields(multi, start, resource.GdbFields, resource.Components);

        // The creature chain passes no component list, so only the main chain names components.
        if (multi.TryLookup(entry.CreatureComponent, out GdbCursor creature))
            CollectFields(multi, creature, resource.CreatureFields, null);

        // Game-facing summary values (faction, combat profile, core and combat stats).
        EntityGameplay? gameplay = Gdb.Engine_EntityGameplay.Extract(multi, entry.EntityHash);
        // No gameplay summary leaves faction, profile and stat lists as they were.
        if (gameplay is null) return;
        resource.Faction       = gameplay.FactionName;
        resource.CombatProfile = gameplay.CombatProfileName;
        resource.Stats.AddRange(gameplay.CoreFields);
        resource.Combat.AddRange(gameplay.CombatFields);
    }

    /// <summary>
    ///     Appends the named data fields along one component chain (deduplicated by
    ///     name, first occurrence wins), following each record's component link to the
    ///     next one -- at most <see cref="MaxChainHops" /> records, each visited once.
    ///     <paramref name="components" />, when given, collects every reference-valued
    ///     field whose name ends in "Component".
    /// </summary>
    ///
    /// <param name="multi">The merged database set.</param>
    /// <param name="start">The chain's first record.</param>
    /// <param name="fields">The key/value list being appended to.</param>
    /// <param name="components">Optional reference-name list (null for a satellite chain).</param>
    private static void CollectFields(
        GdbMulti multi, GdbCursor start,
        List<KeyValuePair<string, string>> fields, List<string>? components)
    {
        // seen is per chain, so the first record to carry a name keeps its value and later records
        // cannot overwrite it. The creature chain gets its own set.
        HashSet<string> seen    = [];
        HashSet<uint>   visited = [];
        GdbCursor       cursor  = start;
        // At most MaxChainHops (64) records per chain, even without a cycle.
        for (int hop = 0; hop < MaxChainHops && cursor.Valid; hop++)
        {
            foreach (GdbField field in cursor.View.Fields(cursor.Record))
            {
                // The link field drives the walk and is not listed as data.
                if (field.Hash == ComponentLinkHash) continue;  // the chain link itself
                // Unnamed fields are keyed by their hash, for example "0x0000BEEF".
                string name = field.Name.Length != 0 ? field.Name : $"0x{field.Hash:X8}";
                if (seen.Add(name)) fields.Add(new KeyValuePair<string, string>(name, field.Describe()));
                // Only reference fields count, each name once across the whole chain, with the
                // suffix matched regardless of case.
                if (components is not null && field.IsReference
                    && name.EndsWith("Component", StringComparison.OrdinalIgnoreCase)
                    && !components.Contains(name))
                    components.Add(name);
            }

            // The walk ends on a missing or zero link, on a record already followed (a cycle), or
            // on a link that resolves to nothing. Each case keeps the fields gathered so far.
            if (!cursor.View.TryFindLocalRaw(cursor.Record, ComponentLinkHash, (int)GdbFieldType.Reference, out uint next, out GdbFieldType _)
                || next == 0 || !visited.Add(next) || !multi.TryLookup(next, out cursor))
                return;
        }
    }
}
