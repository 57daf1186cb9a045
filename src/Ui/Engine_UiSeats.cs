using Godot;
using Peldelix.Core;

namespace Peldelix.Ui;

/// The couch-co-op split in the UI's own coordinates, which are not the guest's.
public static class Engine_UiSeats
{
	/// <summary>
	/// Ancestors in this group are layer nodes whose local transform places a seat. Only the
	/// nearest such ancestor counts.
	/// </summary>
	public const string MenuLayerGroup = "peldelix_ui_menu_layer";

	/// `node`'s own transform in the frame its screen was laid out in.
	public static Transform3D LayoutTransform(Node3D node)
	{
		var transform = node.GlobalTransform;
		for (var parent = node.GetParent(); parent != null; parent = parent.GetParent())
		{
			if (parent is not Node3D host || !host.IsInGroup(MenuLayerGroup)) continue;

			// A layer whose parent is not a Node3D is treated as sitting at the world origin.
			var seat = host.GetParent() is Node3D up ? up.GlobalTransform : Transform3D.Identity;
			// Conjugating with the seat frame expresses the layer's local transform in world
			// terms, and it is then removed. With no layer above, the global transform is returned
			// unchanged.
			return seat * host.Transform.AffineInverse() * seat.AffineInverse() * transform;
		}
		return transform;
	}

	/// Where a seat's own coordinate system sits in the tree, as a transform from one of its points to the window's.
	public static Transform3D SeatOf(Node3D node)
	{
		for (var parent = node.GetParent(); parent != null; parent = parent.GetParent())
		{
			if (parent is not Node3D host || !host.IsInGroup(MenuLayerGroup)) continue;

			var seat = host.GetParent() is Node3D up ? up.GlobalTransform : Transform3D.Identity;
			return seat * host.Transform * seat.AffineInverse();
		}
		// With no layer above, the seat and window frames coincide.
		return Transform3D.Identity;
	}

	/// A point in a seat's own coordinates, in the frame a layout carries, and so comparable with a local transform.
	public static Vector2 PointToLayout(Node3D node, Vector2 point)
	{
		var p = SeatOf(node).AffineInverse() * new Vector3(point.X, point.Y, 0f);
		return new Vector2(p.X, p.Y);
	}

	/// An axis-aligned rectangle measured in the node's own plane, expressed in the window's.
	public static Rect2 RectToWindow(Node3D node, Rect2 rect)
	{
		var seat = SeatOf(node);
		var a = seat * new Vector3(rect.Position.X, rect.Position.Y, 0f);
		var b = seat * new Vector3(rect.End.X, rect.End.Y, 0f);
		// Min and Abs keep the size non-negative when the seat transform flips an axis and swaps
		// the two corners.
		return new Rect2(Mathf.Min(a.X, b.X), Mathf.Min(a.Y, b.Y), Mathf.Abs(b.X - a.X), Mathf.Abs(b.Y - a.Y));
	}

	public enum Seat
	{
		/// A guest with the whole window to itself.
		Whole,

		/// <summary>
		/// When split, any player number other than 2 lands here, in the top or left half.
		/// </summary>
		PlayerOne,

		PlayerTwo,
	}

	/// Which seat a player's match is drawn in.
	public static Seat For(int player, bool split) => !split ? Seat.Whole : player == 2 ? Seat.PlayerTwo : Seat.PlayerOne;

	/// Where one seat is drawn inside the window, from where the whole canvas would be.
	public static Frame Of(Vector2 window, Seat seat)
	{
		// A whole seat, or a window with no area, gets the full window, no offset and a scale of
		// 1.
		if (seat == Seat.Whole || window.X <= 0f || window.Y <= 0f) return new Frame(Seat.Whole, window, Vector2.Zero, Vector2.Zero, 1f);

		var stacked = Engine_Views.Stacked;
		// Stacked halves the height, otherwise the width. A 1920x1080 side-by-side window gives
		// 960x1080 halves, with player two's starting at (960, 0).
		var size = stacked ? new Vector2(window.X, window.Y * 0.5f) : new Vector2(window.X * 0.5f, window.Y);
		var cell = seat == Seat.PlayerTwo
			? stacked ? new Vector2(0f, window.Y * 0.5f) : new Vector2(window.X * 0.5f, 0f)
			: Vector2.Zero;

		var guest = Engine_HudLayout.CanvasExtent(window);
		var guestScale = window.Y > 0f ? guest.Y / window.Y : 1f;
		var centre = cell + size * 0.5f;
		// This is the half's centre offset from the window centre, in guest units, with Y pointing
		// up. For player two side by side it is (480, 0) times guestScale.
		var origin = new Vector2((centre.X - window.X * 0.5f) * guestScale, (window.Y * 0.5f - centre.Y) * guestScale);

		var canvas = Engine_HudLayout.CanvasExtent(size);
		// This is guest units per unit of the half's own canvas.
		var scale = canvas.Y > 0f ? size.Y * guestScale / canvas.Y : 1f;
		// The pixel cell is stored as Origin and the guest-unit offset as Centre.
		return new Frame(seat, size, cell, origin, scale);
	}

	/// One half of the window, and where it sits in the guest's units.
	public readonly record struct Frame(Seat Seat, Vector2 Window, Vector2 Origin, Vector2 Centre, float Scale)
	{
		public bool IsWhole => Seat == Seat.Whole;

		public Vector2 Extent => Engine_HudLayout.CanvasExtent(Window);

		public float UnitsPerPixel => Window.Y > 0f ? Extent.Y / Window.Y : 1f;

		/// A pixel inside the window, in the units every panel in the guest is drawn in.
		public Vector2 FromPixel(Vector2 pixel) =>
			new Vector2((pixel.X - Window.X * 0.5f) * UnitsPerPixel, (Window.Y * 0.5f - pixel.Y) * UnitsPerPixel);

		/// One of this seat's own units, without its centring.
		public Vector2 ToCanvas(Vector2 seat) => Centre + seat * Scale;

		/// <summary>
		/// A zero scale only removes the offset instead of dividing by zero.
		/// </summary>
		public Vector2 FromCanvas(Vector2 canvas) => Scale > 0f ? (canvas - Centre) / Scale : canvas - Centre;

		/// A pivot that recentres what it parents and then scales it into the seat.
		public Transform3D Transform(float z) => new(Basis.Identity.Scaled(new Vector3(Scale, Scale, 1f)), new Vector3(Centre.X, Centre.Y, z));

		/// The units one pixel of a panel covers, when the panel was drawn at `guestHeight` guest pixels.
		///
		/// Every seat takes its own canvas height; a split seat's Scale is applied by its layer.
		public float UnitsPerGuestPixel(float guestHeight) =>
			guestHeight <= 0f ? 1f : Extent.Y / guestHeight;
	}
}
