/*
 * Retirement work states: None, ClearAndCollect, Collect, Complete and Failed; the default is
 * None.
 */
namespace Peldelix.Game;

public enum RegionRetirementWork
{
    None,
    ClearAndCollect,
    Collect,
    Complete,
    Failed,
}
