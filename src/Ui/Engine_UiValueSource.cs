using System;
using Peldelix.Host;
using Peldelix.Mods;

namespace Peldelix.Ui;

/// <summary>
/// The game's own reading of an author's value source, plus the row-name and
/// row-label tokens a table of one row per profile reads itself with. The
/// grammar lives in <see cref="Engine_UiValueSources"/>; this part adds the
/// row tokens and the host's own render tags.
/// </summary>
/// <remarks>
/// The live context reads mod values and player values from the host and a
/// setting from the mod settings store.
/// </remarks>
public static class Engine_UiValueSource
{
    /// <summary>
    /// The prefixes are shared with the grammar, so both classes always agree on what a reference
    /// starts with.
    /// </summary>
    public const string ModPrefix = Engine_UiValueSources.ModPrefix;
    public const string PlayerPrefix = Engine_UiValueSources.PlayerPrefix;
    public const string RowPrefix = "row:";
    public const string RowToken = "{row}";

    public readonly record struct Lookups(Engine_UiValueSources.Context Values,
        Func<string, string> Tag,
        string RowName = "",
        string RowLabel = "");

    /// <summary>
    /// Splits the format after the last pipe off a value source, leaving any
    /// other text unchanged.
    /// </summary>
    public static (string Source, string Format) SplitFormat(string text)
    {
        string source = text.Trim();
        // Only a value source loses a format. Plain text such as "a|b" keeps every pipe.
        if (!IsValue(source))
        {
            return (source, string.Empty);
        }

        // The format after the last pipe is not trimmed, so a space after the pipe becomes part of
        // the format.
        int bar = source.LastIndexOf('|');
        return bar < 0
            ? (source, string.Empty)
            : (source[..bar].Trim(), source[(bar + 1)..]);
    }

    public static bool IsValue(string binding) =>
        Engine_UiValueSources.LooksLikeSource(binding);

    public static string? Resolve(string text, in Lookups lookups)
    {
        // The row token is replaced before parsing. For example, "mod:{row}.hp" with row name "a"
        // reads "mod:a.hp".
        var (source, format) = SplitFormat(text.Replace(RowToken, lookups.RowName, StringComparison.Ordinal));
        // "row:" is not a value source, so no format is split off. "row:name|x" names nothing and
        // resolves to null.
        if (source.StartsWith(RowPrefix, StringComparison.Ordinal))
        {
            return source[RowPrefix.Length..] switch
            {
                "label" => lookups.RowLabel.Length == 0 ? lookups.RowName : lookups.RowLabel,
                "name" => lookups.RowName,
                _ => null
            };
        }

        return Engine_UiValueSources.Text(source, format, lookups.Values, lookups.Tag);
    }

    public static bool Truth(string text, in Lookups lookups)
    {
        string source = SplitFormat(text.Replace(RowToken, lookups.RowName, StringComparison.Ordinal)).Source;
        var parsed = Engine_UiValueSources.Parse(source);
        // A named source is true only when it reads a non-zero number, and one that reads nothing
        // is false. Any other text must be one of the listed words, so a bare "2" is false.
        return parsed.Named ? Engine_UiValueSources.Number(source, lookups.Values) is { } value && value != 0f
            : source.ToLowerInvariant() is "true" or "on" or "yes" or "1";
    }

    /// <summary>
    /// The game reads what it can name: a pane wears
    /// <see cref="Engine_UiValueSources"/>, a table's rows add the row tokens.
    /// </summary>
    public static string? Problem(string text)
    {
        string source = SplitFormat(text).Source;
        return source.StartsWith(RowPrefix, StringComparison.Ordinal)
            ? source[RowPrefix.Length..] is "label" or "name" ? null : "'row:' reads label or name"
            : Engine_UiValueSources.TextProblem(source);
    }

    /// <summary>
    /// Only mod, player and setting lookups are set, so game: and hero: references read nothing
    /// here. Any player but 2 reads as player one.
    /// </summary>
    public static Engine_UiValueSources.Context Live(int player) => new()
    {
        Player = player == 2 ? 2 : 1,
        Mod = key => HostBridge.TryGetModValue(key, out float value) ? value : null,
        PlayerValue = (value, key) => HostBridge.GetPlayerValue(value, key),
        Setting = key => ModSettings.TryGet(key, out float value) ? value : null
    };
}
