namespace Peldelix.Achievements;

/// <summary>
/// One achievement as the title declares it — id, image, gamerscore, flags and
/// the strings.
/// </summary>
public readonly record struct AchievementDefinition(
    uint Id,
    uint ImageId,
    uint Gamerscore,
    uint Flags,
    string Name,
    string UnlockedDescription,
    string LockedDescription);
