using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;
using Environment = System.Environment;

namespace Peldelix.Textures;

/// <summary>
/// Routes Image and Layered texture uploads through the one shared sync boundary:
/// Engine_ServerSyncs.RunGpuUpload. Layered creation also keepalives the source
/// images until CreateFromImages returns, because cubemap faces and array slices
/// are uploaded directly from those objects.
/// </summary>
public static class Engine_TextureUpload
{
    private static bool? _isD3D12Driver;

    private static bool? _isSeparateRenderThread;
    public const string SeparateRenderThreadEnvironmentVariable = "PELDELIX_SEPARATE_RENDER_THREAD";

    /// <summary>
    /// The Android upload path applies only when the platform is Android and its policy enables it;
    /// otherwise uploads use the plain ImageTexture calls.
    /// </summary>
    private static bool Prepares => Engine_Platform.IsAndroid && AndroidTextureUpload.Policy.Android;

    public static AndroidTextureUploadPolicy Policy => AndroidTextureUpload.Policy;

    public static bool IsD3D12Driver
    {
        get
        {
            // Resolved once and cached. On the test host this is false without querying the
            // rendering server.
            if (_isD3D12Driver is { } value)
                return value;
            value = !Engine_RdHealth.IsTestHost
                && string.Equals(RenderingServer.GetCurrentRenderingDriverName(), "d3d12", StringComparison.OrdinalIgnoreCase);
            _isD3D12Driver = value;
            return value;
        }
    }


    // Pure decision functions below are testable without a running engine,
    // where IsD3D12Driver is false.
    public static bool HasSeparateRenderThreadArgs(IReadOnlyList<string> args)
    {
        if (args == null)
            return false;
        // The bound stops at Count - 1 so args[i + 1] stays in range. A trailing "--render-thread"
        // with no value never counts.
        for (var i = 0; i < args.Count - 1; i++)
        {
            if (string.Equals(args[i], "--render-thread", StringComparison.OrdinalIgnoreCase)
                && string.Equals(args[i + 1], "separate", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Definitive render-thread-model signal. The env marker is accepted as backup;
    /// project settings and both argv vectors cover editor/export launch variants.
    /// </summary>
    public static bool ResolveIsSeparateRenderThread(
        string envMarker,
        IReadOnlyList<string> processArgs,
        IReadOnlyList<string> godotCmdlineArgs,
        int projectThreadModel)
    {
        // Any single signal is enough. A null or unset marker matches neither string.
        return string.Equals(envMarker, "1", StringComparison.Ordinal)
            || string.Equals(envMarker, "separate", StringComparison.OrdinalIgnoreCase)
            || HasSeparateRenderThreadArgs(processArgs)
            || HasSeparateRenderThreadArgs(godotCmdlineArgs)
            || projectThreadModel == 2;
    }

    /// <summary>
    /// RD verification after SetImage applies only when the texture was replaced rather
    /// than updated in place, and only when verification at the caller is allowed.
    /// </summary>
    public static bool ShouldVerifyRdBackingOnSetImage(
        bool updatedInPlace,
        bool verifyOnCallerThread) =>
        !updatedInPlace && verifyOnCallerThread;

    /// <summary>
    /// Cached result of ResolveIsSeparateRenderThread over the environment marker,
    /// both argument vectors and the project's thread model setting.
    /// </summary>
    public static bool IsSeparateRenderThread
    {
        get
        {
            if (_isSeparateRenderThread is { } value)
                return value;
            // Read once per process, so later changes to the environment, arguments or setting are
            // not seen. A missing setting reads as 1.
            value = !Engine_RdHealth.IsTestHost && ResolveIsSeparateRenderThread(
                Environment.GetEnvironmentVariable(SeparateRenderThreadEnvironmentVariable),
                Environment.GetCommandLineArgs(),
                OS.GetCmdlineArgs(),
                ProjectSettings.GetSetting(
                    "rendering/driver/threads/thread_model", 1).AsInt32());
            _isSeparateRenderThread = value;
            return value;
        }
    }

    /// <summary>
    /// RD verification at the caller applies to D3D12 only, and only when the upload
    /// completes before returning: no separate render thread, or the caller already
    /// running on the render thread.
    /// </summary>
    public static bool ShouldVerifyRdBackingSynchronously(
        bool isD3D12, bool isSeparateRenderThread, bool isOnRenderThread) =>
        isD3D12 && (!isSeparateRenderThread || isOnRenderThread);

    /// <summary>
    /// Verify RD backing at the caller's sync boundary only when
    /// ShouldVerifyRdBackingSynchronously holds; never on the test host.
    /// </summary>
    public static bool VerifyRdBackingOnCallerThread =>
        !Engine_RdHealth.IsTestHost
        && ShouldVerifyRdBackingSynchronously(
            IsD3D12Driver, IsSeparateRenderThread, RenderingServer.IsOnRenderThread());

    public static bool MatchesStorageLayout(
        int currentWidth,
        int currentHeight,
        Image.Format currentFormat,
        bool currentMipmaps,
        int newWidth,
        int newHeight,
        Image.Format newFormat,
        bool newMipmaps)
    {
        // All four must match. Any change in size, format or mip presence means the storage is
        // replaced, not updated.
        return currentWidth == newWidth
            && currentHeight == newHeight
            && currentFormat == newFormat
            && currentMipmaps == newMipmaps;
    }

    // Track the layout supplied by this helper, falling back to native getters for
    // textures created elsewhere. ConditionalWeakTable avoids retaining retired textures.
    private static readonly ConditionalWeakTable<ImageTexture, UploadLayout> Layouts = new();

    private sealed record UploadLayout(
        int Width,
        int Height,
        Image.Format Format,
        bool Mipmaps);

    /// <summary>
    /// False for a null or freed texture, or a null or empty image. A layout recorded here wins
    /// over the native getters.
    /// </summary>
    public static bool CanUpdateInPlace(ImageTexture texture, Image image)
    {
        if (texture == null || !GodotObject.IsInstanceValid(texture) || image == null || image.IsEmpty())
            return false;

        var width = image.GetWidth();
        var height = image.GetHeight();
        var format = image.GetFormat();
        var mipmaps = image.HasMipmaps();

        if (Layouts.TryGetValue(texture, out var layout))
            return MatchesStorageLayout(
                layout.Width,
                layout.Height,
                layout.Format,
                layout.Mipmaps,
                width,
                height,
                format,
                mipmaps);

        var currentWidth = texture.GetWidth();
        var currentHeight = texture.GetHeight();
        // Zero size means the texture has no storage yet, so there is nothing to update in place.
        if (currentWidth <= 0 || currentHeight <= 0)
            return false;

        if (!MatchesStorageLayout(
                currentWidth,
                currentHeight,
                texture.GetFormat(),
                texture.GetImage().HasMipmaps(),
                width,
                height,
                format,
                mipmaps))
            return false;

        // Recording the layout means later checks on this texture skip the native getters.
        Layouts.AddOrUpdate(
            texture,
            new UploadLayout(width, height, format, mipmaps));
        return true;
    }

    public static ImageTexture CreateTexture(Image image, bool world = false, bool mipmaps = false)
    {
        // Fail locally on a lost device or empty image instead of uploading.
        if (Engine_RdHealth.IsDeviceLost || image == null || image.IsEmpty())
            return new ImageTexture();
        // A texture asked for with mipmaps gets them generated when the image carries none.
        if (mipmaps && !image.HasMipmaps())
            image.GenerateMipmaps();
        // The image's byte size is the payload handed to the shared upload boundary.
        return Engine_ServerSyncs.RunGpuUpload(image.GetDataSize(), () => CreateTextureOnMainThread(image, world));
    }

    internal static ImageTexture CreateTextureOnMainThread(Image image, bool world = false)
    {
        // Checked again because this method is also reachable directly, and the device can be lost
        // between the caller's check and this point.
        if (Engine_RdHealth.IsDeviceLost || image == null || image.IsEmpty())
            return new ImageTexture();
        if (Prepares)
            return AndroidTextureUpload.CreateTexture(image, world);
        var texture = ImageTexture.CreateFromImage(image);
        // A texture that fails the check is still returned, but no layout is recorded, so the next
        // SetImage falls back to the native getters.
        if (!Engine_RdHealth.CheckTextureValid(texture.GetRid(), "Engine_TextureUpload.CreateTexture", VerifyRdBackingOnCallerThread))
            return texture;
        Layouts.AddOrUpdate(
            texture,
            new UploadLayout(
                image.GetWidth(),
                image.GetHeight(),
                image.GetFormat(),
                image.HasMipmaps()));
        return texture;
    }

    public static Image PrepareAhead(Image image)
    {
        // With the Android path off, the image is returned unchanged. With it on, it is always
        // prepared as non-world.
        if (!Prepares)
            return image;
        return AndroidTextureUpload.PrepareAhead(image, world: false);
    }

    public static void SetImage(ImageTexture texture, Image image, bool world = false, bool allowD3D12Replace = true)
    {
        if (Engine_RdHealth.IsDeviceLost || texture == null || !GodotObject.IsInstanceValid(texture) || image == null || image.IsEmpty())
            return;
        Engine_ServerSyncs.RunGpuUpload(image.GetDataSize(), () =>
        {
            // Rechecked inside the upload because the texture can be freed or the device lost
            // before the delegate runs.
            if (Engine_RdHealth.IsDeviceLost || !GodotObject.IsInstanceValid(texture) || image.IsEmpty())
                return;

            if (Prepares)
            {
                AndroidTextureUpload.SetImage(texture, image, world);
                return;
            }

            // True only for an in-place update. It is passed as updatedInPlace, so RD verification
            // follows only a replacement.
            var rdBacked = false;
            if (CanUpdateInPlace(texture, image))
            {
                texture.Update(image);
                rdBacked = true;
            }
            else
            {
                // On D3D12, with replacement disallowed and existing storage, the upload is
                // skipped entirely and the texture keeps its previous contents.
                if (!allowD3D12Replace
                    && IsD3D12Driver
                    && texture.GetWidth() > 0
                    && texture.GetHeight() > 0)
                    return;
                texture.SetImage(image);
                // A replacement records the new layout so that the next same-shaped image updates
                // in place.
                Layouts.AddOrUpdate(
                    texture,
                    new UploadLayout(
                        image.GetWidth(),
                        image.GetHeight(),
                        image.GetFormat(),
                        image.HasMipmaps()));
            }
            // Verify RD backing only at a synchronous boundary.
            Engine_RdHealth.CheckTextureValid(
                texture.GetRid(), "Engine_TextureUpload.SetImage", ShouldVerifyRdBackingOnSetImage(rdBacked, VerifyRdBackingOnCallerThread));

        });
    }

    /// <summary>
    /// Per-thread queue: an image is freed only by a later RetireTransientImage call on the same
    /// thread. Nothing frees it on a timer.
    /// </summary>
    [ThreadStatic]
    private static Queue<(Image Image, ulong Value)> _retiredTransientImages;
    private const ulong TransientImageHoldFrames = 2;

    /// <summary>
    /// Defers the CPU-side free of an Image whose pixels may still sit in an unexecuted
    /// render command, releasing it a couple of process frames later.
    /// </summary>
    public static void RetireTransientImage(Image image)
    {
        if (image == null || Engine_RdHealth.IsTestHost)
            return;
        _retiredTransientImages ??= new Queue<(Image, ulong)>();
        var now = Engine.GetProcessFrames();
        // Frees every entry whose release frame has arrived before queuing the new one. For
        // example, an image retired at frame 100 is due at 102 and is freed by the first call at
        // frame 102 or later.
        while (_retiredTransientImages.Count > 0 && _retiredTransientImages.Peek().Value <= now)
            _retiredTransientImages.Dequeue().Image.Dispose();
        _retiredTransientImages.Enqueue((image, now + TransientImageHoldFrames));
    }

    public static void UpdateFromData(ImageTexture texture, int width, int height, bool useMipmaps, Image.Format format, byte[] data)
    {
        if (Engine_RdHealth.IsDeviceLost || texture == null || !GodotObject.IsInstanceValid(texture) || width <= 0 || height <= 0 || data == null || data.Length == 0)
            return;
        var gpuImage = Image.CreateFromData(width, height, useMipmaps, format, data);
        if (gpuImage == null || gpuImage.IsEmpty())
            return;
        // Replacement is disallowed, so on D3D12 a size or format change to an already-sized
        // texture leaves it unchanged.
        SetImage(texture, gpuImage, world: false, allowD3D12Replace: false);
        // Retired, not disposed here, because the upload may still be reading its pixels.
        RetireTransientImage(gpuImage);
    }

    public static Error CreateLayered(ImageTextureLayered texture, Godot.Collections.Array<Image> images, bool world = false)
    {
        if (Engine_RdHealth.IsDeviceLost)
            return Error.Failed;
        // Null entries add nothing to the payload. A long holds the sum of several slice sizes.
        long payload = 0;
        for (var i = 0; i < images.Count; i++)
        {
            var image = images[i];
            if (image != null)
                payload += image.GetDataSize();
        }
        return Engine_ServerSyncs.RunGpuUpload(payload, () =>
        {
            if (Engine_RdHealth.IsDeviceLost)
                return Error.Failed;
            if (Prepares)
                return AndroidTextureUpload.CreateLayered(texture, images, world);
            var error = texture.CreateFromImages(images);
            if (error == Error.Ok)
                Engine_RdHealth.CheckTextureValid(texture.GetRid(), "Engine_TextureUpload.CreateLayered", VerifyRdBackingOnCallerThread);
            // Keep the source images alive until the native create call has returned.
            GC.KeepAlive(images);
            return error;
        });
    }
}
