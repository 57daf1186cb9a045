using System;
using Godot;

namespace Peldelix.Core;

/// <summary>
/// Free-camera step: accumulates pitch/yaw from turn input and mouse delta,
/// and moves in the camera's frame with the vertical axis kept world-up.
/// </summary>
public static class Engine_FreeCamera
{
    public static Transform3D Step(ref Vector3 position, ref float yaw, ref float pitch,
        Vector3 movement, Vector2 turn, Vector2 mouse, float seconds, float speed, float roll = 0f)
    {
        // Non-finite time moves nothing. Steps are capped at 0.05 s so that a hitch can't jump the
        // camera.
        seconds = float.IsFinite(seconds) ? Math.Clamp(seconds, 0f, 0.05f) : 0f;
        yaw -= turn.X * seconds * 1.8f + mouse.X * 0.0025f;
        // 1.55 rad stays under a quarter turn, so the view never flips over the pole.
        pitch = Math.Clamp(pitch - turn.Y * seconds * 1.8f - mouse.Y * 0.0025f, -1.55f, 1.55f);
        var camera = Basis.FromEuler(new Vector3(pitch, yaw, roll), EulerOrder.Yxz);
        if (movement.LengthSquared() > 1f)
            movement = movement.Normalized();
        position += (camera.X * movement.X + Vector3.Up * movement.Y + camera.Z * movement.Z) * speed * seconds;
        return new Transform3D(camera, position);
    }
}
