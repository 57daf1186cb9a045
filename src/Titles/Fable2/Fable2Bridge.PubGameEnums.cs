/*
 * Declares the pub game command codes and event flags of Fable2Bridge, plus an empty profile
 * record part.
 */
using Godot;

namespace Peldelix.Titles.Fable2
{
    
    public static partial class Fable2Bridge
    {
        public readonly partial record struct PubGameProfile
        {
        }
    }
    

    public static partial class Fable2Bridge
    {
        /// <summary>
        /// Numbering starts at 1, so 0 matches no command.
        /// </summary>
        public enum PubGameCommand : uint
        {
            PlaySound   = 1,
            PauseSound  = 2,
            Holdings    = 3,
            Points      = 4,
            Rank        = 5,
            SoundVolume = 6,
            MusicVolume = 7,
            GameOver    = 8,
        }
    }
    

    public static partial class Fable2Bridge
    {

        /// <summary>
        /// The bits combine; for example, Running together with SaveEnded gives 3.
        /// </summary>
        [System.Flags]
        public enum PubGameEvent : uint
        {
            None            = 0,
            Running         = 1 << 0,

            SaveEnded       = 1 << 1,

            SaveSkipped     = 1 << 2,

            /// <summary>Selecting End Game or other savable menu items</summary>
            EndGame         = 1 << 3,
        }

    }
    
}
