// Engine_BnkTextureLoader.cs
// Resolves game:// dict paths and supplies ImageTexture resources to Godot.

using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using Godot;
using Peldelix.Core;
using Peldelix.Ui;

namespace Peldelix.Textures;

[Tool]
public partial class Engine_BnkTextureLoader : ResourceFormatLoader
{
	/// <summary>
	/// Stripped before the resolvers see the path.
	/// </summary>
	public const string PathPrefix = "game://";

	/// <summary>
	/// Returns the bytes for a virtual path, or null when there is none.
	/// </summary>
	private static Func<string, byte[]> _resolver;

	/// <summary>
	/// Secondary store consulted only when <see cref="_resolver"/> returns nothing.
	/// </summary>
	private static Func<string, byte[]> _fallback;

	private static Engine_BnkTextureLoader _registered;

	public static void SetResolver(Func<string, byte[]> resolver) => _resolver = resolver;

	public static Func<string, byte[]> Resolver => _resolver;

	public static void SetFallbackResolver(Func<string, byte[]> resolver) => _fallback = resolver;

	public static byte[] ReadBytes(string virtualPath)
	{
		// The fallback is asked only when the primary resolver is unset or returns null.
		return _resolver?.Invoke(virtualPath) ?? _fallback?.Invoke(virtualPath);
	}

	public static void EnsureRegistered()
	{
		if (_registered != null)
			return;

		_registered = new Engine_BnkTextureLoader();
		// atFront puts this loader ahead of the built-in loaders for matching paths. Later calls
		// do nothing.
		ResourceLoader.AddResourceFormatLoader(_registered, atFront: true);
	}

	public static bool Recognises(string path)
	{
		// Both the prefix and the extension match case-insensitively.
		return path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase)
			&& path.EndsWith(".tex", StringComparison.OrdinalIgnoreCase);
	}

	public override string[] _GetRecognizedExtensions()
	{
		return [ "tex" ];
	}

	public override bool _RecognizePath(string path, StringName type)
	{
		return Recognises(path);
	}

	public override bool _Exists(string path)
	{
		// Existence is judged by path shape only, so a load can still end in FileNotFound.
		return Recognises(path);
	}

	public override bool _HandlesType(StringName type)
	{
		string name = type.ToString();

		return name == nameof(Texture2D)
			|| name == nameof(Texture)
			|| name == nameof(Resource)
			|| name == nameof(ImageTexture);
	}

	public override string _GetResourceType(string path)
	{
		return Recognises(path) ? nameof(ImageTexture) : string.Empty;
	}

	public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
	{
		if (!Recognises(path))
			return (int)Error.FileUnrecognized;
		// Checked before decoding so no work is spent while the device is lost.
		if (Engine_RdHealth.IsDeviceLost)
		{
			Engine_RdHealth.NoteSuppressed();
			return (int)Error.CantCreate;
		}

		Func<string, byte[]> readBytes = ReadBytes;
		string virtualPath = path.Substring(PathPrefix.Length);
		using Image image = Engine_TexLibrary.DecodeUi(virtualPath, readBytes, out bool shared, out Vector2I baseSize);

		if (image == null || image.IsEmpty())
			return (int)Error.FileNotFound;

		ImageTexture texture = Engine_TextureUpload.CreateTexture(image, false);

		// Re-validate after the upload: never return a texture from a dead
		// device or one that came out empty.
		if (Engine_RdHealth.IsDeviceLost
			|| !GodotObject.IsInstanceValid(texture)
			|| !texture.GetRid().IsValid
			|| texture.GetWidth() <= 0)
		{
			return (int)Error.CantCreate;
		}

		// A duplicate, so it survives the `using` above.
		if (Engine_UiKeyGlyphs.NeedsSourceImage(virtualPath))
			Engine_UiKeyGlyphs.RegisterSourceImage(texture, (Image)image.Duplicate());

		// Set the path explicitly so the loaded texture reports its game://… path.
		texture.ResourcePath = path;

		if (shared)
			texture.SetMeta("base_size", baseSize);

		// Only textures that passed every check are tracked.
		Engine_TexLibrary.TrackUi(virtualPath, texture, readBytes, shared);

		return texture;
	}
}
