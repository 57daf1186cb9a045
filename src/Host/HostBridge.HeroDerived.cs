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
                           uint DogEntity = 0)
    {
        // The fields behind the properties that the other half declares by hand.
        private readonly float hdy = Morality;
        private readonly float hdz = MoralityMin;
        private readonly float hea = MoralityMax;
        private readonly float heb = Purity;
        private readonly float hec = PurityMin;
        private readonly float hed = PurityMax;
        private readonly int hee = Renown;
        private readonly string hef = TitleTag;
        private readonly float[] heg = Attractiveness;
        private readonly float heh = AttractivenessFraction;
        private readonly bool hei = DogKnown;
        private readonly int hej = DogCombat;
        private readonly int hek = DogSearching;
        private readonly int hel = DogState;
        private readonly string hem = DogName;
        private readonly uint hen = DogNameKey;
        private readonly uint[] heo = DogTrickIds;
        private readonly int[] hep = Stats;
        private readonly bool heq = StatsKnown;
        private readonly float[] her = SpellDamage;
        private readonly uint hes = DogDefinition;
        private readonly uint het = DogEntity;
    }
}
