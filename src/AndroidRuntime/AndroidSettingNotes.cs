using Peldelix.Launcher.Core;

namespace Peldelix.AndroidRuntime;


// What a stored setting says about the screen it is shown on, as a note under
// its row. Null means the setting has nothing special to say here.
public static class AndroidSettingNotes
{
    public static string? For(string key, string value)
    {
        // No setting has a note unless graphics presets are offered. Unknown keys give null.
        if (!GraphicsPresets.Offered)
            return null;
        return key switch
        {
            "android_baked_shadows" => AndroidBakedShadows.Note(AndroidBakedShadows.Parse(value)),
            _ => null,
        };
    }
}
