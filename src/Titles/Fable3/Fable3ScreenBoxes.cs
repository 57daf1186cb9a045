using Peldelix.Ui;

namespace Peldelix.Titles.Fable3
{
    // Screen boxes: tracks the box screens as they are shown and wiped.
    public static class Fable3ScreenBoxes
    {
        // How many screens are showing.
        public static int Showing { get; private set; }
        // The sheet on screen: its root name, and the screen behind it (the
        // box a read screen answers).
        public static string ScreenRoot { get; private set; }
        /// <summary>
        /// Zero when the sheet on screen has no governing screen.
        /// </summary>
        public static uint ScreenBox { get; private set; }

        public static string RootOf(string kind) => Fable3ScreenModel.RootOf(kind);

        // Bumped on every show or wipe.
        public static ulong Generation { get; private set; }

        // A screen shown (+1) or finished/wiped (-1) — `box` is the governing
        // screen behind a read screen, zero otherwise.
        public static void Shown(int delta, string root = null, uint box = 0)
        {
            // Clamped so extra wipes never take the count below zero.
            Showing = System.Math.Max(0, Showing + delta);
            if (delta > 0)
            {
                ScreenRoot = root;
                ScreenBox = box;
            }
            else if (Showing == 0 || root == ScreenRoot)
            {
                // A wipe of some other root keeps the current sheet. The sheet is not restored to
                // the one underneath.
                ScreenRoot = null;
                ScreenBox = 0;
            }

            // Bumped even when the clamp leaves Showing unchanged.
            Generation++;
        }
    }
}
