using System;
using System.Buffers.Binary;
using System.Text;

namespace Peldelix.Core;

/// <summary>The engine's two hashes, named by what each one hashes.</summary>
public static class Engine_GameHash
{
    /// <summary>
    /// These are the standard 32-bit FNV offset basis and prime.
    /// </summary>
    public const uint Fnv1Basis = 2166136261;
    public const uint Fnv1Prime = 16777619;

    /// <summary>
    /// Attribute identifiers keep the low twenty-seven bits of their hash.
    /// </summary>
    public const uint AttributeIdMask = 134217727u;

    public static uint Fnv1(ReadOnlySpan<byte> bytes)
    {
        var hash = Fnv1Basis;
        // FNV-1 multiplies before the XOR, and unchecked wraps the product modulo 2^32.
        foreach (var value in bytes)
            hash = unchecked(hash * Fnv1Prime ^ value);
        return hash;
    }

    /// <summary>
    /// FNV-1 of a string's code units; any non-ASCII character makes it hash
    /// the whole value's UTF-8 bytes instead.
    /// </summary>
    public static uint Fnv1(ReadOnlySpan<char> value)
    {
        var hash = Fnv1Basis;
        foreach (var ch in value)
        {
            // For ASCII a char equals its UTF-8 byte, so this overload and the string one agree.
            if (ch >= 128)
                return Fnv1(Encoding.UTF8.GetBytes(value.ToArray()));
            hash = unchecked(hash * Fnv1Prime ^ ch);
        }
        return hash;
    }

    public static uint Fnv1(string value)
    {
        // A UTF-16 code unit encodes to at most three UTF-8 bytes, so 85 chars need at most 255 of
        // the 256 bytes.
        if (value.Length <= 85)
        {
            Span<byte> utf8 = stackalloc byte[256];
            var written = Encoding.UTF8.GetBytes(value.AsSpan(), utf8);
            return Fnv1(utf8[..written]);
        }

        return Fnv1(Encoding.UTF8.GetBytes(value));
    }

    public static uint Fnv1Lower(string value)
    {
        // Invariant casing keeps the hash independent of the device locale.
        var lower = value.ToLowerInvariant();
        return Fnv1(lower);
    }

    /// <summary>
    /// The hash the game uses for a model or asset path: lowercase FNV-1 with
    /// forward slashes turned into backslashes.
    /// </summary>
    public static uint ResourcePath(string path) =>
        Fnv1Lower(path.Replace('/', '\\'));

    private const int SdbmMaxChars = 100;

    /// <summary>
    /// The multiply-by-65599 hash the game keys attribute identifiers with:
    /// at most the first hundred characters, each taken as a signed byte.
    /// </summary>
    public static uint Sdbm(string value)
    {
        var hash = 0u;
        var read = 0;
        foreach (var ch in value)
        {
            if (read >= SdbmMaxChars)
                return hash;
            // Only the low eight bits count, and 128–255 sign-extend, so 0xE9 adds -23.
            hash = hash * 65599u + (uint)(sbyte)(byte)ch;
            read++;
        }
        // Strings past the cap return above without this final multiply. For example, "a" gives 97
        // × 65599 = 6,363,103.
        return hash * 65599u;
    }

    /// <summary>
    /// An attribute's identifier: Sdbm of the name, masked down to
    /// twenty-seven bits.
    /// </summary>
    public static uint AttributeId(string name) => Sdbm(name) & AttributeIdMask;
}
