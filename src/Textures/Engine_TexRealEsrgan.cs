using System.Buffers;
using System.Runtime.InteropServices;
using Godot;
using Peldelix.Core;

namespace Peldelix.Textures;

/// <summary>
/// The built-in Real-ESRGAN inference path, backed by a native library.
/// </summary>
public sealed class Engine_TexRealEsrgan : ITexUpscaler, IDisposable
{
    /// <summary>
    /// Entry points bind on first call, so a missing library surfaces as an exception inside
    /// TryCreate, not when the type loads.
    /// </summary>
    private const string Library = "peldelix_upscaler";

    private nint _handle;
    private string _id = "realesrgan-unloaded";

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint peldelix_upscaler_create(string modelDirectory, string modelName);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void peldelix_upscaler_destroy(nint upscaler);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint peldelix_upscaler_id(nint upscaler);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int peldelix_upscaler_run(
        nint upscaler,
        byte[] src, int srcWidth, int srcHeight, int scale, int filter,
        byte[] dst, int dstCapacity);

    static Engine_TexRealEsrgan()
    {
        // An explicit static constructor runs before the first call to any extern method below, so
        // this always runs before peldelix_upscaler is first bound.
        Engine_NativeLibraries.Install();
    }

    /// <summary>
    /// Loads the model, or returns null when there is nothing to load or the
    /// native upscaler cannot start; callers fall back to the resampler.
    ///
    /// When the <paramref name="modelName"/> pair is not on disk, any other
    /// weights found in the directory are used instead, with a note in the log.
    /// </summary>
    public static Engine_TexRealEsrgan TryCreate(string modelDirectory, string modelName)
    {
        var paramPath = Path.Combine(modelDirectory, modelName + ".param");
        var binPath = Path.Combine(modelDirectory, modelName + ".bin");
        // Both files of the pair are required; if either is missing, another complete pair in the
        // directory is used instead.
        if (!File.Exists(paramPath) || !File.Exists(binPath))
        {
            var other = FindAnyWeights(modelDirectory);
            if (other == null)
            {
                GD.Print($"[tex] no weights for '{modelName}' in {modelDirectory} "
                         + $"(expected .param and .bin); neural upscaling unavailable");
                return null;
            }

            GD.Print($"[tex] '{modelName}' not found; using '{other}' from {modelDirectory}");
            modelName = other;
        }

        var engine = new Engine_TexRealEsrgan();
        try
        {
            // The first call into the library, so a missing library or a missing export is caught
            // here, and either means "no engine".
            engine._handle = peldelix_upscaler_create(modelDirectory, modelName);
        }
        catch (DllNotFoundException)
        {
            GD.Print("[tex] peldelix_upscaler is not present; neural upscaling unavailable");
            return null;
        }
        catch (EntryPointNotFoundException e)
        {
            GD.PushWarning($"[tex] peldelix_upscaler is present but does not match the ABI: {e.Message}");
            return null;
        }

        // A zero handle means the native side failed to start; the discarded instance holds
        // nothing to destroy.
        if (engine._handle == nint.Zero)
        {
            GD.Print($"[tex] '{modelName}' is present but the neural upscaler would not start "
                     + $"(no suitable device, or the model failed to parse)");
            return null;
        }

        // Libraries that do not report an id are named "realesrgan".
        try
        {
            // A failure to read the id, or a null id, never rejects the engine; it keeps the
            // default name.
            var namePtr = peldelix_upscaler_id(engine._handle);
            engine._id = namePtr != nint.Zero
                ? Marshal.PtrToStringAnsi(namePtr) ?? "realesrgan"
                : "realesrgan";
        }
        catch (Exception)
        {
            engine._id = "realesrgan";
        }

        GD.Print($"[tex] neural upscaler ready: {engine._id}");
        return engine;
    }

    /// <summary>
    /// The first complete (.param + .bin) weights pair in the directory, stem
    /// only, in ordinal order so the choice is the same on every run.
    /// </summary>
    private static string FindAnyWeights(string directory)
    {
        try
        {
            var stems = Directory.GetFiles(directory, "*.param");
            // Directory.GetFiles gives no fixed order, so the list is sorted to pick the same stem
            // on every run.
            Array.Sort(stems, StringComparer.Ordinal);
            foreach (var param in stems)
            {
                var stem = Path.GetFileNameWithoutExtension(param);
                // A .param with no matching .bin is passed over.
                if (File.Exists(Path.Combine(directory, stem + ".bin")))
                {
                    return stem;
                }
            }
        }
        catch (Exception)
        {
            // Nothing findable; the caller reports it.
        }

        return null;
    }


    public string Id => _id;

    public bool TryUpscale(Image source, TexFilterClass filter, int scale, out Image result)
    {
        result = null;
        // Returning false, rather than throwing, lets the caller fall back to the resampler.
        if (_handle == nint.Zero || scale <= 1 || source.IsCompressed() || source.HasMipmaps())
        {
            return false;
        }

        var width = source.GetWidth();
        var height = source.GetHeight();
        var outWidth = width * scale;
        var outHeight = height * scale;

        var src = source.GetData();
        // Only tightly packed 4-byte pixels are accepted, e.g. 64x64 must be exactly 16384 bytes;
        // other formats are rejected, not converted.
        if (src.Length != width * height * 4)
        {
            return false;
        }

        // RGBA8 out. The destination lives only until Image.CreateFromData
        // returns (it copies), so it is rented rather than allocated.
        var outCapacity = outWidth * outHeight * 4;
        // Rent can return a larger array, so the capacity is passed explicitly and the span is cut
        // to outCapacity. Example: 64x64 at 4x gives 256*256*4 = 262144 bytes.
        var dst = ArrayPool<byte>.Shared.Rent(outCapacity);
        try
        {
            int status;
            try
            {
                status = peldelix_upscaler_run(
                    _handle,
                    src, width, height, scale, (int)filter,
                    dst, outCapacity);
            }
            catch (Exception e)
            {
                GD.PushWarning($"[tex] neural upscaler failed: {e.Message}");
                return false;
            }

            // Any nonzero status counts as failure, and the buffer contents are ignored.
            if (status != 0)
            {
                return false;
            }

            result = Image.CreateFromData(
                outWidth, outHeight, false, Image.Format.Rgba8, dst.AsSpan(0, outCapacity));
            return true;
        }
        finally
        {
            // Returned on every path, including a throw from CreateFromData.
            ArrayPool<byte>.Shared.Return(dst);
        }
    }

    public void Dispose()
    {
        // Repeat calls are no-ops.
        if (_handle == nint.Zero)
        {
            return;
        }

        try
        {
            peldelix_upscaler_destroy(_handle);
        }
        catch (Exception)
        {
            // The library is being torn down; nothing to do.
        }

        // Cleared so that a later TryUpscale returns false instead of using a destroyed handle.
        _handle = nint.Zero;
    }
}
