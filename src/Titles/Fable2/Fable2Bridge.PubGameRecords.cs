/*
 * Declares positional record structs for co-op page state, pub game state and pub game profiles,
 * with derived properties on the pub game records.
 */
namespace Peldelix.Titles.Fable2;

public static partial class Fable2Bridge
{
    public readonly partial record struct ShopFront;

    public readonly record struct CoopPageState(
        bool Known, int Session, bool OnlineClient, bool RightSignedIn,
        bool AcceptedLeft, bool AcceptedRight, bool PeerReady,
        bool Flag297, bool Flag298, bool Child, bool ChildLevel,
        int UserRightSave, bool SaveChosen,
        bool[] PickEnabled, int[] PickState,
        int ProfileLeft, int ProfileRight);

    public readonly record struct PubGameState(
        uint Stage, uint Profile, long Gold, long Debt,
        string Game, string Variation)
    {
        public const uint RunningStage = 3u;

        /// <summary>
        /// True only at stage 3 with a nonzero profile, so stage 3 with profile 0 gives false.
        /// </summary>
        public bool WantsHost => Stage == RunningStage && Profile != 0;
        /// <summary>
        /// Matches stages 3 to 5, 7 and 8; stage 6 is not live.
        /// </summary>
        public bool IsLive => Stage is >= 3u and <= 5u or 7u or 8u;
    }

    public readonly partial record struct PubGameProfile(
        string Name, long Rank, long[] Points, uint Items, uint Pad,
        float SoundVolume, float MusicVolume,
        long StartingGold, long StartingDebt, string Language)
    {
        /// <summary>
        /// Adds the first three entries as long before casting, so Points must hold at least three
        /// values.
        /// </summary>
        public int TotalPoints => (int)(Points[0] + Points[1] + Points[2]);
    }
}
