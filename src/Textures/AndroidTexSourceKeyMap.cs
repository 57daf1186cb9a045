/*
 * Derives stable 128-bit IDs for BNK texture sources and a generation hash for the mounted archive
 * set, both from incremental SHA-256. It also keeps a persistent map from source ID to 256-bit
 * base key in a text file of hex lines. The file's header carries the generation: Open reads the
 * file only when that header matches, and otherwise rewrites it with a fresh header. Set updates
 * memory and appends one line per changed value, so the file only grows until the next restart.
 * Hex is lowercase on both encode and decode, and every map member runs under one lock.
 */
using System.Runtime.InteropServices;
using System.Text;
using Peldelix.Bnk;
using Peldelix.Core;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.Textures;

/// <summary>
/// Android 텍스처 출처 ID(128비트)와 베이스 키(256비트).
/// </summary>
readonly record struct AndroidTexSourceId(ulong A, ulong B);

readonly record struct AndroidTexBaseKey(ulong A, ulong B, ulong C, ulong D)
{
    public string ToHex()
    {
        var key = this;
        // Views the four ulongs as 32 bytes in native memory order and hex-encodes them.
        // Convert.ToHexString returns uppercase, so the result is lowered to match the
        // lowercase-only decoder and the map file.
        return Convert.ToHexString(MemoryMarshal.AsBytes(new ReadOnlySpan<AndroidTexBaseKey>(in key))).ToLowerInvariant();
    }

    public static bool TryParse(ReadOnlySpan<byte> hex, out AndroidTexBaseKey key)
    {
        key = default;
        Span<byte> raw = stackalloc byte[32];
        // Succeeds only on exactly 64 lowercase hex bytes. On failure, key stays default.
        if (!AndroidTexSourceHex.TryDecode(hex, raw)) return false;
        key = MemoryMarshal.Read<AndroidTexBaseKey>(raw);
        return true;
    }
}

static class AndroidTexSourceHex
{
    public static bool TryDecode(ReadOnlySpan<byte> hex, Span<byte> raw)
    {
        // Every raw byte needs exactly two hex digits, so a 16-byte target takes 32 hex bytes and
        // nothing else.
        if (hex.Length != raw.Length * 2) return false;
        for (int i = 0; i < raw.Length; i++)
        {
            int hi = Nibble(hex[i * 2]), lo = Nibble(hex[i * 2 + 1]);
            // Nibble returns -1 for any non-digit, so the OR is negative if either half is bad.
            // For example, hi = 3 and lo = -1 gives a negative result.
            if ((hi | lo) < 0) return false;
            raw[i] = (byte)((hi << 4) | lo);
        }
        return true;
    }

    /// <summary>
    /// The caller must supply hex with room for twice raw.Length bytes. The return value is the
    /// count written, which Append uses to advance its cursor.
    /// </summary>
    public static int Encode(ReadOnlySpan<byte> raw, Span<byte> hex)
    {
        const string Digits = "0123456789abcdef";
        for (int i = 0; i < raw.Length; i++)
        {
            hex[i * 2] = (byte)Digits[raw[i] >> 4];
            hex[i * 2 + 1] = (byte)Digits[raw[i] & 15];
        }
        return raw.Length * 2;
    }

    static int Nibble(byte c) => c switch
    {
        >= (byte)'0' and <= (byte)'9' => c - (byte)'0',
        >= (byte)'a' and <= (byte)'f' => c - (byte)'a' + 10,
        _ => -1
    };
}

/// <summary>
/// BNK 출처의 장기 안정적 이름. 가상 경로와, 파일 및 그 shadow 항목들의
/// 아카이브 위치를 SHA-256으로 해시한다.
/// </summary>
static class AndroidTexSourceIdentity
{
    const int FormatVersion = 1;

    /// <summary>파일과 그 shadow 항목이 모두 배포 아카이브 항목일 때만 ID를 만든다.</summary>
    public static bool TryCompute(BnkFile file, out AndroidTexSourceId id)
    {
        id = default;
        var shadowed = file.Shadowed;
        if (!IsShippedEntry(file)) return false;
        for (int i = 0; i < shadowed.Count; i++)
            if (!IsShippedEntry(shadowed[i])) return false;

        using var sha = Engine_Hash.CreateIncrementalSha256();
        AppendText(sha, file.VirtualPath);
        AppendPart(sha, file);
        for (int i = 0; i < shadowed.Count; i++) AppendPart(sha, shadowed[i]);
        id = Finish(sha);
        return true;
    }

    /// <summary>마운트된 아카이브·데이터 파일의 경로·크기·수정 시각으로 세대를 만든다.</summary>
    public static bool TryComputeGeneration(BnkFileSystem mount, out AndroidTexSourceId generation)
    {
        var paths = new List<string>(mount.Archives.Count);
        foreach (var archive in mount.Archives) paths.Add(archive.ArchivePath);
        paths.AddRange(mount.DataFilePaths);
        return TryComputeGeneration(paths, out generation);
    }

    public static bool TryComputeGeneration(List<string> paths, out AndroidTexSourceId generation)
    {
        generation = default;
        if (paths.Count == 0) return false;
        try
        {
            // Sorts the caller's list in place, so the hash doesn't depend on mount order.
            paths.Sort(StringComparer.Ordinal);
            using var sha = Engine_Hash.CreateIncrementalSha256();
            AppendValue(sha, FormatVersion);
            AppendValue(sha, 4);
            // The assembly's module version ID is mixed in, so a rebuilt assembly yields a
            // different generation even over identical files.
            AppendValue(sha, typeof(AndroidTexSourceIdentity).Assembly.ManifestModule.ModuleVersionId);
            foreach (var path in paths)
            {
                var info = new FileInfo(path);
                // One missing file means no generation at all, rather than a hash over a partial
                // set.
                if (!info.Exists) return false;
                AppendText(sha, path);
                AppendValue(sha, info.Length);
                AppendValue(sha, info.LastWriteTimeUtc.Ticks);
            }
            generation = Finish(sha);
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rejects overrides, empty archive paths and paths starting with '&lt;'.
    /// </summary>
    static bool IsShippedEntry(BnkFile file)
        => !file.IsOverride && file.SourceArchivePath.Length > 0 && file.SourceArchivePath[0] != '<';

    static void AppendPart(Engine_Hash.Incremental sha, BnkFile part)
    {
        AppendText(sha, part.SourceArchivePath);
        AppendValue(sha, part.Entry.Offset);
        AppendValue(sha, part.Entry.Size);
        AppendValue(sha, part.Entry.StoredSize);
        AppendValue(sha, part.Entry.IsCompressed);
    }

    static void AppendText(Engine_Hash.Incremental sha, string text)
    {
        // The length prefix keeps neighbouring strings apart: "ab"+"c" and "a"+"bc" hash
        // differently. The characters go in as their UTF-16 bytes.
        AppendValue(sha, text.Length);
        sha.AppendData(MemoryMarshal.AsBytes(text.AsSpan()));
    }

    static void AppendValue<T>(Engine_Hash.Incremental sha, T value) where T : unmanaged
        => sha.AppendData(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));

    static AndroidTexSourceId Finish(Engine_Hash.Incremental sha)
        => MemoryMarshal.Read<AndroidTexSourceId>(sha.GetHashAndReset());
}

/// <summary>
/// 출처 ID → 베이스 키 대응표 파일. 헤더의 세대가 같은 파일만 읽고,
/// 새 값은 한 줄씩 덧붙인다. 세대가 다르면 파일을 새로 시작한다.
/// </summary>
sealed class AndroidTexSourceKeyMap : IDisposable
{
    const string HeaderPrefix = "peldelix-tex-source-keys 1 ";
    const byte Separator = (byte)' ', Newline = (byte)'\n';
    /// <summary>
    /// A full line is 32 + 1 + 64 + 1 = 98 bytes, counting the trailing newline.
    /// </summary>
    const int IdHex = 2 * 16, KeyHex = 2 * 32, LineBytes = IdHex + 1 + KeyHex + 1;

    readonly string _path;
    readonly object _gate = new();
    readonly Dictionary<AndroidTexSourceId, AndroidTexBaseKey> _keys = new();
    FileStream? _log;
    AndroidTexSourceId _generation;
    /// <summary>
    /// _logBroken stops further appends after an I/O failure. _endsMidLine records that the loaded
    /// file ended without a newline.
    /// </summary>
    bool _open, _logBroken, _endsMidLine;

    public AndroidTexSourceKeyMap(string path) => _path = path;

    public int Count { get { lock (_gate) return _keys.Count; } }

    public void Open(AndroidTexSourceId generation)
    {
        lock (_gate)
        {
            // Reopening with the same generation keeps the loaded keys and open log.
            if (_open && _generation == generation) return;
            _generation = generation;
            _keys.Clear();
            _log?.Dispose();
            _log = null;
            _logBroken = false;
            _endsMidLine = false;
            // Only the first Open reads the file. A later Open with a new generation always
            // truncates, and no keys from the old file are kept.
            if (!_open)
            {
                _open = true;
                // Load returns true only when the header matches. Otherwise StartFile recreates
                // the file.
                if (Load(generation)) return;
            }
            StartFile(generation);
        }
    }

    public bool TryGet(AndroidTexSourceId id, out AndroidTexBaseKey key)
    {
        lock (_gate) return _keys.TryGetValue(id, out key);
    }

    public void Set(AndroidTexSourceId id, AndroidTexBaseKey key)
    {
        lock (_gate)
        {
            // An unchanged value writes no line, which keeps repeated Sets from growing the file.
            if (_keys.TryGetValue(id, out var old) && old == key) return;
            _keys[id] = key;
            Append(id, key);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _log?.Dispose();
            _log = null;
        }
    }

    bool Load(AndroidTexSourceId generation)
    {
        byte[] bytes;
        try
        {
            if (!File.Exists(_path)) return false;
            using var read = new FileStream(_path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            bytes = new byte[read.Length];
            read.ReadExactly(bytes);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }

        var rest = (ReadOnlySpan<byte>)bytes;
        int header = rest.IndexOf(Newline);
        // The header must equal this generation's header byte for byte; otherwise nothing is
        // loaded.
        if (header < 0 || !rest[..header].SequenceEqual(Header(generation))) return false;
        rest = rest[(header + 1)..];
        // The capacity is a guess from full line size. For example, 980 bytes after the header
        // gives 10 + 256.
        _keys.EnsureCapacity(rest.Length / LineBytes + 256);
        while (!rest.IsEmpty)
        {
            int nl = rest.IndexOf(Newline);
            // A trailing fragment without a newline is dropped here. The next Append starts with a
            // newline so the fragment stays a line of its own, which fails to parse.
            if (nl < 0) { _endsMidLine = true; break; }
            // Lines that fail to parse are skipped. For a repeated ID, the later line wins,
            // matching append order.
            if (TryParseLine(rest[..nl], out var id, out var key)) _keys[id] = key;
            rest = rest[(nl + 1)..];
        }
        return true;
    }

    void StartFile(AndroidTexSourceId generation)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using var write = new FileStream(_path, FileMode.Create, FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            write.Write(Header(generation));
            write.WriteByte(Newline);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { _logBroken = true; }
    }

    void Append(AndroidTexSourceId id, AndroidTexBaseKey key)
    {
        if (_logBroken) return;
        try
        {
            // The log opens lazily in append mode with buffer size 0, so each Write goes straight
            // to the file.
            _log ??= new FileStream(_path, FileMode.Append, FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete, 0);
            // One extra byte leaves room for the leading newline that repairs an unfinished last
            // line.
            Span<byte> line = stackalloc byte[LineBytes + 1];
            int n = 0;
            if (_endsMidLine)
            {
                line[n++] = Newline;
                _endsMidLine = false;
            }
            n += AndroidTexSourceHex.Encode(MemoryMarshal.AsBytes(new ReadOnlySpan<AndroidTexSourceId>(in id)), line[n..]);
            line[n++] = Separator;
            n += AndroidTexSourceHex.Encode(MemoryMarshal.AsBytes(new ReadOnlySpan<AndroidTexBaseKey>(in key)), line[n..]);
            line[n++] = Newline;
            _log.Write(line[..n]);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // After a write error, later Appends return at once and the map stays memory-only.
            _logBroken = true;
            _log?.Dispose();
            _log = null;
        }
    }

    static bool TryParseLine(ReadOnlySpan<byte> line, out AndroidTexSourceId id, out AndroidTexBaseKey key)
    {
        id = default;
        key = default;
        // The line arrives without its newline, so it must be 97 bytes with the separator at index
        // 32.
        if (line.Length != LineBytes - 1 || line[IdHex] != Separator) return false;
        Span<byte> raw = stackalloc byte[16];
        if (!AndroidTexSourceHex.TryDecode(line[..IdHex], raw) ||
            !AndroidTexBaseKey.TryParse(line[(IdHex + 1)..], out key)) return false;
        id = MemoryMarshal.Read<AndroidTexSourceId>(raw);
        return true;
    }

    static byte[] Header(AndroidTexSourceId generation)
    {
        Span<byte> raw = stackalloc byte[16], ascii = stackalloc byte[IdHex];
        MemoryMarshal.Write(raw, in generation);
        AndroidTexSourceHex.Encode(raw, ascii);
        // Gives the fixed prefix followed by 32 lowercase hex digits of the generation, without
        // the newline, which StartFile writes separately.
        return Encoding.ASCII.GetBytes(HeaderPrefix + Encoding.ASCII.GetString(ascii));
    }
}
