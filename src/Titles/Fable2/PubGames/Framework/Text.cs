/*
 * Stores localized strings by id, each with an optional PubTextFormat whose properties are
 * nullable, so an unset attribute stays distinct from a set one. SetString adds or replaces an
 * entry with no format, which drops any attributes already attached to that id. SetAttribute then
 * parses an attribute name and its string value onto the entry's format, creating the format the
 * first time it is needed. LocalizeString expands escaped newline and tab sequences and $-prefixed
 * variables. Localize writes the text, and the format if there is one, onto an IPubClip.
 */
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// A property left null means that attribute was never set or its value failed to parse.
/// </summary>
public sealed class PubTextFormat
{
    public string? Align { get; set; }

    public int? BlockIndent { get; set; }

    public bool? Bold { get; set; }

    public bool? Bullet { get; set; }

    public int? Color { get; set; }

    public string? Font { get; set; }

    public int? Indent { get; set; }

    public bool? Italic { get; set; }

    public int? Leading { get; set; }

    public int? LeftMargin { get; set; }

    public int? RightMargin { get; set; }

    public int? Size { get; set; }

    public string? Target { get; set; }

    public bool? Underline { get; set; }

    public string? Url { get; set; }
}

public sealed class FormattedText
{
    public FormattedText(string text, PubTextFormat? textFormat)
    {
        Text = text;
        Format = textFormat;
    }

    public string Text { get; }

    /// <summary>
    /// Settable so that SetAttribute can attach a format created after the entry.
    /// </summary>
    public PubTextFormat? Format { get; set; }
}

public sealed class Localizer
{
    private readonly Dictionary<string, FormattedText> _dictionary = [];

    public void SetString(string id, string locText)
    {
        // Replacing an entry discards its format, so attributes must be set after the string.
        _dictionary[id] = new FormattedText(locText, textFormat: null);
    }

    public bool Contains(string id)
    {
        return _dictionary.ContainsKey(id);
    }

    public IEnumerable<string> Keys()
    {
        return _dictionary.Keys;
    }

    public string LocalizeString(string id, IReadOnlyDictionary<string, string>? variables = null)
    {
        // An unknown id comes back unchanged instead of failing, so a missing entry shows its key.
        if (!_dictionary.TryGetValue(id, out FormattedText? text))
        {
            return id;
        }

        string result = text.Text;
        // Turns the two-character sequences backslash-n and backslash-t stored in the text into
        // real newline and tab characters.
        result = result.Replace("\\n", "\n").Replace("\\t", "\t");

        if (variables is not null)
        {
            // Plain text replacement runs in the dictionary's enumeration order. For example, with
            // name=Bob, "Hi $name" becomes "Hi Bob", and a later key can also match text an
            // earlier value inserted.
            foreach ((string key, string value) in variables)
            {
                result = result.Replace("$" + key, value);
            }
        }

        return result;
    }

    public PubTextFormat? GetTextFormat(string id)
    {
        if (!_dictionary.TryGetValue(id, out FormattedText? text))
        {
            return null;
        }

        return text.Format;
    }

    public void Localize(IPubClip target, string id, IReadOnlyDictionary<string, string>? variables = null)
    {
        // The text is set even for an unknown id, where it is the id itself. The format is applied
        // only when the entry has one.
        target.Text = LocalizeString(id, variables);

        PubTextFormat? format = GetTextFormat(id);
        if (format is not null)
        {
            target.SetTextFormat(format);
        }
    }

    public void SetAttribute(string id, string attribute, string? setting)
    {
        // Attributes for ids not yet added with SetString are ignored.
        if (!_dictionary.TryGetValue(id, out FormattedText? text))
        {
            return;
        }

        // Edits the entry's existing format in place, or builds a new one that is attached at the
        // end.
        PubTextFormat format = text.Format ?? new PubTextFormat();

        switch (attribute)
        {
            case "align":
                format.Align = setting;
                break;
            case "blockIndent":
                format.BlockIndent = ToInt(setting);
                break;
            case "bold":
                format.Bold = ToBool(setting);
                break;
            case "bullet":
                format.Bullet = ToBool(setting);
                break;
            case "color":
                format.Color = ToInt(setting);
                break;
            case "font":
                format.Font = setting;
                break;
            case "indent":
                format.Indent = ToInt(setting);
                break;
            case "italic":
                format.Italic = ToBool(setting);
                break;
            case "leading":
                format.Leading = ToInt(setting);
                break;
            case "leftMargin":
                // For the margins a null setting keeps the previous value. Other numeric
                // attributes are cleared to null by a null or unparsable setting.
                if (setting is not null)
                {
                    format.LeftMargin = ToInt(setting);
                }

                break;
            case "rightMargin":
                if (setting is not null)
                {
                    format.RightMargin = ToInt(setting);
                }

                break;
            case "size":
                format.Size = ToInt(setting);
                break;
            case "target":
                format.Target = setting;
                break;
            case "underline":
                format.Underline = ToBool(setting);
                break;
            case "url":
                format.Url = setting;
                break;
            // Unknown attribute names return before the attach step, so a new format is never
            // attached for them.
            default:
                return;
        }

        // Attaches the format only when the entry had none, since an existing format was already
        // changed in place.
        text.Format ??= format;
    }

    private static bool? ToBool(string? text)
    {
        // Case-insensitive: "True" and "FALSE" both parse, and anything else, including null,
        // gives null.
        return text?.ToLowerInvariant() switch
        {
            "true" => true,
            "false" => false,
            _ => null
        };
    }

    private static int? ToInt(string? text)
    {
        // "12" gives 12, while "abc" or a value outside the int range gives null.
        return text is not null && int.TryParse(text, out int result)
            ? result
            : null;
    }
}
