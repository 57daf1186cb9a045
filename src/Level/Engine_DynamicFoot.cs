/*
 * Detects footfalls: Advance is called each frame with a foot pose and the ground contact beneath
 * it, and returns true only on the frame when a lifted foot comes back down to the ground.
 */
using Godot;
using System;
using System.Runtime.CompilerServices;

namespace Peldelix.Level;

public readonly record struct DynamicFootPose(Vector3 Position, Vector2 Forward);
public readonly record struct DynamicActorFeet(ulong Rig, Vector3 Root, DynamicFootPose Left, DynamicFootPose Right);
public sealed class Engine_DynamicFootContact { bool _initialized,_lifted;float _height,_cooldown;Vector3 _previous;const float Threshold=.065f;
    public void Reset() { _initialized=false;_lifted=false;_cooldown=0; }
    public bool Advance(float delta,DynamicFootPose foot,DynamicSurfaceContact ground) {
        // Invalid input, or ground with a normal Y below 0.55, resets tracking.
        if(!float.IsFinite(delta)||delta<=0||!foot.Position.IsFinite()||!foot.Forward.IsFinite()||foot.Forward.LengthSquared()<.001f||!ground.Position.IsFinite()||!ground.Normal.IsFinite()||ground.Normal.Y<.55f) {Reset();return false;}
        var height=foot.Position.Y-ground.Position.Y;
        // On the first frame, after a jump of more than 2 units, or after a frame longer than 0.25
        // s, the state is only re-seeded.
        if(!_initialized||foot.Position.DistanceSquaredTo(_previous)>4||delta>.25f) {_initialized=true;_lifted=height>Threshold;_height=height;_previous=foot.Position;_cooldown=0;return false;}
        _cooldown=MathF.Max(0,_cooldown-delta);
        if(height>Threshold)_lifted=true;
        // A landing needs a height between -0.18 and 0.04 with no rise from the last frame; the
        // 0.15 s cooldown stops one step from counting twice.
        var landed=_lifted&&_cooldown<=0&&height>=-.18f&&height<=.04f&&height<=_height+.002f;
        if(landed) {_lifted=false;_cooldown=.15f;}
        _height=height;_previous=foot.Position;return landed;
    }
}
