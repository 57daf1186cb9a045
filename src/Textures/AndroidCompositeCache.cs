using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Models;

namespace Peldelix.Textures;

/// <summary>
/// Composite identity -> Engine_TextureUpload-ready image, cached on disk.
///
/// Android-gated: returns null off the decided pipeline, on every miss, and on every read,
/// size, format or decode failure; the caller then composes normally. Entries are keyed by a
/// hash of the composite key, the upload policy and the source texture identities, in a
/// folder per build stamp, with a 256 MB budget and oldest-first eviction; folders of other
/// builds are deleted.
/// </summary>
public static class AndroidCompositeCache
{
    /// <summary>
    /// Config opt-out key.
    /// </summary>
    public const string ConfigKey = "android_composite_cache";

    /// <summary>
    /// 256 &lt;&lt; 20 = 268,435,456 bytes.
    /// </summary>
    private const long BudgetBytes = 256L << 20;

    // The build identity is the assembly's module version id.
    private static readonly string BuildStamp =
        typeof(AndroidCompositeCache).Assembly.ManifestModule.ModuleVersionId
            .ToString("N")[..8];

    /// <summary>
    /// Guards the one-time folder resolution and the test seam.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _resolved;
    private static string _directory;

    // Number of sources whose bytes had to be read and hashed.
    private static long _sourcesHashed;

    /// <summary>
    /// The one cache folder for THIS build stamp; null when unavailable.
    /// </summary>
    private static string Folder
    {
        get
        {
            lock (Gate)
            {
                // Resolved once, and a null result is kept too; later calls never retry.
                if (!_resolved) { _resolved = true; _directory = ResolveFolder(); }
                return _directory;
            }
        }
    }

    private static string ResolveFolder()
    {
        try
        {
            // The cache is off for the process when not on Android, when the upload policy is not
            // Android, or when the config opts out (it defaults to on).
            if (!Engine_Platform.IsAndroid || !AndroidTextureUpload.Policy.Android
                || !Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), ConfigKey, true))
                return null;

            var parent = Path.Combine(Engine_Title.Active.CacheDirectory, "composites");
            var folder = Path.Combine(parent, BuildStamp);
            // The sweep runs on a low-priority background thread so the first lookup does not wait
            // for deletions. It may still be running while entries are read and written.
            new Thread(() => Sweep(parent, folder, BudgetBytes))
                { IsBackground = true, Name = "peldelix-composite-sweep", Priority = ThreadPriority.Lowest }
                .Start();
            return folder;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Test seam: points the cache at a private folder, or disables it with null.
    /// </summary>
    internal static void UseFolderForTests(string folder)
    {
        // Passing null leaves it unresolved, so the next access resolves the real folder again.
        lock (Gate) { _resolved = folder is not null; _directory = folder; }
    }

    /// <summary>
    /// Number of sources whose bytes had to be read and hashed because no mount identity
    /// was available.
    /// </summary>
    public static long SourcesHashed => Interlocked.Read(ref _sourcesHashed);

    /// <summary>
    /// Composite identity, derived from the composite key, the upload policy and the
    /// identities of all source textures; null when the cache is unavailable.
    /// </summary>
    public static string Name(string compositeKey, uint original,
        HostBridge.GuestTextureLayer[] layers, HostBridge.GuestTextureLayer[] overlays)
    {
        // A null name makes callers skip both the lookup and the store.
        if (Folder is null) return null;

        // Each source component carries its own domain octet, making
        // identity-vs-bytes and absent-vs-empty non-ambiguous.
        using var sha = Engine_Hash.CreateIncrementalSha256();
        // The append order is part of the identity: key, policy, original, layers, then each
        // overlay's texture before its bump. Reordering it orphans every entry.
        sha.AppendData(Encoding.UTF8.GetBytes(compositeKey));
        sha.AppendData(Encoding.UTF8.GetBytes(Engine_TextureUpload.Policy.ToString()));
        AppendSource(sha, original);
        foreach (var layer in layers) AppendSource(sha, layer.Texture);
        foreach (var overlay in overlays) { AppendSource(sha, overlay.Texture); AppendSource(sha, overlay.Bump); }
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() + ".bin";
    }

    private static void AppendSource(Engine_Hash.Incremental sha, uint texture)
    {
        var path = Engine_TexPathIndex.Resolve(texture);
        // Tag 0: the texture has no path.
        if (path is null) { sha.AppendData(new byte[] { 0 }); return; }
        // Preferred route, tag 1: the identity comes from mount metadata and the mount generation,
        // without reading source bytes.
        if (AndroidTexSourceKeys.Lookup(path, MountRead, out var mount, out var entry)
            && mount is not null
            && entry is not null
            && AndroidTexSourceIdentity.TryCompute(entry, out var bytesIdentity)
            && AndroidTexSourceKeys.GenerationOf(mount) is { } generation)
        {
            sha.AppendData(new byte[] { 1 });
            // Raw struct bytes go into the hash, so the layout of AndroidTexSourceId is part of
            // every key.
            sha.AppendData(MemoryMarshal.AsBytes(new ReadOnlySpan<AndroidTexSourceId>(in bytesIdentity)));
            sha.AppendData(MemoryMarshal.AsBytes(new ReadOnlySpan<AndroidTexSourceId>(in generation)));
            return;
        }

        // Fallback route, counted in SourcesHashed: the whole source is read. Tag 2 means
        // unreadable; tag 3 is followed by the SHA-256 of the bytes.
        Interlocked.Increment(ref _sourcesHashed);
        var payload = MountRead(path);
        var status = payload is null ? (byte)2 : (byte)3;
        sha.AppendData(new ReadOnlySpan<byte>(in status));
        if (payload is not null) sha.AppendData(Engine_Hash.Sha256(payload));
    }

    // The mounted-content reader for source bytes.
    private static readonly System.Func<string, byte[]> MountRead = Engine_BnkMeshLoader.ReadBytes;

    /// <summary>
    /// Returns the cached upload-ready image, or <c>null</c> on EVERY miss/failure.
    /// </summary>
    public static ImageTexture TryLoad(string name)
    {
        var folder = Folder;
        if (folder is null) return null;
        var path = Path.Combine(folder, name);
        // The pooled buffer may be longer than the entry; only the first payloadLength bytes are
        // image data.
        if (!Engine_PreparedImageFile.TryReadPooled(path, out var w, out var h,
                out var fmt, out var hasMips, out var payload, out var payloadLength)) return null;
        try
        {
            var image = new Image();
            image.SetData(w, h, hasMips, (Image.Format)fmt, payload.AsSpan(0, payloadLength));
            if (image.IsEmpty()) { image.Dispose(); return null; }
            // A hit refreshes the write time, so Sweep's oldest-first eviction spares entries in
            // use.
            try { File.SetLastWriteTimeUtc(path, System.DateTime.UtcNow); }
            catch (Exception) { }  // a failed touch only affects eviction order
            var texture = Engine_TextureUpload.CreateTexture(image, mipmaps: false);
            Engine_TexLibrary.RegisterCpuImage(texture, image);
            return texture;
        }
        finally { ArrayPool<byte>.Shared.Return(payload); }
    }

    /// <summary>
    /// Prepares the image for upload, stores the prepared payload under <paramref name="name"/>
    /// and returns the uploaded texture. When the prepared image is empty or the cache is
    /// unavailable, the texture is created from the original image instead.
    /// </summary>
    public static ImageTexture UploadAndStore(Image image, string name)
    {
        var prepared = AndroidTextureUpload.PrepareAhead(image);
        try
        {
            // With an empty preparation or no cache folder, nothing is written and the texture
            // comes from the original image with mipmaps.
            if (prepared.IsEmpty() || Folder is not { } folder)
                return Engine_TextureUpload.CreateTexture(image, mipmaps: true);

            using var prepackaged = new Engine_ImageBytes(prepared);
            // The write result is not checked; the texture is returned either way.
            Engine_PreparedImageFile.TryWrite(Path.Combine(folder, name),
                prepared.GetWidth(), prepared.GetHeight(), (int)prepared.GetFormat(),
                prepared.HasMipmaps(), prepackaged.Span);
            return Engine_TextureUpload.CreateTexture(prepared, mipmaps: false);
        }
        finally
        {
            // Only a separate prepared image is disposed here; the caller's image never is.
            if (prepared != image) prepared.Dispose();
        }
    }

    /// <summary>
    /// Deletes every folder under <c>composites/</c> except the current build's, then trims
    /// the current folder down to the budget, oldest entries first (a deleted entry is a miss,
    /// never wrong). Every failure is ignored.
    /// </summary>
    internal static void Sweep(string parent, string current, long budget)
    {
        try
        {
            if (!Directory.Exists(parent)) return;
            // Compare full paths so the current build's folder is never deleted.
            var currentFull = Path.GetFullPath(current);
            foreach (var dir in Directory.EnumerateDirectories(parent))
            {
                if (string.Equals(Path.GetFullPath(dir), currentFull, System.StringComparison.Ordinal)) continue;
                // A folder that cannot be deleted is left for the next sweep.
                try { Directory.Delete(dir, recursive: true); } catch (Exception) { }
            }
            if (!Directory.Exists(current)) return;

            // For example, 300 MiB of entries against the 256 MiB budget deletes the oldest files
            // until at most 256 MiB remain.
            var files = new List<FileInfo>(new DirectoryInfo(current).EnumerateFiles());
            long total = 0;
            foreach (var f in files) total += f.Length;
            if (total <= budget) return;
            files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
            foreach (var f in files)
            {
                if (total <= budget) return;
                var length = f.Length;
                // The total only drops when a delete succeeds. A file that cannot be deleted is
                // skipped and the next oldest is tried.
                try { f.Delete(); total -= length; } catch (Exception) { }
            }
        }
        catch (Exception) { }
    }
}
