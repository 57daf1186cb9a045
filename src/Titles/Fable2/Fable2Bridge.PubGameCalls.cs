using System;
using Godot;
using Peldelix.Host;
namespace Peldelix.Titles.Fable2;

public static partial class Fable2Bridge
{
    /// <summary>Post one command. Ignored — not queued for later — while the
    /// guest is down, so the shell above needs no memory of the render below it
    /// being remade.</summary>
    public static void PostPubGameCommand(PubGameCommand kind, string? text = null,
        double n0 = 0, double n1 = 0, double n2 = 0, long i0 = 0, long i1 = 0)
    {
        if (!HostBridge.IsGuestUp) return;
        try { PeldelixHostPostPubGameCommand((uint)kind, text ?? string.Empty, n0, n1, n2, i0, i1); }
        catch (EntryPointNotFoundException) { } // an older guest: no backchannel yet
    }

    /// <summary>Everything that has happened since the last call — the video
    /// finishing, a round starting and ending, the player dying — taken whole, so
    /// an event lands once among them.</summary>
    public static PubGameEvent TakePubGameEvents()
    {
        if (!HostBridge.IsGuestUp) return PubGameEvent.None;
        try { return (PubGameEvent)PeldelixHostTakePubGameEvents(); }
        catch (EntryPointNotFoundException) { return PubGameEvent.None; }
    }

    /// <summary>The hero's building, or null when the hero or its player cannot be read.</summary>
    public static uint? HeroBuilding()
    {
        // Addresses below 0x10000 and failed peeks give 0, and Word(0) is 0 again. A broken link
        // makes the rest of the chain 0 instead of throwing.
        static uint Word(uint at) => at >= 0x10000u && HostBridge.TryPeekWord(at, out var w) ? w : 0u;
        var hero = Word(HostBridge.GuestAddress(0x83496AB8u));
        var player = Word(Word(Word(hero + 12) + 88) + 4);
        var ai = Word(Word(Word(player) + 108));
        // ai is not checked here, because BuildingOf answers null for zero.
        return hero == 0 || player == 0 ? null : BuildingOf(ai);
    }

    /// <summary>Player two's building. Null when there is no second player
    /// entity or it stands in no building.</summary>
    public static uint? PlayerTwoBuilding()
    {
        var (_, two) = HostBridge.CoopPlayerEntities();
        return two == 0 ? null : BuildingOf(two);
    }

    /// <summary>The building an AI entity is standing in. Null when it cannot
    /// be read or stands in none.</summary>
    private static uint? BuildingOf(uint hero)
    {
        static uint Word(uint at) => at >= 0x10000u && HostBridge.TryPeekWord(at, out var w) ? w : 0u;
        // The low bit of this word must be set, or no building is reported.
        if (hero == 0 || (Word(hero + 0x34) & 1) == 0) return null;
        var place = Word(hero + 140);
        var table = Word(hero + 72);
        if (place == 0 || table == 0) return null;
        // The top byte of the word at place+128 picks an 8-byte entry in the table, and the
        // entry's second word is read. A top byte of 3 reads table+28.
        var node = Word(table + (Word(place + 128) >> 24) * 8 + 4);
        if (node == 0) return null;

        Span<uint> read = stackalloc uint[2];
        var got = HostBridge.Peek(node + 0x10, read);
        var heroDti = Word(HostBridge.GuestAddress(0x83319650u));
        // Unsigned subtraction: only read[1] within two below heroDti passes. With heroDti 100, 98
        // to 100 pass; 101 wraps to 0xFFFFFFFF and gives null.
        return got != 2 || heroDti - read[1] > 2 ? null
            : read[0] == 0u ? 0u : Word(read[0]);
    }

    /// <summary>The outlined room's doorway highlight, in diffuse texel-pixels,
    /// clamped to 1..16 — zero when the guest word cannot be read.</summary>
    public static int HighlightWidthTexels()
    {
        // Zero is kept for an unread word and never comes from the clamp. A read of 0 becomes 1,
        // and 40 becomes 16.
        return HostBridge.TryPeekWord(HostBridge.GuestAddress(0x83318558u), out var width)
            ? (int)Math.Clamp(width, 1u, 16u) : 0;
    }

    /// <summary>One loaded scene model, in the attract's world place.
    /// <c>Item</c> is the item resource behind the entry: zero for plain decor.</summary>
    public readonly record struct UiPreviewObject(uint ScreenId, uint ModelHash, uint Entity, Vector3 Translation, Vector3 Rotation, float Scale, int RotationAxis, uint Item = 0);

    public readonly record struct LoadingLayout(bool FixedArt, bool QuitFade, bool Narrow)
    {
        /// <summary>
        /// Split only when neither fixed art nor the quit fade is in use.
        /// </summary>
        public bool IsSplit => !FixedArt && !QuitFade;
    }

    public readonly record struct LoadingText(uint TipKey, int TipIndex, int TipCount, uint SpinnerFrame,
        bool TipsEnabled, bool BannerEnabled, string? LevelName, string? Overlay);

    /// <summary>
    /// One split's pickup share: whether it is known, and its gold and
    /// experience coefficients.
    /// </summary>
    public readonly record struct CoopShare(bool Known, float Gold, float Experience);

    public readonly partial record struct CoopSessionWords(bool ManagerPresent, bool Session, bool Host, bool Client, bool Lost,
        bool ClientJoined, uint PeerCount, uint PlayerOne, uint PlayerTwo, bool GameCopyPresent,
        uint GameMode, uint PlayerTwoPad)
    {
        public bool LocalCoop => GameMode == 2u;
    }
}
