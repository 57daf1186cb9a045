using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Mods;

namespace Peldelix.Ui;

/// <summary>
/// The HUD: engine-drawn upright in the scene.
///
/// The <c>3dgui_*</c> files recipe how every piece is assembled — a template
/// screen, the element inside it, the animation that moves and fades it, what
/// makes it visible, what it is bound to, where to draw it. Each piece is built
/// up as the base screen with that recipe laid over it and drawn with the same
/// screen renderer the game uses (<see cref="Engine_UiScreenRenderer"/>), so a
/// meter slides and fades the way it does in the game rather than being a
/// repositioned flat card. A piece with no recipe is not drawn: the game does not
/// show it either.
///
/// Its place is worked out from the window each frame, and never in world units.
/// The one mistake built around is treating a world-space panel's unit as a
/// unit here.
/// </summary>
[Tool]
public sealed partial class Engine_HudView : Node3D, IEvaluatedExpressionHud
{
    /// <summary>
    /// Clearance, in page units, kept between a piece and the camera's cutout.
    /// Enough to show when a piece is in fact clear of the hole it slides into.
    /// </summary>
    private const float CutoutMargin = 12f;

    /// <summary>
    /// Frames to hold a reading of where a piece sits before taking another.
    /// </summary>
    private const int CutoutRecheckFrames = 30;

    /// <summary>
    /// The HUD a mod can write into (see <see cref="Host.HudBridge"/>), or null
    /// when none of those mods is installed. Lazy: a game that never uses it
    /// never builds one.
    /// </summary>
    private Engine_HudModPieces _modPieces;

    /// <summary>Which seat the view belongs to — drawn with that seat's own lens
    /// and over its split of the window, never the other's.</summary>
    public Engine_UiSeats.Seat Seat { get; set; } = Engine_UiSeats.Seat.Whole;

    /// <summary>Whether the whole-screen view leaves out the pieces owned by the
    /// second player.</summary>
    public bool HidesPartner { get; set; }

    /// <summary>In the seat's own lens, whose scene this is. Changing it rebuilds
    /// the pieces already drawn (<see cref="Build"/>), so it is safe where the
    /// screen's focus lives.</summary>
    public bool LocalPlayerTwo
    {
        get => _localPlayerTwo;
        set
        {
            // Setting the value it already holds returns here, so an unchanged assignment never
            // triggers a rebuild.
            if (_localPlayerTwo == value) return;
            _localPlayerTwo = value;
            // Before the first Build the new value is only recorded; the first Build picks it up.
            if (_builtOnce) Build();
        }
    }
    private bool _localPlayerTwo;
    private bool _builtOnce;
    private bool _seated;
    private Engine_HudModPieces _modMeters;
    private Engine_UiValueSources.Context _sources;
    private float _centreDelta;
    private Engine_UiBindings _bindings;
    private Dictionary<int, Engine_HudValues.Handle> _textNames;
    private Engine_UiScreen _textNamesScreen;
    private const float PipRadius = 160f;
    private const string TopBoxTitleName = "TopTitle";
    private const string TopBoxBodyName = "TopMain";
    private const string TopBoxLeftButtonName = "LeftTopButton";
    private const string TopBoxRightButtonName = "RightTopButton";
    private float _topBoxTextHeight;
    private bool _topBoxHeightStated;
    private int _queryPieces;
    private Rect2? _queryTitle;
    private const float QueryGatherReach = 640f;
    private const float PromptX = 214f;
    private const float PromptDrop = 16f;
    public static long TicksValues;
    public static long TicksGates;
    public static long TicksApply;
    public static long TicksTexts;
    public static long TicksPip;
    public static long TicksPlace;
    public static long TicksTransform;
    public static long TicksDrive;
    public static long WalkedPieces;
    public static long Walks;
    private bool _explain;
    private int _groupSpanFrame;
    private bool _refreshed;
    private Vector2 _placedWindow;
    private Engine_UiSeats.Seat _placedSeat;
    private Engine_UiSeats.Frame _placedFrame;
    private bool _placedSuppressed;
    private (string, float)? _placedPip;
    private int _hiddenByState;
    private int _hiddenByValue;
    private int _hiddenByDrive;
    private const int WhyCap = 24;
    public const int TextSize = 18;

    /// <summary>
    /// On Android, holds a rect-placed piece's meter element and every element its
    /// position tracks move at their authored place (frame 0), so the meter does
    /// not slide with the animation.
    /// </summary>
    private static void HoldAndroidHealthPlace(Built built, Engine_UiScreen screen, int meter)
    {
        if (!Engine_Platform.IsAndroid || !Engine_HudLayout.PlacedFromRect(built.Rules)
            || !InSubtree(screen, meter, built.Piece.ElementOrdinal))
            return;
        var node = screen.Nodes[meter];
        // The meter itself is pinned at its node's own authored place, not at a value read from a
        // track.
        built.Binding.HoldPosition(meter, new Vector2(node.PositionX, node.PositionY));
        var held = new Dictionary<int, Vector2>();
        foreach (var (animation, target) in Engine_UiTimeline.Tracks(screen, meter))
        {
            if (target != Engine_UiTimeline.Target.PositionX && target != Engine_UiTimeline.Target.PositionY) continue;
            // The meter's own position tracks are skipped because its place was already held from
            // its node just above.
            if (animation.ElementOrdinal == meter) continue;
            var element = screen.Nodes[animation.ElementOrdinal];
            // An element moved by both an X and a Y track keeps the axis set by the first track.
            // For example, X evaluating to 40 and then Y to 12 gives (40, 12), not (40, node Y).
            var place = held.TryGetValue(animation.ElementOrdinal, out var kept)
                ? kept : new Vector2(element.PositionX, element.PositionY);
            // Frame 0 of the track is taken as the authored place.
            float value = animation.Evaluate(0f);
            held[animation.ElementOrdinal] = target == Engine_UiTimeline.Target.PositionX
                ? new Vector2(value, place.Y) : new Vector2(place.X, value);
        }
        // Held places are applied only after every track is read, so both axes of an element land
        // together.
        foreach (var (ordinal, place) in held)
            built.Binding.HoldPosition(ordinal, place);
        GD.Print($"[hud] {built.Piece.Id}: '{node.Name}'#{meter} held at its authored place; "
            + string.Join(", ", held.Select(h => $"'{screen.Nodes[h.Key].Name}'#{h.Key} at ({h.Value.X:0.#}, {h.Value.Y:0.#})")));
    }

    /// <summary>
    /// How far below its rest a rect-placed piece is lowered to stay clear of the
    /// camera's display cutout, on Android and over the whole window only. The
    /// rest is read off the piece's drawn sprites and held for
    /// <see cref="CutoutRecheckFrames"/> frames before it is read again.
    /// </summary>
    private float AndroidCutoutDrop(Built built, Engine_UiSeats.Frame frame, Vector2 at)
    {
        if (!Engine_Platform.IsAndroid || !frame.IsWhole || !Engine_HudLayout.PlacedFromRect(built.Rules))
            return 0f;

        // One memo is kept per built piece, so each piece waits on and caches its own reading.
        if (!_cutoutClearance.TryGetValue(built, out var memo))
            _cutoutClearance[built] = memo = new CutoutClearance();
        // Until Wait counts down to zero or below, the cached drop is returned and nothing is
        // measured.
        if (--memo.Wait > 0) return memo.Drop;

        float maxSide = 1.5f;
        if (built.Node.IsVisibleInTree() && SubtreeBounds(built.Node, ref maxSide) is { } bounds)
        {
            var from = frame.FromCanvas(bounds.Position);
            var to = frame.FromCanvas(bounds.End);
            var corner = new Vector2(Mathf.Min(from.X, to.X), Mathf.Min(from.Y, to.Y));
            // The rest is stored with the current Drop folded in and relative to `at`. A later
            // call can then re-anchor it against a new `at` without reading the sprites again.
            memo.Rest = new Rect2(corner + new Vector2(0f, memo.Drop) - at, (to - from).Abs());
        }
        // Without a bounds reading it tries again next frame instead of waiting the full recheck
        // span.
        memo.Wait = memo.Rest.HasValue ? CutoutRecheckFrames : 1;
        // With nothing ever read, the previous drop stands.
        if (memo.Rest is not { } rest) return memo.Drop;

        var placed = new Rect2(rest.Position + at, rest.Size);
        float bestDrop = 0f;
        Rect2 bestCut = default;
        var pixels = DisplayServer.WindowGetSize();
        // A zero-sized window would divide by zero below, so the previous drop is kept.
        if (pixels.X <= 0 || pixels.Y <= 0) return memo.Drop;
        // Cutouts come in screen pixels and are scaled to window units. For example, a window 1920
        // units wide on 960 pixels scales by 2.
        var toWindow = new Vector2(frame.Window.X / pixels.X, frame.Window.Y / pixels.Y);
        foreach (var cut in DisplayServer.GetDisplayCutouts())
        {
            var a = frame.FromPixel(cut.Position * toWindow - frame.Origin);
            var b = frame.FromPixel(cut.End * toWindow - frame.Origin);
            // The cutout is grown by CutoutMargin (12) on every side before the overlap test.
            var area = new Rect2(new Vector2(Mathf.Min(a.X, b.X), Mathf.Min(a.Y, b.Y)), (b - a).Abs()).Grow(CutoutMargin);
            // The drop is the distance from the grown cutout's top edge to the piece's bottom
            // edge, and the largest over all overlapping cutouts wins. For example, a bottom at 80
            // and a cutout top at 50 give a drop of 30.
            if (area.Intersects(placed) && placed.End.Y - area.Position.Y > bestDrop)
            {
                bestDrop = placed.End.Y - area.Position.Y;
                bestCut = cut;
            }
        }

        // Logs only when the drop changes, not on every recheck.
        if (!Mathf.IsEqualApprox(bestDrop, memo.Drop))
            GD.Print(bestDrop > 0f
                ? $"[hud] {built.Piece.Id} lowered {bestDrop:0} units clear of the camera cutout at {bestCut}"
                : $"[hud] {built.Piece.Id} back in place: no camera cutout under it");
        memo.Drop = bestDrop;
        return bestDrop;
    }

    /// <summary>
    /// The text a live text piece paints: what a mod stated, else the element's
    /// live text — blank where it only repeats the authored text, except on a
    /// targeted query button, which keeps its authored text.
    /// </summary>
    public static string LiveTextToPaint(string pieceId, string element, string authored, string stated)
    {
        // A mod's stated text wins whenever it is non-null, including the empty string.
        if (stated != null) return stated;
        string text = element ?? string.Empty;
        // Live text that only repeats the authored text is blanked, compared by exact ordinal
        // equality.
        if (!string.IsNullOrEmpty(authored) && text == authored)
            text = string.Empty;
        // For example, with a null element and authored "Ask", a piece id containing
        // ".TargetedQueryButton." paints "Ask" and any other paints "".
        if (text.Length == 0 && !string.IsNullOrEmpty(authored)
            && pieceId.Contains(".TargetedQueryButton.", StringComparison.Ordinal))
            text = authored;
        return text;
    }

    /// <summary>Whether the view is showing the second player's role.</summary>
    private bool ForPlayerTwo => Seat == Engine_UiSeats.Seat.PlayerTwo || LocalPlayerTwo;

    /// <summary>
    /// Whether a piece belongs to this view. Over the whole screen that is
    /// everything but, where asked, the partner's own pieces; split screen names
    /// the seats apart — shared pieces go to both
    /// (<see cref="Engine_HudLayout.SharedOnSplit"/>), the rest to their owner.
    /// </summary>
    private bool Admits(Engine_HudLayout.Piece piece)
    {
        if (Seat == Engine_UiSeats.Seat.Whole)
        {
            // A partner's own-player piece belongs to the partner's eyes alone.
            var lens = Engine_HudLayout.OwnerOf(piece);
            // With LocalPlayerTwo set, second-player-owned pieces are left out whatever
            // HidesPartner says.
            return LocalPlayerTwo ? lens != Engine_UiSeats.Seat.PlayerTwo
                : !HidesPartner || lens != Engine_UiSeats.Seat.PlayerTwo;
        }
        if (Engine_HudLayout.IsExpressionMeter(piece))
            return (ExpressionPlayers & (Seat == Engine_UiSeats.Seat.PlayerTwo ? 2 : 1)) != 0;
        if (Engine_HudLayout.SharedOnSplit(piece) || Engine_HudLayout.EachPlayerOnSplit(piece)) return true;
        if (Engine_HudLayout.IsExpressionWheel(piece))
            return WheelPlayer == 2 == (Seat == Engine_UiSeats.Seat.PlayerTwo);
        var owner = Engine_HudLayout.OwnerOf(piece);
        return Seat == Engine_UiSeats.Seat.PlayerTwo ? owner == Engine_UiSeats.Seat.PlayerOne
            : owner != Engine_UiSeats.Seat.PlayerTwo;
    }

    /// <summary>
    /// Whether this view builds a piece: every piece it could come to admit. What changes
    /// while the view stands (the partner's pieces, the expression players, the wheel's
    /// player) is left to <see cref="Admits"/>, which shows or hides the built piece.
    /// </summary>
    private bool Builds(Engine_HudLayout.Piece piece)
    {
        if (Seat == Engine_UiSeats.Seat.Whole) return true;
        if (Engine_HudLayout.IsExpressionMeter(piece) || Engine_HudLayout.IsExpressionWheel(piece)) return true;
        if (Engine_HudLayout.SharedOnSplit(piece) || Engine_HudLayout.EachPlayerOnSplit(piece)) return true;
        var owner = Engine_HudLayout.OwnerOf(piece);
        return Seat == Engine_UiSeats.Seat.PlayerTwo ? owner == Engine_UiSeats.Seat.PlayerOne
            : owner != Engine_UiSeats.Seat.PlayerTwo;
    }

    /// <summary>The frame pieces are drawn into: the window for the whole-screen
    /// view, the seat's half of it for a split-screen one.</summary>
    private Engine_UiSeats.Frame SeatFrame => Engine_UiSeats.Of(Window, Seat);

    /// <summary>
    /// The palette the mod pieces are painted with. Null keeps a mod's own value.
    /// </summary>
    public Engine_UiTheme Theme { get; set; }

    /// <summary>
    /// The HUD mod's raw files, rel and bytes, when the caller has already read
    /// them up. Null reads the mods' disk folders.
    /// </summary>
    public IReadOnlyList<(string Rel, string File)> ModFiles { get; set; }

    /// <summary>The mod pieces (null when no HUD mod is in play).</summary>
    public Engine_HudModPieces ModPieces => _modPieces;

    /// <summary>
    /// Every piece currently drawn, by the id the HUD refers to it by (including
    /// a mod's clones). Only the visible ones are handed back.
    /// </summary>
    public IEnumerable<(string Id, Node3D Node)> DrawnPieces()
    {
        // Nodes that are already freed are skipped before IsVisibleInTree is called on them.
        foreach (var built in _built)
            if (GodotObject.IsInstanceValid(built.Node) && built.Node.IsVisibleInTree())
                yield return (built.Piece.Id, built.Node);
    }

    /// <summary>
    /// Brings an icon the game drew up on the HUD itself. Null leaves such an icon
    /// to the file's plain resolution.
    /// </summary>
    public Func<uint, Texture2D> ResolveTexture { get; set; }

    /// <summary>
    /// The live screen's resolver (see <see cref="Engine_HudHost"/>), so a piece that is
    /// only a clone of a hard-coded output can still be found there.
    /// </summary>
    public Engine_UiElementResolve Resolve { get; set; }

    /// <summary>
    /// What the game itself is showing right now — one resource id per output
    /// element — read from the live screen each frame by
    /// <see cref="Engine_HudHost"/>. Null leaves an image element drawn its own run.
    /// </summary>
    public uint[] LiveTextures { get; set; }

    /// <summary>
    /// Each element's local transform as the game last fed it. Null draws each
    /// piece at its file rest.
    /// </summary>
    public IReadOnlyList<float?[]> LiveTransform { get; set; }

    /// <summary>
    /// The text each output tracked text element carries, as the game last wrote
    /// it. Null, the empty string or a missing entry leaves a text piece's file
    /// text as it is.
    /// </summary>
    public string[] LiveTexts { get; set; }

    /// <summary>
    /// Each element's tint as the game's draw handlers last set it; null entries
    /// carry the file's tint.
    /// </summary>
    public IReadOnlyList<(float, float, float, float)?> LiveColours { get; set; }

    /// <summary>Whether each authored element is enabled right now, read off the
    /// live screen each frame by <see cref="Engine_HudHost"/>. Null keeps what the
    /// file says.</summary>
    public bool[] ElementActive { get; set; }

    /// <summary>
    /// Which UI inputs are reachable this frame; null treats the controls as
    /// always reachable (the editor preview).
    /// </summary>
    public IReadOnlyList<bool> ActiveInputs { get; set; }

    /// <summary>A mod's stated alpha per authored element, read each frame by
    /// <see cref="Engine_HudHost"/>.</summary>
    public IReadOnlyList<float?> StatedOpacity { get; set; }

    /// <summary>The slide each element stands on, read each frame by
    /// <see cref="Engine_HudHost"/>.</summary>
    public IReadOnlyList<int> LiveSlides { get; set; }

    /// <summary>Whether a piece's animation keeps running off the host's clock
    /// rather than its own. Set by <see cref="Engine_HudHost"/>.</summary>
    public bool StatesTimes { get; set; }

    /// <summary>Whether text boxes are drawn with their authored panels.</summary>
    public bool AuthoredTextBoxPanels { get; init; }

    /// <summary>The host clock's tick per element each frame — null where the
    /// element's animation is not the host's to carry. Set along with
    /// <see cref="StatesTimes"/>.</summary>
    public IReadOnlyList<float?> LiveTimes { get; set; }

    /// <summary>Which slide an element is standing on now, by the name the
    /// control file gives it. Empty where nothing hands one or the screen is not
    /// there.</summary>
    private string LiveSlideName(int ordinal)
    {
        var screen = Screen;
        if (screen == null || LiveSlides == null || ordinal < 0 || ordinal >= LiveSlides.Count)
            return string.Empty;
        int one = LiveSlides[ordinal];
        // Slide numbers count from 1 among the element's non-master slides; 0 or less means no
        // slide.
        if (one <= 0) return string.Empty;
        int at = 0;
        foreach (var slide in screen.Document.Slides)
        {
            // Master slides and slides owned by other elements do not count toward the number.
            if (slide.OwnerElement != ordinal || slide.IsMaster) continue;
            if (++at == one) return slide.Name;
        }
        return string.Empty;
    }

    /// <summary>The live title screen. Settable so a hand-baked view (tests) can
    /// supply its own.</summary>
    public Engine_UiScreen Screen { get; set; }

    /// <summary>
    /// Drives the mods' stock meters: built on first use in the play process and
    /// rebuilt the frame <see cref="Engine_HudModMeters.Generation"/> moves.
    /// </summary>
    private void DriveModMeters(Engine_UiSeats.Frame frame)
    {
        int generation = Engine_HudModMeters.Generation;
        if (_modMeters == null)
        {
            // Nothing is built here, so the check runs again on every call until these conditions
            // hold.
            if (!HostsMods || Engine_HudModMeters.Count == 0 || Engine.IsEditorHint())
                return; // not the play process
            _modMeters = new Engine_HudModPieces { Name = "ModMeters", FindPiece = FindDrawn };
            AddChild(_modMeters);
        }
        // The window is passed on every frame, even when no rebuild follows.
        _modMeters.Window = frame.Window;
        // A rebuild happens only when Generation has moved since the last one; Build resets the
        // stored value to force one.
        if (generation == _modMetersGeneration) return;
        _modMetersGeneration = generation;
        // `one` is true only for the whole-screen first-player view during local co-op.
        bool one = Seat == Engine_UiSeats.Seat.Whole && !LocalPlayerTwo && Engine_TitleGame.Active.LocalCoop;
        _modMeters.Theme = Theme;
        _modMeters.StringBook = Values.Strings;
        // `with` builds a copy, so the cached Sources context is left as it is.
        _modMeters.Sources = Sources with { StandIn = source =>
            Engine_HudModMeters.Resolve(source) ?? StandIn?.Invoke(source) };
        _modMeters.ForPlayerTwo = ForPlayerTwo;
        _modMeters.Build(Engine_HudModMeters.PiecesFor(ForPlayerTwo ? 2 : 1, one));
        BuildMeterCopies(one, generation);
    }

    /// <summary>
    /// Builds the view's pieces: its own <c>3dgui_*</c> file's and the HUD mods'.
    /// Re-runnable: a mod toggle rebuilds a live screen's pieces this way. Each
    /// game emits the HUD differently, so the game supplies how to turn itself
    /// into a screen and a layout (<see cref="Derive"/>).
    /// </summary>
    public void Build()
    {
        // Replaces any built pieces.
        var derived = Derive?.Invoke();
        // A null Derive or a null result keeps the Screen and Layout already assigned.
        if (derived is { } work) { Screen = work.Screen; Layout = work.Layout; }
        // QueueFree is deferred, so the old nodes stay in the tree until the frame ends even
        // though the list is already cleared.
        foreach (var built in _built) built.Node.QueueFree();
        _built.Clear();
        _builtOnce = true;
        // The cached context is dropped so that Player and the lens are recomputed from the
        // current seat.
        _sources = null;
        // Forces DriveModMeters to rebuild on its next call, unless Generation itself is -1.
        _modMetersGeneration = -1; // the meters rebuild against the new layout
        BindCentreToggle();

        // Mod HUDs — read now and again when something asks.
        var modLayout = ModFiles != null ? Engine_HudModPieces.LoadFrom(ModFiles) : Engine_HudModPieces.LoadFromMods();
        ModLayout = modLayout;
        // Both the whole-screen view and the first seat count as owner; only the second seat does
        // not.
        bool owner = Seat != Engine_UiSeats.Seat.PlayerTwo;
        // The mod pieces node is created once and reused by every later Build.
        if (_modPieces == null && HostsMods)
        {
            _modPieces = new Engine_HudModPieces { Name = "ModPieces" };
            _modPieces.FindPiece = FindDrawn;
            AddChild(_modPieces);
        }

        if (_modPieces != null)
        {
            _modPieces.Window = SeatFrame.Window;
            _modPieces.Theme = Theme;
            _modPieces.StringBook = Values.Strings;
            _modPieces.Sources = Sources;
            _modPieces.ForPlayerTwo = ForPlayerTwo;
            _modPieces.Groups = modLayout.Groups;
            // The second seat builds only the pieces that follow another or are
            // drawn for each player.
            _modPieces.Build(owner ? modLayout.Pieces
                : modLayout.Pieces.FindAll(piece => piece.Follow.Length != 0 || piece.Each));
        }

        bool widgets = Engine.IsEditorHint();
        if (owner && modLayout.Hidden.Count > 0)
            GD.Print($"[hud-mods] shipped piece(s) replaced by mods: {string.Join(", ", modLayout.Hidden)}");
        // The game's own pieces draw only when no mod has shipped one under the
        // same name — a mod's copy and the original would cover each other for
        // no one's benefit.
        var expressions = new List<string>();
        int expressionsDrawn = 0;
        foreach (var act in Layout.Pieces)
        {
            // A widget is drawn as a stand-in in the editor only; in the game a
            // widget stays invisible.
            if (Engine_HudWidgets.IsWidget(act.Id))
            {
                if (widgets && owner && !modLayout.Hidden.Contains(act.Id))
                {
                    BuildWidgetStandIn(act, act.Id, modLayout);
                    // Each copy of a widget gets a stand-in of its own.
                    foreach (var wClone in modLayout.Clones)
                    {
                        if (wClone.Of != act.Id) continue;
                        var wPiece = act;
                        wPiece.Id = wClone.Id;
                        wPiece.Offset = act.Offset + wClone.Offset;
                        BuildWidgetStandIn(wPiece, wClone.Id, modLayout);
                    }
                }
                continue;
            }
            // The second player's view keys a piece on its second-player source's id, and the
            // hidden, scale and clone lookups below use that key.
            var source = ForPlayerTwo ? Layout.PlayerTwoSourceOf(act) : null;
            string key = source?.Id ?? act.Id;
            if (modLayout.Hidden.Contains(key)) continue; // a mod replaced this one
            // A piece the game places in code is counted when it builds but gets no node here.
            if (!act.Placed) { if (Builds(act)) expressionsDrawn++; continue; } // the game places it in code
            if (!Builds(act)) continue;
            var built = BuildPiece(act, expressions, source);
            if (built != null)
            {
                built.ExtraScale = modLayout.Scales.TryGetValue(key, out float ownScale) ? ownScale : 1f;
                // Any clone of this piece is built alongside it, on its own node.
                foreach (var clone in modLayout.Clones)
                {
                    var alt = clone;
                    // A clone of another piece is considered only as a second-player twin. It is
                    // skipped when it is not drawn for each player, when its source does not map
                    // to this key, or when the mod ships the twin's id itself.
                    if (clone.Of != key)
                    {
                        // A clone drawn for each player is built as its twin for the
                        // second player, unless the mod ships that twin itself.
                        if (!Engine_HudModTwins.EachPlayer(clone) || Engine_HudLayout.PlayerTwoSourceId(clone.Of) != key
                            || modLayout.Clones.Exists(c => c.Id == Engine_HudModTwins.PlayerTwoId(clone.Id)))
                            continue;
                        alt = Engine_HudModTwins.TwinForPlayerTwo(clone, key, MeterNamesToTwo(clone.Of, key));
                    }
                    var twin = act;
                    twin.Id = alt.Id;
                    twin.Offset = act.Offset + alt.Offset;
                    var twinBuilt = BuildPiece(twin, expressions, source);
                    if (twinBuilt == null) continue;
                    // Origin must be set before ApplyClone, which reads it to detect a group
                    // clone.
                    twinBuilt.Origin = act;
                    // The scale is looked up on the twin's id first, then the clone's id, and
                    // falls back to the original piece's scale.
                    twinBuilt.ExtraScale = modLayout.Scales.TryGetValue(alt.Id, out var cloneScale)
                        || modLayout.Scales.TryGetValue(clone.Id, out cloneScale)
                        ? cloneScale : built.ExtraScale;
                    ApplyClone(twinBuilt, alt);
                    GD.Print($"[hud-mods] '{alt.Id}' ({alt.Mod}) is a copy of '{act.Id}'"
                        + (source is { } s ? $" keyed to '{s.Id}'" : string.Empty));
                }
            }
        }

        FinishBuild(expressions, expressionsDrawn);
        Rebuilt?.Invoke(this);
    }

    /// <summary>
    /// The engine screen and layout to draw with — the play process's own HUD
    /// derivation. The editors leave it unset and assign <see cref="Screen"/> /
    /// <see cref="Layout"/> directly.
    /// </summary>
    public Func<(Engine_UiScreen Screen, Engine_HudLayout Layout)?> Derive { get; set; }

    /// <summary>The HUD mods' pieces as last loaded by <see cref="Build"/>.</summary>
    public Engine_HudModPieces.ModLayout ModLayout { get; private set; }

    /// <summary>Fired after every <see cref="Build"/>.</summary>
    public event Action<Engine_HudView> Rebuilt;

    /// <summary>
    /// Where the pieces' text and values come from (<see cref="Engine_UiValueSources"/>):
    /// the mods' own keys, the game's meters and texts (<see cref="Values"/>), the
    /// players' values, the mod settings and the hero's vitals. Built lazily.
    /// </summary>
    public Engine_UiValueSources.Context Sources
    {
        get
        {
            return _sources ??= new Engine_UiValueSources.Context
            {
                Player = ForPlayerTwo ? 2 : 1,
                Mod = key => Engine.IsEditorHint() || !HostBridge.TryGetModValue(key, out float value) ? null : value,
                GameMeter = name => Values.Meter(Engine_HudValues.Handle.For(name)),
                GameText = name => Values.Text(Engine_HudValues.Handle.For(name)),
                PlayerValue = (player, key) => Engine.IsEditorHint() ? null
                    : HostBridge.GetPlayerValue(player, key),
                Setting = key => ModSettings.TryGet(key, out float value) ? value : null,
                Hero = key =>
                {
                    if (Engine.IsEditorHint()) return null;
                    var vitals = HostBridge.GetHeroVitals();
                    return vitals.Known && vitals.MaxHealth > 0 ? key == "health" ? vitals.Health : vitals.MaxHealth : null;
                },
                StandIn = source => Engine_HudModMeters.Resolve(source) ?? StandIn?.Invoke(source),
                StandInText = source => StandInText?.Invoke(source),
            };
        }
    }

    /// <summary>The value a mod meter source stands in with where nothing else
    /// resolves it.</summary>
    public Func<string, float?> StandIn { get; set; }

    /// <summary>Same, for text.</summary>
    public Func<string, string> StandInText { get; set; }

    private Engine_UiValueSources.Context SourcesFor(Built built)
        => Sources.ForPlayer(Engine_UiValueSources.PlayerFor(ForPlayerTwo,
            Engine_HudLayout.OwnerOf(built.Rules) == Engine_UiSeats.Seat.PlayerTwo));

    /// <summary>
    /// A plain rounded panel standing in for one of a click-nothing HUD's widgets
    /// in the editor preview (see <see cref="Build"/>). Built directly, outside the
    /// element/animation build: it has no instance to track, animate or adjust.
    /// </summary>
    private void BuildWidgetStandIn(Engine_HudLayout.Piece piece, string id, Engine_HudModPieces.ModLayout modLayout)
    {
        // A clone carries no widget of its own — its source's is used.
        var widget = Engine_HudWidgets.Find(piece.Id)
            ?? (modLayout.Clones.Find(c => c.Id == id) is { } clone ? Engine_HudWidgets.Find(clone.Of) : null);
        if (widget == null) return;
        // A missing, zero or negative scale falls back to 1.
        float scale = modLayout.Scales.TryGetValue(id, out var ownScale) && ownScale > 0f ? ownScale : 1f;
        var full = widget.Size * scale;

        // Dots are replaced because Godot does not accept '.' in node names.
        var panel = new Engine_UiRoundedPanel { Name = id.Replace('.', '_') };
        panel.Style(new Color(0.55f, 0.85f, 1f, 0.18f), new Color(0.55f, 0.85f, 1f, 0.90f), 1.5f);
        panel.Corner(6f);
        AddChild(panel);
        var inset = new Vector2(18f, 9f);
        // An inset of 18 by 9 units is taken off each side. For example, a 200×60 widget at scale
        // 1 becomes a 164×42 panel centred on the origin.
        var size = full - inset * 2f;
        panel.Fit(new Rect2(-size * 0.5f, size), 0.4f, 1f);
        _built.Add(new Built { Piece = piece with { Id = id }, Node = panel, StandsIn = true, ExtraScale = scale });
    }

    /// <summary>
    /// What a mod's piece clone carries: its own per-element bars, its own tints
    /// (a hue shift on the stock shader), its own icon and the slides its
    /// elements rest on.
    /// </summary>
    private void ApplyClone(Built built, Engine_HudModPieces.Clone clone)
    {
        // The remap is set before the bars, which depend on it for their values.
        built.Remap = clone.Values;
        // A clone of a group member carries no tracks of its own: the tracks of
        // the elements it copied are bound to it.
        if (built.Tracks.Count == 0 && Screen != null && built.Piece.ElementOrdinal >= 0
            && built.Origin is { Id: var originId } && originId.StartsWith("group.", StringComparison.Ordinal))
            BindNestedTracks(built, Screen);
        // Live bars: each binds its own meter element and keeps the remap.
        foreach (var (element, meter) in clone.Bars)
        {
            var bar = built.Node.FindChild(element, true, false) as Node3D;
            // A bar whose element or meter value is missing is warned about and skipped; the other
            // bars still bind.
            if (bar == null || !clone.Values.TryGetValue(meter, out string guest))
            {
                GD.PushWarning($"[hud-mods] '{clone.Id}': no element '{element}' or no value for meter '{meter}'");
                continue;
            }
            built.Bars.Add(new ClonedBar
            {
                Node = bar, Guest = Engine_HudValues.Handle.For(meter), Source = guest,
            });
        }

        // A hue of 0 leaves the stock shader's tint untouched.
        if (clone.Hue != 0)
        {
            foreach (var element in clone.HueElements)
            {
                var sprite = built.Node.FindChild(element, true, false);
                if (sprite == null) continue;
                foreach (var material in OwnMaterials(sprite))
                    material.SetShaderParameter(HueShiftName, clone.Hue);
            }
        }

        if (clone.IconElement.Length != 0)
        {
            var icon = built.Node.FindChild(clone.IconElement, true, false);
            if (icon != null)
            {
                built.IconMaterials.AddRange(OwnMaterials(icon));
                // The mod's icon textures, in one spelling.
                foreach (string name in clone.IconTextures)
                {
                    string raw = name.StartsWith("game://", StringComparison.Ordinal) ? name.Substring("game://".Length) : name;
                    built.IconCandidates.Add(raw.Replace('\\', '/').ToLowerInvariant());
                }
            }
        }

        // Slides the clone's own elements rest on, by element name within the
        // piece's subtree.
        if (clone.Slides is { Count: > 0 } && Screen is { } screen && built.Piece.ElementOrdinal >= 0)
        {
            built.SlideOverrides = new Dictionary<int, int>();
            foreach (var (element, slide) in clone.Slides)
            {
                int found = -1;
                // The first element in document order with that name inside the piece's own
                // subtree wins.
                for (int i = 0; i < screen.Nodes.Length; i++)
                    if (screen.Nodes[i].Name == element
                        && (i == built.Piece.ElementOrdinal || InSubtree(screen, i, built.Piece.ElementOrdinal)))
                    { found = i; break; }
                // A name that is not found is warned about and skipped; the other slide overrides
                // still apply.
                if (found < 0) { GD.PushWarning($"[hud-mods] '{clone.Id}': no element '{element}' under '{clone.Of}' to put on slide {slide}"); continue; }
                built.SlideOverrides[found] = slide;
            }
        }
    }

    /// <summary>
    /// Union of the geometry mesh bounds of every MeshInstance3D under
    /// <paramref name="root"/>, in root's local units.
    /// </summary>
    private static Rect2? MergedBounds(Node3D root)
    {
        Rect2? merged = null;
        // Transforms are accumulated relative to root, so root's own transform is never applied.
        void Walk(Node node, Transform3D toRoot)
        {
            for (int i = 0, n = node.GetChildCount(); i < n; i++)
            {
                // A child that is not a Node3D is skipped together with its whole subtree.
                if (node.GetChild(i) is not Node3D t) continue;
                var worldish = toRoot * t.Transform;
                if (t is MeshInstance3D mi && mi.Mesh != null)
                {
                    // The mesh's box is moved into root's space and its Z is dropped.
                    var a = worldish * mi.GetAabb();
                    var r = new Rect2(a.Position.X, a.Position.Y, a.Size.X, a.Size.Y);
                    merged = merged is { } m ? m.Merge(r) : r;
                }
                Walk(t, worldish);
            }
        }
        Walk(root, Transform3D.Identity);
        // Returns null when no mesh lies under root.
        return merged;
    }
}
