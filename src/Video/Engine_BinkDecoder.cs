/*
 * Wraps one native Bink decoder handle behind a managed object. Open hands the bytes and a
 * 256-byte error buffer to the native library, and on success records the handle in the "movies"
 * traced pool before building the object. The constructor then reads size, frame count and frame
 * timing once. Every video and audio call passes that same handle. Dispose removes the trace
 * entry, closes the handle and zeroes it, so a second Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Peldelix.Core;

namespace Peldelix.Video;

/// <summary>
/// A Bink video decoder plus its audio, both wired through
/// peldelix_binkdecode.
/// </summary>
public sealed class Engine_BinkDecoder : IDisposable
{
    private IntPtr _handle;
    private const string TracedPool = "movies";

    static Engine_BinkDecoder()
    {
        // A static constructor runs before any member of this type is first used, so this install
        // step comes before the first native call below.
        Engine_NativeLibraries.Install();
    }

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int FrameCount { get; private set; }
    public double FrameSeconds { get; private set; }

    private Engine_BinkDecoder(IntPtr handle)
    {
        _handle = handle;
        PeldelixBinkInfo(handle, out var width, out var height, out var frames, out var fpsNum, out var fpsDen);
        Width = width;
        Height = height;
        FrameCount = frames;
        // Frame duration is denominator over numerator: 30000/1001 fps gives 1001/30000, about
        // 0.0334 s. If either part is zero or negative, it falls back to 1/30 s.
        FrameSeconds = fpsNum > 0 && fpsDen > 0 ? (double)fpsDen / fpsNum : 1.0 / 30.0;
    }

    public static Engine_BinkDecoder? Open(byte[] data, out string error)
    {
        var message = new byte[256];
        var handle = PeldelixBinkOpen(data, data.Length, message, message.Length);
        if (handle == IntPtr.Zero)
        {
            // The native side writes a NUL-terminated message. If no zero byte is found, all 256
            // bytes are decoded.
            int end = Array.IndexOf(message, (byte)0);
            error = Encoding.UTF8.GetString(message, 0, end < 0 ? message.Length : end);
            return null;
        }

        error = string.Empty;
        // The handle value is the trace key, and the size recorded is the input byte count.
        Engine_TracedMemory.Alloc(TracedPool, (ulong)handle, (ulong)data.Length);
        return new Engine_BinkDecoder(handle);
    }

    /// <summary>Decoded planes for one frame, or <c>false</c> at the end of the movie.</summary>
    public bool NextFrame(byte[] y, byte[] u, byte[] v, out int chromaWidth, out int chromaHeight)
    {
        // Of the four descriptor slots, only slots 2 and 3, chroma width and height, are read
        // here. They are set even when the call reports the end.
        var size = new int[4];
        int ok = PeldelixBinkNextFrame(_handle, y, y.Length, u, u.Length, v, v.Length, size);
        chromaWidth = size[2];
        chromaHeight = size[3];
        return ok != 0;
    }

    /// <summary>Back to the first frame.</summary>
    public void Rewind()
    {
        if (_handle != IntPtr.Zero) PeldelixBinkRewind(_handle);
    }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero)
        {
            // The trace entry is keyed by the handle value, so it is freed before the handle is
            // cleared.
            Engine_TracedMemory.Free(TracedPool, (ulong)_handle);
            PeldelixBinkClose(_handle);
            _handle = IntPtr.Zero;
        }
    }

    public int AudioTrackCount => PeldelixBinkAudioTrackCount(_handle);

    public int AudioRate => PeldelixBinkAudioRate(_handle);

    public int AudioTrackId(int index)
    {
        // Returns -1 when the native lookup reports failure. The rate and channel count are
        // discarded.
        return PeldelixBinkAudioTrackInfo(_handle, index, out var id, out _, out _) != 0 ? id : -1;
    }

    /// <summary>
    /// Select the tracks to mix, by the ids <see cref="AudioTrackId"/> returns.
    /// </summary>
    public int SelectAudio(int[] ids, int count) => PeldelixBinkSelectAudio(_handle, ids, count);

    /// <param name="id">The track's id, as <see cref="AudioTrackId"/> returns it.</param>
    public void SetAudioVolume(int id, float volume) => PeldelixBinkSetAudioVolume(_handle, id, volume);

    /// <summary>Mixed interleaved stereo, <c>AudioRate</c> per second; 0 at the end.</summary>
    public int TakeAudio(float[] interleaved, int maxFrames)
    {
        // Each stereo frame takes two floats, so capacity is capped at half the buffer. A
        // 1000-float buffer with maxFrames 800 passes 500.
        return PeldelixBinkTakeAudio(_handle, interleaved, Math.Min(maxFrames, interleaved.Length / 2));
    }

    private const string Library = "peldelix_binkdecode";

    [DllImport(Library)] private static extern IntPtr PeldelixBinkOpen(byte[] data, int size, byte[] error, int errorCapacity);
    [DllImport(Library)] private static extern void PeldelixBinkInfo(IntPtr handle, out int width, out int height, out int frames, out int fpsNum, out int fpsDen);
    [DllImport(Library)] private static extern int PeldelixBinkNextFrame(IntPtr handle, byte[] y, int yCapacity, byte[] u, int uCapacity, byte[] v, int vCapacity, int[] desc);
    [DllImport(Library)] private static extern void PeldelixBinkRewind(IntPtr handle);
    [DllImport(Library)] private static extern void PeldelixBinkClose(IntPtr handle);
    [DllImport(Library)] private static extern int PeldelixBinkAudioTrackCount(IntPtr handle);
    [DllImport(Library)] private static extern int PeldelixBinkAudioTrackInfo(IntPtr handle, int index, out int id, out int rate, out int channels);
    [DllImport(Library)] private static extern int PeldelixBinkSelectAudio(IntPtr handle, int[] ids, int count);
    [DllImport(Library)] private static extern int PeldelixBinkAudioRate(IntPtr handle);
    [DllImport(Library)] private static extern void PeldelixBinkSetAudioVolume(IntPtr handle, int id, float volume);
    [DllImport(Library)] private static extern int PeldelixBinkTakeAudio(IntPtr handle, [Out] float[] interleaved, int capacityFrames);
}
