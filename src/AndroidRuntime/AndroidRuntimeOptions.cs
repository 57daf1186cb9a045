using System.Text.Json;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// The private android-runtime.json the game host boots from: where the prepared game files and
/// the compiled ARM64 module are, whether intro movies are skipped and after how long, and an
/// optional folder whose saves are imported into an empty save directory.
/// </summary>
public sealed class AndroidRuntimeOptions
{
    public string GameRoot { get; }
    public string ModulePath { get; }
    public bool SkipMovies { get; }
    public double MovieDwellSeconds { get; }
    public string? SaveImportRoot { get; }

    private AndroidRuntimeOptions(string gameRoot, string modulePath, bool skipMovies, double movieDwellSeconds, string? saveImportRoot)
    {
        GameRoot = gameRoot;
        ModulePath = modulePath;
        SkipMovies = skipMovies;
        MovieDwellSeconds = movieDwellSeconds;
        SaveImportRoot = saveImportRoot;
    }

    /// <summary>
    /// Reads game_root and module_path (both required), skip_movies, movie_dwell_seconds and
    /// save_import_root. Relative paths are taken from userDirectory.
    /// </summary>
    public static AndroidRuntimeOptions Parse(string json, string userDirectory)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("android-runtime.json must hold an object");
            string Path_(string name, bool required)
            {
                if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
                    return required ? throw new InvalidDataException($"android-runtime.json lacks {name}") : "";
                string text = value.GetString() ?? "";
                if (text.Length == 0)
                    return required ? throw new InvalidDataException($"android-runtime.json lacks {name}") : "";
                return Path.GetFullPath(text, userDirectory);
            }
            bool skip = root.TryGetProperty("skip_movies", out JsonElement skipValue) && skipValue.GetBoolean();
            double dwell = root.TryGetProperty("movie_dwell_seconds", out JsonElement dwellValue) ? dwellValue.GetDouble() : 2.0;
            string import = Path_("save_import_root", false);
            return new AndroidRuntimeOptions(Path_("game_root", true), Path_("module_path", true), skip, dwell,
                import.Length == 0 ? null : import);
        }
        catch (Exception failure) when (failure is JsonException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("android-runtime.json is invalid: " + failure.Message, failure);
        }
    }

    /// <summary>The folder a title keeps its phone install, build and runtime state in.</summary>
    public static string TitleDirectory(string appDirectory, Engine_Title? title = null)
        => Path.Combine(appDirectory, (title ?? Engine_Title.Active).Folder);

    /// <summary>
    /// The absolute path with every symbolic link on the way resolved, so two spellings of one
    /// folder (Android's /data/user/0 and /data/data) compare equal. Label names the path in errors.
    /// </summary>
    public static string PhysicalPath(string path, string label)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            throw new InvalidDataException($"The {label} must be an absolute path");
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        string root = Path.GetPathRoot(full)!;
        string physical = root;
        foreach (string part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            physical = Path.Combine(physical, part);
            FileSystemInfo? target = Directory.Exists(physical)
                ? new DirectoryInfo(physical).ResolveLinkTarget(true)
                : null;
            if (target != null)
                physical = Path.TrimEndingDirectorySeparator(target.FullName);
        }
        return physical;
    }
}
