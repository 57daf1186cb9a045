using Godot;

namespace Peldelix.Host;

public static partial class HostBridge
{
    /// <summary>
    /// What the guest touched this frame, from the guest's locomotion state machine.
    /// </summary>
    public readonly record struct GuestLocomotion(uint Machine, uint StateAddress, uint ModeType, float Dwell, uint Stance, uint CombatState, uint Confinement, string State)
    {
        /// <summary>
        /// A zero machine means the guest has no locomotion state this frame.
        /// </summary>
        public bool IsPresent => Machine != 0;
        /// <summary>
        /// ModeType holds one value, so strafing and aiming are never both true.
        /// </summary>
        public bool IsStrafing => ModeType == 3;
        public bool IsAiming => ModeType == 4;
    }

    /// <summary>
    /// The guest's camera: position, the master's own up/forward axes, and the horizontal
    /// FOV the projection is built with.
    /// </summary>
    public readonly record struct GuestCamera(Vector3 Position, Vector3 Up, Vector3 Forward, float HorizontalFov, bool Flag)
    {
        /// <summary>The camera is at its default (never replicated, or reset).</summary>
        public bool IsDefault => Position == Vector3.Zero && Up == new Vector3(0f, 0f, 1f) && Forward == new Vector3(0f, 1f, 0f) && Mathf.IsEqualApprox(HorizontalFov, 1.2217305f);

        /// <summary>Vertical FOV in degrees - from the horizontal one and a 4:3 aspect.</summary>
        public float VerticalFovDegrees => Mathf.RadToDeg(2f * Mathf.Atan(0.75f * Mathf.Tan(HorizontalFov * 0.5f)));
    }

    /// <summary>
    /// One property snapshot from the player's inventory.
    /// </summary>
    public readonly record struct Property(ulong Uid, string NameTag, uint Flags, int Income, int Value, float Condition, int RepairCost, int BoughtFor = 0)
    {
        /// <summary>
        /// Each status bit is tested on its own, and several may be set at once.
        /// </summary>
        public bool IsMarital => (Flags & 1) != 0;

        /// <summary>
        /// True when any bit of the mask is set, not only when all are set.
        /// </summary>
        public bool HasWorkers => (Flags & 32u) != 0;

        public bool IsHome => (Flags & 0x8) != 0;

        public bool IsRented => (Flags & 0x2) != 0;

        /// <summary>
        /// As with workers, any single bit of the mask is enough.
        /// </summary>
        public bool HasTenants => (Flags & 16u) != 0;

        public bool IsShared => (Flags & 0x40) != 0;
    }

    /// <summary>
    /// Where the guest's current skeleton is: BoneCount records of twelve floats each and one
    /// parent index per bone, the pose space they are given in, and whether the raw bone
    /// message came in torn.
    /// </summary>
    public readonly record struct BonePose(int BoneCount, uint Space, bool Torn, float[] Transforms, int[] Parents)
    {
        // A full bone is twelve words: rotation xyzw, then translation, then scale.
        public Quaternion Rotation(int index) => new(Transforms[index * WordsPerBone + 0], Transforms[index * WordsPerBone + 1], Transforms[index * WordsPerBone + 2], Transforms[index * WordsPerBone + 3]);

        /// <summary>
        /// Bone index times twelve gives the record start. Bone 2 reads its translation from words
        /// 28 to 30. No bounds check is made, so the index must be below BoneCount.
        /// </summary>
        public Vector3 Translation(int index) => new(Transforms[index * WordsPerBone + 4], Transforms[index * WordsPerBone + 5], Transforms[index * WordsPerBone + 6]);

        /// <summary>
        /// Scale starts at word 8, so word 7 after the translation is never read. Bone 2's scale
        /// starts at word 32.
        /// </summary>
        public Vector3 Scale(int index) => new(Transforms[index * WordsPerBone + 8], Transforms[index * WordsPerBone + 9], Transforms[index * WordsPerBone + 10]);

        /// <summary>
        /// Whether these are model-space bone poses (pose space 2) rather than
        /// each bone's local transform relative to its parent.
        /// </summary>
        public bool IsModelSpace => Space == HostBridge.BonePoseModel;
    }

    /// <summary>
    /// The guest's world-icon balloons: whether they are enabled, which kinds are queued
    /// and how many are lit.
    /// </summary>
    public readonly partial record struct WorldIcons(bool Enabled, bool IncomeIcons, int Queued, uint[] Types, uint[] Entities, int Lit, uint Singles)
    {
        /// <summary>How many balloons the guest is showing this frame.</summary>
        public int Showing => Lit + ((Singles & 0x1) != 0 ? 1 : 0) + ((Singles & 0x2) != 0 ? 1 : 0) + ((Singles & 0x4) != 0 ? 1 : 0);
    }

    /// <summary>Bone record layout in words: rotation xyzw, translation, then scale.</summary>
    private const int WordsPerBone = 12;

    /// <summary>
    /// Only this exact value counts as model space. Every other Space value is treated as
    /// parent-relative.
    /// </summary>
    const uint BonePoseModel = 2;
}
