/*
 * Maps rig roles to fixed Shadow_ bone names, and turns any rig name into a bone name through
 * Engine_GmdSkeleton.HashedNodeName, caching each result in a static dictionary shared by all
 * instances so that each name is hashed only once. It also fixes a few rig settings, including a
 * crossfade split of 0.95 and 0.05.
 */
using System.Collections.Generic;
using Peldelix.Animations;
using Peldelix.Models;

namespace Peldelix.Titles.Fable3
{
    public sealed class Fable3Rig : Engine_TitleRig
    {
        /// <summary>
        /// Rig name to hashed bone name. It is static and shared, so BoneName only touches it under
        /// a lock.
        /// </summary>
        static readonly Dictionary<string, string> Hashed = new();

        /// <summary>
        /// Roles without a case here, such as any role added later, return null.
        /// </summary>
        public override string RoleName(RigRole role) => role switch
        {
            RigRole.Hip => "Shadow_Hip",
            RigRole.SpineControl => "Shadow_SpineControl",
            RigRole.Head => "Shadow_Head",
            RigRole.Neck => "Shadow_Neck",
            RigRole.Chest => "Shadow_Chest",
            RigRole.Jaw => "Shadow_jaw",
            RigRole.LeftEye => "Shadow_L_Eye",
            RigRole.RightEye => "Shadow_R_Eye",
            RigRole.LeftHeel => "Shadow_L_Heel",
            RigRole.RightHeel => "Shadow_R_Heel",
            RigRole.LeftToeTip => "Shadow_L_Tip",
            RigRole.RightToeTip => "Shadow_R_Tip",
            RigRole.LeftToe => "Shadow_L_Toe",
            RigRole.RightToe => "Shadow_R_Toe",
            _ => null,
        };

        public override string BoneName(string rigName)
        {
            // The lookup and the insert happen under one lock, so concurrent callers cannot both
            // write to the dictionary while it is being read.
            lock (Hashed)
            {
                if (!Hashed.TryGetValue(rigName, out string bone))
                {
                    bone = Engine_GmdSkeleton.HashedNodeName(rigName);
                    Hashed[rigName] = bone;
                }

                return bone;
            }
        }

        public override bool StatesPartnerSet => true;
        /// <summary>
        /// This value and CrossfadePartnerAlone add up to 1 (0.95 + 0.05).
        /// </summary>
        public override float CrossfadeTopAlone => 0.95f;
        public override float CrossfadePartnerAlone => 0.05f;
        public override bool ReachIncludesGuestRest => true;
    }
}
