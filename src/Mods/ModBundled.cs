using Peldelix.Core;

namespace Peldelix.Mods;

/// <summary>
/// The mods that ship with Peldelix, made real.
///
/// Each child of <c>bundled_mods/</c> becomes an F2 package in the
/// mods directory on first launch — an ordinary install, so the same
/// load, sandbox, and provenance path a downloaded mod takes carries
/// it, and deleting the mod from the panel removes it.
///
/// Two rules keep it respectful. Anything already in the directory
/// under that name is the player's: the app never overwrites, and
/// after the player has worked on a mod the app lets go of it
/// entirely, because every installed mod opens the arcade door.
/// Only the version that was last laid down is kept current.
/// </summary>
public static class ModBundled
{
    // A sidecar folder inside the mods directory, carrying the name a
    // bundled mod was installed under and the hash it went in at.
    // ListMods ignores any name beginning with a dot; the folder is a
    // ledger, not a mod.
    const string MarkerFolder = ".bundled";

    /// <summary>What was placed, updated, or left alone and why — plain
    /// lines for a log.</summary>
    public static List<string> Install(string sourceRoot, string modsRoot,
        string extension)
    {
        var results = new List<string>();
        // With no source tree or no mods root, the result is an empty list and nothing on disk is
        // touched or created.
        if (string.IsNullOrEmpty(sourceRoot) || !Directory.Exists(sourceRoot) ||
            string.IsNullOrEmpty(modsRoot))
        {
            return results;
        }

        // Read once for all trees. Null when no manifest.txt shipped, and then Collect takes every
        // file of each tree.
        var claimed = ReadManifest(sourceRoot);
        foreach (var tree in Directory.GetDirectories(sourceRoot))
        {
            var name = Path.GetFileName(tree);
            // A folder with an unsafe name or without mod.toml at its root is skipped with no line
            // in the results.
            if (!ModWorkspace.IsSafeModFolderName(name) ||
                !File.Exists(Path.Combine(tree, "mod.toml")))
            {
                continue;
            }

            // Each mod is packed under its own try, so one failure becomes a result line and the
            // remaining trees still install.
            try
            {
                results.Add(InstallOne(tree, name, modsRoot, extension, claimed));
            }
            catch (Exception ex)
            {
                results.Add($"{name}: not installed — {ex.Message}");
            }
        }

        return results;
    }

    // The claim list — each bundled mod's part of the shared build
    // directory, named as source_bundled/<mod>/..., so a file the build
    // left behind is visibly not a mod's. Null means no listing shipped
    // (an F3 tree): every file of a tree counts.
    static HashSet<string>? ReadManifest(string sourceRoot)
    {
        var manifest = Path.Combine(sourceRoot, "manifest.txt");
        if (!File.Exists(manifest))
        {
            return null;
        }

        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in File.ReadAllLines(manifest))
        {
            // Trimmed and turned to '/' so a line written with backslashes matches the
            // "name/relative" keys Collect builds. The set is ordinal, so case must match exactly.
            var line = raw.Trim().Replace('\\', '/');
            if (line.Length > 0)
            {
                set.Add(line);
            }
        }

        return set;
    }

    static string InstallOne(string tree, string name, string modsRoot,
        string extension, HashSet<string>? listed)
    {
        var metadataText = File.ReadAllText(Path.Combine(tree, "mod.toml"));
        var files = Collect(tree, name, listed);
        // Covers the mod.toml text and every collected file's path and bytes, so a content change,
        // a rename, or a manifest change that adds or drops a file all change the hash.
        var sourceHash = HashSource(metadataText, files);

        var destination = Path.Combine(modsRoot, name + extension);
        var marker = Path.Combine(modsRoot, MarkerFolder, name + ".sha256");
        var (installedSource, installedOutput) = ReadMarker(marker);

        // The checks run in this order. No marker means the player's package; a changed package
        // means the player's edit; then an equal source hash means nothing to do. Only a
        // byte-identical app package with a newer source is overwritten.
        if (File.Exists(destination))
        {
            // The player's until proven otherwise.
            if (installedOutput.Length == 0)
            {
                return name + ": a package of that name is already installed" +
                    " and was not put there by the app — left alone";
            }

            // The package's hash now, set against the one recorded when it was written. Any byte
            // changed since then keeps the app away from the file.
            if (!string.Equals(HashFile(destination), installedOutput,
                    StringComparison.OrdinalIgnoreCase))
            {
                return name + ": edited since it was installed — left alone";
            }

            // Ignore-case because both sides are hex strings, and the case of the letters carries
            // no meaning.
            if (string.Equals(installedSource, sourceHash,
                    StringComparison.OrdinalIgnoreCase))
            {
                return name + ": current";
            }
            // else: the bundled mod moved on; lay the new one down.
        }
        else if (installedOutput.Length != 0)
        {
            return name + ": removed since it was installed — left alone";
        }

        // Reached only when a package will be written, so a current or left-alone mod creates no
        // directory.
        Directory.CreateDirectory(modsRoot);
        var metadata = ModWorkspace.ParseModToml(metadataText);
        // An empty title in mod.toml falls back to the folder name.
        if (metadata.Title.Length == 0)
        {
            metadata.Title = name;
        }

        if (!F2ModPackage.Create(destination, metadata, files, out var error))
        {
            return name + ": could not be packed — " + error;
        }

        // The marker is written only after Create succeeds. Line one is the source hash and line
        // two the hash of the package just written, which is what the edit check on the next
        // launch compares against.
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        File.WriteAllText(marker, sourceHash + "\n" + HashFile(destination) +
            "\n");
        return $"{name}: installed ({files.Count} file(s)) — enable it in the Mods panel";
    }

    /// <summary>Every file that belongs in the package, relative paths
    /// with '/', sorted ordinally. Files named in the claim list only,
    /// when one shipped; mod.toml and readme.md stay out.</summary>
    public static List<(string RelativePath, byte[] Content)> Collect(
        string tree) => Collect(tree, string.Empty, null);

    static List<(string RelativePath, byte[] Content)> Collect(string tree,
        string name, HashSet<string>? listed)
    {
        var files = new List<(string RelativePath, byte[] Content)>();
        foreach (var path in Directory.EnumerateFiles(tree, "*",
            SearchOption.AllDirectories))
        {
            // Relative paths use '/', so the manifest key for tree "m" and file scripts\a.lua is
            // "m/scripts/a.lua".
            var relative = Path.GetRelativePath(tree, path).Replace('\\', '/');
            // The public overload passes a null list, so every file of the tree is collected.
            if (listed != null && !listed.Contains(name + "/" + relative))
            {
                continue;
            }

            // The exclusions test the normalized path. Only a root-level mod.toml is left out,
            // while readme.md is left out at any depth and in any letter case.
            var normalized = ModLoadOrder.Normalize(relative);
            var file = Path.GetFileName(normalized);
            if (normalized == "mod.toml" ||
                file.Equals("readme.md", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            files.Add((normalized, File.ReadAllBytes(path)));
        }

        // The ordinal sort makes the list, and so the source hash, independent of the order the
        // file system enumerates in.
        files.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));
        return files;
    }

    // Identical to F2ModPackage.HashSource, so the ledger comparison
    // and the load-time verification cannot drift apart.
    static string HashSource(string metadataText,
        List<(string RelativePath, byte[] Content)> files)
    {
        using var digest = Engine_Hash.CreateSha256();
        // Each part is fed as text plus "\n": the metadata first, then for each file its path line
        // followed by its raw bytes.
        var header = System.Text.Encoding.UTF8.GetBytes(metadataText + "\n");
        digest.TransformBlock(header, 0, header.Length, null, 0);
        foreach (var (relativePath, content) in files)
        {
            var name = System.Text.Encoding.UTF8.GetBytes(relativePath + "\n");
            digest.TransformBlock(name, 0, name.Length, null, 0);
            digest.TransformBlock(content, 0, content.Length, null, 0);
        }

        // The empty final block finishes the digest; Hash is read only after it.
        digest.TransformFinalBlock([], 0, 0);
        // Upper-case hex, the same form HashFile returns.
        return Convert.ToHexString(digest.Hash ?? []);
    }

    static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(Engine_Hash.Sha256(stream));
    }

    // Always two values: the source hash and the package's own hash.
    static (string Source, string Output) ReadMarker(string marker)
    {
        if (!File.Exists(marker))
        {
            return (string.Empty, string.Empty);
        }

        // A marker with only one line yields an empty package hash, which InstallOne treats like
        // no marker, so an existing package is left alone.
        var lines = File.ReadAllLines(marker);
        return (lines.Length >= 1 ? lines[0].Trim() : string.Empty,
                lines.Length > 1 ? lines[1].Trim() : string.Empty);
    }
}
