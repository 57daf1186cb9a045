using System;
using System.Globalization;
using Godot;
using Peldelix.Core;

namespace Peldelix.Titles.Fable2;

/// <summary>Pure pieces of the decorate screen's input: clocks clamp, poses build, and drags project.
///
/// Piece yaw is negated between these angles and the scene's basis.</summary>
public static class Engine_DecorateControls
{
	/// <summary>
	/// Frame time is held between 0 and 50 ms so a stalled frame cannot jump a piece. Non-finite
	/// time gives 0.
	/// </summary>
	public static float Time(float seconds) => float.IsFinite(seconds) ? Math.Clamp(seconds, 0f, 0.05f) : 0f;

	public static Transform3D Pose(Vector3 position, float yaw) => new(new Basis(Vector3.Up, -yaw), position);
	public static Transform3D Pose(Vector3 position, Vector3 angles) => new(Basis.FromEuler(new(angles.X, -angles.Y, angles.Z)), position);

	// Each axis turns by its short path towards `to`
	public static Vector3 InterpolateAngles(Vector3 from, Vector3 to, float weight) =>
		from + new Vector3(Mathf.Wrap(to.X - from.X, -Mathf.Pi, Mathf.Pi), Mathf.Wrap(to.Y - from.Y, -Mathf.Pi, Mathf.Pi), Mathf.Wrap(to.Z - from.Z, -Mathf.Pi, Mathf.Pi)) * weight;

	public static Quaternion GuestRotation(Vector3 angles)
	{
		Basis basis = Pose(Vector3.Zero, angles).Basis;
		Quaternion quaternion = basis.GetRotationQuaternion();
		// Negates X and swaps Y with Z. Angles undoes this mapping.
		return new(-quaternion.X, quaternion.Z, quaternion.Y, quaternion.W);
	}
	public static Vector3 Angles(Quaternion guest)
	{
		// A zero-length or non-finite quaternion gives zero angles.
		if (!guest.IsFinite() || guest.LengthSquared() < 1e-6f) return Vector3.Zero;
		Vector3 modern = new Basis(new Quaternion(-guest.X, guest.Z, guest.Y, guest.W).Normalized()).GetEuler();
		return new(modern.X, -modern.Y, modern.Z);
	}

	/// <summary>Drag onto the plane through `anchor` facing `normal`, or false where the view runs
	/// along it or the hit is behind the camera or beyond 40 m.</summary>
	public static bool DragPoint(Vector3 origin, Vector3 direction, Vector3 anchor, Vector3 normal, out Vector3 point)
	{
		point = default;
		float denominator = direction.Dot(normal);
		// The threshold scales with the lengths of `direction` and `normal`, since neither is
		// normalised.
		if (!origin.IsFinite() || !direction.IsFinite() || !anchor.IsFinite() || Math.Abs(denominator) < 1e-3f) return false;
		float distance = (anchor - origin).Dot(normal) / denominator;
		if (!float.IsFinite(distance) || distance < 0f || distance > 40f) return false;
		point = origin + direction * distance;
		return point.IsFinite();
	}

	/// <summary>The turn since the drag began, in degrees, by its short path</summary>
	public static float RotationDegrees(float yaw, float origin) => Mathf.RadToDeg(Mathf.Wrap(yaw - origin, -Mathf.Pi, Mathf.Pi));

	/// <summary>An exact angle in degrees since the drag began, brought back into the starting turn.
	/// The invariant decimal forms, with or without a decimal point or sign, and none with a space
	/// or separator it would take as part of the number</summary>
	public static bool TryRotation(string text, float origin, out float yaw)
	{
		yaw = origin;
		if (!float.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float degrees) || !float.IsFinite(degrees) || !float.IsFinite(origin)) return false;
		// The remainder keeps its sign (-450 becomes -90). The result wraps into [-π, π): origin 3
		// rad plus 90° gives 4.57, which becomes about -1.71.
		yaw = Mathf.Wrap(origin + Mathf.DegToRad(degrees % 360f), -Mathf.Pi, Mathf.Pi);
		return true;
	}

	/// <summary>Decorate camera: free flight at a fine, normal or fast speed</summary>
	public static Transform3D Camera(ref Vector3 position, ref float yaw, ref float pitch, Vector3 movement, Vector2 look, Vector2 mouse, float seconds, bool fine, bool fast) =>
		Engine_FreeCamera.Step(ref position, ref yaw, ref pitch, movement, look, mouse, seconds, fine ? 0.6f : fast ? 8 : 3, 0f);

	/// <summary>Carry a piece with the camera, keeping its place in view. A depth moves it nearer or
	/// farther along the view, kept between 0.5 and 30 m.</summary>
	public static Vector3 Carry(Transform3D before, Transform3D after, Vector3 piece, float depth)
	{
		if (before.IsEqualApprox(after) && depth == 0f) return piece;
		Vector3 local = before.AffineInverse() * piece;
		// The view looks along -Z, so -local.Z is the distance ahead. At 2 m ahead, a depth of 40
		// clamps to 30.
		if (depth != 0f) local.Z = -Math.Clamp(-local.Z + depth, 0.5f, 30f);
		return after * local;
	}

	/// <summary>Turn for this frame: a quarter turn per second, or 0.25 radians per second when fine</summary>
	public static float Rotation(bool left, bool right, float seconds, bool fine) => ((right ? 1 : 0) - (left ? 1 : 0)) * Time(seconds) * (fine ? 0.25f : Mathf.Pi / 2);

	/// <summary>Drag onto a flat plane at a height, or false where the view runs level or the hit is
	/// behind the camera or beyond 40 m</summary>
	public static bool PlanePoint(Vector3 origin, Vector3 direction, float height, out Vector3 point)
	{
		point = default;
		if (!origin.IsFinite() || !direction.IsFinite() || !float.IsFinite(height) || Math.Abs(direction.Y) < 1e-3f) return false;
		float distance = (height - origin.Y) / direction.Y;
		if (distance < 0f || distance > 40f) return false;
		point = origin + direction * distance;
		return point.IsFinite();
	}
}
