using System;
using System.IO;
using System.Text;
using Godot;
using Peldelix.Mods;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Bring a mod package into the workspace from a picked content:// document.
/// The name and placement derive from the URI or the packaged title before the
/// staged file is moved into place, and the result is the Peldelix inspection of
/// that file.
/// </summary>
public static class AndroidModPicker
{
    /// <summary>
    /// The display name from the document URI's last path segment when it ends
    /// with the package extension; null otherwise, so the caller falls back to
    /// the packaged title.
    /// </summary>
    public static string? NameFromUri(string uri, string packageExtension = null)
    {
        if (string.IsNullOrEmpty(uri))
        {
            return null;
        }
        // A null or empty extension falls back to the workspace package extension.
        var wanted = string.IsNullOrEmpty(packageExtension) ? ModWorkspace.PackageExtension : packageExtension;
        try
        {
            // Unescaping first lets an encoded '/' or ':' split the name like a plain one.
            uri = Uri.UnescapeDataString(uri);
        }
        catch (UriFormatException)
        {
            // Keep the raw text when it does not unescape.
        }
        // With neither separator present the index is -1, so the whole string is the tail.
        var tail = uri[(uri.LastIndexOfAny(new[] { '/', ':' }) + 1)..];
        if (!tail.EndsWith(wanted, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // A tail that is only the extension and whitespace yields null.
        var stem = tail[..^wanted.Length].Trim();
        return stem.Length > 0 ? stem : null;
    }

    /// <summary>
    /// A filesystem-safe basename from an arbitrary title: lowercase ASCII
    /// letters and digits, runs of anything else as one underscore, at most 48
    /// characters, "mod" when nothing is left.
    /// </summary>
    public static string NameFromTitle(string title)
    {
        // The title must not be null. "My Mod! v2" becomes "my_mod_v2".
        var builder = new StringBuilder();
        var trimmed = title.Trim();
        for (var index = 0; index < trimmed.Length; index++)
        {
            var ch = trimmed[index];
            if (char.IsAsciiLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
            else if (builder.Length > 0 && builder[^1] != '_')
            {
                // Only after some text and never twice in a row, so leading separators vanish and
                // runs collapse.
                builder.Append('_');
            }
        }
        var result = builder.ToString().Trim('_');
        if (result.Length > 48)
        {
            // Trimmed after the cut so a cut inside a run leaves no trailing underscore; the
            // result may be shorter than 48.
            result = result[..48].TrimEnd('_');
        }
        return result.Length > 0 ? result : "mod";
    }

    /// <summary>
    /// Stage the picked document and install it under a name from the URI or,
    /// failing that, from the packaged title read out of the staged copy.
    /// </summary>
    public static ModInstallResult Fetch(string uri, string modsRoot, Action<string> copyTo, string packageExtension = null)
    {
        var wanted = string.IsNullOrEmpty(packageExtension) ? ModWorkspace.PackageExtension : packageExtension;
        var downloads = ModInstaller.DownloadsDirectory(modsRoot);
        Directory.CreateDirectory(downloads);
        // A random name per pick keeps concurrent picks from sharing a staging file.
        var temporary = Path.Combine(downloads, "picked-" + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            // copyTo must create the file at this path; CopyDocument refuses an existing one.
            copyTo(temporary);
            string name;
            // The URI stem is used as it stands; only a title-derived name goes through
            // NameFromTitle.
            if (NameFromUri(uri, wanted) is { } fromUri)
            {
                name = fromUri;
            }
            else if (F2ModPackage.TryReadMetadata(temporary, out var metadata, out var error))
            {
                name = NameFromTitle(ModText.ForMod(temporary, metadata.Title));
            }
            else
            {
                return ModInstallResult.Failed("The picked file is not a mod package: " + error, "", "");
            }
            var final = Path.Combine(downloads, name + wanted);
            // Replaces an earlier download with the same name.
            File.Move(temporary, final, overwrite: true);
            var installed = ModInstaller.Inspect(final, modsRoot, wanted);
            if (!installed.Ok)
            {
                // A package that fails inspection is removed from downloads.
                ModInstaller.DiscardDownload(final, modsRoot);
            }
            return installed;
        }
        catch (Exception ex)
        {
            // Any exception, including one from copyTo, becomes a failed result.
            return ModInstallResult.Failed("Could not read the picked file: " + ex.Message, "", "");
        }
        finally
        {
            // After a successful move the staged path no longer exists, so this removes only what
            // failed paths leave behind.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Copy the whole picked document to <paramref name="target"/> through
    /// Godot's own content:// file access, in 1 MiB chunks, refusing empty
    /// documents and those over 2 GiB.
    /// </summary>
    public static void CopyDocument(string uri, string target)
    {
        using var source = Godot.FileAccess.Open(uri, Godot.FileAccess.ModeFlags.Read);
        if (source is null)
        {
            // Open returns null on failure, and GetOpenError carries the reason.
            throw new IOException("Cannot read the picked file (" + Godot.FileAccess.GetOpenError() + ")");
        }
        var length = source.GetLength();
        // Exactly 2 GiB is still accepted.
        if (length == 0 || length > 2UL * 1024 * 1024 * 1024)
        {
            throw new InvalidDataException("The picked file has an unsupported size");
        }
        using var output = new FileStream(target, FileMode.CreateNew, System.IO.FileAccess.Write);
        while (source.GetPosition() < length)
        {
            // A 2,500,000-byte document is read as 1,048,576, 1,048,576 and 402,848 bytes.
            var chunk = source.GetBuffer((long)Math.Min(1024u * 1024u, length - source.GetPosition()));
            // Without this, an empty read before the end would loop forever.
            if (chunk.Length == 0)
            {
                throw new EndOfStreamException("The picked file ended early");
            }
            output.Write(chunk);
        }
    }
}
