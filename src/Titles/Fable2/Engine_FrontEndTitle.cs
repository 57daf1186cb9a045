using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Drops the White flash over the first moment, so the screen brightens away.
/// </summary>
public sealed class Engine_FrontEndTitle
{
    /// <summary>The name of the full-screen flash quad.</summary>
    public const string FlashName = "White";

    /// <summary>How long the flash takes to fade, in seconds.</summary>
    public const float FadeSeconds = 0.6f;

    float _elapsed;
    public float CurrentAlpha { get; private set; } = 1;
    public bool Finished { get; private set; }

    /// <summary>What the last frame did, so the log shows whether the flash was found.</summary>
    public string LastReport { get; private set; } = "not driven yet";

    /// <summary>Begin again, for when the screen is shown a second time.</summary>
    public void Reset()
    {
        // The nodes keep their last alpha until the next Advance applies 1 again.
        _elapsed = 0;
        Finished = false;
        CurrentAlpha = 1;
        LastReport = "restarted";
    }

    /// <summary>Fade for real time elapsed, finding the flash by name each time.</summary>
    public void Advance(Engine_UiTheme theme, double delta) =>
        Advance(theme?.ArtSourceNode(FlashName), delta);

    /// <summary>
    /// Fade for real time elapsed. The game drives the fade with <see cref="Advance(Engine_UiTheme, double)"/>;
    /// this works the same way when the caller has the flash node in hand.
    /// </summary>
    public void Advance(Node? flash, double delta)
    {
        // Time does not advance while the flash is missing, so the fade runs its full length once
        // the flash appears.
        if (flash == null)
        {
            LastReport = "'" + FlashName + "' is not in this screen's catalogue";
            return;
        }

        _elapsed += (float)delta;
        // Alpha falls linearly: after 0.3s it is 1 - 0.3/0.6 = 0.5, and from 0.6s on it stays 0.
        // The clamp keeps overshoot within 0..1.
        float a = Mathf.Clamp(1 - (_elapsed / FadeSeconds), 0, 1);
        CurrentAlpha = a;
        int changed = Fade(flash, a);

        // With nothing changed, Finished is never set, even after alpha reaches 0.
        if (changed == 0)
        {
            LastReport = "'" + FlashName + "' found but carries no mesh to fade";
        }
        else if (a > 0)
        {
            LastReport = "'" + FlashName + "': fading " + changed + " quad(s) over " +
                FadeSeconds.ToString("F2") + "s";
        }
        else
        {
            Finished = true;
            LastReport = "'" + FlashName + "': " + changed + " quad(s) faded out";
        }
    }

    /// <summary>
    /// Change the flash's opacity wherever it is, walking down through the children,
    /// and count the quads that were changed.
    /// </summary>
    static int Fade(Node node, float alpha)
    {
        int changed = 0;
        if (node is MeshInstance3D quad)
        {
            // The tint is read first so its RGB is kept and only its alpha is replaced.
            Color tint = Engine_UiSceneBuilder.TextColour(quad);
            bool drawn = Engine_UiSceneBuilder.SetQuadOpacity(quad, alpha);
            bool baked = Engine_UiSceneBuilder.SetTextColour(quad, new Color(tint.R, tint.G, tint.B, alpha));
            // If either builder setter took effect, the material fallback is skipped.
            if (drawn || baked) changed++;
            else if (((quad.MaterialOverride ?? quad.GetActiveMaterial(0)) is BaseMaterial3D surface))
            {
                // Keep the quad on the first render layer while it is seen and take it
                // off every layer once it is gone, so the art behind shows through.
                uint want = alpha > 0.001f ? 1u : 0u;
                if (quad.Layers != want) quad.Layers = want;
                Color c = surface.AlbedoColor;
                surface.AlbedoColor = new Color(c.R, c.G, c.B, alpha);
                changed++;
            }
        }

        // Children are walked even under a quad that changed, and every changed quad counts.
        foreach (Node child in node.GetChildren())
            changed += Fade(child, alpha);
        return changed;
    }
}
