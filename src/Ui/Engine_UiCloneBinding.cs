/*
 * Binds a cloned Godot scene to UI elements and pushes each frame's resolved UI state onto it.
 * Bind walks the tree once and records each Node3D tagged with an object_id as an entry keyed by
 * its element's ordinal. Key can then point each entry at a source ordinal whose resolved state
 * drives it. Each Apply call writes transform, visibility, render layers, opacity and texture from
 * an Engine_UiElementResolve, touching Godot objects only when a value changed, and then repaints
 * clip rectangles for masks that have no bound node. Those mask refreshes happen only after
 * ApplyMasks has run, because ApplyMasks stores the screen they use.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Godot;

namespace Peldelix.Ui;

public sealed class Engine_UiCloneBinding
{
	/// <summary>
	/// One entry per bound node in pre-order tree order; slot numbers from SlotFor are indexes into
	/// this list.
	/// </summary>
	private readonly List<Bound> _bound = new List<Bound>();
	/// <summary>
	/// First node bound for each ordinal; later nodes with the same ordinal exist only in _bound.
	/// </summary>
	private readonly Dictionary<int, Node3D> _firstByOrdinal = new Dictionary<int, Node3D>();
	/// <summary>
	/// Rectangles measured during the current RefreshMasks pass, one per mask ordinal, so each mask
	/// is measured once per pass.
	/// </summary>
	private readonly Dictionary<int, Rect2> _maskRects = new Dictionary<int, Rect2>();
	/// <summary>
	/// Rectangles painted on the previous pass; a mask is repainted only when its rectangle
	/// differs. ApplyMasks empties it so the next pass repaints every mask.
	/// </summary>
	private readonly Dictionary<int, Rect2> _lastMaskRects = new Dictionary<int, Rect2>();
	/// <summary>
	/// Set by ApplyMasks; while it is null RefreshMasks does nothing.
	/// </summary>
	private Engine_UiScreen? _maskScreen;
	private static readonly StringName ClipRectName = new StringName("clip_rect");
	private static readonly StringName OpacityName = new StringName("opacity");
	private static readonly StringName DiffuseTexName = new StringName("diffuse_tex");

	/// <summary>
	/// Stopwatch ticks spent in the transform phase of Apply, summed over all instances; like the
	/// other Ticks counters it grows only while Timed is on.
	/// </summary>
	public static long TicksTransform;

	public static long TicksDraw;

	public static long TicksMaterial;

	public static long TicksTexture;

	public static long TicksMasks;

	/// <summary>
	/// AppliedNodes and AppliedCalls count on every Apply whether or not Timed is on.
	/// </summary>
	public static long AppliedNodes;

	public static long AppliedCalls;

	/// <summary>
	/// Switched on by ResetProfile; nothing here switches it off again.
	/// </summary>
	public static bool Timed { get; private set; }

	/// <summary>
	/// Returns 0 when timing is off, so no Stopwatch read is made.
	/// </summary>
	internal static long Mark()
	{
		if (!Timed)
		{
			return 0L;
		}
		return Stopwatch.GetTimestamp();
	}

	/// <summary>
	/// Adds the time since mark to ticks and moves mark to now, so successive Laps on one mark
	/// split a pass into back-to-back phases.
	/// </summary>
	internal static void Lap(ref long ticks, ref long mark)
	{
		if (Timed)
		{
			long now = Stopwatch.GetTimestamp();
			ticks += now - mark;
			mark = now;
		}
	}

	/// <summary>
	/// Bumped on every reported material clear; Apply compares it with each entry's ClearsSeen to
	/// force a material rewrite after a clear.
	/// </summary>
	private static int MaterialsCleared;

	public static void NoteMaterialCleared()
	{
		MaterialsCleared++;
	}

	/// <summary>
	/// Turns timing on and zeroes every counter except MaterialsCleared.
	/// </summary>
	public static void ResetProfile()
	{
		Timed = true;
		TicksTransform = 0L;
		TicksDraw = 0L;
		TicksMaterial = 0L;
		TicksTexture = 0L;
		TicksMasks = 0L;
		AppliedNodes = 0L;
		AppliedCalls = 0L;
	}

	public int Count => _bound.Count;

	public int DrawnCount { get; private set; }

	/// <summary>
	/// Ordinals whose source resolved as not drawn in the last Apply.
	/// </summary>
	public IReadOnlyList<int> Dark => _dark;

	private readonly List<int> _dark = new List<int>();

	/// <summary>
	/// Maps a texture id to a texture; when unset or returning null, the texture is not swapped and
	/// Apply tries again on later calls.
	/// </summary>
	public System.Func<uint, Texture2D>? ResolveTexture { get; set; }


	/// <summary>
	/// Number of elements Bind hid because a suppression entry matched.
	/// </summary>
	public int SuppressedCount { get; private set; }

	/// <summary>
	/// An entry without a dot matches any element of that name. A dotted entry must match the
	/// element's name with its last segment, then each earlier segment against successive
	/// ancestors, nearest first. For "Menu.Panel.Button" the element must be Button with parent
	/// Panel and grandparent Menu; higher ancestors are not checked. A leading dot leaves no
	/// ancestor segments, so ".Button" matches any Button. Comparison is case-sensitive.
	/// </summary>
	private static bool Suppresses(IReadOnlySet<string>? suppressed, UiNode element)
	{
		if (suppressed == null || suppressed.Count == 0)
		{
			return false;
		}
		foreach (string entry in suppressed)
		{
			int dot = entry.LastIndexOf('.');
			if (dot < 0)
			{
				if (string.Equals(entry, element.Name, System.StringComparison.Ordinal))
				{
					return true;
				}
				continue;
			}
			if (!string.Equals(entry.Substring(dot + 1), element.Name, System.StringComparison.Ordinal))
			{
				continue;
			}
			UiNode? ancestor = element.Parent;
			int end = dot;
			bool matches = true;
			// Walks the segments right to left; start becomes -1 at the first segment, which ends
			// the loop after it.
			while (end > 0 && matches)
			{
				int start = entry.LastIndexOf('.', end - 1);
				int segmentStart = start + 1;
				string segment = entry.Substring(segmentStart, end - segmentStart);
				matches = ancestor != null && string.Equals(segment, ancestor.Name, System.StringComparison.Ordinal);
				ancestor = ancestor?.Parent;
				end = start;
			}
			if (matches)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// May be called on several subtrees and entries accumulate. The first bound node on each path
	/// down from the given node is marked as a root, and ApplyTransform never moves roots.
	/// </summary>
	public void Bind(Node node, Engine_UiScreen screen, IReadOnlySet<string>? suppressed = null)
	{
		Bind(node, screen, suppressed, isRoot: true);
	}

	private void Bind(Node node, Engine_UiScreen screen, IReadOnlySet<string>? suppressed, bool isRoot)
	{
		// Untagged nodes, and tags with no matching element, are not bound, but their children
		// still are.
		if (node is Node3D node3D && node.HasMeta("object_id"))
		{
			UiNode element = screen.NodeForObjectId((uint)node.GetMeta("object_id"));
			if (element != null)
			{
				// A suppressed element is hidden, its children are freed, and nothing below it is
				// bound.
				if (Suppresses(suppressed, element))
				{
					node3D.Visible = false;
					// Removing from the end keeps the remaining child indexes valid.
					for (int i = node3D.GetChildCount() - 1; i >= 0; i--)
					{
						Node child = node3D.GetChild(i);
						node3D.RemoveChild(child);
						child.Free();
					}
					int suppressedCount = SuppressedCount;
					SuppressedCount = suppressedCount + 1;
					return;
				}
				MeshInstance3D? mesh = node3D as MeshInstance3D;
				// Layer mask to restore after a fade; a mesh with no layers gets layer 1 so it can
				// reappear.
				uint layers = (uint)((mesh != null && mesh.Layers != 0) ? ((int)mesh.Layers) : 1);
				// Faded starts at the quad's opacity, or -1 for non-quads so the first Apply
				// compares unequal.
				float opacity = ((element.Quad != null && mesh != null) ? Engine_UiSceneBuilder.QuadOpacity(mesh) : (-1f));
				// A quad already at 0.001 opacity or below is taken off every render layer; Apply
				// restores ActiveLayers once opacity rises above that.
				if (mesh != null && opacity >= 0f && opacity <= 0.001f && mesh.Layers != 0)
				{
					mesh.Layers = 0u;
				}
				_bound.Add(new Bound
				{
					Node = node3D,
					Mesh = mesh,
					Ordinal = element.Ordinal,
					Source = element.Ordinal,
					IsQuad = (element.Quad != null),
					IsRoot = isRoot,
					Drawn = node3D.Visible,
					Faded = opacity,
					ActiveLayers = layers,
					Pivot = new Vector3(element.PivotX, element.PivotY, Engine_UiSceneBuilder.ToGodotZ(element.PivotZ))
				});
				_firstByOrdinal.TryAdd(element.Ordinal, node3D);
				// Descendants of a bound node are no longer roots.
				isRoot = false;
			}
		}
		for (int i = 0; i < node.GetChildCount(); i++)
		{
			Bind(node.GetChild(i), screen, suppressed, isRoot);
		}
	}

	/// <summary>
	/// Paints clip_rect on each bound node with a mask, and on its descendant meshes, and returns
	/// how many meshes were painted. The rectangle comes from the mask's bound node when that node
	/// is in the tree, otherwise from the screen's static hierarchy. It also stores screen and
	/// empties both rectangle caches, so the next RefreshMasks repaints every mask without a bound
	/// node.
	/// </summary>
	public int ApplyMasks(Engine_UiScreen screen)
	{
		_maskScreen = screen;
		_maskRects.Clear();
		_lastMaskRects.Clear();
		int painted = 0;
		foreach (Bound item in _bound)
		{
			if (item.Ordinal < 0 || item.Ordinal >= screen.MaskByOrdinal.Length)
			{
				continue;
			}
			int mask = screen.MaskByOrdinal[item.Ordinal];
			if (mask < 0 || mask >= screen.Nodes.Length)
			{
				continue;
			}
			Rect2? clip = WorldClip(NodeFor(mask)) ?? Clip(screen.Nodes[mask]);
			if (clip.HasValue)
			{
				Rect2 band = clip.GetValueOrDefault();
				painted += Paint(item.Node, Spread(band));
			}
		}
		return painted;
	}

	/// <summary>
	/// Horizontal widening Spread applies to every clip rectangle; zero or negative turns it off.
	/// </summary>
	public float ClipShiftX { get; set; }

	/// <summary>
	/// A band whose center is 50 or more units from x = 0 slides outward by ClipShiftX; a band
	/// nearer the center grows by ClipShiftX on both sides. With a shift of 10, 100..200 (center
	/// 150) becomes 110..210, while -20..20 becomes -30..30.
	/// </summary>
	private Rect2 Spread(Rect2 band)
	{
		if (ClipShiftX <= 0f)
		{
			return band;
		}
		float center = band.Position.X + band.Size.X * 0.5f;
		if (!(Mathf.Abs(center) < 50f))
		{
			return new Rect2(band.Position + new Vector2((center > 0f) ? ClipShiftX : (0f - ClipShiftX), 0f), band.Size);
		}
		return band.GrowIndividual(ClipShiftX, 0f, ClipShiftX, 0f);
	}

	/// <summary>
	/// Half extents are 50 times each basis axis length, so an unscaled node covers 100 by 100
	/// units around its origin; the rectangle stays axis-aligned whatever the rotation. Returns
	/// null for freed nodes, nodes outside the tree or a zero extent.
	/// </summary>
	private static Rect2? WorldClip(Node3D? node)
	{
		if (node == null || !GodotObject.IsInstanceValid(node) || !node.IsInsideTree())
		{
			return null;
		}
		Transform3D layout = Engine_UiSeats.LayoutTransform(node);
		float halfWidth = 50f * layout.Basis.X.Length();
		float halfHeight = 50f * layout.Basis.Y.Length();
		if (halfWidth <= 0f || halfHeight <= 0f)
		{
			return null;
		}
		return new Rect2(layout.Origin.X - halfWidth, layout.Origin.Y - halfHeight, halfWidth * 2f, halfHeight * 2f);
	}

	/// <summary>
	/// Composes position and scale up the parent chain, ignoring rotation. A node at x 10 with
	/// scale 2 under a parent at x 100 with scale 0.5 gets x 105 and half width 50, giving 55..155.
	/// </summary>
	private static Rect2? Clip(UiNode node)
	{
		float x = node.PositionX;
		float y = node.PositionY;
		float halfWidth = 50f * Mathf.Abs(node.ScaleX);
		float halfHeight = 50f * Mathf.Abs(node.ScaleY);
		for (UiNode? parent = node.Parent; parent != null; parent = parent.Parent)
		{
			x = x * parent.ScaleX + parent.PositionX;
			y = y * parent.ScaleY + parent.PositionY;
			halfWidth *= Mathf.Abs(parent.ScaleX);
			halfHeight *= Mathf.Abs(parent.ScaleY);
		}
		return new Rect2(x - halfWidth, y - halfHeight, halfWidth * 2f, halfHeight * 2f);
	}

	/// <summary>
	/// Writes the rectangle as (minX, minY, maxX, maxY) to clip_rect on this node and every
	/// descendant mesh whose override is a ShaderMaterial. Each such mesh is counted even when its
	/// value was already equal.
	/// </summary>
	private static int Paint(Node node, Rect2 rect)
	{
		int painted = 0;
		if (node is MeshInstance3D mesh && mesh.MaterialOverride is ShaderMaterial mat)
		{
			float x = Mathf.Min(rect.Position.X, rect.End.X);
			float y = Mathf.Min(rect.Position.Y, rect.End.Y);
			float z = Mathf.Max(rect.Position.X, rect.End.X);
			float w = Mathf.Max(rect.Position.Y, rect.End.Y);
			Vector4 clip = new Vector4(x, y, z, w);
			Variant current = mat.GetShaderParameter(ClipRectName);
			// EnsureOwnedMaterial is reached only when the stored value differs, so meshes that
			// already match keep their current material.
			if (current.VariantType != Variant.Type.Vector4 || !current.AsVector4().IsEqualApprox(clip))
			{
				mat = Engine_UiSceneBuilder.EnsureOwnedMaterial(mesh);
				mat?.SetShaderParameter(ClipRectName, Variant.From(clip));
			}
			painted++;
		}
		for (int i = 0; i < node.GetChildCount(); i++)
		{
			painted += Paint(node.GetChild(i), rect);
		}
		return painted;
	}

	/// <summary>
	/// Linear search; returns zero for a node that was never bound.
	/// </summary>
	public Vector3 PivotOf(Node3D node)
	{
		foreach (Bound item in _bound)
		{
			if (item.Node == node)
			{
				return item.Pivot;
			}
		}
		return Vector3.Zero;
	}

	/// <summary>
	/// Returns -1 for a node that was never bound.
	/// </summary>
	public int OrdinalOf(Node3D node)
	{
		foreach (Bound item in _bound)
		{
			if (item.Node == node)
			{
				return item.Ordinal;
			}
		}
		return -1;
	}

	/// <summary>
	/// Index of the first entry with this ordinal, for use with Gate; -1 if there is none.
	/// </summary>
	public int SlotFor(int ordinal)
	{
		for (int i = 0; i < _bound.Count; i++)
		{
			if (_bound[i].Ordinal == ordinal)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Separate gate on visibility: a node shows only while both its resolved draw state and its
	/// gate are open. Out-of-range slots and unchanged values are ignored.
	/// </summary>
	public void Gate(int slot, bool open)
	{
		if (slot >= 0 && slot < _bound.Count && _bound[slot].Open != open)
		{
			_bound[slot].Open = open;
			Show(_bound[slot]);
		}
	}

	/// <summary>
	/// Node.Visible is written only when the combined state differs from the value last written.
	/// </summary>
	private static void Show(Bound bound)
	{
		bool visible = bound.Stated && bound.Open;
		if (visible != bound.Drawn)
		{
			bound.Drawn = visible;
			bound.Node.Visible = visible;
		}
	}

	/// <summary>
	/// Points each entry at the ordinal whose resolved state should drive it. It also stores the
	/// entry element's position minus the source's, so the node follows the source's motion while
	/// keeping its own offset: a target at (120,40,0) keyed to a source at (100,40,0) gets Shift
	/// (20,0,0). Entries with no valid source get -1, which Apply turns into hidden. Before any Key
	/// call each entry is driven by its own ordinal.
	/// </summary>
	public void Key(Engine_UiScreen screen, IReadOnlyDictionary<int, int> sources)
	{
		foreach (Bound item in _bound)
		{
			if (item.Ordinal < 0 || item.Ordinal >= screen.Nodes.Length || !sources.TryGetValue(item.Ordinal, out var source) || source < 0 || source >= screen.Nodes.Length)
			{
				item.Source = -1;
				continue;
			}
			UiNode target = screen.Nodes[item.Ordinal];
			UiNode origin = screen.Nodes[source];
			item.Source = source;
			item.Shift = new Vector3(target.PositionX - origin.PositionX, target.PositionY - origin.PositionY, target.PositionZ - origin.PositionZ);
		}
	}

	/// <summary>
	/// First node bound for the ordinal, or null.
	/// </summary>
	public Node3D? NodeFor(int ordinal)
	{
		if (!_firstByOrdinal.TryGetValue(ordinal, out var node))
		{
			return null;
		}
		return node;
	}

	/// <summary>
	/// Pins X and Y of every entry with this ordinal; ApplyTransform applies it after all other
	/// inputs, adding the entry's Shift.
	/// </summary>
	public void HoldPosition(int ordinal, Vector2 position)
	{
		foreach (Bound item in _bound)
		{
			if (item.Ordinal == ordinal)
			{
				item.Held = position;
			}
		}
	}

	/// <summary>
	/// Yields lazily each bound mesh whose element has text, together with its ordinal.
	/// </summary>
	public IEnumerable<(MeshInstance3D Mesh, int Ordinal)> TextNodes(Engine_UiScreen screen)
	{
		foreach (Bound item in _bound)
		{
			if (item.Node is MeshInstance3D mesh && item.Ordinal >= 0 && item.Ordinal < screen.Nodes.Length && screen.Nodes[item.Ordinal].Text != null)
			{
				yield return (mesh, item.Ordinal);
			}
		}
	}

	/// <summary>
	/// Pushes one frame of resolved state onto every entry. For each entry it applies the transform
	/// and sets visibility. It takes the mesh off all layers at opacity 0.001 or below and puts it
	/// back onto its remembered layers above that. Opacity and texture are rewritten only when they
	/// changed or a material clear was reported since the entry last checked. Entries with a freed
	/// node, or a source beyond resolve.Drawn, are skipped untouched.
	/// </summary>
	public void Apply(Engine_UiElementResolve resolve, IReadOnlyList<uint>? textures, IReadOnlyList<float?[]>? transform = null)
	{
		DrawnCount = 0;
		_dark.Clear();
		AppliedCalls++;
		foreach (Bound item in _bound)
		{
			if (!GodotObject.IsInstanceValid(item.Node) || item.Source >= resolve.Drawn.Length)
			{
				continue;
			}
			if (item.Source < 0)
			{
				item.Stated = false;
				Show(item);
				continue;
			}
			AppliedNodes++;
			// Each Lap below charges the time since the previous step to one phase.
			long mark = Mark();
			ApplyTransform(item, resolve, transform);
			Lap(ref TicksTransform, ref mark);
			bool drawn = resolve.Drawn[item.Source];
			if (drawn)
			{
				DrawnCount++;
			}
			else
			{
				_dark.Add(item.Ordinal);
			}
			item.Stated = drawn;
			Show(item);
			Lap(ref TicksDraw, ref mark);
			float opacity = resolve.Opacity[item.Source];
			if (item.Mesh != null)
			{
				// Remember the last non-zero mask so it can be restored after a fade to zero.
				if (item.Mesh.Layers != 0)
				{
					item.ActiveLayers = item.Mesh.Layers;
				}
				uint layers = ((!(opacity > 0.001f)) ? 0u : item.ActiveLayers);
				if (item.Mesh.Layers != layers)
				{
					item.Mesh.Layers = layers;
				}
			}
			// Textures apply only to quads; id 0 means no texture for this source.
			uint texture = ((textures != null && item.Source < textures.Count && item.IsQuad) ? textures[item.Source] : 0u);
			bool retexture = texture != 0 && texture != item.Pictured;
			// Nothing to write: same texture, same opacity and no material clear since the last
			// check.
			if (!retexture && Mathf.IsEqualApprox(opacity, item.Faded) && item.ClearsSeen == MaterialsCleared)
			{
				Lap(ref TicksMaterial, ref mark);
				continue;
			}
			item.ClearsSeen = MaterialsCleared;
			// Without a ShaderMaterial override there is nothing to write; Faded -1 makes the next
			// call check again.
			if (item.Mesh == null || !(item.Mesh.MaterialOverride is ShaderMaterial))
			{
				item.Faded = -1f;
				Lap(ref TicksMaterial, ref mark);
				continue;
			}
			if (!Mathf.IsEqualApprox(opacity, item.Faded))
			{
				item.Faded = opacity;
				// At 0.001 opacity or below, a material that IsOwnedMaterial rejects is left
				// alone, since the mesh is already off every render layer; otherwise opacity goes
				// to the material EnsureOwnedMaterial returns.
				if ((opacity > 0.001f || (item.Mesh.MaterialOverride is ShaderMaterial owned && Engine_UiSceneBuilder.IsOwnedMaterial(item.Mesh, owned))) && Engine_UiSceneBuilder.EnsureOwnedMaterial(item.Mesh) is ShaderMaterial shaderMaterial)
				{
					shaderMaterial.SetShaderParameter(OpacityName, Variant.From(opacity));
				}
				// Inline icons follow every opacity change, whatever happened to the material.
				Engine_UiTheme.FadeInlineIcons(item.Mesh, opacity);
			}
			Lap(ref TicksMaterial, ref mark);
			if (retexture)
			{
				Texture2D? picture = ResolveTexture?.Invoke(texture);
				// Pictured changes only on success, so a texture that fails to resolve is tried
				// again on the next call.
				if (picture != null && Engine_UiSceneBuilder.EnsureOwnedMaterial(item.Mesh) is ShaderMaterial pictureMaterial)
				{
					item.Pictured = texture;
					pictureMaterial.SetShaderParameter(DiffuseTexName, picture);
				}
			}
			Lap(ref TicksTexture, ref mark);
		}
		long masksMark = Mark();
		// Runs after the loop so mask rectangles follow the transforms just written.
		RefreshMasks(resolve, transform);
		Lap(ref TicksMasks, ref masksMark);
	}

	/// <summary>
	/// Repaints masks that have no bound node, using their live resolved transforms; masks with a
	/// bound node are skipped here. Each rectangle is measured once per pass and painted only when
	/// it differs from the previous pass's rectangle.
	/// </summary>
	private void RefreshMasks(Engine_UiElementResolve resolve, IReadOnlyList<float?[]>? transform)
	{
		Engine_UiScreen? maskScreen = _maskScreen;
		if (maskScreen == null)
		{
			return;
		}
		foreach (Bound item in _bound)
		{
			if (item.Ordinal < 0 || item.Ordinal >= maskScreen.MaskByOrdinal.Length)
			{
				continue;
			}
			int mask = maskScreen.MaskByOrdinal[item.Ordinal];
			if (mask < 0 || mask >= maskScreen.Nodes.Length || NodeFor(mask) != null)
			{
				continue;
			}
			if (!_maskRects.TryGetValue(mask, out var rect))
			{
				Rect2? clip = LiveClip(maskScreen.Nodes[mask], resolve, transform);
				if (!clip.HasValue)
				{
					continue;
				}
				Rect2 band = clip.GetValueOrDefault();
				rect = Spread(band);
				_maskRects[mask] = rect;
			}
			if (!_lastMaskRects.TryGetValue(mask, out var last) || !(last == rect))
			{
				Paint(item.Node, rect);
			}
		}
		// Promote this pass's rectangles; a mask not measured this pass keeps its older entry.
		foreach (var (key, value) in _maskRects)
		{
			_lastMaskRects[key] = value;
		}
		_maskRects.Clear();
	}

	/// <summary>
	/// Same composition as Clip, but from resolved slide positions and scales plus overrides.
	/// Returns null when either half extent ends up zero or negative.
	/// </summary>
	private static Rect2? LiveClip(UiNode node, Engine_UiElementResolve resolve, IReadOnlyList<float?[]>? transform)
	{
		(Vector2 position, Vector2 scale) = SlidTransform(node, resolve, transform);
		float halfWidth = 50f * scale.X;
		float halfHeight = 50f * scale.Y;
		for (UiNode? parent = node.Parent; parent != null; parent = parent.Parent)
		{
			(Vector2 parentPosition, Vector2 parentScale) = SlidTransform(parent, resolve, transform);
			position = new Vector2(position.X * parentScale.X + parentPosition.X, position.Y * parentScale.Y + parentPosition.Y);
			halfWidth *= Mathf.Abs(parentScale.X);
			halfHeight *= Mathf.Abs(parentScale.Y);
		}
		if (!(halfWidth <= 0f) && !(halfHeight <= 0f))
		{
			return new Rect2(position.X - halfWidth, position.Y - halfHeight, halfWidth * 2f, halfHeight * 2f);
		}
		return null;
	}

	/// <summary>
	/// Builds the node's local transform. Precedence, lowest first: slide values, animated
	/// channels, Shift, transform overrides, then the held position. Root entries and entries
	/// without a valid source are left as they are.
	/// </summary>
	private static void ApplyTransform(Bound bound, Engine_UiElementResolve resolve, IReadOnlyList<float?[]>? transform)
	{
		int source = bound.Source;
		if (bound.IsRoot || source < 0 || source >= resolve.SlidPosition.Length)
		{
			return;
		}
		Transform3D current = bound.Node.Transform;
		Vector3 position = resolve.SlidPosition[source];
		Vector3 scale = resolve.SlidScale[source];
		Vector3 pivot = bound.Pivot;
		Basis? rotation = null;
		// Animated components replace slide components one by one; NaN means that component is not
		// animated.
		if (resolve.Animated != null)
		{
			position = Animate(resolve, source, position, Engine_UiSlidePlayback.Channel.PositionX);
			scale = Animate(resolve, source, scale, Engine_UiSlidePlayback.Channel.ScaleX);
			float pivotX = resolve.AnimatedValue(source, Engine_UiSlidePlayback.Channel.PivotX);
			float pivotY = resolve.AnimatedValue(source, Engine_UiSlidePlayback.Channel.PivotY);
			float pivotZ = resolve.AnimatedValue(source, Engine_UiSlidePlayback.Channel.PivotZ);
			pivot = new Vector3(float.IsNaN(pivotX) ? pivot.X : pivotX, float.IsNaN(pivotY) ? pivot.Y : pivotY, float.IsNaN(pivotZ) ? pivot.Z : Engine_UiSceneBuilder.ToGodotZ(pivotZ));
			float rotationX = resolve.AnimatedValue(source, Engine_UiSlidePlayback.Channel.RotationX);
			float rotationY = resolve.AnimatedValue(source, Engine_UiSlidePlayback.Channel.RotationY);
			float rotationZ = resolve.AnimatedValue(source, Engine_UiSlidePlayback.Channel.RotationZ);
			// Rotation is rebuilt only when some rotation channel is animated, with missing
			// components taken from the element's static rotation and X and Y negated. Otherwise
			// the current basis keeps its rotation.
			if (!float.IsNaN(rotationX) || !float.IsNaN(rotationY) || !float.IsNaN(rotationZ))
			{
				UiNode element = resolve.Node(source);
				rotation = Basis.FromEuler(new Vector3(0f - (float.IsNaN(rotationX) ? element.RotationX : rotationX), 0f - (float.IsNaN(rotationY) ? element.RotationY : rotationY), float.IsNaN(rotationZ) ? element.RotationZ : rotationZ), EulerOrder.Yxz);
			}
		}
		position += bound.Shift;
		Vector3 origin = new Vector3(position.X, position.Y, Engine_UiSceneBuilder.ToGodotZ(position.Z));
		// Override slots: 0 to 2 are position (Shift added), 3 to 5 scale, and 6 an angle about
		// the Z axis; a null or NaN slot is ignored.
		float?[]? overrides = ((transform != null && source < transform.Count) ? transform[source] : null);
		if (overrides != null)
		{
			if (overrides.Length != 0 && overrides[0].HasValue)
			{
				float overrideX = overrides[0].GetValueOrDefault();
				if (!float.IsNaN(overrideX))
				{
					origin.X = overrideX + bound.Shift.X;
				}
			}
			if (overrides.Length > 1 && overrides[1].HasValue)
			{
				float overrideY = overrides[1].GetValueOrDefault();
				if (!float.IsNaN(overrideY))
				{
					origin.Y = overrideY + bound.Shift.Y;
				}
			}
			if (overrides.Length > 2 && overrides[2].HasValue)
			{
				float overrideZ = overrides[2].GetValueOrDefault();
				if (!float.IsNaN(overrideZ))
				{
					origin.Z = Engine_UiSceneBuilder.ToGodotZ(overrideZ + bound.Shift.Z);
				}
			}
			if (overrides.Length > 3 && overrides[3].HasValue)
			{
				float overrideScaleX = overrides[3].GetValueOrDefault();
				if (!float.IsNaN(overrideScaleX))
				{
					scale.X = overrideScaleX;
				}
			}
			if (overrides.Length > 4 && overrides[4].HasValue)
			{
				float overrideScaleY = overrides[4].GetValueOrDefault();
				if (!float.IsNaN(overrideScaleY))
				{
					scale.Y = overrideScaleY;
				}
			}
			if (overrides.Length > 5 && overrides[5].HasValue)
			{
				float overrideScaleZ = overrides[5].GetValueOrDefault();
				if (!float.IsNaN(overrideScaleZ))
				{
					scale.Z = overrideScaleZ;
				}
			}
		}
		// A held position takes priority over everything else for X and Y.
		if (bound.Held.HasValue)
		{
			origin.X = bound.Held.Value.X + bound.Shift.X;
			origin.Y = bound.Held.Value.Y + bound.Shift.Y;
		}
		Basis basis = rotation.GetValueOrDefault(current.Basis);
		// Rescales each basis column to the wanted scale while keeping its direction. A column
		// collapsed by an earlier zero scale is rebuilt from the cross product of the other two,
		// and falls back to the plain axis if that collapses too, so scale can come back from
		// zero.
		for (int i = 0; i < 3; i++)
		{
			float axisScale = i switch
			{
				1 => scale.Y, 
				0 => scale.X, 
				_ => scale.Z, 
			};
			Vector3 column = basis[i];
			if (column.LengthSquared() <= 1E-06f)
			{
				column = basis[(i + 1) % 3].Cross(basis[(i + 2) % 3]);
			}
			basis[i] = ((column.LengthSquared() > 1E-06f) ? (column.Normalized() * axisScale) : (Axis(i) * axisScale));
		}
		// An angle override discards the basis built above and uses a pure rotation about Z with
		// the wanted scale.
		if (overrides != null && overrides.Length > 6 && overrides[6].HasValue)
		{
			float angle = overrides[6].GetValueOrDefault();
			if (!float.IsNaN(angle))
			{
				basis = new Basis(Vector3.Back, angle).Scaled(scale);
			}
		}
		// Subtracting basis * pivot keeps the pivot point at origin: with pivot (10,0,0), scale 2
		// and no rotation, the node's origin sits 20 units left of origin.
		Transform3D next = new Transform3D(basis, origin - basis * pivot);
		// Skips writes that change nothing or would put a non-finite value on the node.
		if (!(next == current) && next.Origin.IsFinite() && basis.X.IsFinite() && basis.Y.IsFinite() && basis.Z.IsFinite())
		{
			bound.Node.Transform = next;
		}
	}

	/// <summary>
	/// Reads channel x and the two channels after it as the X, Y and Z components.
	/// </summary>
	private static Vector3 Animate(Engine_UiElementResolve resolve, int source, Vector3 value, Engine_UiSlidePlayback.Channel x)
	{
		float first = resolve.AnimatedValue(source, x);
		float second = resolve.AnimatedValue(source, x + 1);
		float third = resolve.AnimatedValue(source, x + 2);
		return new Vector3(float.IsNaN(first) ? value.X : first, float.IsNaN(second) ? value.Y : second, float.IsNaN(third) ? value.Z : third);
	}

	/// <summary>
	/// Gives a UI element's 2D position and scale for mask measurement. It uses slide values when
	/// the ordinal is in range and static values otherwise, then applies override slots 0, 1, 3 and
	/// 4. Animated channels, Shift and held positions are not applied.
	/// </summary>
	internal static (Vector2 Position, Vector2 Scale) SlidTransform(UiNode at, Engine_UiElementResolve resolve, IReadOnlyList<float?[]>? transform)
	{
		int ordinal = at.Ordinal;
		Vector2 position = ((ordinal >= 0 && ordinal < resolve.SlidPosition.Length) ? new Vector2(resolve.SlidPosition[ordinal].X, resolve.SlidPosition[ordinal].Y) : new Vector2(at.PositionX, at.PositionY));
		Vector2 scale = ((ordinal >= 0 && ordinal < resolve.SlidScale.Length) ? new Vector2(resolve.SlidScale[ordinal].X, resolve.SlidScale[ordinal].Y) : new Vector2(at.ScaleX, at.ScaleY));
		float?[]? overrides = ((transform != null && ordinal >= 0 && ordinal < transform.Count) ? transform[ordinal] : null);
		if (overrides != null)
		{
			if (overrides.Length != 0 && overrides[0].HasValue)
			{
				float overrideX = overrides[0].GetValueOrDefault();
				if (!float.IsNaN(overrideX))
				{
					position.X = overrideX;
				}
			}
			if (overrides.Length > 1 && overrides[1].HasValue)
			{
				float overrideY = overrides[1].GetValueOrDefault();
				if (!float.IsNaN(overrideY))
				{
					position.Y = overrideY;
				}
			}
			if (overrides.Length > 3 && overrides[3].HasValue)
			{
				float overrideScaleX = overrides[3].GetValueOrDefault();
				if (!float.IsNaN(overrideScaleX))
				{
					scale.X = overrideScaleX;
				}
			}
			if (overrides.Length > 4 && overrides[4].HasValue)
			{
				float overrideScaleY = overrides[4].GetValueOrDefault();
				if (!float.IsNaN(overrideScaleY))
				{
					scale.Y = overrideScaleY;
				}
			}
		}
		return (Position: position, Scale: scale);
	}

	/// <summary>
	/// Unit axis used when a basis column cannot be recovered.
	/// </summary>
	private static Vector3 Axis(int axis)
	{
		return axis switch
		{
			0 => Vector3.Right, 
			1 => Vector3.Up, 
			_ => Vector3.Back, 
		};
	}

	/// <summary>
	/// Per-node binding state; the mutable fields cache what was last written to Godot, so Apply
	/// can skip unchanged work.
	/// </summary>
	private sealed class Bound
	{
		public required Node3D Node { get; init; }

		public MeshInstance3D? Mesh { get; init; }

		public required int Ordinal { get; init; }

		/// <summary>
		/// Ordinal whose resolved state drives this node; -1 hides it.
		/// </summary>
		public int Source { get; set; }

		/// <summary>
		/// Own element position minus the source's, added to the source's position.
		/// </summary>
		public Vector3 Shift { get; set; }

		public required bool IsQuad { get; init; }

		public required bool IsRoot { get; init; }

		public Vector3 Pivot { get; init; }

		public Vector2? Held { get; set; }

		/// <summary>
		/// Texture id last set on the material; 0 before any.
		/// </summary>
		public uint Pictured { get; set; }

		/// <summary>
		/// Last visibility written to the node.
		/// </summary>
		public bool Drawn { get; set; } = true;

		/// <summary>
		/// MaterialsCleared value at the last material check; -1 forces the first check.
		/// </summary>
		public int ClearsSeen { get; set; } = -1;

		/// <summary>
		/// Draw state from the last Apply.
		/// </summary>
		public bool Stated { get; set; } = true;

		/// <summary>
		/// Gate state set by Gate.
		/// </summary>
		public bool Open { get; set; } = true;

		/// <summary>
		/// Opacity last written to the material; -1 when unknown.
		/// </summary>
		public float Faded { get; set; } = -1f;

		/// <summary>
		/// Last non-zero render layer mask, restored when opacity rises again.
		/// </summary>
		public uint ActiveLayers { get; set; } = 1u;
	}
}
