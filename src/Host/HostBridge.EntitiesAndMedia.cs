/*
 * Reads guest state across the native bridge and turns it into managed values: bone morphs,
 * animation masks and leaves, attachments and grips, stated effects, entity walks and poses, media
 * and audio, UI attributes, menus, map markers and light and geometry buffers. Most readers first
 * check TryGetAbiVersion, and often IsGuestUp. They then fill a static word buffer that is reused
 * across calls and decode fixed-width records by stride, reading uint words as floats with
 * Int32BitsToSingle. Several readers return or fill shared static storage, so the next call to the
 * same method overwrites an earlier result. Exports that may be absent are wrapped in
 * EntryPointNotFoundException handlers, and some of these set a *Missing flag so that later calls
 * skip the native call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Godot;
using LiveAttribute = Peldelix.Ui.Engine_UiModel.LiveAttribute;
using PauseState = Peldelix.Ui.Engine_UiModel.PauseState;
using MenuBoxState = Peldelix.Ui.Engine_UiModel.MenuBoxState;

namespace Peldelix.Host;

public static partial class HostBridge
{
    /// <summary>
    /// Returns the shared _boneMorphs list, which is cleared at the start of every call, so a
    /// caller holding a previous result sees it emptied and refilled. Entity 0 is treated as no
    /// entity.
    /// </summary>
    public static List<GuestBoneMorph> GetBoneMorph(uint entity)
    {
        List<GuestBoneMorph> morphs = _boneMorphs;
        morphs.Clear();
        if (entity == 0 || !TryGetAbiVersion().HasValue || !IsGuestUp)
            return morphs;
        uint[] words = _boneMorphWords;
        uint count;
        // A missing export yields the empty list. No flag is set, so the export is tried again on
        // every call.
        try { count = PeldelixHostGetBoneMorph(entity, words, (uint)words.Length); }
        catch (EntryPointNotFoundException) { return morphs; }
        for (int i = 0; i < count; i++)
        {
            // Each morph is BoneMorphWords wide. Word 0 is an int index, words 1–3 form the first
            // vector and words 4–6 the second. For example, morph 2 starts at word 2 *
            // BoneMorphWords.
            int o = i * BoneMorphWords;
            morphs.Add(new GuestBoneMorph(
                (int)words[o],
                new Vector3(System.BitConverter.Int32BitsToSingle((int)words[o + 1]),
                            System.BitConverter.Int32BitsToSingle((int)words[o + 2]),
                            System.BitConverter.Int32BitsToSingle((int)words[o + 3])),
                new Vector3(System.BitConverter.Int32BitsToSingle((int)words[o + 4]),
                            System.BitConverter.Int32BitsToSingle((int)words[o + 5]),
                            System.BitConverter.Int32BitsToSingle((int)words[o + 6]))));
        }
        return morphs;
    }

    public static byte[] GetAnimMask(uint node, out uint skeletonId)
    {
        // On the early return skeletonId stays 0. After the native call it holds whatever the
        // bridge wrote, even when the mask comes back empty.
        skeletonId = 0;
        if (node == 0 || !TryGetAbiVersion().HasValue || !IsGuestUp)
            return System.Array.Empty<byte>();
        byte[] mask = new byte[256];
        uint count = PeldelixHostGetAnimMask(node, mask, (uint)mask.Length, out skeletonId);
        if (count == 0)
            return System.Array.Empty<byte>();
        // Resize returns a new array holding the first count bytes, so a count of 40 yields a
        // 40-byte mask.
        System.Array.Resize(ref mask, (int)count);
        return mask;
    }

    /// <summary>
    /// Fills the caller's list, which is cleared first. The return value is therefore the number of
    /// records the bridge reported.
    /// </summary>
    public static int GetAttachments(List<GuestAttachment> into)
    {
        into.Clear();
        if (!TryGetAbiVersion().HasValue || !IsGuestUp)
            return 0;
        // Both buffers are allocated once, at full MaxAttachments capacity, and reused on every
        // later call.
        _attachmentWords ??= new uint[MaxAttachments * AttachmentWords];
        _attachmentNames ??= new byte[MaxAttachments * AttachmentNameBytes];
        uint count = PeldelixHostGetAttachments(_attachmentWords, MaxAttachments, _attachmentNames);
        for (uint i = 0; i < count; i++)
        {
            int o = (int)i * AttachmentWords;
            int no = (int)i * AttachmentNameBytes;
            int nameLength = 0;
            // Each name sits in a fixed slot of AttachmentNameBytes bytes and ends at the first
            // zero. If a slot has no zero, the whole slot is taken as the name.
            while (nameLength < AttachmentNameBytes && _attachmentNames[no + nameLength] != 0)
                nameLength++;
            // Words 0, 1 and 3 are passed as uint and word 2 as int. The name is handed to
            // AttachmentDummies.Get as an offset and length into the shared byte buffer.
            into.Add(new GuestAttachment(_attachmentWords[o], _attachmentWords[o + 1],
                (int)_attachmentWords[o + 2], _attachmentWords[o + 3],
                AttachmentDummies.Get(_attachmentNames, no, nameLength)));
        }
        return into.Count;
    }
    /// <summary>
    /// Returns true only when the bridge was actually asked. It returns false when the guest is not
    /// ready or the export is known to be missing. The dictionary is cleared in both cases.
    /// </summary>
    public static bool GetAttachmentGrips(Dictionary<uint, (uint Source, float[] Matrix)> into)
    {
        into.Clear();
        // Continues only when the export has not been marked missing, an ABI version is present
        // and the guest is up.
        if (!_gripExportMissing && !(!TryGetAbiVersion().HasValue || !IsGuestUp))
        {
            // There is room for 512 records. Each is AttachmentGripWords wide: word 0 is the key,
            // word 1 the source and words 2–17 a 16-float matrix.
            _gripWords ??= new uint[512 * AttachmentGripWords];
            uint count;
            // A missing export sets _gripExportMissing, so later calls return false without
            // touching the bridge.
            try { count = PeldelixHostGetAttachmentGrips(_gripWords, 512); }
            catch (EntryPointNotFoundException) { _gripExportMissing = true; return false; }
            for (uint i = 0; i < count; i++)
            {
                int o = (int)i * AttachmentGripWords;
                // _gripMatrices only ever grows, up to the highest record index seen. Its arrays
                // are reused, so the matrices stored in the dictionary are overwritten by the next
                // call. A caller that needs to keep one must copy it.
                while (_gripMatrices.Count <= i)
                    _gripMatrices.Add(new float[16]);
                float[] matrix = _gripMatrices[(int)i];
                for (int f = 0; f < 16; f++)
                    matrix[f] = System.BitConverter.Int32BitsToSingle((int)_gripWords[o + 2 + f]);
                // Records are keyed by word 0, so a later record with the same key replaces the
                // earlier one.
                into[_gripWords[o]] = (_gripWords[o + 1], matrix);
            }
            return true;
        }
        return false;
    }
    public static int GetEntityAnimState(uint entity, List<GuestAnimLeaf> into, out uint flags)
    {
        into.Clear();
        // Set to 0 first so that the guard path reports no flags.
        flags = 0;
        if (!TryGetAbiVersion().HasValue || !IsGuestUp)
            return 0;
        // The 768-word buffer is allocated once, and its length tells the bridge how much room it
        // has.
        _animWords ??= new uint[768];
        uint count = PeldelixHostGetEntityAnimState(entity, _animWords, (uint)_animWords.Length, out flags);
        for (int i = 0; i < count; i++)
        {
            int o = i * AnimLeafWords;
            // Word 4 packs flags. Bits 0–3 and the 16 and 32 bits become booleans, and bits 8–15
            // and 16–23 become two small ints. For example, f = 0x00020305 gives bit0 true, bit1
            // false, bit2 true, (f>>8)&0xFF = 3 and (f>>16)&0xFF = 2.
            uint f = _animWords[o + 4];
            into.Add(new GuestAnimLeaf(
                _animWords[o],
                System.BitConverter.Int32BitsToSingle((int)_animWords[o + 1]),
                System.BitConverter.Int32BitsToSingle((int)_animWords[o + 2]),
                System.BitConverter.Int32BitsToSingle((int)_animWords[o + 3]),
                (f & (1u << 0)) != 0, (f & (1u << 1)) != 0,
                (int)((f >> 8) & 0xFF), (int)((f >> 16) & 0xFF), _animWords[o + 5],
                System.BitConverter.Int32BitsToSingle((int)_animWords[o + 6]),
                System.BitConverter.Int32BitsToSingle((int)_animWords[o + 7]),
                (f & (1u << 2)) != 0,
                _animWords[o + 8], _animWords[o + 9],
                System.BitConverter.Int32BitsToSingle((int)_animWords[o + 10]),
                System.BitConverter.Int32BitsToSingle((int)_animWords[o + 11]),
                (f & (1u << 3)) != 0,
                (f & 16u) != 0,
                (f & 32u) != 0));
        }
        return (int)count;
    }
    public static int GetStatedFx(List<GuestStatedFx> into)
    {
        into.Clear();
        if (!TryGetAbiVersion().HasValue || !IsGuestUp)
            return 0;
        // The 5120-word buffer is created on first use. Each record is StatedFxWords wide: two
        // uint words followed by eight floats.
        uint[] words = _statedFxWords ??= new uint[5120];
        uint count;
        // A missing export reports zero effects and sets no flag.
        try { count = PeldelixHostGetStatedFx(words, (uint)words.Length); }
        catch (EntryPointNotFoundException) { return 0; }
        for (int i = 0; i < count; i++)
        {
            int at = i * StatedFxWords;
            // The local helper reads the float stored at offset k inside the current record.
            float F(int k) => System.BitConverter.Int32BitsToSingle((int)words[at + k]);
            into.Add(new GuestStatedFx(words[at], words[at + 1], F(2), F(3), F(4), F(5), F(6), F(7), F(8), F(9)));
        }
        return (int)count;
    }
    public static uint StatedFxCount()
    {
        // Unlike GetStatedFx, this checks only the ABI version and not IsGuestUp.
        try { return TryGetAbiVersion().HasValue ? PeldelixHostGetStatedFxCount() : 0; }
        catch (EntryPointNotFoundException) { return 0; }
    }
    public static ProbeResult Shutdown()
    {
        // The bridge writes a zero-terminated message into this buffer. The call counts as success
        // only when it returns exactly 1.
        var buffer = new byte[MessageCapacity];
        try
        {
            return new ProbeResult(
                PeldelixHostShutdown(buffer, (nuint)buffer.Length) == 1, Decode(buffer));
        }
        catch (DllNotFoundException)
        {
            return new ProbeResult(false, "host bridge not loaded");
        }
    }
    static string Decode(byte[] buffer)
    {
        // The text ends at the first zero byte, or at the buffer's end if there is none. For
        // example, "ok\0…" decodes to "ok".
        int end = System.Array.IndexOf(buffer, (byte)0);
        return System.Text.Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end);
    }

    /// <summary>
    /// The bool is sent as 1 or 0. The index is cast to uint, so a negative userIndex becomes a
    /// large unsigned value.
    /// </summary>
    public static void SetControllerState(int userIndex, bool connected,
                                           uint buttons, uint leftTrigger, uint rightTrigger,
                                           int thumbLx, int thumbLy, int thumbRx, int thumbRy)
        => PeldelixHostSetControllerState((uint)userIndex, connected ? 1 : 0,
            buttons, leftTrigger, rightTrigger, thumbLx, thumbLy, thumbRx, thumbRy);

    /// <summary>
    /// Copy the last video frame the guest submitted, as raw RGBA. false when
    /// there is none.
    /// </summary>
    public static bool TryGetVideoFrame(byte[] rgba, out int width, out int height)
    {
        uint w = 0, h = 0;
        // A null rgba array is passed with capacity 0. The width and height are whatever the
        // bridge wrote.
        int ok = PeldelixHostGetVideoFrame(rgba, (uint)(rgba?.Length ?? 0), out w, out h);
        width = (int)w;
        height = (int)h;
        return ok != 0;
    }
    /// <summary>
    /// The video the guest requested, or null when there is none.
    /// `unlessGeneration` names what the caller already has; a request of that
    /// generation returns null instead of a second copy.
    /// </summary>
    public static byte[] GetRequestedVideo(out uint generation)
        => GetRequestedVideo(out generation, ClothNotStated);

    /// <summary>
    /// Works in two steps. The first call, with a null buffer, asks only for the size and
    /// generation. It returns null when there is nothing, when the size is 0, or when the
    /// generation matches unlessGeneration. Otherwise the second call copies the bytes into an
    /// array sized from the first answer.
    /// </summary>
    public static byte[] GetRequestedVideo(out uint generation, uint unlessGeneration)
    {
        uint size = 0;
        uint gen = 0;
        if (PeldelixHostGetRequestedVideo(null, 0, out size, out gen) == 0 || size == 0) { generation = gen; return null; }
        if (gen == unlessGeneration) { generation = gen; return null; }
        var bytes = new byte[size];
        int ok = PeldelixHostGetRequestedVideo(bytes, size, out size, out gen);
        // generation reflects the second call, because the bridge may have moved on between the
        // two calls.
        generation = gen;
        return ok == 0 ? null : bytes;
    }

    /// <summary>The name GetRequestedVideo carries, or "" when there is none.</summary>
    public static string GetRequestedVideoName(out uint generation)
    {
        var buffer = new byte[512];
        uint n = PeldelixHostGetRequestedVideoName(buffer, (uint)buffer.Length, out generation);
        // n is the number of bytes written. It is decoded as ASCII, and 0 means no name.
        return n == 0 ? string.Empty : System.Text.Encoding.ASCII.GetString(buffer, 0, (int)n);
    }

    /// <summary>
    /// The guest's movie-sound channels: their ids and volumes. true when the
    /// movie sound loops.
    /// </summary>
    public static bool GetMovieSound(uint[] ids, float[] volumes, out int count)
    {
        uint looping;
        // The capacity is the shorter of the two arrays, so neither can be overrun by that count.
        count = (int)PeldelixHostGetMovieSound(out looping, ids, volumes,
            (uint)Math.Min(ids.Length, volumes.Length));
        return looping != 0;
    }
    /// <summary>
    /// These thin forwarders skip the TryGetAbiVersion guard that most readers here use and call
    /// the bridge directly.
    /// </summary>
    public static uint FinishMovie() => PeldelixHostFinishMovie();
    public static uint AudioSampleRate() => PeldelixHostAudioSampleRate();
    public static uint AudioSamplesPerFrame() => PeldelixHostAudioSamplesPerFrame();
    public static float AudioFrontGain(uint channels) => PeldelixHostAudioFrontGain(channels);
    /// <summary>Configure the audio output's speaker pairs and mix rate.</summary>
    public static void AudioOutputConfigure(uint speakerPairs, uint mixRate)
        => PeldelixHostAudioOutputConfigure(speakerPairs, mixRate);
    public static void AudioOutputDetach() => PeldelixHostAudioOutputDetach();
    public static void AudioOutputStats(out ulong framesPulled, out ulong underrunSteps, out uint channels)
        => PeldelixHostAudioOutputStats(out framesPulled, out underrunSteps, out channels);
    public static void AudioStats(out uint queuedFrames, out ulong pushed,
                                  out ulong popped, out ulong dropped,
                                  out bool driverInstalled)
    {
        int installed;
        PeldelixHostAudioStats(out queuedFrames, out pushed, out popped, out dropped,
                             out installed);
        // The bridge reports the driver state as an int, and any nonzero value counts as
        // installed.
        driverInstalled = installed != 0;
    }

    /// <summary>The guest's active sound voices.</summary>
    public static uint GetVoices(GuestVoice[] outVoices)
    {
        // A null array is passed with capacity 0, and the count comes back unchanged.
        uint count = PeldelixHostGetVoices(outVoices, (uint)(outVoices?.Length ?? 0));
        // _reportedVoiceMarshalFault means this diagnostic is pushed at most once. The count is
        // still returned after it fires.
        if (!_reportedVoiceMarshalFault && count > 0 && outVoices != null
            && outVoices.Length > 0 && outVoices[0].Handle == 0)
        {
            // The bridge reports the count it wrote, so a zero head — which no real
            // voice has — means the marshaller handed native code a copy it could
            // not write back.
            _reportedVoiceMarshalFault = true;
            GD.PushError($"[audio] the bridge reported {count} voices but the first record came back " +
                         "zeroed — the array is not reaching native code writable. Check [Out] on PeldelixHostGetVoices.");
        }
        return count;
    }
    public static uint TakeVoicePcm(uint handle, uint generation, byte[] outPcm)
        => PeldelixHostTakeVoicePcm(handle, generation, outPcm, (uint)outPcm.Length);
    public static bool VoiceCaptureActive() => PeldelixHostVoiceCaptureActive() != 0;
    public static void SetVoicePlaybackOwned(bool owned) => PeldelixHostSetVoicePlaybackOwned(owned ? 1 : 0);
    public static LiveAttribute[,] GetUiAttributes(uint[] ids, uint presentation = 0)
        => GetUiAttributes(ids, presentation, null);

    public static LiveAttribute[,] GetUiAttributes(uint[] ids, uint presentation,
        LiveAttribute[,] reuse)
    {
        // Empty ids, or a first query that finds no elements, return null and leave the Last*
        // arrays untouched.
        if (ids.Length == 0) return null;
        // This first pass, with a null buffer, only counts elements so the buffer can be sized.
        uint count = PeldelixHostGetUiAttributes(presentation, ids, (uint)ids.Length, null, 0);
        if (count == 0) return null;
        // Each row holds 2 header words (the element value and its name hash) followed by a
        // (value, flag) pair per id. With 3 ids the stride is 8 and 5 elements need 40 words.
        // Attribute 1 of element 2 then sits at word 16 + 2 + 2 = 20.
        int stride = 2 + ids.Length * 2;
        int needed = (int)count * stride;
        // The buffer only grows, and it is never smaller than 4096 words.
        if (_uiAttributeWords == null || _uiAttributeWords.Length < needed)
            _uiAttributeWords = new uint[Math.Max(needed, 64 * 64)];
        var words = _uiAttributeWords;
        // The second pass may report a different count, so only the smaller of the two answers is
        // decoded.
        int elements = (int)Math.Min(
            PeldelixHostGetUiAttributes(presentation, ids, (uint)ids.Length, words, (uint)needed),
            count);
        // reuse is returned only when its shape is exactly elements by ids.Length. Otherwise a new
        // array is made.
        var values = reuse != null && reuse.GetLength(0) == elements
            && reuse.GetLength(1) == ids.Length
            ? reuse : new LiveAttribute[elements, ids.Length];
        // The Last* arrays are reused when their length matches, so an array from an earlier call
        // can be overwritten in place.
        var elementValues = LastAttributeElements.Length == elements
            ? LastAttributeElements : new uint[elements];
        var elementNames = LastAttributeNameHashes.Length == elements
            ? LastAttributeNameHashes : new uint[elements];
        for (int element = 0; element < elements; element++)
        {
            int row = element * stride;
            elementValues[element] = words[row];
            elementNames[element] = words[row + 1];
            for (int attribute = 0; attribute < ids.Length; attribute++)
            {
                int cell = row + 2 + attribute * 2;
                values[element, attribute] = new LiveAttribute(words[cell], words[cell + 1] != 0);
            }
        }
        LastAttributeElements = elementValues;
        LastAttributeNameHashes = elementNames;
        return values;
    }

    /// <summary>Entities whose state changed in the last consuming walk.</summary>
    public static int LastWalkChanged { get; private set; }
    /// <summary>
    /// The number of entities in the last consuming walk. Peeks never set it.
    /// </summary>
    public static int LastWalkCount { get; private set; }
    /// <summary>True when the last walk filled its buffer, so the list is a
    /// prefix of the guest's entities.</summary>
    public static bool EntitiesTruncated { get; private set; }

    /// <summary>The guest's live entity state, empty if unavailable. A managed
    /// allocation per call — fine for tools, not for the per-frame path (which
    /// should hold its own list and call the overload below).</summary>
    public static List<GuestEntity> GetEntities(out uint unknown,
        out UnknownPlacement[] unknownVtables)
        => GetEntities(new List<GuestEntity>(), out unknown, out unknownVtables);

    /// <summary>Walks into a caller-owned list.</summary>
    public static List<GuestEntity> GetEntities(List<GuestEntity> entities,
        out uint unknown, out UnknownPlacement[] unknownVtables)
        => Walk(entities, true, out unknown, out unknownVtables);

    /// <summary>A read that neither consumes a state change nor updates the
    /// walk's change tracking — for a second observer who must see the
    /// guest's entities without eating the stream the real one relies on.</summary>
    public static List<GuestEntity> PeekEntities(out uint unknown,
        out UnknownPlacement[] unknownVtables)
        => Walk(new List<GuestEntity>(), false, out unknown, out unknownVtables);

    /// <summary>
    /// statesChanges is true for GetEntities and false for PeekEntities. Only the ABI version is
    /// checked here, not IsGuestUp.
    /// </summary>
    static List<GuestEntity> Walk(List<GuestEntity> entities, bool statesChanges,
                                   out uint unknown, out UnknownPlacement[] unknownVtables)
    {
        unknown = 0;
        unknownVtables = System.Array.Empty<UnknownPlacement>();
        entities.Clear();
        if (!TryGetAbiVersion().HasValue) return entities;
        // Walks and ResetEntityWalkState share this lock, so change tracking is never cleared
        // partway through a walk.
        lock (_entityWalkGate)
        {
        _statedWords ??= new HostStatedWords(MaxEntities);
        // The bridge writes straight into the HostStatedWords buffer, which lets change tracking
        // compare the words of this walk against the previous one.
        _entityWords = _statedWords.Words;
        var unknownPairs = _unknownPairs ??= new uint[64];
        uint count = PeldelixHostGetEntities(
            _entityWords, (uint)MaxEntities, out unknown, unknownPairs, MaxUnknownVtables,
            out uint unknownCount);
        // A count that reaches MaxEntities counts as a full buffer. _reportedTruncation ensures
        // the warning is logged only once.
        EntitiesTruncated = count >= MaxEntities;
        if (EntitiesTruncated && !_reportedTruncation)
        {
            _reportedTruncation = true;
            GD.PrintErr($"[host] the entity walk filled its {MaxEntities}-entry buffer — the " +
                        "list is a PREFIX of the guest's entities. Nothing may treat an entity's " +
                        "absence from it as a statement that the guest does not have one.");
        }
        // The count is clamped before it sizes the array. Each placement is read as a pair of
        // words at u*2 and u*2+1.
        unknownCount = Math.Min(unknownCount, MaxUnknownVtables);
        unknownVtables = new UnknownPlacement[unknownCount];
        for (uint u = 0; u < unknownCount; u++)
            unknownVtables[u] = new UnknownPlacement(unknownPairs[u * 2], unknownPairs[u * 2 + 1]);

        int changed = 0;
        // BeginWalk must run before any Changed query and EndWalk after them. A peek never calls
        // either, so the tracked state stays untouched.
        if (statesChanges)
            _statedWords.BeginWalk((int)count);
        for (uint i = 0; i < count; i++)
        {
            // Each entity is EntityStride wide. Words 0–2 hold the position, 3–6 a quaternion and
            // 8 the flags. Words 12–18 hold a second position and rotation, 19 a bool and 21–28
            // the appearance: three floats, a Vector4 and a uint.
            int o = (int)i * EntityStride;
            uint entityFlags = _entityWords[o + 8];
            // When peeking, every entity is reported as changed, and the tally is discarded.
            bool stateChanged = !statesChanges || _statedWords.Changed((int)i);
            if (stateChanged) changed++;
            entities.Add(new GuestEntity(
                new Vector3(
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o]),
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 1]),
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 2])),
                new Quaternion(
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 3]),
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 4]),
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 5]),
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 6])),
                _entityWords[o + 7], entityFlags,
                (ulong)_entityWords[o + 9] << 32 | _entityWords[o + 10],
                _entityWords[o + 11], stateChanged,
                new Vector3(
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 12]),
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 13]),
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 14])),
                new Quaternion(
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 15]),
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 16]),
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 17]),
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 18])),
                _entityWords[o + 19] != 0,
                _entityWords[o + 20],
                new EntityAppearance(
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 21]),
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 22]),
                    System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 23]),
                    new Godot.Vector4(
                        System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 24]),
                        System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 25]),
                        System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 26]),
                        System.BitConverter.Int32BitsToSingle((int)_entityWords[o + 27])),
                    _entityWords[o + 28])));
        }
        // Only a consuming walk publishes its tallies and closes the tracking walk.
        if (statesChanges)
        {
            LastWalkChanged = changed;
            LastWalkCount = (int)count;
            _statedWords.EndWalk((int)count);
        }
        }
        return entities;
    }

    public static void ResetEntityWalkState()
    {
        // Takes the walk lock. The null check covers calls made before any walk has run.
        lock (_entityWalkGate)
            _statedWords?.Clear();
    }

    /// <summary>An entity's current bone transforms, twelve floats a bone, with
    /// each bone's parent index. null when the id is unknown, the guest is not
    /// up, or the entity has no skeleton.</summary>
    public static BonePose? GetEntityPose(uint entity)
    {
        // Up to 256 bones of 12 floats each. The BonePose receives the shared static buffers
        // themselves, while GetEntityRestPose hands it fresh copies.
        if (!TryGetAbiVersion().HasValue || !IsGuestUp) return null;
        _poseTransforms ??= new float[256 * 12];
        _poseParents ??= new int[256];
        uint n = PeldelixHostGetEntityPose(entity, _poseTransforms, _poseParents,
            256, out uint skeletonId, out uint colorMask);
        return n == 0 ? null
            : new BonePose((int)n, skeletonId, colorMask != 0, _poseTransforms, _poseParents);
    }

    /// <summary>The entity's rest pose, copied out; null when there is none.</summary>
    public static BonePose? GetEntityRestPose(uint entity)
    {
        if (!TryGetAbiVersion().HasValue || !IsGuestUp) return null;
        _poseTransforms ??= new float[256 * 12];
        _poseParents ??= new int[256];
        uint n = PeldelixHostGetEntityRestPose(entity, _poseTransforms, _poseParents, 256);
        if (n == 0) return null;
        // Only the first n bones are copied out. The rest pose is built with skeleton id 1 and the
        // colour flag false.
        var transforms = new float[(int)n * 12];
        var parents = new int[(int)n];
        System.Array.Copy(_poseTransforms, transforms, transforms.Length);
        System.Array.Copy(_poseParents, parents, parents.Length);
        return new BonePose((int)n, 1, false, transforms, parents);
    }

    public static string[] GetEntityBoneNames(uint entity)
    {
        if (!TryGetAbiVersion().HasValue || !IsGuestUp) return null;
        // 256 name slots of 64 bytes each. Each name ends at the first zero, or at the end of its
        // slot.
        _boneNames ??= new byte[256 * 64];
        uint n = PeldelixHostGetEntityBoneNames(entity, _boneNames, 64, 256);
        if (n == 0) return null;
        var names = new string[(int)n];
        for (int i = 0; i < n; i++)
        {
            int o = i * 64;
            int end = o;
            while (end < o + 64 && _boneNames[end] != 0) end++;
            names[i] = System.Text.Encoding.ASCII.GetString(_boneNames, o, end - o);
        }
        return names;
    }

    public static int[] GetEntityBoneParents(uint entity)
    {
        if (!TryGetAbiVersion().HasValue || !IsGuestUp) return null;
        _boneParents ??= new int[256];
        uint n;
        // A missing export returns null and sets no flag.
        try { n = PeldelixHostGetEntityBoneParents(entity, _boneParents, 256); }
        catch (EntryPointNotFoundException) { return null; }
        // The result is a trimmed copy of the first n parents, so the shared buffer is not
        // exposed.
        return n == 0 ? null : _boneParents.AsSpan(0, (int)n).ToArray();
    }

    /// <summary>The entity's live component-type bytes. Empty when the id is unknown.</summary>
    public static byte[] GetEntityComponents(uint entity)
    {
        // Checks only the ABI version, not IsGuestUp.
        if (!TryGetAbiVersion().HasValue) return System.Array.Empty<byte>();
        _componentPairs ??= new uint[256];
        uint n = PeldelixHostGetEntityComponents(entity, _componentPairs, MaxComponents);
        if (n == 0) return System.Array.Empty<byte>();
        var types = new byte[n];
        // Records come in pairs of words and only the first word of each pair is kept, cut to a
        // byte. For example, a first word of 0x105 becomes 0x05.
        for (int i = 0; i < n; i++) types[i] = (byte)_componentPairs[i * 2];
        return types;
    }

    public static GuestLocomotion GetEntityLocomotion(uint entity)
    {
        if (!TryGetAbiVersion().HasValue || !IsGuestUp) return default;
        _locomotionWords ??= new uint[LocomotionWords];
        _locomotionName ??= new byte[LocomotionNameCapacity];
        // Anything short of LocomotionWords words returns default.
        if (PeldelixHostGetEntityLocomotion(entity, _locomotionWords, LocomotionWords, _locomotionName,
            LocomotionNameCapacity) < LocomotionWords) return default;
        var words = _locomotionWords;
        int end = System.Array.IndexOf(_locomotionName, (byte)0);
        // When IndexOf returns -1 (no zero) or 0 (empty name), the collision name is empty. Word 3
        // is a float and the other words are uint.
        string collision = end <= 0 ? string.Empty
            : System.Text.Encoding.ASCII.GetString(_locomotionName, 0, end);
        return new GuestLocomotion(words[0], words[1], words[2], System.BitConverter.Int32BitsToSingle((int)words[3]),
            words[4], words[5], words[6], collision);
    }
    /// <summary>The guest's pause-menu controller state, or null until it
    /// exists. Fetched once per frame at most.</summary>
    public static PauseState? GetPauseState()
    {
        if (!TryGetAbiVersion().HasValue) return null;
        // The process frame counter is the cache key. A null answer is cached too, so within a
        // single frame the bridge is asked at most once.
        ulong frame = Engine.GetProcessFrames();
        if (frame == _pauseStateFrame) return _pauseState;
        _pauseStateFrame = frame;
        return _pauseState = PeldelixHostGetPauseState(out uint open, out uint top,
                out uint selected, out uint cancellable) != 0
            ? new PauseState(open, top, selected, cancellable) : (PauseState?)null;
    }

    /// <summary>Select a tab of the guest's pause menu. false when there is no
    /// pause menu to drive.</summary>
    public static bool PauseTabSelect(uint tab)
        => TryGetAbiVersion().HasValue && PeldelixHostPauseTabSelect(tab) != 0;

    /// <summary>The guest's menu box state, null until its menus exist.</summary>
    public static MenuBoxState? GetMenuBox()
    {
        if (!TryGetAbiVersion().HasValue) return null;
        uint n = PeldelixHostGetMenuBox(out uint known, out uint flags, out uint entry);
        // n must be nonzero. Flag bits 0, 1 and 2 become the three booleans.
        return n != 0 ? new MenuBoxState((int)n, (int)known,
            (flags & 1) != 0, (flags & 2) != 0, entry, (flags & 4) != 0) : (MenuBoxState?)null;
    }

    /// <summary>The guest's status banner: its display type and text address,
    /// null until it exists. GuestAddressToTu1 translates the text address.</summary>
    public static (uint Type, uint TextAddress)? GetDisplayBox()
    {
        if (!TryGetAbiVersion().HasValue) return null;
        uint type = PeldelixHostGetDisplayBox(out uint text);
        // The address is translated before the type check, and a type of 0 yields null.
        text = GuestAddressToTu1(text);
        return type != 0 ? (type, text) : (((uint, uint)?)null);
    }

    public static List<Peldelix.Ui.Engine_UiModel.MapMarker> GetMapMarkers()
    {
        var markers = new List<Peldelix.Ui.Engine_UiModel.MapMarker>();
        if (!TryGetAbiVersion().HasValue) return markers;
        // Up to 8 markers, with 10 floats of room each. Only the first three floats are read, so
        // marker 3 uses positions[30..32].
        uint[] tokens = new uint[8];
        float[] positions = new float[80];
        uint n = PeldelixHostGetMapMarkers(tokens, positions, 8);
        for (uint i = 0; i < n && i < 8; i++)
            if (tokens[i] < (uint)MapMarkerTokens.Length)
                markers.Add(new Peldelix.Ui.Engine_UiModel.MapMarker(
                    MapMarkerTokens[tokens[i]],
                    positions[i * 10], positions[i * 10 + 1], positions[i * 10 + 2]));
        return markers;
    }

    /// <summary>
    /// The guest's subtitle setting. null when the bridge cannot answer — a
    /// guest that has not been measured is not the same thing as a guest
    /// measured "off".
    /// </summary>
    public static bool? GetSubtitles()
    {
        if (!TryGetAbiVersion().HasValue) return null;
        // Only 0 and 1 map to a setting. Any other reply means the bridge cannot answer.
        return PeldelixHostGetSubtitles() switch
        {
            0 => false,
            1 => true,
            _ => null,
        };
    }

    /// <summary>The UIDs of the guest's dead entities; empty when there are none
    /// or the bridge cannot answer.</summary>
    public static ulong[] GetDeadEntities()
    {
        if (!TryGetAbiVersion().HasValue) return System.Array.Empty<ulong>();
        _deadUids ??= new ulong[MaxDeadEntities];
        // The bridge fills the reused buffer, and only the first n UIDs are copied into a new
        // array.
        uint n = PeldelixHostGetDeadEntities(_deadUids, MaxDeadEntities);
        if (n == 0) return System.Array.Empty<ulong>();
        var result = new ulong[n];
        System.Array.Copy(_deadUids, result, n);
        return result;
    }

    /// <summary>Spot-light frustums into `into`; the count, 0 when the bridge
    /// cannot answer.</summary>
    public static uint GetSpotFrustums(float[] into)
    {
        // A missing export sets _spotFrustumsMissing, so later calls return 0 without calling the
        // bridge. The four readers after this one follow the same pattern, each with its own flag.
        if (_spotFrustumsMissing || !TryGetAbiVersion().HasValue || !IsGuestUp) return 0;
        try { return PeldelixHostGetSpotFrustums(into, (uint)into.Length); }
        catch (EntryPointNotFoundException) { _spotFrustumsMissing = true; return 0; }
    }

    /// <summary>Local lights into `into`; the count, 0 when the bridge cannot answer.</summary>
    public static uint GetClassicLocalLights(float[] into)
    {
        // Same pattern, with _localLightsMissing as the flag.
        if (_localLightsMissing || !TryGetAbiVersion().HasValue || !IsGuestUp) return 0;
        try { return PeldelixHostGetClassicLocalLights(into, (uint)into.Length); }
        catch (EntryPointNotFoundException) { _localLightsMissing = true; return 0; }
    }

    /// <summary>Shadow spheres into `into`; the count, 0 when the bridge cannot answer.</summary>
    public static uint GetClassicShadowSpheres(float[] into)
    {
        // Same pattern, with _shadowSpheresMissing as the flag.
        if (_shadowSpheresMissing || !TryGetAbiVersion().HasValue || !IsGuestUp) return 0;
        try { return PeldelixHostGetClassicShadowSpheres(into, (uint)into.Length); }
        catch (EntryPointNotFoundException) { _shadowSpheresMissing = true; return 0; }
    }

    /// <summary>Effect meshes into `into`; the count, 0 when the bridge cannot answer.</summary>
    public static uint GetFxMeshes(float[] into)
    {
        // Same pattern, with _fxMeshesMissing as the flag.
        if (_fxMeshesMissing || !TryGetAbiVersion().HasValue || !IsGuestUp) return 0;
        try { return PeldelixHostGetFxMeshes(into, (uint)into.Length); }
        catch (EntryPointNotFoundException) { _fxMeshesMissing = true; return 0; }
    }

    /// <summary>Displacement quads into `into`; the count, 0 when the bridge cannot answer.</summary>
    public static uint GetDisplacementQuads(float[] into)
    {
        // Same pattern, with _quadsMissing as the flag.
        if (_quadsMissing || !TryGetAbiVersion().HasValue || !IsGuestUp) return 0;
        try { return PeldelixHostGetDisplacementQuads(into, (uint)into.Length); }
        catch (EntryPointNotFoundException) { _quadsMissing = true; return 0; }
    }

    public static uint[] GetEntityDisplacementParts(uint entity)
    {
        // Checks only the ABI version. A missing export sets _displacementPartsMissing. The
        // 64-entry buffer is reused, and the first n entries are copied into a new array.
        if (_displacementPartsMissing || !TryGetAbiVersion().HasValue) return System.Array.Empty<uint>();
        _displacementParts ??= new uint[64];
        uint n;
        try { n = PeldelixHostGetEntityDisplacementParts(entity, _displacementParts, (uint)_displacementParts.Length); }
        catch (EntryPointNotFoundException) { _displacementPartsMissing = true; return System.Array.Empty<uint>(); }
        if (n == 0) return System.Array.Empty<uint>();
        var parts = new uint[n];
        System.Array.Copy(_displacementParts, parts, n);
        return parts;
    }

    /// <summary>The entity's interior mesh parts; empty when there are none.</summary>
    public static uint[] GetEntityInteriorMeshes(uint entity)
    {
        // Follows the displacement-parts pattern, with its own 64-entry buffer and
        // _interiorMissing as the flag.
        if (_interiorMissing || !TryGetAbiVersion().HasValue) return System.Array.Empty<uint>();
        _interiorParts ??= new uint[64];
        uint n;
        try { n = PeldelixHostGetEntityInteriorMeshes(entity, _interiorParts, (uint)_interiorParts.Length); }
        catch (EntryPointNotFoundException) { _interiorMissing = true; return System.Array.Empty<uint>(); }
        if (n == 0) return System.Array.Empty<uint>();
        var parts = new uint[n];
        System.Array.Copy(_interiorParts, parts, n);
        return parts;
    }
}
