using System;
using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.Bnk;

/// <summary>
/// Maps a guest file-name hash back to the BNK path that produced it.
///
/// Each mounted path is indexed under its guest spelling: '/' becomes a
/// backslash, ASCII upper case is folded to lower, and a leading "game:" or
/// "game:\" is stripped together with any separators that follow it. Each
/// path is indexed both with and without a leading "data\".
/// </summary>
public static class AssetHashIndex
{
    /// <summary>
    /// Null until Build or RegisterPath runs; Count reports 0 until then.
    /// </summary>
    private static Dictionary<uint, string> _byHash;

    public static uint Hash(string value)
    {
        return Engine_GameHash.Fnv1(value);
    }

    public static int Count => _byHash?.Count ?? 0;

    public static void Build(IEnumerable<BnkFile> files)
    {
        var index = new Dictionary<uint, string>();
        // The first five characters keep "data\" for the whole loop. Each guest spelling is
        // written right after them, so the prefixed form is one contiguous slice.
        Span<char> storage = stackalloc char[256];

        "data\\".CopyTo(storage);
        foreach (BnkFile entry in files)
        {
            string path = entry.VirtualPath;
            Span<char> upper = storage;
            // Longer paths get a heap buffer with its own prefix.
            if (path.Length + "data\\".Length > storage.Length)
            {
                upper = new char[path.Length + "data\\".Length];
                "data\\".CopyTo(upper);
            }

            ReadOnlySpan<char> guest = GuestSpelling(path, upper[("data\\".Length)..]);
            // Skips a path that is empty after stripping, such as "game:\" alone.
            if (guest.Length == 0)
                continue;

            Add(index, guest, path);
            // "Game:\Textures/A.dds" is indexed as "textures\a.dds" and "data\textures\a.dds". A
            // path that already starts with "data\" is indexed with and without that prefix.
            if (guest.StartsWith("data\\".AsSpan(), StringComparison.Ordinal))
                Add(index, guest[("data\\".Length)..], path);
            else
                Add(index, upper[..("data\\".Length + guest.Length)], path);
        }

        _byHash = index;
    }

    /// <summary>
    /// Turns '/' into a backslash, folds ASCII upper case, and strips a leading
    /// "game:" together with any backslashes after it.
    /// </summary>
    internal static ReadOnlySpan<char> GuestSpelling(string path, Span<char> buffer)
    {
        for (int i = 0; i < path.Length; i++)
        {
            char c = path[i];
            // Only ASCII A to Z is folded. The buffer must hold at least path.Length characters.
            buffer[i] = c == '/' ? '\\' : c is >= 'A' and <= 'Z' ? (char)(c + 32) : c;
        }

        ReadOnlySpan<char> spelling = buffer[..path.Length];
        int strip = 0;
        if (spelling.StartsWith("game:\\".AsSpan(), StringComparison.Ordinal))
            strip = 6;
        else if (spelling.StartsWith("game:".AsSpan(), StringComparison.Ordinal))
            strip = 5;
        // Leading backslashes are dropped even without a "game:" prefix.
        while (strip < spelling.Length && spelling[strip] == '\\')
            strip++;
        if (strip == 0)
            return spelling;

        int remaining = spelling.Length - strip;
        // Shifts left in place; Span.CopyTo handles the overlap.
        buffer.Slice(strip, remaining).CopyTo(buffer);
        return buffer[..remaining];
    }

    public static void Clear()
    {
        _byHash = null;
    }

    /// <summary>
    /// Registers a virtual path after the index was built.
    /// </summary>
    public static void RegisterPath(string virtualPath)
    {
        if (string.IsNullOrWhiteSpace(virtualPath))
            return;

        string normalised = MountKey(virtualPath);
        if (normalised.Length == 0)
            return;

        // normalised is already lower-case.
        _byHash ??= new Dictionary<uint, string>();
        // The indexer replaces any entry already stored under the hash, unlike Build.
        _byHash[Hash(GuestSpelling(normalised))] = virtualPath;
        if (normalised.StartsWith("data/", StringComparison.Ordinal))
            _byHash[Hash(GuestSpelling(normalised["data/".Length..]))] = virtualPath;
        else
            _byHash[Hash(GuestSpelling("data/" + normalised))] = virtualPath;
    }

    /// <summary>
    /// Resolves <paramref name="hash"/> to a normalised mount-relative path
    /// (no leading "game:\"), or null when the hash is not in the table.
    /// </summary>
    public static string PathForHash(uint hash)
    {
        if (_byHash is null || !_byHash.TryGetValue(hash, out string? path))
            return null;
        // Returns the folded, forward-slash form, not the spelling that was stored.
        return MountKey(path);
    }

    private static void Add(Dictionary<uint, string> index, ReadOnlySpan<char> spelling, string path)
    {
        if (spelling.Length == 0)
            return;
        // TryAdd keeps the first path when two spellings share a hash.
        index.TryAdd(Engine_GameHash.Fnv1(spelling), path);
    }

    private static string MountKey(string path)
    {
        // "Game:\Data\UI\Menu.xml" becomes "data/ui/menu.xml".
        string normalised = Fold(path.Replace('\\', '/'));
        // A leading "game:" or "game:/" is stripped, then any separators left
        // at the front are dropped.
        if (normalised.StartsWith("game:/", StringComparison.Ordinal))
            normalised = normalised[6..];
        else if (normalised.StartsWith("game:", StringComparison.Ordinal))
            normalised = normalised[5..];
        return normalised.TrimStart('/');
    }

    /// <summary>Backslashes, which is the hash's spelling.</summary>
    private static string GuestSpelling(string mountKey)
    {
        return mountKey.Replace('/', '\\');
    }

    private static string Fold(string value)
    {
        // Values up to 256 characters are folded on the stack; longer ones use the heap.
        Span<char> lower = value.Length <= 256 ? stackalloc char[value.Length] : new char[value.Length];
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            lower[i] = c is >= 'A' and <= 'Z' ? (char)(c + 32) : c;
        }
        return new string(lower);
    }
}
