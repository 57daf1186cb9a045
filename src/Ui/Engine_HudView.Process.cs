/*
 * Walks every built HUD piece once per frame. For each it decides visibility from the guest's
 * element state and slide resolution, applies resolved visuals, colour overrides and live text,
 * and places the piece against the seat's frame. It then drives the piece's bars, pulses, text or
 * nested animation tracks, from published values or from guest-stated times. _Process skips the
 * walk when none of the inputs it snapshots into the _placed fields has changed, and rereads
 * values only on the first walk or after the guest frame changed. BindTracks and its helpers fill
 * each piece's Tracks and Windows lists, which the scrub methods replay at times that meters and
 * pulses map onto 0–1000. A change in the set of visible pieces is logged, and the next walk
 * collects and prints the reasons pieces were hidden.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
namespace Peldelix.Ui {
    public sealed partial class Engine_HudView : Node3D, IEvaluatedExpressionHud {
        /// <summary>
        /// Reconciles the piece's applied tints with this frame's live colour overrides. It first
        /// tints elements whose colour is new or changed, then restores elements whose override has
        /// gone. _coloured must already hold this frame's coloured ordinals; _Process rebuilds it
        /// before walking the pieces. Whenever a tint or restore call returns true, the element's
        /// ShownTexts entry is dropped, so the text pass that follows in _Process repaints that
        /// element.
        /// </summary>
        private void TintStated(Built built) {
            // Nothing to do when no override is live and nothing was tinted earlier.
            if (_coloured.Count == 0 && built.Tinted.Count == 0) {
                return;
            }
            foreach (var ordinal in _coloured) {
                // _coloured lists only indices whose LiveColours entry had a value when _Process
                // rebuilt it, which is what both null-forgiving operators lean on.
                var colour = LiveColours![ordinal]!.Value;
                // Component-wise compare with the colour last applied; an unchanged colour is
                // skipped so the node is not retinted every frame.
                if (built.Tinted.TryGetValue(ordinal, out var was)
                    && was.Item1 == colour.Item1 && was.Item2 == colour.Item2
                    && was.Item3 == colour.Item3 && was.Item4 == colour.Item4) {
                    continue;
                }
                // Elements with no bound node, or a freed one, are not recorded in Tinted, so they
                // are tried again on a later walk.
                var node = built.Binding.NodeFor(ordinal);
                if (node == null || !GodotObject.IsInstanceValid(node)) {
                    continue;
                }
                // Recorded before tinting, so the same colour is skipped next time even when Tint
                // returned false.
                built.Tinted[ordinal] = colour;
                if (Engine_UiElementTint.Tint(node, new Color(
                    colour.Item1, colour.Item2, colour.Item3, colour.Item4))) {
                    built.ShownTexts.Remove(ordinal);
                }
            }

            if (built.Tinted.Count == 0) {
                return;
            }
            // Gathers tinted ordinals whose override is gone: LiveColours is null, too short, or
            // null at that index. They are collected first because removing from Tinted while
            // enumerating its keys would throw.
            List<int>? lost = null;
            foreach (var key in built.Tinted.Keys) {
                var live = LiveColours;
                if (live is not null && key < live.Count && live[key] is not null) {
                    continue;
                }
                (lost ??= new List<int>()).Add(key);
            }

            if (lost is null) {
                return;
            }

            foreach (var ordinal in lost) {
                built.Tinted.Remove(ordinal);
                var node = built.Binding.NodeFor(ordinal);
                // Restore receives the authored document node for this ordinal when the current
                // screen has one in range, otherwise null.
                UiNode? document = Screen is { } current && ordinal >= 0
                    && ordinal < current.Nodes.Length ? current.Nodes[ordinal] : null;
                if (node != null && GodotObject.IsInstanceValid(node)
                    && Engine_UiElementTint.Restore(node, document)) {
                    built.ShownTexts.Remove(ordinal);
                }
            }
        }

        /// <summary>
        /// Applies one colour to every MeshInstance3D in the subtree, depth first, passing 1f as
        /// the last argument to SetQuadTint.
        /// </summary>
        private static void TintSubtree(Node node, Color colour) {
            if (node is MeshInstance3D mesh) {
                Engine_UiSceneBuilder.SetQuadTint(mesh, colour, 1f);
            }
            for (int index = 0, count = node.GetChildCount(); index < count; index++) {
                TintSubtree(node.GetChild(index), colour);
            }
        }

        /// <summary>
        /// Sets opacity over a whole subtree: any Node3D is hidden at zero or below and shown above
        /// it, and mesh quads also receive the value. For example, 0.3 keeps the nodes visible with
        /// quads at 0.3, while 0 hides them all.
        /// </summary>
        private static void LightSubtree(Node node, float opacity) {
            if (node is Node3D node3d) {
                node3d.Visible = opacity > 0f;
            }

            if (node is MeshInstance3D mesh) {
                Engine_UiSceneBuilder.SetQuadOpacity(mesh, opacity);
            }
            for (int index = 0, count = node.GetChildCount(); index < count; index++) {
                LightSubtree(node.GetChild(index), opacity);
            }
        }
        /// <summary>
        /// The last view whose _Process ran on a seat other than PlayerTwo; it is set at the top of
        /// each such frame.
        /// </summary>
        public static Engine_HudView? Current { get; private set; }

        /// <summary>
        /// Resolves the value name for a binding by following built.Keys when it maps the binding's
        /// element to another element. In that case the first binding in _bindings on that element
        /// with the same Kind supplies the name. With no Keys, no bindings, no mapping or no match,
        /// the binding's own name is returned.
        /// </summary>
        private string KeyedName(Built built, Engine_UiBindings.Binding binding) {
            if (built.Keys == null
                || _bindings == null
                || !built.Keys.TryGetValue(binding.ElementOrdinal, out var element)) {
                return binding.Name;
            }

            foreach (var candidate in _bindings.All) {
                if (candidate.ElementOrdinal == element && candidate.Kind == binding.Kind) {
                    return candidate.Name;
                }
            }

            return binding.Name;
        }

        /// <summary>
        /// Fills built.Tracks and built.Windows for one piece, and needs a current screen and a
        /// non-negative element ordinal. Ids starting with "group." take the nested path, where
        /// each meter or pulser inside the group gets its own value handle. Other pieces bind only
        /// when driven as Bar or Pulse; they bind their own element with no handle, and the drive
        /// in _Process scrubs them.
        /// </summary>
        private void BindTracks(Built built) {
            var screen = Screen;
            if (screen is null || built.Piece.ElementOrdinal < 0) {
                return;
            }
            if (built.Piece.Id.StartsWith("group.", StringComparison.Ordinal)) {
                BindNestedTracks(built, screen);
                return;
            }
            if (built.Piece.Driven != Engine_HudLayout.Drive.Bar
                && built.Piece.Driven != Engine_HudLayout.Drive.Pulse) {
                return;
            }
            BindOwnedTracks(built, screen, built.Piece.ElementOrdinal,
                value: null, pulse: false);
        }

        private void BindNestedTracks(Built built, Engine_UiScreen screen) {
            // Bindings are read from the screen document once and cached in _bindings, which
            // KeyedName also uses.
            _bindings ??= Engine_UiBindings.Read(screen.Document);
            foreach (var binding in _bindings.All) {
                bool pulser = binding.Kind == Engine_UiBindings.Kind.Pulser;
                // Unless StatesTimes is set, layout meters are not animated; their element is only
                // passed to HoldAndroidHealthPlace.
                bool layout = Engine_UiBindings.IsLayoutMeter(binding.Name) && !StatesTimes;
                if (layout) {
                    HoldAndroidHealthPlace(built, screen, binding.ElementOrdinal);
                    continue;
                }

                if (binding.Kind != Engine_UiBindings.Kind.Meter && !pulser) {
                    continue;
                }

                if (binding.ElementOrdinal == built.Piece.ElementOrdinal && !StatesTimes) {
                    continue; // the body's own — BindOwnedTracks above
                }

                // Only bindings under the piece's element are bound. With StatesTimes, timeOrdinal
                // is the binding's element, so StatedTime can drive it; otherwise -1 leaves the
                // timing to the value handle.
                if (InSubtree(screen, binding.ElementOrdinal, built.Piece.ElementOrdinal)) {
                    BindOwnedTracks(built, screen, binding.ElementOrdinal,
                        value: Engine_HudValues.Handle.For(KeyedName(built, binding)), pulse: pulser,
                        timeOrdinal: StatesTimes ? binding.ElementOrdinal : -1);
                }
            }
        }

        /// <summary>
        /// Binds the animation tracks and visibility windows of one element subtree. A track's
        /// target is the piece's own node for its own element; otherwise it is the clone node bound
        /// to that ordinal, or else a descendant of built.Node found by the authored name. Tracks
        /// whose node cannot be found are dropped.
        /// </summary>
        private void BindOwnedTracks(Built built, Engine_UiScreen screen, int element,
            Engine_HudValues.Handle? value, bool pulse, int timeOrdinal = -1) {
            foreach (var (animation, target) in Engine_UiTimeline.Tracks(screen, element)) {
                bool own = animation.ElementOrdinal == built.Piece.ElementOrdinal;
                Node3D? node = own ? built.Node
                    : built.Binding.NodeFor(animation.ElementOrdinal)
                        ?? Engine_UiTheme.FindByName(built.Node,
                            screen.Nodes[animation.ElementOrdinal].Name) as Node3D;
                // A UV vertical-scale track whose element has no node of its own uses the nearest
                // ancestor that has a bound node.
                if (node is null && target == Engine_UiTimeline.Target.UvScaleV) {
                    for (var ancestor = screen.Nodes[animation.ElementOrdinal].Parent;
                         ancestor != null && node is null;
                         ancestor = ancestor.Parent) {
                        node = built.Binding.NodeFor(ancestor.Ordinal);
                    }
                }

                if (node is null) {
                    continue;
                }

                var source = screen.Nodes[animation.ElementOrdinal];
                // Only the piece's own element starts from its authored X or Y; tracks on other
                // nodes start from 0.
                float initial = target switch {
                    Engine_UiTimeline.Target.PositionX => own ? source.PositionX : 0f,
                    Engine_UiTimeline.Target.PositionY => own ? source.PositionY : 0f,
                    _ => 0f,
                };
                built.Tracks.Add(new BoundTrack(
                    animation, node, target, initial, value, pulse, timeOrdinal));
            }

            // Windows are taken from the slide playing for this element's live state. With no
            // slide list, or a state outside it, slide 0 is used.
            int stateForWindows = built.StateOf(element);
            var slides = LiveSlides;
            int slideForWindows = slides is not null
                && stateForWindows >= 0 && stateForWindows < slides.Count
                ? slides[stateForWindows] : 0;
            var playing = Engine_UiTimeline.PlayingSlide(screen.Document, element, slideForWindows);
            foreach (var window in Engine_UiTimeline.Windows(screen, element, playing, timeOrdinal >= 0)) {
                // A window with no bound slot (negative) is skipped.
                int slot = built.Binding.SlotFor(window.Ordinal);
                if (slot < 0) {
                    continue;
                }

                built.Windows.Add(new BoundWindow(slot, window, value, pulse, timeOrdinal));
                // Each window is gated at once as at time 0, so its slot starts in the state the
                // timeline has at its start.
                built.Binding.Gate(slot, window.IsOpen(0f));
            }
        }

        /// <summary>
        /// Re-gates only the windows whose Value equals the given handle at time t; passing null
        /// matches windows that carry no handle.
        /// </summary>
        private static void GateWindows(Built built, Engine_HudValues.Handle? value, float t) {
            foreach (var window in built.Windows) {
                if (window.Value == value) {
                    built.Binding.Gate(window.Slot, window.Window.IsOpen(t));
                }
            }
        }

        /// <summary>
        /// Turns a handle's current value into a timeline time. A remap entry for the handle's name
        /// wins: "none" gives null, and any other source is read as a ratio and multiplied by 10.
        /// Otherwise pulser fractions are clamped to 0–1 and scaled by 1000, and meters are clamped
        /// to 0–100 and scaled by 10. For example, a meter of 42 gives 420 and a pulse of 0.25
        /// gives 250. A missing value gives null.
        /// </summary>
        private float? NestedTime(Built built, Engine_HudValues.Handle handle, bool pulse) {
            var remap = built.Remap;
            if (remap != null && remap.TryGetValue(handle.Name, out var source)) {
                return source == "none"
                    ? null
                    : Engine_UiValueSources.Ratio(source, SourcesFor(built)) * 10f;
            }
            return pulse
                ? (Values.Pulser(handle) is { } fraction ? Mathf.Clamp(fraction, 0f, 1f) * 1000f : null)
                : (Values.Meter(handle) is { } meter ? Mathf.Clamp(meter, 0f, 100f) * 10f : null);
        }

        /// <summary>
        /// Replays a nested piece's tracks and windows. A guest-stated time from StatedTime takes
        /// priority, then the handle's time from NestedTime. With neither, the track or window is
        /// left untouched this walk.
        /// </summary>
        private void ScrubNested(Built built, Vector2 at, Engine_UiElementResolve? resolve) {
            foreach (var track in built.Tracks) {
                var stated = StatedTime(built, track.TimeOrdinal);
                if (stated is { } shownFor) {
                    ApplyTrack(built, track, at, shownFor, resolve);
                    continue;
                }
                if (track.Value is not { } value) {
                    continue;
                }
                var time = NestedTime(built, value, track.Pulse);
                if (time is { } ticks) {
                    ApplyTrack(built, track, at, ticks, resolve);
                }
            }

            foreach (var window in built.Windows) {
                var stated = StatedTime(built, window.TimeOrdinal);
                if (stated is { } owned) {
                    built.Binding.Gate(window.Slot, window.Window.IsOpen(owned));
                    continue;
                }
                if (window.Value is not { } value) {
                    continue;
                }
                var time = NestedTime(built, value, window.Pulse);
                if (time is { } ticks) {
                    built.Binding.Gate(window.Slot, window.Window.IsOpen(ticks));
                }
            }
        }

        /// <summary>
        /// Returns the guest-stated time for an element. It gives null when the ordinal is
        /// negative, there are no live times, the element's state index is outside the list, or the
        /// entry is empty. Present values are clamped to 0–1000, so 1200 becomes 1000.
        /// </summary>
        private float? StatedTime(Built built, int ordinal) {
            if (ordinal < 0 || LiveTimes is not { } times) {
                return null;
            }
            int live = built.StateOf(ordinal);
            if (live < 0 || live >= times.Count) {
                return null;
            }
            return times[live] is { } present
                ? Mathf.Clamp(present, 0f, 1000f) : null;
        }

        private static bool InSubtree(Engine_UiScreen screen, int element, int root) {
            return Engine_UiTimeline.InSubtree(screen, element, root);
        }

        /// <summary>
        /// Zeroes the static profiling counters that _Process accumulates through Lap, Walks and
        /// WalkedPieces.
        /// </summary>
        public static void ResetWalkProfile() {
            TicksValues = 0L;
            TicksGates = 0L;
            TicksApply = 0L;
            TicksTexts = 0L;
            TicksPip = 0L;
            TicksPlace = 0L;
            TicksTransform = 0L;
            TicksDrive = 0L;
            WalkedPieces = 0L;
            Walks = 0L;
        }

        /// <summary>
        /// Reports each piece whose id contains match, ignoring case; an empty match reports every
        /// piece. Pieces whose node has been freed are skipped.
        /// </summary>
        public List<Dictionary<string, object?>> Describe(string match) {
            var described = new List<Dictionary<string, object?>>();
            foreach (var built in _built) {
                if (match.Length != 0
                    && !built.Piece.Id.Contains(match, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                if (!GodotObject.IsInstanceValid(built.Node)) {
                    continue;
                }

                // Merges the world-space boxes of every live, visible text mesh. textBounds keeps
                // only the X and Y of position and size, and is null when no mesh qualifies.
                Aabb? bounds = null;
                foreach (var (mesh, _) in built.LiveTextNodes) {
                    if (!GodotObject.IsInstanceValid(mesh) || mesh.Mesh == null || !mesh.IsVisibleInTree()) {
                        continue;
                    }
                    var box = mesh.GlobalTransform * mesh.Mesh.GetAabb();
                    bounds = bounds is { } sofar ? sofar.Merge(box) : box;
                }

                var texts = new List<string>();
                foreach (var (_, text) in built.ShownTexts) {
                    texts.Add(text);
                }

                // position is global, while scale is the node's local X and Y.
                described.Add(new Dictionary<string, object?> {
                    ["id"] = built.Piece.Id,
                    ["visible"] = built.Node.IsVisibleInTree(),
                    ["position"] = new[] {
                        built.Node.GlobalPosition.X, built.Node.GlobalPosition.Y, built.Node.GlobalPosition.Z },
                    ["scale"] = new[] { built.Node.Scale.X, built.Node.Scale.Y },
                    ["textBounds"] = bounds is { } found
                        ? new[] { found.Position.X, found.Position.Y, found.Size.X, found.Size.Y }
                        : null,
                    ["texts"] = texts,
                    ["children"] = built.Node.GetChildCount(),
                    ["tracks"] = DescribeTracks(built),
                });
            }
            return described;
        }

        /// <summary>
        /// Gives one entry per bound track. Node name and position are null when the target node
        /// has been freed; stated and nested show the times a scrub would use right now.
        /// </summary>
        private List<Dictionary<string, object?>> DescribeTracks(Built built) {
            var described = new List<Dictionary<string, object?>>();
            foreach (var track in built.Tracks) {
                bool alive = GodotObject.IsInstanceValid(track.Node);
                described.Add(new Dictionary<string, object?> {
                    ["element"] = track.Animation.ElementOrdinal,
                    ["target"] = track.Target.ToString(),
                    ["node"] = alive ? track.Node.Name.ToString() : null,
                    ["nodePosition"] = alive ? new[] { track.Node.Position.X, track.Node.Position.Y } : null,
                    ["timeOrdinal"] = track.TimeOrdinal,
                    ["stated"] = StatedTime(built, track.TimeOrdinal),
                    ["nested"] = track.Value is { } value ? NestedTime(built, value, track.Pulse) : null,
                });
            }
            return described;
        }

        public override void _Process(double delta) {
            // Only views on seats other than PlayerTwo publish themselves as Current.
            if (Seat != Engine_UiSeats.Seat.PlayerTwo) {
                Current = this;
            }
            using var phase = Engine_FramePhases.Measure("hudview");
            // A disabled view hides and skips everything, including the mod meters.
            if (!Enabled) {
                Visible = false;
                return;
            }

            var frame = SeatFrame;
            // While the seat frame is partial, its transform at time 0 is applied. Once the frame
            // is whole again, identity is restored a single time, with _seated recording whether a
            // partial transform is in place.
            if (!frame.IsWhole || _seated) {
                Transform = frame.IsWhole ? Transform3D.Identity : frame.Transform(0f);
                _seated = !frame.IsWhole;
            }
            if (_modPieces != null) {
                _modPieces.Window = frame.Window;
            }
            // Mod meters are driven before the empty check, so they run even when no pieces are
            // built.
            DriveModMeters(frame);
            if (_built.Count == 0) {
                return;
            }
            if (ReadsValues) {
                Values.Advance((float)delta);
            }

            // Skips the walk when nothing it depends on has changed since the last walk: same
            // guest frame, no seeking, and the same pip, window, seat and frame. Suppression and
            // expression players are compared only for seats other than Whole.
            if (_refreshed && !Engine_GuestFrame.Changed && !Values.Seeking
                && ExpressionPip == _placedPip
                && Window == _placedWindow && Seat == _placedSeat && frame == _placedFrame
                && (Seat == Engine_UiSeats.Seat.Whole
                    || Suppressed == _placedSuppressed && ExpressionPlayers == _placedExpression)) {
                return;
            }

            // Values are reread only on the first walk or after the guest frame changed. Walks
            // triggered by anything else, such as a moved window, reuse the values already read.
            bool reread = !_refreshed || Engine_GuestFrame.Changed;
            _placedWindow = Window;
            _placedSeat = Seat;
            _placedFrame = frame;
            _placedSuppressed = Suppressed;
            _placedExpression = ExpressionPlayers;
            _placedPip = ExpressionPip;
            // The snapshot is stored before the visibility check below, so a hidden view is not
            // walked again while the early-out conditions above keep holding.
            _refreshed = true;
            Walks++;

            // Mark and Lap bracket each stage, adding its elapsed ticks into the matching Ticks
            // counter.
            long mark = Engine_UiCloneBinding.Mark();
            if (reread && ReadsValues) {
                Values.Read();
            }
            Engine_UiCloneBinding.Lap(ref TicksValues, ref mark);
            Visible = Values.Live && !Suppressed;
            if (!Visible) {
                return;
            }

            var extent = frame.Extent;
            float scale = Engine_HudLayout.Scale(extent);
            // Per-walk explanation counters and lists start empty. _coloured is rebuilt with every
            // LiveColours index that has a value, for TintStated.
            _hiddenByState = 0;
            _hiddenByValue = 0;
            _hiddenByDrive = 0;
            _why.Clear();
            _culprits.Clear();
            _coloured.Clear();
            var colours = LiveColours;
            if (colours != null) {
                for (int index = 0; index < colours.Count; index++) {
                    if (colours[index].HasValue) {
                        _coloured.Add(index);
                    }
                }
            }

            foreach (var built in _built) {
                WalkedPieces++;
                long lap = Engine_UiCloneBinding.Mark();

                if (built.StandsIn) {
                    var place = Engine_HudLayout.Place(built.Piece, extent);
                    var widget = Engine_HudWidgets.FindByName(built.Piece.Art);
                    var half = (widget != null ? widget.Size : Vector2.Zero) * built.ExtraScale * scale * 0.5f;
                    var offset = new Vector2(
                        -(built.Piece.Anchor.X - 0.5f) * 2f * half.X,
                        (built.Piece.Anchor.Y - 0.5f) * 2f * half.Y);
                    built.Node.Position = new Vector3(place.X + offset.X, place.Y + offset.Y, 0.4f);
                    built.Node.Scale = new Vector3(scale, scale, 1f);
                    built.Node.Visible = true;
                    continue;
                }

                if (!Admits(built.Rules)) {
                    built.Node.Visible = false;
                    continue;
                }

                int state = built.StateOrdinal;
                var resolved = ResolvedFor(built, reread);
                // Group pieces whose own element resolves to opacity at or below 0.001 are hidden
                // before the active check.
                if (state >= 0
                    && built.Piece.Id.StartsWith("group.", StringComparison.Ordinal)
                    && resolved != null
                    && state < resolved.Opacity.Length && resolved.Opacity[state] <= 0.001f) {
                    built.Node.Visible = false;
                    _hiddenByState++;
                    if (_explain) {
                        Note(built, $"element {state} resolves dark on slide '{LiveSlideName(state)}'");
                    }
                    continue;
                }

                // Without slide overrides, activity comes from ElementActive. With them, it needs
                // the resolved Drawn flag and an opacity above 0.01. A piece with a negative state
                // is never inactive, while one with a state but no data for it is inactive.
                bool inactive;
                if (built.SlideOverrides is not { Count: > 0 }) {
                    inactive = state >= 0
                        && (ElementActive is not { } active || state >= active.Length || !active[state]);
                } else {
                    inactive = state >= 0
                        && (resolved == null || state >= resolved.Drawn.Length || !resolved.Drawn[state]
                            || resolved.Opacity[state] <= 0.01f);
                }

                if (inactive) {
                    built.Node.Visible = false;
                    _hiddenByState++;
                    if (_explain) {
                        var current = Resolve;
                        Note(built, current != null && state < current.Drawn.Length
                            ? $"element {state} INACTIVE (drawn={current.Drawn[state]} opacity={current.Opacity[state]:0.00})"
                                + Culprit(state, current)
                            : $"element {state} INACTIVE (no resolve)");
                    }
                    continue;
                }

                // Resolved visuals, icon and bars come first, then the expression pip, then tints.
                // TintStated runs before the text pass so that texts it invalidated are repainted
                // in this same walk.
                built.Node.Visible = !HiddenAsSlab(built);
                Engine_UiCloneBinding.Lap(ref TicksGates, ref lap);
                if (resolved != null) {
                    built.Binding.Apply(resolved, LiveTextures, LiveTransform);
                }
                PaintCloneIcon(built);
                RescaleClonedBars(built);
                Engine_UiCloneBinding.Lap(ref TicksApply, ref lap);
                if (built.Piece.Id == "group.ExpressionMeter.ExpressionMeter") {
                    DrivePip(built);
                }
                Engine_UiCloneBinding.Lap(ref TicksPip, ref lap);
                TintStated(built);

                // Each live text mesh is repainted only when the text chosen from the live,
                // authored and stated candidates differs from the text recorded in ShownTexts.
                if (built.LiveTextNodes.Count != 0 && LiveTexts is { } liveTexts && Theme != null) {
                    foreach (var (mesh, ordinal) in built.LiveTextNodes) {
                        int textState = built.StateOf(ordinal);
                        string? live = textState >= 0 && textState < liveTexts.Length
                            ? liveTexts[textState] : null;
                        built.AuthoredTexts.TryGetValue(ordinal, out var authored);
                        string? stated = StatedText(ordinal, textState);
                        string paint = LiveTextToPaint(built.Piece.Id, live, authored, stated);
                        if (!built.ShownTexts.TryGetValue(ordinal, out var shown) || shown != paint) {
                            built.ShownTexts[ordinal] = paint;
                            if (GodotObject.IsInstanceValid(mesh)) {
                                Theme.SetMeshText(mesh, paint);
                            }
                        }
                    }
                }
                Engine_UiCloneBinding.Lap(ref TicksTexts, ref lap);

                // Position builds up from the layout point. The stated delta and art shift scale
                // with the HUD, the Android cutout drop lowers Y, and pieces under the centre
                // mover shift along X while the d-pad is centred.
                var at = Engine_HudLayout.Place(built.Piece, extent);
                at += StatedDelta(built) * scale;
                at.Y -= AndroidCutoutDrop(built, frame, at);
                if (built.ArtShift != Vector3.Zero) {
                    var shift = built.Authored * built.ArtShift;
                    at += new Vector2(shift.X, shift.Y) * scale * built.ExtraScale;
                }
                if (_centreMover >= 0
                    && Values.DpadCentered.GetValueOrDefault()
                    && Screen is { } screen
                    && built.Piece.ElementOrdinal >= 0
                    && InSubtree(screen, built.Piece.ElementOrdinal, _centreMover)) {
                    at.X += _centreDelta * scale;
                }
                Engine_UiCloneBinding.Lap(ref TicksPlace, ref lap);

                var was = built.Node.Transform;
                // A bar without tracks keeps its current origin and only rescales here. When
                // LastBar already matches both the wanted and the current transform, the bar
                // counts as settled and the node is not written.
                bool untrackedBar = built.Piece.Driven == Engine_HudLayout.Drive.Bar && built.Tracks.Count == 0;
                var want = new Transform3D(
                    built.Authored.Scaled(new Vector3(scale * built.ExtraScale, scale * built.ExtraScale, 1f)),
                    untrackedBar ? was.Origin : new Vector3(at.X, at.Y, built.Piece.Depth));
                bool settled = untrackedBar
                    && built.LastBar is { } last
                    && last.Item1 == want
                    && last.Item5 == was;
                // Writing only on a change avoids reassigning an identical transform every walk.
                if (want != was && !settled) {
                    built.Node.Transform = want;
                }
                Engine_UiCloneBinding.Lap(ref TicksTransform, ref lap);

                switch (built.Piece.Driven) {
                    case Engine_HudLayout.Drive.Bar:
                        if (built.Tracks.Count > 0) {
                            ScrubTracks(built, at, resolved);
                        } else {
                            DriveBar(built, at, scale, want, was, settled);
                        }
                        break;
                    case Engine_HudLayout.Drive.Pulse:
                        // A pulse with tracks is scrubbed at its fraction clamped to 0–1 and
                        // scaled to 0–1000, so 0.6 gives 600. With no fraction, nothing is
                        // scrubbed.
                        if (built.Tracks.Count > 0 && Values.Pulser(built.Value) is { } fraction) {
                            ScrubAt(built, at, Mathf.Clamp(fraction, 0f, 1f) * 1000f, resolved);
                        }
                        break;
                    case Engine_HudLayout.Drive.Text:
                        DriveText(built);
                        break;
                    default:
                        if (built.Tracks.Count > 0) {
                            ScrubNested(built, at, resolved);
                        }
                        break;
                }
                Engine_UiCloneBinding.Lap(ref TicksDrive, ref lap);

                // A node that is hidden after the drive, but not as a slab, counts as hidden by
                // the drive.
                if (!built.Node.Visible && !HiddenAsSlab(built)) {
                    _hiddenByDrive++;
                    if (_explain) {
                        Note(built, "the drive found no value for '" + built.Piece.Value + "'");
                    }
                }
            }

            // Collects the handles the pieces read: each piece's own value when it names one, plus
            // each track handle not already collected. The description is logged only when its key
            // changes.
            var wanted = _wanted;
            wanted.Clear();
            foreach (var built in _built) {
                if (built.Piece.Value.Length != 0) {
                    wanted.Add(built.Value);
                }
                foreach (var track in built.Tracks) {
                    if (track.Value is { } handle && !wanted.Contains(handle)) {
                        wanted.Add(handle);
                    }
                }
            }

            long publishedKey = Values.DescribeKey(wanted);
            if (publishedKey != _publishedKey) {
                _publishedKey = publishedKey;
                GD.Print(Layout.Describe(extent) + "; " + Values.Describe(wanted));
            }

            DrawModernPanels();

            // Builds an order-sensitive hash of the visible piece ids, starting at 17 and folding
            // in each id by multiplying by 1000003 and xoring. A change logs the visible list and
            // sets _explain. The next walk that runs then records why pieces were hidden and
            // prints the reasons at its end.
            long visibleKey = 17L;
            int visibleCount = 0;
            foreach (var built in _built) {
                if (built.Node.Visible) {
                    visibleCount++;
                    visibleKey = visibleKey * 1000003L ^ built.Piece.Id.GetHashCode();
                }
            }

            if (visibleKey != _visibleKey) {
                _visibleKey = visibleKey;
                var ids = new List<string>(visibleCount);
                foreach (var built in _built) {
                    if (built.Node.Visible) {
                        ids.Add(built.Piece.Id);
                    }
                }
                GD.Print($"{Tag} visible ({ids.Count} of {_built.Count}): {string.Join("  ", ids)}");
                _explain = true;
                return;
            }

            if (_explain) {
                _explain = false;
                // Reads "all" when fewer than WhyCap reasons were kept; otherwise the count is
                // labelled as the first WhyCap.
                string listed = _why.Count < WhyCap ? "all" : $"first {WhyCap}";
                GD.Print($"{Tag} hidden — {_hiddenByState} by the guest's element state, "
                    + $"{_hiddenByValue} by an unpublished channel before the drive (should be 0), "
                    + $"{_hiddenByDrive} by the drive itself; {listed} {_why.Count}: "
                    + string.Join("  ", _why));
                if (_culprits.Count > 0) {
                    var culprits = new List<string>();
                    foreach (var (where, count) in _culprits) {
                        culprits.Add($"{where} x{count}");
                    }
                    // Culprits are sorted by their text so the printed order does not depend on
                    // dictionary order.
                    culprits.Sort();
                    GD.Print("[hud] dark at: " + string.Join("  ", culprits));
                }
            }
        }

        /// <summary>
        /// Log prefix for this view, with the PlayerTwo seat marked separately.
        /// </summary>
        private string Tag => Seat != Engine_UiSeats.Seat.PlayerTwo ? "[hud]" : "[hud p2]";

        /// <summary>
        /// Hides the view while set. For seats other than Whole, a change in it also forces a new
        /// walk.
        /// </summary>
        public bool Suppressed { get; set; }
    }
}
