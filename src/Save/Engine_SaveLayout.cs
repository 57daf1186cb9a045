using System.Globalization;
using System.Text;
using Peldelix.Core;

namespace Peldelix.Save;

/// <summary>
/// The folder layout of saves under a profile: one folder per title, keyed by the title's save folder
/// name, with the save type one level down.
/// </summary>
public static class Engine_SaveLayout
{
    public const string RootFolderName = "saves";

    public const string ProfilesFileName = "profiles.toml";
    public const string ProfileIdFileName = ".profile";
    public const string MigrationLogName = "migration.log";

    public const string IdentityFolderName = "rexnet";
    public const string ProfileNameFileName = "profile_name.txt";

    public const string SaveGameType = "00000001";

    public const string HeadersFolderName = "Headers";

    public const string SettingsFolderName = "profile";

    public const string OlderSavesFolderName = "Older saves";

    /// <summary>
    /// Same text as SaveExport.ExportFolderName.
    /// </summary>
    public const string ExportFolderName = "save-export";

    public const string SdkAchievementsFileName = "achievements.toml";

    public static string Root(string assetsDirectory)
    {
        return Path.Combine(assetsDirectory, RootFolderName);
    }

    /// <summary>
    /// One installation's save folder, by its title id.
    /// </summary>
    /// <remarks>
    /// A title id no known title carries falls back to the id itself in eight hex digits.
    /// </remarks>
    public static string GameFolder(uint titleId)
    {
        // The first title carrying the id wins if several do.
        return Engine_Title.All.FirstOrDefault(title => title.TitleId == titleId)?.SaveFolder
            ?? TitleIdText(titleId);
    }

    /// <summary>The title identifier in eight hex digits.</summary>
    public static string TitleIdText(uint titleId) => titleId.ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>One installation's folder under a profile.</summary>
    public static string GameDirectory(string profileDirectory, uint titleId) =>
        Path.Combine(profileDirectory, GameFolder(titleId));

    /// <summary>Where one installation's saves live under a profile.</summary>
    /// <remarks>
    /// Reached through <see cref="GameFolder(UInt32)"/>, which is the one place the mapping lives.
    /// </remarks>
    public static string SaveGames(string profileDirectory, uint titleId) =>
        Path.Combine(GameDirectory(profileDirectory, titleId), SaveGameType);

    /// <summary>
    /// Headers sit one level deeper than saves: profile, game folder, Headers, then the save type.
    /// </summary>
    public static string Headers(string profileDirectory, uint titleId) =>
        Path.Combine(GameDirectory(profileDirectory, titleId), HeadersFolderName, SaveGameType);

    public static string Settings(string profileDirectory, uint titleId) =>
        Path.Combine(GameDirectory(profileDirectory, titleId), SettingsFolderName);

    public static string OlderSaves(string profileDirectory, uint titleId) =>
        Path.Combine(GameDirectory(profileDirectory, titleId), OlderSavesFolderName);

    /// <summary>
    /// Where the account identity folder sits under a profile.
    /// </summary>
    public static string Identity(string profileDirectory) => Path.Combine(profileDirectory, IdentityFolderName);

    /// <summary>
    /// The <c>titleId=folderName;...</c> string built from <see cref="Engine_Title.All" />.
    /// </summary>
    public static string TitleFoldersArgument() =>
        string.Join(';', Engine_Title.All.Select(title => TitleIdText(title.TitleId) + "=" + title.SaveFolder));

    /// <summary>
    /// Makes a name usable as a folder name: reserved and control characters become spaces, runs of spaces
    /// collapse, leading and trailing dots and spaces go, and the result is capped at 64 characters.
    /// </summary>
    /// <remarks>
    /// Empty when nothing usable remains, which callers reject.
    /// </remarks>
    public static string SanitizeFolderName(string? name)
    {
        // Null, empty and whitespace-only names all give an empty result.
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        StringBuilder safe = new(name.Length);
        foreach (char c in name)
        {
            // These are the characters reserved on Windows. Each becomes a space rather than being
            // dropped, so words stay apart; for example, "My Save: Part 2" becomes "My Save Part
            // 2".
            char replaced = c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|' || char.IsControl(c)
                ? ' '
                : c;
            // No leading space and no two spaces in a row.
            if (replaced == ' ' && (safe.Length == 0 || safe[safe.Length - 1] == ' '))
            {
                continue;
            }
            safe.Append(replaced);
        }

        // A name that is nothing but dots is a relative path rather than a name.
        string result = safe.ToString()
            .Trim()
            .TrimStart('.')
            .TrimEnd('.', ' ');
        // Cutting at 64 can expose a trailing dot or space, which is trimmed again, so the result
        // may be shorter than 64.
        if (result.Length > 64)
        {
            result = result.Substring(0, 64).TrimEnd('.', ' ');
        }
        return result is "." or ".." ? string.Empty : result;
    }
}
