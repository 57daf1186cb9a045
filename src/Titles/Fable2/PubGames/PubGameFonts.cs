/*
 * Pairs each font of a movie document with a font from a separately loaded pack movie, so the
 * movie's text can be drawn with the pack's glyphs. Build loads and parses the pack once. For each
 * movie font with at most four glyphs it asks Match for a pack font, stores any hit under the
 * movie font id for Resolve, and logs the outcome as a line in Bindings or Unbound. When the pack
 * path is empty, missing or fails to load, every movie font is listed as unbound and Provider
 * stays null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Image = Godot.Image;
using Peldelix.Textures;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// The shipped map fonts are empty shells, while the glyphs live in the
/// language font pack. Match decides which pack font draws a shell.
/// </summary>
public sealed class PubGameFonts
{
    private readonly Dictionary<int, SwfFont> _byStubId = new();

    public List<string> Bindings { get; } = new();

    /// <summary>Shells with no pack font behind them.</summary>
    public List<string> Unbound { get; } = new();

    /// <summary>The pack document backing every bound shell, or null.</summary>
    public SwfDocument? Provider { get; private set; }

    private PubGameFonts()
    {
    }

    public static PubGameFonts Build(SwfDocument document, string fontSwfPath, string language)
    {
        var result = new PubGameFonts();
        if (fontSwfPath.Length == 0 || !File.Exists(fontSwfPath))
        {
            foreach (var (id, stub) in document.Fonts)
                result.Unbound.Add($"{stub.Name} (id {id}) no {language} font pack");
            return result;
        }
        var swf = SwfFile.TryLoad(File.ReadAllBytes(fontSwfPath), out var problem);
        if (swf is null)
        {
            foreach (var (id, stub) in document.Fonts)
                result.Unbound.Add($"{stub.Name} (id {id}) font pack failed: {problem}");
            return result;
        }
        var provider = SwfDocument.Build(swf);
        result.Provider = provider;
        foreach (var (id, stub) in document.Fonts)
        {
            // A font with more than four glyphs is skipped outright: it appears in neither list,
            // and Resolve returns null for its id.
            if (stub.Glyphs.Count > 4)
                continue;
            var match = Match(stub, provider);
            if (match is null)
            {
                result.Unbound.Add($"{stub.Name} (id {id})");
                continue;
            }
            result._byStubId[id] = match;
            result.Bindings.Add($"{stub.Name} (id {id}, bold={stub.Bold}) -> {match.Name} " +
                $"(id {match.Id}, bold={match.Bold}, {match.Glyphs.Count} glyphs)");
        }
        return result;
    }

    public static SwfFont? Match(SwfFont stub, SwfDocument provider)
    {
        string key = Normalize(stub.Name);
        SwfFont? best = null;
        foreach (var font in provider.Fonts.Values)
        {
            if (font.Glyphs.Count == 0)
                continue;
            string them = Normalize(font.Name);
            // Names match when either normalized name is a prefix of the other, so "albertus"
            // matches "albertusbold" and the reverse; an empty stub name is a prefix of every
            // name.
            if (!them.StartsWith(key, StringComparison.Ordinal) &&
                !key.StartsWith(them, StringComparison.Ordinal))
                continue;
            if (font.Bold == stub.Bold && font.Italic == stub.Italic)
                return font;
            // If no pack font also matches bold and italic, the first name match in the pack's
            // enumeration order is returned.
            best ??= font;
        }
        return best;
    }

    /// <summary>The pack font to draw the stub, or null.</summary>
    public SwfFont? Resolve(int fontId) => _byStubId.GetValueOrDefault(fontId);

    private static string Normalize(string name) =>
        name.Replace(" ", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
}
