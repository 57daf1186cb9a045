using FileAccess = System.IO.FileAccess;
namespace Peldelix.Textures;
using System.IO.Compression;
/// <summary>
/// Android용 SWF 캐시 파일 처리 — part 파일 스트림을 Deflate로 압축하고,
/// 다른 빌드가 남긴 캐시 파일을 후처리로 치운다.
/// </summary>
public static class AndroidSwfCache
{
    const int FileBuffer = 64 * 1024;
    /// <summary>캐시 파일명 속 해시 부분의 hex 자릿수.</summary>
    const int HashDigits = 16;
    /// <summary>캐시 파일명 속 빌드 스탬프의 hex 자릿수.</summary>
    const int StampDigits = 8;
    /// <summary>
    /// Set to 1 by the first sweep call on Android and never reset, so later calls in the same
    /// process do nothing.
    /// </summary>
    static int _swept;

    /// <summary>Android 저메모리 모드에서 보드를 해제하는가 — 데스크톱 false.</summary>
    public static bool ReleasesBoards => ReleasesBoardsFor(
        Core.Engine_Platform.IsAndroid, () => Game.AndroidMemoryRelease.LowRamMode);
    /// <summary>
    /// Takes a delegate so the low-RAM flag is read only when running on Android.
    /// </summary>
    internal static bool ReleasesBoardsFor(bool android, Func<bool> lowRam) => android && lowRam();
    /// <summary>part 파일의 크기 추산 = 정점 수 × 정점당 바이트(위치 4B×2 + [색상]16 + [UV]4B×2).
    /// 곱이 int를 넘을 수 있어 long으로 키운다.</summary>
    internal static long PartBytes(int vertices, bool colours, bool uvs)
        => (long)vertices * (8 + (colours ? HashDigits : 0) + (uvs ? 2 * 4 : 0));

    /// <summary>끊긴 쓰기가 남긴 .tmp와, 빌드 스탬프가 다른 캐시 파일을 치운다 —
    /// Android 전용, 백그라운드, 세션당 한 번.</summary>
    public static void SweepOtherBuilds(Func<string> directory, string buildStamp)
    {
        // Desktop calls return without marking the sweep done. The directory is resolved here,
        // before the background task starts.
        if (!Core.Engine_Platform.IsAndroid || Interlocked.Exchange(ref _swept, 1) != 0) return;
        var folder = directory();
        _ = Task.Run(() =>
        {
            var (n, bytes) = DeleteOtherBuilds(folder, buildStamp);
            if (n > 0)
                Godot.GD.Print($"[swf] {n} cache file(s) of other builds deleted, {bytes >> 20} MB");
        });
    }

    internal static (int Count, long Bytes) DeleteOtherBuilds(string directory, string buildStamp)
    {
        int n = 0;
        long bytes = 0;
        try
        {
            if (!System.IO.Directory.Exists(directory)) return (0, 0);
            foreach (var path in System.IO.Directory.EnumerateFiles(directory))
            {
                var s = BuildStampOf(System.IO.Path.GetFileName(path));
                // Names that are not cache files, and files of the current build, are kept.
                if (s == null || s == buildStamp) continue;
                try
                {
                    var size = new System.IO.FileInfo(path).Length;
                    // A file that can't be sized or deleted is skipped. A failure while listing
                    // the folder ends the sweep with the counts so far.
                    System.IO.File.Delete(path);
                    n++;
                    bytes += size;
                }
                catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) { }
        return (n, bytes);
    }

    /// <summary>캐시 파일명에서 빌드 스탬프 부분을 꺼낸다, 캐시 파일이 아니면 null.
    /// .bin.{…}.tmp는 .bin까지의 앞부분으로, astc_…_{스탬프}.bin은 끝에서,
    /// _shapes.bin·.res는 _{해시16}_{스탬프8}_ 조각에서 찾는다.</summary>
    internal static string? BuildStampOf(string name)
    {
        if (name.EndsWith(".tmp", StringComparison.Ordinal))
        {
            // .bin.{…}.tmp — .bin까지의 앞부분을 캐시 파일 이름으로 보고 판별한다.
            int i = name.LastIndexOf(".bin.", StringComparison.Ordinal);
            if (i < 0) return null;
            // Example: "x.bin.1a2b.tmp" becomes "x.bin" and is then judged by the rules below.
            name = name[..(i + ".bin".Length)];
        }

        // astc_…_{스탬프 8hex}.bin — 스탬프는 이름 끝의 .bin 바로 앞에 있다.
        if (name.StartsWith("astc_", StringComparison.Ordinal))
        {
            // Example: "astc_foo_0123abcd.bin" has length 21, so i = 21 − 4 − 8 = 9 and name[8]
            // must be '_'. The EndsWith test runs first, so a negative i never reaches AsSpan.
            int i = name.Length - ".bin".Length - StampDigits;
            if (!name.EndsWith(".bin", StringComparison.Ordinal) || i <= 0 || name[i - 1] != '_' ||
                !IsHex(name.AsSpan(i, StampDigits))) return null;
            return name[i..(i + StampDigits)];
        }

        if (!name.EndsWith("_shapes.bin", StringComparison.Ordinal) &&
            !name.EndsWith(".res", StringComparison.Ordinal)) return null;
        // The bound keeps name[stamp + 8], which is name[i + 26], inside the name. The first matching
        // _hash_stamp_ run wins.
        for (int i = 0; i + HashDigits + StampDigits + 3 <= name.Length; i++)
        {
            int stamp = i + 1 + HashDigits + 1;
            if (name[i] != '_' || name[stamp - 1] != '_' || name[stamp + StampDigits] != '_' ||
                !IsHex(name.AsSpan(i + 1, HashDigits)) || !IsHex(name.AsSpan(stamp, StampDigits))) continue;
            return name[stamp..(stamp + StampDigits)];
        }
        return null;
    }

    static bool IsHex(ReadOnlySpan<char> text)
    {
        foreach (char ch in text)
            if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) return false;
        return true;
    }

    /// <summary>캐시 part 파일 스트림(파일 버퍼 64 KB). Android에서는 Deflate로 압축한다.</summary>
    public static Stream OpenParts(string path) => OpenParts(path, Core.Engine_Platform.IsAndroid);
    public static Stream CreateParts(string path) => CreateParts(path, Core.Engine_Platform.IsAndroid);

    /// <summary>압축 여부를 매개변수로 둔 판본.</summary>
    internal static Stream OpenParts(string path, bool deflated)
    {
        var raw = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileBuffer);
        return deflated ? new DeflateStream(raw, CompressionMode.Decompress) : raw;
    }

    internal static Stream CreateParts(string path, bool deflated)
    {
        var raw = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, FileBuffer);
        // The reader must pass the same deflated flag as the writer. Disposing the returned stream
        // also disposes the file stream.
        return deflated ? new DeflateStream(raw, CompressionLevel.Fastest) : raw;
    }
}
