/*
 * Decodes texture data into block-compressed or RGBA surfaces that carry a mip chain. Three paths
 * are tried in order: a parsed header, then a bare chain of 48-byte big-endian mip records decoded
 * level by level and extended down to 1x1, then the first record of that chain that decodes on its
 * own. With a header, raw surfaces are untiled; otherwise the header's levels are decoded into a
 * buffer rented from ArrayPool. A surface with a non-negative PooledLength holds such a rental and
 * must go to Release exactly once. TryDecode does that copy and release for callers that want an
 * owned array.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Linq;

namespace Peldelix.Textures;

public static class Engine_TexData
{
    /// <summary>
    /// Each bare-chain record opens with six big-endian words: compression, a check word that must
    /// equal this size, payload length, then the alternate tier's compression, its offset from the
    /// record start and its length.
    /// </summary>
    private const int RecordSize = 48;
    /// <summary>
    /// Smallest payload a sized (non-7) record may declare; a shorter one ends the chain walk.
    /// </summary>
    private const int CompressedHeaderBytes = 444;
    /// <summary>
    /// Bytes per 4x4 block at the 8-byte stride; BC3 levels use twice this.
    /// </summary>
    private const int BlockBytes = 8;
    /// <summary>
    /// Ceiling of 1 GiB on the planned header chain; above it only the base level is decoded, into
    /// a plain array, and nothing is rented.
    /// </summary>
    private const long MaxPooledChainBytes = 1024L * 1024 * 1024;

    /// Walks a bare-chain container into its per-mip records without
    /// decoding a byte, so a caller can read the authored variant fields.
    public static bool TryParseChain(byte[] d, out System.Collections.Generic.List<TexMip> mips, out string error)
    {
        // The list is created before any check, so callers get a non-null list even when parsing
        // fails.
        mips = new System.Collections.Generic.List<TexMip>();
        error = string.Empty;
        if (d.Length < RecordSize)
        {
            error = "too small for a mip record";
            return false;
        }
        // Whole-file test: the first record's compression must be at most 24 and its check word
        // must be 48, or the data is not read as a bare chain.
        if (Be(d, 0) > 24 || Be(d, 4) != RecordSize)
        {
            error = "not a bare-chain .tex";
            return false;
        }
        int pos = 0;
        // The walk runs only while a whole record header fits; trailing bytes shorter than 48 are
        // ignored.
        while (pos + RecordSize <= d.Length)
        {
            uint comp = Be(d, pos), check = Be(d, pos + 4), payload = Be(d, pos + 8);
            uint altCompression = Be(d, pos + 12);
            uint altPayloadOffset = Be(d, pos + 16);
            uint altLength = Be(d, pos + 20);
            // A wrong check word or a compression above 24 ends the walk and keeps the earlier
            // records; a payload may overrun the data by up to 32 bytes, and its size is clamped
            // below.
            if (check != RecordSize || comp > 24 || pos + RecordSize + (long)payload > (long)d.Length + 32)
            {
                break;
            }
            int body = pos + RecordSize;
            // The alternate tier counts only if it starts right after the primary payload, at 48 +
            // payload, and ends no more than 32 bytes past the data; otherwise all three Alpha
            // fields stay zero.
            bool alternatePayloadIsValid = altCompression <= 24
                && altPayloadOffset == RecordSize + payload
                && altLength > 0
                && pos + (long)altPayloadOffset + altLength <= d.Length + 32;
            uint alternateCompression = alternatePayloadIsValid
                ? altCompression
                : 0;
            int alternateOffset = alternatePayloadIsValid
                ? pos + (int)altPayloadOffset
                : 0;
            // The alternate size is clamped to the bytes actually left, so a tier that overruns
            // the data is read only up to its end.
            int alternateSize = alternatePayloadIsValid
                ? (int)Math.Min(altLength, Math.Max(0, d.Length - (pos + (int)altPayloadOffset)))
                : 0;
            long recordSize;
            // Compression 7 records carry no width or height; TryDecodePyramid and TryDecodeSingle
            // infer their size from other records.
            if (comp == 7)
            {
                // Sizeless tail tier.
                int canSpan = Math.Max(0, d.Length - body);
                mips.Add(new TexMip
                {
                    CompFlag = comp,
                    BodyOffset = body,
                    BodySize = (int)Math.Min(payload, (uint)canSpan),
                    HasSize = false,
                    AlphaCompFlag = alternateCompression,
                    AlphaOffset = alternateOffset,
                    AlphaSize = alternateSize,
                });
            }
            else
            {
                // A sized record needs the 4 bytes of big-endian width and height at the start of
                // its body and a payload of at least 444 bytes; otherwise the walk stops.
                if (body + 4 > d.Length || payload < CompressedHeaderBytes)
                {
                    break;
                }
                mips.Add(new TexMip
                {
                    CompFlag = comp,
                    BodyOffset = body,
                    BodySize = (int)Math.Min(payload, (uint)(d.Length - body)),
                    HasSize = true,
                    Width = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(body)),
                    Height = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(body + 2)),
                    AlphaCompFlag = alternateCompression,
                    AlphaOffset = alternateOffset,
                    AlphaSize = alternateSize,
                });
            }

            // The next record begins after the primary payload, or after the alternate tier when
            // that tier passes the same test as above. Example: payload 500 with an alternate of
            // length 100 at offset 548 puts the next record 648 bytes on.
            recordSize = RecordSize + payload;
            if (altCompression <= 24
                && altPayloadOffset == RecordSize + payload
                && altLength > 0
                && pos + (long)altPayloadOffset + altLength <= d.Length + 32)
            {
                recordSize = (long)altPayloadOffset + altLength;
            }
            if (recordSize <= 0)
            {
                break;
            }
            pos += (int)recordSize;
        }
        // A walk that kept no record fails, so success always means at least one mip.
        if (mips.Count == 0)
        {
            error = "no mip records";
            return false;
        }
        return true;
    }

    /// Mip levels a full chain of this size has: halving from the base
    /// down to 1x1.
    private static int ExpectedLevelCount(int width, int height)
    {
        // Counts levels until both sides reach 1. Example: 256x64 gives 256x64, 128x32, 64x16,
        // 32x8, 16x4, 8x2, 4x1, 2x1, 1x1, which is 9.
        int count = 1, w = width, h = height;
        while (w > 1 || h > 1)
        {
            w = Math.Max(1, w / 2);
            h = Math.Max(1, h / 2);
            count++;
        }
        return count;
    }

    /// <summary>
    /// Partial blocks round up and a zero side still counts as one block; 10x6 is 3x2 blocks, so 48
    /// bytes.
    /// </summary>
    private static int LevelBytes(int width, int height) =>
        Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * BlockBytes;

    public static bool TryDecode(byte[] d, out TexSurface surface, out string error)
    {
        if (!TryDecodePooled(d, out surface, out error))
        {
            return false;
        }
        // A pooled surface is copied out through Bytes into a new array and its rental is
        // returned, so the surface handed back never refers to pool memory.
        if (surface.PooledLength >= 0)
        {
            TexSurface exposed = surface;
            surface = new TexSurface
            {
                Width = exposed.Width,
                Height = exposed.Height,
                Format = exposed.Format,
                Data = exposed.Bytes.ToArray(),
                MipLevels = exposed.MipLevels
            };
            Release(exposed);
        }
        return true;
    }

    /// <summary>
    /// The surface returned here may own a rented buffer; the caller must pass it to Release once
    /// done and must not touch Data after that.
    /// </summary>
    internal static bool TryDecodePooled(byte[] d, out TexSurface surface, out string error)
    {
        // ---- .tex with its header ----
        if (TexHeader.TryParse(d, out TexHeader header, out _))
        {
            // Once a header parses, this path decides the result; any bare-chain reading happens
            // inside TryDecodeWithHeader, starting at level 0.
            return TryDecodeWithHeader(d, header, out surface, out error);
        }
        // ---- bare chain of mip records ----
        if (TryDecodePyramid(d, out surface, out error))
        {
            return true;
        }
        // ---- otherwise the first record that decodes on its own ----
        return TryDecodeSingle(d, out surface, out error);
    }

    internal static void Release(TexSurface surface)
    {
        // Only a non-negative PooledLength marks a rental. Calling this twice for one surface
        // would return the same array twice.
        if (surface.PooledLength >= 0)
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(surface.Data);
        }
    }

    private static long HeaderLevelBytes(int width, int height, int stride)
    {
        // Returned as a long so the planning loop can total large chains without overflow; 256x256
        // at stride 16 is 64x64 blocks, so 65536 bytes.
        return (long)Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * stride;
    }

    private static bool TryDecodeMipChain(
        byte[] d, TexHeader header, int available, byte[] chain, ref int length, out int levels)
    {
        // Length and levels keep their base-only values unless every later level decodes; bytes
        // already written for earlier levels before a failure stay in the buffer but are not
        // counted.
        levels = 1;
        int total = length;
        int stride = header.BlockStride;
        int width = header.Width;
        int height = header.Height;
        // The caller caps available at LevelOffsets.Length, so indexing LevelOffsets cannot go out
        // of range.
        for (int level = 1; level < available; level++)
        {
            // The halving matches the planning loop in TryDecodeWithHeader, so each level is
            // written where tailBytes reserved room for it.
            width = Math.Max(1, width / 2);
            height = Math.Max(1, height / 2);
            int offset = header.LevelOffsets[level];
            if (offset <= 0 || offset >= d.Length)
            {
                return false;
            }
            if (!Engine_TexPlanes.TryDecodeLevelInto(
                    d, offset, header, width, height, chain, total, out _))
            {
                return false;
            }
            // The running total is both the write position of the next level and the final valid
            // length.
            total += (int)HeaderLevelBytes(width, height, stride);
        }
        length = total;
        levels = available;
        return true;
    }

    private static bool TryDecodeWithHeader(
        byte[] d, TexHeader header, out TexSurface surface, out string error)
    {
        surface = null!;
        error = string.Empty;
        // Cube maps are refused outright; the error names the decoder that handles them.
        if (header.IsCube)
        {
            error = "cube texture: decode it with Engine_TexCube.TryDecode";
            return false;
        }
        if (header.IsRaw)
        {
            // A swizzled retail surface: un-swizzle per the pixel format; no codec is involved.
            return TryDecodeRawSurface(d, header, out surface, out error);
        }
        // A level-0 offset of zero or less means the base level sits right after the header.
        int levelZero = header.LevelOffsets[0] > 0 ? header.LevelOffsets[0] : header.HeaderSize;
        if (levelZero < 0 || levelZero >= d.Length)
        {
            error = $"header points level 0 at {levelZero}, outside {d.Length} bytes";
            return false;
        }
        // A 16-byte stride means BC5 for codec 3 and BC3 for codecs 1 and 2; an 8-byte stride uses
        // the pixel format's mapping.
        var format = header.BlockStride == 16
            ? header.CodecId == 3 ? TexSurfaceFormat.Bc5 : TexSurfaceFormat.Bc3
            : header.SurfaceFormat;
        int stride = header.BlockStride;
        // Clamped to 1..12: a LevelCount of zero or less decodes one level, and more than 12 is
        // cut to the twelve stored offsets.
        int available = Math.Max(1, Math.Min(header.LevelCount, header.LevelOffsets.Length));
        long tailBytes = 0;
        string levelError;
        int plannedWidth = header.Width;
        int plannedHeight = header.Height;
        // Plans the rental size. Example: 256x256 at stride 8 with nine levels needs 32768 + 8192
        // + 2048 + 512 + 128 + 32 + 8 + 8 + 8 = 43704 bytes.
        for (int level = 0; level < available; level++)
        {
            tailBytes += HeaderLevelBytes(plannedWidth, plannedHeight, stride);
            plannedWidth = Math.Max(1, plannedWidth / 2);
            plannedHeight = Math.Max(1, plannedHeight / 2);
        }
        if (tailBytes > MaxPooledChainBytes)
        {
            // Too large to pool: decode the base level alone.
            if (Engine_TexPlanes.TryDecodeLevel(d, levelZero, header, out byte[] exact, out levelError))
            {
                surface = new TexSurface
                {
                    Width = header.Width,
                    Height = header.Height,
                    Format = format,
                    Data = exact
                };
                return true;
            }
        }
        else
        {
        // Decode the base and every level the header points at into one
        // pooled buffer, stopping at the first level that does not decode.
        byte[] pooledChain = ArrayPool<byte>.Shared.Rent(checked((int)tailBytes));
        if (Engine_TexPlanes.TryDecodeLevelInto(
                d, levelZero, header, header.Width, header.Height,
                pooledChain, 0, out levelError))
        {
            int chainLength = (int)HeaderLevelBytes(header.Width, header.Height, stride);
            // The result is ignored: if any later level fails, the surface still carries the base
            // level with MipLevels 1.
            TryDecodeMipChain(
                d, header, available, pooledChain, ref chainLength, out int levels);
            surface = new TexSurface
            {
                Width = header.Width,
                Height = header.Height,
                Format = format,
                Data = pooledChain,
                PooledLength = chainLength,
                MipLevels = levels
            };
            return true;
        }
        // The base failed, so the rental goes back before the bare-chain fallback, which never
        // uses it.
        ArrayPool<byte>.Shared.Return(pooledChain);
        }
        // The header level did not decode: read what follows it as a bare chain.
        var fallback = Slice(d, levelZero, d.Length - levelZero);
        if (!TryDecodePyramid(fallback, out surface, out error)
            && !TryDecodeSingle(fallback, out surface, out error))
        {
            // The header level's own error, when there is one, is preferred over the fallback's.
            error = levelError.Length > 0 ? levelError : error;
            return false;
        }
        // The header's format wins when the decoded data is large enough for it.
        var headerFormat = header.SurfaceFormat;
        // Only the format label changes; Fits checks that the data holds at least one base level
        // at the header's block size.
        if (headerFormat != TexSurfaceFormat.Unsupported
            && headerFormat != surface.Format
            && Fits(surface, headerFormat))
        {
            surface = new TexSurface { Width = surface.Width, Height = surface.Height, Format = headerFormat, Data = surface.Data, MipLevels = surface.MipLevels };
        }
        return true;
    }

    private static bool Fits(TexSurface surface, TexSurfaceFormat format)
    {
        // Example: 64x64 as BC3 is 16x16 blocks of 16 bytes, so Data needs at least 4096 bytes.
        int block = format is TexSurfaceFormat.Bc3 or TexSurfaceFormat.Bc5 ? 16 : 8;
        int blocks = Math.Max(1, (surface.Width + 3) / 4) * Math.Max(1, (surface.Height + 3) / 4);
        return surface.Data.Length >= blocks * block;
    }

    private static bool TryDecodeRawSurface(
        byte[] d, TexHeader header, out TexSurface surface, out string error)
    {
        surface = null!;
        error = string.Empty;
        int tileBytes = header.TilingBlockBytes;
        TexSurfaceFormat format = header.SurfaceFormat;
        // A raw surface needs both a tiling unit and a decoded format for its pixel format, or it
        // is refused.
        if (tileBytes == 0 || format == TexSurfaceFormat.Unsupported)
        {
            error = $"raw surface: unsupported pixel format {header.PixelFormat}";
            return false;
        }
        int at = header.HeaderSize;
        if (at + 4 > d.Length)
        {
            error = "raw surface: truncated before its byte count";
            return false;
        }
        // The count is read as a uint and cast to int, so values above int.MaxValue turn negative
        // and fall under the run-to-end rule below.
        int byteCount = (int)Be(d, at);
        at += 4;
        // A missing or overlong count means the surface runs to the end.
        if (byteCount <= 0 || byteCount > d.Length - at)
        {
            byteCount = d.Length - at;
        }
        byte[] tiled = Slice(d, at, byteCount);
        // Block formats tile in whole blocks, the 32-bit formats in pixels.
        bool blocks = tileBytes >= 8;
        int unitsWide = blocks ? header.BlocksWide : header.Width;
        int unitsHigh = blocks ? header.BlocksHigh : header.Height;
        if (blocks)
        {
            // Block data has its 16-bit words swapped before untiling, so Untile sees bytes in
            // little-endian block order.
            Engine_Xbox360Tiling.SwapWords16(tiled);
        }
        else if (format != TexSurfaceFormat.Rgba8)
        {
            Engine_Xbox360Tiling.SwapWords32(tiled);
        }
        byte[] data = Engine_Xbox360Tiling.Untile(tiled, unitsWide, unitsHigh, tileBytes);
        if (format == TexSurfaceFormat.Rgba8)
        {
            // Pixel format 4 is written as opaque: every alpha byte becomes 255.
            SwizzleArgbToRgba(data, header.PixelFormat == 4);
        }
        surface = new TexSurface { Width = header.Width, Height = header.Height, Format = format, Data = data };
        return true;
    }

    /// ARGB pixels to RGBA in place; an opaque format gets full alpha.
    private static void SwizzleArgbToRgba(byte[] data, bool opaque)
    {
        // Rotates each pixel left by one byte; a trailing partial pixel is left alone. Example: 80
        // 10 20 30 becomes 10 20 30 80, or 10 20 30 FF when opaque.
        for (int p = 0; p + 3 < data.Length; p += 4)
        {
            byte alpha = data[p];
            data[p] = data[p + 1];
            data[p + 1] = data[p + 2];
            data[p + 2] = data[p + 3];
            data[p + 3] = opaque ? (byte)255 : alpha;
        }
    }

    /// Decodes a compressed colour record to BC1, or to BC3 when it carries
    /// an alpha tier.
    private static bool TryDecodeColourRecord(
        byte[] d,
        TexMip mip,
        out int width,
        out int height,
        out byte[] data,
        out TexSurfaceFormat format,
        out string error)
    {
        data = Array.Empty<byte>();
        format = TexSurfaceFormat.Unsupported;
        // The codec reports the record's width, height and the scheme it detected; that scheme is
        // reused for the alpha tier so both halves decode the same way.
        if (!Engine_LhTexCodec.TryDecodeCompressedMip(
                d, mip.BodyOffset, mip.BodySize, mip.CompFlag == 0xB,
                Engine_LhTexCodec.TexScheme.Auto,
                out width, out height, out byte[] bc1, out _, out _, out Engine_LhTexCodec.TexScheme scheme, out error))
        {
            return false;
        }
        format = TexSurfaceFormat.Bc1;
        data = bc1;
        // Alpha compression 3 carries an alpha tier that merges with the
        // colour into BC3.
        if (mip.AlphaCompFlag != 3 || mip.AlphaSize <= 0)
        {
            return true;
        }
        if (!Engine_LhTexCodec.TryDecodeVariant(
                d, mip.AlphaOffset, mip.AlphaSize, 2,
                width, height, scheme, out byte[] alphaDecoded, out string alphaError))
        {
            // An undecodable alpha tier degrades to opaque BC1; its error
            // is still reported.
            error = alphaError;
            return true;
        }
        // Each 16-byte BC3 block is the 8-byte alpha block followed by the 8-byte BC1 colour
        // block. Example: 64x64 gives 256 blocks, 2048 bytes of BC1 and 4096 of BC3.
        int alphaBlocks = bc1.Length / 8;
        var bc3 = new byte[alphaBlocks * 16];
        for (int block = 0; block < alphaBlocks; block++)
        {
            Buffer.BlockCopy(alphaDecoded, block * 8, bc3, block * 16, 8);
            Buffer.BlockCopy(bc1, block * 8, bc3, block * 16 + 8, 8);
        }
        data = bc3;
        format = TexSurfaceFormat.Bc3;
        return true;
    }

    /// Decodes a bare chain level by level, base first, and generates any
    /// mips the chain does not carry.
    private static bool TryDecodePyramid(
        byte[] d, out TexSurface surface, out string error)
    {
        surface = null!;
        error = string.Empty;
        if (!TryParseChain(d, out var mips, out error) || mips.Count == 0)
        {
            return false;
        }

        var decoded = new System.Collections.Generic.List<byte[]>();
        TexSurfaceFormat format = default;
        int baseWidth = 0, baseHeight = 0, expectWidth = 0, expectHeight = 0;
        // The first level fixes the format and every later one must match it; any mismatch, failed
        // decode or unknown record type ends the loop and keeps the levels already decoded.
        foreach (TexMip mip in mips)
        {
            byte[]? bytes = null;
            int w, h;
            if (mip.CompFlag == 1 || mip.CompFlag == 0xB)
            {
                // Compressed colour, BC1 or BC3.
                if (!TryDecodeColourRecord(d, mip, out w, out h, out var colour, out var colourFormat, out _))
                {
                    break;
                }
                bytes = colour;
                if (format == default)
                {
                    format = colourFormat;
                }
                else if (format != colourFormat)
                {
                    break;
                }
            }
            else if ((mip.CompFlag == 2 || mip.CompFlag == 3 || mip.CompFlag == 4) && mip.HasSize)
            {
                // A sized single-channel record, decoded as BC4.
                w = mip.Width;
                h = mip.Height;
                if (!Engine_LhTexCodec.TryDecodeVariant(
                        d, mip.BodyOffset, mip.BodySize, 2, w, h, out byte[] alpha, out _))
                {
                    break;
                }
                bytes = alpha;
                if (format == default)
                {
                    format = TexSurfaceFormat.Bc4;
                }
                else if (format != TexSurfaceFormat.Bc4)
                {
                    break;
                }
            }
            else if (mip.CompFlag == 7 && expectWidth > 0)
            {
                // A raw tail level at the size the chain expects next.
                w = expectWidth;
                h = expectHeight;
                // Tail size uses the same block rule as every other level: 8 bytes per block,
                // doubled for BC3.
                int levelBytes = LevelBytes(w, h) * (format == TexSurfaceFormat.Bc3 ? 2 : 1);
                // BC4 stored at 16 bytes per block keeps the first 8 of each and swaps 16-bit
                // words, with no untiling. Example: 8x8 is 4 blocks, so 32 bytes are needed from a
                // body of at least 64.
                if (format == TexSurfaceFormat.Bc4 && mip.BodySize >= levelBytes * 2)
                {
                    // Stored sixteen bytes a block: keep the first eight of each.
                    int blockCount = levelBytes / BlockBytes;
                    var packed = new byte[levelBytes];
                    for (int block = 0; block < blockCount; block++)
                    {
                        Buffer.BlockCopy(d, mip.BodyOffset + block * 16, packed, block * BlockBytes, BlockBytes);
                    }
                    Engine_Xbox360Tiling.SwapWords16(packed);
                    bytes = packed;
                }
                else
                {
                    if (mip.BodySize < levelBytes)
                    {
                        break;
                    }
                    bytes = DecodeRawMip(d, mip.BodyOffset, levelBytes, w, h, format);
                }
            }
            else
            {
                break;
            }
            // The first decoded level sets the base size; each later level must be exactly half of
            // the one before, with each side clamped at 1.
            if (decoded.Count == 0)
            {
                baseWidth = w;
                baseHeight = h;
            }
            else if (w != expectWidth || h != expectHeight)
            {
                break;
            }
            int expectedBytes = LevelBytes(w, h) * (format == TexSurfaceFormat.Bc3 ? 2 : 1);
            // A short level ends the chain; a long one is trimmed to its expected size, so the
            // levels pack back to back.
            if (bytes.Length != expectedBytes)
            {
                if (bytes.Length < expectedBytes)
                {
                    break;
                }
                Array.Resize(ref bytes, expectedBytes);
            }
            decoded.Add(bytes);
            expectWidth = Math.Max(1, w / 2);
            expectHeight = Math.Max(1, h / 2);
            // Decoding stops at 1x1 even when more records follow.
            if (w == 1 && h == 1)
            {
                break;
            }
        }
        // An unset format means no level decoded, so the caller falls back to TryDecodeSingle.
        if (decoded.Count < 1 || format == default)
        {
            return false;
        }

        // A chain that ends early is continued from its last decoded level
        // down to 1x1.
        int width = baseWidth, height = baseHeight;
        for (int level = 1; level < decoded.Count; level++)
        {
            width = Math.Max(1, width / 2);
            height = Math.Max(1, height / 2);
        }
        int wantLevels = ExpectedLevelCount(baseWidth, baseHeight);
        // Missing levels are generated by decoding the last level, downscaling and re-encoding;
        // BC3 chains are not extended. Example: 64x64 with 64, 32 and 16 decoded wants 7 levels,
        // so 8, 4, 2 and 1 are generated.
        if (decoded.Count < wantLevels && format != TexSurfaceFormat.Bc3)
        {
            // The unit passed to Downscale is 1 for BC4 and 4 for BC1.
            int block = format == TexSurfaceFormat.Bc4 ? 1 : 4;
            byte[] rgba = format == TexSurfaceFormat.Bc4
                ? Engine_TexMipGen.DecodeBc4(decoded[decoded.Count - 1], width, height)
                : Engine_TexMipGen.DecodeBc1(decoded[decoded.Count - 1], width, height);
            while (decoded.Count < wantLevels)
            {
                rgba = Engine_TexMipGen.Downscale(rgba, width, height, block);
                width = Math.Max(1, width / 2);
                height = Math.Max(1, height / 2);
                decoded.Add(format == TexSurfaceFormat.Bc4
                    ? Engine_TexMipGen.EncodeBc4(rgba, width, height)
                    : Engine_TexMipGen.EncodeBc1(rgba, width, height));
            }
        }

        // The levels are packed base first into one new array; PooledLength is not set here.
        var chain = new byte[decoded.Sum(level => level.Length)];
        int at = 0;
        foreach (byte[] level in decoded)
        {
            Buffer.BlockCopy(level, 0, chain, at, level.Length);
            at += level.Length;
        }
        surface = new TexSurface
        {
            Width = baseWidth,
            Height = baseHeight,
            Format = format,
            Data = chain,
            MipLevels = decoded.Count
        };
        return true;
    }

    /// The first record of a bare chain that decodes on its own, as a
    /// single-level surface.
    private static bool TryDecodeSingle(
        byte[] d, out TexSurface surface, out string error)
    {
        surface = null!;
        if (!TryParseChain(d, out var mips, out error))
        {
            return false;
        }
        // The first sized record gives the base size.
        int baseWidth = 0, baseHeight = 0;
        // The first sized record gives the base size, which only type-7 records use.
        foreach (TexMip mip in mips)
        {
            if (mip.HasSize) { baseWidth = mip.Width; baseHeight = mip.Height; break; }
        }
        // Records are tried in file order and the first success wins; each failure stores its
        // message in error, so the last failure is what gets reported.
        foreach (TexMip compressed in mips)
        {
            switch (compressed.CompFlag)
            {
                case 1: // compressed colour, BC1 or BC3
                case 0xB:
                    if (TryDecodeColourRecord(d, compressed, out int width, out int height,
                            out byte[] data, out TexSurfaceFormat format, out string colourError))
                    {
                        surface = new TexSurface { Width = width, Height = height, Format = format, Data = data };
                        return true;
                    }
                    error = colourError;
                    continue;
                // A sized single-channel record, decoded as BC4.
                case 2:
                case 3:
                case 4:
                    if (compressed.HasSize)
                    {
                        if (Engine_LhTexCodec.TryDecodeVariant(d,
                                compressed.BodyOffset, compressed.BodySize, 2,
                                compressed.Width, compressed.Height, out byte[] dxn, out string variantError))
                        {
                            surface = new TexSurface { Width = compressed.Width, Height = compressed.Height, Format = TexSurfaceFormat.Bc4, Data = dxn };
                            return true;
                        }
                        error = variantError;
                    }
                    continue;
                // A raw surface at the base size: its length tells BC1 from BC3.
                case 7:
                    if (baseWidth <= 0 || baseHeight <= 0)
                    {
                        continue;
                    }
                    // Example: a 64x64 base is 256 blocks, so a body of 2048 to 4095 bytes decodes
                    // 2048 bytes as BC1, 4096 or more decodes 4096 as BC3, and anything shorter is
                    // skipped.
                    int blocks = Math.Max(1, (baseWidth + 3) / 4) * Math.Max(1, (baseHeight + 3) / 4);
                    long eightByte = (long)blocks * BlockBytes;
                    long sixteenByte = (long)blocks * 16;
                    if (compressed.BodySize >= eightByte && compressed.BodySize < sixteenByte)
                    {
                        surface = new TexSurface
                        {
                            Width = baseWidth,
                            Height = baseHeight,
                            Format = TexSurfaceFormat.Bc1,
                            Data = DecodeRawMip(d, compressed.BodyOffset, (int)eightByte, baseWidth, baseHeight, TexSurfaceFormat.Bc1)
                        };
                        return true;
                    }
                    if (compressed.BodySize >= sixteenByte)
                    {
                        surface = new TexSurface
                        {
                            Width = baseWidth,
                            Height = baseHeight,
                            Format = TexSurfaceFormat.Bc3,
                            Data = DecodeRawMip(d, compressed.BodyOffset, (int)sixteenByte, baseWidth, baseHeight, TexSurfaceFormat.Bc3)
                        };
                        return true;
                    }
                    continue;
                default:
                    continue;
            }
        }
        // When every record was skipped without an error of its own, a general message is given.
        if (error.Length == 0)
        {
            error = "no decodable mip (all records use an unported variant)";
        }
        return false;
    }

    /// A raw mip: byte-swapped in 16-bit words, and untiled once it is at
    /// least 32 blocks wide.
    private static byte[] DecodeRawMip(
        byte[] source, int offset, int length, int width, int height, TexSurfaceFormat format)
    {
        byte[] swizzled = Slice(source, offset, length);
        Engine_Xbox360Tiling.SwapWords16(swizzled);
        int blocksWide = Math.Max(1, (width + 3) / 4);
        // Untiling starts at 32 blocks wide, which means a width of 125 or more: 128 wide is
        // untiled, while 64 wide stays linear after the word swap.
        if (blocksWide >= 32)
        {
            int blocksHigh = Math.Max(1, (height + 3) / 4);
            int blockBytes = format == TexSurfaceFormat.Bc3 ? 16 : 8;
            swizzled = Engine_Xbox360Tiling.Untile(swizzled, blocksWide, blocksHigh, blockBytes);
        }
        return swizzled;
    }

    private static byte[] Slice(byte[] source, int offset, int length)
    {
        // Buffer.BlockCopy throws when the range runs past the source, so callers check offsets
        // and lengths first.
        var output = new byte[length];
        Buffer.BlockCopy(source, offset, output, 0, length);
        return output;
    }

    /// <summary>
    /// Big-endian uint at offset o; it throws when fewer than 4 bytes remain, which is why
    /// TryParseChain reads only inside a whole record header.
    /// </summary>
    private static uint Be(byte[] b, int o) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o));
}
