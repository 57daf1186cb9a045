using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;

namespace Peldelix.Ui
{
    /// <summary>
    /// Every element of one screen, reconciled for the current frame.
    /// </summary>
    public sealed class Engine_UiElementResolve
    {
        /// <summary>One SLIDE's per-element release summary: every element the slide's entries address
        /// (in authored order), their activity, and the elements whose opacity the slide writes —
        /// folded once per slide instead of rescanning its commands per element.</summary>
        internal sealed class SlideRelease
        {
            /// <summary>
            /// Ordinals and Actives run parallel, one pair per slide entry in authored order; an
            /// element may appear more than once.
            /// </summary>
            public required int[] Ordinals { get; init; }
            public required bool[] Actives { get; init; }
            /// <summary>
            /// Distinct element ordinals in no set order, because they come from a hash set.
            /// </summary>
            public required int[] Opacities { get; init; }
        }

        /// <summary>
        /// Hashed once and compared against command ids and animation attribute ids.
        /// </summary>
        public static readonly uint OpacityAttribute = Engine_GameHash.AttributeId("opacity");

        /// <summary>Instance number of the running <see cref="BgfSlide"/> for each owner, or 0 when none
        /// applies. Carries across frames so the tick can detect change.</summary>
        private int[] _slidesShown = Array.Empty<int>();
        /// <summary>Per owner: the serial of the change that last switched its slide.</summary>
        private int[] _slideStamp = Array.Empty<int>();
        /// <summary>
        /// Only ever grows, so a higher stamp always marks a later slide switch; stamp 0 means "not
        /// switched since the last resize".
        /// </summary>
        private int _slideStampCounter;

        /// <summary>
        /// Every per-element array is sized to the screen's node count. The starting state is
        /// drawn, fully opaque, active, and posed at the authored position, scale and opacity.
        /// </summary>
        public Engine_UiElementResolve(Engine_UiScreen screen)
        {
            _screen = screen;
            int count = screen.Nodes.Length;
            Drawn = new bool[count];
            Opacity = new float[count];
            Own = new float[count];
            Stated = new bool[count];
            Active = new bool[count];
            Canvas = new Vector2[count];
            _slid = new bool[count];
            _slidOpacity = new float[count];
            SlidPosition = new Vector3[count];
            SlidScale = new Vector3[count];
            for (int ordinal = 0; ordinal < count; ordinal++)
            {
                Drawn[ordinal] = true;
                Opacity[ordinal] = 1f;
                Own[ordinal] = 1f;
                Active[ordinal] = true;
                _slid[ordinal] = true; // no slide has run: the stated pose, no attribute moved
                UiNode node = screen.Nodes[ordinal];
                _slidOpacity[ordinal] = node.Opacity;
                SlidPosition[ordinal] = new Vector3(node.PositionX, node.PositionY, node.PositionZ);
                SlidScale[ordinal] = new Vector3(node.ScaleX, node.ScaleY, node.ScaleZ);
            }
            // Computed once here; Apply never moves the canvas positions.
            ResolveCanvas();
        }

        /// <summary>The SLIDE's canvas position: each element's stated local position composed with
        /// everything above it.</summary>
        public static Vector2 CanvasPosition(UiNode node)
        {
            // Each ancestor scales, then offsets: (10, 0) under a parent at (100, 50) with scale 2
            // gives (120, 50). Rotation and Z are ignored.
            Vector2 position = new Vector2(node.PositionX, node.PositionY);
            for (UiNode ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                position = new Vector2(ancestor.PositionX + ancestor.ScaleX * position.X, ancestor.PositionY + ancestor.ScaleY * position.Y);
            }
            return position;
        }

        private void ResolveCanvas()
        {
            UiNode[] nodes = _screen.Nodes;
            for (int ordinal = 0; ordinal < nodes.Length; ordinal++)
            {
                Canvas[ordinal] = CanvasPosition(nodes[ordinal]);
            }
        }

        /// <summary>Reconcile this frame: when the running slide instances changed, re-derive the slid
        /// pose of every element from the screen's slide state; then fold activity, forced switches,
        /// closed elements and opacity (stated, else animated, else slid) down the parent chain.</summary>
        public void Apply(IReadOnlyList<int> slides, IReadOnlyList<bool> active, IReadOnlyList<float?> opacity, IReadOnlyList<bool> switchedOn = null)
        {
            UiNode[] nodes = _screen.Nodes;
            bool[] activeArray = active as bool[];
            bool[] switchedArray = switchedOn as bool[];
            float?[] opacityArray = opacity as float?[];
            int activeCount = active != null ? active.Count : 0;
            int switchedCount = switchedOn != null ? switchedOn.Count : 0;
            int opacityCount = opacity != null ? opacity.Count : 0;
            // The slid pose is re-derived only when the slide instances change; a null list keeps
            // the previous pose. SlidesChanged also records the new instances, so it must run once
            // per call.
            if (slides != null && SlidesChanged(slides))
            {
                BgfSlideState state = _screen.Document.ComputeSlideState(
                    (owner, owned) =>
                    {
                        // An owner outside the list, or asking for instance 0 or less, has no
                        // running slide.
                        if (owner < 0 || owner >= slides.Count || slides[owner] <= 0)
                        {
                            return null;
                        }
                        // Instances are 1-based over non-master slides only: wanted 2 picks the
                        // second non-master slide the owner holds.
                        int wanted = slides[owner];
                        int seen = 0;
                        foreach (BgfSlide slide in owned)
                        {
                            if (!slide.IsMaster && ++seen == wanted)
                            {
                                return slide;
                            }
                        }
                        return null;
                    },
                    owner => owner >= 0 && owner < _slideStamp.Length ? _slideStamp[owner] : 0,
                    AncestorsWinAtRest);
                for (int ordinal = 0; ordinal < nodes.Length; ordinal++)
                {
                    // Elements beyond the computed state count as left on by their slide.
                    _slid[ordinal] = ordinal >= state.Active.Length || state.Active[ordinal];
                    UiNode node = nodes[ordinal];
                    SlidPosition[ordinal] = new Vector3(
                        _screen.AttributeUnder(state, ordinal, "position.x", node.PositionX),
                        _screen.AttributeUnder(state, ordinal, "position.y", node.PositionY),
                        _screen.AttributeUnder(state, ordinal, "position.z", node.PositionZ));
                    SlidScale[ordinal] = new Vector3(
                        _screen.AttributeUnder(state, ordinal, "scale.x", node.ScaleX),
                        _screen.AttributeUnder(state, ordinal, "scale.y", node.ScaleY),
                        _screen.AttributeUnder(state, ordinal, "scale.z", node.ScaleZ));
                    _slidOpacity[ordinal] = _screen.AttributeUnder(state, ordinal, "opacity", node.Opacity);
                }
                // Bumped only when the slid pose was re-derived.
                SlideRevision++;
            }
            // A parent's Drawn and Opacity count as this frame's only if its ordinal is lower; a
            // parent later in the array contributes last frame's values.
            for (int ordinal = 0; ordinal < nodes.Length; ordinal++)
            {
                UiNode node = nodes[ordinal];
                bool parentDrawn = node.Parent == null || Drawn[node.Parent.Ordinal];
                float parentOpacity = node.Parent != null ? Opacity[node.Parent.Ordinal] : 1f;
                // A missing or short activity list counts as active. The array casts skip
                // interface indexing when the caller passes plain arrays.
                bool isActive = active == null || ordinal >= activeCount || (activeArray != null ? activeArray[ordinal] : active[ordinal]);
                Active[ordinal] = isActive;
                // A forced switch overrides only the slide's off state, not inactivity, a hidden
                // parent or an animation's closure.
                bool forced = switchedOn != null && ordinal < switchedCount && (switchedArray != null ? switchedArray[ordinal] : switchedOn[ordinal]);
                bool[] closed = Closed;
                bool isClosed = closed != null && ordinal < closed.Length && closed[ordinal];
                Drawn[ordinal] = isActive && (_slid[ordinal] || forced) && parentDrawn && !isClosed;
                float? stated = opacity != null && ordinal < opacityCount
                    ? (opacityArray != null ? opacityArray[ordinal] : opacity[ordinal])
                    : null;
                float animated = AnimatedValue(ordinal, Engine_UiSlidePlayback.Channel.Opacity);
                // Precedence is stated, then animated (NaN means none), then slid. Stated and
                // animated values are clamped to 0..100; the slid value is not.
                float own = stated.HasValue
                    ? Mathf.Clamp(stated.Value, 0f, 100f)
                    : !float.IsNaN(animated) ? Mathf.Clamp(animated, 0f, 100f) : _slidOpacity[ordinal];
                Stated[ordinal] = stated.HasValue;
                // Opacity works in 0..100 until here: a stated 50 under a parent at 0.8 gives Own
                // 0.5 and Opacity 0.4.
                Own[ordinal] = own / 100f;
                Opacity[ordinal] = parentOpacity * Own[ordinal];
            }
        }

        /// <summary>Release a slide's entries: every element it addresses takes its entry's activity,
        /// and every element whose opacity the slide writes drops its stated opacity.</summary>
        /// <returns>How many stated opacities the release flushed.</returns>
        public static int ReleaseSlideEntries(Engine_BgfDocument file, BgfSlide slide, bool[] active, float?[] stated)
        {
            // The fold is computed on a slide's first release and cached on the slide for every
            // later one.
            SlideRelease release = slide.Release ??= FoldRelease(file, slide);
            int[] ordinals = release.Ordinals;
            bool[] entryActives = release.Actives;
            for (int i = 0; i < ordinals.Length; i++)
            {
                int ordinal = ordinals[i];
                // Ordinals outside either array are skipped silently.
                if (ordinal >= 0 && ordinal < stated.Length && ordinal < active.Length)
                {
                    active[ordinal] = entryActives[i];
                }
            }
            int flushed = 0;
            foreach (int ordinal in release.Opacities)
            {
                // Only opacities that were actually stated are cleared and counted.
                if (ordinal >= 0 && ordinal < stated.Length && stated[ordinal].HasValue)
                {
                    stated[ordinal] = null;
                    flushed++;
                }
            }
            return flushed;
        }

        /// <summary>The per-element fold over the slide's commands and started animations (above).</summary>
        private static SlideRelease FoldRelease(Engine_BgfDocument file, BgfSlide slide)
        {
            ReadOnlySpan<BgfSlideEntry> entries = slide.Entries;
            var ordinals = new int[entries.Length];
            var actives = new bool[entries.Length];
            var opacityOf = new HashSet<int>();
            for (int i = 0; i < entries.Length; i++)
            {
                ref readonly BgfSlideEntry entry = ref entries[i];
                ordinals[i] = entry.ElementOrdinal;
                actives[i] = entry.Active;
                // One opacity command is enough to mark the element; null commands count as none.
                foreach (BgfAttribute command in entry.Commands ?? Array.Empty<BgfAttribute>())
                {
                    if (command.Id == OpacityAttribute) { opacityOf.Add(entry.ElementOrdinal); break; }
                }
                foreach (int index in entry.ActivatedAnimations ?? Array.Empty<int>())
                {
                    // Out-of-range animation indices are ignored. The animation's own element is
                    // marked, which need not be the entry's element.
                    if (index >= 0 && index < file.Animations.Length && file.Animations[index].AttributeId == OpacityAttribute)
                    {
                        opacityOf.Add(file.Animations[index].ElementOrdinal);
                    }
                }
            }
            var opacities = new int[opacityOf.Count];
            opacityOf.CopyTo(opacities);
            return new SlideRelease { Ordinals = ordinals, Actives = actives, Opacities = opacities };
        }

        /// <summary>The CURRENT SLIDE instance of a slide owner: the non-master SLIDE n-th in author
        /// order. 0 = none running.</summary>
        public static BgfSlide SlideOf(Engine_BgfDocument file, int owner, int wanted)
        {
            // Instance 0 or less means no slide is running.
            if (wanted <= 0)
            {
                return null;
            }
            // The owner index is built on first use and kept on the document. It excludes masters
            // and keeps the document's slide order within each owner.
            Dictionary<int, List<BgfSlide>> byOwner = file.SlidesByOwner;
            if (byOwner == null)
            {
                byOwner = new Dictionary<int, List<BgfSlide>>();
                foreach (BgfSlide slide in file.Slides)
                {
                    if (!slide.IsMaster)
                    {
                        if (!byOwner.TryGetValue(slide.OwnerElement, out List<BgfSlide> group))
                        {
                            byOwner[slide.OwnerElement] = group = new List<BgfSlide>();
                        }
                        group.Add(slide);
                    }
                }
                file.SlidesByOwner = byOwner;
            }
            // wanted is 1-based; asking for more instances than the owner holds gives null.
            return byOwner.TryGetValue(owner, out List<BgfSlide> owned) && wanted <= owned.Count ? owned[wanted - 1] : null;
        }

        private bool SlidesChanged(IReadOnlyList<int> slides)
        {
            int[] array = slides as int[];
            // This quick equality check applies only when the caller passes an int[]; other lists
            // go through the element loop below.
            if (array != null && _slidesShown.AsSpan().SequenceEqual(array))
            {
                return false;
            }
            if (_slidesShown.Length != slides.Count)
            {
                // A resize means the screen's elements changed underneath us (a BUILD replacing the
                // original objects) — start fresh rather than guess which slides stayed alive.
                _slidesShown = new int[slides.Count];
                // Stamps restart at 0, but the counter does not, so later stamps still outrank
                // earlier ones.
                _slideStamp = new int[slides.Count];
                for (int i = 0; i < slides.Count; i++)
                {
                    _slidesShown[i] = slides[i];
                }
                return true;
            }
            bool changed = false;
            for (int i = 0; i < slides.Count; i++)
            {
                if (_slidesShown[i] != slides[i])
                {
                    _slidesShown[i] = slides[i];
                    // Drawn from the shared counter, so the most recent switch on any owner
                    // carries the highest stamp.
                    _slideStamp[i] = ++_slideStampCounter;
                    changed = true;
                }
            }
            return changed;
        }

        private readonly Engine_UiScreen _screen;

        /// <summary>Whether ancestors' rest state wins over in-flight animation when the slide state
        /// is computed.</summary>
        public bool AncestorsWinAtRest { get; init; }

        /// <summary>Whether each element is drawn.</summary>
        public bool[] Drawn { get; }

        /// <summary>Reconciled opacity, 0..1.</summary>
        public float[] Opacity { get; }

        /// <summary>Reconciled opacity of the element alone, before ancestors cascade.</summary>
        public float[] Own { get; }

        /// <summary>Whether the reconciled opacity came from a stated value.</summary>
        public bool[] Stated { get; }

        /// <summary>Reconciled activity: the caller's flags, true where none were given.</summary>
        public bool[] Active { get; }

        private readonly bool[] _slid;
        private readonly float[] _slidOpacity;

        /// <summary>Whether the element's current slide leaves it active (true while no slide ran).</summary>
        public bool[] Slid => _slid;

        /// <summary>Why an element is not drawn: the first element up its parent chain that is inactive
        /// or switched off by its slide, or empty when the element is drawn.</summary>
        public string WhyDark(int ordinal)
        {
            UiNode[] nodes = _screen.Nodes;
            // Out-of-range or drawn elements give an empty string.
            if (ordinal < 0 || ordinal >= nodes.Length || Drawn[ordinal])
            {
                return string.Empty;
            }
            for (UiNode node = nodes[ordinal]; node != null; node = node.Parent)
            {
                int at = node.Ordinal;
                // An inactive element reports as "globalactive"; an active one left off by its
                // slide reports its slide.
                if (at >= 0 && at < Drawn.Length && (!Active[at] || !_slid[at]))
                {
                    return $"'{node.Name}'#{at} ({(Active[at] ? "its SLIDE" : "globalactive")})";
                }
            }
            // Reached when no element up the chain is inactive or switched off by its slide, for
            // example an element closed by an animation.
            return "no element at fault (a parent chain we did not resolve)";
        }

        /// <summary>Canvas position: each element's authored position composed with its ancestors'.</summary>
        public Vector2[] Canvas { get; }

        /// <summary>The element's local position under its running slide.</summary>
        public Vector3[] SlidPosition { get; }

        /// <summary>The element's local scale under its running slide.</summary>
        public Vector3[] SlidScale { get; }

        /// <summary>Animated channel values, thirteen per element, or null when nothing animates.</summary>
        public float[] Animated { get; private set; }

        /// <summary>Per element: whether an animation has closed it, hiding it whatever else holds.</summary>
        public bool[] Closed { get; private set; }

        /// <summary>Counts every change of the running slides.</summary>
        public int SlideRevision { get; private set; }

        /// <summary>
        /// Both arrays are kept by reference and read on the next Apply; null clears them.
        /// </summary>
        public void Animate(float[] animated, bool[] closed)
        {
            Animated = animated;
            Closed = closed;
        }

        public UiNode Node(int ordinal) => _screen.Nodes[ordinal];

        /// <summary>The element's animated value on one channel, or NaN when none is known.</summary>
        public float AnimatedValue(int ordinal, Engine_UiSlidePlayback.Channel channel)
        {
            float[] animated = Animated;
            // Thirteen floats per element, with the channel as the offset: ordinal 2 on channel 3
            // reads index 29.
            return animated == null || ordinal < 0 || ordinal * 13 + (int)channel >= animated.Length ? float.NaN : animated[ordinal * 13 + (int)channel];
        }

        /// <summary>The reconciled opacity of the element's parent, 1 at the root.</summary>
        public float OpacityAbove(int ordinal)
        {
            if (ordinal >= 0 && ordinal < _screen.Nodes.Length)
            {
                UiNode parent = _screen.Nodes[ordinal].Parent;
                if (parent != null && parent.Ordinal >= 0 && parent.Ordinal < Opacity.Length)
                {
                    return Opacity[parent.Ordinal];
                }
            }
            return 1f;
        }

        /// <summary>
        /// An evaluated track value scaled by the parent's reconciled opacity.
        /// </summary>
        public float TrackOpacity(int ordinal, float evaluated) => evaluated * OpacityAbove(ordinal);
    }
}
