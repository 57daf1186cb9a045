using Environment = Godot.Environment;
namespace Peldelix.Fx;

using Godot;
using Peldelix.Core;
using Peldelix.Lighting;
using System;

/// <summary>Private 3D render of additive particles: own World3D and SubViewport, camera copied from the active 3D view each frame, rendered at half the host's 3D resolution. The copy runs in this node's _Process, which ProcessPriority 900 puts after the control objects this frame.</summary>
public partial class Engine_FxAdditiveLayer : Node {
	/// <summary>Private 3D render layer for additive particles.</summary>
	public const int Layer = 21;
	public const uint LayerMask = 1u << Layer;

	/// <summary>Config key for the additive-glow gain (clamped to 0-64, read when the first view's layer is ready).</summary>
	public const string GainSettingKey = "fx_additive_gain";
	public static float Gain = 1f;

	static Engine_FxAdditiveLayer _current;
	static ulong _activeFrame;

	public const int Views = 2;
	static readonly object Gate = new object();
	static readonly Rid[] _publishedTex = new Rid[Views];
	static readonly Vector2I[] _publishedSize = new Vector2I[Views];
	static readonly ulong[] _publishedGen = new ulong[Views];
	static readonly Rid[] _resolvedTex = new Rid[Views];
	static readonly Vector2I[] _resolvedSize = new Vector2I[Views];
	static readonly ulong[] _resolvedGen = new ulong[Views];
	static readonly Rid[] _resolvedRd = new Rid[Views];
	static readonly bool[] _stale = new bool[Views];
	static readonly bool[] _publishedActive = new bool[Views];

	SubViewport _viewport;
	Camera3D _camera;
	Viewport _host;
	Viewport _windowHost;
	int _view;
	World3D _world;
	Engine_FxAdditiveLayer _second;
	Vector2I _size;
	bool _enabled = true;
	bool _usable;
	Rid _layerRd;
	Vector2I _layerRdSize;

	bool HostAlive => _host != null && GodotObject.IsInstanceValid(_host);

	public static Engine_FxAdditiveLayer Current => _current;

	/// <summary>The layer viewport's private World3D scenario - every additive particle mesh instance must land in it.</summary>
	public static Rid Scenario => _current != null && GodotObject.IsInstanceValid(_current) && _current._viewport != null
		? _current._viewport.World3D.Scenario : default;

	public bool Usable => _usable;
	public Vector2I Size => _size;

	public Image Capture() => _viewport?.GetTexture()?.GetImage();

	/// <summary>The full split recipe is live: the layer is in the tree, enabled and usable, post-fx is enabled, Engine_PostFxRoute.LayersReachScreen holds and a rendering device exists.</summary>
	public static bool Present =>
		_current != null && GodotObject.IsInstanceValid(_current) && _current.IsInsideTree()
		&& _current._enabled && _current._usable
		&& Engine_PostFxParams.Enabled
		&& Engine_PostFxRoute.LayersReachScreen
		&& RenderingServer.GetRenderingDevice() != null;

	/// <summary>Marks this frame as having additive passes; the layer renders only while such a mark is at most one frame old.</summary>
	public static void NotifyActive() => _activeFrame = Engine.GetProcessFrames();

	public static bool IsViewActive(int view) {
		if ((uint)view >= Views) return false;
		lock (Gate) return _publishedActive[view]
			&& _publishedTex[view].IsValid && _publishedSize[view].X > 0 && _publishedSize[view].Y > 0;
	}

	public static bool TrySnapshot(out Rid layer) => TrySnapshot(0, null, out layer);

	public static bool TrySnapshot(int view, out Rid layer) => TrySnapshot(view, null, out layer);

	public static bool TrySnapshot(int view, RenderingDevice rd, out Rid layer) {
		Rid rid; Vector2I size; ulong gen;
		lock (Gate) {
			// The uint cast also rejects negative views.
			if ((uint)view >= Views || !_publishedActive[view]) { layer = default; return false; }
			rid = _publishedTex[view]; size = _publishedSize[view]; gen = _publishedGen[view];
			if (!rid.IsValid || size.X <= 0 || size.Y <= 0) { layer = default; return false; }
		}
		// The lock covers only the copy of the published slot; resolving runs outside it, using
		// this view's resolved slots.
		layer = Engine_RdHealth.ResolveRdOnRenderThread(rid, size, gen,
			ref _resolvedTex[view], ref _resolvedSize[view], ref _resolvedGen[view], ref _resolvedRd[view], rd);
		return layer.IsValid;
	}

	public void SetEnabled(bool on) {
		_enabled = on;
		if (_viewport != null) _viewport.RenderTargetUpdateMode = on ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
		// Passes the switch on to the second view's layer as well.
		if (_second != null && GodotObject.IsInstanceValid(_second)) _second.SetEnabled(on);
	}

	public static void Ensure(Node context) {
		if (_current != null && GodotObject.IsInstanceValid(_current)) return;
		// No RenderingDevice (headless) -> no layer.
		if (RenderingServer.GetRenderingDevice() == null) return;
		var tree = context.GetTree(); if (tree == null) return;
		var host = context.GetViewport() ?? tree.Root; // the layer follows this viewport's visible rect and 3D scaling (the tree root without one)
		// Tree-level: added under the root so it outlives scene switches.
		var node = new Engine_FxAdditiveLayer { Name = "FxAdditiveLayer", _host = host, _windowHost = host };
		// Set before the deferred AddChild, so further Ensure calls before the node enters the
		// tree return early instead of making a second layer.
		_current = node;
		tree.Root.CallDeferred(Node.MethodName.AddChild, node);
	}

	public override void _Ready() {
		_host ??= GetViewport();
		_windowHost ??= _host;
		_viewport = new SubViewport {
			Name = "AdditiveViewport",
			TransparentBg = false, // clear black contributes nothing to ONE/ONE
			RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
			RenderTargetClearMode = SubViewport.ClearMode.Always,
			Msaa3D = Viewport.Msaa.Disabled,
			UseDebanding = false,
			UseHdr2D = true, // white is 1.0: allow super-bright 3D to bloom through the grade
			PositionalShadowAtlasSize = 0, // no lights: no positional shadow atlas
			World3D = _world ?? new World3D(), // the second view shares the first view's world
		};
		// Only the first view reads the setting; the second view shares the static Gain. A stored
		// 100 becomes 64, and a negative value becomes 0.
		if (_view == 0) Gain = Mathf.Clamp(Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), GainSettingKey, 1f), 0f, 64f);
		var environment = new Godot.Environment {
			BackgroundMode = Godot.Environment.BGMode.Color,
			BackgroundColor = new Color(0f, 0f, 0f, 1f),
			TonemapMode = Godot.Environment.ToneMapper.Linear,
			TonemapExposure = 1f,
			AmbientLightSource = Godot.Environment.AmbientSource.Disabled,
			GlowEnabled = false,
		};
		_camera = new Camera3D {
			Name = "AdditiveCamera",
			CullMask = LayerMask | (_view == 1 ? 1u << 28 : 0u), // layer 21 only, plus the second view's private layer
			Environment = environment,
		};
		_viewport.AddChild(_camera);
		AddChild(_viewport);
		_camera.Current = true;
		ProcessPriority = 900; // copy the camera after the control objects advanced their metrics this frame
		Resize();
		_usable = RenderingServer.GetRenderingDevice() != null;
		if (!_usable) GD.Print("[fx] additive layer: the viewport texture has no render-device texture; ONE/ONE particles stay in the scene");
		// Only the first view follows split changes; the immediate call matches the split state at
		// startup.
		if (_view == 0) { Engine_Views.ViewsChanged += FollowViews; FollowViews(); }
	}

	/// <summary>Splitting adds or drops the second view's layer and aims the viewport host; this mirrors every transition.</summary>
	void FollowViews() {
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
		if (Engine_Views.Split && Engine_Views.FirstViewport is { } v1 && GodotObject.IsInstanceValid(v1)
			&& Engine_Views.SecondViewport is { } v2 && GodotObject.IsInstanceValid(v2)) {
			_host = v1;
			if (_second == null || !GodotObject.IsInstanceValid(_second)) {
				_second = new Engine_FxAdditiveLayer {
					Name = "FxAdditiveLayerSecondView", _view = 1,
					_host = v2, _world = _viewport.World3D, _enabled = _enabled,
				};
				AddChild(_second);
			} else _second._host = v2;
		} else {
			// Unsplit, the first view follows the viewport it was created with again.
			_host = _windowHost;
			if (_second != null && GodotObject.IsInstanceValid(_second)) _second.QueueFree();
			_second = null;
			// Fence the dropped view NOW: the child may linger past this point (QueueFree) still publishing its stale viewport texture.
			lock (Gate) { _publishedTex[1] = default; _publishedSize[1] = default; _publishedActive[1] = false; _publishedGen[1]++; }
		}
	}

	Rid ViewportTexRid() => RenderingServer.ViewportGetTexture(_viewport.GetViewportRid());

	/// <summary>Drops a view's published texture after its rid died renderer-side; the next _Process re-fetches the rid.</summary>
	public static void MarkStale(int view) {
		if ((uint)view >= Views) return;
		// Clearing the rid and bumping the generation stops the render thread from sampling the
		// dead texture before the rid is refetched.
		lock (Gate) { _stale[view] = true; _publishedTex[view] = default; _publishedGen[view]++; }
	}

	public override void _ExitTree() {
		if (_current == this) _current = null;
		if (_view == 0) Engine_Views.ViewsChanged -= FollowViews;
		// Clears this view's slot so the render thread stops compositing a texture of a node
		// leaving the tree.
		lock (Gate) { _publishedTex[_view] = default; _publishedSize[_view] = new Vector2I(); _publishedActive[_view] = false; _publishedGen[_view]++; }
	}

	void Resize() {
		if (!HostAlive) return;
		var logical = _host.GetVisibleRect().Size;
		float scale3d = _host.Scaling3DScale > 0f ? _host.Scaling3DScale : 1f;
		// Half of the host's scaled 3D size, rounded up, at least 1 pixel: 1920x1080 at scale 0.75
		// gives 720x405, and an empty visible rect gives 1x1.
		var size = new Vector2I(
			Math.Max((int)MathF.Ceiling(logical.X * scale3d * 0.5f), 1),
			Math.Max((int)MathF.Ceiling(logical.Y * scale3d * 0.5f), 1));
		if (size == _size) return;
		_size = size;
		_viewport.Size = size;
		_layerRd = ViewportTexRid();
		_layerRdSize = _layerRd.IsValid ? size : default;
		// The new rid is published but not yet marked active; the next active _Process confirms
		// it. The generation bump makes the render thread drop its resolved copy.
		lock (Gate) { _publishedTex[_view] = _layerRd; _publishedSize[_view] = size; _publishedActive[_view] = false; _publishedGen[_view]++; }
	}

	public override void _Process(double delta) {
		using var phase = Engine_FramePhases.Measure("fxadditivelayer");
		if (!HostAlive) return; // a freed host parks the layer until a new host is assigned
		Resize();
		var source = _host.GetCamera3D();
		if (source == null) return;
		if ((source.CullMask & LayerMask) != 0) source.CullMask &= ~LayerMask; // belt: keep layer-21 instances out of the main scene's output
		// Active only while NotifyActive ran this frame or the previous one (difference 0 or 1);
		// otherwise the viewport stops updating.
		bool active = _enabled && Engine_PostFxRoute.LayersReachScreen && Engine.GetProcessFrames() - _activeFrame <= 1;
		_viewport.RenderTargetUpdateMode = active ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
		var published = new Rid();
		var publishedSize = new Vector2I();
		bool rebuilt = false;
		if (active) {
			_camera.GlobalTransform = source.GlobalTransform;
			_camera.Projection = source.Projection;
			_camera.Fov = source.Fov;
			_camera.Size = source.Size;
			_camera.Near = source.Near;
			_camera.Far = source.Far;
			_camera.KeepAspect = source.KeepAspect;
			_camera.HOffset = source.HOffset;
			_camera.VOffset = source.VOffset;
			publishedSize = _viewport.Size; // resize commits before the rid so the render thread never samples a stale rid against the new size
			bool stale;
			lock (Gate) {
				stale = _stale[_view]; _stale[_view] = false;
			}
			// Refetch the rid when the render side flagged it dead, when none is held, or when the
			// viewport size moved since it was fetched. Only a successful refetch counts as a
			// rebuild.
			if (stale || !_layerRd.IsValid || publishedSize != _layerRdSize) {
				_layerRd = ViewportTexRid();
				_layerRdSize = publishedSize;
				rebuilt = _layerRd.IsValid;
			}
			published = _layerRd;
			// Usable reflects whether the last active frame obtained a valid rid.
			_usable = published.IsValid;
		}
		lock (Gate) {
			_publishedTex[_view] = published;
			_publishedSize[_view] = publishedSize;
			// An inactive frame publishes a default rid and zero size, so IsViewActive and
			// TrySnapshot report nothing for this view until it renders again.
			_publishedActive[_view] = active && published.IsValid;
			// The generation is bumped only on a rebuild, so the render thread keeps its resolved
			// texture across frames until the rid really changes.
			if (rebuilt) _publishedGen[_view]++;
		}
	}
}
