/*
 * Draws screen-distortion offsets into an offscreen SubViewport and applies its texture to the
 * host viewport through a full-rect ColorRect on a CanvasLayer. Ensure creates one node and
 * publishes it as Current before it enters the tree. On _Ready it builds the viewport, camera and
 * apply material. When views are split, FollowViews re-targets it and makes a second instance for
 * the second view that shares its World3D. Each frame _Process copies the host camera into the
 * offscreen camera and decides from the NotifyActive and NotifyStaticShown frame stamps whether to
 * draw. SleepUnseen can then switch off a static-only frame whose camera is not seen.
 */
using System;
using System.Threading;
using Godot;
using Peldelix.Core;
using Environment = Godot.Environment;

namespace Peldelix.Fx
{
    /// <summary>
    /// 画面歪み。変位ペイロードをオフスクリーンのSubViewportに描き、
    /// ホストビューポート上のCanvasLayerでゲーム面へ掛ける。
    /// 有効半幅は disp_pixel_scale = 0.5*(w/1280+h/720)*255*Strength。
    /// </summary>
    public partial class Engine_FxDisplacement : Node
    {
        /// <summary>
        /// Payload geometry goes on this render layer; LayerMask is its single cull bit (bit 19 for
        /// layer 20).
        /// </summary>
        public const int Layer = 20;
        public const uint LayerMask = 1u << (Layer - 1);
        public const string ApplyShaderPath = "res://src/Engine/fx/fx_displacement_apply.gdshader";

        /// <summary>
        /// Holds one flag per view (index 0 or 1), written with Volatile so that readers on other
        /// threads see the latest per-frame decision.
        /// </summary>
        static readonly bool[] _viewActive = new bool[2];

        /// <summary>この視点に置かれた歪み面が、この物理フレームに歪みペイロードを描くか。</summary>
        public static bool IsViewActive(int view)
            => (uint)view < 2u && System.Threading.Volatile.Read(ref _viewActive[view]);

        /// <summary>既定ON。</summary>
        bool _enabled = true;

        /// <summary>歪み量の倍率。</summary>
        public static float Strength = 1f;

        /// <summary>
        /// Set in Ensure before the node is added, so a second Ensure call in the same frame finds
        /// it and does nothing.
        /// </summary>
        public static Engine_FxDisplacement Current { get; private set; }
        public static Engine_FxDisplacement SecondView
        {
            get
            {
                // The second instance may already be queued for freeing, so it is checked for
                // validity as well as null.
                Engine_FxDisplacement s = Current?._second;
                return s != null && GodotObject.IsInstanceValid(s) ? s : null;
            }
        }

        /// <summary>オフスクリーン面。</summary>
        public SubViewport Target => _viewport;

        /// <summary>歪み面のScenario。無ければ空RID。</summary>
        public static Rid Scenario => Current == null || !GodotObject.IsInstanceValid(Current) || Current._viewport == null
            ? default : Current._viewport.World3D.Scenario;

        SubViewport _viewport;
        Camera3D _camera;
        CanvasLayer _layer;
        ColorRect _rect;
        ShaderMaterial _apply;
        Viewport _host;
        Viewport _windowHost;
        int _view;
        World3D _world;
        Engine_FxDisplacement _second;
        Vector2I _size;
        Vector2I _dispTargetSize;
        /// <summary>
        /// Holds the process frame in which only a static picture admitted drawing; ulong.MaxValue
        /// means no such frame, and it never equals a real frame number.
        /// </summary>
        ulong _staticOnlyFrame = ulong.MaxValue;
        static ulong _activeFrame;
        static ulong _staticFrame;

        bool HostAlive => _host != null && GodotObject.IsInstanceValid(_host);

        /// <summary>
        /// Sets update mode and layer visibility right away; _Process re-evaluates both from the
        /// frame stamps on the next frame. The setting is passed on to the second view if one
        /// exists.
        /// </summary>
        public void SetEnabled(bool on)
        {
            _enabled = on;
            if (_viewport != null)
                _viewport.RenderTargetUpdateMode = on ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
            if (_layer != null)
                _layer.Visible = on;
            if (_second != null && GodotObject.IsInstanceValid(_second))
                _second.SetEnabled(on);
        }

        /// <summary>ゲームの3D描画があったフレームを印す。</summary>
        public static void NotifyActive() => _activeFrame = Engine.GetProcessFrames();

        /// <summary>静止絵を写したフレームを印す。</summary>
        public static void NotifyStaticShown() => _staticFrame = Engine.GetProcessFrames();

        /// <summary>
        /// 静止絵だけのフレームで、歪み面のカメラが見えていなければ
        /// その面の歪みを止める。
        /// </summary>
        public static void SleepUnseen(Func<Camera3D, bool> seen)
        {
            Engine_FxDisplacement self = Current;
            if (self == null || !IsInstanceValid(self))
                return;
            ulong now = Engine.GetProcessFrames();
            // If a 3D draw was stamped this frame, the surfaces stay on whatever the camera sees.
            if (_activeFrame == now)
                return;
            self.SleepIfUnseen(now, seen);
            Engine_FxDisplacement second = self._second;
            if (second != null && IsInstanceValid(second))
                second.SleepIfUnseen(now, seen);
        }

        /// <summary>
        /// Takes effect only in the same process frame in which _Process recorded a static-only
        /// frame, so it must be called after this node's _Process. For example, at frame 500 with
        /// only NotifyStaticShown, _Process stores 500, and an unseen camera here disables drawing.
        /// </summary>
        void SleepIfUnseen(ulong frame, Func<Camera3D, bool> seen)
        {
            if (_staticOnlyFrame != frame || _rect == null || _camera == null)
                return;
            if (seen(_camera))
                return;
            // Resetting the stamp makes this act at most once per frame.
            _staticOnlyFrame = ulong.MaxValue;
            if ((uint)_view < 2u) System.Threading.Volatile.Write(ref _viewActive[_view], false);
            _rect.Visible = false;
            _viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        }

        /// <summary>歪みペイロードの画像。</summary>
        public Image CaptureMap()
        {
            // Returns null before _Ready has built the viewport.
            ViewportTexture texture = _viewport?.GetTexture();
            return texture?.GetImage();
        }

        public static void Ensure(Node context)
        {
            if (Current != null && GodotObject.IsInstanceValid(Current))
                return;
            SceneTree tree = context.GetTree();
            if (tree == null) return;
            // Falls back to the tree root when the context has no viewport. The same host is kept
            // as _windowHost so that leaving split view can return to it.
            Viewport host = context.GetViewport() ?? tree.Root;
            var node = new Engine_FxDisplacement { Name = "FxDisplacement",
                _host = host, _windowHost = host };
            Current = node;
            // Deferred because adding children to the root may be refused while the tree is busy.
            tree.Root.CallDeferred(Node.MethodName.AddChild, node);
        }

        public override void _Ready()
        {
            if (_host == null) _host = GetViewport();
            if (_windowHost == null) _windowHost = _host;
            _viewport = new SubViewport
            {
                Name = "DispViewport",
                TransparentBg = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
                RenderTargetClearMode = SubViewport.ClearMode.Always,
                Msaa3D = Viewport.Msaa.Disabled,
                UseDebanding = false,
                UseHdr2D = false,
                PositionalShadowAtlasSize = 0,
                World3D = _world ?? new World3D(),
            };
            Godot.Environment environment = new()
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0, 0, 0, 0),
                TonemapMode = Godot.Environment.ToneMapper.Linear,
                TonemapExposure = 1,
                AmbientLightSource = Godot.Environment.AmbientSource.Disabled,
                GlowEnabled = false,
            };
            _camera = new Camera3D
            {
                Name = "DispCamera",
                CullMask = (1u << (Layer - 1)) | ((_view == 1) ? (1u << 28) : 0u),
                Environment = environment,
            };
            _viewport.AddChild(_camera);
            AddChild(_viewport);
            _camera.Current = true;

            _apply = new ShaderMaterial
            {
                Shader = GD.Load<Shader>(ApplyShaderPath),
            };
            // The apply shader samples the live offscreen texture, so whatever the payload camera
            // draws is used directly as the distortion map.
            _apply.SetShaderParameter("disp_tex", _viewport.GetTexture());
            _layer = new CanvasLayer
            {
                Name = "DispApply",
                Layer = -100,
                Visible = _enabled,
            };
            _rect = new ColorRect
            {
                Name = "DispRect",
                Material = _apply,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            _layer.AddChild(_rect);
            AddChild(_layer);
            // Attaches the overlay to the host viewport rather than to the viewport this node sits
            // in.
            _layer.CustomViewport = _host;
            // A high value processes after nodes with lower priority, so the copied camera state
            // reflects their updates in this frame.
            ProcessPriority = 1000;

            Resize();
            // Only the primary instance follows view changes; it creates and re-hosts the second
            // one itself.
            if (_view == 0)
            {
                Engine_Views.ViewsChanged += FollowViews;
                FollowViews();
            }
        }

        public override void _ExitTree()
        {
            if (_view == 0)
            {
                Engine_Views.ViewsChanged -= FollowViews;
                // The primary also clears the second view's flag, because the second instance is
                // its child and leaves with it.
                Volatile.Write(ref _viewActive[1], false);
            }
            if ((uint)_view < 2u) Volatile.Write(ref _viewActive[_view], false);
        }

        /// <summary>
        /// 歪みの写し元を実視点構成に従わせる。分割時は視点ごとに歪み面を置き、
        /// 分割でなければウィンドウへ戻して二つ目の面を解放する。
        /// </summary>
        void FollowViews()
        {
            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
                return;

            // The split layout is used only when both viewports exist and are valid; in every
            // other case the code falls through to the single-window layout.
            if (Engine_Views.Split)
            {
                SubViewport stageView = Engine_Views.FirstViewport;
                if (stageView != null && GodotObject.IsInstanceValid(stageView)
                    && Engine_Views.SecondViewport is { } paired
                    && GodotObject.IsInstanceValid(paired))
                {
                    Host(stageView);
                    if (_second == null || !GodotObject.IsInstanceValid(_second))
                    {
                        _second = new Engine_FxDisplacement
                        {
                            Name = "FxDisplacementSecondView",
                            _view = 1,
                            _host = paired,
                            _world = _viewport.World3D,
                            _enabled = _enabled,
                        };
                        AddChild(_second);
                    }
                    else
                    {
                        _second.Host(paired);
                    }
                    return;
                }
            }

            if (_windowHost != null && GodotObject.IsInstanceValid(_windowHost))
                Host(_windowHost);
            if (_second != null && GodotObject.IsInstanceValid(_second))
                _second.QueueFree();
            _second = null;
        }

        void Host(Viewport host)
        {
            _host = host;
            // Reassigns CustomViewport only when it actually changes.
            if (_layer != null && !ReferenceEquals(_layer.CustomViewport, host))
                _layer.CustomViewport = host;
            Resize();
        }

        // disp_pixel_scale = 0.5*(w/1280+h/720)*255*Strength
        void Resize()
        {
            if (!HostAlive)
                return;
            // Rounds the visible size up to whole pixels; a zero-sized host is skipped and leaves
            // the previous sizes in place.
            Vector2 size = _host.GetVisibleRect().Size;
            var pixels = new Vector2I((int)MathF.Ceiling(size.X), (int)MathF.Ceiling(size.Y));
            if (pixels.X <= 0 || pixels.Y <= 0)
                return;
            if (_rect != null && !Peldelix.AndroidRuntime.AndroidDisplacementRect.Owns(_rect) && _rect.Size != size)
            {
                _rect.Position = Vector2.Zero;
                _rect.Size = size;
            }
            // The offscreen target uses half of the host's 3D-scaled size, with a minimum of 1.
            // For a 1920x1080 host at scale 1 it is 960x540; at scale 0.5 it is 480x270.
            float scale = _host.Scaling3DScale > 0f ? _host.Scaling3DScale : 1f;
            var targetSize = new Vector2I(
                Math.Max(1, (int)MathF.Ceiling(size.X * scale * 0.5f)),
                Math.Max(1, (int)MathF.Ceiling(size.Y * scale * 0.5f)));
            if (targetSize != _dispTargetSize)
            {
                _dispTargetSize = targetSize;
                _viewport.Size = targetSize;
            }
            // The pixel scale is recomputed only when the pixel size changes, so a change to
            // Strength takes effect on the next resize.
            if (pixels == _size)
                return;
            _size = pixels;
            // A 1280x720 host gives 0.5*(1+1)*255 = 255, and 1920x1080 gives 0.5*(1.5+1.5)*255 =
            // 382.5, each multiplied by Strength.
            float pixelScale = 0.5f * (
                pixels.X / 1280f + pixels.Y / 720f) * 255f * Strength;
            _apply?.SetShaderParameter(
                "disp_pixel_scale",
                new Vector2(pixelScale, pixelScale));
        }

        public override void _Process(double delta)
        {
            using var _phase = Engine_FramePhases.Measure("fxdisplacement");
            if (!HostAlive || _apply == null)
                return;
            Resize();
            Camera3D active = _host.GetCamera3D();
            // Without a camera there is nothing to follow, so the overlay is hidden and the view
            // is marked inactive.
            if (active == null)
            {
                _rect.Visible = false;
                if ((uint)_view < 2u) Volatile.Write(ref _viewActive[_view], false);
                return;
            }
            // Strips the payload layer from the game camera so that distortion geometry is never
            // rendered in the visible image.
            if ((active.CullMask & LayerMask) != 0)
                active.CullMask &= ~LayerMask;

            ulong now = Engine.GetProcessFrames();
            // Frame stamps count as current for this frame and the next one (difference of 0 or
            // 1). This covers a stamp made before or after this node processed.
            bool admitted = now - _activeFrame <= 1UL;
            bool active3D = _enabled
                && (admitted
                    || now - _staticFrame <= 1UL);
            // Stores the frame only when drawing comes from a static picture alone; this is the
            // stamp that SleepIfUnseen checks.
            _staticOnlyFrame = active3D && !admitted
                ? now : ulong.MaxValue;
            if ((uint)_view < 2u) Volatile.Write(ref _viewActive[_view], active3D);
            _rect.Visible = active3D;
            // Stops rendering the offscreen target when inactive, so no GPU work is spent on it.
            _viewport.RenderTargetUpdateMode = active3D ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
            if (!active3D)
                return;

            Node3D activeNode = active;
            // Copies the full transform and projection so that payload pixels line up with the
            // game image.
            _camera.GlobalTransform = activeNode.GlobalTransform;
            _camera.Projection = active.Projection;
            _camera.Fov = active.Fov;
            _camera.Size = active.Size;
            _camera.Near = active.Near;
            _camera.Far = active.Far;
            _camera.KeepAspect = active.KeepAspect;
            _camera.HOffset = active.HOffset;
            _camera.VOffset = active.VOffset;
        }
    }
}
