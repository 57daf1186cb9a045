using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.AndroidRuntime;

public static class AndroidTreeCardMaths {

	// Atlas geometry: columns across, the cell edge in texels, mip levels and
	// bytes per texel.
	public const int Columns = 8;
	public const int CellPixels = 128;
	public const int Mips = 4;
	public const int BytesPerTexel = 8;       // rgba16float

	// Resync thresholds: sun angles in degrees, colour changes as shares.
	public const float SunSoftDegrees = 2.0f;
	public const float SunHardDegrees = 15.0f;
	public const float ColourSoftShare = 0.03f;
	public const float ColourHardShare = 0.06f;
	public const double LightSettleSeconds = 60.0;

	// The card-over-model band: the card fades in from three quarters of `f' over
	// an eighth of it, and out over the last eighth of the cull.
	public static float CardFade (float f, float cull, float distance) {
		// The negated tests also reject NaN, and they guard the divisions below. With f 100, cull
		// 400 and distance 80, fade is 0.4 and ramp is 1.
		if (!(f > 0.0f) || !(cull > 0.0f)) return 0.0f;
		float fade = Math.Clamp(
			(distance - 0.75f * f) / (0.125f * f),
			0.0f, 1.0f);
		float ramp = Math.Clamp(
			(cull - distance) / (0.125f * cull),
			0.0f, 1.0f);
		return fade * ramp;
	}

	// Where a region's cards stop: the stated cull, capped at a positive, finite
	// `tree-far-reach' that is shorter.
	public static float CardCull (float statedCull, float treeFarReach) {
		return treeFarReach > 0.0f && float.IsFinite(treeFarReach) && treeFarReach < statedCull
			? treeFarReach
			: statedCull;
	}

	/// <summary>
	/// This is a ceiling divide with at least one row: 9 kinds give 2 rows, and 0 or fewer give 1.
	/// </summary>
	public static int Rows (int kinds, int columns = Columns) =>
		Math.Max(1, (Math.Max(kinds, 0) + columns - 1) / columns);

	// Slot index -> UV rectangle in the atlas.
	public static Rect2 Cell (int index, int columns, int rows) {
		int column = index % columns;
		int row = index / columns;
		return new Rect2((float)column / columns, (float)row / rows, 1.0f / columns, 1.0f / rows);
	}

	// Slot index -> cell coordinate from the centre of the atlas, the first row
	// highest.
	public static Vector2 CellCentre (int index, int columns, int rows) =>
		new(index % columns - (columns - 1) * 0.5f, (rows - 1) * 0.5f - index / columns);

	// Places a record's z-up shape sphere in the y-up world. Returns false
	// for a singular placement, which carries no usable centre or radius.
	public static bool Record (Transform3D placement, Vector4 sphere, out Vector3 centre, out float radius) {
		float length = placement.Basis.Column0.Length();
		if (length < 1.0e-4f || !float.IsFinite(length)) {
			centre = Vector3.Zero;
			radius = 0.0f;
			return false;
		}
		// A z-up (x, y, z) becomes y-up (x, z, -y).
		Vector3 local = new Vector3(sphere.X, sphere.Z, -sphere.Y);
		centre = placement * local;
		// Only the first basis column's length scales the radius.
		radius = length * sphere.W;
		return true;
	}

	public static float YawDegrees (Vector3 direction) {
		// Facing -Z reads 0 degrees, and +X reads 90.
		float degrees = Mathf.RadToDeg(Mathf.Atan2(direction.X, -direction.Z));
		return degrees < 0.0f ? degrees + 360.0f : degrees;
	}

	public static float YawBetween (float a, float b) {
		// The result is the shorter arc: 350 and 10 give 340, then 20.
		float d = Math.Abs(a - b) % 360.0f;
		return d > 180.0f ? 360.0f - d : d;
	}

	// Per-channel largest step relative to the largest channel of the last colour,
	// floored so near-black cannot divide by zero.
	public static float ColourShare (Vector3 last, Vector3 now) {
		// Last (1, 0.5, 0.2) and now (1.04, 0.5, 0.2) give 0.04, past the soft share but under the
		// hard one.
		float scale = Mathf.Max(0.1f, Mathf.Max(Mathf.Abs(last.X), Math.Max(Mathf.Abs(last.Y), Mathf.Abs(last.Z))));
		Vector3 shift = (now - last).Abs();
		return Mathf.Max(shift.X, Math.Max(shift.Y, shift.Z)) / scale;
	}

	public static float SunDegrees (Vector3 last, Vector3 now) {
		if (last.LengthSquared() <= 1.0e-8f || now.LengthSquared() <= 1.0e-8f) return 0.0f;
		float cosine = last.Normalized().Dot(now.Normalized());
		// The clamp keeps rounding just past ±1 from turning Acos into NaN.
		return Mathf.RadToDeg(Mathf.Acos(Math.Clamp(cosine, -1.0f, 1.0f)));
	}

	// Why a recorded lighting is stale, or null while it still holds. A sun going
	// lit or unlit always counts; after the settle time the soft thresholds apply too.
	public static string LightReason (
		Vector3 lastSun, Vector3 sun,
		Vector3 lastColour, Vector3 colour,
		Vector3 lastAmbient, Vector3 ambient,
		double seconds) {
		bool wasLit = lastSun.LengthSquared() > 1.0e-8f;
		bool isLit = sun.LengthSquared() > 1.0e-8f;
		// This is tested before the angle, because SunDegrees returns 0 when either sun is unlit
		// and would hide the change.
		if (wasLit != isLit) return isLit ? "sun on" : "sun off";

		float angle = SunDegrees(lastSun, sun);
		float direct = ColourShare(lastColour, colour);
		float ambientShare = ColourShare(lastAmbient, ambient);
		// Before 60 seconds only the hard thresholds trigger. && binds tighter than || below. Sun
		// angle, then sun colour, then ambient is reported first.
		bool settling = seconds >= LightSettleSeconds;

		if (angle > SunHardDegrees || settling && angle > SunSoftDegrees) return $"sun angle {angle:0.0} deg";
		if (direct > ColourHardShare || settling && direct > ColourSoftShare) return $"sun colour {direct * 100.0f:0.0}%";
		if (ambientShare > ColourHardShare || settling && ambientShare > ColourSoftShare) return $"ambient {ambientShare * 100.0f:0.0}%";
		return null;
	}

	public static bool Turned (float lastYaw, float yaw, float limit) =>
		limit > 0.0f && YawBetween(lastYaw, yaw) > limit;

	// User configuration arrives as untrusted numbers. A non-positive or non-finite
	// turn limit disables yaw resync (<= 0 test above); a positive one is clamped.
	public static float TurnLimit (float degrees) => degrees > 0.0f && float.IsFinite(degrees)
		? Math.Clamp(degrees, 5.0f, 90.0f)
		: 0.0f;

	// Batching: kinds framed per frame, capped at 64; a non-positive request is 0.
	public static int KindsPerFrame (int value) => value > 0 ? Math.Min(value, 64) : 0;

	// Columns and rows of one batch: the request, at least one kind, spread over
	// rows of at most the atlas width.
	public static (int columns, int rows) BatchGrid (int perFrame, int kinds) {
		// With 12 per frame and 30 kinds, the result is 12, giving 8 columns by 2 rows. With 0
		// kinds it is 1, giving 1 by 1.
		int requested = Math.Max(1, perFrame > 0 ? Math.Min(perFrame, Math.Max(kinds, 1)) : kinds);
		int columns = Math.Min(requested, Columns);
		return (columns, Rows(requested, Columns));
	}

	// Frames a request costs - zero without kinds, and one when the per-frame
	// count is unlimited.
	public static int CaptureFrames (int kinds, int perFrame) =>
		kinds > 0 ? perFrame > 0 ? (kinds + perFrame - 1) / perFrame : 1 : 0;

	// Pixel corner of a slot in an atlas of `cell'-pixel slots.
	public static Vector2I CellPixel (int index, int columns = Columns, int cell = CellPixels) =>
		new(index % columns * cell, index / columns * cell);

	// Card start distance for the field's normalised start scale. Default 1.0;
	// scales above one are capped at 8. The cull still wins if a stated cull is
	// shorter than the scaled start, so no negative-length card reaches the renderer.
	public static float StartScale (float scale) =>
		scale > 1.0f && float.IsFinite(scale) ? MathF.Min(scale, 8.0f) : 1.0f;

	/// <summary>
	/// The cap is the larger of cull and f. With f 100, cull 300 and scale 4, the start is 300, and
	/// CardEnd then drops the card.
	/// </summary>
	public static float Start (float f, float statedCull, float scale) =>
		MathF.Min(f * StartScale(scale), MathF.Max(statedCull, f));

	// Model band end: the scaled start distance with cards available, the full
	// draw distance when they are not.
	public static float ModelEnd (float f, float statedCull, float scale, bool cards) =>
		cards ? Start(f, statedCull, scale) : MathF.Max(statedCull, f);

	// Where a region's cards stop, or 0 when `treeFarReach' cuts the card band
	// down to its start, so none of them draws at all.
	public static float CardEnd (float start, float statedCull, float treeFarReach) {
		float cull = CardCull(statedCull, treeFarReach);
		// The negated test also returns 0 for NaN.
		return !(cull > start) ? 0.0f : cull;
	}

	// Stamps a new band end into copies of the band and stated arrays, never
	// shorter than the card start allows, keeping the stated offset past the end.
	// Unchanged arrays come back when the input is short or the end is the same.
	public static (float[] band, float[] stated) WithEnd (float[] band, float[] stated, float end) {
		if (band.Length < 6 || stated.Length < 3 || end <= 0.0f || !float.IsFinite(end)) return (band, stated);
		float cardStart = band[1] > 0.0f ? band[0] + 1.0f / band[1] : 0.0f;
		// Holding the end at least the card start over seven eighths keeps the fade-out, which
		// spans the last eighth, from beginning before the card is fully in. With band[0] 75 and
		// band[1] 0.08 the start is 87.5, so the end is at least 100.
		end = MathF.Max(end, cardStart / 0.875f);
		// Within a millimetre the inputs come back uncopied.
		if (MathF.Abs(end - band[3]) < 0.001f) return (band, stated);
		// The clamp stops a stated value that lies before the old end from pulling the new one
		// back.
		float offset = MathF.Max(stated[2] - band[3], 0.0f);
		// Both arrays are cloned, so the caller's arrays are never modified.
		float[] retuned = (float[])band.Clone();
		retuned[3] = end;
		// Stores the reciprocal of the fade-out width, the same eighth of the end that CardFade
		// uses.
		retuned[4] = 1.0f / (0.125f * end);
		float[] record = (float[])stated.Clone();
		record[2] = end + offset;
		return (retuned, record);
	}

	// Record folds stamp either the full real end or the configured card end.
	public static (float[] band, float[] stated) Restamped (
		float[] band, float[] stated, float f, float statedCull, float scale, bool cards) =>
		WithEnd(band, stated, ModelEnd(f, statedCull, scale, cards));

	// Start and cull distances of a region's placements, for a one-line report.
	// Placements whose card end is zero are only counted.
	public static Spread RegionSpread (IEnumerable<(float, float)> placements, float treeFarReach) {
		int cards = 0;
		int without = 0;
		float minStart = 0.0f;
		float maxStart = 0.0f;
		float minCull = 0.0f;
		float maxCull = 0.0f;
		foreach ((float start, float statedCull) in placements) {
			float end = CardEnd(start, statedCull, treeFarReach);
			if (!(end > 0.0f)) {
				without++;
				continue;
			}
			// The first kept placement seeds every bound. With none kept, all bounds stay 0.
			minStart = cards == 0 ? start : MathF.Min(minStart, start);
			maxStart = cards == 0 ? start : MathF.Max(maxStart, start);
			minCull = cards == 0 ? end : MathF.Min(minCull, end);
			maxCull = cards == 0 ? end : MathF.Max(maxCull, end);
			cards++;
		}
		return new Spread(cards, without, minStart, maxStart, minCull, maxCull);
	}

	public readonly record struct Spread (int Cards, int Without, float MinStart, float MaxStart, float MinCull, float MaxCull) {
		public string Describe (int models, float scale) {
			string head = $"region: {Cards} cards of {models} tree models, ";
			string range = Cards > 0
				? $"cards from {MinStart:0}-{MaxStart:0} m (start scale {scale:0.##}), "
				  + $"cull {MinCull:0}-{MaxCull:0} m"
				: $"no cards (start scale {scale:0.##})";
			string gone = Without > 0
				? $", {Without} placements without a card (cull within the start)"
				: "";
			return head + range + gone;
		}
	}

	// Capture gate: a slot captures while its distance is positive and within
	// seven eighths of its start.
	public static bool CaptureFar (float metres, float start) =>
		metres > 0.0f && metres <= 0.875f * start;

	// Resident mip-chain size of an atlas sized for `kinds' slots.
	public static long AtlasBytes (int kinds, int cell = CellPixels) {
		if (kinds <= 0) return 0;
		long width = (long)Columns * cell;          // atlas width never shrinks
		long height = (long)Rows(kinds) * cell;
		long total = 0;
		for (int mip = 0; mip < Mips; mip++) {
			// Each mip is at least one texel on each side. Nine kinds give 1024 by 256 texels:
			// 2,097,152 + 524,288 + 131,072 + 32,768 = 2,785,280 bytes.
			total += Math.Max(1, width >> mip) * Math.Max(1, height >> mip) * BytesPerTexel;
		}
		return total;
	}

	// The capture direction a batch publishes. With a turn limit the view is used
	// and the area heading stays as it was; without one the area heading, or the
	// view when there is none, is used and becomes the new area heading.
	public static (Vector3 view, Vector3? newArea) CaptureHeading (float turn, Vector3? area, Vector3 view) {
		if (turn > 0.0f) return (view, area);
		Vector3 heading = area ?? view;
		return (heading, heading);
	}

}
