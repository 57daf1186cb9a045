using Peldelix.Core;
using Peldelix.Fx;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Godot;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// The trimmed copy. The displacement layer paints a whole-screen ColorRect
/// over its dispersion objects. On Android, and only when switched on, this
/// moves and sizes that rect to the screen area its objects project to, and
/// limits its back-buffer copy to the region the shader can sample from
/// there. Both the scene camera and the layer's own camera are projected, so
/// the rect covers the union. Anything that cannot be projected hands the
/// view back the whole screen.
/// </summary>
public static class AndroidDisplacementRect {
	public const string Key = "android_displacement_rect";
	public const string CopyRectParam = "copy_rect";

	/// <summary>Map texels the rect grows by on every edge.</summary>
	public const float BleedTexels = 2f;

	public enum Fit {
		/// <summary>Nothing on this host: collapse to nothing.</summary>
		Empty,

		/// <summary>At least one object projected; the rect is their
		/// union.</summary>
		Rect,

		/// <summary>No usable projection: hand the view the whole
		/// screen.</summary>
		Full,
	}

	/// <summary>
	/// Private fields of the displacement layer this adapter reads: its
	/// overlay rect, the host viewport, the camera it renders with and its
	/// map viewport.
	/// </summary>
	private static readonly FieldInfo? RectField = typeof(Engine_FxDisplacement).GetField(
		"_rect", BindingFlags.Instance | BindingFlags.NonPublic);

	private static readonly FieldInfo? HostField = typeof(Engine_FxDisplacement).GetField(
		"_host", BindingFlags.Instance | BindingFlags.NonPublic);

	private static readonly FieldInfo? CameraField = typeof(Engine_FxDisplacement).GetField(
		"_camera", BindingFlags.Instance | BindingFlags.NonPublic);

	private static readonly FieldInfo? MapField = typeof(Engine_FxDisplacement).GetField(
		"_viewport", BindingFlags.Instance | BindingFlags.NonPublic);

	/// <summary>The whole screen, as a uv rect.</summary>
	public static readonly Vector4 WholeScreen = new(0f, 0f, 1f, 1f);

	/// <summary>
	/// Static boxes of the latest noted frame and the one before it. The two lists swap rather than
	/// reallocate.
	/// </summary>
	private static List<Aabb> _staticNow = new(), _staticBefore = new();

	/// <summary>
	/// ulong.MaxValue means no frame recorded.
	/// </summary>
	private static ulong _staticNowFrame = ulong.MaxValue,
		_staticBeforeFrame = ulong.MaxValue;

	/// <summary>
	/// What one view's frame showed last, with the shares summed since the
	/// last log line.
	/// </summary>
	private sealed class View {
		public ColorRect? Rect;
		public BackBufferCopy? Copy;
		public bool Applied;
		public string? Why;
		public double ApplySum, CopySum;
		public int Frames;
		public Vector4 Uniform = WholeScreen;
		public string Mode = "off";
		public float ApplyShare = 1f, CopyShare = 1f;
	}

	/// <summary>
	/// Index 0 follows Engine_FxDisplacement.Current, index 1 SecondView.
	/// </summary>
	private static readonly View[] _views = [new(), new()];

	/// <summary>
	/// Scratch shared by both views and every frame. Collect clears Boxes before filling it.
	/// </summary>
	private static readonly List<Aabb> Boxes = [];
	private static readonly Plane[] Frustum = new Plane[6];

	private static bool? _enabled;
	private static bool _hooked;
	private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
	private static StringName? _scaleParam;
	private static StringName? _copyParam;

	public static bool Enabled {
		get {
			// The value stays cached until a change to Key clears it, or Force sets it.
			if (_enabled is {} cached) {
				return cached;
			}
			bool on = false;
			try {
				on = Engine_Platform.IsAndroid
					&& Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), Key, false);
			}
			catch (Exception) {
				on = false;
			}
			// The handler is hooked once. Clearing the cache makes the next read consult the
			// config again. Key matches ignoring case.
			if (!_hooked) {
				_hooked = true;
				Engine_PeldelixConfig.OnConfigChanged += (name, _) => {
					if (string.Equals(name, Key, StringComparison.OrdinalIgnoreCase)) {
						_enabled = null;
					}
				};
			}
			return (bool)(_enabled = on);
		}
	}

	/// <summary>For tests: set the cached flag, or clear it with null.</summary>
	internal static void Force(bool? on) => _enabled = on;

	/// <summary>
	/// Folds one transformed box's eight corners into the screen rect. False if
	/// any corner is on the camera plane, behind it or past the near plane:
	/// no usable projection.
	/// </summary>
	public static bool AddBox(Transform3D view, Projection projection, Aabb box,
			ref Vector2 min, ref Vector2 max) {
		Vector3 position = box.Position, size = box.Size;
		for (int i = 0; i < 8; i++) {
			// Bits 0, 1 and 2 of i pick the far side on X, Y and Z. For example, i = 5 is max X,
			// min Y, max Z.
			Vector3 point = new(position.X + ((i & 1) != 0 ? size.X : 0f),
				position.Y + ((i & 2) != 0 ? size.Y : 0f),
				position.Z + ((i & 4) != 0 ? size.Z : 0f));
			Vector3 camera = view * point;
			Vector4 clip = projection * new Vector4(camera.X, camera.Y, camera.Z, 1f);
			if (!(clip.W > 1e-6f) || clip.Z < -clip.W) {
				// Written so that a NaN W fails as well.
				return false;
			}
			// Clip space to uv, with y flipped so 0 is the top. X/W = -1 gives 0 and +1 gives 1;
			// Y/W = +1 gives 0.
			Vector2 s = new(0.5f + 0.5f * clip.X / clip.W,
				0.5f - 0.5f * clip.Y / clip.W);
			min = min.Min(s);
			max = max.Max(s);
		}
		return true;
	}

	/// <summary>
	/// The image of one view's current objects: empty when none of them are
	/// in the frustum, full when one in it has no usable projection.
	/// </summary>
	public static Fit ScreenRect(Transform3D view, Projection projection,
			Plane[] frustum, ReadOnlySpan<Aabb> boxes,
			ref Vector2 min, ref Vector2 max) {
		Fit fit = Fit.Empty;
		foreach (Aabb box in boxes) {
			// The boxes are already in world space, hence the identity transform. A box outside
			// the frustum is skipped and cannot force Full.
			if (!Engine_DisplacementMeshes.BoxTouchesFrustum(box, Transform3D.Identity, frustum)) {
				continue;
			}
			if (!AddBox(view, projection, box, ref min, ref max)) {
				// Returns at once, so min and max may hold part of this box. The caller discards
				// them on Full.
				return Fit.Full;
			}
			fit = Fit.Rect;
		}
		return fit;
	}

	/// <summary>
	/// Screen box to viewport pixels, grown by <paramref name="grow"/> host
	/// pixels per edge and clamped to the viewport. An empty box comes out
	/// with zero size.
	/// </summary>
	public static Rect2I ToPixels(Vector2 min, Vector2 max, Vector2I size,
			float grow) {
		// For example, min.X 0.25 on 800 pixels with grow 5 gives floor(195) = 195.
		int left = Clamp(MathF.Floor(min.X * size.X - grow), size.X);
		int top = Clamp(MathF.Floor(min.Y * size.Y - grow), size.Y);
		int right = Clamp(MathF.Ceiling(max.X * size.X + grow), size.X);
		int bottom = Clamp(MathF.Ceiling(max.Y * size.Y + grow), size.Y);
		// An Empty fit leaves min at float.MaxValue and max at float.MinValue. These clamp to left
		// = size and right = 0, which gives zero size.
		if (right <= left || bottom <= top) {
			return new Rect2I(left, top, 0, 0);
		}
		return new Rect2I(left, top, right - left, bottom - top);
	}

	/// <summary>
	/// Grow this rect by <paramref name="grow"/> host pixels per edge, in
	/// whole host pixels, clamped to the viewport. A negative margin counts
	/// as zero.
	/// </summary>
	public static Rect2I Grow(Rect2I rect, Vector2I size, float grow) {
		// A fractional margin rounds up: 2.3 grows by 3 pixels.
		int ceiling = (int)MathF.Ceiling(MathF.Max(0f, grow));
		int left = Math.Max(0, rect.Position.X - ceiling);
		int top = Math.Max(0, rect.Position.Y - ceiling);
		int right = Math.Min(size.X, rect.End.X + ceiling);
		int bottom = Math.Min(size.Y, rect.End.Y + ceiling);
		return new(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
	}

	/// <summary>NaN and anything at or below zero land on 0, anything at or
	/// past <paramref name="size"/> on it.</summary>
	private static int Clamp(float value, int size) => float.IsNaN(value)
		? 0
		: value <= 0f
			? 0
			: value >= size
				? size
				: (int)value;

	/// <summary>
	/// How far, in host pixels, the shader may sample away from a pixel it
	/// draws: the larger displacement pixel scale, plus one.
	/// </summary>
	public static float MaxOffset(Vector2 dispPixelScale) =>
		MathF.Max(MathF.Abs(dispPixelScale.X), MathF.Abs(dispPixelScale.Y)) + 1f;

	/// <summary>
	/// Pixels to the shader's uniform, both corners, as fractions of the
	/// viewport.
	/// </summary>
	public static Vector4 UvRect(Rect2I copy, Vector2I size) => new(
		(float)copy.Position.X / size.X, (float)copy.Position.Y / size.Y,
		(float)copy.End.X / size.X, (float)copy.End.Y / size.Y);

	/// <summary>What fraction of the host frame a rect covers.</summary>
	public static float Share(Rect2I rect, Vector2I size) => size.X > 0 && size.Y > 0
		? (float)((double)rect.Size.X * rect.Size.Y / ((double)size.X * size.Y))
		: 0f;

	/// <summary>
	/// Records one placed static object's world box for this frame, and makes
	/// sure the frame-end node is there to seal it.
	/// </summary>
	public static void NoteStatic(Aabb local, Transform3D placed) {
		if (!Enabled) {
			return;
		}
		NoteStaticAt(placed * local, Engine.GetProcessFrames());
		AndroidDisplacementGate.EnsureFrameEnd();
	}

	/// <summary>
	/// The recording itself, with the frame given: Engine supplies it at run
	/// time, tests supply their own.
	/// </summary>
	internal static void NoteStaticAt(Aabb world, ulong frame) {
		// The first note of a new frame rotates the lists, so the older one is cleared and reused.
		// After a skipped frame, the before list holds an older frame, and Collect ignores it.
		if (frame != _staticNowFrame) {
			(_staticBefore, _staticNow) = (_staticNow, _staticBefore);
			_staticBeforeFrame = _staticNowFrame;
			_staticNow.Clear();
			_staticNowFrame = frame;
		}
		_staticNow.Add(world);
	}

	/// <summary>
	/// Every object's extents for this frame or the one before it: the gate's
	/// boxes, then the static boxes recorded for either frame.</summary>
	/// <returns>What the gate's collection answered: false means the caller
	/// must fall back to the whole screen.</returns>
	internal static bool Collect(ulong frame, List<Aabb> into) {
		into.Clear();
		bool finite = AndroidDisplacementGate.CollectBoxes(frame, into);
		// Boxes noted on this frame or the one before both count, so a box noted one frame still
		// covers the next.
		if (_staticNowFrame is var now && (now == frame || now + 1 == frame)) {
			into.AddRange(_staticNow);
		}
		// The before list counts only when it is exactly the previous frame.
		if (_staticBeforeFrame + 1 == frame) {
			into.AddRange(_staticBefore);
		}
		return finite;
	}

	/// <summary>
	/// Forgets static boxes and both views' state without restoring any placed rect.
	/// </summary>
	internal static void Reset() {
		_staticNow.Clear();
		_staticBefore.Clear();
		_staticNowFrame = _staticBeforeFrame = ulong.MaxValue;
		_views[0] = new();
		_views[1] = new();
	}

	/// <summary>
	/// True when this rect belongs to a view whose rect is currently placed.
	/// With the feature off, a still placed rect is restored first.
	/// </summary>
	public static bool Owns(ColorRect rect) {
		for (int i = 0; i < _views.Length; i++) {
			View view = _views[i];
			if (view.Rect == rect) {
				// While on, ownership follows whether the rect is currently placed.
				if (Enabled) {
					return view.Applied;
				}
				if (view.Applied) {
					// No host is passed, so the position and uniform are reset but the size is
					// left as it is.
					Restore(view, null);
				}
				return false;
			}
		}
		return false;
	}

	/// <summary>
	/// Decides every view's rect for one frame: place it when the feature is
	/// on and the overlay is visible, restore it when the feature is off, and
	/// forget a view whose layer or overlay is gone.
	/// </summary>
	internal static void Place(ulong frame) {
		bool on = Enabled;
		for (int index = 0; index < _views.Length; index++) {
			Engine_FxDisplacement? layer = index == 0
				? Engine_FxDisplacement.Current
				: Engine_FxDisplacement.SecondView;
			View view = _views[index];
			ColorRect? overlay = null;
			if (layer is {} && GodotObject.IsInstanceValid(layer)) {
				overlay = RectField?.GetValue(layer) as ColorRect;
			}
			// The layer or its overlay is gone, so its state is dropped. A view that never had a
			// rect has nothing to forget.
			if (overlay is null || !GodotObject.IsInstanceValid(overlay)) {
				if (view.Rect is null) {
					continue;
				}
				_views[index] = new View();
				continue;
			}
			// A different overlay object starts a fresh View, losing the old sums and copy node
			// reference.
			if (view.Rect != overlay) {
				_views[index] = view = new View {Rect = overlay};
			}
			Viewport? host = HostField?.GetValue(layer) as Viewport;
			if (!on) {
				if (view.Applied) {
					Restore(view, host);
				}
				view.Mode = "off";
				continue;
			}
			if (!overlay.Visible) {
				view.Mode = "asleep";
				continue;
			}
			// layer is non-null here because overlay was read from it.
			PlaceView(frame, layer!, view, overlay, host);
			view.ApplySum += view.ApplyShare;
			view.CopySum += view.CopyShare;
			view.Frames++;
		}
	}

	private static void PlaceView(ulong frame, Engine_FxDisplacement layer, View view,
			ColorRect rect, Viewport? host) {
		if (host is null || !GodotObject.IsInstanceValid(host)
			|| rect.Material is not ShaderMaterial material) {
			Full(view, host, "host");
			return;
		}
		// Zero size when the host has no texture. That case falls back to the whole screen below.
		Vector2I size = host.GetTexture()?.GetSize() is Vector2 extent
			? new Vector2I((int)extent.X, (int)extent.Y)
			: Vector2I.Zero;
		if (size.X <= 0 || size.Y <= 0) {
			Full(view, host, "size");
			return;
		}
		if (!Collect(frame, Boxes)) {
			Full(view, host, "nobox");
			return;
		}
		// The bounds start inverted, so the first projected point sets both.
		Vector2 min = new(float.MaxValue, float.MaxValue);
		Vector2 max = new(float.MinValue, float.MinValue);
		Fit fit = Fit.Empty;
		Camera3D? camera = host.GetCamera3D();
		Camera3D? blurCamera = CameraField?.GetValue(layer) as Camera3D;
		// Pass 0 is the scene camera and pass 1 the layer's own camera. Both fold into the same
		// min and max, so the rect is their union.
		for (int pass = 0; pass < 2; ++pass) {
			Camera3D? reading = pass == 0 ? camera : blurCamera;
			if (reading is null || !GodotObject.IsInstanceValid(reading)
				|| !reading.IsInsideTree()
				|| (pass == 1 && reading == camera)) {
				// Off-tree camera: readable, but caching a rect from its local
				// identity transform matches nothing.
				if (pass == 0) {
					Full(view, host, "camera");
					return;
				}
				continue;
			}
			if (!AndroidDisplacementGate.ReadFrustum(reading, Frustum)) {
				Full(view, host, "camera");
				return;
			}
			// The inverse of the camera transform takes world points into camera space.
			AndroidDisplacementRect.Fit fitPass = ScreenRect(
				reading.GetCameraTransform().AffineInverse(),
				reading.GetCameraProjection(), Frustum,
				CollectionsMarshal.AsSpan(Boxes), ref min, ref max);
			if (fitPass == AndroidDisplacementRect.Fit.Full) {
				Full(view, host, "near");
				return;
			}
			if (fitPass == AndroidDisplacementRect.Fit.Rect) {
				fit = AndroidDisplacementRect.Fit.Rect;
			}
		}
		Rect2I whole = default;
		if (fit == AndroidDisplacementRect.Fit.Rect) {
			Vector2I mapSize = MapField?.GetValue(layer) is SubViewport map
				&& GodotObject.IsInstanceValid(map) ? map.Size : size / 2;
			// Host pixels per map texel on the wider axis. For example, host 1920x1080 with map
			// 960x540 gives 2, so the rect grows by 2 * 2 + 1 = 5 pixels.
			float texel = MathF.Max((float)size.X / Math.Max(1, mapSize.X),
				(float)size.Y / Math.Max(1, mapSize.Y));
			whole = AndroidDisplacementRect.ToPixels(min, max, size,
				BleedTexels * texel + 1f);
		}
		if (whole.Size.X <= 0 || whole.Size.Y <= 0) {
			// Nothing of this view is on screen: draw nothing for it.
			rect.Visible = false;
			view.Mode = "none";
			view.Why = null;
			view.ApplyShare = view.CopyShare = 0f;
			return;
		}
		Vector2 scale = material.GetShaderParameter(
			_scaleParam ??= "disp_pixel_scale").AsVector2();
		// The copy must also hold what the shader samples from the rect's edge. For example, a
		// scale of (12, -20) grows it by 21 pixels.
		Rect2I copy = AndroidDisplacementRect.Grow(whole, size,
			AndroidDisplacementRect.MaxOffset(scale));
		// True only when the grown copy reaches the viewport on both axes.
		bool full = copy.Size == size;
		// whole is in viewport pixels. The inverse final transform maps it to the rect's canvas
		// space. Min and max keep the corners ordered if that transform flips an axis.
		Transform2D back = host.GetFinalTransform().AffineInverse();
		Vector2 top = back * (Vector2)whole.Position;
		Vector2 bottom = back * (Vector2)whole.End;
		Vector2 to = top.Min(bottom);
		Vector2 span = top.Max(bottom);
		if (rect.Position != to) {
			rect.Position = to;
		}
		if (rect.Size != span - to) {
			rect.Size = span - to;
		}
		// The copy node is a child of the rect that shows behind it, so the back buffer is copied
		// before the overlay draws.
		BackBufferCopy copier = EnsureCopy(view, rect);
		if (full) {
			// A copy as big as the viewport buys nothing: leave the copy off
			// and let the shader sample the whole screen.
			if (copier.CopyMode != BackBufferCopy.CopyModeEnum.Disabled) {
				copier.CopyMode = BackBufferCopy.CopyModeEnum.Disabled;
			}
			SetUniform(view, material, AndroidDisplacementRect.WholeScreen);
		} else {
			Rect2 partial = new((Vector2)copy.Position, (Vector2)copy.Size);
			if (copier.Rect != partial) {
				copier.Rect = partial;
			}
			if (copier.CopyMode != BackBufferCopy.CopyModeEnum.Rect) {
				copier.CopyMode = BackBufferCopy.CopyModeEnum.Rect;
			}
			SetUniform(view, material, AndroidDisplacementRect.UvRect(copy, size));
		}
		view.Applied = true;
		view.Mode = full ? "rect, full copy" : "rect";
		view.Why = null;
		view.ApplyShare = AndroidDisplacementRect.Share(whole, size);
		// A full-screen copy counts as share 1.
		view.CopyShare = full ? 1f : AndroidDisplacementRect.Share(copy, size);
	}

	/// <summary>
	/// A freed copy node is replaced with a fresh one that starts disabled.
	/// </summary>
	private static BackBufferCopy EnsureCopy(View view, ColorRect rect) {
		if (view.Copy is {} existing && GodotObject.IsInstanceValid(existing)) {
			return existing;
		}
		BackBufferCopy fresh = new() {
			Name = "DispCopy",
			CopyMode = BackBufferCopy.CopyModeEnum.Disabled,
			ShowBehindParent = true,
		};
		rect.AddChild(fresh);
		return view.Copy = fresh;
	}

	private static void SetUniform(View view, ShaderMaterial apply,
			Vector4 value) {
		// The shader write is skipped when the value equals the last one written for this view.
		if (view.Uniform == value) {
			return;
		}
		view.Uniform = value;
		apply.SetShaderParameter(_copyParam ??= CopyRectParam, value);
	}

	/// <summary>
	/// Falls back to the whole screen and records the reason for Describe and LogLine.
	/// </summary>
	private static void Full(View view, Viewport? host, string why) {
		Restore(view, host);
		view.Mode = "full";
		view.Why = why;
		view.ApplyShare = view.CopyShare = 1f;
	}

	/// <summary>
	/// Disables the copy, widens the uniform to the whole screen, and moves the rect back to the
	/// origin at the host's visible size.
	/// </summary>
	private static void Restore(View view, Viewport? host) {
		if (view.Copy is {} copy && GodotObject.IsInstanceValid(copy)
			&& copy.CopyMode != BackBufferCopy.CopyModeEnum.Disabled) {
			copy.CopyMode = BackBufferCopy.CopyModeEnum.Disabled;
		}
		ColorRect? overlay = view.Rect;
		if (overlay is {}
			&& GodotObject.IsInstanceValid(overlay)) {
			if (overlay.Material is ShaderMaterial sole) {
				SetUniform(view, sole, AndroidDisplacementRect.WholeScreen);
			}
			if (overlay.Position != Vector2.Zero) {
				overlay.Position = Vector2.Zero;
			}
			if (host is {} && GodotObject.IsInstanceValid(host) &&
				overlay.Size != host.GetVisibleRect().Size) {
				overlay.Size = host.GetVisibleRect().Size;
			}
		}
		view.Applied = false;
	}

	/// <summary>
	/// The rect flag and what each live view's frame showed last.
	/// </summary>
	public static Dictionary<string, object> Describe() {
		List<Dictionary<string, object>> views = [];
		for (int index = 0; index < _views.Length; index++) {
			View view = _views[index];
			if (view.Rect is null) {
				continue;
			}
			views.Add(new Dictionary<string, object> {
				["view"] = index, ["mode"] = view.Mode, ["why"] = view.Why!,
				["applyShare"] = MathF.Round(view.ApplyShare, 3),
				["copyShare"] = MathF.Round(view.CopyShare, 3),
			});
		}
		return new Dictionary<string, object> {
			["on"] = Enabled, ["views"] = views,
		};
	}

	/// <summary>
	/// One log line: what each live view's frame showed last and its means
	/// since the previous line, whose sums it then resets.</summary>
	internal static string LogLine() {
		StringBuilder report = new StringBuilder("[disp-gate] rect=")
			.Append(Enabled ? "on" : "off");
		for (int i = 0; i < _views.Length; i++) {
			View view = _views[i];
			if (view.Rect is null) {
				continue;
			}
			// Spaces become underscores so each mode stays one token in the line.
			report.Append(" v").Append(i).Append('=').Append(view.Mode.Replace(' ', '_'));
			if (view.Why is not null) {
				report.Append('(').Append(view.Why).Append(')');
			}
			report.Append(" apply=").Append(view.ApplyShare.ToString("0.000"))
				.Append(" copy=").Append(view.CopyShare.ToString("0.000"));
			if (view.Frames > 0) {
				report.Append(" mean1s apply=")
					.Append((view.ApplySum / view.Frames).ToString("0.000"))
					.Append(" copy=")
					.Append((view.CopySum / view.Frames).ToString("0.000"))
					.Append(" awake=").Append(view.Frames);
			}
			// The sums are reset after each line, so each mean covers only the time since the
			// previous line.
			view.CopySum = view.ApplySum = 0;
			view.Frames = 0;
		}
		return report.ToString();
	}
}
