using System.Diagnostics;

namespace Peldelix.Game;

/// <summary>Latest-value input exchange between the input publisher and the simulation loop.</summary>
public sealed class SinglePlayerControllerMailbox
{
    /// <summary>
    /// Counts queued phases plus the active one. Reaching the limit drops them all and resumes from
    /// the live buttons.
    /// </summary>
    internal const int MaxQueuedPhysicalPhases = 16;
    /// <summary>
    /// A head phase older than this is dropped and the live buttons take over. A single pending
    /// press matching the live buttons is exempt.
    /// </summary>
    internal const double MaxReleasedPhaseAgeMilliseconds = 2000d;

    /// <summary>
    /// One immutable publication of the whole controller's packet, with its sequence
    /// number and the time it was published.
    /// </summary>
    public sealed record Publication(long Sequence, long Timestamp, GameControllerPacket Packet);

    /// <summary>What the pinned engine observed at one tick.</summary>
    /// <remarks>
    /// ReceiptToken/RetainedPhysicalButtons are engine-side state: they say which
    /// phase token was current for this owner, and which physical buttons were
    /// held while that token is pending.
    /// </remarks>
    public sealed record Observation(
        long Step,
        Publication Publication,
        ulong ReceiptToken = 0,
        uint RetainedPhysicalButtons = 0);

    /// <summary>
    /// Token stays 0 until the phase is handed to the guest. Handed-out tokens start at 1, so a
    /// read receipt of 0 never acknowledges one.
    /// </summary>
    private sealed record PhysicalPhase(uint Buttons, long Timestamp, ulong Token = 0);

    private readonly object _gate = new();
    private readonly Queue<PhysicalPhase> _phases = new();
    private PhysicalPhase? _active;
    private Publication _latest = new(0, Stopwatch.GetTimestamp(), new GameControllerPacket(0, false, 0u, 0u, 0u, 0, 0, 0, 0));
    private long? _epoch;
    private uint _publishedPhysical;
    private uint _settledPhysical;
    private ulong _nextToken;
    private ulong _currentToken;
    private ulong _lastReadReceipt;
    private ulong _lastAcknowledgedToken;
    private bool _suppressUntilRelease;
    private long _overflows;
    private long _expired;
    private long _sequence;

    /// <summary>The latest immutable, unpredicted physical state.</summary>
    public Publication Latest => Volatile.Read(in _latest);

    /// <summary>
    /// The engine-local record of which input delivery the guest was given.
    /// It changes exactly when the guest requests a controller packet, not
    /// merely when the game loop steps.
    /// </summary>
    public Observation? Owner => Volatile.Read(ref _owner);
    private Observation? _owner;

    /// <summary>
    /// Publishes the whole controller's packet (Pad 0). Packets with a nonzero Pad are
    /// per-player projections and are rejected. Each change of the physical buttons word
    /// is queued with a payload-independent time key.
    /// </summary>
    public bool Publish(GameControllerPacket packet)
        => PublishAt(packet, Stopwatch.GetTimestamp());

    internal bool PublishAt(GameControllerPacket packet, long now)
    {
        // Projections return false before any state changes, including Latest.
        if (packet.Pad != 0) return false;
        lock (_gate)
        {
            // Latest changes even for disconnected or suppressed packets. Sequence grows under the
            // lock, so it follows publication order.
            Volatile.Write(ref _latest, new(++_sequence, now, packet));
            var physical = packet.Physical;
            if (physical is null || !packet.Connected || !physical.Enabled)
            {
                ResetPhysical();
                _epoch = physical?.Epoch;
                return true;
            }
            if (_epoch != physical.Epoch)
            {
                // A new epoch is a new controller, never a continuation of the old buttons.
                ResetPhysical();
                _epoch = physical.Epoch;
            }
            // While suppressed, buttons settle directly without queuing. The all-released packet
            // ends suppression and is not queued itself.
            if (_suppressUntilRelease)
            {
                _publishedPhysical = _settledPhysical = physical.Buttons;
                if (physical.Buttons == 0) _suppressUntilRelease = false;
                return true;
            }
            // Compared with the last published word, not the settled one, so repeats of a pending
            // change are not queued twice.
            if (_publishedPhysical == physical.Buttons) return true;
            _publishedPhysical = physical.Buttons;
            // For example, 15 queued plus 1 active makes 16 and overflows.
            if (_phases.Count + (_active is null ? 0 : 1) >= MaxQueuedPhysicalPhases)
            {
                ResetPhysical();
                _publishedPhysical = _settledPhysical = physical.Buttons;
                // If nothing is held, queuing resumes with the next change.
                _suppressUntilRelease = physical.Buttons != 0;
                _overflows++;
            }
            else _phases.Enqueue(new(physical.Buttons, now));
        }
        return true;
    }

    /// <summary>Returns the latest published packet and records it as observed at this step.</summary>
    public GameControllerPacket Select(long step)
    {
        var latest = Latest;
        // Takes no lock and no token, so this owner record carries ReceiptToken 0.
        Volatile.Write(ref _owner, new(step, latest));
        return latest.Packet;
    }

    /// <summary>
    /// Selects guest-visible input by the receive token the guest read, not by an
    /// assumed step/publication pairing. `readReceipt` is the engine's last read
    /// receipt seen this step: a value equal to the active phase's token acknowledges
    /// that phase. An explicit timestamp may be supplied for the expiry check.
    /// </summary>
    internal GameControllerPacket SelectAcknowledged(
        long step, ulong readReceipt, out ulong token, long? timestamp = null)
    {
        lock (_gate)
        {
            var latest = Latest;
            _lastReadReceipt = readReceipt;
            // Acknowledging before the expiry check and dequeue lets the next phase be handed out
            // in this same step.
            if (_active is not null && readReceipt == _active.Token)
            {
                _settledPhysical = _active.Buttons;
                _lastAcknowledgedToken = _active.Token;
                _active = null;
            }
            var physical = latest.Packet.Physical;
            var live = physical is not null && physical.Enabled && latest.Packet.Connected;
            var now = timestamp ?? Stopwatch.GetTimestamp();
            var head = _active ?? (_phases.Count == 0 ? null : _phases.Peek());
            // A single pending pressed phase that matches the live buttons is never expired.
            var directSuccessor = live && head is { Buttons: not 0 } && head.Buttons == physical.Buttons
                && _phases.Count + (_active is null ? 0 : 1) == 1;
            // For example, at a Frequency of 10,000,000, a gap of 25,000,000 ticks is 2500 ms and
            // expires.
            if (live && head is not null && !directSuccessor
                && (now - head.Timestamp) * 1000d / Stopwatch.Frequency > MaxReleasedPhaseAgeMilliseconds)
            {
                // Stop an emulator stall from painting a once-true real-time hold as
                // many frames late.
                ResetPhysical();
                // Marked as published too, so the same word arriving again is not queued.
                _publishedPhysical = _settledPhysical = physical.Buttons;
                _expired++;
            }
            // Only one phase is handed out at a time. The next waits until the guest reads back
            // the current token.
            if (live && _active is null && _phases.Count != 0)
            {
                // _nextToken survives ResetPhysical, so a receipt from before a reset cannot match
                // a new phase.
                _active = _phases.Dequeue() with { Token = ++_nextToken };
                _currentToken = _active.Token;
            }
            var retained = !live ? 0u : _active?.Buttons ?? _settledPhysical;
            var packet = !live
                ? latest.Packet
                : latest.Packet with { Buttons = physical.OtherButtons | retained };
            token = live ? _currentToken : 0;
            var guestPublication = latest with { Packet = packet };
            Volatile.Write(ref _owner, new(step, guestPublication, token, retained));
            return packet;
        }
    }

    /// <summary>Read-only diagnostic snapshot: mutates no owner state.</summary>
    internal object DescribeReceipts()
    {
        lock (_gate)
            return new
            {
                currentToken = _currentToken,
                lastReadReceipt = _lastReadReceipt,
                lastAcknowledgedToken = _lastAcknowledgedToken,
                queued = _phases.Count,
                active = _active is not null,
                epoch = _epoch,
                retainedPhysicalButtons = _active?.Buttons ?? _settledPhysical,
                overflows = _overflows,
                expired = _expired
            };
    }

    /// <summary>
    /// Leaves _nextToken, _epoch, receipts and counters untouched.
    /// </summary>
    private void ResetPhysical()
    {
        _phases.Clear();
        _active = null;
        _publishedPhysical = _settledPhysical = 0;
        _currentToken = 0;
        _suppressUntilRelease = false;
    }

    /// <summary>Milliseconds since this finite publication was produced.</summary>
    public static double AgeMilliseconds(Publication publication)
        => Math.Max(0d, (Stopwatch.GetTimestamp() - publication.Timestamp)
            * 1000d / Stopwatch.Frequency);
}
