using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Peldelix.Save;

// Save profiles: several named slots for the same game, managed by the launcher.
//
// Each profile is a folder directly under the save root. It is found again by an id in its
// `.profile` rather than by its name, so a folder can be renamed without turning into a
// different profile. To everything else, a profile is just a folder.
//
// `profiles.toml` is the launcher's index of them. Deleting it only forgets the names: `Load`
// puts back every folder that still carries a `.profile` with an id.
public sealed class Engine_SaveProfiles
{
    public sealed record Profile(string Id, string Folder);

    // The folder the games use before this existed, now the default profile. Kept so nothing a
    // previous run wrote has to move.
    public const string DefaultFolder = "Player";

    public List<Profile> Profiles { get; } = new List<Profile>();
    public List<string> MigratedSources { get; } = new List<string>();

    private Engine_SaveProfiles(string root) { Root = root; }

    public string Root { get; }
    public string ActiveId { get; set; }

    public string FilePath => Path.Combine(Root, "profiles.toml");

    /// <summary>
    /// A missing or stale ActiveId falls back to the first profile; null only when there are none.
    /// </summary>
    public Profile Active =>
        Profiles.FirstOrDefault((Profile profile) => profile.Id == ActiveId) ?? Profiles.FirstOrDefault();

    public string DirectoryOf(Profile profile)
    {
        return Path.Combine(Root, profile.Folder);
    }

    // The directory the active profile lives in, or the default folder when there is no
    // profile yet. Nothing is created or written.
    public static string ActiveDirectory(string root)
    {
        Engine_SaveProfiles profiles = Load(root);
        Profile active = profiles.Active;
        return active == null ? Path.Combine(root, DefaultFolder) : profiles.DirectoryOf(active);
    }

    // Makes sure the save directory has a profile to play from, adopting the old single-slot
    // folder on first run, and returns the directory the active profile lives in.
    public static string Ensure(string root, List<string> report = null)
    {
        Directory.CreateDirectory(root);
        Engine_SaveProfiles profiles = Load(root);
        // Active is null only when no profile is listed or found on disk, so the old folder is
        // adopted only when nothing under the root carries an id.
        Profile active = profiles.Active ?? (Directory.Exists(Path.Combine(root, DefaultFolder))
            ? profiles.Adopt(DefaultFolder, report)
            : profiles.Create(DefaultFolder, provisional: true, report));

        // Pins the fallback from Active into the index, so the next load sees the same profile as
        // active.
        profiles.ActiveId = active.Id;

        // A guest names itself through `profile_name.txt`. The name is taken only once, while
        // the profile still has its provisional identity, or a rename made in a game later
        // would be undone the next time this runs.
        string directory = profiles.DirectoryOf(active);

        if (IsProvisional(directory))
        {
            string stated = ReadStatedName(directory);

            if (stated != null && stated.Length > 0)
            {
                string folder = Engine_SaveLayout.SanitizeFolderName(stated);

                // Already under the stated name: nothing moves, but the profile is still committed
                // below.
                if (folder.Length > 0 && !string.Equals(folder, active.Folder, StringComparison.Ordinal))
                {
                    // Picks a name no folder or file holds, because moving onto an existing path
                    // would fail.
                    folder = profiles.FreeFolder(folder);
                    Directory.Move(directory, Path.Combine(root, folder));
                    report?.Add($"profile {active.Id} renamed \"{active.Folder}\" -> \"{folder}\" (the name its guest signs in with)");
                    // Profile is a record, so the renamed one replaces its entry; the id is
                    // unchanged, so ActiveId still points at it.
                    int index = profiles.Profiles.IndexOf(active);
                    profiles.Profiles[index] = active with { Folder = folder };
                    active = profiles.Profiles[index];
                    directory = profiles.DirectoryOf(active);
                }

                // Whatever it was called before, the guest has committed to this name now.
                WriteIdFile(directory, active.Id, provisional: false);
            }
        }

        profiles.Save();
        return directory;
    }

    public Profile Create(string name, bool provisional, List<string> report = null)
    {
        string folder = Engine_SaveLayout.SanitizeFolderName(name);
        // A name that sanitizes to nothing falls back to the default folder.
        folder = FreeFolder(folder.Length > 0 ? folder : DefaultFolder);

        Profile profile = new Profile(Guid.NewGuid().ToString("N"), folder);
        Directory.CreateDirectory(Path.Combine(Root, folder));
        WriteIdFile(Path.Combine(Root, folder), profile.Id, provisional);

        Profiles.Add(profile);
        // A created profile becomes the active one.
        ActiveId = profile.Id;
        report?.Add($"profile {profile.Id} created as \"{folder}\"{(provisional ? " (provisional name)" : string.Empty)}");
        return profile;
    }

    private Profile Adopt(string folder, List<string> report)
    {
        Profile profile = new Profile(Guid.NewGuid().ToString("N"), folder);
        // Marked provisional so a name the guest states later can still rename the old folder.
        WriteIdFile(Path.Combine(Root, folder), profile.Id, provisional: true);

        Profiles.Add(profile);
        ActiveId = profile.Id;
        report?.Add($"profile {profile.Id} adopted \"{folder}\" (provisional name)");
        return profile;
    }

    public string FreeFolder(string folder)
    {
        string candidate = folder;
        int tag = 2;
        // Files count too, so a profile can never take the name of a file such as the index
        // itself. With "Player" taken this gives "Player 2", then "Player 3".
        while (Directory.Exists(Path.Combine(Root, candidate)) || File.Exists(Path.Combine(Root, candidate)))
        {
            candidate = folder + " " + tag;
            tag++;
        }
        return candidate;
    }

    // Reads the app's list, corrects it from the folders' own ids where that disagrees, and
    // puts back the folders themselves when no list mentions one of them.
    public static Engine_SaveProfiles Load(string root)
    {
        Engine_SaveProfiles profiles = new Engine_SaveProfiles(root);
        string file = profiles.FilePath;

        if (File.Exists(file))
        {
            profiles.Parse(File.ReadAllLines(file));
        }

        profiles.Reconcile();
        return profiles;
    }

    private void Reconcile()
    {
        if (!Directory.Exists(Root)) return;

        // id -> folder, for every folder that identifies itself.
        Dictionary<string, string> onDisk = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string directory in Directory.EnumerateDirectories(Root))
        {
            string id = ReadId(directory);
            // When two folders carry the same id, only the first one enumerated counts; the other
            // is not listed as a profile at all.
            if (id != null && !onDisk.ContainsKey(id)) onDisk[id] = Path.GetFileName(directory);
        }

        // A folder renamed outside the app keeps its new name: the list follows the id to it.
        for (int i = 0; i < Profiles.Count; i++)
        {
            Profile profile = Profiles[i];
            if (onDisk.TryGetValue(profile.Id, out string folder)
                && folder != profile.Folder)
            {
                Profiles[i] = profile with { Folder = folder };
            }
        }

        // Folders the list does not mention are adopted under their own name.
        foreach (KeyValuePair<string, string> pair in onDisk.OrderBy(pair => pair.Value, StringComparer.Ordinal))
        {
            string id = pair.Key, folder = pair.Value;
            if (Profiles.All(profile => profile.Id != id))
            {
                Profiles.Add(new Profile(id, folder));
            }
        }
    }

    // The launcher's own file: a couple of keys in predictable places, not a document anything
    // else consumes.
    private void Parse(string[] lines)
    {
        bool inProfile = false;
        string id = null, folder = null;
        bool inList = false;

        foreach (string line in lines)
        {
            string value = line.Trim();

            if (inList)
            {
                // List entries are handled before the comment and blank checks; a comment line
                // inside the list fails Unquote and is skipped.
                if (value.StartsWith(']')) inList = false;
                else
                {
                    string entry = Unquote(value.TrimEnd(','));
                    if (entry != null) MigratedSources.Add(entry);
                }
                continue;
            }

            if (value.Length == 0 || value.StartsWith('#')) continue;

            if (value == "[[profile]]")
            {
                Close();
                inProfile = true;
                continue;
            }

            int equals = value.IndexOf('=');
            if (equals <= 0) continue;

            string key = value.Substring(0, equals).Trim();
            string rest = value.Substring(equals + 1).Trim();

            if (key == "migrated_sources" && rest.StartsWith('['))
            {
                string inline = rest.Substring(1).Trim();
                if (inline.EndsWith(']'))
                {
                    // Save always writes the list over several lines; this reads a list kept on
                    // one line.
                    foreach (string entry in inline[..^1].Split(','))
                    {
                        string name = Unquote(entry.Trim());
                        if (name != null) MigratedSources.Add(name);
                    }
                }
                else
                {
                    inList = true;
                }
                continue;
            }

            string text = Unquote(rest);
            if (inProfile)
            {
                if (key == "id") id = text;
                else if (key == "folder") folder = text;
            }
            else if (key == "active")
            {
                ActiveId = text;
            }
        }

        Close();

        void Close()
        {
            // An entry whose folder would change under sanitizing is dropped here; Reconcile still
            // lists it if that folder's `.profile` carries the id.
            if (inProfile && id != null && id.Length > 0 && folder != null && folder.Length > 0
                && Engine_SaveLayout.SanitizeFolderName(folder) == folder)
            {
                Profiles.Add(new Profile(id, folder));
            }

            // Cleared on every close, so keys from one `[[profile]]` block never carry into the
            // next.
            id = folder = null;
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Root);
        StringBuilder builder = new StringBuilder();
        builder.Append("# Peldelix save profiles: each is a folder beside this file, found again by the id in its .profile.\n");
        builder.Append("# The app keeps this file; the active profile is the one the games play from.\n");

        Profile active = Active;
        if (active != null)
        {
            builder.Append("active = ").Append(Quote(active.Id)).Append('\n');
        }

        builder.Append("migrated_sources = [\n");
        // Duplicates are dropped only when written; the list in memory keeps them.
        foreach (string source in MigratedSources.Distinct(StringComparer.Ordinal))
        {
            builder.Append("  ").Append(Quote(source)).Append(",\n");
        }
        builder.Append("]\n");

        foreach (Profile profile in Profiles)
        {
            builder.Append("\n[[profile]]\n");
            builder.Append("id = ").Append(Quote(profile.Id)).Append('\n');
            builder.Append("folder = ").Append(Quote(profile.Folder)).Append('\n');
        }

        string temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, builder.ToString(), new UTF8Encoding(false));
        // Written to a side file first and moved over the index, so a write that fails partway
        // leaves the previous index in place rather than a truncated one.
        File.Move(temporary, FilePath, overwrite: true);
    }

    // The id a profile folder carries, or null when there is none.
    public static string ReadId(string directory)
    {
        return ReadIdFile(directory).Item1;
    }

    public static bool IsProvisional(string directory)
    {
        return ReadIdFile(directory).Item2;
    }

    // The name a provisional profile has asked for, in the games' own `profile_name.txt`, or
    // null when it has not asked for one. Trimmed, because a file written with a trailing
    // newline is still that name.
    public static string ReadStatedName(string profileDirectory)
    {
        string path = Path.Combine(Engine_SaveLayout.Identity(profileDirectory), "profile_name.txt");

        try
        {
            // An unreadable name file reads as no name, leaving the profile provisional for the
            // next run.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static (string, bool) ReadIdFile(string directory)
    {
        string file = Path.Combine(directory, ".profile");
        if (!File.Exists(file)) return (null, false);

        string id = null;
        bool provisional = false;

        try
        {
            foreach (string line in File.ReadAllLines(file))
            {
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;

                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();

                if (key == "id")
                {
                    id = Unquote(value);
                }
                else if (key == "provisional")
                {
                    // Only the exact text true counts; True or "true" leave the profile committed.
                    provisional = value == "true";
                }
            }
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            return (null, false);
        }

        // An empty id counts as none, so such a folder is not a profile.
        return (string.IsNullOrEmpty(id) ? null : id, provisional);
    }

    public static void WriteIdFile(string directory, string id, bool provisional)
    {
        string text = "# This folder is a Peldelix save profile; the id keeps it the same profile if the folder is renamed.\n"
            + "id = " + Quote(id) + '\n'
            + (provisional ? "provisional = true\n" : string.Empty);

        Directory.CreateDirectory(directory);
        // Replaces the whole file, so writing with provisional false drops the provisional line.
        File.WriteAllText(Path.Combine(directory, ".profile"), text, new UTF8Encoding(false));
    }

    private static string Quote(string value)
    {
        return "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    private static string Unquote(string value)
    {
        // Anything not wrapped in double quotes reads as null, so bare values are ignored.
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"') return null;

        StringBuilder builder = new StringBuilder(value.Length);
        for (int i = 1; i < value.Length - 1; i++)
        {
            char current = value[i];
            // A backslash takes the next character literally, so "a\"b" gives a"b; a lone
            // backslash just before the closing quote is kept as it is.
            if (current == '\\' && i + 1 < value.Length - 1)
            {
                builder.Append(value[++i]);
            }
            else
            {
                builder.Append(current);
            }
        }

        return builder.ToString();
    }
}
