/*
 * Enumerations for hero morph inputs, three skeletal morph kinds and three texture morph blend
 * modes.
 */
namespace Peldelix.Hero;

public enum HeroMorphInput
{
    Tan,
    Fat,
    Height,
    Strength,
    Skill,
    Will,
    Morality,
    Purity,
    Age,
}

public enum SkeletalMorphKind
{
    Fat,
    Strong,
    Tall,
}

public enum TextureMorphBlend
{
    Swap,
    Alpha,
    Additive,
}
