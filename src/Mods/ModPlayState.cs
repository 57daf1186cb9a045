namespace Peldelix.Mods;

/// <summary>
/// Whether a script may touch the world: not while a map is loading, and not while any pause mode
/// is held.
/// </summary>
public sealed class ModPlayState
{
    /// <summary>
    /// A set, not a count: pausing the same mode twice and releasing it once clears that mode.
    /// </summary>
    private readonly HashSet<int> _modes = [];

    public bool Loading { get; private set; }

    public void Paused(int mode, bool paused)
    {
        if (paused)
        {
            _modes.Add(mode);
        }
        else
        {
            _modes.Remove(mode);
        }
    }

    /// <summary>
    /// Loading stays set from here until Loaded is called.
    /// </summary>
    public void Unloading() => Loading = true;

    public void Loaded() => Loading = false;

    public bool AnyMode => _modes.Count != 0;

    public bool WorldRuns => !Loading && _modes.Count == 0;

    /// <summary>
    /// A script acting on the hero needs the world running, the hero standing, and no full cutscene.
    /// </summary>
    public bool InPlay(bool heroStands, bool fullCutscene) =>
        WorldRuns && heroStands && !fullCutscene;
}
