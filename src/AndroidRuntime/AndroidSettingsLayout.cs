using System.Globalization;

namespace Peldelix.AndroidRuntime;

using Peldelix.Launcher.Core;

/// <summary>
/// The Android settings layout: phone placements, names and tiers for the
/// knobs, and every range widened to cover the values the phone presets and
/// graphics options write.
///
/// What the preset buttons set must fit the slider that shows it:
/// otherwise a slider parks at its end while the file keeps another number,
/// and the setting then shows a change away from its own default forever.
/// </summary>
public static class AndroidSettingsLayout
{
    public const string PhoneTuning = "Phone Tuning";

    /// <summary>
    /// An entry here overrides tab, section and order, and clears HandledByLightingModal so the
    /// knob shows in its new place; names not listed keep the shared placement.
    /// </summary>
    static readonly Dictionary<string, (SettingsTab Tab, string Section, int Order)> PhonePlaces =
        new(StringComparer.Ordinal)
        {
            // Performance Monitor, Display tab, next to the frame rate settings.
            ["fps_counter"] = (SettingsTab.Display, "Frame Rate & Sync", 61),
            ["android_baked_shadows"] = (SettingsTab.Graphics, "Lighting & Shadows", 51),
            ["android_skip_intro_videos"] = (SettingsTab.Gameplay, "Features & Media", 21),
            // Force feedback is phone hardware; the split-screen orientation
            // sits with co-op.
            ["vibration_strength"] = (SettingsTab.Controls, "Controller & Prompts", 111),
            ["coop_split_screen_orientation"] = (SettingsTab.Gameplay, "Co-op & Online Multiplayer", 111),
        };

    /// <summary>
    /// The steps run in this order: name, place, tier, range. The tier check reads the tab after
    /// placement, so a moved knob is tiered by the tab it lands on.
    /// </summary>
    public static SettingPresentation Present(RuntimeCVarDefinition definition, SettingPresentation shared)
    {
        // Off-Android nothing here runs: the desktop settings window is
        // unchanged.
        if (!GraphicsPresets.Offered)
        {
            return shared;
        }
        var name = definition.Name;
        var present = shared;
        if (AndroidSettingNames.Name(name) is { } phrase)
        {
            present = present with {
                Label = phrase,
                // About is the translator's long form: a name change keeps
                // the old sentence's words unless it goes with them.
                Summary = AndroidSettingNames.About(name) is null ? present.Summary : null,
            };
        }
        if (PhonePlaces.TryGetValue(name, out var place))
        {
            present = present with { Tab = place.Tab, Section = place.Section, Order = place.Order, HandledByLightingModal = false };
        }
        // A phone-only knob outside the Developer tab goes under the phone
        // section.
        else if (RuntimeCVarsAndroid.AllKeys.Contains(name)
            && present.Tab != Peldelix.Launcher.Core.SettingsTab.Developer)
        {
            present = present with { Section = PhoneTuning, HandledByLightingModal = false };
        }
        // Outside Keybindings and Developer, and unless a composite face
        // already carries it, the phone's curated list decides the tier.
        if (present.Tab is not SettingsTab.Keybindings and not SettingsTab.Developer
            && !present.HandledByHeroOrComposite)
        {
            // Any knob not on the curated list drops to Advanced, including phone-only knobs.
            present = present with { Tier = AndroidLauncherSettings.PlayerFacing.Contains(name)
                ? SettingTier.Essential : SettingTier.Advanced };
        }
        // Both widgets take their bounds from this range: on Android it is
        // widened so every value the phone presets write fits.
        if (present.Range is { } range && PhoneRange(name, range, definition.Type == RuntimeCVarType.Int) is { } phone)
        {
            present = present with { Range = phone };
        }
        return present;
    }

    /// <summary>
    /// Leaves Keybindings and Developer out of the strip on Android:
    /// keyboard remaps are ignored there, and Developer is not for players.
    /// </summary>
    public static bool HidesTab(SettingsTab tab) =>
        GraphicsPresets.Offered && (tab is SettingsTab.Keybindings or SettingsTab.Developer);

    /// <summary>
    /// The value a preset-driven knob is compared against on Android:
    /// 30 for <c>max_fps</c>, the High preset's value for the other knobs it
    /// sets, and null for everything else.
    /// </summary>
    public static string? Baseline(string name)
    {
        // Off Android no knob has a baseline.
        if (!GraphicsPresets.Offered)
        {
            return null;
        }
        if (name == "max_fps")
        {
            return "30";
        }
        return GraphicsPresets.HighValues.TryGetValue(name, out var high) ? high : null;
    }

    /// <summary>
    /// The phone's Graphics tab defaults: the High preset's values with
    /// <c>max_fps</c> at 30. Null off Android.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? TabDefaults() =>
        GraphicsPresets.Offered
            ? new Dictionary<string, string>(GraphicsPresets.HighValues, StringComparer.Ordinal) {
                ["max_fps"] = "30",
            }
            : null;

    /// <summary>A plain-words description of a phone preset.</summary>
    public static string Summary(string preset) => GraphicsPresets.Canonical(preset) switch {
        "android_low" => "40% resolution, no sun shadow, the nearest four lamps, far trees as pictures, a quarter of the undergrowth and the modern lighting, tuned for phones: the most frame rate.",
        "android_mid" => "45% resolution, no sun shadow, far trees as pictures, flat-lit hedges, more lamps and detail than Low.",
        "android" => "50% resolution, the sun's shadow where the area casts one, 16 lamps, far trees as pictures and three quarters of the undergrowth.",
        "android_high" => "67% resolution, longer sun shadows, more model detail and distance, tree pictures only far away, 32 lamps: for the fastest phones.",
        _ => "A setting the preset decides was changed by hand.",
    };

    /// <summary>
    /// <paramref name="range"/> widened to every value the preset list and
    /// the composite faces write, on the coarsest step all those values fit.
    /// Null for a knob the faces never write, or when the range already fits.
    /// </summary>
    internal static NumericRange? PhoneRange(string name, NumericRange range, bool isInt)
    {
        // An empty list means neither the presets nor the faces write this knob, so the shared
        // range stands.
        var values = PhoneValues(name).ToList();
        if (values.Count == 0)
        {
            return null;
        }
        // Bounds only ever widen, never narrow. Example: a range of 0..100 with step 5 and a
        // preset value of 2.5 becomes 0..100 with step 0.5.
        var min = Math.Min(range.Min, values.Min());
        var max = Math.Max(range.Max, values.Max());
        // The coarsest step, no bigger than the range's own and no finer
        // than the finest allowed, that every value and the range's minimum
        // land on a whole number of from the new minimum.
        var finest = isInt ? 1.0 : 0.01;
        // The range's own step is tried first, so a step that already fits is kept. Steps finer
        // than 1 are filtered out for int knobs. If nothing fits, the finest allowed step is used.
        var step = new[] { range.Step, 5, 1, 0.5, 0.25, 0.1, 0.05, 0.01 }
            .Where(step => step <= range.Step && step >= finest)
            .FirstOrDefault(step =>
            {
                // The 1e-6 tolerance absorbs binary fraction error, such as 0.3 / 0.1 not coming
                // out exactly 3.
                bool Divides(double value) => Math.Abs((value - min) / step - Math.Round((value - min) / step)) < 1e-6;
                return values.All(Divides) && Divides(range.Min);
            }, finest);
        // Null when nothing changed, so the caller keeps the shared presentation as it is.
        return min == range.Min && max == range.Max && step == range.Step
            ? null : range with { Min = min, Max = max, Step = step };
    }

    /// <summary>Every value the phone presets and graphics options write for <paramref name="name"/>, parsed invariantly.</summary>
    static IEnumerable<double> PhoneValues(string name)
    {
        // Duplicates do no harm, because min, max and the step test give the same result.
        var numbers = new List<string>();
        foreach (var preset in AndroidQuickSettings.Presets)
        {
            if (GraphicsPresets.Values(preset) is { } values && values.TryGetValue(name, out var value))
            {
                numbers.Add(value);
            }
        }
        // A composite face writes knob values of its own: each option's
        // steps and the steps of its linked knobs.
        foreach (var option in AndroidGraphicsOptions.All)
        {
            if (option.Key == name)
            {
                numbers.AddRange(option.Steps);
            }
            foreach (var (knob, steps) in option.Linked)
            {
                if (knob == name)
                {
                    numbers.AddRange(steps);
                }
            }
        }
        foreach (var number in numbers)
        {
            // Values may be stored quoted, so the quotes are trimmed. The invariant culture makes
            // "0.5" parse on devices whose locale uses a decimal comma. Strings that don't parse
            // are skipped.
            if (double.TryParse(
                number.Trim().Trim('"'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value))
            {
                yield return value;
            }
        }
    }
}
