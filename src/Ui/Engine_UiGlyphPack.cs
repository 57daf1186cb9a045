using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Peldelix.Mods;

namespace Peldelix.Ui;

/// <summary>
/// Replacement glyph artwork, read as one PNG per glyph from a pack folder.
///
/// <para>
/// A pack is a folder under <c>user://glyphs/</c>, or a <c>glyphs/&lt;pack&gt;/</c> folder
/// in an enabled mod. Any image may be absent or corrupt: the lookup then yields
/// <see langword="null"/> and the built-in glyph stands.
/// </para>
/// </summary>
public static class Engine_UiGlyphPack
{
    /// <summary>
    /// The folder glyph packs live under.
    /// </summary>
    public const string Folder = "glyphs";

    /// <summary>
    /// The glyph pack folder in the user directory.
    /// </summary>
    public static string UserRoot => ProjectSettings.GlobalizePath("user://glyphs");

    /// <summary>
    /// Bumped whenever cached images are dropped: the pack changed, or
    /// <see cref="Forget"/> ran.
    /// </summary>
    public static int Generation { get; private set; }

    /// <summary>
    /// Names of the packs present in the user directory, plus enabled mods'
    /// <c>glyphs/&lt;pack&gt;/&lt;file&gt;.png</c> entries, in case-insensitive order.
    /// </summary>
    /// <remarks>Reads folder names only; no artwork is read.</remarks>
    public static List<string> Available()
    {
        // Names that differ only in case, from the user folder or from mods, collapse into one
        // entry.
        var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (Directory.Exists(UserRoot))
            {
                foreach (string directory in Directory.GetDirectories(UserRoot))
                {
                    found.Add(Path.GetFileName(directory));
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            GD.PushWarning($"[glyphs] {e.Message}");
        }

        foreach (string entry in ModEntries.EnabledEntryPaths(Folder + "/"))
        {
            // An entry such as "glyphs/retro/a.png" yields "retro". Files directly under the
            // folder have fewer than three parts and are ignored.
            string[] parts = entry.Split('/');
            if (parts.Length >= 3 && parts[1].Length != 0)
            {
                found.Add(parts[1]);
            }
        }

        return new List<string>(found);
    }

    /// <summary>
    /// The image a glyph should draw, or <see langword="null"/> when the pack does not supply one.
    /// </summary>
    /// <remarks>
    /// Switching packs drops the cache. The returned image is shared and must not be written to.
    /// </remarks>
    public static Godot.Image? Find(string pack, string name)
    {
        // Rejected names return null without dropping the cache.
        if (pack.Length == 0 || name.Length == 0 || !ModWorkspace.IsSafeModFolderName(pack))
        {
            return null;
        }
        // Compared by exact case, so a change of case alone counts as a switch and drops the
        // cache.
        if (!string.Equals(pack, _loadedPack, StringComparison.Ordinal))
        {
            _loadedPack = pack;
            _images.Clear();
            Generation++;
        }
        if (_images.TryGetValue(name, out Godot.Image? cached))
        {
            return cached;
        }
        var image = Load(pack, name);
        // Null results are cached too, so a missing glyph is not read again until the pack
        // switches or Forget runs.
        _images[name] = image;
        return image;
    }

    /// <summary>
    /// Drops every cached image, so the next lookup reads it again.
    /// </summary>
    public static void Forget()
    {
        _images.Clear();
        Generation++;
    }

    private static Godot.Image? Load(string pack, string name)
    {
        byte[]? bytes = null;
        string path = Path.Combine(UserRoot, pack, name + ".png");
        try
        {
            // The user folder's copy takes precedence over any mod copy.
            if (File.Exists(path))
            {
                bytes = File.ReadAllBytes(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed read falls back to the mod copy.
            GD.PushWarning($"[glyphs] {path}: {e.Message}");
        }

        // Otherwise the pack's copy in an enabled mod.
        if (bytes is null)
        {
            bytes = ModEntries.ReadEnabledBytes(Folder + "/" + pack + "/" + name + ".png");
        }

        // An empty file returns null without a warning.
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }
        // Converting every image to Rgba8 gives cached images one format, whatever format the PNG
        // was stored in.
        var image = new Godot.Image();
        if (image.LoadPngFromBuffer(bytes) != Error.Ok || image.IsEmpty())
        {
            GD.PushWarning($"[glyphs] {pack}/{name}.png is not a readable PNG; the built-in glyph stands");
            return null;
        }
        // Glyphs are drawn with alpha.
        image.Convert(Godot.Image.Format.Rgba8);
        return image;
    }

    /// <summary>
    /// Keys are glyph names compared by exact case.
    /// </summary>
    private static readonly Dictionary<string, Godot.Image?> _images = new(StringComparer.Ordinal);
    private static string _loadedPack = string.Empty;
}
