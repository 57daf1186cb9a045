using System.Collections.Generic;
using System.Text;

namespace Peldelix.Core;

/// RFC 4180 field splitting plus backslash escapes inside fields: `\n`, `\r`,
/// `\t` and `\\` are unescaped, any other backslash sequence stays as written.
public static class Engine_Csv
{
    /// One record's raw fields; a doubled quote inside a quoted field becomes
    /// one quote (unescape runs per field, after the split).
    public static List<string> SplitLine(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool inQuote = false;
        // A quote can open anywhere in a field and the quote characters themselves are dropped.
        // For example, a"b,c"d yields the single field ab,cd.
        for (int i = 0; i < line.Length; ++i)
        {
            char c = line[i];
            if (inQuote)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        ++i;
                    }
                    else inQuote = false;
                }
                else sb.Append(c);
            }
            else if (c == '"') inQuote = true;
            else if (c == ',') { fields.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last field is always added, so an empty line gives one empty field and a trailing
        // comma gives a trailing empty field.
        fields.Add(sb.ToString());
        return fields;
    }

    public static string Unescape(string value)
    {
        if (!value.Contains('\\')) return value;
        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; ++i)
        {
            // A lone backslash at the end of the value is copied as is.
            if (value[i] != '\\' || i + 1 >= value.Length) { sb.Append(value[i]); continue; }
            char c = value[++i];
            sb.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t',
                '\\' => '\\', _ => c });
            // For an unknown escape the backslash is put back before the character just appended,
            // so \q stays \q.
            if (c is not ('\\' or 'n' or 'r' or 't')) sb.Insert(sb.Length - 1, '\\');
        }
        return sb.ToString();
    }
}
