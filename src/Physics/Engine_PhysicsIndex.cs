using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Models;

namespace Peldelix.Physics
{
    /// <summary>
    /// A statue's cloth assets, built from its model once per path and cached. One model
    /// can carry several cloth blocks; each simulating block builds its own asset, kept in
    /// model order. Model bytes come from the resolver when one is set, else from disk.
    /// </summary>
    public static class Engine_PhysicsIndex
    {
        /// <summary>
        /// This lock guards both the cache and the resolver, and builds run outside it.
        /// </summary>
        private static readonly object IndexLock = new();
        private static readonly Dictionary<string, List<ClothAsset>> Cache
            = new(StringComparer.OrdinalIgnoreCase);

        internal static (long Assets, long Bytes) Census()
        {
            lock (IndexLock)
            {
                // A byte estimate summed over the arrays of every cached asset.
                long bytes = 0;
                foreach (var list in Cache.Values)
                    foreach (var a in list)
                        bytes += a.Edges.Length * 2L + a.Indices.Length * 2L
                            + a.VertexAttr.Length
                            + (a.EdgeParams.Length + a.BindPos.Length) * 16L;
                return (Cache.Count, bytes);
            }
        }

        /// <summary>
        /// Sets the function that reads a model's bytes; a null resolver reads the disk
        /// directly. Changing the resolver clears the cache.
        /// </summary>
        public static void SetResolver(Func<string, byte[]> resolver)
        {
            lock (IndexLock)
            {
                _resolver = resolver;
                // Cached lists may have been built from the old resolver's bytes, so all of them
                // are dropped.
                Cache.Clear();
            }
        }
        private static Func<string, byte[]> _resolver;

        public static void Invalidate()
        {
            lock (IndexLock) Cache.Clear();
        }

        /// <summary>
        /// The first call for a path builds and caches its assets.
        /// </summary>
        public static bool HasCloth(string modelPath) => AssetsFor(modelPath).Count > 0;

        /// <summary>Built once per path, then served from the cache.</summary>
        public static IReadOnlyList<ClothAsset> AssetsFor(string modelPath)
        {
            // An empty path is answered without building or caching.
            if (modelPath.Length == 0) return Array.Empty<ClothAsset>();
            lock (IndexLock)
                if (Cache.TryGetValue(modelPath, out var hit)) return hit;

            // The build runs outside the lock, so a slow parse does not block other lookups. Two
            // callers missing the same path may both build, and the later store replaces the
            // earlier one.
            var built = BuildFor(modelPath);
            lock (IndexLock) Cache[modelPath] = built;
            return built;
        }

        /// <summary>
        /// Builds an asset for every cloth block of a model that simulates; empty when the
        /// bytes are empty or do not parse.
        /// </summary>
        public static List<ClothAsset> FromBytes(byte[] bytes, string sourcePath)
        {
            var assets = new List<ClothAsset>();
            if (bytes.Length == 0 || !Engine_MdlData.TryParseInfo(bytes, out var info, out _))
                return assets;

            foreach (var block in info.ClothBlocks)
            {
                // The builder reads the parsed body when the model has one, else the whole file.
                // Blocks that fail to build or do not simulate are dropped, so list positions need
                // not match info.ClothBlocks.
                var asset = Engine_ClothBuilder.Build(info.Body ?? bytes, block, sourcePath);
                if (asset != null && asset.Simulates) assets.Add(asset);
            }
            return assets;
        }

        private static List<ClothAsset> BuildFor(string modelPath)
        {
            // The resolver first, the disk where it has nothing.
            Func<string, byte[]> resolver;
            lock (IndexLock) resolver = _resolver;
            // A null from the resolver falls back to the disk.
            byte[] model = resolver?.Invoke(modelPath) ?? Engine_BnkMeshLoader.ReadBytes(modelPath);
            // An unreadable model yields an empty list, which AssetsFor still caches. It is then
            // not retried until Invalidate or SetResolver clears the cache.
            if (model == null) return new();

            var assets = FromBytes(model, modelPath);
            if (assets.Count > 0)
                GD.Print($"[physics] cloth on {modelPath}: {assets.Count} piece(s), " +
                    $"{Vertices(assets)} vertices, {Edges(assets)} constraints");
            return assets;
        }

        public static int Vertices(IReadOnlyList<ClothAsset> assets)
        {
            int n = 0;
            foreach (var a in assets) n += a.VertexCount;
            return n;
        }

        public static int Edges(IReadOnlyList<ClothAsset> assets)
        {
            int n = 0;
            foreach (var a in assets) n += a.EdgeCount;
            return n;
        }
    }
}
