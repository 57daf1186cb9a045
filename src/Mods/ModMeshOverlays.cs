using System.IO;
using System.Text;
using System.Text.Json;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Mods;

/// <summary>
/// Model replacement: a mod's <c>.mdl.glb</c> stands in for the model the game already has, at the same
/// virtual path.
///
/// <para>
/// The replacement is a COVER: the converted model is mounted as a virtual file over the shipped one, and
/// anything that reads the model by path reads the new one. An UNWORKABLE model keeps the shipped model, but
/// the reason is reported rather than silently swallowed.
/// </para>
/// <para>
/// Two manifests extend this: <see cref="ModelsPath"/> declares models the game does not have, built on a
/// shipped template, and <see cref="TargetsPath"/> declares morph targets of a shipped part.
/// </para>
/// </summary>
public static class ModMeshOverlays
{
    /// <summary>
    /// The accepted mesh suffixes. <c>.glb</c> is binary glTF, <c>.gltf</c> the JSON form; the rest of the key
    /// is the model's own path.
    /// </summary>
    public static readonly string[] Suffixes = { ".mdl.glb", ".mdl.gltf" };

    /// <summary>
    /// The texture slots a new model's material entry may name, in the order of
    /// <see cref="MdlMaterialTexturePatch"/>'s fields.
    /// </summary>
    private static readonly string[] SlotNames = { "diffuse", "specular", "normal", "environment", "self_illumination" };

    /// <summary>
    /// The morph targets a mod ships: glTF models naming the shipped PART they are a morph target of.
    /// <code>[ { "model": "art/.../target.mdl", "template": "art/.../part.mdl" } ]</code>
    /// <para>
    /// A model may not be its own template, and a model declared twice keeps its first entry.
    /// </para>
    /// </summary>
    public const string TargetsPath = "morph_targets.json";

    /// <summary>
    /// The models a mod ADDS at a path the game has no model at, each naming the shipped model whose
    /// structure it borrows.
    ///
    /// <code>[ { "model": "art/.../new.mdl", "template": "art/.../shipped.mdl" } ]</code>
    /// </summary>
    public const string ModelsPath = "models.json";

    /// <summary>
    /// The suffix of a model's socket table, copied from the template for a new model.
    /// </summary>
    public const string SocketSuffix = ".gmd";

    /// <summary>
    /// This engine's per-vertex influence count — the width of the blend-index and blend-weight slots.
    /// </summary>
    public const int InfluencesPerVertex = 4;

    /// <summary>
    /// Read the morph-target manifest: <c>{ "model", "template" }</c> entries. <paramref name="errors"/> receives
    /// every entry that was dropped and WHY.
    /// </summary>
    public static Dictionary<string, string> ParseTargets(string? text, List<string> errors)
    {
        Dictionary<string, string> targets = new(StringComparer.Ordinal);
        JsonDocument document;
        try
        {
            // Null text parses as an empty string, which JsonDocument rejects as invalid JSON.
            // ReadManifests only passes text it actually read.
            document = JsonDocument.Parse(text ?? string.Empty);
        }
        catch (JsonException exception)
        {
            errors.Add(TargetsPath + ": not valid JSON: " + exception.Message);
            return targets;
        }

        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                errors.Add(TargetsPath + ": must be an array of { \"model\": \"art/.../target.mdl\", \"template\": \"art/.../part.mdl\" }");
                return targets;
            }

            int entryIndex = 0;
            foreach (JsonElement entry in document.RootElement.EnumerateArray())
            {
                string Field(string name)
                {
                    return entry.ValueKind == JsonValueKind.Object
                        && entry.TryGetProperty(name, out JsonElement value)
                        && value.ValueKind == JsonValueKind.String
                        ? ModLoadOrder.Normalize(value.GetString()!.Trim())
                        : string.Empty;
                }

                // The index counts every element, refused or not, so each message cites the
                // element's position in the array.
                string where = TargetsPath + "[" + entryIndex++ + "]";
                string model = Field("model");
                string template = Field("template");
                // Models, templates and duplicates are all compared after trimming and
                // ModLoadOrder.Normalize, using ordinal comparison.
                if (!model.EndsWith(".mdl", StringComparison.Ordinal) || !template.EndsWith(".mdl", StringComparison.Ordinal))
                {
                    errors.Add(where + ": needs \"model\" and \"template\", each a .mdl path");
                }
                else if (model == template)
                {
                    errors.Add(where + ": '" + model + "' cannot be its own template");
                }
                else if (!targets.TryAdd(model, template))
                {
                    errors.Add(where + ": '" + model + "' is declared twice; the first stands");
                }
            }
        }

        return targets;
    }

    /// <summary>
    /// Read the new-model manifest: entries naming the model a mod adds, the shipped model whose structure
    /// it borrows, and — OPTIONALLY — the textures its own materials cite instead of the template's.
    ///
    /// <code>{ "model": "art/.../new.mdl",
    ///   "template": "art/.../shipped.mdl",
    ///   "materials": [ { "diffuse": "art/.../new_d.dds" } ] }</code>
    /// <para>
    /// Each material entry maps to the material slot of the same position, in file order; a slot the entry
    /// does not name is left as it is.
    /// </para>
    /// </summary>
    public static Dictionary<string, NewModel> ParseModels(string? text, List<string> errors)
    {
        Dictionary<string, NewModel> models = new(StringComparer.Ordinal);
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(text ?? string.Empty);
        }
        catch (JsonException exception)
        {
            errors.Add(ModelsPath + ": not valid JSON: " + exception.Message);
            return models;
        }

        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                errors.Add(ModelsPath + ": must be an array of { \"model\": \"art/.../new.mdl\", \"template\": \"art/.../shipped.mdl\" }");
                return models;
            }

            int entryIndex = 0;
            foreach (JsonElement entry in document.RootElement.EnumerateArray())
            {
                string Field(string name)
                {
                    return entry.ValueKind == JsonValueKind.Object
                        && entry.TryGetProperty(name, out JsonElement value)
                        && value.ValueKind == JsonValueKind.String
                        ? ModLoadOrder.Normalize(value.GetString()!.Trim())
                        : string.Empty;
                }

                string where = ModelsPath + "[" + entryIndex++ + "]";
                string model = Field("model");
                string template = Field("template");
                // Field returns an empty string for a missing value, a non-string value or a
                // non-object entry, so all of these end up in this one message. The suffix test is
                // ordinal and case-sensitive.
                if (!model.EndsWith(".mdl", StringComparison.Ordinal) || !template.EndsWith(".mdl", StringComparison.Ordinal))
                {
                    errors.Add(where + ": needs \"model\" and \"template\", each a .mdl path");
                    continue;
                }

                if (model == template)
                {
                    errors.Add(where + ": '" + model + "' cannot be its own template");
                    continue;
                }

                List<MdlMaterialTexturePatch> materials = new();
                // The entry is an object here. A non-object entry yields empty fields and was
                // refused above, so TryGetProperty does not throw.
                if (entry.TryGetProperty("materials", out JsonElement array))
                {
                    // A "materials" value that is not an array drops the whole model entry, not
                    // just its textures.
                    if (array.ValueKind != JsonValueKind.Array)
                    {
                        errors.Add(where + ".materials: must be an array of objects naming texture slots (" + string.Join(", ", SlotNames) + ")");
                        continue;
                    }

                    int index = 0;
                    foreach (JsonElement item in array.EnumerateArray())
                    {
                        string slotWhere = where + ".materials[" + index++ + "]";
                        // Null = leave the template's.
                        string?[] slots = new string?[SlotNames.Length];
                        // A malformed material entry is reported but still added, with every slot
                        // null, so the entries after it keep their slot positions.
                        if (item.ValueKind != JsonValueKind.Object)
                        {
                            errors.Add(slotWhere + ": must be an object naming texture slots");
                        }
                        else
                        {
                            foreach (JsonProperty property in item.EnumerateObject())
                            {
                                int slot = Array.IndexOf(SlotNames, property.Name);
                                if (slot < 0 || property.Value.ValueKind != JsonValueKind.String)
                                {
                                    errors.Add(slotWhere + "." + property.Name + ": not a texture slot (" + string.Join(", ", SlotNames) + ") with a path");
                                    continue;
                                }

                                // A slot named twice in one entry keeps the later path. Texture
                                // paths are stored with backslash separators.
                                slots[slot] = ModLoadOrder.Normalize(property.Value.GetString()!.Trim()).Replace('/', '\\');
                            }
                        }

                        materials.Add(new MdlMaterialTexturePatch
                        {
                            Diffuse = slots[0],
                            Specular = slots[1],
                            Normal = slots[2],
                            EnvironmentMap = slots[3],
                            SelfIllumination = slots[4],
                        });
                    }
                }

                // A duplicate is detected only after its materials were parsed, so their errors
                // are still reported even though the entry is discarded.
                if (!models.TryAdd(model, new NewModel(model, template, materials)))
                {
                    errors.Add(where + ": '" + model + "' is declared twice; the first stands");
                }
            }
        }

        return models;
    }

    /// <summary>
    /// A model a mod adds — where it goes, which shipped model it borrows its structure from.
    /// </summary>
    /// <param name="Materials">
    /// The model's OWN textures, one entry per material slot in file order, each slot optional.
    /// </param>
    public sealed record NewModel(string Model, string Template, IReadOnlyList<MdlMaterialTexturePatch> Materials);

    /// <summary>
    /// Refuse a morph target whose topology the template's part does not share, with the reason. A morph
    /// target is the template with its vertices moved: the same mesh buffers, the same skinned / rigid
    /// declaration, the same vertex and face counts.
    /// </summary>
    public static bool SameTopology(byte[] target, byte[] template, out string error)
    {
        error = string.Empty;
        if (!Engine_MdlData.TryParseInfo(target, out MdlInfo targetInfo, out string detail))
        {
            error = "the converted model does not parse: " + detail;
            return false;
        }

        if (!Engine_MdlData.TryParseInfo(template, out MdlInfo templateInfo, out detail))
        {
            error = "the template does not parse: " + detail;
            return false;
        }

        if (targetInfo.MeshBuffers.Count != templateInfo.MeshBuffers.Count)
        {
            error = "it has " + targetInfo.MeshBuffers.Count + " mesh buffer(s), its template " + templateInfo.MeshBuffers.Count
                + "; the game drops the whole morph of a part whose models differ";
            return false;
        }

        // Buffers are matched by position, so the glTF must also keep the template's buffer order.
        for (int index = 0; index < templateInfo.MeshBuffers.Count; index++)
        {
            MdlMeshBuffer modBuffer = targetInfo.MeshBuffers[index];
            MdlMeshBuffer templateBuffer = templateInfo.MeshBuffers[index];
            if (modBuffer.IsEngineSkinned != templateBuffer.IsEngineSkinned
                || modBuffer.IsEngineRigid != templateBuffer.IsEngineRigid)
            {
                error = "mesh buffer " + index + " is " + (modBuffer.IsEngineSkinned ? "skinned" : "rigid")
                    + ", its template's " + (templateBuffer.IsEngineSkinned ? "skinned" : "rigid");
                return false;
            }

            if (modBuffer.VertexCount != templateBuffer.VertexCount || modBuffer.FaceCount != templateBuffer.FaceCount)
            {
                error = "mesh buffer " + index + " has " + modBuffer.VertexCount + " vertices and " + modBuffer.FaceCount
                    + " faces, its template " + templateBuffer.VertexCount + " and " + templateBuffer.FaceCount
                    + "; a morph target is its template with the vertices moved — same vertices, same order, same triangles — "
                    + "or the game leaves the mesh unmorphed";
                return false;
            }
        }

        return true;
    }

    /// <summary>A manifest entry's file, or null when the package or folder lacks it.</summary>
    private static string? ReadManifest(F2ModPackage? package, string? folder, string path, string mod, List<MeshConversion> conversions)
    {
        try
        {
            // The package is tried first. The folder is tried only when the package has no such
            // entry.
            if (package != null && package.TryGetEntry(path, out F2ModEntry? entry) && entry != null)
            {
                return Encoding.UTF8.GetString(package.ReadEntryBytes(entry));
            }

            if (folder != null && File.Exists(Path.Combine(folder, path)))
            {
                return File.ReadAllText(Path.Combine(folder, path));
            }
        }
        catch (Exception exception)
        {
            // A read failure is reported under the manifest's name, and the manifest then counts
            // as absent.
            conversions.Add(new MeshConversion { Target = path, Mod = mod, Error = exception.Message });
        }

        return null;
    }

    /// <summary>
    /// Both manifests, REASONS INCLUDED. A manifest that is absent reports nothing; every entry one refuses
    /// is reported against the manifest's name.
    /// </summary>
    private static (Dictionary<string, string> Targets, Dictionary<string, NewModel> Models) ReadManifests(
        F2ModPackage? package, string? folder, string mod, List<MeshConversion> conversions)
    {
        List<string> found = new();

        Dictionary<string, string> targets;
        string? targetsText = ReadManifest(package, folder, TargetsPath, mod, conversions);
        targets = targetsText == null ? new(StringComparer.Ordinal) : ParseTargets(targetsText, found);
        foreach (string reason in found)
        {
            conversions.Add(new MeshConversion { Target = TargetsPath, Mod = mod, Error = reason });
        }

        // The same list collects both manifests' reasons. Clearing it keeps each reason under its
        // own manifest's name.
        found.Clear();
        Dictionary<string, NewModel> models;
        string? modelsText = ReadManifest(package, folder, ModelsPath, mod, conversions);
        models = modelsText == null ? new(StringComparer.Ordinal) : ParseModels(modelsText, found);
        foreach (string reason in found)
        {
            conversions.Add(new MeshConversion { Target = ModelsPath, Mod = mod, Error = reason });
        }

        return (targets, models);
    }

    /// <summary>
    /// Convert and overlay every mod's model, rewriting the mounted file system in place. The glTF files are
    /// read from a mod package or from the mod's asset folder; a leading <c>files/</c> is not part of the
    /// virtual path.
    /// </summary>
    public static List<MeshConversion> Apply(BnkFileSystem mounted, IReadOnlyList<ModOverlay> overlays)
    {
        List<MeshConversion> conversions = new();
        foreach (ModOverlay overlay in overlays)
        {
            // A package path takes precedence over the asset folder.
            string source = !string.IsNullOrEmpty(overlay.PackagePath) ? overlay.PackagePath : overlay.AssetRoot;
            if (File.Exists(source) && Engine_Title.IsModPackagePath(source))
            {
                if (F2ModPackage.TryOpen(source, out F2ModPackage? f2Package, out _) && f2Package != null)
                {
                    using (f2Package)
                    {
                        (Dictionary<string, string> templates, Dictionary<string, NewModel> models) = ReadManifests(f2Package, null, overlay.Name, conversions);
                        // Both manifests are read before any mesh, so each mesh can be matched
                        // against them.
                        foreach (F2ModEntry entry in f2Package.Entries)
                        {
                            string? suffix = null;
                            foreach (string s in Suffixes)
                            {
                                if (entry.Path.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                                {
                                    suffix = s;
                                    break;
                                }
                            }

                            if (suffix != null)
                            {
                                byte[] gltf;
                                try
                                {
                                    gltf = f2Package.ReadEntryBytes(entry);
                                }
                                catch (Exception exception)
                                {
                                    conversions.Add(new MeshConversion { Target = entry.Path, Mod = overlay.Name, Error = exception.Message });
                                    continue;
                                }

                                // Separators become forward slashes and leading slashes are
                                // removed, so the "files/" test sees the path's first segment.
                                string packagePath = entry.Path.Replace('\\', '/').TrimStart('/');
                                if (packagePath.StartsWith("files/", StringComparison.OrdinalIgnoreCase))
                                {
                                    packagePath = packagePath.Substring("files/".Length);
                                }

                                string target = ModLoadOrder.Normalize(packagePath);
                                // Only the glTF extension is cut, and ".mdl" is kept. For example,
                                // "files/art/x/hero.mdl.glb" becomes "art/x/hero.mdl", with 4
                                // characters removed; a ".mdl.gltf" file loses 5.
                                target = target.Substring(0, target.Length - (suffix.Length - ".mdl".Length));
                                ProcessMesh(mounted, conversions, overlay.Name, target, gltf, templates, models);
                            }
                        }
                    }
                }
            }
            else if (Directory.Exists(overlay.AssetRoot))
            {
                (Dictionary<string, string> templates, Dictionary<string, NewModel> models) = ReadManifests(null, overlay.AssetRoot, overlay.Name, conversions);
                foreach (string file in ModManifest.EnumerateAssets(overlay.AssetRoot))
                {
                    string? suffix = null;
                    foreach (string s in Suffixes)
                    {
                        if (file.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                        {
                            suffix = s;
                            break;
                        }
                    }

                    if (suffix != null)
                    {
                        string relative;
                        byte[] gltf;
                        try
                        {
                            relative = Path.GetRelativePath(overlay.AssetRoot, file);
                            gltf = File.ReadAllBytes(file);
                        }
                        catch (Exception exception)
                        {
                            // A file that cannot be read is reported under its full path, and the
                            // rest of the folder is still processed.
                            conversions.Add(new MeshConversion { Target = file, Mod = overlay.Name, Error = exception.Message });
                            continue;
                        }

                        string legacyPath = relative.Replace('\\', '/').TrimStart('/');
                        if (legacyPath.StartsWith("files/", StringComparison.OrdinalIgnoreCase))
                        {
                            legacyPath = legacyPath.Substring("files/".Length);
                        }

                        string target = ModLoadOrder.Normalize(legacyPath);
                        target = target.Substring(0, target.Length - (suffix.Length - ".mdl".Length));
                        ProcessMesh(mounted, conversions, overlay.Name, target, gltf, templates, models);
                    }
                }
            }
        }

        return conversions;
    }

    /// <summary>
    /// Convert one glTF mesh over the model at <paramref name="target"/> and point the file system at the
    /// result. A target the game does NOT have resolves from the manifests instead: a declared new model, or
    /// a declared morph target.
    /// </summary>
    private static void ProcessMesh(BnkFileSystem mounted, List<MeshConversion> conversions, string modName, string target,
        byte[] gltf, IReadOnlyDictionary<string, string> templates, IReadOnlyDictionary<string, NewModel> models)
    {
        byte[] rebuilt;
        MeshConversion conversion = new() { Target = target, Mod = modName };

        // A declared NEW model at a path the game never had.
        if (models.TryGetValue(target, out NewModel? newModel) && !mounted.TryGetFile(target, out _))
        {
            // The manifests are consulted only when nothing exists at the exact path. A declared
            // model at a path the game has is converted as a plain replacement. New models are
            // checked before morph targets, so a path in both manifests becomes a new model.
            ProcessNewModel(mounted, conversions, conversion, newModel, gltf);
            return;
        }

        // A declared morph target at a path the game never had.
        if (templates.TryGetValue(target, out string? templateSource) && !mounted.TryGetFile(target, out _))
        {
            ProcessTarget(mounted, conversions, conversion, templateSource, gltf);
            return;
        }

        // Unlike the manifest lookups, a replacement also tries the path's aliases.
        if (!TryShipped(mounted, target, out BnkFile? original, out string found) || original == null)
        {
            string reason = "there is no '" + target + "' to replace — a model mod edits a model the game already has, because the file states far more than its mesh. "
                + "A new model names the shipped model it is templated on in models.json, a new morph target the part it morphs in morph_targets.json.";
            conversion.Error = reason;
            conversions.Add(conversion);
            return;
        }

        // The virtual file covers the spelling that answered. The report keeps the path as the mod
        // wrote it.
        target = found;

        byte[] originalBytes;
        try
        {
            originalBytes = original.ReadAllBytes();
        }
        catch (Exception exception)
        {
            conversion.Error = exception.Message;
            conversions.Add(conversion);
            return;
        }

        if (!TryConvert(gltf, originalBytes, out rebuilt, out string error, out int vertexCount, out int triangleCount))
        {
            conversion.Error = error;
            conversions.Add(conversion);
            return;
        }

        conversion.VertexCount = vertexCount;
        conversion.TriangleCount = triangleCount;
        // The conversion is reported before the file is mounted, and only a successful conversion
        // is mounted.
        conversions.Add(conversion);

        mounted.AddVirtualFile(target, "<mesh:" + target + ">", rebuilt.Length, () => rebuilt, modName);
    }

    /// <summary>
    /// The shipped file at a path, trying the path as it stands and then its aliases, with the spelling that
    /// answered — the model's own <c>.gmd</c> socket table lives under it.
    /// </summary>
    private static bool TryShipped(BnkFileSystem mounted, string path, out BnkFile? file, out string found)
    {
        // The path as given wins over any alias.
        foreach (string spelling in new[] { path }.Concat(BnkFileSystem.AliasesFor(path)))
        {
            if (mounted.TryGetFile(spelling, out file))
            {
                found = spelling;
                return true;
            }
        }

        file = null;
        found = string.Empty;
        return false;
    }

    /// <summary>
    /// A model a mod added under its own path: the glTF converted under the template's structure, its
    /// declared textures applied, the template's <c>.gmd</c> socket table copied beside it when there is one,
    /// and the path registered with the prop model index.
    /// </summary>
    private static void ProcessNewModel(BnkFileSystem mounted, List<MeshConversion> conversions, MeshConversion conversion, NewModel declared, byte[] gltf)
    {
        if (!TryShipped(mounted, declared.Template, out BnkFile? template, out string found))
        {
            conversion.Error = "its template '" + declared.Template + "' (" + ModelsPath + ") is not a model the game has";
            conversions.Add(conversion);
            return;
        }

        byte[] templateBytes;
        try
        {
            templateBytes = template!.ReadAllBytes();
        }
        catch (Exception exception)
        {
            conversion.Error = exception.Message;
            conversions.Add(conversion);
            return;
        }

        if (!TryConvert(gltf, templateBytes, out byte[] rebuilt, out string error, out int vertexCount, out int triangleCount))
        {
            conversion.Error = error;
            conversions.Add(conversion);
            return;
        }

        // Texture patches apply after conversion, so they land on the material table as grown.
        // Position n in the manifest patches material slot n.
        if (declared.Materials.Count != 0)
        {
            Dictionary<int, MdlMaterialTexturePatch> patches = new();
            for (int index = 0; index < declared.Materials.Count; index++)
            {
                patches[index] = declared.Materials[index];
            }

            if (!Engine_MdlWriter.TryRewriteMaterialTextures(rebuilt, patches, out byte[] textured, out string patchError))
            {
                conversion.Error = "its textures (" + ModelsPath + ") could not be set: " + patchError;
                conversions.Add(conversion);
                // A texture failure mounts nothing, not even the converted mesh.
                return;
            }

            rebuilt = textured;
        }

        conversion.VertexCount = vertexCount;
        conversion.TriangleCount = triangleCount;
        conversions.Add(conversion);

        string path = conversion.Target;
        mounted.AddVirtualFile(path, "<mesh:" + path + ">", rebuilt.Length, () => rebuilt, conversion.Mod);

        // The socket table is looked up under the template's answering spelling and mounted beside
        // the new path. A template without one gives the new model none.
        if (mounted.TryGetFile(found + SocketSuffix, out BnkFile? sockets))
        {
            byte[] socketBytes = sockets.ReadAllBytes();
            mounted.AddVirtualFile(path + SocketSuffix, "<sockets:" + found + ".gmd>", socketBytes.Length, () => socketBytes, conversion.Mod);
        }

        // Registration follows mounting.
        Level.Engine_PropModelIndex.RegisterPath(path, "mod");
    }

    /// <summary>
    /// Convert a morph target the manifest names: the glTF is converted under the template part's model and
    /// must keep its topology — same mesh buffers, same vertices, same triangles — or it is refused.
    /// </summary>
    private static void ProcessTarget(BnkFileSystem mounted, List<MeshConversion> conversions, MeshConversion conversion, string templatePath, byte[] gltf)
    {
        if (!TryShipped(mounted, templatePath, out BnkFile? template, out _) || template == null)
        {
            conversion.Error = "its template '" + templatePath + "' (" + TargetsPath + ") is not a model the game has";
            conversions.Add(conversion);
            return;
        }

        byte[] templateBytes;
        try
        {
            templateBytes = template.ReadAllBytes();
        }
        catch (Exception exception)
        {
            conversion.Error = exception.Message;
            conversions.Add(conversion);
            return;
        }

        if (!TryConvert(gltf, templateBytes, out byte[] rebuilt, out string error, out int vertexCount, out int triangleCount))
        {
            conversion.Error = error;
            conversions.Add(conversion);
            return;
        }

        // Topology is checked on the converted bytes against the template's bytes, so the
        // comparison is made on what would be mounted.
        if (!SameTopology(rebuilt, templateBytes, out string rejection))
        {
            conversion.Error = "refused as a morph target of '" + templatePath + "': " + rejection;
            conversions.Add(conversion);
            return;
        }

        conversion.VertexCount = vertexCount;
        conversion.TriangleCount = triangleCount;
        conversions.Add(conversion);

        string path = conversion.Target;
        // Unlike a new model, a morph target gets no socket table.
        mounted.AddVirtualFile(path, "<mesh:" + path + ">", rebuilt.Length, () => rebuilt, conversion.Mod);
        Level.Engine_PropModelIndex.RegisterPath(path, "mod");
    }

    /// <summary>
    /// Convert a glTF to a model built on the original: the mesh buffer's vertices, triangles, normals and
    /// tangents replaced. Fails rather than writing a model the engine would crash on.
    /// </summary>
    public static bool TryConvert(byte[] gltf, byte[] originalMdl, out byte[] rebuilt, out string error)
    {
        return TryConvert(gltf, originalMdl, out rebuilt, out error, out _, out _);
    }

    public static bool TryConvert(byte[] gltf, byte[] originalMdl, out byte[] rebuilt, out string error,
        out int vertexCount, out int triangleCount)
    {
        rebuilt = Array.Empty<byte>();
        error = string.Empty;
        vertexCount = 0;
        triangleCount = 0;
        if (gltf == null || gltf.Length == 0)
        {
            error = "the glTF is empty";
            return false;
        }

        if (originalMdl == null || originalMdl.Length == 0)
        {
            error = "the model being replaced is empty";
            return false;
        }

        if (!Engine_MdlData.TryParseInfo(originalMdl, string.Empty, out MdlInfo original, out string parseError))
        {
            error = "the model being replaced could not be parsed: " + parseError;
            return false;
        }

        // A stub, a non-engine model or a model with no mesh buffers has nothing to template from.
        // It is refused before the glTF is read.
        if (original.IsStub || !original.IsEngineFormat || original.MeshBuffers.Count == 0)
        {
            error = "the model being replaced has no geometry to template from — it is a header with no body, " +
                    "or not an engine-format model";
            return false;
        }

        if (!Engine_MdlImport.TryFromGltf(gltf, out List<MdlImportedSurface> surfaces, out string requestError))
        {
            error = requestError;
            return false;
        }

        // A model with a planar body is rewritten in place by the planar writer.
        if (original.Body != null)
        {
            // A planar model leaves before any material growth or index building. Its triangles,
            // UVs and materials are kept, and only vertex data is rewritten.
            return TryConvertPlanar(originalMdl, original, surfaces, out rebuilt, out error, out vertexCount, out triangleCount);
        }

        // The count starts at 1 so that a glTF whose surfaces name no material still requires slot
        // 0.
        int requestedMaterialSlots = 1;
        foreach (MdlImportedSurface surface in surfaces)
        {
            requestedMaterialSlots = Math.Max(requestedMaterialSlots, surface.MaterialIndex + 1);
        }

        // A glTF that binds more materials than the shipped model's first mesh carries grows the MATERIAL
        // TABLE before the mesh is rewritten.
        byte[] baseMdl = originalMdl;
        MdlInfo modelInfo = original;
        // Only the first mesh's material table is compared and grown. A model without meshes skips
        // this step, and TryReplaceMesh receives the original bytes.
        if (modelInfo.Meshes.Count > 0 && modelInfo.Meshes[0].Materials.Count < requestedMaterialSlots)
        {
            if (!Engine_MdlWriter.TryEnsureMaterialSlots(originalMdl, requestedMaterialSlots, out byte[] grown, out string growError))
            {
                error = $"the model's material table could not be grown from {modelInfo.Meshes[0].Materials.Count} " +
                        $"to {requestedMaterialSlots}: {growError}";
                return false;
            }

            baseMdl = grown;
            // Growing the table changes the bytes the parsed info describes, so they are parsed
            // afresh. TryReplaceMesh must receive info that matches baseMdl, not the original.
            modelInfo = new MdlInfo();
            if (!Engine_MdlEngine.TryParse(baseMdl, modelInfo))
            {
                error = "the model with its material table grown no longer parses";
                return false;
            }
        }

        int totalVertices = 0;
        int totalIndices = 0;
        foreach (MdlImportedSurface surface in surfaces)
        {
            totalVertices += surface.VertexCount;
            totalIndices += surface.Indices.Length;
        }

        // Rebased indices are stored as ushort, so the combined count over all surfaces must fit.
        // 65,535 vertices pass; 65,536 are refused.
        if (totalVertices > ushort.MaxValue)
        {
            error = $"{totalVertices} vertices across {surfaces.Count} surfaces; indices are 16-bit, " +
                    "so a mesh cannot exceed 65,535";
            return false;
        }

        // One mesh buffer holds every glTF surface, one section per surface. Attributes a source lacks are
        // synthesised per surface: absent UVs are zero, absent normals are the smooth blend, absent
        // tangents the +X frame.
        float[] positions = new float[totalVertices * 3];
        float[] uvs = new float[totalVertices * 2];
        float[] normals = new float[totalVertices * 3];
        float[] tangents = new float[totalVertices * 4];
        ushort[] indices = new ushort[totalIndices];
        List<MdlSectionSpec> sections = new(surfaces.Count);

        int vertexBase = 0;
        int indexBase = 0;
        foreach (MdlImportedSurface surface in surfaces)
        {
            int count = surface.VertexCount;
            Array.Copy(surface.Positions, 0, positions, vertexBase * 3, count * 3);
            // A source array shorter than count * 2 counts as absent. That slice then keeps the
            // zeros the new array starts with.
            if (surface.Uvs.Length >= count * 2)
            {
                Array.Copy(surface.Uvs, 0, uvs, vertexBase * 2, count * 2);
            }

            if (surface.Normals.Length >= count * 3)
            {
                Array.Copy(surface.Normals, 0, normals, vertexBase * 3, count * 3);
            }
            else
            {
                FillSmoothNormals(surface, normals, vertexBase);
            }

            if (surface.Tangents.Length >= count * 4)
            {
                Array.Copy(surface.Tangents, 0, tangents, vertexBase * 4, count * 4);
            }
            else
            {
                for (int v = 0; v < count; v++)
                {
                    // A missing tangent becomes (1, 0, 0, 1): the +X direction, with the fourth
                    // component 1. The middle two components keep the zero the array starts with.
                    tangents[(vertexBase + v) * 4] = 1f;
                    tangents[(vertexBase + v) * 4 + 3] = 1f;
                }
            }

            for (int i = 0; i < surface.Indices.Length; i++)
            {
                // Each surface's indices are local to it; adding vertexBase points them at its
                // slice of the combined buffer. For example, after a first surface of 1,200
                // vertices, the second surface's index 0 becomes 1,200. The count check above
                // guarantees the sum fits.
                indices[indexBase + i] = (ushort)(surface.Indices[i] + vertexBase);
            }

            // A surface with a negative material index is placed on material slot 0, matching the
            // slot count above, which never falls below 1.
            sections.Add(new MdlSectionSpec
            {
                MaterialIndex = Math.Max(0, surface.MaterialIndex),
                StartIndex = indexBase,
                TriangleCount = surface.TriangleCount,
            });
            vertexBase += count;
            indexBase += surface.Indices.Length;
        }

        // A skinned model's vertices carry bone indices and weights; the glTF's skin is resolved onto the
        // model's bones by name.
        byte[]? boneIndices = null;
        byte[]? boneWeights = null;
        // Skin packing follows mesh buffer 0, the buffer TryReplaceMesh rewrites. A rigid buffer
        // passes no bone data.
        if (modelInfo.MeshBuffers[0].IsEngineSkinned
            && !TryPackBones(surfaces, modelInfo.Bones, totalVertices, out boneIndices, out boneWeights, out error))
        {
            return false;
        }

        if (!Engine_MdlWriter.TryReplaceMesh(baseMdl, modelInfo, 0, positions, uvs, normals, tangents, indices,
                sections, boneIndices, boneWeights, out rebuilt, out string writeError))
        {
            error = writeError;
            return false;
        }

        vertexCount = totalVertices;
        // Every surface's index list is taken as triangles, three indices each.
        triangleCount = totalIndices / 3;
        return true;
    }

    /// <summary>
    /// Rewrite a planar model's vertex positions, normals and tangents in place, part by part, at the
    /// template's own vertex counts.
    /// </summary>
    private static bool TryConvertPlanar(byte[] originalMdl, MdlInfo info, List<MdlImportedSurface> surfaces,
        out byte[] rebuilt, out string error, out int vertexCount, out int triangleCount)
    {
        rebuilt = Array.Empty<byte>();
        error = string.Empty;
        vertexCount = 0;
        triangleCount = 0;
        List<MdlMeshBuffer> buffers = info.MeshBuffers;

        // Where the glTF primitives correspond to the template's parts 1:1, each part's vertex count must
        // match its primitive's.
        if (surfaces.Count == buffers.Count)
        {
            // When the primitive count differs from the part count, only the total below is
            // checked, and vertices are dealt out to the parts in order.
            for (int index = 0; index < buffers.Count; index++)
            {
                if (surfaces[index].VertexCount != buffers[index].VertexCount)
                {
                    error = $"glTF primitive {index} has {surfaces[index].VertexCount} vertices, the template's part " +
                            $"{index} {buffers[index].VertexCount}. A Fable 3 model is rewritten at its own vertex counts: " +
                            "its vertices moved — same vertices, same order — and its triangles kept.";
                    return false;
                }
            }
        }

        int totalVertices = 0;
        bool everyNormal = true;
        bool everyTangent = true;
        foreach (MdlImportedSurface surface in surfaces)
        {
            totalVertices += surface.VertexCount;
            // The triangle count reported is summed from the glTF. The model itself keeps the
            // template's triangles.
            triangleCount += surface.TriangleCount;
            everyNormal &= surface.Normals.Length >= surface.VertexCount * 3;
            everyTangent &= surface.Tangents.Length >= surface.VertexCount * 4;
        }

        long templateVertices = 0;
        foreach (MdlMeshBuffer b in buffers)
        {
            templateVertices += b.VertexCount;
        }

        // Example: parts of 100, 0 and 250 vertices accept one primitive of 350. Part 0 gets
        // vertices 0..99, and part 2 gets 100..349.
        if (totalVertices != templateVertices)
        {
            error = $"the glTF has {totalVertices} vertices over {surfaces.Count} primitive(s); the template's " +
                    $"{buffers.Count} part(s) hold {templateVertices} ({string.Join(", ", buffers.Select(p => p.VertexCount))})" +
                    ". A Fable 3 model is rewritten at its own vertex counts: its vertices moved — same vertices, same " +
                    "order — and its triangles kept.";
            return false;
        }

        // An attribute not every primitive carries is left out whole, and the model keeps its own.
        float[] positions = new float[totalVertices * 3];
        // Normals or tangents are written only if every primitive has them. Otherwise the empty
        // array leaves the model's own in place.
        float[] normals = everyNormal ? new float[totalVertices * 3] : Array.Empty<float>();
        float[] tangents = everyTangent ? new float[totalVertices * 4] : Array.Empty<float>();
        int vertexBase = 0;
        foreach (MdlImportedSurface surface in surfaces)
        {
            int count = surface.VertexCount;
            Array.Copy(surface.Positions, 0, positions, vertexBase * 3, count * 3);
            if (everyNormal)
            {
                Array.Copy(surface.Normals, 0, normals, vertexBase * 3, count * 3);
            }

            if (everyTangent)
            {
                Array.Copy(surface.Tangents, 0, tangents, vertexBase * 4, count * 4);
            }

            vertexBase += count;
        }

        List<MdlGeometryEdit> edits = new (buffers.Count);
        int sourceVertexBase = 0;
        for (int index = 0; index < buffers.Count; index++)
        {
            int count = (int)buffers[index].VertexCount;
            // A part with no vertices gets no edit, and sourceVertexBase does not move.
            if (count == 0)
            {
                continue;
            }

            edits.Add(new MdlGeometryEdit
            {
                BufferIndex = index,
                Positions = positions[(sourceVertexBase * 3)..((sourceVertexBase + count) * 3)],
                Normals = everyNormal ? normals[(sourceVertexBase * 3)..((sourceVertexBase + count) * 3)] : Array.Empty<float>(),
                Tangents = everyTangent ? tangents[(sourceVertexBase * 4)..((sourceVertexBase + count) * 4)] : Array.Empty<float>(),
            });
            sourceVertexBase += count;        // the intervals are adjacent and in part order
        }

        if (!Engine_MdlWriter.TryRewritePlanarVertices(originalMdl, info, edits, out rebuilt, out error))
        {
            return false;
        }

        vertexCount = totalVertices;
        return true;
    }

    /// <summary>
    /// Recompute normals as the per-vertex average of the surface's triangles — what a glTF without a NORMAL
    /// accessor means — in the dense layout the engine stores.
    /// </summary>
    private static void FillSmoothNormals(MdlImportedSurface surface, float[] normals, int vertexBase)
    {
        // The indices are widened to uint for ComputeSmoothNormals. They stay local to the
        // surface, so the result is written starting at vertexBase.
        List<uint> faceVertices = new(surface.Indices.Length);
        foreach (ushort vertex in surface.Indices)
        {
            faceVertices.Add(vertex);
        }

        float[] smoothed = MdlReader.ComputeSmoothNormals(surface.VertexCount, faceVertices, surface.Positions);
        Array.Copy(smoothed, 0, normals, vertexBase * 3, smoothed.Length);
    }

    /// <summary>
    /// The skin as the engine reads it: for every vertex the indices of up to four of the model's bones and
    /// their 0..255 weights. Influence slots a vertex does not fill stay at bone 0, weight 0.
    /// </summary>
    public static bool TryPackBones(IReadOnlyList<MdlImportedSurface> surfaces, IReadOnlyList<MdlBone> bones,
        int totalVertices, out byte[] boneIndices, out byte[] boneWeights, out string error)
    {
        boneIndices = new byte[totalVertices * 4];
        boneWeights = new byte[totalVertices * 4];
        error = string.Empty;
        if (bones.Count == 0)
        {
            error = "the model being replaced is skinned but states no bones";
            return false;
        }

        // A vertex's bone index is stored in one byte, which holds 0..255, so at most 256 bones
        // can be addressed.
        if (bones.Count > 256)
        {
            error = $"the model states {bones.Count} bones; a vertex's bone index is one byte";
            return false;
        }

        // glTF's JOINTS_0 index the skin's joint array; this engine's index names the MODEL's bone. The two
        // are matched by name.
        Dictionary<string, int> boneByName = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < bones.Count; i++)
        {
            // Names match case-insensitively. When two bones share a name, the first in the
            // model's order keeps it.
            boneByName.TryAdd(bones[i].Name, i);
        }

        int vertexBase = 0;
        // Every joint name no bone resolved, reported together.
        SortedSet<string> unresolved = new(StringComparer.OrdinalIgnoreCase);
        foreach (MdlImportedSurface surface in surfaces)
        {
            int count = surface.VertexCount;
            // Every surface must carry a skin. A single unskinned primitive refuses the whole
            // model.
            if (!surface.IsSkinned)
            {
                error = "the model being replaced is SKINNED, but the glTF's mesh carries no skin (JOINTS_0 and " +
                        "WEIGHTS_0 under a node with a skin). Rig it to this model's bones, named as the model names them.";
                return false;
            }

            // This maps the surface's own joint list to model bone indices, with -1 marking a name
            // the model lacks. It is rebuilt per surface because each surface carries its own
            // joint names.
            int[] sourceToModel = new int[surface.JointNames.Length];
            for (int source = 0; source < sourceToModel.Length; source++)
            {
                sourceToModel[source] = boneByName.TryGetValue(surface.JointNames[source], out int bone) ? bone : -1;
            }

            List<(int Palette, float Weight)> influences = new(InfluencesPerVertex);
            for (int vertex = 0; vertex < count; vertex++)
            {
                influences.Clear();
                for (int slot = 0; slot < InfluencesPerVertex; slot++)
                {
                    // The imported joint and weight arrays hold exactly four slots per vertex, so
                    // vertex v's slots start at v * 4.
                    float weight = surface.Weights[vertex * InfluencesPerVertex + slot];
                    int source = surface.Joints[vertex * InfluencesPerVertex + slot];
                    // A zero-weight slot is skipped before its joint index is range-checked. An
                    // out-of-range index in an unused slot is therefore not an error.
                    if (weight <= 0f)
                    {
                        continue;
                    }

                    if (source < 0 || source >= sourceToModel.Length)
                    {
                        error = $"a vertex names joint {source}; the skin has {sourceToModel.Length}";
                        return false;
                    }

                    // An unresolved joint does not stop the scan. Every missing name is gathered
                    // across all surfaces, so one failure lists them all.
                    if (sourceToModel[source] < 0)
                    {
                        unresolved.Add(surface.JointNames[source]);
                    }
                    else
                    {
                        influences.Add((sourceToModel[source], weight));
                    }
                }

                // Output offsets continue across surfaces, in the same order in which the
                // positions were concatenated.
                int at = (vertexBase + vertex) * InfluencesPerVertex;
                PackInfluences(influences, boneIndices, boneWeights, at);
            }

            vertexBase += count;
        }

        if (unresolved.Count > 0)
        {
            List<string> names = new List<string>(unresolved);
            // At most eight missing names are listed, followed by "..." when there are more.
            string sample = string.Join(", ", names.GetRange(0, Math.Min(8, names.Count)));
            error = $"the glTF skins to {unresolved.Count} joint(s) this model has no bone for: {sample}" +
                    (names.Count > 8 ? ", ..." : string.Empty) +
                    ". The model's bones are: " + string.Join(", ", BoneNames(bones, 12));
            return false;
        }

        return true;
    }

    /// <summary>
    /// The four influence slots for one vertex: the strongest four influences, normalised to 255. Weights
    /// are quantised and the remainder given to the strongest bone, in the last slot, so the slots sum
    /// exactly to 255.
    /// </summary>
    public static void PackInfluences(List<(int Palette, float Weight)> influences,
        byte[] boneIndices, byte[] boneWeights, int at)
    {
        // A vertex with no usable influence keeps all four slots at bone 0, weight 0.
        if (influences.Count == 0)
        {
            return;
        }

        // The list is sorted strongest first before it is cut, so a fifth or later influence is
        // the one dropped. The four that remain are renormalised among themselves below. The
        // caller's list is reordered and shortened in place.
        influences.Sort((a, b) => b.Weight.CompareTo(a.Weight));
        if (influences.Count > InfluencesPerVertex)
        {
            influences.RemoveRange(InfluencesPerVertex, influences.Count - InfluencesPerVertex);
        }

        float total = 0f;

        foreach ((int _, float weight) in influences)
        {
            total += weight;
        }

        // TryPackBones only adds weights above zero, so this is reached only from a caller that
        // passes non-positive weights. Either way, the slots stay zeroed.
        if (total <= 0f)
        {
            return;
        }

        // Worked example for weights 0.5, 0.3 and 0.2 (total 1.0). The weakest goes to slot 1 as
        // round(51.0) = 51. The middle goes to slot 2 as round(76.5) = 76, because MathF.Round
        // takes a midpoint to the even neighbour. The strongest takes the rest, 255 - 51 - 76 =
        // 128, in slot 3. Slot 0 stays bone 0, weight 0.
        int remaining = 255;
        for (int i = influences.Count - 1; i >= 1; i--)
        {
            // Weaker influences fill toward the front. With i running from Count - 1 down to 1,
            // slot = 3 - i puts the second strongest in slot 2 and, when there are four
            // influences, the weakest in slot 0.
            int slot = InfluencesPerVertex - 1 - i;
            int quantised = (int)MathF.Round(influences[i].Weight / total * 255f);
            // Clamping to what is left keeps the remainder from going negative, so the strongest
            // bone's byte cannot wrap.
            quantised = Math.Clamp(quantised, 0, remaining);
            boneIndices[at + slot] = (byte)influences[i].Palette;
            boneWeights[at + slot] = (byte)quantised;
            remaining -= quantised;
        }

        boneIndices[at + InfluencesPerVertex - 1] = (byte)influences[0].Palette;
        boneWeights[at + InfluencesPerVertex - 1] = (byte)remaining;
    }

    /// <summary>
    /// Lists at most limit bone names, then "..." when the model has more.
    /// </summary>
    private static IEnumerable<string> BoneNames(IReadOnlyList<MdlBone> bones, int limit)
    {
        for (int i = 0; i < bones.Count && i < limit; i++)
        {
            yield return bones[i].Name;
        }

        if (bones.Count > limit)
        {
            yield return "...";
        }
    }

    public static string Describe(MeshConversion conversion)
    {
        if (!conversion.Ok)
        {
            return $"{conversion.Target} ({conversion.Mod}): {conversion.Error}";
        }

        return $"{conversion.Target}: {conversion.VertexCount} vertices, {conversion.TriangleCount} triangles from {conversion.Mod}";
    }
}
