/*
 * Immutable record structs hold snapshots of game screen state for the host bridge. Most are plain
 * data, while small computed checks decide whether a region read matches a wanted index and
 * whether a meter counts as up.
 */
using System;

namespace Peldelix.Host;

public static partial class HostBridge
{
    /// World map data for the selected region, taken as the game reports it.
    public readonly record struct WorldMapRegion(
        uint Count,
        uint Index,
        string Name,
        string Distance,
        string Travel,
        string Fine,
        string Owned,
        string Chests,
        string Digspots,
        string Divespots,
        string Gargoyles,
        string SilverKeys,
        string Merchants,
        int Stars,
        string LevelName,
        uint LevelKey,
        string Scenario)
    {
        /// <summary>
        /// Rejects a negative wanted index before the cast, because (uint)-1 would become
        /// uint.MaxValue. A region with an empty name never matches: wanted 3 with Index 3 and Name
        /// set gives true.
        /// </summary>
        public bool IsFor(int wanted)
            => !string.IsNullOrEmpty(Name)
               && wanted >= 0
               && Index == (uint)wanted;
    }

    /// One crime-screen read.
    public readonly record struct CrimeScreen(
        bool Known,
        int Fine,
        bool CanPayFine,
        bool CanServe,
        string Charge,
        string Service);

    /// One just-submitted quest.
    public readonly record struct CompletedQuest(
        uint Record,
        int Money,
        int Renown,
        string Conclusion);

    /// One expression meter.
    public readonly record struct ExpressionMeter(
        bool Known,
        bool On,
        int Mode,
        bool ArmedA,
        bool ArmedB,
        bool Latched,
        float Position,
        float Speed,
        bool HitA,
        bool HitB,
        bool Live,
        int Band)
    {
        /// <summary>
        /// An unknown read is never up. A known one is up if any flag holds, e.g. Known with Mode 2
        /// and all else false gives true.
        /// </summary>
        public bool Up => Known && (On || Mode != 0 || Latched || Live);

        /// Running only while an armed request has latched.
        public bool PipRunning => Known && (ArmedA || ArmedB) && Latched;
    }

    /// <summary>
    /// Gift, Divorce and Marry each pair with their own float value.
    /// </summary>
    public readonly record struct TargetedQuery(
        bool Known,
        bool Present,
        uint Entity,
        bool Gift,
        float GiftValue,
        bool Button,
        int SlideSet,
        bool Divorce,
        float DivorceValue,
        bool Marry,
        float MarryValue,
        float Opinion);
}
