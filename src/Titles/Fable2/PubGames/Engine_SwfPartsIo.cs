/*
 * Copies Vector2 and Color arrays to and from streams as raw bytes with no length header. The
 * caller must size the array before reading and read in the same order it wrote. Vectors keep
 * their in-memory layout, and colours take four bytes each in R, G, B, A order.
 */
using System;
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

public static class Engine_SwfPartsIo
{
    public static void Read(Stream stream, Vector2[] vectors)
    {
        stream.ReadExactly(MemoryMarshal.AsBytes(vectors.AsSpan()));
    }

    public static void Write(Stream stream, Vector2[] vectors)
    {
        stream.Write(MemoryMarshal.AsBytes(vectors.AsSpan()));
    }

    public static void Read(Stream stream, Color[] colours)
    {
        // Max with 1 keeps the rent size positive for an empty array. The pool may return a larger
        // buffer, so only the first Length*4 bytes are used: for example, 3 colours use bytes 0 to
        // 11.
        var rented = ArrayPool<byte>.Shared.Rent(Math.Max(colours.Length * 4, 1));
        try
        {
            stream.ReadExactly(rented, 0, colours.Length * 4);
            for (var i = 0; i < colours.Length; i++)
            {
                var offset = i * 4;
                colours[i] = Color.Color8(rented[offset], rented[offset + 1], rented[offset + 2], rented[offset + 3]);
            }
        }
        finally
        {
            // Returning in finally gives the buffer back even when ReadExactly throws on a short
            // stream.
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    public static void Write(Stream stream, Color[] colours)
    {
        var rented = ArrayPool<byte>.Shared.Rent(Math.Max(colours.Length * 4, 1));
        try
        {
            for (var i = 0; i < colours.Length; i++)
            {
                var offset = i * 4;
                var colour = colours[i];
                rented[offset] = (byte)colour.R8;
                rented[offset + 1] = (byte)colour.G8;
                rented[offset + 2] = (byte)colour.B8;
                rented[offset + 3] = (byte)colour.A8;
            }

            stream.Write(rented, 0, colours.Length * 4);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }
}
