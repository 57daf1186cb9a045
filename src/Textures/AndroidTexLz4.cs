/*
 * Compresses and decompresses byte blocks in an LZ4 block-style layout, and defines a fixed
 * 44-byte little-endian header that describes a stored texture payload. Encode finds 4-byte
 * matches greedily through a caller-supplied table of 65536 positions and writes sequences of
 * token, literal run, 2-byte offset and extended lengths. Decode reads the same layout and returns
 * false on malformed input instead of throwing. The header's TryRead ties the two together by
 * accepting a StoredLength only up to Bound of the uncompressed Length, and ChecksumOf hashes a
 * byte span for comparison.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using SystemStream = System.IO.Stream;

namespace Peldelix.Textures;

internal static class AndroidTexLz4
{
    /// <summary>
    /// The hash below yields a 16-bit value, so the table passed to Encode needs at least this many
    /// entries.
    /// </summary>
    internal const int TableEntries = 1 << 16;
    const int MinMatch = 4;
    /// <summary>
    /// Matches stop this many bytes before the end, so the tail is always written as literals.
    /// </summary>
    const int LastLiterals = 5;
    /// <summary>
    /// Match search stops 12 bytes before the end, which leaves room for the 4-byte reads at each
    /// candidate.
    /// </summary>
    const int MatchSearchMargin = 12;

    /// <summary>
    /// Worst-case encoded size: for example, 1000 bytes gives 1000 + 3 + 16 = 1019. Encode writes
    /// through raw pointers without bounds checks, so destination must hold at least this many
    /// bytes.
    /// </summary>
    public static int Bound(int length) => length + length / 255 + 16;

    public static unsafe int Encode(ReadOnlySpan<byte> source, Span<byte> destination, int[] table)
    {
        // Resets every slot to -1 (empty), so positions left by an earlier call can never be taken
        // as matches.
        Array.Fill(table, -1, 0, TableEntries);
        fixed (byte* sourcePointer = &source.GetPinnableReference())
        fixed (byte* destinationPointer = &destination.GetPinnableReference())
        {
            var sIndex = 0;
            var anchor = 0;
            var padding = 0;
            // For inputs shorter than 12 bytes the limit is negative, the loop is skipped, and the
            // whole input becomes one literal run.
            var sLimit = source.Length - MatchSearchMargin;
            while (sIndex < sLimit)
            {
                var sequence = Unsafe.ReadUnaligned<uint>(sourcePointer + sIndex);
                // The 32-bit product is truncated, and its upper 16 bits select a slot in
                // 0..65535.
                var hash = sequence * 0x9E3779B1U >> 16;
                var match = table[hash];
                // The current position is stored before the candidate is checked, so the newest
                // occurrence always wins the slot.
                table[hash] = sIndex;
                // Skips an empty slot, a distance that cannot fit the 2-byte offset, and a hash
                // collision whose bytes differ.
                if (match < 0 || sIndex - match > ushort.MaxValue ||
                    Unsafe.ReadUnaligned<uint>(sourcePointer + match) != sequence)
                {
                    ++sIndex;
                    continue;
                }
                var length = MinMatch;
                var limit = source.Length - LastLiterals - sIndex;
                while (length < limit && sourcePointer[match + length] == sourcePointer[sIndex + length]) ++length;
                var offset = sIndex - match;
                // The token byte is reserved first: the high nibble holds the literal count capped
                // at 15, and the low nibble is filled once the match length is known.
                var token = destinationPointer + padding++;
                *token = (byte)(Math.Min(sIndex - anchor, 15) << 4);
                // For example, 20 literals give nibble 15 plus one extra length byte of 5.
                padding = PutLength(destinationPointer, padding, sIndex - anchor);
                Buffer.MemoryCopy(sourcePointer + anchor, destinationPointer + padding, sIndex - anchor, sIndex - anchor);
                padding += sIndex - anchor;
                // The offset is written little-endian, matching how Decode reads it.
                destinationPointer[padding++] = (byte)offset;
                destinationPointer[padding++] = (byte)(offset >> 8);
                *token |= (byte)Math.Min(length - MinMatch, 15);
                padding = PutLength(destinationPointer, padding, length - MinMatch);
                // Positions inside the match are jumped over and not hashed.
                sIndex += length;
                anchor = sIndex;
            }
            // The final sequence has literals only and no offset; Decode recognizes it because the
            // input ends right after those literals.
            var literals = source.Length - anchor;
            destinationPointer[padding++] = (byte)(Math.Min(literals, 15) << 4);
            padding = PutLength(destinationPointer, padding, literals);
            Buffer.MemoryCopy(sourcePointer + anchor, destinationPointer + padding, literals, literals);
            return padding + literals;
        }
    }

    /// <summary>
    /// Writes extension bytes only for lengths of 15 or more. It subtracts 15, writes 255 for each
    /// full step and then the remainder: 300 becomes 255, 30, and exactly 15 becomes a single 0.
    /// Returns the new write position.
    /// </summary>
    static unsafe int PutLength(byte* destination, int op, int length)
    {
        if (length < 15) return op;
        length -= 15;
        for (; length >= 255; length -= 255) destination[op++] = 255;
        destination[op++] = (byte)length;
        return op;
    }

    /// <summary>
    /// Returns true only when the output fills destination exactly, so the caller must know the
    /// exact decompressed size.
    /// </summary>
    public static unsafe bool Decode(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        fixed (byte* sourcePointer = &source.GetPinnableReference())
        fixed (byte* destinationPointer = &destination.GetPinnableReference())
        {
            var ip = sourcePointer;
            var end = sourcePointer + source.Length;
            var op = destinationPointer;
            var oend = destinationPointer + destination.Length;
            while (ip < end)
            {
                uint token = *ip++;
                if (!ReadLength(token >> 4, ref ip, end, out var literals) ||
                    literals > end - ip || literals > oend - op)
                    return false;
                // When 16 bytes can be read and written, a single 16-byte copy replaces the exact
                // copy. Bytes past the run stay inside destination and are overwritten by later
                // output.
                if (literals <= 16 && end - ip >= 16 && oend - op >= 16)
                    Unsafe.WriteUnaligned(op, Unsafe.ReadUnaligned<Vector128<byte>>(ip));
                else Buffer.MemoryCopy(ip, op, literals, literals);
                ip += literals;
                op += literals;
                if (ip == end) break;
                // Any sequence that is not the last needs a 2-byte offset.
                if (end - ip < 2) return false;
                var offset = ip[0] | (ip[1] << 8);
                ip += 2;
                // Rejects an offset of zero and any offset that would reach before the start of
                // the output.
                if (offset == 0 || offset > op - destinationPointer ||
                    !ReadLength(token & 15, ref ip, end, out var length)) return false;
                length += MinMatch;
                if (length > oend - op) return false;
                var match = op - offset;
                // Chunked copying needs the source to be at least 16 bytes behind, so a chunk
                // never reads bytes it is writing. It also needs 16 bytes of slack, because the
                // last chunk can overshoot by up to 15 bytes.
                if (offset >= 16 && oend - op >= length + 16)
                {
                    var copyEnd = op + length;
                    do
                    {
                        Unsafe.WriteUnaligned(op, Unsafe.ReadUnaligned<Vector128<byte>>(match));
                        op += 16;
                        match += 16;
                    }
                    while (op < copyEnd);
                    op = copyEnd;
                }
                else
                {
                    // Copying byte by byte handles overlap: offset 1 with length 8 repeats the
                    // previous byte 8 times.
                    for (nint i = 0; i < length; ++i) op[i] = match[i];
                    op += length;
                }
            }
            return op == oend;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static unsafe bool ReadLength(uint nibble, ref byte* ip, byte* end, out nint length)
    {
        length = (nint)nibble;
        if (nibble != 15) return true;
        uint more;
        do
        {
            if (ip >= end) return false;
            more = *ip++;
            length += (nint)more;
        }
        while (more == byte.MaxValue);
        return true;
    }
}

/// <summary>
/// Header layout: magic at 0, Recipe at 4, Width, Height and Format at 12, 16 and 20, three flag
/// bytes at 24 to 26, a zero byte at 27, Length at 28, StoredLength at 32, and Checksum at 36 to
/// 43.
/// </summary>
internal readonly record struct AndroidTexUploadHeader(ulong Recipe, int Width, int Height, int Format,
    bool Mipmaps, bool HasAlpha, bool Packed, int Length, int StoredLength, ulong Checksum)
{
    public const int Size = 44;
    const uint Magic = 0x50_55_46_52;
    const int MaximumLength = 64 * 1024 * 1024;

    /// <summary>
    /// output must be at least Size bytes long.
    /// </summary>
    public void Write(Span<byte> output)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(output, Magic);
        BinaryPrimitives.WriteUInt64LittleEndian(output[4..], Recipe);
        BinaryPrimitives.WriteInt32LittleEndian(output[12..], Width);
        BinaryPrimitives.WriteInt32LittleEndian(output[16..], Height);
        BinaryPrimitives.WriteInt32LittleEndian(output[20..], Format);
        output[24] = (byte)(Mipmaps ? 1 : 0);
        output[25] = (byte)(HasAlpha ? 1 : 0);
        output[26] = (byte)(Packed ? 1 : 0);
        output[27] = 0;
        BinaryPrimitives.WriteInt32LittleEndian(output[28..], Length);
        BinaryPrimitives.WriteInt32LittleEndian(output[32..], StoredLength);
        BinaryPrimitives.WriteUInt64LittleEndian(output[36..], Checksum);
    }

    public static bool TryRead(ReadOnlySpan<byte> input, out AndroidTexUploadHeader header)
    {
        // header is filled in before validation, so after a false return it still holds the parsed
        // values.
        header = default;
        if (input.Length < Size || BinaryPrimitives.ReadUInt32LittleEndian(input) != Magic) return false;
        header = new AndroidTexUploadHeader(
            BinaryPrimitives.ReadUInt64LittleEndian(input[4..]),
            BinaryPrimitives.ReadInt32LittleEndian(input[12..]),
            BinaryPrimitives.ReadInt32LittleEndian(input[16..]),
            BinaryPrimitives.ReadInt32LittleEndian(input[20..]),
            input[24] != 0,
            input[25] != 0,
            input[26] != 0,
            BinaryPrimitives.ReadInt32LittleEndian(input[28..]),
            BinaryPrimitives.ReadInt32LittleEndian(input[32..]),
            BinaryPrimitives.ReadUInt64LittleEndian(input[36..]));
        // Capping Length at 64 MiB keeps Bound within int range; the Packed flag is not checked
        // against StoredLength.
        return header.Width > 0 && header.Height > 0 && header.Length is > 0 and <= MaximumLength &&
            header.StoredLength is > 0 && header.StoredLength <= AndroidTexLz4.Bound(header.Length);
    }

    /// <summary>
    /// Seeds the hash with the length, mixes whole 8-byte chunks, and then mixes the remaining
    /// bytes one at a time; 13 bytes give one chunk plus bytes 8 to 12. Chunks are read in the
    /// machine's byte order.
    /// </summary>
    public static ulong ChecksumOf(ReadOnlySpan<byte> bytes)
    {
        unchecked
        {
            var h = (ulong)bytes.Length * 0x9E3779B97F4A7C15UL;
            var data64 = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ulong>(bytes);
            foreach (var chunk in data64)
                h = (BitOperations.RotateLeft(h, 29) ^ chunk) * 0x9E3779B97F4A7C15UL;
            for (var i = data64.Length * 8; i < bytes.Length; ++i)
                h = (BitOperations.RotateLeft(h, 29) ^ bytes[i]) * 0x9E3779B97F4A7C15UL;
            return h ^ (h >> 32);
        }
    }
}
