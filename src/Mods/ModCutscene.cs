namespace Peldelix.Mods;

/// <summary>
/// The cutscene kinds each player has stated, as bits: bit 0 is shared by
/// both players, the other bits belong to the player who stated them.
/// </summary>
public sealed class ModCutscene
{
    public void Stated(long player, int kinds)
    {
        // Only players 0, 1 and 2 are recorded; any other value is ignored.
        if (player is < 0 or > 2)
        {
            return;
        }

        // Every statement overwrites the shared bit, including one from player 0, which sets
        // nothing else. For example, player 1 stating 6 leaves _kinds[0] at 0 and _kinds[1] at 6.
        _kinds[0] = kinds & 1;
        if (player != 0)
        {
            _kinds[player] = kinds & ~1;
        }
    }

    /// <summary>1 left, 2 right; any other value asks for both players.</summary>
    public int Kinds(int player) => player is 1 or 2
        ? _kinds[0] | _kinds[player]
        : _kinds[0] | _kinds[1] | _kinds[2];

    /// <summary>True when any of the wanted kinds is in effect for the
    /// player.</summary>
    public bool In(int player, int wanted = ModApi.CutsceneAll) => (Kinds(player) & wanted) != 0;

    readonly int[] _kinds = new int[3];
}
