/*
 * Checks a mod's files against the rules the game's loaders apply, and returns each problem as a
 * ModIssue with a pointer and an error-or-warning flag. KindOf maps a normalized path to a kind,
 * and Validate uses that kind to pick a checker. mod.toml is read line by line, several kinds go
 * to runtime parsers whose issues are copied over, and the rest are parsed as JSON and walked by a
 * Check method. Each Check method writes into one Doc, which holds the file's path and issue list
 * and offers typed readers that report a wrong value as they read it. ValidateSource and
 * ValidateOverlays run Validate over every file of a package or folder, add TitleIssues for the
 * target title, and finish with TextKeys, which needs the texts collected during that same pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Peldelix.Mods
{
    /// <summary>
    /// Says what a mod's file will be read as and what is wrong with it, with the words the game's readers would reject
    /// it with. Paths nothing enforces are not judged.
    /// </summary>
    public static class ModValidate
    {
        /// <summary>
        /// These kind strings stand for families of paths. The exact-name kinds are returned as the
        /// normalized path itself, so Validate compares a kind against both these constants and
        /// literal file names.
        /// </summary>
        public const string SpellsKind = "spells/*.json";
        public const string FxEffectsKind = "fx/effects/*.json";
        public const string GdbRowsKind = "*.gdb.csv";
        /// <summary>
        /// This is the normalized path of the English text table. ValidateSource keeps its text so
        /// that TextKeys can look up which {keys} have rows.
        /// </summary>
        public const string EnglishTable = "language/en-uk/text/book.babel.csv";

        /// <summary>
        /// Reads an action's <c>touch</c>: <c>true</c>/<c>false</c>, the pill's text, or a record naming its <c>pill</c>
        /// (or <c>label</c>, which reads as one too) and <c>caption</c> plus a <c>when</c> condition. Returns whether it
        /// gives the action a pill.
        /// </summary>
        static bool CheckInputTouch(Doc doc, JsonElement touch, string at)
        {
            // The returned value feeds CheckInput's binding count. Only true, non-blank text, or a
            // record with a non-blank pill counts as a binding; any other JSON kind reaches the
            // default branch, gets an error and counts as nothing.
            switch (touch.ValueKind)
            {
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.String:
                    // Blank text is a warning rather than an error. The value is well-formed but
                    // yields no pill, so the caller gets false.
                    if (touch.GetString()!.Trim().Length == 0)
                    {
                        doc.Warn(at, "an empty pill text gives no pill");
                        return false;
                    }
                    return true;
                case JsonValueKind.Object:
                    // Unknown or repeated keys in the record are only warned about, and the checks
                    // below still run on it.
                    doc.Keys(touch, at, InputTouchKeys);
                    // "pill" is tried first. "label" is used only when pill is absent or not text,
                    // because strict Text returns null in both cases. For example, { "label":
                    // "Jump" } gives the pill "Jump".
                    var pill = (doc.Text(touch, "pill", at, strict: true) ?? doc.Text(touch, "label", at, strict: true) ?? string.Empty).Trim();
                    var caption = (doc.Text(touch, "caption", at, strict: true) ?? string.Empty).Trim();
                    // "when" is read only so that a non-text value is reported; its content is not
                    // checked here.
                    doc.Text(touch, "when", at, strict: true);
                    // A caption alone passes without an error, but the method still returns false
                    // for it, because only a pill makes the action count as bound.
                    if (pill.Length == 0 && caption.Length == 0)
                        doc.Error(at, "names neither a \"pill\" nor a \"caption\"; ignored");
                    return pill.Length != 0;
                default:
                    doc.Error(at, "must be true, a pill's text or { \"pill\", \"caption\", \"when\" }; ignored");
                    return false;
            }
        }
        /// <summary>
        /// These are the keys a touch record may carry; anything else gets an unknown-key warning
        /// with a suggestion from Doc.Keys.
        /// </summary>
        static readonly string[] InputTouchKeys = { "pill", "label", "caption", "when" };

        /// <summary>
        /// The kind of a package path, or empty when nothing enforces it. Spells sit directly in <c>spells/</c>:
        /// a spell is one file.
        /// </summary>
        public static string KindOf(string path)
        {
            // Normalizing first makes every comparison below case-insensitive and slash-agnostic.
            // For example, "Files\UI\HUD.json" becomes "ui/hud.json" and matches its case.
            var p = Normalize(path);
            switch (p)
            {
                // Fixed names are returned as themselves, so Validate's later tests compare
                // against these same literal strings.
                case "settings.json": case "settings.ui.json": case "input.json": case "fx/recipes.json":
                case "ui/hud.json": case "morphs.json": case "models.json": case "ui/templates.json":
                case "ui/abilities.json": case "ui/spellwheel.json": case "morph_targets.json": case "mod.toml":
                    return p;
                default:
                    // The effect-file test runs before the suffix tests, so a path it accepts is
                    // an effects kind whatever its ending.
                    if (Peldelix.Fx.Engine_FxModEffects.IsEffectFile(p, out _)) return FxEffectsKind;
                    // Row overlays may sit at any depth, unlike spells below: "data/x.gdb.csv"
                    // qualifies.
                    if (p.EndsWith(".gdb.csv", StringComparison.Ordinal)) return GdbRowsKind;
                    // A spell path needs a non-empty name and no further slash after "spells/".
                    // "spells/fire.json" qualifies. "spells/a/b.json" fails the slash test, and
                    // "spells/.json" fails the length test because 12 is not above 7 + 5.
                    return p.StartsWith("spells/", StringComparison.Ordinal)
                        && p.EndsWith(".json", StringComparison.Ordinal)
                        && p.Length > "spells/".Length + ".json".Length
                        && p.IndexOf('/', "spells/".Length) < 0
                        ? SpellsKind
                        : string.Empty;
            }
        }

        /// <summary>
        /// A package's own names for its files — <c>files/spells/x.json</c> — set down beside the same files loose. The
        /// validator works in one language (the game's asset paths), so it is put back before anything is asked:
        /// <c>files/spells/x.json</c> is the file <c>spells/x.json</c>, refused the same way a loose one is.
        /// </summary>
        public static string Normalize(string path)
        {
            // Backslashes become slashes, outer slashes are trimmed and the whole path is
            // lowercased. For example, "\Files\Spells\X.json" gives "files/spells/x.json" before
            // the prefix test below.
            var p = path.Replace('\\', '/').Trim('/').ToLowerInvariant();
            // Only one leading "files/" is removed, so "files/files/a.json" comes back as
            // "files/a.json".
            return p.StartsWith("files/", StringComparison.Ordinal) ? p.Substring("files/".Length) : p;
        }

        /// <summary>
        /// Every problem in one file's text, as the path the game reads it by. Paths of no known kind are <i>not</i>
        /// errors: say nothing rather than guess.
        /// </summary>
        public static IReadOnlyList<ModIssue> Validate(string path, string text)
        {
            // The kind decides every branch below. A path without one returns an empty list
            // without the text being looked at.
            var kind = KindOf(path);
            if (kind.Length == 0) return Array.Empty<ModIssue>();
            // Issues carry the normalized path, so a package's "files/..." name and the loose name
            // report the same way.
            var doc = new Doc(Normalize(path));

            // The mark is tested once here because each branch treats it differently: an error for
            // mod.toml, a warning for JSON, and nothing for row overlays, which get the text
            // unchanged.
            var bom = text.Length != 0 && text[0] == '\uFEFF';
            if (kind == "mod.toml")
            {
                // The mark is stripped after it is reported, so the manifest's first line is still
                // checked as a key.
                if (bom) { doc.Error(string.Empty, "the file starts with a byte-order mark, which becomes part of the first key; save it as UTF-8 without a BOM"); text = text.Substring(1); }
                CheckManifest(doc, text);
                return doc.Issues;
            }
            if (kind == GdbRowsKind)
            {
                // Each overlay error reads "<where>: <what>".
                foreach (var error in Peldelix.Gdb.GdbCsvOverlay.Parse(text, (Peldelix.Gdb.GdbMulti?)null).Errors)
                {
                    // The message is split at the first colon only. "row 3: bad value: x" gives
                    // the pointer "row 3" and the message "bad value: x". A message with no colon,
                    // or with a leading colon, keeps an empty pointer and its whole text.
                    var sep = error.IndexOf(':');
                    doc.Error(sep > 0 ? error.Substring(0, sep) : string.Empty, sep > 0 ? error.Substring(sep + 1).Trim() : error);
                }
                return doc.Issues;
            }
            // Everything below is JSON. A byte-order mark is invisible in the editor, so say so.
            if (bom) { doc.Warn(string.Empty, "the file starts with a UTF-8 byte-order mark; save it without one (Godot's JSON reader is not guaranteed to skip it)"); text = text.Substring(1); }
            if (kind == "morphs.json")
            {
                // The parse is the game's own.
                var morphIssues = new List<Peldelix.Hero.ModMorphIssue>();
                // An empty string is passed as the first argument. Issues come back through the
                // list and keep their own pointer and error flag.
                Peldelix.Hero.Engine_ModMorphs.Parse(string.Empty, text, morphIssues);
                foreach (var issue in morphIssues)
                    { if (issue.Error) doc.Error(issue.Pointer, issue.Message); else doc.Warn(issue.Pointer, issue.Message); }
                return doc.Issues;
            }
            if (kind == "morph_targets.json")
            {
                // Parsed with the runtime's own reader; every issue is an error.
                var targetIssues = new List<string>();
                // The parse result is not used; only the collected messages matter. Each one gets
                // an empty pointer, since the reader supplies none.
                ModMeshOverlays.ParseTargets(text, targetIssues);
                foreach (var issue in targetIssues) doc.Error(string.Empty, issue);
                return doc.Issues;
            }
            if (kind == "models.json")
            {
                // Parsed with the runtime's own reader; every issue is an error.
                var modelIssues = new List<string>();
                // This is handled the same way as morph targets: the parse result is dropped, and
                // each message becomes an error at the file's root.
                ModMeshOverlays.ParseModels(text, modelIssues);
                foreach (var issue in modelIssues) doc.Error(string.Empty, issue);
                return doc.Issues;
            }
            if (kind == FxEffectsKind)
            {
                // The parse is the composer's: what the editor rejects is what the import would skip.
                var effectIssues = new List<Peldelix.Fx.Engine_FxEffectJson.Issue>();
                // The parse result is discarded. Error or Warn is chosen for each issue from its
                // own flag.
                Peldelix.Fx.Engine_FxEffectJson.Parse(text, effectIssues);
                foreach (var issue in effectIssues)
                    { if (issue.Error) doc.Error(issue.Pointer, issue.Message); else doc.Warn(issue.Pointer, issue.Message); }
                return doc.Issues;
            }
            var lenient = kind == SpellsKind; // spell files may carry comments and trailing commas
            JsonDocument parsed;
            try
            {
                // Every JSON kind except spells gets strict options, so a comment or a trailing
                // comma in settings.json is reported as invalid JSON through NotJson.
                parsed = JsonDocument.Parse(text, new JsonDocumentOptions
                {
                    AllowTrailingCommas = lenient,
                    CommentHandling = lenient ? JsonCommentHandling.Skip : JsonCommentHandling.Disallow,
                });
            }
            catch (JsonException ex) { doc.Error(string.Empty, NotJson(ex, lenient)); return doc.Issues; }
            // The document is disposed once the checker returns, and every JsonElement the
            // checkers use is read inside this block.
            using (parsed)
            {
                var root = parsed.RootElement;
                // Each checker receives the root even when it is not an object, and each decides
                // how to report that case.
                switch (kind)
                {
                    case "settings.json": CheckSettings(doc, root); break;
                    case "settings.ui.json": CheckSettingsUi(doc, root); break;
                    case "input.json": CheckInput(doc, root); break;
                    case SpellsKind: CheckSpell(doc, root); break;
                    case "fx/recipes.json": CheckRecipes(doc, root); break;
                    case "ui/hud.json": CheckHud(doc, root); break;
                    case "ui/templates.json": CheckTemplates(doc, root); break;
                    case "ui/spellwheel.json": CheckSpellWheel(doc, root); break;
                    case "ui/abilities.json": CheckAbilities(doc, root); break;
                }
            }
            return doc.Issues;
        }

        static string NotJson(JsonException exception, bool lenient)
        {
            var message = exception.Message;
            // The reader's own message carries a recovery lecture ("Change the reader options.", "Path: $" and
            // "LineNumber: 0 | BytePositionInLine: 8.") — noise the editor's popup does not need; cut it off.
            foreach (var noise in new[] { " Change the reader options.", " Path:", " LineNumber:" })
            {
                // The test is cut > 0, not cut >= 0, so a message that starts with the noise is
                // kept rather than emptied. Each later search works on the already shortened text.
                var cut = message.IndexOf(noise, StringComparison.Ordinal);
                if (cut > 0) message = message.Substring(0, cut);
            }
            var at = exception.LineNumber is { } line ? $" at line {line + 1}, column {exception.BytePositionInLine + 1}" : string.Empty;
            // The closing hint is added only for strict files, since lenient spell files do accept
            // comments and trailing commas.
            return "not valid JSON" + at + ": " + message.Trim() + (lenient ? string.Empty : " (Godot's JSON reader takes no comments and no trailing commas)");
        }

        static void CheckSettings(Doc doc, JsonElement root)
        {
            // A root that is not an object stops the check here. Doc.Object has already reported
            // it, with the value's kind appended.
            if (!doc.Object(root, string.Empty, "must be a JSON object of settings: { \"<mod>\": { \"<name>\": 1.5 } } or { \"<mod>.<name>\": 1.5 }; the file is ignored"))
                return;
            // This set holds full setting names seen so far. It is shared by both spellings, so a
            // duplicate is caught whichever form comes first.
            var folded = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                var at = ModValidate.At(string.Empty, property.Name);
                // An object value is a mod's group of settings. Any other value is a setting
                // already named in full by its key.
                if (property.Value.ValueKind == JsonValueKind.Object)
                {
                    // An empty group is only a warning, because it sets nothing but breaks
                    // nothing.
                    if (!property.Value.EnumerateObject().Any()) doc.Warn(at, "states no settings");
                    foreach (var row in property.Value.EnumerateObject())
                        SettingValue(doc, ModValidate.At(at, row.Name), $"{property.Name}.{row.Name}", row.Value, folded);
                }
                else SettingValue(doc, at, property.Name, property.Value, folded);
            }
        }

        static void SettingValue(Doc doc, string at, string key, JsonElement value, HashSet<string> folded)
        {
            // The name is blank once spaces and dots are removed. For example, a top-level ""
            // holding { "": 1 } folds to "." and is warned about.
            if (key.Trim().Trim('.').Length == 0) doc.Warn(at, "a setting with no name");
            // Nested and dotted keys fold into one name; the last occurrence is read.
            if (!folded.Add(key)) doc.Warn(at, $"'{key}' is stated twice (a nested and a dotted key fold to the same name); the last one is read");
            // Numbers and booleans pass silently. A numeric string such as "1.5", parsed with
            // invariant culture, is only a warning. An object or any other text is an error.
            switch (value.ValueKind)
            {
                case JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False: break;
                case JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out _):
                    doc.Warn(at, "a number written as text; write it without quotes");
                    break;
                // An object here sits at a third level, since CheckSettings has already unwrapped
                // one level for the mod name.
                case JsonValueKind.Object: doc.Error(at, "settings nest one level only (<mod>.<name>); this one is ignored"); break;
                default: doc.Error(at, $"must be a number, not {Describe(value)}; the setting is ignored"); break;
            }
        }

        static void CheckSettingsUi(Doc doc, JsonElement root)
        {
            // Rows are keyed by setting name, and repeated names are warned about before any row
            // is checked.
            if (!doc.Object(root, string.Empty, "must be a JSON object of rows keyed by setting name; the file is ignored")) return;
            doc.DuplicateKeys(root, string.Empty);
            foreach (var entry in root.EnumerateObject())
            {
                var at = ModValidate.At(string.Empty, entry.Name);
                // A row that is not an object is skipped after its error, so none of its fields
                // are examined.
                if (!doc.Object(entry.Value, at, "must be an object { \"label\", \"type\", \"min\", \"max\", \"step\", \"description\" }; the row is built from the value alone")) continue;
                var row = entry.Value;
                doc.Keys(row, at, SettingsUiRowKeys);
                doc.Text(row, "label", at, strict: true);
                doc.Text(row, "description", at, strict: true);
                // The type is trimmed and lowercased before the test, so "Choice " counts as a
                // choice. A blank or absent type stays empty and takes the slider checks below
                // without an error.
                var type = (doc.Text(row, "type", at, strict: true) ?? string.Empty).Trim().ToLowerInvariant();
                if (type.Length != 0 && Array.IndexOf(SettingsUiTypes, type) < 0) doc.Error(ModValidate.At(at, "type"), $"'{type}' is not a row type: slider, toggle or choice (it is drawn as a slider)");
                // A choice row is checked through its options. The numeric range keys get only one
                // warning there.
                if (type == "choice")
                {
                    ChoiceOptions(doc, row, at);
                    if (row.Has("min") || row.Has("max") || row.Has("step")) doc.Warn(at, "a choice steps through its options; min, max and step are ignored");
                }
                else
                {
                    // Outside a choice, options are warned about and their content is not
                    // examined.
                    if (row.Has("options")) doc.Warn(ModValidate.At(at, "options"), "read only for \"type\": \"choice\"; ignored");
                    // Each strict Number call reports a non-number and returns null, and a null
                    // value skips the comparisons below.
                    var min = doc.Number(row, "min", at, strict: true);
                    var max = doc.Number(row, "max", at, strict: true);
                    var step = doc.Number(row, "step", at, strict: true);
                    // A toggle still has its numbers type-checked above, then gets one warning if
                    // any range key is present.
                    if (type == "toggle" && (row.Has("min") || row.Has("max") || row.Has("step"))) doc.Warn(at, "a toggle steps 0 and 1; min, max and step are ignored");
                    // Equal ends are reported too: min 2 with max 2 warns, and the message cites
                    // min as "2".
                    if (min is { } least && max is { } most && most <= least) doc.Warn(ModValidate.At(at, "max"), $"must be above min ({Format(least)}); the page widens the range itself");
                    // Zero is included, so step 0 warns the same way as a negative step.
                    if (step is { } by && by <= 0) doc.Warn(ModValidate.At(at, "step"), "must be above 0; the page steps a twentieth of the range instead");
                }
            }
        }

        static void ChoiceOptions(Doc doc, JsonElement row, string at)
        {
            // A missing or non-list options value ends the check with one error. A present
            // non-list value has also had its own error from Doc.Array.
            if (doc.Array(row, "options", at) is not { } options)
            { doc.Error(at, "a choice needs \"options\": [{ \"value\": 0, \"label\": \"…\" }, …]; without them the row is a slider"); return; }
            var index = 0;
            var usable = 0;
            // Option values are compared as doubles, so 1, 1.0 and true collide, because true
            // reads as 1 and false as 0.
            var values = new HashSet<double>();
            foreach (var option in options.EnumerateArray())
            {
                // Pointers read like speed.options[2]. The index counts every item, skipped ones
                // included.
                var optionAt = ModValidate.At(ModValidate.At(at, "options"), index++);
                if (!doc.Object(option, optionAt, "must be an object { \"value\", \"label\" }; skipped")) continue;
                doc.Keys(option, optionAt, SettingsUiOptionKeys);
                // An option without a numeric or boolean value is skipped and does not count
                // towards usable.
                if (!option.TryGetProperty("value", out var number) || number.ValueKind is not (JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False))
                { doc.Error(ModValidate.At(optionAt, "value"), "must be a number (the setting's value for this option); the option is skipped"); continue; }
                var value = number.ValueKind == JsonValueKind.Number ? number.GetDouble() : number.ValueKind == JsonValueKind.True ? 1 : 0;
                if (!values.Add(value)) doc.Warn(ModValidate.At(optionAt, "value"), $"a second option with the value {Format(value)}; the first is shown for it");
                // A missing label is only a warning. An option with a value but no label still
                // counts as usable.
                if (doc.Text(option, "label", optionAt, strict: true) == null) doc.Warn(optionAt, "no \"label\"; the option is captioned by its number");
                usable++;
            }
            // This error is also reached when the list is empty or every item was skipped.
            if (usable == 0) doc.Error(ModValidate.At(at, "options"), "no usable option; the row is a slider");
        }

        static void CheckInput(Doc doc, JsonElement root)
        {
            // The file is one object of actions. Repeated action names are warned about before any
            // action is checked.
            if (!doc.Object(root, string.Empty, "must be a JSON object of actions keyed by name; the file is ignored")) return;
            doc.DuplicateKeys(root, string.Empty);
            foreach (var action in root.EnumerateObject())
            {
                var at = ModValidate.At(string.Empty, action.Name);
                // A blank action name is reported, and its row is not examined at all.
                if (action.Name.Trim().Length == 0) doc.Error(at, "an action needs a name; ignored");
                else if (!doc.Object(action.Value, at, "must be a binding object { \"keys\", \"buttons\", \"axis\", \"label\" }; the action is ignored")) continue;
                else
                {
                    var row = action.Value;
                    doc.Keys(row, at, InputKeys);
                    doc.Text(row, "label", at, strict: true);
                    // This counts the ways the action can fire. Each source below adds to it, and
                    // a final count of zero triggers the error at the end.
                    var bindings = 0;
                    // With single set, "keys" may be one string or a list. Blank names do not
                    // count, so ["", " "] adds nothing.
                    if (doc.TextList(row, "keys", at, single: true, strict: true) is { } keys) bindings += keys.Count(name => name.Trim().Length != 0);
                    if (doc.TextList(row, "buttons", at, single: true, strict: true) is { } buttons)
                    {
                        // When buttons is one string, the pointer has no index, because there is
                        // no list to point into.
                        var spelled = row.GetProperty("buttons").ValueKind == JsonValueKind.String;
                        for (var i = 0; i < buttons.Count; i++)
                        {
                            var name = buttons[i].Trim();
                            if (name.Length == 0) continue;
                            var pointer = spelled ? ModValidate.At(at, "buttons") : ModValidate.At(ModValidate.At(at, "buttons"), i);
                            // The letters pads print (A, Y, LT…) or a JoyButton name behind them.
                            if (IsPadName(name, PadAliases, JoyButtonNames, out var numeric)) bindings++;
                            else doc.Error(pointer, $"'{name}' is not a pad button: A, B, X, Y, LB, RB, L3, R3, LT, RT, Start, Back, or a Godot JoyButton name (DpadUp, Guide, Paddle1...); ignored");
                            // A numeric name such as "3" counts as a binding above and also gets
                            // this warning. A negative number fails IsPadName and is reported as
                            // an error instead.
                            if (numeric) doc.Warn(pointer, $"a button by number ({name}); name it (A, B, X, Y, LB, RB, LT, RT, Start, Back...)");
                        }
                    }
                    // A blank axis is ignored silently; it is neither counted nor reported.
                    if (doc.Text(row, "axis", at, strict: true) is { } raw && raw.Trim().Length != 0)
                    {
                        var axis = raw.Trim();
                        // Only the first character can be a sign, so "-LeftY" is checked as
                        // "LeftY". A lone "+" leaves an empty name, which fails the test below.
                        var sign = axis[0];
                        if (sign == '+' || sign == '-') axis = axis.Substring(1); // a sign picks the axis's direction
                        // No aliases are passed for axes, so only the JoyAxis names or a
                        // non-negative whole number match.
                        if (IsPadName(axis, Array.Empty<string>(), JoyAxisNames, out var numeric)) bindings++;
                        else doc.Error(ModValidate.At(at, "axis"), $"'{raw}' is not a pad axis: LeftX, LeftY, RightX, RightY, TriggerLeft or TriggerRight, optionally signed (+LeftY, -LeftY); ignored");
                        if (numeric) doc.Warn(ModValidate.At(at, "axis"), $"an axis by number ({axis}); name it (LeftX, LeftY, RightX, RightY...)");
                    }
                    // LT/RT/LB/RB or a key name.
                    if (doc.Text(row, "chord", at, strict: true) is { } chord && chord.Trim().Length != 0)
                    {
                        var modifier = chord.Trim();
                        // The chord is an error only when it is none of the four modifiers and
                        // also contains whitespace. Any other single word is taken as a key name
                        // and not checked further. The zero-binding test below sees only the keys,
                        // buttons and axis counted so far.
                        if (!ChordModifiers.Contains(modifier, StringComparer.OrdinalIgnoreCase) && modifier.Any(char.IsWhiteSpace))
                            doc.Error(ModValidate.At(at, "chord"), $"'{chord}' is neither LT, RT, LB, RB nor a key name; the chord is ignored");
                        else if (bindings == 0)
                            doc.Warn(ModValidate.At(at, "chord"), "a chord on an action that binds nothing never fires");
                    }
                    // Wheel entries: true, false or an entry name.
                    if (row.Has("wheel") && row.GetProperty("wheel").ValueKind is not (JsonValueKind.String or JsonValueKind.True or JsonValueKind.False))
                        doc.Error(ModValidate.At(at, "wheel"), "not true, false or a string; the action stays off the controller's wheel");
                    else if (row.Has("wheel") && row.GetProperty("wheel") is { ValueKind: JsonValueKind.True or JsonValueKind.String } wheel && (wheel.ValueKind == JsonValueKind.True || wheel.GetString()!.Trim().Length != 0))
                        bindings++;
                    // "wheel_icon" is only type-checked; it never counts as a binding.
                    doc.Text(row, "wheel_icon", at, strict: true);
                    // "touch": the phone pad's pill and caption; true, false or the record itself.
                    if (row.Has("touch") && CheckInputTouch(doc, row.GetProperty("touch"), ModValidate.At(at, "touch")))
                        bindings++;

                    // This runs after every source has had its chance. An action whose only source
                    // is { "touch": { "caption": "Hold" } } ends at zero, because a caption gives
                    // no pill.
                    if (bindings == 0) doc.Error(at, "binds no key, button or axis (nor a touch pill or wheel entry); the action is ignored");
                }
            }
        }

        // The letters pads print, and the Godot JoyButton and JoyAxis names.
        static readonly string[] PadAliases = { "a", "b", "x", "y", "lb", "rb", "l3", "r3", "start", "back", "select", "lt", "rt", "triggerleft", "triggerright" };
        /// <summary>
        /// IsPadName matches these names case-insensitively, so "dpadup" and "DpadUp" both pass.
        /// </summary>
        static readonly string[] JoyButtonNames = { "A", "B", "X", "Y", "Back", "Guide", "Start", "LeftStick", "RightStick", "LeftShoulder", "RightShoulder", "DpadUp", "DpadDown", "DpadLeft", "DpadRight", "Misc1", "Misc2", "Misc3", "Misc4", "Misc5", "Misc6", "Paddle1", "Paddle2", "Paddle3", "Paddle4", "Touchpad", "SdlMax", "Max" };
        /// <summary>
        /// This axis list is searched after any leading sign has been removed.
        /// </summary>
        static readonly string[] JoyAxisNames = { "LeftX", "LeftY", "RightX", "RightY", "TriggerLeft", "TriggerRight", "SdlMax", "Max" };
        /// <summary>
        /// These are compared case-insensitively against the trimmed chord.
        /// </summary>
        static readonly string[] ChordModifiers = { "LT", "RT", "LB", "RB" };

        /// <summary>
        /// <paramref name="aliases"/> and <paramref name="names"/>, compared case-insensitively; otherwise a non-negative
        /// whole number, which <paramref name="numeric"/> reports.
        /// </summary>
        static bool IsPadName(string name, string[] aliases, string[] names, out bool numeric)
        {
            // numeric is reset first, so a name match always returns with it false.
            numeric = false;
            // Aliases and names are both searched case-insensitively, and a match is never
            // reported as numeric.
            if (aliases.Contains(name, StringComparer.OrdinalIgnoreCase) || names.Contains(name, StringComparer.OrdinalIgnoreCase)) return true;
            // Integer style allows surrounding whitespace and a sign, but index >= 0 rejects
            // negatives. "3" is numeric; "-1" and "3.0" are not.
            numeric = int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) && index >= 0;
            return numeric;
        }

        /// <summary>
        /// These are the allowed keys for each record kind. Doc.Keys warns about anything outside
        /// them and may suggest the nearest one.
        /// </summary>
        static readonly string[] SettingsUiRowKeys = { "label", "description", "type", "min", "max", "step", "options" };
        static readonly string[] SettingsUiTypes = { "slider", "toggle", "choice" };
        static readonly string[] SettingsUiOptionKeys = { "value", "label" };
        static readonly string[] InputKeys = { "label", "keys", "buttons", "axis", "chord", "touch", "wheel", "wheel_icon" };

        /// <summary>
        /// These are the top-level keys of a spell file.
        /// </summary>
        static readonly string[] SpellKeys = { "replaces", "name", "description", "icon", "card", "damage", "look", "on_cast", "on_hit" };

        static void CheckSpell(Doc doc, JsonElement root)
        {
            // A spell file that is not an object stops here with one error.
            if (!doc.Object(root, string.Empty, "the file is not a JSON object; the spell is refused")) return;
            doc.Keys(root, string.Empty, SpellKeys);
            // The type names are joined once, for use in the messages below.
            var types = string.Join(", ", ModSpells.TypeNames);
            // The pointer is the bare key, because the spell's root has an empty pointer.
            if (!root.TryGetProperty("replaces", out var replaces)) doc.Error("replaces", $"\"replaces\" is required: one of {types} or 0..7; the spell is refused");
            else
            {
                // Text is resolved as written. Any other value is resolved from its raw JSON, so
                // the number 3 tries "3" and true tries "true".
                var spoken = replaces.ValueKind == JsonValueKind.String ? replaces.GetString() ?? string.Empty : replaces.GetRawText();
                if (!ModSpells.TryResolveType(spoken, out _)) doc.Error("replaces", $"'{spoken}' is not a spell type; the binary has exactly {types} (0..7); the spell is refused");
            }
            // These keys are only type-checked as text; their values are not looked up.
            foreach (var key in new[] { "name", "description", "icon", "card", "on_cast", "on_hit" }) doc.Text(root, key, string.Empty, strict: true);
            // The short-circuit means a non-number damage is reported without GetDouble being
            // called. Zero is allowed.
            if (root.TryGetProperty("damage", out var damage) && (damage.ValueKind != JsonValueKind.Number || damage.GetDouble() < 0)) doc.Error("damage", "must be a number at least 0 (a multiplier on every hit of the type); the spell is refused");
            // The look is a recipe body checked under the spell rules, so it may carry "seconds"
            // and has no id of its own.
            if (root.TryGetProperty("look", out var look) && doc.Object(look, "look", "must be an object: one fx recipe body; the spell is refused"))
                CheckRecipe(doc, look, "look", spellLook: true);
        }

        static readonly string[] RecipeFileKeys = { "recipes" };
        static readonly string[] RecipeKeys = { "id", "when", "equals", "base", "tint", "intensity", "size", "attach", "anchor", "light", "pieces", "with", "withRadius", "everyNode", "entities" };
        /// <summary>
        /// A spell's look accepts every recipe key plus "seconds".
        /// </summary>
        static readonly string[] SpellLookKeys = RecipeKeys.Append("seconds").ToArray();
        static readonly string[] AttachKeys = { "effect", "scale", "count", "radius", "height", "turnsPerSecond", "intensity", "stack", "stackStep", "stagger", "tint", "radiusStep", "scaleStep", "fadeIn" };
        static readonly string[] LightKeys = { "color", "energy", "range", "height", "flicker" };
        static readonly string[] PieceKeys = { "kind", "texture", "color", "colorEnd", "height", "radius", "radiusTop", "rate", "speed", "size", "sizeEnd", "count", "period", "width", "mesh", "tilt", "intensity", "blend" };
        /// <summary>
        /// Kinds are compared case-sensitively with Array.IndexOf, so "Ring" is not a piece kind.
        /// </summary>
        static readonly string[] PieceKinds = { "embers", "arcs", "ring", "blades" };
        static readonly string[] Blends = { "add", "mix" };

        static void CheckRecipes(Doc doc, JsonElement root)
        {
            // Three shapes fail the same way: a non-object root, a missing "recipes" key, or
            // recipes that is not a list.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("recipes", out var recipes) || recipes.ValueKind != JsonValueKind.Array)
            { doc.Error(string.Empty, "must be an object with a \"recipes\" array; the file is ignored"); return; }
            doc.Keys(root, string.Empty, RecipeFileKeys);
            // These are the recipe ids seen in this file, compared case-sensitively. A repeated id
            // is a warning, because the later entry is the one kept.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var index = 0;
            foreach (var recipe in recipes.EnumerateArray())
            {
                // Pointers look like recipes[0].base, built from the item's position in the list.
                var at = $"recipes[{index++}]";
                if (!doc.Object(recipe, at, "must be an object; skipped")) continue;
                var id = CheckRecipe(doc, recipe, at, spellLook: false);
                // A missing or empty id skips the duplicate test, since CheckRecipe has already
                // reported it.
                if (id is { Length: > 0 } && !ids.Add(id)) doc.Warn(ModValidate.At(at, "id"), $"a second recipe '{id}' in this file; the later one replaces the earlier");
            }
        }

        /// <summary>Returns the recipe's id (null for a spell's look).</summary>
        static string? CheckRecipe(Doc doc, JsonElement recipe, string at, bool spellLook)
        {
            // A spell look and a file recipe differ only in their allowed keys and in the id and
            // trigger rules just below. Every field check after that is shared.
            doc.Keys(recipe, at, spellLook ? SpellLookKeys : RecipeKeys);
            string? id = null;
            if (spellLook)
            {
                // In a look, id and when are warned about rather than checked, since the spell
                // supplies them.
                foreach (var key in new[] { "id", "when" }) if (recipe.Has(key)) doc.Warn(ModValidate.At(at, key), "filled in from the spell (its look key); ignored");
                // seconds must be a JSON number. A value under 0.1, such as 0.05, is warned about
                // as held at 0.1.
                if (doc.Number(recipe, "seconds", at, strict: true) is { } seconds && seconds < 0.1) doc.Warn(ModValidate.At(at, "seconds"), "below 0.1; the look is held 0.1 s");
            }
            else
            {
                // This is non-strict text, so a numeric id is read as its raw text with a warning.
                id = doc.Text(recipe, "id", at, required: true);
                // when may be one string or a list of strings.
                var whens = doc.TextOrList(recipe, "when", at);
                // A recipe needs a trigger: a non-empty when list or a non-empty with. For
                // example, when: [] with no with is an error.
                if ((whens == null || whens.Count == 0) && (doc.Text(recipe, "with", at) ?? string.Empty).Length == 0)
                    doc.Error(at, "needs \"when\" (the mod values that switch it on) or \"with\" (an effect the mod plays per cast); skipped");
            }
            doc.Number(recipe, "equals", at, strict: true);
            doc.Number(recipe, "intensity", at, strict: true);
            doc.Number(recipe, "size", at, strict: true);
            // withRadius may be 0. A negative value is an error, because min is given without
            // clamps.
            doc.Number(recipe, "withRadius", at, strict: true, min: 0);
            doc.Flag(recipe, "everyNode", at);
            var bases = doc.TextList(recipe, "base", at);
            // A list holding only empty names counts as no base, and a missing base reaches this
            // test as null.
            if (bases == null || bases.All(name => name.Length == 0)) doc.Error(ModValidate.At(at, "base"), "\"base\" must name at least one effect (the live effects the recipe dresses); skipped");
            doc.TextList(recipe, "anchor", at);
            doc.TextList(recipe, "entities", at);
            // tint takes three numbers; a fourth or more is a warning, not an error.
            doc.Vector(recipe, "tint", at, 3, 3, extraIgnored: true);

            if (doc.Array(recipe, "attach", at) is { } attach)
            {
                var i = 0;
                foreach (var entry in attach.EnumerateArray())
                {
                    var a = ModValidate.At(ModValidate.At(at, "attach"), i++);
                    if (!doc.Object(entry, a, "must be an object; skipped")) continue;
                    doc.Keys(entry, a, AttachKeys);
                    doc.Text(entry, "effect", a, required: true);
                    foreach (var number in new[] { "scale", "radius", "height", "turnsPerSecond", "intensity", "stackStep", "stagger", "radiusStep", "scaleStep", "fadeIn" })
                        doc.Number(entry, number, a, strict: true);
                    // count must be 0 or more and stack 1 or more. A fraction in either is a
                    // warning stating the truncated value, e.g. 2.5 is read as 2.
                    doc.Number(entry, "count", a, strict: true, min: 0, integer: true);
                    doc.Number(entry, "stack", a, strict: true, min: 1, integer: true);
                    doc.Vector(entry, "tint", a, 3, 3, extraIgnored: true);
                }
            }
            if (recipe.Has("light"))
            {
                var light = recipe.GetProperty("light");
                var lightAt = ModValidate.At(at, "light");
                // light is checked only when it is an object. A non-object value gets its error
                // and no field checks.
                if (doc.Object(light, lightAt, "must be an object { \"color\", \"energy\", \"range\", \"height\", \"flicker\" }; ignored"))
                {
                    doc.Keys(light, lightAt, LightKeys);
                    doc.Vector(light, "color", lightAt, 3, 3, extraIgnored: true);
                    // energy, range and flicker reject negatives with an error; height may be any
                    // number.
                    doc.Number(light, "energy", lightAt, strict: true, min: 0);
                    doc.Number(light, "range", lightAt, strict: true, min: 0);
                    doc.Number(light, "height", lightAt, strict: true);
                    doc.Number(light, "flicker", lightAt, strict: true, min: 0);
                }
            }
            if (doc.Array(recipe, "pieces", at) is { } pieces)
            {
                var i = 0;
                foreach (var piece in pieces.EnumerateArray())
                {
                    var pieceAt = ModValidate.At(ModValidate.At(at, "pieces"), i++);
                    if (!doc.Object(piece, pieceAt, "must be an object; skipped")) continue;
                    doc.Keys(piece, pieceAt, PieceKeys);
                    // kind is required. A stated unknown kind is an error that names the four
                    // kinds.
                    var kind = doc.Text(piece, "kind", pieceAt, required: true) ?? string.Empty;
                    if (kind.Length != 0 && Array.IndexOf(PieceKinds, kind) < 0) doc.Error(ModValidate.At(pieceAt, "kind"), $"'{kind}' is not a piece kind: {string.Join(", ", PieceKinds)}; the piece is not built");
                    doc.Text(piece, "texture", pieceAt); doc.Text(piece, "mesh", pieceAt);
                    // An absent blend reads as empty and passes; only a stated unknown blend is an
                    // error.
                    var blend = doc.Text(piece, "blend", pieceAt) ?? string.Empty;
                    if (blend.Length != 0 && Array.IndexOf(Blends, blend) < 0) doc.Error(ModValidate.At(pieceAt, "blend"), $"'{blend}' is not a blend: add (lights the scene up) or mix (covers it); drawn as add");
                    // Piece colours take three or four numbers, so alpha is optional. Extra
                    // numbers are warned about.
                    doc.Vector(piece, "color", pieceAt, 3, 4, extraIgnored: true);
                    doc.Vector(piece, "colorEnd", pieceAt, 3, 4, extraIgnored: true);
                    foreach (var number in new[] { "height", "radius", "radiusTop", "rate", "speed", "size", "sizeEnd", "period", "width", "tilt", "intensity" })
                        doc.Number(piece, number, pieceAt, strict: true);
                    doc.Number(piece, "count", pieceAt, strict: true, min: 0, integer: true);
                }
            }
            // This is null for a spell look. Otherwise it is whatever Text returned, which may be
            // empty or null.
            return id;
        }

        static readonly string[] HudKeys = { "hide", "pieces", "clones", "scale", "layout", "groups" };
        /// <summary>
        /// These are the keys a HUD piece may carry across all its kinds. Which of them each kind
        /// reads is checked in CheckHudPiece.
        /// </summary>
        static readonly string[] HudPieceKeys = { "id", "kind", "anchor", "offset", "size", "value", "max", "fill", "back", "texture", "follow", "followElement", "widthFrom", "widthPerUnit", "minWidth", "maxWidth", "chip", "border", "borderWidth", "corner", "textures", "index", "text", "format", "colour", "align", "region", "each", "tint", "group", "outline", "outlineWidth", "shadow", "shadowOffset", "touch" };
        /// <summary>
        /// Only text pieces read these keys. A non-text piece gets a warning for each one present.
        /// </summary>
        static readonly string[] HudTextKeys = { "text", "format", "colour", "align", "outline", "outlineWidth", "shadow", "shadowOffset" };
        static readonly string[] HudGroupKeys = { "anchor", "pivot", "scale", "offset", "touchScale" };
        static readonly string[] HudLayoutEntryKeys = { "anchor", "offset", "art", "value", "driven", "placed" };
        static readonly string[] HudCloneKeys = { "id", "of", "offset", "hue", "hueElements", "icon", "values", "bars", "slides" };
        static readonly string[] HudIconKeys = { "element", "textures" };
        static readonly string[] HudPieceKinds = { "meter", "panel", "picture", "text" };

        static void CheckHud(Doc doc, JsonElement root)
        {
            // A HUD file that is not an object stops here.
            if (!doc.Object(root, string.Empty, "must be a JSON object; the file is ignored")) return;
            doc.Keys(root, string.Empty, HudKeys);
            // Each hidden id is checked as a widget name, with a pointer such as hide[2].
            var hidden = doc.TextList(root, "hide", string.Empty);
            if (hidden != null)
                for (var i = 0; i < hidden.Count; i++)
                    UnknownWidget(doc, ModValidate.At("hide", i), hidden[i]);
            // Ids under layout and scale are checked as widget names before either block's own
            // shape is checked, so an object block gets both kinds of check.
            foreach (var section in new[] { "layout", "scale" })
                if (root.Has(section) && root.GetProperty(section).ValueKind == JsonValueKind.Object)
                    foreach (var id in root.GetProperty(section).EnumerateObject())
                        UnknownWidget(doc, ModValidate.At(section, id.Name), id.Name);
            // Layout entries are validated only when layout is an object; otherwise Doc.Object has
            // already reported it.
            if (root.Has("layout") && doc.Object(root.GetProperty("layout"), "layout", "must be an object of shipped piece id to { \"anchor\", \"offset\" }; ignored"))
            {
                doc.DuplicateKeys(root.GetProperty("layout"), "layout");
                foreach (var entry in root.GetProperty("layout").EnumerateObject())
                    HudLayoutEntry(doc, entry.Value, ModValidate.At("layout", entry.Name));
            }
            if (root.Has("scale") && doc.Object(root.GetProperty("scale"), "scale", "must be an object of piece id to factor; ignored"))
            {
                doc.DuplicateKeys(root.GetProperty("scale"), "scale");
                // Each factor is read loosely, so "2" passes with a warning. A factor of zero or
                // less is only a warning, since it still loads.
                foreach (var factor in root.GetProperty("scale").EnumerateObject())
                { var at = ModValidate.At("scale", factor.Name); if (doc.LooseNumber(factor.Value, at) is { } value && value <= 0) doc.Warn(at, "a factor of 0 or less draws the piece at no size"); }
            }
            if (doc.Array(root, "clones", string.Empty) is { } clones)
            {
                // Clone ids have their own set, separate from piece ids, so a clone and a piece
                // may share an id without a warning.
                var index = 0; var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (var clone in clones.EnumerateArray())
                {
                    var at = ModValidate.At("clones", index++);
                    if (!doc.Object(clone, at, "must be an object; skipped")) continue;
                    CheckHudClone(doc, clone, at, ids);
                }
            }
            // The groups this file declares, which its pieces may name.
            var knownGroups = new HashSet<string>(StringComparer.Ordinal);
            // Groups are read before pieces because the set filled here is what CheckHudPiece
            // tests each piece's group against.
            if (root.Has("groups") && doc.Object(root.GetProperty("groups"), "groups", "must be an object of group id to { \"anchor\", \"pivot\", \"scale\", \"offset\" }; ignored"))
            {
                doc.DuplicateKeys(root.GetProperty("groups"), "groups");
                foreach (var group in root.GetProperty("groups").EnumerateObject())
                { knownGroups.Add(group.Name); CheckHudGroup(doc, group.Value, ModValidate.At("groups", group.Name)); }
            }
            if (doc.Array(root, "pieces", string.Empty) is { } pieces)
            {
                var index = 0; var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (var piece in pieces.EnumerateArray())
                {
                    var at = ModValidate.At("pieces", index++);
                    if (!doc.Object(piece, at, "must be an object; skipped")) continue;
                    CheckHudPiece(doc, piece, at, ids, knownGroups);
                }
            }
        }

        /// <summary>
        /// One record of a file's "groups": { "anchor": [x, y], "pivot": [px, py], "scale", "offset" } — a constant
        /// or a value source in each of scale and the offset's two numbers; both optional.
        /// </summary>
        static void CheckHudGroup(Doc doc, JsonElement group, string at)
        {
            // A group that is not an object stops with one error.
            if (!doc.Object(group, at, "must be an object { \"anchor\", \"pivot\", \"scale\", \"offset\" }; ignored")) return;
            doc.Keys(group, at, HudGroupKeys);
            // anchor and pivot must each hold exactly two numbers. Extra numbers are an error
            // here, unlike tint.
            doc.Vector(group, "anchor", at, 2, 2, false);
            doc.Vector(group, "pivot", at, 2, 2, false);
            if (group.Has("scale"))
            {
                // The type is checked first, and a numeric scale of zero or less then gets an
                // extra warning.
                GroupValue(doc, ModValidate.At(at, "scale"), group.GetProperty("scale"));
                if (group.GetProperty("scale").ValueKind == JsonValueKind.Number && group.GetProperty("scale").GetDouble() <= 0)
                    doc.Warn(ModValidate.At(at, "scale"), "a scale of 0 or less is read as 1");
            }
            // touchScale is non-strict, so "2" is accepted with a warning. Only a value of zero or
            // less is flagged.
            if (doc.Number(group, "touchScale", at) is { } touch && touch <= 0)
                doc.Warn(ModValidate.At(at, "touchScale"), "a touchScale of 0 or less is read as 1");
            if (group.Has("offset"))
            {
                var offset = group.GetProperty("offset");
                // The offset must be a list of exactly two items. A wrong shape returns early,
                // which also skips the final neither-key check.
                if (offset.ValueKind != JsonValueKind.Array || offset.GetArrayLength() != 2)
                {
                    doc.Error(ModValidate.At(at, "offset"), "must be [x, y], each a number or a value source; the group is not offset");
                    return;
                }
                // Each half is checked on its own, with pointers such as groups.hp.offset[1].
                for (var i = 0; i < 2; i++) GroupValue(doc, ModValidate.At(ModValidate.At(at, "offset"), i), offset[i]);
            }
            // A group with neither scale nor offset is still accepted, but with a warning.
            if (!group.Has("scale") && !group.Has("offset")) doc.Warn(at, "states neither \"scale\" nor \"offset\"; it moves nothing");
        }

        static void GroupValue(Doc doc, string at, JsonElement value)
        {
            // A number passes untouched. Text goes to Engine_HudModGroups.Problem, and any
            // non-null result becomes the error message.
            if (value.ValueKind == JsonValueKind.Number) return;
            if (value.ValueKind != JsonValueKind.String) { doc.Error(at, $"must be a number or a value source, not {Describe(value)}"); return; }
            if (Peldelix.Ui.Engine_HudModGroups.Problem(value.GetString()) is { } reason) doc.Error(at, reason);
        }

        static void UnknownWidget(Doc doc, string at, string id)
        {
            // An id that is not a widget's is not reported here.
            if (!Peldelix.Ui.Engine_HudWidgets.IsWidget(id)) return;
            // This is reached only for ids that IsWidget accepts. The message lists every id in
            // Engine_HudWidgets.All.
            if (Peldelix.Ui.Engine_HudWidgets.Find(id) == null)
                doc.Error(at, $"'{id}' is not a widget: {string.Join(", ", Peldelix.Ui.Engine_HudWidgets.All.Select(w => w.Id))}; ignored");
        }

        /// <summary>One record of a file's "layout" — { anchor: [x, y], offset: [x, y] }; an entry missing either half
        /// is not applied. The anchor is a fraction of the screen, 0..1 each way.</summary>
        static void HudLayoutEntry(Doc doc, JsonElement entry, string at)
        {
            if (!doc.Object(entry, at, "must be an object { \"anchor\": [x, y], \"offset\": [x, y] }; ignored")) return;
            doc.Keys(entry, at, HudLayoutEntryKeys);
            // Both halves go through the same checks, and a failure in one does not stop the other
            // from being checked.
            foreach (var half in new[] { "anchor", "offset" })
            {
                var pair = ModValidate.At(at, half);
                // The missing-half error is placed on the entry, not on the absent key.
                if (!entry.TryGetProperty(half, out var point)) { doc.Error(at, $"needs \"{half}\" as well; an entry missing either is not applied"); continue; }
                // Only the first two items are tested. [0.5, 0.5, "x"] passes this test, and its
                // third item gets only the length warning.
                if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() < 2
                    || point[0].ValueKind != JsonValueKind.Number || point[1].ValueKind != JsonValueKind.Number)
                { doc.Error(pair, "must be two numbers [x, y]; the entry is not applied"); continue; }
                if (point.GetArrayLength() > 2) doc.Warn(pair, "only the first two numbers are read");
                // Only the anchor is range-checked, so [1.2, 0.5] is warned about, while an offset
                // may be any size.
                if (half == "anchor" && (point[0].GetDouble() is < 0 or > 1 || point[1].GetDouble() is < 0 or > 1))
                    doc.Warn(pair, "an anchor is a fraction of the screen, 0..1 each way; this one hangs the piece off screen");
            }
        }

        /// <summary>
        /// One clone of a file's "clones": "id" and "of" are required; a copy of a shipped widget takes only an offset,
        /// otherwise "hue", "hueElements", "icon" ({ element, textures }), "values" (meter name to source), "bars"
        /// (element to a meter "values" feeds) and "slides" (element to slide number, 1 or more).
        /// </summary>
        static void CheckHudClone(Doc doc, JsonElement clone, string at, HashSet<string> ids)
        {
            // Unknown and repeated keys are reported before the required id and of are read.
            doc.Keys(clone, at, HudCloneKeys);
            var id = doc.Text(clone, "id", at, required: true);
            var of = doc.Text(clone, "of", at, required: true);
            // Ids are compared case-sensitively within this file's clones, and the later clone is
            // the one kept.
            if (id is { Length: > 0 } && !ids.Add(id)) doc.Warn(ModValidate.At(at, "id"), $"a second clone '{id}' in this file; the later one replaces the earlier");
            // When of names a widget, the clone is a plain copy. If Find does not know the id, the
            // error lists the valid ones. Every dressing key present is warned about either way.
            if (of is { Length: > 0 } && Peldelix.Ui.Engine_HudWidgets.IsWidget(of))
            {
                if (Peldelix.Ui.Engine_HudWidgets.Find(of) == null) doc.Error(ModValidate.At(at, "of"), $"'{of}' is not a widget: {string.Join(", ", Peldelix.Ui.Engine_HudWidgets.All.Select(w => w.Id))}; nothing is copied");
                foreach (var key in new[] { "hue", "hueElements", "icon", "values", "bars", "slides" }) if (clone.Has(key)) doc.Warn(ModValidate.At(at, key), "a copy of a widget draws exactly what the widget draws; ignored");
            }
            // The offset is checked for every clone, whether it is a copy or not.
            doc.Vector(clone, "offset", at, 2, 2, extraIgnored: false);
            var hue = clone.Has("hue") ? doc.LooseNumber(clone.GetProperty("hue"), ModValidate.At(at, "hue")) : null;
            var hueElements = doc.TextList(clone, "hueElements", at);
            // A non-zero hue without a non-empty hueElements list is a warning. hue 30 alone
            // warns; hue 0 alone does not. Because hue is read loosely, "30" is also accepted,
            // with a warning.
            if (hue is { } shade && shade != 0 && (hueElements == null || hueElements.Count == 0)) doc.Warn(ModValidate.At(at, "hue"), "a hue with no \"hueElements\" recolours nothing");
            if (clone.Has("icon"))
            {
                var iconAt = ModValidate.At(at, "icon");
                // An icon that is not an object is reported once, and its fields are skipped.
                if (doc.Object(clone.GetProperty("icon"), iconAt, "must be an object { \"element\", \"textures\" }; ignored"))
                {
                    doc.Keys(clone.GetProperty("icon"), iconAt, HudIconKeys);
                    doc.Text(clone.GetProperty("icon"), "element", iconAt, required: true);
                    doc.TextList(clone.GetProperty("icon"), "textures", iconAt, required: true);
                }
            }
            // The meter names "values" feeds, which "bars" may refer to.
            var feeds = new HashSet<string>(StringComparer.Ordinal);
            // Each meter name is recorded even when its source fails, so a bar that names it is
            // not reported a second time.
            if (clone.Has("values") && doc.Object(clone.GetProperty("values"), ModValidate.At(at, "values"), "must be an object of meter name to source; ignored"))
            {
                doc.DuplicateKeys(clone.GetProperty("values"), ModValidate.At(at, "values"));
                foreach (var value in clone.GetProperty("values").EnumerateObject())
                {
                    var pointer = ModValidate.At(ModValidate.At(at, "values"), value.Name);
                    feeds.Add(value.Name);
                    // A source is "none", one source, or "value/maximum"; MeterExpression checks
                    // each part.
                    if (doc.LooseText(value.Value, pointer) is { } source) MeterExpression(doc, pointer, source);
                }
            }
            // bars must be checked after values, because its test relies on the feeds set being
            // complete.
            if (clone.Has("bars") && doc.Object(clone.GetProperty("bars"), ModValidate.At(at, "bars"), "must be an object of element name to meter name; ignored"))
            {
                doc.DuplicateKeys(clone.GetProperty("bars"), ModValidate.At(at, "bars"));
                foreach (var bar in clone.GetProperty("bars").EnumerateObject())
                {
                    var pointer = ModValidate.At(ModValidate.At(at, "bars"), bar.Name);
                    // A meter name that is not text gets an error from LooseText and skips the
                    // feed test.
                    if (doc.LooseText(bar.Value, pointer) is { } meter && !feeds.Contains(meter)) doc.Error(pointer, $"names meter '{meter}', which \"values\" does not feed; the bar is not redrawn");
                }
            }
            if (clone.Has("slides") && doc.Object(clone.GetProperty("slides"), ModValidate.At(at, "slides"), "must be an object of element name to slide number; ignored"))
            {
                doc.DuplicateKeys(clone.GetProperty("slides"), ModValidate.At(at, "slides"));
                foreach (var slide in clone.GetProperty("slides").EnumerateObject())
                {
                    var pointer = ModValidate.At(ModValidate.At(at, "slides"), slide.Name);
                    // A string slide number is parsed silently, without the quoted-number warning
                    // LooseNumber would give, and an unparsable string becomes null.
                    var value = slide.Value.ValueKind == JsonValueKind.String
                        ? (double.TryParse(slide.Value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? (double?)parsed : null)
                        : doc.LooseNumber(slide.Value, pointer);
                    // The slide must be a whole number of at least 1. 3 passes, while 0, 2.5 or
                    // "two" are warned about.
                    if (value is not (double number and >= 1) || Math.Floor(number) != number) doc.Warn(pointer, "must be a slide number as the game counts them (1 past the master slide); ignored");
                }
            }
        }

        static void CheckHudPiece(Doc doc, JsonElement piece, string at, HashSet<string> ids, HashSet<string>? groups = null)
        {
            // Keys are checked against the full piece list here; exclusions for each kind come
            // later.
            doc.Keys(piece, at, HudPieceKeys);
            var id = doc.Text(piece, "id", at, required: true);
            // This uses the same duplicate rule as clones, but with the pieces' own id set.
            if (id is { Length: > 0 } && !ids.Add(id)) doc.Warn(ModValidate.At(at, "id"), $"a second piece '{id}' in this file; the later one replaces the earlier");
            // A group this file does not declare moves the piece only if another enabled mod states it.
            if (doc.Text(piece, "group", at) is { Length: > 0 } grouped && groups?.Contains(grouped) != true)
                doc.Warn(ModValidate.At(at, "group"), $"names '{grouped}', which this file's \"groups\" does not state; the piece moves with it only if another enabled mod states it");
            // A missing kind stays empty and is treated as a meter below.
            var kind = doc.Text(piece, "kind", at) ?? string.Empty;
            // An unknown kind is reported and then checked as a meter, matching what the message
            // says.
            if (kind.Length != 0 && Array.IndexOf(HudPieceKinds, kind) < 0) { doc.Error(ModValidate.At(at, "kind"), $"'{kind}' is not a piece kind: meter, panel, picture or text; it is read as a meter"); kind = "meter"; }
            doc.Vector(piece, "anchor", at, 2, 2, false);
            doc.Vector(piece, "offset", at, 2, 2, false);
            // Text pieces branch off here and return, so none of the size, colour or source checks
            // below apply to them.
            if (kind == "text")
            {
                CheckHudText(doc, piece, at);
                return;
            }
            foreach (var key in HudTextKeys)
                if (piece.Has(key)) doc.Warn(ModValidate.At(at, key), "read only by a \"text\" piece; ignored");
            // Non-text pieces take size as [w, h]; text pieces read size as a point size instead.
            doc.Vector(piece, "size", at, 2, 2, false);
            // Each of these is checked as a hex colour string by Doc.Colour.
            foreach (var colour in new[] { "fill", "back", "chip", "border" }) doc.Colour(piece, colour, at);
            // These are read loosely only to report non-numbers; no range is enforced.
            foreach (var number in new[] { "widthPerUnit", "minWidth", "maxWidth", "borderWidth", "corner" })
                if (piece.Has(number)) doc.LooseNumber(piece.GetProperty(number), ModValidate.At(at, number));
            doc.Text(piece, "follow", at);
            doc.Text(piece, "followElement", at);
            ValueSource(doc, piece, "widthFrom", at, required: false);
            // An empty kind is a meter, so a piece with no kind needs value.
            if (kind == "" || kind == "meter")
            {
                ValueSource(doc, piece, "value", at, required: true, why: "a meter needs \"value\"; without it the piece never draws");
                ValueSource(doc, piece, "max", at, required: false);
            }
            else if (kind == "picture")
            {
                // A picture takes either a textures list chosen by index, or one texture. When
                // textures is stated, that branch is taken and texture is not read.
                if (piece.Has("textures"))
                {
                    // A non-list textures value has already been reported and leaves an empty
                    // list, so only the index requirement remains.
                    var textures = doc.TextList(piece, "textures", at) ?? new List<string>();
                    for (var i = 0; i < textures.Count; i++) TexturePath(doc, ModValidate.At(ModValidate.At(at, "textures"), i), textures[i]);
                    ValueSource(doc, piece, "index", at, required: true, why: "a picture with \"textures\" needs \"index\", the source that picks one; without it the piece never draws");
                }
                else
                {
                    var texture = doc.Text(piece, "texture", at);
                    if (texture is { Length: > 0 }) TexturePath(doc, ModValidate.At(at, "texture"), texture);
                    else doc.Warn(at, "a picture with no \"texture\" and no \"textures\" draws only what hud_icon(p, \"<id>\", texture) states for it");
                }
                // region must be a list of exactly four items; the items themselves are not
                // checked.
                if (piece.Has("region") && (piece.GetProperty("region").ValueKind != JsonValueKind.Array || piece.GetProperty("region").GetArrayLength() != 4))
                    doc.Error(ModValidate.At(at, "region"), "\"region\" is [u, v, w, h], fractions of the texture (0..1)");
                doc.Colour(piece, "tint", at);
            }
            else if (piece.Has("tint")) doc.Warn(ModValidate.At(at, "tint"), "read only by a \"picture\" piece; ignored");
        }

        /// <summary>
        /// A "text" piece: its "text" (literal, or one value source), its optional "format", "size" (a point size),
        /// "colour", "align", outline and shadow.
        /// </summary>
        static void CheckHudText(Doc doc, JsonElement piece, string at)
        {
            // text is required, but an empty result still goes through the checks below.
            var text = doc.Text(piece, "text", at, required: true) ?? string.Empty;
            var format = doc.Text(piece, "format", at) ?? string.Empty;
            // Named tells whether the text is a value source rather than a literal, and format
            // matters only when it is.
            var named = Peldelix.Ui.Engine_UiValueSources.Parse(text).Named;
            if (Peldelix.Ui.Engine_UiValueSources.TextProblem(text) is { } reason) doc.Error(ModValidate.At(at, "text"), reason);
            if (format.Length != 0)
            {
                // A format on a literal text is warned about. On a source, a format with a brace
                // but no {0} is warned about, e.g. "{1} hp", while "HP" with no brace passes.
                if (!named) doc.Warn(ModValidate.At(at, "format"), "formats a value source (mod:, game:, player:, hero:); this text is not one, so it is ignored");
                else if (format.Contains('{', StringComparison.Ordinal) && !format.Contains("{0", StringComparison.Ordinal))
                    doc.Warn(ModValidate.At(at, "format"), "names no {0}; the value is not shown in it");
            }
            if (piece.Has("size"))
            {
                var size = piece.GetProperty("size");
                // An array size is the [w, h] form used by other pieces, and is an error on a text
                // piece.
                if (size.ValueKind == JsonValueKind.Array) doc.Error(ModValidate.At(at, "size"), "a text piece's size is its point size (a number), not [w, h]; it is drawn at the default");
                else if (piece.Has("size") && doc.LooseNumber(piece.GetProperty("size"), ModValidate.At(at, "size")) is { } pointsize && pointsize < 1)
                    doc.Error(ModValidate.At(at, "size"), "a text piece's size is its point size, 1 or more; it is drawn at 1");
            }
            doc.Colour(piece, "colour", at);
            // align is trimmed and lowercased before the lookup, so " Centre" is tested as
            // "centre".
            if (doc.Text(piece, "align", at) is { Length: > 0 } align && Array.IndexOf(Peldelix.Ui.Engine_HudModText.AlignNames, align.Trim().ToLowerInvariant()) < 0)
                doc.Warn(ModValidate.At(at, "align"), $"'{align}' is not left, centre or right; it is drawn left-aligned");
            // These are meter and picture keys, and each one present on a text piece is warned
            // about.
            foreach (var key in new[] { "value", "max", "fill", "back", "chip", "border", "texture", "textures", "index", "widthFrom" })
                if (piece.Has(key)) doc.Warn(ModValidate.At(at, key), "not read by a \"text\" piece; ignored");
            doc.Text(piece, "follow", at);
            doc.Text(piece, "followElement", at);
            // Outline and shadow: a colour turns each on; its width or offset is read only with that colour.
            doc.Colour(piece, "outline", at);
            doc.Colour(piece, "shadow", at);
            // outlineWidth is non-strict, and a value of zero or less is warned about as not
            // drawn.
            if (doc.Number(piece, "outlineWidth", at) is { } width && width <= 0)
                doc.Warn(ModValidate.At(at, "outlineWidth"), "an outline 0 wide or less is not drawn");
            doc.Vector(piece, "shadowOffset", at, 2, 2, false);
            // Each width or offset stated without its colour is warned about, since the colour is
            // what turns the effect on.
            foreach (var (knob, colourKey) in new[] { ("outlineWidth", "outline"), ("shadowOffset", "shadow") })
                if (piece.Has(knob) && !piece.Has(colourKey))
                    doc.Warn(ModValidate.At(at, knob), $"read only with \"{colourKey}\", the colour; ignored");
        }

        /// <summary>A value source: a number, or text that must name one (checked as the runtime reads it).</summary>
        static void ValueSource(Doc doc, JsonElement record, string key, string at, bool required, string? why = null)
        {
            // A missing key is an error only when required, and the caller's why text is used when
            // given.
            var pointer = ModValidate.At(at, key);
            if (!record.TryGetProperty(key, out var value)) { if (required) doc.Error(pointer, why ?? $"\"{key}\" is required"); return; }
            // A JSON number is a constant and needs no further check.
            if (value.ValueKind == JsonValueKind.Number) return;
            if (value.ValueKind != JsonValueKind.String) { doc.Error(pointer, $"must be a number or a value source, not {Describe(value)}"); return; }
            var text = value.GetString() ?? string.Empty;
            // A blank string is treated like a missing key: an error only when required.
            if (text.Trim().Length == 0) { if (required) doc.Error(pointer, why ?? $"\"{key}\" is empty"); return; }
            Source(doc, pointer, text);
        }

        /// <summary>A source text the runtime reads as a number.</summary>
        static void Source(Doc doc, string at, string text)
        {
            // NumberProblem returns the message to report, or null when the text reads as a number
            // source.
            if (Peldelix.Ui.Engine_UiValueSources.NumberProblem(text) is { } reason) doc.Error(at, reason);
        }

        /// <summary>"value/maximum", each a source; "none" hides the meter; a bare number or source is the whole-fill form.</summary>
        static void MeterExpression(Doc doc, string at, string expression)
        {
            // Only exactly "none" is exempt; any other spelling goes through the source check.
            if (expression == "none") return;
            // The last slash splits the pair, so "hp/max" checks "hp" and "max". With no slash, or
            // a slash first, the whole text is checked as one source.
            var divide = expression.LastIndexOf('/');
            if (divide <= 0) { Source(doc, at, expression); return; }
            Source(doc, at, expression.Substring(0, divide));
            Source(doc, at, expression.Substring(divide + 1));
        }

        /// <summary>A texture path: a game .tex, a mod's PNG or a URL-style path; anything else is a path the loader
        /// will not find. (Cosmetic, so a warning.)</summary>
        static void TexturePath(Doc doc, string at, string path)
        {
            // Empty paths, and any path containing "://", are not judged.
            if (path.Length == 0 || path.Contains("://", StringComparison.Ordinal)) return;
            // The extension test ignores case, so "ICON.PNG" passes.
            if (!path.EndsWith(".tex", StringComparison.OrdinalIgnoreCase) && !path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                doc.Warn(at, $"'{path}' is neither a game texture (.tex) nor a mod's PNG; a HUD picture loads art/…/x.tex, art/x.png or res://");
        }

        static void CheckTemplates(Doc doc, JsonElement root)
        {
            if (!doc.Object(root, string.Empty, "must be a JSON object; the file is ignored")) return;
            doc.Keys(root, string.Empty, TemplatesKeys);
            // Each of the four sections is optional and is checked only when present.
            if (root.Has("menus") && doc.Object(root.GetProperty("menus"), "menus", "must be an object of menus by name; ignored"))
            {
                doc.DuplicateKeys(root.GetProperty("menus"), "menus");
                foreach (var menu in root.GetProperty("menus").EnumerateObject())
                {
                    var at = ModValidate.At("menus", menu.Name);
                    if (!doc.Object(menu.Value, at, "must be an object; the menu is ignored")) continue;
                    doc.Keys(menu.Value, at, MenuKeys);
                    // patch defaults to false, and it decides whether entries may use the
                    // patch-only keys.
                    var patch = doc.Flag(menu.Value, "patch", at) ?? false;
                    foreach (var key in new[] { "highlight", "title", "rowCommand", "source" }) doc.Text(menu.Value, key, at);
                    if (menu.Value.TryGetProperty("rowCommand", out var rowCommand) && rowCommand.ValueKind == JsonValueKind.String)
                        MenuCommand(doc, ModValidate.At(at, "rowCommand"), rowCommand.GetString() ?? string.Empty);
                    // Top-level entries get the menu's patch flag; their children do not, as
                    // Entries shows.
                    if (doc.Array(menu.Value, "entries", at) is { } entries) Entries(doc, entries, ModValidate.At(at, "entries"), patch);
                }
            }
            if (root.Has("modals") && doc.Object(root.GetProperty("modals"), "modals", "must be an object of modal records by key (\"13\", \"0@22\"); ignored"))
            {
                doc.DuplicateKeys(root.GetProperty("modals"), "modals");
                foreach (var modal in root.GetProperty("modals").EnumerateObject())
                {
                    var at = ModValidate.At("modals", modal.Name);
                    // A modal id, or "modal id@screen id".
                    if (!Peldelix.Ui.Engine_UiModals.TryParseKey(modal.Name, out _, out _))
                    { doc.Error(at, $"'{modal.Name}' is not a modal key: \"<modal id>\" or \"<modal id>@<screen id>\"; ignored"); continue; }
                    // A null modal record is accepted and skipped once its key has passed.
                    if (modal.Value.ValueKind == JsonValueKind.Null) continue;
                    if (!doc.Object(modal.Value, at, "must be an object { \"kind\", \"confirm\", \"cancel\" } or null; ignored")) continue;
                    doc.Keys(modal.Value, at, ModalKeys);
                    // ParseRecord returns null on failure, with the reason in its out value; that
                    // reason becomes the error text.
                    if (Peldelix.Ui.Engine_UiModals.ParseRecord(modal.Name, modal.Value, out var reason) is null)
                        doc.Error(at, $"{reason}; the record is ignored");
                }
            }
            if (root.Has("rowActions")) CheckRowActions(doc, root.GetProperty("rowActions"));
            if (root.Has("screens") && doc.Object(root.GetProperty("screens"), "screens", "must be an object of screens by numeric id; ignored"))
            {
                doc.DuplicateKeys(root.GetProperty("screens"), "screens");
                foreach (var screen in root.GetProperty("screens").EnumerateObject())
                {
                    var at = ModValidate.At("screens", screen.Name);
                    // NumberStyles.None accepts digits only. "5" and "05" parse, while " 5", "-1"
                    // or "five" are errors.
                    if (!uint.TryParse(screen.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                        doc.Error(at, $"'{screen.Name}' is not a screen id; a screen is keyed by its number (\"5\"), so it is ignored");
                    else if (doc.Object(screen.Value, at, "must be an object; the screen is ignored"))
                    { CheckScreen(doc, screen.Value, at); CheckScreenData(doc, screen.Value, at, id); }
                }
            }
        }

        /// <param name="patch">The menu's patch flag: the patch-only keys (parent, after, before, remove) are read only here.</param>
        static void Entries(Doc doc, JsonElement entries, string at, bool patch)
        {
            var index = 0;
            foreach (var entry in entries.EnumerateArray())
            {
                var entryAt = ModValidate.At(at, index++);
                if (!doc.Object(entry, entryAt, "must be an object; skipped")) continue;
                // Every entry is checked against entry and patch keys together, so patch keys
                // never get an unknown-key warning. Outside a patch menu they are warned about on
                // the next line instead.
                doc.Keys(entry, entryAt, EntryAndPatchKeys);
                if (!patch) foreach (var key in PatchEntryKeys) if (entry.Has(key)) doc.Warn(ModValidate.At(entryAt, key), "read only in a \"patch\": true menu; ignored here");
                doc.Text(entry, "name", entryAt, required: true);
                foreach (var key in new[] { "tag", "command", "opens", "source", "icon" }) doc.Text(entry, key, entryAt);
                // A non-empty when is scanned for condition names; an empty one is ignored.
                if (doc.Text(entry, "when", entryAt) is { Length: > 0 } when) RowCondition(doc, ModValidate.At(entryAt, "when"), when);
                if (entry.TryGetProperty("source", out var source) && source.ValueKind == JsonValueKind.String) RowSource(doc, ModValidate.At(entryAt, "source"), source.GetString() ?? string.Empty);
                if (entry.TryGetProperty("command", out var command) && command.ValueKind == JsonValueKind.String) MenuCommand(doc, ModValidate.At(entryAt, "command"), command.GetString() ?? string.Empty);
                // An opens that is blank after trimming is an error. Any other text is accepted as
                // a menu name.
                if (entry.TryGetProperty("opens", out var opens) && opens.ValueKind == JsonValueKind.String && (opens.GetString() ?? string.Empty).Trim().Length == 0) doc.Error(ModValidate.At(entryAt, "opens"), "names no menu; the entry opens nothing");
                foreach (var key in new[] { "hostOnly", "drop", "counted" }) doc.Flag(entry, key, entryAt);
                // eventType and rating are read as numbers, and a fraction is warned about as
                // truncated.
                foreach (var key in new[] { "eventType", "rating" }) if (entry.Has(key)) doc.LooseNumber(entry.GetProperty(key), ModValidate.At(entryAt, key), integer: true);
                if (patch)
                {
                    doc.Text(entry, "parent", entryAt); doc.Text(entry, "after", entryAt); doc.Text(entry, "before", entryAt);
                    doc.Flag(entry, "remove", entryAt);
                    // Both anchors may be given together; the warning explains which one is used.
                    if (entry.Has("after") && entry.Has("before")) doc.Warn(entryAt, "both \"after\" and \"before\"; \"after\" is tried first and \"before\" only when that entry is missing");
                }
                // Children are always checked with patch false, so a patch key on a child is
                // warned about even inside a patch menu.
                if (doc.Array(entry, "children", entryAt) is { } children) Entries(doc, children, ModValidate.At(entryAt, "children"), patch: false);
            }
        }

        /// A row action: the button that runs it, a tag and a command.
        static readonly string[] RowActionKeys = { "button", "tag", "command" };

        static void CheckRowActions(Doc doc, JsonElement block)
        {
            const string at = "rowActions";
            if (!doc.Object(block, at, "must be an object of action lists by menu template name; ignored")) return;
            doc.DuplicateKeys(block, at);
            foreach (var menu in block.EnumerateObject())
            {
                var menuAt = ModValidate.At(at, menu.Name);
                // A blank menu name is reported and skipped.
                if (menu.Name.Trim().Length == 0) { doc.Error(menuAt, "a menu needs a name; ignored"); continue; }
                // null is accepted for a menu, and nothing inside it is checked.
                if (menu.Value.ValueKind != JsonValueKind.Null)
                {
                    if (menu.Value.ValueKind != JsonValueKind.Array) { doc.Error(menuAt, "must be a list of { \"button\", \"tag\", \"command\" } or null; ignored"); continue; }
                    var index = 0;
                    foreach (var row in menu.Value.EnumerateArray())
                    {
                        var rowAt = ModValidate.At(menuAt, index++);
                        if (!doc.Object(row, rowAt, "must be an object { \"button\", \"tag\", \"command\" }; ignored")) continue;
                        doc.Keys(row, rowAt, RowActionKeys);
                        doc.Text(row, "tag", rowAt, required: false, strict: true);
                        // The button is trimmed and compared case-insensitively with the engine's
                        // button list. The tag is optional text.
                        if (doc.Text(row, "button", rowAt, required: true, strict: true) is { } button && !Peldelix.Ui.Engine_UiRowActions.Buttons.Contains(button.Trim(), StringComparer.OrdinalIgnoreCase))
                            doc.Error(ModValidate.At(rowAt, "button"), $"'{button}' is not a button a screen list can hold: {string.Join(" or ", Peldelix.Ui.Engine_UiRowActions.Buttons)}; ignored");
                        // The command is trimmed before MenuCommand runs its prefix tests.
                        if (doc.Text(row, "command", rowAt, required: true, strict: true) is { } command && command.Trim().Length != 0) MenuCommand(doc, ModValidate.At(rowAt, "command"), command.Trim());
                    }
                }
            }
        }

        static void MenuCommand(Doc doc, string at, string command)
        {
            // Each prefix is tested on its own, and a command matching none of them is accepted
            // unchecked. For Screen:open:5, the text after the prefix is parsed as the id.
            if (command.StartsWith("Screen:open:", StringComparison.Ordinal) && !Peldelix.Ui.Engine_UiHostScreens.ParseId(command.Substring("Screen:open:".Length)).HasValue)
                doc.Error(at, $"'{command}' names no screen id: Screen:open:<id>; the row opens nothing");
            if (command.StartsWith("Opens:", StringComparison.Ordinal) && Peldelix.Ui.Engine_UiModMenuCommand.Parse(command).Verb == Peldelix.Ui.Engine_UiModMenuVerb.None)
                doc.Error(at, "'Opens:' names no menu; the row opens nothing");
            if (command.StartsWith("Mod:lua:", StringComparison.Ordinal) && Peldelix.Ui.Engine_UiModMenuCommand.Parse(command).Verb == Peldelix.Ui.Engine_UiModMenuVerb.None)
                doc.Error(at, $"'{command}' does not name a Lua function: Mod:lua:<name or table.name>[:<arg>]; the row calls nothing");
        }

        static void RowCondition(Doc doc, string at, string when)
        {
            // Names are those NamesIn finds in the expression. A name missing from the game's list
            // is only a warning, since a script may register it.
            foreach (var name in Peldelix.Ui.Engine_UiRowConditions.NamesIn(when))
                if (!Peldelix.Ui.Engine_UiRowConditions.Game.AsSpan().Contains(name))
                    doc.Warn(at, $"'{name}' is not a condition the game states ({string.Join(", ", Peldelix.Ui.Engine_UiRowConditions.Game)}); " +
                        "unless a script registers it the row never shows");
        }

        static void RowSource(Doc doc, string at, string source)
        {
            // "values:<key>=<label>,..." — a bare key is read as a mod: key.
            if (!source.StartsWith("values:", StringComparison.Ordinal)) return;
            // Entries are split on commas; empty pieces are dropped and each piece is trimmed.
            // "values:hp=Health, player:gold=Gold" gives two entries.
            var entries = source.Substring("values:".Length).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A bare "values:", or one holding only commas, binds nothing.
            if (entries.Length == 0) doc.Error(at, "'values:' binds nothing: values:<mod:key or player:key>[|format]=<label>,...; the menu shows no rows");
            foreach (var entry in entries)
            {
                var bare = entry.IndexOf('=');
                // The text before the first '=' is the key, and an entry with no '=' is all key.
                var name = bare < 0 ? entry : entry.Substring(0, bare);
                // A key that IsValue does not accept is given a prefix, so "hp" is checked as
                // "mod:hp".
                if (!Peldelix.Ui.Engine_UiValueSource.IsValue(name)) name = "mod:" + name;
                if (Peldelix.Ui.Engine_UiValueSource.Problem(name) is { } problem) doc.Error(at, $"'{entry}': {problem}");
            }
        }

        static void CheckScreenData(Doc doc, JsonElement screen, string at, uint id)
        {
            // patch defaults to false. When set, it relaxes two checks: null bindings and the
            // host-screen requirement.
            var patch = doc.Flag(screen, "patch", at) ?? false;
            foreach (var section in new[] { "fields", "switches" })
            {
                if (!screen.Has(section)) continue;
                var sectionAt = ModValidate.At(at, section);
                if (!doc.Object(screen.GetProperty(section), sectionAt, "must be an object of element path to binding; ignored")) continue;
                foreach (var binding in screen.GetProperty(section).EnumerateObject())
                {
                    // A patch may clear a binding with null.
                    if (binding.Value.ValueKind == JsonValueKind.Null && patch) continue;
                    // Outside a patch, null fails LooseText with an error. Each string is checked
                    // as a value source.
                    if (doc.LooseText(binding.Value, ModValidate.At(sectionAt, binding.Name)) is { } source
                        && Peldelix.Ui.Engine_UiValueSource.Problem(source) is { } problem)
                        doc.Error(ModValidate.At(sectionAt, binding.Name), problem);
                }
            }
            // Only a non-empty provider string outside the shipped list is flagged, and only as a
            // warning.
            if (screen.TryGetProperty("provider", out var provider) && provider.ValueKind == JsonValueKind.String
                && provider.GetString() is { Length: > 0 } name && !Peldelix.Ui.Engine_UiPageProviders.ShippedNames.AsSpan().Contains(name))
                doc.Warn(ModValidate.At(at, "provider"), $"'{name}' is not one of the game's page providers " +
                    $"({string.Join(", ", Peldelix.Ui.Engine_UiPageProviders.ShippedNames)}); unless a script registers it the page stays empty");
            // Ids of 1000 or more are treated as host screens. One with bindings but lacking menu
            // or presentation is warned about, unless it is a patch.
            if (!patch && id >= 1000u && (screen.Has("fields") || screen.Has("switches")) && (!screen.Has("menu") || !screen.Has("presentation")))
                doc.Warn(at, "a host screen states a \"menu\" and a \"presentation\" to be opened by Screen:open:; this one cannot stand");
        }

        static void CheckScreen(Doc doc, JsonElement screen, string at)
        {
            doc.Keys(screen, at, ScreenKeys);
            // Text, flag and list keys are only type-checked here, in bulk.
            foreach (var key in ScreenTextKeys) doc.Text(screen, key, at);
            foreach (var key in ScreenFlagKeys) doc.Flag(screen, key, at);
            foreach (var key in ScreenListKeys) doc.TextList(screen, key, at);
            // pageSlide must be a whole number; listLift may be fractional.
            if (screen.Has("pageSlide")) doc.LooseNumber(screen.GetProperty("pageSlide"), ModValidate.At(at, "pageSlide"), integer: true);
            if (screen.Has("listLift")) doc.LooseNumber(screen.GetProperty("listLift"), ModValidate.At(at, "listLift"));
            // pageStackAt must hold exactly three numbers.
            doc.Vector(screen, "pageStackAt", at, 3, 3, false);
            if (screen.Has("boxPaths") && doc.Object(screen.GetProperty("boxPaths"), ModValidate.At(at, "boxPaths"), "must be an object of path to path; ignored"))
                foreach (var path in screen.GetProperty("boxPaths").EnumerateObject())
                    doc.LooseText(path.Value, ModValidate.At(ModValidate.At(at, "boxPaths"), path.Name));
            if (screen.Has("menuScriptByMode") && doc.Object(screen.GetProperty("menuScriptByMode"), ModValidate.At(at, "menuScriptByMode"), "must be an object of mode number to script; ignored"))
            {
                foreach (var mode in screen.GetProperty("menuScriptByMode").EnumerateObject())
                {
                    var modeAt = ModValidate.At(ModValidate.At(at, "menuScriptByMode"), mode.Name);
                    // Mode keys must parse as integers, sign allowed. Each value must be non-empty
                    // text; a number is read as text with a warning.
                    if (!int.TryParse(mode.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                        doc.Error(modeAt, $"'{mode.Name}' is not a mode number; ignored");
                    else if (doc.LooseText(mode.Value, modeAt) is not { Length: > 0 })
                        doc.Error(modeAt, "names no script; ignored");
                }
            }
            if (doc.Array(screen, "statFields", at) is { } statFields)
            {
                var index = 0;
                foreach (var field in statFields.EnumerateArray())
                {
                    var fieldAt = ModValidate.At(ModValidate.At(at, "statFields"), index++);
                    if (!doc.Object(field, fieldAt, "must be an object { \"id\", \"path\" }; skipped")) continue;
                    doc.Keys(field, fieldAt, new[] { "id", "path" });
                    // A field missing either key is an error, yet whichever key is present is
                    // still checked.
                    if (!field.Has("id") || !field.Has("path")) doc.Error(fieldAt, "a stat field needs both \"id\" and \"path\"; skipped");
                    if (field.Has("id")) doc.LooseNumber(field.GetProperty("id"), ModValidate.At(fieldAt, "id"), integer: true);
                    doc.Text(field, "path", fieldAt);
                }
            }
            // Non-empty panelFields or panelSubtrees get one warning each, and their records are
            // still validated below.
            foreach (var key in new[] { "panelFields", "panelSubtrees" })
                if (screen.TryGetProperty(key, out var list) && list.ValueKind == JsonValueKind.Array && list.GetArrayLength() != 0)
                    doc.Warn(ModValidate.At(at, key), "is read but draws nothing: the info panel painted the guest's own presentation text, and presentations are headless now. A game screen's page text is its provider's; a host screen states its own with \"provider\": \"data\" and \"fields\"");
            if (doc.Array(screen, "panelFields", at) is { } panelFields)
            {
                var index = 0;
                foreach (var field in panelFields.EnumerateArray())
                {
                    var fieldAt = ModValidate.At(ModValidate.At(at, "panelFields"), index++);
                    if (!doc.Object(field, fieldAt, "must be an object { \"path\", \"multiline\", \"alternate\" }; skipped")) continue;
                    doc.Keys(field, fieldAt, new[] { "path", "multiline", "alternate" });
                    doc.Text(field, "path", fieldAt, required: true);
                    doc.Flag(field, "multiline", fieldAt);
                    doc.Flag(field, "alternate", fieldAt);
                }
            }
        }

        static void CheckSpellWheel(Doc doc, JsonElement root)
        {
            // secondary is reported whether or not the rest of the file is valid, so a file in the
            // old form without picks gets both errors.
            if (root.ValueKind == JsonValueKind.Object && root.Has("secondary"))
                doc.Error("secondary", "is the old setting-channel form; state the pick in a \"picks\" list (name, store, inEffect, unlocked …): the engine stores each player's pick and raises SpellPick");
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("picks", out var picks) || picks.ValueKind != JsonValueKind.Array)
            { doc.Error(string.Empty, "must be an object with a \"picks\" list; the file is ignored"); return; }
            // secondary is listed as known, so it is not also warned about as an unknown key.
            doc.Keys(root, string.Empty, new[] { "picks", "secondary" });
            // These are the pick names seen in this file, compared case-sensitively.
            var names = new HashSet<string>(StringComparer.Ordinal);
            var index = 0;
            foreach (var pick in picks.EnumerateArray())
            {
                var at = ModValidate.At("picks", index++);
                if (!doc.Object(pick, at, "must be an object; skipped")) continue;
                doc.Keys(pick, at, PickKeys);
                var name = doc.Text(pick, "name", at, required: true);
                if (name is { Length: > 0 } && name.Any(char.IsWhiteSpace))
                    doc.Error(ModValidate.At(at, "name"), "must have no spaces: the SpellPick event carries it");
                if (name is { Length: > 0 } && !names.Add(name))
                    doc.Warn(ModValidate.At(at, "name"), $"a second pick '{name}' in this file; the later one replaces the earlier");
                // A name without a dot is taken as having no mod prefix and is warned about.
                if (name is { Length: > 0 } && !name.Contains('.', StringComparison.Ordinal))
                    doc.Warn(ModValidate.At(at, "name"), $"'{name}' has no mod prefix ('my_mod.{name}'): a later mod's pick of the same name replaces this one on the selectors");
                if (doc.Text(pick, "store", at, required: true) is { Length: > 0 } store)
                {
                    // "game" is refused first. Otherwise {slot} is replaced by "1" for the key
                    // test: "my_mod.pick.{slot}" is checked as "my_mod.pick.1" and passes, and a
                    // key without {slot} passes with a warning.
                    if (store == "game")
                        doc.Error(ModValidate.At(at, "store"), "\"game\" is the slot's own spell, the game's pick; a mod's pick is a player value key");
                    else if (!PlayerKey(store.Replace("{slot}", "1", StringComparison.Ordinal)))
                        doc.Error(ModValidate.At(at, "store"), $"'{store}' is not a player value key (letters, digits, '_', '.', '-', and {{slot}})");
                    else if (!store.Contains("{slot}", StringComparison.Ordinal))
                        doc.Warn(ModValidate.At(at, "store"), "has no {slot}: one pick serves every slot");
                }
                // inEffect and unlocked, when given, must read as number sources.
                foreach (var key in new[] { "inEffect", "unlocked" })
                    if (doc.Text(pick, key, at) is { Length: > 0 } source && Peldelix.Ui.Engine_UiValueSources.NumberProblem(source) is { } problem)
                        doc.Error(ModValidate.At(at, key), problem);
                foreach (var key in new[] { "empty", "apply", "remove" }) doc.Text(pick, key, at);
                // The two legacy keys must be single words, because whitespace anywhere in them is
                // an error.
                foreach (var key in new[] { "legacySaveKey", "legacySaveKeyTwo" })
                    if (doc.Text(pick, key, at) is { Length: > 0 } legacy && legacy.Any(char.IsWhiteSpace))
                        doc.Error(ModValidate.At(at, key), "must have no spaces: the engine's declaration carries it as one word");
                // A scale outside 0.2..1 is a warning rather than an error, because clamps is set.
                // For example, 1.5 is reported as above the most allowed, 1.
                doc.Number(pick, "scale", at, strict: true, min: 0.2, max: 1, clamps: true);
                if (doc.Array(pick, "exclude", at) is { } exclude)
                {
                    var i = 0;
                    foreach (var item in exclude.EnumerateArray())
                    {
                        var itemAt = ModValidate.At(ModValidate.At(at, "exclude"), i++);
                        // Each excluded type must be a whole number from 0 to one less than the
                        // number of type names. With eight names, 8 is warned about.
                        if (doc.LooseNumber(item, itemAt, integer: true) is { } type && (type < 0 || type >= ModSpells.TypeNames.Length))
                            doc.Warn(itemAt, Format(type) + " is no will type; the eight are 0..7 (" + string.Join(", ", ModSpells.TypeNames) + ")");
                    }
                }
            }
        }

        /// <summary>A saved player value key: 1 to 120 ASCII letters, digits, '-', '.' or '_'.</summary>
        static bool PlayerKey(string key)
            => key.Length > 0 && key.Length <= 120 && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

        static void CheckAbilities(Doc doc, JsonElement root)
        {
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("abilities", out var abilities) || abilities.ValueKind != JsonValueKind.Array)
            { doc.Error(string.Empty, "must be an object with an \"abilities\" array; the file is ignored"); return; }
            doc.Keys(root, string.Empty, new[] { "abilities" });
            var names = new HashSet<string>(StringComparer.Ordinal);
            var index = 0;
            foreach (var ability in abilities.EnumerateArray())
            {
                var at = ModValidate.At("abilities", index++);
                if (!doc.Object(ability, at, "must be an object; skipped")) continue;
                // Each retired key is an error that names what replaces it.
                foreach (var (retired, instead) in RetiredAbilityKeys)
                    if (ability.Has(retired)) doc.Error(ModValidate.At(at, retired), "is the old setting-counter form; the engine runs the purchase now — use " + instead);
                // The known list includes the retired keys, so each one gets only its specific
                // error, not an unknown-key warning as well.
                doc.Keys(ability, at, AbilityKeys.Concat(RetiredAbilityKeys.Select(r => r.Key)).ToArray());
                var name = doc.Text(ability, "name", at, required: true);
                var category = doc.Text(ability, "category", at, required: true);
                var levelKey = doc.Text(ability, "levelKey", at, required: true);
                if (levelKey is { Length: > 0 } && !PlayerKey(levelKey))
                    doc.Error(ModValidate.At(at, "levelKey"), $"'{levelKey}' is not a player value key (letters, digits, '_', '.', '-'; at most 120)");
                if (name is { Length: > 0 } && name.Any(char.IsWhiteSpace))
                    doc.Error(ModValidate.At(at, "name"), "must have no spaces: the engine's purchase names the ability by it");
                // costLike is required. When present it must be a whole number from 1 to 14, read
                // non-strictly, so "3" passes with a warning.
                if (!ability.Has("costLike")) doc.Error(ModValidate.At(at, "costLike"), "is required: the ability type (1..14) whose experience table prices the levels");
                else doc.Number(ability, "costLike", at, min: 1, max: 14, integer: true);
                foreach (var key in new[] { "nameTag", "descriptionTag", "costLikeSetting", "legacySaveKey", "image", "totalXpTag" }) doc.Text(ability, key, at);
                // Only "half" and "none" are refund rules, and an absent refund passes.
                var refund = doc.Text(ability, "refund", at);
                if (refund != null && refund != "half" && refund != "none")
                    doc.Error(ModValidate.At(at, "refund"), $"'{refund}' is no refund rule: \"half\" (the shipped unlearn) or \"none\"");
                if (doc.Text(ability, "stat", at) is { Length: > 0 } stat && Peldelix.Ui.Engine_UiValueSources.NumberProblem(stat) is { } problem)
                    doc.Error(ModValidate.At(at, "stat"), problem);
                // maxLevel defaults to 5 when absent. An unreadable value gives null, and then the
                // stats count is not compared.
                var maxLevel = ability.Has("maxLevel") ? doc.LooseNumber(ability.GetProperty("maxLevel"), ModValidate.At(at, "maxLevel"), integer: true, min: 1) : 5;
                if (doc.Array(ability, "stats", at) is { } stats)
                {
                    var count = 0;
                    foreach (var value in stats.EnumerateArray())
                        doc.LooseNumber(value, ModValidate.At(ModValidate.At(at, "stats"), count++));
                    // There is one value per level, counting from level 0. maxLevel 5 expects 6
                    // values, so a list of 5 is warned about.
                    if (maxLevel is { } most && count != (int)most + 1)
                        doc.Warn(ModValidate.At(at, "stats"), $"states {count} value(s); one per level 0..{(int)most} ({(int)most + 1}) reads each level's own");
                }
                var disciplines = doc.TextList(ability, "disciplines", at);
                // Each discipline is compared case-sensitively, and its pointer carries its
                // position in the list.
                foreach (var (discipline, position) in (disciplines ?? new List<string>()).Select((d, n) => (d, n)))
                    if (discipline.Length != 0 && Array.IndexOf(Disciplines, discipline) < 0)
                        doc.Warn(ModValidate.At(ModValidate.At(at, "disciplines"), position), $"'{discipline}' is not a discipline ({string.Join(", ", Disciplines)}); its share is drawn from General");
                // Only the exact category "Hybrid" is tested; the category is otherwise not
                // checked against any list.
                if (category == "Hybrid" && (disciplines == null || disciplines.Count == 0))
                    doc.Warn(ModValidate.At(at, "category"), "a Hybrid ability names its \"disciplines\"; without them it draws on General alone");
                // Duplicate ability names are checked last, after all of the ability's fields.
                if (name is { Length: > 0 } && !names.Add(name))
                    doc.Warn(ModValidate.At(at, "name"), $"a second ability '{name}' in this file; the later one replaces the earlier");
            }
        }

        /// <summary>mod.toml as the game reads it: one key = value per line, no tables, lists on one line.</summary>
        static void CheckManifest(Doc doc, string text)
        {
            // These are the field names seen so far; name and title share one entry.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // CRLF is folded to LF so lines split the same way either way. A lone CR stays, and is
            // trimmed off with the rest of the line.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                var at = $"line {i + 1}";
                if (line.Length == 0 || line[0] == '#') continue;
                // A table header is warned about and skipped, and the lines after it are still
                // checked as ordinary keys.
                if (line[0] == '[') { doc.Warn(at, $"'{line}': tables are not read; the keys after it are read as top-level keys"); continue; }
                // The first '=' splits the key from the value, so a value may itself contain '='.
                var equals = line.IndexOf('=');
                if (equals < 0) { doc.Error(at, $"'{line}' is not a key = value line; it is ignored (a list must open and close on one line)"); continue; }
                // Keys are lowercased, so "Version" counts as version.
                var key = line.Substring(0, equals).Trim().ToLowerInvariant();
                var raw = line.Substring(equals + 1).Trim();
                var pointer = key + " (" + at + ")";
                // An unknown key gets a nearest-key suggestion from UnknownKey and is not checked
                // further.
                if (Array.IndexOf(ManifestKeys, key) < 0) { doc.Warn(pointer, UnknownKey(key, ManifestKeys)); continue; }
                var field = key == "title" ? "name" : key;
                if (!seen.Add(field))
                    doc.Warn(pointer, key == "name" || key == "title" ? "the title is stated twice (name and title are one field); the last one is read" : "stated twice; the last one is read");
                // requires and after are lists, checked in ManifestList. The quote and version
                // checks below do not apply to them.
                if (key == "requires" || key == "after") { ManifestList(doc, pointer, key, raw); continue; }
                // A value that opens with a quote must end with the same quote. name = "x" # note
                // ends in 'e' and is an error, and so is a value made of a single quote character.
                if (raw.Length != 0 && raw[0] is '"' or '\'' && (raw.Length < 2 || raw[raw.Length - 1] != raw[0]))
                { doc.Error(pointer, "the value does not end at its closing quote; an inline comment or trailing text is read as part of it"); continue; }
                var value = Unquote(raw);
                // An unquoted value such as version = 1.0 is left unchanged by Unquote and is
                // warned about.
                if (raw.Length != 0 && value.Length == raw.Length) doc.Warn(pointer, $"TOML text is quoted: {key} = \"{raw}\"");
                if (key == "version")
                {
                    // An empty version is a warning; a non-empty one is checked segment by
                    // segment.
                    if (value.Trim().Length == 0) doc.Warn(pointer, "an empty version; a requirement with a version floor never accepts this mod");
                    else VersionSegments(doc, pointer, value);
                }
            }
        }

        static void ManifestList(Doc doc, string at, string key, string raw)
        {
            // A list that opens on this line but does not close on it is an error, and the message
            // gives an example of the one-line form.
            if (raw.StartsWith('[') && !raw.EndsWith(']'))
            {
                doc.Error(at, "the list must close on the same line: " + (key == "requires" ? "requires = [\"souls_combat >= 0.1\", \"hd-ui\"]" : "after = [\"hd-ui\", \"souls_combat\"]"));
                return;
            }
            // Brackets are removed when present; a value without brackets is also read as a
            // comma-separated list.
            var inner = raw.StartsWith('[') ? raw.Substring(1, raw.Length - 2) : raw;
            // Items are split on every comma, trimmed, unquoted, and dropped when empty. ["a >=
            // 0.1", "b"] gives "a >= 0.1" and "b".
            foreach (var item in inner.Split(',').Select(part => Unquote(part.Trim())).Where(part => part.Length != 0))
            {
                if (key == "after")
                {
                    // after takes names only. An item containing any operator character is warned
                    // about, and is still read as a name.
                    if (item.IndexOfAny(VersionOperators) >= 0)
                        doc.Warn(at, $"'{item}': \"after\" names mods only, with no version; this reads as a mod named '{item}'");
                    continue;
                }
                // A null result from ModRequirement.Parse means no mod name could be read.
                var requirement = ModRequirement.Parse(item);
                // An operator character still present in the parsed name or version is an error,
                // since only the >= form is understood. A >= with an empty version is a warning;
                // otherwise the version's segments are checked.
                if (requirement == null)
                    doc.Error(at, $"'{item}' names no mod; write \"<mod> >= <version>\" or \"<mod>\"");
                else if (requirement.Name.IndexOfAny(VersionOperators) >= 0 || requirement.MinVersion.IndexOfAny(VersionOperators) >= 0)
                    doc.Error(at, $"'{item}': only \"<mod> >= <version>\" is understood; this reads as a mod named " +
                        $"'{requirement.Name}'{(requirement.MinVersion.Length == 0 ? string.Empty : " at least '" + requirement.MinVersion + "'")}");
                else if (item.Contains(">=", StringComparison.Ordinal) && requirement.MinVersion.Length == 0)
                    doc.Warn(at, $"'{item}': '>=' with no version accepts any version");
                else if (requirement.MinVersion.Length != 0)
                    VersionSegments(doc, at, requirement.MinVersion);
            }
        }

        static void VersionSegments(Doc doc, string at, string version)
        {
            // Each dot-separated segment must parse as an integer. "1.2.0" passes; "1.2-beta"
            // warns on "2-beta", and the check stops at the first bad segment.
            foreach (var segment in version.Trim().Split('.'))
            {
                if (!int.TryParse(segment.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                {
                    doc.Warn(at, $"'{version}': version segments compare as numbers only when each is a whole number; " + $"'{segment}' compares as text");
                    return;
                }
            }
        }

        static string Unquote(string value)
        {
            // Only a matching pair of outer quotes, both double or both single, is removed: "a"
            // becomes a. A mixed pair, or a value of fewer than two characters, comes back
            // unchanged.
            if (value.Length < 2 || (value[0] != '"' || value[value.Length - 1] != '"') && (value[0] != '\'' || value[value.Length - 1] != '\''))
                return value;
            return value.Substring(1, value.Length - 2);
        }

        /// <summary>A key's pointer under <paramref name="at"/>: dotted for plain names, bracketed and quoted otherwise.</summary>
        static string At(string at, string key)
        {
            // Plain keys made of letters, digits, '-' and '_' are dotted; anything else, including
            // an empty key or one containing a dot, is bracketed. ("layout", "hp bar") gives
            // layout["hp bar"], and ("", "mod.x") gives ["mod.x"].
            if (key.Length == 0 || !key.All(c => char.IsLetterOrDigit(c) || c is '-' or '_'))
                return at + "[\"" + key + "\"]";
            // An empty parent gives the bare key, so top-level pointers have no leading dot.
            return at.Length != 0 ? at + "." + key : key;
        }

        /// <summary>
        /// Indices are always bracketed, so ("picks", 2) gives picks[2].
        /// </summary>
        static string At(string at, int index) => $"{at}[{index}]";

        /// <summary>
        /// A non-object record counts as having no keys, so callers can test for a key before
        /// checking the record's shape.
        /// </summary>
        static bool Has(this JsonElement record, string key)
            => record.ValueKind == JsonValueKind.Object && record.TryGetProperty(key, out _);

        /// <summary>
        /// These are the words messages use for a JSON value. Text is quoted, and a number keeps
        /// its raw spelling.
        /// </summary>
        static string Describe(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.Object => "an object",
            JsonValueKind.Array => "a list",
            JsonValueKind.String => "the text '" + value.GetString() + "'",
            JsonValueKind.Number => "the number " + value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "null",
        };

        /// <summary>
        /// This prints up to three decimals with no trailing zeros, in invariant culture: 2.0
        /// prints "2" and 0.12345 prints "0.123".
        /// </summary>
        static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>An unknown key's message, with the nearest known key when it is close enough.</summary>
        static string UnknownKey(string key, IReadOnlyList<string> known)
        {
            string? nearest = null;
            var best = int.MaxValue;
            foreach (var candidate in known)
            {
                // Distance is measured in lowercase, and an exact case-insensitive match scores 0.
                var distance = string.Equals(candidate, key, StringComparison.OrdinalIgnoreCase) ? 0 : Distance(candidate.ToLowerInvariant(), key.ToLowerInvariant());
                // Strict less-than keeps the first candidate when several have the same distance.
                if (distance < best) { best = distance; nearest = candidate; }
            }
            var message = $"'{key}' is not a field here and is ignored";
            // The allowed distance grows with the key: up to 3 characters allows 1, up to 6 allows
            // 2, and longer keys allow 3. "lable" is 2 edits from "label", so label is suggested.
            var allowed = key.Length <= 3 ? 1 : key.Length <= 6 ? 2 : 3;
            if (nearest != null && best <= allowed) return message + "; did you mean '" + nearest + "'?";
            // Without a suggestion, the known keys are listed only when there are twelve or fewer.
            if (known.Count > 12) return message;
            return message + " (the fields are " + string.Join(", ", known) + ")";
        }

        /// <summary>Levenshtein distance.</summary>
        static int Distance(string a, string b)
        {
            // One row of the edit-distance table is enough: row[j] holds the distance from the
            // first i characters of a to the first j characters of b.
            var row = new int[b.Length + 1];
            // For row zero, turning an empty prefix of a into j characters of b takes j
            // insertions.
            for (var j = 0; j <= b.Length; j++) row[j] = j;
            for (var i = 1; i <= a.Length; i++)
            {
                // diagonal keeps the previous row's value at j-1 before that value is overwritten.
                var diagonal = row[0];
                row[0] = i;
                for (var j = 1; j <= b.Length; j++)
                {
                    var above = row[j];
                    // The cell takes the cheapest of deletion, insertion or substitution; matching
                    // characters cost nothing on the diagonal.
                    row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                    diagonal = above;
                }
            }
            // For "lable" and "label", this ends at 2.
            return row[b.Length];
        }

        /// <summary>Every issue of every overlay, named by the overlay's mod.</summary>
        public static List<(string, ModIssue)> ValidateOverlays(IReadOnlyList<ModOverlay> overlays)
        {
            var issues = new List<(string, ModIssue)>();
            // An overlay with a package is validated from its package file, otherwise from its
            // asset folder. A null title selects the active title.
            foreach (var overlay in overlays)
                foreach (var issue in ValidateSource(!string.IsNullOrEmpty(overlay.PackagePath) ? overlay.PackagePath : overlay.AssetRoot, null))
                    issues.Add((overlay.Name, issue));
            return issues;
        }

        /// <summary>Every issue of a mod package or a mod folder, for the given title (the active one by default).</summary>
        public static List<ModIssue> ValidateSource(string source, string? title = null)
        {
            // A null title means the active title's folder name.
            title ??= Peldelix.Core.Engine_Title.Active.Folder;
            var issues = new List<ModIssue>();
            // A source is treated as a package only when it exists as a file with the package
            // extension; otherwise it is tried as a folder.
            if (File.Exists(source) && source.EndsWith(ModWorkspace.PackageExtension, StringComparison.OrdinalIgnoreCase))
            {
                // An unreadable package gives one error, named by the file's name, and no further
                // checks.
                if (!F2ModPackage.TryOpen(source, out var package, out var reason) || package == null)
                {
                    issues.Add(new ModIssue(Path.GetFileName(source), string.Empty, true, "the package cannot be read: " + reason));
                    return issues;
                }
                using (package)
                {
                    // The manifest is rebuilt from the package metadata rather than read from an
                    // entry. It is validated and kept for TextKeys.
                    var texts = new Dictionary<string, string>(StringComparer.Ordinal) { ["mod.toml"] = ModWorkspace.FormatModToml(package.Metadata) };
                    issues.AddRange(Validate("mod.toml", texts["mod.toml"]));
                    foreach (var entry in package.Entries)
                    {
                        // Title issues are computed for every entry. The text is passed as a
                        // function, so it is read only if TitleIssues needs it.
                        issues.AddRange(TitleIssues(entry.Path, () => Encoding.UTF8.GetString(package.ReadEntryBytes(entry)), title));
                        // The English table is kept for TextKeys whether or not it has a validator
                        // kind.
                        if (Normalize(entry.Path) == EnglishTable)
                            texts[EnglishTable] = Encoding.UTF8.GetString(package.ReadEntryBytes(entry));
                        // Entries with no kind, and any mod.toml entry, are not validated here,
                        // because the manifest was handled from metadata above.
                        if (KindOf(entry.Path).Length == 0 || KindOf(entry.Path) == "mod.toml") continue;
                        string text;
                        // A read failure for one entry becomes an error on that entry, and the
                        // loop goes on with the next one.
                        try { text = Encoding.UTF8.GetString(package.ReadEntryBytes(entry)); }
                        catch (Exception ex)
                        {
                            issues.Add(new ModIssue(Normalize(entry.Path), string.Empty, true, "cannot be read: " + ex.Message));
                            continue;
                        }
                        // Texts are keyed by normalized path, the form TextKeys looks files up by.
                        texts[Normalize(entry.Path)] = text;
                        issues.AddRange(Validate(entry.Path, text));
                    }
                    // Text keys are checked once, after every entry has been collected.
                    issues.AddRange(TextKeys(texts));
                }
                return issues;
            }
            // A source that is neither a package file nor a folder gives an empty list.
            if (!Directory.Exists(source)) return issues;
            var files = new Dictionary<string, string>(StringComparer.Ordinal);
            // A folder's manifest is read from its own file at the folder root.
            var manifest = Path.Combine(source, "mod.toml");
            if (File.Exists(manifest))
            {
                files["mod.toml"] = ReadText(manifest);
                issues.AddRange(Validate("mod.toml", files["mod.toml"]));
            }
            foreach (var file in ModManifest.EnumerateAssets(source))
            {
                var relative = Path.GetRelativePath(source, file);
                // Paths are taken relative to the folder so they match the package form, e.g.
                // "spells/fire.json".
                issues.AddRange(TitleIssues(relative, () => ReadText(file), title));
                if (Normalize(relative) == EnglishTable) files[EnglishTable] = ReadText(file);
                if (KindOf(relative).Length != 0)
                {
                    // The file is read again for validation. The issues and the collected text
                    // both use the normalized relative path.
                    var text = ReadText(file);
                    files[Normalize(relative)] = text;
                    issues.AddRange(Validate(relative, text));
                }
            }
            issues.AddRange(TextKeys(files));
            return issues;
        }

        /// <summary>The {text keys} a mod's visible strings name that its English table has no row for.</summary>
        public static List<ModIssue> TextKeys(IReadOnlyDictionary<string, string> files)
        {
            // The issue list and the set of English keys travel together through CheckTextKeys by
            // reference.
            var scan = new TextKeyScan
            {
                Issues = new List<ModIssue>(),
                English = new HashSet<string>(StringComparer.Ordinal),
            };
            // Without an English table the set stays empty, and every {key} found is reported. The
            // list passed to ParseCsv is not read afterwards.
            if (files.TryGetValue(EnglishTable, out var table))
                foreach (var row in Peldelix.Text.BabelOverlay.ParseCsv(table, new List<string>()))
                    scan.English.Add(row.Key);
            if (files.TryGetValue("mod.toml", out var manifest))
            {
                // A leading byte-order mark is stripped before the manifest is parsed. Title and
                // description are the two strings scanned.
                var metadata = ModWorkspace.ParseModToml(manifest.TrimStart('\uFEFF'));
                CheckTextKeys("mod.toml", "name", metadata.Title, ref scan);
                CheckTextKeys("mod.toml", "description", metadata.Description, ref scan);
            }
            // Two JSON files are scanned. In settings.ui.json: each row's label and description,
            // plus its option labels. In input.json: each action's label, plus its touch texts.
            foreach (var (file, fields, options) in new[] { ("settings.ui.json", new[] { "label", "description" }, true), ("input.json", new[] { "label" }, false) })
            {
                if (!files.TryGetValue(file, out var text)) continue;
                JsonDocument parsed;
                try
                {
                    // The file is parsed leniently and without its mark. A file that still fails
                    // to parse is skipped here, since Validate's stricter parse reports it.
                    parsed = JsonDocument.Parse(text.TrimStart('\uFEFF'), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                }
                catch (JsonException) { continue; }
                using (parsed)
                {
                    // Only an object root and object entries are scanned; other shapes were
                    // reported by Validate.
                    if (parsed.RootElement.ValueKind != JsonValueKind.Object) continue;
                    foreach (var entry in parsed.RootElement.EnumerateObject())
                    {
                        if (entry.Value.ValueKind != JsonValueKind.Object) continue;
                        foreach (var field in fields)
                            if (entry.Value.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String)
                                CheckTextKeys(file, entry.Name + "." + field, value.GetString(), ref scan);
                        if (options && entry.Value.TryGetProperty("options", out var list) && list.ValueKind == JsonValueKind.Array)
                        {
                            var index = 0;
                            foreach (var option in list.EnumerateArray())
                            {
                                if (option.ValueKind == JsonValueKind.Object && option.TryGetProperty("label", out var label) && label.ValueKind == JsonValueKind.String)
                                    CheckTextKeys(file, $"{entry.Name}.options[{index}].label", label.GetString(), ref scan);
                                // index counts every item, objects or not, so the pointer matches
                                // the option's position in the list.
                                index++;
                            }
                        }
                        // touch may be text or a record; in a record, pill, label and caption are
                        // all scanned.
                        if (file == "input.json" && entry.Value.TryGetProperty("touch", out var touch))
                        {
                            if (touch.ValueKind == JsonValueKind.String)
                                CheckTextKeys(file, entry.Name + ".touch", touch.GetString(), ref scan);
                            else if (touch.ValueKind == JsonValueKind.Object)
                                foreach (var key in new[] { "pill", "label", "caption" })
                                    if (touch.TryGetProperty(key, out var part) && part.ValueKind == JsonValueKind.String)
                                        CheckTextKeys(file, entry.Name + ".touch." + key, part.GetString(), ref scan);
                        }
                    }
                }
            }
            return scan.Issues;
        }

        /// <summary>
        /// Bytes are decoded as UTF-8 and a byte-order mark stays as a leading character, so
        /// Validate can report it.
        /// </summary>
        static string ReadText(string file) => Encoding.UTF8.GetString(File.ReadAllBytes(file));

        /// <summary>What a file means on the given title: on Fable 3, the parts it never reads and the Lua and Godot
        /// habits that do not work there.</summary>
        public static IReadOnlyList<ModIssue> TitleIssues(string path, Func<string>? text, string title)
        {
            // Only one title is judged here; every other title returns an empty list.
            if (title != "Fable3") return Array.Empty<ModIssue>();
            var normalized = Normalize(path);
            var issues = new List<ModIssue>();
            // Prefixes are tried in table order. The first match returns a single warning, and
            // nothing else is checked for that file.
            foreach (var (prefix, why) in Fable3Unread)
            {
                if (normalized.StartsWith(prefix, StringComparison.Ordinal) || normalized == prefix)
                {
                    issues.Add(new ModIssue(normalized, string.Empty, false, "not used on Fable 3: " + why));
                    return issues;
                }
            }
            var lua = ModLua.IsModLuaPath(normalized);
            var godot = normalized.StartsWith("godot/", StringComparison.Ordinal) && normalized.EndsWith(".gd", StringComparison.Ordinal);
            // Only Lua and .gd scripts are checked further, and only when a text reader was given.
            if ((!lua && !godot) || text == null) return issues;
            // The text is read only now, after the cheaper path tests.
            var source = text();
            if (lua)
            {
                // Comments are removed before loop variables are counted, so a commented-out loop
                // is not reported.
                foreach (Match loop in PairsLoop.Matches(LuaComment.Replace(source, string.Empty)))
                {
                    // Variables are counted by the commas in the captured list. "for k in
                    // pairs(t)" gives 1 and is reported; "for k, v in pairs(t)" gives 2.
                    var count = loop.Groups[1].Value.Split(',').Length;
                    if (count != 2)
                        issues.Add(new ModIssue(normalized, loop.Value.Trim(), false, $"on Fable 3 a pairs loop needs exactly two variables ('for k, v in pairs(t)'); with {count} it runs zero times (or use 'for k in next, t')"));
                }
            }
            // Each event name is reported at most once per file.
            var reported = new HashSet<string>(StringComparer.Ordinal);
            // This scan runs over the raw text, comments included.
            foreach (Match subscription in (lua ? LuaSubscription : GodotSubscription).Matches(source))
            {
                // The Lua pattern and the quoted-name Godot form fill group 1; the .name.connect
                // form fills group 2.
                var name = subscription.Groups[1].Success ? subscription.Groups[1].Value : subscription.Groups[2].Value;
                var raised = ModApi.Find(name);
                // Only names ModApi knows, and reports as not raised on this title, are reported;
                // unknown names pass.
                if (raised != null && !ModApi.RaisedOn(raised, "Fable3") && reported.Add(name))
                    issues.Add(new ModIssue(normalized, name, false, "Fable 3 does not raise '" + name + "' yet: the handler never runs (see the guide's Modding Fable III)"));
            }
            return issues;
        }

        static void CheckTextKeys(string path, string pointer, string? text, ref TextKeyScan scan)
        {
            // Each {key} that ModText finds with no row in the English set becomes a warning
            // carrying the file path and pointer.
            foreach (var key in ModText.Keys(text))
                if (!scan.English.Contains(key))
                    scan.Issues.Add(new ModIssue(path, pointer, false, $"names the text key {{{key}}}, which {EnglishTable} has no row for; it is drawn from the game's book if the " + "game has that tag, else as written"));
        }

        static readonly string[] TemplatesKeys = { "menus", "screens", "modals", "rowActions" };
        static readonly string[] ModalKeys = { "kind", "confirm", "cancel", "alternate" };
        static readonly string[] MenuKeys = { "patch", "highlight", "title", "rowCommand", "source", "entries" };
        static readonly string[] EntryKeys = { "name", "tag", "command", "opens", "hostOnly", "drop", "source", "icon", "eventType", "rating", "counted", "children", "when" };
        static readonly string[] PatchEntryKeys = { "parent", "after", "before", "remove" };
        /// <summary>
        /// Entries accept both sets of keys, and Entries itself decides whether the patch keys are
        /// read.
        /// </summary>
        static readonly string[] EntryAndPatchKeys = EntryKeys.Concat(PatchEntryKeys).ToArray();

        static readonly string[] ScreenTextKeys = { "name", "menuScript", "previewAnchor", "pageElement", "menu", "provider", "revealedAccept", "revealedBack", "flipAction", "rowAction", "scrollContent", "scrollMask", "scrollBar", "flowMeasured", "flowBase", "flowTailAnchor", "presentation", "pageRootUnit", "backdropUnit", "boxPresentation" };
        static readonly string[] ScreenFlagKeys = { "ownsList", "restFromFile", "purse", "flowWhenDrawn", "commitsByHighlight", "ownsRevealedInput", "hasSpellBlade", "fadesTopEnd", "fadesBottomEnd" };
        static readonly string[] ScreenListKeys = { "chrome", "panelSubtrees", "ownedElsewhere", "boxUnits", "pages", "guestTextUnits", "wideLeft", "wideRight", "wideGround", "wideStretch", "flowMoved", "flowTailMoved" };
        /// <summary>
        /// This is a screen's full key list: the typed groups, the keys checked one by one, and the
        /// patch and binding keys that CheckScreenData reads.
        /// </summary>
        static readonly string[] ScreenKeys = ScreenTextKeys.Concat(ScreenFlagKeys).Concat(ScreenListKeys)
            .Concat(new[] { "pageSlide", "listLift", "boxPaths", "pageStackAt", "statFields", "panelFields", "menuScriptByMode", "restPose", "restOpacity" })
            .Concat(new[] { "patch", "fields", "switches" }).ToArray();

        static readonly string[] PickKeys = { "name", "store", "inEffect", "unlocked", "exclude", "empty", "scale", "apply", "remove", "legacySaveKey", "legacySaveKeyTwo" };
        static readonly string[] AbilityKeys = { "name", "category", "nameTag", "descriptionTag", "maxLevel", "levelKey", "costLike", "costLikeSetting", "refund", "legacySaveKey", "stats", "stat", "image", "disciplines", "totalXpTag" };
        /// <summary>
        /// Each retired key is paired with the text its error gives as the replacement.
        /// </summary>
        static readonly (string Key, string Instead)[] RetiredAbilityKeys =
        {
            ("level", "levelKey: the saved player value the engine keeps the level in"),
            ("cost", "nothing: the engine states the price (<levelKey>.cost) from costLike"),
            ("buy", "nothing: A runs the engine's purchase"),
            ("refundValue", "nothing: the engine states the refund (<levelKey>.refund)"),
        };
        /// <summary>
        /// Disciplines are compared case-sensitively, so "will" is not one.
        /// </summary>
        static readonly string[] Disciplines = { "Strength", "Skill", "Will", "General" };
        /// <summary>
        /// title is accepted alongside name, and CheckManifest folds the two into one field for the
        /// duplicate test.
        /// </summary>
        static readonly string[] ManifestKeys = { "name", "title", "version", "author", "description", "requires", "after" };
        /// <summary>
        /// These characters mark a version comparison. Any of them left in a parsed name or version
        /// means an operator other than &gt;= was written.
        /// </summary>
        static readonly char[] VersionOperators = { '<', '>', '=', '!', '^', '~' };
        /// <summary>
        /// These are path prefixes the judged title never reads, each with the reason its warning
        /// gives. Folder prefixes end in a slash.
        /// </summary>
        static readonly (string Prefix, string Why)[] Fable3Unread =
        {
            ("mod/frontend.lua", "Fable 3 runs no front-end Lua: its game VM stands from START, so mod/init.lua runs on the front end too (Peldelix.screen, signed_in, save_count answer there)"),
            ("spells/", "custom spells are Fable 2's spell system"),
            ("ui/spellwheel.json", "the spell wheel is Fable 2's"),
            ("fx/", "mod effects are composed into Fable 2's particle bank"),
        };
        /// <summary>
        /// Captures the comma-separated variable list of a for ... in pairs( loop, e.g. "k, v".
        /// </summary>
        static readonly Regex PairsLoop = new Regex(@"\bfor\s+([A-Za-z_]\w*(?:\s*,\s*[A-Za-z_]\w*)*)\s+in\s+pairs\s*\(", RegexOptions.Compiled);
        /// <summary>
        /// Matches a long comment --[[ ... ]] whose closing bracket has the same number of '='
        /// signs as the opening one (the backreference), or a line comment running to the end of
        /// the line. Singleline lets the long form cross lines.
        /// </summary>
        static readonly Regex LuaComment = new Regex(@"--\[(=*)\[.*?\]\1\]|--[^\n]*", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Captures the quoted event name passed first to the .on( call this pattern names, with
        /// spaces allowed around the dot and the parenthesis.
        /// </summary>
        static readonly Regex LuaSubscription = new Regex(@"Peldelix\s*\.\s*on\s*\(\s*[""'](\w+)[""']", RegexOptions.Compiled);
        /// <summary>
        /// Captures either a quoted name passed to on_verdict( or connect(, or the member name just
        /// before .connect( in a signal-style call.
        /// </summary>
        static readonly Regex GodotSubscription = new Regex(@"(?:on_verdict|connect)\s*\(\s*[""'](\w+)[""']|\.(\w+)\.connect\s*\(", RegexOptions.Compiled);

        /// <summary>One file's issues, and the helpers that read its values as the loaders do.</summary>
        sealed class Doc
        {
            /// <summary>
            /// Issues are kept in the order they were reported, and Validate returns this list
            /// directly.
            /// </summary>
            public List<ModIssue> Issues { get; } = new List<ModIssue>();

            public Doc(string path)
            {
                Path = path;
            }

            public string Path { get; }

            /// <summary>
            /// Error and Warn both stamp the issue with the file's normalized path; only the error
            /// flag differs.
            /// </summary>
            public void Error(string at, string message) => Issues.Add(new ModIssue(Path, at, true, message));

            public void Warn(string at, string message) => Issues.Add(new ModIssue(Path, at, false, message));

            /// <summary>
            /// Returns whether the value is an object; otherwise it reports one error with the
            /// caller's message.
            /// </summary>
            public bool Object(JsonElement value, string at, string otherwise)
            {
                if (value.ValueKind == JsonValueKind.Object) return true;
                // A message starting with "must" or "the" gets the actual kind appended, as in
                // "... (it is a list)"; other messages go out unchanged.
                Error(at, otherwise.StartsWith("must", StringComparison.Ordinal) || otherwise.StartsWith("the", StringComparison.Ordinal)
                    ? otherwise + " (it is " + ModValidate.Describe(value) + ")"
                    : otherwise);
                return false;
            }

            public void Keys(JsonElement record, string at, IReadOnlyList<string> known)
            {
                // Duplicates are reported first, then each key not in known, so a repeated unknown
                // key gets both kinds of warning.
                DuplicateKeys(record, at);
                foreach (var property in record.EnumerateObject())
                    if (!known.Contains(property.Name))
                        Warn(ModValidate.At(at, property.Name), ModValidate.UnknownKey(property.Name, known));
            }

            public void DuplicateKeys(JsonElement record, string at)
            {
                // Names are compared case-sensitively, and every occurrence after the first gets a
                // warning.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in record.EnumerateObject())
                    if (!seen.Add(property.Name))
                        Warn(ModValidate.At(at, property.Name), "stated twice; the last one is read");
            }

            /// <summary>
            /// Returns the text, a number's raw spelling when not strict, or null. required adds
            /// errors for absent and blank values.
            /// </summary>
            public string? Text(JsonElement record, string key, string at, bool required = false, bool strict = false)
            {
                var pointer = ModValidate.At(at, key);
                if (!record.TryGetProperty(key, out var value))
                {
                    if (required) Error(pointer, "\"" + key + "\" is required");
                    return null;
                }
                if (value.ValueKind == JsonValueKind.String)
                {
                    var text = value.GetString() ?? string.Empty;
                    // A blank required value is still returned, so callers get an empty string and
                    // can skip their own checks.
                    if (required && text.Trim().Length == 0) Error(pointer, "\"" + key + "\" is required and is empty");
                    return text;
                }
                // Non-strict reads accept a number as its raw text, with a warning: 12 reads as
                // "12".
                if (!strict && value.ValueKind == JsonValueKind.Number)
                {
                    Warn(pointer, "a number where text is expected; read as '" + value.GetRawText() + "'");
                    return value.GetRawText();
                }
                // Any other kind is an error and returns null; strict adds that the loader ignores
                // it.
                Error(pointer, "must be text, not " + ModValidate.Describe(value) + (strict ? "; the loader ignores it" : string.Empty));
                return null;
            }

            /// <summary>
            /// Works like Text for a value already in hand: text as is, a number as raw text with a
            /// warning, and anything else an error with null.
            /// </summary>
            public string? LooseText(JsonElement value, string at)
            {
                if (value.ValueKind == JsonValueKind.String) return value.GetString() ?? string.Empty;
                if (value.ValueKind == JsonValueKind.Number)
                {
                    Warn(at, "a number where text is expected; read as '" + value.GetRawText() + "'");
                    return value.GetRawText();
                }
                Error(at, "must be text, not " + ModValidate.Describe(value));
                return null;
            }

            public List<string>? TextOrList(JsonElement record, string key, string at)
            {
                // Only a string takes the short path. A missing key, or any other kind, goes
                // through TextList, which returns null or reports the value.
                if (!record.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String)
                    return TextList(record, key, at);
                return new List<string> { value.GetString() ?? string.Empty };
            }

            /// <summary>
            /// Returns the items as text, or null for an absent or non-list value. With single set,
            /// one string is also accepted as a one-item list.
            /// </summary>
            public List<string>? TextList(JsonElement record, string key, string at, bool single = false, bool strict = false, bool required = false)
            {
                var pointer = ModValidate.At(at, key);
                if (!record.TryGetProperty(key, out var value))
                {
                    if (required) Error(pointer, "\"" + key + "\" is required");
                    return null;
                }
                // A single string is returned without a blank check.
                if (single && value.ValueKind == JsonValueKind.String) return new List<string> { value.GetString() ?? string.Empty };
                if (value.ValueKind != JsonValueKind.Array)
                {
                    Error(pointer, (single ? "must be text or a list of text" : "must be a list of text") + ", not " + ModValidate.Describe(value) + "; the loader ignores it");
                    return null;
                }
                var list = new List<string>();
                var index = 0;
                foreach (var item in value.EnumerateArray())
                {
                    var itemAt = ModValidate.At(pointer, index++);
                    // Items are handled by kind: strings are added, numbers are added as raw text
                    // unless strict, and other kinds are reported and left out.
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var text = item.GetString() ?? string.Empty;
                        // A blank item is warned about but still added, so callers can test for
                        // it, as CheckRecipe does for base.
                        if (text.Trim().Length == 0) Warn(itemAt, "empty; skipped");
                        list.Add(text);
                    }
                    else if (!strict && item.ValueKind == JsonValueKind.Number)
                    {
                        Warn(itemAt, "a number where text is expected; read as '" + item.GetRawText() + "'");
                        list.Add(item.GetRawText());
                    }
                    else Error(itemAt, "must be text, not " + ModValidate.Describe(item) + (strict ? "; skipped" : string.Empty));
                }
                return list;
            }

            /// <summary>
            /// Returns the list, or null: silently for an absent key, with an error for a value
            /// that is not a list.
            /// </summary>
            public JsonElement? Array(JsonElement record, string key, string at)
            {
                if (!record.TryGetProperty(key, out var value)) return null;
                if (value.ValueKind != JsonValueKind.Array)
                {
                    Error(ModValidate.At(at, key), "must be a list, not " + ModValidate.Describe(value) + "; the loader ignores it");
                    return null;
                }
                return value;
            }

            /// <summary>
            /// An absent key returns null without a report. strict demands a JSON number before the
            /// shared LooseNumber checks.
            /// </summary>
            public double? Number(JsonElement record, string key, string at, bool strict = false, double? min = null, double? max = null, bool integer = false, bool clamps = false)
            {
                if (!record.TryGetProperty(key, out var value)) return null;
                var pointer = ModValidate.At(at, key);
                if (strict && value.ValueKind != JsonValueKind.Number)
                {
                    Error(pointer, "must be a number, not " + ModValidate.Describe(value) + "; the loader ignores it and uses its default");
                    return null;
                }
                // Non-strict calls pass strings and booleans on to LooseNumber, which reads them
                // with a warning.
                return LooseNumber(value, pointer, integer, min, max, clamps);
            }

            /// <summary>
            /// Reads a number from a JSON number, a numeric string or a boolean, warning on the
            /// last two, then checks wholeness and range on the value read.
            /// </summary>
            public double? LooseNumber(JsonElement value, string at, bool integer = false, double? min = null, double? max = null, bool clamps = false)
            {
                double number;
                switch (value.ValueKind)
                {
                    case JsonValueKind.Number:
                        number = value.GetDouble();
                        break;
                    // Parsed with invariant culture and float style, so "1.5" and "1e3" read, and
                    // "1,5" does not.
                    case JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                        number = parsed;
                        Warn(at, "a number written as text; write it without quotes");
                        break;
                    case JsonValueKind.True or JsonValueKind.False:
                        number = value.ValueKind == JsonValueKind.True ? 1 : 0;
                        Warn(at, "true/false where a number is expected; read as " + ModValidate.Format(number));
                        break;
                    default:
                        Error(at, "must be a number, not " + ModValidate.Describe(value));
                        return null;
                }
                // A fraction is a warning that gives the truncated value: 2.7 is read as 2, and
                // -2.7 as -2.
                if (integer && number != Math.Truncate(number))
                    Warn(at, "must be a whole number; " + ModValidate.Format(number) + " is read as " + ModValidate.Format(Math.Truncate(number)));
                // Range failures go through Range: an error, or a warning when clamps is set.
                if (min is { } least && number < least)
                    Range(at, ModValidate.Format(number) + " is below the least allowed, " + ModValidate.Format(least), clamps);
                if (max is { } most && number > most)
                    Range(at, ModValidate.Format(number) + " is above the most allowed, " + ModValidate.Format(most), clamps);
                // The value is returned as read, neither truncated nor clamped.
                return number;
            }

            void Range(string at, string message, bool clamps)
            {
                if (clamps) { Warn(at, message + "; it is clamped"); return; }
                Error(at, message);
            }

            /// <summary>
            /// Returns true or false; a number read as nonzero-is-true, with a warning; or null.
            /// Text such as "true" is an error.
            /// </summary>
            public bool? Flag(JsonElement record, string key, string at)
            {
                if (!record.TryGetProperty(key, out var value)) return null;
                var pointer = ModValidate.At(at, key);
                switch (value.ValueKind)
                {
                    case JsonValueKind.True: return true;
                    case JsonValueKind.False: return false;
                    case JsonValueKind.Number:
                        Warn(pointer, "a number where true or false is expected; read as " + (value.GetDouble() != 0 ? "true" : "false"));
                        return value.GetDouble() != 0;
                    default:
                        Error(pointer, "must be true or false, not " + ModValidate.Describe(value) + (value.ValueKind == JsonValueKind.String ? " (text is not read as the word it spells)" : string.Empty));
                        return null;
                }
            }

            /// <summary>
            /// Checks an optional list of least to most numbers. A wrong kind or a short list is an
            /// error; a long list is an error unless extraIgnored turns it into a warning.
            /// </summary>
            public void Vector(JsonElement record, string key, string at, int least, int most, bool extraIgnored)
            {
                if (!record.TryGetProperty(key, out var value)) return;
                var pointer = ModValidate.At(at, key);
                // Words the count for messages: least 3 and most 3 give "3 numbers"; 3 and 4 give
                // "3 to 4 numbers".
                var count = least == most ? $"{least} numbers" : $"{least} to {most} numbers";
                if (value.ValueKind != JsonValueKind.Array)
                {
                    Error(pointer, $"must be a list of {count}, not {ModValidate.Describe(value)}; the loader uses its default");
                    return;
                }
                var length = value.GetArrayLength();
                if (length < least || (length > most && !extraIgnored))
                {
                    Error(pointer, $"must hold {count}, not {length}; the loader uses its default");
                    return;
                }
                // This is reached only when extraIgnored is set, e.g. five numbers where at most
                // four are read.
                if (length > most) Warn(pointer, $"holds {length} numbers; only the first {most} are read");
                var index = 0;
                // Every item is type-checked, including extras beyond most.
                foreach (var item in value.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Number) Error(ModValidate.At(pointer, index), "must be a number, not " + ModValidate.Describe(item));
                    index++;
                }
            }

            public void Colour(JsonElement record, string key, string at)
            {
                if (!record.TryGetProperty(key, out var value)) return;
                // A non-string value is shown in the message by its raw JSON.
                var text = value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.GetRawText();
                // The leading '#' is optional, and 3, 4, 6 or 8 hex digits pass. "#f80" and
                // "ff8800cc" pass; "red" and "#ff880" do not.
                var hex = text.StartsWith('#') ? text.Substring(1) : text;
                var bad = value.ValueKind != JsonValueKind.String || hex.Length is not (3 or 4 or 6 or 8);
                if (bad || !hex.All(Uri.IsHexDigit))
                    Error(ModValidate.At(at, key), "'" + text + "' is not a colour: write #rrggbb or #rrggbbaa (hex); the default colour is used");
            }
        }

        /// <summary>
        /// Passed by reference between TextKeys and CheckTextKeys. Both fields are set before the
        /// scan and shared by every call.
        /// </summary>
        struct TextKeyScan
        {
            public HashSet<string> English;
            public List<ModIssue> Issues;
        }
    }
}
