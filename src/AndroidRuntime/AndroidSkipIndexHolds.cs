namespace Peldelix.AndroidRuntime;

using Peldelix.Core;
using Peldelix.Game;

/// <summary>
/// Two index holds, switchable from the settings window, on by default.
/// Applied to the game entities and applied again whenever either setting
/// changes - no restart.
/// </summary>
public static class AndroidSkipIndexHolds
{
    public const string RigPropsKey = "android_skip_index_rig_props";

    public const string BuildingsKey = "android_skip_index_buildings";

    /// <summary>
    /// Ensures repeated Apply calls subscribe only once, so handlers don't stack.
    /// </summary>
    static bool _hooked;

    /// <summary>
    /// While anything is still unsettled the recheck waits
    /// <paramref name="reconcileTicks"/>; otherwise six ticks.
    /// </summary>
    public static int RigPropRecheckTicks(bool unsettled, int reconcileTicks) =>
        unsettled ? reconcileTicks : 6;

    /// <summary>
    /// A missing key leaves the hold on.
    /// </summary>
    public static bool Holds(IReadOnlyDictionary<string, string> values, string key) =>
        Engine_PeldelixConfig.Bool(values, key, true);

    /// <summary>
    /// Applies both holds and, once, subscribes to config changes so a
    /// change to either key applies them again.
    /// </summary>
    public static void Apply()
    {
        GameEntities.HoldRigProps = Read(RigPropsKey);
        GameEntities.HoldBuildings = Read(BuildingsKey);
        if (!_hooked)
        {
            _hooked = true;
            Engine_PeldelixConfig.OnConfigChanged += (n, _) =>
            {
                // Key names match regardless of case. Changes to any other key are ignored.
                if (string.Equals(n, RigPropsKey, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(n, BuildingsKey, StringComparison.OrdinalIgnoreCase))
                {
                    // Re-reads the config and resets both holds, not only the one that changed.
                    Apply();
                }
            };
        }
    }

    static bool Read(string key)
    {
        try
        {
            return Holds(Engine_PeldelixConfig.Read(out _), key);
        }
        catch (Exception)
        {
            // Falls back to the shipped default (on).
            return true;
        }
    }
}
