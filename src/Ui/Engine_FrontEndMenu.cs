using System.Collections.Generic;
using System.Linq;
using Peldelix.Core;

namespace Peldelix.Ui
{
    /// <summary>
    /// The headless state of the expandable main menu. It keeps the menu as a tree and offers the
    /// actions the visual host needs: row navigation, expand/collapse, and activation.
    ///
    /// Rendering belongs to the host layer. This type owns the behavior of the list: expansion, the
    /// repeat clock and row availability. Instead of drawing anything, activation returns the command
    /// token the host is to run.
    /// </summary>
    public sealed class Engine_FrontEndMenu
    {
        /// <summary>The repeat delay before a held direction starts repeating (double).</summary>
        public const double FirstNavigateInterval = 0.25;

        /// <summary>The interval between steps of a held direction once it repeats (double).</summary>
        public const double SubsequentNavigateInterval = 0.14;
        public const double MinimumNavigateInterval = 0.2;
        public const int InputIntervalClamp = 10;

        /// <summary>The release and push thresholds of the thumbstick (double).</summary>
        public const double ThumbstickReleaseThreshold = 0.65;
        public const double ThumbstickPushThreshold = 0.7;

        /// <summary>The command that quits to the desktop (string).</summary>
        public const string QuitToDesktopCommand = "QuitToDesktop";

        /// <summary>The root item's children: the top-level rows.</summary>
        private List<Engine_UiExpandableMenu.Item> _roots => Model.MenuRoot.Children;

        /// <summary>The top-level rows.</summary>
        public IReadOnlyList<Engine_UiExpandableMenu.Item> Roots => _roots;

        /// <summary>The rows shown, in column order; the highlight indexes into it.</summary>
        public IReadOnlyList<Engine_UiExpandableMenu.Item> Visible => Model.Visible;

        /// <summary>The highlighted row's index, or -1 when nothing is highlighted.</summary>
        public int HighlightIndex => Model.CurrentHighlightIdx - 1;

        /// <summary>The highlighted row, or null.</summary>
        public Engine_UiExpandableMenu.Item Highlighted
        {
            get
            {
                int index = HighlightIndex;
                // The index is range-checked because the visible list can be shorter than the
                // model's highlight.
                return index >= 0 && index < Visible.Count ? Visible[index] : null;
            }
        }

        /// <summary>True while a highlighted, enabled row can be chosen (bool).</summary>
        public bool CanActivate
        {
            get
            {
                // While the model animates nothing can be chosen, so Activate returns null.
                if (Model.Animating) return false;
                Engine_UiExpandableMenu.Item item = Highlighted;
                return item is not null && !item.IsGhosted;
            }
        }

        /// <summary>True while the highlighted row sits below a top-level item that could collapse (bool).</summary>
        public bool CanCollapse
        {
            get
            {
                Engine_UiExpandableMenu.Item highlighted = Highlighted;
                Engine_UiExpandableMenu.Item owner = highlighted?.Parent;
                // The object cast makes this a reference comparison. Add gives every top-level row
                // MenuRoot as its parent, so only a child row can collapse.
                return owner is not null && (object)owner != Model.MenuRoot;
            }
        }

        /// <summary>The one top-level entry currently expanded, if any (nullable Engine_UiExpandableMenu.Item).</summary>
        public Engine_UiExpandableMenu.Item Expanded
        {
            get
            {
                foreach (Engine_UiExpandableMenu.Item item in _roots)
                {
                    // Only an open top-level entry that has children counts, and the first one
                    // found wins.
                    if (item.IsOpen && item.Children.Count > 0) return item;
                }

                return null;
            }
        }

        /// <summary>
        /// The warning tag of an activation the host must not complete, or null. It is set from the
        /// refusal Engine_TitleGame.FrontEndOpenGuard returns; TakeWarning clears the tag once it has been
        /// shown, so one refusal warns once (string or null).
        /// </summary>
        public string Warning { get; private set; }

        /// <summary>Raise a warning tag (string).</summary>
        public void RaiseWarning(string tag) => Warning = tag;

        /// <summary>Hand the warning to its one showing and forget it (string or null).</summary>
        public string TakeWarning()
        {
            string tag = Warning;
            // Clearing the tag on read makes one refusal warn once.
            Warning = null;
            return tag;
        }

        /// <summary>
        /// Add a top-level entry with any children already in place; the rebuild restacks the column.
        /// </summary>
        public void Add(Engine_UiExpandableMenu.Item item)
        {
            item.Parent = Model.MenuRoot;
            _roots.Add(item);
            // Only direct children are re-parented. Deeper rows keep the Parent they already have.
            foreach (Engine_UiExpandableMenu.Item child in item.Children)
            {
                child.Parent = item;
            }

            Rebuild();
        }

        /// <summary>
        /// Drop every entry.
        /// </summary>
        public void Clear() => Model.Clear();

        /// <summary>
        /// Lay the column out again, keeping the highlight.
        /// </summary>
        public void Relayout() => Rebuild();

        /// <summary>
        /// Relayout and keep the highlight: the visible list may have changed underneath it, so it is put
        /// back on the row it pointed at before. Every list mutation goes through this so what is
        /// highlighted never silently becomes a different row.
        /// </summary>
        private void Rebuild()
        {
            // The row is read before the layout is redone, because afterwards Highlighted would
            // index the new list.
            Engine_UiExpandableMenu.Item keep = Highlighted;
            Model.DirtyLayout();
            Ghost();
            // With nothing highlighted there is no row to restore, so the highlight stays where
            // the model put it.
            if (keep is null) return;
            int index = Model.VisibleIndexOf(keep);
            // Model rows count from 1, so model row i + 1 is Visible[i]. An index below 1 from
            // VisibleIndexOf puts the highlight on row 1, which is Visible[0].
            Model.Highlight(index >= 1 ? index : 1);
        }

        /// <summary>Recompute which rows are ghosted.</summary>
        private void Ghost() => Model.UpdateAllGhosting();

        /// <summary>
        /// Take the navigation steps a held direction is owed this frame.
        /// </summary>
        /// <param name="direction">-1 up, 1 down.</param>
        /// <param name="delta">Frame time in seconds.</param>
        /// <returns>The number of steps taken.</returns>
        public int Navigate(int direction, double delta)
        {
            int steps = Repeat(direction, delta);
            // The clock may owe zero or several steps in one frame, and each step is one row move.
            for (int i = 0; i < steps; i++)
            {
                Move(direction);
            }

            return steps;
        }

        /// <summary>How many repeats a held direction owes this frame, clock primed to the menu's tempo (int).</summary>
        public int Repeat(int direction, double delta)
        {
            // The intervals are set on every call, so the clock always runs at the menu's tempo:
            // 0.25 s before the first repeat, then 0.14 s per step.
            _clock.FirstInterval = FirstNavigateInterval;
            _clock.SubsequentInterval = SubsequentNavigateInterval;
            return _clock.Steps(direction, delta);
        }

        private void Move(int direction)
        {
            // Only the sign counts, and 0 moves nothing.
            if (direction < 0)
            {
                Model.ScrollUp();
            }
            else if (direction > 0)
            {
                Model.ScrollDown();
            }
        }

        /// <summary>
        /// Act on the highlighted row: a parent with children expands, a menu-opening entry reports its target screen, a
        /// host-only entry yields its command, and anything else yields its command (or, with none, its
        /// name). Null while the cursor is frozen behind an animation or on nothing.
        /// </summary>
        public string Activate() => Activate(out _);

        /// <summary>
        /// <see cref="Activate()"/>, which also names the screen a menu-opening entry wants, unless the
        /// title's guard refuses it.
        /// </summary>
        public string Activate(out string screenToOpen)
        {
            screenToOpen = null;
            if (!CanActivate || (Highlighted is not { } item)) return null;

            if (item.Children.Count > 0)
            {
                // When Select has no value, no rebuild runs. A parent yields no command either
                // way.
                if (!Model.Select().HasValue) return null;
                // The rebuild puts the highlight back on the parent row if the visible list
                // shifted under it.
                Rebuild();
                return null;
            }

            if (item.Opens != null)
            {
                (bool refused, string warning) = Engine_TitleGame.Active.FrontEndOpenGuard(this, item);
                // A refusal replaces any pending tag. A tag from an earlier refusal that
                // TakeWarning has not yet taken also blocks this open.
                if (refused) Warning = warning;

                // While a warning is pending the screen is not opened; the host shows the warning instead.
                if (Warning is null) screenToOpen = item.Opens;
                // A menu-opening entry never returns a command. Its screen comes only through
                // screenToOpen.
                return null;
            }

            if (item.HostOnly)
            {
                // A host-only entry returns its command even when that is null, with no fallback
                // to the name.
                return item.Command;
            }

            return item.Command ?? item.Name;
        }

        /// <summary>Close the open column (bool).</summary>
        public bool Back() => Model.CloseParent();

        /// <summary>Put the highlight on the named row, if it is listed (string).</summary>
        public void Highlight(string name)
        {
            // The first row with the name wins. An unlisted name leaves the highlight as it was.
            for (int i = 0; i < Visible.Count; i++)
            {
                if (Visible[i].Name != name) continue;
                Model.Highlight(i + 1);
                return;
            }
        }

        /// <summary>Include or exclude a row by availability, rebuilding only when something changed (bool).</summary>
        public bool SetAvailable(string name, bool available)
        {
            Engine_UiExpandableMenu.Item item = Find(name);
            // An unknown name or an unchanged value returns false without a rebuild.
            if (item is null || item.Available == available) return false;
            item.Available = available;
            Rebuild();
            return true;
        }

        /// <summary>Gray out or re-enable a row, rebuilding only when something changed (bool).</summary>
        public bool SetGhosted(string name, bool ghosted)
        {
            Engine_UiExpandableMenu.Item item = Find(name);
            if (item is null || item.Ghosted == ghosted) return false;
            item.Ghosted = ghosted;
            // The rebuild also reruns the model's ghosting pass after this change.
            Rebuild();
            return true;
        }

        /// <summary>
        /// Find a row by name (Engine_UiExpandableMenu.Item or null).
        /// </summary>
        public Engine_UiExpandableMenu.Item Find(string name) => Model.Find(name);

        /// <summary>
        /// Underlying item-tree model; the menu forwards its list and navigation state to it.
        /// </summary>
        public Engine_UiExpandableMenu Model { get; } = new Engine_UiExpandableMenu();

        /// <summary>The timing state for held-direction navigation repeats (Engine_UiNavigationClock).</summary>
        private readonly Engine_UiNavigationClock _clock = new Engine_UiNavigationClock();

        /// <summary>The save state the host keeps current (Engine_UiModel.SaveState).</summary>
        public Engine_UiModel.SaveState Saves { get; set; } = new Engine_UiModel.SaveState(false, -1, 0);
    }
}
