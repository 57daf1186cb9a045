/*
 * Shared building blocks for the pub games: delegate shapes for a predicate and a tick callback,
 * narrow timer, random and tutorial-overlay interfaces, and the command names. A widget passes one
 * of the PubCommand strings, with an argument, through IPubGameHost.Command, so the sender and the
 * host must agree on these exact strings.
 */
namespace Peldelix.Titles.Fable2.PubGames.Framework;

using System.Numerics;
using System.Text.Json;

/* Small shared parts of the pub game base classes. */

public delegate bool PubPredicateMethod(object callbackData);
public delegate bool PubCallbackMethod(double ticks, object callbackData, bool blocked);

public interface IPubTimer
{
    double Milliseconds { get; }
}

public interface IPubRandom
{
    double NextDouble();
}

public interface IPubTutorialOverlays
{
    bool AllowQuickTips { get; set; }
    bool QuickTipsShowing { get; }
    void ShowTutorial(string title, string body,
        string button1Frame, string button1Label,
        string button2Frame, string button2Label,
        bool fade, object group);
    void HideTutorial(bool fade, object group);
}

/// <summary>
/// Each value is spelled exactly like its constant's name. The host receives only the string, so
/// changing a value changes what the host has to match.
/// </summary>
public static class PubCommand
{
    public const string AchievementEarned = "AchievementEarned";
    public const string Assert = "Assert";
    public const string GameOver = "GameOver";
    public const string LoadGameSettings = "LoadGameSettings";
    public const string LoadTutorialSettings = "LoadTutorialSettings";
    public const string MergeWithCharacter = "MergeWithCharacter";
    public const string NewRank = "NewRank";
    public const string PauseSound = "PauseSound";
    public const string PlaySound = "PlaySound";
    public const string PointsEarned = "PointsEarned";
    public const string Print = "Print";
    public const string Profile = "Profile";
    public const string Running = "Running";
    public const string TournamentBuyIn = "TournamentBuyIn";
    public const string TournamentCompleted = "TournamentCompleted";
    public const string UpdateMusicVolume = "UpdateMusicVolume";
    public const string UpdatePlayerHoldings = "UpdatePlayerHoldings";
    public const string UpdateSoundVolume = "UpdateSoundVolume";
}
