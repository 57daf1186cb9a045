namespace Peldelix.Mods;

public static partial class ModWheel
{
    /// <summary>
    /// Six slots in sectors one to six. Sector seven closes the wheel.
    /// </summary>
    public const int Slots = 6, FirstSector = 1, CloseSector = 7;

    /// <summary>
    /// The sector that a fixed top entry takes.
    /// </summary>
    public const int TopSector = 3;
    /// <summary>
    /// Only SetTop writes Top, and never with null, so once taken the top stays taken.
    /// </summary>
    public static Fixed? Top { get; private set; }
    public static void SetTop(Fixed entry) => Top = entry;
    public static bool TopTaken => Top != null;
    private static readonly Seat[] _seats = [new(), new()];
    /// <summary>
    /// Open and Page report player one's seat.
    /// </summary>
    public static bool Open => _seats[0].Open;
    public static int Page => _seats[0].Page;
    public static bool IsOpen(int player) => SeatOf(player).Open;
    public static int PageOf(int player) => SeatOf(player).Page;
    // Player two has the second seat; every other player number reads player one's.
    private static Seat SeatOf(int player) => _seats[player == 2 ? 1 : 0];

    /// <summary>
    /// The first player whose wheel is open, or 0 when no wheel is open.
    /// </summary>
    public static int OpenPlayer =>
        _seats[0].Open ? 1 : _seats[1].Open ? 2 : 0;

    /// <summary>One player's wheel: whether it is open, its page, and how that player's back key was held.</summary>
    private sealed class Seat
    {
        public bool Open;
        public int Page;
        /// <summary>
        /// The last frame's key state, so only the press edge toggles the wheel.
        /// </summary>
        public bool BackWasDown;
        /// <summary>
        /// Keeps the back key claimed from the press that opened or closed the wheel until the key
        /// is let go, so that same press does not also reach the game.
        /// </summary>
        public bool OwnsBack;
    }

    public sealed record Fixed(string Label, string Icon, Action Choose);

    public static List<ModInput.Action> Entries()
    {
        var entries = new List<ModInput.Action>();
        foreach (ModInput.Action a in ModInput.All)
        {
            if (a.Wheel.Length != 0) entries.Add(a);
        }
        return entries;
    }

    /// <summary>
    /// The slots a page gives to entries. There is one fewer when the top is taken.
    /// </summary>
    public static int FreeSlots(bool topTaken) => topTaken ? Slots - 1 : Slots;

    /// <summary>How many pages the entries fill. Never below one.</summary>
    public static int PageCount(int entries, bool topTaken = false)
    {
        int free = FreeSlots(topTaken);
        // Example: 7 entries with the top free give (7 - 1) / 6 + 1 = 2 pages. With the top taken,
        // 11 entries give (11 - 1) / 5 + 1 = 3 pages. Zero entries still give one page.
        return entries > free ? (entries - 1) / free + 1 : 1;
    }

    /// <summary>
    /// Which entry a sector on a page answers, or -1 when none does. A taken top holds sector three, and the sectors after it move back by one entry.
    /// </summary>
    public static int EntryAt(int page, int sector, int entries, bool topTaken = false)
    {
        // Only sectors one to six can answer, and with the top taken sector three never does.
        if (sector is < FirstSector or >= CloseSector || page < 0 || (topTaken && sector == TopSector)) return -1;
        int rank = sector - FirstSector;
        int skip = topTaken && sector > TopSector ? 1 : 0;
        // Example: top taken, page 1, sector 5 gives 1 * 5 + 4 - 1 = 8. The index is never
        // negative, because the skip applies only from rank three on.
        int index = page * FreeSlots(topTaken) + rank - skip;
        return index >= entries ? -1 : index;
    }

    /// <summary>
    /// Steps a page and wraps at the ends. Returns 0 when there are no pages.
    /// </summary>
    public static int Stepped(int page, int delta, int pages)
    {
        // The double modulo keeps a negative step in range. Page 0, delta -1, 3 pages gives ((-1)
        // % 3 + 3) % 3 = 2.
        return pages <= 0 ? 0 : ((page + delta) % pages + pages) % pages;
    }

    /// <summary>
    /// Follow for player one.
    /// </summary>
    public static bool Follow(bool back, bool inWorld, out bool held)
        => Follow(1, back, inWorld, out held);

    /// <summary>
    /// Follows one player's back key. A fresh press closes that player's open wheel, or opens the closed one when the player is in the world and the wheel has something to offer. Leaving the world closes the wheel. Returns whether the wheel keeps the back key this frame; <paramref name="held"/> tells whether the wheel is open.
    /// </summary>
    public static bool Follow(int player, bool back, bool inWorld, out bool held)
    {
        Seat seat = SeatOf(player);
        bool pressed = back && !seat.BackWasDown;
        seat.BackWasDown = back;
        // Leaving the world closes the wheel, and a press outside the world cannot open it.
        if (!inWorld) Close(player);
        if (pressed)
        {
            if (seat.Open)
            {
                Close(player);
                seat.OwnsBack = true;
            }
            else if (inWorld && Available(player))
            {
                seat.Open = true;
                seat.Page = 0;
                seat.OwnsBack = true;
            }
        }
        else if (!back)
        {
            // Ownership of the key ends only once the key is up.
            seat.OwnsBack = false;
        }
        held = seat.Open;
        return seat.Open || seat.OwnsBack;
    }

    /// <summary>
    /// Choose for player one.
    /// </summary>
    public static void Choose(int sector) => Choose(1, sector);

    /// <summary>
    /// Chooses a sector on one player's open wheel. The close sector closes the wheel. The top sector runs the fixed top entry. Any other sector fires its entry for that player.
    /// </summary>
    public static void Choose(int player, int sector)
    {
        Seat seat = SeatOf(player);
        if (!seat.Open) return;
        if (sector == CloseSector) { Close(player); return; }
        Fixed? top = Top;
        if (top != null && sector == TopSector)
        {
            // The wheel is already shut when the top entry runs.
            Close(player);
            top.Choose();
            return;
        }
        var entries = Entries();
        // Entries are read fresh. A page past the current end answers -1, and nothing fires.
        int index = EntryAt(seat.Page, sector, entries.Count, TopTaken);
        if (index >= 0)
        {
            Close(player);
            ModInput.Fire(entries[index], player);
        }
    }

    /// <summary>
    /// Moves player one's wheel to the next or previous page, wrapping at the ends.
    /// </summary>
    public static void StepPage(int delta) => StepPage(1, delta);

    /// <summary>
    /// Moves one player's wheel to the next or previous page, wrapping at the ends.
    /// </summary>
    public static void StepPage(int player, int delta)
    {
        Seat seat = SeatOf(player);
        // The page count comes from the current entries, so a page beyond a shrunk list wraps back
        // into range.
        seat.Page = Stepped(seat.Page, delta, PageCount(Entries().Count, TopTaken));
    }

    /// <summary>
    /// Closes player one's wheel.
    /// </summary>
    public static void Close() => Close(1);

    /// <summary>
    /// Closes one player's wheel and returns it to its first page.
    /// </summary>
    public static void Close(int player)
    {
        Seat seat = SeatOf(player);
        seat.Open = false;
        seat.Page = 0;
    }

    /// <summary>
    /// Whether a player's wheel may open. It needs something to offer. Player one's wheel also stays shut while the input is keycaps or touch.
    /// </summary>
    private static bool Available(int player)
    {
        // Player two skips the keycap and touch check.
        return (TopTaken || Entries().Count != 0)
            && (player == 2 || !Peldelix.Ui.Engine_UiInputMode.Keycaps && !Peldelix.Ui.Engine_UiInputMode.Touch);
    }
}
