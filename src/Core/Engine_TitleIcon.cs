namespace Peldelix.Core;

using Godot;

using Peldelix.Achievements;

using Peldelix.Launcher.Core;

/// <summary>
/// The running game's own icon, applied as the window icon.
///
/// Sources in priority order:
///  1. fable.ico beside the launcher.
///  2. icon.png beside the launcher.
///  3. res://assets/launcher/fable.ico.
///  4. res://assets/launcher/fable.png, then res://assets/launcher/icon.png.
///
/// ParseIco understands both ICO item shapes: PNG items, which Godot's own
/// LoadPngFromBuffer takes as-is, and 32-bpp BMP items (a BITMAPINFOHEADER
/// followed by bottom-up BGRA pixels), which Godot cannot read itself.
/// </summary>
public static class Engine_TitleIcon
{
    /// <summary>The XDBF resource id of the title image.</summary>
    public const uint XdbfTitleImageId = 0x8000;

    public readonly record struct DecodedIco(int Width, int Height, byte[]? Rgba, byte[]? PngBytes);

    /// <summary>
    /// Parses an .ico blob down to its largest item without touching a graphics
    /// API, so the PNG-else-BMP choice is unit-testable.
    /// </summary>
    public static DecodedIco? ParseIco(byte[]? data)
    {
        if (data == null || data.Length < 6)
            return null;

        // Type 1 marks an icon file. Any other type, or an empty directory, returns null.
        ushort type = BitConverter.ToUInt16(data, 2);
        ushort count = BitConverter.ToUInt16(data, 4);
        if (type != 1 || count == 0)
            return default; // not an icon file at all

        // Largest item wins, tie-broken by bit depth.
        int best = -1;
        int bestScore = -1;
        for (int i = 0; i < count; i++)
        {
            // Each 16-byte directory entry follows the 6-byte header. A truncated directory ends
            // the scan with the best entry found so far.
            int entry = 6 + (i * 16);
            if (entry + 16 > data.Length)
                break;

            // In the ICO directory, a stored width or height of 0 stands for 256.
            int entryWidth = data[entry] == 0 ? 256 : data[entry];
            int entryHeight = data[entry + 1] == 0 ? 256 : data[entry + 1];
            ushort entryBits = BitConverter.ToUInt16(data, entry + 6);
            // Area dominates bit depth. 256x256 at 32 bpp scores 65568 and 48x48 at 32 bpp scores
            // 2336, so depth mostly decides between equal sizes.
            int score = (entryWidth * entryHeight) + entryBits;
            // The test is strictly greater, so when two scores are equal the earlier entry stays.
            if (score > bestScore)
            {
                bestScore = score;
                best = i;
            }
        }

        if (best < 0)
            return default;

        int entryOffset = 6 + (best * 16);
        uint imageLength = BitConverter.ToUInt32(data, entryOffset + 8);
        uint imageOffset = BitConverter.ToUInt32(data, entryOffset + 12);
        if (imageOffset + imageLength > (uint)data.Length)
            return default;

        // PNG item: the bytes are the picture.
        if (imageLength >= 8
            && data[imageOffset] == 0x89
            && data[imageOffset + 1] == 0x50
            && data[imageOffset + 2] == 0x4E
            && data[imageOffset + 3] == 0x47)
        {
            byte[] png = new byte[imageLength];
            Buffer.BlockCopy(data, (int)imageOffset, png, 0, (int)imageLength);
            // This size comes from the directory entry, not the PNG itself. DecodeIco takes the
            // PNG's real size when it loads the bytes.
            int width = data[entryOffset] == 0 ? 256 : data[entryOffset];
            int height = data[entryOffset + 1] == 0 ? 256 : data[entryOffset + 1];
            return new DecodedIco(width, height, null, png);
        }

        // BMP item: BITMAPINFOHEADER then bottom-up BGRA; the AND mask that
        // follows is never consulted.
        if (imageLength < 40)
            return default;

        uint headerSize = BitConverter.ToUInt32(data, (int)imageOffset);
        int headerWidth = BitConverter.ToInt32(data, (int)imageOffset + 4);
        int headerScan = BitConverter.ToInt32(data, (int)imageOffset + 8);
        ushort bitCount = BitConverter.ToUInt16(data, (int)imageOffset + 14);
        uint compression = BitConverter.ToUInt32(data, (int)imageOffset + 16);

        int imageWidth = headerWidth;
        // biHeight covers the colour rows plus the AND mask rows. A 32x32 item stores 64, which
        // gives 32 here.
        int imageHeight = headerScan / 2; // biHeight counts the mask rows too
        // Only uncompressed 32-bpp items are taken. A negative (top-down) height also fails this
        // check, so such items return null.
        if (bitCount != 32 || compression != 0 || imageWidth <= 0 || imageHeight <= 0)
            return default;

        // Pixels start headerSize bytes in rather than at a fixed 40, so a longer header is
        // stepped over.
        int pixelsOffset = (int)(imageOffset + headerSize);
        // At four bytes per pixel every row is a multiple of four, so there is no row padding to
        // skip.
        int rowBytes = imageWidth * 4;
        if (pixelsOffset + (rowBytes * imageHeight) > data.Length)
            return default;

        byte[] rgba = new byte[imageWidth * imageHeight * 4];
        for (int rowFromBottom = 0; rowFromBottom < imageHeight; rowFromBottom++)
        {
            // Rows are stored bottom-up. Reading the last stored row first turns the image
            // top-down.
            int src = pixelsOffset + ((imageHeight - 1 - rowFromBottom) * rowBytes);
            int dst = rowFromBottom * rowBytes;
            for (int px = 0; px < imageWidth; px++)
            {
                int pSrc = src + (px * 4);
                int pDst = dst + (px * 4);
                // BGRA -> RGBA.
                rgba[pDst] = data[pSrc + 2];
                rgba[pDst + 1] = data[pSrc + 1];
                rgba[pDst + 2] = data[pSrc];
                rgba[pDst + 3] = data[pSrc + 3];
            }
        }

        return new DecodedIco(imageWidth, imageHeight, rgba, null);
    }

    /// <summary>The game's ICO decoded into a Godot image.</summary>
    public static Image? DecodeIco(byte[]? data)
    {
        DecodedIco? ico = ParseIco(data);
        if (ico is not { } decoded)
            return null;

        if (decoded.PngBytes is { } png)
        {
            Image decodedPng = new();
            return decodedPng.LoadPngFromBuffer(png) == Error.Ok && !decodedPng.IsEmpty() ? decodedPng : null;
        }

        return decoded.Rgba is { } rgba ? Image.CreateFromData(decoded.Width, decoded.Height, false, Image.Format.Rgba8, rgba) : null;
    }

    /// <summary>
    /// This is set only on success and never cleared, so changes to the icon files are not seen
    /// until the process restarts.
    /// </summary>
    private static Image? _cachedIcon;

    public static Image? LoadIcon()
    {
        if (_cachedIcon is not null && !_cachedIcon.IsEmpty())
            return _cachedIcon;

        try
        {
            string icoPath = LauncherPaths.GetLauncherAssetPath("fable.ico");
            if (File.Exists(icoPath))
                if (DecodeIco(File.ReadAllBytes(icoPath)) is { } icoImage && !icoImage.IsEmpty())
                    return _cachedIcon = icoImage;

            // The launcher's own icon.png: the no-ICO fallback.
            string pngPath = LauncherPaths.GetLauncherAssetPath("icon.png");
            if (File.Exists(pngPath) && Image.LoadFromFile(pngPath) is { } png&& !png.IsEmpty())
                return _cachedIcon = png;
        }
        catch (Exception error)
        {
            GD.PushWarning($"[title-icon] failed reading external icon: {error.Message}");
        }

        if (Godot.FileAccess.FileExists("res://assets/launcher/fable.ico"))
            if (DecodeIco(Godot.FileAccess.GetFileAsBytes("res://assets/launcher/fable.ico")) is { } icoImage&& !icoImage.IsEmpty())
                return _cachedIcon = icoImage;

        // A failed load is not cached: if none of these load, the window
        // keeps its stock icon.
        foreach (string resource in new[]
        {
            "res://assets/launcher/fable.png",
            "res://assets/launcher/icon.png",
        })
        {
            if (ResourceLoader.Exists(resource))
                if (ResourceLoader.Load<Texture2D>(resource, cacheMode: ResourceLoader.CacheMode.Reuse)?.GetImage() is { } image && !image.IsEmpty())
                    return _cachedIcon = image;
        }

        return null;
    }

    // Applies the loaded icon as the window icon.
    public static void Apply()
    {
        if (LoadIcon() is { } image && !image.IsEmpty())
        {
            DisplayServer.SetIcon(image);
            GD.Print($"[title-icon] applied window icon ({image.GetWidth()}x{image.GetHeight()})");
        }
    }

    public static void Adopt(Engine_XdbfDatabase _)
    {
        // The database is not an icon source here; reapply the window icon.
        Apply();
    }
}
