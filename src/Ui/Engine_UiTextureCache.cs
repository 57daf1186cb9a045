using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Assets;
using Peldelix.Bnk;
using Peldelix.Textures;

namespace Peldelix.Ui;

/// <summary>
/// Every UI texture the shell has loaded, keyed by its path.
/// </summary>
/// <remarks>
/// Textures load through Godot's loader at <c>CacheMode.Reuse</c>; this cache remembers
/// each path it resolved, is cleared when the mount generation changes, and records the
/// paths that failed.
/// </remarks>
public sealed class Engine_UiTextureCache
{
    private BnkFileSystem _banks;

    /// <summary>Paths that would not load, with the reason.</summary>
    public IReadOnlyDictionary<string, string> Failures => _failures;

    /// <summary>Number of textures loaded so far.</summary>
    public int Loaded
    {
        get; private set;
    }

    /// <summary>
    /// Failures keep the path as given, while resolved entries use forward slashes; both ignore
    /// case. Nothing here clears failures, even on a new mount generation.
    /// </summary>
    private readonly Dictionary<string, string> _failures = new(StringComparer.OrdinalIgnoreCase);

    // The texture this cache resolved for each path, or null when the load failed.
    private readonly Dictionary<string, Texture2D?> _resolved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// -1 differs from the 0 used when nothing is mounted, so the first Load adopts the current
    /// generation.
    /// </summary>
    private int _mountGeneration = -1;

    public Engine_UiTextureCache(BnkFileSystem banks)
    {
        _banks = banks;
        Engine_BnkTextureLoader.EnsureRegistered();
        Repoint(banks);
    }

    /// <summary>Points the typed loader's fallback at another bank.</summary>
    public void Repoint(BnkFileSystem banks)
    {
        _banks = banks;
        // The resolver captures this bank until a later Repoint replaces it. A missing path yields
        // null bytes.
        Engine_BnkTextureLoader.SetFallbackResolver(path =>
            banks.TryGetFile(path, out var file) ? file.ReadAllBytes() : null);
    }

    /// <summary>
    /// Loads a path not yet resolved under the current mount; false when there was nothing to load.
    /// </summary>
    public bool TryWarmOne(string relativePath)
    {
        if (relativePath.Length == 0 || Core.Engine_RdHealth.IsDeviceLost) return false;

        var assets = Engine_GameAssets.Instance;
        int generation = assets?.IsMounted == true ? assets.MountGeneration : 0;
        // A recorded failure counts as resolved and is not retried until the generation changes; a
        // freed texture does not count.
        if (generation == _mountGeneration
            && _resolved.TryGetValue(relativePath.Replace('\\', '/'), out var known)
            && (known is null || GodotObject.IsInstanceValid(known)))
            return false;

        Load(relativePath);
        return true;
    }

    /// <summary>
    /// Loads one texture through Godot's loader (idempotent per path), or null when <paramref name="relativePath"/>
    /// is empty ("not set") or the load failed.
    /// </summary>
    public Texture2D? Load(string relativePath)
    {
        // Empty paths and a lost device return null without recording a failure.
        if (relativePath.Length == 0 || Core.Engine_RdHealth.IsDeviceLost) return null;

        // A new mount generation invalidates every texture resolved before it.
        var assets = Engine_GameAssets.Instance;
        int generation = assets?.IsMounted == true ? assets.MountGeneration : 0;
        if (generation != _mountGeneration)
        {
            _mountGeneration = generation;
            // Failures survive this clear.
            _resolved.Clear();
        }

        // The backslash and slash forms of a path share one entry.
        var path = relativePath.Replace('\\', '/');
        if (_resolved.TryGetValue(path, out var known))
        {
            // A freed texture is a miss.
            if (known is null || GodotObject.IsInstanceValid(known)) return known;
            _resolved.Remove(path);
        }

        // Mounted assets first, then the bank.
        var assetsForLoad = Engine_GameAssets.Instance;
        if (assetsForLoad is null || !assetsForLoad.IsMounted ||
            !assetsForLoad.TryGetFile(path, out var file))
        {
            if (!_banks.TryGetFile(path, out file))
            {
                _failures[relativePath] = "not in the bank under this path";
                // Caching null stops repeat attempts on a missing path until the generation
                // changes.
                _resolved[path] = null;
                return null;
            }
        }

        // Reuse returns Godot's cached resource for this path when one exists.
        var tex = ResourceLoader.Load<Texture2D>("game://" + path, null, ResourceLoader.CacheMode.Reuse);

        // A texture without a valid rendering backing counts as a failed load.
        if (tex is null || !GodotObject.IsInstanceValid(tex)
            || !Core.Engine_RdHealth.CheckTextureValid(tex.GetRid(), $"Engine_UiTextureCache.Load({path})",
                Textures.Engine_TextureUpload.VerifyRdBackingOnCallerThread))
        {
            _failures[relativePath] = $"bank has it ({file.Size} bytes) but the loader returned null";
            _resolved[path] = null;
            return null;
        }

        // This counts successful loads, including reloads after a generation change or a freed
        // texture.
        Loaded++;

        var result = Engine_UiKeyGlyphs.Wrap(path, tex);
        // What is cached and returned is the wrapped texture, not the one the loader gave.
        _resolved[path] = result;
        return result;
    }
}
