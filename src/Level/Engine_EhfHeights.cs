using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Peldelix.Core;
using Peldelix.Textures;

namespace Peldelix.Level
{
    /// <summary>
    /// Decodes a .ehf/.ghf's HEIGHT FIELD - the body's leading .tex, inflated and
    /// untiled from its Xbox-360 tile layout into big-endian u16 samples, scaled by
    /// the float that follows the two leading textures.
    /// </summary>
    public static class Engine_EhfHeights
    {
        /// <summary>
        /// The same magic, header length and .tex lead word that Engine_EhfBody checks.
        /// </summary>
        const string Magic = "HeightFieldGraphicsFile";
        const int HeaderLength = 63;
        const uint TexMagic = 0xFFFFFFFE;

        /// <summary>Decode on the active title.</summary>
        public static bool TryDecode(byte[] ehf, out GhfHeights heights, out string error)
            => TryDecode(ehf, Engine_Title.Active, out heights, out error);

        /// <summary>Walk to the height texture on the title's own layout: the first of the
        /// two leading .tex blobs holds the heights, the float after the second their scale.
        /// Fable 3 wraps each blob in its own header form.</summary>
        public static bool TryDecode(byte[] ehf, Engine_Title title, out GhfHeights heights, out string error)
        {
            heights = new GhfHeights();
            error = string.Empty;
            // The magic is compared as one ASCII string over the first 23 bytes.
            if (ehf.Length < HeaderLength || Encoding.ASCII.GetString(ehf, 0, Magic.Length) != Magic)
            {
                error = "not a HeightFieldGraphicsFile";
                return false;
            }

            // Big-endian header fields at fixed offsets: origin X at 27, Z at 31, width at 35,
            // height at 39, spacing at 43.
            float originX = ReadF32(ehf, 27), originZ = ReadF32(ehf, 31);
            uint width = ReadU32(ehf, 35), height = ReadU32(ehf, 39);
            float spacing = ReadF32(ehf, 43);
            long bodyOffset = ReadU32(ehf, 55);
            long bodyEnd = bodyOffset + ReadU32(ehf, 59);
            // Each side must be 2..4097 samples. !(spacing > 0f) also rejects NaN.
            if (width < 2 || height < 2 || width > 4097 || height > 4097
                || !(spacing > 0f) || !float.IsFinite(spacing)
                || !float.IsFinite(originX) || !float.IsFinite(originZ)
                || bodyEnd > ehf.Length)
            {
                error = $"implausible header ({width}x{height} at {spacing})";
                return false;
            }

            // Walk the body past its two leading textures: the heights are the first
            // one, and the float right after the second is their scale.
            int position = (int)bodyOffset;
            long heightAt;
            uint heightWidth, heightHeight, heightFormat;
            long pixelsAt;
            if (ReferenceEquals(title, Engine_Title.Fable3))
            {
                // On Fable 3 the dims, format and pixels are taken from the first blob, and the
                // scale from the word right after the second.
                if (!Engine_EhfBody.TryReadFable3Blob(ehf, position, bodyEnd, out EhfTexBlob distance, out string blobError)
                    || !Engine_EhfBody.TryReadFable3Blob(ehf, distance.End, bodyEnd, out EhfTexBlob heightTex, out blobError)
                    || heightTex.End + 4 > bodyEnd)
                {
                    error = "could not walk the leading textures";
                    return false;
                }
                heightAt = heightTex.End;
                heightWidth = (uint)distance.Width;
                heightHeight = (uint)distance.Height;
                heightFormat = (uint)distance.PixelFormat;
                pixelsAt = distance.Data;
            }
            else
            {
                long first, fieldAt;
                if (!TryBlobEnd(ehf, position, bodyEnd, out first)
                    || !TryBlobEnd(ehf, (int)first, bodyEnd, out fieldAt)
                    || fieldAt + 4 > bodyEnd)
                {
                    error = "could not walk the leading textures";
                    return false;
                }
                heightAt = fieldAt;
                heightWidth = ReadU32(ehf, position + 16);
                heightHeight = ReadU32(ehf, position + 20);
                heightFormat = ReadU32(ehf, position + 24);
                // The pixels start mt bytes into the first blob.
                uint mt = ReadU32(ehf, position + 32);
                pixelsAt = position + mt;
            }
            float scale = ReadF32(ehf, (int)heightAt);
            if (heightWidth != width || heightHeight != height)
            {
                error = $"height texture {heightWidth}x{heightHeight} is not the header's {width}x{height}";
                return false;
            }
            // The PF 98 stub form has no two-word payload header, so it is refused.
            if (heightFormat == 98 || !float.IsFinite(scale))
            {
                error = $"height texture format {heightFormat} / scale {scale} not decoded";
                return false;
            }

            // Two big-endian words lead the payload. compressedSize sizes the output buffer, and
            // uncompressedSize is the input length read from dataAt.
            uint compressedSize = ReadU32(ehf, (int)pixelsAt);
            uint uncompressedSize = ReadU32(ehf, (int)pixelsAt + 4);
            long dataAt = pixelsAt + 8;
            // The 64 MiB cap bounds the buffer allocated below.
            if (dataAt + uncompressedSize > bodyEnd || compressedSize == 0 || compressedSize > 64 * 1024 * 1024)
            {
                error = "height texture payload out of range";
                return false;
            }

            var compressed = new byte[(int)compressedSize];
            int inflated = 0;
            try
            {
                using var source = new MemoryStream(ehf, (int)dataAt, (int)uncompressedSize);
                using var inflater = new ZLibStream(source, CompressionMode.Decompress);
                // Read can return fewer bytes than asked, so it loops until the buffer is full or
                // the stream ends.
                while (inflated < compressed.Length)
                {
                    int n = inflater.Read(compressed, inflated, compressed.Length - inflated);
                    if (n <= 0) break;
                    inflated += n;
                }
            }
            // A payload may end without a terminating block - the header's exact
            // length is its own terminator, the inflater reports the truncation the
            // moment it is reached.
            catch (InvalidDataException) when (inflated == compressed.Length)
            {
            }
            catch (Exception ex)
            {
                error = "height texture inflate failed: " + ex.Message;
                return false;
            }

            // Two bytes per sample.
            byte[] pixels = Engine_Xbox360Tiling.Untile(compressed, (int)width, (int)height, 2);
            // Computed as long, because 4097 * 4097 * 2 exceeds the int range only barely but the
            // multiply is still done wide.
            if (pixels.Length < width * height * 2L)
            {
                error = "height texture untile came up short";
                return false;
            }

            // Big-endian u16 samples, scaled by scale / 65535 on either title.
            var samples = new float[width * height];
            float minHeight = float.PositiveInfinity, maxHeight = float.NegativeInfinity;
            // For example, with scale 512, sample 0xFFFF gives 512 and 0x8000 gives about
            // 256.0039.
            float factor = scale / 65535.0f;
            for (long i = 0; i < samples.Length; i++)
            {
                // High byte first.
                float h = ((pixels[i * 2] << 8) | pixels[i * 2 + 1]) * factor;
                samples[i] = h;
                minHeight = Math.Min(minHeight, h);
                maxHeight = Math.Max(maxHeight, h);
            }

            heights = new GhfHeights
            {
                Width = (int)width,
                Height = (int)height,
                Values = samples,
                MinHeight = minHeight,
                MaxHeight = maxHeight,
                OriginX = originX,
                OriginZ = originZ,
                Spacing = spacing,
            };
            return true;
        }

        /// <summary>A .ehf/.ghf's height-grid SIZE ONLY, for a bare progress bar.</summary>
        public static bool TryReadSize(byte[] ehf, out int samplesX, out int samplesY)
        {
            samplesX = 0;
            samplesY = 0;
            if (ehf.Length < HeaderLength || Encoding.ASCII.GetString(ehf, 0, Magic.Length) != Magic)
            {
                return false;
            }
            uint width = ReadU32(ehf, 35), height = ReadU32(ehf, 39);
            if (width < 2 || height < 2 || width > 4097 || height > 4097)
            {
                return false;
            }
            samplesX = (int)width;
            samplesY = (int)height;
            return true;
        }

        // The end of a .tex blob: PF 98 stub form = mt + w*h*2, otherwise
        // mt + 8 + the length word at mt + 4.
        static bool TryBlobEnd(byte[] data, int start, long limit, out long next)
        {
            next = 0;
            if (start + 96 > limit || ReadU32(data, start) != TexMagic)
            {
                return false;
            }
            uint fourCc = ReadU32(data, start + 24);
            uint mt = ReadU32(data, start + 32);
            if (mt > 512 || start + mt + 8 > limit)
            {
                return false;
            }
            next = fourCc == 98
                ? start + mt + (long)ReadU32(data, start + 16) * ReadU32(data, start + 20) * 2
                : start + mt + 8 + ReadU32(data, (int)(start + mt + 4));
            // next > start rejects an end that would leave the walk standing in place.
            return next <= limit && next > start;
        }

        static uint ReadU32(byte[] data, int at) =>
            (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]);

        static float ReadF32(byte[] data, int at) => BitConverter.Int32BitsToSingle((int)ReadU32(data, at));
    }
}
