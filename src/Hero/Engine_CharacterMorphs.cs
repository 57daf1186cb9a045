using System.Globalization;
using System.Text;

namespace Peldelix.Hero;

// Per-character body looks: tan, fat, height, strength, skill, will,
// morality, purity and age.
public static class Engine_CharacterMorphs
{
    public const string AutomaticKey = "character_morphs";

    // The second look slot: its own automatic flag and per-input keys.
    public const string SecondAutomaticKey = "character_morphs2";
    private const string InputPrefix = "character_morph_";
    private const string SecondInputPrefix = "character_morph2_";
    public const string StorePrefix = "character_morphs.";
    public const string StoreAutomaticKey = "character_morphs.automatic";

    public static readonly HeroMorphSlider[] Sliders =
    {
        new(HeroMorphInput.Strength, "Strength", 0f, 1f, 0.05f),
        new(HeroMorphInput.Skill, "Skill", 0f, 1f, 0.05f),
        new(HeroMorphInput.Will, "Will", 0f, 1f, 0.05f),
        new(HeroMorphInput.Fat, "Weight", 0f, 1f, 0.05f),
        new(HeroMorphInput.Height, "Height", -1f, 1f, 0.05f),
        new(HeroMorphInput.Tan, "Tan", 0f, 1f, 0.05f),
        new(HeroMorphInput.Morality, "Morality appearance", 0f, 1f, 0.05f),
        new(HeroMorphInput.Purity, "Purity appearance", 0f, 1f, 0.05f),
        new(HeroMorphInput.Age, "Age appearance", 18f, 60f, 1f),
    };

    public static readonly HeroMorphInput[] JudgedInputs =
    {
        HeroMorphInput.Tan, HeroMorphInput.Fat, HeroMorphInput.Height,
        HeroMorphInput.Strength, HeroMorphInput.Will,
        HeroMorphInput.Purity, HeroMorphInput.Age,
    };

    // The sliders in appearance_state order: tan, fat, height, strength,
    // skill, will, morality, purity, age.
    public static readonly HeroMorphInput[] StateOrder =
    {
        HeroMorphInput.Tan, HeroMorphInput.Fat, HeroMorphInput.Height,
        HeroMorphInput.Strength, HeroMorphInput.Skill, HeroMorphInput.Will,
        HeroMorphInput.Morality, HeroMorphInput.Purity, HeroMorphInput.Age,
    };

    private static string Name(HeroMorphInput input) => input.ToString().ToLowerInvariant();
    /// <summary>
    /// Index i holds the key for the input whose value is i, so Key(input) throws for any input
    /// outside 0..8.
    /// </summary>
    private static string[] KeysWith(string prefix)
    {
        var keys = new string[9];
        for (int i = 0; i < keys.Length; i++) keys[i] = prefix + Name((HeroMorphInput)i);
        return keys;
    }
    private static readonly string[] Keys = KeysWith(InputPrefix);
    private static readonly string[] SecondKeys = KeysWith(SecondInputPrefix);
    private static readonly string[] StoreKeys = KeysWith(StorePrefix);

    public static string Key(HeroMorphInput input) => Keys[(int)input];

    // The slot's key for an input.
    public static string Key(HeroMorphInput input, int slot) =>
        (slot == 2 ? SecondKeys : Keys)[(int)input];

    public static string AutomaticKeyOf(int slot) => slot == 2 ? SecondAutomaticKey : AutomaticKey;

    // The equivalent of `key` in the slot's look space; keys that belong to
    // no slot pass through unchanged.
    public static string SlotKey(string key, int slot)
    {
        if (slot != 2) return key;
        // AutomaticKey needs its own case because "character_morphs" does not start with
        // InputPrefix. Other prefixed keys swap prefixes, so "character_morph_x" becomes
        // "character_morph2_x".
        if (key == AutomaticKey) return SecondAutomaticKey;
        int primary = Array.IndexOf(Keys, key);
        if (primary >= 0) return SecondKeys[primary];
        if (!key.StartsWith(InputPrefix, StringComparison.Ordinal)) return key;
        return SecondInputPrefix + key[InputPrefix.Length..];
    }

    // A read view that answers primary-slot keys from `slot`'s own space.
    public static Func<string, string> ForSlot(Func<string, string> read, int slot) =>
        slot == 2 ? key => read(SlotKey(key, 2)) : read;

    // Rewrites settings into another slot's space.
    public static Dictionary<string, string> ForSlot(
        IReadOnlyDictionary<string, string> values, int slot)
    {
        // If two keys map to the same slot key, the one enumerated later wins.
        var converted = new Dictionary<string, string>(values.Count);
        foreach ((string key, string value) in values)
            converted[SlotKey(key, slot)] = value;
        return converted;
    }

    public static string StoreKey(HeroMorphInput input) => StoreKeys[(int)input];
    public static string BridgePrefix(int player) =>
        "peldelix.character_morphs.p" + player.ToString(CultureInfo.InvariantCulture) + ".";
    public static string BridgeKey(HeroMorphInput input, int player) =>
        BridgePrefix(player) + Name(input);

    // The automatic flag: on unless set to false, 0 or off.
    public static bool Automatic(Func<string, string> read)
    {
        // Surrounding spaces and quotes are ignored. Only false, 0 and off, in any case, turn it
        // off. read must not return null.
        string value = read(AutomaticKey).Trim().Trim('"').ToLowerInvariant();
        return value is not ("false" or "0" or "off");
    }
    /// <summary>
    /// Automatic looks always report a tan of 0.5, whatever is stored.
    /// </summary>
    public static float ManualTan(Func<string, string> read) =>
        Automatic(read) ? 0.5f : Read(read).Tan;

    // The slider values that are set; anything missing or non-finite keeps
    // its default.
    public static HeroMorphStats Read(Func<string, string> read)
    {
        var stats = new HeroMorphStats();
        ReadInto(stats, read);
        return stats;
    }

    private static void ReadInto(HeroMorphStats stats, Func<string, string> read)
    {
        foreach (HeroMorphSlider slider in Sliders)
            if (float.TryParse(
                    read(Key(slider.Input)).Trim().Trim('"'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float v) && float.IsFinite(v))
                Engine_HeroMorphSliders.Set(stats, slider, v);
    }

    /// <summary>
    /// Number of grid points. 0..1 by 0.05 gives 21, Height -1..1 gives 41, Age 18..60 by 1 gives
    /// 43.
    /// </summary>
    public static int Steps(HeroMorphSlider slider) =>
        (int)MathF.Round((slider.Maximum - slider.Minimum) / slider.Step) + 1;
    /// <summary>
    /// Rounds to the nearest step and clamps. Weight 0.52 gives index 10, and Age 70 gives 42.
    /// </summary>
    public static int Index(HeroMorphSlider slider, float value) =>
        Math.Clamp((int)MathF.Round((value - slider.Minimum) / slider.Step), 0, Steps(slider) - 1);
    /// <summary>
    /// Index 10 on Height gives -1 + 10 * 0.05 = -0.5.
    /// </summary>
    public static float Value(HeroMorphSlider slider, int index) =>
        Math.Clamp(
            slider.Minimum + (Math.Clamp(index, 0, Steps(slider) - 1) * slider.Step),
            slider.Minimum, slider.Maximum);

    // The key=value state for an edit block. `index` yields one entry per
    // setting: 0 = the automatic flag, 1..9 = the sliders in Sliders order.
    public static Dictionary<string, string> Values(Func<int, int> index)
    {
        var result = new Dictionary<string, string>
        {
            [AutomaticKey] = index(0) != 0 ? "true" : "false",
        };
        for (int i = 0; i < Sliders.Length; i++)
            result[Key(Sliders[i].Input)] =
                Value(Sliders[i], index(i + 1)).ToString("0.##", CultureInfo.InvariantCulture);
        return result;
    }

    // The stored look: the automatic flag plus every slider's value, with
    // defaults where the source has none.
    public static Dictionary<string, float> StoreValues(
        Func<string, string> read) =>
        StoreValues(
            read, new Dictionary<string, float>(Sliders.Length + 1));

    /// <summary>
    /// Only ever read, as the source of defaults.
    /// </summary>
    private static readonly HeroMorphStats DefaultStats = new();
    /// <summary>
    /// One scratch instance per thread, reused across calls on that thread.
    /// </summary>
    [ThreadStatic]
    private static HeroMorphStats? _readStats;

    // Same, filling the caller-owned `look` dictionary (cleared first).
    public static Dictionary<string, float> StoreValues(
        Func<string, string> read, Dictionary<string, float> look)
    {
        // Reset to the defaults so a previous read's values never carry over.
        HeroMorphStats stats = _readStats ??= new HeroMorphStats();
        foreach (HeroMorphSlider slider in Sliders)
            stats[slider.Input] = DefaultStats[slider.Input];
        ReadInto(stats, read);
        look.Clear();
        look[StoreAutomaticKey] = Automatic(read) ? 1f : 0f;
        foreach (HeroMorphSlider slider in Sliders)
            look[StoreKey(slider.Input)] = stats[slider.Input];
        return look;
    }

    // A stored look: the automatic flag and a finite value for every slider,
    // or null when any of them is missing.
    public static Dictionary<string, float>? StoredLook(Func<string, float?> get)
    {
        var look = new Dictionary<string, float>(Sliders.Length + 1);
        return StoredLook(get, look) ? look : null;
    }

    public static bool StoredLook(
        Func<string, float?> get, Dictionary<string, float> look)
    {
        look.Clear();
        // A missing or non-finite slider rejects the whole look. The automatic value itself is not
        // checked for finiteness. On false, look may hold a partial set.
        if (get(StoreAutomaticKey) is not { } automatic)
            return false;
        look[StoreAutomaticKey] = automatic;
        foreach (HeroMorphSlider slider in Sliders)
        {
            if (get(StoreKey(slider.Input)) is not { } value || !float.IsFinite(value))
                return false;
            look[StoreKey(slider.Input)] = value;
        }
        return true;
    }

    // Slider-value settings for one slot's look.
    public static Dictionary<string, string> SettingsOf(
        IReadOnlyDictionary<string, float> look, int slot)
    {
        var settings = new Dictionary<string, string>();
        string autoKey = AutomaticKeyOf(slot);
        // Only an exact 0 means manual; a missing flag counts as automatic. Sliders absent from
        // look produce no setting. "R" keeps the float round-trippable.
        if (look.TryGetValue(StoreAutomaticKey, out float automatic) && automatic == 0f)
            settings[autoKey] = "false";
        else
            settings[autoKey] = "true";
        foreach (HeroMorphSlider slider in Sliders)
            if (look.TryGetValue(StoreKey(slider.Input), out float value))
                settings[Key(slider.Input, slot)] =
                    value.ToString("R", CultureInfo.InvariantCulture);
        return settings;
    }

    // The `appearance_state` command: the player, the automatic flag and the
    // slider values in StateOrder, defaults where the look has none.
    public static string StateCommand(int player, IReadOnlyDictionary<string, float> look)
    {
        string Number(float value) => value.ToString("R", CultureInfo.InvariantCulture);
        var command = new StringBuilder("appearance_state ");
        command.Append(player.ToString(CultureInfo.InvariantCulture)).Append(' ');
        command.Append(
            look.TryGetValue(StoreAutomaticKey, out float automatic) && automatic == 0f
                ? '0' : '1');
        foreach (HeroMorphInput input in StateOrder)
            command.Append(' ').Append(Number(
                look.TryGetValue(StoreKey(input), out float value)
                    ? value : new HeroMorphStats()[input]));
        return command.ToString();
    }

    public static bool SameLook(
        IReadOnlyDictionary<string, float>? a, IReadOnlyDictionary<string, float>? b)
    {
        // Two nulls are equal. Equal counts plus every key of a found with an equal value in b
        // means the same key set, in any order. Comparison is exact, so a NaN never matches.
        if (a is null || b is null) return a is null && b is null;
        if (a.Count != b.Count) return false;
        if (a is Dictionary<string, float> d)
        {
            foreach ((string key, float value) in d)
                if (!b.TryGetValue(key, out float other) || other != value) return false;
            return true;
        }
        foreach ((string key, float value) in a)
            if (!b.TryGetValue(key, out float other) || other != value) return false;
        return true;
    }

    /// <summary>
    /// Only a manual look supplies its tan, clamped to 0..1; otherwise 0.5.
    /// </summary>
    public static float LookTan(IReadOnlyDictionary<string, float>? look) =>
        look is not null && look.TryGetValue(StoreAutomaticKey, out float automatic) &&
        automatic == 0f &&
        look.TryGetValue(StoreKey(HeroMorphInput.Tan), out float tan)
            ? Math.Clamp(tan, 0f, 1f) : 0.5f;

    // Publishes one look under the bridge prefix: the morph target weights
    // 2-18, the judged inputs and the automatic and generation flags.
    public static void Publish(
        IReadOnlyDictionary<string, float>? look, Action<string, float> set,
        int player, int generation)
    {
        var stats = new HeroMorphStats();
        bool automatic = true;
        if (look is not null)
        {
            // Automatic unless the flag is exactly 0. Values present in the look but non-finite
            // keep their defaults.
            automatic = !look.TryGetValue(StoreAutomaticKey, out float manual) || manual != 0f;
            foreach (HeroMorphSlider slider in Sliders)
                if (look.TryGetValue(StoreKey(slider.Input), out float value) &&
                    float.IsFinite(value))
                    Engine_HeroMorphSliders.Set(stats, slider, value);
        }
        string prefix = BridgePrefix(player);
        // Keys run from prefix + "2" to prefix + "18", as in "peldelix.character_morphs.p1.2".
        for (uint hash = 2u; hash <= 18u; hash++)
            set(prefix + hash.ToString(CultureInfo.InvariantCulture), Engine_HeroMorphState.Weight(stats, hash));
        foreach (HeroMorphInput input in JudgedInputs)
            set(BridgeKey(input, player), stats[input]);
        set(prefix + "automatic", automatic ? 1f : 0f);
        set(prefix + "generation", generation);
    }
}

public readonly struct MorphTargetPair
{
    public MorphTargetPair(uint originalModelHash, uint targetModelHash, uint morphType)
    {
        OriginalModelHash = originalModelHash;
        TargetModelHash = targetModelHash;
        MorphType = morphType;
    }

    public uint OriginalModelHash { get; }

    public uint TargetModelHash { get; }

    public uint MorphType { get; }
}
