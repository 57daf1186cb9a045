using Godot;

namespace Peldelix.Level;

/// <summary>
/// Counts of the markers created for a level, by kind.
/// </summary>
public sealed class MarkerBuildStats
{
    public int NpcMarkers { get; set; }
    public int Spawners { get; set; }
    public int Splines { get; set; }
    public int VaultLines { get; set; }
    public int Triggers { get; set; }
    /// <summary>
    /// The total is recomputed on every read as the sum of the five counts and is never stored.
    /// </summary>
    public int Total => NpcMarkers + Spawners + Splines + VaultLines + Triggers;

    public override string ToString() =>
        $"total={Total} (npcMarkers={NpcMarkers} spawners={Spawners} splines={Splines} vaultLines={VaultLines} triggers={Triggers})";
}
