/*
 * Immutable records hold snapshots of game page state, for the bridge's other members to read: the
 * co-op screen, inventory entries, guest options and live minimap data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Godot;

namespace Peldelix.Titles.Fable2;
public static partial class Fable2Bridge
{
    /// <summary>
    /// Holds each side's focus and acceptance flags, plus a save picker whose entries pair a name
    /// with a directory flag.
    /// </summary>
    public readonly record struct CoopScreenState(
        int LeftFocus,
        bool LeftAccepted,
        int RightFocus,
        bool RightAccepted,
        bool PickerOpen,
        int PickerCursor,
        IReadOnlyList<(string Name, bool Directory)> Saves,
        bool Closing);

    public readonly record struct InventoryRecord(
        uint RecordId,
        int Count,
        int Category,
        bool Viewed,
        uint Item = 0);

    public readonly record struct GuestOptionsPage(
        bool Known,
        int Cursor,
        int[] Indices,
        float[] Values)
    {
        /// <summary>
        /// Default for an unread page: Known is false, the cursor is -1 and both arrays are empty.
        /// </summary>
        public static readonly GuestOptionsPage None = new(false, -1, [], []);
    }

    public readonly record struct MinimapLive(
        uint LevelKey,
        int MinX,
        int MinY,
        int MaxX,
        int MaxY,
        uint Dog,
        bool HasTrailTarget,
        Vector3 TrailTarget,
        bool PrimaryQuestHere,
        uint Hero,
        uint[] Merchants)
    {
        /// <summary>
        /// Known when a level key is set or the X bounds have width; a zero key with MinX and MaxX
        /// both 0 reads as unknown.
        /// </summary>
        public bool Known => LevelKey != 0 || MaxX != MinX;

        // The larger side of the bounds.
        public float Extent => Math.Max(MaxX - MinX, MaxY - MinY);
    }
}
