/*
 * Supplies icon art for marker types. It builds a list of type-to-texture-path pairs once, a
 * case-insensitive alias table that maps readable marker names to bank paths, the conversion from
 * a raw path to a bank path, and the button letter for button-prompt types. Paths must be
 * initialized before MarkerAliases, because the alias builder reads it and static field
 * initializers run in declaration order.
 */
using System;
using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.Titles.Fable3;

public static class Fable3IconArt
{
    private const string Wheel = "GUI_MemMount\\wheelicons\\";

    private const string Splash = "GUI_MemMount\\wheelicons\\splashopinions\\";

    private const string Status = "GUI_MemMount\\wheelicons\\npcstatus\\";

    private const string Hud = "GUI_MemMount\\HUDAssests\\";

    private const string World = "GUI_MemMount\\HUDAssests\\WorldIcons\\";

    private const string Buttons = "GUI_MemMount\\HUDAssests\\Version4\\Buttons\\";

    /// <summary>
    /// Builds the pairs in insertion order. Types are not contiguous, and several types share one
    /// path, as 27 and 28 do. Type 0 is appended last.
    /// </summary>
    private static List<KeyValuePair<uint, string>> Build()
    {
        var paths = new List<KeyValuePair<uint, string>>();
        void Map(uint type, string path) => paths.Add(new KeyValuePair<uint, string>(type, path));

        string[] attributes = ["attractiveness", "ridiculousness", "love", "morality", "respect", "ugly", "fear", "hate", "evil", "disrespect"];
        // Each attribute index i yields a plain icon at 1 + i and a gold one at 11 + i, so "love"
        // at i = 2 maps types 3 and 13.
        for (uint i = 0; i < attributes.Length; i++) { Map(1 + i, $"{Splash}opinion_{attributes[i]}"); Map(11 + i, $"{Splash}opinion_{attributes[i]}_gold"); }

        Map(21, $"{Splash}opinion_renown");
        Map(22, $"{Wheel}icon_romantically_interested");
        Map(23, $"{Wheel}opinions\\opinion_love");
        Map(24, $"{Status}icon_npc_engaged");
        Map(25, $"{Status}icon_npc_married");
        Map(26, $"{Status}icon_npc_child");
        Map(27, "GUI_MemMount\\hud\\inworld_reward_icon_quest");
        Map(28, "GUI_MemMount\\hud\\inworld_reward_icon_quest");
        Map(29, $"{Status}icon_npc_follow");
        Map(30, $"{Status}icon_npc_wait");
        Map(31, $"{Wheel}icon_level_exit");
        // These four types share the A-button prompt art; ButtonFor also reports A for type 35,
        // which gets no entry in this list.
        uint[] buttonA = [32, 33, 34, 66];
        foreach (uint type in buttonA) Map(type, $"{Buttons}A\\24x24_NoRim\\A_Complete");
        Map(36, $"{Wheel}icon_gold_coin");
        Map(37, $"{Wheel}icon_gold_coin");
        Map(38, $"{Splash}opinion_morality");
        Map(39, $"{Splash}opinion_evil");

        string[] morph = ["fat", "thin", "tall", "short", "strong", "weak", "attractive", "ugly", "good", "evil"];
        // Morph icons take types 40 to 49 in array order, so "fat" is 40 and "evil" is 49.
        for (uint i = 0; i < morph.Length; i++) Map(40 + i, $"{Splash}morph_{morph[i]}");

        Map(50, "GUI_MemMount\\hud\\inworld_reward_icon");
        Map(51, $"{World}Gift");
        Map(52, $"{Splash}icon_player1");
        Map(53, $"{Splash}icon_player2");
        Map(55, $"{World}dog_digging");
        Map(56, $"{World}dog_treasure");
        Map(57, $"{World}dog_quest");
        Map(58, $"{World}Owned_Property");
        Map(59, $"{World}Marital_Home");
        Map(60, $"{World}Rented_Property");
        Map(61, $"{World}Co_Owned_Property");
        Map(62, $"{World}Co_Owned_Marital_Property");
        Map(63, "gui\\multiplayer\\orb_icon_talk");
        Map(65, $"{Splash}opinion_love");
        Map(67, $"{Buttons}B\\24x24_NoRim\\B_Complete");
        Map(68, $"{Buttons}X\\24x24_NoRim\\X_Complete");
        Map(69, $"{Buttons}Y\\24x24_NoRim\\Y_Complete");
        Map(70, $"{Hud}version4\\upperelements\\followercollection\\GuildSeal_Bronze");
        Map(71, $"{Hud}version4\\upperelements\\followercollection\\GuildSeal_Silver");
        Map(72, $"{Hud}version4\\upperelements\\followercollection\\GuildSeal_Gold");
        Map(73, $"{Wheel}opinions\\opinion_fear");
        Map(74, $"{Wheel}opinions\\opinion_hate");
        Map(75, $"{Wheel}opinions\\opinion_funny");
        Map(76, $"{World}Heart");

        Map(0, "gui\\icon_lock");
        return paths;
    }

    /// <summary>
    /// Must stay declared before MarkerAliases: if the two were swapped, BuildMarkerAliases would
    /// iterate a null list and type initialization would throw.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<uint, string>> Paths = Build();

    public static readonly IReadOnlyDictionary<string, string> MarkerAliases = BuildMarkerAliases();

    private static Dictionary<string, string> BuildMarkerAliases()
    {
        var byType = new Dictionary<uint, string>();
        // TryAdd keeps the first path per type and stores it already converted to a bank path.
        foreach (var (type, path) in Paths) byType.TryAdd(type, BankPath(path));

        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The indexer lets a later alias replace an earlier one, and byType[type] throws for any
        // type with no entry, so every alias must name a type that Build adds.
        void Alias(string name, uint type) => aliases[name] = byType[type];
        Alias("quest", 27);
        Alias("reward", 50);
        Alias("freebie", 50);
        Alias("gold", 36);
        Alias("engaged", 24);
        Alias("married", 25);
        Alias("child", 26);
        Alias("follow", 29);
        Alias("wait", 30);
        Alias("romance", 22);
        // "love" points at type 23's wheel opinion icon, while "opinion_love" below uses type 3's
        // splash icon.
        Alias("love", 23);
        Alias("exit", 31);
        Alias("button_a", 32);
        Alias("player1", 52);
        Alias("player2", 53);
        Alias("dig", 55);
        Alias("chest", 56);
        Alias("pet_quest", 57);
        Alias("talk", 63);
        Alias("lock", 0);
        Alias("gift", 51);
        Alias("heart", 76);
        Alias("funny", 75);
        Alias("guild_seal_bronze", 70);
        Alias("guild_seal_silver", 71);
        Alias("guild_seal_gold", 72);

        Alias("property_owned", 58);
        Alias("property_marital", 59);
        Alias("property_rented", 60);

        string[] attributes = ["attractiveness", "ridiculousness", "love", "morality", "respect", "ugly", "fear", "hate", "evil", "disrespect"];
        // Repeats the numbering in Build, so these loops must stay in step with it: "opinion_fear"
        // resolves to type 7 and "opinion_fear_gold" to type 17.
        for (uint i = 0; i < attributes.Length; i++) { Alias($"opinion_{attributes[i]}", 1 + i); Alias($"opinion_{attributes[i]}_gold", 11 + i); }

        Alias("opinion_renown", 21);
        string[] morph = ["fat", "thin", "tall", "short", "strong", "weak", "attractive", "ugly", "good", "evil"];
        for (uint i = 0; i < morph.Length; i++) Alias($"morph_{morph[i]}", 40 + i);
        return aliases;
    }

    /// <summary>
    /// Wraps the raw path in an art prefix and a .tex suffix, turns backslashes into slashes and
    /// lowercases the result, so gui\icon_lock becomes art/gui/icon_lock.tex.
    /// </summary>
    public static string BankPath(string path) => ($"art\\{path}.tex").Replace('\\', '/').ToLowerInvariant();

    /// <summary>
    /// The and pattern binds tighter than or, so types 32 to 35 and type 66 give A, types 67 to 69
    /// give B, X and Y, and any other type gives an empty string.
    /// </summary>
    public static string ButtonFor(uint type) => type is >= 32 and <= 35 or 66 ? "A" : type switch
    {
        67 => "B", 68 => "X", 69 => "Y", _ => string.Empty
    };
}
