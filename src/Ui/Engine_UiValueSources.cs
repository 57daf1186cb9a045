using System;
using System.Collections.Generic;
using System.Globalization;

namespace Peldelix.Ui;

/// <summary>
/// The only reading of what an author writes to show a value, shared by every
/// authored surface, so a piece reads the same wherever it shows and the
/// tooling can name it before a mod draws.
///
///    mod:<mod>.<name>         a value another running mod publishes.
///    game:<meter>             a meter the game keeps while a run is running.
///    player:<key>             a value from the player catalogue, resolved against
///                             the player screen it renders on.
///    hero:<key>               the player's health or health_max.
///    setting:<mod>.<name>     a player's own choice in the in-game settings menu.
///
/// A reference on its own draws the value with up to two decimals; a format
/// after a pipe uses C# formatting, and a '{}' template is read as a composite
/// format with the value as its only argument.
/// </summary>
public static class Engine_UiValueSources
{
    public const string ModPrefix = "mod:";
    public const string GamePrefix = "game:";
    public const string PlayerPrefix = "player:";
    public const string HeroPrefix = "hero:";
    public const string SettingPrefix = "setting:";

    /// <summary>
    /// The player's own fields a hero reference can name.
    /// </summary>
    public static readonly string[] HeroKeys = ["health", "health_max"];

    public enum Kind
    {
        Empty,
        Number,
        Mod,
        Game,
        Player,
        Hero,
        Setting,
        // Text that names nothing read here; kept so its rendered text stays
        // the author's own word.
        Other
    }

    /// <summary>
    /// There is one cache per thread, so no lock is needed. A thread-static field has no per-thread
    /// initializer, which is why it is created lazily on first use.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<string, Source>? _parsed;

    private const int ParsedLimit = 4096;

    public readonly record struct Source(Kind Kind, string Key, float Number)
    {
        public bool Named => Kind is Kind.Mod or Kind.Game or Kind.Player or Kind.Hero or Kind.Setting;
    }

    /// <summary>
    /// The values a source can be read against; a missing lookup reads nothing.
    /// </summary>
    public sealed record Context
    {
        /// <summary>
        /// Every lookup is null here, so every named source reads null.
        /// </summary>
        public static readonly Context None = new();

        public int Player { get; init; } = 1;
        public Func<string, float?>? Mod { get; init; }
        public Func<string, float?>? GameMeter { get; init; }
        public Func<string, string?>? GameText { get; init; }
        public Func<int, string, float?>? PlayerValue { get; init; }
        public Func<string, float?>? Hero { get; init; }
        public Func<string, float?>? Setting { get; init; }
        public Func<string, float?>? StandIn { get; init; }
        public Func<string, string?>? StandInText { get; init; }

        /// <summary>
        /// This returns the same instance when the player is unchanged, so no copy is made.
        /// </summary>
        public Context ForPlayer(int player) =>
            player != Player ? this with { Player = player } : this;
    }

    public static Source Parse(string? text)
    {
        // Null and empty text share one cache entry. Keys are untrimmed, so " mod:a" and "mod:a"
        // are cached separately.
        string source = text ?? string.Empty;
        Dictionary<string, Source> parsed = _parsed
            ??= new Dictionary<string, Source>(StringComparer.Ordinal);
        if (parsed.TryGetValue(source, out Source cached))
        {
            return cached;
        }

        // This clears the whole cache rather than evicting entries, which caps each thread at 4096
        // parsed sources.
        if (parsed.Count >= ParsedLimit)
        {
            parsed.Clear();
        }

        return parsed[source] = ParseText(source);
    }

    private static Source ParseText(string text)
    {
        string source = text.Trim();
        if (source.Length == 0)
        {
            return new Source(Kind.Empty, string.Empty, 0f);
        }

        // Numbers are tried before prefixes and read with the invariant culture, so "1.5" and
        // "1e3" are numbers and "1,5" is not.
        if (float.TryParse(source, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
        {
            return new Source(Kind.Number, string.Empty, number);
        }

        string? mod = Prefixed(source, ModPrefix);
        if (mod != null)
        {
            return new Source(Kind.Mod, mod, 0f);
        }

        string? game = Prefixed(source, GamePrefix);
        if (game != null)
        {
            return new Source(Kind.Game, game, 0f);
        }

        string? player = Prefixed(source, PlayerPrefix);
        if (player != null)
        {
            return new Source(Kind.Player, player, 0f);
        }

        string? hero = Prefixed(source, HeroPrefix);
        // Hero keys match case-sensitively. "hero:mana" or "hero:Health" falls through to Other
        // and draws as written.
        if (hero != null && Array.IndexOf(HeroKeys, hero) >= 0)
        {
            return new Source(Kind.Hero, hero, 0f);
        }

        string? setting = Prefixed(source, SettingPrefix);
        return setting != null
            ? new Source(Kind.Setting, setting, 0f)
            : new Source(Kind.Other, source, 0f);
    }

    /// <summary>
    /// The key is trimmed, so "mod:   " has an empty key, which the problem checks report.
    /// </summary>
    private static string? Prefixed(string source, string prefix) =>
        source.StartsWith(prefix, StringComparison.Ordinal)
            ? source[prefix.Length..].Trim()
            : null;

    public static bool LooksLikeSource(string? text)
    {
        string source = (text ?? string.Empty).Trim();
        // This checks only the prefix. "hero:mana" looks like a source and has its format split
        // off, even though it parses as Other.
        return source.StartsWith(ModPrefix, StringComparison.Ordinal)
               || source.StartsWith(GamePrefix, StringComparison.Ordinal)
               || source.StartsWith(PlayerPrefix, StringComparison.Ordinal)
               || source.StartsWith(HeroPrefix, StringComparison.Ordinal)
               || source.StartsWith(SettingPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Names what a stated number may be and what it may not, reading exactly
    /// as the resolver does: a bare number, a named value, or the player's own
    /// health. Null when it resolves to something; otherwise the whole sentence
    /// an editor says, naming the catalogue so the author learns the word.
    /// </summary>
    public static string? NumberProblem(string? text)
    {
        var parsed = Parse(text);
        // A number or a hero reference always resolves. An empty key is reported before a keyed
        // reference is accepted.
        return parsed.Kind switch
        {
            Kind.Number or Kind.Hero => null,
            Kind.Mod or Kind.Game or Kind.Player or Kind.Setting when parsed.Key.Length == 0 =>
                $"'{(text ?? string.Empty).Trim()}' names no value; write mod:<mod>.<name>, game:<meter>, player:<key> or setting:<mod>.<name>",
            Kind.Mod or Kind.Game or Kind.Player or Kind.Setting => null,
            Kind.Empty => "is empty",
            _ => $"'{text}' is not a value source: a number, mod:<mod>.<name>, game:<meter>, player:<key>, setting:<mod>.<name>, hero:health or hero:health_max; it never states a value, so the piece never draws"
        };
    }

    /// <summary>
    /// The same question for text a piece draws as given: a bare number or
    /// plain text keeps drawing as itself. A prefixed reference is only ever
    /// read as a reference, so naming nothing is the report.
    /// </summary>
    public static string? TextProblem(string? text)
    {
        var parsed = Parse(text);
        // A bad hero key parses as Other, so it passes here as plain text.
        bool keyed = parsed.Kind is Kind.Mod or Kind.Game or Kind.Player or Kind.Setting;
        return keyed && parsed.Key.Length == 0
            ? $"'{(text ?? string.Empty).Trim()}' names no value; write mod:<mod>.<name>, game:<name>, player:<key> or setting:<mod>.<name>"
            : null;
    }

    /// <summary>
    /// Reads a source to a number; a null lookup or one naming nothing comes
    /// back empty, so the element keeps its own fallback.
    /// </summary>
    public static float? Number(string? text, Context context)
    {
        var parsed = Parse(text);
        if (parsed.Kind == Kind.Number)
        {
            return parsed.Number;
        }

        // Empty text, Other and keyed references with no key all read nothing, even when a lookup
        // is set.
        if (!parsed.Named || parsed.Key.Length == 0)
        {
            return null;
        }

        // A host that names the stand-in wins before its kind's own lookup.
        if (context.StandIn?.Invoke((text ?? string.Empty).Trim()) is { } standIn)
        {
            return standIn;
        }

        return parsed.Kind switch
        {
            Kind.Mod => context.Mod?.Invoke(parsed.Key),
            Kind.Game => context.GameMeter?.Invoke(parsed.Key),
            Kind.Player => context.PlayerValue?.Invoke(context.Player == 2 ? 2 : 1, parsed.Key),
            Kind.Hero => context.Hero?.Invoke(parsed.Key),
            Kind.Setting => context.Setting?.Invoke(parsed.Key),
            _ => null
        };
    }

    /// <summary>
    /// Renders a source as text with its format, null when it names nothing.
    /// A bare number or plain text is offered to the host's render tag first
    /// and otherwise drawn as written.
    /// </summary>
    public static string? Text(string? text, string format, Context context, Func<string, string?> tag)
    {
        string raw = text ?? string.Empty;
        var parsed = Parse(raw);
        switch (parsed.Kind)
        {
            case Kind.Empty:
                return null;
            case Kind.Number or Kind.Other:
            {
                // A bare number is drawn as written and never formatted. For example, "3.14159"
                // with format "0.0" stays "3.14159".
                string? tagged = tag(raw.Trim());
                // An empty or null tag result falls back to the raw, untrimmed text.
                return tagged is { Length: > 0 } ? tagged : raw;
            }
            case Kind.Game when parsed.Key.Length > 0:
            {
                // The host's stand-in text wins as it does for a number, then
                // the game's own text for the key.
                if (context.StandInText?.Invoke(raw.Trim()) is { } drawn)
                {
                    return drawn;
                }
                if (context.GameText?.Invoke(parsed.Key) is { } name)
                {
                    return name;
                }
                // A game reference with no text falls through and is read as a number.
                break;
            }
        }

        return Number(raw, context) is { } value ? Format(format, value) : null;
    }

    public static string Format(string format, float value)
    {
        if (format.Length == 0)
        {
            // For example, 2.5 gives "2.5", 3 gives "3" and 1.234 gives "1.23".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        try
        {
            // Any '{' makes this a composite format. For example, "{0:0}%" with 42.4 gives "42%".
            // A malformed template falls back to the default.
            return format.Contains('{', StringComparison.Ordinal)
                ? string.Format(CultureInfo.InvariantCulture, format, value)
                : value.ToString(format, CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Reads 'a/b' as a percent of the first value over the second, clamped
    /// between zero and a hundred; empty when either side reads nothing or the
    /// divisor is not positive. Without a slash it reads the one value.
    /// </summary>
    public static float? Ratio(string expression, Context context)
    {
        // The last slash splits, and a slash at the start reads the whole text as one value.
        int slash = expression.LastIndexOf('/');
        if (slash <= 0)
        {
            return Number(expression, context);
        }
        // For example, 30 over 40 gives 75. 50 over 40 clamps to 100, a negative numerator clamps
        // to 0, and a divisor of zero gives null.
        return Number(expression[..slash], context) is { } current
            && Number(expression[(slash + 1)..], context) is { } divisor && divisor > 0
            ? Math.Clamp(current / divisor * 100f, 0f, 100f)
            : null;
    }

    /// <summary>
    /// The player screen a value renders on: player two when the view or the
    /// owner is player two, otherwise player one.
    /// </summary>
    public static int PlayerFor(bool viewForPlayerTwo, bool ownedByPlayerTwo) =>
        viewForPlayerTwo || ownedByPlayerTwo ? 2 : 1;
}
