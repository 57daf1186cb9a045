/*
 * Gathers the displacement layer's wake requests for effects, mesh particles, bodies, the drunk
 * path and static draws, each as a world-space box tagged with the process frame it came in. Two
 * buffers hold the current and previous frame and swap when a new frame first records or tests. At
 * frame end a deferred node calls EndFrame, which runs the frustum test through
 * Engine_FxDisplacement.SleepUnseen unless HoldIfSeen already probed that frame. EndFrame then
 * freezes a snapshot that the once-a-second log and Describe read. Config flags are cached until a
 * config change clears them, and private layer fields are read by reflection for diagnostics and
 * to find the camera a host viewport draws with.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Godot;
using Peldelix.Core;
using Peldelix.Fx;
using Peldelix.Game;
namespace Peldelix.AndroidRuntime
{
    // Rides the displacement layer's wake calls. It remembers what each frame asked for and where. Once a
    // frame ends, it lets the layer sleep when nothing asked for lies inside the camera's frustum.
    //
    // Default off. android_displacement_in_view turns it on for Android. android_displacement_gate_log adds
    // a once-a-second summary of what woke the layer and why.
    //
    // A request is checked against this frame and the one before it. Registration made late in a frame
    // still counts for the frame that follows.
    //
    // Drunk has no volume, so it always wakes outright.
    public static class AndroidDisplacementGate
    {
        public const string Key = "android_displacement_in_view";

        public const float EffectMargin = 1f;

        /// <summary>
        /// Both EffectBox and BodyBox grow by this. Grow adds it on every side, so a box 2 wide
        /// ends up 4 wide.
        /// </summary>
        public const float BodyPad = 1f;

        // How many wakers a frame can hold. A request past that wakes outright.
        public const int Capacity = 128;

        // How many wakers a snapshot keeps by name.
        public const int Named = 4;

        /// <summary>
        /// Cast to int to index KindNames and _calls, so the enum order must match KindNames entry
        /// for entry.
        /// </summary>
        public enum Kind { Effect, FxMesh, Body, Drunk, Static }
        private static readonly string[] KindNames = { "effect", "fxmesh", "body", "drunk", "static" };

        private struct Waker
        {
            public Kind Kind;
            // The node that asked, when there is one.
            public object Owner;
            // For wakers that have no live Node.
            public string Label;
            /// <summary>
            /// World space. When HasBox is false it stays default and every frustum test skips it.
            /// </summary>
            public Aabb Box;
            public bool HasBox;
            public bool Gated;   // left to the frustum test rather than woken outright
        }

        /// <summary>
        /// Rotate swaps these two arrays: _now collects the frame named by _nowFrame, and _before
        /// keeps the frame that came before it.
        /// </summary>
        private static Waker[] _now = new Waker[Capacity];
        private static Waker[] _before = new Waker[Capacity];
        private static int _nowCount, _beforeCount;
        /// <summary>
        /// ulong.MaxValue means no frame yet. Ago prints it as "never" because it is greater than
        /// any real frame.
        /// </summary>
        private static ulong _nowFrame = ulong.MaxValue;
        private static ulong _beforeFrame = ulong.MaxValue;
        /// <summary>
        /// Per-request counts for the current frame, including requests collapsed into an earlier
        /// waker. Rotate zeroes them.
        /// </summary>
        private static int _gated, _hard;
        /// <summary>
        /// These keep only Kind, Owner and Label, and they outlive Rotate, so the log can name the
        /// last one even when it came many frames ago.
        /// </summary>
        private static Waker _lastOutright;
        private static Waker _lastGated;
        /// <summary>
        /// Set when any request in the frame had no box or overflowed the table, which makes
        /// CollectBoxes report the frame as incomplete.
        /// </summary>
        private static bool _nowBoxless;
        private static bool _beforeBoxless;

        private static readonly int[] _calls = new int[KindNames.Length];

        // The last frame's wakers, frozen when the frame ends, so the log and Describe report a finished
        // frame rather than one still being gathered.
        private sealed class Snapshot
        {
            public ulong Frame;
            public readonly int[] Calls = new int[KindNames.Length];
            public int Gated, Hard;
            /// <summary>
            /// Null when the frustum was not tested on the snapshot's frame.
            /// </summary>
            public bool? GatedInView;
            public readonly List<Waker> Named = new List<Waker>();   // outright ones first, then gated
            public bool View0, View1;     // whether each displacement view is active
        }
        private static readonly Snapshot _last = new Snapshot();
        private static bool _haveLast;

        // The frame on which the frustum was last tested.
        private static ulong _testedFrame = ulong.MaxValue;
        private static ulong _lastOutrightFrame = ulong.MaxValue;
        private static ulong _lastGatedFrame = ulong.MaxValue;
        /// <summary>
        /// Set by HoldIfSeen. EndFrame skips its own test on a frame where this matches, so the
        /// layer is not probed twice.
        /// </summary>
        private static ulong _askedFrame = ulong.MaxValue;
        /// <summary>
        /// Keyed by instance id. Reset does not clear it, so each effect instance prints its
        /// first-wake line once.
        /// </summary>
        private static readonly HashSet<ulong> Logged = new HashSet<ulong>();  // first wake each effect makes, for the log line

        /// <summary>
        /// Held as fields so each SleepUnseen call passes the same delegate and does not build a
        /// new one.
        /// </summary>
        private static readonly Func<Camera3D, bool> Probe = ProbeView;
        private static readonly Func<Camera3D, bool> GateOnly = SeenBy;
        private static ulong _pumpFrame = ulong.MaxValue;

        /// <summary>
        /// Scratch planes shared by SeenFrom, LogLines and Describe. Each ReadFrustum overwrites
        /// them, so a result is only good until the next read.
        /// </summary>
        private static readonly Plane[] Frustum = new Plane[6];
        /// <summary>
        /// Per-view cache that LiveCamera uses: slot 0 is Engine_FxDisplacement.Current and slot 1
        /// is SecondView.
        /// </summary>
        private static readonly Engine_FxDisplacement[] _hostLayer = new Engine_FxDisplacement[2];
        private static readonly Viewport[] _hostOf = new Viewport[2];
        private static readonly Camera3D[] _hostCamera = new Camera3D[2];
        private static readonly ulong[] _hostReadFrame = new ulong[2];

        /// <summary>
        /// Cached after the first read. A config change to Key clears the cache, so the next read
        /// takes the config again. Any exception while reading counts as off.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                if (_enabled.HasValue) return _enabled.Value;
                bool v = false;
                try
                {
                    // IsAndroid short-circuits, so the config file is never read on other
                    // platforms.
                    v = Engine_Platform.IsAndroid
                        && Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), Key, false);
                }
                catch (Exception)
                {
                    v = false;
                }
                // The handler is added only once. Every later rebuild of the cache reuses it
                // rather than stacking another subscriber.
                if (!_hooked)
                {
                    _hooked = true;
                    Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
                    {
                        if (string.Equals(name, Key, StringComparison.OrdinalIgnoreCase)) _enabled = null;
                    };
                }
                _enabled = v;
                return v;
            }
        }
        private static bool? _enabled;
        private static bool _hooked;

        public const string LogKey = "android_displacement_gate_log";

        private static bool? _logging;
        private static bool _logHooked;

        /// <summary>
        /// Same caching and change hook as Enabled, keyed on LogKey.
        /// </summary>
        public static bool Logging
        {
            get
            {
                if (_logging.HasValue) return _logging.Value;
                bool v = false;
                try
                {
                    v = Engine_Platform.IsAndroid
                        && Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), LogKey, false);
                }
                catch (Exception)
                {
                    v = false;
                }
                if (!_logHooked)
                {
                    _logHooked = true;
                    Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
                    {
                        if (string.Equals(name, LogKey, StringComparison.OrdinalIgnoreCase)) _logging = null;
                    };
                }
                _logging = v;
                return v;
            }
        }
        /// <summary>
        /// Set by SeenBy or ProbeView when a test finds something in view. HoldIfSeen clears it
        /// before probing, and so does Rotate.
        /// </summary>
        private static bool _seenAny;

        /// <summary>
        /// Recording runs when any of the three features is on. With only the rect or the log on,
        /// Note receives Enabled as false, so every request wakes outright.
        /// </summary>
        private static bool Active => Enabled || AndroidDisplacementRect.Enabled || Logging;

        /// <summary>
        /// Overrides Enabled until the next config change to Key clears it. It also drops the
        /// logging cache so that flag is read again.
        /// </summary>
        internal static void Force(bool? on)
        {
            _enabled = on;
            _logging = null;
        }
        private static ulong _nextLog;
        private static AndroidDisplacementFrameEnd _frameEnd;

        public static void WakeEffect(Node3D effect, Transform3D placed, Mesh disp)
        {
            // With nothing active the layer is woken straight away, as if no gate existed.
            if (!Active)
            {
                Engine_FxDisplacement.NotifyActive();
                return;
            }
            // A non-zero CustomAabb on an ArrayMesh takes priority. Otherwise the mesh's own AABB
            // is used. A null mesh gives a default box, which is passed as boxless.
            bool stated = disp is ArrayMesh array && array.CustomAabb.Size != Vector3.Zero;
            Aabb local = stated ? ((ArrayMesh)disp).CustomAabb : (disp != null ? disp.GetAabb() : default);
            var box = EffectBox(placed, local);
            // HashSet.Add returns false for an id already seen, so only an effect's first wake
            // while logging is printed.
            if (Logging && Logged.Add(effect.GetInstanceId()))
                LogFirstWake(effect, placed, local, stated, box);
            Wake(Kind.Effect, effect, null, box, disp != null);
        }

        private static void LogFirstWake(Node3D effect, Transform3D placed, Aabb local, bool stated, Aabb box)
        {
            string name = effect is FableFx fx ? fx.EffectName : (string)effect.Name;
            // GlobalTransform is read only inside the tree. A detached effect prints NaN for its
            // node position.
            Vector3 at = effect.IsInsideTree() ? effect.GlobalTransform.Origin : new Vector3(float.NaN, float.NaN, float.NaN);
            GD.Print($"[disp-gate] effect {name} at {V(placed.Origin)}, mesh aabb {A(local)} ({(stated ? "stated" : "mesh")}), "
                + $"transform basis scale {V(placed.Basis.Scale)}, node {V(at)}, world box {A(box)}, "
                + $"path {(effect.IsInsideTree() ? effect.GetPath().ToString() : "-")}");
        }

        private static string V(Vector3 v) => $"({v.X:0.0},{v.Y:0.0},{v.Z:0.0})";

        private static string A(Aabb a) => "pos " + V(a.Position) + " size " + V(a.Size);

        /// <summary>
        /// A null placement gives no box, so the request wakes outright and marks the frame
        /// incomplete. meshPath becomes the waker's label, since the system may not be a Node.
        /// </summary>
        public static void WakeMeshParticle(object system, string meshPath, Transform3D? placed, Vector3 local, float scale)
        {
            if (!Active)
            {
                Engine_FxDisplacement.NotifyActive();
                return;
            }
            Aabb box = placed.HasValue ? MeshParticleBox(placed.Value, local, scale) : default;
            Wake(Kind.FxMesh, system, meshPath, box, placed.HasValue);
        }

        /// <summary>
        /// Returns true when the body was left to the frustum test. Because wakeOutright is false,
        /// a false result means nothing was woken here and the caller must handle it.
        /// </summary>
        public static bool TakesBody(MeshInstance3D body, Mesh parts, Transform3D placed)
        {
            if (!Active) return false;
            Aabb stated = body.CustomAabb;
            Aabb local = parts.GetAabb();
            // A stated CustomAabb is merged with the parts' bounds. Without one, the body's mesh
            // bounds are merged instead. For example, parts spanning 0..1 and a mesh spanning
            // -2..0 give -2..1.
            if (stated.Size != Vector3.Zero)
            {
                local = local.Merge(stated);
            }
            else
            {
                var mesh = body.Mesh;
                if (mesh != null) local = local.Merge(mesh.GetAabb());
            }
            return Wake(Kind.Body, body, null, BodyBox(placed, local), true, false);
        }

        public static void WakeDrunk()
        {
            if (!Active)
            {
                Engine_FxDisplacement.NotifyActive();
                return;
            }
            // No box, and Note never gates Drunk, so this always counts as an outright wake.
            Wake(Kind.Drunk, null, null, default, false);
        }

        /// <summary>
        /// Static draws only add to the tally. They create no waker and wake nothing.
        /// </summary>
        public static void NoteStatic(int shown)
        {
            if (!Active || shown <= 0) return;
            // Rotate first so the count lands in this frame's counters and is not wiped by the
            // next rotation.
            Rotate(Engine.GetProcessFrames());
            _calls[(int)Kind.Static] += shown;
        }

        /// <summary>
        /// Marks the frame as already tested even when the gate is off, so the log's pumpTest still
        /// reports the call. ProbeView never lets the layer sleep, and the layer is woken here only
        /// when something was in view.
        /// </summary>
        public static void HoldIfSeen()
        {
            if (!Active) return;
            _askedFrame = Engine.GetProcessFrames();
            if (!Enabled) return;
            _seenAny = false;
            Engine_FxDisplacement.SleepUnseen(Probe);
            if (_seenAny) Engine_FxDisplacement.NotifyActive();
        }

        public static void AfterPump()
        {
            if (!Active) return;
            _pumpFrame = Engine.GetProcessFrames();
        }

        /// <summary>
        /// Order matters. The frustum test runs first, the rect is placed next, and the snapshot is
        /// frozen after both, so GatedInView reflects this frame's test.
        /// </summary>
        internal static void EndFrame()
        {
            ulong frame = Engine.GetProcessFrames();
            if (Enabled && _askedFrame != frame)
                Engine_FxDisplacement.SleepUnseen(GateOnly);
            AndroidDisplacementRect.Place(frame);
            Fill(_last, frame);
            _haveLast = true;
            if (Logging && Time.GetTicksMsec() >= _nextLog)
            {
                // Stamps the next slot from this moment, so lines come at most once per 1000 ms
                // however many frames pass.
                _nextLog = Time.GetTicksMsec() + 1000;
                foreach (var line in LogLines(frame))
                    GD.Print(line);
            }
        }

        // Added under the tree root, deferred, so EndFrame runs once the frame's own work is done.
        internal static void EnsureFrameEnd()
        {
            // A freed node is replaced, so EndFrame keeps running after the tree drops it.
            if (_frameEnd != null && GodotObject.IsInstanceValid(_frameEnd)) return;
            var loop = Engine.GetMainLoop() as SceneTree;
            // Without a SceneTree no frame-end node exists, and EndFrame is not driven from here.
            if (loop == null) return;
            // Assigned before the deferred add, so further calls in the same frame see it and do
            // not queue duplicates.
            _frameEnd = new AndroidDisplacementFrameEnd { Name = "DisplacementGateFrameEnd" };
            loop.Root.CallDeferred(Node.MethodName.AddChild, _frameEnd);
        }

        private static string Ago(ulong frame, object value)
        {
            // "?" covers a missing reflected field or a value that is not a ulong. A value above
            // frame, such as the MaxValue sentinel, prints "never". Frame 100 with value 97 prints
            // "3".
            if (value is not ulong v) return "?";
            return v > frame ? "never" : (frame - v).ToString();
        }

        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Each lookup may be null if the field is absent, so every use goes through ?. and falls
        /// back to "?" or null.
        /// </summary>
        private static readonly FieldInfo ActiveFrameField =
            typeof(Engine_FxDisplacement).GetField("_activeFrame", Hidden);
        private static readonly FieldInfo StaticFrameField =
            typeof(Engine_FxDisplacement).GetField("_staticFrame", Hidden);
        private static readonly FieldInfo EnabledField =
            typeof(Engine_FxDisplacement).GetField("_enabled", Hidden);
        private static readonly FieldInfo HostField =
            typeof(Engine_FxDisplacement).GetField("_host", Hidden);
        private static readonly FieldInfo RectField =
            typeof(Engine_FxDisplacement).GetField("_rect", Hidden);
        private static readonly FieldInfo CameraField =
            typeof(Engine_FxDisplacement).GetField("_camera", Hidden);

        // Built from the last snapshot, not the buffers, which the next frame is already writing.
        private static List<string> LogLines(ulong frame)
        {
            // Lines come out in a fixed order: the frame summary, the rect line, the last outright
            // and gated wakers, the three cameras, then one line per named waker from the
            // snapshot.
            var lines = new List<string>();
            var sb = new StringBuilder("[disp-gate] frame=").Append(frame);
            var layer = Engine_FxDisplacement.Current;
            bool alive = layer != null && GodotObject.IsInstanceValid(layer);
            sb.Append(" drawing=").Append(_last.View0 ? 1 : 0).Append(',').Append(_last.View1 ? 1 : 0);
            sb.Append(" inViewOnly=").Append(Enabled ? "on" : "off");
            sb.Append(" pumped=").Append(_pumpFrame == frame ? "yes" : "no");
            sb.Append(" pumpTest=").Append(_askedFrame == frame ? "yes" : "no");
            if (alive)
            {
                // These two fields are static, so they are read with a null target. The rest are
                // read from the layer instance.
                sb.Append(" activeAgo=").Append(Ago(frame, ActiveFrameField?.GetValue(null)));
                sb.Append(" staticAgo=").Append(Ago(frame, StaticFrameField?.GetValue(null)));
                sb.Append(" enabled=").Append(EnabledField?.GetValue(layer) ?? "?");
                sb.Append(" rect=").Append(RectField?.GetValue(layer) is CanvasItem r && GodotObject.IsInstanceValid(r)
                    ? (r.Visible ? "shown" : "hidden") : "?");
                var host = HostField?.GetValue(layer) as GodotObject;
                sb.Append(" host=").Append(host != null ? (GodotObject.IsInstanceValid(host) ? "alive" : "freed") : "none");
            }
            else
            {
                sb.Append(" layer=none");
            }
            sb.Append(" calls=");
            for (int i = 0; i < KindNames.Length; i++)
                sb.Append(i == 0 ? "" : ",").Append(KindNames[i]).Append(':').Append(_last.Calls[i]);
            sb.Append(" outright=").Append(_last.Hard).Append(" gated=").Append(_last.Gated);
            sb.Append(" gatedInView=").Append(_last.GatedInView?.ToString() ?? "untested");
            lines.Add(sb.ToString());
            lines.Add(AndroidDisplacementRect.LogLine());
            lines.Add("[disp-gate] last outright=" + WakerText(_lastOutright) + "@" + Ago(frame, _lastOutrightFrame)
                + " gated=" + WakerText(_lastGated) + "@" + Ago(frame, _lastGatedFrame));
            // The layer's own camera, the camera its host viewport draws with, and the world's camera.
            var cam = alive ? CameraField?.GetValue(layer) as Camera3D : null;
            if (cam != null && !GodotObject.IsInstanceValid(cam)) cam = null;
            var live = cam != null ? LiveCamera(cam) : null;
            if (live != null && !GodotObject.IsInstanceValid(live)) live = null;
            var world = GameEntities.Current?.GetViewport()?.GetCamera3D();
            lines.Add("[disp-gate] cam disp=" + CameraText(cam)
                + " live=" + CameraText(live)
                + " world=" + CameraText(world != null && GodotObject.IsInstanceValid(world) ? world : null)
                + " liveIsDisp=" + (live != null && live == cam ? "yes" : "no"));

            // The frustum comes from the live camera as it is now, while the waker boxes come from
            // the snapshot frame, so in and out describe the present view.
            bool haveFrustum = live != null && ReadFrustum(live, Frustum);
            var eye = live?.GlobalPosition;
            for (int i = 0; i < _last.Named.Count; i++)
            {
                var w = _last.Named[i];
                var wakerLine = new StringBuilder("[disp-gate] waker ").Append(WakerText(w));
                if (w.HasBox)
                {
                    wakerLine.Append(" c=").Append(V(w.Box.GetCenter())).Append(" s=").Append(V(w.Box.Size));
                    if (eye.HasValue) wakerLine.Append(" d=").Append(eye.Value.DistanceTo(w.Box.GetCenter()).ToString("0.0")).Append('m');
                    if (haveFrustum) wakerLine.Append(Engine_DisplacementMeshes.BoxTouchesFrustum(w.Box, Transform3D.Identity, Frustum) ? " in" : " out");
                }
                lines.Add(wakerLine.ToString());
            }
            return lines;
        }

        private static string CameraText(Camera3D camera)
            => camera == null ? "-" : V(camera.GlobalPosition) + "->" + V(-camera.GlobalTransform.Basis.Z);

        private static string WakerText(Waker w)
        {
            // A valid node is named by its path, or by its name when detached, with FableFx
            // effects prefixed by EffectName. Anything else falls back to the label or "-".
            string name = w.Owner is Node node && GodotObject.IsInstanceValid(node)
                ? node is FableFx effect ? effect.EffectName + "|" + (node.IsInsideTree() ? node.GetPath().ToString() : (string)node.Name)
                : (node.IsInsideTree() ? node.GetPath().ToString() : (string)node.Name)
                : w.Label ?? "-";
            return KindNames[(int)w.Kind] + ":" + name;
        }

        /// <summary>
        /// Transforming an Aabb gives the axis-aligned box that encloses the moved corners. An
        /// identity placement on a 2-unit cube at the origin gives a 4-unit cube once padded.
        /// </summary>
        public static Aabb EffectBox(Transform3D placed, Aabb local) => (placed * local).Grow(BodyPad);

        // A point box padded by 14 times the emit scale, never less than 14.
        public static Aabb MeshParticleBox(Transform3D placed, Vector3 local, float scale)
            => new Aabb(placed * local, Vector3.Zero).Grow(14f * MathF.Max(1f, MathF.Abs(scale)));

        public static Aabb BodyBox(Transform3D placed, Aabb local) => (placed * local).Grow(BodyPad);

        /// <summary>
        /// An empty span gives false.
        /// </summary>
        public static bool AnyTouches(ReadOnlySpan<Aabb> boxes, Plane[] planes)
        {
            foreach (var b in boxes)
                if (Engine_DisplacementMeshes.BoxTouchesFrustum(b, Transform3D.Identity, planes)) return true;
            return false;
        }

        // Records one draw request. Returns true when it should not wake outright.
        internal static bool Note(Kind kind, object owner, string label, Aabb box, bool hasBox, bool enabled, ulong frame)
        {
            // Rotate first so the request goes into the buffer for its own frame.
            Rotate(frame);
            _calls[(int)kind]++;
            if (!hasBox) _nowBoxless = true;

            // Only boxed requests can be gated, and only when the in-view gate itself is on.
            bool gateable = enabled && hasBox && kind != Kind.Drunk;

            // Back-to-back requests from the same owner are kept as one waker.
            bool collapsed = _nowCount > 0 && owner != null && ReferenceEquals(_now[_nowCount - 1].Owner, owner)
                && _now[_nowCount - 1].Kind == kind;
            // The boxes merge into one waker, but the counters still grow per request. Collapsing
            // only checks the previous entry, so A, B, A leaves three wakers. When either side
            // lacks a box the request goes outright, yet the stored waker keeps its Gated flag.
            if (collapsed)
            {
                // By ref, because Waker is a struct and a copy would leave the array slot
                // unmerged.
                ref Waker last = ref _now[_nowCount - 1];
                if (last.HasBox && hasBox) last.Box = last.Box.Merge(box);
                else if (gateable) gateable = false;   // a subject with no volume keeps outright
            }
            else if (_nowCount < Capacity)
            {
                _now[_nowCount++] = new Waker { Kind = kind, Owner = owner, Label = label, Box = box, HasBox = hasBox, Gated = gateable };
            }
            else
            {
                gateable = false;   // a full table must not back a frame out
                // The dropped box is unseen by the frustum test, so the frame is marked incomplete
                // for CollectBoxes.
                _nowBoxless = true;
            }

            // A gated request adds to _gated and becomes _lastGated. Otherwise it adds to _hard
            // and becomes _lastOutright.
            if (gateable) { _gated++; _lastGated = new Waker { Kind = kind, Owner = owner, Label = label }; _lastGatedFrame = frame; }
            else { _hard++; _lastOutright = new Waker { Kind = kind, Owner = owner, Label = label }; _lastOutrightFrame = frame; }
            return gateable;
        }

        // Whether this frame or the one before it wanted anything inside the frustum.
        internal static bool SeenIn(Plane[] planes, ulong frame)
        {
            // _now counts when it belongs to this frame or to the one just before. If it is frame
            // 10 and the query is for 11 without a rotation, _now is the previous frame and
            // _before, at 9, is too old.
            if ((_nowFrame == frame || _nowFrame + 1 == frame) && AnyWakerTouches(_now, _nowCount, planes))
                return true;
            // _before counts only when it is exactly one frame back. After a gap of idle frames it
            // is ignored.
            if (_beforeFrame + 1 == frame && AnyWakerTouches(_before, _beforeCount, planes))
                return true;
            return false;
        }

        // All boxes asked for in the window the gate covers. False when one of the requests had no
        // volume to ask about (the drunk path has none), so the picture is incomplete.
        internal static bool CollectBoxes(ulong frame, List<Aabb> into)
        {
            // Boxes are appended to the caller's list, which is not cleared here.
            bool complete = true;
            if (_nowFrame == frame || _nowFrame + 1 == frame)
            {
                if (_nowBoxless) complete = false;
                for (int i = 0; i < _nowCount; i++) if (_now[i].HasBox) into.Add(_now[i].Box);
            }
            if (_beforeFrame + 1 == frame)
            {
                if (_beforeBoxless) complete = false;
                for (int i = 0; i < _beforeCount; i++) if (_before[i].HasBox) into.Add(_before[i].Box);
            }
            return complete;
        }

        private static bool AnyWakerTouches(Waker[] wakers, int count, Plane[] planes)
        {
            for (int i = 0; i < count; i++)
                if (wakers[i].HasBox && Engine_DisplacementMeshes.BoxTouchesFrustum(wakers[i].Box, Transform3D.Identity, planes))
                    return true;
            return false;
        }

        // Forgets all wakers and counters.
        internal static void Reset()
        {
            // The last outright and gated wakers, Logged, the snapshot contents and the tested,
            // asked and pump frames are kept.
            _nowCount = _beforeCount = 0;
            _beforeFrame = _nowFrame = ulong.MaxValue;
            Array.Clear(_calls);
            _gated = _hard = 0;
            _seenAny = false;
            _haveLast = false;
            _nowBoxless = _beforeBoxless = false;
        }

        private static bool Wake(Kind kind, object owner, string label, Aabb box, bool hasBox, bool wakeOutright = true)
        {
            // Called on every request, so a frame-end node exists whenever something has been
            // recorded.
            EnsureFrameEnd();
            bool gated = Note(kind, owner, label, box, hasBox, Enabled, Engine.GetProcessFrames());
            if (gated)
            {
                // Whether it is drawn is left to the frustum test at the end of the frame.
                Engine_FxDisplacement.NotifyStaticShown();
                return gated;
            }
            if (wakeOutright) Engine_FxDisplacement.NotifyActive();
            return gated;
        }

        private static void Rotate(ulong frame)
        {
            // Only the first call in a new frame swaps. Later calls in the same frame return here.
            if (frame == _nowFrame) return;
            (_now, _before) = (_before, _now);
            _beforeCount = _nowCount;
            // The old _now becomes _before even when it is several frames old. SeenIn and
            // CollectBoxes then check that it is adjacent.
            _beforeFrame = _nowFrame;
            _beforeBoxless = _nowBoxless;
            _nowBoxless = false;
            _nowCount = 0;
            _nowFrame = frame;
            // Clearing drops the old Owner references so freed nodes are not kept from the earlier
            // buffer.
            Array.Clear(_now);
            Array.Clear(_calls);
            _gated = _hard = 0;
            _seenAny = false;
        }

        /// <summary>
        /// Rotates before testing so a frame with no requests yet still compares against a
        /// correctly placed previous buffer. Returns false only when nothing recorded touches the
        /// live camera's frustum.
        /// </summary>
        private static bool SeenBy(Camera3D camera)
        {
            ulong frame = Engine.GetProcessFrames();
            Rotate(frame);
            bool seen = SeenFrom(LiveCamera(camera), frame);
            _testedFrame = frame;
            if (seen) _seenAny = true;
            return seen;
        }

        // Records whether anything was seen but never lets the layer sleep; HoldIfSeen wakes it when
        // something was.
        private static bool ProbeView(Camera3D camera)
        {
            ulong frame = Engine.GetProcessFrames();
            Rotate(frame);
            _testedFrame = frame;
            if (SeenFrom(LiveCamera(camera), frame))
                _seenAny = true;
            // Always true, so this probe alone never lets the layer sleep.
            return true;
        }

        internal static bool SeenFrom(Camera3D camera, ulong frame)
            => !ReadFrustum(camera, Frustum) || SeenIn(Frustum, frame);

        // The camera the layer's host viewport actually draws with, when the tested camera is that layer's
        // own. The host is read back every 30 frames so a transition is noticed, not on every decision.
        private static Camera3D LiveCamera(Camera3D tested)
        {
            // Redirects only when the tested camera is one layer's own camera. Otherwise, or when
            // the host has no valid camera, the tested camera comes back unchanged.
            for (int layer = 0; layer < 2; layer++)
            {
                var fx = layer == 0 ? Engine_FxDisplacement.Current : Engine_FxDisplacement.SecondView;
                if (fx == null || !GodotObject.IsInstanceValid(fx)) continue;

                ulong frame = Engine.GetProcessFrames();
                // The cache is read again when the layer object changed, the host is gone, or 30
                // frames have passed. The first call always reads, because _hostLayer starts null.
                if (_hostLayer[layer] != fx || _hostOf[layer] == null || !GodotObject.IsInstanceValid(_hostOf[layer])
                    || frame - _hostReadFrame[layer] >= 30)
                {
                    _hostLayer[layer] = fx;
                    _hostOf[layer] = HostField?.GetValue(fx) as Viewport;
                    _hostCamera[layer] = CameraField?.GetValue(fx) as Camera3D;
                    _hostReadFrame[layer] = frame;
                }
                if (_hostCamera[layer] != tested) continue;
                var viewport = _hostOf[layer];
                if (viewport == null || !GodotObject.IsInstanceValid(viewport)) continue;
                var active = viewport.GetCamera3D();
                if (active != null && GodotObject.IsInstanceValid(active)) return active;
            }
            return tested;
        }

        internal static bool ReadFrustum(Camera3D camera, Plane[] into)
        {
            // Returns false unless GetFrustum gives exactly as many planes as into holds, six for
            // Frustum.
            var planes = camera.GetFrustum();
            // Disposes the wrapper for the returned Godot array once the planes are copied.
            using var owned = (Godot.Collections.Array)planes;
            if (planes.Count != into.Length) return false;
            for (int i = 0; i < into.Length; i++) into[i] = planes[i];
            return true;
        }

        private static void Fill(Snapshot snap, ulong frame)
        {
            // Everything is reset before the frame check, so a frame with no requests still yields
            // a snapshot with zero counts and the current view states.
            snap.Frame = frame;
            snap.View0 = Engine_FxDisplacement.IsViewActive(0);
            snap.View1 = Engine_FxDisplacement.IsViewActive(1);
            snap.Gated = snap.Hard = 0;
            snap.GatedInView = null;
            Array.Clear(snap.Calls);
            snap.Named.Clear();
            if (_nowFrame != frame) return;
            snap.Gated = _gated;
            snap.Hard = _hard;
            snap.GatedInView = _testedFrame == frame ? _seenAny : null;
            Array.Copy(_calls, snap.Calls, _calls.Length);
            // The outright ones first, then the gated ones to fill what room is left.
            for (int pass = 0; pass < 2 && snap.Named.Count < Named; pass++)
                for (int i = 0; i < _nowCount && snap.Named.Count < Named; i++)
                    if (_now[i].Gated == (pass == 1)) snap.Named.Add(_now[i]);
        }

        public static Dictionary<string, object> Describe(Camera3D camera)
        {
            // Before any EndFrame has run, _last is empty, so a one-off snapshot of the frame in
            // progress is used and _last is left as it is.
            if (Active) EnsureFrameEnd();
            // Before any frame has ended, a fresh snapshot of the current frame.
            var snap = _last;
            if (!_haveLast)
            {
                snap = new Snapshot();
                Fill(snap, Engine.GetProcessFrames());
            }
            var calls = new Dictionary<string, object>();
            for (int i = 0; i < KindNames.Length; i++) calls[KindNames[i]] = snap.Calls[i];

            // Without a usable camera, fall back to the layer's own.
            if (camera == null || !GodotObject.IsInstanceValid(camera))
            {
                var layer = Engine_FxDisplacement.Current;
                if (layer != null && GodotObject.IsInstanceValid(layer))
                    camera = CameraField?.GetValue(layer) as Camera3D;
            }
            bool haveFrustum = camera != null && GodotObject.IsInstanceValid(camera) && ReadFrustum(camera, Frustum);

            var named = new List<Dictionary<string, object>>();
            foreach (var w in snap.Named)
            {
                var row = new Dictionary<string, object> { ["kind"] = KindNames[(int)w.Kind] };
                if (w.Owner is Node n && GodotObject.IsInstanceValid(n))
                {
                    row["name"] = n is FableFx fx ? fx.EffectName : (string)n.Name;
                    row["path"] = n.IsInsideTree() ? n.GetPath().ToString() : (string)n.Name;
                }
                else if (w.Label != null)
                    row["name"] = w.Label;
                if (w.HasBox && haveFrustum)
                    row["inView"] = Engine_DisplacementMeshes.BoxTouchesFrustum(w.Box, Transform3D.Identity, Frustum);
                named.Add(row);
            }
            // framesAgo is null when the snapshot's frame lies ahead of now, which also covers its
            // MaxValue start. pumped is true only once a snapshot exists and AfterPump ran on that
            // snapshot's frame.
            ulong now = Engine.GetProcessFrames();
            return new Dictionary<string, object>
            {
                ["inViewOnly"] = Enabled,
                ["pumped"] = _haveLast && _pumpFrame == snap.Frame,
                ["framesAgo"] = snap.Frame > now ? null : (object)(now - snap.Frame),
                ["drawing"] = new[] { snap.View0, snap.View1 },
                ["calls"] = calls,
                ["outright"] = snap.Hard,
                ["gated"] = snap.Gated,
                ["gatedInView"] = snap.GatedInView,
                ["wakers"] = named,
                ["rect"] = AndroidDisplacementRect.Describe(),
            };
        }
    }
}
