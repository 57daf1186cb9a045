/*
 * Holds read-only snapshots of hero attributes and option settings. HeroDerived exposes init-only
 * properties that are set once and then read, and derives range fractions and lookups from them;
 * helpers return neutral values (false, 0, 0.5) rather than throwing on missing data. GameOptions
 * and OptionSliders are positional records with sequential field layout.
 */
using System.Runtime.InteropServices;

namespace Peldelix.Host
{
    public static partial class HostBridge
    {
        #region AttributeRegions
        public readonly partial record struct HeroDerived
        {
            /// <summary>
            /// Morality and its bounds feed MoralityFraction through Span.
            /// </summary>
            public float Morality { get => _morality; init => _morality = value; }
            public float MoralityMin { get => _moralityMin; init => _moralityMin = value; }
            public float MoralityMax { get => _moralityMax; init => _moralityMax = value; }
            public float Purity { get => _purity; init => _purity = value; }
            public float PurityMin { get => _purityMin; init => _purityMin = value; }
            public float PurityMax { get => _purityMax; init => _purityMax = value; }

            // Renown.
            public int Renown { get => _renown; init => _renown = value; }

            public string TitleTag { get => _titleTag; init => _titleTag = value; }

            public float[] Attractiveness { get => _attractiveness; init => _attractiveness = value; }
            public float AttractivenessFraction { get => _attractivenessFraction; init => _attractivenessFraction = value; }

            // Companion Dog.
            public bool DogKnown { get => _dogKnown; init => _dogKnown = value; }

            public int DogCombat { get => _dogCombat; init => _dogCombat = value; }
            public int DogSearching { get => _dogSearching; init => _dogSearching = value; }
            public int DogState { get => _dogState; init => _dogState = value; }
            public string DogName { get => _dogName; init => _dogName = value; }
            public uint DogNameKey { get => _dogNameKey; init => _dogNameKey = value; }
            /// <summary>
            /// DogKnowsTrick searches this array; a null array counts as knowing no tricks.
            /// </summary>
            public uint[] DogTrickIds { get => _dogTrickIds; init => _dogTrickIds = value; }

            /// <summary>
            /// Stat(id) reads this array by index and does not consult StatsKnown.
            /// </summary>
            public int[] Stats { get => _stats; init => _stats = value; }
            public bool StatsKnown { get => _statsKnown; init => _statsKnown = value; }

            public float[] SpellDamage { get => _spellDamage; init => _spellDamage = value; }
            public uint DogDefinition { get => _dogDefinition; init => _dogDefinition = value; }
            public uint DogEntity { get => _dogEntity; init => _dogEntity = value; }

            // Position of each value inside its declared range.
            public float MoralityFraction =>
                Span(Morality, MoralityMin, MoralityMax);

            /// <summary>
            /// For example, Purity 25 with bounds 0 and 100 gives 0.25. The result is not clamped,
            /// so a value outside its bounds gives a fraction below 0 or above 1.
            /// </summary>
            public float PurityFraction =>
                Span(Purity, PurityMin, PurityMax);

            /// <summary>
            /// Does a linear scan of DogTrickIds. A record id of zero always returns false, even if
            /// zero appears in the array.
            /// </summary>
            public bool DogKnowsTrick(uint recordId)
            {
                if (DogTrickIds == null || recordId == 0)
                    return false;

                foreach (var id in DogTrickIds)
                    if (id == recordId)
                        return true;

                return false;
            }

            /// <summary>
            /// Returns 0 for a null array or an out-of-range index, so a missing stat cannot be
            /// told apart from a stored zero.
            /// </summary>
            public int Stat(int id)
            {
                return Stats != null && id >= 0 && id < Stats.Length
                    ? Stats[id] : 0;
            }

            /// <summary>
            /// A width at or below float.Epsilon returns the midpoint 0.5 instead of dividing by
            /// zero. This covers equal bounds such as 10 and 10, and also inverted bounds, whose
            /// width is negative.
            /// </summary>
            static float Span(float value, float min, float max)
            {
                return max - min <= float.Epsilon
                    ? 0.5f : (value - min) / (max - min);
            }
        }

        /// <summary>
        /// Sequential layout keeps the fields in memory in their declared order, so reordering the
        /// parameters changes that layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public readonly record struct GameOptions(
            bool Known,
            bool Subtitles,
            bool TutorialBoxes,
            int MultiplayerOrbs,
            bool AutoJoinable,
            bool InvertCamera,
            float Breadcrumb);

        /// <summary>
        /// Same sequential layout rule as GameOptions: the parameter order fixes the field order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public readonly record struct OptionSliders(
            bool Known,
            float Gamma,
            float Sfx,
            float Music,
            float Speech,
            int Speaker);
        #endregion
    }
}
