/*
 * Caches, per neutral model path, the morph targets authored for that model. All pairs are built
 * once, lazily, from supplemental GDB blobs loaded through the resolver. For then keeps the pairs
 * whose original hash matches the path and resolves each target hash to a bundle. Results are
 * cached case-insensitively, empty ones included. SetResolver and Invalidate clear both the pairs
 * and the cache, so pairs built before a resolver was set are rebuilt afterwards.
 */
using System;
using System.Collections.Generic;
using Peldelix.Gdb;
using Godot;
using Peldelix.Level;

namespace Peldelix.Hero;

public sealed class HeroMorphSet
{
    public string NeutralPath { get; init; } = string.Empty;

    public List<(uint Type, string Bundle)> Targets { get; } = new List<(uint, string)>();

    /// <summary>
    /// For returns null instead of a set with no targets.
    /// </summary>
    public bool Any => Targets.Count != 0;
}

public static class Engine_HeroMorphCatalog
{
    private static readonly object CatalogLock = new object();
    private static readonly Dictionary<string, HeroMorphSet> Cache =
        new Dictionary<string, HeroMorphSet>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// While null, Pairs stores an empty list, and that list stays until SetResolver or Invalidate
    /// clears it.
    /// </summary>
    private static Func<string, byte[]> _resolver;
    private static List<MorphTargetPair> _pairs;

    public static void SetResolver(Func<string, byte[]> resolver)
    {
        lock (CatalogLock)
        {
            _resolver = resolver;
            _pairs = null;
            Cache.Clear();
        }
    }

    public static void Invalidate()
    {
        lock (CatalogLock)
        {
            _pairs = null;
            Cache.Clear();
        }
    }

    public static HeroMorphSet For(string neutralPath)
    {
        // An empty path returns null and is never cached.
        if (neutralPath.Length == 0)
        {
            return null;
        }

        lock (CatalogLock)
        {
            if (Cache.TryGetValue(neutralPath, out HeroMorphSet cached))
            {
                return cached.Any ? cached : null;
            }
        }

        // Discovery runs outside the lock, so two threads can discover the same path at once; the
        // later write replaces the earlier.
        HeroMorphSet discovered = Discover(neutralPath);

        lock (CatalogLock)
        {
            Cache[neutralPath] = discovered;
        }

        return discovered.Any ? discovered : null;
    }

    private static HeroMorphSet Discover(string neutralPath)
    {
        HeroMorphSet set = new HeroMorphSet { NeutralPath = neutralPath };
        // The path is resolved through the prop model index first, falling back to the raw path,
        // then hashed to compare with OriginalModelHash.
        uint wanted = Engine_PropModelIndex.PathHash(Engine_PropModelIndex.ResolveByPath(neutralPath) ?? neutralPath);

        foreach (MorphTargetPair pair in Pairs())
        {
            if (pair.OriginalModelHash != wanted)
            {
                continue;
            }

            string bundle = Engine_PropModelIndex.Resolve(pair.TargetModelHash);

            // Targets whose hash resolves to no bundle are dropped.
            if (bundle != null)
            {
                set.Targets.Add((pair.MorphType, bundle));
            }
        }

        return set;
    }

    private static List<MorphTargetPair> Pairs()
    {
        lock (CatalogLock)
        {
            if (_pairs != null)
            {
                return _pairs;
            }

            if (_resolver == null)
            {
                _pairs = new List<MorphTargetPair>();
                return _pairs;
            }
        }

        // Built outside the lock, so concurrent first calls may each build; whichever stores last
        // is kept.
        List<MorphTargetPair> built = Engine_GdbMorphTargets.Build(Peldelix.Gdb.GdbMulti.Build(Peldelix.Gdb.Engine_GameGdb.LoadSupplementalBlobs(_resolver, true)));
        GD.Print($"[morph] {built.Count} authored morph target pair(s)");

        lock (CatalogLock)
        {
            _pairs = built;
        }

        return built;
    }
}
