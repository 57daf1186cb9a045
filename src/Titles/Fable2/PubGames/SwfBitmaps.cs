using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Godot;
using Image = Godot.Image;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// SWF bitmaps. DefineBits (6) stores JPEG scan data whose header tables live
/// in the movie's JPEGTables tag; DefineBitsJPEG3 (35) additionally carries a
/// zlib-compressed alpha plane. The tables are merged in here before decoding.
/// </summary>
public static class SwfBitmaps
{
    /// <summary>Decodes every JPEG bitmap in the movie, keyed by character id.</summary>
    public static Dictionary<int, Image> Extract(SwfFile swf, out List<string> problems)
    {
        problems = new List<string>();
        var images = new Dictionary<int, Image>();
        // Read once, so the last JPEGTables tag serves every DefineBits tag, including those
        // placed before it.
        byte[]? tables = JpegTables(swf);
        foreach (var tag in swf.Tags)
        {
            if (!IsBitmapTag(tag.Code))
                continue;
            var image = Decode(tag, tables, out int id, out string? problem);
            // A later bitmap with the same id replaces the earlier image.
            if (image is not null)
                images[id] = image;
            else if (problem is not null)
                problems.Add(problem);
        }
        return images;
    }

    public static byte[]? JpegTables(SwfFile swf)
    {
        byte[]? result = null;
        foreach (var tag in swf.Tags)
        {
            // Tag 8 = JPEGTables; the last one wins.
            if (tag.Code == 8)
                result = tag.Data;
        }
        return result;
    }

    /// <summary>Bitmap tag codes: DefineBits (6), DefineBitsJPEG2 (21), DefineBitsJPEG3 (35).</summary>
    public static bool IsBitmapTag(int code) =>
        code is 6 or 21 or 35;

    /// <summary>
    /// Character id of a bitmap tag, or -1 for everything else. Every bitmap
    /// tag starts with a UI16 character id.
    /// </summary>
    public static int BitmapId(SwfTag tag) =>
        IsBitmapTag(tag.Code) && tag.Data.Length >= 2 ? BitConverter.ToUInt16(tag.Data, 0) : -1;

    /// <summary>JPEG and JPEG3 bitmaps; null for other or malformed tags.</summary>
    public static Image? Decode(SwfTag tag, byte[]? tables, out int id, out string? problem)
    {
        problem = null;
        id = BitmapId(tag);
        if (id < 0)
            return null;
        switch (tag.Code)
        {
            // [2..] drops the UI16 character id.
            case 6: return DecodeJpeg(id, CombineWithTables(tables, tag.Data[2..]), null, out problem);
            case 21: return DecodeJpeg(id, StripMarkerPair(tag.Data[2..]), null, out problem);
            // JPEG3 tags shorter than six bytes fall through to default and return null with no
            // problem recorded.
            case 35 when tag.Data.Length >= 6:
                // Layout: id (2), UI32 JPEG length (4), JPEG bytes, then the alpha stream to the
                // end of the tag. A length of 1000 puts the alpha at byte 1006.
                int jpegLength = (int)BitConverter.ToUInt32(tag.Data, 2);
                if (6 + jpegLength > tag.Data.Length)
                {
                    problem = $"id {id}: jpeg3 length overruns tag";
                    return null;
                }
                var body = StripMarkerPair(tag.Data[6..(6 + jpegLength)]);
                // No bytes after the JPEG, or an alpha stream that fails to inflate, leaves the
                // image opaque.
                byte[]? alpha = 6 + jpegLength < tag.Data.Length ? Inflate(tag.Data[(6 + jpegLength)..]) : null;
                return DecodeJpeg(id, body, alpha, out problem);
            default: return null;
        }
    }

    private static Image? DecodeJpeg(int id, byte[] jpeg, byte[]? alpha, out string? problem)
    {
        problem = null;
        Image? image = null;
        var error = Error.Failed;
        // The stripped bytes are tried first, then the bytes as given. A decode that reports Ok
        // with zero width still counts as a failure.
        foreach (var candidate in new[] { StripMarkerPair(jpeg), jpeg })
        {
            var loaded = new Image();
            error = loaded.LoadJpgFromBuffer(candidate);
            if (error == Error.Ok && loaded.GetWidth() > 0)
            {
                image = loaded;
                break;
            }
        }
        if (image is null)
        {
            problem = $"id {id}: jpeg decode failed ({error})";
            return null;
        }
        if (alpha is not null)
            ApplyAlpha(image, alpha);
        return image;
    }

    private static void ApplyAlpha(Image image, byte[] alpha)
    {
        int width = image.GetWidth();
        int height = image.GetHeight();
        // One alpha byte per pixel, row-major. A plane shorter than width*height is ignored, and
        // extra bytes are unused.
        if (alpha.Length < width * height)
            return;
        // Converting first ensures the image has an alpha channel for SetPixel to write.
        if (image.GetFormat() != Image.Format.Rgba8)
            image.Convert(Image.Format.Rgba8);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                var pixel = image.GetPixel(x, y);
                pixel.A = alpha[y * width + x] / 255f;
                image.SetPixel(x, y, pixel);
            }
        }
    }

    /// <summary>
    /// A DefineBits tag relies on the movie's JPEGTables unless it brings
    /// Huffman tables of its own; the tables are spliced in front.
    /// </summary>
    private static byte[] CombineWithTables(byte[]? tables, byte[] data)
    {
        var body = StripMarkerPair(data);
        // Tables are spliced only in front of a body that starts with SOI and lacks its own
        // Huffman tables.
        if (tables is null || tables.Length < 2 || !StartsWithSoi(body))
            return body;
        if (ContainsHuffmanTables(body))
            return body;
        byte[] head = StripMarkerPair(tables);
        // Dropping the tables' trailing EOI and the body's leading SOI gives one stream: SOI,
        // tables, frame data, EOI.
        if (head.Length >= 2 && head[^2] == 0xFF && head[^1] == 0xD9)
            head = head[..^2];
        if (body.Length >= 2 && body[0] == 0xFF && body[1] == 0xD8)
            body = body[2..];
        var combined = new byte[head.Length + body.Length];
        Buffer.BlockCopy(head, 0, combined, 0, head.Length);
        Buffer.BlockCopy(body, 0, combined, head.Length, body.Length);
        return combined;
    }

    /// <summary>Removes the first EOI+SOI marker pair.</summary>
    private static byte[] StripMarkerPair(byte[] data)
    {
        // Only the first FF D9 FF D8 is removed, which joins two concatenated JPEG segments into
        // one stream.
        for (int i = 0; i + 3 < data.Length; i++)
        {
            if (data[i] == 0xFF && data[i + 1] == 0xD9 && data[i + 2] == 0xFF && data[i + 3] == 0xD8)
            {
                var result = new byte[data.Length - 4];
                Buffer.BlockCopy(data, 0, result, 0, i);
                Buffer.BlockCopy(data, i + 4, result, i, data.Length - i - 4);
                return result;
            }
        }
        return data;
    }

    private static bool StartsWithSoi(byte[] data) =>
        data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8;

    private static bool ContainsHuffmanTables(byte[] data)
    {
        for (int i = 0; i + 1 < data.Length; i++)
        {
            if (data[i] == 0xFF && data[i + 1] == 0xC4)
                return true;
        }
        return false;
    }

    /// <summary>The alpha plane is a zlib stream.</summary>
    private static byte[]? Inflate(byte[] data)
    {
        try
        {
            // Any failure, including a truncated stream, yields null instead of an exception.
            using var input = new MemoryStream(data);
            using var stream = new ZLibStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            stream.CopyTo(output);
            return output.ToArray();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
