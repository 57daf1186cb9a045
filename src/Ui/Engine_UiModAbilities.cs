using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Peldelix.Host;
using Peldelix.Mods;

namespace Peldelix.Ui;

/// <summary>
/// The ability catalogue, declared by the mods.
///
/// A mod ships `ui/abilities.json`, and the ability screens draw from it.
///
/// An entry names where it stands in the save - `levelKey`, read back
/// through the host - and how much one level costs, as a constant or as
/// the setting that holds the cost. Its cap reads `maxLevel`, its icon
/// `image`, and its title and description are named by tags.
/// </summary>
public static class Engine_UiModAbilities
{
    public const string ModAbilitiesPath = "ui/abilities.json";

    /// A card's buy press.
    public const string BuyAction = "Mod:buy:";

    /// `refund`. An ability declared with this value refunds.
    public const string HalfRefund = "half";

    /// <summary>
    /// Null until first read and after Reload.
    /// </summary>
    private static List<Ability>? _all;

    /// Every declared ability, across the enabled mods.
    public static IReadOnlyList<Ability> All => _all ??= Load();

    /// The disciplines an ability draws from, in the order it names them.
    ///
    /// `disciplines` is the list a mod declares; an ability that is only
    /// one thing can leave it out and falls back to its category.
    public static IReadOnlyList<string> DisciplinesOf(Ability ability)
    {
        // An empty list, such as one whose names were all blank, also falls back to the category.
        if (ability.Disciplines is { Count: > 0 } disciplines)
            return disciplines;
        return [ ability.Category ];
    }

    /// The pool index behind a discipline. Zero is an unknown discipline.
    public static int Pool(string discipline) => discipline switch
    {
        "Strength" => 1,
        "Skill" => 2,
        "Will" => 3,
        _ => 0,
    };

    /// The pools an ability credits, each once, in the order the
    /// ability names its disciplines. An unknown discipline adds none.
    public static List<int> PoolsOf(Ability ability)
    {
        var pools = new List<int>();
        foreach (var name in DisciplinesOf(ability))
        {
            var pool = Pool(name);
            // Unknown disciplines and repeats are dropped. ["Will", "Strength", "Will", "Magic"]
            // gives [3, 1].
            if (pool > 0 && !pools.Contains(pool))
                pools.Add(pool);
        }
        return pools;
    }

    /// Drop the declared list, so a changed mod is read again.
    public static void Reload() { _all = null; _declared = false; }

    public static bool TryGet(string name, out Ability ability)
    {
        foreach (var candidate in All)
        {
            // Names match exactly and case-sensitively. Load keeps one ability per name, so the
            // first match is the only one.
            if (candidate.Name == name)
            {
                ability = candidate;
                return true;
            }
        }
        // The out value is null on a miss, so callers must check the result.
        ability = null!;
        return false;
    }

    /// Which character the card reads - 1 or 2. A stray player number
    /// falls back to the menu's.
    public static int Reader(int player) =>
        player is 1 or 2 ? player : Engine_UiModMenus.MenuPlayer;

    private static float? Stated(int player, string key)
    {
        // An empty key returns nothing without asking the host.
        if (key.Length == 0)
            return null;
        return HostBridge.GetPlayerValue(Reader(player), key);
    }

    /// The reader's level in `ability`, capped at its own cap - a save
    /// can hold a value the declaration no longer reaches.
    public static int Level(Ability ability, int player = 0)
    {
        float? value = Stated(player, ability.LevelKey);
        // A fractional level truncates before the clamp, so 3.7 reads as 3. A negative value reads
        // as 0, and an unstated one reads as 0.
        return value is float level ? Math.Clamp((int)level, 0, ability.MaxLevel) : 0;
    }

    /// What the next level costs, as the game states it. Nothing when
    /// the game states no positive cost.
    public static int? Cost(Ability ability, int player = 0) =>
        Stated(player, ability.LevelKey + ".cost") is float cost && cost > 0f
            ? (int)cost
            : null;

    /// Whether the reader can pay for the next level. An unknown answer
    /// reads as no.
    public static bool CanAfford(Ability ability, int player = 0) =>
        Stated(player, ability.LevelKey + ".afford") is float afford && afford > 0f;

    /// The one level a refund returns, when the ability refunds at all.
    public static int? RefundAmount(Ability ability, int player = 0) =>
        ability.Refunds && Stated(player, ability.LevelKey + ".refund") is float amount
            ? (int)amount
            : null;

    /// The stat a card shows - what the reader's current level is
    /// worth. An ability that names no stat shows none.
    public static string Stat(Ability ability, int player = 0)
    {
        var level = Level(ability, player);

        // A declared table per level wins over a computed stat.
        if (ability.Stats is { Count: > 0 } stats)
        {
            // Reads the entry one past the current level, held to MaxLevel and then to the table's
            // end. With MaxLevel 5, level 2 reads index 3 and level 5 reads index 5, or index 3
            // when the table holds four entries. The Count check above keeps Count - 1 at zero or
            // more.
            var index = Math.Clamp(Math.Min(level + 1, ability.MaxLevel), 0, stats.Count - 1);
            // The entry truncates toward zero, so 12.9 shows as "12".
            return ((int)stats[index]).ToString(CultureInfo.InvariantCulture);
        }

        if (ability.Stat.Length == 0)
            return string.Empty;

        var ctx = new Engine_UiValueSources.Context
        {
            Player = Reader(player),
            Mod = key => HostBridge.TryGetModValue(key, out var value) ? value : null,
            PlayerValue = (p, key) => HostBridge.GetPlayerValue(p, key),
            Setting = key => ModSettings.TryGet(key, out var value) ? value : null,
        };
        return Engine_UiValueSources.Number(ability.Stat, ctx) is float stat
            ? ((int)stat).ToString(CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// Take a card's buy press. Returns whether this is one of ours.
    public static bool Buy(string action, int player = 0)
    {
        // The name is everything after the prefix, spaces included. A bare prefix leaves an empty
        // name, which no parsed ability has, so the press is not ours.
        if (!action.StartsWith(BuyAction, StringComparison.Ordinal) ||
            !TryGet(action[BuyAction.Length..], out var ability))
            return false;

        Post(PressLine("ability_buy", Reader(player), ability));
        return true;
    }

    /// Ask the game to give a level back. The game checks the rules;
    /// this only asks.
    public static bool Refund(Ability ability, int player = 0)
    {
        // An ability not declared with refund "half" never posts a refund.
        if (!ability.Refunds)
            return false;

        Post(PressLine("ability_refund", Reader(player), ability));
        return true;
    }

    /// The host texture key an ability's image names, or none when the
    /// file is absent or unreadable.
    public static uint? ImageKey(Ability ability)
    {
        if (ability.Image.Length == 0)
            return null;

        var id = "game://" + ability.Image.Replace('\\', '/').ToLowerInvariant();
        var asset = id["game://".Length..];
        // The image's bytes must be readable before Godot is asked to load it. Either failure
        // means no icon.
        if (Textures.Engine_BnkTextureLoader.ReadBytes(asset) is null)
            return null;
        if (Godot.ResourceLoader.Load<Godot.Texture2D>(id) is not Godot.Texture2D texture)
            return null;

        return Engine_UiHostTextures.Register(texture);
    }

    /// Declare the catalogue again on the next pump.
    public static void Redeclare() => _declared = false;

    private static bool _declared;

    /// Declare the catalogue to the game, once a guest is up. Only the
    /// abilities priced the way the active game prices them are declared.
    public static void Pump(bool guestUp)
    {
        if (!guestUp)
        {
            // When the guest goes down, the catalogue is declared again once a guest is up.
            _declared = false;
            return;
        }
        if (_declared)
            return;
        // Set before posting, so one guest session gets the catalogue once. The flag is cleared
        // when the guest goes down or on Reload or Redeclare.
        _declared = true;

        // Every round of declarations starts with a clear, so a second round replaces the first
        // rather than adding to it.
        Post("ability_clear");
        var seals = Core.Engine_TitleGame.Active.PricesAbilitiesInSeals;
        foreach (var ability in All)
        {
            // A seal-priced game declares only abilities with a non-empty seals list; any other
            // game declares only those with costLike 1..14. An ability that Parse kept on one
            // pricing alone is left out under the other.
            var priced = seals
                ? ability.Seals is { Count: > 0 }
                : ability.CostLike is >= 1 and <= 14;
            if (priced)
                Post(DeclarationLine(ability));
        }
    }

    /// "ability_declare": name mod maxLevel costLike costLikeSetting
    /// levelKey pools refund legacySaveKey seals, space-separated, lists
    /// joined by commas, an absent or unusable word as "-".
    public static string DeclarationLine(Ability ability)
    {
        // A space inside a word would split it into extra fields, and an empty word would leave a
        // gap, so either becomes "-". The line always keeps its eleven fields in order.
        string W(string word) =>
            word.Length > 0 && !word.Contains(' ') ? word : "-";

        const char Sep = (char)0x20;
        var pools = PoolsOf(ability);
        var fields = new[]
        {
            "ability_declare",
            W(ability.Name),
            W(ability.Mod),
            ability.MaxLevel.ToString(CultureInfo.InvariantCulture),
            ability.CostLike.ToString(CultureInfo.InvariantCulture),
            W(ability.CostLikeSetting),
            W(ability.LevelKey),
            pools.Count == 0 ? "-" : string.Join(',', pools),
            ability.Refunds ? HalfRefund : "none",
            W(ability.LegacySaveKey),
            ability.Seals is { Count: > 0 } seal ? string.Join(',', seal) : "-",
        };
        return string.Join(Sep, fields);
    }

    /// "ability_buy 1 Healthy", "ability_refund 2 Tiger".
    public static string PressLine(string verb, int player, Ability ability) =>
        string.Create(CultureInfo.InvariantCulture, $"{verb} {player} {ability.Name}");

    /// Send one line to the game and echo it to the console.
    private static void Post(string line)
    {
        HostBridge.PostModCommand(line);
        Godot.GD.Print("[mod-abilities] " + line);
    }

    private static List<Ability> Load()
    {
        var list = new List<Ability>();
        foreach (var (mod, text) in ModEntries.ReadEnabledText(ModAbilitiesPath))
        {
            foreach (var ability in Parse(mod, text))
            {
                // The later mod wins by name - the order ReadEnabledText
                // returns.
                list.RemoveAll(existing => existing.Name == ability.Name);
                list.Add(ability);
            }
        }

        if (list.Count > 0)
        {
            Godot.GD.Print($"[mod-abilities] {list.Count} from mods: " +
                string.Join(", ", list.ConvertAll(
                    a => $"{a.Name} ({a.Category}, {a.Mod})")));
        }
        return list;
    }

    public static List<Ability> Parse(string mod, string text)
    {
        var list = new List<Ability>();
        var root = Godot.Json.ParseString(text);
        // A root that is not an object, or that has no "abilities" array, drops the whole file
        // with one warning.
        if (root.VariantType != Godot.Variant.Type.Dictionary ||
            !root.AsGodotDictionary().TryGetValue("abilities", out var array) ||
            array.VariantType != Godot.Variant.Type.Array)
        {
            Godot.GD.PushWarning(
                $"[mod-abilities] {mod}:{ModAbilitiesPath} has no \"abilities\" array; ignored");
            return list;
        }

        foreach (var variant in array.AsGodotArray())
        {
            // Entries that are not objects are skipped without a warning.
            if (variant.VariantType != Godot.Variant.Type.Dictionary)
                continue;
            var record = variant.AsGodotDictionary();
            string Text(string key) =>
                record.TryGetValue(key, out var value) ? value.AsString() : string.Empty;

            List<string>? disciplines = null;
            if (record.TryGetValue("disciplines", out var names) &&
                names.VariantType == Godot.Variant.Type.Array)
            {
                // Blank names are skipped. A list of only blanks ends up empty, and DisciplinesOf
                // then uses the category.
                disciplines = [];
                foreach (var name in names.AsGodotArray())
                {
                    var discipline = name.AsString();
                    if (discipline.Length > 0)
                        disciplines.Add(discipline);
                }
            }

            List<float>? stats = null;
            if (record.TryGetValue("stats", out var levels) &&
                levels.VariantType == Godot.Variant.Type.Array)
            {
                stats = [];
                foreach (var value in levels.AsGodotArray())
                    stats.Add((float)value.AsDouble());
            }

            // maxLevel defaults to 5 when absent.
            var item = new Ability(
                Text("name"), mod, Text("category"),
                Text("nameTag"), Text("descriptionTag"),
                record.TryGetValue("maxLevel", out var max) ? max.AsInt32() : 5,
                Text("levelKey"),
                record.TryGetValue("costLike", out var cost) ? cost.AsInt32() : 0,
                Text("costLikeSetting"),
                Text("refund") == HalfRefund,
                Text("legacySaveKey"),
                stats,
                Text("stat"),
                Text("image"),
                disciplines,
                Text("totalXpTag")) with
            {
                // `seals` is what a seal-priced ability costs, as a list
                // where `costLike` holds one preset.
                Seals = record.TryGetValue("seals", out var seal) &&
                        seal.VariantType == Godot.Variant.Type.Array
                    ? [ .. seal.AsGodotArray().Select(s => s.AsInt32()) ]
                    : null,
            };

            // Name, category and levelKey must be non-empty, and the price must be a costLike of
            // 1..14 or at least one seal. A missing costLike reads as 0 and fails, and an empty
            // seals array counts as none.
            if (item.Name.Length == 0 || item.Category.Length == 0 ||
                item.LevelKey.Length == 0 ||
                (item.CostLike is not (>= 1 and <= 14) && !(item.Seals?.Count > 0)))
            {
                Godot.GD.PushWarning(
                    $"[mod-abilities] {mod}: an ability needs name, category, levelKey and costLike (1..14) or seals; skipped");
                continue;
            }

            list.Add(item);
        }
        return list;
    }

    /// One ability, as a mod declares it.
    public sealed record Ability(
        string Name,
        string Mod,
        string Category,
        string NameTag,
        string DescriptionTag,
        int MaxLevel,
        string LevelKey,
        int CostLike,
        string CostLikeSetting = "",
        bool Refunds = false,
        string LegacySaveKey = "",
        IReadOnlyList<float>? Stats = null,
        string Stat = "",
        string Image = "",
        IReadOnlyList<string>? Disciplines = null,
        string TotalXpTag = "",
        IReadOnlyList<int>? Seals = null);
}
