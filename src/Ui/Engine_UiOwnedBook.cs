/*
 * Clones a screen template's chrome art units out of a pattern book, binds the clones to the
 * elements of a screen document, and redraws them each time SetRest or SetLive is called. Build
 * has to run first: it fills the clone binding, the live text fields, the page widgets and the
 * backdrop that every later pass reads. SetRest works out rest slides from host slides, registry
 * slides and authored state, steps the book's own playback clock through them, and hands the
 * result to SetLive. SetLive overlays each host channel on the stated arrays by element path,
 * applies them through the element resolver and the clone binding, then runs the text, tint,
 * meter, page, frame, flow, scroll, text-fit and wide-spread passes. Path lookups, bindings and
 * rest arrays are cached in fields and filled lazily, and a static list of live books feeds the
 * DescribeLive diagnostics.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Godot;
using Peldelix.Core;
using Peldelix.Game;

namespace Peldelix.Ui;

/// <summary>
/// A UI book this view OWNS: one pattern book's art units, cloned and put on screen for a
/// screen template. The view owns its pages, their selection, their transform and their
/// animation. Host channels (values, textures, positions, rotations, slides, switches, opacity,
/// tints) and the registry delegates override the authored state of the elements they name.
/// </summary>
public sealed partial class Engine_UiOwnedBook : Node3D
{
    public Engine_UiTheme Book { get; set; }
    public Engine_UiScreen Document { get; set; }
    public System.Func<uint, Texture2D> ResolveTexture { get; set; }
    /// <summary>
    /// Ordinal to colour for every element ApplyTints tinted on its last run; the next run diffs
    /// against it to know what to restore and what to skip.
    /// </summary>
    Dictionary<int, Godot.Color> _tinted = new();

    /// <summary>Host-driven tints, by element path (<c>StringName</c>-dotted). Applied each
    /// <c>SetLive</c> to every node bearing the element. Replaces, never stacks — a path no
    /// longer listed gets its authored colour back.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, Godot.Color> HostTints { get; set; }

    /// <summary>
    /// Meta key under which a text mesh keeps its authored colour, read back when a host tint is
    /// withdrawn from it.
    /// </summary>
    static readonly StringName AuthoredTextColour = Engine_UiElementTint.AuthoredTextColour;

    /// <summary>
    /// Builds a fresh wanted map from HostTints, restores each previously tinted ordinal that is no
    /// longer wanted, retints only ordinals whose colour changed, then keeps wanted as the new
    /// _tinted. Example: the last call tinted ordinal 5 red and HostTints is now empty, so wanted
    /// is empty, ordinal 5 gets its authored colour back, and _tinted becomes empty so the next
    /// call returns at the first check.
    /// </summary>
    void ApplyTints()
    {
        // Nothing asked for and nothing to undo: skip all path resolution.
        if ((HostTints is { Count: > 0 }) == false && _tinted.Count == 0)
        {
            return;
        }
        var wanted = new System.Collections.Generic.Dictionary<int, Godot.Color>();
        if (HostTints is { Count: > 0 })
        {
            foreach (var (path, colour) in HostTints)
            {
                // One path can name several elements (suffix match), so every matching ordinal
                // gets the colour; a later path naming the same ordinal overwrites the earlier
                // colour.
                foreach (var ordinal in OrdinalsForPath(path))
                {
                    wanted[ordinal] = colour;
                }
            }
        }
        // Paths that match no element leave wanted empty even when HostTints has entries, which is
        // also a no-op when nothing was tinted before.
        if (wanted.Count == 0 && _tinted.Count == 0)
        {
            return;
        }
        // Restore what is no longer asked for: a text's authored colour from its meta, else the
        // element's own quad tint.
        if (Document != null)
        {
            foreach (var (ordinal, _) in _tinted)
            {
                // Still-wanted ordinals are retinted below instead of restored; an ordinal past
                // the document's node count cannot be indexed into Document.Nodes, so it is left
                // as is.
                if (wanted.ContainsKey(ordinal) || ordinal >= Document.Nodes.Length)
                {
                    continue;
                }
                var node = _binding.NodeFor(ordinal);
                if (node is MeshInstance3D text && text.HasMeta(AuthoredTextColour))
                {
                    Tint(ordinal, text.GetMeta(AuthoredTextColour).AsColor());
                }
                else if (Document.Nodes[ordinal].Quad is {} quad)
                {
                    // The quad's RGB becomes the colour and its TintAmount becomes the alpha, e.g.
                    // a quad (1, 0.5, 0) with tint amount 0.3 restores as Color(1, 0.5, 0, 0.3).
                    Tint(ordinal, new Color(quad.R, quad.G, quad.B, quad.TintAmount));
                }
            }
        }
        foreach (var (ordinal, colour) in wanted)
        {
            // An unchanged colour is not reapplied, which spares text meshes a re-render on every
            // SetLive.
            if (!_tinted.TryGetValue(ordinal, out var had) || had != colour)
            {
                Tint(ordinal, colour);
            }
        }
        // The restores happened in this call, so restored ordinals are dropped here and only the
        // current wishes are remembered.
        _tinted = wanted;
    }

    /// <summary>
    /// Tints the bound node of one element; an ordinal with no bound node (never cloned, or
    /// suppressed) is silently skipped.
    /// </summary>
    void Tint(int ordinal, Godot.Color colour)
    {
        var node = _binding.NodeFor(ordinal);
        if (node == null)
        {
            return;
        }
        if (Engine_UiElementTint.Tint(node, colour, false))
        {
            // A text mesh is re-rendered with the text it shows so the new colour reaches its glyphs.
            if (node is MeshInstance3D text && Book != null)
            {
                var field = _fields.Find(f => f.Node == text);
                // A field not yet shown still carries its authored mesh, so it is not re-rendered;
                // ApplyText runs before ApplyTints in SetLive, so Shown already holds this call's
                // text.
                if (field != null && field.EverShown)
                {
                    Book.SetMeshText(text, field.Shown);
                }
            }
        }
    }

    /// <summary>
    /// Host-driven text by element path (<c>StringName</c>-dotted). Substituted into the field at
    /// apply time; absent keys fall back to <see cref="RegistryText"/>, then the game's told text,
    /// then the authored text.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, string> HostValues { get; set; }

    /// <summary>Host-driven texture hashes by element path; 0 leaves the element alone.</summary>
    public IReadOnlyDictionary<string, uint> HostTextures { get; set; }

    /// <summary>Host-driven switches by element path; a switched-on element also switches on its subtree.</summary>
    public IReadOnlyDictionary<string, bool> HostActive { get; set; }

    /// <summary>Host-driven positions by element path; a NaN component keeps the stated one.</summary>
    public IReadOnlyDictionary<string, Vector3> HostPositions { get; set; }

    /// <summary>Host-driven rotations by element path.</summary>
    public IReadOnlyDictionary<string, float> HostRotations { get; set; }

    /// <summary>
    /// Resolves a text-binding hash to its registry-driven value, or <c>null</c> for no opinion.
    /// </summary>
    public System.Func<uint, string> RegistryText { get; set; }

    /// <summary>
    /// Resolves a slide binding (registry, name hash) to the slide it should write, or
    /// <c>null</c> for no opinion. A host slide for the same element wins.
    /// </summary>
    public System.Func<int, uint, int?> RegistrySlide { get; set; }

    /// <summary>
    /// Resolves an image binding's name hash to a texture hash, or <c>null</c> for no opinion.
    /// </summary>
    public System.Func<uint, uint?> RegistryImage { get; set; }

    /// <summary>
    /// Resolves a meter binding's name hash to its value (0..100), or <c>null</c> for no opinion.
    /// The value picks the time the meter's animation tracks are shown at.
    /// </summary>
    public System.Func<uint, float?> RegistryMeter { get; set; }

    /// <summary>
    /// The meter elements and their animation tracks: (element, name hash, tracks).
    /// </summary>
    System.Collections.Generic.List<(int Ordinal, uint NameHash, System.Collections.Generic.List<(BgfAnimation Track, Ui.Engine_UiTimeline.Target Target)> Tracks)> _meters;

    /// <summary>
    /// A parameterless constructor; everything else is supplied through the properties before Build
    /// runs.
    /// </summary>
    public Engine_UiOwnedBook() { }

    /// <summary>
    /// Writes each registry-driven meter straight onto its bound nodes by evaluating the meter's
    /// animation tracks at a time derived from the registry value. SetLive calls it only outside
    /// the RestFromFile mode; in that mode MeterTimes hands the same time to the playback instead.
    /// </summary>
    void ScrubMeters()
    {
        if (RegistryMeter == null)
        {
            return;
        }
        var meters = Meters();
        if (meters == null)
        {
            return;
        }
        foreach (var (ordinal, nameHash, tracks) in meters)
        {
            var r = RegistryMeter(nameHash);
            if (r is not {} raw)
            {
                continue;
            }
            // The value is clamped to 0..100 and multiplied by 10, then truncated: 42.37 gives
            // 423, 150 gives 1000, -5 gives 0.
            var fraction = (int)(System.Math.Clamp(raw, 0f, 100f) * 10f);
            foreach (var (track, target) in tracks)
            {
                // A track may target an element other than the meter itself, so the node is looked
                // up by the track's own ordinal.
                var node = _binding.NodeFor(track.ElementOrdinal);
                if (node != null)
                {
                    Engine_UiTimeline.Write(node, target, track.Evaluate(fraction));
                }
            }
        }
    }

    /// <summary>
    /// Collects the meter bindings with an in-range ordinal on first use, together with a copy of
    /// their animation tracks. While Document or its bindings are missing it returns null and tries
    /// again on the next call; once built the list is kept.
    /// </summary>
    List<(int Ordinal, uint NameHash, List<(BgfAnimation Track, Ui.Engine_UiTimeline.Target Target)> Tracks)> Meters()
    {
        if (_meters == null && Document != null && Bindings is {} bindings)
        {
            _meters = new();
            foreach (var binding in bindings.All)
            {
                if (binding.Kind == Engine_UiBindings.Kind.Meter && binding.ElementOrdinal >= 0 && binding.ElementOrdinal < Document.Nodes.Length)
                {
                    _meters.Add((binding.ElementOrdinal, binding.NameHash, new(Engine_UiTimeline.Tracks(Document, binding.ElementOrdinal))));
                }
            }
        }
        return _meters;
    }

    /// <summary>Whether a registry-bound element (registry, name hash) has had its entry played.</summary>
    public System.Func<int, uint, bool> RegistryPlayed { get; set; }

    /// <summary>
    /// Book-local playback state: _playback is created lazily by Play, _playing is the last slide
    /// array Play returned, _registryBound maps an element to the registry of its slide binding,
    /// and _playbackMs is the accumulated book clock.
    /// </summary>
    Engine_UiSlidePlayback _playback;
    int[] _playing;
    Dictionary<int, int> _registryBound;
    long _playbackMs;
    /// <summary>
    /// Stopwatch reading at the previous PlaybackNow call; -1 means no reading yet, so the first
    /// call only records a baseline.
    /// </summary>
    long _playbackReal = -1;
    /// <summary>
    /// The callbacks are stored once so Step does not get freshly allocated delegates on every
    /// frame.
    /// </summary>
    System.Func<int, bool> _playedDelegate;
    System.Action<long> _timedDelegate;
    System.Func<int, Engine_UiSlideStatements.Told?> _toldDelegate;

    /// <summary>
    /// One stopwatch is shared by all books; each book turns it into its own clock through
    /// _playbackReal and _playbackMs.
    /// </summary>
    static readonly Stopwatch PlaybackClock = Stopwatch.StartNew();

    /// <summary>How fast the book's own playback clock runs against real time.</summary>
    public double PlaybackSpeed { get; set; } = 1d;

    /// <summary>Advances the playback clock by hand.</summary>
    public void StepPlayback(long milliseconds)
    {
        // Negative steps are clamped to zero, so the book clock never runs backwards.
        _playbackMs += System.Math.Max(0L, milliseconds);
    }

    /// <summary>
    /// Adds the real time elapsed since the previous call, scaled by PlaybackSpeed, to the book
    /// clock. Example: previous reading 1000 ms, now 1100 ms, speed 0.5, so the clock gains 50 ms.
    /// The cast truncates, so 33 ms at speed 0.5 adds 16, not 16.5.
    /// </summary>
    long PlaybackNow()
    {
        var real = PlaybackClock.ElapsedMilliseconds;
        if (_playbackReal >= 0)
        {
            _playbackMs += (long)((real - _playbackReal) * PlaybackSpeed);
        }
        _playbackReal = real;
        return _playbackMs;
    }

    /// <summary>Starts the book's animations over and forgets what the game told so far.</summary>
    public void RestartPlayback()
    {
        // Both told cursors jump to the current statement sequence, so WritesSince and
        // TexturesSince only return statements made after the restart.
        _playback?.Reset(Engine_UiSlideStatements.Sequence);
        _behaviours?.Reset();
        _toldWrites = Engine_UiSlideStatements.Sequence;
        _toldOpened = Engine_UiSlideStatements.Sequence;
    }

    /// <summary>
    /// Steps the book's playback with the stated slides, the currently drawn flags and the book
    /// clock, passing the Played, Timed and Told callbacks.
    /// </summary>
    int[] Play(int[] stated)
    {
        _playback ??= new Engine_UiSlidePlayback(Document, null);
        _playedDelegate ??= Played;
        _timedDelegate ??= Timed;
        _toldDelegate ??= Told;
        var slides = _playback.Step(stated, _resolve?.Drawn, PlaybackNow(), _playedDelegate, _timedDelegate, _toldDelegate, Engine_UiSlideStatements.Sequence);
        // _playing is replaced only when the slides differ, so an unchanged step hands SetLive the
        // same array and SameInts takes its reference-equality shortcut.
        if (_playing == null || !SameInts(_playing, slides))
        {
            // A clone keeps _playing separate from whatever array Step returned.
            _playing = (int[])slides.Clone();
        }
        return _playing;
    }

    /// <summary>
    /// Answers whether an element's entry animation may play. It is true under PlayEntries, for
    /// elements in the game-written area, and for elements the host gave a positive slide;
    /// otherwise only registry-bound elements can play, and only when RegistryPlayed says so.
    /// </summary>
    bool Played(int ordinal)
    {
        if (_registryBound == null)
        {
            // Filled once from the bindings; when an element has several slide bindings, the last
            // one read decides its registry.
            _registryBound = new();
            foreach (var binding in Bindings?.All ?? System.Array.Empty<Engine_UiBindings.Binding>())
            {
                if (RegistryOf(binding.Kind) is int registry)
                {
                    // Only the four slide kinds have a registry, so image, text and meter bindings
                    // never enter the map.
                    _registryBound[binding.ElementOrdinal] = registry;
                }
            }
        }
        if (PlayEntries || Untold(ordinal) || (_hostStated is {} hostStated && ordinal < hostStated.Length && hostStated[ordinal]))
        {
            return true;
        }
        if (!_registryBound.TryGetValue(ordinal, out var bound) || RegistryPlayed == null)
        {
            return false;
        }
        // The map stores only the registry, so the binding is found again to get its name hash;
        // the first binding on this element with that registry is used.
        foreach (var binding in Bindings.All)
        {
            if (binding.ElementOrdinal == ordinal && RegistryOf(binding.Kind) == bound)
            {
                return RegistryPlayed(bound, binding.NameHash);
            }
        }
        return false;
    }

    /// <summary>Plays every element's entry whether or not anything opened it.</summary>
    public bool PlayEntries { get; set; }

    /// <summary>Raised for each behaviour the drawn book fires.</summary>
    public System.Action<Engine_UiBehaviourEvents.Fired> BehaviourFired { get; set; }

    /// <summary>
    /// _behavioursRead makes sure For(Document) is tried only once, even when it yields no
    /// behaviours.
    /// </summary>
    Engine_UiBehaviourEvents _behaviours;
    bool _behavioursRead;
    /// <summary>
    /// Reused list that Observe fills with the behaviours that became live on this call; it is
    /// cleared before each use.
    /// </summary>
    readonly List<Engine_UiBehaviourEvents.Behaviour> _behavioursRose = new();

    /// <summary>
    /// Feeds the resolver's drawn flags to the behaviour tracker, logs each behaviour that went
    /// live and raises BehaviourFired for each fired event. It needs both a listener and a
    /// resolver, so it does nothing before the first SetLive.
    /// </summary>
    void ObserveBehaviours()
    {
        if (BehaviourFired == null || _resolve == null || Document == null)
        {
            return;
        }
        if (!_behavioursRead)
        {
            _behavioursRead = true;
            _behaviours = Engine_UiBehaviourEvents.For(Document);
        }
        if (_behaviours == null)
        {
            return;
        }
        _behavioursRose.Clear();
        var fired = _behaviours.Observe(_resolve.Drawn, _behavioursRose);
        foreach (var rose in _behavioursRose)
        {
            GD.Print($"[behaviour] {Name}: {Document.Nodes[rose.Ordinal].Name}#{rose.Ordinal} live ({rose.Event} on '{rose.ParentName}')");
        }
        // A null result from Observe counts as no events.
        foreach (var one in fired ?? new List<Engine_UiBehaviourEvents.Fired>(0))
        {
            BehaviourFired(one);
        }
    }

    public override void _Notification(int what)
    {
        // Becoming hidden rewinds the animations and the told cursors, so the next time the book
        // is shown its entries play from the start.
        if (what == NotificationVisibilityChanged && !Visible)
        {
            RestartPlayback();
        }
    }

    /// <summary>
    /// Scratch arrays reused by ToldActive and ToldSwitches; their contents are overwritten on the
    /// next call, so the returned arrays must not be held across calls.
    /// </summary>
    bool[] _toldActiveScratch;
    bool[] _toldSwitchesScratch;

    /// <summary>
    /// Overlays the game's "told off" switches on the active flags: only entries whose told value
    /// is false take part, and each of them forces its element off. On the first such entry the
    /// stated flags are copied, with a missing or null list counting as on. With no told-off entry
    /// the stated list is returned unchanged.
    /// </summary>
    IReadOnlyList<bool> ToldActive(IReadOnlyList<bool> active)
    {
        var told = _playback.ToldActive;
        bool[] patched = null;
        for (var i = 0; i < told.Length; i += 1)
        {
            if (told[i] != false)
            {
                continue;
            }
            if (patched == null)
            {
                if (_toldActiveScratch == null || _toldActiveScratch.Length != told.Length)
                {
                    _toldActiveScratch = new bool[told.Length];
                }
                patched = _toldActiveScratch;
                for (var j = 0; j < told.Length; j += 1)
                {
                    patched[j] = active == null || j >= active.Count || active[j];
                }
            }
            patched[i] = false;
        }
        return patched ?? active;
    }

    /// <summary>
    /// The counterpart for "told on": entries whose told value is true force the element on in the
    /// switched list. Missing entries copy as off here, since a switch list only names what was
    /// switched on.
    /// </summary>
    IReadOnlyList<bool> ToldSwitches(IReadOnlyList<bool> switched)
    {
        var told = _playback.ToldActive;
        bool[] patched = null;
        for (var i = 0; i < told.Length; i += 1)
        {
            if (told[i] != true)
            {
                continue;
            }
            if (patched == null)
            {
                if (_toldSwitchesScratch == null || _toldSwitchesScratch.Length != told.Length)
                {
                    _toldSwitchesScratch = new bool[told.Length];
                }
                patched = _toldSwitchesScratch;
                for (var j = 0; j < told.Length; j += 1)
                {
                    patched[j] = switched != null && j < switched.Count && switched[j];
                }
            }
            patched[i] = true;
        }
        return patched ?? switched;
    }

    /// <summary>
    /// Cache for ToldTextures, valid while the texture generation, the opened cursor and the
    /// presentation address stay the same.
    /// </summary>
    uint[] _toldTextures;
    uint[] _toldTexturesBuffer;
    bool _toldTexturesValid;
    (ulong Generation, ulong Opened, uint Address) _toldTexturesFor;
    ulong _toldWrites;
    ulong _toldOpened;

    /// <summary>
    /// Collects the texture hashes the game told for this document since the opened cursor, as an
    /// ordinal-indexed array. Statements with out-of-range ordinals or for game-written elements
    /// are dropped, and a later statement for the same ordinal overwrites an earlier one. The
    /// result is null when nothing applies, and the buffer is reused between rebuilds.
    /// </summary>
    uint[] ToldTextures()
    {
        if (PresentationAddress == 0 || Document == null)
        {
            return null;
        }
        var key = (Engine_UiSlideStatements.TextureGeneration, _toldOpened, PresentationAddress);
        if (_toldTexturesValid && key == _toldTexturesFor)
        {
            return _toldTextures;
        }
        _toldTexturesFor = key;
        _toldTexturesValid = true;
        uint[] textures = null;
        // Statements are looked up by the presentation address together with the name hash of the
        // document's first node, so the document needs at least one node here.
        foreach (var (ordinal, hash) in Engine_UiSlideStatements.TexturesSince(PresentationAddress, Document.Nodes[0].Element.NameHash, _toldOpened))
        {
            if (ordinal < 0 || ordinal >= Document.Nodes.Length || Untold(ordinal))
            {
                continue;
            }
            if (textures == null)
            {
                if (_toldTexturesBuffer == null || _toldTexturesBuffer.Length != Document.Nodes.Length)
                {
                    _toldTexturesBuffer = new uint[Document.Nodes.Length];
                }
                else
                {
                    // A reused buffer is zeroed first, so ordinals without a statement read 0,
                    // which leaves the element's texture alone.
                    System.Array.Clear(_toldTexturesBuffer, 0, _toldTexturesBuffer.Length);
                }
                textures = _toldTexturesBuffer;
            }
            textures[ordinal] = hash;
        }
        return _toldTextures = textures;
    }

    /// <summary>The value an element's channel currently stands at: played, else told by the game, else <c>null</c>.</summary>
    public float? StoodValue(int ordinal, Engine_UiSlidePlayback.Channel channel)
    {
        if (Document == null || ordinal < 0 || ordinal >= Document.Nodes.Length)
        {
            return null;
        }
        if (_playback is {} playback)
        {
            // Values holds 13 slots per element indexed by channel, e.g. ordinal 4 and channel
            // index 2 read slot 4*13+2 = 54; NaN there means the playback has no value and the
            // told value is used instead.
            var value = playback.Values[ordinal * 13 + (int)channel];
            if (!float.IsNaN(value))
            {
                return value;
            }
        }
        return ToldValue(ordinal, channel);
    }

    /// <summary>
    /// Scans the game's attribute writes since the opened cursor for this element and the channel's
    /// attribute and returns the last one, ignoring active-switch writes. The stored bits are
    /// reinterpreted as a float, so the bits of 1.0f read back as 1.0.
    /// </summary>
    float? ToldValue(int ordinal, Engine_UiSlidePlayback.Channel channel)
    {
        if (Document == null || PresentationAddress == 0)
        {
            return null;
        }
        var attribute = Engine_UiSlidePlayback.AttributeOf(channel);
        float? value = null;
        foreach (var write in Engine_UiSlideStatements.WritesSince(PresentationAddress, Document.Nodes[0].Element.NameHash, _toldOpened))
        {
            if (!write.IsActive && write.Ordinal == ordinal && write.Attribute == attribute)
            {
                value = System.BitConverter.UInt32BitsToSingle(write.Value);
            }
        }
        return value;
    }

    /// <summary>
    /// Text bindings resolve by path, like the values. The owned list and the page root are
    /// elements the game writes itself; what the game has not told stays out of them.
    /// </summary>
    const string OwnedListPath = "Foreground.ExpandableMenu";
    /// <summary>
    /// The purse lies under the owned list, so Untold needs its path to exempt it when the template
    /// keeps the purse.
    /// </summary>
    const string PursePath = "Foreground.ExpandableMenu.Money";

    /// <summary>
    /// _untold is built once per book by Untold; _hostStated is rebuilt by every RestSlides call
    /// and is true where the host gave a slide above zero.
    /// </summary>
    bool[] _untold;
    bool[] _hostStated;

    /// <summary>
    /// Whether an element lies in the part of the screen the game writes (the owned list or the
    /// page root unit, guest units and, where the template keeps it, the purse excepted), so
    /// nothing the game has not written reaches it.
    /// </summary>
    bool Untold(int ordinal)
    {
        // Built on first use. When the template does not own the list, every entry stays false.
        // Example: with Purse set, "Foreground.ExpandableMenu.Money.Amount" lies under the owned
        // list but also under the purse path, so it is not untold.
        if (_untold == null && Document != null)
        {
            _untold = new bool[Document.Nodes.Length];
            if (Template is { OwnsList: true } template)
            {
                string root = null;
                // The page root is found by the first document node carrying that name, and its
                // full path is used as a second prefix next to the owned list.
                if (template.PageRootUnit.Length != 0)
                {
                    foreach (var node in Document.Nodes)
                    {
                        if (node.Name == template.PageRootUnit)
                        {
                            root = DocumentPath(node);
                            break;
                        }
                    }
                }
                var units = UnitOrdinals();
                for (var i = 0; i < _untold.Length; i += 1)
                {
                    var path = DocumentPath(Document.Nodes[i]);
                    _untold[i] = (Under(path, OwnedListPath) || (root != null && Under(path, root))) && !units[i] && (!template.Purse || !Under(path, PursePath));
                }
            }
        }
        // Ordinals outside the table, or a missing table, count as not untold.
        return _untold is {} untold && ordinal >= 0 && ordinal < untold.Length && untold[ordinal];
    }

    /// <summary>
    /// The dot is required, so "Foreground.ExpandableMenuX" is not under
    /// "Foreground.ExpandableMenu".
    /// </summary>
    static bool Under(string path, string root) => path == root || path.StartsWith(root + ".", System.StringComparison.Ordinal);

    /// <summary>
    /// Playback callback with the current book time: it first moves the meters, then forwards each
    /// new game write to the playback, switches as TellActive (non-zero value means on) and
    /// everything else as an attribute Tell.
    /// </summary>
    void Timed(long now)
    {
        MeterTimes(now);
        if (_playback == null || PresentationAddress == 0 || Document == null)
        {
            return;
        }
        foreach (var write in Engine_UiSlideStatements.WritesSince(PresentationAddress, Document.Nodes[0].Element.NameHash, _toldWrites))
        {
            // The cursor advances on every write, skipped ones included, so each write is
            // forwarded at most once.
            _toldWrites = write.Sequence;
            if (Untold(write.Ordinal))
            {
                continue;
            }
            if (write.IsActive)
            {
                _playback.TellActive(write.Ordinal, write.Value != 0, write.Sequence);
            }
            else
            {
                _playback.Tell(write.Ordinal, write.Attribute, write.Value, write.Sequence);
            }
        }
    }

    /// <summary>
    /// The game's presentation address this book is told about; 0 when the book runs without
    /// the game's slide statements.
    /// </summary>
    public uint PresentationAddress { get; set; }

    Engine_UiSlideStatements.Told? Told(int ordinal)
    {
        // A host-stated slide takes precedence over the game's told state, so such elements and
        // game-written ones report no told state.
        if (PresentationAddress == 0 || Document == null || Untold(ordinal) || (_hostStated is {} hostStated && ordinal < hostStated.Length && hostStated[ordinal]))
        {
            return null;
        }
        return Engine_UiSlideStatements.Of(PresentationAddress, Document.Nodes[0].Element.NameHash, ordinal);
    }

    /// <summary>
    /// Same clamp and ×10 conversion as ScrubMeters (raw 37.5 gives 375), but the time goes to the
    /// playback's GoToTime so the meter animates inside the played state.
    /// </summary>
    void MeterTimes(long now)
    {
        if (RegistryMeter == null || _playback == null || Meters() is not {} meters)
        {
            return;
        }
        foreach (var (ordinal, nameHash, _) in meters)
        {
            if (RegistryMeter(nameHash) is float raw)
            {
                _playback.GoToTime(ordinal, (int)(System.Math.Clamp(raw, 0f, 100f) * 10f), now);
            }
        }
    }

    /// <summary>A generation that changes whenever the registries' slide opinions may have changed.</summary>
    public System.Func<ulong> RegistryGeneration { get; set; }

    Engine_UiBindings _bindings;

    /// <summary>
    /// Read once from the document; while the result is null, the next access tries again.
    /// </summary>
    Engine_UiBindings Bindings => _bindings ??= Document?.Document is {} document ? Engine_UiBindings.Read(document) : null;

    /// <summary>Text bindings: host value (by path) > registry > told (same runtime) > Untold/placeholder.</summary>
    System.Collections.Generic.Dictionary<int, uint> _textBindings;

    /// <summary>
    /// Looks up an element's text-binding name hash from a map built on the first call; several
    /// text bindings on one element leave the last one read.
    /// </summary>
    uint? TextBinding(int ordinal)
    {
        if (_textBindings == null)
        {
            _textBindings = new();
            foreach (var binding in Bindings?.All ?? System.Array.Empty<Engine_UiBindings.Binding>())
            {
                if (binding.Kind == Engine_UiBindings.Kind.Text)
                {
                    _textBindings[binding.ElementOrdinal] = binding.NameHash;
                }
            }
        }
        return _textBindings.TryGetValue(ordinal, out var hash) ? hash : null;
    }

    /// <summary>
    /// Maps the four slide binding kinds to their registry numbers; every other kind has no
    /// registry and is ignored by the slide and played lookups.
    /// </summary>
    static int? RegistryOf(Engine_UiBindings.Kind kind) => kind switch
    {
        Engine_UiBindings.Kind.SlideFader => 2,
        Engine_UiBindings.Kind.SlideFader2 => 3,
        Engine_UiBindings.Kind.SlideToggle => 9,
        Engine_UiBindings.Kind.SlideSet => 10,
        _ => null,
    };

    /// <summary>Names a texture hash for diagnostics.</summary>
    public System.Func<uint, string> NameTexture { get; set; }

    /// <summary>The bound node of the element a path selector resolves to, or <c>null</c>.</summary>
    public Node3D NodeFor(string path) => OrdinalForPath(path) is int ordinal ? _binding.NodeFor(ordinal) : null;

    /// <summary>The authored position of the element a path selector resolves to, or <c>null</c>.</summary>
    public Vector3? AuthoredPosition(string path)
    {
        if (Document == null || OrdinalForPath(path) is not int ordinal || ordinal < 0 || ordinal >= Document.Nodes.Length)
        {
            return null;
        }
        var node = Document.Nodes[ordinal];
        return new Vector3(node.PositionX, node.PositionY, node.PositionZ);
    }

    /// <summary>Host-driven slides by element path; 0 leaves the element to its rest slide.</summary>
    public IReadOnlyDictionary<string, int> HostSlides { get; set; }

    /// <summary>Host-driven opacity (0..1) by element path; a path ending in ".*" covers the subtree, NaN releases the element.</summary>
    public IReadOnlyDictionary<string, float> HostOpacity { get; set; }

    /// <summary>
    /// Maps a pattern-book source node to its document ordinal through its "object_id" meta; -1
    /// when the meta is missing or names no document node.
    /// </summary>
    int Ordinal(Node3D source)
    {
        if (Document == null || !source.HasMeta("object_id") || Document.NodeForObjectId(source.GetMeta("object_id").AsUInt32()) is not {} node)
        {
            return -1;
        }
        return node.Ordinal;
    }

    /// <summary>
    /// Walks up the element's document ancestors and reports the first one already cloned as a
    /// unit. Build uses it to skip units that sit inside an earlier clone, so only ancestors cloned
    /// earlier in the template's list count.
    /// </summary>
    bool Inside(int ordinal, out string owner)
    {
        owner = string.Empty;
        if (Document == null || ordinal < 0 || ordinal >= Document.Nodes.Length)
        {
            return false;
        }
        for (var node = Document.Nodes[ordinal].Parent; node != null; node = node.Parent)
        {
            if (_cloned.TryGetValue(node.Ordinal, out var cloned))
            {
                owner = cloned;
                return true;
            }
        }
        return false;
    }

    /// <summary>The texture last stated for the element a path selector resolves to, or <c>null</c>.</summary>
    public Texture2D StatedTexture(string path)
    {
        // _lastTextures is the array given to SetLive before registry and host overrides, so this
        // reports the stated texture, not what a host or registry put there.
        if (OrdinalForPath(path) is not int ordinal || _lastTextures is not {} textures || ordinal < 0 || ordinal >= textures.Length || textures[ordinal] == 0)
        {
            return null;
        }
        return ResolveTexture?.Invoke(textures[ordinal]);
    }

    /// <summary>The x scale told or last stated for the element a path selector resolves to, or <c>null</c>.</summary>
    public float? StatedScaleX(string path)
    {
        if (OrdinalForPath(path) is not int ordinal)
        {
            return null;
        }
        if (ToldValue(ordinal, Engine_UiSlidePlayback.Channel.ScaleX) is float told)
        {
            return told;
        }
        // Pose arrays keep position in slots 0–2, scale in 3–5 and rotation in 6, so slot 3 is the
        // x scale; a pose with three or fewer slots has no scale.
        return _lastStated is {} stated && ordinal >= 0 && ordinal < stated.Count && stated[ordinal] is { Length: > 3 } pose ? pose[3] : null;
    }

    public Engine_UiScreenTemplate Template { get; set; }

    /// <summary>
    /// Maps document ordinals to the cloned nodes; every pass that touches a node goes through it.
    /// </summary>
    readonly Engine_UiCloneBinding _binding = new();
    readonly List<Field> _fields = new();
    readonly List<string> _missing = new();
    readonly List<string> _nested = new();
    /// <summary>
    /// Ordinal of each cloned unit's source element to the unit name, read by Inside.
    /// </summary>
    readonly Dictionary<int, string> _cloned = new();
    /// <summary>
    /// Each clone's transform as placed by Build, the base for the wide-screen ground scaling.
    /// </summary>
    readonly Dictionary<Node3D, Transform3D> _unitAuthored = new();
    readonly List<MeshInstance3D> _textMeshes = new();
    readonly List<Engine_UiPage> _pageWidgets = new();
    Engine_UiElementResolve _resolve;
    Node3D _pages;
    /// <summary>
    /// The last arrays SetLive received, kept for the change check, StatedTexture, StatedScaleX and
    /// the diagnostics.
    /// </summary>
    IReadOnlyList<int> _lastSlides;
    IReadOnlyList<float?[]> _lastStated;
    uint[] _lastTextures;

    /// <summary>Units left to their owning view; neither cloned nor bound.</summary>
    public HashSet<string> Suppressed { get; } = new(System.StringComparer.Ordinal);

    /// <summary>The first bound node whose element carries this name, or <c>null</c>.</summary>
    public Node3D Find(string element)
    {
        if (Document == null)
        {
            return null;
        }
        // Document walk order decides which element wins when several share the name; elements
        // without a bound node are passed over.
        foreach (var node in Document.Walk())
        {
            if (string.Equals(node.Name, element, System.StringComparison.Ordinal) && _binding.NodeFor(node.Ordinal) is {} bound)
            {
                return bound;
            }
        }
        return null;
    }

    /// <summary>Clones the template's chrome units from the pattern book and binds them to the document.</summary>
    public void Build()
    {
        // Without a template the book falls back to screen template 0.
        Template ??= Engine_UiTemplates.Screen(0);
        if (Book == null || Document == null || Template == null)
        {
            GD.PushWarning("[owned-book] no pattern book, document or template; nothing to build");
            return;
        }
        foreach (var entry in Template.ChromeUnits)
        {
            // An entry "Unit#2" asks for the third bearer of Unit, while a bare "Unit" asks for
            // variant 0.
            var (unit, variant) = SplitVariant(entry);
            if (Suppressed.Contains(unit))
            {
                continue;
            }
            var source = Book.ArtSourceNode(unit, variant);
            if (source == null)
            {
                var variants = Book.ArtVariants(unit);
                // The message tells apart a unit with no bearer at all from one with fewer bearers
                // than asked, e.g. "Frame#2 (only 1 bearer(s), variant 2 asked for)".
                _missing.Add(variants == 0 ? entry + " (no bearer in the pattern book)" : $"{entry} (only {variants} bearer(s), variant {variant} asked for)");
                continue;
            }
            var ordinal = Ordinal(source);
            // A unit inside an already cloned unit is already on screen within that clone, so
            // cloning it again would draw it twice.
            if (Inside(ordinal, out var owner))
            {
                _nested.Add(entry + " (inside " + owner + ")");
                continue;
            }
            var clone = Book.Art(unit, variant, false, false);
            if (clone == null)
            {
                _missing.Add(entry + " (catalogued but would not clone)");
                continue;
            }
            // The clone takes the canvas transform of its source, so it sits where the source sat
            // in the pattern book.
            clone.Transform = Engine_UiTheme.CanvasTransform(source);
            clone.Name = unit;
            if (ordinal >= 0)
            {
                // A source without an "object_id" meta gives -1 and is not recorded, so Inside can
                // never report it as an owner.
                _cloned[ordinal] = unit;
            }
            // Suppressed is passed so the subtrees left to other views are not bound here.
            _binding.Bind(clone, Document, Suppressed);
            AddChild(clone);
            _unitAuthored[clone] = clone.Transform;
            if (unit == Template.PageRootUnit)
            {
                _pages = clone;
            }
        }
        // Region masks go into the document's mask table before ApplyMasks reads it; in the other
        // order scroll content would stay unmasked until the next mask pass.
        AssignRegionMasks();
        _masked = Document == null ? 0 : _binding.ApplyMasks(Document);
        if (_pages == null)
        {
            // When the page root was not cloned as a unit of its own, the first bound node
            // carrying its name is used, e.g. one inside another clone.
            _pages = Template.PageRootUnit.Length == 0 ? null : Find(Template.PageRootUnit);
        }
        if (_pages != null)
        {
            // Each Node3D child of the page root that binds as a page becomes a widget that
            // SetLive arranges and scrolls.
            foreach (var child in _pages.GetChildren())
            {
                if (child is Node3D pageNode)
                {
                    var page = new Engine_UiPage();
                    if (page.Bind(pageNode))
                    {
                        _pageWidgets.Add(page);
                    }
                }
            }
        }
        if (Template.BackdropUnit.Length != 0)
        {
            var backdrop = Book.Art(Template.BackdropUnit, 0, false, true);
            if (backdrop != null)
            {
                backdrop.Name = Template.BackdropUnit;
                backdrop.Position = new Vector3(0f, 0f, -30f);
                backdrop.Scale = new Vector3(51.2f, 28.8f, 1f);
                AddChild(backdrop);
            }
            else
            {
                _missing.Add(Template.BackdropUnit);
            }
        }
        if (Document != null)
        {
            // One live field per bound text mesh, holding its document path and authored text;
            // Shown starts at a sentinel, so the first ApplyText writes the text.
            foreach (var (mesh, ordinal) in _binding.TextNodes(Document))
            {
                _textMeshes.Add(mesh);
                _fields.Add(new Field
                {
                    Path = DocumentPath(Document.Nodes[ordinal]),
                    Ordinal = ordinal,
                    Node = mesh,
                    Authored = Document.Nodes[ordinal].Text?.Tag ?? string.Empty,
                    AuthoredDisplay = Document.Nodes[ordinal].Text?.Display ?? string.Empty,
                });
            }
        }
        // Units skipped as nested or suppressed still count as built. Example: 10 chrome units
        // with 2 of them in the missing list give "8/10".
        var built = Template.ChromeUnits.Count - CountMissingUnits();
        GD.Print($"[owned-book] '{Template.Name}' built: {built}/{Template.ChromeUnits.Count} art unit(s), {_binding.Count} bound node(s), {_masked} masked, {_fields.Count} live field(s)"
            + (_pageWidgets.Count != 0 ? $", {_pageWidgets.Count} page(s) [{string.Join("; ", _pageWidgets.ConvertAll(p => p.Describe()))}]" : string.Empty)
            + (_binding.SuppressedCount == 0 ? string.Empty : $", {_binding.SuppressedCount} subtree(s) left to their owning view")
            + (_nested.Count == 0 ? string.Empty : "; already cloned: " + string.Join(", ", _nested))
            + (_missing.Count == 0 ? string.Empty : "; NOT FOUND: " + string.Join(", ", _missing)));
    }

    /// <summary>
    /// Splits "Unit#n" at the last '#'. "Frame#2" gives ("Frame", 2); "#3" (hash at index 0),
    /// "Frame#x" and "Frame#-1" all return the whole entry with variant 0.
    /// </summary>
    static (string Unit, int Variant) SplitVariant(string entry)
    {
        var hash = entry.LastIndexOf('#');
        if (hash <= 0 || !int.TryParse(entry.Substring(hash + 1), out var variant) || variant < 0)
        {
            return (entry, 0);
        }
        return (entry.Substring(0, hash), variant);
    }

    /// <summary>
    /// Counts chrome units that have a missing entry, matched exactly or as "unit (" followed by
    /// the reason; a backdrop entry counts only if the backdrop is also a chrome unit.
    /// </summary>
    int CountMissingUnits()
    {
        var count = 0;
        foreach (var unit in Template?.ChromeUnits ?? new List<string>())
        {
            foreach (var missing in _missing)
            {
                if (missing == unit || missing.StartsWith(unit + " (", System.StringComparison.Ordinal))
                {
                    count += 1;
                    break;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Puts the book's rest state on screen: the rest slides (host slides, then registry
    /// slides, then the authored rest), the template's rest pose and rest opacity, played through
    /// the book's own animation.
    /// </summary>
    public void SetRest()
    {
        if (Document == null)
        {
            return;
        }
        // Without a generation source the value stays 0, so only host slides, host switches or a
        // node-count change rebuild the rest slides.
        var regimeGeneration = RegistryGeneration != null ? RegistryGeneration() : 0UL;
        if (_restSlides == null || _restSlides.Length != Document.Nodes.Length || !SameChannel(_restFor, HostSlides) || !SameChannel(_restForActive, HostActive) || regimeGeneration != _restRegistryGeneration)
        {
            // Copies of the host dictionaries are kept, so a later call can compare contents and
            // not just references.
            _restSlides = RestSlides();
            _restRegistryGeneration = regimeGeneration;
            _restFor = HostSlides == null ? null : new(HostSlides);
            _restForActive = HostActive == null ? null : new(HostActive);
            // All elements start active at rest; the played slides and the host overlays in
            // SetLive turn them off.
            _restActive = new bool[Document.Nodes.Length];
            System.Array.Fill(_restActive, true);
        }
        // A template's rest pose and rest opacity are created once and always apply.
        _restPose ??= RestChannel(t => t.RestPose.Count != 0 ? t.RestPose : null, p => p);
        _restOpacity ??= RestOpacityChannel();
        // The rest state goes through SetLive like any live state, with the game's told textures
        // as the stated textures.
        SetLive(ToldTextures(), _restPose, _restActive, _restOpacity, Play(_restSlides));
    }

    bool[] _unitOrdinals;
    IReadOnlyList<float?[]> _restPose;
    IReadOnlyList<float?> _restOpacity;

    /// <summary>The unit ordinals of a screen template: the guest text units and everything under them.</summary>
    bool[] UnitOrdinals()
    {
        var cached = _unitOrdinals;
        if (cached != null && cached.Length == Document.Nodes.Length)
        {
            return cached;
        }
        var units = new bool[Document.Nodes.Length];
        if (Template is {} template && template.GuestTextUnits is { Count: > 0 })
        {
            for (var i = 0; i < units.Length; i += 1)
            {
                var path = DocumentPath(Document.Nodes[i]);
                foreach (var guest in template.GuestTextUnits)
                {
                    if (PathNames(path, guest) || path.Contains("." + guest + ".", System.StringComparison.Ordinal) || path.StartsWith(guest + ".", System.StringComparison.Ordinal))
                    {
                        units[i] = true;
                        break;
                    }
                }
            }
        }
        return _unitOrdinals = units;
    }

    /// <summary>Lays a template's per-path rest channel onto an ordinal-indexed list, each
    /// path resolved like any host key.</summary>
    IReadOnlyList<float?[]> RestChannel(System.Func<Ui.Engine_UiScreenTemplate, System.Collections.Generic.Dictionary<string, float?[]>> pick, System.Func<float?[], float?[]> copy)
    {
        if (Document == null || Template == null || pick(Template) is not {} channel)
        {
            return null;
        }
        var pose = new float?[Document.Nodes.Length][];
        foreach (var (path, values) in channel)
        {
            foreach (var ordinal in OrdinalsForPath(path))
            {
                if (ordinal >= 0 && ordinal < pose.Length)
                {
                    pose[ordinal] = copy(values);
                }
            }
        }
        return pose;
    }

    /// <summary>
    /// The opacity twin of <see cref="RestChannel"/> (see <see cref="Engine_UiScreenTemplate.RestOpacity"/>).
    /// </summary>
    IReadOnlyList<float?> RestOpacityChannel()
    {
        if (Document == null || Template is not {} template || template.RestOpacity is not { Count: > 0 } opacity)
        {
            return null;
        }
        var percent = new float?[Document.Nodes.Length];
        foreach (var (path, value) in opacity)
        {
            foreach (var ordinal in OrdinalsForPath(path))
            {
                if (ordinal >= 0 && ordinal < percent.Length)
                {
                    percent[ordinal] = value;
                }
            }
        }
        return percent;
    }

    int[] _restSlides;
    bool[] _restActive;
    System.Collections.Generic.Dictionary<string, int> _restFor;
    System.Collections.Generic.Dictionary<string, bool> _restForActive;

    /// <summary>
    /// Merges the rest slide wishes. Host slides are written first and win; registry slides only
    /// fill ordinals the host left at 0; host switches are passed as a nullable on/off per element;
    /// Engine_UiRestState.Slides combines these with the document. Example: the host gives ordinal
    /// 7 slide 2 and its registry says 3, so 7 stays at 2; with a host slide of 0 the registry's 3
    /// is used.
    /// </summary>
    int[] RestSlides()
    {
        int[] slides = null;
        _hostStated = null;
        if (HostSlides is { Count: > 0 } hostSlides && Document != null)
        {
            slides = new int[Document.Nodes.Length];
            _hostStated = new bool[Document.Nodes.Length];
            foreach (var (path, slide) in hostSlides)
            {
                foreach (var ordinal in OrdinalsForPath(path))
                {
                    if (ordinal >= 0 && ordinal < slides.Length)
                    {
                        slides[ordinal] = slide;
                        // A host slide of 0 counts as written but not as host-stated, so Played
                        // and Told still treat that element normally.
                        _hostStated[ordinal] = slide > 0;
                    }
                }
            }
        }
        if (RegistrySlide != null && Bindings is {} bindings && Document != null)
        {
            foreach (var binding in bindings.All)
            {
                if (RegistryOf(binding.Kind) is not int registry || RegistrySlide(registry, binding.NameHash) is not int registered || binding.ElementOrdinal < 0 || binding.ElementOrdinal >= Document.Nodes.Length)
                {
                    continue;
                }
                slides ??= new int[Document.Nodes.Length];
                if (slides[binding.ElementOrdinal] == 0)
                {
                    slides[binding.ElementOrdinal] = registered;
                }
            }
        }
        bool?[] active = null;
        if (HostActive is { Count: > 0 } hostActive && Document != null)
        {
            active = new bool?[Document.Nodes.Length];
            foreach (var (path, on) in hostActive)
            {
                foreach (var ordinal in OrdinalsForPath(path))
                {
                    if (ordinal >= 0 && ordinal < active.Length)
                    {
                        active[ordinal] = on;
                    }
                }
            }
        }
        return Engine_UiRestState.Slides(Document, slides, active);
    }

    /// <summary>Whether a held channel copy still describes the channel about to be applied.</summary>
    static bool SameChannel<T>(System.Collections.Generic.Dictionary<string, T> held, System.Collections.Generic.IReadOnlyDictionary<string, T> now)
    {
        if (held == null || now == null)
        {
            return (held == null && (now == null || now.Count == 0)) || (now == null && held.Count == 0);
        }
        if (held.Count != now.Count)
        {
            return false;
        }
        foreach (var (path, value) in now)
        {
            if (!held.TryGetValue(path, out var heldValue) || !EqualityComparer<T>.Default.Equals(heldValue, value))
            {
                return false;
            }
        }
        return true;
    }

    ulong _restRegistryGeneration;
    System.Func<uint, Texture2D> _resolveTextureDelegate;

    /// <summary>
    /// Applies a live state to the bound nodes: textures, transforms, switches, opacity and
    /// slides, each overlaid with the host channels; then text, tints, meters, pages, frames,
    /// text flow, scrolling, text fitting and the wide spread.
    /// </summary>
    public void SetLive(uint[] textures, IReadOnlyList<float?[]> transform, IReadOnlyList<bool> active = null, IReadOnlyList<float?> opacity = null, IReadOnlyList<int> slides = null)
    {
        if (Book == null || Document == null)
        {
            return;
        }
        if (_resolve == null)
        {
            // The resolver is created on the first call, and the book joins the static live list
            // at the same time so DescribeLive can see it.
            _resolve = new Engine_UiElementResolve(Document);
            RegisterLive();
        }
        var restated = !SameInts(_lastSlides, slides) || !SameHashes(_lastTextures, textures);
        _lastSlides = slides;
        _lastStated = transform;
        _lastTextures = textures;
        // In the RestFromFile mode the played values drive the resolver: slides go in as played
        // and the game's told switches are laid over active and switched; otherwise host slides
        // are overlaid through Slid.
        var fromFile = Template is { RestFromFile: true } && _playback != null;
        _resolve.Animate(fromFile ? _playback.Values : null, fromFile ? _playback.Closed : null);
        _resolve.Apply(fromFile ? slides : Slid(slides), fromFile ? ToldActive(Activated(active)) : Activated(active), Opaqued(opacity), fromFile ? ToldSwitches(SwitchedOn()) : SwitchedOn());
        if (fromFile)
        {
            ObserveBehaviours();
        }
        _binding.ResolveTexture = _resolveTextureDelegate ??= ResolveBookTexture;
        _binding.Apply(_resolve, Textured(textures), Positioned(transform));
        // Text goes before tints, so a tint that re-renders a text mesh uses the text just shown.
        var textChanged = ApplyText();
        ApplyTints();
        if (!fromFile)
        {
            ScrubMeters();
        }
        foreach (var page in _pageWidgets)
        {
            // Page pivots come from the clone binding; the delegate is set once per page.
            page.PivotOf ??= _binding.PivotOf;
            page.Arrange();
            page.Scroll(GameInput.RightStickY, ScrollDelta);
        }
        if (textChanged)
        {
            // Frame dressing and masking depend on text size, so they are redone only when some
            // field's text changed.
            DriveFrames();
            if (Document != null)
            {
                _masked = _binding.ApplyMasks(Document);
            }
        }
        // Flow moves elements under the measured text before the scroll region measures its
        // content, and text fitting and the wide spread act on the final positions.
        FlowMeasuredText();
        DriveScrollRegion();
        FitTextToPage();
        ApplyWideSpread();
        if (textChanged || restated)
        {
            ReportHostChannels();
            ReportDark();
            ProbeHostKeys();
            ProbeExtents();
            ProbeLegend();
            ProbePageStack();
        }
    }

    /// <summary>
    /// Reference-equal lists, both null included, count as the same; otherwise lengths and every
    /// element must match.
    /// </summary>
    static bool SameInts(IReadOnlyList<int> a, IReadOnlyList<int> b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }
        if (a == null || b == null || a.Count != b.Count)
        {
            return false;
        }
        for (var i = 0; i < a.Count; i += 1)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }
        return true;
    }

    static bool SameHashes(uint[] a, uint[] b) => a == b || (a != null && b != null && System.MemoryExtensions.SequenceEqual<uint>(a, b));

    string _hostKeysReported = string.Empty;
    bool _extentsReported;
    string _darkReported = string.Empty;
    string _legendReported = string.Empty;
    string _pageStackShown = string.Empty;
    int _masked;

    /// <summary>
    /// Logs where each host key landed: switched-on keys, position keys and single-element opacity
    /// keys, each once. Each match gets its drawn state, own and resolved opacity, position and
    /// dark reason; keys without a match are flagged UNBOUND. The line prints only when it differs
    /// from the last one.
    /// </summary>
    void ProbeHostKeys()
    {
        if (_resolve == null || Document == null)
        {
            return;
        }
        var keys = new List<string>();
        if (HostActive != null)
        {
            foreach (var (key, on) in HostActive)
            {
                if (on)
                {
                    keys.Add(key);
                }
            }
        }
        if (HostPositions != null)
        {
            foreach (var key in HostPositions.Keys)
            {
                if (!keys.Contains(key))
                {
                    keys.Add(key);
                }
            }
        }
        if (HostOpacity != null)
        {
            foreach (var key in HostOpacity.Keys)
            {
                if (!key.EndsWith(".*", System.StringComparison.Ordinal) && !keys.Contains(key))
                {
                    keys.Add(key);
                }
            }
        }
        if (keys.Count == 0)
        {
            return;
        }
        var landed = new StringBuilder();
        foreach (var key in keys)
        {
            var dot = key.LastIndexOf('.');
            // The label is the key's last segment, e.g. "Menu.Money" shows as "Money".
            var label = dot >= 0 ? key.Substring(dot + 1) : key;
            var bound = false;
            foreach (var ordinal in OrdinalsForPath(key))
            {
                bound = true;
                var drawn = ordinal >= 0 && ordinal < _resolve.Drawn.Length && _resolve.Drawn[ordinal];
                var own = ordinal >= 0 && ordinal < _resolve.Own.Length ? _resolve.Own[ordinal] : -1f;
                var opacity = ordinal >= 0 && ordinal < _resolve.Opacity.Length ? _resolve.Opacity[ordinal] : -1f;
                var node = _binding.NodeFor(ordinal);
                var at = node == null || !IsInstanceValid(node) ? "no node" : (node.IsInsideTree() ? node.GlobalPosition : node.Position).ToString("0");
                var dark = drawn ? string.Empty : " dark:" + _resolve.WhyDark(ordinal);
                landed.Append($"  {label}#{ordinal} {(drawn ? "DRAWN" : "hidden")} own={own:0.00} op={opacity:0.00} at={at}{dark}");
            }
            if (!bound)
            {
                landed.Append($"  {label} UNBOUND");
            }
        }
        var report = landed.ToString();
        if (report == _hostKeysReported)
        {
            return;
        }
        _hostKeysReported = report;
        GD.Print("[owned-book] '" + Template?.Name + "' host keys landed:" + report);
    }

    /// <summary>
    /// Prints once the canvas-space box of each page or frame mesh that is in the tree; until such
    /// a mesh appears it keeps trying on later calls.
    /// </summary>
    void ProbeExtents()
    {
        if (_extentsReported || Document == null)
        {
            return;
        }
        var extents = new List<string>();
        foreach (var ordinal in Enumerable.Range(0, Document.Nodes.Length))
        {
            var name = Document.Nodes[ordinal].Name ?? string.Empty;
            if (!name.Contains("frames_page", System.StringComparison.Ordinal) && !name.StartsWith("frame_new_", System.StringComparison.Ordinal))
            {
                continue;
            }
            if (_binding.NodeFor(ordinal) is not MeshInstance3D mesh || !mesh.IsInsideTree() || mesh.Mesh == null)
            {
                continue;
            }
            var box = mesh.GlobalTransform * mesh.Mesh.GetAabb();
            // While the resolver is missing the lifted comparison is false, so the element reads
            // as hidden.
            var drawn = ordinal < _resolve?.Drawn.Length && _resolve.Drawn[ordinal];
            extents.Add($"{name}#{ordinal} {(drawn ? "drawn" : "hidden")} x {box.Position.X:0}..{box.End.X:0} y {box.Position.Y:0}..{box.End.Y:0}");
        }
        if (extents.Count == 0)
        {
            return;
        }
        _extentsReported = true;
        GD.Print("[owned-book] '" + Template?.Name + "' page/frame extents: " + string.Join("  |  ", extents));
    }

    /// <summary>
    /// Tallies the resolver's dark reasons over all bound nodes that are not drawing, sorted so the
    /// same state always prints the same line, and prints only on change.
    /// </summary>
    void ReportDark()
    {
        if (_resolve == null || Document == null)
        {
            return;
        }
        var reasons = new Dictionary<string, int>(System.StringComparer.Ordinal);
        foreach (var ordinal in _binding.Dark)
        {
            var why = _resolve.WhyDark(ordinal);
            if (why.Length != 0)
            {
                reasons[why] = reasons.TryGetValue(why, out var seen) ? seen + 1 : 1;
            }
        }
        var tally = new List<string>();
        foreach (var (why, count) in reasons)
        {
            tally.Add($"{why} x{count}");
        }
        tally.Sort();
        var report = $"{_binding.DrawnCount}/{_binding.Count} node(s) drawing" + (tally.Count == 0 ? string.Empty : "; dark at: " + string.Join("  ", tally));
        if (report == _darkReported)
        {
            return;
        }
        _darkReported = report;
        GD.Print("[owned-book] '" + Template?.Name + "' " + report);
    }

    /// <summary>
    /// Depth-first, self before children: returns the first "clip_rect" vector found on a mesh's
    /// override shader material, or null.
    /// </summary>
    static Vector4? FirstClipRect(Node node)
    {
        if (node is MeshInstance3D mesh && mesh.MaterialOverride is ShaderMaterial material && material.GetShaderParameter("clip_rect").VariantType == Variant.Type.Vector4)
        {
            return material.GetShaderParameter("clip_rect").AsVector4();
        }
        foreach (var child in node.GetChildren())
        {
            if (FirstClipRect(child) is Vector4 rect)
            {
                return rect;
            }
        }
        return null;
    }

    /// <summary>
    /// Logs each page under the page root: drawn, opacity, own value, guest or file state, clip
    /// rectangle, slide and contents x. A page counts as up when drawn with opacity above 0.01.
    /// </summary>
    void ProbePageStack()
    {
        if (_pages == null || !IsInstanceValid(_pages) || _resolve == null)
        {
            return;
        }
        var line = new StringBuilder();
        var signature = new StringBuilder();
        var up = 0;
        foreach (var child in _pages.GetChildren())
        {
            if (child is not Node3D page)
            {
                continue;
            }
            var ordinal = _binding.OrdinalOf(page);
            var drawn = ordinal >= 0 && ordinal < _resolve.Drawn.Length && _resolve.Drawn[ordinal];
            var opacity = ordinal >= 0 && ordinal < _resolve.Opacity.Length ? _resolve.Opacity[ordinal] : -1f;
            var showing = drawn && opacity > 0.01f;
            if (showing)
            {
                up += 1;
            }
            var at = page.IsInsideTree() ? page.GlobalPosition : page.Position;
            var own = ordinal >= 0 && ordinal < _resolve.Own.Length ? _resolve.Own[ordinal] : -1f;
            var guest = ordinal >= 0 && ordinal < _resolve.Stated.Length && _resolve.Stated[ordinal];
            var clip = "clip=none";
            if (FirstClipRect(page) is Vector4 rect)
            {
                var contains = at.X >= rect.X && at.X <= rect.Z && at.Y >= rect.Y && at.Y <= rect.W;
                clip = $"clip=({rect.X:0},{rect.Y:0})..({rect.Z:0},{rect.W:0}) " + (contains ? "CONTAINS it" : "EXCLUDES it");
            }
            var slide = ordinal >= 0 && _lastSlides != null && ordinal < _lastSlides.Count ? _lastSlides[ordinal] : -1;
            var contents = page.GetNodeOrNull<Node3D>("Contents");
            var contentsOrdinal = contents != null ? _binding.OrdinalOf(contents) : -1;
            var contentsX = contentsOrdinal >= 0 && contentsOrdinal < _resolve.SlidPosition.Length ? _resolve.SlidPosition[contentsOrdinal].X : float.NaN;
            // The signature leaves out the page position, so a page that only moves does not
            // reprint the stack.
            signature.Append(page.Name.ToString()).Append(drawn ? '+' : '-').Append(opacity.ToString("0.00")).Append(own.ToString("0.000")).Append(guest ? 'g' : 'f').Append(clip).Append(" s").Append(slide).Append(" cx").Append(contentsX.ToString("0")).Append(';');
            line.Append(line.Length == 0 ? string.Empty : "  ").Append(showing ? '*' : ' ').Append(page.Name.ToString()).Append('#').Append(ordinal)
                .Append(" drawn=").Append(drawn).Append(" op=").Append(opacity.ToString("0.00")).Append(" own=").Append(own.ToString("0.000"))
                .Append(guest ? " (GUEST)" : " (file)").Append(" at=(").Append(at.X.ToString("0")).Append(',').Append(at.Y.ToString("0")).Append(',').Append(at.Z.ToString("0")).Append(") ")
                .Append(clip).Append(" slide=").Append(slide).Append(" contents.x=").Append(contentsX.ToString("0"));
        }
        var report = $"{up} up | {line}";
        if (signature.ToString() == _pageStackShown)
        {
            return;
        }
        _pageStackShown = signature.ToString();
        GD.Print("[owned-book] '" + Template?.Name + "' page stack: " + report);
    }

    void ProbeLegend()
    {
        // This legend probe runs only for screen template 0.
        if (_resolve == null || Document == null || Template is not { ScreenId: 0 })
        {
            return;
        }
        var legend = new List<string>();
        foreach (var node in Document.Nodes)
        {
            var name = node.Name;
            var probed = name.StartsWith("KeyName", System.StringComparison.Ordinal) || name is "Legend" or "Fixed" or "CurrentObjective" or "CurrentQuest";
            if (!probed || node.Ordinal < 0 || node.Ordinal >= _resolve.Drawn.Length)
            {
                continue;
            }
            var ordinal = node.Ordinal;
            var bound = _binding.NodeFor(ordinal);
            Vector3? at = bound == null ? null : Engine_UiTheme.CanvasTransform(bound).Origin;
            legend.Add($"{name}#{ordinal} drawn={_resolve.Drawn[ordinal]} active={_resolve.Active[ordinal]} slid={_resolve.Slid[ordinal]} op={_resolve.Opacity[ordinal]:0.00} "
                + (at is Vector3 position ? $"at=({position.X:0},{position.Y:0})" : "at=UNBOUND"));
        }
        var report = string.Join("  |  ", legend);
        if (report.Length == 0 || report == _legendReported)
        {
            return;
        }
        _legendReported = report;
        GD.Print("[legend-probe] " + report);
    }

    /// <summary>
    /// Overlays registry images and then host textures on the stated hashes. The caller's array is
    /// cloned and never written, and a host hash of 0 is skipped. Example: stated ordinal 3 holds
    /// 0xA, the registry gives 0xB and the host gives 0xC, so ordinal 3 ends at 0xC.
    /// </summary>
    uint[] Textured(uint[] stated)
    {
        if (RegistryImage != null && Bindings is {} bindings && Document != null)
        {
            foreach (var binding in bindings.All)
            {
                if (binding.Kind == Engine_UiBindings.Kind.Image && RegistryImage(binding.NameHash) is uint image && binding.ElementOrdinal >= 0 && binding.ElementOrdinal < Document.Nodes.Length)
                {
                    // The array is cloned again for every registry image, so the caller's stated
                    // array stays untouched.
                    stated = stated == null ? new uint[Document.Nodes.Length] : (uint[])stated.Clone();
                    stated[binding.ElementOrdinal] = image;
                }
            }
        }
        if (HostTextures == null || HostTextures.Count == 0 || Document == null)
        {
            return stated;
        }
        uint[] patched = null;
        foreach (var (path, hash) in HostTextures)
        {
            if (hash == 0)
            {
                continue;
            }
            foreach (var ordinal in OrdinalsForPath(path))
            {
                patched ??= stated == null ? new uint[Document.Nodes.Length] : (uint[])stated.Clone();
                if (ordinal >= 0 && ordinal < patched.Length)
                {
                    patched[ordinal] = hash;
                }
            }
        }
        return patched ?? stated;
    }

    /// <summary>
    /// Overlays host channels on the stated poses (position 0–2, scale 3–5, rotation 6). A
    /// non-empty host value or a non-zero host texture drops the stated pose to null; a host slide
    /// drops the stated scale where that slide writes scale; rotations fill slot 6; positions then
    /// fill 0–2 and clear the scale. Example: host position (NaN, 100, NaN) on a stated [10, 20, 0,
    /// 1, 1, 1] gives [10, 100, 0, null, null, null].
    /// </summary>
    IReadOnlyList<float?[]> Positioned(IReadOnlyList<float?[]> stated)
    {
        var values = HostValues is { Count: > 0 };
        var textures = HostTextures is { Count: > 0 };
        var positions = HostPositions is { Count: > 0 };
        var rotations = HostRotations is { Count: > 0 };
        var slides = HostSlides is { Count: > 0 };
        if ((!values && !textures && !positions && !rotations && !slides) || Document == null)
        {
            return stated;
        }
        List<float?[]> patched = null;
        if (values)
        {
            foreach (var (path, value) in HostValues)
            {
                if (value.Length != 0)
                {
                    foreach (var ordinal in OrdinalsForPath(path))
                    {
                        Release(ordinal);
                    }
                }
            }
        }
        if (textures)
        {
            foreach (var (path, hash) in HostTextures)
            {
                if (hash != 0)
                {
                    foreach (var ordinal in OrdinalsForPath(path))
                    {
                        Release(ordinal);
                    }
                }
            }
        }
        if (slides)
        {
            ForEachSlideCommand(ScaleId, ReleaseScale);
        }
        if (rotations)
        {
            foreach (var (path, rotation) in HostRotations)
            {
                foreach (var ordinal in OrdinalsForPath(path))
                {
                    patched ??= Seeded();
                    if (ordinal >= 0 && ordinal < patched.Count)
                    {
                        // The new seven-slot pose keeps whatever was held and sets the rotation,
                        // so a position applied later still carries it.
                        var pose = new float?[7];
                        if (patched[ordinal] is {} held)
                        {
                            CopyInto(held, pose);
                        }
                        pose[6] = rotation;
                        patched[ordinal] = pose;
                    }
                }
            }
        }
        if (!positions)
        {
            return patched ?? stated;
        }
        foreach (var (path, position) in HostPositions)
        {
            foreach (var ordinal in OrdinalsForPath(path))
            {
                patched ??= Seeded();
                if (ordinal < 0 || ordinal >= patched.Count)
                {
                    continue;
                }
                // The held pose is cloned, not edited, because it may be the caller's or the
                // template's shared array.
                var pose = patched[ordinal] is {} held ? (float?[])held.Clone() : new float?[6];
                if (pose.Length < 6)
                {
                    var grown = new float?[6];
                    CopyInto(pose, grown);
                    pose = grown;
                }
                if (!float.IsNaN(position.X))
                {
                    pose[0] = position.X;
                }
                if (!float.IsNaN(position.Y))
                {
                    pose[1] = position.Y;
                }
                if (!float.IsNaN(position.Z))
                {
                    pose[2] = position.Z;
                }
                pose[3] = null;
                pose[4] = null;
                pose[5] = null;
                patched[ordinal] = pose;
            }
        }
        return patched ?? stated;

        // A list as long as the document, taking the stated poses where they exist and null
        // elsewhere.
        List<float?[]> Seeded()
        {
            var list = new List<float?[]>(Document.Nodes.Length);
            for (var i = 0; i < Document.Nodes.Length; i += 1)
            {
                list.Add(stated != null && i < stated.Count ? stated[i] : null);
            }
            return list;
        }

        void Release(int ordinal)
        {
            // Releases test the caller's stated pose; an element without one needs no release.
            if (ordinal < 0 || ordinal >= (stated?.Count ?? 0) || stated[ordinal] == null)
            {
                return;
            }
            patched ??= new List<float?[]>(stated);
            patched[ordinal] = null;
        }

        void ReleaseScale(int ordinal)
        {
            if (ordinal < 0 || ordinal >= (stated?.Count ?? 0) || stated[ordinal] is not {} pose)
            {
                return;
            }
            // A pose with no scale slots, or with all three empty, is left as it is, which avoids
            // a copy.
            if (pose.Length <= 3 || (!pose[3].HasValue && !pose[4].HasValue && !pose[5].HasValue))
            {
                return;
            }
            patched ??= new List<float?[]>(stated);
            var released = (float?[])pose.Clone();
            released[3] = null;
            released[4] = null;
            released[5] = null;
            patched[ordinal] = released;
        }

        static void CopyInto(float?[] from, float?[] into)
        {
            for (var i = 0; i < from.Length && i < into.Length; i += 1)
            {
                into[i] = from[i];
            }
        }
    }

    Texture2D ResolveBookTexture(uint hash)
    {
        // Host-registered textures are tried first; the book's resolver is consulted only when the
        // host has none.
        var texture = Engine_UiHostTextures.TryGet(hash);
        if (texture == null)
        {
            if (ResolveTexture is not {} resolve)
            {
                return null;
            }
            texture = resolve(hash);
        }
        return texture;
    }

    int[] _slidScratch;
    bool[] _activatedScratch;
    bool[] _switchedOnScratch;
    float?[] _opaquedScratch;

    /// <summary>
    /// Overlays positive host slides on the stated slides in a reused scratch array; zero or
    /// negative host slides leave the stated value, and with none to apply the stated list is
    /// returned as is.
    /// </summary>
    IReadOnlyList<int> Slid(IReadOnlyList<int> stated)
    {
        if (HostSlides == null || HostSlides.Count == 0 || Document == null)
        {
            return stated;
        }
        int[] slid = null;
        foreach (var (path, slide) in HostSlides)
        {
            if (slide <= 0)
            {
                continue;
            }
            foreach (var ordinal in OrdinalsForPath(path))
            {
                if (slid == null)
                {
                    if (_slidScratch == null || _slidScratch.Length != Document.Nodes.Length)
                    {
                        _slidScratch = new int[Document.Nodes.Length];
                    }
                    slid = _slidScratch;
                    for (var i = 0; i < Document.Nodes.Length; i += 1)
                    {
                        slid[i] = stated != null && i < stated.Count ? stated[i] : 0;
                    }
                }
                if (ordinal >= 0 && ordinal < slid.Length)
                {
                    slid[ordinal] = slide;
                }
            }
        }
        return slid ?? stated;
    }

    /// <summary>
    /// Builds the active flags in a fixed order. A host text forces its element on; a host slide n
    /// applies the Active flags of the element's n-th non-master slide; each host switch that is on
    /// turns on every descendant; finally every host switch sets its own element. Example: slide 2
    /// on ordinal 5 takes the second non-master slide whose owner is 5.
    /// </summary>
    IReadOnlyList<bool> Activated(IReadOnlyList<bool> stated)
    {
        var values = HostValues is { Count: > 0 };
        var switches = HostActive is { Count: > 0 };
        var slides = HostSlides is { Count: > 0 };
        if ((!values && !switches && !slides) || Document == null)
        {
            return stated;
        }
        bool[] patched = null;
        if (values)
        {
            foreach (var (path, value) in HostValues)
            {
                if (value.Length == 0)
                {
                    continue;
                }
                foreach (var ordinal in OrdinalsForPath(path))
                {
                    var active = Patched();
                    if (ordinal >= 0 && ordinal < active.Length)
                    {
                        active[ordinal] = true;
                    }
                }
            }
        }
        if (slides && Document.Document is {} document)
        {
            foreach (var (path, slide) in HostSlides)
            {
                if (slide <= 0)
                {
                    continue;
                }
                foreach (var ordinal in OrdinalsForPath(path))
                {
                    var seen = 0;
                    foreach (var bgfSlide in document.Slides)
                    {
                        // The counter runs only for non-master slides of this owner, so the first
                        // such slide is 1; a slide number past the count matches nothing.
                        if (bgfSlide.OwnerElement != ordinal || bgfSlide.IsMaster || (seen += 1) != slide)
                        {
                            continue;
                        }
                        var active = Patched();
                        foreach (var entry in bgfSlide.Entries)
                        {
                            if (entry.ElementOrdinal >= 0 && entry.ElementOrdinal < active.Length)
                            {
                                active[entry.ElementOrdinal] = entry.Active;
                            }
                        }
                        break;
                    }
                }
            }
        }
        if (switches)
        {
            foreach (var (path, on) in HostActive)
            {
                if (!on)
                {
                    continue;
                }
                foreach (var ordinal in OrdinalsForPath(path))
                {
                    var active = Patched();
                    // Only ordinals after the switched element are checked, so this relies on
                    // descendants following their ancestor in the node order.
                    for (var i = ordinal + 1; i < Document.Nodes.Length; i += 1)
                    {
                        if (IsUnder(Document.Nodes[i], ordinal))
                        {
                            active[i] = true;
                        }
                    }
                }
            }
            // Own switches come last, so an explicit off on a child wins over the subtree
            // switch-on of its parent.
            foreach (var (path, on) in HostActive)
            {
                foreach (var ordinal in OrdinalsForPath(path))
                {
                    var active = Patched();
                    if (ordinal >= 0 && ordinal < active.Length)
                    {
                        active[ordinal] = on;
                    }
                }
            }
        }
        return patched ?? stated;

        bool[] Patched()
        {
            if (patched == null)
            {
                if (_activatedScratch == null || _activatedScratch.Length != Document.Nodes.Length)
                {
                    _activatedScratch = new bool[Document.Nodes.Length];
                }
                patched = _activatedScratch;
                for (var i = 0; i < Document.Nodes.Length; i += 1)
                {
                    // Missing stated entries copy as inactive.
                    patched[i] = stated != null && i < stated.Count && stated[i];
                }
            }
            return patched;
        }
    }

    static bool IsUnder(UiNode node, int ancestor)
    {
        for (var parent = node.Parent; parent != null; parent = parent.Parent)
        {
            if (parent.Ordinal == ancestor)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Lists only the elements a host switch turns on, without descendants; null when none, so the
    /// resolver gets no switch overlay.
    /// </summary>
    IReadOnlyList<bool> SwitchedOn()
    {
        if (HostActive is not { Count: > 0 } || Document == null)
        {
            return null;
        }
        bool[] switched = null;
        foreach (var (path, on) in HostActive)
        {
            if (!on)
            {
                continue;
            }
            foreach (var ordinal in OrdinalsForPath(path))
            {
                if (ordinal < 0 || ordinal >= Document.Nodes.Length)
                {
                    continue;
                }
                if (switched == null)
                {
                    if (_switchedOnScratch == null || _switchedOnScratch.Length != Document.Nodes.Length)
                    {
                        _switchedOnScratch = new bool[Document.Nodes.Length];
                    }
                    else
                    {
                        System.Array.Clear(_switchedOnScratch, 0, _switchedOnScratch.Length);
                    }
                    switched = _switchedOnScratch;
                }
                switched[ordinal] = true;
            }
        }
        return switched;
    }

    /// <summary>
    /// Overlays host opacity on the stated opacity. Elements given a host text, host texture, host
    /// switch-on, or opacity by a host slide have their stated opacity released to null; host
    /// opacity then applies last, so it wins. A value is clamped to 0..1 and scaled to percent:
    /// 0.25 gives 25, 1.7 gives 100; NaN releases; "Menu.*" covers Menu and all under it.
    /// </summary>
    IReadOnlyList<float?> Opaqued(IReadOnlyList<float?> stated)
    {
        var values = HostValues is { Count: > 0 };
        var textures = HostTextures is { Count: > 0 };
        var switches = HostActive is { Count: > 0 };
        var slides = HostSlides is { Count: > 0 };
        var opacity = HostOpacity is { Count: > 0 };
        if ((!values && !textures && !switches && !slides && !opacity) || Document == null)
        {
            return stated;
        }
        float?[] patched = null;
        if (values)
        {
            foreach (var (path, value) in HostValues)
            {
                if (value.Length != 0)
                {
                    foreach (var ordinal in OrdinalsForPath(path))
                    {
                        Release(ordinal);
                    }
                }
            }
        }
        if (textures)
        {
            foreach (var (path, hash) in HostTextures)
            {
                if (hash != 0)
                {
                    foreach (var ordinal in OrdinalsForPath(path))
                    {
                        Release(ordinal);
                    }
                }
            }
        }
        if (switches)
        {
            foreach (var (path, on) in HostActive)
            {
                if (on)
                {
                    foreach (var ordinal in OrdinalsForPath(path))
                    {
                        Release(ordinal);
                    }
                }
            }
        }
        if (slides)
        {
            ForEachSlideCommand(OpacityId, Release);
        }
        if (HostOpacity is { Count: > 0 })
        {
            foreach (var (key, value) in HostOpacity)
            {
                var subtree = key.EndsWith(".*", System.StringComparison.Ordinal);
                var path = subtree ? key.Substring(0, key.Length - 2) : key;
                foreach (var ordinal in subtree ? OrdinalsUnderPath(path) : OrdinalsForPath(path))
                {
                    if (float.IsNaN(value))
                    {
                        Release(ordinal);
                    }
                    else if (ordinal >= 0 && ordinal < Document.Nodes.Length)
                    {
                        Patched()[ordinal] = Mathf.Clamp(value, 0f, 1f) * 100f;
                    }
                }
            }
        }
        return patched ?? stated;

        float?[] Patched()
        {
            if (patched == null)
            {
                if (_opaquedScratch == null || _opaquedScratch.Length != Document.Nodes.Length)
                {
                    _opaquedScratch = new float?[Document.Nodes.Length];
                }
                patched = _opaquedScratch;
                if (stated == null)
                {
                    System.Array.Clear(patched, 0, patched.Length);
                }
                else
                {
                    for (var i = 0; i < patched.Length; i += 1)
                    {
                        patched[i] = i < stated.Count ? stated[i] : null;
                    }
                }
            }
            return patched;
        }

        void Release(int ordinal)
        {
            // Before anything is patched, the stated list decides whether there is something to
            // release; with no stated list and no patch the count is 0 and nothing happens.
            var count = patched?.Length ?? stated?.Count ?? 0;
            if (ordinal >= 0 && ordinal < count && (patched != null ? patched[ordinal] : stated[ordinal]).HasValue)
            {
                Patched()[ordinal] = null;
            }
        }
    }

    /// <summary>
    /// Calls <paramref name="onOrdinal"/> for every element a host slide's entries write an
    /// attribute <paramref name="matches"/> accepts on.
    /// </summary>
    void ForEachSlideCommand(System.Func<uint, bool> matches, System.Action<int> onOrdinal)
    {
        if (HostSlides == null || Document?.Document is not {} document)
        {
            return;
        }
        foreach (var (path, slide) in HostSlides)
        {
            if (slide <= 0)
            {
                continue;
            }
            foreach (var ordinal in OrdinalsForPath(path))
            {
                var seen = 0;
                foreach (var bgfSlide in document.Slides)
                {
                    if (bgfSlide.OwnerElement != ordinal || bgfSlide.IsMaster || (seen += 1) != slide)
                    {
                        continue;
                    }
                    foreach (var entry in bgfSlide.Entries)
                    {
                        foreach (var command in entry.Commands)
                        {
                            if (matches(command.Id))
                            {
                                onOrdinal(entry.ElementOrdinal);
                                break;
                            }
                        }
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Attribute ids are hashed once at type load so the slide scans compare plain numbers.
    /// </summary>
    static readonly uint OpacityAttr = Engine_GameHash.AttributeId("opacity");
    static readonly uint ScaleXAttr = Engine_GameHash.AttributeId("scale.x");
    static readonly uint ScaleYAttr = Engine_GameHash.AttributeId("scale.y");
    static readonly uint ScaleZAttr = Engine_GameHash.AttributeId("scale.z");
    static readonly System.Func<uint, bool> OpacityId = id => id == OpacityAttr;
    static readonly System.Func<uint, bool> ScaleId = id => id == ScaleXAttr || id == ScaleYAttr || id == ScaleZAttr;

    string _channelsShown = string.Empty;

    /// <summary>
    /// Prints how many host keys of each channel found an element, and lists the unmatched keys
    /// when any value, texture, position or slide key missed. Opacity counts elements, so a subtree
    /// key counts every element under it. The line prints only when it changes.
    /// </summary>
    void ReportHostChannels()
    {
        var lostKeys = new List<string>();
        var values = Landed(HostValues?.Keys, out var valuesLost, lostKeys);
        var textures = Landed(HostTextures?.Keys, out var texturesLost, lostKeys);
        var positions = Landed(HostPositions?.Keys, out var positionsLost, lostKeys);
        var slides = Landed(HostSlides?.Keys, out var slidesLost, lostKeys);
        var switches = Landed(HostActive?.Keys, out var switchesLost, lostKeys);
        var opacity = OpacityLandings(out var opacityLost, lostKeys);
        if (values + textures + positions + slides + switches + opacity + valuesLost + texturesLost + positionsLost + slidesLost + switchesLost + opacityLost == 0)
        {
            return;
        }
        var report = $"{values} value(s), {textures} texture(s), {positions} position(s), {slides} slide(s), {switches} switch(es), {opacity} opacity element(s) bound";
        var lost = valuesLost + texturesLost + positionsLost + slidesLost;
        if (lost != 0)
        {
            report += $" — {lost} key(s) MATCHED NO ELEMENT (values {valuesLost}, textures {texturesLost}, positions {positionsLost}, slides {slidesLost}): " + string.Join(", ", lostKeys);
        }
        if (report == _channelsShown)
        {
            return;
        }
        _channelsShown = report;
        GD.Print("[owned-book] '" + Template?.Name + "' host channels: " + report);
    }

    /// <summary>
    /// Counts the elements opacity keys reach; keys that reach none are counted as lost and added
    /// once to the key list.
    /// </summary>
    int OpacityLandings(out int lost, List<string> lostKeys)
    {
        lost = 0;
        if (HostOpacity == null)
        {
            return 0;
        }
        var landed = 0;
        foreach (var key in HostOpacity.Keys)
        {
            var subtree = key.EndsWith(".*", System.StringComparison.Ordinal);
            var path = subtree ? key.Substring(0, key.Length - 2) : key;
            var count = (subtree ? OrdinalsUnderPath(path) : OrdinalsForPath(path)).Length;
            if (count != 0)
            {
                landed += count;
            }
            else
            {
                lost += 1;
                if (lostKeys != null && !lostKeys.Contains(key))
                {
                    lostKeys.Add(key);
                }
            }
        }
        return landed;
    }

    /// <summary>
    /// Counts keys, not elements: a key matching five elements still counts once.
    /// </summary>
    int Landed(IEnumerable<string> paths, out int lost, List<string> lostKeys = null)
    {
        lost = 0;
        if (paths == null)
        {
            return 0;
        }
        var landed = 0;
        foreach (var path in paths)
        {
            if (OrdinalForPath(path).HasValue)
            {
                landed += 1;
            }
            else
            {
                lost += 1;
                if (lostKeys != null && !lostKeys.Contains(path))
                {
                    lostKeys.Add(path);
                }
            }
        }
        return landed;
    }

    /// <summary>
    /// The first ordinal in the order the lookup collected them, or null when the key matches
    /// nothing.
    /// </summary>
    int? OrdinalForPath(string key)
    {
        var ordinals = OrdinalsForPath(key);
        return ordinals.Length == 0 ? null : ordinals[0];
    }

    /// <summary>
    /// Path lookups are filled once and never cleared, so they hold only while Document stays the
    /// same object with the same nodes.
    /// </summary>
    Dictionary<string, int> _pathOrdinals;
    readonly Dictionary<string, int[]> _ordinalsByPath = new(System.StringComparer.Ordinal);
    readonly Dictionary<string, int[]> _ordinalsUnderPath = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Maps each named document path to its element. Elements whose chain has no authored name give
    /// an empty path and are left out; when two elements share a path, the later one overwrites the
    /// earlier, which is why the "#ordinal" selector exists.
    /// </summary>
    void EnsurePathOrdinals()
    {
        if (_pathOrdinals != null || Document == null)
        {
            return;
        }
        _pathOrdinals = new(System.StringComparer.Ordinal);
        foreach (var node in Document.Nodes)
        {
            var path = DocumentPath(node);
            if (path.Length != 0)
            {
                _pathOrdinals[path] = node.Ordinal;
            }
        }
    }

    /// <summary>
    /// The elements under a path — the named node's OWN subtree included: a host channel keyed
    /// on an element must paint the element AND everything under it.
    /// </summary>
    int[] OrdinalsUnderPath(string key)
    {
        if (Document == null)
        {
            return System.Array.Empty<int>();
        }
        if (_ordinalsUnderPath.TryGetValue(key, out var cached))
        {
            return cached;
        }
        EnsurePathOrdinals();
        if (_pathOrdinals == null)
        {
            return System.Array.Empty<int>();
        }
        var matched = new List<int>();
        foreach (var (path, ordinal) in _pathOrdinals)
        {
            // Example: key "Menu" matches "Menu", "Root.Menu", "Menu.Item" and "Root.Menu.Item".
            if (PathNames(path, key) || PathUnder(path, key))
            {
                matched.Add(ordinal);
            }
        }
        var result = matched.Count == 0 ? System.Array.Empty<int>() : matched.ToArray();
        _ordinalsUnderPath[key] = result;
        return result;
    }

    static bool PathUnder(string path, string key)
    {
        // The key must start a segment and be followed by a dot. Example: "Root.Menu.Item" with
        // key "Menu" finds it at 5, the character before is '.', the one after is '.', so it is
        // true.
        var at = path.IndexOf(key, System.StringComparison.Ordinal);
        return at >= 0 && (at == 0 || path[at - 1] == '.') && at + key.Length < path.Length && path[at + key.Length] == '.';
    }

    int[] OrdinalsForPath(string key)
    {
        if (Document == null)
        {
            return System.Array.Empty<int>();
        }
        if (_ordinalsByPath.TryGetValue(key, out var cached))
        {
            return cached;
        }
        // The "#<ordinal>" selector addresses ONE unit by its position in this screen's
        // document. Needed when two instances of a unit share a label path.
        if (key.Length > 1 && key[0] == '#' && int.TryParse(key.AsSpan(1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var at))
        {
            var one = at >= 0 && at < Document.Nodes.Length ? new[] { at } : System.Array.Empty<int>();
            _ordinalsByPath[key] = one;
            return one;
        }
        EnsurePathOrdinals();
        if (_pathOrdinals == null)
        {
            return System.Array.Empty<int>();
        }
        var matched = new List<int>();
        // Suffix matching at segment boundaries: "Money" matches "Foreground.ExpandableMenu.Money"
        // but not "A.MyMoney".
        foreach (var (path, ordinal) in _pathOrdinals)
        {
            if (PathNames(path, key))
            {
                matched.Add(ordinal);
            }
        }
        var result = matched.Count == 0 ? System.Array.Empty<int>() : matched.ToArray();
        _ordinalsByPath[key] = result;
        return result;
    }

    /// <summary>
    /// The document element a path selector resolves to — first match, <c>#ordinal</c> honoured, or
    /// <c>null</c>.
    /// </summary>
    public int? OrdinalOf(string key) => OrdinalForPath(key);

    /// <summary>
    /// The document path of the element at an ordinal, or <c>null</c> when the ordinal is out of range.
    /// </summary>
    public string PathOfOrdinal(int ordinal)
    {
        if (Document == null || ordinal < 0 || ordinal >= Document.Nodes.Length)
        {
            return null;
        }
        return DocumentPath(Document.Nodes[ordinal]);
    }

    /// <summary>
    /// Joins the authored names from root to element with dots; unnamed nodes add no segment, so a
    /// named child of an unnamed parent under "Root" gives "Root.Child".
    /// </summary>
    public static string DocumentPath(UiNode node)
    {
        var parts = new List<string>();
        for (var current = node; current != null; current = current.Parent)
        {
            if (current.HasAuthoredName)
            {
                parts.Add(current.Name);
            }
        }
        parts.Reverse();
        return string.Join('.', parts);
    }

    /// <summary>
    /// Equal, or the path ends with the key right after a dot.
    /// </summary>
    static bool PathNames(string path, string key) => string.Equals(path, key, System.StringComparison.Ordinal) || (path.Length > key.Length && path[path.Length - key.Length - 1] == '.' && path.EndsWith(key, System.StringComparison.Ordinal));

    /// <summary>
    /// Puts each live field's text on screen: the host value, else the registry's, else the text
    /// the game told, else the authored text — blanked when the authored text is a placeholder.
    /// Returns whether any field changed.
    /// </summary>
    bool ApplyText()
    {
        if (Book == null)
        {
            return false;
        }
        var changed = false;
        foreach (var field in _fields)
        {
            if (!IsInstanceValid(field.Node))
            {
                continue;
            }
            var found = false;
            var text = string.Empty;
            if (HostValues != null)
            {
                foreach (var (path, value) in HostValues)
                {
                    if (PathNames(field.Path, path))
                    {
                        found = true;
                        text = value;
                        break;
                    }
                }
            }
            if (!found && RegistryText != null && TextBinding(field.Ordinal) is uint hash && RegistryText(hash) is {} registered)
            {
                found = true;
                text = registered;
            }
            // The game's told text is used only in the RestFromFile mode and never for
            // game-written elements.
            if (!found && Template is { RestFromFile: true } && PresentationAddress != 0 && Document != null && !Untold(field.Ordinal)
                && Engine_UiSlideStatements.TextOf(PresentationAddress, Document.Nodes[0].Element.NameHash, field.Ordinal, _toldOpened) is {} told)
            {
                found = true;
                text = told;
            }
            if (!found)
            {
                text = IsPlaceholder(field) ? string.Empty : field.AuthoredDisplay;
            }
            // Unchanged text is skipped, so mesh text is rebuilt only on real change.
            if (text == field.Shown)
            {
                continue;
            }
            // On the very first showing of the authored text the book may keep the mesh it already
            // has; the field is still marked shown, so later changes render normally.
            var keepAuthored = !field.EverShown && text == field.AuthoredDisplay && Book.KeepAuthoredText(field.Node, text);
            if (!keepAuthored)
            {
                Book.SetMeshText(field.Node, text);
            }
            field.Shown = text;
            field.EverShown = true;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Attribute names hashed for the diagnostic readouts; AttributeNameOf prints any other id as
    /// hex, e.g. "attr:1A2B".
    /// </summary>
    static readonly (string Name, uint Id)[] KnownAttributes = new[]
    {
        "opacity", "position.x", "position.y", "position.z", "scale.x", "scale.y", "scale.z",
        "rotation.x", "rotation.y", "rotation.z", "globalactive", "active",
    }.Select(name => (name, Engine_GameHash.AttributeId(name))).ToArray();

    static string AttributeNameOf(uint id)
    {
        foreach (var (name, known) in KnownAttributes)
        {
            if (known == id)
            {
                return name;
            }
        }
        return $"attr:{id:X}";
    }

    /// <summary>
    /// Every book that has run SetLive at least once; DescribeLive drops freed ones before reading
    /// it.
    /// </summary>
    static readonly List<Engine_UiOwnedBook> LiveBooks = new();

    void RegisterLive()
    {
        if (!LiveBooks.Contains(this))
        {
            LiveBooks.Add(this);
        }
    }

    /// <summary>
    /// Collects, children first, every visible painted mesh whose canvas box contains the point,
    /// with its path up to the book and its depth. A mesh named "PreviewModel" is listed whatever
    /// its paint or box, with its parent's visibility as the test.
    /// </summary>
    static void CollectPaint(Node node, Engine_UiOwnedBook book, string bookName, float px, float py, List<(float Depth, string Line)> over)
    {
        foreach (var child in node.GetChildren())
        {
            CollectPaint(child, book, bookName, px, py, over);
        }
        if (node is not MeshInstance3D mesh)
        {
            return;
        }
        var preview = mesh.Name == "PreviewModel";
        if (!(preview ? mesh.GetParent<Node3D>().IsVisibleInTree() : mesh.IsVisibleInTree()))
        {
            return;
        }
        var paint = preview ? default : Engine_UiSceneBuilder.DescribeQuad(mesh);
        if (!preview && !paint.Painted)
        {
            return;
        }
        var box = mesh.GlobalTransform * mesh.GetAabb();
        if (!preview && (px < box.Position.X || px > box.End.X || py < box.Position.Y || py > box.End.Y))
        {
            return;
        }
        var path = new StringBuilder(mesh.Name.ToString());
        for (var parent = mesh.GetParent(); parent != null && parent != book; parent = parent.GetParent())
        {
            path.Insert(0, '.').Insert(0, parent.Name.ToString());
        }
        if (preview)
        {
            over.Add((box.Position.Z, $"[{bookName}] {path} <3D PREVIEW visible={mesh.GetParent<Node3D>().IsVisibleInTree()} scale={mesh.Scale.X:0.###} "
                + $"pos=({mesh.GlobalPosition.X:0},{mesh.GlobalPosition.Y:0},{mesh.GlobalPosition.Z:0})> "
                + $"box=({box.Position.X:0},{box.Position.Y:0},{box.Position.Z:0})..({box.End.X:0},{box.End.Y:0},{box.End.Z:0})"));
            return;
        }
        var texture = paint.Texture == null ? "NO-TEXTURE" : paint.Texture.ResourcePath.GetFile() is { Length: > 0 } file ? file : "runtime";
        over.Add((box.Position.Z, $"[{bookName}] {path} <{texture} op={paint.Opacity:0.00} tint={paint.Tint.R:F2},{paint.Tint.G:F2},{paint.Tint.B:F2}@{paint.TintAmount:F2}{(paint.DetailMapped ? " detail" : string.Empty)}> box=({box.Position.X:0},{box.Position.Y:0})..({box.End.X:0},{box.End.Y:0})"));
    }

    /// <summary>
    /// Describes the live books for diagnostics: "paint:X,Y" lists what paints at a canvas point,
    /// "slides:filter" lists the slides of matching owners, anything else lists matching elements.
    /// </summary>
    public static List<string> DescribeLive(string match, int limit)
    {
        var lines = new List<string>();
        LiveBooks.RemoveAll(live => !IsInstanceValid(live));
        if (match.StartsWith("paint:", System.StringComparison.Ordinal))
        {
            var parts = match.Substring("paint:".Length).Split(',');
            if (parts.Length != 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                lines.Add("paint: expects X,Y in canvas units");
                return lines;
            }
            var over = new List<(float Depth, string Line)>();
            foreach (var book in LiveBooks)
            {
                if (book.IsInsideTree() && book.IsVisibleInTree())
                {
                    CollectPaint(book, book, book.Template?.Name ?? "?", x, y, over);
                }
            }
            over.Sort((a, b) => b.Depth.CompareTo(a.Depth));
            foreach (var (depth, line) in over)
            {
                if (lines.Count >= limit)
                {
                    break;
                }
                lines.Add($"z{depth:0} {line}");
            }
            if (lines.Count == 0)
            {
                lines.Add($"NOTHING PAINTS at ({x:0},{y:0})");
            }
            return lines;
        }
        if (match.StartsWith("slides:", System.StringComparison.Ordinal))
        {
            var filter = match.Substring("slides:".Length);
            foreach (var book in LiveBooks)
            {
                if (book.Document?.Document is not {} document)
                {
                    continue;
                }
                var name = book.Template?.Name ?? "?";
                var counts = new Dictionary<int, int>();
                foreach (var slide in document.Slides)
                {
                    if (lines.Count >= limit)
                    {
                        return lines;
                    }
                    if (slide.OwnerElement < 0 || slide.OwnerElement >= book.Document.Nodes.Length)
                    {
                        continue;
                    }
                    var owner = DocumentPath(book.Document.Nodes[slide.OwnerElement]);
                    if (!("[" + name + "] " + owner).Contains(filter, System.StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // The master slide reads as 0; other slides count per owner from 1, so the
                    // second non-master slide of an owner shows as "slide 2", matching the host
                    // slide numbering.
                    var index = slide.IsMaster ? 0 : (counts[slide.OwnerElement] = counts.GetValueOrDefault(slide.OwnerElement) + 1);
                    var detail = new StringBuilder();
                    foreach (var entry in slide.Entries)
                    {
                        if (entry.ElementOrdinal < 0 || entry.ElementOrdinal >= book.Document.Nodes.Length)
                        {
                            continue;
                        }
                        var element = book.Document.Nodes[entry.ElementOrdinal];
                        detail.Append("  ").Append(element.HasAuthoredName ? element.Name : $"#{entry.ElementOrdinal}").Append(entry.Active ? " on" : " OFF");
                        foreach (var command in entry.Commands)
                        {
                            detail.Append(' ').Append(AttributeNameOf(command.Id)).Append('=')
                                .Append(command.Type != BgfValueType.Float ? command.RawValue.ToString() : command.AsFloat().ToString("0.##"));
                        }
                        foreach (var animationIndex in entry.ActivatedAnimations ?? System.Array.Empty<int>())
                        {
                            if (animationIndex < 0 || animationIndex >= document.Animations.Length)
                            {
                                continue;
                            }
                            var animation = document.Animations[animationIndex];
                            if (animation.Keys.Length == 0)
                            {
                                continue;
                            }
                            var target = animation.ElementOrdinal >= 0 && animation.ElementOrdinal < book.Document.Nodes.Length ? book.Document.Nodes[animation.ElementOrdinal].Name : $"#{animation.ElementOrdinal}";
                            detail.Append(' ').Append(target).Append('.').Append(AttributeNameOf(animation.AttributeId)).Append('~')
                                .Append(animation.Keys[0].Value.ToString("0.##")).Append('→')
                                .Append(animation.Keys[animation.Keys.Length - 1].Value.ToString("0.##"));
                        }
                    }
                    lines.Add($"[{name}] slide {index}{(slide.IsMaster ? " (master)" : string.Empty)} '{slide.Name}' on {owner}: {slide.Entries.Length} entry(ies){detail}");
                }
            }
            return lines;
        }
        foreach (var book in LiveBooks)
        {
            if (book.Document == null || book._resolve == null)
            {
                continue;
            }
            var name = book.Template?.Name ?? "?";
            foreach (var node in book.Document.Nodes)
            {
                if (lines.Count >= limit)
                {
                    return lines;
                }
                var path = DocumentPath(node);
                if (!("[" + name + "] " + path).Contains(match, System.StringComparison.Ordinal))
                {
                    continue;
                }
                var ordinal = node.Ordinal;
                var active = ordinal >= 0 && ordinal < book._resolve.Active.Length && book._resolve.Active[ordinal];
                var drawn = ordinal >= 0 && ordinal < book._resolve.Drawn.Length && book._resolve.Drawn[ordinal];
                var opacity = ordinal >= 0 && ordinal < book._resolve.Opacity.Length ? book._resolve.Opacity[ordinal] : -1f;
                var slide = book._lastSlides is {} slides && ordinal >= 0 && ordinal < slides.Count ? slides[ordinal] : 0;
                var at = "(unbound)";
                var bound = book._binding.NodeFor(ordinal);
                if (bound != null && IsInstanceValid(bound))
                {
                    var position = bound.IsInsideTree() ? bound.GlobalPosition : bound.Position;
                    var basis = bound.Transform.Basis;
                    at = $"({position.X:0},{position.Y:0},{position.Z:0}) scale=({basis.X.Length():0.##},{basis.Y.Length():0.##})"
                        + (bound.Visible ? string.Empty : " HIDDEN")
                        + (bound is MeshInstance3D mesh && mesh.Mesh == null ? " NO-MESH" : string.Empty);
                }
                var text = string.Empty;
                if (node.Text is {} authored)
                {
                    // The host value shown here is looked up by exact path only, unlike
                    // ApplyText's suffix matching.
                    var host = book.HostValues != null && book.HostValues.TryGetValue(path, out var value) ? value : string.Empty;
                    text = $" tag='{Clip(authored.Tag)}' shows='{Clip(authored.Display)}'" + (host.Length != 0 ? " host='" + Clip(host) + "'" : string.Empty);
                }
                lines.Add($"[{name}] #{ordinal} {path} active={active} drawn={drawn} op={opacity:0.00} auth={node.Opacity:0.##} slide={slide} at={at}{text}");
            }
        }
        return lines;

        // Long texts are cut to 48 characters plus an ellipsis, keeping each line short.
        static string Clip(string s) => s.Length <= 48 ? s : s.Substring(0, 48) + "…";
    }

    const float PageEdgeMargin = 40f;
    const float MinimumTextFit = 0.6f;
    readonly Dictionary<MeshInstance3D, Vector3> _textFitted = new();

    /// <summary>Shrinks text that would run past the page edge, never below <see cref="MinimumTextFit"/>.</summary>
    void FitTextToPage()
    {
        // Texts are fitted inside ±(633 − 40) = ±593 in book space. Example: a text at x 400 whose
        // box ends at 700 gets fit (593 − 400) / (700 − 400) ≈ 0.643. A fit below 0.6 is raised to
        // 0.6, and a text whose origin is already past the limit is left alone.
        var limit = 633f - PageEdgeMargin;
        var toBook = GlobalTransform.AffineInverse();
        foreach (var text in _textMeshes)
        {
            if (!IsInstanceValid(text) || text.Mesh == null || !text.IsVisibleInTree())
            {
                continue;
            }
            var inBook = toBook * text.GlobalTransform;
            var x = inBook.Origin.X;
            if (Mathf.Abs(x) >= limit)
            {
                continue;
            }
            var box = inBook * text.GetAabb();
            var fit = 1f;
            // The 1-unit guard keeps a box that barely extends past its origin from producing a
            // huge or negative ratio.
            if (box.End.X > limit && box.End.X - x > 1f)
            {
                fit = Mathf.Min(fit, (limit - x) / (box.End.X - x));
            }
            if (box.Position.X < -limit && x - box.Position.X > 1f)
            {
                fit = Mathf.Min(fit, (x + limit) / (x - box.Position.X));
            }
            if (fit >= 0.999f)
            {
                continue;
            }
            // A text still at the scale it was fitted to is not shrunk again; when something has
            // since changed its scale, it is measured and fitted again from that scale.
            if (_textFitted.TryGetValue(text, out var fitted) && text.Scale.IsEqualApprox(fitted))
            {
                continue;
            }
            fit = Mathf.Max(fit, MinimumTextFit);
            var scale = text.Scale;
            Engine_UiSceneBuilder.SetLiveScale(text, new Vector3(scale.X * fit, scale.Y * fit, scale.Z));
            _textFitted[text] = text.Scale;
        }
    }

    float _wideShift;
    float _groundWiden = 1f;
    readonly Dictionary<Node3D, (Transform3D Authored, Transform3D Spread, float Amount)> _spreadAt = new();

    /// <summary>
    /// Spreads the template's wide pieces on a wide screen: left and right pieces move out by the
    /// wide shift, stretch pieces widen by it, ground units scale with the screen.
    /// </summary>
    void ApplyWideSpread()
    {
        var wide = Template is {} template && template.WideLeft.Count + template.WideRight.Count + template.WideStretch.Count + template.WideGround.Count > 0;
        var shift = wide ? Engine_UiSceneBuilder.WideShift : 0f;
        if (!Mathf.IsEqualApprox(shift, _wideShift))
        {
            _wideShift = shift;
            _binding.ClipShiftX = shift;
            foreach (var (piece, (authored, spread, _)) in _spreadAt)
            {
                // A piece something else has moved since it was spread keeps that transform and is
                // not reset.
                if (IsInstanceValid(piece) && piece.Transform.IsEqualApprox(spread))
                {
                    piece.Transform = authored;
                }
            }
            _spreadAt.Clear();
            if (Document != null)
            {
                _masked = _binding.ApplyMasks(Document);
            }
        }
        if (!wide)
        {
            return;
        }
        var widen = 1f + shift / Engine_UiSceneBuilder.DesignHalfWidth;
        if (!Mathf.IsEqualApprox(widen, _groundWiden))
        {
            _groundWiden = widen;
            foreach (var (unit, authored) in _unitAuthored)
            {
                if (IsInstanceValid(unit) && Template.WideGround.Contains(unit.Name.ToString()))
                {
                    // Scales the unit's authored basis and origin together about the book origin,
                    // so the ground grows outward evenly.
                    unit.Transform = new Transform3D(authored.Basis.Scaled(new Vector3(widen, widen, 1f)), authored.Origin * new Vector3(widen, widen, 1f));
                }
            }
        }
        if (shift <= 0f)
        {
            return;
        }
        var toBook = GlobalTransform.AffineInverse();
        foreach (var path in Template.WideLeft)
        {
            Shift(path, -shift);
        }
        foreach (var path in Template.WideRight)
        {
            Shift(path, shift);
        }
        foreach (var path in Template.WideStretch)
        {
            Stretch(path);
        }

        // Returns false when the piece already stands at a spread of the same amount. A piece at a
        // spread of another amount goes back to its authored transform first, so the spread is not
        // applied twice. A piece moved since then is taken as newly authored.
        bool Respread(Node3D piece, float amount)
        {
            if (_spreadAt.TryGetValue(piece, out var at) && piece.Transform.IsEqualApprox(at.Spread))
            {
                if (Mathf.IsEqualApprox(at.Amount, amount))
                {
                    return false;
                }
                piece.Transform = at.Authored;
            }
            return true;
        }

        void Shift(string path, float canvas)
        {
            if (NodeByPath(path) is not {} piece || piece.GetParent() is not Node3D parent || !Respread(piece, canvas))
            {
                return;
            }
            var authored = piece.Transform;
            // The canvas shift is divided by the parent's x scale in book space, so the piece
            // moves by that many book units; e.g. parent scale 2 and shift 100 move the local
            // position by 50.
            var scale = (toBook * parent.GlobalTransform).Basis.X.Length();
            piece.Position += new Vector3(canvas / Mathf.Max(scale, 0.0001f), 0f, 0f);
            _spreadAt[piece] = (authored, piece.Transform, canvas);
        }

        void Stretch(string path)
        {
            if (NodeByPath(path) is not {} piece || piece.GetParent() is not Node3D parent || !Respread(piece, shift))
            {
                return;
            }
            var authored = piece.Transform;
            var low = float.MaxValue;
            var high = float.MinValue;
            Measure(piece);
            if (high - low <= 1f)
            {
                return;
            }
            // A piece right of centre is pinned at its left edge and grows right, and one left of
            // centre the other way. Example: box 100..300 with shift 50 pins 100, stretch 250/200
            // = 1.25, and x' = 1.25x − 25 maps 100 to 100 and 300 to 350.
            var pin = (low + high) * 0.5f > 0f ? low : high;
            var stretch = (high - low + shift) / (high - low);
            var inBook = toBook * piece.GlobalTransform;
            var stretched = new Transform3D(new Basis(new Vector3(stretch, 0f, 0f), Vector3.Up, Vector3.Back), new Vector3(pin * (1f - stretch), 0f, 0f)) * inBook;
            // The stretch is built in book space and turned back into the parent's local space.
            piece.Transform = (toBook * parent.GlobalTransform).AffineInverse() * stretched;
            _spreadAt[piece] = (authored, piece.Transform, shift);

            void Measure(Node node)
            {
                // Text meshes do not count toward the width, so changing text does not change the
                // stretch.
                if (node is MeshInstance3D mesh && mesh.Mesh != null && !mesh.HasMeta("text"))
                {
                    var box = toBook * mesh.GlobalTransform * mesh.GetAabb();
                    low = Mathf.Min(low, box.Position.X);
                    high = Mathf.Max(high, box.End.X);
                }
                foreach (var child in node.GetChildren())
                {
                    Measure(child);
                }
            }
        }
    }

    /// <summary>The on-window rectangle of the scrolling region while it scrolls, else <c>null</c>.</summary>
    public Rect2? ScrollRegionRect { get; private set; }

    public double ScrollDelta { get; set; } = 1d / 30d;

    readonly Engine_UiScrollRegion _scroll = new();
    string _scrollReport = string.Empty;
    string _scrollContentPath = string.Empty;
    string _scrollKey = string.Empty;
    (float Top, float Bottom, float X)? _scrollBarSpan;

    public void AddScrollWheel(int notches)
    {
        _scroll.AddWheel(notches);
    }

    /// <summary>The scroll fraction a point on the scroll bar stands for, or <c>null</c> off the bar.</summary>
    public float? ScrollBarAt(Vector2 at, bool anyHeight = false)
    {
        if (_scrollBarSpan is not {} span || (!anyHeight && (Mathf.Abs(at.X - span.X) > 20f || at.Y > span.Top + 10f || at.Y < span.Bottom - 10f)))
        {
            return null;
        }
        var height = span.Top - span.Bottom;
        return height <= 0f ? 0f : Mathf.Clamp((span.Top - at.Y) / height, 0f, 1f);
    }

    public void ScrollRegionTo(float fraction)
    {
        _scroll.ScrollTo(fraction);
    }

    /// <summary>What the scrolling region shows; a new key rewinds it.</summary>
    public string ScrollKey
    {
        get => _scrollKey;
        set
        {
            // Setting the same key again keeps the scroll position.
            if (_scrollKey != value)
            {
                _scrollKey = value;
                _scroll.Rewind();
            }
        }
    }

    /// <summary>
    /// The highest top edge, in global Y, of any visible mesh tagged as a Text element in the
    /// subtree, or null when there is none.
    /// </summary>
    static float? DrawnTextTop(Node node)
    {
        float? top = null;
        if (node is MeshInstance3D mesh && mesh.Mesh != null && mesh.IsVisibleInTree() && mesh.HasMeta("element_type") && mesh.GetMeta("element_type").AsString() == "Text")
        {
            top = (mesh.GlobalTransform * mesh.GetAabb()).End.Y;
        }
        for (int i = 0, count = node.GetChildCount(); i < count; i += 1)
        {
            if (DrawnTextTop(node.GetChild(i)) is float child && (top is not float current || child > current))
            {
                top = child;
            }
        }
        return top;
    }

    Node3D NodeByPath(string path) => OrdinalForPath(path) is int ordinal && ordinal >= 0 ? _binding.NodeFor(ordinal) : null;

    /// <summary>
    /// The Y of the node's pivot in parent space. Example: pivot (0, 10, 0) under a basis scaling
    /// by 2 adds 20, so position Y 5 gives a stated Y of 25.
    /// </summary>
    float StatedYOf(Node3D node) => node.Position.Y + (node.Transform.Basis * _binding.PivotOf(node)).Y;

    /// <summary>
    /// Moves the node so its pivot lands at the given Y: with the same pivot and basis, setting 40
    /// puts position Y at 20.
    /// </summary>
    void SetStatedYOf(Node3D node, float y)
    {
        var pivot = _binding.PivotOf(node);
        var basis = node.Transform.Basis;
        var stated = node.Position + basis * pivot;
        stated.Y = y;
        node.Position = stated - basis * pivot;
    }

    /// <summary>Moves the template's flow elements below a measured text, and its tail below the tail anchor.</summary>
    void FlowMeasuredText()
    {
        var template = Template;
        if (template is not { FlowMeasured.Length: > 0, FlowBase.Length: > 0 } || Document == null)
        {
            return;
        }
        if (NodeByPath(template.FlowMeasured) is not MeshInstance3D measured || OrdinalForPath(template.FlowBase) is not int baseOrdinal || baseOrdinal < 0 || baseOrdinal >= Document.Nodes.Length)
        {
            return;
        }
        if (template.FlowWhenDrawn && !measured.IsVisibleInTree())
        {
            return;
        }
        float delta;
        // When the base is the only element moved, the delta brings the top of its highest drawn
        // text to the measured text's bottom, using the parent's global Y scale to turn the global
        // gap into local units.
        if (template.FlowMoved.Count == 1 && template.FlowMoved[0] == template.FlowBase && measured.Mesh != null && measured.Visible
            && NodeByPath(template.FlowBase) is {} flowBase && flowBase.GetParent() is Node3D parent && DrawnTextTop(flowBase) is float top)
        {
            var bottom = (measured.GlobalTransform * measured.GetAabb()).Position.Y;
            var scale = parent.GlobalTransform.Basis.Scale.Y;
            delta = scale > 1e-06f ? (bottom - top) / scale : 0f;
        }
        else
        {
            // Otherwise the delta is the measured text's stated Y less its local height less the
            // base's authored Y; a hidden or meshless measured text counts as zero height.
            var height = measured.Mesh == null || !measured.Visible ? 0f : measured.GetAabb().Size.Y;
            delta = StatedYOf(measured) - height - Document.Nodes[baseOrdinal].PositionY;
        }
        foreach (var path in template.FlowMoved)
        {
            if (NodeByPath(path) is {} moved)
            {
                SetStatedYOf(moved, StatedYOf(moved) + delta);
            }
        }
        if (template.FlowTailAnchor.Length == 0 || NodeByPath(template.FlowTailAnchor) is not {} anchor || OrdinalForPath(template.FlowTailAnchor) is not int anchorOrdinal)
        {
            return;
        }
        var anchorDrawn = _resolve != null && anchorOrdinal >= 0 && anchorOrdinal < _resolve.Drawn.Length && _resolve.Drawn[anchorOrdinal];
        var tail = StatedYOf(anchor) - (anchorDrawn ? 30f : 0f);
        foreach (var path in template.FlowTailMoved)
        {
            if (NodeByPath(path) is {} moved)
            {
                SetStatedYOf(moved, tail);
            }
        }
    }

    /// <summary>Scrolls the template's visible scroll content inside its mask and drives its scroll bar.</summary>
    void DriveScrollRegion()
    {
        var template = Template;
        if (template is not { ScrollContent.Length: > 0 } || Document == null)
        {
            return;
        }
        var contents = template.ScrollContent.Split('|');
        var masks = template.ScrollMask.Split('|');
        var bars = template.ScrollBar.Split('|');
        Node3D content = null;
        var maskPath = string.Empty;
        var barPath = string.Empty;
        for (var i = 0; i < contents.Length; i += 1)
        {
            var candidate = NodeByPath(contents[i]);
            if (candidate == null || !candidate.IsInsideTree() || !candidate.IsVisibleInTree())
            {
                continue;
            }
            content = candidate;
            maskPath = i < masks.Length ? masks[i] : masks[0];
            barPath = i < bars.Length ? bars[i] : bars.Length != 0 ? bars[0] : string.Empty;
            if (_scrollContentPath != contents[i])
            {
                _scrollContentPath = contents[i];
                _scroll.Rewind();
            }
            break;
        }
        if (content == null)
        {
            _scroll.Reset();
            ScrollRegionRect = null;
            _scrollBarSpan = null;
            return;
        }
        var toCanvas = GlobalTransform.AffineInverse();
        var lowest = float.MaxValue;
        var highest = float.MinValue;
        Measure(content);
        var range = 0f;
        var overTop = 0f;
        if (highest > lowest && OrdinalForPath(maskPath) is int maskOrdinal && maskOrdinal >= 0 && maskOrdinal < Document.Nodes.Length)
        {
            var mask = Document.Nodes[maskOrdinal];
            var centre = mask.PositionY;
            var half = 50f * Mathf.Abs(mask.ScaleY);
            for (var parent = mask.Parent; parent != null; parent = parent.Parent)
            {
                // The mask's centre and half-height are carried up through each parent's Y scale
                // and position, rotations aside, to reach book space.
                centre = centre * parent.ScaleY + parent.PositionY;
                half *= Mathf.Abs(parent.ScaleY);
            }
            overTop = Mathf.Max(0f, highest - (centre + half));
            // Example: mask centre 0 and half 100 (top 100, bottom −100) with content spanning
            // −300..150 gives overTop 50 and range 0 − 100 + 300 + 50 = 250.
            range = Mathf.Max(0f, centre - half - lowest + overTop);
        }
        var offset = _scroll.Step(GameInput.RightStickY, ScrollDelta, range);
        ScrollRegionRect = range > 1f && FirstClipRect(content) is Vector4 clip
            ? Engine_UiSeats.RectToWindow(content, new Rect2(clip.X, clip.Y, clip.Z - clip.X, clip.W - clip.Y))
            : null;
        _scrollBarSpan = null;
        // At offset 0 the content moves down by overTop, so its top lines up with the mask's top.
        if (offset - overTop != 0f)
        {
            SetStatedYOf(content, StatedYOf(content) + offset - overTop);
        }
        if (barPath.Length != 0 && NodeByPath(barPath) is {} bar)
        {
            var scrolls = range > 1f;
            bar.Visible = scrolls;
            if (scrolls)
            {
                Engine_UiSceneBuilder.FadeSubtree(bar, 1f);
                var fraction = _scroll.Fraction;
                var upArrow = Engine_UiTheme.FindByName(bar, "UpArrow") as Node3D;
                var downArrow = Engine_UiTheme.FindByName(bar, "DownArrow") as Node3D;
                var thumb = Engine_UiTheme.FindByName(bar, "Icon") as Node3D;
                if (upArrow != null)
                {
                    // An arrow at the matching end of the range dims to 0.35; otherwise it stays
                    // at full opacity.
                    Engine_UiSceneBuilder.FadeSubtree(upArrow, fraction > 0.01f ? 1f : 0.35f);
                }
                if (downArrow != null)
                {
                    Engine_UiSceneBuilder.FadeSubtree(downArrow, fraction < 0.99f ? 1f : 0.35f);
                }
                if (thumb != null && upArrow != null && downArrow != null)
                {
                    // The thumb slides between the arrows' stated Ys by the scroll fraction; the
                    // span keeps their global Ys for ScrollBarAt.
                    SetStatedYOf(thumb, Mathf.Lerp(StatedYOf(upArrow), StatedYOf(downArrow), fraction));
                    _scrollBarSpan = (upArrow.GlobalPosition.Y, downArrow.GlobalPosition.Y, thumb.GlobalPosition.X);
                }
            }
        }
        var report = $"range {range:0} offset {offset:0}";
        if (report != _scrollReport)
        {
            _scrollReport = report;
            GD.Print("[owned-book] '" + Template.Name + "' scroll region: " + report);
        }

        void Measure(Node node)
        {
            // Hidden nodes and their subtrees do not count toward the content's extent.
            if (node is Node3D spatial && !spatial.Visible)
            {
                return;
            }
            if (node is MeshInstance3D mesh && mesh.Mesh != null)
            {
                var box = toCanvas * mesh.GlobalTransform * mesh.GetAabb();
                lowest = Mathf.Min(lowest, box.Position.Y);
                highest = Mathf.Max(highest, box.End.Y);
            }
            foreach (var child in node.GetChildren())
            {
                Measure(child);
            }
        }
    }

    /// <summary>Masks every scroll content element that has no mask yet with its region's mask.</summary>
    void AssignRegionMasks()
    {
        var template = Template;
        if (template is not { ScrollContent.Length: > 0 } || Document == null)
        {
            return;
        }
        var contents = template.ScrollContent.Split('|');
        var masks = template.ScrollMask.Split('|');
        for (var i = 0; i < contents.Length; i += 1)
        {
            var maskPath = i < masks.Length ? masks[i] : masks[0];
            if (contents[i].Length == 0 || OrdinalForPath(contents[i]) is not int contentOrdinal || OrdinalForPath(maskPath) is not int maskOrdinal || contentOrdinal < 0 || contentOrdinal >= Document.Nodes.Length)
            {
                continue;
            }
            var pending = new Stack<UiNode>();
            pending.Push(Document.Nodes[contentOrdinal]);
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                if (node.Ordinal >= 0 && node.Ordinal < Document.MaskByOrdinal.Length && Document.MaskByOrdinal[node.Ordinal] < 0)
                {
                    Document.MaskByOrdinal[node.Ordinal] = maskOrdinal;
                }
                foreach (var child in node.Children)
                {
                    pending.Push(child);
                }
            }
        }
    }

    Engine_UiFrameCloning _frameCloning;
    /// <summary>
    /// Starts at -1, so the first dressing always prints even when it places nothing.
    /// </summary>
    int _framesPlaced = -1;

    /// <summary>Dresses the document's frames with border pieces cloned from the pattern book.</summary>
    public void DriveFrames()
    {
        if (Book == null || Document == null)
        {
            return;
        }
        _frameCloning ??= new Engine_UiFrameCloning(Book);
        var placed = _frameCloning.Dress(Document, _binding);
        if (placed != _framesPlaced)
        {
            _framesPlaced = placed;
            GD.Print($"[owned-book] '{Template?.Name}' framed: {placed} border piece(s) placed, {_frameCloning.Describe()}");
        }
    }

    readonly List<Node3D> _markers = new();
    string _markersShown = string.Empty;

    /// <summary>Places marker art units (unit, position) under the element a path names, at the given depth.</summary>
    public void SetMarkers(IReadOnlyList<(string Unit, Vector2 At)> markers, string parentPath, float depth)
    {
        if (Book == null || NodeFor(parentPath) is not {} parent)
        {
            return;
        }
        var shown = new StringBuilder();
        foreach (var (unit, at) in markers)
        {
            shown.Append($"{unit}@{at.X:0},{at.Y:0};");
        }
        var key = shown.ToString();
        if (key == _markersShown)
        {
            return;
        }
        _markersShown = key;
        foreach (var old in _markers)
        {
            if (IsInstanceValid(old))
            {
                old.QueueFree();
            }
        }
        _markers.Clear();
        foreach (var (unit, at) in markers)
        {
            var marker = Book.Art(unit, 0, false, true);
            if (marker == null)
            {
                continue;
            }
            marker.Name = $"Marker_{_markers.Count}";
            var pageScale = _pages == null || !IsInstanceValid(_pages) ? Vector3.One : _pages.GlobalTransform.Basis.Scale;
            var parentScale = parent.GlobalTransform.Basis.Scale;
            marker.Position = new Vector3(at.X, at.Y, depth);
            marker.Scale = new Vector3(
                parentScale.X != 0f ? 0.1f * pageScale.X / parentScale.X : 0.1f,
                parentScale.Y != 0f ? 0.1f * pageScale.Y / parentScale.Y : 0.1f,
                1f);
            parent.AddChild(marker);
            _markers.Add(marker);
        }
        GD.Print($"[owned-book] {_markers.Count} quest marker(s) on the minimap" + (_markers.Count == 0 ? string.Empty : ": " + key));
    }

    /// <summary>
    /// Authored texts treated as placeholders, compared without regard to case.
    /// </summary>
    static readonly string[] AuthoredDummies = { "Text", "000000", "NO_DATA", "0", "XXX", "TBD" };

    /// <summary>Whether a field's authored text is a placeholder: empty, a known dummy, or an
    /// UPPER_CASE identifier shown as authored.</summary>
    static bool IsPlaceholder(Field field)
    {
        if (field.AuthoredDisplay.Length == 0)
        {
            return true;
        }
        if (!string.Equals(field.Authored, field.AuthoredDisplay, System.StringComparison.Ordinal))
        {
            return false;
        }
        foreach (var dummy in AuthoredDummies)
        {
            if (string.Equals(field.AuthoredDisplay, dummy, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        var underscored = false;
        foreach (var c in field.AuthoredDisplay)
        {
            if (c == '_')
            {
                underscored = true;
            }
            else if (!char.IsUpper(c) && !char.IsDigit(c))
            {
                return false;
            }
        }
        return underscored;
    }

    /// <summary>
    /// One live text field: its document path and ordinal, the bound mesh, the authored tag and
    /// display text, and what ApplyText last put on screen.
    /// </summary>
    sealed class Field
    {
        public required string Path { get; init; }
        public required int Ordinal { get; init; }
        public required MeshInstance3D Node { get; init; }
        public required string Authored { get; init; }
        public required string AuthoredDisplay { get; init; }
        public bool EverShown { get; set; }
        /// <summary>
        /// The sentinel differs from any real text, so the first ApplyText always writes; EverShown
        /// stays false until then, and Tint checks it before re-rendering.
        /// </summary>
        public string Shown { get; set; } = "unset";
    }
}
