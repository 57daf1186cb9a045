using System.Collections.Generic;
using Godot;
using Peldelix.Host;

namespace Peldelix.Ui;

/// <summary>
/// The source behind a bulletin page: the values, textures and child states a page
/// declares for itself, each read from the frame's <see cref="Engine_UiPageContext"/>.
/// </summary>
/// <remarks>
/// Every member has a default that contributes nothing, so a provider states only
/// what its page needs.
/// </remarks>
public interface Engine_UiPageProvider
{
    /// <summary>Text slots, by the token the page's lines name.</summary>
    IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page) => Engine_UiPageProviders.NoValues;

    /// <summary>GameResources texture indexes, resolved through the name table at the surface.</summary>
    IReadOnlyDictionary<string, uint> Textures(in Engine_UiPageContext page) => Engine_UiPageProviders.NoTextures;

    /// <summary>Child visibility.</summary>
    IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page) => Engine_UiPageProviders.NoActive;

    /// <summary>Child opacity, 0–1.</summary>
    IReadOnlyDictionary<string, float> Opacities(in Engine_UiPageContext page) => Engine_UiPageProviders.NoOpacities;

    /// <summary>Child position in body units (<c>z</c> is the body's own).</summary>
    IReadOnlyDictionary<string, Vector3> Positions(in Engine_UiPageContext page) => Engine_UiPageProviders.NoPositions;

    /// <summary>Atlas-slide children's UV slot by index, 0–7.</summary>
    IReadOnlyDictionary<string, int> Slides(in Engine_UiPageContext page) => Engine_UiPageProviders.NoSlides;

    /// <summary>Child rotation in radians.</summary>
    IReadOnlyDictionary<string, float> Rotations(in Engine_UiPageContext page) => Engine_UiPageProviders.NoRotations;

    /// <summary>Whether the provider's rows are restated every frame, so the host repaints
    /// the live page rather than holding its committed wording.</summary>
    bool FillsOnDraw => false;

    /// <summary>Child tints, alpha included.</summary>
    IReadOnlyDictionary<string, Color> Tints(in Engine_UiPageContext page) => Engine_UiPageProviders.NoTints;

    /// <summary>
    /// Whether this provider reads the native options bulletin's sliders, which the host
    /// hands to <see cref="Prepare"/>.
    /// </summary>
    bool NeedsOptionSliders => false;

    /// <summary>Refresh before each frame's values are read.</summary>
    void Prepare(in Engine_UiPageContext page)
    {
    }
}
