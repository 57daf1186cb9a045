using System.Text.Json;
using System.Text.Json.Nodes;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// What is installed in a title's folder: the prepared game files and the build compiled from
/// them, kept in phone-installer-state.json. It also writes android-runtime.json when a build is played,
/// and removes the install, build and toolchain folders nothing points at any more.
/// </summary>
public static class AndroidInstallState
{
    public sealed record State(AndroidGameInstaller.Prepared? Game, AndroidPhoneCompiler.Result? Compiled);

    private const string FileName = "phone-installer-state.json";
    // A save is written here first and moved over the state, so a crash mid-write leaves the old state.
    private const string PendingName = FileName + ".new";

    public static State Load(string user)
    {
        string path = Path.Combine(user, FileName);
        if (!File.Exists(path))
            return new State(null, null);
        return Read(path);
    }

    public static void Save(string user, State state)
    {
        Directory.CreateDirectory(user);
        string pending = Path.Combine(user, PendingName);
        File.WriteAllText(pending, JsonSerializer.Serialize(state, AndroidJsonContext.Default.State));
        File.Move(pending, Path.Combine(user, FileName), true);
    }

    /// <summary>
    /// Finishes or drops a save that was cut short, then forgets a prepared copy or a build whose
    /// folder never completed (prepared.json, completed.json and the module are written last).
    /// </summary>
    public static void RecoverInterrupted(string user)
    {
        string pending = Path.Combine(user, PendingName);
        if (File.Exists(pending))
        {
            try
            {
                Read(pending);
                File.Move(pending, Path.Combine(user, FileName), true);
            }
            catch (InvalidDataException)
            {
                File.Delete(pending);
            }
        }

        State state = Load(user);
        AndroidGameInstaller.Prepared? game = state.Game;
        AndroidPhoneCompiler.Result? compiled = state.Compiled;
        if (game != null && !File.Exists(Path.Combine(game.Directory, "prepared.json")))
            game = null;
        if (compiled != null && (!File.Exists(compiled.Module) ||
                                 !File.Exists(Path.Combine(compiled.Directory, "completed.json"))))
            compiled = null;
        if (game != state.Game || compiled != state.Compiled)
            Save(user, new State(game, compiled));
    }

    /// <summary>
    /// Points android-runtime.json at this game root and build, keeping the other keys it holds,
    /// and returns the options the game host will read from it.
    /// </summary>
    public static AndroidRuntimeOptions Activate(string user, string gameRoot, AndroidPhoneCompiler.Result result)
    {
        string path = Path.Combine(user, "android-runtime.json");
        JsonObject values = File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject()
            : new JsonObject();
        values["game_root"] = gameRoot;
        values["module_path"] = result.Module;
        string text = values.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // Parsed before writing, so a bad file never replaces a good one.
        AndroidRuntimeOptions options = AndroidRuntimeOptions.Parse(text, user);
        File.WriteAllText(path + ".new", text);
        File.Move(path + ".new", path, true);
        return options;
    }

    /// <summary>
    /// Removes owned install, build and toolchain folders that neither the state nor
    /// android-runtime.json uses, and returns their names.
    /// </summary>
    public static IReadOnlyList<string> PruneUnused(string user)
    {
        State state = Load(user);
        HashSet<string> used = new(StringComparer.Ordinal);
        if (state.Game != null)
            used.Add(Path.GetFullPath(state.Game.Directory));
        if (state.Compiled != null)
            used.Add(Path.GetFullPath(state.Compiled.Directory));
        string runtimePath = Path.Combine(user, "android-runtime.json");
        if (File.Exists(runtimePath))
        {
            AndroidRuntimeOptions runtime = AndroidRuntimeOptions.Parse(File.ReadAllText(runtimePath), user);
            if (Path.GetDirectoryName(runtime.GameRoot) is { } install)
                used.Add(Path.GetFullPath(install));
            if (Path.GetDirectoryName(runtime.ModulePath) is { } build)
                used.Add(Path.GetFullPath(build));
        }

        List<string> removed = new();
        void Prune(string parent, string mark)
        {
            if (!Directory.Exists(parent))
                return;
            foreach (string directory in Directory.EnumerateDirectories(parent))
            {
                if (used.Contains(Path.GetFullPath(directory)) || !Owned(directory, mark))
                    continue;
                Directory.Delete(directory, true);
                removed.Add(Path.GetFileName(directory));
            }
        }

        Prune(Path.Combine(user, "phone-installs"), ".peldelix-install-owner");
        Prune(Path.Combine(user, "phone-builds"), ".peldelix-build-owner");
        foreach (string toolchain in Directory.EnumerateDirectories(user, "phone-toolchain-*"))
        {
            if (!Owned(toolchain, ".peldelix-toolchain-owner"))
                continue;
            Directory.Delete(toolchain, true);
            removed.Add(Path.GetFileName(toolchain));
        }
        return removed;
    }

    /// <summary>
    /// A completed build keeps only what playing needs (its marks, completed.json and the module);
    /// an unfinished one is removed whole.
    /// </summary>
    public static void TrimBuild(string directory, bool completed)
    {
        if (!Owned(directory, ".peldelix-build-owner"))
            throw new InvalidDataException("Build directory is not owned by this installer");
        if (!completed)
        {
            Directory.Delete(directory, true);
            return;
        }
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
        {
            string name = Path.GetFileName(entry);
            if (name is ".peldelix-build-owner" or "completed.json" || name.EndsWith(".so", StringComparison.Ordinal))
                continue;
            if (Directory.Exists(entry) && (File.GetAttributes(entry) & FileAttributes.ReparsePoint) == 0)
                Directory.Delete(entry, true);
            else
                File.Delete(entry);
        }
    }

    /// <summary>Removes the extracted compiler bundle once a build no longer needs it.</summary>
    public static void TrimBundle(string user, string bundle)
    {
        if (!Directory.Exists(bundle) || Path.GetDirectoryName(Path.GetFullPath(bundle)) != Path.GetFullPath(user).TrimEnd(Path.DirectorySeparatorChar)
            || !Owned(bundle, ".peldelix-toolchain-owner"))
            return;
        Directory.Delete(bundle, true);
    }

    // The owner mark holds the folder's own name, and the folder is not a link.
    private static bool Owned(string directory, string mark)
    {
        string owner = Path.Combine(directory, mark);
        return File.Exists(owner) && File.ReadAllText(owner) == Path.GetFileName(directory)
                                  && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0;
    }

    private static State Read(string path)
    {
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllText(path), AndroidJsonContext.Default.State)
                   ?? throw new InvalidDataException("The install state is empty");
        }
        catch (JsonException failure)
        {
            throw new InvalidDataException("The install state is unreadable: " + failure.Message, failure);
        }
    }
}
