using System;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Managed wrapper over the native Fable2 title plugin. One method, one
/// memory region, decoded into structures Godot can hand straight to the
/// UI. Safe byte reads only.
/// </summary>
public static partial class Fable2Bridge
{
    /// <summary>One property as the manager sees it.</summary>
    /// <remarks>
    /// The occupant is the tenant NAME, deliberately not a reference to a
    /// resident record: resolving that reference every frame is how the
    /// manager's real crash looked — a rental pointing at a resident's
    /// 2232-byte record while his 896-byte one sat opposite. Tenants are
    /// conditionally created and conditionally destroyed; keeping only the
    /// name means the readout can never dereference one at all, and a
    /// missing manager or a stale value shows as a blank rather than a
    /// crash.
    /// </remarks>
    public readonly record struct RealEstate(
        bool Known,
        uint Record,
        uint TypeMask,
        bool Owned,
        bool HasTenant,
        int Value,
        int Economy,
        int Decoration,
        int Income,
        int SalePrice,
        int SellingFees,
        int NotVacant,
        int OwnerKilled,
        int HeroOpinion,
        uint BonusesRecord,
        string Occupant,
        uint TitleRecord)
    {
        /// <summary>Hidden game objects carry no type bit at all.</summary>
        public bool IsBusiness => (TypeMask & 0xEFE) != 0;

        public int Type
        {
            get
            {
                // Returns the lowest set bit among bits 0 to 11, so a mask of 0x14 gives 2. Bits
                // 12 and above are never reported. Bits 0 and 8 lie outside the IsBusiness mask,
                // so Type can be 0 or 8 while IsBusiness is false.
                for (int i = 0; i < 12; i++)
                    if ((TypeMask & (1 << i)) != 0) return i;
                // A mask with none of its low twelve bits set, including zero, yields -1.
                return -1;
            }
        }

        public int Stars
        {
            get
            {
                // A zero or negative value gives no stars.
                if (Value <= 0) return 0;
                // Each bound is exclusive: 4999 gives 1 star, 5000 gives 2, and 12000 gives 3.
                if (Value < 5000) return 1;
                if (Value < 12000) return 2;
                if (Value < 26000) return 3;
                if (Value < 55000) return 4;
                // Any value from 55000 upward is capped at 5 stars.
                return 5;
            }
        }
    }

    /// <summary>
    /// Which front button is showing the OPEN prompt and which one is being
    /// held. The game draws two independent controls on the left edge: A is
    /// the investment room, Y the current hiding spot. Folding them into one
    /// flag is what read "cannot select a hiding spot" as "no prompt".
    /// </summary>
    /// <remarks>
    /// Four signals in one 792-byte block. The 464-byte indicator handle at
    /// +760 is a button + label pair parented to the Xbox title-safe rect,
    /// which is why it does not move. The boxes themselves are three
    /// independent pieces: label holders at +16 and +20 (+0xB80 is the
    /// holder's last-served frame), the second-line children at +40/+56
    /// (+0x78/+0x94 link, +0x110/+0x128 show), and the parts' own prim
    /// lists.
    /// </remarks>
    public readonly record struct TopBoxFront(
        bool Known,
        bool Present,
        uint TitleTag,
        bool ShowA,
        bool HoldA,
        bool ShowY,
        bool HoldY,
        int Channel,
        uint NameHash,
        int LifetimeMs);

    public readonly record struct TopBoxBody(
        bool Known,
        bool Present,
        int Class,
        uint Key,
        uint Second,
        uint Third,
        uint Fourth,
        uint TitleTag,
        uint NameHash,
        string Literal);

    public readonly partial record struct PlayerTwoHud(
        uint Target,
        string Title,
        string[] Icons);

}
