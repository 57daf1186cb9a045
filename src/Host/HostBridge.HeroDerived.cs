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
        private readonly float _morality = Morality;
        private readonly float _moralityMin = MoralityMin;
        private readonly float _moralityMax = MoralityMax;
        private readonly float _purity = Purity;
        private readonly float _purityMin = PurityMin;
        private readonly float _purityMax = PurityMax;
        private readonly int _renown = Renown;
        private readonly string _titleTag = TitleTag;
        /// <summary>
        /// Only the array reference is stored, so a with-expression copy shares the same array as
        /// its source. Record equality compares these array fields by reference, not element by
        /// element.
        /// </summary>
        private readonly float[] _attractiveness = Attractiveness;
        private readonly float _attractivenessFraction = AttractivenessFraction;
        private readonly bool _dogKnown = DogKnown;
        private readonly int _dogCombat = DogCombat;
        private readonly int _dogSearching = DogSearching;
        private readonly int _dogState = DogState;
        private readonly string _dogName = DogName;
        private readonly uint _dogNameKey = DogNameKey;
        /// <summary>
        /// Like the other array fields, this is a shared reference.
        /// </summary>
        private readonly uint[] _dogTrickIds = DogTrickIds;
        /// <summary>
        /// This array also takes part in equality by reference.
        /// </summary>
        private readonly int[] _stats = Stats;
        private readonly bool _statsKnown = StatsKnown;
        private readonly float[] _spellDamage = SpellDamage;
        /// <summary>
        /// DogDefinition and DogEntity default to 0 when a caller leaves them out of the
        /// constructor.
        /// </summary>
        private readonly uint _dogDefinition = DogDefinition;
        private readonly uint _dogEntity = DogEntity;
    }
}
