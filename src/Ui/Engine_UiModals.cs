using System.Text;
using System.Text.Json;

// Modal confirmations the host resolves on its own: which input code confirms, cancels
// or takes the alternate option of each modal, for every screen or for one screen only.
// Mods patch the table through a "modals" section of their JSON.

namespace Peldelix.Ui;

/// <summary>Modal index and template lookup with title/profile patch support.</summary>
public sealed class Engine_UiModals
{
    public const string Section = "modals";

    /// <summary>The shipped modals.</summary>
    public static IReadOnlyList<Engine_UiModalTemplate> Shipped()
    {
        // Every shipped key is distinct, so no row here overwrites another when the constructor
        // loads them. The two modal 0 message rows are screen rows, keyed "0@22" and "0@28".
        return
        [
            Query(2, 46, 47), Query(15, 46, 47), Query(17, 46, 47), Query(19, 46, 47),
            Query(23, 46, 47), Query(24, 46, 47), Query(25, 46, 47), Query(29, 46, 47),
            Query(30, 46, 47), Query(31, 46, 47), Query(32, 46, 47), Query(33, 46, 47),
            Query(34, 46, 47), Query(3, 46, 47), Query(4, 46, 47), Query(5, 46, 47),
            Query(6, 46, 47), Query(8, 46, 47), Query(9, 46, 47), Query(10, 46, 47),
            Query(11, 46, 47), Query(26, 36, 37), Query(27, 36, 37), Query(28, 36, 37),
            Query(44, 36, 37), Query(13, 39, 37), Query(20, 36, null, 75),
            Dismiss(0, 36, 22), Dismiss(0, 46, 28), Dismiss(1, 36), Dismiss(12, 36),
            Dismiss(16, 36), Dismiss(18, 36), Dismiss(21, 36), Dismiss(22, 36),
            Dismiss(38, 36),
        ];
    }

    private static Engine_UiModalTemplate Query(uint id, uint confirm, uint? cancel, uint? alternate = null) =>
        new() { ModalId = id, Confirm = confirm, Cancel = cancel, Alternate = alternate };

    /// <summary>
    /// A screen id of uint.MaxValue means the row applies on every screen. Query rows are always of
    /// this kind.
    /// </summary>
    private static Engine_UiModalTemplate Dismiss(uint id, uint code, uint screenId = uint.MaxValue) =>
        new() { ModalId = id, ScreenId = screenId, Confirm = code, Dismissal = true };

    /// <summary>The key for one table row: the modal alone, or the modal id and the
    /// screen id together for a pair of different boxes.</summary>
    public static string KeyOf(Engine_UiModalTemplate modal)
    {
        // For example, modal 15 on every screen keys as "15", and modal 0 on screen 22 keys as
        // "0@22".
        return modal.ScreenId == uint.MaxValue
            ? modal.ModalId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : modal.ModalId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "@" +
              modal.ScreenId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Parses a key; false when the text isn't one.</summary>
    public static bool TryParseKey(string key, out uint modalId, out uint screenId)
    {
        // A key without '@' reads as a row for every screen. NumberStyles.None refuses signs and
        // spaces, so "-1", "+5" and " 5" fail, and so do "5@" and "5@1@2".
        screenId = uint.MaxValue;
        int at = key.IndexOf('@');
        if (!uint.TryParse(at < 0 ? key : key[..at], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out modalId)) return false;
        // A screen part of uint.MaxValue is refused because it would give the row for every screen
        // a second key.
        return at < 0 || (uint.TryParse(key[(at + 1)..], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out screenId) && screenId != uint.MaxValue);
    }

    /// <summary>The table in effect — the host's own until a mod changes it.</summary>
    private readonly Dictionary<string, Engine_UiModalTemplate> _rows = new(StringComparer.Ordinal);

    public Engine_UiModals()
    {
        // Later rows with an equal key would overwrite earlier ones.
        foreach (var modal in Shipped()) _rows[KeyOf(modal)] = modal;
    }

    public int Count => _rows.Count;

    /// <summary>The table in effect, sorted by key so the set is the same every run.</summary>
    public IEnumerable<KeyValuePair<string, Engine_UiModalTemplate>> Rows =>
        _rows.OrderBy(pair => pair.Key, StringComparer.Ordinal);

    /// <summary>The modal a box over this screen for this modal id resolves through, or null.</summary>
    public Engine_UiModalTemplate Find(uint modalId, uint screenId, bool dismissal)
    {
        // A screen row is returned as soon as it is found. A row for every screen is kept only as
        // the fallback. Asking with uint.MaxValue as the screen finds only rows for every screen.
        // Query and message rows for one modal id never match each other.
        Engine_UiModalTemplate? global = null;
        foreach (var modal in _rows.Values)
        {
            if (modal.ModalId != modalId || modal.Dismissal != dismissal) continue;
            if (modal.ScreenId == screenId && screenId != uint.MaxValue) return modal;
            if (modal.ScreenId == uint.MaxValue) global = modal;   // a screen row wins over it
        }

        return global;
    }

    /// <summary>Patches the table from a mod's modal.json text; records for rows the host
    /// doesn't have are added. Null removes the row. Returns the number applied.</summary>
    public int ApplyText(string text, Action<string> noteOwner, Action<string> warn)
    {
        JsonDocument doc;
        // Text that is not valid JSON applies nothing and gives no warning.
        try { doc = JsonDocument.Parse(text); }
        catch (JsonException) { return 0; }

        using (doc)
        {
            // A file without a "modals" section is passed over silently.
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty(Section, out var section)) return 0;
            if (section.ValueKind != JsonValueKind.Object)
            {
                warn("\"modals\" must be an object of modal records by key; ignored");
                return 0;
            }

            int applied = 0;
            foreach (var entry in section.EnumerateObject())
            {
                if (!TryParseKey(entry.Name, out _, out _))
                {
                    warn($"modal '{entry.Name}' is not a key: \"<modal id>\" or \"<modal id>@<screen id>\"; ignored");
                    continue;
                }

                // The row is matched by the key text exactly as written. The owner is noted even
                // when no row is removed, but only an actual removal counts as applied.
                if (entry.Value.ValueKind == JsonValueKind.Null)
                {
                    noteOwner("modal:" + entry.Name);
                    if (_rows.Remove(entry.Name)) applied++;
                    continue;
                }

                var parsed = ParseRecord(entry.Name, entry.Value, out var error);
                if (parsed is null) { warn($"modal '{entry.Name}': {error}; ignored"); continue; }
                noteOwner("modal:" + entry.Name);
                // The record replaces the whole row. When a key appears twice, or is patched again
                // by a later file, the last record wins.
                _rows[entry.Name] = parsed;
                applied++;
            }

            return applied;
        }
    }

    /// <summary>One record as a table cell; null on an invalid one. Invalid codes are
    /// refused; a message box takes no cancel or alternate code.</summary>
    public static Engine_UiModalTemplate? ParseRecord(string key, JsonElement record, out string error)
    {
        error = string.Empty;
        if (!TryParseKey(key, out uint modalId, out uint screenId))
        {
            error = "the key is not \"<modal id>\" or \"<modal id>@<screen id>\"";
            return null;
        }

        if (record.ValueKind != JsonValueKind.Object)
        {
            error = "must be an object { \"kind\", \"confirm\", \"cancel\" } or null";
            return null;
        }

        // A missing or non-string "kind" reads as "query". Case and surrounding spaces are
        // ignored.
        string kind = record.TryGetProperty("kind", out var kindElement) && kindElement.ValueKind == JsonValueKind.String
            ? (kindElement.GetString() ?? string.Empty).Trim().ToLowerInvariant() : "query";
        if (kind != "query" && kind != "message")
        {
            error = "'" + kind + "' is not a modal kind: query or message";
            return null;
        }

        if (Code(record, "confirm") is not { } confirm)
        {
            error = "\"confirm\" must be an input code (a whole number 0 or above)";
            return null;
        }

        uint? cancel = null;
        // A "cancel" that is explicitly null is treated the same as one that is absent.
        if (record.TryGetProperty("cancel", out var c) && c.ValueKind != JsonValueKind.Null)
        {
            if (kind == "message") { error = "a message box has one dismiss code; \"cancel\" belongs to a query"; return null; }
            if (Code(record, "cancel") is not { } code) { error = "\"cancel\" must be an input code or null"; return null; }
            cancel = code;
        }

        uint? alternate = null;
        if (record.TryGetProperty("alternate", out var x) && x.ValueKind != JsonValueKind.Null)
        {
            if (kind == "message") { error = "a message box has one dismiss code; \"alternate\" belongs to a query"; return null; }
            if (Code(record, "alternate") is not { } code) { error = "\"alternate\" must be an input code or null"; return null; }
            alternate = code;
        }

        return new Engine_UiModalTemplate
        {
            ModalId = modalId, ScreenId = screenId, Confirm = confirm, Cancel = cancel, Alternate = alternate,
            Dismissal = kind == "message",
        };
    }

    private static uint? Code(JsonElement record, string key)
    {
        // The number is read as a double, so 3.0 is taken as 3. Values such as 3.5, -1, 4294967296
        // and "3" are refused. The range check keeps the uint cast exact.
        return record.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number &&
               value.TryGetDouble(out double code) && code >= 0 && code <= uint.MaxValue && code == Math.Floor(code)
            ? (uint)code
            : null;
    }

    /// <summary>This table as it stands — every row, sorted by key, as JSON.</summary>
    public string ToJson()
    {
        // The writer is disposed before ToArray so its buffered bytes reach the stream. The output
        // has no "modals" wrapper, and the screen id exists only in the key.
        using var stream = new MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            foreach (var (key, row) in Rows)
            {
                writer.WriteStartObject(key);
                writer.WriteString("kind", row.Dismissal ? "message" : "query");
                writer.WriteNumber("confirm", row.Confirm);
                // A null code is left out, and ParseRecord reads a missing code back as null.
                if (row.Cancel is { } cancel) writer.WriteNumber("cancel", cancel);
                if (row.Alternate is { } alternate) writer.WriteNumber("alternate", alternate);
                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
