#nullable enable
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_UiModel;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The spell assignment surface as a whole: the HUD wheel plus the standalone blade
/// surface. Both are drawn while the guest runs, and the launcher drives the guest's
/// own verbs. Closing never un-assigns a will; removal is only an explicit secondary
/// option. The wheel seats at its locus for the player it shows (Peldelix.Ui.Engine_UiSeats).
/// </summary>
public sealed class Engine_UiSpellAssignSet
{
    /// <summary>The wheel's own pattern book.</summary>
    public const string WheelPresentation = "hud";

    public Engine_UiPresentationHost? Host { get; set; }
    public Vector2 Window { get; set; }

    /// <summary>Which player's wheel the guest is showing right now (0 = none).</summary>
    public int WheelPlayer => _spells.WheelOpen ? 1 : _spells.WheelOpenPlayerTwo ? 2 : 0;

    private bool _wheelSeated;

    private Engine_UiModel.SpellAssignState _spells;

    private Engine_UiNavigationClock? _vertical;
    private Engine_UiNavigationClock? _horizontal;

    private int _predictedRow;
    private double _predictedFor;

    private bool _wheelWasUp;
    private bool _bladeWasKnown;
    private int[]? _wheelOpenedWills;
    private int[]? _bladeOpenedWills;

    private static Engine_UiNavigationClock PageClock() => new()
    { FirstInterval = 0.34, SubsequentInterval = 0.12 };

    private static Engine_UiPresentationHost? _artHost;

    /// <summary>Whether the spells menu may open: an unknown count lets it, otherwise
    /// the level-0 bank must hold at least two spell types.</summary>
    public static bool SpellsMenuCanOpen => HeroSpellTypes is null || HeroSpellTypes >= 2;

    public static bool TouchHidesWheel { get; set; }

    public static bool GuestWheelOpen { get; private set; }

    public static int? HeroSpellTypes { get; private set; }

    public static Engine_UiModel.SpellAssignState HeroSpells { get; internal set; }

    public static Texture2D? WillIcon(int will)
    {
        if (will < 0 || will >= Engine_UiScreenConstants.Wills.Length || _artHost is null)
        {
            return null;
        }
        return _artHost.LoadTexture("art\\gui\\wheelicons\\abilities\\"
            + Engine_UiScreenConstants.Wills[will].Item1 + ".tex");
    }

    public static string WillName(int will)
    {
        if (will < 0 || will >= Engine_UiScreenConstants.Wills.Length)
        {
            return string.Empty;
        }
        var book = _artHost?.PatternBookFor(WheelPresentation);
        if (book is null)
        {
            return string.Empty;
        }
        return book.Resolve(Engine_UiScreenConstants.Wills[will].Item2);
    }

    /// <summary>Assign the will on every power level that offers it and doesn't hold it
    /// already; returns how many levels were asked.</summary>
    public static int ChooseForEveryLevel(int will, int player = 1)
    {
        var spells = HeroSpells;
        int chosen = 0;
        // Levels 0 to 4 are covered, and an unknown state asks nothing and returns 0. The count is
        // of requests sent, not of assigns confirmed.
        for (int level = 0; spells.Known && level < 5; level++)
        {
            if (spells.Offers(level, will) && spells.On(level) != will)
            {
                Engine_UiSource.Current.AssignSpell(level, will, player);
                chosen++;
            }
        }
        return chosen;
    }

    private Engine_UiSpellAssign? _wheel;
    private Engine_UiSpellAssign? _blade;
    /// <summary>The book element the blade is seated beside; hidden while the blade
    /// draws in its place.</summary>
    private Godot.Node3D? _bladeElement;

    private void PublishForTouch()
    {
        // This is null while the state is unknown, which lets the spells menu open; otherwise it
        // is the level-0 offer count.
        int? seen = !_spells.Known ? (int?)null : _spells.Choices(0).Count;
        HeroSpellTypes = seen;
        HeroSpells = _spells;
        GuestWheelOpen = _spells.WheelOpen || _spells.WheelOpenPlayerTwo;
        // The static icon and name lookups use this host. Until Follow has run with a host, they
        // return null or empty.
        _artHost = Host;
    }

    private string _gateReport = string.Empty;

    /// <summary>Retire free-standing sets when the presentation close came from a
    /// different transport — hosted sets release with their book instead.</summary>
    public void Retire(ISet<string> presentations)
    {
        // Only a close of the wheel's presentation retires the sets.
        if (!presentations.Contains(WheelPresentation))
        {
            return;
        }
        foreach (Engine_UiSpellAssign? set in new[] { _wheel, _blade })
        {
            if (set is not null && GodotObject.IsInstanceValid(set))
            {
                set.QueueFree();
            }
        }
        // Both references are dropped so that Follow and FollowBlade build new sets the next time
        // they need one.
        _wheel = _blade = null;
    }

    /// <summary>Build a set from the named presentation's pattern book; null when the
    /// book is missing or has no art.</summary>
    private Engine_UiSpellAssign? Ensure(string presentation)
    {
        var book = Host?.PatternBookFor(presentation);
        if (book is null) return null;
        var set = new Engine_UiSpellAssign
        {
            Name = "SpellAssign_" + presentation,
            Book = book,
            Visible = false,
            ResolveTexture = path => Host!.LoadTexture(path),
        };
        set.Build();
        // A set without art is freed before it is ever parented, and the caller gets null.
        if (!set.HasArt)
        {
            set.QueueFree();
            return null;
        }
        Host!.AddChild(set);
        return set;
    }

    /// <summary>Show the wheel while the guest has one open AND the menu surface is
    /// opened at all — the wheel is not a launcher view and hides with the strip.</summary>
    public void Follow(bool revealed)
    {
        // With the surface hidden nothing is refreshed, and the wheel keeps its last visibility.
        if (Host is null || !revealed) return;
        _spells = Fable2UiSource.Active.GetSpellAssign();
        PublishForTouch();
        TrackAssigned();
        bool up = _spells.WheelOpen || _spells.WheelOpenPlayerTwo;
        if (_spells.Known)
        {
            var offers = new List<string>();
            for (int l = 0; l < 5; l++)
            {
                offers.Add($"L{l}:{_spells.Choices(l).Count}");
            }
            var report = $"open={up} offers {string.Join(",", offers)}";
            // The summary is logged only when it changes, not on every frame.
            if (report != _gateReport)
            {
                _gateReport = report;
                Godot.GD.Print($"[spell-assign] {report}"
                    + " — offers are per POWER LEVEL; the guest refuses below two spell types awarded "
                    + "AND purchased at level 0");
            }
        }
        // The opened wills are snapped only on the frame the wheel comes up. Later picks therefore
        // restore against the state at opening, not the latest one.
        if (up && !_wheelWasUp) _wheelOpenedWills = OpenedWills();
        _wheelWasUp = up;
        if (up)
        {
            if (_wheel is null || !GodotObject.IsInstanceValid(_wheel))
            {
                _wheel = Ensure(WheelPresentation);
                var offered = new List<string>();
                var assigned = new List<string>();
                for (int row = 0; row < 5; row++)
                {
                    offered.Add(_spells.Choices(row).Count.ToString());
                    int? on = _spells.On(row);
                    assigned.Add(on is null ? "-" : on.Value.ToString());
                }
                Godot.GD.Print($"[spell-assign] wheel opened: known={_spells.Known} " +
                    $"offered per level={string.Join(",", offered)} assigned={string.Join(",", assigned)}");
            }
        }
        if (_wheel is not null && GodotObject.IsInstanceValid(_wheel))
        {
            // On Android the wheel can be hidden for touch even while the guest shows it.
            _wheel.Visible = up
                && (!Engine_Platform.IsAndroid || !TouchHidesWheel);
            if (up)
            {
                // Player two is followed only when player two's wheel is the only one open. With
                // both open, player one's wheel is followed.
                int pW = _spells.WheelOpenPlayerTwo && !_spells.WheelOpen ? 2 : 1;
                _wheel.Player = pW;
                _wheel.FollowGuest(Fable2UiSource.Active.GetSpellWheel(pW));
                _wheel.SetLive(_spells);
                var hudSeat = Engine_UiSeats.Of(Window, Engine_UiSeats.For(pW, Engine_Views.Split));
                // A whole-screen seat leaves the wheel's transform alone until the wheel has been
                // seated once. After that, returning to whole resets it to identity a single time
                // and clears the flag.
                if (hudSeat.IsWhole && !_wheelSeated)
                {
                    return;
                }
                _wheel.Transform = hudSeat.IsWhole ? Godot.Transform3D.Identity
                    : hudSeat.Transform(0f);
                _wheelSeated = !hudSeat.IsWhole;
                return;
            }
            // With the wheel down, it follows an empty state.
            _wheel.FollowGuest(default);
        }
    }

    /// <summary>Draw the blade's own chrome, live — seated beside its book element;
    /// the book's own element is suppressed and hidden so nothing draws twice.</summary>
    public void FollowBlade(Engine_UiOwnedBook book)
    {
        if (Host is null) return;
        var holder = book.Find("SpellAssigning");
        if (holder is null) return;
        if (_blade is null || !GodotObject.IsInstanceValid(_blade)
            || _bladeElement != holder)
        {
            // When the holder changes, the old blade is freed and the old holder is shown again,
            // since it was hidden while the blade drew in its place.
            if (_blade is not null && GodotObject.IsInstanceValid(_blade))
            {
                _blade.QueueFree();
            }
            if (_bladeElement is not null && GodotObject.IsInstanceValid(_bladeElement))
            {
                _bladeElement.Visible = true;
            }
            _blade = Ensure(WheelPresentation);
            _bladeElement = holder;
            if (_blade is null) return;
            _blade.Name = "SpellAssign_book";
            // The blade moves from the host to the holder's parent, so copying the holder's
            // transform places it exactly where the book's element was.
            _blade.GetParent()?.RemoveChild(_blade);
            holder.GetParent()?.AddChild(_blade);
            _blade.Transform = holder.Transform;
            // The inner element already sits at the holder's place through the blade, so its own
            // offset is cleared to keep it from applying twice.
            var inner = _blade.GetNodeOrNull<Godot.Node3D>("SpellAssigning");
            if (inner is not null)
            {
                inner.Transform = Godot.Transform3D.Identity;
            }
            book.Suppressed.Add("SpellAssigning");
            holder.Visible = false;
        }
        var blade = Fable2UiSource.Active.GetSpellBlade();
        // The blade's opened wills are likewise snapped once, on the frame the blade state becomes
        // known.
        if (blade.Known && !_bladeWasKnown) _bladeOpenedWills = OpenedWills();
        _bladeWasKnown = blade.Known;
        _blade.Visible = blade.Known;
        _blade.EnsurePrompts(book);
        int pL = Engine_UiModMenus.MenuPlayer;
        _blade.ShowPrompts(blade.Known
            && Engine_UiSpellAssign.SecondaryUnlocked(pL), pL);
        if (blade.Known)
        {
            _blade.Player = pL;
            _blade.FollowGuest(blade);
            _blade.SetLive(_spells);
            return;
        }
        _blade.FollowGuest(default);
    }

    /// <summary>The blade's pointer surface: a click on a form arrow or a spell row
    /// drives the guest's own verbs. The row just stepped to is predicted for 0.3s, so
    /// quick clicks count from it rather than from a stale sample.</summary>
    public void BladePointer(Engine_UiOwnedBook book, double delta)
    {
        // The prediction window counts down by frame time and stops at zero. While it is above
        // zero, the last clicked row is used instead of the adjuster sample, which may still show
        // the old row.
        _predictedFor = System.Math.Max(0d, _predictedFor - delta);
        Godot.Node3D? surface = _blade is not null && GodotObject.IsInstanceValid(_blade) && _blade.Visible
            ? _blade : book.Find("SpellAssigning");
        if (!Engine_UiPointer.TakeLeft() || Engine_UiPointer.Canvas is not Vector2 point || surface is null
            || Engine_UiTheme.FindByName(surface, "Adjuster") is not Godot.Node3D adjuster)
        {
            return;
        }
        // Without a fresh prediction, the row comes from the adjuster's height at 80 units per
        // row, with row 0 at -160. Y = -160 gives row 0, Y = 0 gives row 2 and Y = 160 gives row
        // 4.
        int row = _predictedFor > 0d ? _predictedRow : Mathf.RoundToInt((adjuster.Position.Y + 160f) / 80f);
        // Each arrow pairs a step code with its release code. The hit box is grown by 6 units on
        // every side, so clicks just off a small arrow still count.
        foreach (var (name, step, release) in new[] { ("HL1", 30u, 34u), ("HR1", 31u, 35u) })
        {
            if (Engine_UiTheme.FindByName(adjuster, name) is Godot.Node3D arrow && arrow.IsVisibleInTree()
                && Engine_UiPointer.CanvasBounds(arrow) is Rect2 bounds && bounds.Grow(6f).HasPoint(point))
            {
                Engine_UiSource.Current.ScreenAction(step);
                Engine_UiSource.Current.ScreenAction(release);
                return;
            }
        }
        for (int slot = 1; slot <= 5; slot++)
        {
            if (Engine_UiTheme.FindByName(surface, $"Spell{slot}") is Godot.Node3D spell && spell.IsVisibleInTree()
                && Engine_UiPointer.CanvasBounds(spell) is Rect2 bounds && bounds.HasPoint(point))
            {
                // This steps from the current row to the clicked one, sending a press code and
                // then its release code for each step. From row 1, clicking Spell4 gives move 2,
                // so 28/32 is sent twice; clicking Spell1 gives move -1, so 29/33 is sent once.
                int move = slot - 1 - row;
                for (int i = 0; i < System.Math.Abs(move); i++)
                {
                    Engine_UiSource.Current.ScreenAction(move > 0 ? 28u : 29u);
                    Engine_UiSource.Current.ScreenAction(move > 0 ? 32u : 33u);
                }
                _predictedRow = slot - 1;
                _predictedFor = 0.3;
                return;
            }
        }
    }

    /// <summary>The wheel's pointer surface: arrows and spell rows of the guest's wheel
    /// are driven through its front-end actions, each press followed by its release.</summary>
    public void WheelPointer()
    {
        int player = _spells.WheelOpenPlayerTwo && !_spells.WheelOpen ? 2 : 1;
        var wheel = _wheel;
        if (wheel is null || !GodotObject.IsInstanceValid(wheel) || !wheel.Visible
            || !Engine_UiPointer.TakeLeft() || Engine_UiPointer.Canvas is not Vector2 point)
        {
            return;
        }
        if (Engine_UiTheme.FindByName(wheel, "Adjuster") is Godot.Node3D adjuster)
        {
            foreach (var (name, direction) in new[] { ("HL1", "left"), ("HR1", "right") })
            {
                if (Engine_UiTheme.FindByName(adjuster, name) is Godot.Node3D arrow && arrow.IsVisibleInTree()
                    && Engine_UiPointer.CanvasBounds(arrow) is Rect2 bounds && bounds.Grow(6f).HasPoint(point))
                {
                    Engine_UiSource.Current.PostFrontEndAction("SpellBlade:" + direction);
                    Engine_UiSource.Current.PostFrontEndAction("SpellBlade:release");
                    return;
                }
            }
        }
        int row = Fable2UiSource.Active.GetSpellWheel(player).Row;
        for (int slot = 1; slot <= 5; slot++)
        {
            if (Engine_UiTheme.FindByName(wheel, $"Spell{slot}") is Godot.Node3D spell && spell.IsVisibleInTree()
                && Engine_UiPointer.CanvasBounds(spell) is Rect2 bounds && bounds.HasPoint(point))
            {
                int move = slot - 1 - row;
                for (int i = 0; i < System.Math.Abs(move); i++)
                {
                    Engine_UiSource.Current.PostFrontEndAction(move > 0 ? "SpellBlade:up" : "SpellBlade:down");
                    Engine_UiSource.Current.PostFrontEndAction("SpellBlade:release");
                }
                return;
            }
        }
    }

    /// <summary>A secondary action on the wheel the guest is showing: remove on its
    /// row, or pick from the wheel's cursor.</summary>
    public void WheelSecondary(Engine_UiSpellAssign.SecondaryAction action)
    {
        int player = _spells.WheelOpenPlayerTwo && !_spells.WheelOpen ? 2 : 1;
        var state = Fable2UiSource.Active.GetSpellWheel(player);
        if (action == Engine_UiSpellAssign.SecondaryAction.Remove)
        {
            if (state.Known)
            {
                Engine_UiSpellAssign.RemoveSecondary(player, state.Row);
            }
            return;
        }
        PickSecondary(player, state, _wheelOpenedWills,
            _wheel is not null && GodotObject.IsInstanceValid(_wheel) ? _wheel.CursorWill() : null);
    }

    /// <summary>
    /// Each array holds five rows, and -1 means no will.
    /// </summary>
    private readonly int[] _lastAssigned = Filled(-1);
    private readonly int[] _prevAssigned = Filled(-1); // the row's last DIFFERENT assign
    private readonly int[] _restoring = Filled(-1);    // a restore awaiting its assign echo

    private static int[] Filled(int value)
    {
        var array = new int[5];
        System.Array.Fill(array, value);
        return array;
    }

    private void TrackAssigned()
    {
        if (!_spells.Known) return;
        bool overBook = _wheelWasUp || _bladeWasKnown;
        for (int row = 0; row < _lastAssigned.Length; row++)
        {
            int current = _spells.On(row) ?? -1;
            if (current == _lastAssigned[row])
            {
                continue;
            }
            // A change that matches a pending restore is the echo of our own restore. It clears
            // the restore and the previous will rather than recording the pick as something to
            // return to.
            if (current >= 0 && current == _restoring[row])
            {
                _restoring[row] = -1;
                _prevAssigned[row] = -1;
                _lastAssigned[row] = current;
                continue;
            }
            // A changed row keeps its previous will as the one to restore only when the wheel or
            // blade was up and that previous will was real. Changes made at any other time reset
            // it to -1.
            _prevAssigned[row] = overBook && _lastAssigned[row] >= 0 ? _lastAssigned[row] : -1;
            _lastAssigned[row] = current;
        }
    }

    /// <summary>Each row's displayed will when a surface opens.</summary>
    private int[] OpenedWills()
    {
        var opened = new int[5];
        for (int row = 0; row < opened.Length; row++)
        {
            opened[row] = _spells.On(row) ?? -1;
        }
        return opened;
    }

    /// <summary>One secondary pick from a surface's cursor: the row's opened will is
    /// restored where the pick replaced it.</summary>
    private void PickSecondary(
        int player, Engine_UiModel.SpellWheelState state, int[]? opened, int? cursor,
        bool guestCarousel = false)
    {
        if (!state.Known)
        {
            return;
        }
        int row = state.Row;
        int? onThis = cursor ?? state.WillAt(row, state.CellOf(row));
        int origin = opened is not null && row >= 0 && row < opened.Length ? opened[row] : -1;
        // The cursor may sit on the will the row showed on opening while the row held a different
        // will before that. In that case the earlier will is restored instead, so a pick never
        // restores the opened will onto itself.
        if (onThis is int willNow && willNow == origin && row >= 0 && row < _prevAssigned.Length
            && _prevAssigned[row] >= 0 && _prevAssigned[row] != willNow)
        {
            origin = _prevAssigned[row];
        }
        Engine_UiSpellAssign.ChooseSecondary(player, row, onThis, origin);
        // Nothing is restored when no will was snapped for the row (origin -1) or when the pick
        // already is the origin.
        if (origin >= 0 && onThis is int willAt && willAt != origin)
        {
            _restoring[row] = origin;
            if (guestCarousel)
            {
                var choices = _spells.Choices(row);
                // The carousel is walked by the index difference. With choices [3, 5, 7], origin 7
                // and pick 3, delta is 2, so two right steps are sent. A will missing from the
                // list has index -1, and the direct choose below is used instead.
                int delta = choices.IndexOf(origin) - choices.IndexOf(willAt);
                if (choices.IndexOf(origin) < 0 || choices.IndexOf(willAt) < 0)
                {
                    Engine_UiSpellPicks.Choose(Engine_UiSpellPicks.Game, player, row, origin);
                    return;
                }
                for (int i = 0; i < System.Math.Abs(delta); i++)
                {
                    Engine_UiSource.Current.PostFrontEndAction(delta < 0 ? "SpellBlade:left"
                        : "SpellBlade:right");
                    Engine_UiSource.Current.PostFrontEndAction("SpellBlade:release");
                }
            }
            else
            {
                Engine_UiSpellPicks.Choose(Engine_UiSpellPicks.Game, player, row, origin);
            }
        }
    }

    /// <summary>Drive the spell blade's own guest controls: vertical and horizontal
    /// steps, tab cycling of the secondary option, the secondary pick or removal,
    /// accept and back.</summary>
    public void DriveBlade(Engine_UiSurfaceInput input)
    {
        _vertical ??= PageClock();
        _horizontal ??= PageClock();
        for (int steps = _vertical.Steps(input.Direction, input.Delta); steps > 0; steps--)
        {
            Engine_UiSource.Current.ScreenAction(input.Direction < 0 ? 28u : 29u);
        }
        for (int steps = _horizontal.Steps(input.Horizontal, input.Delta); steps > 0; steps--)
        {
            Engine_UiSource.Current.ScreenAction(input.Horizontal < 0 ? 30u : 31u);
        }
        // When both tabs are pressed, next wins.
        if (input.TabPrev || input.TabNext)
        {
            Engine_UiSpellAssign.StepSecondary(Engine_UiModMenus.MenuPlayer,
                input.TabNext ? 1 : -1);
        }
        var secondary = Engine_UiSpellAssign.SecondaryPressed(input.Flip, input.Equip);
        // Any secondary press takes the frame, so accept and back are not checked. This holds even
        // when the blade state is unknown and nothing is sent.
        if (secondary != Engine_UiSpellAssign.SecondaryAction.None)
        {
            var state = Fable2UiSource.Active.GetSpellBlade();
            int player = Engine_UiModMenus.MenuPlayer;
            // Removal acts on the blade's current row and takes priority over a pick.
            if (state.Known && secondary == Engine_UiSpellAssign.SecondaryAction.Remove)
            {
                Engine_UiSpellAssign.RemoveSecondary(player, state.Row);
                return;
            }
            if (state.Known)
            {
                PickSecondary(player, state, _bladeOpenedWills,
                    _blade is not null && GodotObject.IsInstanceValid(_blade) ? _blade.CursorWill() : null, guestCarousel: true);
                return;
            }
        }
        else if (input.Accept)
        {
            Engine_UiSource.Current.ScreenAction(36u);
        }
        else if (input.Back)
        {
            Engine_UiSource.Current.ScreenAction(37u);
        }
    }
}
