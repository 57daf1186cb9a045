/*
 * Defines the slider ranges for hero morph inputs and writes clamped slider values into
 * HeroMorphStats. Each slider ties one input to a label and a range. TryFind looks a slider up by
 * label, and Set clamps a value to that slider's range before storing it.
 */
using System;

namespace Peldelix.Hero;

public readonly struct HeroMorphSlider
{
    public HeroMorphSlider(HeroMorphInput input, string label, float minimum, float maximum, float step)
    {
        Input = input;
        Label = label;
        Minimum = minimum;
        Maximum = maximum;
        Step = step;
    }

    public HeroMorphInput Input { get; }

    public string Label { get; }

    public float Minimum { get; }

    public float Maximum { get; }

    public float Step { get; }

    /// <summary>
    /// Invariant formatting keeps a decimal point in every culture, giving for example "0,1,0.01"
    /// for Strength and "-1,1,0.01" for Height.
    /// </summary>
    public string RangeHint => FormattableString.Invariant($"{Minimum},{Maximum},{Step}");
}

public static class Engine_HeroMorphSliders
{
    /// <summary>
    /// Only Height goes below zero, so it can lower the Skill weight, which adds Height; Age runs
    /// in whole steps up to 100.
    /// </summary>
    public static readonly HeroMorphSlider[] All =
    {
        new HeroMorphSlider(HeroMorphInput.Strength, "Strength", 0f, 1f, 0.01f),
        new HeroMorphSlider(HeroMorphInput.Skill, "Skill", 0f, 1f, 0.01f),
        new HeroMorphSlider(HeroMorphInput.Will, "Will", 0f, 1f, 0.01f),
        new HeroMorphSlider(HeroMorphInput.Fat, "Fat", 0f, 1f, 0.01f),
        new HeroMorphSlider(HeroMorphInput.Height, "Height", -1f, 1f, 0.01f),
        new HeroMorphSlider(HeroMorphInput.Tan, "Tan", 0f, 1f, 0.01f),
        new HeroMorphSlider(HeroMorphInput.Morality, "Morality", 0f, 1f, 0.01f),
        new HeroMorphSlider(HeroMorphInput.Purity, "Purity", 0f, 1f, 0.01f),
        new HeroMorphSlider(HeroMorphInput.Age, "Age", 0f, 100f, 1f),
    };

    public static bool TryFind(string label, out HeroMorphSlider slider)
    {
        foreach (HeroMorphSlider candidate in All)
        {
            // Ordinal matching is case-sensitive, so "strength" finds nothing.
            if (candidate.Label.Equals(label, StringComparison.Ordinal))
            {
                slider = candidate;
                return true;
            }
        }

        slider = default;
        return false;
    }

    public static void Set(HeroMorphStats stats, HeroMorphSlider slider, float value)
    {
        // Out-of-range input is clamped, so 1.4 for Height stores 1 and -0.2 for Fat stores 0.
        stats[slider.Input] = Math.Clamp(value, slider.Minimum, slider.Maximum);
    }
}
