using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>Says when a presentation's textures are read.</summary>
public partial class Fable3Presentations : Engine_UiPresentationHost
{
    /// <summary>Raised when an awaited presentation's textures are read.</summary>
    public event System.Action? Loaded;

    /// <summary>
    /// With no handler subscribed, nothing is raised.
    /// </summary>
    protected override void OnLoaded() => Loaded?.Invoke();
}
