/*
 * Records edits to a save map as a patch: per-layer load overrides and entity upserts, plus a set
 * of removed record hashes, and turns it to and from XML. UpsertEntity and RemoveEntity keep each
 * hash in at most one place, either one layer's upsert list or the removed set. SerializeToXml
 * writes a SavePatch root with Layer elements and then Removed elements, each hash as 0x plus
 * eight uppercase hex digits. Parse reads that layout back, merging Layer elements that share a
 * name.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Peldelix.Core;

namespace Peldelix.Gdb;

public sealed class SaveMapLayerPatch
{
    public string LayerTag { get; set; } = string.Empty;
    public string LayerName { get; set; } = string.Empty;

    /// <summary>
    /// null = do not write a layer-level load override. Unknown is not written either.
    /// AlwaysOn/InitiallyOn/InitiallyOff are written as the layer's load attribute.
    /// </summary>
    public GdbSaveLoadState? LoadOverride { get; set; }

    /// <summary>Tuples of (recordHash, entityName-if-known). Name MAY be empty.</summary>
    public List<(uint recordHash, string entityName)> UpsertedEntities { get; } = new();

    public SaveMapLayerPatch()
    {
    }

    public SaveMapLayerPatch(string layerTag, string layerName, GdbSaveLoadState? loadOverride = null)
    {
        LayerTag = layerTag;
        LayerName = layerName;
        LoadOverride = loadOverride;
    }
}

public sealed class SaveMapPatch
{
    public List<SaveMapLayerPatch> Layers { get; } = new();
    public HashSet<uint> RemovedEntities { get; } = new();

    /// <summary>
    /// A layer holding only a tag or name counts as empty, matching SerializeToXml, which skips
    /// such layers.
    /// </summary>
    public bool IsEmpty =>
        RemovedEntities.Count == 0 &&
        Layers.All(l => !l.LoadOverride.HasValue && l.UpsertedEntities.Count == 0);

    public SaveMapLayerPatch GetOrCreateLayer(string layerName, string? layerTag = null)
    {
        // Blank or whitespace names fold into DefaultLayer, and the lookup ignores case.
        if (string.IsNullOrWhiteSpace(layerName)) layerName = "DefaultLayer";
        var existing = Layers.FirstOrDefault(l => string.Equals(l.LayerName, layerName, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // A tag given later only fills an empty tag; an existing tag is never replaced.
            if (string.IsNullOrEmpty(existing.LayerTag) && !string.IsNullOrEmpty(layerTag)) existing.LayerTag = layerTag;
            return existing;
        }

        var hash = Engine_GameHash.Fnv1(layerName);
        var newLayer = new SaveMapLayerPatch(
            layerTag: !string.IsNullOrWhiteSpace(layerTag) ? layerTag : (layerName.Equals("DefaultLayer", StringComparison.OrdinalIgnoreCase) ? "id_5A4CBED4" : $"id_{hash:X8}"),
            layerName: layerName);
        Layers.Add(newLayer);
        return newLayer;
    }

    /// <summary>
    /// Adds or updates an entity inside a layer, taking it out of any other layer and the removed set.
    /// A zero RecordHash is ignored. If the layer does not exist yet it is created with an appropriate LayerTag.
    /// </summary>
    public void UpsertEntity(string layerName, uint recordHash, string entityName, string? layerTag = null)
    {
        if (recordHash == 0) return;
        // The hash is cleared from every layer before being added to the target, so moving an
        // entity from layer A to layer B leaves it only in B.
        RemovedEntities.Remove(recordHash);
        foreach (var l in Layers)
        {
            l.UpsertedEntities.RemoveAll(e => e.recordHash == recordHash);
        }

        var layer = GetOrCreateLayer(layerName, layerTag);
        layer.UpsertedEntities.Add((recordHash, entityName ?? string.Empty));
    }

    public void RemoveEntity(uint recordHash)
    {
        if (recordHash == 0) return;
        foreach (var l in Layers)
            l.UpsertedEntities.RemoveAll(e => e.recordHash == recordHash);
        // Removal holds until a later UpsertEntity takes the hash back out of this set.
        RemovedEntities.Add(recordHash);
    }

    public string SerializeToXml()
    {
        var root = new XElement("SavePatch", new XAttribute("version", "1"));
        foreach (var layer in Layers)
        {
            // A layer whose LoadOverride is Unknown still passes this check and is written, but
            // without a load attribute.
            if (!layer.LoadOverride.HasValue && layer.UpsertedEntities.Count == 0) continue;
            var tag = !string.IsNullOrWhiteSpace(layer.LayerTag)
                ? layer.LayerTag
                : (layer.LayerName.Equals("DefaultLayer", StringComparison.OrdinalIgnoreCase) ? "id_5A4CBED4" : $"id_{Engine_GameHash.Fnv1(layer.LayerName):X8}");
            var xLayer = new XElement("Layer",
                new XAttribute("tag", tag),
                new XAttribute("name", layer.LayerName));
            if (layer.LoadOverride.HasValue && layer.LoadOverride.Value != GdbSaveLoadState.Unknown)
                xLayer.Add(new XAttribute("load", layer.LoadOverride.Value.ToXmlAttribute()));

            foreach (var (hash, name) in layer.UpsertedEntities)
            {
                // The hash becomes the element text, so 0xABC is written as 0x00000ABC.
                xLayer.Add(new XElement("Entity",
                    new XAttribute("name", name ?? string.Empty),
                    $"0x{hash:X8}"));
            }
            root.Add(xLayer);
        }

        // Sorted ascending so the same set always gives the same output, whatever the HashSet
        // order.
        foreach (var hash in RemovedEntities.OrderBy(h => h))
            root.Add(new XElement("Removed", $"0x{hash:X8}"));

        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        // StringWriter reports UTF-16 by default, which XDocument would put into the declaration;
        // this subclass makes it say utf-8.
        using var writer = new Utf8StringWriter();
        doc.Save(writer);
        return writer.ToString();
    }

    public byte[] SerializeToUtf8() => Encoding.UTF8.GetBytes(SerializeToXml());

    public static SaveMapPatch Parse(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0) return new SaveMapPatch();
        return Parse(Encoding.UTF8.GetString(bytes));
    }

    public static SaveMapPatch Parse(string xml)
    {
        var patch = new SaveMapPatch();
        if (string.IsNullOrWhiteSpace(xml)) return patch;
        try
        {
            var doc = XDocument.Parse(xml);
            var root = doc.Root;
            if (root is null) return patch;

            foreach (var xLayer in root.Elements("Layer"))
            {
                var tag = (string?)xLayer.Attribute("tag") ?? string.Empty;
                // A missing name falls back to DefaultLayer, and an empty tag lets
                // GetOrCreateLayer derive one.
                var name = (string?)xLayer.Attribute("name") ?? "DefaultLayer";
                var loadRaw = (string?)xLayer.Attribute("load");
                GdbSaveLoadState? loadOverride = null;
                if (!string.IsNullOrEmpty(loadRaw))
                {
                    var parsed = GdbSaveLoadStateExtensions.ParseLoadState(loadRaw);
                    // A load value that parses to Unknown, such as a misspelling, sets no
                    // override, so one set by an earlier Layer element of the same name is kept.
                    if (parsed != GdbSaveLoadState.Unknown) loadOverride = parsed;
                }

                var patchLayer = patch.GetOrCreateLayer(name, tag);
                if (loadOverride.HasValue) patchLayer.LoadOverride = loadOverride;

                foreach (var xEntity in xLayer.Elements("Entity"))
                {
                    var nameAttr = (string?)xEntity.Attribute("name") ?? string.Empty;
                    var raw = xEntity.Value;
                    if (!TryParseHexHash(raw, out var hash)) continue;
                    // Zero hashes are skipped, as UpsertEntity and RemoveEntity also do.
                    if (hash == 0) continue;
                    // Duplicates are dropped only within this layer and the removed set is not
                    // consulted, so unlike UpsertEntity a hash read here can sit in several layers
                    // or in both a layer and RemovedEntities.
                    patchLayer.UpsertedEntities.RemoveAll(e => e.recordHash == hash);
                    patchLayer.UpsertedEntities.Add((hash, nameAttr));
                }
            }

            foreach (var xRemoved in root.Elements("Removed"))
            {
                if (!TryParseHexHash(xRemoved.Value, out var hash)) continue;
                if (hash == 0) continue;
                patch.RemovedEntities.Add(hash);
            }
        }
        catch
        {
            // Malformed XML: the caller gets whatever was parsed before the error.
        }
        return patch;
    }

    private static bool TryParseHexHash(string? raw, out uint hash)
    {
        hash = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // For example " 0x1A2b " is trimmed and loses its prefix, leaving "1A2b", which parses to
        // 0x1A2B; a value above 0xFFFFFFFF returns false.
        var span = raw.Trim().AsSpan();
        if (span.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) span = span[2..];
        return uint.TryParse(span, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hash);
    }

    private sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
