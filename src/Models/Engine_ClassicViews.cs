using System;
using Godot;
using Peldelix.Core;

namespace Peldelix.Models;

/// <summary>
/// The set of views rendering the current frame: one camera per live viewport.
///
/// Direct-to-display holds the one window camera. Split screen holds the first viewport's camera
/// and the second viewport's camera, and assigns each its cull layers.
/// </summary>
public static class Engine_ClassicViews
{
	/// <summary>
	/// Given only to the second camera's mask and cleared from the first's, so anything on it shows
	/// in the second view alone.
	/// </summary>
	public const uint SecondViewLayer       = 1u << 28;

	public const int Max = 2;

	/// <summary>First viewport.</summary>
	public const uint FirstViewOnlyLayer    = 1u << 29;

	/// <summary>Second viewport.</summary>
	public const uint SecondViewOnlyLayer   = 1u << 30;

	/// <summary>First viewport, inside a building.</summary>
	public const uint FirstViewIndoorLayer  = 1u << 11;

	/// <summary>Second viewport, inside a building.</summary>
	public const uint SecondViewIndoorLayer = 1u << 12;

	public const uint IndoorViewLayers = FirstViewIndoorLayer | SecondViewIndoorLayer;

	private const uint OneViewLayers = FirstViewOnlyLayer | SecondViewOnlyLayer | IndoorViewLayers;

	/// <summary>
	/// Cleared from both split-screen masks, so neither viewport camera draws these layers.
	/// </summary>
	private const uint OverlayLayers = (1u << 17) | (1u << 19) | (1u << 20);

	/// <summary>
	/// Slot 1 is null whenever Count is 1.
	/// </summary>
	private static readonly Camera3D[] _cameras = new Camera3D[Max];

	public static int Count { get; private set; } = 1;

	/// <summary>
	/// The per-view layer: the indoor layer of the view when <paramref name="layers"/> carries the
	/// indoor bit, its only-layer otherwise.
	/// </summary>
	public static uint OnlyIn(int view, uint layers) => (layers & (1u << 13)) != 0
		? (view == 0 ? FirstViewIndoorLayer : SecondViewIndoorLayer)
		: (view == 0 ? FirstViewOnlyLayer : SecondViewOnlyLayer);

	/// <summary>
	/// Any view outside [0, Count) gives null, including view 1 in a single view.
	/// </summary>
	public static Camera3D Camera(int view) => view >= 0 && view < Count ? _cameras[view] : null;

	/// <summary>
	/// Refresh on the main thread before instancing. <paramref name="window"/> is the window camera. Split screen replaces it by the two
	/// viewport cameras and assigns each its layers; whoever owns the window camera (the editor
	/// viewport, the map viewer) owns its mask, already.
	/// </summary>
	public static void Begin(Camera3D window)
	{
		Camera3D first = null, second = null;

		if (Core.Engine_Views.Split)
		{
			var main = Core.Engine_Views.FirstViewport;

			// Split screen needs a live first viewport and a live camera on it; otherwise the
			// frame falls back to the window camera.
			if (main != null && GodotObject.IsInstanceValid(main) && main.GetCamera3D() is { } novel &&
				GodotObject.IsInstanceValid(novel))
			{
				first  = novel;
				second = Core.Engine_Views.Second;
			}
		}

		// Either camera missing means one view; slot 1 is cleared so the single-view state never
		// holds a second camera.
		if (first == null || second == null)
		{
			Count       = 1;
			_cameras[0] = window;
			_cameras[1] = null;
		}
		else
		{
			Count       = Max;
			_cameras[0] = first;
			_cameras[1] = second;

			// Without a live window camera, the masks are not derived and both viewport cameras
			// keep their current ones.
			if (window != null && GodotObject.IsInstanceValid(window))
			{
				const uint novel = FirstViewOnlyLayer | FirstViewIndoorLayer;
				const uint theirs = SecondViewOnlyLayer | SecondViewIndoorLayer | SecondViewLayer;
				// Example: window 1 | 1<<17 | 1<<29 keeps 1, so the first mask is 1 | 1<<29 |
				// 1<<11 and the second is 1 | 1<<30 | 1<<12 | 1<<28.
				uint viewLayers = window.CullMask &
				                  ~(OverlayLayers | FirstViewOnlyLayer | SecondViewOnlyLayer | IndoorViewLayers | SecondViewLayer);
				uint firstMask  = viewLayers | novel;
				uint secondMask = viewLayers | theirs;

				// Assigned only when different, so an unchanged mask is not rewritten every frame.
				if (first.CullMask  != firstMask)  first.CullMask  = firstMask;
				if (second.CullMask != secondMask) second.CullMask = secondMask;
			}

			Tag(first, 0, ref _taggedFirst);
			Tag(second, 1, ref _taggedSecond);
		}

		// The view count is pushed only while the classic materials are active.
		if (Engine_ClassicMaterial.Active)
		{
			Engine_ClassicConstants.SetViews(Count);
		}
	}

	public static Vector3 Eye(int view) => Camera(view)?.GlobalPosition ?? Vector3.Zero;

	public static float NearestEyeDistanceSquared(Vector3 point)
	{
		// With no camera this stays float.MaxValue, and NearestEyeDistance returns its square
		// root.
		var best = float.MaxValue;

		for (int i = 0; i < Count; i++)
		{
			if (_cameras[i] is { } camera)
			{
				best = MathF.Min(best, camera.GlobalPosition.DistanceSquaredTo(point));
			}
		}

		return best;
	}

	public static float NearestEyeDistance(Vector3 point) =>
		MathF.Sqrt(NearestEyeDistanceSquared(point));

	private static ulong _taggedFirst, _taggedSecond;

	/// <summary>
	/// The per-frame registers of every view after the first: inverse view-projection, decal
	/// view-projection, camera Z axis, eye and billboard forward.
	/// </summary>
	public static void WriteHostRegisters()
	{
		// View 0 is skipped; only later views get their registers here.
		for (int view = 1; view < Count; view++)
		{
			var camera = _cameras[view];

			// A freed camera is skipped, and its view keeps the registers written last.
			if (camera == null || !GodotObject.IsInstanceValid(camera))
			{
				continue;
			}

			// _rows and _sixteen are shared static buffers refilled by each write, so calls must
			// not overlap.
			InverseViewProjection(camera, _rows);
			Rows(_rows);
			// The flag is true only for this pixel-shader register.
			Engine_ClassicConstants.SetFrameView(view, true,
				Engine_ClassicRegisters.Ps.HostInverseViewProjection, _sixteen);

			ViewProjectionRows(Engine_ClassicShaders.GuestToClip(camera), _rows);
			Rows(_rows);
			Engine_ClassicConstants.SetFrameView(view, false,
				Engine_ClassicRegisters.Vs.HostDecalViewProjection, _sixteen);

			var cameraZ = ToGuest(camera.GlobalTransform.Basis.Z);
			Four(view, Engine_ClassicRegisters.Vs.HostCameraZ, cameraZ.X, cameraZ.Y, cameraZ.Z, 0);

			var eye = ToGuest(camera.GlobalPosition);
			// The same eye goes out twice: w is 1 for the billboard register and 0 for the stars
			// register.
			Four(view, Engine_ClassicRegisters.Vs.HostBillboardEye, eye.X, eye.Y, eye.Z, 1);

			Four(view, Engine_ClassicRegisters.Vs.HostStarsEye, eye.X, eye.Y, eye.Z, 0);

			var forward = BillboardForward(camera);
			Four(view, Engine_ClassicRegisters.Vs.HostBillboardForward, forward.X, forward.Y, 0, 0);
		}
	}

	/// <summary>
	/// The camera's inverse view-projection in guest axes, taking depth from [0, 1];
	/// <paramref name="rows"/> is filled row by row.
	/// </summary>
	public static void InverseViewProjection(Camera3D camera, Span<Vector4> rows)
	{
		var view       = new Projection(camera.GlobalTransform.AffineInverse());
		var projection = camera.GetCameraProjection();

		// Maps input depth from [0, 1] to [-1, 1] as z' = 2z - 1, e.g. 0 to -1, 0.5 to 0, 1 to 1.
		var depth = Projection.Identity;
		depth.Z = new Vector4(0, 0, 2, 0);
		depth.W = new Vector4(0, 0, -1, 1);

		// The same axis swap as ToGuest: (x, y, z) becomes (-x, z, y).
		var toGuest = new Projection(
			new Vector4(-1, 0, 0, 0),
			new Vector4(0, 0, 1, 0),
			new Vector4(0, 1, 0, 0),
			new Vector4(0, 0, 0, 1));

		// Right to left: depth remap first, then the inverse of projection times view, then the
		// axis swap.
		var inverse = toGuest * (projection * view).Inverse() * depth;

		for (int i = 0; i < 4; i++)
		{
			// Godot stores columns; this transposes them into rows.
			rows[i] = new Vector4(inverse.X[i], inverse.Y[i], inverse.Z[i], inverse.W[i]);
		}
	}

	public static void ViewProjectionRows(Projection clip, Span<Vector4> rows)
	{
		rows[0] = new Vector4(clip.X.X, clip.Y.X, clip.Z.X, clip.W.X);
		rows[1] = new Vector4(clip.X.Y, clip.Y.Y, clip.Z.Y, clip.W.Y);
		rows[2] = new Vector4(clip.X.Z, clip.Y.Z, clip.Z.Z, clip.W.Z);
		rows[3] = new Vector4(clip.X.W, clip.Y.W, clip.Z.W, clip.W.W);
	}

	public static Vector2 BillboardForward(Camera3D camera)
	{
		var guest = ToGuest(-camera.GlobalBasis.Z);
		var dir   = new Vector2(guest.X, guest.Y);
		// A camera looking straight up or down has no horizontal part, so it gets zero instead of
		// a normalised near-zero vector.
		return dir.LengthSquared() > 1e-8f ? dir.Normalized() : Vector2.Zero;
	}

	/// <summary>
	/// Tells the screen shadow effects on the camera's compositor which view they render, once per
	/// camera instance.
	/// </summary>
	private static void Tag(Camera3D camera, int view, ref ulong tagged)
	{
		var id = camera.GetInstanceId();

		// Each camera instance is tagged once; a new instance in the slot tags again.
		if (tagged == id)
		{
			return;
		}

		// Recorded before the compositor check, so a camera without a compositor is not retried
		// while it stays the same instance.
		tagged = id;

		if (camera.Compositor is not { } compositor)
		{
			return;
		}

		foreach (var effect in compositor.CompositorEffects)
		{
			if (effect is Engine_ClassicScreenShadow screenShadow)
			{
				screenShadow.View = view;
			}
		}
	}


	private static readonly Vector4[] _rows = new Vector4[4];

	private static readonly float[] _sixteen = new float[16];

	private static readonly float[] _four = new float[4];

	private static void Rows(Vector4[] rows)
	{
		for (int i = 0; i < 4; i++)
		{
			_sixteen[i * 4 + 0] = rows[i].X;
			_sixteen[i * 4 + 1] = rows[i].Y;
			_sixteen[i * 4 + 2] = rows[i].Z;
			_sixteen[i * 4 + 3] = rows[i].W;
		}
	}

	private static void Four(int view, int register, float x, float y, float z, float w)
	{
		_four[0] = x;
		_four[1] = y;
		_four[2] = z;
		_four[3] = w;

		Engine_ClassicConstants.SetFrameView(view, false, register, _four);
	}

	/// <summary>Godot's axes in the guest's.</summary>
	private static Vector3 ToGuest(Vector3 godot) => new(-godot.X, godot.Z, godot.Y);
}
