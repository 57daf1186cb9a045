/*
 * Binds one named UI document from the game's banks to a Godot HUD view, then keeps that view fed
 * with per-element state each frame. Stand builds the layout, the view, the per-element arrays
 * (each indexed by element ordinal) and the statement mapper, and Frame does nothing until Stand
 * has succeeded. Frame re-feeds only when the elements generation, the guest frame or, for the
 * "hud" document, the mod overrides have changed. Feed gathers statements from several sources and
 * applies them into the arrays. It layers mod overrides, placements, widescreen offsets, Lua
 * transforms and stacked text boxes on top, fills texts and meter times from bound values, steps
 * slide playback, resolves visibility and hands the arrays to the view.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Godot;
using Peldelix.Core;
using Peldelix.Textures;
using Peldelix.Ui;
namespace Peldelix.Titles.Fable3
{
    public sealed class Fable3HudDocument
    {
        /// <summary>
        /// Wrap width for the top text box, copied into every view that Stand builds, together with
        /// the height range and padding below.
        /// </summary>
        public const float TopBoxWrapWidth = 861.9f;
        public static readonly Vector2 TopBoxHeightRange = new Vector2(38f, 110f);
        public const float TopBoxHeightPad = 16f;
        /// <summary>
        /// One clock shared by all documents, started once; Play passes its elapsed milliseconds to
        /// slide playback as the current time.
        /// </summary>
        private static readonly Stopwatch PlayClock = Stopwatch.StartNew();
        /// <summary>
        /// When set, Stand saves a layout snapshot after mod layout moves and before the layout
        /// file's overrides.
        /// </summary>
        private readonly bool _layouts;
        /// <summary>
        /// When set, Stand keeps only layout pieces whose id starts with "group.".
        /// </summary>
        private readonly bool _groupsOnly;
        /// <summary>
        /// Documents that have stood; Stand removes and then re-adds itself, so a document appears
        /// at most once and moves to the end on each restand.
        /// </summary>
        public static readonly System.Collections.Generic.List<Fable3HudDocument> Live = new System.Collections.Generic.List<Fable3HudDocument>();
        /// <summary>
        /// Texture hashes that already failed to resolve, so ResolveTexture logs each one once per
        /// document.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<uint> _missed = new System.Collections.Generic.HashSet<uint>();
        /// <summary>
        /// Only stores its arguments; nothing is read from the banks until Stand runs.
        /// </summary>
        public Fable3HudDocument(string document, System.Collections.Generic.IReadOnlyList<Engine_HudLayout.GroupSubtree> groups, bool layouts, bool groupsOnly = false)
        {
            this.Document = document;
            this.Groups = groups;
            this._layouts = layouts;
            this._groupsOnly = groupsOnly;
        }
        public string Document { get; }
        public System.Collections.Generic.IReadOnlyList<Engine_HudLayout.GroupSubtree> Groups { get; }
        /// <summary>
        /// Replaced on every successful Stand; the previous view is detached from its parent and
        /// queued for freeing.
        /// </summary>
        public Engine_HudView View { get; private set; }
        /// <summary>
        /// Returns false and leaves any existing view in place when the host has no document of
        /// this name. On success it rebuilds the view and all per-element state from scratch, so
        /// calling it again discards everything fed so far.
        /// </summary>
        public bool Stand(Fable3Presentations host, Node parent)
        {
            this._screen = host.DocumentFor(this.Document);
            if (this._screen == null)
            {
                GD.PushWarning("[fable3-hud] '" + this.Document + "' is not in the banks.");
                return false;
            }
            // Bindings and widescreen data are read from the raw document first because the layout
            // below is built from both.
            this._bindings = Engine_UiBindings.Read(this._screen.Document);
            this._wide = Engine_UiWidescreen.Read(this._screen.Document);
            Engine_HudLayout layout = Engine_HudLayout.FromBindings(
                this._screen, this._bindings, this._wide, this.Groups);
            if (this._groupsOnly)
            {
                layout.KeepOnly((Engine_HudLayout.Piece piece) => piece.Id.StartsWith("group.", StringComparison.Ordinal));
            }
            // The old view is removed from the tree at once; QueueFree only frees it later, so
            // without the removal it would still draw beside the new one for the rest of this
            // frame.
            if (this.View != null)
            {
                this.View.GetParent()?.RemoveChild(this.View);
                this.View.QueueFree();
            }
            this.View = new Engine_HudView
            {
                Name = "Hud_" + this.Document,
                Theme = host.Theme,
                Screen = this._screen,
                Art = new Engine_HudArt { Shipped = host.PatternBookFor(this.Document) },
                ResolveTexture = hash => this.ResolveTexture(host, hash),
                Layout = layout,
                StatesTimes = true,
                TopBoxWrapWidth = Fable3HudDocument.TopBoxWrapWidth,
                TopBoxHeightRange = Fable3HudDocument.TopBoxHeightRange,
                TopBoxHeightPad = Fable3HudDocument.TopBoxHeightPad,
                AuthoredTextBoxPanels = true,
                HostsMods = (this.Document == "hud"),
            };
            // Falls back to the current title strings when the host supplies none.
            this.View.Values.Strings = host.Strings ?? Fable3Strings.Current;
            parent.AddChild(this.View);
            Engine_Title fable3 = Engine_Title.Fable3;
            string folder = Engine_HudLayout.FolderFor(fable3);
            // Creates the title's layout folder if it is absent, before art overrides are loaded
            // from it.
            DirAccess.MakeDirRecursiveAbsolute(folder);
            // Mod layout moves go first, then the optional snapshot, which therefore records
            // shipped plus mod positions, and the user layout file is applied last, on top of
            // both.
            int moved = layout.ApplyModLayout();
            if (this._layouts)
            {
                layout.Save(Engine_HudLayout.SnapshotPathFor(fable3), "shipped+mods");

            }
            int adjusted = layout.ApplyOverrides(Engine_HudLayout.LayoutPathFor(fable3));
            // Every piece id is gathered so that art override loading can match files in the
            // folder against them.
            System.Collections.Generic.List<string> allIds = new System.Collections.Generic.List<string>();
            foreach (Engine_HudLayout.Piece piece in layout.Pieces)            {
                allIds.Add(piece.Id);
            }
            int replaced = this.View.Art.LoadOverrides(folder, allIds);
            // Every per-element array is reallocated to the node count, so a restand drops all
            // slides, texts, transforms and textures fed before.
            int n = this._screen.Nodes.Length;
            this._slides = new int[n];
            this._opacity = new float?[n];
            this._texts = new string[n];
            this._times = new float?[n];
            this._transforms = new float?[n][];
            this._textures = new uint[n];
            this._colours = new (float t, float x, float y, float z)?[n];
            this._active = new bool[n];
            this._meters = new string[n];
            this._textNames = new string[n];
            // Records the first meter name and first text name bound to each element; ??= keeps
            // the earliest binding, and ordinals outside 0..n-1 are ignored.
            foreach (Engine_UiBindings.Binding binding in this._bindings.All)
            {
                if (binding.ElementOrdinal >= 0 && binding.ElementOrdinal < n)
                {
                    if (binding.Kind == Engine_UiBindings.Kind.Meter)
                    {
                        this._meters[binding.ElementOrdinal] ??= binding.Name;
                    }
                    else if (binding.Kind == Engine_UiBindings.Kind.Text)
                    {
                        this._textNames[binding.ElementOrdinal] ??= binding.Name;
                    }
                }
            }
            // A fresh playback with zeroed stamps; _played is reset so the first Play after Stand
            // passes no drawn mask.
            this._playback = new Engine_UiSlidePlayback(this._screen, null);
            this._slideStamps = new ulong[n];
            this._played = false;
            // ScriptPositioned ids must be indexed before any Feed, because StatePlaced looks
            // elements up in that index.
            this.IndexScriptPositioned(this._screen.Document);
            System.Collections.Generic.List<int> slideOwners = Fable3HudDocument.SlideOwners(this._screen.Document);
            // The statement mapper joins statement paths to ordinals through the element paths,
            // attribute bindings, hashed bindings and slide owners given here.
            this._statements = new Fable3HudStatements(Fable3HudDocument.PathsOf(this._screen), this.Bound, slideOwners, this.Named);
            this._resolve = new Engine_UiElementResolve(this._screen) { AncestorsWinAtRest = true };
            // The view is built only after every array and helper exists, and the document then
            // registers itself in Live.
            this.View.Build();
            Fable3HudDocument.Live.Remove(this);
            Fable3HudDocument.Live.Add(this);
            GD.Print("[fable3-hud] '" + this.Document + "' " + n + " element(s), " + this._bindings.Describe() + "; " + layout.Pieces.Count + " piece(s), " + this.Groups.Count + " cut whole; " + replaced + " piece(s) replaced from " + folder + (moved == 0 ? "" : "; " + moved + " moved by mods") + (adjusted == 0 ? "" : "; " + adjusted + " moved by " + Engine_HudLayout.LayoutPathFor(fable3)));
            return true;
        }
        /// <summary>
        /// Returns a diagnostics snapshot: fed and resolved state for elements whose path contains
        /// match (an empty match takes all), the stated entries from Fable3Elements under the same
        /// filter, and the view's own description. Each of the two lists holds at most limit
        /// entries. Before a successful Stand the element list stays empty and pieces is null.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> Describe(string match, int limit)
        {
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> elements = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            if (this._screen != null && this._resolve != null)
            {
                string[] paths = Fable3HudDocument.PathsOf(this._screen);
                for (int i = 0; i < paths.Length && elements.Count < limit; i++)
                {
                    if (match.Length == 0 || paths[i].Contains(match, StringComparison.Ordinal))
                    {
                        // Every array is bounds-checked because the arrays stay empty until Stand
                        // and the resolver's arrays may differ in length from the paths.
                        bool drawn = i < this._resolve.Drawn.Length && this._resolve.Drawn[i];
                        elements.Add(new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["ordinal"] = i,
                            ["path"] = paths[i],
                            ["slide"] = (i < this._slides.Length) ? this._slides[i] : (int?)null,
                            ["fedOpacity"] = (i < this._opacity.Length) ? this._opacity[i] : (float?)null,
                            ["text"] = (i < this._texts.Length) ? this._texts[i] : null,
                            ["time"] = (i < this._times.Length) ? this._times[i] : (float?)null,
                            ["drawn"] = drawn,
                            ["own"] = (i < this._resolve.Own.Length) ? this._resolve.Own[i] : (bool?)null,
                            ["opacity"] = (i < this._resolve.Opacity.Length) ? this._resolve.Opacity[i] : (float?)null,
                            ["active"] = (i < this._active.Length && this._active[i]),
                            ["dark"] = drawn ? null : this._resolve.WhyDark(i),
                        });
                    }
                }
            }
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> stated = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            foreach (System.Collections.Generic.KeyValuePair<(string Document, string Path), Fable3Elements.Element> kvp in Fable3Elements.Of(this.Document))
            {
                // Once limit entries are collected, the remaining entries are skipped.
                if (stated.Count >= limit)
                {
                    continue;
                }
                if (match.Length > 0)
                {
                    bool matches = kvp.Key.Path.Contains(match, StringComparison.Ordinal);
                    if (!matches)
                    {
                        continue;
                    }
                }
                Fable3Elements.Element element = kvp.Value;
                stated.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    ["path"] = kvp.Key.Path,
                    ["address"] = element.Address.ToString("X8"),
                    ["state"] = element.State,
                    ["opacity"] = element.Opacity,
                    ["visible"] = element.Visible,
                    ["time"] = element.Time,
                    ["position"] = element.Position.HasValue ? new float[] { element.Position.Value.Item1, element.Position.Value.Item2, element.Position.Value.Item3 } : null,
                    ["statedState"] = element.StatedState,
                    ["statedOpacity"] = element.StatedDrawnOpacity,
                    ["statedText"] = element.StatedTextValue,
                    ["statedTexture"] = element.StatedTexture,
                    ["stamp"] = element.Stamp,
                });
            }
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["document"] = this.Document,
                ["elements"] = elements,
                ["stated"] = stated,
                ["pieces"] = this.View?.Describe(match),
            };
        }
        /// <summary>
        /// Returns an empty list before Stand has read the bindings.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<int> Bound(string attribute, string value)
        {
            return this._bindings != null ? Bound(this._bindings, attribute, value) : (System.Collections.Generic.IReadOnlyList<int>)System.Array.Empty<int>();
        }
        /// <summary>
        /// Maps an attribute name to its binding kind by scanning Engine_UiBindings.Attributes in
        /// order; the first attribute that matches decides, and an unknown attribute yields an
        /// empty list.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<int> Bound(Engine_UiBindings bindings, string attribute, string value)
        {
            foreach ((Engine_UiBindings.Kind kind, string attr) in Engine_UiBindings.Attributes)
            {
                if (attr == attribute)
                {
                    return bindings.Elements(kind, value);
                }
            }
            return System.Array.Empty<int>();
        }
        private Engine_UiScreen _screen;
        private Engine_UiBindings _bindings;
        private Fable3HudStatements _statements;
        private Engine_UiElementResolve _resolve;
        private Engine_UiWidescreen _wide;
        private Engine_UiSlidePlayback _playback;
        private bool _played;
        /// <summary>
        /// Current slide per element ordinal. This and the arrays below stay empty until Stand
        /// sizes them to the node count.
        /// </summary>
        private int[] _slides = System.Array.Empty<int>();
        private float?[] _opacity = System.Array.Empty<float?>();
        private string[] _texts = System.Array.Empty<string>();
        private float?[] _times = System.Array.Empty<float?>();
        /// <summary>
        /// Per element, either null or a six-slot array of optional components. Slots 0 and 1 hold
        /// X and Y, slot 3 takes the widescreen X scale, and StateStacked writes -1 into slot 2.
        /// </summary>
        private float?[][] _transforms = System.Array.Empty<float?[]>();
        /// <summary>
        /// Texture hash per element; ApplyModOverrides writes registered icon ids here.
        /// </summary>
        private uint[] _textures = System.Array.Empty<uint>();
        private (float t, float x, float y, float z)?[] _colours = System.Array.Empty<(float t, float x, float y, float z)?>();
        /// <summary>
        /// True where the resolver draws the element with opacity above 0.01, recomputed at the end
        /// of each Feed.
        /// </summary>
        private bool[] _active = System.Array.Empty<bool>();
        /// <summary>
        /// Stamp of the statement that set each slide. Zero means no stamp, and Play reports such
        /// slides as not told.
        /// </summary>
        private ulong[] _slideStamps = System.Array.Empty<ulong>();
        /// <summary>
        /// Ordinals whose time came from a bound meter, with that time; rebuilt on every Feed and
        /// replayed by Play's callback.
        /// </summary>
        private readonly System.Collections.Generic.List<(int ordinal, int time)> _meterTimes = new System.Collections.Generic.List<(int ordinal, int time)>();

        private string[] _meters = System.Array.Empty<string>();
        private string[] _textNames = System.Array.Empty<string>();
        /// <summary>
        /// Sets the window size and drives mini-game bar clones on every call, even when nothing
        /// else changed; the rest of the feeding runs only when the elements generation, the guest
        /// frame or the mod overrides moved.
        /// </summary>
        public void Frame(Vector2 window)
        {
            if (this.View == null || this._statements == null || this._resolve == null)
            {
                return;
            }
            this.View.Window = window;
            Fable3MiniGameBar bar = Fable3LuaContracts.BarOf(this.Document);
            if (bar != null)
            {
                System.Collections.Generic.IReadOnlyList<Fable3MiniGameBar.Element> elements = bar.Elements;
                if (elements != null)
                {
                    if (elements.Count > 0)
                    {
                        this._barClones.Drive(this.View, bar, this._screen, this._resolve, this._statements.Resolve);
                    }
                }
            }
            // _fed starts at ulong.MaxValue, so the first Frame feeds unless the generation itself
            // equals that value.
            if ((Fable3Elements.Generation == this._fed) && (!Engine_GuestFrame.Changed) && (!this.OverridesChanged))
            {
                return;
            }
            this._fed = Fable3Elements.Generation;
            this.Feed();
        }
        /// <summary>
        /// Rebuilds every per-element array from all sources; the order of the steps below sets
        /// which source wins for each field.
        /// </summary>
        private void Feed()
        {
            // The gathered list is reused across feeds to avoid reallocating it and must be
            // cleared first.
            this._gathered.Clear();
            foreach (System.Collections.Generic.KeyValuePair<(string Document, string Path), Fable3Elements.Element> kvp in Fable3Elements.Of(this.Document))
            {
                Fable3Elements.Element element = kvp.Value;
                // Paths that IsRegistryStated accepts are skipped here; the document's statements
                // from Fable3HudRegistry are added after this loop.
                if (Fable3HudDocument.IsRegistryStated(kvp.Key.Path))
                {
                    continue;
                }
                // A stated state becomes its own statement carrying StatedStateStamp, separate
                // from the one for the other fields, which carries Stamp.
                if (element.StatedState.HasValue)
                {
                    int state = element.StatedState.Value;
                    this._gathered.Add(new Fable3HudStatements.Statement(kvp.Key.Path, state, null, null, null, element.StatedStateStamp, null, null, null, 0, false, 0, null));
                }
                // A second statement is added only when at least one of the checked fields is set.
                if ((!element.StatedDrawnOpacity.HasValue) && (!element.Stated.HasValue) && element.StatedTexture == null && element.Colour == null && (!element.Time.HasValue) && (!element.Position.HasValue))
                {
                    continue;
                }
                this._gathered.Add(new Fable3HudStatements.Statement(kvp.Key.Path, null, element.StatedDrawnOpacity, element.StatedTextValue, element.Time, element.Stamp, element.Position, element.StatedTexture, null, 0, false, 0, element.Colour));
            }
            // Registry, Lua contract and screen-frame statements are appended in this order after
            // the element statements, and Apply receives them in that order.
            this._gathered.AddRange(Fable3HudRegistry.StatementsFor(this.Document));
            this._gathered.AddRange(Fable3LuaContracts.StatementsFor(this.Document, this.SlideNamed));
            this._gathered.AddRange(Fable3ScreenFrames.StatementsFor(this.Document));
            // Slide stamps are passed only when playback exists.
            this._statements.Apply(this._gathered, this._slides, this._opacity, this._texts, this._times, this._transforms, this._textures, (this._playback != null) ? this._slideStamps : null, this._colours);
            // Mod overrides run after Apply so their icon textures and slides overwrite stated
            // ones. The transform steps then run in order: placements overwrite X and Y,
            // widescreen fills only slots still empty, Lua transforms overwrite, and stacked boxes
            // overwrite X and Y last.
            this.ApplyModOverrides();
            this._meterTimes.Clear();
            this.StatePlaced();
            this.StateWidescreen();
            this.StateLuaTransforms();
            this.StateStacked();
            // Logs only when the unmapped count changes; _reportedUnmapped starts at -1, so the
            // first Feed always logs.
            if (this._statements.Unmapped != this._reportedUnmapped)
            {
                this._reportedUnmapped = this._statements.Unmapped;
                GD.Print("[fable3-hud] " + this._statements.Mapped + " statement(s) joined to '" + this.Document + "', " + this._statements.Unmapped + " not" + (this._statements.Unmapped == 0 ? "" : ": " + string.Join(", ", this._statements.UnmappedPaths)));
            }
            Engine_HudValues values = this.View.Values;
            int i = 0;
            while (i < this._slides.Length)
            {
                // Text is filled from values only where no statement set it and the element has a
                // bound text name. A non-empty written value wins. Written "" with registry line
                // "Gold" gives "Gold", and both null gives null.
                if ((this._texts[i] == null) && this._textNames[i] != null)
                {
                    string written = values.Text(Engine_HudValues.Handle.For(this._textNames[i]));
                    // The registry keys lines by the Fnv1 hash of the text name.
                    string line = Fable3HudRegistry.Line(Engine_GameHash.Fnv1(this._textNames[i]));
                    this._texts[i] = ((string.IsNullOrEmpty(written) && !string.IsNullOrEmpty(line)) ? line : (written ?? line));
                    this.CheckLine(this._textNames[i], written, line);
                }

                // Meter percent becomes a time in 0..1000 by clamping to 0..100 and multiplying by
                // 10. For example, 42.5 gives 425 and 130 gives 1000. A missing meter gives 0 and
                // is not recorded in _meterTimes.
                if ((!this._times[i].HasValue) && this._meters[i] != null)
                {
                    float? meter = values.Meter(Engine_HudValues.Handle.For(this._meters[i]));
                    this._times[i] = new float?(meter.HasValue ? Mathf.Clamp(meter.Value, 0f, 100f) * 10f : 0f);
                    if (meter.HasValue)
                    {
                        // The cast truncates, so a time of 425.9 is replayed as 425.
                        this._meterTimes.Add((i, (int)this._times[i].Value));
                    }
                }
                i++;
            }
            // Playback runs before resolving so that slides it snaps are what the resolver and
            // view see.
            if (this._playback != null)
            {
                this.Play(this._playback);
            }
            this._resolve.Apply(this._slides, null, this._opacity, null);
            // Reads Drawn and Opacity at every active index, so the resolver's arrays must be at
            // least as long as _active.
            for (int j = 0; j < this._active.Length; j++)
            {
                this._active[j] = this._resolve.Drawn[j] && this._resolve.Opacity[j] > 0.01f;
            }
            // The view receives these arrays after every feed.
            this.View.Resolve = this._resolve;
            this.View.LiveSlides = this._slides;
            this.View.ActiveInputs = null;
            this.View.StatedOpacity = this._opacity;
            this.View.LiveTexts = this._texts;
            this.View.LiveTimes = this._times;
            this.View.LiveTransform = this._transforms;
            this.View.LiveTextures = this._textures;
            this.View.LiveColours = this._colours;
            this.View.ElementActive = this._active;
        }
        /// <summary>
        /// Steps playback from the current slides. The drawn mask is passed only after the first
        /// step since Stand. The callback replays every meter-derived time at the current clock.
        /// The told lookup reports an element's slide with its stamp, or null when the ordinal is
        /// out of range or the stamp is zero.
        /// </summary>
        private void Play(Engine_UiSlidePlayback playback)
        {
            long now = PlayClock.ElapsedMilliseconds;
            int[] snapped = playback.Step(this._slides, this._played ? this._resolve.Drawn : null, now, null, delegate (long at)
            {
                foreach ((int ordinal, int time) in this._meterTimes)
                {
                    playback.GoToTime(ordinal, time, now);
                }
            }, ordinal => ordinal < 0 || ordinal >= this._slideStamps.Length || this._slideStamps[ordinal] == 0 ? (Engine_UiSlideStatements.Told?)null : new Engine_UiSlideStatements.Told(this._slides[ordinal], this._slideStamps[ordinal], null, 0), Fable3Elements.Generation);
            // Copies back no more than the shorter of the two lengths, so a differently sized
            // result cannot overrun _slides.
            Array.Copy(snapped, this._slides, Math.Min(snapped.Length, this._slides.Length));
            // Playback's animated values and closed states are passed to the resolver before
            // _played marks the first step as done.
            this._resolve.Animate(playback.Values, playback.Closed);
            this._played = true;
        }
        private System.Collections.Generic.HashSet<string> _lineChecks = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Logs when the text written into values differs from the registry line after Normalise.
        /// It stays quiet when either side is null, and stops adding new pairs once more than 200
        /// have been recorded.
        /// </summary>
        private void CheckLine(string textName, string written, string line)
        {
            if ((written == null) || (line == null) || (Fable3Elements.Normalise(written) == Fable3Elements.Normalise(line)) || (this._lineChecks.Count > 200))
            {
                return;
            }
            // The \x0001 separator keeps name and line distinct, so "a"+"bc" and "ab"+"c" count as
            // different pairs; each pair is logged once.
            if (this._lineChecks.Add(textName + "\x0001" + line))
            {
                GD.Print("[fable3-statecheck] DIFF line '" + this.Document + "' " + textName + ": stated '" + line + "', registry wrote '" + written + "'");
            }
        }
        /// <summary>
        /// Accepts paths shaped "attribute:rest" where no dot comes before the first colon and the
        /// registry treats the attribute as stated. "Health:x" passes if Health is such an
        /// attribute; "Layer.x:y" fails because the dot at 5 precedes the colon at 7; ":x" fails
        /// because the colon is at 0.
        /// </summary>
        internal static bool IsRegistryStated(string path)
        {
            int colon = path.IndexOf(':');
            if (colon <= 0)
            {
                return false;
            }
            int dot = path.IndexOf('.');
            return ((dot < 0) || (dot > colon)) && Fable3HudRegistry.IsStatedAttribute(path.Substring(0, colon));
        }
        private readonly System.Collections.Generic.Dictionary<Engine_UiBindings.Kind, System.Collections.Generic.IReadOnlyList<int>> _everyOfKind = new System.Collections.Generic.Dictionary<Engine_UiBindings.Kind, System.Collections.Generic.IReadOnlyList<int>>();
        /// <summary>
        /// With a hash, returns the elements bound with that kind and hash. Without one, it returns
        /// every ordinal bound with that kind, built once per kind and cached in _everyOfKind.
        /// Those ordinals are not range-checked.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<int> Named(Engine_UiBindings.Kind kind, uint? hash)
        {
            if (this._bindings == null)
            {
                return System.Array.Empty<int>();
            }
            if (hash.HasValue)
            {
                return this._bindings.Elements(kind, hash.Value);
            }
            if (!this._everyOfKind.TryGetValue(kind, out System.Collections.Generic.IReadOnlyList<int> all))
            {
                System.Collections.Generic.List<int> ordinals = new System.Collections.Generic.List<int>();
                foreach (Engine_UiBindings.Binding b in this._bindings.All)
                {
                    if (b.Kind == kind)
                    {
                        ordinals.Add(b.ElementOrdinal);
                    }
                }
                this._everyOfKind[kind] = all = ordinals;
            }
            return all;
        }
        private readonly System.Collections.Generic.Dictionary<uint, System.Collections.Generic.List<int>> _placed = new System.Collections.Generic.Dictionary<uint, System.Collections.Generic.List<int>>();
        /// <summary>
        /// Maps the Fnv1 hash of each element's string ScriptPositioned value to the element
        /// indexes that carry it. Empty ids are skipped, and several elements may share one id.
        /// </summary>
        private void IndexScriptPositioned(Engine_BgfDocument document)
        {
            this._placed.Clear();
            uint attribute = Engine_GameHash.AttributeId("ScriptPositioned");
            for (int i = 0; i < document.Elements.Length; i++)
            {
                if (document.Elements[i].TryGetAttribute(attribute, out BgfAttribute value) && value.Type == BgfValueType.String)
                {
                    string id = document.GetString(value.AsStringIndex());
                    if (id.Length <= 0)
                    {
                        continue;
                    }
                    uint hash = Engine_GameHash.Fnv1(id);
                    if (!this._placed.TryGetValue(hash, out System.Collections.Generic.List<int> ordinals))
                    {
                        this._placed[hash] = ordinals = new System.Collections.Generic.List<int>();
                    }
                    ordinals.Add(i);
                }
            }
        }
        /// <summary>
        /// For each registry placement whose hash was indexed, overwrites X and Y on every matching
        /// element, creating the six-slot array when needed; indexes outside _transforms are
        /// skipped.
        /// </summary>
        private void StatePlaced()
        {
            foreach (System.Collections.Generic.KeyValuePair<uint, (float X, float Y)> placed in Fable3HudRegistry.Placed)
            {
                if (!this._placed.TryGetValue(placed.Key, out System.Collections.Generic.List<int> ordinals))
                {
                    continue;
                }
                else 
                {
                foreach (int o in ordinals)
                {
                    if (o >= 0 && o < this._transforms.Length)
                    {
                        float?[] t = this._transforms[o] ??= new float?[6];
                        t[0] = placed.Value.X;
                        t[1] = placed.Value.Y;
                    }
                }
                }
            }
        }
        /// <summary>
        /// Uses ??= so widescreen X, Y and X scale apply only to slots that statements and
        /// placements left empty.
        /// </summary>
        private void StateWidescreen()
        {
            if (this._wide == null)
            {
                return;
            }
            foreach (Engine_UiWidescreen.Override o in this._wide.Overrides)
            {
                int ordinal = o.ParentOrdinal;
                if (ordinal >= 0 && ordinal < this._transforms.Length)
                {
                    float?[] t = this._transforms[ordinal] ??= new float?[6];
                    t[0] ??= o.X;
                    t[1] ??= o.Y;
                    t[3] ??= o.ScaleX;
                }
            }
        }
        /// <summary>
        /// The component indexes the six-slot array directly, so it must lie in 0..5.
        /// </summary>
        private void StateLuaTransforms()
        {
            foreach ((string path, int component, float value) in Fable3LuaContracts.Transforms(this.Document))
            {
                foreach (int o in this._statements.Resolve(path))
                {
                    if (o >= 0 && o < this._transforms.Length)
                    {
                        float?[] t = this._transforms[o] ??= new float?[6];
                        t[component] = value;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the position of the named slide among the slides owned by the first element the
        /// path resolves to, counting only that owner's slides in document order. If the owner's
        /// slides are A, B and C, "C" gives 2. Returns null when the path resolves to nothing or no
        /// owned slide has that name.
        /// </summary>
        private int? SlideNamed(string path, string name)
        {
            if (this._screen == null || this._statements == null)
            {
                return null;
            }
            System.Collections.Generic.IReadOnlyList<int> ordinals = this._statements.Resolve(path);
            if (ordinals == null || ordinals.Count <= 0)
            {
                return null;
            }
            int owner = ordinals[0];
            int i = 0;
            foreach (BgfSlide slide in this._screen.Document.Slides)
            {
                if (slide.OwnerElement != owner)
                {
                    continue;
                }
                if (slide.Name == name)
                {
                    return i;
                }
                i++;
            }
            return null;
        }
        /// <summary>
        /// Measures the lines fed to each stacked text box, sizes the box, drives its two meters
        /// from the fitted size when the lines change, places each line, and finally writes every
        /// recorded stacked top into X and Y with slot 2 set to -1. Entries in _stacked persist
        /// across feeds, so an element keeps its last stacked top.
        /// </summary>
        private void StateStacked()
        {
            if (this._screen == null || this._bindings == null || this.View?.Theme?.Fonts == null)
            {
                return;
            }
            Engine_UiFontLibrary fonts = this.View.Theme.Fonts;
            Engine_HudValues values = this.View.Values;
            System.Collections.Generic.IReadOnlyList<(uint Id, string Text)> subtitles = Fable3HudRegistry.BoxLines(Engine_GameHash.Fnv1(Fable3TextBoxes.Subtitles.Name));
            object previous;
            // heightMoved must be computed before the loop, because the loop may store the new
            // subtitles list in _fitLines. Lines count as new only when the list object differs by
            // reference.
            bool heightMoved = subtitles != null && (!this._fitLines.TryGetValue(Fable3TextBoxes.Subtitles.Name, out previous) || !ReferenceEquals(previous, subtitles));
            foreach (Engine_UiTextBoxStack.Box box in Fable3TextBoxes.Stacked)
            {
                System.Collections.Generic.IReadOnlyList<(uint Id, string Text)> lines = Fable3HudRegistry.BoxLines(Engine_GameHash.Fnv1(box.Name));
                if (lines == null || lines.Count <= 0)
                {
                    continue;
                }
                else 
                {
                bool fedChanged = (!this._fitLines.TryGetValue(box.Name, out object prev)) || !ReferenceEquals(prev, lines);
                this._measured.Clear();
                foreach ((uint id, string fallback) in lines)
                {
                    System.Collections.Generic.IReadOnlyList<int> owners = this.Named(Engine_UiBindings.Kind.Text, id);
                    UiText text = owners.Count > 0 && owners[0] < this._screen.Nodes.Length ? this._screen.Nodes[owners[0]].Text : null;
                    string drawn = values.Text(new Engine_HudValues.Handle(string.Empty, id)) ?? fallback;
                    // A line without a bound text element or a font for its size is measured as 0
                    // by 0 but still takes its slot, so measures stay aligned with lines.
                    if (text == null || !(fonts.For(text.Size) is { } font)) { this._measured.Add(new Engine_UiTextBoxStack.Measured(0f, 0f)); continue; }
                    // Measures are cached by text and size; the whole cache is cleared once it
                    // grows past 256 entries.
                    if (!this._measures.TryGetValue((drawn, text.Size), out Engine_UiTextBoxStack.Measured measured)) { var fit = Engine_UiTextMesh.Measure(new UiText { Display = drawn, Size = text.Size, HorzAlign = text.HorzAlign, VertAlign = text.VertAlign, WrapMode = text.WrapMode, BoxWidth = text.BoxWidth, BoxHeight = text.BoxHeight, Truncate = text.Truncate }, font.Item1.Font, font.Item2, fonts.Contract); measured = new Engine_UiTextBoxStack.Measured(fit.Item2, fit.Item3); if (this._measures.Count > 256) { this._measures.Clear(); } this._measures[(drawn, text.Size)] = measured; }
                    this._measured.Add(measured);
                }
                (float W, float H) fitted = Engine_UiTextBoxStack.Fitted(box, this._measured);
                float fitWidth = fitted.W;
                float fitHeight = fitted.H;
                (string EnergyMeter, string MagicMeter) meters = Fable3TextBoxes.MetersOf(box);
                string energyMeter = meters.EnergyMeter;
                string magicMeter = meters.MagicMeter;
                if (!this._meterLags.TryGetValue(box.Name, out Fable3TextBoxes.MeterLag lag)) { this._meterLags[box.Name] = lag = new Fable3TextBoxes.MeterLag(); }
                // Position tracks come from the first element bound to the box's energy meter and
                // are cached per box; when no such element exists the cache holds an empty map.
                if (!this._meterTracks.TryGetValue(box.Name, out System.Collections.Generic.Dictionary<int, (BgfAnimation X, BgfAnimation Y)> clock)) { System.Collections.Generic.IReadOnlyList<int> meter = this._bindings.Elements(Engine_UiBindings.Kind.Meter, energyMeter); this._meterTracks[box.Name] = clock = meter.Count > 0 ? Fable3TextBoxes.PositionTracks(this._screen.Document, meter[0]) : new System.Collections.Generic.Dictionary<int, (BgfAnimation X, BgfAnimation Y)>(); }
                // On new lines the fitted width and height become energy and magic meter
                // percentages and the lag records the energy value. Otherwise, only the Corner box
                // refits, and only when the subtitles changed.
                if (fedChanged)
                {
                    this._fitLines[box.Name] = lines;
                    float? energy = Fable3TextBoxes.MeterPercent(box.Width, fitWidth);
                    float? magic = Fable3TextBoxes.MeterPercent(box.Height, fitHeight);
                    lag.Laid(energy);
                    if (energy.HasValue)
                    {
                        values.OverrideMeter(Engine_HudValues.Handle.For(energyMeter), energy.Value);
                    }
                    if (magic.HasValue)
                    {
                        values.OverrideMeter(Engine_HudValues.Handle.For(magicMeter), magic.Value);
                    }
                }
                else if (heightMoved && box.Name == Fable3TextBoxes.Corner.Name)
                {
                    lag.Refit();
                }
                // _layingLag and _layingTracks are set only for the duration of Place, because its
                // StackStated callback reads them; they are cleared right after.
                this._layingLag = lag;
                this._layingTracks = clock;
                (float X, float Y)[] tops = Engine_UiTextBoxStack.Place(this._screen.Document, box, this._measured, this.StackStated);
                this._layingLag = null;
                this._layingTracks = null;
                if (tops == null) { continue; }
                // Each line's top goes to every element bound to that line's id.
                for (int s = 0; s < lines.Count; s++) { foreach (int e in this.Named(Engine_UiBindings.Kind.Text, lines[s].Id)) { this._stacked[e] = tops[s]; } }
                // Logs only when the tops differ from the last ones placed for this box.
                if (!this._lastPlaced.TryGetValue(box.Name, out (float X, float Y)[] old) || !Fable3HudDocument.Same(old, tops))
                {
                    this._lastPlaced[box.Name] = tops;
                    System.Text.StringBuilder dump = new System.Text.StringBuilder();
                    (float W, float H) settled = Engine_UiTextBoxStack.Fitted(box, this._measured);
                    dump.Append(FormattableString.Invariant($"{lines.Count} line(s), box {settled.W:0.#}x{settled.H:0.#}"));
                    for (int k = 0; k < lines.Count; k++) { dump.Append(FormattableString.Invariant($"; {lines[k].Id:X8} w {this._measured[k].Width:0.#} h {this._measured[k].Height:0.#} -> ({tops[k].X:0.#}, {tops[k].Y:0.#}) on {this.Named(Engine_UiBindings.Kind.Text, lines[k].Id).Count} element(s)")); }
                    GD.Print($"[fable3-stack] {this.Document} {box.Name}: {dump}");
                }
                }
            }
            foreach (System.Collections.Generic.KeyValuePair<int, (float X, float Y)> stacked in this._stacked)
            {
                if (stacked.Key >= 0 && stacked.Key < this._transforms.Length)
                {
                    float?[] t = this._transforms[stacked.Key] ??= new float?[6];
                    t[0] = stacked.Value.X;
                    t[1] = stacked.Value.Y;
                    t[2] = -1f;
                }
            }
        }
        private readonly System.Collections.Generic.Dictionary<int, (float X, float Y)> _stacked = new System.Collections.Generic.Dictionary<int, (float X, float Y)>();
        /// <summary>
        /// Compares exact float values pairwise; arrays of different lengths always differ.
        /// </summary>
        private static bool Same((float X, float Y)[] a, (float X, float Y)[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                (float X, float Y) p = a[i];
                (float X, float Y) q = b[i];
                if ((p.X != q.X) || (p.Y != q.Y))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// A widescreen position for the element wins when either coordinate is set. Otherwise,
        /// during Place, the element's position tracks are sampled at the lag's fit value. In every
        /// other case both coordinates are null.
        /// </summary>
        private (float? X, float? Y) StackStated(int ordinal)
        {
            (float? X, float? Y) real = this.WidescreenStated(ordinal);
            if ((!real.X.HasValue) && (!real.Y.HasValue))
            {
                float? fit = this._layingLag?.AtFit;
                if (fit.HasValue && this._layingTracks != null && this._layingTracks.TryGetValue(ordinal, out (BgfAnimation, BgfAnimation) q))
                {
                    return (Fable3TextBoxes.At(q.Item1, fit.Value), Fable3TextBoxes.At(q.Item2, fit.Value));
                }
                return (null, null);
            }
            return real;
        }
        /// <summary>
        /// Linear scan that returns the first widescreen override whose parent is this element.
        /// </summary>
        private (float? X, float? Y) WidescreenStated(int ordinal)
        {
            if (this._wide != null)
            {
                foreach (Engine_UiWidescreen.Override o in this._wide.Overrides)
                {
                    if (o.ParentOrdinal == ordinal)
                    {
                        return (o.X, o.Y);
                    }
                }
            }
            return (null, null);
        }
        /// <summary>
        /// Tries host-registered textures, then the bank name table with a host load, and returns
        /// null when both fail. Each failing hash is logged once, with a different message
        /// depending on whether the name was known.
        /// </summary>
        private Texture2D ResolveTexture(Fable3Presentations host, uint hash)
        {
            Texture2D known = Engine_UiHostTextures.TryGet(hash);
            if (known != null)
            {
                return known;
            }
            Engine_TextureNameTable names = host.TextureNames;
            if (names != null && names.TryResolve(hash, out string name))
            {
                Texture2D loaded = host.LoadTexture(name);
                if (loaded != null)
                {
                    return loaded;
                }
                if (this._missed.Add(hash))
                {
                    GD.Print($"[fable3-hud] '{this.Document}' texture {hash:X8} '{name}' is named but did not load");
                }
                return null;
            }
            if (this._missed.Add(hash))
            {
                GD.Print($"[fable3-hud] '{this.Document}' texture {hash:X8} is not in the banks' name table");
            }
            return null;
        }
        /// <summary>
        /// Measure cache keyed by drawn text and font size, shared by all boxes.
        /// </summary>
        private System.Collections.Generic.Dictionary<System.ValueTuple<string, int>, Engine_UiTextBoxStack.Measured> _measures = new System.Collections.Generic.Dictionary<System.ValueTuple<string, int>, Engine_UiTextBoxStack.Measured>();
        /// <summary>
        /// Scratch list of per-line measures, reused for each box and read by Place and by the log.
        /// </summary>
        private System.Collections.Generic.List<Engine_UiTextBoxStack.Measured> _measured = new System.Collections.Generic.List<Engine_UiTextBoxStack.Measured>();
        /// <summary>
        /// Last tops placed per box, used only to tell when to log.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, (float X, float Y)[]> _lastPlaced = new System.Collections.Generic.Dictionary<string, (float X, float Y)[]>(StringComparer.Ordinal);
        /// <summary>
        /// Last lines list seen per box, compared by reference to detect new lines.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, object> _fitLines = new System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal);
        private System.Collections.Generic.Dictionary<string, Fable3TextBoxes.MeterLag> _meterLags = new System.Collections.Generic.Dictionary<string, Fable3TextBoxes.MeterLag>(StringComparer.Ordinal);
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, (BgfAnimation X, BgfAnimation Y)>> _meterTracks = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, (BgfAnimation X, BgfAnimation Y)>>(StringComparer.Ordinal);
        private Fable3TextBoxes.MeterLag _layingLag;
        private System.Collections.Generic.Dictionary<int, (BgfAnimation X, BgfAnimation Y)> _layingTracks;
        /// <summary>
        /// Starts at -1, so the hud's first Frame sees the overrides as changed unless the
        /// overrides generation is -1.
        /// </summary>
        private int _overridesFed = -1;
        private string[] _overridePaths;
        private readonly System.Collections.Generic.HashSet<string> _saidIcons = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Registered art id per icon name, including 0 for icons that failed, so a missing icon
        /// warns only once.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, uint> _overrideArt = new System.Collections.Generic.Dictionary<string, uint>(StringComparer.Ordinal);
        /// <summary>
        /// One hold per player, rebuilt only when that player's joined hold lines, kept in
        /// _holdKeys, change.
        /// </summary>
        private readonly Engine_UiHudHold[] _holds = new Engine_UiHudHold[2];
        private readonly string[] _holdKeys = new string[] { string.Empty, string.Empty };
        private bool[] _holdActive = System.Array.Empty<bool>();
        /// <summary>
        /// Scratch copy of slides taken before a hold applies, used to find which slides the hold
        /// changed.
        /// </summary>
        private int[] _holdBefore = System.Array.Empty<int>();
        private bool OverridesChanged => this.Document == "hud" && this._overridesFed != Engine_UiHudOverrides.Generation;
        private static readonly Regex OtherThanPlayerTwo = new Regex("(^|\\.)dpad2(\\.|$)", RegexOptions.Compiled);
        private static readonly Regex PlayerOneRoot = new Regex("^(Layer\\.)?dpad(\\.|$)", RegexOptions.Compiled);
        /// <summary>
        /// Player 2 drops paths whose first segment, or the one after a leading "Layer.", is
        /// exactly "dpad". Every other player drops paths with a "dpad2" segment anywhere.
        /// "Layer.dpad2.x" is therefore kept for player 2 and dropped for player 1.
        /// </summary>
        private static bool Keeps(int player, string path)
        {
            return (player != 2) ? (!Fable3HudDocument.OtherThanPlayerTwo.IsMatch(path)) : (!Fable3HudDocument.PlayerOneRoot.IsMatch(path));
        }
        /// <summary>
        /// Matches the four d-pad element names ignoring case; any other name gives null.
        /// </summary>
        private static string DpadDirection(string element)
        {
            switch (element.ToLowerInvariant())
            {
                case "dpadup": return "up";
                case "dpadleft": return "left";
                case "dpaddown": return "down";
                case "dpadright": return "right";
                default: return null;
            }
        }
        /// <summary>
        /// D-pad direction elements match one exact path, compared ignoring case: the player's
        /// root, then ".dpad.dpadmenu.group." and the direction, with the direction repeated when
        /// an icon is wanted. Any other element matches through MatchesPath filtered by Keeps. The
        /// paths are built once and cached.
        /// </summary>
        private System.Collections.Generic.List<int> OverrideOrdinals(int player, string element, bool icon)
        {
            System.Collections.Generic.List<int> ordinals = new System.Collections.Generic.List<int>();
            string[] paths = this._overridePaths ??= Fable3HudDocument.PathsOf(this._screen);
            string direction = DpadDirection(element);
            string root = "Layer." + Fable3HudRegistry.DpadRoot(player - 1);
            string path = direction == null ? null : root + ".dpad.dpadmenu.group." + direction + (icon ? "." + direction : string.Empty);
            for (int i = 0; i < paths.Length; i++)
            {
                string p = paths[i];
                if (path != null ? string.Equals(p, path, StringComparison.OrdinalIgnoreCase) : (Engine_UiHudOverrides.MatchesPath(p, element) && Keeps(player, p)))
                {
                    ordinals.Add(i);
                }
            }
            return ordinals;
        }
        /// <summary>
        /// Loads and registers an icon texture the first time it is asked for, and returns 0 when
        /// it did not load.
        /// </summary>
        private uint OverrideArt(string icon)
        {
            if (!this._overrideArt.TryGetValue(icon, out uint art))
            {
                Godot.Texture2D texture = Fable3HudDocument.Fable3IconTexture(icon);
                art = texture != null ? Engine_UiHostTextures.Register(texture) : 0u;
                if (art == 0)
                {
                    Godot.GD.PushWarning("[fable3-hud] hud_icon: '" + icon + "' did not load");
                }
                this._overrideArt[icon] = art;
            }
            return art;
        }
        internal static Godot.Texture2D Fable3IconTexture(string icon) => Engine_HudModMarkers.LoadIconWith(Engine_HudModMarkers.IconPath(icon), Fable3Art.Load);
        /// <summary>
        /// Runs only for "hud" and records the overrides generation first. With no overrides it
        /// drops both holds and returns, leaving the statement-applied textures and slides as they
        /// are.
        /// </summary>
        private void ApplyModOverrides()
        {
            if (this.Document != "hud")
            {
                return;
            }
            this._overridesFed = Engine_UiHudOverrides.Generation;
            if (Engine_UiHudOverrides.Count == 0)
            {
                this._holds[0] = this._holds[1] = null;
                this._holdKeys[0] = this._holdKeys[1] = string.Empty;
                return;
            }
            for (int player = 1; player <= 2; player++)
            {
                foreach ((string element, string icon) in Engine_UiHudOverrides.IconsFor(player))
                {
                    uint art = OverrideArt(icon);
                    if (art == 0)
                    {
                        continue;
                    }
                    System.Collections.Generic.List<int> ordinals = OverrideOrdinals(player, element, true);
                    foreach (int o in ordinals)
                    {
                        this._textures[o] = art;
                    }
                    // The key includes the match count, so the log repeats only when the number of
                    // matching elements changes.
                    string key = player + ":" + element + ":" + ordinals.Count;
                    if (this._saidIcons.Add(key))
                    {
                        string[] paths = this._overridePaths ?? System.Array.Empty<string>();
                        GD.Print("[fable3-hud] hud_icon " + player + " '" + element + "' -> " + ordinals.Count + " element(s)" + (ordinals.Count == 0 ? "" : ": " + string.Join(", ", ordinals.ConvertAll(o => paths[o] + " (opacity " + (this._opacity[o]?.ToString() ?? "-") + ", slide " + this._slides[o] + ")"))));
                    }
                }
                // Forced slides zero the stamp so Play does not report a statement as having told
                // that slide.
                foreach ((string element, int slide) in Engine_UiHudOverrides.SlidesFor(player))
                {
                    foreach (int o in OverrideOrdinals(player, element, false))
                    {
                        this._slides[o] = slide;
                        this._slideStamps[o] = 0;
                    }
                }
                System.Collections.Generic.List<string> holdLines = Engine_UiHudOverrides.HoldsFor(player);
                string holdKey = string.Join('\n', holdLines);
                if (holdKey != this._holdKeys[player - 1])
                {
                    this._holdKeys[player - 1] = holdKey;
                    int holder = player;
                    // The hold's path filter captures a per-player copy of the loop variable.
                    this._holds[player - 1] = holdLines.Count == 0 ? null : new Engine_UiHudHold(this._screen, holdLines, path => Keeps(holder, path));
                }
                Engine_UiHudHold hold = this._holds[player - 1];
                if (hold != null)
                {
                    // The scratch arrays are reallocated only when the element count changes.
                    if (this._holdActive.Length != this._slides.Length)
                    {
                        this._holdActive = new bool[this._slides.Length];
                        this._holdBefore = new int[this._slides.Length];
                    }
                    Array.Copy(this._slides, this._holdBefore, this._slides.Length);
                    hold.Apply(this._slides, this._holdActive, this._opacity);
                    // Stamps are zeroed only where the hold actually changed the slide.
                    for (int i = 0; i < this._slides.Length; i++)
                    {
                        if (this._slides[i] != this._holdBefore[i])
                        {
                            this._slideStamps[i] = 0;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds dotted paths from each parent's path, which needs parents to come before their
        /// children. A node with no earlier parent gets "", and a child of such a node gets just
        /// its name, so root → Layer → dpad gives "Layer.dpad".
        /// </summary>
        internal static string[] PathsOf(Engine_UiScreen screen)
        {
            string[] paths = new string[screen.Nodes.Length];
            for (int i = 0; i < screen.Nodes.Length; i++)
            {
                UiNode node = screen.Nodes[i];
                paths[i] = (node.Parent is { } parent && parent.Ordinal >= 0 && parent.Ordinal < i && paths[parent.Ordinal] is { } above) ? (above.Length == 0 ? node.Name : above + "." + node.Name) : string.Empty;
            }
            return paths;
        }
        /// <summary>
        /// Collects the distinct owners of non-master slides; the order follows HashSet
        /// enumeration.
        /// </summary>
        internal static System.Collections.Generic.List<int> SlideOwners(Engine_BgfDocument document)
        {
            System.Collections.Generic.HashSet<int> owners = new System.Collections.Generic.HashSet<int>();
            foreach (BgfSlide slide in document.Slides)
            {
                if (!slide.IsMaster)
                {
                    owners.Add(slide.OwnerElement);
                }
            }
            return new System.Collections.Generic.List<int>(owners);
        }
        private ulong _fed = ulong.MaxValue;
        private readonly Fable3MiniGameBarClones _barClones = new Fable3MiniGameBarClones();
        private int _reportedUnmapped = -1;
        /// <summary>
        /// Scratch list of statements for one Feed, cleared at its start.
        /// </summary>
        private readonly System.Collections.Generic.List<Fable3HudStatements.Statement> _gathered = new System.Collections.Generic.List<Fable3HudStatements.Statement>();
    }
}
