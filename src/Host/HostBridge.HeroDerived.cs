using System.IO.MemoryMappedFiles;

namespace Peldelix.Host;

public static partial class HostBridge
{
    public readonly partial record struct HeroDerived(bool Known, float Morality, float MoralityMin,
                           float MoralityMax, float Purity, float PurityMin,
                           float PurityMax, int Renown, string TitleTag,
                           float[] Attractiveness, float AttractivenessFraction,
                           bool DogKnown, int DogCombat, int DogSearching,
                           int DogState, string DogName, uint DogNameKey,
                           uint[] DogTrickIds, int[] Stats, bool StatsKnown,
                           float[] SpellDamage, uint DogDefinition = 0,
                           uint DogEntity = 0);
}
