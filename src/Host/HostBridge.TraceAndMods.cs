using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Godot;
using Peldelix.Core;

namespace Peldelix.Host
{
    // Plain C exports of the native host. Every call is guarded so that a
    // missing or older bridge leaves the launcher functional.
    public static partial class HostBridge
    {
        public static void TraceMessage(string text)
        {
            if (TryGetAbiVersion() is not null && !string.IsNullOrEmpty(text))
                PeldelixHostTraceMessage(text);
        }

        public static bool TraceStartup() =>
            TryGetAbiVersion() is not null && PeldelixHostTraceStartup() != 0;

        public static ulong TraceZoneBegin(string name) =>
            TryGetAbiVersion() is null ? 0UL : PeldelixHostTraceZoneBegin(name);

        /// <summary>
        /// The watchdog needs the exact expected ABI, not just any bridge. Once an export turns out
        /// to be missing, _watchdogUsable stays false for the rest of the run, so later calls
        /// return early instead of throwing again.
        /// </summary>
        private static bool WatchdogReady =>
            _watchdogUsable && TryGetRawAbiVersion() is int version && version == ExpectedAbiVersion;

        private static void WatchdogMissing(EntryPointNotFoundException e)
        {
            _watchdogUsable = false;
            GD.PushWarning("[hang-watchdog] off for this run: the bridge lacks its exports (" + e.Message + ")");
        }

        public static void FrameAlive(long frame)
        {
            if (!WatchdogReady)
                return;
            try
            {
                PeldelixHostFrameAlive((ulong)frame);
            }
            catch (EntryPointNotFoundException e) { WatchdogMissing(e); }
        }

        public static uint RegisterFramePhase(string name)
        {
            if (!WatchdogReady)
                return 0U;
            try
            {
                return PeldelixHostRegisterFramePhase(name);
            }
            catch (EntryPointNotFoundException e)
            {
                WatchdogMissing(e);
                return 0U;
            }
        }

        public static void SetFramePhase(uint index)
        {
            // Index 0 is what RegisterFramePhase returns when it is unavailable, so a phase that
            // never registered is silently skipped.
            if (index == 0U || !WatchdogReady)
                return;
            try
            {
                PeldelixHostSetFramePhase(index);
            }
            catch (EntryPointNotFoundException e) { WatchdogMissing(e); }
        }

        public static void SetHostLogPath(string path)
        {
            if (!WatchdogReady)
                return;
            try
            {
                PeldelixHostSetHostLogPath(path);
            }
            catch (EntryPointNotFoundException e) { WatchdogMissing(e); }
        }

        public static (uint Count, string LastPath, double LastStallSeconds, bool Stalled)? HangReport()
        {
            if (!WatchdogReady)
                return null;

            var buffer = new byte[4096];
            try
            {
                uint frame = PeldelixHostHangReport(buffer, (uint)buffer.Length, out double stalledMs, out int fired);
                string phase = Decode(buffer);
                return (frame, phase, stalledMs, fired != 0);
            }
            catch (EntryPointNotFoundException e)
            {
                WatchdogMissing(e);
                return null;
            }
        }

        public static void TraceZoneEnd(ulong zone)
        {
            // 0 is what TraceZoneBegin returns without a bridge, so ending such a zone is a no-op
            // and needs no ABI check.
            if (zone != 0)
                PeldelixHostTraceZoneEnd(zone);
        }

        public static void TracePlot(string name, double value)
        {
            if (TryGetAbiVersion() is not null)
                PeldelixHostTracePlot(name, value);
        }

        public static void TraceGpuPasses(byte[] packedNames, uint nameStride,
                                          long[] cpuTimes, long[] gpuNs, int count)
        {
            // Fewer than two passes are never sent.
            if (count >= 2 && TryGetAbiVersion() != null)
                PeldelixHostTraceGpuPasses(packedNames, nameStride, cpuTimes, gpuNs, (uint)count);
        }

        public static (uint HeapBase, uint HeapSize, uint PageSize, uint Protect)? HeapLookup(uint addr) =>
            TryGetAbiVersion() is null || !IsGuestUp
            ? null
            : (PeldelixHostHeapLookup(addr, out uint start, out uint size,
                 out uint link, out uint canary) == 0U
                 ? null
                 : (start, size, link, canary));

        public static bool Poke(uint addr, uint value) =>
            TryGetAbiVersion() is not null && IsGuestUp &&
            PeldelixHostPoke(addr, value) != 0U;

        public static bool InstallWeaponAugmentHook() =>
            TryGetAbiVersion() is not null && IsGuestUp &&
            PeldelixHostInstallWeaponAugmentHook() != 0U;

        /// <summary>
        /// -3 is returned when no bridge is loaded or the guest is down. Every other value comes
        /// from the native side.
        /// </summary>
        public static int ProbeSet(uint addr) =>
            TryGetAbiVersion() is null || !IsGuestUp
            ? -3
            : PeldelixHostProbeSet(addr);

        public static bool ProbeClear(int slot) =>
            TryGetAbiVersion() is not null && PeldelixHostProbeClear(slot) != 0U;

        public static ProbeState? ProbeRead(int slot)
        {
            if (TryGetAbiVersion() is null)
                return null;

            var changes = new ulong[6];
            uint at;
            ulong frame;
            uint length;
            uint ok = PeldelixHostProbeRead(slot, out at, out frame, out length,
                                         changes, (uint)changes.Length);
            return ok == 0U ? null : new ProbeState(at, frame, length, changes);
        }

        public static bool ProbeSnapshotArm(int slot)
        {
            // The snapshot exports may be absent even in a bridge with a valid ABI, so a missing
            // entry point reads as failure.
            try
            {
                return TryGetAbiVersion() is not null &&
                    PeldelixHostProbeSnapshotArm(slot) != 0U;
            }
            catch (EntryPointNotFoundException) { return false; }
        }

        public static float[]? ProbeSnapshotRead(int slot)
        {
            // A fresh array is allocated on each call, so a returned snapshot is never overwritten
            // by a later read.
            var words = new float[2048];
            try
            {
                return TryGetAbiVersion() is not null &&
                    PeldelixHostProbeSnapshotRead(slot, words,
                        (uint)words.Length) != 0U
                    ? words
                    : null;
            }
            catch (EntryPointNotFoundException) { return null; }
        }

        public static (ulong Seq, uint Addr, ulong R3, string? Note)? DebugCallResult()
        {
            if (TryGetAbiVersion() is null)
                return null;

            var buffer = new byte[192];
            PeldelixHostGetDebugCallResult(out ulong id, out uint kind, out ulong result,
                                        buffer, (uint)buffer.Length);
            return (id, kind, result, Decode(buffer));
        }

        public static (string Region, ulong Bytes)? GetGuestArenaInfo()
        {
            if (TryGetAbiVersion() is null || !IsGuestUp)
                return null;

            var buffer = new byte[256];
            return PeldelixHostGetGuestArenaInfo(buffer, (uint)buffer.Length, out ulong bytes) == 0U
                ? null
                : (Decode(buffer), bytes);
        }

        public static uint GetMenuScreenId()
        {
            // ClothNotStated stands for "no menu known" whenever the bridge, the guest or the
            // export is unavailable.
            if (TryGetAbiVersion() is null || !IsGuestUp)
                return ClothNotStated;
            try
            {
                return PeldelixHostGetMenuScreenId();
            }
            catch (EntryPointNotFoundException)
            {
                return ClothNotStated;
            }
        }

        public static List<Peldelix.Ui.Engine_UiModel.MenuRow> GetMenuRows(
            out ulong generation)
        {
            static string Text(byte[] buffer)
            {
                // With no NUL, the whole buffer is decoded. Utf8 below returns empty in that case.
                int end = Array.IndexOf(buffer, (byte)0);
                return Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end);
            }

            var rows = new List<Peldelix.Ui.Engine_UiModel.MenuRow>();
            generation = 0;
            if (TryGetAbiVersion() is null || !IsGuestUp)
                return rows;

            var rowTag = new byte[128];
            var rowIndex = new byte[128];
            var rowLabel = new byte[192];
            uint count;
            try
            {
                // Only the first row call reports the row count and the generation kept in the out
                // parameter. Later calls discard it.
                uint firstRowCount = PeldelixHostGetMenuRow(0U, rowTag, (uint)rowTag.Length,
                                                   rowIndex, (uint)rowIndex.Length,
                                                   out uint firstGeneration,
                                                   out int firstSelectedTag,
                                                   out generation,
                                                   out int closing);
                count = firstRowCount;
                if (count == 0)
                    return rows;
                PeldelixHostGetMenuRowLabel(0U, rowLabel, (uint)rowLabel.Length);
                rows.Add(new Peldelix.Ui.Engine_UiModel.MenuRow(
                    Text(rowTag), Text(rowIndex), firstGeneration,
                    firstSelectedTag, closing, Text(rowLabel)));
                // At most 104 rows are read whatever count says. The tag, index and label buffers
                // are reused for every row, which works because Text copies them into strings
                // before the next call.
                for (uint i = 1; i < count && i < 104U; ++i)
                {
                    uint generationAtRow;
                    int selectedTagAtRow, closingAtRow;
                    PeldelixHostGetMenuRow(i, rowTag, (uint)rowTag.Length,
                                        rowIndex, (uint)rowIndex.Length,
                                        out generationAtRow, out selectedTagAtRow,
                                        out _, out closingAtRow);
                    PeldelixHostGetMenuRowLabel(i, rowLabel, (uint)rowLabel.Length);
                    rows.Add(new Peldelix.Ui.Engine_UiModel.MenuRow(
                        Text(rowTag), Text(rowIndex), generationAtRow,
                        selectedTagAtRow, closingAtRow, Text(rowLabel)));
                }
            }
            catch (EntryPointNotFoundException) { return rows; }
            return rows;
        }

        public static GameLoopPacer GetGameLoopPacer()
        {
            if (TryGetAbiVersion() is null || !IsGuestUp)
                return default;
            var words = new uint[11];
            var doubles = new double[5];
            try
            {
                uint ok = PeldelixHostGetGameLoopPacer(words, (uint)words.Length,
                    doubles, (uint)doubles.Length);
                // The constructor arguments do not follow buffer order: words[0] is unused, and
                // words 3 to 7 are passed as 7, 3, 5, 4, 6. Check GameLoopPacer's parameter order
                // before changing any index.
                return new GameLoopPacer(ok, words[1] != 0, words[2] != 0,
                    words[7], words[3], words[5], words[4], words[6],
                    doubles[0], doubles[1], doubles[2],
                    words[8], words[9], words[10],
                    doubles[3], doubles[4]);
            }
            catch (EntryPointNotFoundException) { return default; }
        }

        public static void SetAssetReader(Func<string, byte[]?>? source,
                                          Func<string, long>? size = null,
                                          Func<string, Memory<byte>, int>? readInto = null)
        {
            // The sources are stored before the ABI check, so the callbacks see the new values
            // even when no bridge is loaded. readInto is ignored once source is null.
            _assetSource = source;
            _assetSize = size;
            _assetReadInto = source == null ? null : readInto;
            if (TryGetAbiVersion() is null)
                return;

            try
            {
                if (source == null)
                {
                    // The native pointer is cleared before the delegate is dropped, so the guest
                    // never holds a pointer to a collected delegate.
                    PeldelixHostSetAssetReader(IntPtr.Zero);
                    _assetReader = null;
                }
                else
                {
                    // The delegate lives in a static field so the GC keeps it alive while native
                    // code holds its function pointer. ??= reuses the same instance, so the
                    // pointer handed over stays the same across calls.
                    _assetReader ??= ReadAssetForGuest;
                    PeldelixHostSetAssetReader(Marshal.GetFunctionPointerForDelegate(_assetReader));
                }
            }
            catch (EntryPointNotFoundException) { }
        }

        public static void SetModTextLookup(Func<string, string?>? source)
        {
            _modTextSource = source;
            if (TryGetAbiVersion() is null)
                return;

            try
            {
                if (source == null)
                {
                    PeldelixHostSetModTextLookup(IntPtr.Zero);
                    _modTextLookup = null;
                }
                else
                {
                    _modTextLookup ??= ModTextForGuest;
                    PeldelixHostSetModTextLookup(Marshal.GetFunctionPointerForDelegate(_modTextLookup));
                }
            }
            catch (EntryPointNotFoundException) { }
        }

        private static int ModTextForGuest(IntPtr text, uint length, IntPtr buffer, uint capacity)
        {
            try
            {
                var source = _modTextSource;
                if (source == null || text == IntPtr.Zero || buffer == IntPtr.Zero || capacity == 0)
                    return -1;
                string key = Marshal.PtrToStringUTF8(text, (int)Math.Min(length, 4096U))
                             ?? string.Empty;
                byte[] bytes = Encoding.UTF8.GetBytes(source(key));
                // One byte of capacity is held back for the terminating NUL written below. A null
                // result from source makes GetBytes throw, which the catch turns into -1.
                int n = (int)Math.Min((uint)bytes.Length, capacity - 1);
                // Back off while bytes[n] is a UTF-8 continuation byte (10xxxxxx), so the cut
                // never splits a codepoint. With capacity 4, "aaé" is 61 61 C3 A9: n starts at 3,
                // bytes[3] is A9, so n drops to 2 and only "aa" is copied.
                for (; n > 0 && n < bytes.Length && (bytes[n] & 0xC0) == 0x80; n--) { /* don't split a codepoint */ }
                Marshal.Copy(bytes, 0, buffer, n);
                Marshal.WriteByte(buffer, n, 0);
                return n;
            }
            catch (Exception) { return -1; }
        }

        public static void SetAssetOverrideQuery(Func<string, bool>? source,
                                                 Func<string, bool>? modOwned = null)
        {
            _assetOverrideSource = source;
            _assetModOwnedSource = modOwned;
            if (TryGetAbiVersion() is null)
                return;

            try
            {
                if (source == null)
                {
                    PeldelixHostSetAssetOverrideQuery(IntPtr.Zero);
                    _assetIsOverride = null;
                }
                else
                {
                    _assetIsOverride ??= IsAssetOverrideForGuest;
                    PeldelixHostSetAssetOverrideQuery(
                        Marshal.GetFunctionPointerForDelegate(_assetIsOverride));
                }
            }
            catch (EntryPointNotFoundException) { }
        }

        private static int IsAssetOverrideForGuest(IntPtr path, UIntPtr length)
        {
            try
            {
                var source = _assetOverrideSource;
                if (source == null || path == IntPtr.Zero || length == UIntPtr.Zero)
                    return 0;
                string? relative = Marshal.PtrToStringUTF8(path, (int)length);
                if (string.IsNullOrEmpty(relative))
                    return 0;
                bool overridden = source(relative);
                bool modOwned = overridden && _assetModOwnedSource?.Invoke(relative) == true;
                // Only overrides and .gdb/.babel paths are logged, to keep per-asset checks quiet.
                if (overridden || relative.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase) ||
                    relative.EndsWith(".babel", StringComparison.OrdinalIgnoreCase))
                    GD.Print($"[host-bridge] IsAssetOverride('{relative}') => {overridden}{(modOwned ? " (mod-owned)" : string.Empty)}");
                // 2 means overridden and mod-owned, 1 means overridden only, 0 means not
                // overridden. The mod-owned callback is only asked once source says true.
                return modOwned ? 2 : overridden ? 1 : 0;
            }
            catch (Exception e)
            {
                GD.PushWarning("[host-assets] the guest's asset override check threw: " + e.Message);
                return 0;
            }
        }

        public static void SetAssetNameResolver(Func<uint, string?>? source)
        {
            _assetNameSource = source;
            if (TryGetAbiVersion() is null)
                return;

            try
            {
                if (source == null)
                {
                    PeldelixHostSetAssetNameResolver(IntPtr.Zero);
                    _assetNameResolver = null;
                }
                else
                {
                    _assetNameResolver ??= AssetNameForHashForGuest;
                    PeldelixHostSetAssetNameResolver(
                        Marshal.GetFunctionPointerForDelegate(_assetNameResolver));
                }
            }
            catch (EntryPointNotFoundException) { }
        }

        private static uint AssetNameForHashForGuest(uint hash, IntPtr buffer, uint capacity)
        {
            try
            {
                var source = _assetNameSource;
                if (source is null || buffer == IntPtr.Zero || capacity == 0)
                    return 0;
                string? name = source(hash);
                // The name must be shorter than capacity so the NUL still fits. With capacity 8, a
                // 7-character name is written and an 8-character one returns 0. Each char is
                // written as a single byte.
                if (name is not { Length: > 0 } || (uint)name.Length >= capacity)
                    return 0;
                for (int i = 0; i < name.Length; ++i)
                    Marshal.WriteByte(buffer, i, (byte)name[i]);
                Marshal.WriteByte(buffer, name.Length, 0);
                return (uint)name.Length;
            }
            catch (Exception e)
            {
                GD.PushWarning("[host-assets] the guest's hash lookup threw: " + e.Message);
                return 0;
            }
        }

        private static int ReadAssetForGuest(IntPtr path, IntPtr buffer, uint capacity, IntPtr outSize)
        {
            long mark = GC.GetAllocatedBytesForCurrentThread();
            try
            {
                // outSize is zeroed first, so every early return below reports a size of 0.
                if (outSize != IntPtr.Zero)
                    Marshal.WriteInt32(outSize, 0);
                var source = _assetSource;
                if (source == null || path == IntPtr.Zero)
                    return 0;
                string? relative = Marshal.PtrToStringUTF8(path);
                if (relative is not { Length: > 0 })
                    return 0;

                // A null buffer or zero capacity is a size query: return 1 with the size in
                // outSize, or 0 when no size callback exists or it gives a negative size.
                if (buffer == IntPtr.Zero || capacity == 0)
                {
                    long size = _assetSize?.Invoke(relative) ?? -1;
                    if (size < 0)
                        return 0;
                    if (outSize != IntPtr.Zero)
                        Marshal.WriteInt32(outSize, (int)size);
                    return 1;
                }

                var readInto = _assetReadInto;
                if (readInto != null)
                {
                    var target = new Peldelix.Core.Engine_NativeMemory(buffer,
                        (int)Math.Min(capacity, (uint)int.MaxValue));
                    int read = readInto(relative, target.Memory);
                    if (read < 0)
                        return 0;
                    if (outSize != IntPtr.Zero)
                        Marshal.WriteInt32(outSize, read);
                    return 1;
                }

                byte[]? bytes = source(relative);
                if (bytes == null)
                    return 0;
                if (outSize != IntPtr.Zero)
                    Marshal.WriteInt32(outSize, bytes.Length);

                int copy = bytes.Length < (int)capacity ? bytes.Length : (int)capacity;
                Marshal.Copy(bytes, 0, buffer, copy);
                // The size written last is the number of bytes actually copied, capped at
                // capacity. With a 10-byte asset and capacity 4, outSize ends at 4.
                if (outSize != IntPtr.Zero)
                    Marshal.WriteInt32(outSize, copy);
                return 1;
            }
            catch (Exception e)
            {
                GD.PushWarning("[host-assets] the guest's asset read threw: " + e.Message);
                return 0;
            }
            finally
            {
                // This runs for failed reads too, so each call's managed allocations on this
                // thread are always recorded.
                Peldelix.Core.Engine_GcFrames.Note(
                    ref Peldelix.Core.Engine_GcFrames.GuestAssetReadBytes,
                    GC.GetAllocatedBytesForCurrentThread() - mark);
            }
        }

        public static OptionSliders GetOptionSliders()
        {
            if (TryGetAbiVersion() is null || !IsGuestUp)
                return default;
            try
            {
                // A zero return leaves default, whose first field is false. Only a successful read
                // sets it to true.
                if (PeldelixHostGetOptionsSliders(out float music, out float sfx,
                                               out float voice, out float actionWave, out uint buffer) == 0)
                    return default;
                return new OptionSliders(true, music, sfx, voice, actionWave, (int)buffer);
            }
            catch (EntryPointNotFoundException) { return default; }
        }

        /// <summary>World-map overview; default when the export is missing.</summary>
        public static WorldMapRegion GetWorldMapRegion()
        {
            if (TryGetAbiVersion() is null || !IsGuestUp)
                return default;
            var overview = new byte[64];
            var overviewLink = new byte[64];
            var background = new byte[64];
            var values = new byte[256];
            var strings = new byte[512];
            var playerDot = new byte[64];
            var doorClips = new byte[64];
            uint overviewId, icon, doorTotal;
            int playerImage;
            try
            {
                overviewId = PeldelixHostGetWorldMapRegion(out icon, overview, (uint)overview.Length,
                    overviewLink, (uint)overviewLink.Length, background, (uint)background.Length,
                    values, (uint)values.Length, strings, (uint)strings.Length,
                    out playerImage, playerDot, (uint)playerDot.Length, out doorTotal,
                    doorClips, (uint)doorClips.Length);
            }
            catch (EntryPointNotFoundException) { return default; }
            // values holds up to seven tab-separated fields. Any missing field becomes an empty
            // string, not an error.
            var split = Utf8(values).Split('\t');
            string Part(int at) => at < split.Length ? split[at] : string.Empty;
            return new WorldMapRegion(overviewId, icon, Utf8(overview), Utf8(overviewLink),
                Utf8(background), Part(0), Part(1), Part(2), Part(3), Part(4), Part(5), Part(6),
                Utf8(strings), playerImage, Utf8(playerDot), doorTotal, Utf8(doorClips));
        }

        public static uint UiDataGeneration()
        {
            if (TryGetAbiVersion() is null)
                return 0;
            try
            {
                return PeldelixHostUiDataGeneration();
            }
            catch (EntryPointNotFoundException) { return 0; }
        }

        public static ExpressionMeter GetExpressionMeter()
        {
            // This has no ABI check. A missing export or library is caught instead. The float array is reused
            // across calls, and fewer than 11 values yield default.
            float[] values = _expressionMeterValues ??= new float[11];
            uint count;
            try
            {
                count = PeldelixHostGetExpressionMeter(values, (uint)values.Length);
            }
            catch (EntryPointNotFoundException) { return default; }
            catch (DllNotFoundException) { return default; }
            if (count < 11)
                return default;
            // The native side packs flags and counts as floats: nonzero means true, and integers
            // are truncated.
            return new ExpressionMeter(true, values[0] != 0f, (int)values[1],
                values[2] != 0f, values[3] != 0f, values[4] != 0f, values[5], values[6],
                values[7] != 0f, values[8] != 0f, values[9] != 0f, (int)values[10]);
        }

        public static bool TryGetModValue(string key, out float value)
        {
            // value is 0 whenever false is returned.
            value = 0f;
            if (TryGetAbiVersion() is null || string.IsNullOrEmpty(key))
                return false;
            byte[] bytes = Utf8Scratch(key, out int length);
            try
            {
                return PeldelixHostGetModValue(bytes, (uint)length, out value) != 0;
            }
            catch (EntryPointNotFoundException) { return false; }
        }

        public static void SetModSetting(string key, float value)
        {
            if (TryGetAbiVersion() is null || string.IsNullOrEmpty(key))
                return;
            byte[] bytes = Encoding.UTF8.GetBytes(key);
            try
            {
                PeldelixHostSetModSetting(bytes, (uint)bytes.Length, value);
            }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// Returns a shared buffer of at least 256 bytes that may be longer than the text. Callers
        /// must pass length, not the array length, and finish with the buffer before the next
        /// Utf8Scratch call.
        /// </summary>
        private static byte[] Utf8Scratch(string text, out int length)
        {
            int needed = Encoding.UTF8.GetByteCount(text);
            if (_utf8Scratch == null || _utf8Scratch.Length < needed)
                _utf8Scratch = new byte[Math.Max(needed, 256)];
            length = Encoding.UTF8.GetBytes(text.AsSpan(), _utf8Scratch);
            return _utf8Scratch;
        }

        public static List<(int, string)> DrainModEvents()
        {
            var events = new List<(int, string)>();
            DrainModEvents(events);
            return events;
        }

        public static void DrainModEvents(List<(int, string)> events)
        {
            // The list is cleared even when the bridge is down, so a reused list never carries
            // stale events.
            events.Clear();
            if (TryGetAbiVersion() is null || !IsGuestUp)
                return;
            _modEventBuffer ??= new byte[65536];
            // Sized to GetMaxCharCount of the byte buffer, so GetChars can never overrun it.
            _modEventChars ??= new char[Encoding.UTF8.GetMaxCharCount(_modEventBuffer.Length)];
            try
            {
                // Drains at most 64 rounds of up to 64 KiB each, stopping early
                // as soon as the bridge returns 0 bytes.
                for (int round = 0; round < 64; round++)
                {
                    uint read = PeldelixHostDrainModEvents(_modEventBuffer, (uint)_modEventBuffer.Length);
                    if (read == 0)
                        break;
                    int chars = Encoding.UTF8.GetChars(_modEventBuffer, 0, (int)read, _modEventChars, 0);
                    ReadModEventLines(_modEventChars.AsSpan(0, chars), events);
                }
            }
            catch (EntryPointNotFoundException) { }
        }

        internal static void ReadModEventLines(ReadOnlySpan<char> text, List<(int, string)> events)
        {
            while (text.Length != 0)
            {
                int newline = text.IndexOf('\n');
                ReadOnlySpan<char> line = newline < 0 ? text : text.Slice(0, newline);
                text = newline >= 0 ? text.Slice(newline + 1) : default;
                int tab = line.IndexOf('\t');
                // Each line is "id<TAB>payload". tab > 0 requires a non-empty id, and lines whose
                // id does not parse are dropped. "12\thello" becomes (12, "hello").
                if (tab > 0 && int.TryParse(line.Slice(0, tab), out int id))
                    events.Add((id, new string(line.Slice(tab + 1))));
            }
        }

        public static void SetModEventMask(in Peldelix.Mods.ModEventMask mask)
        {
            if (TryGetAbiVersion() is null)
                return;
            try
            {
                // The high word is set before the low word.
                PeldelixHostSetModEventMaskHigh(mask.Word(1));
                PeldelixHostSetModEventMask(mask.Word(0));
            }
            catch (EntryPointNotFoundException) { }
            // Words 2 and 3 go as text commands in hex, outside the try, so they are posted even
            // when the mask exports are missing. A value of 255 for word 2 gives "mask_word event
            // 2 ff".
            for (int word = 2; word < 4; word++)
                PostModCommand($"mask_word event {word} {mask.Word(word):x}");
        }

        public static void PostModInput(string action, int player, bool pressed)
        {
            // Only players 1 and 2 are forwarded. Any other value is ignored.
            if (TryGetAbiVersion() is null || string.IsNullOrEmpty(action) || (player != 1 && player != 2))
                return;
            byte[] bytes = Encoding.UTF8.GetBytes(action);
            try
            {
                PeldelixHostPostModInput(bytes, (uint)bytes.Length, player, pressed ? 1 : 0);
            }
            catch (EntryPointNotFoundException) { }
        }

        public static void PostModCommand(string line)
        {
            if (TryGetAbiVersion() is null || string.IsNullOrEmpty(line))
                return;
            byte[] bytes = Utf8Scratch(line, out int length);
            try
            {
                PeldelixHostPostModCommand(bytes, (uint)length);
            }
            catch (EntryPointNotFoundException) { }
        }

        public static List<string> DrainModErrors()
        {
            var errors = new List<string>();
            if (TryGetAbiVersion() is null || !IsGuestUp)
                return errors;
            _modErrorBuffer ??= new byte[32768];
            try
            {
                // At most 8 drains per call, and empty lines are dropped.
                for (int round = 0; round < 8; round++)
                {
                    uint read = PeldelixHostDrainModErrors(_modErrorBuffer, (uint)_modErrorBuffer.Length);
                    if (read == 0)
                        break;
                    string text = Encoding.UTF8.GetString(_modErrorBuffer, 0, (int)read);
                    errors.AddRange(text.Split('\n', StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch (EntryPointNotFoundException) { }
            return errors;
        }

        public static void SetModVerdictHandler(ModVerdictFn handler)
        {
            if (TryGetAbiVersion() is null)
                return;
            try
            {
                PeldelixHostSetModVerdictHandler(handler);
            }
            catch (EntryPointNotFoundException) { }
        }

        public static (int, string) ModVerdictRead(string line)
        {
            if (TryGetAbiVersion() is null)
                return (-1, string.Empty);
            try
            {
                byte[] input = Encoding.UTF8.GetBytes(line);
                byte[] output = new byte[2048];
                int result = PeldelixHostModVerdictRead(input, (nuint)input.Length, output, (nuint)output.Length);
                // A positive result is the byte count, clamped to one less than the buffer. A
                // result of 3000 decodes only 2047 bytes. Zero or negative yields an empty string.
                return (result, result > 0
                    ? Encoding.UTF8.GetString(output, 0, Math.Min(result, output.Length - 1))
                    : string.Empty);
            }
            catch (EntryPointNotFoundException) { return (-1, string.Empty); }
        }

        public static void SetModVerdictMask(in Peldelix.Mods.ModEventMask mask)
        {
            if (TryGetAbiVersion() is null)
                return;
            try
            {
                PeldelixHostSetModVerdictMaskHigh(mask.Word(1));
                PeldelixHostSetModVerdictMask(mask.Word(0));
            }
            catch (EntryPointNotFoundException) { }
            for (int word = 2; word < 4; word++)
                PostModCommand($"mask_word verdict {word} {mask.Word(word):x}");
        }

        public static uint ModHandleAddress(uint handle)
        {
            // Handle 0 maps to address 0 without a native call.
            if (TryGetAbiVersion() is null || handle == 0)
                return 0;
            try
            {
                return PeldelixHostModHandleAddress(handle);
            }
            catch (EntryPointNotFoundException) { return 0; }
        }

        internal static uint[] Trim(uint[] buffer, uint count)
        {
            uint length = count < (uint)buffer.Length ? count : (uint)buffer.Length;
            // Keeps min(count, buffer length) entries. A 4-entry buffer with count 10 yields 4.
            var trimmed = new uint[length];
            Array.Copy(buffer, trimmed, (int)length);
            return trimmed;
        }

        internal static string Utf8(byte[] buffer)
        {
            int end = Array.IndexOf(buffer, (byte)0);
            // Returns empty both when the buffer starts with NUL and when it has no NUL at all.
            return end > 0 ? Encoding.UTF8.GetString(buffer, 0, end) : string.Empty;
        }

        public static uint HeroEntityAddress()
        {
            if (TryGetAbiVersion() is null || !IsGuestUp)
                return 0;
            uint[] words = _heroVitalWords ??= new uint[17];
            float[] values = _heroVitalValues ??= new float[20];
            try
            {
                // The native return value is the hero entity address. The vitals it fills in go
                // into the static arrays, which are reused on every call.
                return PeldelixHostGetHeroVitals(words, (uint)words.Length, values, (uint)values.Length);
            }
            catch (EntryPointNotFoundException) { return 0; }
        }
    }
}
