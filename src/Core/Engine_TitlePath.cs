namespace Peldelix.Core;

/// <summary>
/// A virtual path's title qualifier, so that a file written for one title is
/// never read as the other's.
///
/// The qualifier is the title folder's own name behind an '@' marker: "@",
/// the folder name, then a slash and the remainder. "@Fable3/game/file"
/// is Fable 3's copy of "game/file". A bare path carries no qualifier.
/// </summary>
public static class Engine_TitlePath
{
    /// <summary>The marker that leads a qualified path.</summary>
    private const char Marker = '@';

    /// <summary>Qualifies a relative virtual path with its title.</summary>
    public static string Make(Engine_Title title, string path) =>
        path.Length == 0 ? $"{Marker}{title.Folder}" : $"{Marker}{title.Folder}/{path}";

    /// <summary>
    /// Reads a qualifier, if one leads the path. A path that starts with the
    /// marker but names no title is not a qualification at all — it stays
    /// ordinary path text.
    /// </summary>
    public static bool TrySplit(string path, out Engine_Title title, out string rest)
    {
        // Only meaningful when this returns true. On false, title is null and rest is the whole
        // path.
        title = null!;
        rest = path;
        if (path.Length < 2 || path[0] != Marker)
            return false;
        // Only the first slash splits. "@Fable3" alone gives an empty rest, and folder names match
        // ignoring case.
        int delimiter = path.IndexOf('/');
        string name = delimiter < 0 ? path[1..] : path[1..delimiter];
        foreach (Engine_Title candidate in Engine_Title.All)
            if (string.Equals(candidate.Folder, name, StringComparison.OrdinalIgnoreCase))
            {
                title = candidate;
                rest = delimiter < 0 ? string.Empty : path[(delimiter + 1)..];
                return true;
            }
        return false;
    }
}
