using System.Text;
using Godot;
using Peldelix.Bnk;
using Peldelix.Lua;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The co-op hero's two scripts, mounted under their own keys as virtual files.
///
/// If a script does not compile it is loud and skipped.
/// </summary>
public static partial class CoopHeroLua
{
    public static void Attach(BnkFileSystem mounted)
    {
        Mount(mounted, Key, Source);
        Mount(mounted, CameraKey, CameraSource);
    }

    private static void Mount(BnkFileSystem mounted, string key, string source)
    {
        // Without the checker the source mounts unchecked. With it, a failing script is reported
        // and left unmounted, and the other script still mounts.
        if (Engine_LuaDecompiler.Available &&
            !Engine_LuaDecompiler.TryCheckSource(source, "@" + key, out var error))
        {
            GD.PushError($"[coop] {key} does not compile and is NOT run: {error}");
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(source);
        mounted.AddVirtualFile(key, key, bytes.Length, () => bytes, sourceMod: "Peldelix");
    }
}
