using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Mods;
using Peldelix.Recompile;
using Environment = System.Environment;

namespace Peldelix.Launcher.Recompile;

/// <summary>
/// Turns the title's installed executable into its game module. The manifest written under the
/// title's generated-code folder names the executable, its title update and where the code goes;
/// the code generator (<see cref="Recompiler"/>) turns them into C++ there, and the bundled
/// toolchain (<see cref="Toolchain"/>) compiles that code, the title's own hooks
/// (bin/recompile/&lt;title&gt;/hooks) and the native sources of the enabled mods the player
/// allowed (<see cref="NativeModConsent"/>) into the module under the title's bin folder. A
/// build record beside the module states what it was built from, so <see cref="NeedsBuild"/> can
/// tell when the install or the mods have moved on. Compiled objects
/// are kept in the title's compile cache (<see cref="CompileCache"/>), so unchanged code is not
/// compiled twice.
/// </summary>
public static class GameCodeBuild
{
    /// <summary>What a build (or the shader step, which reports the same way) came to.</summary>
    public sealed record Result(bool Ok, string Error, bool Stopped);

    /// <summary>Where a running build stands: its current stage and how far it is, 0..1.</summary>
    public sealed record Progress(string Status, float Fraction);

    public const string ManifestName = "manifest.toml";
    public const string RecordExtension = ".build";

    private const long StatusTtlMs = 2000;
    private static readonly Dictionary<string, (bool Needs, string Detail, long Tick)> _status = new(StringComparer.Ordinal);
    private static readonly string[] SourceExtensions = { ".c", ".cc", ".cpp", ".cxx" };
    private static readonly string[] CompileFlags = { "-O2", "-fPIC", "-g0" };

    /// <summary>When set, the compile uses every core; otherwise half, so the PC stays usable.</summary>
    public static bool UseAllCores { get; set; }

    /// <summary>The app's native libraries, the code generator among them.</summary>
    public static string BinDirectory => Engine_AppRoot.BinDirectory;

    /// <summary>The recompile bundle: the toolchain (zig/), the SDK headers (include/) and each title's folder.</summary>
    public static string RecompileDirectory => Path.Combine(Engine_AppRoot.Path, "bin", "recompile");

    public static string GetTitleRecompileDirectory(Engine_Title title) => Path.Combine(RecompileDirectory, title.Folder);

    public static string GetModulePath(Engine_Title title) =>
        Path.Combine(title.BinDirectory, Engine_NativeLibraries.FileNameFor(title.ModuleName));

    /// <summary>The build record kept beside the module.</summary>
    public static string GetRecordPath(Engine_Title title) => GetModulePath(title) + RecordExtension;

    /// <summary>
    /// The enabled native mods of the active title, as one hash; empty when there are none. The
    /// phone build compiles every enabled one and compares its record with this.
    /// </summary>
    public static string HashNativeMods() =>
        ModNative.HashSet(ModNative.ReadEnabled(ModWorkspace.GetDefaultModsRoot(Engine_Title.Active.AssetsDirectory)));

    /// <summary>The native mods a build here compiles (those consent was given for), as one hash.</summary>
    private static string HashNativeMods(Engine_Title title) =>
        ModNative.HashSet(NativeModConsent.ForBuild(ModWorkspace.GetDefaultModsRoot(title.AssetsDirectory), out _));

    /// <summary>Forgets the cached answers of <see cref="NeedsBuildCached"/>.</summary>
    public static void InvalidateStatus()
    {
        lock (_status)
            _status.Clear();
    }

    /// <summary><see cref="NeedsBuild"/>, reused for a moment, for callers that ask every frame.</summary>
    public static bool NeedsBuildCached(Engine_Title title, out string detail)
    {
        long now = Environment.TickCount64;
        lock (_status)
        {
            if (_status.TryGetValue(title.Key, out var cached) && now - cached.Tick < StatusTtlMs)
            {
                detail = cached.Detail;
                return cached.Needs;
            }
        }

        bool needs = NeedsBuild(title, out detail);
        lock (_status)
            _status[title.Key] = (needs, detail, now);
        return needs;
    }

    /// <summary>
    /// Whether the title's game module is missing or no longer matches what is installed: the
    /// executable, the title update, the enabled native mods and this launcher's version.
    /// <paramref name="reason"/> says why, or what the module was built from when it fits.
    /// </summary>
    public static bool NeedsBuild(Engine_Title title, out string reason)
    {
        if (!File.Exists(GetModulePath(title)))
        {
            reason = "The game code has not been built yet.";
            return true;
        }

        Dictionary<string, string>? built = ReadRecord(GetRecordPath(title));
        if (built == null)
        {
            reason = "The game code was built without a record of what it was built from.";
            return true;
        }

        Dictionary<string, string> now = Inputs(title);
        foreach ((string key, string what) in new[]
        {
            ("launcher", "This launcher is a different version from the one that built the game code."),
            ("executable", "The installed game executable changed since the game code was built."),
            ("patch", "The installed title update changed since the game code was built."),
            ("mods", "The enabled mods with native code changed since the game code was built."),
        })
        {
            string was = built.TryGetValue(key, out string? value) ? value : string.Empty;
            if (!string.Equals(was, now[key], StringComparison.Ordinal))
            {
                reason = what;
                return true;
            }
        }

        reason = "Built " + (built.TryGetValue("built", out string? when) ? when : "earlier") + ".";
        return false;
    }

    /// <summary>
    /// Builds the active title's game module: writes the manifest, runs the code generator, compiles
    /// the code with the bundled toolchain and records what it was built from.
    /// </summary>
    public static Task<Result> RunAsync(Action<Progress> progress, BuildControl control)
    {
        Engine_Title title = Engine_Title.Active;
        return Task.Run(() =>
        {
            try
            {
                return Run(title, progress, control);
            }
            catch (Exception ex)
            {
                return control.IsStopping ? new Result(false, "stopped", true) : new Result(false, ex.Message, false);
            }
        });
    }

    private static Result Run(Engine_Title title, Action<Progress> progress, BuildControl control)
    {
        string executable = Installer.GetGameExecutablePath(title);
        if (!File.Exists(executable))
            return new Result(false, $"{title.Name}'s game executable is not installed ({executable}). Install the game first.", false);
        if (!Toolchain.TryResolve(out Toolchain toolchain, out string toolchainError))
            return new Result(false, toolchainError, false);

        string modsRoot = ModWorkspace.GetDefaultModsRoot(title.AssetsDirectory);
        List<ModNativeSources> mods = NativeModConsent.ForBuild(modsRoot, out List<string> withheld);
        if (withheld.Count != 0)
            Trace.WriteLine("[recompile] Native code withheld until allowed in the modding panel: " + string.Join(", ", withheld));
        string hooks = Path.Combine(GetTitleRecompileDirectory(title), "hooks");
        Dictionary<string, string> builtIn = ModNative.ReadOverridesInDirectory(hooks, ModNative.PeldelixOwner);
        List<ModNativeConflict> conflicts = ModNative.FindConflicts(mods, builtIn);
        if (conflicts.Count != 0)
            return new Result(false, "Mods with native code replace the same game function: "
                + string.Join("; ", conflicts.Select(conflict => $"{conflict.Function} ({conflict.First}, {conflict.Second})"))
                + ". Disable one of each pair and build again.", false);

        // The record is dropped first, so a build that fails part-way is never taken for a good one.
        Dictionary<string, string> inputs = Inputs(title);
        TryDelete(GetRecordPath(title));

        string generated = Installer.GetGeneratedCodeDirectoryPath(title);
        if (Directory.Exists(generated))
            Directory.Delete(generated, true);
        Directory.CreateDirectory(generated);
        string patch = Installer.GetGameMarkerPath(title);
        string manifest = Path.Combine(generated, ManifestName);
        File.WriteAllText(manifest, Manifest(title, executable, File.Exists(patch) ? patch : string.Empty, generated), new UTF8Encoding(false));

        progress(new Progress("Generating game code...", 0f));
        Result generation = Recompiler.Generate(manifest, control,
            status => progress(new Progress(status, 0f)),
            line => Trace.WriteLine("[recompile] " + line));
        if (!generation.Ok)
            return generation;
        if (control.IsStopping)
            return new Result(false, "stopped", true);

        // What is compiled: the generated code, the title's hooks, and each mod's sources under
        // the defines that chain the functions several owners hook.
        List<ModNativeChain> chains = ModNative.PlanChains(mods, builtIn);
        var units = new List<(string Source, List<string> Defines)>();
        foreach (string source in Sources(generated))
            units.Add((source, new List<string>()));
        foreach (string source in Sources(hooks))
            units.Add((source, ModNative.ChainDefines(chains, ModNative.PeldelixOwner)));
        foreach (ModNativeSources mod in mods)
        {
            string folder = Path.Combine(generated, "mods", ModFolderName(mod.ModName));
            foreach (ModNativeFile file in mod.Files)
            {
                string path = Path.Combine(folder, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, file.Bytes);
                if (ModNative.IsCompiled(file.Path))
                    units.Add((path, ModNative.ChainDefines(chains, mod.ModName)));
            }
        }
        string chainSource = ModNative.ChainSource(chains);
        if (chainSource.Length != 0)
        {
            string path = Path.Combine(generated, "mods", "chains.cpp");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, chainSource);
            units.Add((path, new List<string>()));
        }
        if (units.Count == 0)
            return new Result(false, "The code generator produced no code.", false);

        // Objects are kept in the title's compile cache by what they were compiled from, so code
        // that generates the same again is not compiled again.
        string cacheRoot = Installer.GetCompileCacheDirectoryPath(title);
        string objects = Path.Combine(cacheRoot, "obj");
        if (Directory.Exists(objects))
            Directory.Delete(objects, true);
        Directory.CreateDirectory(objects);
        string sdkInclude = Path.Combine(RecompileDirectory, "include");
        string[] includes = { generated, sdkInclude, GetTitleRecompileDirectory(title) };
        var cache = new CompileCache(Path.Combine(cacheRoot, "objects"), new[]
        {
            CompileInputRoot.DiskHashed("generated/", generated, false),
            CompileInputRoot.DiskHashed("sdk/", sdkInclude, false),
            CompileInputRoot.DiskHashed("title/", GetTitleRecompileDirectory(title), false),
        }, Array.Empty<string>(), new[] { "generated/", "sdk/", "title/" },
            "zig " + Toolchain.Version(toolchain) + "\n" + string.Join(" ", CompileFlags));

        int done = 0;
        string firstError = string.Empty;
        var outputs = new string[units.Count];
        int workers = UseAllCores ? Environment.ProcessorCount : Math.Max(1, Environment.ProcessorCount / 2);
        Parallel.For(0, units.Count, new ParallelOptions { MaxDegreeOfParallelism = workers }, (index, state) =>
        {
            control.WaitWhilePaused();
            if (control.IsStopping || Volatile.Read(ref firstError).Length != 0)
            {
                state.Stop();
                return;
            }
            (string source, List<string> defines) = units[index];
            string extra = string.Join(" ", defines);
            string? cached = cache.Find(source, extra);
            if (cached == null)
            {
                string output = Path.Combine(objects, index.ToString("D5") + "_" + Path.GetFileNameWithoutExtension(source) + ".o");
                var arguments = new List<string> { Path.GetExtension(source) == ".c" ? "cc" : "c++", "-c" };
                arguments.AddRange(CompileFlags);
                if (Path.GetExtension(source) != ".c")
                    arguments.Add("-std=c++20");
                foreach (string include in includes)
                    arguments.Add("-I" + include);
                arguments.AddRange(defines);
                arguments.AddRange(new[] { "-MD", "-MF", output + ".d", "-o", output, source });
                string error = RunTool(toolchain, arguments, control);
                if (error.Length != 0)
                {
                    Interlocked.CompareExchange(ref firstError, $"{Path.GetFileName(source)}: {error}", string.Empty);
                    state.Stop();
                    return;
                }
                cached = cache.Store(source, output, File.ReadAllText(output + ".d"), false, extra);
            }
            outputs[index] = cached;
            int count = Interlocked.Increment(ref done);
            progress(new Progress($"Compiling game code... {count}/{units.Count}", 0.95f * count / units.Count));
        });
        if (control.IsStopping)
            return new Result(false, "stopped", true);
        if (firstError.Length != 0)
            return new Result(false, firstError, false);

        progress(new Progress("Linking the game module...", 0.95f));
        string module = GetModulePath(title);
        Directory.CreateDirectory(Path.GetDirectoryName(module)!);
        var link = new List<string> { "c++", "-shared", "-o", module };
        link.AddRange(outputs);
        string linkError = RunTool(toolchain, link, control);
        if (control.IsStopping)
            return new Result(false, "stopped", true);
        if (linkError.Length != 0)
            return new Result(false, linkError, false);

        // Objects no build of the last three used are dropped.
        cache.KeepOnlyUsed(3, 0L, null);
        inputs["built"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        File.WriteAllLines(GetRecordPath(title), inputs.Select(pair => pair.Key + "=" + pair.Value));
        InvalidateStatus();
        progress(new Progress("Game code built.", 1f));
        return new Result(true, string.Empty, false);
    }

    /// <summary>What the generator reads: the title, its module name, its inputs and where the code goes.</summary>
    private static string Manifest(Engine_Title title, string executable, string patch, string output)
    {
        var text = new StringBuilder();
        text.Append("[project]\n");
        text.Append("name = ").Append(Quote(title.ModuleName)).Append('\n');
        text.Append("title = ").Append(Quote(title.Folder)).Append('\n');
        text.Append("executable = ").Append(Quote(executable)).Append('\n');
        if (patch.Length != 0)
            text.Append("patch = ").Append(Quote(patch)).Append('\n');
        text.Append("config = ").Append(Quote(GetTitleRecompileDirectory(title))).Append('\n');
        text.Append("output = ").Append(Quote(output)).Append('\n');
        return text.ToString();
    }

    private static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>What a build depends on, in the form its record keeps.</summary>
    private static Dictionary<string, string> Inputs(Engine_Title title) => new(StringComparer.Ordinal)
    {
        ["launcher"] = typeof(GameCodeBuild).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(GameCodeBuild).Assembly.GetName().Version?.ToString() ?? string.Empty,
        ["executable"] = FileStamp(Installer.GetGameExecutablePath(title)),
        ["patch"] = FileStamp(Installer.GetGameMarkerPath(title)),
        ["mods"] = HashNativeMods(title),
    };

    /// <summary>A file's size and write time, or empty when it is absent.</summary>
    private static string FileStamp(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? info.Length + ":" + info.LastWriteTimeUtc.Ticks : string.Empty;
    }

    private static Dictionary<string, string>? ReadRecord(string path)
    {
        if (!File.Exists(path))
            return null;
        try
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in File.ReadAllLines(path))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                    values[line[..equals]] = line[(equals + 1)..];
            }
            return values;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static IEnumerable<string> Sources(string directory) =>
        !Directory.Exists(directory)
            ? Enumerable.Empty<string>()
            : Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Where(path => SourceExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                .OrderBy(path => path, StringComparer.Ordinal);

    private static string ModFolderName(string name) =>
        new string(name.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

    /// <summary>Runs zig with <paramref name="arguments"/>; empty on success, else what it printed.</summary>
    private static string RunTool(Toolchain toolchain, List<string> arguments, BuildControl control)
    {
        var start = new ProcessStartInfo
        {
            FileName = toolchain.Zig,
            WorkingDirectory = toolchain.Root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);
        using Process process = Process.Start(start) ?? throw new InvalidOperationException("The compiler could not be started.");
        control.Attach(process);
        try
        {
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            string text = (error.Result + output.Result).Trim();
            return process.ExitCode == 0 ? string.Empty : text.Length != 0 ? text : $"the compiler exited with code {process.ExitCode}";
        }
        finally
        {
            control.Detach(process);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception) { }
    }
}
