using Environment = System.Environment;
namespace Peldelix.Core;

using Peldelix.AndroidRuntime;

using Peldelix.Save;

using Peldelix.Ui;

/// <summary>
/// The title the engine is running. One launcher, one engine, several games:
/// a title sets the titleId, which game data to mount, where assets, caches,
/// logs and saves live, and the instance module that serves it. Selected
/// before Godot boots; the environment variable is what carries the choice
/// from the launcher into the engine process.
/// </summary>
public sealed class Engine_Title
{
    /// <summary>Set by the launcher; read by the instance bootstrap.</summary>
    public const string EnvironmentVariable = "PELDELIX_TITLE";

    /// <summary>Names the payload module the guest process should own.</summary>
    public const string PayloadEnvironmentVariable = "PELDELIX_PAYLOAD_MODULE";

    /// <summary>
    /// Fable 2 keeps the default UI text contract and 6 save slots, and is the only title that sets
    /// phone host labels.
    /// </summary>
    public static readonly Engine_Title Fable2 = new(
        key: "peldelix",
        name: "Fable 2",
        remakeName: "Fable 2: Return to Albion",
        titleId: 0x4D5307F1u,
        folder: "Fable2",
        moduleName: "peldelix_generated",
        discVersion: "Fable2",
        updatedVersion: "Fable2TU1",
        hasHardMods: true,
        modExtension: ".f2mod",
        editorFolderColour: 0x5DD978FFu,
        hashedModelNodes: false,
        instance: ["peldelix_hostbridge", "peldelix_vfs", "peldelix_lua"])
    {
        PhoneHostLabels = AndroidMenuWords.Fable2,
    };

    /// <summary>
    /// Fable 3 leaves peldelix_lua out of its instance set. It also overrides the UI text contract and
    /// the save slot count, 5 against the default 6.
    /// </summary>
    public static readonly Engine_Title Fable3 = new(
        key: "refiii",
        name: "Fable 3",
        remakeName: "Fable 3: Return to Albion",
        titleId: 0x4D5308D6u,
        folder: "Fable3",
        moduleName: "refiii_generated",
        discVersion: "Fable3",
        updatedVersion: "Fable3TU3",
        hasHardMods: true,
        modExtension: ".f3mod",
        editorFolderColour: 0xE0474CFFu,
        hashedModelNodes: true,
        instance: ["peldelix_hostbridge", "peldelix_vfs"])
    {
        UiText = Engine_UiTextContract.Fable3,
        SaveSlots = 5,
    };

    /// <summary>
    /// Find, IsModPackagePath and TitlePath qualifiers see only the titles listed here.
    /// </summary>
    public static IReadOnlyList<Engine_Title> All { get; } = [Fable2, Fable3];

    /// <summary>
    /// Field initializers run in textual order, so this must stay below Fable2, Fable3 and All,
    /// because Find walks All and All would still be null above them. An unset or unknown
    /// PELDELIX_TITLE falls back to Fable 2.
    /// </summary>
    public static Engine_Title Active { get; set; } =
        Find(Environment.GetEnvironmentVariable(EnvironmentVariable)) ?? Fable2;

    /// <summary>The shared instance assemblies.</summary>
    public static IReadOnlySet<string> InstanceLibraries { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "peldelix_hostbridge",
        "peldelix_vfs",
        "peldelix_lua",
    };

    private Engine_Title(
        string key,
        string name,
        string remakeName,
        uint titleId,
        string folder,
        string moduleName,
        string discVersion,
        string updatedVersion,
        bool hasHardMods,
        string modExtension,
        uint editorFolderColour,
        bool hashedModelNodes,
        params string[] instance)
    {
        // Copies the module names into a set, so a repeated name counts once and membership is
        // case-sensitive.
        Instance = new HashSet<string>(instance, StringComparer.Ordinal);
        Key = key;
        Name = name;
        RemakeName = remakeName;
        TitleId = titleId;
        Folder = folder;
        ModuleName = moduleName;
        ModExtension = modExtension;
        EditorFolderColour = editorFolderColour;
        _discVersion = discVersion;
        _updatedVersion = updatedVersion;
        HasHardMods = hasHardMods;
        HashedModelNodes = hashedModelNodes;
    }

    /// <summary>The UI text contract this title's screens read.</summary>
    public Engine_UiTextContract UiText { get; private init; } = Engine_UiTextContract.Fable2;

    /// <summary>The phone host's menu labels for this title.</summary>
    public IReadOnlyDictionary<string, string> PhoneHostLabels { get; private init; } = AndroidMenuWords.None;

    /// <summary>How many save slots this title offers.</summary>
    public int SaveSlots { get; private init; } = 6;

    public string Key { get; }
    public string Name { get; }
    public string RemakeName { get; }
    public uint TitleId { get; }

    /// <summary>The title's name on the disc and in assets/bin: "Fable2", "Fable3".</summary>
    public string Folder { get; }

    /// <summary>The native instance module's basename.</summary>
    public string ModuleName { get; }

    /// <summary>The installable mod package extension, with its dot.</summary>
    public string ModExtension { get; }

    /// <summary>The map editor's folder colour.</summary>
    public uint EditorFolderColour { get; }

    /// <summary>True when this path is any title's mod package.</summary>
    public static bool IsModPackagePath(string path)
    {
        // Checks every title's extension, ignoring case, so "x.F3MOD" counts even while Fable 2 is
        // active.
        foreach (Engine_Title title in All)
            if (path.EndsWith(title.ModExtension, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>Whether the title ships a hard-mod catalog at all, the thing
    /// the "Allow hard mods" gate guards.</summary>
    public bool HasHardMods { get; }

    /// <summary>Whether this title's model nodes keep their hashed names.</summary>
    public bool HashedModelNodes { get; }

    /// <summary>Live instance assemblies this title supplies.</summary>
    public IReadOnlySet<string> Instance { get; }

    // The disc version and the title update's version. Not every title has an
    // update: an empty update version means no title update is supported.
    private readonly string _discVersion;
    private readonly string _updatedVersion;

    /// <summary>
    /// Example: Fable3 with its update installed stamps "Fable3TU3", and without it "Fable3". A
    /// title with an empty update version always stamps its disc folder, and IsUnpatched is always
    /// false for it.
    /// </summary>
    public bool SupportsTitleUpdate => _updatedVersion.Length != 0;

    /// <summary>The version folder a data directory is stamped with: the disc's
    /// title update when one is installed and supported, otherwise the disc itself.</summary>
    public string VersionFolder(bool titleUpdateInstalled) =>
        titleUpdateInstalled && SupportsTitleUpdate ? _updatedVersion : _discVersion;

    /// <summary>True when version info says these on-disk files are the plain
    /// retail disc of a title that has a title update.</summary>
    public bool IsUnpatched(string versionFolder) =>
        SupportsTitleUpdate && versionFolder == _discVersion;

    public string AssetsDirectory => Path.Combine(Engine_AppRoot.AssetsDirectory, Folder);
    public string BinDirectory => Path.Combine(Engine_AppRoot.BinDirectory, Folder);
    /// <summary>
    /// This is Name with its space, e.g. "Fable 2", not Folder.
    /// </summary>
    public string SaveFolder => Name;
    /// <summary>
    /// Saves are keyed by TitleId, not by Folder or Name, so renaming a title's folder leaves its
    /// saves where they were.
    /// </summary>
    public string SaveDirectory => Engine_SaveLayout.GameDirectory(Engine_AppRoot.SaveDirectory, TitleId);
    public string CacheDirectory => Path.Combine(Engine_AppRoot.CacheDirectory, Folder);
    public string LogsDirectory => Path.Combine(Engine_AppRoot.LogsDirectory, Folder);
    public string GuestLogPattern => Key + "_*.log*";
    public string GodotLogPath => Path.Combine(LogsDirectory, "godot.log");

    public string ConfigFileName => $"{Key}.toml";
    /// <summary>
    /// Config sits at the app root beside the other titles' files, as "peldelix.toml" and
    /// "refiii.toml".
    /// </summary>
    public string ConfigPath => Path.Combine(Engine_AppRoot.Path, ConfigFileName);

    /// <summary>
    /// This title's game data, relative to the assets directory: the title
    /// folder's "game" directory.
    /// </summary>
    public string GameDataRelative => Path.Combine(Folder, "game");

    /// <summary>
    /// Matches by Key, ignoring case but otherwise exactly, so "PELDELIX" finds Fable 2 and "refiii"
    /// finds Fable 3, never each other. A null key finds nothing.
    /// </summary>
    public static Engine_Title? Find(string? key)
    {
        foreach (Engine_Title title in All)
            if (string.Equals(title.Key, key, StringComparison.OrdinalIgnoreCase))
                return title;
        return null;
    }

    public override string ToString() => Name;
}
