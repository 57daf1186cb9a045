using System;
using System.Collections.Generic;
using System.Globalization;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

// The message and query boxes that are on the screen now.
public static class Engine_UiDisplayBoxes
{
    // The kinds of box the launcher keeps track of.
    public const int Message = 0;
    /// <summary>
    /// Query is the only kind whose vtable Sweep compares against this value; Intermission,
    /// Acceptance and Button below have none, so only Closed or Clear removes them.
    /// </summary>
    public const int Query = 2;
    public const int Adjuster = 3;
    public const int Quest = 4;
    public const int Intermission = 5;
    public const int Acceptance = 6;
    public const int Button = 7;
    public const int AcceptHold = 8;

    // The vtable a live box of each kind carries.  A kind without one is never swept.
    public static uint VtableOf(int kind) => kind switch
    {
        Message => 0x820AE668,
        Query => 0x820AE688,
        Adjuster => 0x820AE6A8,
        Quest => 0x820AE6C8,
        AcceptHold => 0x820EBF1C,
        _ => 0,
    };

    // Which bank of boxes a kind holds.
    public static int QueueOf(int kind) => kind is Intermission or Acceptance or Button or AcceptHold ? 1 : 0;

    // The boxes are in the order they were asked for: the last one is the one that
    // covers the others.
    public static ulong Generation { get; private set; }
    /// <summary>
    /// Every change to the open boxes or the menu bumps Generation by one, so a reader can compare
    /// it with the last value seen to tell whether anything moved.
    /// </summary>
    public static IReadOnlyList<Engine_UiStatedBoxes.Box> Open => _open;
    static readonly List<Engine_UiStatedBoxes.Box> _open = new();

    /// <summary>
    /// Each property reads the live state on every access; nothing is copied when it is read.
    /// </summary>
    public static readonly Engine_UiStatedBoxes Statements = new Stated();
    sealed class Stated : Engine_UiStatedBoxes
    {
        public override Box Showing => Engine_UiDisplayBoxes.Showing;
        public override Box ShowingQuery => ShowingOf(Query);
        public override Box ShowingAdjuster => ShowingOf(Adjuster);
        public override MenuBox Menu => Engine_UiDisplayBoxes.Menu;
    }

    // The topmost box of a queue; the screen queue wins over the other one.
    public static Engine_UiStatedBoxes.Box ShowingIn(int queue)
    {
        // The scan runs from the end, so the most recently opened box of the queue wins.
        for (int i = _open.Count - 1; i >= 0; i--)
            if (QueueOf(_open[i].Kind) == queue) return _open[i];
        return null;
    }
    /// <summary>
    /// A queue-0 box hides every queue-1 box, even one opened after it.
    /// </summary>
    public static Engine_UiStatedBoxes.Box Showing => ShowingIn(0) ?? ShowingIn(1);

    // The box of the kind that is asked for, when one is the one shown.
    public static Engine_UiStatedBoxes.Box ShowingOf(int kind)
    {
        // Only the top box of the kind's queue counts: a Query under a later Message gives null.
        var b = ShowingIn(QueueOf(kind));
        return b != null && b.Kind == kind ? b : null;
    }

    // Asking for a box always opens one, even when one is already showing.
    public static Engine_UiStatedBoxes.Box Opened(uint address, int kind, string name, string body,
                             IReadOnlyList<string> fields)
    {
        // Reopening an address replaces its old box and moves it to the top, so an address is
        // never open twice.
        _open.RemoveAll(b => b.Address == address);
        var box = new Engine_UiStatedBoxes.Box(address, kind, name, body, fields)
        {
            Adjuster = kind == Adjuster ? AdjusterFrom(fields) : null,
        };
        _open.Add(box);
        ++Generation;
        return box;
    }

    // The three numbers and the movement flags the script carries on the opening, in the
    // order the script writes them.
    static Engine_UiGuiBoxes.AdjusterState AdjusterFrom(IReadOnlyList<string> fields)
    {
        // A field that is missing or is not an invariant-culture integer reads as 0.
        int At(int index) =>
            index < fields.Count
            && int.TryParse(fields[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        // Bits 0 and 1 of field 4 give a value from 0 to 3, and bit 2 gives the flag. For example,
        // flags 6 gives 2 and true.
        var flags = At(4);
        return new(At(1), At(2), At(3), flags & 3, (flags & 4) != 0) { Value = At(0) };
    }

    /// <summary>
    /// An unknown address returns false and leaves Generation as it is.
    /// </summary>
    public static bool Closed(uint address)
    {
        if (_open.RemoveAll(b => b.Address == address) == 0) return false;
        ++Generation;
        return true;
    }

    // The probe returns what a box's memory holds now, and a box whose vtable has gone
    // or which no longer reads as open is dropped; a box whose memory will not answer
    // is kept.  Returns the number dropped.
    public static int Sweep(Func<uint, (uint Vtable, bool Closed)?> probe)
    {
        int swept = 0;
        // The loop walks backwards so that RemoveAt does not shift an entry it has not checked
        // yet.
        for (int i = _open.Count - 1; i >= 0; i--)
        {
            var box = _open[i];
            var expected = VtableOf(box.Kind);
            if (expected == 0) continue;
            // A null probe result means the memory did not answer, so the box stays.
            if (probe(box.Address) is { } now && (now.Vtable != expected || !now.Closed))
            {
                _open.RemoveAt(i);
                swept++;
            }
        }
        // Generation moves once per sweep, and only when a box was dropped.
        if (swept > 0) ++Generation;
        return swept;
    }

    // The menu is its own thing: it opens and closes like the boxes, so Opened/Closed
    // do not cover it.
    public static Engine_UiStatedBoxes.MenuBox Menu { get; private set; }

    /// <summary>
    /// A menu that is not a card, or that sits at another address, starts with no gamer name.
    /// </summary>
    public static void MenuOpened(uint address, Engine_UiGuiBoxes.MenuBoxModel model, bool card)
    {
        var menu = new Engine_UiStatedBoxes.MenuBox(address, model, card);
        // A card that is shown again keeps the gamer name it already had.
        if (card && Menu is { } previous && previous.Address == address) menu = menu with { GamerName = previous.GamerName };
        // Opening always replaces the previous menu; there is only ever one.
        Menu = menu;
        ++Generation;
    }

    // The gamer tag behind a card, once the network has it.
    public static void GamerCardNamed(uint address, string name)
    {
        var menu = Menu;
        // A name that arrives after its card has closed or been replaced is dropped.
        if (menu == null || menu.Address != address) return;
        // The menu is replaced, not changed in place, so a reference taken earlier keeps the old
        // name.
        Menu = menu with { GamerName = name };
        ++Generation;
    }

    public static void MenuClosed(uint address)
    {
        var menu = Menu;
        // Address 0 closes whatever menu is open.
        if (menu == null || address != 0 && menu.Address != address) return;
        Menu = null;
        ++Generation;
    }

    // A row is shown with its label, or skipped when it starts with '-'.
    public static (string Label, bool Shown)? Row(string row)
    {
        // An empty row gives null. A lone "+" or "-" gives an empty label.
        if (row.Length == 0) return null;
        return row[0] switch
        {
            '+' => (row[1..], true),
            '-' => (row[1..], false),
            _ => (row, true),
        };
    }

    /// <summary>
    /// Generation moves even when nothing was open.
    /// </summary>
    public static void Clear()
    {
        _open.Clear();
        Menu = null;
        ++Generation;
    }
}
