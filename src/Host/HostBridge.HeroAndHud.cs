using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_UiModel;
using static Peldelix.Ui.Engine_UiSource;

namespace Peldelix.Host {
    /// <summary>
    /// The boundary between Godot's managed world and the native in-process host.
    /// Scene code asks for guest state and posts intents through static methods. Guest
    /// state returns by value in fixed caller buffers; <c>0</c> for integer results means
    /// failure, or that the guest has not published a snapshot.
    /// </summary>
    public static partial class HostBridge {
        /// <summary>Hero vitals, by value. Default while the guest is down, the export is
        /// missing, or the published frame claims no valid hero state.</summary>
        public static HeroVitals GetHeroVitals() {
            if (TryGetAbiVersion() is null || !IsGuestUp)
                return default;
            // Both scratch arrays are static and reused on every call. Everything returned is
            // copied out into new arrays below, so a HeroVitals stays stable after the next read.
            uint[] words = _heroVitalWords ?? (_heroVitalWords = new uint[17]);
            float[] values = _heroVitalValues ?? (_heroVitalValues = new float[20]);
            uint valid;
            // Each buffer's length is passed so the host knows how much it may write.
            try { valid = PeldelixHostGetHeroVitals(words, (uint)words.Length, values, (uint)values.Length); }
            catch (EntryPointNotFoundException) { return default; }
            if (valid == 0u)
                return default;
            // Index 0 stays 0; entries 1..14 come from words 3..16, the last of the 17 words.
            int[] acquired = new int[15];
            for (int i = 1; i <= 14; i++)
                acquired[i] = (int)words[2 + i];
            float[] firstQuad = new float[4], secondQuad = new float[4];
            for (int i = 0; i < 4; i++) {
                firstQuad[i] = values[12 + i];
                secondQuad[i] = values[16 + i];
            }
            // Bit 0 and bit 1 of word 2 are two separate flags; higher bits are ignored.
            return new HeroVitals(
                valid,
                (int)words[0], values[0], values[1], values[2],
                (words[2] & 1u) != 0, (words[2] & 2u) != 0,
                values[3], values[4],
                (int)words[1],
                values[5], values[6], values[7], values[8], values[9], values[10], values[11],
                firstQuad, secondQuad,
                acquired);
        }

        /// <summary>The guest's inventory screen mode; 0 while the guest is down or the host lacks the export.</summary>
        public static uint GetInventoryScreenMode() {
            if (TryGetAbiVersion() is null || !IsGuestUp) return 0;
            try { return PeldelixHostGetInventoryScreenMode(); }
            catch (DllNotFoundException) { return 0; }
            catch (EntryPointNotFoundException) { return 0; }
        }

        /// <summary>Worn item slots as (model assignment, slot) pairs, at most 64.</summary>
        public static List<(uint ModelAssignment, int Slot)> GetWornItems() {
            List<(uint ModelAssignment, int Slot)> pairs = new();
            if (TryGetAbiVersion() is null || !IsGuestUp) return pairs;
            uint[] probe = new uint[128];
            uint count;
            try { count = PeldelixHostGetWornItems(probe, (uint)probe.Length); }
            catch (DllNotFoundException) { return pairs; }
            catch (EntryPointNotFoundException) { return pairs; }
            // Pairs sit two words apart: pair i is words 2i and 2i + 1, so pair 3 reads words 6
            // and 7. No more than 64 pairs are taken, whatever the count.
            for (uint i = 0; i < count && i < 64; i++)
                pairs.Add((probe[i * 2], (int)probe[i * 2 + 1]));
            return pairs;
        }

        /// <summary>The in-process hero's screen fade color and timer.</summary>
        public static ScreenFade GetScreenFade() {
            if (TryGetAbiVersion() is null || !IsGuestUp) return default;
            float[] rgba = new float[4];
            try {
                uint fade = PeldelixHostGetScreenFade(rgba, out float timer, out uint deathSequence);
                // Four floats give the fade color in red, green, blue, alpha order; a nonzero
                // death sequence word becomes true.
                return new ScreenFade(fade, new Godot.Color(rgba[0], rgba[1], rgba[2], rgba[3]),
                    timer, deathSequence != 0);
            } catch (EntryPointNotFoundException) {
                return default;
            }
        }

        /// <summary>
        /// The spell-assign screen state. Slots are -1 where the guest has no entry.
        /// </summary>
        public static SpellAssignState GetSpellAssign() {
            // Slots start at -1 so that both early returns report no entry in every slot.
            int[] slots = new int[5];
            uint[] positions = new uint[5];
            for (int i = 0; i < slots.Length; i++)
                slots[i] = -1;
            if (TryGetAbiVersion() is null || !IsGuestUp)
                return new SpellAssignState(0, slots, positions, -1, false, false);
            uint[] words = new uint[14];
            try { PeldelixHostGetSpellAssign(words); }
            catch (EntryPointNotFoundException) { return new SpellAssignState(0, slots, positions, -1, false, false); }
            // Words 1..5 hold slots and 6..10 positions; word 11 is the known spell and words 12
            // and 13 are flags.
            for (int i = 0; i < 5; i++) {
                slots[i] = (int)(words[1 + i] == ClothNotStated ? ClothNotStated : words[1 + i]);
                positions[i] = words[6 + i];
            }
            uint knownSpell = words[11];
            return new SpellAssignState(words[0], slots, positions,
                (int)(knownSpell == ClothNotStated ? ClothNotStated : knownSpell), words[12] != 0, words[13] != 0);
        }

        /// <summary>
        /// The spell ring of <paramref name="player"/>; default while the guest is down
        /// or publishes no ring.
        /// </summary>
        public static SpellWheelState GetSpellWheel(int player) {
            if (TryGetAbiVersion() is null || !IsGuestUp) return default;
            // The spell ring and the blade ring share this scratch buffer. DecodeSpellWidget
            // copies into new arrays before returning, so a later call does not alter an earlier
            // result.
            uint[] words = _spellWheelWords ?? (_spellWheelWords = new uint[53]);
            try {
                if (PeldelixHostGetSpellWheel((uint)player, words, (uint)words.Length) == 0) return default;
            } catch (EntryPointNotFoundException) { return default; }
            return DecodeSpellWidget(words);
        }

        /// <summary>
        /// The blade ring — the same widget body as the spell ring over the blade roster.
        /// </summary>
        public static SpellWheelState GetSpellBlade() {
            if (TryGetAbiVersion() is null || !IsGuestUp) return default;
            uint[] words = _spellWheelWords ?? (_spellWheelWords = new uint[53]);
            try {
                if (PeldelixHostGetSpellBlade(words, (uint)words.Length) == 0) return default;
            } catch (EntryPointNotFoundException) { return default; }
            return DecodeSpellWidget(words);
        }

        /// <summary>Decode one spell widget body (spells and blades share the layout).</summary>
        private static SpellWheelState DecodeSpellWidget(uint[] words) {
            // Layout: words 0..2 are a header, 3..7 hold the five ring counts, 8..12 the five
            // current indices, and each ring's roster starts at 13 + 8 * ring. For example, ring 2
            // entry 0 is word 29, and ring 4 entry 7 is word 52, the last of the 53 words.
            int[] count = new int[5], current = new int[5];
            int[][] roster = new int[5][];
            for (int c = 0; c < 5; c++) {
                count[c] = (int)words[3 + c];
                current[c] = (int)words[8 + c];
                roster[c] = new int[count[c]];
                // Each roster has eight words, so a ring count above 8 would read into the next
                // ring's roster.
                for (int x = 0; x < count[c]; x++)
                    roster[c][x] = (int)words[13 + 8 * c + x];
            }
            return new SpellWheelState(words[0], (int)words[1], (int)words[2], count, current, roster);
        }

        /// <summary>
        /// Assign a roster spell to a spell-ring slot through a posted front-end action;
        /// <c>player</c> 2 addresses the second player.
        /// </summary>
        public static uint AssignSpell(int slot, int spell, int player = 1) =>
            PostFrontEndAction(player == 2 ? $"SpellAssign:{slot}:{spell}:2" : $"SpellAssign:{slot}:{spell}");

        /// <summary>Save-file state snapshot.</summary>
        public static SaveState GetSaveState() {
            // This reader does not check the ABI or guest state; a missing export gives not
            // pending, current -1 and 0 saved.
            try {
                PeldelixHostGetSaveState(out uint pending, out int current, out uint saved);
                return new SaveState(pending != 0, current, (int)saved);
            } catch (EntryPointNotFoundException) {
                return new SaveState(false, -1, 0);
            }
        }

        public static void RefreshSaveState() {
            try { PeldelixHostRefreshSaveState(); }
            catch (EntryPointNotFoundException) { /* best effort */ }
        }

        /// <summary>
        /// Load save slot <c>index</c> through a posted front-end action.
        /// </summary>
        public static uint LoadSave(int index) => PostFrontEndAction($"LoadSave:{index}");

        /// <summary>
        /// The language table the guest exposes; <c>Selected</c> marks the active one.
        /// </summary>
        public static List<Language> GetLanguages() {
            List<Language> languages = new();
            if (TryGetAbiVersion() is null || !IsGuestUp) return languages;
            byte[] names = new byte[2048];
            uint count, selected;
            try { count = PeldelixHostGetLanguages(out selected, names, (uint)names.Length); }
            catch (EntryPointNotFoundException) { return languages; }
            // Names lie back to back as NUL-terminated UTF-8. The position in that sequence is the
            // language's id and is compared with the selected index.
            int offset = 0;
            for (uint i = 0; i < count; i++) {
                int end = Array.IndexOf(names, (byte)0, offset);
                // If a name has no NUL before the buffer ends, the walk stops and any names not
                // yet read are dropped.
                if (end < 0) break;
                languages.Add(new Language((int)i,
                    System.Text.Encoding.UTF8.GetString(names, offset, end - offset), i == selected));
                offset = end + 1;
            }
            return languages;
        }

        /// <summary>
        /// The active culture name (e.g. "en-US"), or null when the guest does not report one.
        /// </summary>
        public static string? GetCurrentCulture() {
            if (TryGetAbiVersion() is null || !IsGuestUp) return null;
            byte[] name = new byte[32];
            uint length;
            try { length = PeldelixHostGetCurrentCulture(name, (uint)name.Length); }
            catch (EntryPointNotFoundException) { return null; }
            // A length of 0 or of 32 and above yields null, so a name that fills the whole buffer
            // is never decoded.
            return length == 0 || length >= (uint)name.Length
                ? null : System.Text.Encoding.ASCII.GetString(name, 0, (int)length);
        }

        public static (ulong, ulong, uint) GuestTickPump() {
            PeldelixHostGuestTickPump(out ulong first, out ulong second, out uint status);
            return (first, second, status);
        }

        /// <summary>
        /// The in-process hero's scene-stream table (up to four entries).
        /// </summary>
        public static List<SceneStream> GetSceneStreams() {
            uint[] words = new uint[24];
            PeldelixHostGetSceneStreams(words);
            List<SceneStream> streams = new(4);
            // There are four six-word entries; entry 2 is words 12..17. An entry whose first word
            // is 0 is skipped, and later entries are still read.
            for (int i = 0; i < 4; i++) {
                int word = i * 6;
                if (words[word] != 0)
                    streams.Add(new SceneStream(words[word], words[word + 1], words[word + 2],
                        words[word + 3], words[word + 4], words[word + 5]));
            }
            return streams;
        }

        /// <summary>The current loading screen's art, or null while unchosen.</summary>
        public static LoadingArt? GetLoadingScreenArt() {
            byte[] texture = new byte[128];
            try {
                uint count = PeldelixHostGetLoadingScreenArt(out uint width, out uint height, texture, (uint)texture.Length);
                // Null only when both height and count are 0; a width alone does not count as
                // chosen art.
                if (height == 0 && count == 0) return null;
                int nul = Array.IndexOf(texture, (byte)0);
                // Without a NUL the name is empty rather than the whole buffer.
                return new LoadingArt(width, height, System.Text.Encoding.UTF8.GetString(texture, 0, nul < 0 ? 0 : nul));
            } catch (EntryPointNotFoundException) { return null; }
        }

        /// <summary>
        /// True once the guest reports the world ready.
        /// </summary>
        public static bool WorldIsReady() {
            try { return PeldelixHostWorldIsReady() != 0; }
            catch (EntryPointNotFoundException) { return false; }
        }

        /// <summary>
        /// The guest's load-rendering state for the in-process hero (<see cref="LoadingScreen"/>).
        /// </summary>
        public static LoadingScreen? GetLoadingScreen() {
            if (TryGetAbiVersion() is null || !IsGuestUp) return null;
            return PeldelixHostGetLoadingScreen(
                out uint firstThrobs, out uint waitToUnpause, out float locale,
                out uint loadPinned, out uint swapThrobs)
                == 0
                ? null
                : new LoadingScreen(firstThrobs, waitToUnpause, locale, loadPinned != 0, swapThrobs != 0);
        }

        /// <summary>Read-only render completion fence; null when the guest publishes none.</summary>
        public static RenderFence? GetRenderFence() {
            // The arm buffer is reused across calls; its five words are copied into the
            // RenderFence before returning.
            _fenceArms ??= new uint[5];
            if (PeldelixHostGetRenderFence(out uint completed, out double expected, out double range,
                    out uint flags, _fenceArms) == 0) {
                return null;
            }
            return new RenderFence(completed, expected, range, flags != 0,
                _fenceArms[0], _fenceArms[1], _fenceArms[2], _fenceArms[3], _fenceArms[4]);
        }

        /// <summary>
        /// True while the guest reports front-end GUI up.
        /// </summary>
        public static bool FrontEndGuiIsUp => PeldelixHostFrontEndGuiIsUp() != 0;

        /// <summary>Raw front end block read, or null when the guest publishes none.</summary>
        public static uint[]? GetFrontEndRaw() {
            uint[] words = new uint[10];
            return PeldelixHostGetFrontEnd(words) == 0 ? null : words;
        }

        /// <summary>The engine's front end block read. False while the guest publishes
        /// no valid block.</summary>
        public static bool TryGetFrontEnd(out FrontEndScreen screen, out uint state, out bool canPressA, out uint cursor,
            out int sceneSlide, out int slideCount) {
            // Out values are filled from the scratch buffer even when the call fails, so they mean
            // nothing unless the method returns true.
            uint[] words = _frontEndScratch ?? (_frontEndScratch = new uint[10]);
            int ok = PeldelixHostGetFrontEnd(words);
            // Words 0 and 1 are not read here.
            screen = (FrontEndScreen)words[2];
            state = words[3];
            canPressA = words[4] != 0;
            cursor = words[5];
            sceneSlide = (int)words[6];
            slideCount = (int)words[7];
            return ok != 0;
        }

        public static FrontEndInit? TryGetFrontEndInit() {
            uint[] words = new uint[6];
            return PeldelixHostGetFrontEndInit(words) == 0
                ? null
                : new FrontEndInit(words[0], words[1], words[2], words[3], words[4], words[5] != 0);
        }

        /// <summary>The guest's presentation registry: each live presentation's words plus
        /// its image name. Reuses grown buffers across calls.</summary>
        public static List<Presentation> GetPresentations() {
            // The first call passes no buffers and only asks how many presentations are live; a
            // count of 0 ends here with a fresh empty list.
            uint count = PeldelixHostGetPresentations(null, 0, null, 0);
            if (count == 0) return new List<Presentation>();
            // Sizes come from the count plus slack: five words and 96 name bytes per entry, plus
            // 32 words and 512 bytes. For example, count 10 gives 82 words and 1472 bytes.
            int words = (int)count * 5 + 32, names = (int)count * 96 + 512;
            // The cached buffers only grow, to at least 128 words and 2048
            // bytes, so steady frames allocate nothing here.
            if (_presentationWords is null || _presentationWords.Length < words)
                _presentationWords = new uint[Math.Max(words, 128)];
            if (_presentationNames is null || _presentationNames.Length < names)
                _presentationNames = new byte[Math.Max(names, 2048)];
            uint[] buffer = _presentationWords;
            byte[] text = _presentationNames;
            // The second call is told the sizes computed from the first count, not the possibly
            // larger reused buffer lengths. The result is clamped to words / 5 so that entries
            // added between the two calls are never read. For example, words = 82 allows at most
            // 16 entries.
            int entries = (int)Math.Min(PeldelixHostGetPresentations(buffer, (uint)words, text, (uint)names), (uint)(words / 5));
            List<Presentation> presentations = new(entries);
            for (int i = 0; i < entries; i++) {
                // Word 2 of each five-word entry is a byte offset into the name block.
                // ClothNotStated, or an offset at or past the size the host was given, leaves the
                // image name empty.
                uint at = buffer[i * 5 + 2];
                string image = string.Empty;
                if (at != ClothNotStated && at < names) {
                    // The scan stops at the size the host was given, so a name without a
                    // terminating NUL ends at that limit.
                    int end = (int)at;
                    while (end < names && text[end] != 0) end++;
                    image = System.Text.Encoding.ASCII.GetString(text, (int)at, end - (int)at);
                }
                presentations.Add(new Presentation(buffer[i * 5], buffer[i * 5 + 1], image, buffer[i * 5 + 3], buffer[i * 5 + 4]));
            }
            return presentations;
        }

        /// <summary>Compatibility wrapper for front-end callers predating scene-slide context.</summary>
        public static bool TryGetFrontEnd(out FrontEndScreen screen, out uint state, out bool canPressA, out uint cursor)
            => TryGetFrontEnd(out screen, out state, out canPressA, out cursor, out _, out _);

        public static bool TryGetVideoPlanes(byte[]? y, byte[]? cr, byte[]? cb, out VideoPlanes planes) {
            uint[] words = new uint[6];
            // A null plane is passed with length 0. Plane sizes are decoded even when the call
            // fails, so they hold only when it returns true.
            int ok = PeldelixHostGetVideoPlanes(y, (uint)(y?.Length ?? 0), cr, (uint)(cr?.Length ?? 0), cb, (uint)(cb?.Length ?? 0), words);
            planes = new VideoPlanes((int)words[0], (int)words[1], (int)words[2], (int)words[3], (int)words[4], (int)words[5]);
            return ok != 0;
        }

        public static bool TryGetVibration(int userIndex, out uint left, out uint right) {
            left = 0; right = 0;
            return PeldelixHostGetVibration((uint)userIndex, out left, out right) != 0;
        }

        /// <summary>Bitmask of drunk pads. 0 when the host DLL or its export is missing —
        /// a stale host must read as "not drunk", never a crash.</summary>
        public static uint GetDrunkPlayers() {
            // Both a missing DLL and a missing export read as 0.
            try { return PeldelixHostGetDrunkPlayers(); }
            catch (EntryPointNotFoundException) { return 0; }
            catch (DllNotFoundException) { return 0; }
        }

        /// <summary>
        /// Force the guest render path on (<c>true</c>), off (<c>false</c>) or release it
        /// (<c>null</c>). False when the ABI is unavailable or the host lacks the export.
        /// </summary>
        public static bool SetGuestRender(bool? on) {
            if (TryGetAbiVersion() is null) return false;
            try {
                // The host takes a tri-state: -1 releases, 1 forces on and 0 forces off.
                PeldelixHostSetGuestRender(on is null ? -1 : (on.Value ? 1 : 0));
                return true;
            } catch (EntryPointNotFoundException) {
                return false;
            }
        }

        /// <summary>Classic feature readback. Each wrapper returns 0 while the guest is down
        /// or the host lacks the export.</summary>
        public static uint GetClassicTrails(float[] values) {
            // Once the export is found missing, the flag stays set and the native call is skipped
            // on later frames instead of throwing again.
            if (_classicTrailsMissing || TryGetAbiVersion() is null || !IsGuestUp) return 0;
            try {
                return PeldelixHostGetClassicTrails(values, (uint)values.Length);
            } catch (EntryPointNotFoundException) {
                _classicTrailsMissing = true;
                return 0;
            }
        }

        public static uint GetDecals(uint[] words, out uint serial) {
            // The serial is zeroed first so every early return reports 0.
            serial = 0;
            if (_decalsMissing || TryGetAbiVersion() is null || !IsGuestUp) return 0;
            try {
                return PeldelixHostGetDecals(words, (uint)words.Length, out serial);
            } catch (EntryPointNotFoundException) {
                _decalsMissing = true;
                return 0;
            }
        }

        public static uint GetClassicWeather(float[] values) {
            if (_classicWeatherMissing || TryGetAbiVersion() is null || !IsGuestUp) return 0;
            try {
                return PeldelixHostGetClassicWeather(values, (uint)values.Length);
            } catch (EntryPointNotFoundException) {
                _classicWeatherMissing = true;
                return 0;
            }
        }

        public static uint GetClassicParticles(float[] values) {
            if (TryGetAbiVersion() is null || !IsGuestUp) return 0;
            try { return PeldelixHostGetClassicParticles(values, (uint)values.Length); }
            catch (EntryPointNotFoundException) { return 0; }
        }

        public static uint GetClassicMists(float[] values) {
            if (TryGetAbiVersion() is null || !IsGuestUp) return 0;
            try { return PeldelixHostGetClassicMists(values, (uint)values.Length); }
            catch (EntryPointNotFoundException) { return 0; }
        }

        public static uint GetClassicLights(float[] values) {
            if (TryGetAbiVersion() is null || !IsGuestUp) return 0;
            try { return PeldelixHostGetClassicLights(values, (uint)values.Length); }
            catch (EntryPointNotFoundException) { return 0; }
        }

        /// <summary>The scene light profiles; 0 when the host lacks the export, never an exception.</summary>
        public static uint GetClassicSceneLights(float[] values) {
            if (TryGetAbiVersion() is null || !IsGuestUp) return 0;
            try {
                return PeldelixHostGetClassicSceneLights(values, (uint)values.Length);
            } catch (EntryPointNotFoundException) {
                return 0;
            }
        }

        public static uint GetClassicFrame(float[] values) {
            if (TryGetAbiVersion() is null || !IsGuestUp) return 0;
            try { return PeldelixHostGetClassicFrame(values, (uint)values.Length); }
            catch (EntryPointNotFoundException) { return 0; }
        }

        public static uint GetClassicTheme(float[] values) {
            if (_classicThemeMissing || TryGetAbiVersion() is null || !IsGuestUp) return 0;
            try { return PeldelixHostGetClassicTheme(values, (uint)values.Length); }
            catch (EntryPointNotFoundException) { _classicThemeMissing = true; return 0; }
        }

        public static uint GetClassicThemeTextures(uint[] words) {
            if (_classicThemeTexturesMissing || TryGetAbiVersion() is null || !IsGuestUp) return 0;
            try { return PeldelixHostGetClassicThemeTextures(words, (uint)words.Length); }
            catch (EntryPointNotFoundException) { _classicThemeTexturesMissing = true; return 0; }
        }

        /// <summary>Classic light-halo rows, or 0 from a host without the export.</summary>
        public static uint GetLightHalos(float[] values) {
            if (_lightHalosMissing || TryGetAbiVersion() is null || !IsGuestUp) return 0;
            try { return PeldelixHostGetLightHalos(values, (uint)values.Length); }
            catch (EntryPointNotFoundException) { _lightHalosMissing = true; return 0; }
        }

        /// <summary>
        /// Publish a launcher menu screen's list fold depth to the guest. A best-effort
        /// no-op on hosts without the export.
        /// </summary>
        public static void SetListFoldDepth(uint screen, uint depth) {
            // This needs only the ABI, not a running guest, so the value is published even while
            // the guest is down.
            if (TryGetAbiVersion() is null) return;
            try { PeldelixHostSetListFoldDepth(screen, depth); } catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// Publish a launcher menu screen's highlighted row to the guest. A best-effort
        /// no-op on hosts without the export.
        /// </summary>
        public static void SetHighlightedRow(uint screen, int eventType, int id, string name, string label) {
            if (TryGetAbiVersion() is null) return;
            try { PeldelixHostSetHighlightedRow(screen, eventType, id, name, label); } catch (EntryPointNotFoundException) { }
        }

        /// <summary>The ASCII text before the first NUL; empty when there is none or it is empty.</summary>
        internal static string Ascii(byte[] buffer) {
            int nul = Array.IndexOf(buffer, (byte)0);
            // A buffer that starts with NUL or has no NUL at all gives an empty string.
            return nul > 0 ? System.Text.Encoding.ASCII.GetString(buffer, 0, nul) : string.Empty;
        }

        /// <summary>The save cards the guest lists, with the guest's card cursor.</summary>
        public static List<SaveCard> GetSaveCards(out int cursor) {
            List<SaveCard> cards = new();
            cursor = 0;
            if (TryGetAbiVersion() is null || !IsGuestUp) return cards;
            byte[] names = new byte[4096];
            uint count;
            try {
                // The second out value is discarded; only the selected card becomes the cursor.
                count = PeldelixHostGetSaveCards(out uint selected, out _, names, (uint)names.Length);
                cursor = (int)selected;
            } catch (EntryPointNotFoundException) { return cards; }
            int offset = 0;
            // The offset check stops the walk once the whole buffer has been used.
            for (uint i = 0; i < count && offset < names.Length; i++) {
                int end = Array.IndexOf(names, (byte)0, offset);
                if (end < 0) break;
                cards.Add(new SaveCard((int)i, System.Text.Encoding.UTF8.GetString(names, offset, end - offset)));
                offset = end + 1;
            }
            return cards;
        }

        /// <summary>Classic HUD meter values keyed by hash.</summary>
        public static Dictionary<uint, float> GetHudMeters() {
            Dictionary<uint, float> values = new();
            FillHudMeters(values);
            return values;
        }

        /// <summary>Allocation-free HUD meter reader for per-frame equality probes; callers own the reused dictionary.</summary>
        public static void FillHudMeters(Dictionary<uint, float> dictionary) {
            dictionary.Clear();
            if (TryGetAbiVersion() is null || !IsGuestUp) return;
            // These two arrays are shared with the pulser and HUD script readers, so each reader
            // must finish with them before another runs. Only 128 of the 256 slots are asked for
            // here.
            uint[] hashes = _hudMeterHashes ??= new uint[256];
            float[] values = _hudMeterValues ??= new float[256];
            uint count;
            try { count = PeldelixHostGetHudMeters(hashes, values, 128); }
            catch (EntryPointNotFoundException) { return; }
            // A count above 128 means the guest holds more meters than were read; only the first
            // 128 are kept.
            if (count > 128) { GD.PushWarning($"[host] the guest holds {count} HUD meters, more than the 128 asked for — the tail was not read"); count = 128; }
            for (uint i = 0; i < count; i++) dictionary[hashes[i]] = values[i];
        }

        public static Dictionary<uint, HudPulser> GetHudPulsers() {
            Dictionary<uint, HudPulser> values = new();
            FillHudPulsers(values);
            return values;
        }

        public static void FillHudPulsers(Dictionary<uint, HudPulser> dictionary) {
            dictionary.Clear();
            if (TryGetAbiVersion() is null || !IsGuestUp) return;
            uint[] hashes = _hudMeterHashes ??= new uint[256], states = _hudPulserModes ??= new uint[256];
            float[] values = _hudMeterValues ??= new float[256];
            uint count; bool modeOnly = true;
            // The state feed is tried first; with it, an entry whose mode is 2 gets false. The
            // older feed has no modes, so every entry gets true.
            try { count = PeldelixHostGetHudPulserStates(hashes, values, states, 64); }
            catch (EntryPointNotFoundException) {
                modeOnly = false;
                try { count = PeldelixHostGetHudPulsers(hashes, values, 64); }
                catch (EntryPointNotFoundException) { return; } // stale DLL without pulser feed
            }
            // Unlike the meter readers, an overflow here is clamped without a warning.
            if (count > 64) count = 64;
            for (uint i = 0; i < count; i++) dictionary[hashes[i]] = new HudPulser(values[i], !modeOnly || states[i] != 2);
        }

        /// <summary>HUD-script meter resources as one snapshot, scaled to 0..100.</summary>
        public static Dictionary<uint, float> GetHudScriptMeters() {
            Dictionary<uint, float> values = new();
            FillHudScriptMeters(values);
            return values;
        }

        public static void FillHudScriptMeters(Dictionary<uint, float> values) {
            values.Clear();
            if (TryGetAbiVersion() is null || !IsGuestUp) return;
            uint[] hashes = _hudMeterHashes ??= new uint[256];
            float[] fractions = _hudMeterValues ??= new float[256];
            uint count;
            try { count = PeldelixHostGetHudScriptMeters(hashes, fractions, (uint)hashes.Length); }
            catch (EntryPointNotFoundException) { return; }
            if (count > (uint)hashes.Length) {
                GD.PushWarning($"[host] the guest's HUD script store holds {count} meters, more " +
                    $"than the {hashes.Length} asked for — the tail was not read");
                count = (uint)hashes.Length;
            }
            // The guest reports fractions, so a fraction of 0.25 becomes 25.
            for (uint i = 0; i < count; i++) values[hashes[i]] = fractions[i] * 100f;
        }

        public static Dictionary<uint, uint> GetHudScriptTexts() {
            Dictionary<uint, uint> values = new();
            FillHudScriptTexts(values);
            return values;
        }

        public static void FillHudScriptTexts(Dictionary<uint, uint> values) {
            values.Clear();
            if (TryGetAbiVersion() is null || !IsGuestUp) return;
            uint[] hashes = _hudMeterHashes ??= new uint[256];
            uint[] text = _hudScriptIds ??= new uint[256];
            uint count;
            try { count = PeldelixHostGetHudScriptTexts(hashes, text, (uint)hashes.Length); }
            catch (EntryPointNotFoundException) { return; }
            if (count > (uint)hashes.Length) {
                GD.PushWarning($"[host] the guest's HUD script store holds {count} texts, more " +
                    $"than the {hashes.Length} asked for — the tail was not read");
                count = (uint)hashes.Length;
            }
            for (uint i = 0; i < count; i++) values[hashes[i]] = text[i];
        }

        /// <summary>HUD texts the guest published this frame, keyed by hash. A missing export
        /// yields an empty dictionary.</summary>
        public static Dictionary<uint, string> GetHudTexts() {
            Dictionary<uint, string> dictionary = new();
            FillHudTexts(dictionary);
            return dictionary;
        }

        /// <summary>Allocation-free HUD text reader for per-frame equality probes; callers own/reuse
        /// the dictionary. Decoded strings are reused while their bytes are unchanged.</summary>
        public static void FillHudTexts(Dictionary<uint, string> dictionary) {
            dictionary.Clear();
            if (TryGetAbiVersion() is null || !IsGuestUp) return;
            uint[] hashes = _hudTextHashes ??= new uint[64];
            byte[] buffer = _hudTextBytes ??= new byte[16 * 256 * 2];
            // Both buffers are zeroed on every call so that bytes left over from an earlier,
            // longer frame are never parsed as this frame's text.
            Array.Clear(hashes); Array.Clear(buffer);
            uint count;
            try { count = PeldelixHostGetHudTexts(hashes, (uint)hashes.Length, buffer, (uint)buffer.Length); }
            catch (EntryPointNotFoundException) { return; }
            if (count > (uint)hashes.Length) {
                GD.PushWarning($"[host] the guest holds {count} HUD texts, more than the {hashes.Length} asked for — the tail was not read");
                count = (uint)hashes.Length;
            }
            int at = 0;
            // Texts lie back to back, each ending in NUL, in the same order as the hashes; a
            // missing NUL ends the walk.
            for (uint i = 0; i < count && at < buffer.Length; i++) {
                int nul = Array.IndexOf(buffer, (byte)0, at);
                if (nul < 0) break;
                // The span points into the shared buffer, which the next call overwrites.
                // DecodeHudText keeps its own copy of the bytes.
                dictionary[hashes[i]] = DecodeHudText(hashes[i], buffer.AsSpan(at, nul - at));
                at = nul + 1;
            }
        }

        /// <summary>Reuse the decoded string for a hash while its bytes are unchanged; the cache
        /// stores its own byte copy.</summary>
        private static string DecodeHudText(uint hash, ReadOnlySpan<byte> bytes) {
            _hudTextDecoded ??= new();
            // A string is decoded again only when the bytes for a hash change. The cache gains one
            // entry per distinct hash and nothing shown removes entries.
            if (_hudTextDecoded.TryGetValue(hash, out var cached) &&
                    bytes.SequenceEqual(cached.Bytes))
                return cached.Text;
            var text = System.Text.Encoding.UTF8.GetString(bytes);
            _hudTextDecoded[hash] = (bytes.ToArray(), text);
            return text;
        }

        public readonly struct ProbeResult {
            public readonly bool Success; public readonly string Message;
            public ProbeResult(bool success, string message) { Success = success; Message = message; }
        }


    }
}
