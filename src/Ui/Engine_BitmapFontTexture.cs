using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Peldelix.Core;
using Godot;
using Peldelix.Textures;

namespace Peldelix.Ui
{
    // Builds textures from a bitmap font's block-compressed atlas: the coverage in alpha, optionally a
    // distance field in the green channel, cached on disk by atlas digest.
    public static class Engine_BitmapFontTexture
    {
        /// <summary>
        /// Part of every cache key and cached file name, so raising it leaves older fields on disk
        /// unused and rebuilds them.
        /// </summary>
        private const int DistanceFieldVersion = 1;

        // Built atlases keyed by font digest and supersample factor; the value is its byte count.
        private static readonly object CacheLock = new object();
        /// <summary>
        /// Entries are only added or replaced; a texture freed elsewhere stays in the map until its
        /// key is built again.
        /// </summary>
        private static readonly Dictionary<string, (ImageTexture Texture, long Bytes)> CachedAtlases = new Dictionary<string, (ImageTexture, long)>(StringComparer.Ordinal);

        public static int CachedFontCount
        {
            get { lock (CacheLock) return CachedAtlases.Count; }
        }

        public static long CachedFontBytes
        {
            // Sums the image data sizes recorded at upload, mip levels included.
            get { lock (CacheLock) { var total = 0L; foreach (var cached in CachedAtlases.Values) total += cached.Bytes; return total; } }
        }

        public static byte[] DecodeAtlasBlocks(Engine_BitmapFont font)
        {
            // The atlas blocks are stored byte-swapped and tiled.
            var blocks = font.AtlasBlocks.ToArray();
            Engine_Xbox360Tiling.SwapWords16(blocks);

            // The atlas is stored in 4x4 blocks of 8 bytes each, rounded up: a 250 by 130 atlas is
            // 63 by 33 blocks.
            var blockWidth = (font.AtlasWidth + 3) / 4;
            var blockHeight = (font.AtlasHeight + 3) / 4;
            return Engine_Xbox360Tiling.Untile(blocks, blockWidth, blockHeight, 8);
        }

        public static ImageTexture CreateAtlasTexture(Engine_BitmapFont font)
        {
            var image = Image.CreateFromData(font.AtlasWidth, font.AtlasHeight, false, Image.Format.RgtcR, DecodeAtlasBlocks(font));
            // An empty image means the block data did not fit the format, and no texture is made.
            return image.IsEmpty() ? null : Engine_TextureUpload.CreateTexture(image, false);
        }

        // The meta key holding how many atlas texels make up one text pixel.
        public static StringName SupersampleMeta => _supersampleMeta ??= "supersample";
        private static StringName _supersampleMeta;

        // How many atlas texels make up one text pixel for 'atlas'; '1' when not marked.
        public static float SupersampleOf(Texture2D atlas) =>
            atlas != null && atlas.HasMeta(SupersampleMeta) ? atlas.GetMeta(SupersampleMeta).AsSingle() : 1f;

        // The meta key marking an atlas that carries a distance field.
        public static StringName HasDistanceFieldMeta => _hasDistanceFieldMeta ??= "has_distance_field";
        private static StringName _hasDistanceFieldMeta;

        public static bool HasDistanceField(Texture2D atlas) =>
            atlas != null && atlas.HasMeta(HasDistanceFieldMeta) && atlas.GetMeta(HasDistanceFieldMeta).AsBool();

        // The atlas decompressed, supersampled where it fits and given a distance field.
        public static ImageTexture CreateAtlasTextureDecompressed(Engine_BitmapFont font) =>
            CreateAtlasTexture(font, CreateAtlasImage(font, out var factor), factor);

        // Decodes, decompresses and expands the atlas to 'R8G8B8A8' with white colour and the coverage in
        // alpha, resampled by 'factor', with the distance field packed in and marked on the image.
        public static Image CreateAtlasImage(Engine_BitmapFont font, out int factor)
        {
            var width = font.AtlasWidth;
            var height = font.AtlasHeight;

            // Supersample twice only while the result stays within 2048 pixels.
            factor = Mathf.Max(width, height) * 2 <= 2048 ? 2 : 1;

            using var source = Image.CreateFromData(width, height, false, Image.Format.RgtcR, DecodeAtlasBlocks(font));
            source.Decompress();

            // Every later index assumes one coverage byte per texel, so any other decompressed
            // format is reduced to R8.
            if (source.GetFormat() != Image.Format.R8) source.Convert(Image.Format.R8);
            var coverage = source.GetData();

            // White glyphs with the coverage in alpha.
            var count = width * height;
            var pixels = new byte[count * 4];
            for (var i = 0; i < count; i++)
            {
                var target = i * 4;
                pixels[target] = pixels[target + 1] = pixels[target + 2] = 0xFF;
                pixels[target + 3] = coverage[i];
            }

            var mask = Image.CreateFromData(width, height, false, Image.Format.Rgba8, pixels);
            // Resized before the field is computed, so the field has the supersampled resolution.
            // Mips come after packing so every level carries it.
            if (factor > 1) mask.Resize(width * factor, height * factor, Image.Interpolation.Cubic);

            // On success 'mask' is disposed and replaced; on failure it stays as it was.
            var hasField = PackDistanceFieldChannel(font, ref mask, factor);

            mask.GenerateMipmaps();
            // The mark is set even when false, so 'CreateAtlasTexture' will not try to pack a
            // field again.
            mask.SetMeta(HasDistanceFieldMeta, hasField);
            return mask;
        }

        // Wraps a prepared atlas image in a cached 'ImageTexture'. An image not yet marked for a distance
        // field gets one packed into a copy with a rebuilt mip chain.
        public static ImageTexture CreateAtlasTexture(Engine_BitmapFont font, Image mask, int factor)
        {
            if (mask.IsEmpty()) return null;

            // The key depends only on the atlas bytes and the factor, so the first image cached
            // for a font and factor is returned for any later image.
            var signature = FontDigestKey(font, factor);

            // A cached texture may have been freed already, so it is checked for validity.
            lock (CacheLock)
                if (CachedAtlases.TryGetValue(signature, out var cached) && GodotObject.IsInstanceValid(cached.Texture))
                    return cached.Texture;

            var hasField = mask.HasMeta(HasDistanceFieldMeta) && mask.GetMeta(HasDistanceFieldMeta).AsBool();
            var source = mask;
            Image field = null;

            // Only an unmarked image is packed; one marked false is uploaded without a field.
            if (!mask.HasMeta(HasDistanceFieldMeta))
            {
                field = (Image)mask.Duplicate();
                // Packing rebuilds the image without mips from all of its data, so the copy must
                // hold the base level alone.
                if (field.HasMipmaps()) field.ClearMipmaps();

                hasField = PackDistanceFieldChannel(font, ref field, factor);
                field.GenerateMipmaps();
                source = field;
            }

            var texture = Engine_TextureUpload.CreateTexture(source, false);
            // Read before the copy is disposed, since 'source' may be that copy.
            var dataSize = source.GetDataSize();
            // The caller's image is never disposed here; only the temporary copy is.
            field?.Dispose();

            texture.SetMeta(SupersampleMeta, factor);
            if (hasField) texture.SetMeta(HasDistanceFieldMeta, true);

            lock (CacheLock)
                CachedAtlases[signature] = (texture, dataSize);

            return texture;
        }

        public static Texture2D DistanceFieldOf(Texture2D atlas) =>
            HasDistanceField(atlas) ? atlas : null;

        // Packs a distance field computed from the alpha coverage into the green channel, reading it from
        // the on-disk cache when present and writing it there otherwise. 'mask' is replaced by the result.
        private static bool PackDistanceFieldChannel(Engine_BitmapFont font, ref Image mask, int factor)
        {
            var width = mask.GetWidth();
            var height = mask.GetHeight();
            if (mask.GetFormat() != Image.Format.Rgba8) mask.Convert(Image.Format.Rgba8);

            var path = DistanceFieldCachePath(font, factor);

            byte[] field = null;
            try
            {
                if (File.Exists(path))
                {
                    using var image = Image.LoadFromFile(path);
                    // A cached field of another size is ignored, then rebuilt and overwritten.
                    if (image.GetWidth() == width && image.GetHeight() == height)
                    {
                        // L8 and R8 both hold one byte per pixel, matching the length check below.
                        if (image.GetFormat() != Image.Format.L8 && image.GetFormat() != Image.Format.R8) image.Convert(Image.Format.R8);
                        field = image.GetData();
                    }
                }
            }
            catch
            {
                // An unreadable entry is rebuilt and overwritten below.
                field = null;
            }

            var pixels = mask.GetData();
            var count = width * height;
            // Too little data leaves 'mask' untouched and reports no field.
            if (pixels.Length < count * 4) return false;

            if (field == null || field.Length != count)
            {
                var coverage = new float[count];
                for (var i = 0; i < count; i++)
                    coverage[i] = pixels[i * 4 + 3] / 255f;

                field = Engine_SdfField.FromCoverage(coverage, width, height, 2f * factor, factor);

                try
                {
                    using var image = Image.CreateFromData(width, height, false, Image.Format.L8, field);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // A failed write only warns; the field just computed is still packed.
                    image.SavePng(path);
                }
                catch (Exception error)
                {
                    GD.PushWarning($"[ui-font] distance field not cached at {path}: {error.Message}");
                }
            }
            // Red and blue go to 255 and alpha keeps the coverage, so the colour is no longer
            // white; 'PlainAtlasOf' restores it.
            for (var i = 0; i < count; i++)
            {
                var target = i * 4;
                pixels[target] = 255;
                pixels[target + 1] = field[i];
                pixels[target + 2] = 255;
            }
            var result = Image.CreateFromData(width, height, false, Image.Format.Rgba8, pixels);
            mask.Dispose();
            mask = result;
            return true;
        }

        private static string FontDigestKey(Engine_BitmapFont font, int factor)
        {
            // Only the first 8 digest bytes are used, giving keys like 'sdf-v1-' plus 16 hex
            // digits plus '-x2'.
            var signature = Convert.ToHexString(Engine_Hash.Sha1(font.AtlasBlocks.Span), 0, 8).ToLowerInvariant();
            return $"sdf-v{DistanceFieldVersion}-{signature}-x{factor}";
        }

        private static string DistanceFieldCachePath(Engine_BitmapFont font, int factor) =>
            Path.Combine(Engine_Title.Active.CacheDirectory, "fonts", FontDigestKey(font, factor) + ".png");

        // A glyph's pixel rectangle within its atlas.
        public static Rect2 GetGlyphRect(Engine_BitmapFont font, in BitmapGlyph glyph)
        {
            // Normalized UVs span the whole atlas: U0 0.25 on a 512 wide atlas starts at x 128.
            // Texel UVs scale by the size minus one, so U0 1.0 there gives x 511.
            if (!font.TexelUvs) return new Rect2(
                glyph.U0 * font.AtlasWidth, glyph.V0 * font.AtlasHeight,
                (float)(glyph.U1 - glyph.U0) * font.AtlasWidth, (float)(glyph.V1 - glyph.V0) * font.AtlasHeight);

            // Texel UVs address the last texel inclusively; the box is the draw width by one line.
            return new Rect2(
                Mathf.Round(glyph.U0 * (font.AtlasWidth - 1)), Mathf.Round(glyph.V0 * (font.AtlasHeight - 1)),
                glyph.DrawWidth, font.LineHeight + 1);
        }

        // The UV-normalized variant of 'GetGlyphRect'.
        public static Rect2 GetGlyphUvRect(Engine_BitmapFont font, in BitmapGlyph glyph)
        {
            var rect = GetGlyphRect(font, glyph);
            var size = new Vector2(font.AtlasWidth, font.AtlasHeight);
            return new Rect2(rect.Position / size, rect.Size / size);
        }

        // Walks the pen along one line of text, handing each glyph and its screen rectangle to 'drawGlyph'.
        public static void LayoutLine(Engine_BitmapFont font, ReadOnlySpan<char> text, Vector2 origin, float scale, Action<BitmapGlyph, Rect2> drawGlyph)
        {
            var penX = origin.X;
            // The extra pixel matches the inclusive line box of 'GetGlyphRect'.
            var lineHeight = (font.LineHeight + 1) * scale;

            foreach (var character in text)
            {
                var glyph = font.GetGlyph(character);

                // The advance counts from the bearing-shifted left edge, not the pen: pen 10,
                // bearing -1 and advance 8 at scale 2 give left 8 and next pen 24.
                var left = penX + glyph.LeftBearing * scale;
                var rect = new Rect2(left, origin.Y, glyph.DrawWidth * scale, lineHeight);
                drawGlyph(glyph, rect);
                penX = left + glyph.PostAdvance * scale;
            }
        }

        private static void SwapUInt16InPlace(byte[] data)
        {
            for (var i = 0; i + 1 < data.Length; i += 2)
                (data[i], data[i + 1]) = (data[i + 1], data[i]);
        }

        // Memoised per atlas, so every renderer sharing one gets the same plain copy. Weakly keyed, so a
        // dead atlas drops its copy with it.
        private static readonly ConditionalWeakTable<Texture2D, Texture2D> PlainAtlases = new();

        // The atlas without its distance field: white colour channels and the coverage in alpha.
        public static Texture2D PlainAtlasOf(Texture2D atlas)
        {
            // An atlas without a field is already plain and is returned itself.
            if (!HasDistanceField(atlas)) return atlas;

            lock (PlainAtlases)
                if (PlainAtlases.TryGetValue(atlas, out var existing)) return existing;

            var source = atlas.GetImage();
            // If the pixels cannot be read back, the atlas is returned unchanged and nothing is
            // memoised.
            if (source == null || source.IsEmpty()) return atlas;

            if (source.GetFormat() != Image.Format.Rgba8) source.Convert(Image.Format.Rgba8);

            var coverage = source.GetData();
            // The data holds every mip level, so all of them are whitened; alpha is left as is.
            for (var i = 0; i + 3 < coverage.Length; i += 4)
            {
                coverage[i] = 255;
                coverage[i + 1] = 255;
                coverage[i + 2] = 255;
            }

            var image = Image.CreateFromData(source.GetWidth(), source.GetHeight(), source.HasMipmaps(), Image.Format.Rgba8, coverage);
            source.Dispose();

            var texture = Engine_TextureUpload.CreateTexture(image, false);
            image.Dispose();
            // Only the supersample is carried over; without the field mark, 'PlainAtlasOf' returns
            // the copy itself.
            texture.SetMeta(SupersampleMeta, SupersampleOf(atlas));

            lock (PlainAtlases)
                PlainAtlases.AddOrUpdate(atlas, texture);

            return texture;
        }
    }
}
