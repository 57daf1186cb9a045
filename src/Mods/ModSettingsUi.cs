/*
 * Builds the options-menu pages for mod settings by pairing the keys each enabled mod declares in
 * settings.json with the presentation specs in its settings.ui.json, turning each described key
 * into a slider, toggle or choice row. Pages caches the built list and rebuilds it only when the
 * defaults dictionary, the game culture or the mounted text tables change by reference or value. A
 * Page reads each row's current number through ModSettings and persists one float per change. A
 * SwitchPage is built from a free-standing JSON description instead, reads stored text through the
 * engine switches and writes every row back at once on commit. Rows translate between a menu index
 * and either a number or stored text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using GDDict = Godot.Collections.Dictionary;
using Peldelix.Text;
using Peldelix.Core;
using Peldelix.Ui;
using Peldelix.Assets;

namespace Peldelix.Mods;

/// <summary>
/// A mod's optional UI metadata. <see cref="ModSettings"/> declares defaults;
/// presentation is separate: this file, at the mod root, describes how each
/// declared setting is *shown* in the options menu.
/// <para>
/// <c>settings.ui.json</c>, all fields optional: <c>{"&lt;key&gt;": {"label": …,
/// "description": …, "type": "toggle"|"choice", "default": …, "options": [{"value": …,
/// "label": …, "aliases": […]}], "min": n, "max": n, "step": n}}</c>. A key is the
/// bare name inside the mod's own section or the qualified <c>mod.key</c> — the
/// same two spellings <c>settings.json</c> takes.
/// </para>
/// <para>
/// A key that <see cref="ModSettings.Owners"/> gives to another mod is left off
/// this mod's page.
/// </para>
/// <para>A settings.ui.json that is not a JSON object is ignored with a warning.</para>
/// </summary>
public static class ModSettingsUi
{
    public const string ModSettingsUiPath = "settings.ui.json";

    public const string SourceName = "mod-settings";
    /// <summary>
    /// Joined with a mod name this forms both a Page's Name and the command its menu row runs, for
    /// example "options:mod:" followed by "foo".
    /// </summary>
    public const string OpenCommandPrefix = "options:mod:";

    /// <summary>
    /// The page for a mod, by name, or null.
    /// </summary>
    public static Engine_UiHostOptionsPage PageFor(string mod)
    {
        // Reading Pages here may trigger a rebuild; names match case-insensitively and the first
        // matching page wins.
        foreach (ModSettingsUi.Page page in Pages)
        {
            if (string.Equals(page.Mod, mod, StringComparison.OrdinalIgnoreCase))
            {
                return page;
            }
        }
        return null;
    }

    /// <summary>
    /// One mod's page as the host's preview gets it, built from the given
    /// settings texts, together with the declared value of each shown row.
    /// </summary>
    public static (Page, IReadOnlyList<float>) PreviewPage(
        string mod, string title, string settingsText, string settingsUiText)
    {
        // Unlike Build, this works from the given texts rather than the mounted files, skips the
        // owner check and is never cached.
        var declared = ModSettings.Parse(mod, settingsText);
        GDDict meta = null;
        // A UI text that is not a JSON object leaves meta null, so every declared key is skipped
        // and the page comes back with no rows, without a warning.
        var parsed = Json.ParseString(settingsUiText);
        if (parsed.VariantType == Variant.Type.Dictionary)
        {
            meta = parsed.AsGodotDictionary();
        }
        var rows = new List<ModSettingsUi.Row>();
        var defaults = new List<float>();
        foreach (var entry in declared)
        {
            string qualified = entry.Key;
            float file = entry.Value;
            // Strips the mod's own prefix: for mod "foo", key "foo.speed" becomes "speed", while
            // "bar.x" stays whole; the variable holds that bare name.
            string owner = qualified.StartsWith(mod + ".", StringComparison.OrdinalIgnoreCase)
                ? qualified[(mod.Length + 1)..]
                : qualified;
            GDDict spec = null;
            // The bare name is tried first, then the qualified key; if the bare name is present
            // but not an object, the short-circuit means the qualified key is never tried and the
            // row is dropped.
            if (meta != null &&
                (meta.TryGetValue(owner, out var entryMeta) || meta.TryGetValue(qualified, out entryMeta))
            && entryMeta.VariantType == Variant.Type.Dictionary)
            {
                spec = entryMeta.AsGodotDictionary();
            }
            if (spec != null)
            {
                rows.Add(Describe(mod, qualified, owner, file, spec));
                // Kept in step with rows, so defaults[i] is the declared value behind rows[i].
                defaults.Add(file);
            }
        }
        return (new Page(mod, title, rows), defaults);
    }

    private static List<Page> _pages;
    /// <summary>
    /// Held so Pages can tell, by reference, whether ModSettings.Defaults has been replaced since
    /// the last build.
    /// </summary>
    private static IReadOnlyDictionary<string, float> _builtFor;
    private static string _builtCulture;
    private static ModText.Tables _builtTables;

    /// <summary>
    /// Every key in the description becomes a row whether or not any settings.json declares it; the
    /// owner name fills the row's Mod, and a key whose spec is not an object still yields a row
    /// labelled from the key.
    /// </summary>
    public static IReadOnlyList<ModSettingsUi.Row> DescribeRows(string owner, string description)
    {
        var rows = new List<Row>();
        var doc = Json.ParseString(description);
        if (doc.VariantType != Variant.Type.Dictionary)
        {
            GD.PushWarning($"[settings-page] {owner}: the description is not a JSON object");
            return rows;
        }
        foreach (var entry in doc.AsGodotDictionary())
        {
            var spec = entry.Value.VariantType == Variant.Type.Dictionary
                ? entry.Value.AsGodotDictionary() : null;
            string def = DefaultText(spec);
            // Only "true" or "1" read as 1; anything else is parsed as an invariant float or falls
            // to 0, so "false" gives 0, "2.5" gives 2.5 and a text default such as "high" gives 0,
            // which then steers the toggle-or-slider inference.
            float defaultNumber = def.ToLowerInvariant() is "true" or "1" ? 1f
                : (float.TryParse(def, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float parsed) ? parsed : 0f);
            string key = entry.Key.AsString();
            // Switches mode lets text option values through, and the key serves as both the stored
            // key and the name used for the default label.
            rows.Add(Describe(owner, key, key, defaultNumber, spec, switches: true));
        }
        return rows;
    }

    /// <summary>
    /// Every page, built from the enabled mods' settings.json + settings.ui.json,
    /// rebuilt when the declared defaults, the game culture or the mounted text
    /// tables change.
    /// </summary>
    public static IReadOnlyList<ModSettingsUi.Page> Pages
    {
        get
        {
            var defaults = ModSettings.Defaults;
            var culture = Engine_GameCulture.Current;
            var tables = ModText.Mounted;
            // Any one of the four differences forces a full rebuild; the three snapshot fields are
            // then updated together so the next read compares against the same build.
            if (_pages == null || !ReferenceEquals(_builtFor, defaults)
                               || _builtCulture != culture
                               || !ReferenceEquals(_builtTables, tables))
            {
                _pages = Build(defaults);
                _builtFor = defaults;
                _builtCulture = culture;
                _builtTables = tables;
            }
            return _pages;
        }
    }

    /// <summary>One menu row per page, each opening that mod's page.</summary>
    public static IReadOnlyList<Engine_UiMenuSources.Row> Rows(string argument)
    {
        var rows = new List<Engine_UiMenuSources.Row>();
        foreach (ModSettingsUi.Page page in Pages)
        {
            // The command text equals the Page's Name for the same mod.
            rows.Add(new Engine_UiMenuSources.Row("modsettings:" + page.Mod, page.Title, string.Empty,
                0, 0u, 11, false, false, OpenCommandPrefix + page.Mod, "", "",
                false, false, true, false, Engine_UiMenuConstants.Emphasis.None, false, true, 0u));
        }
        return rows;
    }

    /// <summary>
    /// Gathers claimed keys per mod, loads each mod's UI spec, resolves titles, then emits one page
    /// per mod in first-seen order, keeping only keys that have a default, belong to that mod and
    /// have an object spec.
    /// </summary>
    private static List<Page> Build(IReadOnlyDictionary<string, float> defaults)
    {
        // Records each mod when it first claims a key, so pages follow the order settings.json
        // files were read rather than dictionary order.
        var order = new List<string>();
        var keysByMod = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // One claim per mod: the keys its settings.json declares, in order.
        void Claim(string mod, string key)
        {
            // A mod's first claim creates its list and fixes its place in order; a repeated key is
            // ignored so it yields one row.
            if (!keysByMod.TryGetValue(mod, out var keys))
            {
                keys = new List<string>();
                keysByMod[mod] = keys;
                order.Add(mod);
            }
            if (!keys.Contains(key))
            {
                keys.Add(key);
            }
        }

        foreach (var (mod, text) in ModEntries.ReadEnabledText("settings.json"))
        {
            var parsed = Json.ParseString(text);
            // A settings.json that is not an object is skipped silently here; only
            // settings.ui.json warns.
            if (parsed.VariantType != Variant.Type.Dictionary)
            {
                continue;
            }
            foreach (var entry in parsed.AsGodotDictionary())
            {
                string section = entry.Key.AsString();
                // An object value is a section whose inner keys become "section.key", so {"foo":
                // {"speed": 2}} claims "foo.speed"; any other value claims the top-level key as it
                // stands, and only one level is flattened.
                if (entry.Value.VariantType == Variant.Type.Dictionary)
                {
                    foreach (var inner in entry.Value.AsGodotDictionary())
                    {
                        Claim(mod, section + "." + inner.Key.AsString());
                    }
                    continue;
                }
                Claim(mod, section);
            }
        }

        // Keyed case-insensitively so mod names match those in keysByMod regardless of spelling.
        var metaByMod = new Dictionary<string, GDDict>(StringComparer.OrdinalIgnoreCase);
        foreach (var (mod, text) in ModEntries.ReadEnabledText(ModSettingsUiPath))
        {
            var parsed = Json.ParseString(text);
            if (parsed.VariantType == Variant.Type.Dictionary)
            {
                metaByMod[mod] = parsed.AsGodotDictionary();
            }
            else
            {
                GD.PushWarning($"[mod-settings] {mod}:{ModSettingsUiPath} is not a JSON object; ignored");
            }
        }

        var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (ModInstall install in ModSession.Resolve(Engine_GameAssets.ModsRoot).Item2)
        {
            // An empty metadata title falls back to the install name; a later install with the
            // same name overwrites the earlier entry.
            titles[install.Name] = install.Metadata.Title.Length != 0
                ? ModText.Game(install.Metadata.Title)
                : install.Name;
        }

        var pages = new List<Page>();
        foreach (string mod in order)
        {
            var rows = new List<Row>();
            metaByMod.TryGetValue(mod, out var meta);
            foreach (string key in keysByMod[mod])
            {
                // A claimed key missing from the merged defaults has no value to show and gets no
                // row.
                if (!defaults.TryGetValue(key, out float file))
                {
                    continue;
                }
                // When Owners assigns the key to a different mod, that mod's page shows it
                // instead; a key with no recorded owner stays here.
                if (ModSettings.Owners.TryGetValue(key, out var owner)
                    && !string.Equals(owner, mod, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string name = key.StartsWith(mod + ".", StringComparison.OrdinalIgnoreCase)
                    ? key[(mod.Length + 1)..]
                    : key;
                GDDict spec = null;
                if (meta != null &&
                    (meta.TryGetValue(name, out var entryMeta) || meta.TryGetValue(key, out entryMeta))
                && entryMeta.VariantType == Variant.Type.Dictionary)
                {
                    spec = entryMeta.AsGodotDictionary();
                }
                if (spec != null)
                {
                    rows.Add(Describe(mod, key, name, file, spec));
                }
            }
            // A mod whose keys all lack a spec gets no page at all, so a settings.json alone never
            // puts a mod in the menu.
            if (rows.Count != 0)
            {
                pages.Add(new Page(mod, titles.TryGetValue(mod, out var title) ? title : mod, rows));
            }
        }
        return pages;
    }

    /// <summary>
    /// The row's Default carries the spec's raw "default" text, which IndexOfStored falls back to
    /// for empty or unmatched stored values.
    /// </summary>
    private static Row Describe(string mod, string key, string name, float file, GDDict spec,
        bool switches = false) =>
        DescribeRow(mod, key, name, file, spec, switches) with { Default = DefaultText(spec) };

    /// <summary>The spec's "default" as text, or empty.</summary>
    private static string DefaultText(GDDict spec)
    {
        if (spec == null || !spec.TryGetValue("default", out var value))
        {
            return string.Empty;
        }
        // Numbers go through double with the invariant culture, so 3 gives "3" and 0.5 gives
        // "0.5"; arrays, objects and null give empty text.
        return value.VariantType switch
        {
            Variant.Type.Bool => value.AsBool() ? "true" : "false",
            Variant.Type.Int or Variant.Type.Float =>
                value.AsDouble().ToString(CultureInfo.InvariantCulture),
            Variant.Type.String => value.AsString(),
            _ => string.Empty,
        };
    }

    private static Row DescribeRow(string mod, string key, string name, float file, GDDict spec,
        bool switches)
    {
        // Without a label the name with underscores turned to spaces is shown, so "max_speed"
        // reads "max speed"; label and description both pass through ModText.Game.
        string label = ModText.Game(Text(spec, "label", name.Replace('_', ' ')));
        string description = ModText.Game(Text(spec, "description", string.Empty));
        // The type is trimmed and lowercased so " Choice " and "choice" match; a missing or
        // non-string type is empty.
        string type = Text(spec, "type", string.Empty).Trim().ToLowerInvariant();
        // A choice with no usable options falls through to the toggle and slider inference below.
        if (type == "choice")
        {
            var options = ChoiceOptions(spec, switches);
            if (options != null && options.Count > 0)
            {
                // A choice's range spans its smallest and largest option values with a step of 1.
                return new Row(mod, key, label, Kind.Choice,
                    options.Min(o => o.Value), options.Max(o => o.Value), 1f, description, options);
            }
        }
        bool ranged = spec != null
            && (spec.ContainsKey("min") || spec.ContainsKey("max") || spec.ContainsKey("step"));
        // With no type, a value of exactly 0 or 1 and no min, max or step, the row is inferred as
        // a toggle; a declared 0.5 becomes a slider instead.
        if (type == "toggle" || (type.Length == 0 && !ranged && (file == 0f || file == 1f)))
        {
            return new Row(mod, key, label, Kind.Toggle, 0f, 1f, 1f, description);
        }
        // The default range runs from 0 to twice the declared value: 3 gives 0 to 6, -2 gives -4
        // to 0, and 0 gives 0 to 0, which the next check widens.
        float min = Number(spec, "min", MathF.Min(0f, 2f * file));
        float max = Number(spec, "max", MathF.Max(0f, 2f * file));
        // An empty or inverted range is widened by twice the value's magnitude, or by 1 for a zero
        // value: value 0 gives 0 to 1, and a spec min of 10 with value 3 gives 10 to 16.
        if (max <= min)
        {
            max = min + (file != 0f ? MathF.Abs(file) * 2f : 1f);
        }
        // The default step is a twentieth of the value's magnitude, so 3 steps by 0.15, and a zero
        // value steps by 0.05.
        float step = Number(spec, "step", file != 0f ? MathF.Abs(file) / 20f : 0.05f);
        // A zero or negative step from the spec becomes a twentieth of the range.
        if (step <= 0f)
        {
            step = (max - min) / 20f;
        }
        // The range is widened to include the declared value so it can always be selected.
        if (file < min)
        {
            min = file;
        }
        if (file > max)
        {
            max = file;
        }
        return new Row(mod, key, label, Kind.Slider, min, max, step, description);
    }

    /// <summary>
    /// The options of a choice. With <paramref name="textValues"/>, a text value
    /// is kept as text and numbered by its position; otherwise only numeric and
    /// boolean values count.
    /// </summary>
    private static List<Option> ChoiceOptions(GDDict spec, bool textValues)
    {
        var options = new List<Option>();
        if (spec == null || !spec.TryGetValue("options", out var list)
            || list.VariantType != Variant.Type.Array)
        {
            // Returns an empty list rather than null when options are missing or not an array.
            return options;
        }
        foreach (Variant item in list.AsGodotArray())
        {
            // Items that are not objects, or have no "value", are skipped without a warning.
            if (item.VariantType != Variant.Type.Dictionary)
            {
                continue;
            }
            var entry = item.AsGodotDictionary();
            if (!entry.TryGetValue("value", out var value))
            {
                continue;
            }
            // A text value is kept only in switches mode and numbered by its position, so
            // ["low","high"] get 0 and 1; elsewhere text values are dropped, and only string
            // aliases are kept.
            if (value.VariantType == Variant.Type.String && textValues)
            {
                var aliases = new List<string>();
                if (entry.TryGetValue("aliases", out var aliasList)
                    && aliasList.VariantType == Variant.Type.Array)
                {
                    foreach (Variant alias in aliasList.AsGodotArray())
                    {
                        if (alias.VariantType == Variant.Type.String)
                        {
                            aliases.Add(alias.AsString());
                        }
                    }
                }
                string text = value.AsString();
                // Without a label the option shows its own text.
                options.Add(new Option(options.Count, ModText.Game(Text(entry, "label", text)), text, aliases));
            }
            else if (value.VariantType is Variant.Type.Bool or Variant.Type.Int or Variant.Type.Float)
            {
                // A bool counts as 1 or 0; ints and floats are narrowed to float.
                float number = value.VariantType == Variant.Type.Bool
                    ? (value.AsBool() ? 1f : 0f)
                    : (float)value.AsDouble();
                options.Add(new Option(number,
                    ModText.Game(Text(entry, "label", number.ToString(CultureInfo.InvariantCulture)))));
            }
        }
        return options;
    }

    private static string Text(GDDict spec, string field, string fallback)
    {
        // A field that is present but not a string, such as "label": 5, also yields the fallback.
        if (spec == null || !spec.TryGetValue(field, out var value)
            || value.VariantType != Variant.Type.String)
        {
            return fallback;
        }
        return value.AsString();
    }

    private static float Number(GDDict spec, string field, float fallback)
    {
        // Bools are not numbers here, so "min": true falls back.
        if (spec != null && spec.TryGetValue(field, out var value)
            && value.VariantType is Variant.Type.Int or Variant.Type.Float)
        {
            return (float)value.AsDouble();
        }
        return fallback;
    }

    public enum Kind
    {
        Slider,
        Toggle,
        Choice,
    }

    /// <summary>
    /// Default stays empty unless Describe fills it with the spec's default text.
    /// </summary>
    public sealed record Row(string Mod, string Key, string Label, Kind Kind,
        float Min, float Max, float Step, string Description,
        IReadOnlyList<Option> Options = null, string Default = "")
    {
        /// <summary>The value as it reads right now, or <see cref="Min"/> if none.</summary>
        public float Current => ModSettings.TryGet(Key, out var value) ? value : Min;

        /// <summary>
        /// A slider offers one choice per step plus the endpoint: 0 to 6 by 0.15 gives 40 + 1 = 41;
        /// a choice always reports at least 1.
        /// </summary>
        public int Choices => Kind switch
        {
            Kind.Toggle => 2,
            Kind.Choice => Math.Max(1, Options?.Count ?? 0),
            _ => (int)MathF.Round((Max - Min) / Step) + 1,
        };

        /// <summary>
        /// Indices past either end are clamped, so slider index 41 at 0.15 steps gives 6.15,
        /// clamped to 6.
        /// </summary>
        public float ValueAt(int index) => Kind switch
        {
            Kind.Toggle => index == 0 ? 0f : 1f,
            Kind.Choice => Options != null && Options.Count > 0 ? Options[Math.Clamp(index, 0, Options.Count - 1)].Value : Min,
            _ => Math.Clamp(Min + (index * Step), Min, Max),
        };

        /// <summary>
        /// Maps a number back to the menu index that ValueAt would produce for it.
        /// </summary>
        public int IndexOf(float value)
        {
            switch (Kind)
            {
                case Kind.Toggle:
                    // Any nonzero value reads as on.
                    return value == 0f ? 0 : 1;
                case Kind.Choice:
                    // The option whose numeric value is nearest.
                    int best = 0;
                    // A strict comparison keeps the earliest of equally near options; with no
                    // options the answer is 0.
                    for (int i = 1; Options != null && i < Options.Count; i++)
                    {
                        if (MathF.Abs(Options[i].Value - value) < MathF.Abs(Options[best].Value - value))
                        {
                            best = i;
                        }
                    }
                    return best;
                default:
                    // Rounds to the nearest step and clamps: value 1 with min 0 and step 0.15
                    // gives 6.67, rounding to index 7.
                    return Math.Clamp((int)MathF.Round((value - Min) / Step), 0, Choices - 1);
            }
        }

        /// <summary>Where a *stored* value sits among the choices.</summary>
        /// <remarks>
        /// A choice whose options carry text names it by TEXT or by one of its
        /// aliases. A value no longer offered falls back to its declared default,
        /// then the first option.
        /// </remarks>
        public int IndexOfStored(string stored)
        {
            // Whitespace and surrounding quotes are removed, so "\"high\"" matches the option
            // high; empty text reads as the row's Default.
            string text = (stored ?? string.Empty).Trim().Trim('"');
            if (text.Length == 0)
            {
                text = Default;
            }
            bool looksNumeric = float.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out float number);
            switch (Kind)
            {
                case Kind.Toggle:
                    string lowered = text.ToLowerInvariant();
                    // Only true, 1 or on, in any case, switch on; any other text, including yes,
                    // reads as off.
                    return lowered is "true" or "1" or "on" ? 1 : 0;

                case Kind.Choice:
                    // Text matching applies only when some option carries text; purely numeric
                    // choices fall through to IndexOf below.
                    if (Options != null && Options.Count > 0
                        && Options.Any(o => o.Text != null))
                    {
                        // The first option whose text or any alias equals the stored text,
                        // ignoring case, wins.
                        for (int i = 0; i < Options.Count; i++)
                        {
                            if (string.Equals(Options[i].Text, text,
                                    StringComparison.OrdinalIgnoreCase)
                                || Options[i].Aliases?.Any(a => string.Equals(a, text,
                                    StringComparison.OrdinalIgnoreCase)) == true)
                            {
                                return i;
                            }
                        }
                        int nearest = -1;
                        // A numeric stored value picks the option with the nearest numeric text,
                        // skipping options whose text is not a number; "45" between "30" and "60"
                        // ties and keeps "30".
                        for (int i = 0; looksNumeric && i < Options.Count; i++)
                        {
                            if (float.TryParse(Options[i].Text, NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out float optionNumber)
                                && (nearest < 0
                                    || MathF.Abs(optionNumber - number)
                                        < MathF.Abs(float.Parse(Options[nearest].Text,
                                            CultureInfo.InvariantCulture) - number)))
                            {
                                nearest = i;
                            }
                        }
                        // With no match the row's Default is tried once; when the stored text
                        // already equals Default the recursion stops at the first option.
                        return nearest >= 0 ? nearest
                            : (stored != Default ? IndexOfStored(Default) : 0);
                    }
                    break;
            }
            // For sliders and numeric choices, non-numeric text lands on index 0.
            return looksNumeric ? IndexOf(number) : 0;
        }

        /// <summary>
        /// The TEXT a choice commits for an option: its own text when it has one,
        /// else the number it is.
        /// </summary>
        public string StoredAt(int index)
        {
            if (Kind == Kind.Toggle)
            {
                return index == 0 ? "false" : "true";
            }
            // The index is clamped as in ValueAt; an option without text, or any slider, stores
            // its number in invariant form, such as 0.15.
            if (Kind == Kind.Choice && Options is { Count: > 0 }
                                    && Options[Math.Clamp(index, 0, Options.Count - 1)].Text
                                        is { } text)
            {
                return text;
            }
            return ValueAt(index).ToString(CultureInfo.InvariantCulture);
        }

        public string Caption(int index)
        {
            if (Kind == Kind.Toggle)
            {
                // Toggle captions come from the word table rather than the numbers 0 and 1.
                return ModText.Word(index == 0 ? "GUI_CONTROLS_OFF" : "GUI_CONTROLS_ON");
            }
            if (Kind == Kind.Choice)
            {
                if (Options == null || Options.Count <= 0)
                {
                    return string.Empty;
                }
                return Options[Math.Clamp(index, 0, Options.Count - 1)].Label;
            }
            // Steps below 1 show as many decimals as the step needs, capped at 3. A step of 0.05
            // shows two decimals, 0.25 two and 0.001 three.
            int decimals = 0;
            float scaled = Step;
            // The tolerance is relative to the scaled step; any step of 1 or more skips the loop
            // and shows whole numbers.
            while (Step < 1f && decimals < 3 && MathF.Abs(scaled - MathF.Round(scaled)) > 1e-3f * scaled)
            {
                decimals++;
                scaled = Step * MathF.Pow(10f, decimals);
            }
            return ValueAt(index).ToString("F" + decimals.ToString(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>One page per mod that declared visible settings. Names are the
    /// open command for the mod.</summary>
    public sealed class Page(string mod, string title, IReadOnlyList<Row> settings) : Engine_UiHostOptionsPage
    {
        public string Mod { get; } = mod;
        public IReadOnlyList<Row> Settings { get; } = settings;

        /// <summary>
        /// The name is the same command text the mod's menu row runs.
        /// </summary>
        public override string Name => OpenCommandPrefix + Mod;
        public override string Title { get; } = title;
        public override int Count => Settings.Count;
        public override string RowTitle(int row) => Settings[row].Label;
        public override int Choices(int row) => Settings[row].Choices;
        public override string Caption(int row, int index) => Settings[row].Caption(index);

        public override int[] Read()
        {
            var indices = new int[Settings.Count];
            for (int i = 0; i < indices.Length; i++)
            {
                // A key with no current value reads as the row's Min, which IndexOf places at the
                // first index.
                indices[i] = Settings[i].IndexOf(Settings[i].Current);
            }
            return indices;
        }

        // Persisted on each change.
        public override void Changed(int row, int index)
        {
            var setting = Settings[row];
            // Each change is saved immediately as the number the index stands for; choice text is
            // not used on this page.
            ModSettings.Persist(setting.Key, setting.ValueAt(index));
        }
    }

    /// <summary>
    /// A page of switches built from a JSON description: each row reads its
    /// stored text through the engine's switches, and the whole page is written
    /// back together on commit.
    /// </summary>
    public sealed class SwitchPage(string name, string title, IReadOnlyList<Row> rows) : Engine_UiHostOptionsPage
    {
        public static SwitchPage FromDescription(string name, string title, string description) =>
            new(name, title, ModSettingsUi.DescribeRows(name, description));

        public IReadOnlyList<Row> Settings { get; } = rows;
        public override string Name { get; } = name;
        public override string Title { get; } = title;
        public override int Count => Settings.Count;
        public override string RowTitle(int row) => Settings[row].Label;
        public override int Choices(int row) => Settings[row].Choices;
        public override string Caption(int row, int index) => Settings[row].Caption(index);

        /// <summary>The row a setting key names, or null.</summary>
        public Row RowFor(string key) =>
            Settings.FirstOrDefault(row => string.Equals(row.Key, key, StringComparison.Ordinal));

        /// <summary>
        /// A missing switch reads as empty text, which IndexOfStored treats as the row's Default.
        /// </summary>
        public override int[] Read() => Read(key =>
            Engine_Switches.String(key, string.Empty));

        /// <summary>
        /// What the page shows, given each key's stored switch spelling: the
        /// index each row reads as among its own choices.
        /// </summary>
        public int[] Read(Func<string, string> read)
        {
            var indices = new int[Settings.Count];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = Settings[i].IndexOfStored(read(Settings[i].Key));
            }
            return indices;
        }

        /// <summary>
        /// The index function maps a row number to its selected index; each key is paired with the
        /// text StoredAt produces for that selection.
        /// </summary>
        public IReadOnlyDictionary<string, string> Values(Func<int, int> index)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < Settings.Count; i++)
            {
                values[Settings[i].Key] = Settings[i].StoredAt(index(i));
            }
            return values;
        }

        /// <summary>
        /// Every row's value is written in one call, and the result of that write is what Commit
        /// reports.
        /// </summary>
        public override bool Commit(Func<int, int> index) =>
            Engine_UiScreenActions.WriteSettings(Values(index), null);
    }

    /// <summary>
    /// One answer of a choice: the number it stands for, its label, and for a
    /// text-valued choice the text it stores and the aliases that also name it.
    /// </summary>
    public readonly record struct Option(float Value, string Label,
        string Text = null, IReadOnlyList<string> Aliases = null);
}
