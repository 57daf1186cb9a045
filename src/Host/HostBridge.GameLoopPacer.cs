/*
 * Holds one immutable snapshot of game-loop pacing: the loop's Game handle, its gate flags, frame
 * counters, sync and lock slots, and timebase values. The GUI and presentation-time parameters
 * default to zero when a caller omits them.
 */
using System.IO.MemoryMappedFiles;

namespace Peldelix.Host;

public static partial class HostBridge
{
    public readonly record struct GameLoopPacer(uint Game, bool SimulationGate, bool WorldGate,
                             uint QuitByte, uint Presented, uint Completed,
                             uint SyncSlot, uint ReaderLock, double SimTime,
                             double TimebaseEpoch,
                             double TimebaseTicksPerSecond,
                             uint GuiRegisteredPlayers = 0, uint GuiUpdateEnabled = 0,
                             uint GuiDoStringWindow = 0,
                             double HudPresentationTime = 0,
                             double ScreenPresentationTime = 0)
    {
        /// <summary>
        /// A default-constructed pacer has Game 0, so Known reports false until a snapshot with a
        /// nonzero Game is built. InFlight subtracts unchecked, so a counter wrap still gives the
        /// gap: Presented 1 and Completed uint.MaxValue yield 2.
        /// </summary>
        public bool Known => Game != 0;

        /// <summary>Presented−Completed.</summary>
        public int InFlight => unchecked((int)(Presented - Completed));
    }
}
