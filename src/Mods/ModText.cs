using System.Collections.Concurrent;
using System.Text;
using Peldelix.Text;

namespace Peldelix.Mods;

/// <summary>
/// The player's language, applied to a mod's own words.
///
/// <para>A key is looked up in three places, in order: the running game's strings, then the language tables the mod ships, then the engine's own words.</para>
///
/// <para>A bare key names one word. A text with {KEY} tags in it keeps every tag that no lookup answers.</para>
/// </summary>
public static class ModText
{
    /// <summary>The culture a lookup falls back to when the asked one is unknown or lacks the key.</summary>
    public const string Fallback = "en-uk";

    /// <summary>The keys of the On and Off words.</summary>
    public const string OnTag = "GUI_CONTROLS_ON", OffTag = "GUI_CONTROLS_OFF";

    /// <summary>The keys of an input row's key and pad labels.</summary>
    public const string InputKeyRow = "PELDELIX_MOD_INPUT_KEY_ROW", InputPadRow = "PELDELIX_MOD_INPUT_PAD_ROW";

    /// <summary>
    /// Group 1 is the key without its braces: "{GUI_CONTROLS_ON}" gives GUI_CONTROLS_ON. Braces
    /// around spaces or other signs, as in "{a b}", are not a tag.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex KeyPattern =
        new(@"\{([A-Za-z0-9_]+)\}", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// The whole text is one key with no braces or spaces. So "GUI_CONTROLS_ON" is looked up as a
    /// word, while "Press {KEY}" has its tags resolved.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex BareKey =
        new("^[A-Za-z0-9_]+$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// The engine's own words for the generated toggles and input rows, by culture. A culture missing here falls back to the English words.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Dictionary<string, string>> EngineWords = BuildEngineWords();

    /// <summary>The tables the mods ship, as they now read: empty until ModText.UseMounted is given them.</summary>
    private static volatile Tables _mounted = Tables.Empty;

    /// <summary>Guards the per-mod cache and the install read.</summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Keyed by source path, ignoring case, so paths that differ only in case share one entry. Each
    /// entry keeps the stamp its tables were read under. Guarded by Gate.
    /// </summary>
    private static readonly Dictionary<string, (long Stamp, Tables Tables)> _ofMod =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set once the install read is tried, whether or not it worked.
    /// </summary>
    private static bool _installRead;

    /// <summary>
    /// Replaces each {KEY} in a text with its lookup. A tag that the lookup does not answer stays as written.
    /// </summary>
    public static string Resolve(string? text, Func<string, string?> lookup)
    {
        // A text with no brace has no tag, so the regex is skipped. Null comes back as an empty
        // string.
        if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text ?? string.Empty;
        // An unanswered tag keeps its braces: "{NOPE}" stays "{NOPE}".
        return KeyPattern.Replace(text, match => lookup(match.Groups[1].Value) ?? match.Value);
    }

    /// <summary>
    /// Looks up a bare key, falling back to the key itself. Any other text has its tags resolved.
    /// </summary>
    public static string Lookup(string? text, Func<string, string?> lookup)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // A bare key that the lookup does not answer comes back as itself.
        return BareKey.IsMatch(text) ? lookup(text) ?? text : Resolve(text, lookup);
    }

    /// <summary>
    /// The distinct brace keys in a text, in order of first appearance.
    /// </summary>
    public static IReadOnlyList<string> Keys(string? text)
    {
        var keys = new List<string>();
        if (string.IsNullOrEmpty(text)) return keys;
        foreach (System.Text.RegularExpressions.Match hit in KeyPattern.Matches(text!))
        {
            // Repeats are dropped and first order kept: "{A}{B}{A}" gives A, B.
            if (!keys.Contains(hit.Groups[1].Value)) keys.Add(hit.Groups[1].Value);
        }
        return keys;
    }

    /// <summary>
    /// Substitutes the arguments into a text through <see cref="Peldelix.Ui.Engine_UiGuiText"/>.
    /// </summary>
    public static string Format(string text, IReadOnlyList<string>? args)
    {
        // With null or no arguments the text comes back untouched.
        return args is { Count: > 0 } ? Peldelix.Ui.Engine_UiGuiText.Substitute(text, args) : text;
    }

    /// <summary>
    /// Resolves a key. It tries <paramref name="book"/> first, then the tables in the asked culture, then the engine's own words.
    /// </summary>
    /// <param name="book">A lookup that is tried first, or null when there is none.</param>
    /// <param name="tables">The language tables a mod ships, already read.</param>
    /// <param name="culture">The culture to look the key up in.</param>
    public static string? Find(string key, Func<string, string?>? book, Tables tables, string? culture)
    {
        if (string.IsNullOrEmpty(key)) return null;
        string? own = book?.Invoke(key);
        // An empty string from the book counts as no answer, so the tables still get their turn.
        if (own is { Length: > 0 }) return own;
        // The tables fall back to the English table before the engine's words are tried. So a
        // mod's English word wins over the engine's word in the asked culture.
        return tables.Find(culture, key) ?? EngineWord(culture, key);
    }

    /// <summary>
    /// The engine's own word for a culture, falling back to the English one. Null when the key is not one of the engine's words.
    /// </summary>
    public static string? EngineWord(string? culture, string key)
    {
        // A culture that does not normalize is treated as the fallback culture.
        string target = Peldelix.Text.Engine_GameCulture.Normalize(culture) ?? Fallback;
        // EngineWords[Fallback] is indexed without a check. BuildEngineWords must always add the
        // fallback culture.
        return EngineWords.TryGetValue(target, out Dictionary<string, string>? words) && words.TryGetValue(key, out string? word)
            ? word
            : EngineWords[Fallback].TryGetValue(key, out string? english) ? english : null;
    }

    /// <summary>
    /// The engine words, keyed by culture.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> BuildEngineWords()
    {
        var words = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        // Every culture gets the same four keys. Adding a culture a second time replaces its
        // words.
        void Add(string culture, string on, string off, string key, string pad) => words[culture] =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [OnTag] = on, [OffTag] = off, [InputKeyRow] = key, [InputPadRow] = pad
            };
        // Must stay: EngineWord reads this entry unchecked.
        Add(Fallback, "On", "Off", "%1 (key)", "%1 (pad)");
        Add("fr-fr", "Activé", "Désactivé", "%1 (touche)", "%1 (manette)");
        Add("de-de", "An", "Aus", "%1 (Taste)", "%1 (Pad)");
        Add("it-it", "Sì", "No", "%1 (tasto)", "%1 (pad)");
        Add("es-es", "Sí", "No", "%1 (tecla)", "%1 (mando)");
        Add("ru-ru", "Вкл.", "Выкл.", "%1 (клавиша)", "%1 (геймпад)");
        Add("pl-pl", "Wł.", "Wył.", "%1 (klawisz)", "%1 (pad)");
        Add("cs-cz", "Zapnuto", "Vypnuto", "%1 (klávesa)", "%1 (ovladač)");
        Add("sk-sk", "Zapnuto", "Vypnuto", "%1 (klávesa)", "%1 (ovladač)");
        Add("hu-hu", "Be", "Ki", "%1 (billentyű)", "%1 (kontroller)");
        Add("ja-jp", "オン", "オフ", "%1 (キー)", "%1 (パッド)");
        Add("ko-kr", "켜기", "끄기", "%1 (키)", "%1 (패드)");
        Add("zh-cht", "開", "關", "%1 (按鍵)", "%1 (手把)");
        return words;
    }

    /// <summary>The culture a package table belongs to, or null when it is not a book.</summary>
    public static string? CultureOfBook(string table)
    {
        // Backslashes and a leading slash are evened out, so "\files\x\text\book.babel.csv" and
        // "x/text/book.babel" are tested alike.
        string path = table.Replace('\\', '/').TrimStart('/');
        if (path.StartsWith("files/", StringComparison.OrdinalIgnoreCase))
        {
            path = path["files/".Length..];
        }
        if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the four characters of ".csv".
            path = path[..^4];
        }
        const string Suffix = "/text/book.babel";
        // Example: "files/fr-fr/text/book.babel.csv" trims to "fr-fr/text/book.babel", which ends
        // in the suffix, so BabelOverlay.CultureOf gets the trimmed path.
        return path.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)
            ? BabelOverlay.CultureOf(path)
            : null;
    }

    /// <summary>The mounted tables as they now read.</summary>
    public static Tables Mounted => _mounted;

    /// <summary>Replaces the mounted tables. Null stands for no tables.</summary>
    public static void UseMounted(Tables? tables) => _mounted = tables ?? Tables.Empty;

    /// <summary>
    /// Resolves a key in the running game: its strings, then the mounted tables, then the engine's words, all in the current culture.
    /// </summary>
    public static string? Find(string key) => Find(key, RunningBook, _mounted, Peldelix.Text.Engine_GameCulture.Current);

    /// <summary>
    /// The running game's string for a key, or for the key with a TEXT_ prefix. Null when the game has none or cannot be asked.
    /// </summary>
    private static string? RunningBook(string key)
    {
        try
        {
            Peldelix.Text.Engine_BabelDatabase? strings = Peldelix.Core.Engine_TitleGame.Active.Strings;
            if (strings == null) return null;
            if (strings.TryGetString(key, out string? text) && text.Length != 0) return text;
            // The TEXT_ retry is skipped for a key that already has the prefix, so TEXT_TEXT_ is
            // never asked.
            return !key.StartsWith("TEXT_", StringComparison.Ordinal)
                && strings.TryGetString("TEXT_" + key, out string? prefixed) && prefixed.Length != 0
                ? prefixed
                : null;
        }
        catch (Exception)
        {
            // Any exception from asking the game counts as no string, so resolving goes on to the
            // tables.
            return null;
        }
    }

    /// <summary>Resolves a text's tags in the running game.</summary>
    public static string Game(string? text) => Resolve(text, Find);

    /// <summary>Looks up a bare key or resolves a text's tags in the running game, then substitutes the arguments.</summary>
    public static string Text(string? text, IReadOnlyList<string>? args = null) => Format(Lookup(text, Find), args);

    /// <summary>A key's word in the running game, or the key itself.</summary>
    public static string Word(string key) => Find(key) ?? key;

    /// <summary>
    /// The current culture. It reads the installed game's culture once, as long as none is known yet.
    /// </summary>
    public static string InstallCulture()
    {
        lock (Gate)
        {
            // The check and the flag sit under Gate, so only one thread reads the install. A
            // culture already installed means it is never read.
            if (!_installRead && Peldelix.Text.Engine_GameCulture.Installed.Count == 0)
            {
                // Set before the read, so a read that throws is not tried again on every call.
                _installRead = true;
                try
                {
                    Peldelix.Text.Engine_GameCulture.UseInstall(InstalledGame());
                }
                catch (Exception)
                {
                    // An install that cannot be read keeps the current culture.
                }
            }
        }
        return Peldelix.Text.Engine_GameCulture.Current;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string InstalledGame() => Peldelix.Core.Engine_GameData.Resolve();

    /// <summary>
    /// Resolves a text's tags through one mod's own tables in the installed game's culture.
    /// </summary>
    public static string ForMod(string? source, string? text)
    {
        // Tag-free text skips reading the mod's tables at all.
        if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text ?? string.Empty;
        Tables tables = Of(source);
        string culture = InstallCulture();
        // No book is passed, so the running game's strings never answer here. Only the mod's
        // tables and the engine's words do.
        return Resolve(text, key => Find(key, null, tables, culture));
    }

    /// <summary>Resolves a text through an installed mod's tables: its package when it has one, otherwise its folder.</summary>
    public static string ForMod(ModInstall install, string text) =>
        ForMod(!string.IsNullOrEmpty(install.PackagePath) ? install.PackagePath : install.Root, text);

    /// <summary>An installed mod's title in the player's language, or its name when it has no title.</summary>
    public static string TitleOf(ModInstall install) =>
        install.Metadata.Title.Length == 0 ? install.Name : ForMod(install, install.Metadata.Title);

    /// <summary>
    /// The tables a mod's package file or loose folder ships. They are cached per source until the files change. Empty when there are none or they cannot be read.
    /// </summary>
    public static Tables Of(string? source)
    {
        if (string.IsNullOrEmpty(source)) return Tables.Empty;
        try
        {
            // A file counts as a package. Anything else is taken as a loose folder.
            bool isPackage = File.Exists(source);
            List<string> files = isPackage ? new List<string>() : LooseTables(source);
            // A package is stamped by its write time XOR its length. A folder is stamped by its
            // language files.
            long stamp = isPackage
                ? File.GetLastWriteTimeUtc(source).Ticks ^ new FileInfo(source).Length
                : Stamp(files);
            lock (Gate)
            {
                // A cached entry counts only while its stamp matches. A changed file forces a new
                // read.
                if (_ofMod.TryGetValue(source, out (long Stamp, Tables Tables) cached) && cached.Stamp == stamp)
                {
                    return cached.Tables;
                }
            }
            // The read runs outside the lock. Two threads may both read, and the last one to store
            // wins.
            Tables tables = isPackage ? ReadPackage(source) : Tables.FromFiles(ReadLoose(source, files));
            lock (Gate)
            {
                _ofMod[source] = (stamp, tables);
            }
            return tables;
        }
        catch (Exception)
        {
            // A failure is not cached, so the next call tries again.
            return Tables.Empty;
        }
    }

    /// <summary>The books inside a mod package.</summary>
    private static Tables ReadPackage(string path)
    {
        if (!F2ModPackage.TryOpen(path, out F2ModPackage? package, out _) || package == null) return Tables.Empty;
        var books = new List<(string Table, string Text)>();
        using (package)
        {
            foreach (F2ModEntry entry in package.Entries)
            {
                // Only book entries are decoded, as UTF-8. Other entries are never read.
                if (CultureOfBook(entry.Path) != null)
                {
                    books.Add((entry.Path, Encoding.UTF8.GetString(package.ReadEntryBytes(entry))));
                }
            }
        }
        return Tables.FromFiles(books);
    }

    /// <summary>The language files of a loose mod folder, in ordinal order.</summary>
    private static List<string> LooseTables(string folder)
    {
        var files = new List<string>();
        // Both language folders are searched with their subfolders. Only *.babel.csv files count.
        foreach (string dir in new[] { Path.Combine(folder, "language"), Path.Combine(folder, "files", "language") })
        {
            if (Directory.Exists(dir))
            {
                files.AddRange(Directory.EnumerateFiles(dir, "*.babel.csv", SearchOption.AllDirectories));
            }
        }
        // A fixed order keeps both the stamp and the later-rows-win result the same whatever order
        // the disk lists files in.
        files.Sort(StringComparer.Ordinal);
        return files;
    }

    /// <summary>A stamp that changes when the files or their write times change.</summary>
    private static long Stamp(List<string> files)
    {
        // Starts from the count, and each step is (stamp * 31) XOR ticks. With two files: ((2 *
        // 31) ^ t1) * 31 ^ t2.
        long stamp = files.Count;
        foreach (string file in files)
        {
            stamp = stamp * 31L ^ File.GetLastWriteTimeUtc(file).Ticks;
        }
        return stamp;
    }

    /// <summary>Each loose file's path within the folder, with its text.</summary>
    private static IEnumerable<(string Table, string Text)> ReadLoose(string folder, List<string> files)
    {
        foreach (string file in files)
        {
            // Paths are relative with forward slashes, so CultureOfBook sees the same shape as
            // package entries.
            yield return (Path.GetRelativePath(folder, file).Replace('\\', '/'), File.ReadAllText(file));
        }
    }

    /// <summary>A mod's language tables by culture. Later rows win over earlier ones.</summary>
    public sealed class Tables
    {
        /// <summary>Culture, then key, then text.</summary>
        private readonly Dictionary<string, Dictionary<string, string>> _byCulture;

        private Tables(Dictionary<string, Dictionary<string, string>> byCulture) => _byCulture = byCulture;

        /// <summary>The cultures the mod ships a table for.</summary>
        public IReadOnlyCollection<string> Cultures => _byCulture.Keys;

        public bool IsEmpty => _byCulture.Count == 0;

        /// <summary>One key in one culture. Null when the culture or the key is missing.</summary>
        public string? Get(string culture, string key)
        {
            // A culture that does not normalize finds nothing.
            string resolved = Peldelix.Text.Engine_GameCulture.Normalize(culture);
            return resolved != null && _byCulture.TryGetValue(resolved, out Dictionary<string, string>? keys)
                && keys.TryGetValue(key, out string? text) ? text : null;
        }

        /// <summary>The key in the asked culture, falling back to the fallback culture.</summary>
        public string? Find(string culture, string key)
        {
            // When the asked culture is the fallback itself, the same lookup simply runs twice.
            return Get(culture, key) ?? Get(Fallback, key);
        }

        /// <summary>
        /// Reads every book among a mod's tables. A table that is not a book is left out (ModText.CultureOfBook).
        /// </summary>
        public static Tables From(IEnumerable<(string Table, IEnumerable<BabelOverlayRow> Rows)> tables)
        {
            var byCulture = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            foreach ((string table, IEnumerable<BabelOverlayRow> rows) in tables)
            {
                string? culture = ModText.CultureOfBook(table);
                if (culture == null) continue;
                // Several books of one culture merge into one map. A key in a later book
                // overwrites an earlier one.
                if (!byCulture.TryGetValue(culture, out Dictionary<string, string>? keys))
                {
                    keys = new Dictionary<string, string>(StringComparer.Ordinal);
                    byCulture[culture] = keys;
                }
                foreach (BabelOverlayRow row in rows)
                {
                    keys[row.Key] = row.Value;
                }
            }
            // With no book at all, the shared Empty comes back.
            return byCulture.Count == 0 ? Empty : new Tables(byCulture);
        }

        /// <summary>Reads tables that are given as their path and their CSV text. A table that is not a book is left out (ModText.CultureOfBook).</summary>
        public static Tables FromFiles(IEnumerable<(string Table, string Text)> files)
        {
            var tables = new List<(string Table, IEnumerable<BabelOverlayRow> Rows)>();
            foreach ((string table, string text) in files)
            {
                tables.Add((table, BabelOverlay.ParseCsv(text, new List<string>())));
            }
            return From(tables);
        }

        /// <summary>No tables.</summary>
        public static readonly Tables Empty = new(new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal));
    }
}
