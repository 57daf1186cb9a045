using Godot;
using Peldelix.Core;

namespace Peldelix.Level;

/// <summary>
/// A silver key placed in the scene, playing a spin+bob idle.
///
/// The BASE transform is the key's placed transform, exported so it can be set from outside.
/// The spin+bob is layered on top of that base each frame, about the key's own centre.
///
/// Deliberately tiny and pure-transform: no skeletal clips, just the motion.
/// </summary>
[Tool]
public partial class SilverKeyNode : MeshInstance3D
{
	/// <summary>The transform the key sits at before the spin/bob is applied.</summary>
	[Export] public Transform3D BaseTransform { get; set; } = Transform3D.Identity;

	/// <summary>Bob period in seconds (one full up-and-down).</summary>
	public const float BobPeriod = 3.0f;

	/// <summary>Bob amplitude above the authored base, metres (±0.08).</summary>
	public const float BobAmplitude = 0.08f;

	/// <summary>The key hovers this far above its base at rest, metres.</summary>
	public const float BobAltitude = 0.25f;

	/// <summary>Spin speed, degrees per second about local Y.</summary>
	public const float RotateDegSec = 45.0f;

	private float _phase;	// bob phase, radians
	private float _yaw;	// accumulated spin, radians
	private bool _pivotSet;	// the pivot is the mesh's own centre, captured once
	/// <summary>
	/// Captured only once: until a mesh exists it stays zero and the spin is about the origin, and
	/// a mesh assigned later keeps the first centre.
	/// </summary>
	private Vector3 _pivot;	// the mesh's own bounding-box centre — spin around ITS centre, not its origin

	public override void _Process(double delta)
	{
		using var phase = Engine_FramePhases.Measure("silverkeynode");

		float dt = (float)delta;
		_phase += (Mathf.Tau / BobPeriod) * dt;
		// Wrapping once per frame keeps the phase near 0..Tau so Sin stays precise; a 3 s period
		// advances it about 2.09 radians per second.
		if (_phase > Mathf.Tau) _phase -= Mathf.Tau;
		_yaw += Mathf.DegToRad(RotateDegSec) * dt;
		if (_yaw > Mathf.Tau) _yaw -= Mathf.Tau;

		// Spin around the MESH's own centre, not its origin — if the mesh's pivot sits off to one
		// side, rotating about the origin throws the key into an arc. The centre is the mesh's
		// bounding-box middle, captured once.
		if (!_pivotSet && Mesh != null) { _pivotSet = true; _pivot = Mesh.GetAabb().GetCenter(); }

		// Spin and bob about the key's own centre, above its authored base.
		float bob = BobAmplitude * Mathf.Sin(_phase) + BobAltitude;

		// Compose, outermost first: base · (to centre) · (spin) · (from centre).
		Transform3D t = BaseTransform
			* new Transform3D(Basis.Identity, _pivot)
			* new Transform3D(new Basis(Vector3.Up, _yaw), Vector3.Zero)
			* new Transform3D(Basis.Identity, -_pivot);
		// The bob is added after composing, so it rises along parent-space up whatever the base
		// rotation or scale.
		t.Origin += Vector3.Up * bob;               // the bob lifts the whole thing straight up

		// Transform is overwritten every frame, so the key is moved through BaseTransform rather
		// than Transform.
		Transform = t;
	}
}
