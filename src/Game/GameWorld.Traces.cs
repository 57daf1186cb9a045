using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>The world's entity pose trace and its reading of the large-object heap.</summary>
public partial class GameWorld
{
    // Entities whose pose one report prints.
    private const int PoseTraceEntities = 4;

    /// <summary>
    /// Prints the pose the guest states for its first few modelled entities, in guest space, so a
    /// report shows where the guest puts them beside how many there are.
    /// </summary>
    private static void TracePoses(List<HostBridge.GuestEntity> guest)
    {
        int traced = 0;
        foreach (HostBridge.GuestEntity entity in guest)
        {
            if (entity.ModelHash == 0) continue;
            GD.Print(
                $"[guest-poses] 0x{entity.Address:X8} model=0x{entity.ModelHash:X8} "
                + $"pos={entity.Position} rot={entity.Rotation}");
            if (++traced >= PoseTraceEntities) break;
        }
    }

    /// <summary>
    /// The live bytes of the large-object heap after the last collection, or -1 when the runtime
    /// does not report that generation.
    /// </summary>
    private static long ReadLohLiveBytes(GCMemoryInfo memory)
    {
        // GenerationInfo holds gen0, gen1, gen2, then the large-object heap.
        ReadOnlySpan<GCGenerationInfo> generations = memory.GenerationInfo;
        return generations.Length > 3 ? generations[3].SizeAfterBytes : -1L;
    }
}
