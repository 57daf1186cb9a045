/*
 * Merges mod-supplied map save patches into the base `.save.tu` documents and mounts the results
 * as virtual files. Apply collects patches from mod packages or loose directories and groups them
 * by normalized path without its last three characters. For each group it reads the base bytes,
 * parses them, applies the patches in collection order, serializes the result back to XML and
 * registers it. ApplyPatches works on a copy. Each patch first removes entities from every layer,
 * then creates or retags layers and moves upserted entities into them, so later patches override
 * earlier ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Mods;

namespace Peldelix.Gdb
{
    /// <summary>
    /// Overlay composition for <c>.save.tu</c> map gdb assets. Applies unioned
    /// <see cref="SaveMapPatch"/> records over vanilla documents within one normalized save stem.
    /// </summary>
    public static class SaveMapCompositor
    {
        public static GdbSaveDocument ApplyPatches(GdbSaveDocument baseDoc, IEnumerable<SaveMapPatch> patches)
        {
            // Works on a copy so the parsed base document's layer lists are not changed. Entries
            // are replaced through with-expressions rather than modified in place.
            GdbSaveDocument merged = CloneDocument(baseDoc);
            foreach (SaveMapPatch? patch in patches)
            {
                if (patch == null || patch.IsEmpty)
                    continue;

                // Removals run across all layers before this patch's layer edits. An entity that
                // the same patch both removes and upserts therefore ends up present.
                if (patch.RemovedEntities.Count > 0)
                {
                    foreach (GdbSaveLayer layer in merged.Layers)
                        layer.Entities.RemoveAll(e => patch.RemovedEntities.Contains(e.RecordHash));
                }

                foreach (SaveMapLayerPatch layerPatch in patch.Layers)
                {
                    if (string.IsNullOrWhiteSpace(layerPatch.LayerName))
                        continue;

                    // A missing layer is created AlwaysOn unless the patch names a load state.
                    GdbSaveLayer target = merged.GetOrCreateLayer(layerPatch.LayerName, layerPatch.LoadOverride ?? GdbSaveLoadState.AlwaysOn);
                    if (!string.IsNullOrWhiteSpace(layerPatch.LayerTag))
                        target.LayerTag = layerPatch.LayerTag;
                    // An Unknown override leaves the existing load state alone. A new layer still
                    // receives it, because only a null override falls back to AlwaysOn.
                    if (layerPatch.LoadOverride != null && layerPatch.LoadOverride != GdbSaveLoadState.Unknown)
                    {
                        target.LoadState = layerPatch.LoadOverride.Value;
                        // Each entity carries its own copy of the layer's tag and load state, so
                        // those copies are rewritten to match the layer.
                        for (int i = 0; i < target.Entities.Count; i++)
                        {
                            GdbSaveEntityEntry existing = target.Entities[i];
                            target.Entities[i] = existing with
                            {
                                LayerTag = target.LayerTag,
                                LoadState = target.LoadState,
                            };
                        }
                    }

                    foreach ((uint recordHash, string? entityName) in layerPatch.UpsertedEntities)
                    {
                        // A record hash of zero is ignored.
                        if (recordHash == 0)
                            continue;

                        string resolvedName = entityName;
                        // With no name in the patch, the first non-empty name already recorded for
                        // this hash in any layer is reused. This lookup must run before the
                        // removal below deletes that entry.
                        if (string.IsNullOrEmpty(resolvedName))
                        {
                            foreach (GdbSaveLayer layer in merged.Layers)
                            {
                                int idx = layer.Entities.FindIndex(e => e.RecordHash == recordHash);
                                if (idx >= 0 && !string.IsNullOrEmpty(layer.Entities[idx].EntityName))
                                {
                                    resolvedName = layer.Entities[idx].EntityName;
                                    break;
                                }
                            }
                        }

                        // The entity is removed from every layer, including the target, and then
                        // appended to the target. An upsert therefore moves the entity and
                        // collapses duplicates into one entry at the end of the target layer.
                        foreach (GdbSaveLayer layer in merged.Layers)
                            layer.Entities.RemoveAll(e => e.RecordHash == recordHash);

                        target.Entities.Add(new GdbSaveEntityEntry(
                            recordHash,
                            resolvedName,
                            target.LayerTag,
                            target.LayerName,
                            target.LayerHash,
                            target.LoadState));
                    }
                }
            }

            // Indices are rebuilt once, after all patches, because the steps above edit entity
            // lists directly.
            merged.RebuildIndices();
            return merged;
        }

        public static byte[] ApplyPatchesToSaveBytes(byte[] baseSaveBytes, IEnumerable<SaveMapPatch> patches)
        {
            GdbSaveDocument baseDoc = Engine_GdbSaveMap.ParseDocument(baseSaveBytes, out _);
            GdbSaveDocument merged = ApplyPatches(baseDoc, patches);
            return SerializeSaveDocumentBytes(merged);
        }

        public static string SerializeSaveDocument(GdbSaveDocument doc)
        {
            StringBuilder sb = new StringBuilder(16 * 1024);
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
            // An empty save or level version falls back to a fixed default, so the header always
            // has a value.
            string saveVersion = string.IsNullOrEmpty(doc.SaveVersion) ? "2" : doc.SaveVersion;
            string levelName = doc.LevelName ?? string.Empty;
            string levelVersion = string.IsNullOrEmpty(doc.LevelVersion) ? "4" : doc.LevelVersion;
            sb.Append($"<Save version=\"{EscapeXmlAttr(saveVersion)}\">\n");
            sb.Append($"\t<Level name=\"{EscapeXmlAttr(levelName)}\" version=\"{EscapeXmlAttr(levelVersion)}\">\n");

            foreach (GdbSaveLayer layer in doc.Layers)
            {
                // The element name is the layer tag when one is set. Otherwise DefaultLayer gets a
                // fixed id, and any other layer gets "id_" plus Engine_GameHash.Fnv1 of its name
                // as eight uppercase hex digits.
                string element = !string.IsNullOrWhiteSpace(layer.LayerTag)
                    ? layer.LayerTag
                    : layer.LayerName.Equals("DefaultLayer", StringComparison.OrdinalIgnoreCase)
                        ? "id_5A4CBED4"
                        : $"id_{Engine_GameHash.Fnv1(layer.LayerName):X8}";
                string loadAttr = layer.LoadState.ToXmlAttribute();
                // Layers without entities are written as self-closing elements.
                if (layer.Entities.Count == 0)
                {
                    sb.Append($"\t\t<{element} name=\"{EscapeXmlAttr(layer.LayerName)}\" load=\"{loadAttr}\"/>\n");
                    continue;
                }

                sb.Append($"\t\t<{element} name=\"{EscapeXmlAttr(layer.LayerName)}\" load=\"{loadAttr}\">\n");
                foreach (GdbSaveEntityEntry entity in layer.Entities)
                    sb.Append($"\t\t\t<Entity name=\"{EscapeXmlAttr(entity.EntityName)}\">0x{entity.RecordHash:X8}</Entity>\n");
                sb.Append($"\t\t</{element}>\n");
            }

            sb.Append("\t</Level>\n");
            sb.Append("</Save>\n");
            return sb.ToString();
        }

        public static byte[] SerializeSaveDocumentBytes(GdbSaveDocument doc)
        {
            return Encoding.UTF8.GetBytes(SerializeSaveDocument(doc));
        }

        /// <summary>
        /// Mount-time <c>.save.tu</c> chain: composite unioned F2 map save patches over the VFS map save.
        /// </summary>
        public static int Apply(BnkFileSystem mounted, IReadOnlyList<ModOverlay> overlays)
        {
            // Returns the number of save stems that were composited and mounted.
            if (mounted == null || overlays == null || overlays.Count == 0)
                return 0;

            // Keys ignore case, so paths that differ only in letter case are merged into one stem.
            var byStem = new Dictionary<string, List<(string ModId, SaveMapPatch Patch)>>(StringComparer.OrdinalIgnoreCase);
            foreach (ModOverlay overlay in overlays)
            {
                // An overlay that points at a mod package file is read only from that package. If
                // the package cannot be opened, the overlay adds nothing and its directory is not
                // scanned.
                string packagePath = !string.IsNullOrEmpty(overlay.PackagePath) ? overlay.PackagePath : overlay.AssetRoot;
                if (File.Exists(packagePath) && Engine_Title.IsModPackagePath(packagePath))
                {
                    if (F2ModPackage.TryOpen(packagePath, out F2ModPackage? package, out string? _) && package is not null)
                    {
                        using (package)
                        {
                            foreach (F2ModEntry entry in package.Entries)
                            {
                                if (!entry.Path.EndsWith(".save.tu", StringComparison.OrdinalIgnoreCase))
                                    continue;
                                string normalized = ModLoadOrder.Normalize(entry.Path);
                                // Drops the final three characters of the normalized path to get
                                // the catalog key, which removes ".tu" when the normalized path
                                // still ends in it.
                                string catalogKey = normalized.Substring(0, normalized.Length - 3);
                                SaveMapPatch patch = SaveMapPatch.Parse(package.ReadEntryBytes(entry));
                                if (patch.IsEmpty)
                                    continue;
                                if (!byStem.TryGetValue(catalogKey, out List<(string ModId, SaveMapPatch Patch)>? list))
                                {
                                    list = new List<(string, SaveMapPatch)>();
                                    byStem[catalogKey] = list;
                                }
                                list.Add((overlay.Name, patch));
                            }
                        }
                    }
                    continue;
                }

                if (!Directory.Exists(overlay.AssetRoot))
                    continue;
                foreach (string file in Directory.EnumerateFiles(overlay.AssetRoot, "*.save.tu", SearchOption.AllDirectories))
                {
                    string normalized = ModLoadOrder.Normalize(Path.GetRelativePath(overlay.AssetRoot, file));
                    // Guards the Substring below against paths of three characters or fewer.
                    if (normalized.Length <= 3)
                        continue;
                    string catalogKey = normalized.Substring(0, normalized.Length - 3);
                    SaveMapPatch patch = SaveMapPatch.Parse(File.ReadAllBytes(file));
                    if (patch.IsEmpty)
                        continue;
                    if (!byStem.TryGetValue(catalogKey, out List<(string ModId, SaveMapPatch Patch)>? list))
                    {
                        list = new List<(string, SaveMapPatch)>();
                        byStem[catalogKey] = list;
                    }
                    list.Add((overlay.Name, patch));
                }
            }

            int applied = 0;
            foreach ((string catalogKey, List<(string ModId, SaveMapPatch Patch)> members) in byStem)
            {
                // The base file is looked up first under the bare key and then with a "data/"
                // prefix.
                byte[] baseSave = mounted.ReadBaseBytes(catalogKey) ?? mounted.ReadBaseBytes("data/" + catalogKey);
                // Patches are applied in collection order: overlay order first, then package entry
                // order or file enumeration order. Later patches win.
                byte[] composite = ApplyPatchesToSaveBytes(baseSave, members.Select(m => m.Patch));
                // The virtual file is credited to the last contributing mod. The composite is
                // built immediately, and the callback only returns that array.
                string lastMod = members[^1].ModId;
                mounted.AddVirtualFile(catalogKey, "<save_tu:" + lastMod + ">", composite.Length, () => composite, lastMod);
                applied++;
            }

            return applied;
        }

        private static GdbSaveDocument CloneDocument(GdbSaveDocument source)
        {
            GdbSaveDocument clone = new GdbSaveDocument
            {
                LevelName = source.LevelName,
                SaveVersion = source.SaveVersion,
                LevelVersion = source.LevelVersion,
            };
            foreach (GdbSaveLayer layer in source.Layers)
            {
                // The layer lists are new, but the entity entries inside them are the same
                // instances as in the source.
                var layerCopy = new GdbSaveLayer(layer.LayerTag, layer.LayerName, layer.LoadState);
                layerCopy.Entities.AddRange(layer.Entities);
                clone.Layers.Add(layerCopy);
            }

            clone.RebuildIndices();
            return clone;
        }

        private static string EscapeXmlAttr(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            // The ampersand is replaced first so that the ampersands added by the later
            // replacements are not escaped a second time.
            return value
                .Replace("&", "&amp;", StringComparison.Ordinal)
                .Replace("\"", "&quot;", StringComparison.Ordinal)
                .Replace("<", "&lt;", StringComparison.Ordinal)
                .Replace(">", "&gt;", StringComparison.Ordinal);
        }
    }
}
