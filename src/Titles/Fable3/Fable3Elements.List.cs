using System.Globalization;
using System.Text;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_UiModel;

namespace Peldelix.Titles.Fable3;

public static partial class Fable3Elements
{
    /// <summary>
    /// One element as the scripts stated it.
    /// </summary>
    public sealed class Element
    {
        /// <summary>Ui.State: the logical animation slide.</summary>
        public int? State { get; set; }

        /// <summary>
        /// Set together with StatedOpacity by Ui.Opacity.
        /// </summary>
        public float? Opacity { get; set; }

        /// <summary>
        /// Null when unstated or after a Ui.Opacity. With Visible true, an opacity of 0.00009
        /// scales to 0.092 and is hidden; a null Opacity is never hidden.
        /// </summary>
        public bool? Visible { get; set; }

        public StatedText? Stated { get; set; }

        public int? StatedState { get; set; }
        public ulong StatedStateStamp { get; set; }

        public bool? StatedActive { get; set; }
        public string? StatedTexture { get; set; }
        public float? StatedOpacity { get; set; }

        /// <summary>
        /// The opacity a draw would actually use: none while Ui.Active(false) or
        /// Ui.Visible(false) is stated, the stated opacity otherwise.
        /// </summary>
        public float? StatedDrawnOpacity =>
            StatedActive is false || Visible is false ? 0f : StatedOpacity;

        /// <summary>
        /// The text the stated Ui.Text, Ui.TextTag or Ui.TextName resolves to. Null means
        /// no such statement has run on the element, or its text could not be resolved.
        /// </summary>
        public string? StatedTextValue => Stated is { } stated ? Resolve(stated) : null;

        /// <summary>Ui.Time's value; null until stated.</summary>
        public float? Time { get; set; }

        public (float X, float Y, float Z)? Position { get; set; }

        public string? Texture { get; set; }

        /// <summary>
        /// Ui.Colour's 0-255 values, normalised to what a draw uses.
        /// </summary>
        public (float R, float G, float B, float A)? Colour { get; set; }

        /// <summary>
        /// Ui.Visible(false) hides; otherwise an opacity at or below HiddenOpacity does,
        /// scaled by 1024 once Ui.Visible(true) has been stated.
        /// </summary>
        public bool Hidden => Visible switch
        {
            false => true,
            true => Opacity * 1024f <= HiddenOpacity,
            null => Opacity <= HiddenOpacity,
        };

        /// <summary>Identity for targeting; the native argument's handle.</summary>
        public uint Address { get; set; }

        /// <summary>When anything about this element last changed.</summary>
        public ulong Stamp { get; set; }

        /// <summary>
        /// Assigned only while null, so the first path seen for an element stays its key.
        /// </summary>
        internal (string Document, string Path)? Key { get; set; }
    }

    /// <summary>
    /// The routes fill exactly one of Literal, Tag or TagName.
    /// </summary>
    public readonly record struct StatedText(
        string? Literal, uint? Tag, string? TagName, string Via);

    private static string? Resolve(StatedText stated) =>
        stated.Literal ?? (stated.Tag is { } tag ? TagText(tag)
            : stated.TagName is { } name ? TagNameText(name) : null);

    private static string? DefaultTagText(uint tag) =>
        Fable3Strings.Current is { } table && table.TryGetString(tag, out var text) ? text : null;

    private static string DefaultTagNameText(string name) => name.Length is 0 ? string.Empty
        : Peldelix.Ui.Engine_UiGuiText.Resolve(name, Fable3Strings.Current);

    /// <summary>
    /// The text with all white space removed.
    /// </summary>
    internal static string Normalise(string text)
    {
        // Example: " A b\tc" becomes "Abc".
        var result = new StringBuilder(text.Length);
        foreach (var ch in text)
            if (!char.IsWhiteSpace(ch))
                result.Append(ch);
        return result.ToString();
    }

    /// <summary>
    /// All of the Ui.* natives have the same shape: presentation, path, then a value,
    /// which makes this the whole of them rather than one of a family.
    /// </summary>
    private static void Apply(GuiNativeCall call, Action<Element, GuiNativeArgument> set)
    {
        // Text that is not hex, or that overflows a uint, gives 0, treated as no handle.
        var address = Parse(call.Argument(1).Text);
        var path = call.Argument(2).Text;
        var value = call.Argument(3);
        var document = DocumentOfKey(call.Argument(0).Text);

        Element? element = null;
        // The handle wins over the path, so an element once seen by handle is found even under a
        // new path.
        if (address is not 0 && ByAddress.TryGetValue(address, out var byAddress))
            element = byAddress;
        else if (path.Length is not 0 && ByPath.TryGetValue((document, path), out var byPath))
            element = byPath;
        if (element is null)
        {
            element = new Element { Address = address };
            if (address is not 0)
                ByAddress[address] = element;
        }
        if (path.Length is not 0)
        {
            // The path is rebound to the found element, replacing any other element stored under
            // it.
            ByPath[(document, path)] = element;
            element.Key ??= (document, path);
            var dot = path.IndexOf('.');
            LatestByRoot[dot < 0 ? path : path[..dot]] = document;
        }

        set(element, value);
        element.Stamp = NextStamp();

        // The count is checked before Add, so the set never exceeds MaxReported and each key is
        // logged once.
        if (Reported.Count < MaxReported && Reported.Add(document + ":" + (path.Length is not 0 ? path : address.ToString("X8"))))
        {
            var shown = value.Kind is GuiNativeArgumentKind.String ? $"'{value.Text}'" : value.Text;
            // The name after its first full stop: "@Ui.Text" logs "Text".
            Log(
                $"[fable3-elements] {document} {(path.Length is not 0 ? path : $"<unnamed {address:X8}>")} "
                + $"{call.Name[(call.Name.IndexOf('.') + 1)..]} = {shown}");
        }
    }

    internal static uint Parse(string hex) =>
        uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
