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
    public readonly partial struct CoopSessionWords : IEquatable<CoopSessionWords>
    {
        public static bool operator ==(CoopSessionWords left, CoopSessionWords right) => left.Equals(right);

        public static bool operator !=(CoopSessionWords left, CoopSessionWords right) => !(left == right);

        public override int GetHashCode()
        {
            // Every field compared in Equals must also be mixed in here, so equal values always
            // hash alike; the multiply is meant to wrap around on overflow.
            int hash = fcr.GetHashCode();
            hash = hash * -1521134295 + fcs.GetHashCode();
            hash = hash * -1521134295 + fct.GetHashCode();
            hash = hash * -1521134295 + fcu.GetHashCode();
            hash = hash * -1521134295 + fcv.GetHashCode();
            hash = hash * -1521134295 + fcw.GetHashCode();
            hash = hash * -1521134295 + fcx.GetHashCode();
            hash = hash * -1521134295 + fcy.GetHashCode();
            hash = hash * -1521134295 + fcz.GetHashCode();
            hash = hash * -1521134295 + fda.GetHashCode();
            hash = hash * -1521134295 + fdb.GetHashCode();
            hash = hash * -1521134295 + fdc.GetHashCode();
            return hash;
        }

        public override bool Equals(object obj) => obj is CoopSessionWords other && Equals(other);

        /// <summary>
        /// Compares all twelve fields, the same set GetHashCode combines.
        /// </summary>
        public bool Equals(CoopSessionWords other) =>
            fcr == other.fcr
            && fcs == other.fcs
            && fct == other.fct
            && fcu == other.fcu
            && fcv == other.fcv
            && fcw == other.fcw
            && fcx == other.fcx
            && fcy == other.fcy
            && fcz == other.fcz
            && fda == other.fda
            && fdb == other.fdb
            && fdc == other.fdc;

        public void Deconstruct(
            out bool ManagerPresent,
            out bool Session,
            out bool Host,
            out bool Client,
            out bool Lost,
            out bool ClientJoined,
            out uint PeerCount,
            out uint PlayerOne,
            out uint PlayerTwo,
            out bool GameCopyPresent,
            out uint GameMode,
            out uint PlayerTwoPad)
        {
            ManagerPresent = this.ManagerPresent;
            Session = this.Session;
            Host = this.Host;
            Client = this.Client;
            Lost = this.Lost;
            ClientJoined = this.ClientJoined;
            PeerCount = this.PeerCount;
            PlayerOne = this.PlayerOne;
            PlayerTwo = this.PlayerTwo;
            GameCopyPresent = this.GameCopyPresent;
            GameMode = this.GameMode;
            PlayerTwoPad = this.PlayerTwoPad;
        }
    }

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
        /// Cursor -1 with empty arrays marks a page that has not been read. Record equality
        /// compares the arrays by reference, so a page with equal contents in different arrays is
        /// not equal.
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
        /// A level counts as known once it has a non-zero key or non-zero width; key 0 with MinX
        /// equal to MaxX is treated as no data.
        /// </summary>
        public bool Known => LevelKey != 0 || MaxX != MinX;

        // The larger side of the bounds.
        public float Extent => Math.Max(MaxX - MinX, MaxY - MinY);
    }
}
