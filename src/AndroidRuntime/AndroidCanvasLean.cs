using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Ui;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// On Android a sibling UI layer that eats input always follows the touch
/// controls in the draw order, whatever their layer numbers, so the buttons
/// come out underneath it and cannot be used. Either the layout is rendered
/// at the screen's size - one texel per physical pixel, the cost - or the
/// extra layer is cheap enough to move into the touch controls' own pass.
///
/// This node watches the tree while the touch controls are shown. The
/// decision is per frame: the public game board, the published information
/// screen, a keyboard page and anything else stacked between the touch
/// controls and that layer put the buttons back on their own layer, in front
/// or behind whatever that layer shows there.
/// </summary>
public partial class AndroidCanvasLean : Node
{
	public Control Touch { get; set; }

	/// The layer to share with. Looked up when it is used, not held.
	public Func<CanvasLayer> Target { get; set; }

	readonly HashSet<CanvasLayer> _layers = new HashSet<CanvasLayer>();
	readonly List<Engine_CanvasLean.OtherLayer> _others = new List<Engine_CanvasLean.OtherLayer>();

	bool _watching;
	bool _connected;

	// The layer whose pass the buttons were drawn into, for unsharing and for
	// noticing one that is freed behind its back.
	CanvasLayer _sharedWith;

	public override void _EnterTree()
	{
		// Subscribed to directly, not as a child of _Gameplay or _Game_Engine,
		// so the order between this and those is not a question. They draw and
		// write what they think, this reads it before the frame.
		if (!_connected)
		{
			RenderingServer.FramePreDraw += BeforeDraw;
			_connected = true;
		}
	}

	public override void _ExitTree()
	{
		if (_connected)
		{
			RenderingServer.FramePreDraw -= BeforeDraw;
			_connected = false;
		}
		Watch(false);
		Unshare("exiting");
	}

	void BeforeDraw()
	{
		if (!IsInsideTree())
		{
			return;
		}
		if (!Engine_CanvasLean.Enabled)
		{
			Watch(false);
			Unshare(null);
			return;
		}
		// The public game while it has the board and is not the watcher's own
		// (_Gameplay is paused then, but its canvases keep being drawn). The
		// API overlay and the information screen are that game's own nodes, so
		// judging the node instead would leave the buttons underneath them.
		if (Engine_TitleGame.Active.InteractionBoardUp)
		{
			Watch(false);
			Unshare("pub game board");
			return;
		}
		Watch(true);

		var why = Blocking(out var target);
		if (why != null || target == null)
		{
			Unshare(why ?? "no UI layer");
			return;
		}
		Share(target);
	}

	/// Null if the buttons' layer can be moved onto the UI layer's canvas, or
	/// why not - a layer that is neither in between nor an in-between layer
	/// that hides the buttons, which is checked for every frame rather than
	/// once, so it covers the layer that opens a API (visible only when used).
	string Blocking(out CanvasLayer target)
	{
		target = Target?.Invoke();
		var touch = Touch;
		if (touch == null || !GodotObject.IsInstanceValid(touch) || !touch.IsInsideTree())
		{
			return "no touch controls";
		}
		// The buttons' canvas is moved as a whole, so the touch control must be a direct child of
		// a CanvasLayer.
		if (touch.GetParent() is not CanvasLayer touchLayer || target == null || !GodotObject.IsInstanceValid(target) || !target.IsInsideTree())
		{
			return "no UI layer";
		}
		var viewport = Into(touchLayer);
		// A canvas item can only be parented to a canvas in the same viewport, so both layers must
		// resolve to one.
		if (viewport == null || Into(target) != viewport)
		{
			return "viewport";
		}
		// Finalized at share time rather than decided by a number: the follow
		// flags, the visibility (which goes through the parent chain) and the
		// transform (which moves the buttons, not their canvas).
		if (!target.Visible || target.Transform != touchLayer.Transform
			|| target.FollowViewportEnabled || touchLayer.FollowViewportEnabled
			|| touch.TopLevel)
		{
			return "layer state";
		}
		// Not the touch controls' parent: an in-between layer that is visible
		// is checked every frame - for instance the API overlay, that the launcher
		// opens only between two frames and closes before the next. The same
		// layer number can be several nodes, they are merged on its value, not
		// on the number.
		_others.Clear();
		// Layers are only ever added by the node-added handler, so freed ones stay in the set
		// until pruned here, before any of them is touched.
		_layers.RemoveWhere(layer => !GodotObject.IsInstanceValid(layer));
		foreach (var layer in _layers)
		{
			if (layer == touchLayer || layer == target || !layer.IsInsideTree()
				|| Into(layer) != viewport)
			{
				continue;
			}
			var value = layer.Layer;
			// Only layers with a value from the target's through the touch layer's, inclusive, can
			// come between. A hidden layer or one that draws nothing is ignored.
			if (value < target.Layer || value > touchLayer.Layer || !layer.Visible || !Shows(layer))
			{
				continue;
			}
			_others.Add(new Engine_CanvasLean.OtherLayer(layer.Name, value, true));
		}
		return Engine_CanvasLean.FirstBetween(target.Layer, touchLayer.Layer, _others);
	}

	static Viewport Into(CanvasLayer layer)
	{
		return layer.CustomViewport is Viewport custom && GodotObject.IsInstanceValid(custom)
			? custom
			: layer.GetViewport();
	}

	/// A visible CanvasItem somewhere under the node, through any control - a
	/// dialog shows nothing of itself but its buttons and picker.
	static bool Shows(Node node)
	{
		for (var i = 0; i < node.GetChildCount(); i++)
		{
			var child = node.GetChild(i);
			// A child that is not a CanvasItem is descended into, unless it is a Viewport or
			// CanvasLayer, which draws on its own canvas. A hidden CanvasItem is skipped along
			// with everything under it.
			if (child is not CanvasItem item)
			{
				if (child is Viewport or CanvasLayer)
				{
					continue;
				}
			}
			else
			{
				if (!item.Visible)
				{
					continue;
				}
				return true;
			}
			if (Shows(child))
			{
				return true;
			}
		}
		return false;
	}

	void Share(CanvasLayer target)
	{
		var touch = Touch;
		if (touch == null)
		{
			return;
		}
		var item = touch.GetCanvasItem();
		// The parent and z index are set again on every frame the share holds. Any change made to
		// them elsewhere is overwritten before drawing. Only the handlers and the log wait for a
		// change of target.
		RenderingServer.CanvasItemSetParent(item, target.GetCanvas());
		// Above the UI layer's own drawing, with room below for the deferred
		// top-level drawing the rendering server's command writing adds under
		// a canvas item. The touch layer's value, which no longer has a canvas
		// of its own to order the buttons, is left as it is.
		RenderingServer.CanvasItemSetZIndex(item, 4096);
		if (_sharedWith != target)
		{
			// The touch node's exit handler is attached only on the first share. Switching from
			// one target to another moves just the target's handler, and Unshare detaches both.
			if (_sharedWith == null)
			{
				// Not the UI layer's: freed in the ordinary unload order, which is
				// unknown.
				touch.TreeExiting += OnTouchExiting;
			}
			else if (GodotObject.IsInstanceValid(_sharedWith))
			{
				_sharedWith.TreeExiting -= OnTargetExiting;
			}
			target.TreeExiting += OnTargetExiting;
			_sharedWith = target;
			GD.Print($"[canvas-lean] touch controls drawn in {target.Name}'s pass");
		}
		Engine_CanvasLean.SharedInto = target.Name;
		Engine_CanvasLean.SharedFrom = touch.GetParent()?.Name;
		Engine_CanvasLean.Blocker = null;
	}

	void Unshare(string why)
	{
		// The status is cleared even when nothing was shared, so Blocker always gives this frame's
		// reason.
		Engine_CanvasLean.SharedInto = null;
		Engine_CanvasLean.SharedFrom = null;
		Engine_CanvasLean.Blocker = why;
		if (_sharedWith == null)
		{
			return;
		}
		if (GodotObject.IsInstanceValid(_sharedWith))
		{
			_sharedWith.TreeExiting -= OnTargetExiting;
		}
		_sharedWith = null;
		var touch = Touch;
		if (touch != null && GodotObject.IsInstanceValid(touch))
		{
			touch.TreeExiting -= OnTouchExiting;
			var item = touch.GetCanvasItem();
			// The z index is restored before the item is reparented, so the buttons never sit on
			// their own canvas with the 4096 meant for the shared one.
			RenderingServer.CanvasItemSetZIndex(item, touch.ZIndex);
			// An exiting touch node pulls its items out of the server's tree first.
			if (touch.IsInsideTree())
			{
				RenderingServer.CanvasItemSetParent(item, touch.GetCanvas());
			}
		}
		GD.Print($"[canvas-lean] touch controls on their own layer ({why ?? "off"})");
	}

	void OnTargetExiting()
	{
		Unshare("UI layer left");
	}

	void OnTouchExiting()
	{
		Unshare("touch controls left");
	}

	void Watch(bool on)
	{
		// Repeated calls with the same state do nothing. Outside the tree there is no SceneTree to
		// subscribe to.
		if (on == _watching || !IsInsideTree())
		{
			return;
		}
		_watching = on;
		var tree = GetTree();
		// Turning on rebuilds the set from a full scan, and turning off drops it, so it is never
		// stale across a pause in watching.
		_layers.Clear();
		if (!on)
		{
			tree.NodeAdded -= OnNodeAdded;
			return;
		}
		tree.NodeAdded += OnNodeAdded;
		foreach (var found in tree.Root.FindChildren("*", "CanvasLayer", true, false))
		{
			if (found is CanvasLayer layer)
			{
				_layers.Add(layer);
			}
		}
	}

	void OnNodeAdded(Node node)
	{
		if (node is CanvasLayer layer)
		{
			_layers.Add(layer);
		}
	}
}

/// <summary>
/// The 2D stretch the above reduces the layout size to, factored out of the
/// Godot Window so the threshold can be tested. On an Android device
/// measured: the screen is matched under a mobile's own zoom, the layout
/// area at less than it - by 4:3's 800 both in landscape, by 19:9's 448.57
/// only in portrait, which still scales by 1.15 in landscape, nothing near
/// MinStretch - so only the reduction an Android device configures applies.
/// </summary>
public static class AndroidCanvasResolution
{
	public const string Key = "android_canvas_layout_size";
	public const float MinStretch = 1.05f;

	static Window.ContentScaleModeEnum? _original;

	/// The smaller of the two ratios a viewport scales by under a 'viewport'
	/// content scale: both, so the whole layout fits and with its shape kept.
	public static float Stretch(Vector2I window, Vector2 layout)
	{
		// A zero or negative size gives 1, which is below MinStretch, so Applies is then false.
		if (window.X <= 0 || window.Y <= 0 || layout.X <= 0 || layout.Y <= 0)
		{
			return 1f;
		}
		// Example: a 2400x1080 window and a 1600x900 layout give min(1.5, 1.2) = 1.2.
		return MathF.Min(window.X / layout.X, window.Y / layout.Y);
	}

	/// <summary>
	/// Whether the 2D layout is rendered at the layout size stretched to the
	/// screen - only on an Android device configured to reduce it on a screen
	/// that this launcher can match anyway, so that every other next render
	/// size keeps the launcher's own 2D rendering and buttons - rather than at
	/// the screen's size.
	/// </summary>
	public static bool Applies(bool enabled, float stretch)
	{
		// The threshold is inclusive: 1.05 applies and 1.04 does not.
		return enabled && stretch >= MinStretch;
	}

	/// The factor the link comes into the world by: the same as its canvas
	/// when 2D is rendered at that size, smaller by the stretch when the
	/// canvas is stretched - so a link's own size is kept on the device.
	public static float WorldScale(float scale, float stretch, bool applies)
	{
		// Example: a scale of 0.5 with a stretch of 1.2 gives 0.6. A scale of 0.9 gives 1.08,
		// which is capped at 1.
		return applies ? MathF.Min(1f, scale * stretch) : scale;
	}

	/// The size the 2D layers are rendered into: the window itself, or the
	/// layout reduced to whole pixels - under a upscaled Android device the
	/// window then comes out exactly as large again, the same bit pattern as
	/// the fractional scale would have drawn on its own quick.
	public static Vector2I RenderedSize(Vector2I window, Vector2 layout, bool applies)
	{
		// Rounded to whole pixels and at least 1, for example 1599.6 becomes 1600.
		return applies
			? new Vector2I(Math.Max(1, (int)MathF.Round(layout.X)), Math.Max(1, (int)MathF.Round(layout.Y)))
			: window;
	}

	/// Sets the window's content scale to 'viewport' while Applies holds and
	/// back to the mode it had otherwise, logging only when that changes.
	internal static bool Apply(Window root, bool enabled, out float stretch, out Vector2I rendered)
	{
		var layout = root.GetVisibleRect().Size;
		stretch = Stretch(root.Size, layout);
		var applies = Applies(enabled, stretch);
		rendered = RenderedSize(root.Size, layout, applies);
		if (root.ContentScaleMode != Window.ContentScaleModeEnum.Viewport)
		{
			// Only a mode other than Viewport is remembered. Viewport is the mode this sets, so
			// the mode to go back to survives while Applies holds. A window that already started
			// in Viewport leaves this null, and CanvasItems is used instead.
			_original = root.ContentScaleMode;
		}
		var mode = applies
			? Window.ContentScaleModeEnum.Viewport
			: _original ?? Window.ContentScaleModeEnum.CanvasItems;
		if (root.ContentScaleMode != mode)
		{
			root.ContentScaleMode = mode;
			GD.Print(applies
				? $"[android] 2D at the layout size {rendered.X}x{rendered.Y}, stretched {stretch:0.00}x to the screen {root.Size.X}x{root.Size.Y}"
				: $"[android] 2D at the screen's size {root.Size.X}x{root.Size.Y}");
		}
		return applies;
	}
}
