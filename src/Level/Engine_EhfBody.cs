/*
 * Parses the body of a height-field graphics file into an EhfParsedBody, walking its sections
 * strictly in file order because the walk never jumps ahead by a section length. TryParse checks
 * the fixed header, finds the body from two big-endian words, and hands one Walker to each section
 * reader in turn. Every reader advances that same Walker, so its Position on return is where the
 * next reader starts. The Fable 3 flag selects other readers for the tex-blob, weight-mask and
 * paint-resource sections, and changes how the page-table words are stored. Any failure stops the
 * walk and returns false with an error that names the section.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Peldelix.Core;
using Peldelix.Textures;

namespace Peldelix.Level
{
    /// <summary>
    /// A .ehf's RENDERING MODEL (Engine, no UI) - every resource the section
    /// header's body offsets point at: the background grid, the weight masks, the
    /// splat-layer tables, the per-page manifest.
    /// </summary>
    public static class Engine_EhfBody
    {
        /// <summary>
        /// Compared byte by byte against the start of the file by HasMagic; its 23 characters lie
        /// inside the 63-byte header that TryParse requires first.
        /// </summary>
        const string Magic = "HeightFieldGraphicsFile";
        /// <summary>
        /// Minimum file length: the body offset and length words sit at 55 and 59, so the last byte
        /// read is at 62.
        /// </summary>
        const int HeaderLength = 63;
        /// <summary>
        /// First big-endian word of a non-Fable-3 .tex blob; ReadWeightMasks also peeks for it to
        /// decide whether another mask follows.
        /// </summary>
        const uint TexMagic = 0xFFFFFFFE;

        // Fable 3's page-table words are shifted by this amount.
        const int Fable3LengthWord = 4;

        /// <summary>
        /// Uses Engine_Title.Active, so the result depends on whichever title is active at the
        /// moment of the call.
        /// </summary>
        public static bool TryParse(byte[] ehf, out EhfParsedBody body, out string error)
            => TryParse(ehf, Engine_Title.Active, out body, out error);

        /// <summary>
        /// Returns true with body filled, or false with error set; body is a fresh object either
        /// way and may be partly filled after a failure.
        /// </summary>
        public static bool TryParse(byte[] ehf, Engine_Title title, out EhfParsedBody body, out string error)
        {
            body = new EhfParsedBody();
            error = string.Empty;
            // The title is matched by reference, so only the Engine_Title.Fable3 instance itself
            // selects the Fable 3 readers.
            bool fable3 = ReferenceEquals(title, Engine_Title.Fable3);
            if (ehf.Length < HeaderLength || !HasMagic(ehf))
            {
                error = "bad .ehf header";
                return false;
            }

            // Both words are big-endian and read with ReadU32; the body offset is absolute within
            // the file.
            uint bodyOffset = ReadU32(ehf, 55);
            uint bodyLength = ReadU32(ehf, 59);
            // The sum is done in long, so two large words cannot wrap around and pass the check.
            if ((long)bodyOffset + bodyLength > ehf.Length)
            {
                error = "body extent past end of file";
                return false;
            }

            // From here on every offset is relative to the body start, and the Walker never reads
            // past bodyOffset + bodyLength.
            Walker walker = new Walker(ehf, (int)bodyOffset, (int)bodyLength);
            // Two .tex blobs open the body.
            if (!SkipTexBlob(walker, fable3))
            {
                error = "tex[0]: " + walker.Error;
                return false;
            }
            if (!SkipTexBlob(walker, fable3))
            {
                error = "tex[1]: " + walker.Error;
                return false;
            }

            // The value is read only to advance the walker; the next float read overwrites it.
            if (!walker.F32(out float variation))
            {
                error = "float: " + walker.Error;
                return false;
            }
            // Fills body.BackgroundPatches, which ReadPageTables indexes later.
            if (!ReadHeightGrids(walker, body, out error)) return false;

            // 860E8: per-ground-zone entries, skipped.
            if (!walker.F32(out variation)) { error = "860E8 float: " + walker.Error; return false; }
            if (!walker.U32(out uint zoneCount))
            {
                error = "860E8 count: " + walker.Error;
                return false;
            }
            // A count above 10000 is treated as a corrupt file rather than skipped.
            if (zoneCount > 10000)
            {
                error = "860E8 count implausible";
                return false;
            }
            // Each entry is skipped as 18 bytes. The long product avoids 32-bit arithmetic, and
            // Skip fails if the entries run past the body.
            if (!walker.Skip((long)zoneCount * 18))
            {
                error = "860E8 entries: " + walker.Error;
                return false;
            }

            // The Fable 3 path reads exactly two mask blobs; the other path keeps reading masks
            // until the next word is not the .tex magic.
            if (fable3 ? !ReadFable3WeightMasks(walker, body, out error) : !ReadWeightMasks(walker, body, out error)) return false;

            // 02F448/03E528: the .ehf's own splat STYLE table.
            if (!ReadLodPalette(walker, body, out error)) return false;

            // 85DB0 paint resources: every texture the baked splat pages reference,
            // typed by pixel format; a PF 99 entry is decoded as the splat index map.
            if (fable3 ? !ReadFable3PaintResources(walker, body, out error) : !ReadPaintResources(walker, body, out error)) return false;

            // 85CA8/07DBD8: the splat-layout grid - per cell a world AABB and its
            // layers, each carrying its own tile scale floats - then the per-chunk
            // page tables.
            if (!ReadChunkGrid(walker, body, out error)) return false;
            // One page-table run is read per zone entry counted above, not per height grid; a run
            // whose index has no background patch is stepped over without being stored.
            if (!ReadPageTables(walker, body, backgroundCount: zoneCount, fable3, out error)) return false;

            // Position is body-relative, so BytesConsumed counts body bytes only, and
            // BytesRemaining is whatever trails the page tables.
            body.BytesConsumed = walker.Position;
            body.BytesRemaining = walker.Length - walker.Position;
            return true;
        }

        // 850A0: u32 count, then per entry float originX, float originZ, u32 subX,
        // u32 subZ, float[subX*subZ*40] heights (skipped), float aabbMin[3],
        // float aabbMax[3].
        static bool ReadHeightGrids(Walker walker, EhfParsedBody body, out string error)
        {
            error = string.Empty;
            if (!walker.U32(out uint count))
            {
                error = "850A0 count: " + walker.Error;
                return false;
            }
            // Same 10000 limit as the zone count.
            if (count > 10000)
            {
                error = "850A0 count implausible";
                return false;
            }

            for (uint i = 0; i < count; i++)
            {
                if (!walker.F32(out _) || !walker.F32(out _)
                    || !walker.U32(out uint subX) || !walker.U32(out uint subZ))
                {
                    error = "850A0 entry header: " + walker.Error;
                    return false;
                }
                // Each dimension is capped at 1024, which bounds the skip below to 1024 * 1024 *
                // 160 bytes.
                if (subX > 1024 || subZ > 1024)
                {
                    error = "850A0 sub dims implausible";
                    return false;
                }
                // 160 bytes is 40 four-byte floats per sub cell. For example, subX 2 and subZ 3
                // skip 6 * 160 = 960 bytes.
                if (!walker.Skip((long)subX * subZ * 160))
                {
                    error = "850A0 grid: " + walker.Error;
                    return false;
                }

                // Only the bounding box is kept; the two origin floats and the height samples are
                // discarded.
                EhfBackgroundPatch patch = new EhfBackgroundPatch();
                for (int axis = 0; axis < 3; axis++)
                {
                    // These failures set error without the walker's detail text.
                    if (!walker.F32(out float v)) { error = "850A0 aabb min"; return false; }
                    patch.AabbMin[axis] = v;
                }
                for (int axis = 0; axis < 3; axis++)
                {
                    if (!walker.F32(out float v)) { error = "850A0 aabb max"; return false; }
                    patch.AabbMax[axis] = v;
                }
                // Patches are added in file order, so index i here matches run i in
                // ReadPageTables.
                body.BackgroundPatches.Add(patch);
            }
            return true;
        }

        // Every .tex blob that follows is a weight mask.
        static bool ReadWeightMasks(Walker walker, EhfParsedBody body, out string error)
        {
            error = string.Empty;
            // Reading stops at the first word that is not TexMagic, or when fewer than 4 body
            // bytes remain, so a body with zero masks is valid.
            while (walker.Position + 4 <= walker.Length && walker.PeekU32(walker.Position) == TexMagic)
            {
                int at = walker.Position;
                // Width, height and pixel format are peeked at header offsets 16, 20 and 24
                // without advancing; the walker moves only in SkipTexBlob below.
                var tex = new EhfPaintResource
                {
                    Width = walker.PeekU32(at + 16),
                    Height = walker.PeekU32(at + 20),
                    PixelFormat = walker.PeekU32(at + 24),
                };
                // mt is the header word at offset 32, the distance from the blob start to its
                // pixels or to its length word.
                uint mt = walker.PeekU32(at + 32);
                // PF 98 only: the stub form's pixels sit right behind the header.
                if (tex.PixelFormat == 98)
                {
                    long offSmall = at + (long)mt;
                    // Two bytes per pixel: a 64 x 64 mask copies 8192 bytes, starting mt bytes
                    // after the blob start.
                    long sizeSmall = (long)tex.Width * tex.Height * 2;
                    // A mask whose pixels would run past the body is still added, only without
                    // Data; the skip that follows then fails on the same end offset.
                    if (offSmall + sizeSmall <= walker.Length)
                    {
                        tex.Data = walker.Slice((int)offSmall, (int)sizeSmall);
                    }
                }
                body.WeightMasks.Add(tex);

                // Full header form: the header is header-only and the pixels follow.
                // Stub form: the pixels sit right behind the header and the blob's
                // length is derived from the format = mt + w*h*2.
                if (!SkipTexBlob(walker, fable3: false))
                {
                    error = "weight mask: " + walker.Error;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads exactly two blobs through SkipFable3Blob, which advances the walker past each one;
        /// only PF 98 blobs get their pixels copied into Data.
        /// </summary>
        static bool ReadFable3WeightMasks(Walker walker, EhfParsedBody body, out string error)
        {
            error = string.Empty;
            // Two Fable 3 mask blobs.
            for (int i = 0; i < 2; i++)
            {
                if (!SkipFable3Blob(walker, out EhfTexBlob blob))
                {
                    error = "weight mask: " + walker.Error;
                    return false;
                }
                var tex = new EhfPaintResource
                {
                    Width = (uint)blob.Width,
                    Height = (uint)blob.Height,
                    PixelFormat = (uint)blob.PixelFormat,
                };
                // Computed in long, so width * height * 2 cannot overflow before the bound check.
                long size = (long)tex.Width * tex.Height * 2;
                // blob.Data and blob.End are both absolute file offsets, so they compare directly.
                if (tex.PixelFormat == 98 && blob.Data + size <= blob.End)
                {
                    // Subtracting walker.Base turns the absolute pixel offset back into the
                    // body-relative offset that Slice expects.
                    tex.Data = walker.Slice(blob.Data - walker.Base, (int)size);
                }
                body.WeightMasks.Add(tex);
            }
            return true;
        }

        // u32 count, then per entry three NUL-terminated strings (<=256), the base
        // scale float, the material-flags u32, the base weight float, three more
        // strings, then the three trailing floats.
        static bool ReadLodPalette(Walker walker, EhfParsedBody body, out string error)
        {
            error = string.Empty;
            if (!walker.U32(out uint count))
            {
                error = "LOD count read: " + walker.Error;
                return false;
            }
            // More than 200 entries is rejected as corrupt.
            if (count > 200)
            {
                error = "LOD count implausible";
                return false;
            }

            for (uint i = 0; i < count; i++)
            {
                var lod = new EhfLodEntry();
                // Strings fill slots 0-2 here and slots 3-5 after the three scalars, following
                // file order.
                for (int s = 0; s < 3; s++)
                {
                    // Each string may hold at most 255 characters before its NUL.
                    if (!walker.NullString(out string str))
                    {
                        error = $"LOD[{i}].str[{s}]: {walker.Error}";
                        return false;
                    }
                    lod.Strings[s] = str;
                }
                // These scalar failures set error without the walker's detail text.
                if (!walker.F32(out float baseScale)) { error = "LOD base scale"; return false; }
                lod.BaseTileScale = baseScale;
                if (!walker.U32(out uint flags)) { error = "LOD material flags"; return false; }
                lod.MaterialFlags = flags;
                if (!walker.F32(out float baseWeight)) { error = "LOD base weight"; return false; }
                lod.BaseIntensity = baseWeight;
                for (int s = 3; s < 6; s++)
                {
                    if (!walker.NullString(out string str))
                    {
                        error = $"LOD[{i}].str[{s}]: {walker.Error}";
                        return false;
                    }
                    lod.Strings[s] = str;
                }
                if (!walker.F32(out float detailScale)
                    || !walker.F32(out float detailIntensity)
                    || !walker.F32(out float trailing))
                {
                    error = "LOD trailing floats";
                    return false;
                }
                lod.DetailTileScale = detailScale;
                lod.DetailIntensity = detailIntensity;
                // The third trailing float is stored as read.
                lod.TrailingUnused = trailing;
                body.Lods.Add(lod);
            }
            return true;
        }

        // u32 count, then per entry a .tex blob of at least 96 bytes; a PF 99 entry
        // is decoded as the splat index map.
        static bool ReadPaintResources(Walker walker, EhfParsedBody body, out string error)
        {
            error = string.Empty;
            if (!walker.U32(out uint count))
            {
                error = "85DB0 count: " + walker.Error;
                return false;
            }
            // More than 32 resources is rejected as corrupt.
            if (count > 32)
            {
                error = "85DB0 count implausible";
                return false;
            }

            for (uint i = 0; i < count; i++)
            {
                // Makes sure the header fields peeked below lie inside the body.
                if (!walker.Need(96))
                {
                    error = $"85DB0 tex[{i}]: {walker.Error}";
                    return false;
                }
                int at = walker.Position;
                var tex = new EhfPaintResource
                {
                    Width = walker.PeekU32(at + 16),
                    Height = walker.PeekU32(at + 20),
                    PixelFormat = walker.PeekU32(at + 24),
                };
                body.PaintResources.Add(tex);

                // The decoder gets the absolute blob offset, the body bytes left from that point
                // and the Fable 2 title. On success, the decoded index map and its size replace
                // the header values.
                if (tex.PixelFormat == 99
                    && Engine_EhfSplat.TryDecodePf99SplatMap(
                        walker.Data, walker.Base + at, walker.Length - at,
                        Engine_Title.Fable2, out byte[]? indices, out int sw, out int sh, out _))
                {
                    tex.Data = indices;
                    tex.Width = (uint)sw;
                    tex.Height = (uint)sh;
                    // A later PF 99 resource overwrites the body's splat map, so the last one
                    // decoded successfully is the one kept.
                    body.SplatIndices = indices;
                    body.SplatWidth = (uint)sw;
                    body.SplatHeight = (uint)sh;
                }
                // The walker advances only here, after any decode, so at still points at the blob
                // start above.
                if (!SkipTexBlob(walker, fable3: false))
                {
                    error = $"85DB0 tex[{i}]: {walker.Error}";
                    return false;
                }
            }
            return true;
        }

        static bool ReadFable3PaintResources(Walker walker, EhfParsedBody body, out string error)
        {
            error = string.Empty;
            if (!walker.U32(out uint count))
            {
                error = "85DB0 count: " + walker.Error;
                return false;
            }
            if (count > 32)
            {
                error = "85DB0 count implausible";
                return false;
            }

            for (uint i = 0; i < count; i++)
            {
                // Captured before the skip, so the decoder gets the blob start including its
                // 4-byte lead word.
                int at = walker.Position;
                if (!SkipFable3Blob(walker, out EhfTexBlob blob))
                {
                    error = $"85DB0 tex[{i}]: {walker.Error}";
                    return false;
                }
                var tex = new EhfPaintResource
                {
                    Width = (uint)blob.Width,
                    Height = (uint)blob.Height,
                    PixelFormat = (uint)blob.PixelFormat,
                };
                body.PaintResources.Add(tex);

                // Same decode as in ReadPaintResources but with the Fable 3 title; no separate
                // skip is needed because SkipFable3Blob has already advanced the walker.
                if (tex.PixelFormat == 99
                    && Engine_EhfSplat.TryDecodePf99SplatMap(
                        walker.Data, walker.Base + at, walker.Length - at,
                        Engine_Title.Fable3, out byte[]? indices, out int sw, out int sh, out _))
                {
                    tex.Data = indices;
                    tex.Width = (uint)sw;
                    tex.Height = (uint)sh;
                    body.SplatIndices = indices;
                    body.SplatWidth = (uint)sw;
                    body.SplatHeight = (uint)sh;
                }
            }
            return true;
        }

        // A u32 W + u32 H, W*H cells - each an AABB (origin, extent) and a u32 layer
        // count; each layer a u32 material, a u32 name index, two tile floats, then
        // four (byte Texture_Index, byte Blend_Index) pairs.
        static bool ReadChunkGrid(Walker walker, EhfParsedBody body, out string error)
        {
            error = string.Empty;
            if (!walker.U32(out uint width) || !walker.U32(out uint height))
            {
                error = "chunk grid W/H: " + walker.Error;
                return false;
            }
            // Each side must be 1 to 256, so there are at most 65536 cells.
            if (width == 0 || height == 0 || width > 256 || height > 256)
            {
                error = $"chunk grid implausible: {width}x{height}";
                return false;
            }
            body.ChunkWidth = width;
            body.ChunkHeight = height;

            // Kept in long so the cell loop count cannot overflow.
            long total = (long)width * height;
            for (long i = 0; i < total; i++)
            {
                var chunk = new EhfChunk();
                // Six floats per cell: three for Origin, then three for Extent.
                for (int axis = 0; axis < 3; axis++)
                {
                    if (!walker.F32(out float v)) { error = "chunk origin: " + walker.Error; return false; }
                    chunk.Origin[axis] = v;
                }
                for (int axis = 0; axis < 3; axis++)
                {
                    if (!walker.F32(out float v)) { error = "chunk extent: " + walker.Error; return false; }
                    chunk.Extent[axis] = v;
                }
                if (!walker.U32(out uint layerCount)) { error = "chunk layer count: " + walker.Error; return false; }
                // Up to 32 layers per cell, each 24 bytes: two u32 words, two floats and four byte
                // pairs.
                if (layerCount > 32)
                {
                    error = $"chunk[{i}] layer count implausible: {layerCount}";
                    return false;
                }

                for (uint slot = 0; slot < layerCount; slot++)
                {
                    var layer = new EhfChunkLayer();
                    if (!walker.U32(out uint material)) { error = "layer material_idx"; return false; }
                    if (!walker.U32(out uint name)) { error = "layer name_idx"; return false; }
                    if (!walker.F32(out float uv0)) { error = "layer uv0"; return false; }
                    if (!walker.F32(out float uv1)) { error = "layer uv1"; return false; }
                    layer.MaterialIndex = material;
                    layer.NameIndex = name;
                    layer.TileU = uv0;
                    layer.TileV = uv1;
                    // The mask scale: 16 over the named paint resource's dims.
                    if (name < body.PaintResources.Count)
                    {
                        EhfPaintResource maskDim = body.PaintResources[(int)name];
                        // A zero dimension or an out-of-range index leaves the scale at
                        // EhfChunkLayer's initial value and never divides by zero.
                        if (maskDim.Width > 0) layer.MaskScaleU = 16.0f / maskDim.Width;
                        if (maskDim.Height > 0) layer.MaskScaleV = 16.0f / maskDim.Height;
                    }
                    // Pre-interleaved (Index, Blend) pairs - never a separate block.
                    for (int pair = 0; pair < 4; pair++)
                    {
                        // Index and blend bytes alternate in the file, four of each per layer.
                        if (!walker.U8(out byte index)) { error = "layer idx"; return false; }
                        if (!walker.U8(out byte blend)) { error = "layer blend"; return false; }
                        layer.TextureIndex[pair] = index;
                        layer.Blend[pair] = blend;
                    }
                    chunk.Layers.Add(layer);
                }
                body.Chunks.Add(chunk);
            }
            return true;
        }

        // A flag byte, then per background patch a u32 sub count and that many
        // (parent page, manifest index) u32 pairs.
        static bool ReadPageTables(Walker walker, EhfParsedBody body, uint backgroundCount, bool fable3, out string error)
        {
            error = string.Empty;
            // The flag byte is read and discarded.
            if (!walker.U8(out byte _)) // final flag
            {
                error = "final flag";
                return false;
            }
            for (uint i = 0; i < backgroundCount; i++)
            {
                if (!walker.U32(out uint subCount))
                {
                    error = "final sub_count";
                    return false;
                }
                // Runs longer than 0xffff are rejected; the long product below keeps subCount * 8
                // exact.
                if (subCount > 0xffff)
                {
                    error = "final sub_count implausible";
                    return false;
                }
                // Checked before any peek, so every pair read below lies inside the body.
                if (!walker.Need((long)subCount * 8))
                {
                    error = "final sub data";
                    return false;
                }
                // Pairs are stored only when a background patch with this index exists; otherwise
                // the run is skipped.
                if (i < (uint)body.BackgroundPatches.Count)
                {
                    List<(uint Parent, uint Child)> pages = body.BackgroundPatches[(int)i].Pages;
                    for (uint j = 0; j < subCount; j++)
                    {
                        // Pairs are peeked by offset, so the walker stays at the run start until
                        // the Skip below. Example: a Fable 3 pair stored as (10, 20) becomes (14,
                        // 16); in uint arithmetic a second word below 4 wraps around.
                        int at = walker.Position + (int)j * 8;
                        // Fable 3 stores the first word 4 lower and the second 4 higher.
                        pages.Add(fable3 ? (walker.PeekU32(at) + Fable3LengthWord, walker.PeekU32(at + 4) - Fable3LengthWord) : (walker.PeekU32(at), walker.PeekU32(at + 4)));
                    }
                }
                // Its result can go unchecked because Need has already confirmed that the run
                // fits.
                walker.Skip((long)subCount * 8);
            }
            return true;
        }

        // Skip a .tex resource blob. Header-present form: the length word at mt + 4,
        // the blob ends at mt + 8 + length. PF 98 stub form: no length word, the
        // pixels (w*h*2 bytes) sit at mt. Fable 3 blobs go through SkipFable3Blob.
        static bool SkipTexBlob(Walker walker, bool fable3)
        {
            // Fable 3 blobs use another header form, and their extent comes from
            // TryReadFable3Blob.
            if (fable3)
            {
                return SkipFable3Blob(walker, out _);
            }

            int at = walker.Position;
            // 96 bytes covers the header words peeked below.
            if (!walker.Need(96))
            {
                return false;
            }
            uint magic = walker.PeekU32(at);
            if (magic != TexMagic)
            {
                walker.Error = $"bad .tex magic 0x{magic:x} at body 0x{at:x}";
                return false;
            }
            uint pixelFormat = walker.PeekU32(at + 24);
            uint mt = walker.PeekU32(at + 32);
            // An mt above 256 is rejected, which also keeps the length word small enough for the
            // Need check below.
            if (mt > 256)
            {
                walker.Error = $"implausible mt 0x{mt:x} in .tex at body 0x{at:x}";
                return false;
            }
            // Makes sure the length word at mt + 4 lies inside the body before it is peeked.
            if (!walker.Need(mt + 8u))
            {
                return false;
            }
            long end;
            if (pixelFormat == 98)
            {
                uint width = walker.PeekU32(at + 16);
                uint height = walker.PeekU32(at + 20);
                // Example: mt 96 on a 32 x 32 PF 98 blob gives end = at + 96 + 2048.
                end = at + mt + (long)width * height * 2; // stub form: no length word
            }
            else
            {
                uint length = walker.PeekU32(at + (int)mt + 4);
                // Example: mt 96 with a length word of 1000 gives end = at + 1104; the sum is
                // long, so a huge length cannot wrap.
                end = at + mt + 8 + length; // header-present form
            }
            if (end > walker.Length)
            {
                walker.Error = $"tex blob overruns body (pf={pixelFormat} end={end} body={walker.Length})";
                return false;
            }
            // Only a successful skip moves the walker; a failure leaves Position at the blob
            // start.
            walker.Position = (int)end;
            return true;
        }

        static bool SkipFable3Blob(Walker walker, out EhfTexBlob blob)
        {
            // Passes absolute file offsets: the blob start, and the body end as the limit.
            if (!TryReadFable3Blob(
                    walker.Data, walker.Base + walker.Position, walker.Base + walker.Length, out blob,
                    out string error))
            {
                // The appended position is body-relative, unlike the absolute offset inside the
                // inner message.
                walker.Error = $"{error} (body 0x{walker.Position:x})";
                return false;
            }
            // Converts the absolute end back into a body-relative position.
            walker.Position = (int)(blob.End - walker.Base);
            return true;
        }

        /// <summary>
        /// One Fable 3 .tex blob: a 4-byte lead word, then the .tex header read by
        /// <see cref="TryReadFable3Tex"/> - <see cref="EhfTexBlob.End"/> is the
        /// blob's END, so the next sits straight after.
        /// </summary>
        public static bool TryReadFable3Blob(byte[] data, long at, long limit, out EhfTexBlob blob, out string error)
            => TryReadFable3Tex(data, at + 4, limit, out blob, out error);

        /// <summary>One Fable 3 version-4 .tex header at <paramref name="at"/>, its payload
        /// right behind the header.</summary>
        public static bool TryReadFable3Tex(byte[] data, long at, long limit, out EhfTexBlob blob, out string error)
        {
            blob = null!;
            error = string.Empty;
            // Clamping the limit to the array length keeps the header copy and the end check
            // inside data.
            limit = Math.Min(limit, data.Length);
            // A Fable 3 header is 92 bytes, so fewer bytes than that before the limit fails here.
            if (at < 0 || at + 92 > limit)
            {
                error = $"tex header past the end at 0x{at:x}";
                return false;
            }
            var headBytes = new byte[92];
            // The header is copied into its own 92-byte array for TexHeader to check and parse.
            Buffer.BlockCopy(data, (int)at, headBytes, 0, headBytes.Length);
            if (!TexHeader.IsFable3Header(headBytes))
            {
                error = $"bad .tex magic 0x{ReadU32(headBytes, 0):x} at 0x{at:x}";
                return false;
            }
            // Only version 4 is accepted; a header that parses with another version reports that
            // version number.
            if (!TexHeader.TryParse(headBytes, out TexHeader? h, out string parseError) || h!.Version != 4)
            {
                error = $"bad v4 .tex header at 0x{at:x}: {(parseError.Length > 0 ? parseError : $"version {h.Version}")}";
                return false;
            }
            // The payload starts straight after the header, so the blob ends HeaderSize +
            // PayloadSize bytes after at.
            long end = at + h.HeaderSize + (uint)h.PayloadSize;
            if (end > limit)
            {
                error = $"tex blob overruns (pf={h.PixelFormat} end=0x{end:x} limit=0x{limit:x})";
                return false;
            }
            // Header and Data are stored as int absolute offsets, while End stays long.
            blob = new EhfTexBlob
            {
                Header = (int)at,
                Width = h.Width,
                Height = h.Height,
                PixelFormat = h.PixelFormat,
                Flags = h.Flags,
                Data = (int)at + h.HeaderSize,
                End = end,
            };
            return true;
        }

        static bool HasMagic(byte[] ehf)
        {
            // Each byte is compared with a character's code, so the magic is matched as ASCII;
            // callers check the length first.
            for (int i = 0; i < Magic.Length; i++)
            {
                if (ehf[i] != Magic[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Big-endian: bytes 00 00 01 00 give 256.
        /// </summary>
        static uint ReadU32(byte[] data, int at) =>
            (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]);

        /// <summary>
        /// A bounds-checked cursor over the body. Position is relative to Base, and each failed
        /// read sets Error and returns false without moving.
        /// </summary>
        sealed class Walker
        {
            public Walker(byte[] data, int baseOffset, int length)
            {
                Data = data;
                Base = baseOffset;
                Length = length;
            }

            public byte[] Data { get; }
            /// <summary>
            /// Absolute offset of the body within Data; reads, peeks and slices add it to their
            /// body-relative offsets.
            /// </summary>
            public int Base { get; }
            public int Length { get; }
            public int Position { get; set; }
            /// <summary>
            /// Holds the message of the last failed read, which callers prefix with their section
            /// name.
            /// </summary>
            public string Error { get; set; } = string.Empty;

            // NUL-terminated string of at most maxLength bytes incl. the NUL.
            public bool NullString(out string value, int maxLength = 256)
            {
                value = string.Empty;
                int at = Position;
                int end = at;
                // Stops at a NUL, at the body end, or after maxLength bytes, whichever comes
                // first.
                while (end < Length && end < at + maxLength && Data[Base + end] != 0)
                {
                    end++;
                }
                // Fails when no NUL was found; with the default of 256, the NUL must lie at most
                // 255 bytes after the start.
                if (end >= Length || end == at + maxLength)
                {
                    Error = $"null string overrun at 0x{Position:x}";
                    return false;
                }
                value = Encoding.ASCII.GetString(Data, Base + at, end - at);
                // Steps past the NUL, so the next read starts at the following byte.
                Position = end + 1;
                return true;
            }

            public bool Need(long count)
            {
                // Long arithmetic, so a large count cannot wrap into a passing check.
                if (Position + count > Length)
                {
                    Error = $"out of body at 0x{Position:x} " +
                            $"(needed {count}, have {Length - Position})";
                    return false;
                }
                return true;
            }

            public bool U32(out uint value)
            {
                value = 0;
                if (!Need(4)) return false;
                value = PeekU32(Position);
                Position += 4;
                return true;
            }

            public bool F32(out float value)
            {
                value = 0;
                if (!U32(out uint bits)) return false;
                // Reinterprets the bits of the big-endian word as an IEEE single.
                value = BitConverter.Int32BitsToSingle((int)bits);
                return true;
            }

            public bool U8(out byte value)
            {
                value = 0;
                if (!Need(1)) return false;
                value = Data[Base + Position];
                Position += 1;
                return true;
            }

            public bool Skip(long count)
            {
                if (!Need(count)) return false;
                // The cast is exact because Need bounds count to the bytes left in the body.
                Position += (int)count;
                return true;
            }

            /// <summary>
            /// at is body-relative; adding Base gives the absolute position for ReadU32.
            /// </summary>
            public uint PeekU32(int at) => Engine_EhfBody.ReadU32(Data, Base + at);

            public byte[] Slice(int at, int count)
            {
                var data = new byte[count];
                // at is body-relative, like the peek offsets.
                Buffer.BlockCopy(Data, Base + at, data, 0, count);
                return data;
            }
        }
    }
}
