using System.Globalization;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Epilogue and credits documents (<c>questcompletion</c>, <c>creditsscreen</c>). Each is shown only
/// while the matching <c>@Epilogue.Open</c>/<c>@Credits.Open</c> native has opened it. The epilogue
/// also fills the achievement title and description and registers its screenshot image.
/// </summary>
public static class Fable3EndScreens
{
    /// <summary>
    /// Zero means no epilogue is open, and Gate hides the document. Any other value shows it.
    /// </summary>
    public static uint EpiloguePresentation { get; private set; }

    public static uint CreditsPresentation { get; private set; }

    /// <summary>The epilogue document's def groups.</summary>
    public static readonly Engine_HudLayout.GroupSubtree[] EpilogueGroups =
    [
        new("elements", "Epilogue", null, 0),
        new("Buttons", "EpilogueButtons", null, 0)
    ];

    /// <summary>The credits document's def groups: text, logos and the fade overlay.</summary>
    public static readonly Engine_HudLayout.GroupSubtree[] CreditsGroups =
    [
        new("Text", "CreditsText", null, 0),
        new("credits_logos", "CreditsLogos", null, 0),
        new("Fade", "CreditsFade", null, 0.5f)
    ];

    public static Fable3HudDocument[] Documents() =>
    [
        new("questcompletion", EpilogueGroups, false, false),
        new("creditsscreen", CreditsGroups, false, false)
    ];

    /// <summary>
    /// Both documents' gate: each is shown exactly while its presentation is active.
    /// </summary>
    public static void Gate(Fable3HudDocument document)
    {
        Engine_HudView? view = document.View;
        // A document with no view has nothing to show or hide.
        if (view is null) return;
        bool? active = document.Document switch
        {
            "questcompletion" => EpiloguePresentation != 0,
            "creditsscreen" => CreditsPresentation != 0,
            _ => (bool?)null
        };
        // This only writes when Suppressed disagrees with the wanted state. Documents other than
        // these two give null and are left as they are.
        if (active is bool show && view.Suppressed == show) view.Suppressed = !show;
    }

    /// <summary>Registers the epilogue and credits natives.</summary>
    public static void Register(Engine_UiGuiNatives router)
    {
        router.Register("@Epilogue.Open", call =>
        {
            // Arguments: presentation, (unused), title, description, renown, title name,
            // description name.
            EpiloguePresentation = Parse(call.Argument(0).Text);
            // Argument 1 is skipped. Renown is forwarded, but it fills no field here.
            Opened(call.Argument(2).Text, call.Argument(3).Text,
                (int)call.Argument(4).Number, Parse(call.Argument(5).Text),
                Parse(call.Argument(6).Text));
        });
        router.Register("@Epilogue.Image", call =>
        {
            // Registers the screenshot texture under the native's image name.
            uint image = Parse(call.Argument(0).Text), texture = Parse(call.Argument(1).Text);
            Fable3HudRegistry.StateImage(image, texture);
            Fable3Elements.Log($"[fable3-stated] epilogue screenshot '{call.Argument(2).Text}' " +
                $"texture {texture:X8} under image name {image:X8}");
        });
        router.Register("@Epilogue.Close", _ => EpiloguePresentation = 0);
        router.Register("@Credits.Open", call => CreditsPresentation = Parse(call.Argument(0).Text));
        router.Register("@Credits.Close", _ => CreditsPresentation = 0);
    }

    /// <summary>Applies the achievement presentation: title and description.</summary>
    public static void Opened(string title, string description,
        int renown, uint titleName, uint descriptionName)
    {
        // A zero name means there is no field to fill.
        if (titleName != 0) Fable3HudRegistry.StateText(titleName, title);
        if (descriptionName != 0) Fable3HudRegistry.StateText(descriptionName, description);
    }

    /// <summary>
    /// Hex is read without a "0x" prefix, so "1A" gives 26. Empty or unparsable text gives 0. A bad
    /// presentation therefore reads as closed, and a bad name reads as no field.
    /// </summary>
    private static uint Parse(string hex) =>
        uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value) ? value : 0;
}
