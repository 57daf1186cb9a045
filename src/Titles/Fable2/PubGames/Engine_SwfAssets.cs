using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Textures;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// The resource map for the Pub Games Flash movies: which virtual paths exist, and the bytes each one resolves to.
/// Conversions are cached under the title's cache folder, keyed by a hash of the source SWF.
/// </summary>
public static class Engine_SwfAssets
{
    /// <summary>The virtual root every game's resources sit under.</summary>
    public const string RootFolder = "FlashGames";

    public const string TextureExtension = ".png";
    public const string MeshExtension = ".mesh";
    public const string FontExtension = ".tres";

    /// <summary>The subfolder, per game, for shapes.</summary>
    public const string ShapesFolder = "shapes";

    /// <summary>The folder the shared font packs sit under.</summary>
    public const string CommonFolder = "Common";

    /// <summary>The prefix a virtual path carries when it is loaded as a resource.</summary>
    public const string PathPrefix = "game://";

    private static Engine_SwfTextureLoader? _textureLoader;
    private static Engine_SwfMeshLoader? _meshLoader;
    private static Engine_SwfFontLoader? _fontLoader;
    private static bool _indexed;

    /// <summary>
    /// Changing this value makes every existing parts cache be ignored.
    /// </summary>
    private const uint PartsMagic = 1398231090u;

    /// <summary>
    /// The module version id changes with every compilation. Every cache file name carries these 8
    /// hex digits, so a new build never reads an older build's files.
    /// </summary>
    private static readonly string BuildStamp =
        typeof(Engine_SwfAssets).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);

    /// <summary>
    /// Gate guards the four collections. Each Game, Bitmap, Face and FontPack is locked on itself
    /// for its own fields.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Bitmap> Bitmaps = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Game> Games = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Face> Faces = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<FontPack> Packs = new();

    /// <summary>
    /// Releases every shape, bitmap and face the games have loaded, where the platform's cache asks for it.
    /// Whatever is released is rebuilt on demand.
    /// </summary>
    public static void ReleaseBoards()
    {
        // When the platform's cache keeps boards, nothing is released and nothing is saved.
        if (!AndroidSwfCache.ReleasesBoards)
        {
            return;
        }
        var clock = System.Diagnostics.Stopwatch.StartNew();
        List<Game> games;
        List<Bitmap> bitmaps;
        List<Face> faces;
        long bytes = 0;
        int release = 0;
        // Copies are taken under Gate and Gate is let go before any game is locked. A shape's
        // textures are resolved with its game locked, and that takes Gate inside the game's lock.
        // Locking a game while holding Gate could therefore deadlock with a build in progress.
        lock (Gate)
        {
            games = new List<Game>(Games.Values);
            bitmaps = new List<Bitmap>(Bitmaps.Values);
            faces = new List<Face>(Faces.Values);
            foreach (var pack in Packs)
            {
                lock (pack)
                {
                    // Lazy and rebuildable.
                    pack.Document = null;
                }
            }
        }
        foreach (var game in games)
        {
            lock (game)
            {
                // Before the parts are released, so the cuts made so far are not made again.
                SaveParts(game);
                // PartsDirty is still set only when SaveParts failed.
                if (game.PartsDirty)
                {
                    // The cache could not be written, so a cut is only in memory and releasing it now would
                    // mean cutting it again.
                    continue;
                }
                foreach (var parts in game.Parts.Values)
                {
                    foreach (var part in parts)
                    {
                        // Summed for the log only.
                        bytes += AndroidSwfCache.PartBytes(
                            part.Vertices.Length, part.Colours != null, part.Uvs != null);
                        part.Mesh.Dispose();
                        part.Texture?.Dispose();
                        release++;
                    }
                }
                // Clearing CacheRead makes the next shape read the file that SaveParts has just
                // written. Released cuts then come back from disk rather than being cut again.
                // Cached is dropped because that file now holds every cut.
                game.Parts.Clear();
                game.Cached = null;
                game.CacheRead = false;
                game.Document = null;
            }
        }
        foreach (var bitmap in bitmaps)
        {
            lock (bitmap)
            {
                foreach (Image disposable in new[] { bitmap.Upload, bitmap.Enhanced, bitmap.Image })
                {
                    disposable?.Dispose();
                }
                bitmap.Placeholder?.Dispose();
                // The PNG is dropped as well. ReadPng encodes it again from a fresh decode.
                bitmap.Image = bitmap.Enhanced = bitmap.Upload = null;
                bitmap.Placeholder = null;
                bitmap.Png = null;
            }
        }
        foreach (var face in faces)
        {
            lock (face)
            {
                face.Font?.Dispose();
                face.Font = null;
                // Failed is left set. A face or bitmap that failed once is not retried after a
                // release.
                face.Text = null;
            }
        }
        // Counts meshes only. With no mesh released, the collection and the log are skipped even
        // if bitmaps or faces were freed.
        if (release == 0)
        {
            return;
        }
        // The arrays they held are garbage now, and the large ones sit in the large object heap until a gen-2 runs.
        GC.Collect(2, GCCollectionMode.Forced, blocking: false);
        GD.Print($"[swf] boards released: {release} meshes, {bytes / (1024 * 1024)} MB of triangles, " +
                 $"{clock.Elapsed.TotalMilliseconds:0} ms");
    }

    /// <summary>Where the conversions are cached: a folder in the title's own cache.</summary>
    public static string CacheDirectory => Path.Combine(Engine_Title.Fable2.CacheDirectory, "swf");

    /// <summary>Registers the texture, mesh and font loaders for the virtual paths, once each.</summary>
    public static void EnsureLoaders()
    {
        if (_textureLoader is null)
        {
            _textureLoader = new Engine_SwfTextureLoader();
            ResourceLoader.AddResourceFormatLoader(_textureLoader, true);
        }
        if (_meshLoader is null)
        {
            _meshLoader = new Engine_SwfMeshLoader();
            ResourceLoader.AddResourceFormatLoader(_meshLoader, true);
        }
        if (_fontLoader is null)
        {
            _fontLoader = new Engine_SwfFontLoader();
            ResourceLoader.AddResourceFormatLoader(_fontLoader, true);
        }
    }

    /// <summary>Unregisters the loaders. Headless, they are only forgotten.</summary>
    public static void RemoveLoaders()
    {
        if (DisplayServer.GetName().Equals("headless", StringComparison.OrdinalIgnoreCase))
        {
            _fontLoader = null;
            _meshLoader = null;
            _textureLoader = null;
            return;
        }
        if (_fontLoader is not null)
        {
            ResourceLoader.RemoveResourceFormatLoader(_fontLoader);
            _fontLoader = null;
        }
        if (_meshLoader is not null)
        {
            ResourceLoader.RemoveResourceFormatLoader(_meshLoader);
            _meshLoader = null;
        }
        if (_textureLoader is not null)
        {
            ResourceLoader.RemoveResourceFormatLoader(_textureLoader);
            _textureLoader = null;
        }
    }

    /// <summary>Indexes the pub games without a file system, unless that has been done already.</summary>
    public static void EnsureIndexed()
    {
        if (_indexed)
        {
            return;
        }
        try
        {
            string root = Engine_GameData.ResolveWhere(candidate => PubGamesCatalog.ResolveRoot(candidate).Length != 0);
            if (root.Length == 0)
            {
                return;
            }
            Index(null, root);
        }
        catch (Exception exception)
        {
            GD.PushWarning("[swf] pub games not indexed: " + exception.Message);
        }
    }

    /// <summary>
    /// The game folder and shape from a virtual path of the form <c>FlashGames/{Game}/shapes/{id}_f{part}.mesh</c>.
    /// Fails if the path is anything else.
    /// </summary>
    internal static bool TryParseMeshPath(string path, out string gameFolder, out int shapeId, out int fill)
    {
        gameFolder = string.Empty;
        fill = shapeId = 0;
        const string prefix = "FlashGames/";
        const string marker = "/shapes/";
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            !path.EndsWith(MeshExtension, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The search starts after the prefix. A path with no folder name before "/shapes/" fails
        // the next test.
        int folderEnd = path.IndexOf(marker, prefix.Length, StringComparison.OrdinalIgnoreCase);
        if (folderEnd <= prefix.Length)
        {
            return false;
        }

        // For "FlashGames/Darts/shapes/12_f3.mesh" this is "12_f3", giving shape 12 and fill 3.
        // The "_f" match ignores case, so "12_F3" also parses.
        var core = path.AsSpan(folderEnd + marker.Length, path.Length - folderEnd - marker.Length - MeshExtension.Length);
        int underscore = core.IndexOf("_f".AsSpan(), StringComparison.OrdinalIgnoreCase);
        // NumberStyles.None accepts digits only: no sign, no spaces. An empty id is rejected by
        // underscore <= 0.
        if (underscore <= 0 || !int.TryParse(core[..underscore], NumberStyles.None, null, out shapeId) ||
            !int.TryParse(core[(underscore + 2)..], NumberStyles.None, null, out fill))
        {
            return false;
        }
        // The folder keeps the path's own casing. The case-insensitive Games dictionary still
        // finds it.
        gameFolder = path[prefix.Length..folderEnd];
        return true;
    }

    /// <summary>
    /// Builds the playable scene for a game: one instance of the movie's main timeline, looking its shapes
    /// and fonts up through this map.
    /// </summary>
    public static PackedScene? BuildScene(string gameFolder)
    {
        Game? game;
        lock (Gate)
        {
            // An unknown or unindexed folder gives null, and nothing is prepared.
            if (!Games.TryGetValue(gameFolder, out game))
            {
                return null;
            }
        }
        SwfDocument document = DocumentOf(game);
        var frame = game.Swf.FrameSize;
        // The frame is in twips, 20 to the pixel, so 11000 by 8000 twips gives 550 by 400. The Max
        // keeps a zero-sized frame at 0.05 rather than 0.
        var units = new Vector2(Mathf.Max(frame.Width, 1) / SwfShapeGeometry.TwipsPerPixel, Mathf.Max(frame.Height, 1) / SwfShapeGeometry.TwipsPerPixel);

        var exports = new List<(int Id, string Name)>(game.Swf.Exports.Count);
        foreach (var export in game.Swf.Exports)
        {
            exports.Add((export.Id, export.Name));
        }
        // Ahead of the build, so TextureFor can take a prepared upload instead of decoding while
        // the shapes are cut.
        PrepareBitmaps(game);
        PackedScene? scene;
        try
        {
            scene = Engine_SwfScene.Build(
                document,
                game.Swf.FrameRate,
                units,
                game.Folder,
                SceneKey(gameFolder),
                exports,
                id => Parts(game, id),
                id => FontFor(game, id));
        }
        finally
        {
            // Whatever upload the build did not take is no longer needed.
            ReleaseUploads(game);
        }

        // After the build, so the cuts it made are kept for the next one.
        SaveParts(game);
        return scene;
    }

    /// <summary>
    /// The bitmaps a game's movie draws, decoded and prepared ahead of the build, in parallel, instead of
    /// one at a time as the shapes ask for them.
    /// </summary>
    private static void PrepareBitmaps(Game game)
    {
        var wanted = new List<string>(game.TexturePaths.Count);
        lock (Gate)
        {
            foreach (string path in game.TexturePaths.Values)
            {
                // Only indexed bitmaps whose texture Godot has not already cached. A cached
                // texture needs no decode.
                if (Bitmaps.ContainsKey(path) && !ResourceLoader.HasCached(PathPrefix + path))
                {
                    wanted.Add(path);
                }
            }
        }
        if (wanted.Count == 0)
        {
            return;
        }
        // Read once, ahead of the parallel body.
        bool enhance = Engine_TexEnhance.Enabled;
        string uploads = ProjectSettings.GlobalizePath(CacheDirectory);
        int cachedUploads = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // One core is left free. On a single-core device ProcessorCount - 1 is 0, which
        // ParallelOptions rejects, so Max keeps it at 1.
        Parallel.ForEach(wanted, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, System.Environment.ProcessorCount - 1) }, path =>
        {
            if (enhance)
            {
                TryGetImage(path);
                return;
            }
            // The decode plus the upload the texture will need, so it is not prepared when the shape is first built.
            Image? image = TryGetEnhancedImage(path);
            if (image is null)
            {
                return;
            }
            Image upload = AndroidAstcDiskCache.PrepareAhead(
                image, uploads, BuildStamp, Digest, ref cachedUploads);
            Bitmap bitmap;
            lock (Gate)
            {
                bitmap = Bitmaps[path];
            }
            lock (bitmap)
            {
                // Kept only if no upload is set yet and the enhanced image it came from is still
                // this bitmap's. A release in between leaves Enhanced null, so the upload is
                // dropped.
                if (bitmap.Upload is null && ReferenceEquals(bitmap.Enhanced, image))
                {
                    bitmap.Upload = upload;
                }
                else if (!ReferenceEquals(upload, image))
                {
                    upload.Dispose();
                }
            }
        });
        GD.Print($"[swf] {game.Folder}: {wanted.Count} bitmaps prepared ahead in " +
                 $"{clock.Elapsed.TotalMilliseconds:0} ms" +
                 $" ({cachedUploads} ASTC from the cache)");
    }

    /// <summary>Frees the game's prepared uploads that no texture has taken.</summary>
    private static void ReleaseUploads(Game game)
    {
        foreach (string path in game.TexturePaths.Values)
        {
            Bitmap? bitmap;
            lock (Gate)
            {
                if (!Bitmaps.TryGetValue(path, out bitmap))
                {
                    continue;
                }
            }
            Image? upload = TakeUpload(bitmap);
            // The upload may be the Enhanced image itself, which the bitmap still owns, so only a
            // separate copy is freed.
            if (upload is not null && !ReferenceEquals(upload, bitmap.Enhanced))
            {
                upload.Dispose();
            }
        }
    }

    private static Image? TakeUpload(Bitmap bitmap)
    {
        lock (bitmap)
        {
            Image? upload = bitmap.Upload;
            bitmap.Upload = null;
            return upload;
        }
    }

    /// <summary>Writes the cuts a game has made so far.</summary>
    public static void SaveCaches(string gameFolder)
    {
        Game? game;
        lock (Gate)
        {
            if (!Games.TryGetValue(gameFolder, out game))
            {
                return;
            }
        }
        SaveParts(game);
    }

    /// <summary>The key a game's built scene is cached under: its SWF's hash and the scene format. Empty if unknown.</summary>
    public static string SceneKey(string gameFolder)
    {
        lock (Gate)
        {
            // The ":2" is the scene format. Raising it makes every scene cached under the old key
            // miss.
            return Games.TryGetValue(gameFolder, out Game? game) ? $"{game.Hash}:2" : string.Empty;
        }
    }

    /// <summary>
    /// The convex parts of a shape, from the cache when a previous run cut them and cut now otherwise.
    /// Kept per game, so a shape is cut at most once.
    /// </summary>
    private static IReadOnlyList<SwfVectorPart> Parts(Game game, int shapeId)
    {
        lock (game)
        {
            // The same list is returned every time, so all callers share one set of meshes.
            if (game.Parts.TryGetValue(shapeId, out var known))
            {
                return known;
            }
            SwfDocument document = DocumentOf(game);
            if (!document.Shapes.TryGetValue(shapeId, out SwfShape? shape) ||
                !document.Geometry.TryGetValue(shapeId, out SwfGeometry? geometry))
            {
                // Not stored in Parts, so a shape lacking geometry is looked up again on every
                // call.
                return Array.Empty<SwfVectorPart>();
            }
            EnsureCacheRead(game, document);
            List<SwfVectorPart>? parts = null;
            // Remove hands each cached shape out once. What is left in Cached is the shapes no
            // build has asked for yet.
            if (game.Cached is not null && game.Cached.Remove(shapeId, out var cached))
            {
                // FromCache returns null for a record naming a missing fill, and the shape is then
                // cut afresh.
                parts = FromCache(game, shape, cached);
            }
            if (parts is null)
            {
                parts = SwfVectorShape.Build(shape, geometry, id => TextureFor(game, id), id => Placeholder(game, id));
                game.PartsDirty = true;
            }
            foreach (var part in parts)
            {
                // TakeOverPath gives the mesh the path the mesh loader resolves. A later load of
                // that path then finds this same mesh in Godot's resource cache.
                part.Mesh.TakeOverPath(PathPrefix + MeshPath(game.Folder, shapeId, part.FirstFill));
            }
            game.Parts[shapeId] = parts;
            return parts;
        }
    }

    /// <summary>Rebuilds a shape's parts from their cached geometry. Null if a part names a fill the shape lacks.</summary>
    private static List<SwfVectorPart>? FromCache(Game game, SwfShape shape, List<CachedPart> cached)
    {
        var parts = new List<SwfVectorPart>(cached.Count);
        foreach (var part in cached)
        {
            // Fill is 1-based. With three fill styles, 1 to 3 are valid and map to indices 0 to 2.
            // Any other value rejects the whole shape, not just the part.
            if (part.Fill < 1 || part.Fill > shape.FillStyles.Count)
            {
                return null;
            }
            SwfFillStyle style = shape.FillStyles[part.Fill - 1];
            Texture2D? texture = null;
            bool repeat = false;
            if (style.Kind != SwfFillKind.Solid)
            {
                // A bitmap fill carries a non-negative bitmap id. Otherwise the fill is a
                // gradient, and its texture is generated from the style.
                texture = style.BitmapId >= 0 ? TextureFor(game, style.BitmapId) : SwfVectorShape.GradientTexture(style);
                repeat = style.Kind == SwfFillKind.RepeatingBitmap || style.Kind == SwfFillKind.NonSmoothedRepeatingBitmap;
            }
            parts.Add(new SwfVectorPart
            {
                Mesh = SwfVectorShape.MeshFrom(part.Vertices, part.Colours, part.Uvs),
                Texture = texture,
                Repeat = repeat,
                FirstFill = part.Fill,
                Vertices = part.Vertices,
                Colours = part.Colours,
                Uvs = part.Uvs,
            });
        }
        return parts;
    }

    /// <summary>Where a game's cut parts are stored, one file per game and build.</summary>
    private static string PartsCachePath(Game game)
    {
        // Keyed by both the SWF hash and the build stamp. Either a changed movie or a new build
        // gives a new file name.
        return $"{CacheDirectory}/{game.Folder}_{game.Hash}_{BuildStamp}_shapes.bin";
    }

    /// <summary>One exact convex part as cached: where it began in the shape, and its geometry.</summary>
    private sealed class CachedPart
    {
        /// <summary>1-based, as in the movie.</summary>
        public required int Fill { get; init; }
        public required Vector2[] Vertices { get; init; }
        public Color[]? Colours { get; init; }
        public Vector2[]? Uvs { get; init; }
    }

    /// <summary>Reads a game's cut parts, the first time one of its shapes is asked for.</summary>
    private static void EnsureCacheRead(Game game, SwfDocument document)
    {
        if (game.CacheRead)
        {
            return;
        }
        // Set before the file is opened, so a missing or unreadable cache is tried once per game
        // rather than once per shape.
        game.CacheRead = true;

        string path = ProjectSettings.GlobalizePath(PartsCachePath(game));
        if (!File.Exists(path))
        {
            return;
        }
        try
        {
            using var stream = AndroidSwfCache.OpenParts(path);
            using var reader = new BinaryReader(stream);
            // A file that does not begin with this value is ignored, and every shape is cut again.
            if (reader.ReadUInt32() != PartsMagic)
            {
                return;
            }
            var read = new Dictionary<int, List<CachedPart>>();
            // Records follow in the order SaveParts writes them: shape id, first fill, vertex
            // count, a colours flag, a UVs flag, then positions, colours if flagged, and UVs if
            // flagged. The two methods must change together.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int shapeId = reader.ReadInt32();
                int firstFill = reader.ReadInt32();
                int vertices = reader.ReadInt32();
                bool hasColours = reader.ReadBoolean();
                bool hasUvs = reader.ReadBoolean();
                // The count comes from the file. A negative value throws here and ends up in the
                // catch.
                var positions = new Vector2[vertices];
                Engine_SwfPartsIo.Read(stream, positions);
                Color[]? colours = null;
                if (hasColours)
                {
                    colours = new Color[vertices];
                    Engine_SwfPartsIo.Read(stream, colours);
                }
                Vector2[]? uvs = null;
                if (hasUvs)
                {
                    uvs = new Vector2[vertices];
                    Engine_SwfPartsIo.Read(stream, uvs);
                }
                if (!read.TryGetValue(shapeId, out var list))
                {
                    list = [];
                    read[shapeId] = list;
                }
                list.Add(new CachedPart { Fill = firstFill, Vertices = positions, Colours = colours, Uvs = uvs });
            }
            // Assigned only after every record has read. A truncated file throws part way, and the
            // catch leaves Cached null rather than half filled.
            game.Cached = read;
        }
        catch (Exception exception)
        {
            // A cache is a cache: what will not read back is cut again.
            GD.PushWarning($"[swf] cache {path}: {exception.Message}; rebuilding");
            game.Cached = null;
        }
    }

    /// <summary>Writes every part the game has cut, so the next run cuts none of them.</summary>
    private static void SaveParts(Game game)
    {
        lock (game)
        {
            if (!game.PartsDirty)
            {
                // Nothing has been cut since the cache was written or read.
                return;
            }
            try
            {
                string path = ProjectSettings.GlobalizePath(PartsCachePath(game));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var stream = AndroidSwfCache.CreateParts(path);
                using var writer = new BinaryWriter(stream);
                writer.Write(PartsMagic);
                // The total goes ahead of the records, so it is counted before any of them is
                // written.
                int count = 0;
                foreach (var list in game.Parts.Values)
                {
                    count += list.Count;
                }
                if (game.Cached is not null)
                {
                    foreach (var list in game.Cached.Values)
                    {
                        count += list.Count;
                    }
                }
                writer.Write(count);
                foreach (var (shapeId, list) in game.Parts)
                {
                    foreach (var part in list)
                    {
                        WritePart(writer, stream, shapeId, part.FirstFill, part.Vertices, part.Colours, part.Uvs);
                    }
                }
                if (game.Cached is not null)
                {
                    foreach (var (shapeId, list) in game.Cached)
                    {
                        foreach (var part in list)
                        {
                            WritePart(writer, stream, shapeId, part.Fill, part.Vertices, part.Colours, part.Uvs);
                        }
                    }
                }
                // Cleared only once every record has been written. A failed write leaves the game
                // dirty, and ReleaseBoards then keeps its parts in memory.
                game.PartsDirty = false;
            }
            catch (Exception exception)
            {
                // The next run simply cuts again.
                GD.PushWarning($"[swf] cache {PartsCachePath(game)}: {exception.Message}");
            }
        }
    }

    /// <summary>One record of the parts cache, in the order EnsureCacheRead reads it.</summary>
    private static void WritePart(BinaryWriter writer, Stream stream, int shapeId, int fill, Vector2[] vertices,
        Color[]? colours, Vector2[]? uvs)
    {
        writer.Write(shapeId);
        writer.Write(fill);
        writer.Write(vertices.Length);
        writer.Write(colours is not null);
        writer.Write(uvs is not null);
        Engine_SwfPartsIo.Write(stream, vertices);
        if (colours is not null)
        {
            Engine_SwfPartsIo.Write(stream, colours);
        }
        if (uvs is not null)
        {
            Engine_SwfPartsIo.Write(stream, uvs);
        }
    }

    /// <summary>The mesh of the shape part a virtual mesh path names, cut on demand.</summary>
    public static ArrayMesh? TryGetMesh(string virtualPath)
    {
        if (!TryParseMeshPath(Strip(virtualPath), out string gameFolder, out int shapeId, out int fill))
        {
            return null;
        }
        Game? game;
        lock (Gate)
        {
            if (!Games.TryGetValue(gameFolder, out game))
            {
                return null;
            }
        }
        foreach (var part in Parts(game, shapeId))
        {
            if (part.FirstFill == fill)
            {
                return part.Mesh;
            }
        }
        return null;
    }

    /// <summary>Whether the virtual path is a mesh the pub games can produce, cached or not.</summary>
    public static bool RecognisesMesh(string virtualPath)
    {
        return Recognises(virtualPath, MeshExtension);
    }

    /// <summary>The decoded pixels of the bitmap a virtual path resolves to, decoded at most once.</summary>
    public static Image? TryGetImage(string virtualPath)
    {
        Bitmap? bitmap;
        lock (Gate)
        {
            if (!Bitmaps.TryGetValue(Strip(virtualPath), out bitmap))
            {
                return null;
            }
        }
        lock (bitmap)
        {
            if (bitmap.Image is null && !bitmap.Failed)
            {
                string? reason = null;
                // A substitute that will not load falls back to decoding the tag. Only when both
                // fail is the bitmap marked Failed.
                bitmap.Image = LoadSubstitute(bitmap.Substitute) ?? SwfBitmaps.Decode(bitmap.Tag, bitmap.Tables, out _, out reason);
                if (bitmap.Image is null)
                {
                    // Never cleared, so a bitmap that failed to decode is not attempted again.
                    bitmap.Failed = true;
                    GD.PushWarning($"[swf] {virtualPath}: {reason ?? "undecodable bitmap"}");
                }
            }
            return bitmap.Image;
        }
    }

    /// <summary>The bitmap at its own size, run through Peldelix's :tex pipeline.</summary>
    public static Image? TryGetEnhancedImage(string virtualPath)
    {
        Image? image = TryGetImage(virtualPath);
        if (image is null)
        {
            return null;
        }
        Bitmap bitmap;
        lock (Gate)
        {
            // The bitmap is indexed, since TryGetImage found it, and no entry is ever removed from
            // Bitmaps.
            bitmap = Bitmaps[Strip(virtualPath)];
        }
        lock (bitmap)
        {
            if (bitmap.Enhanced is null)
            {
                byte[] source;
                try
                {
                    // The substitute's own bytes when there is one, else the tag's.
                    source = bitmap.Substitute.Length != 0 ? File.ReadAllBytes(bitmap.Substitute) : bitmap.Tag.Data;
                }
                catch (Exception)
                {
                    // An unreadable substitute falls back to the tag's bytes as the enhancement
                    // source.
                    source = bitmap.Tag.Data;
                }
                // A compressed image counts as having alpha without being inspected.
                bool alpha = image.IsCompressed() || image.DetectAlpha() != Image.AlphaMode.None;
                string name = Path.GetFileName(bitmap.Substitute.Length != 0 ? bitmap.Substitute : virtualPath);
                // When enhancement yields nothing, the decoded image itself is kept. Enhanced may
                // then be the same object as Image.
                bitmap.Enhanced = Engine_TexLibrary.EnhanceDecoded(
                    source, image, TexSemantic.Ui, alpha, name, compress: false, cacheOnly: false) ?? image;
            }
            return bitmap.Enhanced;
        }
    }

    /// <summary>The DDS file substituted for a bitmap, decoded. Null if there is none or it will not load.</summary>
    private static Image? LoadSubstitute(string path)
    {
        if (path.Length == 0)
        {
            return null;
        }
        try
        {
            var image = new Image();
            // A DDS that does not load gives null, and the caller decodes the tag instead.
            return image.LoadDdsFromBuffer(File.ReadAllBytes(path)) == Error.Ok ? image : null;
        }
        catch (Exception exception)
        {
            GD.PushWarning($"[swf] {path}: {exception.Message}");
            return null;
        }
    }

    /// <summary>Whether a bitmap draws from a substituted file rather than its tag.</summary>
    public static bool IsSubstituted(string virtualPath)
    {
        lock (Gate)
        {
            return Bitmaps.TryGetValue(Strip(virtualPath), out Bitmap? bitmap) && bitmap.Substitute.Length != 0;
        }
    }

    /// <summary>Whether the virtual path is a bitmap the pub games can produce, cached or not.</summary>
    public static bool RecognisesTexture(string virtualPath)
    {
        return Recognises(virtualPath, TextureExtension);
    }

    /// <summary>Whether the virtual path is a bitmap the pub games can produce, cached or not.</summary>
    public static bool Recognises(string virtualPath)
    {
        return RecognisesTexture(virtualPath);
    }

    /// <summary>Whether the virtual path is a font the pub games can produce, cached or not.</summary>
    public static bool RecognisesFont(string virtualPath)
    {
        return Recognises(virtualPath, FontExtension);
    }

    private static bool Recognises(string virtualPath, string extension)
    {
        string stripped = Strip(virtualPath);
        return stripped.StartsWith(RootFolder + "/", StringComparison.OrdinalIgnoreCase) &&
               stripped.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The face a font path names, built from its glyph tables, or loaded from the cache when it was built before.
    /// </summary>
    public static FontFile? TryBuildFont(string virtualPath)
    {
        Face? face;
        lock (Gate)
        {
            if (!Faces.TryGetValue(Strip(virtualPath), out face))
            {
                return null;
            }
        }
        lock (face)
        {
            if (face.Font is null && !face.Failed)
            {
                // For pack "fonts_en" and face "Arial_bold", this gives
                // "{CacheDirectory}/fonts_en_{hash}_{stamp}_Arial_bold.res".
                string cache = $"{CacheDirectory}/{face.Pack.Stem}_{face.Pack.Hash}_{BuildStamp}_" +
                               $"{Path.GetFileNameWithoutExtension(Strip(virtualPath))}.res";
                face.Font = LoadCached<FontFile>(cache, nameof(FontFile));
                if (face.Font is null)
                {
                    var document = DocumentOf(face.Pack);
                    document.Fonts.TryGetValue(face.FontId, out SwfFont? definition);
                    face.Font = definition is null ? null : Engine_SwfFont.Build(definition);
                    if (face.Font is not null)
                    {
                        SaveCached(face.Font, cache);
                    }
                    // The pack's document is dropped after every built face. The next face that is
                    // not already cached builds it again.
                    face.Pack.Document = null;
                }
                if (face.Font is null)
                {
                    // Never cleared, so a face without glyphs is not rebuilt on the next request.
                    face.Failed = true;
                    GD.PushWarning($"[swf] {virtualPath}: face has no glyphs");
                }
                else
                {
                    // A stable path, so the face can be found again by it.
                    face.Font.TakeOverPath(PathPrefix + Strip(virtualPath));
                }
            }
            return face.Font;
        }
    }

    /// <summary>
    /// The shared pack's font for a face the movie embeds, and the pack's definition of it. Only a face
    /// embedded with a few glyphs is matched; any other gets none.
    /// </summary>
    private static (Font? Font, SwfFont? Definition) FontFor(Game game, int fontId)
    {
        var document = DocumentOf(game);
        if (!document.Fonts.TryGetValue(fontId, out SwfFont? declared))
        {
            return (null, null);
        }
        var pack = PreferredPack();
        if (pack is null)
        {
            return (null, null);
        }
        SwfDocument packDocument = DocumentOf(pack);
        // A declared face with more than four glyphs gets no pack font, and the field keeps its
        // own.
        SwfFont? definition = declared.Glyphs.Count > 4 ? null : PubGameFonts.Match(declared, packDocument);
        if (definition is null || !pack.FacePaths.TryGetValue(definition.Id, out string? path))
        {
            return (null, null);
        }
        string loadPath = PathPrefix + path;
        // A face that is already loaded is reused from Godot's cache. Otherwise it is built or
        // read from the disk cache.
        var font = ResourceLoader.HasCached(loadPath)
            ? ResourceLoader.Load<FontFile>(loadPath, nameof(FontFile), ResourceLoader.CacheMode.Reuse)
            : TryBuildFont(path);
        return (font, definition);
    }

    /// <summary>The pack whose faces a field borrows: English, else the first.</summary>
    private static FontPack? PreferredPack()
    {
        lock (Gate)
        {
            FontPack? fallback = null;
            foreach (var pack in Packs)
            {
                // The first pack is kept in case no pack is English.
                fallback ??= pack;
                if (pack.Language.Equals("en", StringComparison.OrdinalIgnoreCase))
                {
                    return pack;
                }
            }
            return fallback;
        }
    }

    private static SwfDocument DocumentOf(FontPack pack)
    {
        lock (pack)
        {
            return pack.Document ??= SwfDocument.Build(pack.Swf);
        }
    }

    private static SwfDocument DocumentOf(Game game)
    {
        lock (game)
        {
            return game.Document ??= SwfDocument.Build(game.Swf);
        }
    }

    /// <summary>
    /// The texture a movie-local bitmap id resolves to: the one already loaded, else one made from the
    /// prepared upload or the enhanced image. Null if the id names no bitmap.
    /// </summary>
    private static Texture2D? TextureFor(Game game, int bitmapId)
    {
        if (!game.TexturePaths.TryGetValue(bitmapId, out string? path))
        {
            return null;
        }
        string loadPath = PathPrefix + path;
        if (ResourceLoader.HasCached(loadPath))
        {
            return ResourceLoader.Load<Texture2D>(loadPath, nameof(Texture2D), ResourceLoader.CacheMode.Reuse);
        }
        Bitmap? bitmap;
        lock (Gate)
        {
            Bitmaps.TryGetValue(path, out bitmap);
        }
        // Taking the upload clears it from the bitmap, so no two textures are made from the same
        // prepared image.
        Image? upload = bitmap is null ? null : TakeUpload(bitmap);
        Image? image = upload ?? TryGetEnhancedImage(path);
        if (image is null)
        {
            return null;
        }
        ImageTexture texture;
        try
        {
            texture = Engine_TextureUpload.CreateTexture(image, false);
        }
        finally
        {
            // Same rule as in ReleaseUploads: an upload that is the bitmap's Enhanced image stays
            // alive.
            if (upload is not null && !ReferenceEquals(upload, bitmap!.Enhanced))
            {
                upload.Dispose();
            }
        }
        // With this path set, the next call for the bitmap takes the HasCached branch.
        texture.TakeOverPath(loadPath);
        return texture;
    }

    /// <summary>The bitmap's own pixels from its tag as a texture, made once and kept.</summary>
    private static Texture2D? Placeholder(Game game, int bitmapId)
    {
        if (!game.TexturePaths.TryGetValue(bitmapId, out string? path))
        {
            return null;
        }
        Bitmap? bitmap;
        lock (Gate)
        {
            if (!Bitmaps.TryGetValue(path, out bitmap))
            {
                return null;
            }
        }
        lock (bitmap)
        {
            if (bitmap.Placeholder is null)
            {
                // Decoded straight from the tag, with no substitute and no enhancement. A tag that
                // will not decode leaves Placeholder null, so it is tried again on each call.
                Image? image = SwfBitmaps.Decode(bitmap.Tag, bitmap.Tables, out _, out _);
                bitmap.Placeholder = image is null ? null : Engine_TextureUpload.CreateTexture(image, false);
            }
            return bitmap.Placeholder;
        }
    }

    private static byte[] ReadPng(string virtualPath)
    {
        Image? image = TryGetImage(virtualPath);
        if (image is null)
        {
            return [];
        }
        Bitmap bitmap;
        lock (Gate)
        {
            // The key as registered, so it is used unstripped.
            bitmap = Bitmaps[virtualPath];
        }
        lock (bitmap)
        {
            return bitmap.Png ??= image.SavePngToBuffer();
        }
    }

    private static byte[] ReadMeshBytes(string virtualPath)
    {
        if (TryGetMesh(virtualPath) is { } mesh)
        {
            return Serialize(mesh, MeshExtension);
        }
        return [];
    }

    /// <summary>A face serialised as a text resource, generated on first read and kept.</summary>
    private static byte[] ReadFontText(string virtualPath)
    {
        Face? face;
        lock (Gate)
        {
            if (!Faces.TryGetValue(virtualPath, out face))
            {
                return [];
            }
        }
        var font = TryBuildFont(virtualPath);
        if (font is null)
        {
            return [];
        }
        lock (face)
        {
            return face.Text ??= Serialize(font, FontExtension);
        }
    }

    /// <summary>Serialises a resource to the bytes Godot would have read it from on disk.</summary>
    private static byte[] Serialize(Resource resource, string extension)
    {
        // Must be writable on every platform: user:// is.
        string scratch = $"user://swf_scratch_{Guid.NewGuid():N}{extension}";
        // The extension picks the format Godot writes, binary for .mesh and text for .tres.
        Error error = ResourceSaver.Save(resource, scratch);
        if (error != Error.Ok)
        {
            GD.PushWarning($"[swf] {resource.ResourcePath}: not serialised ({error})");
            return [];
        }

        var bytes = Godot.FileAccess.GetFileAsBytes(scratch);
        // The scratch file is deleted once read. Each call has its own Guid name, so concurrent
        // calls never share one.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(scratch));
        return bytes;
    }

    /// <summary>Loads a previously built conversion, or null when there is none or it will not load.</summary>
    private static T? LoadCached<T>(string path, string type) where T : Resource
    {
        if (!Godot.FileAccess.FileExists(path))
        {
            return null;
        }
        try
        {
            return ResourceLoader.Load<T>(path, type, ResourceLoader.CacheMode.Ignore);
        }
        catch (Exception exception)
        {
            GD.PushWarning($"[swf] cache {path}: {exception.Message}");
            return null;
        }
    }

    /// <summary>Writes a conversion to the cache, compressed.</summary>
    private static void SaveCached(Resource resource, string path)
    {
        try
        {
            DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(CacheDirectory));
            var error = ResourceSaver.Save(resource, path, ResourceSaver.SaverFlags.Compress);
            if (error != Error.Ok)
            {
                GD.PushWarning($"[swf] cache {path}: not written ({error})");
            }
        }
        catch (Exception exception)
        {
            GD.PushWarning($"[swf] cache {path}: {exception.Message}");
        }
    }

    /// <summary>Keys the cache to the SWF's bytes, so an update rebuilds it.</summary>
    internal static string Digest(ReadOnlySpan<byte> bytes)
    {
        // A change here invalidates every cache keyed by it.
        return Convert.ToHexString(Engine_Hash.Sha1(bytes), 0, 8).ToLowerInvariant();
    }

    /// <summary>
    /// Registers every game's bitmaps, fonts and (in the editor) shapes as virtual files, so every other pub
    /// games entry point can recognise and regenerate them from memory.
    /// </summary>
    public static void Index(BnkFileSystem? filesystem, string gameDirectory)
    {
        // Before anything is registered against this build's stamp.
        AndroidSwfCache.SweepOtherBuilds(() => ProjectSettings.GlobalizePath(CacheDirectory), BuildStamp);
        // A directory that is not itself the pub games root is replaced by the first game data
        // location that holds one.
        string root = PubGamesCatalog.ResolveRoot(gameDirectory).Length != 0
            ? gameDirectory
            : Engine_GameData.ResolveWhere(candidate => PubGamesCatalog.ResolveRoot(candidate).Length != 0);
        if (root.Length == 0)
        {
            return;
        }
        PubGamesSet? set;
        try
        {
            set = PubGamesCatalog.Discover(root);
        }
        catch (Exception exception)
        {
            GD.PushWarning($"[swf] pub games not indexed: {exception.Message}");
            return;
        }
        if (set is null)
        {
            return;
        }
        foreach (var (language, path) in set.SharedFonts)
        {
            IndexFontPack(filesystem, language, path);
        }
        foreach (var entry in set.Games)
        {
            IndexGame(filesystem, set, entry);
        }
        // Set only after a complete pass. Any early return leaves it clear, so EnsureIndexed tries
        // again.
        _indexed = true;
    }

    private static void IndexFontPack(BnkFileSystem? filesystem, string language, string path)
    {
        FontPack pack;
        lock (Gate)
        {
            // A pack indexed earlier is reused, and its SWF is not read again. Its faces are still
            // registered again below.
            pack = Packs.FirstOrDefault(candidate => string.Equals(candidate.Path, path, StringComparison.OrdinalIgnoreCase))!;
        }
        if (pack is null)
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception exception)
            {
                GD.PushWarning($"[swf] {path}: {exception.Message}");
                return;
            }

            SwfFile? swf = SwfFile.TryLoad(bytes, out string reason);
            if (swf is null)
            {
                GD.PushWarning($"[swf] {path}: {reason}");
                return;
            }

            pack = new FontPack
            {
                Path = path,
                Language = language,
                Stem = Path.GetFileNameWithoutExtension(path),
                Swf = swf,
                Hash = Digest(bytes),
            };
            lock (Gate)
            {
                Packs.Add(pack);
            }
        }
        SwfFile source = pack.Swf;
        string folder = $"{RootFolder}/{CommonFolder}/{Sanitise(pack.Stem)}";
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (SwfTag tag in source.Tags)
        {
            // DefineFont2 and DefineFont3.
            if (tag.Code != 48 && tag.Code != 75)
            {
                continue;
            }
            if (!FontHeader(tag, out int id, out string name, out bool bold, out bool italic))
            {
                continue;
            }
            // For face "Arial" with the bold flag this is "Arial_bold". An unnamed face with id 5
            // becomes "font_5".
            string stem = Unique(taken, Sanitise(name.Length != 0 ? name : $"font_{id}") + (bold ? "_bold" : string.Empty) +
                                        (italic ? "_italic" : string.Empty), id);
            string virtualPath = $"{folder}/{stem}{FontExtension}";
            lock (Gate)
            {
                Faces[virtualPath] = new Face { Pack = pack, FontId = id };
            }
            pack.FacePaths[id] = virtualPath;
            // A face is registered as a virtual file: its text is generated from the pack's glyph tables when read.
            string key = virtualPath;
            filesystem?.AddVirtualFile(virtualPath, path, tag.Data.Length, () => ReadFontText(key));
        }
    }

    /// <summary>
    /// Reads a DefineFont2/3 tag's header: its character id, style and embedded face name. Both layouts begin
    /// ID:UI16, Flags:UI8, LanguageCode:UI8, NameLength:UI8, Name:UI8[NameLength].
    /// </summary>
    private static bool FontHeader(SwfTag tag, out int id, out string name, out bool bold, out bool italic)
    {
        id = -1;
        name = string.Empty;
        bold = italic = false;
        byte[] data = tag.Data;
        if (data.Length < 5)
        {
            return false;
        }
        // The first two bytes of the tag are the little-endian font id. Flags bit 0 is bold and
        // bit 1 is italic. Byte 3, the language code, is skipped.
        id = BitConverter.ToUInt16(data, 0);
        byte flags = data[2];
        italic = (flags & 0x02) != 0;
        bold = (flags & 0x01) != 0;
        int nameLength = data[4];
        if (5 + nameLength > data.Length)
        {
            return false;
        }
        // Trailing NULs are removed, so a name stored with its terminator matches one stored
        // without.
        name = Encoding.UTF8.GetString(data, 5, nameLength).TrimEnd('\0');
        return true;
    }

    private static void IndexGame(BnkFileSystem? filesystem, PubGamesSet set, PubGameEntry entry)
    {
        string folder = FolderName(entry.Name);
        Game? game;
        lock (Gate)
        {
            // A game indexed earlier keeps its SWF and hash. Its bitmaps are registered again
            // below.
            Games.TryGetValue(folder, out game);
        }
        if (game is null)
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(entry.SwfPath);
            }
            catch (Exception exception)
            {
                GD.PushWarning($"[swf] {entry.SwfPath}: {exception.Message}");
                return;
            }

            SwfFile? swf = SwfFile.TryLoad(bytes, out string reason);
            if (swf is null)
            {
                GD.PushWarning($"[swf] {entry.SwfPath}: {reason}");
                return;
            }

            game = new Game { Folder = folder, SwfPath = entry.SwfPath, Swf = swf, Hash = Digest(bytes) };
            lock (Gate)
            {
                Games[game.Folder] = game;
            }
        }
        SwfFile source = game.Swf;

        var names = new Dictionary<int, string>();
        foreach (var export in source.Exports)
        {
            // When an id is exported under several names, the first one is used.
            names.TryAdd(export.Id, export.Name);
        }

        string gameRoot = $"{RootFolder}/{game.Folder}";
        // One JPEGTables block serves every bitmap in the movie, so it is read once and shared.
        byte[]? jpegTables = SwfBitmaps.JpegTables(source);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var shapeBytes = new Dictionary<int, int>();
        var substitutes = PubGameTextures.Files(set, entry);
        // Only the first background is offered to the substitute match.
        string background = entry.Backgrounds.Count != 0 ? entry.Backgrounds[0] : string.Empty;
        foreach (var tag in source.Tags)
        {
            // Shapes are only sized here; their meshes are registered below.
            if (SwfShapeParser.IsShapeTag(tag.Code) && tag.Data.Length >= 2)
            {
                // The first UI16 of a shape tag is its character id. The tag's length becomes the
                // size reported for each of its meshes.
                shapeBytes[BitConverter.ToUInt16(tag.Data, 0)] = tag.Data.Length;
                continue;
            }
            int bitmapId = SwfBitmaps.BitmapId(tag);
            if (bitmapId < 0)
            {
                continue;
            }
            bool named = names.TryGetValue(bitmapId, out string? exportName) && exportName.Length != 0;
            string stem = Unique(taken, named ? Sanitise(exportName!) : $"bitmap_{bitmapId}", bitmapId);
            // Only exported bitmaps can have a substitute. A bitmap known only by its id always
            // draws from its tag.
            string substitute = named ? PubGameTextures.MatchFile(substitutes, exportName!, background) : string.Empty;

            if (substitute.Length != 0 && !File.Exists(substitute))
            {
                substitute = string.Empty;
            }
            string virtualPath = $"{gameRoot}/{stem}{TextureExtension}";
            lock (Gate)
            {
                Bitmaps[virtualPath] = new Bitmap { Game = game, Tag = tag, Tables = jpegTables, Substitute = substitute };
            }
            game.TexturePaths[bitmapId] = virtualPath;
            string key = virtualPath;
            // The reported size is that of whatever the bitmap is read from, the substitute file
            // or the tag.
            long sourceSize = substitute.Length != 0 ? new FileInfo(substitute).Length : tag.Data.Length;
            string sourcePath = substitute.Length != 0 ? substitute : entry.SwfPath;
            filesystem?.AddVirtualFile(virtualPath, sourcePath, sourceSize, () => ReadPng(key));
        }

        if (filesystem is null || !Engine.IsEditorHint())
        {
            // Meshes are declared for the editor only.
            return;
        }
        var document = DocumentOf(game);
        foreach (var (shapeId, shape) in document.Shapes)
        {
            if (!document.Geometry.TryGetValue(shapeId, out SwfGeometry? geometry))
            {
                continue;
            }
            // A shape whose tag was not seen is reported as 0 bytes.
            shapeBytes.TryGetValue(shapeId, out int boardBytes);
            foreach (int fill in SwfVectorShape.PartFills(shape, geometry))
            {
                string virtualPath = MeshPath(game.Folder, shapeId, fill);
                filesystem.AddVirtualFile(virtualPath, entry.SwfPath, boardBytes, () => ReadMeshBytes(virtualPath));
            }
        }
        // Once its meshes are declared the document has served its purpose.
        lock (game)
        {
            // DocumentOf builds it again when a shape or font is next asked for.
            game.Document = null;
        }
    }

    private static string MeshPath(string gameFolder, int shapeId, int fill)
    {
        return $"{RootFolder}/{gameFolder}/{ShapesFolder}/{shapeId}_f{fill}{MeshExtension}";
    }

    private static string Strip(string path)
    {
        string stripped = path.Replace('\\', '/');
        if (stripped.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            stripped = stripped[PathPrefix.Length..];
        }
        return stripped.Trim('/');
    }

    private static string FolderName(string name)
    {
        // Only the first character is raised: "darts" becomes "Darts". An empty name stays empty.
        return name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name[1..];
    }

    /// <summary>Turns a game or symbol name into one path component.</summary>
    private static string Sanitise(string name)
    {
        var builder = new char[name.Length];
        for (int i = 0; i < name.Length; i++)
        {
            // The invalid set differs by platform, so the slash is replaced explicitly to keep the
            // name one component everywhere.
            builder[i] = Path.GetInvalidFileNameChars().Contains(name[i]) || name[i] == '/' ? '_' : name[i];
        }
        return new string(builder);
    }

    private static string Unique(HashSet<string> seen, string stem, int id)
    {
        // For two exports named "ball" with ids 7 and 9, the first gets "ball" and the second
        // "ball_9".
        if (seen.Add(stem))
        {
            return stem;
        }
        string unique = $"{stem}_{id}";
        seen.Add(unique);
        return unique;
    }

    /// <summary>One registered pub games font pack.</summary>
    private sealed class FontPack
    {
        public required string Path { get; init; }
        public required string Language { get; init; }
        public required string Stem { get; init; }
        public required SwfFile Swf { get; init; }
        public required string Hash { get; init; }

        /// <summary>Faces by their id within this pack's own SWF.</summary>
        public readonly Dictionary<int, string> FacePaths = new();

        /// <summary>Lazily: most packs are never asked about.</summary>
        public SwfDocument? Document;
    }

    /// <summary>One embedded face: a pack and which of its glyph tables is this font.</summary>
    private sealed class Face
    {
        public required FontPack Pack { get; init; }
        public required int FontId { get; init; }
        public FontFile? Font;
        public byte[]? Text;
        public bool Failed;
    }

    /// <summary>One indexed game.</summary>
    private sealed class Game
    {
        public required string Folder { get; init; }
        public required string SwfPath { get; init; }
        public required SwfFile Swf { get; init; }
        public required string Hash { get; init; }
        public SwfDocument? Document;

        /// <summary>Bitmap character id → texture virtual path, populated at Index time.</summary>
        public readonly Dictionary<int, string> TexturePaths = new();

        /// <summary>One shape's cuts, the convex parts and where they began, keyed by shape id.</summary>
        public readonly Dictionary<int, List<SwfVectorPart>> Parts = new();

        /// <summary>The cuts a previous run of this game saved and no shape has taken yet.</summary>
        public Dictionary<int, List<CachedPart>>? Cached;

        /// <summary>Whether the cache has been read, so a second shape never reads it again.</summary>
        public bool CacheRead;

        /// <summary>Whether a cut exists that the cache does not hold.</summary>
        public bool PartsDirty;
    }

    /// <summary>One indexed bitmap and what has been decoded from it so far.</summary>
    private sealed class Bitmap
    {
        public required Game Game { get; init; }
        public required SwfTag Tag { get; init; }
        public byte[]? Tables { get; init; }
        /// <summary>
        /// Enhanced and Upload may each be this same object. Disposal has to allow for one image
        /// held in several fields.
        /// </summary>
        public Image? Image;
        public byte[]? Png;
        public bool Failed;
        public Texture2D? Placeholder;
        public Image? Enhanced;
        public Image? Upload;

        /// <summary>The file supplied in place of this bitmap's tag, loaded as a DDS. Empty keeps the tag.</summary>
        public string Substitute { get; init; } = string.Empty;
    }
}
