using System;
using System.Collections.Generic;
using System.Linq;
using Peldelix.Core;
using Peldelix.Mods;
using Godot;
using FileAccess = Godot.FileAccess;

namespace Peldelix.Ui;

/// <summary>
/// Where every piece of the in-game HUD lives at runtime, and the one loader
/// that owns that decision. A game mod moves a piece by shipping
/// <c>ui/hud.json</c> over it; a player's own arrangement is a layout.json in
/// the title's HUD folder.
/// </summary>
public sealed class Engine_HudLayout
{
	public const float AndroidDpadLift = 56f;
	public const string LayoutPath = "user://hud/layout.json";
	public const string SnapshotPath = "user://hud/layout.snapshot.json";
	public const string SnapshotLayerKey = "layer";
	public const string SnapshotLayer = "shipped+mods";

	/// <summary>The window height the stored offsets are written at.</summary>
	public const float ReferenceHeight = 720f;

	public const string QuestBoxName = "TopBox";

	/// <summary>The canvas the anchor fractions are measured against.</summary>
	public const float DesignWidth = 1280f;
	public const float DesignHeight = 720f;

	/// <summary>
	/// What drives a piece at run time:
	///
	///   Bar     a meter widget that owns a fill
	///   Text    a widget that draws the game's current text
	///   Pulse   a widget whose look eases between two states
	/// </summary>
	public enum Drive
	{
		None,
		Bar,
		Text,
		Pulse,
	}

	/// <summary>
	/// A position within the design canvas, independent of the window's shape
	/// or size. 0 is the top/left, 1 the bottom/right.
	/// </summary>
	public readonly record struct Anchor(float X, float Y)
	{
		public static readonly Anchor TopLeft = new(0f, 0f);
		public static readonly Anchor TopCentre = new(0.5f, 0f);
		public static readonly Anchor TopRight = new(1f, 0f);
		public static readonly Anchor Centre = new(0.5f, 0.5f);
		public static readonly Anchor BottomLeft = new(0f, 1f);
		public static readonly Anchor BottomCentre = new(0.5f, 1f);
		public static readonly Anchor BottomRight = new(1f, 1f);
	}

	/// <summary>
	/// One placed HUD widget. Anchor + Offset say where it goes at the reference
	/// height; Place() turns that into a position for any window. Placed is
	/// whether the piece is shown at all.
	///
	/// Strip names the direct children a piece must not draw because another
	/// piece places them itself; null strips nothing.
	/// </summary>
	public record struct Piece(string Id, string Art, Anchor Anchor, Vector2 Offset,
		string Value = "", Drive Driven = Drive.None, int ElementOrdinal = -1, bool Placed = true,
		IReadOnlySet<string>? Strip = null, float Depth = 0f, bool LiveText = false,
		Basis Ancestor = default);

	/// <summary>
	/// A named node whose whole subtree is presented as one piece.
	/// </summary>
	public readonly record struct GroupSubtree(string Name, string Label, Anchor? Anchor, float Depth = 0f,
		bool AnchorFromContents = false, string? Parent = null, bool AnyNode = false);

	private sealed record TitleRules(Engine_Title Title, Engine_HudTitleLayout Layout);

	/// <summary>
	/// The rules of the title they were built for; compared against the active
	/// title on every read so a title switch never reads another title's rules.
	/// </summary>
	private static TitleRules? _rules;

	/// <summary>
	/// FromBindings sets this field, and CanvasPositionWide and LocalBasis read it. Keeping it per
	/// thread stops a build on one thread from seeing another thread's overrides. It is not cleared
	/// after a build, so a later AncestorBasisOf call on the same thread uses the last build's
	/// overrides.
	/// </summary>
	[ThreadStatic]
	private static Dictionary<int, Engine_UiWidescreen.Override>? _wide;

	/// <summary>Whether the title's written arrangement places this piece.</summary>
	public static bool PlacedFromRect(Piece piece) => Rules.Arrangement.ContainsKey(piece.Id);

	/// <summary>
	/// Fable2 keeps the root folder, so its paths equal LayoutPath and SnapshotPath.
	/// </summary>
	public static string FolderFor(Engine_Title title) =>
		title == Engine_Title.Fable2 ? "user://hud" : "user://hud/" + title.Folder;

	public static string LayoutPathFor(Engine_Title title) => FolderFor(title) + "/layout.json";

	public static string SnapshotPathFor(Engine_Title title) => FolderFor(title) + "/layout.snapshot.json";

	public static string ActiveLayoutPath => LayoutPathFor(Engine_Title.Active);

	public static string ActiveSnapshotPath => SnapshotPathFor(Engine_Title.Active);

	private static Engine_HudTitleLayout Rules
	{
		get
		{
			var title = Engine_Title.Active;
			// Reads the field once, so the title check and the layout returned come from the same
			// pair, even if another read replaces _rules in between.
			var captured = _rules;
			if (captured != null && captured.Title == title)
				return captured.Layout;
			return (_rules = new TitleRules(title, Engine_TitleGame.For(title).HudLayout)).Layout;
		}
	}

	/// <summary>
	/// This is always the Fable2 title's rules, whichever title is active.
	/// </summary>
	private static Engine_HudTitleLayout Unstated =>
		Engine_TitleGame.For(Engine_Title.Fable2).HudLayout;

	public static Engine_UiSeats.Seat OwnerOf(Piece piece) => Rules.OwnerOf(piece);

	public static bool EachPlayerOnSplit(Piece piece) => Rules.EachPlayerOnSplit(piece);

	public static bool IsDpad(Piece piece) => Rules.IsDpad(piece);

	public static bool IsExpressionWheel(Piece piece) => Rules.IsExpressionWheel(piece);

	public static bool SharedOnSplit(Piece piece) => Rules.SharedOnSplit(piece);

	public static bool IsExpressionMeter(Piece piece) => Rules.IsExpressionMeter(piece);

	public IReadOnlyList<Piece> Pieces => pieces;

	/// <summary>The source id of player 2's copy <paramref name="id"/>, or null
	/// when it is not a copy.</summary>
	public static string? PlayerTwoSourceId(string id) => Rules.PlayerTwoSourceId(id);

	public static string PlayerOneIdOf(string id) => Rules.PlayerOneIdOf(id);

	/// <summary>The piece player 2's copy <paramref name="piece"/> was made from,
	/// or null when there is none.</summary>
	public Piece? PlayerTwoSourceOf(Piece piece)
	{
		var source = PlayerTwoSourceId(piece.Id);
		if (source is null)
			return null;
		foreach (var candidate in pieces)
			if (candidate.Id == source)
				return candidate;
		return null;
	}

	public Engine_HudLayout Add(Piece piece)
	{
		pieces.Add(piece);
		return this;
	}

	/// <summary>
	/// Removes every piece <paramref name="keep"/> disowns and reports how
	/// many went.
	/// </summary>
	public int KeepOnly(Predicate<Piece> keep) => pieces.RemoveAll(piece => !keep(piece));

	/// <summary>
	/// Where one piece is drawn in a window, in the canvas's own coordinates
	/// (x right, y up, centred): the place the anchor names, plus the stored
	/// offset at the window's own presentation scale.
	/// </summary>
	public static Vector2 Place(Piece piece, Vector2 viewport)
	{
		var scale = Scale(viewport);
		var x = piece.Anchor.X * viewport.X + piece.Offset.X * scale;
		var y = piece.Anchor.Y * viewport.Y + piece.Offset.Y * scale;
		// Converts from top-left, y-down screen space to the canvas's centred, y-up space. Worked
		// through at 1280x720, where the scale is 1: anchor (1, 0) with offset (-40, 20) gives x
		// 1240 and y 20, so the result is (600, 340).
		return new Vector2(x - viewport.X * 0.5f, viewport.Y * 0.5f - y);
	}

	/// <summary>
	/// The scale a window height places offsets at: smaller below the
	/// reference height, never more than 1.
	/// </summary>
	public static float Scale(Vector2 viewport) =>
		viewport.Y <= 0f ? 1f : Mathf.Min(viewport.Y * Engine_UiSceneBuilder.PixelsPerUnit / ReferenceHeight, 1f);

	/// <summary>
	/// The canvas rectangle a window shows: the reference height at 4:3 and
	/// wider, a taller rectangle on narrower windows.
	/// </summary>
	public static Vector2 CanvasExtent(Vector2 window)
	{
		if (window.X <= 0f || window.Y <= 0f)
			return new Vector2(DesignWidth, DesignHeight);
		var aspect = window.X / window.Y;
		// At 4:3 and wider, the height stays fixed and the width follows the aspect, so 1920x1080
		// gives about (1266, 712). Below 4:3 the width stays at 960, so a square window gives
		// about (949.5, 949.5). A size with a non-positive side returns the design canvas with no
		// divisor applied.
		return (aspect >= 4f / 3f
			? new Vector2(ReferenceHeight * aspect, ReferenceHeight)
			: new Vector2(Engine_UiSceneBuilder.MinimumWidth, Engine_UiSceneBuilder.MinimumWidth / aspect)) / Engine_UiSceneBuilder.PixelsPerUnit;
	}

	private readonly List<Piece> pieces = new();

	/// <summary>
	/// Divergences the last <see cref="ApplyModLayout"/> resolved between mods;
	/// empty when there were none.
	/// </summary>
	public IReadOnlyList<Engine_HudModLayout.Conflict> ModLayoutConflicts { get; private set; } =
		Array.Empty<Engine_HudModLayout.Conflict>();

	private static readonly Dictionary<string, (Anchor Anchor, Vector2 Offset)> NoArrangement = new();

	/// <summary>
	/// The HUD pieces of a screen, read off its bindings and named groups. A
	/// title's written arrangement pins the pieces it names.
	/// </summary>
	public static Engine_HudLayout FromBindings(
		Engine_UiScreen screen, Engine_UiBindings bindings,
		Engine_UiWidescreen? wide = null,
		IReadOnlyList<Engine_HudLayout.GroupSubtree>? groups = null)
	{
		var layout = new Engine_HudLayout();
		// Only when no groups are passed do the default title's arrangement, groups and AddWidgets
		// apply. Callers that supply groups get no pinned pieces. The later titleLayout! relies on
		// this pairing.
		var titleLayout = groups is null ? Unstated : null;
		IReadOnlyDictionary<string, (Anchor Anchor, Vector2 Offset)> arrangement =
			titleLayout?.Arrangement ?? NoArrangement;
		// Reset before every build so that a screen without widescreen overrides never inherits
		// the previous screen's overrides.
		_wide = null;
		if (wide is not null && wide.Count > 0)
		{
			_wide = new();
			foreach (var hit in wide.Overrides)
				_wide[hit.ParentOrdinal] = hit;
		}
		layout.Wide = _wide;
		// Which elements render any bound widget — not just direct children. A
		// widget bound on a grandchild must still be stripped from the enclosing
		// piece, or it draws twice.
		var boundElementOrdinals = new HashSet<int>();
		foreach (var binding in bindings.All)
			boundElementOrdinals.Add(binding.ElementOrdinal);
		var stripsForParent = new Dictionary<int, HashSet<string>>();
		foreach (var binding in bindings.All)
		{
			if (binding.ElementOrdinal < 0 || binding.ElementOrdinal >= screen.Nodes.Length)
				continue;
			var childName = screen.Nodes[binding.ElementOrdinal].Name;
			for (var ancestor = screen.Nodes[binding.ElementOrdinal].Parent; ancestor != null; ancestor = ancestor.Parent)
			{
				if (!boundElementOrdinals.Contains(ancestor.Ordinal))
					continue;
				if (!stripsForParent.TryGetValue(ancestor.Ordinal, out var names))
				{
					names = new HashSet<string>(StringComparer.Ordinal);
					stripsForParent[ancestor.Ordinal] = names;
				}
				names.Add(childName);
			}
		}

		// Every bound piece under the same parent shares one anchor, snapped from the mean of
		// their canvas positions. Siblings at x -400 and -200 would snap to 0 and 0.5 on their
		// own. Their mean of -300 gives a fraction of 0.27, so both snap to 0.5. Slot -1 collects
		// pieces that have no parent.
		var subtreeCanvasSum = new Dictionary<int, Vector2>();
		var subtreeBindCount = new Dictionary<int, int>();
		foreach (var binding in bindings.All)
		{
			if (binding.ElementOrdinal < 0 || binding.ElementOrdinal >= screen.Nodes.Length)
				continue;
			if (Owned(screen, binding.ElementOrdinal))
				continue;
			var node = screen.Nodes[binding.ElementOrdinal];
			var slot = node.Parent?.Ordinal ?? -1;
			var position = CanvasPositionWide(node);
			subtreeCanvasSum[slot] = subtreeCanvasSum.TryGetValue(slot, out var sum) ? sum + position : position;
			subtreeBindCount[slot] = subtreeBindCount.TryGetValue(slot, out var count) ? count + 1 : 1;
		}
		var subtreeSnapped = new Dictionary<int, Anchor>();
		foreach (var (slot, sum) in subtreeCanvasSum)
			subtreeSnapped[slot] = SnapAnchor(sum / subtreeBindCount[slot]);

		var meterBoundElements = new HashSet<int>();
		foreach (var binding in bindings.All)
			if (binding.Kind == Engine_UiBindings.Kind.Meter)
				meterBoundElements.Add(binding.ElementOrdinal);
		foreach (var binding in bindings.All)
		{
			// A meter drives a Bar only when some "BarMiddle" node has this element as its nearest
			// meter-bound ancestor or self. Other meters get Drive.None.
			var drive = binding.Kind switch
			{
				Engine_UiBindings.Kind.Meter
					when OwnsFill(screen, binding.ElementOrdinal, meterBoundElements) => Drive.Bar,
				Engine_UiBindings.Kind.Text => Drive.Text,
				Engine_UiBindings.Kind.Pulser => Drive.Pulse,
				_ => Drive.None,
			};
			if (binding.ElementOrdinal >= 0 && binding.ElementOrdinal < screen.Nodes.Length)
			{
				var node = screen.Nodes[binding.ElementOrdinal];
				if (!Owned(screen, binding.ElementOrdinal))
				{
					var canvas = CanvasPositionWide(node);
					var anchor = subtreeSnapped.TryGetValue(node.Parent?.Ordinal ?? -1, out var snapped)
						? snapped : SnapAnchor(canvas);
					var offset = OffsetFrom(anchor, canvas);
					// Arrangements, player files and mod files all key pieces on this
					// "kind.name.element" id, so changing its form orphans every saved position.
					var id = $"{binding.Kind.ToString().ToLowerInvariant()}.{binding.Name}.{binding.ElementName}";
					var strips = stripsForParent.TryGetValue(binding.ElementOrdinal, out var names) ? names : null;
					// A stated arrangement replaces both anchor and offset; it never mixes a
					// stated anchor with a derived offset.
					if (arrangement.TryGetValue(id, out var stated))
					{
						anchor = stated.Anchor;
						offset = stated.Offset;
					}
					// A piece that strips more children sits nearer the front.
					var rank = strips == null ? 0f : -0.05f * strips.Count;
					layout.Add(new Piece(id, binding.ElementName, anchor, offset, Value: binding.Name, Driven: drive, ElementOrdinal: binding.ElementOrdinal, Strip: strips, Depth: rank, Ancestor: AncestorBasisOf(screen, binding.ElementOrdinal)));
				}
			}
		}

		// Named HUD groups: each appears once, from the first node of that name
		// under the parent the group names (or under a Layer / UpperElements
		// node when it names none).
		foreach (var (name, label, anchor, depth, byContents, parent, anyNode) in groups ?? titleLayout!.Groups)
		{
			for (var ordinal = 0; ordinal < screen.Nodes.Length; ordinal++)
			{
				var node = screen.Nodes[ordinal];
				if (!anyNode && node.Type != BgfElementType.Component)
					continue;
				if (node.Name != name)
					continue;
				var siblingOk = parent is not null
					? node.Parent?.Name == parent
					: node.Parent is { Name: "Layer" or "UpperElements" };
				if (!siblingOk)
					continue;
				var canvas = CanvasPositionWide(node);
				// An explicit anchor wins. Otherwise the anchor snaps from the contents centre
				// when that is asked for and something draws, and from the node itself when not.
				// The offset is always measured from the node's own position.
				var at = anchor ?? (byContents && ContentsCentre(node) is { } centre
					? SnapAnchor(centre) : SnapAnchor(canvas));
				var id = $"group.{label}.{name}";
				var offset = OffsetFrom(at, canvas);
				if (arrangement.TryGetValue(id, out var stated))
				{
					at = stated.Anchor;
					offset = stated.Offset;
				}
				layout.Add(new Piece(id, name, at, offset, Value: string.Empty, Driven: Drive.None,
					ElementOrdinal: node.Ordinal, Depth: depth, LiveText: true,
					Ancestor: AncestorBasisOf(screen, node.Ordinal)));
				break;
			}
		}

		// A written arrangement can name a piece the loaded screen does not
		// have; reported, not resolved.
		var unknown = new List<string>();
		// This check runs before AbsorbIntoGroups, so a piece that a group absorbs later is not
		// reported here as unknown.
		foreach (var id in arrangement.Keys)
			if (!layout.pieces.Exists(piece => piece.Id == id))
				unknown.Add(id);
		if (unknown.Count > 0)
			Godot.GD.Print("[hud-layout] the shipped arrangement names " +
				$"{unknown.Count} piece(s) hud.bgf does not bind: {string.Join(", ", unknown)}");
		// Absorbing runs first, so the nesting report sees only pieces that survive. Widgets added
		// after both steps have no element ordinal and would be skipped by both anyway.
		AbsorbIntoGroups(screen, layout.pieces);
		ReportNesting(screen, layout.pieces);
		if (titleLayout is { AddsWidgets: true })
			layout.AddWidgets();
		return layout;
	}

	/// <summary>
	/// The mean canvas position of every node under <paramref name="root"/>
	/// that draws a quad or text, or null when none does.
	/// </summary>
	private static Vector2? ContentsCentre(UiNode root)
	{
		var sum = Vector2.Zero;
		var count = 0;
		// The root itself counts, and the visit order does not change the mean.
		var stack = new Stack<UiNode>();
		stack.Push(root);
		while (stack.Count > 0)
		{
			var node = stack.Pop();
			if (node.Quad != null || node.Text != null)
			{
				sum += CanvasPositionWide(node);
				count++;
			}
			foreach (var child in node.Children)
				stack.Push(child);
		}
		return count > 0 ? sum / count : null;
	}

	/// <summary>Adds every HUD widget the layout does not already hold, at its home anchor.</summary>
	public Engine_HudLayout AddWidgets()
	{
		foreach (var widget in Engine_HudWidgets.All)
		{
			// Widgets come in placed, with zero offset and no element, so the element-based passes
			// skip them.
			if (!pieces.Exists(piece => piece.Id == widget.Id))
				pieces.Add(new Piece(widget.Id, widget.Name, widget.Home, Vector2.Zero));
		}
		return this;
	}

	public Piece? Find(string id)
	{
		foreach (var piece in pieces)
			if (piece.Id == id)
				return piece;
		return null;
	}

	private static IReadOnlyCollection<string> OwnedSubtrees => Engine_TitleGame.Active.HudOwnedSubtrees;

	/// <summary>Whether a "BarMiddle" fill has <paramref name="root"/> as its nearest meter.</summary>
	private static bool OwnsFill(Engine_UiScreen screen, int root, HashSet<int> meterBound)
	{
		for (var ordinal = 0; ordinal < screen.Nodes.Length; ordinal++)
		{
			if (string.Equals(screen.Nodes[ordinal].Name, "BarMiddle", StringComparison.Ordinal)
				&& NearestMeter(screen, ordinal, meterBound) == root)
				return true;
		}
		return false;
	}

	private static int NearestMeter(Engine_UiScreen screen, int ordinal, HashSet<int> meterBound)
	{
		var node = ordinal >= 0 && ordinal < screen.Nodes.Length ? screen.Nodes[ordinal] : null;
		// The step cap ends the walk even if parent links loop. The starting node counts as its
		// own meter, and -1 means no meter was found.
		for (var steps = 0; node != null && steps <= screen.Nodes.Length; node = node.Parent, steps++)
		{
			if (meterBound.Contains(node.Ordinal))
				return node.Ordinal;
		}
		return -1;
	}

	/// <summary>Whether the node or any ancestor is a subtree the title draws itself.</summary>
	private static bool Owned(Engine_UiScreen screen, int ordinal)
	{
		if (ordinal < 0 || ordinal >= screen.Nodes.Length)
			return false;
		for (var node = screen.Nodes[ordinal]; node != null; node = node.Parent)
		{
			if (OwnedSubtrees.Contains(node.Name))
				return true;
		}
		return false;
	}

	/// <summary>Warns about placed pieces that contain another placed piece they do not strip.</summary>
	private static void ReportNesting(Engine_UiScreen screen, List<Piece> pieces)
	{
		var nesting = new List<string>();
		foreach (var inner in pieces)
		{
			if (!inner.Placed || inner.ElementOrdinal < 0)
				continue;
			foreach (var outer in pieces)
			{
				if (!outer.Placed || outer.ElementOrdinal < 0 || outer.ElementOrdinal == inner.ElementOrdinal
					|| !IsAncestor(screen, outer.ElementOrdinal, inner.ElementOrdinal))
					continue;
				// The strip test matches by name only, so a stripped name hides every nested piece
				// that shares that name.
				if (outer.Strip?.Contains(screen.Nodes[inner.ElementOrdinal].Name) ?? false)
					continue;
				nesting.Add($"{outer.Id} contains {inner.Id}");
			}
		}
		if (nesting.Count > 0)
			Godot.GD.PushWarning($"[hud-layout] {nesting.Count} placed piece(s) NEST and will draw "
				+ $"twice: {string.Join("; ", nesting)}");
	}

	/// <summary>
	/// Removes every piece that sits inside a group piece's subtree: the group
	/// draws it.
	/// </summary>
	private static void AbsorbIntoGroups(Engine_UiScreen screen, List<Piece> pieces)
	{
		var absorbed = new List<string>();
		// Loops over a copy because RemoveAll changes the list. A group that an earlier group
		// absorbed still absorbs its own subtree. Any other piece on the group's own element is
		// removed too, another group included.
		var snapshot = pieces.ToArray();
		for (var i = 0; i < snapshot.Length; i++)
		{
			var group = snapshot[i];
			if (!group.Id.StartsWith("group.", StringComparison.Ordinal) || group.ElementOrdinal < 0)
				continue;
			pieces.RemoveAll(piece =>
			{
				var nested = piece.Id != group.Id
					&& piece.ElementOrdinal >= 0
					&& (piece.ElementOrdinal == group.ElementOrdinal
						|| IsAncestor(screen, group.ElementOrdinal, piece.ElementOrdinal));
				if (nested)
					absorbed.Add($"{piece.Id} into {group.Id}");
				return nested;
			});
		}
		if (absorbed.Count > 0)
			Godot.GD.Print("[hud-layout] "
				+ $"{absorbed.Count} piece(s) absorbed by the group that owns "
				+ $"their subtree: {string.Join("; ", absorbed)}");
	}

	/// <summary>
	/// The non-translation part of the affine map that carries a binding to the
	/// screen: product of every ancestor's full local basis. Translation stays
	/// in CanvasPositionWide.
	/// </summary>
	public static Basis AncestorBasisOf(Engine_UiScreen screen, int element)
	{
		var result = Basis.Identity;
		if (element < 0 || element >= screen.Nodes.Length)
			return result;
		for (var ancestor = screen.Nodes[element].Parent; ancestor != null; ancestor = ancestor.Parent)
			result = LocalBasis(ancestor, zeroScaleIsOne: true) * result;
		return result;
	}

	/// <summary>
	/// One node's own local transform: rotation then scale, translation
	/// excluded. A widescreen override may replace the horizontal scale.
	/// </summary>
	private static Basis LocalBasis(UiNode node, bool zeroScaleIsOne)
	{
		float scaleX = node.ScaleX;
		if (_wide != null && _wide.TryGetValue(node.Ordinal, out var hit)
			&& hit.ScaleX is { } overrideScaleX)
			scaleX = overrideScaleX;
		var scaleY = node.ScaleY;
		if (zeroScaleIsOne)
		{
			scaleX = scaleX == 0f ? 1f : scaleX;
			scaleY = scaleY == 0f ? 1f : scaleY;
		}
		var rotation = Basis.Identity;
		// With all angles zero the rotation stays identity. X and Y angles are negated and Z is
		// kept, in YXZ order. The widescreen override replaces only the X scale; the Y scale
		// always comes from the node.
		if (node.RotationX != 0f || node.RotationY != 0f || node.RotationZ != 0f)
			rotation = Basis.FromEuler(new Vector3(-node.RotationX, -node.RotationY, node.RotationZ),
				EulerOrder.Yxz);
		return rotation.Scaled(new Vector3(scaleX, scaleY, 1f));
	}

	public IReadOnlyDictionary<int, Engine_UiWidescreen.Override>? Wide { get; private set; }

	/// <summary>
	/// A node's position on the canvas: its local position, carried through
	/// every ancestor's basis and translation, with widescreen overrides
	/// replacing the positions they name.
	/// </summary>
	private static Vector2 CanvasPositionWide(UiNode node)
	{
		Vector2 Local(UiNode n)
		{
			var point = new Vector2(n.PositionX, n.PositionY);
			if (_wide != null && _wide.TryGetValue(n.Ordinal, out var hit))
			{
				if (hit.X is { } x) point = new Vector2(x, point.Y);
				if (hit.Y is { } y) point = new Vector2(point.X, y);
			}
			return point;
		}
		var sum = Local(node);
		// Each ancestor's basis acts on the point built so far, and then the ancestor's own
		// position is added. A parent's rotation and scale therefore move its descendants but not
		// the parent itself. Override X and Y replace each coordinate independently.
		for (var ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
		{
			var relative = LocalBasis(ancestor, zeroScaleIsOne: false)
				* new Vector3(sum.X, sum.Y, 0f);
			var pivot = Local(ancestor);
			sum = new Vector2(pivot.X + relative.X, pivot.Y + relative.Y);
		}
		return sum;
	}

	/// <summary>
	/// Whether <paramref name="ancestor"/> is a proper ancestor of the node
	/// at <paramref name="element"/>.
	/// </summary>
	private static bool IsAncestor(Engine_UiScreen screen, int ancestor, int element)
	{
		if (element < 0 || element >= screen.Nodes.Length)
			return false;
		for (var node = screen.Nodes[element].Parent; node != null; node = node.Parent)
			if (node.Ordinal == ancestor)
				return true;
		return false;
	}

	/// <summary>A canvas point (x right, y up, 0 at the centre of a 1280x720 screen) as a 0..1 screen fraction.</summary>
	private static Vector2 Fraction(Vector2 canvas) =>
		new((canvas.X + DesignWidth * 0.5f) / DesignWidth, (DesignHeight * 0.5f - canvas.Y) / DesignHeight);

	/// <summary>Snap a fraction to its nearest anchor line: the first quarter to 0, the last to 1, the rest to the middle.</summary>
	private static float Nearest(float fraction) =>
		fraction < 0.25f ? 0f : fraction > 0.75f ? 1f : 0.5f;

	private static Anchor SnapAnchor(Vector2 canvas)
	{
		var fraction = Fraction(canvas);
		return new Anchor(Nearest(fraction.X), Nearest(fraction.Y));
	}

	/// <summary>The stored offset that puts <paramref name="anchor"/> where this canvas point was.</summary>
	private static Vector2 OffsetFrom(Anchor anchor, Vector2 canvas)
	{
		// This inverts Place at the design size. The canvas point (600, 340) has fraction
		// (0.96875, 0.0278), which snaps to (1, 0), so the offset is (-40, 20). Place turns that
		// back into (600, 340).
		var fraction = Fraction(canvas);
		var designScaleY = 1f;
		return new Vector2(
			(fraction.X - anchor.X) * DesignWidth * designScaleY,
			(fraction.Y - anchor.Y) * DesignHeight * designScaleY);
	}

	/// <summary>The shipped layout of the default title.</summary>
	public static Engine_HudLayout Shipped() => Engine_HudLayout.Unstated.Shipped();

	/// <summary>One line saying how many pieces there are at a viewport size.</summary>
	public string Describe(Vector2 viewport) =>
		$"[hud-layout] {pieces.Count} piece(s) at {viewport.X:F0}x{viewport.Y:F0} "
		+ $"(scale {Scale(viewport):F2}, aspect {(viewport.Y <= 0f ? 0f : viewport.X / viewport.Y):F2})";

	/// <summary>Repositions one piece: anchor and offset are stored together,
	/// and the piece is marked placed.</summary>
	public bool Reposition(string id, Anchor anchor, Vector2 offset)
	{
		for (var i = 0; i < pieces.Count; i++)
		{
			var piece = pieces[i];
			if (piece.Id == id)
			{
				// This marks the piece placed even if it was hidden. With duplicate ids, only the
				// first is moved.
				pieces[i] = piece with { Anchor = anchor, Offset = offset, Placed = true };
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Applies a player's layout file over the arrangement in force. A missing
	/// file changes nothing; one that places no piece is warned about and
	/// ignored. Returns how many pieces it repositioned.
	/// </summary>
	public int ApplyOverrides(string path)
	{
		if (!Godot.FileAccess.FileExists(path))
			return 0;
		using var file = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read);
		// A file that exists but cannot be opened also changes nothing, and nothing is logged.
		if (file is null)
			return 0;
		var moves = Engine_HudModLayout.ParsePlayerFile(file.GetAsText());
		if (moves.Count == 0)
		{
			Godot.GD.PushWarning($"[hud-layout] '{path}' places no piece (a 'pieces' object of "
				+ "{ anchor: [x, y], offset: [x, y] } entries); ignored");
			return 0;
		}
		return ApplyMoves(moves, $"'{path}'");
	}

	/// <summary>
	/// Every enabled mod's ui/hud.json, composed and applied over the
	/// arrangement in force; conflicts between mods are reported and kept in
	/// <see cref="ModLayoutConflicts"/>. Returns how many pieces moved.
	/// </summary>
	public int ApplyModLayout()
	{
		var composed = Engine_HudModLayout.Compose(ModEntries.ReadEnabledText("ui/hud.json"));
		// Replaced on every call, so conflicts from an earlier mod set never linger, even when
		// there are no moves.
		ModLayoutConflicts = composed.Conflicts;
		foreach (var conflict in composed.Conflicts)
		{
			Godot.GD.Print($"[hud-layout] '{conflict.Piece}': mod '{conflict.Winner}' moves it over "
				+ $"mod '{conflict.Loser}'");
		}
		return composed.Moves.Count == 0 ? 0
			: ApplyMoves(composed.Moves, "the mods' ui/hud.json layout");
	}

	/// <summary>
	/// Applies moves keyed by piece id, reporting the ids this build does not have
	/// under <paramref name="source"/>.
	/// </summary>
	public int ApplyMoves(IReadOnlyDictionary<string, Engine_HudModLayout.Move> moves, string source)
	{
		var applied = 0;
		var unknown = new List<string>();
		// Ids the layout does not hold are reported and skipped; they never stop the other moves.
		foreach (var (id, move) in moves)
			if (Reposition(id, new Anchor(move.AnchorX, move.AnchorY), new Vector2(move.OffsetX, move.OffsetY)))
				applied++;
			else
				unknown.Add(id);
		if (unknown.Count > 0)
			Godot.GD.Print($"[hud-layout] {source} names {unknown.Count} piece(s) this build "
				+ $"does not have: {string.Join(", ", unknown)}");
		return applied;
	}

	/// <summary>
	/// Writes the arrangement to <paramref name="path"/> as JSON: anchor,
	/// offset, art, value, drive and placed flag per piece, plus the layer it
	/// was taken from when one is given. Returns whether the file was written.
	/// </summary>
	public bool Save(string path, string? layer = null)
	{
		var entries = new Godot.Collections.Dictionary();
		foreach (var piece in pieces)
		{
			// Strip, depth, element ordinal, live text and basis are not written. With duplicate
			// ids, the last piece wins the entry.
			entries[piece.Id] = new Godot.Collections.Dictionary
			{
				["anchor"] = new Godot.Collections.Array { piece.Anchor.X, piece.Anchor.Y },
				["offset"] = new Godot.Collections.Array { piece.Offset.X, piece.Offset.Y },
				["art"] = piece.Art,
				["value"] = piece.Value,
				["driven"] = piece.Driven.ToString(),
				["placed"] = piece.Placed,
			};
		}
		var root = new Godot.Collections.Dictionary { ["pieces"] = entries };
		// Only snapshots record a layer; a plain layout file has no layer key.
		if (layer != null)
			root[SnapshotLayerKey] = layer;
		using var file = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Write);
		if (file is null)
		{
			Godot.GD.PushWarning($"[hud-layout] cannot write '{path}': {Godot.FileAccess.GetOpenError()}");
			return false;
		}
		file.StoreString(Json.Stringify(root, "\t"));
		return true;
	}
}
