/*
 * Turns item tags into readable labels, formats fallback labels for records without a name, and
 * orders labels. Prettify strips at most one known prefix and the name suffix, then title-cases
 * underscore-separated words, while CompareLabels supplies a case-insensitive sort order.
 */
using System.Text;
using Peldelix.Gdb;

namespace Peldelix.Equipment;

public static class Engine_ItemLabels
{
    /// <summary>Tag prefixes stripped before a tag is prettified.</summary>
    static readonly string[] Prefixes = { "INV_ITEM_", "OBJECT_", "TEXT_" };

    /// <summary>Suffix stripped from name tags.</summary>
    public const string NameSuffix = "_NAME";

    /// <summary>
    /// For example "INV_ITEM_IRON_SWORD_NAME" loses its prefix and suffix to become "IRON_SWORD",
    /// then "Iron Sword".
    /// </summary>
    public static string Prettify(string tag)
    {
        if (tag.Length == 0) return tag;
        foreach (string prefix in Prefixes)
        {
            // The strict length check keeps a tag that equals a prefix from being cut to empty.
            if (tag.Length > prefix.Length && tag.StartsWith(prefix, System.StringComparison.Ordinal))
            {
                tag = tag[prefix.Length..];
                break;
            }
        }
        if (tag.Length > NameSuffix.Length && tag.EndsWith(NameSuffix, System.StringComparison.Ordinal))
            tag = tag[..^NameSuffix.Length];

        // A tag without underscores that already has lowercase letters is returned as it is.
        bool mixedCase = false;
        foreach (char c in tag)
            if (char.IsLower(c)) { mixedCase = true; break; }
        // A tag such as "IronSword" passes through unchanged, whereas "IRONSWORD" becomes
        // "Ironsword".
        if (tag.IndexOf('_') < 0 && mixedCase)
            return tag;

        var sb = new StringBuilder(tag.Length);
        bool capitalise = true;
        foreach (char c in tag)
        {
            if (c == '_')
            {
                sb.Append(' ');
                capitalise = true;
                continue;
            }
            sb.Append(capitalise ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
            capitalise = false;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Record hash 0x1A gives "unnamed 0x0000001A".
    /// </summary>
    public static string Unnamed(uint recordHash) => $"unnamed 0x{recordHash:X8}";

    public static int CompareLabels(string a, string b)
    {
        // Compare case-insensitively, length breaking ties.
        int n = System.Math.Min(a.Length, b.Length);
        for (int i = 0; i < n; i++)
        {
            int x = char.ToLowerInvariant(a[i]);
            int y = char.ToLowerInvariant(b[i]);
            // Only the sign matters to callers; "ab" and "AB" compare equal, since length only
            // breaks ties.
            if (x != y) return x - y;
        }
        return a.Length - b.Length;
    }
}
