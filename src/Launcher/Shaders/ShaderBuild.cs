using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Recompile;

namespace Peldelix.Launcher.Shaders;

/// <summary>
/// Builds the classic shaders from the installed game data into the layout
/// <c>Engine_ClassicShaders</c> reads: <c>unpacked/shaders/extract_manifest.tsv</c>, one row per
/// translated entry, and <c>unpacked/shaders/godot/&lt;bank&gt;/&lt;entry&gt;.godot.gdshaderinc</c>,
/// with a <c>compile_report.tsv</c> beside them that says how each bank went.
///
/// <para>The shader banks are the game data's <c>*.bin</c> files under its <c>shaders</c> folders.
/// Translating a bank's console shader microcode into Godot shader includes is the shader
/// translator's work, an outside tool bundled at <c>bin/recompile/shaders/</c>: it is run once per
/// bank with the bank and the bank's output folder, writes one include per entry there, and
/// prints one line per entry, <c>entry_name TAB output_path</c>.</para>
/// </summary>
public static class ShaderBuild
{
    public const string ManifestName = "extract_manifest.tsv";
    public const string ReportName = "compile_report.tsv";

    /// <summary>The active title's shader output folder under its unpacked game data; empty without game data.</summary>
    public static string OutputDirectory
    {
        get
        {
            string gameData = Installer.ResolveGameDataDirectory(Engine_Title.Active);
            return gameData.Length == 0 ? string.Empty : Path.Combine(Engine_GameData.UnpackedRootFor(gameData), "shaders");
        }
    }

    /// <summary>The report of the last build: one row per bank.</summary>
    public static string ReportPath => Path.Combine(OutputDirectory, ReportName);

    /// <summary>The bundled translator tool.</summary>
    public static string TranslatorPath =>
        Path.Combine(GameCodeBuild.RecompileDirectory, "shaders", OperatingSystem.IsWindows() ? "peldelix_shaders.exe" : "peldelix_shaders");

    /// <summary>Builds the active title's classic shaders, pausing and stopping with <paramref name="control"/>.</summary>
    public static Task<GameCodeBuild.Result> RunAsync(Action<GameCodeBuild.Progress> progress, BuildControl control, Action<string> log)
    {
        Engine_Title title = Engine_Title.Active;
        return Task.Run(() =>
        {
            try
            {
                return Run(title, progress, control, log);
            }
            catch (Exception ex)
            {
                return control.IsStopping ? new GameCodeBuild.Result(false, "stopped", true) : new GameCodeBuild.Result(false, ex.Message, false);
            }
        });
    }

    private static GameCodeBuild.Result Run(Engine_Title title, Action<GameCodeBuild.Progress> progress, BuildControl control, Action<string> log)
    {
        string gameData = Installer.ResolveGameDataDirectory(title);
        if (gameData.Length == 0)
            return new GameCodeBuild.Result(false, $"No game data of {title.Name} is installed to build shaders from.", false);
        if (!File.Exists(TranslatorPath))
            return new GameCodeBuild.Result(false, $"The shader translator is missing from this install ({TranslatorPath}). Copy the whole extracted folder.", false);

        List<string> banks = Banks(gameData);
        if (banks.Count == 0)
            return new GameCodeBuild.Result(false, $"No shader banks were found under {gameData}.", false);

        string output = Path.Combine(Engine_GameData.UnpackedRootFor(gameData), "shaders");
        string godot = Path.Combine(output, "godot");
        // The manifest and report of an earlier build go first, so a failed build is never read as done.
        Directory.CreateDirectory(output);
        File.Delete(Path.Combine(output, ManifestName));
        File.Delete(Path.Combine(output, ReportName));
        if (Directory.Exists(godot))
            Directory.Delete(godot, true);

        var manifest = new StringBuilder("row_type\tbank\tentry_name\toutput_path\n");
        var report = new StringBuilder("bank\tentries\tstatus\n");
        int translated = 0;
        int failed = 0;
        for (int index = 0; index < banks.Count; index++)
        {
            control.WaitWhilePaused();
            if (control.IsStopping)
                return new GameCodeBuild.Result(false, "stopped", true);

            string bank = banks[index];
            string bankName = Path.GetFileName(bank);
            progress(new GameCodeBuild.Progress($"Compiling shaders... {bankName} ({index + 1}/{banks.Count})", (float)index / banks.Count));
            string folder = Path.Combine(godot, Path.GetFileNameWithoutExtension(bankName).ToLowerInvariant());
            Directory.CreateDirectory(folder);

            (List<(string Entry, string Output)> entries, string error) = Translate(bank, folder, control);
            if (control.IsStopping)
                return new GameCodeBuild.Result(false, "stopped", true);
            if (error.Length != 0)
            {
                failed++;
                log($"{bankName}: {error}");
                report.Append(bankName).Append('\t').Append(entries.Count).Append('\t').Append(Cell(error)).Append('\n');
                continue;
            }

            foreach ((string entry, string entryOutput) in entries)
                manifest.Append("entry\t").Append(bankName).Append('\t').Append(Cell(entry)).Append('\t').Append(Cell(entryOutput)).Append('\n');
            translated += entries.Count;
            report.Append(bankName).Append('\t').Append(entries.Count).Append("\tok\n");
        }

        File.WriteAllText(Path.Combine(output, ManifestName), manifest.ToString(), new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(output, ReportName), report.ToString(), new UTF8Encoding(false));
        progress(new GameCodeBuild.Progress("Shaders compiled.", 1f));
        log($"{translated} shaders from {banks.Count - failed} of {banks.Count} banks.");
        return failed == banks.Count
            ? new GameCodeBuild.Result(false, "No shader bank could be translated.", false)
            : new GameCodeBuild.Result(true, string.Empty, false);
    }

    /// <summary>The game data's shader banks: the <c>*.bin</c> files in any folder named shaders.</summary>
    private static List<string> Banks(string gameData) =>
        Directory.EnumerateFiles(gameData, "*.bin", new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive })
            .Where(path => Path.GetRelativePath(gameData, path).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Any(part => part.Equals("shaders", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Runs the translator on one bank; the entries it reports whose include it wrote.</summary>
    private static (List<(string Entry, string Output)> Entries, string Error) Translate(string bank, string folder, BuildControl control)
    {
        var entries = new List<(string Entry, string Output)>();
        var start = new ProcessStartInfo
        {
            FileName = TranslatorPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        start.ArgumentList.Add(bank);
        start.ArgumentList.Add(folder);
        using Process process = Process.Start(start) ?? throw new InvalidOperationException("The shader translator could not be started.");
        control.Attach(process);
        try
        {
            Task<string> errors = process.StandardError.ReadToEndAsync();
            string? line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                string[] cells = line.Split('\t');
                if (cells.Length < 2 || cells[0].Length == 0 || cells[1].Length == 0)
                    continue;
                string include = Path.Combine(folder, Path.GetFileNameWithoutExtension(cells[1]) + ".godot.gdshaderinc");
                if (File.Exists(include))
                    entries.Add((cells[0], cells[1]));
            }
            process.WaitForExit();
            string text = errors.Result.Trim();
            return process.ExitCode == 0
                ? (entries, string.Empty)
                : (entries, text.Length != 0 ? text : $"the translator exited with code {process.ExitCode}");
        }
        finally
        {
            control.Detach(process);
        }
    }

    private static string Cell(string text) => text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
}
