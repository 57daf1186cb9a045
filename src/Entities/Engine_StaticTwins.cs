using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Models;

namespace Peldelix.Entities;

/// <summary>
/// The static geometry the engine's servers draw, made addressable per RECORD.
///
/// The build walk indexes every core copy under the "Props" and "Entities"
/// nodes of a region. A prop placement is indexed by its baked record hash
/// (<c>record_hashes</c> / <c>record_hash</c> meta), a baked entity placement by
/// its <c>entity_hash</c> meta. Every prop copy is also indexed by its model key.
///
/// The reconciliation hides a record's copies while the live world draws that
/// record itself, while gameplay has destroyed it, or while its layer is
/// deactivated. A hidden record whose reason is gone is restored only after two
/// consecutive reconciles see it free, so a record does not flicker.
///
/// Copies without a record can be hidden by place, and any copy can be adopted:
/// while adopted, the world drives its transform and the reconcile leaves it alone.
/// </summary>
public sealed class Engine_StaticTwins
{
    private const int StandingSampleSize = 12;

    /// <summary>
    /// A core copy's node name by its instance id. The name of a twin node is
    /// treated as fixed for the node's lifetime, so the first name read is kept.
    /// </summary>
    private readonly Dictionary<ulong, string> _twinNames = new();

    private readonly Dictionary<uint, List<Twin>> _byRecord = new();
    private readonly Dictionary<string, List<Twin>> _byModel = new();
    /// <summary>
    /// The model key of each copy indexed by model, keyed by node and instance.
    /// </summary>
    private readonly Dictionary<(Node3D, int), string> _modelOf = new();
    private readonly HashSet<ulong> _destroyed = new();
    private readonly Dictionary<string, int> _standing = new();
    private readonly List<KeyValuePair<string, int>> _ranked = new();
    /// <summary>
    /// The counts are never negative, so this starting value makes the first reconcile always build
    /// the sample.
    /// </summary>
    private (int, int, int, int) _lastStandingCounts = (-1, -1, -1, -1);

    private string NameOf(Node node)
    {
        // Names are cached by instance id and never removed. A later rename of the node is not
        // seen.
        var id = node.GetInstanceId();
        if (!_twinNames.TryGetValue(id, out var name))
            _twinNames[id] = name = node.Name;
        return name;
    }

    /// <summary>Copies hidden by the place rule.</summary>
    public int HiddenByPlace => _hiddenByPlace.Count;

    /// <summary>Copies currently adopted by the world.</summary>
    public int Adopted => _adopted.Count;

    /// <summary>Up to twelve "name x count" entries of the most common standing
    /// copies, refreshed when the reconcile counts change.</summary>
    public IReadOnlyList<string> StandingSample { get; private set; } = Array.Empty<string>();

    private bool IsAdopted(Twin twin) => _adopted.Contains((twin.Node, twin.Instance));

    /// <summary>
    /// Hands one copy to the world. With a record, the first free copy of that
    /// record with the given model is taken; without one, the nearest free copy
    /// of the model without a record within <paramref name="tolerance"/>.
    /// </summary>
    public Adoption? TryAdopt(uint record, string modelKey, Vector3 origin, float tolerance = 0.75f)
    {
        // With a record that has indexed copies, only those copies are candidates. If none is
        // free, the result is null and there is no fallback to the place search. A record of 0 or
        // an unindexed record falls through to the place search.
        if (record != 0 && _byRecord.TryGetValue(record, out var copies))
        {
            foreach (var twin in copies)
            {
                if (IsAdopted(twin) || !GodotObject.IsInstanceValid(twin.Node) || !twin.Node.IsInsideTree())
                    continue;
                // The model key must equal modelKey exactly. Copies without a model key are never
                // adopted by record.
                if (!_modelOf.TryGetValue((twin.Node, twin.Instance), out var key) || key != modelKey)
                    continue;
                // A record copy that was released with hide sits in _hiddenByPlace, and this is
                // the only place that clears such an entry. The copy is shown even while its
                // record is in _hidden. From now on Hide() skips it because it is adopted.
                _hiddenByPlace.Remove((twin.Node, twin.Instance));
                _adopted.Add((twin.Node, twin.Instance));
                ShowTwin(twin);
                return new Adoption(twin.Node, twin.Instance, twin.Standing);
            }
            return null;
        }

        if (!_byModel.TryGetValue(modelKey, out var twins))
            return null;

        // The squared tolerance starts as the best distance, so only copies within range qualify.
        // With 0.75 the limit is 0.5625. Because the test is <=, a later copy at an equal distance
        // replaces an earlier one.
        var best = tolerance * tolerance;
        Twin? found = null;
        foreach (var twin in twins)
        {
            var place = (twin.Node, twin.Instance);
            if (IsAdopted(twin) || _hiddenByPlace.Contains(place) || _withRecord.Contains(place)
                || !GodotObject.IsInstanceValid(twin.Node) || !twin.Node.IsInsideTree())
                continue;
            // A multimesh instance stands at the node's global transform times its build-time
            // instance transform. A standalone node uses its own global origin.
            var at = twin.Instance < 0
                ? twin.Node.GlobalTransform.Origin
                : (twin.Node.GlobalTransform * twin.Standing).Origin;
            var distance = at.DistanceSquaredTo(origin);
            if (distance <= best)
            {
                best = distance;
                found = twin;
            }
        }
        if (found is not { } chosen)
            return null;

        _adopted.Add((chosen.Node, chosen.Instance));
        ShowTwin(chosen);
        return new Adoption(chosen.Node, chosen.Instance, chosen.Standing);
    }

    /// <summary>Moves an adopted copy to the given world transform.</summary>
    public static void Drive(Adoption adoption, Transform3D world)
    {
        if (!GodotObject.IsInstanceValid(adoption.Node) || !adoption.Node.IsInsideTree())
            return;

        // This node takes a parent-local base transform. The world transform is mapped through the
        // inverse of the parent's global transform, or through identity when the parent is not a
        // Node3D.
        if (adoption.Node is SilverKeyNode key)
        {
            var parentWorld = key.GetParent() is Node3D parent ? parent.GlobalTransform : Transform3D.Identity;
            key.BaseTransform = parentWorld.AffineInverse() * world;
            return;
        }

        if (adoption.Instance < 0)
        {
            // An unchanged transform returns before the update is noted, so a still copy costs no
            // instance update.
            if (adoption.Node.GlobalTransform.IsEqualApprox(world))
                return;
            Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.TwinDriven);
            adoption.Node.GlobalTransform = world;
            Engine_ClassicCasters.Moved(adoption.Node);
            return;
        }

        // If the multimesh is missing or the index is past InstanceCount, nothing happens.
        if (adoption.Node is MultiMeshInstance3D mmi && mmi.Multimesh is { } mm
            && adoption.Instance < mm.InstanceCount)
        {
            // Multimesh instance transforms are local to the MultiMeshInstance3D, so the world
            // transform is brought into its space first.
            var local = mmi.GlobalTransform.AffineInverse() * world;
            var stated = Engine_PropShadow.StatedTransforms(mm);
            // The equality skip applies only when stated transforms exist and cover this index.
            // Otherwise the transform is always written.
            if (stated is not null && adoption.Instance < stated.Length
                && stated[adoption.Instance].IsEqualApprox(local))
                return;
            Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.TwinDriven);
            Engine_PropShadow.SetInstanceTransform(mm, adoption.Instance, local);
            Engine_LevelProps.CoverInstance(mm, local);
        }
    }

    /// <summary>Gives an adopted copy back; with <paramref name="hide"/> it is
    /// hidden by place.</summary>
    public void Release(Adoption adoption, bool hide)
    {
        var twin = new Twin(adoption.Node, adoption.Instance, adoption.Standing);
        _adopted.Remove((adoption.Node, adoption.Instance));
        if (hide)
        {
            _hiddenByPlace.Add((adoption.Node, adoption.Instance));
            HideTwin(twin);
        }
    }

    /// <summary>The model key of a path: file name without extension, lower case.</summary>
    public static string ModelKey(string path)
    {
        // The path is normalized to '/' first. For example, "Art\Props\Crate_03.glb" becomes
        // "crate_03", and "a/b.c.d" becomes "b.c". Because of dot > 0, a name such as ".cfg" keeps
        // its leading dot.
        var key = path.Replace('\\', '/');
        var slash = key.LastIndexOf('/');
        if (slash >= 0)
            key = key.Substring(slash + 1);
        var dot = key.LastIndexOf('.');
        if (dot > 0)
            key = key.Substring(0, dot);
        return key.ToLowerInvariant();
    }

    private static string StatedModelKey(Node3D node)
    {
        // Without model_path the key is empty, and AddByModel then leaves the copy out of every
        // model index.
        if (!node.HasMeta("model_path"))
            return string.Empty;
        return ModelKey(node.GetMeta("model_path").AsString());
    }

    private void AddByModel(string key, Twin twin)
    {
        if (key.Length == 0)
            return;
        _modelOf[(twin.Node, twin.Instance)] = key;
        if (!_byModel.TryGetValue(key, out var twins))
            _byModel[key] = twins = new List<Twin>();
        twins.Add(twin);
    }

    /// <summary>Hides every free copy without a record that stands within
    /// <paramref name="tolerance"/> of a drawn place of the same model.</summary>
    public void HideAtPlaces(IReadOnlyList<(string Model, Vector3 At)> drawn, float tolerance = 0.75f)
    {
        var limit = tolerance * tolerance;
        foreach (var (model, at) in drawn)
        {
            if (!_byModel.TryGetValue(model, out var twins))
                continue;
            foreach (var twin in twins)
            {
                var place = (twin.Node, twin.Instance);
                // These skip rules match the place search in TryAdopt. Copies with a record are
                // never hidden by place here. Nothing in this class shows a place-hidden copy
                // without a record again.
                if (IsAdopted(twin) || _hiddenByPlace.Contains(place) || _withRecord.Contains(place)
                    || !GodotObject.IsInstanceValid(twin.Node) || !twin.Node.IsInsideTree())
                    continue;
                var origin = twin.Instance < 0
                    ? twin.Node.GlobalTransform.Origin
                    : (twin.Node.GlobalTransform * twin.Standing).Origin;
                if (origin.DistanceSquaredTo(at) > limit)
                    continue;
                _hiddenByPlace.Add(place);
                HideTwin(twin);
            }
        }
    }

    /// <summary>Records hidden this reconcile because gameplay destroyed them.</summary>
    public int HiddenAsDestroyed { get; private set; }

    /// <summary>Distinct records with indexed copies.</summary>
    public int Records => _byRecord.Count;

    /// <summary>Copies indexed (props + entities, instanced or standalone).</summary>
    public int Instances { get; private set; }

    /// <summary>Was the live set incomplete at the last reconcile.</summary>
    public bool LiveWasTruncated { get; private set; }

    /// <summary>Claims for records that have no indexed copy.</summary>
    public int Unmatched { get; private set; }

    /// <summary>Claims without a record.</summary>
    public int NoRecord { get; private set; }

    /// <summary>Records with a layer key.</summary>
    public int LayeredRecords => _layerOf.Count;

    /// <summary>Layers that are never gated off.</summary>
    public int AlwaysOnLayers => _alwaysOnLayers.Count;

    /// <summary>Indexes the "Props" and "Entities" children of a region.</summary>
    public static Engine_StaticTwins Build(Node3D region)
    {
        var twins = new Engine_StaticTwins();
        var props = region.GetNodeOrNull<Node3D>("Props");
        if (props is not null)
        {
            twins.IndexProps(props);
            twins.IndexLayers(props);
        }
        var entities = region.GetNodeOrNull<Node3D>("Entities");
        if (entities is not null)
            twins.IndexEntities(entities);
        return twins;
    }

    private void IndexLayers(Node3D props)
    {
        if (!props.HasMeta("layer_records") || !props.HasMeta("layer_keys"))
            return;
        var records = props.GetMeta("layer_records").AsInt64Array();
        var keys = props.GetMeta("layer_keys").AsInt64Array();
        // Both arrays pair by index and the shorter one bounds the loop. Record 0 is skipped, a
        // repeated record keeps the last key, and the uint casts keep the low 32 bits.
        for (var i = 0; i < records.Length && i < keys.Length; i++)
        {
            if (records[i] != 0)
                _layerOf[(uint)records[i]] = (uint)keys[i];
        }
        if (props.HasMeta("layer_alwayson"))
        {
            foreach (var layer in props.GetMeta("layer_alwayson").AsInt64Array())
                _alwaysOnLayers.Add((uint)layer);
        }
    }

    private bool GatedOff(uint record, Func<uint, bool>? layerIsDeactivated)
    {
        // With no gate function, an unlayered record or layer 0, a record is never gated off.
        // Always-on layers are never asked about.
        if (layerIsDeactivated is null || !_layerOf.TryGetValue(record, out var layer) || layer == 0)
            return false;
        return !_alwaysOnLayers.Contains(layer) && layerIsDeactivated(layer);
    }

    private void IndexProps(Node3D props)
    {
        foreach (var child in props.GetChildren())
        {
            if (child is MultiMeshInstance3D mmi)
            {
                var mm = mmi.Multimesh;
                if (mm is null)
                    continue;
                // record_hashes pairs with instances by index. An instance past its end, or with
                // hash 0, is indexed by model only.
                var hashes = mmi.HasMeta("record_hashes")
                    ? mmi.GetMeta("record_hashes").AsInt64Array()
                    : Array.Empty<long>();
                var count = mm.InstanceCount;
                var stated = Engine_PropShadow.StatedTransforms(mm);
                var key = StatedModelKey(mmi);
                for (var i = 0; i < count; i++)
                {
                    Transform3D standing;
                    // Standing is captured once at build. Every later show writes this transform
                    // back, whatever the drive set in between.
                    if (stated is not null)
                    {
                        standing = stated[i];
                    }
                    else
                    {
                        // When no stated transforms exist, the transform is read back from the
                        // server, and that read is timed as a server sync.
                        var sync = Engine_ServerSyncs.Begin();
                        standing = mm.GetInstanceTransform(i);
                        Engine_ServerSyncs.End(Engine_ServerSyncs.Site.MultimeshTransform, sync);
                    }
                    var twin = new Twin(mmi, i, standing);
                    AddByModel(key, twin);
                    if (i < hashes.Length && hashes[i] != 0)
                        Add((uint)hashes[i], twin);
                }
            }
            else if (child is MeshInstance3D mesh)
            {
                // Instance -1 marks a standalone copy, and its standing is the node's local
                // transform.
                var twin = new Twin(mesh, -1, mesh.Transform);
                AddByModel(StatedModelKey(mesh), twin);
                if (mesh.HasMeta("record_hash"))
                {
                    var hash = mesh.GetMeta("record_hash").AsInt64();
                    if (hash != 0)
                        Add((uint)hash, twin);
                }
            }
        }
    }

    private void IndexEntities(Node3D entities)
    {
        foreach (var child in entities.GetChildren())
        {
            // Entities are indexed by record only, never by model. The hash must be "0x" followed
            // by hex that fits a uint and is not zero; anything else is skipped. For example,
            // "0x1A2B" gives 0x1A2B.
            if (child is not Node3D node || !node.HasMeta("entity_hash"))
                continue;
            var text = node.GetMeta("entity_hash").AsString();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && uint.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hash)
                && hash != 0)
                Add(hash, new Twin(node, -1, node.Transform));
        }
    }

    /// <summary>
    /// Instances counts each Add call, so copies without a record are not counted.
    /// </summary>
    private void Add(uint record, Twin twin)
    {
        if (!_byRecord.TryGetValue(record, out var twins))
        {
            twins = new List<Twin>(1);
            _byRecord[record] = twins;
        }
        twins.Add(twin);
        _withRecord.Add((twin.Node, twin.Instance));
        Instances++;
    }

    /// <summary>Hides the copies of a record the world has taken over.</summary>
    public void Claim(uint record)
    {
        // Claims with no record and claims for unindexed records are only counted. Neither changes
        // what is drawn.
        if (record == 0)
        {
            NoRecord++;
            return;
        }
        if (!_byRecord.ContainsKey(record))
        {
            Unmatched++;
            return;
        }
        Hide(record);
    }

    /// <summary>
    /// Hides every record the live world draws, gameplay destroyed or a
    /// deactivated layer gates off; restores a hidden record once two
    /// consecutive reconciles find none of these.
    /// </summary>
    public void Reconcile(HashSet<uint> live, HashSet<uint> drawn, bool liveIsComplete = true,
        Func<uint, bool>? layerIsDeactivated = null)
    {
        // These are per-reconcile counters. Restored, Unmatched and NoRecord are not reset here.
        HiddenForLive = 0;
        HiddenByLayer = 0;
        GatedButLive = 0;
        LiveWasTruncated = !liveIsComplete;
        LayerGateRan = layerIsDeactivated is not null && _layerOf.Count != 0;
        HiddenAsDestroyed = 0;
        RestorePending = 0;

        // The destroyed set is rebuilt from the host on every reconcile, so a record is hidden as
        // destroyed only while the host reports it.
        _destroyed.Clear();
        foreach (var dead in HostBridge.GetDeadEntities())
            _destroyed.Add(dead);

        foreach (var (record, twins) in _byRecord)
        {
            var isDrawn = drawn.Contains(record);
            var gated = GatedOff(record, layerIsDeactivated);
            var destroyed = _destroyed.Contains(record);
            // Every such record is counted once. Drawn wins over destroyed, and destroyed wins
            // over layer.
            if (isDrawn || gated || destroyed)
            {
                if (isDrawn)
                {
                    HiddenForLive++;
                }
                else if (destroyed)
                {
                    HiddenAsDestroyed++;
                }
                else
                {
                    HiddenByLayer++;
                    // Layer-hidden records that the live set still contains.
                    if (live.Contains(record))
                        GatedButLive++;
                }
                Hide(record);
            }
            else if (_hidden.Contains(record))
            {
                // Two-step restore. The first free sighting only marks the record in _restorable
                // and keeps it hidden. The next consecutive free sighting removes that mark and
                // shows the copies. Hide() clears the mark, so a record that is hidden again in
                // between must start over.
                if (_restorable.Add(record))
                {
                    RestorePending++;
                }
                else
                {
                    _restorable.Remove(record);
                    _hidden.Remove(record);
                    Restored++;
                    // Adopted copies are skipped and keep the world's transform.
                    Show(twins);
                }
            }
        }

        // The sample is rebuilt only when these four counts change. Restored is cumulative and the
        // others are per reconcile, so identical counts skip the walk over every copy.
        var counts = (HiddenForLive, HiddenByLayer, HiddenAsDestroyed, Restored);
        if (counts == _lastStandingCounts)
            return;
        _lastStandingCounts = counts;

        _standing.Clear();
        foreach (var (record, twins) in _byRecord)
        {
            // Only records that are not hidden count, and copies without a record never do.
            if (_hidden.Contains(record))
                continue;
            foreach (var twin in twins)
            {
                if (!GodotObject.IsInstanceValid(twin.Node))
                    continue;
                var name = NameOf(twin.Node);
                _standing.TryGetValue(name, out var count);
                _standing[name] = count + 1;
            }
        }

        _ranked.Clear();
        _ranked.AddRange(_standing);
        // The sort is by count, descending. List.Sort is not stable, so the order among equal
        // counts is not fixed.
        _ranked.Sort((left, right) => right.Value.CompareTo(left.Value));
        var sample = new List<string>(Math.Min(_ranked.Count, StandingSampleSize));
        for (var i = 0; i < _ranked.Count && i < StandingSampleSize; i++)
            sample.Add($"{_ranked[i].Key}x{_ranked[i].Value}");
        StandingSample = sample;
    }

    private void Hide(uint record)
    {
        // Dropping the pending restore here is what makes the two free sightings consecutive.
        _restorable.Remove(record);
        // An already hidden record returns early, so its copies are not rewritten on every
        // reconcile. Only the step into _hidden touches them.
        if (!_hidden.Add(record) || !_byRecord.TryGetValue(record, out var twins))
            return;
        foreach (var twin in twins)
        {
            if (!IsAdopted(twin))
                HideTwin(twin);
        }
    }

    /// <summary>
    /// Describes every valid copy whose model key contains the needle: where it
    /// stands, whether it is drawn, its record, why it is hidden and how far the
    /// nearest drawn place of the same model is.
    /// </summary>
    public List<Dictionary<string, object?>> DescribeByModel(string needle,
        IReadOnlyList<(string Model, Vector3 At)>? drawnPlaces = null)
    {
        var nearest = new List<Dictionary<string, object?>>();
        var model = needle.ToLowerInvariant();
        foreach (var (key, twins) in _byModel)
        {
            if (!key.Contains(model, StringComparison.Ordinal))
                continue;
            foreach (var twin in twins)
            {
                if (!GodotObject.IsInstanceValid(twin.Node))
                    continue;
                bool visible;
                if (twin.Instance >= 0)
                {
                    // A multimesh instance is hidden as a zero-basis transform;
                    // only standalone twins use Node.Visible.
                    const float Epsilon = 1e-12f;
                    // A zero-length basis X is how HideTwin marks an instance hidden.
                    visible = twin.Node is MultiMeshInstance3D mmi && mmi.Multimesh is { } mm
                              && twin.Instance < mm.InstanceCount
                              && mm.GetInstanceTransform(twin.Instance)
                                 .Basis.X.LengthSquared() > Epsilon;
                }
                else
                {
                    visible = twin.Node.Visible;
                }
                var at = twin.Instance < 0
                    ? twin.Node.GlobalTransform.Origin
                    : (twin.Node.GlobalTransform * twin.Standing).Origin;
                // This is a linear search over all records. If a copy were under several records,
                // the last match would win.
                var record = 0u;
                foreach (var (hash, twins2) in _byRecord)
                    foreach (var twin2 in twins2)
                        if (ReferenceEquals(twin2.Node, twin.Node)
                            && twin2.Instance == twin.Instance)
                            record = hash;
                var nearestDrawn = float.PositiveInfinity;
                if (drawnPlaces is not null)
                    foreach (var (model2, at2) in drawnPlaces)
                        if (model2 == key)
                            nearestDrawn = Math.Min(nearestDrawn,
                                (float)at.DistanceTo(at2));

                nearest.Add(new Dictionary<string, object?>
                {
                    ["model"] = key,
                    ["node"] = twin.Node.Name.ToString(),
                    ["insideTree"] = twin.Node.IsInsideTree(),
                    ["nearestDrawn"] = float.IsInfinity(nearestDrawn)
                        ? null : nearestDrawn.ToString("F3"),
                    ["instance"] = twin.Instance,
                    ["at"] = $"{at.X:F2},{at.Y:F2},{at.Z:F2}",
                    ["drawn"] = visible,
                    ["record"] = record == 0 ? null : $"{record:X8}",
                    ["hiddenByRecord"] = record != 0 && _hidden.Contains(record),
                    ["hiddenByPlace"] = _hiddenByPlace.Contains(
                        (twin.Node, twin.Instance)),
                    // Adopted = the world currently drives this twin.
                    ["adopted"] = IsAdopted(twin),
                });
            }
        }
        return nearest;
    }

    /// <summary>Does any indexed copy belong to this record?</summary>
    public bool HasRecord(uint record) => _byRecord.ContainsKey(record);

    /// <summary>The model key of each copy of a record, "?" where it has none.</summary>
    public List<string> ModelsOfRecord(uint record)
    {
        var models = new List<string>();
        if (_byRecord.TryGetValue(record, out var twins))
        {
            foreach (var twin in twins)
                models.Add(_modelOf.TryGetValue((twin.Node, twin.Instance), out var key) ? key : "?");
        }
        return models;
    }

    /// <summary>Every copy with a model key that is currently drawn in the tree.</summary>
    public List<(string Model, Vector3 At, uint Record, bool Adopted, string Node)> DrawnTwins()
    {
        // Copies missing from this map get record 0 through TryGetValue below.
        var recordOf = new Dictionary<(Node3D, int), uint>();
        foreach (var (record, twins) in _byRecord)
        {
            foreach (var twin in twins)
                recordOf[(twin.Node, twin.Instance)] = record;
        }

        var drawn = new List<(string Model, Vector3 At, uint Record, bool Adopted, string Node)>();
        foreach (var (key, twins) in _byModel)
        {
            foreach (var twin in twins)
            {
                if (!GodotObject.IsInstanceValid(twin.Node) || !twin.Node.IsInsideTree())
                    continue;
                bool visible;
                if (twin.Instance >= 0)
                {
                    visible = twin.Node is MultiMeshInstance3D mmi && mmi.Multimesh is { } mm
                              && twin.Instance < mm.InstanceCount
                              && mm.GetInstanceTransform(twin.Instance)
                                 .Basis.X.LengthSquared() > 1e-12f;
                }
                else
                {
                    visible = twin.Node.Visible;
                }
                if (!visible)
                    continue;
                var at = twin.Instance < 0
                    ? twin.Node.GlobalTransform.Origin
                    : (twin.Node.GlobalTransform * twin.Standing).Origin;
                recordOf.TryGetValue((twin.Node, twin.Instance), out var record);
                drawn.Add((key, at, record, IsAdopted(twin), twin.Node.Name.ToString()));
            }
        }
        return drawn;
    }

    private static void HideTwin(Twin twin)
    {
        if (!GodotObject.IsInstanceValid(twin.Node))
            return;
        if (twin.Instance < 0)
        {
            twin.Node.Visible = false;
            return;
        }
        if (twin.Node is MultiMeshInstance3D mmi && mmi.Multimesh is { } mm
            && twin.Instance < mm.InstanceCount)
        {
            Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.TwinDriven);
            // Collapsing the basis to zero hides the instance but keeps its origin at the standing
            // place.
            Engine_PropShadow.SetInstanceTransform(mm, twin.Instance,
                new Transform3D(new Basis(Vector3.Zero, Vector3.Zero, Vector3.Zero), twin.Standing.Origin));
        }
    }

    private void Show(List<Twin> twins)
    {
        foreach (var twin in twins)
        {
            if (!IsAdopted(twin))
                ShowTwin(twin);
        }
    }

    private static void ShowTwin(Twin twin)
    {
        if (!GodotObject.IsInstanceValid(twin.Node))
            return;
        if (twin.Instance < 0)
        {
            twin.Node.Visible = true;
            // A standalone copy under a prop streamer is asked to stream when it is shown again.
            if (twin.Node is MeshInstance3D mesh && mesh.GetParent() is Engine_PropStreamer streamer)
                streamer.EnsureStreamed(mesh);
            return;
        }
        if (twin.Node is MultiMeshInstance3D mmi && mmi.Multimesh is { } mm
            && twin.Instance < mm.InstanceCount)
        {
            Engine_InstanceUpdates.Note(Engine_InstanceUpdates.Source.TwinDriven);
            // Showing always restores the build-time transform, which discards any transform set
            // by Drive.
            Engine_PropShadow.SetInstanceTransform(mm, twin.Instance, twin.Standing);
            Engine_LevelProps.CoverInstance(mm, twin.Standing);
        }
    }

    /// <summary>Records hidden this reconcile because the live world draws them.</summary>
    public int HiddenForLive { get; private set; }

    /// <summary>Records hidden this reconcile because their layer is deactivated.</summary>
    public int HiddenByLayer { get; private set; }

    /// <summary>Of the layer-hidden records, how many the world says are LIVE.</summary>
    public int GatedButLive { get; private set; }

    /// <summary>Was the layer gate consulted this reconcile.</summary>
    public bool LayerGateRan { get; private set; }

    /// <summary>Records restored so far because nothing hides them any more.</summary>
    public int Restored { get; private set; }

    /// <summary>Restores PENDING: this reconcile saw the record free for the
    /// first time, so its copies await one confirming reconcile instead of
    /// flickering. The hide remains honoured in the meantime.</summary>
    public int RestorePending { get; private set; }

    /// <summary>The layer key of each layered record.</summary>
    private readonly Dictionary<uint, uint> _layerOf = new();
    private readonly HashSet<uint> _alwaysOnLayers = new();

    /// <summary>Copies indexed under a record; place hiding and adoption by
    /// place skip them.</summary>
    private readonly HashSet<(Node3D, int)> _withRecord = new();

    /// <summary>Adopted copies: the drive moves them and the reconcile neither
    /// hides nor restores them until they are released.</summary>
    private readonly HashSet<(Node3D Node, int Instance)> _adopted = new();

    /// <summary>
    /// Records hidden by a claim, a draw, destruction or a layer. Membership here is what Reconcile
    /// restores.
    /// </summary>
    private readonly HashSet<uint> _hidden = new();

    /// <summary>Copies hidden by the place rule — disjoint from the record sets.</summary>
    private readonly HashSet<(Node3D, int)> _hiddenByPlace = new();

    /// <summary>Hidden records seen free once; a second consecutive sighting
    /// restores them.</summary>
    private readonly HashSet<uint> _restorable = new();

    /// <summary>Are the copies of this record hidden by the layer.</summary>
    public bool IsHidden(uint record) => _hidden.Contains(record);

    /// <summary>
    /// Instance is -1 for a standalone node, or the multimesh index otherwise. Standing is the
    /// instance transform local to the MultiMeshInstance3D, or the node's local transform.
    /// </summary>
    private readonly struct Twin
    {
        public Twin(Node3D node, int instance, Transform3D standing)
        {
            Node = node;
            Instance = instance;
            Standing = standing;
        }

        public Node3D Node { get; }
        public int Instance { get; }
        public Transform3D Standing { get; }
    }

    /// <summary>A copy handed to the world.</summary>
    public readonly struct Adoption
    {
        public Adoption(Node3D node, int instance, Transform3D standing)
        {
            Node = node;
            Instance = instance;
            Standing = standing;
        }

        public Node3D Node { get; }
        public int Instance { get; }
        public Transform3D Standing { get; }
    }
}
