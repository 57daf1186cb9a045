using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Godot;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Environment = System.Environment;

namespace Peldelix.Launcher.Editing;

/// <summary>
/// Where the scripting workspace lives and how it is launched.
/// 
/// `sdk/` is the plugin SDK project. `tools/` holds the machinery that works
/// on it — a .NET SDK and a Godot editor — inside the launcher's own directory.
/// </summary>
public static class EditorWorkspace
{
    /// <summary>
    /// The SDK project. When the launcher runs from its own publish tree the
    /// workspace sits beside the executable; otherwise the running project's
    /// own directory is used when it holds a project.
    /// </summary>
    public static string SdkRoot
    {
        get
        {
            // The publish-tree sdk folder is tried before the running project's directory. Each
            // access of this property hits the file system again.
            foreach (string candidate in SdkCandidates())
                if (File.Exists(Path.Combine(candidate, "project.godot")))
                    return candidate;

            // Nothing found. Return the publish-tree location anyway — it is
            // what the missing-SDK message should name.
            return Path.Combine(Engine_AppRoot.Path, "sdk");
        }
    }

    private static IEnumerable<string> SdkCandidates()
    {
        yield return Path.Combine(Engine_AppRoot.Path, "sdk");

        string res = ProjectSettings.GlobalizePath("res://");
        if (res.Length > 0)
            yield return res;
    }

    public static string ToolsRoot => Path.Combine(Engine_AppRoot.Path, "tools");

    public static string GodotRoot => Path.Combine(ToolsRoot, "godot");

    public static string DotnetRoot => Path.Combine(ToolsRoot, "dotnet");

    public static bool SdkPresent => File.Exists(Path.Combine(SdkRoot, "project.godot"));

    /// <summary>The first usable editor binary, or null if none is installed.</summary>
    public static string? FindEditor()
    {
        if (!Directory.Exists(GodotRoot))
            return null;

        string[] binaries;
        try
        {
            binaries = Directory.GetFiles(GodotRoot, "Godot_v*", SearchOption.AllDirectories);
        }
        catch (Exception)
        {
            return null;
        }

        string? best = null;
        foreach (string path in binaries)
        {
            string name = Path.GetFileName(path);

            if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                continue;
            if (name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                continue;

            // The C# (Mono) build — the standard editor cannot open a C# project.
            if (!name.Contains("mono", StringComparison.OrdinalIgnoreCase))
                continue;

            bool wantsExe = OperatingSystem.IsWindows();
            bool isExe = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            // On Windows only .exe names qualify. Everywhere else, names ending in .exe are
            // skipped.
            if (wantsExe != isExe)
                continue;

            // The Windows package also ships a console wrapper beside the editor itself.
            if (name.Contains("_console", StringComparison.OrdinalIgnoreCase))
                continue;

            // Among the matches, the highest version wins, with ordinal name order breaking ties. This keeps
            // the choice independent of directory enumeration order.
            if (best == null || PrefersOver(name, Path.GetFileName(best)))
                best = path;
        }

        return best;
    }

    private static bool PrefersOver(string name, string other)
    {
        string a = VersionOf(name);
        string b = VersionOf(other);
        bool aMeetsB = MeetsFloor(a, b);
        if (aMeetsB != MeetsFloor(b, a))
            return aMeetsB;
        return string.CompareOrdinal(name, other) > 0;
    }

    private static string VersionOf(string name)
    {
        string rest = name.Substring("Godot_v".Length);
        int end = rest.IndexOf('_');
        return end < 0 ? rest : rest.Substring(0, end);
    }

    public static string? FindDotnet()
    {
        // The copy under tools is preferred over anything on PATH.
        string local = Path.Combine(DotnetRoot, OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet");
        if (File.Exists(local))
            return local;

        string? path = Environment.GetEnvironmentVariable("PATH");
        if (path == null)
            return null;

        foreach (string dir in path.Split(Path.PathSeparator))
        {
            // An empty PATH entry would make Path.Combine yield a bare file name, which resolves
            // against the working directory.
            if (dir.Length == 0)
                continue;

            string candidate = Path.Combine(dir, OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet");
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>Why the editor cannot open the active title, or Ready if it can.</summary>
    public static EditorReadiness Readiness(out string? missing)
        => Readiness(Engine_Title.Active, out missing);

    /// <summary>Why the editor cannot open the given title, or Ready if it can.</summary>
    public static EditorReadiness Readiness(Engine_Title title, out string? missing)
    {
        // Left empty when the result is Ready.
        missing = string.Empty;

        // The checks run in this order and only the first failure is reported. With no game
        // installed, for example, the SDK and editor are never looked at.
        if (Installer.ResolveGameDataDirectory(title).Length == 0)
        {
            missing = $"Install {title.Name} first — the editor opens the assets it installed.";
            return EditorReadiness.NoGame;
        }

        if (!SdkPresent)
        {
            missing = $"The editor project is missing from {SdkRoot.Replace('\\', '/')}. " + "This package was built without it.";
            return EditorReadiness.NoSdk;
        }

        if (FindEditor() == null)
        {
            missing = "Godot has not been downloaded yet.";
            return EditorReadiness.NoEditor;
        }

        if (FindDotnet() == null)
        {
            // The pins are read only so the message can name the required .NET major version.
            EditorPins editorPins = ReadPins();
            missing = $"No .NET {editorPins.DotnetMajor} SDK found. Godot cannot open a C# project without one — " + $"install it from dotnet.microsoft.com, then press Open Editor again.";
            return EditorReadiness.NoDotnet;
        }

        return EditorReadiness.Ready;
    }

    public static string? ArchiveNameFor(string version, EditorPins pins)
    {
        bool windows = OperatingSystem.IsWindows();
        string? os;
        switch (RuntimeInformation.ProcessArchitecture)
        {
            case System.Runtime.InteropServices.Architecture.X64:
                os = windows ? "win64" : "linux_x86_64";
                break;
            case System.Runtime.InteropServices.Architecture.Arm64:
                os = windows ? "windows_arm64" : "linux_arm64";
                break;
            default:
                os = null;
                break;
        }
        // For example, version "4.6.3-stable" with Flavour "mono" on x64 Windows gives
        // "Godot_v4.6.3-stable_mono_win64.zip". Architectures other than x64 and Arm64 give null.
        return os == null ? null : $"Godot_v{version}_{pins.Flavour}_{os}.zip";
    }

    public static EditorPins ReadPins()
    {
        EditorPins pins = new EditorPins();
        string path = Path.Combine(SdkRoot, PinsFilename);
        // Without a pins file, every field keeps its default.
        if (!File.Exists(path))
            return pins;

        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse((ReadOnlyMemory<byte>)File.ReadAllBytes(path));
            System.Text.Json.JsonElement root = doc.RootElement;
            pins.GodotFloor = ReadString(root, "godotFloor", pins.GodotFloor);
            pins.Flavour = ReadString(root, "flavour", pins.Flavour);
            pins.DotnetMajor = ReadString(root, "dotnetMajor", pins.DotnetMajor);
            pins.ChecksumAsset = ReadString(root, "checksumAsset", pins.ChecksumAsset);
        }
        catch (Exception)
        {
            // A damaged file falls back to the built-in defaults rather than
            // preventing the editor from opening at all.
        }

        return pins;
    }

    private static string ReadString(System.Text.Json.JsonElement element, string name, string fallback)
    {
        // A missing, non-string or empty value keeps the built-in default.
        if (element.TryGetProperty(name, out System.Text.Json.JsonElement value) && value.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            string? text = value.GetString();
            if (text != null && text.Length > 0)
                return text;
        }
        return fallback;
    }

    /// <summary>
    /// Compares dotted versions numerically. "4.6.3" >= "4.6.3" and
    /// "4.10" > "4.9", which a string comparison gets wrong.
    /// </summary>
    public static bool MeetsFloor(string version, string floor)
    {
        int[] have = Parts(version);
        int[] need = Parts(floor);

        int length = Math.Max(have.Length, need.Length);
        for (int i = 0; i < length; i++)
        {
            // Missing trailing parts count as 0, so "4.6" meets "4.6.0".
            int a = i < have.Length ? have[i] : 0;
            int b = i < need.Length ? need[i] : 0;
            if (a != b)
                return a > b;
        }

        // Equal versions meet the floor.
        return true;
    }

    private static int[] Parts(string version)
    {
        // A suffix after '-' is dropped and non-numeric pieces count as 0. For example, "4.6-beta"
        // becomes [4, 6].
        string[] pieces = version.Split('-')[0].Split('.');
        int[] result = new int[pieces.Length];
        for (int i = 0; i < pieces.Length; i++)
            result[i] = int.TryParse(pieces[i], out int value) ? value : 0;
        return result;
    }

    /// <summary>
    /// The environment the editor needs, as a plain dictionary: the app root,
    /// the title to open, and the machine-local .NET SDK where one was found.
    /// The child sees the launcher's environment plus this.
    /// </summary>
    public static Dictionary<string, string> BuildLaunchEnvironment(Engine_Title title, string? dotnetPath = null)
    {
        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        env["PELDELIX_APP_ROOT"] = Engine_AppRoot.Path;
        env["PELDELIX_TITLE"] = title.Key;

        // DOTNET_ROOT is set only for the bundled SDK. An SDK found on PATH keeps its own root.
        if (dotnetPath != null && dotnetPath.StartsWith(DotnetRoot, StringComparison.Ordinal))
            env["DOTNET_ROOT"] = DotnetRoot;

        return env;
    }

    public static bool Launch(out string error) => Launch(Engine_Title.Active, out error);

    public static bool Launch(Engine_Title title, out string error)
    {
        error = string.Empty;

        string? missing;
        EditorReadiness ready = Readiness(title, out missing);
        if (ready != EditorReadiness.Ready)
        {
            error = missing;
            return false;
        }

        // Readiness has just returned Ready, and that includes a successful FindEditor check.
        string editor = FindEditor()!;

        try
        {
            // The plugins need their managed assemblies built before the editor
            // opens. It is a no-op when the build is already current.
            EnsurePluginsBuilt();

            var psi = new ProcessStartInfo
            {
                FileName = editor,
                WorkingDirectory = SdkRoot,
                UseShellExecute = false,
            };

            // `--path` points the editor at the project; without it the editor
            // opens its own project manager instead.
            psi.ArgumentList.Add("-e");
            psi.ArgumentList.Add("--path");
            psi.ArgumentList.Add(SdkRoot);

            psi.ArgumentList.Add("--log-file");
            // The editor log goes under the launcher's user data directory, not into the SDK
            // project.
            psi.ArgumentList.Add(Path.Combine(OS.GetUserDataDir(), "logs", "editor.log"));

            foreach (KeyValuePair<string, string> entry in BuildLaunchEnvironment(title, FindDotnet()))
                psi.Environment[entry.Key] = entry.Value;

            // The launcher does not wait for the editor or watch its exit.
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Builds the plugin assemblies if the editor would otherwise find them
    /// missing or stale.
    /// </summary>
    public static void EnsurePluginsBuilt()
    {
        // The build counts as current only when this assembly exists and no tracked source is
        // newer than it. A missing assembly always triggers a build.
        string expected = Path.Combine(SdkRoot, ".godot", "mono", "temp", "bin", "Debug", "peldelix-launcher.dll");
        if (File.Exists(expected) && !SourcesNewerThan(File.GetLastWriteTimeUtc(expected)))
            return;

        string? dotnet = FindDotnet();
        // Without an SDK the build step is skipped silently. Readiness reports a missing SDK
        // separately.
        if (dotnet == null)
            return;

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = dotnet,
                WorkingDirectory = SdkRoot,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("build");

            // Same rule as the launch environment: only the bundled SDK gets DOTNET_ROOT.
            if (dotnet.StartsWith(DotnetRoot, StringComparison.Ordinal))
                psi.Environment["DOTNET_ROOT"] = DotnetRoot;

            using Process? process = Process.Start(psi);
            // Blocks the caller until the build ends, so the editor never starts while the build
            // is still running. The exit code is not checked, and a failed build still lets the
            // editor open.
            process?.WaitForExit();
        }
        catch (Exception)
        {
            // A failed build does not stop the editor from being opened.
        }
    }

    private static bool SourcesNewerThan(DateTime built)
    {
        // Only the project file and .cs files under addons and src count. Changes to any other
        // file do not trigger a rebuild.
        string project = Path.Combine(SdkRoot, "peldelix-launcher.csproj");
        if (File.Exists(project) && File.GetLastWriteTimeUtc(project) > built)
            return true;

        foreach (string folder in new[] { "addons", "src" })
        {
            string dir = Path.Combine(SdkRoot, folder);
            if (!Directory.Exists(dir))
                continue;

            foreach (string file in Directory.EnumerateFiles(dir, "*.cs", SearchOption.AllDirectories))
            {
                if (File.GetLastWriteTimeUtc(file) > built)
                    return true;
            }
        }

        return false;
    }

    public const string PinsFilename = "pins.json";
}
