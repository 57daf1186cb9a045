using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;


namespace Peldelix.Text;

/// <summary>
/// Writes a Babel database.
///
/// The format is rebuilt rather than patched: replacing a string can change
/// both the block's length and its packing. Every string the reader
/// (<see cref="Engine_BabelDatabase"/>) exposes is repacked into blocks, and
/// the speech tail (links, text groups and speaker names) is carried across
/// byte-for-byte.
/// </summary>
public static class Engine_BabelWriter
{
    /// <summary>
    /// The upper bound on a block's uncompressed size.
    /// </summary>
    public const int ScratchLimit = 18_022;

    /// <summary>
    /// Keys are written in ascending order, which the reader's binary search relies on.
    /// </summary>
    public static byte[] Write(
        Engine_BabelDatabase original,
        IReadOnlyDictionary<uint, string> overrides,
        List<string> errors)
    {
        var entries = new SortedDictionary<uint, string>();

        // Only strings the reader could resolve are carried over.
        foreach (var (key, value) in original.Entries()) entries[key] = value;
        // Overrides replace original text, and keys not in the original are added.
        foreach (var (key, value) in overrides) entries[key] = value;

        // Size blocks by the original's largest block, within bounds.
        int perBlockLimit = Math.Clamp(original.LargestBlock, 1_024, ScratchLimit);

        // ---- Blocks: pack, then deflate ------------------------------------

        var dispatch = new List<(uint Key, uint Block, uint Offset)>(entries.Count);
        var blocks = new List<byte[]>();

        // The limit is the original's largest inflated block, clamped to the range 1,024 to
        // ScratchLimit. For example, 500 becomes 1,024 and 40,000 becomes 18,022.
        var current = new MemoryStream();

        void Flush()
        {
            if (current.Length == 0) return;
            blocks.Add(current.ToArray());
            current.SetLength(0);
        }

        foreach (var (key, value) in entries)
        {
            byte[] encoded = Encode(value);

            // A string larger than a whole block cannot be placed anywhere, so it is reported
            // instead of written.
            if (encoded.Length > perBlockLimit)
            {
                errors.Add(
                    $"the text for 0x{key:X8} is {encoded.Length} bytes, more than the " +
                    $"{perBlockLimit} a block may hold — shorten it or split it across keys.");
                continue;
            }

            // Strings never straddle blocks; the block is closed before the string that would
            // overflow it.
            if (current.Length + encoded.Length > perBlockLimit) Flush();

            // blocks.Count is the index this block receives when flushed. It is also the block key
            // written in the header below.
            dispatch.Add((key, (uint)blocks.Count, (uint)current.Length));
            current.Write(encoded);
        }

        Flush();

        // ---- Serialise ------------------------------------------------------

        var body = new MemoryStream();

        // Must match Engine_BabelDatabase.Magic.
        WriteU32(body, 0x5B010000);
        WriteU32(body, (uint)dispatch.Count);

        foreach (var (key, block, offset) in dispatch)
        {
            WriteU32(body, key);
            WriteU32(body, block);
            WriteU32(body, offset);
        }

        WriteU32(body, (uint)blocks.Count);

        for (int i = 0; i < blocks.Count; i++)
        {
            byte[] deflated = Deflate(blocks[i]);

            // The block key equals the header position, so the reader's key-to-index map is the
            // identity.
            WriteU32(body, (uint)i);
            WriteU32(body, (uint)deflated.Length);
            WriteU32(body, (uint)blocks[i].Length);

            body.Write(deflated, 0, deflated.Length);
        }

        // ---- Speech links and speaker names, carried across unchanged -------
        body.Write(original.Tail);

        return body.ToArray();
    }

    // ---- Encoding -----------------------------------------------------------

    private static byte[] Encode(string value)
    {
        // For example, "Hi" takes 4 + 3 × 2 = 10 bytes with a length word of 3. The new array is
        // zeroed, which supplies the terminator.
        var encoded = new byte[4 + (value.Length + 1) * 2];

        // Length includes the terminator, which is left zero at byte 4 + n*2.
        BinaryPrimitives.WriteUInt32BigEndian(encoded, (uint)(value.Length + 1));

        for (int i = 0; i < value.Length; i++)
            BinaryPrimitives.WriteUInt16BigEndian(encoded.AsSpan(4 + i * 2), value[i]);

        return encoded;
    }

    private static byte[] Deflate(byte[] source)
    {
        using var output = new MemoryStream();

        // ZLibStream, not DeflateStream: the block wants an Adler32 footer.
        using (var deflate = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(source, 0, source.Length);

        return output.ToArray();
    }

    private static void WriteU32(Stream stream, uint value)
    {
        Span<byte> tmp = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tmp, value);
        stream.Write(tmp);
    }
}
