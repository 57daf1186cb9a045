using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Godot;
using Peldelix.Assets;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Textures;

/// <summary>The inside of the front door on Android, and nothing else.</summary>
public static class AndroidTexSourceKeys
{
    private const int MapVersion = 4;

    /// <summary>On by default on Android only.</summary>
    internal static bool Enabled { get; set; } = Engine_Platform.IsAndroid;

    /// <summary>Resolves a path to its mounted file and the file system that contains it.</summary>
    internal delegate bool MountLookup(string path, Func<string, byte[]> read, out BnkFileSystem mount, out BnkFile file);

    /// <summary>
    ///     Resolves through the game assets' mount, but only for reads that go through one of the two loaders' readers.
    /// </summary>
    internal static MountLookup Lookup { get; set; } = FromGameAssets;

    /// <summary>Overrides where the map file is kept.</summary>
    internal static string? FilePathOverride { get; set; }

    /// <summary>
    /// These are cached once so that a caller's reader can be compared against a fixed delegate.
    /// </summary>
    private static readonly Func<string, byte[]> MeshRead = Engine_BnkMeshLoader.ReadBytes;
    private static readonly Func<string, byte[]> TextureRead = Engine_BnkTextureLoader.ReadBytes;

    // One pass per mount, not one per file.
    private static readonly ConditionalWeakTable<BnkFileSystem, Generation> Generations = new();

    internal static bool ReadsThroughMount(Func<string, byte[]> read, Func<string, byte[]> mountRead)
    {
        // Delegate equality compares target and method, so only the two loaders' cached readers
        // can match here. Any other reader gets a null resolver and the result is false.
        var resolver = read == MeshRead
            ? (Delegate?)Engine_BnkMeshLoader.Resolver
            : read == TextureRead ? Engine_BnkTextureLoader.Resolver : null;
        return resolver == (Delegate)mountRead;
    }

    private static bool FromGameAssets(string path, Func<string, byte[]> read, out BnkFileSystem mount, out BnkFile file)
    {
        mount = null!;
        file = null!;
        var assets = Engine_GameAssets.Instance;
        return assets != null &&
            ReadsThroughMount(read, assets.ReadAllBytes) &&
            assets.TryGetMountedFile(path, out mount, out file);
    }

    internal static AndroidTexSourceId? GenerationOf(BnkFileSystem mount)
    {
        // The generation is computed once per mount and is dropped along with the mount. A failed
        // computation is cached as a null Id as well, so that mount is not retried.
        return Generations.GetValue(mount, static m =>
        {
            var generation = new Generation();
            generation.Id = AndroidTexSourceIdentity.TryComputeGeneration(m, out var id) ? id : null;
            return generation;
        }).Id;
    }

    /// <summary>
    ///     The Android texture loader's first look.
    /// </summary>
    public static Image? TryServe(string path, Func<string, byte[]> read, out Ticket ticket, out bool hasAlpha)
    {
        hasAlpha = false;

        var map = Identify(path, read, out ticket);
        if (map == null || !map.TryGet(ticket.Id, out var key))
        {
            return null;
        }

        var served = Engine_TexCache.TryLoad(key.ToHex(), out hasAlpha);
        if (served == null)
        {
            // Resolved, and the object is gone or would not decode.
            hasAlpha = false;
            Interlocked.Increment(ref _stale);
            return null;
        }

        Interlocked.Increment(ref _served);
        return served;
    }

    internal static bool TryKnownKey(string path, Func<string, byte[]> read, out Ticket ticket, out string? key)
    {
        key = null;

        var map = Identify(path, read, out ticket);
        if (map == null || !map.TryGet(ticket.Id, out var baseKey))
        {
            return false;
        }

        key = baseKey.ToHex();
        return true;
    }

    internal static bool TryKeyOf(in Ticket ticket, out string? key)
    {
        key = null;

        // A default ticket has no File. A ticket whose path now resolves to a different file
        // object is rejected, so a key from before a remount is never returned.
        if (ticket.File == null ||
            !Lookup(ticket.Path, ticket.Read, out _, out var file) ||
            !ReferenceEquals(file, ticket.File) ||
            !Map().TryGet(ticket.Id, out var baseKey))
        {
            return false;
        }

        key = baseKey.ToHex();
        return true;
    }

    /// <summary>
    ///     After a miss, records the base key of the bytes the ticket's file was read as
    ///     (<paramref name="source"/>), so the next look serves that file from the cache without a read.
    ///     A default ticket or a key that is not 64 lowercase hex digits records nothing.
    /// </summary>
    public static void Learn(in Ticket ticket, string key, byte[] source)
    {
        if (!ticket.Issued || !AndroidTexBaseKey.TryParse(System.Text.Encoding.ASCII.GetBytes(key), out var baseKey))
        {
            return;
        }

        Map().Set(ticket.Id, baseKey);
    }

    private static AndroidTexSourceKeyMap? Identify(string path, Func<string, byte[]> read, out Ticket ticket)
    {
        ticket = default;

        // The cheap flags are checked first. Any null mount, file, identity or generation gives a
        // null map and a default ticket.
        if (!Enabled || Engine_TexEnhance.Enabled || !Engine_TexSettings.CacheEnabled ||
            !Lookup(path, read, out var mount, out var file) || mount == null || file == null ||
            !AndroidTexSourceIdentity.TryCompute(file, out var id) ||
            GenerationOf(mount) is not { } generation)
        {
            return null;
        }

        var map = Map();
        map.Open(generation);
        ticket = new Ticket(path, read, file, id);
        return map;
    }

    private static AndroidTexSourceKeyMap Map()
    {
        var title = Engine_Title.Active;
        lock (MapGate)
        {
            // The map follows the active title by reference. A change disposes the old map under
            // the lock before the new one is built.
            if (_map == null || !ReferenceEquals(_mapTitle, title))
            {
                _map?.Dispose();
                _mapTitle = title;
                // Bumping MapVersion moves the map to a new directory, so entries written under an
                // older version are never read.
                var file = FilePathOverride ?? Path.Combine(Engine_TexCache.CacheRoot, $"v{MapVersion}", "source-keys.txt");
                _map = new AndroidTexSourceKeyMap(file);
            }

            return _map;
        }
    }

    private static long _served;
    private static long _stale;

    /// <summary>Hits served without a read.</summary>
    internal static long Served => Interlocked.Read(ref _served);

    /// <summary>Hits whose cached object was gone or would not decode.</summary>
    internal static long Stale => Interlocked.Read(ref _stale);

    private static AndroidTexSourceKeyMap? _map;
    private static Engine_Title? _mapTitle;
    private static readonly object MapGate = new();

    private static long _lastReported = -1;

    /// <summary>Prints the key counters when they have changed since the last report.</summary>
    public static void Report()
    {
        // The counters only grow. The total is used only to detect a change, and it is stored even
        // when printing is disabled.
        var total = Served + Stale + (_map?.Count ?? 0);
        if (Enabled && total != Interlocked.Exchange(ref _lastReported, total))
        {
            GD.Print(
                $"[tex] source keys: {_map?.Count ?? 0:N0} known, {Served:N0} served without a read, {Stale:N0} entries gone");
        }
    }

    /// <summary>Fresh map file and zeroed counters, for tests.</summary>
    internal static void ResetForTests()
    {
        lock (MapGate)
        {
            // _mapTitle is left as it is. A null _map forces a rebuild on the next Map() call
            // anyway.
            _map?.Dispose();
            _map = null;
        }

        Interlocked.Exchange(ref _served, 0);
        Interlocked.Exchange(ref _stale, 0);
        Interlocked.Exchange(ref _lastReported, -1);
    }

    public readonly struct Ticket
    {
        internal Ticket(string path, Func<string, byte[]> read, BnkFile file, AndroidTexSourceId id)
        {
            Path = path;
            Read = read;
            File = file;
            Id = id;
        }

        internal string Path { get; }

        internal Func<string, byte[]> Read { get; }

        internal BnkFile? File { get; }

        internal AndroidTexSourceId Id { get; }

        /// <summary>
        /// This is true only for tickets built by Identify; a default ticket has no File.
        /// </summary>
        internal bool Issued => File != null;
    }

    private sealed class Generation
    {
        public AndroidTexSourceId? Id;
    }
}

public static class AndroidTextureRefresh
{
	/// <summary>
	/// A compatible texture is updated in place and keeps its Rid; anything else is replaced whole.
	/// </summary>
	public static void Write(ImageTexture texture, Image prepared, bool unconverted)
	{
		if (UpdatesInPlace(
			unconverted,
			texture.GetWidth(), texture.GetHeight(), texture.GetFormat(), texture.GetImage()?.HasMipmaps() == true,
			prepared.GetWidth(), prepared.GetHeight(), prepared.GetFormat(), prepared.HasMipmaps()))
		{
			texture.Update(prepared);
		}
		else
		{
			texture.SetImage(prepared);
		}
	}

	public static bool UpdatesInPlace(
		bool unconverted,
		int currentWidth, int currentHeight, Image.Format currentFormat, bool currentMipmaps,
		int newWidth, int newHeight, Image.Format newFormat, bool newMipmaps)
	{
		// A texture with zero width or height is always replaced whole, even when the layouts
		// would match.
		return unconverted &&
			currentWidth > 0 &&
			currentHeight > 0 &&
			Engine_TextureUpload.MatchesStorageLayout(
				currentWidth,
				currentHeight,
				currentFormat,
				currentMipmaps,
				newWidth,
				newHeight,
				newFormat,
				newMipmaps);
	}
}

/// <summary>
/// Maps a source texture format to one the device can upload, from the formats it reports as supported.
/// </summary>
public sealed record AndroidTextureUploadPolicy(
	bool Android,
	bool Bc1,
	bool Bc2,
	bool Bc3,
	bool Bc4,
	bool Bc5,
	bool Rgb8,
	bool Astc4x4 = false,
	bool TranscodeAstc = true,
	bool ReduceNormalMaps = false,
	bool EacNormals = false)
{
	public const int ReducedNormalMapMinimumEdge = 256;
	public const int ReducedColorMapMinimumEdge = 512;

	/// <summary>
	/// Whether this file's top mip is dropped before upload.
	/// </summary>
	public bool DropsTopMip(Image.Format source, int width, int height, bool mipmaps, bool world = true)
	{
		// int.MaxValue means the top mip is never dropped. For example, a world Dxt1 texture of
		// 1024x512 on a device without Bc1 is dropped, because 512 >= 512, but one of 1024x256 is
		// kept. Normal maps ignore world; RgtcRg at 256x256 without Bc5 is dropped.
		return Android && ReduceNormalMaps && mipmaps && Math.Min(width, height) >= (source switch
		{
			Image.Format.RgtcRg => Bc5 ? int.MaxValue : ReducedNormalMapMinimumEdge,
			Image.Format.Dxt1 => Bc1 || !world ? int.MaxValue : ReducedColorMapMinimumEdge,
			Image.Format.Dxt5 => Bc3 || !world ? int.MaxValue : ReducedColorMapMinimumEdge,
			_ => int.MaxValue,
		});
	}

	public static AndroidTextureUploadPolicy Capture(
		bool android,
		Func<RenderingDevice.DataFormat, bool> supported,
		bool transcodeAstc = true,
		bool reduceNormalMaps = false,
		bool transcodeEac = false)
	{
		// Off Android every BC format and Rgb8 count as supported, and ASTC, normal map reduction
		// and EAC stay off.
		return android
			? new(true, supported(RenderingDevice.DataFormat.Bc1RgbUnormBlock),
				supported(RenderingDevice.DataFormat.Bc2UnormBlock),
				supported(RenderingDevice.DataFormat.Bc3UnormBlock),
				supported(RenderingDevice.DataFormat.Bc4UnormBlock),
				supported(RenderingDevice.DataFormat.Bc5UnormBlock),
				supported(RenderingDevice.DataFormat.R8G8B8Unorm),
				supported(RenderingDevice.DataFormat.Astc4X4UnormBlock),
				transcodeAstc,
				reduceNormalMaps,
				transcodeEac && supported(RenderingDevice.DataFormat.EacR11G11UnormBlock))
			: new(false, true, true, true, true, true, true);
	}

	public Image.Format Target(Image.Format source)
	{
		if (!Android)
		{
			return source;
		}

		// The EacNormals arm must stay above the plain RgtcRg arm, or Etc2Rg11 would never be
		// chosen. Dxt3 never goes to ASTC.
		return source switch
		{
			Image.Format.Dxt1 when !Bc1 => Astc ? Image.Format.Astc4X4 : Image.Format.Rgba8,
			Image.Format.Dxt3 when !Bc2 => Image.Format.Rgba8,
			Image.Format.Dxt5 when !Bc3 => Astc ? Image.Format.Astc4X4 : Image.Format.Rgba8,
			Image.Format.RgtcR when !Bc4 => Image.Format.R8,
			Image.Format.RgtcRg when !Bc5 && EacNormals => Image.Format.Etc2Rg11,
			Image.Format.RgtcRg when !Bc5 => Image.Format.Rg8,
			Image.Format.Rgb8 when !Rgb8 => Image.Format.Rgba8,
			_ => source,
		};
	}

	/// <summary>
	/// ASTC is used only when the device reports it and transcoding is allowed.
	/// </summary>
	private bool Astc => Astc4x4 && TranscodeAstc;
}
