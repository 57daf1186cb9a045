/*
 * Wraps the native host bridge for starting, initialising and stepping the guest, and for reading
 * per-entity appearance data from it. Most reads pass two gates before calling native code:
 * TryGetAbiVersion must succeed, which fails once MarkUnusable has run or when the ABI does not
 * match, and IsGuestUp must hold. If an entry point is missing, a read returns an empty or default
 * value instead of throwing, and several reads remember that so they never call it again. Packed
 * word and byte buffers from native code are decoded into managed records. Many of these buffers
 * are static and reused, so results that point into them are overwritten by the next call of the
 * same kind.
 */
using System.Globalization;
using System.Text;
using Godot;
using Peldelix.Core;
using Peldelix.Save;

namespace Peldelix.Host;

/// <summary>
/// The managed side of the native host bridge: starts the guest, runs it one frame per
/// <see cref="Step"/>, and reads back what the launcher needs to know about it.
/// </summary>
public static partial class HostBridge
{
    /// <summary>Feed one controller's state to the guest, tagged with a receipt token.</summary>
    internal static void SetControllerStateTracked(
        int userIndex,
        bool connected,
        uint buttons,
        uint leftTrigger,
        uint rightTrigger,
        int thumbLx,
        int thumbLy,
        int thumbRx,
        int thumbRy,
        ulong receiptToken)
    {
        // The connected flag goes out as 1 or 0 and the index as unsigned;
        // GetControllerReadReceipt later reports which token a guest read actually saw.
        PeldelixHostSetControllerStateTracked(
            (uint)userIndex,
            connected ? 1 : 0,
            buttons,
            leftTrigger,
            rightTrigger,
            thumbLx,
            thumbLy,
            thumbRx,
            thumbRy,
            receiptToken);
    }

    /// <summary>Return the exact receipt token last handed to a guest raw-pad read.</summary>
    internal static ulong GetControllerReadReceipt(int userIndex) =>
        PeldelixHostGetControllerReadReceipt((uint)userIndex);

    /// <summary>
    /// What the guest last asked for the window, or 0 if it has not asked.
    /// </summary>
    public static uint GetRequestedVideoSize(out uint generation)
    {
        // A null buffer with zero capacity asks only for the numeric outputs; a native result of 0
        // maps to 0, while generation is written either way.
        return PeldelixHostGetRequestedVideo(null, 0u, out uint requested, out generation) == 0 ? 0u : requested;
    }

    /// <summary>
    /// The game's save root as the game sees it (<c>game:/Content/Users/&lt;uid&gt;</c>), or
    /// <c>null</c> if the guest has not mounted one.
    /// </summary>
    public static string? GetSaveRoot()
    {
        // Same two gates as the other reads: a usable, matching bridge and a live guest.
        if (TryGetAbiVersion() is null || !IsGuestUp)
            return null;

        // A fresh 32768-byte buffer per call; a zero native result means no root is mounted, and
        // otherwise Decode turns the buffer into a string.
        byte[] buffer = new byte[32768];
        return PeldelixHostGetSaveRoot(buffer, (uint)buffer.Length) == 0 ? null : Decode(buffer);
    }

    /// <summary>Why the bridge refuses every read; empty while it is usable.</summary>
    public static string UnusableReason { get; private set; } = "";
    /// <summary>
    /// Frame in which IsGuestUp last asked; a cached answer is reused only when it was taken in the
    /// current frame and was true.
    /// </summary>
    private static long _guestUpFrame = -1;
    /// <summary>
    /// The aim and look arrays are handed out inside GuestPostOps, so each GetAnimPostOps call
    /// overwrites what the previous call returned.
    /// </summary>
    private static readonly int[] _postAim = new int[5];     //  20 bytes, reused
    private static readonly int[] _postLook = new int[6];    //  24 bytes, reused
    private static readonly List<GuestPostOp> _postOps = new();
    /// <summary>
    /// One six-slot target array per op index, created on first use and then reused; ops past index
    /// 63 get a new array on every call.
    /// </summary>
    private static readonly Quaternion[][] _postTargets = new Quaternion[64][]; // 64 x 96 bytes, allocated once
    /// <summary>
    /// Starts at 256 words, which is 32 eight-word cloth rows; GetEntityClothPieces replaces it
    /// with a larger array when a caller asks for more rows.
    /// </summary>
    private static uint[] _clothWords = new uint[256];

    /// <summary>Four floats, read into rather than allocated per entity per frame.</summary>
    private static readonly float[] _viewSphere = new float[4];
    private static readonly uint[] _partMorphWords = new uint[816];

    /// <summary>
    /// Its full length is passed as capacity to the native texture-layer read, which writes into it
    /// on every call.
    /// </summary>
    internal static readonly uint[] _textureLayerWords = new uint[4560];

    /// <summary>The composites served for each entity, and the generation and word count they were decoded from.</summary>
    private static readonly System.Collections.Generic.Dictionary<uint, (uint Generation, uint Written, GuestTextureComposite[] Served)>
        _entityTextureLayers = new();
    private static readonly uint[] _boneMorphWords = new uint[1792];
    private static readonly List<GuestBoneMorph> _boneMorphs = new();

    private static readonly ByteStrings AttachmentDummies = new(Encoding.ASCII);
    private static readonly List<float[]> _gripMatrices = new();

    public static uint[] LastAttributeElements { get; private set; } = Array.Empty<uint>();
    public static uint[] LastAttributeNameHashes { get; private set; } = Array.Empty<uint>();

    /// <summary>
    /// Runs once, before any static member of the class is first used, so the install step always
    /// comes before the first native call made through this class.
    /// </summary>
    static HostBridge()
    {
        Peldelix.Core.Engine_NativeLibraries.Install();
    }

    /// <summary>The bridge's ABI version, or <c>null</c> if it is unusable, missing or not the expected one.</summary>
    public static int? TryGetAbiVersion()
    {
        // A null result here is what every guarded read treats as "no guest", whether the bridge
        // was marked unusable or reports another version.
        if (!Unusable && TryGetRawAbiVersion() is int version && version == ExpectedAbiVersion)
            return version;
        return null;
    }

    /// <summary>
    /// An empty reason means usable; only MarkUnusable sets a reason, and a successful Initialize
    /// clears it.
    /// </summary>
    private static bool Unusable => UnusableReason.Length != 0;

    public static void MarkUnusable(string reason)
    {
        // The first reason wins; later calls change nothing until a successful Initialize clears
        // the reason.
        if (Unusable)
            return;

        // An empty reason is replaced with default text so that Unusable becomes true, since
        // Unusable only tests the length.
        UnusableReason = reason.Length != 0 ? reason : "the session gave up on the guest";
        GD.PrintErr("[host] the bridge is now REFUSING every read: " + UnusableReason
            + ". Anything that polls the guest will behave as though there is none, which is the honest answer.");
    }

    /// <summary>The ABI version the native library reports, whatever it is, or <c>null</c> if it cannot be loaded.</summary>
    public static int? TryGetRawAbiVersion()
    {
        // Only a successful load is cached; a missing library or entry point returns null without
        // caching, so the next call tries again.
        if (_rawAbiVersion is int known)
            return known;

        try
        {
            _rawAbiVersion = PeldelixHostBridgeAbiVersion();
            return _rawAbiVersion;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    public static void NoteEngineError(string text)
    {
        // GetValueOrDefault gives 0 when the library cannot be loaded, so the note is dropped
        // unless the version matches; Unusable is not checked here.
        if (TryGetRawAbiVersion().GetValueOrDefault() != ExpectedAbiVersion)
            return;
        PeldelixHostNoteEngineError(text);
    }

    public static void NoteEngineState(string text)
    {
        if (TryGetRawAbiVersion().GetValueOrDefault() != ExpectedAbiVersion)
            return;
        PeldelixHostNoteEngineState(text);
    }

    /// <summary>
    /// A native result of 1 is success, and the message comes from the buffer; a missing library or
    /// a stale entry point becomes a failed result instead of an exception.
    /// </summary>
    public static ProbeResult ProbeGuestMemory()
    {
        byte[] buffer = new byte[MessageCapacity];
        try
        {
            return new ProbeResult(PeldelixHostProbeGuestMemory(buffer, (nuint)buffer.Length) == 1, Decode(buffer));
        }
        catch (DllNotFoundException)
        {
            return new ProbeResult(false, Peldelix.Core.Engine_NativeLibraries.FileNameFor(Library)
                + " not found. Build it with PELDELIX_BUILD_HOST_BRIDGE=ON, or set PELDELIX_NATIVE_DIR to its output directory.");
        }
        catch (EntryPointNotFoundException e)
        {
            return new ProbeResult(false, "stale host bridge: " + e.Message);
        }
    }

    public static ProbeResult Start(string gameDirectory, params string[] arguments)
    {
        byte[] buffer = new byte[MessageCapacity];
        // Arguments travel as one newline-separated string; a null or empty params array becomes
        // an empty string.
        string joined = arguments is { Length: > 0 } ? string.Join('\n', arguments) : string.Empty;
        try
        {
            return new ProbeResult(PeldelixHostStart(gameDirectory, joined, buffer, (nuint)buffer.Length) == 1, Decode(buffer));
        }
        catch (DllNotFoundException)
        {
            return new ProbeResult(false, Peldelix.Core.Engine_NativeLibraries.FileNameFor(Library)
                + " not found. Build it with PELDELIX_BUILD_HOST_BRIDGE=ON, or set PELDELIX_NATIVE_DIR to its output directory.");
        }
        catch (EntryPointNotFoundException e)
        {
            return new ProbeResult(false, "stale host bridge: " + e.Message);
        }
    }

    public static bool IsRunning => PeldelixHostIsRunning() == 1;

    /// <summary>
    /// Whether the guest is up. A positive answer is kept for the rest of the frame it was taken in;
    /// a negative one is asked again.
    /// </summary>
    public static bool IsGuestUp
    {
        get
        {
            // The first access calls the entry point once only to learn whether it exists; that
            // call's answer is discarded.
            if (_hasGuestUpProbe is null)
            {
                try
                {
                    PeldelixHostIsGuestUp();
                    _hasGuestUpProbe = true;
                }
                catch (EntryPointNotFoundException)
                {
                    _hasGuestUpProbe = false;
                }
            }

            long frame = Engine_FramePhases.FrameIndex;
            // Only a true answer is reused within a frame; a false one is asked again on every
            // access, so a guest that comes up mid-frame is seen at once.
            if (frame == _guestUpFrame && _guestUp)
                return _guestUp;

            // Bridges without the guest-up entry point fall back to IsRunning.
            _guestUp = _hasGuestUpProbe.GetValueOrDefault() ? PeldelixHostIsGuestUp() == 1 : IsRunning;
            _guestUpFrame = frame;
            return _guestUp;
        }
    }

    public static int ExitCode => PeldelixHostExitCode();

    public static string Status
    {
        get
        {
            byte[] buffer = new byte[MessageCapacity];
            PeldelixHostStatus(buffer, (nuint)buffer.Length);
            return Decode(buffer);
        }
    }

    public static ProbeResult Join()
    {
        byte[] buffer = new byte[MessageCapacity];
        return new ProbeResult(PeldelixHostJoin(buffer, (nuint)buffer.Length) == 1, Decode(buffer));
    }

    public static ProbeResult Initialize(string gameDirectory, params string[] arguments)
    {
        byte[] buffer = new byte[MessageCapacity];
        // The caller's arguments come first, followed by the three fixed options; null arguments
        // count as none.
        var all = new List<string>(arguments ?? Array.Empty<string>())
        {
            "--user_data_root=" + Engine_AppRoot.SaveDirectory,
            "--content_title_folders=" + Engine_SaveLayout.TitleFoldersArgument(),
            "--cache_root=" + Engine_AppRoot.CacheDirectory,
        };
        string joined = string.Join('\n', all);
        try
        {
            // These paths are handed over before PeldelixHostInitialize is called.
            PeldelixHostSetAppRoot(Engine_AppRoot.Path);
            PeldelixHostSetConfigPath(Engine_AppRoot.ConfigPath);
            PeldelixHostSetLogDirectory(Engine_Title.Active.LogsDirectory);
            int result = PeldelixHostInitialize(gameDirectory, joined, buffer, (nuint)buffer.Length);
            // Success clears any earlier MarkUnusable reason so guarded reads work again; failure
            // leaves the reason as it was.
            if (result == 1)
                UnusableReason = string.Empty;
            return new ProbeResult(result == 1, Decode(buffer));
        }
        catch (DllNotFoundException)
        {
            return new ProbeResult(false, Peldelix.Core.Engine_NativeLibraries.FileNameFor(Library)
                + " not found. Build it with PELDELIX_BUILD_HOST_BRIDGE=ON, or set PELDELIX_NATIVE_DIR to its output directory.");
        }
        catch (EntryPointNotFoundException e)
        {
            return new ProbeResult(false, "stale host bridge: " + e.Message);
        }
    }

    /// <summary>Run the guest for one frame.</summary>
    public static bool Step() => PeldelixHostStep() == 1;

    public static string HostedStatus
    {
        get
        {
            byte[] buffer = new byte[MessageCapacity];
            PeldelixHostHostedStatus(buffer, (nuint)buffer.Length);
            return Decode(buffer);
        }
    }

    public static List<GuestWornItem> GetEntityWornItems(uint entity)
    {
        var items = new List<GuestWornItem>();
        // Entity 0 is never queried and yields an empty list.
        if (entity == 0 || TryGetAbiVersion() is null || !IsGuestUp)
            return items;

        // 128 words holds at most 64 items of two words each: an item value, then flag bits.
        uint[] words = new uint[128];
        uint count;
        try
        {
            count = PeldelixHostGetEntityWornItems(entity, words, (uint)words.Length);
        }
        catch (EntryPointNotFoundException)
        {
            return items;
        }

        // The loop stops at the native count or at the end of the buffer. Example: count 2 with
        // words [a,1,b,3] gives (a, true, false) and (b, true, true).
        for (uint i = 0; i < count && 2 * i + 1 < words.Length; i++)
        {
            uint flags = words[2 * i + 1];
            items.Add(new GuestWornItem(words[2 * i], (flags & 1) != 0, (flags & 2) != 0));
        }
        return items;
    }

    public static GuestPostOps? GetAnimPostOps(uint entity)
    {
        if (entity == 0 || TryGetAbiVersion() is null || !IsGuestUp)
            return null;

        // The buffer is allocated once and reused; the 13 header words are cleared so that values
        // left over from an earlier entity cannot pass the emptiness check below.
        uint[] words = _postOpWords ??= new uint[1869];
        Array.Clear(words, 0, 13);
        uint count;
        try
        {
            count = PeldelixHostGetAnimPostOps(entity, words, (uint)words.Length);
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }

        // Header layout: words 0 and 1 are flags, 2–6 are aim, and 7–12 are look. The result is
        // null when both flags and the first aim and first look words are all zero.
        if (words[0] == 0 && words[1] == 0 && words[2] == 0 && words[7] == 0)
            return null;

        int[] aim = _postAim;
        int[] look = _postLook;
        for (int i = 0; i < 5; i++)
            aim[i] = (int)words[2 + i];
        for (int i = 0; i < 6; i++)
            look[i] = (int)words[7 + i];

        List<GuestPostOp> ops = _postOps;
        ops.Clear();
        // Ops start after the header. Each op has five words (value, kind, int, two floats)
        // followed by four float bits per quaternion target: kind 0 has 5 targets, any other kind
        // has 6. Example: a kind 0 op at word 13 spans 25 words, so the next op starts at 38.
        int at = 13;
        for (uint op = 0; op < count; op++)
        {
            // A truncated op ends decoding; ops decoded before it are kept.
            if (at + 5 > words.Length)
                break;

            int kind = (int)words[at + 1];
            int targetCount = kind == 0 ? 5 : 6;
            if (at + 5 + 4 * targetCount > words.Length)
                break;

            Quaternion[] targets = ops.Count >= _postTargets.Length
                ? new Quaternion[6]
                : (_postTargets[ops.Count] ??= new Quaternion[6]);
            for (int t = 0; t < targetCount; t++)
            {
                int w = at + 5 + 4 * t;
                targets[t] = new Quaternion(
                    BitConverter.UInt32BitsToSingle(words[w]),
                    BitConverter.UInt32BitsToSingle(words[w + 1]),
                    BitConverter.UInt32BitsToSingle(words[w + 2]),
                    BitConverter.UInt32BitsToSingle(words[w + 3]));
            }

            ops.Add(new GuestPostOp(
                words[at],
                kind,
                (int)words[at + 2],
                BitConverter.UInt32BitsToSingle(words[at + 3]),
                BitConverter.UInt32BitsToSingle(words[at + 4]),
                targets));
            at += 5 + 4 * targetCount;
        }

        // The aim, look and ops collections are the shared static ones, so they are valid only
        // until the next call.
        return new GuestPostOps(words[0] != 0, words[1] != 0, aim, look, ops);
    }

    public static bool GetEntityDrawRange(uint entity, out float distance, out float fadeFactor)
    {
        // Both outputs stay zero on every failure path; true means the native call returned
        // nonzero.
        distance = 0f;
        fadeFactor = 0f;
        if (entity == 0 || TryGetAbiVersion() is null || !IsGuestUp)
            return false;

        try
        {
            return PeldelixHostGetEntityDrawRange(entity, out distance, out fadeFactor) != 0;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    public static bool GetEntityClothDistance(uint entity, out float distance)
    {
        distance = 0f;
        if (entity == 0 || TryGetAbiVersion() is null || !IsGuestUp)
            return false;

        try
        {
            return PeldelixHostGetEntityClothDistance(entity, out distance) != 0;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    public static uint? GetEntityCasterFlags(uint entity)
    {
        // Once the entry point is known to be missing, the call is skipped for good.
        if (entity == 0 || _casterFlagsMissing || TryGetAbiVersion() is null || !IsGuestUp)
            return null;

        try
        {
            uint flags = PeldelixHostGetEntityCasterFlags(entity);
            // The ClothNotStated sentinel from native code means the guest has no answer, which
            // maps to null.
            return flags != ClothNotStated ? (uint?)flags : null;
        }
        catch (EntryPointNotFoundException)
        {
            _casterFlagsMissing = true;
            return null;
        }
    }

    public static uint GetEntityLightZone(uint entity)
    {
        // Returns 1 whenever the value cannot be read: entity 0, a missing entry point, or a
        // failed gate.
        if (entity == 0 || _lightZoneMissing || TryGetAbiVersion() is null || !IsGuestUp)
            return 1u;

        try
        {
            return PeldelixHostGetEntityLightZone(entity);
        }
        catch (EntryPointNotFoundException)
        {
            _lightZoneMissing = true;
            return 1u;
        }
    }

    public static uint GetEntityOwnLightZone(uint entity)
    {
        if (entity == 0 || TryGetAbiVersion() is null || !IsGuestUp)
            return 1u;

        // Without its own entry point this falls back to GetEntityLightZone, which may itself
        // return the default 1.
        if (_ownLightZoneMissing)
            return GetEntityLightZone(entity);

        try
        {
            return PeldelixHostGetEntityOwnLightZone(entity);
        }
        catch (EntryPointNotFoundException)
        {
            _ownLightZoneMissing = true;
            return GetEntityLightZone(entity);
        }
    }

    public static bool? GetEntityPoseGate(uint entity)
    {
        if (entity == 0 || _poseGateMissing || TryGetAbiVersion() is null || !IsGuestUp)
            return null;

        try
        {
            // 0 and 1 map to false and true; any other native value means no answer.
            switch (PeldelixHostGetEntityPoseGate(entity))
            {
                case 0:
                    return false;
                case 1:
                    return true;
                default:
                    return null;
            }
        }
        catch (EntryPointNotFoundException)
        {
            _poseGateMissing = true;
            return null;
        }
    }

    /// <summary>Whether the bridge answers cloth queries at all; asked once and remembered.</summary>
    public static bool ClothStated
    {
        get
        {
            // Only a definite answer is cached; a failed ABI gate returns false uncached, so the
            // next access asks again.
            if (_clothStated is bool known)
                return known;

            if (TryGetAbiVersion() is null)
                return false;

            try
            {
                // The probe uses entity 0 and one row of capacity; any answer other than
                // ClothNotStated counts as support.
                _clothStated = PeldelixHostGetEntityClothPieces(0u, _clothWords, 1u) != ClothNotStated;
            }
            catch (EntryPointNotFoundException)
            {
                _clothStated = false;
            }
            return _clothStated.Value;
        }
    }

    public static int GetEntityClothPieces(uint entity, GuestClothPiece[] into)
    {
        if (entity == 0 || into.Length == 0 || !ClothStated || !IsGuestUp)
            return 0;

        // The buffer grows to eight words per requested row and never shrinks. Example: 40 rows
        // need 320 words, which replaces the 256-word array.
        if (_clothWords.Length < into.Length * 8)
            _clothWords = new uint[into.Length * 8];

        // Capacity is passed in rows, not words; a ClothNotStated result decodes nothing.
        uint rows = PeldelixHostGetEntityClothPieces(entity, _clothWords, (uint)into.Length);
        return rows != ClothNotStated ? DecodeClothPieces(_clothWords, (int)rows, into) : 0;
    }

    /// <summary>Decode eight-word cloth rows into <paramref name="into"/>; returns how many were decoded.</summary>
    public static int DecodeClothPieces(ReadOnlySpan<uint> words, int rows, Span<GuestClothPiece> into)
    {
        // The count is clamped to the rows reported, the room in into, and the whole rows in
        // words. Example: rows 10, into 8, words 72 gives min(10, 8, 9) = 8.
        int count = Math.Min(Math.Min(rows, into.Length), words.Length / 8);
        for (int i = 0; i < count; i++)
        {
            // Row layout: words 0 and 1 are unsigned, 2 is an int, bits 0 and 1 of word 3 are
            // flags, then an int, an unsigned and an int; word 7 is not read.
            ReadOnlySpan<uint> row = words.Slice(i * 8, 8);
            into[i] = new GuestClothPiece(
                row[0],
                row[1],
                (int)row[2],
                (row[3] & 1) != 0,
                (row[3] & 2) != 0,
                (int)row[4],
                row[5],
                (int)row[6]);
        }
        return count;
    }

    public static int GetClothPieceVertices(uint key, int index, float[] into, out double frame)
    {
        frame = 0d;
        if (key == 0 || index < 0 || !ClothStated || !IsGuestUp)
            return 0;

        // Capacity is counted in vertices of 12 floats each, so a 1200-float array allows 100; the
        // native result is the count returned.
        return (int)PeldelixHostGetClothPieceVertices(key, (uint)index, into, (uint)(into.Length / 12), out frame);
    }

    public static (Vector3 Centre, float Radius)? GetEntityViewSphere(uint entity)
    {
        if (entity == 0 || _viewSphereMissing || TryGetAbiVersion() is null || !IsGuestUp)
            return null;

        try
        {
            // The shared four-float buffer is filled only when the native call returns 1; its
            // values are copied into the returned tuple.
            if (PeldelixHostGetEntityViewSphere(entity, _viewSphere) != 1u)
                return null;
            return (new Vector3(_viewSphere[0], _viewSphere[1], _viewSphere[2]), _viewSphere[3]);
        }
        catch (EntryPointNotFoundException)
        {
            _viewSphereMissing = true;
            return null;
        }
    }

    public static List<GuestPartHides> GetEntityPartHides(uint entity) =>
        ParsePartHides(GetEntityPartHidesText(entity));

    public static ReadOnlySpan<byte> GetEntityPartHidesText(uint entity)
    {
        if (entity == 0 || TryGetAbiVersion() is null || !IsGuestUp)
            return ReadOnlySpan<byte>.Empty;

        // The returned span points into this shared buffer and is valid only until the next call;
        // the leading zero empties it if the native side writes nothing.
        byte[] text = _partHidesText ??= new byte[8192];
        text[0] = 0;
        uint written;
        try
        {
            written = PeldelixHostGetEntityPartHides(entity, text, (uint)text.Length);
        }
        catch (EntryPointNotFoundException)
        {
            return ReadOnlySpan<byte>.Empty;
        }

        if (written == 0)
            return ReadOnlySpan<byte>.Empty;

        // The text ends at the first zero byte, or at the end of the buffer if there is none.
        int end = Array.IndexOf(text, (byte)0);
        return new ReadOnlySpan<byte>(text, 0, end < 0 ? text.Length : end);
    }

    /// <summary>
    /// One line per part: hex part id, first slot, 1 if every slot is hidden, and optionally a
    /// semicolon-separated slot list.
    /// </summary>
    public static List<GuestPartHides> ParsePartHides(ReadOnlySpan<byte> text)
    {
        var hides = new List<GuestPartHides>();
        if (text.IsEmpty)
            return hides;

        // Empty lines are dropped, but empty fields are kept, so a double space shifts later
        // fields. Lines with fewer than three fields, or whose first two fields fail to parse, are
        // skipped. Example: "1a 2 1 3;4" gives part 0x1A, slot 2, Body true, and slots "3" and
        // "4".
        foreach (string line in Encoding.ASCII.GetString(text).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] fields = line.Split(' ', StringSplitOptions.None);
            if (fields.Length >= 3
                && uint.TryParse(fields[0], NumberStyles.HexNumber, null, out uint part)
                && int.TryParse(fields[1], out int fromSlot))
            {
                string[] slots = fields.Length >= 4 && fields[3].Length != 0
                    ? fields[3].Split(';', StringSplitOptions.RemoveEmptyEntries)
                    : Array.Empty<string>();
                // Only the exact text "1" sets Body.
                hides.Add(new GuestPartHides(part, fromSlot, fields[2] == "1", slots));
            }
        }
        return hides;
    }

    public static float GetBoneMorphHeight(uint entity)
    {
        if (entity == 0 || TryGetAbiVersion() is null || !IsGuestUp)
            return 0f;

        try
        {
            // The native value arrives as raw float bits; NaN or infinity is reported as 0.
            float height = BitConverter.UInt32BitsToSingle(PeldelixHostGetBoneMorphHeight(entity));
            return float.IsFinite(height) ? height : 0f;
        }
        catch (EntryPointNotFoundException)
        {
            return 0f;
        }
    }

    public static ulong PartMorphStatements { get; private set; }
    public static ulong PartMorphsMorphed { get; private set; }

    /// <summary>
    /// The guest's part morphs for one entity. When <paramref name="knownParts"/> was decoded at
    /// the generation the guest reports now, it is handed back unchanged.
    /// </summary>
    public static GuestPartMorph[] GetEntityPartMorphs(
        uint entity,
        out uint generation,
        uint? knownGeneration = null,
        GuestPartMorph[]? knownParts = null)
    {
        generation = 0u;
        if (entity == 0 || TryGetAbiVersion() is null || !IsGuestUp)
            return Array.Empty<GuestPartMorph>();

        uint[] words = _partMorphWords;
        uint written;
        try
        {
            written = PeldelixHostGetEntityPartMorphs(entity, words, (uint)words.Length, out generation, out ulong counters);
            // The low 32 bits count statements and the high 32 bits count morphed parts. Example:
            // 0x0000000500000003 gives 3 and 5.
            PartMorphStatements = counters & 0xFFFFFFFFul;
            PartMorphsMorphed = counters >> 32;
        }
        catch (EntryPointNotFoundException)
        {
            return Array.Empty<GuestPartMorph>();
        }

        // This check comes after the native call, so the counters and the generation always
        // refresh and only decoding is skipped. It also comes before the written check, so known
        // parts are returned even when nothing was written.
        if (knownParts != null && knownGeneration == generation)
            return knownParts;

        if (written == 0)
            return Array.Empty<GuestPartMorph>();

        var morphs = new List<GuestPartMorph>();
        int at = 0;
        // Each record is a part value and a count, followed by that many (value, weight-bits)
        // pairs. A non-positive count or an overrun ends decoding. Example: [p,2,a,w1,b,w2] gives
        // one morph with two weights.
        while (at + 2 <= written)
        {
            uint part = words[at];
            int count = (int)words[at + 1];
            at += 2;
            if (count <= 0 || at + count * 2 > written)
                break;

            var weights = new (uint, float)[count];
            for (int i = 0; i < count; i++)
            {
                float weight = BitConverter.UInt32BitsToSingle(words[at + i * 2 + 1]);
                // Non-finite weights become 0.
                weights[i] = (words[at + i * 2], float.IsFinite(weight) ? weight : 0f);
            }
            at += count * 2;
            morphs.Add(new GuestPartMorph(part, weights));
        }
        return morphs.ToArray();
    }

    // ----------------------------------------------------------------------
    // Texture layering.

    public static ulong TextureLayerStatements { get; private set; }

    /// <summary>
    /// The guest's texture composites for one entity. Decoded again only when the generation or
    /// the number of words written has changed since the last read for that entity.
    /// </summary>
    public static GuestTextureComposite[] GetEntityTextureLayers(uint entity, out uint generation)
    {
        generation = 0u;
        if (entity == 0 || TryGetAbiVersion() is null || !IsGuestUp)
            return Array.Empty<GuestTextureComposite>();

        uint[] words = _textureLayerWords;
        uint written;
        try
        {
            written = PeldelixHostGetEntityTextureLayers(entity, words, (uint)words.Length, out generation, out ulong statements);
            // The statement counter updates on every successful native call, including cache hits.
            TextureLayerStatements = statements;
        }
        catch (EntryPointNotFoundException)
        {
            return Array.Empty<GuestTextureComposite>();
        }

        // A cached entry is served only when both the generation and the written word count match.
        if (_entityTextureLayers.TryGetValue(entity, out var cached)
            && cached.Generation == generation
            && cached.Written == written)
            return cached.Served;

        GuestTextureComposite[] served = DecodeTextureLayers(words, written);
        _entityTextureLayers[entity] = (generation, written, served);
        return served;
    }

    /// <summary>
    /// Each row is the original texture, a word holding the layer count (low 16 bits) and the row's
    /// kind, then seven words per layer. Kind 3 rows are colour masks, folded onto their original.
    /// </summary>
    internal static GuestTextureComposite[] DecodeTextureLayers(uint[] words, uint written)
    {
        if (written == 0)
            return Array.Empty<GuestTextureComposite>();

        // The first pass counts rows so arrays can be sized. A row with no layers or one that
        // overruns stops it, so the second pass visits only rows counted here.
        int compositeCount = 0;
        int maskCount = 0;
        int at = 0;
        while (at + 2 <= written)
        {
            // The low 16 bits hold the layer count and the high 16 bits hold the kind. Example:
            // 0x00030002 is kind 3 with 2 layers.
            int layerCount = (int)words[at + 1] & 0xFFFF;
            uint kind = words[at + 1] >> 16;
            at += 2;
            if (layerCount <= 0 || at + layerCount * 7 > written)
                break;

            at += layerCount * 7;
            if (kind == 3)
                maskCount++;
            else
                compositeCount++;
        }

        if (compositeCount == 0 && maskCount == 0)
            return Array.Empty<GuestTextureComposite>();

        var composites = new GuestTextureComposite[compositeCount];
        List<(uint, GuestTextureLayer[])>? masks =
            maskCount == 0 ? null : new List<(uint, GuestTextureLayer[])>(maskCount);
        int filled = 0;
        at = 0;
        // The second pass runs until it has placed as many composites and masks as the first pass
        // counted.
        while (filled + (masks?.Count ?? 0) < compositeCount + maskCount)
        {
            uint original = words[at];
            int layerCount = (int)words[at + 1] & 0xFFFF;
            uint kind = words[at + 1] >> 16;
            at += 2;

            var layers = new GuestTextureLayer[layerCount];
            for (int i = 0; i < layerCount; i++)
            {
                int w = at + i * 7;
                // Kind 1 layers read words 0, 1, 2, 6 and 4, with defaults for the rest; other
                // kinds read words 0 to 6 and pass 0 last, and kind 3 forces the second field to
                // 4.
                layers[i] = kind == 1
                    ? new GuestTextureLayer(
                        words[w],
                        (int)words[w + 1],
                        BitConverter.UInt32BitsToSingle(words[w + 2]),
                        false,
                        0u,
                        0f,
                        words[w + 6],
                        words[w + 4])
                    : new GuestTextureLayer(
                        words[w],
                        (int)(kind == 3 ? 4u : words[w + 1]),
                        BitConverter.UInt32BitsToSingle(words[w + 2]),
                        words[w + 3] != 0,
                        words[w + 4],
                        BitConverter.UInt32BitsToSingle(words[w + 5]),
                        words[w + 6],
                        0u);
            }
            at += layerCount * 7;

            if (kind == 3)
                masks!.Add((original, layers));
            else
                composites[filled++] = new GuestTextureComposite(original, layers, kind == 1, kind == 2);
        }

        // Folding happens only when at least one kind 3 row was decoded.
        return masks != null ? FoldColourMasks(composites, masks) : composites;
    }

    /// <summary>
    /// Append each mask's layers to the plain composite for the same original, or to a new
    /// composite with a single base layer when there is none.
    /// </summary>
    private static GuestTextureComposite[] FoldColourMasks(
        GuestTextureComposite[] composites,
        List<(uint, GuestTextureLayer[])> masks)
    {
        // The list is a copy, so the input array is left unchanged. Because updates go back into
        // the list, several masks for the same original accumulate on one composite.
        var folded = new List<GuestTextureComposite>(composites);
        foreach ((uint original, GuestTextureLayer[] maskLayers) in masks)
        {
            int target = -1;
            for (int i = 0; i < folded.Count; i++)
            {
                if (folded[i].Original == original && !folded[i].Overlay && !folded[i].Wildcard)
                {
                    target = i;
                    break;
                }
            }

            // With no plain composite to join, the base is a single layer of the original at
            // weight 1. Example: a two-layer composite plus a one-layer mask gives three layers.
            GuestTextureLayer[] baseLayers = target < 0
                ? new[] { new GuestTextureLayer(original, 0, 1f, false, 0u, 0f, 0u, 0u) }
                : folded[target].Layers;

            var layers = new GuestTextureLayer[baseLayers.Length + maskLayers.Length];
            baseLayers.CopyTo(layers, 0);
            maskLayers.CopyTo(layers, baseLayers.Length);

            if (target >= 0)
            {
                GuestTextureComposite composite = folded[target];
                // The with expression makes a modified copy, which must be written back into the
                // list to take effect.
                composite = composite with { Layers = layers };
                folded[target] = composite;
            }
            else
            {
                // A later mask for the same original will find this new composite and append to
                // it.
                folded.Add(new GuestTextureComposite(original, layers, false, false));
            }
        }
        return folded.ToArray();
    }
}
