/*
 * Turns a skinned skeleton's current pose into ground-level foot positions and horizontal facings.
 * Bone indices, rest transforms and sole offsets are cached in fields and resolved again only when
 * TryRead receives a different Skeleton3D from the last one. Each later call reads only the live
 * global poses through Read.
 */
using Godot;
using Peldelix.Animations;
using Peldelix.Core;

namespace Peldelix.Level;

// Reads the title character's skinned soles during the same authoritative
// title pose that places the boots.  A rig without heel bones keeps a false
// result and an empty reading.
public sealed class Engine_DynamicFootBones
{
    Skeleton3D _skeleton;
    int _left = -1, _right = -1, _leftToe = -1, _rightToe = -1;
    Transform3D _leftRest, _rightRest;
    float _leftSole, _rightSole;

    public bool TryRead(Skeleton3D skeleton, Vector3 root,
        out DynamicActorFeet feet)
    {
        feet = default;
        // The cache is compared by reference, so rests and soles are worked out once per skeleton.
        if (_skeleton != skeleton) {
            _skeleton = skeleton;
            Engine_TitleRig rig = Engine_TitleGame.Active.Rig;
            _left = rig.Bone(skeleton, Engine_TitleRig.RigRole.LeftHeel,
                Engine_TitleRig.RigRole.LeftFoot);
            _right = rig.Bone(skeleton, Engine_TitleRig.RigRole.RightHeel,
                Engine_TitleRig.RigRole.RightFoot);
            _leftToe = rig.Bone(skeleton, Engine_TitleRig.RigRole.LeftToeTip,
                Engine_TitleRig.RigRole.LeftToe);
            _rightToe = rig.Bone(skeleton, Engine_TitleRig.RigRole.RightToeTip,
                Engine_TitleRig.RigRole.RightToe);
            // Rests and soles are filled only when both heels resolve; otherwise the check after
            // this block returns false before any of them is used.
            if (_left >= 0 && _right >= 0) {
                _leftRest = skeleton.GetBoneGlobalRest(_left);
                _rightRest = skeleton.GetBoneGlobalRest(_right);
                _leftSole = SoleHeight(skeleton, _leftRest, _leftToe);
                _rightSole = SoleHeight(skeleton, _rightRest, _rightToe);
            }
        }
        if (_left < 0 || _right < 0 || !skeleton.IsInsideTree()) return false;
        Transform3D world = skeleton.GlobalTransform;
        feet = new DynamicActorFeet(skeleton.GetInstanceId(), root,
            Read(skeleton, world, _left, _leftToe, _leftRest, _leftSole),
            Read(skeleton, world, _right, _rightToe, _rightRest, _rightSole));
        // Feet is already filled here even when the result is false.
        return feet.Left.Position.IsFinite() && feet.Right.Position.IsFinite();
    }

    static float SoleHeight(Skeleton3D skeleton, Transform3D heel, int toe)
    {
        // The sole point is 45% of the way from heel to toe at rest, for example heel Y 0.1 and
        // toe Y 0.02 give 0.064, then clamped to between 0 and 0.2.
        Vector3 ankle = toe < 0
            ? heel.Origin
            : heel.Origin.Lerp(skeleton.GetBoneGlobalRest(toe).Origin, 0.45f);
        return Mathf.Clamp(ankle.Y, 0, 0.2f);
    }

    static DynamicFootPose Read(Skeleton3D skeleton, Transform3D world,
        int heel, int toe, Transform3D rest, float sole)
    {
        Transform3D pose = skeleton.GetBoneGlobalPose(heel);
        Vector3 position = world * pose.Origin;
        Vector3 direction = world.Basis * (pose.Basis *
            (rest.Basis.Inverse() * Vector3.Forward));
        // With a toe, facing becomes heel to toe and the point moves 45% toward the toe, the same
        // point SoleHeight measured.
        if (toe >= 0) {
            Vector3 front = world * skeleton.GetBoneGlobalPose(toe).Origin;
            direction = front - position;
            position = position.Lerp(front, 0.45f);
        }
        Vector2 forward = new(direction.X, direction.Z);
        // A vertical facing falls back to the skeleton's horizontal -Z, then to Vector2.Up.
        if (forward.LengthSquared() < 0.001f)
            forward = new Vector2(-world.Basis.Z.X, -world.Basis.Z.Z);
        if (forward.LengthSquared() < 0.001f) forward = Vector2.Up;
        // The rest sole height is scaled by the skeleton's world Y scale so that a scaled rig
        // drops by a matching amount.
        position.Y -= sole * world.Basis.Y.Length();
        return new DynamicFootPose(position, forward.Normalized());
    }
}
