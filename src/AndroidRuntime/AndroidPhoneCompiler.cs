using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Peldelix.Core;
using Peldelix.Mods;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Builds the game code on the phone from the compiler bundle the APK carries
/// (res://phonecompiler/data.zip, described by its bundle.json), and checks what a build left.
/// </summary>
public static class AndroidPhoneCompiler
{
    /// <summary>bundle.json: the bundle's version and the SHA-256 of every file it carries, by path.</summary>
    public sealed record BundleManifest(string Version, Dictionary<string, string> Files);

    /// <summary>
    /// A finished build: its folder, the module in it and the module's SHA-256 (lowercase hex),
    /// the identity of the bundle that built it, the native mods compiled in, and the inputs
    /// (bundle files, native compiler, title) it was built from.
    /// </summary>
    public sealed record Result(string Directory, string Module, string Sha256, string Bundle, string Mods, string Inputs);

    /// <summary>
    /// What a build is asked to do: the extracted compiler bundle, the native library folder, the
    /// prepared game root, the folder new builds go in, the title, the compiled-object cache, the
    /// compile workers (0 for the device's own count) and the hard mods to compile in (null when
    /// the title has none).
    /// </summary>
    public sealed record Request(string Bundle, string Native, string GameRoot, string BuildParent, Engine_Title Title,
        string ObjectCache, int Workers, IReadOnlyList<ModNativeSources>? HardMods);

    /// <summary>
    /// Compiles the game code on the phone. The compile runs through the native compiler library
    /// (librefii_phone_bridge.so), whose compile entry point this code does not declare, so after
    /// reading the bundle's bundle.json the build stops with that reason.
    /// </summary>
    public static async Task<Result> CompileAsync(Request request, Action<string> report, CancellationToken cancellation)
    {
        report("Reading the compiler bundle");
        await Task.Run(() => ReadBundle(request.Bundle), cancellation);
        cancellation.ThrowIfCancellationRequested();
        throw new NotSupportedException(
            "this build does not know the native compiler library's compile entry point, so the game code cannot be compiled on the phone");
    }

    /// <summary>
    /// Checks a module already built on this phone instead of compiling: it must be an ARM64
    /// shared library with the stated SHA-256, built by this bundle's version, in a completed
    /// build folder. The result names it where it is.
    /// </summary>
    public static Task<Result> VerifyExistingAsync(Request request, string module, string sha256, string version,
        Action<string> report, CancellationToken cancellation)
        => Task.Run(() =>
        {
            report("Checking the compiler bundle");
            BundleManifest manifest = ReadBundle(request.Bundle);
            if (manifest.Version != version)
                throw new InvalidDataException($"The game code was built by compiler bundle {version}; this APK carries {manifest.Version}");
            report("Checking the game code already built");
            byte[] bytes = File.ReadAllBytes(module);
            ValidateModule(bytes);
            string hash = Convert.ToHexString(Engine_Hash.Sha256(bytes)).ToLowerInvariant();
            if (!string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The game code's SHA-256 differs from the one recorded for it");
            string directory = Path.GetDirectoryName(Path.GetFullPath(module))!;
            if (!File.Exists(Path.Combine(directory, "completed.json")))
                throw new InvalidDataException("The game code's build folder never completed");
            string bundle;
            using (FileStream stream = File.OpenRead(Path.Combine(request.Bundle, "bundle.json")))
                bundle = Convert.ToHexString(Engine_Hash.Sha256(stream)).ToLowerInvariant()[..32];
            return new Result(directory, Path.GetFullPath(module), hash, bundle,
                ModNative.HashSet(request.HardMods ?? []), Inputs(manifest, request.Native, request.Title));
        }, cancellation);

    /// <summary>The extracted bundle's bundle.json, read as the phone launcher reads the packed one.</summary>
    private static BundleManifest ReadBundle(string bundle)
    {
        try
        {
            BundleManifest? manifest = JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(bundle, "bundle.json")),
                AndroidJsonContext.Default.BundleManifest);
            return manifest is { Version: not null, Files: not null }
                ? manifest
                : throw new JsonException("Version or Files is missing");
        }
        catch (JsonException failure)
        {
            throw new InvalidDataException("The compiler bundle's bundle.json is unreadable: " + failure.Message, failure);
        }
    }

    /// <summary>
    /// The bundle's identity: the SHA-256 of its bundle.json, which names every file by hash.
    /// Lowercase hex, first 32 characters, so it can name a folder.
    /// </summary>
    public static string BundleIdentity(ZipArchive archive)
    {
        ZipArchiveEntry entry = archive.GetEntry("bundle.json")
                                ?? throw new InvalidDataException("The compiler bundle lacks bundle.json");
        using Stream stream = entry.Open();
        return Convert.ToHexString(Engine_Hash.Sha256(stream)).ToLowerInvariant()[..32];
    }

    /// <summary>
    /// True when a bundle with this manifest, the same native compiler and the same title would
    /// build the module the result already holds.
    /// </summary>
    public static bool StillCurrent(Result result, BundleManifest manifest, string native, Engine_Title title)
        => result.Inputs == Inputs(manifest, native, title);

    /// <summary>What a build is made from: the bundle's files by hash, the native compiler library and the title.</summary>
    internal static string Inputs(BundleManifest manifest, string native, Engine_Title title)
    {
        StringBuilder text = new();
        text.Append("version=").Append(manifest.Version).Append('\n');
        foreach (KeyValuePair<string, string> file in manifest.Files.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            text.Append(file.Key).Append('=').Append(file.Value).Append('\n');
        string bridge = Path.Combine(native, "librefii_phone_bridge.so");
        text.Append("native=").Append(File.Exists(bridge)
            ? Convert.ToHexString(Engine_Hash.Sha256(File.ReadAllBytes(bridge))).ToLowerInvariant()
            : "").Append('\n');
        text.Append("title=").Append(title.Key).Append('\n');
        return Convert.ToHexString(Engine_Hash.Sha256(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Throws InvalidDataException unless the bytes are a 64-bit little-endian ELF shared object
    /// for ARM64, the only module the phone can load.
    /// </summary>
    public static void ValidateModule(byte[] module)
    {
        const ushort sharedObject = 3, arm64 = 183;
        if (module.Length < 64 || module[0] != 0x7F || module[1] != (byte)'E' || module[2] != (byte)'L' || module[3] != (byte)'F')
            throw new InvalidDataException("The game module is not an ELF file");
        if (module[4] != 2 || module[5] != 1)
            throw new InvalidDataException("The game module is not 64-bit little-endian");
        if (BitConverter.ToUInt16(module, 16) != sharedObject || BitConverter.ToUInt16(module, 18) != arm64)
            throw new InvalidDataException("The game module is not an ARM64 shared library");
    }
}
