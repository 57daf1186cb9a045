using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

[Tool]
public partial class Engine_SwfTextureLoader : ResourceFormatLoader {
	public const string PathPrefix = "game://";

	public static bool Recognises(string path)
		=> path.StartsWith(PathPrefix, System.StringComparison.OrdinalIgnoreCase)
			&& Engine_SwfAssets.RecognisesTexture(path);

	public override string[] _GetRecognizedExtensions() => ["png"];

	public override bool _RecognizePath(string path, StringName type)
		=> Recognises(path);

	public override bool _Exists(string path) => Recognises(path);

	public override bool _HandlesType(StringName type) => type.ToString() switch {
		"Texture2D" or "Texture" or "Resource" or "ImageTexture" => true,
		_ => false,
	};

	public override string _GetResourceType(string path)
		=> Recognises(path) ? "ImageTexture" : string.Empty;

	public override Variant _Load(
		string path,
		string originalPath,
		bool useSubThreads,
		int cacheMode) {
		if (!Recognises(path))
			return Variant.From(Error.FileUnrecognized);
		Image image = Engine_SwfAssets.TryGetEnhancedImage(path);
		if (image == null)
			return Variant.From(Error.FileNotFound);
		ImageTexture texture = Textures.Engine_TextureUpload.CreateTexture(image);
		// Gives the texture the requested path, replacing any cached resource already holding it,
		// so later loads of that path resolve here.
		texture.TakeOverPath(path);
		return Variant.From(texture);
	}
}
