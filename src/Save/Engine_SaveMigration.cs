using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldelix.Achievements;
using Peldelix.Core;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.Save;

/// <summary>
/// Gathers saves another emulator or an earlier Peldelix build left on this
/// computer into the active profile, overwriting nothing.
///
/// Identical copies are found by hashing, never by trusting names or
/// timestamps. Saves past a title's slot limit are kept in
/// "Older saves ▸ &lt;source&gt;", and a copy whose name is taken is renamed,
/// because overwriting a save is never a migration result. A source is moved
/// only when Peldelix owns it; otherwise it is copied and the original is left
/// untouched. A step that fails (a locked file, a full disk) leaves its source
/// where it is, the marker is not written, and the source is retried on the
/// next launch, because a source is consumed only when every step for it
/// succeeded. One source having nothing to migrate does not keep the others
/// waiting.
/// </summary>
public static class Engine_SaveMigration
{
    /// <summary>File written into a source once its save has been moved. Nothing reads it.</summary>
    public const string MarkerFileName = "MIGRATED.txt";

    // File and folder names the migration uses inside a source and a profile.
    private const string IdentityKeyFile = "identity.key";
    private const string RetiredFolder = "retired";
    private const string SnapshotsFolder = "peldelix-snapshots";
    private const string AchievementsFile = "achievements.peldelix";
    /// <summary>
    /// The header's file name field is HeaderFileNameBytes bytes at this offset. FreeName and
    /// RenameHeader cap names at 42 characters, so at least two zero bytes always end the field.
    /// </summary>
    private const int HeaderFileNameOffset = 0x108;
    private const int HeaderFileNameBytes = 44;

    private static readonly Regex XuidGeneration =
        new(@"\A\.?[0-9A-Fa-f]{16}(\.replaced-[0-9]+|\.adopting)?\z", RegexOptions.CultureInvariant);

    private static readonly Regex Hex8 = new(@"\A[0-9A-Fa-f]{8}\z", RegexOptions.CultureInvariant);

    private static readonly Regex NumberedName = new(@"\A(.*?)([0-9]+)\z", RegexOptions.CultureInvariant);

    private static readonly string[] FriendFiles =
        { "friends.txt", "friends_pending.txt", "friends_inbound.txt", "friend_names.txt" };

    /// <summary>One folder of saves to take.</summary>
    public sealed record Source(string Path, string Label, bool Owned, uint DefaultTitle,
        bool Exports = false, IReadOnlyCollection<uint> Titles = null);

    /// <summary>What a migration did.</summary>
    public sealed class Report
    {
        public bool Ran { get; set; }

        public string ProfileDirectory { get; set; }

        public int Moved { get; set; }

        public int Copied { get; set; }

        public int Merged { get; set; }

        public int Renamed { get; set; }

        public int Failures { get; set; }

        /// <summary>
        /// Per title, how many type 00000001 saves this pass put in slots and in Older saves.
        /// </summary>
        public Dictionary<uint, (int InSlots, int Kept)> Saves { get; } = new();

        public List<string> Log { get; } = new();

        public string Summary => $"moved {Moved}, copied {Copied}, merged {Merged} identical, " +
            $"renamed {Renamed}, failures {Failures}; " +
            string.Join(", ", Saves.OrderBy(pair => pair.Key)
                .Select(pair => $"{Engine_SaveLayout.GameFolder(pair.Key)}: {pair.Value.InSlots} in slots, {pair.Value.Kept} in Older saves"));
    }

    private sealed record Package(Source Source, string Generation, uint Title, string Type, string Name,
        string Directory, string Header, DateTime When);

    private sealed record SettingsSet(Source Source, string Generation, uint Title, string Name,
        string Directory, DateTime When);

    private sealed record Snapshot(Source Source, string Generation, uint Title, string Save, string Directory);

    private sealed record Loose(Source Source, string Generation, uint Title, string Kind, string File);

    private sealed record IdentityDir(Source Source, string Generation, string Directory);

    private sealed record ExportPackage(Source Source, uint Title, string Type, string Name, string Directory);

    private sealed class Scan
    {
        public bool Empty => Packages.Count + Settings.Count + Snapshots.Count + Loose.Count +
            Identities.Count + Exports.Count == 0;

        public List<Package> Packages { get; } = new();

        public List<SettingsSet> Settings { get; } = new();

        public List<Snapshot> Snapshots { get; } = new();

        public List<Loose> Loose { get; } = new();

        public List<IdentityDir> Identities { get; } = new();

        public List<ExportPackage> Exports { get; } = new();
    }

    /// <summary>
    /// Full path without a trailing separator: the form stored in MigratedSources and compared
    /// against the saves root.
    /// </summary>
    internal static string Path(string path) =>
        System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar);

    // --- discovery ---

    /// <summary>
    /// The places another emulator or an earlier Peldelix build leaves saves.
    /// Exported saves for any title belong to this user, so every title folder
    /// found is taken; a generation folder of xeFaceless's keeps only Fable's
    /// saves, so a mod sharing the content folder keeps its own.
    /// </summary>
    public static List<Source> DefaultSources(string assets, string home,
        string dataHome = null, string documents = null)
    {
        var fable2 = Engine_Title.Fable2.TitleId;
        var fable3 = Engine_Title.Fable3.TitleId;
        var sources = new List<Source>();

        void Own(string path, string label, uint title)
        {
            sources.Add(new Source(path, label, true, title));
            var parent = System.IO.Path.GetDirectoryName(path);
            var self = System.IO.Path.GetFileName(path);
            if (parent == null || !Directory.Exists(parent))
                return;
            foreach (var folder in Directory.EnumerateDirectories(parent).OrderBy(p => p, StringComparer.Ordinal))
            {
                var name = System.IO.Path.GetFileName(folder);
                // Only siblings named <folder>.<suffix> are considered, and of those only import-
                // and replaced- ones.
                if (!name.StartsWith(self + ".", StringComparison.Ordinal))
                    continue;
                // `import-` and `replaced-<time>` folders are copies of this
                // folder set aside earlier. They are still saves of the game,
                // though none of them is any title's active folder.
                var suffix = name[(self.Length + 1)..];
                if (suffix.StartsWith("import-", StringComparison.Ordinal) ||
                    suffix.StartsWith("replaced-", StringComparison.Ordinal))
                    sources.Add(new Source(folder, $"{label} {suffix}", true, title));
            }
        }

        Own(System.IO.Path.Combine(assets, Engine_Title.Fable2.Folder, "save"), "Fable2 save", fable2);
        Own(System.IO.Path.Combine(assets, "save"), "save before the title split", fable2);
        Own(System.IO.Path.Combine(assets, Engine_Title.Fable3.Folder, "save"), "Fable3 save", fable3);
        sources.Add(new Source(System.IO.Path.Combine(assets, Engine_Title.Fable2.Folder, "save-export"),
            "Fable2 save-export", true, fable2, Exports: true));
        sources.Add(new Source(System.IO.Path.Combine(assets, Engine_Title.Fable3.Folder, "save-export"),
            "Fable3 save-export", true, fable3, Exports: true));

        // Without a home folder only the sources inside assets are known.
        if (string.IsNullOrEmpty(home))
            return sources;
        var bothTitles = new[] { fable2, fable3 };
        var dataRoot = string.IsNullOrEmpty(dataHome) ? System.IO.Path.Combine(home, ".local", "share") : dataHome;
        var documentsRoot = string.IsNullOrEmpty(documents) ? System.IO.Path.Combine(home, "Documents") : documents;
        sources.Add(new Source(System.IO.Path.Combine(dataRoot, "peldelix"), "local share peldelix", false, fable2));
        sources.Add(new Source(System.IO.Path.Combine(home, ".config", "Fable2Recomp", "save"), "Fable2Recomp", false, fable2));
        sources.Add(new Source(System.IO.Path.Combine(documentsRoot, "peldelix"), "Documents peldelix", false, fable2));

        // Where xeFaceless or another Xenia front-end keeps a game's content.
        var contentFolders = new List<string> { System.IO.Path.Combine(documentsRoot, "Xenia", "content"),
            System.IO.Path.Combine(dataRoot, "Xenia", "content") };
        var games = System.IO.Path.Combine(home, "Games");
        if (Directory.Exists(games))
            foreach (var game in SafeDirectories(games))
            {
                contentFolders.Add(System.IO.Path.Combine(game, "content"));
                var drive = System.IO.Path.Combine(game, "drive_c");
                if (Directory.Exists(drive))
                    contentFolders.AddRange(SafeDirectories(drive)
                        .Select(folder => System.IO.Path.Combine(folder, "content")));
            }
        // The same path listed twice becomes one source.
        foreach (var content in contentFolders.Distinct(StringComparer.Ordinal).Where(Directory.Exists))
        {
            // For <home>/Documents/Xenia/content the label is built from "Documents Xenia": the
            // parent relative to home, separators turned into spaces.
            var relative = System.IO.Path.GetRelativePath(home,
                System.IO.Path.GetDirectoryName(content)).Replace(System.IO.Path.DirectorySeparatorChar, ' ');
            sources.Add(new Source(content, Engine_SaveLayout.SanitizeFolderName("Xenia " + relative),
                false, fable2, Titles: bothTitles));
        }
        return sources;
    }

    // --- the whole pass ---

    /// <summary>
    /// Takes everything from <paramref name="sources"/> into the active
    /// profile, creating one when there is none. Every step is recorded in the
    /// returned report's log.
    /// </summary>
    public static Report Run(string savesRoot, IReadOnlyList<Source> sources, DateTime now)
    {
        var report = new Report();
        var profiles = Engine_SaveProfiles.Load(savesRoot);
        var done = new HashSet<string>(profiles.MigratedSources, StringComparer.Ordinal);
        var rootFull = Path(savesRoot);
        // Skipped: sources already consumed, missing ones, and any at or under the saves root, so
        // the profile store is never taken from itself. Path() makes a trailing separator or a
        // relative form compare equal.
        var found = sources.Where(source =>
            !done.Contains(Path(source.Path)) && Directory.Exists(source.Path) &&
            !Path(source.Path).StartsWith(rootFull + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
            Path(source.Path) != rootFull).ToList();
        // Nothing to take: no profile is created or activated, no log is written, and Ran stays
        // false.
        if (found.Count == 0)
            return report;
        report.Ran = true;

        var scan = new Scan();
        var failedSources = new HashSet<Source>();
        foreach (var source in found)
            if (!ScanSource(source, scan, report))
                failedSources.Add(source);

        // The scan comes first because a new profile's name is taken from what was found.
        var profile = profiles.Active ?? CreateProfile(profiles, scan, report);
        profiles.ActiveId = profile.Id;
        var directory = profiles.DirectoryOf(profile);
        report.ProfileDirectory = directory;
        Directory.CreateDirectory(directory);

        // Scan failures and placement failures alike keep their source for the next launch.
        failedSources.UnionWith(Place(directory, profile.Folder, scan, savesRoot, now, found, report));
        foreach (var source in found)
            // A source is consumed only when every step for it succeeded. One
            // source with nothing to migrate, or one that failed to read, does
            // not mark the others as done.
            if (failedSources.Contains(source))
                report.Log.Add("source kept for the next launch (a step failed): " + source.Path);
            else
                profiles.MigratedSources.Add(Path(source.Path));
        profiles.Save();

        report.Log.Add("summary: " + report.Summary);
        AppendLog(savesRoot, now, report);
        return report;
    }

    /// <summary>Test seam: the same migration on one profile folder, without a catalogue.</summary>
    public static Report MigrateInto(string profileDirectory, IReadOnlyList<Source> sources, string logRoot, DateTime now)
    {
        var report = new Report { Ran = true, ProfileDirectory = profileDirectory };
        var scan = new Scan();
        // Unlike Run, nothing is skipped or recorded as consumed, and the profile folder's own
        // name stands for the profile's folder name.
        var found = sources.Where(source => Directory.Exists(source.Path)).ToList();
        foreach (var source in found)
            ScanSource(source, scan, report);
        Directory.CreateDirectory(profileDirectory);
        // With logRoot null no log is written, and markers name migration.log in the profile's
        // parent folder.
        Place(profileDirectory, System.IO.Path.GetFileName(profileDirectory), scan, logRoot, now, found, report);
        report.Log.Add("summary: " + report.Summary);
        if (logRoot != null)
            AppendLog(logRoot, now, report);
        return report;
    }

    // Returns the sources that must be tried again, because one of their steps
    // failed. Every other source is consumed; having nothing to migrate is an
    // answer, not a failure to retry forever.
    private static HashSet<Source> Place(string profile, string profileFolder, Scan scan, string savesRoot,
        DateTime now, IReadOnlyList<Source> sources, Report report)
    {
        var failedSources = new HashSet<Source>();

        // Only failures decide what is consumed; whether a step moved or copied does not.
        void note(Source source, bool ok, bool moved)
        {
            if (!ok)
                failedSources.Add(source);
        }

        // Identities go first. Packages precede snapshots because PlaceSnapshots needs the names
        // packages took in the slots.
        MergeIdentities(profile, scan, report, note);

        var placed = PlacePackages(profile, scan, report, note);
        PlaceSettings(profile, profileFolder, scan, report, note);
        PlaceSnapshots(profile, scan, placed, report, note);
        PlaceLoose(profile, scan, report, note);
        PlaceExports(profile, scan, report, note);

        // Only an owned source gets a marker, and only when none of its steps failed; an unowned
        // folder is never written to.
        foreach (var source in sources)
            if (source.Owned && !failedSources.Contains(source))
                WriteMarker(source.Path, savesRoot ?? System.IO.Path.GetDirectoryName(profile), profile, now, report);
        return failedSources;
    }

    // Reads one source completely before placing anything from it, so every
    // title's saves are considered together and none can end up half here and
    // half in "Older saves" because its name sorted differently. A source that
    // cannot be read (a locked folder) is retried on the next launch; one
    // holding nothing a label accepts is consumed, because trying again would
    // not find anything either.
    private static bool ScanSource(Source source, Scan scan, Report report)
    {
        try
        {
            // An export source is read as <title>/<type>/<package>, with title and type folders of
            // eight hex digits.
            if (source.Exports)
            {
                foreach (var titleFolder in SafeDirectories(source.Path))
                    if (ParseTitle(System.IO.Path.GetFileName(titleFolder)) is { } title && Wanted(source, title))
                        foreach (var type in SafeDirectories(titleFolder).Where(d => Hex8.IsMatch(System.IO.Path.GetFileName(d))))
                            foreach (var package in SafeDirectories(type))
                                scan.Exports.Add(new ExportPackage(source, title,
                                    System.IO.Path.GetFileName(type), System.IO.Path.GetFileName(package), package));
                return true;
            }

            foreach (var generation in SafeDirectories(source.Path))
            {
                var content = System.IO.Path.GetFileName(generation);
                if (content == "rexnet")
                {
                    // xeFaceless's save_user_root for a generation that never
                    // shared one. Its friends, names and identity key belong to
                    // one user.
                    scan.Identities.Add(new IdentityDir(source, source.Label, generation));
                    continue;
                }
                // A generation folder: 16 hex digits, optionally led by a dot and optionally
                // followed by .replaced-<digits> or .adopting. Its label drops the leading dot, so
                // a hidden and a plain folder of one name share a label.
                if (XuidGeneration.IsMatch(content))
                {
                    var generationLabel = source.Label + " " + content.TrimStart('.');
                    foreach (var titleFolder in SafeDirectories(generation))
                    {
                        var folder = System.IO.Path.GetFileName(titleFolder);
                        if (ParseTitle(folder) is { } title)
                            ScanTitle(source, generationLabel, title, titleFolder, scan);
                        else if (folder == SnapshotsFolder)
                            foreach (var snapshot in SafeDirectories(titleFolder))
                                scan.Snapshots.Add(new Snapshot(source, generationLabel, source.DefaultTitle,
                                    System.IO.Path.GetFileName(snapshot), snapshot));
                    }
                    continue;
                }
                // An eight-hex-digit folder directly in the source is a title folder without a
                // generation, labelled with the source alone.
                if (ParseTitle(content) is { } date)
                    ScanTitle(source, source.Label, date, generation, scan);
                else if (content == "achievements")
                    foreach (var file in Directory.EnumerateFiles(generation, "*.toml"))
                        if (ParseTitle(System.IO.Path.GetFileNameWithoutExtension(file)) is { } titleId && Wanted(source, titleId))
                            scan.Loose.Add(new Loose(source, source.Label, titleId, "achievements.toml", file));
            }
            // An achievements.peldelix at the source root is attributed to the source's default
            // title.
            var achievements = System.IO.Path.Combine(source.Path, AchievementsFile);
            if (File.Exists(achievements) && Wanted(source, source.DefaultTitle))
                scan.Loose.Add(new Loose(source, source.Label, source.DefaultTitle, AchievementsFile, achievements));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            report.Failures++;
            report.Log.Add("could not read " + source.Path + ": " + e.Message);
            return false;
        }
    }

    private static void ScanTitle(Source source, string generation, uint title, string titleDir, Scan scan)
    {
        if (!Wanted(source, title))
            return;
        foreach (var entry in SafeDirectories(titleDir))
        {
            var name = System.IO.Path.GetFileName(entry);
            if (name == "profile")
            {
                foreach (var settingsSet in SafeDirectories(entry))
                    scan.Settings.Add(new SettingsSet(source, generation, title,
                        System.IO.Path.GetFileName(settingsSet), settingsSet, NewestWrite(settingsSet)));
                continue;
            }
            // Anything but the profile folder and eight-hex-digit type folders, Headers included,
            // is not a package.
            if (!Hex8.IsMatch(name))
                continue;
            foreach (var package in SafeDirectories(entry))
            {
                var fileName = System.IO.Path.GetFileName(package);
                // A package's header sits at <title>/Headers/<type>/<name>.header; without one the
                // package travels alone.
                var header = System.IO.Path.Combine(titleDir, "Headers", name, fileName + ".header");
                // Upper-cased so one type written in either case groups together and matches
                // "00000001".
                scan.Packages.Add(new Package(source, generation, title, name.ToUpperInvariant(), fileName,
                    package, File.Exists(header) ? header : null, PackageTime(package)));
            }
        }
    }

    /// <summary>
    /// Titles at or above 0xFFFE0000 are never taken; a source with a Titles list takes only those.
    /// </summary>
    private static bool Wanted(Source source, uint title) =>
        title < 0xFFFE0000u && (source.Titles == null || source.Titles.Contains(title));

    private static uint? ParseTitle(string name)
    {
        if (!Hex8.IsMatch(name))
            return null;
        return uint.Parse(name, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }

    // --- the active profile ---

    private static Engine_SaveProfiles.Profile CreateProfile(Engine_SaveProfiles profiles, Scan scan, Report report)
    {
        // The identity that holds a key names the new profile; without a name
        // of its own, the newest settings set does.
        var kept = scan.Identities.FirstOrDefault(identity =>
            File.Exists(System.IO.Path.Combine(identity.Directory, IdentityKeyFile)));
        string named = null;
        if (kept != null)
        {
            var nameFile = System.IO.Path.Combine(kept.Directory, "profile_name.txt");
            named = File.Exists(nameFile) ? File.ReadAllText(nameFile).Trim() : null;
        }
        var name = named;
        // A blank profile_name.txt counts as no name. Settings sets named "User" never name the
        // profile; Fable 2's sets come first, then the newest, and only from the kept identity's
        // source when there is one.
        if (string.IsNullOrEmpty(name))
            name = scan.Settings.Where(settings => kept == null || settings.Source == kept.Source)
                .Where(settings => settings.Name != "User")
                .OrderBy(settings => settings.Title == Engine_Title.Fable2.TitleId ? 0 : 1)
                .ThenByDescending(settings => settings.When)
                .FirstOrDefault()?.Name;
        // "Player" when nothing found gives a name. The second argument is true unless the name
        // came from profile_name.txt.
        return profiles.Create(name ?? "Player", string.IsNullOrEmpty(named), report.Log);
    }

    private static void MergeIdentities(string profile, Scan scan, Report report, Action<Source, bool, bool> note)
    {
        var identity = Engine_SaveLayout.Identity(profile);
        // A key is adopted only when the profile has none: the first scanned identity holding one
        // becomes the kept identity. Every other identity's files go to retired ▸ <generation>.
        var keepIdentity = File.Exists(System.IO.Path.Combine(identity, IdentityKeyFile)) ? null :
            scan.Identities.FirstOrDefault(candidate => File.Exists(System.IO.Path.Combine(candidate.Directory, IdentityKeyFile)));
        foreach (var source in scan.Identities)
        {
            var activeKeep = source == keepIdentity;
            var retired = System.IO.Path.Combine(identity, RetiredFolder, Engine_SaveLayout.SanitizeFolderName(source.Generation));
            foreach (var file in SafeFiles(source.Directory))
            {
                var name = System.IO.Path.GetFileName(file);
                var ok = true;
                var moved = false;
                try
                {
                    // Friend lists merge only from the kept identity or an owned source; other
                    // lists are retired whole. Merging reads the list and leaves its file in the
                    // source.
                    if (Array.Exists(FriendFiles, kind => kind == name) && (activeKeep || source.Source.Owned))
                    {
                        // Friend requests accumulate; two copies of one roster
                        // become one, with the active list's lines first and the
                        // other list's own lines appended, never overwritten.
                        var added = MergeLines(file, System.IO.Path.Combine(identity, name));
                        report.Log.Add($"friends: {added} new entr{(added == 1 ? "y" : "ies")} from {file} into {System.IO.Path.Combine(identity, name)}");
                        continue;
                    }
                    var colliding = System.IO.Path.Combine(identity, name);
                    // The kept identity's files go into the profile's identity folder unless a
                    // file of that name is already there; then they are retired too.
                    var destination = activeKeep && !File.Exists(colliding) ? colliding :
                        System.IO.Path.Combine(retired, name);
                    // An existing destination is logged and skipped, not counted as a failure.
                    if (File.Exists(destination))
                    {
                        report.Log.Add($"skip {file}: {destination} exists");
                        continue;
                    }
                    moved = Transfer(file, destination, source.Source.Owned, report);
                    report.Log.Add($"{Verb(source.Source)} {file} -> {destination}" +
                        (activeKeep && name == System.IO.Path.GetFileName(IdentityKeyFile) ? " (the kept identity)" : string.Empty));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    ok = false;
                    report.Failures++;
                    report.Log.Add("could not take " + file + ": " + e.Message);
                }
                note(source.Source, ok, moved);
            }
        }
    }

    // The lists keep one entry per line, keyed by its first word; a line already
    // present is left alone, and the comment header is written once.
    private static int MergeLines(string from, string into)
    {
        // Lines already in the destination keep their place and order, comments and blank lines
        // included.
        var existing = File.Exists(into) ? File.ReadAllLines(into).ToList() : new List<string>();
        var known = new HashSet<string>(existing.Select(LineKey).Where(key => key.Length > 0), StringComparer.Ordinal);
        var added = 0;
        foreach (var line in File.ReadAllLines(from))
        {
            var key = LineKey(line);
            if (key.Length == 0)
            {
                // An incoming comment line is copied only while the result is still empty, so a
                // header at the top of the incoming list is written once and later comments and
                // blank lines are dropped.
                if (existing.Count == 0 && line.TrimStart().StartsWith('#'))
                    existing.Add(line);
            }
            else if (known.Add(key))
            {
                existing.Add(line);
                added++;
            }
        }
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(into));
        // Written with '\n' endings, a trailing newline and UTF-8 without a byte-order mark,
        // whatever the incoming file used.
        File.WriteAllText(into, string.Join('\n', existing) + "\n", new System.Text.UTF8Encoding(false));
        return added;
    }

    private static string LineKey(string line)
    {
        // The key is the first word: "  0011 Bob" gives "0011", so a later "0011 Robert" counts as
        // the same entry and is not added.
        var trimmed = line.Trim();
        if (trimmed.Length == 0 || trimmed.StartsWith('#'))
            return string.Empty;
        var space = trimmed.IndexOfAny(['\t', ' ']);
        return space < 0 ? trimmed : trimmed[..space];
    }

    private static Dictionary<(string Generation, uint Title, string Save), string> PlacePackages(string profile,
        Scan scan, Report report, Action<Source, bool, bool> note)
    {
        // The files in a destination are inventoried once per title and type;
        // every package placed updates the inventory rather than rescanning it.
        var placed = new Dictionary<(string, uint, string), string>();
        // Titles in order, then types in ordinal order, so placement and log are the same on every
        // run.
        foreach (var group in scan.Packages.GroupBy(package => new { package.Title, package.Type })
            .OrderBy(group => group.Key.Title).ThenBy(group => group.Key.Type, StringComparer.Ordinal))
        {
            var game = Engine_SaveLayout.GameDirectory(profile, group.Key.Title);
            var active = System.IO.Path.Combine(game, group.Key.Type);
            var activeHeaders = System.IO.Path.Combine(game, "Headers", group.Key.Type);
            // Only type "00000001" of a title in Engine_Title.All has a slot limit; any other
            // type, or an unknown title, takes every package into the active folder.
            var slots = group.Key.Type == "00000001" ? Engine_Title.All
                .FirstOrDefault(title => title.TitleId == group.Key.Title)?.SaveSlots ?? int.MaxValue : int.MaxValue;
            var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
            var inSlots = 0;
            // Every folder already in the slots counts toward the limit and seeds the hashes, so
            // an incoming copy identical to one of them merges instead of filling a slot.
            foreach (var folder in SafeDirectories(active))
            {
                inSlots++;
                hashes.TryAdd(Hash(folder), System.IO.Path.GetFileName(folder));
            }
            // The free slots are filled first, newest save first; the rest go
            // to Older saves.
            var holding = Math.Max(0, slots - inSlots);
            var intoSlots = 0;
            var longerKept = 0;
            // Newest first, ties broken by scan order, which follows the order of the sources.
            // With three slots and one save already present, the two newest new saves go into
            // slots and every later one to Older saves ▸ <generation>.
            foreach (var package in group.OrderByDescending(package => package.When)
                .ThenBy(package => scan.Packages.IndexOf(package)))
            {
                var ok = true;
                var moved = false;
                try
                {
                    // An empty package is logged and skipped without counting as a failure, so it
                    // does not keep its source waiting.
                    if (!SafeFiles(package.Directory, recursive: true).Any())
                    {
                        report.Log.Add("skip " + package.Directory + ": empty");
                        continue;
                    }
                    var hash = Hash(package.Directory);
                    if (hashes.TryGetValue(hash, out var already))
                    {
                        // Identical bytes are one save, wherever either copy lived.
                        // That is how overlapping sources resolve to one save each.
                        report.Merged++;
                        report.Log.Add("merged " + package.Directory + ": identical to " + already);
                        continue;
                    }

                    string destination, destinationHeaders;
                    if (holding > 0)
                    {
                        destination = active;
                        destinationHeaders = activeHeaders;
                        holding--;
                        intoSlots++;
                    }
                    else
                    {
                        var older = System.IO.Path.Combine(game, "Older saves", Engine_SaveLayout.SanitizeFolderName(package.Generation));
                        destination = System.IO.Path.Combine(older, group.Key.Type);
                        destinationHeaders = System.IO.Path.Combine(older, "Headers", group.Key.Type);
                        longerKept++;
                    }
                    var name = FreeName(destination, destinationHeaders, package.Name);
                    var target = System.IO.Path.Combine(destination, name);
                    moved = Transfer(package.Directory, target, package.Source.Owned, report);
                    // The new copy joins the hashes, so a later identical package in this pass
                    // merges with it, even past the slot limit. The value appears only in the
                    // merge log line.
                    hashes[hash] = (destination == active ? string.Empty : "Older saves/") + name;
                    // A save placed in a slot takes its snapshots along under
                    // the name it took here.
                    if (destination == active)
                        placed[(package.Generation, group.Key.Title, package.Name)] = name;
                    var suffix = name != package.Name ? " (renamed from " + package.Name + ")" : string.Empty;
                    if (suffix.Length > 0)
                        report.Renamed++;
                    report.Log.Add($"{Verb(package.Source)} {package.Directory} -> {target}{suffix}" +
                        (destination == active ? string.Empty : " (past the slot limit)"));
                    if (package.Header is { } sourceHeader)
                    {
                        var headerTarget = System.IO.Path.Combine(destinationHeaders, name + ".header");
                        Transfer(sourceHeader, headerTarget, package.Source.Owned, report);
                        if (name != package.Name)
                            // The header carries the folder's name, so the
                            // renamed copy's header is given the new one.
                            RenameHeader(headerTarget, name);
                        report.Log.Add($"{Verb(package.Source)} {sourceHeader} -> {(headerTarget)}");
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    ok = false;
                    report.Failures++;
                    report.Log.Add("could not take " + package.Directory + ": " + e.Message);
                }
                note(package.Source, ok, moved);
            }
            // Only the slot-limited type is counted in Saves, which feeds the summary.
            if (group.Key.Type == "00000001")
                report.Saves[group.Key.Title] =
                    report.Saves.TryGetValue(group.Key.Title, out var counts) ? (counts.InSlots + intoSlots, counts.Kept + longerKept)
                    : (intoSlots, longerKept);
        }
        return placed;
    }

    /// <summary>
    /// The free name for a save: its own name when nothing holds it, otherwise
    /// the same name with its trailing number advanced, its width kept, past
    /// every name that is taken.
    /// </summary>
    public static string FreeName(string folder, string headerFolder, string name)
    {
        // A name is taken when a folder or a file holds it, or when a header for it already
        // exists, so a new save never sits beside an older header of the same name.
        bool taken(string candidate) => Directory.Exists(System.IO.Path.Combine(folder, candidate)) ||
            File.Exists(System.IO.Path.Combine(folder, candidate)) || File.Exists(System.IO.Path.Combine(headerFolder, candidate + ".header"));
        if (!taken(name))
            return name;
        // The lazy stem and greedy digits split off the whole trailing number: "Save007" gives
        // "Save" and "007". Width is a minimum, so "Save007" advances to "Save008" and "Save9" to
        // "Save10".
        var match = NumberedName.Match(name);
        var stem = match.Success ? match.Groups[1].Value : name;
        // A name without a trailing number gets one three digits wide, starting past 001: "Quick"
        // becomes "Quick002", then "Quick003".
        var width = match.Success ? match.Groups[2].Value.Length : 3;
        var number = match.Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 1;
        string candidate;
        // The stem is shortened so a candidate fits in 42 characters, because RenameHeader records
        // at most 42 bytes of name.
        do
        {
            number++;
            var digits = number.ToString(new string('0', width), CultureInfo.InvariantCulture);
            candidate = stem[..Math.Min(stem.Length, Math.Max(0, 42 - digits.Length))] + digits;
        } while (taken(candidate) || candidate.Length > 42);
        return candidate;
    }

    /// <summary>
    /// Re-labels a header so its file name agrees with the save folder it now
    /// sits next to. The whole name field is rewritten, zero-padded, so a
    /// shorter name does not inherit the tail of the old one.
    /// </summary>
    public static void RenameHeader(string header, string name)
    {
        using var stream = new FileStream(header, FileMode.Open, FileAccess.ReadWrite);
        // A header too short to hold the whole field is left as it is, not extended.
        if (stream.Length < HeaderFileNameOffset + HeaderFileNameBytes)
            return;
        var field = new byte[HeaderFileNameBytes];
        // Encoding.ASCII writes '?' for any character outside ASCII. At most 42 bytes are copied;
        // the rest of the 44-byte field stays zero, clearing the tail of a longer old name.
        var bytes = System.Text.Encoding.ASCII.GetBytes(name);
        Array.Copy(bytes, field, Math.Min(bytes.Length, 42));
        stream.Position = HeaderFileNameOffset;
        stream.Write(field);
    }

    // The hash covers every file in the folder tree and its relative path, so
    // two copies match only when their bytes do.
    private static string Hash(string directory)
    {
        using var hash = Engine_Hash.CreateIncrementalSha256();
        // Ordinal order keeps the hash independent of the order the file system lists entries in.
        // A folder with no files hashes to the digest of nothing, which is why empty packages are
        // skipped before hashing.
        foreach (var file in SafeFiles(directory, recursive: true).OrderBy(f => f, StringComparer.Ordinal))
        {
            // Each file adds its path relative to the save folder, with '/' separators and a NUL
            // terminator, then its length as eight bytes, then its bytes. The terminator and the
            // length keep file boundaries unambiguous, so moving bytes from one file into the
            // next, or into a name, changes the hash. The save folder's own name and every
            // timestamp are left out, so the same save under two names merges.
            var relative = System.IO.Path.GetRelativePath(directory, file).Replace('\\', '/') + "\0";
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(relative));
            var bytes = File.ReadAllBytes(file);
            hash.AppendData(BitConverter.GetBytes((long)bytes.Length));
            hash.AppendData(bytes);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    // --- smaller kinds ---

    private static void PlaceSettings(string profile, string profileFolder, Scan scan, Report report,
        Action<Source, bool, bool> note)
    {
        // The per-user title settings. The first set goes where the profile
        // keeps its settings, when that holds none yet; every other set is kept
        // in Older saves under its generation and name.
        foreach (var group in scan.Settings.GroupBy(settings => settings.Title))
        {
            var directory = Engine_SaveLayout.Settings(profile, group.Key);
            var hasSettings = SafeFiles(directory, recursive: true).Any();
            // Sets are taken in their source's order, then the one named like the profile folder,
            // then others, with "User" last, newest first within each rank. The first becomes the
            // active settings when the profile has none.
            foreach (var settings in group.OrderBy(settings => scan.Settings.FindIndex(candidate => candidate.Source == settings.Source))
                .ThenBy(settings => settings.Name == profileFolder ? 0 : settings.Name == "User" ? 2 : 1)
                .ThenByDescending(settings => settings.When))
            {
                var ok = true;
                var moved = false;
                try
                {
                    var destination = hasSettings
                        ? System.IO.Path.Combine(Engine_SaveLayout.OlderSaves(profile, group.Key),
                            Engine_SaveLayout.SanitizeFolderName(settings.Generation), "profile", Engine_SaveLayout.SanitizeFolderName(settings.Name))
                        : directory;
                    if (Directory.Exists(destination) && SafeFiles(destination, recursive: true).Any())
                    {
                        report.Log.Add($"skip {settings.Directory}: {destination} exists");
                        continue;
                    }
                    // An existing but empty destination is removed because Transfer refuses any
                    // destination that exists.
                    if (Directory.Exists(destination))
                        Directory.Delete(destination);
                    moved = Transfer(settings.Directory, destination, settings.Source.Owned, report);
                    report.Log.Add($"{Verb(settings.Source)} settings {settings.Directory} -> {destination}");
                    hasSettings = true;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    ok = false;
                    report.Failures++;
                    report.Log.Add("could not take " + settings.Directory + ": " + e.Message);
                }
                note(settings.Source, ok, moved);
            }
        }
    }

    // A snapshot is named for its save, so it is looked for under the name its
    // save was given here - not the name the generation used - or it would
    // point at a folder that does not hold the save it names.
    private static void PlaceSnapshots(string profile, Scan scan,
        Dictionary<(string Generation, uint Title, string Save), string> placed, Report report,
        Action<Source, bool, bool> note)
    {
        foreach (var snapshot in scan.Snapshots)
        {
            var ok = true;
            var moved = false;
            try
            {
                var game = Engine_SaveLayout.GameDirectory(profile, snapshot.Title);
                // A snapshot whose save went into a slot follows it under the slot name. Any
                // other, or one whose slot-named folder is already taken, goes to Older saves ▸
                // <generation> under its own name.
                var directory = placed.TryGetValue((snapshot.Generation, snapshot.Title, snapshot.Save), out var kept)
                    ? System.IO.Path.Combine(game, SnapshotsFolder, kept)
                    : System.IO.Path.Combine(game, "Older saves", Engine_SaveLayout.SanitizeFolderName(snapshot.Generation), SnapshotsFolder, snapshot.Save);
                if (Directory.Exists(directory))
                    directory = System.IO.Path.Combine(game, "Older saves", Engine_SaveLayout.SanitizeFolderName(snapshot.Generation), SnapshotsFolder, snapshot.Save);
                if (Directory.Exists(directory))
                {
                    report.Log.Add($"skip {snapshot.Directory}: {directory} exists");
                    continue;
                }
                moved = Transfer(snapshot.Directory, directory, snapshot.Source.Owned, report);
                report.Log.Add($"{Verb(snapshot.Source)} snapshots {snapshot.Directory} -> {directory}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                ok = false;
                report.Failures++;
                report.Log.Add("could not take " + snapshot.Directory + ": " + e.Message);
            }
            note(snapshot.Source, ok, moved);
        }
    }

    private static void PlaceLoose(string profile, Scan scan, Report report, Action<Source, bool, bool> note)
    {
        foreach (var loose in scan.Loose)
        {
            var ok = true;
            var moved = false;
            try
            {
                var game = Engine_SaveLayout.GameDirectory(profile, loose.Title);
                var destination = System.IO.Path.Combine(game, loose.Kind);
                // The first copy of a kind for a title becomes the game's own file.
                if (!File.Exists(destination))
                {
                    moved = Transfer(loose.File, destination, loose.Source.Owned, report);
                    report.Log.Add($"{Verb(loose.Source)} {loose.File} -> {destination}");
                    continue;
                }
                // An achievements file that cannot be merged, and any other kind already present,
                // is kept under Older saves ▸ <generation>. A merged file is only read and stays
                // in its source.
                if (loose.Kind == AchievementsFile && MergeAchievements(loose.File, destination) is { } added)
                {
                    // Two achievement logs become one.
                    report.Log.Add($"merged {added} unlock(s) from {loose.File} into {destination}");
                    continue;
                }
                var older = System.IO.Path.Combine(game, "Older saves", Engine_SaveLayout.SanitizeFolderName(loose.Generation), loose.Kind);
                if (File.Exists(older))
                {
                    report.Log.Add($"skip {loose.File}: {older} exists");
                    continue;
                }
                moved = Transfer(loose.File, older, loose.Source.Owned, report);
                report.Log.Add($"{Verb(loose.Source)} {loose.File} -> {older}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                ok = false;
                report.Failures++;
                report.Log.Add("could not take " + loose.File + ": " + e.Message);
            }
            note(loose.Source, ok, moved);
        }
    }

    // Adds the unlocks the destination log lacks and returns how many; null
    // when either log cannot be read.
    private static int? MergeAchievements(string from, string into)
    {
        var source = Engine_AchievementStore.Load(from);
        var destination = Engine_AchievementStore.Load(into);
        // An unreadable log is not an empty one; writing its unlocks back would
        // look like a successful merge when nothing was added.
        if (source.LoadProblem != null || destination.LoadProblem != null)
            return null;
        var added = 0;
        foreach (var unlock in source.Unlocks)
            if (destination.Add(unlock.UserIndex, unlock.AchievementId, unlock.UnlockedUnixSeconds))
                added++;
        // The destination is rewritten only when an unlock was added.
        if (added > 0)
            destination.Save(into);
        return added;
    }

    // Exported packages keep their save-export layout in the game folder; one
    // that collides goes to Older saves under its source's label.
    private static void PlaceExports(string profile, Scan scan, Report report, Action<Source, bool, bool> note)
    {
        foreach (var export in scan.Exports)
        {
            var ok = true;
            var moved = false;
            try
            {
                var game = Engine_SaveLayout.GameDirectory(profile, export.Title);
                var relative = System.IO.Path.Combine("save-export", Engine_SaveLayout.TitleIdText(export.Title), export.Type, export.Name);
                var destination = System.IO.Path.Combine(game, relative);
                // A colliding export goes under Older saves ▸ <source label>, keeping the
                // save-export layout below it.
                if (Directory.Exists(destination))
                    destination = System.IO.Path.Combine(game, "Older saves", export.Source.Label, relative);
                if (Directory.Exists(destination))
                {
                    report.Log.Add($"skip {export.Directory}: {destination} exists");
                    continue;
                }
                moved = Transfer(export.Directory, destination, export.Source.Owned, report);
                report.Log.Add($"{Verb(export.Source)} export {export.Directory} -> {destination}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                ok = false;
                report.Failures++;
                report.Log.Add("could not take " + export.Directory + ": " + e.Message);
            }
            note(export.Source, ok, moved);
        }
    }

    // --- swap ---

    /// <summary>One older save of a title.</summary>
    public sealed record OlderSave(string Label, string Name, string Directory, string Header, DateTime Modified);

    /// <summary>
    /// The older saves of one title, newest first. An older save can be moved
    /// into a slot, or swapped for the save that holds it: the outgoing save -
    /// and its header - goes to "Older saves ▸ Swapped out", and is taken back
    /// by swapping it again. Swapping never invents a slot; with a slot free,
    /// the save simply moves in.
    /// </summary>
    public static List<OlderSave> ListOlderSaves(string profileDirectory, uint titleId)
    {
        var found = new List<OlderSave>();
        // Every folder under Older saves is listed as a label, Swapped out included, so a
        // swapped-out save can be swapped back. Only type 00000001 is listed.
        foreach (var generation in SafeDirectories(Engine_SaveLayout.OlderSaves(profileDirectory, titleId)))
            foreach (var save in SafeDirectories(System.IO.Path.Combine(generation, "00000001")))
            {
                var name = System.IO.Path.GetFileName(save);
                var header = System.IO.Path.Combine(generation, "Headers", "00000001", name + ".header");
                found.Add(new OlderSave(System.IO.Path.GetFileName(generation), name, save,
                    File.Exists(header) ? header : null, PackageTime(save)));
            }
        return found.OrderByDescending(save => save.Modified).ToList();
    }

    /// <summary>
    /// Moves <paramref name="save"/> into a free slot. Every slot full, the
    /// save named by <paramref name="outgoing"/> is set aside first. Returns
    /// the name the save took, possibly advanced past one that was taken, or
    /// null with the reason in <paramref name="error"/>.
    /// </summary>
    public static string SwapIn(string profileDirectory, uint titleId, OlderSave save, string outgoing, out string error)
    {
        // Empty on success, never null.
        error = string.Empty;
        var active = Engine_SaveLayout.SaveGames(profileDirectory, titleId);
        var activeHeaders = Engine_SaveLayout.Headers(profileDirectory, titleId);
        var slots = Engine_Title.All.FirstOrDefault(title => title.TitleId == titleId)?.SaveSlots ?? int.MaxValue;
        try
        {
            var inSlots = SafeDirectories(active).Count();
            // With a slot free the save moves straight in and outgoing is not used.
            if (inSlots >= slots)
            {
                // The outgoing name must be an existing slot and hold no character a file name
                // cannot, which excludes directory separators, so it cannot point outside the
                // active folder.
                if (string.IsNullOrEmpty(outgoing) || !Directory.Exists(System.IO.Path.Combine(active, outgoing)) ||
                    outgoing.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                {
                    error = $"every slot is used ({inSlots} of {slots}): choose a save to swap out";
                    return null;
                }
                // The outgoing save leaves before the incoming one arrives, so the slots never
                // exceed the limit. Its name advances if Swapped out already holds it, and its
                // header follows under that same name.
                var swapped = System.IO.Path.Combine(Engine_SaveLayout.OlderSaves(profileDirectory, titleId), "Swapped out");
                var swappedAs = FreeName(System.IO.Path.Combine(swapped, "00000001"),
                    System.IO.Path.Combine(swapped, "Headers", "00000001"), outgoing);
                // Every transfer here stays inside the profile, so each is tried as a move and
                // none is counted in a report.
                Transfer(System.IO.Path.Combine(active, outgoing), System.IO.Path.Combine(swapped, "00000001", swappedAs),
                    owned: true, report: null);
                var outgoingHeader = System.IO.Path.Combine(activeHeaders, outgoing + ".header");
                if (File.Exists(outgoingHeader))
                {
                    var swappedHeader = System.IO.Path.Combine(swapped, "Headers", "00000001", swappedAs + ".header");
                    Transfer(outgoingHeader, swappedHeader, owned: true, report: null);
                    if (swappedAs != outgoing)
                        RenameHeader(swappedHeader, swappedAs);
                }
            }
            // If a later step throws, the outgoing save stays in Swapped out, from where swapping
            // takes it back, and error holds the exception's message.
            var name = FreeName(active, activeHeaders, save.Name);
            Transfer(save.Directory, System.IO.Path.Combine(active, name), owned: true, report: null);
            if (save.Header is { } sourceHeader)
            {
                var headerTarget = System.IO.Path.Combine(activeHeaders, name + ".header");
                Transfer(sourceHeader, headerTarget, owned: true, report: null);
                if (name != save.Name)
                    RenameHeader(headerTarget, name);
            }
            return name;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = e.Message;
            return null;
        }
    }

    // --- file operations ---

    /// <summary>
    /// Moves when the source is owned and the move succeeds (a rename on the
    /// same volume), copies otherwise.
    /// </summary>
    private static bool Transfer(string source, string destination, bool owned, Report report)
    {
        // Refusing any existing destination is what keeps migration from ever overwriting. Callers
        // pick a free name or an Older saves path first, and a collision that still occurs becomes
        // a failure that keeps the source for the next launch.
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException(destination + " already exists");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
        var folder = Directory.Exists(source);
        // An unowned source is always copied and left as it was. An owned one is moved. When the
        // move throws and leaves nothing at the destination, it falls through to a copy; an
        // exception with something already at the destination propagates instead of being copied
        // over. Only a completed move returns true.
        if (owned)
            try
            {
                if (folder)
                    Directory.Move(source, destination);
                else
                    File.Move(source, destination);
                if (report != null)
                    report.Moved++;
                return true;
            }
            catch (IOException) when (!Directory.Exists(destination) && !File.Exists(destination))
            {
                // Different volume: copying is the only way there.
            }
        if (folder)
            CopyDirectory(source, destination);
        else
            CopyFile(source, destination);
        if (report != null)
            report.Copied++;
        return false;
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var entry in Directory.EnumerateFileSystemEntries(source))
        {
            // Links are skipped, so a copy never follows one out of the save folder.
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
                continue;
            var target = System.IO.Path.Combine(destination, System.IO.Path.GetFileName(entry));
            if (Directory.Exists(entry))
                CopyDirectory(entry, target);
            else
                CopyFile(entry, target);
        }
        // Set after the contents are copied, because creating entries inside the folder updates
        // its write time. PackageTime and NewestWrite then see the original times on a later pass.
        Directory.SetLastWriteTimeUtc(destination, Directory.GetLastWriteTimeUtc(source));
    }

    private static void CopyFile(string source, string destination)
    {
        File.Copy(source, destination, overwrite: false);
        // The original write time is kept so newest-first ordering follows when a save was
        // written, not when it was copied.
        File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
    }

    private static IEnumerable<string> SafeDirectories(string path)
    {
        // A missing folder lists as empty rather than throwing, so absent Headers, profile or
        // Older saves folders are ordinary.
        if (!Directory.Exists(path))
            return [];
        // Linked folders are never entered. The list is materialised and sorted before it is
        // returned, so callers can move entries out of the folder while iterating, and every run
        // visits them in the same order.
        return Directory.EnumerateDirectories(path)
            .Where(d => (File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0).OrderBy(d => d, StringComparer.Ordinal).ToList();
    }

    private static IEnumerable<string> SafeFiles(string path, bool recursive = false)
    {
        if (!Directory.Exists(path))
            return [];
        // IgnoreInaccessible is off, so an unreadable file throws UnauthorizedAccessException,
        // which callers record as a failure and a retry, instead of a hash or an emptiness check
        // silently seeing fewer files.
        var options = new EnumerationOptions { RecurseSubdirectories = recursive,
            AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
        return Directory.EnumerateFiles(path, "*", options).OrderBy(f => f, StringComparer.Ordinal).ToList();
    }

    /// <summary>mainsave.bin's own write time, else the newest write in the folder.</summary>
    private static DateTime PackageTime(string directory)
    {
        var main = System.IO.Path.Combine(directory, "mainsave.bin");
        // mainsave.bin's time is preferred so other files in the package do not decide its age.
        return File.Exists(main) ? File.GetLastWriteTimeUtc(main) : NewestWrite(directory);
    }

    private static DateTime NewestWrite(string directory)
    {
        // Starts from the folder's own write time, so a package with no files still has a time.
        var newest = Directory.GetLastWriteTimeUtc(directory);
        foreach (var file in SafeFiles(directory, recursive: true))
        {
            var write = File.GetLastWriteTimeUtc(file);
            if (write > newest)
                newest = write;
        }
        return newest;
    }

    private static string Verb(Source source) => source.Owned ? "moved" : "copied";

    // --- markers and the log ---

    private static void WriteMarker(string sourceRoot, string savesRoot, string profile, DateTime now, Report report)
    {
        // A marker that cannot be written is only logged; it is not a failure and does not keep
        // the source from being consumed.
        try
        {
            File.WriteAllText(System.IO.Path.Combine(sourceRoot, MarkerFileName),
                $"The saves that were here moved to {profile} on {now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}.\n" +
                $"Every move is listed in {System.IO.Path.Combine(savesRoot, "migration.log")}. Anything still here was\n" +
                "identical to a save already moved, or is not a save. Nothing here is read any more.\n",
                new System.Text.UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            report.Log.Add("could not write " + System.IO.Path.Combine(sourceRoot, MarkerFileName) + ": " + e.Message);
        }
    }

    private static void AppendLog(string savesRoot, DateTime now, Report report)
    {
        var stamp = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var text = new System.Text.StringBuilder();
        foreach (var line in report.Log)
            text.Append(stamp).Append("  ").Append(line).Append('\n');
        // Appended, never rewritten; every line of one pass carries the same stamp.
        File.AppendAllText(System.IO.Path.Combine(savesRoot, "migration.log"), text.ToString(), new System.Text.UTF8Encoding(false));
    }
}
