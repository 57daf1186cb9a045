/*
 * Gathers GUI constants: command list names, navigation timing and thumbstick thresholds, button
 * codes, presentation depth steps, and screen input codes with paging repeat times.
 */
namespace Peldelix.Ui;

using System.Numerics;
using Peldelix.Titles.Fable2.PubGames;
using Peldelix.Titles.Fable2.PubGames.Framework;

public enum Engine_UiCommandList { FrontEnd, Pause, Screen, HostList, Revealed }

public static class Engine_UiGuiConstants {
    public const double FirstNavigateInterval = 0.25d;
    public const double SubsequentNavigateInterval = 0.14d;
    public const double MinNavigateInterval = 0.2d;
    public const double MinAdjustInterval = 0.2d;
    public const double MinWheelGraphNavigateInterval = 0.6d;
    public const double TransitionTime = 0.5d;
    public const double InputIntervalClamp = 10d;
    /// <summary>
    /// The release threshold sits 0.05 below the push threshold, which leaves a band between the
    /// two values.
    /// </summary>
    public const float ThumbstickPushThreshold = 0.7f;
    public const float ThumbstickReleaseThreshold = 0.65f;

    /// <summary>
    /// Direction buttons use codes 1 to 4 and face buttons use 11 to 14, so codes 5 to 10 have no
    /// name here.
    /// </summary>
    public enum Button {
        Up = 1,
        Down = 2,
        Left = 3,
        Right = 4,
        A = 11,
        B = 12,
        X = 13,
        Y = 14
        }
    }

// Engine_UiPresentationDepth -- named depth projection helpers for
// separate runtime owners.
public static class Engine_UiPresentationDepth {
    /// <summary>
    /// Both offsets are smaller than Step, so n times Step plus either offset stays below (n + 1)
    /// times Step. For n = 2 this gives 2250 and 2500.
    /// </summary>
    public const float Step = 1000f;
    public const float BookOffset = 250f;
    public const float OverlayOffset = 500f;
    }

// Engine_UiScreenInput
public static class Engine_UiScreenInput {
    public const uint Select = 36u;
    public const uint Back = 37u;
    public const uint Dismiss = 6u;
    public const uint Unlearn = 39u;
    public const uint TabPrev = 72u;
    public const uint TabNext = 73u;
    public const uint PageNext = 26u;
    public const uint PagePrev = 27u;
    /// <summary>
    /// Each released code is its pressed code plus 4, so Up (28) becomes UpReleased (32).
    /// </summary>
    public const uint Up = 28u;
    public const uint Down = 29u;
    public const uint Left = 30u;
    public const uint Right = 31u;
    public const uint UpReleased = 32u;
    public const uint DownReleased = 33u;
    public const uint LeftReleased = 34u;
    public const uint RightReleased = 35u;
    public const double PageFirstRepeat = 0.34d;
    public const double PageRepeat = 0.12d;
    public const uint AbilitiesScreenId = 14u;
    }
