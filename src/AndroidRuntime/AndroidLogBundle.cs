using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Godot;
using Peldelix.Save;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// The phone's diagnostics and saves, gathered into one file.
///
/// It is a ZIP in Downloads rather than a path in a text box: Downloads is visible in Files, and one file is what
/// someone can actually send. A logs bundle holds:
/// <list type="bullet">
/// <item>the engine log and its most recent rotations, the flight record, the config, and the native last-exit
/// breadcrumbs;</item>
/// <item>the runtime's own logs and crash log, and the launcher's state files;</item>
/// <item>what is installed: the APK, the active module and the compiled game code.</item>
/// </list>
/// plus the phone's make, model, processor and memory, which no number inside the paths says.
/// </summary>
public static class AndroidLogBundle
{
    /// <summary>
    /// SaveFolder is also written out as a literal in SelectSaveEntries' ZIP paths; changing one
    /// means changing the other.
    /// </summary>
    public const string SaveFolder = "runtime/assets/saves";
    public const string LegacySaveFolder = "runtime/assets/save";
    public const string PrivateSaveFolder = "rexnet";
    public const string PrivateSaveFile = ".profile";
    public const string ManifestName = "export.json";
    public const int RotatedLogsKept = 4;
    /// <summary>
    /// 64 MiB, which is 67,108,864 bytes, per log file. Saves ignore it.
    /// </summary>
    public const long MaxBytesPerFile = 64L * 1024 * 1024;

    /// <summary>
    /// What to put into the bundle.
    /// </summary>
    public enum Contents
    {
        /// <summary>The diagnostics: engine log, flight record, configs, crash breadcrumbs.</summary>
        Logs,

        /// <summary>The files of the active save profile.</summary>
        Saves,

        /// <summary>Both.</summary>
        LogsAndSaves,
    }

    public static string SavesRoot(string userDirectory)
    {
        return Engine_SaveLayout.Root(Path.Combine(userDirectory, "runtime", "assets"));
    }

    public static string SaveDirectory(string userDirectory)
    {
        return Engine_SaveProfiles.ActiveDirectory(SavesRoot(userDirectory));
    }

    /// <summary>
    /// Exports logs only; saves need ExportAsync with Saves or LogsAndSaves.
    /// </summary>
    public static Task<string> SaveAsync()
    {
        return ExportAsync(Contents.Logs);
    }

    /// <summary>
    /// Writes one ZIP of <paramref name="contents"/> from this phone into its Download folder. Returns the sentence
    /// shown to the player, and never throws into the thread it is awaited from.
    ///
    /// The device description is read on the calling thread; the ZIP itself - listing and copying megabytes of logs -
    /// is written on a worker thread, so nothing locks the phone while one is written.
    /// </summary>
    public static async Task<string> ExportAsync(Contents contents)
    {
        string noun = Noun(contents);

        try
        {
            string downloads = OS.GetSystemDir(OS.SystemDir.Downloads, sharedStorage: true);
            if (string.IsNullOrWhiteSpace(downloads))
                return noun + " not saved: this phone has no Download folder.";

            string user = OS.GetUserDataDir();
            DateTime now = LocalNow();

            // The name written may differ from this one when a bundle of that name already exists.
            GD.Print("[export] saving " + ArchiveName(contents, now));

            // The engine's device queries run here; only the ZIP is written on another thread.
            string device = DescribeDevice();
            // The bundle identity is only used by install.txt, which only a bundle with logs
            // contains.
            string bundle = HasLogs(contents) ? ApkBundle() : "";
            // The device text and bundle identity are captured here, before the worker starts.
            // Install state and the APK time are read on the worker.
            string path = await Task.Run(() => Write(downloads, user, device, now, MaxBytesPerFile, contents, null, bundle));

            GD.Print("[export] saved " + path);
            // Only the file name is reported; the folder is always shown as Download/.
            return noun + " saved to Download/" + Path.GetFileName(path);
        }
        catch (Exception failure)
        {
            // Only the message reaches the player and the log, not the stack.
            GD.PushWarning("[export] not saved: " + failure.Message);
            return noun + " not saved: " + failure.Message;
        }
    }

    /// <summary>
    /// The phone's clock in its own time zone, for file names and the manifest. Falls back to
    /// <see cref="DateTime.Now"/> when the engine cannot be asked.
    /// </summary>
    internal static DateTime LocalNow()
    {
        try
        {
            Godot.Collections.Dictionary parts = Time.GetDatetimeDictFromSystem(utc: false);
            // An impossible field, such as a second of 60, makes the constructor throw, which
            // falls back to DateTime.Now.
            return new DateTime(
                parts["year"].AsInt32(),
                parts["month"].AsInt32(),
                parts["day"].AsInt32(),
                parts["hour"].AsInt32(),
                parts["minute"].AsInt32(),
                parts["second"].AsInt32());
        }
        catch (Exception)
        {
            return DateTime.Now;
        }
    }

    /// <summary>
    /// What the phone is, for someone reading a report: model, OS, processor, memory, graphics, engine, app and
    /// screens. A value that cannot be read is written as unavailable rather than failing the whole description.
    /// </summary>
    public static string DescribeDevice()
    {
        StringBuilder text = new StringBuilder();

        // Each value is read inside its own try, so one failing query costs one line and not the
        // description.
        void Line(string label, Func<string> value)
        {
            string line;

            try
            {
                line = value();
            }
            catch (Exception failure)
            {
                line = "(unavailable: " + failure.Message + ")";
            }

            text.Append(label).Append(": ").AppendLine(line);
        }

        Line("Saved", () =>
        {
            string local = Time.GetDatetimeStringFromSystem(utc: false, useSpace: true);
            string utc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            return local + " local, " + utc;
        });

        Line("Model", () => OS.GetModelName());
        Line("OS", () => $"{OS.GetName()} {OS.GetVersion()} ({OS.GetVersionAlias()}) {OS.GetDistributionName()}");
        Line("Processor", () => $"{FirstNonEmpty(OS.GetProcessorName(), ProcField("/sys/devices/soc0/machine", null), ProcField("/proc/cpuinfo", "Hardware"))}, {OS.GetProcessorCount()} cores");
        Line("Memory", () =>
        {
            Godot.Collections.Dictionary memory = OS.GetMemoryInfo();
            // A phone reporting no physical memory falls back to /proc/meminfo.
            return memory["physical"].AsInt64() > 0
                ? $"physical {Megabytes(memory["physical"])}, available {Megabytes(memory["available"])}, free {Megabytes(memory["free"])}"
                : "total " + ProcField("/proc/meminfo", "MemTotal") + ", available " + ProcField("/proc/meminfo", "MemAvailable");
        });
        Line("GPU", () => $"{RenderingServer.GetVideoAdapterName()} ({RenderingServer.GetVideoAdapterVendor()}, {RenderingServer.GetVideoAdapterType()})");
        Line("Graphics API", () => $"{RenderingServer.GetCurrentRenderingDriverName()} {RenderingServer.GetVideoAdapterApiVersion()}, {RenderingServer.GetCurrentRenderingMethod()}");
        Line("Engine", () => Engine.GetVersionInfo()["string"].AsString());

        // The app's name and version, the assembly's informational version, and whether this is a debug build.
        Line("App", () => $"{ProjectSettings.GetSetting("application/config/name", "").AsString()} {ProjectSettings.GetSetting("application/config/version", "").AsString()} (assembly {System.Reflection.CustomAttributeExtensions.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(typeof(AndroidLogBundle).Assembly)?.InformationalVersion ?? ""}, {(OS.HasFeature("debug") ? "debug" : "release")})".Trim());
        Line("Data", () => OS.GetUserDataDir());
        Line("Window", () => $"{DisplayServer.WindowGetSize()} ({DisplayServer.WindowGetMode()})");

        // If the count cannot be read, screens stays 0 and no per-screen lines are written.
        int screens = 0;

        try
        {
            screens = DisplayServer.GetScreenCount();
        }
        catch (Exception failure)
        {
            text.Append("Screens: (unavailable: ").Append(failure.Message).AppendLine(")");
        }

        // The lambda runs inside Line before the loop advances, so capturing index gives each
        // screen its own number.
        for (int index = 0; index < screens; index++)
            Line("Screen " + index, () =>
                $"{DisplayServer.ScreenGetSize(index)}, {DisplayServer.ScreenGetDpi(index)} dpi, "
                + $"scale {DisplayServer.ScreenGetScale(index).ToString(CultureInfo.InvariantCulture)}, "
                + $"{DisplayServer.ScreenGetRefreshRate(index).ToString("0.##", CultureInfo.InvariantCulture)} Hz, "
                + $"safe area {DisplayServer.GetDisplaySafeArea()}");

        return text.ToString();
    }

    /// <summary>
    /// What is installed: when the APK was written, the active game module, whether the compiled game code came from
    /// this APK's bundle, and the compile jobs and compiled modules on the phone, newest first.
    /// </summary>
    public static string DescribeInstall(string userDirectory, DateTime? apkWrittenUtc, string apkBundle = "")
    {
        static string Utc(DateTime time) => time.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        static string Read(string file) => File.Exists(file) ? File.ReadAllText(file).Trim() : "";

        StringBuilder text = new();
        // Null when the APK mapping could not be found.
        text.AppendLine("APK installed: " + (apkWrittenUtc is { } written ? Utc(written) : "unknown"));

        string active = "";

        try
        {
            using System.Text.Json.JsonDocument state = System.Text.Json.JsonDocument.Parse(
                File.ReadAllText(Path.Combine(userDirectory, "android-runtime.json")));
            if (state.RootElement.TryGetProperty("module_path", out System.Text.Json.JsonElement value))
                active = value.GetString() ?? "";
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
        }

        if (active.Length == 0)
            text.AppendLine("Active module: none recorded");
        else if (!File.Exists(active))
            text.Append("Active module: ").Append(active).AppendLine(" (MISSING)");
        else
            text.Append("Active module: ").Append(active).Append(" (written ").Append(Utc(File.GetLastWriteTimeUtc(active))).AppendLine(")");

        text.AppendLine(DescribeCompiledBundle(userDirectory, active, apkBundle));

        string jobs = Path.Combine(userDirectory, "phone-jobs");
        text.AppendLine();
        text.AppendLine("Compile jobs, newest first:");

        foreach (string job in NewestFirst(jobs))
        {
            // A job counts as finished only when its finished marker file exists.
            bool finished = File.Exists(Path.Combine(job, "finished"));
            text.Append("  ").Append(Path.GetFileName(job)).Append("  ")
                .Append(Utc(Directory.GetLastWriteTimeUtc(job))).Append("  ")
                .Append(finished ? "finished" : "NOT FINISHED")
                .Append("  last step: ").AppendLine(Read(Path.Combine(job, "progress")));
        }

        string builds = Path.Combine(userDirectory, "phone-builds");
        text.AppendLine();
        text.AppendLine("Compiled modules, newest first:");

        foreach (string build in NewestFirst(builds))
        {
            string module = Path.Combine(build, "librefii_generated.so");
            text.Append("  ").Append(Path.GetFileName(build)).Append("  ").Append(Utc(Directory.GetLastWriteTimeUtc(build)))
                .Append(File.Exists(module)
                    ? $"  module {new FileInfo(module).Length / (1024 * 1024)} MB, written {Utc(File.GetLastWriteTimeUtc(module))}"
                    : "  no module")
                .AppendLine(File.Exists(Path.Combine(build, "completed.json")) ? ", completed" : ", not completed");
        }

        // AppendLine uses the platform newline, while the note about the active module inserts a
        // bare "\n". Normalising makes every line end the same.
        return text.ToString().Replace("\r\n", "\n");
    }

    /// <summary>
    /// Whether the compiled game code the installer recorded came from this APK's bundle, and whether it is the
    /// active module.
    /// </summary>
    private static string DescribeCompiledBundle(string userDirectory, string activeModule, string apkBundle)
    {
        // Identities are shown by their first 12 characters.
        static string Short(string identity) => identity.Length <= 12 ? identity : identity[..12];

        string module = "";
        string bundle = "";

        try
        {
            using System.Text.Json.JsonDocument state = System.Text.Json.JsonDocument.Parse(
                File.ReadAllText(Path.Combine(userDirectory, "phone-installer-state.json")));

            if (state.RootElement.TryGetProperty("Compiled", out System.Text.Json.JsonElement compiled)
                && compiled.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                if (compiled.TryGetProperty("Module", out System.Text.Json.JsonElement recorded))
                    module = recorded.GetString() ?? "";

                if (compiled.TryGetProperty("Bundle", out System.Text.Json.JsonElement value) && value.ValueKind == System.Text.Json.JsonValueKind.String)
                    bundle = value.GetString() ?? "";
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
        }

        if (module.Length == 0)
            return "Compiled game code: none recorded";

        // There are three outcomes: this APK's bundle is unknown, it matches the recorded bundle,
        // or it differs from it.
        string agreement = apkBundle.Length == 0
            ? "Compiled game code: bundle " + (bundle.Length > 0 ? Short(bundle) : "unknown") + ", this APK's unknown"
            : bundle == apkBundle
                ? "Compiled game code: from this APK's bundle (" + Short(apkBundle) + ")"
                : "Compiled game code: NOT from this APK's bundle (" + (bundle.Length > 0 ? Short(bundle) : "unknown") + ", this APK's " + Short(apkBundle) + "): the launcher recompiles it, and the game runs the old code until that finishes";

        // The comparison happens only when an active module was recorded.
        if (activeModule.Length > 0 && module != activeModule)
            agreement += "\n  (the active module is not the last compiled one: " + module + ")";

        return agreement;
    }

    private static IEnumerable<string> NewestFirst(string parent)
    {
        if (!Directory.Exists(parent))
            return Enumerable.Empty<string>();

        // The list is materialised so each directory's time is read during this one sort. The
        // order is by directory last write time.
        return Directory.EnumerateDirectories(parent)
            .OrderByDescending(Directory.GetLastWriteTimeUtc)
            .ToList();
    }

    /// <summary>
    /// The identity of the bundle in the APK this process runs, or empty if it cannot be read, so a missing value can
    /// never take the export down.
    /// </summary>
    private static string ApkBundle()
    {
        try
        {
            return AndroidPhoneLauncher.ApkBundleIdentity();
        }
        catch (Exception failure) when (failure is IOException or InvalidDataException)
        {
            GD.PushWarning("[export] bundle identity: " + failure.Message);
            return "";
        }
    }

    /// <summary>
    /// When the APK was last written, from the first base.apk this process has mapped, or null when it cannot be
    /// found.
    /// </summary>
    private static DateTime? ApkWrittenUtc()
    {
        try
        {
            foreach (string line in File.ReadLines("/proc/self/maps"))
            {
                int slash = line.IndexOf('/');
                // In a maps line the path begins at the first '/'. The first base.apk mapping
                // found wins, and any failure yields null.
                if (slash >= 0 && line.EndsWith("/base.apk", StringComparison.Ordinal))
                    return File.GetLastWriteTimeUtc(line[slash..]);
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>The first non-empty value, or "unknown".</summary>
    private static string FirstNonEmpty(params string[] values)
    {
        // Whitespace-only values count as empty.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "unknown";
    }

    /// <summary>A single field out of a /proc file, or its first line when no field is named.</summary>
    private static string ProcField(string path, string? name)
    {
        try
        {
            foreach (string line in File.ReadLines(path))
            {
                if (name == null)
                    return line.Trim();

                int colon = line.IndexOf(':');
                // The field name is compared after trimming, so "Hardware\t: x" matches
                // "Hardware". A line starting with a colon is skipped.
                if (colon > 0 && line[..colon].Trim() == name)
                    return line[(colon + 1)..].Trim();
            }
        }
        catch (Exception)
        {
        }

        // Empty when the file is missing, unreadable or lacks the field. Callers pass this to
        // FirstNonEmpty.
        return "";
    }

    /// <summary>
    /// The name of a logs-only bundle written at <paramref name="now"/>.
    /// </summary>
    public static string ArchiveName(DateTime now)
    {
        return ArchiveName(Contents.Logs, now);
    }

    /// <summary>
    /// Names what is inside, because the ZIP is what the player is sending.
    /// </summary>
    public static string ArchiveName(Contents contents, DateTime now, string? label = null)
    {
        // A label replaces the noun. Any value outside the enum is named as logs.
        string noun = label ?? (contents switch
        {
            Contents.Saves => "saves",
            Contents.LogsAndSaves => "logs-and-saves",
            _ => "logs",
        });
        // The time has one-second resolution, so two exports in the same second share this name
        // until UniquePath changes it. Invariant culture keeps the digits independent of the
        // phone's locale.
        return "Fable2-" + noun + "-" + now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + ".zip";
    }

    /// <summary>
    /// Whether the bundle carries our diagnostic logs - the ones a player is sent for - rather than only the save
    /// set.
    /// </summary>
    public static bool HasLogs(Contents contents)
    {
        // Logs and LogsAndSaves carry logs. Together with HasSaves, an out-of-range value counts
        // as both.
        return contents != Contents.Saves;
    }

    public static bool HasSaves(Contents contents)
    {
        return contents != Contents.Logs;
    }

    /// <summary>
    /// Whether <paramref name="name"/> is a rotated engine log: it starts with "godot", ends with ".log", and is not
    /// godot.log itself.
    /// </summary>
    public static bool IsRotatedLog(string name)
    {
        // The length test is what excludes godot.log itself, which is exactly this length. A name
        // such as godot_1.log passes.
        return name.Length > "godot.log".Length
            && name.StartsWith("godot", StringComparison.Ordinal)
            && name.EndsWith(".log", StringComparison.Ordinal);
    }

    /// <summary>
    /// The newest <paramref name="count"/> rotated engine logs among <paramref name="names"/>, newest first.
    /// </summary>
    public static IReadOnlyList<string> RecentRotatedLogs(IEnumerable<string> names, int count = RotatedLogsKept)
    {
        // Newest here means greatest ordinal name. It is only newest in time when rotated names
        // sort by their time stamp. Distinct drops a name that arrives twice, for example from two
        // directories once the folder is stripped.
        return names
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(IsRotatedLog)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(name => name, StringComparer.Ordinal)
            .Take(Math.Max(0, count))
            .ToList();
    }

    /// <summary>
    /// The diagnostic files to export, each only if it exists, in the order they are added to the bundle.
    /// </summary>
    public static List<Entry> SelectEntries(string userDirectory, Func<string, bool> exists, IEnumerable<string> logNames)
    {
        // godot.log always comes first, then the rotated logs newest first, then the fixed list.
        List<string> paths = ["logs/godot.log"];
        paths.AddRange(RecentRotatedLogs(logNames, RotatedLogsKept).Select(name => "logs/" + name));
        paths.Add("logs/peldelix_flight.jsonl");
        paths.Add("logs/peldelix_flight.jsonl.1");
        paths.Add("runtime/peldelix.toml");
        paths.Add("logs/last-exit.txt");
        paths.Add("logs/last-exit.prev.txt");
        paths.Add("logs/last-exit-trace.bin");
        paths.Add("logs/last-exit-trace.prev.bin");
        paths.Add("runtime/logs/peldelix.log");
        paths.Add("runtime/logs/peldelix.1.log");
        paths.Add("runtime/logs/peldelix_crash.log");
        paths.Add(Peldelix.Core.Engine_Title.Active.Folder + "/android-runtime.json");
        paths.Add(Peldelix.Core.Engine_Title.Active.Folder + "/phone-installer-state.json");
        paths.Add("android-status.json");

        // A path is kept when either its platform-separator form or its slash form exists. Source
        // is always the platform-separator form.
        return paths
            .Select(path => (Entry: new Entry(Path.Combine(userDirectory, path.Replace('/', Path.DirectorySeparatorChar)), "files/" + path), Path: path))
            .Where(item => exists(item.Entry.Source) || exists(Path.Combine(userDirectory, item.Path)))
            .Select(item => item.Entry)
            .ToList();
    }

    /// <summary>
    /// The save set to export: every file under the active save profile, found by one walk of it, except the private
    /// folder and the private file at its top.
    /// </summary>
    public static List<Entry> SelectSaveEntries(string userDirectory)
    {
        string profiles = AndroidLogBundle.SaveDirectory(userDirectory);
        string folder = Path.GetFileName(profiles);
        List<Entry> found = [];

        if (!Directory.Exists(profiles))
            return found;

        Stack<string> pending = new();
        pending.Push(profiles);

        while (pending.Count > 0)
        {
            string directory = pending.Pop();

            // Entries are visited in ordinal order, but the stack reverses the order of
            // directories. The final sort is what fixes the ZIP order.
            foreach (string entry in Directory.EnumerateFileSystemEntries(directory).OrderBy(name => name, StringComparer.Ordinal))
            {
                // Symbolic links and every other reparse point are skipped outright: a link escaping the profiles
                // directory would put files from outside it into the ZIP.
                if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
                    continue;

                // ZIP paths always use '/', whatever the platform separator is.
                string relative = Path.GetRelativePath(profiles, entry).Replace(Path.DirectorySeparatorChar, '/');

                if (Directory.Exists(entry))
                {
                    // The private folder is excluded only at the top of the profile. A folder of
                    // the same name deeper down is still exported.
                    if (directory == profiles && relative == PrivateSaveFolder)
                        continue;

                    pending.Push(entry);
                    continue;
                }

                if (directory == profiles && relative == PrivateSaveFile)
                    continue;

                // This prefix must stay in step with SaveFolder, which the manifest gives as
                // save_root.
                found.Add(new Entry(entry, "files/runtime/assets/saves/" + folder + "/" + relative));
            }
        }

        found.Sort((a, b) => string.CompareOrdinal(a.ZipPath, b.ZipPath));

        return found;
    }

    /// <summary>
    /// Writes one ZIP of <paramref name="contents"/> into <paramref name="downloads"/>, returning its path. Every file is
    /// copied whole: nothing of any of them is expected to be large. The one that would be - a runaway log - is cut to
    /// its newest <paramref name="maxBytesPerFile"/>; the saves are never cut at all, because a half-copied save in
    /// the ZIP is the opposite of what this bundle is for.
    /// </summary>
    public static string Write(
        string downloads,
        string userDirectory,
        string device,
        DateTime now,
        long maxBytesPerFile = MaxBytesPerFile,
        Contents contents = Contents.Logs,
        string? label = null,
        string apkBundle = "")
    {
        // A package that has never exported has no Download folder; create it rather than refuse.
        Directory.CreateDirectory(downloads);

        List<Entry> entries = [];

        if (HasLogs(contents))
        {
            string logs = Path.Combine(userDirectory, "logs");

            entries.AddRange(SelectEntries(
                userDirectory,
                File.Exists,
                Directory.Exists(logs) ? Directory.EnumerateFiles(logs).Select(Path.GetFileName).OfType<string>() : []));
        }

        List<Entry> saves = HasSaves(contents) ? SelectSaveEntries(userDirectory) : [];

        // The name is chosen before the ZIP is opened. CreateNew below refuses an existing file
        // rather than overwriting it.
        string path = UniquePath(downloads, ArchiveName(contents, now, label));

        try
        {
            using FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write);
            using ZipArchive zip = new(stream, ZipArchiveMode.Create);

            AddText(zip, "device.txt", device);

            if (HasLogs(contents))
                AddText(zip, "install.txt", DescribeInstall(AndroidRuntimeOptions.TitleDirectory(userDirectory), ApkWrittenUtc(), apkBundle));

            if (HasSaves(contents))
                AddText(zip, ManifestName, Manifest(contents, saves.Count, now));

            // One file that stops existing between listing and reading it - a rotation is the usual cause - must not
            // take the whole bundle down for that file. What could not be copied is said in the bundle itself.
            StringBuilder skipped = new();

            // Only I/O and permission failures are absorbed per file. Any other exception still
            // abandons the bundle.
            foreach (Entry entry in entries)
            {
                try
                {
                    AddFile(zip, entry, maxBytesPerFile);
                }
                catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
                {
                    skipped.Append(entry.ZipPath).Append(": ").AppendLine(failure.Message);
                }
            }

            // This is written after all the logs, so it lists every file that failed. The ZIP
            // order is device.txt, install.txt, export.json, logs, unreadable.txt, then saves.
            if (skipped.Length > 0)
                AddText(zip, "unreadable.txt", skipped.ToString());

            // Saves get no per-file catch and no limit. One unreadable save fails the whole
            // export, and the ZIP is then deleted, so a saves bundle is never partial.
            foreach (Entry entry in saves)
                AddFile(zip, entry, long.MaxValue);
        }
        catch
        {
            // A half-written ZIP is worse than none: it looks like a full bundle when it is not, and what the player
            // has to send is this file.
            try { File.Delete(path); } catch (Exception) { }

            // The rethrow lets ExportAsync turn the message into the sentence shown to the player.
            throw;
        }

        return path;
    }

    /// <summary>
    /// Describes the saves in a bundle: what the bundle contains, where the saves came from, how many files there
    /// were and when the bundle was made.
    /// </summary>
    public static string Manifest(Contents contents, int saveFiles, DateTime now)
    {
        // The JSON is built by hand. It is only valid while every value stays free of quotes and
        // backslashes: a constant, a number and a fixed-format time.
        return "{\n"
            + "  \"schema\": 1,\n"
            + "  \"kind\": \"peldelix-android-export\",\n"
            + "  \"contents\": \"" + (contents == Contents.Saves ? "saves" : "logs-and-saves") + "\",\n"
            + $"  \"save_root\": \"files/{SaveFolder}/\",\n"
            + $"  \"save_files\": {saveFiles},\n"
            + "  \"created\": \"" + now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "\"\n"
            + "}\n";
    }

    /// <summary>What an export is reported as.</summary>
    public static string Noun(Contents contents)
    {
        return contents switch
        {
            Contents.Saves => "Saves",
            Contents.LogsAndSaves => "Logs and saves",
            _ => "Logs",
        };
    }

    /// <summary>
    /// Keep an existing bundle rather than overwriting it. A player saving twice in the same second must end up with
    /// two bundles, not one.
    /// </summary>
    private static string UniquePath(string folder, string name)
    {
        string candidate = Path.Combine(folder, name);

        // Numbering starts at 2: name.zip, then name-2.zip, name-3.zip and so on.
        for (int copy = 2; File.Exists(candidate); copy++)
            candidate = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + "-" + copy + Path.GetExtension(name));

        return candidate;
    }

    private static void AddText(ZipArchive zip, string name, string text)
    {
        using Stream stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // Encoding.GetBytes writes no byte-order mark, so the text starts directly with its
        // content.
        stream.Write(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Copies one file, keeping at most its newest <paramref name="maxBytes"/>. A godot.log that has caught an
    /// error every frame can be hundreds of megabytes, and the tail is the part that says what happened; a half-copied
    /// save is not an export at all.
    /// </summary>
    private static void AddFile(ZipArchive zip, Entry entry, long maxBytes)
    {
        using FileStream input = new(entry.Source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        ZipArchiveEntry archived = zip.CreateEntry(entry.ZipPath, CompressionLevel.Optimal);

        // The file keeps its own last write time. ZIP entries store MS-DOS timestamps, which start in 1980 and end
        // in 2107 - an older or later date is left to the archiver's default rather than thrown away.
        try
        {
            DateTime written = File.GetLastWriteTime(entry.Source);

            if (written.Year >= 1980 && written.Year <= 2107)
                archived.LastWriteTime = written;
        }
        catch (Exception)
        {
            // Unreadable attributes cost a date, not the file.
        }

        using Stream output = archived.Open();

        // The length is read once. Whether to cut the file and where the tail starts both follow
        // from this one value.
        long length = input.Length;

        if (length <= maxBytes)
        {
            input.CopyTo(output);
            return;
        }

        // The marker line is written ahead of the kept tail, so a cut entry holds this line plus
        // exactly maxBytes of the file. For example, a 100 MB log with the 64 MB limit loses its
        // first 36 MB, and the copy starts at byte offset 36 MB.
        output.Write(Encoding.UTF8.GetBytes("[Save logs: the first " + (length - maxBytes) + " of " + length + " bytes were left out]\n"));
        input.Seek(length - maxBytes, SeekOrigin.Begin);

        byte[] buffer = new byte[81920];
        long remaining = maxBytes;

        while (remaining > 0)
        {
            // The cast cannot overflow: the count is at most the buffer's 81920 bytes.
            int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            // The file can shrink after its length was taken, because the open allows others to
            // write and delete. A zero read ends the copy early rather than looping forever.
            if (read <= 0)
                break;

            output.Write(buffer, 0, read);
            remaining -= read;
        }
    }

    /// <summary>
    /// One file in the bundle: where it is read from and where it goes in the ZIP.
    /// </summary>
    public sealed record Entry(string Source, string ZipPath);

    /// <summary>A formatted size for the device report, honest about a platform that did not report one.</summary>
    internal static string Megabytes(Godot.Variant bytes) =>
        bytes.AsInt64() >= 0 ? $"{bytes.AsInt64() / (1024 * 1024)} MB" : "unknown";
}
