using System.Text;

namespace Peldelix.Equipment;

/// <summary>
/// Display names for indexed items, plus the text they are searched by and the file names and tooltips
/// built from them.
/// </summary>
public static class Engine_ItemNames
{
    /// <summary>The game's fallback filler — never a name to display.</summary>
    public const string Placeholder = "Place text here...";

    /// <summary>Item display name: a curated name, or the text for the record's name tag when that text
    /// differs from the game's own, falling back to the record label.</summary>
    public static string DisplayNameOf(ItemDetail detail)
    {
        // The curated name is looked up by record hash first, then by definition hash when that is
        // set.
        bool hasCurated = Engine_RecordNameCatalog.TryGetCuratedNodeName(detail.RecordHash, out var curated)
            || (detail.DefinitionHash != 0
                && Engine_RecordNameCatalog.TryGetCuratedNodeName(detail.DefinitionHash, out curated));

        if (detail.NameTag != 0
            && Gdb.Engine_BnkTextBankLoader.TryLookup(detail.NameTag, out var tagged)
            && !Engine_RecordNameCatalog.IsGenericPlaceholderName(tagged))
        {
            // An edited tag text wins over the curated name; otherwise the curated name is used.
            if (hasCurated
                && !(Gdb.Engine_BnkTextBankLoader.TryLookupVanilla(detail.NameTag, out var vanilla)
                     && !string.Equals(tagged, vanilla, System.StringComparison.Ordinal)))
                return curated;
            return tagged;
        }

        if (hasCurated)
            return curated;

        // The record label is the last resort when there is no usable tag text and no curated
        // name.
        return detail.Label;
    }

    /// <summary>Item description via the detail record's desc tag, or empty if unset.</summary>
    public static string DescriptionOf(ItemDetail detail)
    {
        if (detail.DescTag == 0 || !Gdb.Engine_BnkTextBankLoader.TryLookup(detail.DescTag, out var text))
            return string.Empty;
        return text;
    }

    /// <summary>The game's own name for this item, bypassing every player-facing override.</summary>
    public static string VanillaDisplayNameOf(ItemDetail detail)
    {
        // Unlike DisplayNameOf, a curated name here always beats the tag text.
        if (Engine_RecordNameCatalog.TryGetCuratedNodeName(detail.RecordHash, out var curated)
            || (detail.DefinitionHash != 0
                && Engine_RecordNameCatalog.TryGetCuratedNodeName(detail.DefinitionHash, out curated)))
            return curated;

        if (detail.NameTag != 0
            && Gdb.Engine_BnkTextBankLoader.TryLookupVanilla(detail.NameTag, out var tagged)
            && !Engine_RecordNameCatalog.IsGenericPlaceholderName(tagged))
            return tagged;

        return detail.Label;
    }

    public static string VanillaDescriptionOf(ItemDetail detail)
    {
        if (detail.DescTag == 0
            || !Gdb.Engine_BnkTextBankLoader.TryLookupVanilla(detail.DescTag, out var text))
            return string.Empty;
        return text;
    }

    /// <summary>Text an item can be searched by — its internal name, label, display name and model
    /// paths, normalised.</summary>
    public static string SearchTextOf(ItemDetail detail, bool female)
    {
        var sb = new StringBuilder();
        // Fields are space-separated so that a match never spans the end of one field and the
        // start of the next.
        sb.Append(detail.InternalName).Append(' ');
        sb.Append(detail.Label).Append(' ');
        sb.Append(DisplayNameOf(detail)).Append(' ');
        sb.Append(detail.ModelPath).Append(' ');
        // The female flag picks which worn model path is searchable.
        sb.Append(female ? detail.FemaleWornModelPath : detail.WornModelPath);
        return Normalise(sb.ToString());
    }

    /// <summary>
    /// ContainsAny compares ordinally, so needles must already be lowercase with forward slashes to
    /// match text normalised here.
    /// </summary>
    public static string Normalise(string text)
        => text.Replace('\\', '/').ToLowerInvariant();

    public static bool ContainsAny(string text, params string[] needles)
    {
        foreach (string n in needles)
            if (text.Contains(n, System.StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>Extracted item files are named <c>Name [hash].item</c> — human-readable, yet keyed by the
    /// record hash so two same-named records never collide. The name is sanitised into a safe FAT/NTFS path
    /// component: letters, digits, spaces, apostrophes, hyphens and underscores are kept; anything else
    /// (slashes, colons, quotes…) becomes an underscore.</summary>
    public static string FileNameOf(string name, uint recordHash, string extension)
    {
        var sb = new StringBuilder(name.Length + 12);
        foreach (char c in name)
            sb.Append(char.IsLetterOrDigit(c) || c == ' ' || c == '\'' || c == '-' || c == '_' ? c : '_');

        string safe = sb.ToString().Trim();
        // A name that sanitises to nothing or only spaces still yields a usable leaf.
        if (safe.Length == 0) safe = "item";

        // TryGet matches leaves against this exact text, so changing the format breaks lookups of
        // previously produced paths.
        return $"{safe} [{recordHash:X8}]{extension}";
    }

    public static string LeafOf(string path)
    {
        if (path.Length == 0) return string.Empty;
        string p = path.Replace('\\', '/');
        int slash = p.LastIndexOf('/');
        return slash >= 0 ? p[(slash + 1)..] : p;
    }

    /// <summary>Human-readable summary for the item tooltip.</summary>
    public static string FormatTooltip(ItemDetail detail, string? categoryOrFamily = null, string? extraPath = null)
    {
        var sb = new StringBuilder();

        string name = DisplayNameOf(detail);
        sb.AppendLine(name);

        if (!string.IsNullOrWhiteSpace(categoryOrFamily))
            sb.Append("Category: ").AppendLine(categoryOrFamily);

        if (detail.WeaponType != 0)
            sb.Append("Type: ").AppendLine(Engine_WeaponKinds.DescribeType(detail.WeaponType));

        if (detail.Rating > 0)
            sb.Append("Tier / Rating: ").AppendLine(Engine_EquipmentScene.DescribeRating(detail.Rating));

        // A negative price falls back to money. When both are negative, no value line is written.
        if (detail.BasePrice >= 0)
            sb.Append("Price: ").AppendFormat("{0:N0} Gold", detail.BasePrice).AppendLine();
        else if (detail.Money >= 0)
            sb.Append("Value: ").AppendFormat("{0:N0} Gold", detail.Money).AppendLine();

        if (detail.AugmentSlots > 0 || detail.Augments.Count > 0)
        {
            // Named augments take precedence. The empty-slot count is shown only when no augments
            // are listed.
            if (detail.Augments.Count > 0)
                sb.Append("Augments: ").AppendLine(string.Join(", ", detail.Augments));
            else
                sb.Append("Augment Slots: ").Append(detail.AugmentSlots).AppendLine(" (Empty)");
        }

        // Model line precedence: caller-supplied path, then the record's model path, then a
        // no-mesh note.
        string modelLabel = !string.IsNullOrWhiteSpace(extraPath) ? extraPath
                          : detail.ModelPath.Length > 0 ? detail.ModelPath
                          : "No 3D mesh";
        sb.Append("Model: ").AppendLine(modelLabel);

        sb.AppendFormat("Record: 0x{0:X8}", detail.RecordHash).AppendLine();

        string description = DescriptionOf(detail);
        if (!string.IsNullOrWhiteSpace(description))
        {
            sb.AppendLine();
            sb.Append(description);
        }

        // Drops the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
