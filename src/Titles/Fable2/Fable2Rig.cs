/*
 * Maps each rig role to this title's bone name, and supplies the face rig and two crossfade
 * weights that the base rig type asks for.
 */
using Peldelix.Animations;

namespace Peldelix.Titles.Fable2;

// Fable 2 names its rig bones Shadow_*; these are the names each role
// resolves to on the title's skeletons.
public sealed class Fable2Rig : Engine_TitleRig
{
    /// <summary>
    /// Roles not listed map to null.
    /// </summary>
    public override string RoleName(RigRole role) => role switch
    {
        RigRole.Hip        => "Shadow_Hip",
        RigRole.SpineControl=> "Shadow_SpineControl",
        RigRole.Head       => "Shadow_Head",
        RigRole.Neck       => "Shadow_Neck",
        RigRole.Chest      => "Shadow_Chest",
        RigRole.Jaw        => "Shadow_jaw",
        RigRole.LeftEye    => "Shadow_L_Eye",
        RigRole.RightEye   => "Shadow_R_Eye",
        RigRole.FaceRoot   => "Shadow_FaceRoot",
        RigRole.LeftHeel   => "Shadow_L_Heel",
        RigRole.RightHeel  => "Shadow_R_Heel",
        RigRole.LeftFoot   => "Shadow_L_Foot",
        RigRole.RightFoot  => "Shadow_R_Foot",
        RigRole.LeftToeTip => "Shadow_L_Tip",
        RigRole.RightToeTip=> "Shadow_R_Tip",
        RigRole.LeftToe    => "Shadow_L_Toe",
        RigRole.RightToe   => "Shadow_R_Toe",
        _                  => null,
    };

    /// <summary>
    /// The face rig is built once and shared; it pairs the bone prefix with three name parts.
    /// </summary>
    static readonly FaceRig FacialBones = new(
        "Shadow_",
        new[] { "Ponytail", "Hair", "Ear" });

    public override FaceRig Face => FacialBones;

    /// <summary>
    /// The two weights are 59/60 and 1/60, so together they come to about 1.
    /// </summary>
    public override float CrossfadeTopAlone     => 0.98333f;
    public override float CrossfadePartnerAlone => 0.016667f;   // 1/60
}
