using Peldelix.Core;

namespace Peldelix.Game
{
    /// <summary>
    /// The handheld's own vibration motor standing in for pad 0's rumble in touch play. The handheld
    /// only takes timed pulses, so a running rumble is renewed with a new pulse when the last one has
    /// run out or the commanded level changed.
    /// </summary>
    public sealed class Engine_HandheldRumble
    {
        public enum Verdict
        {
            Unchanged,
            Pulse,
            Stop,
        }

        /// <summary>How long one pulse lasts, in milliseconds.</summary>
        public const ulong PulseMilliseconds = 200;

        /// <summary>The stronger of the two motors as a 0-1 fraction of full scale.</summary>
        public float Amplitude { get; private set; }

        public bool Running { get; private set; }

        ulong _pulsedAt;

        public Verdict Observe(uint left, uint right, ulong nowMilliseconds)
        {
            // The motor levels are quantised like a joypad's, so small changes do not renew a pulse.
            float amplitude = System.Math.Max(Engine_Rumble.Magnitude(Engine_Rumble.Quantise(left)),
                Engine_Rumble.Magnitude(Engine_Rumble.Quantise(right)));
            if (amplitude == 0f)
            {
                return Silence();
            }
            if (Running && amplitude == Amplitude && nowMilliseconds - _pulsedAt < PulseMilliseconds)
            {
                return Verdict.Unchanged;
            }
            Amplitude = amplitude;
            Running = true;
            _pulsedAt = nowMilliseconds;
            return Verdict.Pulse;
        }

        public Verdict Silence()
        {
            Amplitude = 0f;
            if (!Running)
            {
                return Verdict.Unchanged;
            }
            Running = false;
            return Verdict.Stop;
        }
    }
}
