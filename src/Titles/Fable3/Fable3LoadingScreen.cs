using Godot;
using Peldelix.Host;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Draws the loading screens.
/// </summary>
/// <remarks>
/// The art the guest picks is shown on a black ground and faded in and out
/// as the guest states.
/// </remarks>
public partial class Fable3LoadingScreen : Control {
    /// <summary>
    /// Relative to the guest's art root; Resolve only prepends it to a name given with no folder.
    /// </summary>
    private const string ArtFolder = "art/gui/loadingscreens/";

    private ColorRect? _backdrop;
    private TextureRect? _art;
    private string _loaded = string.Empty;

    public override void _Ready() {
        SetAnchorsPreset(LayoutPreset.FullRect);

        // Ignores the mouse, so every click passes through.
        MouseFilter = MouseFilterEnum.Ignore;
        // Hidden until _Process sees a load, so nothing covers the window at start.
        Visible = false;

        _backdrop = new ColorRect {
            Color = Colors.Black,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _backdrop.SetAnchorsPreset(LayoutPreset.FullRect);
        // Added before the art so the art draws over the black.
        AddChild(_backdrop);

        // The texture's own size can be more than the window, so it is
        // scaled to fit, keeping its aspect, centred.
        _art = new TextureRect {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _art.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_art);
    }

    public override void _Process(double delta) {
        var screen = HostBridge.GetLoadingScreen();
        if (screen == null || screen.Value.Screen == 0) {
            // No sign of a load. A guest that crashed mid-load gets the
            // window back rather than a permanent black screen.
            Visible = false;
            return;
        }

        var stated = HostBridge.GetLoadingScreenArt();
        // Only a changed name reloads. Names differing only in case count as the same, and an
        // empty name keeps the current art.
        if (stated != null && stated.Value.Name is { Length: > 0 } name
            && !string.Equals(name, _loaded, System.StringComparison.OrdinalIgnoreCase)) {
            // Kept even when the texture fails to resolve, so a bad name is tried and logged once,
            // not every frame.
            _loaded = name;
            _art!.Texture = Resolve(name);
            GD.Print(_art.Texture == null
                ? $"[fable3-loading] the guest picked '{name}' (kind {stated.Value.Type}) and it did not resolve"
                : $"[fable3-loading] showing '{name}' (kind {stated.Value.Type})");
        }

        // The guest is the only thing that knows how long the fade runs.
        var fade = Mathf.Clamp(screen.Value.Fade, 0f, 1f);
        // Set on this control, so the backdrop and the art fade together.
        Modulate = new Color(1f, 1f, 1f, fade);
        Visible = fade > 0f;
    }

    /// <summary>
    /// The name the guest states, then the same name in the art folder.
    /// </summary>
    private static Texture2D? Resolve(string stated) {
        // Backslashes become slashes and case is folded, e.g. "Load\\Intro.PNG" becomes
        // "load/intro.png".
        var name = stated.Replace('\\', '/').ToLowerInvariant();

        // A bare name that fails is tried once more in the art folder; a name with a folder that
        // fails gives null.
        if (Fable3Art.Load(name) is { } asStated) {
            return asStated;
        }

        // The art lives in one folder for the whole game.
        return !name.Contains('/') ? Fable3Art.Load(ArtFolder + name) : null;
    }
}
