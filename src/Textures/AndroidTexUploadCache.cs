/*
 * Keeps Android GPU-ready texture bytes on disk, keyed by a source key, so a later load can skip
 * converting the texture again. TryServe looks up the file through a source-key ticket, and Load
 * checks the header, recipe, length and checksum, plus LZ4 decoding when the data is packed,
 * before it builds an Image. Remember converts Dxt1, Dxt5 and RgtcRg images to the policy's target
 * format and hands a duplicate to Enqueue. One background writer thread at a time drains the
 * shared queue under Gate. It writes each entry to a temp file, moves it into place, and exits
 * after two seconds idle. After the first failed write, no further jobs are queued.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Godot;
using Peldelix.Core;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.Textures;

/// <summary>Packed GPU upload bytes for Android textures.</summary>
public static class AndroidTexUploadCache
{
    /// <summary>Launcher-owned disk cache for packed upload bytes.</summary>
    public const string SettingKey = "android_tex_upload_cache";
    /// <summary>
    /// LZ4 output is kept only if it is at most 90% of the raw size: for 1000 raw bytes, 900
    /// encoded bytes are stored packed, while 901 are stored raw.
    /// </summary>
    private const int FormVersion = 1, PackedAtMost = 90, WriterIdleMilliseconds = 2000;
    /// <summary>
    /// Guards Queue, _writer, _writing, _queuedBytes, _writesFailed and _recipe, and is also the
    /// Monitor object used to signal between Enqueue, the writer and FlushForTests.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Queue<Job> Queue = new();
    private static Thread _writer;
    private static bool _writing;
    /// <summary>
    /// Sum of Job.Bytes for jobs that are queued or being written; the writer subtracts each job's
    /// bytes only after that job finishes.
    /// </summary>
    private static long _queuedBytes;
    /// <summary>
    /// Once set, Enqueue silently drops every new job until ResetForTests clears it.
    /// </summary>
    private static bool _writesFailed;
    private static bool? _enabled;
    /// <summary>
    /// Holds the recipe hash for the last policy instance seen, so the SHA-256 is not recomputed on
    /// every lookup.
    /// </summary>
    private static (AndroidTextureUploadPolicy Policy, ulong Recipe)? _recipe;
    private static long _served, _missed, _written, _skipped, _bytesRead, _bytesWritten;
    /// <summary>
    /// Starts at -1 so the first Report prints even when every counter is still zero.
    /// </summary>
    private static long _lastReported = -1;

    /// <summary>
    /// When set, the writer blocks on this event before each write.
    /// </summary>
    internal static ManualResetEventSlim WriterGateForTests { get; set; }
    /// <summary>
    /// 32 MiB cap on bytes waiting to be written.
    /// </summary>
    internal static long MaximumQueuedBytes { get; set; } = 32L << 20;
    internal static string RootOverride { get; set; }

    internal static bool Enabled
    {
        // Reads the setting once on first use; the setter overrides it.
        get => _enabled ??= ReadSetting();
        set => _enabled = value;
    }

    internal static long Served => Interlocked.Read(ref _served);
    internal static long Missed => Interlocked.Read(ref _missed);
    internal static long Written => Interlocked.Read(ref _written);
    internal static long Skipped => Interlocked.Read(ref _skipped);

    public static Image TryServe(string path, Func<string, byte[]> read,
        out AndroidTexSourceKeys.Ticket ticket, out bool hasAlpha)
    {
        ticket = default; hasAlpha = false;
        // Returns null without counting a miss when the cache is disabled, the policy is not
        // Android, or no key is known for the path.
        if (!Enabled || AndroidTextureUpload.Policy is not { Android: true } policy
            || !AndroidTexSourceKeys.TryKnownKey(path, read, out ticket, out var key)) return null;
        Image image = null;
        // I/O and permission errors are treated the same as an absent or invalid file.
        try { image = Load(PathFor(key), RecipeOf(policy), out hasAlpha); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        if (image is null) { hasAlpha = false; Interlocked.Increment(ref _missed); return null; }
        Interlocked.Increment(ref _served);
        return image;
    }

    public static Image Remember(in AndroidTexSourceKeys.Ticket ticket, Image image, bool hasAlpha)
    {
        // Returns the input unchanged whenever there is nothing to convert or cache.
        if (image is null || !Enabled || !ticket.Issued || image.IsEmpty()
            || AndroidTextureUpload.Policy is not { Android: true } policy) return image;
        var format = image.GetFormat();
        var target = policy.Target(format);
        // Only these three block formats are converted, and only when they differ from the
        // policy's target.
        if (format is not (Image.Format.Dxt1 or Image.Format.Dxt5 or Image.Format.RgtcRg)
            || format == target) return image;
        var prepared = AndroidTextureUpload.PrepareAhead(image, true);
        if (prepared.IsEmpty()) { prepared.Dispose(); return image; }
        // Bytes are cached only if conversion actually reached the target format and the ticket
        // yields a key; the prepared image is returned either way.
        if (prepared.GetFormat() == target && AndroidTexSourceKeys.TryKeyOf(in ticket, out var key))
            Enqueue(PathFor(key), RecipeOf(policy), prepared, hasAlpha);
        return prepared;
    }

    public static void Report()
    {
        var total = Served + Missed + Written + Skipped;
        // Exchange stores the new total, so a report is skipped when nothing changed since the
        // last call.
        if (!Enabled || total == Interlocked.Exchange(ref _lastReported, total)) return;
        const double MB = 1024.0 * 1024.0;
        GD.Print($"[tex] upload cache: {Served:N0} served " +
                 $"({Interlocked.Read(ref _bytesRead) / MB:F1} MB read), {Missed:N0} missed, " +
                 $"{Written:N0} written ({Interlocked.Read(ref _bytesWritten) / MB:F1} MB), " +
                 $"{Skipped:N0} left for later");
    }

    /// <summary>
    /// Hashes the form version, transcoder, engine version string, policy text and fixed sizes,
    /// then takes the first 8 SHA-256 bytes as a little-endian number. Changing any of these inputs
    /// makes existing files fail Load's recipe check, so they count as misses.
    /// </summary>
    internal static ulong RecipeFor(AndroidTextureUploadPolicy policy, int transcoder = 1)
    {
        var source = $"{FormVersion}|{transcoder}|{Engine.GetVersionInfo()["string"]}|{policy}" +
                     $"|{256}" +
                     $"|{512}|world";
        return BinaryPrimitives.ReadUInt64LittleEndian(
            Engine_Hash.Sha256(Encoding.UTF8.GetBytes(source)));
    }

    internal static void FlushForTests()
    {
        // Waits until the queue is empty and no job is mid-write; the 100 ms timeout rechecks in
        // case a pulse is missed.
        lock (Gate) while (Queue.Count > 0 || _writing) Monitor.Wait(Gate, 100);
    }

    internal static void ResetForTests()
    {
        FlushForTests();
        lock (Gate) { _writesFailed = false; _recipe = null; }
        _enabled = null;
        Interlocked.Exchange(ref _served, 0); Interlocked.Exchange(ref _missed, 0);
        Interlocked.Exchange(ref _written, 0); Interlocked.Exchange(ref _skipped, 0);
        Interlocked.Exchange(ref _bytesRead, 0); Interlocked.Exchange(ref _bytesWritten, 0);
        Interlocked.Exchange(ref _lastReported, -1);
    }

    /// <summary>
    /// Files go under a two-character subdirectory taken from the key, so the key must have at
    /// least two characters; key "ab12" maps to root/ab/ab12.rftx.
    /// </summary>
    internal static string PathFor(string key) =>
        Path.Combine(RootOverride ?? Path.Combine(Engine_TexCache.CacheRoot,
                "v4", "upload"), key[..2], key + ".rftx");

    /// <summary>
    /// Returns false off Android or if reading the config throws; otherwise the setting defaults to
    /// true.
    /// </summary>
    private static bool ReadSetting()
    {
        if (!Engine_Platform.IsAndroid) return false;
        try { return Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), SettingKey, true); }
        catch (Exception) { return false; }
    }

    private static ulong RecipeOf(AndroidTextureUploadPolicy policy)
    {
        lock (Gate)
        {
            // Matching is by reference, so an equal but distinct policy instance recomputes and
            // replaces the cached hash.
            if (_recipe is (var known, var value) && ReferenceEquals(known, policy)) return value;
            var created = RecipeFor(policy);
            _recipe = (policy, created);
            return created;
        }
    }

    private static Image Load(string path, ulong recipe, out bool hasAlpha)
    {
        hasAlpha = false;
        if (!File.Exists(path)) return null;
        Span<byte> headerBytes = stackalloc byte[AndroidTexUploadHeader.Size];
        using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, FileOptions.None);
        // Rejects a short header, an unparsable header, a recipe mismatch, or a file whose length
        // is not exactly header plus stored bytes.
        if (RandomAccess.Read(file, headerBytes, 0) != headerBytes.Length
            || !AndroidTexUploadHeader.TryRead(headerBytes, out var header)
            || header.Recipe != recipe
            || RandomAccess.GetLength(file) != AndroidTexUploadHeader.Size + header.StoredLength)
            return null;
        // Rented arrays can be larger than requested, so every use below slices them to the exact
        // header lengths.
        var stored = ArrayPool<byte>.Shared.Rent(header.StoredLength);
        var raw = header.Packed ? ArrayPool<byte>.Shared.Rent(header.Length) : null;
        try
        {
            var storedSpan = stored.AsSpan(0, header.StoredLength);
            if (RandomAccess.Read(file, storedSpan, AndroidTexUploadHeader.Size)
                != storedSpan.Length
                || AndroidTexUploadHeader.ChecksumOf(storedSpan) != header.Checksum)
                return null;
            // Unpacked entries use the stored bytes directly and must have the same stored and raw
            // length.
            var rawSpan = (ReadOnlySpan<byte>)storedSpan;
            if (raw is not null)
            {
                rawSpan = raw.AsSpan(0, header.Length);
                if (!AndroidTexLz4.Decode(storedSpan, raw.AsSpan(0, header.Length))) return null;
            }
            else if (header.StoredLength != header.Length) return null;
            var image = new Image();
            image.SetData(header.Width, header.Height, header.Mipmaps,
                (Image.Format)header.Format, rawSpan);
            if (image.IsEmpty()) { image.Dispose(); return null; }
            // Counts the bytes stored on disk, which may be compressed, not the decoded size.
            Interlocked.Add(ref _bytesRead, header.StoredLength);
            hasAlpha = header.HasAlpha;
            return image;
        }
        finally
        {
            if (raw is not null) ArrayPool<byte>.Shared.Return(raw);
            ArrayPool<byte>.Shared.Return(stored);
        }
    }

    private static void Enqueue(string path, ulong recipe, Image prepared, bool hasAlpha)
    {
        var bytes = prepared.GetDataSize();
        lock (Gate)
        {
            if (_writesFailed) return;
            // A job is always accepted when the queue is empty, even if it exceeds the cap; with 1
            // MiB queued and a 32 MiB cap, a 32 MiB job is skipped.
            if (_queuedBytes > 0 && _queuedBytes + bytes > MaximumQueuedBytes)
            {
                Interlocked.Increment(ref _skipped);
                return;
            }
            // The writer gets its own duplicate and disposes it, leaving the caller's prepared
            // image untouched.
            Queue.Enqueue(new Job(path, recipe, (Image)prepared.Duplicate(), hasAlpha, bytes));
            _queuedBytes += bytes;
            // The writer is started lazily; if it already exists, PulseAll wakes it from its idle
            // wait.
            if (_writer is null)
            {
                _writer = new Thread(WriteAll)
                {
                    IsBackground = true,
                    Name = "peldelix-tex-upload-writer",
                    Priority = ThreadPriority.Lowest
                };
                _writer.Start();
            }
            else Monitor.PulseAll(Gate);
        }
    }

    private static void WriteAll()
    {
        // Scratch table reused by every Encode call on this thread.
        var table = new int[65536];
        while (true)
        {
            Job job;
            lock (Gate)
            {
                // Clearing _writing and pulsing at the top of each pass lets FlushForTests observe
                // that the previous job has finished.
                _writing = false;
                Monitor.PulseAll(Gate);
                // Wait returns false on timeout, and the thread exits only if the queue is still
                // empty. Clearing _writer under Gate makes the next Enqueue start a new thread.
                while (!Queue.TryDequeue(out job))
                    if (!Monitor.Wait(Gate, WriterIdleMilliseconds) && Queue.Count == 0)
                    {
                        _writer = null;
                        return;
                    }
                _writing = true;
            }
            WriterGateForTests?.Wait();
            // Any exception from Write stops all future writes; the warning is printed only once.
            try { Write(job, table); }
            catch (Exception e)
            {
                lock (Gate)
                {
                    if (!_writesFailed)
                        GD.PushWarning("[tex] upload cache stops writing: " + e.GetType().Name + ": "
                            + e.Message);
                    _writesFailed = true;
                }
            }
            finally
            {
                job.Image.Dispose();
                lock (Gate) _queuedBytes -= job.Bytes;
            }
        }
    }

    private static void Write(Job job, int[] table)
    {
        using var image = new Engine_ImageBytes(job.Image);
        var raw = image.Span;
        var encoded = ArrayPool<byte>.Shared.Rent(AndroidTexLz4.Bound(raw.Length));
        // The thread id in the temp name keeps concurrent writers from sharing a temp file.
        var temp = $"{job.Path}.{System.Environment.CurrentManagedThreadId}.tmp";
        try
        {
            var storedLength = AndroidTexLz4.Encode(raw, encoded, table);
            // The long multiplication keeps large sizes from overflowing int.
            var packed = storedLength * (long)100 <= raw.Length * (long)PackedAtMost;
            var stored = packed ? (ReadOnlySpan<byte>)encoded.AsSpan(0, storedLength) : raw;
            Span<byte> header = stackalloc byte[AndroidTexUploadHeader.Size];
            new AndroidTexUploadHeader(job.Recipe, job.Image.GetWidth(), job.Image.GetHeight(),
                (int)job.Image.GetFormat(), job.Image.HasMipmaps(), job.HasAlpha, packed,
                raw.Length, stored.Length, AndroidTexUploadHeader.ChecksumOf(stored)).Write(header);
            Directory.CreateDirectory(Path.GetDirectoryName(job.Path));
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write,
                FileShare.None, bufferSize: 0))
            {
                output.Write(header);
                output.Write(stored);
            }
            // Moving the file only after the stream is closed means a partly written file never
            // sits at job.Path.
            File.Move(temp, job.Path, overwrite: true);
            Interlocked.Increment(ref _written);
            Interlocked.Add(ref _bytesWritten, AndroidTexUploadHeader.Size + stored.Length);
        }
        catch
        {
            // The temp file is removed before rethrowing, so WriteAll still records the failure.
            try { File.Delete(temp); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            throw;
        }
        finally { ArrayPool<byte>.Shared.Return(encoded); }
    }

    /// <summary>
    /// Bytes is the image data size at enqueue time, used only for the queue cap accounting.
    /// </summary>
    private sealed record Job(string Path, ulong Recipe, Image Image, bool HasAlpha, long Bytes);
}
