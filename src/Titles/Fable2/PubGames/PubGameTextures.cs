using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Peldelix.Textures;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// A table's bitmaps: a shared texture set plus the table's own background.
/// DefineBits* tags only carry the decoded SWF's image index, which is not
/// the texture's original position in its source texture pack, so bitmaps
/// are resolved through the names the shipped files export.
/// </summary>
public sealed class PubGameTextures
{
    private readonly Dictionary<int, Image> _byCharacter = new();
    private readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>character id -> file, for every export that matched.</summary>
    public List<string> Bindings { get; } = new();

    /// <summary>Exports no shipped file matched.</summary>
    public List<string> Unbound { get; } = new();

    private PubGameTextures()
    {
    }

    /// <summary>
    /// The background index is clamped to the table's backgrounds.
    /// </summary>
    public static PubGameTextures Build(PubGamesSet set, PubGameEntry game,
        SwfDocument document, int backgroundIndex = 0)
    {
        var result = new PubGameTextures();

        // Files adds backgrounds after shared textures, so for a base name in both lists the
        // background file is kept.
        foreach (var (name, file) in Files(set, game))
            result._files[name] = file;

        string background = string.Empty;
        if (game.Backgrounds.Count > 0)
        {
            // The clamp keeps any index in range: 5 with three backgrounds picks index 2. With no
            // backgrounds this stays empty, and a "TableBackground" export ends up in Unbound.
            int index = Mathf.Clamp(backgroundIndex, 0, game.Backgrounds.Count - 1);
            background = game.Backgrounds[index];
        }

        // Exports are grouped by file, so a file shared by several exports is decoded once.
        var wanted = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, characterId) in document.Exports)
        {
            // Only exports that name a bitmap character are bound. Other exports are skipped
            // without being listed.
            if (!document.Bitmaps.ContainsKey(characterId))
                continue;
            string file = result.Match(name, background);
            if (file.Length == 0)
            {
                result.Unbound.Add($"{name} (id {characterId})");
                continue;
            }
            if (!wanted.TryGetValue(file, out var ids))
                wanted[file] = ids = new List<int>();
            ids.Add(characterId);
            result.Bindings.Add($"{name} (id {characterId}) -> {Path.GetFileName(file)}");
        }

        // Each parallel iteration writes only its own slot of loaded, so the array needs no lock.
        var loaded = new Image?[wanted.Count];
        string[] paths = wanted.Keys.ToArray();
        // Distinct files decode in parallel.
        Parallel.For(0, paths.Length, i => loaded[i] = Load(paths[i]));
        for (int i = 0; i < paths.Length; i++)
        {
            foreach (int characterId in wanted[paths[i]])
                result._byCharacter[characterId] = loaded[i]!;
        }
        return result;
    }

    /// <summary>The image for a bitmap character, or null.</summary>
    public Image? Resolve(int characterId) =>
        _byCharacter.TryGetValue(characterId, out var image) ? image : null;

    /// <summary>Exports are named after the textures they correspond to.</summary>
    private string Match(string exportName, string background)
    {
        return MatchFile(_files, exportName, background);
    }

    /// <summary>
    /// Lookup order: the normalised name "tablebackground" maps to the chosen background, then an
    /// exact base name, then a prefix match in either direction. An empty string means no match.
    /// </summary>
    public static string MatchFile(IReadOnlyDictionary<string, string> files, string exportName, string background)
    {
        string key = Normalize(exportName);
        if (key == "tablebackground")
            return background;
        if (files.TryGetValue(key, out string? exact))
            return exact;

        // Export names sometimes append an index or state to the texture
        // name, e.g. Drag_Idle->Drag. The first prefix match wins.
        foreach (var (name, file) in files)
        {
            if (key.StartsWith(name, StringComparison.Ordinal) ||
                name.StartsWith(key, StringComparison.Ordinal))
                return file;
        }
        return string.Empty;
    }

    /// <summary>Normalised texture base name -> file path.</summary>
    public static Dictionary<string, string> Files(PubGamesSet set, PubGameEntry game)
    {
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in set.SharedTextures)
            files[Normalize(Path.GetFileNameWithoutExtension(file))] = file;
        foreach (var file in game.Backgrounds)
            files[Normalize(Path.GetFileNameWithoutExtension(file))] = file;
        return files;
    }

    /// <summary>Null for a missing, unreadable or undecodable file.</summary>
    private static Image? Load(string path)
    {
        if (path.Length == 0 || !File.Exists(path))
            return null;
        byte[] bytes;
        // Only IOException is caught here. Any other read exception propagates out of Parallel.For
        // as an AggregateException.
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (IOException)
        {
            return null;
        }
        var image = new Image();
        if (image.LoadDdsFromBuffer(bytes) != Godot.Error.Ok)
            return null;
        // Table textures are enhanced as UI textures.
        bool hasAlpha = image.IsCompressed() || image.DetectAlpha() != Image.AlphaMode.None;
        // When enhancement returns null, the plain decoded image is used.
        return Engine_TexLibrary.EnhanceDecoded(bytes, image,
            TexSemantic.Ui, hasAlpha, Path.GetFileName(path), false, false) ?? image;
    }

    private static string Normalize(string name) =>
        name.Replace("_", string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
}
