using System;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using FileAccess = Godot.FileAccess;

namespace Peldelix.Audio
{
    public partial class Engine_AudioOutput : Node
    {
        public const int GuestMixRate = 48000;
        public const string BusName = "GuestAudio";

        private const string BridgeLibrary = "peldelix_hostbridge";
        private const string EffectClass = "PeldelixGuestAudioEffect";
        private const string EntrySymbol = "peldelix_godot_audio_init";

        // Where the manifest that tells Godot to load the bridge is written: under user://
        // rather than res://, which is read-only in an export.
        private const string ManifestPath = "user://peldelix_godot_audio.gdextension";

        // Keeps the mix moving while the guest is silent, so the bus and the effect stay on the clock.
        private AudioStreamPlayer _keepAlive;
        private int _bus = -1;
        private bool _muted;

        // On Android the bridge's path is looked up in /proc/self/maps, by the entry that ends in
        // the library's file name (Engine_NativeLibraries.AndroidFileNameFor).

        /// How many channels the guest's mix is delivered in: 6 when its 5.1 is passed through, otherwise 2.
        public static int ActiveOutputChannels { get; private set; } = 2;

        private static string AndroidBridgePath()
            => MappedPath(FileSystemMaps(), Engine_NativeLibraries.AndroidFileNameFor(BridgeLibrary));

        /// <summary>
        /// Returns the first mapped path whose last segment is fileName, or null. The path starts
        /// at the line's first '/', because the address, permission, offset, device and inode
        /// fields before it hold none. Matching "/" + fileName keeps a name that merely ends the
        /// same way from counting.
        /// </summary>
        internal static string MappedPath(string maps, string fileName)
        {
            if (string.IsNullOrEmpty(maps))
            {
                return null;
            }
            foreach (var line in maps.Split('\n'))
            {
                var path = line.IndexOf('/');
                if (path >= 0 && line[path..].TrimEnd().EndsWith("/" + fileName, StringComparison.Ordinal))
                {
                    return line[path..].TrimEnd();
                }
            }
            return null;
        }

        /// <summary>
        /// Null on any read failure, such as a system without /proc; MappedPath treats null as no
        /// match.
        /// </summary>
        private static string FileSystemMaps()
        {
            try
            {
                return System.IO.File.ReadAllText("/proc/self/maps");
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// True once the bus exists and the extension is attached; false if either step failed,
        /// because the guest runs silently either way and the reason is in the log.
        public bool IsReady { get; private set; }

        /// How many speaker pairs the output bus has. 1 is stereo, 3 is 5.1.
        public int SpeakerPairs { get; private set; }

        /// Mutes the guest without stopping its mix, so unmuting resumes in time rather than
        /// replaying a backlog.
        public void SetMuted(bool muted)
        {
            // A request made before the output is ready is dropped, not remembered.
            if (_muted == muted || !IsReady)
            {
                return;
            }
            // Re-resolve rather than trust a cached index: something else may have moved the bus.
            if (_bus < 0 || _bus >= AudioServer.BusCount || AudioServer.GetBusName(_bus) != BusName)
            {
                // _muted is left unchanged here, so the same request is tried again on the next
                // call.
                return;
            }
            _muted = muted;
            AudioServer.SetBusVolumeDb(_bus, muted ? -80f : 0f);
        }

        public override void _Ready()
        {
            // The path the loader recorded comes first; only on Android is the process's memory
            // map searched instead.
            var bridgePath = Engine_NativeLibraries.LoadedPath(BridgeLibrary) ?? (Engine_Platform.IsAndroid ? AndroidBridgePath() : null);
            if (bridgePath is null)
            {
                GD.PushError($"[audio] the host bridge is not loaded, so the guest's output cannot be installed");
                return;
            }

            // The class check catches a load that succeeds but registers no effect class.
            if (!LoadExtension(bridgePath) || !ClassDB.ClassExists(EffectClass))
            {
                GD.PushError($"[audio] {EffectClass} is not available after loading {bridgePath}; the guest runs silently");
                return;
            }

            // A bus of its own, sent into Master.
            var bus = AudioServer.BusCount;
            // AddBus appends, so the count taken before it is the new bus's index.
            AudioServer.AddBus();
            AudioServer.SetBusName(bus, BusName);
            AudioServer.SetBusSend(bus, "Master");
            _bus = bus;

            var instance = ClassDB.Instantiate(EffectClass).As<AudioEffect>();
            if (instance is null)
            {
                GD.PushError($"[audio] {EffectClass} could not be instantiated; the guest runs silently");
                return;
            }

            // -1 appends the effect after any already on the bus.
            AudioServer.AddBusEffect(bus, instance, -1);

            // A bus that reports zero still counts as one stereo pair.
            SpeakerPairs = Math.Max(1, AudioServer.GetBusChannels(bus));
            var mixRate = (int)AudioServer.GetMixRate();
            // 6 only when the device has at least three speaker pairs; otherwise the guest's 5.1
            // is folded to stereo.
            ActiveOutputChannels = SpeakerPairs >= 3 ? 6 : 2;
            // The bridge is configured before the keep-alive starts the bus mixing.
            HostBridge.AudioOutputConfigure((uint)SpeakerPairs, (uint)mixRate);

            // SilentLoop holds 19200 bytes: 4800 stereo 16-bit frames, 0.1 s at 48000 Hz, with
            // LoopEnd on frame 4799. Surround sends it to every speaker pair of the bus.
            _keepAlive = new AudioStreamPlayer
            {
                Name = "KeepAlive",
                Bus = BusName,
                Stream = SilentLoop(),
                MixTarget = AudioStreamPlayer.MixTargetEnum.Surround,
            };
            AddChild(_keepAlive);
            _keepAlive.Play();

            // Set last, so SetMuted and _Process touch the bus only after every step above
            // succeeded.
            IsReady = true;
            GD.Print($"[audio] guest output on bus '{BusName}': {AudioServer.GetSpeakerMode()}, {SpeakerPairs} speaker pair(s), {mixRate} Hz, the guest's 5.1 " +
                $"{(ActiveOutputChannels == 6 ? "passed through" : "folded to stereo")}");
            if (mixRate != GuestMixRate)
            {
                GD.Print($"[audio] Godot mixes at {mixRate} Hz; the guest's {GuestMixRate} Hz output is resampled to it");
            }
        }

        public override void _Process(double delta)
        {
            // The bus index is re-checked every frame, as in SetMuted.
            if (!IsReady || _bus < 0 || _bus >= AudioServer.BusCount || AudioServer.GetBusName(_bus) != BusName)
            {
                return;
            }

            // The device may change under the running guest; follow its speaker layout.
            var pairs = Math.Max(1, AudioServer.GetBusChannels(_bus));
            if (pairs == SpeakerPairs)
            {
                return;
            }
            SpeakerPairs = pairs;
            ActiveOutputChannels = pairs >= 3 ? 6 : 2;
            // The mix rate is read again so the bridge gets the current rate along with the new
            // layout.
            HostBridge.AudioOutputConfigure((uint)pairs, (uint)AudioServer.GetMixRate());
            GD.Print($"[audio] speaker layout changed: {AudioServer.GetSpeakerMode()}, {pairs} speaker pair(s), " +
                $"the guest's 5.1 {(ActiveOutputChannels == 6 ? "passed through" : "folded to stereo")}");
        }

        public override void _ExitTree()
        {
            if (!IsReady)
            {
                return;
            }
            // Cleared first so SetMuted and _Process stop touching the bus during teardown.
            IsReady = false;
            // The bridge is detached before the bus and its effect are removed.
            HostBridge.AudioOutputDetach();
            _keepAlive?.Stop();
            var index = AudioServer.GetBusIndex(BusName);
            // Index 0 is Master and -1 means no such bus; neither is removed.
            if (index > 0)
            {
                AudioServer.RemoveBus(index);
            }
        }

        private static bool LoadExtension(string library)
        {
            // Any system other than Windows, macOS or Android gets the linux key.
            var platform = OperatingSystem.IsWindows() ? "windows"
                : OperatingSystem.IsMacOS() ? "macos"
                : Engine_Platform.IsAndroid ? "android"
                : "linux";
            // One library line, keyed platform.arch, pointing at the loaded bridge. Backslashes
            // become '/', so C:\bin\x.dll is written as C:/bin/x.dll.
            var manifest =
                $"[configuration]\n" +
                $"entry_symbol = \"{EntrySymbol}\"\n" +
                $"compatibility_minimum = \"4.7\"\n" +
                $"reloadable = false\n\n" +
                $"[libraries]\n" +
                $"{platform}.{Engine_NativeLibraries.ArchFolder} = \"{library.Replace('\\', '/')}\"\n";

            // Write mode creates or truncates, so each launch replaces the previous manifest; Open
            // returns null on failure.
            using (var file = FileAccess.Open(ManifestPath, FileAccess.ModeFlags.Write))
            {
                if (file is null)
                {
                    GD.PushError($"[audio] cannot write {ManifestPath}: {FileAccess.GetOpenError()}");
                    return false;
                }
                file.StoreString(manifest);
            }

            var result = GDExtensionManager.LoadExtension(ManifestPath);
            // AlreadyLoaded counts as success, so loading the same manifest a second time does not
            // fail.
            if (result is GDExtensionManager.LoadStatus.Ok or GDExtensionManager.LoadStatus.AlreadyLoaded)
            {
                return true;
            }

            GD.PushError($"[audio] loading {library} as a GDExtension: {result}");
            return false;
        }

        /// An endlessly silent stream, for the bus to mix when the game is not playing anything.
        private static AudioStreamWav SilentLoop() => new()
        {
            // A tenth of a second of silence: the loop exists only to give the bus a clock.
            Data = new byte[GuestMixRate / 5 * 2],
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = GuestMixRate,
            Stereo = true,
            LoopMode = AudioStreamWav.LoopModeEnum.Forward,
            LoopBegin = 0,
            LoopEnd = GuestMixRate / 10 - 1,
        };
    }
}
