using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Level;

namespace Peldelix.Level;

// A surface the boot could actually meet: a point and its outward normal,
// both already expressed in world space and already confirmed reachable.
public readonly record struct DynamicSurfaceContact(
	Vector3 Position,
	Vector3 Normal);

// One compressed footfall.  Forward is kept horizontal because the snow
// surface below it supplies the slope.
public readonly record struct DynamicSnowTrack(
	DynamicSurfaceContact Contact,
	Vector2 Forward,
	float Strength);

// Pure regeneration clock for the dynamic snow layers.
//
// Everything that erodes or compresses the snow lives here as data with no
// Godot node behind it, because the fade, the rasteriser and the footstep
// spacing all have to agree frame for frame.  The renderer reads the lists
// and the packed map this produces; it produces nothing back.
public sealed class Engine_DynamicInteractionState
{
	/// <summary>
	/// With 512 cells over 24 m, one cell is 0.046875 m, about 21.3 cells per metre. A 0.64 m
	/// footprint spans about 13.7 cells.
	/// </summary>
	public const int TrackLimit = 128;
	public const float MapExtent = 24f;
	public const int MapSize = 512;
	public const int InstanceStride = 12;
	public const float FootprintSize = 0.64f;
	// Human downhill cadence, applied as a constant spatial stride.  Do not
	// convert through delta time: hitching or sped-up title simulation would
	// otherwise either remove footprints or manufacture empty plane instances.
	public const float StepSpacing = 0.65f;

	readonly List<DynamicSnowTrack> _tracks = new();
	Vector3? _previous;
	float _travel;
	bool _left;

	public IReadOnlyList<DynamicSnowTrack> Tracks => _tracks;
	public int Revision { get; private set; }
	public float Erosion { get; private set; }

	public void Reset()
	{
		Revision++;
		Erosion = 0f;
		_tracks.Clear();
		_previous = null;
		_travel = 0f;
		_rainBudget = 0f;
		_left = false;
	}

	/// <summary>
	/// Strength falls and Erosion rises by the same rate, so Strength + Erosion stays fixed per
	/// track between fades. Only removals and the Erosion wrap change what WriteInstances emits.
	/// </summary>
	public void Fade(float delta, float snowfall, float snow)
	{
		if (!float.IsFinite(delta) || delta <= 0f) return;
		// Below 0.02 snow, every mark is dropped at once rather than melted.
		if (snow < 0.02f || _tracks.Count == 0) {
			if (_tracks.Count > 0) { _tracks.Clear(); Revision++; }
			Erosion = 0f;
			return;
		}
		// Melt takes between a minute and a half at no snowfall and twenty
		// seconds in a blizzard.  Deposited snow outlives compression.
		float rate = delta * (1f / 90f + Unit(snowfall) / 22f);
		Erosion += rate;
		for (var index = _tracks.Count - 1; index >= 0; index--) {
			DynamicSnowTrack track = _tracks[index] with {
				Strength = _tracks[index].Strength - rate
			};
			if (track.Strength <= 0f) { _tracks.RemoveAt(index); Revision++; }
			else _tracks[index] = track;
		}
		// Keep the shared erosion term small so it stays precise.
		if (Erosion > 32f) { Erosion = 0f; Revision++; }
	}

	public void Move(
		Vector3? actor,
		bool grounded,
		System.Action<Vector3, Vector2> step)
	{
		// Losing the actor or leaving the ground breaks the chain, so the next grounded sample
		// only records a start point.
		if (actor is not { } position || !position.IsFinite() || !grounded) {
			_previous = null; _travel = 0f; return;
		}
		Vector3? previous = _previous;
		_previous = position;
		if (previous is not { } from) return;
		Vector3 delta = position - from;
		float distance =
			new Vector2(delta.X, delta.Z).Length();
		// A teleport or a landing snap must not paint a highway.
		if (distance > 3f || MathF.Abs(delta.Y) > StepSpacing) {
			// _previous has already moved, so stepping resumes from the new spot next frame.
			_travel = 0f; return;
		}
		if (distance < 0.0001f) return;
		Vector2 forward =
			new Vector2(delta.X, delta.Z) / distance;
		// _travel is the distance walked since the last footprint. Example: with _travel 0.5 and
		// distance 0.3, one print lands 0.15 along, and _travel becomes 0.15.
		for (float place = StepSpacing - _travel; place <= distance;
			place += StepSpacing) {
			Vector3 center = from.Lerp(position, place / distance);
			// Alternate the footprints left and right of the path.
			Vector2 perpendicular =
				new Vector2(-forward.Y, forward.X) *
					(_left ? -0.11f : 0.11f);
			center += new Vector3(perpendicular.X, 0f, perpendicular.Y);
			step(center, forward);
			_left = !_left;
		}
		_travel = (_travel + distance) % StepSpacing;
	}

	public void Stamp(
		DynamicSurfaceContact contact,
		Vector2 forward,
		float strength)
	{
		// Ground with Normal.Y below 0.55 (steeper than about 56.6°) is refused.
		if (!contact.Position.IsFinite() || !contact.Normal.IsFinite() ||
			contact.Normal.Y < 0.55f || !forward.IsFinite() ||
			forward.LengthSquared() < 0.001f || Unit(strength) <= 0f) return;
		if (_tracks.Count == TrackLimit) _tracks.RemoveAt(0);
		_tracks.Add(new DynamicSnowTrack(contact, forward.Normalized(),
			Unit(strength)));
		Revision++;
	}

	// Writes one 12-float list per mark: stretched X and Y axes across the
	// flat +X +Z plane mesh, local anchor, strength and support height, and
	// the signed-slope coordinates already divided by support.
	public int WriteInstances(float[] buffer, Vector3 origin)
	{
		if (buffer.Length != TrackLimit * InstanceStride)
			throw new ArgumentException("buffer");
		if (!origin.IsFinite()) return 0;
		const float inverse = MapSize / MapExtent;
		const float half = MapExtent / 2f;
		var written = 0;
		foreach (DynamicSnowTrack track in _tracks) {
			Vector3 relative = track.Contact.Position - origin;
			if (MathF.Abs(relative.X) > half + FootprintSize ||
				MathF.Abs(relative.Z) > half + FootprintSize) continue;
			Vector2 forward = track.Forward;
			Vector2 right = new(-forward.Y, forward.X);
			// Only marks within the map plus one footprint are written, packed from slot 0. The
			// return value counts the valid slots.
			int inner = written++ * InstanceStride;
			// Column X and column Y of the 2x2 model-to-AABB matrix are
			// strided across the twelve floats rather than contiguous.
			buffer[inner] = right.X * FootprintSize * inverse;
			buffer[inner + 1] = forward.X * FootprintSize * inverse;
			buffer[inner + 2] = 0f;
			buffer[inner + 3] = (relative.X + half) * inverse;
			buffer[inner + 4] = right.Y * FootprintSize * inverse;
			buffer[inner + 5] = forward.Y * FootprintSize * inverse;
			buffer[inner + 6] = 0f;
			buffer[inner + 7] = (relative.Z + half) * inverse;
			buffer[inner + 8] = track.Strength + Erosion;
			buffer[inner + 9] = relative.Y;
			Vector3 normal = track.Contact.Normal;
			// These are the ground's height gradient. Dotting with right and forward gives the
			// rise per metre along each footprint axis.
			Vector2 slope = new Vector2(-normal.X, -normal.Z) / normal.Y;
			buffer[inner + 10] = slope.Dot(right);
			buffer[inner + 11] = slope.Dot(forward);
		}
		return written;
	}

	float _rainBudget;

	// Carries sub-frame remainder so nothing falls between samples, caps the
	// per-frame count so a lag spike cannot spend the whole raster's share
	// on water, and spends nothing while disabled.
	public int RainCount(float delta, float rain, bool enabled)
	{
		if (!enabled) { _rainBudget = 0f; return 0; }
		if (!float.IsFinite(delta) || delta <= 0f) return 0;
		// Delta is capped at 0.1 s, so at most 8 samples are added per frame and the kept
		// remainder stays below one. Example: delta 0.016 at rain 0.5 adds 0.64, so a sample
		// appears about every other frame.
		_rainBudget += Mathf.Min(delta, 0.1f) * Unit(rain) * 80f;
		int take = Math.Min((int)_rainBudget, 8);
		_rainBudget -= take;
		return take;
	}

	// Resampling is idempotent: the same set regenerates the same floats
	// exactly.  Presence is the first channel so there is no ambiguity
	// between "absent" and a genuine zero height.
	public void Rasterize(float[] pixels, Vector2 centre)
	{
		if (pixels.Length != MapSize * MapSize * 2)
			throw new ArgumentException("pixels");
		Array.Clear(pixels);
		const float resolution = MapExtent / MapSize;
		Vector2 minimum = centre - Vector2.One * (MapExtent / 2f);
		foreach (DynamicSnowTrack track in _tracks) {
			Vector3 position = track.Contact.Position;
			Vector2 cell = (new Vector2(position.X, position.Z) - minimum) /
				resolution;
			// Six cells is about 0.28 m each way. The heel and toe shapes reach at most about 0.23
			// m from the contact.
			int left = Math.Max(0, (int)MathF.Floor(cell.X - 6));
			int right = Math.Min(MapSize - 1, (int)MathF.Ceiling(cell.X + 6));
			int top = Math.Max(0, (int)MathF.Floor(cell.Y - 6));
			int bottom =
				Math.Min(MapSize - 1, (int)MathF.Ceiling(cell.Y + 6));
			Vector2 sideways = new(-track.Forward.Y, track.Forward.X);
			for (int z = top; z <= bottom; z++) {
				for (int x = left; x <= right; x++) {
					Vector2 world = minimum + new Vector2(x + 0.5f, z + 0.5f) *
						resolution - new Vector2(position.X, position.Z);
					float across = world.Dot(sideways);
					float along = world.Dot(track.Forward);
					float heel = new Vector2(across / 0.105f,
						(along - 0.055f) / 0.15f).Length();
					float toe = new Vector2(across / 0.075f,
						(along + 0.12f) / 0.085f).Length();
					// Full where the nearer ellipse distance is at most 0.83, and zero from 1.15.
					// The heel ellipse is centred 0.055 m ahead along Forward, the toe 0.12 m
					// behind.
					float value = Mathf.Clamp((1.15f - MathF.Min(heel, toe)) /
						0.32f, 0f, 1f) * track.Strength;
					int index = (z * MapSize + x) * 2;
					// Overlapping marks keep the stronger value per pixel. An equal value leaves
					// the earlier track.
					if (value <= pixels[index]) continue;
					// Stored as the surface height under the pixel,
					// premultiplied by presence.
					Vector3 normal = track.Contact.Normal;
					// This is the contact's tangent-plane height at this pixel, from n·(p - p0) =
					// 0.
					float velocity = position.Y - (normal.X * world.X + normal.Z *
						world.Y) / normal.Y;
					pixels[index] = value;
					pixels[index + 1] = velocity * value;
				}
			}
		}
	}

	// The only contact a footprint or a raindrop may ever be rooted at: a
	// point the uniform ground already answered for, straight up the local
	// +Y.
	public static bool TryContact(
		Engine_LandscapeGround ground,
		Transform3D worldFromGround,
		Vector3 world,
		out DynamicSurfaceContact contact)
	{
		contact = default;
		if (!world.IsFinite()) return false;
		// The normal comes from height differences 0.25 m apart. A failed neighbour sample reads
		// as flat along that axis.
		Vector3 local = worldFromGround.AffineInverse() * world;
		if (!ground.TryHeight(local.X, local.Z, out float height) ||
			!float.IsFinite(height)) return false;
		if (!ground.TryHeight(local.X + 0.25f, local.Z, out float shifted))
			shifted = height;
		if (!ground.TryHeight(local.X, local.Z + 0.25f, out float forward))
			forward = height;
		Vector3 normal = new Vector3(
			(height - shifted) * 4f, 1f,
			(height - forward) * 4f).Normalized();
		// The inverse transpose keeps the normal perpendicular under non-uniform scale.
		contact = new DynamicSurfaceContact(
			worldFromGround * new Vector3(local.X, height, local.Z),
			(worldFromGround.Basis.Inverse().Transposed() * normal).Normalized());
		return contact.Position.IsFinite() && contact.Normal.Y > 0.55f;
	}

	public static float Unit(float value) =>
		float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : 0f;
}
