using System;
using System.Collections.Generic;

using Godot;

namespace Peldelix.Audio;

// The voices the guest creates: one player per live voice, keyed by handle and
// generation, up to a fixed number at once.
public partial class Engine_VoicePool : Node
{
    public const int MaxConcurrentVoices = 64;

    // A new voice is refused while the limit is reached; RetireAllExcept frees
    // the voices that have played out and makes room again.
    private const float VoiceBufferSeconds = 0.25f;
    /// <summary>
    /// At 48000 Hz stereo int16 (192000 bytes a second) this is half a second of backlog. Mono at
    /// the same rate, it is one second.
    /// </summary>
    private const int MaxPendingBytesPerVoice = 96_000;

    private readonly Dictionary<ulong, VoiceStream> _live = new();
    private readonly List<ulong> _reap = new();
    private Vector2[] _scratch = Array.Empty<Vector2>();

    public int LiveVoices => _live.Count;
    public long VoicesRefused { get; private set; }

    // The generation stays in the key so a freed-and-reused handle cannot
    // inherit another voice's stream.
    public static ulong KeyOf(uint handle, uint generation) => ((ulong)generation << 32) | handle;

    public bool Feed(uint handle, uint generation, uint sampleRate, uint channels,
        float volume, float panLeft, float panRight, byte[] pcm, int byteCount)
    {
        // Handle 0x10 with generation 3 gives key 0x0000000300000010. The alive set passed to
        // RetireAllExcept must hold keys made the same way.
        ulong key = KeyOf(handle, generation);
        if (!_live.TryGetValue(key, out VoiceStream? stream))
        {
            if (_live.Count >= MaxConcurrentVoices)
            {
                VoicesRefused++;
                // The warning is given once per stretch of being full, and RetireAllExcept re-arms
                // it.
                if (!_reportedFull)
                {
                    _reportedFull = true;
                    GD.PushWarning($"[audio] more than {MaxConcurrentVoices} guest voices at once; " +
                        "further sounds are being dropped");
                }
                return false;
            }

            stream = new VoiceStream { Name = $"Voice{handle:X8}_{generation}" };
            AddChild(stream);
            // Configure sets the stream to the first sound's rate before Play
            // starts it.
            stream.Configure(sampleRate, channels, VoiceBufferSeconds);
            _live[key] = stream;
        }

        stream.Push(pcm, byteCount, volume, panLeft, panRight, ref _scratch);
        return true;
    }

    // Zero or a negative ratio means unset, not silence, and is held as 1.
    public void SetPitch(uint handle, uint generation, float pitchRatio)
    {
        if (_live.TryGetValue(KeyOf(handle, generation), out VoiceStream? stream))
        {
            stream.PitchScale = pitchRatio > 0 ? pitchRatio : 1.0f;
        }
    }

    // Retires every live voice that is not in the alive set once it has
    // nothing left to play.
    public void RetireAllExcept(HashSet<ulong> alive)
    {
        _reap.Clear();
        foreach ((ulong key, VoiceStream stream) in _live)
        {
            // A stopped handle only goes once it has played out, so a
            // one-shot's release is not cut.
            if (!alive.Contains(key) && !stream.HasAudiblePending)
            {
                _reap.Add(key);
            }
        }

        // Keys are gathered first and freed in a second pass. _reap is a field, so no list is
        // allocated per call.
        foreach (ulong key in _reap)
        {
            _live[key].QueueFree();
            _live.Remove(key);
        }

        // Re-armed only when this pass freed something and left room below the limit.
        if (_reap.Count > 0 && _live.Count < MaxConcurrentVoices)
        {
            _reportedFull = false;
        }
    }

    private bool _reportedFull;

    // One voice. Its own player, because two different rates cannot share one
    // generator.
    //
    // Frames are pushed into the generator as they arrive; what it has no room
    // for waits here for the next push.
    private partial class VoiceStream : AudioStreamPlayer
    {
        private AudioStreamGeneratorPlayback? _playback;
        private int _emptyFrames;
        private uint _channels = 1;

        // Bytes the generator had no room for yet. These are PCM bytes, not
        // whole frames.
        private byte[] _pending = Array.Empty<byte>();
        private int _pendingCount;
        private bool _reportedBacklog;

        public bool HasAudiblePending
        {
            get
            {
                // A voice with no generator playback counts as silent, so RetireAllExcept can free
                // it.
                if (_playback is null || Stream is not AudioStreamGenerator generator)
                {
                    return false;
                }

                if (_pendingCount > 0)
                {
                    return true;
                }

                // Audible is not just queued PCM: it is queued OR still
                // buffered in the generator.
                int capacity = _emptyFrames;
                // The capacity is the free space the generator reported while empty, so fewer
                // free frames than that means frames are still buffered.
                return _playback.GetFramesAvailable() < capacity;
            }
        }

        public void Configure(uint sampleRate, uint channels, float bufferSeconds)
        {
            // Zero channels is taken as mono, and a zero rate as 48000 Hz.
            _channels = channels == 0 ? 1u : channels;

            Stream = new AudioStreamGenerator
            {
                MixRate = sampleRate == 0 ? 48000f : sampleRate,
                BufferLength = bufferSeconds,
            };
            Play(0);

            // The playback is fetched after Play, which creates it.
            _playback = GetStreamPlayback() as AudioStreamGeneratorPlayback;
            _emptyFrames = _playback?.GetFramesAvailable() ?? 0;
        }

        private void Append(byte[] pcm, int byteCount)
        {
            if (byteCount <= 0)
            {
                return;
            }

            if (_pendingCount + byteCount > MaxPendingBytesPerVoice)
            {
                // The generator is not emptying as fast as the guest fills it.
                // What has piled up is no longer current sound, so it is
                // dropped rather than played late.
                if (!_reportedBacklog)
                {
                    _reportedBacklog = true;
                    GD.PushWarning($"[audio] voice {Name} is more than {MaxPendingBytesPerVoice} bytes " +
                        "behind; dropping the backlog");
                }
                // Only the old backlog goes. The bytes being appended are still kept, so the voice
                // resumes with current sound.
                _pendingCount = 0;
            }

            if (_pending.Length < _pendingCount + byteCount)
            {
                // Grows to at least double the size, so repeated appends rarely resize.
                Array.Resize(ref _pending, Math.Max(_pendingCount + byteCount, _pending.Length * 2));
            }
            Buffer.BlockCopy(pcm, 0, _pending, _pendingCount, byteCount);
            _pendingCount += byteCount;
        }

        public void Push(byte[] pcm, int byteCount, float volume, float panLeft, float panRight, ref Vector2[] scratch)
        {
            if (_playback is null)
            {
                return;
            }

            Append(pcm, byteCount);

            // Computed as a long so a huge channel count cannot overflow. A voice whose frame size
            // does not fit in an int never pushes.
            long frameBytes = sizeof(short) * (long)_channels;
            if (frameBytes > int.MaxValue)
            {
                return;
            }

            int bytesPerFrame = (int)frameBytes;
            // Only whole frames the generator has room for are sent. A trailing partial frame
            // stays pending.
            int framesReady = Math.Min(_pendingCount / bytesPerFrame, _playback.GetFramesAvailable());
            if (framesReady <= 0)
            {
                return;
            }

            // Frames the generator has no room for stay pending for the next
            // push with room, rather than being refused here.
            pcm = _pending;

            // PushBuffer sends the whole array, so scratch must be exactly framesReady long. It is
            // replaced only when that count changes, and one array is shared by every voice in the
            // pool.
            if (scratch.Length != framesReady)
            {
                scratch = new Vector2[framesReady];
            }

            // Samples are big-endian int16; a mono voice plays on both sides.
            for (int i = 0; i < framesReady; i++)
            {
                int offset = i * bytesPerFrame;
                // Each sample is read high byte first: the bytes 0x80 0x00 give -32768, which
                // scales to -1.0.
                short left = (short)((pcm[offset] << 8) | pcm[offset + 1]);
                // Only the first two channels of a frame are read. The stride still steps over any
                // further ones.
                short right = _channels >= 2u
                    ? (short)((pcm[offset + 2] << 8) | pcm[offset + 3])
                    : left;

                scratch[i] = new Vector2(
                    left * (1f / 32768f) * volume * panLeft,
                    right * (1f / 32768f) * volume * panRight);
            }

            _playback.PushBuffer(scratch);
            Consume(framesReady * bytesPerFrame);
        }

        // What the generator accepted goes, from the front; what it had no
        // room for stays, so it goes again on the next push that fits.
        private void Consume(int byteCount)
        {
            // Pending bytes always start at index 0, so the remainder is moved to the front.
            _pendingCount -= byteCount;
            if (_pendingCount > 0)
            {
                Buffer.BlockCopy(_pending, byteCount, _pending, 0, _pendingCount);
            }
        }
    }
}
