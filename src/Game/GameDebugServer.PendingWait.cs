/*
 * Per-client wait state for the debug server: connection, condition, wanted screen, deadline, log
 * match text and log position.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Peldelix.Game
{
    public partial class GameDebugServer : Node
    {
        // A client parked until a condition holds or its deadline passes.
        private sealed class PendingWait
        {
            /// <summary>
            /// The only writable member; every other value is fixed at construction.
            /// </summary>
            public long LogOffset;

            /// <summary>
            /// Copies arguments without checks, so nulls or a past deadline pass through.
            /// </summary>
            public PendingWait(StreamPeerTcp client, string until, uint wantScreen,
                DateTime deadline, string logMatch, long logOffset)
            {
                Client = client;
                Until = until;
                WantScreen = wantScreen;
                Deadline = deadline;
                LogMatch = logMatch;
                LogOffset = logOffset;
            }

            public StreamPeerTcp Client { get; }
            public string Until { get; }
            public uint WantScreen { get; }
            public DateTime Deadline { get; }
            public string LogMatch { get; }
        }
    }
}
