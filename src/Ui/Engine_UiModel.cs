using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Godot;

namespace Peldelix.Ui;

public static class Engine_UiModel
{
    // --- objects, as Engine.gui layouts use them --------------------------

    /// <summary>What a staged `GuiManager` argument holds.</summary>
    public enum GuiNativeArgumentKind : byte
    {
        /// <summary>
        /// None is 0, so a default argument reads as no argument, and Boolean answers false for it.
        /// </summary>
        None = 0,
        Number = 1,
        Boolean = 2,
        String = 3,
        Other = 4,
        Table = 5,
    }

    /// <summary>One argument to a staged `GuiManager` method. The script
    /// language has numbers, strings, 0/1 flags and a few other things,
    /// so a field read of the wrong kind answers the fallback instead of
    /// reading text as something it is not.</summary>
    public readonly record struct GuiNativeArgument(
        GuiNativeArgumentKind Kind,
        string                Text,
        IReadOnlyDictionary<string, GuiNativeArgument>? Fields = null)
    {
        /// <summary>Conversion mode for named argument fields.</summary>
        public GuiNativeArgument Field(string name)
            => Fields != null && Fields.TryGetValue(name, out GuiNativeArgument field)
                ? field : new GuiNativeArgument(GuiNativeArgumentKind.None, string.Empty, null);
        /// <summary>Conversion mode for named argument fields.</summary>
        public bool FieldBoolean(string name, bool fallback)
            => Fields != null && Fields.TryGetValue(name, out GuiNativeArgument field)
               && field.Kind == GuiNativeArgumentKind.Boolean
                ? field.Text == "1" : fallback;
        /// <summary>Conversion mode for named argument fields.</summary>
        public string FieldText(string name, string fallback)
            => Fields != null && Fields.TryGetValue(name, out GuiNativeArgument field)
               && field.Kind == GuiNativeArgumentKind.String && field.Text.Length > 0
                ? field.Text : fallback;
        /// <summary>Conversion mode for named argument fields.</summary>
        public float FieldNumber(string name, float fallback)
            => Fields != null && Fields.TryGetValue(name, out GuiNativeArgument field)
               && field.Kind == GuiNativeArgumentKind.Number
                ? field.Number : fallback;
        /// <summary>0 when the script passed nothing numeric -- a caller
        /// asking for a number is asking a number.</summary>
        public float Number => Kind == GuiNativeArgumentKind.Number
            && float.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : 0.0f;
        /// <summary>A 0/1 flag reads as its value; no argument is false and
        /// any other kind of argument is true.</summary>
        public bool Boolean => Kind switch
        {
            GuiNativeArgumentKind.None => false,
            GuiNativeArgumentKind.Boolean => Text == "1",
            _ => true,
        };
    }

    /// <summary>A staged `GuiManager` call with its arguments already read.
    /// Arguments are never repeated strings: `Argument(i)` is a number, flag,
    /// string, table, or no argument at all.</summary>
    public readonly record struct GuiNativeCall(
        string Name,
        IReadOnlyList<GuiNativeArgument> Arguments)
    {
        /// <summary>The `index`th argument, or `None` when the composer
        /// passed fewer than that -- menu code leaves trailing arguments
        /// off and expects them read as nil.</summary>
        public GuiNativeArgument Argument(int index)
            => Arguments != null && index >= 0 && index < Arguments.Count
                ? Arguments[index] : new GuiNativeArgument(GuiNativeArgumentKind.None, string.Empty, null);
    }

    public readonly record struct MenuChunk(
        uint Presentation,
        string Chunk,
        IReadOnlyDictionary<string, string> Staged)
    {
        /// <summary>The method a chunk calls, e.g.
        /// `"Menu:MenuStartGame(50000, backToTitle, '')"` -> `MenuStartGame`.
        /// A chunk with nothing but `Presentation:dispatchEvent(n)`
        /// answers "dispatchEvent".</summary>
        public string Method
        {
            get
            {
                // The first colon decides, so a colon inside the arguments never moves the method.
                // A chunk with no colon answers an empty method.
                int colon = Chunk.IndexOf(':');
                if (colon < 0) return string.Empty;
                // The search for the parenthesis starts at the colon, so a '(' before the colon is
                // never used. With no '(' at all, everything after the colon is the method.
                int paren = Chunk.IndexOf('(', colon);
                return paren >= 0 ? Chunk[(colon + 1)..paren].Trim() : Chunk[(colon + 1)..].Trim();
            }
        }

        /// <summary>The text between the chunk's outer parentheses, trimmed
        /// and unquoted: the chunk
        /// `MiscUIScripts:doShowModal('OptionsModal.lua')` answers
        /// `OptionsModal.lua`.</summary>
        public string Inline
        {
            get
            {
                // The first '(' and the last ')' bound the text, so nested calls stay whole:
                // "f(g(1))" answers "g(1)". Only quotes and spaces at the two ends are stripped,
                // so "'a', 'b'" answers "a', 'b".
                int open = Chunk.IndexOf('(');
                int close = Chunk.LastIndexOf(')');
                return open >= 0 && close > open
                    ? Chunk[(open + 1)..close].Trim().Trim('\'', ' ')
                    : string.Empty;
            }
        }

        /// <summary>One staged attribute by its name; <c>string.Empty</c>
        /// when the composer did not declare it.</summary>
        public string Attribute(string name)
            => Staged != null && Staged.TryGetValue(name, out string value) ? value : string.Empty;
        /// <summary>
        /// A missing or unparsable attribute reads as 0, the same as a declared zero. Invariant
        /// culture makes "1.5" parse the same under any locale.
        /// </summary>
        public float Number(string name)
            => float.TryParse(Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : 0.0f;
    }

    public readonly record struct LiveAttribute(uint RawValue, bool Present)
    {
        /// <summary>
        /// Reinterprets the 32 raw bits as an IEEE single, so 0x3F800000 reads as 1.0f. It does not
        /// look at Present, so an absent attribute reads as 0.0f.
        /// </summary>
        public float AsFloat => BitConverter.UInt32BitsToSingle(RawValue);
    }

    public readonly record struct PauseState(
        uint ScreenId,
        uint ModalId,
        uint ModalMode,
        uint CurrentTab)
    {
        // Modal modes: 1 = NORMAL, 2 = MESSAGEBOX, 3 = QUERYBOX,
        // 5 = ADJUSTER. Screen id 0 is the root page.
        //
        // "Down" is the root page with nothing over it.
        public bool RootActive   => ScreenId == 0 && ModalMode == 1;
        /// <summary>The mode is what names the box that is up.</summary>
        public bool QueryBoxUp   => ModalMode == 3;
        public bool MessageBoxUp => ModalMode == 2;
        public bool AdjusterUp   => ModalMode == 5;
        /// <summary>
        /// Any mode other than 1 counts as a modal being up, including 0 and modes not listed
        /// above.
        /// </summary>
        public bool ModalUp      => ModalMode != 1;
    }

    /// <summary>A message or menu box: its rows, the selection, whether it
    /// can be cancelled and which rows are enabled, one bit per row.</summary>
    public readonly record struct MenuBoxState(
        int  Count,
        int  Selected,
        bool Cancelable,
        bool Cancelled,
        uint EnabledMask,
        bool GamerCard = false)
    {
        /// <summary>
        /// A row counts as enabled only when it lies inside Count and its bit is set; with
        /// EnabledMask 0b1010, rows 1 and 3 are enabled and row 0 is not. Rows at or past Count are
        /// disabled whatever the mask holds.
        /// </summary>
        public bool IsEnabled(int index)
            => index >= 0 && index < Count && (EnabledMask & (1u << index)) != 0;
    }

    /// <summary>A marker on the map, by its token and world position.</summary>
    public readonly record struct MapMarker(
        string Token,
        float  X,
        float  Y,
        float  Z);

    public readonly record struct MenuRow(
        string Name,
        string Parent,
        uint   Id,
        int    EventType,
        int    Rating,
        string Label)
    {
        /// <summary>
        /// The match on "Root" is ordinal and case-sensitive, so "root" is not a root row. An empty
        /// parent also counts as root.
        /// </summary>
        public bool IsRoot => Parent.Length == 0 || string.Equals(Parent, "Root", StringComparison.Ordinal);
    }

    /// <summary>One presentation's fade-to-colour. Only the alpha decides
    /// whether the fade covers the screen.</summary>
    public readonly record struct ScreenFade(
        uint  Object,
        Color Colour,
        float Progress,
        bool  Locked)
    {
        /// <summary>Whether the address was readable at all. A failed read
        /// withdraws, never asserts "no fade".</summary>
        public bool Known => Object != 0;
        /// <summary>A fade is in effect, by what the curve says rather
        /// than by a flag nothing writes.</summary>
        public bool Covers => Colour.A > 0.0f;
    }

    /// <summary>Slot->spell assignment and offers: 5 slots, 8 spell ids.
    /// <c>Offered[slot]</c> is the slot's bitmask of offered spells.</summary>
    public readonly record struct SpellAssignState(
        uint  Manager,
        int[] Assigned,
        uint[] Offered,
        int AbilitiesMode,
        bool WheelOpen,
        bool WheelOpenPlayerTwo)
    {
        /// <summary>
        /// Offers and Choices only look at spell bits 0 to 7 of each offered mask.
        /// </summary>
        public const int Slots = 5;
        public const int Spells = 8;
        /// <summary>Live-read: the manager is reachable.</summary>
        public bool Known => Manager != 0;
        /// <summary>The slot's assigned spell index, or <c>null</c> when
        /// unknown/unset.</summary>
        public int? On(int slot)
            => Assigned != null && slot >= 0 && slot < Assigned.Length && Assigned[slot] >= 0
               ? Assigned[slot] : (int?)null;
        /// <summary>Whether the slot offers the given spell id: bit
        /// <c>spell</c> of <c>Offered[slot]</c>.</summary>
        public bool Offers(int slot, int spell)
            => Offered != null && slot >= 0 && slot < Offered.Length
               && spell >= 0 && spell < Spells && (Offered[slot] & (1u << spell)) != 0;

        /// <summary>The offered spell ids for a slot, ascending.</summary>
        public System.Collections.Generic.List<int> Choices(int slot)
        {
            List<int> list = new();
            // Spells come out in ascending order, so a mask of 0b0101 gives [0, 2].
            for (int spell = 0; spell < Spells; spell++)
                if (Offers(slot, spell)) { list.Add(spell); }
            return list;
        }
        /// <summary>Whether any slot offers a spell at all.</summary>
        public bool Any
        {
            get
            {
                // Any nonzero mask counts. A null Offered answers false.
                foreach (uint m in Offered ?? System.Array.Empty<uint>()) if (m != 0) return true;
                return false;
            }
        }
    }

    /// <summary>The spell wheel widget: the current row, each row's cell
    /// count and selected cell, and each row's list of values.</summary>
    public readonly record struct SpellWheelState(
        uint   Widget,
        int    Row,
        int    MaxRow,
        int[]  Counts,
        int[]  Cells,
        int[][] Lists)
    {
        /// <summary>
        /// A zero widget address means the widget was not read. CellOf and WillAt then answer -1 or
        /// null without touching the arrays.
        /// </summary>
        public bool Known => Widget != 0;
        /// <summary>
        /// Answers -1 when the widget is unread, the row is out of range or the row has no cells.
        /// Otherwise the selected cell is clamped into the row, so a cell of 7 in a five-cell row
        /// reads as 4 and a negative cell reads as 0.
        /// </summary>
        public int CellOf(int row)
        => Known && row >= 0 && row < Counts.Length && Counts[row] > 0 ? Math.Clamp(Cells[row], 0, Counts[row] - 1) : -1;
        /// <summary>The value at a row's cell, or <c>null</c> when out of range.</summary>
        public int? WillAt(int row, int cell)
            => Known && row >= 0 && row < Lists.Length && cell >= 0 && cell < Lists[row].Length
               ? Lists[row][cell] : (int?)null;
    }

    /// <summary>
    /// Save-command UI state.
    /// </summary>
    public readonly record struct SaveState(
        bool SignedIn,
        int  Count,
        int  Limit)
    {
        /// <summary>
        /// A negative Count marks the saves as unread.
        /// </summary>
        public bool Known     => Count >= 0;
        /// <summary>
        /// Count &gt; 0 already implies Known, so this needs no separate Known check.
        /// </summary>
        public bool CanLoad   => SignedIn && Count > 0;
        /// <summary>
        /// A Limit of 0 or less means there is no limit. With Count 10 and Limit 10 the limit is
        /// reached.
        /// </summary>
        public bool AtSaveLimit => Known && Limit > 0 && Count >= Limit;
    }

    // --- languages, and the act of switching -------------------------------

    public readonly record struct Language(
        int    Index,
        string Name,
        bool   IsCurrent);

    // --- the front end itself ------------------------------------------

    public enum FrontEndScreen
    {
        /// <summary>
        /// None is 0, so a default FrontEndScreen is None.
        /// </summary>
        None = 0,
        Title = 1,
        MainMenu = 2,
        /// <summary>The front-end loop runs with no screen active.</summary>
        Looping = 3,
        Unknown = 4,
    }

    public readonly record struct FrontEndModel(
        bool SignedIn,
        uint UserIndex,
        uint LanguageCount,
        uint LanguageIndex,
        bool HasNewDownloadableContent,
        bool MenuIsUp,
        uint MenuState,
        uint TitleState,
        bool CanPressA,
        uint LoadCardCursor,
        uint EnumeratedSaves)
    {
        /// <summary>
        /// HasSaves looks only at whether the enumerated count is nonzero.
        /// </summary>
        public bool HasSaves => EnumeratedSaves != 0;
        /// <summary>
        /// The language entry appears only when two or more languages are available.
        /// </summary>
        public bool HasLanguageEntry => LanguageCount > 1;
    }

    /// <summary>One resident presentation: its address, the root it answers
    /// to, the loaded layout's name, its state flag word and its active
    /// elements.</summary>
    public readonly record struct Presentation(
        uint Address,
        uint Root,
        string Name,
        uint State,
        uint ActiveElements)
    {
        /// <summary>State bit 0 set, neither frozen nor suppressed, and a
        /// root present: the presentation is shown.</summary>
        public bool IsShowing => (State & 0x1) != 0 && (State & 0x2) == 0 && (State & 0x4) == 0 && Root != 0;
        /// <summary>State bit 1: input is gated off.</summary>
        public bool IsFrozen => (State & 0x2) != 0;
        /// <summary>State bit 2: rendering is gated off.</summary>
        public bool IsSuppressed => (State & 0x4) != 0;
        /// <summary>Whether the layout name ends with the given file name,
        /// ignoring case; the names carry a leading path.</summary>
        public bool Is(string fileName)
            => Name.EndsWith(fileName, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// None is 31 rather than 0, so default(InGameScreen) is PauseMenu, not None.
    /// </summary>
    public enum InGameScreen
    {
        PauseMenu = 0,
        PhotoMode = 1,
        None = 31,
    }

    /// <summary>The in-game screen currently up, and the owned counts by id.</summary>
    public readonly record struct InGameScreens(
        InGameScreen Current,
        IReadOnlyDictionary<uint, int> Owned)
    {}

    public readonly record struct AchievementUnlock(
        uint UserIndex,
        uint AchievementId,
        ulong Sequence);
}
