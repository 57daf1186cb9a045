using System;
using System.Collections.Generic;
using Peldelix.AndroidRuntime;
using Peldelix.Text;

namespace Peldelix.Ui;

/// <summary>
/// How a GUI surface turns the guest's text tags into words.
///
/// A caption native carries a <c>TEXT_*</c> tag rather than words, so the tag is looked up in
/// the guest's string table. Where no table is available, or the tag is not in it, the words
/// come from <see cref="AndroidMenuWords"/> instead. Resolution is therefore two-valued — the
/// words, and whether they came from the real table — so the caller can know which it got.
/// </summary>
public static class Engine_UiGuiText
{
    /// <summary>The prefix the table's tags are spelled with. A tag asked for without it is
    /// also tried with it.</summary>
    public const string TagPrefix = "TEXT_";

    /// <summary>
    /// The guest's string for a tag, and whether that string came from the guest's table.
    /// Tags that do not resolve fall back to <see cref="AndroidMenuWords.ForPhone"/> and report
    /// <c>localised</c> false.
    /// </summary>
    public static string Resolve(string tag, Engine_BabelDatabase? strings, out bool localised)
    {
        // Only a hit in the table sets this true. Every fallback leaves it false.
        localised = false;
        // An empty tag gives an empty string and is not passed to the fallback words.
        if (string.IsNullOrEmpty(tag))
        {
            return string.Empty;
        }
        if (strings == null)
        {
            return AndroidMenuWords.ForPhone(tag);
        }
        // The tag is tried as given, then with the prefix. For example, "OK" tries "OK" and then
        // "TEXT_OK". A tag already prefixed is never prefixed twice.
        if (strings.TryGetString(tag, out string exact))
        {
            localised = true;
            return exact;
        }
        if (!tag.StartsWith(TagPrefix, StringComparison.Ordinal)
            && strings.TryGetString(TagPrefix + tag, out string tagged))
        {
            localised = true;
            return tagged;
        }
        return AndroidMenuWords.ForPhone(tag);
    }

    /// <inheritdoc cref="Resolve(string, Engine_BabelDatabase?, out bool)"/>
    public static string Resolve(string tag, Engine_BabelDatabase? strings) => Resolve(tag, strings, out _);

    /// <summary>
    /// Replaces <c>%N</c> placeholders in already-resolved text with the N-th value (1-based).
    /// A placeholder with no matching value is left as it is.
    /// </summary>
    public static string Substitute(string text, IReadOnlyList<string> values)
    {
        // With no values, the text comes back unchanged even if it has placeholders.
        if (string.IsNullOrEmpty(text) || values.Count == 0 || !text.Contains('%'))
        {
            return text;
        }
        var sb = new System.Text.StringBuilder(text.Length + 16);
        for (int i = 0; i < text.Length; i++)
        {
            // A '%' not followed by a digit, including a trailing one, is copied as is.
            if (text[i] != '%' || i + 1 >= text.Length || !char.IsDigit(text[i + 1]))
            {
                sb.Append(text[i]);
                continue;
            }
            int start = i + 1, len = 0, n = 0;
            // Reads every digit, so "%12" is placeholder 12, not placeholder 1 followed by '2'.
            while (start + len < text.Length && char.IsDigit(text[start + len]))
            {
                n = n * 10 + (text[start + len] - '0');
                len++;
            }
            // For example, with values ["a","b"], "%1 of %2" gives "a of b", while "%0", "%3" and
            // "%12" stay as written.
            if (n >= 1 && n <= values.Count)
            {
                sb.Append(values[n - 1]);
                // Leaves i on the last digit so the loop's increment steps past the number.
                i = start + len - 1;
            }
            else
            {
                // Only the '%' is copied here. Its digits are copied on the following iterations.
                sb.Append(text[i]);
            }
        }
        return sb.ToString();
    }
}
