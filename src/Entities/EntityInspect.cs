using Godot;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Level;
using Peldelix.Text;

namespace Peldelix.Entities;

/// <summary>
///     The per-database metadata behind the in-editor inspector:
///     <c>properties.bin</c>'s container entries (contents lists,
///     stealing/respawn flags, dig and dive spots), its readable-tag records
///     (book/document/journal/poster text), and its pricing node's fields.
///     Each is keyed on <c>EntityHash</c>, the same key the <c>*.save</c> placement
///     sidecar carries, so metadata attaches straight to the node spawned for it.
/// </summary>
public sealed class EntityInspectData
{
    /// <summary>Container metadata keyed on <c>EntityHash</c>.</summary>
    public Dictionary<uint, EntityContentsInfo> Contents { get; init; } = [];

    /// <summary>Readable-tag (book/document/journal) records.</summary>
    public Dictionary<uint, ReadableInfo> Readables { get; init; } = [];

    /// <summary>Pricing-node field details keyed on <c>EntityHash</c> (usually a building's).</summary>
    public Dictionary<uint, PropertyInfo> Properties { get; init; } = [];

    /// <summary>
    ///     Save placement per asset hash (<c>Transform.Position</c> X/Z/Y), parsed once
    ///     per level pass instead of once per selection.
    /// </summary>
    public Dictionary<uint, Godot.Vector3> Positions { get; init; } = [];

    /// <summary>
    ///     Hashes already bound to a node (<see cref="Engine_EntityInspect.Annotate" />); the
    ///     marker pass skips these so they aren't drawn twice.
    /// </summary>
    public HashSet<uint> BoundToNodes { get; } = [];

    /// <summary>
    ///     Whether the metadata is attached to nodes by
    ///     <see cref="Engine_EntityInspect.Annotate" /> and the full level annotation
    ///     (positions, resolved text) was gathered.
    /// </summary>
    public bool FullMetadata { get; init; } = true;

    /// <summary>Whether any inspector data was found.</summary>
    public bool HasAny => Contents.Count > 0 || Readables.Count > 0 || Properties.Count > 0;

    /// <summary>Whether this hash carries contents, readable text, or pricing data.</summary>
    public bool HasFor(uint hash) =>
        hash != 0 && (Contents.ContainsKey(hash) || Readables.ContainsKey(hash)
            || Properties.ContainsKey(hash));
}

/// <summary>
///     Reads the inspector metadata out of a level's <c>properties.bin</c> /
///     <c>*.save</c> pair and attaches it to the scene built from the same pair.
///     Each query gates on the <c>*.save</c> placement sidecar, which pairs each
///     asset's <c>EntityHash</c> to a <c>Transform.Position</c>, so metadata lands
///     only on placed entities.
/// </summary>
public static class Engine_EntityInspect
{
    /// <summary>
    ///     The <c>"Containers"</c> folder <see cref="BuildMarkers" /> adds to the
    ///     viewer's tree: dig/dive markers are parked under it.
    /// </summary>
    public const string MarkersNodeName = "Containers";

    /// <summary>
    ///     Parses the sibling database pair of <paramref name="level" /> and extracts
    ///     the metadata. Returns null when the files can't be read or hold nothing.
    /// </summary>
    ///
    /// <param name="level"><c>properties.bin</c> or the <c>*.save</c> sidecar.</param>
    /// <param name="read">Virtual-path resolver.</param>
    /// <param name="fullMetadata">
    ///     Whether placement positions and text resolution run (the asset preview's
    ///     full level annotation) or are skipped (the entity viewer's lean path).
    /// </param>
    /// <param name="preloadedSupplemental">
    ///     The cross-database GDB set already parsed, used instead of loading it again.
    ///     Null falls back to the cached set when <paramref name="read" /> is the active
    ///     resolver, or to loading from <paramref name="read" /> otherwise.
    /// </param>
    public static EntityInspectData? Build(
        LevelEntry level, Func<string, byte[]?> read, bool fullMetadata = true,
        IReadOnlyList<GdbView>? preloadedSupplemental = null)
    {
        // A missing or unparsable database returns null before the .save is read.
        byte[]? db = Engine_LevelGdb.TryRead(level, read, out string? dbPath);
        if (db is null || !GdbView.TryParseShared(db, out GdbView view, out _)) return null;

        byte[]? saveBytes = read(Engine_LevelGdb.SiblingWithExtension(dbPath!, ".save"));
        List<KeyValuePair<uint, string>> saved = Engine_GdbSaveMap.Parse(saveBytes);
        // With nothing placed, this returns before any supplemental database is read or built.
        if (saved.Count == 0) return null;   // nothing placed; don't touch the database

        GdbMulti multi;
        // Every branch puts the level's own view first, ahead of the supplemental views.
        if (preloadedSupplemental is { Count: > 0 })
        {
            List<GdbView> views = new(1 + preloadedSupplemental.Count) { view };
            views.AddRange(preloadedSupplemental);
            multi = GdbMulti.Build(views);
        }
        else if (Engine_GameGdb.MatchesActiveResolver(read))
        {
            // Same resolver as the cached supplemental set: reuse it instead of
            // re-reading it per preview.
            List<GdbView> views = Engine_GameGdb.GetSupplementalViews();
            List<GdbView> all   = new(1 + views.Count) { view };
            all.AddRange(views);
            multi = GdbMulti.Build(all);
        }
        else
        {
            List<GdbView> views = new(1 + Engine_LevelProps.SupplementalGdbPaths.Length) { view };
            foreach (string gdbPath in Engine_LevelProps.SupplementalGdbPaths)
            {
                // Each supplemental path is tried as given, then under "data/". One that is
                // unreadable or fails to parse is left out.
                byte[]? supBytes = read(gdbPath) ?? read("data/" + gdbPath);
                if (supBytes is not null && GdbView.TryParseShared(supBytes, out GdbView sup, out _))
                    views.Add(sup);
            }

            multi = GdbMulti.Build(views);
        }
        EntityInspectData data = new()
        {
            Contents   = Engine_EntityContents.Extract(multi, saved, fullMetadata),
            Readables  = Engine_EntityReadables.Extract(multi, saved),
            Properties = Engine_PropertyDetails.Extract(multi, saved),
            FullMetadata = fullMetadata
        };
        if (fullMetadata)
        {
            // Saved Y and Z swap into Godot axes, so a saved (10, 20, 5) sits at (10, 5, 20). Zero
            // hashes are skipped and the first placement of a hash wins.
            foreach (GdbPlacement p in Engine_GdbPlacements.Parse(view, saved))
                if (p.Hash != 0)
                    data.Positions.TryAdd(p.Hash, new Godot.Vector3(p.X, p.Z, p.Y));

            // Resolve item names and readable tags through the shared text bank when
            // present, otherwise through one loaded from the resolver.
            TextBank bank = Engine_BnkTextBankLoader.Shared ?? TextBank.Load(read);
            // Without a loaded bank, item names stay tag-derived and readables get no Texts, so
            // Annotate later sets no readable_text.
            if (bank.Loaded)
            {
                foreach (EntityContentsInfo contents in data.Contents.Values)
                {
                    ResolveItemNames(bank, contents.InitialItems);
                    ResolveItemNames(bank, contents.PotentialItems);
                }

                // ResolvedTags and Texts are appended together, so Texts[i] came from
                // ResolvedTags[i]. Annotate relies on that pairing, and unresolved tags add to
                // neither list.
                foreach (ReadableInfo readable in data.Readables.Values)
                    foreach (uint tag in readable.TagHashes)
                        if (bank.TryLookup(tag, out string text))
                        {
                            readable.ResolvedTags.Add(tag);
                            readable.Texts.Add(text);
                        }

                foreach (PropertyInfo prop in data.Properties.Values)
                {
                    // Zero tags are skipped, and a tag the bank lacks leaves the field as
                    // extracted.
                    if (prop.BuildingNameTag != 0 && bank.TryLookup(prop.BuildingNameTag, out string nameText))
                        prop.DisplayName = nameText;
                    if (prop.BuildingAddressTag != 0 && bank.TryLookup(prop.BuildingAddressTag, out string addr))
                        prop.Address = addr;
                    if (prop.BuildingAnecdotesTag != 0 && bank.TryLookup(prop.BuildingAnecdotesTag, out string anec))
                        prop.Anecdotes = anec;
                    if (prop.BuildingBenefitsTag != 0 && bank.TryLookup(prop.BuildingBenefitsTag, out string ben))
                        prop.Benefits = ben;
                }
            }

            if (!Engine_AppRoot.IsTestHost)
                GD.Print($"[inspect] {level}: containers={data.Contents.Count} " +
                         $"readables={data.Readables.Count} properties={data.Properties.Count} " +
                         $"babel={(bank.Loaded ? bank.TagCount.ToString() : "missing")}");
        }
        else if (!Engine_AppRoot.IsTestHost)
            GD.Print($"[inspect] {level}: containers={data.Contents.Count} " +
                     $"readables={data.Readables.Count} properties={data.Properties.Count} (gameplay lean)");

        // Positions alone do not count, so a level with placements but no contents, readables or
        // pricing yields null.
        return data.HasAny ? data : null;
    }

    /// <summary>
    ///     Attaches <paramref name="hash" />'s metadata to a node as meta keys the
    ///     inspector renders: <c>container_type</c>, <c>silver_keys_needed</c>,
    ///     <c>contents</c> / <c>potential_contents</c>, <c>stealable</c>,
    ///     <c>respawns_once</c>, <c>respawns_repeatedly</c>, <c>respawn_chance</c>,
    ///     <c>dog_can_lead_here</c>, <c>readable_text</c>, and a <c>property</c>
    ///     dictionary (name / address / type / sale price / can rent / benefits /
    ///     anecdotes / the owning building name and further fields).
    /// </summary>
    public static void Annotate(GodotObject node, uint hash, EntityInspectData data)
    {
        // Lean data attaches nothing and binds nothing.
        if (!data.FullMetadata) return;   // the viewer's lean path keeps the raw readables dump
        bool any = false;

        if (data.Contents.TryGetValue(hash, out EntityContentsInfo? contents))
        {
            node.SetMeta("container_type", contents.TypeLabel);
            // A negative count means absent and the key is left off; zero keys is still shown.
            if (contents.SilverKeysNeeded >= 0)
                node.SetMeta("silver_keys_needed", contents.SilverKeysNeeded);
            if (contents.InitialItems.Count > 0)
                node.SetMeta("contents", ItemLines(contents.InitialItems, false));
            if (contents.PotentialItems.Count > 0)
                node.SetMeta("potential_contents",
                             ItemLines(contents.PotentialItems, weighted: true));
            // Flags are stored as ints: negative means absent, and any nonzero value reads as
            // true.
            if (contents.CanBeStolenFrom >= 0)
                node.SetMeta("stealable", contents.CanBeStolenFrom != 0);
            if (contents.CanRespawnItemsOnce >= 0)
                node.SetMeta("respawns_once", contents.CanRespawnItemsOnce != 0);
            if (contents.CanRespawnItemsRepeatedly >= 0)
                node.SetMeta("respawns_repeatedly", contents.CanRespawnItemsRepeatedly != 0);
            if (contents.ChanceOfRespawning >= 0f)
                node.SetMeta("respawn_chance", contents.ChanceOfRespawning);
            if (contents.DogCanLeadTo)
                node.SetMeta("dog_can_lead_here", true);

            any = true;
        }

        // prop is fetched before the readables so that tags already shown in the property
        // dictionary are dropped from readable_text instead of showing twice.
        data.Properties.TryGetValue(hash, out PropertyInfo? prop);

        if (data.Readables.TryGetValue(hash, out ReadableInfo? readable) && readable.Texts.Count > 0)
        {
            List<string> lines = new(readable.Texts.Count);
            for (int i = 0; i < readable.Texts.Count; i++)
            {
                // A text with no paired tag gets 0, which never counts as a building tag, so it is
                // always kept.
                uint tag = i < readable.ResolvedTags.Count ? readable.ResolvedTags[i] : 0;
                bool identity = prop is not null && tag != 0 && (tag == prop.BuildingNameTag ||
                                                                 tag == prop.BuildingAddressTag ||
                                                                 tag == prop.BuildingAnecdotesTag ||
                                                                 tag == prop.BuildingBenefitsTag);
                if (!identity) lines.Add(readable.Texts[i]);
            }

            // When every line was a building tag, no readable_text is set and the readable alone
            // does not mark the hash bound.
            if (lines.Count > 0)
            {
                node.SetMeta("readable_text", lines.ToArray());
                any = true;
            }
        }

        if (data.Properties.TryGetValue(hash, out PropertyInfo? propInfo))
        {
            // One "property" dictionary holding the building's whole section.
            Godot.Collections.Dictionary info = new();
            if (propInfo.DisplayName.Length > 0) info["Name"] = propInfo.DisplayName;
            if (propInfo.Address.Length > 0) info["Address"] = propInfo.Address;
            if (propInfo.BuildingTypeName.Length > 0) info["Type"] = propInfo.BuildingTypeName;
            if (propInfo.BasicSalePrice >= 0) info["Sale price"] = propInfo.BasicSalePrice;
            if (propInfo.CanRent >= 0) info["Can rent"] = propInfo.CanRent != 0 ? "Yes" : "No";
            if (propInfo.Benefits.Length > 0) info["Benefits"] = propInfo.Benefits;
            if (propInfo.Anecdotes.Length > 0) info["Anecdotes"] = propInfo.Anecdotes;

            // The further rows appended after the curated economics above.
            info["Building"] = propInfo.BuildingEntityName;
            // Raw fields come last, so one sharing a curated key such as "Name" replaces it.
            foreach (KeyValuePair<string, string> field in propInfo.Fields) info[field.Key] = field.Value;

            node.SetMeta("property", info);
            GC.KeepAlive(info);
            any = true;
        }

        // Only a hash that received at least one key counts as bound.
        if (any) data.BoundToNodes.Add(hash);
    }

    /// <summary>
    ///     Markers for dig/dive spots that didn't bind to any node: a small
    ///     brown or blue box at the saved position. Returns null when there are none.
    /// </summary>
    public static Node3D? BuildMarkers(EntityInspectData data)
    {
        // Under a "Containers" folder in the viewer's tree.
        Engine_EditorMarkers root = new() { Name = MarkersNodeName };
        HashSet<string> used = [];
        foreach ((uint hash, EntityContentsInfo info) in data.Contents)
        {
            if (!info.IsDigSpot && !info.IsDiveSpot) continue;
            // Annotate on the scene nodes must run before this pass for this skip to work.
            if (data.BoundToNodes.Contains(hash)) continue;   // already on a decoded node
            // Positions is filled only on the full path, so the lean path never produces markers.
            if (!data.Positions.TryGetValue(hash, out Godot.Vector3 pos)) continue;

            // A spot flagged both dig and dive is drawn brown.
            Color color = info.IsDigSpot ? new Color(0.55f, 0.38f, 0.2f)   // brown
                                         : new Color(0.25f, 0.55f, 0.95f); // blue

            MeshInstance3D marker = new()
            {
                Name = UniqueName(used, info.EntityName.Length > 0 ? info.EntityName : info.TypeLabel),
                Mesh = new BoxMesh { Size = new Godot.Vector3(0.45f, 0.45f, 0.45f) },
                MaterialOverride = new StandardMaterial3D
                {
                    AlbedoColor = color,
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
                },
                Position = pos,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };
            // Annotate always marks a dig or dive hash bound here, since it has a Contents entry.
            // Calling BuildMarkers again on the same data therefore yields no markers.
            Annotate(marker, hash, data);
            root.AddChild(marker);
        }

        if (root.GetChildCount() == 0)
        {
            // An empty folder is freed instead of returned.
            root.QueueFree();
            return null;
        }

        return root;
    }

    // --- Babel resolution / display helpers ----------------------------------------------------------

    /// <summary>
    ///     Replaces each item's tag-derived <see cref="ContentsItem.DisplayName" />
    ///     with its Babel string where one resolves (recursing into random choices).
    /// </summary>
    ///
    /// <param name="bank">The loaded Babel table.</param>
    /// <param name="items">Items to resolve (mutated in place).</param>
    private static void ResolveItemNames(TextBank bank, List<ContentsItem> items)
    {
        foreach (ContentsItem item in items)
        {
            // An empty resolved string keeps the existing display name.
            if (item.NameTagHash != 0 && bank.TryLookup(item.NameTagHash, out string name) && name.Length > 0)
                item.DisplayName = name;
            // Choices are resolved recursively, to any depth.
            if (item.RandomChoices.Count > 0)
                ResolveItemNames(bank, item.RandomChoices);
        }
    }

    /// <summary>
    ///     Display lines for a contents list, random choices indented under their
    ///     prize, money drops tagged, and (<paramref name="weighted" />) each
    ///     weighted slot's drop odds appended.
    /// </summary>
    ///
    /// <param name="items">Resolved items.</param>
    /// <param name="weighted">Whether the list is a weighted-random potential one.</param>
    private static string[] ItemLines(List<ContentsItem> items, bool weighted)
    {
        List<string> lines = new(items.Count);
        foreach (ContentsItem item in items)
        {
            // Fallback order is the resolved name, then the tag stem, then the entry label, with
            // the latter two prettified.
            string line = item.DisplayName.Length > 0
                          ? item.DisplayName
                          : PrettyTag(item.NameTag.Length > 0 ? item.NameTag : item.EntryLabel);
            // Negative Money means no money drop.
            if (item.Money >= 0) line += $" ({item.Money} gold)";
            if (weighted)
            {
                // The drop odds and the slot's chapter/furniture gates (when it becomes eligible).
                List<string> bits = [];
                // A weight of 0.33333 prints as "weight 0.333".
                if (item.Weight >= 0) bits.Add($"weight {item.Weight:0.###}");
                // A missing minimum prints as 0 and a missing maximum as "?". MinChapter -1 with
                // MaxChapter 3 gives "chapter 0-3", and 2 with -1 gives "chapter 2-?".
                if (item.MinChapter >= 0 || item.MaxChapter >= 0)
                    bits.Add($"chapter {Math.Max(item.MinChapter, 0):0.#}" +
                             "-" + (item.MaxChapter >= 0 ? item.MaxChapter.ToString("0.#") : "?"));
                if (item.MinFurnitureRating >= 0 || item.MaxFurnitureRating >= 0)
                    bits.Add($"furniture {Math.Max(item.MinFurnitureRating, 0):0.#}" +
                             "-" + (item.MaxFurnitureRating >= 0
                                        ? item.MaxFurnitureRating.ToString("0.#") : "?"));
                if (bits.Count > 0) line += " [" + string.Join(", ", bits) + "]";
            }

            lines.Add(line);
            foreach (ContentsItem choice in item.RandomChoices)
            {
                string sub = choice.DisplayName.Length > 0
                             ? choice.DisplayName
                             : PrettyTag(choice.NameTag.Length > 0 ? choice.NameTag : choice.EntryLabel);
                if (choice.Money >= 0) sub += $" ({choice.Money} gold)";
                if (choice.Weight >= 0) sub += $" [weight {choice.Weight:0.###}]";
                // Choices sit under their prize, indented four spaces with a dash.
                lines.Add("    - " + sub);
            }
        }

        return lines.ToArray();
    }

    /// <summary>
    ///     Render-only display form of a Babel tag stem:
    ///     "INV_ITEM_FOOD_ICECREAM_VANILLA" becomes
    ///     "Food Icecream Vanilla". Stems already carrying mixed case and no
    ///     underscore pass through unchanged.
    /// </summary>
    ///
    /// <param name="tag">A bare tag stem.</param>
    public static string PrettyTag(string tag)
    {
        // Only the first matching prefix is stripped, and only when text remains after it, so a
        // bare "OBJECT_" stays.
        foreach (string prefix in new[] { "INV_ITEM_", "OBJECT_", "TEXT_" })
            if (tag.Length > prefix.Length && tag.StartsWith(prefix, StringComparison.Ordinal))
            {
                tag = tag[prefix.Length..];
                break;
            }

        // "OBJECT_OLD_LANTERN_NAME" ends up as "Old Lantern".
        if (tag.EndsWith("_NAME", StringComparison.Ordinal))
            tag = tag[..^"_NAME".Length];

        // An underscore forces the conversion even when lowercase is present, so "old_lantern"
        // becomes "Old Lantern".
        bool upperOnly = tag.Contains('_');
        if (!upperOnly)
        {
            upperOnly = true;
            foreach (char c in tag)
                if (char.IsLower(c)) { upperOnly = false; break; }
        }

        // Mixed case without underscores is returned after prefix and suffix stripping. "LANTERN"
        // becomes "Lantern", and an empty stem comes back empty.
        if (!upperOnly) return tag;

        char[] chars = tag.ToCharArray();
        bool   start = true;
        for (int i = 0; i < chars.Length; i++)
            if (chars[i] == '_')
            {
                chars[i] = ' ';
                start    = true;
            }
            else
            {
                // Invariant casing keeps the result independent of the current culture.
                chars[i] =  start ? char.ToUpperInvariant(chars[i]) : char.ToLowerInvariant(chars[i]);
                start    =  false;
            }

        return new string(chars);
    }

    /// <summary>
    ///     A node name derived from a display label, sanitized for the separators
    ///     Godot's node paths reserve, and kept unique within the markers folder.
    /// </summary>
    ///
    /// <param name="used">Names already assigned.</param>
    /// <param name="name">Preferred label.</param>
    private static string UniqueName(HashSet<string> used, string name)
    {
        // These characters would break node names or paths in Godot, so they become '_'.
        foreach (char bad in new[] { '.', ':', '@', '/', '"', '%' })
            name = name.Replace(bad, '_');

        // An empty label falls back to "Container".
        if (name.Length == 0) name = "Container";
        string result = name;
        int    n      = 2;
        // Duplicates get a counter starting at 2, giving "Chest", "Chest_2", "Chest_3".
        while (!used.Add(result))
            result = $"{name}_{n++}";

        return result;
    }
}
