using System.Text;

namespace Peldelix.Mods;

/// <summary>
/// Which mods are enabled, and in what order the launcher tells the game to apply them.
/// First in the list wins conflicts.
///
/// Stored as TOML in <c>mods/loadorder.toml</c>:
/// <code>
/// # Peldelix mod load order. The FIRST entry wins conflicts.
/// enabled = ["shares", "climax-timeline", "new-textures"]
///
/// order = ["shares", "climax-timeline", "new-textures", "old-mod"]
///
/// [pins]
/// "sounds/bgm01.ogg" = "new-textures"
/// </code>
/// <c>order</c> holds every installed mod, enabled or not, so turning one off and on
/// again keeps its place. The file is written whole.
///
/// <c>enabled.txt</c>, the one-name-per-line file that came before it, is read when
/// there is no TOML file and moved aside on the next write; it is never written.
/// </summary>
public sealed class ModLoadOrder
{
    /// <summary>The TOML file under the mods root.</summary>
    public const string Filename = "loadorder.toml";

    /// <summary>The previous enabled-list file. Read once for migration; never written.</summary>
    public const string LegacyFilename = "enabled.txt";

    /// <summary>Where the legacy file is moved once its contents are in the TOML file.</summary>
    public const string MigratedLegacyFilename = "enabled.txt.migrated";

    /// <summary>The enabled mods, in load order — the first one wins conflicts.</summary>
    public List<string> Enabled { get; } = [];

    /// <summary>
    /// Every installed mod in its overall display position — enabled or not.
    /// </summary>
    public List<string> Order { get; } = [];

    /// <summary>
    /// Conflict pins: <c>asset path</c> → <c>mod folder name</c>. A pin names the
    /// owner of one asset path. Keys are normalized when read, folder names as written.
    /// </summary>
    public Dictionary<string, string> Pins { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads load order, preferring the TOML file, falling back to the legacy list when there
    /// is no TOML file yet. A file that cannot be read gives an empty list.
    /// </summary>
    public static ModLoadOrder Read(string modsRoot)
    {
        ModLoadOrder order = new();
        if (string.IsNullOrEmpty(modsRoot))
            return order;

        string toml = Path.Combine(modsRoot, Filename);
        // Once the TOML file exists, enabled.txt is ignored even if it is still there.
        if (File.Exists(toml))
        {
            ReadToml(toml, order);
            return order;
        }

        ReadLegacy(Path.Combine(modsRoot, LegacyFilename), order);
        return order;
    }

    /// <summary>
    /// Puts <see cref="Enabled"/> into the order <see cref="Order"/> gives. Every enabled
    /// mod must also be in <see cref="Order"/>; one that is not is appended there.
    /// </summary>
    public void SyncEnabledWithOrder()
    {
        // With no Order, Enabled keeps its sequence as is.
        if (Order.Count == 0)
            return;

        List<string> ordered = [];
        foreach (string name in Order)
            if (Enabled.Contains(name, StringComparer.OrdinalIgnoreCase) && !ordered.Contains(name, StringComparer.OrdinalIgnoreCase))
                ordered.Add(name);

        foreach (string name in Enabled)
        {
            if (ordered.Contains(name, StringComparer.OrdinalIgnoreCase))
                continue;
            ordered.Add(name);
            // An enabled mod missing from Order is appended to Order's end, keeping the two lists
            // consistent.
            Order.Add(name);
        }

        Enabled.Clear();
        Enabled.AddRange(ordered);
    }

    /// <summary>Makes a newly installed mod known, at lower priority than what is there.</summary>
    public void RegisterMod(string modName, bool enabled = true)
    {
        // Unsafe names are ignored without any error, so they never enter either list.
        if (string.IsNullOrWhiteSpace(modName) || !ModWorkspace.IsSafeModFolderName(modName))
            return;
        if (!Order.Contains(modName, StringComparer.OrdinalIgnoreCase))
            Order.Add(modName);

        if (enabled && !Enabled.Contains(modName, StringComparer.OrdinalIgnoreCase))
            Enabled.Add(modName);

        // Syncing moves a newly enabled mod to its Order position. For a mod new to Order, that is
        // last.
        SyncEnabledWithOrder();
    }

    /// <summary>Forgets a mod the player deleted: it leaves both lists.</summary>
    public void UnregisterMod(string modName)
    {
        if (string.IsNullOrWhiteSpace(modName))
            return;

        Order.RemoveAll(m => string.Equals(m, modName, StringComparison.OrdinalIgnoreCase));
        Enabled.RemoveAll(m => string.Equals(m, modName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes <c>loadorder.toml</c> into <paramref name="modsRoot"/>, and moves
    /// <c>enabled.txt</c> aside once its contents are there. This is the one format
    /// the launcher writes.
    /// </summary>
    public bool Write(string modsRoot, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrEmpty(modsRoot))
        {
            error = "No mods folder is configured.";
            return false;
        }

        try
        {
            // Enabled is synced before writing, so the file always lists it in Order's sequence.
            SyncEnabledWithOrder();
            Directory.CreateDirectory(modsRoot);
            StringBuilder text = new();
            text.AppendLine("# Peldelix mod load order. The FIRST entry wins conflicts.");
            text.Append("enabled = [");
            for (int i = 0; i < Enabled.Count; i++)
            {
                if (i != 0)
                    text.Append(", ");
                text.Append('"').Append(Escape(Enabled[i])).Append('"');
            }
            text.AppendLine("]");

            if (Order.Count > 0)
            {
                text.AppendLine();
                text.AppendLine("# Overall display order for all installed mods (including disabled mods):");
                text.Append("order = [");
                for (int i = 0; i < Order.Count; i++)
                {
                    if (i != 0)
                        text.Append(", ");
                    text.Append('"').Append(Escape(Order[i])).Append('"');
                }
                text.AppendLine("]");
            }

            if (Pins.Count > 0)
            {
                text.AppendLine();
                text.AppendLine("# One file, one owner — applied after the order above.");
                text.AppendLine("[pins]");
                foreach ((string path, string owner) in Pins)
                    text.Append('"').Append(Escape(path)).Append("\" = \"").Append(Escape(owner)).AppendLine("\"");
            }

            // The file is rewritten whole from these three collections. Keys and comments the
            // reader skipped are not kept.
            File.WriteAllText(Path.Combine(modsRoot, Filename), text.ToString());

            string legacy = Path.Combine(modsRoot, LegacyFilename);
            if (File.Exists(legacy))
            {
                string migrated = Path.Combine(modsRoot, MigratedLegacyFilename);
                // The delete clears an earlier migrated copy so the move cannot collide with it.
                // Deleting a missing file does not throw.
                File.Delete(migrated);
                // The legacy file is moved aside only after the TOML file was written, so a failed
                // write leaves it to be read again.
                File.Move(legacy, migrated);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads the keys this class knows from loadorder.toml: <c>enabled</c>, <c>order</c>,
    /// a <c>[pins]</c> table. Everything else in the file is skipped. A file with no
    /// <c>order</c> key is read as it was: the enabled list, top first.
    /// </summary>
    private static void ReadToml(string path, ModLoadOrder order)
    {
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception) { return; }

        bool inPins = false;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
                continue;
            if (line[0] == '[')
            {
                // Any other table header ends the pins section.
                inPins = line.StartsWith("[pins]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            // The line splits at the first '=', so a value may itself contain '='.
            int assign = line.IndexOf('=');
            if (assign < 0)
                continue;
            string key = ModWorkspace.Unquote(line[..assign].Trim());
            string value = line[(assign + 1)..].Trim();

            if (inPins)
            {
                string owner = ModWorkspace.Unquote(value);
                if (key.Length > 0 && owner.Length > 0)
                    order.Pins[Normalize(key)] = owner;
                continue;
            }

            // A mod name that is not a safe folder name can appear as a quoted string
            // on these lines. Dropping it here means it will never be turned on.
            if (key.Equals("enabled", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string name in SplitArray(value))
                    if (ModWorkspace.IsSafeModFolderName(name) && !order.Enabled.Contains(name))
                        order.Enabled.Add(name);
            }
            else if (key.Equals("order", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string name in SplitArray(value))
                    if (ModWorkspace.IsSafeModFolderName(name) && !order.Order.Contains(name))
                        order.Order.Add(name);
            }
        }

        // Without an order key, the enabled list becomes the whole order, top first.
        if (order.Order.Count == 0)
            order.Order.AddRange(order.Enabled);
        else
            order.SyncEnabledWithOrder();
    }

    /// <summary>Reads the legacy <c>enabled.txt</c> into this order's enabled list and full order.</summary>
    private static void ReadLegacy(string path, ModLoadOrder order)
    {
        if (!File.Exists(path))
            return;

        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception) { return; }

        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
                continue;
            if (ModWorkspace.IsSafeModFolderName(line) && !order.Enabled.Contains(line))
                order.Enabled.Add(line);
        }

        // Legacy files carry no separate order, so the enabled list is the order.
        if (order.Order.Count == 0)
            order.Order.AddRange(order.Enabled);
    }

    /// <summary>
    /// The contents of a TOML <c>[ … ]</c> value on one line: every quoted
    /// string between the brackets. <c>"graphics", "text/*"</c> gives both names.
    /// </summary>
    private static IEnumerable<string> SplitArray(string value)
    {
        int open = value.IndexOf('[');
        int close = value.LastIndexOf(']');
        // Without a bracket pair, the whole value is split on commas.
        string inside = open >= 0 && close > open ? value[(open + 1)..close] : value;
        foreach (string item in inside.Split(','))
        {
            string name = ModWorkspace.Unquote(item.Trim());
            if (name.Length > 0)
                yield return name;
        }
    }

    /// <summary>Escapes a string for a TOML basic string.</summary>
    private static string Escape(string value)
        => value.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// How a pin and a package entry name a file: forward slashes, no leading or
    /// trailing slash, lower-cased.
    /// </summary>
    public static string Normalize(string path)
        => path.Replace('\\', '/').Trim('/').ToLowerInvariant();
}
