namespace Peldelix.Ui;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Row-scoped pad commands - a mod's binding of a menu ROW to a button: the bound row plays
/// the named command when the button is pressed.
///
/// The bindings live in the JSON overlay of a mod file, under their own key:
///     "rowActions": {
///       "Screen names":[
///         { "button":"X", "tag":"Serial port", "command":"See serial" }
///       ]
///     }
/// </summary>
public sealed class Engine_UiRowActions
{
    public const string Section = "rowActions";

    /// <summary>
    /// The buttons a row record may bind.
    /// </summary>
    public static readonly string[] Buttons = ["X", "Y"];

    /// <summary>
    /// Menu names are case-sensitive: "Pause" and "pause" are separate menus.
    /// </summary>
    private readonly Dictionary<string, List<RowAction>> _byMenu = new (StringComparer.Ordinal);

    public int Count => _byMenu.Count;

    /// <summary>
    /// One menu's records; empty when the menu binds no rows.
    /// </summary>
    public IReadOnlyList<RowAction> For(string menu) =>
        _byMenu.TryGetValue(menu, out List<RowAction>? actions)
            ? actions
            : Array.Empty<RowAction>();

    /// <summary>
    /// Merge a JSON text's <see cref="Section"/> over the book - one call per mod file, a whole
    /// menu at a time. null or an empty list (<c>"Screen names": []</c>) DROPS a menu's bindings.
    /// <paramref name="warn"/> receives one sentence per refused entry; an absent section or an
    /// unparsable text merges nothing. Returns the number of menus changed.
    /// </summary>
    public int ApplyText(string text, string owner, Action<string> noteOwner, Action<string> warn)
    {
        JsonDocument document;

        try
        {
            // Unparsable text returns 0 without a warning.
            document = JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            return 0;
        }

        // Disposing the document invalidates every JsonElement taken from it. All reads happen
        // inside this block.
        using (document)
        {
            // A file without the section merges nothing and raises no warning.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(Section, out JsonElement section))
            {
                return 0;
            }

            if (section.ValueKind != JsonValueKind.Object)
            {
                warn($"\"{Section}\" must be an object of action lists by menu name; ignored");
                return 0;
            }

            int entries = 0;

            foreach (JsonProperty menu in section.EnumerateObject())
            {
                // Names are trimmed, so " Pause " and "Pause" address the same menu.
                string name = menu.Name.Trim();

                if (name.Length == 0)
                {
                    warn($"\"{Section}\": a menu needs a name; ignored");
                    continue;
                }

                // The owner is noted even when there was nothing to drop. The count only grows if
                // bindings were actually removed.
                if (menu.Value.ValueKind == JsonValueKind.Null ||
                    menu.Value.ValueKind == JsonValueKind.Array && menu.Value.GetArrayLength() == 0)
                {
                    noteOwner($"{Section}:{name}");

                    if (_byMenu.Remove(name))
                    {
                        entries++;
                    }

                    continue;
                }

                if (menu.Value.ValueKind != JsonValueKind.Array)
                {
                    warn($"\"{Section}\" '{name}' must be a list of {{ \"button\", \"tag\", \"command\" }}; ignored");
                    continue;
                }

                // A list replaces the menu's earlier list as a whole; records are never merged one
                // by one.
                var actions = new List<RowAction>();
                // Counts every record, refused ones included, so a warning's index matches the
                // record's position in the JSON.
                int index = 0;

                foreach (JsonElement record in menu.Value.EnumerateArray())
                {
                    if (ParseRecord(record, owner, out RowAction action, out string reason))
                    {
                        actions.Add(action);
                    }
                    else
                    {
                        warn($"\"{Section}\" '{name}'[{index}]: {reason}; ignored");
                    }

                    index++;
                }

                // When every record is refused, the earlier binding stays and the owner is not
                // noted. The count grows once per menu, not once per record.
                if (actions.Count != 0)
                {
                    noteOwner($"{Section}:{name}");
                    _byMenu[name] = actions;
                    entries++;
                }
            }

            return entries;
        }
    }

    /// <summary>
    /// Parse one record; false with a reason when it is not an object, its button is not one of
    /// <see cref="Buttons"/>, or it names no command.
    /// </summary>

    public static bool ParseRecord(JsonElement record, string owner, out RowAction action, out string error)
    {
        action = default;
        error = string.Empty;

        if (record.ValueKind != JsonValueKind.Object)
        {
            error = "must be an object { \"button\", \"tag\", \"command\" }";
            return false;
        }

        // Upper-casing accepts "x" as "X". A missing or non-string button reads as empty and is
        // refused.
        string button = Text(record, "button").ToUpperInvariant();

        if (!Buttons.Contains(button, StringComparer.Ordinal))
        {
            error = "\"button\" must be one of " + string.Join(", ", Buttons);
            return false;
        }

        string command = Text(record, "command");

        if (command.Length == 0)
        {
            error = "\"command\" names nothing";
            return false;
        }

        // The tag may be empty; only the button and the command are required.
        action = new RowAction(button, Text(record, "tag"), command, owner);
        return true;
    }

    /// <summary>
    /// A missing key, or a value that is not a string, reads as an empty string.
    /// </summary>
    private static string Text(JsonElement record, string key) =>
        record.TryGetProperty(key, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? (element.GetString() ?? string.Empty).Trim()
            : string.Empty;

    /// <summary>
    /// The section in the overlay's own shape, menus in ordinal order - an empty object when no
    /// mod binds rows.
    /// </summary>
    public string ToJson()
    {
        // Mod is not written out, so replaying this text through ApplyText attributes the records
        // to the replaying owner.
        var section = new System.Text.Json.Nodes.JsonObject();

        foreach ((string menu, IReadOnlyList<RowAction> actions) in Rows)
        {
            var list = new System.Text.Json.Nodes.JsonArray();

            foreach (RowAction action in actions)
            {
                list.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["button"] = action.Button,
                    ["tag"] = action.Tag,
                    ["command"] = action.Command,
                });
            }

            section[menu] = list;
        }

        return section.ToJsonString();
    }

    /// <summary>
    /// Sorted again on every enumeration. Ordinal order puts "Zeta" before "alpha".
    /// </summary>
    public IEnumerable<KeyValuePair<string, IReadOnlyList<RowAction>>> Rows =>
        _byMenu.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new KeyValuePair<string, IReadOnlyList<RowAction>>(pair.Key, pair.Value));

    /// <summary>
    /// One accepted row binding. Button and Command are canonical AS EXPORTED - upper-cased Button,
    /// trimmed texts - so an exported JSON replays through <see cref="ApplyText"/> unchanged.
    /// Mod is the file that supplied it.
    /// </summary>
    public readonly record struct RowAction(string Button, string Tag, string Command, string Mod);
}
