/*
 * Turns .tex bytes into Godot images, textures and cubemaps. Engine_TexData and Engine_TexCube
 * decode the bytes into TexSurface values, and CreateImage then takes one of three paths. BC1 data
 * that uses punch-through is decoded to RGBA8 and re-compressed by CompressBlocks. Other data goes
 * to Image.CreateFromData with a full mip chain, which TryExtendChain completes when the file
 * holds fewer levels. If that is rejected, only the base level is used. Cubemaps build six face
 * images the same way and pass them to CubemapFromImages, and PELDELIX_TEX_NO_MIPS set to "1"
 * turns off mip chains in the 2D, punch-through and cubemap paths.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;

namespace Peldelix.Textures;

/// <summary>
/// .tex → Godot <see cref="Image"/> / <see cref="ImageTexture"/> / <see cref="Cubemap"/>.
///
/// Block-compressed formats are handed to Godot in their native layout via
/// <c>Image.CreateFromData</c>; the GPU decodes them, so no decoder runs per texture.
/// BC1 textures that use punch-through alpha are decoded to RGBA8 on the CPU and
/// re-compressed so their transparent texels survive.
/// </summary>
public static class Engine_TexImage
{
    /// <summary>
    /// Maps each known surface format to the Godot format with the same block layout; any other
    /// value, including Unsupported, falls to the default and is treated as BC1.
    /// </summary>
    public static Image.Format ToGodotFormat(TexSurfaceFormat format)
    {
        switch (format)
        {
            case TexSurfaceFormat.Bc1:
                return Image.Format.Dxt1;
            case TexSurfaceFormat.Bc3:
                return Image.Format.Dxt5;
            case TexSurfaceFormat.Bc4:
                return Image.Format.RgtcR;
            case TexSurfaceFormat.Bc5:
                return Image.Format.RgtcRg;
            case TexSurfaceFormat.Rgba8:
                return Image.Format.Rgba8;
            default:
                return Image.Format.Dxt1;
        }
    }

    // ---------- in-place block compression (CPU-resident textures) ----------

    /// <summary>Compresses the image in place: BC5 for normal maps, BC1 when it has no
    /// alpha, BC3 otherwise, unless <paramref name="force"/> selects the format.</summary>
    public static bool CompressBlocks(Image image, bool isNormalMap, TexSurfaceFormat? force = null)
    {
        // A zero-sized image is left untouched and reported as not compressed.
        if (image.GetWidth() < 1 || image.GetHeight() < 1) return false;
        // A forced format wins even over isNormalMap; without one, normal maps take BC5 whatever
        // their alpha.
        TexSurfaceFormat format = force ?? (isNormalMap ? TexSurfaceFormat.Bc5
            : image.DetectAlpha() == Image.AlphaMode.None ? TexSurfaceFormat.Bc1 : TexSurfaceFormat.Bc3);

        if (image.GetFormat() != Image.Format.Rgba8)
        {
            // The conversion changes the image itself, so a later failure leaves it as RGBA8
            // rather than in its original format.
            image.Convert(Image.Format.Rgba8);
            if (image.GetFormat() != Image.Format.Rgba8) return false;
        }

        int width = image.GetWidth();
        int height = image.GetHeight();
        bool hadMips = image.HasMipmaps();
        // A mipmapped image is assumed to hold the full chain down to 1×1, stored level after
        // level, which is the layout the loops below walk.
        int count = hadMips ? FullChainLength(width, height) : 1;

        using Engine_ImageBytes rgba = new(image);
        ReadOnlySpan<byte> source = rgba.Span;

        // First pass: sums the encoded size of every level so that one buffer can hold the whole
        // compressed chain.
        int outputBytes = 0;
        for (int level = 0; level < count; level++)
        {
            int levelWidth = Math.Max(1, width >> level);
            int levelHeight = Math.Max(1, height >> level);
            outputBytes += Engine_BcEncoder.EncodedBytes(levelWidth, levelHeight, format);
        }
        // Math.Max avoids renting a zero-length array; the rented array may be longer, so only the
        // first outputBytes are handed to SetData.
        byte[] output = ArrayPool<byte>.Shared.Rent(Math.Max(outputBytes, 1));
        try
        {
            int sourceOffset = 0;
            int destOffset = 0;
            for (int level = 0; level < count; level++)
            {
                int levelWidth = Math.Max(1, width >> level);
                int levelHeight = Math.Max(1, height >> level);
                int sourceLength = levelWidth * levelHeight * 4;
                // Each source level is tightly packed RGBA8 (levelWidth × levelHeight × 4 bytes);
                // a source shorter than the chain aborts before anything is written to the image.
                if (sourceOffset + sourceLength > source.Length) return false;

                int blockBytes = Engine_BcEncoder.EncodedBytes(levelWidth, levelHeight, format);
                // The encoder's size must equal the 4×4 block layout that Godot expects, e.g. 5×3
                // BC3 is 2×1 blocks × 16 = 32 bytes; otherwise the offsets of later levels would
                // drift.
                if (blockBytes != BlockBytesFor(levelWidth, levelHeight, format)) return false;
                if (!Engine_BcEncoder.EncodeInto(source.Slice(sourceOffset, sourceLength),
                        levelWidth, levelHeight, format, output, destOffset))
                    return false;

                sourceOffset += sourceLength;
                destOffset += blockBytes;
            }

            // Only here is the image replaced, so every earlier return leaves its pixels
            // unchanged.
            image.SetData(width, height, hadMips, ToGodotFormat(format), output.AsSpan(0, outputBytes));
        }
        finally
        {
            // Runs on every exit, including the early returns inside the loop.
            ArrayPool<byte>.Shared.Return(output);
        }

        // Success is judged by the format the image ends up in, not by the SetData call.
        return image.GetFormat() == ToGodotFormat(format);
    }

    /// <summary>Mip count of a full chain down to 1×1.</summary>
    public static int FullChainLength(int width, int height)
    {
        // Counts the base level plus one level per halving of each side, clamped at 1, until both
        // reach 1; e.g. 8×2 gives 8×2, 4×1, 2×1, 1×1 = 4. A width or height below 1 gives 1.
        int count = 1;
        int w = width, h = height;
        while (w > 1 || h > 1)
        {
            w = Math.Max(1, w / 2);
            h = Math.Max(1, h / 2);
            count++;
        }
        return count;
    }

    // ---------- entry points ----------

    public static Godot.Image TryCreateImage(byte[] texBytes, out string error)
        => TryCreateImage(texBytes, out _, out error);

    public static Godot.Image TryCreateImage(byte[] texBytes, out bool hasAlpha, out string error)
    {
        // On a decode failure hasAlpha stays false and TryDecodePooled has set the error.
        hasAlpha = false;
        if (!Engine_TexData.TryDecodePooled(texBytes, out TexSurface surface, out error)) return null;
        try
        {
            return CreateImage(surface, out hasAlpha, ref error);
        }
        finally
        {
            // The pooled surface is released after CreateImage returns, on success and on failure,
            // so all use of surface.Bytes must finish inside CreateImage.
            Engine_TexData.Release(surface);
        }
    }

    /// <summary>
    /// Tries the paths in order: reject Unsupported, then BC1 punch-through, then the full mip
    /// chain, then the base level alone.
    /// </summary>
    private static Godot.Image CreateImage(TexSurface surface, out bool hasAlpha, ref string error)
    {
        hasAlpha = false;
        if (surface.Format == TexSurfaceFormat.Unsupported)
        {
            error = "unsupported surface format";
            return null;
        }

        // Alpha is decided by format alone: BC3 and RGBA8 count as having alpha, and BC1 only when
        // the punch-through path below succeeds.
        hasAlpha = surface.Format is TexSurfaceFormat.Bc3 or TexSurfaceFormat.Rgba8;
        // The scan covers every level in the data, so punch-through in a mip level alone also
        // selects this path.
        if (surface.Format == TexSurfaceFormat.Bc1 && Bc1HasPunchThrough(surface.Bytes))
        {
            Godot.Image punch = TryCreateBc1PunchThroughImage(surface);
            // A null result falls through to the ordinary block path below.
            if (punch != null)
            {
                // The result of CompressBlocks is ignored: if it fails, the image has not been
                // replaced and is returned as decoded RGBA8.
                CompressBlocks(punch, isNormalMap: false);
                hasAlpha = true;
                return punch;
            }
        }

        Image.Format godotFormat = ToGodotFormat(surface.Format);
        bool noMips = OS.GetEnvironment("PELDELIX_TEX_NO_MIPS") == "1";

        // Ask Godot for the full mip chain; CreateFromData validates the byte layout. When
        // the .tex carries fewer levels than the full chain, the chain is extended with
        // derived levels instead of uploading a truncated one. Only levels beyond the
        // file's own chain are derived; the file's levels stay byte-identical.
        int fullChain = FullChainLength(surface.Width, surface.Height);
        // A 1×1 texture has a chain of one level and goes straight to the base-level path.
        if (fullChain > 1 && !noMips)
        {
            byte[] extended = null;
            int extendedLength = 0;
            try
            {
                // The chain is extended only when it is short; if extension fails, extended stays
                // null and the mipmapped attempt is skipped unless the file's chain is already
                // full.
                if (surface.MipLevels < fullChain)
                    TryExtendChain(surface, out extended, out extendedLength);
                // A file that claims more levels than the full chain matches neither case and goes
                // to the base-level path.
                if (extended != null || surface.MipLevels == fullChain)
                {
                    ReadOnlySpan<byte> chainBytes = extended != null
                        ? new ReadOnlySpan<byte>(extended, 0, extendedLength)
                        : surface.Bytes;
                    Godot.Image withMips = Godot.Image.CreateFromData(surface.Width, surface.Height, true, godotFormat, chainBytes);
                    // A rejected or wrongly sized image is dropped, and the base-level path below
                    // is tried.
                    if (IsUsable(withMips, surface)) return withMips;
                }
            }
            finally
            {
                // The extended buffer belongs to this method once TryExtendChain returns it, and
                // is handed back here after the attempt.
                if (extended != null) ArrayPool<byte>.Shared.Return(extended);
            }
        }

        // Fallback: base level only (all of the data if it is shorter than one level).
        int blockBytes = TopLevelBytes(surface);
        // Example: 16×16 BC1 has a top level of 4×4 blocks × 8 = 128 bytes, so longer data is cut
        // to 128; shorter data is passed whole and left for CreateFromData to reject.
        int baseLength = blockBytes > 0 && surface.Bytes.Length > blockBytes ? blockBytes : surface.Bytes.Length;
        Godot.Image baseImage = Godot.Image.CreateFromData(surface.Width, surface.Height, false, godotFormat,
            surface.Bytes.Slice(0, baseLength));
        if (!IsUsable(baseImage, surface))
        {
            error = $"Image.CreateFromData rejected {surface.Width}x{surface.Height} {surface.Format} ({baseLength} bytes)";
            return null;
        }

        return baseImage;
    }

    // Extend an authored block chain to the full chain (down to 1×1) in block space:
    // the file's last level is decoded, then each step downscales it 2x2 and encodes the
    // result into the next level's blocks, appended after the authored bytes. Fails when
    // the data does not match the authored chain's size.
    private static bool TryExtendChain(TexSurface surface, out byte[] chain, out int chainLength)
    {
        chain = null;
        chainLength = 0;
        // Uncompressed RGBA8 has no block planes to decode, so only block formats can be extended.
        if (surface.Format == TexSurfaceFormat.Rgba8) return false;
        int w = surface.Width;
        int h = surface.Height;
        int lastBytes = 0;
        // Walks the authored levels to find where the last one starts; e.g. 16×16 BC1 with
        // MipLevels 2 gives lastBytes 128, a last level of 8×8 and tailBytes 2×2×8 = 32.
        for (int level = 0; level < surface.MipLevels - 1; level++)
        {
            lastBytes += BlockBytesFor(w, h, surface.Format);
            w = Math.Max(1, w / 2);
            h = Math.Max(1, h / 2);
        }
        int tailBytes = BlockBytesFor(w, h, surface.Format);
        // The data must be exactly the authored chain (160 bytes in that example), or the tail
        // could not be located.
        if (lastBytes + tailBytes != surface.Bytes.Length) return false;

        // BC1 and BC3 carry a colour plane; BC3, BC4 and BC5 carry a single-channel
        // plane, and BC5 a second one. All planes are downscaled and re-encoded in
        // lockstep into the same blocks.
        int blockSize = surface.Format is TexSurfaceFormat.Bc3 or TexSurfaceFormat.Bc5 ? 16 : 8;
        bool hasRgb = surface.Format is TexSurfaceFormat.Bc1 or TexSurfaceFormat.Bc3;
        bool hasPlane = surface.Format is TexSurfaceFormat.Bc3 or TexSurfaceFormat.Bc4 or TexSurfaceFormat.Bc5;
        bool hasSecondPlane = surface.Format == TexSurfaceFormat.Bc5;
        // Unsupported or any unlisted format has no plane to work on.
        if (!hasRgb && !hasPlane) return false;

        // Total: the authored data plus every derived level at its own block rate.
        ReadOnlySpan<byte> sourceBytes = surface.Bytes;
        // Continuing the example: 8×8 extends to 4×4, 2×2 and 1×1 at 8 bytes each, so total is 160
        // + 24 = 184.
        int total = sourceBytes.Length;
        int lw = w, lh = h;
        while (lw > 1 || lh > 1)
        {
            lw = Math.Max(1, lw / 2);
            lh = Math.Max(1, lh / 2);
            total += BlockBytesFor(lw, lh, surface.Format);
        }
        // This buffer goes to the caller through chain on success, and the caller returns it to
        // the pool.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(total);

        // The planes are sized for the last authored level; each derived level is smaller, so
        // downscaling reuses the same spans in place. Room for a second single-channel plane is
        // rented even when it is not used.
        int rgbBytes = hasRgb ? w * h * 4 : 0;
        int planeBytes = hasPlane ? w * h : 0;
        byte[] planes = ArrayPool<byte>.Shared.Rent(rgbBytes + planeBytes * 2);
        try
        {
            ReadOnlySpan<byte> lastBlocks = sourceBytes.Slice(lastBytes, tailBytes);
            Span<byte> currentRgb = planes.AsSpan(0, rgbBytes);
            Span<byte> currentR = planes.AsSpan(rgbBytes, planeBytes);
            Span<byte> currentG = planes.AsSpan(rgbBytes + planeBytes, planeBytes);
            // Decodes the last authored level into the working planes, one pass per plane the
            // format carries.
            if (hasRgb) Engine_TexMipGen.DecodeBc1Into(lastBlocks, blockSize, blockSize - 8, w, h, currentRgb);
            if (hasPlane) Engine_TexMipGen.DecodeBc4Into(lastBlocks, blockSize, 0, w, h, currentR);
            if (hasSecondPlane) Engine_TexMipGen.DecodeBc4Into(lastBlocks, blockSize, 8, w, h, currentG);

            // Authored levels are copied unchanged ahead of the derived ones, so Godot sees the
            // file's own levels first.
            sourceBytes.CopyTo(buffer);
            int outOffset = surface.Bytes.Length;
            lw = w;
            lh = h;
            while (lw > 1 || lh > 1)
            {
                int nextW = Math.Max(1, lw / 2);
                int nextH = Math.Max(1, lh / 2);
                // Source and destination are the same span, since each level is written over the
                // one it comes from.
                if (hasRgb) Engine_TexMipGen.Downscale(currentRgb, lw, lh, 4, currentRgb);
                if (hasPlane) Engine_TexMipGen.Downscale(currentR, lw, lh, 1, currentR);
                if (hasSecondPlane) Engine_TexMipGen.Downscale(currentG, lw, lh, 1, currentG);
                lw = nextW;
                lh = nextH;

                Span<byte> levelBlocks = buffer.AsSpan(outOffset, BlockBytesFor(lw, lh, surface.Format));
                // Each plane is written at its own offset within the shared blocks, so the three
                // encodes fill different bytes of the same level.
                if (hasPlane) Engine_TexMipGen.EncodeBc4Into(currentR, lw, lh, levelBlocks, blockSize, 0);
                if (hasSecondPlane) Engine_TexMipGen.EncodeBc4Into(currentG, lw, lh, levelBlocks, blockSize, 8);
                if (hasRgb) Engine_TexMipGen.EncodeBc1Into(currentRgb, lw, lh, levelBlocks, blockSize, blockSize - 8);
                outOffset += levelBlocks.Length;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(planes);
        }

        chain = buffer;
        // chainLength is the number of valid bytes; the rented buffer may be longer.
        chainLength = total;
        return true;
    }

    /// <summary>
    /// Rounds each side up to whole 4×4 blocks with at least one block; 16 bytes per block for BC3
    /// and BC5, 8 for every other format. Example: 5×3 BC1 is 2×1×8 = 16 bytes.
    /// </summary>
    private static int BlockBytesFor(int width, int height, TexSurfaceFormat format)
    {
        int blocksX = Math.Max(1, (width + 3) / 4);
        int blocksY = Math.Max(1, (height + 3) / 4);
        int blockSize = format == TexSurfaceFormat.Bc3 || format == TexSurfaceFormat.Bc5 ? 16 : 8;
        return blocksX * blocksY * blockSize;
    }

    /// <summary>
    /// Checks only that an image exists, is not empty and matches the surface's size; its format
    /// and mip count are not checked.
    /// </summary>
    private static bool IsUsable(Godot.Image image, TexSurface surface)
        => image != null
            && !image.IsEmpty()
            && surface.Width > 0
            && surface.Height > 0
            && image.GetWidth() == surface.Width
            && image.GetHeight() == surface.Height;

    /// <summary>
    /// RGBA8 is stored uncompressed at 4 bytes per texel; other formats are measured in blocks.
    /// </summary>
    private static int TopLevelBytes(TexSurface surface)
    {
        if (surface.Format == TexSurfaceFormat.Rgba8)
            return surface.Width * surface.Height * 4;
        return BlockBytesFor(surface.Width, surface.Height, surface.Format);
    }

    // ---------- cubemaps ----------

    public static Godot.Cubemap TryCreateCubemap(byte[] texBytes, out string error)
        => TryCreateCubemap(texBytes, out _, out error);

    /// <summary>
    /// The first face decides the format, the size and whether a mipmapped build is tried.
    /// </summary>
    public static Godot.Cubemap TryCreateCubemap(byte[] texBytes, out Godot.Image[] images, out string error)
    {
        images = Array.Empty<Godot.Image>();
        if (!TexHeader.TryParse(texBytes, out TexHeader header, out error)) return null;
        if (!Engine_TexCube.TryDecode(texBytes, header, out TexSurface[] faces, out error)) return null;

        Image.Format format = ToGodotFormat(faces[0].Format);
        if (format == Image.Format.Max)
        {
            error = $"unsupported cubemap face format {faces[0].Format}";
            return null;
        }

        bool noMips = OS.GetEnvironment("PELDELIX_TEX_NO_MIPS") == "1";
        int fullChain = FullChainLength(faces[0].Width, faces[0].Height);
        // Mipmaps are tried only when the first face carries them; a failed mipmapped build is
        // retried with base levels alone.
        Godot.Image[] built = fullChain > 1 && !noMips && faces[0].HasMipmaps
            ? BuildCubemapFaces(faces, format, fullChain, useMips: true)
            : null;
        built ??= BuildCubemapFaces(faces, format, fullChain, useMips: false);
        if (built == null)
        {
            error = $"cubemap faces could not be decoded for {faces[0].Width}x{faces[0].Height} {faces[0].Format}";
            return null;
        }

        Godot.Cubemap cube = CubemapFromImages(built, out error);
        // images is exposed only when the cube was built, so callers never see faces of a failed
        // cube.
        if (cube != null) images = built;
        return cube;
    }

    /// <summary>
    /// All or nothing: any face that fails returns null and the faces already built are dropped.
    /// Unlike the 2D path, a failed chain extension fails the whole mipmapped attempt instead of
    /// falling back per face.
    /// </summary>
    private static Godot.Image[] BuildCubemapFaces(TexSurface[] faces, Image.Format format, int fullChain, bool useMips)
    {
        Godot.Image[] images = new Godot.Image[faces.Length];
        for (int i = 0; i < faces.Length; i++)
        {
            TexSurface face = faces[i];
            if (useMips)
            {
                // Same chain extension as the 2D path; a face whose chain cannot be
                // completed fails the mipmapped attempt.
                byte[] extended = null;
                int extendedLength = 0;
                try
                {
                    if (face.MipLevels < fullChain && !TryExtendChain(face, out extended, out extendedLength))
                        return null;
                    ReadOnlySpan<byte> chainBytes = extended != null
                        ? new ReadOnlySpan<byte>(extended, 0, extendedLength)
                        : face.Bytes;
                    Godot.Image withMips = Godot.Image.CreateFromData(face.Width, face.Height, true, format, chainBytes);
                    if (!IsUsable(withMips, face)) return null;
                    images[i] = withMips;
                }
                finally
                {
                    if (extended != null) ArrayPool<byte>.Shared.Return(extended);
                }
                // Skips the base-level code for a face built with mips.
                continue;
            }

            int blockBytes = TopLevelBytes(face);
            // Same cut as the 2D fallback: the top level alone, or all of the data if it is
            // shorter.
            int length = blockBytes > 0 && face.Bytes.Length > blockBytes ? blockBytes : face.Bytes.Length;
            Godot.Image baseImage = Godot.Image.CreateFromData(face.Width, face.Height, false, format,
                face.Bytes.Slice(0, length));
            if (!IsUsable(baseImage, face)) return null;
            images[i] = baseImage;
        }
        return images;
    }

    public static Godot.Cubemap CubemapFromImages(IReadOnlyList<Godot.Image> faces, out string error)
    {
        error = string.Empty;
        // Exactly six faces are required; on success error is left empty.
        if (faces.Count != 6)
        {
            error = $"a cube needs {6} faces, got {faces.Count}";
            return null;
        }

        // Cubemap derives from ImageTextureLayered and CreateFromImages takes the face list.
        Godot.Collections.Array<Godot.Image> array = new();
        foreach (Godot.Image face in faces)
            array.Add(face);

        Godot.Cubemap cube = new();
        // The result is checked against Error.Ok, and any other value is reported in the error
        // message.
        Error result = Engine_TextureUpload.CreateLayered(cube, array);
        if (result != Error.Ok)
        {
            ((Godot.Collections.Array)array).Dispose();
            error = $"Cubemap.CreateFromImages: {result}";
            return null;
        }

        ((Godot.Collections.Array)array).Dispose();
        return cube;
    }

    public static Godot.ImageTexture TryCreateTexture(byte[] texBytes, out string error)
        => TryCreateTexture(texBytes, out _, out error);

    public static Godot.ImageTexture TryCreateTexture(byte[] texBytes, out bool hasAlpha, out string error)
    {
        Godot.Image image = TryCreateImage(texBytes, out hasAlpha, out error);
        // A null or empty image gives no texture; error keeps what TryCreateImage set.
        return image != null && !image.IsEmpty()
            ? Engine_TextureUpload.CreateTexture(image)
            : null;
    }

    // ---------- BC1 punch-through alpha ----------

    /// <summary>True if any BC1 block selects the punch-through codeword (3-colour mode
    /// with colour0 ≤ colour1).</summary>
    public static bool Bc1HasPunchThrough(byte[] blocks)
        => Bc1HasPunchThrough((ReadOnlySpan<byte>)blocks);

    /// <summary>
    /// Reads the data as 8-byte blocks: bytes 0–1 hold colour0, bytes 2–3 colour1 and bytes 4–7 the
    /// sixteen 2-bit indices. Trailing bytes that do not fill a block are ignored.
    /// </summary>
    public static bool Bc1HasPunchThrough(ReadOnlySpan<byte> blocks)
    {
        ReadOnlySpan<ulong> words = MemoryMarshal.Cast<byte, ulong>(blocks);
        for (int i = 0; i < words.Length; i++)
        {
            ulong block = words[i];
            ushort c0 = (ushort)block;
            ushort c1 = (ushort)(block >> 16);
            // Equal endpoints count as three-colour mode too, since only colour0 > colour1 selects
            // four colours.
            if (c0 > c1) continue; // 4-colour mode, no punch-through
            uint indices = (uint)(block >> 32);
            // Index 3 is binary 11: ANDing the indices with themselves shifted by one and masking
            // the low bit of each pair leaves a bit only where both bits are set; e.g. 0b0111 has
            // pair 0 = 11, so has3 is 1.
            uint has3 = indices & (indices >> 1) & 0x55555555u;
            if (has3 != 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null on any failure, exceptions included, so the caller can fall back to the block
    /// path.
    /// </summary>
    private static Godot.Image TryCreateBc1PunchThroughImage(TexSurface surface)
    {
        int fullChain = FullChainLength(surface.Width, surface.Height);
        // Every level can be decoded from the file only when its chain is complete; otherwise only
        // the base level is decoded.
        bool canAddMips = surface.MipLevels >= fullChain;
        try
        {
            // With a complete authored chain every level is decoded to RGBA8; otherwise
            // only the base level is decoded and Godot generates the mips.
            bool noMips = OS.GetEnvironment("PELDELIX_TEX_NO_MIPS") == "1";
            if (canAddMips && !noMips)
            {
                int chainBytes = 0;
                int level = 0;
                int levelWidth = surface.Width, levelHeight = surface.Height;
                for (; level < fullChain; level++)
                {
                    // Sums RGBA8 sizes over the chain; e.g. 4×4 gives 64 + 16 + 4 = 84 bytes.
                    chainBytes += levelWidth * levelHeight * 4;
                    levelWidth = Math.Max(1, levelWidth / 2);
                    levelHeight = Math.Max(1, levelHeight / 2);
                }
                byte[] chainPixels = ArrayPool<byte>.Shared.Rent(chainBytes);
                try
                {
                    levelWidth = surface.Width;
                    levelHeight = surface.Height;
                    int sourceOffset = 0, pixelOffset = 0;
                    for (level = 0; level < fullChain; level++)
                    {
                        int blockData = BlockBytesFor(levelWidth, levelHeight, TexSurfaceFormat.Bc1);
                        // Data too short for the chain returns null outright; the base-level
                        // decode below is not tried.
                        if (sourceOffset + blockData > surface.Bytes.Length) return null;
                        DecodeBc1Rgba(surface.Bytes, sourceOffset, levelWidth, levelHeight,
                            chainPixels.AsSpan(pixelOffset, levelWidth * levelHeight * 4));
                        sourceOffset += blockData;
                        pixelOffset += levelWidth * levelHeight * 4;
                        levelWidth = Math.Max(1, levelWidth / 2);
                        levelHeight = Math.Max(1, levelHeight / 2);
                    }
                    Godot.Image punched = Godot.Image.CreateFromData(surface.Width, surface.Height, true,
                        Image.Format.Rgba8, chainPixels.AsSpan(0, chainBytes));
                    // An unusable image falls through to the base-level decode below.
                    if (IsUsable(punched, surface)) return punched;
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(chainPixels);
                }
            }
            int baseBytes = surface.Width * surface.Height * 4;
            byte[] pixels = ArrayPool<byte>.Shared.Rent(baseBytes);
            try
            {
                // This decode does not check the data's length; short data makes it throw, and the
                // catch turns that into null.
                DecodeBc1Rgba(surface.Bytes, 0, surface.Width, surface.Height, pixels.AsSpan(0, baseBytes));
                Godot.Image image = Godot.Image.CreateFromData(surface.Width, surface.Height, false,
                    Image.Format.Rgba8, pixels.AsSpan(0, baseBytes));
                if (!IsUsable(image, surface)) return null;
                // Godot generates the mips from the decoded RGBA8 base level.
                if (!noMips) image.GenerateMipmaps();
                return image;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(pixels);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Decodes BC1 blocks to RGBA8, preserving punch-through texels as alpha 0.</summary>
    private static void DecodeBc1Rgba(ReadOnlySpan<byte> blocks, int offset, int width, int height, Span<byte> pixels)
    {
        // Clipped blocks are still read whole: a 2×2 level is one block, with only its top-left
        // texels written.
        int blocksX = Math.Max(1, (width + 3) / 4);
        int blocksY = Math.Max(1, (height + 3) / 4);
        // Pack puts red in the low byte, so each uint is laid out in memory as R, G, B, A on
        // little-endian hosts.
        Span<uint> texels = MemoryMarshal.Cast<byte, uint>(pixels);

        Span<uint> palette = stackalloc uint[4];
        for (int by = 0; by < blocksY; by++)
        {
            for (int bx = 0; bx < blocksX; bx++)
            {
                int block = offset + (by * blocksX + bx) * 8;
                ushort c0 = (ushort)(blocks[block + 0] | (blocks[block + 1] << 8));
                ushort c1 = (ushort)(blocks[block + 2] | (blocks[block + 3] << 8));
                uint indices = (uint)(blocks[block + 4] | (blocks[block + 5] << 8)
                    | (blocks[block + 6] << 16) | (blocks[block + 7] << 24));

                ExpandRgb565(c0, out int r0, out int g0, out int b0);
                ExpandRgb565(c1, out int r1, out int g1, out int b1);
                palette[0] = Pack(r0, g0, b0, 255);
                palette[1] = Pack(r1, g1, b1, 255);
                // Four-colour mode interpolates at thirds with rounding; e.g. r0 = 255 and r1 = 0
                // give (510 + 1) / 3 = 170 and (255 + 1) / 3 = 85.
                if (c0 > c1)
                {
                    palette[2] = Pack((2 * r0 + r1 + 1) / 3, (2 * g0 + g1 + 1) / 3, (2 * b0 + b1 + 1) / 3, 255);
                    palette[3] = Pack((r0 + 2 * r1 + 1) / 3, (g0 + 2 * g1 + 1) / 3, (b0 + 2 * b1 + 1) / 3, 255);
                }
                else
                {
                    // Three-colour mode: index 2 is the midpoint, and index 3 becomes fully
                    // transparent black, which keeps the punch-through texels.
                    palette[2] = Pack((r0 + r1) / 2, (g0 + g1) / 2, (b0 + b1) / 2, 255);
                    palette[3] = 0u; // punch-through: transparent black
                }

                int baseX = bx * 4, baseY = by * 4;
                // Fast path for blocks that lie wholly inside the level: each row of four texels
                // takes 8 bits of indices, the leftmost texel in the lowest two bits.
                if (baseX + 4 <= width && baseY + 4 <= height)
                {
                    for (int y = 0; y < 4; y++)
                    {
                        int row = (baseY + y) * width + baseX;
                        uint rowIndices = indices >> y * 8;
                        texels[row + 0] = palette[(int)(rowIndices) & 3];
                        texels[row + 1] = palette[(int)(rowIndices >> 2) & 3];
                        texels[row + 2] = palette[(int)(rowIndices >> 4) & 3];
                        texels[row + 3] = palette[(int)(rowIndices >> 6) & 3];
                    }
                }
                else
                {
                    // Edge blocks, e.g. in levels smaller than 4×4, write only the texels that
                    // fall inside width × height.
                    for (int i = 0; i < 16; i++)
                    {
                        int x = baseX + (i & 3), y = baseY + (i >> 2);
                        if (x >= width || y >= height) continue;
                        texels[y * width + x] = palette[(int)(indices >> i * 2) & 3];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Packs the channels with red in the low byte and alpha in the high byte.
    /// </summary>
    private static uint Pack(int r, int g, int b, int a) => (uint)(r | (g << 8) | (b << 16) | (a << 24));

    /// <summary>
    /// Red is bits 15–11, green bits 10–5 and blue bits 4–0; the top bits are repeated into the low
    /// bits so the full 8-bit range is reached, e.g. red 31 gives 248 | 7 = 255 and 0 stays 0.
    /// </summary>
    private static void ExpandRgb565(ushort colour, out int r, out int g, out int b)
    {
        int red = (colour >> 11) & 0x1F;
        int green = (colour >> 5) & 0x3F;
        int blue = colour & 0x1F;
        r = (red << 3) | (red >> 2);
        g = (green << 2) | (green >> 4);
        b = (blue << 3) | (blue >> 2);
    }
}
