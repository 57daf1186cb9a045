/*
 * Tracks one controller's rumble and turns each pair of raw motor speeds into a verdict to start,
 * stop or leave the current effect. Observe quantises both speeds, sends an all-zero pair to
 * Silence, and stores a pair only when it starts or changes an effect.
 */
using Godot;

namespace Peldelix.Core
{
    public sealed class Engine_Rumble
    {
        public enum Verdict
        {
            Unchanged,
            Start,
            Stop,
        }
        // Speeds are quantised to 256 levels and scaled back to the full range (255 * 257 = FullScale),
        // so small changes in a game's rumble requests do not restart a running effect.
        public const uint FullScale = 65535;
        public const uint Quantum = 256;

        public uint Left { get; private set; }

        public uint Right { get; private set; }

        public bool Running { get; private set; }

        public float Weak => Magnitude(Right);

        public float Strong => Magnitude(Left);

        public static float Magnitude(uint speed) => System.Math.Min(speed, FullScale) / (float)FullScale;

        /// <summary>
        /// Example: 300 / 256 = 1, times 257 gives 257; any speed below 256 becomes 0 and so counts
        /// as silence.
        /// </summary>
        public static uint Quantise(uint speed) => System.Math.Min(speed, FullScale) / Quantum * 257;

        public Verdict Observe(uint left, uint right)
        {
            left = Quantise(left);
            right = Quantise(right);
            if (left == 0 && right == 0)
            {
                return Silence();
            }
            // A changed pair, or any nonzero pair after a stop, falls through to Start.
            if (Running && left == Left && right == Right)
            {
                return Verdict.Unchanged;
            }
            Left = left;
            Right = right;
            Running = true;
            return Verdict.Start;
        }

        public Verdict Silence()
        {
            Left = 0;
            Right = 0;
            // Repeated calls while stopped return Unchanged.
            if (!Running)
            {
                return Verdict.Unchanged;
            }
            Running = false;
            return Verdict.Stop;
        }
    }
}
