/*
 * Turns the JSON files one level under spells/ in each overlay into replacements for the eight
 * shipped spell types. Apply walks the overlays in load order and reads their files through
 * ReadSpells. It parses each with TryParse and keeps the last spell per type. Then, for each
 * surviving type in ascending order, it adds Lua from GenerateLua to ModLua.ExtraInitSources,
 * queues name and description rows, mounts icon and card files as virtual files, and collects FX
 * recipes built from LookRecipesJson. The static _labels set carries the contributed Lua labels
 * from one Apply to the next, so a re-apply first withdraws the previous spells' Lua.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Fx;
using Peldelix.Gdb;
using Peldelix.Text;

namespace Peldelix.Mods;

/// <summary>
/// Spells a package can <b>replace</b>. Each spell stands in for one of the eight shipped
/// spell types: it contributes Lua that runs on every cast of that type, and it can overlay
/// the type's wheel icon, its card texture, its name and description text rows, and an FX
/// recipe for its look.
/// </summary>
public static class ModSpells
{
    /// <summary>
    /// Relative folder inside a package or asset root; IsSpellFile matches it case-sensitively
    /// against the normalized path, and ReadSpells' warnings use it to rebuild the file name.
    /// </summary>
    public const string Folder = "spells/";

    /// <summary>The five power levels the shipped tables carry.</summary>
    private const int MaxLevel = 5;

    /// <summary>How long an active look outlives its last cast.</summary>
    private const float DefaultLookSeconds = 8f;

    /// <summary>The recipe source this subsystem contributes under.</summary>
    private const string RecipeSource = "spells";

    /// <summary>The eight replaceable slots, in type order.</summary>
    public static readonly string[] TypeNames =
    [
        "Lightning", "Fireball", "SlowTime", "Blades",
        "Vortex", "Chaos", "ForcePush", "RaiseDead",
    ];

    /// <summary>The shipped text tag stem, wheel icon and card texture of each slot.</summary>
    private static readonly (string Tag, string WheelIcon, string Card)[] Shipped =
    [
        ("LIGHTNING", "will_shock", "shock_spell"),
        ("FIREBALL", "will_blast", "blast_spell"),
        ("SLOWTIME", "icon_will_time_control", "time_spell"),
        ("SWORDS", "will_sword_of_damocles", "swords_spell"),
        ("VORTEX", "will_vortex", "vortex_spell"),
        ("CHAOS", "will_chaos", "chaos_spell"),
        ("FORCE_PUSH", "will_force_push", "forcepush"),
        ("DEAD_RISING", "will_dead_rising", "dead_rising"),
    ];

    /// <summary>Names a spell can be written under besides its digit and its type name.</summary>
    private static readonly Dictionary<string, int> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["swords"] = 3, ["sword"] = 3, ["timecontrol"] = 2, ["time"] = 2,
        ["deadrising"] = 7, ["shock"] = 0, ["blast"] = 1,
    };

    /// <summary>Labels of the Lua sources the last apply contributed.</summary>
    private static readonly HashSet<string> _labels = new(StringComparer.Ordinal);

    /// <summary>
    /// Accepts a slot index, a type name or an alias. For example "3" gives 3, "Slow Time" gives 2
    /// after the space is stripped, and "dead_rising" gives 7 through the alias "deadrising". On
    /// failure it returns false with type left at -1.
    /// </summary>
    public static bool TryResolveType(string text, out int type)
    {
        type = -1;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string trimmed = text.Trim();
        // Anything that parses as an integer is judged only as an index: "8" or "-1" is refused
        // outright and never compared against the names.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
        {
            if (index < 0 || index >= TypeNames.Length) return false;
            type = index;
            return true;
        }

        // Spaces, underscores and hyphens are dropped so "Force-Push" and "force_push" both reach
        // the case-insensitive compare with "ForcePush".
        string name = trimmed.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty);
        for (int i = 0; i < TypeNames.Length; i++)
        {
            if (string.Equals(TypeNames[i], name, StringComparison.OrdinalIgnoreCase))
            {
                type = i;
                return true;
            }
        }
        // Aliases are tried only after the type names, on the same stripped text, so "timecontrol"
        // also covers "time control" and "time_control".
        if (Aliases.TryGetValue(name, out int alias))
        {
            type = alias;
            return true;
        }
        return false;
    }

    /// <summary>The six shipped "GUI_SCREEN_ABILITIES_WILL_<i>X</i>_NAME_LEVEL_<i>NN</i>" tags of a slot, weakest first.</summary>
    public static IReadOnlyList<string> NameTags(int type)
    {
        var tags = new List<string>(6);
        // Runs through MaxLevel + 1, so six tags come out (levels 01 to 06). Info takes index
        // MaxLevel, the last of these, as the strongest name. The type must be 0..7, or the
        // Shipped lookup throws.
        for (int level = 1; level <= MaxLevel + 1; level++)
            tags.Add($"GUI_SCREEN_ABILITIES_WILL_{Shipped[type].Tag}_NAME_LEVEL_{level:00}");
        return tags;
    }

    /// <summary>The shipped description tags of a slot, plus the extra chaos tag.</summary>
    public static IReadOnlyList<string> DescriptionTags(int type)
    {
        var tags = new List<string>(6);
        for (int level = 1; level <= MaxLevel; level++)
            tags.Add($"GUI_SCREEN_ABILITIES_WILL_{Shipped[type].Tag}_DESC_LEVEL_{level:00}");
        // Only slot 5, whose type name is "Chaos", gets a sixth description tag. Every other slot
        // has exactly the five level tags.
        if (type == 5) tags.Add("GUI_SCREEN_ABILITIES_WILL_CHAOSDESC_LEVEL_01");
        return tags;
    }

    /// <summary>The loose wheel icon the game shows for a slot.</summary>
    public static string WheelIconPath(int type) =>
        "art/gui/wheelicons/abilities/" + Shipped[type].WheelIcon + ".tex";

    /// <summary>The tarot card texture a slot names, under the board's own folder.</summary>
    public static string CardPath(int type) => "art/gui/abilitytarot/" + Shipped[type].Card + ".tex";

    /// <summary>The slot's strongest name tag and its wheel icon path, or null for an unknown type.</summary>
    public static (string Name, string WheelIcon)? Info(int type)
    {
        // This range check is what turns an unknown type into null; NameTags and WheelIconPath
        // themselves would throw on it.
        if (type < 0 || type >= Shipped.Length) return null;
        return (NameTags(type)[MaxLevel], WheelIconPath(type));
    }

    /// <param name="mod">Folder or package name, kept with the spell for reports.</param>
    /// <param name="id">File stem.</param>
    public static bool TryParse(
        string mod, string id, string json, out ModSpell? spell, out string error)
    {
        spell = null;
        error = string.Empty;

        JsonDocument document;
        try
        {
            // Comments and trailing commas are tolerated, and LookRecipesJson parses the look with
            // the same options. The document is created outside the using block because it is
            // assigned inside the try.
            document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (JsonException parse)
        {
            error = "not JSON: " + parse.Message;
            return false;
        }

        // Disposing the document returns its pooled buffers. The parsed values that outlive it are
        // strings copied out with GetString or GetRawText.
        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = "the file is not a JSON object";
                return false;
            }

            if (!root.TryGetProperty("replaces", out JsonElement replaces))
            {
                error = "\"replaces\" is required: one of " + string.Join(", ", TypeNames) + " or 0..7";
                return false;
            }
            // The number or name, written as either JSON type.
            string named = replaces.ValueKind switch
            {
                JsonValueKind.Number => replaces.GetRawText(),
                JsonValueKind.String => replaces.GetString() ?? string.Empty,
                _ => replaces.GetRawText(),
            };
            // A JSON number goes through its raw text, so 3 resolves but 3.0 does not parse as an
            // integer, matches no name and is refused.
            if (!TryResolveType(named, out int type))
            {
                error = "\"replaces\": '" + named + "' is not a spell type; the binary has exactly "
                      + string.Join(", ", TypeNames) + " (0..7)";
                return false;
            }

            // Damage defaults to 1, meaning no change. Zero is accepted and a negative value or a
            // non-number is refused. GenerateLua and Apply both treat exactly 1 as "no damage
            // handler".
            float damage = 1f;
            if (root.TryGetProperty("damage", out JsonElement damageElement))
            {
                // TryGetSingle can still fail on a number element, for example one too large for a
                // float. That case is refused with the same message.
                if (damageElement.ValueKind != JsonValueKind.Number
                    || !damageElement.TryGetSingle(out damage) || damage < 0f)
                {
                    error = "\"damage\" must be a non-negative number (a multiplier on every hit of the type)";
                    return false;
                }
            }

            // The look: either none, or one fx recipe body.
            string look = string.Empty;
            // The look defaults are used when the look omits equals or seconds, or gives them as
            // non-numbers; such values are ignored silently rather than refused.
            float lookEquals = 1f;
            float lookSeconds = DefaultLookSeconds;
            if (root.TryGetProperty("look", out JsonElement lookElement))
            {
                if (lookElement.ValueKind != JsonValueKind.Object)
                {
                    error = "\"look\" must be an object: one fx recipe body";
                    return false;
                }
                // The whole look object is kept as raw JSON; LookRecipesJson re-parses it later
                // and drops the keys this parser reads.
                look = lookElement.GetRawText();
                if (lookElement.TryGetProperty("equals", out JsonElement equalsElement)
                    && equalsElement.ValueKind == JsonValueKind.Number)
                {
                    lookEquals = equalsElement.GetSingle();
                }
                if (lookElement.TryGetProperty("seconds", out JsonElement secondsElement)
                    && secondsElement.ValueKind == JsonValueKind.Number)
                {
                    // Seconds are floored at 0.1. For example 0 or -5 becomes 0.1, so the look
                    // always stays on for a short while after a cast.
                    lookSeconds = Math.Max(0.1f, secondsElement.GetSingle());
                }
            }

            // Name, description, icon, card and the two Lua bodies default to empty strings. Apply
            // and GenerateLua test those lengths to decide what to overlay or register.
            spell = new ModSpell(
                mod, id, type,
                Text(root, "name"), Text(root, "description"),
                Text(root, "icon"), Text(root, "card"),
                damage, look, lookEquals, lookSeconds,
                Text(root, "on_cast"), Text(root, "on_hit"));
            return true;
        }
    }

    /// <summary>
    /// Returns the string value of a key, or empty when the key is absent or holds any other JSON
    /// type, so a numeric "name" is dropped without an error.
    /// </summary>
    private static string Text(JsonElement root, string key) =>
        root.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>The Lua a spell contributes.</summary>
    public static string GenerateLua(ModSpell spell)
    {
        var source = new StringBuilder();
        // The label is embedded in the Lua as a quoted string for the error text, while the header
        // comment below uses it raw.
        string label = LuaString(spell.Label);
        bool hasLook = spell.Look.Length != 0;

        source.Append("-- ").Append(spell.Label).Append(": a stand-in for spell type ")
            .Append(spell.Type).Append(" (").Append(TypeNames[spell.Type]).Append(")\n");
        source.Append("local SPELL_TYPE = ").Append(spell.Type).Append('\n');
        // The "R" format with the invariant culture writes a dot decimal that Lua can read under
        // any system culture. For example 1.5f is written as 1.5.
        source.Append("local DAMAGE = ")
            .Append(spell.Damage.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
        // When there is no look, LOOK_KEY is nil. That makes the launched handler skip publishing,
        // and no tick handler is emitted.
        source.Append("local LOOK_KEY = ").Append(hasLook ? LuaString(spell.LookKey) : "nil").Append('\n');
        source.Append("local LOOK_VALUE = ")
            .Append(spell.LookEquals.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
        source.Append("local LOOK_SECONDS = ")
            .Append(spell.LookSeconds.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
        // Each generated chunk keeps its own clock and deadline as locals, so two spells' looks
        // time out independently.
        source.Append("local clock, look_until = 0, nil\n");

        // Errors from the spell's own code are collected, not raised.
        source.Append("local function fail(where, err)\n");
        // Errors from user code are appended, one line each and prefixed with the spell label, to
        // the global PeldelixModErrors string instead of being raised into the event dispatch.
        source.Append("\tPeldelixModErrors = (PeldelixModErrors or '') .. ").Append(label)
            .Append(" .. ' ' .. where .. ': ' .. tostring(err) .. '\\n'\n");
        source.Append("end\n");
        // The package's on_cast and on_hit text is pasted verbatim as the function body, with e as
        // the event table.
        source.Append("local function on_cast(e)\n").Append(spell.OnCast).Append("\nend\n");
        source.Append("local function on_hit(e)\n").Append(spell.OnHit).Append("\nend\n");

        // The type a launch asked for is remembered per caster and slot until it is launched.
        source.Append("Peldelix._spells = Peldelix._spells or { pending = {} }\n");
        // Peldelix._spells is created by the first chunk to run and reused by later ones. All
        // replaced spells therefore share one pending table keyed by caster and slot.
        source.Append("local pending = Peldelix._spells.pending\n");
        source.Append("local function slot_key(e) return tostring(e.caster) .. ':' .. tostring(e.slot) end\n");

        // Every chunk registers this same handler. Repeated writes of the same type are harmless,
        // since they store an identical value.
        source.Append("Peldelix.on('spell_launch', function(e)\n");
        source.Append("\tpending[slot_key(e)] = e.type\n");
        source.Append("end)\n");

        source.Append("Peldelix.on('spell_launched', function(e)\n");
        source.Append("\tlocal key = slot_key(e)\n");
        // Only the chunk whose type matches the remembered launch handles it. Clearing the entry
        // at the next step keeps a later cast from the same caster and slot from matching on an
        // old launch.
        source.Append("\tif pending[key] ~= SPELL_TYPE then return end\n");
        source.Append("\tpending[key] = nil\n");
        source.Append("\te.type = SPELL_TYPE\n");
        source.Append("\tif LOOK_KEY then\n");
        source.Append("\t\tlook_until = clock + LOOK_SECONDS\n");
        source.Append("\t\tif Peldelix.publish then Peldelix.publish(LOOK_KEY, LOOK_VALUE) end\n");
        source.Append("\tend\n");
        // pcall isolates the package's code: a runtime error is recorded through fail, and the
        // launch event continues to other handlers.
        source.Append("\tlocal ok, err = pcall(on_cast, e)\n");
        source.Append("\tif not ok then fail('on_cast', err) end\n");
        source.Append("end)\n");

        // The hit multiplier is registered only when damage differs from exactly 1. For example,
        // with DAMAGE 0.5 a numeric hit of 40 on this type becomes 20, and non-numeric damage is
        // left alone.
        if (spell.Damage != 1f)
        {
            source.Append("Peldelix.on('hit', function(e)\n");
            source.Append("\tif e.spell_type == SPELL_TYPE and type(e.damage) == 'number' then ");
            source.Append("e.damage = e.damage * DAMAGE end\n");
            source.Append("end)\n");
        }

        // A body of only whitespace registers no handler, though on_hit is still defined above.
        if (spell.OnHit.Trim().Length != 0)
        {
            source.Append("Peldelix.on('hit_landed', function(e)\n");
            // The handler returns early for other spell types, and also when
            // Peldelix.event_replica exists and returns true.
            source.Append("\tif e.spell_type ~= SPELL_TYPE or (Peldelix.event_replica and Peldelix.event_replica()) "
                + "then return end\n");
            source.Append("\tlocal ok, err = pcall(on_hit, e)\n");
            source.Append("\tif not ok then fail('on_hit', err) end\n");
            source.Append("end)\n");
        }

        if (hasLook)
        {
            // Tick events carry e.seconds; the look is switched off a while after the last cast.
            source.Append("Peldelix.on('tick', function(e)\n");
            // Missing e.seconds counts as 0. For example, with LOOK_SECONDS 8 a cast at clock 12
            // sets the deadline to 20; a recast at 15 moves it to 23, and the key is published as
            // 0 once at that time.
            source.Append("\tclock = clock + (e.seconds or 0)\n");
            source.Append("\tif look_until and clock >= look_until then\n");
            source.Append("\t\tlook_until = nil\n");
            source.Append("\t\tif Peldelix.publish then Peldelix.publish(LOOK_KEY, 0) end\n");
            source.Append("\tend\n");
            source.Append("end)\n");
        }
        return source.ToString();
    }

    /// <summary>
    /// Backslashes are doubled first so the escapes added for quotes and newlines are not doubled
    /// again. For example, a"b becomes "a\"b".
    /// </summary>
    private static string LuaString(string text) =>
        "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";

    /// <summary>
    /// The look as the one recipe the game reads: the recipe's own names (<c>when</c>,
    /// <c>equals</c>, <c>seconds</c>) are the spell's and the body's are the game's.
    /// </summary>
    public static string LookRecipesJson(ModSpell spell)
    {
        using JsonDocument whole = JsonDocument.Parse(spell.Look, new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        });
        using MemoryStream buffer = new();
        // The writer is disposed in its own block before buffer.ToArray. Disposing flushes it;
        // reading the buffer earlier could miss the tail of the JSON.
        using (Utf8JsonWriter json = new(buffer))
        {
            json.WriteStartObject();
            json.WritePropertyName("recipes");
            json.WriteStartArray();
            json.WriteStartObject();
            // The id joins the mod and file stem. For example, mod "arcana" with file fire.json
            // gives "arcana.spells.fire".
            json.WriteString("id", spell.Mod + ".spells." + spell.Id);
            json.WritePropertyName("when");
            json.WriteStartArray();
            json.WriteStringValue("mod:" + spell.LookKey);
            json.WriteEndArray();
            // The trigger is the single key "mod:" plus LookKey, matched against LookEquals. The
            // generated Lua publishes that value on cast and 0 when the look expires.
            json.WriteNumber("equals", spell.LookEquals);
            foreach (JsonProperty property in whole.RootElement.EnumerateObject())
            {
                // These keys are skipped so the body cannot repeat the id, when and equals already
                // written. Seconds is skipped because the Lua timer consumes it, not the recipe.
                if (property.Name is "id" or "when" or "equals" or "seconds") continue;
                property.WriteTo(json);
            }
            json.WriteEndObject();
            json.WriteEndArray();
            json.WriteEndObject();
        }
        // The result is a wrapper object with one entry in its "recipes" array, the form
        // Engine_FxRecipes.Parse is handed in Apply.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Fold every spell file of every enabled package into the mounted game, plus the Lua
    /// each one contributes behind <c>ModLua.ExtraInitSources</c>. A later spell over the
    /// same type wins, and that is reported.
    /// </summary>
    public static List<string> Apply(BnkFileSystem mounted, IReadOnlyList<ModOverlay> overlays)
    {
        // A re-apply replaces the previous spells entirely, so a package since removed
        // no longer injects its Lua into the next loader.
        ModLua.ExtraInitSources.RemoveAll(entry => _labels.Contains(entry.Name));
        // Labels are reset only after the old Lua entries are removed, because RemoveAll reads the
        // previous set.
        _labels.Clear();
        var report = new List<string>();

        // Which spell stands over which type; later packages replace earlier ones.
        var byType = new Dictionary<int, ModSpell>();
        // And how to read each survivor's card and icon back out of its package later.
        var reads = new Dictionary<ModSpell, Func<string, byte[]?>>();
        // Overlays are read in the given order. Within a type, each later parse overwrites the
        // earlier one, which gives the load order precedence the warning reports.
        foreach (ModOverlay overlay in overlays)
        {
            foreach ((string id, string json, Func<string, byte[]?> read) in ReadSpells(overlay))
            {
                if (!TryParse(overlay.Name, id, json, out ModSpell? spell, out string error) || spell is null)
                {
                    GD.PushWarning($"[mods] spell {overlay.Name}/{Folder}{id}.json refused: {error}");
                    continue;
                }
                // A replaced spell leaves only a warning. Its Lua, text, images and look are never
                // contributed, since only byType's survivors are processed below.
                if (byType.TryGetValue(spell.Type, out ModSpell? previous))
                {
                    GD.PushWarning($"[mods] spell {spell.Label} replaces {TypeNames[spell.Type]} over {previous.Label}; "
                                   + "the later mod in the load order wins");
                }
                // The opener is stored per spell so its icon and card are read later from its own
                // package or folder, not from whichever overlay came last.
                byType[spell.Type] = spell;
                reads[spell] = read;
            }
        }

        // Two overlay batches, applied as one each.
        var texts = new List<BabelOverlayRow>();
        var recipes = new List<Engine_FxRecipes.Recipe>();
        // Types are handled in ascending order, so Lua sources, report lines and text rows come
        // out in the same order whatever the load order was.
        foreach (int type in SortedKeys(byType))
        {
            ModSpell spell = byType[type];
            Func<string, byte[]?> read = reads[spell];
            // Every surviving spell contributes Lua, so the report's part list always starts with
            // "lua".
            var parts = new List<string> { "lua" };

            // The label is recorded in _labels in the same step as its Lua is added, so the next
            // Apply can withdraw exactly these entries.
            ModLua.ExtraInitSources.Add((spell.Label, GenerateLua(spell)));
            _labels.Add(spell.Label);

            if (spell.Name.Length != 0)
            {
                // The one name fills all six level tags, so every power level shows the same name.
                // Descriptions likewise fill all of the slot's description tags.
                foreach (string tag in NameTags(type))
                    texts.Add(new BabelOverlayRow { Key = tag, Value = spell.Name, Mod = spell.Mod });
                parts.Add("name");
            }
            if (spell.Description.Length != 0)
            {
                foreach (string tag in DescriptionTags(type))
                    texts.Add(new BabelOverlayRow { Key = tag, Value = spell.Description, Mod = spell.Mod });
                parts.Add("description");
            }

            // The icon and card are listed in the report only when the file was found and, for a
            // PNG, converted; a failed overlay leaves only a warning.
            if (spell.Icon.Length != 0 && Overlay(mounted, spell, spell.Icon, WheelIconPath(type), read))
                parts.Add("icon");
            if (spell.Card.Length != 0 && Overlay(mounted, spell, spell.Card, CardPath(type), read))
                parts.Add("card");

            if (spell.Look.Length != 0)
            {
                // If the FX recipe parser yields no recipe, the look is left out and reported. The
                // Lua still publishes the look key on cast, since GenerateLua decided that from
                // the raw look alone.
                List<Engine_FxRecipes.Recipe> looks =
                    Engine_FxRecipes.Parse(spell.Mod, LookRecipesJson(spell));
                if (looks.Count != 0)
                {
                    recipes.AddRange(looks);
                    parts.Add("look");
                }
                else
                {
                    GD.PushWarning($"[mods] spell {spell.Label}: the look is not a recipe the FX recipes read; left out");
                }
            }

            // The report rounds to two decimals. For example 1.333 shows as "damage x1.33", and
            // 0.5 shows as "damage x0.5".
            if (spell.Damage != 1f) parts.Add("damage x" + spell.Damage.ToString("0.##", CultureInfo.InvariantCulture));
            report.Add($"{spell.Label} stands in for {TypeNames[type]} ({type}): "
                       + string.Join(", ", parts));
        }
        // Text rows go out in one batch per language table. Recipes are handed over even when the
        // list is empty, so the spells source receives this apply's set every time.
        if (texts.Count != 0) ApplyRows(mounted, texts, report);
        Engine_FxRecipes.Contribute(RecipeSource, recipes);
        return report;
    }

    /// <summary>Every overlaid type, least first.</summary>
    private static IEnumerable<int> SortedKeys(Dictionary<int, ModSpell> byType)
    {
        // The keys are copied into a list and sorted, so the walk does not depend on the
        // dictionary's own order.
        var keys = new List<int>(byType.Keys);
        keys.Sort();
        return keys;
    }

    /// <summary>
    /// One overlay batch over every language's text table. A table where no row applied is
    /// left as it is.
    /// </summary>
    private static void ApplyRows(
        BnkFileSystem mounted, List<BabelOverlayRow> rows, List<string> report)
    {
        int overlaid = 0;
        // The directory list is copied first, so the virtual files added inside the loop don't
        // touch the sequence being walked.
        foreach (string culture in new List<string>(mounted.EnumerateDirectories("language")))
        {
            string target = "language/" + culture + "/text/book.babel";
            // A language folder without a book.babel is skipped without a warning. An unreadable
            // one is warned about and skipped.
            if (!mounted.TryGetFile(target, out BnkFile languageFile)) continue;
            byte[] original;
            try { original = languageFile.ReadAllBytes(); }
            catch (Exception read)
            {
                GD.PushWarning($"[mods] spell rows: '{target}' could not be read: {read.Message}");
                continue;
            }

            // All rows go into each table at once. A table where none applied keeps its original
            // file, and per-row errors are only warned about.
            BabelOverlayResult result = BabelOverlay.Apply(original, rows);
            foreach (string error in result.Errors)
                GD.PushWarning($"[mods] spell rows: {target}: {error}");
            if (result.Applied == 0) continue;

            byte[] bytes = result.Bytes;
            // The closure serves the overlaid bytes computed here. The file is credited to the mod
            // of the last row, that is, the highest type that set text.
            mounted.AddVirtualFile(
                target, "<spells:" + target + ">", bytes.Length,
                () => bytes, rows[^1].Mod);
            overlaid++;
        }
        if (overlaid != 0)
        {
            Engine_BnkTextBankLoader.Invalidate();
            report.Add($"{rows.Count} text row(s) over {overlaid} language table(s)");
        }
    }

    /// <summary>
    /// Reads a spell's image through its package opener and mounts it over the shipped path. It
    /// returns false, after a warning, when the file is missing or a PNG conversion is refused.
    /// </summary>
    private static bool Overlay(
        BnkFileSystem mounted, ModSpell spell, string source, string target, Func<string, byte[]?> read)
    {
        // The source path is the one written in the spell's JSON, looked up by ReadPackaged or
        // ReadLoose relative to the package or asset root.
        byte[]? content = read(source);
        if (content is null)
        {
            GD.PushWarning($"[mods] spell {spell.Label}: '{source}' is not in the package");
            return false;
        }
        // A PNG is converted first; a refused one is reported.
        if (source.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            // The outcome object collects the target and mod so a refused conversion can be
            // described in the warning.
            var outcome = new ImageConversion { Target = target, Mod = spell.Mod };
            if (!ModImageOverlays.TryConvert(content, out byte[] converted, outcome))
            {
                GD.PushWarning("[mods] " + ModImageOverlays.Describe(outcome));
                return false;
            }
            content = converted;
        }
        // Non-PNG content is mounted unchanged. The lambda serves whichever array is final here,
        // the converted one for a PNG.
        byte[] served = content;
        mounted.AddVirtualFile(
            target, "<spell:" + source + ">", served.Length,
            () => served, spell.Mod);
        return true;
    }

    /// <summary>Every JSON file under a package's <c>spells/</c>, with its opener.</summary>
    private static List<(string Id, string Json, Func<string, byte[]?> Read)> ReadSpells(ModOverlay overlay)
    {
        var found = new List<(string, string, Func<string, byte[]?>)>();
        // A package path takes precedence. Otherwise the asset root is tried both as a package
        // file and, below, as a loose folder.
        string? sourcePath = !string.IsNullOrEmpty(overlay.PackagePath) ? overlay.PackagePath : overlay.AssetRoot;
        // Both checks must pass: an existing file that is not a mod package path falls through to
        // the folder check, which then finds no directory.
        if (File.Exists(sourcePath) && Engine_Title.IsModPackagePath(sourcePath))
        {
            if (!F2ModPackage.TryOpen(sourcePath, out F2ModPackage? package, out string openError)
                || package is null)
            {
                GD.PushWarning($"[mods] spell: {overlay.Name}: {openError}");
                return found;
            }
            using (package)
            {
                foreach (F2ModEntry entry in package.Entries)
                {
                    // Package entries sit under files/, so Relative strips that level before the
                    // spells/ match.
                    if (!IsSpellFile(Relative(entry.Path), out string spell)) continue;
                    string json;
                    try { json = Encoding.UTF8.GetString(package.ReadEntryBytes(entry)); }
                    catch (Exception read)
                    {
                        GD.PushWarning($"[mods] spell: {overlay.Name}/{entry.Path}: {read.Message}");
                        continue;
                    }
                    // The opener reopens the package on each read, because this package is
                    // disposed when the loop ends, before Apply reads any icon or card.
                    found.Add((spell, json, path => ReadPackaged(sourcePath, path)));
                }
            }
            return found;
        }

        // Loose folders are enumerated file by file. A read failure warns about that file only and
        // the walk continues.
        if (!Directory.Exists(overlay.AssetRoot)) return found;
        foreach (string file in ModManifest.EnumerateAssets(overlay.AssetRoot))
        {
            try
            {
                if (!IsSpellFile(Relative(Path.GetRelativePath(overlay.AssetRoot, file)), out string id)) continue;
                string json = File.ReadAllText(file);
                string root = overlay.AssetRoot;
                // The root is copied into a local so each opener keeps the root of its own
                // overlay.
                found.Add((id, json, path => ReadLoose(root, path)));
            }
            catch (Exception read)
            {
                GD.PushWarning($"[mods] spell: {overlay.Name}/{file}: {read.Message}");
            }
        }
        return found;
    }

    /// <summary>Packages keep spells under <c>files/spells/</c>; loose asset folders have no <c>files/</c> level.</summary>
    private static string Relative(string path)
    {
        // Backslashes become slashes and a leading slash is dropped. For example
        // "\files\spells\a.json" becomes "spells/a.json", and a path without files/ is returned
        // normalized but otherwise unchanged.
        string normalized = path.Replace('\\', '/').TrimStart('/');
        return normalized.StartsWith("files/", StringComparison.OrdinalIgnoreCase)
            ? normalized[("files/".Length)..]
            : normalized;
    }

    /// <summary>
    /// Accepts only files directly in spells/ that end in .json and have a non-empty stem. For
    /// example "spells/fire.json" gives "fire", while "spells/sub/fire.json" and "spells/.json" are
    /// refused.
    /// </summary>
    private static bool IsSpellFile(string relative, out string id)
    {
        id = string.Empty;
        string normalized = ModLoadOrder.Normalize(relative);
        if (!normalized.StartsWith(Folder, StringComparison.Ordinal)) return false;
        if (!normalized.EndsWith(".json", StringComparison.Ordinal)) return false;
        if (normalized.IndexOf('/', Folder.Length) >= 0) return false; // one level deep
        // The id is the text between the folder prefix and the extension, so
        // "spells/fire.ice.json" gives "fire.ice".
        id = normalized[Folder.Length..^".json".Length];
        return id.Length != 0;
    }

    /// <summary>
    /// Opens the package afresh for one lookup and closes it again. A package that can't be opened
    /// or lacks the entry yields null, which Overlay reports as not in the package.
    /// </summary>
    private static byte[]? ReadPackaged(string packagePath, string path)
    {
        if (!F2ModPackage.TryOpen(packagePath, out F2ModPackage? package, out _) || package is null) return null;
        using (package)
        {
            return package.TryGetEntry(path, out F2ModEntry entry) && entry is not null
                ? package.ReadEntryBytes(entry)
                : null;
        }
    }

    private static byte[]? ReadLoose(string root, string path)
    {
        // Both the root and the joined path are made absolute, so ".." segments are resolved
        // before the containment check.
        string baseFull = Path.GetFullPath(root);
        string source = Path.GetFullPath(Path.Combine(baseFull, path.Replace('\\', '/').TrimStart('/')));
        // The trailing separator keeps a sibling folder from passing. For example, with root
        // /mods/a, the file /mods/ab/x.tex does not start with "/mods/a/".
        string prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        // A path that resolves outside the root, such as "../other/x.tex", yields null, as does a
        // missing file.
        if (!source.StartsWith(prefix, StringComparison.Ordinal)) return null;
        return File.Exists(source) ? File.ReadAllBytes(source) : null;
    }
}
