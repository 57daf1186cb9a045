/*
 * Builds the layered GPU textures for the splat material's colour, normal and cavity layers.
 * BuildColourArray groups slices that are the same array instance, picks one block format for the
 * whole array (BC5 for normal maps, BC3 if any distinct slice has alpha, otherwise BC1), and
 * builds each distinct slice in parallel, reusing a derived-key disk cache when it can.
 * BuildCavityArray packs base and detail cavity, plus an optional solved height, into one BC1
 * layer per slice. Both keep their intermediate images in an Engine_TextureTemporaries, fall back
 * to uncompressed layers if any compression fails, and return null when a layer is missing or the
 * upload fails.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Peldelix.Core;
using Peldelix.Textures;

namespace Peldelix.Level;

public static partial class Engine_TerrainSplatMaterial
{
    static Texture2DArray BuildColourArray(byte[][] slices, int size, bool isNormalMap = false)
    {
        using var temporary = new Engine_TextureTemporaries();
        if (slices.Length == 0) return null;

        // Terrain repeats its materials, so several chunks can be carrying one texture — and
        // converting it into arrays is most of this method's time again. Convert each distinct
        // slice once; `owner` points every slice at the one that converts it.
        var found = new Dictionary<byte[], int>(slices.Length);
        var owner = new int[slices.Length];
        // Arrays use reference equality as dictionary keys, so slices match only when they are the
        // same instance, not when their bytes are equal. For slices [A, B, A], owner becomes [0,
        // 1, 0], and only indices 0 and 1 are built.
        for (var i = 0; i < slices.Length; i++) owner[i] = found.TryAdd(slices[i], i) ? i : found[slices[i]];

        TexSurfaceFormat target;
        if (isNormalMap) target = TexSurfaceFormat.Bc5;
        else
        {
            var alphaSlices = 0;
            // Only owning slices are scanned. One slice with alpha promotes every layer to BC3,
            // because a texture array has a single format.
            Parallel.For(0, slices.Length, i =>
            {
                if (owner[i] == i && DetectsAlpha(slices[i])) Interlocked.Increment(ref alphaSlices);
            });
            target = alphaSlices > 0 ? TexSurfaceFormat.Bc3 : TexSurfaceFormat.Bc1;
        }

        // The size, format and kind are part of the key, so a cached entry built for another size
        // or format produces a different key.
        var recipe = $"terrain-slice|{size}|{target}|{(isNormalMap ? 'n' : 'c')}";
        var expected = Engine_TexImage.ToGodotFormat(target);
        var built = new Image[slices.Length];
        var compressed = true;
        // Only distinct slices are packed, in parallel.
        Parallel.For(0, slices.Length, i =>
        {
            if (owner[i] != i) return;
            var key = Engine_TexCache.DerivedKey(recipe, slices[i]);
            var cached = temporary.Own(Engine_TexCache.TryLoad(key, out _));
            // A cached image is used only if it matches the expected format, has mipmaps and has
            // the requested size. Anything else is rebuilt from the raw slice.
            if (cached != null && cached.GetFormat() == expected && cached.HasMipmaps()
                && cached.GetWidth() == size && cached.GetHeight() == size)
            {
                built[i] = cached;
                return;
            }

            var image = temporary.Own(Image.CreateFromData(size, size, false, Image.Format.Rgba8, slices[i]));
            // Mipmaps are generated on the RGBA8 image before compression, so each mip level is
            // block-compressed too.
            image.GenerateMipmaps();
            built[i] = image;
            // Worker threads only ever set `compressed` to false, so a single failure in any slice
            // sends the whole array down the uncompressed path below.
            if (!Engine_TexImage.CompressBlocks(image, isNormalMap, target)) { compressed = false; return; }
            Engine_TexCache.Store(key, image, target == TexSurfaceFormat.Bc3);
        });
        if (!compressed)
        {
            // Every layer is rebuilt as plain mipmapped RGBA8, including layers that did compress
            // or came from the cache. This keeps one format across the array.
            for (var i = 0; i < built.Length; i++) { built[i]?.Dispose(); built[i] = null; }
            Parallel.For(0, slices.Length, i =>
            {
                if (owner[i] != i) return;
                var image = temporary.Own(Image.CreateFromData(size, size, false, Image.Format.Rgba8, slices[i]));
                image.GenerateMipmaps();
                built[i] = image;
            });
        }
        var images = new Godot.Collections.Array<Image>();
        using var imagesArray = (Godot.Collections.Array)images;
        for (var i = 0; i < slices.Length; i++)
        {
            // Duplicate slices add their owner's Image again rather than a separate copy.
            var source = built[owner[i]];
            if (source == null) return null;
            images.Add(source);
        }
        var array = new Texture2DArray();
        return Engine_TextureUpload.CreateLayered(array, images, world: true) == Error.Ok ? array : null;
    }

    /// <summary>
    /// Reinterprets the RGBA bytes as 32-bit words, so on a little-endian host alpha is the top
    /// byte. Any word below 0xFE000000 means alpha is at most 253. For example, (10, 20, 30, 253)
    /// reads as 0xFD1E140A and counts as alpha, while alpha 254 or 255 counts as opaque. Trailing
    /// bytes that do not fill a whole word are ignored.
    /// </summary>
    internal static bool DetectsAlpha(ReadOnlySpan<byte> rgba)
    {
        var words = MemoryMarshal.Cast<byte, uint>(rgba);
        var i = 0;
        var threshold = Vector128.Create(0xFE000000u);
        for (; i + 4 <= words.Length; i += 4)
        {
            var lanes = Vector128.Create(words[i], words[i + 1], words[i + 2], words[i + 3]);
            // Compares four pixels at a time as unsigned words. The scalar loop below handles the
            // leftover words when the count is not a multiple of four.
            if (Vector128.LessThanAny(lanes, threshold)) return true;
        }
        for (; i < words.Length; i++) if (words[i] < 0xFE000000u) return true;
        return false;
    }

    static Texture2DArray BuildCavityArray(TerrainSplatData data, float strength, out bool hasHeight)
    {
        using var temporary = new Engine_TextureTemporaries();
        hasHeight = false;
        var baseSlices = data.BaseNormalSlices;
        var detailSlices = data.DetailNormalSlices;
        var size = data.SliceSize;
        // Base and detail normal slices must pair one-to-one. Otherwise there is no cavity array.
        if (baseSlices.Length == 0 || detailSlices.Length != baseSlices.Length || size <= 0) return null;

        var solveHeight = Engine_TexSettings.OrmHeight;
        var anyHeight = new bool[baseSlices.Length];
        var built = new Image[baseSlices.Length];
        // Strength is written with the round-trip format and invariant culture, so the cache key
        // does not change with locale.
        var recipe = $"terrain-cavity-bc1-v2|{size}|{strength.ToString("R", CultureInfo.InvariantCulture)}|{(solveHeight ? 'h' : '-')}";

        var compressed = true;
        Parallel.For(0, baseSlices.Length, i =>
        {
            var key = Engine_TexCache.DerivedKey(recipe, baseSlices[i], detailSlices[i]);
            var cached = temporary.Own(Engine_TexCache.TryLoad(key, out var cachedHeight));
            if (cached != null && cached.GetFormat() == Image.Format.Dxt1 && cached.HasMipmaps()
                && cached.GetWidth() == size && cached.GetHeight() == size)
            {
                anyHeight[i] = cachedHeight;
                built[i] = cached;
                return;
            }

            var baseCavity = Engine_TexOrm.CavityFromTilingNormal(baseSlices[i], size, size, strength);
            var detailCavity = Engine_TexOrm.CavityFromTilingNormal(detailSlices[i], size, size, strength);

            byte[] heightData = null;
            if (solveHeight)
            {
                using var image = Image.CreateFromData(size, size, false, Image.Format.Rgba8, baseSlices[i]);
                // Height is solved from the base normal only. A failed solve leaves the neutral
                // value 128 in blue.
                heightData = Engine_TexHeight.TrySolve(image, size, size);
                anyHeight[i] = heightData != null;
            }

            // Layer layout: R holds base cavity, G holds detail cavity, B holds height (or 128),
            // and A is always 255.
            var argb = new byte[size * size * 4];
            for (var p = 0; p < baseCavity.Length; p++)
            {
                argb[p * 4 + 0] = baseCavity[p];
                argb[p * 4 + 1] = detailCavity[p];
                argb[p * 4 + 2] = heightData == null ? (byte)128 : heightData[p];
                argb[p * 4 + 3] = 255;
            }

            var cavityImage = temporary.Own(Image.CreateFromData(size, size, false, Image.Format.Rgba8, argb));
            cavityImage.GenerateMipmaps();
            built[i] = cavityImage;
            if (!Engine_TexImage.CompressBlocks(cavityImage, false, TexSurfaceFormat.Bc1)) { compressed = false; return; }
            Engine_TexCache.Store(key, cavityImage, anyHeight[i]);
        });

        // After a failure, layers that did compress, including cached DXT1 ones, are decompressed
        // so every layer shares an uncompressed format.
        if (!compressed)
            for (var i = 0; i < built.Length; i++)
                if (built[i] is { } failed && failed.IsCompressed()) failed.Decompress();

        var images = new Godot.Collections.Array<Image>();
        using var imagesArray = (Godot.Collections.Array)images;
        foreach (var image in built)
        {
            if (image == null) return null;
            images.Add(image);
        }
        // hasHeight is true when at least one layer carries a solved height.
        foreach (var flag in anyHeight) hasHeight |= flag;
        var array = new Texture2DArray();
        return Engine_TextureUpload.CreateLayered(array, images, world: true) == Error.Ok ? array : null;
    }
}
