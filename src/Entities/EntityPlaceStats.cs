/*
 * Counters gathered while placing save entities and creatures; ToString puts them on one log line,
 * printing the two creature-missing counters as noRecord and noShape.
 */
namespace Peldelix.Entities;

public sealed class EntityPlaceStats
{
    public int SaveEntities { get; set; }
    public int Creatures { get; set; }
    public int Placed { get; set; }
    public int NoTransform { get; set; }
    public int CreatureMissingRecord { get; set; }
    public int CreatureMissingTransform { get; set; }
    public int Animated { get; set; }
    public override string ToString() =>
        $"save={SaveEntities} creatures={Creatures} placed={Placed} " +
        $"noTransform={NoTransform} animated={Animated} " +
        $"(noRecord={CreatureMissingRecord} noShape={CreatureMissingTransform})";
}
