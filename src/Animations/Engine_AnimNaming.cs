using System.Text;

namespace Peldelix.Animations;

/// <summary>
/// Folder/file naming for extracted animation families. `shadow_` variants
/// share the identity of their parent so both can carry the same clip names.
/// </summary>
public static class Engine_AnimNaming
{
    /// <summary>
    /// Lowercases the name and turns spaces, '-' and '.' into '_';
    /// leading/trailing '_' are trimmed.
    /// </summary>
    public static string Plain(string name)
    {
        // Null and empty both give an empty string.
        if (string.IsNullOrEmpty(name))
            return string.Empty;
        var builder = new StringBuilder(name.Length);
        foreach (char ch in name)
            builder.Append(ch is ' ' or '-' or '.' ? '_' : char.ToLowerInvariant(ch));
        return builder.ToString().Trim('_');
    }

    /// <summary>Folder/storage identity: strips the shadow_ prefix so parent
    /// and shadow share the same identity (sibling dirs / same table key).</summary>
    public static string WithoutShadow(string name) =>
        name.StartsWith("shadow_", System.StringComparison.Ordinal) && name.Length > 7
            ? name[7..]
            : name;

    /// <summary>Archive symbol/file normalizer: lowercase + shadow_ stripped.</summary>
    public static string Normalise(string name) => WithoutShadow(Plain(name));

    /// <summary>
    /// Make one clip name safe as a filename fragment. Letters and digits
    /// (including non-ASCII), <c>-</c> and <c>_</c> pass through; everything
    /// else becomes <c>_</c>, then leading/trailing <c>_</c> are trimmed.
    /// An empty result becomes "clip".
    /// </summary>
    public static string CleanClipName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return "clip";
        var builder = new StringBuilder(name.Length);
        // char.IsLetterOrDigit is Unicode-aware, so accented letters stay. "walk.01 (loop)"
        // becomes "walk_01__loop".
        foreach (char ch in name)
            builder.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
        string cleaned = builder.ToString().Trim('_');
        // A name made only of punctuation, such as "...", also ends up as "clip".
        return cleaned.Length == 0 ? "clip" : cleaned;
    }

}
