/*
 * Turns mod images named "*.tex.png" into game textures and registers each one as a virtual file
 * in the mounted filesystem. Apply walks the overlays in the order given. Each overlay is read
 * either from its package archive or, failing that, from its asset folder. Both branches derive a
 * target path the same way and pass the bytes to TryConvert, which decodes the PNG, picks a
 * texture format and encodes it. Every attempt, failed or not, yields an ImageConversion record,
 * and Describe turns a record into one report line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Textures;

namespace Peldelix.Mods;

/// <summary>
/// Result of one conversion attempt; Error stays empty on success, and Width, Height and Format are
/// only filled in when TryConvert succeeds.
/// </summary>
public sealed class ImageConversion
{
    public string Target = string.Empty;
    public string Mod = string.Empty;
    public int Width;
    public int Height;
    public TexSurfaceFormat Format;
    public string Error = string.Empty;

    public bool Ok => Error.Length == 0;
}

public static class ModImageOverlays
{
    public const string Suffix = ".tex.png";

    public static List<ImageConversion> Apply(BnkFileSystem mounted, IReadOnlyList<ModOverlay> overlays)
    {
        var conversions = new List<ImageConversion>();
        foreach (var overlay in overlays)
        {
            // ResolveOverlays sets both fields to the package path, so either field gives the same
            // source there.
            var source = !string.IsNullOrEmpty(overlay.PackagePath) ? overlay.PackagePath : overlay.AssetRoot;

            // Only an existing file that Engine_Title accepts as a mod package takes this branch;
            // anything else falls through to the folder walk below.
            if (File.Exists(source) && Engine_Title.IsModPackagePath(source))
            {
                // A package that cannot be opened is skipped without adding any conversion record.
                if (!F2ModPackage.TryOpen(source, out var package, out _) || package == null)
                {
                    continue;
                }

                // The package is disposed once all its entries are read; the converted bytes live
                // in the closure passed to AddVirtualFile, so that lambda does not depend on the
                // open package.
                using (package)
                {
                    foreach (var entry in package.Entries)
                    {
                        if (!entry.Path.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        byte[] png;
                        try
                        {
                            png = package.ReadEntryBytes(entry);
                        }
                        catch (Exception ex)
                        {
                            // The target path is not derived yet, so a failed read is reported
                            // under the raw entry path.
                            conversions.Add(new ImageConversion { Target = entry.Path, Mod = overlay.Name, Error = ex.Message });
                            continue;
                        }

                        var normalized = ModLoadOrder.Normalize(entry.Path.Replace('\\', '/').TrimStart('/').StartsWith("files/", StringComparison.OrdinalIgnoreCase)
                            ? entry.Path.Replace('\\', '/').TrimStart('/')["files/".Length..]
                            : entry.Path.Replace('\\', '/').TrimStart('/'));
                        // Cutting the last four characters drops ".png" and keeps ".tex", so
                        // "ui/icon.tex.png" registers as "ui/icon.tex".
                        var target = normalized[..^".png".Length];
                        var conversion = new ImageConversion { Target = target, Mod = overlay.Name };
                        if (!TryConvert(png, out var tex, conversion))
                        {
                            conversions.Add(conversion);
                            continue;
                        }

                        // The record is added before mounting, so successes and failures both
                        // appear in the returned list.
                        conversions.Add(conversion);
                        // The "<image:" source label is what ModIndex.Build later sees as the
                        // archive path; it does not start with "<rows:", so these files are
                        // classed as override or addition there.
                        mounted.AddVirtualFile(
                            target,
                            "<image:" + target + ">",
                            tex.Length,
                            () => tex,
                            overlay.Name);
                    }
                }
                continue;
            }

            if (!Directory.Exists(overlay.AssetRoot))
            {
                continue;
            }

            foreach (var path in ModManifest.EnumerateAssets(overlay.AssetRoot))
            {
                if (!path.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string relative;
                byte[] png;
                try
                {
                    relative = Path.GetRelativePath(overlay.AssetRoot, path);
                    png = File.ReadAllBytes(path);
                }
                catch (Exception ex)
                {
                    // GetRelativePath or the read failed, so the full filesystem path stands in as
                    // the target.
                    conversions.Add(new ImageConversion { Target = path, Mod = overlay.Name, Error = ex.Message });
                    continue;
                }

                var normalized = ModLoadOrder.Normalize(relative.Replace('\\', '/').TrimStart('/').StartsWith("files/", StringComparison.OrdinalIgnoreCase)
                    ? relative.Replace('\\', '/').TrimStart('/')["files/".Length..]
                    : relative.Replace('\\', '/').TrimStart('/'));
                var target = normalized[..^".png".Length];
                var conversion = new ImageConversion { Target = target, Mod = overlay.Name };
                if (!TryConvert(png, out var tex, conversion))
                {
                    conversions.Add(conversion);
                    continue;
                }

                conversions.Add(conversion);
                mounted.AddVirtualFile(
                    target,
                    "<image:" + target + ">",
                    tex.Length,
                    () => tex,
                    overlay.Name);
            }
        }

        return conversions;
    }

    public static bool TryConvert(byte[] png, out byte[] tex, ImageConversion conversion)
    {
        // Gives the out parameter a value on both failure paths.
        tex = Array.Empty<byte>();
        var image = new Image();
        var error = image.LoadPngFromBuffer(png);
        if (error != Error.Ok)
        {
            conversion.Error = $"the PNG could not be read ({error}).";
            return false;
        }

        // After conversion to RGBA8 the data holds four bytes per pixel, which is the layout
        // handed to the texture writer.
        if (image.GetFormat() != Image.Format.Rgba8)
        {
            image.Convert(Image.Format.Rgba8);
        }

        var width = image.GetWidth();
        var height = image.GetHeight();
        var bitmap = image.GetData();
        // The format is chosen from the pixel data itself.
        var format = Engine_TexWriter.ChooseFormat(bitmap, width, height);
        if (!Engine_TexWriter.TryWrite(bitmap, width, height, format, out tex, out var writeError))
        {
            conversion.Error = writeError;
            return false;
        }

        conversion.Width = width;
        conversion.Height = height;
        conversion.Format = format;
        return true;
    }

    /// <summary>
    /// A success reads like "ui/icon.tex: 256x128 &lt;format&gt; from ModA"; a failure reads
    /// "ui/icon.tex (ModA): &lt;error&gt;".
    /// </summary>
    public static string Describe(ImageConversion conversion)
    {
        if (!conversion.Ok)
        {
            return $"{conversion.Target} ({conversion.Mod}): {conversion.Error}";
        }

        return $"{conversion.Target}: {conversion.Width}x{conversion.Height} {conversion.Format} " +
               $"from {conversion.Mod}";
    }
}
