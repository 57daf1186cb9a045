using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using Peldelix.Host;

namespace Peldelix.Titles.Fable2;

public static partial class Fable2Bridge
{
    /// <summary>The host's generic record reader (<c>peldelix_host_get_item_count</c>) - the
    /// host resolves the path-valued record by FNV hash, so the count is the record's live
    /// item count rather than the port's (possibly stale) value of it. -1 whenever the host
    /// can't answer (no DLL, the game not up, or a missing export) - the caller then keeps
    /// the replayed value.</summary>
    public static int GetItemCount(int player, string record)
    {
        // The record path is hashed on this side and passed to the host as an FNV hash.
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return -1;
        try { return PeldelixHostGetItemCount(player, HostBridge.Fnv1(record)); }
        catch (EntryPointNotFoundException) { return -1; }
    }

    /// <summary>
    /// True only when the host accepts the partnership kind. False when the host is not up or the
    /// export is missing.
    /// </summary>
    public static bool SetPartnership(int kind)
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return false;
        try { return PeldelixHostSetPartnership(kind) != 0u; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>The host binary's own GetOpinionOfUid - the character's opinion record
    /// for one player, written into @p axes. False when the uid is 0, @p axes holds fewer
    /// than 5 values, the host is not up, the host reports nothing, or the export is
    /// absent.</summary>
    public static bool GetOpinionOfUid(ulong uid, int player, float[] axes)
    {
        // These checks run before the native call, so the host is never handed a uid of 0 or an
        // array too short for five axes.
        if (uid == 0 || axes.Length < 5
            || !HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return false;
        try { return PeldelixHostGetOpinionOfUid(uid, player, axes) != 0u; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>The host's live UI-preview object: its address, vtable, name hash, world
    /// position, Euler rotation in radians, bounding-sphere radius and class tag. Absent
    /// (null) when the host DLL is absent or the host reports no object.</summary>
    public static UiPreviewObject? GetUiPreviewObject()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue) return null;

        // The layout is position in 0-2, rotation in 3-5, radius in 6, and the class tag in 7. The
        // tag arrives as a float and is truncated to int.
        float[] snapshot = new float[8];
        uint objectAddress = PeldelixHostGetUiPreviewObject(out uint vtableAddress,
            out uint nameHash, snapshot, (uint)snapshot.Length);
        // The object is reported only when both its address and its vtable are nonzero.
        if (objectAddress == 0 || vtableAddress == 0) return null;

        Vector3 position = new(snapshot[0], snapshot[1], snapshot[2]);
        Vector3 rotation = new(snapshot[3], snapshot[4], snapshot[5]);

        return new UiPreviewObject(
            objectAddress,
            vtableAddress,
            nameHash,
            position,
            rotation,
            snapshot[6],
            (int)snapshot[7],
            0);
    }

    public static LoadingText? GetLoadingScreenText()
    {
        uint[] words = new uint[6];
        byte[] archive = new byte[512];
        try
        {
            if (PeldelixHostGetLoadingScreenText(words, archive, (uint)archive.Length) == 0)
                return null;
        }
        catch (EntryPointNotFoundException) { return null; }

        // Both lines share one buffer. The second read starts at the offset the first returns.
        string levelName = HostBridge.ReadUtf8(archive, 0, out int nextOffset);
        string overlay = HostBridge.ReadUtf8(archive, nextOffset, out _);
        return new LoadingText(
            words[2], (int)words[0], (int)words[1], words[3], words[4] != 0, words[5] != 0,
            levelName, overlay);
    }

    public static LoadingLayout? GetLoadingScreenLayout()
    {
        uint[] metrics = new uint[3];
        try
        {
            if (PeldelixHostGetLoadingScreenLayout(metrics) == 0) return null;
        }
        catch (EntryPointNotFoundException) { return null; }

        return new LoadingLayout(metrics[0] != 0, metrics[1] != 0, metrics[2] != 0);
    }

    public static uint CoopRole => PeldelixHostGetCoopRole();

    /// <summary>
    /// A role of 2 marks this side as the joiner.
    /// </summary>
    public static bool IsCoopJoiner => CoopRole == 2;

    public static CoopShare CoopShares()
    {
        // The first and second values are passed through even when the host reports no shares, and
        // the flag then reads false.
        return new CoopShare(PeldelixHostGetCoopShares(out float first, out float second) != 0,
            first, second);
    }

    /// <summary>The adopted hero's character name once the assigned save is validated
    /// (peldelix_host_coop_hero_save_name), or null until then.</summary>
    public static string? CoopHeroSaveName()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return null;
        byte[] name = new byte[256];
        uint n = PeldelixHostGetCoopHeroSaveName(name, (uint)name.Length);
        // At most name.Length - 1 bytes are decoded, even when the host reports a larger count.
        // For example, n = 300 gives 255 bytes.
        return n > 0 ? Encoding.UTF8.GetString(name, 0, (int)Math.Min(n, (uint)(name.Length - 1))) : null;
    }

    /// <summary>The adopted hero's save slice (peldelix_host_coop_hero_save, 28 floats),
    /// or null until adopted.</summary>
    public static float[]? CoopHeroSave()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return null;
        var buffer = new float[28];
        // The buffer is returned only when the host reports a nonzero count.
        return PeldelixHostGetCoopHeroSave(buffer, (uint)buffer.Length) > 0 ? buffer : null;
    }

    /// <summary>The active hero's live character look (peldelix_host_get_hero_looks): a
    /// config word and three look axes. Null until the host reports.</summary>
    public static (uint configA, float arm, float face, float height)? HeroLooks()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return null;
        uint n = PeldelixHostGetHeroLooks(out uint config0, out float arm,
            out float face, out float height);
        return n > 0 ? (config0, arm, face, height) : null;
    }

    /// <summary>The adopted hero's currently-equipped melee/ranged weapon object UIDs on
    /// the host PC - the big-number identity the replayed kit keys on (see
    /// Fable2NetSync.ApplyRemoteHero). Null until the host reports; either word
    /// is 0 when that class isn't currently equipped.</summary>
    public static (ulong melee, ulong ranged)? CoopHeldUids(uint player)
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return null;
        // The held word fills the melee slot.
        uint n = PeldelixHostGetCoopHeldUids(player, out ulong held, out ulong ranged);
        return n > 0 ? (held, ranged) : null;
    }

    /// <summary>The active hero's currently-equipped melee/ranged weapon object UIDs.
    /// Null until the host reports.</summary>
    public static (uint melee, uint ranged)? HeroWeapons()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return null;
        uint n = PeldelixHostGetHeroWeapons(out uint melee, out uint ranged);
        return n > 0 ? (melee, ranged) : null;
    }

    /// <summary>The other hero's equipped melee/ranged uids - zero while he isn't
    /// coop-adopted (see Fable2NetSync.GuestHeldProps).</summary>
    public static (uint melee, uint ranged)? PendingWeapons()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return null;
        // The return value is not checked, so once the host is up a tuple is always returned.
        // Zeroes mean not adopted.
        PeldelixHostGetPendingWeapons(out uint melee, out uint ranged);
        return (melee, ranged);
    }

    public static CoopSessionWords? CoopSessionRaw()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return null;
        _coopSessionWords ??= new uint[12];
        uint n = PeldelixHostGetCoopSession(_coopSessionWords, (uint)_coopSessionWords.Length);
        if (n == 0) return null;
        var w = _coopSessionWords;
        // The array is reused across calls, so words 10 and 11 are trusted only when this read
        // returned at least 12. Otherwise they could be left over from an earlier, longer read. A
        // shorter reply falls back to 0 and uint.MaxValue.
        return new CoopSessionWords(w[0] != 0, w[1] != 0, w[2] != 0, w[3] != 0, w[4] != 0, w[5] != 0,
            w[6], w[7], w[8], w[9] != 0, n >= 12 ? w[10] : 0, n >= 12 ? w[11] : uint.MaxValue);
    }

    /// <summary>The host's current clothing-mannequin protagonist space, so a party guest
    /// binds the live doll or preview, not the seed. Null whenever the host reports 0 or
    /// does not expose the export.</summary>
    public static uint? ClothingMannequin()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return null;
        try
        {
            uint space = PeldelixHostGetClothingMannequin();
            // A space of 0 means no mannequin and maps to null.
            return space == 0 ? null : space;
        }
        catch (EntryPointNotFoundException) { return null; }
    }

    /// <summary>The host's pre-session labels and ready bits, plus AddCharScreen's own
    /// countdown word. Null until the host is up.</summary>
    public static CoopScreenState? CoopScreen(bool withText)
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return null;
        uint[] words = new uint[10];
        // Without text, a null buffer and a length of 0 are passed, and every label comes back
        // empty.
        byte[]? text = withText ? new byte[8192] : null;
        uint n = PeldelixHostGetCoopScreen(words, (uint)words.Length,
            text, (uint)(text != null ? text.Length : 0));
        // A reply of fewer than 10 words is rejected, because the state and the entry count and
        // mask live in words 0-9.
        if (n < 10) return null;
        var entries = new List<(string, bool)>();
        int p = 0;
        // Word 7 is the entry count. Labels are read as consecutive NUL-terminated strings in
        // entry order.
        for (int i = 0; i < (int)words[7]; i++)
        {
            string label = string.Empty;
            // Once the text is exhausted, or was never requested, the entry gets an empty label
            // but is still added.
            if (text != null && p < text.Length)
            {
                int end = System.Array.IndexOf(text, (byte)0, p);
                // When no terminator follows p, p stops advancing, so this label and every later
                // one stays empty. The entry itself is still added.
                if (end >= 0) { label = Encoding.UTF8.GetString(text, p, end - p); p = end + 1; }
            }
            // Bit i of word 8 is entry i's ready flag. The i < 32 guard is needed because C# masks
            // an int shift count to five bits, so 1 << 32 would test bit 0 again. Entries past the
            // 32nd always read as not ready.
            entries.Add((label, i < 32 && ((int)words[8] & (1 << i)) != 0));
        }
        return new CoopScreenState((int)words[0], words[1] != 0, (int)words[2], words[3] != 0,
            words[4] != 0, (int)words[5], entries, words[9] != 0);
    }

    /// <summary>MainMenuScreen's host-owned selected/available card figures (native
    /// DAT_009405b4 / 009405b8), one-based with 0 meaning the slot is empty or unloaded.
    /// Null until the host is up.</summary>
    public static (uint Selected, uint Available)? CoopFigures()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return null;
        uint[] words = new uint[4];
        // Selected comes from word 0 and Available from word 2, so the reply needs all four words.
        return PeldelixHostGetCoopFigures(words, (uint)words.Length) >= 4 ? (words[0], words[2]) : null;
    }

    /// <summary>Whether the host says @p player's HeroModel already carries a
    /// PC-authored state (save person-state or reward equipment) for its current
    /// ownership generation. 0 when the host is not up or the DLL or its export is
    /// absent.</summary>
    public static uint HeroStateApplied(uint player)
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return 0;
        try { return PeldelixHostGetHeroStateApplied(player); }
        catch (DllNotFoundException) { return 0; }
        catch (EntryPointNotFoundException) { return 0; }
    }

    /// <summary>The host's guest-consent prompt state (peldelix_host_consent_take, a
    /// nonblocking read): the ticket, its kind, the board value, the slot and the
    /// prompt's text - or null while none is pending, the host is not up, or the
    /// DLL or its export is absent.</summary>
    public static (uint ticket, int kind, int board, int slot, string text)? ConsentTake()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return null;
        try
        {
            // One 256-byte buffer is kept and reused for every take.
            byte[] buffer = _consentText ??= new byte[0x100];
            if (PeldelixHostConsentTake(out uint ticket, out int kind, out int board,
                    out int slot, buffer, (uint)buffer.Length) == 0) return null;
            // The prompt text runs up to the first NUL, or fills the whole buffer when there is
            // none.
            int end = System.Array.IndexOf(buffer, (byte)0);
            return (ticket, kind, board, slot,
                Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end));
        }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
    }

    /// <summary>Answer a consent ticket. No-op when the host is not up, for a stale
    /// ticket, or for an absent DLL.</summary>
    public static void ConsentGive(uint ticket, bool yes)
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return;
        // The answer is sent as 1 for yes and 0 for no.
        try { PeldelixHostConsentGive(ticket, yes ? 1 : 0); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>The guest's brightness setting, read through the host's memory by the
    /// build's own addresses. Null when a pointer in the chain is implausible or the
    /// value lies outside 0.5..1.5.</summary>
    public static float? GuestBrightness()
    {
        // A failed peek yields 0, which Plausible rejects, so an unreadable link ends the chain
        // with null.
        uint Word(uint address) => HostBridge.TryPeekWord(address, out uint value) ? value : 0;
        // Any address below 0x10000 or at or above 0xC0000000 counts as implausible.
        bool Plausible(uint address) => address >= 0x10000 && address < 0xC0000000;

        uint liveRoot = HostBridge.PickByBuild<uint>(0x83496AC0, 0x83496928);
        uint liveFlag = HostBridge.PickByBuild<uint>(0x83496AC4, 0x83496925);
        uint menuRoot = HostBridge.PickByBuild<uint>(0x83496AB8, 0x83496920);
        uint flagWord = liveFlag & 0xFFFFFFFC;
        // liveFlag is a byte address. The word is read at its 4-aligned base, and the byte at the
        // lowest address is taken as the most significant. For example, 0x83496925 reads word
        // 0x83496924 with shift 16.
        int flagShift = 24 - ((int)liveFlag & 3) * 8;
        // The live root counts only when its word is nonzero and the selected flag byte is
        // nonzero. Otherwise the menu root is used.
        bool live = Word(liveRoot) != 0 && ((Word(flagWord) >> flagShift) & 0xFF) != 0;
        uint root = Word(live ? liveRoot : menuRoot);
        if (!Plausible(root)) return null;
        uint node = Word(root + 12);
        // The settings pointer sits at a different node offset in each state: 28 while live, 108
        // in the menu.
        uint settings = Plausible(node) ? Word(node + (live ? 28u : 108u)) : 0;
        uint block = Plausible(settings) ? Word(settings + 4) : 0;
        if (!Plausible(block)) return null;
        // The word's raw bits are reinterpreted as a float, not converted numerically.
        float brightness = BitConverter.Int32BitsToSingle((int)Word(block + 20));
        // The negated comparisons also reject NaN. Only values in 0.5..1.5 inclusive pass.
        if (!float.IsFinite(brightness) || !(brightness >= 0.5f) || !(brightness <= 1.5f)) return null;
        return brightness;
    }

    /// <summary>One native GameSelectMenuManager page's live slider state (peldelix_host_get_options_page),
    /// or <see cref="GuestOptionsPage.None"/> when the page is negative, the host is not up, the DLL
    /// predates the reader, or the host reports nothing for the page.</summary>
    public static GuestOptionsPage GetOptionsPage(int page)
    {
        // A negative page is rejected here because the (uint) cast below would turn it into a huge
        // page number.
        if (page < 0
            || !HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return GuestOptionsPage.None;
        try
        {
            int[] values = new int[8];
            float[] proportions = new float[8];
            uint count = PeldelixHostGetOptionsPage((uint)page, out int gameSelect,
                values, proportions, 8);
            if (count == 0) return GuestOptionsPage.None;
            // The count is clamped to the 8 slots allocated, so a host reporting more never makes
            // the slices run past the arrays.
            int n = (int)Math.Min(count, 8);
            return new GuestOptionsPage(true, gameSelect, values[..n], proportions[..n]);
        }
        catch (EntryPointNotFoundException) { return GuestOptionsPage.None; }
    }

    /// <summary>Strings archive 7 (FOLDER_CARDS, text_0007.xml): the character
    /// cards a save folder extracted to disk indexes by position, in archive
    /// order. Empty when the host isn't up or the DLL predates this export -
    /// the caller keeps the plain grey button.</summary>
    public static List<string> GetSaveCardNames()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return [];
        var names = new List<string>();
        byte[] buffer = new byte[0x1000];
        uint count;
        try { count = PeldelixHostGetSaveCardNames(buffer, (uint)buffer.Length); }
        catch (EntryPointNotFoundException) { return names; }  // older DLL: grey fallback
        int off = 0;
        for (uint i = 0; i < count && off < buffer.Length; ++i)
        {
            int end = System.Array.IndexOf(buffer, (byte)0, off);
            // A name with no terminator before the buffer end is dropped along with all later
            // names.
            if (end < 0) break;  // buffer-end terminator: stop, keep the rest grey
            names.Add(Encoding.UTF8.GetString(buffer, off, end - off));
            off = end + 1;
        }
        return names;
    }

    /// <summary>The host PC's live official-options menu state - six words read back
    /// from the host plus the year slider's fill proportion. Absent on an older host
    /// DLL or any host readback failure (Valid=false - the caller keeps its
    /// defaults).</summary>
    public static HostBridge.GameOptions GetOptions()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return default;
        uint[] words = new uint[6];
        try
        {
            if (PeldelixHostGetOptions(words, (uint)words.Length, out float yearFillProportion) == 0)
                return default;
            return new HostBridge.GameOptions(true, words[1] != 0, words[2] != 0, (int)words[3],
                words[4] != 0, words[5] != 0, yearFillProportion);
        }
        catch (EntryPointNotFoundException) { return default; }
    }

    /// <summary>Write the host's gwGoMapTypesGenOverI mirror - the world
    /// map's active region index. No-op on an absent/older host DLL.</summary>
    public static void SetWorldMapRegion(uint index)
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return;
        try { PeldelixHostSetWorldMapRegion(index); }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>The minimap renderer's per-frame inputs (peldelix_host_get_minimap_live).
    /// Default on an older host DLL or any readback failure (the Godot-side minimap
    /// holds its last applied state).</summary>
    public static MinimapLive GetMinimapLive()
    {
        // F reinterprets a word's bits as a float, which is needed for the position words 7-9.
        float F(uint word) => BitConverter.Int32BitsToSingle((int)word);
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return default;
        // One 45-word buffer is kept and reused for every read.
        uint[] words = _minimapWords ??= new uint[45];
        try
        {
            if (PeldelixHostGetMinimapLive(words, (uint)words.Length) == 0) return default;
        }
        catch (EntryPointNotFoundException) { return default; }
        // Word 12 is the contributor count and the contributors start at word 13. Clamping to 32
        // keeps the copy inside the 45-word buffer, since 13 + 32 = 45.
        int n = (int)Math.Min(words[12], 32u);
        var contributors = new uint[n];
        System.Array.Copy(words, 13, contributors, 0, n);
        return new MinimapLive(words[0], (int)words[1],
            (int)words[2], (int)words[3],
            (int)words[4], words[5],
            words[6] != 0,
            new Vector3(F(words[7]), F(words[8]), F(words[9])),
            words[10] != 0,
            words[11], contributors);
    }

    /// <summary>Ask the host to fetch the real-estate block for a property owned by
    /// @p uid - the host runs its singleton's own fetch and the answer paints through
    /// the native route. No-op on older host DLLs.</summary>
    public static void RequestPropertyEstate(ulong uid)
    {
        if (!HostBridge.TryGetAbiVersion().HasValue) return;
        try { PeldelixHostRequestPropertyEstate(uid); }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>@p uid's live estate block (peldelix_host_get_property_estate) -
    /// the snapshot written after RequestPropertyEstate(uid) completes;
    /// DescriptionNote is read from the block's full 0x80 text region.
    /// Absent (Valid=false) for uid 0, before the fetch completes, or on an
    /// older DLL.</summary>
    public static RealEstate GetPropertyEstate(ulong uid)
    {
        if (!HostBridge.TryGetAbiVersion().HasValue
            || !HostBridge.IsGuestUp || uid == 0) return default;
        uint[] words = new uint[15];
        byte[] text = new byte[0x80];
        uint n;
        try { n = PeldelixHostGetPropertyEstate(uid, words, (uint)words.Length,
            text, (uint)text.Length); }
        catch (EntryPointNotFoundException) { return default; }
        // Words 13 and 14 bracket the description text in the record.
        return n == 0 ? default : new RealEstate(true, words[0], words[1],
            words[2] != 0, words[3] != 0,
            (int)words[4], (int)words[5], (int)words[6], (int)words[7],
            (int)words[8], (int)words[9], (int)words[10], (int)words[11],
            (int)words[12],
            words[13], HostBridge.Utf8(text), words[14]);
    }

    /// <summary>The live real-estate block (peldelix_host_get_real_estate).
    /// Valid=false when the host is not up, the DLL lacks the export, or
    /// the host reports nothing.</summary>
    public static RealEstate GetRealEstate()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return default;
        uint[] words = new uint[15];
        byte[] text = new byte[0x80];
        uint n;
        try { n = PeldelixHostGetRealEstate(words, (uint)words.Length, text, (uint)text.Length); }
        catch (EntryPointNotFoundException) { return default; }
        // The arrays are fresh, so when n is 0 every field is zero or empty and Valid is false.
        return new RealEstate(n != 0, words[0], words[1], words[2] != 0, words[3] != 0,
            (int)words[4], (int)words[5], (int)words[6], (int)words[7],
            (int)words[8], (int)words[9], (int)words[10], (int)words[11], (int)words[12],
            words[13], HostBridge.Utf8(text), words[14]);
    }

    /// <summary>The live crime-scene block
    /// (peldelix_host_get_crime_scene): the scene state, two one-shot gate
    /// flags, and the posted HUD texts - the brief line and the finish
    /// drawer's own string. Valid=false on an older host DLL or when the
    /// host is not up.</summary>
    public static HostBridge.CrimeScreen GetCrimeScreen()
    {
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return default;
        byte[] brief = new byte[0x200];
        byte[] finish = new byte[0x200];
        try
        {
            if (PeldelixHostGetCrimeScreen(out int sceneState, out uint flags,
                    brief, (uint)brief.Length, finish, (uint)finish.Length) == 0)
                return default;
            // Bit 0 and bit 1 of flags are the two one-shot gates.
            return new HostBridge.CrimeScreen(true, sceneState,
                (flags & 0x1) != 0, (flags & 0x2) != 0,
                HostBridge.Utf8(brief), HostBridge.Utf8(finish));
        }
        catch (EntryPointNotFoundException) { return default; }
    }

    /// <summary>The live completed-quest book (peldelix_host_get_completed_quests):
    /// rows in archive order. 0 rows when the host is not up or the DLL
    /// predates the export.</summary>
    public static List<Peldelix.Host.HostBridge.CompletedQuest> GetCompletedQuests()
    {
        var rows = new List<Peldelix.Host.HostBridge.CompletedQuest>();
        if (!HostBridge.TryGetAbiVersion().HasValue || !HostBridge.IsGuestUp) return rows;
        byte[] text = new byte[64];
        uint count;
        // This first call passes a zero-length buffer only to learn the row count. Each row is
        // then fetched by index into the same 64-byte buffer.
        try { count = PeldelixHostGetCompletedQuests(0, out _, out _, out _, text, 0); }
        catch (EntryPointNotFoundException) { return rows; }
        for (uint i = 0; i < count; ++i)
        {
            PeldelixHostGetCompletedQuests(i, out uint serial, out int stamp, out int mission,
                text, (uint)text.Length);
            rows.Add(new Peldelix.Host.HostBridge.CompletedQuest(
                serial, stamp, mission, HostBridge.Utf8(text)));
        }
        return rows;
    }

    /// <summary>The TopBoxGraffitti tag body the host's last runtime action composed
    /// (peldelix_host_get_top_box_body). Valid=false on an older DLL or when the host
    /// returns fewer than 8 words.</summary>
    public static TopBoxBody GetTopBoxBody()
    {
        _topBoxLiteral ??= new byte[1024];
        uint[] words = new uint[8];
        uint n;
        try { n = PeldelixHostGetTopBoxBody(words, (uint)words.Length, _topBoxLiteral, (uint)_topBoxLiteral.Length); }
        catch (EntryPointNotFoundException) { return default; }
        // A reply of fewer than 8 words is treated as no body.
        if (n < 8) return default;
        // The literal is empty both when the buffer starts with NUL and when it has no terminator
        // at all.
        int terminator = System.Array.IndexOf(_topBoxLiteral, (byte)0);
        string literal = terminator > 0 ? Encoding.UTF8.GetString(_topBoxLiteral, 0, terminator) : string.Empty;
        return new TopBoxBody(true,
            words[0] != 0,
            (int)words[1],
            words[2],
            words[3],
            words[4],
            words[5],
            words[6],
            words[7],
            literal);
    }

    /// <summary>The TopBoxGraffitti frontend tag title/current-text/state body written by
    /// the host prompt hooks and read by map (peldelix_host_get_top_box_front).</summary>
    public static TopBoxFront GetTopBoxFront()
    {
        uint[] words = _topBoxFrontWords ??= new uint[9];
        uint n;
        try { n = PeldelixHostGetTopBoxFront(words, (uint)words.Length); }
        catch (EntryPointNotFoundException) { return default; }
        // A reply of fewer than 9 words is treated as no front.
        if (n < 9) return default;
        return new TopBoxFront(true, words[0] != 0,
            words[1],
            words[2] != 0,
            words[3] != 0,
            words[4] != 0,
            words[5] != 0,
            (int)words[6],
            words[7],
            (int)words[8]);
    }

    /// <summary>The host's live targeted-prompt value (peldelix_host_get_targeted_query):
    /// the TopBoxGraffitti consumer's text substitutions. Valid=false on an older DLL
    /// or a short readback.</summary>
    public static HostBridge.TargetedQuery GetTargetedQuery()
        => ReadTargetedQuery(_targetedQueryWords ??= new uint[12], PeldelixHostGetTargetedQuery);
    /// <summary>The host's live targeted value in its secondary player's UI context
    /// (peldelix_host_get_player_two_targeted_query), used only for p2's TopBoxGraffitti.</summary>
    public static HostBridge.TargetedQuery GetPlayerTwoTargetedQuery()
        => ReadTargetedQuery(_playerTwoQueryWords ??= new uint[12], PeldelixHostGetPlayerTwoTargetedQuery);

    /// <summary>
    /// This parser is shared by the primary and player-two readers, each of which passes its own
    /// cached word array.
    /// </summary>
    private static HostBridge.TargetedQuery ReadTargetedQuery(
        uint[] words, Func<uint[], uint, uint> reader)
    {
        float Bits(uint value) => BitConverter.Int32BitsToSingle((int)value);
        uint n;
        // A missing export surfaces when the delegate is invoked, so it is caught here for both
        // readers.
        try { n = reader(words, (uint)words.Length); }
        catch (EntryPointNotFoundException) { return default; }
        // Words 4, 8, 10 and 11 hold float bits. Fewer than 12 words leaves the record invalid.
        if (n < 12) return default;
        return new HostBridge.TargetedQuery(true,
            words[0] != 0, words[1],
            words[3] != 0, Bits(words[4]),
            words[5] != 0, (int)words[6],
            words[7] != 0, Bits(words[8]),
            words[9] != 0, Bits(words[10]),
            Bits(words[11]));
    }

    /// <summary>The host's player-two HUD overlay (peldelix_host_get_player_two_hud):
    /// a join word, a title line and four corner texts. Null until the host reports,
    /// and on older DLLs (the caller stays dormant).</summary>
    public static PlayerTwoHud? GetPlayerTwoHud()
    {
        byte[] buffer = _playerTwoHudText ??= new byte[2048];
        uint join = 0;
        try
        {
            if (PeldelixHostGetPlayerTwoHud(ref join, buffer, (uint)buffer.Length) == 0) return null;
        }
        catch (EntryPointNotFoundException) { return null; }
        int end = System.Array.IndexOf(buffer, (byte)0);
        // The text is taken up to the first NUL, or the whole buffer if there is none, and is then
        // split on newlines.
        string[] lines = Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end).Split('\n');
        return lines.Length >= 5 ? new PlayerTwoHud(join,
            lines[0],
            [lines[1], lines[2], lines[3], lines[4]]) : null;
    }
}
