/*
 * Scans a UTF-8 save's XML text by hand, tag by tag, to find entities and the layers that gate
 * them. A layer is any element carrying a load attribute; while one is open, the Entity elements
 * that follow belong to it, and a closing tag matching its name ends that scope. ParseEntities
 * keeps only entities in layers whose load is AlwaysOn or InitiallyOn, and Parse reduces them to
 * record and name pairs. ParseDocument keeps every layer and entity in a GdbSaveDocument for
 * rewriting. Both scanners fill a SaveLayerStats as they go, and opening a layer replaces the
 * current scope rather than nesting in it.
 */
namespace Peldelix.Gdb;

/// <summary>
/// Counters filled by both scanners; Layers always equals LayersOn plus LayersOff.
/// </summary>
public sealed class SaveLayerStats
{
    public int Layers { get; set; }

    /// <summary><c>load="AlwaysOn"</c> or <c>"InitiallyOn"</c> — the only load values that spawn.</summary>
    public int LayersOn { get; set; }

    public int LayersOff { get; set; }

    /// <summary>
    /// Entities actually reported; an entity skipped for a missing name, closing tag or 0x value is
    /// counted nowhere.
    /// </summary>
    public int Entities { get; set; }

    /// <summary>Entities inside a layer that does not spawn — file present, entity dormant.</summary>
    public int Gated { get; set; }

    /// <summary>
    /// Entity elements met while no layer scope was open.
    /// </summary>
    public int Unlayered { get; set; }

    public override string ToString()
        => $"layers={Layers} (on={LayersOn} off={LayersOff}) entities={Entities} " +
           $"gated={Gated} unlayered={Unlayered}";
}

/// <summary>
/// Record is the hex value read after 0x in the entity body, LayerHash is the Fnv1 hash of the
/// layer's name (0 without one), and LayerAlwaysOn is true only when load is exactly "AlwaysOn".
/// </summary>
public readonly record struct SaveEntity(
    uint Record, string Name, uint LayerHash, bool LayerAlwaysOn);

/// <summary>
/// Reads a default <c>.gsv</c> save: a named XML document that declares its own
/// layers, each with a <c>load</c> value saying whether its entities spawn.
/// </summary>
public static class Engine_GdbSaveMap
{
    /// <summary>
    /// Save-file <c>load</c> values that spawn their entities. Everything else
    /// leaves the entity dormant.
    /// </summary>
    private static readonly string[] LoadValuesThatSpawn = { "AlwaysOn", "InitiallyOn" };

    /// <summary>Records and names of the entities that spawn.</summary>
    public static List<KeyValuePair<uint, string>> Parse(byte[] saveBytes)
        => Parse(saveBytes, out _);

    /// <summary>As above, reporting how many layers and entities were seen.</summary>
    public static List<KeyValuePair<uint, string>> Parse(byte[] saveBytes, out SaveLayerStats stats)
    {
        List<SaveEntity> entities = ParseEntities(saveBytes, out stats);
        var result = new List<KeyValuePair<uint, string>>(entities.Count);
        // The discard patterns drop the layer fields.
        foreach ((uint record, string name, _, _) in entities)
        {
            result.Add(new KeyValuePair<uint, string>(record, name));
        }

        return result;
    }

    public static List<SaveEntity> ParseEntities(byte[] saveBytes, out SaveLayerStats stats)
    {
        stats = new SaveLayerStats();
        var hashes = new List<SaveEntity>();
        // Null or empty input yields an empty list with all counters at zero.
        if (saveBytes == null || saveBytes.Length == 0) return hashes;

        // The save declares its own layers and which of them spawn at load —
        // walk the XML so only entities of spawning layers are reported.
        string xml = System.Text.Encoding.UTF8.GetString(saveBytes);
        // State of the open layer scope; an empty layerTag means no layer is open.
        string layerTag = string.Empty;
        bool layerSpawns = false;
        uint layerHash = 0;
        bool layerAlwaysOn = false;
        int pos = 0;
        while (true)
        {
            int open = xml.IndexOf('<', pos);
            // A '<' as the final character, or one with no later '>', ends the scan.
            if (open < 0 || open + 1 >= xml.Length) break;
            int close = xml.IndexOf('>', open + 1);
            if (close < 0) break;
            // A closing tag is compared with the open layer's tag over that tag's length; on a
            // match the scope and its state are reset.
            if (xml[open + 1] == '/')
            {
                if (layerTag.Length != 0 &&
                    string.CompareOrdinal(xml, open + 2, layerTag, 0, layerTag.Length) == 0)
                {
                    layerTag = string.Empty;
                    layerSpawns = false;
                    layerHash = 0;
                    layerAlwaysOn = false;
                }

                pos = close + 1;
                continue;
            }

            char head = xml[open + 1];
            // Comments, doctype and processing instructions are skipped up to their first '>'.
            if (head == '!' || head == '?')
            {
                pos = close + 1;
                continue;
            }

            // The tag name ends at whitespace, '/' or the '>'; e.g. <Layer name=...> gives "Layer"
            // and <Entity/> gives "Entity".
            int nameEnd = open + 1;
            while (nameEnd < close && !char.IsWhiteSpace(xml[nameEnd]) && xml[nameEnd] != '/') nameEnd++;
            string tag = xml.Substring(open + 1, nameEnd - (open + 1));
            ReadOnlySpan<char> attrs = xml.AsSpan(nameEnd, close - nameEnd);
            // ReadEntity returns the position after </Entity>, so the entity's child elements are
            // never seen as tags here.
            if (tag.Equals("Entity", StringComparison.Ordinal))
            {
                pos = ReadEntity(xml, open, close, hashes, stats,
                    layerTag, layerSpawns, layerHash, layerAlwaysOn);
                continue;
            }

            // Only this tag's attribute text is searched; any element other than Entity with a
            // load attribute counts as a layer.
            int loadAt = attrs.IndexOf("load=\"".AsSpan(), StringComparison.Ordinal);
            if (loadAt >= 0)
            {
                int valueStart = nameEnd + loadAt + "load=\"".Length;
                int valueEnd = xml.IndexOf('"', valueStart);
                // A value whose closing quote lies past this tag reads as empty, which counts as a
                // layer that does not spawn.
                string load = valueEnd >= 0 && valueEnd <= close
                    ? xml.Substring(valueStart, valueEnd - valueStart)
                    : string.Empty;
                stats.Layers++;
                // Matching is exact and case-sensitive.
                bool spawns = Array.IndexOf(LoadValuesThatSpawn, load) >= 0;
                if (spawns) stats.LayersOn++; else stats.LayersOff++;
                // Self-closing layers declare no entities, so they do not open
                // a scope.
                if (xml[close - 1] != '/')
                {
                    // Opening another layer before this one closes replaces it, so scopes never
                    // nest.
                    layerTag = tag;
                    layerSpawns = spawns;
                    layerHash = LayerKey(xml, nameEnd, close);
                    layerAlwaysOn = load.Equals("AlwaysOn", StringComparison.Ordinal);
                }
            }

            pos = close + 1;
        }

        return hashes;
    }

    /// <summary>
    /// Hash of the layer's <c>name</c> attribute, or 0 when it has none.
    /// </summary>
    private static uint LayerKey(string xml, int attributesStart, int close)
    {
        // The name attribute is searched from the end of the tag name and accepted only if it
        // begins inside this tag.
        int nameAt = xml.IndexOf("name=\"", attributesStart, StringComparison.Ordinal);
        if (nameAt < 0 || nameAt > close) return 0;
        nameAt += "name=\"".Length;
        int nameEnd = xml.IndexOf('"', nameAt);
        if (nameEnd < 0 || nameEnd > close) return 0;
        // Hashes the text between the quotes; a name whose closing quote lies past the tag gives
        // 0.
        return Peldelix.Core.Engine_GameHash.Fnv1(xml[nameAt..nameEnd]);
    }

    private static int ReadEntity(string xml, int open, int close, List<SaveEntity> entries,
        SaveLayerStats stats, string layerTag, bool layerSpawns, uint layerHash, bool layerAlwaysOn)
    {
        // The next </Entity> after the opening tag bounds the body; without one, scanning resumes
        // right after the opening tag.
        int end = xml.IndexOf("</Entity>", close, StringComparison.Ordinal);
        int next = end < 0 ? close + 1 : end + "</Entity>".Length;
        // Unlayered and gated entities are counted before any parsing, so they are counted even
        // when they lack a name or value.
        if (layerTag.Length == 0)
        {
            stats.Unlayered++;
            return next;
        }

        if (!layerSpawns)
        {
            stats.Gated++;
            return next;
        }

        // The name is searched from the tag's start and must begin within the opening tag; without
        // a name or a closing tag the entity is dropped uncounted.
        int nameAt = xml.IndexOf("name=\"", open, StringComparison.Ordinal);
        if (nameAt < 0 || nameAt > close) return next;
        nameAt += "name=\"".Length;
        int nameEnd = xml.IndexOf('"', nameAt);
        if (nameEnd < 0 || end < 0) return next;
        string name = xml[nameAt..nameEnd];

        // The record is read from the first 0x between the opening tag and </Entity>.
        int hashAt = xml.IndexOf("0x", close, StringComparison.Ordinal);
        if (hashAt < 0 || hashAt > end) return next;
        uint hash = 0;
        // Every hex digit up to </Entity> is shifted in and any other character is skipped, so
        // "0x00A1F3</Entity>" gives 0xA1F3; past eight digits the high ones shift out.
        for (int i = hashAt + 2; i < end; i++)
        {
            char hc = xml[i];
            int digit;
            if (hc >= '0' && hc <= '9') digit = hc - '0';
            else if (hc >= 'A' && hc <= 'F') digit = hc - 'A' + 10;
            else if (hc >= 'a' && hc <= 'f') digit = hc - 'a' + 10;
            else continue;
            hash = (hash << 4) | (uint)digit;
        }

        // Only entities that reach this point count toward Entities.
        entries.Add(new SaveEntity(hash, name, layerHash, layerAlwaysOn));
        stats.Entities++;
        return next;
    }

    // ------------------------------------------------- the whole document

    /// <summary>
    /// Every layer and every entity in the save, with their <see cref="GdbSaveLoadState"/> —
    /// for tools that rewrite the file, as opposed to <see cref="Parse(byte[])"/>, which
    /// reports only what spawns.
    /// </summary>
    public static GdbSaveDocument ParseDocument(byte[] saveBytes)
        => ParseDocument(saveBytes, out _);

    /// <inheritdoc cref="ParseDocument(byte[])"/>
    public static GdbSaveDocument ParseDocument(byte[] saveBytes, out SaveLayerStats stats)
    {
        stats = new SaveLayerStats();
        var document = new GdbSaveDocument();
        // Null or empty input gives an empty document with zero counters, and RebuildIndices is
        // not called for it.
        if (saveBytes == null || saveBytes.Length == 0) return document;

        string xml = System.Text.Encoding.UTF8.GetString(saveBytes);
        // The open layer scope, or null; Entity elements are attached to it.
        GdbSaveLayer? layer = null;
        int pos = 0;
        while (true)
        {
            int open = xml.IndexOf('<', pos);
            if (open < 0 || open + 1 >= xml.Length) break;
            int close = xml.IndexOf('>', open + 1);
            if (close < 0) break;

            if (xml[open + 1] == '/')
            {
                // Same closing rule as ParseEntities, clearing the open layer.
                if (layer != null && layer.LayerTag.Length != 0 &&
                    string.CompareOrdinal(xml, open + 2, layer.LayerTag, 0, layer.LayerTag.Length) == 0)
                {
                    layer = null;
                }

                pos = close + 1;
                continue;
            }

            char head = xml[open + 1];
            if (head == '!' || head == '?')
            {
                pos = close + 1;
                continue;
            }

            int nameEnd = open + 1;
            while (nameEnd < close && !char.IsWhiteSpace(xml[nameEnd]) && xml[nameEnd] != '/') nameEnd++;
            string tag = xml.Substring(open + 1, nameEnd - (open + 1));

            // Save and Level only set document metadata, so a load attribute on them is never read
            // as a layer.
            if (tag.Equals("Save", StringComparison.Ordinal))
            {
                string format = ReadAttribute(xml, nameEnd, close, "version=\"");
                if (format.Length != 0) document.SaveVersion = format;
            }
            else if (tag.Equals("Level", StringComparison.Ordinal))
            {
                string levelName = ReadAttribute(xml, nameEnd, close, "name=\"");
                if (levelName.Length != 0) document.LevelName = levelName;
                string levelFormat = ReadAttribute(xml, nameEnd, close, "version=\"");
                if (levelFormat.Length != 0) document.LevelVersion = levelFormat;
            }
            else if (tag.Equals("Entity", StringComparison.Ordinal))
            {
                pos = ReadDocumentEntity(xml, open, close, layer, stats);
                continue;
            }
            else
            {
                // Any other element with a non-empty load value becomes a layer.
                string load = ReadAttribute(xml, nameEnd, close, "load=\"");
                if (load.Length != 0)
                {
                    string layerName = ReadAttribute(xml, nameEnd, close, "name=\"");
                    // The load text is mapped to a GdbSaveLoadState, and SpawnsByDefault on that
                    // state picks the on or off counter.
                    var state = GdbSaveLoadStateExtensions.ParseLoadState(load);
                    stats.Layers++;
                    if (GdbSaveLoadStateExtensions.SpawnsByDefault(state)) stats.LayersOn++; else stats.LayersOff++;
                    var created = new GdbSaveLayer(tag, layerName, state);
                    // Every layer is kept, self-closing ones too, although those can hold no
                    // entities.
                    document.Layers.Add(created);
                    // Self-closing layers declare no entities, so they do not
                    // open a scope.
                    if (xml[close - 1] != '/') layer = created;
                }
            }

            pos = close + 1;
        }

        // Runs once, after all layers and their entities are added.
        document.RebuildIndices();
        return document;
    }

    /// <summary>
    /// Returns the quoted value of the first attrPrefix found from start, or empty when it begins
    /// past close or its closing quote lies beyond it; callers therefore treat an empty value and a
    /// missing attribute alike.
    /// </summary>
    private static string ReadAttribute(string xml, int start, int close, string attrPrefix)
    {
        int at = xml.IndexOf(attrPrefix, start, StringComparison.Ordinal);
        if (at < 0 || at > close) return string.Empty;
        int valueStart = at + attrPrefix.Length;
        int valueEnd = xml.IndexOf('"', valueStart);
        return valueEnd >= 0 && valueEnd <= close ? xml.Substring(valueStart, valueEnd - valueStart) : string.Empty;
    }

    /// <summary>
    /// Unlike ReadEntity, this keeps entities of layers that do not spawn, splitting the count into
    /// Entities and Gated by the layer's SpawnsByDefault.
    /// </summary>
    private static int ReadDocumentEntity(string xml, int open, int close,
        GdbSaveLayer? currentLayer, SaveLayerStats stats)
    {
        int end = xml.IndexOf("</Entity>", close, StringComparison.Ordinal);
        int next = end < 0 ? close + 1 : end + "</Entity>".Length;
        if (currentLayer == null)
        {
            stats.Unlayered++;
            return next;
        }

        // An entity with an empty or missing name, or no </Entity>, is dropped without being
        // counted.
        string name = ReadAttribute(xml, open, close, "name=\"");
        if (name.Length == 0 || end < 0) return next;

        int hashAt = xml.IndexOf("0x", close, StringComparison.Ordinal);
        if (hashAt < 0 || hashAt > end) return next;
        uint hash = 0;
        // Hex parsing matches ReadEntity: digits shift in and other characters are skipped.
        for (int i = hashAt + 2; i < end; i++)
        {
            char hc = xml[i];
            int digit;
            if (hc >= '0' && hc <= '9') digit = hc - '0';
            else if (hc >= 'A' && hc <= 'F') digit = hc - 'A' + 10;
            else if (hc >= 'a' && hc <= 'f') digit = hc - 'a' + 10;
            else continue;
            hash = (hash << 4) | (uint)digit;
        }

        // The entity copies the layer's tag, name, hash and load state as they are when it is
        // read.
        var entityEntry = new GdbSaveEntityEntry(
            hash, name, currentLayer.LayerTag, currentLayer.LayerName, currentLayer.LayerHash, currentLayer.LoadState);
        currentLayer.Entities.Add(entityEntry);
        if (currentLayer.SpawnsByDefault) stats.Entities++; else stats.Gated++;
        return next;
    }
}
