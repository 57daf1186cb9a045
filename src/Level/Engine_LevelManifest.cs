/*
 * Finds and parses a level's scenario manifest, a '.list' text file with one asset path per line,
 * and answers lookups for the first asset with a given extension. TryResolve builds the manifest
 * path from the level's world, level path and a scenario candidate, and each read is tried bare
 * and then under 'data/'. Parse sorts lines into ScenarioManifest buckets by extension, and
 * TryFind, TryRead and TryResolvePath are built on TryResolve and VirtualPath. NormalizeLevelName
 * and LevelId turn a level name into a hash key that does not depend on separators.
 */
namespace Peldelix.Level;

using System.Text;
using Peldelix.Core;

public sealed class ScenarioManifest
{
    public List<string> Gdb { get; } = new();
    public List<string> EngineTheme { get; } = new();
    public List<string> Ghf { get; } = new();
    public List<string> AudioMaps { get; } = new();
    public List<string> Hdb { get; } = new();
    public List<string> Genv { get; } = new();
    public List<string> EngineLevel { get; } = new();
    public List<string> AiConfig { get; } = new();
    public List<string> Save { get; } = new();
    public List<string> Bnk { get; } = new();
    public List<string> HavokScenario { get; } = new();
    public List<string> Unrecognized { get; } = new();

    /// <summary>
    /// Total and Describe count every bucket except Unrecognized.
    /// </summary>
    public int Total => Gdb.Count + EngineTheme.Count + Ghf.Count + AudioMaps.Count
        + Hdb.Count + Genv.Count + EngineLevel.Count + AiConfig.Count + Save.Count + Bnk.Count
        + HavokScenario.Count;

    public string Describe()
    {
        return $"{Total} entries ({Gdb.Count} gdb, {Ghf.Count} ghf, {AudioMaps.Count} audio, {Hdb.Count} hdb, {Genv.Count} genv, {EngineLevel.Count} engine_level, {EngineTheme.Count} engine_theme, {AiConfig.Count} ai_config, {Save.Count} save, {Bnk.Count} bnk, {HavokScenario.Count} havok)";
    }
}

public static class Engine_LevelManifest
{
    public const string DefaultScenario = "DefaultScenario";

    public static string NormalizeLevelName(string name)
    {
        // Forward slashes become backslashes and runs of backslashes collapse to one. So 'a//b/c'
        // and 'a\\b\\c' both give 'a\b\c' and hash to the same LevelId.
        var collapsed = name.Replace('/', '\\');
        var doubleSep = new string('\\', 2);
        var singleSep = new string('\\', 1);
        while (collapsed.Contains(doubleSep, StringComparison.Ordinal))
        {
            collapsed = collapsed.Replace(doubleSep, singleSep, StringComparison.Ordinal);
        }
        return collapsed;
    }

    public static uint LevelId(string name)
    {
        return Engine_GameHash.Fnv1(NormalizeLevelName(name));
    }

    public static ScenarioManifest Parse(string text)
    {
        var manifest = new ScenarioManifest();
        // Splitting on '\n' and then trimming also strips the '\r' from CRLF lines. Lines keep
        // their original case and separators until VirtualPath is applied.
        var lines = text.Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.Trim().TrimEnd('\r').Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // The first matching ending decides the bucket. Audio maps cover .hfa, .ama, .amm,
            // .amr and numbered forms such as 'm.ama.12', and any other line goes to Unrecognized
            // rather than being dropped.
            var bucket = EndsWith(line, ".ghf") ? manifest.Ghf
                : EndsWith(line, ".hfa") || EndsWith(line, ".ama") || IsNumberedAma(line) || EndsWith(line, ".amm") || EndsWith(line, ".amr") ? manifest.AudioMaps
                : EndsWith(line, ".hdb") ? manifest.Hdb
                : EndsWith(line, ".genv") ? manifest.Genv
                : EndsWith(line, ".engine_level") ? manifest.EngineLevel
                : EndsWith(line, ".engine_theme") ? manifest.EngineTheme
                : EndsWith(line, ".save") ? manifest.Save
                : EndsWith(line, ".gdb") ? manifest.Gdb
                : EndsWith(line, ".ai_config") ? manifest.AiConfig
                : EndsWith(line, ".bnk") ? manifest.Bnk
                : EndsWith(line, ".havok_scenario") ? manifest.HavokScenario
                : manifest.Unrecognized;
            bucket.Add(line);
        }
        return manifest;
    }

    // Reads the first scenario manifest found: the level's picked scenario
    // (or DefaultScenario when none is picked), then DefaultScenario, then
    // each registered scenario of the level.
    public static bool TryResolve(
        LevelEntry level,
        Func<string, byte[]> read,
        out ScenarioManifest manifest,
        out string manifestPath,
        out string scenarioUsed)
    {
        manifest = new ScenarioManifest();
        manifestPath = string.Empty;
        scenarioUsed = string.Empty;

        // Take a level with no picked scenario and registered scenarios 'Day' and 'Night'. It
        // tries '.../defaultscenario/defaultscenario.list', then '.../day/day.list' and
        // '.../night/night.list', all lower-cased, each bare and then under 'data/'. On failure
        // the outs stay an empty manifest and empty strings, not null.
        foreach (var scenario in Candidates(level.Scenario.Length != 0 ? level.Scenario : DefaultScenario, level.Scenarios))
        {
            var folder = scenario.ToLowerInvariant();
            var path = $"worlds/{level.World.ToLowerInvariant()}/{level.LevelPath.ToLowerInvariant()}/{folder}/{folder}.list";
            var bytes = ResolveBytes(path, read);
            if (bytes != null)
            {
                manifest = Parse(Encoding.ASCII.GetString(bytes));
                manifestPath = path;
                scenarioUsed = scenario;
                return true;
            }
        }

        return false;
    }

    // Resolve a path as written in a manifest line: lower case, with
    // a leading 'data/' stripped.
    public static bool TryResolvePath(string manifestLine, Func<string, byte[]> read, out string virtualPath)
    {
        // virtualPath is kept only when some read of it succeeds; otherwise it is reset to empty.
        virtualPath = VirtualPath(manifestLine);
        if (ResolveBytes(virtualPath, read) != null)
        {
            return true;
        }

        virtualPath = string.Empty;
        return false;
    }

    public static string VirtualPath(string manifestLine)
    {
        // Lower-casing happens before the prefix test, so 'Data\Worlds\X.gdb' becomes
        // 'worlds/x.gdb'.
        var path = manifestLine.Replace('\\', '/').ToLowerInvariant();
        return path.StartsWith("data/", StringComparison.Ordinal) ? path["data/".Length..] : path;
    }

    // Returns just the manifest text, for callers that
    // do not need the scenario or the parsed manifest.
    public static string TryRead(LevelEntry level, Func<string, byte[]> read, out string manifestPath)
    {
        manifestPath = string.Empty;
        if (!TryResolve(level, read, out _, out var path, out _))
        {
            return null;
        }

        // The resolved path is read again here, because TryResolve hands back only the parsed
        // manifest and not the bytes.
        var bytes = ResolveBytes(path, read);
        if (bytes == null)
        {
            return null;
        }

        manifestPath = path;
        return Encoding.ASCII.GetString(bytes);
    }

    public static bool TryFind(LevelEntry level, Func<string, byte[]> read, string extension, out string found)
    {
        found = string.Empty;

        if (!TryResolve(level, read, out var manifest, out _, out _))
        {
            return false;
        }

        // A known extension maps to its bucket, and the first line listed there wins. An empty
        // known bucket returns false, because the loop below then walks that same empty list.
        // Extensions without a bucket, such as '.ama', instead scan audio maps and unrecognized
        // lines for the first line ending with them, ignoring case.
        var category = extension.ToLowerInvariant() switch
        {
            ".gdb" => manifest.Gdb,
            ".ghf" => manifest.Ghf,
            ".hdb" => manifest.Hdb,
            ".genv" => manifest.Genv,
            ".engine_level" => manifest.EngineLevel,
            ".engine_theme" => manifest.EngineTheme,
            ".save" => manifest.Save,
            ".ai_config" => manifest.AiConfig,
            ".bnk" => manifest.Bnk,
            ".havok_scenario" => manifest.HavokScenario,
            _ => (List<string>)null,
        };

        if (category != null && category.Count > 0)
        {
            found = VirtualPath(category[0]);
            return true;
        }

        foreach (var line in category ?? EveryLine(manifest))
        {
            if (line.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                found = VirtualPath(line);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only audio maps and unrecognized lines are scanned; every other bucket has its own case in
    /// TryFind's switch.
    /// </summary>
    private static IEnumerable<string> EveryLine(ScenarioManifest manifest)
    {
        foreach (var line in manifest.AudioMaps)
        {
            yield return line;
        }
        foreach (var line in manifest.Unrecognized)
        {
            yield return line;
        }
    }

    private static IEnumerable<string> Candidates(string primary, string[] registeredScenarios = null)
    {
        // Names are deduplicated ignoring case, so a picked 'defaultscenario' or a registered
        // 'DefaultScenario' is tried only once, at its first position.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(primary) && seen.Add(primary))
        {
            yield return primary;
        }
        if (seen.Add(DefaultScenario))
        {
            yield return DefaultScenario;
        }
        if (registeredScenarios != null)
        {
            foreach (var scenario in registeredScenarios)
            {
                if (!string.IsNullOrEmpty(scenario) && seen.Add(scenario))
                {
                    yield return scenario;
                }
            }
        }
    }

    private static byte[] ResolveBytes(string path, Func<string, byte[]> read)
    {
        // The bare path is read first, and the 'data/'-prefixed one only when that returns null.
        return read(path) ?? read("data/" + path);
    }

    private static bool EndsWith(string line, string extension)
    {
        return line.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNumberedAma(string line)
    {
        var lastDot = line.LastIndexOf('.');
        // 'm.ama.12' matches: its last dot is at index 5, past 4, with only digits after it and
        // 'm.ama' before it. 'm.ama.' fails because no digits follow, and 'm.ama.1a' fails on the
        // letter.
        return lastDot > 4
            && lastDot + 1 < line.Length
            && line.AsSpan(lastDot + 1).IndexOfAnyExcept("0123456789".AsSpan()) < 0
            && line.AsSpan(0, lastDot).EndsWith(".ama", StringComparison.OrdinalIgnoreCase);
    }
}
