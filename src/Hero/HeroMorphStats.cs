/*
 * Holds the nine look values with their defaults: tan, morality and purity at 0.5, age at 30 and
 * the rest at 0. Each value is read or written by HeroMorphInput through the indexer.
 */
namespace Peldelix.Hero;

public sealed class HeroMorphStats
{
    public float Tan { get; set; } = 0.5f;
    public float Fat { get; set; }
    public float Height { get; set; }
    public float Strength { get; set; }
    public float Skill { get; set; }
    public float Will { get; set; }
    public float Morality { get; set; } = 0.5f;
    public float Purity { get; set; } = 0.5f;
    public float Age { get; set; } = 30f;

    /// <summary>
    /// Gives callers that loop over inputs, such as slider or state lists, one access point instead
    /// of naming each property.
    /// </summary>
    public float this[HeroMorphInput input]
    {
        // An input outside the nine reads as 0.
        get => input switch
        {
            HeroMorphInput.Tan => Tan,
            HeroMorphInput.Fat => Fat,
            HeroMorphInput.Height => Height,
            HeroMorphInput.Strength => Strength,
            HeroMorphInput.Skill => Skill,
            HeroMorphInput.Will => Will,
            HeroMorphInput.Morality => Morality,
            HeroMorphInput.Purity => Purity,
            HeroMorphInput.Age => Age,
            _ => 0f,
        };
        // A write to an input outside the nine is ignored, with no error.
        set
        {
            switch (input)
            {
                case HeroMorphInput.Tan: Tan = value; break;
                case HeroMorphInput.Fat: Fat = value; break;
                case HeroMorphInput.Height: Height = value; break;
                case HeroMorphInput.Strength: Strength = value; break;
                case HeroMorphInput.Skill: Skill = value; break;
                case HeroMorphInput.Will: Will = value; break;
                case HeroMorphInput.Morality: Morality = value; break;
                case HeroMorphInput.Purity: Purity = value; break;
                case HeroMorphInput.Age: Age = value; break;
            }
        }
    }
}
