using Godot;

namespace Peldelix.Achievements;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

// The achievement file: which achievements have been unlocked, by which local user, in what order and when.
//
// - The payload is XORed with a keystream seeded from a built-in key and a per-file salt.
// - Integrity is checked BEFORE any parse: four FNV-1a64 digests, one per seed, over key, salt and encoded payload.
//
// On disk:
//
//   REFIIACHV1
//   salt=<16 hex>
//   payload=<hex bytes>
//   tag=<64 hex: four per-seed FNV-1a64 digests>
//
// …and the payload, once decoded, is plain text — `peldelix-achievements-v1`, then one
// `UserIndex AchievementId Sequence [UnixSeconds]` line per unlock (the moment is optional; absent = 0 = not recorded).
// That is obfuscation, not authenticity: it keeps casual edits out, nothing more.
public sealed class Engine_AchievementStore
{
    /// <summary>
    /// Changing either header makes every existing file fail to load.
    /// </summary>
    private const string FileHeader = "REFIIACHV1";
    private const string PayloadHeader = "peldelix-achievements-v1";

    // The keystream key.
    private static readonly byte[] Key =
    [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    ];

    // The integrity check's seeds: one FNV-1a64 digest per seed, each over the key, the salt and the encoded payload.
    // Changing a seed invalidates every existing file.
    private static readonly ulong[] TagSeeds =
    [
        7682348855101399365UL,
        15298533640281669531UL,
        10560797771210930979UL,
        4555640568158918003UL
    ];

    // The set: (UserIndex << 32 | AchievementId) → the unlock. An unlock is a pair, so two users' unlocks of the same
    // achievement stay distinct.
    private readonly Dictionary<ulong, Unlock> _unlocks = [];
    /// <summary>
    /// Starts at 1 because 0 in a file means "assign one on load".
    /// </summary>
    private ulong _nextSequence = 1;

    public IReadOnlyCollection<Unlock> Unlocks => _unlocks.Values;
    public int Count => _unlocks.Count;

    public bool IsUnlocked(uint achievementId)
    {
        // Matches any user index.
        foreach (var unlock in _unlocks.Values)
        {
            if (unlock.AchievementId == achievementId)
            {
                return true;
            }
        }

        return false;
    }

    // The unlock of an achievement, if there is one (null when none). When more than one user has it, the EARLIEST
    // (lowest sequence) is returned.
    public Unlock? Get(uint achievementId)
    {
        Unlock? earliest = null;

        foreach (var unlock in _unlocks.Values)
        {
            if (unlock.AchievementId != achievementId)
            {
                continue;
            }

            if (earliest is not { } current || unlock.Sequence < current.Sequence)
            {
                earliest = unlock;
            }
        }

        return earliest;
    }

    public bool Add(uint userIndex, uint achievementId, long unlockedUnixSeconds)
    {
        // Id 0 is never stored; ParsePayload skips it too, and the debug channel uses 0 to mean
        // "everything".
        if (achievementId == 0)
        {
            return false;
        }

        // Example: user 1, achievement 0x10 gives the key 0x0000000100000010.
        var key = ((ulong)userIndex << 32) | achievementId;

        if (_unlocks.ContainsKey(key))
        {
            return false;
        }

        // The counter advances only when something is actually added.
        _unlocks[key] = new Unlock(userIndex, achievementId, _nextSequence++, unlockedUnixSeconds);

        return true;
    }

    // One row of the file: who unlocked what, in what order, and when (Unix seconds; 0 = not recorded).
    public readonly record struct Unlock(uint UserIndex, uint AchievementId, ulong Sequence, long UnlockedUnixSeconds);

    // Non-null when the file exists but could not be read or fails its checks — the caller warns and starts empty.
    public string? LoadProblem { get; private set; }

    // ---- Parsing ----
    // No file is an empty store. A file that exists but fails its checks leaves LoadProblem set and the store empty;
    // the next Save keeps that file as '.unreadable' before writing.

    public static Engine_AchievementStore Load(string path)
    {
        var store = new Engine_AchievementStore();

        string[] lines;

        try
        {
            if (!File.Exists(path))
            {
                return store;
            }

            // ReadAllLines accepts \n and \r\n endings alike, so a file re-saved with CRLF still
            // loads.
            lines = File.ReadAllLines(path);
        }
        catch (Exception error)
        {
            store.LoadProblem = "could not be read (" + error.Message + ")";

            return store;
        }

        // Lines after the tag are ignored.
        if (lines.Length < 4 ||
            lines[0] != FileHeader ||
            !lines[1].StartsWith("salt=", StringComparison.Ordinal) ||
            !lines[2].StartsWith("payload=", StringComparison.Ordinal) ||
            !lines[3].StartsWith("tag=", StringComparison.Ordinal))
        {
            store.LoadProblem = "is not a " + FileHeader + " file (" + lines.Length + " line(s))";

            return store;
        }

        var saltHex = lines[1][5..];

        // Exactly 16 hex digits with no prefix. An empty payload decodes to zero bytes and is
        // still checked against the tag.
        if (saltHex.Length != 16 ||
            !ulong.TryParse(saltHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var salt) ||
            HexDecode(lines[2][8..]) is not { } encoded)
        {
            store.LoadProblem = "has a malformed salt or payload";

            return store;
        }

        // Verify BEFORE decoding: a wrong tag never reaches the keystream.
        if (TagHex(salt, encoded) != lines[3][4..])
        {
            store.LoadProblem = "fails its tag check";

            return store;
        }

        // XOR with the same keystream is its own inverse, so the function that encodes also
        // decodes.
        store.ParsePayload(XorWithStream(encoded, salt));

        return store;
    }

    public void Save(string path)
    {
        var payload = BuildPayload();
        // A new salt every save, so the same set encodes to different bytes each time.
        var salt = MakeSalt();
        var encoded = XorWithStream(payload, salt);

        var builder = new StringBuilder();
        builder.Append(FileHeader).Append('\n');
        builder.Append("salt=").Append(salt.ToString("x16")).Append('\n');
        builder.Append("payload=").Append(HexEncode(encoded)).Append('\n');
        builder.Append("tag=").Append(TagHex(salt, encoded)).Append('\n');

        // GetDirectoryName gives null for a root path and empty for a bare file name; "." stands in.
        var directory = Path.GetDirectoryName(path);
        Directory.CreateDirectory(string.IsNullOrEmpty(directory) ? "." : directory);

        // A file that did not verify on load is PRESERVED before the first new write replaces it.
        if (LoadProblem != null && File.Exists(path))
        {
            // Any earlier '.unreadable' is replaced. Clearing LoadProblem means only the first
            // save after a failed load moves the file.
            File.Move(path, path + ".unreadable", overwrite: true);
            LoadProblem = null;
        }

        var temporaryPath = path + ".tmp";

        // Writing beside the target and then moving means an interrupted write leaves the previous
        // file whole; a leftover .tmp is simply overwritten.
        File.WriteAllText(temporaryPath, builder.ToString());
        File.Move(temporaryPath, path, overwrite: true);
    }

    // ---- The debug channel's controls ----

    public bool Remove(uint achievementId)
    {
        // Collected first because the dictionary cannot be modified while it is being enumerated.
        var doomed = _unlocks.Where(pair => pair.Value.AchievementId == achievementId).Select(pair => pair.Key).ToList();

        foreach (var key in doomed)
        {
            _unlocks.Remove(key);
        }

        return doomed.Count > 0;
    }

    public int Clear()
    {
        var count = _unlocks.Count;

        _unlocks.Clear();

        return count;
    }

    private byte[] BuildPayload()
    {
        var builder = new StringBuilder();
        builder.Append(PayloadHeader).Append('\n');

        // Written in sequence order with explicit sequences, so a reload restores both the order
        // and the counter.
        foreach (var unlock in _unlocks.Values.OrderBy(u => u.Sequence))
        {
            builder.Append(unlock.UserIndex).Append(' ').Append(unlock.AchievementId).Append(' ').Append(unlock.Sequence);

            // Only a RECORDED moment is written (0 = none).
            if (unlock.UnlockedUnixSeconds != 0)
            {
                builder.Append(' ').Append(unlock.UnlockedUnixSeconds);
            }

            builder.Append('\n');
        }

        // Every character is the ASCII header, a digit, a minus sign, a space or a newline.
        return Encoding.ASCII.GetBytes(builder.ToString());
    }

    private void ParsePayload(byte[] payload)
    {
        var text = Encoding.ASCII.GetString(payload);
        // The trailing newline leaves a final empty element, which the field-count check skips.
        var lines = text.Split('\n');

        if (lines.Length == 0 || lines[0] != PayloadHeader)
        {
            return; // not this shape — nothing to parse; a later write replaces it
        }

        for (var index = 1; index < lines.Length; index++)
        {
            var fields = lines[index].Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (fields.Length < 3 ||
                !uint.TryParse(fields[0], out var userIndex) ||
                !uint.TryParse(fields[1], out var achievementId) ||
                !ulong.TryParse(fields[2], out var sequence) ||
                achievementId == 0)
            {
                continue;
            }

            // The moment is the optional fourth word — a malformed or absent one reads as 0 (no moment recorded),
            // never as a failure of the whole file.
            var unlockedUnixSeconds = fields.Length >= 4 && long.TryParse(fields[3], out var when) ? when : 0L;

            // A sequence of 0 gets the next free one.
            if (sequence == 0)
            {
                sequence = _nextSequence++;
            }

            var key = ((ulong)userIndex << 32) | achievementId;

            // The first record wins when a file carries the same pair twice; sequences keep advancing past anything
            // the file holds so a later unlock still sorts after.
            if (_unlocks.ContainsKey(key))
            {
                continue;
            }

            // Example: file sequences 3 and 7 leave the counter at 8.
            _nextSequence = Math.Max(_nextSequence, sequence + 1);
            _unlocks[key] = new Unlock(userIndex, achievementId, sequence, unlockedUnixSeconds);
        }
    }

    // ---- Obfuscation + tag ----

    // Fresh each write: the clock mixed with the unlock count through SplitMix64.
    private ulong MakeSalt()
    {
        var state = (ulong)DateTime.UtcNow.Ticks;
        // Folding in the count keeps two saves in the same tick from sharing a salt when their
        // counts differ.
        state ^= (ulong)_unlocks.Count * 0x9e3779b97f4a7c15UL;

        return SplitMix64(ref state);
    }

    // The stream seed: FNV-1a64 over the key, then the salt.
    private static ulong StreamSeed(ulong salt) =>
        Fnv1a64(Fnv1a64(0xcbf29ce484222325, Key), BitConverter.GetBytes(salt));

    // XOR with a SplitMix64 keystream, eight bytes per step, low byte first.
    private static byte[] XorWithStream(byte[] input, ulong salt)
    {
        // Cloned so the caller's buffer is left unchanged.
        var output = (byte[])input.Clone();
        var state = StreamSeed(salt);
        ulong chunk = 0;
        var remaining = 0;

        for (var i = 0; i < output.Length; i++)
        {
            if (remaining == 0)
            {
                chunk = SplitMix64(ref state);
                remaining = 8;
            }

            // remaining 8 shifts by 0 (the low byte); remaining 1 shifts by 56 (the high byte).
            output[i] ^= (byte)((chunk >> ((8 - remaining) * 8)) & 0xff);
            remaining--;
        }

        return output;
    }

    // Four FNV-1a64 digests (one per seed) over key, salt and encoded payload, concatenated into the tag.
    private static string TagHex(ulong salt, byte[] encoded)
    {
        // BitConverter follows the host's byte order; on little-endian hosts the salt is hashed
        // low byte first, and StreamSeed does the same.
        var saltBytes = BitConverter.GetBytes(salt);
        var builder = new StringBuilder(64);

        foreach (var seed in TagSeeds)
        {
            // Computed over the encoded bytes, so Load can check it before XOR-decoding.
            var hash = Fnv1a64(Fnv1a64(Fnv1a64(seed, Key), saltBytes), encoded);

            builder.Append(hash.ToString("x16"));
        }

        return builder.ToString();
    }

    private static ulong Fnv1a64(ulong hash, byte[] bytes)
    {
        foreach (var value in bytes)
        {
            hash ^= value;
            // Xor before multiply is FNV-1a; swapping them would change every tag and keystream.
            // The product wraps mod 2^64 in the default unchecked context.
            hash *= 0x100000001b3;
        }

        return hash;
    }

    // SplitMix64 — a PRNG, not a source of secure randomness.
    private static ulong SplitMix64(ref ulong state)
    {
        // Relies on the default unchecked arithmetic wrapping mod 2^64; a checked context would
        // throw here.
        state += 0x9e3779b97f4a7c15;
        var z = state;
        z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9;
        z = (z ^ (z >> 27)) * 0x94d049bb133111eb;

        return z ^ (z >> 31);
    }

    // ---- Hex helpers — lowercase ToString("x2") per byte on write ----

    private static string HexEncode(byte[] bytes)
    {
        var builder = new StringBuilder(bytes.Length * 2);

        foreach (var value in bytes)
        {
            builder.Append(value.ToString("x2"));
        }

        return builder.ToString();
    }

    // Uppercase ACCEPTED on read — the host writes lowercase, but a hex editor's result should load the same.
    private static byte[]? HexDecode(string hex)
    {
        // An odd length can never be whole bytes; an empty string yields an empty array.
        if (hex.Length % 2 != 0)
        {
            return null;
        }

        var bytes = new byte[hex.Length / 2];

        for (var i = 0; i < bytes.Length; i++)
        {
            var high = Nibble(hex[2 * i]);
            var low = Nibble(hex[2 * i + 1]);

            if (high < 0 || low < 0)
            {
                return null;
            }

            bytes[i] = (byte)((high << 4) | low);
        }

        return bytes;
    }

    private static int Nibble(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1
    };
}
