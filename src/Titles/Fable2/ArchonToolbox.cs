using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Peldelix.Assets;
using Peldelix.Core;
using Peldelix.Mods;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Reading and writing the installed Archon's Toolbox layer: a patched
/// <c>gamescripts_r.bnk</c> and the mod manager's loose scripts under
/// <c>data/scripts</c> (the <c>Mod Manager</c> runner and the
/// <c>Mods</c> folder its <c>installedmods.lua</c> enables from).
/// The layer is not content we carry: it is installed and maintained
/// with Archon's Toolbox, and Peldelix only reads it and stamps its presence
/// into saves.
///
/// A missing toolbox is always a normal answer, never a failure.
/// </summary>
public static class ArchonToolbox
{
    /// <summary>
    /// Used in the notices and in Describe, so renaming it changes the user-facing text.
    /// </summary>
    public const string Title = "Archon's Toolbox";

    /// <summary>
    /// SHA-256 of the vanilla <c>gamescripts_r.bnk</c>, the file the
    /// toolbox patches.
    /// </summary>
    public const string BankOriginal10 =
        "68a2ef1f703c3c325f268edcd5cdadbc5c869e96cf7c7e2e38bc017153c876e2";

    /// <summary>
    /// SHA-256 of another known vanilla build of the same bank.
    /// </summary>
    public const string BankOriginal1 =
        "15bc606d879145b5abaf2939857c891cd8c22b495643ad79fa8c81173370dd92";

    /// <summary>
    /// SHA-256 of the bank as Archon's Toolbox patched it.
    /// </summary>
    public const string BankPatched10 =
        "7234bccd80ca29cc023dc324d1c92e4d243cb7bd7069faf6f134f697011042fe";
    public const string BankPatched1 =
        "a94e7a64f32c86e96760f79bdd0606b81736b9ffe34068140efb9321e9ad7366";

    public const string BankFile = "gamescripts_r.bnk";
    public const string ManifestFile = "dir.manifest";
    public const string ScriptsFolder = "scripts";
    public const string RunnerFolder = "Mod Manager";
    public const string ModsFolder = "Mods";
    public const string RunnerFile = "runner.lua";
    public const string InstalledModsFile = "installedmods.lua";

    /// <summary>
    /// The file an installed mod's root carries. Written by
    /// Archon's Toolbox; Peldelix reads it and never writes a mod folder.
    /// </summary>
    public const string ModManifestFile = "modmanifest.json";

    /// <summary>
    /// Guards the three cache fields, which are always read and written together.
    /// </summary>
    private static readonly object Lock = new();
    private static Report? _cached;
    private static string _cachedDirectory = string.Empty;
    private static string _cachedStamp = string.Empty;

    /// <summary>
    /// The game directory to inspect: the directory <see cref="Engine_GameAssets"/>
    /// was discovered in, or the resolved game data location otherwise.
    /// </summary>
    public static string GameDirectory()
        => Engine_GameAssets.Instance?.GameDirectory is { Length: > 0 } directory
            ? directory
            : Engine_GameData.Resolve();

    /// <summary>
    /// Archon's Toolbox in <see cref="GameDirectory"/>: whether its files
    /// are present, the bank's state, the runner and the mods it enables.
    /// The answer is cached by the identity of the files it was read from
    /// and read again when that changes.
    /// </summary>
    public static Report Detect() => Detect(GameDirectory());

    /// <inheritdoc cref="Detect()"/>
    public static Report Detect(string gameDirectory)
    {
        var data = DataDirectory(gameDirectory);
        if (data.Length == 0)
        {
            // An empty report is not Present, so every caller treats a missing data directory as
            // no toolbox.
            return new Report();
        }
        var bankPath = Path.Combine(data, BankFile);
        var manifestPath = Path.Combine(data, ManifestFile);
        var scripts = FindDirectory(data, ScriptsFolder);
        // An empty string marks "not found" down this chain, and StampOf turns an empty path into
        // "-".
        var runnerDir = scripts.Length == 0 ? string.Empty : FindDirectory(scripts, RunnerFolder);
        var modsDir = scripts.Length == 0 ? string.Empty : FindDirectory(scripts, ModsFolder);
        var runnerPath = runnerDir.Length == 0 ? string.Empty : Path.Combine(runnerDir, RunnerFile);
        var enabledPath = runnerDir.Length == 0 ? string.Empty : Path.Combine(runnerDir, InstalledModsFile);
        // Only the four files' length and write time and the Mods folder's path key the cache, so
        // a change made only inside the Mods folder leaves a cached report in place until one of
        // these changes.
        var stamp = StampOf(bankPath) + "|" + StampOf(manifestPath) + "|"
            + StampOf(runnerPath) + "|" + StampOf(enabledPath) + "|" + modsDir;
        // The scan below runs outside the lock, so two callers can scan at once; the last one to
        // store its report wins, and both results are equally current.
        lock (Lock)
        {
            // The cache holds one entry, so asking about a different data directory replaces it
            // rather than adding to it.
            if (_cached is not null && _cachedDirectory == data && _cachedStamp == stamp)
            {
                return _cached;
            }
        }

        var report = new Report { DataDirectory = data };
        report.BankSha256 = HashFile(bankPath);
        report.Bank = ClassifyBank(report.BankSha256);
        report.Runner = runnerPath.Length != 0 && File.Exists(runnerPath);
        if (report.Runner)
        {
            report.RunnerVersion = RunnerVersion(ReadText(runnerPath));
        }
        if (enabledPath.Length != 0 && File.Exists(enabledPath))
        {
            report.Mods = ParseInstalledMods(ReadText(enabledPath));
        }
        if (modsDir.Length != 0 && Directory.Exists(modsDir))
        {
            try
            {
                foreach (var folder in Directory.EnumerateDirectories(modsDir))
                {
                    // Only folders that hold a mod manifest are listed; other folders under Mods
                    // are ignored.
                    if (File.Exists(Path.Combine(folder, ModManifestFile)))
                    {
                        report.Folders.Add(Path.GetFileName(folder));
                    }
                }
                // Sorting fixes the order regardless of how the file system enumerates the
                // folders.
                report.Folders.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable Mods folder is no toolbox layer worth
                // failing a scan for: the folders stay unknown.
            }
        }
        if (File.Exists(manifestPath))
        {
            // Manifest lines are kept as the manifest writes them, not in normalised form.
            report.ManifestLines = ManifestScriptLines(ReadText(manifestPath));
        }
        lock (Lock)
        {
            _cachedDirectory = data;
            _cachedStamp = stamp;
            _cached = report;
        }
        return report;
    }

    /// <summary>
    /// The data directory inside <paramref name="gameDirectory"/>: a
    /// directory that already holds the engine manifest is taken as one,
    /// otherwise its subdirectory named <c>data</c> when that holds the
    /// manifest (empty when neither is true).
    /// </summary>
    public static string DataDirectory(string gameDirectory)
    {
        if (string.IsNullOrEmpty(gameDirectory) || !Directory.Exists(gameDirectory))
        {
            return string.Empty;
        }
        // The directory itself wins over a data subfolder when both hold the manifest.
        if (File.Exists(Path.Combine(gameDirectory, ManifestFile)))
        {
            return gameDirectory;
        }
        var beside = FindDirectory(gameDirectory, "data");
        return beside.Length != 0 && File.Exists(Path.Combine(beside, ManifestFile))
            ? beside
            : string.Empty;
    }

    /// <summary>
    /// The subdirectory of <paramref name="parent"/> named
    /// <paramref name="name"/>, case-insensitively.
    /// </summary>
    private static string FindDirectory(string parent, string name)
    {
        // The exact name is tried first; enumeration only runs to find a match that differs in
        // case, and the first such match found wins.
        var direct = Path.Combine(parent, name);
        if (Directory.Exists(direct))
        {
            return direct;
        }
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(parent))
            {
                if (string.Equals(Path.GetFileName(directory), name, StringComparison.OrdinalIgnoreCase))
                {
                    return directory;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return string.Empty;
    }

    /// <summary>
    /// A file's length and last-write time, for the detection cache.
    /// </summary>
    private static string StampOf(string path)
    {
        try
        {
            // An absent file reads as "-" and an unreadable one as "?", so a file appearing,
            // vanishing or becoming unreadable always changes the stamp.
            if (path.Length == 0 || !File.Exists(path))
            {
                return "-";
            }
            var info = new FileInfo(path);
            // Invariant culture and UTC ticks keep the stamp independent of locale and time zone;
            // it reads as "length:ticks".
            return info.Length.ToString(CultureInfo.InvariantCulture) + ":"
                + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "?";
        }
    }

    private static string ReadText(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// SHA-256 of a file, lowercase hex; empty when the file is absent
    /// or unreadable.
    /// </summary>
    public static string HashFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                // An empty hash classifies as Missing, so an absent bank and an unreadable one
                // look the same.
                return string.Empty;
            }
            using var stream = File.OpenRead(path);
            // The hex is lowercased to compare equal with the bank constants.
            return Convert.ToHexString(Engine_Hash.Sha256(stream)).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Where <paramref name="sha256"/> falls against the known banks.
    /// </summary>
    public static BankState ClassifyBank(string sha256)
    {
        if (string.IsNullOrEmpty(sha256))
        {
            return BankState.Missing;
        }
        // Lowercasing lets uppercase hex match the lowercase constants.
        var hash = sha256.ToLowerInvariant();
        // Either known patched build counts as Patched, and either known vanilla build as
        // Original. Any other non-empty hash is Modified.
        if (hash == BankPatched10 || hash == BankPatched1)
        {
            return BankState.Patched;
        }
        if (hash == BankOriginal10 || hash == BankOriginal1)
        {
            return BankState.Original;
        }
        return BankState.Modified;
    }

    /// <summary>
    /// The runner's own <c>Version =</c> value, or empty.
    /// </summary>
    public static string RunnerVersion(string runnerLua)
    {
        // Only the first occurrence counts, and it needs exactly one space on each side of '='.
        // Digits and dots are taken, so `Version = 3.1.0,` gives "3.1.0", while a quoted `Version
        // = "3.1"` gives empty.
        var at = runnerLua.IndexOf("Version = ", StringComparison.Ordinal);
        if (at < 0)
        {
            return string.Empty;
        }
        var start = at + "Version = ".Length;
        var end = start;
        while (end < runnerLua.Length
            && (char.IsDigit(runnerLua[end]) || runnerLua[end] == '.'))
        {
            end++;
        }
        return runnerLua[start..end];
    }

    /// <summary>
    /// The mods a runner's <c>installedmods</c> table lists, in table
    /// order, each with whether the table enables it. Each entry is a
    /// table keyed by the mod's name, read by its top-level fields
    /// (name, version, <c>Enabled</c>, <c>Installed</c>); nested tables
    /// are skipped. Comments are stripped first, except inside strings.
    /// Anything unreadable reads as nothing rather than failing a scan.
    /// </summary>
    public static List<Mod> ParseInstalledMods(string lua)
    {
        var mods = new List<Mod>();
        var text = StripComments(lua);
        var table = -1;
        // Find the first `installedmods = {` assignment, whatever
        // spacing the source uses.
        var name = text.IndexOf("installedmods", StringComparison.Ordinal);
        // Occurrences not followed by `=` and then `{` are skipped, which passes over an
        // `installedmods ==` comparison or an `installedmods.x` access.
        while (name >= 0)
        {
            var after = SkipSpaces(text, name + "installedmods".Length);
            if (after < text.Length && text[after] == '=')
            {
                var brace = SkipSpaces(text, after + 1);
                if (brace < text.Length && text[brace] == '{')
                {
                    table = brace;
                    break;
                }
            }
            name = text.IndexOf("installedmods", name + 1, StringComparison.Ordinal);
        }
        if (table < 0)
        {
            return mods;
        }
        var position = table + 1;
        while (position < text.Length)
        {
            position = SkipSpaces(text, position);
            if (position >= text.Length || text[position] == '}')
            {
                break;
            }
            // Separators between entries carry no data and are stepped over.
            if (text[position] == ',' || text[position] == ';')
            {
                position++;
                continue;
            }
            var key = ReadKey(text, ref position);
            position = SkipSpaces(text, position);
            // A positional entry or one with no `=` is skipped whole, so it never becomes a mod.
            if (key.Length == 0 || position >= text.Length || text[position] != '=')
            {
                position = SkipValue(text, position);
                continue;
            }
            position = SkipSpaces(text, position + 1);
            if (position < text.Length && text[position] == '{')
            {
                var close = MatchBrace(text, position);
                // The body excludes both braces; when the table is unbalanced it runs to the last
                // character, and Math.Max keeps the slice start no greater than its end.
                mods.Add(ModFrom(key, text[(position + 1)..Math.Max(position + 1, close)]));
                position = close + 1;
            }
            else
            {
                position = SkipValue(text, position);
            }
        }
        return mods;
    }

    private static Mod ModFrom(string key, string body)
    {
        var fields = ScalarFields(body);
        // An empty or absent NameID falls back to the table key.
        var name = fields.TryGetValue("NameID", out var named) && named.Length != 0 ? named : key;
        var version = string.Empty;
        // A minor version counts only alongside a major one: VersionMajor = 2 with VersionMinor =
        // 5 gives "2.5", and a minor version alone gives "".
        if (fields.TryGetValue("VersionMajor", out var major) && major.Length != 0)
        {
            version = major;
            if (fields.TryGetValue("VersionMinor", out var minor) && minor.Length != 0)
            {
                version = version + "." + minor;
            }
        }
        return new Mod(
            name,
            version,
            IsTrue(fields, "Enabled"),
            IsTrue(fields, "Installed"));
    }

    private static bool IsTrue(Dictionary<string, string> fields, string key)
        => fields.TryGetValue(key, out var value)
            && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The bare <c>name = literal</c> assignments at the top level of a
    /// mod's table body, with their values as text (quotes stripped).
    /// Nested tables are skipped wholesale.
    /// </summary>
    private static Dictionary<string, string> ScalarFields(string body)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var position = 0;
        while (position < body.Length)
        {
            position = SkipSpaces(body, position);
            if (position >= body.Length)
            {
                break;
            }
            if (body[position] == ',' || body[position] == ';')
            {
                position++;
                continue;
            }
            var key = ReadKey(body, ref position);
            position = SkipSpaces(body, position);
            if (key.Length == 0 || position >= body.Length || body[position] != '=')
            {
                position = SkipValue(body, position);
                continue;
            }
            position = SkipSpaces(body, position + 1);
            if (position < body.Length && body[position] == '{')
            {
                // Nested tables are jumped over whole so that an inner Enabled or NameID never
                // overrides the entry's own top-level field.
                position = MatchBrace(body, position) + 1;
                continue;
            }
            var start = position;
            position = SkipValue(body, position);
            var literal = body[start..position].Trim();
            // Quotes are stripped only from a matching pair at both ends.
            if (literal.Length >= 2
                && (literal[0] == '"' || literal[0] == '\'')
                && literal[^1] == literal[0])
            {
                literal = literal[1..^1];
            }
            // A repeated key overwrites the earlier one, so the last assignment in the body wins.
            fields[key] = literal;
        }
        return fields;
    }

    private static string StripComments(string lua)
    {
        var stripped = new StringBuilder(lua.Length);
        // Lines are handled one at a time, so quote state resets at each newline and a string is
        // never taken to span lines.
        foreach (var raw in lua.Split('\n'))
        {
            var line = raw;
            // A `--` comment ends the line, unless it opens inside a
            // string earlier on it.
            var quoted = false;
            var quote = '\0';
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (quoted)
                {
                    // The escaped character is skipped so that \" or \' does not close the string.
                    if (c == '\\')
                    {
                        i++;
                    }
                    else if (c == quote)
                    {
                        quoted = false;
                    }
                }
                else if (c == '"' || c == '\'')
                {
                    quoted = true;
                    quote = c;
                }
                else if (c == '-' && i + 1 < line.Length && line[i + 1] == '-')
                {
                    line = line[..i];
                    break;
                }
            }
            // The newline goes back in because SkipValue ends a bare scalar at '\n'; dropping it
            // would run one line's value into the next.
            stripped.Append(line).Append('\n');
        }
        return stripped.ToString();
    }

    private static int SkipSpaces(string text, int pos)
    {
        while (pos < text.Length && char.IsWhiteSpace(text[pos]))
        {
            pos++;
        }
        return pos;
    }

    /// <summary>
    /// One table key — a bare word or a bracketed string — advancing
    /// past it; empty when there is none.
    /// </summary>
    private static string ReadKey(string text, ref int pos)
    {
        var start = pos;
        if (pos < text.Length && text[pos] == '[')
        {
            // The first ']' after '[' closes the key, even if it sits inside a quoted key.
            var close = text.IndexOf(']', pos);
            if (close < 0)
            {
                pos = text.Length;
                return string.Empty;
            }
            var bracketed = text[(pos + 1)..close].Trim();
            pos = close + 1;
            return bracketed.Length >= 2 && (bracketed[0] == '"' || bracketed[0] == '\'')
                ? bracketed[1..^1]
                : bracketed;
        }
        // A bare key is letters, digits and underscores. Any other character gives an empty key,
        // and callers then skip the whole value.
        while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
        {
            pos++;
        }
        return text[start..pos];
    }

    /// <summary>
    /// Past one value: a brace block (with its braces), a string (with
    /// its quotes), or a scalar running to the next separator.
    /// </summary>
    private static int SkipValue(string text, int pos)
    {
        if (pos >= text.Length)
        {
            return pos;
        }
        if (text[pos] == '{')
        {
            return MatchBrace(text, pos) + 1;
        }
        if (text[pos] == '"' || text[pos] == '\'')
        {
            var quote = text[pos];
            for (var i = pos + 1; i < text.Length; i++)
            {
                if (text[i] == '\\')
                {
                    i++;
                    continue;
                }
                if (text[i] == quote)
                {
                    return i + 1;
                }
            }
            // An unterminated string runs to the end of the text.
            return text.Length;
        }
        // A bare scalar stops before '}' without consuming it, so the caller still sees the end of
        // its table.
        while (pos < text.Length
            && text[pos] != ',' && text[pos] != ';' && text[pos] != '}' && text[pos] != '\n')
        {
            pos++;
        }
        return pos;
    }

    /// <summary>
    /// The index of the brace closing the one at <paramref name="open"/>,
    /// braces inside strings ignored; the last index when unbalanced.
    /// </summary>
    private static int MatchBrace(string text, int open)
    {
        var depth = 0;
        for (var i = open; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '"' || c == '\'')
            {
                // Strings are stepped over whole so that braces inside them do not change the
                // depth.
                var end = SkipValue(text, i);
                i = end - 1;
                continue;
            }
            if (c == '{')
            {
                depth++;
            }
            else if (c == '}')
            {
                depth--;
                if (depth == 0)
                {
                    return i;
                }
            }
        }
        // An unbalanced brace yields the last index, so a caller's close + 1 equals the text
        // length and its loop ends.
        return text.Length - 1;
    }

    /// <summary>
    /// The manifest's entries under the paths the toolbox writes its own
    /// Lua to.
    /// </summary>
    public static List<string> ManifestScriptLines(string manifest)
    {
        var lines = new List<string>();
        foreach (var line in manifest.Split('\n'))
        {
            var entry = line.Trim();
            if (entry.Length == 0)
            {
                continue;
            }
            // Normalising only the comparison copy lets either slash and any case match, while the
            // entry is added as written.
            var normalized = entry.Replace('/', '\\').ToLowerInvariant();
            if (normalized.StartsWith(@"scripts\mod manager\", StringComparison.Ordinal)
                || normalized.StartsWith(@"scripts\mods\", StringComparison.Ordinal)
                || normalized.StartsWith(@"scripts\guistate\", StringComparison.Ordinal)
                || normalized == @"scripts\quests\multipagemenu.lua")
            {
                lines.Add(entry);
            }
        }
        return lines;
    }

    /// <summary>
    /// The mod-name prefix marking toolbox fingerprint entries.
    /// </summary>
    public const string FingerprintPrefix = "archon:";

    /// <summary>
    /// Why an <c>archon:</c> fingerprint entry cannot be synced for a
    /// co-op session.
    /// </summary>
    public const string NotSyncable =
        "an Archon's Toolbox mod: loose script files and a patched gamescripts bank in the game data,"
            + " which cannot be packaged or synced for a session";

    /// <summary>Whether a fingerprint entry names a toolbox mod.</summary>
    public static bool IsFingerprintEntry(ModFingerprint.Mod mod)
        => mod.Name.StartsWith(FingerprintPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The fingerprint entries for the toolbox's active mods, sorted by
    /// name, each carrying the installed bank's hash. Empty when the
    /// toolbox is absent or no mods are enabled.
    /// </summary>
    public static List<ModFingerprint.Mod> FingerprintEntries(Report report)
    {
        var entries = new List<ModFingerprint.Mod>();
        // With the toolbox absent there are no entries, even when mods were parsed.
        if (!report.Present)
        {
            return entries;
        }
        var active = report.Active;
        // Active builds a new list on every call, so this sort never reorders the cached report's
        // Mods, which other callers share.
        active.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        foreach (var mod in active)
        {
            // Every entry carries the same installed bank hash, which is empty when the bank is
            // missing or unreadable.
            entries.Add(new ModFingerprint.Mod(
                FingerprintPrefix + mod.Name,
                "Archon's Toolbox: " + mod.Name,
                mod.Version,
                report.BankSha256,
                0,
                true));
        }
        return entries;
    }

    /// <summary>
    /// The plain text a blocked join shows for a toolbox mod of the host's.
    /// </summary>
    public static string BlockedText(ModFingerprint.Mod theirs, bool haveAnotherBuild)
        => haveAnotherBuild
            ? $"{theirs.Label} is an Archon's Toolbox mod: loose script files and a patched"
                + " gamescripts bank in the game data, which cannot be packaged or synced for a"
                + " session; your copy differs from the host's — match the toolbox's bank and"
                + " the mod's version, then join"
            : $"{theirs.Label} is {NotSyncable}; install it with {Title},"
                + " enable it and relaunch to join";

    /// <summary>
    /// The text a blocked join shows for an enabled toolbox mod of this
    /// install that the host lacks.
    /// </summary>
    public static string OwnBlockedText(ModFingerprint.Mod mine)
        => $"your {mine.Label} is {NotSyncable}; disable it in {Title}"
            + " and relaunch to join";

    /// <summary>
    /// The install's toolbox state in the shape a save stamps, or null
    /// when the toolbox is absent.
    /// </summary>
    public static ArchonLayer? Stamp(Report report)
    {
        // Absence gives null, not an empty layer, so a save made without the toolbox carries no
        // layer.
        if (!report.Present)
        {
            return null;
        }
        var layer = new ArchonLayer
        {
            Bank = report.BankSha256,
            Patched = report.Bank == BankState.Patched,
            Runner = report.RunnerVersion,
        };
        foreach (var mod in report.Active)
        {
            layer.Mods.Add(new ArchonMod { Name = mod.Name, Version = mod.Version });
        }
        return layer;
    }

    // ------------------------------------------------------------------
    // Comparing a save's stamp with what the toolbox is now
    // ------------------------------------------------------------------

    /// <summary>How the toolbox's enabled mods now differ from a save's stamp.</summary>
    public sealed record Diff(
        IReadOnlyList<ArchonMod> Missing,
        IReadOnlyList<Mod> Added,
        bool Present)
    {
        /// <summary>True when nothing in the save is out of line.</summary>
        public bool Same => Missing.Count == 0 && Added.Count == 0;
    }

    /// <summary>
    /// The save's toolbox stamp against the toolbox as it is now: the
    /// mods it records that are no longer enabled or found (all of them
    /// when the toolbox is absent), and the enabled mods the stamp does
    /// not record.
    /// </summary>
    public static Diff Compare(ArchonLayer? stamp, Report now)
    {
        var enabled = new Dictionary<string, Mod>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in now.Active)
        {
            // Names match case-insensitively, and a later duplicate replaces an earlier one.
            enabled[mod.Name] = mod;
        }
        var missing = new List<ArchonMod>();
        var stampedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null stamp reads as recording no mods, so every active mod comes out as added.
        foreach (var recorded in stamp?.Mods ?? [])
        {
            stampedNames.Add(recorded.Name);
            // When the toolbox is absent, every recorded mod counts as missing, even if a table
            // was still parsed.
            if (!now.Present || !enabled.ContainsKey(recorded.Name))
            {
                missing.Add(recorded);
            }
        }
        var added = new List<Mod>();
        // Added is taken from Active whatever Present says, since an enabled-mods table can be
        // read without the runner or a patched bank.
        foreach (var mod in now.Active)
        {
            if (!stampedNames.Contains(mod.Name))
            {
                added.Add(mod);
            }
        }
        return new Diff(missing, added, now.Present);
    }

    // ------------------------------------------------------------------
    // The hand-off text
    // ------------------------------------------------------------------

    /// <summary>
    /// The paragraph about a save's toolbox state: the mods that were
    /// in it, each marked when not present or not enabled here, and what
    /// that means for the save.
    /// </summary>
    public static string NoticeText(ArchonLayer stamp, Diff diff)
    {
        var missingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in diff.Missing)
        {
            missingNames.Add(mod.Name);
        }
        var text = new StringBuilder();
        // An empty stamp still means the toolbox was applied, so it gets its own line instead of
        // an empty list.
        text.Append(stamp.Mods.Count == 0
            ? "Made with Archon's Toolbox applied.\n"
            : "Made with these Archon's Toolbox mods:\n");
        foreach (var recorded in stamp.Mods)
        {
            text.Append(recorded.Label);
            if (missingNames.Contains(recorded.Name))
            {
                // Present tells the two marks apart: the toolbox is here but the mod is off, or
                // the toolbox is gone altogether.
                text.Append(diff.Present ? NotEnabledMark : NotPresentMark);
            }
            text.Append('\n');
        }
        // The not-applied paragraph replaces the not-enabled one; at most one of the two is
        // written.
        if (!diff.Present)
        {
            text.Append("\n")
                .Append(Title)
                .Append(" is not applied to this install. The mod manager and its mods' state"
                    + " stay inside the save as they were; apply ")
                .Append(Title)
                .Append(" to this install to manage them.\n");
        }
        else if (missingNames.Count != 0)
        {
            text.Append("\nA mod not enabled keeps its state inside the save; the mod manager"
                + " will ask about mods whose files are gone.\n");
        }
        return text.ToString();
    }

    /// <summary>
    /// This matches the heading NoticeText writes for a stamp with mods; keep the two strings the
    /// same.
    /// </summary>
    public const string NoticeHeading = "Made with these Archon's Toolbox mods:";
    public const string NotPresentMark = " — Archon's Toolbox not present";
    public const string NotEnabledMark = " — not enabled in Archon's Toolbox";

    // ------------------------------------------------------------------
    // State
    // ------------------------------------------------------------------

    /// <summary>How the installed bank compares with a known build of it.</summary>
    public enum BankState
    {
        /// <summary>No bank file, or it could not be read.</summary>
        Missing,

        /// <summary>The known vanilla bank, unpatched.</summary>
        Original,

        /// <summary>A known toolbox build of the bank.</summary>
        Patched,

        /// <summary>Some other bank: modded some other way or unrecognised.</summary>
        Modified,
    }

    /// <summary>One mod's entry in the toolbox's enabled-mods table.</summary>
    public readonly record struct Mod(string Name, string Version, bool Enabled, bool Installed)
    {
        /// <summary>Whether the table runs the mod.</summary>
        public bool Active => Enabled && Installed;

        /// <summary>The name and version together, for display.</summary>
        public string Label => (Name + " " + Version).Trim();
    }

    /// <summary>
    /// What an install's data directory shows of the toolbox's layer.
    /// Everything is recorded even when nothing is applied.
    /// </summary>
    public sealed class Report
    {
        /// <summary>The data directory inspected; empty when none was found.</summary>
        public string DataDirectory = string.Empty;

        /// <summary>The manager runner's own version string, or empty.</summary>
        public string RunnerVersion = string.Empty;

        /// <summary>
        /// Missing is also the answer for a bank that could not be read.
        /// </summary>
        public BankState Bank = BankState.Missing;

        /// <summary>
        /// Empty when the bank is missing or unreadable; stamps and fingerprint entries then carry
        /// it empty.
        /// </summary>
        public string BankSha256 = string.Empty;

        /// <summary>Whether the mod manager runner is installed.</summary>
        public bool Runner;

        /// <summary>The mods the manager's enabled-mods table lists.</summary>
        public List<Mod> Mods = [];

        /// <summary>
        /// The folders under <c>data\scripts\Mods</c> that carry the
        /// toolbox's mod manifest.
        /// </summary>
        public List<string> Folders = [];

        /// <summary>Archon's own manifest entries under the paths the toolbox writes its own Lua to.</summary>
        public List<string> ManifestLines = [];

        /// <summary>
        /// Whether any trace of the toolbox is in this install at all.
        /// </summary>
        public bool Present => Runner
            || Bank == BankState.Patched
            || ManifestLines.Count != 0;

        /// <summary>The enabled-and-installed mods, in table order.</summary>
        public List<Mod> Active
        {
            get
            {
                var active = new List<Mod>();
                foreach (var mod in Mods)
                {
                    if (mod.Active)
                    {
                        active.Add(mod);
                    }
                }
                return active;
            }
        }

        /// <summary>
        /// A short paragraph for diagnostics: whether the toolbox is here,
        /// what it is, and which mods it runs.
        /// </summary>
        public string Describe()
        {
            if (!Present)
            {
                return Title + " not applied";
            }
            var text = new StringBuilder(Title);
            text.Append(RunnerVersion.Length == 0 ? string.Empty : " runner " + RunnerVersion);
            // The enum name is lowercased, for example "bank patched".
            text.Append(", bank ").Append(Bank.ToString().ToLowerInvariant());
            var active = Active;
            // This reads like "Archon's Toolbox runner 1.2, bank patched, 2 mod(s) enabled",
            // followed by one indented label per mod.
            text.Append(", ").Append(active.Count.ToString(CultureInfo.InvariantCulture))
                .Append(" mod(s) enabled");
            foreach (var mod in active)
            {
                text.Append("\n  ").Append(mod.Label);
            }
            return text.ToString();
        }
    }
}
