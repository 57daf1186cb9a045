using System.Text;

namespace Peldelix.Text;

// Maps campaign level keys to text tags read from the globals table, and resolves those tags to display
// strings. Mods can rename a level by overriding its tag.
public sealed class Engine_LevelNames
{
    public const string GlobalsPath = "globals/globals.gdb";

    // Looked up first.
    private const uint TableNameHash = 0x56A9C11Au;

    // Looked up when the first hash is not present.
    private const uint TableRecordHash = 0xD1ACE1FAu;

    private Dictionary<uint, string> _tags = [];

    // Tags set by mods, taking precedence over the shipped table.
    private readonly Dictionary<string, string> _overrides = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Why the strings stayed behind, or nothing when they came through.</summary>
    public string Failure { get; private set; } = string.Empty;

    /// <summary>Entries read from the mounted tables.</summary>
    public int Count => _tags.Count;

    /// <summary>
    /// Reads the table through the mount reader.
    /// </summary>
    /// <remarks>
    /// A table that will not read leaves the names empty and records why in <see cref="Failure"/>.
    /// </remarks>
    public static Engine_LevelNames Load(Func<string, byte[]> read)
    {
        // Every failure path returns this same instance, so callers always get an object; with no
        // entries, names fall back to overrides or the raw key.
        Engine_LevelNames names = new();

        byte[] bytes;
        try
        {
            bytes = read(GlobalsPath);
        }
        catch (Exception exception)
        {
            names.Failure = exception.Message;
            return names;
        }
        // The reader may return null for a missing file instead of throwing. Both cases end here
        // with the reason kept in Failure.
        if (bytes is null)
        {
            names.Failure = GlobalsPath + " not found";
            return names;
        }

        Gdb.GdbDatabase table = Gdb.GdbDatabase.TryCreate(bytes, GlobalsPath, out string error);
        if (table is null)
        {
            names.Failure = error;
            return names;
        }

        // The second hash is tried only when the first has no record.
        int record = table.IndexOfHash(TableNameHash);
        if (record < 0)
        {
            record = table.IndexOfHash(TableRecordHash);
        }
        if (record < 0)
        {
            names.Failure = "no LevelNameTextTags record";
            return names;
        }

        // Every non-empty string field of the record is an entry, keyed by its field hash.
        foreach (Gdb.GdbField field in table.FieldsAt(record))
        {
            if (field.Type == Gdb.GdbFieldType.String && field.Text.Length > 0)
            {
                // A repeated field hash overwrites the earlier entry, so the last field seen wins.
                names._tags[field.Hash] = field.Text;
            }
        }
        return names;
    }

    /// <summary>Names a campaign level the shipped table does not know, or has none for.</summary>
    public void Override(string levelKey, string tag)
    {
        // A later call for the same key replaces the earlier tag. Keys compare ignoring case, so
        // "Level A" and "level a" share one override.
        _overrides[levelKey] = tag;
    }

    /// <summary>The tag a campaign level's title is written against, or nothing when it has none.</summary>
    public string TagFor(string levelKey)
    {
        if (levelKey.Length == 0)
        {
            return string.Empty;
        }
        if (_overrides.TryGetValue(levelKey, out string? tag))
        {
            return tag;
        }
        // Overrides match the raw key, but shipped entries match the hash of the normalised key.
        // For example, "Act 1 (Boss)" is hashed as "act_1__boss_".
        return _tags.TryGetValue(Core.Engine_GameHash.Fnv1(Normalise(levelKey)), out string? shipped)
            ? shipped : string.Empty;
    }

    /// <summary>
    /// The string a level's cell wants: the one its mapped tag resolves to, the tag itself when it does
    /// not, and the key untouched when it has none.
    /// </summary>
    public string DisplayName(string levelKey, Engine_BabelDatabase? strings)
    {
        string tag = TagFor(levelKey);
        if (tag.Length == 0)
        {
            // With no tag at all, the caller gets its own key back unchanged.
            return levelKey;
        }
        // A missing bank, a tag the bank lacks, or empty text all fall back to showing the tag.
        return strings is not null && strings.TryGetString(tag, out string text) && text.Length > 0
            ? text : tag;
    }

    /// <summary>
    /// Folds a campaign key into the table's shape: lower-cased, with spaces, brackets and slashes
    /// written as `_`.
    /// </summary>
    public static string Normalise(string levelKey)
    {
        string lowered = levelKey.ToLowerInvariant();
        StringBuilder folded = new(lowered.Length);
        foreach (char c in lowered)
        {
            // Only these five characters fold, each to a single underscore, so runs are not
            // collapsed and other punctuation passes through.
            folded.Append(c is ' ' or '(' or ')' or '/' or '\\' ? '_' : c);
        }
        return folded.ToString();
    }
}
