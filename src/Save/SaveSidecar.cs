using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldelix.Core;

namespace Peldelix.Save;

/// <summary>
/// The one file Peldelix adds to a save directory. The game's own save files are left as they are.
///
/// One JSON object:
///   `schema`     always "peldelix-save/1"
///   `peldelix`      Peldelix's own state — build id, write time, the player-state files it keeps
///   `mods`       the mod set the save was written under — API number, digest, and each mod's
///                name/title/version/sha256/order/flags with its records and keys — plus `held`,
///                the game records of packs that are no longer loaded
///   any other top-level key   another tool's layer: kept as raw JSON in <see cref="Layers"/> and
///                written back unchanged by <see cref="ToJson"/>.
/// </summary>
public sealed class SaveSidecar {
    public const string FileName = "peldelix_save.json";
    public const string Schema = "peldelix-save/1";

    /// <summary>Peldelix's own layer.</summary>
    public PeldelixLayer? Peldelix;

    /// <summary>What the save recorded of the mod set when it was written.</summary>
    public ModsLayer? Mods;

    /// <summary>True when the save's mod set or held packs are non-empty, or when the loaded external
    /// mods report mods for the layer this sidecar keeps under their name.</summary>
    public bool Modded => Mods is not (null or { Set.Count: 0, Held.Count: 0 })
        || Engine_TitleGame.Active.ExternalMods is { } loaded
        && Layers.TryGetValue(loaded.Layer, out string? layer)
        && loaded.ModCount(layer) != 0;

    /// <summary>Other tools' layers — unknown top-level keys, kept verbatim as raw JSON.</summary>
    public Dictionary<string, string> Layers = new(StringComparer.Ordinal);

    /// <summary>The player-state files Peldelix keeps in a save: the per-save player store and its
    /// binary blobs.</summary>
    public static readonly string[] PlayerStateFiles = ["peldelix_player.txt", "peldelix_blob_*.bin"];

    public sealed class PeldelixLayer {
        public string Build = string.Empty;
        public string Written = string.Empty;
        /// <summary>
        /// A copy of the static array, so editing one sidecar's list never changes the defaults.
        /// </summary>
        public List<string> PlayerState = new(PlayerStateFiles);
    }

    public sealed class ModEntry {
        public int Order;
        public bool Native, Session;
        public string Name = string.Empty, Title = string.Empty, Version = string.Empty, Sha256 = string.Empty;
        public List<uint> Records = [];     // the records this pack edits
        public List<string> Keys = [];

        /// <summary>
        /// Falls back to Name when there is no title, and omits the space when there is no version.
        /// Title "", Name "foo", Version "1.2" gives "foo 1.2".
        /// </summary>
        public string Label => (Title.Length == 0 ? Name : Title) + (Version.Length == 0 ? string.Empty : " " + Version);
    }

    /// <summary>One uninstalled pack's game records: its inventory nodes, the modifier subtrees of
    /// the records it had worn, the equipped melee/ranged record ids, and the hero's values per
    /// service.</summary>
    public sealed class HeldRecords {
        public string Title = string.Empty, Version = string.Empty;    // as recorded — display only
        public List<SaveNode> Inventory = [];
        public List<(uint Record, SaveNode Modifier)> Worn = [];        // worn records' modifier subtrees
        public uint Melee, Ranged;                                      // equipped record ids
        public Dictionary<string, Dictionary<string, string>> Player = new(StringComparer.Ordinal); // service => its values
        /// <summary>
        /// Title and Version are display only and do not count towards emptiness.
        /// </summary>
        public bool IsEmpty => Inventory.Count == 0 && Worn.Count == 0 && Melee == 0 && Ranged == 0 && Player.Count == 0;
    }

    /// <summary>The <c>mods</c> layer: the API number and digest the save was made under, the mod set,
    /// and the held records of packs that are no longer loaded.</summary>
    public sealed class ModsLayer {
        public int Api;
        public string Digest = string.Empty;
        public List<ModEntry> Set = [];
        /// <summary>Records of packs that are no longer loaded, per pack name.</summary>
        public Dictionary<string, HeldRecords> Held = new(StringComparer.OrdinalIgnoreCase); // pack name => its game records
        /// <summary>
        /// Returns the first entry whose name matches case-insensitively, or null.
        /// </summary>
        public ModEntry? Find(string name) => Set.Find(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public static string PathFor(string saveDirectory) => Path.Combine(saveDirectory, FileName);

    // -- read / write ------------------------------------------------------------------------

    /// <summary>No sidecar or an unreadable one is the same thing to a caller: an empty sidecar.</summary>
    public static SaveSidecar Read(string saveDirectory) {
        string path = PathFor(saveDirectory);
        // A missing file and an unreadable one both give an empty sidecar. Parse signals a
        // non-object root with InvalidDataException, which is in the caught set.
        try { return File.Exists(path) ? Parse(File.ReadAllBytes(path)) : new SaveSidecar(); }
        catch (Exception e) when (e is IOException or JsonException or InvalidDataException
                                   or UnauthorizedAccessException or FormatException)
        { return new SaveSidecar(); }
    }

    /// <summary>Through a temp file, so a write killed mid-way never leaves a half-document
    /// in place of the sidecar. The unknown layers survive through <see cref="Layers"/>.</summary>
    public void Write(string saveDirectory) {
        string path = PathFor(saveDirectory);
        string temp = path + ".tmp";
        // The bytes go to a fixed temp name first; a stale temp file from an earlier killed write
        // is simply overwritten here.
        File.WriteAllBytes(temp, ToJson());
        // The overwriting move swaps the finished file in, so readers see either the old sidecar
        // or the new one.
        File.Move(temp, path, true);
    }

    // -- the wire format ----------------------------------------------------------------------

    /// <summary>Serialised with <see cref="Utf8JsonWriter"/> directly; unknown layers are written back
    /// as their raw JSON.</summary>
    public byte[] ToJson() {
        using var stream = new MemoryStream();
        // The writer sits in its own using block so it is disposed, and so flushed, before the
        // stream is copied out below; without that, ToArray could miss the buffered tail of the
        // document.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true })) {
            writer.WriteStartObject();
            // The schema is always written as this build's constant, whatever the parsed file
            // said.
            writer.WriteString("schema", Schema);

            if (Peldelix is { } peldelix) {
                writer.WriteStartObject("peldelix");
                writer.WriteString("build", peldelix.Build);
                writer.WriteString("written", peldelix.Written);
                writer.WriteStartArray("player_state");
                foreach (string entry in peldelix.PlayerState) writer.WriteStringValue(entry);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            if (Mods is { } mods) {
                writer.WriteStartObject("mods");
                writer.WriteNumber("api", mods.Api);
                writer.WriteString("digest", mods.Digest);
                writer.WriteStartArray("set");
                foreach (var mod in mods.Set) {
                    writer.WriteStartObject();
                    writer.WriteString("name", mod.Name);
                    writer.WriteString("title", mod.Title);
                    writer.WriteString("version", mod.Version);
                    writer.WriteString("sha256", mod.Sha256);
                    writer.WriteNumber("order", mod.Order);
                    writer.WriteBoolean("native", mod.Native);
                    writer.WriteBoolean("session", mod.Session);
                    writer.WriteStartArray("records");
                    // Record ids are stored as fixed-width hex strings, so 42 is written as
                    // "0x0000002A".
                    foreach (uint record in mod.Records) writer.WriteStringValue(Hex(record));
                    writer.WriteEndArray();
                    writer.WriteStartArray("keys");
                    foreach (string key in mod.Keys) writer.WriteStringValue(key);
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteStartObject("held");
                foreach (var (name, held) in mods.Held) {
                    writer.WriteStartObject(name);
                    writer.WriteString("title", held.Title);
                    writer.WriteString("version", held.Version);
                    writer.WriteStartArray("inventory");
                    foreach (var node in held.Inventory) WriteNode(writer, node);
                    writer.WriteEndArray();
                    writer.WriteStartArray("worn");
                    foreach (var (record, modifier) in held.Worn) {
                        writer.WriteStartObject();
                        writer.WriteString("record", Hex(record));
                        writer.WritePropertyName("modifier"); WriteNode(writer, modifier);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                    writer.WriteString("melee", Hex(held.Melee));
                    writer.WriteString("ranged", Hex(held.Ranged));
                    writer.WriteStartObject("player");
                    foreach (var (service, values) in held.Player) {
                        writer.WriteStartObject(service);
                        foreach (var (key, value) in values) writer.WriteString(key, value);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
                writer.WriteEndObject();
            }

            // Parse never stores "schema", "peldelix" or "mods" here, so as long as callers keep to
            // that, no top-level key is written twice.
            foreach (var (name, raw) in Layers) {
                writer.WritePropertyName(name);
                writer.WriteRawValue(raw);
            }
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    public static SaveSidecar Parse(byte[] json) {
        var save = new SaveSidecar();
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // The root must be an object, because layers are read by property name.
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("sidecar is not an object");

        if (root.TryGetProperty("peldelix", out var peldelix) && peldelix.ValueKind == JsonValueKind.Object) {
            var layer = new PeldelixLayer { Build = Str(peldelix, "build"), Written = Str(peldelix, "written") };
            if (peldelix.TryGetProperty("player_state", out var array) && array.ValueKind == JsonValueKind.Array) {
                layer.PlayerState.Clear();
                // A present player_state array replaces the default list, and an empty array
                // leaves it empty; an absent one keeps PlayerStateFiles.
                foreach (var entry in array.EnumerateArray()) layer.PlayerState.Add(entry.GetString() ?? string.Empty);
            }
            save.Peldelix = layer;
        }

        if (root.TryGetProperty("mods", out var mods) && mods.ValueKind == JsonValueKind.Object) {
            var layer = new ModsLayer { Api = Int(mods, "api"), Digest = Str(mods, "digest") };
            if (mods.TryGetProperty("set", out var set) && set.ValueKind == JsonValueKind.Array)
                foreach (var mod in set.EnumerateArray()) {
                    var entry = new ModEntry {
                        Name = Str(mod, "name"), Title = Str(mod, "title"), Version = Str(mod, "version"),
                        Sha256 = Str(mod, "sha256"), Order = Int(mod, "order"),
                        Native = Bool(mod, "native"), Session = Bool(mod, "session"),
                    };
                    if (mod.TryGetProperty("records", out var recordIds) && recordIds.ValueKind == JsonValueKind.Array)
                        foreach (var id in recordIds.EnumerateArray()) entry.Records.Add(ParseHex(id.GetString()));
                    if (mod.TryGetProperty("keys", out var keys) && keys.ValueKind == JsonValueKind.Array)
                        foreach (var key in keys.EnumerateArray()) entry.Keys.Add(key.GetString() ?? string.Empty);
                    // Unnamed entries are dropped because Find and the held map work by name.
                    if (entry.Name.Length > 0) layer.Set.Add(entry);
                }
            // The held packs, per pack name
            if (mods.TryGetProperty("held", out var held) && held.ValueKind == JsonValueKind.Object)
                foreach (var mine in held.EnumerateObject()) {
                    // A missing or unparsable melee or ranged id reads as 0, the same value an
                    // empty slot is written with.
                    var records = new HeldRecords { Title = Str(mine.Value, "title"), Version = Str(mine.Value, "version"),
                                                    Melee = ParseHex(Str(mine.Value, "melee")),
                                                    Ranged = ParseHex(Str(mine.Value, "ranged")) };
                    if (mine.Value.TryGetProperty("inventory", out var nodes) && nodes.ValueKind == JsonValueKind.Array)
                        foreach (var node in nodes.EnumerateArray()) records.Inventory.Add(ReadNode(node));
                    if (mine.Value.TryGetProperty("worn", out var worn) && worn.ValueKind == JsonValueKind.Array)
                        foreach (var edit in worn.EnumerateArray()) {
                            // A worn entry without a modifier is skipped, and its record id goes
                            // with it.
                            if (edit.TryGetProperty("modifier", out var modifier))
                                records.Worn.Add((ParseHex(Str(edit, "record")), ReadNode(modifier)));
                        }
                    if (mine.Value.TryGetProperty("player", out var player) && player.ValueKind == JsonValueKind.Object)
                        foreach (var service in player.EnumerateObject()) {
                            var values = new Dictionary<string, string>(StringComparer.Ordinal);
                            foreach (var kv in service.Value.EnumerateObject()) values[kv.Name] = kv.Value.GetString() ?? string.Empty;
                            records.Player[service.Name] = values;
                        }
                    // Held names compare case-insensitively, so "Pack" and "pack" in one file
                    // collapse into one entry and the later one wins.
                    layer.Held[mine.Name] = records;
                }
            save.Mods = layer;
        }

        // Only keys Peldelix does not own become layers. A "peldelix" or "mods" key that is not an
        // object is neither parsed nor kept, so it is gone after the next write.
        foreach (var prop in root.EnumerateObject())
            if (prop.Name is not ("schema" or "peldelix" or "mods"))
                save.Layers[prop.Name] = prop.Value.GetRawText();
        return save;
    }

    /// <summary>A node as <c>n</c> (name), <c>a</c> (attributes as [name, value] pairs), <c>t</c>/<c>ta</c>
    /// (text and its position) and <c>c</c> (children); each value is tagged with its type.</summary>
    public static void WriteNode(Utf8JsonWriter w, SaveNode node) {
        w.WriteStartObject();
        w.WriteString("n", node.Name);
        if (node.Attributes.Count > 0) {
            w.WriteStartArray("a");
            foreach (var (name, value) in node.Attributes) {
                w.WriteStartArray(); w.WriteStringValue(name); WriteValue(w, value); w.WriteEndArray();
            }
            w.WriteEndArray();
        }
        // The text position is written only together with text; on reading, ta is read only when t
        // is present, otherwise TextAt keeps its default.
        if (node.Text is { } text) { w.WritePropertyName("t"); WriteValue(w, text); w.WriteNumber("ta", node.TextAt); }
        if (node.Children.Count > 0) {
            w.WriteStartArray("c");
            foreach (var child in node.Children) WriteNode(w, child);
            w.WriteEndArray();
        }
        w.WriteEndObject();
    }

    static void WriteValue(Utf8JsonWriter w, object value) {
        w.WriteStartObject();
        switch (value) {
            case string s: w.WriteString("s", s); break;
            case uint u:   w.WriteNumber("u", u); break;
            case int i:    w.WriteNumber("i", i); break;
            // A float is stored as its 32-bit pattern rather than as a JSON number, so the exact
            // value comes back, including NaN and negative zero; 1.0f is written as "fb":
            // 1065353216.
            case float f:  w.WriteNumber("fb", BitConverter.SingleToUInt32Bits(f)); break; // no round-trip loss
            case bool b:   w.WriteBoolean("b", b); break;
            // Any other value type aborts the whole serialisation; since Write builds the bytes
            // before touching disk, the existing sidecar stays as it was.
            default: throw new InvalidDataException($"save value of type {value.GetType().Name}");
        }
        w.WriteEndObject();
    }

    public static SaveNode ReadNode(JsonElement e) {
        var node = new SaveNode(Str(e, "n"));
        if (e.TryGetProperty("a", out var attributes) && attributes.ValueKind == JsonValueKind.Array)
            foreach (var attribute in attributes.EnumerateArray()) {
                // Anything that is not a two-element [name, value] pair is skipped rather than
                // failing the read.
                if (attribute.ValueKind != JsonValueKind.Array || attribute.GetArrayLength() != 2) continue;
                node.Attributes.Add((attribute[0].GetString() ?? string.Empty, ReadValue(attribute[1])));
            }
        if (e.TryGetProperty("t", out var text)) { node.Text = ReadValue(text); node.TextAt = Int(e, "ta"); }
        if (e.TryGetProperty("c", out var children) && children.ValueKind == JsonValueKind.Array)
            foreach (var child in children.EnumerateArray()) node.Children.Add(ReadNode(child));
        return node;
    }

    static object ReadValue(JsonElement e) {
        // The type tags are tried in this order, so an object carrying several tags takes the
        // first that matches.
        if (e.TryGetProperty("s", out var s))  return s.GetString() ?? string.Empty;
        if (e.TryGetProperty("u", out var u))  return u.GetUInt32();
        if (e.TryGetProperty("i", out var i))  return i.GetInt32();
        if (e.TryGetProperty("fb", out var f)) return BitConverter.UInt32BitsToSingle(f.GetUInt32());
        if (e.TryGetProperty("b", out var b))  return b.GetBoolean();
        throw new InvalidDataException("save value without a type");
    }

    // -- small wire helpers --------------------------------------------------------------------

    public static string Hex(uint id) => "0x" + id.ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts ids with or without the prefix, in either case: "0x1F" and "1f" both give 31. Empty,
    /// null or unparsable text gives 0.
    /// </summary>
    public static uint ParseHex(string? text) =>
        string.IsNullOrEmpty(text) ? 0 :
        uint.TryParse(text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : text,
                      NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint id) ? id : 0;

    static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// A missing field, a non-number, or a number outside the int range all read as 0.
    /// </summary>
    static int Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : 0;

    /// <summary>
    /// Only the JSON literal true counts; the string "true" reads as false.
    /// </summary>
    static bool Bool(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>UTC time in ISO 8601, for the <c>written</c> field.</summary>
    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    // ========================================================================================
    // The per-save player store (peldelix_player.txt): `key=value` lines and `#` comments.
    // ========================================================================================

    /// <summary>The store's lines in order, keys exactly as written; empty lines, comments and
    /// lines without a key are skipped.</summary>
    public static List<(string Key, string Value)> ParsePlayerStore(string text) {
        var list = new List<(string, string)>();
        foreach (var line in text.Split('\n')) {
            // Splitting on '\n' and trimming '\r' reads both LF and CRLF files.
            string trimmed = line.TrimEnd('\r');
            int eq = trimmed.IndexOf('=');
            // eq > 0 drops lines that start with '=' and lines with no '='. '#' marks a comment
            // only in the first column. Keys and values are not trimmed.
            if (trimmed.Length > 0 && trimmed[0] != '#' && eq > 0)
                list.Add((trimmed[..eq], trimmed[(eq + 1)..]));
        }
        return list;
    }

    /// <summary>The store's text: a header comment, then the lines, each ending "\n".</summary>
    public static string PlayerStoreText(IEnumerable<(string Key, string Text)> lines) {
        // The header starts with '#', so ParsePlayerStore skips it when the file is read back.
        var text = new StringBuilder("# Peldelix: this save's hero's mod values (peldelix_mod_player_*), key=value\n");
        // For a line to read back unchanged, keys must contain no '=' or '\n', and values no '\n'.
        foreach (var (key, value) in lines) text.Append(key).Append('=').Append(value).Append('\n');
        return text.ToString();
    }
}
