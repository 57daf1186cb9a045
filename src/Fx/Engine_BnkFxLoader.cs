using System;
using Godot;

namespace Peldelix.Fx;

// A named particle effect is loaded from "game://art/particles/particle_bank.bnk/<name>.pfx",
// and the result is a PackedScene whose root is one FX emitter with its effect name set.
//
// So a `.pfx` is a virtual path, not a file on disk: the name in the path is looked up
// in the fx bank, and a name the bank does not hold fails the load.

[Tool]
public partial class Engine_BnkFxLoader : ResourceFormatLoader
{
    public const string PathPrefix = "game://";
    public const string Extension = ".pfx";
    public const string Directory = "art/particles/particle_bank.bnk/";

    public static string VirtualPathOf(string effectName) => Directory + effectName + Extension;

    public static string PathOf(string effectName) => PathPrefix + VirtualPathOf(effectName);

    public static string EffectNameOf(string path)
    {
        string name = path;
        if (name.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase)) name = name.Substring(PathPrefix.Length);

        int slash = name.LastIndexOf('/');
        if (slash >= 0) name = name.Substring(slash + 1);

        if (name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            name = name.Substring(0, name.Length - Extension.Length);

        return name;
    }

    public static bool Recognises(string path) =>
        path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase) &&
        path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    public override string[] _GetRecognizedExtensions() => new[] { "pfx" };
    public override bool _RecognizePath(string path, StringName type) => Recognises(path);
    /// <summary>
    /// Does not consult the bank. A name the bank lacks is only refused in _Load.
    /// </summary>
    public override bool _Exists(string path) => Recognises(path);

    public override bool _HandlesType(StringName type)
    {
        string t = type.ToString();
        return t == "PackedScene" || t == "Resource";
    }

    public override string _GetResourceType(string path) => Recognises(path) ? "PackedScene" : string.Empty;

    public static bool TryParseHashToken(string token, out uint hash) => FxBank.TryParseHashToken(token, out hash);

    // A token that parses as a hash is looked up by hash, anything else by name.
    public static FxEffect Resolve(FxBank bank, string token)
        => TryParseHashToken(token, out uint hash) ? bank.FindByHash(hash) : bank.FindByName(token);

    public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
    {
        // Godot reads an int returned from _Load as an Error code, not a resource.
        if (!Recognises(path)) return (int)Error.FileUnrecognized;

        // The token may be a name or a hash; Resolve decides which.
        string token = EffectNameOf(path);
        FxBank bank = FableFx.SharedBank();
        if (bank == null)
        {
            GD.PushWarning("[bnk] fx bank unavailable for " + path);
            return (int)Error.FileNotFound;
        }
        if (Resolve(bank, token) == null)
        {
            GD.PushWarning("[bnk] fx effect not in bank: " + token);
            return (int)Error.FileNotFound;
        }

        // Our path is virtual, so the scene root is named after the effect it plays.
        var scene = new FableFx { Name = token, EffectName = token };
        var packed = new PackedScene();
        // Pack records the node's state, so the temporary root can be freed right after.
        packed.Pack(scene);
        packed.ResourceName = token;
        packed.ResourcePath = path;
        scene.Free();
        return packed;
    }
}
