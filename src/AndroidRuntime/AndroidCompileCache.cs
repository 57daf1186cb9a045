/*
 * Adapts the shared CompileCache to an Android build with two input roots: bundle files under
 * "bundle/", whose hashes come prehashed from the files dictionary, and a generated directory
 * under "generated/", which is hashed from disk. Every instance method forwards to that inner
 * cache and passes null or fixed values for the options it does not use here. The static helpers
 * forward directly to CompileCache and CompileDepfile.
 */
using Peldelix.Recompile;
using System.Collections.Generic;
using System.Linq;

namespace Peldelix.AndroidRuntime
{
    // Cache entries keyed by the same source the same way, so shader compiles never
    // repeat across launches.
    internal sealed class AndroidCompileCache
    {
        /// <summary>
        /// The prefixes keep bundle and generated paths apart in cache keys even when their
        /// relative paths match.
        /// </summary>
        private const string BundlePrefix = "bundle/";
        private const string GeneratedPrefix = "generated/";

        private readonly CompileCache _inner;

        public bool Complete => _inner.Complete;
        /// <summary>
        /// Exposes the inner cache's tracked inputs as this cache's bundle inputs.
        /// </summary>
        public IReadOnlyCollection<string> BundleInputs => _inner.TrackedInputs;

        public AndroidCompileCache(string root, string bundleDirectory, string generated,
            Dictionary<string, string> files, IReadOnlyCollection<string> includes, string recipe) =>
            _inner = new CompileCache(root, new[]
            {
                CompileInputRoot.Prehashed(BundlePrefix, bundleDirectory, files, true),
                CompileInputRoot.DiskHashed(GeneratedPrefix, generated, false)
            }, files.Keys, includes, recipe);

        public static ILookup<string, string> FileNameIndex(Dictionary<string, string> files) =>
            CompileCache.FileNameIndex(files);

        public static string SameNames(IEnumerable<string> bundlePaths,
            ILookup<string, string> index, IEnumerable<string> includes) =>
            CompileCache.SameNames(bundlePaths, index, includes);

        public static string HashText(string text) => CompileCache.HashText(text);

        /// <summary>
        /// Looks up a built output for the source.
        /// </summary>
        public string Find(string source) => _inner.Find(source, null);

        public void StorePch(string dependencies, string output) => _inner.StorePch(dependencies, output, null, null);

        /// <summary>
        /// Records the built output and its dependency text; the returned string comes from the
        /// inner cache.
        /// </summary>
        public string Store(string source, string built, string dependencies, bool usesPch) =>
            _inner.Store(source, built, dependencies, usesPch, null);

        public void KeepOnlyUsed() => _inner.KeepOnlyUsed(1, 0L, null);

        /// <summary>
        /// Turns depfile text into the dependency list.
        /// </summary>
        public static List<string> ParseDependencies(string text) => CompileDepfile.Parse(text);
    }
}
