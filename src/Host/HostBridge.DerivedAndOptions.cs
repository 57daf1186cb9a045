using System.Runtime.InteropServices;

namespace Peldelix.Host
{
    public static partial class HostBridge
    {
        #region AttributeRegions
        public readonly partial record struct HeroDerived
        {
            public float Morality { get => hdy; init => hdy = value; }
            public float MoralityMin { get => hdz; init => hdz = value; }
            public float MoralityMax { get => hea; init => hea = value; }
            public float Purity { get => heb; init => heb = value; }
            public float PurityMin { get => hec; init => hec = value; }
            public float PurityMax { get => hed; init => hed = value; }

            // Renown.
            public int Renown { get => hee; init => hee = value; }

            public string TitleTag { get => hef; init => hef = value; }

            public float[] Attractiveness { get => heg; init => heg = value; }
            /// <summary>
            /// This fraction is stored as given, unlike the morality and purity fractions, which
            /// are computed from their ranges.
            /// </summary>
            public float AttractivenessFraction { get => heh; init => heh = value; }

            // Companion Dog.
            public bool DogKnown { get => hei; init => hei = value; }

            public int DogCombat { get => hej; init => hej = value; }
            public int DogSearching { get => hek; init => hek = value; }
            public int DogState { get => hel; init => hel = value; }
            public string DogName { get => hem; init => hem = value; }
            public uint DogNameKey { get => hen; init => hen = value; }
            public uint[] DogTrickIds { get => heo; init => heo = value; }

            public int[] Stats { get => hep; init => hep = value; }
            public bool StatsKnown { get => heq; init => heq = value; }

            public float[] SpellDamage { get => her; init => her = value; }
            public uint DogDefinition { get => hes; init => hes = value; }
            public uint DogEntity { get => het; init => het = value; }

            // Position of each value inside its declared range.
            public float MoralityFraction =>
                Span(Morality, MoralityMin, MoralityMax);

            public float PurityFraction =>
                Span(Purity, PurityMin, PurityMax);

            public bool DogKnowsTrick(uint recordId)
            {
                // A null trick list or id 0 always answers false, even if 0 appears in the list.
                if (DogTrickIds == null || recordId == 0)
                    return false;

                // Linear scan, so duplicate ids are harmless and order does not matter.
                foreach (var id in DogTrickIds)
                    if (id == recordId)
                        return true;

                return false;
            }

            public int Stat(int id)
            {
                // A null array or out-of-range id reads as 0, which cannot be told apart from a
                // stored 0.
                return Stats != null && id >= 0 && id < Stats.Length
                    ? Stats[id] : 0;
            }

            static float Span(float value, float min, float max)
            {
                // A zero or inverted range yields the midpoint 0.5 rather than dividing by zero.
                // The result is not clamped, so Morality 25 in -100..100 gives 125/200 = 0.625,
                // while 150 gives 1.25.
                return max - min <= float.Epsilon
                    ? 0.5f : (value - min) / (max - min);
            }
        }

        /// <summary>
        /// Sequential layout follows parameter order, so reordering parameters changes the layout.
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
