using System.Globalization;
using Peldelix.Core;


namespace Peldelix.Text;

/// <summary>
/// One parsed line of an overlay CSV: the key exactly as written, and its text.
/// </summary>
public sealed class BabelOverlayRow
{
    /// <summary>
    /// 1-based line number in the CSV text.
    /// </summary>
    public int Line;
    public string Key = "";
    public string Value = "";
    public string Mod = "";
}

/// <summary>
/// The outcome of folding one CSV into a database: the bytes to publish, what
/// was actually written, and what was refused and why.
/// </summary>
public sealed class BabelOverlayResult
{
    /// <summary>How many keys were written.</summary>
    public int Applied;
    /// <summary>
    /// True when at least one key was handed to the writer, not when any text actually differs.
    /// </summary>
    public bool Changed => Applied != 0;

    /// <summary>The bytes to publish — the original untouched when <see cref="Changed"/> is false.</summary>
    public byte[] Bytes = Array.Empty<byte>();

    public List<string> Errors = new();
}

/// <summary>
/// The translation-overlay path: text a mod ships as a spreadsheet becomes an
/// edit to the game's own text database.
/// </summary>
public static class BabelOverlay
{
    /// <summary>
    /// The suffix a mod names an overlay CSV with.
    /// </summary>
    public const string CsvSuffix = ".babel.csv";

    /// <summary>
    /// Reads a Babel CSV's rows: an optional first-line header whose key is
    /// <c>key</c>, then one key and its text per row, optionally with a type
    /// column between them. Blank lines and lines starting with <c>#</c> are
    /// skipped.
    /// </summary>
    public static List<BabelOverlayRow> ParseCsv(string text, List<string> errors)
    {
        var result = new List<BabelOverlayRow>();
        if (string.IsNullOrEmpty(text)) return result;

        bool first = true;
        // Line endings are normalised first, so reported line numbers match the file's lines.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        for (int number = 0; number < lines.Length; number++)
        {
            // The whole line is trimmed, so the last cell loses its trailing spaces while inner
            // cells keep theirs.
            string line = lines[number].Trim();
            if (line.Length == 0 || line[0] == '#') continue;

            List<string> cells = Engine_Csv.SplitLine(line);
            if (cells.Count < 2)
            {
                errors.Add($"line {number + 1}: expected key,value — got {cells.Count} column(s)");
                continue;
            }

            string key = cells[0].Trim();
            // A three-column file names the column it carries — only `text` rows
            // are taken, the rest are refused below.
            string type = cells.Count >= 3 ? cells[1].Trim() : "text";
            string value = cells.Count >= 3 ? cells[2] : cells[1];

            // Only the first non-blank, non-comment line can be a header. A later row keyed `key`
            // is taken as data.
            if (first && key.Equals("key", StringComparison.OrdinalIgnoreCase)) { first = false; continue; }
            first = false;

            if (key.Length == 0) { errors.Add($"line {number + 1}: the key cannot be empty"); continue; }
            if (!type.Equals("text", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"line {number + 1}: '{type}' rows are not applied — an overlay changes " +
                           "text, and speech links, groups and speaker names are carried across unchanged.");
                continue;
            }

            // Repeated keys are all kept here; Apply lets the last one win.
            result.Add(new BabelOverlayRow { Key = key, Value = Engine_Csv.Unescape(value), Line = number + 1 });
        }

        return result;
    }

    /// <summary>
    /// The table a mod's CSV names, rewritten for <paramref name="culture"/>, or
    /// <c>null</c> when the mod already ships its own table for that culture.
    /// Tables outside the fallback culture's folder are returned unchanged.
    /// </summary>
    public static string? TableForCulture(string table, IReadOnlyCollection<string> modTables, string culture)
    {
        // An invalid culture name, or the fallback culture itself, keeps the table as named.
        string? folder = Engine_GameCulture.Normalize(culture);
        if (folder is null || string.Equals(folder, Engine_GameCulture.Fallback, StringComparison.Ordinal))
            return table;

        // A table under the fallback culture's folder is published under the
        // requested culture's folder.
        foreach (string prefix in new[] { "language/", "data/language/" })
        {
            string pooled = prefix + Engine_GameCulture.Fallback + "/";
            if (!table.StartsWith(pooled, StringComparison.OrdinalIgnoreCase)) continue;

            // With culture fr-fr, for example, language/en-uk/text/a.babel.csv becomes
            // language/fr-fr/text/a.babel.csv.
            string rebased = prefix + folder + "/" + table[pooled.Length..];

            // A mod that shipped its own table for this language has made the choice
            // itself, and the stock table is left exactly as the framework wrote it.
            foreach (string mine in modTables)
                if (string.Equals(mine, rebased, StringComparison.OrdinalIgnoreCase)) return null;

            return rebased;
        }

        return table;
    }

    /// <summary>The culture folder a table sits in, or <c>null</c> when it is not under a language folder.</summary>
    public static string? CultureOf(string table)
    {
        foreach (string prefix in new[] { "language/", "data/language/" })
        {
            if (!table.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            int slash = table.IndexOf('/', prefix.Length);
            // A file directly under the prefix, or an empty segment such as language//a, has no
            // culture.
            return slash <= prefix.Length ? null : Engine_GameCulture.Normalize(table[prefix.Length..slash]);
        }
        return null;
    }

    /// <summary>
    /// Whether a CSV names a table in another culture than the given one and
    /// the fallback culture.
    /// </summary>
    public static bool IsOtherCultureTable(string table, string culture)
    {
        string? named = CultureOf(table);
        // A table outside every culture folder is never another culture's.
        return named is not null
            && !string.Equals(named, Engine_GameCulture.Normalize(culture), StringComparison.Ordinal)
            && !string.Equals(named, Engine_GameCulture.Fallback, StringComparison.Ordinal);
    }

    /// <summary>
    /// Folds rows into a database, keeping what the rows do not mention.
    /// </summary>
    public static BabelOverlayResult Apply(byte[] original, IReadOnlyList<BabelOverlayRow> rows)
    {
        var result = new BabelOverlayResult { Bytes = original };
        // With no rows, the original bytes are returned without even being parsed.
        if (rows.Count == 0) return result;

        Engine_BabelDatabase database;
        try { database = Engine_BabelDatabase.Parse(original); }
        catch (Exception e)
        {
            result.Errors.Add("the text database could not be read: " + e.Message);
            return result;
        }

        var edits = new Dictionary<uint, string>();
        // The last row for a key wins, including when a tag and a 0x literal name the same key.
        foreach (BabelOverlayRow row in rows) edits[ResolveKey(row.Key)] = row.Value;

        try
        {
            result.Bytes = Engine_BabelWriter.Write(database, edits, result.Errors);
            // Applied counts distinct keys passed to the writer. Anything the writer refused is
            // reported in Errors.
            result.Applied = edits.Count;
        }
        catch (Exception e)
        {
            result.Errors.Add("the text database could not be rebuilt: " + e.Message);
            // On failure the original bytes are published, and any errors the writer had already
            // added stay in the list.
            result.Bytes = original;
            result.Applied = 0;
        }

        return result;
    }

    /// <summary>
    /// A Babel key is an FNV hash, and a CSV may name it either way: the readable
    /// tag the code looks it up by, or the <c>0x</c> literal of the key itself.
    /// </summary>
    private static uint ResolveKey(string key)
    {
        // HeroTextSuffix plays no part here; invalid hex after 0x is hashed as text.
        if (key.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            uint.TryParse(key.AsSpan(2), NumberStyles.HexNumber,
                          CultureInfo.InvariantCulture, out uint literal))
        {
            return literal;
        }

        return Engine_GameHash.Fnv1(key);
    }
}
