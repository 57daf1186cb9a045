using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Peldelix.Core;

namespace Peldelix.Audio;

public static class Engine_XmaDecoder
{
    private const string Library = "peldelix_xmadecode";

    // The audio ABI version the native library is expected to report.
    public const int ExpectedAbiVersion = 2;

    private const int ErrorCapacity = 512;

    [DllImport(Library)]
    private static extern int PeldelixAudioAbiVersion();

    [DllImport(Library)]
    private static extern int PeldelixXmaDecode(
        byte[] data,
        nuint length,
        out nint outPcm,
        out nuint outSampleCount,
        out int outSampleRate,
        out int outChannels,
        byte[] error,
        nuint errorCapacity);

    [DllImport(Library)]
    private static extern void PeldelixXmaFree(nint pcm);

    static Engine_XmaDecoder()
    {
        // A static constructor runs before the first call into the library through this class.
        Engine_NativeLibraries.Install();
    }

    // The loaded library's version. Null when the library or its version
    // export is missing.
    public static int? TryGetAbiVersion()
    {
        try
        {
            return PeldelixAudioAbiVersion();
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

    // Decodes an XMA file to interleaved int16 PCM and reports its sample rate
    // and channel count.
    public static bool TryDecode(byte[] source, out short[] pcm, out int sampleRate, out int channels, out string error)
    {
        // Uses Engine_Title.Active to choose the byte order.
        return TryDecode(source, Engine_Title.Active, out pcm, out sampleRate, out channels, out error);
    }

    public static bool TryDecode(byte[] source, Engine_Title? title, out short[] pcm, out int sampleRate, out int channels, out string error)
    {
        // Outputs are set first, so every failure returns an empty array with zero rate and
        // channels.
        pcm = [];
        sampleRate = 0;
        channels = 0;
        error = string.Empty;

        if (source is null || source.Length == 0)
        {
            error = "empty file";
            return false;
        }

        byte[] bytes = ToDecoderByteOrder(source, title);
        byte[] errbuf = new byte[ErrorCapacity];
        // Stays zero unless the library hands back a buffer, so finally frees nothing it did not
        // receive.
        IntPtr outPtr = IntPtr.Zero;

        try
        {
            int ok = PeldelixXmaDecode(
                bytes,
                (nuint)bytes.Length,
                out outPtr,
                out nuint sampleCount,
                out sampleRate,
                out channels,
                errbuf,
                ErrorCapacity);

            // Either a zero result or a null buffer is a failure. The message comes from the
            // library's error buffer.
            if (ok == 0 || outPtr == IntPtr.Zero)
            {
                error = Decode(errbuf);
                if (error.Length == 0)
                {
                    error = "decode failed";
                }

                return false;
            }

            // A sample count of zero, or one too large for a managed array,
            // is refused rather than allocated.
            if ((nint)sampleCount <= 0 || sampleCount > (nuint)int.MaxValue)
            {
                error = $"implausible sample count {sampleCount}";
                return false;
            }

            // sampleCount counts int16 values across all channels, not frames.
            pcm = new short[(int)sampleCount];
            Marshal.Copy(outPtr, pcm, 0, pcm.Length);
            return true;
        }
        catch (DllNotFoundException)
        {
            error = "peldelix_xmadecode not found — build src/xmadecode";
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            error = "peldelix_xmadecode is missing the audio ABI — rebuild it";
            return false;
        }
        finally
        {
            // The native buffer is released on every path after the call, including a refused
            // count, and only through the library's own free.
            if (outPtr != IntPtr.Zero)
            {
                PeldelixXmaFree(outPtr);
            }
        }
    }

    // Errors that say the file is not XMA at all, as distinct from a corrupt
    // one.
    public static bool IsNotXma(string error) =>
        error.Contains("not XMA", StringComparison.OrdinalIgnoreCase) ||
        error.Contains("no RIFF", StringComparison.OrdinalIgnoreCase);

    // The file as the decoder reads it: for Fable 3 the fmt payload's fields
    // are byte-swapped on a copy. The caller's array is never written.
    public static byte[] ToDecoderByteOrder(byte[] source, Engine_Title? title)
    {
        // The title is matched by reference to Engine_Title.Fable3.
        if (!ReferenceEquals(title, Engine_Title.Fable3) ||
            !TryFindWaveFmt(source, out int payload, out int size) ||
            size < Xma2WaveFormatExSize)
        {
            // Every other title, and a file without a full fmt chunk, gets the caller's own array
            // back, not a copy.
            return source;
        }

        byte[] bytes = (byte[])source.Clone();
        foreach ((int offset, int width) in Xma2WaveFormatExFields)
        {
            // Each field is reversed in place, so bytes A B C D become D C B A. Bytes 48 and 49
            // are in no entry and stay as they are. A size of at least 52 keeps every entry inside
            // the chunk.
            Array.Reverse(bytes, payload + offset, width);
        }

        return bytes;
    }

    private static bool TryFindWaveFmt(byte[] bytes, out int payload, out int size)
    {
        payload = -1;
        size = 0;
        // A file shorter than 12 bytes, or without the RIFF and WAVE tags, has no fmt chunk to
        // find.
        if (bytes.Length < 12 || bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F' ||
            bytes[8] != 'W' || bytes[9] != 'A' || bytes[10] != 'V' || bytes[11] != 'E')
        {
            return false;
        }

        // Cursor and chunk end are longs, so a length near uint.MaxValue cannot wrap. A fmt chunk
        // running past the end of the file is refused.
        long cursor = 12;
        while (cursor + 8 <= bytes.Length)
        {
            int at = (int)cursor;
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 4, 4));
            long start = cursor + 8;
            if (bytes[at] == 'f' && bytes[at + 1] == 'm' && bytes[at + 2] == 't' && bytes[at + 3] == ' ')
            {
                if (start + length > bytes.Length)
                {
                    return false;
                }

                payload = (int)start;
                size = (int)length;
                return true;
            }

            // RIFF chunks are padded to an even length: a 17-byte chunk whose payload starts at 20
            // puts the next header at 38.
            cursor = start + length + (length & 1);
        }

        return false;
    }

    // WAVEFORMATEX plus the XMA2 extension: 52 bytes.
    public const int Xma2WaveFormatExSize = 52;

    // The multi-byte fields of the fmt payload that are swapped.
    private static readonly (int Offset, int Width)[] Xma2WaveFormatExFields =
    [
        (0,  2), // wFormatTag
        (2,  2), // nChannels
        (4,  4), // nSamplesPerSec
        (8,  4), // nAvgBytesPerSec
        (12, 2), // nBlockAlign
        (14, 2), // wBitsPerSample
        (16, 2), // cbSize
        (18, 2), // NumStreams
        (20, 4), // ChannelMask
        (24, 4), // SamplesEncoded
        (28, 4), // BytesPerBlock
        (32, 4), // PlayBegin
        (36, 4), // PlayLength
        (40, 4), // LoopBegin
        (44, 4), // LoopLength
        (50, 2), // BlockCount
    ];

    private static string Decode(byte[] buffer)
    {
        // The library's text ends at the first NUL. With none, all 512 bytes are read.
        int nul = Array.IndexOf(buffer, (byte)0);
        return System.Text.Encoding.UTF8.GetString(buffer, 0, nul < 0 ? buffer.Length : nul);
    }
}
