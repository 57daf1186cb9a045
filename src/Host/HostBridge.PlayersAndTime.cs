using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Godot;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_UiModel;
namespace Peldelix.Host;

public static partial class HostBridge
{
    /// <summary>Interleaved (bone index, actual part id) pairs for <paramref name="entity"/>'s guest-built multi-part body, or empty where none exists.</summary>
    public static uint[] GetEntityMeshParts(uint entity, out int totalParts)
    {
        totalParts = 0;
        // A null ABI version means the core is not loaded, so the default return is used before
        // any native call.
        if (TryGetAbiVersion() == null) return Array.Empty<uint>();
        _meshParts ??= new uint[64];
        // The guest writes interleaved pairs into the shared scratch buffer. The count it returns
        // is the number of words filled.
        uint count = PeldelixHostGetEntityMeshParts(entity, _meshParts, 64u, out uint total);
        totalParts = (int)total;
        if (count == 0) return Array.Empty<uint>();
        var partsOut = new uint[count];
        // The result is copied out because _meshParts is shared scratch that the next call
        // overwrites.
        Array.Copy(_meshParts, partsOut, count);
        return partsOut;
    }

    /// <summary>Like <see cref="GetEntityMeshParts"/> but the entity's *build* part set, not just the active one.</summary>
    public static uint[] GetEntityMorphParts(uint entity, out int builtParts)
    {
        builtParts = 0;
        if (TryGetAbiVersion() == null) return Array.Empty<uint>();
        _morphParts ??= new uint[MaxMorphParts];
        uint count = PeldelixHostGetEntityMorphParts(entity, _morphParts, MaxMorphParts, out uint built);
        builtParts = (int)built;
        if (count == 0) return Array.Empty<uint>();
        var partsOut = new uint[count];
        // This is copied for the same reason as the mesh parts: _morphParts is reused on every
        // call.
        Array.Copy(_morphParts, partsOut, count);
        return partsOut;
    }

    /// <summary>The current-frame gameplay camera as <c>scr_camera_read</c> has its conveniences applied; null when the guest has not built one.</summary>
    public static GuestCamera? GetCamera()
    {
        var camera = _cameraScratch ??= new float[11];
        // The layout is 11 floats: three vectors (0–8), one scalar (9) and a flag (10) where any
        // nonzero value is true.
        return PeldelixHostGetCamera(camera) == 0 ? default : new GuestCamera(
            new Vector3(camera[0], camera[1], camera[2]),
            new Vector3(camera[3], camera[4], camera[5]),
            new Vector3(camera[6], camera[7], camera[8]),
            camera[9], camera[10] != 0f);
    }

    public static (uint Model, uint Mesh, uint Skeleton, uint Motion, uint Frames)? AnimWalkStats()
    {
        if (TryGetAbiVersion() is null || !IsGuestUp) return default;
        _animStatWords ??= new uint[5];
        uint written = PeldelixHostGetAnimWalkStats(_animStatWords, 5);
        // Older exports fill only four words. The fifth (Frames) reads as 0 unless it was actually
        // written.
        if (written < 4) return default;
        return (_animStatWords[0], _animStatWords[1], _animStatWords[2], _animStatWords[3], written >= 5 ? _animStatWords[4] : 0);
    }

    /// <summary>Both current-frame camera chains, reference first, read in one
    /// call so the pair always comes from the same guest frame.</summary>
    public static (GuestCamera Reference, GuestCamera Player)? GetCameraPair()
    {
        static GuestCamera At(float[] views, int from) => new(
            new Vector3(views[from], views[from + 1], views[from + 2]),
            new Vector3(views[from + 3], views[from + 4], views[from + 5]),
            new Vector3(views[from + 6], views[from + 7], views[from + 8]),
            views[from + 9], views[from + 10] != 0f);
        _cameraPairValues ??= new float[22];
        var views = _cameraPairValues;
        return PeldelixHostGetCameraPair(views) == 0
            ? default
            : (At(views, 11), At(views, 0));
    }

    /// <summary>The gameplay view for one split-screen half (1 or 2), or null to
    /// fall back to the main one.</summary>
    public static GuestCamera? GetPlayerCamera(int player)
    {
        // Only halves 1 and 2 exist. Any other number returns null without calling the guest.
        if (player != 1 && player != 2) return default;
        _playerCameraValues ??= new float[11];
        var camera = _playerCameraValues;
        return PeldelixHostGetPlayerCamera(player, camera) == 0 ? default : new GuestCamera(
            new Vector3(camera[0], camera[1], camera[2]),
            new Vector3(camera[3], camera[4], camera[5]),
            new Vector3(camera[6], camera[7], camera[8]),
            camera[9], camera[10] != 0f);
    }


    public static (Vector3 At, string Title)? GetPlayerTwoHoldPrompt()
    {
        if (TryGetAbiVersion() is null || !IsGuestUp) return default;
        try
        {
            if (PeldelixHostGetPlayerTwoHoldPrompt(_holdPromptAt, _holdPromptTitle, (uint)_holdPromptTitle.Length) == 0) return default;
        }
        catch (EntryPointNotFoundException) { return default; }
        // The title ends at the first NUL. With no NUL the whole buffer is decoded.
        int end = Array.IndexOf(_holdPromptTitle, (byte)0);
        string title = Encoding.UTF8.GetString(_holdPromptTitle, 0, end < 0 ? _holdPromptTitle.Length : end);
        return (new Vector3(_holdPromptAt[0], _holdPromptAt[1], _holdPromptAt[2]), title);
    }

    /// <summary>The guest's live prompt titles, per prompt id. Clears the table and leaves it empty where unavailable.</summary>
    public static void GetPromptTitles(Dictionary<uint, (int Player, string Title)> into)
    {
        into.Clear();
        if (TryGetAbiVersion() is null || !IsGuestUp) return;
        uint count;
        try { count = PeldelixHostGetPromptTitles(_promptTitles, (uint)_promptTitles.Length); }
        catch (EntryPointNotFoundException) { return; }
        // A count that reaches the buffer length may mean the list was cut short. The whole table
        // is then left empty rather than partly filled.
        if (count == 0 || count >= _promptTitles.Length) return;
        foreach (string line in Encoding.UTF8.GetString(_promptTitles, 0, (int)count).Split('\n'))
        {
            var fields = line.Split('\t');
            // Only well-formed lines with exactly three tab-separated fields are kept. A repeated
            // id keeps its last title.
            if (fields.Length == 3 && uint.TryParse(fields[0], out uint id) && int.TryParse(fields[1], out int player))
                into[id] = (player, fields[2]);
        }
    }

    /// <summary>One readable per-player contract field; null while it stays unstated (never a placeholder).</summary>
    public static float? GetPlayerValue(int player, string key)
    {
        if (TryGetAbiVersion() is null) return null;
        try { return PeldelixHostGetPlayerValue(player, key, out float value) == 0 ? null : value; }
        catch (EntryPointNotFoundException) { return null; }
    }

    /// <summary>One per-player string field (<c>name</c>/<c>kind</c>); null while unstated, like the numeric accessor.</summary>
    public static string GetPlayerText(int player, string key)
    {
        if (TryGetAbiVersion() is null) return null;
        try
        {
            var buf = new byte[260];
            int length = PeldelixHostGetPlayerText(player, key, buf, (uint)buf.Length);
            // A negative length means the field is unstated. The clamp keeps one byte of the 260
            // spare, so an overlong length cannot read past the buffer.
            return length < 0 ? null : Encoding.UTF8.GetString(buf, 0, Math.Min(length, buf.Length - 1));
        }
        catch (EntryPointNotFoundException) { return null; } // older guest build
    }

    /// <summary>Write one per-player field through the guest's own writer for
    /// that key. False when the key is not host-writable, the value is refused,
    /// or the guest predates the write port.</summary>
    public static bool SetPlayerValue(int player, string key, float value)
    {
        if (TryGetAbiVersion() is null) return false;
        try { return PeldelixHostSetPlayerValue(player, key, value) != 0; }
        catch (EntryPointNotFoundException) { return false; } // older guest build
    }

    /// <summary>FNV-1 32-bit hash of the name's UTF-8 bytes, against the runtime name hash table.</summary>
    public static uint Fnv1(string name)
    {
        uint hash = 2166136261;
        // This is FNV-1, so it multiplies before it XORs. Swapping the two steps gives FNV-1a and
        // changes every hash, so lookups in the guest's name table would miss. The uint multiply
        // wraps silently because C# arithmetic is unchecked by default.
        foreach (byte c in Encoding.UTF8.GetBytes(name)) hash = (hash * 16777619u) ^ c;
        return hash;
    }

    /// <summary>An entity's UID (share layer identity).</summary>
    public static ulong GetEntityUid(uint entity)
    {
        if (entity == 0 || TryGetAbiVersion() is null || !IsGuestUp) return 0;
        try { return PeldelixHostGetEntityUid(entity); }
        catch (EntryPointNotFoundException) { return 0; }
    }

    public static MoviePlayback MovieState() => (MoviePlayback)PeldelixHostMovieState();

    /// <summary>Renderer-neutral scene-sprite records for the process's current host frame.</summary>
    public static List<WorldSprite> GetWorldSprites()
    {
        var sprites = _sprites;
        sprites.Clear();
        if (TryGetAbiVersion() is null || !IsGuestUp) return sprites;
        uint count;
        try
        {
            count = PeldelixHostGetWorldSprites(
                _spriteWords, (uint)_spriteWords.Length, _spriteValues, (uint)_spriteValues.Length,
                _spriteText, (uint)_spriteText.Length, 256u);
        }
        catch (EntryPointNotFoundException) { return sprites; }
        // The text buffer holds two NUL-terminated strings per sprite, texture name then
        // rejection, in sprite order. Next() must be called exactly twice per sprite, in that
        // order, or every later name shifts.
        int textAt = 0;
        string Next()
        {
            int start = textAt;
            while (textAt < _spriteText.Length && _spriteText[textAt] != 0) textAt++;
            string value = SpriteTexts.Get(_spriteText, start, textAt - start);
            if (textAt < _spriteText.Length) textAt++;
            return value;
        }
        for (int i = 0; i < count; i++)
        {
            // Each sprite takes 8 words and 6 floats. The floats are a position (0–2) followed by
            // three scalars (3–5).
            int w = i * 8;
            uint color = _spriteWords[w + 2];
            // The colour word is RGBA with red in the top byte. For example, 0xFF8000FF becomes
            // (1, 0.502, 0, 1).
            var tint = new Color((color >> 24 & 0xff) / 255f, (color >> 16 & 0xff) / 255f,
                ((color >> 8) & 0xff) / 255f, (color & 0xff) / 255f);
            string textureName = Next(), rejection = Next();
            uint flags = _spriteWords[w + 5];
            sprites.Add(new WorldSprite(
                _spriteWords[w], _spriteWords[w + 1], tint, _spriteWords[w + 3],
                _spriteWords[w + 4] != 0, (flags & 1) != 0,
                new Vector3(_spriteValues[i * 6], _spriteValues[i * 6 + 1], _spriteValues[i * 6 + 2]),
                _spriteValues[i * 6 + 3], _spriteValues[i * 6 + 4], _spriteValues[i * 6 + 5],
                textureName, rejection, (flags & 2) != 0,
                _spriteWords[w + 6] == 0xffffffffu ? -1 : (int)_spriteWords[w + 6],
                _spriteWords[w + 7], (flags & 4) != 0));
        }
        return sprites;
    }

    /// <summary>One frame's world-icon export: the two flag bits, the icon count with
    /// its timers and entities, and the two packed tallies -- or null where unavailable.</summary>
    public static WorldIcons? GetWorldIcons(int max = 16)
    {
        if (TryGetAbiVersion() is null) return default;
        var timers = new uint[max];
        var entities = new uint[max];
        uint count = PeldelixHostGetWorldIcons(out uint packed, timers, entities, (uint)max);
        return new WorldIcons((packed & 1) != 0, (packed & 2) != 0, (int)count, timers, entities,
            (int)((packed >> 8) & 0xff), (packed >> 16) & 7);
    }

    /// <summary>The exported movie rectangle in viewport pixels, when active.</summary>
    public static Rect2? GetMovieRect()
    {
        if (TryGetAbiVersion() is null || PeldelixHostGetMovieRect(
            out float left, out float top, out float right, out float bottom) == 0) return default;
        // The guest reports edges and Rect2 wants origin plus size. For example, left 10 and right
        // 110 give width 100.
        return new Rect2(left, top, right - left, bottom - top);
    }

    /// <summary>The exported menu state word.</summary>
    public static uint FrontEndState()
    {
        return PeldelixHostGetFrontEndState();
    }

    /// <summary>One NUL-terminated UTF-8 string read out of a fixed-capacity export buffer.</summary>
    internal static string ReadUtf8(byte[] buffer, int start, out int next)
    {
        if (start < 0 || start >= buffer.Length) { next = buffer.Length; return string.Empty; }
        int end = start;
        while (end < buffer.Length && buffer[end] != 0) end++;
        // next points one past the terminator. When no terminator was found it lands beyond the
        // buffer, and the next call then returns empty with next set to the buffer length.
        next = end + 1;
        // Two NULs in a row give an empty string, not a decode of zero bytes.
        return end <= start ? string.Empty : Encoding.UTF8.GetString(buffer, start, end - start);
    }

    /// <summary>
    /// The in-game screen the guest reports right now and the entry slots that feed it. Null where
    /// unavailable -- and a read that reports null clears the cache, so an old answer cannot outlive it.
    /// </summary>
    public static InGameScreens? GetInGameScreens()
    {
        // The export is 36 words.
        uint[] words = _screenWords ??= new uint[36];
        if (PeldelixHostGetInGameScreen(words) == 0)
        {
            // Both the answer and the seen words are dropped, so the next non-null read always
            // rebuilds.
            _screenCache = default;
            _screenWordsSeen = null;
            return default;
        }
        // An unchanged export yields the cached answer instead of rebuilding an identical one.
        uint[] previous = _screenWordsSeen;
        // An unchanged export returns the same cached object, including its dictionary, not a
        // fresh one.
        if (previous != null && words.AsSpan().SequenceEqual(previous)) return _screenCache;
        var screenInside = new Dictionary<uint, int>();
        for (int slot = 0; slot < 30; slot++)
        {
            // Layout: word 3 is the screen, words 4–33 are the 30 entry slots (0 = empty), word 34
            // is the levels slot and word 35 is the levels entry.
            uint entry = words[4 + slot];
            if (entry != 0) screenInside[entry] = slot;
        }
        // The levels entry rides its own word, with its slot in the word before it.
        if (words[35] != 0) screenInside[words[35]] = (int)words[34];
        var exports = new InGameScreens(
            (InGameScreen)words[3],
            screenInside);
        // Keep a copy, not the scratch array itself. The next call overwrites `words` in place, so
        // an alias would always compare equal and serve a stale answer.
        _screenWordsSeen ??= new uint[36];
        Array.Copy(words, _screenWordsSeen, words.Length);
        _screenCache = exports;
        return exports;
    }

    /// <summary>True while a game is live; false at the hub or during level construction.</summary>
    public static bool IsInGame => PeldelixHostIsInGame() != 0;

    /// <summary>
    /// The local player's character and the second co-op occupant: 0 where unavailable, before the
    /// first character settles, or with no second seat.
    /// </summary>
    public static (uint Local, uint Second) CoopPlayerEntities()
    {
        if (TryGetAbiVersion() is null || !IsGuestUp) return (0u, 0u);
        PeldelixHostGetCoopPlayerEntities(out uint local, out uint second);
        return (local, second);
    }

    /// <summary>
    /// Hands one co-op net wire message up for the host to carry. False when
    /// the guest is not up, the ABI is too old for the export, or the send failed
    /// -- callers treat all three as "keep it and retry", never as a lost message.
    /// </summary>
    public static bool CoopSend(string message)
    {
        // An empty message is rejected before any guest call, and this counts as a failure like
        // the others.
        if (string.IsNullOrEmpty(message) || TryGetAbiVersion() is null || !IsGuestUp) return false;
        try { return PeldelixNetCoopSend(message) != 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// The local character's outgoing state messages, one per line of the export.
    /// Empty where unavailable or when the guest has nothing to send.
    /// </summary>
    public static string[] PlayerStateOutgoing()
    {
        if (TryGetAbiVersion() is null || !IsGuestUp) return Array.Empty<string>();
        uint count;
        try { count = PeldelixHostPlayerStateOutgoing(PlayerStateBuffer, (uint)PlayerStateBuffer.Length); }
        catch (DllNotFoundException) { return Array.Empty<string>(); }
        catch (EntryPointNotFoundException) { return Array.Empty<string>(); }
        // A count larger than the buffer is treated as nothing to send, not decoded.
        if (count == 0 || count > PlayerStateBuffer.Length) return Array.Empty<string>();
        return Encoding.UTF8.GetString(PlayerStateBuffer, 0, (int)count)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Hands one received state message up. False on anything that is not a
    /// <c>ps.</c> message, when the guest is not up, or when the guest refuses it.
    /// </summary>
    public static bool PlayerStateReceive(string message)
    {
        // The prefix is checked first, so a message that does not start with "ps." never reaches
        // the guest or the ABI probe.
        if (!message.StartsWith("ps.", StringComparison.Ordinal)) return false;
        if (TryGetAbiVersion() is null || !IsGuestUp) return false;
        byte[] bytes = Encoding.UTF8.GetBytes(message);
        try { return PeldelixHostPlayerStateReceive(bytes, (uint)bytes.Length) != 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>Which instance last drove the shared transform; 3 where unavailable.</summary>
    public static uint PlayerOwned()
    {
        if (TryGetAbiVersion() is null) return 3u;
        try { return PeldelixHostPlayerOwned(); }
        catch (DllNotFoundException) { return 3u; }
        catch (EntryPointNotFoundException) { return 3u; } // older guest build
    }

    /// <summary>What the owned transform last said about itself; empty until the owning instance has reported a real pose.</summary>
    public static string PlayerStateDescribe()
    {
        if (TryGetAbiVersion() is null || !IsGuestUp) return string.Empty;
        try
        {
            uint count = PeldelixHostPlayerStateDescribe(PlayerStateBuffer, (uint)PlayerStateBuffer.Length);
            return count == 0 || count > PlayerStateBuffer.Length
                ? string.Empty : Encoding.UTF8.GetString(PlayerStateBuffer, 0, (int)count);
        }
        catch (DllNotFoundException) { return string.Empty; }
        catch (EntryPointNotFoundException) { return string.Empty; }
    }

    /// <summary>The collectable keys per uid, as the guest reports them now. Clears the table and leaves it empty if the guest is unavailable.</summary>
    public static void CollectedKeys(Dictionary<uint, uint> into)
    {
        into.Clear();
        if (TryGetAbiVersion() is null || !IsGuestUp) return;
        try
        {
            uint count = PeldelixHostGetCollectedKeys(CollectedKeysBuffer, (uint)CollectedKeysBuffer.Length);
            for (uint i = 0; i < count; i++)
                into[CollectedKeysBuffer[i * 2]] = CollectedKeysBuffer[i * 2 + 1];
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { } // older guest build: nothing to send
    }

    /// <summary>Which front-end presentation the guest asks for this frame: 0 leave as-is, 1 first page, 2 second page.</summary>
    public static uint FrontEndPresentation()
    {
        if (TryGetAbiVersion() is null || !IsGuestUp) return 0;
        try { return PeldelixHostFrontEndPresentation(); }
        catch (DllNotFoundException) { return 0; }
        catch (EntryPointNotFoundException) { return 0; } // older guest build
    }

    /// <summary>
    /// The texts the guest caused to appear this frame. <c>words</c> receives the
    /// captured argument word stream; <c>units</c> the UTF-16 source text.
    /// Returns the word count filled, or 0 when unavailable.
    /// </summary>
    public static int TakeToldTexts(uint[] words, ushort[] units)
    {
        if (TryGetAbiVersion() is null || !IsGuestUp) return 0;
        try { return (int)PeldelixHostTakeToldTexts(words, (uint)words.Length, units, (uint)units.Length); }
        catch (DllNotFoundException) { return 0; }
        catch (EntryPointNotFoundException) { return 0; } // older guest build
    }

    /// <summary>
    /// The model file one headless-route serial carried, so the host builds against the guest's own answer instead of re-parsing the image too. Null where the serial is stale or the ABI carries nothing.
    /// </summary>
    public static string ToldHeadlessFile(uint presentation, uint serial)
    {
        if (TryGetAbiVersion() is null || !IsGuestUp) return null;
        try
        {
            var file = new byte[512];
            uint count = PeldelixHostToldHeadlessFile(presentation, serial, file, (uint)file.Length);
            return count == 0 ? null : Encoding.UTF8.GetString(file, 0, (int)count);
        }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
    }

    /// <summary>One element the headless route used, by its model identifier: the parent the
    /// directive named and the guest's own hash of the element name. False where the serial is stale.</summary>
    public static bool ToldHeadlessElement(uint presentation, uint serial, uint id,
        out uint parentId, out uint nameHash)
    {
        parentId = 0;
        nameHash = 0;
        if (TryGetAbiVersion() is null || !IsGuestUp) return false;
        try { return PeldelixHostToldHeadlessElement(presentation, serial, id, out parentId, out nameHash) != 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// The script statements the guest reported this frame, into the caller's buffer.
    /// Returns the count filled, or 0 where unavailable (older guest build).
    /// </summary>
    public static int TakeToldStatements(uint[] into)
    {
        if (TryGetAbiVersion() is null || !IsGuestUp) return 0;
        try { return (int)PeldelixHostTakeToldStatements(into, (uint)into.Length); }
        catch (DllNotFoundException) { return 0; }
        catch (EntryPointNotFoundException) { return 0; }
    }
    /// <summary>One inbound co-op net wire message, or null where none is waiting, the ABI is too old, or the guest is not up.</summary>
    public static string CoopReceive()
    {
        if (TryGetAbiVersion() is null || !IsGuestUp) return null;
        uint count;
        try { count = PeldelixNetCoopReceive(CoopInbox, (uint)CoopInbox.Length); }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
        // A count past the inbox size is treated as no message rather than read past the buffer.
        return count == 0 || count > CoopInbox.Length ? null : Encoding.UTF8.GetString(CoopInbox, 0, (int)count);
    }

    /// <summary>
    /// Asks the guest to connect the frame stream. False when the guest is not up,
    /// the connect failed, or the ABI does not carry the seam.
    /// </summary>
    public static bool SyncStreamConnect()
    {
        if (TryGetAbiVersion() is null || !IsGuestUp) return false;
        try { return PeldelixNetSyncConnect() != 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; } // older host/guest build
    }

    /// <summary>Where the stream stands; idle where unavailable.</summary>
    public static SyncStreamState SyncStreamStatus()
    {
        if (TryGetAbiVersion() is null || !IsGuestUp) return SyncStreamState.Idle;
        try { return (SyncStreamState)PeldelixNetSyncState(); }
        catch (DllNotFoundException) { return SyncStreamState.Idle; }
        catch (EntryPointNotFoundException) { return SyncStreamState.Idle; }
    }

    /// <summary>Hands one frame stream envelope up; the guest forwards it unchanged.</summary>
    public static bool SyncStreamSend(byte[] data, int length)
    {
        // The length is checked against the array before the guest sees it. A zero or oversized
        // length never crosses the boundary.
        if (length <= 0 || length > data.Length || TryGetAbiVersion() is null || !IsGuestUp) return false;
        try { return PeldelixNetSyncSend(data, (uint)length) != 0; }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>One received stream envelope into the caller's buffer; length 0 is 'nothing waiting'.</summary>
    public static int SyncStreamReceive(byte[] buffer)
    {
        if (TryGetAbiVersion() is null || !IsGuestUp) return 0;
        try
        {
            uint count = PeldelixNetSyncReceive(buffer, (uint)buffer.Length);
            // A reported size larger than the caller's buffer is treated as nothing waiting.
            return count == 0 || count > buffer.Length ? 0 : (int)count;
        }
        catch (DllNotFoundException) { return 0; }
        catch (EntryPointNotFoundException) { return 0; }
    }

    /// <summary>Close the stream's listener end; further envelopes are ignored.</summary>
    public static void SyncStreamClose()
    {
        if (TryGetAbiVersion() is null) return;
        try { PeldelixNetSyncClose(); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>Latest guest-owned simulation tick (one tick per 60 Hz frame), 0 before the guest has one.</summary>
    public static uint SimTick => PeldelixHostGetSimTick();

    /// <summary>
    /// Sets the guest's time base mode when <paramref name="set"/> is given, otherwise only queries it,
    /// and returns the active mode with the guard, discarded-step and watchdog counters.
    /// Null where the export is unavailable.
    /// </summary>
    public static (TimeBaseMode ActiveMode, ulong Guards, ulong DiscardedSteps, ulong Watchdog)? TimeBase(TimeBaseMode? set = null)
    {
        try
        {
            // -1 is the query-only code. Negative codes never set a mode: -2 and -3 open and close
            // a read window.
            return ((TimeBaseMode)PeldelixHostSetTimeBaseMode(set is { } mode ? (int)mode : -1,
                out ulong guards, out ulong discardedSteps, out ulong watchdog),
                guards, discardedSteps, watchdog);
        }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
    }

    /// <summary>
    /// The watchdog packs three fields into one word: bits 0–31 are lapses, bits 32–62 are
    /// unconsumed steps and bit 63 is the step-in-flight flag. For example, 0x8000000200000005
    /// unpacks to 5 lapses, 2 unconsumed steps and a step in flight.
    /// </summary>
    public static void UnpackTimeBaseWatchdog(ulong watchdog, out ulong lapses, out ulong unconsumedSteps, out bool stepInFlight)
    {
        lapses = watchdog & 0xffffffffUL;
        unconsumedSteps = (watchdog >> 32) & 0x7fffffffUL;
        stepInFlight = (watchdog & 0x8000000000000000UL) != 0;
    }

    /// <summary>Passes a query code to the time base and reports the active mode and watchdog; false where unavailable.</summary>
    private static bool TryQueryTimeBaseMode(int queryMode, out int activeMode, out ulong watchdog)
    {
        if (TryGetAbiVersion() != null)
        {
            try
            {
                activeMode = PeldelixHostSetTimeBaseMode(queryMode, out _, out _, out watchdog);
                return true;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
        activeMode = 0; watchdog = 0; return false;
    }

    /// <summary>The headless queue backlog (work owed but not yet executed); false where unavailable (real mode, or no integration).</summary>
    public static bool TryGetUnconsumedTimeBaseSteps(out ulong unconsumedSteps)
    {
        // The backlog is reported only in headless mode. In any other mode the unconsumed field is
        // not used and the method returns false.
        if (TryQueryTimeBaseMode(-1, out int active, out ulong watchdog) && active == (int)TimeBaseMode.Driven)
        {
            UnpackTimeBaseWatchdog(watchdog, out _, out unconsumedSteps, out _);
            return true;
        }
        unconsumedSteps = 0;
        return false;
    }

    /// <summary>Begins a synchronous read window and reports whether a step is in flight; false where the active mode is not headless.</summary>
    public static bool TryBeginTimeBaseReadWindow(out bool stepInFlight)
    {
        if (TryQueryTimeBaseMode(-2, out int active, out ulong watchdog) && active == (int)TimeBaseMode.Driven)
        {
            UnpackTimeBaseWatchdog(watchdog, out _, out _, out stepInFlight);
            return true;
        }
        stepInFlight = false;
        return false;
    }

    /// <summary>End a read window.</summary>
    public static void EndTimeBaseReadWindow()
    {
        TryQueryTimeBaseMode(-3, out _, out _);
    }

    /// <summary>Advance the owed steps toward the game.</summary>
    public static void AdvanceTimeBase(uint steps)
    {
        try { PeldelixHostAdvanceTimeBase(steps); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>Freezes or releases the guest's time base. Sets only on change.</summary>
    public static void SetTimeBaseFrozen(bool frozen)
    {
        int flag = frozen ? 1 : 0;
        if (_timeBaseFrozenState == flag) return;
        // The cached state changes only after the guest call returns. If the call throws, the next
        // call with the same value retries instead of being skipped.
        try { PeldelixHostSetTimeBaseFrozen((uint)flag); _timeBaseFrozenState = flag; }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>The simulation clock's latest reading as base and phase. Null where the ABI is too old or no reading has been taken yet.</summary>
    public static (double Base, uint Phase)? SimClock()
    {
        try
        {
            return PeldelixHostGetSimClock(out double b, out uint p) == 0 ? null : (b, p);
        }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
    }

    /// <summary>The last simulation clock reading the host sampled.</summary>
    public static (double Base, uint Phase)? LastSampledSimClock { get; private set; }

    /// <summary>
    /// The host's sampling decision for the clock interpolator: true when a fresh guest
    /// reading should be deferred -- in game, with a step in flight, a guest frame already
    /// published, and the last quiescent sample taken less than <paramref name="maxDeferUsec"/> ago.
    /// </summary>
    public static bool ShouldDeferInFlightGuestSample(bool isInGame, bool stepInFlight, uint publishedGuestFrame,
        ulong nowUsec, ulong lastQuiescentSampleUsec, ulong maxDeferUsec = 40000UL)
    {
        return isInGame && stepInFlight && publishedGuestFrame != 0 && lastQuiescentSampleUsec != 0
            && nowUsec >= lastQuiescentSampleUsec && nowUsec - lastQuiescentSampleUsec < maxDeferUsec;
    }

    /// <summary>
    /// This frame's one sample of the guest, taken at frame start: opens the time base's read
    /// window (closed again at frame end, or by granting steps), publishes the guest's
    /// presentation frame to <see cref="Peldelix.Core.Engine_GuestFrame"/> and reads the simulation clock into
    /// <see cref="LastSampledSimClock"/>. Without the guest-frame export the frame is synthesized
    /// from the sim tick. While a step is in flight in game, the last quiescent clock reading is
    /// kept for up to <see cref="MaxInFlightSampleDeferUsec"/>.
    /// </summary>
    public static void SampleGuestFrame()
    {
        if (TryGetAbiVersion() is null)
            return;
        TryBeginTimeBaseReadWindow(out bool stepInFlight);

        uint frame = 0;
        if (!_guestFrameExportMissing)
        {
            try { frame = PeldelixHostGetGuestFrame(); }
            catch (EntryPointNotFoundException) { _guestFrameExportMissing = true; }
        }
        if (_guestFrameExportMissing)
            frame = SyntheticGuestFrame();
        Peldelix.Core.Engine_GuestFrame.Publish(frame);

        ulong now = Time.GetTicksUsec();
        if (ShouldDeferInFlightGuestSample(IsGuestUp && IsInGame, stepInFlight, frame, now,
                _lastQuiescentSampleUsec, MaxInFlightSampleDeferUsec))
            return;
        LastSampledSimClock = SimClock();
        if (!stepInFlight)
            _lastQuiescentSampleUsec = now;
    }

    /// <summary>
    /// A half-step frame counter derived from the sim tick: twice the tick, plus one once
    /// 1/30 s of wall time has passed without a new tick; 0 before the guest has a tick.
    /// </summary>
    private static uint SyntheticGuestFrame()
    {
        uint tick = HostBridge.SimTick;
        if (tick == 0)
        {
            return 0;
        }
        double ticksUsec = Time.GetTicksUsec();
        if (tick != _syntheticTick)
        {
            _syntheticTick = tick;
            _syntheticTickUsec = ticksUsec;
            _syntheticHalf = false;
        }
        else if (!_syntheticHalf && ticksUsec - _syntheticTickUsec >= 1000000.0 / 30.0)
        {
            _syntheticHalf = true;
        }
        // Example: tick 100 gives frame 200, and 201 once about 33.3 ms pass with no new tick. The
        // half flag is set at most once per tick and is cleared when the tick changes.
        return tick * 2 + (_syntheticHalf ? 1u : 0u);
    }

    /// <summary>
    /// True when the last read of the active list filled its 4096-entry buffer, so the guest may
    /// have listed more effects than were read.
    /// </summary>
    public static bool ActiveFxSaturated { get; private set; }

    /// <summary>Every effect the guest's active list currently records.</summary>
    public static List<ActiveFx> GetActiveFx() => GetActiveFx(new List<ActiveFx>());

    /// <summary>
    /// Every effect the guest's active list currently records, into the caller's own list,
    /// cleared first.
    /// </summary>
    public static List<ActiveFx> GetActiveFx(List<ActiveFx> effects)
    {
        effects.Clear();
        if (TryGetAbiVersion() == null) return effects;
        _activeFx ??= new uint[MaxActiveFx * ActiveFxStride];
        uint reported = PeldelixHostGetActiveFx(_activeFx, MaxActiveFx);
        // A count equal to the 4096-entry capacity cannot be told apart from a longer list that
        // was cut off, so it is flagged as saturated.
        ActiveFxSaturated = reported >= MaxActiveFx;
        if (reported == 0) return effects;
        for (uint i = 0; i < reported; i++)
        {
            // Each effect takes 27 words. Floats travel as raw IEEE bits and are reinterpreted
            // with Bits, not converted numerically.
            int at = (int)i * ActiveFxStride;
            uint flags = _activeFx[at + 2];
            var origin = new Vector3(Bits(_activeFx[at + 4]),
                Bits(_activeFx[at + 5]), Bits(_activeFx[at + 6]));
            bool presence = (flags & 8) != 0;
            bool workRejected = (flags & 16) != 0;
            effects.Add(new ActiveFx(_activeFx[at], _activeFx[at + 16], _activeFx[at + 1], (flags & 1) != 0, (flags & 4) != 0, (flags & 2) != 0,
                _activeFx[at + 3], origin, GuestRows(_activeFx, at + 7, RowSlot((int)i), presence && !workRejected),
                presence, Bits(_activeFx[at + 17]), Bits(_activeFx[at + 18]), Bits(_activeFx[at + 19]),
                _activeFx[at + 20], _activeFx[at + 21], (flags & 32) != 0, (flags & 64) != 0,
                new Color(Bits(_activeFx[at + 22]), Bits(_activeFx[at + 23]), Bits(_activeFx[at + 24]), Bits(_activeFx[at + 25])),
                _activeFx[at + 26], (flags & 256) != 0, (flags & 128) != 0, workRejected));
        }
        return effects;
    }

    private static float Bits(uint raw) => BitConverter.Int32BitsToSingle((int)raw);

    /// <summary>
    /// One presence's baked path, point for point, into the caller's span. The copy is bounded by
    /// both the span and the shared float buffer; returns the number of points written.
    /// </summary>
    public static int GetFxSpline(uint handle, Span<Vector3> into)
    {
        if (TryGetAbiVersion() == null || into.Length == 0) return 0;

        // Capacity is counted in points. Each point takes three floats of the shared buffer, so it
        // is capped by both that buffer and the span.
        uint capacity = (uint)Math.Min(into.Length, _fxSpline.Length / 3);
        int count = (int)PeldelixHostGetFxSpline(handle, _fxSpline, capacity);

        for (int i = 0; i < count; i++)
            into[i] = new Vector3(_fxSpline[i * 3], _fxSpline[i * 3 + 1], _fxSpline[i * 3 + 2]);
        return count;
    }

    /// <summary>One caller-owned row slot per effect of the last read: the spans handed out index
    /// these arrays, so slot i stays intact until that effect's list is read again.</summary>
    private static Vector3[] RowSlot(int i)
    {
        while (_rowSlots.Count <= i) _rowSlots.Add(new Vector3[3]);
        return _rowSlots[i];
    }

}
