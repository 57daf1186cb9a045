using Godot;
using System;
using System.Collections.Generic;

namespace Peldelix.Game
{
    public partial class GameDebugServer : Node
    {
        // One controller frame: buttons, the two analog triggers and both sticks.
        public readonly partial struct PadFrame : IEquatable<PadFrame>
        {
            /// <summary>
            /// Folds the seven fields in a fixed order, multiplying by -1521134295 at each step. In
            /// the default unchecked context the product wraps instead of throwing. Equal frames
            /// always give equal hashes only while this stays in step with Equals.
            /// </summary>
            public override int GetHashCode()
            {
                var u = EqualityComparer<uint>.Default;
                var s = EqualityComparer<int>.Default;
                int hash = u.GetHashCode(nnm);
                hash = hash * -1521134295 + u.GetHashCode(nnn);
                hash = hash * -1521134295 + u.GetHashCode(nno);
                hash = hash * -1521134295 + s.GetHashCode(nnp);
                hash = hash * -1521134295 + s.GetHashCode(nnq);
                hash = hash * -1521134295 + s.GetHashCode(nnr);
                hash = hash * -1521134295 + s.GetHashCode(nns);
                return hash;
            }

            public override bool Equals(object? obj)
                => obj is PadFrame other && Equals(other);

            /// <summary>
            /// Compares the same seven fields that GetHashCode mixes. A field added to one method
            /// must also go into the other.
            /// </summary>
            public bool Equals(PadFrame other)
            {
                var u = EqualityComparer<uint>.Default;
                var s = EqualityComparer<int>.Default;
                return u.Equals(nnm, other.nnm)
                    && u.Equals(nnn, other.nnn)
                    && u.Equals(nno, other.nno)
                    && s.Equals(nnp, other.nnp)
                    && s.Equals(nnq, other.nnq)
                    && s.Equals(nnr, other.nnr)
                    && s.Equals(nns, other.nns);
            }

            /// <summary>
            /// The parameter order sets the tuple positions, as in var (b, lt, rt, lx, ly, rx, ry)
            /// = frame.
            /// </summary>
            public void Deconstruct(out uint Buttons, out uint Lt, out uint Rt,
                out int Lx, out int Ly, out int Rx, out int Ry)
            {
                Buttons = this.Buttons;
                Lt = this.Lt;
                Rt = this.Rt;
                Lx = this.Lx;
                Ly = this.Ly;
                Rx = this.Rx;
                Ry = this.Ry;
            }
        }

        // A client parked until a condition holds or its deadline passes.
        private sealed class PendingWait
        {
            /// <summary>
            /// The only member that can change after construction; the rest are get-only.
            /// </summary>
            public long LogOffset;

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
