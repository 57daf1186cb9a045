using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Peldelix.Launcher.Updates;

/// <summary>
/// Checks an unpacked release against the hash list it ships (<c>package-hashes.txt</c>): one
/// line per file, the file's SHA-256 in hex, white space, and its path relative to the package
/// root (the form sha256sum writes; a leading '*' before the path is allowed).
/// </summary>
public static class PackageIntegrity
{
    /// <summary>The folders a native library sits in for each processor; a package carries one of them.</summary>
    private static readonly string[] ArchFolders = { "x86_64", "arm64" };

    /// <summary>Files the list names that are not there, and files whose bytes differ from the list.</summary>
    public sealed class Report
    {
        public List<string> Missing { get; } = new();
        public List<string> Changed { get; } = new();
        public bool Passed => Missing.Count == 0 && Changed.Count == 0;
    }

    /// <summary>
    /// Hashes every file <paramref name="hashListPath"/> names under <paramref name="root"/>. Null
    /// when the package has no hash list.
    /// </summary>
    public static Report? Verify(string root, string hashListPath)
    {
        if (!File.Exists(hashListPath))
            return null;

        var report = new Report();
        foreach (string rawLine in File.ReadAllLines(hashListPath))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#')
                continue;
            int gap = line.IndexOfAny(new[] { ' ', '\t' });
            if (gap <= 0)
            {
                report.Changed.Add(line);
                continue;
            }
            string expected = line[..gap];
            string relative = line[gap..].Trim().TrimStart('*').Replace('\\', '/');
            if (!Peldelix.Launcher.Core.SafePath.IsSafeRelativePath(relative, out _))
            {
                report.Changed.Add(relative);
                continue;
            }
            string path = Path.Combine(root, relative);
            if (!File.Exists(path))
            {
                report.Missing.Add(relative);
                continue;
            }
            using FileStream stream = File.OpenRead(path);
            string actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                report.Changed.Add(relative);
        }
        return report;
    }

    /// <summary>
    /// The same file as built for the other processors: <paramref name="relative"/> with its
    /// processor folder swapped for each other one. Nothing for a file outside such a folder.
    /// </summary>
    public static IEnumerable<string> OtherConfigurations(string relative)
    {
        string[] parts = relative.Replace('\\', '/').Split('/');
        for (int index = 0; index < parts.Length - 1; index++)
        {
            if (Array.IndexOf(ArchFolders, parts[index]) < 0)
                continue;
            foreach (string other in ArchFolders)
            {
                if (other == parts[index])
                    continue;
                string[] swapped = (string[])parts.Clone();
                swapped[index] = other;
                yield return string.Join('/', swapped);
            }
            yield break;
        }
    }
}
