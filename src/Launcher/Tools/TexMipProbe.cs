using System;
using System.IO;
using System.Linq;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Textures;
using Godot;

namespace Peldelix.Launcher.Tools;

/// <summary>
/// Dumps the mip chain a texture ships with as PNGs, and re-encodes smaller
/// tail levels from the last shipped one, so you can check by looking at the
/// pixels whether the file's own mip levels are usable.
///
/// Run with PELDELIX_TEX_DUMP set to a directory OUTSIDE the repo.
/// </summary>
public partial class TexMipProbe : Node
{
    [Export] public string TexturePath { get; set; } = string.Empty;

    // =========================================================================
    // PELDELIX_TEX=<name substring>   PELDELIX_TEX_DUMP=<dir>
    // =========================================================================
    public override void _Ready()
    {
        string dump = OS.GetEnvironment("PELDELIX_TEX_DUMP");
        // OS.GetEnvironment gives an empty string for an unset variable, so this check covers both
        // unset and empty.
        if (dump.Length == 0)
        {
            GD.Print("set PELDELIX_TEX_DUMP to a directory OUTSIDE the repo.");
            GetTree().Quit(1);
            return;
        }

        string wanted;
        using BnkFileSystem fs = BnkFileSystem.Mount(Engine_GameData.Resolve(), true);

        // PELDELIX_TEX overrides the inspector value, so the probe can be pointed
        // at another texture without rebuilding.
        wanted = OS.GetEnvironment("PELDELIX_TEX");
        // An empty pattern matches every .tex. List mode then shows the first 40 by path, and dump
        // mode takes the alphabetically first.
        if (wanted.Length == 0)
            wanted = TexturePath;

        if (OS.GetEnvironment("PELDELIX_TEX_LIST") == "1")
        {
            // =================================================================
            // Inventory mode: PELDELIX_TEX_LIST=1 prints, for up to 40 matching
            // .tex files, what each decodes to and whether it ships a mip tail.
            // =================================================================
            foreach (BnkFile t in fs.EnumerateAllFiles()
                                    .Where(f => f.VirtualPath.EndsWith(
                                        ".tex", StringComparison.OrdinalIgnoreCase))
                                    .Where(f => wanted.Length == 0
                                             || f.VirtualPath.Contains(
                                                 wanted, StringComparison.OrdinalIgnoreCase))
                                    .OrderBy(f => f.VirtualPath, StringComparer.OrdinalIgnoreCase)
                                    .Take(40))
            {
                // Any exception shrinks to its type name, so one bad file does not stop the
                // listing.
                string desc = "unreadable";
                try
                {
                    desc = Engine_TexData.TryDecode(t.ReadAllBytes(), out TexSurface ts, out string why)
                         ? $"{ts.Width}x{ts.Height} {ts.Format} {ts.MipLevels}/{Engine_TexImage.FullChainLength(ts.Width, ts.Height)} levels"
                            + (ts.MipLevels > 1 ? "  <- gets a tail" : "")
                         : why;
                }
                catch (Exception e) { desc = e.GetType().Name; }
                GD.Print($"[tex] {desc,-46} {t.VirtualPath}");
            }
            GetTree().Quit(0);
            return;
        }

        // Sorting before FirstOrDefault makes the choice repeatable when several paths contain the
        // pattern.
        BnkFile file = fs.EnumerateAllFiles()
            .Where(f => f.VirtualPath.EndsWith(".tex", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.VirtualPath, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(f => wanted.Length == 0
                              || f.VirtualPath.Contains(wanted, StringComparison.OrdinalIgnoreCase));
        if (file is null)
        {
            GD.Print($"no .tex matching '{wanted}'");
            GetTree().Quit(1);
            return;
        }

        byte[] data = file.ReadAllBytes();
        TexHeader.TryParse(data, out TexHeader header, out _);

        if (!Engine_TexData.TryDecode(data, out TexSurface tex, out string fail))
        {
            GD.Print($"{file.VirtualPath}: {fail}");
            GetTree().Quit(1);
            return;
        }

        Directory.CreateDirectory(dump);
        string stem = Path.GetFileNameWithoutExtension(file.VirtualPath);
        GD.Print($"[tex] {file.VirtualPath}");
        GD.Print($"[tex] {tex.Width}x{tex.Height} {tex.Format}, "
                 + $"{tex.MipLevels} shipped levels, {tex.Data.Length:N0} bytes, "
                 + $"full chain would be {Engine_TexImage.FullChainLength(tex.Width, tex.Height)}");

        // ---------------------------------------------------------------
        // Walk the SHIPPED chain. Each level is copied out of the buffer and
        // handed to Image still compressed, so Image.Decompress() does the
        // work and no colour data is resampled along the way.
        // ---------------------------------------------------------------
        Image.Format fmt = Engine_TexImage.ToGodotFormat(tex.Format);
        // Levels are packed back to back from offset 0, largest first. After the loop, w and h are
        // one halving below the last shipped level, and the tail probe starts there. Example:
        // 256x64 with 3 levels gives 256x64, 128x32, 64x16, then w=32, h=8.
        int w = tex.Width, h = tex.Height, offset = 0;
        Image last = null;
        for (int level = 0; level < tex.MipLevels; level++)
        {
            int bytes = BlockBytes(w, h, tex.Format);
            // A short buffer ends the walk instead of reading past the end. last keeps the
            // previous good level.
            if (offset + bytes > tex.Data.Length)
            {
                GD.Print($"[tex] level {level} runs past the buffer");
                break;
            }

            var slice = new byte[bytes];
            Buffer.BlockCopy(tex.Data, offset, slice, 0, bytes);

            var image = Image.CreateFromData(w, h, false, fmt, slice);
            image.Decompress();
            Save(image, Path.Combine(dump, $"{stem}_shipped{level}_{w}x{h}.png"));

            // Describe the header's record for this level, if it has one.
            string offsets = level < header.LevelOffsets.Length && header.LevelOffsets[level] > 0
                ? Engine_TexPlanes.DescribeRecord(data, header.LevelOffsets[level])
                : "(no offset)";
            GD.Print($"[tex] shipped level {level}: {w}x{h} at +{offset}, {bytes} bytes | {offsets}");

            last = image;
            offset += bytes;
            // Halving is clamped at 1 so non-square chains keep going, e.g. 8x2, 4x1, 2x1, 1x1.
            w = Math.Max(1, w / 2);
            h = Math.Max(1, h / 2);
        }
        // No level fit in the buffer, so there is nothing to shrink from.
        if (last == null) { GetTree().Quit(1); return; }

        // Optional: re-encode each tail plane from its larger plane and write
        // PNGs tagged _OURS next to the shipped ones, to compare a fresh bake
        // with the file's own chain.
        // Needs PELDELIX_TEX_VALIDATE=1 - it is not on the normal decode path.
        if (OS.GetEnvironment("PELDELIX_TEX_VALIDATE") == "1")
        {
            int ew = tex.Width, eh = tex.Height, eoffset = 0;
            // Each pass bakes level+1 from level, so only sizes that also ship get an _OURS image
            // to compare against.
            for (int level = 0; level + 1 < tex.MipLevels; level++)
            {
                int bytes = BlockBytes(ew, eh, tex.Format);
                if (eoffset + bytes > tex.Data.Length)
                    break;
                var slice = new byte[bytes];
                Buffer.BlockCopy(tex.Data, eoffset, slice, 0, bytes);

                var image = Image.CreateFromData(ew, eh, false, fmt, slice);
                image.Decompress();
                // The encoder is only ever given Rgba8 bytes here. Resize can change the format
                // again, hence the second check.
                if (image.GetFormat() != Image.Format.Rgba8)
                    image.Convert(Image.Format.Rgba8);

                int nw = Math.Max(1, ew / 2), nh = Math.Max(1, eh / 2);
                image.Resize(nw, nh, Image.Interpolation.Lanczos);
                if (image.GetFormat() != Image.Format.Rgba8)
                    image.Convert(Image.Format.Rgba8);

                byte[] encoded = Engine_BcEncoder.Encode(image.GetData(), nw, nh, tex.Format);
                // A null result skips the image, but eoffset and the size still advance so later
                // levels stay aligned.
                if (encoded != null)
                {
                    var ours = Image.CreateFromData(nw, nh, false,
                        Engine_TexImage.ToGodotFormat(tex.Format), encoded);
                    ours.Decompress();
                    Save(ours, Path.Combine(dump, $"{stem}_v{level + 1}_{nw}x{nh}_OURS.png"));
                }

                eoffset += bytes;
                ew = nw; eh = nh;
            }
            GD.Print($"[tex] validation images written for {tex.MipLevels - 1} levels");
        }

        // ---------------------------------------------------------------
        // Is the tail actually usable?
        //
        // Shrink the last good level step by step down to 1x1, re-encode each
        // size and dump both the resized and the round-tripped image.
        // ---------------------------------------------------------------
        int tw = Math.Max(1, w), th = Math.Max(1, h);
        // Each pass writes _a_resized before encoding and _b_encoded after, so the pair differs
        // only by the encoder. It stops at 1x1 or when the encoder returns null.
        while (true)
        {
            // Every size is resized from a copy of the last shipped level, not from the previous
            // step, and last itself is never altered.
            Image t = (Image)last.Duplicate(false);
            t.Resize(tw, th, Image.Interpolation.Lanczos);
            Save(t, Path.Combine(dump, $"{stem}_tail_{tw}x{th}_a_resized.png"));

            if (t.GetFormat() != Image.Format.Rgba8)
                t.Convert(Image.Format.Rgba8);

            byte[] encoded = Engine_BcEncoder.Encode(t.GetData(), tw, th, tex.Format);
            // -1 marks a null encode. The expected size comes from BlockBytes for comparison.
            GD.Print($"[tex] tail {tw}x{th}: {(encoded?.Length ?? -1)} bytes "
                     + $"(expected {BlockBytes(tw, th, tex.Format)})");

            if (encoded == null)
                break;

            var e = Image.CreateFromData(tw, th, false,
                Engine_TexImage.ToGodotFormat(tex.Format), encoded);
            e.Decompress();
            Save(e, Path.Combine(dump, $"{stem}_tail_{tw}x{th}_b_encoded.png"));

            // Tested after writing, so the 1x1 level is still saved.
            if (tw == 1 && th == 1)
                break;
            tw = Math.Max(1, tw / 2);
            th = Math.Max(1, th / 2);
        }

        GD.Print($"[tex] wrote to {dump}");
        GetTree().Quit(0);
    }

    // Images narrower than 64 pixels are scaled up with nearest filtering so
    // they can be inspected next to the larger levels.
    private static void Save(Image image, string path)
    {
        // The copy keeps the caller's image unscaled. The shipped loop hands that same image on as
        // last.
        Image dup = (Image)image.Duplicate(false);
        if (dup.IsCompressed()) dup.Decompress();
        if (dup.GetWidth() < 64)
        {
            // Integer factor, applied to both sides to keep the aspect ratio. Width 10 gives k=6
            // (60 wide), width 1 gives 64, and 64 or more is left as is.
            int k = Math.Max(1, 64 / Math.Max(1, dup.GetWidth()));
            dup.Resize(dup.GetWidth() * k, dup.GetHeight() * k, Image.Interpolation.Nearest);
        }
        dup.SavePng(path);
    }

    // Bc3 and Bc5: 16 bytes per 4x4 block; every other format: 8.
    private static int BlockBytes(int width, int height, TexSurfaceFormat format)
    {
        // Sizes round up to whole 4x4 blocks. 6x2 is 2x1 blocks, so 16 bytes at 8 per block, and
        // 256x64 is 64x16 blocks, so 8192 bytes.
        int blocks = Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4);
        return blocks * (format is TexSurfaceFormat.Bc3 or TexSurfaceFormat.Bc5 ? 16 : 8);
    }
}
