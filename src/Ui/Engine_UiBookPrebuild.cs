/*
 * Chooses which UI books are built ahead of time: only pause and items, and none on Android in
 * low-RAM mode.
 */
using System;

namespace Peldelix.Ui;

public static class Engine_UiBookPrebuild
{
        private static readonly string[] CoreBooks = ["pause", "items"];

        public static Boolean Wants(string name)
        {
                if (Peldelix.Core.Engine_Platform.IsAndroid && Peldelix.Game.AndroidMemoryRelease.LowRamMode) return false;
                return Array.IndexOf(CoreBooks, name) >= 0;
        }
}
