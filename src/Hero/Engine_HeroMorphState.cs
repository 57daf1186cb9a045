/*
 * Turns hero stats into a blend weight for a morph type number. Below AdultAge every type,
 * including TypeAlways, weighs 0. Tan, morality and purity are split into bands around 0.5, and
 * age types fade over fixed year ranges. Fat and strength are capped when the stat above them in
 * the chain is high. Unknown types fall back to a mod morph's default, or 0.
 */
using System;
using Godot;

namespace Peldelix.Hero;

public static class Engine_HeroMorphState
{
    public const float StrengthAtWhichFatCapped = 0.5f;
    public const float FatCap = 0.5f;

    public const float SkillAtWhichStrengthCapped = 0.6f;
    public const float StrengthCap = 0.6f;

    public const float AdultAge = 18.0f;

    public const uint TypeAlways = 1;
    public const uint TypeFat = 4;
    public const uint TypeStrength = 5;
    public const uint TypeSkill = 6;

    public const uint TypeScar = 19;

    public static float Weight(HeroMorphStats stats, uint type)
    {
        if (stats.Age < AdultAge)
        {
            return 0.0f;
        }

        float morality = stats.Morality;
        float purity = stats.Purity;

        // Age is truncated to an int for types 17 and 18. For example, age 24 gives type 17 the
        // weight 1 - 6/12 = 0.5, and age 45 gives type 18 the weight 15/30 = 0.5. Morality 0.3
        // with purity 0.7 gives type 12 the weight 0.4. Strength 0.7 with Skill+Height above 0.6
        // yields 0.6, which in turn caps any Fat above 0.5 at 0.5.
        return type switch
        {
            TypeAlways => 1.0f,

            2u => UpperHalf(stats.Tan),
            3u => stats.Tan < 0.5f ? (0.5f - stats.Tan) * 2f : 0.0f,

            TypeFat => stats.Fat > StrengthAtWhichFatCapped && Weight(stats, TypeStrength) > StrengthAtWhichFatCapped
                ? FatCap
                : stats.Fat,

            TypeStrength => stats.Strength > SkillAtWhichStrengthCapped && Weight(stats, TypeSkill) > SkillAtWhichStrengthCapped
                ? StrengthCap
                : stats.Strength,

            TypeSkill => Math.Clamp(stats.Skill + stats.Height, 0.0f, 1.0f),

            7u => stats.Will,
            8u => stats.Height,

            9u => UpperHalf(morality),
            10u => morality > 0.5f && purity > 0.5f ? purity + morality - 1f : 0.0f,
            12u => morality < 0.5f && purity >= 0.5f ? (0.5f - morality) * 2f : 0.0f,
            14u => morality < 0.5f && purity < 0.5f ? 1f - (purity + morality) : 0.0f,
            15u => purity > 0.5f && morality >= 0.5f ? (purity - 0.5f) * 2f : 0.0f,
            16u => purity < 0.5f && morality >= 0.5f ? (0.5f - purity) * 2f : 0.0f,

            17u => (int)stats.Age is >= 18 and <= 30 ? 1f - ((int)stats.Age - 18) * (1 / 12f) : 0.0f,
            18u => (int)stats.Age < 30 ? 0.0f : (int)stats.Age <= 60 ? ((int)stats.Age - 30) * (1 / 30f) : 1.0f,

            _ => Engine_ModMorphs.Peek(type)?.Default ?? 0.0f,
        };
    }

    private static float UpperHalf(float value)
    {
        // Maps 0.5..1 onto 0..1, so 0.75 gives 0.5; values at or below 0.5 give 0.
        return value > 0.5f ? (value - 0.5f) * 2f : 0.0f;
    }
}
