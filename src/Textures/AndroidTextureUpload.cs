/*
 * On Android, converts images into formats the GPU can sample before they become or update Godot
 * textures. InitializeOnMainThread captures a policy once, from config and from the format support
 * reported by a temporary local rendering device. Prepare reads that policy to choose a target
 * format and may drop the top mip. It then tries ASTC or EAC transcoding and falls back to
 * decompressing and converting. The upload entry points call Prepare, upload, record the result in
 * a census, and dispose only images they created, never the caller's.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Godot.Collections;
using Peldelix.Core;
using Peldelix.Game;

namespace Peldelix.Textures;

public static class AndroidTextureUpload
{
    /// <summary>
    /// Set to 1 by the first initialization call; Interlocked.Exchange lets only one caller
    /// proceed.
    /// </summary>
    static int _initialized;
    /// <summary>
    /// Counts images Prepare returned as new images.
    /// </summary>
    static long _prepared;
    /// <summary>
    /// Replaced as a whole by InitializeOnMainThread or SetPolicyForTests; readers take a single
    /// snapshot through Policy.
    /// </summary>
    static AndroidTextureUploadPolicy _policy =
        new(false, true, true, true, true, true, true, false, true, false, false);
    static readonly Engine_TextureUploadCensus Census = new();

    public static TextureUploadTotals[] Uploads => Census.Snapshot();
    public static AndroidTextureUploadPolicy Policy => Volatile.Read(ref _policy);
    public static long PreparedImages => Interlocked.Read(ref _prepared);

    public static void InitializeOnMainThread()
    {
        // The flag is set before the platform check, so later calls on any platform return at
        // once.
        if (Interlocked.Exchange(ref _initialized, 1) != 0) return;
        if (!Engine_Platform.IsAndroid) return;
        var device = RenderingServer.CreateLocalRenderingDevice();
        var astc = true;
        var low = false;
        var normals = false;
        try
        {
            // A config failure is swallowed, which keeps astc true, normals false and low false.
            var config = Engine_PeldelixConfig.Read(out _);
            astc = Engine_PeldelixConfig.Bool(config, "android_astc_textures", true);
            normals = Engine_PeldelixConfig.Bool(config, "android_eac_normals", false);
            low = AndroidMemoryRelease.LowRamMode;
        }
        catch (Exception)
        {
        }
        try
        {
            // The device is freed as soon as Capture returns. If CreateLocalRenderingDevice gave
            // null, the == true test reports every format as unsupported.
            Volatile.Write(ref _policy, AndroidTextureUploadPolicy.Capture(true, format =>
                device?.TextureIsFormatSupportedForUsage(format,
                    RenderingDevice.TextureUsageBits.SamplingBit | RenderingDevice.TextureUsageBits.CanUpdateBit) == true,
                astc, low, normals));
        }
        finally
        {
            device?.Free();
        }
    }

    public static ImageTexture CreateTexture(Image image, bool world = false)
    {
        var prepared = Prepare(image, world);
        try
        {
            // If preparation emptied a non-empty image, the decoded original is uploaded instead.
            if (prepared.IsEmpty() && !image.IsEmpty())
            {
                GD.PushWarning($"[tex] upload prepared an EMPTY image from {image.GetWidth()}x{image.GetHeight()} {image.GetFormat()} " +
                    $"(mips {image.HasMipmaps()}); uploading the decoded image instead");
                prepared.Dispose();
                prepared = image;
            }
            var texture = ImageTexture.CreateFromImage(prepared);
            RecordUpload(TextureUploadKind.Create2D, image, prepared);
            return texture;
        }
        finally
        {
            // Disposes only an image Prepare created; the caller keeps ownership of its own image.
            if (!ReferenceEquals(prepared, image)) prepared.Dispose();
        }
    }

    /// <summary>
    /// Returns either the same image or a new one that the caller must dispose.
    /// </summary>
    public static Image PrepareAhead(Image image, bool world = false)
    {
        return Prepare(image, world);
    }

    internal static void SetPolicyForTests(AndroidTextureUploadPolicy policy)
    {
        Volatile.Write(ref _policy, policy);
    }

    public static void SetImage(ImageTexture texture, Image image, bool world = false)
    {
        var prepared = Prepare(image, world);
        try
        {
            // When both images are empty, the method returns without writing, and the texture
            // keeps its old image.
            if (prepared.IsEmpty())
            {
                GD.PushWarning($"[tex] replace prepared an EMPTY image from {image.GetWidth()}x{image.GetHeight()} {image.GetFormat()} " +
                    $"(mips {image.HasMipmaps()}); the texture keeps its previous image");
                if (image.IsEmpty()) return;
                prepared.Dispose();
                prepared = image;
            }
            // The last argument tells the writer whether it received the caller's own image.
            AndroidTextureRefresh.Write(texture, prepared, ReferenceEquals(prepared, image));
            RecordUpload(TextureUploadKind.Replace2D, image, prepared);
        }
        finally
        {
            if (!ReferenceEquals(prepared, image)) prepared.Dispose();
        }
    }

    public static Error CreateLayered(ImageTextureLayered texture, Array<Image> images, bool world = false)
    {
        // Each distinct image is prepared once even when several layers share it; positions first
        // maps each image to itself and later to its prepared result.
        var unique = new List<Image>();
        var positions = new System.Collections.Generic.Dictionary<Image, Image>();
        foreach (var image in images)
            if (positions.TryAdd(image, image)) unique.Add(image);
        var results = new Image[unique.Count];
        var prepared = new Array<Image>();
        using var preparedArray = (Godot.Collections.Array)prepared;
        try
        {
            // Preparation runs on worker threads, which is why the counters and the policy use
            // Interlocked and Volatile.
            Parallel.For(0, unique.Count, i => results[i] = Prepare(unique[i], world));
            for (var i = 0; i < results.Length; i++) positions[unique[i]] = results[i];
            foreach (var image in images) prepared.Add(positions[image]);
            var status = texture.CreateFromImages(prepared);
            if (status == Error.Ok)
                for (var i = 0; i < images.Count; i++) RecordUpload(TextureUploadKind.Layer, images[i], prepared[i]);
            return status;
        }
        finally
        {
            for (var i = 0; i < results.Length; i++)
                if (results[i] is { } result && result != unique[i]) result.Dispose();
        }
    }

    static void RecordUpload(TextureUploadKind kind, Image source, Image prepared)
    {
        // Recording happens only under an Android policy, matching when Prepare converts anything.
        if (!Policy.Android) return;
        Census.Record(kind, source.GetFormat(), prepared.GetFormat(),
            source.GetDataSize(), prepared.GetDataSize(), prepared.GetWidth(), prepared.GetHeight());
    }

    /// <summary>
    /// Returns the input unchanged when no conversion applies. Each transcoder that fails falls
    /// through to a plain decompress-and-convert target.
    /// </summary>
    static Image Prepare(Image image, bool world)
    {
        var policy = Policy;
        if (!policy.Android) return image;
        var source = image.GetFormat();
        var target = policy.Target(source);
        if (source == target) return image;
        var dropTop = policy.DropsTopMip(source, image.GetWidth(), image.GetHeight(), image.HasMipmaps(), world);
        if (target == Image.Format.Astc4X4)
        {
            using var reduced = dropTop ? WithoutTopMip(image) : null;
            // The Dxt5 flag tells the transcoder that input blocks are 16 bytes rather than 8.
            var transcoded = Transcode(reduced ?? image, source == Image.Format.Dxt5);
            if (transcoded is not null)
            {
                Interlocked.Increment(ref _prepared);
                return transcoded;
            }
            // After a failed ASTC transcode, processing continues to the generic path with Rgba8,
            // because that target skips the EAC branch.
            target = Image.Format.Rgba8;
        }
        if (target == Image.Format.Etc2Rg11)
        {
            using var reduced = dropTop ? WithoutTopMip(image) : null;
            var transcoded = TranscodeEac(reduced ?? image);
            if (transcoded is not null) { Interlocked.Increment(ref _prepared); return transcoded; }
            target = Image.Format.Rg8;
        }
        // Generic path: a copy is used so that Decompress and Convert never alter the caller's
        // image.
        var prepared = dropTop ? WithoutTopMip(image) : null;
        prepared ??= (Image)image.Duplicate(false);
        try
        {
            if (prepared.IsCompressed())
            {
                var status = prepared.Decompress();
                if (status != Error.Ok)
                    throw new InvalidOperationException($"Android texture decompression failed: {source}, {status}");
            }
            prepared.Convert(target);
            Interlocked.Increment(ref _prepared);
            return prepared;
        }
        catch
        {
            // A failed image is never returned, so it is disposed here.
            prepared.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds a half-size image from the bytes starting at mip level 1; 256x256 becomes 128x128
    /// with the remaining chain. Returns null if SetData leaves the image empty.
    /// </summary>
    static Image? WithoutTopMip(Image image)
    {
        using var source = new Engine_ImageBytes(image);
        var offset = (int)image.GetMipmapOffset(1);
        var prepared = new Image();
        prepared.SetData(image.GetWidth() / 2, image.GetHeight() / 2, true, image.GetFormat(), source.Span[offset..]);
        if (!prepared.IsEmpty()) return prepared;
        prepared.Dispose();
        return null;
    }

    static Image? TranscodeEac(Image image)
    {
        using var source = new Engine_ImageBytes(image);
        var input = source.Span;
        // The rented array can be longer than needed, so only its first input.Length bytes are
        // used, which means the output is the same size as the input.
        var output = ArrayPool<byte>.Shared.Rent(Math.Max(input.Length, 1));
        try
        {
            if (!Engine_EacTranscode.Transcode(input, output.AsSpan(0, input.Length))) return null;
            var result = new Image();
            result.SetData(image.GetWidth(), image.GetHeight(), image.HasMipmaps(), Image.Format.Etc2Rg11,
                output.AsSpan(0, input.Length));
            if (!result.IsEmpty()) return result;
            result.Dispose();
            return null;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(output);
        }
    }

    static Image? Transcode(Image image, bool bc3)
    {
        using var source = new Engine_ImageBytes(image);
        var input = source.Span;
        // Each 8-byte (BC1) or 16-byte (BC3) block becomes a 16-byte ASTC block: 32768 BC1 bytes
        // give 4096 blocks, or 65536 bytes. Integer division drops a trailing partial block.
        var length = input.Length / (bc3 ? 16 : 8) * 16;
        var output = ArrayPool<byte>.Shared.Rent(Math.Max(length, 1));
        try
        {
            if (!Engine_AstcTranscode.Transcode(input, bc3, output.AsSpan(0, length))) return null;
            var result = new Image();
            result.SetData(image.GetWidth(), image.GetHeight(), image.HasMipmaps(), Image.Format.Astc4X4,
                output.AsSpan(0, length));
            if (!result.IsEmpty()) return result;
            result.Dispose();
            return null;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(output);
        }
    }

}
