/*
 * Loads a Flash movie from raw bytes. TryLoad checks the three-byte signature and either copies or
 * zlib-inflates everything after the 8-byte header into Body. Walk then reads the frame rect, rate
 * and count, and splits the rest into tags, each holding its own copy of its payload. ExportAssets
 * payloads are decoded into Exports during that same walk, so Tags and Exports are filled once,
 * while loading. TagCounts only summarises the finished tag list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// A Flash .swf container: the 8-byte header, the FWS/CWS zlib body and the tag stream.
/// Every tag is kept as an opaque record so unknown content is never dropped.
/// </summary>
public sealed class SwfFile
{
    /// <summary>
    /// Codes as they appear in the upper 10 bits of each record header; Walk itself only acts on
    /// TagEnd and TagExportAssets.
    /// </summary>
    public const int TagEnd = 0;
    public const int TagDefineShape = 2;
    public const int TagDefineBitsJpeg = 6;
    public const int TagJpegTables = 8;
    public const int TagDefineFont = 10;
    public const int TagDoAction = 12;
    public const int TagDefineSound = 14;
    public const int TagDefineBitsLossless = 20;
    public const int TagDefineBitsJpeg2 = 21;
    public const int TagDefineShape2 = 22;
    public const int TagDefineShape3 = 32;
    public const int TagDefineBitsJpeg3 = 35;
    public const int TagDefineBitsLossless2 = 36;
    public const int TagDefineEditText = 37;
    public const int TagDefineSprite = 39;
    public const int TagDefineFont2 = 48;
    public const int TagExportAssets = 56;
    public const int TagDoInitAction = 59;
    public const int TagDefineFont3 = 75;
    public const int TagSymbolClass = 76;
    public const int TagDefineShape4 = 83;
    public const int TagDefineBinaryData = 87;

    /// <summary>
    /// Private, so the only way to get an instance is TryLoad, which has already run Walk
    /// successfully.
    /// </summary>
    private SwfFile(string signature, int version, byte[] body)
    {
        Signature = signature;
        Version = version;
        Body = body;
    }

    public string Signature { get; }
    public int Version { get; }

    /// <summary>The decompressed SWF body, without the 8-byte header.</summary>
    public byte[] Body { get; }

    public SwfRect FrameSize { get; private set; }
    public float FrameRate { get; private set; }
    public int FrameCount { get; private set; }

    public List<SwfTag> Tags { get; } = new();

    /// <summary>What ExportAssets tags in the body say the SWF exports.</summary>
    public List<SwfSymbol> Exports { get; } = new();

    /// <summary>
    /// Parse a whole .swf file. Returns null for anything that is not SWF.
    /// </summary>
    public static SwfFile TryLoad(byte[] bytes, out string error)
    {
        error = string.Empty;
        if (bytes == null || bytes.Length < 8)
        {
            error = "too small";
            return null;
        }

        string signature = Encoding.ASCII.GetString(bytes, 0, 3);
        // Byte 3 is the version; bytes 4 to 7 are skipped and never checked against the real size.
        int version = bytes[3];
        byte[] body;
        switch (signature)
        {
            case "FWS":
                // Uncompressed movie: the body is simply a copy of everything from offset 8
                // onward.
                body = bytes[8..];
                break;
            case "CWS":
                if (!TryInflate(bytes, 8, out body))
                {
                    error = "zlib inflate failed";
                    return null;
                }
                break;
            case "ZWS":
                error = "LZMA compressed swf is not supported";
                return null;
            default:
                error = "not a swf (signature '" + signature + "')";
                return null;
        }

        var file = new SwfFile(signature, version, body);
        if (!file.Walk(out error))
        {
            return null;
        }
        return file;
    }

    /// <summary>zlib-inflate a byte range. The CWS body is a zlib stream, not raw deflate.</summary>
    private static bool TryInflate(byte[] bytes, int offset, out byte[] body)
    {
        body = Array.Empty<byte>();
        try
        {
            // ZLibStream expects the two-byte zlib header, so a raw deflate stream throws here and
            // ends up as a false return.
            using var input = new MemoryStream(bytes, offset, bytes.Length - offset);
            using var inflater = new ZLibStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            inflater.CopyTo(output);
            body = output.ToArray();
            // An inflate that yields no bytes counts as a failure, the same as an exception.
            return body.Length > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Walk the SWF body: frame size rect, 8.8 frame rate + frame count, then the RECORDHEADER tag stream
    /// of 16-bit code-and-length headers, with a 32-bit length following when the short length is 0x3F.
    /// </summary>
    private bool Walk(out string error)
    {
        error = string.Empty;
        if (Body.Length < 1)
        {
            error = "empty body";
            return false;
        }

        var reader = new SwfBitReader(Body, 0);
        // The rect is bit-packed; the reader's byte position after it is taken as where the
        // byte-aligned fields resume.
        FrameSize = reader.ReadRect();
        int position = reader.BytePosition;
        if (position + 4 > Body.Length)
        {
            error = "truncated header";
            return false;
        }

        // The rate is 8.8 fixed point, so a raw value of 7680 gives 7680 / 256 = 30.0 frames per
        // second.
        FrameRate = BitConverter.ToUInt16(Body, position) / 256f;
        FrameCount = BitConverter.ToUInt16(Body, position + 2);
        position += 4;

        while (position + 2 <= Body.Length)
        {
            ushort tagAndLength = BitConverter.ToUInt16(Body, position);
            position += 2;
            // Example: header 0x0E04 gives code 0x0E04 >> 6 = 56 (ExportAssets) and length 0x0E04
            // & 0x3F = 4.
            int code = tagAndLength >> 6;
            int length = tagAndLength & 0x3F;
            if (length == 0x3F)
            {
                if (position + 4 > Body.Length)
                {
                    error = "truncated long tag";
                    return false;
                }
                // Lengths above int.MaxValue turn negative in this cast and are rejected by the
                // overrun check below.
                length = (int)BitConverter.ToUInt32(Body, position);
                position += 4;
            }

            if (length < 0 || position + length > Body.Length)
            {
                error = $"tag {code} overruns body";
                return false;
            }

            // The tag records its offset within Body plus a separate copy of its payload bytes.
            Tags.Add(new SwfTag(code, position, Body[position..(position + length)]));
            if (code == TagExportAssets)
            {
                ReadExports(Body, position, length);
            }

            position += length;
            // The End tag is added before the loop stops, so any trailing bytes are ignored. A
            // body without an End tag still succeeds once fewer than two bytes remain.
            if (code == TagEnd)
            {
                break;
            }
        }
        return true;
    }

    private void ReadExports(byte[] data, int offset, int length)
    {
        int end = offset + length;
        // Nothing is read unless the payload holds at least the two-byte count.
        if (offset + 2 > end)
        {
            return;
        }

        int count = BitConverter.ToUInt16(data, offset);
        int position = offset + 2;
        // Stops after count entries or when fewer than three bytes remain, the minimum for an id
        // plus one name byte.
        for (int i = 0; i < count && position + 2 < end; i++)
        {
            int id = BitConverter.ToUInt16(data, position);
            position += 2;
            int nameStart = position;
            // A name ends at a NUL or at the end of the payload; the increment after it skips that
            // terminator.
            while (position < end && data[position] != 0)
            {
                position++;
            }

            string name = Encoding.UTF8.GetString(data, nameStart, position - nameStart);
            position++;
            Exports.Add(new SwfSymbol(id, name));
        }
    }

    /// <summary>Tag code to count, for a one-file summary of what a movie uses.</summary>
    public Dictionary<int, int> TagCounts()
    {
        var counts = new Dictionary<int, int>();
        foreach (var tag in Tags)
        {
            // For a code not seen yet, current stays 0, so the first occurrence stores 1.
            counts.TryGetValue(tag.Code, out int current);
            counts[tag.Code] = current + 1;
        }
        return counts;
    }
}
