/*
 * Holds a level's save layout as layers of entity records, with lookups by record hash and by
 * layer name. GdbSaveDocument owns the Layers list and two private indices that RebuildIndices
 * recomputes from it. GetOrCreateLayer updates the name index as it adds a layer, but entities
 * added to a layer's list stay out of the hash index until the next rebuild. Each entry carries
 * its layer's name, so TryGetEntity can go from a record hash back to the layer.
 */
using Peldelix.Core;

namespace Peldelix.Gdb;

public readonly record struct GdbSaveEntityEntry(
    uint RecordHash,
    string EntityName,
    string LayerTag,
    string LayerName,
    uint LayerHash,
    GdbSaveLoadState LoadState)
{
    public bool SpawnsByDefault => LoadState.SpawnsByDefault();
    public bool LayerAlwaysOn => LoadState == GdbSaveLoadState.AlwaysOn;

    /// <summary>
    /// Passes the record hash, entity name, layer hash and always-on flag; the layer tag and the
    /// finer load state are not carried over.
    /// </summary>
    public SaveEntity ToRuntimeSaveEntity() =>
        new(RecordHash, EntityName, LayerHash, LayerAlwaysOn);
}

public sealed class GdbSaveLayer
{
    public string LayerTag { get; set; } = string.Empty;
    public string LayerName { get; set; } = string.Empty;
    public uint LayerHash { get; set; }
    public GdbSaveLoadState LoadState { get; set; } = GdbSaveLoadState.Unknown;
    public List<GdbSaveEntityEntry> Entities { get; } = new();

    public GdbSaveLayer()
    {
    }

    public GdbSaveLayer(string layerTag, string layerName, GdbSaveLoadState loadState)
    {
        LayerTag = layerTag;
        LayerName = layerName;
        // An empty name gives hash 0 instead of being hashed.
        LayerHash = string.IsNullOrEmpty(layerName) ? 0 : Engine_GameHash.Fnv1(layerName);
        LoadState = loadState;
    }

    public bool SpawnsByDefault => LoadState.SpawnsByDefault();
}

public sealed class GdbSaveDocument
{
    public string LevelName { get; set; } = string.Empty;
    public string SaveVersion { get; set; } = "2";
    public string LevelVersion { get; set; } = "4";
    public List<GdbSaveLayer> Layers { get; } = new();

    private readonly Dictionary<uint, GdbSaveEntityEntry> _entriesByHash = new();
    /// <summary>
    /// Case-insensitive, so "defaultlayer" and "DefaultLayer" resolve to the same layer.
    /// </summary>
    private readonly Dictionary<string, GdbSaveLayer> _layersByName = new(System.StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<uint, GdbSaveEntityEntry> EntriesByHash => _entriesByHash;
    public IReadOnlyDictionary<string, GdbSaveLayer> LayersByName => _layersByName;

    /// <summary>
    /// Call after editing Layers or any layer's Entities directly. When two layers share a name
    /// ignoring case, or two entries share a record hash, the later one in list order wins. Unnamed
    /// layers and zero hashes are left out.
    /// </summary>
    public void RebuildIndices()
    {
        _entriesByHash.Clear();
        _layersByName.Clear();
        foreach (var layer in Layers)
        {
            if (!string.IsNullOrEmpty(layer.LayerName))
                _layersByName[layer.LayerName] = layer;
            foreach (var ent in layer.Entities)
                if (ent.RecordHash != 0)
                    _entriesByHash[ent.RecordHash] = ent;
        }
    }

    public bool TryGetEntity(uint recordHash, out GdbSaveEntityEntry entry, out GdbSaveLayer? layer)
    {
        if (recordHash != 0 && _entriesByHash.TryGetValue(recordHash, out entry!))
        {
            // The layer is found by the name stored in the entry, so this is null if that name is
            // empty or no indexed layer has it.
            layer = FindLayer(entry.LayerName);
            return true;
        }
        entry = default;
        layer = null;
        return false;
    }

    public GdbSaveLayer? FindLayer(string? layerName)
    {
        if (string.IsNullOrEmpty(layerName)) return null;
        return _layersByName.TryGetValue(layerName, out var layer) ? layer : null;
    }

    public GdbSaveLayer GetOrCreateLayer(string layerName, GdbSaveLoadState defaultState = GdbSaveLoadState.AlwaysOn)
    {
        var existing = FindLayer(layerName);
        if (existing is not null) return existing;

        var hash = Engine_GameHash.Fnv1(layerName);
        // Any name other than DefaultLayer gets "id_" plus its hash as eight uppercase hex digits,
        // the same rule SaveMapPatch uses.
        var layer = new GdbSaveLayer(
            layerTag: layerName.Equals("DefaultLayer", StringComparison.OrdinalIgnoreCase) ? "id_5A4CBED4" : $"id_{hash:X8}",
            layerName: layerName,
            loadState: defaultState);
        Layers.Add(layer);
        _layersByName[layerName] = layer;
        return layer;
    }

    public List<GdbSaveEntityEntry> GetAllEntities(bool includeInitiallyOff = true, bool latestOnly = false)
    {
        var list = new List<GdbSaveEntityEntry>();
        foreach (var layer in Layers)
        {
            // With includeInitiallyOff false, whole layers in the Unknown or InitiallyOff state
            // are skipped.
            if (!includeInitiallyOff && !layer.SpawnsByDefault) continue;
            list.AddRange(layer.Entities);
        }
        if (!latestOnly) return list;
        // One entry per record hash: the last in list order, the one RebuildIndices keeps.
        var last = new Dictionary<uint, int>();
        // For hashes A, B, A at indices 0, 1, 2 this maps A to 2 and B to 1, so the filter keeps
        // indices 1 and 2.
        for (int i = 0; i < list.Count; i++) last[list[i].RecordHash] = i;
        return list.Where((entry, i) => last[entry.RecordHash] == i).ToList();
    }
}
