/*
 * Turns one registry row into a Godot node tree for a level, and can pack and save that tree as a
 * scene or only audit what it would draw. TryBuild warms shaders, creates the scene directory,
 * calls Build, then packs and saves the result. Build wraps the byte reader in a caching
 * LevelReads and resolves the scenario manifest. It then settles the main heightfield and reads
 * the stated landscapes, water and mist. After that it builds terrain, water, mist, baked
 * lighting, sky, weather, props, entities and editor overlays, joins any worker tasks, and places
 * the terrain chunks last. The terrain task and the calling thread share the decoded-grid caches
 * and the interaction ground. Several statics are also written along the way: the current probes,
 * the wind values and BakedMist.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using Peldelix.Animations;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Gdb;
using Peldelix.Lighting;
using Peldelix.Models;
using Peldelix.Textures;

namespace Peldelix.Level;

/// <summary>
/// Builds a playable scene from one registry row: terrain, water, mist,
/// sky, lighting, props and entities.
/// </summary>
public static class Engine_LevelScene
{
    /// <summary>
    /// Metadata keys on the built root naming the level's world and path.
    /// </summary>
    public const string WorldMeta = "peldelix_level_world";
    public const string PathMeta = "peldelix_level_path";

        /// <summary>
        /// Name of the node that holds every grid landscape's chunks. TerrainChunksOf looks it up
        /// under a region. Build also uses it as the chunk-name prefix of the first built
        /// landscape, giving "Terrain0", "Terrain1" and so on.
        /// </summary>
        public const string TerrainNodeName = "Terrain";

        /// <summary>
        /// Name prefix of the landscapes drawn without a stated grid.
        /// </summary>
        public const string AdjacentNodeName = "AdjacentTerrain";

        /// <summary>
        /// The level's water, one node above the terrain rather than inside
        /// it.
        /// </summary>
        public const string WaterNodeName = "Water";
        /// <summary>
        /// Both the classic vista node and the modern ocean sheet take this name, so
        /// ApplyVistaOceanGate finds either one under the water container.
        /// </summary>
        public const string VistaOceanNodeName = "VistaOcean";

        /// <summary>
        /// Half the side of the modern ocean sheet, centred on the water bodies' bounds. For
        /// example, a centre of (100, -40) gives an origin of (-2750, -2890) and a single 5700-unit
        /// cell spacing.
        /// </summary>
        private const float VistaOceanHalfExtent = 2850f;

        /// <summary>
        /// Index into a WaterTheme read by Audit and ApplyVistaOceanGate. Any value other than 0
        /// there hides the vista ocean.
        /// </summary>
        private const int DisableVistaWaterField = 29;

    /// <summary>
    /// The chunk meshes under the region's terrain node.
    /// </summary>
    public static List<MeshInstance3D> TerrainChunksOf(Node region)
    {
        var chunks = new List<MeshInstance3D>();
        // Only direct children of the terrain node are returned. A region without that node yields
        // an empty list, and children without a mesh are skipped.
        var terrain = region.GetNodeOrNull<Node3D>(TerrainNodeName);
        if (terrain == null) return chunks;
        foreach (var child in terrain.GetChildren())
            if (child is MeshInstance3D mesh && mesh.Mesh != null)
                chunks.Add(mesh);
        return chunks;
    }

    /// <summary>
    /// When set, Build behaves as if running in the editor. It builds inspect markers, level
    /// markers, the graph and the gdb metadata, and it stops props from applying static-lighting
    /// bakes.
    /// </summary>
    public static bool ForceEditorMode { get; set; }

    /// <summary>
    /// Same as the full overload with no name lookup, so materials resolve only through the byte
    /// reader.
    /// </summary>
    public static bool TryBuild(LevelEntry level, Func<string, byte[]> source, out string scenePath, out string error)
    {
        return TryBuild(level, source, null, out scenePath, out error);
    }

    /// <summary>
    /// Builds the level, packs it into a PackedScene and saves it to level.ScenePath. It returns
    /// false with a message when the directory, build, pack or save step fails. scenePath is set
    /// first, so callers receive the target path even on failure.
    /// </summary>
    public static bool TryBuild(LevelEntry level, Func<string, byte[]> source,
        Func<string, string> findByName,
        out string scenePath, out string error)
    {
        scenePath = level.ScenePath;

        // Shaders are warmed once per call, before Build creates any material from them.
        Engine_MdlMaterial.WarmShaders();
        Engine_ShadowProxy.WarmShader();
        Engine_TerrainSplatMaterial.WarmShaders();

        // The scene directory is created before the build, so a path that cannot be created stops
        // the call before any level work starts.
        if (!EnsureDirectory(level, out error)) return false;

        var scene = Build(level, source, findByName, out error);
        if (scene == null) return false;

        // Packing and saving are timed separately: sw is read after packing and restarted before
        // the save.
        var sw = Stopwatch.StartNew();
        var packed = new PackedScene();
        var packResult = packed.Pack(scene);
        if (packResult != Error.Ok)
        {
            // On a failed pack the built tree is no longer needed and is queued for freeing. On
            // success it is freed after the save, because the PackedScene holds its own serialized
            // copy of the tree.
            scene.QueueFree();
            error = $"could not pack scene: {packResult}";
            return false;
        }

        long packMs = sw.ElapsedMilliseconds;
        sw.Restart();
        var saveResult = ResourceSaver.Save(packed, level.ScenePath);
        scene.QueueFree();

        if (saveResult != Error.Ok)
        {
            error = $"could not save scene to {level.ScenePath}: {saveResult}";
            return false;
        }

        // The size comes from the globalized file path and stays 0 if the file cannot be found. It
        // is printed in megabytes; for example, 5,242,880 bytes prints as 5.0 MB.
        long sizeBytes = 0;
        string absolute = ProjectSettings.GlobalizePath(level.ScenePath);
        if (System.IO.File.Exists(absolute))
            sizeBytes = new System.IO.FileInfo(absolute).Length;
        GD.Print($"[level-save] {level}: pack {packMs} ms, save {sw.ElapsedMilliseconds} ms, " +
                 $"{sizeBytes / 1_048_576.0:0.0} MB at {level.ScenePath}");

        return true;
    }

        /// <summary>
        /// Decodes the <c>.genv</c> beside every stated grid, in declaration
        /// order. <c>null</c> when none paints a cell.
        /// </summary>
        private static Engine_PaintedDaySets LoadPaintedDaySets(LevelEntry level, StatedWorld stated,
            Func<string, byte[]> source, IReadOnlyList<byte[]> gdbs)
        {
            // All parsed grids are merged into one set, in landscape order. perDay only feeds the
            // log line; it tallies cells per painted day value.
            var sets = new Engine_PaintedDaySets();
            var perDay = new Dictionary<uint, int>();
            foreach (var landscape in stated.Landscapes)
            {
                // Vista landscapes without a .ghf have no .genv beside them and are skipped. A
                // missing file is skipped silently, while a parse failure is logged and skipped.
                if (landscape.Ghf.Length == 0) continue;
                string envPath = Engine_LevelGdb.SiblingWithExtension(landscape.Ghf, ".genv");
                byte[] file = source(envPath);
                if (file == null) continue;
                if (!Engine_PaintedDaySets.TryParse(file, out var grid, out string error))
                {
                    GD.Print($"[painted] {level.Name}: {envPath}: {error}");
                    continue;
                }
                // The count before Add lets the log show how many painted cells this grid
                // contributed.
                int before = sets.PaintedCells;
                sets.Add(grid);
                foreach (uint day in grid.Cells)
                    if (day != uint.MaxValue && day != 0u) perDay[day] = perDay.GetValueOrDefault(day) + 1;
                GD.Print($"[painted] {level.Name}: {envPath}: {grid.Width}x{grid.Height} cells at {grid.Cell} m " +
                    $"from ({grid.OriginX:0.#}, {grid.OriginZ:0.#}), {sets.PaintedCells - before} painted");
            }
            // Returning null lets the caller's "is { Any: true }" check skip reevaluation
            // entirely.
            if (sets.PaintedCells == 0) return null;

            // Blend times come from the gdb chain and are set only after every grid is added.
            // SeedDominantLayer then runs last, over the complete set.
            Engine_LightingTheme.ReadPaintedBlendTimes(gdbs, out float fadeIn, out float fadeOut);
            sets.BlendInSeconds = fadeIn;
            sets.BlendOutSeconds = fadeOut;
            sets.SeedDominantLayer();

            var days = new List<string>();
            // Each entry has the form day-hex, then x, then count. For example, day 0x1F on 12
            // cells prints as "0x0000001Fx12".
            foreach (var (day, count) in perDay)
                days.Add($"0x{day:X8}x{count}");
            GD.Print($"[painted] {level.Name}: {sets.PaintedCells} painted: {string.Join(" ", days)}; " +
                $"blend in/out {sets.BlendInSeconds:0.#}/{sets.BlendOutSeconds:0.#} s");
            return sets;
        }

    /// <summary>
    /// The heightfield the manifest states, where discovery found one the
    /// manifest does not list.
    /// </summary>
    private static string StatedHeightfield(LevelEntry level, ScenarioManifest manifest,
        Func<string, byte[]> read, string discovered)
    {
        // The discovered path wins when the manifest lists no grid or lists the discovered one (by
        // virtual path, ignoring case). Otherwise the first manifest grid is used if it resolves.
        // For example, discovering "a/x.ghf" when the manifest states a resolvable "b/y.ghf"
        // returns "b/y.ghf" and logs both.
        if (manifest.Ghf.Count == 0) return discovered;
        if (manifest.Ghf.Exists(line =>
                Engine_LevelManifest.VirtualPath(line).Equals(discovered, StringComparison.OrdinalIgnoreCase)))
            return discovered;

        // Only the first manifest grid is tried. If it does not resolve, the discovered path is
        // kept, even if that path is empty.
        if (!Engine_LevelManifest.TryResolvePath(manifest.Ghf[0], read, out string stated))
            return discovered;

        GD.Print($"[level] {level}: manifest states heightfield {stated}"
            + (discovered.Length != 0 ? $" (discovery had {discovered})" : string.Empty));
        return stated;
    }

    /// <summary>
    /// The .ehf landscapes the scenario states without a playable .ghf.
    /// </summary>
    public static List<string> VistaEhfPaths(LevelEntry level, Func<string, byte[]> source)
    {
        // An empty list is returned when no scenario manifest resolves. Without a .engine_level,
        // ReadStatedWorld lists the level's adjacent .ehf paths with no grid, so those count as
        // vistas here as well.
        var vista = new List<string>();
        if (!Engine_LevelManifest.TryResolve(level, source,
                out ScenarioManifest manifest, out _, out _)) return vista;
        string main = StatedHeightfield(level, manifest, source, level.HeightfieldPath);
        var stated = ReadStatedWorld(level, manifest, source, main);
        foreach (var landscape in stated.Landscapes)
            if (landscape.Ghf.Length == 0 && landscape.Ehf.Length != 0)
                vista.Add(landscape.Ehf);
        return vista;
    }

    /// <summary>
    /// Reports, per stated landscape, whether it can be drawn, then the
    /// listed grids no landscape draws, the water and the vista ocean.
    /// </summary>
    public static List<string> Audit(LevelEntry level, Func<string, byte[]> source)
    {
        var report = new List<string>();
        // The VFS configuration is applied before manifest resolution, in the same order as Build.
        Engine_LevelVfsConfig.Apply(level, source);
        if (!Engine_LevelManifest.TryResolve(level, source,
                out ScenarioManifest manifest, out _, out string scenario))
        { report.Add($"{level}: no scenario .list"); return report; }
        // Audit writes the resolved scenario back into the level when it had none, just as Build
        // does.
        if (level.Scenario.Length == 0) level.Scenario = scenario;

        string main = StatedHeightfield(level, manifest, source, level.HeightfieldPath);

        var stated = ReadStatedWorld(level, manifest, source, main);
        var grids = DecodeGrids(stated, source);
        var ground = GroundOf(grids);

        // Keyed by path stem and ignoring case. Heightfields are stored by the stem of their
        // .engine_level path and looked up later by the stem of each landscape's .ehf.
        var lightmapInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The gdb path is whatever TryRead leaves, even when it fails. The lightmap load then
        // decides whether any bakes exist.
        Engine_LevelGdb.TryRead(level, p => source(p), out string gdbPath);
        Engine_LevelBakedLighting.TryLoad(gdbPath, p => source(p), out var auditLightmaps, out _);
        string enginePath = Engine_LevelGdb.EngineLevelPath(level, source, gdbPath);
        // The .engine_level is read at its stated path first, then with a "data/" prefix.
        if (auditLightmaps != null &&
            (source(enginePath) ?? source("data/" + enginePath)) is { } auditBank)
        {
            foreach (var heightfield in Engine_EngineLevelFile.Parse(auditBank).Heightfields)
            {
                string diagnosis = "no bake";
                if (Engine_LevelBakedLighting.TryGetTerrainLightmap(
                        auditLightmaps, heightfield.LightmapKey, out var bake))
                {
                    var decoded = Engine_LevelBakedLighting.DecodeTexture(bake.Blob)?.GetImage();
                    if (decoded != null)
                    {
                        // Compressed images are decompressed first, because GetPixel reads
                        // uncompressed data.
                        if (decoded.IsCompressed()) decoded.Decompress();
                        double r = 0, g = 0, b = 0; int count = 0;
                        // Every second pixel in both directions is averaged. A 512x512 bake
                        // therefore samples 256x256, or 65,536 pixels, into the mean colour.
                        for (int y = 0; y < decoded.GetHeight(); y += 2)
                            for (int x = 0; x < decoded.GetWidth(); x += 2)
                            {
                                var pixel = decoded.GetPixel(x, y);
                                r += pixel.R; g += pixel.G; b += pixel.B; count++;
                            }
                        diagnosis = $"bake {decoded.GetWidth()}x{decoded.GetHeight()} {decoded.GetFormat()} " +
                            $"mean ({r / count:0.00},{g / count:0.00},{b / count:0.00})";
                    }
                    else diagnosis = "bake DID NOT DECODE";
                }
                // The diagnosis is "no bake" when the lightmap key has no entry, and "bake DID NOT
                // DECODE" when the entry fails to decode.
                lightmapInfo[StemOf(heightfield.Path)] = diagnosis;
            }
        }

        // Each stated landscape yields one report line, in stated order. The ok/MISSING verdict
        // mirrors what Build would place.
        foreach (var (landscape, heights) in grids)
        {
            bool isGrid = landscape.Ghf.Length != 0;
            // A splat material is tried only for grid landscapes that also name an .ehf.
            // LoadTerrainMaterial never returns null, so such landscapes always have a material
            // here.
            var splat = landscape.Ehf.Length != 0 && isGrid
                ? LoadTerrainMaterial(landscape.Ehf, source)
                : null;
            Engine_EhfPages.Built pages = null;
            // Colour pages are tried only for vista landscapes whose heights decoded, mirroring
            // Build's first choice for vistas.
            bool colourPages = !isGrid && heights != null && landscape.Ehf.Length != 0 &&
                source(landscape.Ehf) is { } audPatches &&
                Engine_EhfPages.TryBuild(audPatches, heights, out pages, out _);
            // A vista without pages falls back to the vista material order, where the page texture
            // comes first. Because that call also never returns null, "NO MATERIAL" appears only
            // for landscapes without an .ehf.
            if (!isGrid && !colourPages && landscape.Ehf.Length != 0)
                splat = LoadTerrainMaterial(landscape.Ehf, source, vista: true);

            // A landscape stands when its heights decoded and it has a grid, colour pages or a
            // material.
            bool standing = heights != null && (isGrid || colourPages || splat != null);
            string kind = isGrid ? "grid" : "vista";
            // The far corner is origin + (count - 1) × spacing. For example, 257x257 at spacing 2
            // from (0, 0) reports (0..512, 0..512).
            string size = heights == null
                ? "NO HEIGHTS"
                : $"{heights.Width}x{heights.Height}@{heights.Spacing} " +
                  $"at ({heights.OriginX:0.#},{heights.OriginZ:0.#})..({heights.OriginX + (heights.Width - 1) * heights.Spacing:0.#},{heights.OriginZ + (heights.Height - 1) * heights.Spacing:0.#}) " +
                  $"h {heights.MinHeight:0.#}..{heights.MaxHeight:0.#}";
            string layers = string.Empty;
            // The palette and background-page counts are shown only for vistas whose .ehf body
            // parses.
            if (!isGrid && landscape.Ehf.Length != 0 &&
                source(landscape.Ehf) is { } lodBytes &&
                Engine_EhfBody.TryParse(lodBytes, out var lodBody, out _))
                layers = " palette[" + string.Join(", ", lodBody.Lods.ConvertAll(l => System.IO.Path.GetFileName(l.BaseDiffuse))) +
                         $"] pages {lodBody.BackgroundPatches.Count} patch(es)";

            report.Add(
                $"{level}: {(standing ? "ok     " : "MISSING")} {kind} " +
                $"{StemOf(landscape.Ehf.Length != 0 ? landscape.Ehf : landscape.Ghf)}{layers} {size} " +
                $"{(colourPages ? $"COLOUR PAGES on {pages.Chunks}/{pages.GridChunks} chunks" : splat == null ? "NO MATERIAL" : splat.GetClass())} " +
                $"{(lightmapInfo.TryGetValue(StemOf(landscape.Ehf), out string diag) ? diag : "no record")}");
        }

        // Lists manifest grids that resolve but that no stated landscape draws. Build still feeds
        // these to nothing, so they only inform the audit.
        foreach (string path in manifest.Ghf)
        {
            if (!Engine_LevelManifest.TryResolvePath(path, source, out string ghf)) continue;
            if (stated.Landscapes.Exists(l => l.Ghf.Equals(ghf, StringComparison.OrdinalIgnoreCase)))
                continue;
            report.Add($"{level}: note   .list grid {ghf} is ground only (no .engine_level landscape draws it)");
        }

        // Sea level is taken from the first water file that parses with bodies: its lowest body
        // height minus 0.1. This mirrors how the water build places the ocean.
        float seaLevel = float.PositiveInfinity;
        foreach (string water in stated.Water)
        {
            byte[] bytes = source(water);
            // Files of 8 bytes or fewer are skipped, the same threshold used by
            // BuildWaterContainer and AddMist.
            if (bytes is null || bytes.Length <= 8) continue;
            if (!Engine_WaterFile.TryParse(bytes, out var scene, out _) || scene.Bodies.Count == 0) continue;

            int buried = 0;
            float lowest = float.PositiveInfinity;
            foreach (var body in scene.Bodies)
            {
                lowest = MathF.Min(lowest, body.BaseHeight);
                // A body counts as buried when at least one grid is known and the ground reports
                // no open cells under it. These are the bodies the water build leaves out.
                if (ground.GridCount != 0 && ground.OpenCells(body, true, out _) == 0) buried++;
            }
            if (!float.IsFinite(seaLevel)) seaLevel = lowest - 0.1f;
            report.Add($"{level}: water {StemOf(water)}: {scene.Bodies.Count} body(s), {buried} entirely under the ground");
        }

        if (float.IsFinite(seaLevel))
        {
            // Inland levels get a single note instead of the ocean statistics.
            if (!AllowsVistaOcean(level))
            {
                report.Add($"{level}: inland level ({level.LevelPath}) — vista ocean not applicable");
            }
            else
            {
            var chain = Engine_SkyEnvironment.BuildGdbChain(level, p => source(p));
            var heights = new List<string>();
            // The theme is sampled at the fractions 0, 0.25, 0.5 and 0.75 of the day, labelled 0,
            // 6, 12 and 18h. Each sample reads "no theme", "unstated" or the field's value.
            foreach (float time in new[] { 0f, 0.25f, 0.5f, 0.75f })
                heights.Add(chain.Count == 0 || !Engine_ThemeTimeline.TryExtractWaterBlended(chain, time, out var audTheme)
                    ? "no theme"
                    : !audTheme.Stated[DisableVistaWaterField] ? "unstated" : $"{audTheme[DisableVistaWaterField]:0.##}");
            report.Add($"{level}: ocean DisableVistaWater at 0/6/12/18h: {string.Join(" ", heights)}");
            // The percentage is taken over every decoded height sample from all landscapes. For
            // example, 250 of 1,000 samples below sea level prints 25.0%.
            int surfaces = 0, above = 0;
            foreach (var (_, gridHeights) in grids)
                if (gridHeights != null)
                    foreach (float h in gridHeights.Values)
                    { surfaces++; if (h < seaLevel) above++; }
            report.Add($"{level}: ocean at {seaLevel:0.###}: above the ground on {(surfaces == 0 ? 0 : 100.0 * above / surfaces):0.#}% of mapped samples");
            }
        }
        return report;
    }

    /// <summary>
    /// Returns the root node, or null with an error when the level has no heightfield or no
    /// placeable main terrain. Every return path after the reader is wrapped goes through Finished.
    /// Off the main thread, terrain and water build on pool workers and are joined before
    /// placement.
    /// </summary>
    public static Node3D Build(LevelEntry level, Func<string, byte[]> source,
        Func<string, string> findByName,
        out string error)
    {
        error = string.Empty;
        var clock = Stopwatch.StartNew();
        var phases = new List<(string Name, long Ms)>();
        long phaseStart = 0;
        // Each Phase call records the time since the previous call. For example, calls at 120 ms
        // and 300 ms log "manifest 120ms" and "preload 180ms".
        void Phase(string name)
        {
            long now = clock.ElapsedMilliseconds;
            phases.Add((name, now - phaseStart));
            phaseStart = now;
        }

        // Checked against the caller's reader before that reader is replaced by the caching
        // wrapper below.
        var supplementalViews = source != null && Engine_GameGdb.MatchesActiveResolver(source)
            ? Engine_GameGdb.GetSupplementalViews()
            : null;
        LevelReads reads = null;
        if (source != null)
        {
            // From here on, every read, including those in closures created later, goes through
            // LevelReads. Finished prints its totals.
            reads = new LevelReads(source);
            source = reads.Read;
            Engine_AnimCatalog.Prewarm();
        }

        // Starts as the discovered heightfield. A stated manifest grid may replace it below.
        string heightfieldPath = level.HeightfieldPath;
        ScenarioManifest manifest = null;
        if (source != null)
        {
            Engine_LevelVfsConfig.Apply(level, source);
            // When no manifest resolves, manifest stays null. ReadStatedWorld then falls back to
            // the level's own landscape paths.
            if (Engine_LevelManifest.TryResolve(level, source,
                    out ScenarioManifest resolved, out string statedBy, out string scenario))
            {
                manifest = resolved;
                if (level.Scenario.Length == 0) level.Scenario = scenario;
                GD.Print($"[level] LoadLevel world={level.World} level={level.Name} " +
                    $"scenario={scenario} " +
                    $"id=0x{Engine_LevelManifest.LevelId(level.Name):X8} — {statedBy}: {resolved.Describe()}");
            }
            else
            {
                GD.Print($"[level] {level}: no scenario .list, using discovered heightfield");
            }
        }
        Phase("manifest");

        // Preload, grid selection and the ordered resource reads need both a manifest and the read
        // cache. The cache exists only when a reader was given.
        if (manifest != null && reads != null)
        {
            Preload(level, manifest, reads);
            Phase("preload");
            heightfieldPath = StatedHeightfield(level, manifest, reads.Read, heightfieldPath);
            ReadGameOrderResources(level, manifest, reads.Read);
            Phase("game-order");
        }

        // Without any heightfield nothing can be drawn. Finished still runs so the read log and
        // the splat cache are handled.
        if (heightfieldPath.Length == 0)
        {
            Finished(level, reads, "build-failed");
            error = "level has no heightfield";
            return null;
        }

        // Used both for the prebuilt-mesh fallback and in the terrain error text.
        string meshPath = "game://" + heightfieldPath;
        var stated = ReadStatedWorld(level, manifest, source, heightfieldPath);
        Phase("engine-level");

            // terrainRead is the cached reader, or null when Build was given none. In that case
            // every TryHeights call reports "no reader".
            Func<string, byte[]> terrainRead = source;
            // Filled by BuildTerrain, possibly on the worker, and read only after the terrain
            // join, when it is handed to the sky node.
            var interactionGround = new Engine_LandscapeGround();
            // Set when the first landscape's grid bytes exist but do not decode. The build then
            // continues without terrain instead of failing.
            bool mainGridUnreadable = false;
            // Concurrent because BuildTerrain may run on a worker while this thread decodes the
            // same paths for water and lighting. A racing factory can run twice, but only one
            // result is kept, and failures are cached as well.
            var decodedGhfCache = new ConcurrentDictionary<string, (GhfHeights Grid, string Error, bool HasBytes)>(StringComparer.OrdinalIgnoreCase);
            var decodedEhfCache = new ConcurrentDictionary<string,
                (GhfHeights Grid, string Error)>(StringComparer.OrdinalIgnoreCase);
            // Measured on the same clock as the phases, so the final log shows when the worker
            // finished relative to the joins.
            long terrainDoneAt = 0;

            bool TryHeights(string path, out GhfHeights heights, out string ghfError, out bool hasBytes)
            {
                // There are four cached outcomes: no reader, bytes not found, bytes that fail to
                // decode (HasBytes true), and a decoded grid. Callers can tell "missing" from
                // "corrupt" by HasBytes.
                var cached = decodedGhfCache.GetOrAdd(path, p =>
                {
                    if (terrainRead == null) return (null, "no reader", false);
                    var bytes = terrainRead(p);
                    if (bytes == null) return (null, "not in any bank", false);
                    if (!Engine_GhfTerrain.TryDecode(bytes, out var grid, out string decodeError))
                        return (null, decodeError, true);
                    return (grid, string.Empty, true);
                });
                hasBytes = cached.HasBytes;
                ghfError = cached.Error;
                if (cached.Grid == null) { heights = null; return false; }
                heights = cached.Grid;
                return true;
            }

            bool TryEhfHeights(string path, byte[] ehfBytes, out GhfHeights heights, out string ehfError)
            {
                // The bytes matter only on the first call for a path. Later calls return the
                // cached grid or error whatever bytes they pass.
                var cached = decodedEhfCache.GetOrAdd(path, _ =>
                    Engine_EhfHeights.TryDecode(ehfBytes, out var grid, out string decodeError)
                        ? (grid, string.Empty) : (null, decodeError));
                ehfError = cached.Error;
                if (cached.Grid == null) { heights = null; return false; }
                heights = cached.Grid;
                return true;
            }

            // Builds chunk meshes for each stated landscape in stated order, without touching the
            // scene tree. The results are placed under the root after the join. Grid landscapes
            // prefer classic patches and then the modern splat mesh. Vistas prefer colour pages,
            // then a height mesh, then joined patches.
            List<BuiltLandscape> BuildTerrain()
            {
                var built = new List<BuiltLandscape>();
                int adjacent = 0;
                // Counts the landscapes that will load a splat material, so the last such load can
                // be signalled.
                int splatsLeft = stated.Landscapes.FindAll(l => l.Ehf.Length != 0 && l.Ghf.Length != 0).Count;
                foreach (var landscape in stated.Landscapes)
                {
                    // "first" means nothing has been built yet. ReadStatedWorld puts the main grid
                    // at index 0 whenever one is known, so this is normally the main landscape.
                    bool first = built.Count == 0;
                    bool hasSplat = landscape.Ehf.Length != 0 && landscape.Ghf.Length != 0;
                    Material material = hasSplat ? LoadTerrainMaterial(landscape.Ehf, source, findByName) : null;
                    // LastSplatBuilt is called right after the final splat material of this level
                    // is loaded.
                    if (hasSplat && --splatsLeft == 0)
                        Engine_TerrainSplatMaterial.LastSplatBuilt();

                    if (landscape.Ghf.Length != 0)
                    {
                        var chunks = new List<ArrayMesh>();
                        // The first landscape is named "Terrain"; others get "Terrain_" + stem +
                        // "_". AddChunks appends the chunk index, giving names like
                        // "Terrain_island_0".
                        string name = first ? TerrainNodeName : "Terrain_" + StemOf(landscape.Ghf) + "_";
                        if (TryHeights(landscape.Ghf, out var grid, out string ghfError, out bool hasBytes))
                        {
                            // The decoded grid joins the interaction ground whichever mesh path
                            // follows.
                            interactionGround.Add(grid);
                            string classicError = "no .ehf";
                            List<ArrayMesh> classic = null;
                            // Classic terrain is attempted only with the classic material active,
                            // an .ehf and a reader. A failure leaves classic null and keeps its
                            // message for the log.
                            if (Engine_ClassicMaterial.Active && landscape.Ehf.Length != 0 && terrainRead != null)
                            {
                                byte[] ehf = terrainRead(landscape.Ehf);
                                if (ehf != null && !Engine_ClassicTerrain.TryBuild(ehf, grid, name, out classic, out classicError))
                                    classic = null;
                            }
                            if (classic != null)
                            {
                                chunks = classic;
                                // Classic patches carry their own surface materials. With material
                                // null, AddChunks sets no override, and every chunk is later
                                // registered for lightmap binding.
                                material = null;
                                GD.Print($"[classic] {level}: terrain on the title's landscape shaders, {classic.Count} patch(es)");
                            }
                            else
                            {
                                if (Engine_ClassicMaterial.Active)
                                    GD.Print($"[classic] {level}: terrain stays on the modern splat ({classicError})");
                                chunks = Engine_LevelMesh.ToChunkMeshes(Engine_GhfTerrain.BuildMesh(grid, false), name);
                            }
                        }
                        else
                        {
                            ArrayMesh cachedMesh = first && terrainRead == null
                                ? ResourceLoader.Load<ArrayMesh>(meshPath, "ArrayMesh")
                                : null;
                            if (cachedMesh != null)
                                chunks.Add(cachedMesh);
                            else
                            {
                                GD.Print($"[level] {level}: heightfield {landscape.Ghf} did not decode ({ghfError})");
                                // Only a first landscape whose bytes existed marks the grid
                                // unreadable. A first grid with no bytes leaves its chunks empty,
                                // and the build then fails at the join.
                                mainGridUnreadable |= first && hasBytes;
                            }
                        }
                        if (!first)
                            GD.Print($"[level] {level}: landscape {landscape.Ehf} drawn from its grid {landscape.Ghf} ({chunks.Count} chunks, " +
                                (material == null ? "NO splat material" : "splat material") + ")");
                        // Grid is true even with no chunks. Placement skips empty landscapes, and
                        // the join check rejects an empty first one.
                        built.Add(new BuiltLandscape(landscape, name, true, chunks, material));
                    }
                    else
                    {
                        // A vista whose .ehf is missing is skipped entirely, so it adds no entry
                        // and does not use an adjacent number.
                        byte[] ehfBytes = terrainRead?.Invoke(landscape.Ehf);
                        if (ehfBytes == null)
                        {
                            GD.Print($"[level] {level}: landscape {landscape.Ehf} is not in any bank");
                            continue;
                        }
                        // Vistas are numbered AdjacentTerrain0, AdjacentTerrain1 and so on,
                        // counting only those whose bytes were found.
                        string name = $"{AdjacentNodeName}{adjacent++}";
                        string pagesError = "height grid did not decode";
                        // Colour pages come first. A paged vista carries no material and is marked
                        // Paged so placement keeps it.
                        bool decoded = TryEhfHeights(landscape.Ehf, ehfBytes, out var heights, out string ehfError);
                        if (decoded && Engine_EhfPages.TryBuild(ehfBytes, heights, out Engine_EhfPages.Built pages, out pagesError))
                        {
                            interactionGround.Add(heights);
                            GD.Print($"[vista] {level}: {name} from {landscape.Ehf} " +
                                $"({heights.Width}x{heights.Height} at {heights.Spacing} m, {pages.Chunks} chunks on {pages.Patches} colour page(s))");
                            built.Add(new BuiltLandscape(landscape, name, false, pages.Meshes, null, true));
                            continue;
                        }
                        // An empty ehfError means the heights decoded but pages were not built. A
                        // decode failure is reported instead by the patches log below.
                        if (ehfError.Length == 0)
                            GD.Print($"[vista] {level}: {name} colour pages not built ({pagesError}) — falling back");
                        // The vista material order tries the page texture before the splat.
                        material = LoadTerrainMaterial(landscape.Ehf, source, findByName, true);
                        if (decoded)
                        {
                            interactionGround.Add(heights);
                            var mesh = Engine_GhfTerrain.BuildMesh(heights, true);
                            GD.Print($"[vista] {level}: {name} from {landscape.Ehf} " +
                                $"({heights.Width}x{heights.Height} at {heights.Spacing} m, {mesh.TriangleCount} tris, " +
                                (material == null ? "NO splat material" : material.GetClass()) + ")");
                            built.Add(new BuiltLandscape(landscape, name, false, Engine_LevelMesh.ToChunkMeshes(mesh, name), material));
                        }
                        else
                        {
                            // With no height grid, the vista is drawn from its joined patches as
                            // one mesh. If no patch has triangles, nothing is added.
                            var patches = BuildPatches(level, landscape.Ehf, terrainRead);
                            if (patches != null)
                            {
                                GD.Print($"[vista] {level}: {name} from {landscape.Ehf} PATCHES ONLY — height grid " +
                                    $"did not decode ({ehfError}); {patches.TriangleCount} tris, " +
                                    (material == null ? "NO splat material" : material.GetClass()));
                                built.Add(new BuiltLandscape(landscape, name, false,
                                    new List<ArrayMesh> { Engine_LevelMesh.ToArrayMesh(patches, name) }, material));
                            }
                        }
                    }
                }
                terrainDoneAt = clock.ElapsedMilliseconds;
                return built;
            }

        // Off the main thread, terrain work starts on a pool worker now and overlaps the water,
        // lighting, props and entities work below. On the main thread the task stays null and
        // BuildTerrain runs at the join.
        var terrainTask = OS.GetThreadCallerId() == OS.GetMainThreadId()
            ? null
            : System.Threading.Tasks.Task.Run(() => BuildTerrain());

        // The root's X scale of -1 mirrors every child of the level along X.
        Node3D root = new()
        {
            Name = level.SceneNodeName,
            Scale = new Vector3(-1f, 1f, 1f),
        };
        root.SetMeta(WorldMeta, level.World);
        root.SetMeta(PathMeta, level.LevelPath);
            // The classic editor driver is added only while the classic material is active, and is
            // owned by the root so it is saved with the scene.
            if (Engine_ClassicMaterial.Active)
            {
                var driver = new Engine_ClassicEditorDriver { Name = "ClassicEditorDriver" };
                root.AddChild(driver);
                driver.Owner = root;
            }

        // Creates one MeshInstance3D per chunk, named name + index, under the container and owned
        // by the root. With a material, each chunk gets its own derived material as both the
        // override and surface 0's material.
        List<MeshInstance3D> AddChunks(Node3D container, string name, List<ArrayMesh> chunks, Material material)
        {
            var instances = new List<MeshInstance3D>(chunks.Count);
            for (int i = 0; i < chunks.Count; i++)
            {
                var instance = new MeshInstance3D { Layers = 33281u, Name = $"{name}{i}", Mesh = chunks[i] };
                if (material != null)
                {
                    var chunkMaterial = Engine_TerrainSplatMaterial.ForChunk(material, chunks[i]);
                    instance.MaterialOverride = chunkMaterial;
                    if (chunks[i].GetSurfaceCount() > 0)
                        chunks[i].SurfaceSetMaterial(0, chunkMaterial);
                }
                // Called whether or not a material was given.
                Engine_TerrainSplatMaterial.ApplyWeightSupport(instance, material);
                Engine_TerrainLodBias.Apply(instance);
                container.AddChild(instance);
                instance.Owner = root;
                instances.Add(instance);
            }
            return instances;
        }

        // Creates a Node3D directly under the root, owned by it so the packed scene keeps it.
        Node3D NewNode(string name)
        {
            var node = new Node3D { Name = name };
            root.AddChild(node);
            node.Owner = root;
            return node;
        }

        // Decodes every landscape's heights on this thread through the shared caches. The water
        // build and the static-lighting snapshot reuse these grids, and the terrain task reuses
        // any decode done here.
        var cachedGrids = new List<(StatedLandscape Landscape, GhfHeights Heights)>();
        foreach (var landscape in stated.Landscapes)
        {
            GhfHeights heights = null;
            if (landscape.Ghf.Length != 0)
            {
                if (TryHeights(landscape.Ghf, out var g, out _, out _))
                    heights = g;
            }
            else if (landscape.Ehf.Length != 0 && source != null)
            {
                var ehfBytes = source(landscape.Ehf);
                if (ehfBytes != null && TryEhfHeights(landscape.Ehf, ehfBytes, out var h, out _))
                    heights = h;
            }
            cachedGrids.Add((landscape, heights));
        }
        // Water is built on a worker only when Build itself runs off the main thread and the
        // display server is not headless. Otherwise it is built and attached now.
        var waterTask = OS.GetThreadCallerId() != OS.GetMainThreadId()
            && DisplayServer.GetName() != "headless"
            ? System.Threading.Tasks.Task.Run(() =>
                BuildWaterContainer(level, stated, source, findByName, cachedGrids))
            : null;
        // On the synchronous path the container is attached now, so the water theme below can be
        // applied immediately.
        if (waterTask == null)
        {
            AttachWaterContainer(root, BuildWaterContainer(level, stated, source, findByName, cachedGrids));
            Phase("water");
        }
            else Phase("water-kick");

        // Mist does not depend on the water or terrain and is attached directly.
        AddMist(level, stated, source, root);
        Phase("mist");

            // The lightmaps and probes loaded here feed props, entities and the terrain lightmap
            // binding at the end.
            LightmapContainer levelLightmaps = null;
            LightProbeField lightProbes = null;
            string levelGdbPath = string.Empty;
            // True when either the shadow cache or the ambient-occlusion cache failed to load. In
            // that case the bake is started only after props return a snapshot.
            bool staticLightingMiss = false;
            if (source != null)
            {
        Engine_LevelGdb.TryRead(level, p => source(p), out levelGdbPath);
        GD.Print($"[level] {level}: scenario='{level.Scenario}' gdb={levelGdbPath}");
                Engine_LevelBakedLighting.TryLoad(levelGdbPath, p => source(p), out levelLightmaps, out lightProbes);
                // The probes are published to a static before props and entities are built.
                Engine_LevelBakedLighting.CurrentProbes = lightProbes;
                Engine_LevelBakedLighting.PrepareObjectAtlas(levelLightmaps);
                GD.Print($"[baked] {level}: {Engine_LevelBakedLighting.Describe(levelLightmaps, lightProbes)}");

        bool shadowsCached = Engine_LevelShadowMaps.LoadOrClear(level, levelGdbPath);
        bool ambientCached = Engine_LevelAmbientOcclusion.LoadOrClear(level, levelGdbPath);
        staticLightingMiss = !shadowsCached || !ambientCached;

                // On a cache hit the scenario build is ensured now, without a snapshot.
                if (!staticLightingMiss)
                    Engine_LevelShadowPrebuild.EnsureScenarioBuiltAsync(level, levelGdbPath, null);
                else
                    GD.Print($"[level] {level}: static lighting cache miss (shadowsReady={shadowsCached}, aoReady={ambientCached}) -> baking asynchronously during load");
            }
            else
            {
                // Without a reader, the active scenario and both caches are cleared using an empty
                // gdb path.
                Engine_LevelShadowPrebuild.ClearActiveScenario();
                Engine_LevelShadowMaps.LoadOrClear(level, string.Empty);
                Engine_LevelAmbientOcclusion.LoadOrClear(level, string.Empty);
            }
            Phase("baked-lighting");

        LightingFrame lightingFrame = null;
        SkyTheme sky = null;
        SkyFrame skyFrame = null;
        WaterTheme water = null;

        if (source != null)
        {
                // The gdb chain also feeds painted day sets, clouds and the environment node
                // below.
                var gdbs = Engine_SkyEnvironment.BuildGdbChain(level, p => source(p));
                if (gdbs.Count != 0 && Engine_EnvironmentTheme.TryExtractSky(gdbs, out SkyTheme extracted))
                {
                    // A negative source time means none is stated, and 0.5 (12h) is used.
                    // PELDELIX_FORCE_TOD overrides it and is parsed with the invariant culture, so
                    // "0.25" reads as a quarter of the day under any locale.
                    float time = extracted.SourceTimeOfDay >= 0f ? extracted.SourceTimeOfDay : 0.5f;
                    string forced = System.Environment.GetEnvironmentVariable("PELDELIX_FORCE_TOD");
                    if (forced != null &&
                        float.TryParse(forced, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float f)) time = f;
                    // A blended sky for the chosen time replaces the single extracted theme, when
                    // one can be formed.
                    if (Engine_ThemeTimeline.TryExtractSkyBlended(gdbs, time, out var blended))
                        extracted = blended;
                    var frame = Engine_SkyFrame.Evaluate(extracted, time);
                    sky = extracted;
                    skyFrame = frame;
                    // Without a lighting blend, lightingFrame stays null: no sun is built and
                    // terrain gets no instance lighting.
                    if (Engine_ThemeTimeline.TryExtractLightingBlended(gdbs, time, out var lighting))
                        lightingFrame = Engine_LightingFrame.Evaluate(extracted, lighting, frame);
                    if (Engine_ThemeTimeline.TryExtractWaterBlended(gdbs, time, out var waterTheme))
                    {
                        // The water container may still be building on a
                        // worker; its theme is applied once it has joined.
                        if (waterTask != null) water = waterTheme;
                        else ApplyWaterTheme(root, waterTheme);
                    }
                }

            // The environment is built whenever a reader exists, even if no sky theme was
            // extracted.
            var worldEnvironment = Engine_SkyEnvironment.Build(level, p => source(p),
                out _, out var weather);
            if (worldEnvironment != null)
            {
                root.AddChild(worldEnvironment);
                worldEnvironment.Owner = root;
            }

            // The angle is the mean of the stated rotation range, in degrees, converted to
            // radians. For example, 80 to 100 gives 90°, which is π/2, and a direction of (0, 1).
            float windAngle = weather.HasWind
                ? (weather.WindXyRotationMin + weather.WindXyRotationMax) * 0.5f * (MathF.PI / 180f)
                : 0f;
            // The speed is the mean of the stated strength range; for example, 2 to 4 gives 3.
            float windSpeed = weather.HasWind
                ? (weather.WindStrengthMin + weather.WindStrengthMax) * 0.5f
                : 0f;
            Engine_MdlMaterial.WindDirection = weather.HasWind
                ? new Vector2(MathF.Cos(windAngle), MathF.Sin(windAngle))
                : Vector2.Zero;
            // The world wind is built as a Z-up vector scaled by speed and then rotated into Y-up
            // space. Both wind statics are reset to zero when no wind is stated.
            Engine_Weather.WindWorld = weather.HasWind
                ? Engine_GmdSkeleton.ZUpToYUp * (new Vector3(MathF.Cos(windAngle), MathF.Sin(windAngle), 0f) * windSpeed)
                : Vector3.Zero;

            // Weather effects are still built when the dynamic sky hides them, only made
            // invisible.
            var effects = Engine_Weather.Build(weather, windAngle, windSpeed);
            if (effects != null)
            {
                root.AddChild(effects);
                effects.Owner = root;
                if (Engine_DynamicSky.Enabled && Engine_DynamicSky.HideGameWeather)
                    effects.Visible = false;
            }
            if (Engine_DynamicSky.Enabled)
            {
                var dynamicRain = Engine_DynamicPrecipitation.Build();
                if (dynamicRain != null)
                {
                    root.AddChild(dynamicRain);
                    dynamicRain.Owner = root;
                }
            }

            // The sun, environment lighting and painted sets need a lighting frame. Celestial
            // elements and clouds need only the sky theme and frame.
            if (sky != null && skyFrame != null)
            {
                var skyTheme = sky;
                var frame = skyFrame;
                if (lightingFrame != null)
                {
                    var sun = Engine_LevelLighting.BuildSun(lightingFrame);
                    root.AddChild(sun);
                    sun.Owner = root;
                    if (worldEnvironment != null)
                        Engine_LevelLighting.ConfigureEnvironment(worldEnvironment.Environment, lightingFrame);
                    Engine_LevelBakedLighting.PublishThemeLighting(lightingFrame);
                    // The environment node receives the gdb chain, the sun and the painted sets.
                    // It is reevaluated at once only when painted sets exist.
                    if (worldEnvironment is Engine_SkyEnvironmentNode environmentNode)
                    {
                        environmentNode.LightingGdbs.AddRange(gdbs);
                        environmentNode.Sun = sun;
                        AndroidModernAmbientFold.Publish(environmentNode.Environment);
                        AndroidFableAmbientOff.Watch(environmentNode.Environment);
                        environmentNode.Painted = LoadPaintedDaySets(level, stated, source, gdbs);
                        if (environmentNode.Painted is { Any: true }) environmentNode.Reevaluate(true);
                    }
                    // The fog curve is solved here only to feed the log line below.
                    var atmosphere = Engine_SkyAtmosphere.FromFrame(frame, skyTheme);
                    var fogState = new AtmosphereState();
                    Engine_SkyAtmosphere.SolveFogCurve(atmosphere, fogState);
                    GD.Print($"[lighting] {level}: tod={frame.TimeOfDay:0.##} " +
                             $"sun=({lightingFrame.SunColour[0]:0.00},{lightingFrame.SunColour[1]:0.00},{lightingFrame.SunColour[2]:0.00})x{lightingFrame.SunEnergy:0.00} " +
                             $"shadow={lightingFrame.SunShadow} ambient={(lightingFrame.HasAmbient ? $"{lightingFrame.AmbientEnergy:0.00}" : "probes")}");
                    GD.Print($"[fog] {level}: " +
                        (fogState.HasFog
                            ? $"start={atmosphere.FoggingStart:0.#} " +
                              $"near={atmosphere.NearDistance:0.#}@{atmosphere.NearDensity:0.###} " +
                              $"far={atmosphere.FarDistance:0.#}@{atmosphere.FarDensity:0.###} " +
                              $"-> depth={fogState.FogOpticalDepthAtFar:0.###} " +
                              $"range={1f / fogState.FogRecipFarRange:0.#} " +
                              $"k={fogState.FogExponent:0.###} "
                            : "off ") +
                        $"closergb=({skyTheme.FogColour[0]:0.000}," +
                        $"{skyTheme.FogColour[1]:0.000},{skyTheme.FogColour[2]:0.000}) " +
                        $"closemax={skyTheme.CloseFogMaxDistance:0.#}");
                }

                var celestial = Engine_CelestialElements.Build(skyTheme, frame, p => source(p), 4);
                if (celestial != null)
                {
                    root.AddChild(celestial);
                    celestial.Owner = root;
                    // Owners are set one level deep, on the celestial node's direct children.
                    foreach (Node child in celestial.GetChildren())
                        child.Owner = root;
                    if (Engine_DynamicSky.Enabled && Engine_DynamicSky.HideGameCelestial)
                        celestial.Visible = false;
                }

                // Clouds use the frame's time, which reflects the forced time of day when one is
                // set.
                if (Engine_ThemeTimeline.TryExtractCloudsBlended(gdbs, frame.TimeOfDay, out var clouds))
                {
                    var dome = Engine_Clouds.Build(clouds, gdbs, frame.MainLightDirection, frame.MainLightColour,
                        p => source(p),
                        findByName is null ? null : new Engine_Clouds.FindByName(name => findByName(name)));
                    if (dome != null)
                    {
                        root.AddChild(dome);
                        dome.Owner = root;
                        foreach (Node child in dome.GetChildren()) child.Owner = root;
                        if (Engine_DynamicSky.Enabled && Engine_DynamicSky.HideGameClouds)
                            dome.Visible = false;
                    }
                }
            }
        }
        Phase("sky+lighting");
        // True in the editor or when ForceEditorMode is set. It selects editor markers and
        // disables prop bakes.
        bool inspectEditorHint = Godot.Engine.IsEditorHint() || ForceEditorMode;
        EntityInspectData inspectData = null;
        if (source != null)
        {
            inspectData = Engine_EntityInspect.Build(level,
                p => source(p),
                inspectEditorHint,
                supplementalViews);
        }
        Phase("inspect");

        if (source != null)
        {
            // Bakes are applied to props only after a static-lighting cache miss, and never in the
            // editor, in classic mode, or when Android levels ignore bakes.
            bool applyBakes = staticLightingMiss &&
                         !inspectEditorHint && !Engine_ClassicMaterial.Active && !AndroidBakedShadows.LevelsIgnoreBakes;
            var props = Engine_LevelProps.Build(level, p => source(p), lightProbes, lightingFrame, levelLightmaps,
                inspectData, supplementalViews, applyBakes,
                out Engine_LevelProps.StaticLightingBakeSnapshot staticLightingSnapshot, out PropBuildStats propStats);
                // On a miss, the snapshot collects the heights of the main grid and of every grid
                // not recognised as a vista heightfield. The async bake is then started with it,
                // even if props returned no snapshot.
                if (staticLightingMiss)
                {
                    if (staticLightingSnapshot != null)
                    {
                        foreach (var cached in cachedGrids)
                        {
                            var landscape = cached.Landscape;
                            GhfHeights grid = cached.Heights;
                            if (grid != null && landscape.Ghf.Length != 0)
                            {
                                bool isMainGrid =
                                    string.Equals(landscape.Ghf, heightfieldPath, StringComparison.OrdinalIgnoreCase)
                                    || !Engine_LevelShadowMaps.IsVistaHeightfieldPath(landscape.Ghf);
                                if (isMainGrid)
                                    staticLightingSnapshot.TerrainHeights.Add(grid);
                            }
                        }
                    }
                    Engine_LevelShadowPrebuild.EnsureScenarioBuiltAsync(level, levelGdbPath,
                        staticLightingSnapshot);
                }

            if (props != null)
            {
                root.AddChild(props);
                // Every descendant is owned by the root, because a packed scene saves only nodes
                // owned by its root.
                SetOwnerRecursive(props, root);
            }
            GD.Print($"[props] {level}: {propStats}");
            Phase("props");

            var entities = Engine_LevelEntities.Build(level, p => source(p), lightProbes, lightingFrame,
                inspectData, out EntityPlaceStats entityStats);
            if (entities != null)
            {
                root.AddChild(entities);
                SetOwnerRecursive(entities, root);
            }
            GD.Print($"[entities] {level}: {entityStats}");
            Phase("entities");

            // Markers are built only for containers that have no placed prop.
            if (inspectEditorHint && inspectData != null)
            {
                var markers = Engine_EntityInspect.BuildMarkers(inspectData);
                if (markers != null)
                {
                    root.AddChild(markers);
                    markers.Owner = root;
                    foreach (Node child in markers.GetChildren())
                        child.Owner = root;
                    GD.Print($"[inspect] {level}: {markers.GetChildCount()} " +
                        "container marker(s) without a placed prop");
                }
            }

            if (inspectEditorHint)
            {
                // Collects the record hashes already spawned by props, entities and then level
                // markers, so the level markers skip those records.
                var spawned = new HashSet<uint>();
                LevelRecordMetadata.CollectRecordHashes(props, spawned, true);
                LevelRecordMetadata.CollectRecordHashes(entities, spawned, true);
                var levelMarkers = Engine_LevelMarkers.Build(level, p => source(p), spawned, out MarkerBuildStats markerStats);
                if (levelMarkers != null)
                {
                    root.AddChild(levelMarkers);
                    SetOwnerRecursive(levelMarkers, root);
                    LevelRecordMetadata.CollectRecordHashes(levelMarkers, spawned, true);
                    GD.Print($"[markers] {level}: {markerStats}");
                }
                // The graph and the gdb paths are stored only when a level gdb was found. The save
                // path is the gdb's sibling with ".save".
                if (!string.IsNullOrEmpty(levelGdbPath))
                {
                    var graph = Engine_KynapseGraph.Build(level, p => source(p), levelGdbPath);
                    if (graph != null)
                    {
                        root.AddChild(graph);
                        SetOwnerRecursive(graph, root);
                    }
                    root.SetMeta("gdb_level_path", levelGdbPath);
                    root.SetMeta("gdb_save_path", Engine_LevelGdb.SiblingWithExtension(levelGdbPath, ".save"));
                }
                root.SetMeta("gdb_level_name", level.Name);
                root.SetMeta("gdb_scenario_name", level.Scenario);
                // Falls back from the level's scenario list to its current scenario, then to
                // "DefaultScenario".
                string[] scenarios = level.Scenarios.Length != 0
                    ? level.Scenarios
                    : !string.IsNullOrEmpty(level.Scenario) ? new[] { level.Scenario } : new[] { "DefaultScenario" };
                root.SetMeta("gdb_available_scenarios", scenarios);
                // The hashes are widened from uint to long for the metadata array, which keeps
                // every value non-negative.
                var hashes = new long[spawned.Count];
                int next = 0;
                foreach (uint hash in spawned)
                    hashes[next++] = hash;
                root.SetMeta("gdb_spawned_record_hashes", hashes);
                Phase("editor-overlays");
            }
        }

        // The water container is attached before the deferred theme is applied, because
        // ApplyWaterTheme finds it by path under the root.
        if (waterTask != null)
        {
            AttachWaterContainer(root, waterTask.GetAwaiter().GetResult());
            if (water != null)
                ApplyWaterTheme(root, water);
            Phase("water-wait");
        }

        // On the main thread the terrain is built here, synchronously, after everything else.
        var streamChunks = terrainTask == null ? BuildTerrain() : terrainTask.GetAwaiter().GetResult();
        Phase("terrain-wait");

        // The interaction ground is complete only after the terrain join. The sky node is found by
        // name among the root's children.
        var skyNode = root.GetNodeOrNull<Engine_SkyEnvironmentNode>("SkyEnvironment");
        if (skyNode != null)
            skyNode.InteractionGround = interactionGround;

            // An undecodable main grid leaves a level without terrain but still returns it.
            // Otherwise the first built landscape must be a grid with chunks, or the whole build
            // fails and the root is freed.
            if (mainGridUnreadable)
                GD.PrintErr($"[level] {level}: standing WITHOUT terrain — {meshPath} is in the banks but did not decode");
            else if (streamChunks.Count == 0 || !streamChunks[0].Grid || streamChunks[0].Chunks.Count == 0)
            {
                Finished(level, reads, "build-failed");
                root.QueueFree();
                error = $"terrain mesh did not load from {meshPath}";
                return null;
            }

            // Every grid landscape's chunks go under this one Terrain node. Each vista gets its
            // own node.
            var collision = NewNode(TerrainNodeName);
            var landscapeChunks = new List<MeshInstance3D>();
            var landscapeSurfaces = new List<(string HeightfieldPath, MeshInstance3D Mesh)>();

            foreach (var placed in streamChunks)
            {
                if (placed.Chunks.Count == 0) continue;
                // A vista with neither pages nor a material is not drawn. Grid landscapes are kept
                // even without a material, as with classic patches.
                if (!placed.Grid && !placed.Paged && placed.Material is null)
                {
                    GD.Print($"[vista] {level}: {placed.Name} ({placed.Landscape.Ehf}) NOT DRAWN — no splat and no placeable colour pages");
                    continue;
                }

                var container = placed.Grid ? collision : NewNode(placed.Name);
                var chunkMeshes = AddChunks(container, placed.Name, placed.Chunks, placed.Material);
                landscapeChunks.AddRange(chunkMeshes);

                // Paged vista chunks cast no shadows, and each is registered for lightmap binding.
                // Those whose surface material carries the vista meta are tracked for the classic
                // vista mist.
                if (placed.Paged)
                {
                    foreach (var chunk in chunkMeshes)
                    {
                        chunk.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                        landscapeSurfaces.Add((placed.Landscape.Ehf, chunk));
                        if (chunk.Mesh is { } mesh && mesh.GetSurfaceCount() > 0 &&
                            mesh.SurfaceGetMaterial(0) is ShaderMaterial vistaCut &&
                            vistaCut.HasMeta(Engine_ClassicVista.VistaMeta))
                            Engine_ClassicVistaMist.Track(chunk);
                    }
                    continue;
                }

                // Without overrides, every chunk is registered. With overrides, one chunk per
                // distinct material is enough, because binding sets parameters on the material
                // shared by all its chunks.
                if (chunkMeshes[0].MaterialOverride == null)
                {
                    foreach (var chunk in chunkMeshes)
                        landscapeSurfaces.Add((placed.Landscape.Ehf, chunk));
                }
                else
                {
                    var registered = new HashSet<Material>();
                    foreach (var chunk in chunkMeshes)
                    {
                        var material = chunk.MaterialOverride;
                        if (material != null && registered.Add(material))
                            landscapeSurfaces.Add((placed.Landscape.Ehf, chunk));
                    }
                }
            }
            // Lightmaps are bound only when the level shipped a lightmap container and a reader
            // exists.
            if (levelLightmaps != null && source != null)
            {
                BindTerrainLightmaps(level, landscapeSurfaces, levelLightmaps, levelGdbPath, source);
            }
            if (lightingFrame != null)
            {
                foreach (var instance in landscapeChunks)
                    Engine_LevelBakedLighting.ApplyInstanceLighting(instance, lightingFrame);
            }
            Phase("terrain-join");

            // The active title gets the finished root for its own dressing before the build is
            // logged as complete.
            Engine_TitleGame.Active.DressLevel(root, level);

            GD.Print($"[level-build] {level}: {clock.ElapsedMilliseconds} ms of construction — " +
                $"{string.Join("  ", phases.ConvertAll(p => $"{p.Name} {p.Ms}ms"))}  (terrain task done at {terrainDoneAt}ms)");
            Finished(level, reads, "build-complete");
            return root;
    }

    /// <summary>
    /// Called on every Build outcome once the level is resolved. It prints the read-cache totals
    /// when a reader was wrapped and always clears the shared splat cache.
    /// </summary>
    private static void Finished(LevelEntry level, LevelReads reads, string outcome)
    {
        if (reads != null)
            GD.Print($"[level-reads] {level}: {outcome} {reads.Complete()}");
        Engine_TerrainSplatMaterial.ClearSharedCache();
    }

    /// <summary>
    /// A shared-key terrain bake composed from its intensity and colour
    /// blobs, one texel per cell of the landscape's height grid.
    /// </summary>
    private static ImageTexture ComposeFable3TerrainBake(string ehfPath, TerrainLightmap bake, Func<string, byte[]> source)
    {
        // The .ehf is read at its path or with a "data/" prefix, gunzipped if needed, and must
        // state a grid of at least 2x2.
        byte[] file = source(ehfPath) ?? source("data/" + ehfPath);
        if (file == null) return null;
        byte[] body = Engine_GameGzip.MaybeGunzip(file);
        if (body == null || !Engine_EhfHeights.TryReadSize(body, out int width, out int height) || width < 2 || height < 2)
            return null;
        // One texel per grid cell: a 257x257 height grid composes a 256x256 bake.
        var image = Engine_LevelBakedLighting.ComposeFable3Bake(bake.IntensityBlob, bake.Blob, width - 1, height - 1);
        if (image == null) return null;
        return Engine_TextureUpload.CreateTexture(image, false);
    }

    /// <summary>
    /// Binds each drawn landscape's baked lightmap, as the .engine_level
    /// states it, to that landscape's terrain materials.
    /// </summary>
    private static void BindTerrainLightmaps(LevelEntry level, List<(string HeightfieldPath, MeshInstance3D Mesh)> surfaces,
        LightmapContainer lightmaps, string gdbPath, Func<string, byte[]> source)
    {
        // The landscapes' lightmap keys come from the .engine_level. Without it, no terrain
        // material gets a lightmap.
        string enginePath = Engine_LevelGdb.EngineLevelPath(level, source, gdbPath);
        byte[] bank = source(enginePath) ?? source("data/" + enginePath);
        if (bank == null)
        {
            GD.Print($"[baked] {level}: no .engine_level at {enginePath}, terrain unlit");
            return;
        }
        var engineLevel = Engine_EngineLevelFile.Parse(bank);
        // bound feeds the "shipped but not drawn" report, textures decodes each key once, and
        // reported logs each key once.
        var bound = new HashSet<ulong>();
        var textures = new Dictionary<ulong, ImageTexture>();
        var reported = new HashSet<ulong>();

        foreach (var (heightfieldPath, instance) in surfaces)
        {
            // The materials to bind are the override, or else every shader material on the mesh's
            // surfaces. Chunks without shader materials are logged and skipped.
            var materials = new List<ShaderMaterial>();
            if (instance.MaterialOverride is ShaderMaterial overrideMaterial)
                materials.Add(overrideMaterial);
            else if (instance.Mesh is { } surfaceMesh)
            {
                for (int s = 0; s < surfaceMesh.GetSurfaceCount(); s++)
                    if (surfaceMesh.SurfaceGetMaterial(s) is ShaderMaterial surfaceMaterial)
                        materials.Add(surfaceMaterial);
            }
            if (materials.Count == 0)
            {
                GD.Print($"[baked] {level}: {heightfieldPath} carries " +
                    (instance.MaterialOverride == null ? "no material" : instance.MaterialOverride.GetClass()) +
                    ", not the splat — its bake has nowhere to go");
                continue;
            }

            foreach (var heightfield in engineLevel.Heightfields)
            {
                // Heightfields match by leaf name only, ignoring directories and case. The first
                // match ends the search for this surface.
                if (!SameAsset(heightfield.Path, heightfieldPath)) continue;
                if (!Engine_LevelBakedLighting.TryGetTerrainLightmap(lightmaps, heightfield.LightmapKey, out TerrainLightmap bake))
                {
                    GD.Print($"[baked] {level}: heightfield states lightmap " +
                        $"0x{heightfield.LightmapKey:X16} but the .lmp has no such entry");
                    break;
                }
                // With a shared key table, the bake is composed from the landscape's grid size.
                // Otherwise the blob is decoded on its own. Either way the result is cached per
                // key.
                ImageTexture texture = lightmaps.SharedKeyTable
                    ? GetTerrainLightmapTexture<ImageTexture>(textures, heightfield.LightmapKey, bake.Blob,
                        _ => ComposeFable3TerrainBake(heightfield.Path, bake, source))
                    : GetTerrainLightmapTexture<ImageTexture>(textures, heightfield.LightmapKey, bake.Blob,
                        Engine_LevelBakedLighting.DecodeTexture);
                if (texture == null)
                {
                    GD.Print($"[baked] {level}: lightmap 0x{heightfield.LightmapKey:X16} did not decode");
                    break;
                }

                // Every collected material gets the texture, including classic and vista surfaces
                // that are then replaced below.
                foreach (var material in materials)
                {
                    material.SetShaderParameter("lightmap", texture);
                    material.SetShaderParameter("has_lightmap", true);
                }

                // Vista surfaces marked with both vista and grid meta are swapped for lightmapped
                // copies. The grid meta's X and Y pass through as an offset, and its Z scales the
                // UV factor: a 256-wide texture with Z of 2 gives 1/512.
                if (instance.MaterialOverride == null && instance.Mesh is { } vistaMesh)
                {
                    for (int s = 0; s < vistaMesh.GetSurfaceCount(); s++)
                    {
                        if (vistaMesh.SurfaceGetMaterial(s) is not ShaderMaterial vista ||
                            !vista.HasMeta(Engine_ClassicVista.VistaMeta) ||
                            !vista.HasMeta(Engine_ClassicVista.GridMeta))
                            continue;
                        Vector3 grid = vista.GetMeta(Engine_ClassicVista.GridMeta).AsVector3();
                        var lit = Engine_ClassicVista.Lightmapped(vista, texture, new Vector2(grid.X, grid.Y),
                            new Vector2(1f / (texture.GetWidth() * grid.Z), 1f / (texture.GetHeight() * grid.Z)));
                        if (lit != null)
                            vistaMesh.SurfaceSetMaterial(s, lit);
                    }
                }

                if (instance.MaterialOverride == null && instance.Mesh is { } classicMesh)
                {
                    for (int s = 0; s < classicMesh.GetSurfaceCount(); s++)
                    {
                        if (classicMesh.SurfaceGetMaterial(s) is not ShaderMaterial classic ||
                            !classic.HasMeta(Engine_ClassicMaterial.ClassicMeta))
                            continue;
                        // Rebuilds the classic pass chain pass by pass, relinking each lit pass
                        // onto a new chain.
                        ShaderMaterial head = null;
                        ShaderMaterial tail = null;
                        Material pass = classic;
                        while (pass is ShaderMaterial current)
                        {
                            var lit = Engine_ClassicMaterial.WithAmbient(current, 1, texture, true) ?? current;
                            // When WithAmbient returns the same instance, a shallow copy is made.
                            // Clearing NextPass on the original would otherwise cut the chain
                            // being walked.
                            if (ReferenceEquals(lit, current))
                                lit = Engine_MaterialCopy.Shallow(current);
                            // The cell size defaults to 0.5 without meta. A 256-wide lightmap then
                            // gives a UV factor of 1/128.
                            float cellSize = current.HasMeta(Engine_ClassicTerrain.CellSizeMeta)
                                ? current.GetMeta(Engine_ClassicTerrain.CellSizeMeta).AsSingle()
                                : 0.5f;
                            lit.SetShaderParameter("vs_g_LandscapeLightmapUVFactor",
                                new Vector4(1f / (texture.GetWidth() * cellSize), 1f / (texture.GetHeight() * cellSize), 1f, 1f));
                            lit.NextPass = null;
                            if (head == null) head = lit;
                            else tail.NextPass = lit;
                            tail = lit;
                            pass = current.NextPass;
                        }
                        if (head != null)
                            classicMesh.SurfaceSetMaterial(s, head);
                    }
                }

                // Recorded per key, so a heightfield drawn by any surface is not reported as
                // unused.
                bound.Add(heightfield.LightmapKey);
                // Shared-key bakes are always treated as aligned. Others must be one texel smaller
                // than their samples, as with 257 samples and a 256-wide texture.
                bool aligned = lightmaps.SharedKeyTable ||
                    texture.GetWidth() == bake.SamplesX - 1u && texture.GetHeight() == bake.SamplesY - 1u;
                if (reported.Add(heightfield.LightmapKey))
                    GD.Print($"[baked] {level}: terrain lightmap 0x{heightfield.LightmapKey:X16} " +
                        $"({texture.GetWidth()}x{texture.GetHeight()} over {bake.SamplesX}x{bake.SamplesY} samples" +
                        (aligned ? "" : ", NOT CELL-ALIGNED") + ") applied from " + heightfield.Path);
                break;
            }
        }

        // Reports heightfields whose lightmap is in the container but that no drawn surface
        // matched.
        foreach (var heightfield in engineLevel.Heightfields)
        {
            if (!bound.Contains(heightfield.LightmapKey) && lightmaps.TerrainLightmapBlobs.ContainsKey(heightfield.LightmapKey))
                GD.Print($"[baked] {level}: lightmap 0x{heightfield.LightmapKey:X16} for {heightfield.Path} is shipped but nothing draws that heightfield");
        }
    }

        /// <summary>
        /// Decodes each lightmap key once and reuses it for every surface
        /// that states it.
        /// </summary>
        internal static T GetTerrainLightmapTexture<T>(Dictionary<ulong, T> textures,
            ulong key, byte[] blob, Func<byte[], T> decode) where T : class
        {
            // Null results are cached too, so a failed decode is not retried for the same key.
            if (!textures.TryGetValue(key, out T texture))
            {
                texture = decode(blob);
                textures.Add(key, texture);
            }
            return texture;
        }

    private static bool SameAsset(string a, string b)
    {
        // Empty paths never match. For example, "a/b/Main.ehf" and "c\\main.EHF" do match.
        if (a.Length == 0 || b.Length == 0) return false;
        return string.Equals(LeafName(a), LeafName(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string LeafName(string path)
    {
        // Either separator ends the directory part; a path without one is its own leaf.
        int cut = path.LastIndexOfAny(new[] { '/', '\\' });
        return cut < 0 ? path : path[(cut + 1)..];
    }

    /// <summary>
    /// Tries, in order: the page texture (vistas only), a splat built from the .ehf bytes, a
    /// prebuilt .mat, the page texture again, the bare splat shader, and finally a plain material.
    /// It never returns null.
    /// </summary>
    private static Material LoadTerrainMaterial(string ehfPath, Func<string, byte[]> source = null,
        Func<string, string> findByName = null, bool vista = false)
    {
        if (vista)
        {
            var page = LoadPageMaterial(ehfPath);
            if (page != null) return page;
        }

        byte[] bytes = source?.Invoke(ehfPath);
        if (bytes != null &&
            Engine_TerrainSplatMaterial.TryBuild(bytes, p => source(p),
                findByName == null ? null : new Engine_TerrainSplatMaterial.FindByName(n => findByName(n)),
                out ShaderMaterial splat, out _))
        {
            // The material is named after the leaf after the last '/'. A path without '/' uses the
            // whole path.
            splat.ResourceName = ehfPath[(ehfPath.LastIndexOf('/') + 1)..];
            return splat;
        }

        var prebuilt = ResourceLoader.Load<ShaderMaterial>("game://" + ehfPath + ".mat", "ShaderMaterial");
        if (prebuilt != null) return prebuilt;

        var fallback = LoadPageMaterial(ehfPath);
        if (fallback != null) return fallback;

        var shader = GD.Load<Shader>("res://src/Engine/level/terrain/terrain_splat.gdshader");
        if (shader != null) return new ShaderMaterial { Shader = shader };

        return new StandardMaterial3D
        {
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            Roughness = 0.9f,
            Metallic = 0f,
            SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled,
        };
    }

    private static Material LoadPageMaterial(string ehfPath)
    {
        var texture = ResourceLoader.Load<Texture2D>("game://" + ehfPath, "Texture2D");
        if (texture == null) return null;
        return new StandardMaterial3D
        {
            AlbedoTexture = texture,
            Metallic = 0f,
            Roughness = 0.9f,
            SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
    }

    /// <summary>
    /// Prefetches every file the manifest names, plus the .gdb's siblings
    /// and the level's VFS candidates, into the level's read cache.
    /// </summary>
    private static void Preload(LevelEntry level, ScenarioManifest manifest, LevelReads reads)
    {
        // Paths are deduplicated by exact, case-sensitive comparison, keeping first-seen order for
        // the prefetch.
        var set = (Seen: new HashSet<string>(StringComparer.Ordinal), Wanted: new List<string>());
        AddWantedBucket(manifest.Gdb, ref set);
        AddWantedBucket(manifest.EngineTheme, ref set);
        AddWantedBucket(manifest.Ghf, ref set);
        AddWantedBucket(manifest.AudioMaps, ref set);
        AddWantedBucket(manifest.Hdb, ref set);
        AddWantedBucket(manifest.Genv, ref set);
        AddWantedBucket(manifest.EngineLevel, ref set);
        AddWantedBucket(manifest.AiConfig, ref set);
        AddWantedBucket(manifest.Save, ref set);
        AddWantedBucket(manifest.HavokScenario, ref set);
        AddWantedBucket(manifest.Unrecognized, ref set);

        // Siblings are derived only from the first gdb line.
        if (manifest.Gdb.Count != 0)
        {
            string gdb = Engine_LevelManifest.VirtualPath(manifest.Gdb[0]);
            foreach (string extension in new[] { ".lmp", ".gdb", ".save", ".engine_level" })
                AddWanted(Engine_LevelGdb.SiblingWithExtension(gdb, extension), ref set);
        }
        foreach (string candidate in Engine_LevelVfsConfig.CandidatePaths(level))
            AddWanted(candidate, ref set);

        var sw = Stopwatch.StartNew();
        // The log names at most eight unresolved leaves, sorted. For example, 11 unresolved paths
        // print eight names followed by ", ...".
        var (found, unresolved) = reads.Prefetch(set.Wanted);
        string line = $"[level-preload] {level}: {found}/{set.Wanted.Count} manifest file(s) in {sw.ElapsedMilliseconds} ms";
        if (unresolved.Count != 0)
        {
            unresolved.Sort(StringComparer.Ordinal);
            var shown = new List<string>();
            for (int i = 0; i < unresolved.Count && shown.Count < 8; i++)
                shown.Add(LeafName(unresolved[i]));
            line += $" — {unresolved.Count} unresolved: {string.Join(", ", shown)}" +
                (unresolved.Count > shown.Count ? ", ..." : string.Empty);
        }
        GD.Print(line + $"; cache snapshot: {reads.Snapshot()}");
    }

    /// <summary>
    /// Reads the manifest's grids, audio maps, height databases and env grids in that fixed order.
    /// Each read is logged with its size or as a failure; the bytes are not kept here.
    /// </summary>
    private static void ReadGameOrderResources(LevelEntry level, ScenarioManifest manifest, Func<string, byte[]> source)
    {
        foreach (var (kind, lines) in new (string, List<string>)[]
                 {
                     (".ghf  (terrain grid)", manifest.Ghf),
                     ("audio map layer", manifest.AudioMaps),
                     (".hdb  (height database)", manifest.Hdb),
                     (".genv (env grid)", manifest.Genv),
                 })
        {
            foreach (string line in lines)
            {
                string path = Engine_LevelManifest.VirtualPath(line);
                byte[] bytes = source(path);
                GD.Print(bytes != null
                    ? $"[level] {kind} loaded ({bytes.Length} bytes)  {path}"
                    : "[level] " + kind + " load FAILED: " + path);
            }
        }
    }

    /// <summary>
    /// Sets the owner depth-first on the node and every descendant, so packing keeps the whole
    /// subtree.
    /// </summary>
    private static void SetOwnerRecursive(Node node, Node root)
    {
        node.Owner = root;
        foreach (Node child in node.GetChildren())
            SetOwnerRecursive(child, root);
    }

    /// <summary>
    /// Builds the water container and attaches it in one step, on the calling thread.
    /// </summary>
    private static void AddWater(LevelEntry level, StatedWorld stated, Func<string, byte[]> source,
        Func<string, string> findByName, Node3D root,
        List<(StatedLandscape Landscape, GhfHeights Heights)> predecodedGrids = null)
    {
        AttachWaterContainer(root, BuildWaterContainer(level, stated, source, findByName, predecodedGrids));
    }

    /// <summary>
    /// A null container is ignored. Owners are set one level deep, which covers the water bodies
    /// and the vista ocean.
    /// </summary>
    private static void AttachWaterContainer(Node3D root, Node3D container)
    {
        if (container == null) return;
        root.AddChild(container);
        container.Owner = root;
        foreach (Node child in container.GetChildren())
            child.Owner = root;
    }

    /// <summary>
    /// Builds every stated water body that is not entirely under the
    /// ground, plus the vista ocean at the lowest body's height.
    /// </summary>
    private static Node3D BuildWaterContainer(LevelEntry level, StatedWorld stated, Func<string, byte[]> source,
        Func<string, string> findByName,
        List<(StatedLandscape Landscape, GhfHeights Heights)> predecodedGrids = null)
    {
        // Returns null without a reader, or when no body is built. The container is not yet in any
        // tree, so Free is immediate.
        if (source == null) return null;

        var container = new Node3D { Name = WaterNodeName };
        int bodies = 0;
        int tiles = 0;
        int buried = 0;
        // Predecoded grids come from Build's caches. Audit-style callers decode here instead.
        var grids = predecodedGrids ?? DecodeGrids(stated, source);
        var ground = GroundOf(grids);
        WaterBody lowestBody = null;
        string lowestPath = string.Empty;
        Aabb? bounds = null;

        foreach (string waterPath in stated.Water)
        {
            byte[] bytes = source(waterPath);
            if (bytes == null || bytes.Length <= 8) continue;
            if (!Engine_WaterFile.TryParse(bytes, out WaterScene scene, out string parseError))
            {
                GD.Print($"[water] {level}: {waterPath}: {parseError}");
                continue;
            }

            // Water is matched to a grid landscape by file stem. Only grid landscapes, not vistas,
            // provide the ground texture.
            string ghfPath = stated.GridFor(waterPath);
            ImageTexture heightTexture = null;
            Vector4 terrainBounds = Vector4.Zero;
            GhfHeights grid = ghfPath.Length != 0 ? grids.Find(g => g.Landscape.Ghf == ghfPath).Heights : null;
            if (!Engine_WaterMaterial.GuestMode && grid != null && grid.Width > 1 && grid.Height > 1)
            {
                // The float heights are copied byte for byte into a single-channel float image, 4
                // bytes per sample.
                var raw = new byte[grid.Values.Length * 4];
                Buffer.BlockCopy(grid.Values, 0, raw, 0, raw.Length);
                var image = Image.CreateFromData(grid.Width, grid.Height, false, Image.Format.Rf, raw);
                if (!image.IsEmpty())
                    heightTexture = Engine_TextureUpload.CreateTexture(image, false);
                // The bounds hold the origin and the reciprocal extent. For example, 257 samples
                // at spacing 2 give 1/512.
                terrainBounds = new Vector4(grid.OriginX, grid.OriginZ,
                    1f / ((grid.Width - 1) * grid.Spacing), 1f / ((grid.Height - 1) * grid.Spacing));
            }

            int built = 0;
            float lowest = float.PositiveInfinity;
            for (int i = 0; i < scene.Bodies.Count; i++)
            {
                var body = scene.Bodies[i];
                // The ocean reference is the lowest finite body of the first file that has one;
                // later files never compete. The check comes before the buried test, so a buried
                // body can still set the ocean height.
                if ((lowestPath.Length == 0 || lowestPath == waterPath) && float.IsFinite(body.BaseHeight) &&
                    (lowestBody == null || body.BaseHeight < lowestBody.BaseHeight))
                {
                    lowestBody = body;
                    lowestPath = waterPath;
                }

                // Buried bodies are counted and not built, but only when at least one grid
                // decoded.
                if (ground.GridCount != 0 && ground.OpenCells(body, true, out _) == 0)
                {
                    buried++;
                    continue;
                }

                var mesh = Engine_WaterMesh.BuildBody(body, Engine_ClassicMaterial.Active);
                if (mesh == null) continue;

                string name = $"WaterBody{bodies}";
                string classicError = string.Empty;
                // The classic water is tried when available. Its failure is logged, and the modern
                // material is used instead.
                ShaderMaterial classic = Engine_ClassicWater.Available
                    ? Engine_ClassicWater.Build(body, mesh, p => source(p),
                        findByName == null ? null : new Engine_WaterMaterial.FindByName(n => findByName(n)),
                        out classicError)
                    : null;
                if (Engine_ClassicWater.Available && classic == null)
                    GD.Print($"[water] {level}: {classicError}; the modern water shader stands in");

                var instance = new MeshInstance3D { Name = name, Mesh = Engine_LevelMesh.ToArrayMesh(mesh, name) };
                string modernError = string.Empty;
                ShaderMaterial material = classic ?? Engine_WaterMaterial.Build(body, p => source(p),
                    findByName == null ? null : new Engine_WaterMaterial.FindByName(n => findByName(n)),
                    out modernError);
                if (material == null)
                {
                    GD.Print($"[water] {level}: {modernError}");
                }
                else if (classic != null)
                {
                    instance.MaterialOverride = classic;
                    Engine_ClassicWater.Attach(classic, instance);
                }
                else
                {
                    // The modern material gets the ground heights when a texture was made, and
                    // always gets its body's XZ bounds from the mesh AABB.
                    if (heightTexture != null)
                    {
                        material.SetShaderParameter("terrain_height_tex", heightTexture);
                        material.SetShaderParameter("terrain_bounds", terrainBounds);
                        material.SetShaderParameter("has_terrain_height", true);
                    }
                    var box = instance.Mesh.GetAabb();
                    material.SetShaderParameter("w_body_bounds",
                        new Vector4(box.Position.X, box.Position.Z, box.Position.X + box.Size.X, box.Position.Z + box.Size.Z));
                    material.SetShaderParameter("has_body_bounds", true);
                    instance.MaterialOverride = material;
                }

                container.AddChild(instance);
                bodies++;
                built++;
                lowest = MathF.Min(lowest, body.BaseHeight);
                bounds = bounds.HasValue ? bounds.Value.Merge(instance.Mesh.GetAabb()) : instance.Mesh.GetAabb();
            }

            // Tiles are summed per file whether or not its bodies were built.
            tiles += (int)scene.TileCount;
            GD.Print($"[water] {level}: {waterPath}: {built} body(s), {scene.TileCount} tiles, lowest {lowest:0.###}" +
                (heightTexture == null ? "" : ", ground from " + ghfPath));
        }

        if (bodies == 0)
        {
            container.Free();
            return null;
        }

        // The ocean needs a lowest body, merged bounds from at least one built body, and a title
        // that allows it.
        if (lowestBody != null && bounds.HasValue && AllowsVistaOcean(level))
            AddVistaOcean(level, container, lowestBody, lowestPath, bounds.Value, source, findByName);
        else if (lowestBody != null && !AllowsVistaOcean(level))
            GD.Print($"[water] {level}: inland level ({level.LevelPath}) — vista ocean omitted");

        GD.Print($"[water] {level}: {bodies} body(s), {tiles} tiles from {stated.Water.Count} stated file(s)" +
            (buried == 0 ? string.Empty : $"; {buried} body(s) entirely under the ground not built"));
        return container;
    }

    /// <summary>
    /// A title that gives no answer (null) counts as not allowing the ocean.
    /// </summary>
    public static bool AllowsVistaOcean(LevelEntry level)
    {
        return Engine_TitleGame.Active.AllowsVistaOcean(level).GetValueOrDefault();
    }

    /// <summary>
    /// Decodes without the caches. It yields one entry per stated landscape in the same order, with
    /// null heights where decoding fails.
    /// </summary>
    private static List<(StatedLandscape Landscape, GhfHeights Heights)> DecodeGrids(StatedWorld stated, Func<string, byte[]> source)
    {
        var grids = new List<(StatedLandscape Landscape, GhfHeights Heights)>();
        foreach (var landscape in stated.Landscapes)
        {
            GhfHeights heights = null;
            if (landscape.Ghf.Length != 0)
            {
                byte[] bytes = source(landscape.Ghf);
                if (bytes != null && Engine_GhfTerrain.TryDecode(bytes, out var grid, out _))
                    heights = grid;
            }
            else if (landscape.Ehf.Length != 0)
            {
                byte[] bytes = source(landscape.Ehf);
                if (bytes != null && Engine_EhfHeights.TryDecode(bytes, out var grid, out _))
                    heights = grid;
            }
            grids.Add((landscape, heights));
        }
        return grids;
    }

    /// <summary>
    /// Only decoded grids join the ground, so GridCount is 0 when none decoded.
    /// </summary>
    private static Engine_LandscapeGround GroundOf(List<(StatedLandscape Landscape, GhfHeights Heights)> grids)
    {
        var ground = new Engine_LandscapeGround();
        foreach (var (_, heights) in grids)
            if (heights != null)
                ground.Add(heights);
        return ground;
    }

    private static void AddVistaOcean(LevelEntry level, Node3D container, WaterBody body, string waterPath,
        Aabb bounds, Func<string, byte[]> source, Func<string, string> findByName)
    {
        // The classic vista is tried first, 0.1 below the lowest body. A failure falls through to
        // the modern sheet.
        if (Engine_ClassicWater.VistaAvailable)
        {
            float height = body.BaseHeight - 0.1f;
            var normalMap = Engine_WaterMaterial.LoadTexture(body.NormalMapPath, p => source(p),
                findByName == null ? null : new Engine_WaterMaterial.FindByName(n => findByName(n)));
            var vista = Engine_ClassicWater.BuildVista(height, normalMap, out string vistaError);
            if (vista != null)
            {
                vista.Name = VistaOceanNodeName;
                container.AddChild(vista);
                GD.Print($"[water] {level}: vista ocean on SKY_OCEANWATER at {height:0.###} from {waterPath}");
                return;
            }
            GD.Print($"[water] {level}: classic vista ocean failed ({vistaError}); the modern sheet stands in");
        }

        var material = Engine_WaterMaterial.Build(body, p => source(p),
            findByName == null ? null : new Engine_WaterMaterial.FindByName(n => findByName(n)),
            out string error);
        if (material == null)
        {
            GD.Print($"[water] {level}: vista ocean has no material ({error})");
            return;
        }
        // The modern ocean uses the body's own material, with the mask, bounds and ground tests
        // turned off and ocean mode on.
        material.SetShaderParameter("has_water_mask", false);
        material.SetShaderParameter("has_body_bounds", false);
        material.SetShaderParameter("has_terrain_height", false);
        material.SetShaderParameter("ocean_mode", true);

        float seaLevel = body.BaseHeight - 0.1f;
        Vector3 centre = bounds.GetCenter();
        // A flat 2x2 grid at sea level with one cell spanning twice the half extent, centred on
        // the built bodies' bounds.
        var sheet = new GhfHeights
        {
            Width = 2,
            Height = 2,
            Values = new[] { seaLevel, seaLevel, seaLevel, seaLevel },
            MinHeight = seaLevel,
            MaxHeight = seaLevel,
            OriginX = centre.X - VistaOceanHalfExtent,
            OriginZ = centre.Z - VistaOceanHalfExtent,
            Spacing = VistaOceanHalfExtent * 2f,
        };
        var ocean = new MeshInstance3D
        {
            Name = VistaOceanNodeName,
            Mesh = Engine_LevelMesh.ToArrayMesh(Engine_GhfTerrain.BuildMesh(sheet, true), VistaOceanNodeName),
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        container.AddChild(ocean);
        GD.Print($"[water] {level}: vista ocean at {seaLevel:0.###} from {waterPath}, ±{VistaOceanHalfExtent} around ({centre.X:0.#}, {centre.Z:0.#})");
    }

    /// <summary>
    /// Shows the vista ocean only while the theme leaves it enabled.
    /// </summary>
    public static void ApplyVistaOceanGate(Node3D water, WaterTheme theme)
    {
        var ocean = water.GetNodeOrNull<MeshInstance3D>(VistaOceanNodeName);
        if (ocean == null) return;
        // In live classic mode the value comes from the classic theme parameter instead of the
        // water theme field.
        float disabled = Engine_ClassicMaterial.Active && Engine_ClassicTheme.Live
            ? Engine_ClassicTheme.Param(102, 0)
            : theme[DisableVistaWaterField];
        // The ocean is visible only when the value is exactly 0.
        ocean.Visible = disabled == 0f;
    }

    /// <summary>
    /// Applies the theme to each direct mesh child that has a shader override, choosing the classic
    /// or modern path by the material's meta, and then gates the ocean.
    /// </summary>
    private static void ApplyWaterTheme(Node3D root, WaterTheme theme)
    {
        var water = root.GetNodeOrNull<Node3D>(WaterNodePath);
        if (water == null) return;
        for (int i = 0, count = water.GetChildCount(); i < count; i++)
        {
            if (water.GetChild(i) is not MeshInstance3D mesh || mesh.MaterialOverride is not ShaderMaterial material)
                continue;
            if (material.HasMeta(Engine_ClassicWater.Meta))
                Engine_ClassicWater.Apply(material, theme);
            else
                Engine_WaterMaterial.Apply(material, theme);
        }
        ApplyVistaOceanGate(water, theme);
    }

    /// <summary>
    /// Turns the stated mist files' boxes into fog volumes.
    /// </summary>
    private static bool AddMist(LevelEntry level, StatedWorld stated, Func<string, byte[]> source, Node3D root)
    {
        // Mist is built only with a reader and never in classic mode.
        if (source == null || Engine_ClassicMaterial.Active) return false;

        var mist = new Node3D { Name = "Mist" };
        int volumes = 0;
        int records = 0;
        foreach (string path in stated.Mist)
        {
            byte[] bytes = source(path);
            if (bytes == null || bytes.Length <= 8) continue;
            if (!Engine_MistFile.TryParse(bytes, out MistScene scene, out string error))
            {
                GD.Print($"[mist] {level}: {path}: {error}");
                continue;
            }

            records += scene.Volumes.Count;
            for (int i = 0; i < scene.Volumes.Count; i++)
            {
                var volume = scene.Volumes[i];
                // Sizes are taken as absolute values, and a volume with all three below 0.01 is
                // skipped.
                float sizeX = MathF.Abs(volume.BoxSize[0]);
                float sizeY = MathF.Abs(volume.BoxSize[1]);
                float sizeZ = MathF.Abs(volume.BoxSize[2]);
                if (sizeX < 0.01f && sizeY < 0.01f && sizeZ < 0.01f) continue;

                // The centre uses the signed size. A min of 10 with size -4 gives centre 8 and
                // size 4, spanning 6 to 10.
                float centreX = volume.BoxMin[0] + volume.BoxSize[0] * 0.5f;
                float centreY = volume.BoxMin[1] + volume.BoxSize[1] * 0.5f;
                float centreZ = volume.BoxMin[2] + volume.BoxSize[2] * 0.5f;
                // The emission is a quarter of the albedo colour. Height falloff is set only when
                // the falloff is positive.
                var fog = new FogMaterial
                {
                    Density = volume.Density,
                    Albedo = Engine_LightColour.ForGodot(new Color(volume.Colour[0], volume.Colour[1], volume.Colour[2], 1f)),
                    Emission = Engine_LightColour.ForGodot(new Color(volume.Colour[0] * 0.25f, volume.Colour[1] * 0.25f, volume.Colour[2] * 0.25f, 1f)),
                };
                if (volume.Falloff > 0f)
                    fog.HeightFalloff = volume.Falloff;

                mist.AddChild(new FogVolume
                {
                    Name = $"MistVolume{volumes}",
                    Position = new Vector3(centreX, centreY, centreZ),
                    Size = new Vector3(sizeX, sizeY, sizeZ),
                    Shape = RenderingServer.FogVolumeShape.Box,
                    Material = fog,
                });
                volumes++;
                GD.Print($"[mist] volume {i}: min=({volume.BoxMin[0]:0.#},{volume.BoxMin[1]:0.#},{volume.BoxMin[2]:0.#}) " +
                    $"size=({volume.BoxSize[0]:0.#},{volume.BoxSize[1]:0.#},{volume.BoxSize[2]:0.#}) density={volume.Density:0.####} " +
                    $"colour=({volume.Colour[0]:0.00},{volume.Colour[1]:0.00},{volume.Colour[2]:0.00}) falloff={volume.Falloff:0.###} recip={volume.Reciprocal:0.###}");
            }
        }

        // An empty mist node is freed and never attached, and BakedMist keeps its previous value.
        if (volumes == 0)
        {
            mist.QueueFree();
            return false;
        }

        root.AddChild(mist);
        mist.Owner = root;
        // Set to the mist node each time a build adds volumes.
        BakedMist = mist;
        foreach (Node child in mist.GetChildren())
            child.Owner = root;
        GD.Print($"[mist] {level}: {volumes} volume(s) from {records} record(s) in {stated.Mist.Count} stated file(s)");
        return true;
    }

    /// <summary>
    /// The last mist node attached by a build. A build without volumes leaves it unchanged.
    /// </summary>
    public static Node3D BakedMist { get; private set; }

    /// <summary>
    /// Replaces everything after the last dot, or appends the extension when there is no dot. For
    /// example, "lv/x.ehf" with ".water" gives "lv/x.water".
    /// </summary>
    private static string ReplaceExtension(string path, string extension)
    {
        int dot = path.LastIndexOf('.');
        return dot >= 0 ? path[..dot] + extension : path + extension;
    }

    /// <summary>
    /// The landscapes, water and mist the scenario's .engine_level states;
    /// without one, the level's own main and adjacent landscapes and the
    /// water and mist files beside them.
    /// </summary>
    private static StatedWorld ReadStatedWorld(LevelEntry level, ScenarioManifest manifest,
        Func<string, byte[]> read, string heightfieldPath)
    {
        // The first manifest .engine_level that resolves and parses with at least one heightfield
        // is used.
        var stated = new StatedWorld();
        EngineLevelFile engineLevel = null;
        if (manifest != null && read != null)
        {
            foreach (string line in manifest.EngineLevel)
            {
                if (!Engine_LevelManifest.TryResolvePath(line, read, out string path)) continue;
                byte[] bytes = read(path);
                if (bytes == null) continue;
                var parsed = Engine_EngineLevelFile.Parse(bytes);
                if (parsed?.Heightfields is { Count: > 0 })
                {
                    engineLevel = parsed;
                    break;
                }
            }
        }

        // The fallback puts the main .ehf and grid first and adds the adjacent paths as vistas. It
        // takes at most one water and one mist sibling, from the main .ehf before the grid.
        // Without a reader, the first non-empty candidate is taken unchecked.
        if (engineLevel == null || manifest == null || read == null)
        {
            stated.Landscapes.Add(new StatedLandscape(level.MainEhfPath, heightfieldPath));
            foreach (string adjacent in level.AdjacentEhfPaths)
                stated.Landscapes.Add(new StatedLandscape(adjacent, string.Empty));
            foreach (var (extension, bucket) in new[] { (".water", stated.Water), (".mist", stated.Mist) })
            {
                foreach (string basePath in new[] { level.MainEhfPath, heightfieldPath })
                {
                    string sibling = basePath.Length != 0 ? ReplaceExtension(basePath, extension) : string.Empty;
                    if (sibling.Length != 0 && (read == null || read(sibling) != null))
                    {
                        bucket.Add(sibling);
                        break;
                    }
                }
            }
            return stated;
        }

        // Grids are keyed by stem from the manifest. The discovered heightfield is added only when
        // no manifest grid shares its stem.
        var grids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in manifest.Ghf)
        {
            if (Engine_LevelManifest.TryResolvePath(line, read, out string resolved))
                grids[StemOf(resolved)] = resolved;
        }
        if (heightfieldPath.Length != 0)
            grids.TryAdd(StemOf(heightfieldPath), heightfieldPath);

        // The first heightfield whose grid is the main one moves to the front. For example,
        // heightfields sea.ehf and main.ehf with main.ghf as the main grid give [main.ehf +
        // main.ghf, sea.ehf].
        bool mainPlaced = false;
        foreach (var heightfield in engineLevel.Heightfields)
        {
            string ehf = Engine_LevelManifest.VirtualPath(heightfield.Path);
            string ghf = grids.TryGetValue(StemOf(ehf), out string found) ? found : string.Empty;
            var landscape = new StatedLandscape(ehf, ghf);
            if (!mainPlaced && ghf.Length != 0 && ghf.Equals(heightfieldPath, StringComparison.OrdinalIgnoreCase))
            {
                stated.Landscapes.Insert(0, landscape);
                mainPlaced = true;
            }
            else stated.Landscapes.Add(landscape);
        }
        // If no stated heightfield draws the main grid, it is inserted first with the level's main
        // .ehf, so Build still has a ground landscape.
        if (!mainPlaced && heightfieldPath.Length != 0)
            stated.Landscapes.Insert(0, new StatedLandscape(level.MainEhfPath, heightfieldPath));

        // Water and mist paths are taken as stated, converted to virtual paths.
        foreach (string water in engineLevel.WaterPaths)
            stated.Water.Add(Engine_LevelManifest.VirtualPath(water));
        foreach (string mist in engineLevel.MistPaths)
            stated.Mist.Add(Engine_LevelManifest.VirtualPath(mist));

        int withGrid = stated.Landscapes.FindAll(l => l.Ghf.Length != 0).Count;
        GD.Print($"[level] {level}: .engine_level states {stated.Landscapes.Count} landscape(s) " +
            $"({withGrid} with a stated grid), {stated.Water.Count} water, {stated.Mist.Count} mist");
        return stated;
    }

    /// <summary>
    /// Drops the directory and the last extension. For example, "data/Levels\\Main.ghf" gives
    /// "Main".
    /// </summary>
    private static string StemOf(string path)
    {
        int cut = path.LastIndexOfAny(new[] { '/', '\\' });
        string leaf = cut < 0 ? path : path[(cut + 1)..];
        int dot = leaf.LastIndexOf('.');
        return dot >= 0 ? leaf[..dot] : leaf;
    }

    /// <summary>
    /// A landscape's vista patches joined into one mesh, for when its
    /// height grid does not decode.
    /// </summary>
    private static TerrainMesh BuildPatches(LevelEntry level, string ehfPath, Func<string, byte[]> source)
    {
        // Returns null when the .ehf is missing, its patches fail to build, or no patch has
        // triangles.
        byte[] bytes = source(ehfPath);
        if (bytes == null)
        {
            GD.Print($"[level] {level}: landscape {ehfPath} is not in any bank");
            return null;
        }
        if (!Engine_EhfPatches.TryBuild(bytes, out List<EhfVistaPatch> patches, out string error))
        {
            GD.Print($"[level] {level}: landscape {ehfPath} skipped ({error})");
            return null;
        }
        var meshes = new List<TerrainMesh>();
        foreach (var patch in patches)
            if (patch.Mesh.TriangleCount != 0)
                meshes.Add(patch.Mesh);
        return meshes.Count == 0 ? null : Concatenate(meshes);
    }

    /// <summary>
    /// Joins the meshes into one, shifting each mesh's indices by the vertices before it. For
    /// example, index 0 of a second mesh that follows 4 vertices becomes 4.
    /// </summary>
    private static TerrainMesh Concatenate(List<TerrainMesh> meshes)
    {
        int vertices = 0;
        int indices = 0;
        foreach (var mesh in meshes)
        {
            vertices += mesh.VertexCount;
            indices += mesh.Indices.Length;
        }

        var positions = new float[vertices * 3];
        var normals = new float[vertices * 3];
        var uvs = new float[vertices * 2];
        var allIndices = new int[indices];
        int vertexBase = 0;
        int next = 0;
        float minHeight = float.PositiveInfinity;
        float maxHeight = float.NegativeInfinity;
        foreach (var mesh in meshes)
        {
            int count = mesh.VertexCount;
            Array.Copy(mesh.Positions, 0, positions, vertexBase * 3, count * 3);
            Array.Copy(mesh.Normals, 0, normals, vertexBase * 3, count * 3);
            Array.Copy(mesh.Uvs, 0, uvs, vertexBase * 2, count * 2);
            foreach (int index in mesh.Indices)
                allIndices[next++] = index + vertexBase;
            vertexBase += count;
            minHeight = MathF.Min(minHeight, mesh.MinHeight);
            maxHeight = MathF.Max(maxHeight, mesh.MaxHeight);
        }

        // The joined mesh has no grid, so Width and Height are 0. Its height range falls back to 0
        // when no finite bound was seen.
        return new TerrainMesh
        {
            Width = 0,
            Height = 0,
            Positions = positions,
            Normals = normals,
            Uvs = uvs,
            Indices = allIndices,
            MinHeight = float.IsFinite(minHeight) ? minHeight : 0f,
            MaxHeight = float.IsFinite(maxHeight) ? maxHeight : 0f,
        };
    }

    private static bool EnsureDirectory(LevelEntry level, out string error)
    {
        error = string.Empty;
        string scenePath = level.ScenePath;
        string directory = scenePath[..scenePath.LastIndexOf('/')];
        var result = DirAccess.MakeDirRecursiveAbsolute(directory);
        if (result == Error.Ok || result == Error.AlreadyExists) return true;
        error = $"could not create {directory}: {result}";
        return false;
    }

        /// <summary>
        /// Relative path from the root to the water container, matching WaterNodeName.
        /// </summary>
        public static readonly NodePath WaterNodePath = new("Water");

    /// <summary>
    /// Empty paths are ignored, and repeats are dropped by exact comparison.
    /// </summary>
    private static void AddWanted(string path, ref (HashSet<string> Seen, List<string> Wanted) set)
    { if (path.Length != 0 && set.Seen.Add(path)) set.Wanted.Add(path); }

    private static void AddWantedBucket(List<string> bucket, ref (HashSet<string> Seen, List<string> Wanted) set)
    {
        foreach (string line in bucket)
            AddWanted(Engine_LevelManifest.VirtualPath(line), ref set);
    }

        /// <summary>
        /// A stated landscape: a grid landscape has a Ghf path, while a vista has only an Ehf path.
        /// </summary>
        private sealed record StatedLandscape(string Ehf, string Ghf);

        /// <summary>
        /// One landscape built into chunk meshes, awaiting placement under
        /// the root.
        /// </summary>
        private sealed record BuiltLandscape(
            StatedLandscape Landscape,
            string Name,
            bool Grid,
            List<ArrayMesh> Chunks,
            Material Material,
            bool Paged = false);

        /// <summary>
        /// The landscapes, water and mist files a scenario states.
        /// </summary>
    private sealed class StatedWorld
    {
        /// <summary>
        /// The main grid landscape comes first whenever one is known.
        /// </summary>
        public List<StatedLandscape> Landscapes { get; } = new();

        public List<string> Water { get; } = new();

        public List<string> Mist { get; } = new();
        /// <summary>
        /// Pairs a water or mist file with the grid landscape of the same stem; for example,
        /// "x.water" pairs with "x.ghf". Returns an empty string when none matches.
        /// </summary>
        public string GridFor(string sibling)
        {
            string stem = StemOf(sibling);
            foreach (var landscape in Landscapes)
                if (landscape.Ghf.Length != 0 && StemOf(landscape.Ghf)
                        .Equals(stem, StringComparison.OrdinalIgnoreCase))
                    return landscape.Ghf;
            return string.Empty;
        }
    }
}
