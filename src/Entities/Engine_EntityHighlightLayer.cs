/*
 * Renders highlighted entities into an offscreen viewport at half the host's scaled 3D resolution,
 * through a camera that copies the game camera each frame and sees only highlight layer 18 (plus
 * layer 28 for the second view). Each frame, _Process gathers up to eight slot targets (colour
 * plus world bounds). It then publishes the viewport texture, size, width scale and targets into
 * static per-view arrays guarded by Gate. Readers call TrySnapshot, which copies that state under
 * the lock and then resolves the texture through Engine_RdHealth, keyed by a per-view generation
 * counter. That counter is bumped whenever the published texture is cleared or replaced. Ensure
 * creates the single main instance, and that instance follows split-screen changes by creating or
 * freeing a child instance for view 1.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Godot;
using Peldelix.Core;
using Peldelix.Lighting;
using Environment = Godot.Environment;

namespace Peldelix.Entities;

public partial class Engine_EntityHighlightLayer
        : Node
{
        /// <summary>
        /// One highlight slot: Present marks a filled slot, Colour carries RGB from the entity's
        /// word plus a distance-faded alpha, and Min/Max are the corners of its world-space
        /// bounding box.
        /// </summary>
        public readonly record struct Target(
                bool Present,
                Vector4 Colour,
                Vector3 Min,
                Vector3 Max)
        {
        }

        /// <summary>
        /// Highlight geometry lives on render layer 18; _Process strips this bit from the game
        /// camera, and TryBounds ignores meshes on it when measuring bounds.
        /// </summary>
        public const int Layer = 18; public const uint LayerMask = 1u << Layer;
        /// <summary>
        /// Entity slots 1..8 map to array indices 0..7.
        /// </summary>
        public const int Slots = 8;
        /// <summary>
        /// Alpha is 1 - 0.02 * distance to the camera, floored at 0.1: at 20 units it is 0.6, and
        /// from 45 units outward it stays at 0.1.
        /// </summary>
        private const float AlphaPerUnit = 0.02f;
        private const float AlphaFloor = 0.1f;
        /// <summary>
        /// Holds the last positive width requested by the active title game; while it is still 0,
        /// WidthScale is fed 1 instead.
        /// </summary>
        public static int WidthTexels { get; private set; } = 0;

        /// <summary>
        /// View 0 is the main (or left split) view, view 1 the right split view; Gate guards every
        /// static per-view array, which the process loop writes and TrySnapshot reads.
        /// </summary>
        public const int Views = 2;
        private static readonly object Gate = new object();

        public bool Usable
        {
                get { return _usable; }
        }

        public Vector2I Size
        {
                get { return _size; }
        }

        public static Engine_EntityHighlightLayer Current
        {
                get { return _current; }
        }

        /// <summary>
        /// Set by Ensure before the node is even in the tree, and cleared in _ExitTree.
        /// </summary>
        private static Engine_EntityHighlightLayer _current;
        /// <summary>
        /// Published texture RID, size and generation are what consumers copy; the generation only
        /// grows, so any change tells the resolver its cached result is outdated.
        /// </summary>
        private static readonly Rid[] _publishedTex = new Rid[Views];
        private static readonly Vector2I[] _publishedSize = new Vector2I[Views];
        private static readonly ulong[] _publishedGen = new ulong[Views];
        /// <summary>
        /// Per-view resolver caches, passed by reference to Engine_RdHealth and updated there,
        /// never by this class directly.
        /// </summary>
        private static readonly Rid[] _resolvedTex = new Rid[Views];
        private static readonly Vector2I[] _resolvedSize = new Vector2I[Views];
        private static readonly ulong[] _resolvedGen = new ulong[Views];
        private static readonly Rid[] _resolvedRd = new Rid[Views];
        /// <summary>
        /// Set by MarkStale and consumed by the next lit frame of that view, which forces the
        /// texture RID to be fetched again.
        /// </summary>
        private static readonly bool[] _stale = new bool[Views];
        /// <summary>
        /// Per-instance scratch targets, cleared and refilled every frame before being copied into
        /// _published.
        /// </summary>
        private readonly Target[] _targets = new Target[Slots];

        private SubViewport _viewport;
        private Camera3D _camera;
        /// <summary>
        /// _host is the viewport whose world, size and camera are mirrored; _windowHost keeps the
        /// original so it can be restored when split-screen ends.
        /// </summary>
        private Viewport _host;
        private Viewport _windowHost;
        private int _view;
        /// <summary>
        /// Child instance for view 1, created and owned by the view-0 instance while the screen is
        /// split.
        /// </summary>
        private Engine_EntityHighlightLayer _second;
        private Vector2I _size;
        private bool _enabled = true;
        private bool _usable;
        /// <summary>
        /// Cached texture RID of the highlight viewport and the size at which it was fetched; a
        /// size mismatch triggers a re-fetch.
        /// </summary>
        private Rid _layerRd;
        private Vector2I _layerRdSize;
        private static readonly bool[] _publishedActive = new bool[Views];
        private static readonly float[] _publishedScale = { 1f, 1f };
        private static readonly Target[][] _published = { new Target[Slots], new Target[Slots] };

        private bool HostAlive
        {
                get
                {
                        return _host != null && GodotObject.IsInstanceValid(_host);
                }
        }

        /// <summary>
        /// True only when the current instance is live, in the tree, enabled and usable. If
        /// post-processing is off or layers don't reach the screen, only the Android composite path
        /// keeps it present, and a rendering device is required in every case.
        /// </summary>
        public static bool Present
        {
                get
                {
                        if (_current == null || !GodotObject.IsInstanceValid(_current) || !_current.IsInsideTree() ||
                                                !_current._enabled || !_current._usable)
                        {
                                return false;
                        }

                        if (!Engine_PostFxParams.Enabled || !Engine_PostFxRoute.LayersReachScreen)
                        {
                                if (!PhoneComposites)
                                {
                                        return false;
                                }
                        }

                        return RenderingServer.GetRenderingDevice() != null;
                }
        }

        private static bool PhoneComposites
        {
                get { return Engine_Platform.IsAndroid && Engine_MobileHighlight.Composites; }
        }

        /// <summary>
        /// Out-of-range view indices report inactive rather than throwing.
        /// </summary>
        public static bool IsViewActive(int view)
        {
                if (view < 0 || view >= Views)
                {
                        return false;
                }

                lock (Gate) { return _publishedActive[view]; }
        }

        /// <summary>
        /// Shorthand for view 0 with no explicit rendering device.
        /// </summary>
        public static bool TrySnapshot(out Rid layer, out float scale, Target[] targets)
        {
                return TrySnapshot(0, null, out layer, out scale, targets);
        }

        public static bool TrySnapshot(int view, out Rid layer, out float scale, Target[] targets)
        {
                return TrySnapshot(view, null, out layer, out scale, targets);
        }

        /// <summary>
        /// Copies the published state under Gate and does the texture resolution outside the lock.
        /// On every failure path layer is default, scale is 1 and the first Slots entries of
        /// targets are cleared, so targets must hold at least eight entries.
        /// </summary>
        public static bool TrySnapshot(int view, RenderingDevice rd, out Rid layer, out float scale,
                                                        Target[] targets)
        {
                Rid texture;
                Vector2I size;
                ulong gen;
                lock (Gate)
                {
                        if (view < 0 || view >= Views || !_publishedActive[view])
                        {
                                layer = default;
                                scale = 1f;
                                Array.Clear(targets, 0, Slots);
                                return false;
                        }

                        texture = _publishedTex[view];
                        size = _publishedSize[view];
                        gen = _publishedGen[view];
                        scale = _publishedScale[view];
                        // The texture is default after MarkStale, _ExitTree, a split ending or an
                        // unlit frame, so this guards the window before the next publish.
                        if (!texture.IsValid || size.X <= 0 || size.Y <= 0)
                        {
                                layer = default;
                                scale = 1f;
                                Array.Clear(targets, 0, Slots);
                                return false;
                        }

                        Array.Copy(_published[view], targets, Slots);
                }

                layer = Engine_RdHealth.ResolveRdOnRenderThread(
                                                        texture, size, gen,
                                                        ref _resolvedTex[view], ref _resolvedSize[view],
                                                        ref _resolvedGen[view], ref _resolvedRd[view], rd);
                // A texture that cannot be resolved also drops the targets, so callers never see
                // targets without a usable layer.
                if (!layer.IsValid)
                {
                        Array.Clear(targets, 0, Slots);
                        return false;
                }

                return true;
        }

        /// <summary>
        /// Pauses or resumes viewport rendering and passes the setting on to the second-view
        /// instance; _Process recomputes the update mode every frame from the same flag.
        /// </summary>
        public void SetEnabled(bool on)
        {
                _enabled = on;
                if (_viewport != null)
                {
                        _viewport.RenderTargetUpdateMode = on ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
                }
                if (_second != null && GodotObject.IsInstanceValid(_second)) { _second.SetEnabled(on); }
        }

        /// <summary>
        /// Returns null when the viewport has not been built yet.
        /// </summary>
        public Image Capture()
        {
                return _viewport?.GetTexture()?.GetImage();
        }

        /// <summary>
        /// Creates at most one main instance: it exits early if one exists, if there is no
        /// rendering device, or if the context has no tree. _current is assigned before the
        /// deferred AddChild, so repeated calls in the same frame don't create duplicates.
        /// </summary>
        public static void Ensure(Node context)
        {
                if (_current != null && GodotObject.IsInstanceValid(_current))
                {
                        return;
                }
                if (RenderingServer.GetRenderingDevice() == null)
                {
                        return;
                }
                SceneTree tree = context.GetTree();
                if (tree == null)
                {
                        return;
                }
                Viewport window = context.GetViewport() ?? tree.Root;

                Engine_EntityHighlightLayer layer = new Engine_EntityHighlightLayer
                {
                        Name = "EntityHighlightLayer",
                        _host = window,
                        _windowHost = window,
                };

                _current = layer;
                tree.Root.CallDeferred(Node.MethodName.AddChild, layer);
        }

        /// <summary>
        /// Second-view instances arrive with _host already set by FollowViews; otherwise the node's
        /// own viewport is the host, and it also becomes the fallback window host.
        /// </summary>
        public override void _Ready()
        {
                if (_host == null)
                {
                        _host = GetViewport();
                }
                if (_windowHost == null)
                {
                        _windowHost = _host;
                }

                // Shares the host's World3D so the same entities are visible, and renders on an
                // opaque black background without MSAA or positional shadows.
                _viewport = new SubViewport
                {
                        Name = "HighlightViewport",
                        TransparentBg = false,
                        RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
                        RenderTargetClearMode = SubViewport.ClearMode.Always,
                        Msaa3D = Viewport.Msaa.Disabled,
                        UseDebanding = false,
                        UseHdr2D = true,
                        PositionalShadowAtlasSize = 0,
                        World3D = _host.World3D,
                };

                // Linear tonemapping at exposure 1 with no ambient light or glow keeps the
                // rendered colours from being reshaped by scene lighting or curves.
                Godot.Environment env = new Godot.Environment
                {
                        BackgroundMode = Godot.Environment.BGMode.Color,
                        BackgroundColor = new Color(0f, 0f, 0f, 1f),
                        TonemapMode = Godot.Environment.ToneMapper.Linear,
                        TonemapExposure = 1f,
                        AmbientLightSource = Godot.Environment.AmbientSource.Disabled,
                        GlowEnabled = false,
                };

                // View 1's camera also sees layer 28 in addition to the highlight layer.
                _camera = new Camera3D
                {
                        Name = "HighlightCamera",
                        CullMask = LayerMask | (_view == 1 ? 1u << 28 : 0u),
                        Environment = env,
                };
                _viewport.AddChild(_camera);

                AddChild(_viewport);
                _camera.Current = true;

                // A high process priority runs this after default-priority nodes, so the copied
                // camera transform matches the one set earlier in the same frame.
                ProcessPriority = 850;

                Resize();
                // The viewport is sized before usability is judged; the flag is refreshed each lit
                // frame from the fetched texture.
                _usable = RenderingServer.GetRenderingDevice() != null;
                if (!_usable)
                {
                        GD.Print("[highlight] layer: the viewport texture has no render-device texture; the targeting glow stays off");
                }

                // Only the main instance tracks split-screen changes, because it is the one that
                // spawns and frees view 1.
                if (_view == 0)
                {
                        Engine_Views.ViewsChanged += FollowViews;
                        FollowViews();
                }
        }

        /// <summary>
        /// While the screen is split with both viewports valid, view 0 follows the left one and
        /// view 1 the right one, created or retargeted. Otherwise view 0 returns to the window,
        /// view 1 is freed, and its published state is cleared with a generation bump so consumers
        /// drop cached resolutions.
        /// </summary>
        private void FollowViews()
        {
                if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
                {
                        return;
                }

                if (Engine_Views.Split)
                {
                        SubViewport left = Engine_Views.FirstViewport;
                        if (left != null && GodotObject.IsInstanceValid(left))
                        {
                                SubViewport right = Engine_Views.SecondViewport;
                                if (right != null && GodotObject.IsInstanceValid(right))
                                {
                                        _host = left;
                                        if (_second == null || !GodotObject.IsInstanceValid(_second))
                                        {
                                                _second = new Engine_EntityHighlightLayer
                                                {
                                                        Name = "EntityHighlightLayerSecondView",
                                                        _view = 1,
                                                        _host = right,
                                                        _enabled = _enabled,
                                                };
                                                AddChild(_second);
                                        }
                                        else
                                        {
                                                _second._host = right;
                                        }
                                        return;
                                }
                        }
                }

                _host = _windowHost;
                if (_second != null && GodotObject.IsInstanceValid(_second))
                {
                        _second.QueueFree();
                }
                _second = null;
                lock (Gate)
                {
                        _publishedTex[1] = default;
                        _publishedSize[1] = default;
                        _publishedActive[1] = false;
                        _publishedGen[1]++;
                }
        }

        private Rid ViewportTexRid()
        {
                return RenderingServer.ViewportGetTexture(_viewport.GetViewportRid());
        }

        /// <summary>
        /// Clears and deactivates the view's published texture and bumps its generation; the next
        /// lit _Process fetches the RID again and republishes.
        /// </summary>
        public static void MarkStale(int view)
        {
                if (view < 0 || view >= Views)
                {
                        return;
                }
                lock (Gate)
                {
                        _stale[view] = true;
                        _publishedTex[view] = default;
                        _publishedActive[view] = false;
                        _publishedGen[view]++;
                }
        }

        /// <summary>
        /// Withdraws this view's published texture so TrySnapshot stops returning it once the node
        /// leaves the tree.
        /// </summary>
        public override void _ExitTree()
        {
                if (_current == this)
                {
                        _current = null;
                }
                if (_view == 0)
                {
                        Engine_Views.ViewsChanged -= FollowViews;
                }
                lock (Gate)
                {
                        _publishedTex[_view] = default;
                        _publishedSize[_view] = default;
                        _publishedActive[_view] = false;
                        _publishedGen[_view]++;
                }
        }

        /// <summary>
        /// Sizes the viewport to half the host's visible rect after 3D scaling: a 1920x1080 host at
        /// 0.75 gives 1440x810, then 720x405, with each side at least 1. Only on a change does it
        /// fetch the RID again and publish it as inactive with a new generation.
        /// </summary>
        private void Resize()
        {
                if (!HostAlive)
                {
                        return;
                }
                Vector2 rect = _host.GetVisibleRect().Size;
                float scaling = _host.Scaling3DScale > 0f ? _host.Scaling3DScale : 1f;
                Vector2I size = new Vector2I(Math.Max((int)(rect.X * scaling) / 2, 1), Math.Max((int)(rect.Y * scaling) / 2, 1));
                if (size == _size)
                {
                        return;
                }

                _size = size;
                _viewport.Size = size;
                _layerRd = ViewportTexRid();
                _layerRdSize = _layerRd.IsValid ? size : default;
                lock (Gate)
                {
                        _publishedTex[_view] = _layerRd;
                        _publishedSize[_view] = size;
                        _publishedActive[_view] = false;
                        _publishedGen[_view]++;
                }
        }

        /// <summary>
        /// Each frame resizes, strips the highlight layer from the game camera, and gathers
        /// targets. When anything is lit it aligns the highlight camera and refreshes the texture
        /// RID if needed, then publishes everything under Gate and hands the result to the mobile
        /// path.
        /// </summary>
        public override void _Process(double delta)
        {
                using (Engine_FramePhases.Scope _phase = Engine_FramePhases.Measure("entityhighlightlayer"))
                {
                        if (!HostAlive)
                        {
                                return;
                        }
                        Resize();

                        Camera3D gameCamera = _host.GetCamera3D();
                        if (gameCamera == null)
                        {
                                return;
                        }

                        // Keeps highlight-only geometry out of the main game image.
                        if ((gameCamera.CullMask & LayerMask) != 0)
                        {
                                gameCamera.CullMask &= ~LayerMask;
                        }

                        Array.Clear(_targets);
                        // Lit requires the layer to be enabled, a route to the screen (post-fx or
                        // phone composites), and at least one gathered target; otherwise the
                        // viewport stops rendering.
                        bool lit = _enabled && (Engine_PostFxRoute.LayersReachScreen || PhoneComposites) &&
                                                Gather(gameCamera.GlobalPosition, _targets);
                        _viewport.RenderTargetUpdateMode = lit ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
                        if (lit)
                        {
                                int requestedWidth = Engine_TitleGame.Active.HighlightWidthTexels;
                                if (requestedWidth > 0)
                                {
                                        WidthTexels = requestedWidth;
                                }
                        }

                        float scale = WidthScale(WidthTexels > 0 ? WidthTexels : 1);

                        Rid published = default;
                        Vector2I publishedSize = default;
                        bool republish = false;
                        if (lit)
                        {
                                // Copying every projection parameter makes the highlight pixels
                                // line up with the game view.
                                _camera.GlobalTransform = gameCamera.GlobalTransform;
                                _camera.Projection = gameCamera.Projection;
                                _camera.Fov = gameCamera.Fov;
                                _camera.Size = gameCamera.Size;
                                _camera.Near = gameCamera.Near;
                                _camera.Far = gameCamera.Far;
                                _camera.KeepAspect = gameCamera.KeepAspect;
                                _camera.HOffset = gameCamera.HOffset;
                                _camera.VOffset = gameCamera.VOffset;

                                publishedSize = _viewport.Size;
                                bool refresh;
                                lock (Gate)
                                {
                                        refresh = _stale[_view];
                                        _stale[_view] = false;
                                }
                                // The RID is fetched again when the view was marked stale, the
                                // cache is invalid, or the size changed; the generation is bumped
                                // only if the new RID is valid.
                                if (refresh || !_layerRd.IsValid || publishedSize != _layerRdSize)
                                {
                                        _layerRd = ViewportTexRid();
                                        _layerRdSize = publishedSize;
                                        republish = _layerRd.IsValid;
                                }
                                published = _layerRd;
                                _usable = published.IsValid;
                        }

                        // Publishing also happens on unlit frames, leaving a default texture and
                        // size and an inactive flag.
                        lock (Gate)
                        {
                                _publishedTex[_view] = published;
                                _publishedSize[_view] = publishedSize;
                                _publishedScale[_view] = scale;
                                Array.Copy(_targets, _published[_view], Slots);
                                _publishedActive[_view] = lit && published.IsValid;
                                if (republish)
                                {
                                        _publishedGen[_view]++;
                                }
                        }

                        // Called on every frame that reaches here, lit or not, with a flag for the
                        // second view.
                        Engine_MobileHighlight.Follow(this, _viewport, gameCamera, _targets, lit, scale, _view == 1);
                }
        }

        /// <summary>
        /// Returns the reciprocal of a Gaussian kernel sampled at a fractional tap. Width 8 gives
        /// tap 3.5, interpolating Kernel(3)≈0.721 and Kernel(4)≈0.832 to ≈0.777, scale ≈1.29. Width
        /// 16 gives tap 0, scale ≈2.72; width 1 gives ≈1.01; widths above 16 clamp to 16.
        /// </summary>
        public static float WidthScale(int width)
        {
                float w = Math.Min(width, 16);
                float tap = (1f - w * (1f / 16f)) * 7f;
                int fixedTap = (int)tap;
                float partial = tap - fixedTap;
                float side = Kernel(fixedTap);
                return 1f / (side + (Kernel(fixedTap + 1) - side) * partial);
        }

        /// <summary>
        /// Gaussian weight exp(-(i-7)^2/49), peaking at 1 for i=7 and falling to ≈0.368 at i=0.
        /// </summary>
        private static float Kernel(int i)
        {
                return 1f / MathF.Exp((i - 7) * (i - 7) / 49f);
        }

        /// <summary>
        /// Clamps to [0,1] and snaps to the nearest 8-bit step, e.g. 0.6 becomes 153/255.
        /// </summary>
        private static float Quantise(float v)
        {
                return MathF.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;
        }

        /// <summary>
        /// Fills targets from active highlights, skipping slots outside 1..8 and nodes with no
        /// qualifying mesh; a later entry for the same slot overwrites an earlier one. Colour takes
        /// red from bits 8-15, green from 16-23 and blue from 24-31 of the word. Returns whether
        /// any slot was filled.
        /// </summary>
        private static bool Gather(Vector3 camera, Target[] targets)
        {
                bool any = false;
                foreach (Engine_EntityHighlight.Lit lit in Engine_EntityHighlight.Active())
                {
                        if (lit.Slot < 1 || lit.Slot > Slots || !TryBounds(lit.Node, out Aabb box))
                        {
                                continue;
                        }
                        uint word = lit.Word;
                        float strength = MathF.Max(1f - AlphaPerUnit * lit.Node.GlobalPosition.DistanceTo(camera), AlphaFloor);
                        Vector4 colour = new Vector4(
                                (word >> 8 & 0xff) / 255f,
                                (word >> 16 & 0xff) / 255f,
                                (word >> 24) / 255f,
                                Quantise(strength));
                        targets[lit.Slot - 1] = new Target(true, colour, box.Position, box.End);
                        any = true;
                }
                return any;
        }

        /// <summary>
        /// One shared stack avoids allocating per call; it is cleared at the start of each
        /// TryBounds.
        /// </summary>
        private static readonly Stack<Node> BoundsStack = new Stack<Node>();

        /// <summary>
        /// Walks the node and all its descendants depth-first. It merges the world-space boxes of
        /// visible meshes that have a mesh resource, aren't shadows-only and aren't on the
        /// highlight layer, and returns false if none qualify.
        /// </summary>
        private static bool TryBounds(Node3D node, out Aabb box)
        {
                box = default;
                bool any = false;
                Stack<Node> stack = BoundsStack;
                stack.Clear();
                stack.Push(node);
                while (stack.Count > 0)
                {
                        Node n = stack.Pop();
                        if (n is MeshInstance3D mesh)
                        {
                                bool shown = mesh.IsVisibleInTree();
                                bool casts = mesh.Mesh != null && shown;
                                if (casts && mesh.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly && (mesh.Layers & LayerMask) == 0)
                                {
                                        // Transforming an AABB yields the axis-aligned box
                                        // enclosing the transformed local box.
                                        Aabb world = mesh.GlobalTransform * mesh.GetAabb();
                                        box = any ? box.Merge(world) : world;
                                        any = true;
                                }
                        }

                        int count = n.GetChildCount();
                        for (int i = 0; i < count; i++)
                        {
                                stack.Push(n.GetChild(i));
                        }
                }
                return any;
        }
}
