using System;
using System.Collections.Generic;
using Godot;
using static Peldelix.Ui.Engine_UiBindings;
using static Peldelix.Ui.Engine_UiModel;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// What the guest's scripting hands the HUD documents, the minigame bar each
/// document runs, and the chunks this game has declined to take.
/// </summary>
public static class Fable3LuaContracts {
    /// <summary>
    /// What one panel has been told, in the order it was told it.
    /// </summary>
    /// <remarks>
    /// The element is made the first time a native names the document.
    /// </remarks>
    private sealed class Presentation {
        /// <summary>
        /// Ordinal keys; a later value for the same name replaces the earlier one.
        /// </summary>
        public Dictionary<string, Fable3LuaParameter> Parameters { get; } = new(StringComparer.Ordinal);

        public Fable3MiniGameBar Bar { get; } = new();

        /// <summary>
        /// The opacity a chunk stated for the layer, once a chunk had one.
        /// </summary>
        public float? LayerOpacity { get; set; }

        /// <summary>
        /// The stamp of that statement.
        /// </summary>
        public ulong LayerStamp { get; set; }

        /// <summary>The bar's stamp once it has run a chunk, else zero.</summary>
        public ulong BarStamp { get; set; }
    }

    /// <summary>Documents by name.</summary>
    private static readonly Dictionary<string, Presentation> Documents = new(StringComparer.Ordinal);

    /// <summary>
    /// The chunks nothing read, each of them once, for the log.
    /// </summary>
    public static readonly HashSet<string> Untaken = new(StringComparer.Ordinal);

    /// <summary>
    /// The layer opacity a chunk states, if it states one.
    /// </summary>
    public static float? LayerOpacity(string chunk) {
        var text = chunk.Trim();

        // The HUD's own enable and disable stand for full and no opacity.
        if (text == "g_HUD:Enable()") {
            // 100 is full opacity on the scale these values use.
            return 100f;
        }

        if (text == "g_HUD:Disable()") {
            return 0f;
        }

        // E.g. "setAttribute(getElement('Scene.Layer'), 'opacity', 40)" gives 40. The number is
        // parsed with the invariant culture, so "40.5" is read and "40,5" is not.
        const string prefix = "setAttribute(getElement('Scene.Layer'), 'opacity',";
        if (text.StartsWith(prefix, StringComparison.Ordinal) && text.EndsWith(')') &&
            float.TryParse(text[prefix.Length..^1].Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value)) {
            return value;
        }

        return null;
    }

    /// <summary>
    /// The bar a document is running, if any.
    /// </summary>
    public static Fable3MiniGameBar? BarOf(string document) =>
        Documents.TryGetValue(document, out var p) ? p.Bar : null;

    /// <summary>Builds the statements for a document's elements.</summary>
    /// <param name="document">Which document.</param>
    /// <param name="slideNamed">
    /// Looks up the index of a named slide on an element, or <c>null</c> when
    /// there is none; the statement is then withheld.
    /// </param>
    public static IEnumerable<Fable3HudStatements.Statement> StatementsFor(string document,
        Func<string, string, int?> slideNamed) {
        if (!Documents.TryGetValue(document, out var presentation)) {
            yield break;
        }

        // Given even when the bar has never run, so a layer statement can come with no bar
        // statements.
        if (presentation.LayerOpacity is { } opacity) {
            yield return new Fable3HudStatements.Statement("Layer", null, opacity, null, null,
                presentation.LayerStamp);
        }

        var bar = presentation.Bar;

        // Nothing below is real before the bar has run a chunk.
        var stamp = presentation.BarStamp;
        if (stamp == 0) {
            yield break;
        }

        if (bar.BarSlide is { } slide) {
            yield return new Fable3HudStatements.Statement("Layer.Bar", slide, null, null, null,
                stamp);
        }

        if (bar.Background is { } background &&
            slideNamed("Layer.Bar.Elements.HitHighlights", background) is { } frame) {
            yield return new Fable3HudStatements.Statement("Layer.Bar.Elements.HitHighlights", frame, null, null, null,
                stamp);
        }

        // Every button, every redraw, in its declaration order. An element
        // with no opacity is left alone.
        foreach (var element in bar.Elements) {
            // Copies share their colour's template path, so only the first is stated, giving one
            // statement per path.
            if (element.Copy != 0) {
                continue;
            }

            // Named by the declared colour, not by position.
            var path = "Layer.Bar.Elements.Buttons." + Fable3MiniGameBar.TemplateName(element.Colour);

            if (element.Opacity is { } alpha) {
                yield return new Fable3HudStatements.Statement(path, null, alpha, null, null,
                    stamp);
            }
        }
    }

    /// <summary>
    /// The two timeline values the guest wrote, per element.
    /// </summary>
    public static IEnumerable<(string Path, int Property, float Value)> Transforms(string document) {
        var bar = BarOf(document);
        if (bar == null) {
            yield break;
        }

        if (bar.PipX is { } pipX) {
            // Property 0 is the position, as for the buttons.
            yield return ("Layer.Bar.Elements.pip", 0, pipX);
        }

        foreach (var element in bar.Elements) {
            if (element.Copy != 0) {
                continue;
            }

            var template = "Layer.Bar.Elements.Buttons." + Fable3MiniGameBar.TemplateName(element.Colour);

            // 0 is the position, 3 the scale.
            if (element.X is { } x) {
                yield return (template, 0, x);
            }

            if (element.ScaleX is { } scaleX) {
                yield return (template, 3, scaleX);
            }
        }
    }

    /// <summary>
    /// Forgets a document's presentation, so a subtitle that reopens it
    /// shows the defaults again.
    /// </summary>
    public static void Forget(string document) =>
        Documents.Remove(document);

    /// <summary>Reads a native that takes a level key and a text.</summary>
    public static void Param(GuiNativeCall call) {
        var document = Fable3Elements.DocumentOfKey(call.Argument(0).Text);
        var value = call.Argument(2);
        // A number argument is kept as a number and anything else as text.
        Of(document).Parameters[call.Argument(1).Text] = value.Kind == GuiNativeArgumentKind.Number
            ? new Fable3LuaParameter(null, value.Number)
            : new Fable3LuaParameter(value.Text, null);
    }

    /// <summary>Reads a native that hands a document a chunk.</summary>
    public static void Chunk(GuiNativeCall call) {
        var document = Fable3Elements.DocumentOfKey(call.Argument(0).Text);
        var chunk = call.Argument(1).Text;
        var presentation = Of(document);

        // The bar is offered the chunk first; a chunk it takes is never read as a layer opacity.
        if (presentation.Bar.Run(chunk, presentation.Parameters)) {
            // The bar and the layer draw stamps from one shared counter.
            presentation.BarStamp = Fable3Elements.NextStamp();
            return;
        }

        if (LayerOpacity(chunk) is { } opacity) {
            presentation.LayerOpacity = opacity;
            presentation.LayerStamp = Fable3Elements.NextStamp();
            return;
        }

        // The count is checked before adding: once 64 chunks are held, new ones are neither kept
        // nor logged. A repeat makes Add return false, so each chunk is logged at most once.
        if (Untaken.Count < 64 && Untaken.Add(chunk)) {
            GD.Print($"[fable3-lua] '{document}' chunk '{chunk}' carries no layout (Lua state or an event)");
        }
    }

    /// <summary>
    /// Forgets everything a new initialisation forgets.
    /// </summary>
    public static void Reset() {
        // The stamp counter is not reset here.
        Documents.Clear();
        Untaken.Clear();
    }

    /// <summary>
    /// Any Param or Chunk call creates the document, so BarOf is non-null for it afterwards.
    /// </summary>
    private static Presentation Of(string document) {
        if (!Documents.TryGetValue(document, out var presentation)) {
            presentation = new Presentation();
            Documents[document] = presentation;
        }

        return presentation;
    }
}
