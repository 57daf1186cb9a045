using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Peldelix.Core;
using Peldelix.Mods;
using Godot;
using FileAccess = Godot.FileAccess;

namespace Peldelix.AndroidRuntime;

/// The mod bundled into the pack, as an archive: it rides along as one file and is unpacked where
/// folder mods are read from. A device that already has it unpacked is left alone.
public static class AndroidBundledMods
{
    /// The bundled mods archive in the package.
    public const string Resource = "res://bundled-mods.zip";

    /// <summary>
    /// Holds the lowercase hex SHA-256 of the archive the target was unpacked from.
    /// </summary>
    public const string Marker = ".archive-sha256";

    /// Unpacks the bundled archive, when the package has one, and installs its mods.
    public static List<string> Install(string target, string modsRoot)
    {
        if (!FileAccess.FileExists(Resource))
            return new List<string>();
        Unpack(FileAccess.GetFileAsBytes(Resource), target);
        return ModBundled.Install(target, modsRoot, Engine_Title.Active.ModExtension);
    }

    /// False when the unpacked copy was already this archive, so that case is answered
    /// without unpacking anything.
    public static bool Unpack(byte[] archive, string target)
    {
        var hash = Convert.ToHexString(Engine_Hash.Sha256(archive)).ToLowerInvariant();
        var marker = Path.Combine(target, Marker);
        if (File.Exists(marker) && File.ReadAllText(marker).Trim() == hash)
            return false;
        target = Path.GetFullPath(target);
        // A sibling folder, so a failed or interrupted unpack never touches the target; leftovers
        // from one are deleted first.
        var staging = target + ".unpacking";
        if (Directory.Exists(staging))
            Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        using (var zip = new ZipArchive(new MemoryStream(archive), ZipArchiveMode.Read))
        {
            foreach (var entry in zip.Entries)
            {
                var destination = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                // Rejects entries that resolve outside staging, use backslashes, or carry a Unix
                // symlink file type in the high 16 bits.
                if (!destination.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                    || entry.FullName.Contains('\\')
                    || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                    throw new InvalidDataException("Unsafe bundled mod entry: " + entry.FullName);
                if (entry.FullName.EndsWith('/'))
                    Directory.CreateDirectory(destination);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // Overwrite is off, so a duplicate entry name throws.
                    entry.ExtractToFile(destination);
                }
            }
        }
        // Written last, so only a fully unpacked copy carries the marker.
        File.WriteAllText(Path.Combine(staging, Marker), hash);
        if (Directory.Exists(target))
            Directory.Delete(target, true);
        Directory.Move(staging, target);
        return true;
    }
}
