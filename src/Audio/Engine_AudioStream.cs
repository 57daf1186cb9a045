/*
 * Turns raw file bytes into a playable AudioStreamWav. The RIFF fallback runs only when the XMA
 * decoder's error says the bytes are not XMA. Both paths yield interleaved 16-bit samples, which
 * FromPcm16 validates and copies into the stream's byte buffer. Any failure returns null with the
 * reason in error.
 */
using Godot;

namespace Peldelix.Audio
{
    // Two decoders, tried in order: XMA first, then a RIFF WAVE holding linear PCM.
    public static class Engine_AudioStream
    {
        /// <summary>
        /// error is empty exactly when a stream is returned.
        /// </summary>
        public static AudioStreamWav TryCreateStream(byte[] bytes, out string error)
        {
            error = string.Empty;
            if (bytes is null || bytes.Length == 0)
            {
                error = "empty file";
                return null;
            }

            // A successful XMA decode can still be rejected by FromPcm16, for example when it
            // yields more than two channels.
            if (Engine_XmaDecoder.TryDecode(bytes, out var pcm, out var sampleRate, out var channels, out var xmaError))
            {
                return FromPcm16(pcm, sampleRate, channels, out error);
            }

            // Bytes that are not XMA may still be a plain RIFF WAVE.
            if (Engine_XmaDecoder.IsNotXma(xmaError) && TryReadRiffPcm(bytes, out pcm, out sampleRate, out channels))
            {
                return FromPcm16(pcm, sampleRate, channels, out error);
            }

            // The XMA decoder's message is reported even when the RIFF fallback was the one that
            // failed; "decode failed" covers an empty message.
            error = xmaError.Length != 0 ? xmaError : "decode failed";
            return null;
        }

        /// Wraps interleaved 16-bit samples in a stream Godot can play.
        public static AudioStreamWav FromPcm16(short[] pcm, int sampleRate, int channels, out string error)
        {
            error = string.Empty;
            if (pcm.Length == 0)
            {
                error = "decoded to no samples";
                return null;
            }
            if (sampleRate <= 0)
            {
                error = $"implausible sample rate {sampleRate}";
                return null;
            }
            if (channels is not (1 or 2))
            {
                // AudioStreamWav is mono or stereo; any other layout is rejected rather than guessed at.
                error = $"{channels} channels, AudioStreamWav supports mono or stereo";
                return null;
            }

            // For example, three stereo frames are six shorts, which copy into 12 bytes in host
            // byte order.
            var data = new byte[pcm.Length * sizeof(short)];
            System.Buffer.BlockCopy(pcm, 0, data, 0, data.Length);
            return new AudioStreamWav
            {
                Format = AudioStreamWav.FormatEnum.Format16Bits,
                MixRate = sampleRate,
                Stereo = channels == 2,
                Data = data,
            };
        }

        // A RIFF WAVE holding linear PCM, 8 or 16 bits, mono or stereo.
        private static bool TryReadRiffPcm(byte[] bytes, out short[] pcm, out int sampleRate, out int channels)
        {
            pcm = System.Array.Empty<short>();
            sampleRate = 0;
            channels = 0;

            var root = LocateRiff(bytes);
            if (root < 0)
            {
                return false;
            }

            int fmtPos = -1, fmtLen = 0, dataPos = -1, dataLen = 0;
            // Chunks start after the 12-byte header of "RIFF", a 32-bit size and "WAVE". Each
            // chunk is a 4-byte tag followed by a 4-byte little-endian length.
            var chunk = root + 12;
            while (chunk + 8 <= bytes.Length)
            {
                var tag = ReadU32Le(bytes, chunk);
                var length = ReadU32Le(bytes, chunk + 4);
                var payload = chunk + 8;
                if (payload > bytes.Length)
                {
                    break;
                }

                // A corrupt length is clamped rather than trusted into a read past the end.
                var chunkEnd = System.Math.Min(payload + (long)length, bytes.Length);
                if (tag == 0x20746D66) // "fmt "
                {
                    fmtPos = payload;
                    // A later chunk with the same tag overwrites this one, so the last fmt or data
                    // chunk wins.
                    fmtLen = (int)(chunkEnd - payload);
                }
                else if (tag == 0x61746164) // "data"
                {
                    dataPos = payload;
                    dataLen = (int)(chunkEnd - payload);
                }

                // Chunks are padded to an even length. A 5-byte chunk at 12 has its payload at 20,
                // and the next chunk starts at 20+5+1=26. int plus uint is computed as long, so a
                // huge length cannot wrap.
                var next = payload + length + (length & 1);
                if (next > bytes.Length || next <= chunk)
                {
                    break;
                }
                chunk = (int)next;
            }

            // The fmt fields read below reach offset 15, so fewer than 16 bytes cannot hold them.
            if (fmtPos < 0 || dataPos < 0 || fmtLen < 16 || dataLen <= 0)
            {
                return false;
            }

            var format = ReadU16Le(bytes, fmtPos);
            // 0xFFFE is WAVE_FORMAT_EXTENSIBLE; its sub-format GUID is not checked here.
            if (format is not (1 or 0xFFFE))
            {
                return false;
            }

            var embeddedRate = ReadU32Le(bytes, fmtPos + 4);
            var embeddedRateBe = ReadU32Be(bytes, fmtPos + 4);
            // A rate outside the plausible range in little-endian is read big-endian instead,
            // when that reading is in range.
            var rate = embeddedRate;
            // For example, 44100 stored big-endian reads little-endian as 1152122880, which is out
            // of range, so the big-endian 44100 is used.
            if ((rate < 8000 || rate > 200_000) && embeddedRateBe is >= 8000 and <= 200_000)
            {
                rate = embeddedRateBe;
            }

            var fmtChannels = ReadU16Le(bytes, fmtPos + 2);
            var bits = ReadU16Le(bytes, fmtPos + 14);

            // Only zero is rejected here: a nonzero rate outside 8000 to 200000 in both byte
            // orders passes through unchanged.
            if (rate == 0 || fmtChannels is not (1 or 2))
            {
                return false;
            }

            if (bits == 16)
            {
                // A trailing odd byte is dropped: 101 data bytes give 50 samples.
                var samples = dataLen / sizeof(short);
                if (samples <= 0)
                {
                    return false;
                }
                pcm = new short[samples];
                System.Buffer.BlockCopy(bytes, dataPos, pcm, 0, samples * sizeof(short));
            }
            else if (bits == 8)
            {
                // 8-bit PCM is unsigned, centred at 128.
                pcm = new short[dataLen];
                for (var index = 0; index < dataLen; index++)
                {
                    // Byte 0 becomes -32768, 128 becomes 0, and 255 becomes 32512.
                    pcm[index] = (short)((bytes[dataPos + index] - 128) << 8);
                }
            }
            else
            {
                return false;
            }

            // A uint rate above int.MaxValue turns negative here, and FromPcm16 then rejects it as
            // implausible.
            sampleRate = (int)rate;
            channels = fmtChannels;
            return true;
        }

        /// <summary>
        /// Returns where the RIFF header starts: 0 for a plain file, 4 when a four-byte "xma" tag
        /// ending in a zero byte comes first, or -1 otherwise.
        /// </summary>
        private static int LocateRiff(byte[] bytes)
        {
            if (bytes.Length < 12)
            {
                return -1;
            }

            if (Matches(bytes, 0, "RIFF") && Matches(bytes, 8, "WAVE"))
            {
                return 0;
            }

            if (bytes.Length >= 16 && bytes[0] == 'x' && bytes[1] == 'm' && bytes[2] == 'a' && bytes[3] == 0 &&
                Matches(bytes, 4, "RIFF") && Matches(bytes, 12, "WAVE"))
            {
                return 4;
            }

            return -1;
        }

        private static bool Matches(byte[] bytes, int at, string tag)
        {
            // A tag that would run past the end fails the match instead of reading out of bounds.
            if (at + tag.Length > bytes.Length)
            {
                return false;
            }
            for (var index = 0; index < tag.Length; index++)
            {
                if (bytes[at + index] != (byte)tag[index])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// These readers do no bounds checks. Callers keep reads in range: chunk headers through
        /// the loop condition, and fmt fields through the 16-byte minimum.
        /// </summary>
        private static ushort ReadU16Le(byte[] data, int at) => (ushort)(data[at] | (data[at + 1] << 8));
        private static uint ReadU32Le(byte[] data, int at) => (uint)(data[at] | (data[at + 1] << 8) | (data[at + 2] << 16) | (data[at + 3] << 24));
        private static uint ReadU32Be(byte[] data, int at) => (uint)((data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3]);
    }
}
